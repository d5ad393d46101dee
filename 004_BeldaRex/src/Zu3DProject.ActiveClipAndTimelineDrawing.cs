/*
 * Implements whole-clip undo and redo, access to the active clip, user edits on the timeline, and
 * the drawing of the timeline. Whole-clip undo pops an entry and pushes an opposite entry, locks
 * the clip, then swaps frame image files between the undo folder and the live image folder on a
 * background task. The active clip is whichever clip in the active video track covers
 * CurrentFrameIndex, and most of the accessors and edits start from it. User edits call
 * SaveStateForUndo before changing anything and then refresh the film view and the timeline.
 * Drawing paints the background, sounds, titles, video tracks, top bar, overlays and frame cursor
 * in order, and finally the lock-guarded cached row headers.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using BrataTia;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace BeldaRex
{
    partial class Zu3DProject : ISerializable
    {
        #region actions

        //*******************************************
        //* move selected titles or frames undo implementation

        #region Undo Redo Whole Clip Actions


        /// <summary>
        /// Cancels any whole clip action and returns weather or not the cancel operation succeded
        /// </summary>
        /// <returns></returns>
        public bool CancelWholeClipProcessing()
        {
            // With no cancellation source there is nothing to cancel, so the result depends only
            // on whether an action is already underway.
            if (wholeClipProcessingCancellationSource != null)
            {
                // After signalling cancellation, the calling thread blocks and polls the underway
                // flag every 10 ms, at most 500 times, which is roughly 5 seconds.
                wholeClipProcessingCancellationSource.Cancel();
                int tryingtoCancelCnt = 0;
                while (wholeClipProcessingActionIsUnderway && tryingtoCancelCnt < 500)
                {
                    System.Threading.Thread.Sleep(10);
                    ++tryingtoCancelCnt;
                    if (tryingtoCancelCnt > 100)
                    {
                        //stall
                    }
                }
            }
            // True when nothing is running after the wait; false when the action was still
            // underway once the polling window ran out.
            return (!wholeClipProcessingActionIsUnderway);
        }

        /// <summary>
        /// Async undo whole clip action, will cancel any existing whole clip processing action
        /// </summary>
        /// <param name="type"></param>
        /// <param name="imgType"></param>
        /// <returns></returns>
        bool UndoWholeClipActionsAsync(UndoRedoType type, ImageType imgType)
        {
            //if currently undoing whole clip actions, cancel 
            if (wholeClipProcessingActionIsUnderway)
            {
                // When an action is running, this call only requests cancellation and reports
                // false, and no undo is started, so the caller has to try again later.
                this.CancelWholeClipProcessingAsync();
                return false;
            }
            // The private worker does the stack handling and the file swapping.
            return this.undoWholeClipActionsAsync(type, imgType);
        }

        /// <summary>
        /// internal undo whole clip actions method must only be called in a thread safe manner
        /// </summary>
        /// <param name="type"></param>
        /// <param name="imgType"></param>
        /// <returns></returns>
        bool undoWholeClipActionsAsync(UndoRedoType type, ImageType imgType)
        {
            // Pops from the stack that matches type; null means there is nothing to apply, and it
            // returns false before any file or stack is touched.
            WholeClipUndoInfo storedUndoPaths = WholeClipUndoRedos.PopItem(type);
            if (storedUndoPaths == null) return false;
            // The new entry has the same clip and image type, and it collects the current live
            // files so that the opposite action can bring them back.
            WholeClipUndoInfo newUndoPaths = new WholeClipUndoInfo(storedUndoPaths.ClipID, storedUndoPaths.ImgType);
            // A non-null return is an earlier entry taken back from the opposite stack, and its
            // folder is deleted just below.
            var oldUndo = WholeClipUndoRedos.PushOppositeItem(newUndoPaths, type);
            if (oldUndo != null)
            {
                //delete the organically large single frame files so they don't build up over time as users use this undo
                oldUndo.DeleteFolder();
            }
            // The folder paths go into locals so that the background task can still use them after
            // this method has returned.
            var storedUndoToMakeLivePath = storedUndoPaths.PathToUndoFolder;
            var newUndoToStorePath = newUndoPaths.PathToUndoFolder;
            // Live images sit under the data folder plus the default image path, and each frame's
            // relative image path is joined onto this root.
            var livePath = Path.Combine(DataFolderPath, DefaultImagePath);

            // Every video track is searched for the stored clip ID, and the first track that holds
            // it wins.
            ZuVideoClip theClip = null;
            foreach (ZuVideoTrack videotrack in this.VideoTracks)
            {
                theClip = videotrack.GetClipByID(storedUndoPaths.ClipID);
                if (theClip != null) break;
            }
            //locking this image access prevents drawing or a new whole clip action starting while this one is being performed.
            // The lock is held until this undo thread refreshes all images and unlocks
            try
            {
                // If no track holds the clip, theClip is still null and this call throws; the
                // catch logs the error and returns false.
                theClip.LockImageAccessToCapturedImages();
                RefreshTimeLine();
            }
            catch (Exception ex)
            {
                ErrorLog.LogError(ex, "Undo Whole Clip Actions Async");
                return false;
            }
            // Only the visible frames of the requested image type are processed, and the list is
            // taken here before the task runs.
            var framesToProcess = theClip.GetReferencesToVisibleFrames(imgType);
            // The task is created unstarted and started explicitly below, so the method returns as
            // soon as the work is scheduled, not when the files are restored.
            Task undoAsync = new Task(() =>
            {
                if (type == UndoRedoType.Undo) framesToProcess.Reverse(); //undo backwards, should be more efficient this way

                foreach (AnimationFrame frme in framesToProcess)
                {
                    // The undo copy is looked up by the frame's bare file name in one undo folder,
                    // while the live file uses the frame's full relative path.
                    var undoPathfileName = Path.Combine(storedUndoToMakeLivePath, frme.GetFullImageFilename(imgType));
                    var livePathFileName = Path.Combine(livePath, frme.GetFullImagePath(imgType));
                    var oppositeUndo = Path.Combine(newUndoToStorePath, frme.GetFullImageFilename(imgType));
                    // A frame with no stored undo file is left unchanged, but it is still unlocked
                    // below.
                    if (File.Exists(undoPathfileName))
                    {
                        //make opposite undo
                        Utilities.TolerantFileCopy(livePathFileName, oppositeUndo);
                        //copy old file to live 
                        Utilities.TolerantFileCopy(undoPathfileName, livePathFileName);

                        // Once the file is replaced, the preview is rebuilt and the caches are
                        // cleared, so drawing reads the restored image instead of cached pixels of
                        // the old one.
                        frme.RecreateCapturePreviewImage(this.PreviewFrameSize);
                        frme.ClearImageCaches();
                        frme.ClearCapturedImageCache();
                        // The film view is redrawn only when this frame is the one it is currently
                        // showing.
                        RefreshFilmViewIfFrameIDCurrent(frme.FrameID);
                    }
                    //background safe 
                    frme.UnLockEditImageAccess();
                    RefreshTimeLine();  //not really thread safe...
                }



                this.RefreshTimeLine(); //...here
            });  //searches and img copying are in a background process (thread)
            //so this caller method doesn't block
            undoAsync.Start();

            // True only means the background task has started; the files may still be in the
            // middle of being swapped.
            return true;

        }
        #endregion

        #region Active clip access

        /// <summary>
        /// True only when an active clip exists and was made from a video source.
        /// </summary>
        public bool IsActiveVideoClipDerivedFromVideoSource
        {
            get
            {
                ZuVideoClip activeClip = this.GetActiveVideoClip();
                return activeClip != null && activeClip.DerivedFromVideoSource;
            }
        }

        /// <summary>
        /// Without an active clip this returns the default RectangleF instead of null.
        /// </summary>
        public RectangleF GetActiveClipCrops()
        {
            ZuVideoClip activeClip = this.GetActiveVideoClip();
            if (activeClip != null) return activeClip.CropRectangle;
            return default(RectangleF);
        }

        /// <summary>
        /// Transforms are read for the current node index; a newly created ZuMatrixData stands in
        /// when there is no active clip.
        /// </summary>
        public ZuMatrixData GetActiveClipTransforms()
        {
            ZuVideoClip activeClip = this.GetActiveVideoClip();
            if (activeClip != null) return activeClip.GetTransformationData(currentNodeIndx);
            return new ZuMatrixData();
        }

        /// <summary>
        /// The matrix is applied to the whole active clip at the current node index and both views
        /// are redrawn; nothing happens when there is no active clip.
        /// </summary>
        public void SetActiveClipTransforms(ZuMatrixData m)
        {
            ZuVideoClip activeClip = this.GetActiveVideoClip();
            if (activeClip != null)
            {
                activeClip.SetWholeClipTransforms(m, currentNodeIndx);
                RefreshFilmView();
                this.RefreshTimeLine();
            }
        }

        /// <summary>
        /// Null covers two cases: there is no active clip, or the clip did not come from a video
        /// source.
        /// </summary>
        public string GetActiveClipVideoSourceFile()
        {
            ZuVideoClip activeClip = this.GetActiveVideoClip();
            if (activeClip != null && activeClip.DerivedFromVideoSource) return activeClip.GetVideoSourceFilePath();
            return null;
        }

        /// <summary>
        /// Both outputs are null when there is no active clip; otherwise the clip fills them in
        /// from its video source trims.
        /// </summary>
        public void GetActiveClipTrims(out double? strTrimmedSeconds, out double? endTrimmedTimeSeconds)
        {
            ZuVideoClip activeClip = this.GetActiveVideoClip();
            if (activeClip == null)
            {
                strTrimmedSeconds = null;
                endTrimmedTimeSeconds = null;
                return;
            }
            activeClip.GetValuesForVideoSourceClipTrims(out strTrimmedSeconds, out endTrimmedTimeSeconds);
        }

        /// <summary>
        /// The clip is looked up through theProject. The undo state is saved, the second-based
        /// trims become frame indices, the track is trimmed, and synced sounds whose edges lined up
        /// with the old clip edges are shifted to match.
        /// </summary>
        public void UpdateClipVideoTrims(Guid refClipID, double? lowerTrimSeconds, double? upperTrimSeconds)
        {
            ZuVideoClip clip = theProject.GetVideoClipByID(refClipID);
            if (clip == null) return;
            // The undo state is saved before anything changes, and only when the clip exists,
            // because a missing clip returns just above.
            this.SaveStateForUndo(UndoActionType.EditClips, LC.gs("Trim video clip"));
            int newStartIndx;
            int newEndIndx;
            // Converts the lower and upper trims in seconds into the new start and end frame
            // indices of the clip.
            clip.GetValuesForVideoSourceClipTrims(lowerTrimSeconds, upperTrimSeconds, out newStartIndx, out newEndIndx);
            ZuVideoTrack track = VideoTracks.GetTrack(clip.VideoTrackID);
            // The old bounds are captured before trimming so that the synced sounds can be moved
            // by the difference afterwards.
            int oldStartIndx = clip.startIndex;
            int oldEndIndx = clip.EndFrameIndx;
            List<ZuSound> syncedSounds = null;
            // Synced sounds are gathered before the track update changes the clip's extent; a clip
            // with no group has none.
            if (clip.TimelineObjectGroup != null) syncedSounds = clip.TimelineObjectGroup.SyncedSounds(clip);
            if (track != null) track.UpdateTrimmingClip(clip, newStartIndx, newEndIndx);
            // After the track update, startIndex is put back to its value from before the trim.
            clip.startIndex = oldStartIndx;
            if (syncedSounds != null)
            {
                foreach (ZuSound sound in syncedSounds)
                {
                    // Only a sound that started exactly at the old clip start is adjusted; for
                    // example, an old start of 10 and a new start of 14 add 4 to its start offset.
                    if (sound.StartFrameIndex == oldStartIndx) sound.StartOffsetFrameCount += newStartIndx - oldStartIndx;
                    // Only a sound that ended exactly at the old clip end is adjusted; for
                    // example, an old end of 50 and a new end of 45 add 5 to its end offset.
                    if (sound.EndFrameIndx == oldEndIndx) sound.SetEndOffset(sound.EndOffsetFrameCount + (oldEndIndx - newEndIndx));
                }
            }
            // Trimming changes the clip length, so the total animation length is worked out again
            // before the views are redrawn.
            this.UpdateAnimationLength();
            RefreshFilmView();
            this.RefreshTimeLine();
        }

        /// <summary>
        /// The active clip is the clip in the active video track that covers CurrentFrameIndex; the
        /// result is null when either the track or the clip is missing.
        /// </summary>
        ZuVideoClip GetActiveVideoClip()
        {
            ZuVideoClip activeClip = null;
            ZuVideoTrack activeTrack = VideoTracks.GetTrack(ActiveVideoTrackID);
            if (activeTrack != null) activeClip = activeTrack.ClipFromIndex(this.CurrentFrameIndex);
            return activeClip;
        }

        /// <summary>
        /// Guid.Empty tells the caller that there is no active clip.
        /// </summary>
        public Guid GetActiveVideoClipID()
        {
            ZuVideoClip activeClip = this.GetActiveVideoClip();
            if (activeClip != null) return activeClip.ID;
            return Guid.Empty;
        }

        /// <summary>
        /// Only the ordinary undo and redo stacks are emptied; WholeClipUndoRedos is left as it is.
        /// </summary>
        public void ClearUndoRedo()
        {
            UndoActions.Clear();
            RedoActions.Clear();
        }

        #endregion


        
        #endregion actions


        //*******************************************
        //* paint overlying timeline stuff like selection rect, and frame cursors

        #region drawtimeline  "many undocumented parameter variables are specific for ipad and/or for us windows version"
        void DrawDraggingFrames(ZuFrameSelection frames, int FrameOffset, int TrackOffset, BrataTiaContext g)
        {
            // A null selection or an empty frame list draws nothing.
            if (frames == null) return;
            if (frames.FrameList.Count == 0) return;
            for (int indx = 0; indx < frames.FrameList.Count; ++indx)
            {
                var frame = frames.FrameList[indx];
                // Frames that come from a video source are skipped, so only captured frames get a
                // dragged thumbnail and outline.
                if (!frame.IsFromVideoSource)
                {
                    ZuImage img = this.GetThumbnailImage(frame);
                    // Example: with StartFrameIndex 10, FrameOffset 2, indx 3 and FrameWidth 40,
                    // the left edge is (10+2+3)*40 = 600.
                    int FrameLeftEdge = (int)((frames.StartFrameIndex + FrameOffset + indx) * FrameWidth);
                    // TrackOffset moves the dragged frames onto another video track as they are
                    // drawn.
                    int TrackIndx = frames.VideoTrackIndex + TrackOffset;
                    // Each frame box starts 5 pixels above the top of its target track and has the
                    // height of that track.
                    RectangleF imgBounds = new RectangleF(FrameLeftEdge,
                        TopOfVideoTrack(TrackIndx) - 5,
                        (int)FrameWidth,
                        this.HeightOfVideoTrack(TrackIndx));
                    if (img != null)
                    {
                        g.DrawImage(img, imgBounds, true, true);
                        // Each thumbnail is disposed right after it is drawn.
                        img.Dispose();
                    }

                    // The black outline is drawn even when no thumbnail image could be obtained.
                    g.StrokeRectangle(ZuColor.Black, 1, imgBounds);
                }
            }
        }

        void DrawTimeLineSelectionRect(BrataTiaContext g)
        {
            // The rectangle is drawn only while the user is dragging a selection and the rectangle
            // is not empty.
            if (curTimeLineAction == TimelineUserAction.DrawingSelectionRect && selectionRect != RectangleF.Empty)
            {
                // A white dash and a black dash are drawn with phases 3 apart, so the outline
                // alternates between the two colours; the phase follows selectionOutLineTicker, so
                // changing the ticker moves the dashes.
                selectionRectdash.Phase = selectionOutLineTicker;
                selectionRectInverteddash.Phase = 3 + selectionOutLineTicker;
                g.StrokeRectangle(ZuColor.White, 1, selectionRect, selectionRectdash);
                g.StrokeRectangle(ZuColor.Black, 1, selectionRect, selectionRectInverteddash);
            }
        }

        #endregion


        //*******************************************
        //* user actions

        #region actions


        /// <summary>
        /// the clip is selected before calling this so this only gets called if it's a single frame, I don't think you can delete the last frame of a video source so tests for that are not needed.
        /// </summary>
        public void UserDeleteCurrentFrame()
        {
            // The undo state is saved before the frame is removed so that the deletion can be
            // undone.
            SaveStateForUndo(UndoActionType.EditFrames, LocalizeTools.GetString("urDeleteFrame"));
            this.VideoTracks[this.ActiveVideoTrackIndex].UserDeleteFrame(this.CurrentFrameIndex);
            // At frame 0 the node index stays where it is; otherwise currentNodeIndx moves to the
            // frame before the deleted one.
            if (this.CurrentFrameIndex > 0) this.currentNodeIndx = this.CurrentFrameIndex - 1;
            this.UpdateAnimationLength();
            RefreshFilmView();
            this.RefreshTimeLine();
            this.RefreshTimelineFunctionBtns();
        }

        /// <summary>
        /// refreshes the complete film view and the timeline.
        /// </summary>
        public void UserDeleteSelectedTimelineObject()
        {
            #region establish how to save undo info so action can be undone, if text box is selected delete letters till no text, if text box is empty remove from timeline
            // The selected titles are collected into a separate list, so that they are deleted
            // only after the loop over Titles has finished.
            bool anySoundSelected = this.activeSounds.AreSoundsSelected();
            bool anyTitleSelected = false;
            ArrayList tobeRemovedTitles = new ArrayList();
            foreach (ZuTitle title in Titles)
            {
                if (title.Selected)
                {
                    tobeRemovedTitles.Add(title);
                    anyTitleSelected = true;
                }
            }
            var anySelected = false;
            // Any selected frame count above zero counts as a frame selection.
            var frameCount = this.GetNumFramesSelected();
            if (frameCount > 0) anySelected = true;

            // With nothing at all selected, only the current frame is deleted, and that path saves
            // its own undo entry.
            if (!anySelected && !anyTitleSelected && !anySoundSelected)
            {//if no selection, delete current frame 
                this.UserDeleteCurrentFrame();
                return;
            }
            //else delete all the selected clips
            string undoString = LocalizeTools.GetString("urDeleteTimelineObjects");
            UndoActionType undotype = UndoActionType.None;
            // Frames alone record frame and title edits together, and the message is singular for
            // a single frame and plural otherwise.
            if (anySelected && !anyTitleSelected && !anySoundSelected)//remove frames, could be a clip, or part of a clip
            {
                undotype = UndoActionType.EditFrames | UndoActionType.EditTitles; //(titles are not seperate but this will be lumped in with titles)
                if (frameCount <= 1) undoString = LocalizeTools.GetString("urDeleteFrame");
                else undoString = LocalizeTools.GetString("urDeleteFrames");


            }
            else if (anySoundSelected && !anyTitleSelected && !anySelected)
            {
                // Sounds alone record only sound edits.
                undotype = UndoActionType.EditSounds;
                undoString = LocalizeTools.GetString("urDeleteSounds");
            }
            else if (anyTitleSelected && !anySoundSelected && !anySelected)
            {
                undotype = UndoActionType.EditFrames | UndoActionType.EditTitles; //(frames are not seperate but this will be lumped in with titles)
                undoString = LocalizeTools.GetString("urDeleteTitles");
            }
            else
            {//many types          
                // A mixed selection ORs together the flags of every kind that is selected and
                // keeps the generic message.
                if (anySelected) undotype |= UndoActionType.EditFrames | UndoActionType.EditTitles;
                if (anySoundSelected) undotype |= UndoActionType.EditSounds;
                if (anyTitleSelected) undotype |= UndoActionType.EditTitles | UndoActionType.EditFrames;
                undoString = LocalizeTools.GetString("urDeleteTimelineObjects");
            }
            #endregion
            // One undo entry covers every deletion below, whatever kinds were selected.
            this.SaveStateForUndo(undotype, undoString);
            foreach (ZuTitle title in tobeRemovedTitles)
            {
                this.DeleteTitle(title);
            }
            this.activeSounds.RemoveSelectedSounds();
            // Zoomed in, the selected frames are deleted, and the argument is true only when
            // exactly one frame is selected; zoomed out, whole selected clips are deleted.
            if (this.TimelineIsZoomedIn)
            {              
                if (frameCount == 1)
                {

                    this.DeleteSelectedFrames(true);
                }
                else
                {

                    this.DeleteSelectedFrames(false);
                }
            }
            else
            {
                // The other tracks are extended only when there is a single video track.
                var ExtendOtherTracks = this.VideoTrackCount == 1;
                this.DeleteSelectedClips(ExtendOtherTracks);
            }


            RefreshFilmView(); //refresh full film view and timeline
            this.RefreshTimeLine();
        }

        //* once a title object is created it is always in the table
        // so even if it is deleted ( text)'s length set to zero, it is still in the table, just not visible,
        // also it would be necessary to reenable user interaction with it if text was restored, so the check ( with undo
        // removing the user Interaction) would still be necessary
        private void DeleteTitle(ZuTitle title)
        {
            ZuVideoClip clipHoldingTimelineTitle = null;
            bool setTitleFilmHoldingClipToSelected = false;
            if (clipHoldingTimelineTitle != null)
            {
                this.SelectClip(clipHoldingTimelineTitle, TimeLineObjectSelectionModes.Single);
                setTitleFilmHoldingClipToSelected = true;
            }
            this.RemoveAndDisposeTitle(title, setTitleFilmHoldingClipToSelected);
        }

        public void UserSplitTimelineObject()
        {
            // Nothing is split when there are no playback frames.
            if (this.CurrentPlaybackFrames != null)
            {
                var undotype = UndoActionType.None;
                // The undo flags come from whatever is selected at the current frame, so a sound,
                // a title and a clip there can all add their flag.
                if (this.activeSounds.IsSoundAtIndexSelected(this.CurrentFrameIndex)) undotype |= UndoActionType.EditSounds;
                if (this.Titles.IsTitleAtIndexSelected(this.CurrentFrameIndex)) undotype |= UndoActionType.EditTitles;
                if (IsClipAtIndexSelected(this.CurrentFrameIndex)) undotype |= UndoActionType.EditFrames;

                string undoString = LocalizeTools.GetString("urSplitTimelineObjects");
                // A single kind gets its own message; a mix, or no flags at all, keeps the generic
                // one.
                if (undotype == UndoActionType.EditSounds) undoString = LocalizeTools.GetString("urSplitSound");
                if (undotype == UndoActionType.EditTitles) undoString = LocalizeTools.GetString("urSplitTitle");
                if (undotype == UndoActionType.EditFrames) undoString = LocalizeTools.GetString("urSplitClip");
                this.SaveStateForUndo(undotype, undoString);
                // Titles, sounds and selected clips are all split at the same frame index before
                // the groups are worked out again.
                Titles.SplitTitlesAtIndex(this.CurrentFrameIndex);
                activeSounds.SplitSoundsAtIndex(this.CurrentFrameIndex);
                SplitSelectedClipsAtFrame(); //also updates the current playback frame
              
                // Splitting can leave pieces outside their original group, so they are regrouped
                // after every split.
                this.RemapTimelineObjectGroups();
               
                RefreshTimeLine();
            }
        }

        private void RemapTimelineObjectGroups()  //after split or merge, orphaned objects get regrouped
                                                  // the old group maintains only the original track sound clips which is correct 
                                                  // because we only edit integrally grouped objects (every other method over in deep editor manages corresponding caption or sound clips)
        {
            // One dictionary is passed by ref through titles, sounds and every video track, so
            // objects of different kinds can join the same new group, keyed by Guid; each new
            // group is then added to TimelineObjectGroups.
            var newGroups = new Dictionary<Guid, ZuTimelineObject.ZuTimelineObjectGroup>();
            this.Titles.ReGroupOrphanedTimelimeObjects(ref newGroups);
            this.activeSounds.ReGroupOrphanedTimelimeObjects(ref newGroups);
            foreach (ZuVideoTrack track in VideoTracks)
            {
                track.ReGroupOrphanedTimelimeObjects(ref  newGroups);
            }
            foreach(var group in newGroups.Values)
            {
                this.TimelineObjectGroups.Add(group);
            }
        }

        public void UserHoldFrame(PointF cxLocation, int frmCount)
        {
            // The undo state is saved before the hit test, so it is saved even when the point is
            // not on a video track.
            this.SaveStateForUndo(UndoActionType.EditFrames, LocalizeTools.GetString("uHoldFrame"));
            var TimelineLocation = this.GetTimelineLocationInfo(cxLocation, false);

            // Only a hit on a video track holds a frame; any other track type changes nothing,
            // although the length and the timeline are still refreshed.
            if (TimelineLocation.TrackType == TimelineTrackType.Video)
            {
                VideoTracks[TimelineLocation.VideoTrackIndx].UserHoldFrame(TimelineLocation.FrameIndx, frmCount);
            }

            this.UpdateAnimationLength();
            this.RefreshTimeLine();

        }

        /// <summary>
        /// True as soon as any video track reports a selected clip at the index.
        /// </summary>
        bool IsClipAtIndexSelected(int frmIndx)
        {
            foreach (ZuVideoTrack videotrack in this.VideoTracks)
            {
                if (videotrack.IsClipAtIndexSelected(frmIndx))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region draw timeline


        public bool ShouldDisplayLowResImages
        {
            get
            {
                // Low resolution images are used while playing, while the play cursor is being
                // dragged and while the timeline is being scrolled.
                return (CurrentPlayBackMode != PlayBackMode.Stopped)
                    || (curTimeLineAction == TimelineUserAction.MovingPlayCursor)
                    || theProject.UserScrollingTimeline;
            }
        }

        private void ScrollHorizontalToFrame(int FrameIndx, double percentdistfromleftEdge = 0.5, bool allowNegative = false)
        {
            // The target is the frame's left edge; the percentage and the allowNegative flag are
            // passed to the handler unchanged, and with no handler nothing scrolls.
            double refLocation = this.FrameLeftEdge(FrameIndx);
            if(this.UpdateTimelineXScroll != null)
            {
                this.UpdateTimelineXScroll(refLocation, percentdistfromleftEdge, allowNegative);
            }
        }

        public bool UserScrollingTimeline { get { return this.userScrollingTimeline; } }
        public void UserStartScrollingTimeline(BrataTia.PointF scrollPos)
        {
            // Starting a scroll stops playback, and the scrolling flag switches drawing to low
            // resolution images.
            this.userScrollingTimeline = true;
            this.Stop();

            if (CurrentPlaybackFrames != null)
            {
                // Records how far the current frame's left edge lies from the scroll position; for
                // example, a left edge at 400 with a scroll X of 250 stores 150.
                frameCursorDistFromLeftEdgeWhenScrolling = this.FrameLeftEdge(CurrentFrameIndex) - scrollPos.X;
            }

        }

        public void UserScrolledTimeline(BrataTia.PointF newScrollPos)
        {
            // Scroll events are ignored during a pinch zoom.
            if (this.userPinchZooming) return;
            this.Stop();

            double sx = this.SetScrollingCursorXPos(newScrollPos);
            // Example: with a frame start of 560 and FrameWidth 40, 560/40 rounds to frame 14.
            this.GotoFrameAtIndx((int)Math.Round(sx / FrameWidth));
           
            this.RefreshTimeLine();
            this.RefreshFilmView();
        }

        public void UserStartedZooming()
        {
            userPinchZooming = true;
        }

        public void UserStopZooming()
        {
            userPinchZooming = false;
        }

        private double   SetScrollingCursorXPos(BrataTia.PointF newScrollPos)
        {
            // The offset stored when scrolling began is snapped to a frame edge and added to the
            // new scroll position, which keeps the cursor at the same place relative to the
            // frames.
            double frameStartX = this.RoundToNearestFrameEdge(frameCursorDistFromLeftEdgeWhenScrolling) + newScrollPos.X; //get appropriately scrolled distance from left edge of frame while keeping cursor in frame centre
            // The cursor sits in the middle of that frame; for example, a start of 560 with
            // FrameWidth 40 puts it at 580.
            this.scrollingFrameCursorX = frameStartX + FrameWidth / 2;
            return frameStartX;
        }
  

        public void UserStopScrollingTimeline()
        {
            // Clearing the flag ends the low resolution drawing, and both views are redrawn.
            this.userScrollingTimeline = false;
            this.RefreshTimeLine();
            this.RefreshFilmView();
        }


        public void DrawFrameCursor(BrataTiaContext g, RectangleF visibleRect, double xScroll, double yScroll, bool isScrolling)
        {
            // The cursor always draws when stopped, and while playing only if the interface setting
            // allows it.
            if (CurrentPlayBackMode == PlayBackMode.Stopped || theInterfaceSettings.DrawPlayCursorWhilstPlaying)
            {
                // The state is saved and the context translated down by yScroll, so the cursor
                // lines start at the top of the visible area.
                g.SaveState();
                g.TranslateTransform(0, yScroll);
                double FrameCursorX;
                // The cursor x comes from the scroll cursor while scrolling, from the drag
                // position while the play cursor is dragged, and otherwise from the centre of the
                // current node's frame.
                if (isScrolling)
                    FrameCursorX = scrollingFrameCursorX;
                else if (this.curTimeLineAction == TimelineUserAction.MovingPlayCursor)
                    FrameCursorX = draggingPos.X;
                else
                    FrameCursorX = FrameLeftEdge(currentNodeIndx) + FrameWidth / 2;
                g.DrawLine(ZuColor.Red, 1f, new PointF(FrameCursorX, 0), new PointF((int)FrameCursorX, visibleRect.Height + yScroll)); //rounding to overcome creeping deviation to left 
                g.DrawLine(ZuColor.Black, 1f, new PointF(FrameCursorX + 1, 0), new PointF((int)FrameCursorX + 1, visibleRect.Height + yScroll));

                // xleft is the left edge of the frame the cursor is centred on.
                double xleft = FrameCursorX - FrameWidth / 2;
                //Zoomed In, a red rect is drawn around the "current frame" with the 
                //visible edges being a fraction of the frame width
                //Zoomed Out, a red rect is drawn around the frame
                int YPosVideoTrack = TopOfVideoTrack(ActiveVideoTrackIndex);
                int YHeightVideoTrack = HeightOfVideoTrack(ActiveVideoTrackIndex);
                double W = FrameWidth;
                RectangleF rect = new RectangleF(xleft, YPosVideoTrack, W, YHeightVideoTrack);
                double lineWidth = 1;
                // Both zoom states build the same rectangle; only the line width differs, 1 when
                // zoomed out and FrameHBorder when zoomed in.
                if (TimeLineZoom == TimeLineState.ZoomedOut)
                {
                    rect = new RectangleF(xleft, YPosVideoTrack, W, YHeightVideoTrack);
                }
                else
                {
                    lineWidth = FrameHBorder;
                    rect = new RectangleF(xleft, YPosVideoTrack, W,
                                YHeightVideoTrack);
                }
                //and draw the slider
                rectGrabPlayingCursorHeader = new RectangleF(FrameCursorX - LocalizeTools.TimelineSlider.RetinaWidth / 2, 0, LocalizeTools.TimelineSlider.RetinaWidth, LocalizeTools.TimelineSlider.RetinaHeight);
                RectangleF sliderrect = rectGrabPlayingCursorHeader;
                sliderrect.Offset(2, 0);
                g.DrawImage(LocalizeTools.TimelineSlider, sliderrect, true, true);
                // The state is restored before the red frame rectangle is drawn, so that rectangle
                // is not shifted by yScroll.
                g.RestoreState();


                g.SaveState();

                // The clip begins at y 30, keeping the red rectangle below the top bar, and adds 5
                // pixels on each side so that wide borders are not cut off.
                g.SetClip(
                    new RectangleF(rect.X - 5, 30, rect.Width + 10, visibleRect.Height)
                );
                g.StrokeRectangle(ZuColor.Red, lineWidth,rect);
                g.RestoreState();
            }

           
        }

        /// <summary>
        /// The value is read and written under a lock, and every write is also passed on to
        /// ZuImageTools.
        /// </summary>
        public static int RetinaScale
        {
            get
            {
                int val = 1;
                lock (rtinaScalerLocker)
                {
                    val = _retinaScale;
                }
                return val;
            }
            set
            {
                lock (rtinaScalerLocker)
                {
                    _retinaScale = value;
                }
                ZuImageTools.RetinaScale = value;
            }
        }

        /// <summary>
        /// A private flag behind a lock, so that threads can set it and read it.
        /// </summary>
        bool shouldClearTimelineCache
        {
            get
            {
                bool val = false;
                lock (shouldClearTimelineCacheLocker)
                {
                    val = _shouldClearTimelineCache;
                }
                return val;
            }
            set
            {
                lock (shouldClearTimelineCacheLocker)
                {
                    _shouldClearTimelineCache = value;
                }

            }
        }

        public bool ShouldClearTimelineCache
        {
            get
            {
                return shouldClearTimelineCache;
            }
        }

        /// <summary>
        /// DrawTheTimeline sets the flag back to false when it draws without a cached image.
        /// </summary>
        public void CleartimelineCachedImage()
        {
            lock (shouldClearTimelineCacheLocker)
            {
                _shouldClearTimelineCache = true;
            }
        }

        /// <summary>
        /// Draws the grey background, the sound track backgrounds, the top bar and the row headers,
        /// without any clips, titles or sounds.
        /// </summary>
        public void DrawTimelineBlank(BrataTiaContext cg, RectangleF visibleRect, RectangleF bounds, double scrollX, double scrollY)
        {
            cg.SaveState();
            cg.FillRectangle(ZuColor.Gray, visibleRect);
            cg.TranslateTransform(TimelineRowHeaderWidth, 0);
            visibleRect.Offset(-TimelineRowHeaderWidth, 0);
            // Example: with visibleRect.X 400, width 800 and FrameWidth 40, the first frame is 10
            // and the last is 30 + 4 = 34; the extra 4 frames cover partly visible frames.
            int firstVisibleFrame = (int)(visibleRect.X / (FrameWidth));
            int lastVisibleFrame = (int)((visibleRect.X + visibleRect.Width) / (FrameWidth)) + 4;
            cg.DrawLine(ZuColor.DarkGray, 1, new PointF(visibleRect.X, (this.TopOfVideoTrack(0) - 1)), new PointF(visibleRect.Right, (this.TopOfVideoTrack(0) - 1)));//* lines at top and bottom borders
            DrawSoundTracksBackground(cg, firstVisibleFrame, lastVisibleFrame, visibleRect);
            DrawTimelineTopBar(cg, scrollY, visibleRect, bounds, firstVisibleFrame, lastVisibleFrame, true);
            cg.RestoreState();
            DrawRowHeaders(cg, scrollX, scrollY, visibleRect, bounds);
        }
        /// <summary>
        /// The layers are drawn in order: background, sound backgrounds, sounds, titles, video
        /// tracks, top bar, fades, grab handles, selection rectangle, dragged objects, frame
        /// cursor, and row headers last.
        /// </summary>
        public void DrawTheTimeline(BrataTiaContext g, RectangleF visibleRect, RectangleF bounds, double scrollX, double scrollY, bool isScrolling)
        {
            bool forceCompleteRedraw = false;
            RectangleF visibleRectOrig = visibleRect;
            g.SaveState();

            bool useCachedTimelineImage = false;
            BrataTiaContext cg = null;

            if (useCachedTimelineImage)
            {
                cg = BrataTiaContext.ForImage((int)Math.Ceiling(visibleRect.Width * RetinaScale), (int)Math.Ceiling(visibleRect.Height * RetinaScale));
                cg.ScaleTransform(RetinaScale, RetinaScale);
                cg.EnableLowQuality();

                 cg.TranslateTransform(-visibleRect.X, -visibleRect.Y);
                if (this.cachedTimelineImage != null && this.cachedTimelineImage.isValid)
                {
                    RectangleF visibleIntersect = cachedTimelineVisibleRect;
                    visibleIntersect.Intersect(visibleRect);
                    if (visibleIntersect.Width > 0)
                    {
                        cg.DrawImage(cachedTimelineImage, cachedTimelineVisibleRect, false, false);
                        cachedTimelineImage.Dispose();
                        cachedTimelineImage = null;

                        RectangleF dirtyRect = RectangleF.Empty;
                        if (this.cachedTimelineVisibleRect.Right <= visibleRect.Right)
                        {
                            dirtyRect = new RectangleF(this.cachedTimelineVisibleRect.Right - 1, visibleRect.Top, visibleRect.Right - this.cachedTimelineVisibleRect.Right + 1, visibleRect.Height);
                        }
                        else if (this.cachedTimelineVisibleRect.Left > visibleRect.Left)
                        {
                            dirtyRect = new RectangleF(visibleRect.Left, visibleRect.Top, this.cachedTimelineVisibleRect.Left - visibleRect.Left, visibleRect.Height);
                        }
                        cachedTimelineVisibleRect = visibleRect;
                        if (dirtyRect.Width > 0)
                        {
                            visibleRect = dirtyRect;
                            cg.SetClip(visibleRect);
                        }
                        else
                        {
                            forceCompleteRedraw = true;
                        }
                    }
                }
                else
                {
                    cachedTimelineVisibleRect = visibleRect;
                }


            }
            else
            {
                // When drawing without a cached image, any old cached image is disposed, the clear
                // flag is reset, and everything is drawn straight onto g.
                if (cachedTimelineImage != null && cachedTimelineImage.isValid)
                {
                    cachedTimelineImage.Dispose();
                }
                cachedTimelineImage = null;
                this.shouldClearTimelineCache = false;
                cg = g;
            }

            if (!forceCompleteRedraw)
            {

                cg.FillRectangle(ZuColor.Gray, visibleRect);
                cg.TranslateTransform(TimelineRowHeaderWidth, 0);
                // The rectangle is moved to match the translation past the row header column, so
                // both stay in the same coordinates.
                visibleRect.Offset(-TimelineRowHeaderWidth, 0);
                int firstVisibleFrame = (int)(visibleRect.X / (FrameWidth));
                int lastVisibleFrame = (int)((visibleRect.X + visibleRect.Width) / (FrameWidth)) + 4;
                cg.DrawLine(ZuColor.DarkGray, 1, new PointF(visibleRect.X, (this.TopOfVideoTrack(0) - 1)), new PointF(visibleRect.Right, (this.TopOfVideoTrack(0) - 1)));
                //* lines at top and bottom borders
                DrawSoundTracksBackground(cg, firstVisibleFrame, lastVisibleFrame, visibleRect);

                #region separated (for use ) sound drawing method
                activeSounds.DrawSounds(cg, visibleRect, this.TopOfSoundTrack(0), FrameWidth, false);
                #endregion
                #region separated (for use ) title drawing method

                // Titles are sorted by length and then drawn in that order, so each title paints
                // over those drawn before it.
                Titles.SortByLength();
                for (int indx = 0; indx < Titles.Count; ++indx)
                {
                    Titles[indx].DrawTitleOnTimeline(cg, visibleRect, 30, TitleTrackHeight, FrameWidth);
                }
                #endregion separated (for use ) video drawing method

                DrawVideoTracks(firstVisibleFrame, lastVisibleFrame, visibleRect, cg);
                DrawTimelineTopBar(cg, scrollY, visibleRect, bounds, firstVisibleFrame, lastVisibleFrame, true);


                g.SaveState();
                // This clip keeps fades, grab handles and the selection rectangle below the top
                // bar, starting one pixel above y 30 plus the vertical scroll.
                g.SetClip(
                    new RectangleF(visibleRect.Left, 30 + scrollY - 1, visibleRect.Width, visibleRect.Height)
                    );

                DrawFades(firstVisibleFrame, lastVisibleFrame, cg);

                DrawGrabHandles( firstVisibleFrame, lastVisibleFrame, cg);
                DrawTimeLineSelectionRect(cg);

                g.RestoreState();

                // Dragged objects are drawn after the clip has been removed again.
                DrawDraggingObjects(cg,visibleRect);
                //*******************************************
                //* Draw cursor and current frame indicator red rect
            }

            if (useCachedTimelineImage)
            {
                cachedTimelineImage = cg.UnderLyingImage;
                cg.Dispose();
                g.DrawImage(cachedTimelineImage, visibleRectOrig, false, false);
            }

            if (useCachedTimelineImage)
            {
                g.TranslateTransform(TimelineRowHeaderWidth, 0);
            }
                // The cursor is drawn over all the timeline content, using the full bounds.
                DrawFrameCursor(g, bounds, scrollX, scrollY, isScrolling);
            if (useCachedTimelineImage)
            {
                g.TranslateTransform(-TimelineRowHeaderWidth, 0);
            }

            g.RestoreState();
            // Row headers are drawn last, after the state is restored, so they cover the left edge
            // of the timeline.
            DrawRowHeaders(g, scrollX, scrollY, visibleRectOrig, bounds);

        }

        private void DrawSoundTracksBackground(BrataTiaContext g, int FirstVisibleIndx, int LastVisibleIndx, RectangleF visibleRect)
        {
            // Because this is a do-while loop, sound track 0 is always drawn, and drawing goes on
            // while the next track's top is above the lowest visible y.
            int indx = 0;
            double lowestVisible = visibleRect.Height + visibleRect.Y;
            do
            {
                var SoundTrackTop = this.TopOfSoundTrack(indx);
                var SoundTrackBottom = this.BottomOfSoundTrack(indx);
                var rect = new RectangleF(visibleRect.X, SoundTrackTop, visibleRect.Width, activeSounds.HeightOfSoundTrack(indx));
                g.FillRectangle(ZuColor.Gainsborough, rect);
                //*sound track dividing lines
                g.DrawLine(ZuColor.DarkGray, 1, new PointF(visibleRect.X, SoundTrackTop), new PointF(visibleRect.Right, SoundTrackTop));
                g.DrawLine(ZuColor.DarkGray, 1, new PointF(visibleRect.X, SoundTrackBottom), new PointF(visibleRect.Right, SoundTrackBottom)); //lowest separator would normally be drawn as the top of the video track
                //*

                if (this.activeSounds.IsAudioTrackMuted(indx))
                {
                    // A muted track gets a half-transparent red hatch over its background.
                    g.FillRectangleHashed(ZuColor.FromARGB((byte)128, ZuColor.Red), rect);
                }

                indx++;
            } while (this.TopOfSoundTrack(indx) < lowestVisible);
        }


        public void ClearRowHeadersCache()
        {
            // The cache is disposed and set to null under the lock, so the next DrawRowHeaders
            // builds it again.
            lock (rowHeadersCacheLocker)
            {
                if (this.rowHeadersCache != null)
                {
                    rowHeadersCache.Dispose();
                }
                rowHeadersCache = null;
            }

        }

        public void DrawRowHeaders(BrataTiaContext g, double xScroll, double yScroll, RectangleF VisibleArea, RectangleF bounds)
        {

            // When the title track has been shown or hidden since the last draw, the row heights
            // are recalculated before the cache is checked.
            if (rowHeaderTitleTrackWasVisible != ShowTitleTrack) UpdateRowHeightsForIpad();
            rowHeaderTitleTrackWasVisible = ShowTitleTrack;
            lock (rowHeadersCacheLocker)
            {
                if (this.rowHeadersCache != null)
                {
                    // The cache is rebuilt when it is shorter than the bounds at retina scale or
                    // when the view has scrolled further down than last time; scrolling back up
                    // reuses it.
                    if (rowHeadersCache.Height < bounds.Height * RetinaScale || yScroll > this.rowHeaderLastY)
                    {
                        rowHeadersCache.Dispose();
                        rowHeadersCache = null;
                    }
                }
                this.rowHeaderLastY = yScroll;
                if (this.rowHeadersCache == null)
                {
                    // The image covers the bounds plus the vertical scroll, minus the 30 pixel top
                    // bar, and the -30 translation maps y 30 onto the first row of the image.
                    var cg = BrataTiaContext.ForImage(TimelineRowHeaderWidth * RetinaScale, (int)((bounds.Height + yScroll - 30) * RetinaScale));
                    cg.ScaleTransform(RetinaScale, RetinaScale);
                    cg.TranslateTransform(0, -30);
                    int lastVisibleHeader = (int)(VisibleArea.Height + yScroll);
                    if (ShowTitleTrack) DrawTitleTrackHeader(cg, 0);
                    int i = lastVisibleHeader;
                    int Audiotrackindx = 0;
                    // At least one sound track header is drawn, and drawing goes on while the next
                    // sound track starts above the visible height plus the scroll.
                    do
                    {
                        DrawSoundTrackHeader(cg, 0, Audiotrackindx);
                        Audiotrackindx++;
                    } while (theProject.TopOfSoundTrack(Audiotrackindx) < i);
                    // A header is drawn for every video track.
                    for (int videotrackindx = 0; videotrackindx < theProject.VideoTrackCount; ++videotrackindx)
                    {
                        DrawVideoTrackHeader(cg, 0, videotrackindx);
                    }
                    rowHeadersCache = cg.UnderLyingImage;
                    cg.Dispose();
                }

                if (this.rowHeadersCache != null)
                {
                    // The headers are moved by xScroll so they stay pinned to the left while the
                    // timeline scrolls, and they are drawn at logical size by dividing by
                    // RetinaScale.
                    g.TranslateTransform(xScroll, 30);
                    g.DrawImage(this.rowHeadersCache, new RectangleF(0, 0, rowHeadersCache.Width / RetinaScale, rowHeadersCache.Height / RetinaScale), false);
                    g.TranslateTransform(-xScroll, -30);
                }
            }
        }


        private void DrawTitleTrackHeader(BrataTiaContext g, double yOffset)
        {
            // The title track header sits at y 30, moved up by the whole-pixel part of yOffset.
            RectangleF rect = new RectangleF(0, 30 - (int)yOffset, TimelineRowHeaderWidth, TitleTrackHeight);
            g.FillRectangle(ZuColor.LightGray, rect);//fade from one light gray to another
            g.StrokeRectangle(ZuColor.DarkGray, 1, rect);
            ZuImage TrackIcon = LocalizeTools.TitleTrackIcon;
            // The icon is centred inside the header; for example, a 100 wide header and a 64 pixel
            // icon at scale 2, which is 32 logical, give x = (100 - 32) / 2 = 34.
            g.DrawImage(TrackIcon, new RectangleF((int)((this.TimelineRowHeaderWidth - LocalizeTools.TitleTrackIcon.Width / RetinaScale) / 2), 30 - yOffset + (theProject.TitleTrackHeight - LocalizeTools.TitleTrackIcon.Height / RetinaScale) / 2, (int)(LocalizeTools.TitleTrackIcon.Width / RetinaScale), (int)(LocalizeTools.TitleTrackIcon.Height / RetinaScale)), true, true);
        }

        #endregion draw timeline
    }
}
