/*
 * Reads an offline recording from the device in two requests, first its bounds and then the whole
 * buffer, and unpacks it into per-sample channel values. ReadTraceConfigObjects must run before
 * the first Process call. Process is then called repeatedly and does one step per call; the
 * waiting states return unchanged until the device answers. Any exception leads to Error, which
 * shuts the trace down and raises OnError.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin.D
{
    /// <summary>
    /// Reads a recorded offline trace back from the device. It reads where the recording lies in
    /// the trace buffer (begin, end and write position; version 4 also the unit size, "variant"),
    /// then the buffer object itself, whose value holds one character per byte, little endian.
    /// Each sample holds the selected channels that are not math expressions in channel order; a
    /// value takes as many whole buffer units (16 bits in versions 2 and 3) as its data type
    /// needs. The oldest sample is at the write position. One OnNewSample is raised per sample,
    /// with the values in tblChannelsEx.
    /// </summary>
    public class TraceDataUploadStM : TraceStM
    {
        public event TraceStMHandler OnDataUploadStart;
        public event TraceStMHandler OnNewSample;
        public event TraceStMError OnError;

        /// <summary>
        /// One entry per trace channel, in DTrace.Channels order; the decoder takes the selected,
        /// non-expression ones in this order, which is the order their values lie in each sample.
        /// </summary>
        public readonly List<TraceChannelDataUpload> tblChannelsEx;

        private TraceDataUploadStMState _state;
        private string _errorMessage;
        private int _version;

        private TraceObject _bufferBegin;
        private TraceObject _bufferEnd;
        private TraceObject _writePosition;
        private TraceObject _variant;
        private TraceObject _buffer;

        private long _begin;
        private long _end;
        private long _writePositionValue;
        /// <summary>
        /// Bits per buffer unit: fixed at 16 for versions 2 and 3, and for version 4 read from the
        /// variant object and accepted only as 8, 16 or 32.
        /// </summary>
        private int _unitBits;

        public TraceDataUploadStM(DTrace aDTrace)
            : base(aDTrace)
        {
            _state = TraceDataUploadStMState.ReadConf;

            TraceChannels traceChannels = DTrace.Channels;
            tblChannelsEx = new List<TraceChannelDataUpload>(traceChannels.ChannelCount);
            foreach (TraceChannelItem channel in traceChannels)
            {
                tblChannelsEx.Add(new TraceChannelDataUpload(channel.ChID, channel.Sel, channel.Index, channel.SubIndex, channel.DataType,
                    channel.Address, channel.ChannelType, channel.Expression, DTrace.GetScalingValue(channel.ChID), channel.GetRepresentation()));
            }
        }

        /// <summary>
        /// Looks up the trace objects the upload reads; false when the device lacks one.
        /// </summary>
        public bool ReadTraceConfigObjects()
        {
            try
            {
                _version = DTrace.TraceOfflineCfg.TraceVersion;
                _bufferEnd = GetTraceObject(GetTraceObjectName(DTrace.Trace3BufferEnd, DTrace.Trace4BufferEnd));
                _writePosition = GetTraceObject(GetTraceObjectName(DTrace.Trace3BufferWritePosition, DTrace.Trace4BufferWritePosition));
                if (_version == 4)
                {
                    _variant = GetTraceObject(DTrace.GetTrace4EntryName(DTrace.TraceOfflineCfg.TraceModul, DTrace.Trace4Variant));
                }
                else
                {
                    _bufferBegin = GetTraceObject(DTrace.Trace3BufferBegin);
                    _unitBits = 16;
                }
                _buffer = GetTraceObject(GetTraceObjectName(DTrace.Trace23TraceBuffer, DTrace.Trace4Buffer));
                return true;
            }
            catch (Exception ex)
            {
                // Because _buffer is looked up last, any failed lookup leaves it null, and
                // ReadConf rethrows this message at the first Process step so the machine ends in
                // Error.
                _errorMessage = ex.Message;
                return false;
            }
        }

        public void Process()
        {
            try
            {
                switch (_state)
                {
                    case TraceDataUploadStMState.ReadConf:
                        ReadConf();
                        break;
                    case TraceDataUploadStMState.WaitForConf:
                        WaitForConf();
                        break;
                    case TraceDataUploadStMState.ReadData:
                        ODNew();
                        ODAddRead(_buffer.Index, _buffer.SubIndex, _buffer.DataType);
                        Send();
                        _state = TraceDataUploadStMState.WaitForData;
                        break;
                    case TraceDataUploadStMState.WaitForData:
                        WaitForData();
                        break;
                    case TraceDataUploadStMState.Error:
                        _state = TraceDataUploadStMState.Stop;
                        DTrace.ShutDownOfflineTraceAndOfflineData();
                        OnError?.Invoke(this, _errorMessage);
                        break;
                    case TraceDataUploadStMState.BeforeStop:
                        _state = TraceDataUploadStMState.Stop;
                        DTrace.ShutDownUploadOfflineData();
                        break;
                    case TraceDataUploadStMState.Stop:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Every failure of a step lands here, including a failed device answer thrown by
                // ReceiveAnswer and an unsupported variant; the next Process call reports it.
                _errorMessage = ex.Message;
                _state = TraceDataUploadStMState.Error;
            }
        }

        private void ReadConf()
        {
            if (_buffer == null)
                throw new Exception(_errorMessage);
            DTrace.DeleteSamples();
            OnDataUploadStart?.Invoke(this);
            // The read order fixes the row order WaitForConf relies on: row 0 is the variant
            // (version 4) or the begin, row 1 the end and row 2 the write position.
            SendReads(_version == 4 ? _variant : _bufferBegin, _bufferEnd, _writePosition);
            _state = TraceDataUploadStMState.WaitForConf;
        }

        private void WaitForConf()
        {
            long[] values = ReceiveValues();
            if (values == null)
                return;
            if (_version == 4)
            {
                // Version 4 positions count from the buffer start, so begin is 0; a variant of 16
                // gives 2-byte units, while 24 throws and ends in Error.
                _begin = 0;
                _unitBits = (int)values[0];
                if (_unitBits != 8 && _unitBits != 16 && _unitBits != 32)
                    throw new NotSupportedException(string.Format("Trace variant {0} is not supported!", _unitBits));
            }
            else
            {
                _begin = values[0];
            }
            _end = values[1];
            _writePositionValue = values[2];
            _state = TraceDataUploadStMState.ReadData;
        }

        private void WaitForData()
        {
            DCommPar response = ReceiveAnswer();
            if (response == null)
                return;
            string data = CTool.ToString(response.OD.tbl.Rows[0]["Value"]);

            List<TraceChannelDataUpload> channels = tblChannelsEx.Where(c => c.Selected && c.ChannelType != DTrace.ChannelType.MathExpression).ToList();
            int unitBytes = _unitBits / 8;
            // A value takes whole units and never fewer than one: with 16-bit units an INT32
            // channel takes 2 and an 8-bit channel 1, so INT32 plus INT16 make 3 units per sample.
            int unitsPerSample = channels.Sum(c => GetUnitCount(CTool.ToODDataType(c.DataType), _unitBits));
            // With no channels, or an end before the begin, there are no samples; with begin 0,
            // end 30 and 3 units per sample there are 10.
            long samples = unitsPerSample == 0 ? 0 : Math.Max(0, _end - _begin) / unitsPerSample;
            long first = _writePositionValue - _begin;
            // The write position marks the oldest sample and is turned from units into a sample
            // number; one outside the recorded span starts at sample 0. With position 12 and 3
            // units, first is 4.
            first = first >= 0 && first < samples * unitsPerSample ? first / unitsPerSample : 0;
            // When the string holds fewer samples than the span says, only its whole samples are
            // decoded, from the start: 48 characters at 2 per unit and 3 units per sample give 8
            // instead of 10.
            if (samples > 0 && data.Length / unitBytes / unitsPerSample < samples)
            {
                samples = data.Length / unitBytes / unitsPerSample;
                first = 0;
            }

            for (long i = 0; i < samples; i++)
            {
                // The modulo wraps the ring so samples come out oldest first: with first 4 of 10,
                // sample 0 starts at character 4*3*2 = 24 and sample 6 wraps to 0.
                int offset = (int)(((first + i) % samples) * unitsPerSample * unitBytes);
                foreach (TraceChannelDataUpload channel in channels)
                {
                    ODDataType dataType = CTool.ToODDataType(channel.DataType);
                    int bytes = GetUnitCount(dataType, _unitBits) * unitBytes;
                    long raw = 0;
                    // Little endian: the first character is the lowest byte, only its low 8 bits
                    // count, and at most 8 bytes are taken.
                    for (int b = 0; b < bytes && b < sizeof(long); b++)
                        raw |= (long)(data[offset + b] & 0xFF) << (8 * b);
                    offset += bytes;
                    channel.Value = ToEntryValue(raw, dataType);
                }
                OnNewSample?.Invoke(this);
            }
            // After the last sample, the next Process call shuts the upload down and stops.
            _state = TraceDataUploadStMState.BeforeStop;
        }
    }
}
