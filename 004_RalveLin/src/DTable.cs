namespace RalveLin
{
    /// <summary>
    /// Column names shared by the trace tables.
    /// </summary>
    public static class DTable
    {
        public const string ColControlID = "ControlID";
        public const string ColItemID = "ItemID";
    }
}
