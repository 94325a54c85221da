// Stand-in for the CAN wiring between the PCAN adapter and the devices: an in-process bus that
// hands every frame written by one participant to all others (never back to the writer), at once
// and on the writer's thread. Participants are the channel of the PCANBasic stand-in and the
// SimulatedCANopenDevice instances.
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Peak.Can.Basic
{
	internal interface IVirtualCanNode
	{
		void Receive(TPCANMsg message);
	}

	internal static class VirtualCanBus
	{
		private static readonly List<IVirtualCanNode> nodes = new List<IVirtualCanNode>();

		public static void Attach(IVirtualCanNode node)
		{
			lock (nodes)
			{
				nodes.Add(node);
			}
		}

		public static void Detach(IVirtualCanNode node)
		{
			lock (nodes)
			{
				nodes.Remove(node);
			}
		}

		public static void Send(IVirtualCanNode sender, TPCANMsg message)
		{
			IVirtualCanNode[] receivers;
			lock (nodes)
			{
				receivers = nodes.ToArray();
			}
			foreach (IVirtualCanNode node in receivers)
			{
				if (node != sender)
				{
					// Each receiver gets its own copy of the 8 data bytes.
					TPCANMsg copy = message;
					copy.DATA = new byte[8];
					if (message.DATA != null)
					{
						Array.Copy(message.DATA, copy.DATA, Math.Min(8, message.DATA.Length));
					}
					node.Receive(copy);
				}
			}
		}
	}

	/// <summary>
	/// One channel of the PCAN adapter: while open it is on the bus, keeps the received frames that
	/// pass its filter until they are read, and signals the receive event for each of them.
	/// </summary>
	internal sealed class VirtualPcanChannel : IVirtualCanNode
	{
		private struct FilterRange
		{
			public uint From;
			public uint To;
			public bool Extended;
		}

		/// <summary>
		/// The hardware of this machine: one PCAN-USB adapter with device number 1 and one channel.
		/// </summary>
		private static readonly VirtualPcanChannel[] channels = new VirtualPcanChannel[]
		{
			new VirtualPcanChannel(0x51, 1, "PCAN-USB (virtual)\nDriver: RalveLin PCANBasic stand-in on an in-process CAN bus"),
		};

		private readonly object sync = new object();
		private readonly Queue<TPCANMsg> receiveQueue = new Queue<TPCANMsg>();
		private readonly List<FilterRange> filterRanges = new List<FilterRange>();
		private bool filterOpen;
		private EventWaitHandle receiveEvent;
		private bool isOpen;

		private VirtualPcanChannel(byte handle, uint deviceNumber, string versionText)
		{
			Handle = handle;
			DeviceNumber = deviceNumber;
			VersionText = versionText;
		}

		public byte Handle { get; }
		public uint DeviceNumber { get; }
		public string VersionText { get; }

		public bool IsOpen
		{
			get
			{
				lock (sync)
				{
					return isOpen;
				}
			}
		}

		public static VirtualPcanChannel Find(byte handle)
		{
			return Array.Find(channels, c => c.Handle == handle);
		}

		/// <summary>
		/// Opens the channel with its filter open; false when it is open already.
		/// </summary>
		public bool Open()
		{
			lock (sync)
			{
				if (isOpen)
				{
					return false;
				}
				isOpen = true;
				filterOpen = true;
				filterRanges.Clear();
				receiveQueue.Clear();
				receiveEvent = null;
			}
			VirtualCanBus.Attach(this);
			return true;
		}

		public bool Close()
		{
			lock (sync)
			{
				if (!isOpen)
				{
					return false;
				}
				isOpen = false;
				receiveQueue.Clear();
				receiveEvent = null;
			}
			VirtualCanBus.Detach(this);
			return true;
		}

		public bool SetFilter(bool open)
		{
			lock (sync)
			{
				if (!isOpen)
				{
					return false;
				}
				filterOpen = open;
				filterRanges.Clear();
				return true;
			}
		}

		public bool AddFilterRange(uint from, uint to, bool extended)
		{
			lock (sync)
			{
				if (!isOpen)
				{
					return false;
				}
				// An open filter already lets everything through.
				if (!filterOpen)
				{
					filterRanges.Add(new FilterRange { From = from, To = to, Extended = extended });
				}
				return true;
			}
		}

		/// <summary>
		/// Takes the handle of the caller's event; 0 removes it.
		/// </summary>
		public bool SetReceiveEvent(ulong handle)
		{
			lock (sync)
			{
				if (!isOpen)
				{
					return false;
				}
				receiveEvent = null;
				if (handle != 0)
				{
					// An event object of our own pointed at the caller's handle, which it does not
					// own, so Set signals the caller's event.
					receiveEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
					receiveEvent.SafeWaitHandle = new SafeWaitHandle(new IntPtr((long)handle), false);
					if (receiveQueue.Count > 0)
					{
						receiveEvent.Set();
					}
				}
				return true;
			}
		}

		public bool TryRead(out TPCANMsg message)
		{
			lock (sync)
			{
				if (receiveQueue.Count == 0)
				{
					message = new TPCANMsg();
					return false;
				}
				message = receiveQueue.Dequeue();
				return true;
			}
		}

		public bool Write(TPCANMsg message)
		{
			if (!IsOpen)
			{
				return false;
			}
			VirtualCanBus.Send(this, message);
			return true;
		}

		public bool ClearReceiveQueue()
		{
			lock (sync)
			{
				if (!isOpen)
				{
					return false;
				}
				receiveQueue.Clear();
				return true;
			}
		}

		void IVirtualCanNode.Receive(TPCANMsg message)
		{
			lock (sync)
			{
				if (!isOpen || !Passes(message))
				{
					return;
				}
				receiveQueue.Enqueue(message);
				if (receiveEvent != null)
				{
					receiveEvent.Set();
				}
			}
		}

		private bool Passes(TPCANMsg message)
		{
			if (filterOpen)
			{
				return true;
			}
			bool extended = (message.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_EXTENDED) != 0;
			return filterRanges.Exists(r => r.Extended == extended && r.From <= message.ID && message.ID <= r.To);
		}
	}
}
