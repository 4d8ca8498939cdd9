/*
 * The console texts of the SDK list devices.
 */
namespace SOLNOTEC.SDK.Extension
{
    public static class Feedback {
        // {0} device name, {1} list item, {2} the most buttons the list shows
        public const string DEVICE_LISTINTERLOCK_NEWLIST_ADDED = "CPLLCSDKDeviceListInterlock.newList() {0} added list {1} of {2} buttons";
        // Followed by the device name, the separator and the mode
        public const string DEVICE_LISTINTERLOCK_NEWMODE = "CPLLCSDKDeviceListInterlock.setMode() ";
        public const string DEVICE_LISTINTERLOCK_NEWMODE_SEPARATOR = " m:";
    }
}
