/*
 * Shows a button on its owner's entity: the configuration that the owner's settings prompt for,
 * attributes for its name, its text and its availability, and a pressed event.
 * The owner's Trigger, on a press the host reports, raises the event through triggerEvent; once
 * disposed, the button raises it no more.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButton : IDisposable {
        public const string ePressed = "pressed";

        private ICPLLCOwner buttonOwner;
        private SOLNOTECButtonDevice buttonDevice;
        private bool released;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice button) {
            setOwner(owner);
            setButton(button);
        }

        private ICPLLCOwner getOwner() { return buttonOwner; }
        private void setOwner(ICPLLCOwner value) { buttonOwner = value; }

        private SOLNOTECButtonDevice getButton() { return buttonDevice; }
        private void setButton(SOLNOTECButtonDevice value) { buttonDevice = value; }

        // Gives the entity a configuration with the Home and Room items (0 / 1) when the settings
        // prompt for the screen, their defaults from defHome and defRoom; apply handles what the
        // host applies.
        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply) {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.establishAttributes() {getButton().Name}");
            CPLLCSDKSettings s = getOwner().Settings;
            // The builder does not use the host's creation arguments and resources.
            CPLLCIO io = new CPLLCIO(null, null);
            io.addStep("SDButton");
            if (s.promptScreen) {
                io.addNumber("Home", "Home", "Show on the home screen (1) or not (0).", s.defHome ? 1 : 0, 0, 1, false, false);
                io.addNumber("Room", "Room", "Show in the room (1) or not (0).", s.defRoom ? 1 : 0, 0, 1, false, false);
            }
            CPLLCIO.fillIn(io.Args.Definition.Items);
            getOwner().Entity.ConfigurationController = new DelegateDataDrivenConfigurationController(io.Args, apply);
            io.ConfigurationController = getOwner().Entity.ConfigurationController;
            // The extension checks and keeps the applied values through its cio.
            CPLLCSDKPlatformExtension extension = getOwner() as CPLLCSDKPlatformExtension;
            if (extension != null) { extension.cio = io; }
        }

        // The attributes that do not change: the button's name and text
        public void establishProperties() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.establishProperties() {getButton().Name}");
            getOwner().namedData.setLive("name", getButton().Name);
            getOwner().namedData.setLive("text", getOwner().Settings.textClose);
        }

        public void Link() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.Link() {getButton().Name}");
        }

        public void RetrieveAttributes() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.RetrieveAttributes() {getButton().Name}");
            updateUI();
            foreach (string name in getOwner().Entity.Attributes.Keys) { getOwner().eDict[name] = "attribute"; }
        }

        public void establishActions() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.establishActions() {getButton().Name}");
        }

        public void establishEvents() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.establishEvents() {getButton().Name}");
            if (!getOwner().Settings.hasEvents) { return; }
            getOwner().Entity.AddEvent(ePressed);
            getOwner().eDict[ePressed] = "event";
        }

        public void handleInitialization() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.handleInitialization() {getButton().Name}");
            updateUI();
        }

        // A press: raises the pressed event unless disposed
        public void triggerEvent() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.triggerEvent() {getButton().Name} r:{released}");
            if (released) { return; }
            getOwner().Entity.RaiseEvent(ePressed);
        }

        public void updateUIInitialize() { updateUI(); }

        // Pushes the availability; the entity passes it on only when it changed
        public void updateUI() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.updateUI() {getButton().Name}");
            getOwner().namedData.setLive("isAvailable", getButton().isAvailable);
        }

        public void Dispose() {
            onConsole?.Invoke($"CPLLCSDKDeviceButton.Dispose() {getButton().Name}");
            released = true;
        }
    }
}
