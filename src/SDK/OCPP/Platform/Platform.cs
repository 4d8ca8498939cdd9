/*
 * Runs the central server for electric vehicle chargers: it declares the charger configuration
 * items, links the central server in the background on the configured port, path and amp limit,
 * and pairs each charger it reports as an appliance. The central object raises callbacks for new
 * devices, updates, alerts and limit changes, and these are routed to the platform methods wired
 * up in linkDevice. Paired appliances are kept in a dictionary keyed by charger ID. That
 * dictionary is used for alerts, and for saving and restoring each charger's last current limit
 * across applies.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.BaseClass;

using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.OCPP.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// The URL here is passed to the configuration step in initPlugin; the port that is
        /// actually bound comes from the "Port" item, not from this URL.
        /// </summary>
        private static SOLNOTECBaseDevice centralDevice = new SOLNOTECBaseDevice { Name = "OCPP Central System", URL = "ws://0.0.0.0:8080" };

        /// <summary>
        /// Both flags are volatile because makeIt can run from the background link while Dispose or
        /// a configuration apply runs elsewhere.
        /// </summary>
        private volatile bool isLinked;
        private volatile bool isDisposed;
        private readonly SOLNOTECOcpp central = new SOLNOTECOcpp();
        /// <summary>
        /// Maps charger ID to its paired wrapper, and every access is inside lock (appliances).
        /// makePairedAppliance writes to it, while triggerAlert, limitChanged and findCharger only
        /// read it.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPairedAppliance> appliances = new Dictionary<string, CPLLCSDKPairedAppliance>();

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, centralDevice, "SOLNOTECOcppSDStandard", "SOLNOTEC_SDK_OCPP") {
            // Configuration comes before callback wiring, and both run in the constructor, so the
            // callbacks exist before any apply can start a link. Exceptions are logged, not
            // rethrown, so construction always completes.
            try {
                initPlugin();
                linkDevice();
            } catch (Exception ex) { onException("OCPP Platform.Init", ex); }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC_SDK_OCPP Platform.Dispose()");
            // The flag is set before central is disposed so that a makeIt still running in the
            // background stops before it calls onEnd.
            isDisposed = true;
            central.Dispose();
            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke("SOLNOTEC_SDK_OCPP Platform.handleDebug()");
            base.handleDebug();
            // central holds its own reference to the console delegate, so it is handed the current
            // one again after the base debug handling.
            central.setConsole(onConsole);
        }

        private void initPlugin() {
            onConsole?.Invoke("SOLNOTECOcpp;Platform.InitPlugin()");

            setIO(new CPLLCIO(getCreationArgs(), getResources()));

            if (isTesting()) { getIO().onConsole = toConsole; }
            getIO().onException = new Action<string, Exception>(this.onException);

            getIO().addStep("SOLNOTECOcpp_Central");
            getIO().addLabel(centralDevice.URL);
            // Port defaults to 9000, within 1024 to 65535; CurrentLimit below defaults to 32 A,
            // within 6 to 80 A.
            getIO().addNumber("Port", "Prt", "Port number to bind (device may still reconnect when it starts).", SOLNOTECOcpp.cDefaultPort, 1024, 65535, true, false);
            getIO().addString("Path", "Path", "Optional WebSocket path when the charger path does not match chargePointId (standard CP usually leaves blank).", string.Empty, false, false);
            getIO().addNumber("CurrentLimit", "Amp", "Charging station maximum current (amperes) per charge point.", 32, 6, 80, true, false);
            getIO().addString("IdTag", "Idt", "Accepted idTag (RFID) when authorization is enabled.", "OCPPTAG", false, false);
            // Runs after every item has been added, so it sees the complete definition list.
            CPLLCIO.fillIn(getIO().Args.Definition.Items);
            // The same controller instance goes to both the platform and getIO().
            ConfigurationController = new DelegateDataDrivenConfigurationController(getIO().Args, this.ApplyConfigurationItems);
            getIO().ConfigurationController = ConfigurationController;
        }

        private void linkDevice() {
            onConsole?.Invoke("OCPP Central.LinkDevice()");

            central.onException = new Action<string, Exception>(onException);
            central.onError = new Action<string>(this.onError);
            central.onAdd = new Action<SOLNOTECBaseDevice>(this.addDevice);
            central.onUpdate = new Action<SOLNOTECBaseDevice>(this.deviceUpdated);
            central.onAlert = new Action<SOLNOTECBaseDevice, string>(this.triggerAlert);
            central.onLimit = new Action<OcppCharger, double>(this.limitChanged);
            central.onInvalidIP = new Action(this.invalidIP);
            central.onConnected = new Action<string>(this.connected);
            central.onDisconnected = new Action<string>(this.disconnected);
            central.setConsole(onConsole);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"OCPP Central.ApplyConfigurationItems(SOLNOTECOcppSDStandard) (S:{action}, ss:{stepId})");

            try {
                // The "SDEntities" step returns null straight away and skips the base handling.
                if (stepId == "SDEntities") { return null; }

                base.ApplyConfigurationItems(action, stepId, values);

                // Charger settings are loaded on the initial apply or when the central step itself
                // is applied; applies for other steps leave the link untouched.
                bool load = action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInitial ||
                    (action == DataDrivenConfigurationController.ApplyConfigurationAction.ApplyStep && stepId == "SOLNOTECOcpp_Central");
                if (load && getErrors().Count == 0) {
                    int nPort = (int)getIO().getLong("Port");
                    string nPath = getIO().getString("Path").Trim();
                    int nAmps = (int)getIO().getLong("CurrentLimit");
                    string nTag = getIO().getString("IdTag").Trim();
                    // A blank or whitespace-only IdTag falls back to "OCPPTAG".
                    central.idTag = nTag.Length > 0 ? nTag : "OCPPTAG";

                    // The key holds only port, path and amps; for example, 9000, "" and 32 give
                    // "9000::32". So a change to IdTag alone updates central.idTag without a
                    // relink, while a change to any part of the key starts a new background link.
                    string key = $"{nPort}:{nPath}:{nAmps}";
                    if (!isLinked || key != linkedKey) {
                        isLinked = true;
                        linkInBackground(key, () => makeIt(key, nPort, nPath, nAmps));
                    }
                }
            } catch (Exception ex) { onException("OCPP Central.ApplyConfigurationItems", ex); }

            // This is reached even after a caught exception, so the controller always gets the
            // base return value.
            return handleApplyConfigurationItemsReturn();
        }

        private void makeIt(string key, int port, string path, int amps) {
            onConsole?.Invoke($"OCPP Central.MakeIt(S:SOLNOTECOcppSDStandard, prt:{port}, pth:{path}, amp:{amps})");
            try {
                // The disposed check runs both before linking and after it, because Link can take
                // time and the platform may be disposed meanwhile.
                if (isDisposed) { return; }

                if (central.Link(port, path, amps)) {
                    linkDone();
                    onConsole?.Invoke("OCPP Central @" + central.address(string.Empty) + " addr");
                } else {
                    // When the first Link fails, linkAgain receives an action that repeats the
                    // same Link call; only a link that succeeds is done, and a failed one lets the
                    // next apply link again.
                    linkAgain(() => {
                        if (central.Link(port, path, amps)) { linkDone(); } else { isLinked = false; }
                    });
                }

                if (isDisposed) { return; }
                onEnd();
            } catch (Exception ex) { onException("OCPP Central.MakeIt", ex); }
        }

        private void addDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"OCPP Central.AddDevice(ID:{device.ID}, N:{device.Name}");
            try {
                // Devices that are filtered out, or that are not chargers, are not paired. onEnd
                // runs only once the central link has been started.
                if (filterPairedDevice(device)) { return; }

                IPlatformExtension xtn = makePairedAppliance(device);
                if (xtn == null) { return; }

                establishPairedDevice(xtn, device, xtn.UxCategory);
                if (isLinked) { onEnd(); }
            } catch (Exception ex) { onException("OCPP Central.AddDevice", ex); }
        }

        private IPlatformExtension makePairedAppliance(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"OCPP Central.MakePairedAppliance( id: {device.ID}");
            // Only OcppCharger devices get a wrapper; anything else returns null, and addDevice
            // stops there.
            if (!(device is OcppCharger charger)) { return null; }

            CPLLCSDKPairedAppliance xtn = new CPLLCSDKPairedAppliance(this, charger, isTesting(), new Action<CPLLCSDKPairedAppliance>(this.initAppliance));
            xtn.onApplied = new Action<CPLLCSDKPairedAppliance>(this.applianceApplied);
            // The indexer replaces any earlier wrapper for the same charger ID, so re-pairing
            // leaves only the newest wrapper in the map.
            lock (appliances) { appliances[charger.ID] = xtn; }
            return xtn;
        }

        protected override IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"OCPP Central.PairAgain(id:{device.ID}");

            // A fresh wrapper is built and replaces the old entry in appliances; old is not used.
            return makePairedAppliance(device);
        }

        private void deviceUpdated(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"OCPP Central.UpdateDevice(ID:{device.ID}");
            try {
                onUpdate(device);
            } catch (Exception ex) { onException("OCPP Central.UpdateDevice", ex); }
        }

        private void triggerAlert(SOLNOTECBaseDevice device, string alert) {
            onConsole?.Invoke($"OCPP Central.TriggerAlert(ID:{device.ID} {alert}");

            try {
                CPLLCSDKPairedAppliance xtn;
                // An ID with no paired wrapper is ignored, and the bool returned by alert is
                // discarded.
                lock (appliances) { appliances.TryGetValue(device.ID, out xtn); }
                xtn?.alert(alert);
            } catch (Exception ex) { onException("OCPP Central.RemoveDevice", ex); }
        }

        private void initAppliance(CPLLCSDKPairedAppliance appliance) {
            onConsole?.Invoke("OCPP Central.DeviceApplied");
            // Seeds the saved limit with 0.0. applianceApplied reads this key and limitChanged
            // writes it.
            appliance.namedData.addSaved("SOLNOTECOcpp Limit", 0.0);
        }

        private void applianceApplied(CPLLCSDKPairedAppliance appliance) {
            onConsole?.Invoke("OCPP Central.Applied");

            try {
                double pending = appliance.namedData.getSaved("SOLNOTECOcpp Limit", 0.0);
                OcppCharger device = findCharger(appliance);
                // A saved value below 6.0 means no limit has been stored, since 0.0 is the seed
                // and 6 A is the configured minimum. A value of 16.0 is preset on the charger, and
                // it is also sent as setting OcppCharger.cLimit only while the charger is connected.
                if (device == null || pending < 6.0 || device.limitHeld) { return; }
                device.presetLimit(pending);
                if (device.isConnected) { device.setSettingValue(OcppCharger.cLimit, pending); }
                onUpdate(device);
            } catch (Exception ex) { onException("OCPP Central.Applied", ex); }
        }

        private void limitChanged(OcppCharger device, double limit) {
            onConsole?.Invoke($"OCPP Central.LimitChanged(S:SOLNOTECOcppSDStandard, ID:{device.ID}, vl:{limit})");

            try {
                CPLLCSDKPairedAppliance xtn;
                lock (appliances) { appliances.TryGetValue(device.ID, out xtn); }
                // The limit is stored under the same key that applianceApplied reads, so the next
                // apply restores it.
                xtn?.namedData.storeSaved("SOLNOTECOcpp Limit", limit);
            } catch (Exception ex) { onException("OCPP Central.DeviceChangedLevel", ex); }
        }

        private OcppCharger findCharger(CPLLCSDKPairedAppliance appliance) {
            onConsole?.Invoke("OCPP Central.PairedAppliance");
            string key = null;
            lock (appliances) {
                // This is a reverse lookup by reference, which finds the charger ID whose wrapper
                // is this appliance.
                foreach (KeyValuePair<string, CPLLCSDKPairedAppliance> kvp in appliances) {
                    if (kvp.Value == appliance) { key = kvp.Key; break; }
                }
            }
            if (key == null) { return null; }
            OcppCharger charger;
            // The two locks are taken one after the other and never nested; an unknown ID returns
            // null.
            lock (central.Devices) { central.Devices.TryGetValue(key, out charger); }
            return charger;
        }

        private void invalidIP() {
            onConsole?.Invoke("OCPP Central.InvalidIP()");
        }

        private void connected(string cpId) {
            onConsole?.Invoke($"OCPP Central(m:{cpId}).Connected");
        }

        private void disconnected(string cpId) {
            onConsole?.Invoke($"OCPP Central(m:{cpId}).Disconnected");
        }
    }
}
