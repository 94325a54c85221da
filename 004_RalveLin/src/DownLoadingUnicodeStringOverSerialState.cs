/*
 * Nine download stages from Ready to Finished, including Error and Abort; the handler passes one
 * CANOSMsg.
 */
namespace RalveLin
{
    public enum DownLoadingUnicodeStringOverSerialState { Ready, BeginDownloading, Downloading, DownloadingSegmentFinished, StopDownloading, FinishDownloading, Finished, Error, Abort };
    public delegate void DownLoadingUnicodeStringOverSerialSend(object sender, CANOSMsg cANOSMsg);
}
