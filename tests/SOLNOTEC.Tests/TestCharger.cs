/*
 * Test helpers: TestCharger plays an OCPP 1.6 charge point over a ClientWebSocket, Wait polls a
 * condition until it holds, and AppFolder points SOLNOTEC_APP_FOLDER at a fresh temporary folder.
 * Connect starts a background receive loop. The loop records and answers each Call the central
 * sends and completes the pending Call whose message id matches a reply. Test code and the loop
 * both send, so every write goes through one semaphore. Calls and Answer are shared with the loop
 * under lock(Calls).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Tests
{
    // A charger on loopback: sends Calls and awaits their results, records the central's Calls and answers them Accepted, or with the status Answer gives their action
    public sealed class TestCharger : IDisposable
    {
        public readonly ClientWebSocket Socket = new ClientWebSocket();
        public readonly List<JArray> Calls = new List<JArray>();
        public readonly Dictionary<string, string> Answer = new Dictionary<string, string>();
        /// <summary>
        /// Pending Calls by message id. They are resolved by the receive loop.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<JArray>> waiting = new Dictionary<string, TaskCompletionSource<JArray>>();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private int next;

        /// <summary>
        /// Binding port 0 lets the OS pick a free port. The port is released before returning, so
        /// it is free only at that moment.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static async Task<TestCharger> Connect(int port, string path, string protocol = "ocpp1.6", string password = null)
        {
            var c = new TestCharger();
            c.Socket.Options.AddSubProtocol(protocol);
            // Basic authorization with the user name cp and the given password.
            if (password != null) c.Socket.Options.SetRequestHeader("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("cp:" + password)));
            // The connect is cancelled if it takes more than 5 s.
            await c.Socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}{path}"), new CancellationTokenSource(5000).Token);
            // The receive loop runs in the background and is never awaited. It ends when the
            // socket closes or fails.
            _ = Task.Run(c.receive);
            return c;
        }

        public async Task<JArray> Call(string action, JObject payload)
        {
            // Message ids run t1, t2 and so on. Interlocked keeps them unique across threads.
            string mid = "t" + Interlocked.Increment(ref next);
            // Continuations run asynchronously, so the awaiting test never runs inside the receive
            // loop and stalls it.
            var done = new TaskCompletionSource<JArray>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so a reply that comes back at once still
            // finds it.
            lock (waiting) waiting[mid] = done;
            await Send(new JArray { 2, mid, action, payload }.ToString(Newtonsoft.Json.Formatting.None));
            // Throws TimeoutException after 5 s with no reply. The entry then stays in waiting.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        public async Task Send(string text)
        {
            // ClientWebSocket allows only one send at a time. The semaphore queues the test's
            // Calls and the loop's answers.
            await sending.WaitAsync();
            try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
        }

        // The central's Call of that action whose payload passes the test, waiting up to 5 s
        public JObject WaitCall(string action, Func<JObject, bool> test = null)
        {
            JObject found = null;
            // Throws a TimeoutException naming the action if no matching Call arrives in time.
            Wait.Until(() => (found = Sent(action).FirstOrDefault(p => test == null || test(p))) != null, action);
            return found;
        }

        public List<JObject> Sent(string action)
        {
            // A copy is taken inside the lock, so callers can enumerate it while the loop adds
            // more.
            lock (Calls) return Calls.Where(f => (string)f[2] == action).Select(f => (JObject)f[3]).ToList();
        }

        private async Task receive()
        {
            // A 64 KiB buffer. Longer messages are read in pieces and joined in the MemoryStream.
            var buffer = new byte[1 << 16];
            try
            {
                while (Socket.State == WebSocketState.Open)
                {
                    var text = new MemoryStream();
                    WebSocketReceiveResult r;
                    do { r = await Socket.ReceiveAsync(buffer, CancellationToken.None); text.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    var frame = JArray.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    // Type 2 is a Call from the central. Anything else is taken as a reply to one
                    // of ours.
                    if ((int)frame[0] == 2)
                    {
                        string status;
                        // An action with no entry in Answer is answered Accepted.
                        lock (Calls) { Calls.Add(frame); if (!Answer.TryGetValue((string)frame[2], out status)) status = "Accepted"; }
                        await Send(new JArray { 3, frame[1], new JObject { { "status", status } } }.ToString(Newtonsoft.Json.Formatting.None));
                        continue;
                    }
                    TaskCompletionSource<JArray> done;
                    // Results and errors both resolve the pending Call by id. Replies with unknown
                    // ids are dropped.
                    lock (waiting) waiting.Remove((string)frame[1], out done);
                    done?.TrySetResult(frame);
                }
            }
            catch (WebSocketException) { }
        }

        /// <summary>
        /// Disposing skips the close handshake, so the other side sees the connection drop.
        /// </summary>
        public void Dispose() { Socket.Dispose(); }
    }

    public static class Wait
    {
        /// <summary>
        /// Checks the test at least once and then every 20 ms, and throws TimeoutException naming
        /// what was awaited once ms has passed.
        /// </summary>
        public static void Until(Func<bool> test, string what, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!test())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
                Thread.Sleep(20);
            }
        }
    }

    // Gives each test its own application folder
    public sealed class AppFolder : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's folder apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid().ToString("N"));

        public AppFolder()
        {
            Directory.CreateDirectory(Path.Combine(Root, "user"));
            // The variable is process-wide and is cleared again in Dispose.
            Environment.SetEnvironmentVariable("SOLNOTEC_APP_FOLDER", Root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SOLNOTEC_APP_FOLDER", null);
            // An IOException while deleting is swallowed, so a file still held open does not fail
            // the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
