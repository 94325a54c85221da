/*
 * Tests SDO transfers end to end and step by step. The end-to-end tests queue object dictionary
 * requests through the shared CanSystem fixture's SendOD against either the simulated device or a
 * node with no device, then check three things: the result rows, the bytes the simulator holds and
 * the device's object dictionary. The last three tests drive the upload and download state
 * machines directly. Each one feeds a CANMsgQueue by hand, so the test itself plays the device and
 * can choose when each answer arrives.
 */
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

        /// <summary>
        /// Joins the response type and message so that a failure shows both. The expected "OK: "
        /// means type OK with an empty message.
        /// </summary>
        private static void AssertOK(DataRow row)
        {
            Assert.Equal("OK: ", row["ODResponseType"] + ": " + row["Message"]);
        }

        [Fact]
        public void ExpeditedDownloadAndUploadReachDeviceAndTable()
        {
            // Both requests go in one SendOD call and run in order, so the read sees the value the
            // write just stored.
            DataRowCollection rows = can.SendOD(can.Device, od =>
            {
                od.AddWriteToBus("0x2004", "0x00", "305419896", ODDataType.UNSIGNED32, "1000", "");
                od.AddReadFromBusToTable("0x2004", "0x00", ODDataType.UNSIGNED32, "1000", "0", "0", "");
            }).OD.tbl.Rows;

            AssertOK(rows[0]);
            AssertOK(rows[1]);
            // 305419896 is 0x12345678, so the device must hold its four bytes least significant
            // first.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, can.Simulator.GetData(0x2004, 0));
            Assert.Equal("305419896", rows[1]["Value"]);
            // Reading to the table also updates the device's object dictionary row, marking it as
            // uploaded and storing the value read.
            DataRow entry = can.Device.ObjectDictionary.Select("0x2004", "0x00").Rows[0];
            Assert.Equal("Uploaded", entry["consistency"]);
            Assert.Equal("305419896", entry["value"]);
        }

        [Fact]
        public void SegmentedTransfersCarryVisibleStringAnd64BitValue()
        {
            DataRowCollection rows = can.SendOD(can.Device, od =>
            {
                // Both values are longer than the four bytes an expedited SDO frame carries: the
                // text is 14 bytes and the UNSIGNED64 value is 8. That forces segmented transfers.
                od.AddWriteToBus("0x2005", "0x00", "segmented text", ODDataType.VISIBLE_STRING, "1000", "");
                od.AddWriteToBus("0x2006", "0x00", "1311768467463790320", ODDataType.UNSIGNED64, "1000", "");
                od.AddReadFromBus("0x2005", "0x00", ODDataType.VISIBLE_STRING, "1000", "0", "0", "");
                od.AddReadFromBus("0x2006", "0x00", ODDataType.UNSIGNED64, "1000", "0", "0", "");
            }).OD.tbl.Rows;

            foreach (DataRow row in rows)
                AssertOK(row);
            Assert.Equal(Encoding.ASCII.GetBytes("segmented text"), can.Simulator.GetData(0x2005, 0));
            // 1311768467463790320 is 0x123456789ABCDEF0. BitConverter gives its bytes in machine
            // order, which is F0 DE BC 9A 78 56 34 12 on a little-endian machine.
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
            // The device holds one byte per character of the text, not two.
            Assert.Equal(Encoding.ASCII.GetBytes(text), can.Simulator.GetData(0x2007, 0));
            Assert.Equal(text, rows[1]["Value"]);
        }

        [Fact]
        public void ObjectTheDeviceLacksComesBackWithTheAbortText()
        {
            DataRow row = can.SendOD(can.Device, od =>
                od.AddReadFromBus("0x3000", "0x00", ODDataType.UNSIGNED32, "1000", "0", "0", "")).OD.tbl.Rows[0];

            // The device's abort code 0x06020000 is expected to arrive as the abort type with the
            // code and its standard text as the message.
            Assert.Equal("Abort", row["ODResponseType"]);
            Assert.Equal("0x0602 0000 - Object does not exist in the object dictionary.", row["Message"]);
        }

        [Fact]
        public void NodeWithoutDeviceTimesOut()
        {
            // No device answers on AbsentDevice's node, so the 300 ms timeout is what ends the
            // request, which keeps the test short.
            DataRow row = can.SendOD(can.AbsentDevice, od =>
                od.AddReadFromBusToTable("0x2004", "0x00", ODDataType.UNSIGNED32, "300", "0", "0", "")).OD.tbl.Rows[0];

            Assert.Equal("TimeoutError", row["ODResponseType"]);
            Assert.Equal("Time Out!", row["Message"]);
            // The timeout is recorded on the dictionary row too: consistency becomes Error and the
            // timeout message is kept.
            DataRow entry = can.AbsentDevice.ObjectDictionary.Select("0x2004", "0x00").Rows[0];
            Assert.Equal("Error", entry["consistency"]);
            Assert.Equal("Time Out!", entry["errormessage"]);
        }

        [Fact]
        public void CancelledRequestStopsWaitingAndSaysSo()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The third argument receives the running request and marks it aborted by the user
            // after 300 ms. The timeout is 10000 ms, so finishing in under 5000 ms shows the abort
            // itself ended the wait.
            DataRow row = can.SendOD(can.AbsentDevice,
                od => od.AddReadFromBus("0x2004", "0x00", ODDataType.UNSIGNED32, "10000", "0", "0", ""),
                request =>
                {
                    Thread.Sleep(300);
                    request.IsAborted = DCommParAbort.AbortedByUser;
                }).OD.tbl.Rows[0];

            // A user abort is reported as a plain Error, not as TimeoutError or Abort.
            Assert.Equal("Error", row["ODResponseType"]);
            Assert.Equal("Aborted by user.", row["Message"]);
            Assert.True(watch.ElapsedMilliseconds < 5000, "The cancelled request waited for its timeout.");
        }

        // The transfers below are driven directly: the test answers the frames they send.
        private static DCommPar Row(string value, ODDataType dataType, string timeOutMs, string timeOutAtBegin)
        {
            // Builds a one-row ReadFromBus request on 0x2005 sub 0. It takes the per-step timeout
            // and the longer wait allowed for the first answer (timeOutAtBegin).
            DCommPar request = new DCommPar(DCommParType.OD);
            request.OD.Add("0x2005", "0x00", value, dataType, ODRequestType.ReadFromBus, timeOutMs, "", timeOutAtBegin, "0");
            return request;
        }

        private static CANMsg Reply(byte cmd, string data = "")
        {
            // The SDO data bytes sit at offsets 4 to 7 of the frame, after the command byte, index
            // and subindex, so the text is copied from offset 4.
            CANMsg reply = new CANMsg { CmdByte = cmd, Index = 0x2005, SubIndex = 0 };
            Encoding.ASCII.GetBytes(data).CopyTo(reply.bData, 4);
            return reply;
        }

        private static void AnswerLater(CANMsgQueue queue, CANMsg reply)
        {
            // The 600 ms delay is longer than the 100 ms step timeout and shorter than the 5000 ms
            // begin timeout. The transfer only succeeds if the begin timeout covers the first
            // answer.
            new Thread(() => { Thread.Sleep(600); queue.Add(reply); }).Start();
        }

        [Fact]
        public void ExpeditedUploadWithoutSizeTakesAllFourBytes()
        {
            ManualResetEvent mrEvent = new ManualResetEvent(false);
            CANMsgQueue queue = new CANMsgQueue(mrEvent);
            // The answer is queued before Go, so it is already waiting when the upload looks for
            // it. 0x42 is an expedited upload response without a size, so all four data bytes
            // become the value.
            queue.Add(Reply(0x42, "abcd"));
            UpLoadingVisibleString upload = new UpLoadingVisibleString(Row("", ODDataType.VISIBLE_STRING, "100", "0"), 0, 5, mrEvent, queue);
            upload.Go();
            Assert.Equal("abcd", upload.Value);
        }

        [Fact]
        public void UploadWaitsForTheFirstAnswerUpToTheBeginTimeout()
        {
            ManualResetEvent mrEvent = new ManualResetEvent(false);
            CANMsgQueue queue = new CANMsgQueue(mrEvent);
            UpLoadingVisibleString upload = new UpLoadingVisibleString(Row("", ODDataType.VISIBLE_STRING, "100", "5000"), 0, 5, mrEvent, queue);
            // 0x40 is the initiate upload request. 0x43 answers it as an expedited response with a
            // size, where n = 0 means four bytes.
            upload.OnSend += (sender, msg) => { if (msg.CmdByte == 0x40) AnswerLater(queue, Reply(0x43, "abcd")); };
            upload.Go();
            Assert.Equal("abcd", upload.Value);
        }

        [Fact]
        public void DownloadWaitsForTheFirstAnswerUpToTheBeginTimeout()
        {
            ManualResetEvent mrEvent = new ManualResetEvent(false);
            CANMsgQueue queue = new CANMsgQueue(mrEvent);
            DownloadingVisibleString download = new DownloadingVisibleString(Row("abc", ODDataType.VISIBLE_STRING, "100", "5000"), 0, 5, mrEvent, queue);
            // The initiate download request is answered 600 ms late with 0x60. Every later segment
            // except an abort (0x80) is answered at once with 0x20 plus the segment's toggle bit
            // 0x10 copied back. Without that toggle bit the download would not reach End.
            download.OnSend += (sender, msg) =>
            {
                if (msg.CmdByte == 0x20)
                    AnswerLater(queue, Reply(0x60));
                else if (msg.CmdByte != 0x80)
                    queue.Add(Reply((byte)(0x20 | (msg.CmdByte & 0x10))));
            };
            download.Go();
            Assert.Equal(DownloadingVisibleStringState.End, download.State);
        }
    }
}
