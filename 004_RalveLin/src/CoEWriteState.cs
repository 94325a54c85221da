/*
 * Write exchange states with a DownLoad step, plus a CANOEMsg send handler.
 */
namespace RalveLin
{
    public enum CoEWriteState { Begin, DownLoad, End, Error, Abort };
    public delegate void CoEWriteSend(object sender, CANOEMsg CANOEMsg);
}
