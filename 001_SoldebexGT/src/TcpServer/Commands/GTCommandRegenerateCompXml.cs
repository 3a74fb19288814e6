/*
 * Rebuilds the stored compartments XML of every questionnaire-type model, without a session check.
 * Inside one transaction it first reads all model ids and blobs into memory. It then reuses one
 * parameterised UPDATE, loading each blob as a Questionnaire and writing back
 * ModeleQST.CompartmentsToXml. Models that fail to load are logged as warnings and left unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using Soldebex.GT.Database;

namespace Soldebex.GT.TcpServer.Commands
{
    internal class GtCommandRegenerateCompXml : GtCommandNoSessionCheck
    {
        private class InnerModel
        {
            public long Id;
            public byte[] Blob;
        }

        public override string Execute(string AParams)
        {
            Database.DB db = GetCalConnection();
            try
            {
                db.BeginTransaction();
                // On chope les modèles
                List<InnerModel> models = new List<InnerModel>();
                // The reader is fully consumed and disposed before the UPDATE runs on the same
                // connection.
                using (DBCommand cmd = db.CreateCommand("SELECT MDL_ID, MDL_BLOB FROM {0} WHERE MDL_TYPE = {1}", 
                    db.GTTableName(GTDBConsts.GTTable.Modele), Modele.MODELE_QST))
                using (DbDataReader reader = cmd.ExecuteReader())
                while(reader.Read())
                {
                    InnerModel modele = new InnerModel();
                    modele.Id = Convert.ToInt64(reader.GetValue(0));
                    modele.Blob = (byte[]) reader.GetValue(1);
                    models.Add(modele);
                }
                // On recré les xml
                string pdBlob = db.SQLMakeParam("MDL_COMPARTMENTS");
                string pdId = db.SQLMakeParam("MDL_ID");
                using (DBCommand cmd = db.CreateCommand("UPDATE {0} SET MDL_COMPARTMENTS = {1} WHERE MDL_ID = {2}", 
                    db.GTTableName(GTDBConsts.GTTable.Modele), pdBlob, pdId))
                {
                    // The parameters are added once in this order, so index 0 is the blob and
                    // index 1 the id, matching the assignments in the loop.
                    cmd.AddParameter(pdBlob);
                    cmd.AddParameter(pdId);
                    foreach(InnerModel model in models)
                    {
                        string errorMsg;
                        QstX.Questionnaire qst = new QstX.Questionnaire();
                        // A load failure only skips that model. The log records the model id, not
                        // errorMsg.
                        if (!qst.LoadFromBytes(model.Blob, QstX.AnswerMode.None, out errorMsg))
                        {
                            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, 
                                "Cannot rebuild compartments for model {0}", model.Id);
                            continue;
                        }
                        byte[] compBlob = ModeleQST.CompartmentsToXml(qst);
                        cmd.Parameters[0].Value = compBlob;
                        cmd.Parameters[1].Value = model.Id;
                        cmd.ExecuteNonQuery();
                        GTEnvironment.Instance.AddToLog(Logs.LogLevel.Info, 
                            "Compartments for model {0} rebuild successfully.", model.Id);
                    }
                }
                // A single commit covers all models, so an exception on any update leaves every
                // change uncommitted.
                db.CommitTransaction();
                return "OK";
            }
            finally
            {
                db.Disconnect();
            }
        }
    }
}
