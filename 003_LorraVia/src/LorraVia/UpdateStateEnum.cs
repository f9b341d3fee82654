/*
 * Firmware update steps, valued 0 to 7, from the button wait to the final status message.
 */
namespace LorraVia
{
    public enum UpdateStateEnum
    {
        WaitingForUserToPressUpdateButton,
        ConnectingToPicBootloader,
        DownloadingPicFw,
        DownloadingDspFw,
        WaitingForReboot,
        StartingBtDfuMode,
        DownloadingBtFw,
        DisplayingFinalUpdateStatusMessage
    }
}
