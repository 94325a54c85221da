using System;
using System.Runtime.InteropServices;

namespace Peak.Can.Basic
{
	/// <summary>
	/// The different bitrates for the BTR0/BTR1 register
	/// </summary>
	public enum TPCANBaudrate : ushort
	{
		/// <summary>
		/// 1 MBit/s
		/// </summary>
		PCAN_BAUD_1M      = 0x0014,
		
		/// <summary>
		/// 500 kBit/s
		/// </summary>
		PCAN_BAUD_500K    = 0x001C,
		
		/// <summary>
		/// 250 kBit/s
		/// </summary>
		PCAN_BAUD_250K    = 0x011C,

		/// <summary>
		/// 125 kBit/s
		/// </summary>
		PCAN_BAUD_125K    = 0x031C,

		/// <summary>
		/// 100 kBit/s
		/// </summary>
		PCAN_BAUD_100K    = 0x432F,

		/// <summary>
		/// 50 kBit/s
		/// </summary>
		PCAN_BAUD_50K     = 0x472F,

		/// <summary>
		/// 20 kBit/s
		/// </summary>
		PCAN_BAUD_20K     = 0x532F,

		/// <summary>
		/// 10 kBit/s
		/// </summary> 
		PCAN_BAUD_10K     = 0x672F,

		/// <summary>
		/// 5 kBit/s
		/// </summary>
		PCAN_BAUD_5K      = 0x7F7F,
	}

	/// <summary>
	/// Type of PCAN hardware 
	/// </summary>
	public enum TPCANType:byte
	{
		/// <summary>
		/// PCAN-ISA 82C200
		/// </summary>
		PCAN_TYPE_ISA         = 0x01,
		/// <summary>
		/// PCAN-ISA SJA1000
		/// </summary>
		PCAN_TYPE_ISA_SJA     = 0x09,
		/// <summary>
		/// PHYTEC ISA
		/// </summary>
		PCAN_TYPE_ISA_PHYTEC  = 0x04,
		/// <summary>
		/// PCAN-Dongle 82C200
		/// </summary>
		PCAN_TYPE_DNG         = 0x02,
		/// <summary>
		/// PCAN-Dongle EPP 82C200
		/// </summary>
		PCAN_TYPE_DNG_EPP     = 0x03,
		/// <summary>
		/// PCAN-Dongle SJA1000
		/// </summary>
		PCAN_TYPE_DNG_SJA     = 0x05,
		/// <summary>
		/// PCAN-Dongle EPP SJA1000
		/// </summary> 
		PCAN_TYPE_DNG_SJA_EPP = 0x06,
	}

	/// <summary>
	/// Represents the PCAN Classes Mode
	/// </summary>
	public enum TPCANMode : byte
	{
		/// <summary>
		/// Standard frame
		/// </summary>
		PCAN_MODE_STANDARD = 0x00,
		/// <summary>
		/// Extended frame
		/// </summary>
		PCAN_MODE_EXTENDED = 0x02,
	}

	/// <summary>
	/// Represents the PCAN Classes Message Type
	/// </summary>
	[Flags]
	public enum TPCANMessageType : byte
	{
		/// <summary>
		/// Standard frame
		/// </summary>
        PCAN_MESSAGE_STANDARD = 0x00,
        /// <summary>
        /// Remote frame
        /// </summary>
		PCAN_MESSAGE_RTR      = 0x01,
        /// <summary>
        /// Extended frame
        /// </summary>
		PCAN_MESSAGE_EXTENDED = 0x02,
		/// <summary>
		/// Status frame
		/// </summary>
		PCAN_MESSAGE_STATUS   = 0x80,
    }

    /// <summary>
    /// Represents a PCAN message
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)] 
	public struct TPCANMsg 
    {
		/// <summary>
		/// 11/29-bit message identifier
		/// </summary>
        public uint ID;
        /// <summary>
        /// Type of the message
        /// </summary>
		[MarshalAs(UnmanagedType.U1)] 
		public TPCANMessageType MSGTYPE; 
        /// <summary>
        /// Data Length Code of the message (0..8)
        /// </summary>
        public byte LEN;
        /// <summary>
        /// Data of the message (DATA[0]..DATA[7])
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] 
		public byte[] DATA; 
	}

	/// <summary>
	/// Represents a timestamp of a received PCAN message
	/// Total Microseconds = micros + 1000 * millis + 0xFFFFFFFF * 1000 * millis_overflow                    
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)] 
	public struct TPCANTimestamp    
	{
		/// <summary>
		/// Base-value: milliseconds: 0.. 2^32-1
		/// </summary>
		public uint millis;            
		/// <summary>
		/// Roll-arounds of millis
		/// </summary>
		public ushort millis_overflow;
		/// <summary>
		/// Microseconds: 0..999
		/// </summary>           
		public ushort micros;             
	}
}
