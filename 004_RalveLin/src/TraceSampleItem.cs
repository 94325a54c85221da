/*
 * Holds one sampled point of a trace. SampleID and ControlID are fixed at construction, while the
 * time, error texts and channel values can change. There is one mutable string value per channel,
 * kept in an internal list whose position is the channel number. Values can be reached by integer
 * index, by a channel ID made of the DTrace.STRCHID prefix followed by the number, or through the
 * fixed CH0 to CH49 properties. TraceSamples owns these items and adds or removes channels on
 * every sample together through AddChannel and RemoveChannel, keeping each list's length equal to
 * its channel count.
 */
using System;
using System.Collections.Generic;

namespace RalveLin
{
    public class TraceSampleItem : ICloneable
    {
        /// <summary>
        /// The list is created with a capacity of at least 8, but its count is exactly numChannels,
        /// each value starting empty. For example, numChannels 3 gives capacity 8 and count 3. A
        /// negative numChannels gives capacity 8 and count 0 because the loop never runs.
        /// </summary>
        public TraceSampleItem(string aControlId, string aTime, string aErrorMessage, string aMathErrorMessage, string sID, int numChannels)
        {
            ControlID = aControlId;
            Time = aTime;
            ErrorMessage = aErrorMessage;
            MathError = aMathErrorMessage;
            SampleID = sID;
            TraceSampleValues = new List<TraceSampleValue>(Math.Max(8, numChannels));
            for (int i = 0; i < numChannels; i++)
                TraceSampleValues.Add(new TraceSampleValue(string.Empty));
        }
        /// <summary>
        /// SampleID and ControlID can be set only here. Clone passes them through, so a clone
        /// carries the same SampleID as its source.
        /// </summary>
        public string SampleID { get; }
        public string ControlID { get; }
        /// <summary>
        /// Unlike the identifiers, these texts can be changed after construction.
        /// TraceSamples.FillFromDataTable always supplies an empty MathError.
        /// </summary>
        public string ErrorMessage { get; set; }
        public string MathError { get; set; }
        public string Time { get; set; }
        /// <summary>
        /// The new channel always takes the next index, equal to the previous count, and starts
        /// empty.
        /// </summary>
        internal void AddChannel()
        {
            TraceSampleValues.Add(new TraceSampleValue(string.Empty));
        }
        /// <summary>
        /// Later channels move down one position. Removing index 1 from values [a, b, c] leaves [a,
        /// c], so the ID or CH property that named c now refers to the former index 2 slot's value
        /// under index 1.
        /// </summary>
        internal void RemoveChannel(int i)
        {
            TraceSampleValues.RemoveAt(i);
        }
        /// <summary>
        /// The prefix is skipped by length only; its characters are never compared. With a
        /// two-character prefix, "xx12" gives index 12 just as a correct prefix would.
        /// </summary>
        public void SetValueOfCh(string aChId, string aValue)
        {
            int channelIndex;
            try
            {
                // Null IDs, IDs shorter than the prefix and non-numeric remainders all end up in
                // the catch and surface as FormatException.
                channelIndex = int.Parse(aChId.Substring(DTrace.STRCHID.Length));
            }
            catch
            {
                throw new FormatException("Bad format of channel ID!");
            }
            // Indexing sits outside the try, so a well-formed but out-of-range ID, including a
            // negative number such as "-1", raises ArgumentOutOfRangeException rather than
            // FormatException.
            TraceSampleValues[channelIndex].Value = aValue;
        }
        /// <summary>
        /// No parsing is done here; the index goes straight to the list and must lie between 0 and
        /// the channel count minus 1.
        /// </summary>
        internal void SetValueOfCh(int aChannelIndex, string aValue)
        {
            TraceSampleValues[aChannelIndex].Value = aValue;
        }
        /// <summary>
        /// Same parsing as the string setter but unguarded, so a bad ID surfaces as the raw
        /// FormatException, ArgumentOutOfRangeException or NullReferenceException.
        /// TraceSamples.ConvertToDataTable calls this with IDs it builds from the same prefix.
        /// </summary>
        public string GetValueOfCh(string aChId)
        {
            int channelIndex = int.Parse(aChId.Substring(DTrace.STRCHID.Length));
            return TraceSampleValues[channelIndex].Value;
        }
        /// <summary>
        /// Direct index read with no parsing; the range rule is the same as for the int setter.
        /// </summary>
        internal string GetValueOfCh(int channelIndex)
        {
            return TraceSampleValues[channelIndex].Value;
        }
        /// <summary>
        /// The constructor creates the same number of empty values, and the loop then copies each
        /// string into them. The clone's list and value objects are therefore separate from this
        /// item's, and setting a value on one never shows on the other.
        /// </summary>
        public object Clone()
        {
            TraceSampleItem copy = new TraceSampleItem(ControlID, Time, ErrorMessage, MathError, SampleID, TraceSampleValues.Count);
            for (int i = 0; i < TraceSampleValues.Count; i++)
                copy.TraceSampleValues[i].Value = TraceSampleValues[i].Value;
            return copy;
        }
        /// <summary>
        /// Each CHn property reads and writes the fixed list position n. On a sample with n or
        /// fewer channels it throws ArgumentOutOfRangeException. CH0 alone already throws on a
        /// sample with no channels.
        /// </summary>
        public string CH0
        {
            get
            {
                return TraceSampleValues[0].Value;
            }
            set
            {
                TraceSampleValues[0].Value = value;
            }
        }
        public string CH1
        {
            get
            {
                return TraceSampleValues[1].Value;
            }
            set
            {
                TraceSampleValues[1].Value = value;
            }
        }
        public string CH2
        {
            get
            {
                return TraceSampleValues[2].Value;
            }
            set
            {
                TraceSampleValues[2].Value = value;
            }
        }
        public string CH3
        {
            get
            {
                return TraceSampleValues[3].Value;
            }
            set
            {
                TraceSampleValues[3].Value = value;
            }
        }
        public string CH4
        {
            get
            {
                return TraceSampleValues[4].Value;
            }
            set
            {
                TraceSampleValues[4].Value = value;
            }
        }
        public string CH5
        {
            get
            {
                return TraceSampleValues[5].Value;
            }
            set
            {
                TraceSampleValues[5].Value = value;
            }
        }
        public string CH6
        {
            get
            {
                return TraceSampleValues[6].Value;
            }
            set
            {
                TraceSampleValues[6].Value = value;
            }
        }
        public string CH7
        {
            get
            {
                return TraceSampleValues[7].Value;
            }
            set
            {
                TraceSampleValues[7].Value = value;
            }
        }
        /// <summary>
        /// The property index is checked against the list's count, not its capacity. CH8 fails on a
        /// fresh 3-channel sample even though capacity 8 was reserved.
        /// </summary>
        public string CH8
        {
            get
            {
                return TraceSampleValues[8].Value;
            }
            set
            {
                TraceSampleValues[8].Value = value;
            }
        }
        public string CH9
        {
            get
            {
                return TraceSampleValues[9].Value;
            }
            set
            {
                TraceSampleValues[9].Value = value;
            }
        }
        public string CH10
        {
            get
            {
                return TraceSampleValues[10].Value;
            }
            set
            {
                TraceSampleValues[10].Value = value;
            }
        }
        public string CH11
        {
            get
            {
                return TraceSampleValues[11].Value;
            }
            set
            {
                TraceSampleValues[11].Value = value;
            }
        }
        public string CH12
        {
            get
            {
                return TraceSampleValues[12].Value;
            }
            set
            {
                TraceSampleValues[12].Value = value;
            }
        }
        public string CH13
        {
            get
            {
                return TraceSampleValues[13].Value;
            }
            set
            {
                TraceSampleValues[13].Value = value;
            }
        }
        public string CH14
        {
            get
            {
                return TraceSampleValues[14].Value;
            }
            set
            {
                TraceSampleValues[14].Value = value;
            }
        }
        public string CH15
        {
            get
            {
                return TraceSampleValues[15].Value;
            }
            set
            {
                TraceSampleValues[15].Value = value;
            }
        }
        public string CH16
        {
            get
            {
                return TraceSampleValues[16].Value;
            }
            set
            {
                TraceSampleValues[16].Value = value;
            }
        }
        public string CH17
        {
            get
            {
                return TraceSampleValues[17].Value;
            }
            set
            {
                TraceSampleValues[17].Value = value;
            }
        }
        public string CH18
        {
            get
            {
                return TraceSampleValues[18].Value;
            }
            set
            {
                TraceSampleValues[18].Value = value;
            }
        }
        public string CH19
        {
            get
            {
                return TraceSampleValues[19].Value;
            }
            set
            {
                TraceSampleValues[19].Value = value;
            }
        }
        public string CH20
        {
            get
            {
                return TraceSampleValues[20].Value;
            }
            set
            {
                TraceSampleValues[20].Value = value;
            }
        }
        public string CH21
        {
            get
            {
                return TraceSampleValues[21].Value;
            }
            set
            {
                TraceSampleValues[21].Value = value;
            }
        }
        public string CH22
        {
            get
            {
                return TraceSampleValues[22].Value;
            }
            set
            {
                TraceSampleValues[22].Value = value;
            }
        }
        public string CH23
        {
            get
            {
                return TraceSampleValues[23].Value;
            }
            set
            {
                TraceSampleValues[23].Value = value;
            }
        }
        public string CH24
        {
            get
            {
                return TraceSampleValues[24].Value;
            }
            set
            {
                TraceSampleValues[24].Value = value;
            }
        }
        public string CH25
        {
            get
            {
                return TraceSampleValues[25].Value;
            }
            set
            {
                TraceSampleValues[25].Value = value;
            }
        }
        public string CH26
        {
            get
            {
                return TraceSampleValues[26].Value;
            }
            set
            {
                TraceSampleValues[26].Value = value;
            }
        }
        public string CH27
        {
            get
            {
                return TraceSampleValues[27].Value;
            }
            set
            {
                TraceSampleValues[27].Value = value;
            }
        }
        public string CH28
        {
            get
            {
                return TraceSampleValues[28].Value;
            }
            set
            {
                TraceSampleValues[28].Value = value;
            }
        }
        public string CH29
        {
            get
            {
                return TraceSampleValues[29].Value;
            }
            set
            {
                TraceSampleValues[29].Value = value;
            }
        }
        public string CH30
        {
            get
            {
                return TraceSampleValues[30].Value;
            }
            set
            {
                TraceSampleValues[30].Value = value;
            }
        }
        public string CH31
        {
            get
            {
                return TraceSampleValues[31].Value;
            }
            set
            {
                TraceSampleValues[31].Value = value;
            }
        }
        public string CH32
        {
            get
            {
                return TraceSampleValues[32].Value;
            }
            set
            {
                TraceSampleValues[32].Value = value;
            }
        }
        public string CH33
        {
            get
            {
                return TraceSampleValues[33].Value;
            }
            set
            {
                TraceSampleValues[33].Value = value;
            }
        }
        public string CH34
        {
            get
            {
                return TraceSampleValues[34].Value;
            }
            set
            {
                TraceSampleValues[34].Value = value;
            }
        }
        public string CH35
        {
            get
            {
                return TraceSampleValues[35].Value;
            }
            set
            {
                TraceSampleValues[35].Value = value;
            }
        }
        public string CH36
        {
            get
            {
                return TraceSampleValues[36].Value;
            }
            set
            {
                TraceSampleValues[36].Value = value;
            }
        }
        public string CH37
        {
            get
            {
                return TraceSampleValues[37].Value;
            }
            set
            {
                TraceSampleValues[37].Value = value;
            }
        }
        public string CH38
        {
            get
            {
                return TraceSampleValues[38].Value;
            }
            set
            {
                TraceSampleValues[38].Value = value;
            }
        }
        public string CH39
        {
            get
            {
                return TraceSampleValues[39].Value;
            }
            set
            {
                TraceSampleValues[39].Value = value;
            }
        }
        public string CH40
        {
            get
            {
                return TraceSampleValues[40].Value;
            }
            set
            {
                TraceSampleValues[40].Value = value;
            }
        }
        public string CH41
        {
            get
            {
                return TraceSampleValues[41].Value;
            }
            set
            {
                TraceSampleValues[41].Value = value;
            }
        }
        public string CH42
        {
            get
            {
                return TraceSampleValues[42].Value;
            }
            set
            {
                TraceSampleValues[42].Value = value;
            }
        }
        public string CH43
        {
            get
            {
                return TraceSampleValues[43].Value;
            }
            set
            {
                TraceSampleValues[43].Value = value;
            }
        }
        public string CH44
        {
            get
            {
                return TraceSampleValues[44].Value;
            }
            set
            {
                TraceSampleValues[44].Value = value;
            }
        }
        public string CH45
        {
            get
            {
                return TraceSampleValues[45].Value;
            }
            set
            {
                TraceSampleValues[45].Value = value;
            }
        }
        public string CH46
        {
            get
            {
                return TraceSampleValues[46].Value;
            }
            set
            {
                TraceSampleValues[46].Value = value;
            }
        }
        public string CH47
        {
            get
            {
                return TraceSampleValues[47].Value;
            }
            set
            {
                TraceSampleValues[47].Value = value;
            }
        }
        public string CH48
        {
            get
            {
                return TraceSampleValues[48].Value;
            }
            set
            {
                TraceSampleValues[48].Value = value;
            }
        }
        /// <summary>
        /// CH49 is the highest named property. Channels from index 50 up are reachable only through
        /// the index or channel-ID methods.
        /// </summary>
        public string CH49
        {
            get
            {
                return TraceSampleValues[49].Value;
            }
            set
            {
                TraceSampleValues[49].Value = value;
            }
        }
        /// <summary>
        /// Only the reference is readonly; the list's contents change through AddChannel,
        /// RemoveChannel and direct writes from TraceSamples. Its count must stay equal to the
        /// owning TraceSamples' ChannelsCount, because TraceSamples copies and exports exactly that
        /// many values.
        /// </summary>
        internal readonly List<TraceSampleValue> TraceSampleValues;
        /// <summary>
        /// A class rather than a struct, so code like TraceSampleValues[i].Value = x updates the
        /// stored element in place. With a struct, the list indexer would return a copy and that
        /// assignment would not compile.
        /// </summary>
        internal class TraceSampleValue
        {
            public TraceSampleValue(string val)
            {
                Value = val;
            }
            public string Value;
        }
    }
}
