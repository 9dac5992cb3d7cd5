using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls back after the given seconds (and every period after that when repeating); with
    /// immediate it also calls back once at start.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action callback;
        private readonly Timer timer;
        private volatile bool disposed;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediate)
        {
            this.callback = callback;
            var period = TimeSpan.FromSeconds(seconds);
            if (immediate)
            {
                ThreadPool.QueueUserWorkItem(_ => Fire());
            }
            timer = new Timer(_ => Fire(), null, period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
        }

        private void Fire()
        {
            if (disposed)
            {
                return;
            }
            try
            {
                callback?.Invoke();
            }
            catch
            {
            }
        }
    }
}
