/*
 * Calls a callback on a background thread (System.Threading.Timer) every period until disposed,
 * or only once when repeat is false. The startNow flag makes the first call at once instead of
 * after one period. An exception thrown by the callback is swallowed, so the timer keeps running.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        // startNow: the first call comes at once instead of after the first period.
        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool startNow)
        {
            this.callback = callback;
            long period = (long)(seconds * 1000d);
            timer = new Timer(tick, null, startNow ? 0L : period, repeat ? period : Timeout.Infinite);
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
        }

        private void tick(object state)
        {
            if (disposed) return;
            try { callback?.Invoke(); }
            catch { } // no console here: the callback reports its own faults
        }

        private readonly Action callback;
        private readonly Timer timer;
        private volatile bool disposed;
    }
}
