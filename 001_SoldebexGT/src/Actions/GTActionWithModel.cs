/*
 * Base for actions tied to a model. LoadConfig fetches the model, builds it as the type chosen by
 * ModelClass (Modele by default), lets OnModelLoaded react, then hands the configuration XML to
 * LoadFromXml, so overrides of LoadFromXml see a loaded Model. The other members are helpers for
 * subclasses: they read sorting and selection elements from a configuration and look up a default
 * message.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using static Soldebex.GT.Database.DB;
using Soldebex.GT.Processes;
using Soldebex.GT.Database;

namespace Soldebex.GT.Actions
{
    abstract class GTActionWithModel : GTAction
    {
        private Modele m_Model;
        /// <summary>
        /// Turns each Sort element under Sorting into an OrderInfo for ATable. The element text
        /// names the column, which must be non-empty and a column of the table; a Direction
        /// attribute of 0 means descending, and any other value ascending. For example, text NAME
        /// with Direction 1 gives NAME ascending. Without a Sorting element the list is empty.
        /// </summary>
        protected static List<OrderInfo> SortingFromXml(DBTable ATable, XElement ARoot)                                         
        { 
            var result = new List<OrderInfo>();
            var sorting = ARoot.Element("Sorting");
            if (sorting != null)
            {
                var tableCols = ATable.GetListColumns();
                foreach(var oneSort in sorting.Elements("Sort"))
                {
                    var ordInfo = new OrderInfo();
                    ordInfo.Table = ATable;
                    if(oneSort.Value != null)                                                                           
                        ordInfo.FieldName = oneSort.Value;
                    if (string.IsNullOrEmpty(ordInfo.FieldName))
                        throw new EGtActionInvalidConfig("Empty sort field name");

                    if (!tableCols.Contains(ordInfo.FieldName))
                        throw new EGtActionInvalidConfig("Invalid sort field {0}: not found in table {1}", ordInfo.FieldName, ATable.Name);

                    ordInfo.Direction = XmlUtils.ReadXmlAttrInt32(oneSort, "Direction") == 0 ? OrderDirection.Desc : OrderDirection.Asc;
                    result.Add(ordInfo);
                }
            }
            return result;
        } 
        protected virtual void LoadFromXml(byte[] AXmlData)                                                     
        {
            using (MemoryStream mStrm = new MemoryStream(AXmlData))
            {
                using (XmlReader reader = XmlReader.Create(mStrm))
                {
                    var root = XElement.Load(reader);
                    LoadFromXml(root);
                }
            }
        }

        protected virtual void LoadFromXml(XElement rootNode)                                                   
        {
        }

        protected virtual void OnModelLoaded()
        { }
        protected virtual Type ModelClass()
        {
            return null;
        }

        /// <summary>
        /// Reads each VS element into axis values with its E attribute as the stored address. Only
        /// the link column and diffusion axes are kept; they are removed back to front so RemoveAt
        /// does not skip entries, then sorted by column name so equal selections end up in the same
        /// order. When a key repeats, the first address stays.
        /// </summary>
        protected Dictionary<AxesValues, string> GetSelectedKeyAxesValues(XElement ARoot, string ACARALink)
        {
            var result = new Dictionary<AxesValues, string>();
            foreach (var elt in ARoot.Elements("VS"))
            {
                var vals = new AxesValues();
                var redir = XmlUtils.ReadXmlAttrStr(elt, "E");
                vals.LoadFromXml(elt);
                // remove links other that key axes or link axis
                for (int i = vals.Count - 1; i >= 0; i--)
                {
                    var curVal = vals[i];
                    if (curVal.ColName != ACARALink && ((curVal.ColUsage & ColumnUsage.cuAxeDiffusion) == 0))
                        vals.RemoveAt(i);
                }
                vals.SortByColumnNames(true);
                if (!result.ContainsKey(vals))
                    result.Add(vals, redir);
            }
            return result;
        }
        /// <summary>
        /// Like GetSelectedKeyAxesValues, but keeps every column and no address; duplicates
        /// collapse in the set.
        /// </summary>
        protected HashSet<AxesValues> GetSelectedAxesValues(XElement ARoot)
        {
            var result = new HashSet<AxesValues>();
            foreach (var elt in ARoot.Elements("VS"))
            {
                var vals = new AxesValues();
                vals.LoadFromXml(elt);
                vals.SortByColumnNames(true);
                result.Add(vals);
            }
            return result;
        }

        /// <summary>
        /// Throws when the model has no message of the given type.
        /// </summary>
        protected Message GetMessageDefault(MessageType AType)
        {
            Message msg;
            msg = Message.GetFirstMessage(this.dbCal, AType, this.Model.Id);
            if (msg == null)
                throw new EGtCalDataNotFound("No message for action {0}", this.Name);

            return msg;
        }

        protected GTActionWithModel() : base()
        {

        }
        public GTActionWithModel(DBParams calParams, DBParams cliParams, long AId)
            : base(calParams, cliParams, AId)
        {
        }

        /// <summary>
        /// The model is loaded and OnModelLoaded runs before LoadFromXml, so configuration parsing
        /// can rely on the model.
        /// </summary>
        public override void LoadConfig(string AName, long AIdMdl, XElement rootNode)
        {
            base.LoadConfig(AName, AIdMdl, rootNode);

            Type mdlClass = this.ModelClass();
            if (mdlClass == null)
                mdlClass = typeof(Modele);

            this.Name = AName;
            this.m_Model = (Modele)Activator.CreateInstance(mdlClass);
            this.m_Model.FromDB(dbCal, AIdMdl, true, true, true);
            OnModelLoaded();

            this.LoadFromXml(rootNode);
        }
        /// <summary>
        /// Reads the model id and action name for AId, throwing if no such action exists, then
        /// continues with the configuration bytes.
        /// </summary>
        public override void LoadConfig(long AId, byte[] AConfig)
        {
            long idMdl;
            string name;
            using (var cmd = dbCal.CreateCommand(String.Format("SELECT MDL_ID, ACT_NAME FROM {0} WHERE ACT_ID={1}", this.dbCal.GTTableName(GTDBConsts.GTTable.Action), AId)))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                        throw new EGtCalDataNotFound("Not action with Id = {0}", AId);
                    idMdl = Convert.ToInt64(reader.GetValue(0));
                    name = reader.GetString(1);
                }
            }
            m_Id = AId;
            LoadConfig(name, idMdl, AConfig);
        }

        public Modele Model 
        { 
            get 
            { 
                return this.m_Model; 
            } 
        }
 
    }
}
