/*
 * Performs one CANopen-style write of the Value column of the object dictionary row at ODPos. Go
 * runs StateMachine from Begin. One pass encodes the value by its ODDataType, hands the request to
 * OnSend subscribers, waits on MrEvent and takes the reply from CANOEMsgQueue. A timeout or a
 * reply for another object sets Error, and a device error text sets Abort and fills Message; each
 * of these throws. Otherwise State becomes End and Go returns.
 */
using System;
using System.Text;
using System.Threading;

namespace RalveLin
{
    public class CoEWrite
    {
        private DCommPar DCommPar;
        private int ODPos;

        private ManualResetEvent MrEvent;
        private CANOEMsgQueue CANOEMsgQueue;
        private int ExpectedIndex;
        private int ExpectedSubindex;

        public CoEWriteState State;
        public string Message = "";

        /// <summary>
        /// Subscribers receive the built request; sending it is left to them.
        /// </summary>
        public event CoEWriteSend OnSend;

        public CoEWrite(DCommPar DCommPar, int ODPos, ManualResetEvent MrEvent, CANOEMsgQueue canOEMsgQueue)
        {
            this.DCommPar = DCommPar;
            this.ODPos = ODPos;
            this.MrEvent = MrEvent;
            this.CANOEMsgQueue = canOEMsgQueue;
        }


        public void Go()
        {
            State = CoEWriteState.Begin;

            while (State != CoEWriteState.End)
            {
                StateMachine();
            }
        }

        void StateMachine()
        {
            CANOEMsg CANOEMsg = null;

            switch (State)
            {
                case CoEWriteState.Begin:

                    CANOEMsg = new CANOEMsg();

                    CANOEMsg.Command = CANOpenOverEtherCommands.Write;

                    // Enum.Parse throws on type text that names no ODDataType member.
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
                        // Visible strings are refused before any request is sent.
                        case ODDataType.VISIBLE_STRING: throw new Exception("Visible string downloading not supported!");
                        // A Unicode string's length is its char count, which matches the one byte
                        // per char built below.
                        case ODDataType.UNICODE_STRING: CANOEMsg.DataLength = CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Value"]).Length; break;
                        default:
                            break;
                    }

                    int Index = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Index"]));
                    int SubIndex = CTool.HexToInt(CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["SubIndex"]));
                    CANOEMsg.Index = Index;
                    CANOEMsg.SubIndex = SubIndex;
                    ExpectedIndex = Index;
                    ExpectedSubindex = SubIndex;

                    string Data = CTool.ToString(DCommPar.OD.tbl.Rows[ODPos]["Value"]);
                    switch (odDataType)
                    {
                        // INT8 goes through sbyte so negative text keeps its bit pattern: -1
                        // becomes 0xFF. The Convert methods throw on text that is not a number in
                        // range.
                        case ODDataType.INT8:               CANOEMsg.Data = new byte[] { (byte)Convert.ToSByte(Data) };       break;
                        // BitConverter.GetBytes uses host byte order; on a little-endian host, 300
                        // as INT16 becomes 0x2C, 0x01.
                        case ODDataType.INT16:              CANOEMsg.Data = BitConverter.GetBytes(Convert.ToInt16(Data));      break;
                        case ODDataType.INT32:              CANOEMsg.Data = BitConverter.GetBytes(Convert.ToInt32(Data));      break;
                        case ODDataType.UNSIGNED8:          CANOEMsg.Data = new byte[] { Convert.ToByte(Data) };       break;
                        case ODDataType.UNSIGNED16:         CANOEMsg.Data = BitConverter.GetBytes(CTool.ToUInt16(Data));              break;
                        case ODDataType.UNSIGNED32:         CANOEMsg.Data = BitConverter.GetBytes(CTool.ToUInt(Data));                break;
                        case ODDataType.REAL32:             CANOEMsg.Data = BitConverter.GetBytes(CTool.ToSingle(Data));              break;
                        case ODDataType.UNICODE_STRING:
                            byte[] arr = new byte[Data.Length];
                            for (int i = 0; i < arr.Length; i++)
                            {
                                // Each char keeps only its low 8 bits, so 'A' (65) becomes 0x41.
                                arr[i] = (byte)Data[i];
                            }
                            CANOEMsg.Data = arr; break;

                        default:
                            break;
                    }

                    // The budget adds the row's begin and end allowances to TimeOutMs: 500 + 200 +
                    // 300 gives 1000 ms, which is sent with the request and also used for WaitOne.
                    int Timeout = CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["TimeOutMs"]);
                    Timeout += CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["timeOutAtBegin"]);
                    Timeout += CTool.ToInt(DCommPar.OD.tbl.Rows[ODPos]["timeOutAtEnd"]);
                    CANOEMsg.Timeout = Timeout;


                    if (OnSend != null)
                        OnSend(this, CANOEMsg);

                    if (!MrEvent.WaitOne(Timeout, false))
                    {
                        State = CoEWriteState.Error;
                        throw new TimeoutException("Time Out!");
                    }

                    CANOEMsg = CANOEMsgQueue.Read();
                    // A reply for another index or subindex is an error, not skipped.
                    if (CANOEMsg.Index != ExpectedIndex || CANOEMsg.SubIndex != ExpectedSubindex)
                    {
                        State = CoEWriteState.Error;
                        throw new Exception("Wrong index/subindex!");
                    }

                    // A non-empty ErrorMessage means the device refused the write; the text is
                    // copied to Message before the throw.
                    if (CANOEMsg.ErrorMessage != "")
                    {
                        State = CoEWriteState.Abort;
                        Message = CANOEMsg.ErrorMessage;
                        throw new Exception("Aborted");
                    }

                    // Only this assignment ends Go's loop.
                    State = CoEWriteState.End;
                    break;

                default:
                    break;
            }
        }
    }
}
