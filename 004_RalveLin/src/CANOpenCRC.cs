/*
 * Computes a 16-bit CRC with polynomial 0x1021, initial value 0, bits taken most significant first
 * and no final XOR, over a byte array or over the low byte of each char of a string.
 */
using System;

namespace RalveLin
{
    public class CANOpenCRC
    {
        public static UInt16 CRC(string s)
        {
            byte[] bb = new byte[s.Length];

            for (int i = 0; i < s.Length; i++)
            {
                bb[i] = (byte)s[i];
            }

            return CRC(bb);
        }

        public static UInt16 CRC(byte[] b)
        {
            UInt16 x;
            UInt16 crc = 0x0000;

            for (int i = 0; i < b.Length; i++)
            {
                x = b[i];

                // Example: byte 0x01 makes crc 0x0100; seven shifts reach 0x8000, and the eighth
                // overflows to 0 and XORs in 0x1021, giving 0x1021.
                crc = (UInt16)(crc ^ (x << 8));
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) == 0x8000)
                    {
                        crc = (UInt16)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc = (UInt16)(crc << 1);
                    }
                }
            }

            return crc;
        }
    }
}
