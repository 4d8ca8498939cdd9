/*
 * Tests of the debug switch rules: either file flag in the user folder turns it on and deleting the
 * file turns it off; the alsoOn predicate turns it on; a throwing predicate is reported and counts
 * as off. Each test runs in its own temporary application folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;

using Crestron.SimplSharp.CrestronIO;
using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    [Collection("AppFolder")]
    public class DebugSwitchTests : IDisposable
    {
        private readonly string savedFolder = Environment.GetEnvironmentVariable(ApplicationFolder.Variable);
        private readonly string root = Path.Combine(Path.GetTempPath(), "dbgswitch-" + Guid.NewGuid().ToString("N"));
        private readonly ConcurrentQueue<bool> changes = new ConcurrentQueue<bool>();
        private readonly SOLNOTECDebugSwitch debug;

        public DebugSwitchTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "user"));
            Environment.SetEnvironmentVariable(ApplicationFolder.Variable, root);
            debug = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "Test", false);
            debug.onChanged = changes.Enqueue;
        }

        public void Dispose()
        {
            debug.Dispose();
            Environment.SetEnvironmentVariable(ApplicationFolder.Variable, savedFolder);
            Directory.Delete(root, true);
        }

        // Polls the condition for up to 5 seconds
        private static bool waitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Theory]
        [InlineData(true, false)]   // flag named after the assembly, created once running
        [InlineData(false, true)]   // shared DriverLogs flag, already there at Start
        public void FlagFileTurnsOnWhilePresent(bool namedAfterAssembly, bool beforeStart)
        {
            var name = namedAfterAssembly ? Assembly.GetExecutingAssembly().GetName().Name : "DriverLogs";
            var file = Path.Combine(root, "user", name);

            if (beforeStart) File.WriteAllText(file, "");
            debug.Start();
            if (!beforeStart) File.WriteAllText(file, "");

            Assert.True(waitFor(() => debug.isOn));
            File.Delete(file);
            Assert.True(waitFor(() => !debug.isOn));
            Assert.Equal(new[] { true, false }, changes.ToArray());
        }

        [Fact]
        public void PredicateTurnsOn()
        {
            debug.alsoOn = () => true;
            debug.Start();

            Assert.True(debug.isOn);
            Assert.Equal(new[] { true }, changes.ToArray());
        }

        [Fact]
        public void ThrowingPredicateIsReportedAndOff()
        {
            var failure = new InvalidOperationException("boom");
            string reportedWhere = null;
            Exception reported = null;
            debug.onException = (where, ex) => { reportedWhere = where; reported = ex; };
            debug.alsoOn = () => throw failure;
            debug.Start();

            Assert.Equal("alsoOn", reportedWhere);
            Assert.Same(failure, reported);
            Assert.False(debug.isOn);
            Assert.Empty(changes);
        }
    }
}
