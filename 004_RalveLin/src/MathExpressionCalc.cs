/*
 * Computes math-expression trace channels from the other channels by running a generated
 * IronPython script for each selected expression channel. Initialize must be called exactly once
 * before Process: it allocates per-channel sample arrays and per-sample error flags, and builds
 * one script source and scope per selected expression channel. Process then copies current sample
 * values into those arrays, executes each script, range-checks the results, writes them back into
 * the sample table and appends error text to MathError. Each expression channel's error flags are
 * handed to later scripts through base_errors, so later expressions can build on earlier ones.
 */
using IronPython.Runtime;
using Microsoft.Scripting.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalveLin
{
    public class MathExpressionCalc
    {
        private readonly ScriptEngine _engine;
        /// <summary>
        /// Script scope and source per expression channel, keyed here by the ChID given in
        /// Initialize and looked up in Process by the prefix-plus-index form, so the two forms must
        /// agree.
        /// </summary>
        private readonly Dictionary<string, (ScriptScope Scope, ScriptSource Source)>
                _sourcePerChannelId;
        private bool _initialized;

        /// <summary>
        /// Channel ID to a sample array, int[] for hex channels and double[] otherwise; handed to
        /// the scripts as the samples variable.
        /// </summary>
        private readonly Dictionary<string, Array> _channelSamples;
        /// <summary>
        /// Channel ID to per-sample error flags, handed to the scripts as base_errors; a true flag
        /// stops that channel's value from being bound for that sample.
        /// </summary>
        private readonly Dictionary<string, Array> _physicalChannelErrors;

        public MathExpressionCalc()
        {
            _engine = IronPython.Hosting.Python.CreateEngine();
            _sourcePerChannelId = new Dictionary<string, (ScriptScope Scope, ScriptSource Source)>();
            _channelSamples = new Dictionary<string, Array>();
            _physicalChannelErrors = new Dictionary<string, Array>();
        }

        public void Initialize(TraceChannels aTblChannels, TraceSamples aTblSamples)
        {
            if (_initialized)
                throw new Exception("MathExpressionCalc is already initialized");
            // Allocates a sample array for every channel except expression channels that are not
            // selected.
            for (int i = 0; i < aTblSamples.ChannelsCount; ++i)
            {
                if (aTblChannels[i].ChannelType == DTrace.ChannelType.MathExpression.ToString() && !aTblChannels[i].Selected)
                    continue;
                var chid = $"{DTrace.STRCHID}{i}";

                if (CTool.ToRepresentation(aTblChannels[i].Representation) == Representation.Hex)
                {
                    int[] channelSamples = new int[aTblSamples.Count];
                    _channelSamples.Add(chid, channelSamples);
                }
                else
                {
                    var channelSamples = new double[aTblSamples.Count];
                    _channelSamples.Add(chid, channelSamples);
                }
            }

            // Non-expression channels get all-false error flags because they carry no computed
            // errors.
            for (int i = 0; i < aTblSamples.ChannelsCount; ++i)
            {
                if (aTblChannels[i].ChannelType != DTrace.ChannelType.MathExpression.ToString())
                {
                    var errors = new bool[aTblSamples.Count];
                    for (int j = 0; j < aTblSamples.Count; j++)
                    {
                        errors[j] = false;
                    }
                    _physicalChannelErrors.Add($"{DTrace.STRCHID}{i}", errors);
                }
            }

            // Builds one script per selected expression channel. The bound names are the keys of
            // the error-flag map at build time, which include expression channels added earlier in
            // this loop, so an expression may reference physical channels and expression channels
            // built before it.
            foreach (var channel in aTblChannels.Where(ch => CTool.ToChannelType(ch.ChannelType) == DTrace.ChannelType.MathExpression && ch.Selected))
            {
                var scope = _engine.CreateScope();

                var script = new StringBuilder();
                script.Append("import math\n");
                // Python lists sized to SamplesCount: for each sample that evaluates cleanly,
                // result holds the value and errors stays an empty string.
                script.Append($"result = [0] * {aTblSamples.SamplesCount}\n");
                script.Append($"errors = [''] * {aTblSamples.SamplesCount}\n");
                script.Append($"for i in range({aTblSamples.SamplesCount}):\n");
                script.Append("  try:\n");
                // Binds each channel ID as a Python variable holding that channel's value at index
                // i, unless its error flag for i is set.
                foreach (string ch in _physicalChannelErrors.Keys)
                {
                    script.Append("    if not base_errors['" + ch + "'][i]:\n");
                    script.Append("      " + ch + " = samples['" + ch + "'][i]\n");
                }
                script.Append("    result[i] = " + channel.Expression + "\n");
                // Unbinds the same names after a successful evaluation, so a later flagged sample
                // does not find the earlier value.
                foreach (string ch in _physicalChannelErrors.Keys)
                {
                    script.Append("    if not base_errors['" + ch + "'][i]:\n");
                    script.Append("      del " + ch + "\n");
                }
                // An exception for one sample is stored as text in errors[i], and the loop goes on
                // with the next sample.
                script.Append("  except Exception as ex:\n");
                script.Append("    errors[i] = str(ex)\n");

                var source = _engine.CreateScriptSourceFromString(script.ToString());

                _sourcePerChannelId.Add(channel.ChID, (scope, source));
                // Registers this channel's own error flags so that scripts built after it bind its
                // values too.
                _physicalChannelErrors.Add(channel.ChID, new bool[aTblSamples.Count]);
            }
            _initialized = true;
        }

        public void Process(DTrace aTrace, TraceChannels aTblChannels, TraceSamples aTblSamples)
        {
            if (!_initialized)
                throw new Exception("MathExpressionCalc is not initialized");

            // Returns early when there are no samples or no selected expression channel, leaving
            // MathError untouched.
            if (aTblSamples.SamplesCount == 0)
                return;

            if (!aTblChannels.Any(channel =>
                CTool.ToChannelType(channel.ChannelType) == DTrace.ChannelType.MathExpression && channel.Selected)
                )
                return;

            lock (aTblSamples)
            {

                for (int i = 0; i < aTblSamples.Count; i++)
                {
                    // Clears earlier math errors before each channel appends new ones through
                    // ExtendLogStr.
                    aTblSamples[i].MathError = string.Empty;
                }

                for (int i = 0; i < aTblSamples.ChannelsCount; ++i)
                {
                    if (aTblChannels[i].ChannelType != DTrace.ChannelType.MathExpression.ToString())
                        continue;

                    // Only expression channels whose Sel is "1" are computed here.
                    if (aTblChannels[i].Sel != "1")
                        continue;

                    for (int j = 0; j < aTblSamples.ChannelsCount; ++j)
                    {
                        // Refreshes the arrays of every non-expression channel and of each earlier
                        // expression channel with Sel "1", whose values this pass has already
                        // written back. Example: with channels 0 and 1 physical and 2 and 3
                        // expressions, computing channel 3 reloads channels 0, 1 and 2.
                        if (aTblChannels[j].ChannelType != DTrace.ChannelType.MathExpression.ToString() || (j < i && aTblChannels[j].Sel == "1"))
                        {
                            var channelId = $"{DTrace.STRCHID}{j}";
                            if (CTool.ToRepresentation(aTblChannels[j].Representation) == Representation.Hex)
                            {
                                int[] channelSamples = new int[aTblSamples.Count];
                                for (int k = 0; k < aTblSamples.Count; k++)
                                {
                                    var hexString = aTblSamples[k].GetValueOfCh(j);
                                    // An empty hex cell is read as 0.
                                    if (string.IsNullOrEmpty(hexString))
                                        channelSamples[k] = Convert.ToInt32("0", 16);
                                    else
                                        channelSamples[k] = Convert.ToInt32(hexString, 16);
                                }
                                _channelSamples[channelId] = channelSamples;
                            }
                            else
                            {
                                var channelSamples = new double[aTblSamples.Count];
                                for (int k = 0; k < aTblSamples.Count; k++)
                                {
                                    channelSamples[k] = CTool.ToDouble(aTblSamples[k].GetValueOfCh(j));
                                }
                                _channelSamples[channelId] = channelSamples;
                            }
                        }
                    }

                    var chid = $"{DTrace.STRCHID}{i}";
                    // Throws if the key is absent, and because this lookup sits outside the try
                    // below, that exception leaves Process.
                    var (scope, source) = _sourcePerChannelId[chid];
                    // The same dictionaries are set on every run, so the script sees the arrays
                    // just refreshed and the latest error flags.
                    scope.SetVariable("samples", _channelSamples);
                    scope.SetVariable("base_errors", _physicalChannelErrors);

                    try
                    {
                        source.Execute(scope);

                        var result = scope.GetVariable<IronPython.Runtime.PythonList>("result").ToArray();
                        var errors = scope.GetVariable<IronPython.Runtime.PythonList>("errors").ToArray();

                        // The data type comes from the channel found by ID through the trace,
                        // while the representation below is read at index i.
                        var strDataType = aTblChannels[aTrace.FindChannelItemPositionByChannelID(chid)].DataType;
                        var dataType = CTool.ToODDataType(strDataType);

                        var representation = CTool.ToRepresentation(aTblChannels[i].Representation);
                        var mathErrors = new bool[aTblSamples.Count];

                        if (representation == Representation.Hex)
                        {
                            for (int j = 0; j < aTblSamples.SamplesCount; j++)
                            {
                                string errValue = errors[j].ToString();
                                int intResultValue = 0;
                                if (string.IsNullOrEmpty(errValue))
                                {
                                    // Converts the result to int, then sets it to zero if the
                                    // range check for the data type returns error text.
                                    intResultValue = Convert.ToInt32(result[j]);

                                    errValue = DTrace.DetectValueOutOfDataTypeRange(intResultValue, dataType);
                                    if (!string.IsNullOrEmpty(errValue))
                                        intResultValue = 0;
                                }

                                mathErrors[j] = !string.IsNullOrEmpty(errValue);
                                // Writes a hex string with a 0x prefix for every sample, including
                                // 0 for failed samples.
                                aTblSamples[j].SetValueOfCh(i, "0x" + CTool.DecToHex(CTool.ToString(intResultValue), strDataType));

                                if (!string.IsNullOrEmpty(errValue))
                                {
                                    aTblSamples[j].MathError = CTool.ExtendLogStr(aTblSamples[j].MathError, chid + ": " + errValue);
                                }


                            }


                        }
                        else
                        {
                            for (int j = 0; j < aTblSamples.SamplesCount; j++)
                            {
                                string errValue = errors[j].ToString();
                                float floatResultValue = 0.0F;
                                if (string.IsNullOrEmpty(errValue))
                                {
                                    floatResultValue = Convert.ToSingle(result[j]);
                                    // Whole-number types without scaled representation are rounded
                                    // half away from zero, so 2.5 becomes 3 and -2.5 becomes -3;
                                    // REAL32 and scaled values keep their fraction.
                                    if (dataType != ODDataType.REAL32 && representation != Representation.Scaled)
                                        floatResultValue = (float)Math.Round(floatResultValue, MidpointRounding.AwayFromZero);

                                    errValue = DTrace.DetectValueOutOfDataTypeRange(floatResultValue, dataType);
                                    if (!string.IsNullOrEmpty(errValue))
                                        floatResultValue = 0;
                                }
                                mathErrors[j] = !string.IsNullOrEmpty(errValue);
                                aTblSamples[j].SetValueOfCh(i, CTool.ToString(floatResultValue));

                                if (!string.IsNullOrEmpty(errValue))
                                {
                                    aTblSamples[j].MathError = CTool.ExtendLogStr(aTblSamples[j].MathError, chid + ": " + errValue);
                                }
                            }

                        }
                        // Replaces this channel's error flags so that later expression channels
                        // skip binding its failed samples.
                        _physicalChannelErrors[chid] = mathErrors;

                    }

                    catch (Exception ex)
                    {
                        // A failure of the whole script, such as a syntax error in the expression,
                        // appends the message to the MathError of every sample, and the channel's
                        // error flags are not updated.
                        for (int k = 0; k < aTblSamples.Count; k++)
                        {
                            aTblSamples[k].MathError = CTool.ExtendLogStr(aTblSamples[k].MathError, chid + ": " + ex.Message);
                        }
                    }
                }
            }

        }
    }
}
