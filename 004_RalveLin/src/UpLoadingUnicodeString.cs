/*
 * Reads a string entry from a CANopen node through an SDO block upload, in blocks of up to
 * BLOCKSIZE segments. Go steps the state machine through these states until Finished: Ready sends
 * the initiate and start frames, Uploading takes one segment per call, UploadingSegmentFinished
 * acknowledges the block and posts progress, and StopUploading checks the CRC or unused-byte count
 * and confirms the end. BytesLeft, SegNumber and LastUnusedBytes carry the transfer from step to
 * step. Each received byte is appended to Value as one char. Progress goes to the shared
 * DCommQueue as status items, and every wait polls the shared abort flag.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Data;

namespace RalveLin
{
    public class UpLoadingUnicodeString
    {

        /// <summary>
        /// Number of segments per block: sent to the node in the initiate request and in each block
        /// acknowledgement, and the sequence number that closes a full block.
        /// </summary>
        byte BLOCKSIZE = 8;

        private DCommPar DCommPar;
        private Int32 ODPos;
        private int NodeID;
        private ManualResetEvent MrEvent;
        private CANMsgQueue CANMsgQueue;

        private Int32 TimeOutMs;
        private Int32 TimeOutMsAtBegin;
        private Int32 TimeOutMsAtEnd;

        private bool useCRC;
        private DCommQueue commQueue;
        /// <summary>
        /// Size announced by the node, used only for progress; 0 makes progress read 100%.
        /// </summary>
        private uint totalNumberOfBytesToUpload;
        /// <summary>
        /// Starts at -1 so the first block acknowledgement always posts a status.
        /// </summary>
        private int prevPercent;
        private int ExpectedIndex;
        private int ExpectedSubindex;

        public UpLoadingUnicodeStringState State;
        public String Value;
        public String Message;

        private UInt32 BytesLeft;
        private Byte SegNumber;

        public event UpLoadingUnicodeStringSend OnSend;
        public event EventHandler OnClearDriverMessageQueue;
        private UInt32 LastUploadedBytes;
        /// <summary>
        /// Unused bytes of the last accepted segment (7 minus the bytes taken), compared with the
        /// node's end-of-upload count when no CRC is used.
        /// </summary>
        private Int32 LastUnusedBytes;


        public UpLoadingUnicodeString(DCommPar DCommPar, Int32 ODPos, int NodeID, ManualResetEvent MrEvent, 
            CANMsgQueue CANMsgQueue, DCommQueue commQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.NodeID = NodeID;
            this.MrEvent = MrEvent;
            this.CANMsgQueue = CANMsgQueue;
            TimeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
            TimeOutMsAtBegin = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtBegin"]);
            TimeOutMsAtEnd = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtEnd"]);
            // One timeout, the largest of the three columns, bounds every wait in this transfer.
            // Example: 500, 2000 and 1000 give 2000.
            TimeOutMs = Math.Max(Math.Max(TimeOutMs, TimeOutMsAtBegin), TimeOutMsAtEnd);
            this.commQueue = commQueue;
            prevPercent = -1;
        }



        public void Go()
        {
            Value = "";
            State = UpLoadingUnicodeStringState.Ready;
            // Abort and Error are set only just before an exception, so the loop ends either at
            // Finished or by a throw.
            while (State != UpLoadingUnicodeStringState.Finished)
            {
                RalveLinDiagnostics.TraceWriteLine(TraceLevel.Verbose, String.Format("Uploading Unicode: Statemachine: {0}", State));
                StateMachine();
            }
        }

        private void StateMachine()
        {
            switch (this.State)
            {
                case UpLoadingUnicodeStringState.Ready:
                    // Passes false because nothing has been requested yet; later states pass true
                    // so the node is told of the abort.
                    this.CheckIfAbortedByUser(false);
                    ReadyToStartUploading();
                    break;

                case UpLoadingUnicodeStringState.Uploading:
                    this.CheckIfAbortedByUser(true);
                    UploadingToUploadingOrUploadingSegmentFinished();
                    break;

                case UpLoadingUnicodeStringState.UploadingSegmentFinished:
                    this.CheckIfAbortedByUser(true);
                    UploadingSegmentFinishedToUploadingOrStopUploading();
                    break;

                case UpLoadingUnicodeStringState.StopUploading:
                    this.CheckIfAbortedByUser(true);
                    StopUploadingToFinished();
                    break;
            }
        }

        private void ReadyToStartUploading()
        {
            CANMsg CanMsg = new CANMsg();

            CanMsg.Ident = (UInt32)(NodeID | 0x600);
            CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            CanMsg.Length = 8;
            // 0xA4 starts a block upload; data byte 4 carries the block size and bytes 5 to 7 are
            // cleared.
            CanMsg.CmdByte = 0xA4;


            int index = CTool.HexToInt(CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["Index"]));
            int subindex = CTool.HexToInt(CTool.ToString(this.DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));

            CanMsg.Index = index;
            CanMsg.SubIndex = subindex;

            CanMsg.bData[4] = BLOCKSIZE;

            for (int i = 5; i < 8; i++)
                CanMsg.bData[i] = 0;

            ExpectedIndex = index;
            ExpectedSubindex = subindex;

            Value = "";

            SendCanMsg(CanMsg);


            CANMsg CanMsgRes;

            // Replies for other entries are skipped within the remaining time budget, the same way
            // the expedited reader does.
            Int32 remTimeOut = TimeOutMs;
            do
            {
                remTimeOut = Wait(this.MrEvent, remTimeOut);
                CanMsgRes = ReceiveCANMsg();

            } while (CanMsgRes.Index != ExpectedIndex || CanMsgRes.SubIndex != ExpectedSubindex);

            if (CanMsgRes.CmdByte == 0x80)
            {
                State = UpLoadingUnicodeStringState.Abort;
                Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                throw new Exception("Aborted");
            }

            // Both accepted replies announce the size. Bit 2 (0x04), set only in 0xC6, means the
            // node will send a CRC, which StopUploadingToFinished checks.
            switch (CanMsgRes.CmdByte)
            {
                case 0xC2:
                    useCRC = false;
                    break;
                case 0xC6:
                    useCRC = true;
                    break;
                default:
                    throw new Exception("Bad answer received!");
            }

            // Data bytes hold the total size; an empty entry (0) counts as done for the progress.
            BytesLeft = CanMsgRes.UInt32;
            totalNumberOfBytesToUpload = BytesLeft;    // this is used for calculation progress


            // now we send the first segment indication
            CanMsg.Ident = (UInt32)(NodeID | 0x600);
            CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            CanMsg.Length = 8;
            CanMsg.CmdByte = 0xA3; // 160 | 0x03
            for (int i = 1; i < 8; i++)
                CanMsg.bData[i] = 0;

            // Segments inside each block are numbered from 1.
            SegNumber = 1;

            SendCanMsg(CanMsg);

            State = UpLoadingUnicodeStringState.Uploading;
        }

        private void SendCanMsg(CANMsg canMsg)
        {
            // send a message
            if (OnSend != null)
            {
                this.OnSend(this, canMsg);
                RalveLinDiagnostics.TraceWriteLine(TraceLevel.Info, "Uploading Unicode: Transmitted CANMessage:", canMsg);
            }
        }

        /// <summary>
        /// Handles one segment per call, and each call waits with the full TimeOutMs. A frame whose
        /// sequence number differs from SegNumber adds no bytes and does not advance SegNumber, but
        /// it can still close the block.
        /// </summary>
        private void UploadingToUploadingOrUploadingSegmentFinished()
        {
            Wait(this.MrEvent, TimeOutMs);

            CANMsg CanMsgRes = ReceiveCANMsg();            

            if (CanMsgRes.CmdByte == 0x80)
            {
                State = UpLoadingUnicodeStringState.Abort;
                Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                throw new Exception("Aborted");
            }

            // handle receipt
            if ((CanMsgRes.CmdByte & 0x7F) == SegNumber)
            {
                UInt32 prevBytesLeft = BytesLeft;
                if (BytesLeft > 0)
                {
                    // we must read 7 bytes but don't read more than left
                    int m = 1;
                    while (m < 8 && BytesLeft > 0)
                    {
                        // Each byte becomes one char by a plain cast, with no text decoding.
                        Value = Value + ((char)CanMsgRes.bData[m]).ToString();
                        m++;
                        BytesLeft--;
                    }
                    // Example: with 3 bytes left, m ends at 4, giving 4 unused bytes; a full
                    // segment leaves m at 8 and 0 unused.
                    LastUnusedBytes = 8 - m;
                }
                else
                    LastUnusedBytes = 0;
                LastUploadedBytes = prevBytesLeft - BytesLeft;

                // good, so prepare for next segment

                SegNumber++; // first segmentnumber was 1!
            }

            // Bit 7 marks the node's last segment; a sequence number equal to BLOCKSIZE closes a
            // full block. Example: segments 1 to 8 arrive in order, SegNumber reaches 9 and is
            // stepped back to 8, which is acknowledged. If segment 6 is missing when 8 arrives,
            // SegNumber stays at 6 and 5 is acknowledged.
            if (((CanMsgRes.CmdByte & 0x80) == 0x80) || ((CanMsgRes.CmdByte & 0x7F) == BLOCKSIZE))
            {
                SegNumber--; // use the last one again
                State = UpLoadingUnicodeStringState.UploadingSegmentFinished;
            }
        }

        private CANMsg ReceiveCANMsg()
        {
            CANMsg CanMsgRes = CANMsgQueue.Read();
            RalveLinDiagnostics.TraceWriteLine(TraceLevel.Info, "Uploading Unicode: Received CANMessage:", CanMsgRes);
            return CanMsgRes;
        }

        /// <summary>
        /// Acknowledges the block with 0xA2, carrying the last good sequence number and the block
        /// size, then chooses between another block and the end phase.
        /// </summary>
        private void UploadingSegmentFinishedToUploadingOrStopUploading()
        {
            CANMsg CanMsg = new CANMsg();
            CanMsg.Ident = (UInt32)(NodeID | 0x600);
            CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            CanMsg.Length = 8;
            CanMsg.CmdByte = 0xA2; // 160 | 0x02
            CanMsg.bData[1] = SegNumber;
            CanMsg.bData[2] = BLOCKSIZE;
            for (int i = 3; i < 8; i++)
                CanMsg.bData[i] = 0;

            SendCanMsg(CanMsg); // successfull

            // display progress
            float progress = totalNumberOfBytesToUpload == 0 ? 1 : ((float)(totalNumberOfBytesToUpload - BytesLeft) / (float)totalNumberOfBytesToUpload);
            // A status goes out only when the whole-number percent changes, not for every block.
            if (prevPercent != (int)(progress * 100))
            {
                prevPercent = (int)(progress * 100);

                // The queued item is the result of Copy switched to Status mode, with its table
                // cleared and given one progress row for this entry's index and subindex;
                // AcceptChanges marks that row unchanged.
                DCommPar DCommParStatus = this.DCommPar.Copy();
                DCommParStatus.CommParMode = DCommParMode.Status;
                DCommParStatus.OD.tbl.Clear();
                DataRow rowS = this.DCommPar.OD.tbl.Rows[ODPos];
                DCommParStatus.OD.AddStatus(rowS["Index"].ToString(), rowS["SubIndex"].ToString(), string.Format("Uploading... {0:0}%", progress * 100));
                DCommParStatus.OD.tbl.AcceptChanges();

                commQueue.Add(DCommParStatus);
            }

            // Any bytes still left start a new block numbered from 1; otherwise the node's
            // end-of-upload frame is awaited.
            if (BytesLeft > 0)
            {
                SegNumber = 1;
                LastUploadedBytes = 0;
                State = UpLoadingUnicodeStringState.Uploading;
            }
            else
            {
                State = UpLoadingUnicodeStringState.StopUploading;
            }
        }

        private void StopUploadingToFinished()
        {
            Wait(this.MrEvent, TimeOutMs);

            CANMsg CanMsgRes = ReceiveCANMsg();

            // Mask 0xE3 removes n (bits 2 to 4) and keeps the command and end subcommand, so 0xC1
            // through 0xDD match. Any other frame leaves the state unchanged, and the step repeats
            // with another wait.
            if ((CanMsgRes.CmdByte & 0xE3) == 0xC1)
            {
                if (useCRC)
                {
                    // The CRC arrives low byte first in data bytes 1 and 2 and is compared with
                    // CANOpenCRC.CRC over the collected string.
                    UInt16 crc = (UInt16)((CanMsgRes.bData[2] << 8) | CanMsgRes.bData[1]);

                    UInt16 crcCalculated = CANOpenCRC.CRC(Value);
                    if (crc != crcCalculated)
                    {
                        Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                        {
                            CANMsg CanMsgAbort = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.CRCError, ExpectedIndex, ExpectedSubindex);
                            SendCanMsg(CanMsgAbort);
                        }
                        System.Threading.Thread.Sleep(100); // abort message needs some time to be sent
                        throw new Exception("Bad CRC!");
                    }
                    else
                        State = UpLoadingUnicodeStringState.FinishUploading;
                }
                else
                {
                    // Without a CRC, n has to equal the unused bytes of the last segment. Example:
                    // 0xD1 gives (0xD1 & 0x1C) >> 2 = 4, which matches a final segment that held 3
                    // bytes.
                    if (((CanMsgRes.CmdByte & 0x1C) >> 2) != LastUnusedBytes)
                    {
                        State = UpLoadingUnicodeStringState.Abort;
                        Message = this.DCommPar.GetCANOpenAbortCode(CanMsgRes.UInt32);
                        throw new Exception("Aborted");
                    }

                    State = UpLoadingUnicodeStringState.FinishUploading;
                }

                // Confirms the end with 0xA1; FinishUploading is overwritten by Finished just
                // after, and that stops Go.
                CANMsg CanMsg = new CANMsg();
                CanMsg.Ident = (UInt32)(NodeID | 0x600);
                CanMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
                CanMsg.Length = 8;
                CanMsg.CmdByte = 0xA1; // 160 | 0x01
                for (int i = 3; i < 8; i++)
                    CanMsg.bData[i] = 0;

                SendCanMsg(CanMsg);
                State = UpLoadingUnicodeStringState.Finished;
            }
        }

        /// <summary>
        /// Same 100 ms polling as the other readers; the segment steps ignore its return value
        /// because each of them waits with the full TimeOutMs again.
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
            // expected entry goes out, and a TimeoutException ends the transfer.
            State = UpLoadingUnicodeStringState.Error;
            if (OnClearDriverMessageQueue != null)
                this.OnClearDriverMessageQueue(this, new EventArgs());
            CANMsg CanMsg = DCANOpen.GetAbortMessage(this.NodeID, DCANOpen.AbortMessage.Timeout, this.ExpectedIndex, this.ExpectedSubindex);
            SendCanMsg(CanMsg);
            throw new TimeoutException("Time Out!");
        }

        /// <summary>
        /// Only the two listed abort kinds throw; any other value that is not NoAbort clears Value
        /// but lets the transfer go on.
        /// </summary>
        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            if (this.DCommPar.IsAborted != DCommParAbort.NoAbort)
            {
                if (sendAbortMessage)
                {
                    CANMsg AbortMessage = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, ExpectedIndex, ExpectedSubindex);
                    SendCanMsg(AbortMessage);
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
