/*
 * Holds two consecutive integer message-ID constants for other code to share.
 */
namespace Lorrabex.CloudServices.Wpf
{
    public static class CloudMessages
    {
        public const int MM_UPDATECHECK = 0x0D95;
        public const int WM_ADBANNER_READY = 0x0D96;
    }
}
