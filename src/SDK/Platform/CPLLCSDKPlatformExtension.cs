/*
 * The host entity of one paired device. Its SDK device establishes attributes, commands and events
 * on it and records each in eDict, so an empty eDict means the entity is not built yet. namedData keeps
 * the live values the entity shows and the saved values that persist per paired device. Applies
 * and traces go through the owning platform; onEnd publishes the entity's values.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatformExtension : DriverEntity, IPlatformExtension, ICPLLCOwner, IDisposable
    {
        private readonly CPLLCSDKPlatform owner;
        private ConfigurationItemErrors errors = new ConfigurationItemErrors();
        private bool initialized;

        public SOLNOTECBaseDevice Device { get; set; }
        public ICPLLCOwner Base { get; set; }
        public DriverEntity Entity { get; set; }
        public Action disposeWrapper;
        public string _module = "CPLLCSDKPlatformExtension";
        public string _name = string.Empty;
        public bool isTesting;
        public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();
        public Definitions.DeviceUxCategory UxCategory { get; set; }
        // The configuration items of this entity, when its SDK device gives it any
        public CPLLCIO cio { get; set; }
        // Name (attribute, command or event) to what it is
        public Dictionary<string, string> eDict { get; } = new Dictionary<string, string>();
        public CPLLCSDKNamedData namedData { get; }

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) {
            this.owner = owner;
            namedData = new CPLLCSDKNamedData(this, owner.Module + "_" + id);
            ConfigurationController = new DelegateDataDrivenConfigurationController(new DataDrivenConfigurationArgs(), ApplyConfigurationItems);
        }

        // Traces follow the owning platform's debug switch
        public Action<string> onConsole => owner.onConsole;

        public void toConsole(string message) { owner.toConsole($"{_module} {_name} {message}"); }

        public void onException(string where, Exception ex) { owner.onException($"{_module} {_name} {where}", ex); }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"{_module} {_name} CPLLCSDKPlatformExtension.ApplyConfigurationItems(S:{action}, ss:{stepId})");
            errors = cio?.apply(values) ?? new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> kvp in errors) { owner.onError($"{_name} {kvp.Key}: {kvp.Value}"); }
            return handleApplyConfigurationItemsReturn();
        }

        // None when there are no errors
        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() {
            return errors.Count == 0 ? null : errors;
        }

        // Publishes the entity's values: in full the first time, then what changed
        protected void onEnd() {
            onConsole?.Invoke($"{_module} {_name} CPLLCSDKPlatformExtension.onEnd()");
            if (initialized) { onUpdate(); return; }
            initialized = true;
            onInitialize();
        }

        public virtual void updateDevice(SOLNOTECBaseDevice device) { Device = device; }
        public virtual void Link() { }
        public virtual void Update() { }
        public virtual void onInitialize() { }
        public virtual void onUpdate() { }
        // The host reports a press by a user
        public virtual void Trigger(string user) { }

        public void Dispose() {
            onConsole?.Invoke($"{_module} {_name} CPLLCSDKPlatformExtension.Dispose()");
            disposeWrapper?.Invoke();
        }
    }

    // How the controller's app shows and prompts for a paired device
    public class CPLLCSDKSettings
    {
        public bool isTesting;
        public string ui = string.Empty;
        public bool isDevice;
        public string coverType = string.Empty;
        public string textClose = string.Empty;

        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptFeedback, promptTileOnly, promptPolling, promptIcons;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;
        public string defAuto = string.Empty;
        public bool hasActions, hasEvents, hasClick, hasTileOnly, hasPin;
    }
}
