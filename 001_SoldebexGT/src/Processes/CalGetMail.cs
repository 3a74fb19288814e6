/*
 * Writes the parameter XML for an external mail-fetching step and reads back the messages it
 * produced. SaveToXml records the mail account, a POP.dat path, the behaviour flags and the output
 * directory. LoadResults reads out.xml from that same output directory into Item objects with
 * their attachments, and SaveResults writes the same layout back. All paths are built by joining
 * parts with a backslash.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;

namespace Soldebex.GT.Processes
{
    public class CalGetMail
	{
		/// <summary>
		/// One fetched message. Its attachments live in PJs, which can be filled only through
		/// AddAttachment.
		/// </summary>
		public class Item
		{
            public class Attachment
            {
                public string OrigFileName;
                public string FileName;
                public string FilePath;
            }

            public DateTime TimeStampUTC;
            public string Subject;
            public string BodyText;
            public string To;
            public string From;
            public readonly List<Attachment> PJs = new List<Attachment>();

            /// <summary>
            /// AFileName is stored as the original name and AFilePath as the stored file name,
            /// which is relative to AOutDir. For example, AOutDir "C:\out" and AFilePath "a1.pdf"
            /// give FilePath "C:\out\a1.pdf".
            /// </summary>
            public Attachment AddAttachment(string AFileName, string AFilePath, string AOutDir)
            {
                Attachment attac = new Attachment();
                attac.OrigFileName = AFileName;
                attac.FileName = AFilePath;
                attac.FilePath = AOutDir + @"\" + AFilePath;
                PJs.Add(attac);
                return attac;
            }
        }

        public const string OUT_FILENAME = "out.xml";

        private bool m_StopOnError = true;
        private bool m_DeleteMails = true;
        private string m_SubjectContains;
        private readonly string m_OutputDir;
        private readonly GTMail m_Mail;
        /// <summary>
        /// Starts with a backslash because it is appended directly to a directory path that has no
        /// trailing separator.
        /// </summary>
        private const string POP_DAT = @"\POP.dat";
        
		public CalGetMail(string AOutDir, GTMail AMail)
        {
			m_OutputDir = AOutDir;
			m_Mail = AMail;
		}

		public void SaveToXml(string AXmlPath)
		{
			using( XmlWriter writer = XmlUtils.GetNewWriter(AXmlPath, false))
			{
				string popDatFile; 
				// POP.dat goes in the log directory when a configuration is loaded, and in the
				// output directory otherwise.
				if(GTEnvironment.Instance.Config != null ) popDatFile = GTEnvironment.Instance.Config.Dirs.LogDir + POP_DAT; else popDatFile = m_OutputDir + POP_DAT;
				
				//--- Racine ---

				writer.WriteStartElement("root");
				
				//--- Section d'identification du compte ---
				writer.WriteStartElement("Account");
				// Checked after the root and Account elements have already been opened, so a
				// missing mail account aborts the write midway.
				if( m_Mail == null ) throw new EGtException("m_Mail == null => invalid poller configuration."); 
				m_Mail.ToXml(writer);
				XmlUtils.WriteStringToXml(writer, "PopDatPath", popDatFile);
				writer.WriteFullEndElement();

				//--- Section des paramètres ---
				XmlUtils.WriteStringToXml(writer, "StopOnError", ConvertUtils.BooleanToStr(m_StopOnError) );
				// Booleans are written through ConvertUtils.BooleanToStr, so whatever reads this
				// file must use the matching string form.
				XmlUtils.WriteStringToXml(writer, "DeleteMails", ConvertUtils.BooleanToStr(m_DeleteMails));				
				XmlUtils.WriteStringToXml(writer, "SubjectContains", m_SubjectContains );
				XmlUtils.WriteStringToXml(writer, "OutputDir", m_OutputDir );
                writer.WriteFullEndElement();  // fin de la racine
			}
		}

        /// <summary>
        /// Returns null, not an empty list, when out.xml does not exist. Callers can therefore tell
        /// "no output produced" apart from "no messages".
        /// </summary>
        public List<Item> LoadResults()
        {
            string filePath = m_OutputDir + @"\" + OUT_FILENAME;
            if (!File.Exists(filePath)) return null;
            return LoadResults(filePath);
        }


		private List<Item> LoadResults(string AXmlFile)
		{
			using (var xmlReader = XmlReader.Create(AXmlFile))
			{
				var document = XElement.Load(xmlReader);

				var messages = document.Element("Messages");
				var ret = new List<Item>();
				var messageElts = messages.Elements("Message");

				foreach (var messageElt in messageElts)
				{
                    var message = new Item();
                    // The timestamp is converted to UTC after it is read, so TimeStampUTC is
                    // normalised whatever kind the parsed value has.
                    message.TimeStampUTC = XmlUtils.ReadXmlEltDateTime(messageElt, "TimeStampUTC").ToUniversalTime();
					message.Subject = XmlUtils.ReadXmlEltStr(messageElt, "Subject");
                    message.From = XmlUtils.ReadXmlEltStr(messageElt, "From");
                    message.To = XmlUtils.ReadXmlEltStr(messageElt, "To");
                    message.BodyText = XmlUtils.ReadXmlEltStr(messageElt, "BodyText");

					var pjsElt = messageElt.Element("PJs");

					if (pjsElt != null)
					{
						foreach (var pjElt in pjsElt.Elements("PJ"))
						{
                            var fileNameAttribute = pjElt.Attribute("FileName");
							// A PJ element without a FileName attribute makes the whole load fail
							// with EGtException instead of skipping that attachment.
							if (fileNameAttribute == null || pjElt.Value == null) throw new EGtException("Malformed {0}", OUT_FILENAME);
							if( message.AddAttachment(fileNameAttribute.Value, pjElt.Value, m_OutputDir) == null ) throw new EGtException("Cannot load attachments {0}", pjElt.Value);							
						}
					}

					ret.Add(message);
				}

                return ret;
			}
            
        }

        public void SaveResults(List<Item> AResults)
        {
            SaveResults( m_OutputDir + @"\" + OUT_FILENAME, AResults);
        }
	
        /// <summary>
        /// Produces the layout LoadResults expects: root/Messages/Message, each with a PJs element,
        /// which is written even when it is empty.
        /// </summary>
        public void SaveResults(string AXmlFile, List<Item> AResults )
		{
			using( XmlWriter writer = XmlUtils.GetNewWriter(AXmlFile, false) )
			{
				writer.WriteStartElement("root");
				writer.WriteStartElement("Messages");

				foreach (var result in AResults)
				{
					writer.WriteStartElement("Message");
					// The "s" format writes a sortable date and time with no time-zone offset.
					XmlUtils.WriteStringToXmlExceptNullValue(writer, "TimeStampUTC", result.TimeStampUTC.ToString("s"));
					XmlUtils.WriteStringToXmlExceptNullValue(writer, "Subject", result.Subject);
                    XmlUtils.WriteStringToXmlExceptNullValue(writer, "To", result.To);
                    XmlUtils.WriteStringToXmlExceptNullValue(writer, "From", result.From);
					XmlUtils.WriteStringToXmlExceptNullValue(writer, "BodyText", result.BodyText);
					

					writer.WriteStartElement("PJs");

					foreach (var pj in result.PJs)
					{
						writer.WriteStartElement("PJ");
						// The attribute holds the original name and the element text holds the
						// stored file name, which matches the arguments LoadResults passes to
						// AddAttachment.
						writer.WriteAttributeString("FileName", pj.OrigFileName);
                        writer.WriteString(pj.FileName);
						writer.WriteFullEndElement();
					}

					// The first call closes PJs and the second closes Message.
					writer.WriteFullEndElement();
					writer.WriteFullEndElement();
				}

				writer.WriteFullEndElement();
				writer.WriteFullEndElement();
			}
		}

		/// <summary>
		/// Defaults to true. Its value is passed to the external step through SaveToXml.
		/// </summary>
		public bool StopOnError
		{
			get { return m_StopOnError; }
			set { m_StopOnError = value; }
		}

		/// <summary>
		/// Defaults to true. Like StopOnError, it takes effect only through the XML written by
		/// SaveToXml.
		/// </summary>
		public bool DeleteMails
		{
			get { return m_DeleteMails; }
			set { m_DeleteMails =value ;}
		}

		public string SubjectContains
		{
			get { return m_SubjectContains; }
			set { m_SubjectContains = value; }
		}

		/// <summary>
		/// Read-only, because both the parameter file and the out.xml lookup depend on it.
		/// </summary>
		public string OutputDir
		{
			get { return m_OutputDir; }
		}
	}
}
