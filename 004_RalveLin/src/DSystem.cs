namespace RalveLin
{
    using System;

    /// <summary>
    /// A DSystem is created when a file is loaded or created and represents an OpenCOnfigurator system.
    /// </summary>
    public class DSystem : DComponent
    {

        /// <summary>
        /// property AppData, which is a DAppData
        /// </summary>
        public DAppData AppData { get; }

        /// <summary>
        /// property Communication, which is a DCommunication
        /// </summary>
        public DCommunication Communication { get; }

        /// <summary>
        /// property Boards contains DBoards
        /// </summary>
        public DBoards Boards { get; }

        /// <summary>
        /// property Buses, contiains DBuses
        /// </summary>
        public DBuses Buses { get; }

        /// <summary>
        /// property Devices, contains DDevices
        /// </summary>
        public DDevices Devices { get; }

        /// <summary>
        /// property Controls, contains DControls
        /// </summary>
        public DControls Controls { get; }

        /// <summary>
        /// property DriveUnits
        /// </summary>
        public DDriveUnits DriveUnits { get; }

        /// <summary>
        /// property BusesAndBoards
        /// </summary>
        public DBusesAndBoards BusesAndBoards { get; }

        /// <summary>
        /// property DevicesAndBuses
        /// </summary>
        public DDevicesAndBuses DevicesAndBuses { get; }

        /// <summary>
        /// property ControlsAndDevices
        /// </summary>
        public DControlsAndDevices ControlsAndDevices { get; }

        /// <summary>
        /// property DriveUnitsAndDevices
        /// </summary>
        public DDriveUnitsAndDevices DriveUnitsAndDevices { get; }

        /// <summary>
        /// property Panels
        /// </summary>
        public DPanels Panels { get; }

        /// <summary>
        /// property CurrentMajor, Major version of the OpenCOnfigurator system
        /// </summary>
        public string CurrentMajor => AppData.CurrentMajor;

        /// <summary>
        /// property CurrentMinor, Minor version of the OpenCOnfigurator system
        /// </summary>
        public string CurrentMinor => AppData.CurrentMinor;

        /// <summary>
        /// property CurrentBuild, Build number of the OpenCOnfigurator system
        /// </summary>
        public string CurrentBuild => AppData.CurrentBuild;

        /// <summary>
        /// property CurrentRevision, Revision number of the OpenCOnfigurator system
        /// </summary>
        public string CurrentRevision => AppData.CurrentRevision;

        /// <summary>
        /// property LoadedMajor, Major number of the file loaded
        /// </summary>
        public string LoadedMajor => AppData.LoadedMajor;

        /// <summary>
        /// property LoadedMinor, Minor number of the file loaded
        /// </summary>
        public string LoadedMinor => AppData.LoadedMinor;

        /// <summary>
        /// property LoadedBuild, Build number of the file loaded
        /// </summary>
        public string LoadedBuild => AppData.LoadedBuild;

        /// <summary>
        /// property LoadedRevision, , Revision number of the file loaded
        /// </summary>
        public string LoadedRevision => AppData.LoadedRevision;

        /// <summary>
        /// property SupportedMajor, Major number of the lowest supported 
        /// OpenCOnfigurator System which the loaded file can be loaded.
        /// </summary>
        public string SupportedMajor => AppData.SupportedMajor;

        /// <summary>
        /// property SupportedMinor, Minor number of the lowest supported 
        /// OpenCOnfigurator System which the loaded file can be loaded.
        /// </summary>
        public string SupportedMinor => AppData.SupportedMinor;

        /// <summary>
        /// property SupportedBuild, Build number of the lowest supported 
        /// OpenCOnfigurator System which the loaded file can be loaded.
        /// </summary>
        public string SupportedBuild => AppData.SupportedBuild;

        /// <summary>
        /// property SupportedRevision, Revision number of the lowest supported 
        /// OpenCOnfigurator System which the loaded file can be loaded.
        /// </summary>
        public string SupportedRevision => AppData.SupportedRevision;

        /// <summary>
        /// property TypeOfData, type of file.
        /// </summary>
        public string TypeOfData => AppData.TypeOfData;

        /// <summary>
        /// filename of the loaded file.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// handles messages and warnings from DAppData.
        /// </summary>
        public event EventHandler<EventArgs> OnSystemMessage;

        /// <summary>
        /// create an DSystem object.
        /// </summary>
        /// <param name="major"></param>
        /// <param name="minor"></param>
        /// <param name="build"></param>
        /// <param name="revision"></param>
        public DSystem(string major, string minor, string build, string revision)
        {
            // The system root always has the name "System".
            FName = "System";

            // AppData is created first and receives the running program's version numbers, which
            // the Current version properties then read.
            AppData = new DAppData(this)
            {
                CurrentMajor = major,
                CurrentMinor = minor,
                CurrentBuild = build,
                CurrentRevision = revision
            };
            // Name-conflict and board-type messages from AppData are forwarded through
            // OnSystemMessage.
            AppData.OnNameConflict += AppDataOnNameConflict;
            AppData.OnBoardTypeChanged += AppDataOnBoardTypeChanged;
            
            // Each collection is given this system as its owner.
            Communication = new DCommunication(this);
            Boards = new DBoards(this);
            Buses = new DBuses(this);
            Devices = new DDevices(this);
            Controls = new DControls(this);
            DriveUnits = new DDriveUnits(this);
            Panels = new DPanels(this);

            // The link collections are created after the component collections they join.
            BusesAndBoards = new DBusesAndBoards(this);
            DevicesAndBuses = new DDevicesAndBuses(this);
            ControlsAndDevices = new DControlsAndDevices(this);
            DriveUnitsAndDevices = new DDriveUnitsAndDevices(this);
        }

        void AppDataOnBoardTypeChanged(object sender, BoardTypeChangeEventArgs boardTypeChangeEventArgs)
        {
            // OnSystemMessage is the one event for all AppData and object-dictionary messages, so
            // subscribers must check the EventArgs type.
            OnSystemMessage?.Invoke(sender, boardTypeChangeEventArgs);
        }

        void AppDataOnNameConflict(object sender, NameConflictEventArgs nameConflictEventArgs)
        {
            OnSystemMessage?.Invoke(sender, nameConflictEventArgs);
        }

        /// <summary>
        /// Internal entry point so object-dictionary code can raise a system message without
        /// reaching the event directly.
        /// </summary>
        internal void ObjectDictionaryMultipleRows(object sender, ObjectDictionary.MultipleRowsEventArgs multipleRowsEventArgs)
        {
            OnSystemMessage?.Invoke(sender, multipleRowsEventArgs);
        }

        /// <summary>
        /// Stops communication in boards, Hardware ports, busses, devices and controls.
        /// </summary>
        public void Stop(SystemSaveMode systemSaveMode)
        {
            // Only a full save mode stops communication; Snapshot, DriveUnit, Device, ODGroup and
            // any unknown value leave it running.
            switch (systemSaveMode)
            {
                case SystemSaveMode.Full:
                    break;
                case SystemSaveMode.Snapshot:
                    return;
                case SystemSaveMode.DriveUnit:
                    return;
                case SystemSaveMode.Device:
                    return;
                case SystemSaveMode.ODGroup:
                    return;
                default:
                    return;
            }
            
            // Hardware ports are not stopped here directly, only through Boards.Stop.
            Boards.Stop();
            Buses.Stop();
            Devices.Stop();
            Controls.Stop();
        }
        /// <summary>
        /// Clears all DComponents. All DComponent sub-objects are deleted.
        /// </summary>
        public void Clear(SystemSaveMode saveMode)
        {
            // Communication is stopped first so nothing is still running when the collections are
            // emptied.
            Stop(saveMode);

            // As in Stop, only Full clears anything; every partial mode keeps the loaded data and
            // FileName.
            switch (saveMode)
            {
                case SystemSaveMode.Full:
                    break;
                case SystemSaveMode.Snapshot:
                    return;
                case SystemSaveMode.DriveUnit:
                    return;
                case SystemSaveMode.Device:
                    return;
                case SystemSaveMode.ODGroup:
                    return;
                default:
                    return;
            }
            // Boards are cleared first, which stops and removes their hardware ports.
            Boards.Clear();
            // FileName is reset only in Full mode, at the same point the data is dropped.
            FileName = null;

            // Link collections are cleared before the collections they refer to; Devices and
            // Controls are cleared last.
            BusesAndBoards.Clear();

            Buses.Clear();

            Panels.Clear();
            
            DriveUnits.Clear();

            DevicesAndBuses.Clear();

            ControlsAndDevices.Clear();

            DriveUnitsAndDevices.Clear();

            Devices.Clear();

            Controls.Clear();

        }

        /// <summary>
        /// Opens a system, Should be of type .system, this function loads a DSystem from an XML file. The
        /// DSystem object is e.g. visualized in the OpenCOnfigurator project. The project is displayed 
        /// in a tree view.
        /// </summary>
        /// <param name="filename">The filename, xml, without extension.</param>
        public void Open(string filename, SystemSaveMode saveMode, out string errorMessage, DComponent parentComponent)
        {
            // Open clears first, but in any mode except Full nothing is cleared, so the loaded
            // data is added into the current system.
            Clear(saveMode);

            AppData.Open(filename, saveMode, out errorMessage, parentComponent);
            // FileName is set even when AppData.Open reports an error through errorMessage.
            FileName = filename;
        }

        public void LoadOnlyVersions(string filename)
        {
            // Only version data is read; the current system contents and FileName are left
            // untouched.
            AppData.LoadOnlyVersions(filename);
        }
        /// <summary>
        /// Saves the actual system.
        /// </summary>
        /// <param name="filename"></param>
        public void Save(string filename, SystemSaveMode saving, DComponent component = null)
        {
            // When component is null, the saved content depends on the saving mode alone.
            AppData.Save(filename, saving, component);
        }

        public int GetPanelItemNumber()
        {
            // Sums PanelItemCount over all panels, so two panels with 3 and 4 items give 7; no
            // panels give 0.
            int itemNumber = 0;
            for (int i = 0; i < Panels.Count; i++)
            {
                itemNumber += Panels[i].PanelItemCount;
            }

            return itemNumber;
        }
    }
}
