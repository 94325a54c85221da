/*
 * Keeps an ordered list of trace channel items and adds thin wrappers over the list methods.
 * ConvertToDataTable and FillFromDataTable map the items to and from a table of string columns
 * whose names come from DTrace.FChannelFields. Clone and Merge insert cloned items, so two lists
 * never share the same item objects. Select rebuilds that table on every call and filters it with
 * DataTable.Select.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace RalveLin
{
    public class TraceChannels : List<TraceChannelItem>, ICloneable
    {
        public TraceChannels()
        {
        }
        /// <summary>
        /// Each item is cloned through TraceChannelItem.Clone, so the copy's items can be edited
        /// without affecting this list, but their Tag values start null.
        /// </summary>
        public object Clone()
        {
            TraceChannels copy = new TraceChannels();
            for (int i = 0; i < this.ChannelCount; i++)
                copy.ChannelAdd((TraceChannelItem)this[i].Clone());

            return copy;
        }
        public void ChannelAdd(TraceChannelItem aItem)
        {
            this.Add(aItem);
        }
        public void ChannelRemove(int i)
        {
            this.RemoveAt(i);
        }
        public int ChannelCount
        {
            get
            {
                return this.Count;
            }
        }
        public void ChannelClear()
        {
            this.Clear();
        }

        /// <summary>
        /// Every column name written below must appear in DTrace.FChannelFields, or the row indexer
        /// throws. The data type is written as "dataType" but read as "DataType" in
        /// FillFromDataTable. Both resolve because DataTable column lookup by name falls back to a
        /// case-insensitive match. MinValue, MaxValue, RMS and Tag are not written.
        /// </summary>
        public DataTable ConvertToDataTable()
        {
            DataTable tbl = new DataTable();
            for (int i = 0; i < DTrace.FChannelFields.Length; i++)
                tbl.Columns.Add(DTrace.FChannelFields[i], typeof(string));

            // Commits the empty schema before rows are added.
            tbl.AcceptChanges();
            for (int i = 0; i < this.ChannelCount; i++)
            {
                DataRow row = tbl.NewRow();
                row["ControlID"] = this[i].ControlID;
                row["ItemID"] = this[i].ItemID;
                row["ChID"] = this[i].ChID;
                row["Sel"] = this[i].Sel;
                row["ChannelType"] = this[i].ChannelType;
                row["Index"] = this[i].Index;
                row["SubIndex"] = this[i].SubIndex;
                row["Address"] = this[i].Address;
                row["Expression"] = this[i].Expression;
                row["Name"] = this[i].Name;
                row["dataType"] = this[i].DataType;
                row["Representation"] = this[i].Representation;
                row["Min"] = this[i].Min;
                row["Max"] = this[i].Max;
                row["Gain"] = this[i].Gain;
                row["Offset"] = this[i].Offset;
                row["Unit"] = this[i].Unit;
                row["ZeroLinePercent"] = this[i].ZeroLinePercent;
                row["UnitGroup"] = this[i].UnitGroup;
                row["CustomUnit"] = this[i].CustomUnit;
                row["Color"] = this[i].Color;
                row["GainFitOrFullValue"] = this[i].GainFitOrFullValue;
                row["ZeroLinePercentFitOrFullValue"] = this[i].ZeroLinePercentFitOrFullValue;
                tbl.Rows.Add(row);
            }
            // Marks all added rows as Unchanged, so a caller checking GetChanges sees no pending
            // edits on a freshly built table.
            tbl.AcceptChanges();
            return tbl;
        }

        /// <summary>
        /// Appends clones of tc's items after the existing ones, in tc's order. No check is made
        /// for duplicate ChID or ItemID values.
        /// </summary>
        public void Merge(TraceChannels tc)
        {
            for (int i = 0; i < tc.ChannelCount; i++)
                this.ChannelAdd((TraceChannelItem)tc[i].Clone());
        }

        /// <summary>
        /// Existing items are discarded first. Every listed column must exist in tbl, or the
        /// indexer throws. DBNull cells become empty strings through ToString. The numeric fields
        /// of the new items stay 0.
        /// </summary>
        public void FillFromDataTable(DataTable tbl)
        {
            this.ChannelClear();
            for (int i = 0; i < tbl.Rows.Count; i++)
            {
                TraceChannelItem item = new TraceChannelItem();
                item.ControlID = tbl.Rows[i]["ControlID"].ToString();
                item.ItemID = tbl.Rows[i]["ItemID"].ToString();
                item.ChID = tbl.Rows[i]["ChID"].ToString();
                item.Sel = tbl.Rows[i]["Sel"].ToString();
                item.ChannelType = tbl.Rows[i]["ChannelType"].ToString();
                item.Index = tbl.Rows[i]["Index"].ToString();
                item.SubIndex = tbl.Rows[i]["SubIndex"].ToString();
                item.Address = tbl.Rows[i]["Address"].ToString();
                item.Expression = tbl.Rows[i]["Expression"].ToString();
                item.Name = tbl.Rows[i]["Name"].ToString();
                item.DataType = tbl.Rows[i]["DataType"].ToString();
                item.Unit = tbl.Rows[i]["Unit"].ToString();
                item.Representation = tbl.Rows[i]["Representation"].ToString();
                item.Min = tbl.Rows[i]["Min"].ToString();
                item.Max = tbl.Rows[i]["Max"].ToString();
                item.Gain = tbl.Rows[i]["Gain"].ToString();
                item.Offset = tbl.Rows[i]["Offset"].ToString();
                item.ZeroLinePercent = tbl.Rows[i]["ZeroLinePercent"].ToString();
                item.UnitGroup = tbl.Rows[i]["UnitGroup"].ToString();
                item.CustomUnit = tbl.Rows[i]["CustomUnit"].ToString();
                item.Color = tbl.Rows[i]["Color"].ToString();

                item.GainFitOrFullValue = tbl.Rows[i]["GainFitOrFullValue"].ToString();
                item.ZeroLinePercentFitOrFullValue = tbl.Rows[i]["ZeroLinePercentFitOrFullValue"].ToString();

                this.ChannelAdd(item);
            }
        }

        /// <summary>
        /// Each call converts the whole list into a fresh table, so the returned rows are detached
        /// snapshots. Editing them does not change the items, and repeated calls repeat the full
        /// conversion.
        /// </summary>
        public DataRow[] Select(string filterExpression)
        {
            return ConvertToDataTable().Select(filterExpression);
        }
    }
}
