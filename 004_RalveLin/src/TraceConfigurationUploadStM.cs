/*
 * Reads the trace settings back through a polled state machine. Init sets the start state, and
 * ReadTraceConfigObjects must succeed so every read state has its object. On each Process call a
 * state with an entry in _objects sends its read and steps the enum to its wait state, while any
 * other state polls for the answer in Wait. Wait stores the value under the read state and moves
 * on; after the sample rate answer the machine reaches BeforeStop. Apply then turns the raw values
 * into configuration fields, and any exception makes the next call report an error through
 * OnError.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveLin.D
{
    /// <summary>
    /// Reads the offline trace configuration back from the device's trace objects, one read per
    /// state pair, and at the end puts it into the trace's TraceOfflineCfg: trigger type, source,
    /// operator, threshold or bit string, pre/post trigger, sampling and measurement time. The
    /// trace's channels stay as they are, so the channel and Info states are passed over. It is
    /// the reverse of TraceConfigurationDownloadStM.
    /// </summary>
    public class TraceConfigurationUploadStM : TraceStM
    {
        public event TraceStMError OnError;
        public event TraceStMHandler OnStop;

        private TraceConfigurationUploadStMState _state;
        private string _errorMessage;

        /// <summary>
        /// The object each read state reads, and the value it has read.
        /// </summary>
        private readonly Dictionary<TraceConfigurationUploadStMState, TraceObject> _objects = new Dictionary<TraceConfigurationUploadStMState, TraceObject>();
        /// <summary>
        /// Keyed by the read state and filled by Wait. Apply looks values up by key and throws if a
        /// read never completed.
        /// </summary>
        private readonly Dictionary<TraceConfigurationUploadStMState, long> _values = new Dictionary<TraceConfigurationUploadStMState, long>();

        public TraceConfigurationUploadStM(DTrace aDTrace)
            : base(aDTrace)
        {
        }

        /// <summary>
        /// Call this before polling Process; it makes the next call start the first read.
        /// </summary>
        public void Init()
        {
            _state = TraceConfigurationUploadStMState.Process;
        }

        /// <summary>
        /// Looks up the trace objects; false when one is missing.
        /// </summary>
        public bool ReadTraceConfigObjects()
        {
            try
            {
                // Cleared so that a new lookup does not keep objects from an earlier device.
                _objects.Clear();
                _objects[TraceConfigurationUploadStMState.ReadTriggerSignal] = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerSignal, DTrace.Trace4TriggerSignal));
                _objects[TraceConfigurationUploadStMState.ReadTriggerMask] = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerMask, DTrace.Trace4TriggerMask));
                _objects[TraceConfigurationUploadStMState.ReadTriggerCondition] = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerCondition, DTrace.Trace4TriggerCondition));
                _objects[TraceConfigurationUploadStMState.ReadTriggerLevel] = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerLevel, DTrace.Trace4TriggerLevel));
                _objects[TraceConfigurationUploadStMState.ReadPointerToTriggerSignal] = GetTraceObject(GetTraceObjectName(DTrace.Trace3PointerToTriggerSignal, DTrace.Trace4PointerToTriggerSignal));
                _objects[TraceConfigurationUploadStMState.ReadTriggerCounter] = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerCounter, DTrace.Trace4TriggerCounter));
                _objects[TraceConfigurationUploadStMState.ReadPreTriggerCounter] = GetTraceObject(GetTraceObjectName(DTrace.Trace3PreTriggerCounter, DTrace.Trace4PreTriggerCounter));
                _objects[TraceConfigurationUploadStMState.ReadPostTriggerCounter] = GetTraceObject(GetTraceObjectName(DTrace.Trace3PostTriggerCounter, DTrace.Trace4PostTriggerCounter));
                _objects[TraceConfigurationUploadStMState.ReadPrescaler] = GetTraceObject(GetTraceObjectName(DTrace.Trace3Prescaler, DTrace.Trace4Prescaler));
                _objects[TraceConfigurationUploadStMState.ReadTraceSampleRate] = GetTraceObject(GetTraceObjectName(DTrace.Trace3SampleRate, DTrace.Trace4SampleRate));
                return true;
            }
            catch
            {
                // Any failed lookup returns false, so the caller must not start the machine after
                // this result.
                return false;
            }
        }

        public void Process()
        {
            try
            {
                switch (_state)
                {
                    case TraceConfigurationUploadStMState.Process:
                        // This call only selects the first read state, and the first request goes
                        // out on the next call.
                        _state = TraceConfigurationUploadStMState.ReadTriggerSignal;
                        break;
                    case TraceConfigurationUploadStMState.Error:
                        // Stop is set first so later calls do nothing, and OnError is raised once.
                        _state = TraceConfigurationUploadStMState.Stop;
                        OnError?.Invoke(this, _errorMessage);
                        break;
                    case TraceConfigurationUploadStMState.BeforeStop:
                        // If Apply throws, the catch sets Error: OnStop is not raised, and OnError
                        // follows on the next call.
                        Apply();
                        _state = TraceConfigurationUploadStMState.Stop;
                        OnStop?.Invoke(this);
                        break;
                    case TraceConfigurationUploadStMState.Stop:
                        break;
                    default:
                        // The remaining states come in pairs, each read right before its wait, in
                        // the order the enum declares them.
                        TraceObject traceObject;
                        if (_objects.TryGetValue(_state, out traceObject))
                        {
                            SendReads(traceObject);
                            // The enum increment relies on each wait state directly following its
                            // read state.
                            _state++;
                        }
                        else
                        {
                            // States without an object here are wait states, and Wait polls their
                            // answer.
                            Wait();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                _state = TraceConfigurationUploadStMState.Error;
            }
        }

        /// <summary>
        /// Keeps the value under the read state and moves on to the next read, past the channel
        /// and Info reads, or to BeforeStop after the last one.
        /// </summary>
        private void Wait()
        {
            long[] values = ReceiveValues();
            if (values == null)
                return;
            // The wait state directly follows its read state, so _state - 1 is the key Apply looks
            // up.
            _values[_state - 1] = values[0];
            if (_state == TraceConfigurationUploadStMState.WaitForTraceSampleRate)
                _state = TraceConfigurationUploadStMState.BeforeStop;
            else if (_state == TraceConfigurationUploadStMState.WaitForPrescalerSampleRate)
                _state = TraceConfigurationUploadStMState.ReadTraceSampleRate;
            else
                _state++;
        }

        private void Apply()
        {
            DDevice device = DTrace.GetDevice();
            long sampleRate = _values[TraceConfigurationUploadStMState.ReadTraceSampleRate];
            // Checked first, because the sampling time below divides by this rate.
            if (sampleRate <= 0)
                throw new Exception("The trace sample rate of the device is not valid!");

            // The trigger signal: an object code 0xIIIISS00, or 0 and the memory address.
            long triggerCode = _values[TraceConfigurationUploadStMState.ReadTriggerSignal];
            TraceTriggerSource source;
            string index = string.Empty;
            string subIndex = string.Empty;
            string address = string.Empty;
            DataRow sourceRow;
            if (triggerCode != 0)
            {
                source = TraceTriggerSource.ObjectDictionary;
                // The index comes from bits 31 to 16 of the code, so a code of 0x20010300 gives
                // index 0x2001.
                index = CTool.IntToHex4((int)(triggerCode >> 16));
                subIndex = CTool.IntToHex2((int)(triggerCode >> 8));
                // The decoded object must exist in the device's dictionary, or taking Rows[0]
                // throws.
                sourceRow = device.ObjectDictionary.Select(index, subIndex).Rows[0];
            }
            else
            {
                source = TraceTriggerSource.SpecialMemoryAccessObjects;
                // A zero code means the trigger was given by address, so the pointer value is
                // formatted as that address.
                address = CTool.FormatSMAAddress((uint)_values[TraceConfigurationUploadStMState.ReadPointerToTriggerSignal]);
                sourceRow = device.SpecialMemoryAccessObjects.Select(address).Rows[0];
            }
            string sourceName = CTool.ToString(sourceRow["name"]);
            ODDataType dataType = CTool.ToODDataType(CTool.ToString(sourceRow["dataType"]));

            // Only the low 32 bits of the mask count, so a full mask compares equal to 0xFFFFFFFF.
            long mask = _values[TraceConfigurationUploadStMState.ReadTriggerMask] & 0xFFFFFFFF;
            long level = _values[TraceConfigurationUploadStMState.ReadTriggerLevel];
            // A REAL32 level keeps its raw 32 bits. Other types are converted by ToEntryValue and
            // parsed back into a number.
            long threshold = dataType == ODDataType.REAL32 ? level & 0xFFFFFFFF : long.Parse(ToEntryValue(level, dataType));
            TraceTriggerOperator op = TraceOfflineCfg.CalcOperator((TraceOfflineCfg.TraceTriggerCondition)_values[TraceConfigurationUploadStMState.ReadTriggerCondition]);

            long delay = _values[TraceConfigurationUploadStMState.ReadTriggerCounter];
            long preTrigger = _values[TraceConfigurationUploadStMState.ReadPreTriggerCounter];
            long samples = preTrigger + _values[TraceConfigurationUploadStMState.ReadPostTriggerCounter];
            long prescaler = _values[TraceConfigurationUploadStMState.ReadPrescaler];

            TraceOfflineCfg cfg = DTrace.TraceOfflineCfg;
            lock (cfg)
            {
                // A full mask gives a simple trigger. A partial mask with the Equal operator gives
                // a bit pattern, and any other partial mask gives a custom trigger.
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
                    // Example: a delay of 100 over 1000 samples gives PostTrigger 10.
                    cfg.PostTrigger = samples > 0 ? delay * 100.0f / samples : 0.0f;
                }
                else
                {
                    cfg.TraceTriggerFiredType = TraceTriggerFiredType.Pre;
                    // Example: 250 pre-trigger samples out of 1000 give PreTrigger 25. With 0
                    // samples the share is 0, which avoids a division by zero.
                    cfg.PreTrigger = samples > 0 ? preTrigger * 100.0f / samples : 0.0f;
                }
                // Example: prescaler 2 at 10000 Hz gives 2 × 1000000 / 10000 = 200 µs.
                cfg.SamplingTime = (float)(prescaler * 1000000.0 / sampleRate);
                // Example: 1000 samples at 200 µs give 200 ms.
                cfg.MeasurementTime = samples * cfg.SamplingTime / 1000.0f;
                // Set to false so that a later download uses the derived measurement time instead
                // of filling the whole buffer.
                cfg.UseFullTraceBuffer = false;
            }
        }
    }
}
