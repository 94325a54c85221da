/*
 * Pairs one drive unit ID with one device ID in two public string fields, filled by the
 * constructor and writable afterwards.
 */
namespace RalveLin
{
        public class DDriveUnitsAndDevicesData
        {
                public string DriveUnitID;
                public string DeviceID;

                public DDriveUnitsAndDevicesData(string DriveUnitID, string DeviceID)
                {
                        this.DriveUnitID = DriveUnitID;
                        this.DeviceID = DeviceID;
                }
        }
}
