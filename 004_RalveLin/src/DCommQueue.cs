/*
 * Keeps a first-in, first-out list of DCommPar items for CAN communication, shared between threads
 * by locking on the ArrayList's SyncRoot. A ManualResetEvent tracks whether anything is queued:
 * every add sets it, and a Read or CancelCommunication that leaves the list empty resets it.
 * Producers call Add or AddPDOAndRemoveOthers, and a consumer takes the oldest item with Read,
 * which returns null instead of waiting.
 */
using System.Collections;
using System.Threading;

namespace RalveLin
{
    // Buffert til CAN-Kommunikation
    public class DCommQueue
    {
        /// <summary>
        /// Items in arrival order; index 0 is the oldest and is what Read hands out next.
        /// </summary>
        private ArrayList Q;
        /// <summary>
        /// Signalled while items are queued: Set on every add, Reset only when a removal leaves the
        /// list empty.
        /// </summary>
        private ManualResetEvent mrEvent;
        public DCommQueue()
        {
            Q = new ArrayList();
            mrEvent = new ManualResetEvent(false);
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

        /// <summary>
        /// Enqueues an item; for a PDO it first drops queued PDO responses that already hold
        /// received data for the same COB-ID and extended flag, so only the newest such response
        /// waits; other item types are simply appended.
        /// </summary>
        public void AddPDOAndRemoveOthers(DCommPar DCommPar)
        {
            lock (Q.SyncRoot)
            {
                if (DCommPar.CommParType == DCommParType.PDO)
                {
                    // Walks backwards so RemoveAt does not shift items that are still to be
                    // checked.
                    for (int i = Q.Count - 1; i >= 0; --i)
                    {
                        if (((DCommPar)Q[i]).PDO.CobID == DCommPar.PDO.CobID &&
                            ((DCommPar)Q[i]).IsTypeExtended == DCommPar.IsTypeExtended &&
                            ((DCommPar)Q[i]).CommParMode == DCommParMode.Response &&
                            ((DCommPar)Q[i]).PDO.ReceivedData)
                        {
                            Q.RemoveAt(i);
                        }
                    }
                }
                Q.Add(DCommPar);
                mrEvent.Set();
            }
        }

        public void Add(DCommPar DCommPar)
        {
            lock (Q.SyncRoot)
            {
                Q.Add(DCommPar);
                mrEvent.Set();
            }
        }

        /// <summary>
        /// Dequeues the oldest item or returns null when empty; the event is reset only once the
        /// last item is taken, so it stays set while anything remains.
        /// </summary>
        public DCommPar Read()
        {
            lock (Q.SyncRoot)
            {
                if (Q.Count == 0)
                {
                    return null;
                }
                else
                {
                    DCommPar DCommPar = (DCommPar)Q[0];
                    Q.RemoveAt(0);

                    if (Q.Count == 0)
                    {
                        mrEvent.Reset();
                    }

                    return DCommPar;
                }
            }
        }

        public void Clear()
        {
            lock (Q.SyncRoot)
            {
                Q.Clear();
            }
        }

        /// <summary>
        /// Drops every queued item whose DeviceID equals the given ID, walking backwards for the
        /// same index reason as above, and resets the event if nothing is left.
        /// </summary>
        public void CancelCommunication(string DeviceID)
        {
            lock (Q.SyncRoot)
            {
                if (Q.Count > 0)
                {
                    for (int i = Q.Count - 1; i >= 0; --i)
                    {
                        if (((DCommPar)Q[i]).DeviceID == DeviceID)
                        {
                            Q.RemoveAt(i);
                        }
                    }
                    if (Q.Count == 0)
                    {
                        mrEvent.Reset();
                    }
                }
            }
        }
    }
}
