// Stand-in for Microsoft Sync Framework 2.1's core (Microsoft.Synchronization.dll), which no
// package registry serves: only what ZuMSSyncer calls. The orchestrator sends the changes of one
// FileSyncProvider to the other in the direction asked and reports progress per change.
using System;
using Microsoft.Synchronization.Files;

namespace Microsoft.Synchronization
{
    /// <summary>Upload sends the local provider's changes to the remote one; Download the reverse.</summary>
    public enum SyncDirectionOrder { Upload, Download }

    public class SyncStagedProgressEventArgs : EventArgs
    {
        public SyncStagedProgressEventArgs(uint completedWork, uint totalWork)
        {
            CompletedWork = completedWork;
            TotalWork = totalWork;
        }
        public uint CompletedWork { get; private set; }
        public uint TotalWork { get; private set; }
    }

    public class SyncOrchestrator
    {
        public FileSyncProvider LocalProvider { get; set; }
        public FileSyncProvider RemoteProvider { get; set; }
        public SyncDirectionOrder Direction { get; set; }
        public event EventHandler<SyncStagedProgressEventArgs> SessionProgress;

        public void Synchronize()
        {
            bool upload = Direction == SyncDirectionOrder.Upload;
            FileSyncProvider destination = upload ? RemoteProvider : LocalProvider;
            destination.ApplyChangesFrom(upload ? LocalProvider : RemoteProvider, (done, total) =>
            {
                if (SessionProgress != null)
                    SessionProgress(this, new SyncStagedProgressEventArgs(done, total));
            });
        }
    }
}
