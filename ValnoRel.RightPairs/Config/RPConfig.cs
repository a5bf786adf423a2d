/*
 * Loads and saves the program's settings as an XML tree. RPConfig walks the root element's
 * children and hands the RPDB, Databases and Preference sections to matching classes; each class
 * parses its own element in its constructor and can rebuild an equivalent element with ToXml. Most
 * elements that ToXml creates take the namespace of the target document's current root, so that
 * document must already have a root element. Several classes record the tag name they were parsed
 * from and reuse it when writing. Parse errors are not caught here: missing attributes, bad
 * numbers and unknown enum names surface as exceptions, and every ParseXml shown returns true.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;

namespace ValnoRel.RightPairs.Config
{
    /// <summary>
    /// RightPairs의 환경 설정을 관리하는 클래스
    /// </summary>
    public class RPConfig
    {
        #region variables
        /// <summary>
        /// Kept so that ToXml() without arguments writes back into the document this configuration
        /// was loaded from or built as.
        /// </summary>
        private XmlDocument doc;
        private RPDB rpdb;
        private ValueDataCollection valueDatas;
        /// <summary>
        /// Public field with no property; ParseXml sets it only when a Preference section is
        /// present, and it stays null otherwise.
        /// </summary>
        public RPPreference preference;
        #endregion
       
        #region Constructors
        /// <summary>
        /// Xml 문서를 이용하여 환경 설정
        /// </summary>
        /// <param name="xdoc"></param>
        public RPConfig(XmlDocument xdoc)
        {
            // The caller's document reference is stored, so ToXml() later replaces the root
            // element of that same object.
            doc = xdoc;
            ParseXml(xdoc);
        }
        /// <summary>
        /// 전체 인수작업
        /// </summary>
        /// <param name="RPDBConnString">RightParis DB 연결 문자열 지정</param>
        /// <param name="WorkersPerProcessor"></param>
        /// <param name="defaultValueType"></param>
        /// <param name="defaultMeasure"></param>
        /// <param name="externalDataSource"></param>
        /// <param name="maxNoOfData"></param>
        /// <param name="valueDataName"></param>
        /// <param name="valueDataConnString"></param>
        /// <param name="instTable"></param>
        /// <param name="instCode"></param>
        /// <param name="instName"></param>
        /// <param name="instWhere"></param>
        /// <param name="valueTable"></param>
        /// <param name="valueCode"></param>
        /// <param name="valueDate"></param>
        /// <param name="valueValue"></param>
        public RPConfig(string RPDBConnString,
               int WorkersPerProcessor,
              ValueType defaultValueType,
              Measurement defaultMeasure,
              ExternalQuoteSource externalDataSource,
              int maxNoOfData,
              string valueDataName,
              string valueDataConnString,
              string instTable,
              string instCode,
              string instName,
              string instWhere,
              string valueTable,
              string valueCode,
              string valueDate,
              string valueValue
              )
        {
            // Text arguments are escaped, so a value holding a quote, '<' or '&' is kept as given.
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>";
            xml += "<RightPairs xmlns=\"http://config.example/schema-1-0\">";
            xml += "<RPDB connectionString=\"" + HttpUtility.HtmlEncode(RPDBConnString) + "\"/>";
            xml += "<Preference>";
            xml += "<workersPerProcessor>" + WorkersPerProcessor + "</workersPerProcessor>";
            // Enum arguments are written by member name and numbers by int.ToString, which
            // RPPreference.ParseXml reads back with Enum.Parse and int.Parse.
            xml += "<defaultValueType>" + defaultValueType + "</defaultValueType>";
            xml += "<defaultMeasure>" + defaultMeasure + "</defaultMeasure>";
            xml += "<externalData><source>" + externalDataSource + "</source></externalData>";
            xml += "<maxNoOfData>" + maxNoOfData + "</maxNoOfData>";
            xml += "</Preference>";
            xml += "<Databases>";
            xml += "<valueData name=\"" + HttpUtility.HtmlEncode(valueDataName) + "\" connectionString=\"" + HttpUtility.HtmlEncode(valueDataConnString) + "\">";
            xml += "<instTable name=\"" + HttpUtility.HtmlEncode(instTable) + "\">";
            xml += "<codeField name=\"" + HttpUtility.HtmlEncode(instCode) + "\"/>";
            xml += "<nameField name=\"" + HttpUtility.HtmlEncode(instName) + "\"/>";
            xml += "<where condition=\"" + HttpUtility.HtmlEncode(instWhere) + "\"/>";
            xml += "</instTable>";
            xml += "<valueTable name=\"" + HttpUtility.HtmlEncode(valueTable) + "\">";
            xml += "<codeField name=\"" + HttpUtility.HtmlEncode(valueCode) + "\"/>";
            xml += "<dateField name=\"" + HttpUtility.HtmlEncode(valueDate) + "\"/>";
            xml += "<valueField name=\"" + HttpUtility.HtmlEncode(valueValue) + "\"/>";
            xml += "</valueTable>";
            xml += "</valueData>";
            xml += "</Databases>";
            xml += "</RightPairs>";
            // Loading the assembled text gives doc a root element, which ToXml() needs for its
            // namespace. It also sends every argument through the same parsing path as the
            // XmlDocument constructor.
            doc = new XmlDocument();
            doc.LoadXml(xml);
            ParseXml(doc);
        }
        #endregion

        #region Properties
        /// <summary>
        /// RightPairs Database
        /// </summary>
        public RPDB Rpdb
        {
            get { return rpdb; }
            set { rpdb = value; }
        }
        /// <summary>
        /// 지표 데이터셋
        /// </summary>
        public ValueDataCollection ValueDatas
        {
            get { return valueDatas; }
            set { valueDatas = value; }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Xml파일을 파싱하여 환경을 설정한다. 
        /// </summary>
        /// <param name="xdoc"></param>
        /// <returns></returns>
        public bool ParseXml(XmlDocument xdoc)
        {
            // Only element children are read, so comments and text are passed over. Unknown element
            // names are skipped, and a missing section leaves its field null.
            foreach (XmlElement xe in xdoc.DocumentElement.SelectNodes("*"))
            {
                // A repeated section replaces the earlier one, so the last RPDB, Databases or
                // Preference element wins.
                switch (xe.Name)
                {
                    case "RPDB": //Parsing RightPairs Database.
                        rpdb = new RPDB(xe);
                        break;
                    case "Databases": //parsing valueDatas
                        valueDatas = new ValueDataCollection(xe);
                        break;
                    case "Preference":
                        preference = new RPPreference(xe);
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// 현재 설정을 Xml로 변환하여 XmlDocument 형태로 반환한다.
        /// </summary>
        /// <returns></returns>
        public XmlDocument ToXml()
        {
            return ToXml(doc);
        }
        /// <summary>
        /// 현재 설정을 Xml로 변환하여 XmlDocument 형태로 반환한다.(루트문서를 지정할 수 있다.)
        /// </summary>
        /// <param name="rootDocument"></param>
        /// <returns></returns>
        public XmlDocument ToXml(XmlDocument rootDocument)
        {
            // No new document is made: the returned document is the argument itself, its root
            // replaced by the rebuilt one.
            XmlDocument result = rootDocument;

            // The new root copies the old root's namespace URI, and it is always named RightPairs,
            // whatever the loaded root was called.
            XmlElement root=result.CreateElement("RightPairs", rootDocument.DocumentElement.NamespaceURI);
            root.RemoveAll();
            // rpdb, preference and valueDatas must all be set; a configuration loaded without any
            // of those sections throws NullReferenceException here.
            root.AppendChild(rpdb.ToXml(result));
            root.AppendChild(preference.ToXml(result));
            root.AppendChild(valueDatas.ToXml(result));
            // ReplaceChild puts the new root in place of the old one, so the previously loaded
            // section elements are dropped rather than kept beside the new ones.
            result.ReplaceChild(root, result.DocumentElement);

            return result;
        }
        #endregion

    }
    /// <summary>
    /// 외부 데이터 관련 설정
    /// </summary>
    public class ExternalData : IRightPairsConfig
    {
        /// <summary>
        /// This default value is kept when the element has no source child, or when ExternalData is
        /// built with the parameterless constructor.
        /// </summary>
        public ExternalQuoteSource source = ExternalQuoteSource.Yahoo;
        public ExternalData() { }
        public ExternalData(XmlElement xe)
        {
            ParseXml(xe);
        }

        #region IRightPairsConfig Members

        public bool ParseXml(XmlElement xe)
        {
            foreach (XmlElement e in xe.SelectNodes("*"))
            {
                switch (e.Name)
                {
                    case "source":
                        // Enum.Parse matches member names case-sensitively and also accepts a
                        // numeric string; an unknown name throws ArgumentException.
                        source = (ExternalQuoteSource)Enum.Parse(typeof(ExternalQuoteSource), e.InnerText);
                        break;
                    default:
                        break;
                }
            }
            return true;
      }

        public XmlElement ToXml(XmlDocument rootDocument)
        {
            XmlElement external = rootDocument.CreateElement("externalData", rootDocument.DocumentElement.NamespaceURI);
            XmlElement src = rootDocument.CreateElement("source");

            src.InnerText = source.ToString();

            external.AppendChild(src);

            return external;
        }

        #endregion
    }
    /// <summary>
    /// 기본 설정
    /// </summary>
    public class RPPreference : IRightPairsConfig
    {
        /// <summary>
        /// Each field keeps its default (zero, the enum's zero value, or null) when the matching
        /// child element is missing.
        /// </summary>
        public int worker;
        public Measurement measure;
        public ValueType valueType;
        public int noOfData;
        public ExternalData externalData;
        public RPPreference(XmlElement xe)
        {
            ParseXml(xe);
        }
        public RPPreference(int workerPerProcessor, Measurement defaultMeasure, ValueType defaultValueType, ExternalQuoteSource externalSource, int maxNoOfData)
        {
            worker = workerPerProcessor;
            measure = defaultMeasure;
            valueType = defaultValueType;
            // A fresh ExternalData is created so that ToXml, which dereferences externalData,
            // works for preferences built in code.
            externalData = new ExternalData();
            externalData.source = externalSource;
            noOfData = maxNoOfData;
        }

        #region IRightPairsConfig Members

        public bool ParseXml(XmlElement xe)
        {
            foreach (XmlElement e in xe.SelectNodes("*"))
            {
                switch (e.Name)
                {
                    case "workersPerProcessor":
                        // int.Parse throws FormatException on non-numeric text such as "four".
                        worker = int.Parse(e.InnerText);
                        break;
                    case "defaultMeasure":
                        measure = (Measurement)Enum.Parse(typeof(Measurement), e.InnerText);
                        break;
                    case "defaultValueType":
                        valueType = (ValueType)Enum.Parse(typeof(ValueType), e.InnerText);
                        break;
                    case "externalData":
                        // This is the only place that sets externalData from XML. Without an
                        // externalData child it stays null, and ToXml below dereferences it.
                        externalData = new ExternalData(e);
                        break;
                    case "maxNoOfData":
                        noOfData = int.Parse(e.InnerText);
                        break;
                    default:
                        break;
                }
            }
            return true;
        }

        public XmlElement ToXml(XmlDocument rootDocument)
        {
            // Children are written in the order workersPerProcessor, defaultValueType,
            // defaultMeasure, externalData, maxNoOfData. ParseXml does not depend on that order
            // because it switches on element names.
            XmlElement pref = rootDocument.CreateElement("Preference", rootDocument.DocumentElement.NamespaceURI);
            XmlElement worker = rootDocument.CreateElement("workersPerProcessor", rootDocument.DocumentElement.NamespaceURI);
            XmlElement defaultValueType = rootDocument.CreateElement("defaultValueType", rootDocument.DocumentElement.NamespaceURI);
            XmlElement defaultMeasure = rootDocument.CreateElement("defaultMeasure", rootDocument.DocumentElement.NamespaceURI);

            worker.InnerText = this.worker.ToString();
            pref.AppendChild(worker);

            defaultValueType.InnerText = valueType.ToString();
            pref.AppendChild(defaultValueType);

            defaultMeasure.InnerText = measure.ToString();
            pref.AppendChild(defaultMeasure);

            XmlElement external = this.externalData.ToXml(rootDocument);
            pref.AppendChild(external);

            XmlElement nod = rootDocument.CreateElement("maxNoOfData", rootDocument.DocumentElement.NamespaceURI);
            nod.InnerText = noOfData.ToString();
            pref.AppendChild(nod);
            return pref;
        }

        #endregion
    }
    /// <summary>
    /// 지표 데이터 DB에 대한 정보를 관리하는 클래스
    /// </summary>
    public class ValueDataCollection : Dictionary<string, ValueData>, IRightPairsConfig
    {
        private string tagName;
        public ValueDataCollection(XmlElement xe)
        {
            ParseXml(xe);
        }
        #region IRightPairsConfig Members

        public bool ParseXml(XmlElement xe)
        {
            // The collection's own element name, for example Databases, is remembered so ToXml
            // writes the same name back.
            tagName = xe.Name;
            foreach (XmlElement e in xe.SelectNodes("*"))
            {
                // Children other than valueData are ignored.
                if (e.Name == "valueData")
                {
                    ValueData valueData = new ValueData(e);
                    // Entries are keyed by ValueData.Name. Dictionary.Add throws ArgumentException
                    // when two valueData elements share a name, and it also throws when the name
                    // is null.
                    this.Add(valueData.Name, valueData);
                }
            }
            return true;
        }

        public XmlElement ToXml(XmlDocument rootDocument)
        {
            XmlElement result = rootDocument.CreateElement(tagName, rootDocument.DocumentElement.NamespaceURI);
            // One element is written per entry, in the dictionary's enumeration order.
            foreach (string valueData in this.Keys)
            {
                XmlElement xe = this[valueData].ToXml(rootDocument);
                result.AppendChild(xe);
            }
            return result;
        }

        #endregion
    }
    /// <summary>
    /// DB를 처리하는 클래스
    /// </summary>
    public abstract class DatabaseBase : IRightPairsConfig
    {
        public string connectionString;
        protected string tagName;
        #region IRightPairsConfig Members

        public abstract XmlElement ToXml(XmlDocument rootDocument);

        public virtual bool ParseXml(XmlElement xe)
        {
            // connectionString is required: when the attribute is absent, the indexer returns null
            // and reading .Value throws NullReferenceException. The element name is stored so
            // subclasses can write it back.
            connectionString = xe.Attributes["connectionString"].Value;
            tagName = xe.Name;
            return true;
        }

        #endregion
    }

    /// <summary>
    /// DB의 필드 명을 지정한다.
    /// </summary>
    public class Field : IRightPairsConfig
    {
        private string tagName;
        public string name;

        public Field(XmlElement xe)
        {
            ParseXml(xe);
        }
        /// <summary>
        /// Lets a Field stand wherever a string is expected, yielding its column name;
        /// GetSelectString relies on this when it concatenates codeField and nameField.
        /// </summary>
        public static implicit operator string(Field f)
        { 
            return f.name; 
        }
        #region IRightPairsConfig Members

        public bool ParseXml(XmlElement xe)
        {
            tagName = xe.Name;
            // The name attribute is required; a missing one throws NullReferenceException, as in
            // DatabaseBase.
            name = xe.Attributes["name"].Value;
            return true;
        }

        public XmlElement ToXml(XmlDocument rootDocument)
        {
            XmlElement result = rootDocument.CreateElement(tagName, rootDocument.DocumentElement.NamespaceURI);
            XmlAttribute xa = rootDocument.CreateAttribute("name");
            xa.Value = name;
            result.Attributes.Append(xa);
            return result;
        }

        #endregion
    }
    /// <summary>
    /// DB의 where 조건을 파싱한다. 
    /// </summary>
    public class WhereCondition : IRightPairsConfig
    {
        public string condition;
        private string tagName;
        public WhereCondition(XmlElement xe)
        {
            ParseXml(xe);
        }

        #region IRightPairsConfig Members

        public bool ParseXml(XmlElement xe)
        {
            // The condition attribute must exist, but an empty value is allowed; GetSelectString
            // then adds no where clause.
            condition = xe.Attributes["condition"].Value;
            tagName = xe.Name;
            return true;
        }

        public XmlElement ToXml(XmlDocument rootDocument)
        {
            XmlElement result = rootDocument.CreateElement(tagName, rootDocument.DocumentElement.NamespaceURI);
            XmlAttribute xa = rootDocument.CreateAttribute("condition");
            xa.Value = condition;
            result.Attributes.Append(xa);
            return result;
        }

        #endregion
    }
    /// <summary>
    /// DB의 테이블 구조와 이름을 관리하는 클래스
    /// </summary>
    public abstract class TableBase : IRightPairsConfig
    {
        public string name;
        public string tagName;
        /// <summary>
        /// Subclasses build the SQL select text for their table from the parsed field names.
        /// </summary>
        public abstract string GetSelectString();
        public TableBase(XmlElement xe)
        {
            // This call dispatches to the most-derived override of ParseXml, which runs before the
            // derived constructor's body.
            ParseXml(xe);
        }

        #region IRightPairsConfig Members

        public virtual bool ParseXml(XmlElement xe)
        {
            this.name = xe.Attributes["name"].Value;
            this.tagName = xe.Name;
            return true;
        }

        /// <summary>
        /// The base writes nothing and returns null; a subclass that is serialized overrides this.
        /// </summary>
        public virtual XmlElement ToXml(XmlDocument rootDocument)
        {
            return null;
        }

        #endregion
    }
    /// <summary>
    /// 종목 정보 테이블의 구조를 정의한다.
    /// </summary>
    public class InstTable : TableBase
    {
        public Field codeField;
        public Field nameField;
        public WhereCondition where;

        public InstTable(XmlElement xe) : base(xe) 
        {
            // base(xe) has already run this override once, so this second call rebuilds codeField,
            // nameField and where from the same element.
            ParseXml(xe);
        }

        public override string GetSelectString()
        {
            string result;
            // With codeField Code, nameField Name, table Inst and condition Active = 1, the result
            // is "select Code,Name from Inst where Active = 1".
            result = "select " + codeField + "," + nameField + " from " + name;
            // Without a "where" child, where stays null and no condition is added.
            if (where != null && where.condition.Length > 0)
                result += " where " + where.condition;

            return result;
        }

        #region IRightPairsConfig Members

        public override bool ParseXml(XmlElement xe)
        {
            base.ParseXml(xe);

            foreach (XmlElement e in xe.SelectNodes("*"))
            {
                switch (e.Name)
                {
                    case "codeField":
                        codeField = new Field(e);
                        break;
                    case "nameField":
                        nameField = new Field(e);
                        break;
                    case "where":
                        where = new WhereCondition(e);
                        break;
                    default:
                        break;
                }
            }
            return true;
        }

        public override XmlElement ToXml(XmlDocument rootDocument)
        {
            XmlElement result = rootDocument.CreateElement(tagName, rootDocument.DocumentElement.NamespaceURI);
            // codeField and nameField must have been parsed here. where is optional and is written
            // only when a where child was present.
            result.AppendChild(codeField.ToXml(rootDocument));
            result.AppendChild(nameField.ToXml(rootDocument));
            if (where != null) result.AppendChild(where.ToXml(rootDocument));
            XmlAttribute xa = rootDocument.CreateAttribute("name");
            xa.Value = name;
            result.Attributes.Append(xa);
            return result;
        }

        #endregion
    }
    /// <summary>
    /// RightPairs의 DB 연결을 관리하는 클래스
    /// </summary>
    public class RPDB :DatabaseBase
    {
        /// <summary>
        /// DatabaseBase has no constructor that takes the element, so this constructor parses it
        /// explicitly.
        /// </summary>
        public RPDB(XmlElement xe)
        {
            ParseXml(xe);
        }

        #region DatabaseBase Members

        public override XmlElement ToXml(XmlDocument rootDocument)
        {
            // The element takes the tagName read in ParseXml, so an RPDB section round-trips under
            // its original name, carrying only the connectionString attribute.
            XmlElement result = rootDocument.CreateElement(tagName, rootDocument.DocumentElement.NamespaceURI);
            XmlAttribute xa = rootDocument.CreateAttribute("connectionString");
            xa.Value =connectionString;
            result.Attributes.Append(xa);
            return result;
        }

        #endregion
    }

 
}
