/*
 * Runs one two-way sync between a local calendar kept as text files in a folder and a Google
 * Calendar account through the GData client, all from the form's constructor. A log line names the
 * folder, the previous sync time and a retention period. The steps then log in, delete server
 * events older than that period, apply deletions listed in a change file, upload local timed
 * events, fold server all-day events that share a start time into one entry, upload local all-day
 * events, and write the server's changes back to files before ending the process. Shared fields
 * carry state between steps: sysTime decides every conflict, and isFirstSync and queryStart change
 * what later queries return, so the step order matters. Server changes mostly go through batch
 * feeds sent in fixed-size blocks, with some deletes and updates made at once.
 */
using System;
using System.IO;
using Google.GData.Client;
using Google.GData.Calendar;
using System.Windows.Forms;
using System.Text;
using Google.GData.Extensions;
using System.Collections.Generic;
using System.Diagnostics;

namespace cald2beta4
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Folder of the running executable. Being static, it is set before the instance
        /// initializers below build their default paths from it; getFilePath later replaces most of
        /// those paths with the folder named in the log.
        /// </summary>
        public static string appstring = Application.StartupPath;

        /// <summary>
        /// Set once by loginIn in the constructor. Every server query, batch, delete and update in
        /// this form goes through it, so no server step may run before login.
        /// </summary>
        private CalendarService service = null;

        /// <summary>
        /// Credentials file read by loginIn; getFilePath points it at finish.txt inside the synced
        /// folder.
        /// </summary>
        public string userLoginpath = appstring + "\\contsync\\finish.txt";
        /// <summary>
        /// The one path getFilePath never changes, because it is the file that names the folder;
        /// its first line must have the form folder|stamp|days.
        /// </summary>
        public string logPath = appstring + "\\synclog1.txt";
        /// <summary>
        /// Change file read by deleteCE, holding event ids separated by '|'; getFilePath makes it
        /// change.txt in the synced folder.
        /// </summary>
        public string deletevcf = appstring + "\\contsync\\change.txt";
        /// <summary>
        /// Local timed-event file read by readCalenderAndUpdate; getFilePath replaces the contacts
        /// default with calendar.vcs in the synced folder.
        /// </summary>
        public string filePath = appstring + "\\contsync\\contacts.vcf";
        /// <summary>
        /// Folder every output file is written into. Names are appended by plain concatenation, so
        /// the value must end with a path separator, as the default does.
        /// </summary>
        public string folderPath = appstring + "\\contsync\\";
        /// <summary>
        /// Local all-day file read by readAlldayCalendar20111029; getFilePath makes it
        /// calendar2.vcs in the synced folder.
        /// </summary>
        public string alldayFile = appstring + "/cal/calendar2.vcs";


        private List<EventEntry> LocalandServer = new List<EventEntry>();
        public string myGmail = string.Empty;
        /// <summary>
        /// Shared server-entry list. getAllEvents(bool) refills it, and deleteCE and
        /// readCalenderAndUpdate overwrite it with their own query results; findGid searches
        /// whatever it holds at that moment.
        /// </summary>
        public List<EventEntry> eventEntryList = new List<EventEntry>();
        /// <summary>
        /// Time of the previous sync. A server entry updated before it counts as older than the
        /// local copy and may be overwritten or deleted; one updated after it wins over local data.
        /// Stays at DateTime.MinValue if the log cannot be read.
        /// </summary>
        public DateTime sysTime = new DateTime();
        /// <summary>
        /// Scratch lists passed between steps. Each getAllEvents(bool) call clears alldayEvents,
        /// ExistallDayEvents, deletealldayevents and commomEvents first, and the download methods
        /// reassign them with their own query results.
        /// </summary>
        public List<EventEntry> alldayEvents = new List<EventEntry>();
        public List<EventEntry> commomEvents = new List<EventEntry>();
        public List<EventEntry> ExistallDayEvents = new List<EventEntry>();
        public List<EventEntry> deletealldayevents = new List<EventEntry>();
        public List<EventEntry> tempalldayevents = new List<EventEntry>();
        /// <summary>
        /// Static flag set by getFilePath. When true, deleteCE and the canceled all-day
        /// placeholders in the download are skipped, and getAllEvents(bool) fills only
        /// eventEntryList.
        /// </summary>
        public static bool isFirstSync = false;
        /// <summary>
        /// Retention setting taken from the log's third field; deleteCanlendarEvent acts only on
        /// 30, 180 or 365.
        /// </summary>
        public string deltime = string.Empty;
        /// <summary>
        /// Lower bound on event start times for the later queries that use it. It stays MinValue,
        /// meaning no bound, unless deleteCanlendarEvent accepted a retention value.
        /// </summary>
        public static DateTime queryStart = DateTime.MinValue;
        public List<string> delid = new List<string>();

        /// <summary>
        /// Runs the whole sync inside the constructor: uploads first, so local edits reach the
        /// server, then the download writes the server state back to files. An exception that
        /// escapes a step, such as the rethrow in readCalenderAndUpdate, aborts construction and
        /// leaves every later step unrun.
        /// </summary>
        public Form1()
        {
           
            InitializeComponent();
            // getFilePath must run first, because it sets sysTime, deltime, isFirstSync and every
            // file path that the later steps read.
            getFilePath();
            // loginIn must follow getFilePath because it reads userLoginpath, which getFilePath
            // sets.
            service = loginIn();
            // Sets queryStart, which getAllEvents(bool) and the delfulldayt and delcommont queries
            // read, so it has to run before them.
            deleteCanlendarEvent();

            // deleteCE is skipped when getFilePath found the first-sync marker in the log.
            if (isFirstSync == false)
            {
                deleteCE();
            }
            // Upload order: local timed events, then merge folds existing all-day server events
            // sharing a start into one entry, then local all-day records are matched against that
            // merged result.
            readCalenderAndUpdate();
            merge();
            readAlldayCalendar20111029();
            // The download runs last, so the files it writes hold every change the upload steps
            // made on the server.
            readAllCalendarandDownLoadBeta3();
            this.Hide();

            // The process ends here, right after the download; nothing after the constructor runs
            // and the form is never shown.
            Process p = Process.GetProcessById(Process.GetCurrentProcess().Id); 
            p.Kill();
        }

        /// <summary>
        /// Reads the log's first line, splits it on '|' into folder, previous-sync stamp and
        /// retention days, and derives sysTime, deltime, isFirstSync and the file paths from it.
        /// Any failure, such as a missing file, a line without '|' or a short stamp, is swallowed,
        /// and every field not yet assigned keeps its default.
        /// </summary>
        private void getFilePath()
        {
              StreamReader sr = null;
              try
              {
                   sr = new StreamReader(logPath, Encoding.GetEncoding("gb2312"));
                   string line = sr.ReadLine();

                   // pt is the text before the first '|' and becomes the folder; st is all after
                   // it, split again so sst[0] is the stamp and sst[1] the retention value. A line
                   // with a single '|' throws at sst[1], before any path is changed.
                   string pt = line.Substring(0, line.IndexOf("|"));
                   string st = line.Substring(line.IndexOf("|") + 1).Trim();
                   string[] sst = st.Split('|');
                   st = sst[0];
                   deltime = sst[1];
                   // This exact value marks a first sync, which skips deleteCE and changes how
                   // getAllEvents(bool) and the download step behave.
                   if (st.Equals("19001201120000"))
                   {
                       isFirstSync = true;
                   }

                   line = pt;
                   // The stamp is read as fixed-width yyyyMMddHHmmss digits; fewer than 14
                   // characters or a non-digit throws and leaves sysTime at its default.
                   int syear = System.Convert.ToInt32(st.Substring(0, 4));
                   int smonth = System.Convert.ToInt32(st.Substring(4, 2));
                   int sday = System.Convert.ToInt32(st.Substring(6, 2));
                   int shour = System.Convert.ToInt32(st.Substring(8, 2));
                   int sminute = System.Convert.ToInt32(st.Substring(10, 2));
                   int ssecond = System.Convert.ToInt32(st.Substring(12, 2));
                   sysTime = new DateTime(syear, smonth, sday, shour, sminute, ssecond);
                   // Paths are built by concatenation, so the folder text in the log must end with
                   // a separator.
                   filePath = line.Trim() + "calendar.vcs";
                   userLoginpath = line.Trim() + "finish.txt";
                   deletevcf = line + "change.txt";
                   alldayFile = line + "calendar2.vcs";
                   folderPath = line;
              }
              catch
              {

              }
              finally
              {
                  // sr is still null when the log could not be opened; the inner catch absorbs the
                  // exception that Close then throws.
                  try
                  {
                      sr.Close();
                      sr.Dispose();
                  }
                  catch
                  {
                  }
              }
        }

        /// <summary>
        /// Reads the credentials file line by line: a line containing GMAIL gives the account and a
        /// line containing MM gives the password, each as the text after the first colon. A later
        /// matching line replaces an earlier one. If the file is missing or unreadable, the service
        /// is still built, with empty strings as credentials.
        /// </summary>
        private CalendarService loginIn()
        {
            StreamReader sr = null;
            CalendarService service = null;
            string line = string.Empty;
            string gmail = string.Empty;
            string password = string.Empty;
            try
            {
                sr = new StreamReader(userLoginpath, Encoding.GetEncoding("gb2312"));
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.IndexOf("GMAIL") != -1)
                    {
                        gmail = line.Substring(line.IndexOf(":") + 1);
                        myGmail = gmail;
                    }

                    if (line.IndexOf("MM") != -1)
                    {
                        password = line.Substring(line.IndexOf(":") + 1);
                    }

                }
            }
            catch
            {
            }
            finally
            {
                // sr is null when the credentials file could not be opened; the empty catch
                // absorbs the resulting exception.
                try
                {
                    sr.Dispose();
                    sr.Close();
                }
                catch
                {
                }
            }
            service = new CalendarService("c1");
            service.setUserCredentials(gmail, password);
            return service;
        }
        /// <summary>
        /// Deletes server events whose start lies between DateTime.MinValue and a cutoff before
        /// now: one month for 30, six months for 180, one year for 365. Any other deltime returns
        /// at once and leaves queryStart at MinValue. The cutoff also becomes queryStart, so the
        /// later queries begin where this deletion ends.
        /// </summary>
        private void deleteCanlendarEvent()
        {
            EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            if (deltime.Trim().Equals("180"))
            {
                DateTime earlystart = System.DateTime.Now.AddMonths(-6);
                DateTime startdate = DateTime.MinValue;
                // StartTime and EndTime bound the event start times the feed returns.
                query.StartTime = startdate;
                query.EndTime = earlystart;
                queryStart = earlystart;
            }
            else if (deltime.Trim().Equals("30"))
            {
                DateTime earlystart = System.DateTime.Now.AddMonths(-1);
                DateTime startdate = DateTime.MinValue;
                query.StartTime = startdate;
                query.EndTime = earlystart;
                queryStart = earlystart;
            }
            else if (deltime.Trim().Equals("365"))
            {
                DateTime earlystart = System.DateTime.Now.AddYears(-1);
                DateTime startdate = DateTime.MinValue;
                query.StartTime = startdate;
                query.EndTime = earlystart;
                queryStart = earlystart;
            }
            else
                return;
            
            // max-results is raised so one query returns the whole window, and showdeleted=false
            // keeps already canceled events out of the delete batch.
            query.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";



            EventFeed feed = service.Query(query);
            int i = 0;
            AtomFeed batchFeed = new AtomFeed(feed);
            foreach (EventEntry entry in feed.Entries)
            {
                try
                {
                    // i rises twice per entry, here and inside the id, so ids run delete1,
                    // delete3, and so on, and i%980 reaches zero after every 490 entries, when
                    // that block is sent and the feed cleared.
                    i++;
                    entry.BatchData = new GDataBatchEntryData("delete" + i++, GDataBatchOperationType.delete);
                    batchFeed.Entries.Add(entry);
                    if (i % 980 == 0)
                    {
                        service.Batch(batchFeed, new Uri(feed.Batch));

                        batchFeed.Entries.Clear();
                    }
                }
                catch
                {

                }
            }
            // Sends the last partial block; when no entries remain nothing is sent.
            if (batchFeed.Entries.Count != 0)
                service.Batch(batchFeed, new Uri(feed.Batch));
        }



        /// <summary>
        /// Clears and refills the shared lists; when isFirstSync is false, non-recurring entries
        /// are also split into all-day (existing or canceled) and timed lists.
        /// </summary>
        private List<EventEntry> getAllEvents(bool showDeleted)
        {
            // All four typed lists are cleared even on a first sync, when only eventEntryList is
            // refilled.
            eventEntryList.Clear();
            ExistallDayEvents.Clear();
            deletealldayevents.Clear();
            commomEvents.Clear();
            alldayEvents.Clear();
            EventQuery query = new EventQuery();
            query.Uri = new Uri("https://www.google.com/calendar/feeds/default/private/full");
            // With showdeleted=true, canceled events come back too, and the split below sorts them
            // into deletealldayevents.
            if (showDeleted)
            {
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
            }
            else
            {
                query.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
            }
            // StartDate bounds the update time, so only entries changed since the last sync
            // return; StartTime bounds the event start at queryStart, the retention cutoff.
            query.StartDate = sysTime;
            query.StartTime = queryStart;
            EventFeed feed = service.Query(query);
            if (!isFirstSync)
            {
                foreach (EventEntry entry in feed.Entries)
                {
                    eventEntryList.Add(entry);
                    // Recurring entries go only into eventEntryList. An entry is added once per
                    // When, so an entry with two times appears twice in the typed lists.
                    if (entry.Recurrence == null)
                    {
                        foreach (When w in entry.Times)
                        {
                            if (w.AllDay)
                            {
                                alldayEvents.Add(entry);
                                // Status is compared with the canceled URI; only entries that
                                // differ go to the existing list.
                                if (entry.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                                {
                                    ExistallDayEvents.Add(entry);

                                }
                                else
                                {
                                    deletealldayevents.Add(entry);
                                }
                            }
                            else
                            {
                                commomEvents.Add(entry);
                            }
                        }
                    }

                }
            }
            else
            {

                foreach (EventEntry entry in feed.Entries)
                {
                    eventEntryList.Add(entry);
                }
            }
            return eventEntryList;
        }

        /// <summary>
        /// Runs one query per call and filters its result by selectCase, compared
        /// case-insensitively. The second argument sets the update bound: y keeps entries updated
        /// since sysTime, n keeps those updated up to sysTime, and any other value, such as Q or q,
        /// sets no update bound. An unknown selectCase returns null without querying.
        /// </summary>
        private List<EventEntry> getAllEvents(string selectCase, string updateAftersystemtime)
        {
            EventQuery query = new EventQuery();
            query.Uri = new Uri("https://www.google.com/calendar/feeds/default/private/full");
            List<EventEntry> list = new List<EventEntry>();
            // all: every entry the feed returns, canceled ones included, with no time-kind filter.
            if (selectCase.ToLower().Equals("all"))
            {
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                    query.StartDate = sysTime;
                else if (updateAftersystemtime.ToLower().Equals("n"))
                    query.EndDate = sysTime;
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    list.Add(entry);

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("allexist"))
            {
                // allexist: showdeleted=false, so the server leaves canceled events out; recurring
                // and all-day entries are both kept.
                query.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                    query.StartDate = sysTime;
                else if
                    (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    list.Add(entry);

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("allfullday"))
            {
                
                // allfullday: no status check, so canceled all-day events are included, and with
                // no break an entry is added once per all-day When.
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (w.AllDay)
                        {
                            list.Add(entry);
                        }
                    }

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("existfullday"))
            {
                // existfullday is the only case that also drops hidden events (showhidden=false).
                // The break stops at the first all-day When, so each entry is added at most once,
                // and a canceled one is skipped even if a later When is all-day.
                query.ExtraParameters = "showdeleted=false&showhidden=false&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (w.AllDay)
                        {
                            if (entry.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(entry);
                            break;
                        }
                    }

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("delfullday"))
            {
                // delfullday: canceled all-day entries; without a break, an entry with two all-day
                // times is added twice.
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (w.AllDay)
                        {
                            if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(entry);
                        }
                    }

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("delfulldayt"))
            {
                // delfulldayt differs from delfullday in the queryStart bound under y and in the
                // break, which adds each entry at most once.
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                    query.StartTime = queryStart;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (w.AllDay)
                        {
                            if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(entry);
                            break;
                        }
                    }

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("allcommon"))
            {
                // allcommon: every entry with a timed When, canceled or not, added once per such
                // When.
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (!w.AllDay)
                        {
                            list.Add(entry);

                        }
                    }

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("delcommon"))
            {
                // delcommon: canceled timed entries, added once per timed When.
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (!w.AllDay)
                        {
                            if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(entry);

                        }
                    }

                }
                return list;
            }
            else if (selectCase.ToLower().Equals("delcommont"))
            {
                // delcommont: as delcommon, plus the queryStart bound under y and at most one
                // addition per entry.
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                    query.StartTime = queryStart;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (!w.AllDay)
                        {
                            if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(entry);
                            break;

                        }
                    }

                }
                return list;
            }

            else if (selectCase.ToLower().Equals("existcommon"))
            {
                // existcommon: the server already omits canceled entries; the status check and the
                // break keep each live timed entry once. Recurring entries are included.
                query.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    query.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    query.EndDate = sysTime;
                }
                EventFeed feed = service.Query(query);
                foreach (EventEntry entry in feed.Entries)
                {
                    foreach (When w in entry.Times)
                    {
                        if (!w.AllDay)
                        {
                            if (entry.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(entry);
                            break;
                        }
                    }

                }
                return list;
            }
            else
                return null;
        }
        /// <summary>
        /// Applies deletions recorded locally. The change file holds event ids each prefixed with
        /// '|', so the first split piece is empty and skipped. Each id is matched against
        /// non-recurring live server events updated up to sysTime, and the matches are deleted in
        /// batches. A server event changed after the last sync is not in that list, so such an edit
        /// survives a local delete.
        /// </summary>
        private void deleteCE()
        {
            StreamReader sr = null;
            string line = string.Empty;
            List<EventEntry> alleventlist = new List<EventEntry>();
            if (File.Exists(deletevcf))
            {
                // The query result also replaces the shared eventEntryList.
                eventEntryList = getAllEvents("allexist", "n");
                try
                {
                    sr = new StreamReader(deletevcf);
                    line = sr.ReadToEnd();
                    string[] flines = line.Split('|');

                    foreach (string f in flines)
                    {
                        if (f != string.Empty)
                        {
                            // Every id is compared with every entry, so n ids and m entries cost
                            // n×m comparisons; a repeated id adds the same entry twice.
                            foreach (EventEntry ee in eventEntryList)
                            {
                                if (ee.Recurrence == null)
                                {
                                    if (ee.EventId == f)
                                    {
                                        alleventlist.Add(ee);
                                    }
                                }

                            }
                        }
                    }

                    int i = 0;
                    // This query supplies the batch link and the base of the batch feed; its
                    // entries are not read.
                    EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");

                    EventFeed feed = service.Query(query);

                    AtomFeed atomfeed = new AtomFeed(feed);

                    EventEntry[] eentry = alleventlist.ToArray();

                    // With i starting at 0, i%980 is zero on the first pass, so the first entry is
                    // sent alone; later blocks go at i = 980, 1960 and so on, holding 980 entries
                    // each.
                    for (i = 0; i < eentry.Length; i++)
                    {
                        eentry[i].BatchData = new GDataBatchEntryData("batchalldaydd" + i, GDataBatchOperationType.delete);
                        atomfeed.Entries.Add(eentry[i]);

                        if (i % 980 == 0)
                        {
                            service.Batch(atomfeed, new Uri(feed.Batch));
                            atomfeed.Entries.Clear();
                        }
                    }
                    if (atomfeed.Entries.Count != 0)
                        service.Batch(atomfeed, new Uri(feed.Batch));
                }
                catch
                {

                }
                finally
                {
                    // sr is null when the change file could not be opened; the empty catch absorbs
                    // the exception from Close.
                    try
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }


        /// <summary>
        /// Turns a local stamp into a DateTime. Fifteen or more characters are read as date plus
        /// time, with the hour at positions 9–10 and the minute at 11–12, so position 8 (the T of
        /// yyyyMMddTHHmm) is skipped and seconds and any trailing Z are ignored. Eight to fourteen
        /// characters give the date at midnight; anything shorter returns default(DateTime), which
        /// is DateTime.MinValue.
        /// </summary>
        private static DateTime CalendarTime(string time)
        {
            time = time.Trim();
            DateTime dt = new DateTime();
            if (time.Length >= 15)
            {
                // D4 and D2 only format numbers; applied to these substrings they leave the text
                // unchanged, so only the hour is normalised, through int.Parse.
                string calendarTimeYear = string.Format("{0:D4}", time.Substring(0, 4));
                string calendarTimeMonth = string.Format("{0:D2}", time.Substring(4, 2));
                string calendarTimeDay = string.Format("{0:D2}", time.Substring(6, 2));

                string calendarTimeHour = string.Format("{0:D2}", int.Parse( time.Substring(9, 2)));
                string calendarTimeMinute = string.Format("{0:D2}", time.Substring(11, 2));
                string calendarTimeText = calendarTimeYear + "-" + calendarTimeMonth + "-" + calendarTimeDay + " " +
                                      calendarTimeHour + ":" + calendarTimeMinute ;
                // A non-numeric hour makes int.Parse throw, and an impossible date makes
                // Convert.ToDateTime throw; both exceptions reach the caller. The text is parsed
                // with the current culture.
                dt = Convert.ToDateTime(calendarTimeText).AddHours(0);
            }
            else
                if (time.Length >= 8 && time.Length < 15)
                {
                    string calendarTimeYear = string.Format("{0:D4}", time.Substring(0, 4));
                    string calendarTimeMonth = string.Format("{0:D2}", time.Substring(4, 2));
                    string calendarTimeDay = string.Format("{0:D2}", time.Substring(6, 2));
                    string calendarTimeText = calendarTimeYear + "-" + calendarTimeMonth + "-" + calendarTimeDay;
                    dt = Convert.ToDateTime(calendarTimeText);
                }

            return dt;
        }

        /// <summary>
        /// change \\n into \n
        /// </summary>
        private string dealNeline(string str)
        {
            // Null and empty both give an empty string, so callers can append or store the result
            // without a null check.
            if (!string.IsNullOrEmpty(str))
                return str.Replace("\\n", Environment.NewLine);
            else
                return "";
        }

        /// <summary>
        /// default:It has fixed startTime.
        /// makes us sure the same sources
        /// </summary>
        private bool isSameEvent(CanlendarEvents local, EventEntry server)
        {
            // The title must match exactly after trimming both sides; a summary that was never set
            // is null and makes Trim throw. One of the server's times must then match both start
            // and end to the second.
            if (local.summary.Trim().Equals(server.Title.Text.Trim()))
            {
                foreach (When w in server.Times)
                {
                    if (w.StartTime == local.dtStart)
                    {
                        if (w.EndTime == local.dtEnd)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// default:check the same startTime.make sure that the source
        /// existed.
        /// </summary>
        private bool isSameTime(EventEntry aa, EventEntry bb)
        {
            // Any pair of times with the same start counts, so two all-day events on one date
            // match however their titles or end times differ.
            foreach (When w in aa.Times)
            {
                foreach (When q in bb.Times)
                {
                    if (w.StartTime == q.StartTime)
                        return true;
                }
            }
            return false;
        }
        private EventEntry findGid(string gid)
        {

            // Linear search over whatever eventEntryList holds. readCalenderAndUpdate fills it
            // with live timed events first, so the id of a canceled, all-day or absent event
            // returns null.
            foreach (EventEntry ce in eventEntryList)
            {
                if (ce.EventId == gid)
                {
                    return ce;
                }
            }
            return null;
        }
        /// <summary>
        /// Uploads the local timed-event file line by line: BEGIN:VEVENT starts a record, keyed
        /// lines fill it, and END:VEVENT decides its fate. A record whose GID names a live server
        /// event overwrites that event when the server copy was last updated before sysTime. A
        /// record without a known GID becomes a new insert, after one server event with the same
        /// title, start and end is deleted. Inserts are sent in batches at the end.
        /// </summary>
        private void readCalenderAndUpdate()
        {
            string line = string.Empty;
            string keyvalue = string.Empty;
            string gid = string.Empty;
            CanlendarEvents events = null;
            List<EventEntry> alleventList = new List<EventEntry>();
            if (File.Exists(filePath))
            {
                // This feed supplies only the batch link; the lookup list comes from existcommon
                // below, with no update bound since Q matches neither y nor n.
                EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                EventFeed feed = service.Query(query);

                eventEntryList = getAllEvents("existcommon", "Q");
                StreamReader sr = new StreamReader(filePath, Encoding.GetEncoding("gb2312"));
                try
                {
                    bool hasAlarm = false;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Text after the first colon; for a line with no colon IndexOf gives -1
                        // and the whole line is taken.
                        keyvalue = line.Substring(line.IndexOf(":") + 1);
                        // Tests run in this order and the first hit wins, so each line is treated
                        // as one kind only. A keyed line before any BEGIN:VEVENT finds events null
                        // and throws, which the catch passes on.
                        if (line.IndexOf("BEGIN:VEVENT") != -1)
                        {
                            events = new CanlendarEvents();
                            hasAlarm = false;
                            gid = string.Empty;
                        }
                        else if (line.IndexOf("SUMMARY:") != -1)
                        {
                            events.summary = keyvalue;
                        }
                        else if (line.IndexOf("DTSTART:") != -1)
                        {
                            // The end is the start plus one hour unless a DTEND line follows.
                            When w = new When();
                            w.StartTime = CalendarTime(keyvalue);
                            events.dtStart = w.StartTime;
                            w.EndTime = w.StartTime.AddHours(1.0);
                            events.dtEnd = w.EndTime;
                        }
                        else if (line.IndexOf("DTEND:") != -1)
                        {
                            // An empty DTEND line keeps the one-hour end.
                            if (!string.IsNullOrEmpty(keyvalue))
                                events.dtEnd = CalendarTime(keyvalue);
                        }
                        else if (line.IndexOf("GID:") != -1)
                        {
                            // gid is cleared at each BEGIN:VEVENT, so an event without a GID line
                            // is a new one.
                            if (!string.IsNullOrEmpty(keyvalue))
                            {
                                gid = keyvalue;
                            }
                            else
                            {
                                gid = string.Empty;
                            }
                        }
                        else if (line.IndexOf("DESCRIPTION") != -1)
                        {
                            string descrption = line.Substring(line.IndexOf(":") + 1);
                            events.description = dealNeline(descrption);
                        }
                        else if (line.IndexOf("BEGIN:VALARM") != -1)
                        {
                            // hasAlarm is reset at each BEGIN:VEVENT, so an alarm speaks for its
                            // own event only.
                            hasAlarm = true;
                        }
                        else if (line.IndexOf("END:VEVENT") != -1)
                        {
                            // An empty gid, or one not in the live timed list, is handled as a new
                            // event.
                            EventEntry serverEntry = findGid(gid);
                            if (serverEntry == null)
                            {
                                foreach (EventEntry ee in eventEntryList)
                                {
                                    // Only the first matching server event is deleted, and at
                                    // once, not in the batch.
                                    if (isSameEvent(events, ee))
                                    {
                                        service.Delete(ee);
                                        break;
                                    }
                                }
                                EventEntry newEntry = giveValue(events, false);
                                // A VALARM in the file becomes a fixed 10-minute alert reminder;
                                // its trigger value is not read.
                                if (hasAlarm)
                                {
                                    newEntry.Reminder = new Reminder();
                                    newEntry.Reminder.Minutes = 10;
                                    newEntry.Reminder.Method = Reminder.ReminderMethod.alert;
                                    hasAlarm = false;
                                }
                                alleventList.Add(newEntry);
                            }
                            else if (DateTime.Compare(serverEntry.Updated, sysTime) < 0)
                            {
                                // Reached only when the server copy was last updated before
                                // sysTime. If the server changed it after the last sync, the local
                                // record is dropped and the server version stays.
                                serverEntry.Title.Text = events.summary;
                                serverEntry.Content.Content = events.description.Replace("\\n", Environment.NewLine);
                                foreach (When w in serverEntry.Times)
                                {
                                    w.StartTime = events.dtStart;
                                    w.EndTime = events.dtEnd;
                                    // Only the first When is changed.
                                    break;
                                }
                                // The update is sent at once, entry by entry, unlike the inserts
                                // below.
                                serverEntry.Update();
                            }
                        }
                    }

                    // Inserts go out in blocks of 980 counted from 1; the counter keeps each batch
                    // id distinct.
                    int i = 0;
                    AtomFeed atomfeed = new AtomFeed(feed);
                    foreach (EventEntry tempEvent in alleventList)
                    {
                        i++;
                        atomfeed.Entries.Add(tempEvent);
                        tempEvent.BatchData = new GDataBatchEntryData("h" + i + "dfadfadfdf", GDataBatchOperationType.insert);

                        if (i % 980 == 0)
                        {
                            service.Batch(atomfeed, new Uri(feed.Batch));
                            atomfeed.Entries.Clear();
                        }
                    }
                    if (atomfeed.Entries.Count != 0)
                        service.Batch(atomfeed, new Uri(feed.Batch));
                    atomfeed.Entries.Clear();
                }
                catch
                {
                    // The run stops here, so nothing is written back over the phone's calendar.
                    throw;
                }
                finally
                {
                    // sr is opened before the try, so it is never null here.
                    sr.Close();
                    sr.Dispose();
                }
            }

        }
        /// <summary>
        /// Folds existing all-day events updated since the last sync through Merge(list, true).
        /// Then, for each merged entry in turn, it queries events in the same time window updated
        /// since sysTime, appends the first one's content to the merged entry, retitles it and
        /// deletes that server event. The loop stops after the first entry whose query succeeds; a
        /// failure, including an empty result, moves on to the next entry.
        /// </summary>
        private void FunctionMerge()
        {

            List<EventEntry> existAllDay = getAllEvents("existfullday", "y");
            if (existAllDay.Count != 0)
            {
                EventEntry[] newAllDay = Merge(existAllDay, true);
                EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                foreach (EventEntry entry in newAllDay)
                {
                    DateTime start = new DateTime();
                    DateTime end = new DateTime();
                    // Only the last When is kept, as in revalue and writeVCS.
                    foreach (When w in entry.Times)
                    {
                        start = w.StartTime;
                        end = w.EndTime;
                    }
                    query.StartTime = start;
                    query.EndTime = end;
                    query.StartDate = sysTime;
                    try
                    {
                        EventFeed feed = service.Query(query);
                        // feed.Entries[0] throws when the window holds no event, which sends
                        // control to the catch.
                        entry.Content.Content = entry.Content.Content + feed.Entries[0].Content.Content;
                        entry.Title.Text = "全天安排";
                        feed.Entries[0].Delete();
                    }
                    catch
                    {
                        continue;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Combines existing all-day server events that share a start time into one entry per
        /// start, under the fixed all-day title. First each event is marked if another event with a
        /// different id starts at the same time; events with no partner are left alone. Marked
        /// events are then grouped: the first of each start becomes the head and later ones append
        /// their title and content to it. Every marked event is deleted on the server, and each
        /// head is inserted again as a fresh copy.
        /// </summary>
        private void merge()
        {
            // The lowercase q matches neither y nor n, so all live all-day events are considered,
            // whatever their update time.
            List<EventEntry> existAllDay = getAllEvents("existfullday", "q");
            /// the evententry is acceess existed.
            List<EventEntry> wantTomergeEvents = new List<EventEntry>();
            /// access merged.
            List<EventExist> haveMerged = new List<EventExist>();
            /// all deleted.
            List<EventEntry> delEntry = new List<EventEntry>();
            /// merged events.
            List<EventEntry> newEntry = new List<EventEntry>();
            foreach (EventEntry ee in existAllDay)
            {
                EventExist exist = new EventExist();
                exist.ee = ee;
                exist.has = false;
                haveMerged.Add(exist);

            }
            // Each event is compared with every other; break stops at the first partner, since one
            // is enough to mark aa.
            foreach (EventExist aa in haveMerged)
            {
                foreach (EventExist bb in haveMerged)
                {
                    if (aa.ee.EventId != bb.ee.EventId)
                    {
                        if (isSameTime(aa.ee, bb.ee))
                        {
                            aa.has = true;
                            break;
                        }
                    }
                }
            }
            bool isMerged = false;
            // isMerged resets per event; a marked event that finds no head with the same start
            // becomes a head itself.
            foreach (EventExist qq in haveMerged)
            {
                isMerged = false;
                if (qq.has)
                {
                    foreach (EventEntry cc in wantTomergeEvents)
                    {
                        if (isSameTime(qq.ee, cc))
                        {
                            // The first event of a day comes to hold "title:content" for itself
                            // followed by each later one, e.g. "A:x\nB:y\nC:z"; an event already
                            // under the merged title adds its content with no prefix.
                            string first = cc.Title.Text == "全天安排" ? "" : cc.Title.Text + ":";
                            string next = qq.ee.Title.Text == "全天安排" ? "" : qq.ee.Title.Text + ":";
                            // Literal \n sequences in both contents become real newlines as they
                            // are joined.
                            cc.Content.Content = first + cc.Content.Content.Replace("\\n", "\n") + "\n" + next + qq.ee.Content.Content.Replace("\\n", "\n");
                            cc.Title.Text = "全天安排";
                            isMerged = true;
                            break;
                        }

                    }
                    if (!isMerged)
                    {
                        wantTomergeEvents.Add(qq.ee);
                    }
                }

            }
            // Heads are marked too, so they are deleted along with the events folded into them;
            // the copies inserted below take their place.
            foreach (EventExist qq in haveMerged)
            {
                if (qq.has)
                {
                    delEntry.Add(qq.ee);
                }

            }

            foreach (EventEntry qq in wantTomergeEvents)
            {
                qq.Title.Text = "全天安排";
                newEntry.Add(qq);
            }

            // This feed supplies only the batch link and base for the delete and insert batches.
            EventQuery delequery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            delequery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=50000";
            EventFeed delefeed = service.Query(delequery);

            AtomFeed deleteBatch = new AtomFeed(delefeed);
            service.Batch(deleteBatch, new Uri(delefeed.Batch));
            int i = 0;
            // Deletes go out every 980 entries. If a block fails, the empty catch skips the Clear,
            // so those entries stay in the feed and are sent again with the next block.
            foreach (EventEntry ee in delEntry)
            {
                i++;
                ee.BatchData = new GDataBatchEntryData("wand" + i, GDataBatchOperationType.delete);
                deleteBatch.Entries.Add(ee);
                if (i % 980 == 0)
                {
                    try
                    {
                        service.Batch(deleteBatch, new Uri(delefeed.Batch));
                        deleteBatch.Entries.Clear();
                    }
                    catch
                    {

                    }
                }

            }
            int z = 0;
            if (deleteBatch.Entries.Count != 0)
            {
                service.Batch(deleteBatch, new Uri(delefeed.Batch));
                deleteBatch.Entries.Clear();
            }
            EventQuery addquery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            addquery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=50000";
            EventFeed addfeed = service.Query(addquery);

            AtomFeed insertBatch = new AtomFeed(delefeed);
            service.Batch(insertBatch, new Uri(addfeed.Batch));

            foreach (EventEntry ee in newEntry)
            {
                // revalue builds a new entry holding only title, content and the last When; it has
                // no id, so the insert creates a new server event.
                EventEntry copy = revalue(ee);
                z++;
                copy.BatchData = new GDataBatchEntryData(GDataBatchOperationType.insert);
                insertBatch.Entries.Add(copy);
                if (z % 980 == 0)
                {
                    try
                    {
                        service.Batch(insertBatch, new Uri(addfeed.Batch));
                        insertBatch.Entries.Clear();
                    }
                    catch
                    {
                    }
                }

            }
            if (insertBatch.Entries.Count != 0)
            {
                service.Batch(insertBatch, new Uri(addfeed.Batch));
                insertBatch.Entries.Clear();
            }
        }




        /// <summary>
        /// Reads the local all-day file (UTF-8) and reconciles it with live all-day server events
        /// matched by exact start and end. An unmatched record is inserted; a matched one whose
        /// server copy was not updated since sysTime is deleted and inserted again from the local
        /// record; a matched one the server changed since then is left as is. Records whose
        /// description is blank or only the fixed note text are never inserted. Parse and matching
        /// errors are swallowed, and whatever was queued is still sent.
        /// </summary>
        public void readAlldayCalendarAndUpdateBeta3()
        {
            StreamReader sr = null;
            string line = string.Empty;
            CanlendarEvents events = null;
            List<EventEntry> alleventList = new List<EventEntry>();
            List<CanlendarEvents> list = new List<CanlendarEvents>();
            List<EventEntry> notAccepted = new List<EventEntry>();
            if (File.Exists(alldayFile))
            {
                getAllEvents(false);
                try
                {
                    sr = new StreamReader(alldayFile, Encoding.UTF8);
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.IndexOf("BEGIN:VEVENT") != -1)
                        {
                            events = new CanlendarEvents();
                        }
                        else if (line.IndexOf("SUMMARY:") != -1)
                        {
                            events.summary = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DESCRIPTION:") != -1)
                        {
                            events.description = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DTSTART;VALUE=DATE:") != -1)
                        {
                            // The line right after DTSTART;VALUE=DATE is taken as the end without
                            // checking its key; if the file ends there, data1 is null and
                            // Substring throws.
                            string data1 = sr.ReadLine();
                            events.dtStart = CalendarTime(line.Substring(line.IndexOf(":") + 1));
                            events.dtEnd = CalendarTime(data1.Substring(data1.IndexOf(":") + 1));
                        }
                        else if (line.IndexOf("END:VEVENT") != -1)
                        {
                            list.Add(events);
                        }
                    }
                    alleventList = getAllEvents("existfullday", "Q");
                    EventEntry ce = new EventEntry();

                    foreach (CanlendarEvents ces in list)
                    {
                        EventEntry serverEntry = hasAllDayInServer(ces, alleventList);
                        if (serverEntry == null)
                        {
                            // A blank description, or the fixed note text alone with or without a
                            // literal \n, keeps the record from being inserted.
                            if ((ces.description.Trim() != "") && (!ces.description.Trim().Equals("随记：")) && (!ces.description.Trim().Equals("随记：\\n")))
                            {
                                ce = giveValue(ces, true);
                                notAccepted.Add(ce);
                            }
                        }
                        else if (!hasAfterUpdate(serverEntry))
                        {
                            // Deleted at once, while the replacement waits for the batch below; a
                            // record with a blank description is deleted on the server and not
                            // replaced.
                            service.Delete(serverEntry);
                            if ((ces.description.Trim() != "") && (!ces.description.Trim().Equals("随记：")) && (!ces.description.Trim().Equals("随记：\\n")))
                            {
                                ce = giveValue(ces, true);
                                notAccepted.Add(ce);
                            }
                        }

                    }
                }
                catch
                {
                }
                finally
                {
                    sr.Close();
                    sr.Dispose();
                }



                EventQuery query1 = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                query1.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";

                EventFeed feed = service.Query(query1);

                AtomFeed atomfeed = new AtomFeed(feed);
                atomfeed.Entries.Clear();
                EventEntry[] entries = notAccepted.ToArray();
                for (int h = 0; h < entries.Length; h++)
                {
                    entries[h].BatchData = new GDataBatchEntryData("batysd" + h, GDataBatchOperationType.insert);
                    atomfeed.Entries.Add(entries[h]);
                    // h starts at 0, so the first queued entry is sent on its own; later blocks go
                    // at h = 980, 1960 and so on.
                    if (h % 980 == 0)
                    {
                        try
                        {
                            service.Batch(atomfeed, new Uri(feed.Batch));
                            atomfeed.Entries.Clear();
                        }
                        catch
                        {
                        }
                    }
                }
                if (atomfeed.Entries.Count != 0)
                    service.Batch(atomfeed, new Uri(feed.Batch));
            }

        }


        /// <summary>
        /// True when the entry was updated at or after sysTime, meaning the server copy changed
        /// since the last sync.
        /// </summary>
        private bool hasAfterUpdate(EventEntry ce)
        {
            if (DateTime.Compare(ce.Updated, sysTime) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Groups entries updated after sysTime by equal start time. Every such entry is deleted on
        /// the server, and the group heads are inserted again as copies under the fixed title. An
        /// entry already under the fixed title has its title blanked and, with match still false,
        /// becomes a head of its own instead of being folded in.
        /// </summary>
        private void Merge(List<EventEntry> alldayEvents)
        {
            List<EventEntry> tempallday = new List<EventEntry>();
            EventQuery delequery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            delequery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
            EventFeed delefeed = service.Query(delequery);
            List<EventEntry> deleteallday = new List<EventEntry>(); ///要删除的全天事件；
            foreach (EventEntry entry in alldayEvents)
            {

                // Strictly after sysTime; an entry updated exactly at sysTime is left out.
                if (DateTime.Compare(entry.Updated, sysTime) > 0)
                {

                    // Handled per When, so an entry with several times can join several groups or
                    // head more than one.
                    foreach (When w in entry.Times)
                    {

                        bool match = false;
                        foreach (EventEntry kept in tempallday)
                        {
                            foreach (When te in kept.Times)
                            {
                                if (te.StartTime == w.StartTime)
                                {
                                    if (entry.Title.Text.Trim() == "全天安排")
                                        entry.Title.Text = "";
                                    else
                                    {
                                        // Kept content grows as previous text, newline, title with
                                        // colon, content. Example: head A with content a and entry
                                        // B with content b give A:a, newline, B:b.
                                        entry.Title.Text = entry.Title.Text + ":";
                                        kept.Content.Content = kept.Content.Content + "\n" + entry.Title.Text + entry.Content.Content;
                                        kept.Content.Content = kept.Content.Content.Replace("\\n", "\n");
                                        match = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (!match)
                        {
                            string mergedTitle = "全天安排";
                            if (entry.Title.Text != mergedTitle)
                            {
                                // A head's own title moves into its content as a title: prefix, so
                                // the title survives the retitle below as part of the content.
                                if (entry.Title.Text != string.Empty)
                                    entry.Content.Content = entry.Title.Text + ":" + entry.Content.Content.Replace("\\n", Environment.NewLine);
                                else
                                    entry.Content.Content = entry.Content.Content.Replace("\\n", Environment.NewLine);
                            }
                            tempallday.Add(entry);
                        }

                    }
                    try
                    {
                        deleteallday.Add(entry);
                    }
                    catch
                    {

                    }
                }
            }
            AtomFeed deleteBatch = new AtomFeed(delefeed);
            service.Batch(deleteBatch, new Uri(delefeed.Batch));
            EventEntry[] toDelete = deleteallday.ToArray();
            for (int i = 0; i < toDelete.Length; i++)
            {



                toDelete[i].BatchData = new GDataBatchEntryData("de" + i, GDataBatchOperationType.delete);
                deleteBatch.Entries.Add(toDelete[i]);
                // i starts at 0, so the first delete goes alone; later blocks go at 980, 1960 and
                // so on.
                if (i % 980 == 0)
                {
                    try
                    {
                        service.Batch(deleteBatch, new Uri(delefeed.Batch));
                        deleteBatch.Entries.Clear();
                    }
                    catch
                    {
                    }
                }
            }
            if (deleteBatch.Entries.Count != 0) service.Batch(deleteBatch, new Uri(delefeed.Batch));
            AtomFeed insertBatch = new AtomFeed(delefeed);
            EventEntry[] mergedEntries = tempallday.ToArray();
            for (int i = 0; i < mergedEntries.Length; i++)
            {
                // The fixed title is set on the original entries as well as on the copies, so
                // tempallday itself changes.
                mergedEntries[i].Title.Text = "全天安排";
                EventEntry copy = revalue(mergedEntries[i]);
                copy.BatchData = new GDataBatchEntryData("addin" + i, GDataBatchOperationType.insert);
                insertBatch.Entries.Add(copy);
                if (i % 980 == 0)
                {
                    service.Batch(insertBatch, new Uri(delefeed.Batch));
                    insertBatch.Entries.Clear();
                }
            }
            if (insertBatch.Entries.Count != 0) service.Batch(insertBatch, new Uri(delefeed.Batch));
        }

        /// <summary>
        /// Same as Merge(list) except in the match step: an entry already under the fixed title is
        /// folded into the head with no prefix instead of becoming its own head. It returns the
        /// original head entries, already retitled, which FunctionMerge reads.
        /// </summary>
        private EventEntry[] Merge(List<EventEntry> alldayEvents, bool flagalldayEvents)
        {
            List<EventEntry> tempallday = new List<EventEntry>();
            EventQuery delequery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            delequery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
            EventFeed delefeed = service.Query(delequery);
            List<EventEntry> deleteallday = new List<EventEntry>(); ///要删除的全天事件；
            foreach (EventEntry entry in alldayEvents)
            {

                if (DateTime.Compare(entry.Updated, sysTime) > 0)
                {

                    foreach (When w in entry.Times)
                    {

                        bool match = false;
                        foreach (EventEntry kept in tempallday)
                        {
                            foreach (When te in kept.Times)
                            {
                                if (te.StartTime == w.StartTime)
                                {
                                    if (entry.Title.Text.Trim() == "全天安排")
                                        entry.Title.Text = "";
                                    else
                                        entry.Title.Text = entry.Title.Text + ":";
                                    // Example: head content A:a, then entry B gives A:a, newline,
                                    // B:b; a later entry already under the fixed title with
                                    // content c adds a newline and c with no prefix.
                                    kept.Content.Content = kept.Content.Content + "\n" + entry.Title.Text + entry.Content.Content;
                                    kept.Content.Content = kept.Content.Content.Replace("\\n", "\n");
                                    match = true;
                                    break;
                                }
                            }
                        }
                        if (!match)
                        {
                            string mergedTitle = "全天安排";
                            if (entry.Title.Text != mergedTitle)
                            {
                                if (entry.Title.Text != string.Empty)
                                    entry.Content.Content = entry.Title.Text + ":" + entry.Content.Content.Replace("\\n", Environment.NewLine);
                                else
                                    entry.Content.Content = entry.Content.Content.Replace("\\n", Environment.NewLine);
                            }
                            tempallday.Add(entry);
                        }

                    }
                    try
                    {
                        deleteallday.Add(entry);
                    }
                    catch
                    {

                    }
                }
            }
            AtomFeed deleteBatch = new AtomFeed(delefeed);
            service.Batch(deleteBatch, new Uri(delefeed.Batch));
            EventEntry[] toDelete = deleteallday.ToArray();
            for (int i = 0; i < toDelete.Length; i++)
            {

                toDelete[i].BatchData = new GDataBatchEntryData("de" + i, GDataBatchOperationType.delete);
                deleteBatch.Entries.Add(toDelete[i]);
                if (i % 980 == 0)
                {
                    try
                    {
                        service.Batch(deleteBatch, new Uri(delefeed.Batch));
                        deleteBatch.Entries.Clear();
                    }
                    catch
                    {
                    }
                }
            }
            if (deleteBatch.Entries.Count != 0) service.Batch(deleteBatch, new Uri(delefeed.Batch));
            AtomFeed insertBatch = new AtomFeed(delefeed);
            EventEntry[] mergedEntries = tempallday.ToArray();
            for (int i = 0; i < mergedEntries.Length; i++)
            {
                mergedEntries[i].Title.Text = "全天安排";
                EventEntry copy = revalue(mergedEntries[i]);
                copy.BatchData = new GDataBatchEntryData("addin" + i, GDataBatchOperationType.insert);
                insertBatch.Entries.Add(copy);
                if (i % 980 == 0)
                {
                    service.Batch(insertBatch, new Uri(delefeed.Batch));
                    insertBatch.Entries.Clear();
                }
            }
            if (insertBatch.Entries.Count != 0) service.Batch(insertBatch, new Uri(delefeed.Batch));
            return mergedEntries;
        }


        /// <summary>
        /// check the alldaycalendar that whether they has the same events.
        /// </summary>
        private EventEntry[] Merge(List<EventEntry> alldayEvents, bool flagalldayEvents, bool nothing)
        {
            // Groups with no update filter, so every entry passed in is deleted and the heads are
            // inserted again. An entry joins a head only when start and end are both equal, so
            // all-day events of different lengths starting on the same day stay apart.
            List<EventEntry> tempallday = new List<EventEntry>();
            EventQuery delequery = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
            delequery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
            EventFeed delefeed = service.Query(delequery);
            List<EventEntry> deleteallday = new List<EventEntry>(); ///要删除的全天事件；
            foreach (EventEntry entry in alldayEvents)
            {

                foreach (When w in entry.Times)
                {

                    bool match = false;
                    foreach (EventEntry kept in tempallday)
                    {
                        foreach (When te in kept.Times)
                        {
                            if ((te.StartTime == w.StartTime) && (te.EndTime == w.EndTime))
                            {
                                if (entry.Title.Text.Trim() == "全天安排")
                                    entry.Title.Text = "";
                                else
                                    entry.Title.Text = entry.Title.Text + ":";
                                // As in Merge(list, bool), an entry already under the fixed title
                                // adds its content with no prefix.
                                kept.Content.Content = kept.Content.Content + "\n" + entry.Title.Text + entry.Content.Content;
                                kept.Content.Content = kept.Content.Content.Replace("\\n", "\n");
                                match = true;
                                break;
                            }
                        }
                    }
                    if (!match)
                    {
                        string mergedTitle = "全天安排";
                        if (entry.Title.Text != mergedTitle)
                        {
                            if (entry.Title.Text != string.Empty)
                                entry.Content.Content = entry.Title.Text + ":" + entry.Content.Content.Replace("\\n", Environment.NewLine);
                            else
                                entry.Content.Content = entry.Content.Content.Replace("\\n", Environment.NewLine);
                        }
                        tempallday.Add(entry);
                    }

                }
                try
                {
                    deleteallday.Add(entry);
                }
                catch
                {

                }
            }
            AtomFeed deleteBatch = new AtomFeed(delefeed);
            service.Batch(deleteBatch, new Uri(delefeed.Batch));
            EventEntry[] toDelete = deleteallday.ToArray();
            for (int i = 0; i < toDelete.Length; i++)
            {

                toDelete[i].BatchData = new GDataBatchEntryData("de" + i, GDataBatchOperationType.delete);
                deleteBatch.Entries.Add(toDelete[i]);
                if (i % 980 == 0)
                {
                    try
                    {
                        service.Batch(deleteBatch, new Uri(delefeed.Batch));
                        deleteBatch.Entries.Clear();
                    }
                    catch
                    {
                    }
                }
            }

            if (deleteBatch.Entries.Count != 0) service.Batch(deleteBatch, new Uri(delefeed.Batch));
            AtomFeed insertBatch = new AtomFeed(delefeed);
            EventEntry[] mergedEntries = tempallday.ToArray();

            for (int i = 0; i < mergedEntries.Length; i++)
            {
                mergedEntries[i].Title.Text = "全天安排";
                EventEntry copy = revalue(mergedEntries[i]);
                copy.BatchData = new GDataBatchEntryData("addin" + i, GDataBatchOperationType.insert);
                insertBatch.Entries.Add(copy);
                if (i % 980 == 0)
                {
                    service.Batch(insertBatch, new Uri(delefeed.Batch));
                    insertBatch.Entries.Clear();
                }
            }
            if (insertBatch.Entries.Count != 0) service.Batch(insertBatch, new Uri(delefeed.Batch));
            return mergedEntries;
        }

        /// <summary>
        /// has the same time event in server side. the precondition is that the year nanyueri shifenmiao is all the same.
        /// </summary>
        private EventEntry hasAllDayInServer(CanlendarEvents ce, List<EventEntry> alldayEvents)
        {
            // Returns the first entry with any When matching both start and end exactly. A local
            // record whose dates did not parse has MinValue start and end and matches no entry
            // with real times.
            foreach (EventEntry ev in alldayEvents)
            {

                foreach (When w in ev.Times)
                {
                    if (w.StartTime == ce.dtStart)
                    {
                        if (w.EndTime == ce.dtEnd)
                            return ev;
                    }
                }

            }

            return null;
        }
        /// <summary>
        /// add ce into server side.
        /// </summary>
        private AtomEntry addToServer(CanlendarEvents ce, bool isallday)
        {
            // Builds the entry from the record and inserts it in a single request, outside any
            // batch; the returned entry is the one the server sends back.
            EventEntry ev = new EventEntry();
            ev = giveValue(ce, isallday);
            Uri feedUri = new Uri("https://www.google.com/calendar/feeds/default/private/full");
            return service.Insert<EventEntry>(feedUri, ev);
        }

        public void InsetToServer(EventEntry ee)
        {
            // Inserts one entry in its own request, outside any batch.
            Uri feedUri = new Uri("https://www.google.com/calendar/feeds/default/private/full");
            service.Insert<EventEntry>(feedUri, ee);
        }

        /// <summary>
        /// Makes a new entry from the last When, the content and the title of ev; id, status,
        /// reminders and other times are not carried over. The When object itself is shared, not
        /// copied, so changing it later changes both entries. With no times, the empty When created
        /// above is added.
        /// </summary>
        private EventEntry revalue(EventEntry ev)
        {
            EventEntry events = new EventEntry();
            When w = new When();
            When oldw = new When();
            foreach (When wq in ev.Times)
            {
                oldw = wq;
            }
            w = oldw;
            events.Times.Add(w);
            events.Content.Content = ev.Content.Content;
            events.Title.Text = ev.Title.Text;
            return events;

        }

        /// <summary>
        /// Newlines stored as "\n" text in the local file become real line breaks.
        /// </summary>
        private EventEntry giveValue(CanlendarEvents ces, bool isallday)
        {
            // A new entry carries no id, so a batch insert creates a fresh server event.
            EventEntry events = new EventEntry();
            When w = new When();
            w.StartTime = ces.dtStart;
            w.EndTime = ces.dtEnd;
            // The all-day readers pass true and the timed readers false, which decides how the
            // When is sent.
            w.AllDay = isallday;
            events.Times.Add(w);
            events.Title.Text = ces.summary;
            events.Content.Content = ces.description.Replace("\\n", "\n");
            return events;
        }

        #region function
        /// <summary>
        /// Formats as yyyyMMddTHHmmss followed by Z, padding every part but the year; the value is
        /// written as given, with no zone conversion. Example: DateTime.MinValue gives
        /// 10101T000000Z, because year 1 is not padded.
        /// </summary>
        public string serverTime(DateTime dts)
        {

            int CalendarTimeYear = dts.Year;
            string CalendarTimeMonth = dts.Month.ToString().PadLeft(2, '0');
            string CalendarTimeDay = dts.Day.ToString().PadLeft(2, '0');
            string CalendarTimeHours = dts.Hour.ToString().PadLeft(2, '0');
            string CalendarTimeMinu = dts.Minute.ToString().PadLeft(2, '0');
            string CalendarTimeSeconds = dts.Second.ToString().PadLeft(2, '0');
            return CalendarTimeYear + CalendarTimeMonth + CalendarTimeDay + "T" + CalendarTimeHours
                + CalendarTimeMinu + CalendarTimeSeconds + "Z";

        }

        /// <summary>
        /// Writes vcfContent to vcfName as UTF-16 (Encoding.Unicode), turning each \n into
        /// Environment.NewLine. fname must be the folder holding vcfName and is created when
        /// missing. File.Create truncates an existing file and the writer opens with append false,
        /// so the file is always replaced.
        /// </summary>
        private void createCanlendar(string vcfContent, string vcfName, string fname)
        {

            if (!Directory.Exists(fname))
            {
                Directory.CreateDirectory(fname);
            }
            FileStream fs = File.Create(vcfName);
            fs.Dispose();
            fs.Close();
            StreamWriter sw = new StreamWriter(vcfName, false, Encoding.Unicode);
            sw.Write(vcfContent.Replace("\n", Environment.NewLine));
            sw.Dispose();
            sw.Close();
        }

        #endregion
        /// <summary>
        /// Writes server changes since the last sync into three files in folderPath: canceled
        /// non-recurring timed events as |id entries in changed.txt, live all-day events and
        /// confirmed non-recurring timed events as VEVENTs in calendard.vcs, and the current short
        /// date in finishd.txt. Canceled all-day events are neither written nor listed.
        /// </summary>
        public void readAllCalendarandDownLoad()
        {
            // getAllEvents(true) includes canceled entries and already limits updates to those
            // since sysTime; the check below applies that bound again, strictly.
            eventEntryList = getAllEvents(true);
            List<EventEntry> deleteEvents = new List<EventEntry>();
            List<EventEntry> allDayEvents = new List<EventEntry>();
            List<EventEntry> regularEvents = new List<EventEntry>();
            foreach (EventEntry entry in eventEntryList)
            {
                if (DateTime.Compare(entry.Updated, sysTime) > 0)
                {
                    bool isAllDay = false;
                    foreach (When w in entry.Times)
                    {

                        if (w.AllDay)
                        {
                            isAllDay = true;
                            if (entry.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                            {
                                allDayEvents.Add(entry);
                            }
                            break;
                        }
                    }
                    // A recurring timed event, or one whose status is neither canceled nor
                    // confirmed, is skipped.
                    if (!isAllDay)
                    {
                        if (entry.Recurrence == null)
                        {
                            if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                            {
                                deleteEvents.Add(entry);
                            }
                            else if (entry.Status.Value == "http://schemas.google.com/g/2005#event.confirmed")
                            {
                                regularEvents.Add(entry);
                            }
                        }
                    }

                }

            }
            StringBuilder delVcsb = new StringBuilder();
            StringBuilder vcsb = new StringBuilder();
            foreach (EventEntry cee in deleteEvents)
            {
                delVcsb.Append("|" + cee.EventId);
            }

            vcsb.Append("BEGIN:VCALENDAR\n");
            vcsb.Append("PRODID:-//PELLARIA CHINA//EZX//EN\n");
            vcsb.Append("VERSION:2.0\n");
            foreach (EventEntry ss in allDayEvents)
            {

                DateTime dts = new DateTime();

                DateTime dte = new DateTime();


                vcsb.Append("BEGIN:VEVENT\n");
                vcsb.Append("GID:" + ss.EventId + "\n");
                vcsb.Append("SUMMARY:" + ss.Title.Text + "\n");
                // Real newlines in the content become the two characters \ and n, which the
                // readers turn back through dealNeline or Replace.
                vcsb.Append("DESCRIPTION:" + ss.Content.Content.Replace("\n", "\\n") + "\n");
                foreach (When w in ss.Times)
                {
                    dts = w.StartTime;
                    dte = w.EndTime;
                }

                // All-day dates are written as yyyyMMdd through getTime; timed events below get
                // the full serverTime stamp.
                vcsb.Append("DTSTART;VALUE=DATE:" + getTime(dts) + "\n");
                vcsb.Append("DTEND;VALUE=DATE:" + getTime(dte) + "\n");
                vcsb.Append("END:VEVENT\n");
            }
            foreach (EventEntry ss in regularEvents)
            {
                DateTime dts = new DateTime();

                DateTime dte = new DateTime();

                foreach (When w in ss.Times)
                {
                    dts = w.StartTime;
                    dte = w.EndTime;
                }
                vcsb.Append("BEGIN:VEVENT\n");
                vcsb.Append("GID:" + ss.EventId + "\n");
                vcsb.Append("SUMMARY:" + dealNeline(ss.Title.Text) + "\n");
                vcsb.Append("DTSTART:" + serverTime(dts) + "\n");
                vcsb.Append("DTEND:" + serverTime(dte) + "\n");
                vcsb.Append("ACTION:DISPLAY\n");
                vcsb.Append("DESCRIPTION:" + ss.Content.Content.Replace("\n", "\\n") + "\n");
                // Any server reminder is written as a fixed 10-minute trigger, whatever its real
                // lead time.
                if (ss.Reminders.Count > 0)
                {
                    vcsb.Append("BEGIN:VALARM\n");
                    vcsb.Append("TRIGGER:-PT10M\n");
                    vcsb.Append("END:VALARM\n");
                }
                vcsb.Append("END:VEVENT\n");
            }
            vcsb.Append("END:VCALENDAR\n");
            string filePathName = folderPath + @"calendard.vcs";
            string doneFile = folderPath + @"finishd.txt";
            string filePathName2 = folderPath + @"changed.txt";



            if (!File.Exists(filePathName2))
            {
                createCanlendar(delVcsb.ToString(), filePathName2, folderPath);
            }
            else
            {
                File.Delete(filePathName2);
                createCanlendar(delVcsb.ToString(), filePathName2, folderPath);
            }

            if (!File.Exists(filePathName))
            {
                createCanlendar(vcsb.ToString(), filePathName, folderPath);
            }
            else
            {
                File.Delete(filePathName);
                createCanlendar(vcsb.ToString(), filePathName, folderPath);

            }
            if (!File.Exists(doneFile))
                createCanlendar(System.DateTime.Now.ToShortDateString(), doneFile, folderPath);
            else
            {
                File.Delete(doneFile);
                createCanlendar(System.DateTime.Now.ToShortDateString(), doneFile, folderPath);

            }

        }

        /// <summary>
        /// Writes the calendar file in order: canceled all-day events as blank placeholders
        /// (skipped on a first sync), then existing timed events, then existing all-day events,
        /// all updated since sysTime; canceled timed events go to the change file by id.
        /// </summary>
        public void readAllCalendarandDownLoadBeta3()
        {
            // vcsb gathers the calendard.vcs text and changesb the |id list for changed.txt. Both
            // are written only after every query has succeeded, so a failing query leaves the
            // previous files in place.
            StringBuilder vcsb = new StringBuilder();
            StringBuilder changesb = new StringBuilder();
            vcsb.Append("BEGIN:VCALENDAR\n");
            vcsb.Append("PRODID:-//PELLARIA CHINA//EZX//EN\n");
            vcsb.Append("VERSION:2.0\n");
            //delete all day event 
            #region (||:delete all day events.:||)
            if (!isFirstSync)
            {
                // delfulldayt with y: canceled all-day events updated since sysTime whose start is
                // at or after queryStart. Each becomes a VEVENT with its GID, the fixed title and
                // an empty description, and one DTSTART/DTEND pair per When.
                alldayEvents = getAllEvents("delfulldayt", "y");

                foreach (EventEntry eee in alldayEvents)
                {
                    vcsb.Append("BEGIN:VEVENT\n");
                    vcsb.Append("GID:" + eee.EventId + "\n");
                    vcsb.Append("SUMMARY:全天安排" + "\n");

                    vcsb.Append("DESCRIPTION:" + "\n");
                    foreach (When w in eee.Times)
                    {

                        vcsb.Append("DTSTART;VALUE=DATE:" + getTime(w.StartTime) + "\n");
                        vcsb.Append("DTEND;VALUE=DATE:" + getTime(w.EndTime) + "\n");
                    }
                    vcsb.Append("END:VEVENT\n");
                }
            }
            #endregion

            // Canceled timed events updated since sysTime, from queryStart on, are listed by id
            // only, as |id.
            commomEvents = getAllEvents("delcommont", "y");
            foreach (EventEntry eee in commomEvents)
            {
                changesb.Append(writeChanged(eee, false));
            }
            // existcommon with y: live timed events updated since sysTime, recurring ones
            // included. writeVCS is called without recurrence, so a recurring entry is exported
            // through its last When only.
            commomEvents = getAllEvents("existcommon", "y");
            foreach (EventEntry eee in commomEvents)
            {
                vcsb.Append(writeVCS(eee, false, false));
            }
            // Live, non-hidden all-day events updated since sysTime; writeVCS moves a non-fixed
            // title into the description and retitles the entry in memory.
            tempalldayevents = getAllEvents("existfullday", "y");
            foreach (EventEntry eee in tempalldayevents)
            {
                vcsb.Append(writeVCS(eee, false, true));
            }
            vcsb.Append("END:VCALENDAR\n");
            string filePathName = folderPath + @"calendard.vcs";
            string changedFile = folderPath + @"changed.txt";
            string doneFile = folderPath + @"finishd.txt";
            if (!File.Exists(filePathName))
            {
                createCanlendar(vcsb.ToString(), filePathName, folderPath);
            }
            else
            {
                File.Delete(filePathName);
                createCanlendar(vcsb.ToString(), filePathName, folderPath);
            }
            if (!File.Exists(changedFile))
            {
                createCanlendar(changesb.ToString(), changedFile, folderPath);
            }
            else
            {
                File.Delete(changedFile);
                createCanlendar(changesb.ToString(), changedFile, folderPath);
            }
            // finishd.txt gets the current time in the current culture's format and is replaced on
            // every run.
            createCanlendar(System.DateTime.Now.ToString(), doneFile, folderPath);
        }

        /// <summary>
        /// Linear search of delid; returns the id when an equal string is found, otherwise null.
        /// </summary>
        private string hasDelID(string id)
        {
            foreach (string temp in delid)
            {
                if (id.Equals(temp))
                {
                    return id;
                }
            }
            return null;
        }

        /// <summary>
        /// yyyyMMdd with month and day padded and the year not; the time of day is dropped.
        /// </summary>
        private string getTime(DateTime dt)
        {
            return dt.Year.ToString() + dt.Month.ToString().PadLeft(2, '0') + dt.Day.ToString().PadLeft(2, '0');
        }
        /// <summary>
        /// Builds one VEVENT for an entry, taking times from its last When. With showRecurrence the
        /// entry's recurrence text, carriage returns removed, replaces DTSTART and DTEND, so
        /// Recurrence must be set on that path. All-day entries get VALUE=DATE lines stamped
        /// through serverTime, so they carry a time and Z like timed ones.
        /// </summary>
        private StringBuilder writeVCS(EventEntry ee, bool showRecurrence, bool isalldayE)
        {
            StringBuilder vcsb = new StringBuilder();
            DateTime dts = new DateTime();
            DateTime dte = new DateTime();
            foreach (When w in ee.Times)
            {
                dts = w.StartTime;
                dte = w.EndTime;
            }
            vcsb.Append("BEGIN:VEVENT\n");
            vcsb.Append("GID:" + ee.EventId + "\n");
            if (!showRecurrence)
            {
                if (isalldayE)
                {
                    vcsb.Append("DTSTART;VALUE=DATE:" + serverTime(dts) + "\n");
                    vcsb.Append("DTEND;VALUE=DATE:" + serverTime(dte) + "\n");
                }
                else
                {
                    vcsb.Append("DTSTART:" + serverTime(dts) + "\n");
                    vcsb.Append("DTEND:" + serverTime(dte) + "\n");
                    vcsb.Append("ACTION:DISPLAY\n");
                    // Any reminder becomes a fixed 10-minute trigger, as in
                    // readAllCalendarandDownLoad.
                    if (ee.Reminders.Count > 0)
                    {
                        vcsb.Append("BEGIN:VALARM\n");
                        vcsb.Append("TRIGGER:-PT10M\n");
                        vcsb.Append("END:VALARM\n");
                    }
                }
            }
            else
            {
                vcsb.Append(ee.Recurrence.Value.Replace("\r", "") + "\n");
            }
            if (isalldayE)
            {
                string addDes = string.Empty;
                // An all-day entry whose title is not the fixed one is exported under the fixed
                // title with description title:content; for example title A and content x give
                // DESCRIPTION:A:x. The entry's own Title is changed too, so later code holding the
                // entry sees the fixed title.
                if (!ee.Title.Text.Equals("全天安排"))
                {
                    addDes = ee.Title.Text + ":" + ee.Content.Content.Replace("\n", "\\n");
                    ee.Title.Text = "全天安排";
                    vcsb.Append("SUMMARY:" + dealNeline(ee.Title.Text) + "\n");
                    vcsb.Append("DESCRIPTION:" + addDes + "\n");
                }
                else
                {
                    vcsb.Append("SUMMARY:" + dealNeline(ee.Title.Text) + "\n");
                    vcsb.Append("DESCRIPTION:" + ee.Content.Content.Replace("\n", "\\n") + "\n");
                }
            }
            else
            {
                // Timed entries keep their title, with newlines escaped as a literal \n like the
                // description.
                vcsb.Append("SUMMARY:" + ee.Title.Text.Replace("\n", "\\n") + "\n");
                vcsb.Append("DESCRIPTION:" + ee.Content.Content.Replace("\n", "\\n") + "\n");
            }

            vcsb.Append("END:VEVENT\n");
            return vcsb;

        }
        /// <summary>
        /// Returns |id, plus &amp; and the serverTime of the last update when showDateTime is set.
        /// With showDateTime false, joined results form the '|'-separated list that deleteCE
        /// splits.
        /// </summary>
        private StringBuilder writeChanged(EventEntry ee, bool showDateTime)
        {
            StringBuilder changedb = new StringBuilder();
            changedb.Append("|" + ee.EventId);

            if (showDateTime)
            {
                changedb.Append("&" + serverTime(ee.Updated));
            }
            return changedb;
        }

        /// <summary>
        /// Download that writes straight to files through open writers. Canceled all-day events
        /// become placeholders and canceled timed events go to changed.txt; then recent all-day
        /// events are folded on the server through Merge(list) before live timed events and every
        /// all-day event from allfullday are written.
        /// </summary>
        public void readAllcalendarAndDownBeta4()
        {
            string filePathName = folderPath + @"calendard.vcs";

            string changedFile = folderPath + @"changed.txt";
            string doneFile = folderPath + @"finishd.txt";
            eventEntryList = getAllEvents(true);
            FileStream fs = new FileStream(filePathName, FileMode.OpenOrCreate);
            StreamWriter sw = new StreamWriter(fs);
            sw.Write("BEGIN:VCALENDAR\n");
            sw.Write("PRODID:-//PELLARIA CHINA//EZX//EN\n");
            sw.Write("VERSION:2.0\n");


            alldayEvents = getAllEvents("delfullday", "y");
            foreach (EventEntry eee in alldayEvents)
            {
                sw.Write("BEGIN:VEVENT\n");
                sw.Write("GID:" + eee.EventId + "\n");
                sw.Write("SUMMARY:全天安排" + "\n");

                sw.Write("DESCRIPTION:" + "\n");
                foreach (When w in eee.Times)
                {

                    sw.Write("DTSTART;VALUE=DATE:" + getTime(w.StartTime) + "\n");
                    sw.Write("DTEND;VALUE=DATE:" + getTime(w.EndTime) + "\n");
                }
                sw.Write("END:VEVENT\n");
            }
            commomEvents = getAllEvents("delcommon", "y");
            FileStream changedStream = new FileStream(changedFile, FileMode.OpenOrCreate);
            StreamWriter changedWriter = new StreamWriter(changedStream);
            foreach (EventEntry eee in commomEvents)
            {
                changedWriter.Write(writeChanged(eee, false));
            }
            changedWriter.Flush();
            changedWriter.Close();
            changedWriter.Dispose();


            // Merge changes the server before the all-day export below, which queries afresh and
            // so sees the merged entries.
            ExistallDayEvents = getAllEvents("existfullday", "y");
            if (ExistallDayEvents.Count > 0)
                Merge(ExistallDayEvents);
            commomEvents = getAllEvents("existcommon", "y");
            foreach (EventEntry eee in commomEvents)
            {
                sw.Write(writeVCS(eee, false, false));
            }
            // Q sets no update bound, so every all-day entry, canceled and older ones included, is
            // exported, once per all-day time.
            tempalldayevents = getAllEvents("allfullday", "Q");
            foreach (EventEntry eee in tempalldayevents)
            {
                sw.Write(writeVCS(eee, false, true));
            }
            sw.Write("END:VCALENDAR\n");

            sw.Flush();
            sw.Close();
            sw.Dispose();

            createCanlendar(System.DateTime.Now.ToString(), doneFile, folderPath);
        }




        /// <summary>
        /// Uploads the local timed-event file in two passes, parsing every record first and then
        /// handling each. A record with a GID is looked up by id, and if the server copy was
        /// updated at or after sysTime its title and content are overwritten from the file. If the
        /// lookup throws, the record is matched by its start and end window: the first event there
        /// is deleted when its title equals the summary, and the record is queued for insert. DTEND
        /// and alarms are not read, so every record ends one hour after it starts.
        /// </summary>
        private void readCalenderAndUpdateUpdatedin20110907()
        {
            string line = string.Empty;
            string keyvalue = string.Empty;
            string gid = string.Empty;
            CanlendarEvents events = null;
            List<CanlendarEvents> list = new List<CanlendarEvents>();
            List<EventEntry> alleventList = new List<EventEntry>();
            if (File.Exists(filePath))
            {
                EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                query.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                EventFeed feed = service.Query(query);

                StreamReader sr = new StreamReader(filePath, Encoding.GetEncoding("gb2312"));
                try
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        keyvalue = line.Substring(line.IndexOf(":") + 1);
                        if (line.IndexOf("BEGIN:VEVENT") != -1)
                        {
                            events = new CanlendarEvents();
                        }
                        else if (line.IndexOf("SUMMARY:") != -1)
                        {
                            events.summary = keyvalue;
                        }
                        else if (line.IndexOf("DTSTART:") != -1)
                        {
                            When w = new When();
                            w.StartTime = CalendarTime(keyvalue);
                            events.dtStart = w.StartTime;
                            w.EndTime = w.StartTime.AddHours(1.0);
                            events.dtEnd = w.EndTime;
                        }
                        else if (line.IndexOf("GID:") != -1)
                        {
                            if (!string.IsNullOrEmpty(keyvalue))
                            {
                                events.eventID = keyvalue;
                            }
                            else
                            {
                                events.eventID = string.Empty;
                            }
                            continue;
                        }
                        else if (line.IndexOf("DESCRIPTION") != -1)
                        {
                            string descrption = line.Substring(line.IndexOf(":") + 1);
                            events.description = dealNeline(descrption);
                        }
                        else if (line.IndexOf("BEGIN:VALARM") != -1)
                        {
                            continue;
                        }
                        else if (line.IndexOf("END:VEVENT") != -1)
                        {
                            // events is null only before the first BEGIN:VEVENT.
                            if (events != null)
                                list.Add(events);
                        }
                    }
                    foreach (CanlendarEvents ce in list)
                    {
                        // A record without a GID line has eventID null, not empty, and so also
                        // takes this id branch.
                        if (ce.eventID != string.Empty)
                        {
                            EventQuery queryForeach = new EventQuery("https://www.google.com/calendar/feeds/default/private/full/" + ce.eventID);

                            EventFeed feedForeach = null;
                            try
                            {
                                feedForeach = service.Query(queryForeach);
                                // Entries[0] throws when the id query returns nothing, which moves
                                // the record to the catch below.
                                if (DateTime.Compare(feedForeach.Entries[0].Updated, sysTime) >= 0)
                                {
                                    feedForeach.Entries[0].Title.Text = ce.summary;
                                    feedForeach.Entries[0].Content.Content = ce.description.Replace("\\n", "\n");
                                    feedForeach.Entries[0].Update();
                                }

                            }
                            catch
                            {
                                // The window runs from the record's start to one hour later, as
                                // set by the DTSTART branch.
                                EventQuery fq = new EventQuery("https://www.google.com/calendar/feeds/default/private/full/");
                                fq.StartTime = ce.dtStart;
                                fq.EndTime = ce.dtEnd;
                                EventFeed fqfeedrEvent = null;
                                try
                                {
                                    fqfeedrEvent = service.Query(fq);
                                    if (fqfeedrEvent.Entries[0].Title.Text.Trim() == ce.summary)
                                    {
                                        // The delete is sent at once; the insert waits for the
                                        // batch below.
                                        fqfeedrEvent.Entries[0].Delete();
                                    }
                                    alleventList.Add(giveValue(ce, false));
                                }
                                catch
                                {
                                    alleventList.Add(giveValue(ce, false));
                                }
                            }

                        }
                        else    // EventId=string.empty
                        {

                            // On a first sync, events without an id are inserted with no check
                            // against the server.
                            if (isFirstSync == false)
                            {
                                EventQuery fq = new EventQuery("https://www.google.com/calendar/feeds/default/private/full/");
                                fq.StartTime = ce.dtStart;
                                fq.EndTime = ce.dtEnd;
                                EventFeed fqfeedrEvent = null;

                                try
                                {

                                    fqfeedrEvent = service.Query(fq);
                                    if (fqfeedrEvent.Entries[0].Title.Text.Trim() == ce.summary)
                                    {
                                        fqfeedrEvent.Entries[0].Delete();
                                    }
                                    alleventList.Add(giveValue(ce, false));
                                }
                                catch
                                {

                                    alleventList.Add(giveValue(ce, false));
                                }
                            }
                            else
                            {
                                alleventList.Add(giveValue(ce, false));
                            }
                        }

                    }

                    // The counter starts from 1 here, so the first block is sent at 980 entries.
                    int i = 0;
                    AtomFeed atomfeed = new AtomFeed(feed);
                    foreach (EventEntry tempEvent in alleventList)
                    {
                        i++;
                        atomfeed.Entries.Add(tempEvent);
                        tempEvent.BatchData = new GDataBatchEntryData("insert" + i, GDataBatchOperationType.insert);

                        if (i % 980 == 0)
                        {
                            service.Batch(atomfeed, new Uri(feed.Batch));
                            atomfeed.Entries.Clear();
                        }
                    }
                    if (atomfeed.Entries.Count != 0)
                        service.Batch(atomfeed, new Uri(feed.Batch));
                }
                catch
                {

                }
                finally
                {
                    sr.Close();
                    sr.Dispose();
                }

            }
        }

        /// <summary>
        /// Uploads the local all-day file, matching each record by a one-day window from its start
        /// instead of a prepared list. When the first event in that window was updated at or after
        /// sysTime, it is deleted and the record queued; when it is older, the record is skipped;
        /// when the query fails or finds nothing (Entries[0] throws), the record is queued. Queued
        /// records with a blank or fixed-note description are dropped.
        /// </summary>
        public void readAlldayCalendarAndUpdateBeta3Updatein20110908()
        {
            StreamReader sr = null;
            string line = string.Empty;
            CanlendarEvents events = null;
            List<EventEntry> alleventList = new List<EventEntry>();
            List<CanlendarEvents> list = new List<CanlendarEvents>();
            List<EventEntry> notAccepted = new List<EventEntry>();
            if (File.Exists(alldayFile))
            {
                try
                {
                    sr = new StreamReader(alldayFile, Encoding.UTF8);
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.IndexOf("BEGIN:VEVENT") != -1)
                        {
                            events = new CanlendarEvents();
                        }
                        else if (line.IndexOf("SUMMARY:") != -1)
                        {
                            events.summary = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DESCRIPTION:") != -1)
                        {
                            events.description = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DTSTART;VALUE=DATE:") != -1)
                        {
                            string data1 = sr.ReadLine();
                            events.dtStart = CalendarTime(line.Substring(line.IndexOf(":") + 1));
                            events.dtEnd = CalendarTime(data1.Substring(data1.IndexOf(":") + 1));
                        }
                        else if (line.IndexOf("END:VEVENT") != -1)
                        {
                            list.Add(events);
                        }
                    }
                    EventEntry ce = new EventEntry();

                    // One query object is reused; StartTime and EndTime are overwritten for each
                    // record, and no other bound is set.
                    EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                    foreach (CanlendarEvents ces in list)
                    {
                        try
                        {

                            query.StartTime = ces.dtStart;
                            query.EndTime = ces.dtStart.AddDays(1.0);
                            EventFeed feedForeach = service.Query(query);
                            if (DateTime.Compare(feedForeach.Entries[0].Updated, sysTime) >= 0)
                            {
                                service.Delete(feedForeach.Entries[0]);
                                if ((ces.description.Trim() != "") && (!ces.description.Trim().Equals("随记：")) && (!ces.description.Trim().Equals("随记：\\n")))
                                {
                                    ce = giveValue(ces, true);
                                    notAccepted.Add(ce);
                                }
                            }




                        }
                        catch
                        {
                            if ((ces.description.Trim() != "") && (!ces.description.Trim().Equals("随记：")) && (!ces.description.Trim().Equals("随记：\\n")))
                            {
                                ce = giveValue(ces, true);
                                notAccepted.Add(ce);
                            }
                        }

                    }
                }
                catch
                {
                }
                finally
                {
                    sr.Close();
                    sr.Dispose();
                }



                EventQuery query1 = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                query1.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";

                EventFeed feed = service.Query(query1);

                AtomFeed atomfeed = new AtomFeed(feed);
                atomfeed.Entries.Clear();
                EventEntry[] entries = notAccepted.ToArray();
                for (int h = 0; h < entries.Length; h++)
                {
                    entries[h].BatchData = new GDataBatchEntryData("batysd" + h, GDataBatchOperationType.insert);
                    atomfeed.Entries.Add(entries[h]);
                    // h != 0 keeps the first entry from going out alone: the first block is sent
                    // at h = 980 with 981 entries, then each later block holds 980.
                    if (h % 980 == 0 && h != 0)
                    {
                        try
                        {
                            service.Batch(atomfeed, new Uri(feed.Batch));
                            atomfeed.Entries.Clear();
                        }
                        catch
                        {
                        }
                    }
                }
                if (atomfeed.Entries.Count != 0)
                    service.Batch(atomfeed, new Uri(feed.Batch));
            }

        }

        /// <summary>
        /// Uploads the local all-day file (UTF-8); the constructor runs it right after merge.
        /// Records are matched against live all-day server events by start only, through hasEvent.
        /// An unmatched record is inserted; a matched one whose server copy was updated before
        /// sysTime is deleted and the local record inserted in its place; a matched one changed on
        /// the server since the last sync is left, so the server wins. Any parse or query error is
        /// rethrown to the constructor.
        /// </summary>
        public void readAlldayCalendar20111029()
        {
            StreamReader sr = null;
            string line = string.Empty;
            CanlendarEvents events = null;
            List<EventEntry> alleventList = new List<EventEntry>();
            List<CanlendarEvents> list = new List<CanlendarEvents>();
            List<EventEntry> notAccepted = new List<EventEntry>();
            if (File.Exists(alldayFile))
            {
                try
                {
                    sr = new StreamReader(alldayFile, Encoding.UTF8);
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.IndexOf("BEGIN:VEVENT") != -1)
                        {
                            events = new CanlendarEvents();
                        }
                        else if (line.IndexOf("SUMMARY:") != -1)
                        {
                            events.summary = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DESCRIPTION:") != -1)
                        {
                            events.description = line.Substring(line.IndexOf(":") + 1);
                        }
                        else if (line.IndexOf("DTSTART;VALUE=DATE:") != -1)
                        {
                            // The line after DTSTART;VALUE=DATE is taken as the end without
                            // checking its key; CalendarTime reads its text after the colon.
                            string data1 = sr.ReadLine();
                            events.dtStart = CalendarTime(line.Substring(line.IndexOf(":") + 1));
                            events.dtEnd = CalendarTime(data1.Substring(data1.IndexOf(":") + 1));
                        }
                        else if (line.IndexOf("END:VEVENT") != -1)
                        {
                            list.Add(events);
                        }
                    }
                    EventEntry ce = new EventEntry();
                    EventEntry he;
                    // Queried after merge, so several all-day events on one date have already
                    // become one entry, which hasEvent's start-only match finds.
                    List<EventEntry> allAllDay = getAllEvents("existfullday", "Q");
                    EventQuery query = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                    foreach (CanlendarEvents ces in list)
                    {
                        he = hasEvent(ces, allAllDay);
                        if (he == null)
                        {
                            // A blank description, or the fixed note text alone with or without a
                            // literal \n, means the record is not inserted; a record whose
                            // DESCRIPTION line holds just that text adds nothing.
                            if ((ces.description.Trim() != "") && (!ces.description.Trim().Equals("随记：")) && (!ces.description.Trim().Equals("随记：\\n")))
                            {
                                ce = giveValue(ces, true);
                                notAccepted.Add(ce);
                            }
                        }
                        else
                        {
                            // Strictly before sysTime: a server copy updated exactly at sysTime
                            // counts as changed on the server and is kept.
                            if (DateTime.Compare(he.Updated, sysTime) < 0)
                            {
                                // The delete is sent at once while the replacement waits for the
                                // batch, so a record with a blank description removes the server
                                // event without replacing it.
                                service.Delete(he);
                                if ((ces.description.Trim() != "") && (!ces.description.Trim().Equals("随记：")) && (!ces.description.Trim().Equals("随记：\\n")))
                                {
                                    ce = giveValue(ces, true);
                                    notAccepted.Add(ce);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // sr stays null when the file cannot be opened, hence the check before
                    // closing.
                    if (sr != null)
                    {
                        sr.Close();
                        sr.Dispose();
                    }
                }



                EventQuery query1 = new EventQuery("https://www.google.com/calendar/feeds/default/private/full");
                query1.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";

                // Queried only for the batch link and the base of the batch feed.
                EventFeed feed = service.Query(query1);

                AtomFeed atomfeed = new AtomFeed(feed);
                atomfeed.Entries.Clear();
                EventEntry[] entries = notAccepted.ToArray();
                for (int h = 0; h < entries.Length; h++)
                {
                    entries[h].BatchData = new GDataBatchEntryData("batysd" + h, GDataBatchOperationType.insert);
                    atomfeed.Entries.Add(entries[h]);
                    // Same block sizes as the other all-day upload: 981 entries in the first
                    // block, then 980 in each.
                    if (h % 980 == 0 && h != 0)
                    {
                        try
                        {
                            service.Batch(atomfeed, new Uri(feed.Batch));
                            atomfeed.Entries.Clear();
                        }
                        catch
                        {
                        }
                    }
                }
                if (atomfeed.Entries.Count != 0)
                    service.Batch(atomfeed, new Uri(feed.Batch));
            }

        }

        private EventEntry hasEvent(CanlendarEvents ce, List<EventEntry> existalldayE)
        {
            // Returns the first entry with any When starting exactly at the record's start; end
            // dates are ignored, so a one-day and a three-day event starting the same day match.
            foreach (EventEntry ev in existalldayE)
            {

                foreach (When w in ev.Times)
                {
                    if (ce.dtStart == w.StartTime)
                        return ev;
                }

            }
            return null;
        }

        /// <summary>
        /// One event parsed from a local file; fields stay null or default when their lines are
        /// missing, and a missing description is empty.
        /// </summary>
        private class CanlendarEvents
        {
            /// <summary>
            /// Null when the record had no SUMMARY line.
            /// </summary>
            public string summary;
            /// <summary>
            /// DateTime.MinValue when no start line was read or its text was too short for
            /// CalendarTime.
            /// </summary>
            public DateTime dtStart;
            public DateTime dtEnd;
            /// <summary>
            /// Starts empty, so the description checks and Replace calls never meet null.
            /// </summary>
            public string description = string.Empty;
            /// <summary>
            /// Filled only by readCalenderAndUpdateUpdatedin20110907; the other readers keep the
            /// GID in a local variable or skip it.
            /// </summary>
            public string eventID;
        }

        /// <summary>
        /// An existing all-day event and whether another event shares its start time.
        /// </summary>
        private class EventExist
        {
            public EventEntry ee;
            /// <summary>
            /// Set in merge's first pass when another event with a different id starts at the same
            /// time.
            /// </summary>
            public bool has;
        }

    }
}
