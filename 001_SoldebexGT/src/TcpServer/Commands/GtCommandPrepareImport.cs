/*
 * Does a dry run of a model import: it decodes the request, opens the archive through the shared
 * import base and reports which existing models the archive would replace. The password arrives
 * encrypted with AES under a secret derived by ECDH from the request's first part. ProcessData
 * stores the replaced models in m_ToUpdate, which Execute then counts and serialises. It also
 * rejects the import if the resulting questionnaire or Excel model counts would exceed the
 * licence.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

using Soldebex.GT.Database;
using Soldebex.GT.Actions;

namespace Soldebex.GT.TcpServer.Commands
{
    class GtCommandPrepareImport : GtCommandImportBase
    {
        /// <summary>
        /// Data is the archive bytes; Password stays null unless both encrypted fields are present.
        /// </summary>
        private class CmdParams
        {
            public byte[] Data;
            public string Password;

            public static CmdParams FromParams(string AParams)
            {
                CmdParams prms = new CmdParams();
                // The request has to be exactly two tab-separated parts: base64 UTF-8 text used to
                // derive the shared secret, then an XML document.
                string[] lstParts = AParams.Split('\t');
                if (lstParts.Length != 2)
                    return null;

                byte[] secret = EncryptionHelper.ECDHDeriveSecret(Encoding.UTF8.GetString(Convert.FromBase64String(lstParts[0])));
                XElement root = XElement.Load(XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(lstParts[1]))));
                prms.Data = Convert.FromBase64String(XmlUtils.ReadXmlEltStr(root, "Data"));

                string sCypheredPwd = XmlUtils.ReadXmlEltStr(root, "CypheredPwd", true);
                string sCypheredInit = XmlUtils.ReadXmlEltStr(root, "CypheredInit", true);
                // The password is decrypted only when both the ciphertext and its init value are
                // present; otherwise the archive is opened with no password.
                if (!string.IsNullOrEmpty(sCypheredPwd) && !string.IsNullOrEmpty(sCypheredInit))
                    prms.Password = AES.decypher(sCypheredPwd, secret, sCypheredInit);

                return prms;
            }
        }

        /// <summary>
        /// This is instance state that links ProcessData to Execute and ToXml, so ProcessData has
        /// to run before either of them reads it.
        /// </summary>
        IEnumerable<SmallModel> m_ToUpdate = new List<SmallModel>();

        string ToXml()
        {
            MemoryStream stm;
            using (XmlWriter writer = XmlUtils.GetNewWriter(out stm, false))
            {
                SmallModel.SaveListToXml(writer, m_ToUpdate);
                writer.Close();
                return StringUtils.StreamToString(stm);
            }
        }

        protected override void ProcessData(DB ADB, XElement AData, bool AModels, bool AActions, bool ADefaultMessage, bool AMessages, bool ATriggers)
        {
            // It is reset on every call, so an archive without models reports zero models to
            // replace.
            m_ToUpdate = new List<SmallModel>();

            if (!AModels)
                return;

            XElement eltModels = AData.Element("Models");
            if (eltModels == null)
                throw new EGtCalDataInvalidImportArchive();

            List<SmallModel> lstFmup = new List<SmallModel>();

            foreach (XElement eltModel in eltModels.Elements("Model"))
            {
                // The -1 id and the IMPORT_GT tag are only the values used when building these
                // comparison objects from XML.
                SmallModel ML = Modele.GetSmallFromXml(eltModel, -1, "IMPORT_GT");
                lstFmup.Add(ML);
            }

            List<SmallModel> lstML = SmallModel.GetModelList(ADB);
            // Intersect uses SmallModel's equality and yields the database-side objects. It is
            // also lazy, so it is evaluated again when Count and ToXml run.
            m_ToUpdate = lstML.Intersect(lstFmup);

            Licence cnxLicence = LicenceManager.GetLicence(GTEnvironment.Instance.EnvName);
            // These are the archive models that are new. Except also collapses duplicates, so a
            // model listed twice is counted once.
            IEnumerable<SmallModel> GetExceptRepalced = lstFmup.Except(m_ToUpdate);
            int cntQ = 0;
            int cntX = 0;
            foreach (SmallModel m in lstML)
            {
                if (m.Typ == Modele.MODELE_QST)
                    cntQ++;
                if (m.Typ == Modele.MODELE_XL)
                    cntX++;
            }

            // Example: the licence allows 10 questionnaires, the database holds 8, and the archive
            // has 3 questionnaires of which 1 already exists. That gives 8 + 2 = 10, which passes;
            // one more new questionnaire would give 11 and be refused.
            foreach (SmallModel m in GetExceptRepalced)
            {
                if (m.Typ == Modele.MODELE_QST)
                    cntQ++;
                if (m.Typ == Modele.MODELE_XL)
                    cntX++;
            }

            // A negative licence value means no limit for that type.
            if ((cnxLicence.nQst >= 0 && cntQ > cnxLicence.nQst) ||
                (cnxLicence.nXls >= 0 && cntX > cnxLicence.nXls))
            {
                throw new EGtCommandInsufficientModeleLic();
            }
        }

        public override string Execute(string AParams)
        {
            if (Session.User.Privilege < UserPrivilege.MANAGER)
                throw new EGtCommandInsufficientRights();

            CmdParams cmdParams = CmdParams.FromParams(RemoveSession(AParams));
            if (cmdParams == null)
                throw new EGtInvalidParams();

            DB db = GetCalConnection();

            try
            {
                DoProcessData(db, cmdParams.Data, cmdParams.Password);

                // The response holds the number of models that would be replaced, then their XML
                // list.
                return BuildResponse("OK", m_ToUpdate.Count().ToString(), ToXml());
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
