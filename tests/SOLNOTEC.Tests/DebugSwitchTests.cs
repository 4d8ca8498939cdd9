/*
 * Tests of the debug switch rules: either file flag in the user folder turns it on and deleting the
 * file turns it off; the alsoOn predicate turns it on; a throwing predicate is reported and counts
 * as off. Each test runs in its own temporary application folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

using SOLNOTEC.License;
using Xunit;

namespace SOLNOTEC.Tests
{
    [Collection("AppFolder")]
    public class DebugSwitchTests : IDisposable
    {
        private readonly AppFolder folder = new AppFolder();
        private readonly ConcurrentQueue<bool> changes = new ConcurrentQueue<bool>();
        private readonly SOLNOTECDebugSwitch debug;

        public DebugSwitchTests()
        {
            debug = new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), "Test", false);
            debug.onChanged = changes.Enqueue;
        }

        public void Dispose()
        {
            debug.Dispose();
            folder.Dispose();
        }

        [Theory]
        [InlineData(true, false)]   // flag named after the assembly, created once running
        [InlineData(false, true)]   // shared DriverLogs flag, already there at Start
        public void FlagFileTurnsOnWhilePresent(bool namedAfterAssembly, bool beforeStart)
        {
            var name = namedAfterAssembly ? Assembly.GetExecutingAssembly().GetName().Name : "DriverLogs";
            var file = Path.Combine(folder.Root, "user", name);

            if (beforeStart) File.WriteAllText(file, "");
            debug.Start();
            if (!beforeStart) File.WriteAllText(file, "");

            Wait.Until(() => debug.isOn, "on");
            File.Delete(file);
            Wait.Until(() => !debug.isOn, "off");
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
