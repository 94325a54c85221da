/*
 * Keeps one device's object dictionary as an in-memory DataTable of string columns keyed by a GUID
 * RowID. A second table holds group memberships, and a TBLHash maps each RowID and each
 * upper-cased index+subindex pair to a row position. Most single-row edits work the same way: lock
 * the table, edit and accept the row, keep the hash in step, recompute the display columns
 * (ValueRep, limit reps, unit) in SetScalingValuesAndUnit, then raise CollectionChanged after the
 * lock is released. Communication requests pass through three methods in turn. RequestPreProcessor
 * serves table-only requests, RequestProcessor marks rows Pending and fills bus requests, and
 * ResponseProcessor writes results and consistency states back. Packed 32-bit unit codes are
 * decoded into prefix, numerator and denominator symbols.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Data;

namespace RalveLin
{
	/// <summary>
	/// Two locks are used. tblTable guards the rows and tblHash, and tblGroups guards memberships.
	/// Methods that hold both always take tblTable first. Row positions in tblHash are only valid
	/// until rows are removed or reordered, so every such change rebuilds or adjusts the hash under
	/// the table lock.
	/// </summary>
	public class ObjectDictionary : Notifier, INotifyCollectionChanged
	{
    /// <summary>
    /// MakeLog runs Merge as a dry run that only builds the report text. Merge runs the same walk
    /// and also inserts membership rows.
    /// </summary>
    private enum MergeTask { MakeLog, Merge };
    /// <summary>
    /// Carries the dry-run report to OnMergeODGroup handlers. DoMerge starts false, so MergeODGroup
    /// applies the merge only when a handler sets it to true.
    /// </summary>
    public class MergeODGroupEventArgs : EventArgs
    {
      public bool DoMerge;
      public readonly string Log;
      public MergeODGroupEventArgs(string pLog)
      {
        Log = pLog;
      }
    }
    /// <summary>
    /// Raised by SetTable once for each extra copy of an index/subindex pair in an incoming table.
    /// Index and SubIndex arrive lower-cased.
    /// </summary>
    public class MultipleRowsEventArgs : EventArgs
    {
      public string Index { get; private set; }
      public string SubIndex { get; private set; }
      public string DeviceName { get; private set; }
      public MultipleRowsEventArgs(string deviceName, string index, string subIndex)
      {
        Index = index;
        SubIndex = subIndex;
        DeviceName = deviceName;
      }
    }
    public static string DefaultConsistency = "Inconsistent";
    public static ODDataType DefaultDataType = ODDataType.INT8; 
    public static ODAccessType DefaultAccessType = ODAccessType.RW;
    public static Representation DefaultRepresentation = Representation.Default;
    /// <summary>
    /// Static initializers run in textual order, before the static constructor, so this calls
    /// GetDefaultMinValue(INT8) and stores "-128". The next line stores "127" in the same way.
    /// </summary>
    public static string DefaultLowLimitRep = GetDefaultMinValue(ODDataType.INT8);
    public static string DefaultHighLimitRep = GetDefaultMaxValue(ODDataType.INT8);
    public static string DefaultUnit = "1";
		public static string DefaultDefaultValue = "0";
		public static float DefaultTimeout = 1.0f;
		public static float DefaultTimeoutAtBegin = 0.0f;
    public static float DefaultTimeoutAtEnd = 0.0f;
    /// <summary>
    /// May be null. The constructor and LoadFromXMLFile check for null before using it, and Merge
    /// reads Device.ID for new membership rows.
    /// </summary>
    public DDevice Device;
		
    /// <summary>
    /// Column names that follow RowID in tblTable, filled by the static constructor. Every one
    /// becomes a string column, so numbers, enums and flags are all stored as text.
    /// </summary>
    static string[] FFields;
    /// <summary>
    /// Field names reported by isNotUpdated. The match is exact and case-sensitive, so callers must
    /// use these spellings.
    /// </summary>
    static string[] FFieldsNotUpdated;

		/// <summary>
		/// The dictionary rows. The integer positions stored in tblHash index straight into Rows,
		/// so deleting or reordering rows without rebuilding the hash makes lookups return the
		/// wrong rows.
		/// </summary>
		DataTable tblTable;
		/// <summary>
		/// Columns of tblGroups. All three together form its primary key, so one row can belong to
		/// a given group only once per DeviceID. Adding a second identical membership raises
		/// ConstraintException.
		/// </summary>
		static string[] FGroupFields = new string[] { "GroupName", "DeviceID", "RowID" };
    DataTable tblGroups;
		/// <summary>
		/// Position index over tblTable, used by every lookup by RowID or index/subindex. It has to
		/// be cleared and refilled whenever row positions change.
		/// </summary>
		TBLHash tblHash;
    /// <summary>
    /// Static table of well-known entries. Each has a display name that is tried first and an
    /// index/subindex used as the fallback. It is filled once by the static constructor.
    /// </summary>
    private static Dictionary<EntryEnum, Entry> entries = new Dictionary<EntryEnum,Entry>();
    /// <summary>
    /// Virtual group that is never stored in tblGroups. SelectGroup returns a copy of the whole
    /// table for it, and GroupNames lists it first.
    /// </summary>
    public static string ALLGroup = "ALL";
    private enum EntryEnum
    {
      HWVersion,
      SWVersion,
      DeviceName
    }
    /// <summary>
    /// Names one row in a CollectionChanged event by its RowID plus the index and subindex it had
    /// when the event was raised.
    /// </summary>
    public class CollectionChangedItem
    {
      public CollectionChangedItem(string rowID, string index, string subIndex)
      {
        RowID = rowID;
        Index = index;
        SubIndex = subIndex;
      }
      public string RowID { get; private set; }
      public string Index { get; private set; }
      public string SubIndex { get; private set; }
    }
    /// <summary>
    /// The field-targeted attribute applies to the compiler-generated delegate field, so
    /// subscribers are left out when the object is serialized.
    /// </summary>
    [field: NonSerialized]
    public event NotifyCollectionChangedEventHandler CollectionChanged;
    /// <summary>
    /// Raises a single Remove event that carries every removed item. DeleteRow calls it once per
    /// batch, not once per row.
    /// </summary>
    protected void OnItemRemoved(List<CollectionChangedItem> items)
    {
      if (CollectionChanged != null)
        CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items));
    }
    /// <summary>
    /// Raises an Add event with a one-element list, as the collection-changed event arguments
    /// expect a list.
    /// </summary>
    protected void OnItemAdded(CollectionChangedItem item)
    {
      if (CollectionChanged != null)
        CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new List<CollectionChangedItem>() { item }));
    }
    /// <summary>
    /// Value-only changes pass the same item as old and new. UpdateRow passes different items when
    /// the index or subindex changed.
    /// </summary>
    protected void OnItemReplaced(CollectionChangedItem oldItem, CollectionChangedItem newItem)
    {
      if (CollectionChanged != null)
        CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, new List<CollectionChangedItem>() { oldItem }, new List<CollectionChangedItem>() { newItem }));
    }

    /// <summary>
    /// Returns the shared static array, not a copy. Writing into it changes the column list used by
    /// instances created afterwards.
    /// </summary>
    public static string[] Fields
		{
			get
			{
				return(FFields);
			}
		}

    public static string[] FieldsNotUpdated
    {
      get
      {
        return (FFieldsNotUpdated);
      }
    }

		/// <summary>
		/// Returns a full copy made under the lock, so callers can edit or bind it without touching
		/// the dictionary or invalidating tblHash.
		/// </summary>
		public DataTable Table 
		{
			get 
			{
				lock(tblTable)
				{
					return(tblTable.Copy());
				}
			}
		}

    /// <summary>
    /// Replaces every row with those of tbl. It first reports duplicate index/subindex pairs
    /// through multipleRows and then merges. Next it rebuilds the hash and normalises limits and
    /// default values for each numeric type. A DataType text that is not an ODDataType name makes
    /// Enum.Parse throw out of the method after the rows have already been replaced.
    /// </summary>
    public string SetTable(DataTable tbl)
    {
      string result = null;
      lock (tblTable)
      {
        // The duplicate scan needs a first row to seed the previous values, so an empty table
        // skips straight to clearing.
        if (tbl.Rows.Count > 0)
        {
          DataView view = new DataView(tbl);
          // Sorting on index then subindex puts equal pairs next to each other, so one pass
          // comparing each row with the one before finds every duplicate. For example, three rows
          // for 0x1000/0x00 raise the event twice.
          view.Sort = "index, subindex";
          DataTable sorted = view.ToTable("", false, new string[] { "index", "subindex" });
          string prevIndex = sorted.Rows[0]["index"].ToString().ToLower();
          string prevSubIndex = sorted.Rows[0]["subindex"].ToString().ToLower();
          for (int i = 1; i < sorted.Rows.Count; i++)
          {
            string index = sorted.Rows[i]["index"].ToString().ToLower();
            string subIndex = sorted.Rows[i]["subindex"].ToString().ToLower();
            // Both sides are lower-cased, so "0x1A" and "0x1a" count as the same address.
            // Device.Name is read for the event arguments.
            if (prevIndex == index && prevSubIndex == subIndex && multipleRows != null)
              multipleRows(this, new MultipleRowsEventArgs(Device.Name, prevIndex, prevSubIndex));
            prevIndex = index;
            prevSubIndex = subIndex;
          }
        }
        // Clear keeps the schema and the RowID primary key. Merge then brings in the rows of tbl
        // matched by RowID, so tbl's RowIDs become this dictionary's RowIDs.
        tblTable.Clear();
        tblTable.Merge(tbl);
        tblHash.Clear();
        // Hashtable.Add throws on a key that is already present. When two rows share a RowID or an
        // index+subindex, only the first stays reachable through the hash, and the exception is
        // swallowed so loading continues.
        for (int i = 0; i < tblTable.Rows.Count; i++)
        {
          try
          {
            tblHash.SetHash(tblTable.Rows[i], i);
          }
          catch
          {
          }
        }
        // Second pass over every row. Integer, UNSIGNED64 and REAL types get checked limits and a
        // default value rewritten in canonical form. String types match no case and are left as
        // they came.
        for (int i = 0; i < tblTable.Rows.Count; i++)
        {
          string lowLimit = CTool.ToString(tblTable.Rows[i]["lowLimit"]);
          string highLimit = CTool.ToString(tblTable.Rows[i]["highLimit"]);
          ODDataType dataType = (ODDataType)Enum.Parse(typeof(ODDataType), tblTable.Rows[i]["DataType"].ToString());
          string defaultValue = tblTable.Rows[i]["defaultValue"].ToString();
          switch (dataType)
          {
            case ODDataType.INT8:
            case ODDataType.INT16:
            case ODDataType.INT32:
            case ODDataType.UNSIGNED8:
            case ODDataType.UNSIGNED16:
            case ODDataType.UNSIGNED32:
            case ODDataType.INT64:
              // The parser helper receives the table and row position along with the limits by
              // ref, and may write corrected limits back into the row. The default is then
              // reparsed for the type and stored again as text.
              ObjectDictionaryXmlParser.CheckAndSetLowHighLimitInteger(tblTable, i, dataType, ref lowLimit, ref highLimit);
              long integerDefault = ObjectDictionaryXmlParser.GetIntegerDefaultValue(dataType, defaultValue);
              tblTable.Rows[i]["defaultValue"] = CTool.ToString(integerDefault);
              break;
            // UNSIGNED64 has its own path because values above Int64.MaxValue would not fit the
            // long used for the other integer types.
            case ODDataType.UNSIGNED64:
              ObjectDictionaryXmlParser.CheckAndSetLowHighLimitUInt64(tblTable, i, dataType, ref lowLimit, ref highLimit);
              ulong uint64Default = ObjectDictionaryXmlParser.GetUInt64DefaultValue(dataType, defaultValue);
              tblTable.Rows[i]["defaultValue"] = CTool.ToString(uint64Default);
              break;
            case ODDataType.REAL32:
              ObjectDictionaryXmlParser.CheckAndSetLowHighLimitREAL32(tblTable, i, dataType, ref lowLimit, ref highLimit);
              float real32Default = ObjectDictionaryXmlParser.GetReal32DefaultValue(defaultValue);
              tblTable.Rows[i]["defaultValue"] = CTool.ToString(real32Default);
              break;
            case ODDataType.REAL64:
              ObjectDictionaryXmlParser.CheckAndSetLowHighLimitREAL64(tblTable, i, dataType, ref lowLimit, ref highLimit);
              double real64Default = ObjectDictionaryXmlParser.GetReal64DefaultValue(defaultValue);
              tblTable.Rows[i]["defaultValue"] = CTool.ToString(real64Default);
              break;
          }
        }
        // Marks every row Unchanged, so later edits start from a clean RowState.
        tblTable.AcceptChanges();
      }
      return result;
    }

    public static string[] GroupFields
    {
      get
      {
        return (FGroupFields);
      }
    }

    /// <summary>
    /// The getter returns a copy made under the lock. The setter empties the table and merges value
    /// in, keeping the three-column primary key, so rows in value that repeat a key collapse into
    /// one.
    /// </summary>
    public DataTable Groups
    {
      get
      {
        lock (tblGroups)
        {
          return (tblGroups.Copy());
        }
      }
      set
      {
        lock (tblGroups)
        {
          tblGroups.Clear();
          tblGroups.Merge(value);
        }
      }
    }

    /// <summary>
    /// Raised by MergeODGroup between the dry run and the real merge. The handler decides through
    /// DoMerge.
    /// </summary>
    public event EventHandler<MergeODGroupEventArgs> OnMergeODGroup;
    /// <summary>
    /// Public multicast event. The constructor subscribes the device system's handler when a device
    /// with a System is given.
    /// </summary>
    public event EventHandler<MultipleRowsEventArgs> multipleRows;
    /// <summary>
    /// Private accessor pair that adds and removes handlers on multipleRows.
    /// </summary>
    private event EventHandler<MultipleRowsEventArgs> MultipleRows
    {
      add
      {
        multipleRows += value;
      }
      remove
      {
        multipleRows -= value;
      }
    }
    /// <summary>
    /// Decimal exponents of the unit prefix byte. Negative exponents are stored as a byte in two's
    /// complement, so milli (-3) is 256 - 3 = 253 and micro (-6) is 250.
    /// </summary>
    private enum SI_UNIT_PREFIXES
		{ 
			SI_UNIT_PREFIX_NONE     = 0,

			SI_UNIT_PREFIX_EXA      = 18,
			SI_UNIT_PREFIX_PETA     = 15,
			SI_UNIT_PREFIX_TERA     = 12,
			SI_UNIT_PREFIX_GIGA     = 9,
			SI_UNIT_PREFIX_MEGA     = 6,
			SI_UNIT_PREFIX_KILO     = 3,
			SI_UNIT_PREFIX_HECTO    = 2,
			SI_UNIT_PREFIX_DECA     = 1,
			SI_UNIT_PREFIX_DECI     = 255,
			SI_UNIT_PREFIX_CENTI    = 254,
			SI_UNIT_PREFIX_MILLI    = 253,
			SI_UNIT_PREFIX_MICRO    = 250,
			SI_UNIT_PREFIX_NANO     = 247,
			SI_UNIT_PREFIX_PICO     = 244,
			SI_UNIT_PREFIX_FEMTO    = 241,
			SI_UNIT_PREFIX_ATTO     = 238
		}

		/// <summary>
		/// Codes carried in the numerator and denominator bytes of a packed unit value. GetSIUnit
		/// maps each listed code to its symbol.
		/// </summary>
		private enum SI_UNITS
		{
			SI_UNIT_NONE          = 0,

			SI_UNIT_METRE         = 1,
			SI_UNIT_KILOGRAM      = 2,
			SI_UNIT_SECOND        = 3,
			SI_UNIT_AMPERE        = 4,
			SI_UNIT_KELVIN        = 5,
			SI_UNIT_MOLE          = 6,
			SI_UNIT_CANDELA       = 7,


			SI_UNIT_RADIAN        = 16,
			SI_UNIT_STERADIN      = 17,

			SI_UNIT_HERTZ         = 32,
			SI_UNIT_NEWTON        = 33,
			SI_UNIT_PASCAL        = 34,
			SI_UNIT_JOULE         = 35,
			SI_UNIT_WATT          = 36,
			SI_UNIT_COULOMB       = 37,
			SI_UNIT_VOLT          = 38,
			SI_UNIT_FARAD         = 39,
			SI_UNIT_OHM           = 40,
			SI_UNIT_SIEMENS       = 41,
			SI_UNIT_WEBER         = 42,
      SI_UNIT_TESLA         = 43,
			SI_UNIT_HENRY         = 44,
			SI_UNIT_DEGREE_CELSIUS= 45,
			SI_UNIT_LUMEN         = 46,
			SI_UNIT_LUX           = 47,
			SI_UNIT_BECQUEREL     = 48,
      SI_UNIT_GRAY          = 49,
			SI_UNIT_SIEVERT       = 50,
			SI_UNIT_KATAL         = 51,

			SI_UNIT_GRADE_ANGLE   = 64,
			SI_UNIT_DEGREE_ANGLE  = 65,
			SI_UNIT_MINUTE_ANGLE  = 66,
			SI_UNIT_SECOND_ANGLE  = 67,
			SI_UNIT_LITRE         = 68,
			SI_UNIT_ARE           = 69,
			SI_UNIT_HECTARE       = 70,
			SI_UNIT_MINUTE_TIME   = 71,
			SI_UNIT_HOUR          = 72,
			SI_UNIT_DAY           = 73,
			SI_UNIT_YEAR          = 74,
			SI_UNIT_GRAM          = 75,
      SI_UNIT_TONNE         = 76,
      SI_UNIT_BAR           = 78,
			SI_UNIT_POISE         = 79,
			SI_UNIT_STOKES        = 80,
      SI_UNIT_ELECTRONVOLT  = 81,
      SI_UNIT_ATOMIC_MASS_UNIT  = 82,
			SI_UNIT_ASTRONOMIC_UNIT  = 83,
			SI_UNIT_PARSEC        = 84,
			SI_UNIT_METER_PER_SQUARE_SECOND  = 85,
			SI_UNIT_NEWTON_METRE  = 86,
			SI_UNIT_SQUARE_SECOND  = 87,
			SI_UNIT_SQUARE_METRE  = 88,
			SI_UNIT_CUBIC_METRE   = 89,
			SI_UNIT_PASCAL_SECOND   = 90,
			SI_UNIT_JOULE_PER_KILOGRAM_KELVIN   = 91,
			SI_UNIT_WATT_PER_METER_KELVIN   = 92,
			SI_UNIT_JOULE_PER_MOLE_KELVIN   = 93,
			SI_UNIT_WATT_PER_SQUARE_METER_STERADIAN   = 94,
			SI_UNIT_KATAL_PER_CUBIC_METER   = 95,

			SI_UNIT_REVOLUTION    = 160,
			SI_UNIT_REVOLUTION_PER_SECOND        = 161,
			SI_UNIT_REVOLUTION_PER_MINUTE        = 162,
			SI_UNIT_REVOLUTION_PER_HOUR          = 163,
			SI_UNIT_REVOLUTION_PER_MINUTE_SECOND = 164,
			SI_UNIT_METER_PER_SECOND = 165,
			SI_UNIT_METER_PER_MINUTE = 166,
			SI_UNIT_METER_PER_HOUR   = 167,
			SI_UNIT_RATIO            = 168,
			SI_UNIT_STEPS            = 169,
			SI_UNIT_STEPS_PER_REVOLUTION=170,
			SI_UNIT_AMPERE_SEC       =171,
			SI_UNIT_VOLT_SEC         =172,
			SI_UNIT_NEWTON_METRE_PER_SECOND=173,
			VOLT_SECOND2             =174,
			VOLT_SECOND3             =175,
			NEWTON_METRE_SECOND      =176,
			NEWTON_METRE_SECOND2     =177,
			KILOGRAM_METER2          =178
		}

		/// <summary>
		/// Returned by DecodeUnitString when a numerator or denominator byte is nonzero but
		/// GetSIUnit has no symbol for it.
		/// </summary>
		private readonly string STR_SIGN_OF_UNKNOWNSCALING = "??";
		/// <summary>
		/// Placeholder that GetDeviceXMLInformation writes into any out value it could not read.
		/// </summary>
		private const string MISSING = "Missing From XML!";

		/// <summary>
		/// Builds the row schema as RowID, the primary key, followed by every name in FFields, all
		/// typed as string. It depends on the static constructor having filled FFields. Column
		/// lookups by name elsewhere use mixed case ("subindex", "Consistency"), and
		/// DataColumnCollection resolves those case-insensitively when the name is unique.
		/// </summary>
		public ObjectDictionary(DDevice Device)
		{
			this.Device = Device;

			tblTable = new DataTable();
			tblTable.Columns.Add("RowID",System.Type.GetType("System.String"));
			for ( int i=0; i<FFields.Length; i++ )
				tblTable.Columns.Add(FFields[i], System.Type.GetType("System.String"));
			DataColumn[] PrimaryKeyColumn = new DataColumn[1];
			PrimaryKeyColumn[0] = tblTable.Columns["RowID"];
			tblTable.PrimaryKey = PrimaryKeyColumn;
			tblHash = new TBLHash();

			tblGroups = new DataTable();
			for ( int i=0; i<FGroupFields.Length; i++ )
				tblGroups.Columns.Add(FGroupFields[i], System.Type.GetType("System.String"));
			DataColumn[] PrimaryGroupKeyColumn = new DataColumn[3];
			PrimaryGroupKeyColumn[0] = tblGroups.Columns["GroupName"];
			PrimaryGroupKeyColumn[1] = tblGroups.Columns["DeviceID"];
			PrimaryGroupKeyColumn[2] = tblGroups.Columns["RowID"];
			tblGroups.PrimaryKey = PrimaryGroupKeyColumn;
      // The multipleRows handler is attached only when both the device and its System exist.
      // Otherwise duplicates found by SetTable go to no one unless a caller subscribes.
      if (Device != null && Device.System != null)
        multipleRows += new EventHandler<MultipleRowsEventArgs>(Device.System.ObjectDictionaryMultipleRows);
    }

		/// <summary>
		/// Fills the static column lists and the well-known entries once per process, before the
		/// first instance is built.
		/// </summary>
		static ObjectDictionary()
		{
      // Order here is column order after RowID. Copies and the restore path in LoadFromXMLFile
      // match columns by name, so only display order depends on it.
      FFields = new string[] 
			{ "selected",
				"group",
        "ErrorMessage",
        "timeout",
        "Representation",
				"ValueRep",
				"accessType",
				"dataType",
				"defaultValue",
				"defaultValueRep",
				"consistency",
				"index",
				"subIndex",
				"name",
				"objectType",
				"subNumber",
				"highLimit",
				"lowLimit",
				"sysLabel",
				"Description",
				"PDOmapping",
				"Value",
				"unit",
				"ScalingRef",
				"nameIndex",
        "nameSubindex",
        "lowLimitRep",
        "highLimitRep",
        "timeOutAtBegin",
        "timeOutAtEnd",
        "length",
        "cat",
        "callback",
        "helpTopic",
        "fileType"
			};

      // "Consistency" is capitalised here but "consistency" in FFields. isNotUpdated compares
      // exactly, so only this spelling matches.
      FFieldsNotUpdated = new string[]
		  {
        "Value",
        "Consistency",
        "ErrorMessage"
      };
      
      // Each entry pairs a display name, tried first by GetObjectByName, with an index and
      // subindex used by Select when no row has that name.
      entries.Add(EntryEnum.HWVersion, new Entry() { Name = "Manufacturer Hardware Version", Index = "0x1009", SubIndex = "0x00" });
      entries.Add(EntryEnum.SWVersion, new Entry() { Name = "Manufacturer Software Version", Index = "0x100A", SubIndex = "0x00" });
      entries.Add(EntryEnum.DeviceName, new Entry() { Name = "Manufacturer Device Name", Index = "0x1008", SubIndex = "0x00" });
	  }

		private class Entry
    {
      public string Name { get; set; }
      public string Index { get; set; }
      public string SubIndex { get; set; }
    }

		/// <summary>
		/// Looks up by index/subindex through the hash, ignoring case, and returns null when
		/// nothing matches. Callers that want an exception use Select. The result is the one-row
		/// table built by CTool.GetRow.
		/// </summary>
		public DataTable Find(string index, string subIndex)
		{
			lock(tblTable)
			{
				int pos = this.tblHash.GetPos(index, subIndex);
				if (pos < 0)
					return null;
				return CTool.GetRow(tblTable,pos);
			}
		}

		/// <summary>
		/// Same lookup as Find, but a missing entry throws, with the address in the message.
		/// </summary>
		public DataTable Select(string index, string subIndex)
		{
			DataTable tbl = this.Find(index, subIndex);
			if (tbl == null)
				throw new Exception("Object Dictionary entry was not found. Index: " + index + ", Subindex: " + subIndex);
			return tbl;
		}

		/// <summary>
		/// Looks up by RowID. The hash upper-cases keys, so GUID text matches in any case.
		/// </summary>
		public DataTable Select(string RowID)
		{
			int pos;

			lock(tblTable)
			{
				pos = this.tblHash.GetPos(RowID);

				if(pos<0)
					throw new Exception("Object Dictionary entry was not found.");

				return CTool.GetRow(tblTable,pos);
			}
		}

		/// <summary>
		/// Appends a new row with a fresh GUID RowID after rejecting a duplicate address, then
		/// hashes it. It sets the representation to Dec, which also fills the display columns, and
		/// raises Add after the lock is released. Value starts as "0" and the row starts
		/// Inconsistent.
		/// </summary>
		public void Add(
			string index, 
			string subIndex, 
			string nameIndex, 
			string nameSubIndex, 
			ODDataType dtype, 
			ODAccessType atype, 
			string description, 
			string scalingRef, 
			string cat,
			string defaultValue,
			string lowLimit,
			string highLimit, 
			string length,
			string pdomapping,
			string callback,
			string syslabel,
			float timeoutAtBegin,
			float timeout,
			float timeoutAtEnd)
		{
			DataRow dr;
			int pos;
			

			string RowID = Guid.NewGuid().ToString();

			lock(tblTable)
			{
				// Linear scan comparing index and subindex without regard to case, the same way
				// the hash keys are upper-cased. An existing "0x1a"/"0x01" therefore blocks adding
				// "0x1A"/"0x01".
				for (int i=0; i < tblTable.Rows.Count; i++ )
				{
					if ((String.Compare(tblTable.Rows[i]["index"].ToString(), index, true) == 0) && 
					  (String.Compare(tblTable.Rows[i]["subindex"].ToString(), subIndex, true) == 0))
					{
						throw new Exception(string.Format("Multiple rows with same index: {0} and subindex: {1}",  
							index, subIndex ));
					}
				}

				dr = tblTable.NewRow();
				dr.BeginEdit();
				dr["RowID"] = RowID;
				dr["index"] = index;
				dr["subindex"] = subIndex;
				dr["Consistency"] = "Inconsistent"; 
				dr["dataType"] = dtype.ToString(); 
				dr["accessType"] = atype.ToString();
				// Representation must hold a valid enum name before SetRepresentation runs,
				// because it parses the current value with Enum.Parse, which throws on an empty
				// string.
				dr["representation"] = Representation.Default.ToString(); 
				dr["value"] = "0";
                dr["defaultValue"] = defaultValue;
                dr["lowLimit"] = lowLimit;
                dr["highLimit"] = highLimit;
				dr["nameIndex"] = nameIndex;
				dr["nameSubindex"] = nameSubIndex;
				// The display name joins both parts, for example "Motor" and "Speed" give "Motor :
				// Speed". With an empty sub-name, nameIndex alone is used.
				if (nameSubIndex == "")
					dr["name"] = nameIndex;
				else
                    dr["name"] = nameIndex + " : " + nameSubIndex;
				dr["Description"] = description;
				dr["scalingRef"] = scalingRef;
				dr["cat"] = cat;
				dr["length"] = length;
				// Unit is left empty here. SetRepresentation recomputes it from ScalingRef when
				// the representation is Scaled.
				dr["Unit"] = "";
				dr["pdomapping"] = pdomapping;
				dr["callback"] = callback;
				dr["syslabel"] = syslabel;
				dr["timeout"] = CTool.ToString(timeout);
				dr["timeoutatbegin"] = CTool.ToString(timeoutAtBegin);
				dr["timeoutatend"] = CTool.ToString(timeoutAtEnd);
				dr["fileType"] = "";

				dr.EndEdit();
				tblTable.Rows.Add(dr);
				tblTable.Rows[tblTable.Rows.Count - 1].AcceptChanges();
				// The position is found again by RowID instead of assuming the last index, and
				// that position is what the hash records.
				pos = CTool.Locate(tblTable,"rowID",RowID);
				tblHash.SetHash(dr,pos);

				// Dec is requested for every new row. SetRepresentation forces string types back
				// to Default and then computes ValueRep and the limit reps.
				this.SetRepresentation(pos, Representation.Dec);
			}
			this.OnItemAdded(new CollectionChangedItem(RowID, index, subIndex));
		}
		/// <summary>
		/// Case-sensitive linear search over FFieldsNotUpdated. Any other spelling returns false.
		/// </summary>
		public bool isNotUpdated(string Name)
		{
			for (int i=0; i< FFieldsNotUpdated.Length; i++)
			{
				if (FFieldsNotUpdated[i] == Name)
				{
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Rewrites the descriptive fields of the row found by RowID. It refuses an index/subindex
		/// already used by another row, swaps the hash entries for the new address, reapplies the
		/// representation and raises Replace with the old and new addresses. Value, consistency and
		/// error message are left as they were.
		/// </summary>
		public void UpdateRow(
			string rowID,
			string index, 
			string subIndex, 
			string nameIndex, 
			string nameSubIndex, 
			ODDataType dtype, 
			ODAccessType atype, 
			string description, 
			string scalingRef,
			string cat,
			Representation rep,
			string defaultValue,
			string lowLimit,
			string highLimit, 
			string length, 
			string pdomapping, 
			string callback, 
			string syslabel, 
			float timeoutAtBegin,
			float timeout,
			float timeoutAtEnd
			)
		{
			CollectionChangedItem oldItem;
			DataRow dr;
			lock(tblTable)
			{
				int pos = this.tblHash.GetPos(rowID);
				if (pos < 0)
					throw new Exception("Object Dictionary entry was not found.");
				// The i != pos test lets the row keep its own address. For example, changing only
				// the description of 0x2000/0x01 does not collide with itself.
				for (int i=0; i < tblTable.Rows.Count; i++ )
				{
					if ((String.Compare(tblTable.Rows[i]["index"].ToString(), index, true) == 0) && 
						(String.Compare(tblTable.Rows[i]["subindex"].ToString(), subIndex, true) == 0) && 
						(i != pos))
					{
						throw new Exception(string.Format("Multiple rows with same index: {0} and subindex: {1}",  
							index, subIndex ));
					}
				}

				// Both hash entries for this row are removed before the edit, because the address
				// may change. SetHash below would otherwise throw on the RowID key that is still
				// present.
				tblHash.RemoveHash(tblTable.Rows[pos]);
				tblTable.Rows[pos].BeginEdit();
				dr = tblTable.Rows[pos];
				// The old address is captured before the fields are overwritten, so the Replace
				// event can report both addresses.
				oldItem = new CollectionChangedItem(rowID, dr["index"].ToString(), dr["subIndex"].ToString());
				dr["index"] = index;
				dr["subindex"] = subIndex;
				dr["dataType"] = dtype.ToString(); 
				dr["accessType"] = atype.ToString();
				dr["representation"] = rep.ToString();
                dr["defaultValue"] = defaultValue;
                dr["lowLimit"] = lowLimit;
                dr["highLimit"] = highLimit;
				dr["nameIndex"] = nameIndex;
				dr["nameSubindex"] = nameSubIndex;
				if (nameSubIndex == "")
					dr["name"] = nameIndex;
				else
                    dr["name"] = nameIndex + " : " + nameSubIndex;
				dr["Description"] = description;
				dr["scalingRef"] = scalingRef;
				dr["cat"] = cat;
				dr["length"] = length;
				dr["Unit"] = "";
				dr["pdomapping"] = pdomapping;
				dr["callback"] = callback;
				dr["syslabel"] = syslabel;
				dr["timeout"] = CTool.ToString(timeout);
				dr["timeoutatbegin"] = CTool.ToString(timeoutAtBegin);
				dr["timeoutatend"] = CTool.ToString(timeoutAtEnd);
				tblTable.Rows[pos].EndEdit();
				tblTable.AcceptChanges();

				// The row keeps its position, so it is re-hashed at the same pos under its
				// possibly new address.
				tblHash.SetHash(tblTable.Rows[pos],pos);
				this.SetRepresentation(pos, rep);
			}
			this.OnItemReplaced(oldItem, new CollectionChangedItem(rowID, index, subIndex));
		}

		/// <summary>
		/// Deletes several rows as one batch. Every RowID is checked first, so an unknown id throws
		/// before anything is removed. Each row then loses its group memberships and is deleted,
		/// the hash is rebuilt once, and a single Remove event lists all removed rows.
		/// </summary>
		public void DeleteRow(List<string> rowIDs)
		{
			List<CollectionChangedItem> removedItems = new List<CollectionChangedItem>();
			lock(tblTable)
			{
				foreach (string rowID in rowIDs)
					if (tblHash.GetPos(rowID) < 0)
            throw new Exception("Object Dictionary entry was not found.");
        foreach (string rowID in rowIDs)
        {
          // The position comes from CTool.Locate, not the hash, because earlier deletions in this
          // loop have already shifted positions while the hash still holds the old ones.
          int pos = CTool.Locate(tblTable, "RowID", rowID);
          lock (tblGroups)
          {
            // Walking backwards keeps the remaining indices valid while matching memberships are
            // deleted. A row can sit in several groups, so all matches are removed.
            for (int i = tblGroups.Rows.Count - 1; i >= 0; i--)
            {
              if (tblGroups.Rows[i]["RowID"].ToString() == rowID)
              {
                tblGroups.Rows[i].Delete();
              }
            }
            tblGroups.AcceptChanges();
          }
          // Index and subindex are read before Delete, because fields of a deleted row can no
          // longer be read as current values.
          removedItems.Add(new CollectionChangedItem(rowID, tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subIndex"].ToString()));
          tblTable.Rows[pos].Delete();
          tblTable.AcceptChanges();
        }
				// Rows after each deleted one have moved up, so the whole hash is rebuilt from the
				// final positions.
				tblHash.Clear();
        for (int i = 0; i < tblTable.Rows.Count; i++)
        {
          tblHash.SetHash(tblTable.Rows[i], i);
        }
			}
      this.OnItemRemoved(removedItems);
		}

		/// <summary>
		/// Writes one row's Consistency without BeginEdit or AcceptChanges and raises Replace with
		/// the same item as old and new. An unknown RowID throws.
		/// </summary>
		public void SetConsistency(string RowID, string Consistency)
		{
			int pos;
			lock(tblTable)
			{
				pos = this.tblHash.GetPos(RowID);

				if(pos<0)
					throw new Exception("Object Dictionary entry was not found.");
				tblTable.Rows[pos]["Consistency"] = Consistency;
			}
      CollectionChangedItem item = new CollectionChangedItem(RowID, tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
      this.OnItemReplaced(item, item);
		}

		/// <summary>
		/// Overwrites Consistency on every row in one pass. No CollectionChanged event is raised,
		/// so listeners must re-read the table themselves.
		/// </summary>
		public void SetAllConsistency(string Consistency)
		{
			lock (tblTable)
			{
				for (int i = 0; i < tblTable.Rows.Count; i++ )
				{
					tblTable.Rows[i].BeginEdit();
					tblTable.Rows[i]["Consistency"] = Consistency;
					tblTable.Rows[i].EndEdit();
				}
				tblTable.AcceptChanges();
			}
		}

		/// <summary>
		/// Empties ErrorMessage on every row. Like SetAllConsistency, it raises no event.
		/// </summary>
		public void ClearAllErrorMessages()
		{
			lock (tblTable)
			{
				for (int i = 0; i < tblTable.Rows.Count; i++ )
				{
					tblTable.Rows[i].BeginEdit();
					tblTable.Rows[i]["ErrorMessage"] = "";
					tblTable.Rows[i].EndEdit();
				}
				tblTable.AcceptChanges();
			}
		}

    /// <summary>
    /// Public form keyed by RowID. It throws for an unknown row, otherwise applies the
    /// representation by position and raises Replace.
    /// </summary>
    public void SetRepresentation(string RowID, Representation Rep)
    {
			int pos;
			lock(tblTable)
			{
				pos = this.tblHash.GetPos(RowID);
				if(pos<0)
					throw new Exception("Object Dictionary entry was not found.");
				this.SetRepresentation(pos, Rep);
			}
      CollectionChangedItem item = new CollectionChangedItem(RowID, tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
      this.OnItemReplaced(item, item);
		}
    /// <summary>
    /// Stores the new representation and recomputes the display columns. VISIBLE_STRING and
    /// UNICODE_STRING rows always get Default, whatever is requested. The Representation and
    /// DataType parses run before the try, so an invalid stored value throws. Failures during the
    /// edit or recompute are swallowed.
    /// </summary>
    private void SetRepresentation(int pos, Representation rep)
    {
      Representation NewRep = rep;
      Representation OldRep = (Representation)Enum.Parse(typeof(Representation), CTool.ToString(tblTable.Rows[pos]["Representation"]));
			ODDataType dataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(tblTable.Rows[pos]["DataType"]));
			if(dataType == ODDataType.VISIBLE_STRING || dataType == ODDataType.UNICODE_STRING)
				NewRep = Representation.Default;
			try
			{
				tblTable.Rows[pos].BeginEdit();
				tblTable.Rows[pos]["Representation"] = NewRep.ToString(); 
				tblTable.Rows[pos].EndEdit();
				tblTable.Rows[pos].AcceptChanges();
				this.SetScalingValuesAndUnit(pos);
			}
			catch (Exception)
			{
			}
			
		}

		/// <summary>
		/// Converts text typed in the row's current representation into the stored value, through
		/// CTool.GetDSPValue. An unknown RowID throws.
		/// </summary>
		public string GetDSPValue(string NewValueRep, string rowID)
		{
			lock (tblTable)
			{
				int pos = this.tblHash.GetPos(rowID);
				if (pos < 0)
					throw new Exception("Object Dictionary entry was not found.");
				return this.GetDSPValueByPos(NewValueRep, pos);
			}
		}
		/// <summary>
		/// Called from SetValue while it already holds the table lock, which works because Monitor
		/// locks are re-entrant. For non-string types an empty input becomes "0". In the Scaled
		/// representation the input is compared with lowLimitRep and highLimitRep, which are
		/// already scaled. For example, limits 0..1000 with a scaling factor of 0.1 give reps 0 and
		/// 100, so entering 150 throws TooHighException.
		/// </summary>
		public string GetDSPValueByPos(string NewValueRep, int Pos)
		{
			lock (tblTable)
			{
				Representation Rep = (Representation)Enum.Parse(typeof(Representation), CTool.ToString(tblTable.Rows[Pos]["Representation"]));
				ODDataType DataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(tblTable.Rows[Pos]["DataType"]));
				string ScalingRef = CTool.ToString(tblTable.Rows[Pos]["ScalingRef"]);
				string LowLimitRep = CTool.ToString(tblTable.Rows[Pos]["lowLimitRep"]);
                string HighLimitRep = CTool.ToString(tblTable.Rows[Pos]["highLimitRep"]);
				double ScalingValue = this.GetScalingValue(ScalingRef);
				if(DataType != ODDataType.UNICODE_STRING  && DataType != ODDataType.VISIBLE_STRING)
				{
					if(NewValueRep == "")
						NewValueRep = "0";
					if(Rep == Representation.Scaled)
					{
						if(CTool.ToDouble(NewValueRep) < CTool.ToDouble(LowLimitRep))
							throw new TooLowException("Value is lower than mininum Value!");
						else if (CTool.ToDouble(NewValueRep) > CTool.ToDouble(HighLimitRep))
							throw new TooHighException("Value is higher than maxinmum Value!");
					}
				}
				return CTool.GetDSPValue(NewValueRep, Rep, DataType, ScalingValue);
			}
			
		}

    /// <summary>
    /// Resolves the entry's ScalingRef and returns the factor it names, or 1 when there is none. An
    /// unknown address throws.
    /// </summary>
    public double GetScalingValue(string aIndex, string aSubIndex)
    {
      lock (tblTable)
      {
        int pos = this.tblHash.GetPos(aIndex, aSubIndex);
        if (pos < 0)
          throw new Exception("Object Dictionary entry was not found. Index: " + aIndex + ", Subindex: " + aSubIndex);
        string ScalingRef = CTool.ToString(tblTable.Rows[pos]["scalingref"]);
        return GetScalingValue(ScalingRef);
      }
    }

    /// <summary>
    /// Returns the ScalingRef text itself, not the factor it points to.
    /// </summary>
    public string GetScalingVariable(string Index, string SubIndex)
    {
      lock (tblTable)
      {
        int pos = this.tblHash.GetPos(Index, SubIndex);
        if (pos < 0)
          throw new Exception("Object Dictionary entry was not found. Index: " + Index + ", Subindex: " + SubIndex);
        string ScalingRef = CTool.ToString(tblTable.Rows[pos]["scalingref"]);
        return ScalingRef;
      }
    }

    /// <summary>
    /// Parses the stored dataType text back into ODDataType. An unknown address throws, and so does
    /// text that is not an enum name.
    /// </summary>
    public ODDataType GetDataType(string Index, string SubIndex)
    {
      lock (tblTable)
      {
        int pos = this.tblHash.GetPos(Index, SubIndex);
        if (pos < 0)
          throw new Exception("Object Dictionary entry was not found. Index: " + Index + ", Subindex: " + SubIndex);
        string dataType = CTool.ToString(tblTable.Rows[pos]["datatype"]);
        return (ODDataType)Enum.Parse(typeof(ODDataType), dataType);
      }
    }

    /// <summary>
    /// Finds the row whose nameIndex is ScalingRef and whose nameSubindex is "ScalingFactor", and
    /// parses its Value. The result is 1 when no such row exists or the Value is not a number, so a
    /// missing reference means no scaling. For example, a Value of "0.01" makes a stored 250 show
    /// as 2.5.
    /// </summary>
    public double GetScalingValue(string ScalingRef)
    {
      lock (tblTable)
      {
        int pos = CTool.Locate(tblTable, "nameIndex", "nameSubindex", ScalingRef, "ScalingFactor");
        if (pos < 0)
          return 1;
        string valueString = CTool.ToString(tblTable.Rows[pos]["Value"]);
        double scalingValue = 1;
        try
        {
          scalingValue = CTool.ToDouble(valueString);
        }
        catch (FormatException)
        {
        }
        return scalingValue;
      }
    }

		/// <summary>
		/// Finds the row named ScalingRef/"Unit" and decodes its Value as a packed unit code,
		/// truncated from Int64 to uint. The result is empty when there is no such row. Text that
		/// is not a number throws from Convert.ToInt64.
		/// </summary>
		private string GetUnit(string ScalingRef)
		{
			lock (tblTable)
			{
				int pos = CTool.Locate(tblTable, "nameIndex", "nameSubindex", ScalingRef, "Unit"); 
				if(pos < 0)
					return "";
				else
				{
					uint uiUnitValue = (uint)Convert.ToInt64(CTool.ToString(tblTable.Rows[pos]["Value"]));
					return (DecodeUnitString(uiUnitValue));
				}
			}
		}



        /// <summary>
        /// Converts the entered representation into a stored value (limit checks may throw there),
        /// then lets CTool.CheckRange validate it against the row. It then stores the value, marks
        /// the row Inconsistent and raises Replace. Nothing is written if either check throws.
        /// </summary>
        public void SetValue(string RowID, string Value)
		{
			int pos;
			lock(tblTable)
			{
				pos = this.tblHash.GetPos(RowID);
				if(pos<0)
					throw new Exception("Object Dictionary entry was not found.");
				Value = GetDSPValueByPos(Value, pos);
                CTool.CheckRange(tblTable.Rows[pos], Value);
				tblTable.Rows[pos].BeginEdit();
				tblTable.Rows[pos]["Value"] = Value;
				tblTable.Rows[pos]["Consistency"] = "Inconsistent";
				tblTable.Rows[pos].EndEdit();
				tblTable.AcceptChanges();
			}
      CollectionChangedItem item = new CollectionChangedItem(RowID, tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
      this.OnItemReplaced(item, item);
		}

    /// <summary>
    /// Writes the same text into both Value and ValueRep with no conversion, range check or
    /// consistency change, and raises Replace.
    /// </summary>
    public void ChangeUnicodePath(string RowID, string Value)
    {
			int pos;
      lock (tblTable)
			{
				pos = this.tblHash.GetPos(RowID);
				if(pos<0)
					throw new Exception("Object Dictionary entry was not found.");
				tblTable.Rows[pos].BeginEdit();
				tblTable.Rows[pos]["Valuerep"] = Value;
        tblTable.Rows[pos]["Value"] = Value;
        tblTable.Rows[pos].EndEdit();
				tblTable.AcceptChanges();
			}
      CollectionChangedItem item = new CollectionChangedItem(RowID, tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
      this.OnItemReplaced(item, item);
    }
		/// <summary>
		/// Selects all available group names (except those are given in ExcludingGroups). 
    /// "ALL" represent group "ALL" which is a virtual group that always avaliable and 
    /// is not represented in the dataTable.
		/// It is using at the process for removing group
		/// </summary>
		/// <param name="ExcludingGroups">Names of excluding groups</param>
		/// <returns></returns>
		public string[] GroupNames(ArrayList ExcludingGroups)
		{
			ArrayList list = new ArrayList();
			if (ExcludingGroups != null)
			{
				if (!ExcludingGroups.Contains(ALLGroup))
					list.Add(ALLGroup);
			}
			else list.Add(ALLGroup);
			lock (tblGroups)
			{
				string gName;
				for (int i = 0; i < tblGroups.Rows.Count; i++)
				{
					gName = CTool.ToString(tblGroups.Rows[i]["groupname"]);
					if (!list.Contains(gName))
					{
						if (ExcludingGroups != null)
						{
							if (!ExcludingGroups.Contains(gName))
							{
								list.Add(gName);
							}
						}
						else
							list.Add(gName);
					}
				}
			}
			string[] arr = new string[list.Count];
			for (int i = 0; i < list.Count; i++)
				arr[i] = (string)list[i];
			return arr;
		}
		/// <summary>
		/// Selects objects of group GroupName (except all objects which is represented by ALLGroup)
		/// </summary>
		/// <param name="GroupName">Group's name</param>
		/// <returns>Selected object</returns>
		public DataTable SelectGroup(string GroupName)
		{
			DataTable tblObjects;
			lock (tblTable)
			{
				if (GroupName == ALLGroup)
				{
					tblObjects = tblTable.Copy();
					return tblObjects;
				}
				for (int i = 0; i < tblTable.Rows.Count; i++)
				{
					tblTable.Rows[i].BeginEdit();
					tblTable.Rows[i]["group"] = DBNull.Value;
					lock (tblGroups)
					{
						if (CTool.Locate(tblGroups, "GroupName", "RowId", GroupName,
							CTool.ToString(tblTable.Rows[i]["RowId"])) >= 0)
							tblTable.Rows[i]["group"] = "Y";
					}
					tblTable.Rows[i].EndEdit();
				}
				tblTable.AcceptChanges();
				DataView dv = new DataView(tblTable);
				// The filter is a DataView expression that keeps only the rows flagged just above.
				dv.RowFilter = "group" + " = " + "'Y'";
				tblObjects = dv.ToTable().Copy();
			}
			return tblObjects;
		}
		/// <summary>
		/// Insert varible to group
		/// </summary>
		/// <param name="GroupName">Group's name</param>
		/// <param name="DeviceID">Group's device id</param>
		/// <param name="RowID">Group's row id</param>
		public void AddToGroup(string GroupName, string DeviceID, string RowID)
		{
			lock (tblGroups)
			{
				if (CTool.Locate(tblGroups, "RowID", "GroupName", RowID, GroupName) < 0)
				{
					DataRow dr = tblGroups.NewRow();
					dr.BeginEdit();
					dr["GroupName"] = GroupName;
					dr["DeviceID"] = DeviceID;
					dr["RowID"] = RowID;
					dr.EndEdit();
					tblGroups.Rows.Add(dr);
					tblGroups.AcceptChanges();
				} 
			}
		}
		/// <summary>
		/// Deletes all objects which are represented in group GroupName
		/// </summary>
		/// <param name="GroupName">Group's name</param>
		public void DeleteGroup(string GroupName)
		{
			lock(tblGroups)
			{
				for (int i = tblGroups.Rows.Count - 1; i >= 0; i--)
				{	
					if (CTool.ToString(tblGroups.Rows[i]["GroupName"]) == GroupName)
					{
						tblGroups.Rows[i].Delete();
					}
				}
				tblGroups.AcceptChanges();
			}
		}
		/// <summary>
		/// Feleting object from group
		/// </summary>
		/// <param name="GroupName">Group's name</param>
		/// <param name="DeviceID">Group's device id</param>
		/// <param name="RowID">Group's row id</param>
		public void RemoveFromGroup(string GroupName, string DeviceID, string RowID)
		{
			lock(tblGroups)
			{
				int pos = CTool.Locate(tblGroups, "GroupName", "RowID", GroupName, RowID);
        if (pos < 0)
          throw new Exception("Object Dictionary entry was not found.");
				tblGroups.Rows[pos].Delete();
				tblGroups.AcceptChanges();
			}
		}

    /// <summary>
    /// Replaces the dictionary with the parsed XML. If the parser throws, the old rows and group
    /// memberships are restored and the exception is rethrown. Locks are taken in this order:
    /// the table first, then groups, as DeleteRow and SelectGroup take them.
    /// </summary>
    public string LoadFromXMLFile(string xmlData, bool isLoadDefaultValues)
    {
      lock (tblTable)
      {
        lock (tblGroups)
        {
          // Memberships are snapshotted and cleared so the parser can rebuild tblGroups. The
          // snapshot is also the restore source if parsing fails.
          DataTable tblOldGroups = tblGroups.Copy();
          tblGroups.Clear();
          // Two extra columns let each old membership carry the index and subindex of its row next
          // to its RowID.
          tblOldGroups.Columns.Add("index", typeof(string));
          tblOldGroups.Columns.Add("subindex", typeof(string));
          for (int i = 0; i < tblOldGroups.Rows.Count; i++)
          {
            // Rows.Find looks the row up through the RowID primary key.
            DataRow dr = tblTable.Rows.Find(tblOldGroups.Rows[i]["rowid"]);
            tblOldGroups.Rows[i]["index"] = dr["index"];
            tblOldGroups.Rows[i]["subindex"] = dr["subindex"];
          }
          // A copy of the old rows is kept for the parser and for the restore path. Then the live
          // table and the hash are emptied, so lookups fail until the finally block rebuilds the
          // hash.
          DataTable tblOld = tblTable.Copy();
          tblTable.Clear();
          tblHash.Clear();
          string report = "";
          try
          {
            // Help files are cleared before parsing. On success they are replaced by the list the
            // parser filled. On failure they stay empty.
            if(Device != null)
              Device.HelpFiles.Clear();
						ObjectDictionaryXmlParser ObjDictXmlParser = new ObjectDictionaryXmlParser();
						List<string> helpFiles = new List<string>();
            report = ObjDictXmlParser.ParseXMLFile(xmlData, tblOld, tblTable, tblOldGroups, tblGroups, isLoadDefaultValues,helpFiles);
						if(Device != null) 
							Device.HelpFiles = helpFiles;
          }
          catch // put the old back
          {
            tblTable.Clear();
            for (int i = 0; i < tblOld.Rows.Count; i++)
            {
              DataRow dr = tblTable.NewRow();
              for (int j = 0; j < tblTable.Columns.Count; j++)
                dr[tblTable.Columns[j].ColumnName] = tblOld.Rows[i][tblTable.Columns[j].ColumnName];
              tblTable.Rows.Add(dr);
            }
            tblTable.AcceptChanges();
            tblGroups.Clear();
            for (int i = 0; i < tblOldGroups.Rows.Count; i++)
            {
              DataRow dr = tblGroups.NewRow();
              for (int j = 0; j < tblGroups.Columns.Count; j++)
                dr[tblGroups.Columns[j].ColumnName] = tblOldGroups.Rows[i][tblGroups.Columns[j].ColumnName];
              tblGroups.Rows.Add(dr);
            }
            tblGroups.AcceptChanges();
            throw;
          }
          finally
          {
            for (int i = 0; i < tblTable.Rows.Count; i++ )
              this.tblHash.SetHash(tblTable.Rows[i], i);
            this.SetAllScalingValuesAndUnits();
						if(Device != null)
							Device.DeviceXMLLoaded();
          }
          return report;
        }
      }
    }
		/// <summary>
		/// Gets the object with the given name
		/// </summary>
		/// <param name="Name">Name of object</param>
		/// <returns>Object</returns>
		public DataTable GetObjectByName(string Name)
		{
			lock (tblTable)
			{
				int pos = CTool.Locate(tblTable, "Name", Name);
				if (pos < 0)
					throw new Exception("Object Dictionary entry was not found. Name: " + Name);

				return CTool.GetRow(tblTable, pos);
			}
		}

		/// <summary>
		/// First stage for a batch of requests in DCommPar.OD.tbl. Bus requests only set NeedComm
		/// and are left for RequestProcessor. ReadFromTable copies the stored value into the
		/// request, and WriteToTable copies the request value into the dictionary and marks it
		/// Inconsistent. UNICODE_STRING values are never copied either way. Found addresses get OK,
		/// unknown ones get Error with a message.
		/// </summary>
		public void RequestPreProcessor(DCommPar DCommPar)
		{
			lock(tblTable)
			{
				// NeedComm is reset first, so it ends true only when at least one request in this
				// batch needs the bus.
				DCommPar.OD.NeedComm = false;
				for (int i=0; i < DCommPar.OD.tbl.Rows.Count; i++ )
				{
					ODRequestType ODRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODRequestType"]));
					ODDataType ODDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODDataType"]));
					if (ODRequestType == ODRequestType.ReadFromBus || ODRequestType == ODRequestType.WriteTableToBus || ODRequestType == ODRequestType.ReadFromBusToTable || ODRequestType == ODRequestType.WriteToBus)
					{
						DCommPar.OD.NeedComm = true;
						continue;
					}
					string index = CTool.ToString(DCommPar.OD.tbl.Rows[i]["Index"]);
					string subIndex = CTool.ToString(DCommPar.OD.tbl.Rows[i]["SubIndex"]);

					int pos = this.tblHash.GetPos(index, subIndex);

					if (pos >=0)
					{

						// Request types other than the two table cases move no data but are still
						// answered OK below.
						switch (ODRequestType)
						{
							case ODRequestType.ReadFromTable:
								DCommPar.OD.tbl.Rows[i].BeginEdit();
								if (ODDataType != ODDataType.UNICODE_STRING)
									DCommPar.OD.tbl.Rows[i]["value"] = tblTable.Rows[pos]["value"];
								DCommPar.OD.tbl.Rows[i].EndEdit();
								DCommPar.OD.tbl.Rows[i].AcceptChanges();
								break;

							case ODRequestType.WriteToTable:
								tblTable.Rows[pos].BeginEdit();
								tblTable.Rows[pos]["consistency"] = "Inconsistent";
								if (ODDataType != ODDataType.UNICODE_STRING)
									tblTable.Rows[pos]["value"] = DCommPar.OD.tbl.Rows[i]["value"];
								tblTable.Rows[pos].EndEdit();
								tblTable.Rows[pos].AcceptChanges();
								CollectionChangedItem item = new CollectionChangedItem(tblTable.Rows[pos]["rowID"].ToString(), tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
								this.OnItemReplaced(item, item);
								break;
						}
						DCommPar.OD.tbl.Rows[i].BeginEdit();
						DCommPar.OD.tbl.Rows[i]["ODResponseType"] = ODResponseType.OK;
						DCommPar.OD.tbl.Rows[i]["Message"] = "";
						DCommPar.OD.tbl.Rows[i].EndEdit();
						DCommPar.OD.tbl.Rows[i].AcceptChanges();
					}
					else
					{
						DCommPar.OD.tbl.Rows[i].BeginEdit();
						DCommPar.OD.tbl.Rows[i]["ODResponseType"] = ODResponseType.Error;
						DCommPar.OD.tbl.Rows[i]["Message"] = "Object Dictionary entry was not found. Index: " + index + ", Subindex: " + subIndex;
						DCommPar.OD.tbl.Rows[i].EndEdit();
						DCommPar.OD.tbl.Rows[i].AcceptChanges();
					}
				}
			}
		}

		/// <summary>
		/// Second stage, for bus requests only. It fills each request with the stored data type,
		/// and for WriteTableToBus also the stored value. ReadFromBusToTable and WriteTableToBus
		/// also mark the dictionary row Pending with an empty error message. Requests for unknown
		/// addresses are left unchanged, with no error written.
		/// </summary>
		public void RequestProcessor(DCommPar DCommPar)
		{
			lock(tblTable)
			{
				for (int i=0; i < DCommPar.OD.tbl.Rows.Count; i++ )
				{
					ODRequestType ODRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODRequestType"]));
					ODDataType ODDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODDataType"]));
					if (ODRequestType == ODRequestType.ReadFromBus || ODRequestType == ODRequestType.WriteTableToBus || ODRequestType == ODRequestType.ReadFromBusToTable || ODRequestType == ODRequestType.WriteToBus)
					{
                        string index = CTool.ToString(DCommPar.OD.tbl.Rows[i]["Index"]);
                        string subIndex = CTool.ToString(DCommPar.OD.tbl.Rows[i]["SubIndex"]);

						int pos = this.tblHash.GetPos(index, subIndex);
						if (pos >=0)
						{
							// Only the two kinds whose result comes back into the table change the
							// dictionary row. ReadFromBus and WriteToBus leave its state alone.
							if (ODRequestType == ODRequestType.ReadFromBusToTable || ODRequestType == ODRequestType.WriteTableToBus)
							{
                                tblTable.Rows[pos].BeginEdit();
                                tblTable.Rows[pos]["consistency"] = "Pending";
                                tblTable.Rows[pos]["errormessage"] = "";
                                tblTable.Rows[pos].EndEdit();
                                tblTable.Rows[pos].AcceptChanges();
                                CollectionChangedItem item = new CollectionChangedItem(tblTable.Rows[pos]["rowID"].ToString(), tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
                                this.OnItemReplaced(item, item);
                            }
                            DCommPar.OD.tbl.Rows[i].BeginEdit();
                            switch (ODRequestType)
							{
                                case ODRequestType.ReadFromBus:
                                case ODRequestType.ReadFromBusToTable:
  								    DCommPar.OD.tbl.Rows[i]["ODDataType"] = tblTable.Rows[pos]["dataType"];
                                    break;
                                case ODRequestType.WriteToBus:
                                    DCommPar.OD.tbl.Rows[i]["ODDataType"] = tblTable.Rows[pos]["dataType"];
                                    break;
							case ODRequestType.WriteTableToBus:
								if (ODDataType != ODDataType.UNICODE_STRING)
								{
									// Fixed-length strings are padded with '\0' up to the stored
									// length. For example, length 8 and "V1.2" gives "V1.2" plus
									// four nulls. A value longer than the length makes Append
									// throw ArgumentOutOfRangeException.
									if (ODDataType == ODDataType.VISIBLE_STRING)
									{
										//if visible string less or equal than the specified length the string will be filled up with null characters
										int length = Int32.Parse(CTool.ToString(tblTable.Rows[pos]["length"]));
										StringBuilder StrBuilder = new StringBuilder(CTool.ToString(tblTable.Rows[pos]["value"]));
										StrBuilder.Append('\0', (length - StrBuilder.Length));
										DCommPar.OD.tbl.Rows[i]["value"] = StrBuilder.ToString();
									}
									else
										DCommPar.OD.tbl.Rows[i]["value"] = tblTable.Rows[pos]["value"];
								}
								DCommPar.OD.tbl.Rows[i]["ODDataType"] = tblTable.Rows[pos]["dataType"];
                                break;
                      }
								DCommPar.OD.tbl.Rows[i].EndEdit();
								DCommPar.OD.tbl.Rows[i].AcceptChanges();
							}
						}
					}

			}
		}

		/// <summary>
		/// Final stage, writing bus results back. Abort, Cancel and Error/TimeoutError set the
		/// consistency to Aborted, Cancelled or Error, with the request message for the first and
		/// last. OK sets Uploaded and stores the read value, or sets Downloaded. Only
		/// ReadFromBusToTable and WriteTableToBus change the row, but every found row raises
		/// Replace.
		/// </summary>
		public void ResponseProcessor(DCommPar DCommPar)
		{
			lock(tblTable)
			{
				for (int i=0; i < DCommPar.OD.tbl.Rows.Count; i++ )
				{
					string index = CTool.ToString(DCommPar.OD.tbl.Rows[i]["Index"]);
					string subIndex = CTool.ToString(DCommPar.OD.tbl.Rows[i]["SubIndex"]);
					// The data type is parsed before the address lookup, so an invalid ODDataType
					// throws even for a request whose address is unknown.
					ODDataType ODDataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODDataType"]));
					int pos = this.tblHash.GetPos(index, subIndex);
					if (pos >= 0)
					{
                        ODResponseType ODResponseType = (ODResponseType)Enum.Parse(typeof(ODResponseType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODResponseType"]));
						ODRequestType ODRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(DCommPar.OD.tbl.Rows[i]["ODRequestType"]));
						tblTable.Rows[pos].BeginEdit();
						switch (ODResponseType)
						{
							case ODResponseType.Abort:
								if (ODRequestType == ODRequestType.ReadFromBusToTable || ODRequestType == ODRequestType.WriteTableToBus)
								{
									tblTable.Rows[pos]["consistency"] = "Aborted";
									tblTable.Rows[pos]["errormessage"] = DCommPar.OD.tbl.Rows[i]["Message"];
								}
								break;
							case ODResponseType.Cancel:
								if (ODRequestType == ODRequestType.ReadFromBusToTable || ODRequestType == ODRequestType.WriteTableToBus)
								{
									tblTable.Rows[pos]["consistency"] = "Cancelled";
									tblTable.Rows[pos]["errormessage"] = "";
								}

								break;
							case ODResponseType.Error:
							case ODResponseType.TimeoutError:
								if (ODRequestType == ODRequestType.ReadFromBusToTable || ODRequestType == ODRequestType.WriteTableToBus)
								{
									tblTable.Rows[pos]["consistency"] = "Error";
									tblTable.Rows[pos]["errormessage"] = DCommPar.OD.tbl.Rows[i]["Message"];
								}
								break;
							case ODResponseType.OK:
								switch (ODRequestType)
								{
									case ODRequestType.ReadFromBusToTable:
										tblTable.Rows[pos]["consistency"] = "Uploaded";
										tblTable.Rows[pos]["errormessage"] = "";
										// UNICODE_STRING rows keep their table value. Other types
										// take the bus value and have their display columns
										// recomputed at once.
										if (ODDataType != ODDataType.UNICODE_STRING)
										{
											tblTable.Rows[pos]["value"] = DCommPar.OD.tbl.Rows[i]["value"];
											this.SetScalingValuesAndUnit(pos);
										}
										break;
									case ODRequestType.WriteTableToBus:
										tblTable.Rows[pos]["consistency"] = "Downloaded";
										tblTable.Rows[pos]["errormessage"] = "";
										break;
								}
								break;
						}
						tblTable.Rows[pos].EndEdit();
						tblTable.Rows[pos].AcceptChanges();
							CollectionChangedItem item = new CollectionChangedItem(tblTable.Rows[pos]["rowID"].ToString(), tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
							this.OnItemReplaced(item, item);
					}
				}
			}
		}
		/// <summary>
		/// Get software version row from device
		/// </summary>
		/// <returns></returns>
		public DataTable GetSWVersion()
		{
			try
			{
				return this.GetObjectByName(entries[EntryEnum.SWVersion].Name);
			}
			catch
			{
				return this.Select(entries[EntryEnum.SWVersion].Index, entries[EntryEnum.SWVersion].SubIndex);
			}
		}
		/// <summary>
		/// Get software version row from device or if does not exists create it.
		/// </summary>
		/// <returns></returns>
		public DataTable GetSWVersionOrDefaultIndexSubIndex()
		{
			try
			{
				return this.GetSWVersion();
			}
			catch
			{
				DataTable dt = this.tblTable.Clone();
				DataRow dr = dt.NewRow();
				dr.BeginEdit();
        dr["RowID"] = Guid.NewGuid().ToString();
        dr["index"] = entries[EntryEnum.SWVersion].Index;
				dr["subindex"] = entries[EntryEnum.SWVersion].SubIndex;
				dr["Consistency"] = "Inconsistent"; 
				dr["dataType"] = ODDataType.VISIBLE_STRING.ToString(); 
				dr["accessType"] = ODAccessType.RO.ToString();
				dr["representation"] = Representation.Default.ToString(); 
				dr["LowLimitRep"] = GetDefaultMinValue(ODDataType.VISIBLE_STRING);
				dr["HighLimitRep"] = GetDefaultMaxValue(ODDataType.VISIBLE_STRING); 
				// The int is stored as "1" because the column is string-typed.
				dr["Unit"] = 1;
				dr["value"] = "";
				dr.EndEdit();
				dt.Rows.Add(dr);
				dt.Rows[dt.Rows.Count - 1].AcceptChanges();
				return dt;
			}
		}
		/// <summary>
		/// Get hardware version row from device
		/// </summary>
		/// <returns></returns>
		public DataTable GetHWVersion()
		{
			try
			{
				return this.GetObjectByName(entries[EntryEnum.HWVersion].Name);
			}
			catch
			{
				return this.Select(entries[EntryEnum.HWVersion].Index, entries[EntryEnum.HWVersion].SubIndex);
			}
		}
		/// <summary>
		/// Get hardware version row from device or if does not exists create it.
		/// </summary>
		/// <returns></returns>
		public DataTable GetHWVersionOrDefaultIndexSubIndex()
		{
			try
			{
				return this.GetHWVersion();
			}
			catch
			{
				DataTable dt = this.tblTable.Clone();
				DataRow dr = dt.NewRow();
				dr.BeginEdit();
				dr["RowID"] = Guid.NewGuid().ToString();
                dr["index"] = entries[EntryEnum.HWVersion].Index;
				dr["subindex"] = entries[EntryEnum.HWVersion].SubIndex;
				dr["Consistency"] = "Inconsistent"; 
				dr["dataType"] = ODDataType.VISIBLE_STRING.ToString(); 
				dr["accessType"] = ODAccessType.RO.ToString();
				dr["representation"] = Representation.Default.ToString(); 
				dr["LowLimitRep"] = GetDefaultMinValue(ODDataType.VISIBLE_STRING);
				dr["HighLimitRep"] = GetDefaultMaxValue(ODDataType.VISIBLE_STRING); 
				dr["Unit"] = 1;
				dr["value"] = "";
				dr.EndEdit();
				dt.Rows.Add(dr);
				dt.Rows[dt.Rows.Count - 1].AcceptChanges();
				return dt;
			}
		}
		/// <summary>
		/// Get device name row from device
		/// </summary>
		/// <returns></returns>
		public DataTable GetDeviceName()
		{
			try
			{
				return this.GetObjectByName(entries[EntryEnum.DeviceName].Name);
			}
			catch
			{
				return this.Select(entries[EntryEnum.DeviceName].Index, entries[EntryEnum.DeviceName].SubIndex);
			}
		}
		/// <summary>
		/// Get device name row from device or if does not exists create it.
		/// </summary>
		/// <returns></returns>
		public DataTable GetDeviceNameOrDefaultIndexSubIndex()
		{
			try
			{
				return this.GetDeviceName();
			}
			catch
			{
				DataTable dt = this.tblTable.Clone();
				DataRow dr = dt.NewRow();
				dr.BeginEdit();
				dr["RowID"] = Guid.NewGuid().ToString();
                dr["index"] = entries[EntryEnum.DeviceName].Index;
				dr["subindex"] = entries[EntryEnum.DeviceName].SubIndex;
				dr["Consistency"] = "Inconsistent"; 
				dr["dataType"] = ODDataType.VISIBLE_STRING.ToString(); 
				dr["accessType"] = ODAccessType.RO.ToString();
				dr["representation"] = Representation.Default.ToString(); 
				dr["LowLimitRep"] = GetDefaultMinValue(ODDataType.VISIBLE_STRING);
				dr["HighLimitRep"] = GetDefaultMaxValue(ODDataType.VISIBLE_STRING); 
				dr["Unit"] = 1;
				dr["value"] = "";
				dr.EndEdit();
				dt.Rows.Add(dr);
				dt.Rows[dt.Rows.Count - 1].AcceptChanges();
				return dt;
			}
		}

		/// <summary>
		/// Reads defaultValue, not Value, from each of the three well-known rows and from the row
		/// named "Checksum Device XML File". Any lookup or read failure puts MISSING in that out
		/// value, and the method then returns false. The other values are still filled.
		/// </summary>
		public bool GetDeviceXMLInformation(ref string SWversion, ref string HWversion, ref string DeviceName, ref string XMLChecksum)
		{
			bool allFound = true;
			DataTable dt;
			try
			{
				dt = this.GetSWVersion();
				SWversion = CTool.ToString(dt.Rows[0]["defaultValue"]);
			}
			catch
			{
				SWversion = MISSING;
				allFound = false;
			}
			try
			{
				dt = this.GetHWVersion();
				HWversion = CTool.ToString(dt.Rows[0]["defaultValue"]);
			}
			catch
			{
				HWversion = MISSING;
				allFound = false;
			}
			try
			{
				dt = this.GetDeviceName();
				DeviceName = CTool.ToString(dt.Rows[0]["defaultValue"]);
			}
			catch
			{
				DeviceName = MISSING;
				allFound = false;
			}
			try
			{
				dt = this.GetObjectByName("Checksum Device XML File");
				XMLChecksum = CTool.ToString(dt.Rows[0]["defaultValue"]);
				// The checksum text is converted through CTool.DecToHex as an UNSIGNED32 and
				// prefixed with "0x".
				XMLChecksum = string.Format("0x{0}",CTool.DecToHex(XMLChecksum, ODDataType.UNSIGNED32.ToString()));
			}
			catch
			{
				XMLChecksum = MISSING;
				allFound = false;
			}
			return allFound;
		}

		/// <summary>
		/// Recomputes the display columns for every row. A failure on one row is swallowed, so the
		/// others are still processed.
		/// </summary>
		public void SetAllScalingValuesAndUnits()
		{
			lock (tblTable)
			{
				for (int i = 0; i < tblTable.Rows.Count; i++ )
					try{this.SetScalingValuesAndUnit(i);}catch(Exception){}
			}
		}
		/// <summary>
		/// Derives ValueRep, lowLimitRep, highLimitRep, defaultValueRep and unit from the stored
		/// raw text, according to data type and representation. Any exception, such as unparsable
		/// text, is swallowed and leaves the row's previous display values in place.
		/// GetScalingValue and GetUnit take the same lock again, which is allowed because it is
		/// re-entrant.
		/// </summary>
		private void SetScalingValuesAndUnit(int pos)
		{
			lock(tblTable)
			{
				string index		= CTool.ToString(tblTable.Rows[pos]["index"]);
				string subIndex		= CTool.ToString(tblTable.Rows[pos]["subindex"]);
				string ValueRep		= "";
				string LowLimitRep	= "";
                string HighLimitRep = "";
				string DefaultValueRep = "";
				string Unit			= "";
				ODDataType DataType = (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(tblTable.Rows[pos]["DataType"]));
				Representation Rep  = (Representation)Enum.Parse(typeof(Representation), CTool.ToString(tblTable.Rows[pos]["Representation"]));
				string Value		= CTool.ToString(tblTable.Rows[pos]["Value"]);
				string LowLimit	= CTool.ToString(tblTable.Rows[pos]["LowLimit"]);
				string HighLimit	= CTool.ToString(tblTable.Rows[pos]["HighLimit"]);
				string DefaultValue	= CTool.ToString(tblTable.Rows[pos]["defaultValue"]);
				string scalingRef	= CTool.ToString(tblTable.Rows[pos]["ScalingRef"]);
				double ScalingValue = 1;
				try
				{
					switch (DataType)
					{
						case ODDataType.INT8:
						case ODDataType.INT16:
						case ODDataType.INT32:
						case ODDataType.UNSIGNED8:
						case ODDataType.UNSIGNED16:
						case ODDataType.UNSIGNED32:
						case ODDataType.INT64:
						case ODDataType.UNSIGNED64:
							// Empty integer Value or defaultValue text is treated as "0" before
							// conversion. Limits are not defaulted, so empty limits can make Hex
							// or Scaled conversion fail.
							if(Value == "")
								Value = "0";
							if(DefaultValue == "")
								DefaultValue = "0";
						
							// Only Dec, Hex and Scaled are handled for integers. With
							// Representation.Default every display column and the unit are written
							// as empty strings.
							switch (Rep)
							{
								case Representation.Dec:
									ValueRep		= Value;
									LowLimitRep	= LowLimit;
									HighLimitRep	= HighLimit;
									DefaultValueRep = DefaultValue;
									Unit			= "";
								break;
								case Representation.Hex:
									ValueRep		= "0x" + CTool.DecToHex(Value,DataType.ToString());
									LowLimitRep	= "0x" + CTool.DecToHex(LowLimit,DataType.ToString());
									HighLimitRep	= "0x" + CTool.DecToHex(HighLimit,DataType.ToString());
									DefaultValueRep = "0x" + CTool.DecToHex(DefaultValue,DataType.ToString());
									Unit			= "";
								break;
								// Raw integers are multiplied by the factor as double. For
								// example, Value 250, limits 0..1000 and factor 0.01 give 2.5 and
								// 0..10.
								case Representation.Scaled:
									ScalingValue	= this.GetScalingValue(scalingRef);
									Unit			= this.GetUnit(scalingRef);
									if(DataType == ODDataType.UNSIGNED64)
									{
										// UNSIGNED64 text is parsed as UInt64, so values above
										// Int64.MaxValue convert instead of overflowing the signed
										// parse.
										ValueRep		= CTool.ToString(CTool.ToUInt64(Value) * ScalingValue);
										LowLimitRep	= CTool.ToString(CTool.ToUInt64(LowLimit) * ScalingValue);
										HighLimitRep	= CTool.ToString(CTool.ToUInt64(HighLimit) * ScalingValue);
										DefaultValueRep = CTool.ToString(CTool.ToUInt64(DefaultValue) * ScalingValue);
									}
									else
									{
										ValueRep		= CTool.ToString(CTool.ToInt64(Value) * ScalingValue);
										LowLimitRep	= CTool.ToString(CTool.ToInt64(LowLimit) * ScalingValue);
										HighLimitRep	= CTool.ToString(CTool.ToInt64(HighLimit) * ScalingValue);
										DefaultValueRep = CTool.ToString(CTool.ToInt64(DefaultValue) * ScalingValue);
									}
									
								break;
							}					
							break;	
						case ODDataType.REAL32:
						case ODDataType.REAL64:
							switch (Rep)
							{
								case Representation.Dec:
								// Parsing and re-formatting through float or double turns the
								// stored text into the canonical form CTool.ToString produces for
								// that width.
								if(DataType == ODDataType.REAL32)
								{
									ValueRep		= CTool.ToString(CTool.ToSingle(Value));
									LowLimitRep	= CTool.ToString(CTool.ToSingle(LowLimit));
									HighLimitRep	= CTool.ToString(CTool.ToSingle(HighLimit));
									DefaultValueRep = CTool.ToString(CTool.ToSingle(DefaultValue));
									Unit			= "";
								}
								else //is Double
								{
									ValueRep		= CTool.ToString(CTool.ToDouble(Value));
									LowLimitRep	= CTool.ToString(CTool.ToDouble(LowLimit));
									HighLimitRep	= CTool.ToString(CTool.ToDouble(HighLimit));
									DefaultValueRep = CTool.ToString(CTool.ToDouble(DefaultValue));
									Unit			= "";
								}
									break;
								case Representation.Hex:
									if(DataType == ODDataType.REAL32)
									{
										Unit = "";
										// Hex for REAL32 formats the AsUInt32 view of each value
										// held in UInt32SingleUnion, as an UNSIGNED32. The REAL64
										// branch does the same with UInt64DoubleUnion and
										// UNSIGNED64.
										UInt32SingleUnion temp = new UInt32SingleUnion((float)CTool.ToDouble(Value));

										ValueRep		= "0x" + CTool.DecToHex(temp.AsUInt32.ToString(), ODDataType.UNSIGNED32.ToString());
										temp = new UInt32SingleUnion((float)CTool.ToDouble(LowLimit));
										LowLimitRep	= "0x" + CTool.DecToHex(temp.AsUInt32.ToString(), ODDataType.UNSIGNED32.ToString());
										temp = new UInt32SingleUnion((float)CTool.ToDouble(HighLimit));
										HighLimitRep	= "0x" + CTool.DecToHex(temp.AsUInt32.ToString(), ODDataType.UNSIGNED32.ToString());
										temp = new UInt32SingleUnion((float)CTool.ToDouble(DefaultValue));
										DefaultValueRep = "0x" + CTool.DecToHex(temp.AsUInt32.ToString(), ODDataType.UNSIGNED32.ToString());
									}
									else //is Double
									{
										Unit = "";
										UInt64DoubleUnion temp = new UInt64DoubleUnion(CTool.ToDouble(Value));

										ValueRep		= "0x" + CTool.DecToHex(temp.AsUInt64.ToString(), ODDataType.UNSIGNED64.ToString());
										temp = new UInt64DoubleUnion(CTool.ToDouble(LowLimit));
										LowLimitRep	= "0x" + CTool.DecToHex(temp.AsUInt64.ToString(), ODDataType.UNSIGNED64.ToString());
										temp = new UInt64DoubleUnion(CTool.ToDouble(HighLimit));
										HighLimitRep	= "0x" + CTool.DecToHex(temp.AsUInt64.ToString(), ODDataType.UNSIGNED64.ToString());
										temp = new UInt64DoubleUnion(CTool.ToDouble(DefaultValue));
										DefaultValueRep = "0x" + CTool.DecToHex(temp.AsUInt64.ToString(), ODDataType.UNSIGNED64.ToString());
									}
								break;
							case Representation.Scaled:
								// Real values are scaled the same way as integers, and the unit
								// comes from the ScalingRef/"Unit" row.
								ScalingValue	= this.GetScalingValue(scalingRef);
								ValueRep		= CTool.ToString(CTool.ToDouble(Value) * ScalingValue);
								LowLimitRep	= CTool.ToString(CTool.ToDouble(LowLimit) * ScalingValue);
								HighLimitRep	= CTool.ToString(CTool.ToDouble(HighLimit) * ScalingValue);
								DefaultValueRep = CTool.ToString(CTool.ToDouble(DefaultValue) * ScalingValue);
								Unit			= this.GetUnit(scalingRef);
								break;
							}
							break;
						// Strings are shown as stored in every representation, and the unit stays
						// empty.
						case ODDataType.VISIBLE_STRING:
						case ODDataType.UNICODE_STRING:
							ValueRep		= Value;
							LowLimitRep	= LowLimit;
							HighLimitRep	= HighLimit;
							DefaultValueRep = DefaultValue;
							break;
					}

					// All five display columns are written in one edit and accepted, so a failure
					// earlier in the method leaves all of them unchanged.
					tblTable.Rows[pos].BeginEdit();
					tblTable.Rows[pos]["ValueRep"]			= ValueRep;
					tblTable.Rows[pos]["lowLimitRep"]		= LowLimitRep;
					tblTable.Rows[pos]["highLimitRep"]		= HighLimitRep;
					tblTable.Rows[pos]["defaultValueRep"]	= DefaultValueRep;
					tblTable.Rows[pos]["unit"]				= Unit;
					tblTable.Rows[pos].EndEdit();
					tblTable.Rows[pos].AcceptChanges();
				}
				catch(Exception)
				{
				}
			}
		}

      /// <summary>
      /// Returns the raw packed unit code for the entry's ScalingRef, or 0 when no Unit row exists.
      /// An unknown address throws.
      /// </summary>
      public UInt32 GetUnitCode(string index, string subIndex)
      {
        lock(tblTable)
        {
          int pos = this.tblHash.GetPos(index, subIndex);
          if(pos <0 )
            throw new Exception("Object Dictionary entry was not found.");
          string ScalingRef = CTool.ToString(tblTable.Rows[pos]["ScalingRef"]);
          pos = CTool.Locate(tblTable, "nameIndex", "nameSubindex", ScalingRef, "Unit");
          if(pos < 0)
            return 0;
          else
          {
            return (uint)Convert.ToInt64(CTool.ToString(tblTable.Rows[pos]["Value"]));
          }
        }
      }

      /// <summary>
      /// Looks up the entry's ScalingRef and decodes its unit code. An unknown address throws.
      /// </summary>
      public string GetUnit(string index, string subIndex)
        {
          lock(tblTable)
          {
            int pos = this.tblHash.GetPos(index, subIndex);
            if(pos <0 )
              throw new Exception("Object Dictionary entry was not found.");
            string ScalingRef = CTool.ToString(tblTable.Rows[pos]["ScalingRef"]);
            return (this.GetUnit(ScalingRef));
          }
        }

        /// <summary>
        /// The packed code holds the prefix in bits 24-31, the numerator unit in bits 16-23 and the
        /// denominator unit in bits 8-15. Bits 0-7 are ignored. For example, 0xFD010300 gives
        /// prefix 253 "m", numerator 1 "m" and denominator 3 "s", which makes "mm/s". An unknown
        /// numerator or denominator yields "??". An unknown prefix simply adds nothing.
        /// </summary>
        private string DecodeUnitString(uint lUnitCode)
        {
            string UnitString = "";
            string SecondPartOfUnit = "";
            string ThirdPartOfUnit = "";

            // Check SI-Unit
            byte byNumeratorUnit = Convert.ToByte((lUnitCode >> 16) & 0xFF);
            byte byDenominatorUnit = Convert.ToByte((lUnitCode >> 8) & 0xFF);
            SecondPartOfUnit = GetSIUnit(byNumeratorUnit);
            ThirdPartOfUnit = GetSIUnit(byDenominatorUnit);
            if (((byNumeratorUnit != 0) && (SecondPartOfUnit == string.Empty))
                || ((byDenominatorUnit != 0) && (ThirdPartOfUnit == string.Empty)))
            {
                UnitString = STR_SIGN_OF_UNKNOWNSCALING;
                return UnitString;
            }

            // The prefix is prepended even when both unit bytes are zero, so 0x03000000 decodes to
            // just "k".
            byte byPrefix = Convert.ToByte((lUnitCode >> 24) & 0xFF);
            UnitString = GetPrefix(byPrefix);

            // Examples: numerator N with denominator m gives "N/m", an empty numerator with
            // denominator s gives "1/s", and numerator m with denominator "m/s^2" gives
            // "m/(m/s^2)".
            if (SecondPartOfUnit != "" && ThirdPartOfUnit != "")
                UnitString += PutIntoParenthesisIfHasMultipleDivisionMark(SecondPartOfUnit)
                    + "/" + PutIntoParenthesisIfHasMultipleDivisionMark(ThirdPartOfUnit);
            else if (SecondPartOfUnit != "")
                UnitString += SecondPartOfUnit;
            else if (ThirdPartOfUnit != "")
                UnitString += "1/" + PutIntoParenthesisIfHasMultipleDivisionMark(ThirdPartOfUnit);
            return UnitString;
        }

        /// <summary>
        /// Compound unit symbols are wrapped so they stay unambiguous inside a quotient.
        /// </summary>
        private static string PutIntoParenthesisIfHasMultipleDivisionMark(string exp)
        {
            if (HasExpressionMultipleDivisionMark(exp))
                return String.Format("({0})", exp);
            return exp;
        }

        /// <summary>
        /// Any "*" or "/" counts as compound. For example, "Pa*s" becomes "(Pa*s)", while "m^2"
        /// stays as it is.
        /// </summary>
        private static bool HasExpressionMultipleDivisionMark(string exp)
        {
            return exp.Contains("*") || exp.Contains("/");
        }

        /// <summary>
        /// Byte codes without a case, including zero's empty result, come back as an empty string.
        /// DecodeUnitString treats an empty result for a nonzero byte as an unknown unit.
        /// </summary>
        private string GetSIUnit(byte byteSIUnit)
        {
            switch (byteSIUnit)
            {
                case (byte)SI_UNITS.SI_UNIT_NONE:
                    return ("");
                case (byte)SI_UNITS.SI_UNIT_METRE:
                    return ("m");
                case (byte)SI_UNITS.SI_UNIT_KILOGRAM:
                    return ("kg");
                case (byte)SI_UNITS.SI_UNIT_SECOND:
                    return ("s");
                case (byte)SI_UNITS.SI_UNIT_AMPERE:
                    return ("A");
                case (byte)SI_UNITS.SI_UNIT_KELVIN:
                    return ("K");
                case (byte)SI_UNITS.SI_UNIT_MOLE:
                    return ("mol");
                case (byte)SI_UNITS.SI_UNIT_CANDELA:
                    return ("cd");

                case (byte)SI_UNITS.SI_UNIT_RADIAN:
                    return ("rad");
                case (byte)SI_UNITS.SI_UNIT_STERADIN:
                    return ("sr");

                case (byte)SI_UNITS.SI_UNIT_HERTZ:
                    return ("Hz");
                case (byte)SI_UNITS.SI_UNIT_NEWTON:
                    return ("N");
                case (byte)SI_UNITS.SI_UNIT_PASCAL:
                    return ("Pa");
                case (byte)SI_UNITS.SI_UNIT_JOULE:
                    return ("J");
                case (byte)SI_UNITS.SI_UNIT_WATT:
                    return ("W");
                case (byte)SI_UNITS.SI_UNIT_COULOMB:
                    return ("C");
                case (byte)SI_UNITS.SI_UNIT_VOLT:
                    return ("V");
                case (byte)SI_UNITS.SI_UNIT_FARAD:
                    return ("F");
                case (byte)SI_UNITS.SI_UNIT_OHM:
                    return ("ohm");
                case (byte)SI_UNITS.SI_UNIT_SIEMENS:
                    return ("S");
                case (byte)SI_UNITS.SI_UNIT_WEBER:
                    return ("Wb");
                case (byte)SI_UNITS.SI_UNIT_TESLA:
                    return ("T");
                case (byte)SI_UNITS.SI_UNIT_HENRY:
                    return ("H");
                case (byte)SI_UNITS.SI_UNIT_DEGREE_CELSIUS:
                    return ("°C");
                case (byte)SI_UNITS.SI_UNIT_LUMEN:
                    return ("lm");
                case (byte)SI_UNITS.SI_UNIT_LUX:
                    return ("lx");
                case (byte)SI_UNITS.SI_UNIT_BECQUEREL:
                    return ("Bq");
                case (byte)SI_UNITS.SI_UNIT_GRAY:
                    return ("Gy");
                case (byte)SI_UNITS.SI_UNIT_SIEVERT:
                    return ("Sv");
                case (byte)SI_UNITS.SI_UNIT_KATAL:
                    return ("kat");

                case (byte)SI_UNITS.SI_UNIT_GRADE_ANGLE:
                    return ("grad");
                case (byte)SI_UNITS.SI_UNIT_DEGREE_ANGLE:
                    return ("°");
                case (byte)SI_UNITS.SI_UNIT_MINUTE_ANGLE:
                    return ("'");
                case (byte)SI_UNITS.SI_UNIT_SECOND_ANGLE:
                    return ("''");
                case (byte)SI_UNITS.SI_UNIT_LITRE:
                    return ("l");
                case (byte)SI_UNITS.SI_UNIT_ARE:
                    return ("a");
                case (byte)SI_UNITS.SI_UNIT_HECTARE:
                    return ("ha");
                case (byte)SI_UNITS.SI_UNIT_MINUTE_TIME:
                    return ("min");
                case (byte)SI_UNITS.SI_UNIT_HOUR:
                    return ("h");
                case (byte)SI_UNITS.SI_UNIT_DAY:
                    return ("d");
                case (byte)SI_UNITS.SI_UNIT_YEAR:
                    return ("a");
                case (byte)SI_UNITS.SI_UNIT_GRAM:
                    return ("g");
                case (byte)SI_UNITS.SI_UNIT_TONNE:
                    return ("t");
                case (byte)SI_UNITS.SI_UNIT_BAR:
                    return ("bar");
                case (byte)SI_UNITS.SI_UNIT_POISE:
                    return ("P");
                case (byte)SI_UNITS.SI_UNIT_STOKES:
                    return ("St");
                case (byte)SI_UNITS.SI_UNIT_ELECTRONVOLT:
                    return ("eV");
                case (byte)SI_UNITS.SI_UNIT_ATOMIC_MASS_UNIT:
                    return ("u");
                case (byte)SI_UNITS.SI_UNIT_ASTRONOMIC_UNIT:
                    return ("AU");
                case (byte)SI_UNITS.SI_UNIT_PARSEC:
                    return ("pc");
                case (byte)SI_UNITS.SI_UNIT_METER_PER_SQUARE_SECOND:
                    return ("m/s^2");
                case (byte)SI_UNITS.SI_UNIT_NEWTON_METRE:
                    return ("Nm");
                case (byte)SI_UNITS.SI_UNIT_SQUARE_SECOND:
                    return ("s^2");
                case (byte)SI_UNITS.SI_UNIT_SQUARE_METRE:
                    return ("m^2");
                case (byte)SI_UNITS.SI_UNIT_CUBIC_METRE:
                    return ("m^3");
                case (byte)SI_UNITS.SI_UNIT_PASCAL_SECOND:
                    return ("Pa*s");
                case (byte)SI_UNITS.SI_UNIT_JOULE_PER_KILOGRAM_KELVIN:
                    return ("J/(kg*K)");
                case (byte)SI_UNITS.SI_UNIT_WATT_PER_METER_KELVIN:
                    return ("W/(m*K)");
                case (byte)SI_UNITS.SI_UNIT_JOULE_PER_MOLE_KELVIN:
                    return ("J/(mol*K)");
                case (byte)SI_UNITS.SI_UNIT_WATT_PER_SQUARE_METER_STERADIAN:
                    return ("W/(m^2*sr)");
                case (byte)SI_UNITS.SI_UNIT_KATAL_PER_CUBIC_METER:
                    return ("kat/m^3");

                case (byte)SI_UNITS.SI_UNIT_REVOLUTION:
                    return ("rev");
                case (byte)SI_UNITS.SI_UNIT_REVOLUTION_PER_SECOND:
                    return ("rev/s");
                case (byte)SI_UNITS.SI_UNIT_REVOLUTION_PER_MINUTE:
                    return ("rev/min");
                case (byte)SI_UNITS.SI_UNIT_REVOLUTION_PER_HOUR:
                    return ("rev/h");
                case (byte)SI_UNITS.SI_UNIT_REVOLUTION_PER_MINUTE_SECOND:
                    return ("rev/(min*s)");
                case (byte)SI_UNITS.SI_UNIT_METER_PER_SECOND:
                    return ("m/s");
                case (byte)SI_UNITS.SI_UNIT_METER_PER_MINUTE:
                    return ("m/min");
                case (byte)SI_UNITS.SI_UNIT_METER_PER_HOUR:
                    return ("m/h");
                case (byte)SI_UNITS.SI_UNIT_RATIO:
                    return ("%");
                case (byte)SI_UNITS.SI_UNIT_STEPS:
                    return ("steps");
                case (byte)SI_UNITS.SI_UNIT_STEPS_PER_REVOLUTION:
                    return ("steps/rev");
                case (byte)SI_UNITS.SI_UNIT_AMPERE_SEC:
                    return ("As");
                case (byte)SI_UNITS.SI_UNIT_VOLT_SEC:
                    return ("Vs");
                case (byte)SI_UNITS.SI_UNIT_NEWTON_METRE_PER_SECOND:
                    return ("Nm/s");
                case (byte)SI_UNITS.VOLT_SECOND2:
                    return ("V*s^2");
                case (byte)SI_UNITS.VOLT_SECOND3:
                    return ("V*s^3");
                case (byte)SI_UNITS.NEWTON_METRE_SECOND:
                    return ("Nm*s");
                case (byte)SI_UNITS.NEWTON_METRE_SECOND2:
                    return ("Nm*s^2");
                case (byte)SI_UNITS.KILOGRAM_METER2:
                    return ("kg*m^2");

                default:
                    return (string.Empty);
            }
        }

        /// <summary>
        /// Unknown prefix bytes return an empty string, so the unit is shown without a prefix
        /// instead of being flagged as unknown.
        /// </summary>
        private string GetPrefix(byte bytePrefix)
        {
            switch (bytePrefix)
            {
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_NONE:
                    return ("");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_EXA:
                    return ("E");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_PETA:
                    return ("P");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_TERA:
                    return ("T");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_GIGA:
                    return ("G");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_MEGA:
                    return ("M");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_KILO:
                    return ("k");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_HECTO:
                    return ("h");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_DECA:
                    return ("da");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_DECI:
                    return ("d");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_CENTI:
                    return ("c");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_MILLI:
                    return ("m");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_MICRO:
                    return ("u");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_NANO:
                    return ("n");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_PICO:
                    return ("p");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_FEMTO:
                    return ("f");
                case (byte)SI_UNIT_PREFIXES.SI_UNIT_PREFIX_ATTO:
                    return ("a");
                default:
                    return ("");
            }
        }

        /// <summary>
        /// The type's minimum as text. VISIBLE_STRING and UNICODE_STRING both give "0". Any type
        /// without a case throws, and the static DefaultLowLimitRep initializer depends on this
        /// method.
        /// </summary>
        public static string GetDefaultMinValue(ODDataType DataType)
        {
            switch (DataType)
            {
                case ODDataType.INT8:
                    return ((sbyte.MinValue).ToString());
                case ODDataType.INT16:
                    return ((Int16.MinValue).ToString());
                case ODDataType.INT32:
                    return ((Int32.MinValue).ToString());
                case ODDataType.INT64:
                    return ((Int64.MinValue).ToString());
                case ODDataType.UNSIGNED8:
                    return ((byte.MinValue).ToString());
                case ODDataType.UNSIGNED16:
                    return ((UInt16.MinValue).ToString());
                case ODDataType.UNSIGNED32:
                    return ((UInt32.MinValue).ToString());
                case ODDataType.UNSIGNED64:
                    return ((UInt64.MinValue).ToString());
                case ODDataType.REAL32:
                    return CTool.ToString(Single.MinValue);
                case ODDataType.REAL64:
                    return CTool.ToString(Double.MinValue);
                case ODDataType.VISIBLE_STRING:
                    return ("0");
                case ODDataType.UNICODE_STRING:
                    return ("0");
                default:
                    throw new Exception("Wrong Data Type.");
            }

        }

        /// <summary>
        /// The type's maximum as text. VISIBLE_STRING gives "255" and UNICODE_STRING gives "0". Any
        /// type without a case throws.
        /// </summary>
        public static string GetDefaultMaxValue(ODDataType DataType)
        {
            switch (DataType)
            {
                case ODDataType.INT8:
                    return ((sbyte.MaxValue).ToString());
                case ODDataType.INT16:
                    return ((Int16.MaxValue).ToString());
                case ODDataType.INT32:
                    return ((Int32.MaxValue).ToString());
                case ODDataType.INT64:
                    return ((Int64.MaxValue).ToString());
                case ODDataType.UNSIGNED8:
                    return ((byte.MaxValue).ToString());
                case ODDataType.UNSIGNED16:
                    return ((UInt16.MaxValue).ToString());
                case ODDataType.UNSIGNED32:
                    return ((UInt32.MaxValue).ToString());
                case ODDataType.UNSIGNED64:
                    return ((UInt64.MaxValue).ToString());
                case ODDataType.REAL32:
                    return CTool.ToString(Single.MaxValue);
                case ODDataType.REAL64:
                    return CTool.ToString(Double.MaxValue);
                case ODDataType.VISIBLE_STRING:
                    return ("255");
                case ODDataType.UNICODE_STRING:
                    return ("0");
                default:
                    throw new Exception("Wrong Data Type.");
            }

        }

     

        /// <summary>
        /// Stores any status text as the row's consistency, clears its error message and raises
        /// Replace. An unknown RowID throws.
        /// </summary>
        public void SetConsistencyToStatus(string RowID, string status)
        { 
                int pos;
			    lock(tblTable)
			    {
				    pos = this.tblHash.GetPos(RowID);
				    if(pos<0)
					    throw new Exception("Object Dictionary entry was not found.");

                    tblTable.Rows[pos]["consistency"] = status;
					tblTable.Rows[pos]["errormessage"] = "";
                    tblTable.Rows[pos].AcceptChanges();
          }
          CollectionChangedItem item = new CollectionChangedItem(tblTable.Rows[pos]["rowID"].ToString(), tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
          this.OnItemReplaced(item, item);
        }  
        
        /// <summary>
        /// Runs Merge twice. The first pass only builds the report, which goes to OnMergeODGroup
        /// handlers. The second pass inserts memberships only if a handler set DoMerge. With no
        /// handler subscribed, nothing is merged.
        /// </summary>
        public void MergeODGroup(DataTable tblNewObjectDictionary, DataTable tblNewObjectDictionaryGroup)
        {
            MergeODGroupEventArgs e = new MergeODGroupEventArgs(Merge(tblNewObjectDictionary, tblNewObjectDictionaryGroup, MergeTask.MakeLog));
            if (this.OnMergeODGroup != null)
            {
                OnMergeODGroup(this, e);
            }
            if (e.DoMerge)
            {
                Merge(tblNewObjectDictionary, tblNewObjectDictionaryGroup, MergeTask.Merge);
            }
        }

        /// <summary>
        /// Walks each distinct group of the imported membership table once. Each member's imported
        /// RowID is resolved to an index/subindex through tblNewObjectDictionary and then looked up
        /// in this dictionary. Found members are counted and, for MergeTask.Merge, added under this
        /// device's ID. Missing ones are listed in the report.
        /// </summary>
        private string Merge(DataTable tblNewObjectDictionary, DataTable tblNewObjectDictionaryGroup, MergeTask task)
        {
            bool New = false;
            int ImpCnt = 0;
            string Modified = "", NotModified = "";
            string NotFoundObjects = "";
            int NotFoundCnt = 0;
            List<string> groupNames = new List<string>();
           
            for (int i = 0; i < tblNewObjectDictionaryGroup.Rows.Count; i++)
            {
                // Names are compared upper-cased here, so "Drive" and "DRIVE" count as one group,
                // processed under the spelling seen first.
                if (!groupNames.Contains(CTool.ToString(tblNewObjectDictionaryGroup.Rows[i]["groupName"]).ToUpper()))
                {
                    groupNames.Add(CTool.ToString(tblNewObjectDictionaryGroup.Rows[i]["groupName"]).ToUpper());

                    string GroupName = CTool.ToString(tblNewObjectDictionaryGroup.Rows[i]["groupName"]);
                    New = true;
                    ImpCnt = 0;
                    NotFoundObjects = "";
                    NotFoundCnt = 0;
                    
                    // Whether the group already exists is decided with a case-sensitive
                    // comparison, unlike the de-duplication above.
                    for (int j = 0; j < tblGroups.Rows.Count; j++)
                    {
                        if (String.Compare(CTool.ToString(tblGroups.Rows[j]["groupName"]), GroupName, false) == 0)
                        {
                            New = false;
                            break;
                        }
                    }
                    // Collects every imported membership of the current group, comparing names
                    // without regard to case.
                    for (int j = 0; j < tblNewObjectDictionaryGroup.Rows.Count; j++)
                    {
                        if (String.Compare(CTool.ToString(tblNewObjectDictionaryGroup.Rows[i]["groupName"]),
                            CTool.ToString(tblNewObjectDictionaryGroup.Rows[j]["groupName"]), true) == 0)
                        {
                            string index="", subIndex="" , name="";
                            for (int k = 0; k < tblNewObjectDictionary.Rows.Count; k++)
                            {
                                if (String.Compare(CTool.ToString(tblNewObjectDictionary.Rows[k]["rowID"]),
                                    CTool.ToString(tblNewObjectDictionaryGroup.Rows[j]["rowid"]), true) == 0)
                                {
                                    index = CTool.ToString(tblNewObjectDictionary.Rows[k]["index"]);
                                    subIndex = CTool.ToString(tblNewObjectDictionary.Rows[k]["subindex"]);
                                    name = CTool.ToString(tblNewObjectDictionary.Rows[k]["name"]);
                                    break;
                                }
                            }
                            // When an imported RowID has no row in the imported table, index and
                            // subIndex stay empty. The lookup then uses an empty key, and the
                            // member is reported with an empty address.
                            int pos = this.tblHash.GetPos(index, subIndex);
                            if (pos != -1)
                            {
                                ImpCnt++;
                                if (task == MergeTask.Merge)
                                {
                                    try
                                    {
                                        DataRow dr = tblGroups.NewRow();
                                        dr.BeginEdit();
                                        dr["GroupName"] = GroupName;
                                        dr["DeviceID"] = this.Device.ID;
                                        dr["RowID"] = CTool.ToString(tblTable.Rows[pos]["rowID"]);
                                        dr.EndEdit();
                                        tblGroups.Rows.Add(dr);
                                        tblGroups.AcceptChanges();
                                    }
                                    catch (ConstraintException)
                                    { }
                                }
                            }
                            else
                            {
                                    // Each missing member adds one tab-separated line, such as
                                    // "0x2000/0x01<TAB>Speed".
                                    NotFoundObjects += String.Format("{0}/{1}\t{2}\r\n", index, subIndex, name);
                                    NotFoundCnt++;

                            }
                        }
                    }
                    // Groups where no member was found go to the "Not imported groups" list and
                    // are not merged.
                    if (ImpCnt != 0)
                    {
                        Modified += String.Format("{0}\r\n{1}\r\nNumber of imported group members:\t{2}\r\n"
                            + "Number of missing entries:\t\t{3}\r\n{4}\r\n",
                            GroupName, (New) ? "New Group" : "Merged with an existing group", ImpCnt, NotFoundCnt, NotFoundObjects);
                    }
                    else
                    {
                        NotModified += String.Format("{0}\r\n", GroupName);
                    }
                }
            }
            return String.Format("Modified Groups:\r\n{0}\r\nNot imported groups:\r\n{1}", Modified, NotModified);
        }

		/// <summary>
		/// Copies the stored defaultValue into Value, marks the row Inconsistent, recomputes its
		/// display columns and raises Replace. An unknown RowID throws.
		/// </summary>
		public void UseDefaultValue(string rowID)
		{
			int pos;
			lock (tblTable)
			{
				pos = this.tblHash.GetPos(rowID);
				if (pos < 0)
					throw new Exception("Object Dictionary entry was not found.");
				tblTable.Rows[pos]["value"] = tblTable.Rows[pos]["defaultValue"];
				tblTable.Rows[pos]["consistency"] = "Inconsistent";

				tblTable.Rows[pos].AcceptChanges();
				this.SetScalingValuesAndUnit(pos);
			}
		  CollectionChangedItem item = new CollectionChangedItem(tblTable.Rows[pos]["rowID"].ToString(), tblTable.Rows[pos]["index"].ToString(), tblTable.Rows[pos]["subindex"].ToString());
      this.OnItemReplaced(item, item);
		}
		/// <summary>
		/// Class which represente the items in DataTable objectdictionary with fields: rowID, index, subindex
		/// </summary>
		public class TBLHash
		{
			Hashtable rowIDHash;
			Hashtable indexSubIndexHash;
			/// <summary>
			/// Constructor
			/// </summary>
			public TBLHash()
			{
				this.rowIDHash = new Hashtable();
			indexSubIndexHash = new Hashtable();
			}
			/// <summary>
			/// Set index and subindex or rowID in DataRow
			/// </summary>
			/// <param name="dr">DataRow</param>
			/// <param name="pos">Position of the row in tblTable</param>
			public void SetHash(DataRow dr, int pos)
			{
				// Hashtable.Add throws ArgumentException on an existing key. The RowID key is
				// added first, so a duplicate address throws after the RowID entry is already in
				// place.
				this.rowIDHash.Add(dr["rowID"].ToString().ToUpper(), pos);
				this.indexSubIndexHash.Add(dr["index"].ToString().ToUpper()+dr["subindex"].ToString().ToUpper(), pos);
			}
			/// <summary>
			/// Removes item with given rowID
			/// </summary>
			/// <param name="dr">DataRow which contains extractable RowID</param>
			public void RemoveHash(DataRow dr)
			{
				string rowId = dr["rowID"].ToString().ToUpper();
				int position = (int)this.rowIDHash[rowId];
				this.rowIDHash.Remove(rowId);
				string indexSubIndexKey = null;
				foreach (string key in indexSubIndexHash.Keys)
				{
					if (position == (int)indexSubIndexHash[key])
					{
						indexSubIndexKey = key;
						break;
					}
				}
				this.indexSubIndexHash.Remove(indexSubIndexKey);
			}
			/// <summary>
			/// Deletes the memories.(item will not exists anymore)
			/// </summary>
			public void Clear()
			{
				this.rowIDHash.Clear();
				indexSubIndexHash.Clear();
			}
			/// <summary>
			/// Gets the position by RowID
			/// </summary>
			/// <param name="rowID">RowID</param>
			/// <returns> Position of item. -1 if not exists</returns>
			public int GetPos(string rowID)
			{
				// The Hashtable indexer returns null for a missing key, which maps to -1.
				// Upper-casing the input makes lookups case-insensitive.
				object val = this.rowIDHash[rowID.ToUpper()];
				return val == null ? -1 : (int)val;
			}
			/// <summary>
			/// Gets the position be index and subindex
			/// </summary>
			/// <param name="index">index</param>
			/// <param name="subIndex">subIndex</param>
			/// <returns>Position of item. -1 if not exists</returns>
			public int GetPos(string index, string subIndex)
			{
				// The key is built the same way as in SetHash, so lookups ignore case in both
				// index and subindex.
				object val = this.indexSubIndexHash[index.ToUpper() + subIndex.ToUpper()];
				return val == null ? -1 : (int)val;
			}
		}
	}
}
