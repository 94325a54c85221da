using System;
using System.CodeDom;

namespace RalveLin
{
    /// <summary>
    /// Data for one trace channel read from the device. Strings start empty rather than null,
    /// TimeStamp keeps its default and Received starts false.
    /// </summary>
    public class TraceChannelDataUpload
    {
        public string Value;
        public DateTime TimeStamp;
        public string ErrorMessage;
        public string MathError;
        public string Back;
        public string ChID;
        public string Sel;
        public string Index;
        public string SubIndex;
        public string DataType;
        public string Address;
        public DTrace.ChannelType ChannelType;
        public bool Received;

        /// <summary>
        /// True only for Sel "1", as TraceChannelItem.Selected.
        /// </summary>
        public bool Selected
        {
            get { return Sel == "1"; }
        }

        /// <summary>
        /// Takes the fields of a TraceChannelItem; expression, scaling and representation are not
        /// kept, as nothing reads them here.
        /// </summary>
        public TraceChannelDataUpload(string chID, string sel, string index, string subIndex, string dataType, string address,
            string channelType, string expression, double scaling, Representation representation)
        {
            Value = string.Empty;
            ErrorMessage = string.Empty;
            MathError = string.Empty;
            Back = string.Empty;
            ChID = chID;
            Sel = sel;
            Index = index;
            SubIndex = subIndex;
            DataType = dataType;
            Address = address;
            ChannelType = CTool.ToChannelType(channelType);
        }
    }
}
