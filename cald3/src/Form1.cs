/*
 * Mirrors a local calendar, kept as vCalendar text files, through a Google Calendar account in a
 * single pass and then ends its own process. The constructor reads the first line of synclog1.txt
 * to set the sync folder and sysTime, logs in with a name and password read from finish.txt, and
 * deletes every event the account feed returns. It then uploads timed events from calendar.vcs and
 * all-day events from calendar2.vcs, and writes the events found from sysTime on into
 * calendard.vcs plus a finishd.txt stamp. Every step shares the service field and the path fields,
 * so getFilePath has to run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Google.GData.Calendar;
using Google.GData.Client;
using Google.GData.Extensions;



namespace cald3
{       
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds one VEVENT while a file is read line by line. A fresh instance is made at each
        /// BEGIN:VEVENT, so values from the previous event never carry over, and giveValue turns it
        /// into an EventEntry at END:VEVENT.
        /// </summary>
        class CanlendarEvents
        {
            public string summary;
            public DateTime dtStart;
            public DateTime dtEnd;
            public string description;
        }

        #region 字段
        /// <summary>
        /// 当前的应用程序文件夹
        /// </summary>
        public static string appstring = Application.StartupPath;

        /// <summary>
        /// Set to true by getFilePath when the log's time field holds the fixed first-sync value.
        /// </summary>
        public static bool isFirstSync = false;

        /// <summary>
        /// Passed as the StartTime bound, together with sysTime, only by the delfulldayt and
        /// delcommont cases of getAllEvents.
        /// </summary>
        public static DateTime queryStart = DateTime.MinValue;

        /// <summary>
        /// Shared by every server call. It is assigned in the constructor and assigned again by
        /// DeleteAllCalendar, so the later steps use that second login.
        /// </summary>
        private CalendarService service;
        
        /// <summary>
        /// 日志路径
        /// </summary>
        public string logPath = appstring + "\\synclog1.txt";
        /// <summary>
        /// 登陆的服务器时间凭据路径
        /// </summary>
        public string userLoginpath = appstring + "\\contsync\\finish.txt";
        /// <summary>
        /// 系统执行同步的时间
        /// </summary>
        public DateTime sysTime = new DateTime();

        /// <summary>
        /// Like the other path defaults, this is replaced by getFilePath once the log line parses;
        /// the parsed form is the folder followed by change.txt.
        /// </summary>
        public string deletevcf = appstring + "\\contsync\\change.txt";
        /// <summary>
        /// 每次读取本地手机日历的路径
        /// </summary>
        public string filePath = appstring + "\\contsync\\contacts.vcf";
        /// <summary>
        /// 需要上传的日历路径
        /// </summary>
        public string folderPath = appstring + "\\contsync\\";
        /// <summary>
        /// 需要更新的Google全天事件那些日历文件路径
        /// </summary>
        public string alldayFile = appstring + "/cal/calendar2.vcs";
        /// <summary>
        /// 登录用户的gmail.
        /// </summary>
        public string myGmail = string.Empty;

        /// <summary>
        /// 事件入口列表
        /// </summary>
        public List<EventEntry> eventEntryList = new List<EventEntry>();
        /// <summary>
        /// 本Vcs本地Google服务器存在的全天事件()
        /// </summary>
        public List<EventEntry> alldayEvents = new List<EventEntry>();

        /// <summary>
        /// 共同的差别事件.
        /// </summary>
        public List<EventEntry> commomEvents = new List<EventEntry>();

        public List<EventEntry> ExistallDayEvents = new List<EventEntry>();

        List<EventEntry> LocalandServer = new List<EventEntry>();
        public List<EventEntry> deletealldayevents = new List<EventEntry>();
        public List<EventEntry> tempalldayevents = new List<EventEntry>();

        /// <summary>
        /// Third '|'-separated field of the log's first line, stored as text by getFilePath.
        /// </summary>
        public string deltime = string.Empty;

        public List<string> delid=new List<string>();
        #endregion
        /// <summary>
        /// 构造函数
        /// </summary>
        public Form1()
        {
            // InitializeComponent only sets up the form shell; the sync below needs no controls.
            InitializeComponent();
           
            // Must run first: loginIn reads userLoginpath, and readAllEvents uses folderPath and
            // sysTime, all of which getFilePath may replace.
            getFilePath();
            // This login is replaced when DeleteAllCalendar calls loginIn again.
            this.service = loginIn();

            // The order matters: clear the online calendar first, then upload timed events, then
            // all-day events, then download. Without the clear, re-uploading the local files would
            // duplicate every event already online. The download must come last so the file
            // reflects the uploads.
            DeleteAllCalendar();
            readCalenderAndUpdate();
            readAlldayCalendarAndUpdateBeta3();
            readAllEvents();

            // The form is hidden and never shown; the constructor then ends the process itself.
            this.Hide();

            // Looking up the process by its own id yields the running process. Kill ends it at
            // once, skipping normal form shutdown and any code the caller would run after the
            // constructor.
            int tid = System.Diagnostics.Process.GetCurrentProcess().Id;

            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(tid);

            process.Kill();
        }

		private void getFilePath()
		{
			
			// Declared outside the try so the finally block can reach it; it stays null when the
			// log file cannot be opened.
			StreamReader streamReader = null;

			try {
				// The log is read as gb2312 text, and only its first line is used.
				streamReader = new StreamReader(this.logPath, Encoding.GetEncoding("gb2312"));

				// ReadLine returns null on an empty file; the Substring call below then throws,
				// and the catch leaves the defaults in place.
				string content = streamReader.ReadLine();
				// The first log line is expected as "folder|yyyyMMddHHmmss|deltime". The folder
				// part is used directly as a prefix for file names, so it must end with a path
				// separator. The timeAndDeltime[1] access needs at least two '|' characters. Any
				// parse failure is swallowed, and the default paths set in the field initialisers
				// stay in effect.
				string pathstring = content.Substring(0, content.IndexOf("|"));

	
				string serverTimeContent = content.Substring(content.IndexOf("|") + 1).Trim();

                string[] timeAndDeltime = serverTimeContent.Split('|');

                serverTimeContent = timeAndDeltime[0];

                deltime = timeAndDeltime[1];

				// This fixed timestamp value marks a first sync. The conversion below still runs
				// on it.
				if (serverTimeContent.Equals("19001201120000"))
				{
					isFirstSync = true;
				}
				
				content = pathstring;

				// The 14-digit time splits by position: characters 0–3 year, 4–5 month, 6–7 day,
				// 8–9 hour, 10–11 minute, 12–13 second. A shorter value or a non-digit throws, so
				// sysTime keeps its default of DateTime.MinValue.
				int year = Convert.ToInt32(serverTimeContent.Substring(0, 4));

				int month = Convert.ToInt32(serverTimeContent.Substring(4, 2));

				int day = Convert.ToInt32(serverTimeContent.Substring(6, 2));

				int hour = Convert.ToInt32(serverTimeContent.Substring(8, 2));

				int minute = Convert.ToInt32(serverTimeContent.Substring(10, 2));

				int second = Convert.ToInt32(serverTimeContent.Substring(12, 2));


				// An out-of-range part, such as month 13, makes the DateTime constructor throw and
				// ends parsing the same way.
				this.sysTime = new DateTime(year, month, day, hour, minute, second);



				// These assignments come after the time conversion, so a bad time field leaves
				// every path at its default too. Only the first two names trim the folder text;
				// the others use it as read.
				this.filePath = content.Trim() + "calendar.vcs";
				this.userLoginpath = content.Trim() + "finish.txt";
				this.deletevcf = content + "change.txt";
                this.alldayFile = content + "calendar2.vcs";
                this.folderPath = content;
			}
			catch
			{
				
			}
			finally
			{
				// If the file never opened, streamReader is null and Close throws; the inner catch
				// absorbs that.
				try {
					streamReader.Close();
					streamReader.Dispose();
				}
				catch {
					
				}

			}
		
		}

		#region login


        /// <summary>
        /// 登陆
        /// </summary>
        /// <returns></returns>
        private CalendarService loginIn()
        {
            StreamReader streamReader = null;
            CalendarService service = null;

            string content = string.Empty;
            string tname = string.Empty;
            string tpassword = string.Empty;

            try
            {
                // Credentials come from finish.txt in the sync folder, read as gb2312.
                streamReader = new StreamReader(this.userLoginpath, Encoding.GetEncoding("gb2312"));

                // Every line is checked, so a later matching line overwrites a value from an
                // earlier one.
                while ( (content = streamReader.ReadLine()) != null)
                {
                    // The name is the text after the first ':' on any line containing GMAIL; it is
                    // also kept in myGmail.
                    if (content.IndexOf("GMAIL") != -1)
                    {
                        tname = content.Substring(content.IndexOf(":") + 1);
                        myGmail = tname;

                    }


                    // A line containing MM gives the password the same way. A line with no ':'
                    // yields the whole line, since IndexOf returns -1 and the Substring then
                    // starts at 0.
                    if (content.IndexOf("MM") != -1)
                    {
                        tpassword = content.Substring(content.IndexOf(":") + 1);
                    }
                }


            }
            catch
            {
            }
            finally
            {
                // streamReader is null when the file could not be opened; the exception from
                // Dispose is caught here.
                try
                {
                    streamReader.Dispose();
                    streamReader.Close();
                }
                catch
                {
                }
            }
            // The service is built even when reading failed, in which case the name and password
            // are empty strings.
            service = new CalendarService("c1");
            service.setUserCredentials(tname, tpassword);
            return service;
        }
        #endregion

        /// <summary>
        /// 删除全部的事件
        /// </summary>
        private void DeleteAllCalendar()
        {
            // Logs in again and replaces the service field, so every later step uses this
            // instance.
            service = loginIn();

            EventQuery eventQuery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            // Asks for up to 100000 events, hidden ones included and deleted ones left out.
            eventQuery.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
            EventFeed feed1 = service.Query(eventQuery);
            int i = 0;
            
            // Batch feed built from the query result; feed1.Batch supplies the endpoint each batch
            // is posted to.
            AtomFeed batchRequest = new AtomFeed(feed1);

            foreach (EventEntry entry in feed1.Entries)
            {
                try
                {
                    // i is advanced twice per entry, so batch ids run delete1, delete3, delete5
                    // and so on, and after k entries i equals 2k.
                    i++;
                    entry.BatchData = new GDataBatchEntryData("delete" + i++, GDataBatchOperationType.delete);
                    batchRequest.Entries.Add(entry);


                    // Because i is always even here, i % 980 reaches zero after every 490 entries,
                    // so each full batch carries 490 deletes.
                    if (i % 980 == 0)
                    {
                        service.Batch(batchRequest, new Uri(feed1.Batch));

                        batchRequest.Entries.Clear();
                    }
                }
                catch
                {
                    // A failing batch is skipped without clearing, so its entries are sent again
                    // with the next batch.
                    continue;
                }
            }

            // Sends the remainder. A failure here is not caught and leaves the constructor before
            // the uploads run.
            if (batchRequest.Entries.Count != 0)
            {
                service.Batch(batchRequest, new Uri(feed1.Batch));
            }

        }




		/// <summary>
		/// 增加更新事件
		/// </summary>
		private void readCalenderAndUpdate()
		{
			string content = string.Empty;
			string tcontent = string.Empty;
            // This local list hides the eventEntryList field; the field is left untouched.
            List<EventEntry> eventEntryList = new List<EventEntry>();

            CanlendarEvents cEvents = new CanlendarEvents();
			
				// With no calendar.vcs, nothing is uploaded and no error is raised.
				if (File.Exists(this.filePath))
				{
                    cEvents = new CanlendarEvents();
								
					StreamReader streamReader = new StreamReader(this.filePath, Encoding.GetEncoding("gb2312"));
					try
					{
                        // Set by BEGIN:VALARM and cleared when the event is stored, so an alarm
                        // applies only to the event it sits in.
                        bool isWithAlarm = false;
						while (( content = streamReader.ReadLine())!=null)
						{
                            // Value after the first ':'; for a line with no ':' this is the whole
                            // line.
                            string tempCStr = content.Substring(content.IndexOf(":") + 1);

							// The checks run in this order and each looks for its keyword anywhere
							// in the line, so the first matching keyword decides how a line is
							// read.
							if (content.IndexOf("BEGIN:VEVENT") != -1)
							{
                                cEvents = new CanlendarEvents();
							}
                            else if (content.IndexOf("SUMMARY:") != -1)
							{
                                cEvents.summary = tempCStr;
							}
							else if (content.IndexOf("DTSTART:") != -1)
							{							
                                // The end is the start plus one hour unless a DTEND line follows.
                                When when = new When();
								// DTSTART: with the colon right after the name matches only timed
								// starts. A DTSTART;VALUE=DATE: line does not match and is ignored
								// in this file.
								when.StartTime = CalendarTime(tempCStr);
                                cEvents.dtStart = when.StartTime;
								when.EndTime = when.StartTime.AddHours(1);
                                cEvents.dtEnd = when.EndTime;

							}
                            else if (content.IndexOf("DTEND:") != -1)
                            {
                                // An empty DTEND line keeps the one-hour end.
                                if (!string.IsNullOrEmpty(tempCStr))
                                    cEvents.dtEnd = CalendarTime(tempCStr);
                            }
                            else if (content.IndexOf("GID:") != -1)
                            {
                                if (!string.IsNullOrEmpty(tempCStr))
                                {
                                    tcontent = tempCStr;
                                }
                                else
                                {
                                    tcontent = string.Empty;

                                }
                            }
                            else if (content.IndexOf("DESCRIPTION") != -1)
                            {

                                string descripiton = content.Substring(content.IndexOf(":") + 1);
                                // The literal two-character \n written by writeVCS becomes a real
                                // line break again. Unlike the other checks, DESCRIPTION is
                                // matched without a colon.
                                cEvents.description = descripiton.Replace("\\n", Environment.NewLine);
                            }

                            else if (content.IndexOf("BEGIN:VALARM") != -1)
                            {
                                isWithAlarm = true;
                            }
                            else if (content.IndexOf("END:VEVENT") != -1)
							{ 
								EventEntry entry = giveValue(cEvents, false);
                               
                                if (isWithAlarm)
                                {
                                    // Any VALARM becomes a 10-minute alert, whatever its TRIGGER
                                    // says. writeVCS writes the same 10-minute trigger back, so
                                    // the value round-trips.
                                    entry.Reminder = new Reminder();
                                    entry.Reminder.Minutes = 10;
                                    entry.Reminder.Method = Reminder.ReminderMethod.alert;
                                    isWithAlarm = false;
                                }
                                eventEntryList.Add(entry);


							}
						}

						int i = 0;
						// The query result only seeds the batch feed and supplies its endpoint;
						// none of its entries are added to the batch here.
						EventQuery eventQuery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
						eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
						EventFeed feed = service.Query(eventQuery);
						AtomFeed batchRequest = new AtomFeed(feed);
						foreach (EventEntry eventEntry in eventEntryList)
						{
							
							// i rises by one per event, so full batches hold 980 inserts and each
							// batch id is unique within the run.
							i++;
							batchRequest.Entries.Add(eventEntry);
							eventEntry.BatchData = new GDataBatchEntryData("h"+ i + "dfadfadfdf", GDataBatchOperationType.insert);
							if (i % 980 == 0)
							{
                                service.Batch(batchRequest, new Uri(feed.Batch));

                                batchRequest.Entries.Clear();
							}

						}
						
						if (batchRequest.Entries.Count != 0){
                            service.Batch(batchRequest, new Uri(feed.Batch));
                            }
                        batchRequest.Entries.Clear();

					}
					catch
					{
						// The account was cleared already: the run stops here, so nothing is
						// written back over the phone's calendar.
						throw;
					}
					finally
					{
						streamReader.Close();
						streamReader.Dispose();
					}
				}
		}


		/// <summary>
		/// 转化时间
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		private static DateTime CalendarTime(string time)
		{
			// Parses the basic vCalendar form by fixed character positions rather than by a format
			// string.
			string t = time.Trim();
			DateTime time2 = new DateTime();
			// For 15 or more characters, position 8 (the 'T') is skipped: 0–3 year, 4–5 month, 6–7
			// day, 9–10 hour, 11–12 minute. Seconds and any trailing Z are dropped, and the value
			// is taken as-is with no time-zone change.
			if (t.Length >= 15)
			{
				// The D4 and D2 formats do nothing to a string argument, so these parts are used
				// exactly as they appear; only the hour, parsed to int, is padded.
				string year = string.Format("{0:D4}", t.Substring(0, 4));
				string month = string.Format("{0:D2}", t.Substring(4, 2));
				string day = string.Format("{0:D2}", t.Substring(6, 2));
                string hour = string.Format("{0:D2}", int.Parse(t.Substring(9, 2)));
				string minute = string.Format("{0:D2}", t.Substring(11, 2));
                // Convert.ToDateTime reads the assembled text by the current culture's rules.
                string timeStr = year + "-" + month + "-" + day + " " + hour + ":" + minute;
				time2 = Convert.ToDateTime(timeStr).AddHours(0);
			}
			else
			{
				// Eight to fourteen characters give a date at midnight, built from the first
				// eight.
				if (t.Length >=8 && t.Length<15)
				{
					string year = string.Format("{0:D4}", t.Substring(0, 4));
					string month = string.Format("{0:D2}", t.Substring(4, 2));
					string day = string.Format("{0:D2}", t.Substring(6, 2));
                    string timeStr = year + "-" + month + "-" + day;
					time2 = Convert.ToDateTime(timeStr);

				}
			}

			// Fewer than eight characters fall through both branches and return DateTime.MinValue,
			// the value of new DateTime().
			return time2;
		}

		/// <summary>
		/// 传入写给Google服务器的事件
		/// </summary>
		/// <param name="ces"></param>
		/// <returns></returns>
		EventEntry giveValue(CanlendarEvents ces,bool isallday)
		{
			// Builds a fresh entry with exactly one When from the parsed start and end; the AllDay
			// flag comes from the caller.
			EventEntry entry = new EventEntry();
			When when = new When();
			when.StartTime = ces.dtStart;
			when.EndTime = ces.dtEnd;
			when.AllDay = isallday;
			
			entry.Times.Add(when);
			entry.Title.Text = ces.summary;
            // A null description becomes empty. The literal \n sequence becomes a newline here:
            // timed-event descriptions were already converted by their reader, while all-day
            // descriptions arrive unconverted.
            entry.Content.Content = (ces.description ?? string.Empty).Replace("\\n","\n");
			return entry;
		}

		/// <summary>
		/// 读取本地全天事件并上传到Google服务器
		/// </summary>
		public void readAlldayCalendarAndUpdateBeta3()
		{
			string line = string.Empty;
			CanlendarEvents cEvents = null;
            bool flagcontent = false;

            // Collects only the all-day events that pass the description test.
            List<EventEntry> eventEntryList1 = new List<EventEntry>();

            if (File.Exists(alldayFile))
            {
                StreamReader streamReader = null;
                try {
                    // Read as UTF-8, unlike calendar.vcs, which is read as gb2312.
                    streamReader = new StreamReader(alldayFile, Encoding.UTF8);
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (line.IndexOf("BEGIN:VEVENT") != -1)
                        {
                            cEvents = new CanlendarEvents();
                            flagcontent = false;
                        }
                        else if (line.IndexOf("SUMMARY:") != -1)
                        {
                            // Requires a BEGIN:VEVENT earlier in the file, since cEvents starts as
                            // null.
                            cEvents.summary = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DESCRIPTION:") != -1)
                        {
                            cEvents.description = line.Substring(line.IndexOf(":") + 1);
                            if (!String.IsNullOrEmpty(cEvents.description))
                            {
                                // An event counts as having content unless its description is
                                // blank or only the fixed note prefix, with or without a trailing
                                // literal "\n". flagcontent is cleared at each BEGIN:VEVENT, so
                                // it speaks for one event only.
                                if (cEvents.description.Trim() != "" && (cEvents.description.Trim().Equals("随记：") != true) && cEvents.description.Trim().Equals("随记：\\n") != true)
                                {
                                    flagcontent = true;
                                }
                            }
                        }
                        else if (line.IndexOf("DTSTART;VALUE=DATE:") != -1)
                        {
                            // The line straight after the start is taken as the end and consumed
                            // here, so the main loop never sees it. The file must place the end
                            // line directly after the start; a missing next line makes content4
                            // null and throws.
                            string content4 = streamReader.ReadLine();

                            // Eight-digit dates parse to midnight; a full timestamp also works
                            // through CalendarTime's longer branch.
                            cEvents.dtStart = CalendarTime(line.Substring(line.IndexOf(":") + 1));
                            cEvents.dtEnd = CalendarTime(content4.Substring(content4.IndexOf(":") + 1));
                        }

                        else if (line.IndexOf("END:VEVENT") != -1)
                        {
                            EventEntry entry = new EventEntry();
                            // Only events with content reach the upload list; the others are
                            // dropped at END:VEVENT.
                            if (flagcontent)
                            {
                                entry = giveValue(cEvents, true);
                                eventEntryList1.Add(entry);
                            }
                        }
                    }

                }
                catch
                {
                    // Rethrows once the finally block has closed the reader, so the upload below
                    // never runs for a file that failed to parse.
                    throw;
                }
                finally
                {
                    if (streamReader != null)
                    {
                        streamReader.Close();
                        streamReader.Dispose();
                    }
                }

				// As in readCalenderAndUpdate, the query supplies the batch feed and its endpoint;
				// its entries are not added.
				EventQuery eventQueryExist = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
				eventQueryExist.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
				EventFeed existfeed = service.Query(eventQueryExist);

				AtomFeed batchRequestExist = new AtomFeed(existfeed);

				batchRequestExist.Entries.Clear();
				EventEntry[] entryArray = eventEntryList1.ToArray();

				for (int j = 0; j < entryArray.Length; j++)
				{
					// Batch ids are batysd plus the array index, unique within the run.
					entryArray[j].BatchData = new GDataBatchEntryData("batysd" + j, GDataBatchOperationType.insert);

					batchRequestExist.Entries.Add(entryArray[j]);

					// j % 980 is zero at j = 0, so the first entry goes out alone. After that, the
					// sends at j = 980, 1960 and so on carry 980 entries each.
					if (j % 980 == 0)
					{
						try
						{
							service.Batch(batchRequestExist, new Uri(existfeed.Batch));

							batchRequestExist.Entries.Clear();
						}
						catch
						{
							// A failed mid-run send is swallowed and the batch is not cleared, so
							// those entries go again with the next send.
							;
						}
					}
				}
				// The remainder is sent without a catch, so a failure here propagates to the
				// caller.
				if (batchRequestExist.Entries.Count != 0)
				{
					service.Batch(batchRequestExist, new Uri(existfeed.Batch));
				}
            }

		}



		/// <summary>
		/// 从服务器获取全部事件
		/// </summary>
		private void readAllEvents()
		{
			List<EventEntry> entries = new List<EventEntry>();

			// This local hides the alldayEvents field; the field is not filled.
			List<EventEntry> alldayEvents = new List<EventEntry>();

			StringBuilder all = new StringBuilder();
			// Header lines use \n, which createCanlendar turns into platform line breaks when it
			// writes the text.
			all.Append("BEGIN:VCALENDAR\n");
			all.Append("PRODID:-//NONO CHINA//EZX//EN\n");
			all.Append("VERSION:2.0\n");

			// Timed, non-canceled events bounded by sysTime, each added once.
			entries = getAllEvents("existcommon", "y");

			foreach (EventEntry ee in entries)
			{

				// With showRecurrence false, every event is written with its own start and end,
				// never as a recurrence rule.
				all.Append(writeVCS(ee, false, false));
			}


			// All-day, non-canceled events bounded by sysTime, written after the timed ones.
			alldayEvents = getAllEvents("existfullday", "y");

			foreach (EventEntry ee in alldayEvents)
			{

				all.Append(writeVCS(ee, false, true));
			}

			all.Append("END:VCALENDAR\n");

            // The download goes to calendard.vcs beside the uploaded files, not over calendar.vcs
            // or calendar2.vcs.
            string vcfname = folderPath + "calendard.vcs";

            string finfilepath = folderPath + "finishd.txt";


			// Both branches end with a freshly written file; createCanlendar also creates the
			// folder if needed.
			if (!System.IO.File.Exists(vcfname))
			{
                createCanlendar(all.ToString(), vcfname, folderPath);
			}
			else
			{
				System.IO.File.Delete(vcfname);
                createCanlendar(all.ToString(), vcfname, folderPath);
			}
            // finishd.txt holds the local completion time in the current culture's default format,
            // written only after calendard.vcs was written.
            if (!System.IO.File.Exists(finfilepath))
                createCanlendar(DateTime.Now.ToString(), finfilepath, folderPath);
            else
            {
                System.IO.File.Delete(finfilepath);
                createCanlendar(DateTime.Now.ToString(), finfilepath, folderPath);
            }

		}



        /// <summary>
        /// selectCase chooses the deleted/hidden flags and how events are filtered by all-day and
        /// cancelled status. An unknown case returns null. With "y" the query starts at sysTime,
        /// with "n" it ends at sysTime, and any other value applies no date bound. An event with
        /// several matching When entries is added once per match, but once only for "existcommon"
        /// and "existfullday".
        /// </summary>
        private List<EventEntry> getAllEvents(string selectCase,string updateAftersystemtime)
        {
            EventQuery eventQuery = new EventQuery();
            
            // Every case queries the same feed; only the extra parameters, the date bound and the
            // filtering differ.
            eventQuery.Uri = new Uri("https://www.google.com/calendar/feeds/default/private/full");

            List<EventEntry> needEvents = new List<EventEntry>();


            EventFeed feed = null;
            // Case names are matched case-insensitively, and so is the y/n argument.
            if (selectCase.ToLower().Equals("all"))
            {
                // all: deleted and hidden events are included, and every entry is returned
                // unfiltered.
                eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if(updateAftersystemtime.ToLower().Equals("y"))
                {
                    eventQuery.StartDate = sysTime;
                }
                else
                {
                    if (updateAftersystemtime.ToLower().Equals("n"))
                    {
                        eventQuery.EndDate = sysTime;
                    }
                }
                feed = service.Query(eventQuery);
                foreach (EventEntry ee in feed.Entries)
                {
                    needEvents.Add(ee);
                }
                
                return needEvents;
            }
            else
                if (selectCase.ToLower().Equals("allexist"))
                {
                    // allexist: the same as all, but deleted events are left out of the feed.
                    eventQuery.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
                    if (updateAftersystemtime.ToLower().Equals("y"))
                    {
                        eventQuery.StartDate = sysTime;
                    }
                    else
                    {
                        if (updateAftersystemtime.ToLower().Equals("n"))
                        {
                            eventQuery.EndDate = sysTime;
                        }
                    }
                    feed = service.Query(eventQuery);
                    foreach (EventEntry ee in feed.Entries)
                    {
                        needEvents.Add(ee);
                    }
                    return needEvents;
                }
                else

                    if (selectCase.ToLower().Equals("allfullday"))
                    {
                        // allfullday keeps deleted events in the feed and does not check status.
                        eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                        if (updateAftersystemtime.ToLower().Equals("y"))
                        {
                            eventQuery.StartDate = sysTime;
                        }
                        else
                        {
                            if (updateAftersystemtime.ToLower().Equals("n"))
                            {
                                eventQuery.EndDate = sysTime;
                            }
                        }
                        feed = service.Query(eventQuery);
                        foreach (EventEntry ee in feed.Entries)
                        {
                            foreach (When when in ee.Times)
                            {
                                if (when.AllDay)
                                    needEvents.Add(ee);
                            }
                        }


                        return needEvents;
                    }
                    else
                        if (selectCase.ToLower().Equals("existfullday"))
                        {
                            // existfullday is the only case that also leaves hidden events out.
                            eventQuery.ExtraParameters = "showdeleted=false&showhidden=false&max-results=100000";
                            if (updateAftersystemtime.ToLower().Equals("y"))
                            {
                                eventQuery.StartDate = sysTime;
                            }
                            else
                            {
                                if (updateAftersystemtime.ToLower().Equals("n"))
                                {
                                    eventQuery.EndDate = sysTime;
                                }
                            }
                            feed = service.Query(eventQuery);
                            foreach (EventEntry ee in feed.Entries)
                            {
                                foreach (When when in ee.Times)
                                {
                                    if (when.AllDay)
                                    {
                                        // The break ends the inner loop at the first all-day When,
                                        // whether or not the entry was kept.
                                        if (ee.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                                            needEvents.Add(ee);
                                        break;
                                    }
                                }
                            }

                            return needEvents;
                        }
                        else
                            if (selectCase.ToLower().Equals("delfullday"))
                            {
                                // delfullday returns only canceled all-day events.
                                eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                                if (updateAftersystemtime.ToLower().Equals("y"))
                                {
                                    eventQuery.StartDate = sysTime;
                                }
                                else
                                {
                                    if (updateAftersystemtime.ToLower().Equals("n"))
                                    {
                                        eventQuery.EndDate = sysTime;
                                    }
                                }
                                feed = service.Query(eventQuery);
                               

                                foreach (EventEntry ee in feed.Entries)
                                {
                                    foreach (When when in ee.Times)
                                    {
                                        if(when.AllDay)
                                        {
                                            if (ee.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                                needEvents.Add(ee);
                                        }
                                    }
                                }

                                return needEvents;
                            }
                        else
                            if (selectCase.ToLower().Equals("delfulldayt"))
                            {
                                eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                                if (updateAftersystemtime.ToLower().Equals("y"))
                                {
                                    eventQuery.StartDate = sysTime;
                                    // With y, delfulldayt bounds by sysTime and also by queryStart
                                    // as StartTime; with n it behaves like delfullday.
                                    eventQuery.StartTime = queryStart;
                                }
                                else
                                {
                                    if (updateAftersystemtime.ToLower().Equals("n"))
                                    {
                                        eventQuery.EndDate = sysTime;
                                    }
                                }
                                feed = service.Query(eventQuery);



                                foreach (EventEntry ee in feed.Entries)
                                {
                                    foreach (When when in ee.Times)
                                    {

                                        if (when.AllDay)
                                        {
                                            if (ee.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                                needEvents.Add(ee);
                                        }
                                    }
                                }

                                return needEvents;
                            }
                            else
                                if (selectCase.ToLower().Equals("allcommon"))
                                {
                                    // allcommon returns entries with timed Whens, deleted or not,
                                    // with no status check.
                                    eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                                    if (updateAftersystemtime.ToLower().Equals("y"))
                                    {
                                        eventQuery.StartDate = sysTime;
                                    }
                                    else
                                    {
                                        if (updateAftersystemtime.ToLower().Equals("n"))
                                        {
                                            eventQuery.EndDate = sysTime;
                                        }
                                    }
                                    feed = service.Query(eventQuery);


                                    foreach (EventEntry ee in feed.Entries)
                                    {
                                        foreach (When when in ee.Times)
                                        {
                                            if (!(when.AllDay))
                                            {
                                                needEvents.Add(ee);

                                            }
                                        }
                                    }

                                    return needEvents;
                                }
                                else
                                    if (selectCase.ToLower().Equals("delcommon"))
                                    {
                                        // delcommon returns only canceled timed events.
                                        eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                                        if (updateAftersystemtime.ToLower().Equals("y"))
                                        {
                                            eventQuery.StartDate = sysTime;
                                        }
                                        else
                                        {
                                            if (updateAftersystemtime.ToLower().Equals("n"))
                                            {
                                                eventQuery.EndDate = sysTime;
                                            }
                                        }
                                        feed = service.Query(eventQuery);


                                        foreach (EventEntry ee in feed.Entries)
                                        {
                                            foreach (When when in ee.Times)
                                            {

                                                if (!(when.AllDay))
                                                {
                                                    if (ee.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                                        needEvents.Add(ee);
                                                }
                                            }
                                        }

                                        return needEvents;
                                    }
                                    else
                                        if (selectCase.ToLower().Equals("delcommont"))
                                        {
                                            eventQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                                            if (updateAftersystemtime.ToLower().Equals("y"))
                                            {
                                                eventQuery.StartDate = sysTime;
                                                // delcommont differs from delcommon only in the
                                                // queryStart bound under y.
                                                eventQuery.StartTime = queryStart;
                                            }
                                            else
                                            {
                                                if (updateAftersystemtime.ToLower().Equals("n"))
                                                {
                                                    eventQuery.EndDate = sysTime;
                                                }
                                            }
                                            feed = service.Query(eventQuery);


                                            foreach (EventEntry ee in feed.Entries)
                                            {
                                                foreach (When when in ee.Times)
                                                {
                                                    if (!(when.AllDay))
                                                    {
                                                        if (ee.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                                            needEvents.Add(ee);
                                                    }
                                                }
                                            }

                                            return needEvents;
                                        }
                                        else
                                            if (selectCase.ToLower().Equals("existcommon"))
                                            {
                                                // existcommon is the case readAllEvents uses for
                                                // timed events.
                                                eventQuery.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";

                                                if (updateAftersystemtime.ToLower().Equals("y"))
                                                {
                                                    eventQuery.StartDate = sysTime;
                                                }
                                                else
                                                {
                                                    if (updateAftersystemtime.ToLower().Equals("n"))
                                                    {
                                                        eventQuery.EndDate = sysTime;
                                                    }
                                                }
                                                feed = service.Query(eventQuery);



                                                foreach (EventEntry ee in feed.Entries)
                                                {
                                                    foreach (When when in ee.Times)
                                                    {
                                                        if (!(when.AllDay))
                                                        {
                                                            // The first timed When decides: a non-canceled entry
                                                            // is added once, and the break skips its remaining
                                                            // Whens.
                                                            if (ee.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                                                                needEvents.Add(ee);
                                                            break;
                                                        }
                                                    }
                                                }
                                                return needEvents;
                                            }
                                            else
                                                return null;


        }



		/// <summary>
		/// 构建VCS文件
		/// </summary>
		/// <param name="ee"></param>
		/// <returns></returns>
		private StringBuilder writeVCS(EventEntry ee,bool showRecurrence,bool isalldayE)
		{
			StringBuilder content = new StringBuilder();


			DateTime startedtime = new DateTime();
			DateTime endtime = new DateTime();

			// Only the last When is kept, so an event with several times is written with its final
			// one; an event with none writes DateTime.MinValue.
			foreach (When when in ee.Times)
			{
				startedtime = when.StartTime;
				endtime = when.EndTime;
			}


			content.Append("BEGIN:VEVENT\n");
		    // GID carries the server's event id into the written file.
		    content.Append("GID:" + ee.EventId + "\n");

			if (!showRecurrence)
			{

				if (isalldayE)
				{


					// All-day dates are written in the full yyyyMMddTHHmmssZ form from serverTime,
					// not as a bare date; CalendarTime accepts this through its longer branch.
					content.Append("DTSTART;VALUE=DATE:" + serverTime(startedtime) + "\n");
					content.Append("DTEND;VALUE=DATE:" + serverTime(endtime) + "\n");
				}
				else
				{
					content.Append("DTSTART:" + serverTime(startedtime) + "\n");
					content.Append("DTEND:" + serverTime(endtime) + "\n");
					content.Append("ACTION:DISPLAY\n");
                    // Any reminder at all produces a 10-minute VALARM, matching the reminder
                    // readCalenderAndUpdate sets for a VALARM block.
                    if (ee.Reminders.Count > 0)
                    {
                        content.Append("BEGIN:VALARM\n");
                        content.Append("TRIGGER:-PT10M\n");
                        content.Append("END:VALARM\n");
                    }
				}

			}
			else
			{
				// Reached only when showRecurrence is true, which readAllEvents never passes.
				// Carriage returns are stripped so the rule's lines end in \n like the rest.
				content.Append(ee.Recurrence.Value.Replace("\r","") + "\n");

			}


			// Newlines in title and description are escaped as a literal \n, so each property
			// stays on one line, as the line-by-line readers require.
			content.Append("SUMMARY:" + ee.Title.Text.Replace("\n", "\\n") + "\n");

			content.Append("DESCRIPTION:" + ee.Content.Content.Replace("\n", "\\n") + "\n");
			content.Append("END:VEVENT\n");

			return content;
		}
		/// <summary>
		/// 时间服务器－－格林威治
		/// </summary>
		/// <param name="dts"></param>
		/// <returns></returns>
		public string serverTime(DateTime dts)
		{
			// The year is not padded, so only years 1000 to 9999 give the 16-character form that
			// CalendarTime parses by position.
			int year = dts.Year;

			string month = dts.Month.ToString().PadLeft(2, '0');

			string day = dts.Day.ToString().PadLeft(2, '0');

			string hour = dts.Hour.ToString().PadLeft(2, '0');

			string minute = dts.Minute.ToString().PadLeft(2, '0');

			string second = dts.Second.ToString().PadLeft(2, '0');


			// Z is appended, but the parts come from dts as they are, with no conversion to UTC;
			// for example 9:05:03 becomes T090503Z.
			return year + month + day + "T" + hour + minute + second + "Z";


		}

		/// <summary>
		/// 创建文件
		/// </summary>
		/// <param name="vcfContent"></param>
		/// <param name="vcfName"></param>
		private void createCanlendar(string vcfContent, string vcfName,string fname)
		{
            // fname is the folder; it is created first so the file can be opened in it.
            if (!System.IO.Directory.Exists(fname))
            {
                System.IO.Directory.CreateDirectory(fname);
            }

			// FileMode.Create makes the file or truncates an existing one; the stream is closed at
			// once.
			FileStream fsOne = new FileStream(vcfName, FileMode.Create);
			fsOne.Dispose();
			fsOne.Close();

			// Writes UTF-16 little-endian text with a byte-order mark and append false, replacing
			// any content; each \n becomes Environment.NewLine.
			StreamWriter swOne = new StreamWriter(vcfName, false, Encoding.Unicode);

			swOne.Write(vcfContent.Replace("\n", Environment.NewLine));

			swOne.Dispose();
			swOne.Close();


		}



		#region test
		/// <summary>
		/// 从服务器获取全部事件
		/// </summary>
		private void getEvents()
		{

			// Not part of the constructor's sequence; it queries the feed including deleted but
			// not hidden events.
			EventQuery eventQuery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");

			eventQuery.ExtraParameters = "showdeleted=true&showhidden=false&max-results=100000";
			EventFeed feed = service.Query(eventQuery);

			AtomFeed batchRequest = new AtomFeed(feed);


			int i = 0;
			foreach (EventEntry ee in feed.Entries)
			{
				i++;
				batchRequest.Entries.Add(ee);
				// Each entry is sent back as a batch query operation in groups of 900; the
				// responses are not kept.
				ee.BatchData = new GDataBatchEntryData("B" + i, GDataBatchOperationType.query);
				if (i % 900 == 0)
				{
					service.Batch(batchRequest, new Uri(feed.Batch));

					batchRequest.Entries.Clear();
				}
			}
			if (batchRequest.Entries.Count != 0)
				service.Batch(batchRequest, new Uri(feed.Batch));

		}

		/// <summary>
		/// 从服务器获取全部事件
		/// </summary>
		void getEvents1()
		{
			EventQuery eventQuery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");

			eventQuery.ExtraParameters = "showdeleted=true&showhidden=false&max-results=100000";
			EventFeed feed = service.Query(eventQuery);


			List<EventEntry> entryList = new List<EventEntry>();
			foreach (EventEntry ee in feed.Entries)
			{

				entryList.Add(ee);

			}
		}
		/// <summary>
		/// 从服务器获取全部事件
		/// </summary>
		void getEvents2()
		{
			EventQuery eventQuery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");

			eventQuery.ExtraParameters = "showdeleted=true&showhidden=false&max-results=100000";
			EventFeed feed = service.Query(eventQuery);


			// A fixed array of 100000 slots, matching the max-results limit in the query; a feed
			// with more entries would overflow it.
			EventEntry[] entries = new EventEntry[100000];
			int countarray = 0;
			foreach (EventEntry ee in feed.Entries)
			{

				entries[countarray] = ee;
				countarray++;

			}
		}


		void getEvents3()
		{

			// A fixed list of event ids, each fetched on its own by appending it to the feed
			// address.
			List<string> ListEventID = new List<string>();
			ListEventID.Add("12vu6v10oigplhl69sfrjrt2ts");
			ListEventID.Add("1fp30e27lvqa7k4btha1ofvn34");
			ListEventID.Add("12cnga4hkh7j5sicie0mdd18jg");
			ListEventID.Add("1g1kupuqlgte7i39vkdsst77us");
			ListEventID.Add("1h84khj90oiqojef5f5lok5nd0");
			ListEventID.Add("1bhmpv7mfsnt19u4uag14euo2s");
			ListEventID.Add("1vnumfp96v6ihd3uaj40pgri7k");
			ListEventID.Add("2fe3chcfkckcaab5le5bud08kg");
			ListEventID.Add("352nla6jl1sq8d68prduhtfl8s");
			// Logs in again before the lookups.
			this.service = loginIn();
			foreach (string eventID in ListEventID)
			{
				EventQuery eventQuery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full/" + eventID);

				EventFeed feed = null;
				try
				{
					feed = service.Query(eventQuery);

					// An empty feed makes Entries[0] throw; the catch moves on to the next id, as
					// it does for any failed query.
					if (feed.Entries[0] != null)
					{
						;
					}
					else
					{
					}


				}
				catch
				{
					continue;
				}
			}
		}
		#endregion
	}
}
