/*
 * Mirrors a source directory tree into a destination tree. StartSync raises the started event,
 * clears cancel, copies the tree recursively while skipping unchanged files, removes destination
 * files that have no source counterpart, and then raises the finished event. Progress and status
 * messages go out through events inherited from ZuProjectSyncer. A copy that fails is retried up
 * to MAX_ATTEMPTS times; after the last failure, an error event is raised and cancel stops further
 * copying. The cancel flag is checked only in CopyDirectory, so the delete pass still runs after a
 * cancelled copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

namespace BeldaRex
{
    public class ZuFileCopier : ZuProjectSyncer
    {
        /// <summary>
        /// This flag is set from the retry path once a copy has failed too often. It is
        /// cleared at the start of each sync, so a hard failure stops only the current sync.
        /// </summary>
        private volatile bool cancel;
        /// <summary>
        /// TrySave's limit on the total number of copy attempts per file, including the first
        /// attempt.
        /// </summary>
        const int MAX_ATTEMPTS = 10;

        /// <summary>
        /// deletes all the files from networked dir that don't exist in local dir
        /// </summary>
        /// <param name="localDir"></param>
        /// <param name="networkeddir"></param>
        public void DeleteDeletedNetworkedFiles(string localDir, string networkeddir)
        {

            DirectoryInfo netDir = new DirectoryInfo(networkeddir);
            // This compares the text from each path's last backslash onward. For example,
            // "C:\proj\Film" and "\\srv\share\Film" both give "\Film" and proceed; differing names
            // return without deleting anything.
            if (localDir.Substring(localDir.LastIndexOf('\\')) != networkeddir.Substring(networkeddir.LastIndexOf('\\')))
            {
                return;
            }
            // A destination subfolder with no matching local folder returns here, so its files are
            // kept.
            if (!Directory.Exists(localDir))
                return;
            if (!Directory.Exists(networkeddir))
                return;
            FileInfo[] files = netDir.GetFiles();
            foreach (FileInfo f in files)
                try
                {
                    // Only files are deleted; destination subdirectories themselves are never
                    // removed.
                    if (!File.Exists(localDir + "\\" + f.Name))
                    {
                        if (SyncEventApplying != null)
                            SyncEventApplying(LC.gs("_Deleting_file") + " " + f.Name);
                        File.Delete(f.FullName);
                        syncEventOccured(LC.gs("_Deleted_file") + " " + f.Name);
                    }
                }
                catch (Exception mesg)
                {
                    // A failure on one file is reported and the loop moves on to the next file.
                    OnSyncErrorOccured(new ZuProjectSyncer.SyncErrorEventArgs(mesg));
                }



            DirectoryInfo[] directries = netDir.GetDirectories();
            foreach (DirectoryInfo d in directries)
            {
                // Both paths end in d.Name, so the name check passes on recursion.
                DeleteDeletedNetworkedFiles(Path.Combine(localDir, d.Name), d.FullName);
            }
        }

        public ZuFileCopier(string sourcePath, string destPath) 
            : base(sourcePath, destPath)
        {
    
        }

        protected override Exception StartSync()
        {
            OnSyncStarted(EventArgs.Empty);
            cancel = false;
            // The overwrite and skipIfExists arguments are both true, so only changed or missing
            // files are copied, and they replace the existing copies.
            CopyDirectory(replicaSrcRootPath, replicaDestPath,true,true);
            DeleteDeletedNetworkedFiles(replicaSrcRootPath, replicaDestPath);
            OnSyncFinished(EventArgs.Empty);
            // Always returns null; exceptions thrown by the copy or delete passes propagate out of
            // this method instead.
            return null;
        }

        /// <summary>
        /// The Applying events are raised before an action and this method after it. Completed
        /// actions are always passed to LogEvent, whether or not anyone subscribes.
        /// </summary>
        private void syncEventOccured(string mess)
        {
            if (SyncEventOccured != null)
                SyncEventOccured(mess);
            LogEvent(mess);
        }

        /// <summary>
        /// copies files and subdirectories from one folder to another
        /// </summary>
        /// <param name="source">source folder</param>
        /// <param name="destination">destination folder</param>
        /// <param name="overwrite">overwrite true/false</param>
        public void CopyDirectory(string source, string destination, bool overwrite, bool skipIfExists)
        {
            if (!Directory.Exists(destination))
            {
                if (SyncEventApplying != null)
                    SyncEventApplying(LC.gs("_Creating_directory") + " " + destination);
                Directory.CreateDirectory(destination);
                syncEventOccured(LC.gs("_Directory_created") + " " + destination);
            }

            //copy all files
            DirectoryInfo dinfo = new DirectoryInfo(source);
            FileInfo[] fileinfo = dinfo.GetFiles();
            int prog = 0;
            if (fileinfo.Length > 0)
                prog = (int)((100 / ((double)fileinfo.Length)));
            foreach (FileInfo file in fileinfo)
            {
                if (cancel)
                    return;
                if (SyncProgressChanged != null)
                    SyncProgressChanged(prog);
                string destFile = Path.Combine(destination, file.Name);
                bool skip = false;
                // thumbs.db is never copied, whatever its case.
                if (file.Name.ToLower() == "thumbs.db")
                {
                    skip = true;
                }
                else
                    if (skipIfExists)
                        if (File.Exists(destFile))
                        {
                            FileInfo currentDestinationFile = new FileInfo(destFile);
                            if (currentDestinationFile.Exists)
                            {
                                // A file is skipped when the destination has the same length and a
                                // write time equal to or newer than the source. Any other
                                // difference causes a copy.
                                if (currentDestinationFile.Length == file.Length &&
                                    currentDestinationFile.LastWriteTimeUtc >= file.LastWriteTimeUtc)
                                    skip = true;
                            }
                        }
                if (!skip)
                {
                    TrySave(file, destFile, overwrite);
                }
            }
            // copy all subDirectories
            foreach (DirectoryInfo subDir in dinfo.GetDirectories())
            {
                if (cancel)
                    return;
                if (SyncProgressChanged != null)
                    SyncProgressChanged(prog);
                CopyDirectory(subDir.FullName, Path.Combine(destination, subDir.Name), overwrite, skipIfExists);
            }
        }

        private void TrySave(FileInfo fileInfo, string destFile, bool overwrite, int errorCount = 0)
        {
            try
            {
                if (SyncEventApplying != null)
                    SyncEventApplying(LC.gs("_Copying_file") + " " + fileInfo.Name);
                fileInfo.CopyTo(destFile, overwrite);
                syncEventOccured(LC.gs("_Copied_file") + " " + fileInfo.Name);
                errorCount = 0;

            }
            catch (Exception error)
            {
                errorCount++;
                if (errorCount < MAX_ATTEMPTS)
                {
                    Thread.Sleep(100);
                    // Each failure sleeps 100 ms and recurses with a higher count. The tenth
                    // failure reaches MAX_ATTEMPTS, so a file gets 10 attempts and 9 pauses.
                    TrySave(fileInfo, destFile, overwrite, errorCount);
                }
                else
                {
                    OnSyncErrorOccured(new ZuProjectSyncer.SyncErrorEventArgs(error));
                    cancel = true;
                    return;
                }
            }

        }
    }
}
