namespace CSharpForIP
{
	/// <summary>
	/// The data types a script names for OD and SMA entries; the names are those of ODDataType,
	/// and ToString gives the text of the SMA "DataType" column.
	/// </summary>
	public enum ScriptODSMADataType
	{
		INT8,
		INT16,
		INT32,
		UNSIGNED8,
		UNSIGNED16,
		UNSIGNED32,
		REAL32,
		INT64,
		UNSIGNED64,
		REAL64,
		VISIBLE_STRING,
		UNICODE_STRING
	}

	/// <summary>
	/// The access rights a script gives an SMA entry; ToString gives the text of the SMA
	/// "AccessType" column (ODAccessType names).
	/// </summary>
	public enum ScriptAccessRight
	{
		RW,
		RO,
		WO
	}

	/// <summary>
	/// The representations a script names; the names are those of Representation.
	/// </summary>
	public enum ScriptRepresentation
	{
		Default,
		Dec,
		Hex,
		Scaled
	}
}
