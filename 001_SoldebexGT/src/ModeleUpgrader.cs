/*
 * Re-runs the questionnaire upgrade on every stored questionnaire model and writes back the
 * upgraded blob, its rebuilt compartments XML and a blob name with the .qstx extension.
 */
using System.Collections.Generic;
using System.IO;

using Soldebex.GT.Database;

namespace Soldebex.GT
{
  public sealed class ModeleUpgrader
  {
    public static void ProcessUpgrade(DB ADB)
    {
      List<long> mids = new List<long>();
      using (DBCommand cmd = ADB.CreateCommand(string.Format("SELECT MDL_ID FROM {0} WHERE MDL_TYPE = {1}", ADB.GTTableName(GTDBConsts.GTTable.Modele), Modele.MODELE_QST)))
      {
        using (System.Data.Common.DbDataReader dr = cmd.ExecuteReader())
        {
          while (dr.Read())
            mids.Add(System.Convert.ToInt64(dr.GetValue(0)));
        }
      }
      // All ids are read and the reader is closed before any model is reloaded or updated through
      // the same DB.
      foreach (long mid in mids)
      {
        Modele m = ModeleFactory.GetNewModele(Modele.MODELE_QST);
        m.FromDB(ADB, mid, true, true, false);
        m.PostProcessBlobFromXml();
        using (DBCommand cmd = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Modele, "MDL_ID", mid,
                                                           "MDL_BLOB",
                                                           "MDL_COMPARTMENTS",
                                                           "MDL_BLOBNAME"))
        {
          cmd.Parameters[0].Value = m.Blob;
          cmd.Parameters[1].Value = m.CompartmentsXML;
          // Path.ChangeExtension replaces only the last extension, so model.qst becomes
          // model.qstx.
          cmd.Parameters[2].Value = Path.ChangeExtension(m.BlobName, ".qstx");
          cmd.ExecuteNonQuery();
        }
      }
    }
  }
}
