// Stand-in for Microsoft Sync Framework 2.1's file provider (Microsoft.Synchronization.Files.dll),
// which no package registry serves: only what ZuMSSyncer calls. A provider holds one folder (the
// replica) and locks its metadata store, the file filesync.metadata in that folder, until it is
// disposed. DetectChanges records the folder's items there; applying changes compares the other
// replica's record with this one and creates, updates, renames and deletes files and folders here
// to match, raising ApplyingChange, AppliedChange or SkippedChange for each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.VisualBasic.FileIO;

namespace Microsoft.Synchronization.Files
{
    /// <summary>
    /// The real enum also has None and ExplicitDetectChanges, which this stub lacks.
    /// RecycleConflictLoserFiles has no effect here, because the stub detects no conflicts.
    /// </summary>
    [Flags]
    public enum FileSyncOptions
    {
        RecycleDeletedFiles = 2,
        RecyclePreviousFileOnUpdates = 4,
        RecycleConflictLoserFiles = 8,
        CompareFileStreams = 16
    }

    public enum ChangeType { Create, Delete, Update, Rename }

    /// <summary>
    /// The real filter holds file-name and subdirectory exclusions. This one is empty, and the
    /// provider's constructor ignores it, so every file and folder except filesync.metadata is
    /// synced.
    /// </summary>
    public class FileSyncScopeFilter
    {
    }

    public class FileData
    {
        public FileData(string relativePath) { Name = Path.GetFileName(relativePath); }
        public string Name { get; private set; }
    }

    /// <summary>
    /// The real arguments also carry SkipChange, which lets a handler skip the change. Here a
    /// handler cannot stop a change.
    /// </summary>
    public class ApplyingChangeEventArgs : EventArgs
    {
        public ChangeType ChangeType { get; internal set; }
        public FileData CurrentFileData { get; internal set; }
        public FileData NewFileData { get; internal set; }
    }

    public class AppliedChangeEventArgs : EventArgs
    {
        public ChangeType ChangeType { get; internal set; }
        public string OldFilePath { get; internal set; }
        public string NewFilePath { get; internal set; }
    }

    public class SkippedChangeEventArgs : EventArgs
    {
        public ChangeType ChangeType { get; internal set; }
        public string CurrentFilePath { get; internal set; }
        public string NewFilePath { get; internal set; }
        public Exception Exception { get; internal set; }
    }

    public class FileSyncProvider : IDisposable
    {
        const string MetadataFileName = "filesync.metadata";
        readonly string root;
        readonly FileSyncOptions options;
        readonly FileStream metadata;

        public event EventHandler<ApplyingChangeEventArgs> ApplyingChange;
        public event EventHandler<AppliedChangeEventArgs> AppliedChange;
        public event EventHandler<SkippedChangeEventArgs> SkippedChange;

        public FileSyncProvider(string rootDirectoryPath, FileSyncScopeFilter scopeFilter, FileSyncOptions fileSyncOptions)
        {
            if (!Directory.Exists(rootDirectoryPath))
                throw new DirectoryNotFoundException(rootDirectoryPath);
            root = Path.GetFullPath(rootDirectoryPath).TrimEnd(Path.DirectorySeparatorChar);
            options = fileSyncOptions;
            metadata = new FileStream(Path.Combine(root, MetadataFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>An item's record: Length is -1 for a folder; Hash only with CompareFileStreams.</summary>
        class Item
        {
            public long Length, Ticks;
            public string Hash = "";
        }

        /// <summary>Records the replica's folders and files in the metadata store.</summary>
        public void DetectChanges()
        {
            var items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in Directory.GetDirectories(root, "*", System.IO.SearchOption.AllDirectories))
                items[dir.Substring(root.Length + 1)] = new Item { Length = -1 };
            foreach (string file in Directory.GetFiles(root, "*", System.IO.SearchOption.AllDirectories))
            {
                string relative = file.Substring(root.Length + 1);
                if (relative == MetadataFileName)
                    continue;
                var info = new FileInfo(file);
                items[relative] = new Item { Length = info.Length, Ticks = info.LastWriteTimeUtc.Ticks,
                    Hash = (options & FileSyncOptions.CompareFileStreams) != 0 ? Hash(file) : "" };
            }
            metadata.SetLength(0);
            var writer = new StreamWriter(metadata);
            foreach (var item in items)
                writer.WriteLine(string.Join("\t", item.Key, item.Value.Length, item.Value.Ticks, item.Value.Hash));
            writer.Flush();
        }

        /// <summary>The metadata store's record; a store never written is written first.</summary>
        Dictionary<string, Item> Items()
        {
            if (metadata.Length == 0)
                DetectChanges();
            var items = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            metadata.Position = 0;
            var reader = new StreamReader(metadata);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] f = line.Split('\t');
                items[f[0]] = new Item { Length = long.Parse(f[1]), Ticks = long.Parse(f[2]), Hash = f[3] };
            }
            return items;
        }

        static string Hash(string file)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(file))
                return Convert.ToBase64String(md5.ComputeHash(stream));
        }

        /// <summary>
        /// Makes this replica match the source's record: new folders, then renamed (same content
        /// under a new name), new and changed files, then files and folders that the source no
        /// longer has. progress gets the count of changes done and the total after each one.
        /// </summary>
        internal void ApplyChangesFrom(FileSyncProvider source, Action<uint, uint> progress)
        {
            // The real provider detects changes at the start of each session unless
            // ExplicitDetectChanges is set. This stub reads each side's stored record and scans a
            // folder only while its store is still empty. Edits made since the last DetectChanges
            // therefore go unseen, and no conflict is detected: the source's record always wins.
            var from = source.Items();
            var here = Items();
            var changes = new List<Tuple<ChangeType, string, string>>();
            var gone = here.Keys.Where(k => !from.ContainsKey(k)).ToList();
            foreach (var item in from.OrderBy(i => i.Value.Length >= 0).ThenBy(i => i.Key, StringComparer.OrdinalIgnoreCase))
            {
                Item old;
                if (!here.TryGetValue(item.Key, out old))
                {
                    string renamed = item.Value.Length < 0 ? null : gone.FirstOrDefault(g => here[g].Length == item.Value.Length
                        && Hash(Path.Combine(root, g)) == Hash(Path.Combine(source.root, item.Key)));
                    gone.Remove(renamed);
                    changes.Add(Tuple.Create(renamed == null ? ChangeType.Create : ChangeType.Rename, renamed, item.Key));
                }
                else if (item.Value.Length >= 0 && (old.Length != item.Value.Length || ((options & FileSyncOptions.CompareFileStreams) != 0
                    ? old.Hash != item.Value.Hash : old.Ticks != item.Value.Ticks)))
                    changes.Add(Tuple.Create(ChangeType.Update, item.Key, item.Key));
            }
            foreach (string g in gone.OrderByDescending(g => g, StringComparer.OrdinalIgnoreCase))
                changes.Add(Tuple.Create(ChangeType.Delete, g, (string)null));

            uint done = 0;
            foreach (var change in changes)
            {
                if (ApplyingChange != null)
                    ApplyingChange(this, new ApplyingChangeEventArgs { ChangeType = change.Item1,
                        CurrentFileData = change.Item2 == null ? null : new FileData(change.Item2),
                        NewFileData = change.Item3 == null ? null : new FileData(change.Item3) });
                try
                {
                    Apply(change.Item1, change.Item2, change.Item3, source.root);
                    if (AppliedChange != null)
                        AppliedChange(this, new AppliedChangeEventArgs { ChangeType = change.Item1, OldFilePath = change.Item2, NewFilePath = change.Item3 });
                }
                catch (Exception ex)
                {
                    if (SkippedChange != null)
                        SkippedChange(this, new SkippedChangeEventArgs { ChangeType = change.Item1, CurrentFilePath = change.Item2, NewFilePath = change.Item3, Exception = ex });
                }
                progress(++done, (uint)changes.Count);
            }
            DetectChanges();
        }

        void Apply(ChangeType type, string oldPath, string newPath, string sourceRoot)
        {
            string current = oldPath == null ? null : Path.Combine(root, oldPath);
            string target = newPath == null ? null : Path.Combine(root, newPath);
            string from = newPath == null ? null : Path.Combine(sourceRoot, newPath);
            if (type == ChangeType.Delete)
            {
                if (Directory.Exists(current))
                    Directory.Delete(current);
                else
                    Remove(current, FileSyncOptions.RecycleDeletedFiles);
            }
            else if (Directory.Exists(from))
                Directory.CreateDirectory(target);
            else
            {
                if (type == ChangeType.Rename)
                    File.Move(current, target);
                else
                {
                    if (type == ChangeType.Update)
                        Remove(current, FileSyncOptions.RecyclePreviousFileOnUpdates);
                    File.Copy(from, target);
                }
                File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(from));
            }
        }

        /// <summary>Deletes a file, to the recycle bin when the provider's options ask for it.</summary>
        void Remove(string file, FileSyncOptions recycleOption)
        {
            if ((options & recycleOption) != 0)
                FileSystem.DeleteFile(file, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            else
                File.Delete(file);
        }

        public void Dispose()
        {
            metadata.Dispose();
        }
    }
}
