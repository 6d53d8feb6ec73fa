// Stand-in for the Google Data API calendar client (Google.GData.Calendar, Google.GData.Extensions)
// and the Google Calendar service behind it: the account's events live in its Store file, so a
// later run, or another program, sees what an earlier one uploaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Extensions
{
    public class When
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool AllDay { get; set; }
    }

    public class Reminder
    {
        public enum ReminderMethod
        {
            alert,
            email,
            sms
        }

        public int Minutes { get; set; }
        public ReminderMethod Method { get; set; }
    }

    public class Recurrence : SimpleElement
    {
    }
}

namespace Google.GData.Calendar
{
    /// <summary>
    /// StartTime is start-min (the event ends after it), EndTime is start-max (the event starts
    /// before it); ExtraParameters with showdeleted=true also returns canceled events.
    /// </summary>
    public class EventQuery : FeedQuery
    {
        public EventQuery()
        {
        }

        public EventQuery(string queryUri)
        {
            Uri = new Uri(queryUri);
        }

        public string ExtraParameters { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class EventFeed : AtomFeed
    {
        internal EventFeed(IEnumerable<EventEntry> entries) : base(null)
        {
            Batch = CalendarService.FeedUri + "/batch";
            foreach (EventEntry entry in entries)
            {
                Entries.Add(entry);
            }
        }
    }

    public class EventEntry : AtomEntry
    {
        public string EventId { get; private set; }
        public SimpleElement Status { get; private set; } = new SimpleElement();
        public Recurrence Recurrence { get; set; }
        public List<When> Times { get; } = new List<When>();
        public List<Reminder> Reminders { get; } = new List<Reminder>();

        /// <summary>Setting it adds the reminder to Reminders; reading gives the last one.</summary>
        public Reminder Reminder
        {
            get { return Reminders.LastOrDefault(); }
            set { Reminders.Add(value); }
        }

        /// <summary>
        /// Recurrence is not written, so an event that is inserted or updated here comes back
        /// without it, while the service keeps an event's recurrence.
        /// </summary>
        internal XElement ToXml()
        {
            return new XElement("event",
                new XAttribute("id", EventId ?? string.Empty),
                new XAttribute("status", Status.Value ?? string.Empty),
                new XAttribute("updated", Updated),
                new XElement("title", Title.Text ?? string.Empty),
                new XElement("content", Content.Content ?? string.Empty),
                Times.Select(w => new XElement("when",
                    new XAttribute("start", w.StartTime), new XAttribute("end", w.EndTime), new XAttribute("allDay", w.AllDay))),
                Reminders.Select(r => new XElement("reminder",
                    new XAttribute("minutes", r.Minutes), new XAttribute("method", r.Method))));
        }

        internal static EventEntry FromXml(XElement x, CalendarService service)
        {
            EventEntry entry = new EventEntry();
            entry.Service = service;
            entry.EventId = (string)x.Attribute("id");
            entry.Status.Value = (string)x.Attribute("status");
            entry.Updated = (DateTime)x.Attribute("updated");
            entry.Title.Text = (string)x.Element("title");
            entry.Content.Content = (string)x.Element("content");
            foreach (XElement w in x.Elements("when"))
            {
                entry.Times.Add(new When
                {
                    StartTime = (DateTime)w.Attribute("start"),
                    EndTime = (DateTime)w.Attribute("end"),
                    AllDay = (bool)w.Attribute("allDay")
                });
            }
            foreach (XElement r in x.Elements("reminder"))
            {
                entry.Reminders.Add(new Reminder
                {
                    Minutes = (int)r.Attribute("minutes"),
                    Method = (Reminder.ReminderMethod)Enum.Parse(typeof(Reminder.ReminderMethod), (string)r.Attribute("method"))
                });
            }
            return entry;
        }
    }

    public class CalendarService
    {
        internal const string FeedUri = "https://www.google.com/calendar/feeds/default/private/full";
        private const string Confirmed = "http://schemas.google.com/g/2005#event.confirmed";
        private const string Canceled = "http://schemas.google.com/g/2005#event.canceled";

        private string userName;
        private string password;

        /// <summary>
        /// The application name is ignored here, while the library sends it to the service to name
        /// the client.
        /// </summary>
        public CalendarService(string applicationName)
        {
        }

        /// <summary>
        /// The credentials are not checked here: the store opens for any non-empty account and
        /// password, while the service refuses a wrong password.
        /// </summary>
        public void setUserCredentials(string username, string password)
        {
            this.userName = username;
            this.password = password;
        }

        public EventFeed Query(EventQuery query)
        {
            bool showDeleted = (query.ExtraParameters ?? string.Empty).Contains("showdeleted=true");
            List<EventEntry> found = new List<EventEntry>();
            foreach (XElement x in new Store(userName, password).Root.Elements("event"))
            {
                EventEntry entry = EventEntry.FromXml(x, this);
                if ((showDeleted || entry.Status.Value != Canceled)
                    && query.CoversUpdated(entry.Updated)
                    && (query.StartTime == DateTime.MinValue || entry.Times.Any(w => w.EndTime > query.StartTime))
                    && (query.EndTime == DateTime.MinValue || entry.Times.Any(w => w.StartTime < query.EndTime)))
                {
                    found.Add(entry);
                }
            }
            return new EventFeed(found);
        }

        /// <summary>
        /// feedUri is ignored here and the event goes into the account's single store, while the
        /// library posts it to the calendar that the URI names.
        /// </summary>
        public TEntry Insert<TEntry>(Uri feedUri, TEntry entry) where TEntry : AtomEntry
        {
            return (TEntry)(AtomEntry)Apply((EventEntry)(AtomEntry)entry, GDataBatchOperationType.insert);
        }

        public void Delete(AtomEntry entry)
        {
            Apply((EventEntry)entry, GDataBatchOperationType.delete);
        }

        internal void Update(EventEntry entry)
        {
            Apply(entry, GDataBatchOperationType.update);
        }

        /// <summary>Performs each entry's batch operation in order.</summary>
        public AtomFeed Batch(AtomFeed feed, Uri batchUri)
        {
            List<EventEntry> results = new List<EventEntry>();
            foreach (AtomEntry entry in feed.Entries)
            {
                // A failing entry throws and stops the batch here, and the entries before it stay
                // saved, while the service runs every entry and reports each one's status in its
                // BatchData.
                results.Add(Apply((EventEntry)entry, entry.BatchData.Type));
            }
            return new EventFeed(results);
        }

        /// <summary>
        /// Insert stores a copy under a new id, confirmed; update replaces the stored title,
        /// content, times and reminders; delete marks the event canceled and keeps it. Each sets
        /// Updated to now and returns the event as stored.
        /// </summary>
        private EventEntry Apply(EventEntry entry, GDataBatchOperationType operation)
        {
            Store store = new Store(userName, password);
            XElement stored = store.Root.Elements("event").FirstOrDefault(x => (string)x.Attribute("id") == entry.EventId);
            if (operation == GDataBatchOperationType.insert)
            {
                stored = entry.ToXml();
                stored.SetAttributeValue("id", Store.NewId());
                stored.SetAttributeValue("status", Confirmed);
                store.Root.Add(stored);
            }
            else if (stored == null)
            {
                throw new ArgumentException("No event " + entry.EventId + " on the server.");
            }
            else if (operation == GDataBatchOperationType.update)
            {
                XElement changed = entry.ToXml();
                changed.SetAttributeValue("status", (string)stored.Attribute("status"));
                stored.ReplaceWith(changed);
                stored = changed;
            }
            else if (operation == GDataBatchOperationType.delete)
            {
                stored.SetAttributeValue("status", Canceled);
            }
            if (operation != GDataBatchOperationType.query)
            {
                stored.SetAttributeValue("updated", DateTime.Now);
                store.Save();
            }
            return EventEntry.FromXml(stored, this);
        }
    }
}
