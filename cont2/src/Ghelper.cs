using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;

namespace cont2
{
    /// <summary>
    /// The contact work that Form1 runs against the Google account: reading the login, querying,
    /// uploading the phone's vCard file and photos, and writing the account's contacts back.
    /// </summary>
    public static class Ghelper
    {
        private static readonly Uri feedUri = new Uri(ContactsQuery.CreateContactsUri("default"));
        private const string relBase = "http://schemas.google.com/g/2005#";
        /// <summary>vCard phone types and the Google phone kinds they stand for.</summary>
        private static readonly Dictionary<string, string> phoneRels = new Dictionary<string, string>
        {
            { "CELL", relBase + "mobile" },
            { "HOME", relBase + "home" },
            { "WORK", relBase + "work" }
        };

        /// <summary>
        /// Reads the login file as the calendar programs do: GB2312, the text after the first ':'
        /// of a line holding "GMAIL" is the account, of one holding "MM" the password. A missing
        /// file gives empty credentials, which fail at the first call to the service.
        /// </summary>
        public static ContactsRequest getContactRequestByPath(string loginPath)
        {
            string account = string.Empty;
            string password = string.Empty;
            if (File.Exists(loginPath))
            {
                foreach (string line in File.ReadAllLines(loginPath, Encoding.GetEncoding("gb2312")))
                {
                    if (line.IndexOf("GMAIL") != -1)
                    {
                        account = line.Substring(line.IndexOf(":") + 1);
                    }
                    if (line.IndexOf("MM") != -1)
                    {
                        password = line.Substring(line.IndexOf(":") + 1);
                    }
                }
            }
            return new ContactsRequest(new RequestSettings("cont2", account, password));
        }

        /// <summary>The contacts updated at or after dt, deleted ones too when showDeleted.</summary>
        public static List<Contact> getContacts(bool showDeleted, ContactsRequest cr, DateTime dt)
        {
            return query(cr, showDeleted, dt, DateTime.MinValue);
        }

        /// <summary>The contacts last updated before dt: the ones known at the last sync.</summary>
        public static List<Contact> getContacts(ContactsRequest cr, bool showDeleted, DateTime dt)
        {
            return query(cr, showDeleted, DateTime.MinValue, dt);
        }

        /// <summary>DateTime.MinValue leaves a bound unset.</summary>
        private static List<Contact> query(ContactsRequest cr, bool showDeleted, DateTime updatedMin, DateTime updatedMax)
        {
            ContactsQuery query = new ContactsQuery(feedUri.AbsoluteUri);
            query.ShowDeleted = showDeleted;
            query.StartDate = updatedMin;
            query.EndDate = updatedMax;
            return cr.GetContacts(query).Entries.ToList();
        }

        /// <summary>All contacts that are not deleted.</summary>
        public static List<Contact> getContacts(ContactsRequest cr)
        {
            return getContacts(false, cr, DateTime.MinValue);
        }

        public static void createFile(string folder, string path)
        {
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            if (!File.Exists(path))
            {
                File.Create(path).Close();
            }
        }

        public static void deleteContacts(ContactsRequest cr, List<Contact> list)
        {
            foreach (Contact contact in list)
            {
                cr.Delete(contact);
            }
        }

        /// <summary>
        /// Reads the phone's vCard file; each card holds GID: (empty for a new contact), FN:, TEL
        /// lines with their type and EMAIL: lines. A card whose GID names a live contact updates
        /// it, any other is inserted. Returns the cards read; a missing file gives none.
        /// </summary>
        public static List<Contact> getContactsByPath(string path, ContactsRequest cr)
        {
            List<Contact> cards = new List<Contact>();
            if (!File.Exists(path))
            {
                return cards;
            }
            List<Contact> live = getContacts(cr);
            Contact card = null;
            string gid = string.Empty;
            foreach (string line in File.ReadAllLines(path))
            {
                string value = line.Substring(line.IndexOf(":") + 1);
                if (line.StartsWith("BEGIN:VCARD"))
                {
                    card = new Contact();
                    gid = string.Empty;
                }
                else if (line.StartsWith("GID:"))
                {
                    gid = value.Trim();
                }
                else if (line.StartsWith("FN:"))
                {
                    card.Name.FullName = value;
                }
                else if (line.StartsWith("TEL"))
                {
                    string[] keys = line.Substring(0, line.IndexOf(":")).Split(';');
                    string type = keys.Length > 1 ? keys[1].Replace("TYPE=", "") : null;
                    PhoneNumber phone = new PhoneNumber(value);
                    if (type != null && phoneRels.ContainsKey(type))
                    {
                        phone.Rel = phoneRels[type];
                    }
                    else
                    {
                        phone.Label = type;
                    }
                    card.Phonenumbers.Add(phone);
                }
                else if (line.StartsWith("EMAIL"))
                {
                    card.Emails.Add(new EMail(value));
                }
                else if (line.StartsWith("END:VCARD"))
                {
                    Contact known = gid == string.Empty ? null : live.FirstOrDefault(c => gidOf(c) == gid);
                    if (known != null)
                    {
                        known.Name = card.Name;
                        known.Phonenumbers.Clear();
                        known.Phonenumbers.AddRange(card.Phonenumbers);
                        known.Emails.Clear();
                        known.Emails.AddRange(card.Emails);
                        cr.Update(known);
                    }
                    else
                    {
                        cr.Insert(feedUri, card);
                    }
                    cards.Add(card);
                }
            }
            return cards;
        }

        /// <summary>Each folder/photo/GID.jpg becomes the photo of the contact with that GID.</summary>
        public static void updatePhoto(ContactsRequest cr, string folder)
        {
            foreach (Contact contact in getContacts(cr))
            {
                string photo = folder + "photo/" + gidOf(contact) + ".jpg";
                if (File.Exists(photo))
                {
                    using (Stream stream = File.OpenRead(photo))
                    {
                        cr.SetPhoto(contact, stream);
                    }
                }
            }
        }

        /// <summary>The given contacts as vCard text, in the layout getContactsByPath reads.</summary>
        public static StringBuilder download(ContactsRequest cr, List<Contact> contacts)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Contact contact in contacts)
            {
                sb.Append("BEGIN:VCARD\r\n");
                sb.Append("GID:" + gidOf(contact) + "\r\n");
                sb.Append("FN:" + contact.Name.FullName + "\r\n");
                foreach (PhoneNumber phone in contact.Phonenumbers)
                {
                    string type = phoneRels.FirstOrDefault(r => r.Value == phone.Rel).Key ?? phone.Label;
                    sb.Append("TEL" + (string.IsNullOrEmpty(type) ? "" : ";" + type) + ":" + phone.Value + "\r\n");
                }
                foreach (EMail email in contact.Emails)
                {
                    sb.Append("EMAIL:" + email.Address + "\r\n");
                }
                sb.Append("END:VCARD\r\n");
            }
            return sb;
        }

        /// <summary>Saves the photo of each contact updated at or after dt as folder/photod/GID.jpg.</summary>
        public static void downPhoto(ContactsRequest cr, string folder, DateTime dt)
        {
            foreach (Contact contact in getContacts(false, cr, dt))
            {
                if (contact.PhotoEtag != null)
                {
                    Directory.CreateDirectory(folder + "photod");
                    using (Stream photo = cr.GetPhoto(contact))
                    using (Stream file = File.Create(folder + "photod/" + gidOf(contact) + ".jpg"))
                    {
                        photo.CopyTo(file);
                    }
                }
            }
        }

        /// <summary>The id's last segment after '/', the GID that the phone's files carry.</summary>
        private static string gidOf(Contact contact)
        {
            return contact.Id.Substring(contact.Id.LastIndexOf('/') + 1);
        }
    }
}
