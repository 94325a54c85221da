// Stand-in for the enumerations of the Vector XL driver library .NET wrapper (vxlapi_NET.dll),
// with only the members RalveLin.DHardwarePort names. The values are this stand-in's own.
using System;

namespace vxlapi_NET
{
	public class XLDefine
	{
		public enum XL_Status
		{
			XL_SUCCESS,
			XL_ERR_QUEUE_IS_EMPTY,
			/// <summary>
			/// The stand-in's answer to any call on a port or channel: this machine has none.
			/// </summary>
			XL_ERR_NO_SUCH_CHANNEL,
		}

		/// <summary>
		/// Same values as RalveLin.HW_TYPE, which looks these up by value.
		/// </summary>
		public enum XL_HardwareType
		{
			XL_HWTYPE_NONE = 0,
			XL_HWTYPE_VIRTUAL = 1,
		}

		public enum XL_BusTypes
		{
			XL_BUS_TYPE_CAN,
		}

		public enum XL_InterfaceVersion
		{
			XL_INTERFACE_VERSION_V3,
		}

		public enum XL_AC_Flags
		{
			XL_ACTIVATE_NONE,
		}

		public enum XL_EventTags
		{
			XL_RECEIVE_MSG,
			XL_TRANSMIT_MSG,
		}

		[Flags]
		public enum XL_MessageFlags
		{
			XL_CAN_MSG_FLAG_ERROR_FRAME = 0x01,
			XL_CAN_MSG_FLAG_REMOTE_FRAME = 0x02,
			XL_CAN_MSG_FLAG_OVERRUN = 0x04,
			XL_CAN_MSG_FLAG_NERR = 0x08,
			XL_CAN_MSG_FLAG_TX_COMPLETED = 0x10,
			XL_CAN_MSG_FLAG_TX_REQUEST = 0x20,
		}

		public enum XL_AcceptanceFilter
		{
			XL_CAN_STD,
			XL_CAN_EXT,
		}
	}
}
