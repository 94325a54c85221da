/*
 * Stores one device-to-bus link by ID only.
 */
namespace RalveLin
{
    public class DDevicesAndBusesData
    {
        public string DeviceID;
        public string BusID;
        
        public DDevicesAndBusesData(string DeviceID, string BusID)
        {
            this.DeviceID = DeviceID;
            this.BusID = BusID;
        }
    }
}
