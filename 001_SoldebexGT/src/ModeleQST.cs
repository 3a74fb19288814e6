/*
 * Handles questionnaire models: a loaded blob is upgraded by an external tool, parsed as a
 * Questionnaire and turned into a Compartments XML document in m_CompartmentsXML, which
 * CheckBeforeInsertUpdate requires. SmallModel reads a light list of all models with their project
 * names and writes it as XML. Its equality and hash use only the model name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using Soldebex.GT.Database;
using Soldebex.GT.Processes;
using Soldebex.GT.QstX;

namespace Soldebex.GT
{
  internal class ModeleQST : Modele
  {
    /// <summary>
    /// Writes one Compartment element: Sync as 1 or 0, then the MO, PB and TR names when not null,
    /// CannotHaveTable only when it holds, and an Axes list with one Axis per full column.
    /// </summary>
    protected static void CompartmentToXml(XmlWriter AWriter, Compartment AComp)
    {
      AWriter.WriteStartElement("Compartment");
      AWriter.WriteAttributeString("Sync", (AComp.IsSynchronizable ? "1" : "0"));

      XmlUtils.WriteStringToXmlExceptNullValue(AWriter, "MO", AComp.MOName);
      XmlUtils.WriteStringToXmlExceptNullValue(AWriter, "PB", AComp.PBName);
      XmlUtils.WriteStringToXmlExceptNullValue(AWriter, "TR", AComp.TranspoName);

      // 23/03/2016 : ajout attribut CannotHaveTable pour cas KeysInTranspo
      if (AComp.IsRootPB() && AComp.PB.HasKeyInTranspo())
        // On ne stocke que si true
        XmlUtils.WriteBoolToXml(AWriter, "CannotHaveTable", true);

      AWriter.WriteStartElement("Axes");
      foreach (Column Axis in AComp.GetFullColumns())
      {
        AWriter.WriteStartElement("Axis");
        AWriter.WriteAttributeString("Name", Axis.Name);
        AWriter.WriteEndElement();
      }
      AWriter.WriteFullEndElement();

      AWriter.WriteFullEndElement();
    }


    internal override void PostProcessBlobFromXml()
    {
      // With no blob there is nothing to upgrade, and m_CompartmentsXML is left as it was.
      if (m_Blob == null)
        return;

      // Le fichier qst contenu dans le blob est peut-être dans une ancienne version qui n'est pas compatible avec XQDes
      string outMessages;
      string fileName = Path.GetTempFileName();
      try
      {
        // Écriture dans un fichier temporaire
        IOUtils.SaveBytesToFile(fileName, m_Blob);

        // Mise à jour du questionnaire dans la forme interne actuelle (si nécessaire)
        ExternProcess.QstToolsParams p = new ExternProcess.QstToolsParams();
        // Input and output are the same path, so the tool upgrades the file in place and the blob
        // is then reloaded from it.
        p.QstInPath = fileName;
        p.QstOutPath = fileName;
        ExternProcess.RunQstTools(ExternProcess.QstToolsAction.taUpgrade, p, out outMessages);

        // On remplace le contenu du Blob par le contenu du fichier temporaire
        m_Blob = IOUtils.FileToBytes(fileName);
      }
      finally
      {
        // The temporary file is removed even when the tool or a file read throws.
        IOUtils.DeleteFile(fileName);
      }

      Questionnaire q = new Questionnaire();
      // A blob that still fails to load aborts with the loader's messages instead of storing
      // partial compartments.
      if (!q.LoadFromBytes(m_Blob, AnswerMode.None, out outMessages))
        throw new EGtCalDataQstLoad(outMessages);

      m_CompartmentsXML = CompartmentsToXml(q);
    }

    protected override void CheckUseValidationAddress()
    {
      // Fails when e-mail address validation is off and the current environment's licence has nRep
      // at zero or above; a negative nRep lets it pass.
      if (!m_UserAddrValidation && LicenceManager.GetLicence(GTEnvironment.Instance.EnvName).nRep >= 0)
        throw new EGtCalDataUseMandatoryEMailValidation("EMail address validation mandatory for restricted licences");
    }

    protected override void CheckBeforeInsertUpdate()
    {
      // Refuses to save a model whose compartments XML was never built, for example when
      // PostProcessBlobFromXml returned early on a null blob.
      if (m_CompartmentsXML == null)
        throw new EGtCalDataInvalidData("m_CompartmentsXML == null");
    }

    public ModeleQST()
    {
      m_Type = MODELE_QST;
    }

    public override void FromDB(DB ADB, long AMId, bool ALoadBlob, bool ALoadMessages, bool ALoadExcel)
    {
      base.FromDB(ADB, AMId, ALoadBlob, ALoadMessages, ALoadExcel);
      // The base load sets m_Type from the stored row, so a row of another type loaded through
      // this class is rejected here.
      if (m_Type != MODELE_QST)
        throw new EGtCalDataTypeMismatch("Model type mismatch: {0} vs {1}", m_Type, MODELE_QST);
    }

    public static byte[] CompartmentsToXml(Questionnaire AQst)
    {
      MemoryStream ms;
      using (XmlWriter writer = XmlUtils.GetNewWriter(out ms, false))
      {
        writer.WriteStartElement("Compartments");

        foreach (Compartment comp in AQst.Tree.ToList())
        {
          CompartmentToXml(writer, comp);
        }

        writer.WriteFullEndElement();
        writer.Flush();
        writer.Close();
        // The writer is flushed and closed first, so the memory stream holds the whole document
        // before it is read back and re-encoded as UTF-8.
        return System.Text.Encoding.UTF8.GetBytes(StringUtils.StreamToString(ms));
      }
    }
  }

  public class SmallModel : IEquatable<SmallModel>
  {
    public readonly long MId;
    public readonly string Name;
    public readonly int Typ;
    public readonly long ProjectId;
    public readonly string ProjectName;

    public SmallModel(long AMId, string AName, int ATyp, long AProjectId, string AProjectName)
    {
      MId = AMId;
      Name = AName;
      Typ = ATyp;
      ProjectId = AProjectId;
      ProjectName = AProjectName;
    }

    public static List<SmallModel> GetModelList(DB ADB)
    {
      List<SmallModel> res = new List<SmallModel>();
      // The left join keeps models that have no matching project row.
      using (DBCommand cmd = ADB.CreateCommand(String.Format("SELECT MDL_ID, MDL_NAME, MDL_TYPE, M.PJT_ID, PJT_NAME FROM {0} M LEFT JOIN {1} P ON P.PJT_ID = M.PJT_ID", ADB.GTTableName(GTDBConsts.GTTable.Modele), ADB.GTTableName(GTDBConsts.GTTable.Project))))
      {
        using (System.Data.Common.DbDataReader dr = cmd.ExecuteReader())
        {
          while (dr.Read())
          {
            // A model without a project has PJT_ID -1 and no PJT_NAME (read as "", as Modele.FromDB does).
            SmallModel model = new SmallModel(Convert.ToInt64(dr.GetValue(0)), dr.GetString(1), Convert.ToInt32(dr.GetValue(2)), Convert.ToInt64(dr.GetValue(3)), dr.IsDBNull(4) ? "" : dr.GetString(4));
            res.Add(model);
          }
          return res;
        }
      }
    }

    public static void SaveListToXml(System.Xml.XmlWriter AWriter, IEnumerable<SmallModel> AModels)
    {
      AWriter.WriteStartElement("Models");
      foreach (SmallModel model in AModels)
      {
        AWriter.WriteStartElement("Model");
        AWriter.WriteAttributeString("MId", model.MId.ToString());
        AWriter.WriteAttributeString("Type", model.Typ.ToString());
        AWriter.WriteAttributeString("ProjectId", model.ProjectId.ToString());
        AWriter.WriteAttributeString("ProjectName", model.ProjectName);
        AWriter.WriteString(model.Name);
        AWriter.WriteFullEndElement();
      }
      AWriter.WriteFullEndElement();
    }


    /// <summary>
    /// Hash and Equals use only Name, so two entries with the same name but different MId count as
    /// equal, for example in a HashSet.
    /// </summary>
    public override int GetHashCode()
    {
      return Name.GetHashCode();
    }

    #region IEquatable<SmallModel> Members

    public bool Equals(SmallModel M)
    {
      return Name.Equals(M.Name);
    }

    #endregion

  }
}
