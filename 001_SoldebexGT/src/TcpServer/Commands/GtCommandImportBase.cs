/*
 * Unpacks an import archive and checks its header before a subclass handles the payload.
 * DoProcessData calls ExtractData, which writes the bytes to a temporary file, opens that file as
 * a zip with the given password and copies the entry export.xml into memory. The temporary file is
 * deleted whether or not extraction succeeds. The XML root must contain Export and Datas elements.
 * Export supplies a database version and five 0/1 flags, and ProcessData receives the Datas
 * element together with those flags.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Database;
using Ionic.Zip;

namespace Soldebex.GT.TcpServer.Commands
{
    abstract class GtCommandImportBase : GtCommand
    {
        /// <summary>
        /// Subclasses receive the Datas element and the decoded flags; by this point the version
        /// and the flags have already been checked.
        /// </summary>
        protected abstract void ProcessData(DB ADB, XElement AData, bool AModels, bool AActions, bool ADefaultMessage, bool AMessages, bool ATriggers);

        private MemoryStream ExtractData(byte[] AData, String password)
        {
            MemoryStream dataStm = null;
            string sFilename = Path.GetTempFileName();
            try
            {
                //Save zip data to temp file
                IOUtils.SaveBytesToFile(sFilename, AData);

                // ZipFile reads from a path, which is why the bytes are written to a temporary
                // file first.
                using (ZipFile z = new ZipFile(sFilename))
                {
                    z.Password = password;
                    foreach (ZipEntry entry in z.Entries)
                    {
                        // Names are compared exactly and case-sensitively, so an export.xml inside
                        // a folder is not found and the archive is rejected.
                        if (entry.FileName == "export.xml")
                        {
                            dataStm = new MemoryStream();
                            entry.Extract(dataStm);
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Runs even when the password is wrong or the zip is corrupt, so no temporary file
                // is left behind.
                IOUtils.DeleteFile(sFilename);
            }

            if (dataStm == null)
                throw new EGtCalDataInvalidImportArchive();

            return dataStm;
        }

        protected void DoProcessData(DB ADB, byte[] AData, string password)
        {
            MemoryStream dataStm = ExtractData(AData, password);
            // Extract leaves the position at the end of the written data, and XmlReader would read
            // nothing without this rewind.
            dataStm.Position = 0;

            using (XmlReader reader = XmlReader.Create(dataStm))
            {
                XElement eltRoot = XElement.Load(reader);

                XElement eltExport = eltRoot.Element("Export");
                if (eltExport == null) throw new EGtCalDataInvalidImportArchive();

                XElement eltDatas = eltRoot.Element("Datas");
                if (eltDatas == null) throw new EGtCalDataInvalidImportArchive();

                int nDBVersion = XmlUtils.ReadXmlEltInt32(eltExport, "DBVersion");
                // Archives from a database version older than I_MIN_IMPORT_DB_VERSION are refused;
                // newer ones are accepted.
                if (nDBVersion < GTDBConsts.I_MIN_IMPORT_DB_VERSION)
                    throw new EGtCalDataInvalidImportDBVersion(nDBVersion);

                // Each flag counts as set only when its value is nonzero, with 0 passed as the
                // fallback.
                bool bMessageDefault = XmlUtils.ReadXmlEltInt32(eltExport, "DefaultMessages", 0) != 0;

                bool bModels = XmlUtils.ReadXmlEltInt32(eltExport, "Models", 0) != 0;
                bool bActions = XmlUtils.ReadXmlEltInt32(eltExport, "ModelActions", 0) != 0;
                bool bMessages = XmlUtils.ReadXmlEltInt32(eltExport, "ModelMessages", 0) != 0;
                bool bTriggers = XmlUtils.ReadXmlEltInt32(eltExport, "ModelTriggers", 0) != 0;

                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, string.Format("Import base : doprocessdata : {0}", bModels));
                // Model actions depend on models, so an archive that flags actions without models
                // is invalid.
                if (bActions && !bModels)
                    throw new EGtCalDataInvalidImportArchive();

                ProcessData(ADB, eltDatas, bModels, bActions, bMessageDefault, bMessages, bTriggers);
            }
        }
    }
}
