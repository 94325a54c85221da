/*
 * Declares the shared enums and delegate types used across RalveLin: CAN hardware kinds, request
 * and response codes for object-dictionary, SMA, PDO and RTR operations, data types, and the
 * states of the trace and string upload/download state machines. It holds no logic. Members
 * without explicit values are numbered from 0 in declaration order, so default(T) is always the
 * first member, and inserting a member renumbers every member after it. Several enums repeat
 * another's member names, and converting between them by integer keeps the meaning only where
 * their layouts match.
 */
using System;

namespace RalveLin
{
    /// <summary>
    /// OK is 0, so a field of this type that is never assigned reads as OK. RTRResponseType below
    /// has the same names, order and values.
    /// </summary>
    public enum PDOResponseType
    {
        OK,
        Error,
        Abort,
    }

    public enum RTRResponseType
    {
        OK,
        Error,
        Abort,
    }

    /// <summary>
    /// Values are sparse and fixed rather than sequential. An integer cast from an unlisted number
    /// such as 3 still compiles and gives an unnamed HW_TYPE, so NONE (0) is only the default, not
    /// a catch-all.
    /// </summary>
    public enum HW_TYPE
    {
        NONE = 0,							// 0	invalid hardware
        VIRTUAL = 1,						// 1	Virtual CAN-Library
        CANcardX = 2,						// 2	CANcard X
        CANcardY = 12,						// 12	CANcard Y
        CANcardXL = 15,						// 15	CANcardXL
        CANcaseXL = 21,						// 21	CANcaseXL
        CANcaseXL_LOG_OBSOLETE = 23,		// 23	CANcaseXL (obsolete!! only for reading logfiles)
        CANboardXL = 25,					// 25	CANboardXL
        CANboardXL_PXI = 27,				// 27	CANboardXL PXI
        VN2600 = 29,						// 29	VN2600
        VN3300 = 37,						// 37	VN3300
        VN3600 = 39,						// 39	VN3600
        VN7600 = 41,						// 41	VN7600
        CANcardXLE = 43,
    }

    /// <summary>
    /// None, OK, Cancel and Abort take 0 to 3, while Error and TimeoutError have the fixed values
    /// 32 and 96. Casting SMAResponseType by integer therefore maps its Error (2) onto Cancel here,
    /// not onto Error.
    /// </summary>
    public enum ODResponseType
    {
        None,
        OK,
        Cancel,
        Abort,
        Error = 32,
        TimeoutError = 96,
    }

    /// <summary>
    /// SMARequestType repeats these six names in the same order. Both enums number them 0 to 5, so
    /// an integer cast between them keeps each meaning.
    /// </summary>
    public enum ODRequestType
    {
        ReadFromTable,
        ReadFromBus,
        ReadFromBusToTable,
        WriteToTable,
        WriteToBus,
        WriteTableToBus,
    }

    public enum SMARequestType
    {
        ReadFromTable,
        ReadFromBus,
        ReadFromBusToTable,
        WriteToTable,
        WriteToBus,
        WriteTableToBus,
    }

    public enum SMAResponseType
    {
        None,
        OK,
        Error,
    }

    /// <summary>
    /// The implicit values 0 to 6 match the first seven explicit values of ODDataType (REAL32 is 6
    /// in both), so a cast maps each member to its namesake. ODDataType's five further members have
    /// no counterpart here.
    /// </summary>
    public enum SMADataType
    {
        INT8,
        INT16,
        INT32,
        UNSIGNED8,
        UNSIGNED16,
        UNSIGNED32,
        REAL32,
    }

    public enum Representation
    {
        Default,
        Dec,
        Hex,
        Scaled,
    }

    public enum TraceTriggerType
    {
        BitPattern,
        Simple,
        Custom,
    }

    public enum TraceTriggerOperator
    {
        Less,
        Greater,
        Equal,
        NotEqual,
    }

    public enum TraceTriggerSource
    {
        ObjectDictionary,
        SpecialMemoryAccessObjects,
    }

    public enum SystemSaveMode
    {
        Full, 
        Snapshot, 
        DriveUnit, 
        Device, 
        ODGroup, 
        TraceCopy,
        Trace,
    }

    /// <summary>
    /// None is 0 and is therefore the value of an unassigned field. The other members take 1 to 14
    /// in declaration order.
    /// </summary>
    public enum TraceModes
    {
        None,
        Online,
        Offline,
        ConfigurationDownload,
        OfflineData,
        UploadConfiguration,
        StopOnline,
        StopOfflineAndOfflineData,
        StopOfflineAndOfflineData_StopOfflineData,
        StopOfflineAndOfflineData_WaitingForOfflineTrace,
        StopUploadConfiguration,
        StopOfflineData,
        StopDownloadConfig,
        FromOfflineToOfflineData,
        FromDownloadConfigToOfflineTrace,
    }

    /// <summary>
    /// Each string or 124 transfer pairs a Send delegate, which takes the sender and a CANMsg, with
    /// an enum of its states.
    /// </summary>
    public delegate void UpLoadingVisibleStringSend(object sender, CANMsg CANMsg);

    public enum UpLoadingVisibleStringState
    {
        Begin,
        Cycle,
        End,
        Error,
        Abort
    }

    public delegate void UpLoadingUnicodeStringSend(object sender, CANMsg CANMsg);

    /// <summary>
    /// Ready is 0, so a field of this type starts at Ready, whereas the visible-string states start
    /// at Begin.
    /// </summary>
    public enum UpLoadingUnicodeStringState
    {
        Ready,
        Uploading,
        UploadingSegmentFinished,
        StopUploading,
        FinishUploading,
        Finished,
        Error,
        Abort
    }

    public delegate void UpLoading124Send(object sender, CANMsg CANMsg);

    public enum UpLoading124State
    {
        Begin,
        End,
        Error,
        Abort
    }

    public delegate void DownLoadingUnicodeStringSend(object sender, CANMsg CANMsg);

    public enum DownLoadingUnicodeStringState
    {
        Ready,
        BeginDownloading,
        Downloading,
        DownloadingSegmentFinished,
        StopDownloading,
        FinishDownloading,
        Finished,
        Error,
        Abort
    }

    public delegate void DownloadingVisibleStringSend(object sender, CANMsg CANMsg);

    public enum DownloadingVisibleStringState
    {
        Begin, 
        Cycle, 
        End, 
        Error,
        Abort
    }

    public delegate void DownLoading124Send(object sender, CANMsg CANMsg);

    public enum DownLoading124State
    {
        Begin,
        DownLoad,
        End, 
        Error,
        Abort
    }

    public enum ODAccessType
    { 
        RW,
        RO,
        WO,
        CONST,
        RTW,
        TRW,
        TRO,
        TWO,
    };

    public enum ODDataType
    {
        INT8 = 0,
        INT16 = 1,
        INT32 = 2,
        UNSIGNED8 = 3,
        UNSIGNED16 = 4,
        UNSIGNED32 = 5,
        REAL32 = 6,
        INT64 = 7,
        UNSIGNED64 = 8,
        REAL64 = 9,
        VISIBLE_STRING = 10,
        UNICODE_STRING = 11
    }

    public enum ODDescriptionType
    {
        Normal,
        Enum,
        BitField,
        Mixed,
    }

    public enum EntryType
    {
        BitField,
        BitFieldRange,
        Enum,
        EnumRange
    }

    public enum TraceTriggerFiredType
    {
        Pre,
        Post
    }

    /// <summary>
    /// Every handler gets the sender as object. ReaderWriterResponse also passes a DCommPar,
    /// TraceOnlineSample a TraceSamples row, and the error delegates a message string.
    /// </summary>
    public delegate void ReaderWriterResponse(object sender, DCommPar DCommPar);
    public delegate void TraceEvent(object aSender);
    public delegate void TraceStMHandler(object sender);
    public delegate void TraceOnlineStMStateNewSample(object sender);
    public delegate void TraceOnlineSample(object aSender, TraceSamples aTblNewRow);

    public delegate void TraceStMError(object sender, string Message);
    public delegate void TraceDataUploadStopEvent(object aSender, bool aIsTraceStartedFromIronPython);
    public delegate void TraceError(object aSender, string aMessage);
   
    /// <summary>
    /// Start is 0 and the default. Most request states are followed by a matching Wait state, and
    /// Error, BeforeStop and Stop come last, so inserting a step shifts their numbers.
    /// </summary>
    public enum TraceConfigurationDownloadStMState
    { 
        Start,
        ReadTraceBufferBegin,
        WaitTraceBufferBegin, 
        WriteTraceCommand,
        WaitTraceCommand,
        WriteTraceBufferEnd, 
        WaitTraceBufferEnd,
        ReadConfData,
        WaitReadConfData,
        ReadSampleRate,
        WaitForSampleRate,
        ReadBufferBegin,
        WaitForBufferBegin,
        ReadBufferEnd,
        WaitForBufferEnd,
        Check,
        Calculation,
        WriteObjectIndexSubindexForChannels,
        WaitForObjectIndexSubindexForChannels,
        ReadObjectAddressForChannels, 
        WaitForObjectAddressForChannels,
        WriteObjectIndexSubindexForTrigger, 
        WaitForObjectIndexSubindexForTrigger,
        ReadObjectAddressForTrigger, 
        WaitForObjectAddressForTrigger,
        WriteConfData, 
        WaitWriteConfData, 
        Error,
        BeforeStop, 
        Stop 
    }

    /// <summary>
    /// Here BeforeStop (0), Stop and Error come first, so an unassigned field starts at BeforeStop
    /// rather than at a working state.
    /// </summary>
    public enum TraceConfigurationUploadStMState
    { 
        BeforeStop,
        Stop,
        Error,
        Process,
        ReadTriggerSignal,
        WaitForTriggerSignal,
        ReadTriggerMask,
        WaitForTriggerMask,
        ReadTriggerCondition,
        WaitForTriggerCondition,        
        ReadTriggerLevel,
        WaitForTriggerLevel,
        ReadPointerToTriggerSignal,
        WaitForPointerToTriggerSignal,
        ReadTriggerCounter,
        WaitForTriggerCounter,
        ReadPreTriggerCounter,
        WaitForPreTriggerCounter,
        ReadPostTriggerCounter,
        WaitForPostTriggerCounter,
        ReadPrescaler,
        WaitForPrescalerSampleRate,        
        ReadChannelPointer,
        WaitForChannelPointer,
        ReadChannel,
        WaitForChannel,
        ReadInfo,
        WaitForInfo,
        ReadTraceSampleRate,
        WaitForTraceSampleRate,
    }

    public enum TraceDataUploadStMState
    { 
        ReadConf,
        WaitForConf,
        ReadData,
        WaitForData,
        Error,
        BeforeStop,
        Stop
    }

    /// <summary>
    /// Start is 0 and the default. ForceStop and ForceStopWaitingForAnswer follow Stop (8) and take
    /// 9 and 10.
    /// </summary>
    public enum TraceOfflineStMState
    { 
        Start,
        WaitForStarted,
        RequestForTrigger,
        WaitForTrigger,
        RequestStop,
        WaitForStop,
        Error,
        BeforeStop,
        Stop,
        ForceStop,
        ForceStopWaitingForAnswer
    }

    /// <summary>
    /// Stop is 0, so an online trace state that is never assigned reads as stopped.
    /// </summary>
    public enum TraceOnlineStMState
    { 
        Stop,
        WaitForQueue,
        WaitForNextPeriod
    }

    public enum ProtocolType
    { 
        None, 
        CANOpen
    }

    /// <summary>
    /// These are the names of PDOResponseType in another order, plus Canceled. Abort is 0 here
    /// and OK is 0 there, so converting one to the other by integer turns OK into Abort.
    /// </summary>
    public enum SendingPDOState
    {
        Abort,
        Error,
        OK,
        Canceled
    }

    public delegate void SendingRTRSend(object sender, CANMsg CANMsg);

    /// <summary>
    /// Uses the same order as SendingPDOState, so Abort is 0 and OK is 2, while RTRResponseType has
    /// OK at 0.
    /// </summary>
    public enum SendingRTRState
    {
        Abort,
        Error,
        OK,
        Canceled
    }

    public delegate void SendingPDOSend(object sender, CANMsg CANMsg);

    /// <summary>
    /// None is 0 and ConnectToOtherBoardWithSameType is 1. ConnectToOtherBoardWithSameProtocol is
    /// set to 3, so no member has the value 2.
    /// </summary>
    public enum SemiAutomaticConnection
    {
        None,
        ConnectToOtherBoardWithSameType,
        ConnectToOtherBoardWithSameProtocol = 3
    }
}
