/*
 * Runs the calendar programs cald1, cald2beta4 and cald3 end to end against a calendar account
 * kept in the store SyncRun sets up, and calls two of their private helpers by reflection. Each
 * run test writes the login file, seeds events through the calendar service, writes the sync log
 * and any phone files, runs the program, and then checks the account's events, the written .vcs
 * file and the finish marker. Gids and Count read that written file back with regular expressions.
 * Expected text uses bare \n line ends because SyncRun.Read turns every \r\n into \n.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Google.GData.Calendar;
using Google.GData.Extensions;
using Xunit;

namespace Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// A sync time in the same yyyyMMddHHmmss form the other tests build with ToString, set
        /// earlier than every event these tests create.
        /// </summary>
        private const string FirstSync = "19001201120000";

        /// <summary>
        /// Collects the value after each GID: tag, one per match. '.' does not match '\n', so each
        /// value stops at its line end, and Trim drops surrounding spaces. An empty GID line yields
        /// an empty string in the list.
        /// </summary>
        private static List<string> Gids(string vcs)
        {
            return Regex.Matches(vcs, "GID:(.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToList();
        }

        /// <summary>
        /// Counts the non-overlapping literal occurrences of part. Regex.Escape makes characters
        /// such as ';', '.' or '+' match only themselves.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>
        /// cald3 treats the phone files as the whole calendar. The event already on the account is
        /// removed, the two timed events from calendar.vcs and the all-day one from calendar2.vcs
        /// are uploaded, and calendard.vcs lists each live event under its GID.
        /// </summary>
        [Fact]
        public void Cald3ReplacesTheAccountsEventsWithThePhonesAndWritesThemBack()
        {
            using (SyncRun run = new SyncRun("cald3"))
            {
                run.WriteLogin();
                // Created before the run so the test can check that cald3 removes it.
                EventEntry old = run.AddEvent("old", "", new DateTime(2026, 12, 1, 8, 0, 0), new DateTime(2026, 12, 1, 9, 0, 0), false);
                run.Log("synclog1.txt", FirstSync + "|0");
                // calendar.vcs is written in GB2312, while calendar2.vcs uses Write's default of
                // UTF-8 without a byte order mark. The Chinese summaries from both files must come
                // back intact.
                run.Write("calendar.vcs", "BEGIN:VCALENDAR\r\n"
                    + "BEGIN:VEVENT\r\nGID:\r\nSUMMARY:会议\r\nDTSTART:20261220T093000Z\r\nDTEND:20261220T103000Z\r\nDESCRIPTION:room 1\\nfloor 2\r\n"
                    + "BEGIN:VALARM\r\nTRIGGER:-PT10M\r\nEND:VALARM\r\nEND:VEVENT\r\n"
                    + "BEGIN:VEVENT\r\nGID:\r\nSUMMARY:lunch\r\nDTSTART:20261221T120000Z\r\nDTEND:20261221T123000Z\r\nDESCRIPTION:\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", SyncRun.Gb2312);
                run.Write("calendar2.vcs", "BEGIN:VEVENT\r\nSUMMARY:全天安排\r\nDESCRIPTION:birthday\r\n"
                    + "DTSTART;VALUE=DATE:20261225\r\nDTEND;VALUE=DATE:20261226\r\nEND:VEVENT\r\n");

                run.Run("cald3.exe");

                List<EventEntry> live = run.Events(false);
                Assert.DoesNotContain(live, e => e.EventId == old.EventId);
                string vcs = run.Read("calendard.vcs");
                // Both ID lists are sorted so the comparison ignores order. It passes only if each
                // live event appears exactly once as a GID in the written file.
                Assert.Equal(live.Select(e => e.EventId).OrderBy(id => id), Gids(vcs).OrderBy(id => id));
                Assert.Equal(3, live.Count);
                Assert.Contains("SUMMARY:会议\nDESCRIPTION:room 1\\nfloor 2", vcs);
                // Timed events are written with DTSTART and DTEND first, then ACTION:DISPLAY, then
                // the VALARM block. The following Count check makes sure the alarm appears only
                // once.
                Assert.Contains("DTSTART:20261220T093000Z\nDTEND:20261220T103000Z\nACTION:DISPLAY\nBEGIN:VALARM\nTRIGGER:-PT10M", vcs);
                Assert.Equal(1, Count(vcs, "TRIGGER:-PT10M"));
                Assert.Contains("DTSTART:20261221T120000Z\nDTEND:20261221T123000Z\nACTION:DISPLAY\nSUMMARY:lunch", vcs);
                // A bare all-day date is written back with T000000Z appended but keeps VALUE=DATE,
                // and it is followed by the fixed summary and its description.
                Assert.Contains("DTSTART;VALUE=DATE:20261225T000000Z\nDTEND;VALUE=DATE:20261226T000000Z\nSUMMARY:全天安排\nDESCRIPTION:birthday", vcs);
                Assert.True(System.IO.File.Exists(run.PathOf("finishd.txt")));
            }
        }

        /// <summary>
        /// cald2beta4 syncs in both directions from the sync time in the log. It deletes what
        /// change.txt names, updates events by GID, uploads events that have no GID, merges
        /// same-day all-day events and writes everything back.
        /// </summary>
        [Fact]
        public void Cald2beta4AppliesThePhonesChangesMergesAllDayEventsAndReportsServerDeletions()
        {
            using (SyncRun run = new SyncRun("cald2beta4"))
            {
                run.WriteLogin();
                // Deleted on the phone. Its ID goes into change.txt, and after the run it must be
                // gone from the account.
                EventEntry named = run.AddEvent("dentist", "", new DateTime(2026, 12, 2, 8, 0, 0), new DateTime(2026, 12, 2, 9, 0, 0), false);
                // Edited on the phone. Its GID appears in calendar.vcs with a new summary,
                // description and start time.
                EventEntry known = run.AddEvent("B", "", new DateTime(2026, 12, 23, 10, 0, 0), new DateTime(2026, 12, 23, 11, 0, 0), false);
                // A, B and C are all-day events on the same day. After the run they are expected
                // to be one event with the fixed title and the description A:x\nB:y\nC:z.
                run.AddEvent("A", "x", new DateTime(2026, 12, 24), new DateTime(2026, 12, 25), true);
                run.AddEvent("B", "y", new DateTime(2026, 12, 24), new DateTime(2026, 12, 25), true);
                run.AddEvent("C", "z", new DateTime(2026, 12, 24), new DateTime(2026, 12, 25), true);
                // After the run, 'old day' is gone from the account. The phone's entry for that
                // same day is not uploaded because it has no DESCRIPTION line, so no all-day event
                // remains on that day.
                run.AddEvent("old day", "w", new DateTime(2026, 12, 26), new DateTime(2026, 12, 27), true);
                // Setting the sync time after the seeded events were created means the program
                // does not treat those events as changed on the server since the last sync.
                DateTime lastSync = SyncRun.SyncTimeAfterNow();
                run.Log("synclog1.txt", lastSync.ToString("yyyyMMddHHmmss") + "|0");
                run.Write("change.txt", "|" + named.EventId);
                // The edited event has a start time without Z and no DTEND. Its end is expected
                // one hour later, so a 14:00 start is stored as 14:00 to 15:00 and written back as
                // T140000Z to T150000Z.
                run.Write("calendar.vcs", "BEGIN:VEVENT\r\nGID:" + known.EventId + "\r\nSUMMARY:B会改\r\nDTSTART:20261223T140000\r\nDESCRIPTION:改到下午\r\n"
                    + "BEGIN:VALARM\r\nTRIGGER:-PT10M\r\nEND:VALARM\r\nEND:VEVENT\r\n"
                    + "BEGIN:VEVENT\r\nSUMMARY:call\r\nDTSTART:20261222T090000\r\nDTEND:20261222T093000\r\nEND:VEVENT\r\n"
                    + "BEGIN:VEVENT\r\nGID:\r\nSUMMARY:new meeting\r\nDTSTART:20261222T150000Z\r\nDESCRIPTION:plan\r\nEND:VEVENT\r\n", SyncRun.Gb2312);
                run.Write("calendar2.vcs", "BEGIN:VEVENT\r\nSUMMARY:全天安排\r\nDTSTART;VALUE=DATE:20261226\r\nDTEND;VALUE=DATE:20261227\r\nEND:VEVENT\r\n"
                    + "BEGIN:VEVENT\r\nSUMMARY:全天安排\r\nDESCRIPTION:party\r\nDTSTART;VALUE=DATE:20261227\r\nDTEND;VALUE=DATE:20261228\r\nEND:VEVENT\r\n");

                run.Run("cald2beta4.exe");

                List<EventEntry> live = run.Events(false);
                Assert.DoesNotContain(live, e => e.EventId == named.EventId);
                // changed.txt repeats the ID of the event deleted through change.txt, including
                // the leading '|'.
                Assert.Equal("|" + named.EventId, run.Read("changed.txt"));
                // 'new meeting' has an empty GID and no DTEND, so it is uploaded. Its 15:00 start
                // gets a 16:00 end when written back. It has no VALARM, so it has no reminders.
                EventEntry uploaded = Assert.Single(live, e => e.Title.Text == "new meeting");
                Assert.Empty(uploaded.Reminders);
                When edited = Assert.Single(Assert.Single(live, e => e.EventId == known.EventId).Times);
                Assert.Equal(new DateTime(2026, 12, 23, 14, 0, 0), edited.StartTime);
                Assert.Equal(new DateTime(2026, 12, 23, 15, 0, 0), edited.EndTime);
                // The 'call' event has no GID line at all and is still uploaded, keeping its given
                // 09:30 end.
                When call = Assert.Single(Assert.Single(live, e => e.Title.Text == "call").Times);
                Assert.Equal(new DateTime(2026, 12, 22, 9, 30, 0), call.EndTime);
                // Only two all-day events remain: the merged one, and the phone's 'party' entry.
                Assert.Equal(new[] { new DateTime(2026, 12, 24), new DateTime(2026, 12, 27) },
                    live.Where(e => e.Times[0].AllDay).Select(e => e.Times[0].StartTime).OrderBy(t => t));
                EventEntry merged = Assert.Single(live, e => e.Times[0].AllDay && e.Times[0].StartTime.Day == 24);
                Assert.Equal("全天安排", merged.Title.Text);
                string vcs = run.Read("calendard.vcs");
                Assert.Contains("GID:" + uploaded.EventId + "\nDTSTART:20261222T150000Z\nDTEND:20261222T160000Z\nACTION:DISPLAY\nSUMMARY:new meeting", vcs);
                // The edited event keeps its ID and appears exactly once in the written file.
                Assert.Single(Gids(vcs), known.EventId);
                Assert.Contains("GID:" + known.EventId + "\nDTSTART:20261223T140000Z\nDTEND:20261223T150000Z\nACTION:DISPLAY\nSUMMARY:B会改\nDESCRIPTION:改到下午\n", vcs);
                Assert.Contains("GID:" + merged.EventId + "\nDTSTART;VALUE=DATE:20261224T000000Z", vcs);
                // Each merged event contributes 'title:content', and the pieces are joined with an
                // escaped \n in the written file.
                Assert.Contains("SUMMARY:全天安排\nDESCRIPTION:A:x\\nB:y\\nC:z\n", vcs);
                Assert.True(System.IO.File.Exists(run.PathOf("finishd.txt")));
            }
        }

        /// <summary>
        /// cald1 only writes the account to calendard1.vcs. Timed events are written as they are,
        /// and the two all-day events on one day become a single merged entry.
        /// </summary>
        [Fact]
        public void Cald1WritesTheTimedEventsAndOneMergedAllDayEntryPerDay()
        {
            using (SyncRun run = new SyncRun("cald1"))
            {
                run.WriteLogin();
                run.AddEvent("standup", "daily", new DateTime(2026, 12, 21, 9, 0, 0), new DateTime(2026, 12, 21, 9, 15, 0), false);
                run.AddEvent("review", "", new DateTime(2026, 12, 22, 14, 0, 0), new DateTime(2026, 12, 22, 15, 0, 0), false);
                run.AddEvent("A", "x", new DateTime(2026, 12, 24), new DateTime(2026, 12, 25), true);
                run.AddEvent("B", "y", new DateTime(2026, 12, 24), new DateTime(2026, 12, 25), true);
                run.Log("synclog1.txt", FirstSync + "|0");

                run.Run("cald1.exe");

                string vcs = run.Read("calendard1.vcs");
                Assert.Contains("DTSTART:20261221T090000Z\nDTEND:20261221T091500Z\nACTION:DISPLAY\nSUMMARY:standup\nDESCRIPTION:daily", vcs);
                Assert.Contains("SUMMARY:review", vcs);
                // Only one all-day entry may appear, which shows the two events on that day were
                // merged.
                Assert.Equal(1, Count(vcs, "DTSTART;VALUE=DATE:"));
                Assert.Contains("DTSTART;VALUE=DATE:20261224T000000Z\nDTEND;VALUE=DATE:20261225T000000Z\nSUMMARY:全天安排\nDESCRIPTION:A:x\\nB:y", vcs);
                Assert.True(System.IO.File.Exists(run.PathOf("finishd1.txt")));
            }
        }

        /// <summary>
        /// Calls the private static CalendarTime of both forms by reflection. The seconds are
        /// dropped, so T143059Z parses to 14:30:00. A date with surrounding spaces parses to
        /// midnight. A string too short to parse, such as "2011", gives default(DateTime).
        /// </summary>
        [Fact]
        public void LocalTimesParseToTheMinuteOrToMidnight()
        {
            foreach (Type form in new[] { typeof(cald3.Form1), typeof(cald2beta4.Form1) })
            {
                MethodInfo parse = form.GetMethod("CalendarTime", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(new DateTime(2011, 9, 5, 14, 30, 0), parse.Invoke(null, new object[] { "20110905T143059Z" }));
                Assert.Equal(new DateTime(2011, 9, 5), parse.Invoke(null, new object[] { " 20110905 " }));
                Assert.Equal(new DateTime(), parse.Invoke(null, new object[] { "2011" }));
            }
        }

        [Fact]
        public void AllDayMergeJoinsOneDaysEventsUnderTheirTitles()
        {
            // GetUninitializedObject creates the form without running its constructor, and
            // SuppressFinalize keeps the finalizer from running on that unconstructed object.
            cald1.Form1 form = (cald1.Form1)FormatterServices.GetUninitializedObject(typeof(cald1.Form1));
            GC.SuppressFinalize(form);
            MethodInfo merge = typeof(cald1.Form1).GetMethod("Merge", BindingFlags.NonPublic | BindingFlags.Instance);
            List<EventEntry> days = new List<EventEntry>
            {
                Day("A", "x", 24), Day("全天安排", "z", 24), Day("C", "w\\nv", 25)
            };

            // Two input events on day 24 merge into one entry and the event on day 25 stays on its
            // own, giving two results. An event already titled 全天安排 adds its content without a
            // title prefix, joined with '\n'. An escaped \n inside content becomes
            // Environment.NewLine.
            List<EventEntry> merged = (List<EventEntry>)merge.Invoke(form, new object[] { days });

            Assert.Equal(2, merged.Count);
            Assert.Equal("A:x\nz", merged[0].Content.Content);
            Assert.Equal("C:w" + Environment.NewLine + "v", merged[1].Content.Content);
        }

        /// <summary>
        /// Builds a one-day all-day event. The end is the next day via day + 1, so day must be at
        /// most 30 in December.
        /// </summary>
        private static EventEntry Day(string title, string content, int day)
        {
            EventEntry entry = new EventEntry();
            entry.Title.Text = title;
            entry.Content.Content = content;
            entry.Times.Add(new When { StartTime = new DateTime(2026, 12, day), EndTime = new DateTime(2026, 12, day + 1), AllDay = true });
            return entry;
        }

        /// <summary>
        /// Only an all-day entry with a real description is uploaded. Descriptions of "随记：",
        /// "随记：\n" or a single space leave that day off the account.
        /// </summary>
        [Theory]
        [InlineData("cald3", "cald3.exe")]
        [InlineData("cald2beta4", "cald2beta4.exe")]
        public void AllDayUploadSkipsDaysWithABlankOrPlaceholderDescription(string program, string exe)
        {
            using (SyncRun run = new SyncRun(program))
            {
                run.WriteLogin();
                run.Log("synclog1.txt", FirstSync + "|0");
                string days = "";
                string[] descriptions = { "party", "随记：", "随记：\\n", " " };
                // Builds four consecutive single-day entries. For example, i = 0 spans days 20 to
                // 21 with 'party', and i = 3 spans days 23 to 24 with a blank description.
                for (int i = 0; i < descriptions.Length; i++)
                {
                    days += "BEGIN:VEVENT\r\nSUMMARY:全天安排\r\nDESCRIPTION:" + descriptions[i] + "\r\n"
                        + "DTSTART;VALUE=DATE:2026122" + i + "\r\nDTEND;VALUE=DATE:2026122" + (i + 1) + "\r\nEND:VEVENT\r\n";
                }
                run.Write("calendar2.vcs", days);

                run.Run(exe);

                EventEntry uploaded = Assert.Single(run.Events(false));
                Assert.Equal(new DateTime(2026, 12, 20), uploaded.Times[0].StartTime);
                Assert.Contains("DTSTART;VALUE=DATE:20261220T000000Z\nDTEND;VALUE=DATE:20261221T000000Z\nSUMMARY:全天安排\nDESCRIPTION:party", run.Read("calendard.vcs"));
            }
        }

        /// <summary>
        /// A DTSTART in a form CalendarTime cannot read, with dashes and colons, makes the run end
        /// with a FormatException on stderr. Neither calendard.vcs nor finishd.txt is created.
        /// </summary>
        [Theory]
        [InlineData("cald3", "cald3.exe")]
        [InlineData("cald2beta4", "cald2beta4.exe")]
        public void APhoneTimeThatCannotBeReadStopsTheRunBeforeAnythingIsWrittenBack(string program, string exe)
        {
            using (SyncRun run = new SyncRun(program))
            {
                run.WriteLogin();
                run.Log("synclog1.txt", FirstSync + "|0");
                run.Write("calendar.vcs", "BEGIN:VEVENT\r\nGID:\r\nSUMMARY:lunch\r\nDTSTART:2026-12-21T12:00\r\nDESCRIPTION:\r\nEND:VEVENT\r\n", SyncRun.Gb2312);

                Assert.Contains("FormatException", run.Run(exe));

                Assert.False(System.IO.File.Exists(run.PathOf("calendard.vcs")));
                Assert.False(System.IO.File.Exists(run.PathOf("finishd.txt")));
            }
        }

        /// <summary>
        /// With 30 as the second log field, the event two months back is deleted and the one twenty
        /// days back stays. The deleted event is not listed in changed.txt.
        /// </summary>
        [Fact]
        public void DeltimeWindowDeletesOnlyEventsStartingBeforeTheCutoffAndDoesNotReportThem()
        {
            using (SyncRun run = new SyncRun("cald2beta4"))
            {
                run.WriteLogin();
                DateTime now = DateTime.Now;
                EventEntry old = run.AddEvent("old", "", now.AddMonths(-2), now.AddMonths(-2).AddHours(1), false);
                EventEntry recent = run.AddEvent("recent", "", now.AddDays(-20), now.AddDays(-20).AddHours(1), false);
                run.Log("synclog1.txt", SyncRun.SyncTimeAfterNow().ToString("yyyyMMddHHmmss") + "|30");

                run.Run("cald2beta4.exe");

                Assert.Equal(new[] { recent.EventId }, run.Events(false).Select(e => e.EventId));
                // The removed event is still returned when deleted events are requested, so it was
                // canceled rather than erased.
                Assert.Contains(run.Events(true), e => e.EventId == old.EventId);
                Assert.Equal("", run.Read("changed.txt"));
            }
        }

        /// <summary>
        /// Without finish.txt there are no credentials, so the first query fails with an
        /// AuthenticationException and neither output file is written.
        /// </summary>
        [Fact]
        public void MissingLoginFailsAtTheFirstQueryAndWritesNothing()
        {
            using (SyncRun run = new SyncRun("cald1"))
            {
                run.Log("synclog1.txt", FirstSync + "|0");

                string errors = run.Run("cald1.exe");

                Assert.Contains("AuthenticationException", errors);
                Assert.False(System.IO.File.Exists(run.PathOf("calendard1.vcs")));
                Assert.False(System.IO.File.Exists(run.PathOf("finishd1.txt")));
            }
        }
    }
}
