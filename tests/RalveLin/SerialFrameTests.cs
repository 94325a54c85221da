/*
 * Checks the serial framing and its CRC. CANOpenCRC must give the CRC-16/XMODEM check value. CAN
 * frames are passed through one SPConverter to produce wire bytes, and those bytes are decoded by
 * a second converter. The decoded frames must match the originals, frames with no data must
 * survive, and a frame with a changed checksum byte must be dropped.
 */
using System.Linq;
using System.Text;
using RalveLin;
using Xunit;

namespace Tests.RalveLin
{
    public class SerialFrameTests
    {
        [Fact]
        public void CrcIsCrc16Xmodem()
        {
            // 0x31C3 is the published check value of CRC-16/XMODEM for "123456789". The second
            // assert shows the string overload gives the same result as the byte overload on ASCII
            // bytes.
            Assert.Equal(0x31C3, CANOpenCRC.CRC(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(CANOpenCRC.CRC(Encoding.ASCII.GetBytes("abc")), CANOpenCRC.CRC("abc"));
        }

        private static CANOSMsg Frame(uint ident, params byte[] data)
        {
            // Length follows the data given, so Frame(0x080) builds a frame with no data bytes.
            var msg = new CANOSMsg { Ident = ident, Length = (byte)data.Length };
            data.CopyTo(msg.bData, 0);
            return msg;
        }

        [Fact]
        public void EncodedFramesDecodeBackWithEscapedBytes()
        {
            var sender = new SPConverter();
            sender.AddCANMsg(Frame(0x601, 0x40, 0xAA, 0x10, 0x00, 0xAA, 0xAA, 0x01, 0x02));
            sender.AddCANMsg(Frame(0x581, 0x60, 0x00, 0x20));
            var wire = sender.GetSerialData();
            // In the expected prefix, the first data byte 0x40 is followed by the payload's 0xAA
            // written twice, which is the escaping the test name refers to.
            Assert.Equal(new byte[] { 0xAA, 0x00, 8, 0xC0, 0x20, 0, 0, 0x40, 0xAA, 0xAA }, wire.Take(10).ToArray());

            var receiver = new SPConverter();
            receiver.AddSerialData(wire);
            var first = receiver.GetCANMsg();
            var second = receiver.GetCANMsg();
            Assert.Equal(0x601u, first.Ident);
            Assert.Equal(new byte[] { 0x40, 0xAA, 0x10, 0x00, 0xAA, 0xAA, 0x01, 0x02 }, first.bData);
            Assert.Equal(0x581u, second.Ident);
            Assert.Equal(3, second.Length);
            // The decoded Index comes from data bytes 1 and 2, least significant first: 0x00, 0x20
            // gives 0x2000.
            Assert.Equal(0x2000, second.Index);
            // After both frames have been read, the receiver has nothing left and returns null.
            Assert.Null(receiver.GetCANMsg());
        }

        [Fact]
        public void FrameWithNoDataDecodesBack()
        {
            var sender = new SPConverter();
            sender.AddCANMsg(Frame(0x080));
            sender.AddCANMsg(Frame(0x1A5, 0x01, 0x02, 0x03));

            var receiver = new SPConverter();
            receiver.AddSerialData(sender.GetSerialData());
            var sync = receiver.GetCANMsg();
            // A frame with no data (ident 0x080) must decode with length 0 and must not swallow
            // the frame after it.
            Assert.Equal((0x080u, (byte)0), (sync.Ident, sync.Length));
            Assert.Equal(0x1A5u, receiver.GetCANMsg().Ident);
            Assert.Null(receiver.GetCANMsg());
        }

        [Fact]
        public void FrameWithWrongChecksumIsDropped()
        {
            var sender = new SPConverter();
            sender.AddCANMsg(Frame(0x601, 0x40, 0x00, 0x10, 0x00));
            var wire = sender.GetSerialData();
            // Flipping the lowest bit of the last wire byte is enough for the receiver to drop the
            // whole frame rather than return it.
            wire[wire.Length - 1] ^= 0x01;

            var receiver = new SPConverter();
            receiver.AddSerialData(wire);
            Assert.Null(receiver.GetCANMsg());
        }
    }
}
