/*
 * Tests of the generic SDK pieces as a platform joins them: a relay shown as a light, a relay
 * paired as a binary sensor, a paired button and an interlock list of buttons. Each test runs in
 * its own temporary application folder, where the named data of the paired devices is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>
    /// The folder field initialiser runs before the constructor body, so Host is built while this
    /// test's folder is set.
    /// </summary>
    [Collection("AppFolder")]
    public class SdkPiecesTests : IDisposable
    {
        private readonly AppFolder folder = new AppFolder();
        private readonly Host host;
        private readonly List<string> raised = new List<string>();

        /// <summary>
        /// A relay double that only flips isOn, so the tests read the switch state straight from
        /// it.
        /// </summary>
        private class Relay : SOLNOTECRelayDevice
        {
            public override void setOn() { isOn = true; }
            public override void setOff() { isOn = false; }
        }

        private class Button : SOLNOTECButtonDevice { }

        /// <summary>
        /// Records the last name passed to select, so the test can see which mode a command chose.
        /// </summary>
        private class Modes : SOLNOTECListButtonsDevice
        {
            public string selected;
            public override void select(string name) { selected = name; }
        }

        private class Host : CPLLCSDKPlatform
        {
            public Host() : base(new DriverControllerCreationArgs(), new DriverImplementationResources(), new SOLNOTECBaseDevice { ID = "h", Name = "Host" }, "Host", "Test") { }
        }

        /// <summary>
        /// Setting Entity to itself puts the list's attributes and commands on this extension,
        /// where valueOf(owner, …) reads them.
        /// </summary>
        private class ListHost : CPLLCSDKPlatformExtension
        {
            public ListHost(CPLLCSDKPlatform owner) : base(owner, "list") { Entity = this; }
        }

        public SdkPiecesTests()
        {
            host = new Host();
        }

        public void Dispose()
        {
            host.Dispose();
            folder.Dispose();
        }

        /// <summary>
        /// The apply result is ignored here. The paired devices only need their initial
        /// configuration to exist.
        /// </summary>
        private static void applyInitial(DriverEntity entity)
        {
            entity.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInitial, "", new Dictionary<string, DriverEntityValue?>());
        }

        private static object valueOf(DriverEntity entity, string name) { return entity.Attributes[name]?.Value; }

        [Fact]
        public void LightSwitchesRelayAndSyncsBack()
        {
            var relay = new Relay { ID = "r1", Name = "Relay" };
            var light = new SOLNOTECRelayAsLight(relay);

            light.setOn();
            Assert.True(relay.isOn);
            light.setOff();
            Assert.False(relay.isOn);
            light.I = 1;
            light.setI();
            Assert.True(relay.isOn);
            light.I = 0;
            light.setI();
            Assert.False(relay.isOn);

            relay.setOn();
            light.sync();
            Assert.True(light.isOn);
            Assert.Equal(1, light.I);
        }

        [Fact]
        public void BinarySensorShowsLinesAndRaisesNamedEvents()
        {
            var relay = new Relay { ID = "s1", Name = "Sensor", isOn = true };
            // The line definition has the attribute name Status, the key St and the initial text
            // Idle, as the asserts below read it.
            var sensor = new CPLLCSDKPairedBinarySensor(host, relay, new List<string[]> { new[] { "Status", "St", "Idle" } });
            sensor.EventRaised += (e, name) => raised.Add(name);
            // Link comes before the initial apply, and the attributes can be read only after both.
            sensor.Link();
            applyInitial(sensor);

            Assert.Equal("Idle", valueOf(sensor, "Status"));
            Assert.Equal(true, valueOf(sensor, "on"));
            // setDisplay finds the line by its key St and writes the attribute named Status.
            sensor.setDisplay("St", "Run");
            Assert.Equal("Run", valueOf(sensor, "Status"));

            // The off command is handled and switches the relay off.
            Assert.True(sensor.RunCommand(CPLLCSDKDeviceRelay.cOff, null));
            Assert.False(relay.isOn);
            // A known device event is raised and returns true. An unknown name returns false and
            // raises nothing.
            Assert.True(sensor.deviceEvent(CPLLCSDKDeviceRelay.eOn));
            Assert.False(sensor.deviceEvent("missing"));
            Assert.Equal(new[] { CPLLCSDKDeviceRelay.eOn }, raised);
        }

        [Fact]
        public void ButtonTriggerRaisesItsEvent()
        {
            var button = new CPLLCSDKPairedButton(host, new Button { ID = "b1", Name = "Button" });
            button.EventRaised += (e, name) => raised.Add(name);
            button.Link();
            applyInitial(button);

            // The paired button's configuration includes a Room item.
            Assert.Contains(button.ConfigurationController.Args.Definition.Items, i => i.Id == "Room");
            // Triggering the button raises its pressed event once.
            button.Trigger("user");
            Assert.Equal(new[] { CPLLCSDKDeviceButton.ePressed }, raised);
        }

        [Fact]
        public void InterlockListSelectsOneByMode()
        {
            var modes = new Modes { ID = "m1", Name = "Modes", buttons = { "Eco", "Fast" } };
            var owner = new ListHost(host);
            var list = new CPLLCSDKDeviceListInterlock(owner, modes, "Mode");
            // Link, RetrieveAttributes and establishActions run in this order. Current then starts
            // at the first button, Eco.
            list.Link();
            list.RetrieveAttributes();
            list.establishActions();
            Assert.Equal("Eco", list.Current);

            // Each button has its own attribute, 100 for the selected mode and 0 for the others.
            list.setMode("Fast");
            Assert.Equal("Fast", list.Current);
            Assert.Equal(100, valueOf(owner, "Mode Fast"));
            Assert.Equal(0, valueOf(owner, "Mode Eco"));

            // The Mode command passes its value on to the device's select.
            owner.RunCommand("Mode", new DriverEntityValue("Eco"));
            Assert.Equal("Eco", modes.selected);
        }
    }
}
