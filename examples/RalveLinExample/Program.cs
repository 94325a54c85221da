/*
 * Drives one CANopen device from the console. Build assembles a board, bus, drive unit and device
 * and starts a reader-writer control. RunScript can then let a Python script act on them, and
 * Transfer sends object dictionary requests and prints each row. The readerWriter field and the
 * responded event are shared by Build, its handler and Transfer, so Build must run before any
 * Transfer. The system is then saved, stopped, cleared and reopened for listing and an online
 * trace.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using CSharpForIP;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using RalveLin;

namespace RalveLinExample
{
    /// <summary>
    /// Builds a system with a PCAN board, a CANopen bus and one device, reads and writes the
    /// device's entries over SDO, saves the system, opens it again and starts an online trace.
    /// Given a Python script, it runs the script on the built system first.
    /// Usage: RalveLinExample.exe device.xml [nodeId [script.py]]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Created in Build and used by Transfer as the ControlID of each request; it is null until
        /// Build has run.
        /// </summary>
        private static DReaderWriter readerWriter;
        /// <summary>
        /// Set by the OnResponse handler and awaited by Transfer. Being an AutoResetEvent, each Set
        /// releases one WaitOne.
        /// </summary>
        private static readonly AutoResetEvent responded = new AutoResetEvent(false);

        public static int Main(string[] args)
        {
            string deviceXml = args.Length > 0 ? args[0] : "device.xml";
            // A node ID argument that is not an integer makes int.Parse throw; without the
            // argument, node 5 is used.
            int nodeId = args.Length > 1 ? int.Parse(args[1]) : 5;
            string systemFile = Path.Combine(Path.GetTempPath(), "RalveLinExample.system");

            DSystem system = new DSystem("1", "0", "0", "0");
            DDevice device = Build(system, deviceXml, nodeId);
            // The script runs on the built system before any of the transfers below.
            if (args.Length > 2)
                RunScript(device, args[2]);

            Console.WriteLine("Read from the device:");
            // Requests one read per row of the dictionary loaded from the device XML. Enum.Parse
            // throws when a row's dataType text is not an ODDataType name.
            Transfer(device, od =>
            {
                foreach (DataRow row in device.ObjectDictionary.Table.Rows)
                    od.AddReadFromBusToTable(row["index"].ToString(), row["subIndex"].ToString(),
                        (ODDataType)Enum.Parse(typeof(ODDataType), row["dataType"].ToString()), "1000", "0", "0", "");
            });

            Console.WriteLine("Write to the device and read back:");
            // Covers four encodings: a 32-bit integer, a 32-bit real, 2^33 (which needs the 64-bit
            // type) and a string.
            Transfer(device, od =>
            {
                od.AddWriteToBus("0x2000", "0x00", "3000", ODDataType.UNSIGNED32, "1000", "");
                od.AddWriteToBus("0x2001", "0x00", "1.25", ODDataType.REAL32, "1000", "");
                od.AddWriteToBus("0x2002", "0x00", "8589934592", ODDataType.UNSIGNED64, "1000", "");
                od.AddWriteToBus("0x2003", "0x00", "Block transfer text", ODDataType.UNICODE_STRING, "1000", "");
            });
            // Reads the four entries back, each requested as UNSIGNED32 whatever type it was
            // written with.
            Transfer(device, od =>
            {
                foreach (string index in new[] { "0x2000", "0x2001", "0x2002", "0x2003" })
                    od.AddReadFromBusToTable(index, "0x00", ODDataType.UNSIGNED32, "1000", "0", "0", "");
            });

            // Saving comes before Stop, because Stop also clears the system's contents.
            system.Save(systemFile, SystemSaveMode.Full);
            Stop(system);

            DSystem opened = new DSystem("1", "0", "0", "0");
            // Open reports problems through errorMessage, which the next line appends only when it
            // is non-empty.
            opened.Open(systemFile, SystemSaveMode.Full, out string errorMessage, null);
            Console.WriteLine("Opened {0}{1}", systemFile, string.IsNullOrEmpty(errorMessage) ? "" : ": " + errorMessage);
            for (int i = 0; i < opened.Boards.Count; i++)
                Console.WriteLine("  board {0} ({1}), ports: {2}", opened.Boards[i].Name, opened.Boards[i].Type, string.Join(", ", opened.Boards[i].PortNumbers));
            for (int i = 0; i < opened.DriveUnits.Count; i++)
                Console.WriteLine("  drive unit {0}", opened.DriveUnits[i].Name);
            for (int i = 0; i < opened.Buses.Count; i++)
                Console.WriteLine("  bus {0} ({1})", opened.Buses[i].Name, opened.Buses[i].Type);
            for (int i = 0; i < opened.Devices.Count; i++)
            {
                Console.WriteLine("  device {0}, node {1}", opened.Devices[i].Name, opened.Devices[i].NodeID);
                foreach (DataRow row in opened.Devices[i].ObjectDictionary.Table.Rows)
                    Console.WriteLine("    {0} {1} = {2}", row["index"], row["name"], row["value"]);
            }

            // The trace is linked to the reopened system's first device through
            // ControlsAndDevices. A failing StartOnline is only printed, and the system is still
            // stopped.
            DTrace trace = new DTrace(opened, Guid.NewGuid().ToString().ToUpper(), "Trace", "");
            opened.Controls.Add(trace);
            opened.ControlsAndDevices.Add(trace.ID, opened.Devices[0].ID);
            try
            {
                trace.StartOnline();
                Console.WriteLine("Online trace started.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Online trace not started: {0}", e.Message);
            }
            Stop(opened);
            return 0;
        }

        /// <summary>
        /// Links are stored by ID in the system's mapping tables, so each element is added before
        /// it is linked.
        /// </summary>
        private static DDevice Build(DSystem system, string deviceXml, int nodeId)
        {
            string boardId = Guid.NewGuid().ToString().ToUpper();
            DBoard board = system.Boards.Add(boardId, "PCAN-USB", BoardType.PCAN, "0x00000001", "1", "", false);
            // The same port number string is used again in HardwarePorts.Add and
            // BusesAndBoards.Add below.
            board.PortNumbers = new[] { "81" };
            board.HardwarePorts.Add("81", "500", SemiAutomaticConnection.None, out string errors);
            if (!string.IsNullOrEmpty(errors))
                Console.WriteLine(errors);

            string busId = Guid.NewGuid().ToString().ToUpper();
            system.Buses.Add(busId, "CAN1", ProtocolType.CANOpen);
            system.BusesAndBoards.Add(busId, boardId, "81");

            // Only devices of a drive unit are saved with the system.
            DDriveUnit driveUnit = system.DriveUnits.Add(Guid.NewGuid().ToString().ToUpper(), "Drive unit");
            DDevice device = system.Devices.Add(driveUnit, system.DriveUnitsAndDevices);
            system.DriveUnitsAndDevices.Add(driveUnit.ID, device.ID);
            device.NodeID = nodeId;
            // A relative XML path is resolved against the current directory here, while the next
            // line reads the file through the path as given.
            device.DeviceXmlPath = Path.GetFullPath(deviceXml);
            device.LoadFromXMLFile(File.ReadAllText(deviceXml), true);
            system.DevicesAndBuses.Add(device.ID, busId);

            readerWriter = new DReaderWriter(system, Guid.NewGuid().ToString().ToUpper(), "ReaderWriter");
            // Only Response-mode parameter sets release Transfer's wait.
            readerWriter.OnResponse += (sender, dCommPar) =>
            {
                if (dCommPar.CommParMode == DCommParMode.Response)
                    responded.Set();
            };
            readerWriter.Start();
            system.Controls.Add(readerWriter);
            return device;
        }

        /// <summary>
        /// Runs a Python script with the wrappers of the built system in its scope (Device, Bus,
        /// Board, Port, DriveUnit, Logger); its standard output and error go to the logger.
        /// </summary>
        private static void RunScript(DDevice device, string scriptFile)
        {
            // Loading the wrapper assembly lets the script import its types as well as use the
            // objects placed in scope.
            ScriptEngine engine = Python.CreateEngine();
            engine.Runtime.LoadAssembly(typeof(DeviceWrap).Assembly);
            ClassLogger logger = new ClassLogger(Path.GetFileName(scriptFile), Console.Write, Console.Out.Flush);
            LoggingFromSTDError stdError = new LoggingFromSTDError(logger);
            // The script's standard output and error go to the logger, which was given
            // Console.Write and Console.Out.Flush.
            engine.GetSysModule().SetVariable("stdout", new LoggingFromSTDOutput(logger));
            engine.GetSysModule().SetVariable("stderr", stdError);

            DeviceWrap deviceWrap = new DeviceWrap(device);
            ScriptScope scope = engine.CreateScope();
            scope.SetVariable("Device", deviceWrap);
            scope.SetVariable("Bus", deviceWrap.Bus);
            scope.SetVariable("Board", deviceWrap.Bus.GetConnectedBoard());
            scope.SetVariable("Port", deviceWrap.Bus.GetConnectedPort());
            scope.SetVariable("DriveUnit", deviceWrap.GetDriveUnit());
            scope.SetVariable("Logger", logger);
            try
            {
                // A script exception is formatted in Python style and written to the error stream,
                // so RunScript returns normally and Main continues.
                engine.CreateScriptSourceFromFile(scriptFile).Execute(scope);
            }
            catch (Exception e)
            {
                stdError.write(engine.GetService<ExceptionOperations>().FormatException(e));
            }
            finally
            {
                // Stops the cyclic PDOs the script left running.
                deviceWrap.Dispose();
            }
        }

        private static void Transfer(DDevice device, Action<OD> addRows)
        {
            // The request's ControlID is the reader-writer's ID. The caller's lambda fills the
            // rows before the device receives the request.
            DCommPar request = new DCommPar(DCommParType.OD)
            {
                ControlID = readerWriter.ID,
                CommParMode = DCommParMode.Request
            };
            addRows(request.OD);
            device.AddCommPar(request);
            // Waits at most 30000 ms. On timeout the rows are still printed, with whatever
            // response columns they hold.
            if (!responded.WaitOne(30000))
                Console.WriteLine("  no response");
            foreach (DataRow row in request.OD.tbl.Rows)
                Console.WriteLine("  {0} {1} {2}: {3} {4}", row["Index"], row["ODDataType"], row["ODRequestType"],
                    row["ODResponseType"], row["ODResponseType"].ToString() == "OK" ? row["Value"] : row["Message"]);
        }

        private static void Stop(DSystem system)
        {
            // Stop runs before Clear, both in full mode.
            system.Stop(SystemSaveMode.Full);
            system.Clear(SystemSaveMode.Full);
        }
    }
}
