/*
 * Writes a string object dictionary value to node nodeID as a CANopen SDO block download over a
 * serial link, sending the low byte of each char. Go steps StateMachine from Ready through
 * BeginDownloading, then alternates Downloading and DownloadingSegmentFinished block by block
 * until all data is acknowledged. It then passes through StopDownloading and FinishDownloading to
 * Finished. Payload position, block size and sequence number are fields shared between states, and
 * every reply comes from the shared CANOSMsgQueue through Wait. Progress goes out as status copies
 * of dCommPar on commQueue. Abort replies, timeouts and user aborts set State and throw.
 */
using System;
using System.Linq;
using System.Threading;

namespace RalveLin
{
    public class DownLoadingUnicodeStringOverSerial
    {
        DCommPar dCommPar;
        int oDPos;
        int nodeID;
        ManualResetEvent mrEvent;
        CANOSMsgQueue cANOSMsgQueue;
        bool useCRC;
        int timeOutMs;
        int timeOutMsAtBegin;
        int timeOutMsAtEnd;
        string value;
        int expectedIndex;
        int expectedSubindex;

        /// <summary>
        /// Count of chars not yet sent; value.Length - bytesLeft is the position of the next one,
        /// and an incomplete acknowledgement adds rewound bytes back.
        /// </summary>
        uint bytesLeft;
        /// <summary>
        /// Sequence number of the next segment within the current block, from 1 up to segSize.
        /// </summary>
        byte segNumber;
        /// <summary>
        /// Block size granted by the node: bData[4] of the initiate reply, then bData[2] of each
        /// block acknowledgement.
        /// </summary>
        byte segSize;
        /// <summary>
        /// Payload bytes left empty in the segment that ended a block, 0 when it carried all 7.
        /// </summary>
        int lastUnusedBytes;

        /// <summary>
        /// Starting at -1 makes the first segment always produce a progress report.
        /// </summary>
        int prevPercent;
        uint totalNumberOfBytesToDownload;
        DCommQueue commQueue;

        public DownLoadingUnicodeStringOverSerialState State;
        public string Message;

        public event DownLoadingUnicodeStringOverSerialSend OnSend;
        public event EventHandler OnClearDriverMessageQueue;

        public DownLoadingUnicodeStringOverSerial(DCommPar dCommPar, int oDPos, int nodeID, ManualResetEvent mrEvent, CANOSMsgQueue cANOSMsgQueue, DCommQueue commQueue)
        {
            this.dCommPar = dCommPar;
            this.oDPos = oDPos;
            this.nodeID = nodeID;
            this.cANOSMsgQueue = cANOSMsgQueue;
            this.mrEvent = mrEvent;
            this.commQueue = commQueue;

            this.prevPercent = -1;
            this.timeOutMs = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutMs"]);
            this.timeOutMsAtBegin = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutAtBegin"]);
            this.timeOutMsAtEnd = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutAtEnd"]);
        }

        public void Go()
        {
            State = DownLoadingUnicodeStringOverSerialState.Ready;
            while (State != DownLoadingUnicodeStringOverSerialState.Finished)
            {
                StateMachine();
            }
        }

        void StateMachine()
        {
            CANOSMsg SndMsg = null;
            CANOSMsg RcvMsg = null;

            switch (State)
            {
                case DownLoadingUnicodeStringOverSerialState.Ready:

                    CheckIfAbortedByUser(false);
                    SndMsg = new CANOSMsg();

                    int index = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Index"]));
                    int subindex = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["SubIndex"]));

                    SndMsg.Ident = (uint)(nodeID | 0x600);
                    SndMsg.Length = 8;
                    // 0xC6 starts a block download that offers CRC support and states the size,
                    // which is the char count in bytes 4..7.
                    SndMsg.Cmd = 0b11000110;
                    SndMsg.Index = index;
                    SndMsg.SubIndex = subindex;
                    expectedIndex = index;
                    expectedSubindex = subindex;

                    value = CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Value"]);
                    SndMsg.UInt32 = (uint)value.Length;

                    bytesLeft = (uint)value.Length;
                    totalNumberOfBytesToDownload = bytesLeft;

                    if (OnSend != null)
                        OnSend(this, SndMsg);

                    // A status report is a copy of dCommPar switched to Status mode, with its
                    // table emptied and given a single status row, so the commQueue consumer sees
                    // only that message.
                    var dCommParStatus = dCommPar.Copy();
                    dCommParStatus.CommParMode = DCommParMode.Status;
                    dCommParStatus.OD.tbl.Clear();
                    var dataRow = dCommPar.OD.tbl.Rows[oDPos];
                    dCommParStatus.OD.AddStatus(dataRow["Index"].ToString(), dataRow["SubIndex"].ToString(), "Initializing downloading");
                    dCommParStatus.OD.tbl.AcceptChanges();
                    commQueue.Add(dCommParStatus);

                    State = DownLoadingUnicodeStringOverSerialState.BeginDownloading;
                    break;

                case DownLoadingUnicodeStringOverSerialState.BeginDownloading:
                    int timeout = 0;
                    try
                    {
                        timeout = Math.Max(timeOutMsAtBegin, timeOutMs);
                    }
                    catch
                    {

                    }

                    // The one-second pause comes before the budget starts counting, so it adds to
                    // the time allowed.
                    Thread.Sleep(1000);

                    do
                    {
                        timeout = Wait(mrEvent, timeout);

                        RcvMsg = cANOSMsgQueue.Read();
                    }
                    while (RcvMsg.Index != expectedIndex || RcvMsg.SubIndex != expectedSubindex);

                    // 0x80 is an abort reply whose code in bytes 4..7 becomes the text in Message.
                    if (RcvMsg.Cmd == 0x80)
                    {
                        State = DownLoadingUnicodeStringOverSerialState.Abort;
                        Message = dCommPar.GetCANOpenAbortCode(RcvMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    // 0xA0 accepts without CRC and 0xA4 accepts with CRC; useCRC decides whether
                    // the end message carries a checksum.
                    switch (RcvMsg.Cmd)
                    {
                        case 0b10100000:
                            useCRC = false;
                            break;
                        case 0b10100100:
                            useCRC = true;
                            break;
                        default:
                            throw new Exception("Bad answer!");
                    }

                    segSize = RcvMsg.bData[4];
                    segNumber = 1;
                    State = DownLoadingUnicodeStringOverSerialState.Downloading;
                    break;

                case DownLoadingUnicodeStringOverSerialState.Downloading:

                    CheckIfAbortedByUser(true);
                    SndMsg = new CANOSMsg();

                    SndMsg.Ident = (uint)(nodeID | 0x600);
                    SndMsg.Length = 8;

                    // Each segment carries 7 data bytes after the command byte, so fewer than 8
                    // remaining means this is the last segment, and bit 7 marks it.
                    if (bytesLeft >= 8)
                        SndMsg.Cmd = segNumber;
                    else
                        SndMsg.Cmd = (byte)(0b10000000 | segNumber);



                    int n = 1;
                    while (n < 8 && bytesLeft > 0)
                    {
                        // Each char is cut to its low 8 bits.
                        SndMsg.bData[n] = (byte)value[value.Length - (int)bytesLeft];
                        n++;
                        bytesLeft--;
                    }

                    // The block ends when segNumber reaches segSize or the data runs out, and the
                    // next state then waits for the node's acknowledgement. With 3 bytes in the
                    // final segment, n ends at 4, which leaves 4 unused bytes.
                    if ((segNumber < segSize) & (bytesLeft != 0))
                        segNumber++;
                    else
                    {
                        lastUnusedBytes = 8 - n;
                        State = DownLoadingUnicodeStringOverSerialState.DownloadingSegmentFinished;
                    }

                    if (OnSend != null)
                        OnSend(this, SndMsg);

                    // Progress is bytes sent over the total, taken as 1 for an empty string, and a
                    // report is queued only when the whole percent changes. For 250 bytes, the
                    // first segment gives 7/250, which is 2%.
                    float ratio = totalNumberOfBytesToDownload == 0 ? 1 : ((float)(totalNumberOfBytesToDownload - bytesLeft)) / totalNumberOfBytesToDownload;
                    if (prevPercent != (int)(ratio * 100))
                    {
                        prevPercent = (int)(ratio * 100);

                        dCommParStatus = dCommPar.Copy();
                        dCommParStatus.CommParMode = DCommParMode.Status;
                        dCommParStatus.OD.tbl.Clear();
                        dataRow = dCommPar.OD.tbl.Rows[oDPos];
                        dCommParStatus.OD.AddStatus(dataRow["Index"].ToString(), dataRow["SubIndex"].ToString(), string.Format("Downloading... {0:0}%", (ratio * 100)));
                        dCommParStatus.OD.tbl.AcceptChanges();
                        commQueue.Add(dCommParStatus);
                    }

                    break;

                case DownLoadingUnicodeStringOverSerialState.DownloadingSegmentFinished:
                    // The returned budget is discarded, so each pass waits up to the full
                    // TimeOutMs.
                    Wait(mrEvent, timeOutMs);

                    RcvMsg = cANOSMsgQueue.Read();
                    if (RcvMsg.Cmd == 0x80)
                    {
                        State = DownLoadingUnicodeStringOverSerialState.Abort;
                        Message = dCommPar.GetCANOpenAbortCode(RcvMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    // Mask 0xE3 keeps the command and subcommand bits, and 0xA2 is a block
                    // acknowledgement with the last received sequence number in bData[1]. Any
                    // other reply leaves the state unchanged, so the next pass waits for another
                    // message.
                    if ((RcvMsg.Cmd & 0b11100011) == 0b10100010)
                    {
                        segSize = RcvMsg.bData[2];
                        // segmentsToResend is the number of segments to resend. With segNumber 5 and ack 3, two
                        // segments are rewound: 14 bytes, or 14 - lastUnusedBytes when the last of
                        // them was short.
                        int segmentsToResend = segNumber - RcvMsg.bData[1];
                        if (segmentsToResend > 0)
                        {
                            bytesLeft += (uint)(segmentsToResend * 7 - lastUnusedBytes);
                            segNumber = 1;
                            State = DownLoadingUnicodeStringOverSerialState.Downloading;
                        }
                        else if (bytesLeft > 0)
                        {
                            // The whole block was acknowledged and data is left, so the next block
                            // starts at sequence 1.
                            segNumber = 1;
                            State = DownLoadingUnicodeStringOverSerialState.Downloading;
                        }
                        else
                        {
                            State = DownLoadingUnicodeStringOverSerialState.StopDownloading;
                        }
                    }

                    break;

                case DownLoadingUnicodeStringOverSerialState.StopDownloading:
                    CheckIfAbortedByUser(true);
                    SndMsg = new CANOSMsg();

                    SndMsg.Ident = (uint)(nodeID | 0x600);
                    SndMsg.Length = 8;
                    // 0xC1 ends a block download; bits 4..2 hold how many bytes of the last
                    // segment carried no data, so 4 unused gives 0xD1.
                    SndMsg.Cmd = (byte)(0b11000001 | (lastUnusedBytes << 2));

                    if (useCRC)
                    {
                        // The CRC computed from value goes in bytes 1 and 2, low byte first, and
                        // the rest of the payload is zeroed.
                        ushort crc = CANOpenCRC.CRC(value);
                        SndMsg.bData[1] = (byte)(crc & 255);
                        SndMsg.bData[2] = (byte)(crc >> 8);

                        for (int k = 3; k < 8; k++)
                            SndMsg.bData[k] = 0;
                    }
                    else
                    {
                        for (int k = 1; k < 8; k++)
                            SndMsg.bData[k] = 0;
                    }

                    State = DownLoadingUnicodeStringOverSerialState.FinishDownloading;

                    dCommParStatus = dCommPar.Copy();
                    dCommParStatus.CommParMode = DCommParMode.Status;
                    dCommParStatus.OD.tbl.Clear();
                    dataRow = dCommPar.OD.tbl.Rows[oDPos];
                    dCommParStatus.OD.AddStatus(dataRow["Index"].ToString(), dataRow["SubIndex"].ToString(), "Finishing Downloading");
                    dCommParStatus.OD.tbl.AcceptChanges();
                    commQueue.Add(dCommParStatus);

                    if (OnSend != null)
                        OnSend(this, SndMsg);

                    break;

                case DownLoadingUnicodeStringOverSerialState.FinishDownloading:
                    timeout = 0;
                    try
                    {
                        // The end wait budget is the larger of TimeOutMs and the end allowance,
                        // again after a fixed one-second pause.
                        timeout = Math.Max(timeOutMs, timeOutMsAtEnd);
                    }
                    catch { }

                    Thread.Sleep(1000);

                    Wait(mrEvent, timeout);
                    RcvMsg = cANOSMsgQueue.Read();

                    if (RcvMsg.Cmd == 0x80)
                    {
                        State = DownLoadingUnicodeStringOverSerialState.Abort;
                        Message = dCommPar.GetCANOpenAbortCode(RcvMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    // 0xA1 under the same mask is the end acknowledgement; any other reply repeats
                    // this state, pause included.
                    if ((RcvMsg.Cmd & 0b11100011) == 0b10100001)
                    {
                        State = DownLoadingUnicodeStringOverSerialState.Finished;
                    }

                    break;
            }
        }

        int Wait(ManualResetEvent mre, int timeout)
        {
            // Polls in 100 ms slices with a user-abort check in each and returns the unused
            // budget, so 1000 with a reply in the second slice returns 800. A message that is
            // already queued returns at once with the budget unchanged.
            int timeWaited = 0;
            while (timeWaited <= timeout)
            {
                CheckIfAbortedByUser(true);

                if (cANOSMsgQueue.Count != 0)
                    return timeout - timeWaited;

                timeWaited += 100;
                if (mre.WaitOne(100, false))
                    return timeout - timeWaited;
            }

            // On timeout, subscribers clear the driver queue, and a timeout abort for the expected
            // object goes to the node before the throw.
            State = DownLoadingUnicodeStringOverSerialState.Error;
            if (OnClearDriverMessageQueue != null)
                OnClearDriverMessageQueue(this, new EventArgs());

            var SndMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.Timeout, expectedIndex, expectedSubindex);

            if (OnSend != null)
                OnSend(this, SndMsg);

            throw new TimeoutException("Time Out!");
        }

        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            if (dCommPar.IsAborted != DCommParAbort.NotAborted)
            {
                // An abort message is sent only when asked; in Ready nothing has reached the node
                // yet.
                if (sendAbortMessage)
                {
                    var SndMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.General, expectedIndex, expectedSubindex);

                    if (OnSend != null)
                        OnSend(this, SndMsg);
                }

                // Only these two values throw; any other aborted value falls through and returns.
                switch (dCommPar.IsAborted)
                {
                    case DCommParAbort.AbortedByUser: throw new Exception("Aborted by user.");
                    case DCommParAbort.AbortedBySDTE: throw new Exception(string.Format("Aborted by {0}.", DAppData.ApplicationName));
                }
            }
        }
    }
}
