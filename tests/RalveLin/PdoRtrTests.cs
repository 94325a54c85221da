/*
 * Drives the CanSystem fixture's device over the shared virtual bus with frames that bypass the
 * SDO request path. The cases are a PDO that the simulated device takes as an SDO download, its
 * upload answer caught by CAN monitor buffers, an unfiltered buffer, a second reader-writer
 * passing requests on, and an RTR frame. Buffers added to the fixture's device are removed in
 * finally blocks, so later tests in the class see no stray filters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// Frames outside SDO: the simulated device on the bus acts only on data frames to its SDO
    /// COB-ID (0x600 + node), and its answers reach the device's CAN monitor.
    /// </summary>
    [Collection(CanSystem.Collection)]
    public class PdoRtrTests : IClassFixture<CanSystem>
    {
        /// <summary>
        /// For node 5 these are 0x605 and 0x585, the CANopen SDO request and response COB-IDs.
        /// </summary>
        private const uint SdoRequestCobId = 0x600 + CanSystem.NodeId;
        private const uint SdoResponseCobId = 0x580 + CanSystem.NodeId;

        private readonly CanSystem can;

        public PdoRtrTests(CanSystem can)
        {
            this.can = can;
        }

        [Fact]
        public void SentPdoReachesTheBus()
        {
            // An expedited SDO download of 0x2004 = 0x44332211, sent as a PDO.
            byte[] frame = { 0x23, 0x04, 0x20, 0x00, 0x11, 0x22, 0x33, 0x44 };
            List<DCommPar> sent = new List<DCommPar>();
            DCommPar pdo = can.Device.SendCyclicPDO(SdoRequestCobId, new List<byte[]> { frame }, 0, 1, false);
            // The list is filled and handed to the PDO under its lock, as the PDO's sending thread
            // may already be using it.
            lock (sent)
            {
                sent.Add(pdo);
                pdo.PDO.SentPDOsListOfThis = sent;
            }

            // Byte 3 is the last data byte written, 0x44, so once it shows, all four have landed
            // in little-endian order; the wait gives up after 5 s.
            Assert.True(SpinWait.SpinUntil(() => can.Simulator.GetData(0x2004, 0)[3] == 0x44, 5000));
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, can.Simulator.GetData(0x2004, 0));
        }

        [Fact]
        public void ReceivedFrameReachesTheCanMonitor()
        {
            CanReceiveBuffer response = new CanReceiveBuffer(SdoResponseCobId, false);
            // Nothing in this test sends 0x185, so its buffer must stay empty.
            CanReceiveBuffer other = new CanReceiveBuffer(0x185, false);
            can.Device.CanMonitor.AddBuffer(response);
            can.Device.CanMonitor.AddBuffer(other);
            try
            {
                can.SendOD(can.Device, od => od.AddReadFromBus("0x2000", "0x00", ODDataType.INT16, "1000", "0", "0", ""));

                // The upload response (0x4B: two bytes), after any late frame of an earlier test.
                PDOReceiveConfigurationItem item = null;
                // Frames are taken until one starts with 0x4B. Bytes 1 to 3 are index 0x2000, low
                // byte first, and sub-index 0.
                Assert.True(SpinWait.SpinUntil(() => (item = response.GetCanMessage()) != null && item.Data[0] == 0x4B, 5000));
                Assert.Equal(SdoResponseCobId, item.CobID);
                Assert.Equal(new byte[] { 0x00, 0x20, 0x00 }, new[] { item.Data[1], item.Data[2], item.Data[3] });
                Assert.Null(other.GetCanMessage());
            }
            finally
            {
                can.Device.CanMonitor.DeleteBuffer(response);
                can.Device.CanMonitor.DeleteBuffer(other);
            }
        }

        [Fact]
        public void UnfilteredBufferKeepsEachFramesIdentifierType()
        {
            CanReceiveBuffer all = new CanReceiveBuffer(null, false);

            // 0x1234567 needs 29 bits and is added as extended. Frames come out in the order
            // added, each with its own flag.
            all.Add(0x1234567, new byte[] { 0x01 }, DateTime.Now, true);
            all.Add(0x185, new byte[] { 0x02 }, DateTime.Now, false);

            Assert.True(all.GetCanMessage().IDTypeExtended);
            Assert.False(all.GetCanMessage().IDTypeExtended);
        }

        [Fact]
        public void ReaderWriterHandsEachAcceptedRequestOnOnce()
        {
            // This is a separate reader-writer on the fixture's system, stopped in finally even
            // when an assertion fails.
            DReaderWriter readerWriter = new DReaderWriter(can.System, "RW2", "ReaderWriter 2");
            List<(DCommParType, DCommParMode)> delivered = new List<(DCommParType, DCommParMode)>();
            readerWriter.OnResponse += (sender, dCommPar) => { lock (delivered) delivered.Add((dCommPar.CommParType, dCommPar.CommParMode)); };
            readerWriter.Start();
            try
            {
                DCommPar tableWrite = new DCommPar(DCommParType.OD) { CommParMode = DCommParMode.Accept };
                tableWrite.OD.AddWriteTableToBus("0x2000", "0x00", ODDataType.INT16, "1000", "");
                readerWriter.AddCommPar(tableWrite);
                DCommPar memoryRead = new DCommPar(DCommParType.SMA) { CommParMode = DCommParMode.Accept };
                memoryRead.SMA.AddReadFromBus("0x1000", SMADataType.UNSIGNED16);
                readerWriter.AddCommPar(memoryRead);
                readerWriter.AddCommPar(new DCommPar(DCommParType.OD) { CommParMode = DCommParMode.Status });

                // The status request is added last; once it arrives, the list must hold exactly
                // the three requests, in order and once each.
                Assert.True(SpinWait.SpinUntil(() => { lock (delivered) return delivered.Contains((DCommParType.OD, DCommParMode.Status)); }, 5000));
                Assert.Equal(new[] { (DCommParType.OD, DCommParMode.Accept), (DCommParType.SMA, DCommParMode.Accept), (DCommParType.OD, DCommParMode.Status) }, delivered.ToArray());
            }
            finally
            {
                readerWriter.Stop();
            }
        }

        [Fact]
        public void RtrGoesOutAsRemoteFrame()
        {
            // As a data frame this would be an SDO request, which the device answers with an abort.
            CanReceiveBuffer response = new CanReceiveBuffer(SdoResponseCobId, false);
            can.Device.CanMonitor.AddBuffer(response);
            try
            {
                DCommPar rtr = new DCommPar(DCommParType.RTR);
                rtr.RTR.CobID = SdoRequestCobId;
                rtr.RTR.Length = 8;
                // Send waits for the fixture's reader-writer to answer this request and fails
                // after 30 s.
                can.Send(can.Device, rtr);

                Assert.Equal(RTRResponseType.OK, rtr.RTR.ResponseType);
                Assert.Equal("", rtr.RTR.ErrorMessage);
                Thread.Sleep(200);
                // The 200 ms give the device time to answer; no SDO response means the frame went
                // out as remote, not as data.
                Assert.Null(response.GetCanMessage());
            }
            finally
            {
                can.Device.CanMonitor.DeleteBuffer(response);
            }
        }
    }
}
