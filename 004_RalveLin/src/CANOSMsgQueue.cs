/*
 * Thread-safe first-in first-out queue of messages. It sets a caller-supplied ManualResetEvent on
 * Add and resets it when Clear or Read leaves the queue empty, so a waiter can block on the event
 * instead of polling Count. Every member locks on the list.
 */
using System.Collections.Generic;
using System.Threading;

namespace RalveLin
{
    public class CANOSMsgQueue
    {
        private List<CANOSMsg> cANOSMsgs;
        private ManualResetEvent mrEvent;

        public CANOSMsgQueue(ManualResetEvent mrEvent)
        {
            this.mrEvent = mrEvent;
            cANOSMsgs = new List<CANOSMsg>();
        }

        public void Clear()
        {
            lock (cANOSMsgs)
            {
                cANOSMsgs.Clear();
                mrEvent.Reset();
            }
        }

        public int Count
        {
            get
            {
                lock (cANOSMsgs)
                {
                    return cANOSMsgs.Count;
                }
            }
        }

        public void Add(CANOSMsg canOSMsg)
        {
            lock (cANOSMsgs)
            {
                cANOSMsgs.Add(canOSMsg);
                mrEvent.Set();
            }
        }

        public CANOSMsg Read()
        {
            lock (cANOSMsgs)
            {
                // On an empty queue this returns null at once and does not block.
                if (cANOSMsgs.Count == 0)
                    return null;

                CANOSMsg msg = cANOSMsgs[0];
                cANOSMsgs.RemoveAt(0);

                if (cANOSMsgs.Count == 0)
                    mrEvent.Reset();

                return msg;
            }
        }
    }
}
