/*
 * Models one project row and moves it between the project table, XML and other Project instances.
 * FromXml and FromDB fill an instance, and ToXml writes it out with the image as base64. InsertDB,
 * UpdateDB and DeleteDB change the table, with InsertDB taking its id from the project sequence.
 * CreateOrGet and CreateFromProject look a project up by name and insert one when none exists. The
 * publication, template and action counts and the manager rights flag are set only through
 * properties and written only to XML; this code never reads or stores them in the database.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Xml;
using System.Xml.Linq;

using Soldebex.GT.Database;

namespace Soldebex.GT
{
    class Project : GTNamedObject
    {
        private string m_Description = "";

        private byte[] m_ImgBlob;
        private int m_DefaultImgIdx;
        private int m_NbPublications;
        private int m_NbTemplates;
        private int m_NbActions;

        /// <summary>
        /// Defaults to true, so ToXml writes HasManagerRights as 1 unless a caller clears it.
        /// </summary>
        private bool m_ManagerRights = true;

        /// <summary>
        /// Table and Sequence tell the GTNamedObject base which table and id sequence belong to
        /// projects.
        /// </summary>
        public override GTDBConsts.GTTable Table()
        {
            return GTDBConsts.GTTable.Project;
        }

        public override GTDBConsts.GTSequence Sequence()
        {
            return GTDBConsts.GTSequence.Project;
        }

        public Project()
        {
        }

        /// <summary>
        /// Maps each project name to its id. Rows come in ascending id order, so defaultPrjId gets
        /// the smallest id, or stays 0 for an empty table; Dictionary.Add throws if two projects
        /// share a name.
        /// </summary>
        public static Dictionary<string, long> GetProjectDictionary(DB ADB
            , out long defaultPrjId
            )
        {
            Dictionary<string, long> dict = new Dictionary<string, long>();
            defaultPrjId = 0;

            using (DBCommand command = ADB.CreateCommand(string.Format
                    ("SELECT PJT_NAME, PJT_ID FROM {0} P ORDER BY PJT_ID"
                    , ADB.GTTableName(GTDBConsts.GTTable.Project))))
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string pjtLabel = reader.GetString(0);
                        long pjtId = reader.GetInt64(1);
                        if (defaultPrjId == 0)
                        {
                            defaultPrjId = pjtId;
                        }
                        dict.Add(pjtLabel, pjtId);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// The id comes from AId, not from the Id element that ToXml writes.
        /// </summary>
        public static Project FromXml(XElement root, long AId)
        {
            Project aprj = new Project();
            aprj.m_Id = AId;
            aprj.Name = XmlUtils.ReadXmlEltStr(root, "Name");
            aprj.m_Description = XmlUtils.ReadXmlEltStr(root, "Description", true);
            aprj.m_DefaultImgIdx = XmlUtils.ReadXmlEltInt32(root, "ImageIndex");
            string base64Str = XmlUtils.ReadXmlEltStr(root, "Data");
            if (!string.IsNullOrEmpty(base64Str))
            {
                aprj.m_ImgBlob = Convert.FromBase64String(base64Str);
                // The size is whole kilobytes by integer division: with a limit of 1, a 2047-byte
                // image gives 1 and passes, while 2048 bytes gives 2 and throws.
                long imgSizekos = aprj.m_ImgBlob.Length / 1024;
                long maximgSizekos = GTEnvironment.Instance.Config.ImageMaxSizeKo;
                if (imgSizekos > maximgSizekos)
                {
                    throw new EGtImageExceedsMaxSizeException(string.Format(
                        "Project image of {0} kB exceeds maximum image size of {1} kB.", imgSizekos, maximgSizekos));
                }
            }
            return aprj;
        }

        /// <summary>
        /// Writes child elements only, with no enclosing element, which the caller opens and
        /// closes; numbers are written as text and HasManagerRights as 1 or 0.
        /// </summary>
        public void ToXml(XmlWriter AWriter, bool ASaveImage)
        {
            XmlUtils.WriteStringToXml(AWriter, "Id", this.Id.ToString());
            XmlUtils.WriteStringToXml(AWriter, "Name", this.Name);
            XmlUtils.WriteStringToXml(AWriter, "Description", m_Description);
            XmlUtils.WriteStringToXml(AWriter, "ImageIndex", this.ImageIndex.ToString());
            XmlUtils.WriteStringToXml(AWriter, "NbPublications", m_NbPublications.ToString());
            XmlUtils.WriteStringToXml(AWriter, "NbTemplates", m_NbTemplates.ToString());
            XmlUtils.WriteStringToXml(AWriter, "NbActions", m_NbActions.ToString());
            XmlUtils.WriteStringToXml(AWriter, "HasManagerRights", m_ManagerRights ? "1" : "0");
            // The image goes into a CDATA section as base64, the form FromXml decodes from the
            // Data element.
            if (ASaveImage && m_ImgBlob != null)
            {
                AWriter.WriteStartElement("Data");
                AWriter.WriteCData(Convert.ToBase64String(m_ImgBlob));
                AWriter.WriteFullEndElement();
            }
        }

        public void ToXml(XmlWriter AWriter)
        {
            this.ToXml(AWriter, true);
        }

        #region Gestion base de données
        /// <summary>
        /// Takes a new id from the project sequence before inserting, stores it on the instance and
        /// returns it.
        /// </summary>
        public long InsertDB(DB ADB)
        {
            this.m_Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Project);

            // An empty image counts as none, and PJT_IMAGE is then left out of the insert, so the
            // column gets the table's default.
            if (m_ImgBlob != null && m_ImgBlob.Length != 0)
            {
                object blob = m_ImgBlob;
                using (DBCommand command = ADB.CreateInsertCommand(GTDBConsts.GTTable.Project
                    , new string[] { "PJT_ID", "PJT_NAME", "PJT_IMAGE_INDEX", "PJT_IMAGE", "PJT_DESC" }))
                {
                    command.Parameters[0].Value = this.Id;
                    command.Parameters[1].Value = this.Name;
                    command.Parameters[2].Value = m_DefaultImgIdx;
                    command.Parameters[3].Value = blob;
                    command.Parameters[4].Value = m_Description;
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                using (DBCommand command = ADB.CreateInsertCommand(GTDBConsts.GTTable.Project
                    , new string[] { "PJT_ID", "PJT_NAME", "PJT_IMAGE_INDEX", "PJT_DESC" }))
                {
                    command.Parameters[0].Value = Id;
                    command.Parameters[1].Value = Name;
                    command.Parameters[2].Value = m_DefaultImgIdx;
                    command.Parameters[3].Value = m_Description;
                    command.ExecuteNonQuery();
                }
            }
            return m_Id;
        }

        /// <summary>
        /// Checks that the row exists first, so a missing project raises EGtCalDataNotFound instead
        /// of the update changing nothing.
        /// </summary>
        public void UpdateDB(DB ADB, bool keepCurrentBlob)
        {
            using (DBCommand command = ADB.CreateCommand(string.Format("SELECT PJT_NAME FROM {0} WHERE PJT_ID = {1}"
                , ADB.GTTableName(GTDBConsts.GTTable.Project)
                , this.Id)))
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find project {0}", this.Id);
                    }
                }
            }


            // Leaves PJT_IMAGE out of the update so the stored image stays as it is, which suits
            // an instance loaded without its image.
            if (keepCurrentBlob)
            {
                using (DBCommand command = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Project, "PJT_ID", this.m_Id
                    , new string[] { "PJT_NAME", "PJT_IMAGE_INDEX", "PJT_DESC" }))
                {
                    command.Parameters[0].Value = this.Name;
                    command.Parameters[1].Value = m_DefaultImgIdx;
                    command.Parameters[2].Value = m_Description;
                    command.ExecuteNonQuery();
                }

            }
            else
            {
                // Here the image column is always overwritten: an absent or empty image is passed
                // as null, replacing any stored image.
                object blob = null;
                if (m_ImgBlob != null && m_ImgBlob.Length != 0)
                {
                    blob = m_ImgBlob;
                }

                using (DBCommand command = ADB.CreateUpdateCommand(GTDBConsts.GTTable.Project, "PJT_ID", this.m_Id
                    , new string[] { "PJT_NAME", "PJT_IMAGE_INDEX", "PJT_IMAGE", "PJT_DESC" }))
                {
                    command.Parameters[0].Value = this.Name;
                    command.Parameters[1].Value = this.m_DefaultImgIdx;
                    command.Parameters[2].Value = blob;
                    command.Parameters[3].Value = m_Description;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes by id without loading the project; an unknown id deletes nothing and raises no
        /// error here.
        /// </summary>
        public static void DeleteDB(DB ADB, long APId)
        {
            using (DBCommand command = ADB.CreateCommand(
                string.Format("DELETE FROM {0} WHERE PJT_ID = {1}"
                    , ADB.GTTableName(GTDBConsts.GTTable.Project)
                    , APId)))
            {
                command.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Reads name, description and image index, plus the image when ALoadImage appends
        /// PJT_IMAGE as the fourth column, index 3.
        /// </summary>
        public void FromDB(DB ADB, long APId, bool ALoadImage)
        {
            string extraFields = "";
            if (ALoadImage)
            {
                extraFields = ", PJT_IMAGE";
            }

            using (DBCommand command = ADB.CreateCommand(
                string.Format("SELECT PJT_NAME, PJT_DESC, PJT_IMAGE_INDEX {0} FROM {1} P WHERE PJT_ID = {2}"
                    , extraFields, ADB.GTTableName(GTDBConsts.GTTable.Project), APId)))
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find project {0}", APId);
                    }
                    object blob = null;
                    if (ALoadImage)
                    {
                        blob = reader.GetValue(3);
                    }

                    m_Id = APId;
                    this.Name = reader.GetString(0);

                    // A NULL description keeps the current value, which is "" on a new instance.
                    if (!reader.IsDBNull(1))
                    {
                        m_Description = reader.GetString(1);
                    }
                    // Convert.ToInt32 accepts whatever numeric type the provider returns for the
                    // index column.
                    m_DefaultImgIdx = Convert.ToInt32(reader.GetValue(2));
                    // Without ALoadImage, any image on the instance is cleared, so a following
                    // UpdateDB needs keepCurrentBlob set to keep the stored image.
                    if (ALoadImage && blob != null && !Convert.IsDBNull(blob))
                    {
                        m_ImgBlob = (byte[])blob;
                    }
                    else
                    {
                        m_ImgBlob = null;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the model's project id in the model table and loads that project through FromDB;
        /// an unknown model id throws EGtCalDataNotFound.
        /// </summary>
        public void FromModelId(DB ADB, long AMId, bool ALoadImage)
        {
            using (DBCommand command = ADB.CreateCommand(
                string.Format("SELECT PJT_ID FROM {0} M WHERE MDL_ID = {1}"
                    , ADB.GTTableName(GTDBConsts.GTTable.Modele)
                    , AMId)))
            {
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        throw new EGtCalDataNotFound("Cannot find model {0}", AMId);
                    }
                    this.FromDB(ADB, Convert.ToInt64(reader.GetValue(0)), ALoadImage);
                }
            }
        }

        /// <summary>
        /// Returns the project with that name, loaded without its image, or inserts a new one with
        /// the given name and description, no image and image index 0. The name goes in as a
        /// parameter, and only an id above 0 counts as found.
        /// </summary>
        public static Project CreateOrGet(DB ADB, string pjtName, string pjtDesc)
        {
            long pid = -1;
            string param = ADB.SQLMakeParam("PJT_NAME");
            using (DBCommand command = ADB.CreateCommand(
                string.Format("SELECT PJT_ID FROM {0} WHERE PJT_NAME = {1}"
                    , ADB.GTTableName(GTDBConsts.GTTable.Project)
                    , param)))
            {
                command.AddParameter(param, pjtName);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        pid = Convert.ToInt64(reader.GetValue(0));
                    }
                }
            }
            if (pid > 0)
            {
                Project pjt = new Project();
                pjt.FromDB(ADB, pid, false);
                return pjt;
            }

            //Création nouveau projet
            Project newProject = new Project()
            {
                Name = pjtName,
                Description = pjtDesc
            };
            // InsertDB has already set the id on the instance; this stores the same value again.
            newProject.Id = newProject.InsertDB(ADB);

            return newProject;
        }

        /// <summary>
        /// Inserts a copy of aProject, image included, only when no project has its name; an
        /// existing project is left untouched, and the new id is not returned.
        /// </summary>
        public static void CreateFromProject(DB ADB, Project aProject)
        {
            long pid = -1;
            string param = ADB.SQLMakeParam("PJT_NAME");
            using (DBCommand command = ADB.CreateCommand(
                string.Format("SELECT PJT_ID FROM {0} WHERE PJT_NAME = {1}"
                    , ADB.GTTableName(GTDBConsts.GTTable.Project)
                    , param)))
            {
                command.AddParameter(param, aProject.Name);
                using (DbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        pid = Convert.ToInt64(reader.GetValue(0));
                    }
                }
            }
            if (pid == -1)
            {
                //Création nouveau projet
                Project newProject = new Project()
                {
                    Name = aProject.Name,
                    Description = aProject.Description,
                    ImageIndex = aProject.ImageIndex,
                    ImageBlob = aProject.ImageBlob
                };
                newProject.InsertDB(ADB);
            }
        }
        #endregion
        #region Accesseurs
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
        public int ImageIndex
        {
            get { return m_DefaultImgIdx; }
            set { m_DefaultImgIdx = value; }
        }
        public byte[] ImageBlob
        {
            get { return m_ImgBlob; }
            set { m_ImgBlob = value; }
        }
        public int NbPublications
        {
            get { return m_NbPublications; }
            set { m_NbPublications = value; }
        }
        public int NbTemplates
        {
            get { return m_NbTemplates; }
            set { m_NbTemplates = value; }
        }
        public int NbActions
        {
            get { return m_NbActions; }
            set { m_NbActions = value; }
        }
        public bool ManagerRights
        {
            get { return m_ManagerRights; }
            set { m_ManagerRights = value; }
        }
        #endregion
    }
}
