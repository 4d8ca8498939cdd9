/*
 * Stand-in for the Crestron driver runtime (the host program that creates a driver's platform
 * class). It is not the real SDK: it holds only what this project's code calls, written from those
 * callers. The host hands a platform its creation arguments and resources, applies configuration
 * through a controller, keeps one entity per paired device, runs their commands and hears their
 * attribute changes and events.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a platform's constructor about the driver it creates.</summary>
    public class DriverControllerCreationArgs { }

    /// <summary>The host's resources for the driver it creates.</summary>
    public class DriverImplementationResources { }

    public static class Definitions
    {
        /// <summary>How the controller's app shows a paired device.</summary>
        public enum DeviceUxCategory { Sensor, Appliance }
    }

    /// <summary>A platform entity: the root driver that pairs devices with the host.</summary>
    public abstract class DriverPlatformEntity : DriverEntity
    {
        private readonly Dictionary<string, DriverEntity> paired = new Dictionary<string, DriverEntity>();

        /// <summary>Raised with the device id, its category and its entity each time a device is paired.</summary>
        public event Action<string, Definitions.DeviceUxCategory, DriverEntity> PairedDeviceAdded;

        public IDictionary<string, DriverEntity> PairedDevices {
            get { lock (paired) { return new Dictionary<string, DriverEntity>(paired); } }
        }

        /// <summary>Pairs an entity under an id; a later entity under the same id replaces it.</summary>
        public void AddPairedDevice(string id, Definitions.DeviceUxCategory category, DriverEntity entity) {
            lock (paired) { paired[id] = entity; }
            PairedDeviceAdded?.Invoke(id, category, entity);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Errors of one apply, by configuration item id.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string> { }

    /// <summary>The items a configuration shows, in order.</summary>
    public class ConfigurationDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public enum ConfigurationItemKind { Step, Label, Number, Text }

    /// <summary>One configuration item: a step, a read-only line or a value the user enters.</summary>
    public class ConfigurationItem
    {
        public string Id;
        public string Label;
        public string Description;
        public ConfigurationItemKind Kind;
        public DriverEntityValue? Default;
        public double? Min;
        public double? Max;
        public bool Required;
        public bool ReadOnly;
        /// <summary>The step the item is shown in.</summary>
        public string StepId;
    }

    public class DataDrivenConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    /// <summary>What the host applies configuration through.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { ApplyInitial, ApplyStep }

        protected DataDrivenConfigurationController(DataDrivenConfigurationArgs args) { Args = args; }

        public DataDrivenConfigurationArgs Args { get; }

        /// <summary>The host applies values; the driver answers its errors, or null for none.</summary>
        public abstract ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply) : base(args) {
            this.apply = apply;
        }

        public override ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) {
            return apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>A value of an attribute, command or configuration item: text, number or bool.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value) { Value = value; }

        public object Value { get; }

        public override string ToString() { return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>
    /// An entity the host shows: named attribute values, named commands the host runs with a value,
    /// named events, and a notice that its definition changed.
    /// </summary>
    public abstract class DriverEntity
    {
        private readonly Dictionary<string, DriverEntityValue?> attributes = new Dictionary<string, DriverEntityValue?>();
        private readonly Dictionary<string, Action<DriverEntityValue?>> commands = new Dictionary<string, Action<DriverEntityValue?>>();
        private readonly HashSet<string> events = new HashSet<string>();

        public SDK.EntityModel.DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>Raised with the entity, attribute name and new value when a value changes.</summary>
        public event Action<DriverEntity, string, DriverEntityValue?> AttributeChanged;
        public event Action<DriverEntity, string> EventRaised;
        public event Action<DriverEntity> DefinitionChanged;

        public IDictionary<string, DriverEntityValue?> Attributes {
            get { lock (attributes) { return new Dictionary<string, DriverEntityValue?>(attributes); } }
        }

        public ICollection<string> Commands { get { lock (commands) { return new List<string>(commands.Keys); } } }

        public ICollection<string> Events { get { lock (events) { return new List<string>(events); } } }

        public void SetAttribute(string name, DriverEntityValue? value) {
            lock (attributes) {
                DriverEntityValue? old;
                if (attributes.TryGetValue(name, out old) && Equals(old?.Value, value?.Value)) { return; }
                attributes[name] = value;
            }
            AttributeChanged?.Invoke(this, name, value);
        }

        public void AddCommand(string name, Action<DriverEntityValue?> run) {
            lock (commands) { commands[name] = run; }
        }

        /// <summary>The host runs a command; false when the entity has none of that name.</summary>
        public bool RunCommand(string name, DriverEntityValue? value) {
            Action<DriverEntityValue?> run;
            lock (commands) { commands.TryGetValue(name, out run); }
            if (run == null) { return false; }
            run(value);
            return true;
        }

        public void AddEvent(string name) {
            lock (events) { events.Add(name); }
        }

        /// <summary>Raises a named event; false when the entity has none of that name.</summary>
        public bool RaiseEvent(string name) {
            lock (events) { if (!events.Contains(name)) { return false; } }
            EventRaised?.Invoke(this, name);
            return true;
        }

        public void RaiseDefinitionChangedEvent() { DefinitionChanged?.Invoke(this); }
    }
}
