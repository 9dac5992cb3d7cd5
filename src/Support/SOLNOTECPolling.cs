/*
 * Runs onTimedout on a dedicated thread at a fixed interval. Run waits on the stop event with the
 * interval as its timeout: a timeout leads to a callback, and a signal from Dispose ends the loop
 * and the thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every given number of seconds on a background thread until disposed.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public bool lowPriority;
        public Action<string, Exception> onException;
        public Action onTimedout;

        /// <summary>
        /// Manual reset, so once Dispose sets it, every later wait returns at once.
        /// </summary>
        private readonly ManualResetEvent stop = new ManualResetEvent(false);

        /// <summary>The first call comes after one interval, not at once.</summary>
        public void Start(int seconds)
        {
            var thread = new Thread(() => Run(seconds))
            {
                Name = "SOLNOTECPolling",
                IsBackground = true,
                Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal
            };
            thread.Start();
        }

        public void Dispose()
        {
            stop.Set();
        }

        private void Run(int seconds)
        {
            // The wait starts after the callback returns, so a 3 s callback with a 5 s interval
            // gives one call every 8 s.
            while (!stop.WaitOne(TimeSpan.FromSeconds(seconds)))
            {
                try
                {
                    onTimedout?.Invoke();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // An exception from the handler is dropped, so the loop keeps running.
                        onException?.Invoke("SOLNOTECPolling.onTimedout", ex);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
