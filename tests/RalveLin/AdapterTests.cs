/*
 * Checks adapter handling under the CAN collection: the PCAN adapter list and a Vector board whose
 * adapter is absent.
 */
using System.Collections.Generic;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    [Collection(CanSystem.Collection)]
    public class AdapterTests
    {
        [Fact]
        public void PcanAdapterListShowsTheStandInsChannel()
        {
            DHardwarePort.GetAvailablePCANAdapters(true, out Dictionary<uint, DHardwarePort.PCAN_Device> adapters);

            DHardwarePort.PCAN_Device adapter = Assert.Single(adapters).Value;
            Assert.Equal(1u, adapter.DeviceNumber);
            // 0x51 is decimal 81, the port number the CanSystem fixture gives its PCAN board.
            Assert.Equal((byte)0x51, adapter.Ports[0].Handle);
        }

        [Fact]
        public void VectorBoardReportsItsAdapterUnplugged()
        {
            DSystem system = new DSystem("1", "0", "0", "0");
            try
            {
                DBoard board = system.Boards.Add("VB1", "Vector", BoardType.VectorCAN, "0", "1", "", false);
                board.PortNumbers = new[] { "0" };
                // Adding the port does not throw; the problem comes back through the error string,
                // and the board keeps its Vector type.
                board.HardwarePorts.Add("0", "500", SemiAutomaticConnection.None, out string error);

                Assert.Equal("Vector adapter is unplugged.", error);
                Assert.Equal(BoardType.VectorCAN, board.Type);
            }
            finally
            {
                system.Clear(SystemSaveMode.Full);
            }
        }
    }
}
