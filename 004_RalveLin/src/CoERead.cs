/*
 * Performs one CANopen-style read of the object dictionary row at ODPos and leaves the result as
 * text in Value. Go drives StateMachine from Begin. A single pass builds the request from the row,
 * hands it to OnSend subscribers, waits on MrEvent and then takes the reply from CANOEMsgQueue.
 * Each failure sets State to Error or Abort and throws, so Go returns normally only after State
 * reaches End.
 */
using System;
using System.Threading;

namespace RalveLin
{
    public class CoERead
    {
        private DCommPar DCommPar;
        private int ODPos;

        private ManualResetEvent MrEvent;
        private CANOEMsgQueue CANOEMsgQueue;
        /// <summary>
        /// Index and subindex of the request, compared with the reply to reject answers about
        /// another object.
        /// </summary>
        private int ExpectedIndex;
        private int ExpectedSubindex;

        public CoEReadState State;
        public string Value;
        public string Message = "";

        /// <summary>
        /// Subscribers receive the built request; with no subscriber nothing is sent, and the wait
        /// below runs until its timeout.
        /// </summary>
        public event CoEReadSend OnSend;

        public CoERead(DCommPar DCommPar, int ODPos, ManualResetEvent MrEvent, CANOEMsgQueue canOEMsgQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.MrEvent = MrEvent;
            this.CANOEMsgQueue = canOEMsgQueue;
        }


        public void Go()
        {
            State = CoEReadState.Begin;

            while (State != CoEReadState.End)
            {
                StateMachine();
            }
        }

        void StateMachine()
        {
            CANOEMsg CANOEMsg = null;

            switch (State)
            {
                case CoEReadState.Begin:

                    CANOEMsg = new CANOEMsg();

                    CANOEMsg.Command = CANOpenOverEtherCommands.Read;

                    // Enum.Parse throws if the row's type text names no ODDataType member; the
                    // parsed type chooses both the requested length and the decoding below.
                    ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["ODDataType"]));
                    switch (odDataType)
                    {
                        case ODDataType.INT8: CANOEMsg.DataLength = 1; break;
                        case ODDataType.UNSIGNED8: CANOEMsg.DataLength = 1; break;
                        case ODDataType.INT16: CANOEMsg.DataLength = 2; break;
                        case ODDataType.UNSIGNED16: CANOEMsg.DataLength = 2; break;
                        case ODDataType.INT32: CANOEMsg.DataLength = 4; break;
                        case ODDataType.UNSIGNED32: CANOEMsg.DataLength = 4; break;
                        case ODDataType.REAL32: CANOEMsg.DataLength = 4; break;
                        // String types have no fixed size, so a large upper bound is requested;
                        // types not listed leave DataLength at its default.
                        case ODDataType.VISIBLE_STRING: CANOEMsg.DataLength = 10000; break;
                        case ODDataType.UNICODE_STRING: CANOEMsg.DataLength = 10000000; break;
                        default:
                            break;
                    }

                    int Index = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Index"]));
                    int SubIndex = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));
                    CANOEMsg.Index = Index;
                    CANOEMsg.SubIndex = SubIndex;
                    ExpectedIndex = Index;
                    ExpectedSubindex = SubIndex;

                    int Timeout = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
                    CANOEMsg.Timeout = Timeout;

                    if (OnSend != null)
                        OnSend(this, CANOEMsg);

                    // The timeout is the row's TimeOutMs in milliseconds (-1 waits without limit);
                    // the queue is read only after the event is signalled.
                    if (!MrEvent.WaitOne(Timeout, false))
                    {
                        State = CoEReadState.Error;
                        throw new TimeoutException("Time Out!");
                    }

                    CANOEMsg = CANOEMsgQueue.Read();
                    // A reply for another index or subindex is treated as an error, not skipped.
                    if (CANOEMsg.Index != ExpectedIndex || CANOEMsg.SubIndex != ExpectedSubindex)
                    {
                        State = CoEReadState.Error;
                        throw new Exception("Wrong index/subindex!");
                    }

                    // A non-empty ErrorMessage means the device refused the read; the text is kept
                    // in Message for the caller before the throw.
                    if (CANOEMsg.ErrorMessage != "")
                    {
                        State = CoEReadState.Abort;
                        Message = CANOEMsg.ErrorMessage;
                        throw new Exception("Aborted");
                    }

                    switch (odDataType)
                    {
                        case ODDataType.INT8:
                            Value = CANOEMsg.Int8(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.INT16:
                            Value = CANOEMsg.Int16(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.INT32:
                            Value = CANOEMsg.Int32(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.UNSIGNED8:
                            Value = CANOEMsg.UInt8(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.UNSIGNED16:
                            Value = CANOEMsg.UInt16(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.UNSIGNED32:
                            Value = CANOEMsg.UInt32(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.REAL32:
                            Value = CANOEMsg.Real32(CANOEMsg.Data).ToString();
                            break;
                        case ODDataType.VISIBLE_STRING:
                            Value = "";
                            // Each byte becomes one char with the same code (0..255), for as many
                            // bytes as the reply's DataLength states; the Unicode case below
                            // decodes the same way.
                            for (int i = 0; i < CANOEMsg.DataLength; i++)
                            {
                                byte b = CANOEMsg.Data[i];
                                Value += ((char)b).ToString();
                            }
                            break;
                        case ODDataType.UNICODE_STRING:
                            Value = "";
                            for (int i = 0; i < CANOEMsg.DataLength; i++)
                            {
                                byte b = CANOEMsg.Data[i];
                                Value += ((char)b).ToString();
                            }
                            break;
                    }

                    // Only this assignment ends the loop in Go.
                    State = CoEReadState.End;
                    break;

                default:
                    break;
            }
        }
    }
}
