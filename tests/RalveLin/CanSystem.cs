using System;
using System.IO;
using System.Threading;
using Peak.Can.Basic;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// A class fixture (built once per test class) holding a system as a program builds it: a PCAN
    /// board with the stand-in's port, a CANopen bus, device 5 (answered by a simulated device
    /// holding the same OD) and device 9 (nothing on the bus answers it), both in a drive unit, and
    /// a reader-writer control.
    /// </summary>
    public sealed class CanSystem : IDisposable
    {
        /// <summary>
        /// The PCAN stand-in has one channel on one process-wide virtual bus, so every test class
        /// that opens it or puts a device on the bus is in this collection and runs alone.
        /// </summary>
        public const string Collection = "CAN";

        public const int NodeId = 5;
        public const int AbsentNodeId = 9;

        public static readonly string DeviceXmlFile = Path.Combine(TestPaths.Root, "tests", "RalveLin", "Data", "device.xml");

        private readonly DReaderWriter readerWriter;
        private readonly ManualResetEventSlim answered = new ManualResetEventSlim();
        private DCommPar pending;

        public DSystem System { get; } = new DSystem("1", "0", "0", "0");
        public DDevice Device { get; }
        public DDevice AbsentDevice { get; }
        public SimulatedCANopenDevice Simulator { get; }

        public CanSystem()
        {
            Simulator = new SimulatedCANopenDevice(NodeId);
            try
            {
                Simulator.LoadObjects(DeviceXmlFile);
                DBoard board = System.Boards.Add("BOARD1", "PCAN-USB", BoardType.PCAN, "0x00000001", "1", "", false);
                board.PortNumbers = new[] { "81" };
                board.HardwarePorts.Add("81", "500", SemiAutomaticConnection.None, out string portError);
                Assert.True(portError == "", portError);
                System.Buses.Add("BUS1", "CAN1", ProtocolType.CANOpen);
                System.BusesAndBoards.Add("BUS1", "BOARD1", "81");
                DDriveUnit driveUnit = System.DriveUnits.Add("DU1", "Drive unit");
                Device = AddDevice(driveUnit, NodeId);
                AbsentDevice = AddDevice(driveUnit, AbsentNodeId);

                readerWriter = new DReaderWriter(System, "RW1", "ReaderWriter");
                readerWriter.OnResponse += (sender, dCommPar) =>
                {
                    if (dCommPar.CommParMode == DCommParMode.Response && ReferenceEquals(dCommPar, pending))
                        answered.Set();
                };
                readerWriter.Start();
                System.Controls.Add(readerWriter);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private DDevice AddDevice(DDriveUnit driveUnit, int nodeId)
        {
            DDevice device = System.Devices.Add(driveUnit, System.DriveUnitsAndDevices);
            System.DriveUnitsAndDevices.Add(driveUnit.ID, device.ID);
            device.NodeID = nodeId;
            device.LoadFromXMLFile(File.ReadAllText(DeviceXmlFile), true);
            System.DevicesAndBuses.Add(device.ID, "BUS1");
            return device;
        }

        /// <summary>
        /// Sends a request of the reader-writer through the device and waits for its response.
        /// whileRunning runs once the request is queued.
        /// </summary>
        public DCommPar Send(DDevice device, DCommPar request, Action<DCommPar> whileRunning = null)
        {
            request.ControlID = readerWriter.ID;
            request.CommParMode = DCommParMode.Request;
            answered.Reset();
            pending = request;
            device.AddCommPar(request);
            whileRunning?.Invoke(request);
            Assert.True(answered.Wait(30000), "The request got no response.");
            return request;
        }

        public DCommPar SendOD(DDevice device, Action<OD> addRows, Action<DCommPar> whileRunning = null)
        {
            DCommPar request = new DCommPar(DCommParType.OD);
            addRows(request.OD);
            return Send(device, request, whileRunning);
        }

        public void Dispose()
        {
            System.Stop(SystemSaveMode.Full);
            System.Clear(SystemSaveMode.Full);
            readerWriter?.Stop();
            Simulator.Dispose();
        }
    }
}
