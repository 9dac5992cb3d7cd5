/*
 * Moves items from any number of producer threads to one dedicated background thread, which hands
 * each to onDequeued in the order added. Enqueue waits while the queue holds capacity items, and
 * TryEnqueue gives up at once. Dispose stops further adds and cancels the worker, so items still
 * queued are dropped instead of being drained. Items taken while onDequeued is null are dropped,
 * so set it before enqueuing.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Bounded producer/consumer queue; one background worker hands items in order to onDequeued.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;

        private readonly BlockingCollection<T> items;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Volatile so that producer threads see a Dispose made on another thread.
        /// </summary>
        private volatile bool disposed;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            items = new BlockingCollection<T>(capacity);
            var worker = new Thread(Run)
            {
                Name = name,
                Priority = priority,
                IsBackground = true
            };
            worker.Start();
        }

        /// <summary>Adds the item, waiting for room when the queue is full.</summary>
        public void Enqueue(T item)
        {
            if (disposed)
            {
                return;
            }
            try
            {
                // Blocks while full; the token lets Dispose wake a waiting producer, and the
                // catches cover that cancellation and an Add arriving after CompleteAdding.
                items.Add(item, cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>Adds the item; returns false when the queue is full or disposed.</summary>
        public bool TryEnqueue(T item)
        {
            if (disposed)
            {
                return false;
            }
            try
            {
                // Without a timeout TryAdd returns false at once when full.
                return items.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Drops all queued items.</summary>
        public void Clear()
        {
            T dropped;
            while (items.TryTake(out dropped))
            {
            }
        }

        /// <summary>Stops the worker; items still queued are dropped.</summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            items.CompleteAdding();
            // Cancelling after CompleteAdding ends the consuming loop at once rather than letting
            // it finish the remaining items.
            cts.Cancel();
        }

        private void Run()
        {
            try
            {
                foreach (T item in items.GetConsumingEnumerable(cts.Token))
                {
                    try
                    {
                        // Every handler exception is swallowed, so one failing item is lost but
                        // the worker keeps running.
                        onDequeued?.Invoke(item);
                    }
                    catch
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
