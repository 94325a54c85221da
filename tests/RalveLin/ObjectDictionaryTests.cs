/*
 * Loads an object dictionary from inline XML and checks the rows it builds: attributes inherited
 * by sub-objects, an unknown access type, failing loads that keep the earlier rows, scaled values
 * and limits, representation changes, group cleanup on delete and special memory access requests.
 * Each test gets a fresh instance, so the constructor's load of Xml is every test's starting
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    /// <summary>
    /// A device's object dictionary loaded from a device OD XML.
    /// </summary>
    public class ObjectDictionaryTests
    {
        /// <summary>
        /// Speed is scaled through SpeedScaling, whose factor 0.5 drives the scaling test. Mode's
        /// access type MAYBE and Label's string type are the unusual cases other tests need.
        /// </summary>
        private const string Xml = @"<Device><ApplicationLayers><ObjectList>
  <Object index='0x2000' name='Speed' objectType='7' dataType='UNSIGNED32' accessType='RW' defaultValue='1500' lowLimit='100' highLimit='3000' scalingRef='SpeedScaling'/>
  <Object index='0x2001' name='Limits' objectType='9'>
    <SubObject subIndex='0x01' name='Low' dataType='INT16' accessType='RW' lowLimit='-100' highLimit='100' defaultValue='-5'/>
  </Object>
  <Object index='0x2002' name='Mode' objectType='7' dataType='UNSIGNED8' accessType='MAYBE' defaultValue='1'/>
  <Object index='0x2003' name='Label' objectType='7' dataType='VISIBLE_STRING' accessType='RW' length='8' defaultValue='abc'/>
  <Object index='0x2100' name='SpeedScaling' objectType='9'>
    <SubObject subIndex='0x01' name='ScalingFactor' dataType='REAL32' accessType='RO' defaultValue='0.5'/>
  </Object>
</ObjectList></ApplicationLayers></Device>";

        private readonly DDevice device = new DDevice(new DSystem("1", "0", "0", "0"), "D1", "Device 1");
        private readonly ObjectDictionary od;

        public ObjectDictionaryTests()
        {
            od = device.ObjectDictionary;
            od.LoadFromXMLFile(Xml, true);
        }

        private DataRow Entry(string index, string subIndex)
        {
            // Takes the first row matched by index and sub-index; plain objects are addressed with
            // sub-index 0x00.
            return od.Select(index, subIndex).Rows[0];
        }

        [Fact]
        public void SubObjectsInheritTheObjectsAttributes()
        {
            // Low gives only a name and a default, so its type, access and low limit must come
            // from the object; High gives its own and must keep them.
            od.LoadFromXMLFile(@"<Device><ApplicationLayers><ObjectList>
  <Object index='0x3000' name='Limits' objectType='9' dataType='INT16' accessType='RW' lowLimit='-100' highLimit='100'>
    <SubObject subIndex='0x01' name='Low' defaultValue='-5'/>
    <SubObject subIndex='0x02' name='High' dataType='UNSIGNED8' accessType='RO' lowLimit='0' highLimit='50' defaultValue='7'/>
  </Object>
</ObjectList></ApplicationLayers></Device>", true);

            DataRow low = Entry("0x3000", "0x01");
            Assert.Equal("Limits : Low", low["name"]);
            Assert.Equal(("INT16", "RW", "-100", "-5"), (low["dataType"], low["accessType"], low["lowLimit"], low["value"]));
            DataRow high = Entry("0x3000", "0x02");
            Assert.Equal(("UNSIGNED8", "RO", "50"), (high["dataType"], high["accessType"], high["highLimit"]));
        }

        [Fact]
        public void UnknownAccessTypeIsReadOnly()
        {
            // MAYBE is not a known access type, and the row falls back to RO.
            Assert.Equal("RO", Entry("0x2002", "0x00")["accessType"]);
        }

        [Theory]
        [InlineData("<Object index='0x2000' name='A' objectType='7' dataType='FLOAT' defaultValue='1'/>", "FLOAT")]
        [InlineData("<Object index='0x2000' name='A' objectType='7' dataType='UNSIGNED8'/><Object index='0x2000' name='B' objectType='7' dataType='UNSIGNED8'/>", "0x2000")]
        public void BadXmlFailsTheParseAndKeepsTheOldEntries(string objects, string named)
        {
            // The first case uses an unknown data type, the second gives index 0x2000 twice; each
            // failure message names the bad value.
            string xml = "<Device><ApplicationLayers><ObjectList>" + objects + "</ObjectList></ApplicationLayers></Device>";

            Exception e = Assert.ThrowsAny<Exception>(() => od.LoadFromXMLFile(xml, true));

            Assert.Contains(named, e.Message);
            // 0x2000 is still Speed from Xml and the row count is unchanged, so a failed load
            // leaves the loaded rows as they were.
            Assert.Equal("Speed", Entry("0x2000", "0x00")["name"]);
            Assert.Equal(5, od.Table.Rows.Count);
        }

        [Fact]
        public void ScaledValueIsStoredRawWithinTheScaledLimits()
        {
            string rowId = Entry("0x2000", "0x00")["rowID"].ToString();
            // The shown value is raw 1500 times factor 0.5 = 750.
            Assert.Equal("750", Entry("0x2000", "0x00")["valueRep"]);

            od.SetValue(rowId, "1000");

            // Scaled 1000 is stored as 1000 / 0.5 = 2000. The raw high limit 3000 allows at most
            // 1500 scaled, so 1600 is refused and the stored value stays 2000.
            Assert.Equal("2000", Entry("0x2000", "0x00")["value"]);
            Assert.Throws<TooHighException>(() => od.SetValue(rowId, "1600"));
            Assert.Equal("2000", Entry("0x2000", "0x00")["value"]);
        }

        [Fact]
        public void RawValueBelowTheLowLimitIsRefused()
        {
            string rowId = Entry("0x2001", "0x01")["rowID"].ToString();

            // -101 is one below the raw low limit -100; the default -5 is kept.
            Assert.Throws<TooLowException>(() => od.SetValue(rowId, "-101"));
            Assert.Equal("-5", Entry("0x2001", "0x01")["value"]);
        }

        [Fact]
        public void RepresentationSwitchRecomputesTheShownValues()
        {
            string rowId = Entry("0x2000", "0x00")["rowID"].ToString();

            od.SetRepresentation(rowId, Representation.Hex);
            // Hex shows the raw values, not the scaled ones: 1500 = 0x5DC and the limit 3000 =
            // 0xBB8, padded to eight digits.
            Assert.Equal("0x000005DC", Entry("0x2000", "0x00")["valueRep"]);
            Assert.Equal("0x00000BB8", Entry("0x2000", "0x00")["highLimitRep"]);

            od.SetRepresentation(rowId, Representation.Dec);
            // Back in Dec the raw 1500 is shown, not the scaled 750 seen before any switch.
            Assert.Equal("1500", Entry("0x2000", "0x00")["valueRep"]);

            string labelId = Entry("0x2003", "0x00")["rowID"].ToString();
            od.SetRepresentation(labelId, Representation.Hex);
            // A VISIBLE_STRING entry does not take Hex; its representation stays Default.
            Assert.Equal("Default", Entry("0x2003", "0x00")["representation"]);
        }

        [Fact]
        public void DeletedEntryLeavesAllItsGroups()
        {
            string rowId = Entry("0x2000", "0x00")["rowID"].ToString();
            od.AddToGroup("Drive", "D1", rowId);
            od.AddToGroup("Tuning", "D1", rowId);

            od.DeleteRow(new List<string> { rowId });

            // Both memberships of the deleted row are gone, leaving the groups table empty.
            Assert.Equal(0, od.Groups.Rows.Count);
            od.LoadFromXMLFile(Xml, true);
        }

        [Fact]
        public void SmaRequestsFindTheEntryByItsHexAddressAndUseItsType()
        {
            od.LoadFromXMLFile(@"<Device><ApplicationLayers><ObjectList>
  <Object index='0x2F00' name='Special Communication Module' objectType='9' dataType='UNSIGNED32' accessType='RW'>
    <SubObject subIndex='0x01' name='Register Address32'/>
    <SubObject subIndex='0x02' name='Register Value32'/>
    <SubObject subIndex='0x03' name='Register Address16'/>
    <SubObject subIndex='0x04' name='Register Value16'/>
  </Object>
</ObjectList></ApplicationLayers></Device>", true);
            SpecialMemoryAccessObjects sma = device.SpecialMemoryAccessObjects;
            DataTable entry = sma.GetNewRow();
            // The SMA entry is a 32-bit value at register address 0x2F0;
            // ReadRegisterAddressesValues must succeed against the 0x2F00 sub-objects loaded
            // above.
            entry.Rows[0]["Address"] = "0x000002F0";
            entry.Rows[0]["DataType"] = "INT32";
            entry.Rows[0]["Value"] = "70000";
            sma.AddNewRow(entry);
            Assert.True(sma.ReadRegisterAddressesValues());

            DCommPar read = new DCommPar(DCommParType.SMA);
            read.SMA.Add("0x000002F0", "", SMADataType.INT32, SMARequestType.ReadFromTable);
            sma.RequestPreProcessor(read);
            // ReadFromTable is answered by the preprocessor from the SMA table itself, with OK and
            // the stored value.
            Assert.Equal(("OK", "70000"), (read.SMA.tbl.Rows[0]["SMAResponseType"], read.SMA.tbl.Rows[0]["Value"]));

            DCommPar write = new DCommPar(DCommParType.SMA);
            write.SMA.AddWriteTableToBus("0x000002F0", SMADataType.INT16);
            sma.RequestProcessor(write);
            // The request names INT16, but the second OD row takes the entry's INT32 and goes to
            // sub-index 0x02, Register Value32. 70000 exceeds the INT16 maximum 32767, so the
            // entry's type must win.
            Assert.Equal(("0x02", "70000", "INT32"), (write.OD.tbl.Rows[1]["SubIndex"], write.OD.tbl.Rows[1]["Value"], write.OD.tbl.Rows[1]["ODDataType"]));
        }
    }
}
