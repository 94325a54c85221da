using System;
using System.Collections.Generic;

namespace RalveLin
{
    /// <summary>
    /// The CAN monitor of one device: the latest PDO per COB-ID in its PDOReceiveConfigurationTable
    /// and the receive buffers scripts read frames from.
    /// </summary>
    public class DCanMonitor
    {
        private readonly DDevice device;
        private readonly List<CanReceiveBuffer> buffers = new List<CanReceiveBuffer>();

        public PDOReceiveConfigurationTable PDOReceiveConfigurationTable { get; }

        public DCanMonitor(DDevice device)
        {
            this.device = device;
            PDOReceiveConfigurationTable = new PDOReceiveConfigurationTable();
        }

        public DDevice GetDevice()
        {
            return device;
        }

        public void AddBuffer(CanReceiveBuffer buffer)
        {
            lock (buffers)
            {
                buffers.Add(buffer);
            }
        }

        public void DeleteBuffer(CanReceiveBuffer buffer)
        {
            lock (buffers)
            {
                buffers.Remove(buffer);
            }
        }

        /// <summary>
        /// Puts a received frame into every buffer that takes it: one without a message ID takes
        /// all frames, one with an ID only frames of that ID and identifier type.
        /// </summary>
        public void AddToBuffers(uint cobId, byte[] data, DateTime timeStamp, bool isTypeExtended)
        {
            lock (buffers)
            {
                foreach (CanReceiveBuffer buffer in buffers)
                {
                    if (!buffer.MsgID.HasValue || (buffer.MsgID.Value == cobId && buffer.IDTypeExtended == isTypeExtended))
                    {
                        buffer.Add(cobId, data, timeStamp, isTypeExtended);
                    }
                }
            }
        }
    }
}
