/*
 * A flag that is set while a given file exists in a subfolder of the application folder. The file
 * is checked once in Start and then every second on a background timer; each change of state is
 * raised through onChanged, and a failed check is reported through onException.
 */
using System;
using System.IO;
using System.Threading;

using Crestron.SimplSharp.CrestronIO;

namespace SOLNOTEC.Support
{
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        // True while the file exists
        public bool isSet { get; private set; }

        private readonly string folder;
        private readonly string name;
        private readonly object gate = new object();
        private Timer timer;
        private bool disposed;

        // Watch the file name in the subfolder folder of the application folder
        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        // Check the file now, then every second
        public void Start()
        {
            check(null);
            timer = new Timer(check, null, 1000, 1000);
        }

        public void Dispose()
        {
            lock (gate)
            {
                disposed = true;
            }
            timer?.Dispose();
        }

        // Read the state of the file and raise onChanged when it differs from the last one
        private void check(object state)
        {
            bool changed;
            bool present = false;
            lock (gate)
            {
                if (disposed) return;
                try
                {
                    present = File.Exists(Path.Combine(ApplicationFolder.Sub(folder), name));
                }
                catch (Exception ex)
                {
                    onException?.Invoke("FileFlag " + name, ex);
                    return;
                }
                changed = present != isSet;
                isSet = present;
            }

            if (changed) onChanged?.Invoke(present);
        }
    }
}
