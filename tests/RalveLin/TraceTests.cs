/*
 * Tests the trace control against the simulated device of the shared CanSystem fixture. Each test
 * gets a new trace with its own ID, linked to the fixture's device. The trace has two channels,
 * Speed (INT16, 0x2000) and Current (REAL32, 0x2001), plus a bit-pattern trigger on 0x2000. The
 * trace's stop and error events all set one event, which WaitUntilDone waits on and then checks
 * that no error message was stored. Results are checked either as values the device holds under
 * 0x2100 or as the sample values read back. Dispose removes the trace from the system's controls
 * again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// Traces on device 5, whose simulated device holds the version 3 trace objects of
    /// Data/device.xml (buffer words 0x8000..0x800B, write position 0x8003, 10 kHz sample rate).
    /// </summary>
    [Collection(CanSystem.Collection)]
    public class TraceTests : IClassFixture<CanSystem>, IDisposable
    {
        private readonly CanSystem can;
        private readonly DTrace trace;
        /// <summary>
        /// Set by whichever stop or error event ends the current download or upload.
        /// </summary>
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();
        /// <summary>
        /// Set only by the error events, so it stays null when a run succeeds.
        /// </summary>
        private string error;

        public TraceTests(CanSystem can)
        {
            this.can = can;
            // A fresh upper-case GUID as ID keeps each test's trace apart in the fixture's shared
            // system.
            trace = new DTrace(can.System, Guid.NewGuid().ToString().ToUpper(), "Trace", "");
            can.System.Controls.Add(trace);
            can.System.ControlsAndDevices.Add(trace.ID, can.Device.ID);
            // Starts the trace's worker. SecondStartsWhileTheDownloadRunsLeaveItRunning stops it
            // to hold a download in place.
            trace.Start();
            // The first channel added gets the ID CH0 used by the sample tests below.
            trace.AddNewChannelRowEx("ODEntry", "0x2000", "0x00", "", "", "Speed", "INT16", "", "Dec", "1", "0", "Blue");
            trace.AddNewChannelRowEx("ODEntry", "0x2001", "0x00", "", "", "Current", "REAL32", "", "Dec", "1", "0", "Red");
            trace.TraceOfflineCfg.BitPatternIndex = "0x2000";
            trace.TraceOfflineCfg.BitPatternSubIndex = "0x00";
            // The trigger pattern is given as a bit string in which X marks a bit to ignore.
            trace.TraceOfflineCfg.BitPatternBitString = "1X0";
            trace.TraceOfflineCfg.SamplingTime = 200;
            trace.OnTraceConfigurationDownloadStop += sender => done.Set();
            trace.OnTraceConfigurationDownloadError += (sender, message) => { error = message; done.Set(); };
            trace.OnDataUploadStop += (sender, fromIronPython) => done.Set();
            trace.OnDataUploadError += (sender, message) => { error = message; done.Set(); };
        }

        public void Dispose()
        {
            can.System.Controls.Remove(trace.ID);
        }

        private void WaitUntilDone()
        {
            Assert.True(done.Wait(30000), "The trace did not finish.");
            Assert.Null(error);
            // The stop event can fire before the offline flag clears, so the test waits up to 5 s
            // for the flag as well.
            Assert.True(SpinWait.SpinUntil(() => !trace.IsOfflineTraceStarted(), 5000));
        }

        private uint DeviceValue(int subIndex)
        {
            byte[] data = can.Simulator.GetData(0x2100, subIndex);
            // A two-byte entry is read as UInt16 and anything else as UInt32, both in machine
            // order.
            return data.Length == 2 ? BitConverter.ToUInt16(data, 0) : BitConverter.ToUInt32(data, 0);
        }

        private List<string> ChannelValues(TraceSamples samples, string chId)
        {
            List<string> values = new List<string>();
            for (int i = 0; i < samples.SamplesCount; i++)
                values.Add(samples[i].GetValueOfCh(chId));
            return values;
        }

        /// <summary>
        /// As the download leaves the device: 4 samples of 3 words after the buffer begin.
        /// </summary>
        private void RecordedBufferOnDevice()
        {
            // The buffer begins at 0x8000, and 4 samples of 3 words end at 0x8000 + 4 × 3 =
            // 0x800C.
            can.Simulator.SetObject(0x2100, 0x03, "UNSIGNED32", "0x800C");
        }

        [Fact]
        public void OnlineTraceIsRefusedByTheLicenceCheck()
        {
            // Online tracing is refused by the licence check with a HASPException and must leave
            // the online flag unset.
            Assert.Throws<HASPException>(() => trace.StartOnline());
            Assert.False(trace.IsOnlineTraceStarted());
        }

        [Fact]
        public void DownloadConfigurationWritesTheTraceObjects()
        {
            Assert.True(trace.StartDownloadConfiguration());
            WaitUntilDone();

            // The channel objects are written with the object index in the upper 16 bits: 0x2000
            // for Speed and 0x2001 for Current.
            Assert.Equal(0x20000000u, DeviceValue(0x11));
            Assert.Equal(0x20010000u, DeviceValue(0x12));
            Assert.Equal(0x20000000u, DeviceValue(0x07));
            // 0x800C is the same write position RecordedBufferOnDevice stores.
            Assert.Equal(0x800Cu, DeviceValue(0x03));
            Assert.Equal(4u, DeviceValue(0x0E));
            Assert.Equal(2u, DeviceValue(0x0F));
            Assert.Equal(2u, DeviceValue(0x10));
        }

        [Fact]
        public void OfflineDataReadsTheSamplesFromTheWritePosition()
        {
            RecordedBufferOnDevice();
            Assert.True(trace.StartOfflineData());
            WaitUntilDone();

            // Words "GH", "MN", "ST" and "AB" of the buffer, from the write position on.
            Assert.Equal(new[] { "18503", "20045", "21587", "16961" }, ChannelValues(trace.Samples, "CH0"));
        }

        [Fact]
        public void MathChannelIsComputedFromTheOtherChannels()
        {
            RecordedBufferOnDevice();
            Assert.True(trace.StartOfflineData());
            WaitUntilDone();
            // AddNewChannelRowEx returns the new channel's ID. The second expression builds on it,
            // so a math channel can use another math channel.
            string doubled = trace.AddNewChannelRowEx("MathExpression", "", "", "", "CH0 * 2 + 1", "Double", "INT32", "", "Dec", "1", "0", "Green");
            string back = trace.AddNewChannelRowEx("MathExpression", "", "", "", doubled + " - CH0", "Back", "INT32", "", "Dec", "1", "0", "Black");

            TraceSamples samples = trace.SamplesRepCalc;
            // From the first sample: 18503 × 2 + 1 = 37007, and 37007 − 18503 = 18504.
            Assert.Equal(new[] { "37007", "40091", "43175", "33923" }, ChannelValues(samples, doubled));
            Assert.Equal(new[] { "18504", "20046", "21588", "16962" }, ChannelValues(samples, back));
        }

        [Fact]
        public void MathExpressionCalcComputesItsChannelOnEveryRun()
        {
            string doubled = trace.AddNewChannelRowEx("MathExpression", "", "", "", "CH0 * 2", "Double", "INT32", "", "Dec", "1", "0", "Green");
            TraceSamples samples = trace.Samples;
            // The samples are set up by hand with CH0 values 10 and -3, so the calculator is
            // tested without any device.
            samples.SampleAdd("0", "", "");
            samples.SampleAdd("1", "", "");
            samples[0].SetValueOfCh("CH0", "10");
            samples[1].SetValueOfCh("CH0", "-3");
            MathExpressionCalc calc = new MathExpressionCalc();
            calc.Initialize(trace.Channels, samples);

            // Two runs over the same samples must give the same values. Results are not added onto
            // the previous run, and no math error is recorded.
            for (int run = 0; run < 2; run++)
            {
                calc.Process(trace, trace.Channels, samples);
                Assert.Equal(new[] { "20", "-6" }, ChannelValues(samples, doubled));
                Assert.Equal(new[] { "", "" }, new[] { samples[0].MathError, samples[1].MathError });
            }
        }

        [Fact]
        public void SecondStartsWhileTheDownloadRunsLeaveItRunning()
        {
            // The worker is held, so the download is still running at the second starts.
            trace.Stop();
            Assert.True(trace.StartDownloadConfiguration());
            Assert.False(trace.StartOfflineData());
            Assert.Null(trace.TraceDataUploadStM);
            Assert.False(trace.StartDownloadConfiguration());
            trace.Start();
            WaitUntilDone();

            // After the worker resumes, the first download completes and writes the trace objects.
            Assert.Equal(0x20000000u, DeviceValue(0x11));
        }

        [Fact]
        public void CustomTriggerMaskFollowsTheCustomDataType()
        {
            // With the Custom trigger type, the mask comes from CustomDataType (UNSIGNED32), not
            // from BitPatternDataType (UNSIGNED8).
            trace.TraceOfflineCfg.TraceTriggerType = TraceTriggerType.Custom;
            trace.TraceOfflineCfg.BitPatternDataType = ODDataType.UNSIGNED8;
            trace.TraceOfflineCfg.CustomDataType = ODDataType.UNSIGNED32;
            trace.TraceOfflineCfg.CustomBitString = "10000000000000000000000100000001";

            // The first character is bit 31. The 1s at string positions 0, 23 and 31 give bits 31,
            // 8 and 0, which is 0x80000101.
            Assert.Equal(0x80000101u, trace.TraceOfflineCfg.TriggerMask());
        }
    }
}
