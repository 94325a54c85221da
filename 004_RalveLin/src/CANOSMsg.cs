/*
 * Holds one CAN message for a serial link as raw byte buffers and gives typed views onto them. The
 * views are an 11-bit identifier packed into the first two identifier bytes and, in the 8-byte
 * payload, a command byte, a little-endian 16-bit index, a subindex byte and a 4-byte value area
 * at bytes 4 to 7. Every accessor reads or writes the buffers in place, so the value views overlap
 * and the last write wins. Length is stored apart from the buffers and is not derived from them.
 */
using System;
using System.Text;

namespace RalveLin
{
    public class CANOSMsg
    {
        /// <summary>
        /// Identifier buffer; only bytes 0 and 1 carry the identifier, and setting Ident zeroes
        /// bytes 2 and 3.
        /// </summary>
        public byte[] bIdent;
        public byte[] bData;
        byte dataLength;

        public string ErrorMessage;

        public CANOSMsg()
        {
            bIdent = new byte[4];
            bData = new byte[8];
        }

        public uint Ident
        {
            get
            {
                // Bits 10..3 sit in byte 0 and bits 2..0 in the top three bits of byte 1. For
                // 0x605, byte 0 is 0xC0 and byte 1 is 0xA0, and reading gives 0x600 | 5 = 0x605.
                // The setter drops bits above 10.
                uint Retval = (((UInt32)(this.bIdent[0])) << 3) | (((UInt32)(this.bIdent[1])) >> 5);
                return Retval;
            }
            set
            {
                this.bIdent[0] = (byte)((value >> 3) & 0xFF);
                this.bIdent[1] = (byte)((value << 5) & 0xFF);

                this.bIdent[2] = 0x00;
                this.bIdent[3] = 0x00;
            }
        }

        public byte[] Data
        {
            get
            {
                return bData;
            }
            set
            {
                // Copies the first 8 bytes into the existing buffer instead of replacing it, so
                // value must hold at least 8 bytes.
                for (int i = 0; i < 8; i++)
                    bData[i] = value[i];
            }
        }

        public long AbortCode
        {
            get
            {
                long Value = 0;
                // Reads bytes 4..7 low byte first, so the result is 0 to 0xFFFFFFFF; the setter
                // stores only the low 32 bits.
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

        public int GetDataBit(int DataIndex, int DataBit)
        {
            // Math.Pow(2, DataBit) builds the mask, so DataBit is 0..7 and the result is 0 or 1;
            // for byte 0x22 and bit 1 the result is 1.
            int Output = (bData[DataIndex] & ((int)Math.Pow(2, DataBit))) >> DataBit;
            return Output;
        }

        public void SetDataBit(int DataIndex, int DataBit, bool Value)
        {
            // Clearing uses 0xFF minus the mask; for bit 3 that is 0xF7.
            if (Value)
                bData[DataIndex] = (byte)(bData[DataIndex] | (byte)(Math.Pow(2, DataBit)));
            else
                bData[DataIndex] = (byte)(bData[DataIndex] & (byte)(0xFF - Math.Pow(2, DataBit)));
        }

        public int Index
        {
            // Bytes 1 and 2, low byte first, so 0x1018 is stored as 0x18 then 0x10.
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

        public byte Cmd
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
            // The sum is an int, and the cast to short turns bytes 0xFF, 0xFF (65535) into -1.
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
            get { return (UInt32)(this.bData[4] + 256 * (this.bData[5] + 256 * (this.bData[6] + 256 * this.bData[7]))); }
            set
            {
                this.bData[4] = (byte)(value & 255);
                this.bData[5] = (byte)((value >> 8) & 255);
                this.bData[6] = (byte)((value >> 16) & 255);
                this.bData[7] = (byte)((value >> 24) & 255);
            }
        }

        public float Real32
        {
            get
            {
                // BitConverter uses the host byte order; on a little-endian host this matches the
                // order the integer views use.
                float retval = BitConverter.ToSingle(this.bData, 4);
                return retval;
            }
            set
            {
                byte[] bytes = BitConverter.GetBytes(value);
                for (int i = 0; i < 4; i++)
                {
                    this.bData[4 + i] = bytes[i];
                }
            }
        }

        public void Clear()
        {
            dataLength = 0;
            for (int i = 0; i < 4; i++)
                bIdent[i] = 0;
            for (int i = 0; i < 8; i++)
                bData[i] = 0;
        }

        public CANOSMsg Copy()
        {
            // Clones both buffers so the copy shares no bytes with this message; ErrorMessage is
            // not carried over.
            return new CANOSMsg
            {
                bIdent = (byte[])this.bIdent.Clone(),
                bData = (byte[])this.bData.Clone(),
                Length = this.dataLength
            };
        }
    }
}
