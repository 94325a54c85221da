using vxlapi_NET;

namespace RalveLin
{
    public partial class DHardwarePort
    {
        /// <summary>
        /// Looks in the driver configuration for this port's channel: the channel of the device
        /// whose serial number is the board's HardwareID, counted 1..n among that device's channels
        /// as VectorPortInit numbers them, and equal to PortNo. Returns false when there is none.
        /// </summary>
        private bool FindVectorPort(XLClass.xl_driver_config driverConfig, ref XLDefine.XL_HardwareType hwType, ref uint hwIndex, ref uint hwChannel)
        {
            int portNumber = 0;
            for (int i = 0; i < driverConfig.channelCount; i++)
            {
                if (driverConfig.channel[i].serialNumber.ToString() == board.HardwareID)
                {
                    ++portNumber;
                    if (portNumber.ToString() == PortNo)
                    {
                        hwType = driverConfig.channel[i].hwType;
                        hwIndex = driverConfig.channel[i].hwIndex;
                        hwChannel = driverConfig.channel[i].hwChannel;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
