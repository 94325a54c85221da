/*
 * Runs one CAN port on a Vector XL or a PCAN adapter and moves frames between that adapter and
 * DCommQueue. Start opens the adapter that board.Type names, optionally falling back to another
 * board or to the other adapter family. It then applies the stored filter and starts Work, which
 * drains DCommQueue. Stop signals Work, waits for it and closes the adapter. A per-adapter receive
 * thread hands SDO-range standard frames to DCANOpens and queues received data frames as PDO
 * responses. A static handle list, shared by every instance, keeps PCAN discovery off channels
 * this process already holds.
 */
using System.Configuration;
using System.Threading;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Peak.Can.Basic;
using vxlapi_NET;

namespace RalveLin
{
    public partial class DHardwarePort : DComponent
    {
        /// <summary>
        /// Property names handed to OnPropertyChanged by the PortNo, BaudRate and IsInitialized
        /// setters, so listeners can compare against these constants.
        /// </summary>
        public const string PortNoPropertyStr = "PortNo";
        public const string BaudRatePropertyStr = "BaudRate";
        public const string HardwarePortStr = "HardwarePort";
        public const string IsInitializedPropertyStr = "IsInitialized";
        /// <summary>
        /// Backing field of IsInitialized: set true at the end of a successful Start and false at
        /// the beginning of Stop.
        /// </summary>
        private bool isInitialized = false;

        /// <summary>
        /// Common part of both filter kinds. The two flags choose which identifier types
        /// SetMessageFilters touches; a type whose flag is off is left out of the driver filter
        /// calls.
        /// </summary>
        [Serializable]
        public abstract class FilterOptionBase
        {
            /// <summary>
            /// Identifier widths in bits; the CodeMaskFilterOption pattern strings are exactly this
            /// long, 11 and 29 characters.
            /// </summary>
            public static readonly int STANDARD_ID_LENGTH = 11;
            public static readonly int EXTENDED_ID_LENGTH = 29;

            public bool IsStdFilterOn { get; set; }
            public bool IsExtFilterOn { get; set; }

            /// <summary>
            /// Both flags start off, so a fresh option makes SetMessageFilters skip every per-type
            /// driver filter call.
            /// </summary>
            public FilterOptionBase()
            {
                IsStdFilterOn = false;
                IsExtFilterOn = false;
            }

            /// <summary>
            /// The base returns null and both subclasses override it; the FilterOption getter
            /// returns whatever this yields, so a subclass without an override would read back as
            /// null.
            /// </summary>
            public virtual FilterOptionBase Clone()
            {
                return null;
            }
        }
        /// <summary>
        /// Inclusive identifier ranges, one for standard and one for extended frames.
        /// SetMessageFilters applies this kind only on PCAN boards, passing each enabled From/To
        /// pair to PCANBasic.FilterMessages.
        /// </summary>
        [Serializable]
        public class FromToFilterOption : FilterOptionBase
        {
            /// <summary>
            /// Standard bounds run from 0 to 2047 (0x7FF), the largest 11-bit value; the default
            /// and enable-all pairs both span that whole range.
            /// </summary>
            public static readonly uint STANDARD_FROM_DEFAULT = 0;
            public static readonly uint STANDARD_TO_DEFAULT = 2047;
            public static readonly uint STANDARD_MIN_FROM_TO = 0;
            public static readonly uint STANDARD_MAX_FROM_TO = 2047;
            public static readonly uint STANDARD_ENABLE_ALL_FROM = 0;
            public static readonly uint STANDARD_ENABLE_ALL_TO = 2047;
            /// <summary>
            /// The disable-all pair reverses the enable-all pair, putting From above To.
            /// </summary>
            public static readonly uint STANDARD_DISABLE_ALL_FROM = 2047;
            public static readonly uint STANDARD_DISABLE_ALL_TO = 0;
            /// <summary>
            /// SDO-only range 0x580 to 0x5FF; IsSDODeviceTransmit checks 0x581 to 0x5FF, one
            /// identifier narrower at the low end.
            /// </summary>
            public static readonly uint STANDARD_SDO_ONLY_FROM = 0x580;
            public static readonly uint STANDARD_SDO_ONLY_TO = 0x5FF;

            public static readonly uint EXTENDED_FROM_DEFAULT = 0;
            /// <summary>
            /// 536870911 is 2^29 - 1, the largest 29-bit identifier, matching EXTENDED_ID_LENGTH.
            /// </summary>
            public static readonly uint EXTENDED_TO_DEFAULT = 536870911;//0x1FFFFFFF;
            public static readonly uint EXTENDED_MIN_FROM_TO = 0;
            public static readonly uint EXTENDED_MAX_FROM_TO = 536870911; //0x1FFFFFFF;
            public static readonly uint EXTENDED_ENABLE_ALL_FROM = 0;
            public static readonly uint EXTENDED_ENABLE_ALL_TO = 536870911; //0x1FFFFFFF;
            public static readonly uint EXTENDED_DISABLE_ALL_FROM = 536870911;//0x1FFFFFFF;
            public static readonly uint EXTENDED_DISABLE_ALL_TO = 0;

            /// <summary>
            /// Defaults open both ranges fully, but with the flags still off nothing reaches the
            /// driver until a flag is set.
            /// </summary>
            public FromToFilterOption()
            {
                StdFrom = STANDARD_FROM_DEFAULT;
                StdTo = STANDARD_TO_DEFAULT;
                ExtFrom = EXTENDED_FROM_DEFAULT;
                ExtTo = EXTENDED_TO_DEFAULT;
            }

            /// <summary>
            /// Two options are equal only if both flags and all four bounds match; null and any
            /// other type, including CodeMaskFilterOption, compare unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                FromToFilterOption o = obj as FromToFilterOption;
                if(o == null)
                {
                    return false;
                }
                return o.IsExtFilterOn == IsExtFilterOn
                    && o.IsStdFilterOn == IsStdFilterOn
                    && o.StdFrom == StdFrom
                    && o.StdTo == StdTo
                    && o.ExtFrom == ExtFrom
                    && o.ExtTo == ExtTo;
            }

            /// <summary>
            /// Only the two flags feed the hash, so any two options that Equals accepts always hash
            /// alike, while options differing only in bounds share a hash.
            /// </summary>
            public override int GetHashCode()
            {
                return IsExtFilterOn.GetHashCode() & IsStdFilterOn.GetHashCode();
            }

            /// <summary>
            /// Returns a separate object with the same flags and bounds. Every member is a value
            /// type, so changes to the copy never reach the original; the FilterOption getter
            /// relies on this.
            /// </summary>
            public override FilterOptionBase Clone()
            {
                return new FromToFilterOption()
                {
                    IsExtFilterOn = IsExtFilterOn,
                    IsStdFilterOn = IsStdFilterOn,
                    StdFrom = StdFrom,
                    StdTo = StdTo,
                    ExtFrom = ExtFrom,
                    ExtTo = ExtTo,
                };
            }

            /// <summary>
            /// Setters do no range checking; CheckCobIDRange is the separate check. The constants
            /// above give 0..2047 for standard and 0..0x1FFFFFFF for extended bounds.
            /// </summary>
            public uint StdFrom
            {
                get;
                set;
            }
            public uint StdTo
            {
                get;
                set;
            }

            public uint ExtFrom
            {
                get;
                set;
            }
            public uint ExtTo
            {
                get;
                set;
            }

            /// <summary>
            /// Throws ArgumentOutOfRangeException when the identifier lies outside the range for
            /// its type, otherwise returns quietly. Example: cobID 0x800 as a standard id exceeds
            /// 0x7FF, so the message reads "CobID (0x800) is out of range [0x0;0x7FF]!"; the same
            /// value as an extended id passes.
            /// </summary>
            public static void CheckCobIDRange(uint cobID, bool isTypeExtended)
            {
                if (isTypeExtended)
                {
                    if (cobID < DHardwarePort.FromToFilterOption.EXTENDED_MIN_FROM_TO ||
                        DHardwarePort.FromToFilterOption.EXTENDED_MAX_FROM_TO < cobID)
                    {
                        throw new ArgumentOutOfRangeException(string.Format("CobID (0x{0:X}) is out of range [0x{1:X};0x{2:X}]!", cobID, EXTENDED_MIN_FROM_TO, EXTENDED_MAX_FROM_TO));
                    }
                }
                else // standard CAN frame
                {
                    if (cobID < DHardwarePort.FromToFilterOption.STANDARD_MIN_FROM_TO ||
                        DHardwarePort.FromToFilterOption.STANDARD_MAX_FROM_TO < cobID)
                    {
                        throw new ArgumentOutOfRangeException(string.Format("CobID (0x{0:X}) is out of range [0x{1:X};0x{2:X}]!", cobID, STANDARD_MIN_FROM_TO, STANDARD_MAX_FROM_TO));
                    }
                }
            }
        }

        /// <summary>
        /// Acceptance code and mask per identifier type, applied only on Vector boards through
        /// XL_CanSetChannelAcceptance. Each preset comes as a bit pattern, one character per
        /// identifier bit with X for a bit that may be anything, plus the hex mask and code that
        /// express it.
        /// </summary>
        [Serializable]
        public class CodeMaskFilterOption : FilterOptionBase
        {
            /// <summary>
            /// Accept-all: every pattern character is X and mask and code are zero, so no
            /// identifier bit is compared.
            /// </summary>
            public static readonly string STANDARD_ENABLE_ALL_ID = "XXXXXXXXXXX";
            public static readonly string STANDARD_ENABLE_ALL_MASK = "0";
            public static readonly uint STANDARD_ENABLE_ALL_INT_MASK = 0;
            public static readonly string STANDARD_ENABLE_ALL_CODE = "0";
            public static readonly uint STANDARD_ENABLE_ALL_INT_CODE = 0;

            /// <summary>
            /// Block-all: the mask 7FF covers all 11 bits and the code is zero, matching the
            /// all-zero pattern.
            /// </summary>
            public static readonly string STANDARD_BLOCK_ALL_ID = "00000000000";
            public static readonly string STANDARD_BLOCK_ALL_MASK = "7FF";
            public static readonly string STANDARD_BLOCK_ALL_CODE = "000";

            /// <summary>
            /// Worked example: mask 0x780 is 111 1000 0000 in 11 bits, so only the top four bits
            /// are compared; code 0x580 is 101 1000 0000, whose top four bits are 1011. That gives
            /// the pattern 1011 followed by seven X, which covers identifiers 0x580 to 0x5FF.
            /// </summary>
            public static readonly string STANDARD_ENABLE_SDO_ONLY_ID = "1011XXXXXXX";
            public static readonly string STANDARD_ENABLE_SDO_ONLY_MASK = "780";
            public static readonly string STANDARD_ENABLE_SDO_ONLY_CODE = "580";

            /// <summary>
            /// Code and mask values span 0..0x7FF for standard and 0..0x1FFFFFFF for extended
            /// identifiers, one bit per identifier bit.
            /// </summary>
            public static readonly uint STANDARD_MIN_CODEMASK = 0;
            public static readonly uint STANDARD_MAX_CODEMASK = 0x7FF;

            public static readonly string EXTENDED_ENABLE_ALL_ID = "XXXXXXXXXXXXXXXXXXXXXXXXXXXXX";
            public static readonly string EXTENDED_ENABLE_ALL_MASK = "0";
            public static readonly uint EXTENDED_ENABLE_ALL_INT_MASK = 0;
            public static readonly string EXTENDED_ENABLE_ALL_CODE = "0";
            public static readonly uint EXTENDED_ENABLE_ALL_INT_CODE = 0;

            /// <summary>
            /// Extended block-all: mask 1FFFFFFF compares all 29 bits against a zero code.
            /// </summary>
            public static readonly string EXTENDED_BLOCK_ALL_ID = "00000000000000000000000000000";
            public static readonly string EXTENDED_BLOCK_ALL_MASK = "1FFFFFFF";
            public static readonly string EXTENDED_BLOCK_ALL_CODE = "00000000";

            public static readonly uint EXTENDED_MIN_CODEMASK = 0;
            public static readonly uint EXTENDED_MAX_CODEMASK = 0x1FFFFFFF;

            public CodeMaskFilterOption()
            {
                // All four defaults are zero, so a new option accepts every identifier.
                StdCode = STANDARD_ENABLE_ALL_INT_CODE;
                StdMask = STANDARD_ENABLE_ALL_INT_MASK;
                ExtCode = EXTENDED_ENABLE_ALL_INT_CODE;
                ExtMask = EXTENDED_ENABLE_ALL_INT_MASK;
            }

            /// <summary>
            /// Copies flags, codes and masks into a new object; all are value types, so the copy is
            /// fully independent of this one.
            /// </summary>
            public override FilterOptionBase Clone()
            {
                return new CodeMaskFilterOption()
                {
                    IsExtFilterOn = IsExtFilterOn,
                    IsStdFilterOn = IsStdFilterOn,
                    StdCode = StdCode,
                    StdMask = StdMask,
                    ExtCode = ExtCode,
                    ExtMask = ExtMask,
                };
            }

            /// <summary>
            /// Equal only when both flags and all four code/mask values match; null or a
            /// FromToFilterOption gives false.
            /// </summary>
            public override bool Equals(object obj)
            {
                CodeMaskFilterOption o = obj as CodeMaskFilterOption;
                if(o == null)
                {
                    return false;
                }
                return o.IsExtFilterOn == IsExtFilterOn
                    && o.IsStdFilterOn == IsStdFilterOn
                    && o.StdCode == StdCode
                    && o.StdMask == StdMask
                    && o.ExtCode == ExtCode
                    && o.ExtMask == ExtMask;
            }

            /// <summary>
            /// Hash from the flags alone, so it stays consistent with Equals while options that
            /// differ only in code or mask collide.
            /// </summary>
            public override int GetHashCode()
            {
                return IsExtFilterOn.GetHashCode() & IsStdFilterOn.GetHashCode();
            }

            /// <summary>
            /// Code and mask for standard frames; the setters accept any uint, and
            /// SetMessageFilters passes them unchanged to the driver when IsStdFilterOn is set.
            /// </summary>
            public uint StdCode
            {
                get;
                set;
            }
            public uint StdMask
            {
                get;
                set;
            }
            /// <summary>
            /// Extended counterparts, passed to the driver only when IsExtFilterOn is set.
            /// </summary>
            public uint ExtCode
            {
                get;
                set;
            }
            public uint ExtMask
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Labels the filter kinds. SetMessageFilters does not read it; it picks FromToFilterOption
        /// or CodeMaskFilterOption from board.Type.
        /// </summary>
        public enum FilterOptionType
        {
            None = 0,
            FromTo = 1,
            CodeMask = 2,
        }

        public enum TypeOfMessage
        {
            Standard = 0,
            Extended = 1,
        }

        /// <summary>
        /// List of PCAN channel handles this process has initialized. Each method takes the list's
        /// own lock, so PCANInit, PCANEnd and adapter discovery can call it from different threads.
        /// It is a list, not a set: a handle added twice must be removed twice.
        /// </summary>
        private class UsedPCANHandles
        {
            private List<byte> alreadyUsedPCANHandles;

            public UsedPCANHandles()
            {
                alreadyUsedPCANHandles = new List<byte>();
            }

            public void Add(byte pcanHandle)
            {
                lock (alreadyUsedPCANHandles)
                {
                    alreadyUsedPCANHandles.Add(pcanHandle);
                }
            }

            public void Remove(byte pcanHandle)
            {
                lock (alreadyUsedPCANHandles)
                {
                    alreadyUsedPCANHandles.Remove(pcanHandle);
                }
            }

            public bool IsPCANHandleInUse(byte pcanHandle)
            {
                lock (alreadyUsedPCANHandles)
                {
                    return alreadyUsedPCANHandles.Contains(pcanHandle);
                }
            }

            /// <summary>
            /// Returns an array copied under the lock, so the caller can enumerate it while other
            /// threads add or remove handles.
            /// </summary>
            public IEnumerable<byte> AlreadyUsedPCANHandles()
            {
                lock (alreadyUsedPCANHandles)
                {
                    return alreadyUsedPCANHandles.ToArray();
                }
            }
        }

        /// <summary>
        /// Static, so every DHardwarePort shares it: PCANInit adds its handle after a successful
        /// Initialize, PCANEnd removes it, and GetAvailablePCANAdapters skips listed handles unless
        /// asked to keep them.
        /// </summary>
        private static DHardwarePort.UsedPCANHandles alreadyUsedPCANHandles = new DHardwarePort.UsedPCANHandles();
        /// <summary>
        /// Return codes of WaitForSingleObject; RXVectorThread compares only against WAIT_TIMEOUT,
        /// so any other result, a failure included, leads to a read pass.
        /// </summary>
        private enum WaitResults
        {
            WAIT_OBJECT_0 = 0, WAIT_ABANDONED = 0x80, WAIT_TIMEOUT = 0x102, INFINITE = 0xFFFF, WAIT_FAILED = 0x0FFFFFFF
        }

        /// <summary>
        /// Win32 wait used by RXVectorThread on the notification handle from XL_SetNotification,
        /// with a 1000 ms timeout so the loop wakes at least once a second.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WaitForSingleObject(int handle, int timeOut);
        private const string STR_BoardAmbiguous = "The board cannot be matched unambiguously";

        private const string STR_PCAN_ADAPTER_IS_UNPLUGGED = "PCAN adapter is unplugged.";
        private const string STR_PCANInUse = "PCAN adapter is in use.";

        /// <summary>Event for Receiving PCAN-Messages</summary>
        private AutoResetEvent pcanReceiveEvent;
        /// <summary>
        /// Channel handle chosen by PCANInit; every later PCANBasic call of this port (Read, Write,
        /// Reset, filters, Uninitialize) uses it.
        /// </summary>
        private byte activePCANHardware;
        /// <summary>
        /// Started at the end of a successful PCANInit and aborted in PCANEnd.
        /// </summary>
        private Thread rxPCANThread;
        private const string STR_PCANAdapterUnpluggedErrorMessage = "PCAN adapter is unplugged.";
        private const string STR_PCANBoardUnavailableErrorMessage = "PCAN adapter is unplugged.";

        #region Fields

        /// <summary>
        /// Both stay -1 until VectorPortInit: XL_OpenPort writes portHandle and XL_SetNotification
        /// writes eventHandle, which RXVectorThread waits on.
        /// </summary>
        private int portHandle = -1;
        private int eventHandle = -1;
        private string VECTORNOADAPTERERRORMESSAGE = "Vector adapter is unplugged.";
        /// <summary>
        /// Top bit of a Vector identifier flags an extended frame: SendCANMessage ORs it in,
        /// IsStandardXLMessage tests it and RemoveExtFlagFromXLMsgCobID clears it.
        /// </summary>
        private const uint XL_CAN_EXT_MSG_ID = 0x80000000;
        /// <summary>
        /// Channel mask from XL_GetChannelMask; every Vector call of this port passes it to select
        /// the one opened channel.
        /// </summary>
        private ulong accessMask;
        /// <summary>
        /// Application name handed to XL_OpenPort. Being static, it applies to all instances and is
        /// read at each VectorPortInit, so a change counts from the next Start on.
        /// </summary>
        public static string vectorXLAppName = "MOBILEEngineer";

        /// <summary>
        /// Public fields behind PortNo and BaudRate; writing them directly skips the change
        /// notification. The BaudRate text is in kbit/s, for example "500".
        /// </summary>
        public string portNo;
        public string baudRate;
        /// <summary>
        /// Created only after an adapter opened, so it is null before the first successful Start.
        /// Receive threads hand SDO-range frames to it and Work routes CANOpen requests through it.
        /// </summary>
        private DCANOpens FCANOpens;
        /// <summary>
        /// Shared between threads: Work takes entries from it and the receive threads add PDO
        /// responses to it.
        /// </summary>
        public DCommQueue DCommQueue;
        /// <summary>
        /// Stop sets doStop and spins until Work clears isRunning; Stop then resets doStop so the
        /// next Start's Work loop runs.
        /// </summary>
        private bool isRunning;
        private bool doStop;
        private Thread workThread;
        private const string STRPCANCANNOTCLEARQUEUE = "Cannot clear transmit queue of PCan driver.\nError code: {0}";
        private const string STRVECTORCANNOTCLEARTRANSMITQUEUE = "Cannot clear transmit queue of Vector driver.\nError code: {0}";

        /// <summary>
        /// Raises the change event only when the value really changes; only Start and Stop set it.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
            private set
            {
                if (isInitialized != value)
                {
                    isInitialized = value;
                    OnPropertyChanged(DHardwarePort.IsInitializedPropertyStr);
                }
            }
        }

        private Thread rxVectorThread;
        /// <summary>
        /// Created anew in each VectorPortInit and closed in VectorEnd; it is also the lock that
        /// keeps XL_Receive in RXVectorThread and XL_CanTransmit in SendCANMessage from running at
        /// once.
        /// </summary>
        private vxlapi_NET.XLDriver vectorXLDriver;
        /// <summary>
        /// Bus type passed to both XL_OpenPort and XL_ActivateChannel.
        /// </summary>
        private XLDefine.XL_BusTypes vectorCanBusType = XLDefine.XL_BusTypes.XL_BUS_TYPE_CAN;
        private DBoard board;
        /// <summary>
        /// SetMessageFilters reads this as FromToFilterOption on PCAN boards and as
        /// CodeMaskFilterOption on Vector boards.
        /// </summary>
        private FilterOptionBase filterOption;

        #endregion Fields

        #region Properties

        /// <summary>
        /// The getter returns a clone, so editing the result changes nothing until it is assigned
        /// back. The setter keeps the given reference as is, and the driver sees it only at the
        /// next SetMessageFilters, that is at Start or ApplyMessageFilterSettings.
        /// </summary>
        public FilterOptionBase FilterOption
        {
            get
            {
                if (filterOption != null)
                {
                    return filterOption.Clone();
                }
                return null;
            }
            set
            {
                filterOption = value;
            }
        }

        public DBoard Board
        {
            get { return board; }
        }

        /// <summary>
        /// VectorPortInit and PCANInit overwrite this when they fall back to another device.
        /// </summary>
        public string PortNo
        {
            get
            {
                return portNo;
            }
            set
            {
                if (portNo != value)
                {
                    portNo = value;
                    OnPropertyChanged(DHardwarePort.PortNoPropertyStr);
                }
            }
        }

        /// <summary>
        /// Kbit/s as text: VectorPortInit multiplies it by 1000, PCANInit maps it to a PCAN
        /// constant.
        /// </summary>
        public string BaudRate
        {
            get
            {
                return baudRate;
            }
            set
            {
                if (baudRate != value)
                {
                    baudRate = value;
                    OnPropertyChanged(DHardwarePort.BaudRatePropertyStr);
                }
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Only stores settings and creates the queue and the auto-reset event that PCAN will
        /// signal; no adapter is touched until Start. PortNo and BaudRate go through their setters
        /// and so raise change events.
        /// </summary>
        public DHardwarePort(DBoard p_board, string p_portNumber, string p_baudRate)
        {
            board = p_board;
            PortNo = p_portNumber;
            BaudRate = p_baudRate;

            this.DCommQueue = new DCommQueue();

            doStop = false;
            isRunning = false;

            pcanReceiveEvent = new System.Threading.AutoResetEvent(false);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Plain start without fallback: only the adapter named by board.Type is tried.
        /// </summary>
        public void Start()
        {
            Start(SemiAutomaticConnection.None);
        }

        /// <summary>
        /// Starts connection, possibly tries to connect to other existing interface if the selected interface is not available
        /// </summary>
        public void Start(SemiAutomaticConnection con)
        {
            // A second Start without Stop throws. The ConnectToOtherBoardWithSameType flag in con
            // lets the init routine pick another board of the same family. A value of exactly
            // ConnectToOtherBoardWithSameProtocol also allows falling back to the other adapter
            // family. lastExceptionMessage keeps the first failure so the final error names it.
            if (IsInitialized)
            {
                throw new Exception("Port already initialized!");
            }
            
            string lastExceptionMessage = "";

            try
            {
                // Only VectorCAN and PCAN open an adapter here; for any other board.Type the port
                // is still marked initialized and Work is started.
                switch (board.Type)
                {
                    case BoardType.VectorCAN:
                        try
                        {
                            VectorPortInit(con.HasFlag(SemiAutomaticConnection.ConnectToOtherBoardWithSameType));
                            FCANOpens = new DCANOpens(this);
                            board.Type = BoardType.VectorCAN;
                        }
                        catch (AmbiguousException amb)
                        {
                            // An ambiguous board is passed on unchanged and no fallback is tried.
                            lastExceptionMessage = amb.Message;
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Trace of the Vector failure path: the message is kept. With the
                            // protocol fallback, PCANInit runs with fallback enabled; on success
                            // board.Type becomes PCAN and the message is cleared. Otherwise the
                            // bare throw re-raises the Vector exception, and the outer catch turns
                            // it into a new Exception with that message. If PCANInit fails too,
                            // the same Vector message is what the caller sees.
                            lastExceptionMessage = ex.Message;
                            // the wanted adapter is not plugged in or it does not support CAN
                            
                            // try to connect to another CAN adapter
                            try
                            {
                                if (con == SemiAutomaticConnection.ConnectToOtherBoardWithSameProtocol)
                                {
                                    PCANInit(con != SemiAutomaticConnection.None);
                                    FCANOpens = new DCANOpens(this);
                                    board.Type = BoardType.PCAN;
                                    lastExceptionMessage = "";
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            catch (AmbiguousException amb)
                            {
                                lastExceptionMessage = amb.Message;
                                throw;
                            }
                        }
                        break;
                    case BoardType.PCAN:
                        try
                        {
                            // detect whether existing PCAN adapters are plugged in and get informations of the device
                            PCANInit(con.HasFlag(SemiAutomaticConnection.ConnectToOtherBoardWithSameType));
                            FCANOpens = new DCANOpens(this);
                            board.Type = BoardType.PCAN;
                        }
                        catch (AmbiguousException amb)
                        {
                            lastExceptionMessage = amb.Message;
                            throw;
                        }
                        catch (Exception ex)
                        {
                            // Mirror of the Vector branch: a failed PCAN open may fall back to
                            // Vector, with the PCAN message kept for the final error.
                            lastExceptionMessage = ex.Message;
                            // the wanted adapter is not plugged in or it does not support CAN
                            
                            // try to connect to another CAN adapter
                            try
                            {
                                if (con == SemiAutomaticConnection.ConnectToOtherBoardWithSameProtocol)
                                {
                                    VectorPortInit(con != SemiAutomaticConnection.None);
                                    FCANOpens = new DCANOpens(this);
                                    board.Type = BoardType.VectorCAN;
                                    lastExceptionMessage = "";
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            catch (AmbiguousException amb)
                            {
                                lastExceptionMessage = amb.Message;
                                throw;
                            }
                        }
                        break;
                }
                // Filters are set after the adapter opened, because they use activePCANHardware or
                // portHandle filled by the init routines.
                SetMessageFilters();

                // Set before Work starts, so Work's first requests are not answered as not
                // initialized.
                IsInitialized = true;
                
                // Set here as well as in Work, so a Stop right after Start waits for Work to leave
                // its loop instead of resetting doStop before Work sees it.
                isRunning = true;
                workThread = new System.Threading.Thread(new ThreadStart(Work));
                workThread.Start();
            }
            catch (AmbiguousException)
            {
                // AmbiguousException passes through with its type intact, so callers can tell it
                // apart from other failures.
                throw;
            }
            catch (Exception)
            {
                // Any other failure with a recorded message becomes a plain Exception with that
                // text, so the original exception type is not kept; without a recorded message the
                // original is rethrown.
                if (lastExceptionMessage != "")
                {
                    throw new Exception(lastExceptionMessage);
                }
                throw;
            }
        }
        
        /// <summary>
        /// Clears IsInitialized first, then asks Work to stop and waits for it. Only after that
        /// does it close the CANOpen state and the adapter, so Work no longer sends through them.
        /// Calling it on a port that never started only toggles the flags.
        /// </summary>
        public void Stop()
        {
            bool wasInited = IsInitialized;
            IsInitialized = false;

            doStop = true;
            
            // This waits until Work leaves its loop. isRunning is set when Start starts the work
            // thread, so without a started work thread there is no wait.
            while (isRunning)
            {
                Thread.Sleep(10);
            }
            // Teardown runs only if Start had succeeded, since the receive threads and driver
            // objects exist only then; errors during teardown are swallowed.
            if (wasInited)
            {
                try
                {
                    switch (board.Type)
                    {
                        case BoardType.VectorCAN:
                            FCANOpens.Clear();
                            VectorEnd();
                            break;
                        case BoardType.PCAN:
                            FCANOpens.Clear();
                            PCANEnd();
                            break;
                    }
                }
                catch
                {
                    // exception is not interesting
                }
            }
            // Reset so that the next Start's Work loop is not stopped at once.
            doStop = false;
        }

        /// <summary>
        /// Restarts the port so the adapter is reopened and SetMessageFilters applies the current
        /// filterOption. The restart uses no fallback, but board.Type and the board IDs keep
        /// whatever an earlier fallback wrote.
        /// </summary>
        public void ApplyMessageFilterSettings()
        { 
            Stop();
            Start();
        }

        /// <summary>
        /// Opens one Vector channel. It checks the configuration switch, reads the driver
        /// configuration and picks a channel, then opens and activates the port. Next it registers
        /// the notification event, sets bit timing from BaudRate and starts RXVectorThread. With
        /// tryToConnectOtherDevice it may rewrite the board's ID, name, port list and PortNo.
        /// </summary>
        public void VectorPortInit(bool tryToConnectOtherDevice)
        {
            // The adapter section of the executable's configuration decides whether Vector is
            // allowed; when the section is missing a default AdapterSection is used.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AdapterSection adapterSection = null;
            adapterSection = (config.Sections[AppConfiguration.AdapterSection] as AdapterSection);
            if (config.Sections[AppConfiguration.AdapterSection] == null)
            {
                adapterSection = new AdapterSection();
            }
            if (!adapterSection.IsVectorEnabled)
            {
                throw new Exception("Vector adapter support is disabled in application configuration file!");
            }

            vectorXLDriver = new vxlapi_NET.XLDriver();
            
            XLClass.xl_driver_config driver_config = new XLClass.xl_driver_config();
            vectorXLDriver.XL_GetDriverConfig(ref driver_config);

            // look for our interface: either first CAN interface or one that has specific serial number
            XLDefine.XL_HardwareType hwType = XLDefine.XL_HardwareType.XL_HWTYPE_NONE;

            uint hwIndex = 0;
            uint hwChannel = 0;
            
            // Fallback: the first channel whose type is neither NONE nor VIRTUAL is the candidate
            // device.
            if (tryToConnectOtherDevice)
            {
                // we want to connect to any existing VectorCAN device that is supported with MobileEngineer
                int firstAppropriateDeviceChannelIndex = -1;
                for (int i = 0; i < driver_config.channelCount; i++)
                {
                    if
                        ((driver_config.channel[i].hwType != XLDefine.XL_HardwareType.XL_HWTYPE_NONE)
                         && (driver_config.channel[i].hwType != XLDefine.XL_HardwareType.XL_HWTYPE_VIRTUAL))
                    {
                        firstAppropriateDeviceChannelIndex = i;
                        break;
                    }
                }
                // check for availability of node
                bool allChannelsAreFromOneDevice = true;
                // Every non-virtual channel must carry the candidate's serial number for the board
                // to be taken without FindVectorPort. Example: two hardware channels with the same
                // serial plus one virtual channel give true; a second device with a different
                // serial gives false.
                for (int i = 0; i < driver_config.channelCount; i++)
                {
                    if ((driver_config.channel[i].hwType != XLDefine.XL_HardwareType.XL_HWTYPE_VIRTUAL)
                        && (driver_config.channel[i].serialNumber != driver_config.channel[firstAppropriateDeviceChannelIndex].serialNumber))
                    {
                        allChannelsAreFromOneDevice = false;
                    }
                }
                
                // One device: the board is rewritten to describe it, with ports numbered from "1"
                // and PortNo set to "1".
                if (allChannelsAreFromOneDevice == true)
                {
                    // overwrite values in board
                    if (firstAppropriateDeviceChannelIndex == -1)
                    {
                        // No hardware channel at all means no Vector adapter is present.
                        throw new Exception(VECTORNOADAPTERERRORMESSAGE);
                    }

                    board.HardwareID = driver_config.channel[firstAppropriateDeviceChannelIndex].serialNumber.ToString();
                    board.HardwareName = GetVectorHardwareName(driver_config.channel[firstAppropriateDeviceChannelIndex]);

                    // The port count is the number of channels sharing the candidate's serial; two
                    // such channels give PortNumbers {"1", "2"}.
                    uint numOfPorts = 0;
                    for (int i = 0; i < driver_config.channelCount; i++)
                    {
                        if (driver_config.channel[i].serialNumber == driver_config.channel[firstAppropriateDeviceChannelIndex].serialNumber)
                        {
                            ++numOfPorts;
                        }
                    }
                    string[] portNumbers = new string[numOfPorts];
                    for (int i = 0; i < portNumbers.Length; i++)
                    {
                        portNumbers[i] = (i+1).ToString();
                    }
                    board.PortNumbers = portNumbers;

                    PortNo = portNumbers[0];

                    driver_config.channel[firstAppropriateDeviceChannelIndex].busParams.bitrate = uint.Parse(BaudRate);
                    // The candidate channel's type, index and channel number feed
                    // XL_GetChannelMask below.
                    hwType = driver_config.channel[firstAppropriateDeviceChannelIndex].hwType;
                    hwIndex = driver_config.channel[firstAppropriateDeviceChannelIndex].hwIndex;
                    hwChannel = driver_config.channel[firstAppropriateDeviceChannelIndex].hwChannel;
                }
                else if (!FindVectorPort(driver_config, ref hwType, ref hwIndex, ref hwChannel))
                {
                    // Several devices: when FindVectorPort finds no port, the board is reported as
                    // ambiguous rather than missing.
                    throw new AmbiguousException(STR_BoardAmbiguous);
                }
            }
            else if (!FindVectorPort(driver_config, ref hwType, ref hwIndex, ref hwChannel))
            {
                // Without fallback, a failed FindVectorPort means the adapter is reported as
                // unplugged.
                throw new Exception(VECTORNOADAPTERERRORMESSAGE);
            }
            // mask starts as a copy and is passed by ref, so whatever XL_OpenPort writes back
            // lands in mask while accessMask keeps the computed channel.
            accessMask = vectorXLDriver.XL_GetChannelMask(hwType, (int)hwIndex, (int)hwChannel);
            ulong mask = accessMask;

            // Order: open the port, request chip state, activate the channel, then register the
            // notification that fills eventHandle for RXVectorThread.
            vectorXLDriver.XL_OpenPort(ref portHandle, vectorXLAppName, accessMask,
                ref mask, 1, XLDefine.XL_InterfaceVersion.XL_INTERFACE_VERSION_V3, vectorCanBusType);
            vectorXLDriver.XL_CanRequestChipState(portHandle, accessMask);
            vectorXLDriver.XL_ActivateChannel(portHandle, accessMask, vectorCanBusType, XLDefine.XL_AC_Flags.XL_ACTIVATE_NONE);
            vectorXLDriver.XL_SetNotification(portHandle, ref eventHandle, 1);

            // BaudRate is in kbit/s; multiplying by 1000 gives bit/s, so "500" becomes 500000.
            uint baudRateParsed = uint.Parse(BaudRate);
            baudRateParsed = baudRateParsed * 1000;
            byte sjw, tseg1, tseg2, sam;

            // more parameters can be set if necessary
            switch (baudRateParsed)
            {
                // Bit-timing values per supported rate: 500000 gives sjw 1, tseg1 8, tseg2 7, sam
                // 0. A rate without a case, such as 50 kbit/s, throws FormatException.
                case 1000000:
                    sjw = 1;
                    tseg1 = 4;
                    tseg2 = 3;
                    sam = 0;
                    break;
                case 800000:
                    sjw = 1;
                    tseg1 = 6;
                    tseg2 = 3;
                    sam = 0;
                    break;
                case 500000:
                    sjw = 1;
                    tseg1 = 8;
                    tseg2 = 7;
                    sam = 0;
                    break;
                case 250000:
                    sjw = 1;
                    tseg1 = 8;
                    tseg2 = 7;
                    sam = 1;
                    break;
                case 125000:
                    sjw = 1;
                    tseg1 = 8;
                    tseg2 = 7;
                    sam = 1;
                    break;
                case 100000:
                    sjw = 4;
                    tseg1 = 11;
                    tseg2 = 8;
                    sam = 1;
                    break;
                case 20000:
                    sjw = 4;
                    tseg1 = 16;
                    tseg2 = 8;
                    sam = 1;
                    break;
                case 10000:
                    sjw = 4;
                    tseg1 = 16;
                    tseg2 = 8;
                    sam = 1;
                    break;
                default:
                    throw new FormatException("Bad BaudRate!");
            }
            // The chosen rate and timing reach the channel in one XL_CanSetChannelParams call.
            XLClass.xl_chip_params setChipParams = new XLClass.xl_chip_params();
            setChipParams.bitrate = baudRateParsed;
            setChipParams.sjw = sjw;
            setChipParams.tseg1 = tseg1;
            setChipParams.tseg2 = tseg2;
            setChipParams.sam = sam;
            vectorXLDriver.XL_CanSetChannelParams(portHandle, accessMask, setChipParams);

            // The receive thread starts last, after the port and eventHandle exist.
            rxVectorThread = new Thread(RXVectorThread);
            rxVectorThread.Start();
        }

        /// <summary>
        /// Name of the HW_TYPE member whose value equals the channel's hwType; Enum.GetName gives
        /// null when no member has that value.
        /// </summary>
        public static String GetVectorHardwareName(XLClass.xl_channel_config dc) 
        {
            return Enum.GetName(typeof(HW_TYPE), dc.hwType);
        }

        /// <summary>
        /// Opens one PCAN channel. It checks the configuration switch, maps BaudRate, discovers
        /// free adapters and picks one, then initializes it. Finally it registers the receive event
        /// and starts RXPCANThread. With tryToConnectOtherDevice it rewrites the board's
        /// HardwareID, port list and PortNo.
        /// </summary>
        private void PCANInit(bool tryToConnectOtherDevice)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            AdapterSection adapterSection = null;
            adapterSection = (config.Sections[AppConfiguration.AdapterSection] as AdapterSection);
            if (config.Sections[AppConfiguration.AdapterSection] == null)
            {
                adapterSection = new AdapterSection();
            }
            if (!adapterSection.IsPCANEnabled)
            {
                throw new Exception("PCAN adapter support is disabled in application configuration file!");
            }

            // convert baud rate from COM protocol to PCAN format
            TPCANBaudrate pcanBaudrate;
            // Maps kbit/s to a PCAN constant; any value without a case, for example 800, falls to
            // the 1 Mbit/s constant.
            int baudRate = CTool.ToInt(BaudRate);
            switch (baudRate)
            {
                case 1000: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_1M; break;
                case 500: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_500K; break;
                case 250: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_250K; break;
                case 125: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_125K; break;
                case 100: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_100K; break;
                case 20: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_20K; break;
                case 10: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_10K; break;
                default: pcanBaudrate = TPCANBaudrate.PCAN_BAUD_1M; break;
            }
            // Discovery runs without handles already taken by this process, so a channel opened by
            // another port is not offered again.
            PCAN_Device device = null;
            
            // prepare list of available PCANs
            GetAvailablePCANAdapters(false, out var availablePCANs);
            
            // look for our interface: either first CAN interface or one that is compatible
            uint hardwareID = this.board.HardwareID.StartsWith("0x") ? Convert.ToUInt32(board.HardwareID.Remove(0, 2), 16) : uint.Parse(board.HardwareID);
            
            // HardwareID is read as hex after a "0x" prefix, else as decimal, so "0x0000002A" and
            // "42" both give 42. A single available device is taken whatever its number; with
            // several, the one whose device number equals that value wins. Example: devices 1 and
            // 2 with HardwareID "0x00000002" select device 2. No match, or no device at all,
            // leaves device null.
            foreach (UInt32 key in availablePCANs.Keys)
            {
                device = availablePCANs[key];
                if (availablePCANs.Count == 1)
                {
                    break;
                }

                if (key == hardwareID)
                {
                    break;
                }
                device = null;
            }
            if (device == null)
            {
                if (tryToConnectOtherDevice == true && availablePCANs.Count > 0)
                {
                    throw new Exception(DHardwarePort.STR_PCANAdapterUnpluggedErrorMessage);
                }
                else
                {
                    throw new Exception(DHardwarePort.STR_PCANAdapterUnpluggedErrorMessage);
                }
            }

            // The device's first port, key 0, supplies the channel handle.
            activePCANHardware = device.Ports[0].Handle;

            // Fallback rewrites the board in the "0x" plus eight hex digits form parsed above, so
            // device 42 becomes "0x0000002A"; the port numbers and PortNo become handle values in
            // decimal.
            if (tryToConnectOtherDevice == true)
            {
                // overwrite values in board
                board.HardwareID = String.Format("0x{0:X8}", device.DeviceNumber);
                board.PortNumbers = new string[device.Ports.Count];
                for(uint ui = 0; ui < device.Ports.Count; ui++)
                {
                    board.PortNumbers[ui] = device.Ports[ui].Handle.ToString();
                }
                PortNo = activePCANHardware.ToString();
            }

            // Initialize opens the channel at the mapped rate, and its status picks the branch
            // below.
            TPCANStatus errRet = PCANBasic.Initialize(activePCANHardware, pcanBaudrate);
            switch(errRet)
            {
                case TPCANStatus.PCAN_ERROR_OK:
                    // The handle is marked in use right after a successful open, before the
                    // further reads that may throw.
                    alreadyUsedPCANHandles.Add(activePCANHardware);
                    {
                        // The first line of the channel version text becomes HardwareName.
                        const ushort pcanDescriptionLength = 256;
                        StringBuilder pcanDescription = new StringBuilder(pcanDescriptionLength);
                        if (TPCANStatus.PCAN_ERROR_OK != PCANBasic.GetValue(activePCANHardware, TPCANParameter.PCAN_CHANNEL_VERSION, pcanDescription, pcanDescriptionLength))
                        {
                            throw new Exception("Internal error");
                        }
                        board.HardwareName = GetPCANHardwareName(pcanDescription.ToString());
                    }
                    {
                        UInt32 deviceNumber;
                        if (TPCANStatus.PCAN_ERROR_OK != PCANBasic.GetValue(activePCANHardware, TPCANParameter.PCAN_DEVICE_NUMBER, out deviceNumber, 4))
                        {
                            throw new Exception("Internal error");
                        }
                    }
                    {
                        // The wait handle of pcanReceiveEvent is handed to the driver as a 64-bit
                        // value, so the driver signals that event when frames arrive. RXPCANThread
                        // waits on it.
                        ulong waitObjectHandle = (ulong)pcanReceiveEvent.SafeWaitHandle.DangerousGetHandle().ToInt64();
                        PCANBasic.SetValue(activePCANHardware, TPCANParameter.PCAN_RECEIVE_EVENT, ref waitObjectHandle, 8);
                    }
                    // The receive thread starts only once the event is registered with the driver.
                    rxPCANThread = new Thread(RXPCANThread);
                    rxPCANThread.Start();
                    break;
                // PCAN_ERROR_INITIALIZE is reported as the adapter being in use, a missing driver
                // as DllNotFoundException, and any other status as unplugged.
                case TPCANStatus.PCAN_ERROR_INITIALIZE:
                    throw new Exception(DHardwarePort.STR_PCANInUse);
                case TPCANStatus.PCAN_ERROR_NODRIVER:
                    throw new DllNotFoundException("PCAN driver dll file was not found!");
                default:
                    throw new Exception(DHardwarePort.STR_PCANAdapterUnpluggedErrorMessage);
            }
        }

        /// <summary>
        /// Checks the shared list; true only for handles this process initialized and has not yet
        /// released.
        /// </summary>
        public static bool IsPCANHandleUsed(byte pcanHandle)
        {
            return DHardwarePort.alreadyUsedPCANHandles.IsPCANHandleInUse(pcanHandle);
        }

        /// <summary>
        /// Probes 16 fixed handles, 0x51 to 0x58 and then 0x41 to 0x48. It drops those this process
        /// holds unless getUsedPortsByThisApplication is true, and groups the rest by device
        /// number. Handles sharing a device number become ports of one PCAN_Device under keys 0, 1,
        /// 2 in probe order, so key 0 is the first one probed.
        /// </summary>
        public static void GetAvailablePCANAdapters(bool getUsedPortsByThisApplication, 
            out Dictionary<uint, PCAN_Device> aDevices)
        {
            List<byte> aDeviceHandles = new List<byte>();
            // check USB channels
            for (byte channelHandle = 0x51; channelHandle <= 0x58; channelHandle++)
            {
                aDeviceHandles.Add(channelHandle);
            }
            for (byte channelHandle = 0x41; channelHandle <= 0x48; channelHandle++)
            {
                aDeviceHandles.Add(channelHandle);
            }
            
            if(getUsedPortsByThisApplication == false)
            {
                aDeviceHandles.RemoveAll(
                    delegate (byte handle)
                    {
                        return DHardwarePort.IsPCANHandleUsed(handle);
                    }
                );
            }
            
            aDevices = new Dictionary<uint,PCAN_Device>();
            foreach (var aDeviceHandle in aDeviceHandles)
            {
                PCAN_Device d = GetDevice(aDeviceHandle);
                if (d != null)
                {
                    // Another channel of a known device is appended under the next key, equal to
                    // the current port count.
                    if (aDevices.ContainsKey(d.DeviceNumber))
                    {
                        uint portIndex = (uint)aDevices[d.DeviceNumber].Ports.Count;
                        aDevices[d.DeviceNumber].Ports.Add(portIndex, d.Ports[0]);
                        aDevices[d.DeviceNumber].Ports[portIndex].Channel = portIndex;
                    }
                    else
                    {
                        d.Ports[0].Channel = 1;
                        aDevices.Add(d.DeviceNumber, d);
                    }
                }
            }
        }

        /// <summary>
        /// Reports one handle as a device with a single port, or null. Condition and version are
        /// read first. The handle is then initialized at 250 kbit/s only to read the device number,
        /// and uninitialized again only if this call opened it. A handle already initialized
        /// elsewhere (PCAN_ERROR_INITIALIZE) is still read but left open.
        /// </summary>
        private static PCAN_Device GetDevice(byte aDeviceHandle)
        {
            PCAN_Device pcanDevice = new PCAN_Device();

            UInt32 channelCondition;
            TPCANStatus conditionStatus = PCANBasic.GetValue(aDeviceHandle, TPCANParameter.PCAN_CHANNEL_CONDITION, out channelCondition, 4);

            const ushort pcanDescriptionLength = 256;
            StringBuilder pcanDescription = new StringBuilder(pcanDescriptionLength);
            TPCANStatus versionStatus = PCANBasic.GetValue(aDeviceHandle, TPCANParameter.PCAN_CHANNEL_VERSION, pcanDescription, pcanDescriptionLength);
            pcanDevice.Info = GetPCANHardwareName(pcanDescription.ToString());
            // initialize adapter in order to load its value
            TPCANStatus initializeStatus = PCANBasic.Initialize(aDeviceHandle, TPCANBaudrate.PCAN_BAUD_250K);
            bool wasInited = false;
            try
            {
                switch (initializeStatus)
                {
                    case TPCANStatus.PCAN_ERROR_OK:
                        wasInited = true;
                        // A fresh open is remembered for the finally block, then shares the
                        // device-number read with the already-open case.
                        goto case TPCANStatus.PCAN_ERROR_INITIALIZE;
                    case TPCANStatus.PCAN_ERROR_INITIALIZE:
                        PCANBasic.GetValue(aDeviceHandle, TPCANParameter.PCAN_DEVICE_NUMBER, out pcanDevice.DeviceNumber, 4);
                        break;
                    case TPCANStatus.PCAN_ERROR_NODRIVER:
                    case TPCANStatus.PCAN_ERROR_ILLHW:
                    // Any other status returns null; the finally block still runs, with wasInited
                    // false.
                    default:
                        return null;
                }
            }
            finally
            {
                if(wasInited == true)
                {
                    PCANBasic.Uninitialize(aDeviceHandle);
                }
            }
            // A port is returned only when both reads succeeded and the condition value equals 1.
            if (conditionStatus == TPCANStatus.PCAN_ERROR_OK && channelCondition == 1 && versionStatus == TPCANStatus.PCAN_ERROR_OK)
            {
                PCAN_DevicePort p = new PCAN_DevicePort();
                p.Handle = aDeviceHandle;
                pcanDevice.Ports.Add(0, p);
                return pcanDevice;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Handle is the PCANBasic channel handle; Channel is set during discovery in
        /// GetAvailablePCANAdapters.
        /// </summary>
        public class PCAN_DevicePort
        {
            public byte Handle;
            public uint Channel;

            public PCAN_DevicePort()
            {
            }
        }

        /// <summary>
        /// One physical adapter: DeviceNumber groups channels, Info holds the first line of the
        /// version text, and Ports holds the channels keyed from 0.
        /// </summary>
        public class PCAN_Device
        {
            public uint DeviceNumber;

            public string Info = "";
            public Dictionary<uint, PCAN_DevicePort> Ports = new Dictionary<uint, PCAN_DevicePort>(); 

            public PCAN_Device()
            {
            }
        }

        /// <summary>
        /// Keeps the text before the first newline; without a newline the whole string comes back,
        /// and an empty string stays empty.
        /// </summary>
        public static String GetPCANHardwareName(String strInfo) 
        {
            string[] arrNames = strInfo.Split(new char[] { '\n' });
            return arrNames[0];
        }

        /// <summary>
        /// True for 0x581 to 0x5FF inclusive: 0x580 gives false, 0x5FF gives true.
        /// </summary>
        private bool IsSDODeviceTransmit(uint cobID)
        {
            return (cobID >= 0x581)
                && (cobID <= 0x5ff);
        }

        /// <summary>
        /// Stops the receive thread before closing the port and driver, so it is not reading from a
        /// closed port.
        /// </summary>
        private void VectorEnd()
        {
            rxVectorThread.Abort();

            vectorXLDriver.XL_ClosePort(portHandle);
            vectorXLDriver.XL_CloseDriver();
        }

        /// <summary>
        /// Aborts the receive thread, closes the channel, then releases the handle from the shared
        /// list so discovery offers it again.
        /// </summary>
        private void PCANEnd()
        {
            rxPCANThread.Abort();

            PCANBasic.Uninitialize(activePCANHardware);

            alreadyUsedPCANHandles.Remove(activePCANHardware);
        }

        /// <summary>
        /// Endless receive loop for Vector. It waits up to one second on eventHandle and, unless
        /// the wait timed out, drains the queue until XL_ERR_QUEUE_IS_EMPTY. Each XL_Receive runs
        /// under the vectorXLDriver lock shared with SendCANMessage. Error and remote frames are
        /// skipped, as are frames carrying the overrun, NERR, TX_COMPLETED or TX_REQUEST flags; the
        /// remaining frames are timestamped and queued.
        /// </summary>
        public void RXVectorThread()
        {
            XLClass.xl_event xlEvent = new vxlapi_NET.XLClass.xl_event();
            vxlapi_NET.XLDefine.XL_Status xlStatus = XLDefine.XL_Status.XL_SUCCESS;
            while (true)
            {
                if (WaitForSingleObject(eventHandle, 1000) != (int)WaitResults.WAIT_TIMEOUT)
                {
                    xlStatus = XLDefine.XL_Status.XL_SUCCESS;
                    while (xlStatus != XLDefine.XL_Status.XL_ERR_QUEUE_IS_EMPTY)
                    {
                        lock (vectorXLDriver)
                        {
                            xlStatus = vectorXLDriver.XL_Receive(portHandle, ref xlEvent);
                            if ((xlStatus == vxlapi_NET.XLDefine.XL_Status.XL_SUCCESS) &&
                                (xlEvent.tag == vxlapi_NET.XLDefine.XL_EventTags.XL_RECEIVE_MSG))
                            {
                                if (((xlEvent.tagData.can_Msg.flags) & XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_ERROR_FRAME) == XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_ERROR_FRAME)
                                {
                                    continue;
                                }
                                if (((xlEvent.tagData.can_Msg.flags) & XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_REMOTE_FRAME) == XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_REMOTE_FRAME)
                                {
                                    continue;
                                }
                                if (((xlEvent.tagData.can_Msg.flags) & XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_OVERRUN) == 0
                                    && ((xlEvent.tagData.can_Msg.flags) & XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_NERR) == 0
                                    && ((xlEvent.tagData.can_Msg.flags) & XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_TX_COMPLETED) == 0
                                    && ((xlEvent.tagData.can_Msg.flags) & XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_TX_REQUEST) == 0)
                                {
                                    CANMsg canMsg = new CANMsg();
                                    canMsg.TimeStamp = DateTime.Now;
                                    // The extended flag is split off: id 0x80000123 gives Ident
                                    // 0x123 and IsTypeExtended true.
                                    canMsg.Ident = RemoveExtFlagFromXLMsgCobID(xlEvent.tagData.can_Msg.id);
                                    canMsg.IsTypeExtended = !IsStandardXLMessage(xlEvent.tagData.can_Msg);
                                    canMsg.Data = xlEvent.tagData.can_Msg.data;
                                    canMsg.Length = (byte)xlEvent.tagData.can_Msg.data.Length;

                                    // Standard SDO-range frames also go to FCANOpens when it
                                    // exists; every accepted frame is still queued below.
                                    if (IsStandardXLMessage(xlEvent.tagData.can_Msg)
                                        && IsSDODeviceTransmit(canMsg.Ident)
                                        && FCANOpens != null)
                                    {
                                        FCANOpens.SendCANMessage(canMsg);
                                    }
                                    // unknown device, store data in message queue
                                    DBusesAndBoardsData[] dbabdAr = board.System.BusesAndBoards.SelectBuses(Board.ID, PortNo);
                                    // Only the first bus that SelectBuses returns for this board
                                    // and port is used; with none, the frame is not queued.
                                    if (dbabdAr.Length > 0)
                                    {
                                        DBusesAndBoardsData dbabd = dbabdAr[0];

                                        DCommPar dCommPar = MakePDOCommMessage(dbabd.BusID, canMsg, !IsStandardXLMessage(xlEvent.tagData.can_Msg));

                                        DCommQueue.AddPDOAndRemoveOthers(dCommPar);
                                    }
                                }
                            }
                        }
                    }
                    // Pause after each drained batch before waiting again.
                    Thread.Sleep(new TimeSpan(CTool.TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP));
                }
            }
        }

        /// <summary>
        /// Standard when the top flag bit is clear: 0x00000123 is standard, 0x80000123 extended.
        /// </summary>
        private bool IsStandardXLMessage(XLClass.xl_can_msg msg)
        {
            if((msg.id & XL_CAN_EXT_MSG_ID) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// XL_CAN_EXT_MSG_ID - 1 is 0x7FFFFFFF, so only the top bit is cleared: 0x80000581 becomes
        /// 0x581.
        /// </summary>
        private uint RemoveExtFlagFromXLMsgCobID(uint cobID)
        {
            return cobID & (XL_CAN_EXT_MSG_ID - 1);
        }

        /// <summary>
        /// Wraps a received frame as a PDO response for the given bus, stamped with this board and
        /// port. Only the first cm.Length bytes are copied into a fresh array, so a frame with
        /// Length 3 yields exactly 3 data bytes.
        /// </summary>
        private DCommPar MakePDOCommMessage(string busID, CANMsg cm, bool isExtendedMessage)
        {
            DCommPar dCommPar = new DCommPar(DCommParType.PDO);
            dCommPar.PDO.ReceivedData = true;
            dCommPar.TimeStamp = cm.TimeStamp;
            dCommPar.CommParMode = DCommParMode.Response;
            dCommPar.BusID = busID;
            dCommPar.BoardID = Board.ID;
            dCommPar.PortNo = PortNo;
            dCommPar.IsTypeExtended = isExtendedMessage;
            dCommPar.PDO.CobID = cm.Ident;
            byte[] newData = new byte[cm.Length];
            for (int i = 0; i < newData.Length; i++)
            {
                newData[i] = cm.Data[i];
            }
            dCommPar.PDO.Data = newData;
            return dCommPar;
        }

        /// <summary>
        /// Endless receive loop for PCAN. It blocks with no timeout on the event the driver
        /// signals, then reads frames one by one. Standard SDO-range frames go to FCANOpens when
        /// present, and standard and extended frames are queued as PDO responses. Frames with any
        /// other MSGTYPE are read and dropped.
        /// </summary>
        public void RXPCANThread()
        {
            while (true)
            {
                //Wait infinite until the event triggers
                this.pcanReceiveEvent.WaitOne();
                //We execute the "Read" function of the PCANBasic                
                TPCANMsg pcanMessage;
                TPCANStatus pcanError;
                do
                {
                    // Each Read takes one frame; the do-while ends once the status carries the
                    // empty-queue bit, tested bitwise because a status can combine several bits.
                    pcanError = PCANBasic.Read(activePCANHardware, out pcanMessage);
                    if (pcanError == TPCANStatus.PCAN_ERROR_OK)
                    {
                        CANMsg canMsg = new CANMsg();
                        canMsg.TimeStamp = DateTime.Now;
                        canMsg.Ident = pcanMessage.ID;
                        canMsg.IsTypeExtended = (pcanMessage.MSGTYPE != TPCANMessageType.PCAN_MESSAGE_STANDARD);
                        // Cloning gives the CANMsg its own data array.
                        canMsg.Data = (byte[])pcanMessage.DATA.Clone();
                        canMsg.Length = pcanMessage.LEN;

                        switch (pcanMessage.MSGTYPE)
                        {
                            case TPCANMessageType.PCAN_MESSAGE_STANDARD:
                                if (IsSDODeviceTransmit(canMsg.Ident)
                                    && FCANOpens != null)
                                {
                                    FCANOpens.SendCANMessage(canMsg);
                                }
                                break;
                            case TPCANMessageType.PCAN_MESSAGE_EXTENDED:
                                break;
                            default:
                                break;
                        }
                        // Only an exact STANDARD or EXTENDED type is queued; a type with further
                        // bits set matches neither case.
                        switch (pcanMessage.MSGTYPE)
                        {
                            case TPCANMessageType.PCAN_MESSAGE_STANDARD:
                            case TPCANMessageType.PCAN_MESSAGE_EXTENDED:
                                // unknown device, store data to message queue
                                DBusesAndBoardsData[] dbabdAr = board.System.BusesAndBoards.SelectBuses(Board.ID, PortNo);
                                if (dbabdAr.Length > 0)
                                {
                                    DBusesAndBoardsData dbabd = dbabdAr[0];

                                    DCommPar dCommPar = MakePDOCommMessage(dbabd.BusID, canMsg, pcanMessage.MSGTYPE != TPCANMessageType.PCAN_MESSAGE_STANDARD);
                                    
                                    DCommQueue.AddPDOAndRemoveOthers(dCommPar);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
                //we try to read while we receive a valid message, or another error
                while ((pcanError & TPCANStatus.PCAN_ERROR_QRCVEMPTY) != TPCANStatus.PCAN_ERROR_QRCVEMPTY);
            }
        }

        /// <summary>
        /// Transmits one frame on the board's adapter. For Vector it builds a one-event collection
        /// under the vectorXLDriver lock. It sets the remote flag for RTR, ORs the extended flag
        /// into the id and copies Length bytes, so extended Ident 0x18FF0001 goes out as id
        /// 0x98FF0001. For PCAN it composes MSGTYPE from STANDARD, EXTENDED and RTR and sends a
        /// clone of the data.
        /// </summary>
        public void SendCANMessage(CANMsg canMsg)
        {
            switch (board.Type)
            {
                case BoardType.VectorCAN:
                    lock (vectorXLDriver)
                    {
                        XLClass.xl_event_collection xlEventCollection = new XLClass.xl_event_collection(1);
                        switch(canMsg.CANMsgType)
                        {
                            case CANMsg.CANMessageType.Unknown: break;
                            case CANMsg.CANMessageType.RTR:
                                xlEventCollection.xlEvent[0].tagData.can_Msg.flags = XLDefine.XL_MessageFlags.XL_CAN_MSG_FLAG_REMOTE_FRAME;
                                break;
                        }

                        xlEventCollection.xlEvent[0].tagData.can_Msg.id = canMsg.Ident | ((canMsg.IsTypeExtended == true) ? XL_CAN_EXT_MSG_ID : 0);
                        xlEventCollection.xlEvent[0].tagData.can_Msg.dlc = canMsg.Length;
                        for (int i = 0; i < canMsg.Length; i++)
                        {
                            xlEventCollection.xlEvent[0].tagData.can_Msg.data[i] = canMsg.Data[i];
                        }
                        xlEventCollection.xlEvent[0].tag = XLDefine.XL_EventTags.XL_TRANSMIT_MSG;


                        vectorXLDriver.XL_CanTransmit(portHandle, accessMask, xlEventCollection);
                    }
                    break;
                case BoardType.PCAN:
                    TPCANMsg msg = new TPCANMsg();
                    msg.ID = canMsg.Ident;
                    msg.LEN = canMsg.Length;
                    msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
                    msg.MSGTYPE |= (canMsg.IsTypeExtended == true) ? TPCANMessageType.PCAN_MESSAGE_EXTENDED : TPCANMessageType.PCAN_MESSAGE_STANDARD;
                    switch (canMsg.CANMsgType)
                    {
                        case CANMsg.CANMessageType.Unknown: break;
                        case CANMsg.CANMessageType.RTR:
                            msg.MSGTYPE |= TPCANMessageType.PCAN_MESSAGE_RTR;
                            break;
                    }
                    msg.DATA = (byte[])canMsg.Data.Clone();

                    PCANBasic.Write(activePCANHardware, ref msg);
                    break;
            }
        }
        /// <summary>
        /// Vector flushes the transmit queue and PCAN resets the channel; a status other than
        /// success becomes an Exception carrying the status name. Other board types do nothing.
        /// </summary>
        public void ClearDriverMessageQueue()
        {
            switch (board.Type)
            {
                case BoardType.VectorCAN:
                    XLDefine.XL_Status xlError = vectorXLDriver.XL_CanFlushTransmitQueue(portHandle, accessMask);
                    if(xlError != XLDefine.XL_Status.XL_SUCCESS)
                    {
                        throw new Exception(string.Format(STRVECTORCANNOTCLEARTRANSMITQUEUE, xlError.ToString()));
                    }
                    break;
                case BoardType.PCAN:
                    TPCANStatus pcanError = PCANBasic.Reset(activePCANHardware);
                    if (pcanError != TPCANStatus.PCAN_ERROR_OK)
                    {
                        throw new Exception(string.Format(STRPCANCANNOTCLEARQUEUE, pcanError.ToString()));
                    }
                    break;
            }
        }
        /// <summary>
        /// Main thread of HardwarePort.
        /// </summary>
        private void Work()
        {
            isRunning = true;
            // Each pass takes one entry from DCommQueue and sleeps when it is empty. While
            // initialized, CANOpen requests go through FCANOpens, or come back as BadBoard
            // responses when there is no FCANOpens. ProtocolType.None requests come back as
            // NoProtocol responses. While not initialized, requests come back with OD marked
            // NotInit. Any non-request entry goes to board.System.Buses. The loop ends when doStop
            // is set.
            while (!doStop)
            {
                DCommPar dCommPar = this.DCommQueue.Read();
                if (dCommPar != null)
                {
                    // The entry is locked while it is handled, so other code locking the same
                    // object waits until it has been changed and re-queued.
                    lock (dCommPar)
                    {
                        switch (dCommPar.CommParMode)
                        {
                            case DCommParMode.Request:
                                if (IsInitialized == true)
                                {
                                    switch (dCommPar.ProtocolType)
                                    {
                                        case ProtocolType.CANOpen:
                                            if (FCANOpens != null)
                                            {
                                                FCANOpens.SendCommPar(dCommPar);
                                            }
                                            else
                                            {
                                                // Answered in place: the request turns into a
                                                // response and goes back into the queue.
                                                dCommPar.CommParMode = DCommParMode.Response;

                                                switch (dCommPar.CommParType)
                                                {
                                                    case DCommParType.OD:
                                                        dCommPar.OD.BadBoard();
                                                        break;
                                                    case DCommParType.SMA:
                                                        dCommPar.SMA.BadBoard();
                                                        break;
                                                    case DCommParType.PDO:
                                                        dCommPar.PDO.BadBoard();
                                                        break;
                                                    case DCommParType.RTR:
                                                        dCommPar.RTR.BadBoard();
                                                        break;
                                                }

                                                DCommQueue.Add(dCommPar);
                                            }
                                            break;
                                        case ProtocolType.None:
                                            dCommPar.CommParMode = DCommParMode.Response;

                                            switch(dCommPar.CommParType)
                                            {
                                                case DCommParType.OD:
                                                    dCommPar.OD.NoProtocol();
                                                    break;
                                                case DCommParType.SMA:
                                                    dCommPar.SMA.NoProtocol();
                                                    break;
                                                case DCommParType.PDO:
                                                    dCommPar.PDO.NoProtocol();
                                                    break;
                                                case DCommParType.RTR:
                                                    dCommPar.RTR.NoProtocol();
                                                    break;
                                            }

                                            DCommQueue.Add(dCommPar);
                                            break;
                                    }
                                }
                                else 
                                {
                                    dCommPar.CommParMode = DCommParMode.Response;
                                    // Only the OD part is marked NotInit, whatever CommParType the
                                    // entry has.
                                    dCommPar.OD.NotInit();

                                    this.DCommQueue.Add(dCommPar);
                                }
                                break;

                            default:
                                board.System.Buses.SendCommPar(dCommPar);
                                break;
                        }
                    }
                }
                else
                {
                    Thread.Sleep(new TimeSpan(CTool.TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP));
                }
            }
            // Clearing this releases Stop's wait.
            isRunning = false;
        }

        /// <summary>
        /// Forwards to FCANOpens; before the first successful Start there is none and the call does
        /// nothing.
        /// </summary>
        public void CancelCommunication(string DeviceID)
        {
            if (FCANOpens != null)
                FCANOpens.CancelCommunication(DeviceID);
        }

        /// <summary>
        /// Pushes filterOption to the open adapter; null means nothing is set. PCAN reads it as
        /// FromToFilterOption and, if any flag is on, first closes the driver filter by writing 0,
        /// then passes each enabled range to FilterMessages, for example 0x580 to 0x5FF for
        /// standard frames. Vector reads it as CodeMaskFilterOption and calls
        /// XL_CanSetChannelAcceptance once per enabled type, for example code 0x580 with mask
        /// 0x780.
        /// </summary>
        public void SetMessageFilters()
        {
            if(filterOption == null)
            {
                return;
            }
            switch(board.Type)
            {
                case BoardType.PCAN:
                    FromToFilterOption fromToFO = filterOption as FromToFilterOption;

                    if (fromToFO.IsStdFilterOn == true || fromToFO.IsExtFilterOn == true)
                    {
                        //Pcan's message filtering
                        //close the message filter before the new ranges are set
                        UInt32 filterClose = 0; 
                        PCANBasic.SetValue(activePCANHardware, TPCANParameter.PCAN_MESSAGE_FILTER, ref filterClose, 4);

                        if (fromToFO.IsStdFilterOn == true)
                        {
                            PCANBasic.FilterMessages(
                                activePCANHardware,
                                fromToFO.StdFrom,
                                fromToFO.StdTo,
                                TPCANMode.PCAN_MODE_STANDARD
                                );
                        }
                        if (fromToFO.IsExtFilterOn == true)
                        {
                            PCANBasic.FilterMessages(
                                activePCANHardware,
                                fromToFO.ExtFrom,
                                fromToFO.ExtTo,
                                TPCANMode.PCAN_MODE_EXTENDED
                                );
                        }               
                    }
                    break;
                case BoardType.VectorCAN:
                    CodeMaskFilterOption cmFO = filterOption as CodeMaskFilterOption;
                    if (cmFO.IsStdFilterOn == true)
                    {
                        vectorXLDriver.XL_CanSetChannelAcceptance(portHandle, accessMask, cmFO.StdCode,
                            cmFO.StdMask, XLDefine.XL_AcceptanceFilter.XL_CAN_STD);
                    }
                    if (cmFO.IsExtFilterOn == true)
                    {
                        vectorXLDriver.XL_CanSetChannelAcceptance(portHandle, accessMask, cmFO.ExtCode,
                            cmFO.ExtMask, XLDefine.XL_AcceptanceFilter.XL_CAN_EXT);
                    }
                    break;
            }
        }
        #endregion Methods
    }
}
