/*
 * Runs CANopen object-dictionary transfers over a serial link, with one background worker per node
 * ID. DCANOpenOverSerials sends each request to the worker whose NodeID matches, creating and
 * starting one on first use, and passes every incoming CANOSMsg to all workers. A worker takes
 * requests from its DCommQueue and walks the rows of the request's OD table. For each row it
 * picks, by data type, a numeric, visible-string or unicode-string upload or download object,
 * which sends through the hardware port and reads replies from the worker's CANOSMsgQueue. Results
 * go into the rows, and the request returns to the hardware port's DCommQueue marked as a
 * response.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

namespace RalveLin
{
    // ********************************************
    public class DCANOpenOverSerial
    {
        private DHardwarePort FHardwarePort;
        /// <summary>
        /// Handed to cANOSMsgQueue and to every transfer object this worker creates, so they share
        /// one signal for incoming replies.
        /// </summary>
        private System.Threading.ManualResetEvent mrEvent;
        public DCommQueue DCommQueue;
        private CANOSMsgQueue cANOSMsgQueue;
        /// <summary>
        /// Fixed at construction; it is the routing key DCANOpenOverSerials.SendCommPar compares,
        /// and it is passed to every transfer object.
        /// </summary>
        private int nodeID;
        
        /// <summary>
        /// IsRunning is set by Work itself and polled by Stop; DoStop asks the loop to end between
        /// requests.
        /// </summary>
        private bool IsRunning;
        private bool DoStop;
        private Thread WorkThread;

        // Methods ---------------
        public DCANOpenOverSerial(DHardwarePort DHardwarePort, int nodeID)
        {
            this.FHardwarePort = DHardwarePort;
            this.nodeID = nodeID;
            this.DCommQueue = new DCommQueue();
            // Created unsignalled, before the queue that receives it.
            this.mrEvent = new System.Threading.ManualResetEvent(false);
            cANOSMsgQueue = new CANOSMsgQueue(mrEvent);
        }

        // Propertys ------------
        public int NodeID
        {
            get
            {
                return nodeID;
            }
        }

        // **************************
        // Start
        // **************************
        public void Start()
        {
            this.IsRunning = false;
            this.DoStop = false;
            // A new foreground thread each call, running Work until Stop sets DoStop.
            WorkThread = new Thread(Work);
            WorkThread.Start();
        }

        // **************************
        // Stop
        // **************************
        public void Stop()
        {
            // Blocks, polling every 10 ms, until Work has left its loop; a transfer already
            // running finishes first, because DoStop is read only between requests.
            this.DoStop = true;
            while (this.IsRunning)
                Thread.Sleep(10);
        }

        // **************************
        // Work
        // **************************
        public void Work()
        {
            this.IsRunning = true;

            while (!this.DoStop)
            {
                // Null means nothing is queued; the else branch then sleeps before the next poll.
                DCommPar DCommPar = this.DCommQueue.Read();
                if (DCommPar != null)
                {
                    DCommPar DCommParCopy;
                    lock (DCommPar)
                    {
                        // Process reads row types from this snapshot while writing results into
                        // the original.
                        DCommParCopy = DCommPar.Copy();
                    }

                    // Runs without the request's lock; each row's transfer takes the lock on its
                    // own.
                    this.Process(DCommPar, DCommParCopy);

                    lock (DCommPar)
                    {
                        // Flagged as a response and handed back under the lock, so a thread that
                        // locks the request sees both changes or neither.
                        DCommPar.CommParMode = DCommParMode.Response;
                        this.FHardwarePort.DCommQueue.Add(DCommPar);
                    }
                }
                else
                    Thread.Sleep(new TimeSpan(CTool.TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP));
            }
            this.IsRunning = false;
        }

        // **************************
        // Process
        // **************************
        private void Process(DCommPar DCommPar, DCommPar DCommParCopy)
        {
            // Unlike the EtherCAT worker, no request type is checked here: every request is walked
            // as an OD table, one row after another.
            for (int ODPos = 0; ODPos < DCommParCopy.OD.tbl.Rows.Count; ODPos++)
            {
                // Enum.Parse throws ArgumentException on an unknown name, and neither Process nor
                // Work catches it.
                ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommParCopy.OD.tbl.Rows[ODPos]["ODDataType"]));
                ODRequestType ODRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(DCommParCopy.OD.tbl.Rows[ODPos]["ODRequestType"]));

                // The numeric types share one transfer pair, each string type has its own pair,
                // and any other type leaves the row unchanged.
                switch (odDataType)
                {
                    case ODDataType.INT8:
                    case ODDataType.INT16:
                    case ODDataType.INT32:
                    case ODDataType.UNSIGNED8:
                    case ODDataType.UNSIGNED16:
                    case ODDataType.UNSIGNED32:
                    case ODDataType.REAL32:
                        // Only read/upload and write/download are acted on; other request types
                        // skip the row.
                        switch (ODRequestType)
                        {
                            case ODRequestType.READ:
                            case ODRequestType.UPLOAD:
                                // The lock is held for the whole transfer, replies included, so
                                // other threads locking this request wait until the row completes.
                                lock (DCommPar)
                                {
                                    this.Uploading124(DCommPar, ODPos);
                                }
                                break;
                            case ODRequestType.WRITE:
                            case ODRequestType.DOWNLOAD:
                                lock (DCommPar)
                                {
                                    this.Downloading124(DCommPar, ODPos);
                                }
                                break;
                        }
                        break;
                    case ODDataType.UNICODE_STRING:
                        switch (ODRequestType)
                        {
                            case ODRequestType.READ:
                            case ODRequestType.UPLOAD:
                                lock (DCommPar)
                                {
                                    this.UploadingUnicodeString(DCommPar, ODPos);
                                }
                                break;
                            case ODRequestType.WRITE:
                            case ODRequestType.DOWNLOAD:
                                lock (DCommPar)
                                {
                                    this.DownloadingUnicodeString(DCommPar, ODPos);
                                }
                                break;
                        }
                        break;
                    case ODDataType.VISIBLE_STRING:
                        switch (ODRequestType)
                        {
                            case ODRequestType.READ:
                            case ODRequestType.UPLOAD:
                                lock (DCommPar)
                                {
                                    this.UploadingVisibleString(DCommPar, ODPos);
                                }
                                break;
                            case ODRequestType.WRITE:
                            case ODRequestType.DOWNLOAD:
                                lock (DCommPar)
                                {
                                    this.DownloadingVisibleString(DCommPar, ODPos);
                                }
                                break;
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        private void DownloadingVisibleString(DCommPar DCommPar, int oDPos)
        {
            // Drops replies left from an earlier transfer, so this one reads only frames that
            // arrive after it starts.
            cANOSMsgQueue.Clear();

            ODResponseType ODResponseType = ODResponseType.OK;
            string message = "";

            // Gets the live request, the row, this worker's node ID and the shared event and
            // queue; replies reach it only through that queue.
            DownloadingVisibleStringOverSerial DownloadingVisibleStringOverSerial =
                new DownloadingVisibleStringOverSerial(DCommPar, oDPos, NodeID, mrEvent, cANOSMsgQueue);

            // Outgoing frames go to the hardware port through CoS_OnSend, and the transfer can
            // empty the driver's queue through ClearDriverMessageQueue.
            DownloadingVisibleStringOverSerial.OnSend += new DownloadingVisibleStringOverSerialSend(this.CoS_OnSend);
            DownloadingVisibleStringOverSerial.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                DownloadingVisibleStringOverSerial.Go();
            }
            catch (TimeoutException e)
            {
                // The narrower type is caught first; C# rejects this catch if placed after catch
                // (Exception).
                ODResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                // An abort is told apart by the transfer's State and reports the transfer's own
                // Message; any other failure is stored as Error with the exception text.
                if (DownloadingVisibleStringOverSerial.State == DownloadingVisibleStringState.Abort)
                {
                    ODResponseType = ODResponseType.Abort;
                    message = DownloadingVisibleStringOverSerial.Message;
                }
                else
                {
                    ODResponseType = ODResponseType.Error;
                    message = e.Message;
                }
            }
            // Message - ODResponseType
            DCommPar.OD.tbl.Rows[oDPos].BeginEdit();
            // Message stays empty on success; a download writes no Value back.
            DCommPar.OD.tbl.Rows[oDPos]["Message"] = message;
            DCommPar.OD.tbl.Rows[oDPos]["ODResponseType"] = ODResponseType.ToString();
            DCommPar.OD.tbl.Rows[oDPos].EndEdit();
            // Leaves the row Unchanged, so the results are not reported as pending edits.
            DCommPar.OD.tbl.Rows[oDPos].AcceptChanges();
        }
        private void UploadingVisibleString(DCommPar DCommPar, int oDPos)
        {
            // Clears stale replies before the upload starts, as every transfer method here does.
            cANOSMsgQueue.Clear();

            ODResponseType ODResponseType = ODResponseType.OK;
            string message = "";

            // Built with the same arguments as the visible-string download; only the class and its
            // events differ.
            UpLoadingVisibleStringOverSerial UpLoadingVisibleStringOverSerial =
                new UpLoadingVisibleStringOverSerial(DCommPar, oDPos, NodeID, mrEvent, cANOSMsgQueue);

            UpLoadingVisibleStringOverSerial.OnSend += new UpLoadingVisibleStringOverSerialSend(this.CoS_OnSend);
            UpLoadingVisibleStringOverSerial.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                UpLoadingVisibleStringOverSerial.Go();
            }
            catch (TimeoutException e)
            {
                ODResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                if (UpLoadingVisibleStringOverSerial.State == UpLoadingVisibleStringOverSerialState.Abort)
                {
                    ODResponseType = ODResponseType.Abort;
                    message = UpLoadingVisibleStringOverSerial.Message;
                }
                else
                {
                    ODResponseType = ODResponseType.Error;
                    message = e.Message;
                }
            }
            // Value - Message - ODResponseType
            DCommPar.OD.tbl.Rows[oDPos].BeginEdit();
            // Written on every outcome, so a failed upload stores whatever the transfer object's
            // Value held.
            DCommPar.OD.tbl.Rows[oDPos]["Value"] = UpLoadingVisibleStringOverSerial.Value;
            DCommPar.OD.tbl.Rows[oDPos]["Message"] = message;
            DCommPar.OD.tbl.Rows[oDPos]["ODResponseType"] = ODResponseType.ToString();
            DCommPar.OD.tbl.Rows[oDPos].EndEdit();
            DCommPar.OD.tbl.Rows[oDPos].AcceptChanges();
        }
        /// <summary>
        /// Handler for OnClearDriverMessageQueue on every transfer type; it empties the hardware
        /// port's driver queue, not this worker's cANOSMsgQueue.
        /// </summary>
        private void ClearDriverMessageQueue(object sender, EventArgs e)
        {
            this.FHardwarePort.ClearDriverMessageQueue();
        }
        private void Downloading124(DCommPar dCommPar, int oDPos)
        {
            cANOSMsgQueue.Clear();

            ODResponseType OD_ResponseType = ODResponseType.OK;
            string message = "";

            // One class covers all seven numeric types, from 8-bit signed up to REAL32, for
            // writes.
            DownLoading124OverSerial DownLoading124OverSerial =
                new DownLoading124OverSerial(dCommPar, oDPos, nodeID, this.mrEvent, this.cANOSMsgQueue);

            DownLoading124OverSerial.OnSend += new DownLoading124OverSerialSend(this.CoS_OnSend);
            DownLoading124OverSerial.OnClearDriverMessageQueue += new EventHandler(this.ClearDriverMessageQueue);
            try
            {
                DownLoading124OverSerial.Go();
            }
            catch (TimeoutException e)
            {
                OD_ResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                // A non-timeout exception counts as Abort only when the transfer's State says so;
                // otherwise it is Error.
                if (DownLoading124OverSerial.State == DownLoading124OverSerialState.Abort)
                {
                    OD_ResponseType = ODResponseType.Abort;
                    message = DownLoading124OverSerial.Message;
                }
                else
                {
                    OD_ResponseType = ODResponseType.Error;
                    message = e.Message;
                }
            }
            // Message - ODResponseType
            dCommPar.OD.tbl.Rows[oDPos].BeginEdit();
            dCommPar.OD.tbl.Rows[oDPos]["Message"] = message;
            dCommPar.OD.tbl.Rows[oDPos]["ODResponseType"] = OD_ResponseType.ToString();
            dCommPar.OD.tbl.Rows[oDPos].EndEdit();
            // Accepting the edit makes the written Message and ODResponseType the row's committed
            // values.
            dCommPar.OD.tbl.Rows[oDPos].AcceptChanges();
        }
        private void DownloadingUnicodeString(DCommPar DCommPar, int oDPos)
        {
            cANOSMsgQueue.Clear();

            ODResponseType ODResponseType = ODResponseType.OK;
            string message = "";

            // The unicode transfers are the only ones that also receive the hardware port's
            // DCommQueue.
            DownLoadingUnicodeStringOverSerial DownLoadingUnicodeStringOverSerial =
                new DownLoadingUnicodeStringOverSerial(DCommPar, oDPos, NodeID, mrEvent, cANOSMsgQueue, FHardwarePort.DCommQueue);

            DownLoadingUnicodeStringOverSerial.OnSend += new DownLoadingUnicodeStringOverSerialSend(this.CoS_OnSend);
            DownLoadingUnicodeStringOverSerial.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                DownLoadingUnicodeStringOverSerial.Go();
            }
            catch (TimeoutException e)
            {
                ODResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                // Abort detection uses this class's own state enum,
                // DownLoadingUnicodeStringOverSerialState.
                if (DownLoadingUnicodeStringOverSerial.State == DownLoadingUnicodeStringOverSerialState.Abort)
                {
                    ODResponseType = ODResponseType.Abort;
                    message = DownLoadingUnicodeStringOverSerial.Message;
                }
                else
                {
                    ODResponseType = ODResponseType.Error;
                    message = e.Message;
                }
            }
            // Message - ODResponseType
            DCommPar.OD.tbl.Rows[oDPos].BeginEdit();
            DCommPar.OD.tbl.Rows[oDPos]["Message"] = message;
            DCommPar.OD.tbl.Rows[oDPos]["ODResponseType"] = ODResponseType.ToString();
            DCommPar.OD.tbl.Rows[oDPos].EndEdit();
            DCommPar.OD.tbl.Rows[oDPos].AcceptChanges();
        }
        private void UploadingUnicodeString(DCommPar dCommPar, int oDPos)
        {
            cANOSMsgQueue.Clear();

            ODResponseType OD_ResponseType = ODResponseType.OK;
            string message = "";

            // Like the unicode download, it also receives the hardware port's DCommQueue alongside
            // the reply queue.
            UpLoadingUnicodeStringOverSerial UpLoadingUnicodeStringOverSerial =
                new UpLoadingUnicodeStringOverSerial(dCommPar, oDPos, nodeID, mrEvent, cANOSMsgQueue, FHardwarePort.DCommQueue);

            UpLoadingUnicodeStringOverSerial.OnSend += new UpLoadingUnicodeStringOverSerialSend(this.CoS_OnSend);
            UpLoadingUnicodeStringOverSerial.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                UpLoadingUnicodeStringOverSerial.Go();
            }
            catch (TimeoutException e)
            {
                OD_ResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                if (UpLoadingUnicodeStringOverSerial.State == UpLoadingUnicodeStringOverSerialState.Abort)
                {
                    OD_ResponseType = ODResponseType.Abort;
                    message = UpLoadingUnicodeStringOverSerial.Message;
                }
                else
                {
                    OD_ResponseType = ODResponseType.Error;
                    message = e.Message;
                }
            }
            // Value - Message - ODResponseType
            dCommPar.OD.tbl.Rows[oDPos].BeginEdit();
            // Copied into the row even after a timeout or abort, taking whatever the transfer
            // object holds.
            dCommPar.OD.tbl.Rows[oDPos]["Value"] = UpLoadingUnicodeStringOverSerial.Value;
            dCommPar.OD.tbl.Rows[oDPos]["Message"] = message;
            dCommPar.OD.tbl.Rows[oDPos]["ODResponseType"] = OD_ResponseType.ToString();
            dCommPar.OD.tbl.Rows[oDPos].EndEdit();
            dCommPar.OD.tbl.Rows[oDPos].AcceptChanges();
        }
        private void Uploading124(DCommPar DCommPar, int oDPos)
        {
            cANOSMsgQueue.Clear();

            ODResponseType ODResponseType = ODResponseType.OK;
            string message = "";

            // Built with the same arguments as Downloading124; its Value is copied into the row
            // below.
            Uploading124OverSerial Uploading124OverSerial = new Uploading124OverSerial(DCommPar, oDPos, nodeID, mrEvent, cANOSMsgQueue);
            Uploading124OverSerial.OnSend += new UpLoading124OverSerialSend(CoS_OnSend);
            Uploading124OverSerial.OnClearDriverMessageQueue += new EventHandler(ClearDriverMessageQueue);
            try
            {
                Uploading124OverSerial.Go();
            }
            catch (TimeoutException e)
            {
                ODResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                if (Uploading124OverSerial.State == UpLoading124OverSerialState.Abort)
                {
                    ODResponseType = ODResponseType.Abort;
                    message = Uploading124OverSerial.Message;
                }
                else
                {
                    ODResponseType = ODResponseType.Error;
                    message = e.Message;
                }
            }
            // Value - Message - ODResponseType
            DCommPar.OD.tbl.Rows[oDPos].BeginEdit();
            // The uploaded number goes into the Value column whatever the outcome, alongside
            // Message and ODResponseType.
            DCommPar.OD.tbl.Rows[oDPos]["Value"] = Uploading124OverSerial.Value;
            DCommPar.OD.tbl.Rows[oDPos]["Message"] = message;
            DCommPar.OD.tbl.Rows[oDPos]["ODResponseType"] = ODResponseType.ToString();
            DCommPar.OD.tbl.Rows[oDPos].EndEdit();
            DCommPar.OD.tbl.Rows[oDPos].AcceptChanges();
        }
        /// <summary>
        /// Unlike the EtherCAT path, no port goes with the frame; the hardware port receives only
        /// the message.
        /// </summary>
        private void CoS_OnSend(object sender, CANOSMsg cANOSMsg)
        {
            this.FHardwarePort.SendCANMessage(cANOSMsg);
        }
        
        // **************************
        // CancelCommunication
        // **************************
        public void CancelCommunication(string DeviceID)
        {
            // Only the request queue is touched; the transfer now running is not told.
            this.DCommQueue.CancelCommunication(DeviceID);
        }

        public void ReceiveCANMessage(CANOSMsg canOSMsg)
        {
            // Called for every worker by DCANOpenOverSerials.SendCANMessage, so each worker's
            // queue receives every incoming frame.
            cANOSMsgQueue.Add(canOSMsg);
        }
        /// <summary>
        /// Only builds an SDO abort frame for node nID at the given index and subindex; nothing is
        /// sent here.
        /// </summary>
        public static CANOSMsg GetAbortMessage(int nID, DCANOpen.AbortMessage m, int eIndex, int eSubIndex)
        {
            CANOSMsg msg = new CANOSMsg();

            // 0x600 is the CANopen base identifier for SDO requests to a node; ORing in the node
            // ID gives, for example, 0x605 for nID 5, and IDs 1 to 127 stay within the low seven
            // bits.
            msg.Ident = (UInt32)(nID | 0x600);
            msg.Length = 8;
            // 0x80 is the command byte of a CANopen SDO abort transfer.
            msg.Cmd = 0x80;

            // General maps to the CANopen general-error abort code and Timeout to the SDO
            // protocol-timeout code; any other value leaves AbortCode unassigned by this method.
            switch (m)
            {
                case DCANOpen.AbortMessage.General:
                    msg.AbortCode = 0x08000000;
                    break;
                case DCANOpen.AbortMessage.Timeout:
                    msg.AbortCode = 0x05040000;
                    break;
            }
            msg.Index = eIndex;
            msg.SubIndex = eSubIndex;
            // Sets bData entries 4 to 7 to zero; an array shorter than 8 entries would throw
            // IndexOutOfRangeException.
            for (int i = 4; i < 8; i++)
            {
                msg.bData[i] = 0;
            }
            return msg;
        }


    }
    /// <summary>
    /// Registry of per-node workers; every access to the list locks on the list object itself.
    /// </summary>
    public class DCANOpenOverSerials
    {
        private DHardwarePort hardwarePort;
        private List<DCANOpenOverSerial> cANOpenOverSerialList;
        public DCANOpenOverSerials(DHardwarePort hardwarePort)
        {
            this.hardwarePort = hardwarePort;
            cANOpenOverSerialList = new List<DCANOpenOverSerial>();

        }
        public int Count
        {
            get
            {
                lock (cANOpenOverSerialList)
                {
                    return cANOpenOverSerialList.Count;
                }
            }
        }

        public DCANOpenOverSerial this[int index]
        {
            get
            {
                lock (cANOpenOverSerialList)
                {
                    return cANOpenOverSerialList[index];
                }
            }
        }


        // **************************
        // Clear
        // **************************
        public void Clear()
        {
            DCANOpenOverSerial[] workers;
            lock (cANOpenOverSerialList)
            {
                // ToArray copies the references, so Stop can run without the list lock.
                workers = cANOpenOverSerialList.ToArray();
            }
            // Each Stop blocks until that worker finishes its current request. The list lock is
            // not held meanwhile and the worker is still listed, so its replies reach it.
            for (int i = 0; i < workers.Length; i++)
                workers[i].Stop();
            lock (cANOpenOverSerialList)
            {
                // The list is emptied only after each worker in the snapshot has returned from
                // Stop.
                cANOpenOverSerialList.Clear();
            }
        }

        // **************************
        // SendCommPar
        // **************************
        public void SendCommPar(DCommPar DCommPar)
        {
            lock (cANOpenOverSerialList)
            {
                bool cExist = false;
                DCANOpenOverSerial d = null;
                // There is no break, so the whole list is scanned; still, only one worker can
                // exist per node, because one is created only when none matched.
                for (int i = 0; i < cANOpenOverSerialList.Count; i++)
                {
                    d = cANOpenOverSerialList[i];
                    if (d.NodeID == DCommPar.NodeID)
                    {
                        d.DCommQueue.Add(DCommPar);
                        cExist = true;
                    }
                }
                if (!cExist)
                {
                    // Runs under the list lock, so two first requests for node 3 arriving together
                    // create a single worker.
                    d = new DCANOpenOverSerial(hardwarePort, DCommPar.NodeID);
                    // Queued before Start, so the new thread's first Read already finds it.
                    d.DCommQueue.Add(DCommPar);
                    d.Start();
                    cANOpenOverSerialList.Add(d);
                }
            }
        }
        public void SendCANMessage(CANOSMsg canOSMsg)
        {
            lock (cANOpenOverSerialList)
            {
                // Every worker receives every frame, whatever its node, while the list lock is
                // held.
                for (int i = 0; i < cANOpenOverSerialList.Count; i++)
                {
                    cANOpenOverSerialList[i].ReceiveCANMessage(canOSMsg);
                }
            }
        }

        // **************************
        // CancelCommunication
        // **************************
        public void CancelCommunication(string DeviceID)
        {
            lock (cANOpenOverSerialList)
            {
                // Forwarded to all workers; only their request queues are touched.
                for (int i = 0; i < cANOpenOverSerialList.Count; i++)
                {
                    cANOpenOverSerialList[i].CancelCommunication(DeviceID);
                }
            }
        }
    }
}
