/*
 * Writes a string value to one object-dictionary entry of a node as a CANopen SDO segmented
 * download carried over a serial link. Go drives a small state machine. Begin sends the initiate
 * request and waits for the matching reply. Cycle then sends seven-byte segments until the string
 * is used up. Outgoing frames leave through the OnSend event, while replies arrive in the shared
 * CANOSMsgQueue, and the ManualResetEvent wakes the polling in Wait. Abort replies, timeouts and
 * user cancels all throw, so Go returns only after the last segment's reply has been read.
 */
using System;
using System.Threading; 

namespace RalveLin
{
    public class DownloadingVisibleStringOverSerial
    {
        #region Public members 

        /// <summary>
        /// Current step of the transfer. Go stops only at End; Abort and Error are set just before
        /// an exception leaves the loop.
        /// </summary>
        public DownloadingVisibleStringState State;

        #endregion
        #region  Public events
       
        public event DownloadingVisibleStringOverSerialSend OnSend;

        #endregion 

        #region Private members
        private DCommPar dCommPar;
        private int oDPos;
        private int nodeID;
        private ManualResetEvent mrEvent;
        private CANOSMsgQueue cANOSMsgQueue; 
        
            
        private int timeOutMs;
        private int timeOutMsAtBegin;
        private int timeOutMsAtEnd;
        private int expectedIndex;
        private int expectedSubindex;

        private string value;
        public string Message;
        /// <summary>
        /// Starts true, so the first flip in CycleToCycleOrEnd sends the first segment with the
        /// toggle bit clear, and the bit alternates for each following segment.
        /// </summary>
        private bool toggleBit=true;
        /// <summary>
        /// Characters of value not yet sent; the next segment starts at index value.Length -
        /// bytesLeft.
        /// </summary>
        private int bytesLeft;
        
        #endregion
        public event EventHandler OnClearDriverMessageQueue; 


        public DownloadingVisibleStringOverSerial(DCommPar DCommPar, int ODPos, int NodeID,
            ManualResetEvent MrEvent, CANOSMsgQueue cANOSMsgQueue)
        {

            dCommPar = DCommPar;
            oDPos = ODPos;
            nodeID = NodeID;
            mrEvent = MrEvent;
            this.cANOSMsgQueue = cANOSMsgQueue;
            // The timeouts and the value are read once from the object-dictionary row at ODPos, so
            // later edits to the row are not seen by this transfer.
            timeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
            timeOutMsAtBegin = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtBegin"]);
            timeOutMsAtEnd = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtEnd"]);
            value= CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Value"]);           
         
        }

        /// <summary>
        /// Blocks the caller until the download ends; each pass of the loop runs one transition.
        /// </summary>
        public void Go()
        {
            State = DownloadingVisibleStringState.Begin;
            while (State != DownloadingVisibleStringState.End)
            {
                StateMachine();
            }
          
        }

        private void StateMachine()
        {
            switch (State)
            {
                case DownloadingVisibleStringState.Begin:
                    // No request has gone out yet and expectedIndex is still unset, so a cancel
                    // here throws without sending an abort frame.
                    CheckIfAbortedByUser(false);
                    BeginToEndOrCycle();
                    break;
                case DownloadingVisibleStringState.Cycle:
                    CheckIfAbortedByUser(true);
                    CycleToCycleOrEnd();
                    break;
                   
            }
        }
           


        private void BeginToEndOrCycle()
        { 
            //Send Download Begin Request
            CANOSMsg cANOSMsg = new CANOSMsg();
            // The SDO request identifier is formed by OR-ing the node ID into the request base
            // number.
            cANOSMsg.Ident = (uint)(nodeID  |     DCANOpenOverSerial.NodeIDNumber.SDORequest);
            cANOSMsg.Length = 8;
            // Initiate-download command with no size indicated; data bytes 5 to 7 are cleared
            // below.
            cANOSMsg.Cmd = 0x20;
            int index = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Index"]));
            int subIndex = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["SubIndex"]));
            cANOSMsg.Index = index;
            cANOSMsg.SubIndex = subIndex;
            
            for (int i = 5; i < 8; i++)
            {
                cANOSMsg.bData[i] = 0;
            }
            // The segment counter and the next state are set before the request goes out, so the
            // Cycle state starts from the full string length.
            bytesLeft = value.Length;
            State = DownloadingVisibleStringState.Cycle;
            expectedIndex = index;
            expectedSubindex = subIndex;
            if (OnSend != null) OnSend(this, cANOSMsg);

            //Receive download Begin OK or ABORT

            int timeout = Math.Max(timeOutMs, timeOutMsAtBegin);

            // Replies for other index/subindex pairs are read and dropped, and the shrinking
            // budget returned by Wait keeps the whole search inside one timeout.
            CANOSMsg cANOSResponseMsgCheckIndex;
            do
            {
                timeout = Wait(mrEvent, timeout);
                cANOSResponseMsgCheckIndex = cANOSMsgQueue.Read();
            } while ((cANOSResponseMsgCheckIndex.Index != expectedIndex) ||
                (cANOSResponseMsgCheckIndex.SubIndex != expectedSubindex));

            // 0x80 is the SDO abort reply, and its 32-bit data is the abort code that
            // GetCANOpenAbortCode turns into Message. Any other command is taken as acceptance.
            if (cANOSResponseMsgCheckIndex.Cmd == 0x80)
            {
                State = DownloadingVisibleStringState.Abort;
                Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsgCheckIndex.UInt32);
                throw new Exception("Aborted"); 
            }
       
        }
        
        private void CycleToCycleOrEnd()
        {
            //Send Download Cycle Request
            CANOSMsg cANOSMsg = new CANOSMsg();
            cANOSMsg.Ident = (uint)(nodeID |
                     DCANOpenOverSerial.NodeIDNumber.SDORequest);
            cANOSMsg.Length = 8;
            cANOSMsg.Cmd = 0x00;

            // The flip happens before the frame is built, so consecutive segments always differ in
            // bit 4.
            toggleBit = !toggleBit;
            cANOSMsg.SetDataBit(0, 4, toggleBit); 

            // On the last segment, bit 0 marks it final and bits 1 to 3 hold the unused byte count
            // 7 - bytesLeft. For example, 3 bytes left gives 4 unused, so bit 3 is set and bits 1
            // and 2 are clear. An empty value makes the very first segment final, with 7 unused
            // bytes.
            if (bytesLeft <= 7)
            {
                cANOSMsg.SetDataBit(0, 0, true);
                cANOSMsg.SetDataBit(0, 1, ((7 - bytesLeft) & 0b1) != 0);
                cANOSMsg.SetDataBit(0, 2, ((7 - bytesLeft) & 0b10) != 0);
                cANOSMsg.SetDataBit(0, 3, ((7 - bytesLeft) & 0b100) != 0);
            }
            else
            {
                cANOSMsg.SetDataBit(0, 0, false);
            }

            // Clears the payload so that unused slots of a short final segment go out as zero.
            for (int i = 1; i < 8; i++)
            {
                cANOSMsg.bData[i] = 0;
            }
          
            int actLength = Math.Min(7, bytesLeft);
            for (int i = 0; i < actLength; i++)
            {
                // Each char is cast to byte, keeping only its low 8 bits. Example: a 10-character
                // value sends characters 0 to 6 first, then 7 to 9, and bytesLeft goes 10, 3, 0.
                cANOSMsg.bData[i + 1] = (byte)value[value.Length-bytesLeft+i];
            }

            bytesLeft = bytesLeft-actLength;
         
            if (OnSend != null) OnSend(this, cANOSMsg);

            
            //Receive download Cycle response
            int timeout=0;
            // The final segment may wait with the longer end timeout. The state is set before
            // waiting, so a non-abort reply lets Go's loop finish.
            if (bytesLeft == 0) 
            {
                
                timeout = Math.Max(timeOutMs, timeOutMsAtEnd); 
                State = DownloadingVisibleStringState.End;
            }
            else
            {
                timeout = timeOutMs; 
                State = DownloadingVisibleStringState.Cycle;
            }
            // Only one reply is awaited here, so the remaining time is not needed, and segment
            // replies are not matched against the index.
            Wait(mrEvent, timeout);
            CANOSMsg cANOSResponseMsg = cANOSMsgQueue.Read();
            
    
            if (cANOSResponseMsg.Cmd == 0x80)
            {
                State = DownloadingVisibleStringState.Abort;
                Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsg.UInt32);
                throw new Exception("Aborted");
            }
            
        }


        /// <summary>
        /// Polls in 100 ms steps until a reply is queued or the event is signalled, then returns
        /// the unused part of the budget. Because t rises before each WaitOne, the result can be
        /// negative. For example, a 250 ms budget signalled on the third WaitOne returns -50, and a
        /// later call given a negative budget times out at once.
        /// </summary>
        private int Wait(ManualResetEvent mre,  int timeout)
        {
            int t = 0;    
    
            while (t <= timeout)
            {
                // A cancel during the wait sends a general abort for the current index, since a
                // request is already outstanding.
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
            // On expiry it marks Error, asks the driver to drop its queued messages, sends the
            // node a timeout abort, then throws.
            State = DownloadingVisibleStringState.Error;

            if (OnClearDriverMessageQueue != null) OnClearDriverMessageQueue(this, new EventArgs());

            CANOSMsg cANOSMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.Timeout, expectedIndex, expectedSubindex); 
            if (OnSend != null) OnSend(this, cANOSMsg);
            
            
            throw new TimeoutException("Time Out!");
        }


        /// <summary>
        /// Does nothing while not aborted. Otherwise it optionally sends a general abort frame and
        /// clears value. It then throws for user or SDTE aborts; any other non-NotAborted value
        /// returns without throwing.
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

                value = "";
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
