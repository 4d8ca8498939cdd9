/*
 * Shows a device's list of buttons on its owner's entity through a button list: each button with
 * its level (selected or not), and one command, named after the list's item, that selects the
 * button named by its value on the device. newList makes the list; a subclass makes another kind.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList {
        private ICPLLCOwner listOwner;
        private SOLNOTECListButtonsDevice listDevice;
        protected CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number) {
            // The owner and device are set first, because newList reads them.
            setOwner(owner);
            setDevice(device);
            _list = newList(item, number);
        }

        private ICPLLCOwner getOwner() { return listOwner; }
        private void setOwner(ICPLLCOwner value) { listOwner = value; }

        protected SOLNOTECListButtonsDevice getDevice() { return listDevice; }
        private void setDevice(SOLNOTECListButtonsDevice value) { listDevice = value; }

        protected CPLLCSDKSettings getSettings() { return getOwner().Settings; }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number) {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.newList() {getDevice().Name} {item} {number}");
            return new CPLLCSDKExtensionUIButtonList(feedbacks(), getSettings().coverType, 100, item, number);
        }

        // How the list shows a button's level on the owner's entity
        protected Action<string, int> feedbacks() {
            return (name, level) => getOwner().namedData.setLive(name, level);
        }

        public void Link() {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.Link() {getDevice().Name}");
            _list.onConsole = onConsole;
        }

        public void RetrieveAttributes() {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.RetrieveAttributes() {getDevice().Name}");
            update();
            foreach (string name in getOwner().Entity.Attributes.Keys) { getOwner().eDict[name] = "attribute"; }
        }

        public void establishActions() {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.establishActions() {getDevice().Name}");
            string item = _list.Item;
            getOwner().Entity.AddCommand(item, value => {
                onConsole?.Invoke($"CPLLCSDKDeviceButtonList.command() {getDevice().Name} {item} {value}");
                try { getDevice().select(value?.ToString()); } catch (Exception ex) { onException?.Invoke("CPLLCSDKDeviceButtonList." + item, ex); }
            });
            getOwner().eDict[item] = "command";
        }

        // A button list raises no events
        public void establishEvents() {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.establishEvents() {getDevice().Name}");
        }

        public void handleInitialization() {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.handleInitialization() {getDevice().Name}");
            update();
        }

        // Hands the list the device's current buttons, which it shows
        public void update() {
            onConsole?.Invoke($"CPLLCSDKDeviceButtonList.update() {getDevice().Name}");
            _list.setButtons(getDevice().buttons);
        }

        public void updateUIInitialize() { update(); }

        public void updateUI() { update(); }
    }
}
