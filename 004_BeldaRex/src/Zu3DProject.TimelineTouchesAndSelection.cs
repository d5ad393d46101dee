/*
 * Handles pointer moves and releases over the timeline, and manages selection across video tracks,
 * sounds and titles. UserMoveOverTimeLine and UserLiftOffTimeline each first resolve the pointer
 * into curLocationInfo, then branch on curTimeLineAction, a mode field shared with the rest of the
 * class. Press-down modes are promoted to dragging, selecting or track-dragging modes once the
 * pointer leaves a small box around the press point. Moves apply previews ("fake" updates) and
 * redraw; lift-off commits them, disposes the drag image and selection timer, and always ends with
 * the mode reset to None. TryStartDraggingTimelineObjects links the two: it snapshots undo state,
 * then cuts the current selection into draggingTimelineObjects for the drag to carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrataTia;
using System.Runtime.Serialization;
using System.Threading;
using Newtonsoft.Json;

namespace BeldaRex
{
    public partial class Zu3DProject : ISerializable
    {
        #region Touches
        /// <summary>
        /// Runs for each pointer move. The current mode decides whether the move continues a drag,
        /// a rubber-band selection, a track resize, a trim, a fade or volume edit, or the play
        /// cursor. In mode None it only chooses the hover cursor shape. Several press modes change
        /// curTimeLineAction here, so the next move takes a different branch.
        /// </summary>
        public void UserMoveOverTimeLine(PointF Location)
        {
            // Refreshed before the switch because every branch below reads it. UserLiftOffTimeline
            // recomputes it as well rather than reusing the value from the last move.
            curLocationInfo = GetTimelineLocationInfo(Location);

            switch (curTimeLineAction)
            {
                case TimelineUserAction.DraggingTimelineObject:
                    // A drag is already under way, so the objects previously cut into
                    // draggingTimelineObjects are moved to follow the new location.
                    UpdateDraggingTimelineObjects(TimeLineObjectsActions.Dragging,curLocationInfo);
                    break;
                case TimelineUserAction.PressDownOnNothing:
                    // A press on empty space never becomes a rubber band while the pointer is over
                    // the top bar.
                    if (curLocationInfo.TrackType != TimelineTrackType.TopBar)
                    {
                        // The threshold is more than 10 units on either axis from mouseDownPos.
                        // For example, a press at (100,50) and a move to (105,62) differ by 12 in
                        // Y, so the mode switches to a selection rectangle.
                        if (Math.Abs(mouseDownPos.X - curLocationInfo.ActualPosition.X) > 10 || Math.Abs(mouseDownPos.Y - curLocationInfo.ActualPosition.Y) > 10)
                        {
                            curTimeLineAction = TimelineUserAction.DrawingSelectionRect;
                        }
                    }
                    break;
                case TimelineUserAction.DrawingSelectionRect:
                    // The rectangle is normalised so its width and height are never negative,
                    // whichever way the pointer went. A press at (200,80) with the pointer now at
                    // (150,120) gives X=150, Y=80, width 50 and height 40.
                    selectionRect = new RectangleF(Math.Min(curLocationInfo.ActualPosition.X, mouseDownPos.X), Math.Min(curLocationInfo.ActualPosition.Y, mouseDownPos.Y), Math.Abs(curLocationInfo.ActualPosition.X - mouseDownPos.X), Math.Abs(curLocationInfo.ActualPosition.Y - mouseDownPos.Y));
                    // The timer is created on the first rectangle update only. It fires every 50
                    // ms after a 50 ms delay. Lift-off disposes it and nulls the field, so this
                    // check keeps a single timer per selection drag.
                    if (selectionOutlineTimer == null)
                    {
                        selectionOutlineTimer = new Timer(selectionOutlineTimerCallback, null, 50, 50);
                    }
                    // Selection is recomputed against the whole rectangle on every move. The film
                    // view, timeline and function buttons are refreshed because the selected set
                    // may have changed.
                    SelectItemsViaRectangle(selectionRect);

                    RefreshFilmView();
                    RefreshTimeLine();
                    RefreshTimelineFunctionBtns();
                    break;
                case TimelineUserAction.ResizingVideoTrack:
                    //check against the top of the current track, and set height to that minus top
                    double dNewHeight = curLocationInfo.ActualPosition.Y - TopOfVideoTrack(DraggingVideoTrackIndx);
                    SetVideoTrackHeight(DraggingVideoTrackIndx, dNewHeight);

                    // Cached row headers are cleared because their positions depend on track
                    // heights, which just changed.
                    ClearRowHeadersCache();

                    RefreshTimeLine();
                    break;

                case TimelineUserAction.ResizingSoundTrack:
                    //check against the top of the current track,
                    //and set height to that minus top
                    double dNewAudioHeight = curLocationInfo.ActualPosition.Y - TopOfSoundTrack(DraggingSoundTrackIndx);
                    SetAudioTrackHeight(DraggingSoundTrackIndx, dNewAudioHeight);

                    ClearRowHeadersCache();

                    RefreshTimeLine();
                    break;

                case TimelineUserAction.PressDownOnAudioHeaders:
                    // A sound header press becomes a track drag after more than 10 units of
                    // movement from draggingPos on either axis. The video header branch below uses
                    // 5 units instead.
                    if (Math.Abs(draggingPos.X - curLocationInfo.ActualPosition.X) > 10 || Math.Abs(draggingPos.Y - curLocationInfo.ActualPosition.Y) > 10)
                    {
                        //going to drag the audio track
                        curTimeLineAction = TimelineUserAction.DraggingAudioTrack;

                        //create an image containing just that track who's index is DraggingSoundTrackIndx
                        //that image is plotted in DisplayFilmView as we move the mouse
                        if (imgDragTrack != null)
                        {
                            // Any image left from an earlier track drag is released before a new
                            // one replaces it.
                            imgDragTrack.Dispose();
                            imgDragTrack = null;
                        }

                        //get the canvas size
                        SizeF canvSize = GetTimeLineWindowSize();
                        PointF scroll = GetTimeLineWindowScroll();
                        // xOffset shifts drawing left by the horizontal scroll and right by the
                        // row header width. For example, scroll.X of 400 and a header width of 120
                        // give -280.
                        double xOffset = -scroll.X + TimelineRowHeaderWidth;

                        curTimeLineAction = TimelineUserAction.DraggingAudioTrack;

                        //First create an offsceen image onto which we'll draw the sound track and its header
                        BrataTiaContext graphics = BrataTiaContext.ForImage((int)canvSize.Width, activeSounds.HeightOfSoundTrack(DraggingSoundTrackIndx));
                        double topOfSoundTrack = -scroll.Y - activeSounds.TopOfSoundTrack(DraggingSoundTrackIndx, TopOfSoundTrack(0));
                        graphics.FillRectangle(ZuColor.LightGray, graphics.VisibleRect);
                        graphics.SaveState();
                        graphics.TranslateTransform(xOffset, topOfSoundTrack);
                        graphics.RestoreState();
                        DrawSoundTrackHeader(graphics, (int)TopOfSoundTrack(DraggingSoundTrackIndx), DraggingSoundTrackIndx);
                        // The field keeps the drawn image after the drawing context is disposed.
                        // It is released when a later header drag replaces it, or when the track
                        // is dropped on lift-off.
                        imgDragTrack = graphics.UnderLyingImage;
                        graphics.Dispose();

                    }
                    break;
                case TimelineUserAction.PressDownOnVideoHeaders:
                    // A video header press needs more than 5 units of movement on either axis
                    // before it turns into a track drag.
                    if (Math.Abs(draggingPos.X - curLocationInfo.ActualPosition.X) > 5 || Math.Abs(draggingPos.Y - curLocationInfo.ActualPosition.Y) > 5)
                    {
                        //started drag on video track header
                        //get start info
                        draggingStartInfo = GetTimelineLocationInfo(draggingPos, false);

                        //going to drag the video track
                        if (imgDragTrack != null)
                        {
                            // The previous drag image, if any, is disposed first so only one is
                            // held at a time.
                            imgDragTrack.Dispose();
                            imgDragTrack = null;
                        }

                        //get the canvas size
                        SizeF canvSize = GetTimeLineWindowSize();
                        PointF scroll = GetTimeLineWindowScroll();
                        double xOffset = -scroll.X + TimelineRowHeaderWidth;

                        double left = -xOffset;
                        double right = left + canvSize.Width;

                        //how many frames between right and left?
                        int firstFrame = (int)(left / FrameWidth);
                        // left and right are the visible span in timeline X. Dividing by
                        // FrameWidth and truncating gives the frame range to draw. With left 280,
                        // a width of 800 and FrameWidth 40, frames 7 to 27 are drawn.
                        int lastFrame = (int)(right / FrameWidth);
                        // The rectangle uses the scroll offset as its origin and the window size
                        // as its size, matching the visible area passed to the track drawing.
                        RectangleF drawingRect = new RectangleF(scroll, canvSize);

                        curTimeLineAction = TimelineUserAction.DraggingVideoTrack;

                        //create an image containing just that track who's index is DraggingVideoTrackIndx
                        //that image is plotted in DisplayFilmView as we move the mouse

                        //First create an offsceen image onto which we'll draw the video track and its header
                        BrataTiaContext graphics = BrataTiaContext.ForImage((int)canvSize.Width, HeightOfVideoTrack(DraggingVideoTrackIndx));
                        // The vertical offset is the negated scroll minus the track's top.
                        // Translating by it and by xOffset brings this track's row to the top of
                        // the image, so DrawVideoTrack can draw in timeline coordinates.
                        double topOfVideoTrack = -scroll.Y - TopOfVideoTrack(DraggingVideoTrackIndx);
                        graphics.FillRectangle(ZuColor.LightGray, graphics.VisibleRect);
                        graphics.SaveState();
                        graphics.TranslateTransform(xOffset, topOfVideoTrack);
                        VideoTracks[DraggingVideoTrackIndx].DrawVideoTrack(graphics, firstFrame, lastFrame, drawingRect, TopOfVideoTrack(DraggingVideoTrackIndx), TimeLineZoom);

                        // State is restored before the header is drawn, so the header is not
                        // shifted by the track translation.
                        graphics.RestoreState();
                        DrawVideoTrackHeader(graphics, TopOfVideoTrack(DraggingVideoTrackIndx), DraggingVideoTrackIndx);
                        // The image is kept in imgDragTrack after the context is disposed, and it
                        // is freed when the track is dropped.
                        imgDragTrack = graphics.UnderLyingImage;
                        graphics.Dispose();
                    }
                    break;
                case TimelineUserAction.DraggingVideoTrack:
                    // Only Y follows the pointer while a whole track is dragged. The drop target
                    // is worked out from this Y on lift-off.
                    draggingPos.Y = curLocationInfo.ActualPosition.Y;
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.DraggingAudioTrack:
                    draggingPos.Y = curLocationInfo.ActualPosition.Y;
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.PressDownOnSound:

                    //try and start dragging
                    TryStartDraggingTimelineObjects(curLocationInfo);
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.TrimmingSoundStart:
                    //check the trimming start validity
                    //start trimming
                    int soundStartTrimmingIndx = curLocationInfo.FrameIndx;

                    //now we need to wok out how much of the sound the start trimming is going to remove
                    //work our the difference between the current draggingPos, and the mouse position
                    int newStartOffset = soundStartTrimmingIndx - selectedSound.UnTrimmedStartFrame;
                    //make sure that is both greater than 0 and lees than the current start offset
                    if (newStartOffset >= 0 && newStartOffset <= selectedSound.TotalLengthInFrames - selectedSound.EndOffsetFrameCount - 1)
                    {
                        selectedSound.StartOffsetFrameCount = newStartOffset;
                        RefreshTimeLine();
                    }
                    // The play head follows the pointer frame even when the offset was rejected,
                    // so the film view shows the frame under the pointer.
                    GotoFrameAtIndx(soundStartTrimmingIndx);
                    RefreshFilmView();
                    break;
                case TimelineUserAction.TrimmingSoundEnd:
                    //check the trimming end validity
                    //start trimming
                    int soundEndTrimmingIndx = curLocationInfo.FrameIndx;

                    //now we need to wok out how much of the sound the end trimming is going to remove
                    //work our the difference between the current draggingPos, and the mouse position
                    int newEndOffset = (selectedSound.UnTrimmedStartFrame + selectedSound.TotalLengthInFrames) - soundEndTrimmingIndx;
                    //make sure that is both greater than 0 and lees than the current start offset
                    if (newEndOffset >= 0 && newEndOffset <= selectedSound.TotalLengthInFrames - selectedSound.StartOffsetFrameCount - 1 && soundEndTrimmingIndx > 0)
                    {
                        // The change goes through UpdateSoundEndOffset instead of setting the
                        // property directly as the start trim does.
                        UpdateSoundEndOffset(selectedSound, newEndOffset);
                        RefreshTimeLine();
                    }
                    GotoFrameAtIndx(soundEndTrimmingIndx);
                    RefreshFilmView();
                    break;
                case TimelineUserAction.MovingPlayCursor:
                    //find the new current frame;
                    int indx = curLocationInfo.FrameIndx;
                    draggingPos = curLocationInfo.ActualPosition;
                    GotoFrameAtIndx(indx);
                    // A single sound frame is played only when this frame differs from the last
                    // one played and mute is off, so holding the pointer still does not replay
                    // audio.
                    if (activeSounds.LastSingleFramePlayed != indx)
                    {
                        if (!theInterfaceSettings.bMute)
                        {
                            activeSounds.PlaySoundFrame(indx);
                        }
                    }

                    RefreshFilmView();
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.PressDownOnFrame:
                    //try and start dragging
                    TryStartDraggingTimelineObjects(curLocationInfo);
                    break;
                case TimelineUserAction.PressDownOnClip:
                    TryStartDraggingTimelineObjects(curLocationInfo);
                    break;
                case TimelineUserAction.PressDownOnTitle:
                    TryStartDraggingTimelineObjects(curLocationInfo);
                    break;
                case TimelineUserAction.DraggingClip:
                    //follow the mouse cursor but snap to left edge of the track
                    draggingPos.X = curLocationInfo.ActualPosition.X - (nDraggingOffset * FrameWidth);
                    int trackIndex = curLocationInfo.VideoTrackIndx;

                    draggingPos.Y = theProject.TopOfVideoTrack(trackIndex) + 10;

                    // The dragged clip's X is clamped to at least 1, so it never draws left of the
                    // timeline origin.
                    if (draggingPos.X < 1)
                    {
                        draggingPos.X = 1;
                    }
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.VideoFadeInChanging:
                    // With no clip chosen for a fade change, the move does nothing.
                    if (selectedClipForFadeChange != null)
                    {
                        selectedClipForFadeChange.UpdateClipFadeIn(curLocationInfo.FrameIndx);
                        RefreshTimeLine();
                    }
                    break;
                case TimelineUserAction.VideoFadeOutChanging:
                    if (selectedClipForFadeChange != null)
                    {
                        selectedClipForFadeChange.UpdateClipFadeOut(curLocationInfo.FrameIndx);
                        RefreshTimeLine();
                    }
                    break;
                case TimelineUserAction.SoundFadeInChanging:
                    if (selectedSound != null)
                    {
                        selectedSound.UpdateSoundFadeIn(curLocationInfo.FrameIndx);
                        RefreshTimeLine();
                    }
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.SoundFadeOutChanging:
                    if (selectedSound != null)
                    {
                        selectedSound.UpdateSoundFadeOut(curLocationInfo.FrameIndx);
                        RefreshTimeLine();
                    }
                    break;
                case TimelineUserAction.SoundVolumeChanging:
                    // The top of the first sound track is passed as the vertical origin, as in the
                    // other sound hit tests in this file.
                    activeSounds.UpdateVolumeOfSound(curLocationInfo.ActualPosition, TopOfSoundTrack(0));
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.TitleFadeInChanging:
                    // Title fade changes are skipped when no title is selected. The frame under
                    // the pointer sets the entrance length, and below it the exit length.
                    if (selectedTitle != null)
                    {
                        selectedTitle.UpdateTitleEntranceLength(curLocationInfo.FrameIndx);
                        RefreshTimeLine();
                    }
                    break;
                case TimelineUserAction.TitleFadeOutChanging:
                    if (selectedTitle != null)
                    {
                        selectedTitle.UpdateTitleExitLength(curLocationInfo.FrameIndx);
                        RefreshTimeLine();
                    }
                    break;
                case TimelineUserAction.TrimmingClipEnd:
                    //only allowed if the end is greater than the start index
                    int clipEndTrimmingIndx = curLocationInfo.FrameIndx;
                    // The end is accepted only when the pointer frame minus one is past the clip
                    // start. With start 10, a pointer at 11 is rejected and 12 is accepted. A
                    // rejected end leaves trimmingEndIndx at its last accepted value.
                    if (clipEndTrimmingIndx - 1 > selectedClipForTrimming.StartFrameIndex)
                    {
                        //only allowed if we're not going over the end of the original clip
                        if (!selectedClipForTrimming.DerivedFromVideoSource || (clipEndTrimmingIndx <= selectedClipForTrimming.VideoSourceMaxTrimEndIndex))
                        {
                            trimmingEndIndx = clipEndTrimmingIndx;
                        }
                    }

                    //need to goto that frame so we fake the updated clips
                    GotoFrameAtIndx(clipEndTrimmingIndx, ActiveVideoTrackID);
                    //Redraw
                    //fake update the clip as we drag it
                    selectedClipForTrimming.ParentTrack.FakeUpdateTrimmingClip(selectedClipForTrimming, trimmingStartIndx, trimmingEndIndx);

                    // A clip linked to a title carries the title along with a non-final update
                    // (false), using the clip's start and length as they now read.
                    if (selectedClipForTrimming.AssociatedTitleID != Guid.Empty)
                    {
                        ZuTitle theTitle = Titles.GetTitleByID(selectedClipForTrimming.AssociatedTitleID);
                        if (theTitle != null)
                        {
                            UpdateTitlePosition(theTitle, selectedClipForTrimming.StartFrameIndex, selectedClipForTrimming.LengthInFrames, false);
                        }
                    }

                    RefreshTimeLine();
                    break;
                case TimelineUserAction.TrimmingClipStart:
                    //start trimming
                    int clipStartTrimmingIndx = curLocationInfo.FrameIndx;
                    // A start is rejected when it would leave 2 frames or fewer before
                    // trimmingEndIndx. It is also rejected when, for a source-derived clip, it
                    // falls before VideoSourceMinTrimStartIndex. With the end at 40, 38 is
                    // rejected and 37 accepted.
                    if (!((trimmingEndIndx - clipStartTrimmingIndx <= 2) || (selectedClipForTrimming.DerivedFromVideoSource && clipStartTrimmingIndx < selectedClipForTrimming.VideoSourceMinTrimStartIndex)))
                    {
                        trimmingStartIndx = clipStartTrimmingIndx;
                        //Redraw
                        //fake update the clip as we drag it
                        selectedClipForTrimming.ParentTrack.FakeUpdateTrimmingClip(selectedClipForTrimming, trimmingStartIndx, trimmingEndIndx);
                        if (selectedClipForTrimming.AssociatedTitleID != Guid.Empty)
                        {
                            ZuTitle theTitle = Titles.GetTitleByID(selectedClipForTrimming.AssociatedTitleID);
                            if (theTitle != null)
                            {
                                UpdateTitlePosition(theTitle, selectedClipForTrimming.StartFrameIndex, selectedClipForTrimming.LengthInFrames, false);
                            }
                        }

                        RefreshTimeLine();
                    }
                    break;
                case TimelineUserAction.TitleEndChanging:
                    {
                        int titleEndTrimmingIndx = curLocationInfo.FrameIndx;
                        // Negative frames, such as a pointer left of the timeline start, are
                        // ignored, but the timeline still redraws.
                        if (titleEndTrimmingIndx >= 0)
                        {
                            //only allowed if the end is greater than the start index
                            if (titleEndTrimmingIndx > selectedTitle.StartFrameIndex)
                            {
                                //fake update the title by sending the end indx as the new length
                                UpdateTitlePosition(selectedTitle, selectedTitle.StartFrameIndex, titleEndTrimmingIndx - selectedTitle.StartFrameIndex, false);

                                //now fake update the corresponding clip
                                //find the corresponding clip, and tell it to trim
                                if (selectedTitle.AssociatedClipID != Guid.Empty)
                                {
                                    ZuVideoClip theClip = GetVideoClipByID(selectedTitle.AssociatedClipID);
                                    if (theClip != null)
                                    {
                                        // The linked clip is previewed to the title's start and
                                        // EndFrameIndx so both stay aligned during the drag.
                                        theClip.ParentTrack.FakeUpdateTrimmingClip(theClip, selectedTitle.StartFrameIndex, selectedTitle.EndFrameIndx);
                                    }
                                }
								
                                GotoFrameAtIndx(titleEndTrimmingIndx);
                            }
                        }
                        RefreshTimeLine();
                        break;
                    }
                case TimelineUserAction.TitleStartChanging:
                    {
                        int titleStartTrimmingIndx = curLocationInfo.FrameIndx;
                        // The start is accepted only before the current end, StartFrameIndex +
                        // Duration. With start 20 and duration 30, the end is 50, so any pointer
                        // frame below 50 is allowed.
                        if (titleStartTrimmingIndx < selectedTitle.StartFrameIndex + selectedTitle.Duration)
                        {
                            //fake update the title
                            UpdateTitlePosition(selectedTitle, titleStartTrimmingIndx, selectedTitle.Duration - (titleStartTrimmingIndx - selectedTitle.StartFrameIndex), false);

                            //now fake update the corresponding clip
                            if (selectedTitle.AssociatedClipID != Guid.Empty)
                            {
                                ZuVideoClip theClip = GetVideoClipByID(selectedTitle.AssociatedClipID);
                                if (theClip != null)
                                {
                                    // The clip end is computed from the title's Duration and
                                    // startFrame as they read after the update above.
                                    theClip.ParentTrack.FakeUpdateTrimmingClip(theClip, titleStartTrimmingIndx, selectedTitle.Duration + selectedTitle.startFrame);
                                }
                            }
                            GotoFrameAtIndx(titleStartTrimmingIndx);
                        }
                        RefreshTimeLine();
                        break;
                    }
                case TimelineUserAction.DraggingTitle:
                    // Title drags only redraw here. The title's position is not changed in this
                    // method.
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.None:
                    // With nothing under way, only the cursor shape changes. The checks run in
                    // priority order: play cursor, row header resize edges, then per track type
                    // fade and volume handles before trim grabs.
                    if (curLocationInfo.OnPlayCursor)
                    {
                        ChangeCursor(ZuCursor.Dragger);
                    }
                    else if (curLocationInfo.OnRowHeaders)
                    {
                        if (curLocationInfo.TrackType == TimelineTrackType.Video)
                        {
                            // -1 means the pointer is not over a resize edge between track
                            // headers.
                            if (MouseOverResizeVideoTrackRect((int)curLocationInfo.ActualPosition.Y) != -1)
                            {
                                ChangeCursor(ZuCursor.HSplit);
                            }
                            else
                            {
                                ChangeCursor(ZuCursor.DefaultCursor);
                            }
                        }
                        else
                        {
                            if (MouseOverResizeAudioTrackRect((int)curLocationInfo.ActualPosition.Y) != -1)
                            {
                                ChangeCursor(ZuCursor.HSplit);
                            }
                            else
                            {
                                ChangeCursor(ZuCursor.DefaultCursor);
                            }
                        }
                    }
                    else
                    {
                        switch (curLocationInfo.TrackType)
                        {
                            case TimelineTrackType.TopBar:
                                ChangeCursor(ZuCursor.Hand);
                                // return rather than break, so the second switch below is skipped
                                // for the top bar.
                                return;
                            case TimelineTrackType.Audio:
                                //check for fades
                                FadeDirection soundVolDir;
                                // Fade handles take precedence over everything below. A hit sets
                                // the cursor and returns before the trim grab checks.
                                if (activeSounds.CheckFadeTrimGrab(curLocationInfo.ActualPosition, TopOfSoundTrack(0), out soundVolDir) != null)
                                {
                                    ChangeCursor(ZuCursor.FloatingArrows);
                                    return;
                                }
                                ZuSound soundVol = activeSounds.TryStartChangingVolume(curLocationInfo.ActualPosition, TopOfSoundTrack(0));
                                // A non-null result from the volume check also returns early, with
                                // vertical arrows as the cursor.
                                if (soundVol != null)
                                {
                                    ChangeCursor(ZuCursor.VerticalArrows);
                                    return;
                                }
                                break;
                            case TimelineTrackType.Video:
                                //check for fades
                                FadeDirection clipVolDir;
                                ZuVideoClip theClip = VideoTracks[curLocationInfo.TrackIndx].CheckFadeTrimGrab(curLocationInfo.ActualPosition, TopOfVideoTrack(curLocationInfo.TrackIndx), TimeLineZoom, out clipVolDir);
                                if (theClip != null)
                                {
                                    ChangeCursor(ZuCursor.FloatingArrows);
                                    return;
                                }
                                break;
                            case TimelineTrackType.Titles:
                                //check for fades
                                FadeDirection titleVolDir;
                                // Titles are hit-tested with the fixed value 30 and
                                // TitleTrackHeight instead of a computed track top.
                                ZuTitle theTitle = Titles.CheckFadeTrimGrab(curLocationInfo.ActualPosition, 30, TitleTrackHeight, out titleVolDir);
                                if (theTitle != null)
                                {
                                    ChangeCursor(ZuCursor.FloatingArrows);
                                    return;
                                }
                                break;
                            default:
                                break;
                        }
                        // Reached only when no top bar, fade or volume hit returned above.
                        switch (curLocationInfo.TrackType)
                        {
                            case TimelineTrackType.Titles:
                                //check are we over a title trim grab?
                                TrimGrabMode titleMode = TrimGrabMode.None;
                                ZuTitle theTitle = Titles.CheckForTrimGrab(curLocationInfo.ActualPosition, 30, TitleTrackHeight, out titleMode);
                                if (theTitle != null)
                                {
                                    ChangeCursor(ZuCursor.SmallTrimmer);
                                }
                                else
                                {
                                    ZuTitle inTitle = Titles.FindTitle(curLocationInfo.FrameIndx);
                                    if (inTitle != null)
                                    {
                                        ChangeCursor(ZuCursor.Hand);
                                    }
                                    else
                                    {
                                        ChangeCursor(ZuCursor.DefaultCursor);
                                    }
                                }
                                break;
                            case TimelineTrackType.Audio:
                                //check are we over a sound trim grab?
                                TrimGrabMode grabMode = TrimGrabMode.None;
                                ZuSound grabbedSound = activeSounds.CheckForTrimGrab(curLocationInfo.ActualPosition, TopOfSoundTrack(0), curLocationInfo.TrackIndx, TimeLineZoom, out grabMode);
                                if (grabbedSound != null)
                                {
                                    // The trim cursor depends on whether that edge is already
                                    // trimmed. An edge with offset 0 shows TrimRight or TrimLeft,
                                    // and a trimmed edge shows Splitter.
                                    switch (grabMode)
                                    {
                                        case TrimGrabMode.End:
                                            if (grabbedSound.EndOffsetFrameCount == 0)
                                            {
                                                ChangeCursor(ZuCursor.TrimRight);
                                            }
                                            else
                                            {
                                                ChangeCursor(ZuCursor.Splitter);
                                            }
                                            break;
                                        case TrimGrabMode.Start:
                                            if (grabbedSound.StartOffsetFrameCount == 0)
                                            {
                                                ChangeCursor(ZuCursor.TrimLeft);
                                            }
                                            else
                                            {
                                                ChangeCursor(ZuCursor.Splitter);
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                else
                                {
                                    // Away from any trim grab, the cursor is a hand over a sound
                                    // at this frame and track, and the default cursor elsewhere.
                                    ZuSound inSound = activeSounds.FindSound(curLocationInfo.FrameIndx, curLocationInfo.TrackIndx);
                                    if (inSound != null)
                                    {
                                        ChangeCursor(ZuCursor.Hand);
                                    }
                                    else
                                    {
                                        ChangeCursor(ZuCursor.DefaultCursor);
                                    }
                                }
                                break;
                            case TimelineTrackType.Video:
                                //check are we over a clip trim grab?
                                TrimGrabMode mode = TrimGrabMode.None;
                                // Over a video track the cursor is Splitter on a trim grab and
                                // Hand anywhere else, including empty parts of the track.
                                if (VideoTracks[curLocationInfo.TrackIndx].CheckForTrimGrab(curLocationInfo.ActualPosition, TopOfVideoTrack(curLocationInfo.TrackIndx), TimeLineZoom, out mode) != null)
                                {
                                    ChangeCursor(ZuCursor.Splitter);
                                }
                                else
                                {
                                    ChangeCursor(ZuCursor.Hand);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Applies a committed (non-preview) trim so the clip spans the title's start and end
        /// frames. It goes through the track found by the clip's VideoTrackID.
        /// </summary>
        internal void MatchClipToTitle(ZuTitle title, ZuVideoClip clip)
        {
            VideoTracks.GetTrack(clip.VideoTrackID).UpdateTrimmingClip(clip, title.StartFrameIndex, title.EndFrameIndx);
        }

        /// <summary>
        /// Runs when the pointer is released. It commits the previews made by the moves and frees
        /// per-drag resources, and curTimeLineAction is set back to None after the switch whichever
        /// branch ran.
        /// </summary>
        public void UserLiftOffTimeline(PointF Location)
        {
            curLocationInfo = GetTimelineLocationInfo(Location);

            switch (curTimeLineAction)
            {
                case TimelineUserAction.DraggingTimelineObject:
                    UpdateDraggingTimelineObjects(TimeLineObjectsActions.StopDragging,curLocationInfo);
                    break;
                case TimelineUserAction.DrawingSelectionRect:
                    // The final selection pass uses the rectangle from the last move, not the
                    // release point.
                    SelectItemsViaRectangle(selectionRect);

                    if (selectionOutlineTimer != null)
                    {
                        // The outline timer is disposed and nulled, so the next rectangle drag
                        // creates a fresh one.
                        selectionOutlineTimer.Dispose();
                        selectionOutlineTimer = null;
                    }

                    //remove the rectangle
                    selectionRect = RectangleF.Empty;
                    RefreshFilmView();
                    RefreshTimelineFunctionBtns();
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.DraggingVideoTrack:
                    int newTrackIndxFromMouse = curLocationInfo.TrackIndx;
                    bool bToAudio = false;
                    // Dropping a video track onto an audio row targets index VideoTracks.Count,
                    // one past the last video track, and sets bToAudio for MoveVideoTrack.
                    if (curLocationInfo.TrackType == TimelineTrackType.Audio)
                    {
                        bToAudio = true;
                        newTrackIndxFromMouse = VideoTracks.Count;
                    }
                    // The mode and the drag image are cleared before the track is moved and the
                    // views redrawn.
                    curTimeLineAction = TimelineUserAction.None;

                    if (imgDragTrack != null)
                    {
                        imgDragTrack.Dispose();
                        imgDragTrack = null;
                    }
                    MoveVideoTrack(DraggingVideoTrackIndx, newTrackIndxFromMouse, bToAudio);
                    RefreshTimeLine();
                    RefreshFilmView();
                    break;
                case TimelineUserAction.DraggingAudioTrack:
                    bool bIsVideo;
                    // The drop target comes from draggingPos.Y, the last Y stored during the
                    // moves. bIsVideo reports whether that Y lies on a video row.
                    int newAudioTrackIndxFromMouse = theProject.SoundTrackFromMouseY((int)draggingPos.Y, out bIsVideo);

                    curTimeLineAction = TimelineUserAction.None;

                    if (imgDragTrack != null)
                    {
                        imgDragTrack.Dispose();
                        imgDragTrack = null;
                    }
                    theProject.MoveSoundTrack(DraggingSoundTrackIndx, newAudioTrackIndxFromMouse, bIsVideo);
                    RefreshTimeLine();
                    RefreshFilmView();
                    break;
                case TimelineUserAction.TrimmingSoundEnd:
                    // Only the end trim of a sound updates the animation length on release. A
                    // start trim needs nothing further here, since the moves already set the
                    // offset.
                    UpdateAnimationLength();
                    break;
                case TimelineUserAction.TrimmingClipEnd:
                    // Commits the trim previewed by FakeUpdateTrimmingClip, for either end of the
                    // clip.
                    UpdateTrimmingClips(selectedClipForTrimming);
                    break;
                case TimelineUserAction.TrimmingClipStart:
                    UpdateTrimmingClips(selectedClipForTrimming);
                    break;
                case TimelineUserAction.TitleEndChanging:
                    //actually update the title and the associated clip
                    UpdateTitlePosition(selectedTitle, selectedTitle.StartFrameIndex, selectedTitle.Duration, true);

                    //now update the corresponding clip
                    if (selectedTitle.AssociatedClipID != Guid.Empty)
                    {
                        ZuVideoClip theClip = GetVideoClipByID(selectedTitle.AssociatedClipID);
                        if (theClip != null)
                        {
                            // The linked clip is trimmed for real to the title's frames. The
                            // animation length is then recomputed because the clip's length may
                            // have changed.
                            VideoTracks.GetTrack(theClip.VideoTrackID).UpdateTrimmingClip(theClip, selectedTitle.StartFrameIndex, selectedTitle.EndFrameIndx);
                            UpdateAnimationLength();
                            RefreshFilmView();
                        }
                    }
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.TitleStartChanging:
                    UpdateTitlePosition(selectedTitle, selectedTitle.StartFrameIndex, selectedTitle.Duration, true);
                    //now update the corresponding clip
                    if (selectedTitle.AssociatedClipID != Guid.Empty)
                    {
                        ZuVideoClip theClip = GetVideoClipByID(selectedTitle.AssociatedClipID);
                        if (theClip != null)
                        {
                            VideoTracks.GetTrack(theClip.VideoTrackID).UpdateTrimmingClip(theClip, selectedTitle.StartFrameIndex, selectedTitle.EndFrameIndx);
                            UpdateAnimationLength();
                            RefreshFilmView();
                        }
                    }
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.VideoFadeInChanging:
                    // Ends the clip fade edit started by the press; the same call serves fade-in
                    // and fade-out.
                    StopChangingClipFade();
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.VideoFadeOutChanging:
                    StopChangingClipFade();
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.SoundFadeInChanging:
                    if (selectedSound != null)
                    {
                        // Once the gesture ends, the sound's ClearZeroLengthFades is called, so a
                        // fade dragged down to zero length can be tidied up.
                        selectedSound.ClearZeroLengthFades();
                    }
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.SoundFadeOutChanging:
                    if (selectedSound != null)
                    {
                        selectedSound.ClearZeroLengthFades();
                    }
                    break;
                case TimelineUserAction.SoundVolumeChanging:
                    activeSounds.StopChangingVolumeOfSound();
                    RefreshTimeLine();
                    break;
                case TimelineUserAction.TitleFadeInChanging:
                    // The same zero-length fade handling applies to titles, and it is skipped when
                    // no title is selected.
                    if (selectedTitle != null)
                    {
                        selectedTitle.ClearZeroLengthFades();
                    }
                    break;
                case TimelineUserAction.TitleFadeOutChanging:
                    if (selectedTitle != null)
                    {
                        selectedTitle.ClearZeroLengthFades();
                    }
                    break;
                case TimelineUserAction.MovingPlayCursor:
                    curTimeLineAction = TimelineUserAction.None;
                    RefreshFilmView();
                    RefreshTimelineFunctionBtns();
                    RefreshTimeLine();
                    curTimeLineAction = TimelineUserAction.None;
                    // CurrentFrameChanged runs once at the end of a play cursor drag, while each
                    // move only called GotoFrameAtIndx.
                    CurrentFrameChanged();
                    break;
                case TimelineUserAction.None:
                    break;
                case TimelineUserAction.SoundDropping:
                    break;
                case TimelineUserAction.PressDownOnSound:
                    break;
                case TimelineUserAction.TrimmingSoundStart:
                    break;
                default:
                    break;
            }
            // Every release returns to None, so following moves only update the hover cursor until
            // curTimeLineAction is set again.
            curTimeLineAction = TimelineUserAction.None;

        }
        #endregion Touches

        #region SELECTION

        /// <summary>
        /// The clip's own track does the selection and reports through bClearSoundsOk whether other
        /// selections should be cleared. If so, all sounds and the clips on every other track are
        /// deselected. The return value is the clip the track reports as deselected.
        /// </summary>
        public ZuVideoClip SelectClip(ZuVideoClip theClip, TimeLineObjectSelectionModes selectionMode)
        {
            bool bClearSoundsOk;
            //ask the track to select it
            ZuVideoClip deselectedCollectionClip = theClip.ParentTrack.SelectClip(theClip, selectionMode, out bClearSoundsOk);
            //deselect anything else on other tracks
            if (bClearSoundsOk)
            {
                activeSounds.DeSelectSounds();

                foreach (ZuVideoTrack theTrack in VideoTracks)
                {
                    if (theTrack.VideoTrackID != theClip.VideoTrackID)
                    {
                        theTrack.DeselectClips();
                    }
                }
            }
            return deselectedCollectionClip;
        }

        /// <summary>
        /// Finds the clip at the location's frame and track, optionally moving the play head there
        /// first. Returns null when no clip lies at that spot.
        /// </summary>
        private ZuVideoClip SelectClip(TimelineLocationInfo locInfo, TimeLineObjectSelectionModes selectionMode, bool GoToFrame)
        {
            if (GoToFrame)
            {
                GotoFrameAtIndx(locInfo.FrameIndx);
            }
            ZuVideoClip thePlayClip = ClipFromFrame(locInfo.FrameIndx, locInfo.TrackIndx);
            if (thePlayClip != null)
            {
                return SelectClip(thePlayClip, selectionMode);
            }
            else
            {
                return null;
            }
        }

        public void SelectSound(ZuSound clickSound, TimeLineObjectSelectionModes selectionMode)
        {
            //if we just single selected an object we deselect everything else
            if (!clickSound.Selected && selectionMode != TimeLineObjectSelectionModes.ConsectuiveGroup)
            {
                DeselectVideoTrackClips();
                Titles.DeSelectTitles();
            }

            // selectedSound is set in every case, so trims and fades that follow act on the last
            // sound clicked.
            selectedSound = clickSound;
            activeSounds.SelectSound(clickSound, selectionMode);
        }

        public bool CanSelectedClipsBeJoined()
        {
            // Returns true as soon as one track reports joinable selected clips. Selections spread
            // over different tracks are only judged track by track.
            foreach (ZuVideoTrack iterTrack in VideoTracks)
            {
                if (iterTrack.CanSelectedClipsBeJoined())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks video tracks, then sounds, then selected titles, and stops at the first hit. A
        /// title qualifies only when the current frame is strictly inside it: a title spanning 10
        /// to 40 enables splitting at 25 but not at 10 or 40.
        /// </summary>
        public bool EnableSplitTimelineObjectButton()
        {

            bool bFoundVideoTrack = false;
            bool bFoundSound = false;
            bool bFoundTitle = false;
            //check video tracks
            foreach (ZuVideoTrack theTrack in VideoTracks)
            {
                if (theTrack.ClipCanBeSplitAtIndx(CurrentFrameIndex))
                {
                    bFoundVideoTrack = true;
                    break;
                }
            }
            if (!bFoundVideoTrack)
            {
                bFoundSound = activeSounds.SoundsCanBeSplit(CurrentFrameIndex);
                if (!bFoundSound)
                {
                    //check they have any titles selected
                    foreach (ZuTitle theTitle in Titles)
                    {
                        if (theTitle.Selected)
                        {
                            if (theTitle.StartFrameIndex < CurrentFrameIndex && theTitle.EndFrameIndx > CurrentFrameIndex)
                            {
                                bFoundTitle = true;
                                break;
                            }
                        }
                    }
                }
            }

            return bFoundTitle || bFoundSound || bFoundVideoTrack;
        }

        public bool AreAnyTimelineObjectsSelected()
        {
            bool bTitlesSelected = false;
            bool bSoundsSelected = false;
            // Checks short-circuit in order: clips, then sounds, then titles.
            bool bVideosSelected = AreAnyClipsSelected();
            if (!bVideosSelected)
            {
                bSoundsSelected = AreSoundsSelected();
                if (!bSoundsSelected)
                {
                    bTitlesSelected = Titles.AreTitlesSelected();
                }
            }

            return bTitlesSelected || bSoundsSelected || bVideosSelected;
        }

        /// <summary>
        /// Adds the selected counts of every track, the sounds and the titles. Two clips and one
        /// sound give 3.
        /// </summary>
        public int NumberOfTimelineObjectsSelected
        {
            get
            {
                int ret = 0;

                foreach (ZuVideoTrack iterTrack in VideoTracks)
                {
                    ret += iterTrack.GetNumClipsSelected();
                }

                ret += activeSounds.GetNumberOfSoundsSelected();

                ret += Titles.GetNumberTitlesSelected();

                return ret;
            }
        }

        public bool AreSoundsSelected()
        {
            return activeSounds.AreSoundsSelected();
        }

        public bool AreTitlesSelected()
        {
            return Titles.AreTitlesSelected();
        }

        public bool AreAnyClipsSelected()
        {
            foreach (ZuVideoTrack iterTrack in VideoTracks)
            {
                if (iterTrack.AreAnyClipsSelected())
                {
                    return true;
                }
            }
            return false;
        }

        public bool AreAnyDerivedVideoClipsSelected()
        {
            foreach (ZuVideoTrack iterTrack in VideoTracks)
            {
                if (iterTrack.AreAnyDerivedVideoClipsSelected())
                {
                    return true;
                }
            }
            return false;
        }

        public bool AreAnyFramesSelected()
        {
            foreach (ZuVideoTrack iterTrack in VideoTracks)
            {
                if (iterTrack.AreAnyFramesSelected())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false while the pointer stays within 10 units of draggingPos on both axes. Once
        /// it leaves, the mode becomes DraggingTimelineObject and true is returned.
        /// </summary>
        private bool TryStartDraggingTimelineObjects(TimelineLocationInfo locInfo)
        {
            //if we moved out of the box where the user pressed go into drag mode
            if (Math.Abs(draggingPos.X - locInfo.ActualPosition.X) > 10 || Math.Abs(draggingPos.Y - locInfo.ActualPosition.Y) > 10)
            {
                // start dragging timeline objects
                curTimeLineAction = TimelineUserAction.DraggingTimelineObject;

                // Only the first call with a null list builds the dragged collection. Later calls
                // in the same drag leave it unchanged.
                if (draggingTimelineObjects == null)
                {
                    // Flags for each kind of selected object are combined, so one undo snapshot
                    // covers everything about to move.
                    UndoActionType actionType = UndoActionType.None;
                    //save start info so we can work out how much we've moved on drop
                    draggingStartInfo = GetTimelineLocationInfo(draggingPos, false);
                    draggingTimelineObjects = new List<ZuTimelineObject>();

                    //if we have anything in the selected collection, cut it and move it into the 
                    //dragged collection

                    //are any sounds selected?
                    if (activeSounds.AreSoundsSelected())
                    {
                        actionType |= UndoActionType.EditSounds;
                    }
                    //are any titles selected?
                    if (Titles.AreTitlesSelected())
                    {
                        // Titles also flag clips, since titles can be linked to clips through
                        // AssociatedClipID.
                        actionType |= UndoActionType.EditTitles | UndoActionType.EditClips;
                    }

                    //we are dragging either frames of clips

                    if (TimeLineZoom == TimeLineState.ZoomedOut)
                    {
                        if (AreAnyClipsSelected())
                        {
                            actionType |= UndoActionType.EditClips | UndoActionType.EditTitles;
                        }
                    }
                    else
                    {
                        if (AreAnyFramesSelected())
                        {
                            actionType |= UndoActionType.EditFrames;
                        }
                    }

                    // When nothing is selected, nothing is cut and no undo state is saved. The
                    // list stays empty, yet true is still returned.
                    if (actionType != UndoActionType.None)
                    {
                        string startAction = "Move";

                        // A specific label is picked only when actionType equals one flag exactly,
                        // so sounds alone give urMoveSounds. Any combination keeps
                        // urMoveTimelineObjects, including titles, which always add EditClips.
                        string undoString = LocalizeTools.GetString(string.Format("ur{0}TimelineObjects", startAction));
                        if (actionType == UndoActionType.EditFrames)
                        {
                            undoString = LocalizeTools.GetString(string.Format("ur{0}Clips", startAction));
                        }
                        else if (actionType == UndoActionType.EditSounds)
                        {
                            undoString = LocalizeTools.GetString(string.Format("ur{0}Sounds", startAction));
                        }
                        else if (actionType == UndoActionType.EditTitles)
                        {
                            undoString = LocalizeTools.GetString(string.Format("ur{0}Titles", startAction));
                        }
                        else if (actionType == UndoActionType.EditFrames)
                        {
                            undoString = LocalizeTools.GetString(string.Format("ur{0}Frames", startAction));
                        }

                        // The undo snapshot is saved before anything is cut, so undo restores the
                        // objects at their pre-drag places.
                        SaveStateForUndo(actionType, undoString);
                        if (TimeLineZoom == TimeLineState.ZoomedOut)
                        {
                            draggingTimelineObjects.AddRange(CutSelectedClips());
                        }
                        else
                        {
                            draggingTimelineObjects.AddRange(CutSelectedFrames());
                        }
                        // Sounds and titles are cut at either zoom level and appended after the
                        // clips or frames.
                        draggingTimelineObjects.AddRange(activeSounds.CutSelectedSounds());
                        draggingTimelineObjects.AddRange(Titles.CutSelectedTitles());
                    }
                }
                return true;
            }
            return false;
        }

        #endregion
    }

}
