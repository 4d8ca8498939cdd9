/*
 * Base of a platform that the host creates. It keeps what the host hands it and the configuration
 * builder (setIO/getIO), checks and stores each apply and hands the errors back to the host, links the
 * platform's device in the background, and pairs each device the platform finds with the host
 * through its extension, routing later updates to it. A debug switch for the concrete platform's
 * assembly turns the console traces on and off through handleDebug.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.SimplSharp;

using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatform : DriverPlatformEntity, IDisposable
    {
        private readonly DriverControllerCreationArgs creationArgs;
        private readonly DriverImplementationResources resources;
        private readonly SOLNOTECBaseDevice platformDevice;
        private readonly string platformName;
        private readonly string moduleName;
        private readonly SOLNOTECDebugSwitch debug;
        private readonly Dictionary<string, CPLLCSDKPlatformExtension> extensions = new Dictionary<string, CPLLCSDKPlatformExtension>();
        private CPLLCIO io;
        private ConfigurationItemErrors errors = new ConfigurationItemErrors();
        private volatile bool testing;
        private volatile bool linked;

        public Action<string> onConsole;

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string name, string module) {
            creationArgs = args;
            this.resources = resources;
            platformDevice = device;
            platformName = name;
            moduleName = module;
            debug = new SOLNOTECDebugSwitch(GetType().Assembly, module, false);
            debug.onException = onException;
            debug.onChanged = on => handleDebug();
            debug.Start();
        }

        public string linkedKey { get; private set; }

        public string Module => moduleName;

        public virtual void Dispose() {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.Dispose()");
            List<CPLLCSDKPlatformExtension> all;
            lock (extensions) { all = new List<CPLLCSDKPlatformExtension>(extensions.Values); extensions.Clear(); }
            foreach (CPLLCSDKPlatformExtension xtn in all) {
                try { xtn.Dispose(); } catch (Exception ex) { onException("CPLLCSDKPlatform.Dispose", ex); }
            }
            debug.Dispose();
        }

        // The console follows the debug switch
        protected virtual void handleDebug() {
            testing = debug.isOn;
            onConsole = testing ? new Action<string>(toConsole) : null;
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.handleDebug() on:{testing}");
        }

        public void toConsole(string message) {
            if (testing) { debug.Log(message); }
        }

        public void onException(string where, Exception ex) {
            CrestronConsole.PrintLine($"{moduleName} Exception {where}: {ex?.Message}");
        }

        public void onError(string message) {
            CrestronConsole.PrintLine($"{moduleName} Error {message}");
        }

        // The host creation arguments and resources, the configuration builder and its errors
        protected DriverControllerCreationArgs getCreationArgs() { return creationArgs; }
        protected DriverImplementationResources getResources() { return resources; }
        protected void setIO(CPLLCIO value) { io = value; }
        protected CPLLCIO getIO() { return io; }
        protected ConfigurationItemErrors getErrors() { return errors; }
        // Testing: debug is on
        public bool isTesting() { return testing; }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.ApplyConfigurationItems(S:{action}, ss:{stepId})");
            errors = getIO()?.apply(values) ?? new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> kvp in errors) { onError($"{kvp.Key}: {kvp.Value}"); }
            return handleApplyConfigurationItemsReturn();
        }

        // None when there are no errors
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            return errors.Count == 0 ? null : errors;
        }

        protected void linkInBackground(string key, Action action) {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.linkInBackground(k:{key})");
            linkedKey = key;
            linked = false;
            runInBackground("CPLLCSDKPlatform.linkInBackground", 0, action);
        }

        // Runs the link once more after a short wait
        protected void linkAgain(Action action) {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.linkAgain()");
            runInBackground("CPLLCSDKPlatform.linkAgain", 5000, action);
        }

        protected void linkDone() {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.linkDone()");
            linked = true;
            SetAttribute("Linked", new DriverEntityValue(true));
        }

        // Publishes the platform's state to the host
        protected void onEnd() {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.onEnd()");
            int count;
            lock (extensions) { count = extensions.Count; }
            SetAttribute("Name", new DriverEntityValue(platformDevice.Name));
            SetAttribute("Linked", new DriverEntityValue(linked));
            SetAttribute("Devices", new DriverEntityValue(count));
        }

        private void runInBackground(string where, int waitMs, Action action) {
            ThreadPool.QueueUserWorkItem(state => {
                try {
                    if (waitMs > 0) { Thread.Sleep(waitMs); }
                    action();
                } catch (Exception ex) { onException(where, ex); }
            });
        }

        // True when the device needs no new pairing: it is paired already, or a new object for a
        // known ID was paired again
        protected bool filterPairedDevice(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.filterPairedDevice(id:{device.ID})");
            CPLLCSDKPlatformExtension old;
            lock (extensions) { extensions.TryGetValue(device.ID, out old); }
            if (old == null) { return false; }
            if (old.Device == device) { return true; }
            IPlatformExtension xtn = pairAgain(old, device);
            if (xtn != null) { establishPairedDevice(xtn, device, xtn.UxCategory); }
            return true;
        }

        protected virtual IPlatformExtension pairAgain(IPlatformExtension old, SOLNOTECBaseDevice device) { return null; }

        // Gives the host a paired device for the extension and links it
        protected void establishPairedDevice(IPlatformExtension xtn, SOLNOTECBaseDevice device, Definitions.DeviceUxCategory category) {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.establishPairedDevice(id:{device.ID}, c:{category})");
            CPLLCSDKPlatformExtension extension = (CPLLCSDKPlatformExtension)xtn;
            lock (extensions) { extensions[device.ID] = extension; }
            extension.Link();
            AddPairedDevice(device.ID, category, extension.Entity ?? extension);
        }

        // Routes a device update to its extension
        public void onUpdate(SOLNOTECBaseDevice device) {
            onConsole?.Invoke($"{platformName} CPLLCSDKPlatform.onUpdate(id:{device.ID})");
            CPLLCSDKPlatformExtension xtn;
            lock (extensions) { extensions.TryGetValue(device.ID, out xtn); }
            if (xtn == null) { return; }
            xtn.updateDevice(device);
            xtn.Update();
        }
    }
}
