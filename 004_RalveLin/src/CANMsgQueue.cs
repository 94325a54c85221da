/*
 * Lock-guarded FIFO of CAN messages that keeps a caller-supplied ManualResetEvent set while
 * messages are queued and resets it once the queue is empty, so a consumer can block on the event
 * instead of polling the count.
 */
using System.Threading;

namespace RalveLin
{
    public class CANMsgQueue
    {
        System.Collections.ArrayList Q;
        ManualResetEvent MrEvent;

        public CANMsgQueue(ManualResetEvent MrEvent)
        {
            this.MrEvent = MrEvent;
            Q = new System.Collections.ArrayList();
        }

        public void Clear()
        {
            lock (Q.SyncRoot)
            {
                Q.Clear();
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

        public void Add(CANMsg CANMsg)
        {
            lock (Q.SyncRoot)
            {
                Q.Add(CANMsg);
                MrEvent.Set();
            }
        }

        public CANMsg Read()
        {
            lock (Q.SyncRoot)
            {
                if (Q.Count == 0) return null;
                CANMsg ret = (CANMsg)Q[0];
                Q.RemoveAt(0);
                // Reset only when this read took the last item, so waiters keep waking while any
                // message remains.
                if (Q.Count == 0) MrEvent.Reset();
                return ret;
            }
        }
    }
}
