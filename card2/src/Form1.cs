/*
 * Reads a sync log from the startup folder to get a working folder and a last-sync time. It then
 * loads entry lines from that folder, looks each one up through DataBase.getBM, and writes three
 * files back into the same folder. getFilePath must run before readBM, because readBM depends on
 * the path fields and systime that it sets. All of this runs inside the constructor, and then the
 * process ends.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using DB;

namespace card2
{
    public partial class Form1 : Form
    {
        public static string appstring = Application.StartupPath;
        /// <summary>
        /// Stays at DateTime.MinValue unless the sync log supplies a time. readBM compares it with
        /// each record's UpdateDate.
        /// </summary>
        public DateTime systime = new DateTime();
        /// <summary>
        /// The empty string marks that no sync log was read, and readBM checks for it before
        /// opening the file.
        /// </summary>
        public string BMPath = string.Empty;
        /// <summary>
        /// These three paths stay null when there is no sync log. WriteFile then skips them.
        /// </summary>
        public string Bjfile1 = null;
        public string Bjfile2 = null;
        public string finished = null;//标志完成
        public List<string> BM = new List<string>();//黑名单前13位     

        /// <summary>
        /// All the work happens here, so the form is never shown.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            getFilePath();
            readBM();
            this.Hide();
            // Once the files are written, the current process is killed.
            System.Diagnostics.Process myProcess =
            System.Diagnostics.Process.GetProcessById(System.Diagnostics.Process.GetCurrentProcess().Id);
            myProcess.Kill();
        }

        private void getFilePath()
        {
            // The first line must have the form "folder|yyyyMMddHHmmss". The folder is joined to
            // file names with no separator added, so it must end with one.
            string filepath = appstring + "/SYNCLOG2.txt";
            if (File.Exists(filepath))
            {
                StreamReader sr = new StreamReader(filepath, Encoding.GetEncoding("gb2312"));
                string s = string.Empty;
                s = sr.ReadLine();
                string[] array = s.Split('|');
                string folderpath = array[0];
                string time = array[1];
                sr.Close();
                BMPath = folderpath + "BM.txt";
                Bjfile1 = folderpath + "bjfile1.vcf";
                Bjfile2 = folderpath + "bjfile2.vcf";
                finished = folderpath + "finishd.txt";

                // Fixed offsets split the 14 digits: 0–3 are the year, 4–5 the month, 6–7 the day,
                // 8–9 the hour, 10–11 the minute and 12–13 the second.
                int year = Convert.ToInt32(time.Substring(0, 4));
                int month = Convert.ToInt32(time.Substring(4, 2));
                int day = Convert.ToInt32(time.Substring(6, 2));
                int hour = Convert.ToInt32(time.Substring(8, 2));
                int min = Convert.ToInt32(time.Substring(10, 2));
                int se = Convert.ToInt32(time.Substring(12, 2));
                systime = new DateTime(year, month, day, hour, min, se);
            }
        }

        private void readBM()
        {
            if (BMPath != string.Empty)
            {
                if (File.Exists(BMPath))
                {
                    StreamReader sr = new StreamReader(BMPath, Encoding.UTF8);
                    string s = string.Empty;
                    while ((s = sr.ReadLine()) != null)
                    {
                        // Blank lines are dropped, so they never reach the lookup loop.
                        if (s != string.Empty)
                            BM.Add(s);
                    }
                    sr.Close();
                }
            }

            string mm = string.Empty;
            string bid = string.Empty;
            BMModel BMModel = null;
            DataBase bll = new DataBase();
            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();

            // The first 13 characters of each entry are the BID, and any remainder is the phone
            // number. An entry with exactly 13 characters looks up an empty number.
            foreach (string str in BM)
            {
                if (str.Length < 13)
                    continue;
                bid = str.Substring(0, 13);
                if (str.Length > 13)
                {
                    mm = str.Substring(13);
                }
                else if (str.Length == 13)
                {
                    mm = string.Empty;
                }
                else continue;

                // This matches on both the BID and the phone number at once.
                string sql1 = "select * from BID_FILE where BID=@bid and MobileNumber=@mm";
                SqlParameter[] sqlparam = { new SqlParameter("@bid", bid), new SqlParameter("@mm", mm) };
                BMModel = bll.getBM(sql1, sqlparam);
                if (BMModel != null)//如果BID号和电话号码一致
                {
                    // A result of -1 means the record was updated after the last sync. Only then
                    // is its file downloaded.
                    if (DateTime.Compare(this.systime, BMModel.UpdateDate) == -1)//systime<dbtime 获取vcf文件 拼接
                    {
                        // The file name is the text after the last '/' in FilePath. If FilePath
                        // has no '/', LastIndexOf returns -1 and the whole path is kept.
                        string name = BMModel.FilePath.Substring(BMModel.FilePath.LastIndexOf('/') + 1);
                        //指定要下载的文件URL 
                        string URL = "http://vcf-files.example/VCF/" + BMModel.Bid.Trim() + "/" + name;
                        WebClient wc = new WebClient();
                        Byte[] pageData = wc.DownloadData(URL);
                        wc.Dispose();
                        string pageHtml = Encoding.UTF8.GetString(pageData);

                        // Each downloaded file is decoded as UTF-8 and followed by CRLF, so the
                        // files are concatenated into bjfile1.
                        sb1.Append(pageHtml);
                        sb1.Append("\r\n");
                    }
                }
                else
                {
                    // If the BID exists but the phone number does not match, its BID and name go
                    // to bjfile2, one line each.
                    string sql2 = "select * from BID_FILE where BID=@bid";
                    SqlParameter[] param = { new SqlParameter("@bid", bid) };
                    BMModel = bll.getBM(sql2, param);
                    if (BMModel != null)
                    {
                        sb2.Append(bid + "|" + BMModel.BName);
                        sb2.Append("\r\n");
                    }
                }
            }
            // This holds the current time, written last as a completion marker.
            StringBuilder sb3 = new StringBuilder();
            sb3.Append(DateTime.Now.ToString());
            // All three files are written even when a builder is empty.
            WriteFile(sb1, Bjfile1);
            WriteFile(sb2, Bjfile2);
            WriteFile(sb3, finished);
            
        }

        private void WriteFile(StringBuilder sbContent, string path)
        {
            // Without a sync log there is no folder to write to. Overwrites any existing file
            // rather than appending.
            if (path == null)
                return;
            // Encoding.UTF8 makes StreamWriter write a byte-order mark at the start of the file.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(path, false, Encoding.UTF8);
            sw.Write(sbContent.ToString());
            sw.Close();
        }
    }
}
