/*
 * Runs an OCPP 1.6J central system: a TCP listener hands raw connections to a WebSocket server,
 * whose upgrade, open, message and close callbacks route framed JSON to the handlers here.
 * Incoming Calls from a charge point are answered at once. Outgoing Calls are queued per charge
 * point, and only one may await a reply at a time; pump sends the next one, handleReply releases
 * the queue, and a timer-driven pumpAll abandons replies that never come. All routing state
 * (socket maps, queues, pending and awaiting Calls) is guarded by _sync, while the charger
 * dictionary is guarded by its own lock. Chargers are created lazily from BootNotification,
 * StatusNotification, StartTransaction and MeterValues, and are reported to listeners through
 * announce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// OCPP 1.6J central system. EV chargers connect over WebSocket to this service and the
    /// module discovers, controls, and meters them. One listener serves every charger. Each
    /// physical station gets an OcppCharger per connector (OCPP numbers connectors from 1;
    /// 0 is the station itself).
    /// </summary>
    public partial class SOLNOTECOcpp : SOLNOTECBaseActions
    {
        /// <summary>WebSocket subprotocol token negotiated between the server and the charge point.</summary>
        public const string cProtocol = "ocpp1.6";
        /// <summary>Default listener port.</summary>
        public const int cDefaultPort = 9000;
        /// <summary>Default URL path prefix; the last segment of the request path is the charge point ID.</summary>
        public const string cPath = "/ocpp/";

        /// <summary>
        /// Port the listener was last bound to; Link compares it to skip a rebuild when the same
        /// port is already linked.
        /// </summary>
        public int port { get => _port; private set => _port = value; }
        /// <summary>
        /// idTag sent in RemoteStartTransaction; remoteStart falls back to the same default when
        /// this is empty.
        /// </summary>
        public string idTag { get; set; } = "1212";
        /// <summary>Heartbeat interval handed to chargers in the BootNotification response.</summary>
        public int heartbeatSeconds { get; set; } = 120;
        /// <summary>MeterValues sampling interval configured on every connected charger.</summary>
        public int meterSeconds { get; set; } = 60;
        /// <summary>
        /// Site current ceiling pushed to every charger; Link raises anything below 6 to 6, so 4
        /// becomes 6.
        /// </summary>
        public int maxAmps { get => _maxAmps; private set => _maxAmps = value; }

        /// <summary>Fires with the fault a charger reported in its StatusNotification.</summary>
        public Action<SOLNOTECBaseDevice, string> onAlert;

        /// <summary>Fires with the charge point ID when a station connects.</summary>
        public Action<string> onConnected;
        /// <summary>Fires with the charge point ID when the socket closes and no newer one replaced it.</summary>
        public Action<string> onDisconnected;
        /// <summary>Fires when a charger confirms a new current limit.</summary>
        public Action<OcppCharger, double> onLimit;

        /// <summary>
        /// Reflects only the listener's link, not whether any charger is connected.
        /// </summary>
        public override bool isOnline => _listener?.isLinked ?? false;

        /// <summary>Every discovered charger keyed by OcppCharger.ID (charge point + connector).</summary>
        public Dictionary<string, OcppCharger> Devices { get => _Devices; private set => _Devices = value; }

        /// <summary>Wires the global console delegate into the listener and every known charger.</summary>
        public void setConsole(Action<string> console)
        {
            // The entry trace uses the new delegate directly, because onConsole may still be null
            // or hold the old one at this point.
            if (console != null) console.Invoke("OCPP:Enter:SetConsole");
            _console = console;
            onConsole = console;
            if (_listener != null) _listener.onConsole = console;
            if (_server != null) _server.onConsole = console;
            // The charger dictionary has its own lock, separate from _sync, so console rewiring
            // never waits on message routing.
            lock (Devices)
            {
                foreach (OcppCharger c in Devices.Values) c.onConsole = console;
            }
        }

        /// <summary>Starts the always-open listener that hands every connection to the WebSocket server.</summary>
        public bool Link(int port, string password, int maxAmps)
        {
            // The password is masked in the trace; only its presence is shown.
            onConsole?.Invoke(string.Format("OCPP:Enter:Link port:{0} password:{1} maxAmps:{2}", port, string.IsNullOrEmpty(password) ? string.Empty : "****", maxAmps));
            try
            {
                _password = password ?? string.Empty;
                this.maxAmps = Math.Max(6, maxAmps);
                List<OcppCharger> chargers;
                // The chargers are copied under the lock so that maxAmpsReported, derive and
                // onUpdate run without holding it.
                lock (Devices) chargers = Devices.Values.ToList();
                foreach (OcppCharger c in chargers)
                {
                    c.maxAmpsReported(this.maxAmps);
                    c.derive();
                    onUpdate?.Invoke(c);
                }
                // A repeat Link on the same live port only refreshes the password and current
                // ceiling; the socket layer is left untouched.
                if (_listener != null && _listener.isLinked && this.port == port) return true;
                // Any previous listener, server and routing state is torn down before the new pair
                // is built, so stale sockets cannot route into fresh maps.
                UnLink();
                this.port = port;
                CPLLCWSServer server = new CPLLCWSServer();
                server.onConsole = _console;
                server.onException = (msg, ex) => onException?.Invoke(msg, ex);
                // For example, a 120 s heartbeat lets a socket stay silent for 360 s before the
                // server treats it as dead.
                server.SilentSeconds = heartbeatSeconds * 3; // OCPP 1.6: 2-3 missed heartbeats before a charge point is considered down.
                server.SubProtocols.Add(cProtocol);
                // Each of these four handlers receives the server's socket key; handleUpgrade
                // decides the HTTP status and the other three keep the station maps in step.
                server.onUpgrade = handleUpgrade;
                server.onOpened = handleOpened;
                server.onMessage = handleMessage;
                server.onClosed = handleClosed;
                SOLNOTECTcpListener listener = new SOLNOTECTcpListener();
                listener.multiClient = true; // every charger keeps its own connection, so no client is dropped for a new one.
                listener.traceRx = false;
                listener.onConsole = _console;
                listener.onException = (msg, ex) => onException?.Invoke(msg, ex);
                // The client callbacks get both the server and the listener they were built with,
                // so traffic from an old listener never reaches a server built later.
                listener.onClientConnected = ip => clientConnected(server, listener, ip);
                listener.onClientRx = (ip, bytes) => clientReceived(server, listener, ip, bytes);
                listener.onClientDisconnected = ip => clientDisconnected(server, listener, ip);
                listener.onInvalidAddress = ex => onException?.Invoke("OCPP:TcpListener:InvalidAddress", ex);
                // The fields are published before listener.Link, so a client that connects at once
                // finds _server already set.
                _server = server;
                _listener = listener;
                _retryTimer?.Dispose();
                // The timer runs pumpAll so queued Calls keep moving when a reply never arrives.
                _retryTimer = new SOLNOTECTimer(pumpAll, 10d, true, false);
                bool linked = listener.Link(port);
                onConsole?.Invoke(string.Format("OCPP:TcpListener:{0}:linked:{1}", port, linked));
                return linked;
            }
            catch (Exception ex)
            {
                onException?.Invoke("OCPP:Link", ex);
            }
            return false;
        }

        /// <summary>"ws://host:port/ocpp/" address chargers should dial.</summary>
        public string address(string chargerAddress = "")
        {
            onConsole?.Invoke("OCPP:Enter:Address custom:" + chargerAddress);
            // Picks the local interface address used to reach the given charger address; an empty
            // result gives an empty URL instead of a malformed one.
            string host = SOLNOTECUdp.localAddressFor(chargerAddress ?? string.Empty, _console, onException);
            return string.IsNullOrEmpty(host) ? string.Empty : string.Format("ws://{0}:{1}{2}", host, port, cPath);
        }

        public void UnLink()
        {
            onConsole?.Invoke("OCPP:Enter:UnLink");
            // The fields are nulled before disposal, so sendFrame, pump and other code that reads
            // _server or _listener sees null during and after teardown.
            SOLNOTECTcpListener listener = _listener;
            CPLLCWSServer server = _server;
            _listener = null;
            _retryTimer?.Dispose();
            _retryTimer = null;
            _server = null;
            // Disposal errors are swallowed so that the routing state below is always cleared and
            // every charger is marked offline.
            try { listener?.Dispose(); } catch { }
            try { server?.Dispose(); } catch { }
            lock (_sync)
            {
                _socketToStation.Clear();
                _stationToSocket.Clear();
                _pending.Clear();
                _queues.Clear();
                _awaiting.Clear();
                _stationStatus.Clear();
            }
            List<OcppCharger> chargers;
            lock (Devices) chargers = Devices.Values.ToList();
            // Chargers stay in Devices after an unlink; only their connection flag drops, so a
            // later Link and reconnect reuses them.
            foreach (OcppCharger c in chargers)
            {
                c.connectionChanged(false);
                c.derive();
                onUpdate?.Invoke(c);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("OCPP:Enter:Dispose");
            UnLink();
            base.Dispose();
        }

        /// <summary>
        /// Returns the HTTP status for the WebSocket handshake: 101 accepts it, and 404, 400 or 401
        /// reject it.
        /// </summary>
        private int handleUpgrade(string socket, string path, Dictionary<string, string> headers)
        {
            onConsole?.Invoke("OCPP:Upgrade:" + socket + ":" + path);
            string id = chargePointIdFrom(path);
            // A request to the bare prefix, such as /ocpp/, yields "ocpp" as its last segment and
            // is rejected as carrying no charge point ID.
            if (id.Length == 0 || id.Equals(cPath.Trim('/'), StringComparison.OrdinalIgnoreCase))
            {
                onError?.Invoke("OCPP:Upgrade:Rejected: no charge point ID in " + path);
                return 404;
            }
            string protocols;
            // The check applies only when the header is present: a client that offers no
            // subprotocols is accepted, while one that offers a list without ocpp1.6 gets 400.
            if (headers.TryGetValue("Sec-WebSocket-Protocol", out protocols) && !protocols.Split(',').Any(p => p.Trim().Equals(cProtocol, StringComparison.OrdinalIgnoreCase)))
            {
                onError?.Invoke("OCPP:Upgrade:Rejected: " + id + " does not offer=" + cProtocol + " protocols=" + protocols);
                return 400;
            }
            // Authentication is enforced only when Link was given a non-empty password.
            if (_password.Length > 0)
            {
                string password = string.Empty;
                string hdrAuth;
                if (headers.TryGetValue("Authorization", out hdrAuth) && hdrAuth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Basic credentials are base64 of "user:password"; the username is ignored
                        // and only the text after the first colon is compared. Bad base64 leaves
                        // the password empty, and the request then fails with 401.
                        string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(hdrAuth.Substring(6).Trim()));
                        int cut = decoded.IndexOf(':');
                        password = cut >= 0 ? decoded.Substring(cut + 1) : string.Empty;
                    }
                    catch { }
                }
                if (password != _password)
                {
                    onError?.Invoke("OCPP:Upgrade:Rejected: " + id + " failed HTTP Basic Authentication");
                    return 401;
                }
            }
            return 101;
        }

        /// <summary>
        /// Takes the last path segment, with the query removed and percent-escapes decoded. For
        /// example, "/ocpp/CP%2001?x=1" gives "CP 01". An empty or root path gives an empty string.
        /// </summary>
        internal static string chargePointIdFrom(string path)
        {
            string t = path ?? string.Empty;
            int cut = t.IndexOf('?');
            if (cut >= 0) t = t.Substring(0, cut);
            string[] parts = t.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return string.Empty;
            // If unescaping throws on a malformed escape, the raw segment is used instead.
            try { return Uri.UnescapeDataString(parts[parts.Length - 1]).Trim(); }
            catch { return parts[parts.Length - 1].Trim(); }
        }

        /// <summary>
        /// Binds a freshly upgraded socket to its charge point and replaces any older socket held
        /// by the same station.
        /// </summary>
        private void handleOpened(string socket, string path, string remote)
        {
            onConsole?.Invoke("OCPP:Open:" + socket + ":" + path + ":remote=" + remote + ":");
            string cpId = chargePointIdFrom(path);
            string old;
            lock (_sync)
            {
                _stationToSocket.TryGetValue(cpId, out old);
                _socketToStation[socket] = cpId;
                _stationToSocket[cpId] = socket;
                // The purge runs under the same lock as the remap, so no queued Call can be sent
                // to the replaced socket.
                purge(cpId); // a fresh socket abandons any exchange still waiting on the socket it replaces
            }
            // The old socket is closed outside the lock. Its handleClosed then finds that the
            // station map points to the new socket, returns early, and leaves the chargers online.
            if (old != null && old != socket) _server?.Close(old);
            foreach (OcppCharger c in chargersOf(cpId)) // already-known chargers get their link back up immediately
            {
                c.connectionChanged(true);
                c.derive();
                announce(c);
            }
            onConnected?.Invoke(cpId);
            bool booted;
            // _bootIdentity persists across reconnects and UnLink, so a station that booted once
            // is not asked to boot again.
            lock (_bootIdentity) booted = _bootIdentity.ContainsKey(cpId);
            if (!booted) // a charger that connects without booting is asked to announce itself
                sendCall(cpId, "TriggerMessage", new JObject { { "requestedMessage", "BootNotification" } }, null);
            // The completion runs on any outcome, including timeout, so a connected station always
            // ends up with at least a connector-1 charger.
            sendCall(cpId, "TriggerMessage", new JObject { { "requestedMessage", "StatusNotification" } }, new CallContext { done = result => ensureCharger(cpId) });
        }

        private void ensureCharger(string cpId)
        {
            onConsole?.Invoke("OCPP:StatelessCall:" + cpId);
            bool known;
            lock (_sync) known = _stationToSocket.ContainsKey(cpId);
            // Chargers already created by StatusNotification or BootNotification replies make this
            // a no-op.
            if (!known || chargersOf(cpId).Count > 0) return; // not connected, or connectors already exist
            OcppCharger fresh = getCharger(cpId, 1);
            fresh.derive();
            announce(fresh);
        }

        /// <summary>
        /// Ignores closes of sockets that are unknown or already replaced, so only the live
        /// socket's close takes the chargers offline.
        /// </summary>
        private void handleClosed(string socket, string reason)
        {
            onConsole?.Invoke("OCPP:Close:" + socket + ":" + reason);
            string cpId;
            lock (_sync)
            {
                if (!_socketToStation.TryGetValue(socket, out cpId)) return;
                _socketToStation.Remove(socket);
                string cur;
                // When a newer socket has already taken over the station, only the reverse mapping
                // is dropped and nothing else changes.
                if (!_stationToSocket.TryGetValue(cpId, out cur) || cur != socket) return;
                _stationToSocket.Remove(cpId);
                // Pending and queued Calls for the station are discarded; their done callbacks are
                // never invoked.
                purge(cpId);
            }
            foreach (OcppCharger c in chargersOf(cpId))
            {
                // The map is checked again before each charger, because handleOpened may run
                // concurrently once _sync is released.
                lock (_sync) { if (_stationToSocket.ContainsKey(cpId)) return; } // a fresh socket beat this dead one back - the charger is still online
                c.connectionChanged(false);
                c.derive();
                onUpdate?.Invoke(c);
            }
            onDisconnected?.Invoke(cpId);
        }

        /// <summary>
        /// Returns the existing charger for a station and connector, or creates one, registers it
        /// and returns it.
        /// </summary>
        private OcppCharger getCharger(string cpId, int connector)
        {
            onConsole?.Invoke(string.Format("OCPP:GetCharger:{0}:{1}", cpId, connector));
            int conn = Math.Max(1, connector); // connectorId 0 is the station itself in OCPP
            // Connectors 0 and 1 share the bare station ID; higher connectors get a suffix. For
            // example, ("CP1", 2) gives "CP1#2", while ("CP1", 0) gives "CP1" with connector 1.
            string id = connector <= 1 ? cpId : string.Format("{0}#{1}", cpId, connector);
            OcppCharger c;
            lock (Devices)
            {
                if (Devices.TryGetValue(id, out c)) return c;
                c = new OcppCharger(cpId, conn);
                c.central = this;
                c.onConsole = _console;
                // New chargers inherit the current ceiling, the boot identity (vendor, model,
                // serial, firmware) and the live connection state, so they match chargers created
                // earlier.
                c.maxAmpsReported(maxAmps);
                string[] ids;
                lock (_bootIdentity) _bootIdentity.TryGetValue(cpId, out ids);
                if (ids != null) c.recordVersion(ids[0], ids[1], ids[2], ids[3]);
                bool up;
                lock (_sync) up = _stationToSocket.ContainsKey(cpId);
                c.connectionChanged(up);
                Devices[id] = c;
            }
            // derive runs outside the Devices lock.
            c.derive();
            return c;
        }

        /// <summary>
        /// Matches on the charge point identity, so it returns every connector charger of one
        /// station.
        /// </summary>
        private List<OcppCharger> chargersOf(string cpId)
        {
            lock (Devices)
            {
                return Devices.Values.Where(c => c.identity == cpId).ToList();
            }
        }

        /// <summary>
        /// The first sighting of a charger ID raises onAdd and every later one raises onUpdate; the
        /// set survives UnLink, so a charger is added only once per instance.
        /// </summary>
        private void announce(OcppCharger charger)
        {
            bool added;
            lock (_announced) added = _announced.Add(charger.ID);
            if (added) onAdd?.Invoke(charger);
            else onUpdate?.Invoke(charger);
        }

        /// <summary>
        /// Decodes an OCPP-J frame: type 2 is a Call, 3 a CallResult, 4 a CallError. Frames from
        /// unmapped sockets, non-JSON text and arrays with fewer than 3 elements are dropped
        /// silently.
        /// </summary>
        private void handleMessage(string socket, string text)
        {
            onConsole?.Invoke("OCPP:MessageRx:" + socket + ":" + text);
            string id;
            lock (_sync) _socketToStation.TryGetValue(socket, out id);
            if (id == null) return;
            JArray frame;
            try { frame = JArray.Parse(text); }
            catch (Exception ex) { onConsole?.Invoke("OCPP:FrameNotJson:" + id + ":" + ex.Message); return; }
            if (frame.Count < 3) return;
            int type = 0;
            string mid = string.Empty;
            try
            {
                // A non-numeric type becomes 0 and falls through the switch without effect.
                type = OcppCharger.whole(frame[0]) ?? 0;
                mid = (frame[1])?.ToString() ?? string.Empty;
                switch (type)
                {
                    case 2:
                        // The action name is element 2 and the payload element 3; a payload that
                        // is missing or not an object becomes null and is replaced with an empty
                        // object in handleCall.
                        handleCall(socket, id, mid, (string)frame[2] ?? string.Empty, frame.Count > 3 ? frame[3] as JObject : null);
                        break;
                    case 3:
                        handleReply(id, mid, frame[2] as JObject, null);
                        break;
                    case 4:
                        // Joins errorCode and description, for example "NotSupported:Unknown key";
                        // handleReply uses any non-null error as the outcome and treats it as
                        // unconfirmed.
                        handleReply(id, mid, null, ((string)frame[2] + ":" + (frame.Count > 3 ? (string)frame[3] : string.Empty)).Trim());
                        break;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("OCPP:HandleFrame:" + id, ex);
                // Only a failed incoming Call gets an InternalError reply, since the charge point
                // is waiting on that message ID; a failed reply-handling step is only reported.
                if (type == 2) sendFrame(socket, new JArray { 4, mid, "InternalError", ex.Message, new JObject() });
            }
        }

        /// <summary>
        /// Dispatches an incoming Call to its handler and sends the CallResult under the same
        /// message ID; unknown actions receive a NotImplemented CallError instead.
        /// </summary>
        private void handleCall(string socket, string cpId, string messageId, string action, JObject payload)
        {
            onConsole?.Invoke("OCPP:HandleCall:" + cpId + ":" + action);
            payload = payload ?? new JObject();
            JObject resp;
            switch (action)
            {
                case "BootNotification":
                    resp = handleBoot(cpId, payload);
                    break;
                case "Heartbeat":
                    resp = new JObject { { "currentTime", timestamp() } };
                    break;
                case "Authorize":
                    // Every Authorize request is accepted, whatever idTag it carries.
                    resp = new JObject { { "idTagInfo", accepted() } };
                    break;
                case "StatusNotification":
                    resp = handleStatus(cpId, payload);
                    break;
                case "StartTransaction":
                    resp = handleStart(cpId, payload);
                    break;
                case "StopTransaction":
                    resp = handleStop(cpId, payload);
                    break;
                case "MeterValues":
                    resp = handleMeterValues(cpId, payload);
                    break;
                case "DataTransfer":
                    resp = new JObject { { "status", "Accepted" } };
                    break;
                case "FirmwareStatusNotification":
                case "DiagnosticsStatusNotification":
                    resp = new JObject();
                    break;
                default:
                    sendFrame(socket, new JArray { 4, messageId, "NotImplemented", action + " is not supported by the SOLNOTEC central system", new JObject() });
                    return;
            }
            // The BootNotification answer goes out before configure queues its Calls, so the
            // charger receives its acceptance first.
            sendFrame(socket, new JArray { 3, messageId, resp });
            if (action != "BootNotification") return; // only a freshly booted charger is configured
            try { configure(cpId); }
            catch (Exception ex) { onException?.Invoke("OCPP:BootConfigure:" + cpId, ex); }
        }

        /// <summary>
        /// Configures a freshly booted station: the meter sampling interval, the phase layout and a
        /// status refresh, then reapplies any held current limit.
        /// </summary>
        private void configure(string cpId)
        {
            onConsole?.Invoke("OCPP:Configure:" + cpId);
            // The interval is never set below 10 s; a meterSeconds of 5 is sent as "10".
            int sec = Math.Max(10, meterSeconds);
            sendCall(cpId, "ChangeConfiguration", new JObject { { "key", "MeterValueSampleInterval" }, { "value", sec.ToString(NumberFormatInfo.InvariantInfo) } }, null);
            setGridType(cpId, 0);
            sendCall(cpId, "TriggerMessage", new JObject { { "requestedMessage", "StatusNotification" } }, null); // make each connector report its current state
            foreach (OcppCharger c in chargersOf(cpId))
            {
                bool charging;
                double lim;
                lock (c.stateLock) { charging = c.limitHeld; lim = c.limitAmps; }
                // A limit that was held before the reboot is sent again, since the station may
                // have lost the profile.
                if (charging) setLimit(c, lim);
            }
        }

        /// <summary>
        /// Tries each cGridTypes entry in turn until a charger accepts one. A rejection, a
        /// CallError or a 30 s timeout all call done(false), which advances to the next index, and
        /// the chain stops once the list is exhausted.
        /// </summary>
        private void setGridType(string cpId, int index)
        {
            onConsole?.Invoke(string.Format("OCPP:SetGridType:{0}:{1}", cpId, index));
            if (index >= cGridTypes.Length)
            {
                onConsole?.Invoke("OCPP:SetGridType:" + cpId + ":VendorIdNotRecognized");
                return;
            }
            CallContext ctx = new CallContext();
            ctx.done = result =>
            {
                if (!result) setGridType(cpId, index + 1);
            };
            JObject payload = new JObject();
            payload.Add("key", "NumberOfPhases");
            payload.Add("value", cGridTypes[index]);
            sendCall(cpId, "ChangeConfiguration", payload, ctx);
        }

        /// <summary>
        /// Sends a reply frame straight to a socket, bypassing the Call queue, because replies are
        /// never serialized behind outgoing Calls.
        /// </summary>
        private void sendFrame(string socket, JArray frame)
        {
            string txt = frame.ToString(Formatting.None);
            onConsole?.Invoke("OCPP:SendTx:" + socket + ":" + txt);
            _server?.Send(socket, txt);
        }

        /// <summary>
        /// Stores the boot identity for the station, makes sure connector 1 exists, and stamps the
        /// identity and online state on every known connector.
        /// </summary>
        private JObject handleBoot(string cpId, JObject payload)
        {
            onConsole?.Invoke("OCPP:HandleBoot:" + cpId);
            string[] ids = new string[] { OcppCharger.text(payload["chargePointVendor"]), OcppCharger.text(payload["chargePointModel"]),
                OcppCharger.text(payload["chargeBoxSerialNumber"]) ?? OcppCharger.text(payload["chargePointSerialNumber"]), OcppCharger.text(payload["firmwareVersion"]) };
            lock (_bootIdentity) _bootIdentity[cpId] = ids;
            getCharger(cpId, 1); // the bare-station socket always stands for connector 1
            foreach (OcppCharger c in chargersOf(cpId))
            {
                c.recordVersion(ids[0], ids[1], ids[2], ids[3]);
                c.connectionChanged(true);
                c.derive();
                announce(c);
            }
            // The heartbeat interval given to the charger is never below 30 s.
            return new JObject { { "status", "Accepted" }, { "currentTime", timestamp() }, { "interval", Math.Max(30, heartbeatSeconds) } };
        }

        private JObject handleStatus(string cpId, JObject payload)
        {
            onConsole?.Invoke("OCPP:HandleStatus:" + cpId);
            // A report without a connectorId is treated as connector 1.
            int conn = OcppCharger.whole(payload["connectorId"]) ?? 1;
            string status = (payload["status"])?.ToString() ?? string.Empty;
            string err = (payload["errorCode"])?.ToString() ?? "NoError";
            string info = (payload["info"])?.ToString() ?? (payload["vendorErrorCode"])?.ToString() ?? string.Empty;
            // Connector 0 describes the whole station. Its last status is kept so that a clearing
            // report can be told apart from a routine good one.
            if (conn == 0)
            {
                string old;
                lock (_sync)
                {
                    _stationStatus.TryGetValue(cpId, out old);
                    _stationStatus[cpId] = status;
                }
                bool faulted = status == "Faulted" || status == "Unavailable";
                bool wasFaulted = old == "Faulted" || old == "Unavailable";
                if (!faulted) // connector 0 is the whole station; only a fault on it is passed on to the connectors
                {
                    // For example, after "Faulted" followed by "Available", every connector is
                    // asked again for its real state.
                    if (wasFaulted) sendCall(cpId, "TriggerMessage", new JObject { { "requestedMessage", "StatusNotification" } }, null); // once a station fault clears, every connector is asked for its state again
                    return new JObject();
                }
            }
            List<OcppCharger> fleet;
            // A connector report updates only its own charger, which is created if needed; a
            // station fault reaches every existing connector.
            if (conn != 0) { fleet = new List<OcppCharger>(); fleet.Add(getCharger(cpId, conn)); }
            else fleet = chargersOf(cpId);
            foreach (OcppCharger c in fleet)
            {
                c.connectionChanged(true);
                string fault = c.connectorStatus(status, err, info);
                c.derive();
                announce(c);
                // connectorStatus returns a non-null fault text only when the report should raise
                // an alert.
                if (fault != null) onAlert?.Invoke(c, fault);
            }
            return new JObject();
        }

        /// <summary>
        /// Gives each started session a transaction ID generated by the central system; the charger
        /// receives it in the reply and uses it in later MeterValues and StopTransaction.
        /// </summary>
        private JObject handleStart(string cpId, JObject payload)
        {
            onConsole?.Invoke("OCPP:HandleStart:" + cpId);
            int conn = OcppCharger.whole(payload["connectorId"]) ?? 1;
            OcppCharger c = getCharger(cpId, conn);
            int id = nextTransactionId();
            c.connectionChanged(true);
            // A missing meterStart counts as 0 Wh, and an unreadable timestamp falls back to the
            // current time in parseTime.
            c.transactionStarted(id, OcppCharger.num(payload["meterStart"]) ?? 0, parseTime(payload["timestamp"]));
            c.derive();
            announce(c);
            return new JObject { { "transactionId", id }, { "idTagInfo", accepted() } };
        }

        private JObject handleStop(string cpId, JObject payload)
        {
            onConsole?.Invoke("OCPP:HandleStop:" + cpId);
            // Connectors are matched by transaction ID across the whole station. A stop without an
            // ID, or with an unknown one, changes no charger but is still accepted.
            int? tid = OcppCharger.whole(payload["transactionId"]);
            foreach (OcppCharger c in chargersOf(cpId))
            {
                if (tid != null && c.transactionId == tid)
                {
                    c.transactionStopped(OcppCharger.num(payload["meterStop"]));
                    c.derive();
                    onUpdate?.Invoke(c);
                }
            }
            return new JObject { { "idTagInfo", accepted() } };
        }

        private JObject handleMeterValues(string cpId, JObject payload)
        {
            onConsole?.Invoke("OCPP:HandleMeterValues:" + cpId);
            int conn = OcppCharger.whole(payload["connectorId"]) ?? 1;
            // No charger is created or updated for connector 0.
            if (conn == 0) return new JObject(); // station-level samples carry no per-connector metering
            OcppCharger c = getCharger(cpId, conn);
            c.connectionChanged(true);
            int? tid = OcppCharger.whole(payload["transactionId"]);
            // transactionSeen hands the charger the ID found in the report.
            if (tid != null) c.transactionSeen(tid.Value);
            JArray values = payload["meterValue"] as JArray;
            // Only the newest meterValue entry is applied; older samples in the same batch are
            // skipped.
            JObject last = values == null ? null : values.OfType<JObject>().LastOrDefault();
            c.meterValues(last?["sampledValue"] as JArray);
            c.derive();
            announce(c);
            return new JObject();
        }

        private static JObject accepted()
        {
            return new JObject { { "status", "Accepted" } };
        }

        private static string timestamp()
        {
            // Format example: 2024-03-01T08:15:30.123Z in UTC, as OCPP requires.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Newtonsoft may already have turned an ISO string into a Date token; that token is
        /// converted to UTC and reformatted as round-trip text, so both paths go through the same
        /// TryParse.
        /// </summary>
        private static DateTime parseTime(JToken token)
        {
            string iso;
            if (token == null || token.Type != JTokenType.Date) iso = (string)token;
            else { DateTime n = (DateTime)token; n = n.ToUniversalTime(); iso = n.ToString("o"); }
            DateTime t;
            // Strings without an offset are read as UTC. An unparseable or missing value returns
            // the current UTC time.
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return t;
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns increasing IDs from seconds elapsed since a fixed UTC epoch. When two starts
        /// fall in the same second, the second one gets last+1; if last is 500 and the clock gives
        /// 400, the result is 501.
        /// </summary>
        private int nextTransactionId()
        {
            lock (_sync)
            {
                long now = (long)(DateTime.UtcNow - new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                _lastTransactionId = Math.Max(_lastTransactionId + 1, now);
                // The modulo keeps the long counter inside the int range that OCPP transaction IDs
                // use.
                return (int)(_lastTransactionId % int.MaxValue);
            }
        }

        /// <summary>
        /// Queues a central-to-charge-point Call when the charger is connected. Calls are
        /// serialized per charge point: only one awaits a result at a time.
        /// </summary>
        private bool sendCall(string cpId, string action, JObject payload, CallContext context)
        {
            onConsole?.Invoke("OCPP:Send:" + cpId + ":" + action);
            // The GUID "N" format gives 32 hex characters, a unique message ID that handleReply
            // uses to match the answer.
            string mid = Guid.NewGuid().ToString("N");
            CallContext call = context ?? new CallContext();
            call.action = action; call.chargePointId = cpId; call.attempted = DateTime.UtcNow;
            call.frame = new JArray { 2, mid, action, payload }.ToString(Formatting.None);
            lock (_sync)
            {
                if (!_stationToSocket.ContainsKey(cpId))
                {
                    // A disconnected station is not queued: the Call is dropped, false is
                    // returned, and done never fires.
                    call = null;
                }
                else
                {
                    // DataTransfer Calls still waiting and without a completion are removed from
                    // _pending; their IDs stay queued, and pump skips them later because they have
                    // no _pending entry.
                    foreach (string stale in _pending.Where(p => p.Value.action == "DataTransfer" && p.Value.done == null).Select(p => p.Key).ToList())
                        _pending.Remove(stale);
                    _pending[mid] = call;
                    Queue<string> q;
                    if (!_queues.TryGetValue(cpId, out q)) _queues[cpId] = q = new Queue<string>();
                    q.Enqueue(mid);
                }
            }
            if (call == null) { onError?.Invoke("OCPP:Send:" + cpId + ":" + action + ":NotConnected"); return false; }
            // pump sends at once only when nothing is awaiting a reply; otherwise the Call waits
            // for handleReply or the timer.
            pump(cpId);
            return true;
        }

        /// <summary>Starts this charger's next queued Call when the link is up and no Call is awaiting a result.</summary>
        private void pump(string cpId)
        {
            onConsole?.Invoke("OCPP:Pump/" + cpId);
            CallContext started = null;
            string mid = null;
            string link = null;
            Action<bool> ctxdone = null;
            try
            {
                lock (_sync)
                {
                    // The socket key is read under the same lock that reserves the awaiting slot,
                    // so the Call is addressed to the socket that was current at that moment.
                    if (!_stationToSocket.TryGetValue(cpId, out link)) return; // queued work remains until the charger reconnects
                    string waitingMid;
                    if (_awaiting.TryGetValue(cpId, out waitingMid))
                    {
                        CallContext waiting;
                        // A Call is given 30 s to answer. Until then nothing else is sent, which
                        // keeps at most one Call in flight per station.
                        if (_pending.TryGetValue(waitingMid, out waiting) && (DateTime.UtcNow - waiting.attempted).TotalSeconds < 30) return;
                        _awaiting.Remove(cpId); // the waiting Call timed out and is abandoned
                        _pending.Remove(waitingMid);
                        // The abandoned Call's completion is taken and cleared under the lock,
                        // then invoked with false in finally, outside the lock and after the queue
                        // state is consistent.
                        if (waiting != null) { ctxdone = waiting.done; waiting.done = null; }
                    }
                    Queue<string> q;
                    if (!_queues.TryGetValue(cpId, out q)) return;
                    // Purged or stale message IDs have no _pending entry and are skipped until a
                    // live Call is found or the queue is empty.
                    while (q.Count > 0 && started == null)
                    {
                        mid = q.Dequeue();
                        _pending.TryGetValue(mid, out started);
                    }
                    if (started == null) return;
                    // The timestamp is refreshed on actual send, so the 30 s window counts from
                    // transmission rather than from queuing.
                    started.attempted = DateTime.UtcNow;
                    _awaiting[cpId] = mid;
                }
                string tx = started.frame;
                onConsole?.Invoke("OCPP:SendTx:" + cpId + ":" + tx);
                CPLLCWSServer srv = _server;
                if (srv != null && srv.Send(link, tx)) return; // awaiting the charger's reply
                // On a failed write the Call is dropped rather than requeued, and its done
                // callback is not invoked.
                lock (_sync) { _pending.Remove(mid); _awaiting.Remove(cpId); }
                onError?.Invoke("OCPP:Send:" + cpId + ":" + started.action + ":NotConnected"); // socket died between the check and the write
            }
            finally
            {
                if (ctxdone != null)
                    try { ctxdone(false); }
                    catch (Exception ex) { onException?.Invoke("OCPP:Send:" + cpId + ":Fail", ex); }
            }
        }

        /// <summary>
        /// Timer safety net: starts the queued Calls of every charger, so a Call whose result
        /// never arrived is abandoned after 30s and the queue moves on.
        /// </summary>
        private void pumpAll()
        {
            // The station list is copied under _sync, because pump takes the lock itself for each
            // station.
            List<string> due;
            lock (_sync) due = _queues.Where(p => p.Value.Count > 0).Select(p => p.Key).ToList();
            if (due.Count > 0) onConsole?.Invoke("OCPP:PumpRecovery:" + string.Join(",", due));
            foreach (string cpId in due) pump(cpId);
        }

        /// <summary>Drops this charger's whole queue and waiting Call; the caller holds _sync.</summary>
        private void purge(string cpId)
        {
            // Removes every queued ID and the awaiting ID from _pending without invoking their
            // done callbacks.
            Queue<string> q;
            if (_queues.TryGetValue(cpId, out q))
            {
                foreach (string mid in q) _pending.Remove(mid);
                _queues.Remove(cpId);
            }
            string waiting;
            if (_awaiting.TryGetValue(cpId, out waiting)) { _pending.Remove(waiting); _awaiting.Remove(cpId); }
        }

        /// <summary>
        /// Resolves a pending Call with its CallResult/CallError, clears delivery state, then starts
        /// that charger's next queued Call.
        /// </summary>
        private void handleReply(string cpId, string messageId, JObject result, string error)
        {
            onConsole?.Invoke("OCPP:HandleReply:" + cpId + ":" + messageId + ":" + error);
            CallContext ctx;
            string outcome;
            bool confirmed;
            lock (_sync)
            {
                string waiting;
                // A reply with a different message ID still resolves its own _pending entry, but
                // leaves the awaiting slot and the queue as they were.
                if (_awaiting.TryGetValue(cpId, out waiting) && waiting == messageId) _awaiting.Remove(cpId); // only the charger's own exchange unblocks its queue
                if (_pending.TryGetValue(messageId, out ctx)) _pending.Remove(messageId);
            }
            // The next queued Call is started before this result is processed, so a done callback
            // that queues more work lands behind any Calls already waiting.
            pump(cpId);
            if (ctx == null) return;
            // Outcome priority: the CallError text, then the result's "status" field, then an
            // empty string for replies without one (such as TriggerMessage variants or empty
            // results).
            outcome = error ?? result?["status"]?.ToString() ?? string.Empty;
            onConsole?.Invoke("OCPP:Outcome:" + cpId + ":" + ctx.action + ":" + outcome);
            ctx.reported = outcome;
            // A CallError or a status such as "Rejected" or "NotSupported" gives false; an empty
            // outcome gives true.
            confirmed = error == null && (outcome == "Accepted" || outcome == "Success" || outcome == "" || outcome == "RebootRequired");
            if (ctx.action == "SetChargingProfile" && confirmed && ctx.charger != null)
            {
                // A limit is recorded on the charger only after the station accepts the profile,
                // so limitAmps reflects confirmed state.
                ctx.charger.limitApplied(ctx.limit);
                ctx.charger.derive();
                onUpdate?.Invoke(ctx.charger);
                onLimit?.Invoke(ctx.charger, ctx.limit);
            }
            if (!confirmed && ctx.charger != null)
                onError?.Invoke("OCPP:Send:" + ctx.charger.Name + ":" + ctx.action + ":" + outcome);
            try { ctx.done?.Invoke(confirmed); }
            catch (Exception ex) { onException?.Invoke("OCPP:Send:" + cpId + ":Done:" + ctx.action, ex); }
        }

        internal void remoteStart(OcppCharger charger)
        {
            onConsole?.Invoke("OCPP:RemoteStart:" + charger.ID);
            // The idTag must satisfy the station's own authorization, since remote starts are
            // checked by the charger.
            sendCall(charger.identity, "RemoteStartTransaction", new JObject { { "connectorId", charger.connectorId }, { "idTag", string.IsNullOrEmpty(idTag) ? "1212" : idTag } }, new CallContext { charger = charger });
        }

        internal void remoteStop(OcppCharger charger)
        {
            int? tid;
            // The transaction ID is read under the charger's state lock because MeterValues and
            // StartTransaction handlers update it concurrently.
            lock (charger.stateLock) tid = charger.transactionId;
            onConsole?.Invoke(string.Format("OCPP:Stop:{0}:{1}", charger.ID, tid));
            if (tid == null)
            {
                onError?.Invoke("OCPP:Send:" + charger.Name + ":RemoteStopTransaction:NoTransaction");
                return;
            }
            sendCall(charger.identity, "RemoteStopTransaction", new JObject { { "transactionId", tid.Value } }, new CallContext { charger = charger });
        }

        internal void setLocalList(OcppCharger charger, bool enabled)
        {
            onConsole?.Invoke(string.Format("OCPP:LocalList:{0}:{1}", charger.ID, enabled));
            // enabled chooses updateType Full, and disabled chooses Differential.
            sendCall(charger.identity, "SendLocalList", new JObject
            {
                { "connectorId", charger.connectorId },
                { "updateType", enabled ? "Full" : "Differential" }
            }, new CallContext { charger = charger });
        }

        internal void setLimit(OcppCharger charger, double amps)
        {
            onConsole?.Invoke(string.Format("OCPP:SetLimit:{0}:{1}", charger.ID, amps));
            // A single period that starts at 0 s holds the limit in amps for the whole schedule.
            JObject chargingRate = new JObject
            {
                { "chargingRateUnit", "A" },
                { "chargingSchedulePeriod", new JArray { new JObject { { "startPeriod", 0 }, { "limit", amps } } } }
            };
            // Profile ID 1 at stack level 0 is reused for every limit, so each new limit takes the
            // place of the previous ChargePointMaxProfile.
            sendCall(charger.identity, "SetChargingProfile", new JObject
            {
                { "connectorId", 0 }, // a ChargePointMaxProfile is only taken for the station as a whole
                { "csChargingProfiles", new JObject
                    {
                        { "chargingProfileId", 1 },
                        { "stackLevel", 0 },
                        { "chargingProfilePurpose", "ChargePointMaxProfile" },
                        { "chargingProfileKind", "Absolute" },
                        { "chargingSchedule", chargingRate }
                    }
                }
            }, new CallContext { charger = charger, limit = amps });
        }

        internal void clearLimit(OcppCharger charger)
        {
            onConsole?.Invoke("OCPP:ClearLimit:" + charger.ID);
            // Clears by purpose only, removing whatever ChargePointMaxProfile is installed,
            // including the one from setLimit.
            sendCall(charger.identity, "ClearChargingProfile", new JObject
            {
                { "chargingProfilePurpose", "ChargePointMaxProfile" }
            }, new CallContext { charger = charger });
        }

        internal void unlock(OcppCharger charger)
        {
            onConsole?.Invoke("OCPP:Unlock:" + charger.ID);
            sendCall(charger.identity, "UnlockConnector", new JObject { { "connectorId", charger.connectorId } }, new CallContext { charger = charger });
        }

        #region Fields

        private SOLNOTECTcpListener _listener;
        private CPLLCWSServer _server;
        private int _port = cDefaultPort;
        private int _maxAmps = 32;
        private Dictionary<string, OcppCharger> _Devices = new Dictionary<string, OcppCharger>();
        /// <summary>
        /// Last transaction ID issued; it is read and updated only inside nextTransactionId under
        /// _sync.
        /// </summary>
        private long _lastTransactionId;
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _socketToStation = new Dictionary<string, string>();   // socket -> charge point ID
        private readonly Dictionary<string, string> _stationToSocket = new Dictionary<string, string>();   // charge point ID -> current socket
        private readonly Dictionary<string, CallContext> _pending = new Dictionary<string, CallContext>(); // message ID -> Call awaiting delivery or result
        private string _password = string.Empty;
        private readonly Dictionary<string, Queue<string>> _queues = new Dictionary<string, Queue<string>>(); // charge point ID -> ordered queued message IDs
        private readonly Dictionary<string, string> _awaiting = new Dictionary<string, string>();          // charge point ID -> message ID awaiting a result
        private readonly Dictionary<string, string> _stationStatus = new Dictionary<string, string>();     // last connector-0 status, so a recovery can be told from a known-good report
        private readonly Dictionary<string, string[]> _bootIdentity = new Dictionary<string, string[]>();  // BootNotification identity, kept so chargers made later inherit it too
        /// <summary>
        /// Kept across UnLink so reconnecting chargers are updated instead of being added twice.
        /// </summary>
        private readonly HashSet<string> _announced = new HashSet<string>();                               // charger ids already announced to onAdd
        private SOLNOTECTimer _retryTimer;
        /// <summary>
        /// Console delegate handed to new listeners, servers and chargers; setConsole replaces it.
        /// </summary>
        private Action<string> _console;
        #endregion Fields

        /// <summary>Grid AC connections, tried in order.</summary>
        private static readonly string[] cGridTypes = new string[] { "Three_Phases_Delta", "Three_Phase_Star", "Single_Phase" };

        /// <summary>
        /// Bookkeeping for one outgoing Call from queuing to reply. handleReply removes it from
        /// _pending, timeout abandonment in pump invokes done(false), and purge or a failed send
        /// drops it silently.
        /// </summary>
        private sealed class CallContext
        {
            public string action;          // OCPP action of the Call
            public OcppCharger charger;    // charger the Call concerns, for success/error reporting
            public double limit;           // SetChargingProfile payload: the limit in amps
            public DateTime attempted;     // UTC time the Call was last sent
            public string chargePointId;   // charge point the Call is addressed to
            public string frame;           // serialized CALL frame
            public Action<bool> done;      // fired once with true on a confirmed result, false on any other outcome or abandoned delivery
            public string reported;        // status the charger answered with
        }
    }
}
