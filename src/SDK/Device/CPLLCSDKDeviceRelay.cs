/*
 * Shows a relay on its owner's entity: attributes for its on state and availability, commands
 * setOn and setOff that reach the relay, and the events switchedOn and switchedOff, which the
 * owning platform raises by name through deviceEvent.
 */
using System;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay {
        public const string cOn = "setOn";
        public const string cOff = "setOff";
        public const string eOn = "switchedOn";
        public const string eOff = "switchedOff";

        private ICPLLCOwner relayOwner;
        private SOLNOTECRelayDevice relayDevice;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice relay) {
            setOwner(owner);
            setRelay(relay);
        }

        private ICPLLCOwner getOwner() { return relayOwner; }
        private void setOwner(ICPLLCOwner value) { relayOwner = value; }

        private SOLNOTECRelayDevice getRelay() { return relayDevice; }
        private void setRelay(SOLNOTECRelayDevice value) { relayDevice = value; }

        public void Link() {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.Link() {getRelay().Name}");
        }

        public void RetrieveAttributes() {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.RetrieveAttributes() {getRelay().Name}");
            update();
            foreach (string name in getOwner().Entity.Attributes.Keys) { getOwner().eDict[name] = "attribute"; }
        }

        public void establishActions() {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.establishActions() {getRelay().Name}");
            addCommand(cOn, () => getRelay().setOn());
            addCommand(cOff, () => getRelay().setOff());
        }

        public void establishEvents() {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.establishEvents() {getRelay().Name}");
            foreach (string name in new[] { eOn, eOff }) {
                getOwner().Entity.AddEvent(name);
                getOwner().eDict[name] = "event";
            }
        }

        public void handleInitialization() {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.handleInitialization() {getRelay().Name}");
            update();
        }

        // Raises the named event; false for a name the entity has no event of
        public bool deviceEvent(string name) {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.deviceEvent() {getRelay().Name} {name}");
            return getOwner().Entity.RaiseEvent(name);
        }

        // Pushes the relay's values; the entity passes on only those that changed
        public void update() {
            onConsole?.Invoke($"CPLLCSDKDeviceRelay.update() {getRelay().Name}");
            getOwner().namedData.setLive("on", getRelay().isOn);
            getOwner().namedData.setLive("isAvailable", getRelay().isAvailable);
        }

        public void updateUIInitialize() { update(); }

        public void updateUI() { update(); }

        private void addCommand(string name, Action run) {
            getOwner().Entity.AddCommand(name, value => {
                onConsole?.Invoke($"CPLLCSDKDeviceRelay.command() {getRelay().Name} {name}");
                try { run(); } catch (Exception ex) { onException?.Invoke("CPLLCSDKDeviceRelay." + name, ex); }
            });
            getOwner().eDict[name] = "command";
        }
    }
}
