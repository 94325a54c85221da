using System.Collections.Generic;

namespace RalveLin
{
    /// <summary>
    /// Keeps one DCANOpen worker per node ID of a hardware port, created and started on first use.
    /// </summary>
    public class DCANOpens
    {
        private DHardwarePort hardwarePort;
        private List<DCANOpen> cANOpenList;

        public DCANOpens(DHardwarePort hardwarePort)
        {
            this.hardwarePort = hardwarePort;
            cANOpenList = new List<DCANOpen>();
        }

        /// <summary>
        /// Stops every worker; each Stop waits until that worker has finished its current request.
        /// </summary>
        public void Clear()
        {
            DCANOpen[] workers;
            lock (cANOpenList)
            {
                workers = cANOpenList.ToArray();
                cANOpenList.Clear();
            }
            // Stopped outside the lock, so replies can still reach a worker that is finishing a
            // transfer.
            for (int i = 0; i < workers.Length; i++)
                workers[i].Stop();
        }

        /// <summary>
        /// Queues the request on the worker of its node ID.
        /// </summary>
        public void SendCommPar(DCommPar DCommPar)
        {
            lock (cANOpenList)
            {
                DCANOpen d = cANOpenList.Find(c => c.NodeID == DCommPar.NodeID);
                if (d == null)
                {
                    d = new DCANOpen(hardwarePort, DCommPar.NodeID);
                    d.Start();
                    cANOpenList.Add(d);
                }
                d.DCommQueue.Add(DCommPar);
            }
        }

        /// <summary>
        /// Hands an SDO reply (0x580 + node ID) to the worker of that node; a reply for a node
        /// without a worker is dropped.
        /// </summary>
        public void SendCANMessage(CANMsg canMsg)
        {
            DCANOpen d;
            lock (cANOpenList)
            {
                d = cANOpenList.Find(c => c.NodeID == (int)(canMsg.Ident - 0x580));
            }
            if (d != null)
                d.ReceiveCANMessage(canMsg);
        }

        public void CancelCommunication(string DeviceID)
        {
            lock (cANOpenList)
            {
                for (int i = 0; i < cANOpenList.Count; i++)
                {
                    cANOpenList[i].CancelCommunication(DeviceID);
                }
            }
        }
    }
}
