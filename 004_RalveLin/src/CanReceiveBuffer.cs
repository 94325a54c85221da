/*
 * Holds received CAN frames in a bounded first-in first-out queue of PDOReceiveConfigurationItem
 * objects: a producer fills it through Add and a consumer drains it one frame at a time through
 * GetCanMessage. Every member that touches the queue or the started flag locks on the queue
 * instance, so producer, consumer and Start/Stop calls can run on different threads. The
 * identifier and its type are checked once in the constructor and then exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace RalveLin
{
    public class CanReceiveBuffer
    {
        #region Fields

        private Queue<PDOReceiveConfigurationItem> queue;
        /// <summary>
        /// Capacity limit; once it is reached, each new frame evicts the oldest one.
        /// </summary>
        readonly int MaxQueueCount = 256;

        #endregion Fields               //Ende Fields

        #region Constructors

        /// <param name="msgID">null means received messages are not filterd</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Code out of range - 
        /// standard message identifiers can not exceed 11 bits
        /// extended message identifiers can not exceed 29 bits
        /// </exception>
        public CanReceiveBuffer(uint? msgID, bool idTypeExtended)
        {
            // Rejects an identifier above the maximum for its type; a null identifier always
            // passes.
            if ((idTypeExtended && (msgID.HasValue
                && msgID.Value > DHardwarePort.CodeMaskFilterOption.EXTENDED_MAX_CODEMASK))
                || (!idTypeExtended && (msgID.HasValue
                && msgID.Value > DHardwarePort.CodeMaskFilterOption.STANDARD_MAX_CODEMASK)))
                throw new ArgumentOutOfRangeException("msgID");

            this.MsgID = msgID;
            IDTypeExtended = idTypeExtended;
            queue = new Queue<PDOReceiveConfigurationItem>();
            // A new buffer accepts frames at once, without a call to Start.
            IsStarted = true;
        }



        #endregion Constructors

        #region Properties

        private bool IsStarted { get; set; }
        public bool IDTypeExtended { get; private set; }


        public uint? MsgID { get; private set; }

        #endregion Properties

        #region Methods

        public void Add(uint msgID, byte[] data, DateTime timeStamp, bool idTypeExtended)
        {
            lock (queue)
            {
                if (IsStarted)
                {
                    // Drops the oldest frame to make room: with 256 frames queued, the 257th Add
                    // removes the first frame, so the count stays at 256.
                    if (queue.Count >= MaxQueueCount)
                    {
                        queue.Dequeue();
                    }

                    queue.Enqueue(new PDOReceiveConfigurationItem(msgID, data,
                        timeStamp, idTypeExtended));
                }
            }
        }

        public PDOReceiveConfigurationItem GetCanMessage()
        {
            lock (queue)
            {
                try
                {
                    // Queue.Dequeue throws on an empty queue, and the catch turns that into null,
                    // so null means no frame is waiting.
                    return queue.Dequeue();
                }
                catch
                {
                    return null;
                }
            }
        }

        public void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }

        public void Start()
        {
            lock (queue)
            {
                IsStarted = true;
            }
        }


        /// <summary>
        /// Frames passed to Add while stopped are discarded, but frames already queued stay
        /// readable until Clear.
        /// </summary>
        public void Stop()
        {
            lock (queue)
            {
                IsStarted = false;
            }
        }


        #endregion Methods
    }
}
