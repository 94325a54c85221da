namespace RalveLin
{
    /// <summary>
    /// State of a table entry against the device. The names are the texts written to the
    /// consistency columns, the same ones ObjectDictionary writes.
    /// </summary>
    public enum ConsistencyState
    {
        Inconsistent,
        Pending,
        Uploaded,
        Downloaded,
        Error,
    }
}
