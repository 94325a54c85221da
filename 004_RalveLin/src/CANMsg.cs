/*
 * Every accessor reads or writes a fixed slice of the one 8-byte buffer made in the constructor.
 * The typed views over bytes 4-7 overlap, so writing one changes what the others read. Length is a
 * separate value that the buffer never updates.
 */
using System;

namespace RalveLin
{
    /// <summary>
    /// One CAN frame of the PCAN and Vector path. Byte 0 is the command, bytes 1-2 the index, byte 3
    /// the subindex, and bytes 4-7 the data or abort code. Multi-byte fields are little-endian.
    /// Data and bData name the same 8-byte buffer.
    /// </summary>
    public class CANMsg
    {
        public enum CANMessageType
        {
            Unknown,
            Data,
            RTR,
        }

        /// <summary>
        /// Data returns this same array, and its setter copies into it, so a reference taken
        /// earlier still sees later writes.
        /// </summary>
        public byte[] bData;
        /// <summary>
        /// This is not checked against the buffer, and it stays 0 until it is set.
        /// </summary>
        byte dataLength;

        /// <summary>
        /// The full identifier, 11 or 29 bits; IsTypeExtended tells which.
        /// </summary>
        public uint Ident;
        public bool IsTypeExtended;
        public DateTime TimeStamp;
        public CANMessageType CANMsgType;

        /// <summary>
        /// A new frame has all eight bytes zero and is marked as a Data frame.
        /// </summary>
        public CANMsg()
        {
            bData = new byte[8];
            CANMsgType = CANMessageType.Data;
        }

        public byte[] Data
        {
            get
            {
                return bData;
            }
            // The value must have at least 8 bytes, or indexing throws an
            // IndexOutOfRangeException; any bytes after the eighth are ignored.
            set
            {
                // Copies exactly 8 bytes into the existing buffer.
                for (int i = 0; i < 8; i++)
                    bData[i] = value[i];
            }
        }

        /// <summary>
        /// This uses the same bytes as UInt32, and the getter's result lies in 0 to 4294967295. For
        /// example, bytes 00 00 02 06 read as 0x06020000. The setter keeps only the low 32 bits of
        /// the value.
        /// </summary>
        public long AbortCode
        {
            get
            {
                long Value = 0;
                for (int i = 0; i < 4; i++)
                    Value += (long)bData[4 + i] << (8 * i);

                return Value;
            }
            set
            {
                long Value = value;
                for (int i = 0; i < 4; i++)
                {
                    bData[4 + i] = (byte)(Value & 255);
                    Value >>= 8;
                }
            }
        }

        /// <summary>
        /// The result is 0 or 1; for example, bData[4] = 0x05 with bit 2 gives 1.
        /// </summary>
        public int GetDataBit(int DataIndex, int DataBit)
        {
            return (bData[DataIndex] >> DataBit) & 1;
        }

        /// <summary>
        /// Only the chosen bit changes, and the other seven bits of that byte keep their values.
        /// </summary>
        public void SetDataBit(int DataIndex, int DataBit, bool Value)
        {
            if (Value)
                bData[DataIndex] = (byte)(bData[DataIndex] | (1 << DataBit));
            else
                bData[DataIndex] = (byte)(bData[DataIndex] & ~(1 << DataBit));
        }

        /// <summary>
        /// The setter keeps the low 16 bits; for example, 0x1018 stores 0x18 in byte 1 and 0x10 in
        /// byte 2.
        /// </summary>
        public int Index
        {
            get { return this.bData[1] + 256 * this.bData[2]; }
            set
            {
                this.bData[1] = (byte)(value & 255);
                this.bData[2] = (byte)((value >> 8) & 255);
            }
        }

        public int SubIndex
        {
            get { return this.bData[3]; }
            set { this.bData[3] = (byte)(value & 255); }
        }

        public byte CmdByte
        {
            get { return this.bData[0]; }
            set { this.bData[0] = value; }
        }

        public byte Length
        {
            get
            {
                return dataLength;
            }
            set
            {
                dataLength = value;
            }
        }

        public sbyte Int8
        {
            get { return (SByte)(this.bData[4]); }
            set { this.bData[4] = (byte)value; }
        }

        public byte UInt8
        {
            get { return this.bData[4]; }
            set { this.bData[4] = value; }
        }

        public short Int16
        {
            // Bytes FF FF sum to 65535, which the cast to short turns into -1 in the default
            // unchecked context.
            get { return (short)(this.bData[4] + 256 * this.bData[5]); }
            set
            {
                this.bData[4] = (byte)(value & 255);
                this.bData[5] = (byte)((value >> 8) & 255);
            }
        }

        public UInt16 UInt16
        {
            get { return (UInt16)(this.bData[4] + 256 * this.bData[5]); }
            set
            {
                this.bData[4] = (byte)(value & 255);
                this.bData[5] = (byte)((value >> 8) & 255);
            }
        }

        public int Int32
        {
            // When byte 7 is 0x80 or higher, the int arithmetic wraps in the unchecked context and
            // gives the two's-complement value; for example, FF FF FF FF gives -1.
            get { return this.bData[4] + 256 * (this.bData[5] + 256 * (this.bData[6] + 256 * this.bData[7])); }
            set
            {
                this.bData[4] = (byte)(value & 255);
                this.bData[5] = (byte)((value >> 8) & 255);
                this.bData[6] = (byte)((value >> 16) & 255);
                this.bData[7] = (byte)((value >> 24) & 255);
            }
        }

        public UInt32 UInt32
        {
            // The sum is formed as an int and then cast, so FF FF FF FF goes from -1 to
            // 4294967295.
            get { return (UInt32)(this.bData[4] + 256 * (this.bData[5] + 256 * (this.bData[6] + 256 * this.bData[7]))); }
            set
            {
                this.bData[4] = (byte)(value & 255);
                this.bData[5] = (byte)((value >> 8) & 255);
                this.bData[6] = (byte)((value >> 16) & 255);
                this.bData[7] = (byte)((value >> 24) & 255);
            }
        }

        /// <summary>
        /// The IEEE 754 bits of the value, carried like UInt32 in bytes 4-7.
        /// </summary>
        public float Real32
        {
            // Both BitConverter calls use the machine's byte order, so the round trip keeps the
            // bits unchanged. For example, 1.0f becomes 0x3F800000, which is stored as bytes 00 00
            // 80 3F.
            get { return BitConverter.ToSingle(BitConverter.GetBytes(this.UInt32), 0); }
            set { this.UInt32 = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0); }
        }
    }
}
