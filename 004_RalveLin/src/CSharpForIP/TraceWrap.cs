/*
 * Wraps a DTrace so that callers holding only dynamic objects can add channels, read and write
 * sample data and ask for reports. Channel changes go straight to the wrapped trace, and each one
 * then raises one of three static events, so a listener can redraw, rescale or write the report.
 * Because the events are static, every wrapper instance raises the same ones, and listeners tell
 * traces apart through the Trace carried in the event arguments. The trace's upload-stop event is
 * passed on to callbacks registered here. Dispose detaches that handler again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveLin;

namespace CSharpForIP
{
  public class TraceWrap : IDisposable
  {
    /// <summary>
    /// Equality, hashing and every operation go through this reference.
    /// </summary>
    public DTrace _trace;
    /// <summary>
    /// Serves both as the callback store and as the lock object guarding it.
    /// </summary>
    List<Stop> stopCallbacks = new List<Stop>();

    public TraceWrap(DTrace trace)
    {
      _trace = trace;
      
      // The trace's event keeps a reference to this wrapper until Dispose removes the handler.
      _trace.OnDataUploadStop += this._trace_OnDataUploadStop;
    }

    public void RegisterTraceStopCallback(Stop stopCallback)
    {
      lock (stopCallbacks)
      {
        stopCallbacks.Add(stopCallback);
      }
    }

    public void UnregisterTraceStopCallback(Stop stopCallback)
    {
      lock (stopCallbacks)
      {
        stopCallbacks.Remove(stopCallback);
      }
    }

    /// <summary>
    /// The boolean argument is ignored, and callbacks receive this wrapper as sender, not the
    /// trace.
    /// </summary>
    void _trace_OnDataUploadStop(object aSender, bool aIsTraceStartedFromIronPython)
    {
      lock (stopCallbacks)
      {
        // Callbacks run while the lock is held, and the lock is re-entrant on the same thread. The
        // loop goes over a copy, so a callback may register or unregister here.
        foreach (Stop cb in stopCallbacks.ToArray())
        {
          cb(this);
        }
      }
    }

    public string Name
    {
      get
      {
        return _trace.Name;
      }
    }


    //------------------------


    public string AddChannel(dynamic channel)
    {
      // Each property is read in its own try block, so a member the dynamic object lacks, or one
      // whose value cannot convert to the target type, leaves only that field at its default.
      // Strings stay null, gain stays 1 and the zero line stays 0.
      string name = null;
      try
      {
        name = channel.Name;
      }
      catch
      {
        // tento pristup proto, 
        // abych dokazal nastavit "default vychozi hodnotu" parametru, kterou
        // by nastavil "C#", kdyby na parametr vubec nebyl pristup.
      }

      string representation = null;
      try
      {
        representation = channel.Representation;
      }
      catch
      {
      }

      string address = null;
      try
      {
        address = channel.Address;
      }
      catch
      {
      }

      string index = null;
      try
      {
        index = channel.Index;
      }
      catch
      {
      }

      string subIndex = null;
      try
      {
        subIndex = channel.SubIndex;
      }
      catch
      {
      }

      string expression = null;
      try
      {
        expression = channel.Expression;
      }
      catch
      {
      }

      string dataType = null;
      try
      {
        dataType = channel.DataType;
      }
      catch
      {
      }

      string unit = null;
      try
      {
        unit = channel.Unit;
      }
      catch
      {
      }

      double gain = 1;
      try
      {
        gain = channel.Gain;
      }
      catch
      {
      }

      double zeroLinePercent = 0;
      try
      {
        zeroLinePercent = channel.ZeroLinePercent;
      }
      catch
      {
      }

      string colour = null;
      try
      {
        colour = channel.Color;
      }
      catch
      {
      }

      // If Device holds something other than a DeviceWrap, the conversion fails and device stays
      // null, which skips the device check below.
      DeviceWrap device = null;
      try
      {
        device = channel.Device;
      }
      catch
      {
      }

      // A device is optional. When one is given, it must be the device the trace already uses,
      // compared with !=.
      if (device != null)
      {
        if (this._trace.GetDevice() != device._Device)
        {
          throw new Exception("No multi-device trace setup supported");
        }
      }

      // Exactly one source kind may be present, tested against null only, so an empty string
      // counts as given. For example, Address "A" with Index "1" and SubIndex "0" makes both
      // chIsSMA and chIsOD true and falls through to the exception. Index without SubIndex sets no
      // kind at all.
      string chId;
      bool chIsSMA = address != null;
      bool chIsOD = index != null && subIndex != null;
      bool chIsMathExpression = expression != null;
      if (chIsSMA && !chIsOD && !chIsMathExpression)
      {
        // For SMA channels the data type and unit come from the device's table, and any DataType
        // or Unit on the dynamic object is ignored. Rows[0] throws if the address matches no row.
        DataTable tb = _trace.GetDevice().SpecialMemoryAccessObjects.Select(address);
        string smaEntryDataType = CTool.ToString(tb.Rows[0]["datatype"]);
        string smaEntryUnit = CTool.ToString(tb.Rows[0]["unit"]);
        chId = _trace.AddNewChannelRowEx(
                       DTrace.ChannelType.SMA.ToString(),
                       string.Empty,
                       string.Empty,
                       address,
                       string.Empty,
                       name,
                       smaEntryDataType,
                       smaEntryUnit,
                       representation,
                       CTool.ToString(gain),
                       CTool.ToString(zeroLinePercent),
                       colour
                       );
      }
      else if (chIsOD && !chIsSMA && !chIsMathExpression)
      {
        DataTable tb = _trace.GetDevice().ObjectDictionary.Select(index, subIndex);
        string odEntryDataType = CTool.ToString(tb.Rows[0]["datatype"]);
        string odEntryUnit = CTool.ToString(tb.Rows[0]["unit"]);
        // Index and subIndex are passed through as given, and the type and unit come from the
        // object dictionary row, not from the caller.
        chId = _trace.AddNewChannelRowEx(
                       DTrace.ChannelType.ODEntry.ToString(),
                       index,
                       subIndex,
                       string.Empty,
                       string.Empty,
                       name,
                       odEntryDataType,
                       odEntryUnit,
                       representation,
                       CTool.ToString(gain),
                       CTool.ToString(zeroLinePercent),
                       colour
                       );
      }
      else if (chIsMathExpression && !chIsSMA && !chIsOD)
      {
        // Only math-expression channels use the caller's DataType and Unit, since no device entry
        // exists to look them up.
        chId = _trace.AddNewChannelRowEx(
                       DTrace.ChannelType.MathExpression.ToString(),
                       string.Empty,
                       string.Empty,
                       string.Empty,
                       expression,
                       name,
                       dataType,
                       unit,
                       representation,
                       CTool.ToString(gain),
                       CTool.ToString(zeroLinePercent),
                       colour
                       );
      }
      else
      {
        throw new Exception("You must specify either address or index, subIndex or math expression for channel");
      }

      // Raised after the channel row exists, so listeners see the new channel. If the add throws,
      // no event is raised.
      RaiseNeedReloadAndFitTime();

      return chId;
    }

    /// <summary>
    /// This and the Fit/Full methods below delegate to the trace, then ask listeners to reload and
    /// refit the time axis.
    /// </summary>
    public void DeleteChannels()
    {
      _trace.DeleteChannels();
      RaiseNeedReloadAndFitTime();
    }

    public void DeleteSamples()
    {
      _trace.DeleteSamples();
      RaiseNeedReloadAndFitTime();
    }

    public void Fit(string id)
    {
      _trace.Fit(id);
      RaiseNeedReloadAndFitTime();
    }

    public void FitAll()
    {
      _trace.FitAll();
      RaiseNeedReloadAndFitTime();
    }

    public void Full(string id)
    {
      _trace.Full(id);
      RaiseNeedReloadAndFitTime();
    }

    public void FullAll()
    {
      _trace.FullAll();
      RaiseNeedReloadAndFitTime();
    }

    /// <summary>
    /// Fits trace time to show whole trace's in/out/both data.
    /// </summary>
    public void FitTime()
    {
      RaiseNeedReloadAndFitTime();
    }

    /// <summary>
    /// Changes nothing on the trace. Only listeners of NeedSetTimePDiv act on the value.
    /// </summary>
    public void SetTime(double timePDiv)
    {
      RaiseNeedSetTimePDiv(timePDiv);
    }

    /// <summary>
    /// Creates report about this trace.
    /// </summary>
    /// <param name="filePathAndName">Path and report's file name without extension. If only a path ending with a directory separator or an empty string is passed, 'TraceReport' name is used.</param>
    /// <param name="fileFormat">Report's file format.</param>
    public void CreateReport(string filePathAndName, ReportFileFormat fileFormat)
    {
      // An empty string becomes "TraceReport", and "C:\out\" becomes "C:\out\TraceReport".
      if (string.IsNullOrEmpty(filePathAndName)
          || filePathAndName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())
          || filePathAndName.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
      {
        filePathAndName = System.IO.Path.Combine(filePathAndName, "TraceReport");
      }

      // test if file exists, but extension is not known -> cannot use System.IO.File.Exists
      string extension = string.Empty;
      // For a format not listed here the extension stays empty, so the check below looks at the
      // name followed by a bare dot.
      switch (fileFormat)
      {
        case ReportFileFormat.PDF:
          extension = "pdf";
          break;

        case ReportFileFormat.Excel:
          extension = "xls";
          break;

        case ReportFileFormat.Word:
          extension = "doc";
          break;
      }
      
      // Only the existence check happens here. The report itself is written by whichever handler
      // listens to NeedCreateReport, and with no handler nothing is written.
      if (System.IO.File.Exists(filePathAndName + "." + extension))
      {
        throw new ArgumentException("The file already exists.");
      }

      RaiseNeedCreateReport(filePathAndName, fileFormat);
    }

    /// <summary>
    /// The three Raise methods do nothing when no handler is subscribed. Each passes the wrapped
    /// trace so handlers know which trace to act on.
    /// </summary>
    void RaiseNeedReloadAndFitTime()
    {
      if (NeedReloadAndFitTime != null)
      {
        NeedReloadAndFitTime(this, new TraceWrapNeedReloadAndFitTimeEventArgs(_trace));
      }
    }

    void RaiseNeedSetTimePDiv(double timePDiv)
    {
      if (NeedSetTimePDiv != null)
      {
        NeedSetTimePDiv(this, new TraceWrapNeedSetTimePDivEventArgs(_trace, timePDiv));
      }
    }

    void RaiseNeedCreateReport(string fileName, ReportFileFormat fileFormat)
    {
      if (NeedCreateReport != null)
      {
        NeedCreateReport(this, new TraceWrapNeedCreateReportEventArgs(_trace, fileName, fileFormat));
      }
    }

    /// <summary>
    /// Returns specified channel's data. If some value cannot be parsed, <see langword="null"/> is put in collection.
    /// </summary>
    /// <param name="id">Channel's GUID.</param>
    /// <param name="scaled">Determines if data should be scaled.</param>
    public dynamic GetTraceData(string id, bool scaled = false)
    {
      // A linear scan with ordinal, case-sensitive matching on ChID, unlike ChannelIdExists, which
      // ignores case.
      int chIndex = -1;
      for (int i = 0; i < _trace.Channels.ChannelCount; i++)
      {
        if (_trace.Channels[i].ChID == id)
        {
          chIndex = i;
          break;
        }
      }
      if (chIndex < 0)
      {
        throw new ArgumentException("Channel does not exist.", "id");
      }

      // The channel's DataType string must match an ODDataType name exactly, or Enum.Parse throws
      // before any sample is read.
      ODDataType chDataType = (ODDataType)Enum.Parse(typeof(ODDataType), _trace.Channels[chIndex].DataType);

      dynamic channelData;
      // The signed types up to INT32 and the unsigned types up to UNSIGNED16 all fit in int.
      // UNSIGNED32 needs uint, and REAL32 uses float. In every branch a value that fails to parse
      // becomes null at its position, so the array length always equals SamplesCount.
      switch (chDataType)
      {
       case ODDataType.INT8:
       case ODDataType.INT16:
       case ODDataType.INT32:
       case ODDataType.UNSIGNED8:
       case ODDataType.UNSIGNED16:
         channelData = new int?[_trace.Samples.SamplesCount];
         for (int i = 0; i < _trace.Samples.SamplesCount; i++)
         {
           try
           {
             channelData[i] = Int32.Parse(_trace.Samples[i].GetValueOfCh(id));
           }
           catch
           {
             channelData[i] = null;
           }
         }
         break;

        case ODDataType.UNSIGNED32:
          channelData = new uint?[_trace.Samples.SamplesCount];
          for (int i = 0; i < _trace.Samples.SamplesCount; i++)
          {
            try
            {
              channelData[i] = UInt32.Parse(_trace.Samples[i].GetValueOfCh(id));
            }
            catch
            {
              channelData[i] = null;
            }
          }
          break;

        case ODDataType.REAL32:
          channelData = new float?[_trace.Samples.SamplesCount];
          for (int i = 0; i < _trace.Samples.SamplesCount; i++)
          {
            try
            {
              // float.Parse uses the current culture, so the decimal separator in stored values
              // must match it.
              channelData[i] = float.Parse(_trace.Samples[i].GetValueOfCh(id));
            }
            catch
            {
              channelData[i] = null;
            }
          }
          break;

       case ODDataType.VISIBLE_STRING:
       case ODDataType.UNICODE_STRING:
         throw new NotSupportedException();

        default:
          throw new Exception("Unkown type!");
      }

      // Only channels with an Index get a scaling value from the object dictionary. SMA and
      // math-expression channels keep 1.0. For example, factor 0.1 and a stored 250 give 25.0. A
      // null element, or any failure in the multiplication, yields null.
      if (scaled)
      {
        double scaleFactor = 1.0;
        if (!string.IsNullOrEmpty(_trace.Channels[chIndex].Index))
        {
          scaleFactor = _trace.GetDevice().ObjectDictionary.GetScalingValue(_trace.Channels[chIndex].Index, _trace.Channels[chIndex].SubIndex);
        }

        double?[] chValuesScaled = new double?[_trace.Samples.SamplesCount];
        for (int i = 0; i < _trace.Samples.SamplesCount; i++)
        {
          try
          {
            chValuesScaled[i] = scaleFactor * channelData[i];
          }
          catch
          {
            chValuesScaled[i] = null;
          }
        }

        // With scaling, the result is always double?[], whatever the channel's own type. Without
        // it, the typed array built above is returned.
        return chValuesScaled;
      }

      return channelData;
    }

    /// <summary>
    /// Sets specified channel's data. If there are some data already, the data are overwritten. Type of collection items (1st. dimension of array) determines channel's data type. Collection types: simple array, jagged array, dynamic array with common types. Element types: Int32, UInt32, Float, Char[] (e.g. PLCs).
    /// </summary>
    /// <param name="chId">Channel's GUID.</param>
    /// <param name="data">Data collection.</param>
    /// <param name="samplingTimeMs">Sample time in milliseconds.</param>
    public void SetTraceData(string chId, dynamic data, float samplingTimeMs)
    {
      // is data an Array type?
      Array asArray = data as Array;
      // Any System.Array is accepted. Foreach and Length cover every element, so a two-dimensional
      // array is flattened in row order.
      if (asArray != null)
      {
        // The channel lookup here is case-insensitive.
        if (_trace == null || _trace.Channels == null || !ChannelIdExists(chId))
        {
          throw new ArgumentException("Destination channel does not exist.");
        }

        // get number of channels
        if (_trace.Samples.ChannelsCount == 1)
        {
          // new data will be set, so delete existing samples
          _trace.DeleteSamples();
        }

        // If the trace had exactly one channel, its samples were deleted just above, so the count
        // is zero here and fresh samples are created. With more channels, the existing samples are
        // kept and the new data must match their number.
        int samplesCount = _trace.Samples.SamplesCount;
        int newDataLength = asArray.Length;

        // existing trace is empty or lengths match
        if (samplesCount == 0 || newDataLength == samplesCount)
        {
          // New samples are created only for an empty trace. Otherwise each element overwrites
          // this channel's value in the sample at the same position.
          bool createSamples = samplesCount == 0;
          int sampleIndex = 0;

          // iterate over "columns"
          TraceInterval utcPoint = new TraceInterval();
          // Next is called once per element with the sampling time, and its string result becomes
          // the new sample's time stamp. The remainder is not used afterwards.
          decimal floatRemainder;

          foreach (var val in asArray)
          {
            var samples = _trace.Samples;
            string sampleValueStr = "";

            // A null element makes ToString throw. The sample was already added, so it stays
            // without a value for this channel, and sampleIndex still advances to keep later
            // values aligned.
            try
            {
              // new trace - create samples
              if (createSamples)
              {
                string tempUtcPoint = utcPoint.Next(samplingTimeMs, out floatRemainder);

                samples.SampleAdd(tempUtcPoint, string.Empty, string.Empty);
              }

              // this call throws exception for incorrect objects (e.g. objects of other types)
              sampleValueStr = val.ToString();

              samples[sampleIndex].SetValueOfCh(chId, sampleValueStr);
            }
            catch
            {
              // sample value might be null
            }

            _trace.Samples = samples;

            sampleIndex++;
          }
        }
        else
        {
          // For example, a trace with two channels and 100 samples rejects an array of 50 items.
          throw new ArgumentException("Wrong number of items.", "data");
        }
      }
      else
      {
        throw new ArgumentException("Argument must be an array.", "data");
      }
    }

    /// <summary>
    /// Compares IDs ordinally and ignores case.
    /// </summary>
    bool ChannelIdExists(string aChId)
    {
      foreach (TraceChannelItem trChI in _trace.Channels)
      {
        if (string.Equals(trChI.ChID, aChId, StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Each argument class carries the wrapped trace plus whatever the request needs, with
    /// read-only properties set once in the constructor.
    /// </summary>
    public class TraceWrapNeedReloadAndFitTimeEventArgs : EventArgs
    {
      public TraceWrapNeedReloadAndFitTimeEventArgs(DTrace trace)
      {
        Trace = trace;
      }

      public DTrace Trace { get; private set; }
    }

    public class TraceWrapNeedSetTimePDivEventArgs : EventArgs
    {
      public TraceWrapNeedSetTimePDivEventArgs(DTrace trace, double timePDiv)
      {
        Trace = trace;
        TimePDiv = timePDiv;
      }

      public DTrace Trace { get; private set; }

      public double TimePDiv { get; private set; }
    }

    public class TraceWrapNeedCreateReportEventArgs : EventArgs
    {
      public TraceWrapNeedCreateReportEventArgs(DTrace trace, string fileName, ReportFileFormat fileFormat)
      {
        Trace = trace;
        FileName = fileName;
        FileFormat = fileFormat;
      }

      public DTrace Trace { get; private set; }

      public string FileName { get; private set; }

      public ReportFileFormat FileFormat { get; private set; }
    }

    /// <summary>
    /// Registered callbacks receive the TraceWrap instance as sender.
    /// </summary>
    public delegate void Stop(object sender);

    /// <summary>
    /// Static, so subscribers hear requests from every TraceWrap instance.
    /// </summary>
    public static event EventHandler<TraceWrapNeedReloadAndFitTimeEventArgs> NeedReloadAndFitTime;
    public static event EventHandler<TraceWrapNeedSetTimePDivEventArgs> NeedSetTimePDiv;
    public static event EventHandler<TraceWrapNeedCreateReportEventArgs> NeedCreateReport;
    

    /// <summary>
    /// Two wrappers are equal when both are null, are the same instance, or wrap traces that
    /// compare equal with ==.
    /// </summary>
    public static bool operator ==(TraceWrap a, TraceWrap b)
    {
      // If both are null, or both are same instance, return true.
      if (System.Object.ReferenceEquals(a, b))
      {
        return true;
      }

      // If one is null, but not both, return false.
      if (((object)a == null) || ((object)b == null))
      {
        return false;
      }

      // Return true if the fields match:
      return a._trace == b._trace;
    }

    public static bool operator !=(TraceWrap a, TraceWrap b)
    {
      return !(a == b);
    }

    public override bool Equals(object obj)
    {
      // If parameter is null return false.
      if (obj == null)
      {
        return false;
      }

      if (Object.ReferenceEquals(this, obj))
      {
        return true;
      }

      // An exact type match is required, so an instance of a derived class never equals a
      // TraceWrap.
      if (obj.GetType() != typeof(TraceWrap))
      {
        return false;
      }

      return this == (TraceWrap)obj;
    }

    /// <summary>
    /// Hashes the wrapped trace, matching the equality above, which compares only _trace.
    /// </summary>
    public override int GetHashCode()
    {
      return _trace.GetHashCode();
    }

    #region IDisposable Members and methods

    bool disposed = false;


    /// <summary>
    /// Detaches from the trace and clears registered stop callbacks.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);

      System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The flag makes repeated calls no-ops. It is set even when disposing is false, in which case
    /// the handler stays attached.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        if (disposing)
        {
          // Free any other managed objects here.
          _trace.OnDataUploadStop -= this._trace_OnDataUploadStop;

          // Takes the same lock as registration and the stop handler, so clearing cannot overlap a
          // running callback loop.
          lock (stopCallbacks)
          {
            stopCallbacks.Clear();
          }
        }
      }
      disposed = true;
    }

    #endregion
  }
}
