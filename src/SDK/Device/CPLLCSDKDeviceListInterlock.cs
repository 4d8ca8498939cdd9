/*
 * Specializes the button-list device so its list is an interlock list, then exposes that list's
 * current selection and mode switch, logging each action to the console first.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Overriding this factory is what makes _list an interlock list, so the casts below
        /// succeed.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(Feedback.DEVICE_LISTINTERLOCK_NEWLIST_ADDED, getDevice().Name, item, number));

            return new CPLLCSDKExtensionUIListInterlock(feedbacks(), getSettings().coverType, 100, item, number);
        }

        /// <summary>
        /// Yields an empty string if _list is null, is not an interlock list, or has no current
        /// value.
        /// </summary>
        public string Current => (this._list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// The mode is logged even when _list is not an interlock list, in which case the call is
        /// silently skipped.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(Feedback.DEVICE_LISTINTERLOCK_NEWMODE + getDevice().Name + Feedback.DEVICE_LISTINTERLOCK_NEWMODE_SEPARATOR + mode);
            (this._list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
