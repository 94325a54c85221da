/*
 * Runs CANopen object-dictionary transfers over EtherCAT, with one background worker per ADS port.
 * DCANOpenOverEtherCATs sends each request to the worker whose ADSPort matches, creating and
 * starting one on first use, and passes every incoming CANOEMsg to all workers. A worker takes
 * requests from its DCommQueue and handles the rows of the request's OD table one at a time
 * through CoERead or CoEWrite. It writes each outcome into its row, then hands the request back to
 * the hardware port's DCommQueue as a response. Replies reach a transfer through a CANOEMsgQueue
 * whose ManualResetEvent is signalled while messages are pending.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections;

namespace RalveLin
{

    // ********************************* CANOEMsg ***********************************
    public class CANOEMsg
    {
        private int index;
        private int subIndex;
        public CANOpenOverEtherCommands Command;
        /// <summary>
        /// Kept in step with the array only when Data is assigned; setting DataLength afterwards
        /// overrides it without touching the array.
        /// </summary>
        private int dataLength;
        private byte[] data;
        public int Timeout; 
        /// <summary>
        /// Starts as an empty string rather than null, so readers can use it without a null check.
        /// </summary>
        private string errorMessage = "";

        // Methods
        public CANOEMsg()
        {

        }

        // Properties
        public int Index
        {
            get { return index; }
            set { index = value; }
        }
        public int SubIndex
        {
            get { return subIndex; }
            set { subIndex = value; }
        }
        public byte[] Data
        {
            get { return data; }
            // Assigning Data also records its length, so a caller need not set DataLength too;
            // assigning null makes data.Length throw NullReferenceException.
            set { data = value; dataLength = data.Length; }
        }
        public int DataLength
        {
            get { return dataLength; }
            set { dataLength = value; }
        }
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }


        // -------- Stats --------------

        public static SByte Int8(byte[] ar)
        {
            // Reinterprets byte 0 as signed in the default unchecked context, so 0xFF gives -1 and
            // 0x80 gives -128; later bytes are ignored.
            return ((SByte)ar[0]);
        }
        public static Byte UInt8(byte[] ar)
        {
            return (ar[0]);
        }
        public static Int16 Int16(byte[] ar)
        {
            // Reads bytes 0 and 1 in the host's byte order through BitConverter; on a
            // little-endian host {0x34, 0x12} gives 0x1234, and an array shorter than two bytes
            // throws.
            return (BitConverter.ToInt16(ar, 0));
        }
        public static UInt16 UInt16(byte[] ar) // Read and Convert DLC [0:1] to 16-bit UInt 
        {
            return (BitConverter.ToUInt16(ar, 0));
        }
        public static Int32 Int32(byte[] ar)
        {
            // Reads bytes 0 to 3 in host byte order; on a little-endian host {0x01, 0x00, 0x00,
            // 0x80} gives int.MinValue + 1.
            return (BitConverter.ToInt32(ar, 0));
        }
        public static UInt32 UInt32(byte[] ar) // Read and Convert DLC [0:3] to 32-bit UInt    
        {
            // The same four bytes read unsigned, so the Int32 example gives 0x80000001 here.
            return (BitConverter.ToUInt32(ar, 0));
        }
        public static Single Real32(byte[] ar)
        {
            // Reinterprets bytes 0 to 3 as an IEEE 754 single rather than converting a number; on
            // a little-endian host {0x00, 0x00, 0x80, 0x3F} gives 1.0f.
            return (BitConverter.ToSingle(ar, 0));
        }

    }

    // ********************************* CANOEMsgQueue ***********************************
    public class CANOEMsgQueue
    {

        /// <summary>
        /// FIFO of received messages; every access takes the lock on its SyncRoot, and that lock
        /// also covers each change to MrEvent, so the queue's count and the event cannot disagree
        /// while it is held.
        /// </summary>
        private ArrayList Q;
        /// <summary>
        /// Supplied by the owner; this class sets it on every Add and resets it whenever the queue
        /// becomes empty, so its state tells whether messages are pending.
        /// </summary>
        private System.Threading.ManualResetEvent MrEvent;
        public CANOEMsgQueue(System.Threading.ManualResetEvent MrEvent)
        {
            this.MrEvent = MrEvent;
            this.Q = new ArrayList();
        }

        public void Clear()
        {
            lock (Q.SyncRoot)
            {
                Q.Clear();
                // Emptying and resetting happen inside one lock, so an Add from another thread
                // lands either before it (and is discarded) or after it (and signals again).
                MrEvent.Reset();
            }
        }
        public int Count
        {
            get
            {
                lock (Q.SyncRoot)
                {
                    return Q.Count;
                }
            }
        }
        public void Add(CANOEMsg canOEMsg)
        {
            lock (Q.SyncRoot)
            {
                // Appends at the tail; ArrayList keeps a reference, so the message object is
                // shared, not copied.
                this.Q.Add(canOEMsg);
                MrEvent.Set();
            }
        }

        public CANOEMsg Read()
        {
            lock (Q.SyncRoot)
            {
                // Returns null instead of blocking when nothing is queued.
                if (Q.Count == 0)
                    return null;
                CANOEMsg rv = (CANOEMsg)Q[0];
                // Index 0 holds the oldest message, so reads follow arrival order; RemoveAt(0)
                // shifts the rest down.
                Q.RemoveAt(0);
                // Resets only when this read took the last message: with two queued, the first
                // Read leaves the event set and the second clears it.
                if (Q.Count == 0)
                    MrEvent.Reset();
                return rv;
            }
        }
    }
    /// <summary>
    /// Worker for a single ADS port: it handles that port's requests one at a time and owns the
    /// reply queue its transfers read from.
    /// </summary>
    public class DCANOpenOverEtherCAT
    {
        private DHardwarePort FHardwarePort;
        /// <summary>
        /// Shared by this worker's CANOEMsgQueue and by every CoERead and CoEWrite it creates, so
        /// all of them see the same reply signal.
        /// </summary>
        private System.Threading.ManualResetEvent MrEvent;
        public DCommQueue DCommQueue;
        private CANOEMsgQueue CANOEMsgQueue;

        /// <summary>
        /// Set by the worker thread itself in Work and polled by Stop.
        /// </summary>
        private bool IsRunning;
        private bool DoStop;
        private Thread WorkThread;
        /// <summary>
        /// Routing key compared by DCANOpenOverEtherCATs.SendCommPar, and passed with every
        /// outgoing frame to the hardware port.
        /// </summary>
        public int ADSPort;

        // Methods -------------------
        public DCANOpenOverEtherCAT(DHardwarePort DHardwarePort, int adsPort)
        {
            this.FHardwarePort = DHardwarePort;
            this.DCommQueue = new DCommQueue();
            this.ADSPort = adsPort;
            // Created unsignalled and handed to the queue, so Add and Read keep it in step with
            // pending replies from the start.
            this.MrEvent = new ManualResetEvent(false);
            this.CANOEMsgQueue = new CANOEMsgQueue(MrEvent);
        }
        public void Start()
        {
            this.IsRunning = false;
            this.DoStop = false;
            // Each call creates a fresh thread running Work; it is a foreground thread by default,
            // so it keeps the process alive until Stop ends its loop.
            WorkThread = new Thread(Work);
            WorkThread.Start();
        }
        public void Stop()
        {
            // DoStop is read only between requests, so this waits for any transfer in progress to
            // finish, polling IsRunning every 10 ms.
            this.DoStop = true;
            while (this.IsRunning)
                Thread.Sleep(10);
        }

        // **************************
        // Work
        // **************************
        private void Work()
        {
            this.IsRunning = true;

            while (!this.DoStop)
            {
                // Non-null only when a request is queued; otherwise the else branch sleeps before
                // polling again.
                DCommPar DCommPar = this.DCommQueue.Read();
                if (DCommPar != null)
                {
                    DCommPar DCommParCopy;
                    lock (DCommPar)
                    {
                        // The snapshot is taken under the request's lock; Process reads row types
                        // from the copy and writes results into the original.
                        DCommParCopy = DCommPar.Copy();
                    }

                    // Called without the request's lock; Process takes the lock around each row's
                    // transfer, so other threads can reach the request between rows.
                    this.Process(DCommPar, DCommParCopy);

                    lock (DCommPar)
                    {
                        // Marked as a response and queued back under the same lock, so a thread
                        // that locks the request never sees the response mode before the request
                        // is enqueued.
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
            // OD and SMA requests share the row-by-row path, and PDO and RTR are answered with an
            // error without any bus traffic; other request types pass through unchanged.
            switch (DCommParCopy.CommParType)
            {
                case DCommParType.OD:
                case DCommParType.SMA:
                    // Rows run strictly in order, each transfer ending before the next starts; the
                    // count comes from the copy while results are indexed into the original by the
                    // same ODPos.
                    for (int ODPos = 0; ODPos < DCommParCopy.OD.tbl.Rows.Count; ODPos++)
                    {
                        // Enum.Parse throws ArgumentException on a name it does not know, and
                        // neither Process nor Work catches it.
                        ODDataType odDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommParCopy.OD.tbl.Rows[ODPos]["ODDataType"]));
                        ODRequestType ODRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(DCommParCopy.OD.tbl.Rows[ODPos]["ODRequestType"]));

                        // All listed types, strings included, use the same CoE read and write; any
                        // other data type leaves the row untouched.
                        switch (odDataType)
                        {
                            case ODDataType.INT8:
                            case ODDataType.INT16:
                            case ODDataType.INT32:
                            case ODDataType.UNSIGNED8:
                            case ODDataType.UNSIGNED16:
                            case ODDataType.UNSIGNED32:
                            case ODDataType.REAL32:
                            case ODDataType.VISIBLE_STRING:
                            case ODDataType.UNICODE_STRING:
                                // Request types other than read/upload and write/download leave
                                // the row as it was.
                                switch (ODRequestType)
                                {
                                    case ODRequestType.READ:
                                    case ODRequestType.UPLOAD:
                                        // The lock is held for the whole transfer, including any
                                        // wait for replies, so other threads locking this request
                                        // block until the row is done.
                                        lock (DCommPar)
                                        {
                                            this.CoERead(DCommPar, ODPos);
                                        }
                                        break;
                                    case ODRequestType.WRITE:
                                    case ODRequestType.DOWNLOAD:
                                        lock (DCommPar)
                                        {
                                            this.CoEWrite(DCommPar, ODPos);
                                        }
                                        break;
                                }
                                break;
                        }
                    }
                    break;
                case DCommParType.PDO:
                    // Answered through the PDO part of the request with an error text; no frame is
                    // sent.
                    DCommPar.PDO.ResponseType = PDOResponseType.Error;
                    DCommPar.PDO.ErrorMessage = "PDO is not supported over ethercat!";
                    break;
                case DCommParType.RTR:
                    DCommPar.RTR.ResponseType = RTRResponseType.Error;
                    DCommPar.RTR.ErrorMessage = "RTR is not supported over ethercat!";
                    break;
            }
        }

        // *******************************************************
        // ReceiveCANMessage
        // *******************************************************
        public void ReceiveCANMessage(CANOEMsg canOEMsg)
        {
            // Called by DCANOpenOverEtherCATs.SendCANMessage for every worker; enqueuing signals
            // MrEvent for the transfer in progress.
            this.CANOEMsgQueue.Add(canOEMsg);
        }

        // *******************************************************
        // CoERead
        // *******************************************************
        private void CoERead(DCommPar DCommPar, int ODPos)
        {
            // Discards replies left over from an earlier transfer, so the new CoERead does not
            // consume them.
            this.CANOEMsgQueue.Clear();

            ODResponseType ODResponseType = ODResponseType.OK;
            string message = "";

            // Gets the live request rather than the copy, plus the row position and the shared
            // event and queue; its outgoing frames go out through CoERead_OnSend.
            CoERead CoERead = new CoERead(DCommPar, ODPos, MrEvent, this.CANOEMsgQueue);
            CoERead.OnSend += new CoEReadSend(this.CoERead_OnSend);
            try
            {
                CoERead.Go();
            }
            catch (TimeoutException e)
            {
                // Caught first because it is the narrower type; C# rejects a TimeoutException
                // catch placed after catch (Exception).
                ODResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                // An abort is recognised by the transfer's State, not by the exception type, and
                // reports the transfer's own Message instead of the exception text.
                if(CoERead.State == CoEReadState.Abort)
                {
                    ODResponseType = ODResponseType.Abort;
                    message = CoERead.Message;
                }
                else
                {
                    ODResponseType = ODResponseType.Error;
                    message = e.Message;
                } 
            }
            // Value - Message - ODResponseType
            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            // Written whatever the outcome, so after a failure the row holds whatever
            // CoERead.Value was left at.
            DCommPar.OD.tbl.Rows[ODPos]["Value"] = CoERead.Value;
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = message;
            // Stored as the enum name, for example "TimeoutError", the same form Process parses
            // from the other enum columns.
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = ODResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            // AcceptChanges leaves the row Unchanged, so the table's change tracking does not
            // report these results as pending edits.
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
        }
        private void CoERead_OnSend(object sender, CANOEMsg CANOEMsg)
        {
            this.FHardwarePort.SendCANMessage(CANOEMsg, ADSPort);
        }
        


        // *******************************************************
        // CoEWrite
        // *******************************************************
        private void CoEWrite(DCommPar DCommPar, int ODPos)
        {
            // Same steps as CoERead, except that no Value is written back.
            this.CANOEMsgQueue.Clear();

            ODResponseType ODResponseType = ODResponseType.OK;
            string message = "";

            CoEWrite CoEWrite = new CoEWrite(DCommPar, ODPos, MrEvent, this.CANOEMsgQueue);
            CoEWrite.OnSend += new CoEWriteSend(this.CoEWrite_OnSend);
            try
            {
                CoEWrite.Go();
            }
            catch (TimeoutException e)
            {
                ODResponseType = ODResponseType.TimeoutError;
                message = e.Message;
            }
            catch (Exception e)
            {
                if (CoEWrite.State == CoEWriteState.Abort)
                {
                    ODResponseType = ODResponseType.Abort;
                    message = CoEWrite.Message;
                }
                else
                {
                    ODResponseType = ODResponseType.Error;
                    message = e.Message;
                }

            }
            // Message - ODResponseType
            DCommPar.OD.tbl.Rows[ODPos].BeginEdit();
            DCommPar.OD.tbl.Rows[ODPos]["Message"] = message;
            DCommPar.OD.tbl.Rows[ODPos]["ODResponseType"] = ODResponseType.ToString();
            DCommPar.OD.tbl.Rows[ODPos].EndEdit();
            DCommPar.OD.tbl.Rows[ODPos].AcceptChanges();
        }
        private void CoEWrite_OnSend(object sender, CANOEMsg CANOEMsg)
        {
            this.FHardwarePort.SendCANMessage(CANOEMsg, ADSPort);
        }
        

        // **************************
        // CancelCommunication
        // **************************
        public void CancelCommunication(string DeviceID)
        {
            // Only this worker's request queue is touched; the transfer in progress is not
            // signalled here.
            this.DCommQueue.CancelCommunication(DeviceID);
        }
    }
    /// <summary>
    /// Registry of per-port workers; every access to the list takes its SyncRoot lock.
    /// </summary>
    public class DCANOpenOverEtherCATs
    {
        private DHardwarePort FHardwarePort;
        private System.Collections.ArrayList CANOpenOverEtherCATList;

        // Methods -------------------
        public DCANOpenOverEtherCATs(DHardwarePort HardwarePort)
        {
            this.FHardwarePort = HardwarePort;
            this.CANOpenOverEtherCATList = new ArrayList();
        }

        // Propertys -----------------
        public int Count
        {
            get
            {
                lock (CANOpenOverEtherCATList.SyncRoot)
                {
                    return CANOpenOverEtherCATList.Count;
                }
            }
        }
        public DCANOpenOverEtherCAT this[int index]
        {
            get
            {
                lock (CANOpenOverEtherCATList.SyncRoot)
                {
                    return (DCANOpenOverEtherCAT)CANOpenOverEtherCATList[index];
                }
            }
        }


        // **************************
        // Clear
        // **************************
        public void Clear()
        {
            ArrayList workers;
            lock (CANOpenOverEtherCATList.SyncRoot)
            {
                workers = (ArrayList)CANOpenOverEtherCATList.Clone();
            }
            // Each Stop blocks until that worker finishes its current request. The list lock is
            // not held meanwhile and the worker is still listed, so its replies reach it.
            for (int i = 0; i < workers.Count; i++)
                ((DCANOpenOverEtherCAT)(workers[i])).Stop();
            // The list is emptied only after every worker in the snapshot has returned from Stop.
            lock (CANOpenOverEtherCATList.SyncRoot)
            {
                CANOpenOverEtherCATList.Clear();
            }
        }


        // **************************
        // SendCommPar
        // **************************
        public void SendCommPar(DCommPar DCommPar)
        {
            lock (CANOpenOverEtherCATList.SyncRoot)
            {
                bool cexist = false;
                DCANOpenOverEtherCAT d;
                for (int i = 0; i < CANOpenOverEtherCATList.Count; i++)
                {
                    d = (DCANOpenOverEtherCAT)(CANOpenOverEtherCATList[i]);
                    // The first worker with a matching port takes the request; at most one exists
                    // per port, because a new one is added only when none matches.
                    if (d.ADSPort == DCommPar.ADSPort)
                    {
                        d.DCommQueue.Add(DCommPar);
                        cexist = true;
                        break;
                    }
                }
                if (!cexist)
                {
                    // Runs under the list lock, so requests for ports 10, 10 and 11 give two
                    // workers, and the second request for 10 joins the first worker's queue.
                    d = new DCANOpenOverEtherCAT(this.FHardwarePort, DCommPar.ADSPort);
                    // Started before the request is queued; Work copes with an empty queue by
                    // sleeping.
                    d.Start();
                    d.DCommQueue.Add(DCommPar);
                    CANOpenOverEtherCATList.Add(d);
                }
            }
        }

        // **************************
        // SendCanMessage
        // **************************
        public void SendCANMessage(CANOEMsg canOEMsg)
        {
            lock (CANOpenOverEtherCATList.SyncRoot)
            {
                // Every worker receives the same message object, whatever its port, while the list
                // lock is held.
                for (int i = 0; i < CANOpenOverEtherCATList.Count; i++)
                {
                    ((DCANOpenOverEtherCAT)(CANOpenOverEtherCATList[i])).ReceiveCANMessage(canOEMsg);
                }
            }
        }


        // **************************
        // CancelCommunication
        // **************************
        public void CancelCommunication(string DeviceID)
        {
            lock (CANOpenOverEtherCATList.SyncRoot)
            {
                // Forwarded to every worker, because the device ID is not matched to a port here.
                for (int i = 0; i < CANOpenOverEtherCATList.Count; i++)
                {
                    ((DCANOpenOverEtherCAT)(CANOpenOverEtherCATList[i])).CancelCommunication(DeviceID);
                }
            }
        }
    }
}
