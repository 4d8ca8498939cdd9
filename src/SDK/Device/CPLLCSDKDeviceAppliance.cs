/*
 * Shows an appliance on its owner's entity: attributes for its identity, availability, on state,
 * status, status text, stage, details, start and stop enablement, each setting's value or on state
 * and enablement and each command's enablement; commands for start, stop, each setting and each
 * command, which reach the appliance's user actions; and one event per alert.
 */
using System;
using System.Globalization;

using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Binds one appliance to its owner's entity, and records every command, event and attribute
    /// name it adds in the owner's eDict, tagged with its kind.
    /// </summary>
    public class CPLLCSDKDeviceAppliance {
        public const string cStart = "start";
        public const string cStop = "stop";
        /// <summary>
        /// Suffix for enablement attributes: a setting "heat" is shown as "heat" and
        /// "heat.enabled", while a command "rinse" is shown only as "rinse.enabled".
        /// </summary>
        public const string cEnabled = ".enabled";

        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECApplianceDevice appliance;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device) {
            this.owner = owner;
            appliance = device;
        }

        public void Link() {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.Link() {appliance.Name}");
        }

        public void RetrieveAttributes() {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.RetrieveAttributes() {appliance.Name}");
            update();
            // The entity's attribute names are read only after update has pushed the values, and
            // each one is then tagged "attribute", replacing any kind recorded earlier under that
            // name.
            foreach (string name in owner.Entity.Attributes.Keys) { owner.eDict[name] = "attribute"; }
        }

        public void establishActions() {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.establishActions() {appliance.Name}");
            // Start and stop are added whatever hasStart and hasStop say, and they ignore the
            // command's value.
            addCommand(cStart, value => appliance.setStart());
            addCommand(cStop, value => appliance.setStop());
            foreach (SOLNOTECApplianceSetting setting in appliance.settings) {
                // The id is copied now, so the command keeps the id it was added under even if the
                // setting's id changes later.
                string id = setting.id;
                // A missing value gives 0; the text "42.5" gives 42.5 under the invariant culture;
                // text that is not a number throws, and the addCommand wrapper reports it.
                if (setting.isNumber) { addCommand(id, value => appliance.setSettingValue(id, Convert.ToDouble(value?.Value ?? 0, CultureInfo.InvariantCulture))); }
                else { addCommand(id, value => appliance.setSetting(id, isOn(value))); }
            }
            foreach (SOLNOTECApplianceCommand command in appliance.commands) {
                string id = command.id;
                addCommand(id, value => appliance.setCommand(id));
            }
        }

        public void establishEvents() {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.establishEvents() {appliance.Name}");
            // Each alert name becomes an event of the same name.
            foreach (string alert in appliance.alerts) {
                owner.Entity.AddEvent(alert);
                owner.eDict[alert] = "event";
            }
        }

        public void handleInitialization() {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.handleInitialization() {appliance.Name}");
            update();
        }

        // Raises the named alert's event; false for a name the appliance does not raise
        public bool alert(string name) {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.alert() {appliance.Name} {name}");
            // The name is checked against the alerts first, so RaiseEvent is never called for a
            // name the appliance does not list.
            return appliance.alerts.Contains(name) && owner.Entity.RaiseEvent(name);
        }

        // Pushes the appliance's values; the entity passes on only those that changed
        public void update() {
            onConsole?.Invoke($"CPLLCSDKDeviceAppliance.update() {appliance.Name}");
            // One failing push ends this update, so the values after it are not pushed; the
            // exception goes to onException.
            try {
                live("name", appliance.Name);
                live("manufacturer", appliance.Manufacturer);
                live("model", appliance.Model);
                live("isAvailable", appliance.isAvailable);
                live("on", appliance.isOn);
                // The status is pushed as its enum name, for example "running".
                live("status", appliance.status.ToString());
                live("statusText", appliance.statusText);
                live("stage", appliance.stage);
                // ["Wash", "40 min"] becomes "Wash; 40 min"; an empty list becomes "".
                live("details", string.Join("; ", appliance.details));
                live("canStart", appliance.canStart);
                live("canStop", appliance.canStop);
                // The loop runs over a copy, so the settings list changing in the meantime cannot
                // end it with an enumeration error.
                foreach (SOLNOTECApplianceSetting setting in appliance.settings.ToArray()) {
                    // A number setting pushes its value as a double; a switch setting pushes isOn.
                    live(setting.id, setting.isNumber ? (object)setting.value : setting.isOn);
                    live(setting.id + cEnabled, setting.enabled);
                }
                foreach (SOLNOTECApplianceCommand command in appliance.commands.ToArray()) { live(command.id + cEnabled, command.enabled); }
            } catch (Exception ex) { onException?.Invoke("CPLLCSDKDeviceAppliance.update", ex); }
        }

        public void updateUIInitialize() { update(); }

        public void updateUI() { update(); }

        private void live(string name, object value) { owner.namedData.setLive(name, value); }

        private void addCommand(string name, Action<DriverEntityValue?> run) {
            // The wrapper traces every call and catches the action's exception, which then goes to
            // onException and not to the entity's caller.
            owner.Entity.AddCommand(name, value => {
                onConsole?.Invoke($"CPLLCSDKDeviceAppliance.command() {appliance.Name} {name} {value}");
                try { run(value); } catch (Exception ex) { onException?.Invoke("CPLLCSDKDeviceAppliance." + name, ex); }
            });
            owner.eDict[name] = "command";
        }

        // A switch value: a bool, a non-zero number, or on / true / 1
        private static bool isOn(DriverEntityValue? value) {
            // Examples: true gives true, "ON" gives true, "1" gives true, "2" and "yes" give
            // false, the number 0 gives false, 3 gives true, and a missing value gives false.
            object v = value?.Value;
            if (v is bool b) { return b; }
            if (v is string s) { return s.Equals("on", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1"; }
            return v != null && Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
        }
    }
}
