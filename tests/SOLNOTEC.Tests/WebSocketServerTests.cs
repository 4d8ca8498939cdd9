/*
 * Tests of the WebSocket server: the upgrade rules and framing through raw bytes fed to
 * CPLLCWSServer, and a real ClientWebSocket over SOLNOTECTcpListener on loopback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class WebSocketServerTests
    {
        private const string Request = "GET /ocpp/CP1 HTTP/1.1\r\nhost: x\r\nupgrade: websocket\r\nCONNECTION: Upgrade\r\n"
            + "sec-websocket-key: dGhlIHNhbXBsZSBub25jZQ==\r\nSEC-WEBSOCKET-PROTOCOL: ocpp2.0, ocpp1.6, ocpp2.0.1\r\nSec-WebSocket-Version: 13\r\n\r\n";

        /// <summary>
        /// Test harness that wires every server callback to a record: Out keeps each byte array the
        /// server sends, Events keeps open, message and close notices in order, and Dropped is set
        /// when the server asks to drop the connection.
        /// </summary>
        private sealed class Raw
        {
            public readonly CPLLCWSServer Server = new CPLLCWSServer();
            public readonly List<byte[]> Out = new List<byte[]>();
            public readonly List<string> Events = new List<string>();
            /// <summary>
            /// Volatile because the silent-socket test polls it from its own task while the server
            /// may set it elsewhere.
            /// </summary>
            public volatile bool Dropped;
            public string Path;
            public Dictionary<string, string> Headers;

            public Raw(int status = 101)
            {
                Server.SubProtocols.Add("ocpp2.0.1");
                Server.SubProtocols.Add("ocpp1.6");
                // The status given to the constructor is what the upgrade callback answers, so 101
                // accepts the handshake and any other value refuses it.
                Server.onUpgrade = (s, p, h) => { Path = p; Headers = h; return status; };
                Server.onOpened = (s, p, r) => Events.Add("open " + p + " " + r);
                Server.onMessage = (s, t) => Events.Add("msg " + t);
                Server.onClosed = (s, r) => Events.Add("closed " + r);
                // The send delegate locks Out and always reports success, so every frame the
                // server writes is captured in order.
                Server.Open("s", "10.0.0.9:4000", b => { lock (Out) Out.Add(b); return true; }, () => Dropped = true);
            }

            public void Feed(params byte[][] chunks) { foreach (byte[] c in chunks) Server.Receive("s", c); }
        }

        private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        // A masked client frame in the shortest length form.
        private static byte[] Masked(int opcode, bool fin, byte[] payload)
        {
            int n = payload.Length;
            List<byte> f = new List<byte> { (byte)((fin ? 0x80 : 0) | opcode) };
            // The second byte carries the mask bit 0x80 with the length, so 0xFE is 126 with the
            // mask bit and is followed by a 16-bit big-endian length, and 0xFF is 127 followed by
            // a 64-bit one; 300 bytes gives 0xFE, 0x01, 0x2C.
            if (n < 126) f.Add((byte)(0x80 | n));
            else if (n <= 0xFFFF) f.AddRange(new byte[] { 0xFE, (byte)(n >> 8), (byte)n });
            else { f.Add(0xFF); for (int i = 7; i >= 0; i--) f.Add((byte)((long)n >> (8 * i))); }
            byte[] mask = { 0x11, 0x22, 0x33, 0x44 };
            f.AddRange(mask);
            // Byte i of the payload is XORed with mask byte i mod 4, which is what the server must
            // undo.
            f.AddRange(payload.Select((b, i) => (byte)(b ^ mask[i & 3])));
            return f.ToArray();
        }

        [Fact]
        public void Upgrade_SplitAcrossReceives_AnyCaseHeaders_PicksFirstSupportedProtocol_FrameAfterHeader()
        {
            Raw raw = new Raw();
            byte[] all = Ascii(Request).Concat(Masked(0x1, true, Ascii("hi"))).ToArray();
            // The header arrives in three pieces and the last piece also holds the whole frame, so
            // the server must find the end of the header inside a receive and go on to read the
            // frame from the same bytes.
            int cut = Request.Length - 2; // inside the blank line that ends the header
            raw.Feed(all.Take(20).ToArray(), all.Skip(20).Take(cut - 20).ToArray());
            // Nothing is answered while the blank line that ends the header is still incomplete.
            Assert.Empty(raw.Out);
            raw.Feed(all.Skip(cut).ToArray());

            Assert.Equal("/ocpp/CP1", raw.Path);
            // The request sent this header in upper case, so looking it up by its usual casing
            // checks that header names are matched without regard to case.
            Assert.Equal("ocpp2.0, ocpp1.6, ocpp2.0.1", raw.Headers["Sec-WebSocket-Protocol"]);
            string answer = Encoding.ASCII.GetString(raw.Out.Single());
            Assert.StartsWith("HTTP/1.1 101 ", answer);
            Assert.Contains("\r\nSec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=\r\n", answer); // RFC 6455 sample key
            // The client lists ocpp2.0, ocpp1.6, ocpp2.0.1, and ocpp1.6 is expected even though
            // the server registered ocpp2.0.1 first, so the client's order decides.
            Assert.Contains("\r\nSec-WebSocket-Protocol: ocpp1.6\r\n", answer);
            Assert.EndsWith("\r\n\r\n", answer);
            Assert.Equal(new[] { "open /ocpp/CP1 10.0.0.9:4000", "msg hi" }, raw.Events);
        }

        [Fact]
        public void Refused_Upgrade_AnswersThatStatus_AndDrops()
        {
            Raw raw = new Raw(404);
            raw.Feed(Ascii(Request));
            // A refused upgrade gets a plain HTTP answer with that status and reason, no open
            // event, and a later Send on that socket fails.
            Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", Encoding.ASCII.GetString(raw.Out.Single()));
            Assert.True(raw.Dropped);
            Assert.Empty(raw.Events);
            Assert.False(raw.Server.Send("s", "x"));
        }

        [Fact]
        public void Frames_AllLengthForms_FragmentsReassembled_PingBetweenFragmentsAnswered()
        {
            Raw raw = new Raw();
            raw.Feed(Ascii(Request));
            string mid = new string('m', 300), tail = new string('t', 70000);
            // A text frame without FIN starts a message, a ping arrives between its fragments, and
            // two continuation frames of 300 and 70000 bytes need the 16-bit and 64-bit length
            // forms.
            raw.Feed(Masked(0x1, false, Ascii("ab")), Masked(0x9, true, Ascii("hi")), Masked(0x0, false, Ascii(mid)));
            byte[] last = Masked(0x0, true, Ascii(tail));
            // The first five bytes are the opcode, the 127 length marker and three bytes of the
            // eight-byte length.
            raw.Feed(last.Take(5).ToArray(), last.Skip(5).ToArray()); // the 64-bit length itself split
            // Out[0] is the 101 answer; the pong is 0x8A (FIN with opcode 0xA), unmasked, and
            // carries the ping's payload.
            Assert.Equal(new byte[] { 0x8A, 2, (byte)'h', (byte)'i' }, raw.Out[1]);
            Assert.Equal("msg ab" + mid + tail, raw.Events.Last());

            Assert.True(raw.Server.Send("s", "ok"));
            Assert.True(raw.Server.Send("s", mid));
            Assert.True(raw.Server.Send("s", tail));
            Assert.Equal(new byte[] { 0x81, 2, (byte)'o', (byte)'k' }, raw.Out[2]);
            // Server frames are unmasked, so 0x81 is FIN with text and the 300-byte frame has a
            // four-byte header: 4 + 300 = 304.
            Assert.Equal(new byte[] { 0x81, 126, 300 >> 8, 300 & 0xFF }, raw.Out[3].Take(4));
            Assert.Equal(304, raw.Out[3].Length);
            Assert.Equal(new byte[] { 0x81, 127, 0, 0, 0, 0, 0, 1, 0x11, 0x70 }, raw.Out[4].Take(10)); // 70000 = 0x11170
            Assert.Equal(tail, Encoding.ASCII.GetString(raw.Out[4], 10, 70000));
        }

        [Fact]
        public async Task Silent_Socket_IsClosed()
        {
            Raw raw = new Raw();
            // With a one-second limit, the loop below waits up to 50 × 100 ms for the server to
            // give up on a socket that sends nothing.
            raw.Server.SilentSeconds = 1;
            raw.Feed(Ascii(Request));
            for (int i = 0; i < 50 && !raw.Dropped; i++) await Task.Delay(100);
            Assert.True(raw.Dropped);
            // Before dropping, the server's last frame starts with 0x88, FIN with the close
            // opcode.
            Assert.Equal(0x88, raw.Out.Last()[0]);
            Assert.StartsWith("closed silent", raw.Events.Last());
            raw.Server.Dispose();
        }

        [Fact]
        public async Task Loopback_ClientWebSocket_WholeAndFragmentedMessages_ThenClose()
        {
            int port = TestCharger.FreePort();

            using SOLNOTECTcpListener listener = new SOLNOTECTcpListener { multiClient = true };
            using CPLLCWSServer server = new CPLLCWSServer();
            server.SubProtocols.Add("ocpp1.6");
            server.onUpgrade = (s, p, h) => 101;
            server.onMessage = (s, t) => server.Send(s, t);
            // Continuations run asynchronously so the awaiting test code does not run inline
            // inside the server's close callback.
            TaskCompletionSource<string> closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            string socket = null;
            server.onOpened = (s, p, r) => socket = s;
            server.onClosed = (s, r) => closed.TrySetResult(r);
            int disconnected = 0;
            // Each listener client id serves as both the socket id and the remote name, and the
            // server's send and drop go back through the listener.
            listener.onClientConnected = id => server.Open(id, id, d => listener.Send(id, d), () => listener.Drop(id));
            listener.onClientRx = (id, b) => server.Receive(id, b);
            // Disconnects are counted so the end of the test can check that exactly one arrives.
            listener.onClientDisconnected = id => { Interlocked.Increment(ref disconnected); server.Lost(id); };
            Assert.True(listener.Link(port));

            using ClientWebSocket ws = new ClientWebSocket();
            ws.Options.AddSubProtocol("ocpp1.6");
            await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ocpp/CP1"), CancellationToken.None);
            Assert.Equal("ocpp1.6", ws.SubProtocol);

            // 65536 is above 0xFFFF, so this message needs the 64-bit length form and comes back
            // through the echo handler.
            string big = new string('x', 65536);
            await ws.SendAsync(Encoding.UTF8.GetBytes(big), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal(big, await receive(ws));
            await ws.SendAsync(Encoding.UTF8.GetBytes("[2,"), WebSocketMessageType.Text, false, CancellationToken.None);
            // The second fragment holds the two-byte UTF-8 é, so the server must join fragments
            // before decoding the text.
            await ws.SendAsync(Encoding.UTF8.GetBytes("\"é\"]"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal("[2,\"é\"]", await receive(ws));

            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            Assert.Equal(WebSocketCloseStatus.NormalClosure, ws.CloseStatus);
            Assert.Contains("bye", await closed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            // After the close handshake, Send on the old socket id reports failure.
            Assert.False(server.Send(socket, "late"));
            for (int i = 0; i < 50 && Volatile.Read(ref disconnected) == 0; i++) await Task.Delay(100);
            // An extra pause after the first disconnect lets any second one show up before the
            // count is checked.
            await Task.Delay(200);
            Assert.Equal(1, Volatile.Read(ref disconnected));
        }

        /// <summary>
        /// Reads into a 4096-byte buffer until EndOfMessage, with each read limited to five
        /// seconds, and decodes UTF-8 only after all pieces are joined so a character split across
        /// reads stays whole.
        /// </summary>
        private static async Task<string> receive(ClientWebSocket ws)
        {
            MemoryStream m = new MemoryStream();
            byte[] buffer = new byte[4096];
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
                m.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage);
            return Encoding.UTF8.GetString(m.ToArray());
        }
    }
}
