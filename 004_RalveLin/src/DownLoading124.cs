/*
 * Writes one 1-, 2- or 4-byte object-dictionary value to a node as a blocking state machine: Go
 * runs StateMachine until End, which sends a single request built from the table row and waits for
 * the reply with the same index and subindex. Waiting polls the shared CANMsgQueue and MrEvent in
 * 100 ms slices and checks the request's IsAborted flag on each slice. A timeout clears the driver
 * queue, sends a Timeout abort frame and throws TimeoutException; an abort reply sets State to
 * Abort and fills Message before throwing.
 */
using System;

namespace RalveLin
{
    public class DownLoading124
    {
        DCommPar DCommPar;
        int ODPos;
        int NodeID;
        System.Threading.ManualResetEvent MrEvent;
        CANMsgQueue CANMsgQueue;

        int ExpectedIndex;
        int ExpectedSubindex;
        /// <summary>
        /// Reply budget in milliseconds, read once from the row's TimeOutMs column.
        /// </summary>
        int TimeOutMs;

        /// <summary>
        /// Stays MinValue unless a reply that is not an abort is accepted.
        /// </summary>
        public DateTime TimeStamp = DateTime.MinValue;
        public DownLoading124State State;
        public string Message;

        public event DownLoading124Send OnSend;
        public event EventHandler OnClearDriverMessageQueue;

        public DownLoading124(DCommPar DCommPar, int ODPos, int NodeID, System.Threading.ManualResetEvent MrEvent, CANMsgQueue CANMsgQueue)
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
            State = DownLoading124State.Begin;
            // Each path that sets Error or Abort throws at once, so End is the only normal exit.
            while (State != DownLoading124State.End)
            {
                StateMachine();
            }
        }

        private void StateMachine()
        {
            switch (State)
            {
                case DownLoading124State.Begin:
                    {
                        // No abort frame is sent here because nothing has reached the node yet.
                        CheckIfAbortedByUser(false);

                        CANMsg CANMsg = new CANMsg();
                        CANMsg.Ident = (UInt32)(NodeID | 0x600);
                        CANMsg.IsTypeExtended = DCommPar.IsTypeExtended;
                        CANMsg.Length = 8;
                        CANMsg.CmdByte = 0x22;
                        CANMsg ret;

                        int nIndex = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Index"]));
                        int SubIndex = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));

                        CANMsg.Index = nIndex;
                        CANMsg.SubIndex = SubIndex;
                        ExpectedIndex = nIndex;
                        ExpectedSubindex = SubIndex;

                        ODDataType ODDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["ODDataType"]));
                        // Convert throws FormatException for non-numeric text and
                        // OverflowException for text outside the type's range, before anything is
                        // sent; the caller records either as Error.
                        string Value = CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Value"]);
                        // A type outside these seven still sends the request, with the data bytes
                        // left unset.
                        switch (ODDataType)
                        {
                            case ODDataType.INT8:
                                CANMsg.Int8 = Convert.ToSByte(Value);
                                break;
                            case ODDataType.INT16:
                                CANMsg.Int16 = Convert.ToInt16(Value);
                                break;
                            case ODDataType.INT32:
                                CANMsg.Int32 = Convert.ToInt32(Value);
                                break;
                            case ODDataType.UNSIGNED8:
                                CANMsg.UInt8 = Convert.ToByte(Value);
                                break;
                            case ODDataType.UNSIGNED16:
                                CANMsg.UInt16 = Convert.ToUInt16(Value);
                                break;
                            case ODDataType.UNSIGNED32:
                                CANMsg.UInt32 = Convert.ToUInt32(Value);
                                break;
                            case ODDataType.REAL32:
                                CANMsg.Real32 = CTool.ToSingle(Value);
                                break;
                        }

                        if (OnSend != null) OnSend(this, CANMsg);

                        // Wait returns the remaining budget, so skipped replies don't restart the
                        // timeout: with 1000 ms and a non-matching reply after about 300 ms, the
                        // next wait gets 700 ms.
                        int TimeOutMsRest = TimeOutMs;
                        do
                        {
                            TimeOutMsRest = Wait(MrEvent, TimeOutMsRest);
                            ret = CANMsgQueue.Read();
                        }
                        while (ret.Index != ExpectedIndex || ret.SubIndex != ExpectedSubindex);

                        // An abort reply carries its code in the UInt32 data field; State Abort
                        // makes the caller report ODResponseType.Abort with this Message.
                        if (ret.CmdByte == 0x80)
                        {
                            State = DownLoading124State.Abort;
                            Message = DCommPar.GetCANOpenAbortCode(ret.UInt32);
                            throw new Exception("Aborted");
                        }

                        TimeStamp = ret.TimeStamp;
                        State = DownLoading124State.End;
                    }
                    break;
            }
        }

        private int Wait(System.Threading.ManualResetEvent mre, int timeout)
        {
            int Waited = 0;
            while (Waited <= timeout)
            {
                CheckIfAbortedByUser(true);

                if (CANMsgQueue.Count > 0)
                {
                    return (timeout - Waited);
                }
                // Each slice counts 100 ms even if the event fires early, and the loop runs while
                // Waited <= timeout: timeout 250 allows three slices and gives up at Waited 300.
                // The returned remainder can be negative, and a negative timeout fails on the next
                // call without waiting.
                Waited += 100;
                if (mre.WaitOne(100, false) == true)
                {
                    return (timeout - Waited);
                }
            }
            State = DownLoading124State.Error;
            if (OnClearDriverMessageQueue != null) OnClearDriverMessageQueue(this, new EventArgs());

            CANMsg CANMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.Timeout, ExpectedIndex, ExpectedSubindex);
            if (OnSend != null) OnSend(this, CANMsg);

            throw new System.TimeoutException("Time Out!");
        }

        private void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            // Any value other than None sends the abort frame when asked, but only AbortedByUser
            // and AbortedBySDTE throw; both leave State unchanged, so the caller reports Error
            // with the exception text.
            if (DCommPar.IsAborted != DCommParAbort.None)
            {
                if (sendAbortMessage)
                {
                    CANMsg CANMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, ExpectedIndex, ExpectedSubindex);
                    if (OnSend != null) OnSend(this, CANMsg);
                }
                switch (DCommPar.IsAborted)
                {
                    case DCommParAbort.AbortedByUser:
                        throw new Exception("Aborted by user.");
                    case DCommParAbort.AbortedBySDTE:
                        throw new Exception(string.Format("Aborted by {0}.", DAppData.ApplicationName));
                }
            }
        }
    }
}
