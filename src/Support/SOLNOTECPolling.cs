/*
 * A poller that calls onTimedout every given number of seconds on its own background thread until
 * it is disposed. lowPriority runs that thread below normal priority; an exception thrown by the
 * callback is passed to onException and the polling goes on.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;

        private readonly object gate = new object();
        private bool stopped;

        // Call onTimedout every seconds seconds, the first time seconds after this call
        public void Start(int seconds)
        {
            var thread = new Thread(run);
            thread.IsBackground = true;
            if (lowPriority) thread.Priority = ThreadPriority.BelowNormal;
            thread.Start(seconds * 1000);
        }

        public void Dispose()
        {
            lock (gate)
            {
                stopped = true;
                Monitor.PulseAll(gate);
            }
        }

        // Wait one period, or until disposed, then call back
        private void run(object state)
        {
            var milliseconds = (int)state;
            while (true)
            {
                lock (gate)
                {
                    if (!stopped) Monitor.Wait(gate, milliseconds);
                    if (stopped) return;
                }

                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("Polling", ex);
                }
            }
        }
    }
}
