// Stand-in for the Vector XL driver (vxlapi.dll behind the .NET wrapper vxlapi_NET.dll), with only
// the members RalveLin.DHardwarePort calls. This machine has no Vector hardware: the driver
// configuration lists no channel, every channel mask is 0, no port can be opened, and every call
// on a port answers XL_ERR_NO_SUCH_CHANNEL. So opening a Vector port takes DHardwarePort's
// "Vector adapter is unplugged." path.
using System.Collections.Generic;

namespace vxlapi_NET
{
	public class XLDriver
	{
		/// <summary>
		/// The channels of this machine (none).
		/// </summary>
		private readonly List<XLClass.xl_channel_config> channels = new List<XLClass.xl_channel_config>();

		/// <summary>
		/// Open ports by handle, each with the channel mask it was opened for.
		/// </summary>
		private readonly Dictionary<int, ulong> openPorts = new Dictionary<int, ulong>();
		private int nextPortHandle;

		public XLDefine.XL_Status XL_GetDriverConfig(ref XLClass.xl_driver_config driverConfig)
		{
			driverConfig.channelCount = (uint)channels.Count;
			driverConfig.channel = channels.ToArray();
			return XLDefine.XL_Status.XL_SUCCESS;
		}

		/// <summary>
		/// The mask bit of the configured channel with this type, index and channel; 0 when there
		/// is none.
		/// </summary>
		public ulong XL_GetChannelMask(XLDefine.XL_HardwareType hwType, int hwIndex, int hwChannel)
		{
			int i = channels.FindIndex(c => c.hwType == hwType && c.hwIndex == hwIndex && c.hwChannel == hwChannel);
			return i < 0 ? 0 : 1UL << i;
		}

		/// <summary>
		/// Opens a port for the channels of accessMask, all of which must exist.
		/// </summary>
		public XLDefine.XL_Status XL_OpenPort(ref int portHandle, string appName, ulong accessMask, ref ulong permissionMask, uint rxQueueSize, XLDefine.XL_InterfaceVersion xlInterfaceVersion, XLDefine.XL_BusTypes busType)
		{
			ulong allChannels = channels.Count >= 64 ? ulong.MaxValue : (1UL << channels.Count) - 1;
			if (accessMask == 0 || (accessMask & ~allChannels) != 0)
			{
				return XLDefine.XL_Status.XL_ERR_NO_SUCH_CHANNEL;
			}
			portHandle = nextPortHandle++;
			openPorts.Add(portHandle, accessMask);
			permissionMask = accessMask;
			return XLDefine.XL_Status.XL_SUCCESS;
		}

		public XLDefine.XL_Status XL_CanRequestChipState(int portHandle, ulong accessMask)
		{
			return PortStatus(portHandle, accessMask);
		}

		public XLDefine.XL_Status XL_ActivateChannel(int portHandle, ulong accessMask, XLDefine.XL_BusTypes busType, XLDefine.XL_AC_Flags flags)
		{
			return PortStatus(portHandle, accessMask);
		}

		public XLDefine.XL_Status XL_SetNotification(int portHandle, ref int eventHandle, int queueLevel)
		{
			return PortStatus(portHandle, 0);
		}

		public XLDefine.XL_Status XL_CanSetChannelParams(int portHandle, ulong accessMask, XLClass.xl_chip_params chipParams)
		{
			return PortStatus(portHandle, accessMask);
		}

		public XLDefine.XL_Status XL_CanSetChannelAcceptance(int portHandle, ulong accessMask, uint code, uint mask, XLDefine.XL_AcceptanceFilter idRange)
		{
			return PortStatus(portHandle, accessMask);
		}

		public XLDefine.XL_Status XL_Receive(int portHandle, ref XLClass.xl_event xlEvent)
		{
			XLDefine.XL_Status status = PortStatus(portHandle, 0);
			// No channel, so nothing is ever received.
			return status == XLDefine.XL_Status.XL_SUCCESS ? XLDefine.XL_Status.XL_ERR_QUEUE_IS_EMPTY : status;
		}

		public XLDefine.XL_Status XL_CanTransmit(int portHandle, ulong accessMask, XLClass.xl_event_collection xlEventCollection)
		{
			return PortStatus(portHandle, accessMask);
		}

		public XLDefine.XL_Status XL_CanFlushTransmitQueue(int portHandle, ulong accessMask)
		{
			return PortStatus(portHandle, accessMask);
		}

		public XLDefine.XL_Status XL_ClosePort(int portHandle)
		{
			return openPorts.Remove(portHandle) ? XLDefine.XL_Status.XL_SUCCESS : XLDefine.XL_Status.XL_ERR_NO_SUCH_CHANNEL;
		}

		public XLDefine.XL_Status XL_CloseDriver()
		{
			openPorts.Clear();
			return XLDefine.XL_Status.XL_SUCCESS;
		}

		/// <summary>
		/// Success for an open port and channels it was opened for (0 = all of them).
		/// </summary>
		private XLDefine.XL_Status PortStatus(int portHandle, ulong accessMask)
		{
			ulong portMask;
			if (!openPorts.TryGetValue(portHandle, out portMask) || (accessMask & ~portMask) != 0)
			{
				return XLDefine.XL_Status.XL_ERR_NO_SUCH_CHANNEL;
			}
			return XLDefine.XL_Status.XL_SUCCESS;
		}
	}
}
