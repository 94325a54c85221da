/*
 * Reads one numeric object-dictionary entry from a CANopen node through a single expedited SDO
 * upload. Go runs a state machine whose only handled state, Begin, sends the request through
 * OnSend and waits on the event and message queue supplied by the caller. It then stores the reply
 * as text in Value and its time in TimeStamp, or it throws. Each wait polls the abort flag of the
 * shared DCommPar. On a timeout the driver queue is cleared through OnClearDriverMessageQueue and
 * an abort frame is sent. The entry's index, subindex, data type and timeout come from its row in
 * the object table.
 */
using System;
using System.Threading;

namespace RalveLin
{
    public class UpLoading124
    {
        private DCommPar DCommPar;
        private Int32 ODPos;
        private int NodeID;
        private ManualResetEvent MrEvent;
        private CANMsgQueue CANMsgQueue;
        /// <summary>
        /// Total milliseconds allowed for the reply, read from the entry's TimeOutMs column; Wait
        /// spends it in 100 ms steps.
        /// </summary>
        private Int32 TimeOutMs;

        /// <summary>
        /// Lets replies for other entries be skipped, and gives abort frames the entry being read;
        /// both stay 0 until the request is built.
        /// </summary>
        private int ExpectedIndex;
        private int ExpectedSubindex;

        /// <summary>
        /// Stays at DateTime.MinValue until a reply is fully decoded, then holds that reply's time
        /// stamp.
        /// </summary>
        public DateTime TimeStamp = DateTime.MinValue;

        public UpLoading124State State;
        public String Value;
        public String Message;

        public event UpLoading124Send OnSend;
        public event EventHandler OnClearDriverMessageQueue;

        public UpLoading124(DCommPar DCommPar, Int32 ODPos, int NodeID, ManualResetEvent MrEvent, CANMsgQueue CANMsgQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.NodeID = NodeID;
            this.MrEvent = MrEvent;
            this.CANMsgQueue = CANMsgQueue;
            TimeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
        }

        public void Go()
        {
            // Begin either sets End or throws, so the loop makes exactly one pass; Abort and Error
            // are set only just before an exception.
            State = UpLoading124State.Begin;
            while (State != UpLoading124State.End)
                StateMachine();
        }

        private void StateMachine()
        {
            switch (State)
            {
                case UpLoading124State.Begin:
                    // Passes false because no request has gone out yet, so a pending abort only
                    // throws and sends no abort frame.
                    this.CheckIfAbortedByUser(false);
                    BeginToLast0x124ProtocSentOrError();
                    break;
            }
        }

        private void BeginToLast0x124ProtocSentOrError()
        {
            CANMsg CanMsg = new CANMsg();
            // SDO request identifier: the node ID ORed into 0x600, so node 5 gives 0x605.
            CanMsg.Ident = (UInt32)(NodeID | 0x600);
            CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            CanMsg.Length = 8;
            // 0x40 asks the node to start an upload of the entry given by Index and SubIndex.
            CanMsg.CmdByte = 0x40;
            CANMsg CanMsgRes;

            int index = CTool.HexToInt(CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["Index"]));
            int subindex = CTool.HexToInt(CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));

            CanMsg.Index = index;
            CanMsg.SubIndex = subindex;

            ExpectedIndex = index;
            ExpectedSubindex = subindex;



            // With no OnSend handler nothing reaches the bus, and the wait below ends in a
            // timeout.
            if (OnSend != null)
                this.OnSend(this, CanMsg);

            // Each pass gets only the time left, so skipped replies for other entries cannot
            // stretch the total. Wait returns at once while the queue is not empty, which drains
            // stale frames first. Example: 1000 ms, signalled on the first 100 ms step, leaves 900
            // ms for the next pass.
            Int32 remTimeOut = TimeOutMs;
            do
            {
                remTimeOut = Wait(this.MrEvent, remTimeOut);
                CanMsgRes = CANMsgQueue.Read();

            } while (CanMsgRes.Index != ExpectedIndex || CanMsgRes.SubIndex != ExpectedSubindex);

            // 0x80 is the node's abort reply; its 32-bit data value is turned into readable text
            // in Message before the throw.
            if (CanMsgRes.CmdByte == 0x80)
            {
                State = UpLoading124State.Abort;
                Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                throw new Exception("Aborted");
            }

            int entrySize = 0;

            // Bits 0 and 1 both set means an expedited reply with its size given, and bits 2 and 3
            // hold the number of unused bytes out of four. Example: 0x4B has n = 2, so entrySize
            // is 2; 0x43 gives 4 and 0x4F gives 1. Any other reply, segmented ones included, is
            // rejected.
            if (CanMsgRes.GetDataBit(0, 0) == 1 && CanMsgRes.GetDataBit(0, 1) == 1)
            {
                //Expedited
                entrySize = 4 - (CanMsgRes.GetDataBit(0, 3) * 2 + CanMsgRes.GetDataBit(0, 2));
            }
            else
            {
                throw new Exception("Size mismatch!");
            }

            ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["ODDataType"]));

            // Only the seven listed types have their size checked; any other type passes
            // unchecked, and the next switch then leaves Value as it was.
            switch (odDataType)
            {
                case ODDataType.INT8:
                    if (entrySize != 1)
                        throw new Exception("Size mismatch!");
                    break;

                case ODDataType.INT16:
                    if (entrySize != 2)
                        throw new Exception("Size mismatch!");
                    break;

                case ODDataType.INT32:
                    if (entrySize != 4)
                        throw new Exception("Size mismatch!");
                    break;

                case ODDataType.UNSIGNED8:
                    if (entrySize != 1)
                        throw new Exception("Size mismatch!");
                    break;

                case ODDataType.UNSIGNED16:
                    if (entrySize != 2)
                        throw new Exception("Size mismatch!");
                    break;

                case ODDataType.UNSIGNED32:
                    if (entrySize != 4)
                        throw new Exception("Size mismatch!");
                    break;

                case ODDataType.REAL32:
                    if (entrySize != 4)
                        throw new Exception("Size mismatch!");
                    break;

                default:
                    break;
            }

            switch (odDataType)
            {
                case ODDataType.INT8:
                    this.Value = CanMsgRes.Int8.ToString();
                    break;

                case ODDataType.INT16:
                    this.Value = CanMsgRes.Int16.ToString();
                    break;

                case ODDataType.INT32:
                    this.Value = CanMsgRes.Int32.ToString();
                    break;

                case ODDataType.UNSIGNED8:
                    this.Value = CanMsgRes.UInt8.ToString();
                    break;

                case ODDataType.UNSIGNED16:
                    this.Value = CanMsgRes.UInt16.ToString();
                    break;

                case ODDataType.UNSIGNED32:
                    this.Value = CanMsgRes.UInt32.ToString();
                    break;

                case ODDataType.REAL32:
                    this.Value = CTool.ToString(CanMsgRes.Real32);
                    break;

                default:
                    break;
            }


            // TimeStamp changes only here, after decoding has succeeded.
            State = UpLoading124State.End;
            TimeStamp = CanMsgRes.TimeStamp; 

        }


        /// <summary>
        /// Polls in 100 ms steps: each step checks the abort flag, returns if the queue holds a
        /// frame, then waits on the event. It returns the time left. With 1000 ms and no frame it
        /// runs 11 steps (counter 0 to 1000) before timing out. A signal on the last step returns
        /// -100, and the next call then times out without waiting.
        /// </summary>
        private Int32 Wait(ManualResetEvent mre, Int32 timeout)
        {
            Int32 sleepCounterMs = 0;
            while (sleepCounterMs <= timeout)
            {
                this.CheckIfAbortedByUser(true);
                if (CANMsgQueue.Count != 0)
                {
                    return timeout - sleepCounterMs;
                }
                sleepCounterMs = sleepCounterMs + 100;
                if (mre.WaitOne(100, false))
                {
                    return timeout - sleepCounterMs;
                }

            }
            // On timeout the driver queue is cleared through the event, the node receives a
            // timeout abort for the expected entry, and a TimeoutException ends the upload.
            State = UpLoading124State.Error;
            if (OnClearDriverMessageQueue != null)
                this.OnClearDriverMessageQueue(this, new EventArgs());
            CANMsg CanMsg = DCANOpen.GetAbortMessage(this.NodeID, DCANOpen.AbortMessage.Timeout, this.ExpectedIndex, this.ExpectedSubindex);
            if (OnSend != null)
                this.OnSend(this, CanMsg);
            throw new TimeoutException("Time Out!");
        }

        /// <summary>
        /// Only the two listed abort kinds throw. Any other value that is not NoAbort clears Value,
        /// and may send the abort frame, but lets the upload go on.
        /// </summary>
        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            if (this.DCommPar.IsAborted != DCommParAbort.NoAbort)
            {
                if (sendAbortMessage)
                {
                    CANMsg AbortMessage = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, ExpectedIndex, ExpectedSubindex);
                    if (OnSend != null)
                        this.OnSend(this, AbortMessage);
                }
                this.Value = "";

                switch (this.DCommPar.IsAborted)
                {
                    case DCommParAbort.AbortedByUser:
                        throw new Exception("Aborted by user.");

                    case DCommParAbort.AbortedBySDTE:
                        throw new Exception(string.Format("Aborted by {0}.", DAppData.ApplicationName));

                    default:
                        break;
                }
            }

        }

    }
}
