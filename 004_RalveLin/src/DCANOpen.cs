/*
 * Serves one CANopen node on a worker thread: Work takes DCommPar requests from DCommQueue,
 * processes them, then marks each as Response and hands it to the hardware port's DCommQueue.
 * Object-dictionary and SMA requests are dispatched row by row, by data type and request type, to
 * transfer objects that send through the hardware port and wait on the MrEvent and CANMsgQueue
 * pair that ReceiveCANMessage fills with this node's replies. Each transfer's result or exception
 * text is written into the row's Message and ODResponseType columns, and uploads also write Value;
 * PDO and RTR requests store their results on the request instead. Start must be called before
 * Stop, since Stop locks the thread list that Start creates.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace RalveLin
{
    public class DCANOpen
    {
        public enum AbortMessage
        {
            General,
            Timeout,
            CRCError,
        }

        DHardwarePort FHardwarePort;

        //Communication
        public int NodeID;
        /// <summary>
        /// Created here and shared by CANMsgQueue and every transfer object; the queue sets it when
        /// a reply arrives and resets it when emptied, and the transfers wait on it.
        /// </summary>
        ManualResetEvent MrEvent;

        //Queuee
        public DCommQueue DCommQueue;
        /// <summary>
        /// Holds only replies addressed to this node's response identifier; it is cleared at the
        /// start of each transfer.
        /// </summary>
        CANMsgQueue CANMsgQueue;

        //Thread
        bool IsRunning;
        /// <summary>
        /// Plain fields shared between the thread calling Stop and the worker: Stop sets DoStop,
        /// and Work clears IsRunning when its loop exits.
        /// </summary>
        bool DoStop;
        Thread WorkThread;

        /// <summary>
        /// Given to each SendingPDO; Stop aborts every thread in it and sets it to null, so Start
        /// must run again before the next PDO request.
        /// </summary>
        List<Thread> listThreadForContinuousSending;

        public DCANOpen(DHardwarePort DHardwarePort, int NodeID)
        {
            FHardwarePort = DHardwarePort;
            this.NodeID = NodeID;

            DCommQueue = new DCommQueue();
            MrEvent = new ManualResetEvent(false);
            CANMsgQueue = new CANMsgQueue(MrEvent);
        }

        public void Start()
        {
            // Recreated on each Start because Stop leaves it null.
            listThreadForContinuousSending = new List<Thread>();

            IsRunning = false;
            DoStop = false;
            // A new worker on each Start; as a foreground thread by default it keeps the process
            // alive until Stop ends its loop.
            WorkThread = new Thread(Work);
            WorkThread.Start();
        }

        public void Stop()
        {
            // Threads are aborted under the list's lock, then the list is dropped before the
            // worker is told to stop.
            lock (listThreadForContinuousSending)
            {
                for (int i = 0; i < listThreadForContinuousSending.Count; i++)
                {
                    listThreadForContinuousSending[i].Abort();
                }
                listThreadForContinuousSending = null;
            }
            DoStop = true;
            // Polls every 10 ms until Work leaves its loop; Work checks DoStop only between
            // requests, so a transfer in progress finishes or times out first.
            while (IsRunning)
            {
                Thread.Sleep(10);
            }
        }

        private void Work()
        {
            IsRunning = true;
            while (DoStop == false)
            {
                // Read gives null when nothing is queued; the thread then sleeps instead of
                // spinning.
                DCommPar DCommPar = DCommQueue.Read();
                if (DCommPar != null)
                {
                    DCommPar DCommParCopy;
                    lock (DCommPar)
                    {
                        // Snapshot taken under the request's lock; Process reads the type and rows
                        // from the copy, while every transfer writes its results into the queued
                        // request under the same lock.
                        DCommParCopy = DCommPar.Copy();
                    }
                    Process(DCommPar, DCommParCopy);
                    // Re-locked so the mode change and the enqueue happen together for any other
                    // holder of this lock.
                    lock (DCommPar)
                    {
                        // The request, now holding results, goes back through the hardware port's
                        // queue whatever the outcome, because the transfer methods catch what Go
                        // throws and record it instead of propagating it.
                        DCommPar.CommParMode = DCommParMode.Response;
                        FHardwarePort.DCommQueue.Add(DCommPar);
                    }
                }
                else
                {
                    // This TimeSpan constructor takes ticks, 10,000 per millisecond.
                    Thread.Sleep(new TimeSpan(CTool.TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP));
                }
            }
            IsRunning = false;
        }

        private void Process(DCommPar DCommPar, DCommPar DCommParCopy)
        {
            DCommParType CommParType = DCommParCopy.CommParType;

            switch (CommParType)
            {
                case DCommParType.OD:
                case DCommParType.SMA:
                    // Each row is its own transfer, run in table order; a failure thrown by a
                    // transfer's Go is recorded in that row and the loop moves on to the next.
                    for (int i = 0; i < DCommParCopy.OD.tbl.Rows.Count; i++)
                    {
                        // Enum.Parse throws for text that names no member; no handler in this
                        // class catches it.
                        ODDataType ODDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommParCopy.OD.tbl.Rows[i]["ODDataType"]));
                        ODRequestType ODRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(DCommParCopy.OD.tbl.Rows[i]["ODRequestType"]));

                        // Types of 1, 2 or 4 bytes go through the 124 transfers; the leading false
                        // has no effect on the result.
                        bool Is124DataType = false ||
                            ODDataType == ODDataType.INT8 ||
                            ODDataType == ODDataType.INT16 ||
                            ODDataType == ODDataType.INT32 ||
                            ODDataType == ODDataType.UNSIGNED8 ||
                            ODDataType == ODDataType.UNSIGNED16 ||
                            ODDataType == ODDataType.UNSIGNED32 ||
                            ODDataType == ODDataType.REAL32;

                        // 64-bit integers and REAL64 take the same path as VISIBLE_STRING and use
                        // the visible-string transfers.
                        bool IsVisibleStringDataType = false ||
                            ODDataType == ODDataType.VISIBLE_STRING ||
                            ODDataType == ODDataType.INT64 ||
                            ODDataType == ODDataType.UNSIGNED64 ||
                            ODDataType == ODDataType.REAL64;

                        // A type or request type matching no branch leaves the row as it was, and
                        // the row still goes back in the response.
                        if (Is124DataType)
                        {
                            if (ODRequestType == ODRequestType.ReadFromBus ||
                                ODRequestType == ODRequestType.ReadFromBusToTable)
                            {
                                // The lock covers one row's transfer and is released between rows.
                                lock (DCommPar)
                                {
                                    Uploading124(DCommPar, i);
                                }
                            }
                            else if (ODRequestType == ODRequestType.WriteToBus ||
                                ODRequestType == ODRequestType.WriteTableToBus)
                            {
                                lock (DCommPar)
                                {
                                    Downloading124(DCommPar, i);
                                }
                            }
                        }
                        else if (ODDataType == ODDataType.UNICODE_STRING)
                        {
                            if (ODRequestType == ODRequestType.ReadFromBus ||
                                ODRequestType == ODRequestType.ReadFromBusToTable)
                            {
                                lock (DCommPar)
                                {
                                    UploadingUnicodeString(DCommPar, i);
                                }
                            }
                            else if (ODRequestType == ODRequestType.WriteToBus ||
                                ODRequestType == ODRequestType.WriteTableToBus)
                            {
                                lock (DCommPar)
                                {
                                    DownloadingUnicodeString(DCommPar, i);
                                }
                            }
                        }
                        else if (IsVisibleStringDataType)
                        {
                            if (ODRequestType == ODRequestType.ReadFromBus ||
                                ODRequestType == ODRequestType.ReadFromBusToTable)
                            {
                                lock (DCommPar)
                                {
                                    UploadingVisibleString(DCommPar, i);
                                }
                            }
                            else if (ODRequestType == ODRequestType.WriteToBus ||
                                ODRequestType == ODRequestType.WriteTableToBus)
                            {
                                lock (DCommPar)
                                {
                                    DownloadingVisibleString(DCommPar, i);
                                }
                            }
                        }
                    }
                    break;
                // PDO and RTR are handled once per request, not per row, with results stored on
                // the request's PDO or RTR part.
                case DCommParType.PDO:
                    lock (DCommPar)
                    {
                        SendingPDO(DCommPar);
                    }
                    break;
                case DCommParType.RTR:
                    lock (DCommPar)
                    {
                        SendingRTR(DCommPar);
                    }
                    break;
            }
        }

        private void SendingPDO(DCommPar dCommPar)
        {
            PDOResponseType PDOResponseType = PDOResponseType.OK;
            string Message = "";
            // Receives the same thread list that Stop aborts and clears.
            SendingPDO aSendingPDO = new SendingPDO(dCommPar, listThreadForContinuousSending);
            aSendingPDO.OnSend += new SendingPDOSend(SendingPDO_OnSend);
            // Outcome mapping: TimeoutException gives Error with its text; any other exception
            // gives Abort with the sender's Message if its State is Canceled, otherwise Error with
            // the exception text.
            try
            {
                aSendingPDO.Go();
            }
            catch (System.TimeoutException te)
            {
                PDOResponseType = PDOResponseType.Error;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aSendingPDO.State == SendingPDOState.Canceled)
                {
                    PDOResponseType = PDOResponseType.Abort;
                    Message = aSendingPDO.Message;
                }
                else
                {
                    PDOResponseType = PDOResponseType.Error;
                    Message = ex.Message;
                }
            }

            // Written on success too, so OK with an empty message replaces any earlier result on
            // the request.
            dCommPar.PDO.ResponseType = PDOResponseType;
            dCommPar.PDO.ErrorMessage = Message;
        }

        private void SendingPDO_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        private void SendingRTR(DCommPar dCommPar)
        {
            // Same outcome mapping as SendingPDO, with Canceled meaning Abort, stored on the RTR
            // part.
            RTRResponseType RTRResponseType = RTRResponseType.OK;
            string Message = "";
            SendingRTR aSendingRTR = new SendingRTR(dCommPar);
            aSendingRTR.OnSend += new SendingRTRSend(SendingRTR_OnSend);
            try
            {
                aSendingRTR.Go();
            }
            catch (System.TimeoutException te)
            {
                RTRResponseType = RTRResponseType.Error;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aSendingRTR.State == SendingRTRState.Canceled)
                {
                    RTRResponseType = RTRResponseType.Abort;
                    Message = aSendingRTR.Message;
                }
                else
                {
                    RTRResponseType = RTRResponseType.Error;
                    Message = ex.Message;
                }
            }

            dCommPar.RTR.ResponseType = RTRResponseType;
            dCommPar.RTR.ErrorMessage = Message;
        }

        private void SendingRTR_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        public void ReceiveCANMessage(CANMsg CANMsg)
        {
            // OR-ing the node ID into 0x580 equals adding it for IDs up to 0x7F, whose bits all
            // fall below 0x580's set bits; e.g. NodeID 5 gives 0x585. Frames with any other
            // identifier are dropped, so only this node's replies reach the queue and wake waiting
            // transfers.
            int CobID = NodeID | 0x580;

            if (CANMsg.Ident == CobID)
            {
                CANMsgQueue.Add(CANMsg);
            }
        }

        /// <summary>
        /// The EventHandler signature lets the transfer objects raise it through
        /// OnClearDriverMessageQueue, as DownLoading124 does on a timeout.
        /// </summary>
        public void ClearDriverMessageQueue(object sender, EventArgs e)
        {
            FHardwarePort.ClearDriverMessageQueue();
        }

        private void Uploading124(DCommPar DCommPar, int ODPos)
        {
            // Emptied, with its event reset, before each transfer so a reply left over from an
            // earlier row cannot be taken for this one.
            CANMsgQueue.Clear();

            ODResponseType OdResponseType = ODResponseType.OK;
            string Message = "";

            // The transfer shares MrEvent and CANMsgQueue with ReceiveCANMessage, which fills them
            // from the receiving side while Go blocks this worker.
            UpLoading124 aUpLoading124 = new UpLoading124(DCommPar, ODPos, NodeID, MrEvent, CANMsgQueue);
            aUpLoading124.OnSend += new UpLoading124Send(UpLoading124_OnSend);
            aUpLoading124.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            // TimeoutException maps to TimeoutError; any other exception maps to Abort with the
            // transfer's Message when its State is Abort, otherwise to Error with the exception
            // text.
            try
            {
                aUpLoading124.Go();
            }
            catch (System.TimeoutException te)
            {
                OdResponseType = ODResponseType.TimeoutError;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aUpLoading124.State == UpLoading124State.Abort)
                {
                    OdResponseType = ODResponseType.Abort;
                    Message = aUpLoading124.Message;
                }
                else
                {
                    OdResponseType = ODResponseType.Error;
                    Message = ex.Message;
                }
            }

            // Value is written even after a failure, holding whatever the transfer held when it
            // stopped; AcceptChanges commits the edit so the row shows no pending change.
            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Value"] = aUpLoading124.Value;
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = Message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = OdResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
            DCommPar.TimeStamp = aUpLoading124.TimeStamp;
        }

        private void UpLoading124_OnSend(object sender, CANMsg CANMsg)
        {
            // Each transfer's OnSend handler runs on the thread that raises it, here the worker
            // inside Go, and passes the frame straight to the hardware port.
            FHardwarePort.SendCANMessage(CANMsg);
        }

        private void Downloading124(DCommPar DCommPar, int ODPos)
        {
            // Same clearing as for uploads, so only replies to this write can match.
            CANMsgQueue.Clear();

            ODResponseType OdResponseType = ODResponseType.OK;
            string Message = "";

            DownLoading124 aDownLoading124 = new DownLoading124(DCommPar, ODPos, NodeID, MrEvent, CANMsgQueue);
            aDownLoading124.OnSend += new DownLoading124Send(DownLoading124_OnSend);
            aDownLoading124.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                // DownLoading124 throws a plain Exception for a user abort without setting State
                // to Abort, so that case is reported as Error with texts such as "Aborted by
                // user."
                aDownLoading124.Go();
            }
            catch (System.TimeoutException te)
            {
                OdResponseType = ODResponseType.TimeoutError;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aDownLoading124.State == DownLoading124State.Abort)
                {
                    OdResponseType = ODResponseType.Abort;
                    Message = aDownLoading124.Message;
                }
                else
                {
                    OdResponseType = ODResponseType.Error;
                    Message = ex.Message;
                }
            }

            // A download writes no Value back; the row keeps the value that was sent.
            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = Message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = OdResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
            // Stays DateTime.MinValue when no non-abort reply was accepted, since DownLoading124
            // sets it only on success.
            DCommPar.TimeStamp = aDownLoading124.TimeStamp;
        }

        private void DownLoading124_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        /// <summary>
        /// Same flow as Uploading124 with the visible-string transfer, which also carries the
        /// 64-bit types; no TimeStamp is copied back.
        /// </summary>
        private void UploadingVisibleString(DCommPar DCommPar, int ODPos)
        {
            CANMsgQueue.Clear();

            ODResponseType OdResponseType = ODResponseType.OK;
            string Message = "";

            UpLoadingVisibleString aUpLoadingVisibleString = new UpLoadingVisibleString(DCommPar, ODPos, NodeID, MrEvent, CANMsgQueue);
            aUpLoadingVisibleString.OnSend += new UpLoadingVisibleStringSend(UpLoadingVisibleString_OnSend);
            aUpLoadingVisibleString.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                aUpLoadingVisibleString.Go();
            }
            catch (System.TimeoutException te)
            {
                OdResponseType = ODResponseType.TimeoutError;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aUpLoadingVisibleString.State == UpLoadingVisibleStringState.Abort)
                {
                    OdResponseType = ODResponseType.Abort;
                    Message = aUpLoadingVisibleString.Message;
                }
                else
                {
                    OdResponseType = ODResponseType.Error;
                    Message = ex.Message;
                }
            }

            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Value"] = aUpLoadingVisibleString.Value;
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = Message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = OdResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
        }

        private void UpLoadingVisibleString_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        /// <summary>
        /// Mirrors Downloading124 for visible strings and 64-bit types; neither Value nor TimeStamp
        /// is written back.
        /// </summary>
        private void DownloadingVisibleString(DCommPar DCommPar, int ODPos)
        {
            CANMsgQueue.Clear();

            ODResponseType OdResponseType = ODResponseType.OK;
            string Message = "";

            DownloadingVisibleString aDownloadingVisibleString = new DownloadingVisibleString(DCommPar, ODPos, NodeID, MrEvent, CANMsgQueue);
            aDownloadingVisibleString.OnSend += new DownloadingVisibleStringSend(DownloadingVisibleString_OnSend);
            aDownloadingVisibleString.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                aDownloadingVisibleString.Go();
            }
            catch (System.TimeoutException te)
            {
                OdResponseType = ODResponseType.TimeoutError;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aDownloadingVisibleString.State == DownloadingVisibleStringState.Abort)
                {
                    OdResponseType = ODResponseType.Abort;
                    Message = aDownloadingVisibleString.Message;
                }
                else
                {
                    OdResponseType = ODResponseType.Error;
                    Message = ex.Message;
                }
            }

            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = Message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = OdResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
        }

        private void DownloadingVisibleString_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        private void UploadingUnicodeString(DCommPar DCommPar, int ODPos)
        {
            CANMsgQueue.Clear();

            ODResponseType OdResponseType = ODResponseType.OK;
            string Message = "";

            // Unlike the other transfers, both Unicode-string transfers also get the hardware
            // port's DCommQueue.
            UpLoadingUnicodeString aUpLoadingUnicodeString = new UpLoadingUnicodeString(DCommPar, ODPos, NodeID, MrEvent, CANMsgQueue, FHardwarePort.DCommQueue);
            aUpLoadingUnicodeString.OnSend += new UpLoadingUnicodeStringSend(UpLoadingUnicodeString_OnSend);
            aUpLoadingUnicodeString.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                aUpLoadingUnicodeString.Go();
            }
            catch (System.TimeoutException te)
            {
                OdResponseType = ODResponseType.TimeoutError;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aUpLoadingUnicodeString.State == UpLoadingUnicodeStringState.Abort)
                {
                    OdResponseType = ODResponseType.Abort;
                    Message = aUpLoadingUnicodeString.Message;
                }
                else
                {
                    OdResponseType = ODResponseType.Error;
                    Message = ex.Message;
                }
            }

            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Value"] = aUpLoadingUnicodeString.Value;
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = Message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = OdResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
        }

        private void UpLoadingUnicodeString_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        /// <summary>
        /// Mirrors DownloadingVisibleString; the only results written are Message and
        /// ODResponseType.
        /// </summary>
        private void DownloadingUnicodeString(DCommPar DCommPar, int ODPos)
        {
            CANMsgQueue.Clear();

            ODResponseType OdResponseType = ODResponseType.OK;
            string Message = "";

            DownLoadingUnicodeString aDownLoadingUnicodeString = new DownLoadingUnicodeString(DCommPar, ODPos, NodeID, MrEvent, CANMsgQueue, FHardwarePort.DCommQueue);
            aDownLoadingUnicodeString.OnSend += new DownLoadingUnicodeStringSend(DownLoadingUnicodeString_OnSend);
            aDownLoadingUnicodeString.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                aDownLoadingUnicodeString.Go();
            }
            catch (System.TimeoutException te)
            {
                OdResponseType = ODResponseType.TimeoutError;
                Message = te.Message;
            }
            catch (Exception ex)
            {
                if (aDownLoadingUnicodeString.State == DownLoadingUnicodeStringState.Abort)
                {
                    OdResponseType = ODResponseType.Abort;
                    Message = aDownLoadingUnicodeString.Message;
                }
                else
                {
                    OdResponseType = ODResponseType.Error;
                    Message = ex.Message;
                }
            }

            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = Message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = OdResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
        }

        private void DownLoadingUnicodeString_OnSend(object sender, CANMsg CANMsg)
        {
            FHardwarePort.SendCANMessage(CANMsg);
        }

        public void CancelCommunication(string DeviceID)
        {
            DCommQueue.CancelCommunication(DeviceID);
        }

        /// <summary>
        /// Builds an abort frame on request identifier 0x600 | nID with command byte 0x80, naming
        /// the index and subindex being abandoned; e.g. nID 5 with Timeout gives identifier 0x605
        /// and abort code 0x05040000.
        /// </summary>
        public static CANMsg GetAbortMessage(int nID, DCANOpen.AbortMessage m, int eIndex, int eSubIndex)
        {
            CANMsg ret = new CANMsg();
            ret.Ident = (uint)(nID | 0x600);
            ret.Length = 8;
            ret.CmdByte = 0x80;
            ret.Index = eIndex;
            ret.SubIndex = eSubIndex;

            // An AbortMessage value outside the three cases leaves AbortCode unset by this method.
            switch (m)
            {
                case DCANOpen.AbortMessage.General:
                    ret.AbortCode = 0x08000000;
                    break;
                case DCANOpen.AbortMessage.Timeout:
                    ret.AbortCode = 0x05040000;
                    break;
                case DCANOpen.AbortMessage.CRCError:
                    ret.AbortCode = 0x05040004;
                    break;
            }
            return ret;
        }
    }
}
