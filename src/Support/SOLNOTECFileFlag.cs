/*
 * Reports when one file appears or disappears. After Start reads the current state, two sources
 * feed Check: FileSystemWatcher events for the file name and a timer firing every second. Check
 * holds the sync lock while it first lets Watch create or drop the watcher to match whether the
 * folder exists, then compares File.Exists with the cached flag and calls onChanged only when they
 * differ. Dispose takes the same lock, so once it returns, neither Start nor Check does anything
 * further.
 */
using System;
using System.IO;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Tracks whether the file folder/name exists, through a FileSystemWatcher plus a 1 s poll
    /// (the poll also covers a folder that is created later).
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        /// <summary>
        /// Called with sync held, either from Start on the caller's thread or from Check on a timer
        /// or watcher thread.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly object sync = new object();
        private readonly string folder;
        private readonly string name;
        private readonly string path;
        private FileSystemWatcher watcher;
        private Timer poll;
        /// <summary>
        /// Written only under sync; volatile so that isSet can read it without the lock.
        /// </summary>
        private volatile bool set;
        private bool disposed;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
            path = Path.Combine(folder, name);
        }

        public bool isSet => set;

        /// <summary>Reads the current state, calls onChanged(true) when the file is there, and starts watching.</summary>
        public void Start()
        {
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                set = File.Exists(path);
                Watch();
                poll = new Timer(_ => Check(), null, 1000, 1000);
                // Only a present file is announced at start; an absent one raises nothing until it
                // appears.
                if (set)
                {
                    onChanged?.Invoke(true);
                }
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                poll?.Dispose();
                poll = null;
                watcher?.Dispose();
                watcher = null;
            }
        }

        /// <summary>Creates the watcher when the folder exists, and drops it when the folder went away.</summary>
        private void Watch()
        {
            try
            {
                bool exists = Directory.Exists(folder);
                // Runs on every Check, so a folder deleted later loses its watcher and a folder
                // created later gets one on the next poll.
                if (watcher != null && !exists)
                {
                    watcher.Dispose();
                    watcher = null;
                }
                else if (watcher == null && exists)
                {
                    watcher = new FileSystemWatcher(folder, name);
                    watcher.Created += (s, e) => Check();
                    watcher.Deleted += (s, e) => Check();
                    watcher.Renamed += (s, e) => Check();
                    watcher.Error += (s, e) => Check();
                    watcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception ex)
            {
                Report("SOLNOTECFileFlag.Watch", ex);
            }
        }

        /// <summary>
        /// A duplicate event, or a timer tick after a watcher event, finds now equal to set and
        /// returns, so each change is reported once.
        /// </summary>
        private void Check()
        {
            try
            {
                lock (sync)
                {
                    if (disposed)
                    {
                        return;
                    }
                    Watch();
                    bool now = File.Exists(path);
                    if (now == set)
                    {
                        return;
                    }
                    set = now;
                    onChanged?.Invoke(now);
                }
            }
            catch (Exception ex)
            {
                Report("SOLNOTECFileFlag.Check", ex);
            }
        }

        /// <summary>
        /// Exceptions from onException itself are dropped so they never escape a timer or watcher
        /// thread.
        /// </summary>
        private void Report(string message, Exception ex)
        {
            try
            {
                onException?.Invoke(message, ex);
            }
            catch
            {
            }
        }
    }
}
