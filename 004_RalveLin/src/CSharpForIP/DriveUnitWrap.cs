/*
 * Wraps one DDriveUnit for script code and exposes only its name and its XML text, both read again
 * from the wrapped unit on every call.
 */
namespace CSharpForIP
{
    public class DriveUnitWrap
    {
        private RalveLin.DDriveUnit driveUnit;

        public DriveUnitWrap(RalveLin.DDriveUnit driveUnit)
        {
            this.driveUnit = driveUnit;
        }
        public string GetDriveUnitXML()
        {
            return driveUnit.GetDriveUnitXml();
        }
        public string Name
        { get
            {
                return driveUnit.Name;
            }
        }
    }
}
