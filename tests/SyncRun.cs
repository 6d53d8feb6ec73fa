using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Google.GData.Calendar;
using Google.GData.Extensions;
using Xunit;

// The runs share the Google Data store setting and the SQL Server port, so they go one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One program copied into a folder of its own, as the suite installs it, with a sync folder
    /// and a Google Data store beside it.
    /// </summary>
    sealed class SyncRun : IDisposable
    {
        public const string Account = "user@example.com";
        public const string FeedUri = "https://www.google.com/calendar/feeds/default/private/full";
        public static readonly Encoding Gb2312 = Encoding.GetEncoding("gb2312");
        public static readonly Encoding Utf8 = new UTF8Encoding(false);

        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public SyncRun(string program)
        {
            App = Path.Combine(root, "app");
            Sync = Path.Combine(root, "sync") + "/";
            Store = Path.Combine(root, "store");
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Sync);
            DirectoryInfo bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string built = Path.Combine(Repo, program, "bin", bin.Parent.Name, bin.Name);
            foreach (string file in Directory.GetFiles(built))
            {
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("GDATA_STORE", Store);
        }

        /// <summary>The repository, from the tests' own output folder, tests/bin/configuration/net48.</summary>
        public static readonly string Repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.Parent.Parent.FullName;

        public string App { get; }
        public string Sync { get; }
        public string Store { get; }

        public string PathOf(string name)
        {
            return Path.Combine(Sync, name);
        }

        public void Write(string name, string text, Encoding encoding = null)
        {
            File.WriteAllText(PathOf(name), text, encoding ?? Utf8);
        }

        /// <summary>The file's text with its line ends as "\n", whatever the platform wrote.</summary>
        public string Read(string name)
        {
            return File.ReadAllText(PathOf(name)).Replace("\r\n", "\n");
        }

        /// <summary>The sync log beside the program: the sync folder, then the fields given.</summary>
        public void Log(string name, string fields)
        {
            File.WriteAllText(Path.Combine(App, name), Sync + "|" + fields + "\r\n", Gb2312);
        }

        public void WriteLogin()
        {
            Write("finish.txt", "GMAIL:" + Account + "\r\nMM:secret\r\n", Gb2312);
        }

        /// <summary>Starts the program as the suite does and waits for it; returns its error output.</summary>
        public string Run(string exe, params string[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(App, exe) + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["GDATA_STORE"] = Store;
            foreach (string setting in environment)
            {
                start.EnvironmentVariables[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
            }
            using (Process process = Process.Start(start))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return errors;
            }
        }

        public CalendarService Calendar()
        {
            CalendarService service = new CalendarService("tests");
            service.setUserCredentials(Account, "secret");
            return service;
        }

        public EventEntry AddEvent(string title, string content, DateTime start, DateTime end, bool allDay)
        {
            EventEntry entry = new EventEntry();
            entry.Title.Text = title;
            entry.Content.Content = content;
            entry.Times.Add(new When { StartTime = start, EndTime = end, AllDay = allDay });
            return Calendar().Insert(new Uri(FeedUri), entry);
        }

        /// <summary>The account's events, canceled ones too when showDeleted.</summary>
        public List<EventEntry> Events(bool showDeleted)
        {
            EventQuery query = new EventQuery(FeedUri);
            query.ExtraParameters = showDeleted ? "showdeleted=true" : null;
            return Calendar().Query(query).Entries.Cast<EventEntry>().ToList();
        }

        /// <summary>A whole-second sync time after all that was done so far, waited for.</summary>
        public static DateTime SyncTimeAfterNow()
        {
            DateTime later = DateTime.Now.AddSeconds(1);
            DateTime time = new DateTime(later.Year, later.Month, later.Day, later.Hour, later.Minute, later.Second);
            while (DateTime.Now <= time)
            {
                Thread.Sleep(50);
            }
            return time;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }
    }
}
