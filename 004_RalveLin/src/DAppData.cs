/*
 * Saves and loads a whole system model as an XML-serialized DataSet: drive units, devices, buses,
 * boards and their ports, panels, controls, and the link tables between them. Save, Snapshot and
 * SnapshotCheck call InternalSave, which gets empty tables from CreateTables and fills them
 * through the InternalSavePopulate methods, choosing rows by SystemSaveMode. Open reads a file
 * with its schema, reads the version rows, and adds columns that older layouts lack. For partial
 * imports it replaces IDs with new GUIDs and settles name conflicts through events. It then
 * rebuilds objects in the owning DSystem in a fixed order, so each link row finds objects that
 * already exist. The last DataSet read or built is kept in one field that loading and saving
 * share.
 */
namespace RalveLin
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using Microsoft.Scripting;

    /// <summary>
    /// Makes it possible to load and save an complete SDT-system.  
    /// </summary>
    public class DAppData
    {
        // DataSet that is to be loaded
        private DataSet dtsLoadedAppData;

        /// <summary>
        /// Occurs when saved component collides with loaded component.
        /// </summary>
        public event EventHandler<NameConflictEventArgs> OnNameConflict;

        /// <summary>
        /// Occurs when loaded Board's type has changed it's port min and max settings.
        /// </summary>
        public event EventHandler<BoardTypeChangeEventArgs> OnBoardTypeChanged;

        // System this instance belongs to.
        private DSystem FSystem;

        // Xml document of the snapshot. (Last Snapshot)
        private string SnapshotString;

        /// <summary>
        /// Major version this application uses.
        /// </summary>
        public string CurrentMajor;

        /// <summary>
        /// Minor version this application uses.
        /// </summary>
        public string CurrentMinor;

        /// <summary>
        /// Build version this application uses.
        /// </summary>
        public string CurrentBuild;

        /// <summary>
        /// Revision version this application uses.
        /// </summary>
        public string CurrentRevision;

        /// <summary>
        /// Major version of most recently loaded file.
        /// </summary>
        public string LoadedMajor;

        /// <summary>
        /// Minor version of most recently loaded file.
        /// </summary>
        public string LoadedMinor;

        /// <summary>
        /// Build version of most recently loaded file.
        /// </summary>
        public string LoadedBuild;

        /// <summary>
        /// Revision version of most recently loaded file.
        /// </summary>
        public string LoadedRevision;

        /// <summary>
        /// Type of most recently loaded file.
        /// </summary>
        public string TypeOfData;

        /// <summary>
        /// Keys of the Name/Value rows in the configuration table. CreateTables writes rows under
        /// these keys, and LoadOnlyVersions and Open read them back through Get.
        /// </summary>
        private const string strMajor = "Major";
        private const string strMinor = "Minor";
        private const string strBuild = "Build";
        private const string strRevision = "Revision";
        private const string strTypeOfData = "Type";

        /// <summary>
        /// Major version this application supports. 
        /// Newer versions are not backwards compatible.
        /// Older versions are assumed to be backarwards compatible.
        /// </summary>
        public string SupportedMajor;

        /// <summary>
        /// Minor version this application supports. 
        /// Newer versions are not backwards compatible.
        /// Older versions are assumed to be backarwards compatible.
        /// </summary>
        public string SupportedMinor;

        /// <summary>
        /// Build version the application supports. 
        /// Newer versions are not backwards compatible.
        /// Older versions are assumed to be backarwards compatible.
        /// </summary>
        public string SupportedBuild;

        /// <summary>
        /// Revision version the application supports. 
        /// Newer versions are not backwards compatible.
        /// Older versions are assumed to be backarwards compatible.
        /// </summary>
        public string SupportedRevision;

        /// <summary>
        /// Keys for the supported-version rows. They are written on save and read into the
        /// Supported* fields on load, under the same Name/Value scheme as the other version keys.
        /// </summary>
        private const string strSupportedVersionMajor = "SupportedVersionMajor";
        private const string strSupportedVersionMinor = "SupportedVersionMinor";
        private const string strSupportedVersionBuild = "SupportedVersionBuild";
        private const string strSupportedVersionRevision = "SupportedVersionRevision";
        private const string strName = "Name";
        private const string strValue = "Value";

        /// <summary>
        /// Name of the application that uses this library.
        /// </summary>
        public static string ApplicationName = "MOBILE Engineer";

        /// <summary>
        /// Table name for SDTEConfiguration type
        /// </summary>
        public static readonly string strSDTEConfiguration = "SDTEConfiguration";

        /// <summary>
        /// Table name for DriveUnit type
        /// </summary>
        public static readonly string strDriveUnit = "DriveUnit";

        /// <summary>
        /// Table name for Device type
        /// </summary>
        public static readonly string strDevice = "Device";

        /// <summary>
        /// Table name for ODGroup type
        /// </summary>
        public static readonly string strODGroup = "ODGroup";

        /// <summary>
        /// Table name for Trace type
        /// </summary>
        public static readonly string strTrace = "Trace";

        /// <summary>
        /// Table names inside the persisted DataSet; together with the column names they form the
        /// file layout. Renaming one makes Tables[name] return null for files written before the
        /// change.
        /// </summary>
        private const string DatasetName = "SDTAppData";
        private const string DriveUnitsTablename = "DriveUnits";
        private const string ControlsTablename = "Controls";
        private const string DevicesTablename = "Devices";
        private const string BusesTablename = "Buses";
        private const string BoardsTablename = "Boards";
        /// <summary>
        /// Columns of the hardware-port table. CreateTables uses them to build the table, and Open
        /// uses them to add any of these columns that a loaded file lacks.
        /// </summary>
        private string[] HardwarePortsFieldNames = new string[] { "BoardID", "PortNo", "BaudRate" };
        private const string HardwarePortsTablename = "HardwarePorts";
        private const string DriveUnitsAndDevicesTablename = "DriveUnitsAndDevices";
        private const string ControlsAndDevicesTablename = "ControlsAndDevices";
        private const string DevicesAndBusesTablename = "DevicesAndBuses";
        private const string BusesAndBoardsTablename = "BusesAndBoards";
        private const string ObjectDictionaryTablename = "ObjectDictionary";
        private const string ObjectDictionaryGroupTablename = "ObjectDictionaryGroup";
        private const string SpecialMemoryAccessObjectsTablename = "SpecialMemoryAccessObjects";
        private const string SpecialMemoryAccessObjectsGroupTablename = "SpecialMemoryAccessObjectsGroup";
        private const string TraceChannelsTablename = "TraceChannels";
        private const string TraceChannelGroupsTablename = "TraceChannelGroups";
        private const string TraceSamplesTablename = "TraceSamples";
        private const string TraceOfflineCfgTablename = "TraceOfflineCfg";
        private const string TraceOnlineCfgTablename = "TraceOnlineCfg";
        private const string TraceModesTablename = "TraceModes";
        private const string PanelsTablename = "Panels";
        private const string SDTEConfigTablename = "SDTEConfig";

        /// <summary>
        /// Constuctor.
        /// </summary>
        /// <param name="System">Parent node.</param>
        public DAppData(DSystem System)
        {
            // Every object Open creates is added to this system, and every save reads its data
            // from it.
            this.FSystem = System;
        }

        /// <summary>
        /// Builds the empty DataSet for one save and fills only the configuration table: four
        /// version rows, four supported-version rows and a Type row chosen by the mode. Every other
        /// table gets its columns and primary key here and is filled later by the
        /// InternalSavePopulate methods. Because primary keys are set, a duplicate key written by a
        /// populate step raises a constraint exception while inserting.
        /// </summary>
        private DataSet CreateTables(SystemSaveMode saveMode)
        {
            DataTable table;

            // The DataSet name becomes the root element when WriteXml serializes the tables.
            DataSet result = new DataSet(DatasetName);

            // Version-table
            table = DAppData.MakeMOBILEEngineerDataTable();
            // The version rows come from the Current* fields, so the host has to set them before
            // calling Save or Snapshot.
            this.Set(table, strMajor, this.CurrentMajor);
            this.Set(table, strMinor, this.CurrentMinor);
            this.Set(table, strBuild, this.CurrentBuild);
            this.Set(table, strRevision, this.CurrentRevision);

            // Supported version-table
            this.Set(table, strSupportedVersionMajor, this.CurrentMajor);
            this.Set(table, strSupportedVersionMinor, this.CurrentMinor);
            this.Set(table, strSupportedVersionBuild, this.CurrentBuild);
            this.Set(table, strSupportedVersionRevision, this.CurrentRevision);

            // Maps the save mode to the Type row that LoadOnlyVersions later exposes as
            // TypeOfData. Full and Snapshot share one type, as do Trace and TraceCopy. A mode
            // outside these cases writes no Type row, and Get then returns an empty string for it
            // on load.
            switch (saveMode)
            {
                case SystemSaveMode.Full:
                case SystemSaveMode.Snapshot:
                    this.Set(table, strTypeOfData, strSDTEConfiguration);
                    break;
                case SystemSaveMode.DriveUnit:
                    this.Set(table, strTypeOfData, strDriveUnit);
                    break;
                case SystemSaveMode.Device:
                    this.Set(table, strTypeOfData, strDevice);
                    break;
                case SystemSaveMode.ODGroup:
                    this.Set(table, strTypeOfData, strODGroup);
                    break;
                case SystemSaveMode.TraceCopy:
                case SystemSaveMode.Trace:
                    this.Set(table, strTypeOfData, strTrace);
                    break;
            }

            result.Tables.Add(table);

            // Boards table
            table = new DataTable(BoardsTablename);
            // A board row stores the port count as text in PortNumber. The detail of each port is
            // kept in the HardwarePorts table, joined on BoardID.
            table.Columns.Add("BoardID", typeof(string));
            table.Columns.Add("BoardName", typeof(string));
            table.Columns.Add("BoardType", typeof(string));
            table.Columns.Add("HardwareID", typeof(string));
            table.Columns.Add("PortNumber", typeof(string));
            table.Columns.Add("BoardXml", typeof(string));

            // BoardID alone is the key, so two boards with the same ID in one save make the second
            // insert throw.
            DataColumn[] PK = new DataColumn[1];
            PK[0] = table.Columns["BoardID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // HardwarePorts table
            table = this.CreateNewTable(HardwarePortsTablename, HardwarePortsFieldNames);

            // Ports are keyed by board and port number together. A board may list many ports, but
            // the same port number only once per board.
            DataColumn[] PK2 = new DataColumn[2];
            PK2[0] = table.Columns["BoardID"];
            PK2[1] = table.Columns["PortNo"];
            table.PrimaryKey = PK2;

            result.Tables.Add(table);

            // BusesAndBoards table
            table = new DataTable(BusesAndBoardsTablename);
            // One row per bus attachment, naming the board and the port the bus uses. Open reads
            // these rows per board, sorted by PortNo, when it rebuilds the bus-to-port links.
            table.Columns.Add("BusID", typeof(string));
            table.Columns.Add("BoardID", typeof(string));
            table.Columns.Add("PortNo", typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["DeviceID"];
            PK[1] = table.Columns["BusID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Panels table
            table = new DataTable(PanelsTablename);
            // Panels are written only in Full and Snapshot modes, and Open reads them back only in
            // Full mode.
            table.Columns.Add("PanelID", typeof(string));
            table.Columns.Add("PanelName", typeof(string));
            table.Columns.Add("PanelXml", typeof(string));

            PK = new DataColumn[1];
            PK[0] = table.Columns["PanelID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Buses table
            table = new DataTable(BusesTablename);
            // ProtocolType holds the name from DBus.ProtocolTypeName, and Open turns it back with
            // DBus.ProtocolTypeValue.
            table.Columns.Add("BusID", typeof(string));
            table.Columns.Add("BusName", typeof(string));
            table.Columns.Add("ProtocolType", typeof(string));
            table.Columns.Add("BusXml", typeof(string));

            PK = new DataColumn[1];
            PK[0] = table.Columns["BusID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // DevicesAndBuses
            table = new DataTable(DevicesAndBusesTablename);
            // Composite key over device and bus, so a device may appear with several buses but
            // each pair only once.
            table.Columns.Add("DeviceID", typeof(string));
            table.Columns.Add("BusID", typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["DeviceID"];
            PK[1] = table.Columns["BusID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // DriveUnits table
            table = new DataTable(DriveUnitsTablename);
            // DriveUnitData holds the text returned by the drive unit's GetData and is handed back
            // to SetData on load.
            table.Columns.Add("DriveUnitID", typeof(string));
            table.Columns.Add("DriveUnitName", typeof(string));
            table.Columns.Add("DriveUnitData", typeof(string));

            PK = new DataColumn[1];
            PK[0] = table.Columns["DriveUnitID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // DriveUnitsAndDevices table
            table = new DataTable(DriveUnitsAndDevicesTablename);
            // Each pair of drive unit and device appears at most once. Open adds these pairs only
            // after the drive units and devices exist.
            table.Columns.Add("DriveUnitID", typeof(string));
            table.Columns.Add("DeviceID", typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["DriveUnitID"];
            PK[1] = table.Columns["DeviceID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Controls table
            table = new DataTable(ControlsTablename);
            // ControlType holds the name from DControl.ControlTypeName. Open accepts only the
            // Trace type back from it.
            table.Columns.Add("ControlID", typeof(string));
            table.Columns.Add("ControlName", typeof(string));
            table.Columns.Add("ControlType", typeof(string));
            table.Columns.Add("ControlXml", typeof(string));

            PK = new DataColumn[1];
            PK[0] = table.Columns["ControlID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Devices table
            table = new DataTable(DevicesTablename);
            // NodeID, TimerOD and TimerSMA are Int32 columns; every other column in the DataSet is
            // a string. DeviceXmlPath and DeviceXmlModified are optional on load for files that
            // lack them.
            table.Columns.Add("DeviceID", typeof(string));
            table.Columns.Add("DeviceName", typeof(string));
            table.Columns.Add("DeviceDataXml", typeof(string));
            table.Columns.Add("NodeID", System.Type.GetType("System.Int32"));
            table.Columns.Add("TimerOD", System.Type.GetType("System.Int32"));
            table.Columns.Add("TimerSMA", System.Type.GetType("System.Int32"));
            table.Columns.Add("DeviceXmlPath", typeof(string));
            table.Columns.Add("DeviceXmlModified", typeof(string));

            PK = new DataColumn[1];
            PK[0] = table.Columns["DeviceID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // ControlsAndDevices table
            table = new DataTable(ControlsAndDevicesTablename);
            // Links a control to its device. In Trace imports Open rewrites the DeviceID here so
            // that the imported trace points at the chosen device.
            table.Columns.Add("ControlID", typeof(string));
            table.Columns.Add("DeviceID", typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["ControlID"];
            PK[1] = table.Columns["DeviceID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Special memory access objects table
            table = new DataTable(SpecialMemoryAccessObjectsTablename);
            // The columns come from the static SpecialMemoryAccessObjects.Fields list, so editing
            // that list changes the file layout. The key below looks up DeviceID and RowID by name
            // in the columns it created.
            for (int i = 0; i < SpecialMemoryAccessObjects.Fields.Length; ++i)
            {
                table.Columns.Add(SpecialMemoryAccessObjects.Fields[i], typeof(string));
            }

            PK = new DataColumn[2];
            PK[0] = table.Columns["DeviceID"];
            PK[1] = table.Columns["RowID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Special memory access objects group table
            table = new DataTable(SpecialMemoryAccessObjectsGroupTablename);
            for (int i = 0; i < SpecialMemoryAccessObjects.GroupFields.Length; ++i)
            {
                table.Columns.Add(SpecialMemoryAccessObjects.GroupFields[i], typeof(string));
            }
            // Group rows are keyed by group name, device and row, so one row may belong to several
            // groups.
            PK = new DataColumn[3];
            PK[0] = table.Columns["GroupName"];
            PK[1] = table.Columns["DeviceID"];
            PK[2] = table.Columns["RowID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Tracing - channels table
            table = new DataTable(TraceChannelsTablename);
            // Channel columns come from DTrace.ChannelFields, and Open adds any of these that an
            // older file lacks. Rows are keyed by their control and ChID.
            for (int i = 0; i < DTrace.ChannelFields.Length; ++i)
            {
                table.Columns.Add(DTrace.ChannelFields[i], typeof(string));
            }
            PK = new DataColumn[2];
            PK[0] = table.Columns["ControlID"];
            PK[1] = table.Columns["ChID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Tracing - channel groups table
            table = new DataTable(TraceChannelGroupsTablename);
            for (int i = 0; i < DTrace.TCGroupFields.Length; ++i)
            {
                table.Columns.Add(DTrace.TCGroupFields[i], typeof(string));
            }
            // Channel-group rows are keyed by ItemID alone. During partial imports Open rewrites
            // ItemID when it regenerates channel IDs.
            PK = new DataColumn[1];
            PK[0] = table.Columns["ItemID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Tracing - samples table
            table = new DataTable(TraceSamplesTablename);
            for (int i = 0; i < DTrace.SampleFields.Length; ++i)
            {
                table.Columns.Add(DTrace.SampleFields[i], typeof(string));
            }
            PK = new DataColumn[2];
            PK[0] = table.Columns["ControlID"];
            PK[1] = table.Columns["SampleID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Tracing - offline configuration section
            table = new DataTable(TraceOfflineCfgTablename);
            // The offline configuration, online configuration and mode tables all use ControlID
            // plus Name/Value pairs. They are keyed so that each setting name appears once per
            // control.
            table.Columns.Add("ControlID", typeof(string));
            table.Columns.Add(strName, typeof(string));
            table.Columns.Add(strValue, typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["ControlID"];
            PK[1] = table.Columns[strName];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Tracing - online configuration section
            table = new DataTable(TraceOnlineCfgTablename);
            table.Columns.Add("ControlID", typeof(string));
            table.Columns.Add(strName, typeof(string));
            table.Columns.Add(strValue, typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["ControlID"];
            PK[1] = table.Columns[strName];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Tracing - modes
            table = new DataTable(TraceModesTablename);
            table.Columns.Add("ControlID", typeof(string));
            table.Columns.Add(strName, typeof(string));
            table.Columns.Add(strValue, typeof(string));

            PK = new DataColumn[2];
            PK[0] = table.Columns["ControlID"];
            PK[1] = table.Columns[strName];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Object dictionary
            table = new DataTable(ObjectDictionaryTablename);
            // DeviceID and RowID are added ahead of the ObjectDictionary field list, because a
            // device's own OD table has no DeviceID. InternalSavePopulateObjectDictionaryEntries
            // sets it for each row.
            table.Columns.Add("DeviceID", typeof(string));
            table.Columns.Add("RowID", typeof(string));
            for (int i = 0; i < ObjectDictionary.Fields.Length; ++i)
            {
                table.Columns.Add(ObjectDictionary.Fields[i], typeof(string));
            }

            PK = new DataColumn[2];
            PK[0] = table.Columns["DeviceID"];
            PK[1] = table.Columns["RowID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            // Object dictionaryGroup
            table = new DataTable(ObjectDictionaryGroupTablename);

            // Columns come from ObjectDictionary.GroupFields. The three-part key below looks up
            // GroupName, DeviceID and RowID among them.
            for (int i = 0; i < ObjectDictionary.GroupFields.Length; ++i)
            {
                table.Columns.Add(ObjectDictionary.GroupFields[i], typeof(string));
            }

            PK = new DataColumn[3];
            PK[0] = table.Columns["GroupName"];
            PK[1] = table.Columns["DeviceID"];
            PK[2] = table.Columns["RowID"];
            table.PrimaryKey = PK;

            result.Tables.Add(table);

            return result;
        }

        /// <summary>
        /// Creates the Name/Value table that holds the version and type rows, keyed on Name so that
        /// each key appears only once. Open and LoadOnlyVersions also add an empty copy to files
        /// that lack the table.
        /// </summary>
        private static DataTable MakeMOBILEEngineerDataTable()
        {
            DataTable table = new DataTable(SDTEConfigTablename);
            table.Columns.Add(strName, typeof(string));
            table.Columns.Add(strValue, typeof(string));

            DataColumn[] PK = new DataColumn[1];
            PK[0] = table.Columns[strName];
            table.PrimaryKey = PK;

            return table;
        }

        /// <summary>
        /// Appends one Name/Value row and marks it unchanged. Because Name is the primary key,
        /// setting the same name twice in one table throws a constraint exception.
        /// </summary>
        private void Set(DataTable tbl, string Name, string Value)
        {
            DataRow row;

            row = tbl.NewRow();
            row.BeginEdit();
            row[strName] = Name;
            row[strValue] = Value;
            row.EndEdit();
            tbl.Rows.Add(row);
            // The row just added is the last one, so accepting it alone leaves rows from earlier
            // calls untouched.
            tbl.Rows[tbl.Rows.Count-1].AcceptChanges();
        }

        /// <summary>
        /// Finds the row whose Name equals the key through CTool.Locate and returns its Value
        /// through CTool.ToString. A negative index means no such row and yields an empty string.
        /// This is how files without the configuration table end up with empty version fields
        /// instead of an error.
        /// </summary>
        private string Get(DataTable tbl, string Name)
        {
            int rowno = CTool.Locate(tbl, strName, Name);

            if (rowno >= 0)
            {
                return CTool.ToString(tbl.Rows[rowno][strValue]);
            }

            return "";
        }

        /// <summary>
        /// Builds a table with one string column per name and no primary key. The caller sets the
        /// key after the call.
        /// </summary>
        DataTable CreateNewTable(string TableName, string[] FieldNames)
        {
            DataTable table = new DataTable(TableName);
            for (int i = 0; i < FieldNames.Length; ++i)
            {
                table.Columns.Add(FieldNames[i], typeof(string));
            }
            return table;
        }

        /// <summary>
        /// Updates the table structure by adding new columns
        /// if necessary.
        /// </summary>
        /// <param name="tbl">DataTable</param>
        /// <param name="FieldNames">Fields that need to be in the table.</param>
        private void CheckAndUpdateTableStructure(DataTable tbl, string[] FieldNames)
        {
            // Adds only missing names, as empty string columns. Existing columns keep their type
            // and data, so running it twice changes nothing.
            for (int i = 0; i < FieldNames.Length; ++i)
            {
                if (!tbl.Columns.Contains(FieldNames[i]))
                {
                    tbl.Columns.Add(FieldNames[i], typeof(string));
                }
            }
        }

        /// <summary>
        /// Returns the version of the currently selected file.
        /// </summary>
        public void LoadOnlyVersions(string fileName)  
        {
            // Update version 
            this.dtsLoadedAppData = new DataSet();
            // ReadSchema applies the schema that Save writes inline, so column types and primary
            // keys come back as saved. The new DataSet replaces any earlier loaded or saved one.
            this.dtsLoadedAppData.ReadXml(fileName, XmlReadMode.ReadSchema);
            // Marks every loaded row as unchanged.
            this.dtsLoadedAppData.AcceptChanges();

            // A file without the configuration table gets an empty one. Each Get below then
            // returns an empty string instead of failing on a missing table.
            if (this.dtsLoadedAppData.Tables.Contains(SDTEConfigTablename) == false)
            {
                //Versions used up to version 1.4
                this.dtsLoadedAppData.Tables.Add(MakeMOBILEEngineerDataTable());
            }

            // All nine fields are read from one table. The host can compare the Loaded* and
            // Supported* values with the Current* ones before it calls Open.
            this.LoadedMajor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strMajor);
            this.LoadedMinor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strMinor);
            this.LoadedBuild = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strBuild);
            this.LoadedRevision = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strRevision);
            this.SupportedMajor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionMajor);
            this.SupportedMinor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionMinor);
            this.SupportedBuild = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionBuild);
            this.SupportedRevision = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionRevision);
            this.TypeOfData = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strTypeOfData);
        }

        /// <summary>
        /// Sets every cell in column whose text equals compareValue, ignoring case, to newValue;
        /// this is how a regenerated ID reaches each table that refers to it. A null table is
        /// skipped, which covers tables missing from a file. Example: with compareValue "a1", a
        /// cell holding "A1" becomes newValue, while "a10" is left alone.
        /// </summary>
        private void MatchTableCells(DataTable dataTable, string column, string compareValue, string newValue)
        {
            if (dataTable != null)
            {
                for (int i = 0; i < dataTable.Rows.Count; ++i)
                {
                    if (String.Compare(CTool.ToString(dataTable.Rows[i][column]), compareValue,
                        StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        dataTable.Rows[i][column] = newValue;
                    }
                }
            }
        }

        /// <summary>
        /// Opens xml file that represents most of the SDT-system's data.
        /// </summary>
        /// <param name="filename">Name of the file.</param>
        /// <param name="saveMode">SystemSaveMode enumeration value.</param>
        /// <param name="errorMessage">Returns error description on failure.</param>
        /// <param name="parentComponent">Device or Drive Unit to be saved/loaded into.</param>
        /// <returns>True when successfull.</returns>
        public bool Open(string filename, SystemSaveMode saveMode, out string errorMessage, DComponent parentComponent)
        {
            // Problems that do not stop the load are appended here. A return of true with a
            // non-empty message means parts of the file were skipped.
            errorMessage = string.Empty;

            // Read data
            this.dtsLoadedAppData = new DataSet();
            // Reads data and schema the same way LoadOnlyVersions does, replacing whatever DataSet
            // was held before.
            this.dtsLoadedAppData.ReadXml(filename, XmlReadMode.ReadSchema);
            this.dtsLoadedAppData.AcceptChanges();

            // Older files without the configuration table get an empty one, so the version and
            // type fields below become empty strings.
            if (this.dtsLoadedAppData.Tables.Contains(SDTEConfigTablename) == false)
            {
                //Versions used up to version 1.4
                this.dtsLoadedAppData.Tables.Add(MakeMOBILEEngineerDataTable());
            }

            // The version fields are refreshed here as well, so they always describe the file that
            // was opened most recently.
            this.LoadedMajor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strMajor);
            this.LoadedMinor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strMinor);
            this.LoadedBuild = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strBuild);
            this.LoadedRevision = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strRevision);
            this.SupportedMajor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionMajor);
            this.SupportedMinor = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionMinor);
            this.SupportedBuild = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionBuild);
            this.SupportedRevision = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strSupportedVersionRevision);
            this.TypeOfData = this.Get(this.dtsLoadedAppData.Tables[SDTEConfigTablename], strTypeOfData);

            //Note 1.4 --> 1.5 update
            if (!this.dtsLoadedAppData.Tables[BoardsTablename].Columns.Contains("BoardXml"))
            {
                // Files without the BoardXml, BusXml or ControlXml columns get them empty. Later
                // reads of these columns then yield empty text instead of throwing for an unknown
                // column.
                this.dtsLoadedAppData.Tables[BoardsTablename].Columns.Add("BoardXml", typeof(string));
            }

            //Note 1.4 --> 1.5 update
            if (!this.dtsLoadedAppData.Tables[BusesTablename].Columns.Contains("BusXml"))
            {
                this.dtsLoadedAppData.Tables[BusesTablename].Columns.Add("BusXml", typeof(string));
            }

            //Note 1.4 --> 1.5 update
            if (!this.dtsLoadedAppData.Tables[ControlsTablename].Columns.Contains("ControlXml"))
            {
                this.dtsLoadedAppData.Tables[ControlsTablename].Columns.Add("ControlXml", typeof(string));
            }

            //Note 1.4 --> 1.5 update
            DataTable tblDriveUnits = this.dtsLoadedAppData.Tables[DriveUnitsTablename];
            // Local handles to each loaded table. Tables[name] returns null for a table the file
            // lacks. The trace-group, offline, online and mode tables are checked for null before
            // use.
            DataTable tblControls = this.dtsLoadedAppData.Tables[ControlsTablename];
            DataTable tblDevices = this.dtsLoadedAppData.Tables[DevicesTablename];
            DataTable tblBoards = this.dtsLoadedAppData.Tables[BoardsTablename];
            DataTable tblHardwarePorts = this.dtsLoadedAppData.Tables[HardwarePortsTablename];
            // Adds any hardware-port column missing from an older file, so the later reads of
            // PortNo and BaudRate find their columns.
            this.CheckAndUpdateTableStructure(tblHardwarePorts, HardwarePortsFieldNames);
            DataTable tblBuses = this.dtsLoadedAppData.Tables[BusesTablename];
            DataTable tblObjectDictionary = this.dtsLoadedAppData.Tables[ObjectDictionaryTablename];
            DataTable tblObjectDictionaryGroup = this.dtsLoadedAppData.Tables[ObjectDictionaryGroupTablename];
            // Files that store this data under the FirmwareSymbols table names are read from those
            // tables. Everything after this point treats them like the SpecialMemoryAccessObjects
            // tables.
            DataTable tblSpecialMemoryAccessObjects = this.dtsLoadedAppData.Tables.Contains("FirmwareSymbols")
                ? this.dtsLoadedAppData.Tables["FirmwareSymbols"]
                : this.dtsLoadedAppData.Tables[SpecialMemoryAccessObjectsTablename];

            DataTable tblSpecialMemoryAccessObjectsGroup = this.dtsLoadedAppData.Tables.Contains("FirmwareSymbolsGroup")
                ? this.dtsLoadedAppData.Tables["FirmwareSymbolsGroup"]
                : this.dtsLoadedAppData.Tables[SpecialMemoryAccessObjectsGroupTablename];

            DataTable tblPanels = this.dtsLoadedAppData.Tables[PanelsTablename];
            DataTable tblDriveUnitsAndDevices = this.dtsLoadedAppData.Tables[DriveUnitsAndDevicesTablename];
            DataTable tblControlsAndDevices = this.dtsLoadedAppData.Tables[ControlsAndDevicesTablename];
            DataTable tblDevicesAndBuses = this.dtsLoadedAppData.Tables[DevicesAndBusesTablename];
            DataTable tblTraceChannels = this.dtsLoadedAppData.Tables[TraceChannelsTablename];
            DataTable tblTraceChannelGroups= this.dtsLoadedAppData.Tables[TraceChannelGroupsTablename];
            DataTable tblTraceSamples = this.dtsLoadedAppData.Tables[TraceSamplesTablename];
            DataTable tblTraceOfflineCfg = this.dtsLoadedAppData.Tables[TraceOfflineCfgTablename];
            DataTable tblTraceOnlineCfg = this.dtsLoadedAppData.Tables[TraceOnlineCfgTablename];
            DataTable tblTraceModes = this.dtsLoadedAppData.Tables[TraceModesTablename];
            // Pairs of drive unit and device gathered during Device imports. They are added after
            // the file's own link rows, so each imported device is attached to parentComponent.
            List<KeyValuePair<string, string>> addDriveUnitAndDevice = new List<KeyValuePair<string, string>>();
            //Note 1.4 --> 1.5 update
            this.CheckAndUpdateTableStructure(tblTraceChannels, DTrace.ChannelFields);

            // Check if the item id's are formatted the right way or text ChannelType->'' and generate Guid's when necessary
            for (int i = 0; i < tblTraceChannels.Rows.Count; ++i)
            {
                // Channels with an empty ItemID get a new upper-case GUID. An empty ChannelType is
                // inferred from the other columns: Index and SubIndex both set gives ODEntry,
                // otherwise a set Address gives SMA, otherwise MathExpression. Example: a row with
                // Address filled but Index empty becomes SMA.
                if (String.Compare(CTool.ToString(tblTraceChannels.Rows[i]["ItemID"]),
                    string.Empty, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    tblTraceChannels.Rows[i]["ItemID"] = Guid.NewGuid().ToString().ToUpper();
                }
                if (String.Compare(CTool.ToString(tblTraceChannels.Rows[i]["ChannelType"]),
                    string.Empty, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (!string.IsNullOrEmpty(CTool.ToString(tblTraceChannels.Rows[i]["Index"])) &&
                        !string.IsNullOrEmpty(CTool.ToString(tblTraceChannels.Rows[i]["SubIndex"])))
                    {
                        tblTraceChannels.Rows[i]["ChannelType"] = "ODEntry";
                    }
                    else if (!string.IsNullOrEmpty(CTool.ToString(tblTraceChannels.Rows[i]["Address"])))
                    {
                        tblTraceChannels.Rows[i]["ChannelType"] = "SMA";
                    }
                    else
                    {
                        tblTraceChannels.Rows[i]["ChannelType"] = "MathExpression";
                    }
                }
            }

            // Every mode but Full imports into a system that already has objects. So each ID from
            // the file is replaced by a fresh upper-case GUID, and MatchTableCells carries each
            // replacement into the tables that refer to it. Drive units go first, then devices,
            // controls, channel items, OD rows and SMA rows.
            if (saveMode != SystemSaveMode.Full)
            {
                // Trace imports bind the trace to parentComponent as its device. A parent that is
                // not a DDevice is rejected before any table is changed.
                if (saveMode == SystemSaveMode.Trace && parentComponent as DDevice == null)
                {
                    throw new ArgumentTypeException("parentComponent");
                }

                // Each drive unit gets a new ID, and its link rows with devices are moved to that
                // ID.
                for (int i = 0; i < tblDriveUnits.Rows.Count; ++i)
                {
                    string oldID = CTool.ToString(tblDriveUnits.Rows[i]["DriveUnitID"]);
                    string newID = Guid.NewGuid().ToString().ToUpper();
                    tblDriveUnits.Rows[i]["DriveUnitID"] = newID;
                    this.MatchTableCells(tblDriveUnitsAndDevices, "DriveUnitID", oldID, newID);
                }

                // In Trace mode the device row takes the parent device's ID, in TraceCopy it keeps
                // its ID from the file, and in every other mode it gets newID. Device rows are
                // turned into objects only outside the trace modes, so in those modes the row
                // mainly serves to rewrite links.
                for (int i = 0; i < tblDevices.Rows.Count; ++i)
                {
                    string oldID = CTool.ToString(tblDevices.Rows[i]["DeviceID"]);
                    string newID = Guid.NewGuid().ToString().ToUpper();

                    if (saveMode == SystemSaveMode.Trace)
                    {
                        tblDevices.Rows[i]["DeviceID"] = parentComponent.ID;
                    }
                    else if (saveMode != SystemSaveMode.TraceCopy)
                    {
                        tblDevices.Rows[i]["DeviceID"] = newID;
                    }

                    this.MatchTableCells(tblDriveUnitsAndDevices, "DeviceID", oldID, newID);
                    if (saveMode != SystemSaveMode.TraceCopy)
                    {
                        // The control links receive whatever ID the device row holds now, so a
                        // Trace import links the control to the parent device. TraceCopy leaves
                        // these links as they are in the file.
                        this.MatchTableCells(tblControlsAndDevices, "DeviceID", oldID, CTool.ToString(tblDevices.Rows[i]["DeviceID"]));
                    }
                    this.MatchTableCells(tblDevicesAndBuses, "DeviceID", oldID, newID);
                    this.MatchTableCells(tblObjectDictionary, "DeviceID", oldID, newID);
                    this.MatchTableCells(tblObjectDictionaryGroup, "DeviceID", oldID, newID);
                    this.MatchTableCells(tblSpecialMemoryAccessObjects, "DeviceID", oldID, newID);
                    this.MatchTableCells(tblSpecialMemoryAccessObjectsGroup, "DeviceID", oldID, newID);
                }

                // Each control gets a new ID, and every trace table keyed on ControlID follows it.
                // This keeps channels, samples and configuration attached to the renamed control.
                for (int i = 0; i < tblControls.Rows.Count; ++i)
                {
                    string oldID = CTool.ToString(tblControls.Rows[i]["ControlID"]);
                    string newID = Guid.NewGuid().ToString().ToUpper();
                    tblControls.Rows[i]["ControlID"] = newID;
                    this.MatchTableCells(tblControlsAndDevices, "ControlID", oldID, newID);
                    this.MatchTableCells(tblTraceChannels, "ControlID", oldID, newID);
                    this.MatchTableCells(tblTraceChannelGroups, "ControlID", oldID, newID);
                    this.MatchTableCells(tblTraceSamples, "ControlID", oldID, newID);
                    this.MatchTableCells(tblTraceOfflineCfg, "ControlID", oldID, newID);
                    this.MatchTableCells(tblTraceOnlineCfg, "ControlID", oldID, newID);
                    this.MatchTableCells(tblTraceModes, "ControlID", oldID, newID);
                }

                // ItemIDs are regenerated here even when the empty-ID pass above just assigned
                // them, and the channel-group rows that refer to them follow when that table
                // exists.
                for (int i = 0; i < tblTraceChannels.Rows.Count; ++i)
                {
                    string oldID = CTool.ToString(tblTraceChannels.Rows[i]["ItemID"]);
                    string newID = Guid.NewGuid().ToString().ToUpper();
                    tblTraceChannels.Rows[i]["ItemID"] = newID;
                    if (tblTraceChannelGroups != null)
                    {
                        this.MatchTableCells(tblTraceChannelGroups, "ItemID", oldID, newID);
                    }
                }

                // The names rowid and rowID both resolve to the RowID column, because DataTable
                // column lookup falls back to a case-insensitive match when no name matches
                // exactly.
                for (int i = 0; i < tblObjectDictionary.Rows.Count; ++i)
                {
                    //tblObjectDictionary table
                    string oldID = CTool.ToString(tblObjectDictionary.Rows[i]["rowid"]);
                    string newID = Guid.NewGuid().ToString().ToUpper();
                    tblObjectDictionary.Rows[i]["rowID"] = newID;
                    //rowid from tblObjectDictionaryGroup, 
                    //note: tblObjectDictionary.rowid and
                    // tblObjectDictionaryGroup.rowid are identical.
                    this.MatchTableCells(tblObjectDictionaryGroup, "rowID", oldID, newID);
                }

                // Same row-ID regeneration for SMA rows, propagated to the SMA group table, which
                // refers to the same RowID values.
                for (int i = 0; i < tblSpecialMemoryAccessObjects.Rows.Count; ++i)
                {
                    // tblSpecialMemoryAccessObjects table
                    string oldID = CTool.ToString(tblSpecialMemoryAccessObjects.Rows[i]["rowid"]);
                    string newID = Guid.NewGuid().ToString().ToUpper();
                    tblSpecialMemoryAccessObjects.Rows[i]["rowID"] = newID;
                    // rowid from tblSpecialMemoryAccessObjectsGroup, note: 
                    // tblSpecialMemoryAccessObjects.rowid and 
                    // tblSpecialMemoryAccessObjectsGroup.rowid are identical.
                    this.MatchTableCells(tblSpecialMemoryAccessObjectsGroup, "rowID", oldID, newID);
                }

                // Name conflicts are checked only for DriveUnit and Device imports. In other modes
                // objects are added under the names stored in the file.
                switch (saveMode)
                {
                    case SystemSaveMode.DriveUnit:
                        // Each imported drive unit is compared, ignoring case, with every drive
                        // unit already in the system. A match raises OnNameConflict with the list
                        // of all current drive unit names. Without a handler, the Solution that
                        // the args were created with decides the outcome.
                        for (int i = 0; i < tblDriveUnits.Rows.Count; ++i)
                        {
                            bool nameConflict = false;
                            string name = CTool.ToString(tblDriveUnits.Rows[i]["DriveUnitName"]);
                            for (int k = 0; k < this.FSystem.DriveUnits.Count; ++k)
                            {
                                string inSystemNameOfDriveUnit = this.FSystem.DriveUnits[k].Name;
                                if (String.Compare(name, inSystemNameOfDriveUnit,
                                    StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    nameConflict = true;
                                    string[] lstDriveUnitName = new string[this.FSystem.DriveUnits.Count];
                                    for (int j = 0; j < this.FSystem.DriveUnits.Count; ++j)
                                    {
                                        lstDriveUnitName[j] = this.FSystem.DriveUnits[j].Name;
                                    }

                                    NameConflictEventArgs e =
                                        new NameConflictEventArgs(name, inSystemNameOfDriveUnit, lstDriveUnitName);
                                    if (this.OnNameConflict != null)
                                    {
                                        this.OnNameConflict(this, e);
                                    }

                                    switch (e.Solution)
                                    {
                                        // Cancel returns false before any object is created from
                                        // the file. Removals made by earlier ReplaceExisting
                                        // choices in this loop stay applied.
                                        case NameConflictEventArgs.NameConflictResolveModes.Cancel:
                                            return false;
                                        case NameConflictEventArgs.NameConflictResolveModes.ReplaceExisting:
                                            // ReplaceExisting removes each device whose drive unit
                                            // is the conflicting one, together with its controls
                                            // and bus links. The j decrement after RemoveAt makes
                                            // the loop check the device that moved into slot j.
                                            for (int j = 0; j < this.FSystem.Devices.Count; ++j)
                                            {
                                                string driveUnitIDOfDevice =
                                                    this.FSystem.DriveUnitsAndDevices.GetDriveUnitOfDevice(
                                                        this.FSystem.Devices[j].ID).DriveUnitID;
                                                if (String.Compare(this.FSystem.DriveUnits[k].ID,
                                                    driveUnitIDOfDevice, StringComparison.OrdinalIgnoreCase) == 0)
                                                {
                                                    foreach (DControlsAndDevicesData controlAndDevice
                                                        in this.FSystem.ControlsAndDevices.SelectControls(
                                                        this.FSystem.Devices[j].ID))
                                                    {
                                                        this.FSystem.Controls.Remove(controlAndDevice.ControlID);
                                                    }
                                                    this.FSystem.DevicesAndBuses.RemoveDevice(this.FSystem.Devices[j].ID);
                                                    this.FSystem.Devices.RemoveAt(j);
                                                    --j;
                                                }
                                            }
                                            // The drive unit is removed only after its devices,
                                            // because the device loop above compares against
                                            // DriveUnits[k].ID.
                                            this.FSystem.DriveUnits.RemoveAt(k);
                                            break;
                                        case NameConflictEventArgs.NameConflictResolveModes.RenameNew:
                                            // RenameNew stores the handler's NewName in the row.
                                            // Later comparisons in this loop still use the
                                            // original name held in name.
                                            tblDriveUnits.Rows[i]["DriveUnitName"] = e.NewName;
                                            tblDriveUnits.AcceptChanges();
                                            break;
                                    }
                                }
                            }
                        }
                        break;
                    case SystemSaveMode.Device:
                        // A device name conflicts only with a device of the same name, ignoring
                        // case, that already belongs to the parentComponent drive unit. Devices in
                        // other drive units may share the name.
                        for (int i = 0; i < tblDevices.Rows.Count; ++i)
                        {
                            bool nameConflict = false;
                            string name = CTool.ToString(tblDevices.Rows[i]["DeviceName"]);
                            for (int k = 0; k < this.FSystem.Devices.Count; ++k)
                            {
                                string inUseNameOfDevice = this.FSystem.Devices[k].Name;
                                if (String.Compare(name, inUseNameOfDevice,
                                    StringComparison.OrdinalIgnoreCase) == 0
                                    && String.Compare(
                                        this.FSystem.DriveUnitsAndDevices.GetDriveUnitOfDevice(this.FSystem.Devices[k].ID).DriveUnitID,
                                        parentComponent.ID, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    nameConflict = true;
                                    // The name list offered to the handler holds only the devices
                                    // of the target drive unit, so a new name it picks is checked
                                    // against the right scope.
                                    List<string> lstOtherDevicesInDriveUnitName = new List<string>();
                                    for (int to = 0; to < this.FSystem.Devices.Count; ++to)
                                    {
                                        if (String.Compare(parentComponent.ID,
                                            this.FSystem.DriveUnitsAndDevices.GetDriveUnitOfDevice(this.FSystem.Devices[to].ID).DriveUnitID,
                                            StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            lstOtherDevicesInDriveUnitName.Add(this.FSystem.Devices[to].Name);
                                        }
                                    }

                                    string[] deviceNames = lstOtherDevicesInDriveUnitName.ToArray();
                                    NameConflictEventArgs e = new NameConflictEventArgs(name, inUseNameOfDevice, deviceNames);

                                    if (this.OnNameConflict != null)
                                    {
                                        this.OnNameConflict(this, e);
                                    }

                                    switch (e.Solution)
                                    {
                                        case NameConflictEventArgs.NameConflictResolveModes.Cancel:
                                            return false;
                                        case NameConflictEventArgs.NameConflictResolveModes.ReplaceExisting:
                                            // ReplaceExisting removes the existing device, its
                                            // controls and its bus links. The imported device is
                                            // then queued for linking to parentComponent.
                                            foreach (DControlsAndDevicesData controlAndDevice
                                                in this.FSystem.ControlsAndDevices.SelectControls(this.FSystem.Devices[k].ID))
                                            {
                                                this.FSystem.Controls.Remove(controlAndDevice.ControlID);
                                            }
                                            this.FSystem.DevicesAndBuses.RemoveDevice(this.FSystem.Devices[k].ID);
                                            this.FSystem.Devices.RemoveAt(k);
                                            addDriveUnitAndDevice.Add(new KeyValuePair<string,string>(
                                                parentComponent.ID, tblDevices.Rows[i]["DeviceID"].ToString()));
                                            break;
                                        case NameConflictEventArgs.NameConflictResolveModes.RenameNew:
                                            // RenameNew changes the imported device's name before
                                            // it is created and queues its link to
                                            // parentComponent.
                                            tblDevices.Rows[i]["DeviceName"] = e.NewName;
                                            addDriveUnitAndDevice.Add(new KeyValuePair<string, string>(
                                                parentComponent.ID, tblDevices.Rows[i]["DeviceID"].ToString()));
                                            break;
                                    }
                                }
                            }
                            // An imported device with no conflict is also queued for linking to
                            // parentComponent.
                            if (!nameConflict)
                            {
                                addDriveUnitAndDevice.Add(new KeyValuePair<string, string>(
                                    parentComponent.ID, tblDevices.Rows[i]["DeviceID"].ToString()));
                            }
                        }
                        break;
                }
            }

            // Drive units are created first so that later link rows and panels refer to existing
            // objects. A file without the DriveUnitData column passes an empty string to SetData.
            for (int i = 0; i < tblDriveUnits.Rows.Count; ++i)
            {
                DDriveUnit driveUnit = this.FSystem.DriveUnits.Add(
                    CTool.ToString(tblDriveUnits.Rows[i]["DriveUnitID"]),
                    CTool.ToString(tblDriveUnits.Rows[i]["DriveUnitName"]));

                string text = string.Empty;
                if (tblDriveUnits.Columns.Contains("DriveUnitData"))
                {
                    text = tblDriveUnits.Rows[i]["DriveUnitData"].ToString();
                }

                driveUnit.SetData(text);
            }

            // Only Trace controls are rebuilt. Any other type throws NotSupportedException,
            // leaving in place the objects already added by this call.
            for (int i = 0; i < tblControls.Rows.Count; ++i)
            {
                if (DControl.ControlTypeValue(CTool.ToString(tblControls.Rows[i]["ControlType"])) == ControlType.Trace)
                {
                    string controlName = CTool.ToString(tblControls.Rows[i]["ControlName"]);
                    string newControlName = controlName;
                    // A Trace import names the control from GenerateName("Trace") and a TraceCopy
                    // from the old name plus " copy". Every other mode keeps the name from the
                    // file.
                    if (saveMode == SystemSaveMode.Trace)
                    {
                        newControlName = this.FSystem.Controls.GenerateName("Trace");
                    }
                    else if (saveMode == SystemSaveMode.TraceCopy)
                    {
                        newControlName = this.FSystem.Controls.GenerateName(controlName + " copy");
                    }

                    DTrace control = new DTrace(
                        this.FSystem, 
                        CTool.ToString(tblControls.Rows[i]["ControlID"]),
                        newControlName,
                        CTool.ToString(tblControls.Rows[i]["ControlXml"]));
                    // The control is started before it joins the system collection.
                    control.Start();
                    this.FSystem.Controls.Add(control);
                }
                else
                {
                    throw new NotSupportedException("Unsupported Control.");
                }
            }

            // Device objects are created only outside the trace modes, because a trace import
            // attaches to a device that already exists.
            if (saveMode != SystemSaveMode.TraceCopy && saveMode != SystemSaveMode.Trace)
            {
                // Create devices
                for (int i = 0; i < tblDevices.Rows.Count; ++i)
                {
                    DDevice device = this.FSystem.Devices.Add(
                        CTool.ToString(tblDevices.Rows[i]["DeviceID"]),
                        CTool.ToString(tblDevices.Rows[i]["DeviceName"]));
                    // TimerSMA is read from TimerFS when a file still has that column, otherwise
                    // from TimerSMA.
                    device.NodeID = CTool.ToInt(tblDevices.Rows[i]["NodeID"]);
                    device.TimerOD = CTool.ToInt(tblDevices.Rows[i]["TimerOD"]);
                    device.TimerSMA =
                        CTool.ToInt(tblDevices.Columns.Contains("TimerFS")
                            ? tblDevices.Rows[i]["TimerFS"]
                            : tblDevices.Rows[i]["TimerSMA"]);

                    // The two device XML columns are optional, so devices from files without them
                    // keep their default values.
                    if (tblDevices.Columns.Contains("DeviceXmlPath"))
                    {
                        device.DeviceXmlPath = CTool.ToString(tblDevices.Rows[i]["DeviceXmlPath"]);
                    }
                    if (tblDevices.Columns.Contains("DeviceXmlModified"))
                    {
                        device.DeviceXmlModified = CTool.ToString(tblDevices.Rows[i]["DeviceXmlModified"]);
                    }

                    device.SetDeviceDataXmlString(tblDevices.Rows[i]["DeviceDataXml"].ToString());

                    //1.4 --> 1.5 check OD columns
                    if (!tblObjectDictionary.Columns.Contains("timeoutatbegin"))
                    {
                        // The missing timeout columns are added once to the shared loaded table,
                        // before the first per-device copy, so each copy has them.
                        tblObjectDictionary.Columns.Add("timeoutatbegin", typeof(string));
                    }
                    if (!tblObjectDictionary.Columns.Contains("timeoutatend"))
                    {
                        tblObjectDictionary.Columns.Add("timeoutatend", typeof(string));
                    }

                    // A DataView filtered on this device's ID copies its OD rows into a separate
                    // table. DeviceID is then dropped, because the device's own table has no such
                    // column. Example: for device ID ABC the filter is deviceid = 'ABC'.
                    DataView dv = new DataView(tblObjectDictionary);
                    dv.RowFilter = "deviceid = '" + device.ID + "'";
                    DataTable od = dv.ToTable();
                    od.Columns.Remove("DeviceID");

                    // REAL32 and REAL64 values were written in invariant culture. They are parsed
                    // that way and stored back in the form CTool.ToString produces.
                    for (int j = 0; j < od.Rows.Count; ++j)
                    {
                        // Invariant convertion for REAL32 and REAL64
                        if (string.Compare(od.Rows[j]["DataType"].ToString(),
                            ODDataType.REAL32.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            od.Rows[j][strValue] = ConvertBackSingleToInvariant(od.Rows[j][strValue].ToString());
                        }
                        else if (string.Compare(od.Rows[j]["DataType"].ToString(),
                            ODDataType.REAL64.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            od.Rows[j][strValue] = ConvertBackDoubleToInvariant(od.Rows[j][strValue].ToString());
                        }

                        // Load Timeout
                        try
                        {
                            // A timeout that does not parse, or is zero or negative, becomes 1.0.
                            // Throwing a plain Exception sends the non-positive case into the same
                            // catch as a parse failure.
                            if (CTool.ToSingle(od.Rows[j]["timeout"].ToString()) <= 0)
                            {
                                throw new Exception();
                            }
                        }
                        catch
                        {
                            od.Rows[j]["timeout"] = CTool.ToString(1.0f);
                        }

                        // Load TimeoutAtBegin
                        try
                        {
                            // A start timeout that does not parse becomes 0.0. A valid value is
                            // only checked, not rewritten.
                            CTool.ToSingle(od.Rows[j]["timeoutatbegin"].ToString());
                        }
                        catch
                        {
                            od.Rows[j]["timeoutatbegin"] = CTool.ToString(0.0f);
                        }

                        // Load TimeoutAtEnd
                        try
                        {
                            // An end timeout that does not parse becomes 0.0, in the same way as
                            // the start timeout.
                            CTool.ToSingle(od.Rows[j]["timeoutatend"].ToString());
                        }
                        catch
                        {
                            od.Rows[j]["timeoutatend"] = CTool.ToString(0.0f);
                        }

                        // Load ODAccessType
                        try
                        {
                            // An accessType that Enum.Parse cannot match, including an empty cell,
                            // becomes RO.
                            Enum.Parse(typeof(ODAccessType), od.Rows[j]["accessType"].ToString());
                        }
                        catch
                        {
                            od.Rows[j]["accessType"] = ODAccessType.RO.ToString();
                        }
                    }

                    // The fixed rows are accepted before SetTable, so the device receives the
                    // table without pending changes.
                    od.AcceptChanges();
                    device.ObjectDictionary.SetTable(od);

                    // Scaling values and units are worked out after the table is set, because they
                    // are derived from its rows.
                    device.ObjectDictionary.SetAllScalingValuesAndUnits();

                    // The device's OD groups come from the same device filter. The group table
                    // keeps its DeviceID column.
                    dv = new DataView(tblObjectDictionaryGroup);
                    dv.RowFilter = "deviceid = '" + device.ID + "'";
                    od = dv.ToTable();
                    od.AcceptChanges();
                    device.ObjectDictionary.Groups = od;

                    // SMA rows are copied for this device through the same filter pattern.
                    dv = new DataView(tblSpecialMemoryAccessObjects);
                    dv.RowFilter = "deviceid = '" + device.ID + "'";
                    od = dv.ToTable();
                    od.AcceptChanges();

                    // Older SMA tables without AccessType get the column, and every row is set to
                    // RO.
                    if (!od.Columns.Contains("AccessType"))
                    {
                        od.Columns.Add("AccessType");
                        for (int j = 0; j < od.Rows.Count; ++j)
                        {
                            od.Rows[j]["AccessType"] = "RO";
                        }
                    }

                    // SMA REAL32 values are turned back from invariant text. SMA rows have no
                    // REAL64 case.
                    for (int j = 0; j < od.Rows.Count; ++j)
                    {
                        if (string.Compare(od.Rows[j]["DataType"].ToString(),
                            SMADataType.REAL32.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            od.Rows[j][strValue] = ConvertBackSingleToInvariant(od.Rows[j][strValue].ToString());
                        }
                    }

                    // A table that still uses the column name SymbolName has it renamed to Name
                    // before the device receives it.
                    if (od.Columns.Contains("SymbolName"))
                    {
                        od.Columns["SymbolName"].ColumnName = strName;
                    }

                    od.AcceptChanges();
                    device.SpecialMemoryAccessObjects.Table = od;

                    // Each row's Representation text is parsed into the enum and applied by RowID.
                    // A value that does not parse throws and ends the load.
                    for (int smaRow = 0; smaRow < od.Rows.Count; ++smaRow)
                    {
                        Representation rep = (Representation)Enum.Parse(
                            typeof(Representation), od.Rows[smaRow]["Representation"].ToString());
                        device.SpecialMemoryAccessObjects.SetRepresentation(
                            od.Rows[smaRow]["RowID"].ToString(), rep);
                    }

                    dv = new DataView(tblSpecialMemoryAccessObjectsGroup);
                    dv.RowFilter = "deviceid = '" + device.ID + "'";
                    od = dv.ToTable();
                    od.AcceptChanges();
                    device.SpecialMemoryAccessObjects.Groups = od;

                    // Consistency state and error messages are reset only after all of the
                    // device's tables are in place.
                    device.ResetConsistency();
                    device.ResetErrorMessages();
                }
            }

            // In ODGroup mode the file's OD rows and groups are merged into the existing device
            // whose ID matches parentComponent, ignoring case. Save writes no device rows in this
            // mode, so no new device comes from such a file.
            if (saveMode == SystemSaveMode.ODGroup)
            {
                for (int i = 0; i < this.FSystem.Devices.Count; ++i)
                {
                    if (String.Compare(this.FSystem.Devices[i].ID, parentComponent.ID,
                        StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        this.FSystem.Devices[i].ObjectDictionary.MergeODGroup(
                            tblObjectDictionary, tblObjectDictionaryGroup);
                        break;
                    }
                }
            }

            // Create DrivesUnitsAndDevices
            for (int i = 0; i < tblDriveUnitsAndDevices.Rows.Count; ++i)
            {
                // Link rows from the file are added first, then the links gathered during a Device
                // import.
                this.FSystem.DriveUnitsAndDevices.Add(
                    CTool.ToString(tblDriveUnitsAndDevices.Rows[i]["DriveUnitID"]),
                    CTool.ToString(tblDriveUnitsAndDevices.Rows[i]["DeviceID"]));
            }

            for (int i = 0; i < addDriveUnitAndDevice.Count; ++i)
            {
                this.FSystem.DriveUnitsAndDevices.Add(addDriveUnitAndDevice[i].Key, addDriveUnitAndDevice[i].Value);
            }

            // Create Panels
            if (saveMode == SystemSaveMode.Full)
            {
                // Panels are created after drive units and devices because SetPanelXmlString
                // receives both collections.
                for (int i = 0; i < tblPanels.Rows.Count; ++i)
                {
                    this.FSystem.Panels.Add(
                        CTool.ToString(tblPanels.Rows[i]["PanelID"]),
                        CTool.ToString(tblPanels.Rows[i]["PanelName"])).SetPanelXmlString(
                        tblPanels.Rows[i]["PanelXml"].ToString(), this.FSystem.DriveUnits, this.FSystem.Devices);
                }
            }

            // Create Buses
            for (int i = 0; i < tblBuses.Rows.Count; ++i)
            {
                // A bus that fails to parse or add is skipped, and its name and message are
                // appended to errorMessage. One bad bus does not stop the load.
                try
                {
                    this.FSystem.Buses.Add(
                        CTool.ToString(tblBuses.Rows[i]["BusID"]),
                        CTool.ToString(tblBuses.Rows[i]["BusName"]),
                        DBus.ProtocolTypeValue(CTool.ToString(tblBuses.Rows[i]["ProtocolType"]))).SetBusXml(
                        CTool.ToString(tblBuses.Rows[i]["BusXml"]));
                }
                catch (Exception e)
                {
                    errorMessage += String.Format("{0}: {1}\n\n",
                        CTool.ToString(tblBuses.Rows[i]["BusName"]), e.Message);
                }
            }

            // BusesAndBoards table NOTE DAppData seperated (dataset only internal use)
            DataTable tblBusesAndBoards = this.dtsLoadedAppData.Tables[BusesAndBoardsTablename];

            // Boards, hardware ports and bus-to-board links are restored only in Full mode.
            if (saveMode == SystemSaveMode.Full)
            {
                int tableboardscount, boardscount;

                // Remove unknown boards
                tableboardscount = tblBoards.Rows.Count;
                // Rows whose BoardType does not parse are removed from the loaded table. The i
                // decrement and the shrinking count keep the loop on the row that moved into the
                // freed slot. Example: with 3 rows and row 1 invalid, the old row 2 moves to index
                // 1 and is checked next.
                for (int i = 0; i < tableboardscount; ++i)
                {
                    try
                    {
                        DBoard.BoardTypeValue(CTool.ToString(tblBoards.Rows[i]["BoardType"]));
                    }
                    catch (Exception e)
                    {
                        errorMessage += string.Format("{0}: {1}\n\n", CTool.ToString(tblBoards.Rows[i]["BoardType"]), e.Message);
                        tblBoards.Rows.RemoveAt(i--);
                        --tableboardscount;
                    }
                }

                // Create boards
                boardscount = tblBoards.Rows.Count;
                // The type read from the file is kept per index so that later steps can tell
                // whether the board's type changed during Add. Later loops index FSystem.Boards
                // and these arrays with the same i.
                BoardType[] oldTypes = new BoardType[boardscount];
                for (int i = 0; i < boardscount; ++i)
                {
                    BoardType type = DBoard.BoardTypeValue(CTool.ToString(tblBoards.Rows[i]["BoardType"]));
                    oldTypes[i] = type;
                    this.FSystem.Boards.Add(
                            CTool.ToString(tblBoards.Rows[i]["BoardID"]),
                            CTool.ToString(tblBoards.Rows[i]["BoardName"]),
                            type,
                            CTool.ToString(tblBoards.Rows[i]["HardwareID"]),
                            CTool.ToString(tblBoards.Rows[i]["PortNumber"]),
                            CTool.ToString(tblBoards.Rows[i]["BoardXml"]),
                            false);
                }

                // The saved port numbers, baud rates and connection modes of each board, indexed
                // like FSystem.Boards.
                List<string>[] HardwarePortNo = new List<string>[boardscount];
                List<string>[] HardwareBaudRate = new List<string>[boardscount];
                List<SemiAutomaticConnection>[] HardwareConnection = new List<SemiAutomaticConnection>[boardscount];
                for (int i = 0; i < boardscount; ++i)
                {
                    DBoard board = this.FSystem.Boards[i];
                    // sameType stays true only when no other board in the system has this board's
                    // type.
                    bool sameType = true;
                    for (int j = 0; j < this.FSystem.Boards.Count; ++j)
                    {
                        if (this.FSystem.Boards[j].Type == board.Type && i != j)
                        {
                            sameType = false;
                        }
                    }

                    bool sameProtocol;
                    // For the two FieldbusEva types, sameProtocol stays true only when no other
                    // board is of either of those types. Every other type gets false.
                    switch (board.Type)
                    {
                        case BoardType.FieldbusEvaPCIe:
                        case BoardType.FieldbusEvaUsb:
                            sameProtocol = true;
                            for (int j = 0; j < this.FSystem.Boards.Count; ++j)
                            {
                                if (j != i)
                                {
                                    switch (this.FSystem.Boards[j].Type)
                                    {
                                        case BoardType.FieldbusEvaPCIe:
                                        case BoardType.FieldbusEvaUsb:
                                            sameProtocol = false;
                                            break;
                                    }
                                }
                            }
                            break;
                        default:
                            sameProtocol = false;
                            break;
                    }

                    // A unique protocol takes precedence over a unique type. Example: the only
                    // FieldbusEvaUsb board with no FieldbusEvaPCIe present gets
                    // ConnectToOtherBoardWithSameProtocol; two such boards fall back to None.
                    SemiAutomaticConnection connection = SemiAutomaticConnection.None;
                    if (sameProtocol)
                    {
                        connection = SemiAutomaticConnection.ConnectToOtherBoardWithSameProtocol;
                    }
                    else if (sameType)
                    {
                        connection = SemiAutomaticConnection.ConnectToOtherBoardWithSameType;
                    }

                    HardwarePortNo[i] = new List<string>();
                    HardwareBaudRate[i] = new List<string>();
                    HardwareConnection[i] = new List<SemiAutomaticConnection>();
                    // The saved ports of this board are copied out through a DataView filter.
                    // Every port row gets the same connection value, but only the first port's
                    // value is passed on when the ports are added below.
                    DataView dvHw = new DataView(tblHardwarePorts);
                    dvHw.RowFilter = "boardid = '" + board.ID + "'";
                    DataTable tblHw = dvHw.ToTable();
                    tblHw.AcceptChanges();
                    for (int j = 0; j < tblHw.Rows.Count; ++j)
                    {
                        HardwarePortNo[i].Add(CTool.ToString(tblHw.Rows[j]["PortNo"]));
                        HardwareBaudRate[i].Add(CTool.ToString(tblHw.Rows[j]["BaudRate"]));
                        HardwareConnection[i].Add(connection);
                    }
                    // PortNumbers is set from the file before any port is added. The port-count
                    // branch below reads it by index.
                    board.PortNumbers = HardwarePortNo[i].ToArray();
                }

                List<int> boardsWithChangedNumberOfPorts = new List<int>();
                for (int k = 0; k < this.FSystem.Boards.Count; ++k)
                {
                    // A board with no saved ports gets no hardware ports.
                    if (HardwarePortNo[k].Count != 0)
                    {
                        string loadedNumberOfPorts = this.FSystem.Boards[k].NumberOfPorts;
                        string errors;
                        // The first port is added with the computed connection, and NumberOfPorts
                        // is read before and after the call. A change means Add adjusted the
                        // board's port count, and the board is marked for a filter reset.
                        this.FSystem.Boards[k].HardwarePorts.Add(
                            HardwarePortNo[k][0],
                            HardwareBaudRate[k][0],
                            HardwareConnection[k][0],
                            out errors);

                        if (!String.IsNullOrEmpty(errors))
                        {
                            errorMessage += String.Format("{0}\n\n", errors);
                        }

                        if (this.FSystem.Boards[k].NumberOfPorts != loadedNumberOfPorts)
                        {
                            boardsWithChangedNumberOfPorts.Add(k);
                            // After a change in port count, ports 1 to max-1 are added from
                            // PortNumbers, reusing the saved baud rates by position and the last
                            // saved rate after that. Example: max 4 with saved rates r0 and r1
                            // adds ports 1 to 3 with r1, r1, r1.
                            int max = int.Parse(this.FSystem.Boards[k].NumberOfPorts);
                            for (int j = 1; j < max; ++j)
                            {
                                if(j<HardwareBaudRate[k].Count)
                                this.FSystem.Boards[k].HardwarePorts.Add(this.FSystem.Boards[k].PortNumbers[j],
                                HardwareBaudRate[k][j], SemiAutomaticConnection.None, out errors);
                                else
                                    this.FSystem.Boards[k].HardwarePorts.Add(this.FSystem.Boards[k].PortNumbers[j],
                                    HardwareBaudRate[k][HardwareBaudRate[k].Count-1], SemiAutomaticConnection.None, out errors);
                            }
                        }
                        else
                        {
                            // With an unchanged count, the rest of the saved ports are added in
                            // file order with no semi-automatic connection.
                            for (int j = 1; j < HardwarePortNo[k].Count; ++j)
                            {
                                this.FSystem.Boards[k].HardwarePorts.Add(
                                    HardwarePortNo[k][j],
                                    HardwareBaudRate[k][j],
                                    SemiAutomaticConnection.None,
                                    out errors);
                            }
                        }


                    }
                }

                // A board whose filter type differs between its saved and current type, or whose
                // port count changed, has its filter settings reset. OnBoardTypeChanged fires only
                // when the settings were not already default beforehand. Every board then applies
                // its loaded filter settings to its ports.
                for (int k = 0; k < this.FSystem.Boards.Count; ++k)
                {
                    DBoard board = this.FSystem.Boards[k];
                    if (DBoard.GetFilterTypeOfBoardType(oldTypes[k])
                        != DBoard.GetFilterTypeOfBoardType(this.FSystem.Boards[k].Type)
                        || boardsWithChangedNumberOfPorts.Contains(k))
                    {
                        // reset global filter settings only if needed
                        bool sameSettings = this.FSystem.Boards[k].AreFilterSettingsDefault();

                        // reset filter
                        board.ResetBoardFilterSettings();

                        // notify only if needed
                        if (!sameSettings && this.OnBoardTypeChanged != null)
                        {
                            BoardTypeChangeEventArgs e =
                                new BoardTypeChangeEventArgs(board.Name, oldTypes[k], board.Type);
                            this.OnBoardTypeChanged(this, e);
                        }
                    }

                    board.ApplyLoadedFilterSettingsToPorts();
                }

                for (int k = 0; k < this.FSystem.Boards.Count; ++k)
                {
                    // The board's bus links are sorted by PortNo. The column is a string, so the
                    // order is textual: "10" sorts before "2".
                    DataView dv = new DataView(tblBusesAndBoards);
                    dv.RowFilter = "boardid = '" + this.FSystem.Boards[k].FID + "'";
                    dv.Sort = "PortNo";
                    DataTable bab = dv.ToTable();

                    // port walks the link rows, and j tracks the next hardware port to use as a
                    // fallback. A saved port number found at an index inside the current port list
                    // maps to that port. An index past the list takes port j instead. A port
                    // number not among the file's ports drops that link. The loop stops when j
                    // passes the last port or the rows run out.
                    for (int port = 0, j = 0; j < this.FSystem.Boards[k].PortNumbers.Length && port < bab.Rows.Count; ++port)
                    {
                        string busid = CTool.ToString(bab.Rows[port]["BusID"]);
                        string portno = CTool.ToString(bab.Rows[port]["PortNo"]);

                        int portidx = HardwarePortNo[k].IndexOf(portno);
                        if (portidx != -1)
                        {
                            if (portidx < this.FSystem.Boards[k].HardwarePorts.Count)
                            {
                                try
                                {
                                    this.FSystem.BusesAndBoards.Add(busid,
                                        this.FSystem.Boards[k].FID,
                                        this.FSystem.Boards[k].HardwarePorts[portidx].PortNo);
                                    // j moves past the port just used, so a later fallback does
                                    // not reuse it.
                                    j = portidx + 1;
                                }
                                catch (Exception e)
                                {
                                    errorMessage += String.Format("{0}: {1}\n\n", busid, e.Message);
                                }
                            }
                            else
                            {
                                try
                                {
                                    this.FSystem.BusesAndBoards.Add(busid,
                                        this.FSystem.Boards[k].FID,
                                        this.FSystem.Boards[k].HardwarePorts[j].PortNo);
                                    ++j;
                                }
                                catch (Exception e)
                                {
                                    errorMessage += String.Format("{0}: {1}\n\n", busid, e.Message);
                                }
                            }
                        }
                    }
                }
            }

            // Create ControlsAndDevices
            for (int i = 0; i < tblControlsAndDevices.Rows.Count; ++i)
            {
                // Control links are added for every row in the file, including those whose IDs
                // were rewritten during the import.
                this.FSystem.ControlsAndDevices.Add(
                    CTool.ToString(tblControlsAndDevices.Rows[i]["ControlID"]),
                    CTool.ToString(tblControlsAndDevices.Rows[i]["DeviceID"]));
            }

            // Create DevicesAndBuses
            for (int i = 0; i < tblDevicesAndBuses.Rows.Count; ++i)
            {
                // A bus link is added only when both of its IDs resolve in the system. A link
                // whose lookup throws is dropped without adding to errorMessage.
                try
                {
                    // Check if Id's are correct (to detect wrong/old files)
                    _ = this.FSystem.Devices[CTool.ToString(tblDevicesAndBuses.Rows[i]["DeviceID"])];
                    _ = this.FSystem.Buses[CTool.ToString(tblDevicesAndBuses.Rows[i]["BusID"])];
                    this.FSystem.DevicesAndBuses.Add(
                        CTool.ToString(tblDevicesAndBuses.Rows[i]["DeviceID"]),
                        CTool.ToString(tblDevicesAndBuses.Rows[i]["BusID"]));
                }
                catch (Exception)
                {
                }
            }

            // This section is intended for restoring control parameters that
            // might have changed after a potential deletion. If parameters
            // were saved to the same file that wasn't changed before creation
            // of this file this wouldn't be necessary.
            for (int j = 0; j < this.FSystem.Controls.Count; ++j)
            {
                // Trace data is restored only for controls whose ID appears in the file's Controls
                // table, so controls that existed before the load keep their state.
                bool isPartOfFile = false;
                for (int i = 0; i < tblControls.Rows.Count; ++i)
                {
                    if (String.Compare(this.FSystem.Controls[j].ID, 
                        CTool.ToString(tblControls.Rows[i]["controlID"]), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        isPartOfFile = true;
                        break;
                    }
                }

                if (this.FSystem.Controls[j].Type == ControlType.Trace && isPartOfFile)
                {
                    DTrace control = (DTrace)this.FSystem.Controls[j];

                    // Need to create datatables for all channelgroups and samples fist!
                    DataView dv = new DataView(tblTraceChannels);
                    // Channels, and groups when present, are set before
                    // ReCreateSamplesTableFromChannels, which builds the sample columns from the
                    // current channels.
                    dv.RowFilter = "controlid = '" + this.FSystem.Controls[j].ID + "'";
                    DataTable oc = dv.ToTable();
                    oc.AcceptChanges();
                    TraceChannels traceChannels = new TraceChannels();
                    traceChannels.FillFromDataTable(oc);
                    control.Channels = traceChannels;

                    if (tblTraceChannelGroups != null)
                    {
                        dv = new DataView(tblTraceChannelGroups);
                        dv.RowFilter = "controlid = '" + this.FSystem.Controls[j].ID + "'";
                        oc = dv.ToTable();
                        oc.AcceptChanges();
                        control.TCGroups = oc;
                    }
                    
                    control.ReCreateSamplesTableFromChannels();

                    dv = new DataView(tblTraceSamples);
                    dv.RowFilter = "controlid = '" + this.FSystem.Controls[j].ID + "'";
                    oc = dv.ToTable();
                    oc.AcceptChanges();

                    // Make tracing records compatible across versions
                    // Generate clean sample table
                    DataTable samples = control.Samples.ConvertToDataTable();

                    // Loop over all loaded records
                    for (int loadRow = 0; loadRow < oc.Rows.Count; ++loadRow)
                    {
                        // Only columns found in both the loaded rows and the fresh sample table
                        // are copied. Saved columns with no match are dropped, and new columns
                        // stay empty.
                        DataRow sampleRow = samples.NewRow();

                        // Copy all colums (same name dat)
                        for (int i = 0; i < oc.Columns.Count; ++i)
                        {
                            if (samples.Columns.Contains(oc.Columns[i].ColumnName))
                            {
                                sampleRow[oc.Columns[i].ColumnName] = oc.Rows[loadRow][oc.Columns[i].ColumnName];
                            }
                        }

                        samples.Rows.Add(sampleRow);
                    }

                    samples.AcceptChanges();

                    // Parse datatable with basic conversions
                    TraceSamples traceSamples = new TraceSamples(string.Empty);
                    // The merged table is parsed into a new TraceSamples, which replaces the
                    // control's samples.
                    traceSamples.FillFromDataTable(samples);
                    control.Samples = traceSamples;

                    // The offline configuration, online configuration and mode tables are
                    // optional, so traces from files without them keep their defaults.
                    if (tblTraceOfflineCfg != null)
                    {
                        dv = new DataView(tblTraceOfflineCfg);
                        dv.RowFilter = "controlid = '" + this.FSystem.Controls[j].ID + "'";
                        oc = dv.ToTable();
                        oc.AcceptChanges();
                        control.TraceOfflineCfg.OpenFromXml(oc);
                    }

                    if (tblTraceOnlineCfg != null)
                    {
                        dv = new DataView(tblTraceOnlineCfg);
                        dv.RowFilter = "controlid = '" + this.FSystem.Controls[j].ID + "'";
                        oc = dv.ToTable();
                        oc.AcceptChanges();
                        control.TraceOnlineCfg.OpenFromXml(oc);
                    }

                    if (tblTraceModes != null)
                    {
                        dv = new DataView(tblTraceModes);
                        dv.RowFilter = "controlid = '" + this.FSystem.Controls[j].ID + "'";
                        oc = dv.ToTable();
                        oc.AcceptChanges();
                        control.TraceMode.OpenFromXml(oc);
                    }
                }
            }

            // Runs after all controls, devices and links exist, because each trace resolves its
            // device to check its channels.
            ValidateUpdateLoadedTraceChannels(this.FSystem);

            return true;
        }

        /// <summary>
        /// For each Trace control whose device resolves, selected channels (Sel "1") are checked
        /// against that device. Any state other than OK switches the channel off, and any state
        /// other than NotFound refreshes its name. So OK keeps the channel on and renames it, and
        /// NotFound switches it off without renaming.
        /// </summary>
        private static void ValidateUpdateLoadedTraceChannels(DSystem aSystem)
        {
            for (int i = 0; i < aSystem.Controls.Count; ++i)
            {
                if (aSystem.Controls[i].FType == ControlType.Trace)
                {
                    DTrace trace = (DTrace)aSystem.Controls[i];
                    DDevice dev = trace.GetDevice();

                    if (dev != null)
                    {
                        for (int j = 0; j < trace.Channels.Count; ++j)
                        {
                            TraceChannelItem traceChannel = trace.Channels[j];

                            if (traceChannel.Sel == "1")
                            {
                                TraceChannelItem.TCItemValidityState checkResult =
                                    traceChannel.GetItemValidityState(dev);

                                if (checkResult != TraceChannelItem.TCItemValidityState.TCItemVState_OK)
                                {
                                    trace.ChannelOff(traceChannel.ChID);
                                }

                                if (checkResult != TraceChannelItem.TCItemValidityState.TCItemVState_NotFound)
                                {
                                    trace.UpdateChannelName(traceChannel.ChID);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the DataSet for one save mode. Full and Snapshot write every table. DriveUnit
        /// writes the drive unit that matches component, its links, and the device and control data
        /// selected below. Device, ODGroup, Trace and TraceCopy write only data tied to component.
        /// Any other mode returns just the configuration rows and empty tables.
        /// </summary>
        private DataSet InternalSave(SystemSaveMode savingSystemSaveMode, DComponent component = null)
        {
            DataSet dsSaveData = this.CreateTables(savingSystemSaveMode);

            // Find id of not local Devices (to find mathcing data from control data)
            List<string> controlIDs = new List<string>();
            // controlIDs first holds the upper-case IDs of the devices that have a drive unit
            // link. These IDs choose devices and bus links, and the list is later replaced by the
            // IDs of the controls chosen for saving.
            for (int i = 0; i < this.FSystem.DriveUnitsAndDevices.Count; ++i)
            {
                DDriveUnitsAndDevicesData driveUnitAndDevice = this.FSystem.DriveUnitsAndDevices[i];
                controlIDs.Add(driveUnitAndDevice.DeviceID.ToUpper());
            }

            switch (savingSystemSaveMode)
            {
                case SystemSaveMode.Full:
                case SystemSaveMode.Snapshot:
                    this.InternalSavePopulatePanels(savingSystemSaveMode, dsSaveData);
                    this.InternalSavePopulateBoards(savingSystemSaveMode, dsSaveData);
                    this.InternalSavePopulateBusesAndBoards(dsSaveData);
                    this.InternalSavePopulateBuses(savingSystemSaveMode, dsSaveData);
                    this.InternalSavePopulateDevicesAndBuses(controlIDs, dsSaveData);

                    // Returns the ID of the last drive unit written, which the link step uses as
                    // its filter. That filter applies only in DriveUnit mode, so in Full mode
                    // every link is written.
                    string driveUnitId = this.InternalSavePopulateDriveUnits(savingSystemSaveMode, component?.ID, dsSaveData);
                    this.InternalSavePopulateDriveUnitsAndDevices(savingSystemSaveMode, driveUnitId, dsSaveData);
                    break;
                case SystemSaveMode.DriveUnit:
                    driveUnitId = this.InternalSavePopulateDriveUnits(savingSystemSaveMode, component?.ID, dsSaveData);
                    this.InternalSavePopulateDriveUnitsAndDevices(savingSystemSaveMode, driveUnitId, dsSaveData);
                    break;
                case SystemSaveMode.Device:
                case SystemSaveMode.ODGroup:
                case SystemSaveMode.TraceCopy:
                case SystemSaveMode.Trace:
                    break;
                default:
                    return dsSaveData;
            }

            // Devices are written in every mode that reaches this point, selected inside the
            // method by mode and component.
            this.InternalSavePopulateDevices(savingSystemSaveMode, component?.ID, controlIDs, dsSaveData);

            bool saveForTrace = false;
            int indexOfControlToSave = -1;
            // saveForTrace is set only when component is a Trace control and the mode is Trace or
            // TraceCopy. indexOfControlToSave then points at that control.
            if (component != null)
            {
                int indexOfMatchingControlComponent = this.FSystem.Controls.IndexOf(component.ID);
                if (indexOfMatchingControlComponent != -1 
                    && this.FSystem.Controls[indexOfMatchingControlComponent].Type == ControlType.Trace)
                {
                    DTrace trace = (DTrace)this.FSystem.Controls[indexOfMatchingControlComponent];
                    if (component.ID == trace.FID)
                    {
                        if (savingSystemSaveMode == SystemSaveMode.TraceCopy ||
                            savingSystemSaveMode == SystemSaveMode.Trace)
                        {
                            saveForTrace = true;
                            indexOfControlToSave = indexOfMatchingControlComponent;
                        }
                    }
                }
            }

            // From here on, controlIDs holds the upper-case IDs of the controls whose device links
            // were written, and the control and trace steps select by this list.
            controlIDs = this.InternalSavePopulateControlsAndDevices(
                savingSystemSaveMode, controlIDs, component?.ID, saveForTrace, dsSaveData);

            this.InternalSavePopulateControls(savingSystemSaveMode, controlIDs, saveForTrace, indexOfControlToSave, dsSaveData);
            this.InternalSavePopulateTrace(savingSystemSaveMode, controlIDs, saveForTrace, indexOfControlToSave, dsSaveData);

            return dsSaveData;
        }

        private void InternalSavePopulateTrace(SystemSaveMode savingSystemSaveMode, List<string> controlIDs, 
            bool saveForTrace, int indexOfControlToSave, DataSet dtsResult)
        {
            DataTable tblTraceChannels = dtsResult.Tables[TraceChannelsTablename];
            DataTable tblTraceChannelGroups = dtsResult.Tables[TraceChannelGroupsTablename];
            DataTable tblTraceSamples = dtsResult.Tables[TraceSamplesTablename];
            DataTable tblTraceOfflineCfg = dtsResult.Tables[TraceOfflineCfgTablename];
            DataTable tblTraceOnlineCfg = dtsResult.Tables[TraceOnlineCfgTablename];
            DataTable tblTraceModes = dtsResult.Tables[TraceModesTablename];

            // Save only an specific Trace. Skip this section for other saving modes.
            for (int controlIndex = 0; controlIndex < this.FSystem.Controls.Count; ++controlIndex)
            {
                // A trace is written in Full and Snapshot modes, in DriveUnit and Device modes
                // when its ID is in controlIDs, and in the trace modes only when it is the chosen
                // control. ODGroup writes no trace data.
                if (savingSystemSaveMode != SystemSaveMode.DriveUnit &&
                    savingSystemSaveMode != SystemSaveMode.Device &&
                    savingSystemSaveMode != SystemSaveMode.ODGroup &&
                    savingSystemSaveMode != SystemSaveMode.TraceCopy &&
                    savingSystemSaveMode != SystemSaveMode.Trace ||
                    (savingSystemSaveMode == SystemSaveMode.DriveUnit && 
                        controlIDs.Contains(
                            this.FSystem.Controls[controlIndex].ID.ToUpper()) ||
                    savingSystemSaveMode == SystemSaveMode.Device && 
                        controlIDs.Contains(
                            this.FSystem.Controls[controlIndex].ID.ToUpper()) ||
                    saveForTrace && controlIndex == indexOfControlToSave))
                {
                    if (this.FSystem.Controls[controlIndex].Type == ControlType.Trace)
                    {
                        DTrace trace = (DTrace)this.FSystem.Controls[controlIndex];
                        // Merge matches the trace's own tables with these tables by table and
                        // column name, so the converted tables have to use the layout created in
                        // CreateTables.
                        tblTraceChannels.Merge(trace.Channels.ConvertToDataTable());
                        tblTraceChannelGroups.Merge(trace.TCGroups);
                        tblTraceSamples.Merge(trace.Samples.ConvertToDataTable());
                        trace.TraceOfflineCfg.SaveToXml(tblTraceOfflineCfg);
                        trace.TraceOnlineCfg.SaveToXml(tblTraceOnlineCfg);
                        trace.TraceMode.SaveToXml(tblTraceModes);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one row per chosen control; ReaderWriter controls are skipped in every mode. The
        /// selection matches the trace tables, so each written control has its trace data beside
        /// it.
        /// </summary>
        private void InternalSavePopulateControls(SystemSaveMode savingSystemSaveMode, List<string> controlIDs,
            bool saveForTrace, int indexOfControlToSave, DataSet dtsResult)
        {
            DataTable tblControls = dtsResult.Tables[ControlsTablename];

            for (int i = 0; i < this.FSystem.Controls.Count; ++i)
            {
                if (this.FSystem.Controls[i].Type != ControlType.ReaderWriter) // NotSupported
                {
                    if (savingSystemSaveMode != SystemSaveMode.DriveUnit &&
                        savingSystemSaveMode != SystemSaveMode.Device &&
                        savingSystemSaveMode != SystemSaveMode.ODGroup &&
                        savingSystemSaveMode != SystemSaveMode.TraceCopy &&
                        savingSystemSaveMode != SystemSaveMode.Trace ||
                        (savingSystemSaveMode == SystemSaveMode.DriveUnit &&
                        controlIDs.Contains(
                        this.FSystem.Controls[i].ID.ToUpper()) ||
                        savingSystemSaveMode == SystemSaveMode.Device &&
                        controlIDs.Contains(
                        this.FSystem.Controls[i].ID.ToUpper()) ||
                        saveForTrace && i == indexOfControlToSave))
                    {
                        DataRow row = tblControls.NewRow();
                        row.BeginEdit();
                        row["ControlID"] = this.FSystem.Controls[i].ID;
                        row["ControlName"] = this.FSystem.Controls[i].Name;
                        row["ControlType"] = DControl.ControlTypeName(this.FSystem.Controls[i].Type);
                        // The snapshot flag lets each control vary the XML it returns for
                        // comparison snapshots.
                        row["ControlXml"] = this.FSystem.Controls[i].GetControlXml(
                            savingSystemSaveMode == SystemSaveMode.Snapshot);
                        row.EndEdit();
                        tblControls.Rows.Add(row);
                    }
                }
            }
            tblControls.AcceptChanges();
        }

        /// <summary>
        /// Chooses link rows by mode: all in Full and Snapshot, links of devices in the given list
        /// in DriveUnit, links of componentId in Device, and the chosen trace's link in the trace
        /// modes. Returns the upper-case control IDs of the written links. The control and trace
        /// steps save only controls on this list.
        /// </summary>
        private List<string> InternalSavePopulateControlsAndDevices(SystemSaveMode savingSystemSaveMode, 
            List<string> notScriptLocalDeviceIDs, string componentId, bool saveForTrace, DataSet dtsResult)
        {
            DataTable tblControlsAndDevices = dtsResult.Tables[ControlsAndDevicesTablename];
            List<string> controlIDs = new List<string>();
            for (int i = 0; i < this.FSystem.ControlsAndDevices.Count; ++i)
            {
                if (savingSystemSaveMode != SystemSaveMode.DriveUnit &&
                    savingSystemSaveMode != SystemSaveMode.Device &&
                    savingSystemSaveMode != SystemSaveMode.ODGroup &&
                    savingSystemSaveMode != SystemSaveMode.TraceCopy &&
                    savingSystemSaveMode != SystemSaveMode.Trace ||
                    (savingSystemSaveMode == SystemSaveMode.DriveUnit &&
                    notScriptLocalDeviceIDs.Contains(
                    this.FSystem.ControlsAndDevices[i].DeviceID.ToUpper()) ||
                    savingSystemSaveMode == SystemSaveMode.Device &&
                    string.Compare(componentId,
                    this.FSystem.ControlsAndDevices[i].DeviceID, StringComparison.OrdinalIgnoreCase) == 0 ||
                    saveForTrace &&
                    this.FSystem.ControlsAndDevices[i].ControlID == componentId))
                {
                    DControlsAndDevicesData controlAndDeviceData = this.FSystem.ControlsAndDevices[i];
                    DataRow row = tblControlsAndDevices.NewRow();
                    row.BeginEdit();
                    row["ControlID"] = controlAndDeviceData.ControlID;
                    row["DeviceID"] = controlAndDeviceData.DeviceID;
                    row.EndEdit();
                    tblControlsAndDevices.Rows.Add(row);
                    controlIDs.Add(controlAndDeviceData.ControlID.ToUpper());
                }
            }

            tblControlsAndDevices.AcceptChanges();
            return controlIDs;
        }

        /// <summary>
        /// Writes device rows plus their OD and SMA data. In Full, Snapshot and DriveUnit modes a
        /// device is written when its ID is in the list; in the component modes, when it matches
        /// componentId.
        /// </summary>
        private void InternalSavePopulateDevices(SystemSaveMode savingSystemSaveMode, string componentId, 
            List<string> nonScriptLocalDeviceIDs, DataSet dtsResult)
        {
            if (savingSystemSaveMode == SystemSaveMode.Trace ||
                savingSystemSaveMode == SystemSaveMode.TraceCopy)
            {
                // In the trace modes componentId is first swapped for the device linked to the
                // trace control, so the device of that trace is the one written.
                componentId = this.FSystem.ControlsAndDevices.GetDeviceOfControl(componentId).DeviceID;
            }

            DataTable tblDevices = dtsResult.Tables[DevicesTablename];

            for (int i = 0; i < this.FSystem.Devices.Count; ++i)
            {
                if (savingSystemSaveMode != SystemSaveMode.Device && 
                    savingSystemSaveMode != SystemSaveMode.ODGroup &&
                    savingSystemSaveMode != SystemSaveMode.Trace &&
                    savingSystemSaveMode != SystemSaveMode.TraceCopy &&
                    nonScriptLocalDeviceIDs.Contains(this.FSystem.Devices[i].ID.ToUpper()) ||
                    (savingSystemSaveMode == SystemSaveMode.Device || savingSystemSaveMode == SystemSaveMode.Trace ||
                    savingSystemSaveMode == SystemSaveMode.TraceCopy || savingSystemSaveMode == SystemSaveMode.ODGroup) &&
                    string.Compare(componentId,
                    this.FSystem.Devices[i].ID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // if not exporting only current object dictionary group
                    if (savingSystemSaveMode != SystemSaveMode.ODGroup)
                    {
                        DataRow row = tblDevices.NewRow();
                        row.BeginEdit();
                        row["DeviceID"] = this.FSystem.Devices[i].ID;
                        row["DeviceName"] = this.FSystem.Devices[i].Name;
                        row["DeviceDataXml"] = this.FSystem.Devices[i].GetDeviceDataXmlString(
                            savingSystemSaveMode == SystemSaveMode.Snapshot);
                        row["NodeID"] = this.FSystem.Devices[i].NodeID;
                        row["TimerOD"] = this.FSystem.Devices[i].TimerOD;
                        row["TimerSMA"] = this.FSystem.Devices[i].TimerSMA;
                        row["DeviceXmlPath"] = this.FSystem.Devices[i].DeviceXmlPath;
                        row["DeviceXmlModified"] = this.FSystem.Devices[i].DeviceXmlModified;
                        row.EndEdit();
                        tblDevices.Rows.Add(row);
                    }

                    this.InternalSavePopulateObjectDictionaryEntries(i, dtsResult);
                    this.InternalSavePopulateObjectDictionaryGroups(i, dtsResult);

                    // if not exporting only current object dictionary group
                    if (savingSystemSaveMode != SystemSaveMode.ODGroup)
                    {
                        this.InternalSavePopulateSpecialMemoryAccessObjects(i, dtsResult);
                        this.InternalSavePopulateSpecialMemoryAccessObjectsGroups(i, dtsResult);
                    }
                }
            }
            tblDevices.AcceptChanges();
        }

        private void InternalSavePopulateSpecialMemoryAccessObjectsGroups(int deviceIndex, DataSet dtsResult)
        {
            // Copies the device's SMA group rows column by column into the DataSet table. Every
            // source column has to exist in the target, whose columns come from GroupFields, or
            // the assignment throws. The using block disposes the table that the Groups property
            // returned.
            DataTable tblSpecialMemoryAccessObjectsGroup = dtsResult.Tables[SpecialMemoryAccessObjectsGroupTablename];
            using (DataTable tblSpecialMemoryAccessObjectsDeviceGroup =
                this.FSystem.Devices[deviceIndex].SpecialMemoryAccessObjects.Groups)
            {
                // Do copy table records to Dataset records
                for (int row = 0; row < tblSpecialMemoryAccessObjectsDeviceGroup.Rows.Count; ++row)
                {
                    DataRow newRow = tblSpecialMemoryAccessObjectsGroup.NewRow();
                    newRow.BeginEdit();
                    for (int col = 0; col < tblSpecialMemoryAccessObjectsDeviceGroup.Columns.Count; ++col)
                    {
                        // Copy all colums (same name dat)
                        newRow[tblSpecialMemoryAccessObjectsDeviceGroup.Columns[col].ColumnName] =
                            tblSpecialMemoryAccessObjectsDeviceGroup.Rows[row][
                            tblSpecialMemoryAccessObjectsDeviceGroup.Columns[col].ColumnName];
                    }

                    newRow.EndEdit();
                    tblSpecialMemoryAccessObjectsGroup.Rows.Add(newRow);
                }

                tblSpecialMemoryAccessObjectsGroup.AcceptChanges();
            }
        }

        private void InternalSavePopulateSpecialMemoryAccessObjects(int deviceIndex, DataSet dtsResult)
        {
            // Copies the device's SMA rows by column name and rewrites REAL32 values in invariant
            // form. A file written on one culture then parses on another.
            DataTable tblSpecialMemoryAccessObjects = dtsResult.Tables[SpecialMemoryAccessObjectsTablename];
            using (DataTable tblSpecialMemoryAccessObjectsDevice =
                this.FSystem.Devices[deviceIndex].SpecialMemoryAccessObjects.Table)
            {
                // Do copy table records to Dataset records
                for (int row = 0; row < tblSpecialMemoryAccessObjectsDevice.Rows.Count; ++row)
                {
                    DataRow newRow = tblSpecialMemoryAccessObjects.NewRow();
                    newRow.BeginEdit();
                    for (int col = 0; col < tblSpecialMemoryAccessObjectsDevice.Columns.Count; ++col)
                    {
                        // Copy all colums (same name dat)
                        newRow[tblSpecialMemoryAccessObjectsDevice.Columns[col].ColumnName] =
                            tblSpecialMemoryAccessObjectsDevice.Rows[row][
                            tblSpecialMemoryAccessObjectsDevice.Columns[col].ColumnName];
                    }

                    // Invariant convertion for REAL32
                    if (string.Compare(newRow["DataType"].ToString(),
                        SMADataType.REAL32.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        newRow[strValue] = ConvertSingleToInvariant(newRow[strValue].ToString());
                    }

                    newRow.EndEdit();
                    tblSpecialMemoryAccessObjects.Rows.Add(newRow);
                }
            }

            tblSpecialMemoryAccessObjects.AcceptChanges();
        }

        private void InternalSavePopulateObjectDictionaryGroups(int deviceIndex, DataSet dtsResult)
        {
            // Copies the device's OD group rows by column name into the DataSet table. The table
            // that the Groups property returned is disposed after the copy.
            DataTable tblObjectDictionaryGroup = dtsResult.Tables[ObjectDictionaryGroupTablename];
            using (DataTable tblODDeviceGroup = this.FSystem.Devices[deviceIndex].ObjectDictionary.Groups)
            {
                // Do copy table records to Dataset records
                for (int row = 0; row < tblODDeviceGroup.Rows.Count; ++row)
                {
                    DataRow newRow = tblObjectDictionaryGroup.NewRow();
                    newRow.BeginEdit();
                    for (int col = 0; col < tblODDeviceGroup.Columns.Count; ++col)
                    {
                        // Copy all colums (same name dat)
                        newRow[tblODDeviceGroup.Columns[col].ColumnName] =
                            tblODDeviceGroup.Rows[row][tblODDeviceGroup.Columns[col].ColumnName];
                    }

                    newRow.EndEdit();
                    tblObjectDictionaryGroup.Rows.Add(newRow);
                }
                tblObjectDictionaryGroup.AcceptChanges();
            }
        }

        private void InternalSavePopulateObjectDictionaryEntries(int deviceIndex, DataSet dtsResult)
        {
            // Copies the device's OD rows, adding the DeviceID that the device's own table lacks.
            // REAL32 and REAL64 values are rewritten in invariant form, which Open reverses.
            DataTable tblObjectDictionary = dtsResult.Tables[ObjectDictionaryTablename];
            using (DataTable tblODDevice = this.FSystem.Devices[deviceIndex].ObjectDictionary.Table)
            {
                // Do copy table records to Dataset records
                for (int row = 0; row < tblODDevice.Rows.Count; ++row)
                {
                    DataRow newRow = tblObjectDictionary.NewRow();
                    newRow.BeginEdit();
                    newRow["DeviceID"] = this.FSystem.Devices[deviceIndex].ID;
                    for (int col = 0; col < tblODDevice.Columns.Count; ++col)
                    {
                        // Copy all colums (same name dat)
                        newRow[tblODDevice.Columns[col].ColumnName] = tblODDevice.Rows[row][tblODDevice.Columns[col].ColumnName];
                    }

                    // Invariant convertion for REAL32 and REAL64
                    if (string.Compare(newRow["DataType"].ToString(),
                        ODDataType.REAL32.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        newRow[strValue] = ConvertSingleToInvariant(newRow[strValue].ToString());
                    }
                    else if (string.Compare(newRow["DataType"].ToString(),
                        ODDataType.REAL64.ToString(), StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        newRow[strValue] = ConvertDoubleToInvariant(newRow[strValue].ToString());
                    }

                    newRow.EndEdit();
                    tblObjectDictionary.Rows.Add(newRow);
                }

                tblObjectDictionary.AcceptChanges();
            }
        }

        private void InternalSavePopulateDriveUnitsAndDevices(SystemSaveMode savingSystemSaveMode, 
            string driveUnitId, DataSet dtsResult)
        {
            // Writes every drive unit link, except in DriveUnit mode, where only links of
            // driveUnitId are kept.
            DataTable tblDriveUnitsAndDevices = dtsResult.Tables[DriveUnitsAndDevicesTablename];
            for (int i = 0; i < this.FSystem.DriveUnitsAndDevices.Count; ++i)
            {
                if (savingSystemSaveMode != SystemSaveMode.DriveUnit ||
                    string.Compare(driveUnitId,
                    this.FSystem.DriveUnitsAndDevices[i].DriveUnitID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    DDriveUnitsAndDevicesData driveUnitAndDeviceData = this.FSystem.DriveUnitsAndDevices[i];
                    DataRow row = tblDriveUnitsAndDevices.NewRow();
                    row.BeginEdit();
                    row["DriveUnitID"] = driveUnitAndDeviceData.DriveUnitID;
                    row["DeviceID"] = driveUnitAndDeviceData.DeviceID;
                    row.EndEdit();
                    tblDriveUnitsAndDevices.Rows.Add(row);
                }
            }

            tblDriveUnitsAndDevices.AcceptChanges();
        }

        private string InternalSavePopulateDriveUnits(SystemSaveMode savingSystemSaveMode, 
            string driveUnitId, DataSet dtsResult)
        {
            // Writes every drive unit, or in DriveUnit mode only the one matching driveUnitId,
            // ignoring case. Returns the ID of the last one written, or null if none matched.
            DataTable tblDriveUnits = dtsResult.Tables[DriveUnitsTablename];
            string lastDriveUnitId = null;
            for (int i = 0; i < this.FSystem.DriveUnits.Count; ++i)
            {
                if (savingSystemSaveMode != SystemSaveMode.DriveUnit ||
                    string.Compare(driveUnitId,
                    this.FSystem.DriveUnits[i].ID, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    lastDriveUnitId = this.FSystem.DriveUnits[i].ID;
                    DataRow row = tblDriveUnits.NewRow();
                    row.BeginEdit();
                    row["DriveUnitID"] = this.FSystem.DriveUnits[i].ID;
                    row["DriveUnitName"] = this.FSystem.DriveUnits[i].Name;
                    row["DriveUnitData"] = this.FSystem.DriveUnits[i].GetData(
                        savingSystemSaveMode == SystemSaveMode.Snapshot);
                    row.EndEdit();
                    tblDriveUnits.Rows.Add(row);
                }
            }

            tblDriveUnits.AcceptChanges();
            return lastDriveUnitId;
        }

        private void InternalSavePopulateDevicesAndBuses(List<string> notScriptLocalDeviceIDs, DataSet dtsResult)
        {
            // Writes only bus links of devices in the given list, so devices without a drive unit
            // link lose their bus links in the file.
            DataTable tblDevicesAndBuses = dtsResult.Tables[DevicesAndBusesTablename];
            for (int i = 0; i < this.FSystem.DevicesAndBuses.Count; ++i)
            {
                DDevicesAndBusesData deviceAndBusData = this.FSystem.DevicesAndBuses[i];
                if (notScriptLocalDeviceIDs.Contains(deviceAndBusData.DeviceID.ToUpper()))
                {
                    DataRow row = tblDevicesAndBuses.NewRow();
                    row.BeginEdit();
                    row["DeviceID"] = deviceAndBusData.DeviceID;
                    row["BusID"] = deviceAndBusData.BusID;
                    row.EndEdit();
                    tblDevicesAndBuses.Rows.Add(row);
                }
            }

            tblDevicesAndBuses.AcceptChanges();
        }

        private void InternalSavePopulateBuses(SystemSaveMode savingSystemSaveMode, DataSet dtsResult)
        {
            // Writes every bus with its protocol name and its XML, which depends on the snapshot
            // flag.
            DataTable tblBuses = dtsResult.Tables[BusesTablename];

            for (int i = 0; i < this.FSystem.Buses.Count; ++i)
            {
                DataRow row = tblBuses.NewRow();
                row.BeginEdit();
                row["BusID"] = this.FSystem.Buses[i].ID;
                row["BusName"] = this.FSystem.Buses[i].Name;
                row["ProtocolType"] = DBus.ProtocolTypeName(this.FSystem.Buses[i].Type);
                row["BusXml"] = this.FSystem.Buses[i].GetBusXml(savingSystemSaveMode == SystemSaveMode.Snapshot);
                row.EndEdit();
                tblBuses.Rows.Add(row);
            }

            tblBuses.AcceptChanges();
        }

        private void InternalSavePopulateBusesAndBoards(DataSet dtsResult)
        {
            // Writes every bus-to-board link as it stands, including the port number that Open
            // later matches against the saved ports.
            DataTable tblBusesAndBoards = dtsResult.Tables[BusesAndBoardsTablename];
            for (int i = 0; i < this.FSystem.BusesAndBoards.Count; ++i)
            {
                DBusesAndBoardsData babData = this.FSystem.BusesAndBoards[i];
                DataRow row = tblBusesAndBoards.NewRow();
                row.BeginEdit();
                row["BusID"] = babData.BusID;
                row["BoardID"] = babData.BoardID;
                row["PortNo"] = babData.PortNo;
                row.EndEdit();
                tblBusesAndBoards.Rows.Add(row);
            }

            tblBusesAndBoards.AcceptChanges();
        }

        private void InternalSavePopulateBoards(SystemSaveMode savingSystemSaveMode, DataSet dtsResult)
        {
            // Each board row is followed by its hardware port rows. PortNumber stores
            // NumberOfPorts, which Open compares after adding the first port.
            DataTable tblBoards = dtsResult.Tables[BoardsTablename];
            DataTable tblHardwarePorts = dtsResult.Tables[HardwarePortsTablename];

            for (int i = 0; i < this.FSystem.Boards.Count; ++i)
            {
                DataRow row = tblBoards.NewRow();
                row.BeginEdit();
                row["BoardID"] = this.FSystem.Boards[i].ID;
                row["BoardName"] = this.FSystem.Boards[i].Name;
                row["BoardType"] = DBoard.BoardTypeName(this.FSystem.Boards[i].Type);
                row["HardwareID"] = this.FSystem.Boards[i].HardwareID;
                row["PortNumber"] = this.FSystem.Boards[i].NumberOfPorts;
                row["BoardXml"] = this.FSystem.Boards[i].GetBoardXml(savingSystemSaveMode == SystemSaveMode.Snapshot);
                row.EndEdit();
                tblBoards.Rows.Add(row);

                this.InternalSavePopulateHardwarePorts(tblHardwarePorts, i);
            }

            tblBoards.AcceptChanges();
        }

        private void InternalSavePopulateHardwarePorts(DataTable tblHardwarePorts, int boardIndex)
        {
            // One row per hardware port, in collection order. That order is the one Open restores
            // through PortNumbers.
            for (int i = 0; i < this.FSystem.Boards[boardIndex].HardwarePorts.Count; ++i)
            {
                DataRow row = tblHardwarePorts.NewRow();
                row.BeginEdit();
                row["BoardID"] = this.FSystem.Boards[boardIndex].ID;
                row["PortNo"] = this.FSystem.Boards[boardIndex].HardwarePorts[i].PortNo;
                row["BaudRate"] = this.FSystem.Boards[boardIndex].HardwarePorts[i].BaudRate;
                row.EndEdit();
                tblHardwarePorts.Rows.Add(row);
            }

            tblHardwarePorts.AcceptChanges();
        }

        private void InternalSavePopulatePanels(SystemSaveMode savingSystemSaveMode, DataSet dtsResult)
        {
            // Writes every panel with its XML. Panels appear only in Full and Snapshot saves.
            DataTable tblPanels = dtsResult.Tables[PanelsTablename];

            for (int i = 0; i < this.FSystem.Panels.Count; ++i)
            {
                DataRow row = tblPanels.NewRow();
                row.BeginEdit();
                row["PanelID"] = this.FSystem.Panels[i].ID;
                row["PanelName"] = this.FSystem.Panels[i].Name;
                row["PanelXml"] = this.FSystem.Panels[i].GetPanelXmlString(
                    savingSystemSaveMode == SystemSaveMode.Snapshot);
                row.EndEdit();
                tblPanels.Rows.Add(row);
            }

            tblPanels.AcceptChanges();
        }

        #region Invariant conversions
        /// <summary>
        /// G9 gives enough digits for any float to parse back to the same value. Example: 0.1f is
        /// written as 0.100000001.
        /// </summary>
        private static string ConvertSingleToInvariant(string value)
        {
            return CTool.ToSingle(value).ToString("G9", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the invariant text written on save and returns it in the form CTool.ToString
        /// produces. Text that does not parse throws a FormatException.
        /// </summary>
        private static string ConvertBackSingleToInvariant(string value)
        {
            return CTool.ToString(float.Parse(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// G17 gives enough digits for any double to parse back to the same value. Example: 0.1 is
        /// written as 0.10000000000000001.
        /// </summary>
        private static string ConvertDoubleToInvariant(string value)
        {
            return CTool.ToDouble(value).ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reverses ConvertDoubleToInvariant on load in the same way as the float version.
        /// </summary>
        private static string ConvertBackDoubleToInvariant(string value)
        {
            return CTool.ToString(double.Parse(value, CultureInfo.InvariantCulture));
        }
        #endregion

        /// <summary>
        /// Saves xml file that represents most of the SDT-system's data.
        /// </summary>
        /// <param name="filename">File name to save data to.</param>
        /// <param name="saving">SystemSaveMode enumeration value.</param>
        /// <param name="component">Component to be saved.</param>
        public void Save(string filename, SystemSaveMode saving, DComponent component)
        {
            // The built DataSet replaces the loaded one. WriteSchema embeds the schema, so
            // ReadSchema in Open restores column types and keys.
            this.dtsLoadedAppData = this.InternalSave(saving, component);
            this.dtsLoadedAppData.WriteXml(filename, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Represents snapshot of the current status of the program.
        /// </summary>
        public void Snapshot()
        {
            // Serializes a Snapshot-mode build to a string without the schema and keeps it for
            // SnapshotCheck. The snapshot flag passed to each component's XML method lets it shape
            // what is compared.
            StringWriter sw = new StringWriter();

            try
            {
                this.dtsLoadedAppData = this.InternalSave(SystemSaveMode.Snapshot);
                this.dtsLoadedAppData.WriteXml(sw);
                this.SnapshotString = sw.ToString();
            }
            finally
            {
                // Closed in finally, so the writer is released even when building or writing
                // throws.
                sw.Close();
            }
        }

        /// <summary>
        /// Compares given system to the snapshot state.
        /// </summary>
        /// <returns>True if system is same as the last snapshot. Otherwise false.</returns>
        public bool SnapshotCheck()
        {
            // Rebuilds the same serialization and compares it exactly with the stored string, so
            // any difference in row order or value text counts as a change. Before the first
            // Snapshot the stored string is null, so the result is false. Each call also replaces
            // the held DataSet.
            StringWriter sw = new StringWriter();

            try
            {
                this.dtsLoadedAppData = this.InternalSave(SystemSaveMode.Snapshot);
                this.dtsLoadedAppData.WriteXml(sw);
                return sw.ToString() == this.SnapshotString;
            }
            finally
            {
                sw.Close();
            }
        }
    }
}
