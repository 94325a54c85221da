/*
 * Eight upload stages from Ready to Finished, including Error and Abort; the handler passes one
 * CANOSMsg.
 */
namespace RalveLin
{
    public enum UpLoadingUnicodeStringOverSerialState { Ready, Uploading, UploadingSegmentFinished, StopUploading, FinishUploading, Finished, Error, Abort };
    public delegate void UpLoadingUnicodeStringOverSerialSend(object sender, CANOSMsg cANOSMsg);
}
