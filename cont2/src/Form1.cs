/*
 * Runs one contact sync pass with a Google Contacts account from inside a form constructor, then
 * ends the process. It first reads synclog.txt to set the working folder, the file paths and the
 * timestamp dt. When the run is not the first, it records the IDs of remotely deleted contacts and
 * deletes the remote contacts listed in change.txt. It then reads the local vCard, handles photos,
 * writes the remote contact list to contactsd, creates the finishd marker file and kills its own
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Google.Contacts;

namespace cont2
{
    /// <summary>
    /// The form is never shown, because the constructor ends the process before returning.
    /// </summary>
    public class Form1 : Form
    {
        #region App
        public static string appstring = Application.StartupPath;  //D:\cont3\bin\Debug
        /// <summary>
        /// These StartupPath-based defaults stay in use only when synclog.txt is missing; otherwise
        /// readSystemLogandGetPath replaces them.
        /// </summary>
        private static string localPath = appstring + "/contsync/contacts.vcf";  //生成的本地联系人文件全路径
        private static string changedtxt = appstring + "/contsync/changed.txt";
        private static string changetxt = appstring + "/contsync/change.txt";
        private static string contactsd = appstring + "/contsync/contactsd.txt";
        private static string loginPath = appstring + "/contsync/finish.txt";
        private static string finishd = appstring + "/contsync/finishd.txt";
        /// <summary>
        /// This is set to true only when the log's timestamp equals the sentinel literal. It makes
        /// the constructor skip the whole deletion phase.
        /// </summary>
        public static bool isFirstime = false;
        private static string folderName;//D:\\contsync
        /// <summary>
        /// This keeps its default DateTime value when no log exists, and that value is then passed
        /// to every Ghelper call that takes dt.
        /// </summary>
        private static DateTime dt;
        #endregion App

        #region 显示该窗体
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(778, 397);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components = null;
        #endregion 显示该窗体

        #region 构造
        /// <summary>
        /// All the work happens here, in this order. The paths and dt must be loaded before the
        /// ContactsRequest is built, because it is built from loginPath.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            string sysLog = appstring + "/synclog.txt";
            this.readSystemLogandGetPath(sysLog);
            Google.Contacts.ContactsRequest cr = Ghelper.getContactRequestByPath(loginPath);
            List<Contact> change = new List<Contact>();  //要删除的联系人列表
            if (!isFirstime)
            {
                //将远程库中已删除联系人的ID保存为文本格式
                List<Contact> nowContacts = Ghelper.getContacts(true, cr, dt);
                StringBuilder sb = new StringBuilder();
                foreach (var n in nowContacts)
                {
                    if (n.Deleted)
                    {
                        // Only the last segment of the ID is kept. For example, an Id of "a/b/c9"
                        // writes "c9|", so the file ends with a trailing separator.
                        sb.Append(n.Id.Substring(n.Id.LastIndexOf('/') + 1) + "|");
                    }
                }
                // The false append flag overwrites changed.txt on every run rather than
                // accumulating IDs.
                Ghelper.createFile(folderName, changedtxt);
                StreamWriter sw = new StreamWriter(changedtxt, false, Encoding.Unicode);
                sw.Write(sb.ToString());
                sw.Close();
                sw.Dispose();
                if (File.Exists(changetxt))
                {
                    StreamReader sr = new StreamReader(changetxt);  //取本次要删除的联系人ID
                    string id = sr.ReadToEnd();
                    // RemoveEmptyEntries drops the empty piece after the trailing '|'. An empty
                    // file yields no IDs, and deleteContacts then receives an empty list.
                    string[] ids = id.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    List<Contact> lastConts = Ghelper.getContacts(cr, false, dt); //取以前的联系人
                    foreach (var l in lastConts)
                    {
                        foreach (string i in ids)
                        {
                            // An id names the contact whose Id ends in it after the last '/', the
                            // form written to changed.txt.
                            if (l.Id.Substring(l.Id.LastIndexOf('/') + 1) == i)
                            {
                                // This guard stops a contact from being queued twice when
                                // change.txt repeats an ID.
                                if (!change.Contains(l))
                                {
                                    change.Add(l);
                                }
                                continue;
                            }
                        }
                    }
                    sr.Dispose();
                    sr.Close();

                    Ghelper.deleteContacts(cr, change); //删除指定联系人
                }
            }

            List<Contact> localConts = Ghelper.getContactsByPath(localPath, cr); //从本地文件中取联系人列表
            if (localConts.Count > 0)
            {
                // The three-second pause happens only when the local file produced at least one
                // contact.
                System.Threading.Thread.Sleep(3000);
            }
            Ghelper.updatePhoto(cr, folderName);

            List<Contact> contacts = Ghelper.getContacts(false, cr, dt);  //取远程联系人列表及最后修改日期
            StringBuilder st = Ghelper.download(cr, contacts);  //将传入的联系人列表保存为文本格式

            Ghelper.createFile(folderName, contactsd);  //contactsd.txt
            Ghelper.downPhoto(cr, folderName, dt);
            // The file was just created by createFile, so this check guards the write against a
            // failed creation.
            if (File.Exists(contactsd))
            {
                StreamWriter sw = new StreamWriter(contactsd, false, Encoding.Unicode);
                using (sw)
                {
                    try
                    {
                        sw.Write(st);
                        sw.Dispose();
                        sw.Close();
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            // The finishd marker is created only after contactsd has been written, so its presence
            // signals a completed pass.
            Ghelper.createFile(folderName, finishd);
            System.Diagnostics.Process pr = System.Diagnostics.Process.GetProcessById(System.Diagnostics.Process.GetCurrentProcess().Id);
            // Killing the process here means nothing after the constructor runs, including any
            // form display.
            pr.Kill();
        }

        /// <summary>
        /// This writes every contact returned by the single-argument getContacts to path in UTF-16,
        /// overwriting any existing file.
        /// </summary>
        private void getContacts(Google.Contacts.ContactsRequest cr, string path)
        {
            List<Contact> list = Ghelper.getContacts(cr);
            StringBuilder sb = Ghelper.download(cr, list);
            StreamWriter sw = new StreamWriter(path, false, Encoding.Unicode);
            sw.Write(sb);
            sw.Dispose();
        }

        /// <summary>
        /// 读取记录系统日志的文件，取出本地联系人暂存路径和修改时间
        /// </summary>
        /// <param name="sysLog"></param>
        private void readSystemLogandGetPath(string sysLog)
        {
            // If the log is missing, the default paths, isFirstime = false and the default dt all
            // remain in effect.
            if (File.Exists(sysLog))
            {
                StreamReader sr = new StreamReader(sysLog);
                // The log must hold at least two '|'-separated fields, the folder path and then
                // the timestamp; with fewer, result[1] throws.
                string[] result = sr.ReadToEnd().Trim().Split(new char[] { '|' });
                sr.Close();
                string folderPath = result[0];
                string times = result[1];
                if (times.Trim().Equals("19001201120000"))
                {
                    isFirstime = true;
                }
                folderName = folderPath;//log中folderpath路径为:"D://contsync/"
                // Each file name is appended directly to folderPath, so the logged path must end
                // with a separator.
                localPath = folderPath + "contacts.vcf";
                loginPath = folderPath + "finish.txt";
                changetxt = folderPath + "change.txt";
                changedtxt = folderPath + "changed.txt";
                // In this branch contactsd gets a .vcf extension, unlike the default .txt.
                contactsd = folderPath + "contactsd.vcf";
                finishd = folderPath + "finishd.txt";
                // The timestamp is fixed-width yyyyMMddHHmmss. Digits 0–3 give the year, 4–5 the
                // month, 6–7 the day, then hour, minute and second. A shorter string throws here.
                int year = Convert.ToInt32(times.Substring(0, 4));
                int month = Convert.ToInt32(times.Substring(4, 2));
                int day = Convert.ToInt32(times.Substring(6, 2));
                int hour = Convert.ToInt32(times.Substring(8, 2));
                int minute = Convert.ToInt32(times.Substring(10, 2));
                int second = Convert.ToInt32(times.Substring(12, 2));
                dt = new DateTime(year, month, day, hour, minute, second);
            }
        }

        #endregion 构造
    }
}
