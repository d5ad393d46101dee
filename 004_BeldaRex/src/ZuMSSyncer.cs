using Microsoft.Synchronization;
using Microsoft.Synchronization.Files;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace BeldaRex
{
    /// <summary>
    /// Mirrors the source folder one way into the destination using Microsoft Sync Framework file
    /// providers. Changes only ever flow from the source to the destination.
    /// </summary>
    public class ZuMSSyncer : ZuProjectSyncer
    {
        String lastApplyingChangeEvent = null;
        Object lastAppyingLocker = new Object();

        
        public ZuMSSyncer(string sourcePath, string destPath):base(sourcePath, destPath)
        {

        }

        /// <summary>
        /// Probes for the Sync Framework by building and disposing a provider on srcPath. Any
        /// failure, including a missing runtime or a bad path, returns false.
        /// </summary>
        public static bool IsMSSyncInstalled(string srcPath)
        {
            try
            {
            FileSyncOptions options = FileSyncOptions.RecycleDeletedFiles | FileSyncOptions.RecyclePreviousFileOnUpdates | FileSyncOptions.RecycleConflictLoserFiles | FileSyncOptions.CompareFileStreams;
            FileSyncScopeFilter filterSrc = new FileSyncScopeFilter();

            FileSyncProvider fileSyncSrc = new FileSyncProvider(srcPath, filterSrc, options);

                fileSyncSrc.Dispose();
            }
            catch (Exception ex)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Returns the exception instead of throwing it. OnSyncFinished is raised only on success,
        /// and errors from the one-way step are reported inside that method and do not reach the
        /// catch here.
        /// </summary>
        protected override Exception StartSync()
        {
            this.OnSyncStarted(null);

            try
            {

                // The provider needs the destination root to exist before it can open a replica
                // there.
                if (!Directory.Exists(this.replicaDestPath))
                {
                    Directory.CreateDirectory(this.replicaDestPath);
                }

                // Recycle deleted, overwritten and conflicting files and compare file contents.
                FileSyncOptions options = FileSyncOptions.RecycleDeletedFiles | FileSyncOptions.RecyclePreviousFileOnUpdates | FileSyncOptions.RecycleConflictLoserFiles | FileSyncOptions.CompareFileStreams;
                FileSyncScopeFilter filterSrc = new FileSyncScopeFilter();

                // Both replicas must update their metadata stores before synchronizing. Otherwise
                // edits made since the last run would not be seen as changes.
                this.DetectChangesOnFileSystemReplica(this.replicaSrcRootPath, filterSrc, options);
                this.DetectChangesOnFileSystemReplica(replicaDestPath, filterSrc, options);

                //sync one way
                SyncFileSystemReplicasOneWay(this.replicaSrcRootPath, replicaDestPath, null, options);
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex, "File sync provider");
                OnSyncErrorOccured(new SyncErrorEventArgs(ex));
                return ex;
            }

            OnSyncFinished(null);
            return null;
        }


        /// <summary>
        /// Apply changes from the replica to the metadata store.
        /// </summary>
        /// <param name="replicaRootPath">The path to the replica root directory.</param>
        /// <param name="filter">A filter that indicates the subdirectories, if any, to include.</param>
        /// <param name="options">The FileSyncOptions to use in this synchronization session.</param>
        private void DetectChangesOnFileSystemReplica(string replicaRootPath, FileSyncScopeFilter filter, FileSyncOptions options)
        {
            FileSyncProvider fileSyncProvider = null;

            try
            {
                // Instantiate a new FileSyncProvider for the specified replica, with the given filter and options.
                fileSyncProvider = new FileSyncProvider(replicaRootPath, filter, options);

                // Detect changes.  This updates the metadata store with changes to the replica.
                fileSyncProvider.DetectChanges();
            }
            finally
            {
                // Release the sync metadata and locks.
                if (fileSyncProvider != null)
                {
                    fileSyncProvider.Dispose();
                }
            }
        }

        
        /// <summary>
        /// Synchronize the replicas in one direction.
        /// </summary>
        /// <param name="sourceReplicaRootPath">The path to the source replica root directory.</param>
        /// <param name="destinationReplicaRootPath">The path to the destination replica root directory.</param>
        /// <param name="filter">A filter that indicates the subdirectories, if any, to include.</param>
        /// <param name="options">The FileSyncOptions to use in this synchronization session.</param>
        private void SyncFileSystemReplicasOneWay(string sourceReplicaRootPath, string destinationReplicaRootPath, FileSyncScopeFilter filter, FileSyncOptions options)
        {
            FileSyncProvider sourceProvider = null;
            FileSyncProvider destinationProvider = null;

            try
            {
                // Instantiate a new FileSyncProvider for each replica, with the given filter and options.
                sourceProvider = new FileSyncProvider(sourceReplicaRootPath, filter, options);
                destinationProvider = new FileSyncProvider(destinationReplicaRootPath, filter, options);

                  // Associate the event handler with the destination provider so that we can process 
                    // the ApplyingChange event.
                destinationProvider.ApplyingChange +=
                       new EventHandler<ApplyingChangeEventArgs>(destinationProvider_ApplyingChange);

                 
                // Handle the AppliedChange event to log that a change was successfully synchronized.
                destinationProvider.AppliedChange += new EventHandler<AppliedChangeEventArgs>(
                    OnAppliedChange);

                // Handle the SkippedChange event to log that a change was not able to be synchronized.
                destinationProvider.SkippedChange += new EventHandler<SkippedChangeEventArgs>(
                    OnSkippedChange);


                // Define a one-way synchronization agreement, where the source replica is always 
                // the source of changes.
                SyncOrchestrator agent = new SyncOrchestrator();
                agent.LocalProvider = sourceProvider;
                agent.RemoteProvider = destinationProvider;
                // Upload applies the local provider's (the source's) changes to the remote one.
                agent.Direction = SyncDirectionOrder.Upload; // Sync source to destination


                // Subscribe to events to report progress.
                agent.SessionProgress += new EventHandler<SyncStagedProgressEventArgs>(
                    agent_SessionProgress);


                // Synchronize the replicas.
                agent.Synchronize();

            }
            catch (Exception myEx)
            {
                OnSyncErrorOccured(new SyncErrorEventArgs(myEx));
            }
            finally
            {
                // Release the sync metadata and locks.
                if (sourceProvider != null)
                {
                    sourceProvider.Dispose();
                }
                if (destinationProvider != null)
                {
                    destinationProvider.Dispose();
                }
            }
        }


        void agent_SessionProgress(object sender, SyncStagedProgressEventArgs e)
        {
            if(SyncProgressChanged !=null)
            {
                // Gives a whole percentage. For example, 30 out of 120 work units gives 25. A
                // TotalWork of 0 gives NaN, and casting that to int produces an unspecified value.
                SyncProgressChanged.Invoke((int) (((double) e.CompletedWork / (double) e.TotalWork) * 100));
            }
        }

        private void destinationProvider_ApplyingChange(object sender, ApplyingChangeEventArgs args)
		{
            String logString = null;
            switch (args.ChangeType)
            {
                case ChangeType.Create:
                    // File data can be null depending on the change type. In that case logString
                    // stays null and is still published.
                    if (args.NewFileData != null)
                    {


                        logString = LocalizeTools.GetString("_Creating_file") + " " + args.NewFileData.Name;
                    }
                    break;
                case ChangeType.Delete:
                    if (args.CurrentFileData != null)
                    {
                        logString = LocalizeTools.GetString("_Deleting_file") + " " + args.CurrentFileData.Name;
                    }
                    break;
                case ChangeType.Update:
                    if (args.CurrentFileData != null)
                    {
                        logString = LocalizeTools.GetString("_Updating_file") + " " + args.CurrentFileData.Name;
                    }
                    break;
                case ChangeType.Rename:
                    if (args.CurrentFileData != null)
                    {
                        logString = LocalizeTools.GetString("_Renaming_file") + " " + args.CurrentFileData.Name;
                    }
                    break;
            }

            // Event callbacks can arrive off the UI thread, so the last message is guarded by a
            // lock.
            lock (this.lastAppyingLocker)
            {
                this.lastApplyingChangeEvent = logString;
            }

            if(this.SyncEventApplying!=null)
            {
                this.SyncEventApplying(logString);
            }
        }

        private void OnAppliedChange(object sender, AppliedChangeEventArgs args)
        {
            switch (args.ChangeType)
            {
                case ChangeType.Create:
                    NotifySyncEvent(LocalizeTools.GetString("_Created_file") + " " + args.NewFilePath);
                    break;
                case ChangeType.Delete:
                    NotifySyncEvent(LocalizeTools.GetString("_Deleted_file") + " " + args.OldFilePath);
                    break;
                case ChangeType.Update:
                    NotifySyncEvent(LocalizeTools.GetString("_Updated_file") + " " + args.OldFilePath);
                    break;
                case ChangeType.Rename:
                    NotifySyncEvent(LocalizeTools.GetString("_Renamed_file") + " " + args.OldFilePath + " as " + args.NewFilePath);
                    break;
            }
        }

        private void NotifySyncEvent(String eventMess)
        {
            if (this.SyncEventOccured != null)
            {
                this.SyncEventOccured(eventMess);
            }
            LogEvent(eventMess);
        }

        private void OnSkippedChange(object sender, SkippedChangeEventArgs args)
        {
            // Uses the current path if there is one, and falls back to the new path. This is for
            // creates, where no current file exists.
            string em = string.Format(LocalizeTools.GetString("_Skipped_applying_{0}_for_{1}_due_to_error"), args.ChangeType.ToString().ToUpper(), (!string.IsNullOrEmpty(args.CurrentFilePath)? args.CurrentFilePath: args.NewFilePath));

            NotifySyncEvent(em);

            NotifySyncEvent("["+args.Exception.Message+"]");
            this.AddToLastSyncEventSkippedLog(em + Environment.NewLine + "[" + args.Exception.Message + "]");


        }
    }
}
