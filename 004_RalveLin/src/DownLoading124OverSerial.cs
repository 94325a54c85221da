/*
 * Writes one object dictionary value of up to four bytes to node nodeID as a single expedited
 * CANopen SDO download over a serial link. Go runs StateMachine once from Begin: it builds the
 * request and raises OnSend. It then waits through Wait and reads replies from the shared
 * CANOSMsgQueue until one matches the requested index and subindex. The abort flag in dCommPar is
 * checked before sending and in every wait slice. An abort reply, a timeout or a user abort sets
 * State and throws.
 */
using System;
using System.Threading;

namespace RalveLin
{
    public class DownLoading124OverSerial
    {
        private DCommPar dCommPar;
        private int oDPos;
        private int nodeID;
        private ManualResetEvent mrEvent;
        private CANOSMsgQueue cANOSMsgQueue;
        private int expectedIndex;
        private int expectedSubindex;
        private int timeOutMs;

        public DownLoading124OverSerialState State;
        public string Message;

        public event DownLoading124OverSerialSend OnSend;
        public event EventHandler OnClearDriverMessageQueue;

        public DownLoading124OverSerial(DCommPar dCommPar, int oDPos, int nodeID, ManualResetEvent mrEvent, CANOSMsgQueue cANOSMsgQueue)
        {
            this.dCommPar = dCommPar;
            this.oDPos = oDPos;
            this.nodeID = nodeID;
            this.cANOSMsgQueue = cANOSMsgQueue;
            this.mrEvent = mrEvent;
            this.timeOutMs = CTool.ToInt(dCommPar.OD.tbl.Rows[oDPos]["TimeOutMs"]);
        }

        public void Go()
        {
            State = DownLoading124OverSerialState.Begin;
            while (State != DownLoading124OverSerialState.End)
            {
                StateMachine();
            }
        }

        void StateMachine()
        {
            CANOSMsg CANOSMsg;

            switch (State)
            {
                case DownLoading124OverSerialState.Begin:

                    // Nothing has been sent yet, so an abort here stops without sending an abort
                    // message to the node.
                    CheckIfAbortedByUser(false);
                    CANOSMsg = new CANOSMsg();

                    // 0x600 plus the node ID is the SDO request identifier, so node 5 gives 0x605.
                    // Command 0x22 is an expedited download without size indication.
                    CANOSMsg.Ident = (uint)(nodeID | 0x600);
                    CANOSMsg.Length = 8;
                    CANOSMsg.Cmd = 0x22;

                    int index = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Index"]));
                    int subindex = CTool.HexToInt(CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["SubIndex"]));
                    CANOSMsg.Index = index;
                    CANOSMsg.SubIndex = subindex;
                    expectedIndex = index;
                    expectedSubindex = subindex;


                    ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["ODDataType"]));
                    string data = CTool.ToString(dCommPar.OD.tbl.Rows[oDPos]["Value"]);
                    // Each setter writes the value from payload byte 4 on, low byte first; types
                    // not listed leave bytes 4..7 at zero.
                    switch (odDataType)
                    {
                        case ODDataType.INT8: CANOSMsg.Int8 = Convert.ToSByte(data); break;
                        case ODDataType.INT16: CANOSMsg.Int16 = Convert.ToInt16(data); break;
                        case ODDataType.INT32: CANOSMsg.Int32 = Convert.ToInt32(data); break;
                        case ODDataType.UNSIGNED8: CANOSMsg.UInt8 = Convert.ToByte(data); break;
                        case ODDataType.UNSIGNED16: CANOSMsg.UInt16 = Convert.ToUInt16(data); break;
                        case ODDataType.UNSIGNED32: CANOSMsg.UInt32 = Convert.ToUInt32(data); break;
                        case ODDataType.REAL32: CANOSMsg.Real32 = CTool.ToSingle(data); break;
                    }

                    if (OnSend != null)
                        OnSend(this, CANOSMsg);

                    int timeout = timeOutMs;
                    // Replies for other objects are read and dropped; timeout carries over what
                    // the previous Wait left, so dropped replies do not restart the clock.
                    do
                    {
                        timeout = Wait(mrEvent, timeout);

                        CANOSMsg = cANOSMsgQueue.Read();
                    }
                    while (CANOSMsg.Index != expectedIndex || CANOSMsg.SubIndex != expectedSubindex);

                    // 0x80 is the SDO abort reply; its abort code in bytes 4..7 is turned into
                    // text for Message.
                    if (CANOSMsg.Cmd == 0x80)
                    {
                        State = DownLoading124OverSerialState.Abort;
                        Message = dCommPar.GetCANOpenAbortCode(CANOSMsg.UInt32);
                        throw new Exception("Aborted");
                    }

                    State = DownLoading124OverSerialState.End;
                    break;
            }
        }

        int Wait(ManualResetEvent mre, int timeout)
        {
            // Waits in 100 ms slices, checking for a user abort in each, and returns the unused
            // budget. With 1000 and a reply in the third slice it returns 700. The loop runs while
            // timeWaited <= timeout, so 250 allows three slices, and a reply in the last slice
            // returns -50, which makes the next Wait time out at once.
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
            // object is sent to the node before the throw.
            State = DownLoading124OverSerialState.Error;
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
                if (sendAbortMessage)
                {
                    var SndMsg = DCANOpenOverSerial.GetAbortMessage(nodeID, DCANOpen.AbortMessage.General, expectedIndex, expectedSubindex);

                    if (OnSend != null)
                        OnSend(this, SndMsg);
                }

                // Only these two values throw; any other aborted value returns after the optional
                // abort message.
                switch (dCommPar.IsAborted)
                {
                    case DCommParAbort.AbortedByUser: throw new Exception("Aborted by user.");
                    case DCommParAbort.AbortedBySDTE: throw new Exception(string.Format("Aborted by {0}.", DAppData.ApplicationName));
                }
            }
        }
    }
}
