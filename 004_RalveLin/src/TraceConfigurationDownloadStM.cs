/*
 * Downloads the offline trace settings to the device as a polled state machine. Each Process call
 * performs one step: it sends one batch of object writes or reads, or it polls in a wait state
 * until ReceiveAnswer or ReceiveValues returns non-null. ReadTraceConfigObjects must run before
 * the first Process call, because every sending state uses the trace objects and channel lists it
 * fills. The values read back (buffer begin and end, sample rate, version, unit bits) feed Check
 * and then Calculation. Calculation derives the prescaler, the trigger counters and a new buffer
 * end, which the last write sends. Any exception in a step is caught and kept as a message, and
 * the next call runs the Error state.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveLin.D
{
    /// <summary>
    /// Writes the offline trace configuration of a DTrace into the trace objects of its device.
    /// It stops the device's trace, sets the buffer end to the whole buffer and reads back the
    /// buffer and sample rate the device offers, checks and calculates the configuration, writes
    /// the channel and trigger objects (reading back the addresses the device resolves them to)
    /// and at last the trigger, counter, prescaler, buffer end and channel count values. Then it
    /// hands over to the offline trace (ctor true) or ends the download (ctor false).
    /// </summary>
    public class TraceConfigurationDownloadStM : TraceStM
    {
        /// <summary>
        /// Raised from the Start state on the first Process call, before any request goes to the
        /// device.
        /// </summary>
        public event TraceStMHandler OnDownloadingTraceConfiguration;
        /// <summary>
        /// Raised with the caught exception's message, after DTrace.ShutDownDownloadConfig has run.
        /// </summary>
        public event TraceStMError OnError;
        /// <summary>
        /// Raised only after a successful run, once the handover or shutdown has been called.
        /// </summary>
        public event TraceStMHandler OnStop;

        private readonly bool _startOfflineTrace;
        private TraceConfigurationDownloadStMState _state;
        private string _errorMessage;
        /// <summary>
        /// Copied from the configuration by ReadTraceConfigObjects. 4 selects the Trace4 object
        /// names and the version, variant and max buffer reads. Any other value uses the buffer
        /// begin object and a fixed unit width of 16 bits.
        /// </summary>
        private int _version;

        private TraceObject _command;
        private TraceObject _bufferBegin;
        private TraceObject _bufferEnd;
        private TraceObject _bufferSize;
        private TraceObject _traceVersion;
        private TraceObject _variant;
        private TraceObject _sampleRate;
        private TraceObject _triggerSignal;
        private TraceObject _pointerToTriggerSignal;
        private TraceObject _triggerMask;
        private TraceObject _triggerCondition;
        private TraceObject _triggerLevel;
        private TraceObject _triggerCounter;
        private TraceObject _preTriggerCounter;
        private TraceObject _postTriggerCounter;
        private TraceObject _prescaler;
        private TraceObject _info;
        private readonly List<TraceChannelItem> _channels = new List<TraceChannelItem>();
        private readonly List<TraceObject> _channelObjects = new List<TraceObject>();
        private readonly List<TraceObject> _channelPointers = new List<TraceObject>();

        /// <summary>
        /// Stays 0 for version 4, which has no buffer begin object. The buffer end is then written
        /// as the plain maximum.
        /// </summary>
        private long _begin;
        /// <summary>
        /// First holds the end the device reports, then Calculation replaces it with the end that
        /// fits the computed samples exactly.
        /// </summary>
        private long _end;
        private long _deviceTraceVersion;
        /// <summary>
        /// Width of one buffer unit in bits. GetUnitCount uses it to size each channel's sample.
        /// </summary>
        private int _unitBits;
        private long _sampleRateHz;
        /// <summary>
        /// Derived in Calculation and written to the device in WriteConfData.
        /// </summary>
        private long _prescalerValue;
        private long _preTrigger;
        private long _postTrigger;
        private long _triggerDelay;
        private bool _triggerFromObjectDictionary;

        public TraceConfigurationDownloadStM(bool aStartOfflineTrace, DTrace aDTrace)
            : base(aDTrace)
        {
            _startOfflineTrace = aStartOfflineTrace;
            _state = TraceConfigurationDownloadStMState.Start;
        }

        /// <summary>
        /// The object dictionary rows of the named trace entry, with its index and subindex. Throws
        /// when the device has no entry of that name.
        /// </summary>
        public static DataTable RTCO(DDevice aDevice, string aEntryName, out string aIndex, out string aSubIndex)
        {
            DataTable entry = aDevice.ObjectDictionary.GetObjectByName(aEntryName);
            // Only the first matching row supplies the index and the subindex.
            aIndex = CTool.ToString(entry.Rows[0]["index"]);
            aSubIndex = CTool.ToString(entry.Rows[0]["subIndex"]);
            return entry;
        }

        /// <summary>
        /// Looks up every trace object the download writes or reads, and one channel slot per
        /// selected channel that is not a math expression. Throws when the device lacks one.
        /// </summary>
        public void ReadTraceConfigObjects()
        {
            // Read once here. Every later branch compares this cached value, not the live
            // configuration.
            _version = DTrace.TraceOfflineCfg.TraceVersion;
            _command = GetTraceObject(GetTraceObjectName(DTrace.Trace3Command, DTrace.Trace4Command));
            _bufferEnd = GetTraceObject(GetTraceObjectName(DTrace.Trace3BufferEnd, DTrace.Trace4BufferEnd));
            _sampleRate = GetTraceObject(GetTraceObjectName(DTrace.Trace3SampleRate, DTrace.Trace4SampleRate));
            _triggerSignal = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerSignal, DTrace.Trace4TriggerSignal));
            _pointerToTriggerSignal = GetTraceObject(GetTraceObjectName(DTrace.Trace3PointerToTriggerSignal, DTrace.Trace4PointerToTriggerSignal));
            _triggerMask = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerMask, DTrace.Trace4TriggerMask));
            _triggerCondition = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerCondition, DTrace.Trace4TriggerCondition));
            _triggerLevel = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerLevel, DTrace.Trace4TriggerLevel));
            _triggerCounter = GetTraceObject(GetTraceObjectName(DTrace.Trace3TriggerCounter, DTrace.Trace4TriggerCounter));
            _preTriggerCounter = GetTraceObject(GetTraceObjectName(DTrace.Trace3PreTriggerCounter, DTrace.Trace4PreTriggerCounter));
            _postTriggerCounter = GetTraceObject(GetTraceObjectName(DTrace.Trace3PostTriggerCounter, DTrace.Trace4PostTriggerCounter));
            _prescaler = GetTraceObject(GetTraceObjectName(DTrace.Trace3Prescaler, DTrace.Trace4Prescaler));
            _info = GetTraceObject(GetTraceObjectName(DTrace.Trace3Info, DTrace.Trace4Info));
            if (_version == 4)
            {
                // Version 4 names these three objects per trace module instead of using fixed
                // names.
                _traceVersion = GetTraceObject(DTrace.GetTrace4EntryName(DTrace.TraceOfflineCfg.TraceModul, DTrace.Trace4Version));
                _variant = GetTraceObject(DTrace.GetTrace4EntryName(DTrace.TraceOfflineCfg.TraceModul, DTrace.Trace4Variant));
                _bufferSize = GetTraceObject(DTrace.GetTrace4EntryName(DTrace.TraceOfflineCfg.TraceModul, DTrace.Trace4MaxBufferSize));
            }
            else
            {
                _bufferBegin = GetTraceObject(DTrace.Trace3BufferBegin);
                // Version 2 takes its size from the trace buffer object, version 3 from the buffer
                // length object.
                _bufferSize = GetTraceObject(_version == 2 ? DTrace.Trace23TraceBuffer : DTrace.Trace3TraceBufferLength);
                // Versions below 4 read no variant, so the unit width is fixed here and
                // WaitReadConfData leaves it alone.
                _unitBits = 16;
            }

            // Cleared so that a repeated call rebuilds the lists instead of appending to the old
            // ones.
            _channels.Clear();
            _channelObjects.Clear();
            _channelPointers.Clear();
            foreach (TraceChannelItem channel in DTrace.Channels)
            {
                // Unselected channels and math expression channels get no slot on the device, so
                // later indexes count only the kept channels.
                if (!channel.Selected || CTool.ToChannelType(channel.ChannelType) == DTrace.ChannelType.MathExpression)
                    continue;
                // Both slots are fetched before the channel is added, so _channels.Count is the
                // slot index. This keeps _channelObjects[i], _channelPointers[i] and _channels[i]
                // aligned.
                _channelObjects.Add(GetChannelObject(false, _channels.Count));
                _channelPointers.Add(GetChannelObject(true, _channels.Count));
                _channels.Add(channel);
            }
        }

        public void Process()
        {
            try
            {
                switch (_state)
                {
                    case TraceConfigurationDownloadStMState.Start:
                        // This call only changes state. Device traffic starts on the next call.
                        OnDownloadingTraceConfiguration?.Invoke(this);
                        _state = TraceConfigurationDownloadStMState.ReadTraceBufferBegin;
                        break;
                    case TraceConfigurationDownloadStMState.ReadTraceBufferBegin:
                        // Version 4 skips the begin read, so _begin stays 0.
                        if (_version == 4)
                            _state = TraceConfigurationDownloadStMState.WriteTraceCommand;
                        else
                            Read(TraceConfigurationDownloadStMState.WaitTraceBufferBegin, _bufferBegin);
                        break;
                    case TraceConfigurationDownloadStMState.WaitTraceBufferBegin:
                        // The begin is needed before the end is written, because
                        // WriteTraceBufferEnd adds the maximum buffer size to it.
                        ReceiveValue(ref _begin, TraceConfigurationDownloadStMState.WriteTraceCommand);
                        break;
                    case TraceConfigurationDownloadStMState.WriteTraceCommand:
                        ODNew();
                        // The stop command goes out before any other write of this download.
                        ODAddWrite(_command, TraceCommandStop);
                        Send();
                        _state = TraceConfigurationDownloadStMState.WaitTraceCommand;
                        break;
                    case TraceConfigurationDownloadStMState.WaitTraceCommand:
                        // A null answer means it has not arrived yet. The state stays the same, so
                        // the next Process call polls again.
                        if (ReceiveAnswer() != null)
                            _state = TraceConfigurationDownloadStMState.WriteTraceBufferEnd;
                        break;
                    case TraceConfigurationDownloadStMState.WriteTraceBufferEnd:
                        WriteTraceBufferEnd();
                        break;
                    case TraceConfigurationDownloadStMState.WaitTraceBufferEnd:
                        if (ReceiveAnswer() != null)
                            _state = TraceConfigurationDownloadStMState.ReadConfData;
                        break;
                    case TraceConfigurationDownloadStMState.ReadConfData:
                        // The reads for version 4 go out in the order version, variant, buffer
                        // size, and WaitReadConfData relies on that order. Version 2 reads nothing
                        // here.
                        if (_version == 4)
                            Read(TraceConfigurationDownloadStMState.WaitReadConfData, _traceVersion, _variant, _bufferSize);
                        else if (_version == 3)
                            Read(TraceConfigurationDownloadStMState.WaitReadConfData, _bufferSize);
                        else
                            _state = TraceConfigurationDownloadStMState.ReadSampleRate;
                        break;
                    case TraceConfigurationDownloadStMState.WaitReadConfData:
                        WaitReadConfData();
                        break;
                    case TraceConfigurationDownloadStMState.ReadSampleRate:
                        Read(TraceConfigurationDownloadStMState.WaitForSampleRate, _sampleRate);
                        break;
                    case TraceConfigurationDownloadStMState.WaitForSampleRate:
                        // The rate is kept as read. Check rejects zero or negative values, because
                        // Calculation multiplies by it.
                        ReceiveValue(ref _sampleRateHz, TraceConfigurationDownloadStMState.ReadBufferBegin);
                        break;
                    case TraceConfigurationDownloadStMState.ReadBufferBegin:
                        if (_version == 4)
                            _state = TraceConfigurationDownloadStMState.ReadBufferEnd;
                        else
                            Read(TraceConfigurationDownloadStMState.WaitForBufferBegin, _bufferBegin);
                        break;
                    case TraceConfigurationDownloadStMState.WaitForBufferBegin:
                        ReceiveValue(ref _begin, TraceConfigurationDownloadStMState.ReadBufferEnd);
                        break;
                    case TraceConfigurationDownloadStMState.ReadBufferEnd:
                        // The end is read back, not taken from the value written, so the buffer
                        // size used later is the one the device reports.
                        Read(TraceConfigurationDownloadStMState.WaitForBufferEnd, _bufferEnd);
                        break;
                    case TraceConfigurationDownloadStMState.WaitForBufferEnd:
                        ReceiveValue(ref _end, TraceConfigurationDownloadStMState.Check);
                        break;
                    case TraceConfigurationDownloadStMState.Check:
                        Check();
                        break;
                    case TraceConfigurationDownloadStMState.Calculation:
                        Calculation();
                        break;
                    case TraceConfigurationDownloadStMState.WriteObjectIndexSubindexForChannels:
                        WriteObjectIndexSubindexForChannels();
                        break;
                    case TraceConfigurationDownloadStMState.WaitForObjectIndexSubindexForChannels:
                        if (ReceiveAnswer() != null)
                            _state = TraceConfigurationDownloadStMState.ReadObjectAddressForChannels;
                        break;
                    case TraceConfigurationDownloadStMState.ReadObjectAddressForChannels:
                        // All pointer slots are read in one batch in channel order.
                        // WaitForObjectAddressForChannels matches values[i] to _channels[i].
                        Read(TraceConfigurationDownloadStMState.WaitForObjectAddressForChannels, _channelPointers.ToArray());
                        break;
                    case TraceConfigurationDownloadStMState.WaitForObjectAddressForChannels:
                        WaitForObjectAddressForChannels();
                        break;
                    case TraceConfigurationDownloadStMState.WriteObjectIndexSubindexForTrigger:
                        WriteObjectIndexSubindexForTrigger();
                        break;
                    case TraceConfigurationDownloadStMState.WaitForObjectIndexSubindexForTrigger:
                        if (ReceiveAnswer() != null)
                            _state = TraceConfigurationDownloadStMState.ReadObjectAddressForTrigger;
                        break;
                    case TraceConfigurationDownloadStMState.ReadObjectAddressForTrigger:
                        Read(TraceConfigurationDownloadStMState.WaitForObjectAddressForTrigger, _pointerToTriggerSignal);
                        break;
                    case TraceConfigurationDownloadStMState.WaitForObjectAddressForTrigger:
                        WaitForObjectAddressForTrigger();
                        break;
                    case TraceConfigurationDownloadStMState.WriteConfData:
                        WriteConfData();
                        break;
                    case TraceConfigurationDownloadStMState.WaitWriteConfData:
                        if (ReceiveAnswer() != null)
                            _state = TraceConfigurationDownloadStMState.BeforeStop;
                        break;
                    case TraceConfigurationDownloadStMState.Error:
                        // Stop is set first so that calls after the error do nothing. Shutdown and
                        // the event happen only once.
                        _state = TraceConfigurationDownloadStMState.Stop;
                        DTrace.ShutDownDownloadConfig();
                        OnError?.Invoke(this, _errorMessage);
                        break;
                    case TraceConfigurationDownloadStMState.BeforeStop:
                        // Stop is set before the handover, so a Process call made after it cannot
                        // repeat the handover or the event.
                        _state = TraceConfigurationDownloadStMState.Stop;
                        if (_startOfflineTrace)
                            DTrace.FromDownloadConfigToOfflineTrace();
                        else
                            DTrace.ShutDownDownloadConfig();
                        OnStop?.Invoke(this);
                        break;
                    case TraceConfigurationDownloadStMState.Stop:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors from the device exchange and from the checks all end here. The Error
                // state reports them on the next call.
                _errorMessage = ex.Message;
                _state = TraceConfigurationDownloadStMState.Error;
            }
        }

        private void Read(TraceConfigurationDownloadStMState aWaitState, params TraceObject[] aObjects)
        {
            // Only the requests are sent here. The answer is collected by the wait state on later
            // calls.
            SendReads(aObjects);
            _state = aWaitState;
        }

        /// <summary>
        /// Keeps the value of the answer to the last read in aValue and moves on to aNextState;
        /// does nothing while the answer has not arrived.
        /// </summary>
        private void ReceiveValue(ref long aValue, TraceConfigurationDownloadStMState aNextState)
        {
            long[] values = ReceiveValues();
            if (values == null)
                return;
            // Only the first value is kept, because each caller reads a single object.
            aValue = values[0];
            _state = aNextState;
        }

        private void WriteTraceBufferEnd()
        {
            // Example: begin 0x1000 and a maximum of 0x800 units write an end of 0x1800. For
            // version 4 the begin is 0, so the maximum is written as is.
            long maxBuffer = _version == 4 ? DTrace.GetMaxTraceBufferEntry(_version) : DTrace.GetMaxTraceBufferSize(_version);
            ODNew();
            ODAddWrite(_bufferEnd, _begin + maxBuffer);
            Send();
            _state = TraceConfigurationDownloadStMState.WaitTraceBufferEnd;
        }

        private void WaitReadConfData()
        {
            long[] values = ReceiveValues();
            if (values == null)
                return;
            if (_version == 4)
            {
                // For version 4 the values arrive in read order: values[0] is the device's trace
                // version, values[1] the variant taken as the unit width. The buffer size in
                // values[2] is not stored.
                _deviceTraceVersion = values[0];
                _unitBits = (int)values[1];
            }
            _state = TraceConfigurationDownloadStMState.ReadSampleRate;
        }

        private int GetUnitsPerSample()
        {
            // Sums the units of every kept channel for the current unit width. With no channels
            // the sum is 0, but Check throws for that case before it divides.
            int units = 0;
            foreach (TraceChannelItem channel in _channels)
                units += GetUnitCount(CTool.ToODDataType(channel.DataType), _unitBits);
            return units;
        }

        private void Check()
        {
            // The configuration is shared with other code through DTrace, so it is read only under
            // its lock.
            lock (DTrace.TraceOfflineCfg)
            {
                DTrace.TraceOfflineCfg.Valid();
                if (DTrace.TraceOfflineCfg.SamplingTime <= 0.0f)
                    throw new Exception("Sampling Time value should be greater than zero!");
            }
            // This test must come before the division below, which uses the channel sum.
            if (_channels.Count == 0)
                throw new Exception("No trace channel is selected!");
            foreach (TraceChannelItem channel in _channels)
            {
                // A channel whose data type is not in DTrace.TraceDataTypes stops the download and
                // names the channel.
                if (Array.IndexOf(DTrace.TraceDataTypes, CTool.ToODDataType(channel.DataType)) < 0)
                    throw new Exception(string.Format("Data type {0} of trace channel {1} cannot be traced!", channel.DataType, channel.ChID));
            }
            if (_version == 4)
            {
                // The version the device reports must equal the configured 4, or the download
                // stops.
                if (_deviceTraceVersion != _version)
                    throw new NotSupportedException(string.Format(DDevice.TraceVersionNotSupported, DDevice.GetStringTraceVersion((int)_deviceTraceVersion)));
                // Only unit widths of 8, 16 and 32 bits are accepted.
                if (_unitBits != 8 && _unitBits != 16 && _unitBits != 32)
                    throw new NotSupportedException(string.Format("Trace variant {0} is not supported!", _unitBits));
            }
            if (_sampleRateHz <= 0)
                throw new Exception("The trace sample rate of the device is not valid!");
            // Integer division counts whole samples. Example: 10 free units and 12 units per
            // sample give 0, which throws.
            if ((_end - _begin) / GetUnitsPerSample() <= 0)
                throw new Exception("The trace buffer is too small for the selected channels!");
            _state = TraceConfigurationDownloadStMState.Calculation;
        }

        private void Calculation()
        {
            int unitsPerSample = GetUnitsPerSample();
            long maxSamples = (_end - _begin) / unitsPerSample;
            TraceOfflineCfg cfg = DTrace.TraceOfflineCfg;
            long samples;
            lock (cfg)
            {
                // Example: a sampling time of 200 µs at 10000 Hz gives 200 × 10000 / 1000000 = 2.
                // Anything that rounds below 1 becomes 1.
                _prescalerValue = Math.Max(1, (long)Math.Round(cfg.SamplingTime * _sampleRateHz / 1000000.0));
                // decimal keeps 0.6 ms / 200 us at 3 samples, where float arithmetic gives 3.0000001.
                samples = cfg.UseFullTraceBuffer ? maxSamples : (long)Math.Ceiling((decimal)cfg.MeasurementTime * 1000 / (decimal)cfg.SamplingTime);
                // Example: 100 ms at 200 µs needs 500 samples. That throws if the buffer holds
                // only 400.
                if (samples > maxSamples)
                    throw new Exception(string.Format("The measurement time needs {0} samples, the trace buffer holds {1}!", samples, maxSamples));
                if (cfg.TraceTriggerFiredType == TraceTriggerFiredType.Pre)
                {
                    // Pre: example 1000 samples with PreTrigger 25 give 250 samples before the
                    // trigger, 750 after, and no delay.
                    _preTrigger = (long)Math.Round(samples * cfg.PreTrigger / 100.0);
                    _postTrigger = samples - _preTrigger;
                    _triggerDelay = 0;
                }
                else
                {
                    _preTrigger = 0;
                    // Post: all samples are recorded after the trigger. The delay is a percentage
                    // of them, so 1000 samples at 10 give 100.
                    _postTrigger = samples;
                    _triggerDelay = (long)Math.Round(samples * cfg.PostTrigger / 100.0);
                }
                // Captured under the lock so the trigger writes later do not read the
                // configuration again for this choice.
                _triggerFromObjectDictionary = cfg.TriggerSource() == TraceTriggerSource.ObjectDictionary;
            }
            // Example: begin 0, 500 samples of 4 units give an end of 2000. This smaller end
            // replaces the one the device reported.
            _end = _begin + samples * unitsPerSample;
            _state = TraceConfigurationDownloadStMState.WriteObjectIndexSubindexForChannels;
        }

        private void WriteObjectIndexSubindexForChannels()
        {
            ODNew();
            for (int i = 0; i < _channels.Count; i++)
            {
                // An object dictionary channel writes its object code, and the device fills the
                // pointer slot. A memory channel writes code 0 and puts its address into the
                // pointer slot.
                if (CTool.ToChannelType(_channels[i].ChannelType) == DTrace.ChannelType.ODEntry)
                {
                    ODAddWrite(_channelObjects[i], GetObjectCode(_channels[i].Index, _channels[i].SubIndex));
                }
                else
                {
                    ODAddWrite(_channelObjects[i], 0);
                    ODAddWrite(_channelPointers[i], CTool.HexToUInt64(_channels[i].Address));
                }
            }
            Send();
            _state = TraceConfigurationDownloadStMState.WaitForObjectIndexSubindexForChannels;
        }

        private void WaitForObjectAddressForChannels()
        {
            long[] values = ReceiveValues();
            if (values == null)
                return;
            for (int i = 0; i < _channels.Count; i++)
            {
                // A zero pointer means the device did not resolve the channel. The first such
                // channel stops the download.
                if (values[i] == 0)
                    throw new Exception(string.Format("Trace channel {0} ({1}) cannot be traced by the device!", _channels[i].ChID, _channels[i].Name));
            }
            _state = TraceConfigurationDownloadStMState.WriteObjectIndexSubindexForTrigger;
        }

        private void WriteObjectIndexSubindexForTrigger()
        {
            ODNew();
            lock (DTrace.TraceOfflineCfg)
            {
                if (_triggerFromObjectDictionary)
                {
                    // The index and subindex string from the configuration is parsed as
                    // hexadecimal into a 32-bit code.
                    ODAddWrite(_triggerSignal, Convert.ToUInt32(DTrace.TraceOfflineCfg.IndexSubindexForTrigger(), 16));
                }
                else
                {
                    ODAddWrite(_triggerSignal, 0);
                    // As with the channels, code 0 and the trigger address go into the pointer
                    // object.
                    ODAddWrite(_pointerToTriggerSignal, DTrace.TraceOfflineCfg.AddressForTrigger());
                }
            }
            Send();
            _state = TraceConfigurationDownloadStMState.WaitForObjectIndexSubindexForTrigger;
        }

        private void WaitForObjectAddressForTrigger()
        {
            long[] values = ReceiveValues();
            if (values == null)
                return;
            // The device resolves the trigger signal like a channel, and a zero pointer stops the
            // download.
            if (values[0] == 0)
                throw new Exception("The trigger signal cannot be traced by the device!");
            _state = TraceConfigurationDownloadStMState.WriteConfData;
        }

        private void WriteConfData()
        {
            ODNew();
            lock (DTrace.TraceOfflineCfg)
            {
                // The trigger mask, condition and level come from the configuration under its
                // lock. The counters, prescaler and end come from Calculation.
                ODAddWrite(_triggerMask, DTrace.TraceOfflineCfg.TriggerMask());
                ODAddWrite(_triggerCondition, DTrace.TraceOfflineCfg.GetCondition());
                ODAddWrite(_triggerLevel, DTrace.TraceOfflineCfg.Threshold());
            }
            ODAddWrite(_triggerCounter, _triggerDelay);
            ODAddWrite(_preTriggerCounter, _preTrigger);
            ODAddWrite(_postTriggerCounter, _postTrigger);
            ODAddWrite(_prescaler, _prescalerValue);
            // This writes the computed end, which replaces the maximum written at the start.
            ODAddWrite(_bufferEnd, _end);
            // The Info object receives the number of kept channels.
            ODAddWrite(_info, _channels.Count);
            Send();
            _state = TraceConfigurationDownloadStMState.WaitWriteConfData;
        }
    }
}
