/*
 * Replaces a user's model-group assignments. Execute parses the user id and the XML and requires
 * MANAGER privilege or above. In one transaction it deletes the user's existing assignments with
 * User.DeleteMGUDB and inserts one LMGU row for each model-group pair in the XML. The licence then
 * rechecks users, and the transaction commits.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

using Soldebex.GT.Database;
using Soldebex.GT.TcpServer;
using static Soldebex.GT.Logs;
using Soldebex.GT.GtOnline;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandEditUserRights : GtCommand
    {
        class CmdParams
        {
            public long Id;
            public string DataXml;

            /// <summary>
            /// Splits at the first tab only; a missing tab or an id that is not numeric returns
            /// null. For example "3", a tab and the XML give Id 3.
            /// </summary>
            public static CmdParams FromParams(string AParams)
            {
                CmdParams vCmdParams = new CmdParams();
                int vPos = AParams.IndexOf('\t');
                if (vPos < 0)
                {
                    return null;
                }
                if (!long.TryParse(AParams.Remove(vPos), out vCmdParams.Id))
                {
                    return null;
                }
                vCmdParams.DataXml = AParams.Substring(vPos + 1);

                return vCmdParams;
            }
        }

        /// <summary>
        /// Maps each Model element's MId to the GId values of its nested Group elements. A model
        /// that appears twice makes Dictionary.Add throw an ArgumentException, and a model with no
        /// groups maps to an empty list that inserts nothing.
        /// </summary>
        Dictionary<long, List<long> > GetDictionnaryFromXml(XElement ARoot)
        {
            Dictionary<long, List<long>> vDict = new Dictionary<long, List<long>>();
            foreach (var eModel in ARoot.Elements("Model"))
            {
                long vMdlId = XmlUtils.ReadXmlAttrInt64(eModel, "MId");
                List<long> vGrpIds = new List<long>();
                foreach (var eGrpId in eModel.Elements("Group"))
                {
                    vGrpIds.Add(XmlUtils.ReadXmlAttrInt64(eGrpId, "GId"));
                }
                vDict.Add(vMdlId, vGrpIds);
            }
            return vDict;
        }

        public override string Execute(string AParams)
        {
            CmdParams vCommandParams = CmdParams.FromParams(RemoveSession(AParams));
            if (vCommandParams == null)
            {
                throw new EGtInvalidParams();
            }

            // Check Rights
            if (Session.User.Privilege < UserPrivilege.MANAGER)
            {
                throw new EGtCommandInsufficientRights();
            }

            DB vCalDB = GetCalConnection();
            try
            {
                vCalDB.BeginTransaction();
                // The XML is parsed before the old rows are deleted, so a parse failure throws
                // before the existing assignments are touched.
                var vMdlGrp = GetDictionnaryFromXml(StringToXml(vCommandParams.DataXml));

                User.DeleteMGUDB(vCalDB, vCommandParams.Id);

                // One insert command, with parameters in the listed column order, is reused for
                // every pair; for example, model 4 with groups 1 and 2 inserts (Id, 4, 1) and (Id,
                // 4, 2).
                using (var vCmd = vCalDB.CreateInsertCommand(GTDBConsts.GTTable.LMGU, new string[] { "USR_ID", "MDL_ID", "GRP_ID" }))
                {
                    foreach (var kvForModel in vMdlGrp)
                    {
                        long vMdlId = kvForModel.Key;
                        foreach (var vGrpId in kvForModel.Value)
                        {
                            vCmd.Parameters[0].Value = vCommandParams.Id;
                            vCmd.Parameters[1].Value = vMdlId;
                            vCmd.Parameters[2].Value = vGrpId;
                            vCmd.ExecuteNonQuery();
                        }
                    }
                }

                // The licence check sees the new assignments within the transaction, so a failure
                // blocks the commit.
                LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).CheckUsersVsLicence(vCalDB);
                vCalDB.CommitTransaction();

                return "OK";
            }
            finally
            {
                vCalDB.Disconnect();
            }
        }
    }
}
