using System;
using System.IO;
using System.Linq;
using System.Threading;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// The system file. The board is a CANopen gateway board, whose port starts without a driver,
    /// so these tests leave the PCAN stand-in alone.
    /// </summary>
    public class SystemFileTests : IDisposable
    {
        /// <summary>
        /// The panel holds one item, which the full round-trip test expects as a PanelItemCount of
        /// 1.
        /// </summary>
        private const string PanelXml = "<Panel><PanelItem ID='I1'><PanelItemExportData><isStarterCompatible>false</isStarterCompatible>"
            + "<scriptText><![CDATA[print('hello')]]></scriptText><scriptName>hello.py</scriptName><name>Hello</name></PanelItemExportData></PanelItem></Panel>";

        /// <summary>
        /// GetTempFileName creates an empty file at this path, which Save then overwrites and
        /// Dispose deletes.
        /// </summary>
        private readonly string file = Path.GetTempFileName();
        /// <summary>
        /// These version strings are the ones LoadOnlyVersions must read back from a saved file.
        /// </summary>
        private readonly DSystem system = new DSystem("2", "5", "7", "1");
        /// <summary>
        /// A second system receives what is opened, so the saved data is compared with a system
        /// that did not build it. Its own version stays 1.0.0.0.
        /// </summary>
        private readonly DSystem opened = new DSystem("1", "0", "0", "0");
        private readonly DDriveUnit driveUnit;
        private readonly DDevice device;

        public SystemFileTests()
        {
            driveUnit = system.DriveUnits.Add("DU1", "Axis 1");
            device = system.Devices.Add(driveUnit, system.DriveUnitsAndDevices);
            // The device must also be linked to its drive unit. The import tests find devices
            // through this link.
            system.DriveUnitsAndDevices.Add(driveUnit.ID, device.ID);
            device.NodeID = 5;
            device.LoadFromXMLFile(File.ReadAllText(CanSystem.DeviceXmlFile), true);
        }

        public void Dispose()
        {
            // Clears both systems fully before the temp file is deleted, so nothing is left over
            // into the next test's instance.
            system.Clear(SystemSaveMode.Full);
            opened.Clear(SystemSaveMode.Full);
            File.Delete(file);
        }

        private static string Value(DDevice device, string index)
        {
            // Reads the value column of subindex 0 of the given index.
            return device.ObjectDictionary.Select(index, "0x00").Rows[0]["value"].ToString();
        }

        private void SetValue(string index, string value)
        {
            // SetValue addresses the row by its rowID, so the rowID is looked up first from index
            // and subindex 0.
            device.ObjectDictionary.SetValue(device.ObjectDictionary.Select(index, "0x00").Rows[0]["rowID"].ToString(), value);
        }

        [Fact]
        public void SavedSystemOpensWithAllItHeld()
        {
            DBoard board = system.Boards.Add("B1", "Gateway", BoardType.CANopen, "0", "1", "", false);
            board.PortNumbers = new[] { "1" };
            // The port is added with baud rate 250. An empty error string means it was accepted.
            board.HardwarePorts.Add("1", "250", SemiAutomaticConnection.None, out string portError);
            Assert.Equal("", portError);
            system.Buses.Add("BUS1", "CAN1", ProtocolType.CANOpen);
            // The links follow an order: the bus must exist before a board or device is linked to
            // it.
            system.BusesAndBoards.Add("BUS1", "B1", "1");
            system.DevicesAndBuses.Add(device.ID, "BUS1");
            SetValue("0x2004", "4711");
            SetValue("0x2001", "1.25");
            DTrace trace = new DTrace(system, "T1", "Trace 1", "");
            system.Controls.Add(trace);
            system.ControlsAndDevices.Add("T1", device.ID);
            trace.AddNewChannelRowEx("ODEntry", "0x2000", "0x00", "", "", "Speed", "INT16", "", "Dec", "1", "0", "Blue");
            system.Panels.Add("P1", "Panel 1").SetPanelXmlString(PanelXml, system.DriveUnits, system.Devices);

            // A full save writes boards, ports, buses, drive units, devices with their values,
            // controls and panels. Every assert below checks one of these in the opened copy.
            system.Save(file, SystemSaveMode.Full);
            opened.Open(file, SystemSaveMode.Full, out string error, null);

            Assert.Equal("", error);
            DBoard openedBoard = opened.Boards[opened.Boards.IndexOf("B1")];
            Assert.Equal(("Gateway", BoardType.CANopen), (openedBoard.Name, openedBoard.Type));
            Assert.Equal(("1", "250"), (openedBoard.HardwarePorts[0].PortNo, openedBoard.HardwarePorts[0].BaudRate));
            Assert.Equal(("CAN1", ProtocolType.CANOpen), (opened.Buses["BUS1"].Name, opened.Buses["BUS1"].Type));
            Assert.Equal("BUS1", Assert.Single(opened.BusesAndBoards.SelectBuses("B1", "1")).BusID);
            Assert.Equal("Axis 1", opened.DriveUnits["DU1"].Name);
            Assert.Equal("DU1", opened.DriveUnitsAndDevices.GetDriveUnitOfDevice(device.ID).DriveUnitID);

            DDevice openedDevice = opened.Devices[device.ID];
            Assert.Equal(("Device 1", 5), (openedDevice.Name, openedDevice.NodeID));
            // The opened device's XML must equal the original's, not just its name and node.
            Assert.Equal(device.GetDeviceXml(), openedDevice.GetDeviceXml());
            Assert.Equal("4711", Value(openedDevice, "0x2004"));
            Assert.Equal("1.25", Value(openedDevice, "0x2001"));
            Assert.Equal("BUS1", Assert.Single(opened.DevicesAndBuses.SelectBuses(device.ID)).BusID);

            DTrace openedTrace = Assert.IsType<DTrace>(opened.Controls["T1"]);
            Assert.Equal("Trace 1", openedTrace.Name);
            Assert.Equal("0x2000", openedTrace.Channels[0].Index);
            Assert.Equal(device.ID, opened.ControlsAndDevices.GetDeviceOfControl("T1").DeviceID);
            Assert.Equal(("Panel 1", 1), (opened.Panels[0].Name, opened.Panels[0].PanelItemCount));
        }

        [Theory]
        [InlineData(NameConflictEventArgs.NameConflictResolveModes.RenameNew, "Device 1,Imported", true)]
        [InlineData(NameConflictEventArgs.NameConflictResolveModes.ReplaceExisting, "Device 1", false)]
        [InlineData(NameConflictEventArgs.NameConflictResolveModes.Cancel, "Device 1", true)]
        public void DeviceImportWithATakenNameTakesTheAnswerGiven(NameConflictEventArgs.NameConflictResolveModes answer, string names, bool originalKept)
        {
            SetValue("0x2004", "4711");
            // The file holds only this device. Opening it into the same drive unit makes the name
            // Device 1 clash with the existing device, which raises the conflict event.
            system.Save(file, SystemSaveMode.Device, device);
            NameConflictEventArgs conflict = null;
            system.OnSystemMessage += (sender, e) =>
            {
                // The handler answers with the mode under test and offers Imported as the new
                // name.
                conflict = e as NameConflictEventArgs;
                conflict.Solution = answer;
                conflict.NewName = "Imported";
            };

            system.Open(file, SystemSaveMode.Device, out string error, driveUnit);

            Assert.Equal(("Device 1", "Device 1"), (conflict.ComponentNameFromNewData, conflict.ComponentNameFromOldData));
            DDevice[] inDriveUnit = system.DriveUnitsAndDevices.SelectDevices(driveUnit.ID).Select(d => system.Devices[d.DeviceID]).ToArray();
            // Names are sorted before joining. RenameNew gives Device 1,Imported. ReplaceExisting
            // and Cancel leave a single Device 1, but only Cancel keeps the original object.
            Assert.Equal(names, string.Join(",", inDriveUnit.Select(d => d.Name).OrderBy(n => n)));
            Assert.Equal(originalKept, inDriveUnit.Contains(device));
            // Whichever device survives carries the saved value 4711.
            Assert.All(inDriveUnit, d => Assert.Equal("4711", Value(d, "0x2004")));
        }

        [Fact]
        public void DriveUnitReplacedOnImportTakesAllItsDevicesAlong()
        {
            DDevice second = system.Devices.Add(driveUnit, system.DriveUnitsAndDevices);
            system.DriveUnitsAndDevices.Add(driveUnit.ID, second.ID);
            system.Save(file, SystemSaveMode.DriveUnit, driveUnit);
            // Each conflict is answered with ReplaceExisting, so the imported drive unit replaces
            // DU1.
            system.OnSystemMessage += (sender, e) =>
                ((NameConflictEventArgs)e).Solution = NameConflictEventArgs.NameConflictResolveModes.ReplaceExisting;

            system.Open(file, SystemSaveMode.DriveUnit, out string error, null);

            Assert.Equal("", error);
            Assert.Equal(1, system.DriveUnits.Count);
            // One drive unit and two devices remain, and neither old device ID is found. The
            // replaced drive unit took its devices with it, and the imported ones carry other IDs.
            Assert.Equal(2, system.Devices.Count);
            Assert.Null(system.Devices.DeviceByID(device.ID));
            Assert.Null(system.Devices.DeviceByID(second.ID));
        }

        [Fact]
        public void DriveUnitGroupNamesKeepTheirLetters()
        {
            // The group and entry names hold non-ASCII letters (ä, ß, µ). They must come back from
            // the file unchanged.
            driveUnit.Data.DriveUnitGroupModel.Add("Drehzahl \u00e4\u00df", device.Name, "0x2000", "0x00", "Speed \u00b5");
            system.Save(file, SystemSaveMode.Full);

            opened.Open(file, SystemSaveMode.Full, out string error, null);

            Assert.Equal("", error);
            DDriveUnit.DriveUnitGroupModel groups = opened.DriveUnits["DU1"].Data.DriveUnitGroupModel;
            Assert.Equal("Drehzahl \u00e4\u00df", Assert.Single(groups.GetGroupNames()));
            Assert.Equal("Speed \u00b5", Assert.Single(groups.GetEntries("Drehzahl \u00e4\u00df")).Name);
        }

        [Fact]
        public void LinkToABusNotAddedYetIsNotKept()
        {
            // A link to a bus that does not exist yet is refused with an exception.
            Assert.ThrowsAny<Exception>(() => system.DevicesAndBuses.Add(device.ID, "BUS1"));
            system.Buses.Add("BUS1", "CAN1", ProtocolType.CANOpen);

            system.DevicesAndBuses.Add(device.ID, "BUS1");

            // Exactly one link exists after the bus is added, so the refused attempt left nothing
            // behind.
            Assert.Equal("BUS1", Assert.Single(system.DevicesAndBuses.SelectBuses(device.ID)).BusID);
            system.DevicesAndBuses.RemoveDevice(device.ID);
            // Removing the device removes every link it had.
            Assert.Equal(0, system.DevicesAndBuses.Count);
        }

        [Fact]
        public void LinkingWhileDevicesAreRemovedDoesNotDeadlock()
        {
            // A separate system, so the threads below do not touch the fixture's systems.
            DSystem linked = new DSystem("1", "0", "0", "0");
            DDevice linkedDevice = linked.Devices.Add("D1", "Device 1");
            linked.Buses.Add("BUS1", "CAN1", ProtocolType.CANOpen);
            DateTime end = DateTime.Now.AddSeconds(1);
            Thread links = new Thread(() =>
            {
                while (DateTime.Now < end)
                {
                    linked.DevicesAndBuses.Add(linkedDevice.ID, "BUS1");
                    linked.DevicesAndBuses.Remove(linkedDevice.ID, "BUS1");
                }
            }) { IsBackground = true };
            Thread devices = new Thread(() =>
            {
                for (int i = 0; DateTime.Now < end; i++)
                {
                    linked.Devices.Remove(linked.Devices.Add("X" + i, "Extra " + i));
                }
            }) { IsBackground = true };
            links.Start();
            devices.Start();

            // A deadlocked system is left alone, since clearing it would block too.
            Assert.True(links.Join(10000) & devices.Join(10000), "Linking and removing devices deadlocked.");
            linked.Clear(SystemSaveMode.Full);
        }

        [Fact]
        public void LoadOnlyVersionsReadsTheFilesVersionsAndNothingElse()
        {
            system.Save(file, SystemSaveMode.Full);

            // LoadOnlyVersions reads only the header. The file's versions and data type are set,
            // while the opened system keeps its own current version, no devices and no file name.
            opened.LoadOnlyVersions(file);

            Assert.Equal(("2", "5", "7", "1"), (opened.LoadedMajor, opened.LoadedMinor, opened.LoadedBuild, opened.LoadedRevision));
            Assert.Equal("SDTEConfiguration", opened.TypeOfData);
            Assert.Equal("1", opened.CurrentMajor);
            Assert.Equal(0, opened.Devices.Count);
            Assert.Null(opened.FileName);
        }
    }
}
