/*
 * Reads a long string entry from a node by CANopen SDO block upload over serial. Ready sends the
 * initiate and start requests and learns the size. Uploading takes one segment per call and
 * appends its bytes to Value. UploadingSegmentFinished acknowledges each block of up to eight
 * segments and posts progress to commQueue. StopUploading checks the end reply against a CRC or
 * the unused-byte count before confirming, and Go returns once Finished is reached, with errors
 * and cancels thrown instead.
 */
using System;
using System.Data;
using System.Threading; 

namespace RalveLin
{
    public class UpLoadingUnicodeStringOverSerial
    {
        #region Public members 

        public UpLoadingUnicodeStringOverSerialState State;
        public string Value;
        public string Message;

        #endregion
        #region  Public events
       
        public event UpLoadingUnicodeStringOverSerialSend OnSend;

        #endregion 

        #region Private members
        private DCommPar dCommPar;
        private int oDPos;
        private int nodeID;
        private ManualResetEvent mrEvent;
        private CANOSMsgQueue cANOSMsgQueue; 
        
        /// <summary>
        /// Segments per block requested from the node; it is also the sequence number that closes a
        /// full block.
        /// </summary>
        private byte BLOCKSIZE = 8;
            
        private int timeOutMs;
        private int timeOutMsAtBegin;
        private int timeOutMsAtEnd;

        /// <summary>
        /// Set from the node's initiate reply: 0xC6 means a CRC check comes at the end, 0xC2 means
        /// none.
        /// </summary>
        private bool useCRC; 
        private DCommQueue commQueue;


       
        /// <summary>
        /// Bytes still expected, taken from the size in the initiate reply. It drives both the copy
        /// loop and the decision to start another block.
        /// </summary>
        private uint bytesLeft;
        /// <summary>
        /// Next expected sequence number in the current block, starting at 1; once a block ends it
        /// holds the last in-order number, which is then acknowledged.
        /// </summary>
        private byte segNumber;
        private uint lastUploadedBytes;
        /// <summary>
        /// Unused bytes in the last accepted segment, compared with the end reply's n field when no
        /// CRC is used.
        /// </summary>
        private int lastUnusedBytes;

        private uint totalNumberOfBytesToUpload;

        /// <summary>
        /// Last reported percentage; -1 makes the first block always post a status.
        /// </summary>
        private int prevPercent;
        private int expectedIndex;
        private int expectedSubindex;
        #endregion
        public event EventHandler OnClearDriverMessageQueue; 


        public UpLoadingUnicodeStringOverSerial(DCommPar dCommPar, int oDPos, int nodeID,
            ManualResetEvent mrEvent, CANOSMsgQueue cANOSMsgQueue, DCommQueue commQueue)
        {

            this.dCommPar = dCommPar;
            this.oDPos = oDPos;
            this.nodeID = nodeID;
            this.mrEvent = mrEvent;
            this.cANOSMsgQueue = cANOSMsgQueue;
            timeOutMs = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutMs"]);
            timeOutMsAtBegin = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutAtBegin"]);
            timeOutMsAtEnd = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutAtEnd"]);
            // Every wait in this transfer uses the largest of the three configured timeouts.
            timeOutMs = Math.Max(Math.Max(timeOutMs, timeOutMsAtBegin), timeOutMsAtEnd);
            this.commQueue = commQueue;
            prevPercent = -1; 
         
        }

        public void Go()
        {
            Value = ""; 
            State = UpLoadingUnicodeStringOverSerialState.Ready;
            while (State != UpLoadingUnicodeStringOverSerialState.Finished)
            {
                StateMachine();
            }
          
        }

        private void StateMachine()
        {
            switch (State)
            {
                case UpLoadingUnicodeStringOverSerialState.Ready:
                    // No request has been sent yet, so a cancel here throws without an abort
                    // frame.
                    CheckIfAbortedByUser(false);
                    ReadyToStartUploading();
                    break;
                case UpLoadingUnicodeStringOverSerialState.Uploading: 
                    CheckIfAbortedByUser(true);
                    UploadingToUploadingOrUploadingSegmentFinished();
                    break;
                case UpLoadingUnicodeStringOverSerialState.UploadingSegmentFinished: 
                    CheckIfAbortedByUser(true);
                    UploadingSegmentFinishedToUploadingOrStopUploading();
                    break;
                case UpLoadingUnicodeStringOverSerialState.StopUploading: 
                    CheckIfAbortedByUser(true);
                    StopUploadingToFinished();
                    break;
            }
        }


        private void ReadyToStartUploading()
        { 
            //Send Upload Begin Request
            CANOSMsg cANOSMsg = new CANOSMsg();
            cANOSMsg.Ident = (uint)(nodeID |     DCANOpenOverSerial.NodeIDNumber.SDORequest);
            cANOSMsg.Length = 8;
            // 0xA4 is the initiate block upload request; data byte 4 carries the block size.
            cANOSMsg.Cmd = 0xa4;
            int index = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Index"]));
            int subIndex = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["SubIndex"]));
            cANOSMsg.Index = index;
            cANOSMsg.SubIndex = subIndex;

            cANOSMsg.bData[4] = BLOCKSIZE;
            for (int i = 5; i < 8; i++)
            {
                cANOSMsg.bData[i] = 0;
            }
            expectedIndex = index;
            expectedSubindex = subIndex; 
            Value = "";
            if (OnSend != null) OnSend(this, cANOSMsg);

            //Receive Upload Begin OK or ABORT

            int timeout = timeOutMs;

            // Replies for other index/subindex pairs are skipped within one shared time budget.
            CANOSMsg cANOSResponseMsgCheckIndex;
            do
            {
                timeout = Wait(mrEvent, timeout);
                cANOSResponseMsgCheckIndex = cANOSMsgQueue.Read();
            } while ((cANOSResponseMsgCheckIndex.Index != expectedIndex) ||
                (cANOSResponseMsgCheckIndex.SubIndex != expectedSubindex));

            if (cANOSResponseMsgCheckIndex.Cmd == 0x80)
            {
                State = UpLoadingUnicodeStringOverSerialState.Abort;
                Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsgCheckIndex.UInt32);
                throw new Exception("Aborted"); 
            }
          

            // Only the two initiate-reply forms are accepted; anything else throws.
            switch (cANOSResponseMsgCheckIndex.Cmd)
            {
                case 0xc2:
                    useCRC = false;
                    break;
                case 0xc6:
                    useCRC = true;
                    break;
                default:
                    throw new Exception("Bad answer received!");
            }

            // The reply's 32-bit data is the total size; a size of 0 makes progress report as
            // complete.
            bytesLeft = cANOSResponseMsgCheckIndex.UInt32;
            totalNumberOfBytesToUpload = cANOSResponseMsgCheckIndex.UInt32; 
     
            //Send Start Upload request 

            cANOSMsg.Ident = (uint)(nodeID |     DCANOpenOverSerial.NodeIDNumber.SDORequest);
            cANOSMsg.Length = 8;
            // The initiate frame is reused for the 0xA3 start request with data bytes 1 to 7
            // cleared. No reply is awaited here; the first segment is read in the Uploading state.
            cANOSMsg.Cmd = 0xa3;
           
            for (int i = 1; i < 8; i++)
            {
                cANOSMsg.bData[i] = 0;
            }
            segNumber = 1;       
            if (OnSend != null) OnSend(this, cANOSMsg);

            State = UpLoadingUnicodeStringOverSerialState.Uploading; 
                 
        }

    

        private void UploadingToUploadingOrUploadingSegmentFinished()
        {
          
            // Reads one segment per call, and Go's loop keeps calling until the block ends.
            Wait(mrEvent, timeOutMs);
            CANOSMsg cANOSResponseMsg = cANOSMsgQueue.Read();
           
            if (cANOSResponseMsg.Cmd == 0x80)
            {
                State = UpLoadingUnicodeStringOverSerialState.Abort;
                Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsg.UInt32);
                throw new Exception("Aborted"); 
            }
      
      
            // Only a segment with the expected sequence number is used; out-of-order segments add
            // nothing and do not advance segNumber.
            if ((cANOSResponseMsg.Cmd & 0x7f) == segNumber)
            {
                uint prevBytesLeft = bytesLeft; 
                if (bytesLeft > 0)
                {
                    int ch = 1;
                    // Copies data bytes 1 to 7 while bytes remain, each widened to a char of the
                    // same code. Example: with 3 bytes left, ch stops at 4 and lastUnusedBytes is
                    // 8 - 4 = 4.
                    while ((ch < 8) && (bytesLeft > 0))
                    {
                        Value = Value + ((Char)cANOSResponseMsg.bData[ch]);
                        ch++;
                        bytesLeft--;
                    }
                    lastUnusedBytes = 8 - ch;
                }
                else
                {
                    lastUnusedBytes = 0;
                }
                lastUploadedBytes = lastUploadedBytes + prevBytesLeft - bytesLeft;
                segNumber++;
            }


            // Bit 7 marks the node's last segment, and sequence number BLOCKSIZE closes a full
            // block. segNumber is stepped back so it names the last accepted segment, so after a
            // full block 9 becomes 8.
            if (((cANOSResponseMsg.Cmd & 0x80) == 0x80)||
                ((cANOSResponseMsg.Cmd & 0x7f) == BLOCKSIZE))
            {
                segNumber--;
                State = UpLoadingUnicodeStringOverSerialState.UploadingSegmentFinished;
            }
        }

        private void UploadingSegmentFinishedToUploadingOrStopUploading()
        {
            //Send Block confirm
            CANOSMsg cANOSMsg = new CANOSMsg();
            cANOSMsg.Ident = (uint)(nodeID |     DCANOpenOverSerial.NodeIDNumber.SDORequest);
            cANOSMsg.Length = 8;
            cANOSMsg.Cmd = 0xa2;
            
            // Acknowledges up to the last in-order sequence number and asks for another block of
            // BLOCKSIZE.
            cANOSMsg.bData[1] = segNumber;
            cANOSMsg.bData[2] = BLOCKSIZE;

            for (int i = 3; i < 8; i++)
            {
                cANOSMsg.bData[i] = 0;
            }
            if (OnSend != null) OnSend(this, cANOSMsg);
            // Fraction of the announced size received; a zero size counts as complete, which
            // avoids dividing by zero.
            float progress = totalNumberOfBytesToUpload == 0 ? 1 : (float)(totalNumberOfBytesToUpload - bytesLeft) / (float)totalNumberOfBytesToUpload;
            
            // A status is posted only when the whole percent changes; for example, 40 of 200 bytes
            // gives 20.
            if (prevPercent != (int)(progress * 100))
            {
                prevPercent = (int)(progress * 100);
                // The status goes out as a copy of the parameters in Status mode, with its table
                // emptied and a single status row for this index and subindex.
                DCommPar dCommParStatus = dCommPar.Copy();
                dCommParStatus.CommParMode = DCommParMode.Status;
                dCommParStatus.OD.tbl.Clear();
                DataRow dataRow = dCommPar.OD.tbl.Rows[oDPos];
                dCommParStatus.OD.AddStatus(dataRow["Index"].ToString(), dataRow["SubIndex"].ToString(), string.Format("Uploading... {0:0}%", (progress * 100))); 
                dCommParStatus.OD.tbl.AcceptChanges(); 
                commQueue.Add(dCommParStatus); 
            }



            // If bytes are still missing, a new block starts with sequence numbering back at 1;
            // otherwise the end-of-transfer reply is awaited.
            if (bytesLeft > 0)
            {
                segNumber = 1;
                lastUploadedBytes = 0;

                State = UpLoadingUnicodeStringOverSerialState.Uploading;
            }
            else
            {
                State = UpLoadingUnicodeStringOverSerialState.StopUploading; 
            }
        }



        private void StopUploadingToFinished()
        {
            Wait(mrEvent, timeOutMs);
            CANOSMsg cANOSResponseMsg = cANOSMsgQueue.Read();
           
            // Masking with 0xE3 ignores the unused-byte field in bits 2 to 4 and matches the end
            // block upload reply. Any other message leaves the state at StopUploading, so the next
            // pass waits again.
            if ((cANOSResponseMsg.Cmd&0xe3) == 0xc1)
            {
                if (useCRC)
                {
                    // The node's CRC arrives low byte first in data bytes 1 and 2 and is compared
                    // with the CRC of the assembled Value.
                    ushort readCRC = (ushort)((cANOSResponseMsg.bData[2] << 8) | cANOSResponseMsg.bData[1]);
                    ushort countedCRC = CANOpenCRC.CRC(Value);

                    if (readCRC != countedCRC)
                    {
                        Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsg.UInt32);
                        throw new Exception("Bad CRC!");
                    }
                    State = UpLoadingUnicodeStringOverSerialState.FinishUploading; 
                }
                else
                {
                    // Without CRC, the node's count of unused bytes in the last segment must equal
                    // the count made on this side.
                    if ((cANOSResponseMsg.Cmd & 0x1c) >> 2 != lastUnusedBytes)
                    {
                        State = UpLoadingUnicodeStringOverSerialState.Abort;
                        Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsg.UInt32);
                        throw new Exception("Aborted"); 
                    }
                    State = UpLoadingUnicodeStringOverSerialState.FinishUploading; 
                }
                
                CANOSMsg cANOSMsg = new CANOSMsg();
                cANOSMsg.Ident = (uint)(nodeID | DCANOpenOverSerial.NodeIDNumber.SDORequest);
                cANOSMsg.Length = 8;
                // 0xA1 confirms the end of the upload; once it is sent the transfer counts as
                // finished.
                cANOSMsg.Cmd = 0xa1;

                for (int i = 3; i < 8; i++)
                {
                    cANOSMsg.bData[i] = 0;
                }
                
                if (OnSend != null) OnSend(this, cANOSMsg);

                State = UpLoadingUnicodeStringOverSerialState.Finished;
              
            }

        }
        
  

        /// <summary>
        /// Polls in 100 ms steps until a reply is queued or the event is set, then returns the
        /// unused budget, which may be negative since t rises before each WaitOne. On expiry it
        /// marks Error, has the driver clear its queue, sends a timeout abort and throws.
        /// </summary>
        private int Wait(ManualResetEvent mre,  int timeout)
        {
            int t = 0;    
    
            while (t <= timeout)
            {
                CheckIfAbortedByUser(true); 
                if (cANOSMsgQueue.Count!=0)
                {
                    return timeout - t;
                }
                t = t + 100;
                if (mre.WaitOne(100,false))
                {
                    return timeout - t; 
                }
            }
            State = UpLoadingUnicodeStringOverSerialState.Error;
            
            if (OnClearDriverMessageQueue != null) OnClearDriverMessageQueue(this, new EventArgs());
            
            CANOSMsg cANOSMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.Timeout, expectedIndex, expectedSubindex);

            if (OnSend != null) OnSend(this, cANOSMsg);
            
            
            throw new TimeoutException("Time Out!");
        }


        /// <summary>
        /// Any abort clears Value. A cancel after requests are out also sends a general abort, and
        /// user or SDTE aborts throw while other non-NotAborted values return.
        /// </summary>
        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            if (dCommPar.IsAborted != DCommParAbort.NotAborted)
            {
                if (sendAbortMessage)
                {
                    CANOSMsg cANOSMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.General, expectedIndex, expectedSubindex);

                    if (OnSend != null) OnSend(this, cANOSMsg);
                }

                Value = "";
                if (dCommPar.IsAborted == DCommParAbort.AbortedByUser)
                {
                    throw new Exception("Aborted by user.");
                }
                else if (dCommPar.IsAborted == DCommParAbort.AbortedBySDTE)
                {
                    throw new Exception(string.Format("Aborted by {0}.", DAppData.ApplicationName));
                }
      
            }
        }



    }
}
