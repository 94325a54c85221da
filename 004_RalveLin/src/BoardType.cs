namespace RalveLin
{
    /// <summary>
    /// The adapter family of a board. The system file stores it by DBoard.BoardTypeName.
    /// </summary>
    public enum BoardType
    {
        VectorCAN,
        PCAN,
        CANopen,
        FieldbusEvaPCIe,
        FieldbusEvaUsb,
    }
}
