/*
 * Builds the configuration definition that the host shows for a platform or a device: steps,
 * read-only lines, number and text items with their defaults, ranges and flags. It keeps the
 * values applied, once checked against each number item's range and each required item, and reads
 * them back, giving the item's default where none was applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCIO
    {
        private readonly Dictionary<string, DriverEntityValue?> applied = new Dictionary<string, DriverEntityValue?>();

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public DataDrivenConfigurationArgs Args { get; } = new DataDrivenConfigurationArgs();
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        // The builder needs nothing yet of the host's creation arguments and resources
        public CPLLCIO(DriverControllerCreationArgs args, DriverImplementationResources resources) {
        }

        public void addStep(string id) {
            onConsole?.Invoke($"CPLLCIO.addStep({id})");
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Label = id, Kind = ConfigurationItemKind.Step });
        }

        // A read-only line of text
        public void addLabel(string text) {
            onConsole?.Invoke($"CPLLCIO.addLabel({text})");
            Args.Definition.Items.Add(new ConfigurationItem { Id = "LM" + Args.Definition.Items.Count, Label = text, Kind = ConfigurationItemKind.Label, ReadOnly = true });
        }

        public void addNumber(string id, string label, string description, long value, long min, long max, bool required, bool readOnly) {
            onConsole?.Invoke($"CPLLCIO.addNumber({id}, {value}, {min}-{max})");
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Label = label, Description = description, Kind = ConfigurationItemKind.Number,
                Default = new DriverEntityValue(value), Min = min, Max = max, Required = required, ReadOnly = readOnly });
        }

        public void addString(string id, string label, string description, string value, bool required, bool readOnly) {
            onConsole?.Invoke($"CPLLCIO.addString({id}, {value})");
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Label = label, Description = description, Kind = ConfigurationItemKind.Text,
                Default = new DriverEntityValue(value), Required = required, ReadOnly = readOnly });
        }

        // Completes the list once every item is added: each item belongs to the step before it
        public static void fillIn(List<ConfigurationItem> items) {
            string step = string.Empty;
            foreach (ConfigurationItem item in items) {
                if (item.Kind == ConfigurationItemKind.Step) { step = item.Id; }
                item.StepId = step;
            }
        }

        // Checks the values and keeps them when none is in error; answers the errors by item id
        public ConfigurationItemErrors apply(IDictionary<string, DriverEntityValue?> values) {
            onConsole?.Invoke($"CPLLCIO.apply(n:{values?.Count})");
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            if (values == null) { return errors; }
            foreach (KeyValuePair<string, DriverEntityValue?> kvp in values) {
                ConfigurationItem item = Args.Definition.Items.FirstOrDefault(i => i.Id == kvp.Key);
                if (item == null || item.ReadOnly) { continue; }
                string text = kvp.Value?.ToString().Trim() ?? string.Empty;
                if (text.Length == 0) {
                    if (item.Required) { errors[item.Id] = $"{item.Label} is required"; }
                    continue;
                }
                if (item.Kind != ConfigurationItemKind.Number) { continue; }
                double number;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) { errors[item.Id] = $"{item.Label} must be a number"; }
                else if (number < item.Min || number > item.Max) { errors[item.Id] = $"{item.Label} must be within {item.Min} to {item.Max}"; }
            }
            if (errors.Count == 0) {
                lock (applied) { foreach (KeyValuePair<string, DriverEntityValue?> kvp in values) { applied[kvp.Key] = kvp.Value; } }
            }
            return errors;
        }

        public long getLong(string id) {
            string text = value(id);
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (long)Math.Round(number) : 0;
        }

        public string getString(string id) { return value(id); }

        // The applied value, else the item's default, else empty
        private string value(string id) {
            DriverEntityValue? v;
            lock (applied) { applied.TryGetValue(id, out v); }
            if (v == null || v.Value.Value == null) { v = Args.Definition.Items.FirstOrDefault(i => i.Id == id)?.Default; }
            return v?.ToString() ?? string.Empty;
        }
    }
}
