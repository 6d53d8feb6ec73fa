/*
 * Runs Form1 as the main window until it closes, on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace cald2beta4
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
