/*
 * The debug logger of a driver: once started, every message given to Log goes to displayMessage;
 * while stopped, or before it is first started, messages are dropped.
 */
using System;

namespace SOLNOTEC.Support
{
    public class SOLNOTECLogger
    {
        // Where the messages go while the logger runs
        public Action<string> displayMessage;

        private volatile bool running;

        public void Start()
        {
            running = true;
        }

        public void Stop()
        {
            running = false;
        }

        public void Log(string message)
        {
            if (!running) return;
            displayMessage?.Invoke(message);
        }
    }
}
