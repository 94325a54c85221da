/*
 * Upload states with no transfer step; the handler passes one CANOSMsg.
 */
namespace RalveLin
{
    public enum UpLoading124OverSerialState { Begin, End, Error, Abort };
    public delegate void UpLoading124OverSerialSend(object sender, CANOSMsg cANOSMsg);
}
