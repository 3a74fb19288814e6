/*
 * Creates a new action by copying the parameters of an existing ACT_LAUNCH_CAMP action, for users
 * at DEVELOPER level or higher. Inside one transaction it reads the source action, picks an unused
 * "Restit" name and rewrites the XML parameter blob. The rewrite switches the tagged file name to
 * .xlsx, drops PublicationFlags and appends a Params block that switches on mail sending and
 * zipping. It then inserts the new action and returns its id.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Xml;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandQstRestitActionFromLancement : GtCommandAction
    {
        /// <summary>
        /// Builds a name no other action uses: "Restit X" if free, otherwise "Restit X (1)",
        /// "Restit X (2)" and so on. For example, with "Restit Q" and "Restit Q (1)" taken, the
        /// source name Q yields "Restit Q (2)". The source action's own name is left out of the
        /// check.
        /// </summary>
        private string GetNewName(Database.DB ADB, long ASrcId, string ASrcName)
        {
            System.Collections.Generic.HashSet<string> existingNames = new System.Collections.Generic.HashSet<string>();
            using (Database.DBCommand cmd = ADB.CreateCommand("SELECT ACT_NAME FROM {0} WHERE ACT_ID <> {1}", ADB.GTTableName(GTDBConsts.GTTable.Action), ASrcId))
            using (DbDataReader reader = cmd.ExecuteReader())
            while (reader.Read())
            {
                string aName = Convert.ToString(reader.GetValue(0));
                // Null and empty names are skipped; the set would ignore duplicates anyway.
                if (!string.IsNullOrEmpty(aName) && !existingNames.Contains(aName))
                    existingNames.Add(aName);
            }
            string desiredName = string.Format("Restit {0}", ASrcName);
            if (!existingNames.Contains(desiredName))
                return desiredName;
            int suffix = 0;
            do
            {
                suffix ++;
                desiredName = string.Format("Restit {0} ({1})", ASrcName, suffix);
            } while (existingNames.Contains(desiredName));
            return desiredName;
        }

        public override string Execute(string AParams)
        {
            // Privilege levels are compared by order, so DEVELOPER and every higher level pass.
            if (Session.User.Privilege < UserPrivilege.DEVELOPER)
                throw new EGtCommandInsufficientRights();
            long srcActId;
            if (!long.TryParse(RemoveSession(AParams), out srcActId))
                throw new EGtInvalidParams();

            Database.DB db = GetCalConnection();
            try
            {
                // Reading the source, choosing the name and inserting all happen in this one
                // transaction.
                db.BeginTransaction();
                int actType;
                string actName, actDescription;
                long mdlId, syncId;
                bool nonExec, visible;
                byte[] blob = Actions.GTActionFactory.GetActionParams(db, srcActId, out actType, out actName, out actDescription, out mdlId, out syncId, out nonExec, out visible);
                // Only launch actions can be the source. The message reports the source type next
                // to 6, the type value used for the insert below.
                if (actType != Actions.GTAction.ACT_LAUNCH_CAMP)
                    throw new EGtInvalidParams("Cannot copy params from an action of type {0} to type {1}",
                        actType, 6);

                actName = GetNewName(db, srcActId, actName);
                MemoryStream ms = new MemoryStream(blob);
                XmlDocument doc = new XmlDocument();
                doc.Load(ms);

                // Only the value of the first child of TaggedQstName is rewritten. For example
                // "survey.xml" becomes "survey.xlsx", and "survey" with no extension also becomes
                // "survey.xlsx".
                XmlNode taggedName = doc.DocumentElement.SelectSingleNode("TaggedQstName");
                if (taggedName != null && taggedName.ChildNodes.Count >= 1)
                {
                    string s = taggedName.ChildNodes[0].Value;
                    s = Path.ChangeExtension(s, ".xlsx");
                    taggedName.ChildNodes[0].Value = s;
                }

                // PublicationFlags is dropped from the copy only when the root holds it directly.
                XmlNode pubNode = doc.DocumentElement.SelectSingleNode("PublicationFlags");
                if (pubNode != null) 
                    doc.DocumentElement.RemoveChild(pubNode);

                // Params goes in as the last child of the root and carries DoSendMails and
                // DoZipFiles, each set to the text "1".
                XmlElement paramsElt = doc.CreateElement("Params");
                XmlElement sendElt = doc.CreateElement("DoSendMails");
                sendElt.AppendChild(doc.CreateTextNode("1"));
                paramsElt.AppendChild(sendElt);
                XmlElement zipElt = doc.CreateElement("DoZipFiles");
                zipElt.AppendChild(doc.CreateTextNode("1"));
                paramsElt.AppendChild(zipElt);
                doc.DocumentElement.AppendChild(paramsElt);

                MemoryStream s2;
                // The document is saved through the project writer into stream s2. The stream's
                // text is then re-encoded as UTF-8 bytes to become the new blob.
                using (XmlWriter wr = XmlUtils.GetNewWriter(out s2, false))
                {
                    doc.Save(wr);
                    wr.Close();
                    blob = System.Text.Encoding.UTF8.GetBytes(StringUtils.StreamToString(s2));
                }
                // The new action belongs to the current user and keeps the source description and
                // model. Its type value is 6 and the remaining arguments are fixed values.
                long id = Actions.GTAction.InsertDB(db, Session.User, actName, actDescription, 
                    mdlId, 6, 
                    blob, 0, false, true);

                // The commit comes only after the insert, so an exception at any earlier step
                // leaves nothing committed, and finally closes the connection.
                db.CommitTransaction();
                return BuildResponse("OK", id.ToString());
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
