// Stand-in for the Google Data client library's mail-migration API and Google's migration
// server, written from its callers in this project. Feeds live under GDATA_FEEDS, as Client.cs
// says.
namespace Google.GData.Extensions.Apps
{
    public class Rfc822MsgElement
    {
        public string Value { get; set; }
    }

    public class LabelElement
    {
        public string LabelName { get; set; }
    }
}

namespace Google.GData.Apps.Migration
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using Google.GData.Client;
    using Google.GData.Extensions.Apps;

    public class MailItemService : Service
    {
        public MailItemService(string domain, string applicationName)
        {
        }

        /// <summary>
        /// Inserts the entries into the user's migration feed of the domain.
        /// </summary>
        public MailItemFeed Batch(string domain, string userName, MailItemEntry[] entries)
        {
            Uri batchUri = new Uri("https://apps-apis.google.com/a/feeds/migration/2.0/" + domain + "/" + userName + "/mail/batch");
            MailItemFeed feed = new MailItemFeed(batchUri, this);
            feed.Entries.AddRange(entries);
            return (MailItemFeed)Batch(feed, batchUri);
        }

        protected override AtomFeed CreateFeed(Uri uri)
        {
            return new MailItemFeed(uri, this);
        }
    }

    public class MailItemFeed : AtomFeed
    {
        public MailItemFeed(Uri uri, Service service) : base(uri, service)
        {
        }

        internal override AtomEntry CreateEntry()
        {
            return new MailItemEntry();
        }
    }

    public class MailItemPropertyElement
    {
    }

    public class MailItemEntry : AtomEntry
    {
        public Rfc822MsgElement Rfc822Msg { get; } = new Rfc822MsgElement();
        public List<LabelElement> Labels { get; } = new List<LabelElement>();

        internal override void ReadFrom(XElement x)
        {
            base.ReadFrom(x);
            Rfc822Msg.Value = (string)x.Element(Xml.Apps + "rfc822Msg");
            foreach (XElement label in x.Elements(Xml.Apps + "label"))
                Labels.Add(new LabelElement { LabelName = (string)label.Attribute("labelName") });
        }

        internal override void WriteTo(XElement x)
        {
            base.WriteTo(x);
            x.Add(new XElement(Xml.Apps + "rfc822Msg", Rfc822Msg.Value));
            foreach (LabelElement label in Labels)
                x.Add(new XElement(Xml.Apps + "label", new XAttribute("labelName", label.LabelName)));
        }
    }
}
