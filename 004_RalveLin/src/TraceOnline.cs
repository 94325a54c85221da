/*
 * Runs an online trace that samples the selected trace channels once per period. TraceOnlineCfg
 * holds that period and loads or stores it as Name/Value rows of a DataTable. Each
 * TraceOnlineStM.Process call advances one state. Stop rebuilds Channels and sends one read per
 * selected OD or SMA channel. WaitForQueue drains responses into the matching channels until all
 * have arrived, then raises OnNewSample. WaitForNextPeriod sleeps until the next scheduled start
 * and goes back to Stop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using RalveLin.D;

namespace RalveLin
{
    public class TraceOnlineCfg
    {
        public DTrace DTrace;
        private int onlineTracePeriodMs;

        public int OnlineTracePeriodMs
        {
            get => onlineTracePeriodMs;
            set
            {
                // Zero or negative periods throw; the constructor assigns 1000 ms through this
                // setter, so a new config samples once a second.
                if (value <= 0)
                {
                    throw new Exception("Online trace sampling time must a positive number.");
                }

                onlineTracePeriodMs = value;
            }
        }

        public TraceOnlineCfg(DTrace DTrace)
        {
            this.DTrace = DTrace;
            OnlineTracePeriodMs = 1000;
        }

        /// <summary>
        /// Returns the Value of the row whose Name matches, or an empty string when there is none,
        /// which OpenFromXml takes as keeping the current period.
        /// </summary>
        private string Get(DataTable tbl, string Name)
        {
            int i = CTool.Locate(tbl, "Name", Name);
            if (i >= 0)
            {
                return CTool.ToString(tbl.Rows[i]["Value"]);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// This always appends a new row tagged with the trace ID and commits it; it never updates
        /// an existing row with the same Name.
        /// </summary>
        private void Set(DataTable tbl, string Name, string Value)
        {
            DataRow dr = tbl.NewRow();
            dr.BeginEdit();
            dr["ControlID"] = DTrace.ID;
            dr["Name"] = Name;
            dr["Value"] = Value;
            dr.EndEdit();
            tbl.Rows.Add(dr);
            tbl.AcceptChanges();
        }

        
        public void OpenFromXml(DataTable tbl)
        {
            var value = Get(tbl, "OnlineTracePeriodMs");
            if (value != "")
            {
                // The stored text goes through the property setter, so a zero or negative entry
                // throws, and non-numeric text throws from Convert.ToInt32.
                OnlineTracePeriodMs = Convert.ToInt32(value);
            }
        }

        public void SaveToXml(DataTable tbl)
        {
            Set(tbl, "OnlineTracePeriodMs", OnlineTracePeriodMs.ToString());
        }
    }
    
    public class TraceOnlineStM : TraceStM
    {
        /// <summary>
        /// While this is zero, ProcessStop takes the current time as the anchor for the whole
        /// sampling schedule.
        /// </summary>
        private int _elapsedCycle;
        private DateTime _startTime;
        internal List<TraceChannelDataUpload> Channels = new List<TraceChannelDataUpload>();
        private TraceOnlineStMState _traceOnlineStMState;

        public event TraceOnlineStMStateNewSample OnNewSample;
        
        public TraceOnlineStM(DTrace aDTrace)
            : base(aDTrace)
        {
            _traceOnlineStMState = TraceOnlineStMState.Stop;
            _elapsedCycle = 0;
        }

        private void SetState(TraceOnlineStMState aTraceOnlineStMState)
        {
            _traceOnlineStMState = aTraceOnlineStMState;
        }

        private void SendChannels()
        {
            var traceChannels = DTrace.Channels;

            // Channels is rebuilt from the trace's channel list each cycle, capturing its scaling
            // factor and representation, so channel changes apply from the next sample.
            Channels = new List<TraceChannelDataUpload>(traceChannels.ChannelCount);
            for (int i = 0; i < traceChannels.ChannelCount; i++)
            {
                double fScalingFactor = DTrace.GetScalingValue(traceChannels[i].ChID);
                var tcdu = new TraceChannelDataUpload(traceChannels[i].ChID, traceChannels[i].Sel, traceChannels[i].Index,
                    traceChannels[i].SubIndex, traceChannels[i].DataType, traceChannels[i].Address, traceChannels[i].ChannelType, traceChannels[i].Expression,
                    fScalingFactor, traceChannels[i].GetRepresentation());
                Channels.Add(tcdu);
            }


            for (int i = 0; i < Channels.Count; i++)
            {
                // Each selected OD or SMA channel gets its own request with a single read;
                // math-expression channels send nothing and are also ignored by IsAllReceived.
                if (Channels[i].Selected)
                {
                    switch (Channels[i].ChannelType)
                    {
                        case DTrace.ChannelType.MathExpression:
                            break;
                        case DTrace.ChannelType.ODEntry:
                            ODNew();
                            var index = Channels[i].Index;
                            var subIndex = Channels[i].SubIndex;
                            var dataType = CTool.ToODDataType(Channels[i].DataType);
                            ODAddRead(index, subIndex, dataType);
                            Send();
                            break;
                        case DTrace.ChannelType.SMA:
                            SMANew();
                            var address = Channels[i].Address;
                            var smaDataType = CTool.ToSMADataType(Channels[i].DataType);
                            SMAAddRead(address, smaDataType);
                            Send();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }
        }

        /// <summary>
        /// This is true only when every selected OD or SMA channel has Received set; with no such
        /// channels it is true at once, so the sample completes immediately.
        /// </summary>
        private bool IsAllReceived()
        {
            bool allReceived = true;
            foreach(var channel in Channels)
            {
                if (channel.Selected)
                {
                    if (channel.ChannelType == DTrace.ChannelType.ODEntry ||
                        channel.ChannelType == DTrace.ChannelType.SMA)
                    {
                        if (!channel.Received)
                        {
                            allReceived = false;
                        }
                    }
                }
            }
            
            return allReceived;
        }

        /// <summary>
        /// Reads responses until ReceiveResponse returns null and routes only OD and SMA responses.
        /// A false result leaves the state at WaitForQueue, so the next Process call keeps
        /// collecting.
        /// </summary>
        private bool ReceiveChannels()
        {
            while (true)
            {
                DCommPar dCommPar = ReceiveResponse();

                if (dCommPar == null)
                {
                    break;
                }

                if (dCommPar.CommParMode == DCommParMode.Response)
                {
                    switch (dCommPar.CommParType)
                    {
                        case DCommParType.OD:
                            ReceiveOdChannels(dCommPar);
                            break;
                        case DCommParType.SMA:
                            ReceiveSmaChannels(dCommPar);
                            break;
                        default:
                            break;
                    }
                }
            }

            return IsAllReceived();
        }

        private void ReceiveSmaChannels(DCommPar dCommPar)
        {
            var SMAResponseType = CTool.ToSMAResponseType(CTool.ToString(dCommPar.SMA.tbl.Rows[0]["SMAResponseType"]));
            var address = CTool.ToString(dCommPar.SMA.tbl.Rows[0]["Address"]);

            // This matches the first selected channel with this address (case-insensitive) that
            // has not yet received, so channels reading the same address are filled one per
            // response.
            int channelIndex = -1;
            for (int i = 0; i < Channels.Count; i++)
            {
                if (Channels[i].Selected &&
                    string.Compare(Channels[i].Address, address, StringComparison.OrdinalIgnoreCase) == 0 &&
                    !Channels[i].Received)
                {
                    channelIndex = i;
                    break;
                }
            }

            var odDataType = CTool.ToODDataType(Channels[channelIndex].DataType);
            switch (odDataType)
            {
                // For REAL32 the reply is parsed as an integer whose bits are reinterpreted as a
                // float before being turned back into text; other types keep the reply text as is.
                case ODDataType.REAL32:
                    Channels[channelIndex].Value =
                        CTool.ToString(new UInt32SingleUnion(
                                (uint) CTool.ToInt(dCommPar.SMA.tbl.Rows[0]["Value"].ToString()))
                            .AsSingle);
                    break;
                case ODDataType.REAL64:
                    throw new NotSupportedException("SMA REAL64 is not supported!");
                default:
                    Channels[channelIndex].Value = dCommPar.SMA.tbl.Rows[0]["Value"].ToString();
                    break;
            }

            // An error reply still marks the channel received, with its message stored, so a
            // failed read does not hold up the sample.
            if (SMAResponseType == RalveLin.SMAResponseType.Error)
            {
                Channels[channelIndex].ErrorMessage = dCommPar.SMA.tbl.Rows[0]["Message"].ToString();
            }

            Channels[channelIndex].Received = true;
            Channels[channelIndex].TimeStamp = dCommPar.TimeStamp;
        }

        private void ReceiveOdChannels(DCommPar dCommPar)
        {
            var OdResponseType =
                CTool.ToODResponseType(CTool.ToString(dCommPar.OD.tbl.Rows[0]["ODResponseType"]));
            var index = CTool.ToString(dCommPar.OD.tbl.Rows[0]["Index"]);
            var subIndex = CTool.ToString(dCommPar.OD.tbl.Rows[0]["SubIndex"]);

            // A match needs both Index and SubIndex and skips channels already filled, so repeated
            // reads of one entry are answered in turn.
            int channelIndex = -1;
            for (int i = 0; i < Channels.Count; i++)
            {
                if (Channels[i].Selected &&
                    string.Compare(Channels[i].Index, index, StringComparison.OrdinalIgnoreCase) == 0 &&
                    string.Compare(Channels[i].SubIndex, subIndex, StringComparison.OrdinalIgnoreCase) == 0 &&
                    !Channels[i].Received)
                {
                    channelIndex = i;
                    break;
                }
            }

            Channels[channelIndex].Value = dCommPar.OD.tbl.Rows[0]["Value"].ToString();
            if ((OdResponseType & ODResponseType.Error) == ODResponseType.Error)
            {
                Channels[channelIndex].ErrorMessage = dCommPar.OD.tbl.Rows[0]["Message"].ToString();
            }

            Channels[channelIndex].Received = true;
            Channels[channelIndex].TimeStamp = dCommPar.TimeStamp;
        }

        public void Process()
        {
            switch (_traceOnlineStMState)
            {
                case TraceOnlineStMState.Stop:
                    ProcessStop();
                    break;
                case TraceOnlineStMState.WaitForQueue:
                    ProcessWaitForQueue();
                    break;
                case TraceOnlineStMState.WaitForNextPeriod:
                    ProcessWaitForNextPeriod();
                    break;
            }
        }

        /// <summary>
        /// The anchor time is taken only before the first sample; later cycles reuse the anchor
        /// advanced by ProcessWaitForNextPeriod.
        /// </summary>
        private void ProcessStop()       
        {       
            if (_elapsedCycle == 0)       
            {       
                _startTime = DateTime.Now;       
            }       
            SendChannels();       
            SetState(TraceOnlineStMState.WaitForQueue);       
        }       
        private void ProcessWaitForQueue()
        {
            if (!ReceiveChannels())
            {
                return;
            }

            OnNewSample?.Invoke(this);

            SetState(TraceOnlineStMState.WaitForNextPeriod);
            _elapsedCycle++;
        }

        private void ProcessWaitForNextPeriod()
        {
            int tracePeriodMs;
            // The period is read under a lock on DTrace.TraceMode, so a changed period applies
            // from the next wait.
            lock (DTrace.TraceMode)
            {
                tracePeriodMs = DTrace.TraceOnlineCfg.OnlineTracePeriodMs;
            }
            
            // The next start is the previous start plus one period, not now plus one period. For
            // example, with 1000 ms starting at t=0, a sample that ends at t=300 sleeps 700 ms. A
            // cycle that overruns t=1000 skips the sleep, so the schedule catches up instead of
            // drifting.
            _startTime = _startTime.AddMilliseconds(tracePeriodMs);
            var ts = _startTime - DateTime.Now;

            int delta = (int) ts.TotalMilliseconds;

            if (delta > 0)
            {
                Thread.Sleep(delta);
            }
            
            SetState(TraceOnlineStMState.Stop);
        }
    }
}
