/*
 * Runs IronPython scripts through ScriptingHost and checks what they reach: output and error
 * prefixes in the logger, an SMA entry and a trace channel added through DeviceWrap, and trace
 * data set through TraceWrap. With the CanSystem fixture, scripts also make OD transfers and send
 * a cyclic PDO on the virtual bus. ScriptingHost builds a fresh engine per call, so scripts share
 * no state except the objects passed in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CSharpForIP;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// Runs a Python script the way a host does: the RalveLin assembly loaded, the wrappers in the
    /// scope, standard output and error going to a ClassLogger. Returns the logger's text.
    /// </summary>
    internal static class ScriptingHost
    {
        public static string Run(string script, params (string Name, object Value)[] variables)
        {
            var output = new StringBuilder();
            // Every text written through the logger is appended to output, which Run returns after
            // the script ends.
            var logger = new ClassLogger(null, s => output.Append(s), () => { });
            ScriptEngine engine = Python.CreateEngine();
            engine.Runtime.LoadAssembly(typeof(DeviceWrap).Assembly);
            engine.GetSysModule().SetVariable("stdout", new LoggingFromSTDOutput(logger));
            engine.GetSysModule().SetVariable("stderr", new LoggingFromSTDError(logger));
            ScriptScope scope = engine.CreateScope();
            scope.SetVariable("Logger", logger);
            // Variables are set after Logger, so one passed with that name replaces it.
            foreach (var variable in variables)
                scope.SetVariable(variable.Name, variable.Value);
            // Line ends are normalised so that verbatim scripts from CRLF source files reach
            // Python with plain line feeds.
            engine.CreateScriptSourceFromString(script.Replace("\r\n", "\n")).Execute(scope);
            return output.ToString();
        }
    }

    public class ScriptingTests
    {
        [Fact]
        public void ScriptOutputAndErrorReachTheLogger()
        {
            string log = ScriptingHost.Run(@"
import sys
print('hello')
sys.stderr.write('went wrong\n')
Logger.warn('careful')
");
            // Each output line gets a prefix by source (OK for stdout, FAIL for stderr, WARN for
            // Logger.warn) and ends with CRLF.
            Assert.Contains("[ OK ] hello\r\n", log);
            Assert.Contains("[FAIL] went wrong\r\n", log);
            Assert.Contains("[WARN] careful\r\n", log);
        }

        [Fact]
        public void ScriptAddsAnSMAEntry()
        {
            var system = new DSystem("1", "0", "0", "0");
            try
            {
                DDevice device = system.Devices.Add("D1", "Device 1");
                // Address 0x2F0 is shown as eight hex digits. -1234 is kept as signed decimal in
                // Value and shown in Hex as its 16-bit two's complement, 65536 - 1234 = 64302 =
                // 0xFB2E.
                ScriptingHost.Run(@"
from CSharpForIP import ScriptODSMADataType, ScriptAccessRight, ScriptRepresentation
Device.AddToSMA('Coolant temp', 0x2F0, ScriptODSMADataType.INT16, ScriptAccessRight.RO, -1234, ScriptRepresentation.Hex, 'degC')
", ("Device", new DeviceWrap(device)));

                var row = device.SpecialMemoryAccessObjects.Table.Select("name = 'Coolant temp'").Single();
                Assert.Equal("INT16", row["DataType"]);
                Assert.Equal("RO", row["AccessType"]);
                Assert.Equal("0x000002F0", row["Address"]);
                Assert.Equal("-1234", row["Value"]);
                Assert.Equal("degC", row["Unit"]);
                Assert.Equal("Hex", row["Representation"]);
                Assert.Equal("0xFB2E", row["ValueRep"]);
            }
            finally
            {
                system.Clear(SystemSaveMode.Full);
            }
        }

        [Fact]
        public void ScriptAddsATraceChannelForAnODEntry()
        {
            var system = new DSystem("1", "0", "0", "0");
            try
            {
                DDevice device = system.Devices.Add("D1", "Device 1");
                device.LoadFromXMLFile(File.ReadAllText(CanSystem.DeviceXmlFile), true);
                var trace = new DTrace(system, "T1", "Trace", "");
                system.Controls.Add(trace);
                // The trace is linked to D1 so that the device's wrapper can find it through
                // GetTrace.
                system.ControlsAndDevices.Add("T1", "D1");

                // Channel is a plain Python class; AddChannel returns the new channel ID, which
                // print logs.
                string log = ScriptingHost.Run(@"
class Channel:
    Name = 'Speed'
    Index = '0x2004'
    SubIndex = '0x00'
    Color = 'Red'
print(Device.GetTrace('trace').AddChannel(Channel()))
", ("Device", new DeviceWrap(device)));

                TraceChannelItem channel = trace.Channels[0];
                Assert.Contains("[ OK ] " + channel.ChID + "\r\n", log);
                Assert.Equal(DTrace.ChannelType.ODEntry.ToString(), channel.ChannelType);
                // The data type comes from entry 0x2004 in device.xml, since the script gives
                // none.
                Assert.Equal("UNSIGNED32", channel.DataType);
                Assert.Equal("Speed", channel.Name);
            }
            finally
            {
                system.Clear(SystemSaveMode.Full);
            }
        }

        [Fact]
        public void SetTraceDataKeepsTheValuesAfterAMissingOne()
        {
            var trace = new DTrace(new DSystem("1", "0", "0", "0"), "T1", "Trace", "");
            string chId = trace.AddNewChannelRowEx("ODEntry", "0x2000", "0x00", "", "", "Speed", "INT16", "", "Dec", "1", "0", "Blue");

            // The null sample becomes an empty value, and the third sample still gets 3.
            new TraceWrap(trace).SetTraceData(chId, new object[] { 1, null, 3 }, 10);

            TraceSamples samples = trace.Samples;
            Assert.Equal(new[] { "1", "", "3" }, samples.Select(sample => sample.GetValueOfCh(chId)));
        }
    }

    /// <summary>
    /// Scripts talking to the simulated device over the virtual CAN bus.
    /// </summary>
    [Collection(CanSystem.Collection)]
    public class ScriptingCanTests : IClassFixture<CanSystem>
    {
        private readonly CanSystem can;

        public ScriptingCanTests(CanSystem can)
        {
            this.can = can;
        }

        [Fact]
        public void ScriptWritesAndReadsODEntriesThroughDeviceWrap()
        {
            // transfer polls up to 1000 times 10 ms = 10 s, until the request is a response and no
            // OD row is still Pending. The doubled quotes become single ones in the script.
            string log = ScriptingHost.Run(@"
import time
from RalveLin import DCommPar, DCommParType, DCommParMode, ODDataType

def transfer(add):
    request = DCommPar(DCommParType.OD)
    request.CommParMode = DCommParMode.Request
    add(request.OD)
    Device._Device.AddCommPar(request)
    for _ in range(1000):
        if request.CommParMode == DCommParMode.Response and len(Device._ODEntries.Select(""consistency = 'Pending'"")) == 0:
            break
        time.sleep(0.01)

transfer(lambda od: od.AddWriteToBus('0x2004', '0x00', '4711', ODDataType.UNSIGNED32, '1000', ''))
transfer(lambda od: od.AddReadFromBusToTable('0x2004', '0x00', ODDataType.UNSIGNED32, '1000', '0', '0', ''))
row = Device._ODEntries.Select(""index = '0x2004'"")[0]
print('%s %s' % (row['value'], row['consistency']))
", ("Device", new DeviceWrap(can.Device)));

            // 4711 reaches the simulated device as four little-endian bytes, and reading it back
            // into the table marks the row Uploaded.
            Assert.Equal(BitConverter.GetBytes(4711u), can.Simulator.GetData(0x2004, 0x00));
            Assert.Contains("[ OK ] 4711 Uploaded\r\n", log);
        }

        [Fact]
        public void CyclicPDOSendsUntilAborted()
        {
            // After the first abort, the abort count is polled until it reads 0, up to 500 times
            // 10 ms.
            string log = ScriptingHost.Run(@"
import time
monitor = Device.CanMonitor
monitor.SendCyclicPDO(0x205, [[1, 2], [3, 4, 5]], 0.01, -1)
time.sleep(0.3)
aborted = monitor.AbortSendingPDO()
for _ in range(500):
    if monitor.AbortSendingPDO() == 0:
        break
    time.sleep(0.01)
print('%d %d' % (aborted, monitor.AbortSendingPDO()))
", ("Device", new DeviceWrap(can.Device)));

            // The sending thread took the aborted PDO off the wrapper's list when it ended.
            Assert.Contains("[ OK ] 1 0\r\n", log);
        }
    }
}
