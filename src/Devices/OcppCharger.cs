/*
 * Keeps the live state of one charge-point connector and turns it into the generic appliance view
 * that the base class exposes. The owning module feeds it through the internal methods
 * connectionChanged, maxAmpsReported, recordVersion, connectorStatus, transactionStarted,
 * transactionStopped, transactionSeen, meterValues and limitApplied as messages arrive, and each
 * one updates fields under the stateLock lock. The
 * published fields (availability, status, stage, text, details and which controls are enabled) are
 * written only by derive. The constructor and presetLimit call derive, so after any other update
 * derive must run again before the view changes. A connector status update returns the alert it
 * raised. User actions from the app are not applied here; they are forwarded to central and dropped
 * when central is null.
 */
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public class OcppCharger : SOLNOTECApplianceDevice
    {
        // Charger-only actions, beyond isStart / isStop
        public const string cAvailable = "available";
        /// <summary>
        /// Id of the numeric limit setting; setSettingValue ignores every other id.
        /// </summary>
        public const string cLimit = "limit";
        /// <summary>
        /// Command ids: setCommand maps cRestart to central.clearLimit and cUnlock to central.unlock, and derive
        /// disables cUnlock while isRunning is true.
        /// </summary>
        public const string cRestart = "restart";
        public const string cUnlock = "unlock";

        // Alerts
        public const string cPluggedIn = "Plugged In";
        /// <summary>
        /// cPluggedIn and cUnplugged are also the stage text written in derive, and cPluggedIn is
        /// also the status text for Preparing.
        /// </summary>
        public const string cUnplugged = "Unplugged";
        public const string cFault = "Fault";

        // Back reference to the module that talks to the charge point
        internal SOLNOTECOcpp central;

        // State
        private string chargerIdentity;               // Identity
        private int connectorNumber;                 // Connector ID

        /// <summary>
        /// Empty until the first status report; derive turns an empty status into an unknown status
        /// and a blank stage.
        /// </summary>
        private string currentStatus = string.Empty; // OCPP status (Available, Charging, SuspendedEV, ...)
        /// <summary>
        /// Never empty after connectorStatus, which stores NoError when the reported code is null or empty;
        /// detailLines adds a Port Error line only when the code differs from NoError.
        /// </summary>
        private string currentError = "NoError";    // OCPP error code
        private string currentErrorInfo = string.Empty;  // OCPP free vendor error text

        /// <summary>
        /// Changed only through connectionChanged; when it is false, derive reports offline and disables
        /// every control.
        /// </summary>
        private bool connected;               // Charge point seen
        /// <summary>
        /// Recomputed from every status except Unavailable, Faulted and Reserved, which keep the
        /// previous value.
        /// </summary>
        private bool pluggedIn;               // Vehicle connected
        /// <summary>
        /// Null when no session is running; cleared on Available and on stop, with the old id
        /// copied to lastTransaction first.
        /// </summary>
        private int? currentTransaction;                 // Active transaction

        /// <summary>
        /// Subtracted from DateTime.UtcNow in detailLines, so it is expected in UTC.
        /// </summary>
        private DateTime? startTime;          // Transaction start
        /// <summary>
        /// Session energy is meterWh minus this value, floored at zero.
        /// </summary>
        private double? startMeter;             // Meter at start
        private double? lastMeter;             // Last meter value
        /// <summary>
        /// Watts after unit conversion; set to zero at Available and on stop rather than cleared,
        /// so detailLines still shows Power 0.0 kW.
        /// </summary>
        private double? lastPower;              // Last power
        private double? lastAmps;               // Charging amps
        private double? lastVolts;              // Charging volts
        private double? lastSoc;              // State of charge

        /// <summary>
        /// In amps. presetLimit and setSettingValue keep values between 6 and maxAmps, but limitApplied
        /// stores whatever it is given.
        /// </summary>
        private double currentLimit;             // Current/last limit written
        /// <summary>
        /// Default until the charger reports its own maximum; maxAmpsReported never lets it fall below 6.
        /// </summary>
        private int maxRate = 32;            // MaxRateValue

        /// <summary>
        /// Without this flag, the first status after start-up would look like a change from the
        /// default unplugged state and raise a false Plugged In.
        /// </summary>
        private bool seenOnce;               // Seen at least once (suppress first-pass alert)
        /// <summary>
        /// Lets transactionSeen refuse to adopt again a transaction id that has just ended.
        /// </summary>
        private int? lastTransaction;                 // Transaction that last ended
        /// <summary>
        /// Set true by limitApplied and presetLimit; nothing in this class clears it.
        /// </summary>
        internal bool limitHeld;               // Limit set here and held


        // Guards the state fields while they are set or read
        internal readonly object stateLock = new object();

        // Constructor for the OCPP charger
        public OcppCharger(string identity, int connector)
        {
            setIdentity(identity);
            setConnectorId(connector);

            // One resource per connector; the single-connector station keeps the bare identity as its id
            ID = connector <= 1 ? identity : string.Format("{0}#{1}", identity, connector);

            // Example: identity CP01 on connector 2 gives ID CP01#2 and Name CP01 (connector 2),
            // while connector 0 or 1 gives plain CP01 for both.
            Name = connector <= 1 ? identity : string.Format("{0} (connector {1})", identity, connector);
            
            // Replaced by recordVersion when the boot data carries a non-empty vendor.
            Manufacturer = "OCPP";
            applianceType = "EV Charger";
            
            // Charger Has a Stage, Start and Stop
            isAvailable = false;

            hasStage = true;
            hasStart = true;
            hasStop = true;

            // The three alert names that connectorStatus can return.
            alerts = new List<string>()
            {
                cPluggedIn,
                cUnplugged,
                cFault
            };

            // Limit starts at Max Amps
            setLimitAmps(maxAmps);

            // The enabled flag of each entry is set by derive.
            commands = new List<SOLNOTECApplianceCommand>()
            {
                new SOLNOTECApplianceCommand() { id = cRestart, name = "Restart", icon = string.Empty },
                new SOLNOTECApplianceCommand() { id = cUnlock, name = "Unlock Connector", icon = string.Empty }
            };
            
            // The limit slider starts at the default maxAmps of 32 with a 6 A floor; derive later
            // refreshes its max and value from maxAmps and limitAmps.
            settings = new List<SOLNOTECApplianceSetting>()
            {
                new SOLNOTECApplianceSetting() { id = cAvailable, name = "Available", isOn = true },
                new SOLNOTECApplianceSetting() { id = cLimit, name = "Charging Limit", isNumber = true, min = 6, max = maxAmps, step = 1, units = "A", value = maxAmps }
            };

            // Runs once so the view starts as offline, with all settings and commands disabled,
            // until a connection is reported.
            derive();
        }

        // Identity: identity
        public string identity
        {
            get { return chargerIdentity; }
        }

        // Identity: identity setter
        private void setIdentity(string value)
        {
            chargerIdentity = value;
        }
        
        // Identity: Connector ID
        public int connectorId
        {
            get { return connectorNumber; }
        }

        // Identity: Connector ID setter
        private void setConnectorId(int value)
        {
            connectorNumber = value;
        }

        // Status: OCPP status publicly available
        public string ocppStatus
        {
            get { return currentStatus; }
        }

        // Status: OCPP status setter
        private void setOcppStatus(string value)
        {
            currentStatus = value;
        }

        // Error code: Error reported
        public string errorCode
        {
            get { return currentError; }
        }

        // Error code: Error reported setter
        private void setErrorCode(string value)
        {
            currentError = value;
        }

        // Error information: Error
        public string errorInfo
        {
            get { return currentErrorInfo; }
        }

        // Error information: Error setter
        private void setErrorInfo(string value)
        {
            currentErrorInfo = value;
        }

        // Availability: Connected
        public bool isConnected
        {
            get { return connected; }
        }

        // Availability: Connected setter
        private void setConnected(bool value)
        {
            connected = value;
        }

        // Plugged in: Vehicle plugged in
        public bool isPluggedIn
        {
            get { return pluggedIn; }
        }

        // Plugged in: Vehicle plugged in setter
        private void setPluggedIn(bool value)
        {
            pluggedIn = value;
        }

        // Transaction ID: Transaction ID
        public int? transactionId
        {
            get { return currentTransaction; }
        }

        // Transaction ID: Transaction ID setter
        private void setTransactionId(int? value)
        {
            currentTransaction = value;
        }

        // Session start: Session start time
        public DateTime? sessionStart
        {
            get { return startTime; }
        }

        // Session start: Session start time setter
        private void setSessionStart(DateTime? value)
        {
            startTime = value;
        }

        // Meter at start: Meter reading at session start
        public double? meterStartWh
        {
            get { return startMeter; }
        }

        // Meter at start: Meter reading at session start setter
        private void setMeterStartWh(double? value)
        {
            startMeter = value;
        }

        // Meter: Latest meter reading
        public double? meterWh
        {
            get { return lastMeter; }
        }

        // Meter: Latest meter reading setter
        private void setMeterWh(double? value)
        {
            lastMeter = value;
        }

        // Power: Latest power reading
        public double? powerW
        {
            get { return lastPower; }
        }

        // Power: Latest power reading setter
        private void setPowerW(double? value)
        {
            lastPower = value;
        }

        // Current: Current in amps
        public double? amps
        {
            get { return lastAmps; }
        }

        // Current: Current in amps setter
        private void setAmps(double? value)
        {
            lastAmps = value;
        }

        // Voltage: Voltage
        public double? volts
        {
            get { return lastVolts; }
        }

        // Voltage: Voltage setter
        private void setVolts(double? value)
        {
            lastVolts = value;
        }

        // State of charge: State of charge
        public double? soc
        {
            get { return lastSoc; }
        }

        // State of charge: State of charge setter
        private void setSoc(double? value)
        {
            lastSoc = value;
        }

        // Limit set: Limit set
        public double limitAmps
        {
            get { return currentLimit; }
        }

        // Limit set: Limit set setter
        private void setLimitAmps(double value)
        {
            currentLimit = value;
        }

        // Max amps: Max amps from Max Rate
        public int maxAmps
        {
            get { return maxRate; }
        }

        // Max amps: Max amps from Max Rate setter
        private void setMaxAmps(int value)
        {
            maxRate = value;
        }
        
        // Session energy: Watt hours since session start
        public double? sessionWh
        {
            get
            {
                // No session energy until both readings exist; a transaction start sets both to
                // the same value, which gives 0.
                if (meterWh == null || meterStartWh == null) return null;

                // Clamped so a meter that reads lower than at the start shows 0 instead of a
                // negative figure. Example: 10500 Wh now and 10000 Wh at the start gives 500 Wh.
                return Math.Max(0, meterWh.Value - meterStartWh.Value);
            }
        }

        // Connection
        internal void connectionChanged(bool connected)
        {
            onConsole?.Invoke(string.Format("{0} Connected {1}", ID, connected));

            lock (stateLock)
            {
                // Only the flag changes here; derive must run for isAvailable, status and the
                // controls to follow it.
                setConnected(connected);
            }
        }

        // Record version data from the Boot Notification
        internal void recordVersion(string vendor, string model, string serial, string firmware)
        {
            onConsole?.Invoke("OcppCharger " + ID + " Version Data " + vendor + " " + model + " " + serial + " " + firmware);

            lock (stateLock)
            {
                // Each field is replaced only by a non-empty value, so a partial boot message
                // keeps earlier values; stored values are trimmed.
                if (string.IsNullOrEmpty(vendor) == false) Manufacturer = vendor.Trim();
                if (string.IsNullOrEmpty(model) == false) Model = model.Trim();
                if (string.IsNullOrEmpty(serial) == false) SerialNumber = serial.Trim();
                if (string.IsNullOrEmpty(firmware) == false) FirmwareVersion = firmware.Trim();
            }
        }

        // Max amps reported by the charger; a limit at or above the old maximum follows the new one
        internal void maxAmpsReported(int reported)
        {
            onConsole?.Invoke(string.Format("{0} Max Amps, Amps: {1}", ID, reported));

            lock (stateLock)
            {
                // The old maximum is read first so that a limit sitting at the old ceiling can be
                // told apart from a lower user choice.
                var maxBefore = maxAmps;

                // A reported maximum below 6 A is raised to 6, which matches the settings floor.
                setMaxAmps(Math.Max(6, reported));

                // Examples with an old maximum of 32: limit 32 and new max 40 gives 40; limit 32
                // and new max 16 gives 16; limit 20 and new max 40 keeps 20; limit 20 and new max
                // 16 gives 16, because 20 now exceeds the ceiling.
                if (limitAmps >= maxBefore || limitAmps > maxAmps) setLimitAmps(maxAmps);
            }
        }

        // Connector Status, returns the alert raised if any
        internal string connectorStatus(string status, string error, string info)
        {
            onConsole?.Invoke("OcppCharger " + ID + " Connector Status " + status + " " + error + " " + info);

            lock (stateLock)
            {
                string raised;
                // Both earlier states are captured before the update so that the edges can be
                // detected below.
                var pluggedInBefore = isPluggedIn;
                var faultedBefore = ocppStatus == "Faulted";

                // A null status is stored as empty text and a missing error code as NoError, so
                // later comparisons never meet null.
                setOcppStatus(status ?? string.Empty);
                setErrorCode(string.IsNullOrEmpty(error) ? "NoError" : error);
                setErrorInfo(info ?? string.Empty);

                // Unavailable, Faulted and Reserved leave the plugged-in state as it was
                if (ocppStatus != "Unavailable" && ocppStatus != "Faulted" && ocppStatus != "Reserved")
                {
                    // Example: Charging to Faulted leaves plugged in true, while Finishing to
                    // Available sets it false.
                    setPluggedIn(ocppStatus == "Preparing" || ocppStatus == "Charging" || ocppStatus == "SuspendedEV" || ocppStatus == "SuspendedEVSE" || ocppStatus == "Finishing");
                }

                // Back at Available the session is over
                if (ocppStatus == "Available")
                {
                    // Keeps the ending id so that a late transactionSeen call carrying it is ignored.
                    if (transactionId != null) lastTransaction = transactionId;

                    setTransactionId(null);
                    // Power and amps drop to zero, but the meter readings and the session start
                    // are left untouched.
                    setPowerW(0);
                    setAmps(0);
                }

                raised = null;

                // The first report only records the baseline and never raises an alert.
                if (seenOnce)
                {
                    // At most one alert per call, and Fault comes first: Preparing to Faulted
                    // raises Fault, not Plugged In. Available to Preparing raises Plugged In.
                    // Charging to Available raises Unplugged. Charging to Unavailable raises
                    // nothing, because plugged in is kept there.
                    if (ocppStatus == "Faulted" && faultedBefore == false) raised = cFault;
                    else if (isPluggedIn && pluggedInBefore == false) raised = cPluggedIn;
                    else if (isPluggedIn == false && pluggedInBefore && ocppStatus != "Faulted" && ocppStatus != "Unavailable") raised = cUnplugged;
                }

                seenOnce = true;

                if (raised != null)
                {
                    // Also recorded on the base class, so the last alert and its local time stay
                    // visible after the call.
                    lastAlert = raised;
                    lastAlertTime = DateTime.Now;
                }

                // Null when nothing changed enough to raise an alert.
                return raised;
            }
        }

        // Transaction started: id, meter at start and start time
        internal void transactionStarted(int id, double meterStart, DateTime start)
        {
            onConsole?.Invoke(string.Format("{0} Tariff Updated, Transaction: {1}, Limit: {2}", ID, id, meterStart));

            lock (stateLock)
            {
                // The start reading also seeds the latest meter, so session energy reads 0 until
                // meter values arrive.
                setTransactionId(id);
                setMeterStartWh(meterStart);
                setMeterWh(meterStart);

                setSessionStart(start);
            }
        }

        // Stop Transaction
        internal void transactionStopped(double? meterStop)
        {
            onConsole?.Invoke(string.Format("{0} Transaction Stopped, Final: {1}", ID, meterStop));

            lock (stateLock)
            {
                // remember which transaction last ended
                if (transactionId != null) lastTransaction = transactionId;

                // With the id cleared, the next derive turns canStop off and canStart on, unless
                // the status is Faulted or Unavailable.
                setTransactionId(null);
                // A null final reading keeps the last meter value instead of clearing it.
                if (meterStop != null) setMeterWh(meterStop);

                setPowerW(0);
                setAmps(0);
            }
        }

        // Transaction seen while charging without a confirmed Start Transaction
        internal void transactionSeen(int id)
        {
            onConsole?.Invoke(string.Format("{0} Start Transaction, Transaction: {1}", ID, id));

            lock (stateLock)
            {
                // Charging but no transaction known - take the transaction id, unless it is the one that already ended
                var charging = ocppStatus == "Charging" || ocppStatus == "SuspendedEV" || ocppStatus == "SuspendedEVSE";

                // Example: after transaction 17 stops, a charging report still carrying 17 is
                // ignored, while 18 is adopted. Nothing changes when an id is already held or the
                // status is not a charging one.
                if (transactionId == null && charging && id != lastTransaction) setTransactionId(id);
            }
        }

        // Meter: Meter Values sampled values
        internal void meterValues(JArray samples)
        {
            onConsole?.Invoke(string.Format("{0} Meter Values, Samples: {1}", ID, samples?.Count));

            // A null array leaves every reading as it was.
            if (samples == null) return;

            // Samples without a context go into the plain variables, and samples with a context
            // are summed into the Other variables; the plain one wins at the end.
            double? power = null;
            double? powerOther = null;
            double? meter = null;
            double? meterOther = null;
            double? current = null;
            double? voltage = null;
            double? charge = null;

            // Entries that are not JSON objects are skipped.
            foreach (var sample in samples.OfType<JObject>())
            {
                // A sample without a measurand is treated as an energy register reading.
                var measurand = (string)sample["measurand"] ?? "Energy.Active.Import.Register";
                var unit = (string)sample["unit"] ?? string.Empty;
                var context = (string)sample["context"] ?? string.Empty;

                // num accepts numbers or numeric strings; a sample whose value is missing or
                // unparseable is skipped.
                var value = num(sample["value"]);

                if (value == null)
                {
                    continue;
                }

                double item = value.Value;

                switch (measurand)
                {
                    case "Power.Active.Import":
                        // Power, energy and current samples in the Transaction.End context are
                        // skipped, so a final figure does not overwrite the live readings.
                        if (context == "Transaction.End") continue;

                        // Example: 7.2 with unit kW becomes 7200 W; any other unit is taken as
                        // watts.
                        item = item * (unit == "kW" ? 1000 : 1);           // normalise to W
                        // Context samples add up, so 2300 W and 2400 W give 4700 W, while a second
                        // context-free sample replaces the first.
                        if (context.Length == 0) power = item;
                        else powerOther = powerOther.GetValueOrDefault() + item;
                        break;
                    case "Energy.Active.Import.Register":
                        if (context == "Transaction.End") continue;

                        // Example: 12.345 kWh becomes 12345 Wh.
                        item = item * (unit == "kWh" ? 1000 : 1);           // normalise to Wh
                        if (context.Length == 0) meter = item;
                        else meterOther = meterOther.GetValueOrDefault() + item;
                        break;
                    case "Current.Import":
                        if (context == "Transaction.End") continue;

                        // The highest of several current samples is kept, so 15.8 and 16.1 give
                        // 16.1; no unit conversion is applied.
                        current = current.HasValue ? Math.Max(current.Value, item) : item;
                        break;
                    case "Voltage":
                        // Only the first voltage sample counts, and Transaction.End is not
                        // filtered for voltage.
                        if (voltage == null) voltage = item;
                        break;
                    case "SoC":
                        // The last SoC sample wins.
                        charge = item;
                        break;
                }
            }

            // Readings without a context win over the others
            power = power ?? powerOther;
            meter = meter ?? meterOther;

            // Parsing runs outside the lock and only the assignments are guarded; a quantity
            // missing from this message keeps its previous value.
            lock (stateLock)
            {
                if (power != null) setPowerW(power);
                if (current != null) setAmps(current);
                if (voltage != null) setVolts(voltage);
                if (meter != null) setMeterWh(meter);
                if (charge != null) setSoc(charge);
            }
        }

        // Limit: Applied
        internal void limitApplied(double limit)
        {
            onConsole?.Invoke(string.Format("{0} Limit Applied, Amps: {1}", ID, limit));

            lock (stateLock)
            {
                // Stored as given, without the 6 A to maxAmps clamp used elsewhere, and derive is
                // not called here.
                setLimitAmps(limit);

                limitHeld = true;
            }
        }

        // Driver: Preset limit set in the app, kept within 6 A and Max Amps
        public void presetLimit(double amps)
        {
            onConsole?.Invoke(string.Format("{0} Limit Preset, Amps: {1}", ID, amps));

            lock (stateLock)
            {
                // Example with maxAmps 32: 40 becomes 32, 3 becomes 6, and 15.5 stays 15.5 because
                // no rounding is done here.
                setLimitAmps(Math.Max(6, Math.Min(maxAmps, amps)));

                limitHeld = true;
            }

            // Called after the lock is released; derive takes stateLock itself.
            derive();
        }

        // Helpers: a value may arrive as a quoted string (station-dependent)
        public static double? num(JToken token)
        {
            // A missing token or JSON null gives null.
            if (token == null || token.Type == JTokenType.Null) return null;

            // A JValue is turned into text with the invariant culture and parsed back, so both
            // 12.5 and "12.5" give 12.5. Other token kinds fall back to ToString, and anything
            // unparseable gives null.
            var jValue = token as JValue;

            // Invariant culture: a "." separator, never a locale comma
            return double.TryParse((jValue?.Value != null ? Convert.ToString(jValue.Value, CultureInfo.InvariantCulture) : token.ToString()), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null;
        }

        // Whole number from a JSON token
        public static int? whole(JToken token)
        {
            var n = num(token);

            // Math.Round rounds half to even, so 2.5 gives 2 and 3.5 gives 4; null or a magnitude
            // of int.MaxValue or more gives null.
            return n != null && Math.Abs(n.Value) < int.MaxValue ? (int?)Math.Round(n.Value) : null;
        }

        // String from a JSON token
        public static string text(JToken token)
        {
            var jValue = token as JValue;

            // Objects, arrays and JSON null give null.
            if (jValue == null || jValue.Value == null) return null;

            // Numbers and booleans are rendered with the invariant culture, so 1.5 stays 1.5 and
            // true becomes True.
            var s = token.Type == JTokenType.String ? (string)token : Convert.ToString(jValue.Value, CultureInfo.InvariantCulture);

            // Blank text becomes null; anything else is trimmed.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        // Work out the current state of this device
        public void derive()
        {
            onConsole?.Invoke("OcppCharger " + ID + " Derive OCPP State");

            lock (stateLock)
            {
                // Core
                isAvailable = isConnected;
                // Faulted and Reserved still count as on; only Unavailable or a lost connection
                // turns isOn off.
                isOn = isConnected && ocppStatus != "Unavailable";
                // lastSeen moves forward on every derive while connected, not only when a message
                // arrives.
                if (isConnected) lastSeen = DateTime.Now;

                // Stage stays blank until there is both a connection and a first status, and then
                // follows isPluggedIn.
                stage = (isConnected == false || ocppStatus.Length == 0) ? string.Empty : isPluggedIn ? cPluggedIn : cUnplugged;

                if (isConnected == false) status = SOLNOTECApplianceStatus.offline;
                else
                {
                    // Available, Preparing, Reserved and Faulted fall to the default and show as
                    // idle; the fault detail appears in statusText instead.
                    switch (ocppStatus)
                    {
                        case "Charging": status = SOLNOTECApplianceStatus.running; break;
                        case "SuspendedEV":
                        case "SuspendedEVSE": status = SOLNOTECApplianceStatus.paused; break;
                        case "Finishing": status = SOLNOTECApplianceStatus.finished; break;
                        case "Unavailable": status = SOLNOTECApplianceStatus.off; break;
                        case "": status = SOLNOTECApplianceStatus.unknown; break;
                        default: status = SOLNOTECApplianceStatus.idle; break;
                    }
                }

                // statusLine and detailLines run while stateLock is held, so they read one consistent
                // set of fields.
                statusText = statusLine();
                canControl = isConnected;

                // Start only with no running session and a port that is neither Faulted nor Unavailable
                canStart = isConnected && transactionId == null && ocppStatus != "Faulted" && ocppStatus != "Unavailable";

                // Stop while a session is running
                canStop = isConnected && transactionId != null;

                // Settings: Charger Control is available
                foreach (var setting in settings)
                {
                    // Every setting is disabled while the charge point is not connected.
                    setting.enabled = isConnected;
                    // The availability switch mirrors the reported status, not the last request
                    // sent through setSetting.
                    if (setting.id == cAvailable) setting.isOn = ocppStatus != "Unavailable";
                    if (setting.id == cLimit)
                    {
                        // Keeps the slider range and position in step with a maxAmps change
                        // reported after construction.
                        setting.max = maxAmps;
                        setting.value = limitAmps;
                    }
                }

                // Unlock is restricted when running
                foreach (var command in commands)
                {
                    // Restart is enabled whenever connected; Unlock also needs isRunning to be
                    // false.
                    command.enabled = isConnected && (command.id != cUnlock || isRunning == false);
                }

                // Flags
                details = detailLines();
            }
        }

        // Connector Status as text
        private string statusLine()
        {
            onConsole?.Invoke("OcppCharger " + ID + " Prepare Socket Status");

            // The stored status is not cleared when the link drops, so disconnection is checked
            // before it.
            if (isConnected == false) return "Disconnected";

            switch (ocppStatus)
            {
                case "Available": return "Available";
                case "Preparing": return cPluggedIn;
                case "Charging": return "Charging";
                case "SuspendedEV": return "Paused By Vehicle";
                case "SuspendedEVSE": return "Paused By Charger";
                case "Finishing": return "Completing";
                case "Reserved": return "Reserved";
                case "Unavailable": return "Unavailable";
                // Example: error code GroundFailure gives Fault Ground Failure.
                case "Faulted": return "Fault " + spaced(errorCode);
                case "": return "Status NoData";
                // Any other status is shown split at its capitals.
                default: return spaced(ocppStatus);
            }
        }

        // Lines of all the assorted measured quantities
        private List<string> detailLines()
        {
            onConsole?.Invoke("OcppCharger " + ID + " Flag Items");

            var line = new List<string>();

            // Session energy and time only while a transaction is running
            if (powerW != null) line.Add("Power " + (powerW.Value / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " kW");

            // Session energy needs a running transaction, so it disappears when the session ends,
            // while the meter line remains.
            if (sessionWh != null && transactionId != null) line.Add("Added " + (sessionWh.Value / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " kWh");

            if (sessionStart != null && transactionId != null)
            {
                // sessionStart is taken as UTC; a start time in the future gives a negative span,
                // and the line is left out.
                var sessionTime = DateTime.UtcNow - sessionStart.Value;

                // Hours are total hours and are not wrapped at a day: 1 h 5 min shows 1:05, and 26
                // h 3 min shows 26:03.
                if (sessionTime.TotalSeconds >= 0) line.Add(string.Format("Time Charging {0}:{1:00}", (int)sessionTime.TotalHours, sessionTime.Minutes));
            }

            if (amps != null) line.Add("Amps " + amps.Value.ToString("0.0", CultureInfo.InvariantCulture) + " A");

            if (volts != null) line.Add("Volts " + volts.Value.ToString("0.0", CultureInfo.InvariantCulture) + " V");
            if (soc != null) line.Add("SoC " + soc.Value.ToString("0.0", CultureInfo.InvariantCulture) + " percent");

            // Always present, unlike the measured values.
            line.Add("Charge Limit " + limitAmps.ToString("0.0", CultureInfo.InvariantCulture) + " A");
            // Shown in kWh to three places: 12345 Wh gives 12.345 kWh.
            if (meterWh != null) line.Add("Meter " + (meterWh.Value / 1000).ToString("0.000", CultureInfo.InvariantCulture) + " kWh");

            // Example: code OverCurrentFailure with info E12 gives Port Error Over Current Failure
            // (E12).
            if (errorCode != "NoError") line.Add("Port Error " + spaced(errorCode) + (errorInfo.Length > 0 ? " (" + errorInfo + ")" : string.Empty));

            // Shown only when a model is known; Trim removes the trailing gap when Manufacturer is
            // empty.
            if (string.IsNullOrEmpty(Model) == false) line.Add(("Charger Make / Model " + Manufacturer + " " + Model).Trim());
            if (string.IsNullOrEmpty(FirmwareVersion) == false) line.Add("Firmware " + FirmwareVersion);

            return line;
        }

        // Spaced string
        public static string spaced(string text)
        {
            // Null or empty input gives empty output.
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var sb = new System.Text.StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                // A space goes before each capital that follows a non-capital, so runs of capitals
                // stay together: EVCommunicationError gives EVCommunication Error.
                if (i > 0 && char.IsUpper(text[i]) && char.IsUpper(text[i - 1]) == false) sb.Append(' ');

                sb.Append(text[i]);
            }

            return sb.ToString();
        }

        // Start & Stop
        public override void setStart()
        {
            onConsole?.Invoke("OcppCharger " + ID + " setStart");
            // Nothing is sent and no state changes when central is null.
            central?.remoteStart(this);
        }
        public override void setStop()
        {
            onConsole?.Invoke("OcppCharger " + ID + " setStop");
            central?.remoteStop(this);
        }

        // Settings
        public override void setSetting(string id, bool on)
        {
            onConsole?.Invoke(string.Format("{0} setSetting, setting: {1}, on: {2}", ID, id, on));

            // Only the availability setting is handled. The switch shown in settings follows
            // ocppStatus, so it moves only after a status report changes that value.
            if (id == cAvailable) central?.setLocalList(this, on);
        }
        // Value settings
        public override void setSettingValue(string id, double value)
        {
            onConsole?.Invoke(string.Format("{0} setSettingValue, setting: {1}, value: {2}", ID, id, value));

            if (id != cLimit) return;

            // Rounded and clamped before sending: with maxAmps 32, 15.6 gives 16, 40 gives 32 and
            // 2 gives 6. limitAmps itself is not changed here.
            var clamped = Math.Max(6, Math.Min(maxAmps, Math.Round(value)));

            central?.setLimit(this, clamped);
        }

        // Commands
        public override void setCommand(string id)
        {
            onConsole?.Invoke("OcppCharger " + ID + " setCommand " + id);

            // Unknown command ids are ignored.
            if (id == cRestart) central?.clearLimit(this);
            else if (id == cUnlock) central?.unlock(this);
        }
    }
}
