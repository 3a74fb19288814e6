namespace Soldebex.GT
{
	using System;
	using System.IO;
	using System.Data.Common;
	using System.Text;
	using System.Collections.Generic;

	using System.Xml;
	using System.Xml.Linq;

    /// <summary>
    /// Xml utility methods for writing and reading sql tables in xml format
    /// </summary>
    public sealed class XmlUtils
	{
		/// <summary>
		/// Shared by every writer here: UTF-8 with no byte order mark unless BOM is true, and no
		/// indentation, so whitespace is never added between elements.
		/// </summary>
		public static XmlWriterSettings GetWriterSettings(bool BOM= false)
		{
            return new XmlWriterSettings() { Encoding = new UTF8Encoding(BOM), Indent = false };
        }

		/// <summary>
		/// Create an xml writer that renders one or more tables or queries to xml
		/// </summary>
		/// <param name="AXmlPath"></param>
		/// <returns></returns>
		public static XmlWriter GetNewWriter(string AXmlPath, bool BOM = false)
		{
			// The caller owns the returned writer and must dispose it to flush and release the
			// file.
			return XmlWriter.Create(AXmlPath, GetWriterSettings(BOM));
		}

		/// <summary>
		/// Create an xml writer that renders one or more tables or queries to xml
		/// </summary>
		/// <returns></returns>
		public static XmlWriter GetNewWriter(out MemoryStream AStream, bool BOM = false)
		{
			// The caller owns AStream; its content is complete only after the writer is closed or
			// flushed.
			AStream = new MemoryStream();
			return XmlWriter.Create(AStream, GetWriterSettings(BOM));
		}

		/// <summary>
		/// Render an ado.net data reader to an xml stream.
		/// If field data types are needed, a schemas ref has to be inserted afterwards, manually.
		/// </summary>
		/// <param name="reader"></param>
		public static void ReaderToXml(DbDataReader reader, XmlWriter AWriter, string AItemNode, string AColDateArrete, bool AOnlyFirstLine, bool ASkipEmptyElt)
		{
			// Column names are read once before the loop and become the element names, so each
			// must be a valid XML name.
			string[] headers = new string[reader.FieldCount];
			for (int i = 0; i < headers.Length; i++)
			{
				headers[i] = reader.GetName(i);
			}
			while (reader.Read())
			{
				// With AOnlyFirstLine no item element is opened, so the first row's columns are
				// written straight under the caller's current element.
				if (!AOnlyFirstLine)
				{
					AWriter.WriteStartElement(AItemNode);
				}
				for (int i = 0; i < headers.Length; i++)
				{
					// DBNull becomes an empty string, which is written as an empty element unless
					// ASkipEmptyElt is set.
					object lValue = reader.GetValue(i);
					string lValueStr = "";
					if (!Convert.IsDBNull(lValue))
					{
						if (lValue is DateTime)
						{
							DateTime date = (DateTime)lValue;
							// Only the column whose name matches AColDateArrete exactly
							// (case-sensitive) is written as a bare date, e.g. 2024-03-31; other
							// dates go out as sortable UTC text.
							if (!String.IsNullOrEmpty(AColDateArrete) && (headers[i] == AColDateArrete))
							{
								lValueStr = ConvertUtils.ToDateArreteFmt(date, false);
							}
							else
							{
								lValueStr = ConvertUtils.AsZuluStr(date);
							}
						}
						else if (lValue is Byte[])
						{
							// Binary columns are written as Base64 so the bytes survive as XML
							// text.
							lValueStr = Convert.ToBase64String((Byte[])lValue);
						}
						else
						{
							// Other types use the current culture, so decimals and similar values
							// depend on the thread culture.
							lValueStr = Convert.ToString(lValue);
						}
					}
					if (!(ASkipEmptyElt && String.IsNullOrEmpty(lValueStr)))
					{
						WriteStringToXml(AWriter, headers[i], lValueStr);
					}
				}
				if (AOnlyFirstLine)
				{
					// Leaving here skips WriteFullEndElement, which matches the item element that
					// was never opened in this mode.
					break;
				}
				AWriter.WriteFullEndElement();
			}
		}

        public class AdditionalAttribute
        {
            public readonly string Name;
            public readonly string Value;

            public AdditionalAttribute(string name, string value)
            {
                this.Name = name;
                this.Value = value;
            }
        }

        /// <summary>
        /// Renders an ADO.NET datareader to xml and avoid reader to be closed.
        /// </summary>
        /// <param name="reader">An open ADO.NET Data Reader.</param>
        /// <param name="ARootNode">root element name of the result xml document.</param>
        /// <param name="AItemNode">clildren element name for each rows of results</param>
        /// <param name="AColDateArrete">name (case sensitive) of the column to be formated as a 'date d'arrêté'. DateFmt = yyyy-MM-dd</param>
        /// <param name="AOnlyFirstLine">if true, only the first line of the reader is processed.</param>
        /// <param name="ASkipEmptyElt">no XML tag are added for null or empty tags</param>
        /// <returns>xml document as a string.</returns>
        public static string ReaderToXml(DbDataReader reader, string ARootNode, string AItemNode = "Item", string AColDateArrete = null, bool AOnlyFirstLine = false, bool ASkipEmptyElt = false,
            List<AdditionalAttribute> AAddAttributes = null)
		{
            MemoryStream lStream;
            // The writer is closed before the stream is read, so everything is flushed into
            // lStream.
            using (var lWriter = GetNewWriter(out lStream))
            {
                lWriter.WriteStartElement(ARootNode);
                // Extra attributes must be written right after the root start tag, before any
                // child content.
                if (AAddAttributes != null)
                {
                    foreach (var lAttr in AAddAttributes)
                        lWriter.WriteAttributeString(lAttr.Name, lAttr.Value);
                }
                // Rows are read up to the end, but the reader itself is never closed here.
                XmlUtils.ReaderToXml(reader, lWriter, AItemNode, AColDateArrete, AOnlyFirstLine, ASkipEmptyElt);
                lWriter.WriteFullEndElement();
                lWriter.Close();
				return StringUtils.StreamToString(lStream);
            }
		}

		/// <summary>
		/// Read an element into a value.
		/// Simple XML structure : <root><element>value</element></root>
		/// </summary>
		/// <param name="ARoot"></param>
		/// <param name="AElt"></param>
		/// <param name="AEmptyIfNull">if true and elt is null, returns an ampty string, else return null</param>
		/// <returns></returns>
		public static string ReadXmlEltStr(XElement ARoot, string AElt, bool AEmptyIfNull)
		{
			// Only a direct child is matched, not a deeper descendant.
			XElement lElt = ARoot.Element(AElt);
			if (lElt != null)
			{
				return lElt.Value;
			}
            if (AEmptyIfNull) return String.Empty;
            return null;
		}

        public static string ReadXmlEltStr(XElement ARoot, string AElt, String ADefaultValue)
        {
            string value = ReadXmlEltStr(ARoot, AElt, false );
            // A missing element and an empty one both yield ADefaultValue.
            return String.IsNullOrEmpty(value ) ? ADefaultValue : value;
        }

        public static string ReadXmlEltStr(XElement ARoot, string AElt)
        {
            return ReadXmlEltStr(ARoot, AElt, false);
        }

		public static Int32 ReadXmlEltInt32(XElement ARoot, string AElt)
        {
            // A missing element gives null, which Convert turns into 0; text that is not a number
            // throws.
            return Convert.ToInt32(ReadXmlEltStr(ARoot, AElt));
        }

        public static Int64 ReadXmlEltInt64(XElement ARoot, string AElt)
        {
            return Convert.ToInt64(ReadXmlEltStr(ARoot, AElt));
        }

        public static bool ReadXmlEltBool(XElement ARoot, string AElt)
        {
            return ReadXmlEltBool(ARoot, AElt, false);
        }

        public static bool ReadXmlEltBool(XElement ARoot, string AElt, bool ADefault)
        {
            int intDefault = ADefault ? 1 : 0;
            // Any nonzero integer counts as true; text that is not an integer, such as "true",
            // gives ADefault.
            return ReadXmlEltInt32(ARoot, AElt, intDefault) != 0;

        }

        public static Int32 ReadXmlEltInt32(XElement ARoot, string AElt, Int32 ADefValue)
        {
            string lValue = ReadXmlEltStr(ARoot, AElt);
            Int32 lValueInt;
            // Missing, empty or unparsable text all fall back to ADefValue instead of throwing.
            if (String.IsNullOrEmpty(lValue) || !Int32.TryParse(lValue, out lValueInt))
            {
                return ADefValue;
            }
            return lValueInt;
        }

        public static Int64 ReadXmlEltInt64(XElement ARoot, string AElt, Int64 ADefValue)
        {
            string lValue = ReadXmlEltStr(ARoot, AElt);
            Int64 lValueInt;
            if (String.IsNullOrEmpty(lValue) || !Int64.TryParse(lValue, out lValueInt))
            {
                return ADefValue;
            }
            return lValueInt;
        }

        /// <summary>
        /// Read an element into a datetime.
        /// Simple XML structure : <root><element>value</element></root>
        /// </summary>
        /// <param name="ARoot"></param>
        /// <param name="AElt"></param>
        /// <returns></returns>

        public static DateTime ReadXmlEltDateTime(XElement ARoot, string AElt)
		{
			// A missing or empty element gives DateTime.MinValue; any other text that is not a
			// date throws.
			string value = ReadXmlEltStr(ARoot, AElt);
			if (String.IsNullOrEmpty(value))
			{
				return DateTime.MinValue;
			}
            // Parsing uses the current culture, and the Kind of the result depends on the text,
            // not on how it was written.
            return DateTime.Parse(value);

        }

        public static bool TryReadXmlEltDateTime(XElement ARoot, string AElt, out DateTime ADateTime)
        {
            var lElt = ARoot.Element(AElt);
            // The out value is MinValue whenever false is returned.
            ADateTime = DateTime.MinValue;
            if (lElt == null)
                return false;
            return DateTime.TryParse(lElt.Value, out ADateTime);

        }

        public static bool TryReadXmlEltDate(XElement ARoot, string AElt, out DateTime ADate)
        {
            bool retour = TryReadXmlEltDateTime(ARoot, AElt, out ADate);
            if (retour)
                ADate = ADate.Date;
            return retour;
        }

        /// <summary>
        /// Read an attributeinto a value.
        /// Simple XML structure : <root   Idpass = '1'><element>value</element></root>
        /// </summary>
        /// <param name="AElt"></param>
        /// <param name="AAttr"></param>
        /// <returns>the attribute value, or null if the attribute is missing</returns>
        public static string ReadXmlAttrStr(XElement AElt, string AAttr)
        {
            XAttribute lAttr = AElt.Attribute(AAttr);
            if (lAttr != null)
            {
                return lAttr.Value;
            }
            // An attribute that is present but empty returns an empty string, not null.
            return null;
        }

		public static string ReadXmlAttrStr(XElement AElt, string AAttr, string ADefaultValue)
        {
            string value = ReadXmlAttrStr(AElt, AAttr);
            return String.IsNullOrEmpty(value) ? ADefaultValue : value;
        }

        public static Int32 ReadXmlAttrInt32(XElement AElt, string AAttr)
        {
            return Convert.ToInt32(ReadXmlAttrStr(AElt, AAttr));
        }

        public static Int32 ReadXmlAttrInt32(XElement AElt, string AAttr, Int32 ADefaultValue)
        {
            // A missing or empty attribute becomes the default's text, which then parses back to
            // the same value.
            string lStr = ReadXmlAttrStr(AElt, AAttr, ADefaultValue.ToString());
            Int32 lRet = ADefaultValue;
            if (Int32.TryParse(lStr, out lRet))
                return lRet;
            return ADefaultValue;
        }

        public static Int64 ReadXmlAttrInt64(XElement AElt, string AAttr)
        {
            return Convert.ToInt64(ReadXmlAttrStr(AElt, AAttr));
        }

        public static Int64 ReadXmlAttrInt64(XElement AElt, string AAttr, Int64 ADefaultValue)
        {
            string value = ReadXmlAttrStr(AElt, AAttr);
            if (!string.IsNullOrEmpty(value))
                return Convert.ToInt64(value);
            return ADefaultValue;
        }

        public static Int64 ReadXmlHexAttrInt64(XElement AElt, string AAttr)
        {
            // Hex digits only, with no "0x" prefix, e.g. "1F" gives 31; a missing attribute
            // throws.
            return Int64.Parse(ReadXmlAttrStr(AElt, AAttr), System.Globalization.NumberStyles.HexNumber);
        }

		/// <summary>
		/// Adds a string d'une balise XML
		/// </summary>
		/// <param name="AWriter"></param>
		/// <param name="ANodeName"></param>
		/// <param name="ANodeValue"></param>
		public static void WriteStringToXml(XmlWriter AWriter, string ANodeName, string ANodeValue)
		{
			// The full end element keeps the open and close tags even for an empty value, e.g.
			// <Name></Name> rather than <Name />.
			AWriter.WriteStartElement(ANodeName);
			AWriter.WriteString(ANodeValue);
			AWriter.WriteFullEndElement();
		}

        public static void WriteBoolToXml(XmlWriter AWriter, string ANodeName, Boolean ANodeValue)
        {
            WriteStringToXml( AWriter,  ANodeName, ANodeValue ? "1" : "0");
        }

        public static void WriteIntToXml(XmlWriter AWriter, string ANodeName, int ANodeValue)
        {
            WriteStringToXml(AWriter, ANodeName, ANodeValue.ToString());
        }

        public static void WriteObjectToXml(XmlWriter AWriter, string ANodeName, object ANodeValue)
        {
            // A null ANodeValue throws here.
            WriteStringToXml(AWriter, ANodeName, ANodeValue.ToString() );
        }

        /// <summary>
        /// Adds d'une balise XML mais si la valeur est nulle elle n'est pas répertoriée
        /// </summary>
        public static void WriteStringToXmlExceptNullValue(XmlWriter AWriter, string ANodeName, string ANodeValue)
        {
			// Empty strings are skipped just like nulls.
			if (!String.IsNullOrEmpty(ANodeValue))
			{
				WriteStringToXml(AWriter, ANodeName, ANodeValue);
			}
        }

        /// <summary>
        /// Créé a partir des 2 xml passé en paramètre 1 et 2
        /// </summary>
        public static string Merge(string ARootName, string AXml1, bool ARemoveRoot1, string AXml2, bool ARemoveRoot2)
        {

            XmlDocument lDoc = new XmlDocument();
            XmlDocument lTmp = new XmlDocument();

            XmlNode node = lDoc.CreateElement(ARootName);
            lDoc.AppendChild(node);
            using (MemoryStream lStream = new MemoryStream(Encoding.UTF8.GetBytes(AXml1)))
            {
                // The UTF-8 bytes are loaded, so an encoding declaration inside the text that says
                // otherwise can break the parse.
                lTmp.Load(lStream);
            }
            XmlNode lNodeTmp = lDoc.ImportNode(lTmp.DocumentElement, true);
            // With ARemoveRoot1 only the children of the first root are moved, and the root itself
            // is dropped.
            if (ARemoveRoot1)
            {
                // Appending takes each child out of lNodeTmp, so the loop always takes the first
                // remaining child; this way the children keep their order under the new root.
                for (int p = lNodeTmp.ChildNodes.Count - 1; p >= 0; p--)
                {
                    XmlNode lChild = lNodeTmp.ChildNodes[0];
                    lDoc.DocumentElement.AppendChild(lChild);
                }
            }
            else
            {
                lDoc.DocumentElement.AppendChild(lNodeTmp);
            }

            using (MemoryStream lStream = new MemoryStream(Encoding.UTF8.GetBytes(AXml2)))
            {
                // lTmp is reused and its first content is replaced; the nodes already imported
                // into lDoc are not touched.
                lTmp.Load(lStream);
            }
            // The second document's nodes always come after those of the first.
            lNodeTmp = lDoc.ImportNode(lTmp.DocumentElement, true);
            if (ARemoveRoot2)
            {
                for (int p = lNodeTmp.ChildNodes.Count - 1; p >= 0; p--)
                {
                    XmlNode lChild = lNodeTmp.ChildNodes[0];
                    lDoc.DocumentElement.AppendChild(lChild);
                }
            }
            else
            {
                lDoc.DocumentElement.AppendChild(lNodeTmp);
            }

            MemoryStream lOutputStream;
            using (var lWriterXmlOut = GetNewWriter(out lOutputStream))
            {
                lDoc.Save(lWriterXmlOut);
                lWriterXmlOut.Close();
                return StringUtils.StreamToString(lOutputStream);
            }
        }

    }
}
