/*
 * Runs shortcut-key actions against the project and imports media as clips on its video tracks.
 * Each shortcut action maps to one project operation and returns a localized status message, or
 * null when there is nothing to report. Image, GIF, video and audio files become clips or sounds
 * at the current frame on the active track, or on a track next to the capture track for
 * backgrounds and foregrounds. Videos outside the video sources folder are first copied or
 * converted into that folder, and the clip is added once that finishes. Most edits take an undo
 * snapshot first, then change VideoTracks, then refresh the timeline and film view.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml.Serialization;
using NAudio.Wave;
using BrataTia;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Matrix = System.Windows.Media.Matrix;
using Size = System.Windows.Size;
using System.Windows.Controls;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

// Defining class Zu3DProject.
namespace BeldaRex
{
    public partial class Zu3DProject : System.Runtime.Serialization.ISerializable
    {
	    /// <summary>
	    /// With an active playback frame, saves undo state, marks the whole-clip action as chroma
	    /// and runs the frame's chroma job; the views refresh only in the completion callback, once
	    /// the keys exist. With no active frame, chroma is set up on the live image, and only while
	    /// DrawLiveImage is on. If neither holds, nothing happens.
	    /// </summary>
	    public void UserAutoChromaCurrentFrameAsync(bool method2)
        {
            if (ActivePlaybackFrame != null)
            {
                // The snapshot is taken before the asynchronous job starts, so undo restores the
                // image as it was before chroma.
                SaveStateForUndo(UndoActionType.CapturedImage, "Apply Chroma");
                lastWholeClipAction = WholeClipAction.AdjustChroma;
                ActivePlaybackFrame.AutoChromaAsync(() =>
                {
                    ChromaKeysChanged();
                    RefreshFilmView();
                    RefreshTimeLine();

                    // A frame that comes from a video source passes its chroma settings on to the
                    // rest of its video clip. This runs after the refreshes, inside the same
                    // callback.
                    if (ActivePlaybackFrame.IsFromVideoSource)
                        ApplyActiveFrameChromaToCurrentVideoClip();
                });

            }
            else
            {
                if (DrawLiveImage)
                {
                    // The live image has no undo snapshot or whole-clip action recorded, unlike
                    // the frame path above.
                    ZuLiveImage.Instance.SetupChroma();
                    ChromaKeysChanged();
                    RefreshFilmView();
                    RefreshTimeLine();
                }
            }
        }
        #region ShortCutKeyHandling

        /// <summary>
        /// Computed on every read: AreaSelected only when a selection controller exists and reports
        /// an area selected. A null controller, or one with nothing selected, gives Standard.
        /// </summary>
        public ShortCutKeyModes CurrentShortCutKeyMode
        {
            get
            {
                if (curSelectionController != null && curSelectionController.AreaSelected)
                    return ShortCutKeyModes.AreaSelected;
                return ShortCutKeyModes.Standard;
            }
        }

        /// <summary>
        /// A null key does nothing and returns null. Otherwise the key's action is dispatched
        /// through the enum overload below.
        /// </summary>
        public string CarryOutKeyDownAction(ZuShortCutKey thisShortCutKey)
        {
            if (thisShortCutKey == null)
                return null;
            return CarryOutKeyDownAction(thisShortCutKey.Action);
        }


        /// <summary>
        /// Marshals the dispatch onto the main thread for callers on other threads. The status
        /// message the dispatch returns is discarded.
        /// </summary>
        public void CarryOutKeyDownActionOnMainThread(ShortCutKeyActions action)
        {
            InvokeOnMainThread(() => CarryOutKeyDownAction(action));
        }

        /// <summary>
        /// Runs the operation bound to an action and returns the localized message to display.
        /// Cases that end in break, and any action not listed, fall through to the final return
        /// null, so the caller shows nothing for them.
        /// </summary>
        public string CarryOutKeyDownAction(ShortCutKeyActions action)
		{
			switch (action)
			{
				// The TakeNFrames cases capture N copies of the current image. For example,
				// Take3Frames calls UserCaptureNewImage(3) and formats the captured-frames message
				// with 3. A single frame uses its own message key instead.
				case ShortCutKeyActions.Take1Frames:
					UserCaptureNewImage(1);
					return LocalizeTools.GetString("sckCapturedFrame");

				case ShortCutKeyActions.Take2Frames:
					UserCaptureNewImage(2);
                    return string.Format( LocalizeTools.GetString("sckCapturedXFrames"),2);

                case ShortCutKeyActions.Take3Frames:
					UserCaptureNewImage(3);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 3);

                case ShortCutKeyActions.Take4Frames:
					UserCaptureNewImage(4);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 4);

                case ShortCutKeyActions.Take5Frames:
					UserCaptureNewImage(5);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 5);

                case ShortCutKeyActions.Take6Frames:
					UserCaptureNewImage(6);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 6);

                case ShortCutKeyActions.Take7Frames:
					UserCaptureNewImage(7);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 7);

                case ShortCutKeyActions.Take8Frames:
					UserCaptureNewImage(8);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 8);

                case ShortCutKeyActions.Take9Frames:
					UserCaptureNewImage(9);
					return string.Format(LocalizeTools.GetString("sckCapturedXFrames"), 9);

                case ShortCutKeyActions.StepForward:
					UserStepForward();
					return LocalizeTools.GetString("sckStepForward");

                case ShortCutKeyActions.StepBackwards:
					UserStepBackwards();
					return LocalizeTools.GetString("sckStepBackward");

                case ShortCutKeyActions.Play:
					// UserTogglePlay returns true when playback starts, so starting shows no
					// message and only pausing is reported.
					if (UserTogglePlay(Zu3DProject.PlayButton.Blue))
						return null;
					else
						return LocalizeTools.GetString("sckPaused");

                case ShortCutKeyActions.GotoFirstFrame:
					UserStopAtFirstFrame();
					return LocalizeTools.GetString("sckFirstFrame");

                case ShortCutKeyActions.GotoLastFrame:
					UserStopAtLastFrame();
					return LocalizeTools.GetString("sckLastFrame");

                case ShortCutKeyActions.DeleteSingleFrame:
					UserDeleteCurrentFrame();
					return LocalizeTools.GetString("sckDeletedFrame");

                // Deleting selected timeline objects reports with the same message key as deleting
                // a single frame.
                case ShortCutKeyActions.DeleteSelectedObjects:
					UserDeleteSelectedTimelineObject();
					return LocalizeTools.GetString("sckDeletedFrame");

                case ShortCutKeyActions.ToggleLoop:
					// The loop setting is flipped in place, and the message is chosen from the new
					// value.
					theInterfaceSettings.LoopPlayback = !theInterfaceSettings.LoopPlayback;

					if (theInterfaceSettings.LoopPlayback == true)
						return LocalizeTools.GetString("sckLoopingOn");
					else
						return LocalizeTools.GetString("sckLoopingOff");

                case ShortCutKeyActions.ToggleMute:					//Toggle Mute on or off
					// The mute flag is read after the toggle, so the message names the state now
					// in effect.
					ToggleMute();

					if (theInterfaceSettings.bMute)
						return LocalizeTools.GetString("sckMuteOn");
					else
						return LocalizeTools.GetString("sckMuteOff");

                // The frame-rate keys step the rate by one frame a second, with undo, and report
                // the new rate.
                case ShortCutKeyActions.IncreaseFrameRate:
                    SetFrameRate(FrameRate + 1, true);
                    // FrameRate is read back after SetFrameRate and formatted with one decimal
                    // place, so the message shows the rate the project actually holds. For
                    // example, a rate of 12 appears as 12.0.
                    return LocalizeTools.GetString("sckFramerate") + FrameRate.ToString("0.0");

                case ShortCutKeyActions.DecreaseFrameRate:
                    SetFrameRate(FrameRate - 1, true);
                    return LocalizeTools.GetString("sckFramerate") + FrameRate.ToString("0.0");

                // The preview keys play as the green play button does; like Play, only pausing
                // is reported.
                case ShortCutKeyActions.PreviewPlayBack:
                case ShortCutKeyActions.PreviewLoop:
                    return UserTogglePlay(Zu3DProject.PlayButton.Green) ? null : LocalizeTools.GetString("sckPaused");

                case ShortCutKeyActions.IncreaseTrans:
					// The transparency keys only return a message here; nothing in this method
					// changes transparency.
					return LocalizeTools.GetString("sckIncreaseTransparency");

                case ShortCutKeyActions.DecreaseTrans:
					return LocalizeTools.GetString("sckDecreaseTransparency");

                case ShortCutKeyActions.TakeSingleFrame:
					UserCaptureNewImage(1);
					return LocalizeTools.GetString("sckCapturedFrame");

                case ShortCutKeyActions.Save:
					SaveProject();
					return LocalizeTools.GetString("sckSave");

                case ShortCutKeyActions.New:
					OpenNewProjectDialog();
					return LocalizeTools.GetString("sckNew");


                case ShortCutKeyActions.Open:
					OpenOpenProjectDialog();
					return LocalizeTools.GetString("sckOpen");


                case ShortCutKeyActions.Help:
					RequestGUIHelp();
					return LocalizeTools.GetString("sckHelp");

                case ShortCutKeyActions.Undo:
					string undoName = "";

					// Undo fills in the name of the step it reversed, and the message appends it
					// after a space. The string starts empty in case Undo supplies nothing.
					Undo(out undoName);
					return LocalizeTools.GetString("sckUndo") + " " + undoName;

                case ShortCutKeyActions.CopyFrames:
					UserCopyTimelineObjects();
					return LocalizeTools.GetString("sckCopy");

                case ShortCutKeyActions.CutFrames:
					UserCutTimelineObjects();
					return LocalizeTools.GetString("sckCut");

                case ShortCutKeyActions.Redo:
					string redoName = "";

					// Redo reports the name of the step it reapplied in the same way as Undo.
					Redo(out redoName);
					return LocalizeTools.GetString("sckRedo") + " " + redoName;

                case ShortCutKeyActions.PasteFrames:
					UserPasteTimelineObjects();
					return LocalizeTools.GetString("sckPaste");

                case ShortCutKeyActions.SelectAll:
					// From here to the end of the switch, no case returns a message, so each ends
					// at the final return null.
					UserSelectAll();
					break;

                case ShortCutKeyActions.FullScreen:
                    // FullScreen only does something when a handler is attached to
                    // ToggleFullScreen.
                    if (ToggleFullScreen != null)
                        ToggleFullScreen();
                    break;

            case ShortCutKeyActions.UpVideoTrack:
                // Moving up stops at track index 0. Moving down stops at the last index,
                // VideoTrackCount - 1. For example, with 3 tracks, index 2 cannot move down. The
                // timeline is redrawn only when the active track actually changes.
                if (ActiveVideoTrackIndex > 0)
                {
                    ActiveVideoTrackID = VideoTrackIDFromIndx(ActiveVideoTrackIndex - 1);
                    RefreshTimeLine();
                }
                break;

            case ShortCutKeyActions.DownVideoTrack:
                if (ActiveVideoTrackIndex < theProject.VideoTrackCount - 1)
                {
                    ActiveVideoTrackID = VideoTrackIDFromIndx(ActiveVideoTrackIndex + 1);
                    RefreshTimeLine();
                }
                break;

            case ShortCutKeyActions.NudgeSelectionLeft:
                if (curSelectionController != null)
                {
                    // Each nudge moves the selection by one unit; negative y is up. Only the
                    // selection layer of the film view is redrawn, not the whole frame.
                    curSelectionController.NudgeSelection(new BrataTia.PointF(-1, 0));
                    RefreshPartialFilmView(RefreshFilmViewMode.SelectionOnly);
                }
                break;

            case ShortCutKeyActions.NudgeSelectionRight:
                if (curSelectionController != null)
                {
                    curSelectionController.NudgeSelection(new BrataTia.PointF(1, 0));
                    RefreshPartialFilmView(RefreshFilmViewMode.SelectionOnly);
                }
                break;
            case ShortCutKeyActions.NudgeSelectionUp:
                if (curSelectionController != null)
                {
                    curSelectionController.NudgeSelection(new BrataTia.PointF(0, -1));
                    RefreshPartialFilmView(RefreshFilmViewMode.SelectionOnly);
                }
                break;
            case ShortCutKeyActions.NudgeSelectionDown:
                if (curSelectionController != null)
                {
                    curSelectionController.NudgeSelection(new BrataTia.PointF(0, 1));
                    RefreshPartialFilmView(RefreshFilmViewMode.SelectionOnly);
                }
                break;

            // The area-selection keys act on the selection the controller holds.
            case ShortCutKeyActions.CutSelectedArea:
                // These four calls are made without checking curSelectionController; any check
                // belongs to the User*CurrentSelection methods.
                UserCutCurrentSelection();
                break;

            case ShortCutKeyActions.CopySelectedArea:
                UserCopyCurrentSelection();
                break;

            case ShortCutKeyActions.PasteSelectedArea:
                UserPasteCurrentSelection();
                break;

            case ShortCutKeyActions.DeleteSelectedArea:
                UserDeleteCurrentSelection();
                break;

            case ShortCutKeyActions.ClearSelection:
                if (curSelectionController != null)
                {
                    // Clearing commits the selection first, then redraws the whole film view,
                    // since committed pixels change the frame itself.
                    curSelectionController.ClearAndCommitSelection();
                    RefreshFilmView();
                }
                break;

            case ShortCutKeyActions.CopyDrawingLayerToNextFrame:
                UserCopyDrawingLayerToNextFrame();
                break;
			}

            // Shared exit for the cases that break and for any action the switch does not list.
            return null;
		}
#endregion ShortCutKeyHandling


        #region Import Media


        /// <summary>
        /// Saves one undo snapshot covering frames, sounds and clips, since a video import can add
        /// a sound as well as frames. It then imports the file at the current frame on the active
        /// track, with a minimum clip length of 1.
        /// </summary>
        public void UserAddMedaAsClip(string imagePath,string customClipName = null, bool ConvertDervivedClipToFrames = false )
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditSounds | UndoActionType.EditClips, "Import Clip");
            int minLength = 1;
            ImportMediaAsClip(customClipName,imagePath, CurrentFrameIndex, ActiveVideoTrackID, minLength,ConvertDervivedClipToFrames);
        }

        /// <summary>
        /// Builds the clip from an in-memory image at the current frame on the active track.
        /// customClipName is not passed on to ImportImageClip.
        /// </summary>
        public void UserAddMedaAsClip(ZuImage img, string customClipName = null, bool ConvertDervivedClipToFrames = false)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditSounds | UndoActionType.EditClips, "Import Clip");
            int minLength = 1;
            ImportImageClip(img, CurrentFrameIndex, ActiveVideoTrackID, minLength);
        }


        /// <summary>
        /// Sorts the paths by recognised type and drops any that are neither image nor video. All
        /// still images become one clip. Each GIF becomes its own clip. Videos are imported one
        /// after another, and one undo snapshot covers the whole batch.
        /// </summary>
        public void UserAddMedaAsClip(string[] mediaPaths, string customClipName= null, bool ConvertDervivedClipToFrames = false)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditSounds | UndoActionType.EditClips, "Import Clip");
            int minLength = 1;

            List<string> gifs = new List<string> ();
            List<string> images = new List<string> ();
            List<string> videos = new List<string> ();

            foreach (string mediaPath in mediaPaths)
            {
                string ext = Path.GetExtension (mediaPath);
                RecognisedFileTypes type = RecognisedFileType (ext);

                if (type == RecognisedFileTypes.Image)
                {
                    // The comparison ignores case, so ".GIF" is also treated as an animated image
                    // rather than a still.
                    if (string.Compare (ext, ".gif", true) == 0)
                        gifs.Add (mediaPath);
                    else
                        images.Add (mediaPath);
                }
                else if (type == RecognisedFileTypes.Video)
                    videos.Add (mediaPath);
            }


            if (images.Count > 0)
                ImportImageClip (images.ToArray (), CurrentFrameIndex, ActiveVideoTrackID, minLength);


            if (gifs.Count > 0)
            {
                foreach (string gifPath in gifs)
                    ImportMediaAsClip (customClipName, gifPath, CurrentFrameIndex, ActiveVideoTrackID, minLength, false);
            }

            if (videos.Count > 0)
            {
                // Each video goes where the previous one ended. injectionIndx advances by the
                // frame count ImportMediaAsClip returns: starting at frame 10, a first video
                // returning 48 puts the next at 58. A video that still has to be converted returns
                // 0, so the next one starts at the same index.
                int injectionIndx = CurrentFrameIndex;
                foreach (var videoPath in videos)
                {
                    injectionIndx += ImportMediaAsClip (customClipName, videoPath, injectionIndx, ActiveVideoTrackID, minLength, ConvertDervivedClipToFrames);
                }
            }

        }

        /// <summary>
        /// Imports only the first path in the list and removes it from the list, so the caller's
        /// list shrinks by one. An empty list does nothing. The import goes through theProject with
        /// no custom name and no frame conversion.
        /// </summary>
        private void ImportMediaItemsList(List<string> remainingFiles, int srtindex, Guid videoTrackID, int minLength)
        {
            if (remainingFiles.Count > 0)
            {
                string importPath = remainingFiles[0];
                remainingFiles.RemoveAt(0);


                theProject.ImportMediaAsClip(null, importPath, srtindex, videoTrackID, minLength, false);

            }
           
        }

        /// <summary>
        /// Like the in-memory image overload above, but the undo snapshot leaves out sounds, since
        /// a still image adds no audio.
        /// </summary>
        public void UserAddImageAsClip(ZuImage dataImage)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditClips, "Import Image");
            int minLength = 1;
            ImportImageClip(dataImage, CurrentFrameIndex, ActiveVideoTrackID, minLength);
        }

        /// <summary>
        /// Chooses the track below the capture track and a minimum length, then places the image at
        /// the current frame. destIndx from the preparation step is not used by this overload.
        /// </summary>
        public void UserAutoAddBackground(ZuImage dataImage)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditClips, "Add background");
            Guid videoTrackID;
            int minLength, destIndx;
            PrepareForBackgroundClipImport(out videoTrackID, out minLength, out destIndx);
            ImportImageClip(dataImage, CurrentFrameIndex, videoTrackID, minLength);
        }

        /// <summary>
        /// Unlike the image overload, a file is placed at destIndx, which is the start of the
        /// capture-track clip covering the current frame, if there is one.
        /// </summary>
        public void UserAutoAddBackground(string imagePath)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditSounds | UndoActionType.EditClips, "Add background");
            Guid videoTrackID;
            int minLength, destIndx;
            PrepareForBackgroundClipImport(out videoTrackID, out minLength, out destIndx);
            ImportMediaAsClip (null,imagePath, destIndx, videoTrackID, minLength, false);
        }

        /// <summary>
        /// Works out where a background goes. A capture track index past the end is reset to 0. If
        /// a clip on the capture track covers the current frame, the destination moves to its start
        /// and the minimum length becomes its length. For example, a 25-frame clip starting at 20
        /// with the current frame at 30 gives destIndx 20 and minLength 25. A track is added at the
        /// bottom when none exists below the capture track.
        /// </summary>
        private void PrepareForBackgroundClipImport(out Guid videoTrackID, out int minLength, out int destIndx)
        {
            destIndx = CurrentFrameIndex;
            minLength = 0;
            if (CaptureTrackIndex >= VideoTracks.Count)
                SetCaptureTrack(0);
            //first make sure track is not empty at the frame, if it is inject,
            ZuVideoClip refClip = VideoTracks[CaptureTrackIndex].ClipFromIndex(CurrentFrameIndex);
            if (refClip != null)
            {
                destIndx = refClip.StartFrameIndex;
                minLength = refClip.LengthInFrames;
            }
            // then check it has one below;
            if (CaptureTrackIndex + 1 >= VideoTracks.Count)
                AddVideoTrackAtBottom();

            int nxtTrkIdx = CaptureTrackIndex + 1;
            // Keeps the chosen index inside VideoTracks even if no track was added below.
            if (nxtTrkIdx >= VideoTracks.Count)
                nxtTrkIdx = VideoTracks.Count - 1;

            ZuVideoTrack nxtTrack = VideoTracks[nxtTrkIdx];

            // With no covering clip, minLength is still 0 here, and a one-frame clip gives 1. Both
            // are replaced by UndoMaxCount.
            if (minLength <= 1)
                minLength = UndoMaxCount;

            videoTrackID = nxtTrack.VideoTrackID;
        }


        /// <summary>
        /// Same flow as the background file import, but the target track is the one above the
        /// capture track.
        /// </summary>
        public void UserAutoAddForeground(string imagePath)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditSounds | UndoActionType.EditClips, "Add foreground");
            Guid videoTrackID;
            int minLength, destIndx;
            PrepareForImportForegroundClip(out videoTrackID, out minLength, out destIndx);
            ImportMediaAsClip (null, imagePath, destIndx, videoTrackID, minLength, false);
        }

        /// <summary>
        /// As with the background image overload, the image goes to the current frame and destIndx
        /// is not used.
        /// </summary>
        public void UserAutoAddForeground(ZuImage dataImage)
        {
            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditClips, "Add foreground");
            Guid videoTrackID;
            int minLength, destIndx;
            PrepareForImportForegroundClip(out videoTrackID, out minLength, out destIndx);
            ImportImageClip(dataImage, CurrentFrameIndex, videoTrackID, minLength);
        }

        /// <summary>
        /// Mirrors the background preparation, but targets the track above the capture track. A
        /// track is added at the top when the capture track is index 0, so that an index above
        /// exists. The covering-clip start and length, and the UndoMaxCount replacement for lengths
        /// of 0 or 1, work as in the background version.
        /// </summary>
        private void PrepareForImportForegroundClip(out Guid videoTrackID, out int minLength, out int destIndx)
        {
            destIndx = CurrentFrameIndex;
            minLength = 0;
            // first check it is not already empty behind;
            ZuVideoClip refClip = VideoTracks[CaptureTrackIndex].ClipFromIndex(CurrentFrameIndex);
            if (refClip != null)
            {
                destIndx = refClip.StartFrameIndex;
                minLength = refClip.LengthInFrames;
            }

            // then check it has one above;
            if (CaptureTrackIndex == 0)
                AddVideoTrackAtTop();

            ZuVideoTrack prevTrack = VideoTracks[CaptureTrackIndex - 1];

            if (minLength <= 1)
                minLength = UndoMaxCount;

            videoTrackID = prevTrack.VideoTrackID;
        }


        /// <summary>
        /// Asks every track to shut down its derived video sources.
        /// </summary>
        private void ShutDownDerviedVideoClips()
        {
            foreach (var track in VideoTracks)
                track.ShutDownDerivedVideoSources();
        }

        /// <summary>
        /// Passes idx to every track, which decides which of its derived clips to shut down.
        /// </summary>
        internal void ShutDownUsedDerviedVideoClips(int idx)
        {
            foreach (var track in VideoTracks)
                track.ShutDownUsedDerviedVideoClips(idx);
        }



        /// <summary>
        /// The preview size for derived clips is PreviewFrameSize, capped to the production size
        /// only when both dimensions exceed it. Preview 1280x720 with production 640x360 becomes
        /// 640x360. Preview 1280x300 keeps its size, since only the width is larger.
        /// </summary>
        public void UpdateDerivedVideoClipSizes(BrataTia.Size productionSize)
        {
            SizeF derviedPreviewSize = PreviewFrameSize;
            if (derviedPreviewSize.Width > productionSize.Width &&
                derviedPreviewSize.Height > productionSize.Height)
            {
                derviedPreviewSize = (SizeF)productionSize;
            }


            foreach (ZuVideoTrack vt in VideoTracks)
                vt.UpdateDerivedVideoClipSizes(productionSize, (BrataTia.Size)derviedPreviewSize);
        }

        public void UserConvertCurrentDervivedClipToFrames()
        {
            // Chroma keys are refreshed whether or not a clip is converted.
            var clip = GetActiveVideoClip();
            if (clip != null && clip.DerivedFromVideoSource)
                ConvertDervivedClipToFrames(clip);
            ChromaKeysChanged();
        }

        /// <summary>
        /// Converts a video-derived clip into separate frames in the background, reporting progress
        /// through a task reporter entry. Undo state is saved first, so the conversion can be
        /// undone as one step.
        /// </summary>
        public void ConvertDervivedClipToFrames(ZuVideoClip clip)
        {
            SaveStateForUndo(UndoActionType.EditFrames, "Convert to frames");
            var convertingTask = ZuBackgroundTaskReporter.TheTaskReporter.AddNewTask(LocalizeTools.GetString("_Converting_video_clip_to_frames"),
                LocalizeTools.GetString("_Converting_video_clip_into_indivdual_frames_which_can_be_editted."));
            convertingTask.TaskStarted();
            int totCount = clip.LengthInFrames;
            // Each converted frame adds onePer percent. With 50 frames, onePer is 2.0. curFrm is
            // post-incremented, so the first callback reports 0 and the 50th reports 98; the
            // task's completion call closes it.
            double onePer = 100.0 / totCount;
            int curFrm = 0;
            clip.ConvertDerivedClipToFrames(
                (updatedFrameID) =>
                {
                    // The timeline cache is flagged for clearing on every frame, but the timeline
                    // is only redrawn while the user is not scrolling it and playback is stopped.
                    shouldClearTimelineCache = true;
                    RefreshFilmViewIfFrameIDCurrent(updatedFrameID);

                    if (!userScrollingTimeline && currentPlayBackMode == PlayBackMode.Stopped)
                        RefreshTimeLine();
                    convertingTask.TaskProgressChanged((int)(curFrm++ * onePer));
                },
                () =>
                {
                    // Chroma keys are refreshed once, after all frames exist, and then the task is
                    // marked complete.
                    ChromaKeysChanged();
                    convertingTask.TaskComplete();
                });


        }



        /// <summary>
        /// Copies or converts a video into VideoSourcesPath under a unique name and returns the
        /// progress task. When the work completes, onCompleteAction receives the destination path.
        /// A .wmv source is always converted. Otherwise the file is trimmed without re-encoding,
        /// between the optional start and end times.
        /// </summary>
        public ZuBackgroundTaskReporter.ReportingTask ImportVideoIntoVideoSourcesFolderAsync(string mediaPath, double? strtTime, double? endTime, bool convert, Action<string> onCompleteAction,ZuBackgroundTaskReporter.ReportingTask importTask = null)
        {
            if(Path.GetExtension(mediaPath).ToLower() == ".wmv")
                convert = true;


            if (!Directory.Exists(VideoSourcesPath))
                Directory.CreateDirectory(VideoSourcesPath);
            string filename = Path.GetFileName(mediaPath);
            string destPath = Path.Combine(VideoSourcesPath, filename);
            // An existing file of the same name gets a unique variant, so no source in the folder
            // is overwritten.
            if (File.Exists(destPath))
                destPath = Utilities.GetUnqiueFilename(destPath);

            ZuVCWrapper.ZuVCWrapper wrap = new ZuVCWrapper.ZuVCWrapper(null);

            // A retry passes its task back in, so progress stays in the same reporter entry and
            // TaskStarted is not repeated.
            if (importTask == null)
            {
                importTask = ZuBackgroundTaskReporter.TheTaskReporter.AddNewTask(LocalizeTools.GetString("_Importing_Video_File"),
                                                                                                LocalizeTools.GetString("Copy video file into project folder"));
                importTask.TaskStarted();
            }
            // A converted file always gets an .mp4 extension, so the name is made unique again
            // after the change.
            if (convert)
                destPath = Utilities.GetUnqiueFilename(Path.ChangeExtension(destPath, ".mp4"));

            // The progress handler also polls IsCancelled, so a cancel stops the wrapper at its
            // next progress report.
            wrap.OnProgressChanged += (sp, ep) =>
                {
                    importTask.TaskProgressChanged(ep.ProgressPercentage);

                    if (importTask.IsCancelled)
                        wrap.Cancel();

                };

            // If a plain trim left no file or an empty file, the import reruns once with convert
            // set to true. The retry keeps the same callback and task. A converted run never
            // retries, since the condition needs convert to be false.
            wrap.OnCompleted += (sw, ew) =>
            {
                FileInfo thisFile = new FileInfo(destPath);
                if ((!thisFile.Exists || thisFile.Length == 0) && !convert)
                {
                    ImportVideoIntoVideoSourcesFolderAsync(mediaPath, strtTime, endTime, true,onCompleteAction, importTask);
                    return;
                }


                // The task completes before the callback runs, so the callback sees the import as
                // finished.
                importTask.TaskComplete();

                if(onCompleteAction != null)
                    onCompleteAction(destPath);
            };

            // A cancel raised from the task reporter also stops the wrapper, even between progress
            // reports.
            importTask.OnTaskCancelled += (object sender, ZuBackgroundTaskReporter.BackgroundTaskEventArgs e) =>
                {
                    wrap.Cancel();
                };

            if (!convert)
                wrap.TrimWithOutReencoding(mediaPath, destPath, strtTime, endTime);
            else
                wrap.ConvertToX264(mediaPath, destPath, strtTime, endTime);
            return importTask;
        }

        /// <summary>
        /// Created on first read, so callers always receive a list, even an empty one.
        /// </summary>
        internal List<ZuTimelineObject.ZuTimelineObjectGroup> TimelineObjectGroups
        {
            get
            {
                if (timelineObjectGroups == null)
                {
                    timelineObjectGroups = new List<ZuTimelineObject.ZuTimelineObjectGroup>();
                }
                return timelineObjectGroups;
            }
        }

        /// <summary>
        /// Turns one file into timeline content and returns the number of frames it adds straight
        /// away. The clip name defaults to the file name without its extension. Images, including
        /// GIFs, go through the GIF splitter. Audio becomes a project sound placed at
        /// DestFrameIndx. Unrecognised types return 0.
        /// </summary>
        private int ImportMediaAsClip(string customClipName, string srcMediaPath, int DestFrameIndx, Guid VideoTrackID, int minNumFrames, bool convertVideoClipToFramesImmediately,Action actionOnFinished = null)
        {
            if(string.IsNullOrWhiteSpace(customClipName))
                customClipName = Path.GetFileNameWithoutExtension (srcMediaPath);
            string ext = Path.GetExtension (srcMediaPath).ToLower ();

            RecognisedFileTypes fileType = RecognisedFileType (ext);

            if (fileType == RecognisedFileTypes.Image)
            {
                ZuAbstractMediaSplitter mediaSptr = new ZuGIFSplitter (srcMediaPath);
                createClipFromMediaSplitter (customClipName, mediaSptr, DestFrameIndx, VideoTrackID, minNumFrames, null, false);
            }
            else if (fileType == RecognisedFileTypes.Video)
            {
                // first make sure the folder for video sources exists
                if (!Directory.Exists(VideoSourcesPath))
                    Directory.CreateDirectory(VideoSourcesPath);

                // Now see if the video is in the video sources folder.
                if (srcMediaPath.ToLower().Contains(VideoSourcesPath.ToLower()))
                {
                    // The folder test is a case-insensitive substring match on the full path. Such
                    // a file is added directly, using the rotation flag read from its info.
                    ZuVCWrapper.ZuVCWrapper wrap = new ZuVCWrapper.ZuVCWrapper(null);
                    wrap.LoadInfo(srcMediaPath);
                    return AddVideoFromVideoSourcesFolderToProject(customClipName, Path.GetFileName(srcMediaPath),
                        DestFrameIndx, VideoTrackID, minNumFrames, wrap.IsRotated90Degrees);
                }
                
                // it isn't so we first need to import into the video sources folder, then add it.
                {
                    // The converted copy is named with a new GUID, so it cannot clash with
                    // existing sources. It gets .mp4, except that .apng sources keep .apng.
                    string newExt = ".mp4";
                    if(ext == ".apng")
                        newExt = ".apng";

                    string filename = Path.ChangeExtension(Guid.NewGuid().ToString(), newExt);
                    ZuVCWrapper.ZuVCWrapper wrap = new ZuVCWrapper.ZuVCWrapper(null);
                    ZuBackgroundTaskReporter.ReportingTask importTask = ZuBackgroundTaskReporter.TheTaskReporter.AddNewTask(LocalizeTools.GetString("_Importing_Video_File"),
                                                                                                    LocalizeTools.GetString("_Converting_video_file_to_improve_performance"));
                    importTask.TaskStarted();
                    var opPath = Path.Combine(VideoSourcesPath, filename);



                    // Conversion progress feeds the import task; this path does not wire up
                    // cancelling.
                    wrap.OnProgressChanged += (sp, ep) => { importTask.TaskProgressChanged(ep.ProgressPercentage); };

                    // The clip is added only after conversion completes, so in this branch the
                    // method returns 0 before the frames exist. It is placed on the main thread,
                    // since it changes the timeline.
                    wrap.OnCompleted += (sw, ew) =>
                    {
                        importTask.TaskComplete();
                        InvokeOnMainThread(() =>
                        {
                            AddVideoFromVideoSourcesFolderToProject(customClipName, filename, DestFrameIndx,
                                VideoTrackID, minNumFrames, wrap.IsFlippedVertically);
                            ZuTimelineObjectController.tmpProcessedGroups.Clear();
                        });
                    };

                    // Only .wmv sources are re-encoded to x264; every other video is trimmed
                    // without re-encoding into the new path.
                    if (Path.GetExtension(srcMediaPath).ToLower() == ".wmv")
                        wrap.ConvertToX264(srcMediaPath, opPath);
                    else
                        wrap.TrimWithOutReencoding(srcMediaPath, opPath);
                }
            }
            else if (fileType == RecognisedFileTypes.Audio)
            {

                // The audio is converted into SoundsPath under the clip name. The sound is limited
                // to MaximumRequiredSoundClipLength.
                ZuSoundConverter convertedSound = new ZuSoundConverter(srcMediaPath, SoundsPath,customClipName);
                ZuSound newsound = AddNewProjectSound(convertedSound, MaximumRequiredSoundClipLength);

                if (newsound != null)
                {
                    AddSoundToTimeline(newsound, DestFrameIndx, 1, null);
                    UpdateAnimationLength();
                    RefreshTimeLine();
                }
                // Returns the sound's length in frames, or 0 when no sound could be added.
                return newsound != null ? newsound.LengthInFrames : 0;
            }
            return 0;
        }

        /// <summary>
        /// Adds a video that is already in the sources folder as a clip, and its audio as a grouped
        /// sound. Any exception is logged and 0 is returned instead of a frame count.
        /// </summary>
        private int AddVideoFromVideoSourcesFolderToProject(string customClipName, string filename, int DestFrameIndx, Guid VideoTrackID, int minNumFrames,bool rotate180)
        {
            try
            {

                // While the timeline holds at most a couple of frames, the project adopts the
                // video's frame rate if it lies between 0 and 50, exclusive, and this is not
                // recorded for undo.
                if(VideoTracks.LastNonEmptyFrameIndx < 2)
                {
                    var wrapper = new ZuVCWrapper.ZuVCWrapper(null);
                    var fullPath = Path.Combine(VideoSourcesPath, filename);
                    wrapper.LoadInfo(fullPath);
                    if (wrapper.FrameRate > 0 && wrapper.FrameRate < 50)
                        SetFrameRate(wrapper.FrameRate, false);
                }

                // The group ties the clip to the sound extracted from it, and is kept in
                // TimelineObjectGroups.
                ZuTimelineObject.ZuTimelineObjectGroup timelineGroup = new ZuTimelineObject.ZuTimelineObjectGroup();
                TimelineObjectGroups.Add(timelineGroup);
                ZuAbstractMediaSplitter mediaSplitter = null;
                ZuBackgroundTaskReporter.ReportingTask taskReporter = null;
                string taskMess = null;

                mediaSplitter = new ZuVideoFrameProvider();
                (mediaSplitter as ZuVideoFrameProvider).VideoConversionFailed += (object o, string outputlog) =>
                {
                    // A failed conversion is logged with the converter's output text.
                    ErrorLog.LogError (new Exception (), outputlog);
                };

                // The provider is set up at the project frame rate and the preview frame size, so
                // the clip's frames match the project.
                mediaSplitter.Setup(VideoSourcesPath, filename, FrameRate, (BrataTia.Size)PreviewFrameSize);

                if (taskReporter != null)
                {
                    taskReporter.OnTaskCancelled += (s, e) =>
                    {
                        mediaSplitter.CancelConversion();
                        taskReporter.TaskComplete();
                    };
                }

                mediaSplitter.ProductionConversionStarted += (sender, e) =>
                {
                    if (taskReporter != null)
                        taskReporter.DefaultShortMessage = taskMess + " " + LC.gs("_(_Stage_2_of_2_)") + " ";
                };

                mediaSplitter.ProductionConversionProgressChanged += (s, e) =>
                {
                    if (taskReporter != null)
                        taskReporter.TaskProgressChanged(e.ProgressPercentage);
                };
                mediaSplitter.ProductionConversionFinished += (s, e) =>
                {
                    if (taskReporter != null)
                        taskReporter.TaskComplete();
                };



                mediaSplitter.ReadyForPreviewFramesToBeRead += (sender, e)=>
                {
                        // Once preview frames can be read, the timeline and film view are redrawn
                        // to show them.
                        RefreshTimeLine ();
                        RefreshFilmView ();
                };

                mediaSplitter.PreviewCreationProgressChanged += (s, e) =>
                {
                    if (taskReporter != null)
                        taskReporter.TaskProgressChanged(e.ProgressPercentage);
                };

                mediaSplitter.PreviewCreationFinished += (sender,e) =>
                {
                };


                // Declared before the audio callback so the lambda captures it. It is assigned at
                // clip creation, which happens before ExtractAudio is called.
                ZuVideoClip clipToMatch = null;
                (mediaSplitter as ZuVideoFrameProvider).AudioExtracted = (string audioUrl, double duration) =>
                {
                    // Sound handling runs on the main thread, since it changes the timeline. A
                    // missing audio file is ignored.
                    InvokeOnMainThread(() =>
                    {
                        if (!File.Exists(audioUrl))
                            return;


                        ZuSoundConverter convertedSound = new ZuSoundConverter(audioUrl, SoundsPath, customClipName);

                        ZuSound newsound = AddNewProjectSound(convertedSound, duration);

                            if (newsound != null)
                            {
                                // The sound starts where the clip starts, or at DestFrameIndx if
                                // there is no clip to match.
                                int destIndx = DestFrameIndx;
                                if(clipToMatch != null)
                                    destIndx = clipToMatch.startIndex;

                                AddSoundToTimeline(newsound, destIndx, 1, timelineGroup);
                                if (newsound.LengthInFrames != clipToMatch.LengthInFrames)
                                {
                                    // The clip's speed is scaled so its length matches the sound.
                                    // For a 120-frame sound and a 100-frame clip, changeAmount is
                                    // 1/(120/100), about 0.833.
                                    double changeAmount = 1.0/((double)newsound.LengthInFrames/(double)clipToMatch.LengthInFrames);
                                    clipToMatch.ChangeSpeed(changeAmount);
                                }
                            }
                        }
                    );
                };

                clipToMatch = createClipFromMediaSplitter(customClipName, mediaSplitter, DestFrameIndx, VideoTrackID, minNumFrames, timelineGroup, false);
                ZuTimelineObjectController.tmpProcessedGroups.Clear();
                // Audio is extracted only after the clip exists, so the callback can line the
                // sound up with it.
                mediaSplitter.ExtractAudio (SoundsPath);
                RefreshFilmView ();

                // Returns the provider's frame count, which the multi-video import uses to place
                // the next video.
                return mediaSplitter.NumberOfFrames;
            }
            catch (Exception e)
            {
                ErrorLog.LogError(e, "ImportMedia");
            }
            return 0;
        }

        /// <summary>
        /// Builds the clip for the splitter's type. A GIF splitter gets the minimum length and a
        /// per-frame refresh callback; a video frame provider is wrapped directly. The clip can
        /// then be converted to frames, added to the group, named and placed. The method returns
        /// the new clip.
        /// </summary>
        private ZuVideoClip createClipFromMediaSplitter(string customName, ZuAbstractMediaSplitter mediaSplitter, int DestFrameIndx, Guid VideoTrackID, int minNumFrames, ZuTimelineObject.ZuTimelineObjectGroup destGroup, bool convertVideoClipToFramesImmediately)
        {
            ZuVideoTrack theTrack = VideoTracks.GetTrack(VideoTrackID);
            ZuVideoClip newClip = null;

            if (mediaSplitter is ZuGIFSplitter)
            {
                newClip = new ZuVideoClip(theTrack, mediaSplitter, minNumFrames, (updatedFrameID) =>
                {
                    shouldClearTimelineCache = true;
                    RefreshFilmViewIfFrameIDCurrent(updatedFrameID);

                    // Per-frame updates redraw the timeline only while the user is not scrolling
                    // it and playback is stopped.
                    if (!userScrollingTimeline && currentPlayBackMode == PlayBackMode.Stopped)
                        RefreshTimeLine();
                });
            }
            else if (mediaSplitter is ZuVideoFrameProvider)
                newClip = new ZuVideoClip(theTrack, (mediaSplitter as ZuVideoFrameProvider));


            if (convertVideoClipToFramesImmediately)
                ConvertDervivedClipToFrames(newClip);

            if (destGroup != null)
                destGroup.Add(newClip);

            newClip.ClipName = customName ;


            if (newClip != null)
                theTrack.PlaceClip(newClip, DestFrameIndx,ZuVideoTrack.ClipMoveMethod.Shuffle);

            // The animation length is recomputed before the redraw, so the timeline shows the new
            // end.
            UpdateAnimationLength();
            RefreshTimeLine();
            return newClip;
        }

        /// <summary>
        /// Makes one clip from all the given image files, with the same per-frame refresh rule as
        /// GIF clips. It places the clip at DestFrameIndx with Shuffle, then updates the animation
        /// length and redraws the timeline.
        /// </summary>
        private void ImportImageClip(string[] imageFilenames, int DestFrameIndx, Guid VideoTrackID, int minNumFrames)
        {
            ZuVideoTrack theTrack = VideoTracks.GetTrack(VideoTrackID);


            ZuVideoClip newClip = new ZuVideoClip(theTrack, imageFilenames, minNumFrames, (updatedFrameID) =>
                {
                    shouldClearTimelineCache = true;
                    RefreshFilmViewIfFrameIDCurrent(updatedFrameID);

                    if (!userScrollingTimeline && currentPlayBackMode == PlayBackMode.Stopped)
                        RefreshTimeLine();
                });



            theTrack.PlaceClip(newClip, DestFrameIndx, ZuVideoTrack.ClipMoveMethod.Shuffle);
            UpdateAnimationLength();
            RefreshTimeLine();
        }

#endregion




    }
}
