using System;
using System.Threading;
using System.Xml.Serialization;
using System.Reflection.Emit;


namespace RalveLin
{
    /// <summary>
    /// 讀寫器
    /// </summary>
    public class DReaderWriter : DControl
    {
        public DCommQueue DCommQueue;
        bool IsRunning;

        public event ReaderWriterResponse OnResponse;

        private bool DoStop;
        private Thread WorkThread;

        public DReaderWriter(DSystem System, string ID, string Name) : base(System, ID, Name, ControlType.ReaderWriter)
        {
            FID = ID;
            DCommQueue = new DCommQueue();
        }

        /// <summary>
        /// 增加通訊參數
        /// </summary>
        /// <param name="DCommPar"></param>
        /// <returns></returns>
        public override bool AddCommPar(DCommPar DCommPar)
        {
            DCommQueue.Add(DCommPar);
            return true;
        }

        /// <summary>
        /// 開啟
        /// </summary>
        public override void Start()
        {
            // Flags are reset before the thread starts so a previous Stop does not end the new
            // loop at once. IsRunning is set here, not only by the worker, so a Stop right after
            // Start still waits for the worker to leave its loop.
            IsRunning = true;
            DoStop = false;

            WorkThread = new Thread(Work);
            WorkThread.Start();
        }

        /// <summary>
        /// 停止
        /// </summary>
        public override void Stop()
        {
            DoStop = true;

            // Busy-waits until the worker leaves its loop and clears IsRunning, so Stop returns
            // only after the item being handled, if any, has been delivered.
            while (IsRunning)
            {
                Thread.Sleep(10);
                continue;
            }
        }

        /// <summary>
        /// 工作
        /// </summary>
        private void Work()
        {
            DCommPar DCommPar;

            IsRunning = true;

            while (!DoStop)
            {
                // Each read takes the item off the queue, so an item with no subscriber is never
                // delivered later.
                DCommPar = DCommQueue.Read();
                if (DCommPar is null)
                {
                    // When the queue is empty the worker sleeps instead of spinning, which also
                    // sets how soon DoStop is noticed.
                    Thread.Sleep(new TimeSpan(CTool.TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP));
                    continue;
                }

                // The handler runs under a lock on the item, so other code locking the same item
                // waits until delivery finishes.
                lock (DCommPar)
                {
                    switch (DCommPar.CommParMode)
                    {
                        case DCommParMode.Accept:
                            // Only an OD request has rows in its OD table; an accepted SMA request has none.
                            if (DCommPar.CommParType == DCommParType.OD && DCommPar.OD.tbl.Rows[0]["ODRequestType"].ToString() == "WriteTableToBus" && OnResponse != null)
                            {
                                OnResponse(this, DCommPar);
                            }
                            else if (OnResponse != null)
                            {
                                OnResponse(this, DCommPar);
                                // Leaving by continue still releases the lock before the next
                                // read.
                                continue; 
                            }
                            break;
                        case DCommParMode.Response:
                            if (OnResponse != null)
                            {
                               OnResponse(this, DCommPar); 
                                continue;
                            }
                            break;
                        case DCommParMode.Status:
                            if (OnResponse != null)
                            {
                                OnResponse(this, DCommPar);
                            }
                            break;
                    }
                }
            }

            // Clearing this lets a waiting Stop return.
            IsRunning = false;
        }
    }
}
