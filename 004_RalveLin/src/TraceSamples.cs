/*
 * Stores an ordered list of trace samples that share one control ID and one channel count. The
 * private counter must always equal the number of values in every sample, so channels are added,
 * removed and cleared here across all samples at once. Merge and SampleAddASample first reshape
 * this list's channel count to the source's, then copy sample values position by position while
 * keeping the source SampleIDs. ConvertToDataTable and FillFromDataTable map samples to and from a
 * table with the DTrace.FSampleFields columns plus one string column per channel.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveLin
{
    public class TraceSamples : List<TraceSampleItem>, ICloneable
    {
        private string _controlId = null;
        /// <summary>
        /// Invariant: equals the value count of every sample in the list, and is the count new
        /// samples are created with.
        /// </summary>
        private int _numberOfChannels = 0;
        public TraceSamples(string aControlId)
        {
            this._controlId = aControlId;
            this._numberOfChannels = 0;
        }

        public int ChannelsCount
        {
            get
            {
                return _numberOfChannels;
            }
        }
        public int SamplesCount
        {
            get
            {
                return this.Count;
            }
        }
        /// <summary>
        /// Each sample added this way gets a fresh GUID string as its SampleID. The private
        /// overload keeps a given ID when samples are copied.
        /// </summary>
        public void SampleAdd(string aTime, string aErrorMessage, string aMathErrorMessage)
        {
            SampleAdd(aTime, aErrorMessage, aMathErrorMessage, Guid.NewGuid().ToString());
        }
        private void SampleAdd(string aTime, string aErrorMessage, string aMathErrorMessage, string aSamplesId)
        {
            this.Add(new TraceSampleItem(this._controlId, aTime, aErrorMessage, aMathErrorMessage, aSamplesId, this._numberOfChannels));
        }
        public void SampleRemove(int i)
        {
            this.RemoveAt(i);
        }
        /// <summary>
        /// Existing samples gain an empty value at the end before the counter rises. Samples added
        /// later are then created with the new count, keeping every sample the same length.
        /// </summary>
        public void ChannelAdd()
        {
            for (int i = 0; i < this.SamplesCount; i++)
                this[i].AddChannel();

            this._numberOfChannels += 1;
        }
        /// <summary>
        /// Removes position p from every sample, shifting later channels down one index. If p is
        /// out of range, the first sample throws before the counter changes. With no samples, only
        /// the counter drops.
        /// </summary>
        public void ChannelRemove(int p)
        {
            for (int i = 0; i < this.SamplesCount; i++)
                this[i].RemoveChannel(p);

            this._numberOfChannels -= 1;
        }
        /// <summary>
        /// Empties channel p's values but keeps the channel, so ChannelsCount is unchanged.
        /// </summary>
        public void ClearChannelData(int p)
        {
            for (int i = 0; i < this.SamplesCount; i++)
                this[i].TraceSampleValues[p].Value = string.Empty;
        }
        public void SamplesClear()
        {
            this.Clear();
        }

        /// <summary>
        /// Channels beyond the source's count are dropped from the front, not the end. For example,
        /// 5 here and 3 in the source gives a difference of 2, so index 0 is removed twice and the
        /// old channels 2, 3 and 4 become 0, 1 and 2. If this list has 2 and the source 4, the
        /// difference is -2 and two empty channels are appended. When the counts are equal, the
        /// else loop does not run.
        /// </summary>
        private void SetNumberOfChannelsTo(TraceSamples aTraceSamples)
        {
            int channelDifference = this.ChannelsCount - aTraceSamples.ChannelsCount;
            if (channelDifference > 0)
            {
                for (int j = 0; j < channelDifference; j++)
                    this.ChannelRemove(0);
            }
            else
            {
                for (int j = 0; j > channelDifference; j--)
                    this.ChannelAdd();
            }
        }
        /// <summary>
        /// Appends copies of all of ts's samples after the existing ones, keeping ts's SampleIDs,
        /// so a repeated merge produces duplicate IDs.
        /// </summary>
        public void Merge(TraceSamples ts)
        {
            this.SetNumberOfChannelsTo(ts);
            for (int i = 0; i < ts.SamplesCount; i++)
            {
                this.SampleAddASampleMethod(ts, i);
            }
        }
        public void SampleAddASample(TraceSamples aTraceSamples, int i)
        {
            this.SetNumberOfChannelsTo(aTraceSamples);
            this.SampleAddASampleMethod(aTraceSamples, i);
        }
        /// <summary>
        /// The channel count is not adjusted here. The source sample must have at least this list's
        /// ChannelsCount values, or indexing it throws.
        /// </summary>
        public void SampleAddASampleMethod(TraceSamples aTraceSamples, int i)
        {
            this.SampleAdd(aTraceSamples[i].Time, aTraceSamples[i].ErrorMessage, aTraceSamples[i].MathError, aTraceSamples[i].SampleID);
            for (int j = 0; j < this.ChannelsCount; j++)
                this[this.SamplesCount - 1].TraceSampleValues[j].Value = aTraceSamples[i].TraceSampleValues[j].Value;
        }
        /// <summary>
        /// Column names must include ControlID, SampleID, ErrorMessage, MathError and Time among
        /// DTrace.FSampleFields. ControlID in every row comes from the list, not from each sample.
        /// </summary>
        public DataTable ConvertToDataTable()
        {
            DataTable tbl = new DataTable();
            for (int i = 0; i < DTrace.FSampleFields.Length; i++)
                tbl.Columns.Add(DTrace.FSampleFields[i], typeof(string));

            for (int i = 0; i < _numberOfChannels; i++)
                tbl.Columns.Add(string.Format("{0}{1}", DTrace.STRCHID, i), typeof(string));

            tbl.AcceptChanges();
            for (int i = 0; i < this.SamplesCount; i++)
            {
                DataRow row = tbl.NewRow();
                row["ControlID"] = _controlId;
                row["SampleID"] = this[i].SampleID;
                row["ErrorMessage"] = this[i].ErrorMessage;
                row["MathError"] = this[i].MathError;
                row["Time"] = this[i].Time;
                for (int channel = 0; channel < _numberOfChannels; channel++)
                {
                    // The same prefix-plus-number name serves as both the column name and the
                    // channel ID passed to GetValueOfCh.
                    string columnName = string.Format("{0}{1}", DTrace.STRCHID, channel);
                    row[columnName] = this[i].GetValueOfCh(columnName);
                }
                tbl.Rows.Add(row);
            }
            tbl.AcceptChanges();
            return tbl;
        }

        /// <summary>
        /// Channels are counted from column names that start with "CH", in any case, and have an
        /// integer after the first two characters. For example, columns ch0, ch1 and Chx give 2
        /// channels. Values are then read from "ch0" up to "ch{n-1}", so channel columns must be
        /// numbered consecutively from 0. MathError is always reset to empty.
        /// </summary>
        public void FillFromDataTable(DataTable aDataTable)
        {
            SamplesClear();
            this._numberOfChannels = 0;
            for (int i = 0; i < aDataTable.Columns.Count; i++)
            {
                if (aDataTable.Columns[i].ColumnName.ToUpper().IndexOf("CH", StringComparison.Ordinal) == 0)
                {
                    try
                    {
                        int.Parse(aDataTable.Columns[i].ColumnName.Substring(2));
                        this.ChannelAdd();
                    }
                    catch
                    {
                    }
                }
            }

            // A table with no rows leaves the list empty with the channel count taken from the
            // columns, and keeps the previous control ID.
            if (aDataTable.Rows.Count == 0) return;

            _controlId = aDataTable.Rows[0]["controlid"].ToString();

            for (int i = 0; i < aDataTable.Rows.Count; i++)
            {
                this.SampleAdd(aDataTable.Rows[i]["time"].ToString(), aDataTable.Rows[i]["ErrorMessage"].ToString(), string.Empty, aDataTable.Rows[i]["SampleID"].ToString());
                for (int j = 0; j < this._numberOfChannels; j++)
                    this[this.SamplesCount - 1].TraceSampleValues[j].Value = aDataTable.Rows[i][string.Format("ch{0}", j)].ToString();
            }
        }

        /// <summary>
        /// The channel count is set before copying so that SampleAddASampleMethod creates each
        /// copied sample with the right number of values. SampleIDs are preserved in the copy.
        /// </summary>
        public object Clone()
        {
            TraceSamples copy = new TraceSamples(this._controlId);
            copy._numberOfChannels = this._numberOfChannels;
            for (int i = 0; i < this.SamplesCount; i++)
            {
                copy.SampleAddASampleMethod(this, i);
            }
            return copy;
        }
    }
}
