/*
 * Turns presses, double-clicks and right-clicks on the timeline into selection changes, playhead
 * moves, pending drag gestures and context-menu contents for the project. Each entry point first
 * turns the pointer position into a TimelineLocationInfo through GetTimelineLocationInfo and keeps
 * it in the shared curLocationInfo field. It then branches on whether the row headers were hit and
 * on the track type (top bar, video, audio or titles). A single press leaves its result in shared
 * fields for the rest of the gesture: curTimeLineAction names the gesture, draggingPos holds the
 * anchor, and the trim bounds, selected clip, sound or title and a frame drag offset are set where
 * needed. An edit that changes data saves an undo snapshot before the gesture begins. A
 * right-click fills one lazily created TimeLineContextMenuStatus, and the resync, convert and flip
 * helpers act on the object found at a stored location.
 */
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using BrataTia;

namespace BeldaRex
{
	public partial class Zu3DProject : ISerializable
	{
        // ------------------------
        // - Timeline functionality
        // ------------------------

        // ---------
        // - Methods
        // ---------
        #region "Public User interface Methods"
        public void UserSinglePressOnTimeLine(PointF Location, bool ctrlPressed = false, bool shiftPress = false)
        {
            // Playback is stopped before the press is read, since most branches below move the
            // playhead or start an edit.
            Stop();

            // thePress is the press moved left by the row header width, into track content
            // coordinates. For example, with a header width of 120, a press at X=300 gives 180.
            // The trim, fade and volume hit tests and most drag anchors use this shifted point.
            var thePress = Location;
            thePress.X -= TimelineRowHeaderWidth;
            // The resolved location is kept in a field, so TimelineObjectFromLocation and the
            // context menu code see the same location afterwards.
            curLocationInfo = GetTimelineLocationInfo(Location);

            // Get which row the size mouse is pressed
            if (curLocationInfo.OnRowHeaders)
            {

                // Check For Video Row Pres
                if (curLocationInfo.TrackType == TimelineTrackType.Video)
                {
                    // A press on a video header first checks for a track resize handle at the
                    // header-relative Y. A result of -1 means no handle was hit, and the press
                    // becomes a plain header press.
                    this.DraggingVideoTrackIndx = MouseOverResizeVideoTrackRect((int)(curLocationInfo.ActualPosition.Y));
                    if (DraggingVideoTrackIndx != -1)
                    {
                        curTimeLineAction = TimelineUserAction.ResizingVideoTrack;
                        draggingPos = Location;
                    }
                    else
                    {
                        // The press is not on a resize handle, so it is recorded as a header
                        // press, and the dragged track index comes from the raw Y of the press.
                        curTimeLineAction = TimelineUserAction.PressDownOnVideoHeaders;
                        draggingPos = Location;
                        this.DraggingVideoTrackIndx = this.VideoTrackIndxFromMouseY((int)Location.Y);
                    }

                    // In both cases the pressed track becomes the active video track, and the
                    // timeline is redrawn to show it.
                    ActiveVideoTrackID = VideoTrackIDFromIndx(curLocationInfo.TrackIndx);
                    RefreshTimeLine();

                }
                else if (curLocationInfo.TrackType == TimelineTrackType.Audio )
                {
                    // Audio headers follow the same pattern: a resize handle index of -1 falls
                    // back to a header press. Unlike the video branch, this branch does not change
                    // an active track and does not redraw the timeline.
                    this.DraggingSoundTrackIndx = MouseOverResizeAudioTrackRect( (int)(curLocationInfo.ActualPosition.Y) );
                    if (DraggingSoundTrackIndx != -1)
                    {
                        curTimeLineAction = TimelineUserAction.ResizingSoundTrack;
                        draggingPos = Location;
                    }
                    else
                    {
                        curTimeLineAction = TimelineUserAction.PressDownOnAudioHeaders;
                        draggingPos = Location;
                        this.DraggingSoundTrackIndx = theProject.SoundTrackFromMouseY( (int) (curLocationInfo.ActualPosition.Y ));
                    }
                    
                }

                // Header presses return here, so the PressDownOnNothing fallback at the end of the
                // method never applies to them.
                return;
            } else {

                // Content-area presses are dispatched on track type. A type with no case leaves
                // curTimeLineAction untouched for the fallback at the end.
                switch (curLocationInfo.TrackType)
                {
                    case TimelineTrackType.TopBar:
                        // A press on the top bar jumps the playhead to the pressed frame, then
                        // redraws the timeline, the film view and the function buttons.
                        GotoFrameAtIndx(curLocationInfo.FrameIndx);

                        RefreshTimeLine();
                        RefreshFilmView();
                        RefreshTimelineFunctionBtns();

                        // Drag The Play Cursor If We pressed down on it.
                        if (curLocationInfo.OnPlayCursor)
                        {
                            // A press directly on the play cursor also starts a cursor drag,
                            // anchored in content coordinates.
                            draggingPos = thePress;
                            curTimeLineAction = TimelineUserAction.MovingPlayCursor;
                        }
                        break;

                    case TimelineTrackType.Video:
                        // While waiting for a magic rubber source, a video press picks a frame
                        // image instead of editing. The mode ends, the frame's cached full image
                        // becomes the source, and the MagicRubberFrameSelected handlers get the
                        // image. This happens only when both the frame and a handler exist;
                        // otherwise the waiting mode stays on.
                        if (waitingForMagicRubberSourceSelection)
                        {
                            var frame = VideoTracks[curLocationInfo.VideoTrackIndx].GetFrameAtIndex(curLocationInfo.FrameIndx);

                            if (frame != null && MagicRubberFrameSelected != null)
                            {
                                this.StopWaitingForMagicRubberSourceSelection();
                                this.UserSetMagicRubberSourceImage(frame.CachedCapFullImage);
                                MagicRubberFrameSelected(frame.CachedCapFullImage);
                            }

                            // The early return also skips the PressDownOnNothing fallback, whether
                            // or not a frame was taken.
                            return;
                        }

                        // Video hit tests run in order: trim handles first, then fade handles,
                        // then an ordinary press. A press on a handle therefore never changes the
                        // selection.
                        TrimGrabMode trimGrabMode = TrimGrabMode.None;
                        selectedClipForTrimming = VideoTracks[curLocationInfo.TrackIndx].CheckForTrimGrab(thePress, TopOfVideoTrack(curLocationInfo.TrackIndx), TimeLineZoom, out trimGrabMode);
                        if (selectedClipForTrimming != null && trimGrabMode != TrimGrabMode.None)
                        {
                            // The undo snapshot is taken before the trim starts, so the whole drag
                            // can be undone as one step.
                            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditTitles, LocalizeTools.GetString("urTrimClip"));
                            // The clip is fetched again by ID after the snapshot, so the trim acts
                            // on the clip object the track holds now and not on the reference the
                            // hit test returned earlier.
                            selectedClipForTrimming = VideoTracks[curLocationInfo.TrackIndx].GetClipByID(selectedClipForTrimming.ID);

                            // The clip's start and end frames at grab time are saved as the trim's
                            // starting bounds.
                            trimmingStartIndx = selectedClipForTrimming.startIndex;
                            trimmingEndIndx = selectedClipForTrimming.EndFrameIndx;

                            // The end handle starts an end trim, and every other non-None grab
                            // mode starts a start trim.
                            if (trimGrabMode == TrimGrabMode.End)
                                curTimeLineAction = TimelineUserAction.TrimmingClipEnd;
                            else
                                curTimeLineAction = TimelineUserAction.TrimmingClipStart;
                        }
                        else
                        {
                            //Check for fade grab;
                            FadeDirection fadeGrabDirection;
                            // A fade handle grab takes a snapshot, fetches the clip again by ID
                            // like the trim path, and picks the fade-in or fade-out gesture. A
                            // direction that is neither of these sets no action.
                            selectedClipForFadeChange = VideoTracks[curLocationInfo.TrackIndx].CheckFadeTrimGrab(thePress, TopOfVideoTrack(curLocationInfo.TrackIndx), TimeLineZoom, out fadeGrabDirection);
                            if (selectedClipForFadeChange != null)
                            {
                                SaveStateForUndo(UndoActionType.EditClips, LocalizeTools.GetString("urChangeClipFade"));
                                selectedClipForFadeChange = VideoTracks[curLocationInfo.TrackIndx].GetClipByID(selectedClipForFadeChange.ID);
                                if (fadeGrabDirection == FadeDirection.FadeIn)
                                    curTimeLineAction = TimelineUserAction.VideoFadeInChanging;
                                else if (fadeGrabDirection == FadeDirection.FadeOut)
                                    curTimeLineAction = TimelineUserAction.VideoFadeOutChanging;

                            }
                            else
                            {
                                // The track handles the ordinary press itself. It reports whether
                                // any timeline object was hit, and which clip if one was.
                                bool didHitTimeLineObject = false;
                                ZuVideoClip clip = null;
                                VideoTracks[curLocationInfo.TrackIndx].UserSinglePressOnTrack(curLocationInfo.FrameIndx, TimeLineZoom, out didHitTimeLineObject, out clip, ctrlPressed, shiftPress);
                                // A plain press on empty track space clears selected sounds,
                                // titles and clips on other video tracks. Holding Ctrl keeps them,
                                // so a selection can be built up.
                                if (!didHitTimeLineObject && !ctrlPressed)
                                {
                                    //deselect selected sounds
                                    activeSounds.DeSelectSounds();
                                    Titles.DeSelectTitles();
                                    DeselectOtherVideoTrackClips(curLocationInfo.TrackIndx);
                                }

                                // Selecting a clip also selects its linked title when that title
                                // is still found, so the two stay selected together.
                                if (clip != null && clip.AssociatedTitleID != Guid.Empty)
                                {
                                    var associatedTitle = Titles.GetTitleByID(clip.AssociatedTitleID);
                                    if (associatedTitle != null)
                                        associatedTitle.Selected = true;
                                }

                                if (clip != null)
                                    clip.Selected = true;

                                // The pressed track becomes the active video track even when no
                                // clip was hit.
                                ActiveVideoTrackID = VideoTrackIDFromIndx(curLocationInfo.TrackIndx);


                                // Go to thePress
                                GotoFrameAtIndx(curLocationInfo.FrameIndx);

                                // PressDownOnFrame is set only if moving to the frame produced an
                                // active playback frame. Otherwise the action may fall through to
                                // PressDownOnNothing.
                                if (ActivePlaybackFrame != null)
                                    curTimeLineAction = TimelineUserAction.PressDownOnFrame;

                                draggingPos = thePress;

                                RefreshTimelineFunctionBtns();
                                RefreshTimeLine();
                                RefreshFilmView();
                            }
                        }

                        break;

                    case TimelineTrackType.Audio:
                        TrimGrabMode soundtrimGrabMode = TrimGrabMode.None;

                        // Sound hit tests use the top of the first sound track as their origin,
                        // plus the row index, because all sound rows are searched in one
                        // collection.
                        selectedSound = activeSounds.CheckForTrimGrab(thePress, TopOfSoundTrack(0), curLocationInfo.TrackIndx, TimeLineZoom, out soundtrimGrabMode);
                        if (selectedSound != null && soundtrimGrabMode != TrimGrabMode.None)
                        {
                            // Trimming a sound takes a snapshot of frames and titles as well as
                            // sounds.
                            SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditTitles | UndoActionType.EditSounds, LocalizeTools.GetString("urTrimSounds"));
                            
                            // The sound's start and end frames at grab time become the trim's
                            // starting bounds.
                            trimmingStartIndx = selectedSound.StartFrameIndex;
                            trimmingEndIndx = selectedSound.EndFrameIndx;

                            if (soundtrimGrabMode == TrimGrabMode.End)
                                curTimeLineAction = TimelineUserAction.TrimmingSoundEnd;
                            else
                                curTimeLineAction = TimelineUserAction.TrimmingSoundStart;
                        }
                        else
                        {
                            //Check for fade grab;
                            FadeDirection fadeGrabDirection;
                            // If no trim handle was hit, a fade handle grab starts a sound fade
                            // gesture, after its own undo snapshot.
                            selectedSound = activeSounds.CheckFadeTrimGrab(thePress, TopOfSoundTrack(0), out fadeGrabDirection);
                            if (selectedSound != null)
                            {
                                SaveStateForUndo(UndoActionType.EditSounds, LocalizeTools.GetString("urChangeSoundFade"));
                                if (fadeGrabDirection == FadeDirection.FadeIn)
                                    curTimeLineAction = TimelineUserAction.SoundFadeInChanging;
                                else if (fadeGrabDirection == FadeDirection.FadeOut)
                                    curTimeLineAction = TimelineUserAction.SoundFadeOutChanging;
                            }
                            else
                            {
                                // Check for Volume grab
                                var volChangingElement = activeSounds.TryStartChangingVolume(thePress, TopOfSoundTrack(0));
                                // A volume grab comes third in priority. Its anchor is set so that
                                // the vertical drag can be measured from the press.
                                if (volChangingElement != null)
                                {
                                    curTimeLineAction = TimelineUserAction.SoundVolumeChanging;
                                    draggingPos = thePress;
                                    SaveStateForUndo(UndoActionType.EditSounds, LocalizeTools.GetString("urChangeSoundVolume"));
                                }
                                else
                                {
                                    //if a sound is pressed down on, then select it.
                                    ZuSound pressedDownSound = activeSounds.FindSound(curLocationInfo.FrameIndx, curLocationInfo.TrackIndx);
                                    // Selection rules for a pressed sound: an unselected sound
                                    // pressed without Ctrl clears every other selection, Ctrl on a
                                    // selected sound turns it off, and any other case selects it.
                                    // Ctrl on an unselected sound adds it to the current
                                    // selection.
                                    if (pressedDownSound != null)
                                    {
                                        
                                        if (!pressedDownSound.Selected && !ctrlPressed )
                                            //Clean up other objects if we have set the shift or ctrl key.
                                            DeselectAll();

                                        if (pressedDownSound.Selected && ctrlPressed)
                                            pressedDownSound.Selected = false;
                                        else
                                            pressedDownSound.Selected = true;

                                        // Go to thePress
                                        GotoFrameAtIndx(curLocationInfo.FrameIndx);

                                        //set the draggingPos.
                                        curTimeLineAction = TimelineUserAction.PressDownOnSound;
                                        draggingPos = thePress;

                                        // The drag offset is measured from the sound's untrimmed
                                        // start. For example, a press at frame 50 on a sound whose
                                        // untrimmed start is 42 gives 8, so a move keeps that grab
                                        // point under the pointer.
                                        nDraggingOffset = curLocationInfo.FrameIndx - pressedDownSound.UnTrimmedStartFrame;
                                    }
                                    else
                                    {
                                        // A press on empty audio space moves the playhead and
                                        // clears the whole selection.
                                        GotoFrameAtIndx(curLocationInfo.FrameIndx);

										DeselectAll();

                                    }

                                    RefreshTimelineFunctionBtns();
                                    RefreshTimeLine();
                                    RefreshFilmView();
                                }
                            }

                        }
                        break;
                    case TimelineTrackType.Titles:
                        TrimGrabMode titleTrimGrabMode = TrimGrabMode.None;

                        //check for title trim grab
                        selectedTitle = Titles.CheckForTrimGrab(thePress, 30/*titleX*/, TitleTrackHeight, out titleTrimGrabMode);
                        if (selectedTitle != null && titleTrimGrabMode != TrimGrabMode.None)
                        {
                            UndoActionType actionType = UndoActionType.EditTitles;
                            // When the title's linked clip is found, the undo snapshot also covers
                            // clips.
                            if (GetVideoClipByID(selectedTitle.AssociatedClipID) != null)
                                actionType = actionType | UndoActionType.EditClips;
                            SaveStateForUndo(actionType, LocalizeTools.GetString("urTrimTitles"));

                            // The title's start and end frames at grab time become the trim's
                            // starting bounds.
                            trimmingStartIndx = selectedTitle.StartFrameIndex;
                            trimmingEndIndx = selectedTitle.EndFrameIndx;

                            if (titleTrimGrabMode == TrimGrabMode.End)
                                curTimeLineAction = TimelineUserAction.TitleEndChanging;
                            else
                                curTimeLineAction = TimelineUserAction.TitleStartChanging;
                        }
                        else
                        {
                            //Check for fade grab
                            FadeDirection fadeGrabDirection;
                            // A fade handle grab on a title takes a snapshot and picks the fade-in
                            // or fade-out gesture, like the clip and sound branches.
                            selectedTitle = Titles.CheckFadeTrimGrab(thePress, 30/*titleX*/, TitleTrackHeight, out fadeGrabDirection);
                            if (selectedTitle != null)
                            {
                                SaveStateForUndo(UndoActionType.EditTitles, LocalizeTools.GetString("urChangeTitleFade"));
                                if (fadeGrabDirection == FadeDirection.FadeIn)
                                    curTimeLineAction = TimelineUserAction.TitleFadeInChanging;
                                else if (fadeGrabDirection == FadeDirection.FadeOut)
                                    curTimeLineAction = TimelineUserAction.TitleFadeOutChanging;
                            }
                            else
                            {
                                //if a title is pressed down on, then select it.
                                ZuTitle pressedDownTitle = Titles.FindTitle(curLocationInfo.FrameIndx);
                                if (pressedDownTitle != null)
                                {

                                    // The same rules as for sounds apply: an unselected title
                                    // pressed without Ctrl clears the selection, Ctrl toggles a
                                    // selected title off, and any other case selects it.
                                    if (!pressedDownTitle.Selected && !ctrlPressed)
                                    {
                                        //Clean up other objects if we have set the shift or ctrl key.
                                        DeselectAll();
                                    }


                                    if (pressedDownTitle.Selected && ctrlPressed)
                                    {
                                        pressedDownTitle.Selected = false;
                                    }
                                    else
                                    {
                                        pressedDownTitle.Selected = true;
                                    }

                                    // A linked clip that is still found gets selected together
                                    // with its title.
                                    if (pressedDownTitle.AssociatedClipID != Guid.Empty)
                                    {
                                        var associatedClip = GetVideoClipByID(pressedDownTitle.AssociatedClipID);
                                        if(associatedClip != null)
                                        {
                                            associatedClip.Selected = true;
                                        }
                                    }

                                    // Go to thePress
                                    GotoFrameAtIndx(curLocationInfo.FrameIndx);

                                    // A press without Ctrl leaves the title selected at this
                                    // point, after the playhead move.
                                    if (!ctrlPressed)
                                        pressedDownTitle.Selected = true;

                                    //set the draggingPos.
                                    curTimeLineAction = TimelineUserAction.PressDownOnTitle;
                                    draggingPos = thePress;

                                    // Unlike sounds, the title drag offset is measured from the
                                    // trimmed start. For example, a press at frame 30 on a title
                                    // that starts at 25 gives 5.
                                    nDraggingOffset = curLocationInfo.FrameIndx - pressedDownTitle.StartFrameIndex;
                                }
                                else
                                {
                                    // A press on empty title space moves the playhead and clears
                                    // the whole selection.
                                    GotoFrameAtIndx(curLocationInfo.FrameIndx);

                                    DeselectAll();
                                }

                                RefreshTimelineFunctionBtns();
                                RefreshTimeLine();
                                RefreshFilmView();
                            }
                        }

                        break;
                }
            }


            // Any press that set no gesture records its position and becomes PressDownOnNothing.
            // Examples are a top bar press away from the cursor, or a video press that left no
            // active playback frame. This relies on curTimeLineAction being None when the press
            // begins, since this method never resets it.
            if( curTimeLineAction == TimelineUserAction.None )
            {
                mouseDownPos = thePress;
                curTimeLineAction = TimelineUserAction.PressDownOnNothing;

            }

        }
        /// <summary>
        /// A double-click returns the clip, sound or title under the pointer without changing the
        /// selection. It returns null for headers, the top bar or empty space.
        /// </summary>
        public ZuTimelineObject UserDoubleClickOnTimeline(PointF Location)
        {
            return TimelineObjectFromLocation(Location);
        }
        private ZuTimelineObject TimelineObjectFromLocation(PointF location)
        {
            // This overload also updates the shared curLocationInfo as a side effect.
            curLocationInfo = GetTimelineLocationInfo(location);

            return TimelineObjectFromLocation(curLocationInfo);
        }
        /// <summary>
        /// The parameter hides the field of the same name, so this overload works only on the
        /// location passed in and can resolve a location saved earlier, such as the context menu's.
        /// </summary>
        private ZuTimelineObject TimelineObjectFromLocation(TimelineLocationInfo curLocationInfo)
        {
            if (!curLocationInfo.OnRowHeaders)
            {
                switch (curLocationInfo.TrackType)
                {
                    case TimelineTrackType.TopBar:
                        break;
                    case TimelineTrackType.Video:
                        // The video case returns the clip under the frame on that track.
                        if (curLocationInfo.VideoTrackIndx < VideoTracks.Count)
                        {
                            ZuVideoTrack track = VideoTracks[curLocationInfo.TrackIndx];
                            if (track != null)
                                return track.ClipFromIndex(curLocationInfo.FrameIndx);
                        }
                        break;
                    case TimelineTrackType.Audio:
                        // Sounds are looked up by frame and row, and titles by frame alone,
                        // matching the hit tests used on a single press.
                        return activeSounds.FindSound(curLocationInfo.FrameIndx, curLocationInfo.TrackIndx);
                    case TimelineTrackType.Titles:
                        return Titles.FindTitle(curLocationInfo.FrameIndx);
                }
            }

            return null;
        }

        // ----------------------
        // - timeline context menu
        // ----------------------
        private Zu3DProject.TimeLineContextMenuStatus contextMenuStatus
        {
            get
            {
                // The menu status is created on first use and then reused. Each right-click clears
                // and refills the same instance.
                if (_contextMenuStatus == null)
                    _contextMenuStatus = new Zu3DProject.TimeLineContextMenuStatus();
                return _contextMenuStatus;
            }
        }

        #endregion


        #region "Timeline user functions"
        /// <summary>
        /// A right-click returns the menu status with the items that fit the spot clicked, and may
        /// change the selection and playhead along the way.
        /// </summary>
        public Zu3DProject.TimeLineContextMenuStatus UserContextPressOnTimeLine(PointF Location)
        {
            // As with a single press, playback is stopped before the click is read.
            this.Stop();

            curLocationInfo = GetTimelineLocationInfo(Location);

            // The clicked location is saved in the menu status, so a command chosen later can act
            // on where the menu was opened.
            this.contextMenuStatus.ContextMenuLoction = curLocationInfo;

            // Items from the previous menu are cleared before any item is added.
            this.contextMenuStatus.ClearAllItems();

            // ------------------------------
            // Define Context Menu Items
            // ------------------------------
            #region Setting Conext Menu Items
            // Get which row the right mouse is pressed
            if (curLocationInfo.OnRowHeaders)
            {

                // Check For Context right mouse pres On the video row
                if (curLocationInfo.TrackType == TimelineTrackType.Video)
                {
                    //--------------------------------
                    // - Group 1 Add, and set as capture track.
                    //--------------------------------
                    //
                    // Set as caputure track.
                    //      only if there is more than one video track to set as master.

                    this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.AddVideoTrack);
                    // Setting a capture track is offered only when there are at least two video
                    // tracks.
                    if (VideoTracks.Count > 1)
                    {
                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.SetAsCaptureTrack);
                        this.contextMenuStatus.DisplayItem("sep1");
                    }


                    // -------------------------------
                    // - Group 2 Move Tracks, and Delete Track
                    // -------------------------------
                    //
                    // Move track up
                    //      as long as this track is not the top track && there is more than 1 track.
                    // Move track down
                    //      as long as this track is not the bottom track && there is more than 1 track.
                    // Delete track
                    //      as long as there is more than 1 track.
                    if (VideoTrackCount > 1)
                    {
                        // Move items follow the track's position. With three tracks, index 0 gets
                        // only Down, index 2 only Up, and index 1 gets both. Delete needs at least
                        // two tracks.
                        this.contextMenuStatus.DisplayItem("sep3");

                        if (curLocationInfo.TrackIndx  > 0)
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.MoveVideoTrackUp);

                        if (curLocationInfo.TrackIndx < VideoTrackCount - 1)
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.MoveVideoTrackDown);

                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.DeleteVideoTrack);
                    }
                    // Track transparency is offered on every video header.
                    this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.SetVideoTrackTransparency);



                    // -------------------------------------------------------
                    // - Reference track toggle & Hidden track toggle
                    // -------------------------------------------------------
                    if (VideoTracks.Count > curLocationInfo.VideoTrackIndx)
                    {
                        this.contextMenuStatus.DisplayItem("sep2");

                        // Each toggle item gets the track's current ReferenceOnly or Hidden flag
                        // as its third argument, so the menu can show the current state.
                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.ToggleReferenceTrack,
                            true, VideoTracks[curLocationInfo.VideoTrackIndx].ReferenceOnly);


                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.ToggleHiddenTrack, 
                            true, VideoTracks[curLocationInfo.VideoTrackIndx].Hidden);
                    }
                }
                else if (curLocationInfo.TrackType == TimelineTrackType.Audio)
                {
                    //--------------------------
                    // Mute sound Track.
                    ZuSoundTrack activeTrack = GetSoundTrackAtIndx(curLocationInfo.TrackIndx);
                    // Sound header items are added only when a sound track exists at the clicked
                    // row.
                    if (activeTrack != null)
                    {
                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.MuteSoundTrack, 
                            true, activeTrack.Muted);

                        this.contextMenuStatus.DisplayItem("sep1");

                        // Move up needs a row above the clicked one. Move down is checked against
                        // the collection's NumberOfTracks.
                        if (curLocationInfo.TrackIndx > 0)
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.MoveSoundTrackUp);

                        if (curLocationInfo.TrackIndx < activeSounds.NumberOfTracks)
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.MoveSoundTrackDown);

                        this.contextMenuStatus.DisplayItem("sep2");

                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.ClearSoundTrack);
                    }
                }
            } else {
                
                // Each object branch sets this flag when the clicked object or group is grouped.
                // After the switch it decides between Ungroup and Group.
                bool ungroupItemCanBeDisplayed = false;

                // Check For Context right mouse pres On timeline Object
                switch (curLocationInfo.TrackType)
                {
                    case TimelineTrackType.Video:

                        //--------------------------
                        // - Paste
                        this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Paste, (clipboardTimelineObjects != null) && (clipboardTimelineObjects.Count > 0), false);
                        
                        //--------------------------
                        // - if we are clicked down on a timeline object
                        //      add all ui functionality related to video track
                        bool didHitTimeLineObject = false;
                        // Paste above is enabled only when the clipboard holds objects. The track
                        // sets its own selection here, and its return value picks between the
                        // object menu and the gap menu.
                        if (VideoTracks[curLocationInfo.VideoTrackIndx].UserContextPressOnTrack(curLocationInfo.FrameIndx, out didHitTimeLineObject, TimeLineZoom))
                        {
                            //------------
                            // - initial selection states.
                            if (!didHitTimeLineObject)
                            {
                                //deselect selected sounds
                                activeSounds.DeSelectSounds();
                                Titles.DeSelectTitles();
                                DeselectOtherVideoTrackClips(curLocationInfo.TrackIndx);
                            }

                            //------------
                            // - set clip selected state.
                            ZuVideoClip selectedClip = TimelineObjectFromLocation( Location ) as ZuVideoClip;
                            // ReSync is offered only for a clip derived from a video source whose
                            // locked frame rate differs from the project's. For example, a clip
                            // locked at 24 in a 25 fps project gets ReSync. Convert to frames is
                            // offered for any derived clip.
                            if(selectedClip != null)
                            {
                                
                                if( selectedClip.DerivedFromVideoSource && selectedClip.DerivedVideoSourceLockedFrameRate != this.FrameRate )
                                    this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.ReSync);

                                if (selectedClip.DerivedFromVideoSource)
                                    this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.ConvertToFrames);

                                // A grouped clip makes Ungroup available.
                                if (selectedClip.TimelineObjectGroupID != Guid.Empty)
                                    ungroupItemCanBeDisplayed = true;
                            }


                            //------------
                            // - clip texture functions

                            //if not a derived clip && I am zoomed into the 10th of frame view level
                            // - I can insert a held frame at the thePress to elongate the length of a texture clip.
                            bool areAnyDerivedVideoClipsSelected = AreAnyDerivedVideoClipsSelected();
                            // Hold frame needs the timeline zoomed in and no derived clips
                            // selected.
                            if (this.TimelineIsZoomedIn && !areAnyDerivedVideoClipsSelected)
                                this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.HoldFrame);

                            // - play selected frames is vailid when I have more than one clip selected.
                            var selectedFramesList = this.VideoTracks[curLocationInfo.VideoTrackIndx].GetNumFramesSelected();
                            // Play selected frames needs more than one selected frame on the
                            // clicked track.
                            if (selectedFramesList > 1)
                                this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.PlaySelectedFrames);
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Copy);
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Cut);
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.SetClipTransparency);
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.FlipVertical);
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.FlipHorizontal);
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.TransformClip);

                            // Trim clip is offered only for clips derived from a video source.
                            if (selectedClip != null && selectedClip.DerivedFromVideoSource)
                                this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.TrimClip);

                        }
                        else
                        {
                            //--------------------------
                            // - if we are clicked down on black space
                            Guid clipRightGroupID = Guid.Empty;
                            // On a gap between two clips of the same group, the whole group is
                            // selected and Ungroup is offered. Otherwise ripple delete is listed
                            // when clips lie downstream. It is enabled only while
                            // CurrentFrameIndex, read before the playhead moves below, is before
                            // the last animation frame.
                            if(VideoTracks[curLocationInfo.VideoTrackIndx].AreClipsEitherSideInSameGroup(curLocationInfo.FrameIndx, out clipRightGroupID))
                            {
                                // If the group ID is not in TimelineObjectGroups, Find returns
                                // null and nothing is selected.
                                var clickedDownOnGroup = this.TimelineObjectGroups.Find(g => g.ID == clipRightGroupID);
                                if (clickedDownOnGroup != null)
                                {
                                    clickedDownOnGroup.SelectGroup(true);
                                    ungroupItemCanBeDisplayed = true;
                                }
                            }
                            else
                            {
                                // ----- Ripple delete.
                                // this is only valid if we have clips downsream 
                                if (VideoTracks[curLocationInfo.VideoTrackIndx].AreThereClipsDownStream(curLocationInfo.FrameIndx))
                                    this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.RippleDeleteEmpty,
                                        (this.CurrentFrameIndex < this.LastAnimationFrameIndx), false);

                            }
                                
                        }
                        // A right-click on a video track always moves the playhead to the clicked
                        // frame on the clicked track, whatever was hit.
                        this.GotoFrameAtIndx(curLocationInfo.FrameIndx, VideoTrackIDFromIndx(curLocationInfo.VideoTrackIndx));

                        break;
                    case TimelineTrackType.Audio:

                        // An unselected sound clears the selection before it is selected. A sound
                        // that is already selected keeps the rest of the selection.
                        ZuSound pressedDownSound = activeSounds.FindSound(curLocationInfo.FrameIndx, curLocationInfo.TrackIndx);
                        if (pressedDownSound != null)
                        {
                            if (!pressedDownSound.Selected)
                                //Clean up other objects if we have set the shift or ctrl key.
                                DeselectAll();

                            pressedDownSound.Selected = true;

                            if (pressedDownSound.TimelineObjectGroupID != Guid.Empty)
                                ungroupItemCanBeDisplayed = true;

                            // Copy, cut, volume and mute are listed for a clicked sound. Empty
                            // audio space offers only Paste, enabled when the clipboard holds
                            // objects.
                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Copy);
                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Cut);

                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Volume);
                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.MuteSound);
                        }
                        else
                            //--------------------------
                            // - Paste
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Paste, (clipboardTimelineObjects != null) && (clipboardTimelineObjects.Count > 0), false);
                        
                        break;

                    case TimelineTrackType.Titles:
                        // Titles follow the sound rules: an unselected title clears the selection
                        // first, and a grouped title makes Ungroup available.
                        ZuTitle pressedDownTitle = Titles.FindTitle( curLocationInfo.FrameIndx );
                        if (pressedDownTitle != null)
                        {
                            if( !pressedDownTitle.Selected )
                                //Clean up other objects if we have set the shift or ctrl key.
                                DeselectAll();

                            pressedDownTitle.Selected = true;

                            if (pressedDownTitle.TimelineObjectGroupID != Guid.Empty)
                                ungroupItemCanBeDisplayed = true;

                            // Copy, cut and edit are listed for a clicked title. Empty title space
                            // offers only Paste.
                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Copy);
                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Cut);

                            contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.EditTitle);
                        }
                        else
                            //--------------------------
                            // - Paste
                            this.contextMenuStatus.DisplayItem(Zu3DProject.TimelineContextMenuItemType.Paste, (clipboardTimelineObjects != null) && (clipboardTimelineObjects.Count > 0), false);
                        
                        break;
                }

                // Ungroup takes priority over Group. Group is offered only when more than one
                // timeline object is selected and nothing grouped was clicked.
                if (ungroupItemCanBeDisplayed)
                    this.contextMenuStatus.DisplayItem(TimelineContextMenuItemType.Ungroup, true, false);
                else if (NumberOfTimelineObjectsSelected > 1)
                    this.contextMenuStatus.DisplayItem(TimelineContextMenuItemType.Group, true, false);

            }
            #endregion
            // The timeline is redrawn so that selection changes made while building the menu show
            // up.
            RefreshTimeLine();

            // The returned instance is the shared one, which the next right-click clears.
            return this.contextMenuStatus;
            
        }
        #region Video Track Specific User Functions
        

        /// <summary>
        /// Resyncing keeps the clip's end frame before the change, locks the clip to the project
        /// frame rate, and passes the old and new end frames to ShuffleClipsRight on the clip's
        /// track. For example, an end that moves from 100 to 110 gives ShuffleClipsRight(100, 110).
        /// The animation length is then recomputed.
        /// </summary>
        private void ResyncDerivedVideoClip(ZuVideoClip clip)
        {
            var frameRate = this.FrameRate;
            // Nothing happens for a null clip or one already locked to the project rate, so a
            // repeated resync does no work.
            if(clip != null && frameRate != clip.DerivedVideoSourceLockedFrameRate )
            {
                int simulationEndTicks = clip.EndFrameIndx;
                clip.SetDerivedVideoSourceLockedFrameRate(frameRate);

                var parentTrack = VideoTracks.GetTrack(clip.VideoTrackID);
                if (parentTrack != null)
                    parentTrack.ShuffleClipsRight(simulationEndTicks, clip.EndFrameIndx);

                UpdateAnimationLength();

                RefreshTimeLine();
            }
        }
		private void UserResyncDerivedVideoClipAtLocation( TimelineLocationInfo cxLocation )
		{
            // A location that resolves to anything other than a video clip is ignored.
            var selectedClip = TimelineObjectFromLocation(cxLocation) as ZuVideoClip;
            if (selectedClip != null)
            {
                ResyncDerivedVideoClip( selectedClip);
            }
        }
        private void UserConvertToFramesDerivedVideoClipAtLocation( TimelineLocationInfo cxLocation )
		{
			// The clip, or null when the location holds no video clip, is passed straight on.
			var selectedClip = TimelineObjectFromLocation( cxLocation ) as ZuVideoClip;
            ConvertDervivedClipToFrames(selectedClip);
		}
        /// <summary>
        /// The location must hold a video clip: the as-cast otherwise gives null and the call
        /// throws. The flip is applied at the current node index.
        /// </summary>
        private void UserHorizontalFlipClipAtLocation( TimelineLocationInfo cxLocation )
        {
            (TimelineObjectFromLocation( cxLocation ) as ZuVideoClip).FlipHorizontal(this.currentNodeIndx);
            RefreshFilmView();
            RefreshTimeLine();
        }

        /// <summary>
        /// Vertical flips have the same requirement and node index as the horizontal flip.
        /// </summary>
        private void UserVerticallFlipClipAtLocation( TimelineLocationInfo cxLocation )
        {
            (TimelineObjectFromLocation( cxLocation ) as ZuVideoClip).FlipVertical( this.currentNodeIndx );
            RefreshFilmView();
            RefreshTimeLine();
        }

        /// <summary>
        /// A clip counts as flipped horizontally when its X scale at the location's frame is
        /// negative, for example -1. It needs a video clip at the location, like the flip helpers.
        /// </summary>
        private bool IsClipHorizontalFlipped(TimelineLocationInfo cxLocation)
        {
            return (this.TimelineObjectFromLocation(cxLocation) as ZuVideoClip).GetTransformationData(cxLocation.FrameIndx).XScale < 0;
        }

        /// <summary>
        /// A vertical flip is read from a negative Y scale, with the same requirement.
        /// </summary>
        private bool IsClipVerticalFlipped(TimelineLocationInfo cxLocation)
        {
            return (this.TimelineObjectFromLocation(cxLocation) as ZuVideoClip).GetTransformationData(cxLocation.FrameIndx).YScale < 0;
        }

        /// <summary>
        /// The signature matches a System.Threading timer callback. Each call moves the selection
        /// outline ticker down one step and redraws the timeline.
        /// </summary>
        private void selectionOutlineTimerCallback(Object state)
        {
            selectionOutLineTicker--;
            // When the ticker reaches 0 or below it wraps back to 12, so from 12 it runs 11, 10
            // and so on down to 1, then returns to 12. This gives a repeating cycle of 12 values.
            if (selectionOutLineTicker <= 0)
            {
                selectionOutLineTicker = 12;
            }

            this.RefreshTimeLine();
        }

		#endregion
		#endregion
	}
}
