/*
 * Provides the shared base for syncers that copy a project from a source root to a destination
 * path. SyncAsync debounces requests: it starts a waiting task that sleeps, then starts a sync
 * task only if none is running. Each task field is reset to null when its work ends, so a later
 * request can start another. Sync clears both event logs before calling the subclass's StartSync,
 * which records entries through LogEvent and AddToLastSyncEventSkippedLog. The logs and the
 * destination path sit behind locks, so readers on other threads get consistent values or copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BeldaRex
{
    public abstract class ZuProjectSyncer
    {
        public static bool? MSsyncInstalled = null;
        public Action<string> SyncEventOccured;
        public Action<string> SyncEventApplying;
        public Action<Int32> SyncProgressChanged;

        #region Shared protected and private stuff
        protected string replicaSrcRootPath;
        string _destPath;

        object destPathLocker = new object();
        object syncEventLogLocker = new object();
        List<string> lastSyncEventLog = new List<string>();
        List<string> lastSyncEventSkippedLog = new List<string>();
        object syncEventSkippedLogLocker = new object();

        public string SourcePath { get { return replicaSrcRootPath; } }
        public ZuProjectSyncer(string sourcePath, string destPath)
        {
            replicaSrcRootPath = sourcePath;
            replicaDestPath = destPath;
        }
        protected string replicaDestPath
        {
            // The lock keeps reads on the sync thread and writes from callers from interleaving.
            get { string ret; lock (destPathLocker) { ret = _destPath; } return ret; }
            set { lock (destPathLocker) { _destPath = value; } }
        }
        public string DestinationPath
        {
            get { return replicaDestPath; }
            set { replicaDestPath = value; }
        }
        /// <summary>
        /// True only from the moment the sync task is created until its continuation clears the
        /// field; the waiting delay before it does not count.
        /// </summary>
        public bool IsSyncing { get {return syncingTask != null; } }

        DateTime? waitUntilTime;
        Task waitingTask;
        Task syncingTask;
        /// <summary>
        /// For example, 30 makes SyncAsync return without effect for the next 30 minutes, and the
        /// first call after that clears the suspension.
        /// </summary>
        public void SuspendSyncingAttempts(double waitDurationMinutes)
        {
            waitUntilTime = DateTime.Now.AddMinutes(waitDurationMinutes);
        }
        public void ClearSuspendSyncingAttempts()
        {
            waitUntilTime = null;
        }
        public void SyncAsync(int millsecondwait = 0)
        {
            //if 3D is drawing on website dont worry about iis overwriting this indigenously as the whole webDir will be entirely overwritten
            if (Zu3DProject.Exists && Zu3DProject.theProject.DrawingOnActiveFrame) return; 

            // An expired suspension is reset to null, so later calls skip this check.
            if (waitUntilTime != null)
            {
                if (DateTime.Now < waitUntilTime) return; else waitUntilTime = null;
            }
            // While a wait is pending, further calls are dropped. A burst of requests within the
            // delay therefore collapses into one sync, using the delay of the first call.
            if (waitingTask == null)
            {
                waitingTask = new Task(() =>
                {
                    System.Threading.Thread.Sleep(millsecondwait);
                });
                waitingTask.ContinueWith((t) =>
                {
                    // If a sync is still running when the wait ends, this request is discarded,
                    // not queued.
                    if (syncingTask == null)
                    {
                        syncingTask = new Task(() => {
                            Sync();
                        });
                        // Clearing the field in a continuation means IsSyncing turns false even if
                        // Sync throws.
                        syncingTask.ContinueWith((tt) => { syncingTask = null; },
                            System.Threading.Tasks.TaskScheduler.Current);
                        syncingTask.Start();
                    }
                    // Cleared only after the sync decision, so a new wait can begin from here on.
                    waitingTask = null;
                },
                System.Threading.Tasks.TaskScheduler.Current);
                waitingTask.Start();
            }
        }
        /// <summary>
        /// Returns a copy, so callers can iterate over it while a running sync keeps adding
        /// entries.
        /// </summary>
        public string[] GetLastSyncEventLog() { string[] ret; lock (syncEventLogLocker) { ret = lastSyncEventLog.ToArray(); } return ret; }
        public string[] GetLastSyncEventSkippedLog() { string[] ret; lock (syncEventSkippedLogLocker) { ret = lastSyncEventSkippedLog.ToArray(); } return ret; }
        protected void AddToLastSyncEventSkippedLog(string eventmess) { lock (syncEventSkippedLogLocker) { lastSyncEventSkippedLog.Add(eventmess); } }
        protected void ClearLastSyncEventSkippedLog() { lock (syncEventSkippedLogLocker) { lastSyncEventSkippedLog.Clear(); } }

        /// <summary>
        /// Runs on the calling thread and hands back the Exception value produced by StartSync.
        /// </summary>
        public Exception Sync()
        {
            ClearLastSyncEventSkippedLog();
            // Assigns a new list under the same lock LogEvent uses, so no entry from the previous
            // run leaks in.
            lock (syncEventLogLocker) { lastSyncEventLog = new List<string>(); }
            var ret = StartSync();
            return ret;
        }
        abstract protected Exception StartSync();

        protected void LogEvent(string eventMess)
        {
            lock (syncEventLogLocker) { lastSyncEventLog.Add(eventMess); }
        }
        #endregion


        public static ZuProjectSyncer GetCorrectSyncer(string src, string dest)
        {
            // Always returns a ZuFileCopier, whatever the two paths are.
            return new ZuFileCopier(src, dest);
        }

        #region Sync event
        [System.Runtime.InteropServices.DllImport("shlwapi.dll", EntryPoint = "PathIsNetworkPath")]
        static extern bool PathIsNetworkPath(string pszPath);
        /// <summary>
        /// Wraps the shlwapi PathIsNetworkPath call, so this works only on Windows.
        /// </summary>
        public static bool IsPathNetworkPath(string path)
        {
            return PathIsNetworkPath(path);
        }
        public event EventHandler<SyncErrorEventArgs> SyncErrorOccured;
        protected virtual void OnSyncErrorOccured(SyncErrorEventArgs e)
        {
            // The null-conditional invoke does nothing when no handler is attached.
            SyncErrorOccured?.Invoke(this, e);
        }
        public class SyncErrorEventArgs : EventArgs
        {
            public SyncErrorEventArgs(Exception er) { error = er; }
            public Exception error;
        }
        #endregion

        #region sync starte/ended events
        public event EventHandler SyncStarted;
        protected virtual void OnSyncStarted(EventArgs e)
        {
            SyncStarted?.Invoke(this, e);
        }
        public event EventHandler SyncFinished;
        protected virtual void OnSyncFinished(EventArgs e)
        {
            SyncFinished?.Invoke(this, e);
        }
        #endregion
    }
}
