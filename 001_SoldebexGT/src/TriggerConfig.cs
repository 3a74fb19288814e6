/*
 * Holds a trigger's settings and copies them to and from XML. The settings are a source action
 * with its filtering table, two statement dates, the chosen diffusion axes and the sequence
 * entries to fire. FromXml refills the lists from a root element. ToXml writes the same layout
 * back and, when given a database, adds action names looked up by id. The root-level
 * ActionDiffusionAxis list is written by ToXml but not read by FromXml.
 */
using Soldebex.GT.Actions;
using Soldebex.GT.Database;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT
{
    public class TriggerConfig
    {
        public long SourceActionId;
        public string SourceActionName;
        public string FilteringValuesTable;

        public SourceDateArrete FilteringStatmentDate = new SourceDateArrete();
        public SourceDateArrete OutStatmentDate = new SourceDateArrete();
        public List<SequenceEntry> Entries = new List<SequenceEntry>();
        public List<ActionDiffusionAxis> ActionDiffusionAxis = new List<ActionDiffusionAxis>();
        public List<string> SelectedDiffusionAxis = new List<string>();
        /// <summary>
        /// Stored under the root "UId" element.
        /// </summary>
        public long TriggeredActionsUserId = 0;

        public void FromXml(XElement root, DB dbCli)
        {
            // Clearing both lists makes a reload replace their contents instead of appending.
            // ActionDiffusionAxis is neither cleared nor filled here.
            Entries.Clear();
            SelectedDiffusionAxis.Clear();
            TriggeredActionsUserId = XmlUtils.ReadXmlEltInt64(root, "UId");
            // A fresh object means a missing root DateArrete leaves a default date, not the one
            // from an earlier load.
            OutStatmentDate = new SourceDateArrete();
            XElement xOut = root.Element("DateArrete");
            if (xOut != null) {
                OutStatmentDate.LoadFromXml(xOut, dbCli, false);
            }

            // Without a Source element, SourceActionId, SourceActionName, FilteringValuesTable and
            // FilteringStatmentDate keep whatever values they had before.
            XElement xSource = root.Element("Source");
            if (xSource != null)
            {
                SourceActionId = XmlUtils.ReadXmlEltInt64(xSource, "AId");
                SourceActionName = XmlUtils.ReadXmlEltStr(xSource, "Name");
                FilteringValuesTable = XmlUtils.ReadXmlEltStr(xSource, "Table");
                // Reset before loading for the same reason as OutStatmentDate.
                FilteringStatmentDate = new SourceDateArrete();
                XElement xFiltering = xSource.Element("DateArrete");
                if (xFiltering != null) {
                    FilteringStatmentDate.LoadFromXml(xFiltering, dbCli, false);
                }
                XElement xAxes = xSource.Element("DiffusionAxis");
                if (xAxes != null)
                {
                    GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Trigger axis load count:  {0}", xAxes.Elements().Count());
                    foreach (XElement xElt in xAxes.Elements())
                    {
                        // Every child's text is taken whatever the child element is called. ToXml
                        // writes these children as "Item".
                        SelectedDiffusionAxis.Add(xElt.Value);
                    }
                }
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "axis count: {0}", SelectedDiffusionAxis.Count());
            }

            XElement xActions = root.Element("TriggeredActions");
            if (xActions != null)
            {
                GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Trigger entry load count:  {0}", xActions.Elements().Count());
                // Every child becomes a SequenceEntry, with no check on its element name.
                foreach (XElement xElt in xActions.Elements())
                {
                    SequenceEntry entry = new SequenceEntry();
                    entry.FromXml(xElt);
                    Entries.Add(entry);
                }
            }
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "Entry count: {0}", this.Entries.Count);
        }

        /// <summary>
        /// With ADB null, no "Name" elements are written. The rest of the layout is the same either
        /// way.
        /// </summary>
        public void ToXml(XmlWriter AWriter, DB ADB=null)
        {
            AWriter.WriteElementString("UId", this.TriggeredActionsUserId.ToString());
            AWriter.WriteStartElement("DateArrete");
            OutStatmentDate.ToXml(AWriter);
            AWriter.WriteEndElement();
            AWriter.WriteStartElement("Source");
            AWriter.WriteElementString("AId", this.SourceActionId.ToString());
            if (ADB != null)
            {
                // The id is a long formatted into the SQL text. Only the first row is read, and no
                // Name element is written if the id matches no action.
                using (DBCommand cmd = ADB.CreateCommand(string.Format("SELECT A.ACT_NAME FROM {0} A WHERE A.ACT_ID = {1}",
                    ADB.GTTableName(GTDBConsts.GTTable.Action), this.SourceActionId)))
                {
                    using (DbDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            AWriter.WriteElementString("Name", Convert.ToString(rdr.GetValue(0)));
                        }
                    }
                }
            }
            AWriter.WriteElementString("Table", this.FilteringValuesTable);
            // The second DateArrete sits inside Source, so it does not clash with the root one
            // that FromXml reads for OutStatmentDate.
            AWriter.WriteStartElement("DateArrete");
            FilteringStatmentDate.ToXml(AWriter);
            AWriter.WriteEndElement();
            AWriter.WriteStartElement("DiffusionAxis");
            foreach (string axis in this.SelectedDiffusionAxis)
            {
                AWriter.WriteElementString("Item", axis);
            }
            AWriter.WriteEndElement();
            // Closes Source, which encloses AId, Name, Table, the filtering date and the selected
            // axes.
            AWriter.WriteEndElement();
            AWriter.WriteStartElement("TriggeredActions");
            foreach (SequenceEntry entry in this.Entries)
            {
                AWriter.WriteStartElement("Item");
                entry.ToXml(AWriter);
                // The looked-up Name is written after the entry's own content, inside the same
                // Item element.
                if (ADB != null)
                {
                    using (DBCommand cmd = ADB.CreateCommand(string.Format("SELECT A.ACT_NAME FROM {0} A WHERE A.ACT_ID = {1}",
                        ADB.GTTableName(GTDBConsts.GTTable.Action), entry.Entry.ActionId)))
                    {
                        using (DbDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                AWriter.WriteElementString("Name", Convert.ToString(rdr.GetValue(0)));
                            }
                        }
                    }
                }
                AWriter.WriteEndElement();
            }
            AWriter.WriteEndElement();
            // This root-level DiffusionAxis block is separate from the one under Source. FromXml
            // reads only the one under Source.
            AWriter.WriteStartElement("DiffusionAxis");
            foreach (ActionDiffusionAxis axis in this.ActionDiffusionAxis)
            {
                AWriter.WriteStartElement("Item");
                axis.ToXml(AWriter);
                AWriter.WriteEndElement();
            }
            AWriter.WriteEndElement();
        }
    }
}
