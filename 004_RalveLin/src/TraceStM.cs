using System;
using System.Data;

namespace RalveLin.D
{
    /// <summary>
    /// Base of the trace state machines. A machine builds one OD or SMA request at a time for the
    /// device of its trace, hands it to the device and polls for the answers. The request carries
    /// the machine in its Tag, so DControl.AddCommPar passes the response back to AddResponse.
    /// </summary>
    public class TraceStM : IDisposable
    {
        /// <summary>
        /// Index, subindex and data type of one trace object of the device's object dictionary.
        /// </summary>
        protected class TraceObject
        {
            public string Index;
            public string SubIndex;
            public ODDataType DataType;
        }

        /// <summary>
        /// Values written to the command object; read back, it tells the trace state (see
        /// TraceOfflineStM).
        /// </summary>
        protected const long TraceCommandStop = 0;
        protected const long TraceCommandStart = 1;

        protected readonly DTrace DTrace;
        private readonly DCommQueue _responses = new DCommQueue();
        private DCommPar _request;
        private DCommPar _sent;
        private bool _disposed;

        public TraceStM(DTrace aDTrace)
        {
            DTrace = aDTrace;
        }

        #region Requests

        /// <summary>
        /// The device fills in its node ID, its bus the bus ID and protocol.
        /// </summary>
        private DCommPar NewRequest(DCommParType aType)
        {
            return new DCommPar(aType)
            {
                ControlID = DTrace.ID,
                DeviceID = DTrace.GetDevice().ID,
                CommParMode = DCommParMode.Request,
                Tag = this
            };
        }

        /// <summary>
        /// Timeout, timeout at begin and timeout at end in ms, taken from the device's entry. An
        /// entry the dictionary does not hold gets 1000, 0 and 0.
        /// </summary>
        private string[] GetTimeOuts(string aIndex, string aSubIndex)
        {
            DataTable entry = DTrace.GetDevice().ObjectDictionary.Find(aIndex, aSubIndex);
            if (entry == null)
                return new[] { "1000", "0", "0" };
            return new[]
            {
                CTool.ToString(CTool.GetTimeInMs(CTool.ToString(entry.Rows[0]["timeout"]))),
                CTool.ToString(CTool.GetTimeAtBeginEndInMs(CTool.ToString(entry.Rows[0]["timeOutAtBegin"]))),
                CTool.ToString(CTool.GetTimeAtBeginEndInMs(CTool.ToString(entry.Rows[0]["timeOutAtEnd"])))
            };
        }

        protected void ODNew()
        {
            _request = NewRequest(DCommParType.OD);
        }

        protected void ODAddRead(string aIndex, string aSubIndex, ODDataType aDataType)
        {
            string[] timeOuts = GetTimeOuts(aIndex, aSubIndex);
            _request.OD.AddReadFromBus(aIndex, aSubIndex, aDataType, timeOuts[0], timeOuts[1], timeOuts[2], string.Empty);
        }

        /// <summary>
        /// Reads a trace object and stores the value in the device's object dictionary as well.
        /// </summary>
        private void ODAddReadToTable(TraceObject aObject)
        {
            string[] timeOuts = GetTimeOuts(aObject.Index, aObject.SubIndex);
            _request.OD.AddReadFromBusToTable(aObject.Index, aObject.SubIndex, aObject.DataType, timeOuts[0], timeOuts[1], timeOuts[2], string.Empty);
        }

        protected void ODAddWrite(TraceObject aObject, long aRawValue)
        {
            _request.OD.AddWriteToBus(aObject.Index, aObject.SubIndex, ToEntryValue(aRawValue, aObject.DataType), aObject.DataType,
                GetTimeOuts(aObject.Index, aObject.SubIndex)[0], string.Empty);
        }

        protected void SMANew()
        {
            _request = NewRequest(DCommParType.SMA);
        }

        protected void SMAAddRead(string aAddress, SMADataType aDataType)
        {
            _request.SMA.AddReadFromBus(aAddress, aDataType);
        }

        protected void Send()
        {
            _sent = _request;
            _request = null;
            DTrace.GetDevice().AddCommPar(_sent);
        }

        /// <summary>
        /// Reads the trace objects into the device's object dictionary in one request.
        /// </summary>
        protected void SendReads(params TraceObject[] aObjects)
        {
            ODNew();
            foreach (TraceObject traceObject in aObjects)
                ODAddReadToTable(traceObject);
            Send();
        }

        #endregion

        #region Responses

        internal void AddResponse(DCommPar aDCommPar)
        {
            if (!_disposed)
                _responses.Add(aDCommPar);
        }

        /// <summary>
        /// The next response to this machine's requests, or null at once when none has arrived.
        /// </summary>
        public DCommPar ReceiveResponse()
        {
            return _responses.Read();
        }

        /// <summary>
        /// The response to the request sent last, or null while it has not arrived; a failed
        /// response throws. Responses to earlier requests are dropped.
        /// </summary>
        protected DCommPar ReceiveAnswer()
        {
            DCommPar response;
            while ((response = ReceiveResponse()) != null)
            {
                if (response == _sent && response.CommParMode == DCommParMode.Response)
                {
                    string error = GetResponseError(response);
                    if (error != null)
                        throw new Exception(error);
                    return response;
                }
            }
            return null;
        }

        /// <summary>
        /// The raw values of the rows of ReceiveAnswer's response, or null while it has not
        /// arrived.
        /// </summary>
        protected long[] ReceiveValues()
        {
            DCommPar response = ReceiveAnswer();
            if (response == null)
                return null;
            long[] values = new long[response.OD.tbl.Rows.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = GetRawValue(response, i);
            return values;
        }

        /// <summary>
        /// Null when every row of the response succeeded, else the messages of the failed rows.
        /// </summary>
        private static string GetResponseError(DCommPar aResponse)
        {
            string message = null;
            foreach (DataRow row in aResponse.OD.tbl.Rows)
            {
                if (CTool.ToString(row["ODResponseType"]) != ODResponseType.OK.ToString())
                    message = CTool.ExtendLogStr(message, string.Format("Index: {0}, Subindex: {1}: {2}", row["Index"], row["SubIndex"], row["Message"]));
            }
            foreach (DataRow row in aResponse.SMA.tbl.Rows)
            {
                if (CTool.ToString(row["SMAResponseType"]) != SMAResponseType.OK.ToString())
                    message = CTool.ExtendLogStr(message, string.Format("Address: {0}: {1}", row["Address"], row["Message"]));
            }
            return message;
        }

        /// <summary>
        /// The value of an OD response row as a raw number; REAL32 gives its IEEE bits.
        /// </summary>
        private static long GetRawValue(DCommPar aResponse, int aRow)
        {
            string value = CTool.ToString(aResponse.OD.tbl.Rows[aRow]["Value"]);
            if (string.IsNullOrEmpty(value))
                return 0;
            if (CTool.ToODDataType(CTool.ToString(aResponse.OD.tbl.Rows[aRow]["ODDataType"])) == ODDataType.REAL32)
                return new UInt32SingleUnion(CTool.ToSingle(value)).AsUInt32;
            return CTool.ToInt64(value);
        }

        #endregion

        #region Trace objects

        /// <summary>
        /// Trace version 4 names its objects "Trace{modul} : name"; versions 2 and 3 use the
        /// "TraceConfiguration : ..." set.
        /// </summary>
        protected string GetTraceObjectName(string aTrace3Name, string aTrace4Name)
        {
            TraceOfflineCfg cfg = DTrace.TraceOfflineCfg;
            return cfg.TraceVersion == 4 ? DTrace.GetTrace4EntryName(cfg.TraceModul, aTrace4Name) : aTrace3Name;
        }

        protected TraceObject GetTraceObject(string aEntryName)
        {
            string index;
            string subIndex;
            DataTable entry = TraceConfigurationDownloadStM.RTCO(DTrace.GetDevice(), aEntryName, out index, out subIndex);
            return new TraceObject
            {
                Index = index,
                SubIndex = subIndex,
                DataType = CTool.ToODDataType(CTool.ToString(entry.Rows[0]["dataType"]))
            };
        }

        /// <summary>
        /// The object (aPointer false) or address (aPointer true) entry of trace channel slot
        /// aSlot. Version 4 has named entries per slot; in versions 2 and 3 slot n is the n-th
        /// subindex after "TraceConfiguration : Channel" or "... : PointerToChannel". Throws when
        /// the device has no such slot.
        /// </summary>
        protected TraceObject GetChannelObject(bool aPointer, int aSlot)
        {
            TraceOfflineCfg cfg = DTrace.TraceOfflineCfg;
            if (cfg.TraceVersion == 4)
                return GetTraceObject(aPointer ? DTrace.GetChannelPointerEntryName(cfg.TraceModul, aSlot) : DTrace.GetChannelObjectEntryName(cfg.TraceModul, aSlot));

            TraceObject first = GetTraceObject(aPointer ? DTrace.Trace3PointerToChannel : DTrace.Trace3Channel);
            if (aSlot == 0)
                return first;
            string subIndex = CTool.IntToHex2(CTool.HexToInt(first.SubIndex) + aSlot);
            return new TraceObject
            {
                Index = first.Index,
                SubIndex = subIndex,
                DataType = DTrace.GetDevice().ObjectDictionary.GetDataType(first.Index, subIndex)
            };
        }

        /// <summary>
        /// Index and subindex as the device takes them in one 32-bit word: 0xIIIISS00.
        /// </summary>
        protected static long GetObjectCode(string aIndex, string aSubIndex)
        {
            return ((long)CTool.HexToInt(aIndex) << 16) | ((long)CTool.HexToInt(aSubIndex) << 8);
        }

        /// <summary>
        /// The raw value as the decimal text a write of aDataType takes: the low 32 bits of
        /// aRawValue as one of the trace data types (CTool.ConvertSMAResult); REAL32 takes them as
        /// IEEE bits.
        /// </summary>
        protected static string ToEntryValue(long aRawValue, ODDataType aDataType)
        {
            return CTool.ConvertSMAResult(((int)aRawValue).ToString(), CTool.ToSMADataType(aDataType.ToString()));
        }

        /// <summary>
        /// How many buffer units of aUnitBits one value of aDataType takes; a value never shares a
        /// unit with another.
        /// </summary>
        protected static int GetUnitCount(ODDataType aDataType, int aUnitBits)
        {
            return Math.Max(1, CTool.GetLength(aDataType) / aUnitBits);
        }

        #endregion

        public void Dispose()
        {
            _disposed = true;
            _responses.Clear();
        }
    }
}
