/*
 * Decides whether debug output for one driver is on and starts its logger when it turns on. The
 * state is the OR of three sources: the atStart flag fixed at construction, two file flags in the
 * user folder, and an optional alsoOn predicate polled on a timer. One file flag is named after
 * the calling assembly and the other uses the fixed name DriverLogs. Every change passes through
 * refresh, which recomputes the state, prints it to the console and raises onChanged. Start must
 * run after alsoOn is assigned, because it checks alsoOn once to decide whether to create the
 * poller.
 */
using System;
using System.Reflection;

using Crestron.SimplSharp;

using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    // Debug switch for a driver: on while atStart is set, while either sentinel file is present in the
    // user folder, or while the caller's alsoOn predicate returns true; switching on starts the logger
    public class SOLNOTECDebugSwitch : IDisposable
    {
        // The driver version
        public string driverVersion
        {
            get { return version; }
        }

        // Setters / Getters
        public SOLNOTECLogger Logger { get; private set; } = new SOLNOTECLogger();
        public bool isOn { get { return debugOn; } }
        private void setLogger(SOLNOTECLogger value) { Logger = value; }
        private void setOn(bool value) { debugOn = value; }
        private void setDriverVersion(string value) { version = value; }

        // Constructor for the debug switch, pass the calling assembly and the module name to include in the console messages, and whether to start up the driver
        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            // Logging starts at once when atStart is true, before Start is called; Start is still
            // needed for the file flags and polling.
            callerAssembly = assembly;
            moduleName = module;
            alwaysOn = atStart;

            setOn(atStart);
            if (isOn) startLogging();
        }

        // Users / delegated actions
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public Func<bool> alsoOn;

        // Setters / Getters
        private bool debugOn;
        private Assembly callerAssembly;
        private string moduleName;
        private bool alwaysOn;
        private string version = "";
        private SOLNOTECFileFlag driverFlag;
        private SOLNOTECFileFlag sharedFlag;
        private SOLNOTECPolling poller;
        private bool callerOn;
        private bool disposed;

        // Lock for switching on and off
        private object syncRoot = new object();

        // Enable the debug switch by watching the sentinel files
        public void Start()
        {
            var assemblyName = callerAssembly.GetName().Name;

            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(callerAssembly));

            onConsole?.Invoke("DebugSwitch Start " + assemblyName);

            if (alwaysOn == true)
            {
                CrestronConsole.PrintLine(moduleName + " " + driverVersion + " up. This message shows because atStart is true.");
            }

            driverFlag = new SOLNOTECFileFlag("user", assemblyName);
            // Every switch built on this class watches this same fixed-name flag.
            sharedFlag = new SOLNOTECFileFlag("user", "DriverLogs");

            foreach (var flag in new[] { driverFlag, sharedFlag })
            {
                flag.onException = flagException;
                flag.onChanged = flagChanged;
                flag.Start();
            }

            if (alsoOn == null) return;

            poller = new SOLNOTECPolling();
            poller.lowPriority = false;
            poller.onException = pollException;
            poller.onTimedout = pollCaller;
            poller.Start(30);

            // Checks the predicate once now instead of waiting for the first poll.
            pollCaller();
        }

        // Poll the caller's predicate
        private void pollCaller()
        {
            if (disposed) return;

            var on = false;

            // A predicate that throws is reported and counted as off.
            try { on = alsoOn?.Invoke() ?? false; }
            catch (Exception ex) { onException?.Invoke("alsoOn", ex); }

            // refresh runs only when the predicate's answer changes.
            if (on == callerOn) return;

            callerOn = on;
            refresh();
        }

        // Library users
        public void Dispose()
        {
            onConsole?.Invoke("DebugSwitch Dispose");

            // Set first so that later pollCaller and refresh calls return early.
            disposed = true;

            poller?.Dispose();

            driverFlag?.Dispose();
            sharedFlag?.Dispose();

            // Dispose is the only place the logger is stopped; turning debug off leaves it
            // running.
            Logger?.Stop();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void refresh()
        {
            onConsole?.Invoke("DebugSwitch Refresh");

            if (disposed) return;

            bool on;
            lock (syncRoot)
            {
                // atStart keeps the switch on for good; otherwise any one source is enough.
                on = alwaysOn || callerOn || (driverFlag?.isSet == true || sharedFlag?.isSet == true);
                if (on == isOn) return;

                // Printed only on an actual change, since equal states return above.
                CrestronConsole.PrintLine(moduleName + " " + driverVersion + " debug" + (on ? " up." : " stopped."));
                setOn(on);

                if (on) startLogging();
            }

            // Invoked outside the lock with the new state.
            onChanged?.Invoke(on);
        }

        // Start the logs up
        private void startLogging()
        {
            Logger.Start();

            // A displayMessage already set by the caller is kept; otherwise messages go to the
            // console prefixed with the module name.
            if (Logger.displayMessage == null) Logger.displayMessage = printMessage;
        }
        private void flagException(string where, Exception ex)
        {
            onException?.Invoke(where, ex);
        }

        private void flagChanged(bool isSet)
        {
            refresh();
        }
        private void pollException(string where, Exception ex)
        {
            onException?.Invoke(where, ex);
        }
        private void printMessage(string message)
        {
            CrestronConsole.PrintLine(moduleName + " " + message);
        }
    }
}
