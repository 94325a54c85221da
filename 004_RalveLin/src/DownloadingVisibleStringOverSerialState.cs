/*
 * Begin, Cycle, End, Error and Abort states; the handler passes one CANOSMsg.
 */
namespace RalveLin
{
    public enum DownloadingVisibleStringOverSerialState { Begin, Cycle, End, Error, Abort };
    public delegate void DownloadingVisibleStringOverSerialSend(object sender, CANOSMsg cANOSMsg);
}
