using System;
using System.CodeDom;

namespace RalveLin
{
    /// <summary>
    /// Data for one trace channel read from the device. Strings start empty rather than null, and
    /// TimeStamp keeps its default.
    /// </summary>
    public class TraceChannelDataUpload
    {
        public string Value;
        public DateTime TimeStamp;
        public string ErrorMessage;
        public string Back;
        public string ChID;
        public string Sel;
        public string Index;
        public string SubIndex;
        public string DataType;
        public string Address;

        public TraceChannelDataUpload()
        {
            Value = string.Empty;
            ErrorMessage = string.Empty;
            Back = string.Empty;
            ChID = string.Empty;
            Sel = string.Empty;
            Index = string.Empty;
            SubIndex = string.Empty;
            DataType = string.Empty;
            Address = string.Empty;
        }
    }
}
