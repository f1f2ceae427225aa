// Stand-in for the Google Data client library's extension elements (gd:email, gd:phoneNumber,
// gd:postalAddress), written from their callers in this project.
namespace Google.GData.Extensions
{
    using System.Collections;
    using System.Xml.Linq;

    public class ExtensionCollection<T> : CollectionBase
    {
        public T this[int index]
        {
            get { return (T)List[index]; }
        }

        public void Add(T item)
        {
            List.Add(item);
        }

        public void Remove(T item)
        {
            List.Remove(item);
        }
    }

    /// <summary>
    /// An element with a rel, a primary flag and a text value.
    /// </summary>
    public class CommonAttributesElement
    {
        public string Rel { get; set; }
        public bool Primary { get; set; }
        public string Value { get; set; }

        internal virtual void ReadFrom(XElement x)
        {
            Rel = (string)x.Attribute("rel");
            Primary = (bool?)x.Attribute("primary") ?? false;
            Value = x.Value;
        }

        internal virtual XElement ToXml(XName name)
        {
            XElement x = new XElement(name, Value);
            x.SetAttributeValue("rel", Rel);
            if (Primary)
                x.SetAttributeValue("primary", "true");
            return x;
        }
    }

    public class EMail : CommonAttributesElement
    {
        public string Address { get; set; }

        internal override void ReadFrom(XElement x)
        {
            base.ReadFrom(x);
            Address = (string)x.Attribute("address");
        }

        internal override XElement ToXml(XName name)
        {
            XElement x = base.ToXml(name);
            x.SetAttributeValue("address", Address);
            return x;
        }
    }

    public class EMailCollection : ExtensionCollection<EMail>
    {
    }

    public class PhoneNumber : CommonAttributesElement
    {
    }

    public class PostalAddress : CommonAttributesElement
    {
    }
}
