using System;


namespace CSharpForIP
{
    public class ApplicationEnvironment
    {
        public static string GetDocumentFolder()
        {
            return (RalveLin.CTool.GetDocumentFolder());
        }
        public static string GetInstallFolder()
        {
            return (RalveLin.CTool.GetInstallFolder());
        }
        /// <summary>
        /// Returns the shared data folder, which the core names the MOBILE common data folder.
        /// </summary>
        public static string GetProgramDataFolder()
        {
            return RalveLin.CTool.GetMOBILECommonDataFolder();
        }
        public static string GetVersion()
        {
            return RalveLin.CTool.GetVersion();
        }
    }
    public class PanelItemConfigurationException : Exception
    {
        /// <summary>
        /// Leaves ExceptionType at Undefined and the message at the base Exception default.
        /// </summary>
        public PanelItemConfigurationException()
        {

        }
        public PanelItemConfigurationException(PanItConfExType exceptionType, string message): base(message)
        {
            ExceptionType = exceptionType;
        }
        /// <summary>
        /// Read-only and set only by the two-argument constructor, so the parameterless constructor
        /// leaves it at Undefined, the enum's zero value.
        /// </summary>
        public PanItConfExType ExceptionType { get; }
        public enum PanItConfExType
        {
            Undefined = 0,
            Bus = 1,
            Variable = 2,
            Device = 3,
            DriveUnit = 4
       }
    }

    public class DriveUnitWrap
    {
        private RalveLin.DDriveUnit driveUnit;

        /// <summary>
        /// The wrapper keeps this reference as given and never checks it, so a null unit fails only
        /// when Name or GetDriveUnitXML is used.
        /// </summary>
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
