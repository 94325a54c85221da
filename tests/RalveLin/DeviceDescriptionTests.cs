using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    public class DeviceDescriptionTests
    {
        [Fact]
        public void BitLinesCarryTheEnumLinesBelowThem()
        {
            DeviceDescription d = new DeviceDescription().Parse("Status word\nBit 0: Ready.\nBit 1-3: Mode\n0: Off\n1..2: Slow,\n0x0A : Last: done");

            Assert.Equal(ODDescriptionType.Mixed, d.Type);
            Assert.Equal(new[] { "Status word" }, d.Information);
            Assert.Equal(2, d.Entries.Count);
            BitFieldEntry bit = Assert.IsType<BitFieldEntry>(d.Entries[0]);
            Assert.Equal(0, bit.BitIndex);
            Assert.Equal("Ready", bit.Description);
            Assert.Empty(bit.Enums);

            BitFieldRangeEntry range = Assert.IsType<BitFieldRangeEntry>(d.Entries[1]);
            Assert.Equal((1, 3, "Mode"), (range.StartBitIndex, range.EndBitIndex, range.Description));
            Assert.Equal(3, range.Enums.Count);
            EnumEntry off = Assert.IsType<EnumEntry>(range.Enums[0]);
            Assert.Equal((0L, "Off"), (off.EnumValue, off.Description));
            EnumRangeEntry slow = Assert.IsType<EnumRangeEntry>(range.Enums[1]);
            Assert.Equal((1L, 2L, "Slow"), (slow.StartEnumValue, slow.EndEnumValue, slow.Description));
            EnumEntry last = Assert.IsType<EnumEntry>(range.Enums[2]);
            Assert.Equal((10L, "Last: done"), (last.EnumValue, last.Description));
        }

        [Fact]
        public void BitLineAfterEnumLinesIsInformation()
        {
            DeviceDescription d = new DeviceDescription().Parse("-1: Fault\n-2: Warning\nBit 2: Spare");

            Assert.Equal(ODDescriptionType.Enum, d.Type);
            Assert.Equal(new[] { "Bit 2: Spare" }, d.Information);
            Assert.Equal(2, d.Entries.Count);
            Assert.Equal(-1L, Assert.IsType<EnumEntry>(d.Entries[0]).EnumValue);
            Assert.Equal(-2L, Assert.IsType<EnumEntry>(d.Entries[1]).EnumValue);
        }
    }
}
