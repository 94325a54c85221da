// Stand-in for the PCAN-Basic driver (PCANBasic.dll with its .NET declarations), written from the
// calls in RalveLin.DHardwarePort only. It has one PCAN-USB channel, handle 0x51, on the in-process
// VirtualCanBus (see VirtualCanBus.cs); every other handle names no hardware. The channel types
// TPCANMsg, TPCANBaudrate, TPCANMode and TPCANMessageType stay in 004_RalveLin/src/Peak/Can/Basic.
using System;
using System.Text;

namespace Peak.Can.Basic
{
	/// <summary>
	/// Result of a driver call. The values are this stand-in's own.
	/// </summary>
	[Flags]
	public enum TPCANStatus : uint
	{
		PCAN_ERROR_OK = 0x00,
		/// <summary>
		/// Read found no frame waiting.
		/// </summary>
		PCAN_ERROR_QRCVEMPTY = 0x01,
		/// <summary>
		/// The handle names no hardware.
		/// </summary>
		PCAN_ERROR_ILLHW = 0x02,
		/// <summary>
		/// No driver is installed (never returned here: the stand-in is the driver).
		/// </summary>
		PCAN_ERROR_NODRIVER = 0x04,
		/// <summary>
		/// Initialize on a channel that is already open, or any other call that needs an open
		/// channel on one that is not.
		/// </summary>
		PCAN_ERROR_INITIALIZE = 0x08,
	}

	public enum TPCANParameter
	{
		PCAN_DEVICE_NUMBER,
		PCAN_RECEIVE_EVENT,
		PCAN_MESSAGE_FILTER,
		PCAN_CHANNEL_VERSION,
		PCAN_CHANNEL_CONDITION,
	}

	public static class PCANBasic
	{
		/// <summary>
		/// PCAN_CHANNEL_CONDITION values: no hardware, free, opened by this process.
		/// </summary>
		private const uint CHANNEL_UNAVAILABLE = 0;
		private const uint CHANNEL_AVAILABLE = 1;
		private const uint CHANNEL_OCCUPIED = 2;

		/// <summary>
		/// PCAN_MESSAGE_FILTER value that lets all frames through; 0 closes the filter.
		/// </summary>
		private const uint FILTER_OPEN = 1;

		public static TPCANStatus Initialize(byte channel, TPCANBaudrate baudrate)
		{
			SimulatedCANopenDevice.StartFromEnvironment();
			// The virtual bus has no bit timing, so every baud rate works alike.
			return OnChannel(channel, c => c.Open());
		}

		public static TPCANStatus Uninitialize(byte channel)
		{
			return OnChannel(channel, c => c.Close());
		}

		/// <summary>
		/// Reads PCAN_CHANNEL_CONDITION (works on any handle) or PCAN_DEVICE_NUMBER.
		/// </summary>
		public static TPCANStatus GetValue(byte channel, TPCANParameter parameter, out uint buffer, uint bufferLength)
		{
			buffer = 0;
			VirtualPcanChannel c = VirtualPcanChannel.Find(channel);
			switch (parameter)
			{
				case TPCANParameter.PCAN_CHANNEL_CONDITION:
					buffer = c == null ? CHANNEL_UNAVAILABLE : (c.IsOpen ? CHANNEL_OCCUPIED : CHANNEL_AVAILABLE);
					return TPCANStatus.PCAN_ERROR_OK;
				case TPCANParameter.PCAN_DEVICE_NUMBER:
					if (c == null)
					{
						return TPCANStatus.PCAN_ERROR_ILLHW;
					}
					buffer = c.DeviceNumber;
					return TPCANStatus.PCAN_ERROR_OK;
				default:
					throw new ArgumentException(string.Format("{0} cannot be read as a number.", parameter));
			}
		}

		/// <summary>
		/// Reads PCAN_CHANNEL_VERSION: the adapter name on the first line, then the driver.
		/// </summary>
		public static TPCANStatus GetValue(byte channel, TPCANParameter parameter, StringBuilder buffer, uint bufferLength)
		{
			if (parameter != TPCANParameter.PCAN_CHANNEL_VERSION)
			{
				throw new ArgumentException(string.Format("{0} cannot be read as text.", parameter));
			}
			VirtualPcanChannel c = VirtualPcanChannel.Find(channel);
			if (c == null)
			{
				return TPCANStatus.PCAN_ERROR_ILLHW;
			}
			string text = c.VersionText;
			buffer.Clear();
			buffer.Append(text.Length < bufferLength ? text : text.Substring(0, (int)bufferLength - 1));
			return TPCANStatus.PCAN_ERROR_OK;
		}

		/// <summary>
		/// Sets PCAN_MESSAGE_FILTER: 0 closes it (no frame passes), FILTER_OPEN lets all through.
		/// </summary>
		public static TPCANStatus SetValue(byte channel, TPCANParameter parameter, ref uint buffer, uint bufferLength)
		{
			if (parameter != TPCANParameter.PCAN_MESSAGE_FILTER)
			{
				throw new ArgumentException(string.Format("{0} cannot be set from a 32-bit value.", parameter));
			}
			bool open = buffer == FILTER_OPEN;
			return OnChannel(channel, c => c.SetFilter(open));
		}

		/// <summary>
		/// Sets PCAN_RECEIVE_EVENT: the handle of an event the driver signals whenever a frame
		/// waits to be read; 0 removes it.
		/// </summary>
		public static TPCANStatus SetValue(byte channel, TPCANParameter parameter, ref ulong buffer, uint bufferLength)
		{
			if (parameter != TPCANParameter.PCAN_RECEIVE_EVENT)
			{
				throw new ArgumentException(string.Format("{0} cannot be set from a 64-bit value.", parameter));
			}
			ulong handle = buffer;
			return OnChannel(channel, c => c.SetReceiveEvent(handle));
		}

		/// <summary>
		/// Lets the identifiers from..to (inclusive) of one frame kind through, in addition to what
		/// already passes.
		/// </summary>
		public static TPCANStatus FilterMessages(byte channel, uint fromID, uint toID, TPCANMode mode)
		{
			return OnChannel(channel, c => c.AddFilterRange(fromID, toID, mode == TPCANMode.PCAN_MODE_EXTENDED));
		}

		public static TPCANStatus Read(byte channel, out TPCANMsg message)
		{
			message = new TPCANMsg();
			VirtualPcanChannel c = VirtualPcanChannel.Find(channel);
			if (c == null)
			{
				return TPCANStatus.PCAN_ERROR_ILLHW;
			}
			if (!c.IsOpen)
			{
				return TPCANStatus.PCAN_ERROR_INITIALIZE;
			}
			return c.TryRead(out message) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_QRCVEMPTY;
		}

		/// <summary>
		/// Puts the frame on the virtual bus, where every other participant receives it.
		/// </summary>
		public static TPCANStatus Write(byte channel, ref TPCANMsg message)
		{
			TPCANMsg frame = message;
			return OnChannel(channel, c => c.Write(frame));
		}

		/// <summary>
		/// Drops the frames waiting to be read.
		/// </summary>
		public static TPCANStatus Reset(byte channel)
		{
			return OnChannel(channel, c => c.ClearReceiveQueue());
		}

		/// <summary>
		/// Runs a call on the channel of a handle: PCAN_ERROR_ILLHW when the handle names no
		/// hardware, PCAN_ERROR_INITIALIZE when the call finds the channel in the wrong state.
		/// </summary>
		private static TPCANStatus OnChannel(byte channel, Func<VirtualPcanChannel, bool> call)
		{
			VirtualPcanChannel c = VirtualPcanChannel.Find(channel);
			if (c == null)
			{
				return TPCANStatus.PCAN_ERROR_ILLHW;
			}
			return call(c) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_INITIALIZE;
		}
	}
}
