/*
 * A TCP server on one port of all this machine's addresses. Each accepted client is known by its
 * remote "address:port" text: onClientConnected announces it, onClientRx hands over each read, and
 * onClientDisconnected fires once when it closes, whichever side closed it. Send writes bytes to a
 * client and Drop closes one. With multiClient false a new client drops the ones before it. A
 * failure to bind goes to onInvalidAddress. Dispose closes the listener and every client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Shared state (the listener and the clients map) is guarded by sync, and every callback runs
    /// outside that lock.
    /// </summary>
    public class SOLNOTECTcpListener : IDisposable
    {
        /// <summary>
        /// Read each time a client is accepted, so a change affects only later connections.
        /// </summary>
        public bool multiClient;
        public bool traceRx;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onClientConnected;
        public Action<string, byte[]> onClientRx;
        public Action<string> onClientDisconnected;
        public Action<Exception> onInvalidAddress;

        /// <summary>
        /// True from a successful Link until Dispose or the next Link; a failed Link leaves it
        /// false, because unlisten has already cleared the field.
        /// </summary>
        public bool isLinked { get { lock (sync) return listener != null; } }

        // Listens on every address of this machine on the port; answers whether it listens.
        public bool Link(int port)
        {
            onConsole?.Invoke("SOLNOTECTcpListener.Link(" + port + ")");
            // Stops any earlier listener before binding, so relinking to the same port does not
            // collide with itself; connected clients are left open.
            unlisten();
            TcpListener l = new TcpListener(IPAddress.Any, port);
            try
            {
                l.Start();
            }
            catch (Exception ex)
            {
                try { onInvalidAddress?.Invoke(ex); }
                catch (Exception inner) { onException?.Invoke("SOLNOTECTcpListener.onInvalidAddress", inner); }
                return false;
            }
            // Set before the accept loop starts, so the loop can tell a deliberate stop (the field
            // no longer holds this listener) from a real accept error.
            lock (sync) listener = l;
            _ = acceptLoop(l);
            return true;
        }

        // Writes to one client; false when that client is gone or the write failed.
        public bool Send(string clientId, byte[] data)
        {
            onConsole?.Invoke("SOLNOTECTcpListener.Send(" + clientId + ", " + (data?.Length ?? 0) + " bytes)");
            Client c = find(clientId);
            // find answers null for an unknown or null id, so both cases answer false.
            if (c == null || data == null) return false;
            try
            {
                // The per-client lock keeps concurrent Sends from interleaving their bytes on the
                // stream.
                lock (c.write) c.stream.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("SOLNOTECTcpListener.Send(" + clientId + ") failed: " + ex.Message);
                // A failed write closes the client, which raises onClientDisconnected.
                close(c);
                return false;
            }
        }

        public void Drop(string clientId)
        {
            onConsole?.Invoke("SOLNOTECTcpListener.Drop(" + clientId + ")");
            Client c = find(clientId);
            if (c != null) close(c);
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECTcpListener.Dispose()");
            unlisten();
            List<Client> all;
            // Copied under the lock, because close removes entries and takes the same lock.
            lock (sync) all = clients.Values.ToList();
            foreach (Client c in all) close(c);
        }

        private async Task acceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = await l.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // After unlisten the field is null or another listener, so the failure from
                    // Stop ends this loop quietly; any other failure is reported and accepting
                    // resumes.
                    lock (sync) { if (listener != l) return; } // stopped on purpose
                    onException?.Invoke("SOLNOTECTcpListener.accept", ex);
                    continue;
                }
                accepted(tcp);
            }
        }

        private void accepted(TcpClient tcp)
        {
            Client c = new Client();
            List<Client> before;
            try
            {
                c.tcp = tcp;
                c.stream = tcp.GetStream();
                c.id = tcp.Client.RemoteEndPoint.ToString();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECTcpListener.accepted", ex);
                tcp.Close();
                return;
            }
            lock (sync)
            {
                // With multiClient false, the earlier clients are captured and the new one is
                // stored in a single locked step, and the earlier ones are closed after the lock;
                // with it true, none are closed.
                before = multiClient ? new List<Client>() : clients.Values.ToList();
                clients[c.id] = c;
            }
            foreach (Client old in before) close(old);
            onConsole?.Invoke("SOLNOTECTcpListener.connected(" + c.id + ")");
            try { onClientConnected?.Invoke(c.id); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECTcpListener.onClientConnected", ex); }
            // Reading starts only after onClientConnected returns, so a handler sees the connect
            // before any data.
            _ = readLoop(c);
        }

        private async Task readLoop(Client c)
        {
            byte[] buffer = new byte[8192];
            try
            {
                while (true)
                {
                    int n = await c.stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // A zero-byte read means the peer closed; an exception, including one caused
                    // by a local close, also leaves the loop, and both paths reach close.
                    if (n <= 0) break;
                    // Copies exactly n bytes, so each onClientRx call gets its own array while the
                    // buffer is reused; a 5-byte read hands over a new 5-byte array.
                    byte[] data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    if (traceRx) onConsole?.Invoke("SOLNOTECTcpListener.rx(" + c.id + "): " + BitConverter.ToString(data));
                    try { onClientRx?.Invoke(c.id, data); }
                    catch (Exception ex) { onException?.Invoke("SOLNOTECTcpListener.onClientRx", ex); }
                }
            }
            catch (Exception ex)
            {
                onConsole?.Invoke("SOLNOTECTcpListener.read(" + c.id + ") ended: " + ex.Message);
            }
            close(c);
        }

        // Closes a client and raises onClientDisconnected, only the first time.
        private void close(Client c)
        {
            lock (sync)
            {
                Client cur;
                // Only a call that still finds this exact object in the map goes on, so Drop, a
                // failed Send and the end of readLoop raise onClientDisconnected once between
                // them.
                if (!clients.TryGetValue(c.id, out cur) || cur != c) return;
                clients.Remove(c.id);
            }
            try { c.tcp.Close(); }
            catch { }
            onConsole?.Invoke("SOLNOTECTcpListener.disconnected(" + c.id + ")");
            try { onClientDisconnected?.Invoke(c.id); }
            catch (Exception ex) { onException?.Invoke("SOLNOTECTcpListener.onClientDisconnected", ex); }
        }

        private void unlisten()
        {
            TcpListener l;
            // Takes the field out under the lock and stops the listener outside it; Stop makes the
            // pending accept fail.
            lock (sync) { l = listener; listener = null; }
            try { l?.Stop(); }
            catch { }
        }

        private Client find(string clientId)
        {
            Client c;
            // A null id is looked up as the empty string, because a Dictionary rejects null keys.
            lock (sync) clients.TryGetValue(clientId ?? string.Empty, out c);
            return c;
        }

        private sealed class Client
        {
            public string id;
            public TcpClient tcp;
            public NetworkStream stream;
            public readonly object write = new object();
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
        private TcpListener listener;
    }
}
