/*
 * Unit tests of OcppCharger, fed the same calls its central system makes: connector status
 * reports, transaction start, stop and late ids, meter samples, reported maximum current and
 * preset limits. Each test begins from connected(), a charger for CP01 on connector 1 that is
 * marked connected and derived once. connectorStatus returns its alert text, or null when none is
 * due, and the test checks that return at once. Derived members such as stage, statusText,
 * details, status and canStart are checked only after another derive(). The last test attaches a
 * SOLNOTECOcpp with no socket open and collects its error and console output to see which calls
 * each user action sends.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    // The rules OcppCharger rests on, fed as SOLNOTECOcpp feeds them
    public class OcppChargerTests
    {
        /// <summary>
        /// Gives a charger that is already online, so status reports are judged against a connected
        /// link rather than the offline state.
        /// </summary>
        private static OcppCharger connected()
        {
            var c = new OcppCharger("CP01", 1);
            c.connectionChanged(true);
            c.derive();
            return c;
        }

        [Fact]
        public void StatusGivesStageTextAndAlerts()
        {
            var c = connected();
            Assert.Null(c.connectorStatus("Charging", null, null)); // the first report only records the baseline
            // Available after Charging returns the unplugged alert, since the car has been taken
            // off.
            Assert.Equal(OcppCharger.cUnplugged, c.connectorStatus("Available", null, null));
            Assert.Equal(OcppCharger.cPluggedIn, c.connectorStatus("Preparing", "NoError", ""));
            // stage and statusText only move after derive(); the Preparing report alone leaves
            // them unchanged.
            c.derive();
            Assert.Equal(OcppCharger.cPluggedIn, c.stage);
            Assert.Equal(OcppCharger.cPluggedIn, c.statusText);
            // In the derived text a fault shows its error code spaced into words, and details add
            // the vendor code in parentheses, here E12.
            Assert.Equal(OcppCharger.cFault, c.connectorStatus("Faulted", "GroundFailure", "E12"));
            c.derive();
            Assert.Equal("Fault Ground Failure", c.statusText);
            Assert.Contains("Port Error Ground Failure (E12)", c.details);
            // A faulted connector cannot be started.
            Assert.False(c.canStart);
            Assert.Null(c.connectorStatus("Charging", null, null)); // still plugged in
            c.derive();
            // Charging maps to the running appliance status.
            Assert.Equal(SOLNOTECApplianceStatus.running, c.status);
            Assert.Equal(OcppCharger.cUnplugged, c.connectorStatus("Available", null, null));
            // lastAlert keeps the most recent alert that connectorStatus returned.
            Assert.Equal(OcppCharger.cUnplugged, c.lastAlert);
            // Dropping the link overrides the connector state: the status goes offline, the text
            // reads Disconnected and the stage is cleared.
            c.connectionChanged(false);
            c.derive();
            Assert.Equal(SOLNOTECApplianceStatus.offline, c.status);
            Assert.Equal("Disconnected", c.statusText);
            Assert.Equal(string.Empty, c.stage);
        }

        [Fact]
        public void TransactionStartStopAndLateId()
        {
            var c = connected();
            c.connectorStatus("Charging", null, null);
            // The meter starts at 10000 Wh, and the start time is 65 minutes ago.
            c.transactionStarted(17, 10000, DateTime.UtcNow.AddMinutes(-65));
            // A 10.5 kWh register is 10500 Wh, so 10500 − 10000 = 500 Wh shows as 0.5 kWh added,
            // and 65 minutes shows as 1:05.
            c.meterValues(new JArray { new JObject { { "measurand", "Energy.Active.Import.Register" }, { "unit", "kWh" }, { "value", "10.5" } } });
            c.derive();
            Assert.True(c.canStop);
            Assert.False(c.canStart);
            Assert.Contains("Added 0.5 kWh", c.details);
            Assert.Contains("Time Charging 1:05", c.details);
            // The meter reading given at stop becomes meterWh, and the transaction id is cleared.
            c.transactionStopped(12000);
            Assert.Null(c.transactionId);
            Assert.Equal(12000, c.meterWh);
            c.transactionSeen(17); // the id that just ended is not adopted again
            Assert.Null(c.transactionId);
            // A different id seen after the stop is adopted as the running transaction.
            c.transactionSeen(18);
            Assert.Equal(18, c.transactionId);
        }

        [Fact]
        public void MeterValuesConvertSumSkipAndKeepHighestCurrent()
        {
            var c = connected();
            c.meterValues(new JArray
            {
                new JObject { { "measurand", "Power.Active.Import" }, { "unit", "W" }, { "context", "Sample.Periodic" }, { "value", 2300 } },
                new JObject { { "measurand", "Power.Active.Import" }, { "unit", "W" }, { "context", "Sample.Periodic" }, { "value", 2400 } },
                new JObject { { "measurand", "Power.Active.Import" }, { "unit", "kW" }, { "context", "Transaction.End" }, { "value", 99 } },
                new JObject { { "unit", "kWh" }, { "value", "12.345" } },
                new JObject { { "measurand", "Current.Import" }, { "value", 15.8 } },
                new JObject { { "measurand", "Current.Import" }, { "value", 16.1 } },
                new JObject { { "measurand", "Voltage" }, { "value", "bad" } },
                "not an object"
            });
            // The two periodic W samples add up to 2300 + 2400 = 4700 W. The 99 kW sample in the
            // Transaction.End context is left out.
            Assert.Equal(4700, c.powerW);
            // The entry with no measurand is read as the energy register: 12.345 kWh becomes 12345
            // Wh.
            Assert.Equal(12345, c.meterWh);
            // Of the two current samples the higher one, 16.1 A, is kept.
            Assert.Equal(16.1, c.amps);
            // An unparseable voltage leaves volts null, and the non-object entry is passed over
            // without throwing.
            Assert.Null(c.volts);
            // A new batch replaces the power figure, and kW is scaled to W: 7.2 kW becomes 7200 W.
            c.meterValues(new JArray { new JObject { { "measurand", "Power.Active.Import" }, { "unit", "kW" }, { "value", 7.2 } } });
            Assert.Equal(7200, c.powerW);
        }

        [Fact]
        public void MaxAmpsAndLimitClamps()
        {
            var c = connected();
            c.maxAmpsReported(40); // limit at the old ceiling follows the new one
            Assert.Equal(40, c.limitAmps);
            // The preset of 20 A is above the new 16 A ceiling, so it is clamped down to 16.
            c.presetLimit(20);
            c.maxAmpsReported(16); // above the new ceiling
            Assert.Equal(16, c.limitAmps);
            // A reported maximum of 2 A is raised to the 6 A floor.
            c.maxAmpsReported(2);
            Assert.Equal(6, c.maxAmps);
            c.maxAmpsReported(32);
            // A preset below the floor is also raised: 3 A becomes 6 A.
            c.presetLimit(3);
            Assert.Equal(6, c.limitAmps);
            // A fractional preset inside the range is kept as given, and a preset marks the limit
            // as held.
            c.presetLimit(15.5);
            Assert.Equal(15.5, c.limitAmps);
            Assert.True(c.limitHeld);
        }

        [Fact]
        public void JsonAndTextHelpers()
        {
            // num parses numeric strings. It gives null for a JSON null and for text that is not a
            // number.
            Assert.Equal(12.5, OcppCharger.num(JToken.Parse("\"12.5\"")));
            Assert.Null(OcppCharger.num(JValue.CreateNull()));
            Assert.Null(OcppCharger.num(new JValue("x")));
            // whole rounds halves to the even integer, so 2.5 gives 2 and 3.5 gives 4. A value
            // outside the int range, such as 1e12, gives null.
            Assert.Equal(2, OcppCharger.whole(new JValue(2.5)));
            Assert.Equal(4, OcppCharger.whole(new JValue(3.5)));
            Assert.Null(OcppCharger.whole(new JValue(1e12)));
            // text gives the string form of a scalar. It gives null for whitespace-only text and
            // for an object.
            Assert.Equal("True", OcppCharger.text(new JValue(true)));
            Assert.Null(OcppCharger.text(new JValue("  ")));
            Assert.Null(OcppCharger.text(new JObject()));
            // A space goes where a capital follows a lowercase letter, so the uppercase EV run
            // stays joined. null gives an empty string.
            Assert.Equal("EVCommunication Error", OcppCharger.spaced("EVCommunicationError"));
            Assert.Equal(string.Empty, OcppCharger.spaced(null));
        }

        [Fact]
        public void UserActionsReachTheCentralSystem()
        {
            var central = new SOLNOTECOcpp();
            var sent = new List<string>();
            // Errors and SetLimit console lines go into one list, so the expected sequence also
            // checks the order in which they arrive.
            central.onError = e => sent.Add(e);
            central.onConsole = m => { if (m.StartsWith("OCPP:SetLimit")) sent.Add(m); };
            var c = connected();
            c.central = central;
            c.connectorStatus("Charging", null, null);
            // A running transaction, number 7, gives setStop something to stop.
            c.transactionStarted(7, 0, DateTime.UtcNow);
            c.setStart();
            c.setStop();
            // Turning Available off sends SendLocalList. Names the charger does not know send
            // nothing.
            c.setSetting(OcppCharger.cAvailable, false);
            c.setSetting("other", false);
            // The limit goes out rounded, 15.6 as 16, and 40 is clamped to 32. Each limit logs
            // SetLimit before its SetChargingProfile call.
            c.setSettingValue(OcppCharger.cLimit, 15.6);
            c.setSettingValue(OcppCharger.cLimit, 40);
            c.setSettingValue("other", 10);
            // Restart clears the charging profile and unlock sends UnlockConnector. An unknown
            // command sends nothing.
            c.setCommand(OcppCharger.cRestart);
            c.setCommand(OcppCharger.cUnlock);
            c.setCommand("other");
            // No socket is open, so each Call is reported as not connected under its action
            Assert.Equal(new[]
            {
                "OCPP:Send:CP01:RemoteStartTransaction:NotConnected",
                "OCPP:Send:CP01:RemoteStopTransaction:NotConnected",
                "OCPP:Send:CP01:SendLocalList:NotConnected",
                "OCPP:SetLimit:CP01:16", "OCPP:Send:CP01:SetChargingProfile:NotConnected",
                "OCPP:SetLimit:CP01:32", "OCPP:Send:CP01:SetChargingProfile:NotConnected",
                "OCPP:Send:CP01:ClearChargingProfile:NotConnected",
                "OCPP:Send:CP01:UnlockConnector:NotConnected"
            }, sent);
        }
    }
}
