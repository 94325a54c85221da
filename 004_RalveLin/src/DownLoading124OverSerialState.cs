/*
 * Download states with a DownLoad step; the handler passes one CANOSMsg.
 */
namespace RalveLin
{
    public enum DownLoading124OverSerialState { Begin, DownLoad, End, Error, Abort };
    public delegate void DownLoading124OverSerialSend(object sender, CANOSMsg cANOSMsg);
}
