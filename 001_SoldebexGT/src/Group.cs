/*
 * Represents a user group stored in the Group table, with an id, a name, a 128-bit Rights set, a
 * default flag and a list of model/filter couples kept in the LGMF table. Groups are loaded from
 * the database, optionally joined with their filters, or from XML written by SaveListToXml.
 * InsertDeleteUpdateGroups writes changes back: it deletes first, then inserts or updates, and it
 * rewrites each saved group's filter rows in full. Rows whose GRP_DEFAULT is true are excluded
 * from the delete and update statements.
 */
namespace Soldebex.GT
{
    using Soldebex.GT.Database;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Diagnostics.CodeAnalysis;
    using System.Xml;

    public class Group : GTNamedObject
    {
        public override GTDBConsts.GTTable Table()
        {
            return GTDBConsts.GTTable.Group;
        }

        public override GTDBConsts.GTSequence Sequence()
        {
            return GTDBConsts.GTSequence.Group;
        }

        /// <summary>
        /// Built from the stored bit string. It stays null for groups read by LoadFromXml with
        /// AIDsOnly set, so Rights then returns null.
        /// </summary>
        private Rights m_Rights;
        /// <summary>
        /// Starts as true. LoadFromXml never reads the Default attribute back, so groups rebuilt
        /// from XML keep true; database loads overwrite it with GRP_DEFAULT.
        /// </summary>
        private bool m_Default = true;

        #region Local Utility Class
        /// <summary>
        /// One couple corresponds to one LGMF row: a model together with the item filter that
        /// applies to it for this group.
        /// </summary>
        internal class ModeleFilterCouple
        {
            public Modele Model;
            public ItemFilter Filter;
        }
        #endregion

        /// <summary>
        /// Filled by GetGroupsFromDB with filters requested, or by LoadFromXml.
        /// InsertDeleteUpdateGroups writes the whole list back after deleting the group's old LGMF
        /// rows.
        /// </summary>
        private readonly List<ModeleFilterCouple> m_ModeleFilters = new List<ModeleFilterCouple>();
        public const string DEF_GESTIONNAIRE = "Gestionnaire";
        public const string DEF_GESTIONNAIRE_SUIVI = "Gestionnaire de suivi";
        public const string DEF_VIEWONLY = "Visualiseur";
        public const string DEF_VALIDATORONLY = "Valideur";
        public const string DEF_REPLIER = "Répondant";

        #region [Constructor(s)]
        /// <summary>
        /// 1 - Constructeur d'un objet Group chargé depuis
        /// la base de données.
        /// </summary>
        /// <param name="AId"></param>
        /// <param name="AName"></param>
        /// <param name="ARightsStr"></param>
        /// <param name="privilege"></param>
        public Group(long AId, string AName, string ARightsStr, UserPrivilege privilege)
        {
            // Used for rows read from the database. Rights.FromBitString throws EGtException when
            // the string is empty or longer than 128 characters.
            m_Id = AId;
            Name = AName;
            // The rightmost character is bit 0. A shorter string is left-padded with '0' first.
            // For example, "101" sets bits 0 and 2 and clears all the others.
            m_Rights = Rights.FromBitString(ARightsStr);
            // This stored value is replaced as soon as Rights.Privilege() runs, because that
            // method derives the privilege from the bits. SaveListToXml and
            // InsertDeleteUpdateGroups both write the derived value.
            m_Rights.setPrivilege(privilege);
        }
        #endregion

        /// <summary>
        /// Constructeur par défaut, utilisé pour le chargement depuis XML.
        /// </summary>
        private Group()
        {
        }

        public Rights Rights => m_Rights;

        #region [Method(s)]
        /// <summary>
        /// Writes one Groups element containing a Group element per group. GId, Rights (the
        /// 128-character bit string), Default and Privilege are written as attributes, and Name as
        /// a child element. WriteFullEndElement makes every element close with an explicit end tag,
        /// even when it is empty.
        /// </summary>
        public static void SaveListToXml(XmlWriter AWriter, List<Group> AGroups)
        {
            AWriter.WriteStartElement("Groups");
            foreach (Group lGroup in AGroups)
            {
                AWriter.WriteStartElement("Group");
                AWriter.WriteAttributeString("GId", lGroup.Id.ToString());
                AWriter.WriteAttributeString("Rights", lGroup.Rights.ToString());
                AWriter.WriteAttributeString("Default", (lGroup.m_Default ? "1" : "0"));
                AWriter.WriteAttributeString("Privilege", ((int)lGroup.Rights.Privilege()).ToString());

                XmlUtils.WriteStringToXml(AWriter, "Name", lGroup.Name);

                // The Filters element is omitted when a group has no couples; LoadFromXml accepts
                // its absence.
                if (lGroup.m_ModeleFilters.Count > 0)
                {
                    AWriter.WriteStartElement("Filters");

                    foreach (ModeleFilterCouple lCouple in lGroup.m_ModeleFilters)
                    {
                        AWriter.WriteStartElement("Model");
                        // Type and the model name are written here, but LoadFromXml reads back
                        // only MId.
                        AWriter.WriteAttributeString("MId", lCouple.Model.Id.ToString());
                        AWriter.WriteAttributeString("Type", lCouple.Model.Type.ToString());
                        XmlUtils.WriteStringToXml(AWriter, "Name", lCouple.Model.Name);

                        AWriter.WriteStartElement("ItemFilter");
                        XmlUtils.WriteStringToXml(AWriter, "TableName", lCouple.Filter.TableName);
                        XmlUtils.WriteStringToXml(AWriter, "AxeFilterIdentifiant", lCouple.Filter.AxeIdent);
                        XmlUtils.WriteStringToXml(AWriter, "AxesFiltrants", lCouple.Filter.AxesFiltrantsToString());
                        AWriter.WriteFullEndElement();

                        AWriter.WriteFullEndElement();
                    }
                    AWriter.WriteFullEndElement();
                }
                AWriter.WriteFullEndElement();
            }
            AWriter.WriteFullEndElement();
        }

        /// <summary>
        /// A null root yields an empty list. With AIDsOnly set, only GId is read, so Name is unset
        /// and Rights is null. Otherwise Rights and Name are read, but the Default and Privilege
        /// attributes are not.
        /// </summary>
        public static List<Group> LoadFromXml(System.Xml.Linq.XElement ARoot,
            bool AIDsOnly)
        {
            var lGroups = new List<Group>();

            if (ARoot == null)
                return lGroups;

            foreach (System.Xml.Linq.XElement lGroupNode in ARoot.Elements("Group"))
            {
                Group lGroup = new Group();
                // The group is added to the list before its fields are read and is then filled in
                // place.
                lGroups.Add(lGroup);
                lGroup.m_Id = XmlUtils.ReadXmlAttrInt64(lGroupNode, "GId");

                if (!AIDsOnly)
                {
                    lGroup.m_Rights = Rights.FromBitString(XmlUtils.ReadXmlAttrStr(lGroupNode, "Rights"));
                    lGroup.Name = XmlUtils.ReadXmlEltStr(lGroupNode, "Name");

                    System.Xml.Linq.XElement lFilterNode = lGroupNode.Element("Filters");
                    if (lFilterNode != null)
                    {
                        foreach (System.Xml.Linq.XElement lModelNode in lFilterNode.Elements("Model"))
                        {
                            ModeleFilterCouple lCouple = new ModeleFilterCouple();

                            // The model is rebuilt from its id with type 0. Its name is left
                            // unset, so a later save from this object writes type 0 and no model
                            // name.
                            lCouple.Model = new Modele(XmlUtils.ReadXmlAttrInt64(lModelNode, "MId"),
                                0);

                            System.Xml.Linq.XElement lItemFNode = lModelNode.Element("ItemFilter");

                            // Each filter keeps a reference to the group that owns it.
                            lCouple.Filter = new ItemFilter(
                                lGroup,
                                XmlUtils.ReadXmlEltStr(lItemFNode, "TableName"),
                                XmlUtils.ReadXmlEltStr(lItemFNode, "AxeFilterIdentifiant"),
                                XmlUtils.ReadXmlEltStr(lItemFNode, "AxesFiltrants"));

                            lGroup.ModeleFilters.Add(lCouple);
                        }
                    }
                }
            }
            return lGroups;
        }

        public static void DeleteDB(DB ADB, long AId)
        {
            DefaultDeleteDB(ADB, GTDBConsts.GTTable.Group, AId);
        }

        /// <summary>
        /// Matches the argument against GRP_NAME, not against a privilege column. It returns 0 when
        /// no row matches; when several rows share the name, the loop keeps the id from the last
        /// row read.
        /// </summary>
        public static long GetGroupIdForPrivilege(DB ADB, string priv)
        {
            long result = 0L;

            // The value goes through a bound parameter; only the placeholder name produced by
            // SQLMakeParam is formatted into the SQL text.
            string p_GRP_NAME = ADB.SQLMakeParam("GRP_NAME");
            using (DBCommand lCommand = ADB.CreateCommand(
                string.Format("SELECT G.GRP_ID FROM {0} G WHERE G.GRP_NAME = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.Group), p_GRP_NAME)))
            {
                lCommand.AddParameter(p_GRP_NAME, priv);
                using (DbDataReader lDataReader = lCommand.ExecuteReader())
                    while (lDataReader.Read())
                    {
                        result = Convert.ToInt64(lDataReader.GetValue(0));
                    }
            }

            return result;
        }
        
        /// <summary>
        /// Without filters, this runs a single query on the Group table. With filters, it runs one
        /// query joining Group, LGMF and Modele and folds the joined rows back into one Group per
        /// id.
        /// </summary>
        public static List<Group> GetGroupsFromDB(DB ADB, bool AGetFilters)
        {
            List<Group> lResult = new List<Group>();

            if (!AGetFilters)
            {
                using (DBCommand lCommand = ADB.CreateCommand(string.Format(
                    "SELECT G.GRP_ID, G.GRP_NAME, G.GRP_RIGHTS, G.GRP_DEFAULT, G.GRP_PRIVILEGE FROM {0} G",
                    ADB.GTTableName(GTDBConsts.GTTable.Group))))
                using (DbDataReader lDataReader = lCommand.ExecuteReader())
                    while (lDataReader.Read())
                    {
                        long lGid = Convert.ToInt64(lDataReader.GetValue(0));

                        object privilege = lDataReader.GetValue(4);
                        // Convert.ToInt32(null) returns 0, so a NULL GRP_PRIVILEGE becomes
                        // UserPrivilege value 0 instead of throwing.
                        if (Convert.IsDBNull(privilege))
                            privilege = null;
                        Group lNewGroup = new Group(lGid, lDataReader.GetString(1), lDataReader.GetString(2), (UserPrivilege)Convert.ToInt32(privilege));
                        // Convert.ToBoolean accepts either a boolean or a numeric column value,
                        // where zero means false.
                        lNewGroup.m_Default = Convert.ToBoolean(lDataReader.GetValue(3));
                        lResult.Add(lNewGroup);
                    }
            }
            else
            {
                // The value -1 is a sentinel for "no group yet". Because the query orders rows by
                // GRP_ID, every row of one group is contiguous, so a new Group is created only
                // when the id changes. For example, rows (5, model A), (5, model B), (7, NULL)
                // give group 5 with two couples and group 7 with none.
                long lLastGroupId = -1L;
                Group lCurGroup = null;

                using (DBCommand lCommand = ADB.CreateCommand(string.Format(
                    "SELECT G.GRP_ID, G.GRP_NAME, G.GRP_RIGHTS, G.GRP_DEFAULT, G.GRP_PRIVILEGE, " +
                    " F.MDL_ID, M.MDL_TYPE, M.MDL_NAME, " +
                    " F.GMF_TABLEFILTER, F.GMF_AXEFILTERIDENTIFIANT, F.GMF_AXESFILTRANTS " +
                    "FROM {0} G LEFT OUTER JOIN {1} F ON G.GRP_ID = F.GRP_ID " +
                    " LEFT OUTER JOIN {2} M ON M.MDL_ID = F.MDL_ID ORDER BY G.GRP_ID",
                    ADB.GTTableName(GTDBConsts.GTTable.Group),
                    ADB.GTTableName(GTDBConsts.GTTable.LGMF),
                    ADB.GTTableName(GTDBConsts.GTTable.Modele))))
                using (DbDataReader lDataReader = lCommand.ExecuteReader())
                    while (lDataReader.Read())
                    {
                        long lGid = Convert.ToInt64(lDataReader.GetValue(0));

                        if (lLastGroupId != lGid)
                        {
                            object privilege = lDataReader.GetValue(4);
                            if (Convert.IsDBNull(privilege))
                                privilege = null;
                            lCurGroup = new Group(lGid, lDataReader.GetString(1), lDataReader.GetString(2), (UserPrivilege)Convert.ToInt32(privilege));
                            lCurGroup.m_Default = Convert.ToBoolean(lDataReader.GetValue(3));
                            lResult.Add(lCurGroup);
                            lLastGroupId = lGid;
                        }

                        // The outer join still returns a row, with a NULL MDL_ID, for a group
                        // without filters. That row creates the group and adds no couple.
                        object lMdlId = lDataReader.GetValue(5);
                        if (!Convert.IsDBNull(lMdlId))
                        {
                            ModeleFilterCouple lCouple = new ModeleFilterCouple();

                            long lMId = Convert.ToInt64(lMdlId);

                            lCouple.Model = new Modele(lMId,
                                Convert.ToInt32(lDataReader.GetValue(6)));
                            lCouple.Model.Name = lDataReader.GetString(7);
                            // Convert.ToString turns a DBNull filter column into an empty string,
                            // so the filter receives "" rather than null.
                            lCouple.Filter = new ItemFilter(lCurGroup,
                                Convert.ToString(lDataReader.GetValue(8)),
                                Convert.ToString(lDataReader.GetValue(9)),
                                Convert.ToString(lDataReader.GetValue(10)));

                            lCurGroup.m_ModeleFilters.Add(lCouple);
                        }
                    }
            }

            return lResult;
        }

        /// <summary>
        /// Deletions run first. Then each group in AToAddOrUpdate is inserted when its Id is 0 and
        /// updated otherwise, and its LGMF filter rows are written afresh.
        /// </summary>
        public static void InsertDeleteUpdateGroups(DB ADB, List<Group> AToDelete, List<Group> AToAddOrUpdate)
        {
            string p_GRP_ID = ADB.SQLMakeParam("GRP_ID");
            string p_GRP_RIGHTS = ADB.SQLMakeParam("GRP_RIGHTS");
            string p_GRP_NAME = ADB.SQLMakeParam("GRP_NAME");
			string p_GRP_PRIVILEGE = ADB.SQLMakeParam("GRP_PRIVILEGE");
			string p_GRP_DEFAULT = ADB.SQLMakeParam("GRP_DEFAULT");

            if (AToDelete.Count > 0)
            {
                // The condition GRP_DEFAULT <> true makes default groups undeletable here.
                // Deleting one matches no row and raises no error.
                using (DBCommand lDeleteCommand = ADB.CreateCommand(string.Format(
                    "DELETE FROM {0} WHERE GRP_ID = {1} AND GRP_DEFAULT <> {2}",
                    ADB.GTTableName(GTDBConsts.GTTable.Group),
                    p_GRP_ID, p_GRP_DEFAULT)))
                {
                    DbParameter lParamDeleteId = lDeleteCommand.AddParameter(p_GRP_ID);
                    DbParameter lParamDeleteDefault = lDeleteCommand.AddParameter(p_GRP_DEFAULT);
                    foreach (Group lGd in AToDelete)
                    {
                        lParamDeleteId.Value = lGd.Id;
                        lParamDeleteDefault.Value = true;
                        lDeleteCommand.ExecuteNonQuery();
                    }
                }
            }

            // Returning at this point avoids creating the four commands when there is nothing to
            // save.
            if(AToAddOrUpdate.Count == 0)
            {
                return;
            }

            // The commands are declared outside the try block so that the finally block can
            // dispose whichever of them were created before any failure.
            DBCommand lInsertCommand = null;
            DBCommand lUpdateCommand = null;
            DBCommand lDeleteLGMFCommand = null;
            DBCommand lInsertLGMFCommand = null;

            try
            {
                lInsertCommand = ADB.CreateInsertCommand(GTDBConsts.GTTable.Group,
                    new string[] { "GRP_ID", "GRP_NAME", "GRP_RIGHTS", "GRP_DEFAULT", "GRP_PRIVILEGE" });

                // The filters of an existing group are replaced wholesale: its LGMF rows are
                // deleted, and the current couples are inserted again below.
                lDeleteLGMFCommand = ADB.CreateCommand(string.Format(
                    "DELETE FROM {0} WHERE GRP_ID = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.LGMF), p_GRP_ID));

                lDeleteLGMFCommand.AddParameter(p_GRP_ID);

                // Like the delete, this statement skips default groups. The LGMF delete and insert
                // still run for those groups, however, so their filters are replaced even though
                // their name and rights are not.
                lUpdateCommand = ADB.CreateCommand(string.Format(
            @"UPDATE {0} SET GRP_NAME = {1}, GRP_RIGHTS = {2}, GRP_PRIVILEGE = {3} WHERE GRP_ID = {4} AND GRP_DEFAULT <> {5}",
                    ADB.GTTableName(GTDBConsts.GTTable.Group),
                    p_GRP_NAME, p_GRP_RIGHTS, p_GRP_PRIVILEGE, p_GRP_ID, p_GRP_DEFAULT));
                // The parameters are filled by index below, so the order added here must match the
                // index used there.
                lUpdateCommand.AddParameter(p_GRP_NAME);
                lUpdateCommand.AddParameter(p_GRP_RIGHTS);
				lUpdateCommand.AddParameter(p_GRP_PRIVILEGE);
                lUpdateCommand.AddParameter(p_GRP_ID);
				lUpdateCommand.AddParameter(p_GRP_DEFAULT);

                lInsertLGMFCommand = ADB.CreateInsertCommand(GTDBConsts.GTTable.LGMF,
                    new string[] {"GRP_ID", "MDL_ID", "GMF_TABLEFILTER", "GMF_AXEFILTERIDENTIFIANT", "GMF_AXESFILTRANTS"});

                foreach (Group lGr in AToAddOrUpdate)
                {
                    // An Id of 0 marks a group that has not been saved yet. It takes the next
                    // Group sequence value, and that value is written back into the object so the
                    // caller sees the new id.
                    if (lGr.Id == 0)
                    {
                        lGr.m_Id = ADB.GetNextSequenceVal(GTDBConsts.GTSequence.Group);

                        // These indices follow the column order given to CreateInsertCommand
                        // above, so the two must change together.
                        lInsertCommand.Parameters[0].Value = lGr.Id;
                        lInsertCommand.Parameters[1].Value = lGr.Name;
                        lInsertCommand.Parameters[2].Value = lGr.Rights.ToString();
                        // New rows are stored with GRP_DEFAULT false, which keeps them open to
                        // later updates and deletes through this method.
                        lInsertCommand.Parameters[3].Value = false;
						// Privilege() recomputes the privilege from the rights bits at this point.
						lInsertCommand.Parameters[4].Value = (int)lGr.Rights.Privilege();
						lInsertCommand.ExecuteNonQuery();
                    }
                    else
                    {
                        lUpdateCommand.Parameters[0].Value = lGr.Name;
                        lUpdateCommand.Parameters[1].Value = lGr.Rights.ToString();
						lUpdateCommand.Parameters[2].Value = (int)lGr.Rights.Privilege();
						lUpdateCommand.Parameters[3].Value = lGr.Id;
                        lUpdateCommand.Parameters[4].Value = true;
                        lUpdateCommand.ExecuteNonQuery();

                        lDeleteLGMFCommand.Parameters[0].Value = lGr.Id;
                        lDeleteLGMFCommand.ExecuteNonQuery();
                    }

                    // This runs for new and updated groups alike. For an updated group it follows
                    // the deletion of its old LGMF rows, so duplicates are not accumulated.
                    foreach (ModeleFilterCouple lCouple in lGr.ModeleFilters)
                    {
                        lInsertLGMFCommand.Parameters[0].Value = lGr.Id;
                        lInsertLGMFCommand.Parameters[1].Value = lCouple.Model.Id;
                        lInsertLGMFCommand.Parameters[2].Value = lCouple.Filter.TableName;
                        lInsertLGMFCommand.Parameters[3].Value = lCouple.Filter.AxeIdent;
                        lInsertLGMFCommand.Parameters[4].Value = lCouple.Filter.AxesFiltrantsToString();
                        lInsertLGMFCommand.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (lInsertCommand != null)
                    lInsertCommand.Dispose();
                if (lUpdateCommand != null)
                    lUpdateCommand.Dispose();
                if (lDeleteLGMFCommand != null)
                    lDeleteLGMFCommand.Dispose();
                if (lInsertLGMFCommand != null)
                    lInsertLGMFCommand.Dispose();
            }
        }

        /// <summary>
        /// Returns -1 when no group has this name. When several do, it returns the id from the
        /// first row read.
        /// </summary>
        public static long GetGroupIdByName(DB ADB, String name)
        {
            string p_GRP_NAME = ADB.SQLMakeParam("GRP_NAME");
            using (DBCommand lCommand = ADB.CreateCommand(string.Format(
                "SELECT GRP_ID FROM {0} WHERE GRP_NAME = {1}",
                ADB.GTTableName(GTDBConsts.GTTable.Group), p_GRP_NAME)))
            {
                lCommand.AddParameter(p_GRP_NAME, name);
                using (DbDataReader lDataReader = lCommand.ExecuteReader())
                    if (lDataReader.Read())
                        return Convert.ToInt64(lDataReader.GetValue(0));
            }
            return -1;
        }

        /// <summary>
        /// Exposes the live list rather than a copy; LoadFromXml adds couples through it.
        /// </summary>
        internal List<ModeleFilterCouple> ModeleFilters => m_ModeleFilters;
        #endregion
    }
}
