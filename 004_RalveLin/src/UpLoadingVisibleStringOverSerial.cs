/*
 * Reads one object-dictionary entry as a character string from a node through a CANopen SDO
 * upload, driven by a small state machine. Go clears Value and runs StateMachine until State is
 * End. Begin sends the initiate request and either takes an expedited reply at once or moves to
 * Cycle, which requests segments until a reply marks the last one. Replies come from the shared
 * CANOSMsgQueue, polled alongside the caller's ManualResetEvent, and requests go out through
 * OnSend. Timeouts, device aborts and user aborts all leave by exceptions, so Go returns only with
 * State End.
 */
using System;
using System.Threading;

namespace RalveLin
{
    public enum UpLoadingVisibleStringOverSerialState { Begin, Cycle, End, Error, Abort };
    public delegate void UpLoadingVisibleStringOverSerialSend(object sender, CANOSMsg cANOSMsg);

    public class UpLoadingVisibleStringOverSerial
    {
        DCommPar DCommPar;
        int ODPos;
        int NodeID;
        public event UpLoadingVisibleStringOverSerialSend OnSend;
        /// <summary>
        /// Polled in 100 ms slices by Wait; nothing here resets it.
        /// </summary>
        ManualResetEvent MrEvent;
        CANOSMsgQueue cANOSMsgQueue;
        public event EventHandler OnClearDriverMessageQueue;
        /// <summary>
        /// Milliseconds, read once in the constructor from the TimeOutMs, TimeOutAtBegin and
        /// TimeOutAtEnd columns of row ODPos.
        /// </summary>
        int timeOutMs;
        int timeOutMsAtBegin;
        int timeOutMsAtEnd;
        /// <summary>
        /// Entry of the request in progress; Begin matches replies against it and abort messages
        /// carry it.
        /// </summary>
        int expectedIndex;
        int expectedSubindex;
        public UpLoadingVisibleStringOverSerialState State;
        public string Value;
        public string Message;
        /// <summary>
        /// Byte count announced by the initiate reply, decremented per appended byte so that
        /// padding after the last byte is dropped.
        /// </summary>
        uint bytesLeft;
        /// <summary>
        /// Starts true, so the first segment request flips it and sends toggle 0; each later
        /// request alternates.
        /// </summary>
        bool toggleBit = true;

        public UpLoadingVisibleStringOverSerial(DCommPar DCommPar, int ODPos, int NodeID, ManualResetEvent MrEvent, CANOSMsgQueue cANOSMsgQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.NodeID = NodeID;
            this.MrEvent = MrEvent;
            this.cANOSMsgQueue = cANOSMsgQueue;
            timeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
            timeOutMsAtBegin = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtBegin"]);
            timeOutMsAtEnd = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtEnd"]);
        }

        public void Go()
        {
            Value = "";
            State = UpLoadingVisibleStringOverSerialState.Begin;
            while (State != UpLoadingVisibleStringOverSerialState.End)
            {
                StateMachine();
            }
        }

        void StateMachine()
        {
            switch (State)
            {
                case UpLoadingVisibleStringOverSerialState.Begin:
                    CheckIfAbortedByUser(false);
                    BeginToEndOrCycle();
                    break;
                case UpLoadingVisibleStringOverSerialState.Cycle:
                    CheckIfAbortedByUser(true);
                    CycleToCycleOrEnd();
                    break;
            }
        }

        void BeginToEndOrCycle()
        {
            CANOSMsg CANOSMsg = new CANOSMsg();
            // 0x600 plus the node ID addresses the SDO request; command 0x40 initiates an upload.
            CANOSMsg.Ident = (uint)(NodeID + 0x600);
            CANOSMsg.Length = 8;
            CANOSMsg.Cmd = 0x40;
            CANOSMsg CANOSMsgReceived;
            // Index and SubIndex are held as hex text in the row and parsed here.
            int index = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Index"]));
            int subIndex = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));
            CANOSMsg.Index = index;
            CANOSMsg.SubIndex = subIndex;
            for (int i = 5; i < 8; i++)
            {
                CANOSMsg.bData[i] = 0;
            }
            expectedIndex = index;
            expectedSubindex = subIndex;
            if (OnSend != null)
            {
                OnSend(this, CANOSMsg);
            }
            // The first wait gets the larger of the normal and begin timeouts; Wait returns the
            // unspent time, so replies for other entries use up the same budget instead of
            // restarting it.
            int timeout = Math.Max(timeOutMs, timeOutMsAtBegin);
            do
            {
                timeout = Wait(MrEvent, timeout);
                CANOSMsgReceived = cANOSMsgQueue.Read();
            } while (!(CANOSMsgReceived.Index == expectedIndex && CANOSMsgReceived.SubIndex == expectedSubindex));
            // 0x80 is the SDO abort response; its 32-bit data is the abort code, which is turned
            // into Message.
            if (CANOSMsgReceived.Cmd == 0x80)
            {
                State = UpLoadingVisibleStringOverSerialState.Abort;
                Message = DCommPar.GetCANOpenAbortCode(CANOSMsgReceived.UInt32);
                throw new Exception("Aborted");
            }
            if (CANOSMsgReceived.GetDataBit(0, 1) == 1)    // expedited
            {
                // With bit 0 (size indicated) set, bits 2-3 hold the count of unused bytes among
                // data bytes 4-7: bits 3..2 = 01 gives 4 - 0 - 1 = 3 characters. Else all 4 count.
                int numOfValueBytes = CANOSMsgReceived.GetDataBit(0, 0) == 0 ? 4 : 4 - CANOSMsgReceived.GetDataBit(0, 3) * 2 - CANOSMsgReceived.GetDataBit(0, 2);
                Value = "";
                for (int i = 0; i < numOfValueBytes; i++)
                {
                    // Each byte is cast to a char, so it is taken as a code point from 0 to 255.
                    Value += ((char)CANOSMsgReceived.bData[4 + i]).ToString();
                }
                State = UpLoadingVisibleStringOverSerialState.End;
                return;
            }
            // Segmented transfer: the reply's 32-bit data is taken as the number of bytes still to
            // read.
            bytesLeft = CANOSMsgReceived.UInt32;
            State = UpLoadingVisibleStringOverSerialState.Cycle;
            return;
        }

        void CycleToCycleOrEnd() // or end
        {
            CANOSMsg CANOSMsg = new CANOSMsg();
            CANOSMsg.Ident = (uint)(NodeID + 0x600);
            CANOSMsg.Length = 8;
            // 0x60 requests an upload segment; bit 4 of byte 0 carries the toggle, flipped before
            // each request.
            CANOSMsg.Cmd = 0x60;
            toggleBit = !toggleBit;
            CANOSMsg.SetDataBit(0, 4, toggleBit);
            CANOSMsg.SetDataBit(0, 5, true);
            CANOSMsg.SetDataBit(0, 6, true);
            for (int i = 1; i < 8; i++)
            {
                CANOSMsg.bData[i] = 0;
            }
            if (OnSend != null)
            {
                OnSend(this, CANOSMsg);
            }
            int timeout = 0;
            // Seven or fewer bytes left fit in one segment, so this reply should be the last one
            // and gets the end timeout, never less than the normal one.
            if (bytesLeft <= 7)
            {
                timeout = Math.Max(timeOutMs, timeOutMsAtEnd);
            }
            else
            {
                timeout = timeOutMs;
            }
            Wait(MrEvent, timeout);
            // The first queued message is taken as the segment reply.
            CANOSMsg CANOSMsgReceived = cANOSMsgQueue.Read();
            if (CANOSMsgReceived.Cmd == 0x80)
            {
                State = UpLoadingVisibleStringOverSerialState.Abort;
                Message = DCommPar.GetCANOpenAbortCode(CANOSMsgReceived.UInt32);
                throw new Exception("Aborted");
            }
            // Appends at most seven data bytes and stops once bytesLeft reaches zero. Example:
            // with 10 bytes, the first segment adds 7 and leaves 3, and the second adds 3 and
            // ignores the rest.
            for (int i = 1; i < 8 && bytesLeft > 0; i++)
            {
                Value += ((char)CANOSMsgReceived.bData[i]).ToString();
                bytesLeft--;
            }
            // Bit 0 of the reply's command byte marks the last segment.
            if (CANOSMsgReceived.GetDataBit(0, 0) == 1)
            {
                State = UpLoadingVisibleStringOverSerialState.End;
            }
        }

        /// <summary>
        /// Checks for a user abort and for a queued message in each 100 ms slice and returns the
        /// unspent milliseconds. Example: timeout 500 with the event set during the first slice
        /// gives 500 - 100 = 400.
        /// </summary>
        int Wait(ManualResetEvent mre, int timeout)
        {
            int elapsedMs = 0;
            while (elapsedMs <= timeout)
            {
                CheckIfAbortedByUser(true);
                if (cANOSMsgQueue.Count != 0)
                {
                    return timeout - elapsedMs;
                }
                elapsedMs += 100;
                if (mre.WaitOne(100, false))
                {
                    return timeout - elapsedMs;
                }
            }
            // On expiry, marks the state Error, asks the owner to clear the driver queue, sends a
            // Timeout abort for the expected entry, then throws.
            State = UpLoadingVisibleStringOverSerialState.Error;
            if (OnClearDriverMessageQueue != null)
            {
                OnClearDriverMessageQueue(this, new EventArgs());
            }
            CANOSMsg CANOSMsg = DCANOpenOverSerial.GetAbortMessage(NodeID, DCANOpen.AbortMessage.Timeout, expectedIndex, expectedSubindex);
            if (OnSend != null)
            {
                OnSend(this, CANOSMsg);
            }
            throw new TimeoutException("Time Out!");
        }

        void CheckIfAbortedByUser(bool sendAbortMessage)
        {
            // The abort goes to the node only on request; Begin passes false because no request
            // has been sent yet.
            if (DCommPar.IsAborted != DCommParAbort.NoAbort)
            {
                if (sendAbortMessage)
                {
                    CANOSMsg CANOSMsg = DCANOpenOverSerial.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, expectedIndex, expectedSubindex);
                    if (OnSend != null)
                    {
                        OnSend(this, CANOSMsg);
                    }
                }
                Value = "";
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
