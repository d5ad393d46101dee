/*
 * Handles undo and redo for the project, plus the timeline drag, drop and paste logic that records
 * undo states. SaveStateForUndo checks the UndoActionType flags and asks each affected part to
 * save its own state: frame lists, clips, sounds, titles, tracks, selection and images.
 * StoreUndoSate then pushes one UndoInfo onto the front of UndoActions. Undo and Redo run the same
 * flag checks to pop those part states and move the UndoInfo between UndoActions and RedoActions,
 * so the save side and the restore side must stay in step. SuspendUndoStateSaving and
 * ResumeUndoStateSaving merge several saves into one entry. Whole-clip image edits go through a
 * separate undo folder and a per-image callback pipeline.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Collections;
using System.ComponentModel;
using Newtonsoft.Json;

using System.Runtime.InteropServices;
using BrataTia;



namespace BeldaRex
{
    /// <summary>
    /// Zu3DProject
    /// </summary>
    public partial class Zu3DProject : ISerializable
    {

        /// <summary>
        /// UpdateDraggingTimelineObjects
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="curInfo">The current information.</param>
        private void UpdateDraggingTimelineObjects(TimeLineObjectsActions action,TimelineLocationInfo curInfo)
        {
            // Dragging and StopDragging work on the live drag list; every other action, in
            // practice the two paste kinds, works on the clipboard list. If the chosen list is
            // null there is nothing to move.
            List<ZuTimelineObject> objsToProcess = null;
            if (action == TimeLineObjectsActions.Dragging || action == TimeLineObjectsActions.StopDragging)
            {
                objsToProcess = draggingTimelineObjects;
            }
            else
            {
                objsToProcess = clipboardTimelineObjects;
            }

            if (objsToProcess == null) return;
            // Ending a drag clears the current timeline user action before any placement happens,
            // even if the later steps change nothing.
            if (action == TimeLineObjectsActions.StopDragging) curTimeLineAction = TimelineUserAction.None;

            // The offsets below are measured from the point where the drag or copy began, so the
            // same start info must go with the same list.
            TimelineLocationInfo locationStart;
            if (action == TimeLineObjectsActions.Dragging || action == TimeLineObjectsActions.StopDragging)
            {
                locationStart = draggingStartInfo;
            }
            else
            {
                locationStart = copyStartInfo;
            }

            // Moving between track types remaps the target track index. Audio or title origins
            // always fall back to 0. A video origin landing on audio maps to the last video track,
            // and a video origin landing on titles maps to 0.
            int newTrackIndx = curInfo.TrackIndx;
            if (curInfo.TrackType != locationStart.TrackType)
            {
                if (locationStart.TrackType == TimelineTrackType.Audio) newTrackIndx = 0;
                if (curInfo.TrackType == TimelineTrackType.Audio && locationStart.TrackType == TimelineTrackType.Video)
                    newTrackIndx = theProject.VideoTrackCount - 1;
                if (curInfo.TrackType == TimelineTrackType.Titles && locationStart.TrackType == TimelineTrackType.Video)
                    newTrackIndx = 0;
                if (locationStart.TrackType == TimelineTrackType.Titles)
                    newTrackIndx = 0;
            }

            // Offsets are relative. For example, a start at frame 10 on track 2 with the pointer
            // at frame 4 on track 0 gives a frame offset of -6 and a track offset of -2.
            int adjustFrameIndex = curInfo.FrameIndx - locationStart.FrameIndx;
            int adjustVideoTrack = newTrackIndx - locationStart.TrackIndx;

            // Collects the undo flags for every object type in the set, so a paste saves state for
            // all the parts it touches.
            UndoActionType multEditUndo = UndoActionType.None;
            // Bounds on the track and frame offsets. Each object that would leave the valid range
            // overwrites the matching bound with the offset that puts that object exactly on the
            // edge. The defaults of -999, 999 and Int16.MinValue leave the offset unchanged when
            // nothing overflows.
            int maxAdjustVideoTrackNeg = -999;
            int maxAdjustVideoTrackPos = 999;
            int maoxAdjustFrameIndxNeg = Int16.MinValue;

            foreach (ZuTimelineObject ato in objsToProcess)
            {
                if (ato is ZuSound)
                {
                    // A sound would move above sound track 0, so the negative track bound becomes
                    // minus its current track index.
                    if (((ZuSound)ato).SoundTrackIndx + adjustVideoTrack < 0)
                        maxAdjustVideoTrackNeg = -((ZuSound)ato).SoundTrackIndx;
                    multEditUndo |= UndoActionType.EditSounds;
                }
                if (ato is ZuVideoClip)
                {
                    // Clips store a track ID rather than an index, so the ID is resolved first.
                    // For example, a clip on track 1 with a track offset of -2 sets the bound to
                    // -1.
                    int VT_Indx = VideoTrackIndxFromID(((ZuVideoClip)ato).VideoTrackID);
                    if (VT_Indx + adjustVideoTrack < 0)
                        maxAdjustVideoTrackNeg = -VT_Indx;

                    // Stops the clip from being pushed past the last video track. With 3 tracks
                    // and the clip on track 1, the positive bound becomes 1.
                    if (VT_Indx + adjustVideoTrack > (theProject.VideoTrackCount - 1))
                        maxAdjustVideoTrackPos = (theProject.VideoTrackCount - 1) - VT_Indx;

                    // Keeps the clip start at or after frame 0. A clip at frame 3 with an offset
                    // of -6 sets the frame bound to -3.
                    if (((ZuVideoClip)ato).StartFrameIndex + adjustFrameIndex < 0)
                        maoxAdjustFrameIndxNeg = -((ZuVideoClip)ato).StartFrameIndex;

                    int cur_Frmindx = ((ZuVideoClip)ato).StartFrameIndex;
                    if (cur_Frmindx + adjustFrameIndex < 0)
                        maoxAdjustFrameIndxNeg = -cur_Frmindx;

                    // A clip change records frames, clips and titles together.
                    multEditUndo |= UndoActionType.EditFrames | UndoActionType.EditClips | UndoActionType.EditTitles;
                }
                if (ato is ZuFrameSelection)
                {
                    // Frame selections carry a track index directly, so no ID lookup is needed.
                    int VT_Indx = ((ZuFrameSelection)ato).VideoTrackIndex;

                    if (VT_Indx + adjustVideoTrack < 0)
                        maxAdjustVideoTrackNeg = -VT_Indx;

                    if (VT_Indx + adjustVideoTrack > (VideoTrackCount - 1))
                        maxAdjustVideoTrackPos = (VideoTrackCount - 1) - VT_Indx;

                    if (ato.StartFrameIndex + adjustFrameIndex < 0)
                        maoxAdjustFrameIndxNeg = ((ZuFrameSelection)ato).StartFrameIndex;

                    int cur_Frmindx = ((ZuFrameSelection)ato).StartFrameIndex;
                    if (cur_Frmindx + adjustFrameIndex < 0)
                        maoxAdjustFrameIndxNeg = -cur_Frmindx;

                    multEditUndo |= UndoActionType.EditFrames | UndoActionType.EditClips;
                }
                // Titles only add undo flags; their positions are not used for clamping.
                if (ato is ZuTitle)
                {
                    multEditUndo |= UndoActionType.EditTitles | UndoActionType.EditFrames | UndoActionType.EditClips;
                }
            }


            // Applies the bounds. In the example above, a track offset of -2 becomes -1 and a
            // frame offset of -6 becomes -3, so the whole group moves together and stays in range.
            if (adjustVideoTrack < maxAdjustVideoTrackNeg)
                adjustVideoTrack = maxAdjustVideoTrackNeg;
            if (adjustVideoTrack > maxAdjustVideoTrackPos)
                adjustVideoTrack = maxAdjustVideoTrackPos;
            if (adjustFrameIndex < maoxAdjustFrameIndxNeg)
                adjustFrameIndex = maoxAdjustFrameIndxNeg;

            //Snap to existing clips
            if (action == TimeLineObjectsActions.Dragging || action == TimeLineObjectsActions.StopDragging)
            {
                // Snapping applies only while dragging. Each clip's target start is tested against
                // nearby clip starts and ends on its target track; the dragged objects themselves
                // are passed in so they are left out of the test.
                foreach (ZuTimelineObject ato in objsToProcess)
                {
                    if (ato is ZuVideoClip)
                    {
                        int dragStartFrameIndx = ato.StartFrameIndex + adjustFrameIndex;
                        int moveToFrameIndx = theProject.SnapToClipStartOrEnd(adjustFrameIndex + ato.StartFrameIndex,
                            theProject.VideoTrackIndxFromID(((ZuVideoClip)ato).VideoTrackID) + adjustVideoTrack, objsToProcess);
                        // The first clip that snaps shifts the shared frame offset for the whole
                        // group. The break means at most one snap is applied.
                        if (dragStartFrameIndx != moveToFrameIndx)
                        {
                            adjustFrameIndex = moveToFrameIndx - ato.StartFrameIndex;
                            break;
                        }
                    }
                }
            }

            // Remembers which video track the film view should show afterwards: the active track,
            // or the track under the pointer when the pointer is over a video track.
            int oldTrackFilmStripImgIndex = VideoTrackIndxFromID(theProject.ActiveVideoTrackID);
            if (curLocationInfo.TrackType == TimelineTrackType.Video)
                oldTrackFilmStripImgIndex = curLocationInfo.TrackIndx;

            // int.MaxValue means no object has been seen yet. The later checks use it to skip
            // repositioning the playhead when the list was empty.
            int lowestClipFrame = int.MaxValue;
            string undoActionLabelType = null;
            // Within this method, only paste actions record an undo state. It is saved before
            // anything is moved, so undo returns to the layout before the paste.
            if (action == TimeLineObjectsActions.PasteFromCopy || action == TimeLineObjectsActions.PasteFromCut)
            {
                undoActionLabelType = "Paste";
                string undoText = LocalizeTools.GetString("ur" + undoActionLabelType + "TimelineObjects");
                // The type-specific label is used only when the combined flags equal exactly one
                // of these values. Any mix falls back to the generic timeline-objects text.
                if (multEditUndo == UndoActionType.EditClips)
                {
                    undoText = LocalizeTools.GetString("ur" + undoActionLabelType + "Clips");
                }
                else if (multEditUndo == UndoActionType.EditSounds)
                {
                    undoText = LocalizeTools.GetString("ur" + undoActionLabelType + "Sounds");
                }
                else if (multEditUndo == UndoActionType.EditTitles)
                {
                    undoText = LocalizeTools.GetString("ur" + undoActionLabelType + "Titles");
                }
                else if (multEditUndo == UndoActionType.EditFrames)
                {
                    undoText = LocalizeTools.GetString("ur" + undoActionLabelType + "Frames");
                }
                SaveStateForUndo(multEditUndo, undoText);
            }

            if (action == TimeLineObjectsActions.StopDragging)
            {
                // Clips and frame selections are split into typed lists so each group is placed in
                // one call with the shared offsets.
                List<ZuVideoClip> clipsToPlace = new List<ZuVideoClip>();
                List<ZuFrameSelection> framesToPlace = new List<ZuFrameSelection>();
                foreach (ZuTimelineObject ato in objsToProcess)
                {
                    lowestClipFrame = Math.Min(lowestClipFrame, ato.StartFrameIndex + adjustFrameIndex);
                    if (ato is ZuVideoClip)
                        clipsToPlace.Add((ZuVideoClip)ato);
                    if (ato is ZuFrameSelection) framesToPlace.Add(ato as ZuFrameSelection);
                }
                if (clipsToPlace.Count > 0)
                {
                    PlaceClips(clipsToPlace, adjustFrameIndex, adjustVideoTrack, MoveFramesActions.Move, null);
                }
                if (framesToPlace.Count > 0)
                {
                    PlaceFrames(framesToPlace, adjustFrameIndex, adjustVideoTrack, MoveFramesActions.Move);
                }
                // Sounds and titles are dropped after clips and frames are placed. Titles are
                // added back into the Titles collection before being moved.
                foreach (ZuTimelineObject ato in objsToProcess)
                {
                    lowestClipFrame = Math.Min(lowestClipFrame, ato.StartFrameIndex + adjustFrameIndex);
                    if (ato is ZuSound)
                    {
                        DropDraggedSound((ZuSound)ato, adjustFrameIndex, adjustVideoTrack);
                    }
                    if (ato is ZuTitle)
                    {
                        Titles.Add((ZuTitle)ato);
                        MoveTitle((ZuTitle)ato, adjustFrameIndex);
                    }
                }
                // The drag list is emptied and the field set to null, so the next StopDragging or
                // Dragging call returns early until a new drag starts.
                draggingTimelineObjects.Clear();
                draggingTimelineObjects = null;
                if (lowestClipFrame != int.MaxValue)
                {
                    // After a drop, the playhead goes to the pointer's frame on the remembered
                    // track, not to the lowest moved frame.
                    GotoFrameAtIndx(curLocationInfo.FrameIndx, theProject.VideoTrackIDFromIndx(oldTrackFilmStripImgIndex));
                    RefreshFilmView();
                }
            }
            else if (action == TimeLineObjectsActions.Dragging)
            {
                // During a live drag, the pointer's track follows the clamped track offset, so it
                // never shows a track the group cannot reach.
                curLocationInfo.SetTrackIndex(adjustVideoTrack + locationStart.TrackIndx);
                foreach (ZuTimelineObject ato in objsToProcess)
                {
                    if (ato is ZuSound)
                    {
                        // Only sounds get a live position update during the drag. The other types
                        // are placed when the drag stops.
                        UpdateDraggingSoundPosition((ZuSound)ato, adjustFrameIndex, adjustVideoTrack);
                    }
                    lowestClipFrame = Math.Min(lowestClipFrame, ato.StartFrameIndex + adjustFrameIndex);
                }
                if (lowestClipFrame != int.MaxValue)
                {
                    // While dragging, the view follows the earliest frame the group would occupy
                    // so the user can preview the drop.
                    GotoFrameAtIndx(lowestClipFrame, theProject.VideoTrackIDFromIndx(oldTrackFilmStripImgIndex));
                    RefreshFilmView();
                }
            }
            else if (action == TimeLineObjectsActions.PasteFromCut ||
                        action == TimeLineObjectsActions.PasteFromCopy)
            {
                // Pasting clears the existing selection first.
                DeselectAll();
                List<ZuVideoClip> clipsToPaste = new List<ZuVideoClip>();
                List<ZuFrameSelection> framesToPaste = new List<ZuFrameSelection>();
                List<ZuTimelineObject> clipsToRemap = new List<ZuTimelineObject>();

                foreach (ZuTimelineObject ato in objsToProcess)
                {
                    lowestClipFrame = Math.Min(lowestClipFrame, ato.StartFrameIndex + adjustFrameIndex);
                    if (ato is ZuSound)
                    {
                        // Copy pastes insert fresh copies so the clipboard originals can be pasted
                        // again. Cut pastes insert the original objects.
                        if (action == TimeLineObjectsActions.PasteFromCopy)
                        {
                            PasteSound(((ZuSound)ato).CreateCopy(), adjustFrameIndex, adjustVideoTrack);
                        }
                        else
                        {
                            PasteSound((ZuSound)ato, adjustFrameIndex, adjustVideoTrack);
                        }
                    }
                    if (ato is ZuTitle)
                    {
                        if (action == TimeLineObjectsActions.PasteFromCopy)
                        {
                            // New title copies are collected so PlaceClips can remap them along
                            // with the pasted clips.
                            ZuTitle newTitle = ((ZuTitle)ato).CreateCopy();
                            PasteTitle(newTitle, adjustFrameIndex);
                            clipsToRemap.Add(newTitle);
                        }
                        else
                        {
                            PasteTitle((ZuTitle)ato, adjustFrameIndex);
                        }
                    }
                    if (ato is ZuVideoClip)
                    {
                        clipsToPaste.Add((ZuVideoClip)ato);
                    }
                    if (ato is ZuFrameSelection)
                    {
                        framesToPaste.Add(ato as ZuFrameSelection);
                    }
                }

                {
                    // The move action tells PlaceClips and PlaceFrames whether to duplicate or
                    // move the source material.
                    MoveFramesActions moveAction;
                    if (action == TimeLineObjectsActions.PasteFromCopy)
                    {
                        moveAction = MoveFramesActions.PasteFromCopy;
                    }
                    else
                    {
                        moveAction = MoveFramesActions.PasteFromCut;
                    }

                    if (clipsToPaste.Count > 0)
                    {
                        PlaceClips(clipsToPaste, adjustFrameIndex, adjustVideoTrack, moveAction, clipsToRemap);
                    }
                    if (framesToPaste.Count > 0)
                    {
                        PlaceFrames(framesToPaste, adjustFrameIndex, adjustVideoTrack, moveAction);
                    }
                    // objsToProcess refers to the clipboard list, so clearing it empties the
                    // clipboard after a cut paste. Setting the local to null does not reset the
                    // field.
                    if (action == TimeLineObjectsActions.PasteFromCut)
                    {
                        objsToProcess.Clear();
                        objsToProcess = null;
                    }

                    if (lowestClipFrame != int.MaxValue)
                    {
                        GotoFrameAtIndx(curLocationInfo.FrameIndx, theProject.VideoTrackIDFromIndx(oldTrackFilmStripImgIndex));
                        RefreshFilmView();
                    }
                }
            }
            // Copy pastes create new objects, so group membership is remapped afterwards.
            if (action == TimeLineObjectsActions.PasteFromCopy)
            {
                RemapTimelineObjectGroups();
            }
            // The timeline is always redrawn, including when the action changed nothing.
            RefreshTimeLine.Invoke();
        }

        public void UserJoinSelectedClips()
        {
            // The state is saved before any track is changed, so a single undo reverts the joins
            // on every track.
            SaveStateForUndo(UndoActionType.EditFrames, LocalizeTools.GetString("urJoinClips"));
            foreach(ZuVideoTrack vt in VideoTracks)
            {
                vt.JoinSelectedClips();
            }
            RefreshTimeLine.Invoke();
        }

        public RectangleF[] ResetFadeHoverEffects()
        {
            return new RectangleF[0];
        }

        public int MaxUndos { get { return maxUndos; } }

        /// <summary>
        /// While suspended, SaveStateForUndo still saves each part's state but records only the
        /// flags in pendingUndoActions instead of pushing an UndoInfo.
        /// </summary>
        public void SuspendUndoStateSaving()
        {
            UndoStateSavingSuspended = true;
        }

        /// <summary>
        /// Pushes one UndoInfo carrying the union of every flag saved while suspended, so the batch
        /// undoes as a single step, and then resets the pending flags. If nothing was saved, the
        /// entry carries UndoActionType.None.
        /// </summary>
        public void ResumeUndoStateSaving(string UndoText)
        {
            UndoStateSavingSuspended = false;
            StoreUndoSate(pendingUndoActions, UndoText);
            pendingUndoActions = UndoActionType.None;
        }

        /// <summary>
        /// Consecutive FrameRate entries are merged: when the newest entry is already a FrameRate
        /// change, nothing is pushed and the redo list is left as it is. The stored rate is then
        /// the one from the first call.
        /// </summary>
        void StoreUndoSate(UndoActionType undoAction, string Text)
        {
            if(undoAction == UndoActionType.FrameRate && UndoActions.Count > 0 && UndoActions[0].Action == UndoActionType.FrameRate)
            {
                return;
            }
            waitingForChromaKeyColourSelectionTap = false;

            // Records where the user was and the frame rate at save time. Undo and Redo restore
            // the position and rate from these fields.
            UndoInfo frmSel = new UndoInfo();
            frmSel.Action = undoAction;
            frmSel.description = Text;
            frmSel.CurrentIndx = CurrentFrameIndex;
            frmSel.CurrentVideoTrackID = ActiveVideoTrackID;
            frmSel.FrameRate = FrameRate;
            // Index 0 is always the newest entry. Undo and Redo read and remove from the front.
            UndoActions.Insert(0, frmSel);

            if (UpdateUndoMenuItem != null)
                UpdateUndoMenuItem(Text, true);

            //limit to maxUndos...
            if (UndoActions.Count > maxUndos)
                UndoActions.RemoveRange(maxUndos, UndoActions.Count - maxUndos);

            // Any new undo state invalidates the redo history.
            RedoActions.Clear();

            if (UpdateRedoMenuItem != null)
                UpdateRedoMenuItem("", false);
        }

        public void SaveWholeClipActionForUndo(ImageType Imgtype,string text,out string undoFolder)
        {
            // Only drawing and captured images have a whole-clip undo type. For any other type,
            // nothing is saved and the folder is returned as null.
            switch (Imgtype)
            {
                case ImageType.Drawing:
                    SaveStateForUndo(UndoActionType.DrawingMultiEdit, text, out undoFolder);
                    break;

                case ImageType.Captured:
                    SaveStateForUndo(UndoActionType.CapturedImageMultiEdit, text, out undoFolder);
                    break;
                default:
                    undoFolder = null;
                    break;
            }
        }

        /// <summary>
        /// SaveStateForUndo - Adds the current project state to the 
        /// Undo Stack of states.
        /// </summary>
        /// <param name="undoAction"></param>
        /// <param name="Text"></param>
        public void SaveStateForUndo(UndoActionType undoAction, string Text)
        {
            // Discards the folder path that only whole-clip edits need.
            string multiEditUndoFolder;
            SaveStateForUndo(undoAction, Text,out multiEditUndoFolder);
        }

        /// <summary>
        /// SaveStateForUndo - Adds the current project state to the 
        /// Undo Stack of states.
        /// </summary>
        /// <param name="undoAction"></param>
        /// <param name="Text"></param>
        public void SaveStateForUndo(UndoActionType undoAction, string Text,out string multiEditUndoFolder)
        {
            // Clears the shared set of groups already processed, so group-based saving starts
            // fresh for this state.
            ZuTimelineObjectController.tmpProcessedGroups.Clear();
            multiEditUndoFolder = null;
            // Autosave is skipped for captured-image, drawing and selection changes.
            if (TheInterfaceSettings.AutoSaveProjectOnChange &&
                    (undoAction & UndoActionType.CapturedImage) != UndoActionType.CapturedImage &&
                    (undoAction & UndoActionType.Drawing) != UndoActionType.Drawing &&
                    (undoAction & UndoActionType.Selection) != UndoActionType.Selection)
            {
                SaveAsyncCopy();
            }
            if(theProjectSyncer != null)
            {
                // Asks the project syncer, when one is set, to sync with an argument of 5000.
                theProjectSyncer.SyncAsync(5000);
            }
            if (UndoStateSavingSuspended)
            {
                // While suspended, a flag set already fully pending returns early. Its part states
                // were saved on an earlier call, so saving them again would push extra entries
                // with no matching UndoInfo.
                if ((pendingUndoActions & undoAction) == undoAction) return;
                pendingUndoActions |= undoAction;
            }

            if ((undoAction & UndoActionType.Selection) == UndoActionType.Selection)
            {
                curSelectionController.SaveSelectionStateForUndo();
            }
            // Any frame or image edit saves the whole frame lists of the video tracks. Undo and
            // Redo use the same condition to restore them.
            if ((undoAction & UndoActionType.EditFrames) == UndoActionType.EditFrames
                || (undoAction & UndoActionType.DrawingMultiEdit) == UndoActionType.DrawingMultiEdit
                || (undoAction & UndoActionType.Drawing) == UndoActionType.Drawing
                || (undoAction & UndoActionType.CapturedImageMultiEdit) == UndoActionType.CapturedImageMultiEdit
                || (undoAction & UndoActionType.CapturedImage) == UndoActionType.CapturedImage)
            {
                VideoTracks.SaveFrameListsForUndo();
            }
            if ((undoAction & UndoActionType.EditSounds) == UndoActionType.EditSounds)
            {
                activeSounds.SaveStateForUndo();
            }
            if ((undoAction & UndoActionType.EditTitles) == UndoActionType.EditTitles)
            {
                Titles.SaveStateForUndo();
            }
            // Clips are saved on their own only when EditFrames is absent; with EditFrames, the
            // frame-list save is the only track save. Undo and Redo repeat this exact condition so
            // each part's stack stays paired with the UndoInfo entries.
            if ((undoAction & UndoActionType.EditClips) == UndoActionType.EditClips &&
                    (undoAction & UndoActionType.EditFrames) != UndoActionType.EditFrames)
            {
                VideoTracks.SaveClipsForUndo();
            }
            if ((undoAction & UndoActionType.Drawing) == UndoActionType.Drawing)
            {
                SaveSingleImageForUndo(ImageType.Drawing);
            }
            if ((undoAction & UndoActionType.DrawingMultiEdit) == UndoActionType.DrawingMultiEdit)
            {
                // Whole-clip edits return the undo folder that the caller passes on to the
                // per-image processing, so each changed image can be saved there.
                multiEditUndoFolder = SetupAndStoreUndoForWholeClipAction(ImageType.Drawing);
            }
            if ((undoAction & UndoActionType.VideoTracks) == UndoActionType.VideoTracks)
            {
                VideoTracks.SaveVideoTrackListForUndo();
            }
            if ((undoAction & UndoActionType.CapturedImageMultiEdit) == UndoActionType.CapturedImageMultiEdit)
            {
                multiEditUndoFolder =  SetupAndStoreUndoForWholeClipAction(ImageType.Captured);
            }
            if ((undoAction & UndoActionType.CapturedImage) == UndoActionType.CapturedImage)
            {
                SaveSingleImageForUndo(ImageType.Captured);
            }
            // Any real change marks the project as changed, including while saving is suspended.
            if (undoAction != UndoActionType.None) makeDirty();

            if (!UndoStateSavingSuspended){
                StoreUndoSate(undoAction, Text);
            }
        }

        /// <summary>
        /// True only when the newest undo entry is exactly one of the two whole-clip multi-edit
        /// types. An equality test is used, so combined flags do not count.
        /// </summary>
        public bool PendingUndoActionShouldRunOnBW
        {
            get
            {
                if (UndoActions.Count > 0)
                {
                    if (UndoActions[0].Action == UndoActionType.CapturedImageMultiEdit
                        || UndoActions[0].Action == UndoActionType.DrawingMultiEdit)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        public bool PendingRedoActionShouldRunOnBW
        {
            get
            {
                if (RedoActions.Count > 0)
                {
                    if (RedoActions[0].Action == UndoActionType.CapturedImageMultiEdit
                        || RedoActions[0].Action == UndoActionType.DrawingMultiEdit)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Undo - Undoes the last saved project state.  Passes 
        /// the undo state into the redo state list of states.
        /// </summary>
        /// <returns></returns>
        public bool Undo()
        {
            string descrip;
            return Undo(out descrip);
        }

        /// <summary>
        /// Undo - Undoes the last saved project state.  Passes 
        /// the undo state into the redo state list of states.
        /// </summary>
        /// <param name="descrip">Description of what occured in the undo</param>
        /// <returns></returns>
        public bool Undo(out string descrip)
        {
            descrip = "";
           
            
            // Undo cannot run while a whole-clip job is active. The job is cancelled and Undo is
            // queued to run once cancellation finishes, so this call returns false.
            if (WholeClipProcessingActionIsUnderway)
            {
                ActionAfterCancelingWholeClipProcessing = delegate()
                {
                    // The callback removes itself before retrying so it only runs once.
                    ActionAfterCancelingWholeClipProcessing = null;
                    string temp;
                    Undo(out temp);
                };
                CancelWholeClipProcessingAsync();
                return false;
            }
            

            // Always true, so each undone entry is always moved to the redo list.
            bool ReverseAction = true;
                descrip = null;

            if (UndoActions.Count > 0)
            {
                // Each restore step must succeed for the result to be true. Every step runs even
                // after one fails, so each part's own undo list stays in step with this entry.
                bool fromTempFolder = true;
                UndoInfo ui = UndoActions[0];

                UndoActionType action = ui.Action;
                // These checks mirror SaveStateForUndo flag for flag, so each part pops exactly
                // the state it pushed for this entry.
                if ((action & UndoActionType.EditFrames) == UndoActionType.EditFrames
                    || (action & UndoActionType.DrawingMultiEdit) == UndoActionType.DrawingMultiEdit
                    || (action & UndoActionType.Drawing) == UndoActionType.Drawing
                    || (action & UndoActionType.CapturedImageMultiEdit) == UndoActionType.CapturedImageMultiEdit
                    || (action & UndoActionType.CapturedImage) == UndoActionType.CapturedImage)
                {
                    fromTempFolder = VideoTracks.UndoFramesList() && fromTempFolder;
                }
                if ((action & UndoActionType.EditSounds) == UndoActionType.EditSounds)
                {
                    fromTempFolder = activeSounds.Undo() && fromTempFolder;
                }
                if ((action & UndoActionType.EditTitles) == UndoActionType.EditTitles)
                {
                    fromTempFolder = Titles.Undo() && fromTempFolder;
                }
                if ((action & UndoActionType.EditClips) == UndoActionType.EditClips
                    && (action & UndoActionType.EditFrames) != UndoActionType.EditFrames)
                {
                    fromTempFolder = VideoTracks.UndoClipChanges() && fromTempFolder;
                }
                if ((action & UndoActionType.Drawing) == UndoActionType.Drawing)
                {
                    fromTempFolder = UndoRedoSingleFrameImage(UndoRedoType.Undo, ImageType.Drawing) && fromTempFolder;
                }
                if ((action & UndoActionType.DrawingMultiEdit) == UndoActionType.DrawingMultiEdit)
                {
                    fromTempFolder = UndoWholeClipActionsAsync(UndoRedoType.Undo, ImageType.Drawing) && fromTempFolder;
                }
                if ((action & UndoActionType.VideoTracks) == UndoActionType.VideoTracks)
                {
                    // After the track list is restored, StoreSafeVideoTrackInfo is called.
                    fromTempFolder = VideoTracks.UndoVideoTrackState() && fromTempFolder;
                    StoreSafeVideoTrackInfo();
                }
                if ((action & UndoActionType.CapturedImageMultiEdit) == UndoActionType.CapturedImageMultiEdit)
                {
                    fromTempFolder = UndoWholeClipActionsAsync(UndoRedoType.Undo, ImageType.Captured) && fromTempFolder;
                }
                if ((action & UndoActionType.CapturedImage) == UndoActionType.CapturedImage)
                {
                    fromTempFolder = UndoRedoSingleFrameImage(UndoRedoType.Undo, ImageType.Captured) && fromTempFolder;
                }
                // Clamps the saved position to the current animation length. For example, a saved
                // frame 120 with a last frame of 90 goes to 90.
                int newIndx = ui.CurrentIndx;
                if (LastAnimationFrameIndx < ui.CurrentIndx)
                    newIndx = (int)LastAnimationFrameIndx;

                // Falls back to the first video track when the saved track no longer exists after
                // the restore.
                Guid newTrackID = VideoTracks[0].VideoTrackID;
                if(VideoTracks.GetTrack(ui.CurrentVideoTrackID) != null)
                {
                    newTrackID = ui.CurrentVideoTrackID;
                }
                GotoFrameAtIndx(newIndx, newTrackID);

                // The selection is restored after moving to the frame, so it applies to the
                // now-active playback frame.
                if ((action & UndoActionType.Selection) == UndoActionType.Selection
                        && curSelectionController != null)
                {
                    fromTempFolder = curSelectionController.UndoSelectionState(ActivePlaybackFrame) && fromTempFolder;
                }

                SetFrameRate(ui.FrameRate, false);

                UpdateAnimationLength();
                if (ReverseAction)
                {
                    // The entry moves to the front of the redo list, which is capped at maxUndos
                    // the same way as the undo list.
                    RedoActions.Insert(0, ui);
                    if (RedoActions.Count > maxUndos)
                        RedoActions.RemoveRange(maxUndos, RedoActions.Count - maxUndos);
                    if (UpdateRedoMenuItem != null)
                        UpdateRedoMenuItem(ui.description, true);
                }
                descrip = ui.description;
                UndoActions.RemoveAt(0);
                // The undo menu item then shows the next entry's description, or is disabled when
                // the list is empty.
                if (UndoActions.Count > 0)
                {
                    ui = UndoActions[0];
                    if (UpdateUndoMenuItem != null)
                        UpdateUndoMenuItem(ui.description, true);
                }
                else if (UpdateUndoMenuItem != null)
                    UpdateUndoMenuItem("", false);

                // Restored sounds, titles and clips can hold group references that no longer match
                // the live groups, so each is remapped against timelineObjectGroups.
                activeSounds.RemapGroupsAfterUndo(ref timelineObjectGroups);
                Titles.RemapGroupsAfterUndo(ref timelineObjectGroups);
                foreach (ZuVideoTrack vt in VideoTracks)
                {
                    vt.RemapGroupsAfterUndo(ref timelineObjectGroups);
                }
                RefreshFilmView();
                RefreshTimeLine.Invoke();
                RefreshTimelineFunctionBtns.Invoke();
                RefreshFrameRateDisplay.Invoke();
                // False when there was nothing to undo, when a whole-clip job had to be cancelled,
                // or when any restore step reported failure.
                return fromTempFolder;
            }
            return false;
        }




        /// <summary>
        /// Redo - Redoes the last undone action.
        /// </summary>
        /// <returns></returns>
        public bool Redo()
        {
            string descrip;
            return Redo(out descrip);
        }


        /// <summary>
        /// Redo - Redoes the last undone action.
        /// </summary>
        /// <param name="descip">Description of what occured in the redo.</param>
        /// <returns></returns>
        public bool Redo(out string descip)
        {
            descip = null;
            if (RedoActions.Count > 0)
            {
                bool refreshFromTempFolder = true;
                UndoInfo ui = RedoActions[0];
                UndoActionType action = ui.Action;
                // Same flag checks as Undo, so the redo stacks of the parts stay paired with
                // RedoActions.
                if ((action & UndoActionType.EditFrames) == UndoActionType.EditFrames
                    || (action & UndoActionType.DrawingMultiEdit) == UndoActionType.DrawingMultiEdit
                    || (action & UndoActionType.Drawing) == UndoActionType.Drawing
                    || (action & UndoActionType.CapturedImageMultiEdit) == UndoActionType.CapturedImageMultiEdit
                    || (action & UndoActionType.CapturedImage) == UndoActionType.CapturedImage)
                {
                    refreshFromTempFolder = VideoTracks.RedoFramesList() && refreshFromTempFolder;
                }
                if ((action & UndoActionType.EditSounds) == UndoActionType.EditSounds)
                {
                    refreshFromTempFolder = activeSounds.Redo() && refreshFromTempFolder;
                }
                if ((action & UndoActionType.EditClips) == UndoActionType.EditClips
                    && (action & UndoActionType.EditFrames) != UndoActionType.EditFrames)
                {
                    refreshFromTempFolder = VideoTracks.RedoClipChanges() && refreshFromTempFolder;
                }
                if ((action & UndoActionType.EditTitles) == UndoActionType.EditTitles)
                {
                    refreshFromTempFolder = Titles.Redo() && refreshFromTempFolder;
                }
                if ((action & UndoActionType.Drawing) == UndoActionType.Drawing)
                {
                    refreshFromTempFolder = UndoRedoSingleFrameImage(UndoRedoType.Redo, ImageType.Drawing) && refreshFromTempFolder;
                }

                if ((action & UndoActionType.DrawingMultiEdit) == UndoActionType.DrawingMultiEdit)
                {
                    refreshFromTempFolder = UndoWholeClipActionsAsync(UndoRedoType.Redo, ImageType.Drawing) && refreshFromTempFolder;
                }
                if ((action & UndoActionType.VideoTracks) == UndoActionType.VideoTracks)
                {
                    refreshFromTempFolder = VideoTracks.RedoVideoTrackState() && refreshFromTempFolder;
                    StoreSafeVideoTrackInfo();
                }

                if ((action & UndoActionType.CapturedImageMultiEdit) == UndoActionType.CapturedImageMultiEdit)
                {
                    refreshFromTempFolder = UndoWholeClipActionsAsync(UndoRedoType.Redo, ImageType.Captured) && refreshFromTempFolder;
                }
                if ((action & UndoActionType.CapturedImage) == UndoActionType.CapturedImage)
                {
                    refreshFromTempFolder = UndoRedoSingleFrameImage(UndoRedoType.Redo, ImageType.Captured) && refreshFromTempFolder;
                }

                if ((action & UndoActionType.Selection) == UndoActionType.Selection
                        && curSelectionController != null)
                {
                    refreshFromTempFolder = curSelectionController.RedoSelectionState(ActivePlaybackFrame) && refreshFromTempFolder;
                }

                // Unlike Undo, the frame rate and animation length are restored before the
                // playhead moves, so the clamp below uses the updated length.
                SetFrameRate(ui.FrameRate, false);

                UpdateAnimationLength();
                int newIndx = ui.CurrentIndx;
                // When the saved frame is past LastNonEmptyFrameIndx, the playhead goes to
                // LastAnimationFrameIndx.
                if (LastNonEmptyFrameIndx < ui.CurrentIndx)
                    newIndx = (int)LastAnimationFrameIndx;

                Guid newTrackID = VideoTracks[0].VideoTrackID;
                if (VideoTracks.GetTrack(ui.CurrentVideoTrackID) != null)
                {
                    newTrackID = ui.CurrentVideoTrackID;
                }
                GotoFrameAtIndx(newIndx, newTrackID);

                // Moves the entry back to the front of the undo list under the same maxUndos cap,
                // without clearing the redo list.
                UndoActions.Insert(0, ui);
                if (UndoActions.Count > maxUndos)
                    UndoActions.RemoveRange(maxUndos, UndoActions.Count - maxUndos);
                UpdateUndoMenuItem(ui.description, true);
                descip = ui.description;
                RedoActions.RemoveAt(0);
                if (RedoActions.Count > 0)
                {
                    UndoInfo rdo = RedoActions[0];
                    if (UpdateRedoMenuItem != null)
                        UpdateRedoMenuItem(rdo.description, true);
                }
                else if (UpdateRedoMenuItem != null)
                    UpdateRedoMenuItem("", false);

                activeSounds.RemapGroupsAfterUndo(ref timelineObjectGroups);
                Titles.RemapGroupsAfterUndo(ref timelineObjectGroups);
                foreach (ZuVideoTrack vt in VideoTracks)
                {
                    vt.RemapGroupsAfterUndo(ref timelineObjectGroups);
                }

                RefreshFilmView();
                RefreshTimeLine.Invoke();
                RefreshTimelineFunctionBtns.Invoke();
                RefreshFrameRateDisplay.Invoke();
                // False when nothing was redone or any restore step reported failure.
                return refreshFromTempFolder;
            }
            return false;
        }

        public bool ApplyLastWholeClipActionToCurrentClip()
        {
            // Commits the pending selection first, so the active frame's edit is final before it
            // is repeated across the clip.
            if(curSelectionController != null)
            {
                curSelectionController.ClearAndCommitSelection();
                RefreshFilmView();
            }
            // Repeats the last whole-clip action on the current clip. ImportSprite uses the same
            // path as a selection transform.
            switch (lastWholeClipAction)
            {
                case WholeClipAction.AdjustChroma:
                    // Chroma adjustment returns its own result. The other actions fall through to
                    // report whether background processing is now running.
                    return ApplyActiveFrameChromaToClip();
                case WholeClipAction.DrawWithBrush:
                    ApplyLastDrawingActionToClip(lastImageEditType);
                    break;
                case WholeClipAction.SelectionTransform:
                    ApplyLastSelectionTransformToClip(lastImageEditType);
                    break;
                case WholeClipAction.SelectionCopy:
                    ApplyCopySelectionToClip(lastImageEditType, CutCopyDelete.Copy);
                    break;
                case WholeClipAction.SelectionCut:
                    ApplyCopySelectionToClip(lastImageEditType, CutCopyDelete.Cut);
                    break;
                case WholeClipAction.SelectionDelete:
                    ApplyCopySelectionToClip(lastImageEditType, CutCopyDelete.Delete);
                    break;
                case WholeClipAction.SelectionPaste:
                    ApplyPasteSelectionToClip(lastImageEditType, false);
                    break;
                case WholeClipAction.Fill:
                    ApplyFillToClip();
                    break;
                case WholeClipAction.DrawShape:
                    ApplyDrawShapeToClip();
                    break;
                case WholeClipAction.ImportSprite:
                    ApplyLastSelectionTransformToClip(lastImageEditType);
                    break;
            }
            return WholeClipProcessingActionIsUnderway;
        }

        private void ApplyCopySelectionToClip(ImageType imgType,CutCopyDelete mode)
        {
            // Only one whole-clip job may run at a time; a new request is ignored while one is
            // active.
            if (wholeClipProcessingActionIsUnderway)
            {
                return;
            }

            ZuVideoClip curClip = GetActiveVideoClip();
            if (curClip == null) return;

            // The active frame's image size is truncated to whole pixels. When the size comes back
            // empty, the capture frame size is used instead.
            string activeFramePath = ActivePlaybackFrame.GetFullImagePath(imgType);
            SizeF szf = ZuImageTools.GetImageSize(activeFramePath);
            SizeF sz = new SizeF((int)szf.Width, (int)szf.Height);
            if (sz == SizeF.Empty) sz = CaptureFrameSize;

            List<AnimationFrame> framesToProcess = curClip.GetReferencesToVisibleFrames(imgType);

            // The selection is converted into image coordinates once and cached so the per-image
            // callback can restore it from the thread cache.
            ZuPath selPath = ActivePlaybackFrame.TransformDisplayPathToImage(lastOrigSelectionPath);
            selPath.CacheForThreadTransfer();
            // Copy and cut replace the multi-image clipboard; delete leaves the existing clipboard
            // in place.
            if(mode != CutCopyDelete.Delete)
            {
                if (capturedFramesMultipleImageClipboard != null) capturedFramesMultipleImageClipboard.Dispose();
                capturedFramesMultipleImageClipboard = new ZuMultipleImagesInClipboard(lastOrigSelectionPath);
            }
            string thisActionUndoFolder = null;

            // A copy does not change any image, so only cut and delete save a whole-clip undo
            // state, and both use the label "Cut Selection".
            if(mode != CutCopyDelete.Copy)
            {
                SaveWholeClipActionForUndo(imgType, "Cut Selection", out thisActionUndoFolder);
            }
            // Runs once per clip image. The active frame's own image is skipped.
            Action<string> actToPerformOnSingleImage = (imageFilename)=>
            {
                selPath.RecoverFromThreadCache();
                if (activeFramePath != imageFilename)
                {


                    ZuImageEditorBase editor = null;
                    switch (imgType)
                    {
                        case ImageType.Drawing:
                            editor = new DrawingLayer(sz);
                            break;
                        case ImageType.Captured:
                            editor = new ChromaEngine();
                            break;
                    }

                    BrataTia.ZuImage frmImg;
                    editor.SetImagePath(imageFilename);
                    editor.LoadImagesFromDisk(false);
                    if (mode == CutCopyDelete.Copy)
                    {
                        // Each call gets its own copy of the path, so editors working on different
                        // images do not share one path object.
                        frmImg = editor.CopySelection(selPath.Copy());
                    }
                    else
                    {
                        // Cut and delete both remove the pixels and write the image back to disk.
                        // Delete then discards the removed pixels, while cut keeps them in the
                        // clipboard.
                        frmImg = editor.CutSelection(selPath.Copy());
                        editor.SaveImageToDisk();
                    }
                    if (mode == CutCopyDelete.Delete)
                    {
                        if (frmImg != null) frmImg.Dispose();
                    }
                    else
                    {
                        capturedFramesMultipleImageClipboard.AddFrameImage(imageFilename, frmImg);
                    }
                    editor.Dispose();
                }

            };
            // Runs after an image is processed. It refreshes the matching frames when pixels
            // changed, unlocks them, and clears their whole-clip clone reference.
            Action<string> framePostAction = (filename)=>
            {
                List<AnimationFrame> frames = new List<AnimationFrame>();

                foreach (AnimationFrame cf in framesToProcess)
                {
                    if (cf.GetFullImageFilename(imgType) == filename)
                    {
                        if(mode != CutCopyDelete.Copy)
                        {
                            cf.ClearCapturedImageCache();
                            cf.ClearImageCaches();
                            cf.RecreateCapturePreviewImage(PreviewFrameSize);
                            cf.ClearImageCaches();
                            cf.ClearCapturedImageCache();
                            RefreshFilmViewIfFrameIDCurrent(cf.FrameID);
                        }
                        cf.UnLockEditImageAccess();

                        cf.ClearCloneRefrenceForWholeClipActions();
                        RefreshTimeLine.Invoke();
                        frames.Add(cf);
                    }
                }
                // Matched frames are removed after the loop because the list cannot change while
                // it is being enumerated. Frames still in the list at the end are the ones
                // runWhenFinished unlocks.
                foreach (AnimationFrame f in frames)
                {
                    framesToProcess.Remove(f);
                }
            };
            // Unlocks and clears every frame that was never posted, such as the skipped active
            // frame, so no frame stays locked after the job.
            Action runWhenFinished = () =>
            {
                foreach (AnimationFrame cf in framesToProcess)
                {
                    cf.UnLockEditImageAccess();
                    cf.ClearCloneRefrenceForWholeClipActions();
                }
            };
            // Hands the clip, undo folder and the three callbacks to the shared whole-clip
            // pipeline, which applies the per-image action and then calls the post and finish
            // actions.
            ApplyUndoAbleActionToClipImages(curClip, imgType, thisActionUndoFolder,actToPerformOnSingleImage, framePostAction, runWhenFinished);
        }
    }
}
