/*
 * Holds the offline settings for one trace measurement and turns them into the values that
 * describe its trigger. The timing settings are the pre- and post-trigger shares, the sampling
 * time and the measurement time. There are three alternative trigger setups: bit pattern, simple
 * comparison and custom masked comparison, and TraceTriggerType selects which one is active.
 * SaveToXml writes every setting as a Name/Value row of a DataTable, OpenFromXml reads the rows
 * back, and Set(cfg) copies another configuration by passing it through a scratch table. Valid
 * looks up the trigger variable's data type and limits on the trace's device, checks the
 * thresholds and ends by calling GetCondition, so an unencodable condition shows up as an
 * exception there. TriggerSource, IndexSubindexForTrigger, AddressForTrigger, TriggerMask,
 * Threshold and GetCondition then derive the trigger values, and the condition code depends on
 * TraceVersion.
 */
using System;
using System.Data;
using System.Globalization;
using System.Collections.Generic;

namespace RalveLin
{
    public class TraceOfflineCfg
    {
        /// <summary>
        /// Owning trace. Set stamps its ID into every saved row, and Valid uses its device to
        /// resolve data types and limits. GetCondition reads the version from its TraceOfflineCfg,
        /// so a copy made with Set(cfg) gets its version from the trace's configuration, not from
        /// the copy.
        /// </summary>
        private DTrace DTrace;

        /// <summary>
        /// Condition codes stored as ushort and numbered in declaration order from 0.
        /// LESS_THAN_INT16 is 0, NOT_EQUAL_REAL32 is 15, and the 8-bit members are 16 to 21.
        /// GetCondition returns this number, so reordering or inserting members changes every code
        /// after the change.
        /// </summary>
        public enum TraceTriggerCondition : ushort
        {
            LESS_THAN_INT16
           , GREATER_THAN_INT16
           , EQUAL_TYPE16
           , NOT_EQUAL_TYPE16
           , LESS_THAN_INT32
           , GREATER_THAN_INT32
           , EQUAL_TYPE32
           , NOT_EQUAL_TYPE32
           , LESS_THAN_UINT16
           , GREATER_THAN_UINT16
           , LESS_THAN_UINT32
           , GREATER_THAN_UINT32
           , LESS_THAN_REAL32
           , GREATER_THAN_REAL32
           , EQUAL_REAL32
           , NOT_EQUAL_REAL32

            , LESS_THAN_INT8 //V3
            , GREATER_THAN_INT8 //V3
            , LESS_THAN_UINT8 //V3
            , GREATER_THAN_UINT8 //V3
            , EQUAL_TYPE8 //V3
            , NOT_EQUAL_TYPE8 //V3

        };

        public TraceTriggerFiredType TraceTriggerFiredType;     // What to return if trigger is fired ?

        private float FPreTrigger;     // Part of samples that shall be measured before trigger event
        /// <summary>
        /// Percentage of samples taken before the trigger; the setter accepts 0 to 100 inclusive
        /// and throws otherwise. OpenFromXml writes FPreTrigger directly, so a loaded value skips
        /// this check.
        /// </summary>
        public float PreTrigger
        {
            get { return FPreTrigger; }
            set
            {
                if (value < 0.0f)
                {
                    throw new Exception("PreTrigger value should be greater than or equal zero!");
                }
                if (value > 100.0f)
                {
                    throw new Exception("PreTrigger value should be less than or equal 100%!");
                }
                FPreTrigger = value;
            }
        }

        private float FPostTrigger;    // Part of samples that shall be measured after trigger event
        /// <summary>
        /// Only a lower bound is enforced here: 0 and any positive value are accepted, and there is
        /// no upper limit of 100 as PreTrigger has.
        /// </summary>
        public float PostTrigger
        {
            get { return FPostTrigger; }
            set
            {
                if (value < 0.0f)
                {
                    throw new Exception("PostTrigger value should be greater than or equal zero!");
                }
                FPostTrigger = value;
            }
        }

        private float FSamplingTime;     // Distance in time between two samples. (μs)
        /// <summary>
        /// Zero is rejected as well as negatives, because a sample distance of 0 is not accepted.
        /// </summary>
        public float SamplingTime
        {
            get { return FSamplingTime; }
            set
            {
                if (value <= 0.0f)
                {
                    throw new Exception("Sampling Time value should be greater than zero!");
                }
                FSamplingTime = value;
            }
        }

        private float FMeasurementTime; //(ms)
        /// <summary>
        /// The setter lets 0 through; Valid later rejects 0 or a negative value, but only when
        /// UseFullTraceBuffer is false.
        /// </summary>
        public float MeasurementTime
        {
            get { return FMeasurementTime; }
            set
            {
                if (value < 0.0f)
                {
                    throw new Exception("Measurement Time value should be greater than zero!");
                }
                FMeasurementTime = value;
            }
        }
        
        public bool UseFullTraceBuffer = true;  // if true, therefore measurement time does not have to be set.
        /// <summary>
        /// Only stored and restored in this class; no other method here reads it.
        /// </summary>
        public bool AutoFit = true;

        /// <summary>
        /// Selects which of the three groups below (BitPattern, Simple, Custom) the trigger methods
        /// read. For any other value those methods return their defaults.
        /// </summary>
        public TraceTriggerType TraceTriggerType;

        /// <summary>
        /// The source decides how the variable is located: ObjectDictionary uses Index/SubIndex,
        /// and SpecialMemoryAccessObjects uses Address.
        /// </summary>
        public TraceTriggerSource BitPatternSource;
        public string BitPatternSourceName = String.Empty;
        /// <summary>
        /// Not saved by SaveToXml; Valid overwrites it from the device entry. It limits the mask
        /// width in TriggerMask and picks the comparison width in GetCondition.
        /// </summary>
        public ODDataType BitPatternDataType = ODDataType.INT32;
        public string BitPatternIndex = String.Empty;
        public string BitPatternSubIndex = String.Empty;
        public string BitPatternAddress = String.Empty;
        /// <summary>
        /// One character per bit, most significant first, so the last character is bit 0. 'X' means
        /// don't care, '1' is a compared bit that must be 1, and any other character is a compared
        /// bit that must be 0. The all-'X' default gives mask 0.
        /// </summary>
        public string BitPatternBitString = new string('X', 32);

        public TraceTriggerSource SimpleSource;
        public string SimpleSourceName = String.Empty;
        /// <summary>
        /// Not saved either; Valid overwrites it from the device entry before GetCondition uses it.
        /// </summary>
        public ODDataType SimpleDataType = ODDataType.INT32;
        public string SimpleIndex = String.Empty;
        public string SimpleSubIndex = String.Empty;
        public string SimpleAddress = String.Empty;
        /// <summary>
        /// Raw threshold value. For a REAL32 variable only the low 32 bits are used and they hold
        /// the float's bit image (see SetSimpleThresholdAsReal32).
        /// </summary>
        public long SimpleThreshold;
        public TraceTriggerOperator SimpleOperator = TraceTriggerOperator.Equal;
        /// <summary>
        /// Only stored and restored here; it records which representation was used to enter the
        /// threshold.
        /// </summary>
        public Representation SimpleUsedRepForThreshold;

        /// <summary>
        /// Stores p through the AsUInt32 view of UInt32SingleUnion. GetSimpleThresholdAsReal32
        /// reverses this, and Valid uses that reverse when the simple variable is REAL32.
        /// </summary>
        public void SetSimpleThresholdAsReal32(float p)
        {
            UInt32SingleUnion unionObject = new UInt32SingleUnion(p);
            SimpleThreshold = unionObject.AsUInt32;
        }

        /// <summary>
        /// The (UInt32) cast keeps only the low 32 bits of SimpleThreshold before they are read
        /// back through the AsSingle view.
        /// </summary>
        public float GetSimpleThresholdAsReal32()
        {
            UInt32SingleUnion unionObject = new UInt32SingleUnion((UInt32)SimpleThreshold);
            return unionObject.AsSingle;
        }

        /// <summary>
        /// Custom comparison group. Unlike the bit pattern, its bit string only selects which bits
        /// are compared, while CustomThreshold supplies the value.
        /// </summary>
        public TraceTriggerSource CustomSource;
        public string CustomSourceName = "";
        public ODDataType CustomDataType = ODDataType.INT32;
        public string CustomIndex = "";
        public string CustomSubIndex = "";
        public string CustomAddress = "";
        /// <summary>
        /// The all-'0' default selects no bits, so TriggerMask returns 0 for an unchanged custom
        /// setup.
        /// </summary>
        public string CustomBitString = "00000000000000000000000000000000";
        public TraceTriggerOperator CustomOperator = TraceTriggerOperator.Equal;
        /// <summary>
        /// Valid rejects a REAL32 variable for the custom trigger, so this always holds an integer
        /// value when it is used.
        /// </summary>
        public long CustomThreshold;
        public Representation CustomUsedRepForThreshold;

        /// <summary>
        /// The trace is needed by Set, Valid and GetCondition, which dereference it.
        /// </summary>
        public TraceOfflineCfg(DTrace DTrace)
        {
            this.DTrace = DTrace;
        }

        /// <summary>
        /// Appends one row of ControlID, Name and Value, so the table must have those three
        /// columns. A row with the same Name is never replaced, only added again.
        /// </summary>
        private void Set(DataTable tbl, String Name, string Value)
        {
            DataRow NewRow = tbl.NewRow();
            NewRow.BeginEdit();
            NewRow["ControlID"] = DTrace.ID;
            NewRow["Name"] = Name;
            NewRow["Value"] = Value;
            NewRow.EndEdit();
            tbl.Rows.Add(NewRow);

            // AcceptChanges on the row just added marks it Unchanged instead of Added, so the
            // table does not list it as a pending insert.
            tbl.Rows[tbl.Rows.Count - 1].AcceptChanges();
        }

        /// <summary>
        /// Writes one row per persisted setting. Floats go through CTool.ToString, enums are
        /// written as member names and bools as "True"/"False". BitPatternDataType, SimpleDataType
        /// and CustomDataType are not written; Valid derives them again from the device.
        /// </summary>
        public void SaveToXml(DataTable tbl)
        {
            Set(tbl, "TraceTriggerFiredType", TraceTriggerFiredType.ToString());
            Set(tbl, "PreTrigger", CTool.ToString(FPreTrigger));
            Set(tbl, "PostTrigger", CTool.ToString(FPostTrigger));
            Set(tbl, "SamplingTime", CTool.ToString(FSamplingTime));
            Set(tbl, "MeasurementTime", CTool.ToString(FMeasurementTime));
            Set(tbl, "UseFullTraceBuffer", UseFullTraceBuffer.ToString());
            Set(tbl, "AutoFit", AutoFit.ToString());
            Set(tbl, "TraceTriggerType", TraceTriggerType.ToString());
            Set(tbl, "BitPatternSource", BitPatternSource.ToString());
            Set(tbl, "BitPatternSourceName", BitPatternSourceName.ToString());
            Set(tbl, "BitPatternIndex", BitPatternIndex.ToString());
            Set(tbl, "BitPatternSubIndex", BitPatternSubIndex.ToString());
            Set(tbl, "BitPatternAddress", BitPatternAddress.ToString());
            Set(tbl, "BitPatternBitString", BitPatternBitString.ToString());
            Set(tbl, "SimpleSource", SimpleSource.ToString());
            Set(tbl, "SimpleSourceName", SimpleSourceName.ToString());
            Set(tbl, "SimpleIndex", SimpleIndex.ToString());
            Set(tbl, "SimpleSubIndex", SimpleSubIndex.ToString());
            Set(tbl, "SimpleAddress", SimpleAddress.ToString());
            Set(tbl, "SimpleOperator", SimpleOperator.ToString());
            Set(tbl, "SimpleThreshold", SimpleThreshold.ToString());
            Set(tbl, "SimpleUsedRepForThreshold", SimpleUsedRepForThreshold.ToString());
            Set(tbl, "CustomSource", CustomSource.ToString());
            Set(tbl, "CustomSourceName", CustomSourceName.ToString());
            Set(tbl, "CustomIndex", CustomIndex.ToString());
            Set(tbl, "CustomSubIndex", CustomSubIndex.ToString());
            Set(tbl, "CustomAddress", CustomAddress.ToString());
            Set(tbl, "CustomBitString", CustomBitString.ToString());
            Set(tbl, "CustomOperator", CustomOperator.ToString());
            Set(tbl, "CustomThreshold", CustomThreshold.ToString());
            Set(tbl, "CustomUsedRepForThreshold", CustomUsedRepForThreshold.ToString());

            // Module and version go last. OpenFromXml reads them into the backing fields, so
            // TraceName and the condition table follow the loaded values.
            Set(tbl, "TraceModul", CTool.ToString(TraceModul));
            Set(tbl, "TraceVersion", CTool.ToString(TraceVersion));
        }

        /// <summary>
        /// A missing Name yields "", which OpenFromXml takes as "keep the current value" for
        /// non-string settings.
        /// </summary>
        private string Get(DataTable tbl, string Name)
        {
            int i = CTool.Locate(tbl, "Name", Name);
            if (i >= 0)
                return CTool.ToString(tbl.Rows[i]["Value"]);
            else
                return "";
        }

        /// <summary>
        /// Reads back what SaveToXml wrote. A missing or empty entry leaves numeric, bool and enum
        /// settings unchanged, but string settings are always overwritten, with "" when missing.
        /// Enum.Parse throws on an unknown member name. Convert.ToInt64 and int.Parse throw on
        /// non-integer text.
        /// </summary>
        public void OpenFromXml(DataTable tbl)
        {
            String Result = Get(tbl, "TraceTriggerFiredType");
            if (Result != "")
                TraceTriggerFiredType = (TraceTriggerFiredType)Enum.Parse(typeof(TraceTriggerFiredType), Result);

            Result = Get(tbl, "PreTrigger");
            if (Result != "")
                FPreTrigger = CTool.ToSingle(Result);

            Result = Get(tbl, "PostTrigger");
            if (Result != "")
                FPostTrigger = CTool.ToSingle(Result);

            Result = Get(tbl, "SamplingTime");
            if (Result != "")
                FSamplingTime = CTool.ToSingle(Result);

            Result = Get(tbl, "MeasurementTime");
            if (Result != "")
                FMeasurementTime = CTool.ToSingle(Result);

            Result = Get(tbl, "UseFullTraceBuffer");
            if (Result != "")
                UseFullTraceBuffer = CTool.ToBool(Result);

            Result = Get(tbl, "AutoFit");
            if (Result != "")
                AutoFit = CTool.ToBool(Result);

            Result = Get(tbl, "TraceTriggerType");
            if (Result != "")
                TraceTriggerType = (TraceTriggerType)Enum.Parse(typeof(TraceTriggerType), Result);

            Result = Get(tbl, "BitPatternSource");
            if (Result != "")
                BitPatternSource = (TraceTriggerSource)Enum.Parse(typeof(TraceTriggerSource), Result);

            // Assigned without an empty check: a missing row clears the field to "". A cleared bit
            // string is later padded by Valid to 32 '0' characters, so every bit within the data
            // type width is compared against 0.
            BitPatternSourceName = Get(tbl, "BitPatternSourceName");
            BitPatternIndex = Get(tbl, "BitPatternIndex");
            BitPatternSubIndex = Get(tbl, "BitPatternSubIndex");
            BitPatternAddress = Get(tbl, "BitPatternAddress");
            BitPatternBitString = Get(tbl, "BitPatternBitString");

            Result = Get(tbl, "SimpleSource");
            // This rename has to happen before the empty check and Enum.Parse, because it changes
            // the text that is parsed.
            if (Result == "FirmwareSymbols") //Because of the version change from 1.4 to 1.5.
                Result = "SpecialMemoryAccessObjects";
            if (Result != "")
                SimpleSource = (TraceTriggerSource)Enum.Parse(typeof(TraceTriggerSource), Result);

            SimpleSourceName = Get(tbl, "SimpleSourceName");
            SimpleIndex = Get(tbl, "SimpleIndex");
            SimpleSubIndex = Get(tbl, "SimpleSubIndex");
            SimpleAddress = Get(tbl, "SimpleAddress");

            Result = Get(tbl, "SimpleOperator");
            if (Result != "")
                SimpleOperator = (TraceTriggerOperator)Enum.Parse(typeof(TraceTriggerOperator), Result);

            Result = Get(tbl, "SimpleThreshold");
            // The stored text must be a plain integer. For a REAL32 simple variable it is the
            // float's bit image written as a number.
            if (Result != "")
                SimpleThreshold = Convert.ToInt64(Result);

            Result = Get(tbl, "SimpleUsedRepForThreshold");
            if (Result != "")
                SimpleUsedRepForThreshold = (Representation)Enum.Parse(typeof(Representation), Result);

            Result = Get(tbl, "CustomSource");
            if (Result == "FirmwareSymbols") //Because of the version change from 1.4 to 1.5.
                Result = "SpecialMemoryAccessObjects";
            if (Result != "")
                CustomSource = (TraceTriggerSource)Enum.Parse(typeof(TraceTriggerSource), Result);

            CustomSourceName = Get(tbl, "CustomSourceName");
            CustomIndex = Get(tbl, "CustomIndex");
            CustomSubIndex = Get(tbl, "CustomSubIndex");
            CustomAddress = Get(tbl, "CustomAddress");
            CustomBitString = Get(tbl, "CustomBitString");

            Result = Get(tbl, "CustomOperator");
            if (Result != "")
                CustomOperator = (TraceTriggerOperator)Enum.Parse(typeof(TraceTriggerOperator), Result);

            Result = Get(tbl, "CustomThreshold");
            if (Result != "")
                CustomThreshold = Convert.ToInt64(Result);

            Result = Get(tbl, "CustomUsedRepForThreshold");
            if (Result != "")
                CustomUsedRepForThreshold = (Representation)Enum.Parse(typeof(Representation), Result);

            // The default traceVersion of 3 stays in place when the table has no TraceVersion row.
            Result = Get(tbl, "TraceModul");
            if (Result != "")
                traceModul = int.Parse(Result);

            Result = Get(tbl, "TraceVersion");
            if (Result != "")
                traceVersion = int.Parse(Result);
        }
        
        /// <summary>
        /// Delegates unchanged, so every data type GetDSPThreshold handles is accepted, REAL32
        /// included.
        /// </summary>
        public static long GetSimpleThresholdDSPValue(string value, Representation rep, DTrace trace, TraceTriggerSource source, string index, string subIndex, string address)
        {
            return GetDSPThreshold(value, rep, trace, source, index, subIndex, address);
        }

        /// <summary>
        /// The extra data type lookup exists only to refuse REAL32 with an ArgumentException before
        /// conversion. For a source other than the two handled cases, datatype stays VISIBLE_STRING
        /// and the call goes on to GetDSPThreshold.
        /// </summary>
        public static long GetCustomThresholdDSPValue(string value, Representation rep, DTrace trace, TraceTriggerSource source, string index, string subIndex, string address)
        {
            ODDataType datatype = ODDataType.VISIBLE_STRING;
            switch (source)
            {
                case TraceTriggerSource.ObjectDictionary:
                    // Rows[0] throws if no entry matches the index and subindex, so the variable
                    // must exist on the device.
                    DataRow row = trace.GetDevice().ObjectDictionary.Select(index, subIndex).Rows[0];
                    datatype = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(row["datatype"]));
                    break;
                case TraceTriggerSource.SpecialMemoryAccessObjects:
                    DataRow SMADataRow = trace.GetDevice().SpecialMemoryAccessObjects.Select(address).Rows[0];
                    datatype = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(SMADataRow["datatype"]));
                    break;
            }

            if (datatype == ODDataType.REAL32)
                throw new ArgumentException("Real32 type not supported using custom trigger!");

            return GetDSPThreshold(value, rep, trace, source, index, subIndex, address);
        }

        /// <summary>
        /// Converts threshold text into the raw long sent as trigger value. First it resolves the
        /// entry, data type and scale from the source: the dictionary's scaling value for
        /// ObjectDictionary, 1 for SpecialMemoryAccessObjects. Then it parses value according to
        /// rep. Any other data type, including VISIBLE_STRING when the source matches neither case,
        /// yields 0. Dictionary entries are finally checked against their range with
        /// CTool.CheckRange, while special memory entries skip that check.
        /// </summary>
        private static long GetDSPThreshold(string value, Representation rep, DTrace trace, TraceTriggerSource source, string index, string subIndex, string address)
        {
            DataRow row = null;
            ODDataType datatype = ODDataType.VISIBLE_STRING;
            double scale = 0d;
            switch (source)
            {
                case TraceTriggerSource.ObjectDictionary:
                    row = trace.GetDevice().ObjectDictionary.Select(index, subIndex).Rows[0];
                    datatype = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(row["datatype"]));
                    scale = trace.GetDevice().ObjectDictionary.GetScalingValue(index, subIndex);
                    break;
                case TraceTriggerSource.SpecialMemoryAccessObjects:
                    row = trace.GetDevice().SpecialMemoryAccessObjects.Select(address).Rows[0];
                    datatype = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(row["datatype"]));
                    scale = 1d;
                    break;
            }

            long th = 0;
            switch (datatype)
            {
                case ODDataType.INT8:
                case ODDataType.UNSIGNED8:
                case ODDataType.INT16:
                case ODDataType.UNSIGNED16:
                case ODDataType.INT32:
                case ODDataType.UNSIGNED32:
                    switch (rep)
                    {
                        case Representation.Dec:
                            th = long.Parse(CTool.DecToDec(value, datatype.ToString()));
                            break;
                        case Representation.Hex:
                            th = long.Parse(CTool.HexToDec(value, datatype.ToString()));
                            break;
                        case Representation.Scaled:
                            th = CTool.ToInt64(CTool.GetDSPValue(value, Representation.Scaled, datatype, scale));
                            break;
                    }
                    break;
                case ODDataType.REAL32:
                    switch (rep)
                    {
                        case Representation.Dec:
                            // Dec text is parsed as a float and stored through the AsUInt32 view,
                            // matching SetSimpleThresholdAsReal32.
                            UInt32SingleUnion unionObject = new UInt32SingleUnion(CTool.ToSingle(value));
                            th = unionObject.AsUInt32;
                            break;
                        case Representation.Hex:
                            // Hex text is taken as the 32-bit image itself, and a "0x" prefix
                            // makes the parse fail. For example, "3F800000" gives 1065353216.
                            th = UInt32.Parse(value, NumberStyles.AllowHexSpecifier);
                            break;
                        case Representation.Scaled:
                            UInt32SingleUnion scaled = new UInt32SingleUnion(CTool.ToSingle(CTool.GetDSPValue(value, Representation.Scaled, datatype, scale)));
                            th = scaled.AsUInt32;
                            break;
                    }
                    break;
                default:
                    break;
            }

            // The range check runs only for dictionary entries, whose row carries the limits. For
            // REAL32 the bit image is turned back into a float first, so the check sees the number
            // and not its bits.
            switch (source)
            {
                case TraceTriggerSource.ObjectDictionary:
                    switch (datatype)
                    {
                        case ODDataType.INT8:
                        case ODDataType.UNSIGNED8:
                        case ODDataType.INT16:
                        case ODDataType.UNSIGNED16:
                        case ODDataType.INT32:
                        case ODDataType.UNSIGNED32:
                            CTool.CheckRange(row, CTool.ToString(th));
                            break;
                        case ODDataType.REAL32:
                            UInt32SingleUnion unionObject = new UInt32SingleUnion((UInt32)th);
                            CTool.CheckRange(row, CTool.ToString(unionObject.AsSingle));
                            break;
                    }

                    break;
                case TraceTriggerSource.SpecialMemoryAccessObjects:
                    break;
            }

            return th;
        }

        /// <summary>
        /// Checks the active trigger, throwing on the first problem, and returns the variable's
        /// data type. It changes state: it pads both bit strings and overwrites the *DataType field
        /// of the active group. Call it before TriggerMask, Threshold or GetCondition, because
        /// those methods rely on the padded strings and the refreshed data types.
        /// </summary>
        public ODDataType Valid()
        {
            if (!UseFullTraceBuffer && FMeasurementTime <= 0.0f)
            {
                throw new Exception("Measurement Time value should be greater than zero!");
            }

            ODDataType datatype = ODDataType.VISIBLE_STRING;
            string val;
            double lowerlimit = 0;
            double upperlimit = 0;

            // Bit strings longer than 32 characters are refused, because the mask and threshold
            // loops index exactly 32 positions.
            if (BitPatternBitString.Length > 32)
                throw new Exception("Length of bitstring of bit pattern higher than 32.");
            // Left-pads with '0' to exactly 32 characters. Since the string is most significant
            // first, the new characters become high bits: "1X" becomes 30 '0' characters followed
            // by "1X".
            for (int i = BitPatternBitString.Length; i < 32; i++)
                BitPatternBitString = "0" + BitPatternBitString;

            if (CustomBitString.Length > 32)
                throw new Exception("Length of bitstring of custom pattern higher than 32.");
            for (int i = CustomBitString.Length; i < 32; i++)
                CustomBitString = "0" + CustomBitString;

            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    // Only the data type is refreshed for the bit pattern; it has no threshold
                    // range check. Rows[0] throws if the entry is not found.
                    switch (BitPatternSource)
                    {
                        case TraceTriggerSource.ObjectDictionary:
                            val = CTool.ToString(DTrace.GetDevice().ObjectDictionary.Select(BitPatternIndex, BitPatternSubIndex).Rows[0]["datatype"].ToString());
                            BitPatternDataType = (ODDataType)Enum.Parse(typeof(ODDataType), val);
                            break;
                        case TraceTriggerSource.SpecialMemoryAccessObjects:
                            val = CTool.ToString(DTrace.GetDevice().SpecialMemoryAccessObjects.Select(BitPatternAddress).Rows[0]["datatype"].ToString());
                            BitPatternDataType = (ODDataType)Enum.Parse(typeof(ODDataType), val);
                            break;
                    }
                    datatype = BitPatternDataType;
                    break;
                case TraceTriggerType.Simple:
                    switch (SimpleSource)
                    {
                        case TraceTriggerSource.ObjectDictionary:
                            // Dictionary entries supply their own lowlimit and highlimit columns,
                            // which are converted to double for the comparison below.
                            DataTable simpleTbl = DTrace.GetDevice().ObjectDictionary.Select(SimpleIndex, SimpleSubIndex);
                            val = CTool.ToString(simpleTbl.Rows[0]["datatype"].ToString());
                            SimpleDataType = (ODDataType)Enum.Parse(typeof(ODDataType), val);
                            lowerlimit = CTool.ToDouble(CTool.ToString(simpleTbl.Rows[0]["lowlimit"]));
                            upperlimit = CTool.ToDouble(CTool.ToString(simpleTbl.Rows[0]["highlimit"]));
                            break;
                        case TraceTriggerSource.SpecialMemoryAccessObjects:
                            val = CTool.ToString(DTrace.GetDevice().SpecialMemoryAccessObjects.Select(SimpleAddress).Rows[0]["datatype"].ToString());
                            SimpleDataType = (ODDataType)Enum.Parse(typeof(ODDataType), val);
                            // Special memory entries have no limit columns, so the range of the
                            // data type itself is used, with dedicated float bounds for REAL32.
                            if (SimpleDataType == ODDataType.REAL32)
                            {
                                lowerlimit = CTool.MinValueOfReal32();
                                upperlimit = CTool.MaxValueOfReal32();
                            }
                            else
                            {
                                lowerlimit = CTool.MinValueOfDataType(SimpleDataType.ToString());
                                upperlimit = CTool.MaxValueOfDataType(SimpleDataType.ToString());
                            }
                            break;
                    }
                    datatype = SimpleDataType;
                    
                    double threshold = 0;

                    // A REAL32 threshold is stored as its bit image, so it is turned back into a
                    // float before comparing with the limits. Comparing the raw integer would test
                    // the bits, not the value.
                    if (datatype == ODDataType.REAL32)
                    {
                        threshold = GetSimpleThresholdAsReal32();
                    }
                    else
                    {
                        threshold = SimpleThreshold;
                    }

                    // Both limits are inclusive: a threshold equal to lowlimit or highlimit
                    // passes.
                    if (threshold < lowerlimit)
                        throw new Exception("Threshold of Simple Comparison is lower than low limit");

                    if (threshold > upperlimit)
                        throw new Exception("Threshold of Simple Comparison is higher than high limit");

                    break;
                case TraceTriggerType.Custom:
                    switch (CustomSource)
                    {
                        case TraceTriggerSource.ObjectDictionary:
                            DataTable customTbl = DTrace.GetDevice().ObjectDictionary.Select(CustomIndex, CustomSubIndex);
                            val = CTool.ToString(customTbl.Rows[0]["datatype"].ToString());
                            CustomDataType = (ODDataType)Enum.Parse(typeof(ODDataType), val);
                            lowerlimit = CTool.ToDouble(CTool.ToString(customTbl.Rows[0]["lowlimit"]));
                            upperlimit = CTool.ToDouble(CTool.ToString(customTbl.Rows[0]["highlimit"]));
                            break;
                        case TraceTriggerSource.SpecialMemoryAccessObjects:
                            // Special memory custom variables get fixed limits of -2147483648 to
                            // 4294967295 whatever their data type, so that any signed or unsigned
                            // 32-bit value passes.
                            lowerlimit = Int32.MinValue;
                            upperlimit = uint.MaxValue;
                            val = CTool.ToString(DTrace.GetDevice().SpecialMemoryAccessObjects.Select(CustomAddress).Rows[0]["datatype"].ToString());
                            CustomDataType = (ODDataType)Enum.Parse(typeof(ODDataType), val);
                            break;
                    }

                    datatype = CustomDataType;

                    // Applies to both sources: a custom comparison on a float variable is refused
                    // even though the condition table has REAL32 codes.
                    if (datatype == ODDataType.REAL32)
                        throw new Exception("Datatype not supported!");

                    if (CustomThreshold < lowerlimit)
                        throw new Exception("Threshold of Custom Comparison is lower than low limit");

                    if (CustomThreshold > upperlimit)
                        throw new Exception("Threshold of Custom Comparison is higher than high limit");
                    break;
            }
            //Check if triggercondition could be calculated
            GetCondition();

            // VISIBLE_STRING is returned when TraceTriggerType matches none of the three cases.
            return datatype;
        }

        /// <summary>
        /// Returns the source of the active group, or ObjectDictionary when TraceTriggerType
        /// matches none of the cases.
        /// </summary>
        public TraceTriggerSource TriggerSource()
        {
            TraceTriggerSource source = TraceTriggerSource.ObjectDictionary;
            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    source = BitPatternSource;
                    break;
                case TraceTriggerType.Simple:
                    source = SimpleSource;
                    break;
                case TraceTriggerType.Custom:
                    source = CustomSource;
                    break;
            }
            return source;
        }

        /// <summary>
        /// Drops the first two characters of index and subindex and appends "00": "0x6064" and
        /// "0x00" give "6064" + "00" + "00" = "60640000". An index or subindex shorter than two
        /// characters, such as the "" left by OpenFromXml when a row is missing, makes Remove
        /// throw. The result is "" when no case matches.
        /// </summary>
        public string IndexSubindexForTrigger()
        {
            string indexSubindex = "";
            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    indexSubindex = BitPatternIndex.Remove(0, 2) + BitPatternSubIndex.Remove(0, 2) + "00";
                    break;
                case TraceTriggerType.Simple:
                    indexSubindex = SimpleIndex.Remove(0, 2) + SimpleSubIndex.Remove(0, 2) + "00";
                    break;
                case TraceTriggerType.Custom:
                    indexSubindex = CustomIndex.Remove(0, 2) + CustomSubIndex.Remove(0, 2) + "00";
                    break;
            }
            return indexSubindex;
        }

        /// <summary>
        /// Parses the active group's address text as hex through CTool.HexToUInt64. It returns 0
        /// when TraceTriggerType matches none of the cases.
        /// </summary>
        public UInt32 AddressForTrigger()
        {
            UInt32 address = 0;
            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    address = CTool.HexToUInt64(BitPatternAddress);
                    break;
                case TraceTriggerType.Simple:
                    address = CTool.HexToUInt64(SimpleAddress);
                    break;
                case TraceTriggerType.Custom:
                    address = CTool.HexToUInt64(CustomAddress);
                    break;
            }
            return address;
        }

        /// <summary>
        /// Builds the comparison mask: bit i comes from character 31 - i of the bit string, so the
        /// strings must be exactly 32 characters long, as Valid makes them. Bits at or above
        /// CTool.GetLength of the data type are left out.
        /// </summary>
        public UInt32 TriggerMask()
        {
            UInt32 mask = 0;
            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    for (int i = 0; i < 32; i++)
                    {
                        // Every character other than 'X' is compared. For example, a string ending
                        // in "10" with the rest 'X' sets bits 1 and 0, so the mask is 3.
                        if (BitPatternBitString[31 - i] != 'X' && i < CTool.GetLength(BitPatternDataType))
                            mask += Convert.ToUInt32(Math.Pow(2, i));
                    }
                    break;
                case TraceTriggerType.Simple:
                    // 4294967295 is 0xFFFFFFFF, so all 32 bits take part in a simple comparison.
                    mask = 4294967295;
                    break;
                case TraceTriggerType.Custom:
                    for (int i = 0; i < 32; i++)
                    {
                        // For the custom trigger only '1' sets a mask bit, so the custom bit
                        // string selects bits rather than a value. The width limit is taken from
                        // CustomDataType.
                        if (CustomBitString[31 - i] == '1' && i < CTool.GetLength(CustomDataType))
                            mask += Convert.ToUInt32(Math.Pow(2, i));
                    }
                    break;
            }
            return mask;
        }

        /// <summary>
        /// For the bit pattern, the threshold is the sum of 2^i for every '1' at position 31 - i,
        /// and the mask does not affect it: a string ending in "X10" gives 2. Simple and custom
        /// return their stored raw thresholds.
        /// </summary>
        public Int64 Threshold()
        {
            Int64 threshold = 0;
            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    for (int i = 0; i < 32; i++)
                    {
                        if (BitPatternBitString[31 - i] == '1')
                            threshold += Convert.ToInt64(Math.Pow(2, i));
                    }
                    break;
                case TraceTriggerType.Simple:
                    threshold = SimpleThreshold;
                    break;
                case TraceTriggerType.Custom:
                    threshold = CustomThreshold;
                    break;
            }
            return threshold;
        }

        /// <summary>
        /// Returns the TraceTriggerCondition code as a number for the active group, using the
        /// version taken from the owning trace's configuration. It throws when that version or the
        /// data type/operator pair has no code.
        /// </summary>
        public UInt16 GetCondition()
        {
            // EQUAL_TYPE8 (20) is returned unchanged when TraceTriggerType matches none of the
            // cases.
            TraceTriggerCondition resultCondition = TraceTriggerCondition.EQUAL_TYPE8;
            int version = DTrace.TraceOfflineCfg.TraceVersion;
            switch (TraceTriggerType)
            {
                case TraceTriggerType.BitPattern:
                    // The bit pattern always compares for equality under its mask. INT8 and
                    // UNSIGNED8 are passed as INT16, so both tables give EQUAL_TYPE16 instead of
                    // throwing for INT8 under version 2.
                    resultCondition = CalcCondition(BitPatternDataType == ODDataType.INT8 || BitPatternDataType == ODDataType.UNSIGNED8 ? ODDataType.INT16 : BitPatternDataType, TraceTriggerOperator.Equal, version);
                    break;
                case TraceTriggerType.Simple:
                    resultCondition = CalcCondition(SimpleDataType, SimpleOperator, version);
                    break;
                case TraceTriggerType.Custom:
                    resultCondition = CalcCondition(CustomDataType, CustomOperator, version);
                    break;
            }
            return (UInt16)resultCondition;
        }

        /// <summary>
        /// Inverse of CalcCondition: it reduces a condition code to its operator and discards the
        /// data type. A value that is not a defined member throws NotSupportedException.
        /// </summary>
        public static TraceTriggerOperator CalcOperator(TraceTriggerCondition condition)
        {
            switch (condition)
            {
                case TraceTriggerCondition.LESS_THAN_INT16:
                case TraceTriggerCondition.LESS_THAN_INT32:
                case TraceTriggerCondition.LESS_THAN_UINT16:
                case TraceTriggerCondition.LESS_THAN_UINT32:
                case TraceTriggerCondition.LESS_THAN_REAL32:
                case TraceTriggerCondition.LESS_THAN_INT8://Trigger Version 3
                case TraceTriggerCondition.LESS_THAN_UINT8://Trigger Version 3
                    return TraceTriggerOperator.Less;

                case TraceTriggerCondition.GREATER_THAN_INT16:
                case TraceTriggerCondition.GREATER_THAN_INT32:
                case TraceTriggerCondition.GREATER_THAN_UINT16:
                case TraceTriggerCondition.GREATER_THAN_UINT32:
                case TraceTriggerCondition.GREATER_THAN_REAL32:
                case TraceTriggerCondition.GREATER_THAN_INT8://Trigger Version 3
                case TraceTriggerCondition.GREATER_THAN_UINT8://Trigger Version 3
                    return TraceTriggerOperator.Greater;


                case TraceTriggerCondition.EQUAL_TYPE16:
                case TraceTriggerCondition.EQUAL_TYPE32:
                case TraceTriggerCondition.EQUAL_REAL32:
                case TraceTriggerCondition.EQUAL_TYPE8://Trigger Version 3
                    return TraceTriggerOperator.Equal;

                case TraceTriggerCondition.NOT_EQUAL_TYPE16:
                case TraceTriggerCondition.NOT_EQUAL_TYPE32:
                case TraceTriggerCondition.NOT_EQUAL_REAL32:
                case TraceTriggerCondition.NOT_EQUAL_TYPE8://Trigger Version 3
                    return TraceTriggerOperator.NotEqual;

                default:
                    throw new NotSupportedException("Bad condition!");

            }
        }

        /// <summary>
        /// Maps data type and operator to a condition code for trace version ver. Version 2 has no
        /// unsigned or 8-bit codes: unsigned types fall back to the signed INT16/INT32 or
        /// TYPE16/TYPE32 codes, and INT8 and REAL32 throw. Versions 3 and 4 share the full table;
        /// for example, UNSIGNED16 with Less gives LESS_THAN_UINT16 (8) there but LESS_THAN_INT16
        /// (0) under version 2. Any other version throws NotSupportedException.
        /// </summary>
        private static TraceTriggerCondition CalcCondition(ODDataType dataType, TraceTriggerOperator op, int ver)
        {
            switch (ver)
            {
                case 2:
                    switch (op)
                    {
                        case TraceTriggerOperator.Equal:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.EQUAL_TYPE16;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.EQUAL_TYPE16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.EQUAL_TYPE16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.EQUAL_TYPE32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.EQUAL_TYPE32;
                                case ODDataType.REAL32:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                            }
                            break;
                        case TraceTriggerOperator.NotEqual:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE16;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE32;
                                case ODDataType.REAL32:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                            }
                            break;
                        case TraceTriggerOperator.Less:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.LESS_THAN_INT16;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.LESS_THAN_INT16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.LESS_THAN_INT16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.LESS_THAN_INT32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.LESS_THAN_INT32;
                                case ODDataType.REAL32:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                            }
                            break;
                        case TraceTriggerOperator.Greater:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.GREATER_THAN_INT16;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.GREATER_THAN_INT16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.GREATER_THAN_INT16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.GREATER_THAN_INT32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.GREATER_THAN_INT32;
                                case ODDataType.REAL32:
                                    throw new Exception("This trigger condition is not supported by current firmware!");
                            }
                            break;
                        default:
                            throw new Exception("Unkown trigger operator");
                    }
                    break;
                    
                case 3:
                case 4:
                    switch (op)
                    {
                        case TraceTriggerOperator.Equal:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    return TraceTriggerCondition.EQUAL_TYPE8;
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.EQUAL_TYPE8;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.EQUAL_TYPE16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.EQUAL_TYPE16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.EQUAL_TYPE32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.EQUAL_TYPE32;
                                case ODDataType.REAL32:
                                    return TraceTriggerCondition.EQUAL_REAL32;
                            }
                            break;
                        case TraceTriggerOperator.NotEqual:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE8;
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE8;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.NOT_EQUAL_TYPE32;
                                case ODDataType.REAL32:
                                    return TraceTriggerCondition.NOT_EQUAL_REAL32;
                            }
                            break;
                        case TraceTriggerOperator.Less:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    return TraceTriggerCondition.LESS_THAN_INT8;
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.LESS_THAN_UINT8;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.LESS_THAN_INT16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.LESS_THAN_UINT16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.LESS_THAN_INT32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.LESS_THAN_UINT32;
                                case ODDataType.REAL32:
                                    return TraceTriggerCondition.LESS_THAN_REAL32;
                            }
                            break;
                        case TraceTriggerOperator.Greater:
                            switch (dataType)
                            {
                                case ODDataType.INT8:
                                    return TraceTriggerCondition.GREATER_THAN_INT8;
                                case ODDataType.UNSIGNED8:
                                    return TraceTriggerCondition.GREATER_THAN_UINT8;
                                case ODDataType.INT16:
                                    return TraceTriggerCondition.GREATER_THAN_INT16;
                                case ODDataType.UNSIGNED16:
                                    return TraceTriggerCondition.GREATER_THAN_UINT16;
                                case ODDataType.INT32:
                                    return TraceTriggerCondition.GREATER_THAN_INT32;
                                case ODDataType.UNSIGNED32:
                                    return TraceTriggerCondition.GREATER_THAN_UINT32;
                                case ODDataType.REAL32:
                                    return TraceTriggerCondition.GREATER_THAN_REAL32;
                            }
                            break;
                        default:
                            throw new Exception("Unkown trigger operator");
                    }
                    break;
                default:
                    throw new NotSupportedException(String.Format(DDevice.TraceVersionNotSupported, ver));
			}
            // Reached when the data type is none of the seven listed, for example VISIBLE_STRING:
            // the inner switch breaks out without returning.
            throw new Exception("Internal error!");
        }

        /// <summary>
        /// Copies cfg into this instance by saving it to a fresh table and loading that table. So
        /// only persisted settings are copied, string fields come across exactly, and the data type
        /// fields keep this instance's values until Valid runs.
        /// </summary>
        public void Set(TraceOfflineCfg cfg)
        {
            DataTable tbl = new DataTable();
            // The column is named "controlID" while the Set helper writes "ControlID". DataTable
            // resolves the row indexer by falling back to a case-insensitive column name match.
            tbl.Columns.Add("controlID");
            tbl.Columns.Add("Name");
            tbl.Columns.Add("Value");
            tbl.AcceptChanges();
            cfg.SaveToXml(tbl);
            OpenFromXml(tbl);
        }

        /// <summary>
        /// Set only by OpenFromXml and the TraceName setter; it defaults to 0.
        /// </summary>
        private int traceModul;
        public int TraceModul { get { return traceModul; } }

        /// <summary>
        /// Defaults to 3, which selects the full condition table in CalcCondition.
        /// </summary>
        private int traceVersion = 3;
        public int TraceVersion { get { return traceVersion; } }
        
        /// <summary>
        /// The getter builds the name from module and version through DDevice and returns "" when
        /// that throws. The setter parses only a name that differs from the current one, so
        /// assigning the current name never throws, and a failed parse is rethrown with the
        /// rejected text in the message.
        /// </summary>
        public virtual string TraceName
        {
            get
            {
                try
                {
                    return DDevice.GetStringTraceName(traceModul, traceVersion);
                }
                catch
                {
                    return "";
                }
            }
            set
            {
                if (TraceName != value)
                {
                    try
                    {
                        DDevice.ParseTraceName(value, out traceModul, out traceVersion);
                    }
                    catch
                    {
                        throw new Exception(string.Format("Unrecognized Trace Name!\"{0}\"", value));
                    }
                }
            }
        }
    }
}
