/*
 * Holds a configuration entry read from an XML element: a name attribute plus an instance table
 * and a value table built from child elements. It can also write that shape back out. ParseXml
 * fills the fields, and ToXml rebuilds an element from them, so both child tables must be present
 * before ToXml is called.
 */
using System;
using System.Xml;

namespace ValnoRel.RightPairs.Config
{
    public class ValueData : DatabaseBase
    {
        private String name;

        public String Name
        {
            get { return name; }
            set { name = value; }
        }

        public InstTable instTable;
        public ValueTable valueTable;

        public ValueData(XmlElement xe)
        {
            this.ParseXml(xe);
        }

        public override bool ParseXml(System.Xml.XmlElement xe)
        {
            base.ParseXml(xe);
            // The name attribute is required: if it is absent, the indexer returns null and
            // reading Value throws.
            name = xe.Attributes["name"].Value;
            foreach (XmlElement item in xe.SelectNodes("*"))
            {
                switch (item.Name)
                {
                    case "instTable":
                        instTable = new InstTable(item);
                        break;
                    case "valueTable":
                        valueTable = new ValueTable(item);
                        break;
                    default:
                        break;
                }
            }
            return true;
        }

        public override XmlElement ToXml(XmlDocument rootDocument)
        {
            // The new element takes the namespace of the target document's root, so that document
            // must already have a root element.
            XmlElement xe = rootDocument.CreateElement(this.tagName, rootDocument.DocumentElement.NamespaceURI);
           
            xe.AppendChild(this.instTable.ToXml(rootDocument));
            xe.AppendChild(this.valueTable.ToXml(rootDocument));
            XmlAttribute xa = rootDocument.CreateAttribute("name");
            xa.Value = this.name;
            xe.Attributes.Append(xa);
            xa = rootDocument.CreateAttribute("connectionString");
            xa.Value = this.connectionString;
            xe.Attributes.Append(xa);
            return xe;
        }

    }
}
