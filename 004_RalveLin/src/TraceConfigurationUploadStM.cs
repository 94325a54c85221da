using System;
using System.Collections.Generic;
using System.Data;

namespace RalveLin.D
{
    /// <summary>
    /// Reads the offline trace configuration back from the device's trace objects, one read per
    /// state pair, and at the end puts it into the trace: trigger type, source, operator,
    /// threshold or bit string, pre/post trigger, sampling and measurement time into
    /// TraceOfflineCfg, and, when the device holds channels (Info), the trace's channels. It is
    /// the reverse of TraceConfigurationDownloadStM.
    /// </summary>
    public class TraceConfigurationUploadStM : TraceStM
    {
        public event TraceStMError OnError;
        public event TraceStMHandler OnStop;

        private TraceConfigurationUploadStMState _state;
        private string _errorMessage;

        private TraceObject _triggerSignal;
        private TraceObject _triggerMask;
        private TraceObject _triggerCondition;
        private TraceObject _triggerLevel;
        private TraceObject _pointerToTriggerSignal;
        private TraceObject _triggerCounter;
        private TraceObject _preTriggerCounter;
        private TraceObject _postTriggerCounter;
        private TraceObject _prescaler;
        private TraceObject _info;
        private TraceObject _sampleRate;
        private readonly List<TraceObject> _channelPointers = new List<TraceObject>();
        private readonly List<TraceObject> _channelObjects = new List<TraceObject>();
        private readonly Dictionary<TraceConfigurationUploadStMState, long[]> _values = new Dictionary<TraceConfigurationUploadStMState, long[]>();

        public TraceConfigurationUploadStM(DTrace aDTrace)
            : base(aDTrace)
        {
        }

        public void Init()
        {
            _state = TraceConfigurationUploadStMState.Process;
            _errorMessage = null;
            _values.Clear();
        }

        /// <summary>
        /// Looks up the trace objects and every channel slot the device has; false when an object
        /// is missing.
        /// </summary>
        public bool ReadTraceConfigObjects()
        {
            try
            {
                _triggerSignal = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerSignal, DTrace.Trace4TriggerSignal));
                _triggerMask = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerMask, DTrace.Trace4TriggerMask));
                _triggerCondition = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerCondition, DTrace.Trace4TriggerCondition));
                _triggerLevel = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerLevel, DTrace.Trace4TriggerLevel));
                _pointerToTriggerSignal = GetTraceObject(GetTraceObjectName(DTrace.Trace3PointerToTriggerSignal, DTrace.Trace4PointerToTriggerSignal));
                _triggerCounter = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerCounter, DTrace.Trace4TriggerCounter));
                _preTriggerCounter = GetTraceObject(GetTraceObjectName(DTrace.Trace3PreTriggerCounter, DTrace.Trace4PreTriggerCounter));
                _postTriggerCounter = GetTraceObject(GetTraceObjectName(DTrace.Trace3PostTriggerCounter, DTrace.Trace4PostTriggerCounter));
                _prescaler = GetTraceObject(GetTraceObjectName(DTrace.Trace3Prescaler, DTrace.Trace4Prescaler));
                _info = GetTraceObject(GetTraceObjectName(DTrace.Trace3Info, DTrace.Trace4Info));
                _sampleRate = GetTraceObject(GetTraceObjectName(DTrace.Trace3SampleRate, DTrace.Trace4SampleRate));

                _channelPointers.Clear();
                _channelObjects.Clear();
                for (int slot = 0; slot < DTrace.GetTraceChannelsMaxValue(); slot++)
                {
                    TraceObject pointer;
                    TraceObject channelObject;
                    try
                    {
                        pointer = GetChannelObject(true, slot);
                        channelObject = GetChannelObject(false, slot);
                    }
                    catch
                    {
                        // The first slot the device lacks ends its slots.
                        break;
                    }
                    _channelPointers.Add(pointer);
                    _channelObjects.Add(channelObject);
                }
                return true;
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The objects a read state reads, or null for the other states.
        /// </summary>
        private TraceObject[] GetObjectsToRead(TraceConfigurationUploadStMState aState)
        {
            switch (aState)
            {
                case TraceConfigurationUploadStMState.ReadTriggerSignal:
                    return new[] { _triggerSignal };
                case TraceConfigurationUploadStMState.ReadTriggerMask:
                    return new[] { _triggerMask };
                case TraceConfigurationUploadStMState.ReadTriggerCondition:
                    return new[] { _triggerCondition };
                case TraceConfigurationUploadStMState.ReadTriggerLevel:
                    return new[] { _triggerLevel };
                case TraceConfigurationUploadStMState.ReadPointerToTriggerSignal:
                    return new[] { _pointerToTriggerSignal };
                case TraceConfigurationUploadStMState.ReadTriggerCounter:
                    return new[] { _triggerCounter };
                case TraceConfigurationUploadStMState.ReadPreTriggerCounter:
                    return new[] { _preTriggerCounter };
                case TraceConfigurationUploadStMState.ReadPostTriggerCounter:
                    return new[] { _postTriggerCounter };
                case TraceConfigurationUploadStMState.ReadPrescaler:
                    return new[] { _prescaler };
                case TraceConfigurationUploadStMState.ReadChannelPointer:
                    return _channelPointers.ToArray();
                case TraceConfigurationUploadStMState.ReadChannel:
                    return _channelObjects.ToArray();
                case TraceConfigurationUploadStMState.ReadInfo:
                    return new[] { _info };
                case TraceConfigurationUploadStMState.ReadTraceSampleRate:
                    return new[] { _sampleRate };
                default:
                    return null;
            }
        }

        public void Process()
        {
            try
            {
                switch (_state)
                {
                    case TraceConfigurationUploadStMState.Process:
                        _state = TraceConfigurationUploadStMState.ReadTriggerSignal;
                        break;
                    case TraceConfigurationUploadStMState.Error:
                        _state = TraceConfigurationUploadStMState.Stop;
                        OnError?.Invoke(this, _errorMessage);
                        break;
                    case TraceConfigurationUploadStMState.BeforeStop:
                        Apply();
                        _state = TraceConfigurationUploadStMState.Stop;
                        OnStop?.Invoke(this);
                        break;
                    case TraceConfigurationUploadStMState.Stop:
                        break;
                    default:
                        // The remaining states come in pairs, each read right before its wait, in
                        // the order the enum declares them.
                        TraceObject[] objects = GetObjectsToRead(_state);
                        if (objects == null)
                            Wait();
                        else if (objects.Length == 0)
                            Next(_state + 1, new long[0]);
                        else
                            Read(objects);
                        break;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                _state = TraceConfigurationUploadStMState.Error;
            }
        }

        private void Read(TraceObject[] aObjects)
        {
            ODNew();
            foreach (TraceObject traceObject in aObjects)
                ODAddReadToTable(traceObject);
            Send();
            _state++;
        }

        private void Wait()
        {
            DCommPar response = ReceiveAnswer();
            if (response == null)
                return;
            string error = GetResponseError(response);
            if (error != null)
                throw new Exception(error);
            long[] values = new long[response.OD.tbl.Rows.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = GetRawValue(response, i);
            Next(_state, values);
        }

        /// <summary>
        /// Keeps the values under the read state of aWaitState and moves on to the next read, or
        /// to BeforeStop after the last one.
        /// </summary>
        private void Next(TraceConfigurationUploadStMState aWaitState, long[] aValues)
        {
            _values[aWaitState - 1] = aValues;
            _state = aWaitState == TraceConfigurationUploadStMState.WaitForTraceSampleRate
                ? TraceConfigurationUploadStMState.BeforeStop
                : aWaitState + 1;
        }

        private long GetValue(TraceConfigurationUploadStMState aReadState)
        {
            return _values[aReadState][0];
        }

        private void Apply()
        {
            DDevice device = DTrace.GetDevice();
            long sampleRate = GetValue(TraceConfigurationUploadStMState.ReadTraceSampleRate);
            if (sampleRate <= 0)
                throw new Exception("The trace sample rate of the device is not valid!");

            // The trigger signal: an object code 0xIIIISS00, or 0 and the memory address.
            long triggerCode = GetValue(TraceConfigurationUploadStMState.ReadTriggerSignal);
            TraceTriggerSource source;
            string index = string.Empty;
            string subIndex = string.Empty;
            string address = string.Empty;
            DataRow sourceRow;
            if (triggerCode != 0)
            {
                source = TraceTriggerSource.ObjectDictionary;
                index = "0x" + ((triggerCode >> 16) & 0xFFFF).ToString("X4");
                subIndex = "0x" + ((triggerCode >> 8) & 0xFF).ToString("X2");
                sourceRow = device.ObjectDictionary.Select(index, subIndex).Rows[0];
            }
            else
            {
                source = TraceTriggerSource.SpecialMemoryAccessObjects;
                address = CTool.FormatSMAAddress((uint)GetValue(TraceConfigurationUploadStMState.ReadPointerToTriggerSignal));
                sourceRow = device.SpecialMemoryAccessObjects.Select(address).Rows[0];
            }
            string sourceName = CTool.ToString(sourceRow["name"]);
            ODDataType dataType = CTool.ToODDataType(CTool.ToString(sourceRow["dataType"]));

            long mask = GetValue(TraceConfigurationUploadStMState.ReadTriggerMask) & 0xFFFFFFFF;
            long level = GetValue(TraceConfigurationUploadStMState.ReadTriggerLevel);
            long threshold = dataType == ODDataType.REAL32 ? level & 0xFFFFFFFF : long.Parse(ToEntryValue(level, dataType));
            TraceTriggerOperator op = TraceOfflineCfg.CalcOperator((TraceOfflineCfg.TraceTriggerCondition)GetValue(TraceConfigurationUploadStMState.ReadTriggerCondition));

            long delay = GetValue(TraceConfigurationUploadStMState.ReadTriggerCounter);
            long preTrigger = GetValue(TraceConfigurationUploadStMState.ReadPreTriggerCounter);
            long samples = preTrigger + GetValue(TraceConfigurationUploadStMState.ReadPostTriggerCounter);
            long prescaler = GetValue(TraceConfigurationUploadStMState.ReadPrescaler);

            List<string[]> channels = GetChannels(device);

            TraceOfflineCfg cfg = DTrace.TraceOfflineCfg;
            lock (cfg)
            {
                if (mask == 0xFFFFFFFF)
                {
                    cfg.TraceTriggerType = TraceTriggerType.Simple;
                    cfg.SimpleSource = source;
                    cfg.SimpleIndex = index;
                    cfg.SimpleSubIndex = subIndex;
                    cfg.SimpleAddress = address;
                    cfg.SimpleSourceName = sourceName;
                    cfg.SimpleDataType = dataType;
                    cfg.SimpleOperator = op;
                    cfg.SimpleThreshold = threshold;
                }
                else if (op == TraceTriggerOperator.Equal)
                {
                    cfg.TraceTriggerType = TraceTriggerType.BitPattern;
                    cfg.BitPatternSource = source;
                    cfg.BitPatternIndex = index;
                    cfg.BitPatternSubIndex = subIndex;
                    cfg.BitPatternAddress = address;
                    cfg.BitPatternSourceName = sourceName;
                    cfg.BitPatternDataType = dataType;
                    char[] bits = new char[32];
                    for (int i = 0; i < 32; i++)
                        bits[31 - i] = ((mask >> i) & 1) == 0 ? 'X' : ((level >> i) & 1) == 0 ? '0' : '1';
                    cfg.BitPatternBitString = new string(bits);
                }
                else
                {
                    cfg.TraceTriggerType = TraceTriggerType.Custom;
                    cfg.CustomSource = source;
                    cfg.CustomIndex = index;
                    cfg.CustomSubIndex = subIndex;
                    cfg.CustomAddress = address;
                    cfg.CustomSourceName = sourceName;
                    cfg.CustomDataType = dataType;
                    cfg.CustomOperator = op;
                    cfg.CustomThreshold = threshold;
                    char[] bits = new char[32];
                    for (int i = 0; i < 32; i++)
                        bits[31 - i] = ((mask >> i) & 1) == 0 ? '0' : '1';
                    cfg.CustomBitString = new string(bits);
                }

                // A trigger delay means the recording starts after the trigger (Post).
                if (delay > 0)
                {
                    cfg.TraceTriggerFiredType = TraceTriggerFiredType.Post;
                    cfg.PostTrigger = samples > 0 ? delay * 100.0f / samples : 0.0f;
                }
                else
                {
                    cfg.TraceTriggerFiredType = TraceTriggerFiredType.Pre;
                    cfg.PreTrigger = samples > 0 ? preTrigger * 100.0f / samples : 0.0f;
                }
                cfg.SamplingTime = (float)(prescaler * 1000000.0 / sampleRate);
                cfg.MeasurementTime = samples * cfg.SamplingTime / 1000.0f;
                cfg.UseFullTraceBuffer = false;
            }

            if (channels.Count > 0)
            {
                DTrace.DeleteChannels();
                foreach (string[] c in channels)
                    DTrace.AddNewChannelRowEx(c[0], c[1], c[2], c[3], string.Empty, c[4], c[5], c[6], c[7], "1", "0", string.Empty);
            }
        }

        /// <summary>
        /// The channels of the first Info slots: type, index, subindex, address, name, data type,
        /// unit and representation. A slot with an object code is an OD entry, else the memory
        /// address of an SMA object.
        /// </summary>
        private List<string[]> GetChannels(DDevice device)
        {
            List<string[]> channels = new List<string[]>();
            long[] pointers = _values[TraceConfigurationUploadStMState.ReadChannelPointer];
            long[] codes = _values[TraceConfigurationUploadStMState.ReadChannel];
            long count = Math.Min(GetValue(TraceConfigurationUploadStMState.ReadInfo), codes.Length);
            for (int i = 0; i < count; i++)
            {
                if (codes[i] != 0)
                {
                    string index = "0x" + ((codes[i] >> 16) & 0xFFFF).ToString("X4");
                    string subIndex = "0x" + ((codes[i] >> 8) & 0xFF).ToString("X2");
                    DataRow row = device.ObjectDictionary.Select(index, subIndex).Rows[0];
                    channels.Add(new[] { DTrace.ChannelType.ODEntry.ToString(), index, subIndex, string.Empty, CTool.ToString(row["name"]),
                        CTool.ToString(row["dataType"]), CTool.ToString(row["unit"]), Representation.Scaled.ToString() });
                }
                else
                {
                    string address = CTool.FormatSMAAddress((uint)pointers[i]);
                    DataRow row = device.SpecialMemoryAccessObjects.Select(address).Rows[0];
                    channels.Add(new[] { DTrace.ChannelType.SMA.ToString(), string.Empty, string.Empty, address, CTool.ToString(row["Name"]),
                        CTool.ToString(row["DataType"]), CTool.ToString(row["Unit"]), Representation.Dec.ToString() });
                }
            }
            return channels;
        }
    }
}
