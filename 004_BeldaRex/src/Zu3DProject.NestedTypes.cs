/*
 * Opens a saved project on a background task and defines the helper types nested in Zu3DProject.
 * OpenProjectAsync resolves a project folder to a .z3dm or .z3d file and deserializes its JSON on
 * a task. A continuation then sets the project's paths, saves a revertable copy and raises
 * ProjectLoaded, or reports through ProjectLoadingFailed or ProjectLoadingCancelled. The cts and
 * openProjectCancelToken fields are shared between the call and both lambdas.
 * TimeLineContextMenuStatus builds the whole timeline menu once, hidden, and callers reveal
 * entries for each click before reading EnabledItems. The remaining types are move and undo
 * records, a JSON project summary, a locked thumbnail cache and enums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Media;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Windows.Media.Media3D;
using System.Runtime.Serialization;

using BrataTia;
using Microsoft.Win32;

using Newtonsoft.Json;

using NAudio;
using NAudio.Wave;



namespace BeldaRex
{
    public partial class Zu3DProject : ISerializable
    {
        public partial class ZuProjectAsyncOpener
        {
            /// <summary>
            /// Returns at once, and the outcome arrives only through the ProjectLoaded,
            /// ProjectLoadingFailed and ProjectLoadingCancelled callbacks. networkSavePath is
            /// passed on to SetProjectPaths. When updateProjectDisplayName is not null, it replaces
            /// the display name read from the file.
            /// </summary>
            public void OpenProjectAsync(string filename, string networkSavePath = null, string updateProjectDisplayName = null)
            {
                // A null name returns without raising any callback.
                if (filename == null)
                    return;

                // we may have a zu3dproject filenmae dir and not full path to project file
                if (Path.GetExtension(filename).ToLower() == ".zu3dproject")
                {
                    // The .zu3dproject path is treated as a folder. .z3dm files are preferred and
                    // .z3d files are used only if none exist. When there are several matches,
                    // whichever Directory.GetFiles lists first is taken, and that order is decided
                    // by the file system.
                    string[] folderFiles = Directory.GetFiles(filename, "*.z3dm"); // new format

                    if (folderFiles.Length == 0)
                        folderFiles = Directory.GetFiles(filename, "*.z3d");

                    // When neither kind is found, ProjectLoadingFailed receives the localized text
                    // followed by the folder path, and control still continues to the load below.
                    if (folderFiles.Length > 0)
                        filename = folderFiles[0];

                    else if (ProjectLoadingFailed != null)
                        ProjectLoadingFailed(LocalizeTools.GetString("_Cannot_find_Zu3D_Project_file_in_folder: ") + filename);

                }

                // A new source is made for each call. The lambdas below read the
                // openProjectCancelToken field when they run; they do not hold a copy taken here.
                cts = new CancellationTokenSource();
                openProjectCancelToken = cts.Token;

                // The task is created cold with new Task, so the continuation is attached before
                // Start. The token is not passed to the constructor, so the task never ends in the
                // Canceled state, and cancellation is seen only by the explicit checks.
                Task<Zu3DProject> loadTask = new Task<Zu3DProject>(
                    () =>
                    {
                        // Every exception inside is caught, so the task normally finishes
                        // RanToCompletion with either a project or null. Faulted arises only if
                        // the catch block itself throws, for example from a failure handler.
                        try
                        {
                            Zu3DProject newproject;
                            JsonSerializer serializer = new JsonSerializer();
                            // The whole file is read as one JSON document by a default
                            // JsonSerializer, so no custom serializer settings apply.
                            using (StreamReader sr = File.OpenText(filename))
                            {
                                newproject = (Zu3DProject)serializer.Deserialize(sr, typeof(Zu3DProject));
                            }

                            string ext = Path.GetExtension(filename);
                            // The extension is normalised before it is compared with
                            // ProjectFileExtOld. For "Film.Z3D", GetExtension gives ".Z3D", which
                            // is lower-cased and dot-trimmed to "z3d", then prefixed back to
                            // ".z3d".
                            if (("." + ext.ToLower().Trim(".".ToCharArray())) == ProjectFileExtOld)
                                newproject.projectExtensionType = ExtensionType.Z3D;

                            if (updateProjectDisplayName != null)
                                newproject.ProjectDisplayName = updateProjectDisplayName;

                            // The file name on disk overrides the stored safe name, so a renamed
                            // or copied project file opens under its new name. The continuation
                            // passes this value to SetProjectPaths.
                            if (Path.GetFileNameWithoutExtension(filename) != newproject.projectSafeName)
                                newproject.projectSafeName = Path.GetFileNameWithoutExtension(filename);

                            // Cancellation is checked only once, after the whole file has been
                            // read and deserialized.
                            if(openProjectCancelToken.IsCancellationRequested)
                            {
                                if (ProjectLoadingCancelled != null)
                                    ProjectLoadingCancelled();

                                // The OperationCanceledException thrown here is caught by the
                                // catch in this same lambda. Logging is skipped there because
                                // cancellation is set, but ProjectLoadingFailed still receives the
                                // exception message, and the task returns null.
                                openProjectCancelToken.ThrowIfCancellationRequested();

                                return null;
                            }

                            return newproject;

                        }
                        catch(Exception ex)
                        {
                            // Errors are logged only when no cancellation is pending.
                            if (! openProjectCancelToken.IsCancellationRequested)
                                ErrorLog.LogError(ex, "_Open_Project Async");

                            if (ProjectLoadingFailed != null)
                                ProjectLoadingFailed(ex.Message);

                            return null;
                        }

                    }

                );

                // This runs after the load whatever its outcome. Neither Start nor ContinueWith is
                // given a scheduler, so both use TaskScheduler.Current at the call, and the
                // callbacks may fire on a pool thread rather than the caller's thread.
                loadTask.ContinueWith(

                    (arg) =>
                    {
                        try
                        {

                            // Faulted is the only status routed to the else branch, which reports
                            // the status name, "Faulted", instead of an exception message.
                            if (arg.Status != TaskStatus.Faulted)
                            {
                                // This catches a cancel that arrived after the load finished. The
                                // throw below lands in this continuation's own catch, which passes
                                // the cancellation message to ProjectLoadingFailed after
                                // ProjectLoadingCancelled has been raised.
                                if (openProjectCancelToken.IsCancellationRequested)
                                {
                                    if (ProjectLoadingCancelled != null)
                                        ProjectLoadingCancelled();

                                    openProjectCancelToken.ThrowIfCancellationRequested();

                                    return;
                                }

                                if (arg.Exception != null)
                                {
                                    ErrorLog.LogError(arg.Exception, "Opening project async");
                                    if (ProjectLoadingFailed != null)
                                        ProjectLoadingFailed(arg.Exception.Message);
                                }

                                // Result does not block here because the antecedent has already
                                // finished. Null means the load lambda has already reported its
                                // failure or cancellation, so nothing more is raised.
                                Zu3DProject result = arg.Result;

                                if (result != null)
                                {
                                    // The project folder is the directory holding the opened file.
                                    // When a .zu3dproject folder was passed in, this is that
                                    // folder itself.
                                    string proj_dir = Path.GetDirectoryName(filename);

                                    result.SetProjectPaths(proj_dir, result.projectSafeName, networkSavePath);

                                    // Paths are set before the revertable copy is saved, and
                                    // handlers receive the project only after both steps.
                                    result.SaveRevertableFile();

                                    ProjectLoaded(result);
                                }

                            }
                            else if (ProjectLoadingFailed != null)
                                ProjectLoadingFailed(arg.Status.ToString());

                        }
                        catch (Exception ex)
                        {
                            // Any exception from path setup, saving, the cancel throw or a
                            // ProjectLoaded handler ends here. It is reported only as its message
                            // and is not logged.
                            if (ProjectLoadingFailed != null)
                                ProjectLoadingFailed(ex.Message);
                        }
                    }
                );

                loadTask.Start();
            }

        }

        /// <summary>
        /// Serialization is opt-in, so only the four [JsonProperty] fields are written and read.
        /// Computed properties such as DateModified and the thumbnail images are never stored.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        public class Zu3DProjectSummary
        {
            [JsonProperty]
            string displayname;
            [JsonProperty]
            long frameCount;
            [JsonProperty]
            string projectFileFullPathAndFilename;
            [JsonProperty]
            string thumbnailFileFullPathAndFilename;


            /// <summary>
            /// The class itself never reads or writes files using this extension.
            /// </summary>
            public const string EXT = ".sum";

            /// <summary>
            /// Parameterless constructor for Json.NET, which fills the private fields through their
            /// [JsonProperty] attributes.
            /// </summary>
            public Zu3DProjectSummary()
            {

            }

            /// <summary>
            /// Snapshots the project as it is now. frameCount takes LastAnimationFrameIndx
            /// unchanged.
            /// </summary>
            public Zu3DProjectSummary(Zu3DProject proj)
            {
                displayname = proj.ProjectDisplayName;
                frameCount = proj.LastAnimationFrameIndx;
                projectFileFullPathAndFilename = proj.FullProjectPathandFilename;
                thumbnailFileFullPathAndFilename = proj.ProjectThumbnailFilenameAndPath;
            }

            /// <summary>
            /// Rebases both stored paths onto a new project folder, keeping only their file names.
            /// For folder "D:\Work" and a stored project file "C:\Old\Film.z3dm", the project path
            /// becomes "D:\Work\Film.z3dm". The thumbnail moves into the subfolder named by
            /// GetSafeDataFolderName("Film") under "D:\Work", and its old folder is dropped.
            /// </summary>
            internal void UpdatePaths(string fullPathToProjectFolder)
            {
                string projFilename = Path.GetFileName(projectFileFullPathAndFilename);
                string safeprojfoldername = Zu3DProject.GetSafeDataFolderName(Path.GetFileNameWithoutExtension(projFilename));

                projectFileFullPathAndFilename = Path.Combine(fullPathToProjectFolder, projFilename);
                thumbnailFileFullPathAndFilename = Path.Combine(Path.Combine(fullPathToProjectFolder, safeprojfoldername), Path.GetFileName(thumbnailFileFullPathAndFilename));
            }

            public string Displayname
            {
                get
                {
                    return displayname;
                }
            }

            public long FrameCount
            {
                get
                {
                    return frameCount;
                }
            }

            public string ProjectFileFullPathAndFilename
            {
                get
                {
                    return projectFileFullPathAndFilename;
                }
            }

            public string ThumbnailFileFullPathAndFilename
            {
                get
                {
                    return thumbnailFileFullPathAndFilename;
                }
            }

            /// <summary>
            /// Loads the file from disk on every read and caches nothing, so each access creates a
            /// new image.
            /// </summary>
            public ZuImage ThumbnailImage
            {
                get
                {
                    return ZuImage.FromFile(ThumbnailFileFullPathAndFilename);
                }
            }

            /// <summary>
            /// Returns null when loading fails or the image is not valid. Only the Img of the
            /// loaded ZuImage is handed out.
            /// </summary>
            public ImageSource ThumbnailImageSource
            {
                get
                {
                    ZuImage img = ThumbnailImage;

                    if (img != null && img.isValid)
                        return img.Img;

                    return null;

                }

            }

            /// <summary>
            /// Queried from the file system on each read, so it reflects saves made after the
            /// summary was created. DateTime.MinValue marks a missing project file.
            /// </summary>
            public DateTime DateModified
            {
                get
                {
                    FileInfo finfo = new FileInfo(projectFileFullPathAndFilename);

                    if (finfo.Exists)
                        return finfo.LastWriteTime;

                    return DateTime.MinValue;
                }
            }

            /// <summary>
            /// Formatted with the current culture's short date pattern. A missing file yields the
            /// short form of DateTime.MinValue rather than an empty string.
            /// </summary>
            public String DateModifiedString
            {
                get
                {
                    return DateModified.ToShortDateString();
                }
            }
        }

        /// <summary>
        /// Describes a pending clip move: the clip, plus the frame index and video track index it
        /// should land at.
        /// </summary>
        class MoveClipData
        {
            public int DestFrameIndx;
            public int DestVideoTrackIndx;
            public ZuVideoClip ClipToMove;

            public MoveClipData(int destFrmIndx, int destVideoTrackIndex, ZuVideoClip clipToMove)
            {
                DestFrameIndx = destFrmIndx;
                DestVideoTrackIndx = destVideoTrackIndex;
                ClipToMove = clipToMove;
            }
        }

        /// <summary>
        /// Counterpart of MoveClipData for a frame selection, holding the selection and its
        /// destination frame and video track indices.
        /// </summary>
        class MoveFramesData
        {
            public int DestFrameIndx;
            public int DestVideoTrackIndx;
            public ZuFrameSelection framesToMove;

            public MoveFramesData(int destFrmIndx, int destVideoTrackIndex, ZuFrameSelection framesToMove)
            {
                DestFrameIndx = destFrmIndx;
                DestVideoTrackIndx = destVideoTrackIndex;
                this.framesToMove = framesToMove;
            }
        }

        /// <summary>
        /// One entry of the timeline context menu. Setters are internal, so code outside this
        /// assembly can only read an entry, and code inside it configures it.
        /// </summary>
        public class TimelineContentMenuItem
        {
            string name;
            Action actionOnClick;
            TimelineContextMenuItemType menuType;
            bool enabled;
            ZuImage iconImage;
            bool seperator;
            bool isChecked;

            public string Name
            {
                get
                {
                    return name;
                }
                internal set
                {
                    name = value;
                }
            }

            public Action ActionOnClick
            {
                get
                {
                    return actionOnClick;
                }
                internal set
                {
                    actionOnClick = value;
                }
            }

            public TimelineContextMenuItemType MenuType
            {
                get
                {
                    return menuType;
                }
                internal set
                {
                    menuType = value;
                }
            }

            /// <summary>
            /// Displayed is stored in the field named enabled, and it decides whether EnabledItems
            /// returns this entry.
            /// </summary>
            public bool Displayed
            {
                get
                {
                    return enabled;
                }
                internal set
                {
                    enabled = value;
                }
            }

            public ZuImage IconImage
            {
                get
                {
                    return iconImage;
                }
                internal set
                {
                    iconImage = value;
                }
            }

            public bool IsSeperator
            {
                get
                {
                    return seperator;
                }
                internal set
                {
                    seperator = value;
                }
            }

            public bool IsChecked
            {
                get
                {
                    return isChecked;
                }
                internal set
                {
                    isChecked = value;
                }
            }

        }


        /// <summary>
        /// Holds every possible timeline menu entry, built once and hidden. For each right-click, a
        /// caller sets ContextMenuLoction, calls ClearAllItems, reveals the wanted entries with
        /// DisplayItem and reads EnabledItems.
        /// </summary>
        public class TimeLineContextMenuStatus
        {
            TimelineLocationInfo cxtMLoc;

            List<TimelineContentMenuItem> items = new List<TimelineContentMenuItem>();

            /// <summary>
            /// This must be set before an entry's action runs. The actions capture this instance
            /// and read cxtMLoc at click time, so changing it later redirects a menu that is
            /// already shown.
            /// </summary>
            internal TimelineLocationInfo ContextMenuLoction
            {
                get
                {
                    return cxtMLoc;
                }
                set
                {
                    cxtMLoc = value;
                }
            }

            public TimeLineContextMenuStatus()
            {
                SetupItems();
            }

            /// <summary>
            /// Fixes the menu order, which EnabledItems keeps. Texts pass through LocalizeTools, so
            /// Name holds translated text. "Mute" and "Properties" each appear twice under
            /// different item types, which is why entries are found by type. Volume and both
            /// Properties entries have no action. theProject is resolved inside each lambda when it
            /// is clicked, not while the list is built.
            /// </summary>
            private void SetupItems()
            {
                AddMenuItemDetails("_Set_as_capture_track", TimelineContextMenuItemType.SetAsCaptureTrack, LocalizeTools.SmallCameraIcon, () => { theProject.SetCaptureTrack(cxtMLoc.VideoTrackIndx); });
                AddMenuItemDetails("Mute", TimelineContextMenuItemType.MuteSoundTrack, LocalizeTools.DisabledIcon, () => { theProject.ToggleAudioTrackMute(cxtMLoc.TrackIndx); });
                AddSeparator("sep1");
                AddMenuItemDetails("_Do_not_draw", TimelineContextMenuItemType.ToggleHiddenTrack, LocalizeTools.DisabledIcon, () => { theProject.ToggleHideVideoTrack(cxtMLoc.VideoTrackIndx); });
                AddMenuItemDetails("_Set_as_reference_track", TimelineContextMenuItemType.ToggleReferenceTrack, null, () => { theProject.ToggleVideoReferenceOnly(cxtMLoc.VideoTrackIndx); });
                AddMenuItemDetails("_Set_transparency", TimelineContextMenuItemType.SetVideoTrackTransparency, null, () => { theProject.UserOpenChangeVideoTrackTransDialog(cxtMLoc.VideoTrackIndx); });
                AddMenuItemDetails("_Move_Up", TimelineContextMenuItemType.MoveSoundTrackUp, LocalizeTools.MoveTrackUpMenuItem, () => { theProject.MoveSoundTrackUp(cxtMLoc.TrackIndx); });
                AddMenuItemDetails("_Move_Down", TimelineContextMenuItemType.MoveSoundTrackDown, LocalizeTools.MoveTrackDownMenuItem, () => { theProject.MoveSoundTrackDown(cxtMLoc.TrackIndx); });
                AddSeparator("sep2");
                AddMenuItemDetails("_Move_video_track_up", TimelineContextMenuItemType.MoveVideoTrackUp, LocalizeTools.MoveTrackUpMenuItem, () => { theProject.MoveVideoTrackUp(cxtMLoc); } );
                AddMenuItemDetails("_Move_video_track_down", TimelineContextMenuItemType.MoveVideoTrackDown, LocalizeTools.MoveTrackDownMenuItem, () => { theProject.MoveVideoTrackDown(cxtMLoc); } );
                AddMenuItemDetails("_Add_Video_Track", TimelineContextMenuItemType.AddVideoTrack, LocalizeTools.AddTrackToolStripMenuItem, () => { theProject.AddVideoTrackAt(cxtMLoc); });
                AddMenuItemDetails("Clear", TimelineContextMenuItemType.ClearSoundTrack, LocalizeTools.RedCrossIcon, () => { theProject.ClearAudioTrack(cxtMLoc.TrackIndx); });
                AddSeparator("sep3");
                AddMenuItemDetails("_Delete_video_Track", TimelineContextMenuItemType.DeleteVideoTrack, LocalizeTools.DeleteToolStripMenuItem, () => { theProject.DeleteVideoTrackAt(cxtMLoc); });
                AddMenuItemDetails("Properties", TimelineContextMenuItemType.VideoTrackProperties, null, null);

                AddMenuItemDetails("Cut", TimelineContextMenuItemType.Cut, LocalizeTools.CutTitleToolStripMenu, () => { theProject.CutTimelineObjectsAt(cxtMLoc); });
                AddMenuItemDetails("Copy", TimelineContextMenuItemType.Copy, LocalizeTools.CopyClipStripMenuItem, () => { theProject.CopyTimelineObjectsAt(cxtMLoc); });
                AddMenuItemDetails("Paste", TimelineContextMenuItemType.Paste, LocalizeTools.PasteToolStripMenuItem, () => { theProject.PasteTimelineObjectsAt(cxtMLoc); });
                AddMenuItemDetails("Ripple delete empty frames", TimelineContextMenuItemType.RippleDeleteEmpty, LocalizeTools.RippleDeleteEmptyFramesItem, () => { theProject.RippleDeleteEmptyClipsAt(cxtMLoc); });
                AddMenuItemDetails("_Edit_Title", TimelineContextMenuItemType.EditTitle, null, () => { theProject.UserEditTitleDialog(); });
                AddMenuItemDetails("Mute", TimelineContextMenuItemType.MuteSound, LocalizeTools.DisableMenuItem, () => { theProject.MuteSoundAt(cxtMLoc); });
                AddMenuItemDetails("Set volume", TimelineContextMenuItemType.Volume, null, null);
                AddMenuItemDetails("Set transparency", TimelineContextMenuItemType.SetClipTransparency, null, () => { theProject.UserOpenChangeClipTransparency(); });
                AddMenuItemDetails("Flip Horizontally", TimelineContextMenuItemType.FlipHorizontal, null, () => { theProject.UserHorizontalFlipClipAtLocation(cxtMLoc); });
                AddMenuItemDetails("Flip Vertically", TimelineContextMenuItemType.FlipVertical, null, () => { theProject.UserVerticallFlipClipAtLocation(cxtMLoc); });
                AddMenuItemDetails("Transform / Crop Clip", TimelineContextMenuItemType.TransformClip, null, () => { theProject.UserOpenChangeClipTransforms(); });
                AddMenuItemDetails("Trim Clip", TimelineContextMenuItemType.TrimClip, null, () => { theProject.OpenTrimClip(); });
                AddMenuItemDetails("Properties", TimelineContextMenuItemType.Properties, null, null);

                // Opens the hold-frame dialog only when a handler is assigned, passing the
                // location's ActualPosition. With no handler assigned, the click does nothing.
                AddMenuItemDetails("_Hold_Frame", TimelineContextMenuItemType.HoldFrame, null, () => { if (theProject.OpenHoldFrameDialog != null) theProject.OpenHoldFrameDialog(this.cxtMLoc.ActualPosition); });

                AddMenuItemDetails("Play selected frames", TimelineContextMenuItemType.PlaySelectedFrames, LocalizeTools.PlayClipToolStripMenuItem, () => { theProject.UserPlaySelectedFrames(); });
                AddMenuItemDetails("Resync frame rate", TimelineContextMenuItemType.ReSync, null, () => { theProject.UserResyncDerivedVideoClipAtLocation(cxtMLoc); });
                AddMenuItemDetails("Convert to frames", TimelineContextMenuItemType.ConvertToFrames, null, () => { theProject.UserConvertToFramesDerivedVideoClipAtLocation(cxtMLoc); });

                AddSeparator("sep4");
                AddMenuItemDetails("Group", TimelineContextMenuItemType.Group, null, () => { theProject.GroupSelectedItems(); });
                AddMenuItemDetails("Ungroup", TimelineContextMenuItemType.Ungroup, null, () => { theProject.UngroupSelectedItems(); });

            }

            /// <summary>
            /// All separators share the Separator type, so the untranslated name given here is
            /// their only distinguishing key.
            /// </summary>
            private void AddSeparator(string idName)
            {
                TimelineContentMenuItem item = new TimelineContentMenuItem();
                item.Name = idName;
                item.MenuType = TimelineContextMenuItemType.Separator;
                item.IsSeperator = true;
                item.Displayed = false;

                items.Add(item);
            }

            private void AddMenuItemDetails(string itemText, TimelineContextMenuItemType type, ZuImage icon, Action actionOnClick)
            {
                AddMenuItemDetails(itemText, type, icon, actionOnClick, false);
            }
            /// <summary>
            /// Every entry starts hidden, so a fresh instance shows nothing until DisplayItem is
            /// called.
            /// </summary>
            private void AddMenuItemDetails(string itemText, TimelineContextMenuItemType type, ZuImage icon, Action actionOnClick, bool isChecked)
            {
                TimelineContentMenuItem v = new TimelineContentMenuItem();
                v.Name = LocalizeTools.GetString(itemText);
                v.ActionOnClick = actionOnClick;
                v.MenuType = type;
                v.IconImage = icon;
                v.Displayed = false;
                v.IsChecked = isChecked;

                items.Add(v);
            }

            /// <summary>
            /// Shows the first entry of this type and clears its check mark.
            /// </summary>
            public void DisplayItem(TimelineContextMenuItemType type)
            {
                DisplayItem(type, true, false);
            }
            /// <summary>
            /// Matches the first entry, in list order, whose Name equals sepID. Separators are
            /// revealed this way because a lookup by the Separator type would only ever reach sep1.
            /// The comparison is against translated names for normal entries.
            /// </summary>
            public void DisplayItem(string sepID)
            {
                foreach (TimelineContentMenuItem i in items)
                {
                    if (i.Name == sepID)
                    {
                        i.Displayed = true;
                        break;
                    }
                }
            }

            /// <summary>
            /// Sets both visibility and check state on the first entry with this type. An unknown
            /// type changes nothing. Passing false for display hides the entry and still overwrites
            /// its check state.
            /// </summary>
            public void DisplayItem(TimelineContextMenuItemType type, bool display, bool isChecked)
            {
                foreach (TimelineContentMenuItem i in items)
                {
                    if (i.MenuType == type)
                    {
                        i.Displayed = display;
                        i.IsChecked = isChecked;
                        break;
                    }
                }
            }

            /// <summary>
            /// Hides every entry but leaves check marks in place. The type-based DisplayItem
            /// overloads overwrite them when an entry is shown again.
            /// </summary>
            public void ClearAllItems()
            {
                foreach (TimelineContentMenuItem i in items)
                    i.Displayed = false;
            }

            /// <summary>
            /// Builds a new array on each read, in construction order, holding only Displayed
            /// entries. The array is empty when nothing is shown.
            /// </summary>
            public TimelineContentMenuItem[] EnabledItems
            {
                get
                {
                    List<TimelineContentMenuItem> enabledItemsList = new List<TimelineContentMenuItem>();

                    foreach (TimelineContentMenuItem tcmi in items)
                    {
                        if (tcmi.Displayed)
                            enabledItemsList.Add(tcmi);
                    }

                    return enabledItemsList.ToArray();
                }

            }
        }



        /// <summary>
        /// Records where a frame sits: the frame object and its FrameID, and, when a track is
        /// given, the track's ID and the ID of the clip covering frIdx. With a null track, or no
        /// clip at that index, the GUID fields stay Guid.Empty. fr is dereferenced, so it must not
        /// be null.
        /// </summary>
        class FrameLocationInfo
        {
            public AnimationFrame frm;
            public int FrameID;
            public Guid VideoTrackID;
            public Guid ClipID;

            public FrameLocationInfo(AnimationFrame fr, int frIdx, ZuVideoTrack vt)
            {
                FrameID = fr.FrameID;
                frm = fr;

                if (vt != null)
                {
                    VideoTrackID = vt.VideoTrackID;
                    ZuVideoClip vClip = vt.ClipFromIndex(frIdx);

                    if (vClip != null)
                        ClipID = vClip.ID;
                }
            }


        }


        /// <summary>
        /// Undo record for a whole clip, stored in a folder named after a fresh GUID under
        /// PathToUndoParentFolder. The constructor creates that folder, and DeleteFolder removes it
        /// with all its contents. Each instance has its own folder, so two records for the same
        /// clip never share files.
        /// </summary>
        class WholeClipUndoInfo
        {
            ImageType imgType = ImageType.None;
            Guid undoID = Guid.NewGuid();
            Guid clipID;

            public WholeClipUndoInfo(Guid clipID, ImageType imageType)
            {
                this.clipID = clipID;

                if (!Directory.Exists(PathToUndoFolder))
                    Directory.CreateDirectory(PathToUndoFolder);

                imgType = imageType;
            }

            public ImageType ImgType
            {
                get
                {
                    return imgType;
                }
            }

            public Guid UndoID
            {
                get
                {
                    return undoID;
                }
            }

            public Guid ClipID
            {
                get
                {
                    return clipID;
                }
            }

            public string PathToUndoFolder
            {
                get
                {
                    // Stable for the instance's lifetime because undoID is fixed at construction.
                    return System.IO.Path.Combine(PathToUndoParentFolder, undoID.ToString());
                }
            }
            public void DeleteFolder()
            {
                string path = PathToUndoFolder;
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }


        }

        /// <summary>
        /// Undo record for one edited image, kept as a single file directly in
        /// PathToUndoParentFolder rather than in a subfolder.
        /// </summary>
        class SingleFrameEditUndoInfo
        {
            Guid undoID = Guid.NewGuid();
            int imageID = 0;
            Zu3DProject.ImageType imageType = ImageType.None;


            Guid UndoID
            {
                get
                {
                    return undoID;
                }
            }

            public int ImageID
            {
                get
                {
                    return imageID;
                }
            }

            public SingleFrameEditUndoInfo(int imgID, Zu3DProject.ImageType imgType)
            {
                imageID = imgID;
                imageType = imgType;
            }

            /// <summary>
            /// The name is "&lt;guid&gt;.&lt;imageID&gt;.&lt;type name&gt;." followed by
            /// AnimationFrame.Ext. For image 42 of type Drawing, it reads
            /// "&lt;guid&gt;.42.Drawing." plus Ext. The GUID keeps two edits of the same image
            /// apart, and renaming an ImageType member changes these names.
            /// </summary>
            public string UndoFilename
            {
                get
                {
                    return undoID.ToString() + "." + imageID + "." + imageType.ToString() + "." + AnimationFrame.Ext;
                }
            }

            public string FullPathToUndoFilename
            {
                get
                {
                    return System.IO.Path.Combine(PathToUndoParentFolder, UndoFilename);
                }
            }

            /// <summary>
            /// Deletes the undo file if it exists; a missing file is ignored.
            /// </summary>
            public void Dispose()
            {
                if (File.Exists(FullPathToUndoFilename))
                    File.Delete(FullPathToUndoFilename);
            }
        }

        /// <summary>
        /// Snapshot of a track's ID, index, hidden and reference flags and transparency. The values
        /// are copied into plain fields, so later edits to the track do not reach them.
        /// </summary>
        class VideoTrackSafeInfo
        {
            public Guid ID;
            public int Indx = -1;
            public bool isHidden;
            public bool isReference;
            public double transparency;

            public VideoTrackSafeInfo(ZuVideoTrack track, int indx)
            {
                ID = track.VideoTrackID;
                Indx = indx;
                isHidden = track.Hidden;
                isReference = track.ReferenceOnly;
                transparency = track.Transparency;
            }

            /// <summary>
            /// Field-by-field copy, so the two snapshots can change independently.
            /// </summary>
            public VideoTrackSafeInfo(VideoTrackSafeInfo safeInfo)
            {
                ID = safeInfo.ID;
                Indx = safeInfo.Indx;
                isHidden = safeInfo.isHidden;
                isReference = safeInfo.isReference;
                transparency = safeInfo.transparency;
            }
        }

        /// <summary>
        /// Keeps one 100x75 thumbnail for an image ID. Every access to img happens under
        /// imageLocker, so loading, replacing and disposing from different threads do not
        /// interleave.
        /// </summary>
        class FrameImageThumbnailCache
        {
            long imageID;
            string pathToImage;
            private object imageLocker = new object();

            ZuImage img = null;
            /// <summary>
            /// The hash is the low 32 bits of imageID under the default unchecked context, so IDs
            /// above int.MaxValue wrap.
            /// </summary>
            public override int GetHashCode()
            {
                return (int)imageID;
            }

            public long ImageID
            {
                get
                {
                    return imageID;
                }
            }

            /// <summary>
            /// Takes ownership of cachedImg: a resized copy is kept and the original is disposed,
            /// so callers must not use it afterwards. With null, nothing is loaded until ImageCopy
            /// is first read.
            /// </summary>
            public FrameImageThumbnailCache(long imgID, string fullPathToPreviewImage, ZuImage cachedImg)
            {
                imageID = imgID;
                pathToImage = fullPathToPreviewImage;

                if (cachedImg != null)
                {
                    lock (imageLocker)
                    {
                        img = ZuImageTools.ResizeImage(cachedImg, new SizeF(100, 75));
                    }
                    cachedImg.Dispose();
                }

            }

            /// <summary>
            /// Loads lazily: if no thumbnail is held and the file exists, it reads pathToImage,
            /// shrinks it to 100x75 and disposes the full-size image. Each read returns a new
            /// frozen clone that the caller owns. It returns null when nothing is held and the file
            /// is missing.
            /// </summary>
            public ZuImage ImageCopy
            {

                get
                {
                    ZuImage returnImage = null;
                    lock (imageLocker)
                    {
                        if (img == null && File.Exists(pathToImage))
                        {
                            var tempImg = ZuImageTools.LoadImage(pathToImage);
                            img = ZuImageTools.ResizeImage(tempImg, new SizeF(100, 75));
                            tempImg.Dispose();
                        }

                        if (img != null)
                            returnImage = img.FrozenClone();
                    }
                    return returnImage;
                }
            }

            /// <summary>
            /// Takes ownership of prevImg as the constructor does. It stores a 100x75 copy as the
            /// held thumbnail and disposes prevImg.
            /// </summary>
            public void Update(ZuImage prevImg)
            {
                lock (imageLocker)
                {
                    img = ZuImageTools.ResizeImage(prevImg, new SizeF(100, 75));
                    prevImg.Dispose();
                }
            }

            public void Clear()
            {
                Dispose();
            }

            /// <summary>
            /// Releases the thumbnail but leaves the cache usable, because the next ImageCopy
            /// reloads from pathToImage if the file exists.
            /// </summary>
            public void Dispose()
            {
                lock (imageLocker)
                {
                    if (img != null)
                    {
                        img.Dispose();
                        img = null;
                    }
                }
            }
        }

        public enum ChromaKeyDisplayMode
        {
            ChromaKeysList,
            ConvertProcessing,
            WaitingForChromaColorSelect,
            NeedToConvert
        }

        /// <summary>
        /// None is last, so default(ChromaTools) is Replacer, not None.
        /// </summary>
        public enum ChromaTools
        {
            Replacer,
            Rubber,
            MagicRubber,
            RectangleSelect,
            LassoSelect,
            MagicWandSelect,
            ZoomIn,
            ZoomOut,
            None
        }

        enum CutCopyAction
        {
            None,
            Copy,
            Cut
        }

        enum CutCopyDelete
        {
            Cut,
            Copy,
            Delete
        }

        public enum DrawingMode
        {
            None,
            Brush,
            Fill,
            Shapes,
            Selection
        }

        public enum DrawingShapes
        {
            None,
            Square,
            Circle,
            Star,
            Explode,
            Arrow,
            Lightening
        }

        /// <summary>
        /// None is last, so default(DrawingTools) is Brush, not None.
        /// </summary>
        public enum DrawingTools
        {
            Brush,
            Fill,
            Rubber,
            Star,
            Circle,
            Square,
            Arrow,
            Explode,
            Lightening,
            RectangleSelect,
            LassoSelect,
            MagicWandSelect,
            ImportSprite,
            None
        }

        public enum GridPresets
        {
            Select,
            Perspective,
            Square
        }

        /// <summary>
        /// None is 0 and is the starting value in both undo records. SingleFrameEditUndoInfo writes
        /// member names into undo file names.
        /// </summary>
        public enum ImageType
        {
            None,
            Drawing,
            Captured,
            Artwork
        }

        public enum MoveFramesActions
        {
            Move,
            PasteFromCut,
            PasteFromCopy,
            MoveInTimeLine
        }

        public enum MuliEditUndoMode
        {
            CurrentFrame,
            SelectedFrames,
            CurrentAndPreviousFrames
        }

        public struct OldProjectSettings
        {
            public double FrameRate;
            public ZuProjectSoundsList ProjectSounds;
            public ZuTitleCollection Titles;
            public Guid ProjectUniqueID;
            public ArrayList MutedSoundTracks;
            public string LastCreatedVideoFile;
        }

        public struct OpenProjectData
        {
            public bool ShowFirstFrame;
            public ZuImage previewImage;
            public string FrameSizeText;
            public int FrameCount;
            public string ProjectName;
            public string Modified;
            public string FilePath;
        }

        public enum PlayBackMode
        {
            PlayForward,
            Stopped,
            PreviewPlay,
            PlaySoundClip
        }

        public enum PlayButton
        {
            Green,
            Blue
        }

        public enum ProjectFolderStructure
        {
            Unknown,
            Old,
            New
        }

        public enum ProjectPathsType
        {
            Internal,
            User
        }

        public enum ProjectSaveLocation
        {
            Local,
            NetworkSync
        }

        public enum RecognisedFileTypes
        {
            Image,
            Video,
            Audio,
            Other
        }

        /// <summary>
        /// One value per timeline context menu entry, in menu order; Separator marks every
        /// separator entry.
        /// </summary>
        public enum TimelineContextMenuItemType
        {
            SetAsCaptureTrack,
            MuteSoundTrack,
            ToggleHiddenTrack,
            ToggleReferenceTrack,
            SetVideoTrackTransparency,
            MoveSoundTrackUp,
            MoveSoundTrackDown,
            MoveVideoTrackUp,
            MoveVideoTrackDown,
            AddVideoTrack,
            ClearSoundTrack,
            DeleteVideoTrack,
            VideoTrackProperties,
            Cut,
            Copy,
            Paste,
            RippleDeleteEmpty,
            EditTitle,
            MuteSound,
            Volume,
            SetClipTransparency,
            FlipHorizontal,
            FlipVertical,
            TransformClip,
            TrimClip,
            Properties,
            HoldFrame,
            PlaySelectedFrames,
            ReSync,
            ConvertToFrames,
            Group,
            Ungroup,
            /// <summary>
            /// Every separator entry shares this value, so a lookup by type stops at the first
            /// separator.
            /// </summary>
            Separator
        }


    }
}
