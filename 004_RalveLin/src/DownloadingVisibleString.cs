using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace RalveLin
{
    /// <summary>
    /// SDO segmented download state machine. Strings are sent as one byte per character; 64-bit
    /// values are sent as the BitConverter bytes in host byte order.
    /// </summary>
    public class DownloadingVisibleString
    {
        /// <summary>
        /// Parameters and device description
        /// </summary>
        private DCommPar DCommPar;
        /// <summary>
        /// Position of the data to download in the given device OD
        /// </summary>
        private int ODPos;
        /// <summary>
        /// NodeID of the device
        /// </summary>
        private int NodeID;
        /// <summary>
        /// Current download state
        /// </summary>
        public DownloadingVisibleStringState State;
        /// <summary>
        /// ManualResetEvent which provides that this state machine can wait 
        /// until the received message has arrived
        /// </summary>
        private ManualResetEvent MrEvent;
        /// <summary>
        /// Buffer to the received messages
        /// </summary>
        private CANMsgQueue CANMsgQueue;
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
        private byte[] value;
        /// <summary>
        /// Sent index
        /// </summary>
        private int ExpectedIndex;
        /// <summary>
        /// Sent subindex
        /// </summary>
        private int ExpectedSubindex;
        /// <summary>
        /// Details of current state
        /// </summary>
        public string Message;
        /// <summary>
        /// Starts as true so that the first toggle produces 0 for the first segment, as the
        /// protocol requires.
        /// </summary>
        private bool ToggleBit = true;
        /// <summary>
        /// Downloaded bytes left
        /// </summary>
        private int BytesLeft;
        /// <summary>
        /// Called when a CAN message has to be sent
        /// </summary>
        public event DownloadingVisibleStringSend OnSend;
        public event EventHandler OnClearDriverMessageQueue;
        /// <summary>
        /// Constructor of the DownloadingVisibleString class
        /// </summary>
        public DownloadingVisibleString(DCommPar DCommPar, int ODPos, int NodeID, ManualResetEvent MrEvent, CANMsgQueue CANMsgQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.NodeID = NodeID;
            this.MrEvent = MrEvent;
            this.CANMsgQueue = CANMsgQueue;
            this.TimeOutMs = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
            this.TimeOutMsAtBegin = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtBegin"]);
            this.TimeOutMsAtEnd = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutAtEnd"]);

            // The end timeout is never shorter than the normal timeout.
            this.TimeOutMsAtEnd = Math.Max(TimeOutMs, TimeOutMsAtEnd);


            //'ODDataType of given OD position
            ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["ODDataType"]));

            //'Value of given OD position
            string valString = CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Value"]);

            switch (odDataType)
            {
                case ODDataType.VISIBLE_STRING:
                case ODDataType.UNICODE_STRING:
                    value = new byte[valString.Length];
                    for (int i = 0; i < valString.Length; i++)
                    {
                        // Only the low byte of each character is kept, so characters above 0xFF
                        // lose their high byte.
                        value[i] = (byte)valString[i];
                    }
                    break;

                case ODDataType.INT64:
                    value = BitConverter.GetBytes(CTool.ToInt64(valString));
                    break;

                case ODDataType.UNSIGNED64:
                    value = BitConverter.GetBytes(CTool.ToUInt64(valString));
                    break;

                case ODDataType.REAL64:
                    value = BitConverter.GetBytes(CTool.ToDouble(valString));
                    break;

                // Any other data type makes construction fail before a frame is sent.
                default:
                    throw new NotSupportedException("Type not supported!");
            }

        }


        /// <summary>
        /// Call this to go further
        /// </summary>
        public void Go()
        {
            this.State = DownloadingVisibleStringState.Begin;
            // Go returns only on End. Aborts and timeouts leave the loop by exception.
            while (this.State != DownloadingVisibleStringState.End)
            {
                this.StateMachine();
            }
        }



        /// <summary>
        /// Callback function for the child state machine
        /// </summary>
        private void StateMachine()
        {
            switch (State)
            {
                case DownloadingVisibleStringState.Begin:
                    this.CheckIfAbortedByUser(false);
                    this.BeginToEndOrCycle();
                    break;

                case DownloadingVisibleStringState.Cycle:
                    this.CheckIfAbortedByUser(true);
                    this.CycleToCycleOrEnd();
                    break;
            }
        }



        /// <summary>
        /// Sends the first download message to the communication partner.
        /// Waits for the confirmation message of the communication partner
        /// </summary>
        private void BeginToEndOrCycle()
        {
            CANMsg canMsg = new CANMsg();
            canMsg.Ident = (uint)(NodeID | 1536);
            canMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            canMsg.Length = 8;
            // 32 is 0x20, initiate segmented download without a size indicated, so bytes 4 to 7
            // carry no length.
            canMsg.CmdByte = 32;

            CANMsg e_canMsg;

            //Sent index
            int idx = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Index"]));
            //Sent subindex
            int subidx = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));

            canMsg.Index = idx;
            canMsg.SubIndex = subidx;

            for (int i = 5; i < 8; i++)
            {
                canMsg.bData[i] = 0;
            }

            //send this "download" message
            this.BytesLeft = value.Length;
            // State and expected index are set before the send, so a timeout abort raised during
            // the wait carries the right index.
            this.State = DownloadingVisibleStringState.Cycle;

            this.ExpectedIndex = idx;
            this.ExpectedSubindex = subidx;
            if (OnSend != null)
            {
                OnSend(this, canMsg);
            }

            int timeOutMsCopy = Math.Max(TimeOutMs, TimeOutMsAtBegin);
            do
            {
                timeOutMsCopy = this.Wait(MrEvent, timeOutMsCopy);
                e_canMsg = this.CANMsgQueue.Read();
            } while (e_canMsg.Index != this.ExpectedIndex | e_canMsg.SubIndex != this.ExpectedSubindex);

            if (e_canMsg.CmdByte == 128)
            {
                this.State = DownloadingVisibleStringState.Abort;
                this.Message = this.DCommPar.GetCANOpenAbortCode(e_canMsg.UInt32);
                throw new Exception("Aborted");
            }

        }



        /// <summary>
        /// Sends a download message to the communication partner.
        /// Waits for the confirmation message of the communication partner
        /// </summary>
        private void CycleToCycleOrEnd()
        {
            CANMsg canMsg = new CANMsg();
            canMsg.Ident = (uint)(NodeID | 1536);
            canMsg.IsTypeExtended = this.DCommPar.IsTypeExtended;
            canMsg.Length = 8;
            canMsg.CmdByte = 0;
            this.ToggleBit = !this.ToggleBit;
            // Bit 4 of the command byte is the toggle bit and alternates on every segment.
            canMsg.SetDataBit(0, 4, ToggleBit);

            if (this.BytesLeft <= 7)
            {
                canMsg.SetDataBit(0, 0, true);
                // Bits 1 to 3 hold the number of unused bytes and bit 0 marks the last segment.
                // For 3 bytes left, 7 - 3 = 4 unused.
                canMsg.SetDataBit(0, 1, ((((7 - this.BytesLeft) & (UInt32)(0x00000001)) != 0)));
                canMsg.SetDataBit(0, 2, ((((7 - this.BytesLeft) & (UInt32)(0x00000002)) != 0)));
                canMsg.SetDataBit(0, 3, ((((7 - this.BytesLeft) & (UInt32)(0x00000004)) != 0)));
            }
            else
            {
                canMsg.SetDataBit(0, 0, false);
            }

            CANMsg e_canMsg;

            int actLength = Math.Min(7, BytesLeft);
            int actTimeOut;

            for (int i = 1; i < 8; i++)
            {
                canMsg.bData[i] = 0;
            }
            for (int i = 0; i < actLength; i++)
            {
                // Copies the next up-to-7 bytes, taken from the front of value.
                canMsg.bData[1 + i] = this.value[value.Length - this.BytesLeft + i];
            }
            BytesLeft -= actLength;


            //send this "download" message
            if (OnSend != null)
            {
                OnSend(this, canMsg);
            }

            actTimeOut = 0;

            if (BytesLeft == 0)
            {
                // The final segment waits for the longer end timeout.
                actTimeOut = this.TimeOutMsAtEnd;
                State = DownloadingVisibleStringState.End;
            }
            else
            {
                actTimeOut = this.TimeOutMs;
                State = DownloadingVisibleStringState.Cycle;
            }
            this.Wait(MrEvent, actTimeOut);
            e_canMsg = this.CANMsgQueue.Read();

            // Any reply other than an abort is taken as confirmation; its toggle bit is not
            // checked.
            if (e_canMsg.CmdByte == 128)
            {
                this.State = DownloadingVisibleStringState.Abort;
                this.Message = this.DCommPar.GetCANOpenAbortCode(e_canMsg.UInt32);
                throw new Exception("Aborted");
            }
        }


        /// <summary>
        /// Waits in a specified time if actually is some going to receive
        /// </summary>
        /// <param name="mre">ManualResetEvent for waiting</param>
        /// <param name="timeout">maximum wait Time in ms</param>
        private int Wait(ManualResetEvent mre, int timeout)
        {
            int actMs = 0;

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

            this.State = DownloadingVisibleStringState.Error;

            if (OnClearDriverMessageQueue != null)
            {
                OnClearDriverMessageQueue(this, new EventArgs());
            }

            CANMsg e_canMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.Timeout, this.ExpectedIndex, this.ExpectedSubindex);
            if (OnSend != null)
            {
                OnSend(this, e_canMsg);
            }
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
            if (this.DCommPar.IsAborted != DCommParAbort.No)
            {
                if (sendAbortMessage)
                {
                    CANMsg e_canMsg = DCANOpen.GetAbortMessage(NodeID, DCANOpen.AbortMessage.General, this.ExpectedIndex, this.ExpectedSubindex);
                    if (OnSend != null)
                    {
                        OnSend(this, e_canMsg);
                    }
                }

                switch (this.DCommPar.IsAborted)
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
