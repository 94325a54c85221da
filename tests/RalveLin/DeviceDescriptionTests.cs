/*
 * Checks how DeviceDescription.Parse splits description text into information lines and bit or
 * enum entries. The kind of the first entry line decides which later lines count as entries.
 */
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    public class DeviceDescriptionTests
    {
        [Fact]
        public void BitLinesCarryTheEnumLinesBelowThem()
        {
            // Traced: the first line is information, and Bit 0 loses its trailing period. Bit 1-3
            // collects the three value lines below it: '1..2' as a range with its comma dropped,
            // and '0x0A' as 10 with the text after the first colon kept whole.
            DeviceDescription d = new DeviceDescription().Parse("Status word\nBit 0: Ready.\nBit 1-3: Mode\n0: Off\n1..2: Slow,\n0x0A : Last: done");

            Assert.Equal(ODDescriptionType.Mixed, d.Type);
            Assert.Equal(new[] { "Status word" }, d.Information);
            Assert.Equal(2, d.Entries.Count);
            BitFieldEntry bit = Assert.IsType<BitFieldEntry>(d.Entries[0]);
            Assert.Equal(0, bit.BitIndex);
            Assert.Equal("Ready", bit.Description);
            // Bit 0 has no enums because the next line is another bit line.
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
            // Enum lines come first, so the type is Enum and the later bit line goes to
            // Information; negative values parse.
            DeviceDescription d = new DeviceDescription().Parse("-1: Fault\n-2: Warning\nBit 2: Spare");

            Assert.Equal(ODDescriptionType.Enum, d.Type);
            Assert.Equal(new[] { "Bit 2: Spare" }, d.Information);
            Assert.Equal(2, d.Entries.Count);
            Assert.Equal(-1L, Assert.IsType<EnumEntry>(d.Entries[0]).EnumValue);
            Assert.Equal(-2L, Assert.IsType<EnumEntry>(d.Entries[1]).EnumValue);
        }

        [Fact]
        public void RangeLinesOfTheFirstLinesKindStay()
        {
            DeviceDescription enums = new DeviceDescription().Parse("Error class\n-3: Underflow\n-1..0: Near zero\n7: Overflow\nBit 1: Spare");
            Assert.Equal(new[] { "Error class", "Bit 1: Spare" }, enums.Information);
            Assert.Equal(3, enums.Entries.Count);
            EnumRangeEntry nearZero = Assert.IsType<EnumRangeEntry>(enums.Entries[1]);
            Assert.Equal((-1L, 0L), (nearZero.StartEnumValue, nearZero.EndEnumValue));

            // Here bit lines come first, so the enum line is Information and Bit 2 stays the
            // second entry.
            DeviceDescription bits = new DeviceDescription().Parse("Bit 0-1: Mode\nBit 2: Enable\n-1: Error");
            Assert.Equal(new[] { "-1: Error" }, bits.Information);
            Assert.Equal(2, Assert.IsType<BitFieldEntry>(bits.Entries[1]).BitIndex);
        }

        [Fact]
        public void WideHexEnumValuesKeepTheirValue()
        {
            // 0xFFFFFFFF stays 4294967295 rather than -1, and 0x100000000 needs more than 32 bits,
            // so both are read as long.
            DeviceDescription d = new DeviceDescription().Parse("0xFFFFFFFF: All set\n0x100000000: Beyond");

            Assert.Equal(0xFFFFFFFFL, Assert.IsType<EnumEntry>(d.Entries[0]).EnumValue);
            Assert.Equal(0x100000000L, Assert.IsType<EnumEntry>(d.Entries[1]).EnumValue);
        }
    }
}
