/*
 * Builds a zip of CSV files for a sent questionnaire, answering an XML request without a session
 * check. It checks the repository GUID, reads the questionnaire's axes values and loads the config
 * of the sync action linked to the sent campaign into a new GTActionLancementCampagne. It keeps
 * only compartments whose PBName is in the client's pattern list and that have no Transpo and no
 * MOName. One CSV per kept compartment goes into a temporary directory, and the zip is returned as
 * base64 while finally removes the directory.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Soldebex.GT.Database;
using Soldebex.GT.QstX;
using Ionic.Zip;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandQstSyncDesc : GtCommandNoSessionCheck
    {
        private class CmdParams
        {
            public string RepoGUID;
            public long CId;
            public long QId;
            public string Data;
        }

        /// <summary>
        /// Reads RepoID, CId, QId and Data from the XML request. Missing ids default to -1, so
        /// absent, zero and negative ids are all refused, as is empty Data. RepoID is only compared
        /// later in Execute.
        /// </summary>
        private CmdParams ParseParams(string AParams)
        {
            CmdParams res = new CmdParams();
            XElement root = StringToXml(AParams);
            res.RepoGUID = XmlUtils.ReadXmlEltStr(root, "RepoID");
            res.CId = XmlUtils.ReadXmlEltInt64(root, "CId", -1);
            if(res.CId <= 0) throw new EGtInvalidParams("Invalid CId = {0}", res.CId);
            res.QId = XmlUtils.ReadXmlEltInt64(root, "QId", -1);
            if(res.QId <= 0) throw new EGtInvalidParams("Invalid QId = {0}", res.QId);
            res.Data = XmlUtils.ReadXmlEltStr(root, "Data");
            if (string.IsNullOrEmpty(res.Data)) throw new EGtInvalidParams();
            return res;
        }

        /// <summary>
        /// The decoded Data is XML whose root holds an items element, and each child's text is one
        /// pattern. For example
        /// &lt;r&gt;&lt;items&gt;&lt;i&gt;A&lt;/i&gt;&lt;i&gt;B&lt;/i&gt;&lt;/items&gt;&lt;/r&gt;
        /// gives [A, B].
        /// </summary>
        private List<string> GetPatternsList(byte[] AXmlBlob)
        {
            List<string> res = new List<string>();
            using (XmlReader reader = XmlReader.Create(new MemoryStream(AXmlBlob)))
            {
                XElement e = XElement.Load(reader);
                XElement items = e.Element("items");
                foreach (XElement item in items.Elements()) res.Add(item.Value);
                return res;
            }
        }

        /// <summary>
        /// Two lookups run in turn: first the sent campaign's ACT_SYNC_ID, then that action's
        /// ACT_CONFIG blob. A missing row or a NULL value at either step raises the same "not
        /// available" error. Execute calls this before it reads CompartmentsDatas.
        /// </summary>
        private void LoadActionConfig(Actions.GTActionLancementCampagne AAction, long ACsntId)
        {
            long actionId = 0;
            byte[] cfgBlob = null;
            using (DBCommand cmd = AAction.dbCal.CreateCommand("SELECT ACT_SYNC_ID FROM {0} WHERE CSNT_ID={1}", 
                AAction.dbCal.GTTableName(GTDBConsts.GTTable.CampagneSent), ACsntId))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                if(!reader.Read()) throw new EGtException("Synchonization not available");
                object val = reader.GetValue(0);
                if(val == null || Convert.IsDBNull(val)) throw new EGtException("Synchonization not available");
                actionId = Convert.ToInt64(val);
            }
            using (DBCommand cmd = AAction.dbCal.CreateCommand("SELECT ACT_CONFIG FROM {0} WHERE ACT_ID={1}",
                AAction.dbCal.GTTableName(GTDBConsts.GTTable.Action), actionId))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                if(!reader.Read()) throw new EGtException("Synchonization not available");
                object val = reader.GetValue(0);
                if(val == null || Convert.IsDBNull(val)) throw new EGtException("Synchonization not available");
                cfgBlob = (byte[]) val;
            }
            
            AAction.LoadConfig(actionId, cfgBlob);
        }

        /// <summary>
        /// Unlike in QstSync, the values are read without a column-usage filter and are not sorted.
        /// A missing row or a NULL blob raises not-found.
        /// </summary>
        private AxesValues GetAxesValues(Database.DB ADB, long AQId)
        {
            using (DBCommand cmd = ADB.CreateCommand("SELECT QSNT_KV_AXES_VALUES FROM {0} WHERE QSNT_ID = {1}", 
                ADB.GTTableName(GTDBConsts.GTTable.QstSent), AQId))
            {
                object val = cmd.ExecuteScalar();
                if (val != null && !Convert.IsDBNull(val)) return AxesValues.GetNewFromXml((byte[]) val);
                throw new EGtCalDataNotFound("Cannot found QstSent {0}", AQId);
            }
        }

        /// <summary>
        /// Copies only the columns whose names are in ACompColumns, in reader order. For example,
        /// reader columns A, B, C with the set {C, A} give CSV columns A then C. NULL becomes an
        /// empty cell and values are formatted with the IO culture. The file is written as UTF-8
        /// with ';' separators and '"' quotes.
        /// </summary>
        private void WriteData(DbDataReader AReader, HashSet<string> ACompColumns, string AFileName)
        {
            StringCsvLineOrganized data = new StringCsvLineOrganized(true);
            HashSet<int> usedCols = new HashSet<int>();
            for(int i = 0; i < AReader.FieldCount; i ++)
            {
                string colName = AReader.GetName(i);
                if (!ACompColumns.Contains(colName)) continue;
                data.AddColumn(colName, "");
                usedCols.Add(i);
            }
            // With no matching column the reader is not read, but the file is still saved.
            if (usedCols.Count > 0) while (AReader.Read())
            {
                List<string> line = new List<string>();
                for(int i = 0; i < AReader.FieldCount; i ++)
                {
                    if(!usedCols.Contains(i)) continue;
                    object val = AReader.GetValue(i);
                    if (Convert.IsDBNull(val) || val == null) line.Add("");
                    else line.Add(Convert.ToString(val, GTEnvironment.Instance.IOCultureInfo));
                }
                data.AddLine(line, "");
            }
            data.SaveToFile(AFileName, GTEnvironment.Instance.IOCultureInfo, Encoding.UTF8, ';', '"');
        }

        /// <summary>
        /// The column names kept are the compartment's specific columns. The rows come from the
        /// kernel's left outer join on the compartment's source table and order, given the
        /// questionnaire's axes values. The reader is disposed once the CSV is written.
        /// </summary>
        private void ProcessCompartmentData(Actions.GTActionLancementCampagne AAction, 
            Actions.GTActionQstOrXLSX.CompartmentData AData, AxesValues AKVValues, string AFileName)
        {
            HashSet<string> colNames = new HashSet<string>();
            foreach (Column col in AData.Compartment.GetSpecificColumns())
                colNames.Add(col.Name);

            bool total;
            using(DbDataReader reader = AAction.Kernel.DoLeftOuterJoin(AData.SrcTable, AData.Order.ToArray(), null, -1, 
                       AKVValues, out total, null))
                // On n'a pas besoin de conserver les trivial, puisqu'on n'envoie pas les 
                // questions dont on n'a pas besoin.
                WriteData(reader, colNames, AFileName);
        }

        public override string Execute(string AParams)
        {
            CmdParams cmdParams = ParseParams(AParams);
            Database.DB.DBParams calParams = GTEnvironment.Instance.Config.calDBParams;
            Database.DB.DBParams cliParams = GTEnvironment.Instance.Config.cliDBParams;
            Actions.GTActionLancementCampagne act = null;
            // The working directory comes from IOUtils.GetNextDirName on TmpDir\syncDesc. It is
            // created before the try and deleted in finally together with its CSV files.
            string tmpDirName = GTEnvironment.Instance.Config.Dirs.TmpDir + "\\syncDesc";
            string tmpDirName2 = IOUtils.GetNextDirName(tmpDirName);
            IOUtils.CreateDirectory(tmpDirName2, true);
            try
            {
                act = new Actions.GTActionLancementCampagne(calParams, cliParams, -1);
                string guid = act.dbCal.GetRepoGUID();
                // The GUID is compared only after the action has opened its database connection.
                if(cmdParams.RepoGUID != guid) throw new EGtInvalidRepoGUID(cmdParams.RepoGUID, guid);
                AxesValues axesValues = GetAxesValues(act.dbCal, cmdParams.QId);
                LoadActionConfig(act, cmdParams.CId);
                List<string> patterns = GetPatternsList(Convert.FromBase64String(cmdParams.Data));
                // The loop runs backwards so that RemoveAt never shifts entries not yet visited.
                // For example, with 3 entries where indexes 2 and 0 are rejected, index 2 goes
                // first and index 1 stays in place.
                for (int i = act.CompartmentsDatas.Count - 1; i >= 0; i--)
                {
                    Actions.GTActionQstOrXLSX.CompartmentData compData = act.CompartmentsDatas[i];
                    if (compData.Compartment.Transpo != null || !string.IsNullOrEmpty(compData.Compartment.MOName) ||
                        !patterns.Contains(compData.Compartment.PBName)) 
                            act.CompartmentsDatas.RemoveAt(i);
                }
                // The kernel SQL is initialised after filtering and before any join runs.
                act.Kernel.InitializeSQL(act.dbCal);
                byte[] resData = null;
                using (ZipFile zip = new ZipFile())
                {
                    foreach (Actions.GTActionQstOrXLSX.CompartmentData compData in act.CompartmentsDatas)
                    {
                        // The file is named after PBName with no extension, and the empty folder
                        // argument stores it at the zip root.
                        string fileName = tmpDirName2 + "\\" + compData.Compartment.PBName;
                        ProcessCompartmentData(act, compData, axesValues, fileName);
                        zip.AddFile(fileName, "");
                    }
                    // The zip is saved to disk, read back as bytes and deleted, all inside the
                    // using and before the response is built.
                    string zipPath = tmpDirName2 + "\\desc.zip";
                    zip.Save(zipPath);
                    resData = IOUtils.FileToBytes(zipPath);
                    IOUtils.DeleteFile(zipPath);
                }
                return BuildResponse("OK", Convert.ToBase64String(resData));
            }
            finally
            {
                if(act != null) act.Dispose();
                IOUtils.DeleteDirectory(tmpDirName2);
            }
        }
    }
}
