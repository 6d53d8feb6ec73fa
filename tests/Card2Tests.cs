/*
 * Runs card2 against two local Python servers started from the stubs folder. One is a database
 * server loaded with the BID_FILE schema and the given rows. The other serves card files and is
 * reached through the http_proxy setting. Each BM.txt line is a 13-digit BID followed by the phone
 * number. After the run, bjfile1.vcf holds the card text fetched for rows updated strictly after
 * the sync time, and bjfile2.vcf lists 'BID|name' for rows whose stored phone differs from the one
 * in BM.txt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    public class Card2Tests
    {
        /// <summary>Starts a stand-in from stubs/ and waits for its "listening on host:port" line.</summary>
        private static Process StartStub(string script, string arguments, out string address)
        {
            // Runs the script with python3, quoting the path so folders with spaces still work.
            ProcessStartInfo start = new ProcessStartInfo("python3", "\"" + Path.Combine(SyncRun.Repo, "stubs", script) + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Process stub = Process.Start(start);
            // Blocks until the server prints its first line. The address keeps whatever follows
            // the prefix, which is how the card server's port, chosen with --port 0, reaches the
            // caller.
            address = stub.StandardOutput.ReadLine().Substring("listening on ".Length);
            return stub;
        }

        /// <summary>
        /// Runs card2 on BM.txt with the SQL Server stand-in on the given rows and the card server
        /// stand-in on a folder holding the card of BID 1111111111111.
        /// </summary>
        private static void RunCard2(SyncRun run, DateTime syncTime, string bm, string rows)
        {
            // card2's log holds the sync folder and the sync time, written in GB2312 with a CRLF
            // line end.
            File.WriteAllText(Path.Combine(run.App, "SYNCLOG2.txt"), run.Sync + "|" + syncTime.ToString("yyyyMMddHHmmss") + "\r\n", SyncRun.Gb2312);
            run.Write("BM.txt", bm);
            run.Write("rows.sql", rows);
            // The folder named by the BID holds the one card the card server can return.
            Directory.CreateDirectory(run.PathOf("cards/1111111111111"));
            run.Write("cards/1111111111111/zhang.vcf", "BEGIN:VCARD\r\nFN:张三\r\nEND:VCARD");
            string ignored, cardServer;
            // The database server loads the table definition from card2/BID_FILE.sql, then the
            // test's rows from rows.sql.
            using (Process database = StartStub("tds_server.py", "--db \"" + run.PathOf("card.db") + "\" \"" + Path.Combine(SyncRun.Repo, "card2/BID_FILE.sql") + "\" \"" + run.PathOf("rows.sql") + "\"", out ignored))
            using (Process cards = StartStub("card_server.py", "\"" + run.PathOf("cards") + "\" --port 0", out cardServer))
            {
                try
                {
                    // http_proxy sends card2's web requests to the card server started above.
                    run.Run("card2.exe", "http_proxy=http://" + cardServer);
                }
                finally
                {
                    // Both servers are killed even when Run throws, so no process is left holding
                    // its port.
                    database.Kill();
                    cards.Kill();
                }
            }
        }

        [Fact]
        public void Card2DownloadsCardsUpdatedSinceTheSyncAndListsBidsWhosePhoneDiffers()
        {
            using (SyncRun run = new SyncRun("card2"))
            {
                // With the sync at 12:00 on the 1st: 111… matches its phone and changed later, so
                // its card is fetched. 222… matches but changed before the sync, so nothing
                // happens. 333… and 555… differ from BM.txt, so they are listed. The 'short' line
                // causes no error.
                RunCard2(run, new DateTime(2026, 12, 1, 12, 0, 0),
                    "1111111111111138000\n2222222222222139000\n3333333333333150000\nshort\n5555555555555160000\n",
                    "INSERT INTO BID_FILE VALUES ('1111111111111', '138000', '张三', 'D:/cards/zhang.vcf', '2026-12-05 08:00:00');\n"
                    + "INSERT INTO BID_FILE VALUES ('2222222222222', '139000', 'Old', 'old.vcf', '2026-11-01 08:00:00');\n"
                    + "INSERT INTO BID_FILE VALUES ('3333333333333', '555', '李四', 'li.vcf', '2026-12-05 08:00:00');\n"
                    + "INSERT INTO BID_FILE VALUES ('5555555555555', '777', '王五', 'wang.vcf', '2026-12-05 08:00:00');\n");

                Assert.Equal("BEGIN:VCARD\nFN:张三\nEND:VCARD\n", run.Read("bjfile1.vcf"));
                Assert.Equal("3333333333333|李四\n5555555555555|王五\n", run.Read("bjfile2.vcf"));
                Assert.True(File.Exists(run.PathOf("finishd.txt")));
            }
        }

        [Fact]
        public void ABareBidMatchesAnEmptyPhoneAndARowUpdatedAtTheSyncTimeIsNotDownloaded()
        {
            using (SyncRun run = new SyncRun("card2"))
            {
                // A BID with no phone after it matches the row with an empty phone, and 12:00:01
                // is after the sync, so its card is fetched. 444… changed exactly at 12:00:00, so
                // it is skipped, and since its phone matches, bjfile2.vcf is empty.
                RunCard2(run, new DateTime(2026, 12, 1, 12, 0, 0),
                    "1111111111111\n4444444444444140000\n",
                    "INSERT INTO BID_FILE VALUES ('1111111111111', '', 'Zhang', 'zhang.vcf', '2026-12-01 12:00:01');\n"
                    + "INSERT INTO BID_FILE VALUES ('4444444444444', '140000', 'Same', 'same.vcf', '2026-12-01 12:00:00');\n");

                Assert.Equal("BEGIN:VCARD\nFN:张三\nEND:VCARD\n", run.Read("bjfile1.vcf"));
                Assert.Equal("", run.Read("bjfile2.vcf"));
            }
        }

        [Fact]
        public void WithoutASyncLogCard2HasNoFolderToWriteAndEndsWithoutAnError()
        {
            using (SyncRun run = new SyncRun("card2"))
            {
                // Without SYNCLOG2.txt there is no sync folder, and card2 still exits without an
                // exception on stderr.
                Assert.DoesNotContain("Exception", run.Run("card2.exe"));
            }
        }
    }
}
