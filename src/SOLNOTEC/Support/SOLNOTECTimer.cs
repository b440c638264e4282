/*
 * Wraps System.Timers.Timer with an interval given in seconds and starts it at construction. It
 * fires once, or repeatedly with autoReset, on a thread-pool thread. One constructor calls a fixed
 * delegate; the other reads onTimedout at each tick, so handlers attached after construction still
 * run.
 */
using System;
using System.Timers;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        
        public Action onTimedout;

        public SOLNOTECTimer(onElapsed callback, double seconds, bool autoReset = false)
        {
            // Seconds are converted to milliseconds; zero or a negative value makes the Timer
            // constructor throw.
            _timer = new Timer(seconds * 1000);
            _timer.Enabled = true;
            _timer.AutoReset = autoReset;
            _timer.Elapsed += (s, a) =>
            {
                if (callback == null) return;
                callback();
            };
            _timer.Start();
        }
        
        public SOLNOTECTimer(double seconds, bool autoReset = false)
        {
            _timer = new Timer(seconds * 1000);
            _timer.Enabled = true;
            _timer.AutoReset = autoReset;
            _timer.Elapsed += (s, a) =>
            {
                if (onTimedout == null) return;
                onTimedout();
            };
            _timer.Start();
        }

        private Timer _timer { get; set; }

        public void Dispose()
        {
            if (_timer != null) _timer.Stop();
            if (_timer != null) _timer.Dispose();
        }

        public delegate void onElapsed();
    }
}
