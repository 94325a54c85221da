namespace MOBILEEngineerStart.Logging
{
	/// <summary>
	/// Defines the type of log entry.
	/// </summary>
	public enum LogEntryType
	{
		/// <summary>
		/// Informational entry.
		/// </summary>
		Info,

		/// <summary>
		/// Error entry.
		/// </summary>
		Error
	}
}
