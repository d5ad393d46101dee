/*
 * Manages the whole life of a project, from creating, loading, saving and closing it to the play,
 * stop and seek controls and the dialogs the user opens. A single static instance in _theProject
 * is what NewProject, FinishedLoadingAysncProject and Close act on. A save first caches group
 * references and renders a thumbnail, then serialises a clone of the project to JSON, either
 * inline or on a background task. That clone is written to a temporary file and moved over the
 * project file, rotating older copies to backup files. Projects saved to a network path are built
 * in a local temp folder and kept in step by a ZuProjectSyncer, whose events are passed on to
 * listeners. Playback state is held in currentNodeIndx and CurrentPlayBackMode, and every
 * user-facing stop or seek also stops all sounds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using BrataTia;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime;
using System.Runtime.Serialization;

namespace BeldaRex
{
    public partial class Zu3DProject : ISerializable
    {
        void SetupProjectSyncer(string networkSaveLocaton)
        {
            // Creates the syncer for the local ProjectPath and the network location, then
            // subscribes to its three events. ProjectPath must already be set, which is why
            // SetProjectPaths assigns projectPath before it calls this.
            theProjectSyncer = ZuProjectSyncer.GetCorrectSyncer(ProjectPath, networkSaveLocaton);
            theProjectSyncer.SyncErrorOccured += theProjectSyncer_SyncErrorOccured;
            theProjectSyncer.SyncStarted += theProjectSyncer_SyncStarted;
            theProjectSyncer.SyncFinished += theProjectSyncer_SynFinished;
        }

        /// <summary>
        /// Returns true only when both the folder and the project name match the static project's
        /// values, ignoring case. For example, location "C:\Work" and name "My Film" match a
        /// project in "c:\work" whose safe name lowercases to the same text.
        /// </summary>
        public bool CompareSaveLocation(string location, string projectName)
        {
            location = location.ToLower();
            // Compares against the folder that contains theProject.ProjectPath, not that path
            // itself, and uses the static theProject rather than this instance.
            if (Path.GetDirectoryName(theProject.ProjectPath).ToLower() == location)
            {
                // The name is lowercased and then made safe, so it is compared in the same form
                // ProjectSafeName was built from.
                projectName = GetSafeFilename(projectName.ToLower());
                if (projectName == theProject.ProjectSafeName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Builds a fresh, empty project on disk. The frame id counter, tracks and sound manager
        /// are created before any paths, because SetProjectPaths, ClearMemoryCaches and Init run
        /// last and rely on them.
        /// </summary>
        private Zu3DProject(string sProjectDisplayName, string projectSaveLocation)
        {
            nxtFrameId = 0;
            VideoTracks = new ZuVideoTrackList(true, this);

            activeSounds = new ZuSoundManager(this);

            this.projectDisplayName = sProjectDisplayName;
            this.projectSafeName = GetSafeFilename(sProjectDisplayName);

            // generateUniqueFolderName picks the folder for this project inside the chosen save
            // location, using the safe name.
            string originalProjectLocation = generateUniqueFolderName(projectSaveLocation, projectSafeName);

            // Always delete existing project folder
            try
            {
                // Whatever is in that folder is deleted with its contents and the folder is
                // recreated empty. A failure is only logged, so construction carries on even if
                // the folder could not be made.
                if (Directory.Exists(originalProjectLocation))
                {
                    Directory.Delete(originalProjectLocation, true);
                }
                Directory.CreateDirectory(originalProjectLocation);
            }

            catch (Exception ex)
            {
                ErrorLog.LogError(ex, "Delete create DIR");
            }
            string networkSaveLocation = null;
            // For a network location, the folder just made becomes the sync target, and all
            // working files go to a new unique folder under the local temp projects path instead.
            if (ZuProjectSyncer.IsPathNetworkPath(projectSaveLocation))
            {
                networkSaveLocation = originalProjectLocation;
                originalProjectLocation =
                    generateUniqueFolderName(PathToLocalTempProjects, projectSafeName);
            }
            // The data folder name is the safe name followed by " [data]". The image, preview and
            // sound subfolders are created under it in whichever local folder was chosen.
            dataFolder = GetSafeFilename(projectSafeName) + " [data]";

            string theDataFolder = Path.Combine(originalProjectLocation, dataFolder);

            Directory.CreateDirectory(Path.Combine(theDataFolder, DefaultImagePath));
            Directory.CreateDirectory(Path.Combine(theDataFolder, PreviewImageFolder));
            Directory.CreateDirectory(Path.Combine(theDataFolder, DefaultSoundPath));

            // The network location is passed on here, and SetProjectPaths starts the syncer only
            // when it is not null.
            SetProjectPaths(originalProjectLocation, projectSafeName, networkSaveLocation);
            ClearMemoryCaches();
            // The first track in the list becomes the active one, so VideoTracks must hold at
            // least one track by this point.
            ActiveVideoTrackID = VideoTracks[0].VideoTrackID;
            Init();
        }

        /// <summary>
        /// Re-raises the syncer's finished event with this project as the sender, so listeners
        /// never need a reference to the syncer.
        /// </summary>
        void theProjectSyncer_SynFinished(object sender, EventArgs e)
        {
            if (NetworkSyncFinished != null)
            {
                NetworkSyncFinished(this, e);
            }
        }

        /// <summary>
        /// Re-raises the syncer's started event with this project as the sender.
        /// </summary>
        void theProjectSyncer_SyncStarted(object sender, EventArgs e)
        {
            if (NetworkSyncStarted != null)
            {
                NetworkSyncStarted(this, e);
            }
        }

        /// <summary>
        /// Unlike the other two handlers, this passes on the syncer as the sender, together with
        /// its error details.
        /// </summary>
        void theProjectSyncer_SyncErrorOccured(object sender, ZuProjectSyncer.SyncErrorEventArgs e)
        {
            if (NetworkSyncErrorOccured != null)
            {
                NetworkSyncErrorOccured(sender, e);
            }
        }

        /// <summary>
        /// Returns null when no syncer exists, which is the case for projects saved to a local
        /// path.
        /// </summary>
        public string[] GetNetworkSyncEventLog()
        {
            if (theProjectSyncer != null)
                return theProjectSyncer.GetLastSyncEventLog();
            else
                return null;
        }

        /// <summary>
        /// Replaces the static project with a new empty one and saves it straight away. The order
        /// matters: the old project is disposed first, and settings and the background colour are
        /// set before the first save. SetProjectDelegates is raised only after the project is
        /// stored in _theProject, so handlers can reach it.
        /// </summary>
        public static Zu3DProject NewProject(string sProjectName, string sProjectPath, InterfaceSettings interfaceSettings, BrataTia.ZuColor defaultbkgColour)
        {
            // Dispose of the old one before making a new one
            if (_theProject != null)
            {
                _theProject.Dispose();
                _theProject = null;
            }
            _theProject = new Zu3DProject(sProjectName, sProjectPath);

            _theProject.theInterfaceSettings = interfaceSettings;

            _theProject.defaultBackgroundColour = defaultbkgColour;

            _theProject.StoreSafeVideoTrackInfo();

            // A synchronous save, so the project file and its summary exist before it is added to
            // the recent projects list below.
            _theProject.SaveProject(false);

            if (SetProjectDelegates != null)
            {
                SetProjectDelegates(null, null);
            }

            ZuLastOpenProjects.AddProjectDetails(_theProject);

            if (_theProject.CurrentFrameChanged != null)
            {
                _theProject.CurrentFrameChanged();
            }

            // This little function checkesif the project has the delegates that it needs assigned to it. Mosly this is used for ones that are constructed inside of the drow commands that need assigning magicList.
            _theProject.VerifyDelegates();
            return _theProject;
        }

        /// <summary>
        /// Reflects over the public fields of the project type and looks at those marked with
        /// ProjectActionAttribute. A field counts as unassigned when it is null or holds a delegate
        /// with no target object, which is what a static method delegate has. Each field name is
        /// sorted into one of two local lists.
        /// </summary>
        private void VerifyDelegates()
        {
            FieldInfo[] fields = GetType().GetFields();
            List<string> assignedFields = new List<string>();
            List<string> unAssingedFields = new List<string>();

            foreach (FieldInfo field in fields)
            {
                if (field.IsDefined(typeof(ProjectActionAttribute)))
                {
                    // Reads the value from the static _theProject, not from this.
                    object val = field.GetValue(_theProject);
                    if (val == null || ((val as MulticastDelegate) != null && ((MulticastDelegate)val).Target == null))
                    {
                        unAssingedFields.Add(field.Name);
                    }
                    else
                    {
                        assignedFields.Add(field.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Installs a project that was loaded in the background as the static project and brings it
        /// to a usable state. References must be set before the tracks are used. It moves to frame
        /// 0, deselects clips, measures the animation length, rebuilds waveforms and reapplies the
        /// frame rate before listeners are notified.
        /// </summary>
        public static void FinishedLoadingAysncProject(Zu3DProject proj, InterfaceSettings theInterfaceSettings)
        {
            _theProject = proj;
            // A loaded project is marked as using the new folder layout, which assumes any
            // old-style project was reorganised before it was loaded.
            _theProject.folderStructure = ProjectFolderStructure.New;

            _theProject.theInterfaceSettings = theInterfaceSettings;
            _theProject.SetProjectReferences();
            _theProject.GotoFirstFrame();

            _theProject.DeselectVideoTrackClips();
            _theProject.StoreSafeVideoTrackInfo();

            _theProject.UpdateAnimationLength();
            _theProject.RecreateWaveFormsForExistingSounds();

            _theProject.StartNewClip();
            _theProject.SetFrameRate(_theProject.FrameRate, false);

            // Safe new project open details
            ZuLastOpenProjects.AddProjectDetails(_theProject);

            if (SetProjectDelegates != null)
            {
                SetProjectDelegates(null, null);
            }

            if (_theProject.CurrentFrameChanged != null)
            {
                _theProject.CurrentFrameChanged();
            }

            //must remap group to timelineObjectGroups after undo

            _theProject.timelineObjectGroups = new List<ZuTimelineObject.ZuTimelineObjectGroup>();
            _theProject.activeSounds.RemapGroupsAfterUndo(ref _theProject.timelineObjectGroups);
            _theProject.Titles.RemapGroupsAfterUndo(ref _theProject.timelineObjectGroups);
            foreach (var item in _theProject.VideoTracks)
            {
                item.RemapGroupsAfterUndo(ref _theProject.timelineObjectGroups);
            }
        }

        /// <summary>
        /// Copies the current project file into a Revert folder under the project path and keeps at
        /// most UndoMaxCount copies there. Each copy is named after the current time in whole
        /// seconds, so files sort by age by their names. Two calls in the same second write to the
        /// same name.
        /// </summary>
        private void SaveRevertableFile()
        {
            string saveLocation = ProjectPath;
            string undoFolder = Path.Combine(saveLocation, "Revert");
            // Check Undo Directory Exists
            if (!Directory.Exists(undoFolder))
            {
                Directory.CreateDirectory(undoFolder);
            }

            // DateTime.Ticks counts 100 ns steps from the year 1, so dividing by TicksPerSecond
            // gives whole seconds. One second later the name is one larger.
            string undoSaveName = (DateTime.Now.Ticks / TimeSpan.TicksPerSecond) + ".rvt";
            string undoFile = Path.Combine(undoFolder, undoSaveName);

            Utilities.TolerantFileCopy(FullProjectPathandFilename, undoFile);

            string[] files = Directory.GetFiles(undoFolder, "*.rvt");

            // Only one file is removed per call: the one with the smallest numeric name, which is
            // the oldest copy.
            if (files.Length > UndoMaxCount)
            {
                long oldestTime = long.MaxValue;
                foreach (string name in files)
                {
                    string nameWithOutExt = Path.GetFileNameWithoutExtension(name);
                    long fileTime = long.MaxValue;
                    // When a name does not parse, TryParse sets fileTime to 0, which then counts
                    // as smaller than any real timestamp.
                    long.TryParse(nameWithOutExt, out fileTime);
                    if (fileTime < oldestTime)
                    {
                        oldestTime = fileTime;
                    }
                }
                string oldest = Path.Combine(undoFolder, oldestTime.ToString() + ".rvt");
                if (File.Exists(oldest))
                {
                    File.Delete(oldest);
                }
            }
        }

        public static event EventHandler SetProjectDelegates;
        public static event EventHandler ClearProjectDelegates;

        /// <summary>
        /// The sound manager is given the current frame rate before the waveforms are rebuilt from
        /// the files in SoundsPath.
        /// </summary>
        void RecreateWaveFormsForExistingSounds()
        {
            activeSounds.UpdateFrameRate(FrameRate);
            activeSounds.RecreateWaveFormsForExistingSubFiles(SoundsPath);
        }

        /// <summary>
        /// Points every video track, the titles and the sound manager back at this project. This is
        /// needed after deserialisation or cloning, because those objects hold their own project
        /// reference.
        /// </summary>
        private void SetProjectReferences()
        {
            // Setup the VideoTrackReferences
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.SetProjectReference(this);
            }

            // Setup the Sound Clips reference
            Titles.SetProjectReference(this);
            activeSounds.SetProjectReference(this);
        }

        /// <summary>
        /// The summary lives beside the project file under the same name with the extension ".sum".
        /// For example, "C:\P\Film.z3d" looks up "C:\P\Film.sum".
        /// </summary>
        public static Zu3DProject.Zu3DProjectSummary GetProjectSummaryFromProjectFile(string fullPathandFilenametoZ3Dfile)
        {
            // change the ext to  ".sum"
            return GetProjectSummary(Path.ChangeExtension(fullPathandFilenametoZ3Dfile, ".sum"));
        }


        /// <summary>
        /// Returns null when the summary file is not found within the 250 ms existence check. A
        /// file that is found but unreadable makes the open or the deserialisation throw to the
        /// caller.
        /// </summary>
        public static Zu3DProject.Zu3DProjectSummary GetProjectSummary(string fullpathandfilenameToSUMFile)
        {
            // Ok, so we should also verify here that if the file exists (ProjectSummaryFile)
            // That it will be loaded quickly and if not we should JUST get the thumbnail
            // We will put a timeout call in place of GetFullPathSafe of 250ms
            Zu3DProject.Zu3DProjectSummary theProject = null;

            if (Utilities.FastPathExists(fullpathandfilenameToSUMFile, 250))
            {
                using (StreamReader reader = File.OpenText(fullpathandfilenameToSUMFile))
                {
                    JsonSerializer jsonSerializer = new JsonSerializer();

                    theProject = (Zu3DProject.Zu3DProjectSummary)jsonSerializer.Deserialize(reader, typeof(Zu3DProject.Zu3DProjectSummary));
                }
            }
            if (theProject != null)
            {
                // Paths inside the summary are refreshed from the folder the .sum file was
                // actually read from, so a moved project still points at its own files.
                theProject.UpdatePaths(Path.GetDirectoryName(fullpathandfilenameToSUMFile));
            }
            return theProject;
        }

        /// <summary>
        /// Delegates to the copy constructor. The flag decides whether the copy builds its own
        /// video providers.
        /// </summary>
        public Zu3DProject CreateCopy(bool recreateVideoProviders)
        {
            return new Zu3DProject(this, recreateVideoProviders);
        }

        private void SaveAsyncCopy()
        {
            SaveACopy(true);
        }

        /// <summary>
        /// Saves a clone of the project rather than the live object, so editing can continue while
        /// an async save writes the clone. While an async save is running, further async requests
        /// return at once without saving. A synchronous request still goes ahead.
        /// </summary>
        private void SaveACopy(bool saveAsync)
        {
            if (saveAsync && asyncSaveTask != null)
            {
                //We are already saving   
                return;
            }

            // Build a copy
            Zu3DProject projectClone = new Zu3DProject(this, false);
            string projectSummaryFile = FullPathToProjectSummaryFile;
            Zu3DProject.Zu3DProjectSummary projectSummary = new Zu3DProject.Zu3DProjectSummary(projectClone);

            // Update theProjectSummaryFile
            using (StreamWriter file = File.CreateText(projectSummaryFile))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, projectSummary);
            }

            bool saveFailed = false;
            // Writes the clone in three steps. It first serialises to a .tmp file. If the previous
            // save is larger than the new file, it keeps the previous save as .bak, and moves an
            // even larger existing .bak aside to .big.bak. Finally it moves the .tmp file over the
            // project file. Any exception is logged with the paths and sizes reached, and sets
            // saveFailed.
            Action<Object> doSaving = delegate(Object projToSave)
            {
                Zu3DProject project = (Zu3DProject)projToSave;

                string tmpFilename = Path.ChangeExtension(project.FullProjectPathandFilename, ProjectFileExt + ".tmp");
                if (File.Exists(tmpFilename))
                {
                    File.Delete(tmpFilename);
                }

                // These stay at -1 and "error" when serialisation fails before the files are
                // measured, so the log message shows how far the save got.
                long lastSavedSize = -1L;
                long tmpSavedSize = -1L;
                string lastStepFilename = "error";

                try
                {
                    using (StreamWriter file = File.CreateText(tmpFilename))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(file, project);
                    }
                    lastStepFilename = FullProjectPathandFilename;
                    FileInfo lastSavedFile = new FileInfo(project.FullProjectPathandFilename);
                    FileInfo newTmpSavedFile = new FileInfo(tmpFilename);

                    if (lastSavedFile.Exists)
                    {
                        lastSavedSize = lastSavedFile.Length;
                    }
                    if (newTmpSavedFile.Exists)
                    {
                        tmpSavedSize = newTmpSavedFile.Length;
                    }

                    string bakFilename = Path.ChangeExtension(project.FullProjectPathandFilename, ProjectFileExt + ".bak");
                    FileInfo bakSavedFile = new FileInfo(bakFilename);

                    // Example: the last save is 900 KB, the new one 600 KB and the .bak is 1 MB.
                    // The 1 MB file goes to .big.bak, the 900 KB file becomes .bak, and then the
                    // 600 KB file is installed. When the new file is the same size or larger, no
                    // backup is made.
                    if (lastSavedFile.Exists && lastSavedFile.Length > newTmpSavedFile.Length)
                    {
                        //ok we have what looks like a smaller backup file
                        if (bakSavedFile.Exists && bakSavedFile.Length > lastSavedFile.Length)
                        {
                            // ok we have what looks like a smaller backup file than the file we are about to save!
                            // move it to bigfile.bak and call it a day
                            string bigBakFilename = Path.ChangeExtension(project.FullProjectPathandFilename, ProjectFileExt + ".big.bak");
                            if (File.Exists(bigBakFilename))
                            {
                                File.Delete(bigBakFilename);
                            }
                            bakSavedFile.MoveTo(bigBakFilename);
                        }

                        if (File.Exists(bakFilename))
                        {
                            File.Delete(bakFilename);
                        }
                        lastSavedFile.MoveTo(bakFilename);
                    }
                    // File.Move does not overwrite, so any file left at the target is deleted
                    // first.
                    if (File.Exists(project.FullProjectPathandFilename))
                    {
                        File.Delete(project.FullProjectPathandFilename);
                    }
                    newTmpSavedFile.MoveTo(project.FullProjectPathandFilename);

                    // A revert copy is taken at most once every 7.5 minutes, counted from
                    // timeLastRevertSaved, and only after a successful save.
                    if ((DateTime.Now - timeLastRevertSaved).TotalMinutes > 7.5)
                    {
                        timeLastRevertSaved = DateTime.Now;
                        SaveRevertableFile();
                    }
                }
                catch (Exception saveEx)
                {
                    string exMsg = String.Format("JSON Saving: tmpFilename: {0} | project.FullProjectPathandFilename: {1} | lastSavedFile.Length: {2} | newTmpSavedFile.Length {3}", tmpFilename, lastStepFilename, lastSavedSize, tmpSavedSize);
                    ErrorLog.LogError(saveEx, exMsg);
                    saveFailed = true;
                }
            };

            if (saveAsync == true)
            {
                // The task is created and its continuation attached before Start, so the
                // continuation cannot miss the task finishing.
                asyncSaveTask = new Task(doSaving, projectClone);

                // The continuation runs whether the save succeeded or logged an error. Either way
                // it frees the slot for the next async save; the dirty flag is cleared only on success.
                asyncSaveTask.ContinueWith(delegate(Task arg)
                {
                    asyncSaveTask.Dispose();
                    asyncSaveTask = null;
                    if (!saveFailed)
                    {
                        bIsDirty = false;
                    }
                });

                asyncSaveTask.Start();
            }
            else
            {
                // A synchronous save runs on the caller's thread and leaves bIsDirty unchanged.
                doSaving.Invoke(projectClone);
            }
        }

        /// <summary>
        /// Sets the settings on the static project, not on this instance.
        /// </summary>
        public void SetInterfaceSettings(InterfaceSettings interfaceSettings)
        {
            _theProject.theInterfaceSettings = interfaceSettings;
        }

        /// <summary>
        /// Formats the time from the start up to and including the current frame as "mm:ss". For
        /// example, at 25 fps with CurrentFrameIndex 1574 the count is 1575 frames, which is 63
        /// seconds, so it shows "01:03". Minutes are not wrapped into hours.
        /// </summary>
        public string CurrentAnimationTime()
        {
            string retval = "";
            int theIndex = 0;
            theIndex = CurrentFrameIndex + 1;

            // something wrong have an empty index so dont caculate animation time
            if (theIndex == -1)
            {
                theIndex = 0;
            }

            // if we have a valid index then calculate the animation time
            if (theIndex != -1)
            {
                int seconds = (int)((theIndex / FrameRate) % 60); //Returns only seconds
                int minutes = (int)((theIndex / FrameRate) / 60); //Returns minutes
                retval = string.Format("{0}:{1}", minutes.ToString("00"), seconds.ToString("00"));
            }
            else
            {
                retval = "";
            }

            return retval;
        }

        /// <summary>
        /// Checks which layout a project file uses by looking for its data folder beside it. The
        /// old-style name wins if both exist, and Unknown is returned when neither does.
        /// </summary>
        public static ProjectFolderStructure CheckFolderStructureOfProject(string fullpathtoprojectfile)
        {
            ProjectFolderStructure rtn = Zu3DProject.ProjectFolderStructure.Unknown;
            string dir = Path.GetDirectoryName(fullpathtoprojectfile);
            string name = Path.GetFileNameWithoutExtension(fullpathtoprojectfile);

            string oldStyleDataFolder = GetSafeDataFolderName(name, ProjectFolderStructure.Old);
            string newStyleDataFolder = GetSafeDataFolderName(name, ProjectFolderStructure.New);

            string oldStyleCheckDir = Path.Combine(dir, oldStyleDataFolder);
            string newStyleCheckDir = Path.Combine(dir, newStyleDataFolder);

            if (Directory.Exists(oldStyleCheckDir))
            {
                rtn = ProjectFolderStructure.Old;
            }
            else if (Directory.Exists(newStyleCheckDir))
            {
                rtn = ProjectFolderStructure.New;
            }

            return rtn;
        }

        /// <summary>
        /// Turns an old-layout project into the new layout. The project file is moved into a new
        /// folder named after the project, given a unique name if one exists, and the old data
        /// folder is moved there under its new-style name. The data folder is also un-hidden.
        /// Returns the new project file path, or the input path when the project is not old-style
        /// or its file or data folder is missing.
        /// </summary>
        public static string ReorganiseOldProjectFolderStructure(string fullpathtoOldprojectfile)
        {
            if (CheckFolderStructureOfProject(fullpathtoOldprojectfile) == ProjectFolderStructure.Old)
            {
                string name = Path.GetFileNameWithoutExtension(fullpathtoOldprojectfile);
                string rootFolder = Path.GetDirectoryName(fullpathtoOldprojectfile);

                string projectFolder = Path.Combine(rootFolder, name);
                projectFolder = Utilities.GetUnqiueFilename(projectFolder);
                string projectNewFile = Path.Combine(projectFolder, Path.GetFileName(fullpathtoOldprojectfile));

                string oldStyleDataFolder = GetSafeDataFolderName(name, ProjectFolderStructure.Old);
                string oldDataFolder = Path.Combine(rootFolder, oldStyleDataFolder);

                string newStyleDataFolder = GetSafeDataFolderName(name, ProjectFolderStructure.New);
                string newDataFolder = Path.Combine(projectFolder, newStyleDataFolder);

                if (File.Exists(fullpathtoOldprojectfile) && Directory.Exists(oldDataFolder))
                {
                    Directory.CreateDirectory(projectFolder);
                    File.Move(fullpathtoOldprojectfile, projectNewFile);
                    Directory.Move(oldDataFolder, newDataFolder);
                    DirectoryInfo dirInfo = new DirectoryInfo(newDataFolder);
                    dirInfo.Attributes &= ~FileAttributes.Hidden;
                    return projectNewFile;
                }
            }
            return fullpathtoOldprojectfile;
        }

        /// <summary>
        /// Sets the flag that marks unsaved changes. A successful async save clears it again.
        /// </summary>
        public void makeDirty()
        {
            bIsDirty = true;
        }

        public void clearDirty()
        {
            bIsDirty = false;
        }

        /// <summary>
        /// Stores the local path and safe name. The display name falls back to the safe name when
        /// none was given.
        /// </summary>
        private void SetProjectPaths(string pathToProjectFile, string projectSafeName, string networkSavePath = null)
        {
            this.projectPath = pathToProjectFile;
            this.projectSafeName = projectSafeName;

            if (projectDisplayName == null)
            {
                projectDisplayName = projectSafeName;
            }
            if (networkSavePath != null)
            {
                SetupProjectSyncer(networkSavePath);
            }
        }

        /// <summary>
        /// Points to the thumbnail file inside the data folder, so dataFolder must be set or
        /// Path.Combine throws.
        /// </summary>
        private string ProjectThumbnailFilenameAndPath
        {
            get { return Path.Combine(Path.Combine(projectPath, dataFolder), ProjectThumbnailFilename); }
        }

        /// <summary>
        /// Renders a 320x240 thumbnail of the first frame whose first track has no BackgroundInfo.
        /// When no such frame is found, frame 0 is used. The video clips opened for rendering are
        /// shut down straight afterwards.
        /// </summary>
        private void SaveProjectThumbnail()
        {
            int introlen = 0;
            for (int i = 0; i < LastAnimationFrameIndx; i++)
            {
                AnimationFrameCollection someFrame = GetActualFramesAtIndex(i);
                if (someFrame != null && someFrame.Length > 0 && someFrame[0] != null && someFrame[0].BackgroundInfo == null)
                {
                    introlen = i;
                    break;
                }
            }
            BrataTia.BrataTiaContext thumbContext = BrataTia.BrataTiaContext.ForImage(320, 240);
            DrawCompositeFrame(thumbContext, new SizeF(320, 240), introlen, theInterfaceSettings.GridSettings, null, true);
            ShutDownDerviedVideoClips(); // we dont need these video clips open anymore (and it was causing some memorey leaks)

            BrataTia.ZuImage img = thumbContext.UnderLyingImage;

            string fullPathandFilename = ProjectThumbnailFilenameAndPath;
            if (img != null && img.isValid && fullPathandFilename != null)
            {
                img.SaveImage(fullPathandFilename);
            }
            thumbContext.Dispose();
            img.Dispose();
        }

        public void SaveProject()
        {
            SaveProject(true);
        }

        /// <summary>
        /// Prepares the project for serialisation, then saves it. The ids of all timeline groups
        /// are collected into G, and every track, the titles and the sounds cache their group
        /// references. The version stamp and thumbnail are updated before the copy is written.
        /// </summary>
        public void SaveProject(bool async)
        {
            // make new storage
            G = new List<Guid>();
            foreach (ZuTimelineObject.ZuTimelineObjectGroup timelineObj in this.TimelineObjectGroups)
            {
                // store current guids in storage
                G.Add(timelineObj.ID);
            }

            activeSounds.CacheGroupReferences(false);
            Titles.CacheGroupReferences(ref timelineObjectGroups, false);
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.CacheGroupReferences(false);
            }
            version = zu3dProjectVersion;
            SaveProjectThumbnail();
            // Save a copy of the project file
            if (open == false)
            {
                try
                {
                    open = true;
                    lock (SaveProjectLocker)
                    {
                        SaveACopy(async);
                    }
                }
                catch (Exception ex)
                {

                    // Errors from building the clone or writing the summary are logged here rather
                    // than thrown to the caller.
                    ErrorLog.LogError(ex, "Save Project, asyc: " + async);
                }
                finally
                {
                    open = false;
                }
            }
        }


        /// <summary>
        /// ClearProjectDelegates is raised even when no project was open.
        /// </summary>
        public static void Close()
        {
            if (_theProject != null)
            {
                _theProject.Dispose();
                _theProject = null;
            }
            if (ClearProjectDelegates != null)
            {
                ClearProjectDelegates(null, null);
            }
        }

        /// <summary>
        /// Turns off auto capture and cancels clip processing before the main cleanup.
        /// </summary>
        private void Dispose()
        {
            ZuAutoCapture.Instance.AutoCapture = false;
            CancelWholeClipProcessing();
            Dispose(true);
        }

        /// <summary>
        /// Stops playback first so sounds and derived clips are shut down before the tracks are
        /// disposed. The undo folder is deleted on a background task, so the method does not wait
        /// for that delete to finish. The path fields are nulled last, so after this DataFolderPath
        /// and the thumbnail path must not be read.
        /// </summary>
        private void Dispose(bool clearStaticStuff)
        {
            Stop();

            Task.Factory.StartNew(delegate()
            {
                if (Directory.Exists(PathToUndoParentFolder))
                {
                    Directory.Delete(PathToUndoParentFolder, true);
                }
            });

            // Remove anyregistered delegates
            UpdateRedoMenuItem = null;
            UpdateUndoMenuItem = null;
            AnimationLengthChanged = null;

            foreach (ZuVideoTrack vidTrack in VideoTracks)
            {
                vidTrack.Dispose();
            }

            // These cause memorey leaks clear them!
            ClearUndoRedo();
            CopyFramesClipBoard.Clear();
            CopyClipFramesClipBoard.Clear();

            projectSafeName = null;
            projectPath = null;
            dataFolder = null;
        }

        public string DataFolder
        {
            get { return dataFolder; }
        }

        public string DataFolderPath
        {
            get { return Path.Combine(ProjectPath, dataFolder.Trim()); }
        }

        public bool ShowHiddenFrames
        {
            get { return theInterfaceSettings.bShowHiddenFrames; }
        }

        /// <summary>
        /// Returns the largest LastFrameIndx over all video tracks, or 0 when there are no tracks
        /// or all are below zero.
        /// </summary>
        public int VisibleFrameCount
        {
            get
            {
                int len = 0;
                foreach (ZuVideoTrack track in VideoTracks)
                {
                    len = Math.Max(len, track.LastFrameIndx);
                }
                return len;
            }
        }


        public int CurrentFrameIndex
        {
            get { return currentNodeIndx; }
        }

        /// <summary>
        /// After every track reverses its selected clips, the film view and the timeline are both
        /// redrawn.
        /// </summary>
        public void UserReverseSelectedClips()
        {
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.ReverseSelectedClips();
            }

            RefreshFilmView();
            RefreshTimeLine();
        }

        /// <summary>
        /// Each track removes its own selected frames. The animation length is then recalculated
        /// before the views are redrawn.
        /// </summary>
        private void DeleteSelectedFrames(bool rippleDelete)
        {
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.UserDeleteSelectedFrames();
            }
            UpdateAnimationLength();
            RefreshFilmView();
            RefreshTimeLine();
            RefreshTimelineFunctionBtns();
        }

        private void SelectAllFrames()
        {
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.SelectAllFrames();
            }
        }

        /// <summary>
        /// Selects every frame on every track, every title and every sound, but redraws only the
        /// timeline.
        /// </summary>
        public void UserSelectAll()
        {
            SelectAllFrames();
            foreach (ZuTitle tit in Titles)
            {
                tit.Selected = true;
            }
            activeSounds.SelectAllSounds();
            RefreshTimeLine();
        }

        private void DeleteSelectedClips(bool rippleDelete)
        {
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.UserDeleteSelectedClips(rippleDelete);
            }
            UpdateAnimationLength();
            RefreshFilmView();
            RefreshTimeLine();
            RefreshTimelineFunctionBtns();

            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.UserDeleteSelectedClips(rippleDelete);
            }
        }

        public void UserRippleDeleteEmptyClips(PointF location)
        {
            TimelineLocationInfo tl = GetTimelineLocationInfo(location);
            RippleDeleteEmptyClipsAt(tl);
        }

        /// <summary>
        /// Acts only on video tracks. Sounds, titles and clips are saved for undo before anything
        /// moves, because a ripple delete shifts later content.
        /// </summary>
        private void RippleDeleteEmptyClipsAt(TimelineLocationInfo tl)
        {
            if (tl.TrackType == TimelineTrackType.Video)
            {
                SaveStateForUndo(UndoActionType.EditSounds | UndoActionType.EditTitles | UndoActionType.EditClips, LocalizeTools.GetString("urRippleDelete"));
                RippleDeleteEmptyClips(tl.FrameIndx, tl.VideoTrackIndx);
            }
        }

        private void RippleDeleteEmptyClips(int frmIndex, int videoTrackIndex)
        {
            // The track index is used as given, so it must be a valid position in VideoTracks.
            ZuVideoTrack track = VideoTracks[videoTrackIndex];
            if (track != null)
            {
                track.UserRippleDeleteEmptyClip(frmIndex);
            }
            UpdateAnimationLength();
            RefreshFilmView();
            RefreshTimeLine();
        }

        private void GotoFirstFrame()
        {
            currentNodeIndx = 0;
        }

        /// <summary>
        /// Sounds are stopped only on a change out of a playing mode. Derived video clips are shut
        /// down every time.
        /// </summary>
        public void Stop()
        {
            if (CurrentPlayBackMode != PlayBackMode.Stopped)
            {
                CurrentPlayBackMode = PlayBackMode.Stopped;
                activeSounds.StopAllSounds();
            }
            ShutDownDerviedVideoClips();
        }

        /// <summary>
        /// Clips are cued in realtime mode from the current frame before the mode changes to
        /// PlayForward. playStartTimeStamp is reset to -1, and playStartFrameIndex and the button
        /// are recorded for this run.
        /// </summary>
        private void Play(PlayButton fromButton)
        {
            CueNextVideoClips(CurrentFrameIndex, BrataTia.ZuVideoFrameProvider.VideoMode.Realtime);
            playStartTimeStamp = -1;
            playStartFrameIndex = CurrentFrameIndex;
            lastPlayedFromButton = fromButton;
            CurrentPlayBackMode = PlayBackMode.PlayForward;
        }

        private void CueNextVideoClips(int indx, ZuVideoFrameProvider.VideoMode mode)
        {
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.CueNextVideoClips(indx, mode);
            }
        }

        /// <summary>
        /// Before playing, it asks the runtime to compact the large object heap once and runs a
        /// full collection. The blue button plays from the cursor, going back to the start when the
        /// cursor is at or past the end. The green button follows the configured action.
        /// </summary>
        public void UserPlay(PlayButton frombutton)
        {
            //a big place that we lose memory is when the item views are reset to the start of capture posiiton (a large number of the items that arent instanced are played on these views) 
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            System.GC.Collect();
            activeSounds.StopAllSounds();
            if (frombutton == Zu3DProject.PlayButton.Blue)
            {
                if (CurrentFrameIndex >= LastAnimationFrameIndx)
                {
                    GotoFirstFrame();
                }
                Play(frombutton);
            }
            else if (frombutton == PlayButton.Green) // green play
            {
                var playback = theInterfaceSettings.GreenPlackBackButtonAction;

                switch (playback.PlackbackAction)
                {
                    case PlayAction.FromCursor:
                        if (CurrentFrameIndex >= LastAnimationFrameIndx)
                        {
                            GotoFirstFrame();
                        }
                        break;
                    case PlayAction.FromStart:
                        GotoFirstFrame();
                        break;
                    // Replays the last PreviewFrames frames of the capture track. For example,
                    // with 10 preview frames and the last capture frame at 42, it starts at 32.
                    // With 50 preview frames it starts at frame 0.
                    case PlayAction.LastXFrames:
                        int replayLimit = playback.PreviewFrames;
                        if (replayLimit <= LastFrameOfCaptureTrackIndx)
                        {
                            GotoFrameAtIndx(LastFrameOfCaptureTrackIndx - replayLimit);
                        }
                        else
                        {
                            GotoFirstFrame();
                        }
                        break;
                }
                Play(frombutton);
            }
        }

        /// <summary>
        /// Sets OnlyPlaySelectedFrames before playing with the blue button's behaviour, going back
        /// to the start when the cursor is at or past the end.
        /// </summary>
        public void UserPlaySelectedFrames()
        {
            activeSounds.StopAllSounds();
            if (CurrentFrameIndex >= LastAnimationFrameIndx)
            {
                GotoFirstFrame();
            }
            OnlyPlaySelectedFrames = true;
            Play(PlayButton.Blue);
        }

        /// <summary>
        /// Returns the playing state after the toggle, so the caller can update the button.
        /// </summary>
        public bool UserTogglePlay(PlayButton fromButton)
        {
            if (IsPlaying)
            {
                Stop();
            }
            else
            {
                UserPlay(fromButton);
            }
            return IsPlaying;
        }

        /// <summary>
        /// Moves the cursor one frame past the last animation frame. It then stops, scrolls the
        /// timeline so that point sits at the middle, and redraws.
        /// </summary>
        public void UserStopAtLastFrame()
        {
            GotoLastFrame();
            CurrentPlayBackMode = PlayBackMode.Stopped;
            activeSounds.StopAllSounds();
            // HERE WE WANT TO MOVE THE HORAIZONTAL SCROLL BAR TO THE END
            ScrollHorizontalToFrame((int)LastAnimationFrameIndx, 0.5);
            RefreshFilmView();
            RefreshTimeLine();
            RefreshTimelineFunctionBtns();
        }

        public void UserStopAtFirstFrame()
        {
            ShutDownDerviedVideoClips();
            CurrentPlayBackMode = PlayBackMode.Stopped;
            activeSounds.StopAllSounds();
            GotoFirstFrame();
            // HERE WE WANT TO MOVE THE HORAIZONTAL SCROLL BAR TO THE BEGINING
            ScrollHorizontalToFrame(0);
            RefreshFilmView();
            RefreshTimeLine();
            RefreshTimelineFunctionBtns();
        }

        /// <summary>
        /// The index is stored without range checks. Playback stops, and the timeline scrolls so
        /// the frame sits at the middle.
        /// </summary>
        public void UserGotoFrameIndex(int indx)
        {
            currentNodeIndx = indx;
            CurrentPlayBackMode = PlayBackMode.Stopped;
            activeSounds.StopAllSounds();
            ScrollHorizontalToFrame(currentNodeIndx, 0.5);
            RefreshFilmView();
            RefreshTimeLine();
            RefreshTimelineFunctionBtns();
        }

        public void UserOpenImportAudioeDialog(bool autoAddtoTimeline)
        {
            if (OpenImportAudioDialog != null)
            {
                OpenImportAudioDialog(autoAddtoTimeline);
            }
        }

        public void UserOpenTimelapseDialog()
        {
            if (OpenTimelapseDialog != null)
            {
                OpenTimelapseDialog();
            }
        }

        public void UserOpenChangeClipSpeedDialog()
        {
            // The speed of the selected clips is passed in as the dialog's starting value.
            double speed = GetSpeedAdjustmentOfSelectedClips(); // Set the value to the first clips speed
            OpenChangeClipSpeedDialog(speed);
        }

        public void UserOpenChangeClipTransparency()
        {
            OpenChangeClipTransparencyDialog();
        }

        public void UserOpenChangeClipTransforms()
        {
            OpenChangeClipTransformsDialog();
        }

        public void UserOpenTrimClip()
        {
            OpenTrimClip();
        }

        public void UserOpenChangeVideoTrackTransDialog(int vidTrackIdx)
        {
            // The dialog is given the track's id, looked up from its position.
            Guid ID = VideoTrackIDFromIndx(vidTrackIdx);
            OpenChangeVideoTrackTransDialog(ID);
        }

        public void UserInsertTitleDialog()
        {
            if (OpenTitleWindowDialog != null)
            {
                OpenTitleWindowDialog(null, 0, ZuTitle.TitleInitMode.InsertTitle);
            }
        }

        public void UserInsertCreditsDialog()
        {
            if (OpenTitleWindowDialog != null)
            {
                // Credits open at the frame just after the last non-empty frame.
                OpenTitleWindowDialog(null, (int)theProject.LastNonEmptyFrameIndx + 1, ZuTitle.TitleInitMode.InsertCredits);
            }
        }

        public void UserOverlayTextDialog()
        {
            if (OpenTitleWindowDialog != null)
            {
                OpenTitleWindowDialog(null, theProject.CurrentFrameIndex, ZuTitle.TitleInitMode.OverlayText);
            }
        }

        public void UserOverlaySpeechBubbleDialog()
        {
            if (OpenTitleWindowDialog != null)
            {
                OpenTitleWindowDialog(null, theProject.CurrentFrameIndex, ZuTitle.TitleInitMode.OverlaySpeechBubbles);
            }
        }

        /// <summary>
        /// Does nothing when no title is selected. The dialog opens at the selected title's own
        /// start frame.
        /// </summary>
        public void UserEditTitleDialog()
        {
            if (OpenTitleWindowDialog != null)
            {
                ZuTitle title = theProject.GetFirstSelectedTitle();

                if (title != null)
                {
                    OpenTitleWindowDialog(title, title.StartFrame, ZuTitle.TitleInitMode.EditTitle);
                }
            }
        }

        public void UserInsertSubTitles()
        {
            if (OpenTitleWindowDialog != null)
            {
                OpenTitleWindowDialog(null, theProject.CurrentFrameIndex, ZuTitle.TitleInitMode.InsertText);
            }
        }

        public void GotoLastFrame()
        {
            // The cursor goes one frame beyond LastAnimationFrameIndx, the same position UserPlay
            // treats as the end.
            currentNodeIndx = (int)LastAnimationFrameIndx + 1;
        }

        /// <summary>
        /// Gathers each video track's frame at the given index, along with that track's
        /// transparency, transform and crop. The collection object is reused when the index and
        /// track count match the last call, so a caller holding an earlier result for the same
        /// index sees it refilled. Otherwise a new collection is allocated for this index.
        /// </summary>
        public AnimationFrameCollection GetActualFramesAtIndex(int index)
        {
            // Allocate an array of frames for every video track
            int vidTrackCount = VideoTrackCount;
            if (index != lastLoadedFrameIndex || lastLoadedFrames == null || lastLoadedFrames.Length != vidTrackCount)
            {
                lastLoadedFrames = new AnimationFrameCollection(vidTrackCount);
            }

            lastLoadedFrameIndex = index;

            // Get all frames
            for (int i = 0; i < vidTrackCount; i++)
            {
                ZuVideoTrack vidTrack = VideoTracks[i];
                // These defaults apply only until GetFrameAtIndex sets the out values.
                double trackTrans = 1.0;
                ZuMatrixData trackTransform = null;
                RectangleF cropRect = RectangleF.Empty;

                lastLoadedFrames[i] = vidTrack.GetFrameAtIndex(index,out trackTrans, out trackTransform,out cropRect);
                lastLoadedFrames.FrameTransparency[i] = trackTrans;
                lastLoadedFrames.FrameTransform[i] = trackTransform;
                lastLoadedFrames.cropRect[i] = cropRect;
            }
            return lastLoadedFrames;
        }

        /// <summary>
        /// Moves to the given frame and keeps the current active track.
        /// </summary>
        private void GotoFrameAtIndx(int index)
        {
            GotoFrameAtIndx(index, ActiveVideoTrackID);
        }

        /// <summary>
        /// Sets the frame index and the active track together, with no range check or redraw.
        /// </summary>
        private void GotoFrameAtIndx(int index, Guid VideoTrackID)
        {
            currentNodeIndx = index;
            ActiveVideoTrackID = VideoTrackID;
        }

    }
}
