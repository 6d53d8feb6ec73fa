// Stand-in for the Google Data API client library (Google.GData.Client) and the Google service
// behind it, which cannot be had here. It keeps each account's data in a file of its own and does
// the service's work on it; only the members that the programs call are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Authentication;
using System.Xml.Linq;

namespace Google.GData.Client
{
    /// <summary>
    /// The part of a query that every feed shares: StartDate is updated-min (updated at or after
    /// it), EndDate is updated-max (updated before it); DateTime.MinValue means not set.
    /// </summary>
    public class FeedQuery
    {
        public Uri Uri { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        internal bool CoversUpdated(DateTime updated)
        {
            return (StartDate == DateTime.MinValue || updated >= StartDate)
                && (EndDate == DateTime.MinValue || updated < EndDate);
        }
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public class AtomContent
    {
        public string Content { get; set; }
    }

    public class SimpleElement
    {
        public string Value { get; set; }
    }

    public enum GDataBatchOperationType
    {
        insert,
        update,
        delete,
        query
    }

    public class GDataBatchEntryData
    {
        public GDataBatchEntryData(GDataBatchOperationType type) : this(null, type)
        {
        }

        public GDataBatchEntryData(string id, GDataBatchOperationType type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; set; }
        public GDataBatchOperationType Type { get; set; }
    }

    public class AtomEntry
    {
        public AtomTextConstruct Title { get; } = new AtomTextConstruct();
        public AtomContent Content { get; } = new AtomContent();
        public DateTime Updated { get; set; }
        public GDataBatchEntryData BatchData { get; set; }

        /// <summary>The service that returned this entry; null for an entry made locally.</summary>
        internal Calendar.CalendarService Service { get; set; }

        public void Update()
        {
            Service.Update((Calendar.EventEntry)this);
        }

        public void Delete()
        {
            Service.Delete(this);
        }
    }

    public class AtomEntryCollection : Collection<AtomEntry>
    {
    }

    public class AtomFeed
    {
        /// <summary>A feed to fill with entries, posted to the same batch URI as the original.</summary>
        public AtomFeed(AtomFeed originalFeed)
        {
            if (originalFeed != null)
            {
                Batch = originalFeed.Batch;
            }
        }

        public AtomEntryCollection Entries { get; } = new AtomEntryCollection();
        public string Batch { get; protected set; }
    }

    public class RequestSettings
    {
        public RequestSettings(string applicationName, string userName, string passWord)
        {
            UserName = userName;
            Password = passWord;
        }

        internal string UserName { get; }
        internal string Password { get; }
    }

    public class Feed<T>
    {
        internal Feed(IEnumerable<T> entries)
        {
            Entries = entries;
        }

        public IEnumerable<T> Entries { get; }
    }

    /// <summary>
    /// One account's data: a file named after the account in the folder that GDATA_STORE names
    /// (by default "gdata" in the user's application-data folder). Opening it with an empty
    /// account or password fails, as the service refuses such a login.
    /// </summary>
    internal class Store
    {
        private readonly string path;

        internal Store(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                throw new AuthenticationException("Invalid credentials: account and password are required.");
            }
            string folder = Environment.GetEnvironmentVariable("GDATA_STORE");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gdata");
            }
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, userName + ".xml");
            Root = File.Exists(path) ? XElement.Load(path) : new XElement("account");
        }

        internal XElement Root { get; }

        internal void Save()
        {
            Root.Save(path);
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
