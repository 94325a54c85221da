/*
 * Manages one trace control: a list of channels, a table of samples and a one-row table of view
 * settings for a device, plus a background worker that drives acquisition. Public start and
 * shut-down methods check preconditions, build a state machine object and set TraceMode under its
 * lock. Work, started by Start on its own thread, reads a copy of the mode each cycle, calls
 * Process on the matching machine or performs a cleanup step, and then moves the mode on. Machines
 * report back through handlers that append samples or re-raise this class's events. SamplesRepCalc
 * and the online event derive a display form with scaling, hex text and Python math expressions
 * evaluated by IronPython. Fit and Full set each channel's axis gain, offset and zero line, shared
 * within unit groups, and GetControlXml saves the view settings as XML.
 */
using System;
using System.Xml;
using System.Data;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using RalveLin.D;
using static RalveLin.D.TraceConfigurationDownloadStM;
using static RalveLin.D.TraceDataUploadStM;
using Microsoft.Scripting.Hosting;
using IronPython.Hosting;
using System.Diagnostics;

namespace RalveLin
{
    public class DTrace : DControl
    {

        #region Trace properties entries
        /// <summary>
        /// The Trace3 constants are full entry names of the form "TraceConfiguration : X". Of
        /// these, GetMaxTraceBufferSize passes Trace3TraceBufferLength to RTCO for trace version 3.
        /// </summary>
        public const string Trace3Command = "TraceConfiguration : TraceCommand";
        public const string Trace3PointerToTriggerSignal = "TraceConfiguration : PointerToTriggerSignal";
        public const string Trace3TriggerMask = "TraceConfiguration : TriggerMask";
        public const string Trace3TriggerCondition = "TraceConfiguration : TriggerCondition";
        public const string Trace3TriggerLevel = "TraceConfiguration : TriggerLevel";
        public const string Trace3TriggerCounter = "TraceConfiguration : TriggerCounter";
        public const string Trace3PreTriggerCounter = "TraceConfiguration : PreTriggerCounter";
        public const string Trace3PostTriggerCounter = "TraceConfiguration : PostTriggerCounter";
        public const string Trace3Prescaler = "TraceConfiguration : Prescaler";
        public const string Trace3PointerToChannel = "TraceConfiguration : PointerToChannel";
        public const string Trace3BufferBegin = "TraceConfiguration : PointerToTraceBufferBegin";
        public const string Trace3BufferEnd = "TraceConfiguration : PointerToTraceBufferEnd";
        public const string Trace3TriggerSignal = "TraceConfiguration : TriggerSignal";
        public const string Trace3Channel = "TraceConfiguration : Channel";
        public const string Trace3Info = "TraceConfiguration : Info";
        public const string Trace3SampleRate = "TraceConfiguration : TraceSampleRate";
        /// <summary>
        /// Unlike its neighbours this name has no "TraceConfiguration : " prefix;
        /// GetMaxTraceBufferSize uses it for trace version 2 and reads the "length" column of the
        /// entry it resolves to.
        /// </summary>
        public const string Trace23TraceBuffer = "TraceBuffer";
        public const string Trace3TraceBufferLength = "TraceConfiguration : BufferSizeByte";
        public const string Trace3BufferWritePosition = "TraceConfiguration : PointerToTraceBufferWritePosition";
        #endregion

        #region Connection
        /// <summary>
        /// Builds a per-module entry name by joining the module prefix and a sub-entry name with "
        /// : ". For trModul 2 and Trace4Prescaler the result is "Trace2 : prescaler".
        /// </summary>
        public static string GetTrace4EntryName(int trModul, string subIndexName)
        {
            return GetStringTraceModul(trModul) + " : " + subIndexName;
        }

        /// <summary>
        /// Module 0 is rejected with an exception whose text comes from
        /// DDevice.GetStringTraceModul. Any other number, negative ones included, is formatted as
        /// "Trace" plus the number.
        /// </summary>
        private static string GetStringTraceModul(int trModul)
        {
            if (trModul == 0)
                throw new Exception("Not supported trace: " + DDevice.GetStringTraceModul(trModul));
            return string.Format("Trace{0}", trModul);
        }

        /// <summary>
        /// Fills the {0} slot of Trace4PointerToChannel with n before adding the module prefix, so
        /// module 1 and n = 3 give "Trace1 : channel 3 address". GetChannelObjectEntryName does the
        /// same with Trace4Channel.
        /// </summary>
        public static string GetChannelPointerEntryName(int trModul, int n)
        {
            return GetTrace4EntryName(trModul, string.Format(Trace4PointerToChannel, n.ToString()));
        }

        public static string GetChannelObjectEntryName(int trModul, int n)
        {
            return GetTrace4EntryName(trModul, string.Format(Trace4Channel, n.ToString()));
        }
        #endregion

        #region Trace dialog properties entries
        /// <summary>
        /// Sub-entry names for version 4 trace modules. They are not full names but are combined
        /// with the module prefix by GetTrace4EntryName, as GetMaxTraceBufferEntry does with
        /// Trace4MaxBufferSize; the two names containing {0} need string.Format with a channel
        /// number first.
        /// </summary>
        public const string Trace4Version = "version";
        public const string Trace4Command = "Command";
        public const string Trace4PointerToTriggerSignal = "trigger signal address";
        public const string Trace4TriggerMask = "trigger mask";
        public const string Trace4TriggerCondition = "trigger condition";
        public const string Trace4TriggerLevel = "trigger level";
        public const string Trace4TriggerCounter = "trigger counter";
        public const string Trace4PreTriggerCounter = "pre-trigger counter";
        public const string Trace4PostTriggerCounter = "post-trigger counter";
        public const string Trace4Prescaler = "prescaler";
        public const string Trace4PointerToChannel = "channel {0} address";
        public const string Trace4BufferEnd = "buffer end position";
        public const string Trace4TriggerSignal = "trigger signal object";
        public const string Trace4Channel = "channel {0} object";
        public const string Trace4Info = "info1";
        public const string Trace4SampleRate = "sample rate";
        public const string Trace4Variant = "variant";
        public const string Trace4MaxBufferSize = "buffer max position";
        public const string Trace4BufferWritePosition = "buffer write position";
        public const string Trace4Buffer = "data array buffer";
        #endregion

        #region DataRow
        /// <summary>
        /// Name of the single-row table in dtsTrace that holds window layout and diagram view
        /// settings. Every reader in this class uses Rows[0], so the table must always hold exactly
        /// that row.
        /// </summary>
        public const string TracePropertyTableName = "traceProperties";
        /// <summary>
        /// Written into the Version column of freshly created property tables by CreateTables.
        /// </summary>
        private const string ActualTraceVersion = "0.0.9";

        /// <summary>
        /// Column names in the property table. FixDifferenceOfVersions adds any of these that
        /// loaded XML lacks, and the constructor and GetControlXml read and write them in row 0.
        /// </summary>
        public const string strColHScrollPosition = "HScrollPosition";
        public const string strColTriggerPosition = "colTriggerPosition";
        public const string strColGridVisibility = "colGridVisibility";
        public const string TimePerDivStr = "TimePerDiv";
        public const string strColDataLabel = "colDataLabel";
        public const string strColChannelZeroLines = "colZeroLine";
        public const string strColCrosshair = "colCrosshair";
        public const string strColLastTraceUploadTimeStampUtc = "LastTraceUploadTimeStampUtc";
        #endregion

        #region Name

        /// <summary>
        /// Setting Name goes through SetName, so a duplicate name on the same device is refused
        /// before base.Name changes.
        /// </summary>
        public override string Name
        {
            get { return base.Name; }
            set { SetName(value); }
        }

        /// <summary>
        /// Requires ID to be set first because the device is found from it. Names are compared
        /// upper-cased, so "Trace1" and "TRACE1" clash. The control itself is skipped by the ID
        /// check, and only controls linked to this control's device are considered.
        /// </summary>
        private void SetName(string aValue)
        {
            if (string.IsNullOrEmpty(ID))
                throw new Exception("Internal Error. First set the Id!");
            string deviceId = FSystem.ControlsAndDevices.GetDeviceOfControl(ID).DeviceID;
            List<DControlsAndDevicesData> controlLinks = FSystem.ControlsAndDevices.SelectControls(deviceId);
            for (int i = 0; i < controlLinks.Count; i++)
            {
                DControl control = FSystem.Controls[controlLinks[i].ControlID];
                if (control.Name.ToUpper() == aValue.ToUpper()
                    && control.ID != ID
                    && FSystem.ControlsAndDevices.GetDeviceOfControl(control.ID).DeviceID == deviceId)
                    throw new Exception("This Trace name is already used!");
            }
            base.Name = aValue;
        }

        #endregion

        #region Diagram

        /// <summary>
        /// Channel list of this trace, guarded by locking the object itself. GetNewChannelID and
        /// DeleteChannelRow keep the rule that the item at position i has ChID "CH" + i, and
        /// CalculateMathExpressions names its script variables by position relying on that rule.
        /// </summary>
        private readonly TraceChannels _tblChannels;
        private MathExpressionCalc _mathExpressionCalc;

        /// <summary>
        /// Channel kinds. They are stored in channel items as the enum name string (e.g.
        /// "MathExpression") and compared as strings throughout.
        /// </summary>
        public enum ChannelType
        {
            ODEntry = 0,
            SMA,
            MathExpression
        };

        /// <summary>
        /// Upper bound on the channel count, enforced by AddNewChannelRow before it merges new
        /// channels.
        /// </summary>
        private const int TRACE_CHANNELS_MAX_VALUE = 50;

        /// <summary>
        /// Palette of 26 known color names. GetNewChannelRow takes the first one not yet used by
        /// any channel, and AddNewChannelRowEx only accepts a requested color that is in this list.
        /// </summary>
        public static readonly string[] OwnChannelColors =
            {
                "Blue","Red","Green","Orange",
                "Fuchsia","Brown","Aqua","Black",
                "SteelBlue","Purple","Lime","Gold",
                "Pink","SlateBlue","LightCoral","LimeGreen",
                "Peru","Orchid","IndianRed","CadetBlue",
                "DimGray","LightBlue","Plum","LightGreen",
                "Yellow","PaleVioletRed"
            };

        /// <summary>
        /// Prefix of channel IDs: an ID is this prefix followed by a number. DeleteChannelRow
        /// parses the number back, and CalculateMathExpressions uses the full ID as the script
        /// variable name.
        /// </summary>
        public static readonly string STRCHID = "CH";
        /// <summary>
        /// Column names of the channel table, in order. FitAll filters channel rows on the
        /// DDevice.NewCCUnitPropertyStr column, and GroupChannelItem reads Gain, Offset and
        /// ZeroLinePercent by name.
        /// </summary>
        public static readonly string[] FChannelFields = new[]
        {
            DTable.ColControlID, // 0
            DTable.ColItemID, //1
            "ChID", //2
            "Sel", //3
            "ChannelType",//4
            "Index", //5
            "SubIndex", //6
            "Address",//6a
            "Expression",//7
            "Name", //8
            "dataType", //9
            DDevice.NewCCUnitPropertyStr, //10
            "Representation", //11
            "Min", //12
            "Max", //13
            "Gain", //14
            "Offset", //15
            "ZeroLinePercent", //16
            "UnitGroup", //17
            "CustomUnit",//18
            "Color",//19
            "GainFitOrFullValue", //20
            "ZeroLinePercentFitOrFullValue", //21
        };

        public static string[] ChannelFields
        {
            get { return FChannelFields; }
        }

        #endregion

        #region DataTable

        /// <summary>
        /// Sample table: one item per sample time with one value slot per channel plus error text
        /// fields. It is guarded by locking it, and its getters hand out clones.
        /// </summary>
        TraceSamples _tblSamples;
        /// <summary>
        /// Field names of a sample. FSampleColumns below gives the display caption for the same
        /// position, e.g. "ErrorMessage" shows as "Communication Error".
        /// </summary>
        public static readonly string[] FSampleFields = new[]
        {
            DTable.ColControlID,
            "SampleID",
            "ErrorMessage",
            "MathError",
            "Time",
        };
        private static readonly string[] FSampleColumns =
        {
            DTable.ColControlID,
            "SampleID",
            "Communication Error",
            "Math Error",
            "Time",
        };
        /// <summary>
        /// The seven data types a channel may have. They match the cases in
        /// DetectScaledMinMaxGainFromDataType, whose default case throws for anything else.
        /// </summary>
        public static readonly ODDataType[] TraceDataTypes = new[]
        {
            ODDataType.INT8,
            ODDataType.INT16,
            ODDataType.INT32,
            ODDataType.UNSIGNED8,
            ODDataType.UNSIGNED16,
            ODDataType.UNSIGNED32,
            ODDataType.REAL32
        };

        public static string[] SampleFields
        {
            get { return FSampleFields; }
        }

        public static string[] SampleColumns
        {
            get { return FSampleColumns; }
        }

        #endregion

        public int GetTraceChannelsMaxValue()
        {
            return TRACE_CHANNELS_MAX_VALUE;
        }

        /// <summary>
        /// Searches a clone taken through Channels and throws when the ID is missing. Callers use
        /// the returned position to index _tblChannels directly.
        /// </summary>
        public int FindChannelItemPositionByChannelID(string aChId)
        {
            TraceChannels channels = Channels;
            int pos = FindChannelItemPositionByChannelID(channels, aChId);
            if (pos < 0)
                throw new Exception("Trace channel was not found.");
            return pos;
        }

        /// <summary>
        /// Matches ChID case-insensitively, so "ch3" finds "CH3". Returns -1 instead of throwing so
        /// that GetScalingValue can fall back to 1.0.
        /// </summary>
        private int FindChannelItemPositionByChannelID(TraceChannels aChannels, string aChId)
        {
            for (int i = 0; i < aChannels.ChannelCount; i++)
            {
                if (string.Compare(aChannels[i].ChID, aChId, StringComparison.OrdinalIgnoreCase) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Same search by ItemID, the key that links a channel to its row in _tblTcGroups. Throws
        /// when absent; the group loops in Full, Fit and CopyUnitGroupSettings catch this to skip
        /// group rows whose channel is gone.
        /// </summary>
        private int FindChannelItemPositionByItemID(string aItemId)
        {
            for (int i = 0; i < _tblChannels.ChannelCount; i++)
            {
                if (string.Compare(_tblChannels[i].ItemID, aItemId, StringComparison.OrdinalIgnoreCase) == 0)
                    return i;
            }
            throw new Exception("Trace channel was not found.");
        }

        /// <summary>
        /// Scaling used when Full sizes the full-range axis. Channels without an Index, or not
        /// shown as Scaled, get 1.0; otherwise the device's scaling for Index/SubIndex is used.
        /// Unlike GetScalingValue this depends on representation, so a Dec channel is sized in raw
        /// units.
        /// </summary>
        private double GetEffectiveScalingValue(string aChId)
        {
            var dev = GetDevice();
            int pos = FindChannelItemPositionByChannelID(aChId);
            string index = _tblChannels[pos].Index;
            string subIndex = _tblChannels[pos].SubIndex;
            string strRepresentation = _tblChannels[pos].Representation;
            Representation eRepresentation = (Representation)Enum.Parse(typeof(Representation), strRepresentation);

            double scalingValue;
            if (string.IsNullOrEmpty(index) || eRepresentation != Representation.Scaled)
            {
                scalingValue = 1.0;
            }
            else
            {
                scalingValue = dev.ObjectDictionary.GetScalingValue(index, subIndex);
            }
            return scalingValue;
        }

        #region Scaling and math expressions

        /// <summary>
        /// Returns 1.0 for an unknown channel ID, and through the private overload also for math
        /// and SMA channels or when the lookup throws.
        /// </summary>
        public double GetScalingValue(string aChId)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(_tblChannels, aChId);
                if (pos < 0)
                    return 1.0;
                return GetScalingValue(_tblChannels[pos]);
            }
        }

        /// <summary>
        /// Only ODEntry channels get a real factor from the device; SMA and math channels yield
        /// 1.0. Any exception from the device lookups is swallowed and also gives 1.0, so a missing
        /// dictionary entry does not stop the scaling pass.
        /// </summary>
        private double GetScalingValue(TraceChannelItem aChannel)
        {
            ChannelType channelType = CTool.ToChannelType(aChannel.ChannelType);
            DDevice dev = GetDevice();
            if (channelType != ChannelType.ODEntry && channelType != ChannelType.SMA)
                return 1.0;
            try
            {
                if (channelType == ChannelType.SMA)
                {
                    dev.SpecialMemoryAccessObjects.Select(aChannel.Address);
                    return 1.0;
                }
                return dev.ObjectDictionary.GetScalingValue(aChannel.Index, aChannel.SubIndex);
            }
            catch
            {
                return 1.0;
            }
        }

        /// <summary>
        /// Rewrites the given table in place, so SamplesRepCalc and the online handler pass it a
        /// clone or copy. Dec channels keep their raw text. Hex channels get "0x" plus the hex
        /// form, except REAL32, which stays as is. Scaled channels are multiplied, so raw 1234 with
        /// factor 0.01 becomes 12.34. A value that cannot be converted becomes an empty string.
        /// </summary>
        private void Scaling(TraceSamples aTblSamples)
        {
            GetDevice();
            TraceChannels channels = Channels;
            for (int j = 0; j < channels.ChannelCount; j++)
            {
                TraceChannelItem channel = channels[j];
                double scalingValue = GetScalingValue(channel);
                string chId = channel.ChID;
                ODDataType eDataType = CTool.ToODDataType(channel.DataType);
                Representation eRepresentation = CTool.ToRepresentation(channel.Representation);
                if (eRepresentation == Representation.Dec)
                    continue;

                for (int i = 0; i < aTblSamples.SamplesCount; i++)
                {
                    string value = aTblSamples[i].GetValueOfCh(chId);
                    switch (eRepresentation)
                    {
                        case Representation.Hex:
                            try
                            {
                                if (eDataType != ODDataType.REAL32)
                                    aTblSamples[i].SetValueOfCh(chId, "0x" + CTool.DecToHex(value, eDataType.ToString()));
                            }
                            catch
                            {
                                aTblSamples[i].SetValueOfCh(chId, string.Empty);
                            }
                            break;
                        case Representation.Scaled:
                            try
                            {
                                aTblSamples[i].SetValueOfCh(chId, CTool.ToString(CTool.ToDouble(value) * scalingValue));
                            }
                            catch
                            {
                                aTblSamples[i].SetValueOfCh(chId, string.Empty);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the range widening of DetectScaledMinMaxGainFromDataType with factor 1.0 and a
        /// starting range of 0..0. For UNSIGNED8 the range is 0..255, so 300 or -1 returns the
        /// message; for INT8, 200 exceeds 127. Returns null when the value is in range.
        /// </summary>
        public static string DetectValueOutOfDataTypeRange(double aValue, ODDataType aDataType)
        {
            double min = 0;
            double max = 0;
            double gain = 1;
            DetectScaledMinMaxGainFromDataType(aDataType, 1.0, ref min, ref max, ref gain);
            if (aValue > max || aValue < min)
                return "Expression result is out of range";
            return null;
        }

        /// <summary>
        /// Wraps one sample in a one-item table so the online path can reuse the table-based
        /// calculation.
        /// </summary>
        private void CalculateMathExpressions(TraceSampleItem aSample)
        {
            TraceSamples samples = new TraceSamples(FID) { aSample };
            CalculateMathExpressions(samples);
        }

        /// <summary>
        /// Evaluates every selected math channel over all samples through IronPython, writing
        /// results into the channel slots and per-sample text into MathError. Inputs are all
        /// non-math channels plus the selected math channels earlier in the list, so a math channel
        /// can build on another only if it comes after it.
        /// </summary>
        private void CalculateMathExpressions(TraceSamples aTblSamples)
        {
            // Returns without work when there are no samples or no selected math channel, which
            // avoids creating the Python engine built once per call below.
            if (aTblSamples.SamplesCount == 0)
                return;

            lock (_tblChannels)
            {
                if (!_tblChannels.Any(channel => channel.ChannelType == ChannelType.MathExpression.ToString() && channel.Sel == "1"))
                    return;
            }

            ScriptEngine engine = Python.CreateEngine();
            lock (aTblSamples)
            {
                // Per-channel arrays of per-sample failure flags, passed to the script as
                // base_errors. Raw channels start all false. Each math channel that evaluates adds
                // its own flags under its ID, so a later expression does not bind inputs for the
                // samples an earlier one failed on.
                var baseErrors = new Dictionary<string, Array>();
                for (int i = 0; i < _tblChannels.ChannelCount; i++)
                {
                    if (_tblChannels[i].ChannelType != ChannelType.MathExpression.ToString())
                    {
                        baseErrors.Add(string.Format("{0}{1}", STRCHID, i), new bool[aTblSamples.Count]);
                    }
                }

                // MathError is cleared for every sample first, because errors from each math
                // channel are appended to it below.
                for (int i = 0; i < aTblSamples.Count; i++)
                {
                    aTblSamples[i].MathError = string.Empty;
                }

                for (int n = 0; n < _tblChannels.Count; n++)
                {
                    // Unselected math channels are neither computed nor offered as inputs.
                    if (_tblChannels[n].ChannelType != ChannelType.MathExpression.ToString() || _tblChannels[n].Sel != "1")
                        continue;

                    var inputs = new Dictionary<string, Array>();
                    for (int y = 0; y < _tblChannels.Count; y++)
                    {
                        bool isMathChannel = _tblChannels[y].ChannelType == ChannelType.MathExpression.ToString();
                        // The y < n test limits math inputs to channels already computed in this
                        // call. Raw channels are offered whether or not they are selected.
                        if (!isMathChannel || (y < n && _tblChannels[y].Sel == "1"))
                        {
                            string inputName = string.Format("{0}{1}", STRCHID, y);
                            // Scaling has already turned hex values into "0x..." text.
                            // Convert.ToInt32 with base 16 accepts that prefix, and an empty value
                            // is read as 0.
                            if (CTool.ToRepresentation(_tblChannels[y].Representation) == Representation.Hex)
                            {
                                int[] values = new int[aTblSamples.Count];
                                for (int i = 0; i < aTblSamples.Count; i++)
                                {
                                    string value = aTblSamples[i].GetValueOfCh(y);
                                    values[i] = Convert.ToInt32(string.IsNullOrEmpty(value) ? "0" : value, 16);
                                }
                                inputs.Add(inputName, values);
                            }
                            else
                            {
                                double[] values = new double[aTblSamples.Count];
                                for (int i = 0; i < aTblSamples.Count; i++)
                                {
                                    values[i] = CTool.ToDouble(aTblSamples[i].GetValueOfCh(y));
                                }
                                inputs.Add(inputName, values);
                            }
                        }
                    }

                    ScriptScope scope = engine.CreateScope();
                    scope.SetVariable("samples", inputs);
                    scope.SetVariable("base_errors", baseErrors);

                    // Builds one Python loop per math channel. With inputs CH0 and CH1 and the
                    // expression "CH0*2+CH1", each sample i binds CH0 and CH1 to their i-th values
                    // unless flagged in base_errors, stores CH0*2+CH1 in result[i], then deletes
                    // the names. Any exception goes into errors[i] as text, so one bad sample does
                    // not stop the rest.
                    StringBuilder script = new StringBuilder();
                    script.Append("import math\n");
                    script.Append(string.Format("result = [0] * {0}\n", aTblSamples.SamplesCount));
                    script.Append(string.Format("errors = [''] * {0}\n", aTblSamples.SamplesCount));
                    script.Append(string.Format("for i in range({0}):\n", aTblSamples.SamplesCount));
                    script.Append("  try:\n");
                    foreach (string key in inputs.Keys)
                    {
                        script.Append("    if not base_errors['" + key + "'][i]:\n");
                        script.Append("      " + key + " = samples['" + key + "'][i]\n");
                    }
                    // The expression text is concatenated into the script, so it can use math and
                    // the channel names, and it must be a single Python expression on one line.
                    script.Append("    result[i] = " + _tblChannels[n].Expression + "\n");
                    // After a successful expression the del lines unbind each bound input name, so
                    // a later sample flagged in base_errors does not find the previous sample's
                    // value under that name.
                    foreach (string key in inputs.Keys)
                    {
                        script.Append("    if not base_errors['" + key + "'][i]:\n");
                        script.Append("      del " + key + "\n");
                    }
                    script.Append("  except Exception as ex:\n");
                    script.Append("    errors[i] = str(ex)\n");

                    ScriptSource source = engine.CreateScriptSourceFromString(script.ToString());
                    string channelId = string.Format("{0}{1}", STRCHID, n);
                    try
                    {
                        // Result and error lists are read back from the scope after the run. The
                        // channel's data type is looked up by its ID, which matches position n
                        // under the ChID rule.
                        source.Execute(scope);
                        object[] results = scope.GetVariable<IronPython.Runtime.PythonList>("result").ToArray();
                        object[] errors = scope.GetVariable<IronPython.Runtime.PythonList>("errors").ToArray();
                        string dataTypeName = _tblChannels[FindChannelItemPositionByChannelID(channelId)].DataType;
                        ODDataType eDataType = CTool.ToODDataType(dataTypeName);
                        Representation eRepresentation = CTool.ToRepresentation(_tblChannels[n].Representation);
                        bool[] mathErrors = new bool[aTblSamples.Count];

                        // Hex channels take an integer result, check it against the data type's
                        // range and write "0x" plus its hex form. A failed or out-of-range sample
                        // is written as 0, and its error text is appended to MathError as "CHn:
                        // message".
                        if (eRepresentation == Representation.Hex)
                        {
                            for (int i = 0; i < aTblSamples.SamplesCount; i++)
                            {
                                string error = errors[i].ToString();
                                int value = 0;
                                if (string.IsNullOrEmpty(error))
                                {
                                    value = Convert.ToInt32(results[i]);
                                    error = DetectValueOutOfDataTypeRange(value, eDataType);
                                    if (!string.IsNullOrEmpty(error))
                                        value = 0;
                                }
                                mathErrors[i] = !string.IsNullOrEmpty(error);
                                aTblSamples[i].SetValueOfCh(n, "0x" + CTool.DecToHex(CTool.ToString(value), dataTypeName));
                                if (!string.IsNullOrEmpty(error))
                                    aTblSamples[i].MathError = CTool.ExtendLogStr(aTblSamples[i].MathError, channelId + ": " + error);
                            }
                        }
                        else
                        {
                            // Other representations take a float. For integer data types not shown
                            // as Scaled, the result is rounded half away from zero, so 2.5 becomes
                            // 3 and -2.5 becomes -3; Scaled and REAL32 results keep their
                            // fractions. Out-of-range results, such as 300 on UNSIGNED8, become 0
                            // with the range message.
                            for (int i = 0; i < aTblSamples.SamplesCount; i++)
                            {
                                string error = errors[i].ToString();
                                float value = 0f;
                                if (string.IsNullOrEmpty(error))
                                {
                                    value = Convert.ToSingle(results[i]);
                                    if (eDataType != ODDataType.REAL32 && eRepresentation != Representation.Scaled)
                                        value = (float)Math.Round(value, MidpointRounding.AwayFromZero);
                                    error = DetectValueOutOfDataTypeRange(value, eDataType);
                                    if (!string.IsNullOrEmpty(error))
                                        value = 0f;
                                }
                                mathErrors[i] = !string.IsNullOrEmpty(error);
                                aTblSamples[i].SetValueOfCh(n, CTool.ToString(value));
                                if (!string.IsNullOrEmpty(error))
                                    aTblSamples[i].MathError = CTool.ExtendLogStr(aTblSamples[i].MathError, channelId + ": " + error);
                            }
                        }
                        // Stored only after a successful run, so later math channels can skip the
                        // samples this one failed on.
                        baseErrors.Add(channelId, mathErrors);
                    }
                    catch (Exception ex)
                    {
                        for (int i = 0; i < aTblSamples.Count; i++)
                        {
                            aTblSamples[i].MathError = CTool.ExtendLogStr(aTblSamples[i].MathError, channelId + ": " + ex.Message);
                        }
                    }
                }
            }
        }

        #endregion

        #region Trace groups

        /// <summary>
        /// Columns of _tblTcGroups: the owning control, the unit group name and the channel ItemID.
        /// ItemID is the primary key, so a channel belongs to at most one group.
        /// </summary>
        private static readonly string[] TcGroupFields = new[]
        {
            DTable.ColControlID,
            DDevice.NewCCUnitPropertyStr,
            DTable.ColItemID
        };

        public static string[] TCGroupFields
        {
            get { return TcGroupFields; }
        }

        #endregion
        private readonly DataTable _tblTcGroups;

        /// <summary>
        /// The getter returns a copy made under the lock, so callers never see the live table. The
        /// setter replaces all rows by clearing and then merging.
        /// </summary>
        public DataTable TCGroups
        {
            get
            {
                lock (_tblTcGroups)
                {
                    return _tblTcGroups.Copy();
                }
            }
            set
            {
                lock (_tblTcGroups)
                {
                    _tblTcGroups.Clear();
                    _tblTcGroups.Merge(value);
                }
            }
        }

        /// <summary>
        /// True from Start until the worker loop ends; Stop polls it.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Holds the property table. Row 0 of TracePropertyTableName carries the layout and view
        /// settings that GetControlXml persists.
        /// </summary>
        public TraceDataSet dtsTrace { get; set; }

        /// <summary>
        /// The getter returns a clone so readers can iterate without the lock. The setter clears
        /// and merges under the lock, replacing the whole list.
        /// </summary>
        public TraceChannels Channels
        {
            get
            {
                lock (_tblChannels)
                {
                    return (TraceChannels)_tblChannels.Clone();
                }
            }
            set
            {
                lock (_tblChannels)
                {
                    _tblChannels.Clear();
                    _tblChannels.Merge(value);
                }
            }
        }

        /// <summary>
        /// Same clone-on-read and clear-and-merge-on-write scheme for the sample table. Values here
        /// have no scaling applied; SamplesRepCalc gives the displayed form.
        /// </summary>
        public TraceSamples Samples
        {
            get
            {
                lock (_tblSamples)
                {
                    return (TraceSamples)_tblSamples.Clone();
                }
            }
            set
            {
                lock (_tblSamples)
                {
                    _tblSamples.SamplesClear();
                    _tblSamples.Merge(value);
                }
            }
        }

        /// <summary>
        /// Display form of the samples. It clones under both locks (samples first, then channels)
        /// and applies Scaling and then CalculateMathExpressions to the clone, so math expressions
        /// see scaled values and "0x" hex text rather than raw ones.
        /// </summary>
        public TraceSamples SamplesRepCalc
        {
            get
            {
                lock (_tblSamples)
                {
                    lock (_tblChannels)
                    {
                        TraceSamples ret = (TraceSamples)_tblSamples.Clone();
                        Scaling(ret);
                        CalculateMathExpressions(ret);
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Raised on the online path with a scaled table that holds only the newest sample.
        /// </summary>
        public event TraceOnlineSample OnOnlineSample;
        public event TraceEvent OnTraceConfigurationDownloadStop;
        public event TraceEvent OnDownloadingTraceConfiguration;
        public event TraceError OnTraceConfigurationDownloadError;

        /// <summary>
        /// Offline events are re-raised by the offline and data-upload state machine handlers
        /// below, with this trace as sender.
        /// </summary>
        public event TraceEvent OnOfflineWaitingForTrigger;
        public event TraceEvent OnOfflineTrigger;
        public event TraceEvent OnOfflineDataUploadStart;
        public event TraceEvent OnOfflineStop;
        public event TraceError OnOfflineError;


        /// <summary>
        /// Configuration and data upload events. OnDataUploadStop also carries whether the trace
        /// was started from IronPython code.
        /// </summary>
        public event TraceEvent OnConfigurationUploadStop;
        public event TraceError OnConfigurationUploadError;

        public event TraceDataUploadStopEvent OnDataUploadStop;
        public event TraceError OnDataUploadError;

        #region Trace mode
        /// <summary>
        /// Shared mode holder. The object is also the lock used for reads and writes of TraceModes,
        /// and the worker acts on a copy taken under that lock each cycle.
        /// </summary>
        public TraceMode TraceMode { get; }
        #endregion

        #region Online trace
        public TraceOnlineCfg TraceOnlineCfg { get; }
        #endregion

        #region Offline trace

        #region Trace configuration
        public TraceOfflineCfg TraceOfflineCfg { get; }
        #endregion

        #region Trace configuration upload
        public TraceConfigurationUploadStM TraceConfigurationUploadStM { get; private set; }
        #endregion

        #region Trace data upload
        public TraceDataUploadStM TraceDataUploadStM { get; private set; }
        #endregion
        #endregion

        #region member variables

        /// <summary>
        /// Set by StartOnline and StartOffline from the call stack, and passed out with
        /// OnDataUploadStop.
        /// </summary>
        bool _isTraceStartedFromIronPython;
        /// <summary>
        /// Stop flag read by Work on each cycle; Stop sets it and Start clears it.
        /// </summary>
        bool _doStop;
        Thread _workThread;
        /// <summary>
        /// Produces the time text for each new sample. It is reset each time a trace, download or
        /// data upload starts.
        /// </summary>
        readonly TraceInterval _traceInterval;
        /// <summary>
        /// Each of these machines is created by a start method or a worker transition, wired to the
        /// handlers here, and detached and cleared by its CleanUp method.
        /// </summary>
        private TraceOnlineStM _traceOnlineStM;
        private TraceConfigurationDownloadStM _traceConfigurationDownloadStM;
        private TraceOfflineStM _traceOfflineStM;

        public bool GridVisible { get; set; }
        public bool DataLabelVisible { get; set; }
        
        public bool ChannelZeroLinesVisible { get; set; }
        public bool CrosshairVisible { get; set; }

        /// <summary>
        /// Stamped when an online trace stops, when the offline machine reports stop, and when a
        /// data upload ends. It is persisted as ISO text in the property table.
        /// </summary>
        public DateTime? LastTraceUploadTimeStampUtc { get; private set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Builds the channel, sample and group tables, then either creates a default property
        /// table or loads one from XML with its schema. The XML is loaded with XmlResolver set to
        /// null, so external references in the document are not resolved.
        /// </summary>
        public DTrace(DSystem aDSystem, string aId, string aName, string aTraceXml) :
            base(aDSystem, aId, aName, ControlType.Trace)
        {
            _tblChannels = new TraceChannels();
            _tblSamples = new TraceSamples(FID);

            TraceMode = new TraceMode(this);
            TraceOnlineCfg = new TraceOnlineCfg(this);
            TraceOfflineCfg = new TraceOfflineCfg(this);

            _traceInterval = new TraceInterval();

            _tblTcGroups = new DataTable();
            for (int i = 0; i < TcGroupFields.Length; i++)
            {
                _tblTcGroups.Columns.Add(TcGroupFields[i], typeof(string));
            }

            // ItemID is made the primary key so that Rows.Find works in GroupChannelItem and
            // UngroupChannelItem.
            var keyColumns = new[] { _tblTcGroups.Columns[DTable.ColItemID] };
            _tblTcGroups.PrimaryKey = keyColumns;

            if (string.IsNullOrEmpty(aTraceXml))
            {
                TraceDataSet dtsTrace;
                CreateTables(out dtsTrace);
                this.dtsTrace = dtsTrace;
            }
            else
            {
                dtsTrace = new TraceDataSet();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(aTraceXml);
                XmlNodeReader xmlReader = new XmlNodeReader(xmlDoc);
                dtsTrace.Clear();
                dtsTrace.ReadXml(xmlReader, XmlReadMode.ReadSchema);
                dtsTrace.AcceptChanges();
            }

            // Must run before the lines below. XML saved earlier may lack the visibility and
            // timestamp columns, and reading them would then fail.
            FixDifferenceOfVersions(dtsTrace);

            GridVisible = CTool.ToBool(dtsTrace.Tables[TracePropertyTableName].Rows[0][strColGridVisibility]);
            DataLabelVisible = CTool.ToBool(dtsTrace.Tables[TracePropertyTableName].Rows[0][strColDataLabel]);
            ChannelZeroLinesVisible = CTool.ToBool(dtsTrace.Tables[TracePropertyTableName].Rows[0][strColChannelZeroLines]);
            CrosshairVisible = CTool.ToBool(dtsTrace.Tables[TracePropertyTableName].Rows[0][strColCrosshair]);
            LastTraceUploadTimeStampUtc = CTool.FromIsoDateTimeUtc(dtsTrace.Tables[TracePropertyTableName].Rows[0][strColLastTraceUploadTimeStampUtc]);
        }

        /// <summary>
        /// Brings a loaded or new property table up to the current column set by adding each
        /// missing column with a default in row 0: TimePerDiv 100, SelectedTraceType "Offline",
        /// scroll "0", trigger position "-1", every visibility flag true and no timestamp. Row 0
        /// must exist. The colDiagramZeroLine column is removed when present.
        /// </summary>
        private static void FixDifferenceOfVersions(DataSet dts)
        {
            const string SelectedTraceType = "SelectedTraceType";
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(TimePerDivStr))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(TimePerDivStr, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][TimePerDivStr] = 100;
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(SelectedTraceType))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(SelectedTraceType, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][SelectedTraceType] = "Offline";
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColHScrollPosition))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColHScrollPosition, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColHScrollPosition] = "0";
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColTriggerPosition))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColTriggerPosition, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColTriggerPosition] = "-1";
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColGridVisibility))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColGridVisibility, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColGridVisibility] = CTool.ToString(true);
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColChannelZeroLines))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColChannelZeroLines, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColChannelZeroLines] = CTool.ToString(true);
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColCrosshair))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColCrosshair, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColCrosshair] = CTool.ToString(true);
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColLastTraceUploadTimeStampUtc))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColLastTraceUploadTimeStampUtc, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColLastTraceUploadTimeStampUtc] = DBNull.Value;
            }
            if (dts.Tables[TracePropertyTableName].Columns.Contains("colDiagramZeroLine"))
            {
                dts.Tables[TracePropertyTableName].Columns.Remove("colDiagramZeroLine");
            }
            if (!dts.Tables[TracePropertyTableName].Columns.Contains(strColDataLabel))
            {
                dts.Tables[TracePropertyTableName].Columns.Add(strColDataLabel, typeof(string));
                dts.Tables[TracePropertyTableName].Rows[0][strColDataLabel] = CTool.ToString(true);
            }
            // Accepting the changes keeps the added defaults from showing up as pending edits of
            // the loaded data.
            dts.AcceptChanges();
        }

        /// <summary>
        /// Creates a new single-row property table with a default window: location 0,0, height 410,
        /// width 840, maximized, ZOrder -1 and the version text. The remaining columns come from
        /// FixDifferenceOfVersions.
        /// </summary>
        private static void CreateTables(out TraceDataSet dts)
        {
            dts = new TraceDataSet();

            DataTable tblProperties = new DataTable(TracePropertyTableName);
            tblProperties.Columns.Add("LocationX", typeof(string));
            tblProperties.Columns.Add("LocationY", typeof(string));
            tblProperties.Columns.Add("Height", typeof(string));
            tblProperties.Columns.Add("Width", typeof(string));
            tblProperties.Columns.Add("WindowState", typeof(string));
            tblProperties.Columns.Add("ZOrder", typeof(string));
            tblProperties.Columns.Add("Version", typeof(string));

            DataRow drowTrace = tblProperties.NewRow();
            drowTrace["LocationX"] = 0.ToString(CultureInfo.InvariantCulture);
            drowTrace["LocationY"] = 0.ToString(CultureInfo.InvariantCulture);
            drowTrace["Height"] = 410.ToString(CultureInfo.InvariantCulture);
            drowTrace["Width"] = 840.ToString(CultureInfo.InvariantCulture);
            drowTrace["WindowState"] = FormWindowState.Maximized.ToString();
            drowTrace["ZOrder"] = (-1).ToString(CultureInfo.InvariantCulture);
            drowTrace["Version"] = ActualTraceVersion;
            tblProperties.Rows.Add(drowTrace);

            dts.Tables.Add(tblProperties);

            dts.AcceptChanges();
        }

        #endregion

        #region Work

        /// <summary>
        /// Runs when the data-upload machine reports a sample. It appends a row stamped by
        /// _traceInterval with SamplingTime/1000 as the step (SamplingTime 500 gives 0.5), copies
        /// every channel value from tblChannelsEx, and joins their math error texts with spaces.
        /// </summary>
        private void TraceDataUploadStM_OnNewSample(object aSender)
        {
            if (TraceDataUploadStM == null || _tblSamples == null)
                return;

            lock (_tblSamples)
            {
                TraceSampleItem newSample;
                // TraceOfflineCfg is locked only while reading SamplingTime and appending the row;
                // the sample table lock is held for the whole method.
                lock (TraceOfflineCfg)
                {
                    // ReSharper disable once UnusedVariable
                    decimal restTime;
                    string time = _traceInterval.Next(TraceOfflineCfg.SamplingTime / 1000, out restTime);
                    _tblSamples.SampleAdd(time, string.Empty, string.Empty);
                    newSample = _tblSamples[_tblSamples.SamplesCount - 1];
                }
                foreach (TraceChannelDataUpload channel in TraceDataUploadStM.tblChannelsEx)
                {
                    newSample.SetValueOfCh(channel.ChID, channel.Value);
                }
                newSample.MathError = string.Join(" ", TraceDataUploadStM.tblChannelsEx.Where(channel => !string.IsNullOrEmpty(channel.MathError)).Select(channel => channel.MathError));
            }

        }

        /// <summary>
        /// Handles one online sample. It appends a row timed by OnlineTracePeriodMs, copies each
        /// channel's value, prefixes any read error with its channel ID, evaluates math channels on
        /// the new row, and then puts that last row into newSamples for listeners.
        /// </summary>
        private void TraceOnlineStM_OnNewSample(object aSender)
        {
            if (_traceOnlineStM == null)
                return;

            TraceSamples newSamples = new TraceSamples(FID);
            lock (_tblSamples)
            {
                // ReSharper disable once UnusedVariable
                decimal restTime;
                string time = _traceInterval.Next(TraceOnlineCfg.OnlineTracePeriodMs, out restTime);
                _tblSamples.SampleAdd(time, string.Empty, string.Empty);

                TraceSampleItem newSample = _tblSamples[_tblSamples.SamplesCount - 1];

                foreach (TraceChannelDataUpload c in _traceOnlineStM.Channels)
                {
                    newSample.SetValueOfCh(c.ChID, c.Value);
                    string errorMessage = c.ErrorMessage;
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        newSample.ErrorMessage = CTool.ExtendLogStr(newSample.ErrorMessage, c.ChID + ": " + errorMessage);
                    }
                }

                newSample.MathError = string.Join(" ", _traceOnlineStM.Channels.Where(channel => !string.IsNullOrEmpty(channel.MathError)).Select(channel => channel.MathError));

                #region Calculate Math Expressions
                CalculateMathExpressions(newSample);
                #endregion


                // newSamples gets only the newest row, and listeners receive it after Scaling
                // below has rewritten it.
                newSamples.SampleAddASample(_tblSamples, _tblSamples.SamplesCount - 1);
            }
            // Marks the samples as coming from an online run.
            TraceMode.LastTraceMode = TraceModes.Online;
            if (OnOnlineSample != null)
            {
                // Send new diagram data
                Scaling(newSamples);
                OnOnlineSample(this, newSamples);
            }
        }

        private void TraceConfigurationDownloadStM_OnStart(object aSender)
        {
            OnDownloadingTraceConfiguration?.Invoke(this);
        }

        /// <summary>
        /// Download errors dispose the download machine and detach its handlers before the error is
        /// passed on.
        /// </summary>
        private void TraceConfigurationDownloadStM_OnError(object aSender, string aMessage)
        {
            CleanUpDownloadConfig();
            OnTraceConfigurationDownloadError?.Invoke(this, aMessage);
        }

        private void TraceConfigurationDownloadStM_OnStop(object aSender)
        {
            OnTraceConfigurationDownloadStop?.Invoke(this);
        }

        /// <summary>
        /// Offline errors follow the same order: the offline machine is cleaned up, then
        /// OnOfflineError is raised.
        /// </summary>
        private void TraceOfflineStM_OnError(object aSender, string aMessage)
        {
            CleanUpOfflineTrace();
            OnOfflineError?.Invoke(this, aMessage);
        }

        private void TraceOfflineStM_OnWaitingForTrigger(object aSender)
        {
            OnOfflineWaitingForTrigger?.Invoke(this);
        }

        private void TraceOfflineStM_OnTrigger(object aSender)
        {
            OnOfflineTrigger?.Invoke(this);
        }

        private void TraceDataUploadStM_OnDataUploadStart(object aSender)
        {
            OnOfflineDataUploadStart?.Invoke(this);
        }

        /// <summary>
        /// The stop time is stamped before OnOfflineStop, so listeners can already read
        /// LastTraceUploadTimeStampUtc.
        /// </summary>
        private void TraceOfflineStM_OnStop(object aSender)
        {
            LastTraceUploadTimeStampUtc = DateTime.UtcNow;
            OnOfflineStop?.Invoke(this);
        }

        private void TraceConfigurationUploadStM_OnError(object aSender, string aMessage)
        {
            StopTraceConfigurationUpload();
            OnConfigurationUploadError?.Invoke(aSender, aMessage);
        }

        /// <summary>
        /// Puts the mode back to None, then detaches and disposes the upload machine. It is used by
        /// that machine's own stop and error handlers; when the field is already null, a call only
        /// resets the mode.
        /// </summary>
        private void StopTraceConfigurationUpload()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.None;
            }
            if (TraceConfigurationUploadStM == null)
                return;
            TraceConfigurationUploadStM.OnStop -= TraceConfigurationUploadStM_OnStop;
            TraceConfigurationUploadStM.OnError -= TraceConfigurationUploadStM_OnError;
            TraceConfigurationUploadStM.Dispose();
            TraceConfigurationUploadStM = null;
        }

        private void TraceConfigurationUploadStM_OnStop(object aSender)
        {
            StopTraceConfigurationUpload();
            OnConfigurationUploadStop?.Invoke(aSender);
        }

        /// <summary>
        /// The upload machine is disposed before listeners see the error.
        /// </summary>
        private void TraceDataUploadStM_OnError(object aSender, string aMessage)
        {
            CleanUpUploadOfflineData();
            OnDataUploadError?.Invoke(aSender, aMessage);
        }

        /// <summary>
        /// Looks up the device linked to this control through the ControlsAndDevices table and
        /// returns it from the device list by its ID.
        /// </summary>
        public DDevice GetDevice()
        {
            DControlsAndDevicesData c = DSystem.ControlsAndDevices.GetDeviceOfControl(ID);
            return (DSystem.Devices[DSystem.Devices.IndexOf(c.DeviceID)]);

        }

        public override void Start()
        {
            // Set here, not only by the worker, so a Stop right after Start waits for the worker.
            IsRunning = true;
            _doStop = false;
            _workThread = new Thread(Work);
            _workThread.Start();
        }

        /// <summary>
        /// Asks the worker to leave its loop and blocks, polling every 10 ms, until it has done so.
        /// Returns at once when the worker is not running.
        /// </summary>
        public override void Stop()
        {
            _doStop = true;
            while (IsRunning)
                Thread.Sleep(10);
        }

        /// <summary>
        /// Worker loop. Each cycle copies TraceMode under its lock, runs the one step that mode
        /// needs, and sleeps 1 ms. Stop and transition modes do their cleanup and then set
        /// TraceModes to the next mode themselves; running modes call Process on their state
        /// machine once per cycle.
        /// </summary>
        void Work()
        {
            IsRunning = true;
            while (!_doStop)
            {
                TraceMode tempTraceMode;
                lock (TraceMode)
                {
                    tempTraceMode = RalveLin.TraceMode.Copy(TraceMode);
                }
                switch (tempTraceMode.TraceModes)
                {
                    // Idle: there is nothing to drive, so the loop waits longer between checks.
                    case TraceModes.None:
                        {
                            Thread.Sleep(100);
                        }
                        break;
                    // Online stop: stamps the time, detaches the online machine and returns to
                    // idle in one cycle.
                    case TraceModes.StopOnline:
                        {
                            LastTraceUploadTimeStampUtc = DateTime.UtcNow;
                            CleanUpOnlineTrace();
                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.None;
                            }
                        }
                        break;
                    // Two-stage stop. A running offline machine is set to ForceStop and then
                    // processed until it reaches Stop; without one, the data upload is stopped
                    // directly.
                    case TraceModes.StopOfflineAndOfflineData:
                        {
                            if (_traceOfflineStM != null)
                            {
                                _traceOfflineStM.TraceOfflineStMState = TraceOfflineStMState.ForceStop;

                                lock (TraceMode)
                                {
                                    TraceMode.TraceModes = TraceModes.StopOfflineAndOfflineData_WaitingForOfflineTrace;
                                }
                            }
                            else
                            {
                                lock (TraceMode)
                                {
                                    TraceMode.TraceModes = TraceModes.StopOfflineAndOfflineData_StopOfflineData;
                                }
                            }

                        }
                        break;
                    // Keeps processing so the machine can finish its forced stop. Only when it
                    // reports Stop is it disposed, and the data upload is stopped next.
                    case TraceModes.StopOfflineAndOfflineData_WaitingForOfflineTrace:
                        {
                            _traceOfflineStM.Process();
                            if (_traceOfflineStM.TraceOfflineStMState == TraceOfflineStMState.Stop)
                            {
                                CleanUpOfflineTrace();
                                lock (TraceMode)
                                {
                                    TraceMode.TraceModes = TraceModes.StopOfflineAndOfflineData_StopOfflineData;
                                }
                            }
                        }
                        break;
                    // Final stage: disposes the upload machine and goes idle. Unlike
                    // StopOfflineData it raises no event.
                    case TraceModes.StopOfflineAndOfflineData_StopOfflineData:
                        {
                            CleanUpUploadOfflineData();
                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.None;
                            }

                        }
                        break;
                    // End of a data upload: the trigger position is set from the offline settings,
                    // the samples are marked as offline data, and the upload machine is disposed.
                    // Listeners get OnDataUploadStop only after the mode is None.
                    case TraceModes.StopOfflineData:
                        {
                            SetTriggerPosition();
                            TraceMode.LastTraceMode = TraceModes.Offline;
                            CleanUpUploadOfflineData();
                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.None;
                            }
                            LastTraceUploadTimeStampUtc = DateTime.UtcNow;
                            OnDataUploadStop?.Invoke(this, _isTraceStartedFromIronPython);
                        }
                        break;
                    // Ends a configuration download without going on to an offline trace.
                    case TraceModes.StopDownloadConfig:
                        {
                            CleanUpDownloadConfig();
                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.None;
                            }
                        }
                        break;
                    // Configuration download done: the download machine is replaced by an offline
                    // machine, whose handlers are wired before ReadTraceConfigObjects runs, and
                    // the sample time base is reset.
                    case TraceModes.FromDownloadConfigToOfflineTrace:
                        {
                            CleanUpDownloadConfig();
                            _traceOfflineStM = new TraceOfflineStM(this);
                            _traceOfflineStM.OnWaitingForTrigger += TraceOfflineStM_OnWaitingForTrigger;
                            _traceOfflineStM.OnTrigger += TraceOfflineStM_OnTrigger;
                            _traceOfflineStM.OnError += TraceOfflineStM_OnError;
                            _traceOfflineStM.OnStop += TraceOfflineStM_OnStop;
                            _traceOfflineStM.ReadTraceConfigObjects();

                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.Offline;
                            }
                            _traceInterval.Reset();
                        }
                        break;
                    // Offline trace done: switches to a new data-upload machine. Errors from
                    // ReadTraceConfigObjects are ignored so the upload still starts, and events
                    // are wired by InitDataUploadStM.
                    case TraceModes.FromOfflineToOfflineData:
                        {
                            CleanUpOfflineTrace();

                            TraceDataUploadStM = new TraceDataUploadStM(this);
                            try
                            {
                                TraceDataUploadStM.ReadTraceConfigObjects();
                            }
                            catch
                            {
                                // Upload has to continue even though an error occured.
                            }

                            InitDataUploadStM();

                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.OfflineData;
                            }
                        }
                        break;
                    case TraceModes.StopUploadConfiguration:
                        {
                            CleanUpUploadConfiguration();
                            lock (TraceMode)
                            {
                                TraceMode.TraceModes = TraceModes.None;
                            }
                        }
                        break;
                    // While a trace is running, the trigger mark is set back to -1 on every cycle.
                    // SetTriggerPosition, called at the end of a data upload, sets the real mark.
                    case TraceModes.Online:
                        {
                            SetTriggerPositionToDefault();
                            _traceOnlineStM.Process();
                        }
                        break;
                    case TraceModes.ConfigurationDownload:
                        _traceConfigurationDownloadStM.Process();
                        break;
                    case TraceModes.Offline:
                        SetTriggerPositionToDefault();
                        _traceOfflineStM.Process();
                        break;
                    case TraceModes.OfflineData:
                        TraceDataUploadStM.Process();
                        break;
                    case TraceModes.UploadConfiguration:
                        TraceConfigurationUploadStM.Process();
                        break;
                }
                // The short sleep between cycles keeps the loop from spinning at full speed while
                // a machine is processing.
                Thread.Sleep(1);
            }
            IsRunning = false;
        }
        #endregion

        #region CleanUp

        /// <summary>
        /// Each CleanUp method detaches the handlers this class attached, disposes the machine and
        /// clears the field. A null field makes it a no-op, so repeated calls do nothing more.
        /// </summary>
        private void CleanUpDownloadConfig()
        {
            if (_traceConfigurationDownloadStM != null)
            {
                _traceConfigurationDownloadStM.OnDownloadingTraceConfiguration -= TraceConfigurationDownloadStM_OnStart;
                _traceConfigurationDownloadStM.OnError -= TraceConfigurationDownloadStM_OnError;
                _traceConfigurationDownloadStM.OnStop -= TraceConfigurationDownloadStM_OnStop;
                _traceConfigurationDownloadStM.Dispose();
                _traceConfigurationDownloadStM = null;
            }
        }
        public void CleanUpOfflineTrace()
        {
            if (_traceOfflineStM != null)
            {
                _traceOfflineStM.OnWaitingForTrigger -= TraceOfflineStM_OnWaitingForTrigger;
                _traceOfflineStM.OnTrigger -= TraceOfflineStM_OnTrigger;
                _traceOfflineStM.OnError -= TraceOfflineStM_OnError;
                _traceOfflineStM.OnStop -= TraceOfflineStM_OnStop;
                _traceOfflineStM.Dispose();
                _traceOfflineStM = null;
            }
        }

        private void CleanUpUploadOfflineData()
        {
            if (TraceDataUploadStM != null)
            {
                TraceDataUploadStM.OnError -= TraceDataUploadStM_OnError;
                TraceDataUploadStM.OnDataUploadStart -= TraceDataUploadStM_OnDataUploadStart;
                TraceDataUploadStM.OnNewSample -= TraceDataUploadStM_OnNewSample;
                TraceDataUploadStM.Dispose();
                TraceDataUploadStM = null;
            }
        }

        /// <summary>
        /// Runs FitAll only when the offline settings ask for automatic fitting.
        /// </summary>
        public void DoAutoFitSetting()
        {
            if (TraceOfflineCfg.AutoFit)
            {
                FitAll();
            }
        }

        /// <summary>
        /// The online machine is unsubscribed and the field cleared.
        /// </summary>
        public void CleanUpOnlineTrace()
        {
            if (_traceOnlineStM != null)
            {
                _traceOnlineStM.OnNewSample -= TraceOnlineStM_OnNewSample;
                _traceOnlineStM = null;
            }
        }

        #endregion

        #region Online trace methods

        /// <summary>
        /// Reads the mode under its lock; returns true only for Online, not for StopOnline.
        /// </summary>
        public bool IsOnlineTraceStarted()
        {
            lock (TraceMode)
            {
                return (TraceMode.TraceModes == TraceModes.Online);
            }
        }

        /// <summary>
        /// Starts an online trace. This is allowed only from None; otherwise the method throws. The
        /// whole setup runs inside the TraceMode lock, so the worker cannot act on a half-built
        /// state.
        /// </summary>
        public void StartOnline()
        {
            lock (TraceMode)
            {
                if (TraceMode.TraceModes == TraceModes.None)
                {
                    // Any stack frame whose method lives in Microsoft.Dynamic.dll, part of the
                    // Dynamic Language Runtime that IronPython runs on, marks the start as coming
                    // from a Python script.
                    var stackTrace = new StackTrace();
                    StackFrame[] stackFrames = stackTrace.GetFrames();
                    _isTraceStartedFromIronPython = (stackFrames != null) && (stackFrames.Any(f => f.GetMethod().Module.Name == "Microsoft.Dynamic.dll"));

                    new HASPHelper().TestFeature(HASPHelper.Features.High);

                    // Old samples are cleared before the new machine is created, so the run starts
                    // with an empty table and LastTraceMode None.
                    DeleteSamples();
                    _traceOnlineStM = new TraceOnlineStM(this);
                    _mathExpressionCalc = new MathExpressionCalc();
                    _mathExpressionCalc.Initialize(Channels, Samples);

                    _traceOnlineStM.OnNewSample += TraceOnlineStM_OnNewSample;
                    TraceMode.TraceModes = TraceModes.Online;
                    _traceInterval.Reset();
                }
                else
                {
                    throw new Exception("Trace cannot be started!");
                }
            }
        }
        #endregion

        #region Offline Trace methods

        /// <summary>
        /// Any mode other than None and Online counts as an offline trace in progress, including
        /// configuration download, data upload and the stop steps.
        /// </summary>
        public bool IsOfflineTraceStarted()
        {
            lock (TraceMode)
            {
                return (TraceMode.TraceModes != TraceModes.Online) && TraceMode.TraceModes != TraceModes.None;
            }
        }

        /// <summary>
        /// First runs checks that can throw before any state changes: the feature test, the
        /// device's CheckTrace for the configured module and version, and that no other trace on
        /// this device uses the module offline. Then, only from None, it prepares a configuration
        /// download, from which the worker moves on to the offline trace.
        /// </summary>
        public void StartOffline()
        {
            new HASPHelper().TestFeature(HASPHelper.Features.High);

            var dev = GetDevice();
            dev.CheckTrace(TraceOfflineCfg.TraceModul, TraceOfflineCfg.TraceVersion);
            CheckOfflineTraceModuleIsStarted(TraceOfflineCfg.TraceModul);

            lock (TraceMode)
            {
                if (TraceMode.TraceModes == TraceModes.None)
                {
                    var stackTrace = new StackTrace();
                    StackFrame[] stackFrames = stackTrace.GetFrames();
                    // Same IronPython caller detection as in StartOnline.
                    _isTraceStartedFromIronPython = (stackFrames != null) && (stackFrames.Any(f => f.GetMethod().Module.Name == "Microsoft.Dynamic.dll"));

                    DeleteSamples();
                    // The download machine is created with true here; StartDownloadConfiguration
                    // passes false.
                    _traceConfigurationDownloadStM = new TraceConfigurationDownloadStM(true, this);
                    _traceConfigurationDownloadStM.ReadTraceConfigObjects();

                    _traceConfigurationDownloadStM.OnDownloadingTraceConfiguration += TraceConfigurationDownloadStM_OnStart;
                    _traceConfigurationDownloadStM.OnError += TraceConfigurationDownloadStM_OnError;
                    _traceConfigurationDownloadStM.OnStop += TraceConfigurationDownloadStM_OnStop;
                    TraceMode.TraceModes = TraceModes.ConfigurationDownload;
                    _traceInterval.Reset();
                }
                else
                {
                    throw new Exception("Trace cannot be started!");
                }
            }
        }

        /// <summary>
        /// Walks all controls linked to this trace's device. Any DTrace whose mode is neither None
        /// nor Online and that uses the same module number makes the start fail.
        /// </summary>
        private void CheckOfflineTraceModuleIsStarted(int traceModul)
        {
            List<DControlsAndDevicesData> controlLinks = FSystem.ControlsAndDevices.SelectControls(GetDevice().ID);
            for (int i = 0; i < controlLinks.Count; i++)
            {
                string traceId = controlLinks[i].ControlID;
                var trace = FSystem.Controls[traceId] as DTrace;
                if (trace != null)
                {
                    if (trace.TraceMode.TraceModes != TraceModes.None
                        && trace.TraceMode.TraceModes != TraceModes.Online
                        && trace.TraceOfflineCfg.TraceModul == traceModul)
                        throw new Exception("A trace is already started with this trace module!");
                }
            }
        }

        /// <summary>
        /// Wires the data-upload machine's events. It is called after TraceDataUploadStM is
        /// assigned, both when starting from None and in the worker's offline-to-data step.
        /// </summary>
        private void InitDataUploadStM()
        {
            if (TraceDataUploadStM != null)
            {
                TraceDataUploadStM.OnError += TraceDataUploadStM_OnError;
                TraceDataUploadStM.OnDataUploadStart += TraceDataUploadStM_OnDataUploadStart;
                TraceDataUploadStM.OnNewSample += TraceDataUploadStM_OnNewSample;
            }
        }

        /// <summary>
        /// Reads the configuration objects before taking the lock. Returns false when they cannot
        /// be read or when another mode is active, and true after switching to OfflineData.
        /// </summary>
        public bool StartOfflineData()
        {
            var traceDataUploadStM = new TraceDataUploadStM(this);

            if (!traceDataUploadStM.ReadTraceConfigObjects())
            {
                return false;
            }

            lock (TraceMode)
            {
                if (TraceMode.TraceModes == TraceModes.None)
                {
                    TraceDataUploadStM = traceDataUploadStM;
                    InitDataUploadStM();
                    TraceMode.TraceModes = TraceModes.OfflineData;
                    _traceInterval.Reset();
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Upload Configuration methods
        /// <summary>
        /// Like StartOfflineData, but for uploading the configuration. The feature test and
        /// CheckTrace run first, the machine is initialised and its objects read, and the switch to
        /// UploadConfiguration happens only from None.
        /// </summary>
        public bool StartUploadConfiguration()
        {
            new HASPHelper().TestFeature(HASPHelper.Features.High);

            GetDevice().CheckTrace(TraceOfflineCfg.TraceModul, TraceOfflineCfg.TraceVersion);

            var traceConfigurationUploadStM = new TraceConfigurationUploadStM(this);
            traceConfigurationUploadStM.Init();
            if (!traceConfigurationUploadStM.ReadTraceConfigObjects())
            {
                return false;
            }

            lock (TraceMode)
            {
                if (TraceMode.TraceModes == TraceModes.None)
                {
                    TraceConfigurationUploadStM = traceConfigurationUploadStM;
                    TraceConfigurationUploadStM.OnStop += TraceConfigurationUploadStM_OnStop;
                    TraceConfigurationUploadStM.OnError += TraceConfigurationUploadStM_OnError;
                    TraceMode.TraceModes = TraceModes.UploadConfiguration;
                    return true;
                }
            }
            return false;
        }

        private void CleanUpUploadConfiguration()
        {
            if (TraceConfigurationUploadStM != null)
            {
                TraceConfigurationUploadStM.OnStop -= TraceConfigurationUploadStM_OnStop;
                TraceConfigurationUploadStM.OnError -= TraceConfigurationUploadStM_OnError;
                TraceConfigurationUploadStM.Dispose();
                TraceConfigurationUploadStM = null;
            }
        }
        #endregion

        #region Add, Remove and Update channel methods

        /// <summary>
        /// Returns the lowest CHn not yet taken. With CH0 and CH2 present the result is CH1; with
        /// CH0 to CH4 it is CH5, the next position when channels are numbered by position.
        /// </summary>
        private string GetNewChannelID()
        {
            int i = 0;
            while (true)
            {
                string channelID = STRCHID + i.ToString();
                int pos = -1;
                for (int j = 0; j < _tblChannels.ChannelCount; j++)
                {
                    if (string.Compare(_tblChannels[j].ChID, channelID, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        pos = j;
                        break;
                    }
                }
                if (pos < 0)
                    return channelID;
                i++;
            }
        }

        /// <summary>
        /// Template for a new channel: this control's ID, a new upper-case GUID as ItemID, the next
        /// free channel ID, selected, ODEntry and Scaled. Colors are compared as Win32 color
        /// numbers, the form stored in Color. If all 26 palette colors are taken, the first one,
        /// Blue, is reused.
        /// </summary>
        public TraceChannelItem GetNewChannelRow()
        {
            lock (_tblChannels)
            {
                TraceChannelItem newRow = new TraceChannelItem();
                newRow.ControlID = FID;
                newRow.ItemID = Guid.NewGuid().ToString().ToUpper();
                newRow.ChID = GetNewChannelID();
                newRow.Sel = 1.ToString();
                newRow.ChannelType = ChannelType.ODEntry.ToString();
                newRow.Representation = Representation.Scaled.ToString();

                string newColor = OwnChannelColors[0];
                //Select color, which not use yet
                for (int j = 0; j < OwnChannelColors.Length; j++)
                {
                    var isUse = false;
                    var colorName = OwnChannelColors[j].ToUpper();
                    for (int i = 0; i < _tblChannels.ChannelCount; i++)
                    {
                        if (Convert.ToInt32(_tblChannels[i].Color) == System.Drawing.ColorTranslator.ToWin32(Color.FromName(colorName)))
                        {

                            isUse = true;
                            break;
                        }
                    }

                    if (!isUse)
                    {
                        newColor = OwnChannelColors[j];
                        break;
                    }
                }

                newRow.Color = System.Drawing.ColorTranslator.ToWin32(Color.FromName(newColor)).ToString();
                return newRow;
            }
        }

        /// <summary>
        /// Rejects the addition when 50 channels already exist. Otherwise it merges the new items,
        /// adds one value slot to the sample table, and returns the ChID of the first new item.
        /// </summary>
        public string AddNewChannelRow(TraceChannels tblNew)
        {
            string channelID;
            lock (_tblChannels)
            {
                if (_tblChannels.ChannelCount >= TRACE_CHANNELS_MAX_VALUE)
                {
                    throw new Exception("More trace channel cannot be added!");
                }
                _tblChannels.Merge(tblNew);
                channelID = tblNew[0].ChID;
            }

            lock (_tblSamples)
            {
                _tblSamples.ChannelAdd();
            }
            return channelID;
        }

        /// <summary>
        /// Finds the stored item by ChID and calls aChannel.Update with it. An unknown ID throws
        /// from the lookup.
        /// </summary>
        public void UpdateChannelRow(TraceChannelItem aChannel)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(aChannel.ChID);
                aChannel.Update(_tblChannels[pos]);
            }
        }

        /// <summary>
        /// Removes the channel at aPos and renumbers the rest as CH0, CH1 and so on by position,
        /// which keeps the ChID rule. The sample slot removed is the number parsed from the old
        /// ChID: deleting position 1 of CH0 to CH2 removes slot 1 and renames the old CH2 to CH1.
        /// </summary>
        public void DeleteChannelRow(int aPos)
        {
            int number;
            lock (_tblChannels)
            {
                number = Convert.ToInt32(_tblChannels[aPos].ChID.Remove(0, STRCHID.Length));
                _tblChannels.ChannelRemove(aPos);
                for (int i = 0; i < _tblChannels.ChannelCount; i++)
                {
                    _tblChannels[i].ChID = STRCHID + i.ToString();
                }
            }
            lock (_tblSamples)
            {
                _tblSamples.ChannelRemove(number);
            }
        }

        public static string GetTimeSpanColumnName(string aChId)
        {
            return aChId + "TimeSpan";
        }

        /// <summary>
        /// Deletes channels from the front until none remain, then clears the samples. Both locks
        /// are taken samples first, as in the other methods that hold both.
        /// </summary>
        public void DeleteChannels()
        {
            lock (_tblSamples)
            lock (_tblChannels)
            {
                while (_tblChannels.ChannelCount > 0)
                {
                    DeleteChannelRow(0);
                }
                DeleteSamples();
            }
        }
        #endregion

        #region Delete Sample methods

        /// <summary>
        /// LastTraceMode is reset because no samples remain from either kind of run.
        /// </summary>
        public void DeleteSamples()
        {
            lock (_tblSamples)
            {
                _tblSamples.SamplesClear();
            }
            TraceMode.LastTraceMode = TraceModes.None;
        }

        /// <summary>
        /// Empties the sample table and rebuilds its channel slots. RemoveAt(0) is called once per
        /// existing slot, then ChannelAdd once per channel item, so the slot count ends equal to
        /// the channel count.
        /// </summary>
        public void ReCreateSamplesTableFromChannels()
        {
            lock (_tblSamples)
            {
                _tblSamples.SamplesClear();
                int channelsCount = _tblSamples.ChannelsCount;
                for (int l = 0; l < channelsCount; l++)
                {
                    _tblSamples.RemoveAt(0);
                }
                lock (_tblChannels)
                {
                    for (int j = 0; j < _tblChannels.ChannelCount; j++)
                    {
                        _tblSamples.ChannelAdd();
                    }
                }
            }
        }
        #endregion

        #region Different tools

        /// <summary>
        /// Widens the given min and max by the data type's full range times the scaling factor, and
        /// sets gain to one eighth of the resulting span, i.e. one division out of eight. For INT16
        /// with factor 0.1 and a start of 0..0: min -3276.8, max 3276.7, gain 6553.5 / 8 =
        /// 819.1875. Calling again with another type keeps the widest range, which is how Full
        /// merges a unit group.
        /// </summary>
        public static void DetectScaledMinMaxGainFromDataType(ODDataType aDataType, double aScalingValue, ref double aDetectedMin,
                                                               ref double aDetectedMax, ref double aDetectedGain)
        {
            double min, max;
            switch (aDataType)
            {
                case ODDataType.INT8:
                    min = long.Parse(sbyte.MinValue.ToString()) * aScalingValue;
                    max = long.Parse(sbyte.MaxValue.ToString()) * aScalingValue;
                    break;
                case ODDataType.INT16:
                    min = long.Parse(short.MinValue.ToString()) * aScalingValue;
                    max = long.Parse(short.MaxValue.ToString()) * aScalingValue;
                    break;
                case ODDataType.INT32:
                    min = long.Parse(int.MinValue.ToString()) * aScalingValue;
                    max = long.Parse(int.MaxValue.ToString()) * aScalingValue;
                    break;
                case ODDataType.UNSIGNED8:
                    min = ulong.Parse(byte.MinValue.ToString()) * aScalingValue;
                    max = ulong.Parse(byte.MaxValue.ToString()) * aScalingValue;
                    break;
                case ODDataType.UNSIGNED16:
                    min = ulong.Parse(ushort.MinValue.ToString()) * aScalingValue;
                    max = ulong.Parse(ushort.MaxValue.ToString()) * aScalingValue;
                    break;
                case ODDataType.UNSIGNED32:
                    min = ulong.Parse(uint.MinValue.ToString()) * aScalingValue;
                    max = ulong.Parse(uint.MaxValue.ToString()) * aScalingValue;
                    break;
                case ODDataType.REAL32:
                    min = float.MinValue * aScalingValue;
                    max = float.MaxValue * aScalingValue;
                    break;
                default:
                    throw new NotSupportedException("Not supported type!");
            }
            // Combining with the incoming values lets the same ref variables collect several
            // channels. Starting from 0..0 also keeps 0 inside the range.
            aDetectedMin = Math.Min(aDetectedMin, min);
            aDetectedMax = Math.Max(aDetectedMax, max);
            aDetectedGain = (aDetectedMax - aDetectedMin) / 8.0;
        }

        public void ChannelOn(string aChId)
        {
            OnOffMethod(aChId, "1");
        }

        public void ChannelOff(string aChId)
        {
            OnOffMethod(aChId, "0");
        }

        /// <summary>
        /// Sel is stored as the text "1" or "0". Math evaluation tests for "1", and the 16-bit
        /// counts skip "0".
        /// </summary>
        private void OnOffMethod(string aChId, string aValue)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(aChId);
                _tblChannels[pos].Sel = aValue;
            }
        }

        /// <summary>
        /// Refreshes the name from the device. ODEntry channels use the "name" column of their
        /// Index/SubIndex entry, and SMA channels the NamePropertyStr column of their Address
        /// entry. A missing entry throws; math channels keep their name.
        /// </summary>
        public void UpdateChannelName(string aChId)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(aChId);
                if (_tblChannels[pos].ChannelType == ChannelType.ODEntry.ToString())
                {
                    DataTable tbl = GetDevice().ObjectDictionary.Find(_tblChannels[pos].Index, _tblChannels[pos].SubIndex);
                    if (tbl == null)
                    {
                        throw new InvalidOperationException("Unexpected operation!");
                    }
                    string name = CTool.ToString(tbl.Rows[0]["name"]);
                    _tblChannels[pos].Name = name;
                }
                else if (_tblChannels[pos].ChannelType == ChannelType.SMA.ToString())
                {
                    var dev = GetDevice();
                    DataTable tbl = dev.SpecialMemoryAccessObjects.Find(_tblChannels[pos].Address);
                    if (tbl == null)
                    {
                        throw new InvalidOperationException("Unexpected operation!");
                    }

                    string name = CTool.ToString(tbl.Rows[0][NamePropertyStr]);
                    _tblChannels[pos].Name = name;
                }
            }
        }

        public void FullAll()
        {
            lock (_tblChannels)
            {
                for (int i = 0; i < _tblChannels.ChannelCount; i++)
                {
                    Full(_tblChannels[i].ChID);
                }
            }
        }

        public void Full(string aChId)
        {
            lock (_tblChannels)
            {
                lock (_tblTcGroups)
                {
                    double min = 0;
                    double max = 0;
                    double gain = 1;
                    DataRow[] resultingGroupRows = { };
                    int pos = FindChannelItemPositionByChannelID(aChId);
                    ODDataType eDataType = (ODDataType)Enum.Parse(typeof(ODDataType), _tblChannels[pos].DataType);
                    double scalingValue = GetEffectiveScalingValue(aChId);
                    DetectScaledMinMaxGainFromDataType(eDataType, scalingValue, ref min, ref max, ref gain);

                    if (!string.IsNullOrEmpty(_tblChannels[pos].UnitGroup))
                    {
                        // Quotes in the group name are doubled to keep the DataTable filter
                        // expression valid.
                        string filter = DDevice.NewCCUnitPropertyStr + " = '" + _tblChannels[pos].UnitGroup.Replace("'", "''") + "'";
                        resultingGroupRows = _tblTcGroups.Select(filter);
                        for (int i = 0; i < resultingGroupRows.Length; i++)
                        {
                            string itemId = CTool.ToString(resultingGroupRows[i][DTable.ColItemID]);
                            // Group rows whose ItemID is no longer in the channel list throw in
                            // the lookup and are skipped.
                            try
                            {
                                int newPos = FindChannelItemPositionByItemID(itemId);
                                if (newPos != pos)
                                {
                                    ODDataType eCurrentDataType = (ODDataType)Enum.Parse(typeof(ODDataType), _tblChannels[newPos].DataType);
                                    double currentScalingValue = GetEffectiveScalingValue(_tblChannels[newPos].ChID);
                                    DetectScaledMinMaxGainFromDataType(eCurrentDataType, currentScalingValue, ref min, ref max, ref gain);
                                }
                            }
                            catch
                            {
                                //Normal
                            }
                        }
                    }

                    // GainFitOrFullValue and ZeroLinePercentFitOrFullValue below are set to the
                    // same values as Gain and ZeroLinePercent.
                    var offset = -min;
                    double zeroLinePercent = CalculateZeroLinePercentFromOffsetAndGainMethod(offset, gain);

                    _tblChannels[pos].Gain = CTool.ToString(gain);
                    _tblChannels[pos].Offset = CTool.ToString(offset);
                    _tblChannels[pos].ZeroLinePercent = CTool.ToString(zeroLinePercent);
                    _tblChannels[pos].GainFitOrFullValue = CTool.ToString(gain);
                    _tblChannels[pos].ZeroLinePercentFitOrFullValue = CTool.ToString(zeroLinePercent);
                    for (int i = 0; i < resultingGroupRows.Length; i++)
                    {
                        string itemId = CTool.ToString(resultingGroupRows[i][DTable.ColItemID]);
                        try
                        {
                            int newPos = FindChannelItemPositionByItemID(itemId);
                            if (newPos != pos)
                            {
                                _tblChannels[newPos].Gain = CTool.ToString(gain);
                                _tblChannels[newPos].Offset = CTool.ToString(offset);
                                _tblChannels[newPos].ZeroLinePercent = CTool.ToString(zeroLinePercent);
                                _tblChannels[newPos].GainFitOrFullValue = CTool.ToString(gain);
                                _tblChannels[newPos].ZeroLinePercentFitOrFullValue = CTool.ToString(zeroLinePercent);
                            }
                        }
                        catch
                        {
                            //Normal
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Widens the given min and max with this channel's displayed values taken from
        /// SamplesRepCalc, so scaled and math results count. Hex text loses its "0x" and is
        /// converted to decimal first, and values that fail to parse are skipped. With aInitialized
        /// false the first valid value sets both bounds, so a first value of 5 gives 5..5 instead
        /// of 0..5.
        /// </summary>
        public void DetectMinMaxFromSamples(string aChId, ref double aDetectedMin, ref double aDetectedMax, ref bool aInitialized)
        {
            int pos = FindChannelItemPositionByChannelID(aChId);
            ODDataType eDataType = (ODDataType)Enum.Parse(typeof(ODDataType), _tblChannels[pos].DataType);
            string strRepresentation = _tblChannels[pos].Representation;
            Representation eRepresentation = (Representation)Enum.Parse(typeof(Representation), strRepresentation);

            TraceSamples tblSamples = SamplesRepCalc;
            for (int i = 0; i < tblSamples.SamplesCount; i++)
            {
                try
                {
                    string value = tblSamples[i].GetValueOfCh(aChId);
                    if (eRepresentation == Representation.Hex)
                        value = CTool.HexToDec(value.Remove(0, "0x".Length), eDataType.ToString());
                    double tempValue = CTool.ToDouble(value);
                    if (tempValue < aDetectedMin || !aInitialized) aDetectedMin = tempValue;
                    if (tempValue > aDetectedMax || !aInitialized) aDetectedMax = tempValue;
                    aInitialized = true;
                }
                catch
                {
                    //Nothing
                }
            }
        }

        public void Fit(string aChId)
        {
            lock (_tblSamples)
            lock (_tblChannels)
            {
                lock (_tblTcGroups)
                {
                    double detectedMin = 0;
                    double detectedMax = 0;
                    bool detectedInitialized = false;
                    DataRow[] resultingGroupRows = { };
                    DetectMinMaxFromSamples(aChId, ref detectedMin, ref detectedMax, ref detectedInitialized);

                    int pos = FindChannelItemPositionByChannelID(aChId);
                    if (!string.IsNullOrEmpty(_tblChannels[pos].UnitGroup))
                    {
                        string filter = DDevice.NewCCUnitPropertyStr + " = '" + _tblChannels[pos].UnitGroup.Replace("'", "''") + "'";
                        resultingGroupRows = _tblTcGroups.Select(filter);
                        for (int i = 0; i < resultingGroupRows.Length; i++)
                        {
                            string itemId = CTool.ToString(resultingGroupRows[i][DTable.ColItemID]);
                            try
                            {
                                int newPos = FindChannelItemPositionByItemID(itemId);
                                if (newPos != pos)
                                {
                                    DetectMinMaxFromSamples(_tblChannels[newPos].ChID, ref detectedMin, ref detectedMax, ref detectedInitialized);
                                }
                            }
                            catch
                            {
                                //Normal
                            }
                        }
                    }

                    var detectedGain = (detectedMax - detectedMin) / 8.0;
                    // A flat or empty channel would give gain 0 and a division by zero in the
                    // zero-line formula, so 1 is used instead.
                    if (detectedGain == 0) detectedGain = 1;
                    var detectedOffset = -detectedMin;
                    var calculatedZeroLinePercentFromOffsetAndGain = CalculateZeroLinePercentFromOffsetAndGainMethod(detectedOffset, detectedGain);

                    _tblChannels[pos].Gain = CTool.ToString(detectedGain);
                    _tblChannels[pos].Offset = CTool.ToString(detectedOffset);
                    _tblChannels[pos].ZeroLinePercent = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);

                    _tblChannels[pos].GainFitOrFullValue = CTool.ToString(detectedGain);
                    _tblChannels[pos].ZeroLinePercentFitOrFullValue = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);

                    for (int i = 0; i < resultingGroupRows.Length; i++)
                    {
                        string itemId = CTool.ToString(resultingGroupRows[i][DTable.ColItemID]);
                        try
                        {
                            int newPos = FindChannelItemPositionByItemID(itemId);
                            if (newPos != pos)
                            {
                                _tblChannels[newPos].Gain = CTool.ToString(detectedGain);
                                _tblChannels[newPos].Offset = CTool.ToString(detectedOffset);
                                _tblChannels[newPos].ZeroLinePercent = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);

                                _tblChannels[newPos].GainFitOrFullValue = CTool.ToString(detectedGain);
                                _tblChannels[newPos].ZeroLinePercentFitOrFullValue = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);
                            }
                        }
                        catch
                        {
                            //Normal
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Fits every channel, grouping by the Unit column of the channel rows rather than by
        /// _tblTcGroups. Each distinct unit is handled once, at its first channel, and every
        /// channel with that unit then shares the gain, offset and zero line computed from their
        /// combined samples.
        /// </summary>
        public void FitAll()
        {
            lock (_tblSamples)
            lock (_tblChannels)
            {
                HashSet<string> unitsProcessed = new HashSet<string>();
                for (int i = 0; i < _tblChannels.ChannelCount; i++)
                {
                    string groupUnit = _tblChannels[i].Unit;
                    if (unitsProcessed.Add(groupUnit))
                    {
                        double detectedMin = 0;
                        double detectedMax = 0;
                        bool detectedInitialized = false;
                        DetectMinMaxFromSamples(_tblChannels[i].ChID, ref detectedMin, ref detectedMax, ref detectedInitialized);
                        // Quotes in the unit are doubled to keep the filter valid; a null unit
                        // yields a filter on the empty string.
                        string filter = DDevice.NewCCUnitPropertyStr + " = '" + groupUnit?.Replace("'", "''") + "'";
                        DataRow[] resultingGroupRows = _tblChannels.Select(filter);

                        for (int j = 0; j < resultingGroupRows.Length; j++)
                        {
                            try
                            {
                                if (CTool.ToString(resultingGroupRows[j]["ChID"]) != _tblChannels[i].ChID)
                                    DetectMinMaxFromSamples(CTool.ToString(resultingGroupRows[j]["ChID"]), ref detectedMin, ref detectedMax,
                                                             ref detectedInitialized);
                            }
                            catch
                            {
                                //Normal
                            }
                        }

                        var detectedGain = (detectedMax - detectedMin) / 8.0;
                        if (detectedGain == 0) detectedGain = 1;
                        var detectedOffset = -detectedMin;
                        var calculatedZeroLinePercentFromOffsetAndGain = CalculateZeroLinePercentFromOffsetAndGainMethod(detectedOffset, detectedGain);

                        _tblChannels[i].Gain = CTool.ToString(detectedGain);
                        _tblChannels[i].Offset = CTool.ToString(detectedOffset);
                        _tblChannels[i].ZeroLinePercent = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);

                        _tblChannels[i].GainFitOrFullValue = CTool.ToString(detectedGain);
                        _tblChannels[i].ZeroLinePercentFitOrFullValue = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);


                        for (int j = 0; j < resultingGroupRows.Length; j++)
                        {
                            try
                            {
                                int newPos = FindChannelItemPositionByChannelID(CTool.ToString(resultingGroupRows[j]["ChID"]));

                                if (newPos != i)
                                {
                                    _tblChannels[newPos].Gain = CTool.ToString(detectedGain);
                                    _tblChannels[newPos].Offset = CTool.ToString(detectedOffset);
                                    _tblChannels[newPos].ZeroLinePercent = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);

                                    _tblChannels[newPos].GainFitOrFullValue = CTool.ToString(detectedGain);
                                    _tblChannels[newPos].ZeroLinePercentFitOrFullValue = CTool.ToString(calculatedZeroLinePercentFromOffsetAndGain);

                                }
                            }
                            catch
                            {
                                //Normal
                            }
                        }

                    }
                }
            }
        }

        public void CalculateOffsetFromZeroLinePercent(string aChId)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(aChId);
                CalculateOffsetFromZeroLinePercentAndGainMethod(pos);
            }
        }

        /// <summary>
        /// Chooses the time per division so that all samples span ten divisions, taking the second
        /// sample's time as the sample period. For example, 101 samples at 2 ms give 100 * 2 / 10 =
        /// 20 ms. With fewer than two samples the default of 100 is used.
        /// </summary>
        public void FitTime()
        {
            double fitTime;
            if (_tblSamples.SamplesCount > 1)
            {
                double timePerSample = CTool.GetTimeMsFromTimeFormatForTrace(_tblSamples[1].Time);
                fitTime = (_tblSamples.SamplesCount - 1) * timePerSample / 10.0;
            }
            else
            {
                fitTime = 100;
            }
            dtsTrace.Tables[TracePropertyTableName].Rows[0][TimePerDivStr] = fitTime;
            dtsTrace.Tables[TracePropertyTableName].AcceptChanges();
            OnPropertyChanged(TimePerDivStr);
        }

        /// <summary>
        /// Inverse of CalculateZeroLinePercentFromOffsetAndGainMethod, where 12.5 percent is one of
        /// eight divisions. A zero line at 50 percent with gain 10 gives offset 50 / 12.5 * 10 =
        /// 40.
        /// </summary>
        private void CalculateOffsetFromZeroLinePercentAndGainMethod(int pos)
        {
            double calculatedZeroLinePercent = CTool.ToDouble(_tblChannels[pos].ZeroLinePercent);
            double gainValue = CTool.ToDouble(_tblChannels[pos].Gain);
            var calculatedOffset = (calculatedZeroLinePercent / 12.5) * gainValue;
            _tblChannels[pos].Offset = CTool.ToString(calculatedOffset);
        }

        /// <summary>
        /// Expresses the offset in divisions as a percent of eight divisions: offset 40 with gain
        /// 10 is 4 divisions, i.e. 50 percent. Gain 0 would divide by zero; Fit and FitAll replace
        /// it with 1 before calling.
        /// </summary>
        private double CalculateZeroLinePercentFromOffsetAndGainMethod(double offset, double gain)
        {
            return (offset * 12.5) / gain;
        }

        #endregion

        #region Sample data per channel
        public void CalculateMinMaxValuesOfDiagram(string aChId)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(aChId);
                CalculateMinMaxValuesOfDiagramMethod(pos);
            }
        }

        private void CalculateMinMaxValuesOfDiagramMethod(int pos)
        {
        }

        /// <summary>
        /// Returns the newest sample's value for the channel. With no samples the index is -1, and
        /// the caught exception gives false and an empty string.
        /// </summary>
        public bool LastValue(string aChId, ref string aValue)
        {
            try
            {
                lock (_tblSamples)
                {
                    aValue = _tblSamples[_tblSamples.SamplesCount - 1].GetValueOfCh(aChId);
                }
                return true;
            }
            catch
            {
                aValue = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Adds a fully described channel. It starts from GetNewChannelRow, overwrites the fields
        /// from the arguments with Min, Max and Offset set to 0, then computes Offset from the
        /// given gain and zero-line percent once the channel is stored. Gain "10" and zero line
        /// "25" end with offset 20.
        /// </summary>
        public string AddNewChannelRowEx(string aChannelType,
                                         string aIndex, string aSubIndex, string aAddress, string aExpression, string aName, string aDataType,
                                         string aUnit, string aRepresentation, string aGain, string aZeroLinePercent, string aColor)
        {
            TraceChannelItem newRow = GetNewChannelRow();
            newRow.ChannelType = aChannelType;

            newRow.Index = aIndex;
            newRow.SubIndex = aSubIndex;
            newRow.Address = aAddress;
            newRow.Name = aName;
            newRow.DataType = aDataType;
            newRow.Unit = aUnit;
            newRow.Representation = aRepresentation;
            newRow.Min = 0.ToString(CultureInfo.InvariantCulture);
            newRow.Max = 0.ToString(CultureInfo.InvariantCulture);
            newRow.Gain = aGain;
            newRow.Offset = 0.ToString(CultureInfo.InvariantCulture);
            newRow.ZeroLinePercent = aZeroLinePercent;
            newRow.Expression = aExpression;
            int findedPos = -1;
            // aColor is used only when it names a palette entry, compared case-insensitively. Any
            // other name keeps the color picked by GetNewChannelRow.
            for (int i = 0; i < OwnChannelColors.Length; i++)
            {
                if (string.Equals(OwnChannelColors[i], Color.FromName(aColor).Name, StringComparison.OrdinalIgnoreCase))
                {
                    findedPos = i;
                    break;
                }
            }
            if (findedPos != -1)
            {
                newRow.Color = CTool.ToString(System.Drawing.ColorTranslator.ToWin32(Color.FromName(OwnChannelColors[findedPos])));
            }


            TraceChannels tblChannels = new TraceChannels();
            tblChannels.ChannelAdd(newRow);
            string channelID = AddNewChannelRow(tblChannels);
            CalculateOffsetFromZeroLinePercent(channelID);
            CalculateMinMaxValuesOfDiagram(channelID);
            return channelID;
        }

        #endregion

        #region 16bit channel count and size

        /// <summary>
        /// Counts how many 16-bit words one sample of the selected, non-math channels occupies: 8
        /// and 16 bit types take one, 32 bit types two. INT8, REAL32 and UNSIGNED16 give 1 + 2 + 1
        /// = 4, and other types add nothing.
        /// </summary>
        public uint Get16bitChannelNumber()
        {
            lock (_tblChannels)
            {
                uint ch16BitCount = 0;
                for (int i = 0; i < _tblChannels.ChannelCount; i++)
                {
                    if ((_tblChannels[i].Sel == 0.ToString())
                        || (_tblChannels[i].ChannelType == ChannelType.MathExpression.ToString()))
                        continue;
                    switch ((ODDataType)Enum.Parse(typeof(ODDataType), _tblChannels[i].DataType))
                    {
                        case ODDataType.INT8:
                        case ODDataType.INT16:
                        case ODDataType.UNSIGNED8:
                        case ODDataType.UNSIGNED16:
                            ch16BitCount++;
                            break;
                        case ODDataType.INT32:
                        case ODDataType.UNSIGNED32:
                        case ODDataType.REAL32:
                            ch16BitCount += 2;
                            break;
                    }
                }
                return ch16BitCount;
            }
        }

        /// <summary>
        /// Counts elements of elementSize bits per sample for the selected, non-math channels, at
        /// least one per channel. With elementSize 16, INT8 gives 1, INT16 1 and INT32 2; with
        /// elementSize 8, INT32 gives 4. Types outside the list throw, and an elementSize of 0
        /// divides by zero.
        /// </summary>
        public uint GetChannelsAtomicElementSize(int elementSize)
        {
            lock (_tblChannels)
            {
                uint elementCount = 0;
                for (int i = 0; i < _tblChannels.ChannelCount; i++)
                {
                    if ((_tblChannels[i].Sel == 0.ToString())
                        || (CTool.ToChannelType(_tblChannels[i].ChannelType) == ChannelType.MathExpression))
                        continue;
                    switch (CTool.ToODDataType(_tblChannels[i].DataType))
                    {
                        case ODDataType.INT8:
                        case ODDataType.UNSIGNED8:
                            elementCount += (uint)Math.Max(1, 8 / elementSize);
                            break;
                        case ODDataType.INT16:
                        case ODDataType.UNSIGNED16:
                            elementCount += (uint)Math.Max(1, 16 / elementSize);
                            break;
                        case ODDataType.INT32:
                        case ODDataType.UNSIGNED32:
                        case ODDataType.REAL32:
                            elementCount += (uint)Math.Max(1, 32 / elementSize);
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
                return elementCount;
            }
        }
        #endregion

        #region Control methods

        /// <summary>
        /// Serializes the property table with its schema. For a snapshot, a fresh default table is
        /// used and only time per division, scroll position and trigger position are copied from
        /// the live one; otherwise the live table itself is written.
        /// </summary>
        public override string GetControlXml(bool forSnapShot)
        {
            TraceDataSet tempTblTraceProperties;
            if (forSnapShot)
            {
                CreateTables(out tempTblTraceProperties);
                FixDifferenceOfVersions(tempTblTraceProperties);
            }
            else
            {
                tempTblTraceProperties = dtsTrace;
            }

            tempTblTraceProperties.Tables[TracePropertyTableName].Rows[0][TimePerDivStr] = dtsTrace.Tables[TracePropertyTableName].Rows[0][TimePerDivStr];
            tempTblTraceProperties.Tables[TracePropertyTableName].Rows[0][strColHScrollPosition] = dtsTrace.Tables[TracePropertyTableName].Rows[0][strColHScrollPosition];
            tempTblTraceProperties.Tables[TracePropertyTableName].Rows[0][strColTriggerPosition] = dtsTrace.Tables[TracePropertyTableName].Rows[0][strColTriggerPosition];

            // These flags and the timestamp are written into the live dtsTrace in both cases, so a
            // snapshot carries the defaults from FixDifferenceOfVersions for them.
            dtsTrace.Tables[TracePropertyTableName].Rows[0][strColGridVisibility] = CTool.ToString(GridVisible);
            dtsTrace.Tables[TracePropertyTableName].Rows[0][strColDataLabel] = CTool.ToString(DataLabelVisible);
            dtsTrace.Tables[TracePropertyTableName].Rows[0][strColChannelZeroLines] = CTool.ToString(ChannelZeroLinesVisible);
            dtsTrace.Tables[TracePropertyTableName].Rows[0][strColCrosshair] = CTool.ToString(CrosshairVisible);

            dtsTrace.Tables[TracePropertyTableName].Rows[0][strColLastTraceUploadTimeStampUtc] = CTool.ToIsoDateTimeUtc(LastTraceUploadTimeStampUtc);

            var builder = new StringBuilder();
            var writer = new StringWriter(builder);
            tempTblTraceProperties.WriteXml(writer, XmlWriteMode.WriteSchema);
            return builder.ToString();
        }

        /// <summary>
        /// Reads the Z order from row 0 of the property table, where CreateTables puts -1.
        /// </summary>
        public override int GetZDeep()
        {
            return Convert.ToInt32(dtsTrace.Tables[TracePropertyTableName].Rows[0]["ZOrder"]);
        }
        #endregion

        #region Trace Config Methods
        /// <summary>
        /// Only requests the stop; the worker performs it on its next cycle.
        /// </summary>
        public void ShutDownOnlineTrace()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.StopOnline;
            }
        }

        /// <summary>
        /// Returns at once when idle. Otherwise it requests the stop and polls the mode under its
        /// lock every 100 ms until the worker has set None.
        /// </summary>
        public void ShutDownOnlineTraceAndWaitForIt()
        {
            if (TraceMode.TraceModes == TraceModes.None)
                return;
            ShutDownOnlineTrace();
            while (true)
            {
                lock (TraceMode)
                {
                    if (TraceMode.TraceModes == TraceModes.None)
                        break;
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Request read by the worker, which then swaps the offline machine for a data-upload
        /// machine.
        /// </summary>
        public void FromOfflineToOfflineData()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.FromOfflineToOfflineData;
            }
        }

        /// <summary>
        /// Requests the two-stage stop of offline trace and data upload that Work carries out.
        /// </summary>
        public void ShutDownOfflineTraceAndOfflineData()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.StopOfflineAndOfflineData;
            }
        }

        public void ShutDownOfflineTraceAndOfflineDataAndWaitForIt()
        {
            if (TraceMode.TraceModes == TraceModes.None)
                return;
            ShutDownOfflineTraceAndOfflineData();
            while (true)
            {
                if (TraceMode.TraceModes == TraceModes.None)
                    break;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Requests the end of a data upload; the worker then sets the trigger position, stamps the
        /// time and raises OnDataUploadStop.
        /// </summary>
        public void ShutDownUploadOfflineData()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.StopOfflineData;
            }
        }

        /// <summary>
        /// Sets the request even when the mode is None, so the worker still runs the end-of-upload
        /// step and raises OnDataUploadStop before this method returns.
        /// </summary>
        public void ShutDownUploadOfflineDataAndWaitForIt()
        {
            ShutDownUploadOfflineData();
            while (true)
            {
                lock (TraceMode)
                {
                    if (TraceMode.TraceModes == TraceModes.None)
                        break;
                }
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Request read by the worker, which then replaces the configuration download machine with
        /// an offline trace machine.
        /// </summary>
        internal void FromDownloadConfigToOfflineTrace()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.FromDownloadConfigToOfflineTrace;
            }
        }

        internal void ShutDownDownloadConfig()
        {
            lock (TraceMode)
            {
                TraceMode.TraceModes = TraceModes.StopDownloadConfig;
            }
        }
        /// <summary>
        /// Creates the download machine with false, where StartOffline passes true. Returns false
        /// instead of throwing when another mode is active, and runs no feature test.
        /// </summary>
        public bool StartDownloadConfiguration()
        {
            GetDevice().CheckTrace(TraceOfflineCfg.TraceModul, TraceOfflineCfg.TraceVersion);

            var traceConfigurationDownloadStM = new TraceConfigurationDownloadStM(false, this);
            traceConfigurationDownloadStM.ReadTraceConfigObjects();

            lock (TraceMode)
            {
                if (TraceMode.TraceModes == TraceModes.None)
                {
                    _traceConfigurationDownloadStM = traceConfigurationDownloadStM;
                    _traceConfigurationDownloadStM.OnDownloadingTraceConfiguration += TraceConfigurationDownloadStM_OnStart;
                    _traceConfigurationDownloadStM.OnError += TraceConfigurationDownloadStM_OnError;
                    _traceConfigurationDownloadStM.OnStop += TraceConfigurationDownloadStM_OnStop;
                    TraceMode.TraceModes = TraceModes.ConfigurationDownload;
                    _traceInterval.Reset();
                    return true;
                }
            }
            return false;
        }

        public int GetTriggerPosition()
        {
            return CTool.ToInt(dtsTrace.Tables[TracePropertyTableName].Rows[0][strColTriggerPosition]);
        }

        /// <summary>
        /// For pre-trigger runs the trigger position is PreTrigger * MeasurementTime * 10 /
        /// SamplingTime, rounded up; for example, 20, 100 and 1000 give 20. Other trigger types use
        /// the -1 default.
        /// </summary>
        public void SetTriggerPosition()
        {
            if (TraceOfflineCfg.TraceTriggerFiredType == TraceTriggerFiredType.Pre)
            {
                float fTotalSampleCount = TraceOfflineCfg.PreTrigger * TraceOfflineCfg.MeasurementTime * 10 /
                                           TraceOfflineCfg.SamplingTime;
                dtsTrace.Tables[TracePropertyTableName].Rows[0][strColTriggerPosition] = CTool.ToString((int)Math.Ceiling(fTotalSampleCount));
                dtsTrace.Tables[TracePropertyTableName].Rows[0].AcceptChanges();
            }
            else
            {
                SetTriggerPositionToDefault();
            }
        }

        public void SetTriggerPositionToDefault()
        {
            dtsTrace.Tables[TracePropertyTableName].Rows[0][strColTriggerPosition] = (-1).ToString(CultureInfo.InvariantCulture);
            dtsTrace.Tables[TracePropertyTableName].Rows[0].AcceptChanges();
        }

        /// <summary>
        /// Returns the maximum buffer length in 16-bit words. Version 2 reads the entry's "length"
        /// column and version 3 its "value"; either byte count is halved, so 4096 bytes give 2048.
        /// Other versions throw.
        /// </summary>
        public uint GetMaxTraceBufferSize(int aTraceVersion)
        {
            string index;
            string subIndex;
            uint maxTraceBufferByteCount;
            switch (aTraceVersion)
            {
                case 2:
                    TraceConfigurationDownloadStM.RTCO(GetDevice(), Trace23TraceBuffer, out index, out subIndex);
                    maxTraceBufferByteCount = CTool.ToUInt(GetDevice().ObjectDictionary.Select(index, subIndex).Rows[0]["length"]);
                    break;
                case 3:
                    TraceConfigurationDownloadStM.RTCO(GetDevice(), Trace3TraceBufferLength, out index, out subIndex);
                    maxTraceBufferByteCount = CTool.ToUInt(GetDevice().ObjectDictionary.Select(index, subIndex).Rows[0]["value"]);
                    break;
                default:
                    throw new NotImplementedException("Bad trace version!");
            }
            return maxTraceBufferByteCount / (uint)sizeof(ushort);
        }

        /// <summary>
        /// Only version 4 has this entry: it is resolved per module with Trace4MaxBufferSize and
        /// its "value" is returned. Versions 2 and 3 throw NotImplementedException, and any other
        /// version throws NotSupportedException.
        /// </summary>
        public uint GetMaxTraceBufferEntry(int aTraceVersion)
        {
            switch (aTraceVersion)
            {
                case 2:
                case 3:
                    throw new NotImplementedException("Bad trace version!");
                case 4:
                    {
                        string index;
                        string subIndex;
                        return CTool.ToUInt(TraceConfigurationDownloadStM.RTCO(GetDevice(), GetTrace4EntryName(TraceOfflineCfg.TraceModul, Trace4MaxBufferSize), out index, out subIndex).Rows[0]["value"]);
                    }
            }

            throw new NotSupportedException(string.Format(DDevice.TraceVersionNotSupported,
                                                           DDevice.GetStringTraceVersion(TraceOfflineCfg.TraceVersion)));
        }
        /// <summary>
        /// Stores the value as text and raises OnPropertyChanged so that listeners pick up the new
        /// scale; GetTimePerDiv parses it back.
        /// </summary>
        public void SetTimePerDiv(double aTimePerDiv)
        {
            dtsTrace.Tables[TracePropertyTableName].Rows[0][TimePerDivStr] = CTool.ToString(aTimePerDiv);
            dtsTrace.Tables[TracePropertyTableName].AcceptChanges();
            OnPropertyChanged(TimePerDivStr);
        }
        public double GetTimePerDiv()
        {
            return CTool.ToDouble(dtsTrace.Tables[TracePropertyTableName].Rows[0][TimePerDivStr].ToString());
        }

        #endregion

        #region Diagram Channel Group Methods

        /// <summary>
        /// Puts the channel in the group of its unit, or "-" when the unit is empty. If the channel
        /// is not grouped yet and the group already has members, it takes Gain, Offset and
        /// ZeroLinePercent from the first existing member so both share one axis. foundRows is read
        /// before the new row is added, so it never contains the channel itself. The item is
        /// written back with UpdateChannelRow.
        /// </summary>
        public void GroupChannelItem(TraceChannelItem itemToAdd)
        {
            string unit = string.IsNullOrEmpty(itemToAdd.Unit) ? "-" : itemToAdd.Unit;
            itemToAdd.UnitGroup = unit;
            lock (_tblTcGroups)
            {
                if (_tblTcGroups.Rows.Find(itemToAdd.ItemID) == null)
                {
                    string filter = DDevice.NewCCUnitPropertyStr + " = '" + unit.Replace("'", "''") + "'";
                    DataRow[] foundRows = _tblTcGroups.Select(filter);

                    DataRow row = _tblTcGroups.NewRow();
                    row.BeginEdit();
                    row[DTable.ColControlID] = itemToAdd.ControlID;
                    row[DDevice.NewCCUnitPropertyStr] = unit;
                    row[DTable.ColItemID] = itemToAdd.ItemID;
                    row.EndEdit();
                    _tblTcGroups.Rows.Add(row);
                    _tblTcGroups.AcceptChanges();

                    if (foundRows.Length > 0)
                    {
                        string key = CTool.ToString(foundRows[0][DTable.ColItemID]);
                        filter = DTable.ColItemID + " = '" + key + "'";
                        lock (_tblChannels)
                        {
                            // The first member's channel row is found by ItemID in a DataTable
                            // form of the channel list.
                            DataRow channelRow = _tblChannels.ConvertToDataTable().Select(filter)[0];
                            itemToAdd.Gain = CTool.ToString(channelRow["Gain"]);
                            itemToAdd.Offset = CTool.ToString(channelRow["Offset"]);
                            itemToAdd.ZeroLinePercent = CTool.ToString(channelRow["ZeroLinePercent"]);
                        }
                    }
                }
            }

            UpdateChannelRow(itemToAdd);
        }

        /// <summary>
        /// Clears the group name, removes the group row if present, then writes the item back. Gain
        /// and offset stay as they were.
        /// </summary>
        public void UngroupChannelItem(TraceChannelItem itemToRemove)
        {
            itemToRemove.UnitGroup = string.Empty;
            lock (_tblTcGroups)
            {
                DataRow row = _tblTcGroups.Rows.Find(itemToRemove.ItemID);
                if (row != null)
                {
                    row.Delete();
                    _tblTcGroups.AcceptChanges();
                }
            }

            UpdateChannelRow(itemToRemove);
        }

        /// <summary>
        /// Copies gain, zero-line percent and offset from this channel to every other channel in
        /// its UnitGroup. Members not found in the channel list are skipped.
        /// </summary>
        public void CopyUnitGroupSettings(string aChId)
        {
            lock (_tblChannels)
            {
                int pos = FindChannelItemPositionByChannelID(aChId);
                if (!string.IsNullOrEmpty(_tblChannels[pos].UnitGroup))
                {
                    lock (_tblTcGroups)
                    {
                        string filter = DDevice.NewCCUnitPropertyStr + " = '" + _tblChannels[pos].UnitGroup.Replace("'", "''") + "'";
                        DataRow[] resultingGroupRows = _tblTcGroups.Select(filter);
                        for (int i = 0; i < resultingGroupRows.Length; i++)
                        {
                            string itemId = CTool.ToString(resultingGroupRows[i][DTable.ColItemID]);
                            try
                            {
                                int newPos = FindChannelItemPositionByItemID(itemId);
                                if (newPos != pos)
                                {
                                    _tblChannels[newPos].Gain = _tblChannels[pos].Gain;
                                    _tblChannels[newPos].ZeroLinePercent = _tblChannels[pos].ZeroLinePercent;
                                    _tblChannels[newPos].Offset = _tblChannels[pos].Offset;
                                }
                            }
                            catch
                            {
                                //Normal
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
