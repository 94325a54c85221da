/*
 * Reads a numeric object-dictionary entry from a node with one CANopen SDO upload request carried
 * over serial. Go runs a single Begin transition. It sends the request through OnSend, then uses
 * Wait to find a reply with the same index and subindex in the shared CANOSMsgQueue. It then turns
 * the reply data into text in Value according to the entry's ODDataType column. Abort replies,
 * timeouts and user cancels all throw instead of returning.
 */
using System;
using System.Threading;

namespace RalveLin
{
    public class Uploading124OverSerial
    {
        public event UpLoading124OverSerialSend OnSend;
        public event EventHandler OnClearDriverMessageQueue; 

        /// <summary>
        /// Go loops until End, but Begin is the only state handled, so a single pass either
        /// finishes or throws.
        /// </summary>
        public UpLoading124OverSerialState State;
        private DCommPar dCommPar;
        private int oDPos;
        private int nodeID;
        private ManualResetEvent mrEvent;
        private CANOSMsgQueue cANOSMsgQueue;
        private int timeOutMs;
        /// <summary>
        /// Text form of the value read; a cancel clears it to an empty string.
        /// </summary>
        public string Value;
        public string Message;
        int expectedIndex;
        int expectedSubindex;

        public Uploading124OverSerial(DCommPar dCommPar, int oDPos, int nodeID, 
            ManualResetEvent mrEvent, CANOSMsgQueue cANOSMsgQueue)
        {
            this.dCommPar = dCommPar;
            this.oDPos = oDPos;
            this.nodeID = nodeID;
            this.mrEvent = mrEvent;
            this.cANOSMsgQueue = cANOSMsgQueue;
            // Only this one timeout is read; the row's begin and end timeouts play no part here.
            timeOutMs= CTool.ToInt( dCommPar.OD.tbl.Rows[oDPos]["TimeOutMs"]); 
            
        }

        public void Go()
        {
            State = UpLoading124OverSerialState.Begin; 
            while (State != UpLoading124OverSerialState.End)
            {
                StateMachine(); 
            }         
        }

       

        private void StateMachine()
        {         
            
            switch (State)
            {
                case UpLoading124OverSerialState.Begin:
                    // Nothing has been sent yet, so a cancel at this point throws without an abort
                    // frame.
                    CheckIfAbortedByUser(false);

                    CANOSMsg cANOSMsg = new CANOSMsg();
                    cANOSMsg.Ident = (uint)(nodeID | DCANOpenOverSerial.NodeIDNumber.SDORequest);
                    cANOSMsg.Length = 8;
                    // 0x40 is the initiate-upload request; the reply carries the value in its data
                    // bytes.
                    cANOSMsg.Cmd = 0x40;
                    int index = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Index"]));
                    int subIndex = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["SubIndex"]));
                    cANOSMsg.Index = index;
                    cANOSMsg.SubIndex = subIndex;
                    expectedIndex = index;
                    expectedSubindex = subIndex; 

                    if (OnSend != null) OnSend(this, cANOSMsg);

                    int timeout = timeOutMs;
                    // Replies for other index/subindex pairs are read and dropped, and Wait
                    // returns the remaining time so the whole search shares one budget.
                    CANOSMsg cANOSResponseMsgCheckIndex;
                    do
                    {
                        timeout = Wait(mrEvent, timeout);
                        cANOSResponseMsgCheckIndex = cANOSMsgQueue.Read();
                    }  while ((cANOSResponseMsgCheckIndex.Index!=expectedIndex)||
                        (cANOSResponseMsgCheckIndex.SubIndex!=expectedSubindex)) ;
                      
                        
                    // 0x80 is the SDO abort reply, and its 32-bit data is the abort code; any
                    // other command is taken as a value reply.
                    if (cANOSResponseMsgCheckIndex.Cmd == 0x80)
                    {
                        State = UpLoading124OverSerialState.Abort;
                        Message = dCommPar.GetCANOpenAbortCode(cANOSResponseMsgCheckIndex.UInt32);
                        throw new Exception("Aborted");
                    }

                    // The ODDataType column must hold an enum member name or Enum.Parse throws.
                    // Types not listed below leave Value unchanged.
                    switch ((ODDataType)Enum.Parse(
                        typeof(ODDataType), CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["ODDataType"])))
                    {
                        case ODDataType.INT8:
                            Value = cANOSResponseMsgCheckIndex.Int8.ToString();
                            break;
                        case ODDataType.INT16:
                            Value = cANOSResponseMsgCheckIndex.Int16.ToString();
                            break;
                        case ODDataType.INT32:
                            Value = cANOSResponseMsgCheckIndex.Int32.ToString();
                            break;
                        case ODDataType.UNSIGNED8:
                            Value = cANOSResponseMsgCheckIndex.UInt8.ToString();
                            break;
                        case ODDataType.UNSIGNED16:
                            Value = cANOSResponseMsgCheckIndex.UInt16.ToString();
                            break;
                        case ODDataType.UNSIGNED32:
                            Value = cANOSResponseMsgCheckIndex.UInt32.ToString();
                            break;
                        case ODDataType.REAL32:
                            Value = CTool.ToString(cANOSResponseMsgCheckIndex.Real32);
                            // Commas in the formatted number become dots, so the decimal separator
                            // is a dot even when CTool.ToString yields a comma.
                            Value = Value.Replace(",", ".");
                            break;
                    }

                    State = UpLoading124OverSerialState.End;
                    break;
            }

        }

        
        /// <summary>
        /// Polls in 100 ms steps until a reply is queued or the event is set, then returns the
        /// unused budget, which can go below zero since t grows before each WaitOne. On expiry it
        /// marks Error, asks the driver to clear its queue, sends a timeout abort and throws.
        /// </summary>
        int Wait(ManualResetEvent mre,  int timeout)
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
            State = UpLoading124OverSerialState.Error;

            if (OnClearDriverMessageQueue != null) OnClearDriverMessageQueue(this, new EventArgs());

            CANOSMsg cANOSMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.Timeout, expectedIndex, expectedSubindex); 
            if (OnSend != null) OnSend(this, cANOSMsg);
            
          
            throw new TimeoutException("Time Out!");
        }

        /// <summary>
        /// With NotAborted it does nothing. Otherwise it optionally sends a general abort and
        /// clears Value, then throws for user or SDTE aborts.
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
