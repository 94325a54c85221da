/*
 * Keeps, for one device, an in-memory table of special memory access entries keyed by RowID and
 * looked up by Address, plus a separate table that assigns those rows to named groups. Editing
 * methods add, update, delete and annotate entries, each under a lock on the table it touches, and
 * the public properties hand out copies rather than the live tables. Bus traffic runs in three
 * calls on one DCommPar: RequestPreProcessor answers table-only requests at once and sets
 * NeedComm, RequestProcessor turns each bus request into an address-register write plus a
 * value-register read or write on the object dictionary, and ResponseProcessor pairs those results
 * back to the request and the stored row. ReadRegisterAddressesValues must have run first, because
 * it fills the register index, subindex and timeout fields that RequestProcessor queues. The
 * Consistency column tracks each row from Inconsistent after a local change, to Pending while
 * queued, to Uploaded, Downloaded or Error after the response.
 */
using System;
using System.Data;
using System.Collections;

namespace RalveLin
{
	/// <summary>
	/// Summary description for SpecialMemoryAccessObjects.
	/// </summary>
	public class SpecialMemoryAccessObjects : Notifier
	{	
		/// <summary>
		/// Pseudo-group name that GroupNames lists first and that SelectGroup answers with every
		/// row instead of looking in the group table.
		/// </summary>
		public static string ALLGroup = "ALL";
		private DDevice Device;

		/// <summary>
		/// Column names of the entry table, all created as string columns in the constructor; RowID
		/// becomes the primary key, and "group" is scratch space that SelectGroup overwrites.
		/// </summary>
		private static string[] FFields = {"DeviceID", "RowID", "selected", "group", 
											  "ErrorMessage", "Representation", "ValueRep", "Name", "Value", "Unit", 
											  "Consistency", "Description", "Address", "AccessType", "DataType"};

        public static string[] Fields
		{
			get { return FFields; }
		}

		/// <summary>
		/// Columns UpdateRow leaves untouched, so an edited copy cannot overwrite a value,
		/// consistency state or error message set by the bus or by SetValue.
		/// </summary>
		private static string[] FFieldsNotUpdated = {"Value", "Consistency", "ErrorMessage"};
		public static string[] FieldsNotUpdated
		{
			get { return FFieldsNotUpdated; }
		}

		/// <summary>
		/// Live entry table; it is also the lock object for every method that reads or writes it,
		/// which works because the field is readonly and never replaced.
		/// </summary>
		private readonly System.Data.DataTable tblTable;
		public System.Data.DataTable Table 
		{
			// Returns a copy taken under the lock, so callers can read or change it without
			// affecting the stored rows; changes must come back through UpdateRow, AddNewRow or
			// the setter.
			get {
				lock(tblTable)
				{
					return tblTable.Copy();
				}
			}
			// Replaces the contents rather than the table object, keeping the schema, primary key
			// and lock object; Merge matches incoming columns by name.
			set {
				lock(tblTable)
				{
					tblTable.Clear();
					tblTable.Merge(value);
				}
			}
		}
		public const string STR_TABLE = "Table";

		/// <summary>
		/// Columns of the group table; the three together form its primary key, so a row of a
		/// device can be in the same group only once.
		/// </summary>
		private static string[] FGroupFields = {"GroupName", "DeviceID", "RowID"};
		public static string[] GroupFields
		{
			get { return FGroupFields; }
		}
		/// <summary>
		/// Live group table, also its own lock object; the method that needs both tables takes
		/// tblTable first, then tblGroups.
		/// </summary>
		private readonly System.Data.DataTable tblGroups;
		public System.Data.DataTable Groups 
		{
			get {
				lock(tblGroups)
				{
					return tblGroups.Copy();
				}
			}
			set {
				lock(tblGroups)
				{
					tblGroups.Clear();
					tblGroups.Merge(value);
				}
			}
		}
		/// <summary>
		/// Object dictionary index, subindex and timeouts of the register objects, assigned only by
		/// ReadRegisterAddressesValues and read by RequestProcessor; they stay null until that
		/// lookup runs.
		/// </summary>
		private string RegisterAddress32Index;
		private string RegisterAddress32SubIndex;
		private string RegisterValue32Index;
		private string RegisterValue32SubIndex;
		private string RegisterValue32TimeOut;
		private string RegisterValue32TimeOutAtBegin;
		private string RegisterValue32TimeOutAtEnd;
		private string RegisterAddress16Index;
		private string RegisterAddress16SubIndex;
		private string RegisterValue16Index;
		private string RegisterValue16SubIndex;
		private string RegisterValue16TimeOut;
		private string RegisterValue16TimeOutAtBegin;
		private string RegisterValue16TimeOutAtEnd;
		/// <summary>
		/// Names under which ReadRegisterAddressesValues finds the four register objects in the
		/// device's object dictionary.
		/// </summary>
		private string RegisterAddress32 = "Special Communication Module : Register Address32";
		private string RegisterValue32 = "Special Communication Module : Register Value32";
		private string RegisterAddress16 = "Special Communication Module : Register Address16";
		private string RegisterValue16 = "Special Communication Module : Register Value16";
		
		public SpecialMemoryAccessObjects(DDevice Device)
		{
			this.Device = Device;
			tblTable = new System.Data.DataTable();
			for(int i = 0; i < FFields.Length; i++)
				tblTable.Columns.Add(FFields[i], System.Type.GetType("System.String"));
			// RowID is the key the edit methods use; Address has no constraint, so its uniqueness
			// rests only on the checks in AddNewRow and UpdateRow.
			tblTable.PrimaryKey = new DataColumn[] {tblTable.Columns["RowID"]};

			tblGroups = new System.Data.DataTable();
			for(int i = 0; i < FGroupFields.Length; i++)
				tblGroups.Columns.Add(FGroupFields[i], System.Type.GetType("System.String"));
			tblGroups.PrimaryKey = new DataColumn[] {tblGroups.Columns["GroupName"], 
														tblGroups.Columns["DeviceID"], tblGroups.Columns["RowID"]};
		}

		/// <summary>
		/// Searches the Address column and returns null rather than throwing when nothing matches;
		/// Select is the throwing variant.
		/// </summary>
		public DataTable Find(string address) 
		{
			lock(tblTable) {
				int r = CTool.Locate(tblTable, "Address", address);
				if (r < 0)
				{
					return null;
				}
				return CTool.GetRow(tblTable, r);
			}
		}
        public DataTable Select(string aAddress) 
        {
            DataTable result = this.Find(aAddress);
            if (result == null)
            {
                throw new Exception("Special Memory Access Object was not found. Address: " + aAddress);
            }
            return result;
        }
        /// <summary>
        /// Looks up by RowID instead of Address and throws when no row has it.
        /// </summary>
        public DataTable SelectByRowID(string RowID)
		{
			lock(tblTable) {
				int r = CTool.Locate(tblTable, "RowID", RowID);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				return CTool.GetRow(tblTable, r);
			}
		}

		/// <summary>
		/// Builds a one-row table with the entry schema, default values, a fresh GUID as RowID and
		/// the device ID; the row is not stored, so callers fill it and pass it to AddNewRow.
		/// </summary>
		public System.Data.DataTable GetNewRow()
		{
			lock(tblTable) {
				System.Data.DataTable tblRow = tblTable.Clone();
				DataRow dr = tblRow.NewRow();
				dr.BeginEdit();
				dr["DeviceID"] = Device.ID;
				dr["RowID"] = System.Guid.NewGuid().ToString();
				dr["Consistency"] = ConsistencyState.Inconsistent.ToString();
				dr["DataType"] = SMADataType.INT16.ToString();
				dr["Unit"] = "1";
				// Lower-case names still reach the columns because DataTable column lookup falls
				// back to a case-insensitive match when there is no exact one.
				dr["representation"] = Representation.Dec.ToString();
				dr["value"] = "0";
				dr["valuerep"] = "0";
				dr["accessType"] = "RO";
				dr.EndEdit();
				tblRow.Rows.Add(dr);

				// AcceptChanges marks the new row Unchanged before the table is handed out.
				tblRow.AcceptChanges();
				return tblRow;
			}
		}

		/// <summary>
		/// Rejects the row when its address already exists in the table, then merges it in keyed by
		/// RowID; only the first row of tblNew is checked.
		/// </summary>
		public void AddNewRow(DataTable tblNew)
		{
			lock(tblTable) {
				if (CTool.Locate(tblTable, "address", tblNew.Rows[0]["address"].ToString()) != -1) 
				{
					throw new Exception(string.Format("Multiple rows with same address: {0}!", tblNew.Rows[0]["address"].ToString())); 
				}
				tblTable.Merge(tblNew);
			}
		}

		/// <summary>
		/// Compares exactly, so a column name that differs only in case counts as updated.
		/// </summary>
		public bool IsNotUpdated(string Name) 
		{
            for (int i = 0; i < FFieldsNotUpdated.Length; i++)
                if (FFieldsNotUpdated[i] == Name) return true;
            return false;
		}

		/// <summary>
		/// Copies every column of the first row of tbl onto the stored row with the same RowID,
		/// except the FieldsNotUpdated columns.
		/// </summary>
		public void UpdateRow(DataTable tbl)
		{
			lock(tblTable) {
				int r = CTool.Locate(tblTable, "RowID", CTool.ToString(tbl.Rows[0]["RowID"]));
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				string address = tbl.Rows[0]["address"].ToString();
				// Example: if the new address belongs only to another row, the list holds that
				// row's index, which differs from r, and the update is refused; if it belongs only
				// to this row, the update goes ahead.
				int[] sameAddressRows = CTool.LocateAll(tblTable, "address", address);
				if (sameAddressRows.Length == 1 && sameAddressRows[0] != r)
				{
					throw new Exception(string.Format("Multiple rows with same address: {0}!", address));
				}
				tblTable.Rows[r].BeginEdit();
				for(int i = 0; i < tblTable.Columns.Count; i++)
				{
					if (!IsNotUpdated(tblTable.Columns[i].ColumnName))
						tblTable.Rows[r][tblTable.Columns[i].ColumnName] = tbl.Rows[0][tblTable.Columns[i].ColumnName];
				}				
				tblTable.Rows[r].EndEdit();
				tblTable.AcceptChanges();
			}

		}

		/// <summary>
		/// Because AcceptChanges follows Delete, the row is removed at once and the positions of
		/// all later rows shift down by one.
		/// </summary>
		public void DeleteRow(int Pos)
		{
			lock(tblTable) {
				tblTable.Rows[Pos].Delete();
				tblTable.AcceptChanges();
			}
		}
		/// <summary>
		/// DeleteRow(int) takes the same lock again; C# locks are re-entrant for the owning thread,
		/// so this does not block.
		/// </summary>
		public void DeleteRow(string RowID)
		{
			lock(tblTable) {
				int r = CTool.Locate(tblTable, "RowID", RowID);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				DeleteRow(r);
			}
		}

		/// <summary>
		/// Stores the state string as given, without checking it against ConsistencyState.
		/// </summary>
		public void SetConsistency(string RowID, string Consistency)
		{
			lock(tblTable)
			{ 
				int r = CTool.Locate(tblTable, "RowID", RowID);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				tblTable.Rows[r].BeginEdit();
				tblTable.Rows[r]["Consistency"] = Consistency;
				tblTable.Rows[r].EndEdit();
				tblTable.AcceptChanges();
			}
		}
		/// <summary>
		/// Sets the same state on every row and accepts all changes in one pass.
		/// </summary>
		public void SetAllConsistency(string Consistency)
		{
			lock(tblTable)
			{ 
				for(int i = 0; i < tblTable.Rows.Count; i++)
				{
					tblTable.Rows[i].BeginEdit();
					tblTable.Rows[i]["Consistency"] = Consistency;
					tblTable.Rows[i].EndEdit();
				}
				tblTable.AcceptChanges();
			}
		}
		/// <summary>
		/// Empties ErrorMessage on every row while leaving Consistency as it is.
		/// </summary>
		public void ClearAllErrorMessages()
		{
			lock(tblTable)
			{ 
				for(int i = 0; i < tblTable.Rows.Count; i++)
				{
					tblTable.Rows[i].BeginEdit();
					tblTable.Rows[i]["ErrorMessage"] = "";
					tblTable.Rows[i].EndEdit();
				}
				tblTable.AcceptChanges();
			}
		}
		/// <summary>
		/// Rebuilds ValueRep, the displayed form of Value, for the chosen representation and stores
		/// the representation name; an empty Value is treated as "0".
		/// </summary>
		public void SetRepresentation(string RowID, Representation Rep)
		{
			lock(tblTable)
			{ 
				int r = CTool.Locate(tblTable, "RowID", RowID);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				string valueRep = "";
				string repValue = "";
				// Parsed outside the try, so an unknown DataType name throws to the caller while
				// conversion errors further down are swallowed.
				SMADataType dataType = (SMADataType)Enum.Parse(typeof(SMADataType), CTool.ToString(tblTable.Rows[r]["DataType"]));
				string value = CTool.ToString(tblTable.Rows[r]["Value"]);
				if (value == "") value = "0";
				string representation = CTool.ToString(tblTable.Rows[r]["Representation"]);
				try
				{
					repValue = Rep.ToString();
					switch(dataType)
					{
						// For REAL32, Hex shows the IEEE 754 bit pattern of the single-precision
						// value; for example a Value of "1" gives the bits 1065353216, which
						// DecToHex then formats as UNSIGNED32.
						case SMADataType.REAL32:
						{
							switch(Rep)
							{
								case Representation.Dec:
									valueRep = CTool.ToString(CTool.ToDouble(value));
									break;
								case Representation.Hex:
									UInt32SingleUnion uInt32 = new UInt32SingleUnion((float)CTool.ToDouble(value));
									valueRep = "0x" + CTool.DecToHex(uInt32.AsUInt32.ToString(), ODDataType.UNSIGNED32.ToString());
									break;
							}
							break;
						}
						case SMADataType.INT8:
						case SMADataType.UNSIGNED8:
						case SMADataType.INT16:
						case SMADataType.UNSIGNED16:
						case SMADataType.INT32:
						// Integer types keep Value itself as the decimal form and let DecToHex
						// size the hex form by the data type name.
						case SMADataType.UNSIGNED32:
						{
							if (value == "") value = "0";
                            switch (Rep)
							{
								case Representation.Dec:
									valueRep = value;
									break;
								case Representation.Hex:
									valueRep = "0x"+CTool.DecToHex(value, dataType.ToString());
									break;
							}
							break;
						}
						// Any other data type leaves ValueRep empty while Representation is still
						// updated.
						default: break;
					}
					// Reached only when every conversion succeeded; if one throws, the empty catch
					// leaves the row as it was.
					tblTable.Rows[r].BeginEdit();
					tblTable.Rows[r]["ValueRep"] = valueRep;
					tblTable.Rows[r]["Representation"] = repValue;
					tblTable.Rows[r].EndEdit();
					tblTable.AcceptChanges();				
				}
				catch(Exception) {}
			}
		}
		/// <summary>
		/// Changing Value locally marks the row Inconsistent, since it no longer matches the
		/// device; ValueRep is not recomputed here.
		/// </summary>
		public void SetValue(string RowID, string Value)
		{
			lock(tblTable)
			{
				int r = CTool.Locate(tblTable, "RowID", RowID);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				tblTable.Rows[r].BeginEdit();
				tblTable.Rows[r]["Value"] = Value;
				tblTable.Rows[r]["Consistency"] = ConsistencyState.Inconsistent.ToString();
				tblTable.Rows[r].EndEdit();
				tblTable.AcceptChanges();
			}
		}
        public void SetValueToAddress(string address, string Value)
		{
			lock(tblTable)
			{
                int r = CTool.Locate(tblTable, "address", address);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found. Address: "+address);
				}
				tblTable.Rows[r].BeginEdit();
				tblTable.Rows[r]["Value"] = Value;
				tblTable.Rows[r]["Consistency"] = ConsistencyState.Inconsistent.ToString();
				tblTable.Rows[r].EndEdit();
				tblTable.AcceptChanges();
			}
		}

        /// <summary>
        /// Sets (BitValue 1) or clears (BitValue 0) one bit of Value and marks the row
        /// Inconsistent; any other BitValue leaves the number unchanged but still rewrites it and
        /// the state, and non-integer data types are left alone.
        /// </summary>
        public void SetBitValue(string address, int BitIndex, int BitValue)
        {
            lock (tblTable)
            {
                int r = CTool.Locate(tblTable, "address", address);
                if (r < 0)
                {
                    throw new Exception("Special Memory Access Object was not found. Address: " + address);
                }
                SMADataType dataType = (SMADataType)Enum.Parse(typeof(SMADataType), CTool.ToString(tblTable.Rows[r]["DataType"]));
                string valueRep = "";
                switch (dataType)
                {
                    case SMADataType.INT8:
                    case SMADataType.UNSIGNED8:
                    case SMADataType.INT16:
                    case SMADataType.UNSIGNED16:
                    case SMADataType.INT32:
                    case SMADataType.UNSIGNED32:
                        {
                            if (dataType != SMADataType.UNSIGNED32)
                            {                                
                                int value = CTool.ToInt(tblTable.Rows[r]["value"]);
                                // Example: Value "5" with BitIndex 1 and BitValue 1 gives 5 | 2 =
                                // 7; BitIndex 0 with BitValue 0 gives 5 & ~1 = 4. C# masks an int
                                // shift count to its low five bits, so BitIndex 32 acts like 0.
                                if (BitValue == 1) value = value | (1 << BitIndex);
                                if (BitValue == 0) value = value & ~(1 << BitIndex);
                                valueRep = value.ToString();
                            }
                            else
                            {
                                // UNSIGNED32 values are read and written as uint, so setting bit
                                // 31 stores an unsigned decimal such as 2147483648 rather than a
                                // negative number.
                                uint value = CTool.ToUInt(tblTable.Rows[r]["value"]);
                                if (BitValue == 1) value = value | ((uint)1 << BitIndex);
                                if (BitValue == 0) value = value & ~((uint)1 << BitIndex);
                                valueRep = value.ToString();
                            }
                            tblTable.Rows[r].BeginEdit();
                            tblTable.Rows[r]["Value"] = valueRep;
                            tblTable.Rows[r]["Consistency"] = ConsistencyState.Inconsistent.ToString();
                            tblTable.Rows[r].EndEdit();
                            tblTable.AcceptChanges();
                            break;
                        }
                    default: break;
                }
            }
        }
        /// <summary>
        /// Parses the stored SMA data type name as an ODDataType, so Enum.Parse throws when that
        /// name is not also an ODDataType member.
        /// </summary>
        public ODDataType GetDataType(string address)
        {
            lock (tblTable)
            {
                int r = CTool.Locate(tblTable, "address", address);
                if (r < 0)
                {
                    throw new Exception("Special Memory Access Object was not found. Address: " + address);
                }
                return (ODDataType)Enum.Parse(typeof(ODDataType), CTool.ToString(tblTable.Rows[r]["DataType"]));
            }
        }

        /// <summary>
        /// Returns 1 when bit BitIndex of Value is set, else 0; every integer type reads Value as
        /// uint, and REAL32 or any other type throws.
        /// </summary>
        public int GetBitValue(string address, int BitIndex)
        {
            lock (tblTable)
            {
                int r = CTool.Locate(tblTable, "address", address);
                if (r < 0)
                {
                    throw new Exception("Special Memory Access Object was not found. Address: " + address);
                }
                SMADataType dataType = (SMADataType)Enum.Parse(typeof(SMADataType), CTool.ToString(tblTable.Rows[r]["DataType"]));
                switch (dataType)
                {
                    case SMADataType.INT8:
                    case SMADataType.UNSIGNED8:
                    case SMADataType.INT16:
                    case SMADataType.UNSIGNED16:
                    case SMADataType.INT32:
                    case SMADataType.UNSIGNED32:
                        {
                            uint value = CTool.ToUInt(tblTable.Rows[r]["value"]);
                            if ((value & (1 << BitIndex)) == 0)
                            {
                                return 0;
                            }
                            else
                            {
                                return 1;
                            }
                        }
                    default: throw new Exception("Bad type!");
                }

            }
        }

        /// <summary>
        /// Returns ALL first, then each distinct group name in group-table order, skipping names in
        /// ExcludingGroups; a null list excludes nothing, and listing ALL there drops it too.
        /// </summary>
        public string[] GroupNames(ArrayList ExcludingGroups)
		{
			ArrayList groupNames = new ArrayList();
			if (ExcludingGroups != null)
			{
				if (!ExcludingGroups.Contains(ALLGroup))
				{
					groupNames.Add(ALLGroup);
				}
			}
			else
			{
				groupNames.Add(ALLGroup);
			}

			lock(tblGroups)
			{
				// The index advances at the end of the body; no row is removed, so every group row
				// is visited once.
				for(int i=0;i<tblGroups.Rows.Count;)
				{
					string groupName = CTool.ToString(tblGroups.Rows[i]["groupname"]);
					if (!groupNames.Contains(groupName))
					{
						if (ExcludingGroups != null)
						{
							if (!ExcludingGroups.Contains(groupName))
							{
								groupNames.Add(groupName);
							}
						}
						else
						{
							groupNames.Add(groupName);
						}
					}
					i++;
				}
			}
			string[] result = new string[groupNames.Count];
			for(int i=0;i<groupNames.Count;i++)
			{
				result[i] = (string)groupNames[i];
			}
			return result;
		}
		/// <summary>
		/// ALL returns a copy of the whole table. Otherwise each row's "group" column is set to "Y"
		/// when the group table pairs this GroupName with the row's RowID and to DBNull otherwise,
		/// and a filtered view builds the result; the marks stay in the live table and appear in
		/// later copies of Table.
		/// </summary>
		public DataTable SelectGroup(string GroupName)
		{
			lock(tblTable) {
				if (GroupName == ALLGroup)
					return tblTable.Copy();
				for(int i=0;i<tblTable.Rows.Count;i++)
				{
					tblTable.Rows[i].BeginEdit();
					tblTable.Rows[i]["group"] = System.DBNull.Value;
					// Nested inside the tblTable lock; keeping this order wherever both are taken
					// stops two threads from holding them in opposite orders.
					lock(tblGroups)
					{
						// DeviceID is not part of the match, only GroupName and RowId.
						if (CTool.Locate(tblGroups, "GroupName", "RowId", GroupName, CTool.ToString(tblTable.Rows[i]["RowId"]))>=0)
						{
							tblTable.Rows[i]["group"] = "Y";
						}
					}
					tblTable.Rows[i].EndEdit();
				}
				tblTable.AcceptChanges();
				DataView dv = new DataView(tblTable);
				dv.RowFilter = "group = 'Y'";
				// ToTable already builds a new table, and Copy makes a further copy of it.
				return dv.ToTable().Copy();
			}
		}
		/// <summary>
		/// Adds nothing when the group already holds this RowID, so repeated calls leave a single
		/// membership row.
		/// </summary>
		public void AddToGroup(string GroupName, string DeviceID, string RowID)
		{
			lock(tblGroups) {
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

		public void DeleteGroup(string GroupName)
		{
			lock(tblGroups) {
				// Walks backwards so that deleting a row, which can remove it from Rows at once,
				// never shifts an unvisited row into the current index.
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
		/// Matches on GroupName and RowID and throws when the pair is missing.
		/// </summary>
		public void RemoveFromGroup(string GroupName, string DeviceID, string RowID)
		{
			lock(tblGroups) {
				int r = CTool.Locate(tblGroups, "GroupName", "RowID", GroupName, RowID);
				if (r < 0)
				{
					throw new Exception("Special Memory Access Object was not found.");
				}
				tblGroups.Rows[r].Delete();
				tblGroups.AcceptChanges();
			}
		}
		/// <summary>
		/// Looks up the four register objects by name and caches their index and subindex and, for
		/// the value registers, timeouts converted by GetTimeInMs into millisecond strings. Any
		/// exception, such as a missing object or empty result, makes it return false, possibly
		/// after some fields were already set.
		/// </summary>
		public bool ReadRegisterAddressesValues()
		{
			try
			{
				DataTable tbl = Device.ObjectDictionary.GetObjectByName(RegisterAddress32);
				RegisterAddress32Index = CTool.ToString(tbl.Rows[0]["Index"]);
				RegisterAddress32SubIndex = CTool.ToString(tbl.Rows[0]["SubIndex"]);
				tbl = Device.ObjectDictionary.GetObjectByName(RegisterValue32);
				RegisterValue32Index = CTool.ToString(tbl.Rows[0]["Index"]);
				RegisterValue32SubIndex = CTool.ToString(tbl.Rows[0]["SubIndex"]);
				RegisterValue32TimeOut = CTool.ToString(CTool.GetTimeInMs(CTool.ToString(tbl.Rows[0]["timeout"])));
				RegisterValue32TimeOutAtBegin = CTool.ToString(CTool.GetTimeInMs(CTool.ToString(tbl.Rows[0]["timeoutatbegin"])));
				RegisterValue32TimeOutAtEnd = CTool.ToString(CTool.GetTimeInMs(CTool.ToString(tbl.Rows[0]["timeoutatend"])));
				tbl = Device.ObjectDictionary.GetObjectByName(RegisterAddress16);
				RegisterAddress16Index = CTool.ToString(tbl.Rows[0]["Index"]);
				RegisterAddress16SubIndex = CTool.ToString(tbl.Rows[0]["SubIndex"]);
				tbl = Device.ObjectDictionary.GetObjectByName(RegisterValue16);
				RegisterValue16Index = CTool.ToString(tbl.Rows[0]["Index"]);
				RegisterValue16SubIndex = CTool.ToString(tbl.Rows[0]["SubIndex"]);
				RegisterValue16TimeOut = CTool.ToString(CTool.GetTimeInMs(CTool.ToString(tbl.Rows[0]["timeout"])));
				RegisterValue16TimeOutAtBegin = CTool.ToString(CTool.GetTimeInMs(CTool.ToString(tbl.Rows[0]["timeoutatbegin"])));
				RegisterValue16TimeOutAtEnd = CTool.ToString(CTool.GetTimeInMs(CTool.ToString(tbl.Rows[0]["timeoutatend"])));
			}
			catch
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// First pass over a request batch. Bus requests only set NeedComm; table requests are
		/// answered here from tblTable, with OK when the address exists and Error "No Address!"
		/// otherwise. NeedComm is reset first, so it ends true only if at least one bus request is
		/// present.
		/// </summary>
		public void RequestPreProcessor(DCommPar DCommPar)
		{
			lock(tblTable)
			{
				DCommPar.SMA.NeedComm = false;
				for(int i = 0; i < DCommPar.SMA.tbl.Rows.Count; i++)
				{
					SMARequestType smaReqType = (SMARequestType)Enum.Parse(typeof(SMARequestType), CTool.ToString(DCommPar.SMA.tbl.Rows[i]["SMARequestType"]));
					if ((smaReqType == SMARequestType.ReadFromBusToTable) || 
						(smaReqType == SMARequestType.ReadFromBus) ||
						(smaReqType == SMARequestType.WriteTableToBus) ||
						(smaReqType == SMARequestType.WriteToBus))
					{
						DCommPar.SMA.NeedComm = true;
					}
					else 
					{
						// The address is matched as stored, as for the bus requests.
						string address = CTool.ToString(DCommPar.SMA.tbl.Rows[i]["Address"]);
						int r = CTool.Locate(tblTable, "Address", address);
						if (r >= 0)
						{
							switch(smaReqType)
							{
							// ReadFromTable copies the stored value into the request row.
							case SMARequestType.ReadFromTable:
								DCommPar.SMA.tbl.Rows[i].BeginEdit();
								DCommPar.SMA.tbl.Rows[i]["value"] = tblTable.Rows[r]["value"];
								DCommPar.SMA.tbl.Rows[i].EndEdit();
								DCommPar.SMA.tbl.Rows[i].AcceptChanges();
								break;
							// WriteToTable stores the request value and marks the row
							// Inconsistent, as SetValue does.
							case SMARequestType.WriteToTable:
								tblTable.Rows[r].BeginEdit();
								tblTable.Rows[r]["consistency"] = ConsistencyState.Inconsistent.ToString();
								tblTable.Rows[r]["value"] = DCommPar.SMA.tbl.Rows[i]["value"];
								tblTable.Rows[r].EndEdit();
								tblTable.Rows[r].AcceptChanges();
								break;
							}
							// Any non-bus request whose address is found is answered OK, including
							// types the switch above does not handle, which change no data.
							DCommPar.SMA.tbl.Rows[i].BeginEdit();
							DCommPar.SMA.tbl.Rows[i]["SMAResponseType"] = SMAResponseType.OK;
							DCommPar.SMA.tbl.Rows[i]["Message"] = "";
							DCommPar.SMA.tbl.Rows[i].EndEdit();
							DCommPar.SMA.tbl.Rows[i].AcceptChanges();
						}
						else
						{
							DCommPar.SMA.tbl.Rows[i].BeginEdit();
							DCommPar.SMA.tbl.Rows[i]["SMAResponseType"] = SMAResponseType.Error;
							DCommPar.SMA.tbl.Rows[i]["Message"] = "No Address!";
							DCommPar.SMA.tbl.Rows[i].EndEdit();
							DCommPar.SMA.tbl.Rows[i].AcceptChanges();
						}
					}
				}
			}
		}
		/// <summary>
		/// Second pass: for each bus request it queues two object dictionary transfers tagged with
		/// the request's RowID, first writing the memory address to the address register, then
		/// reading or writing the value register.
		/// </summary>
		public void RequestProcessor(DCommPar DCommPar)
		{
			lock(tblTable)
			{
				for(int i = 0; i < DCommPar.SMA.tbl.Rows.Count; i++)
				{
					SMARequestType smaReqType = (SMARequestType)Enum.Parse(typeof(SMARequestType), CTool.ToString(DCommPar.SMA.tbl.Rows[i]["SMARequestType"]));
					if ((smaReqType == SMARequestType.ReadFromBusToTable) || 
						(smaReqType == SMARequestType.ReadFromBus) ||
						(smaReqType == SMARequestType.WriteTableToBus) ||
						(smaReqType == SMARequestType.WriteToBus))
					{
						string address = CTool.ToString(DCommPar.SMA.tbl.Rows[i]["Address"]);
						int r = CTool.Locate(tblTable, "Address", address);
						if (r >= 0)
						{
							// Only the table-bound request types change the stored row, to Pending
							// with its error cleared; plain ReadFromBus and WriteToBus leave the
							// row as it is.
							if ((smaReqType == SMARequestType.ReadFromBusToTable) || 
								(smaReqType == SMARequestType.WriteTableToBus))
							{
								tblTable.Rows[r].BeginEdit();
								tblTable.Rows[r]["consistency"] = ConsistencyState.Pending.ToString();
								tblTable.Rows[r]["errormessage"] = "";
								tblTable.Rows[r].EndEdit();
								tblTable.Rows[r].AcceptChanges();
							}
							DCommPar.SMA.tbl.Rows[i].BeginEdit();
							// The stored DataType decides the register width when the address is
							// known; otherwise the request row's own SMADataType is used below.
							SMADataType dataType = (SMADataType)Enum.Parse(typeof(SMADataType), tblTable.Rows[r]["DataType"].ToString());
							switch(smaReqType)
							{
							case SMARequestType.ReadFromBus:
							case SMARequestType.ReadFromBusToTable:
								DCommPar.SMA.tbl.Rows[i]["SMADataType"] = dataType.ToString();
								break;
							case SMARequestType.WriteToBus:
								DCommPar.SMA.tbl.Rows[i]["SMADataType"] = dataType.ToString();
								break;
							case SMARequestType.WriteTableToBus:
								DCommPar.SMA.tbl.Rows[i]["SMADataType"] = dataType.ToString();
								// WriteTableToBus sends the stored value after
								// ConvertBackSMAResult converts it for the row's data type.
								DCommPar.SMA.tbl.Rows[i]["value"] = CTool.ConvertBackSMAResult(tblTable.Rows[r]["value"].ToString(), dataType);
								break;
							}
							DCommPar.SMA.tbl.Rows[i].EndEdit();
							DCommPar.SMA.tbl.Rows[i].AcceptChanges();
						}
						// 8- and 16-bit types go through the 16-bit register pair with INT16
						// transfers; 32-bit integers and REAL32 go through the 32-bit pair with
						// INT32 transfers.
						switch((SMADataType)Enum.Parse(typeof(SMADataType), CTool.ToString(DCommPar.SMA.tbl.Rows[i]["SMADataType"])))
						{
						case SMADataType.INT8:
						case SMADataType.UNSIGNED8:
						case SMADataType.INT16:
						case SMADataType.UNSIGNED16:
							// HexToInt turns the Address string into the number written as
							// UNSIGNED32 to the address register ahead of the value access.
							DCommPar.OD.AddWriteToBus(RegisterAddress16Index, RegisterAddress16SubIndex, CTool.ToString(CTool.HexToInt(address)), 
								ODDataType.UNSIGNED32, RegisterValue16TimeOut, CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]));
							switch(smaReqType)
							{
							case SMARequestType.ReadFromBus:
							case SMARequestType.ReadFromBusToTable:
								DCommPar.OD.AddReadFromBus(RegisterValue16Index, RegisterValue16SubIndex, ODDataType.INT16, 
									RegisterValue16TimeOut, RegisterValue16TimeOutAtBegin, RegisterValue16TimeOutAtEnd, 
									CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]));
								break;
							case SMARequestType.WriteToBus:
							case SMARequestType.WriteTableToBus:
								DCommPar.OD.AddWriteToBus(RegisterValue16Index, RegisterValue16SubIndex, 
									CTool.ToString(DCommPar.SMA.tbl.Rows[i]["Value"]), 
									ODDataType.INT16, RegisterValue16TimeOut, 
									CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]));
								break;
							}
							break;
						case SMADataType.INT32:
						case SMADataType.UNSIGNED32:
						case SMADataType.REAL32:
							DCommPar.OD.AddWriteToBus(RegisterAddress32Index, RegisterAddress32SubIndex, CTool.ToString(CTool.HexToInt(address)), 
								ODDataType.UNSIGNED32, RegisterValue32TimeOut, CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]));
							switch(smaReqType)
							{
							case SMARequestType.ReadFromBus:
							case SMARequestType.ReadFromBusToTable:
								DCommPar.OD.AddReadFromBus(RegisterValue32Index, RegisterValue32SubIndex, ODDataType.INT32, 
									RegisterValue32TimeOut, RegisterValue32TimeOutAtBegin, RegisterValue32TimeOutAtEnd, 
									CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]));
								break;
							case SMARequestType.WriteToBus:
							case SMARequestType.WriteTableToBus:
								DCommPar.OD.AddWriteToBus(RegisterValue32Index, RegisterValue32SubIndex, CTool.ToString(DCommPar.SMA.tbl.Rows[i]["Value"]), 
									ODDataType.INT32, RegisterValue32TimeOut, CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]));
								break;
							}
							break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Final pass: reads back the two transfers queued for each request, sets the request's
		/// response type, message and value, then updates the stored row with the same address.
		/// </summary>
		public void ResponseProcessor(DCommPar DCommPar)
		{
			lock(tblTable)
			{
				for(int i = 0; i < DCommPar.SMA.tbl.Rows.Count; i++)
				{
					string address = CTool.ToString(DCommPar.SMA.tbl.Rows[i]["Address"]);
					DataView dv = new DataView(DCommPar.OD.tbl);
					// Single quotes in RowID are doubled so the value stays a valid string literal
					// in the RowFilter expression.
					dv.RowFilter = "ExtRowID = '" + CTool.ToString(DCommPar.SMA.tbl.Rows[i]["RowID"]).Replace("'", "''") + "'";
					SMAResponseType smaResType = SMAResponseType.None;
					string smaResMessage = "";
					string smaResValue = "";
					// Each bus request yields two entries, the address write and the value
					// transfer, and dv[0] and dv[1] are taken in that order; any other count is
					// reported as an internal error.
					if (dv.Count != 2)
					{
						smaResType = SMAResponseType.Error;
						smaResMessage = "Internal error!";
					}
					else
					{
						ODResponseType addressResType = (ODResponseType)Enum.Parse(typeof(ODResponseType), CTool.ToString(dv[0]["ODResponseType"]));
						ODResponseType dataResType = (ODResponseType)Enum.Parse(typeof(ODResponseType), CTool.ToString(dv[1]["ODResponseType"]));
						if ((addressResType != ODResponseType.OK) || (dataResType != ODResponseType.OK))
						{
							// A request already marked Error keeps its earlier message, such as
							// the "No Address!" set by RequestPreProcessor; otherwise both
							// transfer messages are combined.
							if ((SMAResponseType)Enum.Parse(typeof(SMAResponseType), DCommPar.SMA.tbl.Rows[i]["SMAResponseType"].ToString()) == SMAResponseType.Error)
							{
								smaResType = SMAResponseType.Error;
								smaResMessage = DCommPar.SMA.tbl.Rows[i]["Message"].ToString();
							}
							else
							{
								smaResType = SMAResponseType.Error;
								smaResMessage = "Address Error Message: '" + CTool.ToString(dv[0]["Message"]) + "' Data Error Message: '" + CTool.ToString(dv[1]["Message"]) + "'";
							}
						}
						else
						{
							smaResType = SMAResponseType.OK;
							// The value comes from the second entry, the value register transfer.
							smaResValue = CTool.ToString(dv[1]["Value"]);
						}
					}
					DCommPar.SMA.tbl.Rows[i].BeginEdit();
					DCommPar.SMA.tbl.Rows[i]["SMAResponseType"] = smaResType;
					DCommPar.SMA.tbl.Rows[i]["Message"] = smaResMessage;
					// On error Value is overwritten with an empty string.
					DCommPar.SMA.tbl.Rows[i]["Value"] = smaResValue;
					DCommPar.SMA.tbl.Rows[i].EndEdit();
					DCommPar.SMA.tbl.Rows[i].AcceptChanges();
					// Parsed before the address lookup, so a request without a valid SMADataType
					// throws even when its address is unknown.
					SMADataType dataType = (SMADataType)Enum.Parse(typeof(SMADataType), DCommPar.SMA.tbl.Rows[i]["SMADataType"].ToString());
					int r = CTool.Locate(tblTable, "Address", address);
					if (r >= 0)
					{
						SMAResponseType rt = (SMAResponseType)Enum.Parse(typeof(SMAResponseType), CTool.ToString(DCommPar.SMA.tbl.Rows[i]["SMAResponseType"]));
						tblTable.Rows[r].BeginEdit();
						SMARequestType rqType = (SMARequestType)Enum.Parse(typeof(SMARequestType), CTool.ToString(DCommPar.SMA.tbl.Rows[i]["SMARequestType"]));
						// Only ReadFromBusToTable and WriteTableToBus change the stored row: a
						// successful read stores the converted value and marks Uploaded, a
						// successful write marks Downloaded, and either failure marks Error with
						// the message.
						switch(rt)
						{
						case SMAResponseType.OK:
							switch(rqType)
							{
							case SMARequestType.ReadFromBusToTable:
								tblTable.Rows[r]["consistency"] = ConsistencyState.Uploaded.ToString();
								tblTable.Rows[r]["value"] = CTool.ConvertSMAResult(DCommPar.SMA.tbl.Rows[i]["value"].ToString(), dataType);
								break;
							case SMARequestType.WriteTableToBus:
								tblTable.Rows[r]["consistency"] = ConsistencyState.Downloaded.ToString();
								tblTable.Rows[r]["errormessage"] = "";
								break;
							}
							break;
						case SMAResponseType.Error:
							if ((rqType == SMARequestType.ReadFromBusToTable) || 
								(rqType == SMARequestType.WriteTableToBus))
							{
								tblTable.Rows[r]["consistency"] = ConsistencyState.Error.ToString();
								tblTable.Rows[r]["errormessage"] = DCommPar.SMA.tbl.Rows[i]["Message"];
							}
							break;
						}
						tblTable.Rows[r].EndEdit();
						tblTable.Rows[r].AcceptChanges();
					}
				}
			}
		}
		/// <summary>
		/// Adds the row, builds its ValueRep from the Representation it carries, then calls the
		/// inherited OnPropertyChanged with STR_TABLE; it is the only method here that calls
		/// OnPropertyChanged.
		/// </summary>
		internal void AddNewRowFromScript(DataTable editBuf)
		{
			AddNewRow(editBuf);
			SetRepresentation(editBuf.Rows[0]["RowID"].ToString(), (Representation)Enum.Parse(typeof(Representation), editBuf.Rows[0]["Representation"].ToString()));
			OnPropertyChanged(STR_TABLE);
		}
	}
}
