/*
 * Downloads the signed-in user's Google Calendar events and writes them to a local vCalendar-style
 * file, then writes a marker file and ends the program. The constructor runs the whole job in a
 * fixed order. First, getFilePath reads the last sync time and the working folder from a log file.
 * Next, loginIn reads account details from a text file in that folder and builds a
 * CalendarService. Finally, downLoadAllEvents queries the feed through getAllEvents, folds all-day
 * events that share a start time into one with Merge, formats every event with writeVCS and
 * serverTime, and saves the result through createCanlendar. The paths, sysTime and service are
 * shared state that each later step reads, so the steps must keep this order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Google.GData.Client;
using Google.GData.Extensions;
using System.Globalization;

using Google.GData.Calendar;
namespace cald1
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Base folder for the default paths below. These paths are only defaults; getFilePath
        /// replaces them when the sync log line can be parsed.
        /// </summary>
        public static string appstring = System.Windows.Forms.Application.StartupPath; 
        public string userLoginpath =Form1.appstring+ "\\contsync\\finish.txt";         // the path to store the user's login info
        public string logPath = Form1.appstring + "\\synclog1.txt";                // last syn time temp
        public string deletevcf = Form1.appstring + "\\contsync\\" + "change.txt";
        /// <summary>
        /// The default points at contacts.vcf, but getFilePath replaces it with calendar.vcs in the
        /// logged folder.
        /// </summary>
        public string filePath = Form1.appstring + "\\contsync\\contacts.vcf";           // temp file
        /// <summary>
        /// downLoadAllEvents writes its output here. The value must end with a path separator
        /// because file names are appended to it directly.
        /// </summary>
        public string folderPath = Form1.appstring + "\\contsync\\";            // temp folder
        public string alldayFile = Form1.appstring + "/cal/calendar2.vcs";
        
        private List<EventEntry> LocalandServer = new List<EventEntry>();//records the local and updated server events

        public string myGmail = string.Empty;
        /// <summary>
        /// downLoadAllEvents declares a local with the same name, so its results are not stored in
        /// this field.
        /// </summary>
        public List<EventEntry> eventEntryList = new List<EventEntry>();  //the list for syning
        public static bool isFirstSync = false;
        /// <summary>
        /// Parsed from the sync log by getFilePath. getAllEvents uses it as the query bound for "y"
        /// and "n". If the log cannot be parsed it stays at default(DateTime).
        /// </summary>
        public DateTime sysTime;
        public List<EventEntry> alldayEvents = new List<EventEntry>();   //the list for all day event
        public List<EventEntry> commomEvents = new List<EventEntry>();
        public List<EventEntry> ExistallDayEvents = new List<EventEntry>();
        public List<EventEntry> deletealldayevents = new List<EventEntry>();
        public List<EventEntry> tempalldayevents = new List<EventEntry>();
        /// <summary>
        /// Receives the third '|'-separated field of the sync log line.
        /// </summary>
        public string deltime = string.Empty;
        /// <summary>
        /// Read only by the "delfulldayt" and "delcommont" queries, and only with "y". It starts as
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime queryStart = DateTime.MinValue;
        public List<string> delid = new List<string>();

        /// <summary>
        /// Created by loginIn in the constructor. getAllEvents queries through it, so login must
        /// come before any query.
        /// </summary>
        private Google.GData.Calendar.CalendarService service;

        /// <summary>
        /// constructer
        /// process : init the Component -> get file path -> log in -> syn events
        /// </summary>
        public Form1()
        {
            // init the Component 
            InitializeComponent();

            // get file path
            getFilePath();

            // log in
            service = loginIn();

            // syn events
            downLoadAllEvents();
            // Everything above runs inside the constructor, before the form could ever be shown.
            // The form is hidden and the program stops at this point.
            this.Hide();
            // GetProcessById with the current Id returns this same process. Kill ends it at once,
            // so no message loop runs and nothing that would follow the constructor is reached.
            System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(System.Diagnostics.Process.GetCurrentProcess().Id);
            p.Kill();
        }
        /// <summary>
        /// get file path
        /// </summary>
        private void getFilePath()
        {
            // Stays null if opening the log throws; the finally block relies on its own catch for
            // that case.
            StreamReader sReader = null;
            try
            {
                // Expects a first line such as "C:\sync\|20090305080706|x", meaning folder, sync
                // time in yyyyMMddHHmmss, and the delete field, separated by '|'. Any failure
                // below is swallowed, and fields already assigned keep their values.
                sReader = new StreamReader(logPath, System.Text.Encoding.GetEncoding("gb2312"));
                string aLine = sReader.ReadLine();
                // If the line has no '|', IndexOf returns -1 and Substring throws. The catch then
                // leaves every path at its default.
                string path = aLine.Substring(0, aLine.IndexOf("|"));
                string syncTime = aLine.Substring(aLine.IndexOf("|") + 1).Trim();
                    
                  // With the example line, syncTime is "20090305080706|x" here, and the split
                  // yields "20090305080706" and "x". With only one field, reading index 1 throws
                  // before the first-sync check runs.
                  string[] timeAndDeltime = syncTime.Split('|');
                  syncTime = timeAndDeltime[0];
                  deltime = timeAndDeltime[1];
                  // This fixed timestamp is the marker value of a first sync.
                  if (syncTime.Equals("19001201120000"))
                  {
                      isFirstSync = true;
                  }
                // get the path
                aLine = path;

                // get the Globaltime
                int iYear = Convert.ToInt32(syncTime.Substring(0,4));
                int iMonth = Convert.ToInt32(syncTime.Substring(4, 2));
                int iDay = Convert.ToInt32(syncTime.Substring(6, 2));
                int iHour = Convert.ToInt32(syncTime.Substring(8, 2));
                int iMinute = Convert.ToInt32(syncTime.Substring(10,2));
                int iSecond = Convert.ToInt32(syncTime.Substring(12, 2));
                // Fixed-width fields: "20090305080706" gives 5 March 2009 08:07:06. A shorter
                // string or an out-of-range field throws, leaving sysTime at its default and the
                // paths below unchanged.
                sysTime = new DateTime(iYear, iMonth, iDay, iHour, iMinute,iSecond);

                // combine file path in PC
                filePath = aLine.Trim() + "calendar.vcs";          
                // Names are concatenated onto the logged folder with no separator added. filePath
                // and userLoginpath use the trimmed folder, while the next three use it exactly as
                // read.
                userLoginpath = aLine.Trim() + "finish.txt";       
                deletevcf = aLine + "change.txt";
                alldayFile = aLine + "calendar2.vcs";
                folderPath = aLine;
            }
            catch
            {
            }
            finally
            {
                try
                {
                    // Throws NullReferenceException when the reader was never opened; the empty
                    // catch absorbs it.
                    sReader.Close();
                    sReader.Dispose();
                }
                catch
                {
                }

            }
        }
        /// <summary>
        /// get account
        /// </summary>
        /// <returns>a Google.GData.Calendar.CalendarService</returns>
        private Google.GData.Calendar.CalendarService loginIn()
        {
            // reader
            StreamReader sReader = null;
            // Local that hides the field of the same name. It is returned, and the constructor
            // stores it in the field.
            Google.GData.Calendar.CalendarService service = null;
            
            // the user info
            string aLine = string.Empty;
            string googleAccout = string.Empty;
            string googlePassword = string.Empty;
            
            try
            {
                // Reads from userLoginpath, which getFilePath may have just replaced. This is why
                // getFilePath must run first.
                sReader = new StreamReader(userLoginpath, System.Text.Encoding.GetEncoding("gb2312"));

                // read box info
                while ((aLine = sReader.ReadLine()) != null)
                {
                    // get google email address 
                    if (aLine.IndexOf("GMAIL") != -1)
                    {
                        // Takes everything after the first ':', e.g. "GMAIL:a@b" gives "a@b". A
                        // later matching line overwrites an earlier one.
                        googleAccout = aLine.Substring(aLine.IndexOf(":") + 1);
                        myGmail = googleAccout;
                    }
                    // get google password
                    if (aLine.IndexOf("MM") != -1)
                    {
                        // Matches any line that contains "MM" anywhere, and keeps the text after
                        // its first ':'.
                        googlePassword = aLine.Substring(aLine.IndexOf(":") + 1);
                    }
                }
            }
            catch 
            {
            }
            finally
            {
                try
                {
                    sReader.Dispose();
                    sReader.Close();
                }
                catch 
                {
                }
            }

            // login
            service = new Google.GData.Calendar.CalendarService("c1");
            // Runs even when the file could not be read, in which case both credentials are empty
            // strings.
            service.setUserCredentials(googleAccout, googlePassword);

            return service;
        }
        /// <summary>
        /// select Google calendar events
        /// </summary>
        /// <param name="selectCase">for what</param>
        /// <param name="updateAftersystemtime">time</param>
        /// <returns>ps</returns>
        private List<EventEntry> getAllEvents(string selectCase, string updateAftersystemtime)
        {
            // selectCase picks a case-insensitive mode. The mode sets the showdeleted and
            // showhidden flags and whether entries are filtered by all-day flag and canceled
            // status. updateAftersystemtime "y" sets StartDate to sysTime and "n" sets EndDate;
            // any other value sets no date bound. Each mode runs a single feed request of up to
            // 100000 results. An unrecognised mode returns null.
            EventQuery myQuery = new EventQuery();

            // set url
            myQuery.Uri = new Uri("https://www.google.com/calendar/feeds/default/private/full");
            List<EventEntry> list = new List<EventEntry>();


            // all events
            if (selectCase.ToLower().Equals("all"))
            {
                // "all": deleted and hidden events are included, and every entry is returned
                // unfiltered.
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                // This same "y"/"n" pattern repeats in every branch. For example, "Q" matches
                // neither, so the query has no date bound.
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;
                }

                EventFeed myResultsFeed = service.Query(myQuery);

                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    list.Add(curEvt);
                }
                return list;
            }

            //the events to syn
            else if (selectCase.ToLower().Equals("allexist"))
            {
                // "allexist": deleted events are excluded by the server, and every remaining entry
                // is returned.
                myQuery.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;
                }

                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    list.Add(curEvt);
                }
                return list;
            }

            //the events that are all day 
            else if (selectCase.ToLower().Equals("allfullday"))
            {
                // "allfullday": includes deleted events. An entry is added once for each of its
                // all-day times, so an entry with two such times appears twice.
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==true)
                        {
                            list.Add(curEvt);
                        }
                    }
                }
                return list;
            }

            // this is for the events need to be updated
            else if (selectCase.ToLower().Equals("existfullday"))
            {
                // "existfullday": the only mode that also excludes hidden events.
                myQuery.ExtraParameters = "showdeleted=false&showhidden=false&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==true)
                        {
                            // Because showdeleted=false is set, the server already omits deleted
                            // events; this status check additionally drops any canceled entries
                            // that still come back. An event is taken once, whatever its times.
                            if (curEvt.Status.Value!= "http://schemas.google.com/g/2005#event.canceled")
                            list.Add(curEvt);
                            break;
                        }
                    }                  
                }
                return list;
            }
            //deleteEvents all day
            else if (selectCase.ToLower().Equals("delfullday"))
            {
                // "delfullday": keeps canceled entries that have an all-day time, once per such
                // time.
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==true)
                        {
                            if (curEvt.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(curEvt);
                        }
                    }
                }
                return list;
            }
            //deleteEvents all day 
            else if (selectCase.ToLower().Equals("delfulldayt"))
            {
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                    // Only "delfulldayt" and "delcommont" add this lower bound from queryStart.
                    // Otherwise they match "delfullday" and "delcommon".
                    myQuery.StartTime = queryStart;

                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;
                  

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==true)
                        {
                            if (curEvt.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(curEvt);
                        }
                    }
                }
                return list;
            }

            //the events with time
            else if (selectCase.ToLower().Equals("allcommon"))
            {
                // "allcommon": timed counterpart of "allfullday". It adds the entry once for each
                // time that is not all-day.
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==false)
                        {
                            list.Add(curEvt);
                        }
                    }
                }
                return list;
            }
            //deleteEvents timed
            else if (selectCase.ToLower().Equals("delcommon"))
            {
                // "delcommon": keeps canceled entries that have a timed slot, once per such slot.
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==false)
                        {
                            if (curEvt.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(curEvt);
                        }
                    }
                }
                return list;
            }
            //deleteEvents timed
            else if (selectCase.ToLower().Equals("delcommont"))
            {
                myQuery.ExtraParameters = "showdeleted=true&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                    myQuery.StartTime = queryStart;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;

                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay == false)
                        {
                            if (curEvt.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                                list.Add(curEvt);
                        }
                    }
                }
                return list;
            }

            //the timed Events that need to be syned
            else if (selectCase.ToLower().Equals("existcommon"))
            {
                // "existcommon": non-deleted entries that have at least one timed slot.
                myQuery.ExtraParameters = "showdeleted=false&showhidden=true&max-results=100000";
                if (updateAftersystemtime.ToLower().Equals("y"))
                {
                    myQuery.StartDate = sysTime;
                }
                else if (updateAftersystemtime.ToLower().Equals("n"))
                {
                    myQuery.EndDate = sysTime;
                }
                EventFeed myResultsFeed = service.Query(myQuery);
                foreach (Google.GData.Calendar.EventEntry curEvt in myResultsFeed.Entries)
                {
                    foreach (When curWhen in curEvt.Times)
                    {
                        if (curWhen.AllDay==false)//don't show cancelled things
                        {
                            if (curEvt.Status.Value != "http://schemas.google.com/g/2005#event.canceled")
                            list.Add(curEvt);
                            // Runs on the first timed slot whether or not the entry was added, so
                            // each entry is added at most once. The if above governs only the Add.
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
        /// downLoad all events
        /// first download timed events than all day, merge, and then syn
        /// </summary>
        public void downLoadAllEvents() 
        {
            // These locals hide the fields of the same names, so results live only for this call.
            List<EventEntry> eventEntryList = new List<EventEntry>();
            // Both queries below pass "Q", which is neither "y" nor "n". getAllEvents therefore
            // sets no date bound and reads the whole non-deleted feed.
            List<EventEntry> ExistallDayEvents = new List<EventEntry>();
            // get existing timed events

            eventEntryList = getAllEvents("existcommon", "Q");// select qualified events

            // enrich the content
            StringBuilder stringBuilder = new StringBuilder();
            // write event into file
            foreach (EventEntry ee in eventEntryList)
            {
                // Each writeVCS call returns a fresh builder holding one VEVENT block. Its text is
                // appended in feed order, timed events first.
                stringBuilder.Append(writeVCS(ee, false, false));              // write event
                
            }
            // get existing events every day and merge
            ExistallDayEvents = Merge(getAllEvents("existfullday", "Q"));    // merge all day events which have things to sync.

            // enrich the content
            foreach (EventEntry ee in ExistallDayEvents)
            {
                // Merge has already moved each original title into the content, so overwriting the
                // title here only sets the SUMMARY line that writeVCS emits.
                ee.Title.Text = "全天安排";                                
                // write event
                stringBuilder.Append(writeVCS(ee, false, true));                // write full day event
            }

            // path
            string vcfPath = folderPath + "calendard1.vcs";
            // Output names are fixed and relative to folderPath. createCanlendar creates that
            // folder if it is missing.
            string finishedPath = folderPath + "finishd1.txt";

            // create file
            createCanlendar(stringBuilder.ToString(), vcfPath, folderPath);
            // Written only after the calendar file, holding the current local time in the current
            // culture's DateTime.ToString format.
            createCanlendar(System.DateTime.Now.ToString(), finishedPath, folderPath);
            
        }

        /// <summary>
        /// convert the time to server's time
        /// </summary>
        /// <param name="dts"></param>
        /// <returns></returns>
        public string serverTime(System.DateTime dts)
        {
            // Fields are taken as they are, with no time-zone conversion, although a "Z" suffix is
            // appended below. Month, day, hour, minute and second are padded to two digits; the
            // year is not padded.
            int Year = dts.Year;
            String Month = dts.Month.ToString().PadLeft(2, '0');
            String Day = dts.Day.ToString().PadLeft(2, '0');

            String Hour = dts.Hour.ToString().PadLeft(2, '0');
            String Minute = dts.Minute.ToString().PadLeft(2, '0');
            String Second = dts.Second.ToString().PadLeft(2, '0');

            // For example, 5 March 2009 08:07:06 gives "20090305T080706Z", and default(DateTime)
            // gives "10101T000000Z".
            return Year + Month + Day + "T" + Hour + Minute + Second + "Z";
        }
        /// <summary>
        /// write event into string builder
        /// </summary>
        /// <param name="ee">event</param>
        /// <param name="showRecurrence">recurrence </param>
        /// <param name="isalldayE">full day or not</param>
        /// <returns>result</returns>
        private StringBuilder writeVCS(EventEntry ee, bool showRecurrence, bool isalldayE)
        {
            // A new builder per event, which the caller appends to its own output.
            StringBuilder rText = new StringBuilder();

            DateTime startTime=new DateTime();
            DateTime endTime=new DateTime();
            // If an event has several times, the last one wins. If it has none, both stay
            // default(DateTime).
            foreach (When eventTime in ee.Times)//get the start and end time from event
            {
                startTime = eventTime.StartTime;
                endTime = eventTime.EndTime;
            }

            rText.Append("BEGIN:VEVENT\n");
            rText.Append("GID:" + ee.EventId + "\n");
           
            // downLoadAllEvents passes false, so its events get DTSTART/DTEND lines rather than
            // recurrence text.
            if (!showRecurrence)
            {
                if (isalldayE)
                {
                    // The all-day lines carry VALUE=DATE but still use the full timestamp produced
                    // by serverTime.
                    rText.Append("DTSTART;VALUE=DATE:" + serverTime(startTime) + "\n");                
                    rText.Append("DTEND;VALUE=DATE:" + serverTime(endTime) + "\n");
                    
                }
                else
                {
                    rText.Append("DTSTART:" + serverTime(startTime) + "\n");                
                    rText.Append("DTEND:" + serverTime(endTime) + "\n");
                    // The ACTION line is written only for timed events.
                    rText.Append("ACTION:DISPLAY\n");
                    // Any number of reminders above zero produces the same single alarm 10 minutes
                    // before, whatever the reminders' own settings are.
                    if (ee.Reminders.Count > 0)
                    {
                        rText.Append("BEGIN:VALARM\n");
                        rText.Append("TRIGGER:-PT10M\n");
                        rText.Append("END:VALARM\n");
                    }
                }
                
            }
            else
            {
                // Emits the stored recurrence text with carriage returns removed, in place of
                // DTSTART and DTEND.
                rText.Append(ee.Recurrence.Value.Replace("\r", "") + "\n");
            }
            rText.Append("SUMMARY:" + ee.Title.Text + "\n");                    
            // Real newlines become the two-character escape "\n", keeping DESCRIPTION on one line.
            // createCanlendar later expands only real newline characters, so this escape survives
            // into the file.
            rText.Append("DESCRIPTION:" + ee.Content.Content.Replace("\n", "\\n") + "\n");
            rText.Append("END:VEVENT\n");

            return rText;
        }

        /// <summary>
        /// merge the full day events
        /// events that start at the same time are merged into one
        /// </summary>
        /// <param name="alldayEvents">root events</param>
        /// <returns>result</returns>
        private List<EventEntry> Merge(List<EventEntry> alldayEvents)
        {          
            // Groups all-day events by exact start time. Given A ("Meeting", "x") and B ("Trip",
            // "y") with the same start, A has no match, so its content becomes "Meeting:x" and A
            // is added. B then matches A, so A's content becomes "Meeting:x\nTrip:y" and B is not
            // added. The input entries are modified in place.
            List<EventEntry> mergedAllday = new List<EventEntry>();

            foreach (EventEntry ee in alldayEvents)
            {
                foreach (When eventTime in ee.Times)
                {
                    // Reset for each time of the event, so the match check runs per start time
                    // rather than per event.
                    Boolean isMerged = false;                                       // whether merged into events or not
                    foreach (EventEntry ee2 in mergedAllday)
                    {
                        foreach (When eventTime2 in ee2.Times)
                        {                                                           //If items that happen on the same day are found 
                            // Compares against every time of every group collected so far, using
                            // exact DateTime equality.
                            if (eventTime2.StartTime == eventTime.StartTime)
                            {
                                // An entry that already carries the all-day title contributes its
                                // content with no prefix. Any other entry contributes its content
                                // after "title:"; its own title stays as it is.
                                string prefix = ee.Title.Text.Trim() == "全天安排" ? "" : ee.Title.Text + ":";
                                ee2.Content.Content = ee2.Content.Content +"\n"+prefix + ee.Content.Content;
                                // Turns escaped "\n" sequences in the accumulated content into
                                // real newlines, including those written by earlier merges.
                                ee2.Content.Content = ee2.Content.Content.Replace("\\n", "\n");
                                isMerged = true;
                                // Leaves only the loop over ee2's times. Later groups are still
                                // checked, and a match there would receive the same content again.
                                break;
                            }
                        }
                    }
                    if (!isMerged)
                    {
                        // No group has this start yet, so the event itself becomes one. Its title
                        // is moved into the content unless it is the fixed all-day title or empty.
                        string mergedTitle = "全天安排";
                        if (ee.Title.Text != mergedTitle)
                        {
                            if (ee.Title.Text != string.Empty)
                                ee.Content.Content = ee.Title.Text + ":" + ee.Content.Content.Replace("\\n", Environment.NewLine);
                            else
                                ee.Content.Content = ee.Content.Content.Replace("\\n", Environment.NewLine);
                        }
                        // The same event object is added, once per unmatched time, so an event
                        // with several distinct start times can appear more than once.
                        mergedAllday.Add(ee);
                    }
                }
            }
            return mergedAllday;

        }
        /// <summary>
        /// create events 
        /// create file
        /// write content
        /// </summary>
        /// <param name="vcfContent">content</param>
        /// <param name="vcfName">file name</param>
        /// <param name="fname">path</param>
        private void createCanlendar(String vcfContent, String vcfName, string fname)
        {
            // Makes sure the target folder exists before the file is created in it.
            if (!Directory.Exists(fname))
            {
                Directory.CreateDirectory(fname);
            }
            // Creates the file or truncates an existing one, then releases the handle at once so
            // the writer below can open it.
            System.IO.FileStream fs = File.Create(vcfName);             
            fs.Dispose(); 
            fs.Close();
            
            // append is false, so any old content is replaced. Encoding.Unicode writes UTF-16
            // little-endian with a byte order mark.
            StreamWriter sWriter = new StreamWriter(vcfName, false, Encoding.Unicode);
            // Converts each real "\n" into the platform newline. Escaped "\n" text written by
            // writeVCS contains no newline character and stays as it is.
            sWriter.Write(vcfContent.Replace("\n", System.Environment.NewLine));
            sWriter.Dispose();
            sWriter.Close();
        }
    }
}
