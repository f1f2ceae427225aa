// Stand-in for the Google Data client library's contacts API and Google's contacts server,
// written from its callers in this project. Feeds live under GDATA_FEEDS, as Client.cs says.
namespace Google.GData.Contacts
{
    using System;
    using System.Xml.Linq;
    using Google.GData.Client;
    using Google.GData.Extensions;

    public static class ContactsRelationships
    {
        public const string IsHome = "http://schemas.google.com/g/2005#home";
        public const string IsHomeFax = "http://schemas.google.com/g/2005#home_fax";
        public const string IsMobile = "http://schemas.google.com/g/2005#mobile";
        public const string IsCar = "http://schemas.google.com/g/2005#car";
        public const string IsOther = "http://schemas.google.com/g/2005#other";
        public const string IsPager = "http://schemas.google.com/g/2005#pager";
        public const string IsWork = "http://schemas.google.com/g/2005#work";
        public const string IsWorkFax = "http://schemas.google.com/g/2005#work_fax";
        public const string IsFax = "http://schemas.google.com/g/2005#fax";
        public const string IsSatellite = "http://schemas.google.com/g/2005#satellite";
    }

    public class ContactsService : Service
    {
        /// <summary>
        /// The application name is ignored in this stub, whereas the library's ContactsService
        /// keeps it for its requests.
        /// </summary>
        public ContactsService(string applicationName)
        {
        }

        public ContactsFeed Query(ContactsQuery query)
        {
            return Query(query, new ContactsFeed(null, this));
        }

        public GroupsFeed Query(GroupsQuery query)
        {
            return Query(query, new GroupsFeed(null, this));
        }

        protected override AtomFeed CreateFeed(Uri uri)
        {
            return new ContactsFeed(uri, this);
        }
    }

    public class ContactsQuery : FeedQuery
    {
        public ContactsQuery(string uri) : base(uri)
        {
        }

        /// <summary>
        /// The contacts feed of the given account, or of the signed-in one ("default").
        /// </summary>
        public static string CreateContactsUri(string user)
        {
            return "https://www.google.com/m8/feeds/contacts/" + (string.IsNullOrEmpty(user) ? "default" : user) + "/full";
        }
    }

    public class GroupsQuery : FeedQuery
    {
        public GroupsQuery(string uri) : base(uri)
        {
        }

        public static string CreateGroupsUri(string user)
        {
            return "https://www.google.com/m8/feeds/groups/" + (string.IsNullOrEmpty(user) ? "default" : user) + "/full";
        }
    }

    public class ContactsFeed : AtomFeed
    {
        public ContactsFeed(Uri uri, Service service) : base(uri, service)
        {
        }

        internal override AtomEntry CreateEntry()
        {
            return new ContactEntry();
        }
    }

    public class GroupsFeed : AtomFeed
    {
        public GroupsFeed(Uri uri, Service service) : base(uri, service)
        {
        }

        internal override AtomEntry CreateEntry()
        {
            return new GroupEntry();
        }
    }

    public class BaseContactEntry : AtomEntry
    {
    }

    public class GroupEntry : BaseContactEntry
    {
    }

    public class GroupMembership
    {
        /// <summary>
        /// The Id URI of the group.
        /// </summary>
        public string HRef { get; set; }
    }

    public class ContactEntry : BaseContactEntry
    {
        public EMailCollection Emails { get; } = new EMailCollection();
        public ExtensionCollection<PhoneNumber> PhoneNumbers { get; } = new ExtensionCollection<PhoneNumber>();
        public ExtensionCollection<PostalAddress> PostalAddresses { get; } = new ExtensionCollection<PostalAddress>();
        public ExtensionCollection<GroupMembership> GroupMembership { get; } = new ExtensionCollection<GroupMembership>();

        /// <summary>
        /// Reads only the id, title, e-mails, phone numbers, postal addresses and group
        /// memberships. The library's ContactEntry also parses names, organizations and its other
        /// elements, and WriteTo below writes back only these same elements.
        /// </summary>
        internal override void ReadFrom(XElement x)
        {
            base.ReadFrom(x);
            Read(x, Xml.GData + "email", Emails);
            Read(x, Xml.GData + "phoneNumber", PhoneNumbers);
            Read(x, Xml.GData + "postalAddress", PostalAddresses);
            foreach (XElement m in x.Elements(Xml.Contact + "groupMembershipInfo"))
                GroupMembership.Add(new GroupMembership { HRef = (string)m.Attribute("href") });
        }

        internal override void WriteTo(XElement x)
        {
            base.WriteTo(x);
            Write(x, Xml.GData + "email", Emails);
            Write(x, Xml.GData + "phoneNumber", PhoneNumbers);
            Write(x, Xml.GData + "postalAddress", PostalAddresses);
            foreach (GroupMembership m in GroupMembership)
                x.Add(new XElement(Xml.Contact + "groupMembershipInfo", new XAttribute("href", m.HRef)));
        }

        private static void Read<T>(XElement x, XName name, ExtensionCollection<T> items) where T : CommonAttributesElement, new()
        {
            foreach (XElement e in x.Elements(name))
            {
                T item = new T();
                item.ReadFrom(e);
                items.Add(item);
            }
        }

        private static void Write<T>(XElement x, XName name, ExtensionCollection<T> items) where T : CommonAttributesElement
        {
            foreach (T item in items)
                x.Add(item.ToXml(name));
        }
    }
}
