/*
 * The server side of RFC 6455 WebSocket over bytes that a transport hands to it; it owns no
 * sockets. Open registers a transport for a socket id (a way to transmit and a way to drop),
 * Receive feeds its bytes in and Lost says it is gone. The first bytes are the HTTP upgrade
 * request: onUpgrade decides the status, 101 completes the handshake (with the first offered
 * subprotocol that SubProtocols holds) and raises onOpened; any other status is answered as
 * that HTTP status and the socket is dropped. After that, client frames in every length form are
 * unmasked, fragmented text is reassembled for onMessage, a ping is answered with a pong, and a
 * close is answered with a close, onClosed and a drop. Send writes a text frame and Close ends a
 * socket. A socket that receives nothing for SilentSeconds (when above 0) is closed. Receive for
 * one socket must come from one thread at a time, as a transport's read loop does. No lock is
 * held while a callback runs; exceptions from callbacks go to onException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class CPLLCWSServer : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public int SilentSeconds;
        public List<string> SubProtocols = new List<string>();
        public Func<string, string, Dictionary<string, string>, int> onUpgrade;  // socket, path, headers -> HTTP status
        public Action<string, string, string> onOpened;                          // socket, path, remote
        public Action<string, string> onMessage;                                 // socket, text
        public Action<string, string> onClosed;                                  // socket, reason

        public CPLLCWSServer()
        {
            silence = new Timer(state => checkSilence(), null, 1000, 1000);
        }

        // Registers the transport of a socket; a socket id still known is first treated as lost.
        public void Open(string socket, string remote, Func<byte[], bool> transmit, Action drop)
        {
            onConsole?.Invoke("CPLLCWSServer.Open(" + socket + ", " + remote + ")");
            Lost(socket);
            Conn c = new Conn { socket = socket, remote = remote, transmit = transmit, drop = drop, lastRx = DateTime.UtcNow };
            lock (sync) conns[socket] = c;
        }

        public void Receive(string socket, byte[] bytes)
        {
            onConsole?.Invoke("CPLLCWSServer.Receive(" + socket + ", " + (bytes?.Length ?? 0) + " bytes)");
            Conn c = find(socket);
            if (c == null || bytes == null) return;
            lock (sync) c.lastRx = DateTime.UtcNow;
            c.append(bytes);
            if (!c.requested && !upgrade(c)) return;
            frames(c);
        }

        // The transport is gone: onClosed if the WebSocket was open, then the socket is forgotten.
        public void Lost(string socket)
        {
            onConsole?.Invoke("CPLLCWSServer.Lost(" + socket + ")");
            Conn c = find(socket);
            if (c != null) finish(c, "connection lost", null, false);
        }

        // Writes one text frame; false when the socket is gone or not open.
        public bool Send(string socket, string text)
        {
            onConsole?.Invoke("CPLLCWSServer.Send(" + socket + ", " + (text?.Length ?? 0) + " chars)");
            Conn c = find(socket);
            lock (sync) { if (c == null || !c.open) return false; }
            return transmit(c, frame(0x1, Encoding.UTF8.GetBytes(text ?? string.Empty)));
        }

        public void Close(string socket)
        {
            onConsole?.Invoke("CPLLCWSServer.Close(" + socket + ")");
            Conn c = find(socket);
            if (c != null) finish(c, "closed", status(1000), true);
        }

        public void Dispose()
        {
            onConsole?.Invoke("CPLLCWSServer.Dispose()");
            silence.Dispose();
            List<Conn> all;
            lock (sync) all = conns.Values.ToList();
            foreach (Conn c in all) finish(c, "server stopped", status(1001), true);
        }

        // Handles the HTTP request once its header is complete; true when the socket is now open.
        private bool upgrade(Conn c)
        {
            int end = -1;
            for (int i = 0; i + 3 < c.count && end < 0; i++)
                if (c.buffer[i] == '\r' && c.buffer[i + 1] == '\n' && c.buffer[i + 2] == '\r' && c.buffer[i + 3] == '\n') end = i;
            if (end < 0) return false;
            string[] lines = Encoding.UTF8.GetString(c.buffer, 0, end).Split(new string[] { "\r\n" }, StringSplitOptions.None);
            c.consume(end + 4);
            c.requested = true;
            string[] request = lines[0].Split(' ');
            string path = request.Length > 1 ? request[1] : string.Empty;
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim(), prior;
                headers[name] = headers.TryGetValue(name, out prior) ? prior + ", " + value : value; // repeated headers join as a list
            }
            string key;
            int code = 400;
            if (headers.TryGetValue("Sec-WebSocket-Key", out key) && key.Length > 0)
            {
                try { code = onUpgrade == null ? 101 : onUpgrade(c.socket, path, headers); }
                catch (Exception ex) { onException?.Invoke("CPLLCWSServer.onUpgrade", ex); code = 500; }
            }
            onConsole?.Invoke("CPLLCWSServer.upgrade(" + c.socket + ", " + path + "): " + code);
            if (code != 101)
            {
                transmit(c, Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + phrase(code) + "\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
                finish(c, "refused " + code, null, true);
                return false;
            }
            string accept;
            using (SHA1 sha = SHA1.Create())
                accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            string offered, chosen = null;
            if (headers.TryGetValue("Sec-WebSocket-Protocol", out offered))
                chosen = offered.Split(',').Select(p => p.Trim()).FirstOrDefault(p => SubProtocols.Contains(p, StringComparer.OrdinalIgnoreCase));
            string answer = "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n"
                + (chosen == null ? string.Empty : "Sec-WebSocket-Protocol: " + chosen + "\r\n") + "\r\n";
            if (!transmit(c, Encoding.ASCII.GetBytes(answer))) return false;
            lock (sync)
            {
                if (c.gone) return false;
                c.open = true;
            }
            try { onOpened?.Invoke(c.socket, path, c.remote); }
            catch (Exception ex) { onException?.Invoke("CPLLCWSServer.onOpened", ex); }
            return true;
        }

        // Takes every whole frame from the buffer.
        private void frames(Conn c)
        {
            while (!c.gone && c.count >= 2)
            {
                byte b0 = c.buffer[0], b1 = c.buffer[1];
                int head = 2;
                long length = b1 & 0x7F;
                if (length == 126)
                {
                    if (c.count < 4) return;
                    length = (c.buffer[2] << 8) | c.buffer[3];
                    head = 4;
                }
                else if (length == 127)
                {
                    if (c.count < 10) return;
                    length = 0;
                    for (int i = 2; i < 10; i++) length = (length << 8) | c.buffer[i];
                    head = 10;
                }
                bool masked = (b1 & 0x80) != 0;
                if (masked) head += 4;
                if (length < 0 || length > int.MaxValue - head)
                {
                    finish(c, "frame too big", status(1009), true);
                    return;
                }
                if (c.count < head + length) return;
                byte[] payload = new byte[length];
                Buffer.BlockCopy(c.buffer, head, payload, 0, (int)length);
                if (masked)
                    for (int i = 0; i < payload.Length; i++) payload[i] ^= c.buffer[head - 4 + (i & 3)];
                c.consume(head + (int)length);
                int opcode = b0 & 0x0F;
                bool fin = (b0 & 0x80) != 0;
                if (opcode <= 0x2) // continuation, text or binary data
                {
                    if (opcode != 0x0) { c.message.SetLength(0); c.messageOpcode = opcode; }
                    c.message.Write(payload, 0, payload.Length);
                    if (!fin || c.messageOpcode != 0x1) continue; // only whole text messages are delivered
                    string text = Encoding.UTF8.GetString(c.message.GetBuffer(), 0, (int)c.message.Length);
                    c.message.SetLength(0);
                    try { onMessage?.Invoke(c.socket, text); }
                    catch (Exception ex) { onException?.Invoke("CPLLCWSServer.onMessage", ex); }
                }
                else if (opcode == 0x8)
                {
                    string why = payload.Length > 2 ? Encoding.UTF8.GetString(payload, 2, payload.Length - 2) : string.Empty;
                    int code = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 1005;
                    finish(c, ("closed by peer " + code + " " + why).Trim(), payload.Length >= 2 ? status(code) : new byte[0], true);
                }
                else if (opcode == 0x9)
                {
                    transmit(c, frame(0xA, payload));
                }
            }
        }

        // Forgets a socket once: a close frame when one is given and it was open, onClosed if it was open, then the drop.
        private void finish(Conn c, string reason, byte[] closePayload, bool dropIt)
        {
            bool wasOpen;
            lock (sync)
            {
                if (c.gone) return;
                c.gone = true;
                wasOpen = c.open;
                c.open = false;
                Conn cur;
                if (conns.TryGetValue(c.socket, out cur) && cur == c) conns.Remove(c.socket);
            }
            if (wasOpen && closePayload != null) transmit(c, frame(0x8, closePayload));
            if (wasOpen)
            {
                onConsole?.Invoke("CPLLCWSServer.closed(" + c.socket + "): " + reason);
                try { onClosed?.Invoke(c.socket, reason); }
                catch (Exception ex) { onException?.Invoke("CPLLCWSServer.onClosed", ex); }
            }
            if (!dropIt) return;
            try { c.drop?.Invoke(); }
            catch (Exception ex) { onException?.Invoke("CPLLCWSServer.drop", ex); }
        }

        private void checkSilence()
        {
            try
            {
                int limit = SilentSeconds;
                if (limit <= 0) return;
                DateTime now = DateTime.UtcNow;
                List<Conn> quiet;
                lock (sync) quiet = conns.Values.Where(c => (now - c.lastRx).TotalSeconds >= limit).ToList();
                foreach (Conn c in quiet) finish(c, "silent for " + limit + " s", status(1001), true);
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCWSServer.checkSilence", ex);
            }
        }

        private bool transmit(Conn c, byte[] bytes)
        {
            try { return c.transmit != null && c.transmit(bytes); }
            catch (Exception ex) { onException?.Invoke("CPLLCWSServer.transmit", ex); return false; }
        }

        private Conn find(string socket)
        {
            Conn c;
            lock (sync) conns.TryGetValue(socket ?? string.Empty, out c);
            return c;
        }

        // An unmasked final frame in the shortest length form.
        private static byte[] frame(int opcode, byte[] payload)
        {
            int n = payload.Length, head = n < 126 ? 2 : n <= 0xFFFF ? 4 : 10;
            byte[] f = new byte[head + n];
            f[0] = (byte)(0x80 | opcode);
            if (n < 126) f[1] = (byte)n;
            else if (n <= 0xFFFF) { f[1] = 126; f[2] = (byte)(n >> 8); f[3] = (byte)n; }
            else { f[1] = 127; for (int i = 0; i < 8; i++) f[9 - i] = (byte)((long)n >> (8 * i)); }
            Buffer.BlockCopy(payload, 0, f, head, n);
            return f;
        }

        private static byte[] status(int code)
        {
            return new byte[] { (byte)(code >> 8), (byte)code };
        }

        private static string phrase(int code)
        {
            switch (code)
            {
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 500: return "Internal Server Error";
                case 503: return "Service Unavailable";
                default: return "Error";
            }
        }

        private sealed class Conn
        {
            public string socket;
            public string remote;
            public Func<byte[], bool> transmit;
            public Action drop;
            public DateTime lastRx;            // guarded by sync
            public bool requested;             // the HTTP request has been handled
            public bool open;                  // guarded by sync: handshake done and not yet finished
            public volatile bool gone;         // set under sync once, when the socket is forgotten
            public byte[] buffer = new byte[1024];
            public int count;
            public MemoryStream message = new MemoryStream();
            public int messageOpcode;

            public void append(byte[] bytes)
            {
                if (count + bytes.Length > buffer.Length) Array.Resize(ref buffer, Math.Max(buffer.Length * 2, count + bytes.Length));
                Buffer.BlockCopy(bytes, 0, buffer, count, bytes.Length);
                count += bytes.Length;
            }

            public void consume(int n)
            {
                Buffer.BlockCopy(buffer, n, buffer, 0, count - n);
                count -= n;
            }
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, Conn> conns = new Dictionary<string, Conn>();
        private readonly Timer silence;
    }
}
