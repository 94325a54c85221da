namespace RalveLin
{
    /// <summary>
    /// The values index DControl's type names, so the order must stay that of those names.
    /// </summary>
    public enum ControlType
    {
        ReaderWriter = 0,
        Trace = 1,
    }
}
