/*
 * Does the host's part for the OCPP platform and no more: creates Platform as the controller's
 * host would, applies its initial configuration (Port, Path, CurrentLimit, IdTag from the
 * arguments, defaults otherwise), applies the initial configuration of each device it pairs,
 * prints each entity's attribute changes and events, and runs each typed line
 * "<device id> <command> [value]" as that entity's command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.OCPP.Platform;

string[] names = { "Port", "Path", "CurrentLimit", "IdTag" };
Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
for (int i = 0; i < args.Length && i < names.Length; i++) { values[names[i]] = new DriverEntityValue(parse(args[i])); }

Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
watch("platform", platform);
platform.PairedDeviceAdded += (id, category, entity) => {
    Console.WriteLine($"paired {id} ({category})");
    watch(id, entity);
    report(id, entity.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInitial, string.Empty, new Dictionary<string, DriverEntityValue?>()));
};
report("platform", platform.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInitial, string.Empty, values));
Console.WriteLine("type: <device id> <command> [value]");

string line;
while ((line = Console.ReadLine()) != null) {
    string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length < 2) { continue; }
    DriverEntity entity;
    if (!platform.PairedDevices.TryGetValue(words[0], out entity)) { Console.WriteLine($"no device {words[0]}"); continue; }
    DriverEntityValue? value = words.Length > 2 ? new DriverEntityValue(parse(words[2])) : (DriverEntityValue?)null;
    if (!entity.RunCommand(words[1], value)) { Console.WriteLine($"{words[0]} has no command {words[1]}: {string.Join(", ", entity.Commands)}"); }
}
// Without a console to read, it serves until stopped.
Thread.Sleep(Timeout.Infinite);

static void watch(string id, DriverEntity entity) {
    entity.AttributeChanged += (e, name, value) => Console.WriteLine($"[{id}] {name} = {value}");
    entity.EventRaised += (e, name) => Console.WriteLine($"[{id}] event {name}");
}

static void report(string id, ConfigurationItemErrors errors) {
    if (errors == null) { return; }
    foreach (KeyValuePair<string, string> kvp in errors) { Console.WriteLine($"{id} configuration error {kvp.Key}: {kvp.Value}"); }
}

// A typed value: a number, on/off, or text
static object parse(string text) {
    double number;
    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) { return number; }
    if (text == "on" || text == "true") { return true; }
    if (text == "off" || text == "false") { return false; }
    return text;
}
