using System;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Threading;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// SDO transfers through DCANOpen, the PCAN stand-in and the simulated device.
    /// </summary>
    [Collection(CanSystem.Collection)]
    public class SdoTests : IClassFixture<CanSystem>
    {
        private readonly CanSystem can;

        public SdoTests(CanSystem can)
        {
            this.can = can;
        }

        private static void AssertOK(DataRow row)
        {
            Assert.Equal("OK: ", row["ODResponseType"] + ": " + row["Message"]);
        }

        [Fact]
        public void ExpeditedDownloadAndUploadReachDeviceAndTable()
        {
            DataRowCollection rows = can.SendOD(can.Device, od =>
            {
                od.AddWriteToBus("0x2004", "0x00", "305419896", ODDataType.UNSIGNED32, "1000", "");
                od.AddReadFromBusToTable("0x2004", "0x00", ODDataType.UNSIGNED32, "1000", "0", "0", "");
            }).OD.tbl.Rows;

            AssertOK(rows[0]);
            AssertOK(rows[1]);
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, can.Simulator.GetData(0x2004, 0));
            Assert.Equal("305419896", rows[1]["Value"]);
            DataRow entry = can.Device.ObjectDictionary.Select("0x2004", "0x00").Rows[0];
            Assert.Equal("Uploaded", entry["consistency"]);
            Assert.Equal("305419896", entry["value"]);
        }

        [Fact]
        public void SegmentedTransfersCarryVisibleStringAnd64BitValue()
        {
            DataRowCollection rows = can.SendOD(can.Device, od =>
            {
                od.AddWriteToBus("0x2005", "0x00", "segmented text", ODDataType.VISIBLE_STRING, "1000", "");
                od.AddWriteToBus("0x2006", "0x00", "1311768467463790320", ODDataType.UNSIGNED64, "1000", "");
                od.AddReadFromBus("0x2005", "0x00", ODDataType.VISIBLE_STRING, "1000", "0", "0", "");
                od.AddReadFromBus("0x2006", "0x00", ODDataType.UNSIGNED64, "1000", "0", "0", "");
            }).OD.tbl.Rows;

            foreach (DataRow row in rows)
                AssertOK(row);
            Assert.Equal(Encoding.ASCII.GetBytes("segmented text"), can.Simulator.GetData(0x2005, 0));
            Assert.Equal(BitConverter.GetBytes(0x123456789ABCDEF0UL), can.Simulator.GetData(0x2006, 0));
            Assert.Equal("segmented text", rows[2]["Value"]);
            Assert.Equal("1311768467463790320", rows[3]["Value"]);
        }

        [Fact]
        public void BlockTransferCarriesUnicodeStringWithCrc()
        {
            const string text = "A block transfer of several segments, checked by its CRC.";
            DataRowCollection rows = can.SendOD(can.Device, od =>
            {
                od.AddWriteToBus("0x2007", "0x00", text, ODDataType.UNICODE_STRING, "1000", "");
                od.AddReadFromBus("0x2007", "0x00", ODDataType.UNICODE_STRING, "1000", "0", "0", "");
            }).OD.tbl.Rows;

            AssertOK(rows[0]);
            AssertOK(rows[1]);
            Assert.Equal(Encoding.ASCII.GetBytes(text), can.Simulator.GetData(0x2007, 0));
            Assert.Equal(text, rows[1]["Value"]);
        }

        [Fact]
        public void ObjectTheDeviceLacksComesBackWithTheAbortText()
        {
            DataRow row = can.SendOD(can.Device, od =>
                od.AddReadFromBus("0x3000", "0x00", ODDataType.UNSIGNED32, "1000", "0", "0", "")).OD.tbl.Rows[0];

            Assert.Equal("Abort", row["ODResponseType"]);
            Assert.Equal("0x0602 0000 - Object does not exist in the object dictionary.", row["Message"]);
        }

        [Fact]
        public void NodeWithoutDeviceTimesOut()
        {
            DataRow row = can.SendOD(can.AbsentDevice, od =>
                od.AddReadFromBusToTable("0x2004", "0x00", ODDataType.UNSIGNED32, "300", "0", "0", "")).OD.tbl.Rows[0];

            Assert.Equal("TimeoutError", row["ODResponseType"]);
            Assert.Equal("Time Out!", row["Message"]);
            DataRow entry = can.AbsentDevice.ObjectDictionary.Select("0x2004", "0x00").Rows[0];
            Assert.Equal("Error", entry["consistency"]);
            Assert.Equal("Time Out!", entry["errormessage"]);
        }

        [Fact]
        public void CancelledRequestStopsWaitingAndSaysSo()
        {
            Stopwatch watch = Stopwatch.StartNew();
            DataRow row = can.SendOD(can.AbsentDevice,
                od => od.AddReadFromBus("0x2004", "0x00", ODDataType.UNSIGNED32, "10000", "0", "0", ""),
                request =>
                {
                    Thread.Sleep(300);
                    request.IsAborted = DCommParAbort.AbortedByUser;
                }).OD.tbl.Rows[0];

            Assert.Equal("Error", row["ODResponseType"]);
            Assert.Equal("Aborted by user.", row["Message"]);
            Assert.True(watch.ElapsedMilliseconds < 5000, "The cancelled request waited for its timeout.");
        }
    }
}
