/*
 * Downloads the string value of one object-dictionary entry to a CANopen node as an SDO block
 * transfer, through a state machine that Go steps until State is Finished. The states run Ready →
 * BeginDownloading → Downloading (once per segment) → DownloadingSegmentFinished (once per block)
 * → StopDownloading → FinishDownloading. Each state either sends a frame through OnSend or waits
 * on the shared MrEvent and CANMsgQueue for the node's reply. Progress text goes to commQueue as
 * Status-mode copies of DCommPar. Node aborts, user aborts, timeouts and unexpected command bytes
 * end the run by throwing out of Go.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace RalveLin
{
    public class DownLoadingUnicodeString
    {
        /// <summary>
        /// Hold the parameters and device description
        /// </summary>
        private DCommPar DCommPar;
        /// <summary>
        /// The position of the data to download in the given device OD
        /// </summary>
        private int ODPos;
        /// <summary>
        /// NodeID of the device
        /// </summary>
        private int NodeID;
        /// <summary>
        /// Holds the ManualResetEvent which provides that this state machine can wait 
        /// until the received message has arrived
        /// </summary>
        private ManualResetEvent MrEvent;
        /// <summary>
        /// Buffer to the received messages
        /// </summary>
        private CANMsgQueue CANMsgQueue;
        /// <summary>
        /// Determines if the communication partner supports CRC checking (or if it is activated)
        /// </summary>
        private bool useCRC;
        /// <summary>
        /// Time out for waiting on a message from the communication partner in ms
        /// </summary>
        private int TimeOutMs;
        /// <summary>
        /// Time out for waiting on a message from the communication partner at the beginning in ms
        /// </summary>
        private int TimeOutMsAtBegin;
        /// <summary>
        /// Time out for waiting on a message from the communication partner at the end in ms
        /// </summary>
        private int TimeOutMsAtEnd;
        /// <summary>
        /// The data to be downloaded
        /// </summary>
        private string Value;
        /// <summary>
        /// Sent index
        /// </summary>
        private int ExpectedIndex;
        /// <summary>
        /// Sent subindex
        /// </summary>
        private int ExpectedSubindex;
        /// <summary>
        /// Bytes left to download
        /// </summary>
        private uint BytesLeft;
        /// <summary>
        /// Segment number
        /// </summary>
        private byte SegNumber;
        /// <summary>
        /// Segment size
        /// </summary>
        private byte SegSize;
        /// <summary>
        /// Unused bytes
        /// </summary>
        private int LastUnusedBytes;
        /// <summary>
        /// Last whole percent reported; starting at -1 makes the first segment always post a
        /// status.
        /// </summary>
        private int prevPercent;
        /// <summary>
        /// Size fixed in Ready and used as the progress denominator; unlike BytesLeft it is never
        /// rewound for retransmission.
        /// </summary>
        private uint totalNumberOfBytesToDownload;
        /// <summary>
        /// Details of current state
        /// </summary>
        public string Message;
        /// <summary>
        /// Current download state
        /// </summary>
        public DownLoadingUnicodeStringState State;
        /// <summary>
        /// Called when a CAN message has to be sent
        /// </summary>
        public event DownLoadingUnicodeStringSend OnSend;
        /// <summary>
        /// Raised by Wait on timeout, just before it sends the timeout abort frame, so the owner
        /// can discard queued driver messages.
        /// </summary>
        public event EventHandler OnClearDriverMessageQueue;
        /// <summary>
        /// Receives status copies describing progress; this class only adds to it.
        /// </summary>
        private DCommQueue commQueue;
        public DownLoadingUnicodeString(DCommPar DCommPar, int ODPos, int NodeID, ManualResetEvent MrEvent, CANMsgQueue CANMsgQueue, DCommQueue commQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.NodeID = NodeID;
            this.MrEvent = MrEvent;
            this.CANMsgQueue = CANMsgQueue;
            this.commQueue = commQueue;
            this.prevPercent = -1;
            this.TimeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
            this.TimeOutMsAtBegin = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtBegin"]);
            this.TimeOutMsAtEnd = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtEnd"]);

            // The end-of-download wait is never shorter than the normal per-message timeout:
            // TimeOutMs 500 with TimeOutAtEnd 200 gives 500.
            this.TimeOutMsAtEnd = Math.Max(TimeOutMs, TimeOutMsAtEnd);
        }
        /// <summary>
        /// Call this to go further
        /// </summary>
        public void Go()
        {
            this.State = DownLoadingUnicodeStringState.Ready;
            // Go returns only after FinishDownloading sees the end confirmation; every failure
            // leaves through an exception thrown inside StateMachine.
            while (this.State != DownLoadingUnicodeStringState.Finished)
            {
                RalveLinDiagnostics.TraceWriteLine(System.Diagnostics.TraceLevel.Verbose, string.Format("Downloading Unicode: Statemachine: {0}", State));
                StateMachine();
            }
        }


        /// <summary>
        /// Callback function for the child state machine
        /// </summary>
        private void StateMachine()
        {
            CANMsg canMsg = null;
            CANMsg recvCanMsg = null;



            switch (State)
            {
                case DownLoadingUnicodeStringState.Ready:

                    // false: nothing has been sent to the node yet, so an abort only throws and
                    // sends no abort frame.
                    this.CheckIfAbortedByUser(false);


                    canMsg = new CANMsg();

                    //Sent index
                    int idx = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Index"]));
                    //Sent subindex
                    int subidx = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));

                    // 1536 is 0x600, the SDO client-to-server COB-ID base, ORed with the node ID.
                    canMsg.Ident = (uint)(NodeID | 1536);
                    canMsg.IsTypeExtended = DCommPar.IsTypeExtended;
                    canMsg.Length = 8;
                    // 198 is 0xC6, a block download initiate with the size-indicated and
                    // CRC-supported bits set; the node's reply decides whether CRC is actually
                    // used.
                    canMsg.CmdByte = 198;
                    canMsg.Index = idx;
                    canMsg.SubIndex = subidx;

                    //target index and subindex
                    ExpectedIndex = idx;
                    // Kept so that replies for other entries can be skipped and abort frames name
                    // this entry.
                    ExpectedSubindex = subidx;



                    //data to download
                    Value = CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Value"]);
                    //length of data in bytes to download

                    canMsg.UInt32 = (UInt32)Value.Length;


                    // The announced size equals the char count because Downloading sends each char
                    // as its low byte only.
                    BytesLeft = (uint)Value.Length;
                    totalNumberOfBytesToDownload = BytesLeft;

                    SendCANMsg(canMsg);

                    // Status-mode clone whose table is cleared down to a single row for this
                    // entry, carrying only the progress text.
                    DCommPar dStatus = DCommPar.Copy();
                    dStatus.CommParMode = DCommParMode.Status;
                    dStatus.OD.tbl.Clear();
                    System.Data.DataRow dr_odStatus = DCommPar.OD.tbl.Rows[ODPos];
                    dStatus.OD.AddStatus(dr_odStatus["Index"].ToString(), dr_odStatus["SubIndex"].ToString(), "Initializing downloading");
                    dStatus.OD.tbl.AcceptChanges();
                    commQueue.Add(dStatus);

                    this.State = DownLoadingUnicodeStringState.BeginDownloading;
                    break;

                case DownLoadingUnicodeStringState.BeginDownloading:

                    int timeOutMsCopy = 0;
                    try
                    {
                        // The first reply may take as long as the larger of the begin timeout and
                        // the normal timeout.
                        timeOutMsCopy = Math.Max(this.TimeOutMsAtBegin, TimeOutMs);
                    }
                    catch { }
                    // A fixed one-second pause happens before the timeout budget starts counting.
                    Thread.Sleep(1000);


                    bool repeat = false;
                    do
                    {

                        // Wait returns the unused budget, so replies for other entries consume one
                        // shared timeout instead of restarting it.
                        timeOutMsCopy = this.Wait(MrEvent, timeOutMsCopy);
                        recvCanMsg = ReceiveCANMsg();

                        if (recvCanMsg.Index != ExpectedIndex | recvCanMsg.SubIndex != ExpectedSubindex)
                        {
                            repeat = true;
                        }
                        else
                        {
                            repeat = false;
                        }

                    } while (repeat);



                    // 128 (0x80) is an SDO abort; its UInt32 carries the abort code that
                    // GetCANOpenAbortCode turns into Message.
                    if (recvCanMsg.CmdByte == 128)
                    {
                        this.State = DownLoadingUnicodeStringState.Abort;
                        this.Message = this.DCommPar.GetCANOpenAbortCode(recvCanMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    // Byte 4 of the initiate response is the block size: how many segments may be
                    // sent before the node acknowledges.
                    SegSize = recvCanMsg.bData[4];
                    SegNumber = 1;


                    // State is set before the command byte is checked, so a bad byte throws with
                    // State already Downloading.
                    this.State = DownLoadingUnicodeStringState.Downloading;
                    switch (recvCanMsg.CmdByte)
                    {
                        // 160 is 0xA0 (initiate response without CRC); 164 adds bit 2, the node's
                        // CRC flag, which makes StopDownloading append a CRC.
                        case 160:// Without CRC
                            this.useCRC = false;
                            break;
                        case 160 + 4:
                            this.useCRC = true;
                            break;
                        default:
                            throw new Exception("Bad command byte!");

                    }



                    break;

                case DownLoadingUnicodeStringState.Downloading:

                    // true: the transfer is under way, so an abort frame is sent before throwing.
                    this.CheckIfAbortedByUser(true);

                    canMsg = new CANMsg();
                    canMsg.Ident = (uint)(NodeID | 1536);
                    canMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
                    canMsg.Length = 8;

                    // Bit 7 marks the last segment and is set when the remaining data fits in the
                    // seven data bytes; for 10 chars the command bytes are 1 and then 130.
                    if (BytesLeft > 7)
                    {
                        canMsg.CmdByte = SegNumber;
                    }
                    else
                    {
                        canMsg.CmdByte = (byte)(SegNumber | 128);
                    }

                    // Data fills bytes 1 to 7 after the command byte; Value.Length - BytesLeft is
                    // the index of the next unsent char.
                    int i = 1;
                    while ((i < 8) && (BytesLeft > 0))
                    {
                        canMsg.bData[i] = (byte)Value[Value.Length - (int)BytesLeft];
                        i++;
                        BytesLeft--;
                    }


                    // A block ends when SegNumber reaches the node's block size or the data runs
                    // out; both cases wait for an acknowledgement.
                    if (SegNumber < SegSize & BytesLeft != 0)
                    {
                        SegNumber++;
                    }
                    else
                    {
                        // i is one past the last filled byte, so 8 - i is the number of unused
                        // data bytes: 3 chars fill bytes 1–3, i is 4, and 4 bytes are unused. A
                        // block that ends with data still left has a full segment, giving 0.
                        LastUnusedBytes = 8 - i;
                        State = DownLoadingUnicodeStringState.DownloadingSegmentFinished;
                    }

                    SendCANMsg(canMsg);


                    float progress;
                    // An empty Value has nothing to divide by and counts as done.
                    progress = totalNumberOfBytesToDownload == 0 ? 1 : (float)(totalNumberOfBytesToDownload - BytesLeft) / (float)totalNumberOfBytesToDownload;




                    // A status is posted only when the whole percent changes; for 10 chars the
                    // first segment reports 70% and the second 100%.
                    if (this.prevPercent != (int)(progress * 100))
                    {
                        this.prevPercent = (int)(progress * 100);

                        dStatus = DCommPar.Copy();
                        dStatus.CommParMode = DCommParMode.Status;
                        dStatus.OD.tbl.Clear();
                        dr_odStatus = DCommPar.OD.tbl.Rows[ODPos];
                        dStatus.OD.AddStatus(dr_odStatus["Index"].ToString(), dr_odStatus["SubIndex"].ToString(), string.Format("Downloading... {0:0}%", progress * 100));
                        dStatus.OD.tbl.AcceptChanges();
                        commQueue.Add(dStatus);
                    }


                    break;

                case DownLoadingUnicodeStringState.DownloadingSegmentFinished:

                    // The remaining budget is ignored; each block acknowledgement gets the full
                    // TimeOutMs.
                    this.Wait(MrEvent, TimeOutMs);
                    recvCanMsg = this.ReceiveCANMsg();

                    if (recvCanMsg.CmdByte == 128)
                    {
                        this.State = DownLoadingUnicodeStringState.Abort;
                        this.Message = this.DCommPar.GetCANOpenAbortCode(recvCanMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    // The 0xE3 mask keeps command-specifier bits 7–5 and subcommand bits 1–0; 0xA2
                    // is the block acknowledgement. Any other reply leaves State unchanged, so the
                    // next call waits again.
                    if (((recvCanMsg.CmdByte & 0xE3) == 0xA2))
                    {

                        // The node may change the block size with each acknowledgement.
                        SegSize = recvCanMsg.bData[2];


                        // bData[1] is the last sequence number the node received correctly; the
                        // difference is the number of segments to send again.
                        int numSent = SegNumber - recvCanMsg.bData[1];


                        if (numSent > 0)
                        {
                            // Rewinds by numSent seven-byte segments minus the padding of the last
                            // one: SegNumber 5, ack 3 and LastUnusedBytes 2 give 14 - 2 = 12
                            // bytes, sent again as segments 1 and 2 of a new block.
                            BytesLeft += (uint)(numSent * 7 - this.LastUnusedBytes);
                            SegNumber = 1;
                            State = DownLoadingUnicodeStringState.Downloading;
                        }
                        else
                        {
                            // Everything was acknowledged: either start the next block at sequence
                            // 1 or, with no data left, end the transfer.
                            if (BytesLeft > 0)
                            {
                                SegNumber = 1;
                                State = DownLoadingUnicodeStringState.Downloading;
                            }
                            else
                            {
                                State = DownLoadingUnicodeStringState.StopDownloading;
                            }
                        }





                    }


                    break;

                case DownLoadingUnicodeStringState.StopDownloading:

                    this.CheckIfAbortedByUser(true);

                    canMsg = new CANMsg();
                    canMsg.Ident = (uint)(NodeID | 1536);
                    canMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
                    canMsg.Length = 8;
                    // 193 is 0xC1, end block download; LastUnusedBytes goes into bits 4–2 to tell
                    // the node how many trailing bytes of the last segment hold no data.
                    canMsg.CmdByte = (byte)(193 | (LastUnusedBytes << 2));

                    if (useCRC == true)
                    {
                        // The CRC covers the whole Value and is sent low byte first.
                        ushort CRC = CANOpenCRC.CRC(Value);
                        canMsg.bData[1] = (byte)(CRC & 0x000000FF);
                        canMsg.bData[2] = (byte)((CRC & 0x0000FF00) >> 8);
                        for (i = 3; i < 8; i++)
                        {
                            canMsg.bData[i] = 0;
                        }

                    }
                    else
                    {
                        for (i = 1; i < 8; i++)
                        {
                            canMsg.bData[i] = 0;
                        }
                    }



                    // State and the status report are updated before the end frame is sent.
                    State = DownLoadingUnicodeStringState.FinishDownloading;

                    dStatus = DCommPar.Copy();
                    dStatus.CommParMode = DCommParMode.Status;
                    dStatus.OD.tbl.Clear();
                    System.Data.DataRow dr_odStatus_ = DCommPar.OD.tbl.Rows[ODPos];
                    dStatus.OD.AddStatus(dr_odStatus_["Index"].ToString(), dr_odStatus_["SubIndex"].ToString(), "Finishing Downloading");
                    dStatus.OD.tbl.AcceptChanges();
                    commQueue.Add(dStatus);

                    SendCANMsg(canMsg);

                    break;

                case DownLoadingUnicodeStringState.FinishDownloading:

                    int timeOutMsCopy2 = 0;
                    try
                    {
                        // TimeOutMsAtEnd was already raised to at least TimeOutMs in the
                        // constructor.
                        timeOutMsCopy2 = TimeOutMsAtEnd;
                    }
                    catch { }
                    Thread.Sleep(1000);
                    this.Wait(MrEvent, timeOutMsCopy2);
                    recvCanMsg = this.ReceiveCANMsg();

                    if (recvCanMsg.CmdByte == 128)
                    {
                        this.State = DownLoadingUnicodeStringState.Abort;
                        this.Message = this.DCommPar.GetCANOpenAbortCode(recvCanMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    // With the same mask, 0xA1 is the end-block response; any other reply keeps
                    // the state, so the next call waits again.
                    if (((recvCanMsg.CmdByte & 0xE3) == 0xA1))
                    {
                        this.State = DownLoadingUnicodeStringState.Finished;
                    }

                    break;

            }

        }


        /// <summary>
        /// Call this to receive the next CANMsg from the device
        /// </summary>
        /// <returns>the message</returns>
        private CANMsg ReceiveCANMsg()
        {
            // Called only after Wait has seen a queued message or the event.
            CANMsg r = this.CANMsgQueue.Read();
            RalveLinDiagnostics.TraceWriteLine(TraceLevel.Info, "Downloading Unicode: Received CANMessage:", r);
            return r;
        }



        /// <summary>
        /// Call this to send a CANMsg to the device
        /// </summary>
        /// <param name="canMsg">the message to send to the device</param>
        private void SendCANMsg(CANMsg canMsg)
        {

            // With no subscriber the frame is dropped and not traced.
            if (this.OnSend != null)
            {
                this.OnSend(this, canMsg);
                RalveLinDiagnostics.TraceWriteLine(TraceLevel.Info, "Downloading Unicode: Transmitted CANMessage:", canMsg);
            }
        }



        /// <summary>
        /// Waits in a specified time if actually is some going to receive
        /// </summary>
        /// <param name="mre">ManualResetEvent for waiting</param>
        /// <param name="timeout">maximum wait Time in ms</param>
        private int Wait(ManualResetEvent mre, int timeout)
        {

            // Polls in 100 ms steps. Each step checks for a user abort, returns at once if a
            // message is queued, and otherwise blocks up to 100 ms on the event. It returns the
            // remaining budget: with timeout 500 and the event firing in the first step, it
            // returns 400.
            int actMs = 0;

            // With no event, the loop makes timeout/100 + 1 steps. It can return -100 when the
            // event fires in the last step, and a negative budget skips the loop and times out at
            // once.
            while (actMs <= timeout)
            {
                this.CheckIfAbortedByUser(true);

                if (this.CANMsgQueue.Count != 0)
                {
                    return timeout - actMs;
                }

                actMs += 100;

                if (mre.WaitOne(100, false))
                {
                    return timeout - actMs;
                }
            }

            // On timeout: State becomes Error, the owner is asked to clear the driver queue, a
            // timeout abort frame for the expected entry is sent, and TimeoutException is thrown.
            this.State = DownLoadingUnicodeStringState.Error;

            if (OnClearDriverMessageQueue != null)
            {
                OnClearDriverMessageQueue(this, new EventArgs());
            }

            CANMsg e_canMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.Timeout, this.ExpectedIndex, this.ExpectedSubindex);
            this.SendCANMsg(e_canMsg);
            throw new TimeoutException("Time Out!");
        }


        /// <summary>
        /// Checks if this "DCommPar.IsAborted" -> Job stop is set. 
        /// If this is is set and "sendAbortMessage" = true -> send abort message 
        /// to CAN bus. Finally the defined exception is throw!
        /// </summary>
        /// <param name="sendAbortMessage"></param>
        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            // Any value other than No sends the optional abort frame, but only the two listed
            // values throw; any other value returns normally.
            if (this.DCommPar.IsAborted != DCommParAbort.No)
            {
                if (sendAbortMessage)
                {
                    CANMsg e_canMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, this.ExpectedIndex, this.ExpectedSubindex);
                    this.SendCANMsg(e_canMsg);
                }

                switch (this.DCommPar.IsAborted)
                {
                    case DCommParAbort.AbortedByUser:
                        throw new Exception("Aborted by user.");

                    case DCommParAbort.AbortedBySDTE:
                        // ApplicationName names the aborting application in the exception text.
                        throw new Exception(string.Format("Aborted by {0}.", DAppData.ApplicationName));
                }
            }
        }
    }

}
