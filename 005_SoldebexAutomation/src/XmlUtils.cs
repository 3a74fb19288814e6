/*
 * Wraps XmlWriter creation and XLinq element and attribute reads with fixed conversions and
 * defaults. Readers come in two kinds: the plain ones let Convert turn a missing value into 0 but
 * throw on empty or non-numeric text, while the overloads with a default fall back to it for
 * missing, empty or unparsable text. Writers always emit an explicit end tag, even for an empty
 * value.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.Automation
{
    /// <summary>
    /// Classe utilitaire pour Xml
    /// </summary>
    internal sealed class XmlUtils
    {
        public static XmlWriterSettings GetWriterSettings()
        {
            // UTF-8 without a byte order mark and no indentation, so output is one unbroken line.
            return new XmlWriterSettings()
            {
                Encoding = new UTF8Encoding(false),
                Indent = false
            };
        }

        public static XmlWriter GetNewWriter(string AXmlPath)
        {
            return (XmlWriter.Create(AXmlPath, GetWriterSettings()));
        }

        /// <summary>
        /// The caller owns the returned stream and should flush or dispose the writer before
        /// reading it, since the writer buffers output.
        /// </summary>
        public static XmlWriter GetNewWriter(out MemoryStream AStream)
        {
            AStream = new MemoryStream();
            return (XmlWriter.Create(AStream, GetWriterSettings()));
        }

        /// <summary>
        /// Element finds only the first direct child with that name; a present but empty element
        /// returns "" whatever AEmptyIfNull says.
        /// </summary>
        public static string ReadXmlEltStr(XElement ARoot, string AElt, bool AEmptyIfNull)
        {
            // Lecture d'un element d'un Xml : string
            XElement xelt = ARoot.Element(AElt);

            if (xelt != null)
                return (xelt.Value);
            return (AEmptyIfNull ? "" : null);
        }

        public static string ReadXmlEltStr(XElement ARoot, string AElt)
        {
            // Lecture d'un element d'un Xml : string
            return ReadXmlEltStr(ARoot, AElt, false);
        }

        /// <summary>
        /// A missing element gives 0 because Convert.ToInt32 maps null to 0, but an empty element
        /// gives "" and throws FormatException.
        /// </summary>
        public static Int32 ReadXmlEltInt32(XElement ARoot, string AElt)
        {
            // Lecture d'un element d'un Xml : Int32
            return Convert.ToInt32(ReadXmlEltStr(ARoot, AElt));
        }

        public static Int64 ReadXmlEltInt64(XElement ARoot, string AElt)
        {
            // Lecture d'un element d'un Xml : Int64
            return Convert.ToInt64(ReadXmlEltStr(ARoot, AElt));
        }

        public static bool ReadXmlEltBool(XElement ARoot, string AElt)
        {
            // Lecture d'un element d'un Xml : bool
            return ReadXmlEltBool(ARoot, AElt, false);
        }

        /// <summary>
        /// Any nonzero integer is true and unparsable text falls back to ADefault, so "2" gives
        /// true here while ReadXmlAttrBool treats it as false.
        /// </summary>
        public static bool ReadXmlEltBool(XElement ARoot, string AElt, bool ADefault)
        {
            // Lecture d'un element d'un Xml : bool
            return ReadXmlEltInt32(ARoot, AElt, ADefault ? 1 : 0) != 0;
        }

        public static Int32 ReadXmlEltInt32(XElement ARoot, string AElt, Int32 ADefValue)
        {
            string str = ReadXmlEltStr(ARoot, AElt);
            Int32 val;

            // Missing, empty or non-integer text such as "12a" returns ADefValue; out-of-range
            // text like "3000000000" does too.
            if (string.IsNullOrEmpty(str) || !Int32.TryParse(str, out val))
                return (ADefValue);
            return (val);
        }

        public static Int64 ReadXmlEltInt64(XElement ARoot, string AElt, Int64 ADefValue)
        {
            string str = ReadXmlEltStr(ARoot, AElt);
            Int64 val;

            if (string.IsNullOrEmpty(str) || !Int64.TryParse(str, out val))
                return (ADefValue);
            return (val);
        }

        public static DateTime ReadXmlEltDateTime(XElement ARoot, string AElt)
        {
            string str = ReadXmlEltStr(ARoot, AElt);

            // Missing or empty gives DateTime.MinValue; other text goes to DateTime.Parse with the
            // current culture and throws if it cannot be read.
            if (string.IsNullOrEmpty(str))
                return (DateTime.MinValue);
            return (DateTime.Parse(str));
        }

        public static bool TryReadXmlEltDateTime(XElement ARoot, string AElt, out DateTime ADateTime)
        {
            XElement xelt = ARoot.Element(AElt);

            // Set first so the out value is MinValue when the element is missing; TryParse also
            // leaves MinValue on failure.
            ADateTime = DateTime.MinValue;
            if (xelt == null)
                return (false);
            return (DateTime.TryParse(xelt.Value, out ADateTime));
        }

        public static bool TryReadXmlEltDate(XElement ARoot, string AElt, out DateTime ADate)
        {
            // Fonction qui récupère dans ADate la partie date de la valeur de l'élément AElt
            // Renvoi True et ADate si OK, sinon False
            bool ok = TryReadXmlEltDateTime(ARoot, AElt, out ADate);

            // The time part is dropped only on success, so a failure still leaves MinValue.
            if (ok)
                ADate = ADate.Date;
            return (ok);
        }

        public static string ReadXmlAttrStr(XElement AElt, string AAttr)
        {
            // Lecture d'un attribut d'un element d'un Xml : string
            XAttribute xattr = AElt.Attribute(AAttr);

            if (xattr != null)
                return xattr.Value;
            return null;
        }

        public static string ReadXmlAttrStr(XElement AElt, string AAttr, string ADefaultValue)
        {
            // An empty attribute value is treated like a missing one and yields ADefaultValue.
            XAttribute xattr = AElt.Attribute(AAttr);

            if (xattr != null)
            {
                if (!string.IsNullOrEmpty(xattr.Value))
                    return xattr.Value;
                return ADefaultValue;
            }
            return ADefaultValue;
        }

        public static Int32 ReadXmlAttrInt32(XElement AElt, string AAttr)
        {
            // Lecture d'un attibut d'un element d'un Xml : Int32
            return Convert.ToInt32(ReadXmlAttrStr(AElt, AAttr));
        }

        public static bool ReadXmlAttrBool(XElement AElt, string AAttr)
        {
            // Only exactly 1 is true; a missing attribute gives false through Convert's null-to-0
            // mapping, and empty or non-numeric text throws.
            return ReadXmlAttrInt32(AElt, AAttr) == 1;
        }

        public static bool ReadXmlAttrBool(XElement AElt, string AAttr, bool ADefaultValue)
        {
            return ReadXmlAttrInt32(AElt, AAttr, ADefaultValue ? 1 : 0) == 1;
        }

        public static Int32 ReadXmlAttrInt32(XElement AElt, string AAttr, Int32 ADefaultValue)
        {
            string str = ReadXmlAttrStr(AElt, AAttr);
            Int32 val = ADefaultValue;

            if (string.IsNullOrEmpty(str) || !Int32.TryParse(str, out val))
            {
                // Needed because a failed TryParse sets val to 0, overwriting the default assigned
                // above.
                val = ADefaultValue;
            }
            return val;
        }

        public static Int64 ReadXmlAttrInt64(XElement AElt, string AAttr)
        {
            // Lecture d'un attibut d'un element d'un Xml : Int64
            return Convert.ToInt64(ReadXmlAttrStr(AElt, AAttr));
        }

        public static void WriteStringToXml(XmlWriter AWriter, string ANodeName, string ANodeValue)
        {
            AWriter.WriteStartElement(ANodeName);
            AWriter.WriteString(ANodeValue);
            // WriteFullEndElement keeps an empty value as an open and close tag pair rather than a
            // self-closing element.
            AWriter.WriteFullEndElement();
        }

        public static void WriteBoolToXml(XmlWriter AWriter, string ANodeName, bool ANodeValue)
        {
            // Booleans are written as "1" or "0", the same form the Bool readers parse.
            WriteStringToXml(AWriter, ANodeName, ANodeValue ? "1" : "0");
        }

        public static void WriteIntToXml(XmlWriter AWriter, string ANodeName, int ANodeValue)
        {
            WriteStringToXml(AWriter, ANodeName, ANodeValue.ToString());
        }

        public static void WriteObjectToXml(XmlWriter AWriter, string ANodeName, object ANodeValue)
        {
            WriteStringToXml(AWriter, ANodeName, ANodeValue.ToString());
        }

        public static void WriteStringToXmlExceptNullValue(XmlWriter AWriter, string ANodeName, string ANodeValue)
        {
            // Null and empty values both omit the element entirely.
            if (!string.IsNullOrEmpty(ANodeValue))
                WriteStringToXml(AWriter, ANodeName, ANodeValue);
        }
    }
}
