/*
 * Adapts platform devices to the Crestron driver SDK. SOLNOTECRelayAsLight presents a relay as a
 * non-dimmable light: it copies the relay's identity and polling settings, forwards light commands
 * to the relay, and takes its state back only through sync. The paired extension classes each hold
 * a device and its SDK device object. Link hands the SDK object the console and exception
 * callbacks before linking it. ApplyConfigurationItems builds attributes, actions, events and
 * initialization only while eDict is empty, then raises a definition change. The owning platform
 * then calls alert, deviceEvent or Trigger, and for appliances and sensors the onApplied callback
 * tells it that the build has finished.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        private SOLNOTECRelayDevice relayDevice = null;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay) {
            // The relay is stored first, because sync at the end of the constructor reads every
            // value through Relay.
            setRelay(relay);
            this.ID = relay.ID;
            this.Name = relay.Name;
            this.Manufacturer = relay.Manufacturer;
            this.Model = relay.Model;
            this.SerialNumber = relay.SerialNumber;
            this.Address = relay.Address;
            this.hasPolling = relay.hasPolling;
            this.pollingSeconds = relay.pollingSeconds;
            this.pollingMin = relay.pollingMin;
            this.pollingMax = relay.pollingMax;
            // The light is always marked non-dimmable and initialized, whatever the relay reports.
            this.isDimmable = false;
            this.isInitialized = true;
            this.onConsole = relay.onConsole;
            sync();
        }

        public SOLNOTECRelayDevice Relay { get { return relayDevice; } }

        private void setRelay(SOLNOTECRelayDevice value) { relayDevice = value; }

        public void sync() {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.sync() N: [{Relay.Name}] isOn: {Relay.isOn}");
            this.Name = Relay.Name;
            this.isOn = Relay.isOn;
            this.isAvailable = Relay.isAvailable;
            this.I = Relay.isOn ? 1 : 0;
        }
            
        public override void setOn() {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.setOn() S {Name}");
            Relay.setOn();
        }

        public override void setOff() {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.hndLightsOff() S {Name}");
            Relay.setOff();
        }

        public override void setI() {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.setI() N [{Name}] I: {I}");
            if (this.I > 0) { Relay.setOn(); } else { Relay.setOff(); }
        }

        public override void pollingUpdate() {
            onConsole?.Invoke($"SOLNOTECRelayAsLight.handlePolling() {Name}");
            Relay.pollingUpdate();
        }
    }

    //--------------------------

    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        private SOLNOTECApplianceDevice applianceDevice;
        private CPLLCSDKDeviceAppliance sdkDevice;

        public Action<CPLLCSDKPairedAppliance> onApplied;

        public CPLLCSDKPairedAppliance(CPLLCSDKPlatform owner, SOLNOTECApplianceDevice device, bool testing, Action<CPLLCSDKPairedAppliance> init) : base(owner, device.ID) {
            this.Device = device;
            setAppliance(device);
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedAppliance";
            isTesting = testing;
            Settings.isTesting = testing;
            this.UxCategory = Definitions.DeviceUxCategory.Appliance;

            // init runs once the SDK appliance exists, before the host applies anything.
            setSdkDevice(new CPLLCSDKDeviceAppliance(Base, getAppliance()));
            init?.Invoke(this);
        }

        private SOLNOTECApplianceDevice getAppliance() { return applianceDevice; }
        private void setAppliance(SOLNOTECApplianceDevice value) { applianceDevice = value; }

        private CPLLCSDKDeviceAppliance getSdkDevice() { return sdkDevice; }
        private void setSdkDevice(CPLLCSDKDeviceAppliance value) { sdkDevice = value; }

        public override string ToString() { return $"Appliance {getAppliance().Name}"; }

        private static void parseCommand(string raw, out string type, out string verb) {
            string key = (raw ?? string.Empty).ToLowerInvariant().Replace(" ", string.Empty);
            switch (key) {
                case "on":
                    type = "inv"; verb = "Set On";
                    return;
                case "off":
                    type = "ins"; verb = "Set Off";
                    return;
                case "porfilter":
                case "setfilter":
                    type = "ins"; verb = "Set Filter";
                    return;
                case "error":
                    type = "ins"; verb = "Handle Error";
                    return;
                case "ris":
                    type = "inv"; verb = "Set On";
                    return;
                case "power":
                case "toggle":
                    type = "ins"; verb = "Switch";
                    return;
                default:
                    type = "ins"; verb = "ins";
                    return;
            }
        }

        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"PA->{getAppliance().Name} " + nameof(updateDevice) + " ");
            // The cast throws InvalidCastException if the device is not a SOLNOTECApplianceDevice.
            setAppliance((SOLNOTECApplianceDevice)device);
        }

        public override void Link() {
            onConsole?.Invoke($"SOLNOTECOcpp Link() Name: {getAppliance().Name} T: {isTesting}");
            // _name is set before the SDK object links.
            _name = getAppliance().Name;
            getSdkDevice().onConsole = toConsole;
            getSdkDevice().onException = new Action<string, Exception>(this.onException);
            getSdkDevice().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"SOLNOTECOcpp->{getAppliance().Name} ApplyConfigurationItems() (S:{action}, ss:{stepId})");
            // The "SDEntities" step returns null and skips both base handling and the build.
            if (stepId == "SDEntities") { return null; }
            base.ApplyConfigurationItems(action, stepId, values);

            // Attributes must be retrieved before actions and events are established, and
            // initialization follows them. onApplied is invoked last, after onEnd, so the
            // platform's saved-limit restore sees a fully built device.
            if (eDict.Count == 0) {
                getSdkDevice().RetrieveAttributes();
                getSdkDevice().establishActions();
                getSdkDevice().establishEvents();
                getSdkDevice().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                onApplied?.Invoke(this);
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update() { getSdkDevice().update(); }
        public override void onInitialize() { getSdkDevice().updateUIInitialize(); }
        public override void onUpdate() { getSdkDevice().updateUI(); }

        public bool alert(string name) {
            onConsole?.Invoke($"PA->{getAppliance().Name} alert() eT:{name}");
            // Returns whatever the SDK device reports for the named alert.
            return getSdkDevice().alert(name);
        }
    }

    //--------------------------

    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        private SOLNOTECRelayDevice sensorDevice;
        private CPLLCSDKDeviceRelay sdkDevice;

        /// <summary>
        /// Each entry is indexed as 0, 1 and 2. setDisplay matches a title against 0 or 1, stores
        /// text in 2, and sends 0 with 2 as the live value.
        /// </summary>
        private readonly List<string[]> displayLines;
        public Action<CPLLCSDKPairedBinarySensor> onApplied;

        public CPLLCSDKPairedBinarySensor(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, List<string[]> lines, bool testing = false) : base(owner, device.ID) {
            this.Device = device;
            setSensor(device);
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedBinarySensor";
            isTesting = testing;
            Settings.isTesting = testing;
            this.UxCategory = Definitions.DeviceUxCategory.Sensor;
            // The lines are the caller's {title, short title, text} entries, shown once applied.
            displayLines = lines;

            setSdkDevice(new CPLLCSDKDeviceRelay(Base, getSensor()));
        }

        private SOLNOTECRelayDevice getSensor() { return sensorDevice; }
        private void setSensor(SOLNOTECRelayDevice value) { sensorDevice = value; }

        private CPLLCSDKDeviceRelay getSdkDevice() { return sdkDevice; }
        private void setSdkDevice(CPLLCSDKDeviceRelay value) { sdkDevice = value; }

        public SOLNOTECRelayDevice Sensor { get { return getSensor(); } }

        public override string ToString() { return $"BinarySensor {getSensor().Name}"; }

        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"BS->{getSensor().Name} " + nameof(updateDevice) + " ");
            setSensor((SOLNOTECRelayDevice)device);
        }

        public override void Link() {
            onConsole?.Invoke($"SOLNOTECRelay Link() Name: {getSensor().Name} T: {isTesting}");
            _name = getSensor().Name;
            getSdkDevice().onConsole = toConsole;
            getSdkDevice().onException = new Action<string, Exception>(this.onException);
            getSdkDevice().Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"SOLNOTECRelay->{getSensor().Name} ApplyConfigurationItems() (S:{action}, ss:{stepId})");
            if (stepId == "SDEntities") { return null; }
            base.ApplyConfigurationItems(action, stepId, values);

            // Unlike the appliance, this build also calls update before the definition change, and
            // then polls once when polling is enabled. After that it resends every stored display
            // line before onApplied.
            if (eDict.Count == 0) {
                getSdkDevice().RetrieveAttributes();
                getSdkDevice().establishActions();
                getSdkDevice().establishEvents();
                getSdkDevice().handleInitialization();
                getSdkDevice().update();
                RaiseDefinitionChangedEvent();
                onEnd();
                if (getSensor().hasPolling) { getSensor().pollingUpdate(); }
                pushDisplayFeedback();
                onApplied?.Invoke(this);
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update() { getSdkDevice().update(); }
        public override void onInitialize() { getSdkDevice().updateUIInitialize(); }
        public override void onUpdate() { getSdkDevice().updateUI(); }

        public bool deviceEvent(string name) {
            onConsole?.Invoke($"BS->{getSensor().Name} deviceEvent() eT:{name}");
            // Returns false both when there is no SDK device and when the SDK device returns
            // false.
            return getSdkDevice()?.deviceEvent(name) == true;
        }

        public void setDisplay(string title, string text) {
            onConsole?.Invoke($"BS->{getSensor().Name} setDisplay() (t:{title}, x:{text})");
            // A title may match either the first or the second column; for example, a line
            // {"Status", "St", ""} matches "St". setDisplay("St", "Run") then stores "Run" and
            // sends ("Status", "Run"). A title with no match is ignored.
            string[] line = displayLines.FirstOrDefault(d => d[0] == title || d[1] == title);
            if (line == null) { return; }
            // A null text is stored as an empty string. The text is kept in the line even when namedData
            // is null, so pushDisplayFeedback can send it later.
            line[2] = text ?? string.Empty;
            namedData?.setLive(line[0], line[2]);
        }

        private void pushDisplayFeedback() {
            onConsole?.Invoke($"SOLNOTECRelay->{getSensor().Name} " + nameof(pushDisplayFeedback) + $" (n:{displayLines.Count})");
            foreach (string[] line in displayLines) { namedData?.setLive(line[0], line[2]); }
        }
    }

    //--------------------------

    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        private SOLNOTECButtonDevice buttonDevice;
        private CPLLCSDKDeviceButton sdkDevice;

        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false) : base(owner, device.ID) {
            this.Device = device;
            setButton(device);
            // Base is set here because it is passed to the SDK button below, and disposeWrapper
            // points at disposeDevice for teardown.
            Base = this;
            Entity = this;
            disposeWrapper = disposeDevice;
            _module = "CPLLCSDKPairedButton";
            isTesting = testing;
            Settings.isTesting = testing;

            // The button is shown in the Sensor UX category.
            this.UxCategory = Definitions.DeviceUxCategory.Sensor;
            Settings.ui = "ON";
            Settings.isDevice = true;
            // An empty coverType defaults to "ON", and textClose always mirrors whichever
            // coverType results.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "ON" : Settings.coverType;
            Settings.textClose = Settings.coverType;

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;

            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "smart_height";

            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            // The SDK button is created only after all settings are assigned. Its attributes are
            // bound to this class's ApplyConfigurationItems before its properties are established.
            setSdkDevice(new CPLLCSDKDeviceButton(Base, getButton()));
            getSdkDevice().establishAttributes(this.ApplyConfigurationItems);
            getSdkDevice().establishProperties();
        }

        private SOLNOTECButtonDevice getButton() { return buttonDevice; }
        private void setButton(SOLNOTECButtonDevice value) { buttonDevice = value; }

        private CPLLCSDKDeviceButton getSdkDevice() { return sdkDevice; }
        private void setSdkDevice(CPLLCSDKDeviceButton value) { sdkDevice = value; }

        public override string ToString() { return $"PairedButton {getButton().Name}"; }

        public override void updateDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"PB->{getButton().Name} " + nameof(updateDevice) + " ");
            setButton((SOLNOTECButtonDevice)device);
        }

        public override void Link() {
            onConsole?.Invoke($"CPLLCSDKPairedButton Link() Name: {getButton().Name} T: {isTesting}");
            _name = getButton().Name;
            getSdkDevice().onConsole = toConsole;
            getSdkDevice().onException = new Action<string, Exception>(this.onException);
            getSdkDevice().Link();
        }

        public override void Trigger(string user) {
            onConsole?.Invoke($"PB->{getButton().Name} Trigger() uN:{user}");
            // The user name is only logged; every trigger raises the same event.
            getSdkDevice().triggerEvent();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"CPLLCSDKPairedButton->{getButton().Name} ApplyConfigurationItems() (S:{action}, ss:{stepId})");
            if (stepId == "SDEntities") { return null; }
            base.ApplyConfigurationItems(action, stepId, values);

            // The button build has no update call, no display push and no onApplied callback;
            // after onEnd it polls once when polling is enabled.
            if (eDict.Count == 0) {
                getSdkDevice().RetrieveAttributes();
                getSdkDevice().establishActions();
                getSdkDevice().establishEvents();
                getSdkDevice().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                if (getButton().hasPolling) { getButton().pollingUpdate(); }
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void onInitialize() { getSdkDevice().updateUIInitialize(); }

        public override void onUpdate() { getSdkDevice().updateUI(); }

        /// <summary>
        /// Does nothing if the SDK button was never created.
        /// </summary>
        private void disposeDevice() { getSdkDevice()?.Dispose(); }
    }
}
