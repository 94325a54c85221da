/*
 * Reads an object-dictionary entry from a CANopen node through an SDO upload. It accepts either an
 * expedited reply or a segmented transfer and turns the bytes into Value. Go begins in Begin,
 * which sends the initiate request and either finishes at once or moves to Cycle. Each Cycle call
 * requests one segment with an alternating toggle bit and appends its data bytes to byteResult
 * until the node marks the last one. Strings are decoded as ASCII, and 8-byte integer and double
 * types are converted from the collected bytes. Waits poll the shared abort flag, and timeouts
 * clear the driver queue and send an abort frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Data;

namespace RalveLin
{
    public class UpLoadingVisibleString
    {
        private DCommPar DCommPar;
        private Int32 ODPos;
        private int NodeID;
        private ManualResetEvent MrEvent;
        private CANMsgQueue CANMsgQueue;

        private Int32 TimeOutMs;
        private Int32 TimeOutMsAtBegin;
        private Int32 TimeOutMsAtEnd;

        private int ExpectedIndex;
        private int ExpectedSubindex;

        public UpLoadingVisibleStringState State;
        public String Value;
        private List<Byte> byteResult;
        public String Message;
        private UInt32 BytesLeft;
        /// <summary>
        /// Starts true and is flipped before each request, so the first segment request carries
        /// toggle 0.
        /// </summary>
        private Boolean ToggleBit = true;

        public event UpLoadingVisibleStringSend OnSend;
        public event EventHandler OnClearDriverMessageQueue;

        public UpLoadingVisibleString(DCommPar DCommPar, Int32 ODPos, int NodeID, ManualResetEvent MrEvent, CANMsgQueue CANMsgQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.NodeID = NodeID;
            this.MrEvent = MrEvent;
            this.CANMsgQueue = CANMsgQueue;
            TimeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
            TimeOutMsAtBegin = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtBegin"]);
            TimeOutMsAtEnd = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtEnd"]);

            // The end timeout is never shorter than the normal one; the begin timeout is combined
            // the same way where it is used.
            TimeOutMsAtEnd = Math.Max(TimeOutMs, TimeOutMsAtEnd);
        }

        public void Go()
        {
            Value = "";
            // The result buffer and Value are reset at the start of each run.
            byteResult = new List<Byte>();
            State = UpLoadingVisibleStringState.Begin;
            // Begin and Cycle either move on or throw; Abort and Error are set only just before an
            // exception.
            while (State != UpLoadingVisibleStringState.End)
                StateMachine();
        }

        private void StateMachine()
        {
            switch (State)
            {
                case UpLoadingVisibleStringState.Begin:
                    // Passes false because no request is out yet, so a pending abort sends no
                    // abort frame.
                    this.CheckIfAbortedByUser(false);
                    BeginToEndOrCycle();
                    break;

                case UpLoadingVisibleStringState.Cycle:
                    this.CheckIfAbortedByUser(true);
                    CycleToCycleOrEnd();
                    break;
            }
        }

        private void BeginToEndOrCycle()
        {
            // 1st message
            //0x40=Initiate Domain Upload Request


            CANMsg CanMsg = new CANMsg();
            CanMsg.Ident = (UInt32)(NodeID | 0x600);
            CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            CanMsg.Length = 8;
            CanMsg.CmdByte = 0x40;
            CANMsg CanMsgRes;

            int index = CTool.HexToInt(CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["Index"]));
            int subindex = CTool.HexToInt(CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));

            CanMsg.Index = index;
            CanMsg.SubIndex = subindex;

            for (int i = 5; i < 8; i++)
                CanMsg.bData[i] = 0;

            ExpectedIndex = index;
            ExpectedSubindex = subindex;

            if (OnSend != null)
                this.OnSend(this, CanMsg);

            // The larger of TimeOutMs and TimeOutAtBegin bounds all passes together, and replies
            // for other entries are skipped within that budget.
            Int32 remTimeOut = Math.Max(TimeOutMs, TimeOutMsAtBegin);
            do
            {
                remTimeOut = Wait(this.MrEvent, remTimeOut);
                CanMsgRes = CANMsgQueue.Read();
            } while (CanMsgRes.Index != ExpectedIndex || CanMsgRes.SubIndex != ExpectedSubindex);


            // 2nd message

            if (CanMsgRes.CmdByte == 0x80)
            {
                State = UpLoadingVisibleStringState.Abort;
                Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                throw new Exception("Aborted");
            }

            //Expedited Upload Start Response
            if (CanMsgRes.GetDataBit(0, 1) == 1)
            {
                // Bits 2-3 give the unused bytes out of four when bit 0 (size indicated) is set, so
                // n = 2 yields two value bytes read from data bytes 4 and 5; else all four count.
                int numOfValueBytes = CanMsgRes.GetDataBit(0, 0) == 0 ? 4 : 4 - (CanMsgRes.GetDataBit(0, 3) * 2 + CanMsgRes.GetDataBit(0, 2)); // up to 4
                for (int i = 0; i < numOfValueBytes; i++)
                    byteResult.Add(CanMsgRes.bData[4 + i]);

                // Expedited replies are accepted only for the two string types; any other type
                // ends in Error with "Bad entry size!".
                State = UpLoadingVisibleStringState.End;

                ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["ODDataType"]));

                switch (odDataType)
                {
                    case ODDataType.VISIBLE_STRING:
                    case ODDataType.UNICODE_STRING:
                        // Both string types are decoded as ASCII, one char per byte.
                        Value = Encoding.ASCII.GetString(byteResult.ToArray(), 0, byteResult.Count);
                        break;

                    default:
                        State = UpLoadingVisibleStringState.Error;
                        Message = "Bad entry size!";
                        throw new Exception(Message);
                }
            }
            else
            {
                // The reply's 32-bit data value is taken as the byte count that Cycle counts down.
                BytesLeft = CanMsgRes.UInt32;
                //Normal Upload Start Response
                State = UpLoadingVisibleStringState.Cycle;
            }
        }

        private void CycleToCycleOrEnd()
        {
            CANMsg CanMsg = new CANMsg();
            CanMsg.Ident = (UInt32)(NodeID | 0x600);
            CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            CanMsg.Length = 8;
            //clientCommandSpecifier ccs = 3 (Upload segment request)
            CanMsg.CmdByte = 0x60; //0110 0000b 

            // Bit 4 is the toggle, and bits 5 and 6 restate the 0x60 command, so requests
            // alternate 0x60, 0x70, 0x60.
            ToggleBit = !ToggleBit;
            CanMsg.SetDataBit(0, 4, ToggleBit);
            CanMsg.SetDataBit(0, 5, true);
            CanMsg.SetDataBit(0, 6, true);

            for (int i = 1; i < 8; i++)
                CanMsg.bData[i] = 0;

            if (OnSend != null)
                this.OnSend(this, CanMsg);

            Int32 timeout = 0;

            // Seven or fewer bytes left means this should be the final segment, which gets the end
            // timeout. Example: 10 bytes left uses TimeOutMs, and 7 uses TimeOutMsAtEnd.
            if (BytesLeft <= 7)
                timeout = TimeOutMsAtEnd;
            else
                timeout = TimeOutMs;

            // Each segment gets a full timeout, and the first queued frame is taken as its reply.
            Wait(MrEvent, timeout);
            CANMsg CanMsgRes = CANMsgQueue.Read();

            if (CanMsgRes.CmdByte == 0x80)
            {
                State = UpLoadingVisibleStringState.Abort;
                Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                throw new Exception("Aborted");
            }

            int m = 1;
            // Takes at most seven data bytes from bytes 1 to 7 and never goes past BytesLeft; 3
            // bytes left adds 3 and leaves BytesLeft at 0. The single & evaluates both sides but
            // gives the same result as &&.
            while (m < 8 & BytesLeft != 0)
            {
                byteResult.Add(CanMsgRes.bData[m]);
                m++;
                BytesLeft--;
            }

            // Bit 0 of the reply marks the last segment; without it the state stays Cycle and
            // another segment is requested.
            if (CanMsgRes.GetDataBit(0, 0) == 1)
            {
                State = UpLoadingVisibleStringState.End;

                ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["ODDataType"]));

                switch (odDataType)
                {
                    case ODDataType.VISIBLE_STRING:
                    case ODDataType.UNICODE_STRING:
                        Value = Encoding.ASCII.GetString(byteResult.ToArray(), 0, byteResult.Count);
                        break;

                    case ODDataType.INT64:
                        // The 64-bit types need exactly 8 collected bytes, and BitConverter reads
                        // them in the host's byte order.
                        if (byteResult.Count != 8)
                        {
                            State = UpLoadingVisibleStringState.Error;
                            Message = "Bad entry size!";
                            throw new Exception(Message);
                        }
                        Value = CTool.ToString(BitConverter.ToInt64(byteResult.ToArray(), 0));
                        break;

                    case ODDataType.UNSIGNED64:
                        if (byteResult.Count != 8)
                        {
                            State = UpLoadingVisibleStringState.Error;
                            Message = "Bad entry size!";
                            throw new Exception(Message);
                        }
                        Value = CTool.ToString(BitConverter.ToUInt64(byteResult.ToArray(), 0));
                        break;

                    case ODDataType.REAL64:
                        if (byteResult.Count != 8)
                        {
                            State = UpLoadingVisibleStringState.Error;
                            Message = "Bad entry size!";
                            throw new Exception(Message);
                        }
                        Value = CTool.ToString(BitConverter.ToDouble(byteResult.ToArray(), 0));
                        break;

                    // Any other type after a segmented transfer, the 32-bit types included, is
                    // rejected.
                    default:
                        throw new NotSupportedException("Not supported type!");
                }
            }
        }

        /// <summary>
        /// Polls in 100 ms steps, checking the abort flag and the queue before each event wait, and
        /// returns the time left; Cycle ignores that value.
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
            // On timeout the driver queue is cleared through the event, a timeout abort for the
            // expected entry goes out, and a TimeoutException ends the upload.
            State = UpLoadingVisibleStringState.Error;
            if (OnClearDriverMessageQueue != null)
                this.OnClearDriverMessageQueue(this, new EventArgs());
            CANMsg CanMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.Timeout, ExpectedIndex, ExpectedSubindex);
            if (OnSend != null)
                this.OnSend(this, CanMsg);
            throw new TimeoutException("Time Out!");
        }

        /// <summary>
        /// Only the two listed abort kinds throw; any other value that is not NoAbort clears Value
        /// and lets the upload go on.
        /// </summary>
        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            if (this.DCommPar.IsAborted != DCommParAbort.NoAbort)
            {
                if (sendAbortMessage)
                {
                    CANMsg CanMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, ExpectedIndex, ExpectedSubindex);
                    if (OnSend != null)
                        this.OnSend(this, CanMsg);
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
