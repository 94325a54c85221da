/*
 * Tests two CTool helpers. An ISO UTC timestamp must round-trip to the same instant with UTC kind.
 * Negative values must be shown in hex as two's complement at the width of their data type.
 */
using System;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    public class ToolTests
    {
        [Fact]
        public void IsoDateTimeReadsBackAsUtc()
        {
            DateTime time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);

            DateTime? read = CTool.FromIsoDateTimeUtc(CTool.ToIsoDateTimeUtc(time));

            // Comparing Kind as well catches a parse that returns the right ticks as local or
            // unspecified time.
            Assert.Equal((time, DateTimeKind.Utc), (read.Value, read.Value.Kind));
        }

        [Fact]
        public void NegativeValuesShowTheirTwosComplementInHex()
        {
            // The width follows the data type: -2 as INT8 is 0xFE and -1 as INT32 is 0xFFFFFFFF.
            // An INT64 value is split by a newline after its upper eight hex digits.
            Assert.Equal("0xFE", CTool.FormatToFit(-2, Representation.Hex, ODDataType.INT8));
            Assert.Equal("0xFFFFFFFF", CTool.FormatToFit(-1, Representation.Hex, ODDataType.INT32));
            Assert.Equal("0xFFFFFFFF\nFFFFFFFE", CTool.FormatToFit(-2, Representation.Hex, ODDataType.INT64));
        }
    }
}
