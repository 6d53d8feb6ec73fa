/*
 * Tests cont2 both by running the program and by calling its Ghelper methods, against a contacts
 * account kept in the store that SyncRun sets up. Cards holds two vCards with empty GIDs that
 * cover FN, typed TEL lines and EMAIL. The same text is the expected result of a read and write
 * round trip once the GIDs are blanked. The first test runs two syncs in a row, the second reads
 * and writes cards without running the program, and the third checks which contact a card's GID
 * updates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using cont2;
using Google.Contacts;
using Google.GData.Extensions;
using Xunit;

namespace Tests
{
    public class Cont2Tests
    {
        private const string Cards = "BEGIN:VCARD\r\nGID:\r\nFN:张三\r\nTEL;CELL:13800000000\r\nTEL;WORK:010-5555\r\nEMAIL:zhang@example.com\r\nEND:VCARD\r\n"
            + "BEGIN:VCARD\r\nGID:\r\nFN:Li Si\r\nTEL;FAX:020-1234\r\nTEL:5550100\r\nEND:VCARD\r\n";

        /// <summary>
        /// The GID is the part of the contact's Id after the last '/'. An Id with no '/' is
        /// returned whole.
        /// </summary>
        private static string Gid(Contact contact)
        {
            return contact.Id.Substring(contact.Id.LastIndexOf('/') + 1);
        }

        [Fact]
        public void Cont2UploadsThePhonesContactsAndPhotosAndAppliesDeletionsBothWays()
        {
            using (SyncRun run = new SyncRun("cont2"))
            {
                run.WriteLogin();
                // The request is built from finish.txt, the login file WriteLogin wrote.
                ContactsRequest cr = Ghelper.getContactRequestByPath(run.PathOf("finish.txt"));
                // This contact is created on the account directly. It is excluded from the
                // uploaded list and is later deleted on the server so that changed.txt reports it.
                Contact third = cr.Insert(new Uri("https://www.google.com/m8/feeds/contacts/default/full"), new Contact());
                run.Log("synclog.txt", "19001201120000");
                run.Write("contacts.vcf", Cards);

                run.Run("cont2.exe");

                List<Contact> uploaded = Ghelper.getContacts(cr).Where(c => c.Id != third.Id).ToList();
                Assert.Equal(2, uploaded.Count);
                string first = run.Read("contactsd.vcf");
                Assert.Contains("GID:" + Gid(uploaded[0]) + "\nFN:张三\nTEL;CELL:13800000000\nTEL;WORK:010-5555\nEMAIL:zhang@example.com\n", first);
                Assert.Contains("GID:" + Gid(uploaded[1]) + "\nFN:Li Si\n", first);
                Assert.True(File.Exists(run.PathOf("finishd.txt")));

                // The next sync time is after the first run's uploads, so those contacts do not
                // count as server changes on the second run.
                DateTime lastSync = SyncRun.SyncTimeAfterNow();
                cr.Delete(third);
                // Without contacts.vcf, the second run has no cards to upload.
                File.Delete(run.PathOf("contacts.vcf"));
                run.Log("synclog.txt", lastSync.ToString("yyyyMMddHHmmss"));
                // Only the full GID deletes a contact. The first 8 characters of the other GID
                // match nothing, so that contact survives.
                run.Write("change.txt", Gid(uploaded[1]) + "|" + Gid(uploaded[0]).Substring(0, 8) + "|");
                Directory.CreateDirectory(run.PathOf("photo"));
                byte[] photo = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
                // The photo saved under a contact's GID in photo/ must come back byte for byte in
                // photod/.
                File.WriteAllBytes(run.PathOf("photo/" + Gid(uploaded[0]) + ".jpg"), photo);

                run.Run("cont2.exe");

                Assert.Equal(new[] { uploaded[0].Id }, Ghelper.getContacts(cr).Where(c => c.Id != third.Id).Select(c => c.Id));
                Assert.Equal(Gid(third) + "|", run.Read("changed.txt"));
                Assert.Equal(photo, File.ReadAllBytes(run.PathOf("photod/" + Gid(uploaded[0]) + ".jpg")));
                Assert.StartsWith("BEGIN:VCARD\nGID:" + Gid(uploaded[0]), run.Read("contactsd.vcf"));
            }
        }

        [Fact]
        public void VCardsReadAndWrittenBackKeepNamesPhoneTypesAndEmails()
        {
            using (SyncRun run = new SyncRun("cont2"))
            {
                run.WriteLogin();
                ContactsRequest cr = Ghelper.getContactRequestByPath(run.PathOf("finish.txt"));
                run.Write("contacts.vcf", Cards);

                // Reading the cards uploads both of them as new contacts.
                Assert.Equal(2, Ghelper.getContactsByPath(run.PathOf("contacts.vcf"), cr).Count);
                string written = Ghelper.download(cr, Ghelper.getContacts(cr)).ToString();

                // With each GID value blanked, the written text equals the input exactly,
                // including the \r\n line ends and the order of the fields.
                Assert.Equal(Cards, Regex.Replace(written, "GID:[^\r\n]*", "GID:"));
            }
        }

        [Fact]
        public void ACardUpdatesTheLiveContactItsGidNamesAndAnyOtherIsInserted()
        {
            using (SyncRun run = new SyncRun("cont2"))
            {
                run.WriteLogin();
                ContactsRequest cr = Ghelper.getContactRequestByPath(run.PathOf("finish.txt"));
                run.Write("contacts.vcf", Cards);
                Ghelper.getContactsByPath(run.PathOf("contacts.vcf"), cr);
                List<Contact> known = Ghelper.getContacts(cr);
                // The second contact is deleted so that its GID names no live contact on the next
                // read.
                Ghelper.deleteContacts(cr, new List<Contact> { known[1] });
                // The first card's GID names a live contact, the second names a deleted one, and
                // the third names none.
                run.Write("contacts.vcf", "BEGIN:VCARD\r\nGID:" + Gid(known[0]) + "\r\nFN:Zhang San\r\nEND:VCARD\r\n"
                    + "BEGIN:VCARD\r\nGID:" + Gid(known[1]) + "\r\nFN:Li Si\r\nEND:VCARD\r\n"
                    + "BEGIN:VCARD\r\nGID:unknown\r\nFN:Wang Wu\r\nEND:VCARD\r\n");

                Ghelper.getContactsByPath(run.PathOf("contacts.vcf"), cr);

                // The live contact is updated in place: it keeps its Id, takes the new name, and
                // loses its phones because the card has no TEL lines. The other two cards are
                // inserted as new contacts with new Ids.
                List<Contact> now = Ghelper.getContacts(cr);
                Assert.Equal(new[] { "Zhang San", "Li Si", "Wang Wu" }, now.Select(c => c.Name.FullName));
                Assert.Equal(known[0].Id, now[0].Id);
                Assert.Empty(now[0].Phonenumbers);
                Assert.DoesNotContain(now, c => c.Id == known[1].Id || Gid(c) == "unknown");
            }
        }
    }
}
