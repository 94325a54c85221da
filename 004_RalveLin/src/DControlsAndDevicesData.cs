/*
 * Stores one control-to-device link by ID only.
 */
namespace RalveLin
{
    public class DControlsAndDevicesData
    {
        public string ControlID;
        public string DeviceID;

        public DControlsAndDevicesData(string ControlID, string DeviceID)
        {
            this.ControlID = ControlID;
            this.DeviceID = DeviceID;
        }
    }
}
