// Stand-in for the Google Data client library and Google's servers, written from its callers in
// this project. A feed at https://HOST/PATH is the Atom file $GDATA_FEEDS/HOST/PATH.xml; nothing
// goes over the network.
namespace Google.GData.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Xml;
    using System.Xml.Linq;

    internal static class Xml
    {
        public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace GData = "http://schemas.google.com/g/2005";
        public static readonly XNamespace Contact = "http://schemas.google.com/contact/2008";
        public static readonly XNamespace Apps = "http://schemas.google.com/apps/2006";
    }

    /// <summary>
    /// The server's side: one Atom file per feed under the folder that GDATA_FEEDS names.
    /// </summary>
    internal static class FeedFile
    {
        private static string PathOf(string feedUri)
        {
            string root = Environment.GetEnvironmentVariable("GDATA_FEEDS")
                ?? throw new InvalidOperationException("GDATA_FEEDS names no folder of feeds");
            Uri uri = new Uri(feedUri);
            return Path.Combine(root, uri.Host, uri.AbsolutePath.Trim('/') + ".xml");
        }

        public static XElement Load(string feedUri)
        {
            string path = PathOf(feedUri);
            if (File.Exists(path))
                return XElement.Load(path);
            return new XElement(Xml.Atom + "feed",
                new XAttribute(XNamespace.Xmlns + "gd", Xml.GData),
                new XAttribute(XNamespace.Xmlns + "gContact", Xml.Contact),
                new XAttribute(XNamespace.Xmlns + "apps", Xml.Apps));
        }

        public static void Save(string feedUri, XElement feed)
        {
            string path = PathOf(feedUri);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Entitized, a message's CR LF line ends survive the file.
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                feed.Save(writer);
        }
    }

    public interface IGDataRequestFactory
    {
    }

    /// <summary>
    /// Carries the account's values with each request; no sign-in service checks them here.
    /// </summary>
    public class GDataRequestFactory : IGDataRequestFactory
    {
        internal string UserName;
        internal string Password;
    }

    public class Service
    {
        public Service()
        {
            RequestFactory = new GDataRequestFactory();
        }

        public IGDataRequestFactory RequestFactory { get; set; }

        public void setUserCredentials(string username, string password)
        {
            GDataRequestFactory factory = (GDataRequestFactory)RequestFactory;
            factory.UserName = username;
            factory.Password = password;
        }

        /// <summary>
        /// The feed type that this service's batches answer with.
        /// </summary>
        protected virtual AtomFeed CreateFeed(Uri uri)
        {
            return new AtomFeed(uri, this);
        }

        /// <summary>
        /// Fills the feed with one page of the stored entries, from the query's start index.
        /// </summary>
        protected TFeed Query<TFeed>(FeedQuery query, TFeed feed) where TFeed : AtomFeed
        {
            XElement[] entries = FeedFile.Load(query.FeedUri).Elements(Xml.Atom + "entry").ToArray();
            foreach (XElement x in entries.Skip(query.StartIndex - 1).Take(query.NumberToRetrieve))
            {
                AtomEntry entry = feed.CreateEntry();
                entry.ReadFrom(x);
                feed.Entries.Add(entry);
            }
            feed.Batch = query.FeedUri + "/batch";
            int next = query.StartIndex + query.NumberToRetrieve;
            if (next <= entries.Length)
                feed.NextChunk = query.FeedUri + "?start-index=" + next + "&max-results=" + query.NumberToRetrieve;
            return feed;
        }

        /// <summary>
        /// An update replaces the stored entry with the same id (200, or 404 when none has it);
        /// without a type each entry is inserted at the end (201). The file is written back.
        /// </summary>
        public AtomFeed Batch(AtomFeed feed, Uri batchUri)
        {
            string batch = batchUri.GetLeftPart(UriPartial.Path);
            string feedUri = batch.Substring(0, batch.LastIndexOf("/batch"));
            XElement stored = FeedFile.Load(feedUri);
            AtomFeed result = CreateFeed(batchUri);
            bool update = feed.BatchData != null && feed.BatchData.Type == GDataBatchOperationType.update;

            foreach (AtomEntry entry in feed.Entries)
            {
                XElement x = entry.ToXml();
                AtomEntry answer = result.CreateEntry();
                answer.ReadFrom(x);
                if (!update)
                {
                    stored.Add(x);
                    answer.BatchData = new GDataBatchEntryData(201, "Created");
                }
                else
                {
                    XElement old = stored.Elements(Xml.Atom + "entry")
                        .FirstOrDefault(e => (string)e.Element(Xml.Atom + "id") == entry.Id.Uri.Content);
                    if (old == null)
                    {
                        answer.BatchData = new GDataBatchEntryData(404, "Entry not found: " + entry.Id.Uri.Content);
                    }
                    else
                    {
                        old.ReplaceWith(x);
                        answer.BatchData = new GDataBatchEntryData(200, "Success");
                    }
                }
                result.Entries.Add(answer);
            }
            FeedFile.Save(feedUri, stored);
            return result;
        }
    }

    /// <summary>
    /// A feed URI with start-index and max-results taken from its query; 25 entries by default.
    /// </summary>
    public class FeedQuery
    {
        internal string FeedUri;
        internal int StartIndex;

        public FeedQuery(string uri)
        {
            Uri u = new Uri(uri);
            var query = HttpUtility.ParseQueryString(u.Query);
            FeedUri = u.GetLeftPart(UriPartial.Path);
            StartIndex = int.Parse(query["start-index"] ?? "1");
            NumberToRetrieve = int.Parse(query["max-results"] ?? "25");
        }

        public int NumberToRetrieve { get; set; }
    }

    public class AtomFeed
    {
        public AtomFeed(Uri uri, Service service)
        {
        }

        /// <summary>
        /// A template: the new feed keeps the original's batch link and none of its entries.
        /// </summary>
        public AtomFeed(AtomFeed original)
        {
            Batch = original.Batch;
        }

        public List<AtomEntry> Entries { get; } = new List<AtomEntry>();
        public GDataBatchFeedData BatchData { get; set; }
        public string Batch { get; set; }
        public string NextChunk { get; set; }

        internal virtual AtomEntry CreateEntry()
        {
            return new AtomEntry();
        }
    }

    public class AtomEntry
    {
        public AtomId Id { get; } = new AtomId();
        public AtomTextConstruct Title { get; } = new AtomTextConstruct();
        public GDataBatchEntryData BatchData { get; set; }
        public bool Dirty { get; set; }

        internal virtual void ReadFrom(XElement x)
        {
            Id.Uri.Content = (string)x.Element(Xml.Atom + "id");
            Title.Text = (string)x.Element(Xml.Atom + "title");
        }

        internal virtual void WriteTo(XElement x)
        {
            if (Id.Uri.Content != null)
                x.Add(new XElement(Xml.Atom + "id", Id.Uri.Content));
            if (Title.Text != null)
                x.Add(new XElement(Xml.Atom + "title", Title.Text));
        }

        internal XElement ToXml()
        {
            XElement x = new XElement(Xml.Atom + "entry");
            WriteTo(x);
            return x;
        }
    }

    public class AtomId
    {
        public AtomUri Uri { get; } = new AtomUri();
    }

    public class AtomUri
    {
        public string Content { get; set; }
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public enum GDataBatchOperationType
    {
        insert,
        update
    }

    public class GDataBatchFeedData
    {
        public GDataBatchOperationType Type { get; set; }
    }

    public class GDataBatchEntryData
    {
        internal GDataBatchEntryData(int code, string reason)
        {
            Status = new GDataBatchStatus { Code = code, Reason = reason };
        }

        public GDataBatchStatus Status { get; private set; }
    }

    public class GDataBatchStatus
    {
        public int Code { get; set; }
        public string Reason { get; set; }
    }
}
