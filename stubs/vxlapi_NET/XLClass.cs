// Stand-in for the data classes of the Vector XL driver library .NET wrapper (vxlapi_NET.dll),
// with only the members RalveLin.DHardwarePort uses.
namespace vxlapi_NET
{
	public class XLClass
	{
		public class xl_bus_params
		{
			public uint bitrate;
		}

		public class xl_channel_config
		{
			public XLDefine.XL_HardwareType hwType;
			public uint hwIndex;
			public uint hwChannel;
			public uint serialNumber;
			public xl_bus_params busParams = new xl_bus_params();
		}

		public class xl_driver_config
		{
			public uint channelCount;
			public xl_channel_config[] channel = new xl_channel_config[0];
		}

		public class xl_chip_params
		{
			public uint bitrate;
			public byte sjw;
			public byte tseg1;
			public byte tseg2;
			public byte sam;
		}

		public class xl_can_msg
		{
			public uint id;
			public XLDefine.XL_MessageFlags flags;
			public ushort dlc;
			public byte[] data = new byte[8];
		}

		public class xl_tag_data
		{
			public xl_can_msg can_Msg = new xl_can_msg();
		}

		public class xl_event
		{
			public XLDefine.XL_EventTags tag;
			public xl_tag_data tagData = new xl_tag_data();
		}

		public class xl_event_collection
		{
			public xl_event[] xlEvent;

			public xl_event_collection(uint count)
			{
				xlEvent = new xl_event[count];
				for (int i = 0; i < xlEvent.Length; i++)
				{
					xlEvent[i] = new xl_event();
				}
			}
		}
	}
}
