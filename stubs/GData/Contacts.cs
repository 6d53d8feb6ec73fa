// Stand-in for the Google Data API contacts client (Google.Contacts, Google.GData.Contacts) and the
// Google Contacts service behind it: the account's contacts live in its Store file, beside its
// calendar events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Google.Contacts;
using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Extensions
{
    public class Name
    {
        public string FullName { get; set; }
    }

    public class PhoneNumber
    {
        public PhoneNumber(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
        public string Rel { get; set; }
        public string Label { get; set; }
    }

    public class EMail
    {
        public EMail(string address)
        {
            Address = address;
        }

        public string Address { get; set; }
    }
}

namespace Google.GData.Contacts
{
    public class ContactsQuery : FeedQuery
    {
        public ContactsQuery(string queryUri)
        {
            Uri = new Uri(queryUri);
        }

        public static string CreateContactsUri(string userName)
        {
            return "https://www.google.com/m8/feeds/contacts/" + userName + "/full";
        }

        public bool ShowDeleted { get; set; }
    }
}

namespace Google.Contacts
{
    public class Contact
    {
        public string Id { get; private set; }
        public DateTime Updated { get; private set; }
        public bool Deleted { get; private set; }
        /// <summary>Null when the contact has no photo.</summary>
        public string PhotoEtag { get; private set; }
        public Name Name { get; set; } = new Name();
        public List<PhoneNumber> Phonenumbers { get; } = new List<PhoneNumber>();
        public List<EMail> Emails { get; } = new List<EMail>();

        internal XElement ToXml()
        {
            return new XElement("contact",
                new XAttribute("id", Id ?? string.Empty),
                new XAttribute("updated", Updated),
                new XAttribute("deleted", Deleted),
                new XElement("name", Name.FullName ?? string.Empty),
                Phonenumbers.Select(p => new XElement("phone", p.Value,
                    p.Rel == null ? null : new XAttribute("rel", p.Rel), p.Label == null ? null : new XAttribute("label", p.Label))),
                Emails.Select(e => new XElement("email", e.Address)));
        }

        internal static Contact FromXml(XElement x)
        {
            Contact contact = new Contact();
            contact.Id = (string)x.Attribute("id");
            contact.Updated = (DateTime)x.Attribute("updated");
            contact.Deleted = (bool)x.Attribute("deleted");
            // The photo ETag here comes from the contact's update time, so it changes with any
            // edit of the contact, while the service's ETag follows the photo itself.
            contact.PhotoEtag = x.Element("photo") == null ? null : contact.Updated.Ticks.ToString();
            contact.Name.FullName = (string)x.Element("name");
            foreach (XElement p in x.Elements("phone"))
            {
                contact.Phonenumbers.Add(new PhoneNumber(p.Value) { Rel = (string)p.Attribute("rel"), Label = (string)p.Attribute("label") });
            }
            foreach (XElement e in x.Elements("email"))
            {
                contact.Emails.Add(new EMail(e.Value));
            }
            return contact;
        }
    }

    public class ContactsRequest
    {
        private readonly RequestSettings settings;

        public ContactsRequest(RequestSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>Deleted contacts come back only when the query asks for them.</summary>
        public Feed<Contact> GetContacts(Google.GData.Contacts.ContactsQuery query)
        {
            List<Contact> found = new List<Contact>();
            foreach (XElement x in Open().Root.Elements("contact"))
            {
                Contact contact = Contact.FromXml(x);
                if ((query.ShowDeleted || !contact.Deleted) && query.CoversUpdated(contact.Updated))
                {
                    found.Add(contact);
                }
            }
            return new Feed<Contact>(found);
        }

        /// <summary>Stores a copy under a new id that ends the contact's Id after a '/'.</summary>
        public Contact Insert(Uri feedUri, Contact entry)
        {
            Store store = Open();
            XElement stored = entry.ToXml();
            // feedUri is ignored here and the id is built from the account name, while the library
            // posts the contact to the feed that the URI names.
            stored.SetAttributeValue("id", "http://www.google.com/m8/feeds/contacts/" + settings.UserName + "/base/" + Store.NewId());
            store.Root.Add(stored);
            return Save(store, stored);
        }

        /// <summary>Stores the contact's new name, phone numbers and e-mails; the photo stays.</summary>
        public Contact Update(Contact entry)
        {
            // No ETag is compared here, so an update made from an older copy still overwrites the
            // stored contact, while the service rejects an update whose ETag no longer matches.
            Store store = Open();
            XElement stored = Find(store, entry);
            XElement changed = entry.ToXml();
            changed.Add(stored.Element("photo"));
            stored.ReplaceWith(changed);
            return Save(store, changed);
        }

        public void Delete(Contact entry)
        {
            Store store = Open();
            XElement stored = Find(store, entry);
            stored.SetAttributeValue("deleted", true);
            Save(store, stored);
        }

        public void SetPhoto(Contact entry, Stream photo)
        {
            Store store = Open();
            XElement stored = Find(store, entry);
            MemoryStream bytes = new MemoryStream();
            photo.CopyTo(bytes);
            stored.SetElementValue("photo", Convert.ToBase64String(bytes.ToArray()));
            Save(store, stored);
        }

        public Stream GetPhoto(Contact entry)
        {
            XElement photo = Find(Open(), entry).Element("photo");
            if (photo == null)
            {
                throw new ArgumentException("Contact " + entry.Id + " has no photo.");
            }
            return new MemoryStream(Convert.FromBase64String(photo.Value));
        }

        private Store Open()
        {
            return new Store(settings.UserName, settings.Password);
        }

        private static XElement Find(Store store, Contact entry)
        {
            XElement stored = store.Root.Elements("contact").FirstOrDefault(x => (string)x.Attribute("id") == entry.Id);
            if (stored == null)
            {
                throw new ArgumentException("No contact " + entry.Id + " on the server.");
            }
            return stored;
        }

        /// <summary>Every change sets Updated to now.</summary>
        private static Contact Save(Store store, XElement stored)
        {
            stored.SetAttributeValue("updated", DateTime.Now);
            store.Save();
            return Contact.FromXml(stored);
        }
    }
}
