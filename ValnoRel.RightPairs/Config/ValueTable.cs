/*
 * Describes a table by three column definitions (code, date and value), parsed from child elements
 * and written back out. The constructor hands the element to the base type and then to ParseXml,
 * which fills whichever fields have matching children. ToXml then needs all three fields to be
 * set.
 */
using System;
using System.Xml;

namespace ValnoRel.RightPairs.Config {
    public class ValueTable : TableBase {
        public Field codeField;
        public Field dateField;
        public Field valueField;
        public ValueTable(XmlElement xe)
            : base(xe) {
            ParseXml(xe);
        }

        public override string GetSelectString() {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Shows the table by its name alone, so two tables with the same name print the same.
        /// </summary>
        public override String ToString() { 
            return name; 
        }

        public override bool ParseXml(System.Xml.XmlElement xe) {
            base.ParseXml(xe);
           
            // Only element children are read, so comments and text are passed over. Unknown tags
            // are ignored, a repeated tag replaces the earlier one, and a missing tag leaves its
            // field null.
            foreach (XmlElement item in xe.SelectNodes("*")) {
                
                switch (item.Name) {
                    case "codeField":
                        codeField = new Field(item);
                        break;
                    case "dateField":
                        dateField = new Field(item);
                        break;
                    case "valueField":
                        valueField = new Field(item);
                        break;
                    default:
                        break;
                }
            }

            return true;
        }

        public override XmlElement ToXml(XmlDocument rootDocument) {
            // Children are always written in the order code, date, value, whatever order they were
            // read in. A field left null by ParseXml makes this throw.
            XmlElement xe = rootDocument.CreateElement(this.tagName, rootDocument.DocumentElement.NamespaceURI);
            xe.AppendChild(this.codeField.ToXml(rootDocument));
            xe.AppendChild(this.dateField.ToXml(rootDocument));      
            xe.AppendChild(this.valueField.ToXml(rootDocument));
           
            XmlAttribute xa = rootDocument.CreateAttribute("name");
            xa.Value = this.name;
            xe.Attributes.Append(xa);
            return xe;        
        }   
    }
}
