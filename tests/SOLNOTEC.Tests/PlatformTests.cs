/*
 * Integration tests of the OCPP Platform driver, run as a host would run it. start() builds a
 * Platform, applies its initial Port and IdTag configuration and applies the initial configuration
 * of each paired device. It then waits until the port accepts TCP connections. TestCharger
 * instances dial in over loopback WebSockets and exchange OCPP-J frames with the platform. The
 * platform updates paired devices on its own threads, so the tests poll their attributes with
 * Wait.Until instead of reading them once. Everything a test creates goes into owned and is
 * disposed in reverse order before the temporary application folder is removed. The last test
 * drives SOLNOTECOcpp directly to check linking and the refused connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json.Linq;
using SOLNOTEC.SDK.OCPP.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
    // The platform as the host creates it, with chargers dialling in on loopback
    [Collection("AppFolder")]
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// This field is initialised before any platform is built, so each Platform reads this
        /// test's folder through the environment variable. Tests in the AppFolder collection do not
        /// run in parallel, which keeps that process-wide variable from being shared.
        /// </summary>
        private readonly AppFolder folder = new AppFolder();
        private readonly List<IDisposable> owned = new List<IDisposable>();
        /// <summary>
        /// Event handlers add to this list from platform threads, so every read and write of it
        /// takes a lock on the list.
        /// </summary>
        private readonly List<string> events = new List<string>();
        /// <summary>
        /// The port was free when it was picked. start() listens on it unless it is given another.
        /// </summary>
        private readonly int port = TestCharger.FreePort();

        public void Dispose()
        {
            // Reverse order disposes chargers added after the platform first, so their sockets
            // close before the platform shuts down.
            foreach (var d in owned.AsEnumerable().Reverse()) d.Dispose();
            folder.Dispose();
        }

        private static DriverEntityValue? v(object o) => new DriverEntityValue(o);

        /// <summary>
        /// Returns the errors of the configuration apply. null means every value was accepted.
        /// </summary>
        private static ConfigurationItemErrors apply(DriverEntity e, Dictionary<string, DriverEntityValue?> values) =>
            e.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInitial, string.Empty, values);

        // Creates the platform, applies the initial configuration of it and of each device it pairs
        private Platform start(string idTag = "TAG1", int? onPort = null)
        {
            var p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            owned.Add(p);
            // Each paired device gets an empty initial apply so it becomes usable. Its events are
            // recorded as "id:name".
            p.PairedDeviceAdded += (id, category, entity) =>
            {
                entity.EventRaised += (e, name) => { lock (events) events.Add(id + ":" + name); };
                Assert.Null(apply(entity, new Dictionary<string, DriverEntityValue?>()));
            };
            Assert.Null(apply(p, new Dictionary<string, DriverEntityValue?> { { "Port", v(onPort ?? port) }, { "IdTag", v(idTag) } }));
            // Waits until a TCP connect to the port succeeds, which shows the listener is up
            // before any charger dials.
            Wait.Until(() => listening(port), "listening");
            return p;
        }

        private bool listening(int onPort)
        {
            // Connects and closes at once. A refused connection means nothing is listening.
            try { using (new TcpClient("127.0.0.1", onPort)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// The path segment after /ocpp/ becomes the device id. In the result frame [3, id,
        /// payload], r[2] is the payload.
        /// </summary>
        private async Task<TestCharger> boot(string id = "CP01")
        {
            var c = await TestCharger.Connect(port, "/ocpp/" + id);
            owned.Add(c);
            var r = await c.Call("BootNotification", new JObject { { "chargePointVendor", "ACME" }, { "chargePointModel", "Wallbox 22" } });
            Assert.Equal("Accepted", (string)r[2]["status"]);
            return c;
        }

        private static DriverEntity entity(Platform p, string id)
        {
            DriverEntity e = null;
            // Polls because pairing happens after the charger's messages are handled on the
            // platform's side.
            Wait.Until(() => p.PairedDevices.TryGetValue(id, out e), "paired " + id);
            return e;
        }

        /// <summary>
        /// Uses object Equals, so the boxed type must match: an attribute holding 16.0 does not
        /// equal the int 16.
        /// </summary>
        private static void attribute(DriverEntity e, string name, object value) =>
            Wait.Until(() => e.Attributes.TryGetValue(name, out var a) && Equals(a?.Value, value), name + "=" + value);

        [Fact]
        public async Task ChargerPairsWithStatusAndAlerts()
        {
            var p = start();
            var c = await boot();
            var e = entity(p, "CP01");
            attribute(e, "manufacturer", "ACME");
            attribute(e, "model", "Wallbox 22");
            await c.Call("StatusNotification", new JObject { { "connectorId", 1 }, { "errorCode", "NoError" }, { "status", "Available" } });
            await c.Call("StatusNotification", new JObject { { "connectorId", 1 }, { "errorCode", "NoError" }, { "status", "Preparing" } });
            attribute(e, "statusText", "Plugged In");
            await c.Call("StatusNotification", new JObject { { "connectorId", 1 }, { "errorCode", "GroundFailure" }, { "status", "Faulted" } });
            attribute(e, "statusText", "Fault Ground Failure");
            // The first Available report raised no event. Only Plugged In and Fault did.
            lock (events) Assert.Equal(new[] { "CP01:Plugged In", "CP01:Fault" }, events);
            // A status report for connector 2 pairs a second device, CP01#2.
            await c.Call("StatusNotification", new JObject { { "connectorId", 2 }, { "errorCode", "NoError" }, { "status", "Available" } });
            entity(p, "CP01#2");
            // Abort drops the socket without a close handshake, and the device must still go
            // offline.
            c.Socket.Abort();
            attribute(e, "status", "offline");
            // The link and the Available switch are two attributes: the switch keeps the last report
            attribute(e, "isAvailable", false);
            Assert.Equal(true, e.Attributes["available"]?.Value);
        }

        [Fact]
        public async Task TransactionShowsRunningWithMetering()
        {
            var p = start();
            var c = await boot();
            var e = entity(p, "CP01");
            await c.Call("StatusNotification", new JObject { { "connectorId", 1 }, { "errorCode", "NoError" }, { "status", "Charging" } });
            // The meter starts at 1000 Wh, and the idTag matches the configured TAG1.
            var r = await c.Call("StartTransaction", new JObject { { "connectorId", 1 }, { "idTag", "TAG1" }, { "meterStart", 1000 }, { "timestamp", DateTime.UtcNow.ToString("o") } });
            Assert.Equal("Accepted", (string)r[2]["idTagInfo"]["status"]);
            await c.Call("MeterValues", new JObject { { "connectorId", 1 }, { "meterValue", new JArray { new JObject { { "sampledValue", new JArray {
                new JObject { { "measurand", "Power.Active.Import" }, { "unit", "W" }, { "value", "7200" } },
                new JObject { { "measurand", "Energy.Active.Import.Register" }, { "unit", "Wh" }, { "value", "1600" } },
                new JObject { { "measurand", "Current.Import" }, { "unit", "A" }, { "value", "16" } } } } } } } });
            attribute(e, "status", "running");
            // 1600 − 1000 Wh is shown as 0.6 kWh added, 7200 W as 7.2 kW. With no limit set the
            // charge limit reads 32.0 A.
            Wait.Until(() => e.Attributes["details"]?.ToString() is string d && d.Contains("Power 7.2 kW") && d.Contains("Added 0.6 kWh") && d.Contains("Amps 16.0 A") && d.Contains("Charge Limit 32.0 A"), "details");
            e.RunCommand("stop", null);
            // The stop command names the transaction id returned by StartTransaction.
            c.WaitCall("RemoteStopTransaction", a => (int)a["transactionId"] == (int)r[2]["transactionId"]);
        }

        [Fact]
        public async Task CommandsSendTheirCalls()
        {
            // A whitespace-only IdTag makes RemoteStartTransaction use OCPPTAG instead.
            var p = start(idTag: "  ");
            var c = await boot();
            var e = entity(p, "CP01");
            e.RunCommand("start", null);
            Assert.Equal("OCPPTAG", (string)c.WaitCall("RemoteStartTransaction")["idTag"]);
            e.RunCommand("unlock", null);
            c.WaitCall("UnlockConnector");
            e.RunCommand("restart", null);
            c.WaitCall("ClearChargingProfile");
            e.RunCommand("available", v(false));
            Assert.Equal("Differential", (string)c.WaitCall("SendLocalList")["updateType"]);
        }

        [Fact]
        public async Task OnlyAcceptedLimitIsSavedAndRestoredAfterRestart()
        {
            var p = start();
            var c = await boot();
            var e = entity(p, "CP01");
            // Answer is changed under lock(c.Calls) because the receive loop reads Answer inside
            // that lock.
            lock (c.Calls) c.Answer["SetChargingProfile"] = "NotSupported";
            e.RunCommand("limit", v(20.0));
            c.WaitCall("SetChargingProfile", a => (double)a["csChargingProfiles"]["chargingSchedule"]["chargingSchedulePeriod"][0]["limit"] == 20);
            // Gives the refusal time to be handled before checking that the limit stayed at 32.
            System.Threading.Thread.Sleep(300);
            Assert.Equal(32.0, e.Attributes["limit"]?.Value);
            lock (c.Calls) c.Answer.Clear();
            e.RunCommand("limit", v(16.0));
            // The station-wide max profile goes to connector 0
            c.WaitCall("SetChargingProfile", a => (double)a["csChargingProfiles"]["chargingSchedule"]["chargingSchedulePeriod"][0]["limit"] == 16 && (int)a["connectorId"] == 0);
            attribute(e, "limit", 16.0);
            // Any file appearing in the user folder marks the accepted limit as saved.
            Wait.Until(() => Directory.GetFiles(Path.Combine(folder.Root, "user")).Length > 0, "saved");
            c.Dispose();
            p.Dispose();
            // Waits until the port refuses connections, so the second platform can bind it again.
            Wait.Until(() => !listening(port), "closed");

            // The new platform uses the same folder, so it finds the saved limit.
            var again = start();
            // Connected without booting, the charger pairs once its status is asked for
            var c2 = await TestCharger.Connect(port, "/ocpp/CP01");
            owned.Add(c2);
            attribute(entity(again, "CP01"), "limit", 16.0);
            // The restored limit is sent to the charger again as a charging profile.
            c2.WaitCall("SetChargingProfile", a => (double)a["csChargingProfiles"]["chargingSchedule"]["chargingSchedulePeriod"][0]["limit"] == 16);
        }

        [Fact]
        public void ApplyRulesRefuseRangeAndRequiredAndKeepTheLink()
        {
            var p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            owned.Add(p);
            // Port 80 and an empty CurrentLimit are both refused. The keys are sorted so the check
            // does not rest on dictionary order.
            var errors = apply(p, new Dictionary<string, DriverEntityValue?> { { "Port", v(80) }, { "CurrentLimit", v("") } });
            Assert.Equal(new[] { "CurrentLimit", "Port" }, errors.Keys.OrderBy(k => k));
            System.Threading.Thread.Sleep(300);
            // After the refused apply no link was tried, so the Linked attribute was never set.
            Assert.False(p.Attributes.ContainsKey("Linked"));

            // A busy port fails the link and its retry 5 s later; the next apply links again
            var busy = new TcpListener(System.Net.IPAddress.Any, port);
            // The listener binds every address on the port, so the platform cannot bind it.
            busy.Start();
            Assert.Null(apply(p, new Dictionary<string, DriverEntityValue?> { { "Port", v(port) } }));
            // Seven seconds cover the failed first attempt and the retry 5 s later.
            System.Threading.Thread.Sleep(7000);
            Assert.Equal(false, p.Attributes["Linked"]?.Value);
            busy.Stop();
            Assert.Null(apply(p, new Dictionary<string, DriverEntityValue?> { { "Port", v(port) } }));
            Wait.Until(() => listening(port), "listening");
            attribute(p, "Linked", true);
            // A changed IdTag alone starts no new link
            p.SetAttribute("Linked", v(false));
            Assert.Null(p.ConfigurationController.Apply(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyStep, "SOLNOTECOcpp_Central", new Dictionary<string, DriverEntityValue?> { { "IdTag", v("OTHER") } }));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(false, p.Attributes["Linked"]?.Value);
        }

        [Fact]
        public void DebugFlagTurnsThePlatformConsoleOnAndOff()
        {
            var p = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
            owned.Add(p);
            // Console output is off until the debug flag appears.
            Assert.Null(p.onConsole);
            string flag = Path.Combine(folder.Root, "user", "DriverLogs");
            // The DriverLogs flag in the user folder turns on both the console and isTesting.
            // Deleting it turns both off again.
            File.WriteAllText(flag, string.Empty);
            Wait.Until(() => p.onConsole != null && p.isTesting(), "debug up");
            File.Delete(flag);
            Wait.Until(() => p.onConsole == null && !p.isTesting(), "debug stopped");
        }

        [Fact]
        public async Task DialInThroughLinkAndRefusals()
        {
            var central = new SOLNOTEC.Devices.SOLNOTECOcpp();
            owned.Add(central);
            var gone = new List<string>();
            central.onDisconnected = id => { lock (gone) gone.Add(id); };
            // The password is the one charge points must send in their Basic authorization header.
            Assert.True(central.Link(port, "secret", 32));
            // Refused in turn are a path with no charger id, an unsupported subprotocol and a
            // wrong password.
            await Assert.ThrowsAnyAsync<Exception>(() => TestCharger.Connect(port, "/ocpp/", password: "secret"));
            await Assert.ThrowsAnyAsync<Exception>(() => TestCharger.Connect(port, "/ocpp/CP01", "ocpp2.0.1", "secret"));
            await Assert.ThrowsAnyAsync<Exception>(() => TestCharger.Connect(port, "/ocpp/CP01", password: "wrong"));
            var c = await TestCharger.Connect(port, "/ocpp/CP01", password: "secret");
            owned.Add(c);
            Assert.Equal("ocpp1.6", c.Socket.SubProtocol);
            // An unknown action gets a CallError frame, type 4, with the code NotImplemented in
            // position 2.
            var r = await c.Call("Nonsense", new JObject());
            Assert.Equal(4, (int)r[0]);
            Assert.Equal("NotImplemented", (string)r[2]);
            r = await c.Call("BootNotification", new JObject { { "chargePointVendor", "ACME" }, { "chargePointModel", "W" } });
            Assert.Equal(120, (int)r[2]["interval"]);
            // After accepting the boot, the central sets the meter sample interval on the charger.
            Assert.Equal("MeterValueSampleInterval", (string)c.WaitCall("ChangeConfiguration")["key"]);
            await c.Call("StatusNotification", new JObject { { "connectorId", 2 }, { "errorCode", "NoError" }, { "status", "Available" } });
            // Devices is shared with the central's threads, so it is read under its own lock.
            lock (central.Devices) Assert.Equal(new[] { "CP01", "CP01#2" }, central.Devices.Keys.OrderBy(k => k));
            // Once the new connector is reported, the central asks the charger for its status.
            c.WaitCall("TriggerMessage", a => (string)a["requestedMessage"] == "StatusNotification");
            // A normal close of the socket reports CP01 through onDisconnected.
            await c.Socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "bye", default);
            Wait.Until(() => { lock (gone) return gone.Contains("CP01"); }, "disconnected");
        }
    }
}
