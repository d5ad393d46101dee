/*
 * Handles chroma-key colour picking, the selection and brush tools of the film view, tracking of
 * the last whole-clip edit, and media file-type helpers for the project. Choosing a tool sets the
 * shared mode fields (curDrawingMode, curSelectionMode, curShapeMode, curImageEditMode,
 * currentBrush). It then calls UserInitDrawingOnFilmView, which builds the selection controller
 * once and wires its callbacks. Those callbacks write lastWholeClipAction and the last selection
 * path, transforms and image type, which copy, cut and paste read back. Taps on the film view go
 * first to a pending colour pick, then to the brush or selection tool. The brushes are created
 * lazily, one per tool, so their settings persist between tool switches.
 */
namespace BeldaRex
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using BrataTia;

    public partial class Zu3DProject : ISerializable
    {
        #region ---------------- CHROMA KEY ADJUST ---------------

        #region ----------------- USER INPUT ------------------

        /// <summary>
        /// Arms tap-to-pick mode, so the next UserTapOnFilmview samples a colour instead of
        /// drawing. ChromaKeysChanged is raised so the UI can re-read CurrentChromaKeyDisplayMode,
        /// which now reports WaitingForChromaColorSelect.
        /// </summary>
        public void UserStartWaitingForChromaKeyColourSelection()
        {
            waitingForChromaKeyColourSelectionTap = true;
            if (ChromaKeysChanged != null) ChromaKeysChanged();
        }

        public void UserCancelWaitingForChromaKeyColourSelection()
        {
            // Unlike the start method, cancelling raises no ChromaKeysChanged event, so any UI
            // refresh is left to the caller.
            waitingForChromaKeyColourSelectionTap = false;
        }

        public bool WaitingForChromaKeyColourSelectionTap
        {
            get{ return waitingForChromaKeyColourSelectionTap; }
        }

        #endregion

        #region ------------- UI HELPER STUFF ---------------

        public ChromaKeyDisplayMode CurrentChromaKeyDisplayMode
        {
            // The checks run in priority order. A pending colour pick wins even while the frame is
            // busy. A frame that is locked or still loading its image asynchronously shows
            // ConvertProcessing. Everything else, including having no active frame, shows the key
            // list.
            get
            {
                if(WaitingForChromaKeyColourSelectionTap)
                {
                    return ChromaKeyDisplayMode.WaitingForChromaColorSelect;
                }

                if (ActivePlaybackFrame != null && (ActivePlaybackFrame.LockedImageAccess || ActivePlaybackFrame.LoadingImageDataAsync))
                {
                    return ChromaKeyDisplayMode.ConvertProcessing;
                }

                return ChromaKeyDisplayMode.ChromaKeysList;
            }
        }

        public bool EnableAutoChromaButton
        {
            get
            {
                // Enabled for an active frame that has a captured image or comes from video and is
                // not locked. With no active frame, it is enabled only while the project draws the
                // live image. A locked frame from video therefore disables the button.
                return (ActivePlaybackFrame != null && (ActivePlaybackFrame.HasCapturedImage || ActivePlaybackFrame.IsFromVideoSource) && !ActivePlaybackFrame.LockedImageAccess) ||
                                (ActivePlaybackFrame == null && theProject.DrawLiveImage);
            }
        }

        public bool DisplayCapturedImageApplyToWholeClipButton
        {
            get
            {
                // Shown only when there is an active frame that is not from a video source; with
                // no active frame it is hidden.
                return (ActivePlaybackFrame != null && !ActivePlaybackFrame.IsFromVideoSource);
            }
        }

        #endregion ----------------------------------------------

        #region ------------- FILM VIEW TAP -------------------

        // ---------------- Take color from the film view ---------------

        // called externally
        public void UserTapOnFilmview(PointF location, PointF rawLocation, SizeF filmViewSize, float curFilmViewDisplayScale)
        {
            // A pending colour pick consumes the tap completely: no brush or selection action runs
            // and the film view and timeline are not refreshed here.
            if (waitingForChromaKeyColourSelectionTap)
            {
                ProcessWaitingForChromaKeyColorSelectTap(location, filmViewSize);
                return;
            }

            switch (curDrawingMode)
            {
                case DrawingMode.Brush:
                    // A tap is replayed as a zero-length stroke, a move and a lift-off at the same
                    // point, so a single dab is painted through the normal stroke path.
                    UserTouchMoveOverFilmView(location, location, rawLocation, rawLocation, curFilmViewDisplayScale, false);
                    UserLiftOffFilmView(location, location, rawLocation, rawLocation, curFilmViewDisplayScale);
                    break;

                case DrawingMode.Selection:
                    if (curSelectionController != null)
                    {
                        // In magic-wand mode a tap seeds a wand selection at that point. In lasso
                        // or rectangle mode a tap clears and commits whatever selection exists.
                        // With no controller yet, nothing happens.
                        if(curSelectionMode == DrawingSelectionMode.Magic)
                        {
                            curSelectionController.MagicWandMouseDown(location);
                        }
                        else
                        {
                            curSelectionController.ClearAndCommitSelection();
                        }
                    }
                    break;
            }

            // Fill, shape and no-tool modes reach here without a case, so a tap in those modes
            // only refreshes the views.
            RefreshFilmView();
            RefreshTimeLine();
        }

        private void ProcessWaitingForChromaKeyColorSelectTap(PointF location, SizeF filmViewSize)
        {
            // The flag is cleared before anything can fail, so a pick that finds no image still
            // leaves pick mode.
            waitingForChromaKeyColourSelectionTap = false;

            //
            // Work out which color was selected
            //

            ZuImage img = null;

            // Colour source: the active frame's cached full captured image. With no active frame
            // and the live image drawn, a fresh live capture is used, and the chroma keys it
            // reports are ignored. Otherwise img stays null.
            if (ActivePlaybackFrame != null)
            {
                img = ActivePlaybackFrame.CachedCapFullImage;
            }
            else if (DrawLiveImage)
            {
                ChromaKey[] keys;
                img = ZuLiveImage.Instance.CaptureImage(out keys);
            }

            // With no usable image the method returns silently; pick mode is already off, so the
            // user must start it again.
            if (img == null || !img.isValid)
            {
                return;
            }

            ZuPixelData data = new ZuPixelData(img);

            // the frame view has a zoom on, so the displayed drawing may be larger than the actual frame image
            double scaleFactorX = 0;
            double scaleFactorY = 0;

            // Maps view coordinates to image pixels. SizeF.Width is a float, so the division is
            // floating point. Example: a 1920-pixel-wide image shown 960 wide gives a factor of 2,
            // and a tap at x 300 samples pixel 600, truncated by the int cast.
            scaleFactorX = img.Width / filmViewSize.Width;
            scaleFactorY = img.Height / filmViewSize.Height;

            double y = location.Y;

            PointF loc = new PointF((int)(location.X * scaleFactorX), (int)(y * scaleFactorY));

            // Only the right and bottom edges are checked. A tap that maps past them adds no key
            // and gives no feedback.
            if (loc.X < data.Width && loc.Y < data.Height)
            {
                ZuColor col = data.GetPixelColor(loc);
                // The sampled colour becomes a new chroma key on the active frame through the
                // project's usual add-key path.
                UserAddChromaKeyToActiveFrame(col, false);
            }

            // The pixel accessor is disposed on both the in-range and out-of-range paths; the
            // earlier return happens before it is created.
            data.Dispose();
        }

        #endregion

        #endregion


        #region ----------------------- SELECTING AREAS TO COPY, PASTE, FLIP, DELETE ETC ------------------------

        public void UserChangeMagicWandTolerance(double tolerance)
        {
            // The tolerance lives on the ZuSelectionController type rather than an instance. It is
            // shared by every controller and survives when curSelectionController is disposed and
            // rebuilt.
            ZuSelectionController.MagicWandTolerance = tolerance;
        }

        public void UserChangeMagicWandTolerance(byte tolerance)
        {
            // The byte overload sets the byte form of the same shared tolerance setting.
            ZuSelectionController.MagicWandToleranceByte = tolerance;
        }

        public double GetMagicWandTolerance()
        {
            return ZuSelectionController.MagicWandTolerance;
        }

        public double GetMagicWandToleranceByte()
        {
            // Returns the byte-valued tolerance widened to double.
            return ZuSelectionController.MagicWandToleranceByte;
        }

        public void UserFlipHoriztonallyCurrentSelection()
        {
            // Does nothing until UserInitDrawingOnFilmView has built a controller in selection
            // mode, or after UserDeselectTool has disposed it.
            if (curSelectionController != null)
            {
                curSelectionController.FlipSelectionHorizontally();
                RefreshFilmView();
            }
        }

        public void UserFlipVerticallyCurrentSelection()
        {
            if (curSelectionController != null)
            {
                curSelectionController.FlipSelectionVertically();
                RefreshFilmView();
            }
        }

        public void UserCopyCurrentSelection()
        {
            // Besides the controller's own copy, the copied image is paired with the active
            // frame's captured image file in a multi-frame clipboard. That clipboard is keyed by
            // lastOrigSelectionPath, which the SelectionCopied callback wired in
            // UserInitDrawingOnFilmView records.
            if (curSelectionController != null)
            {
                curSelectionController.CopySelection();
                RefreshFilmView();

                // Without an active frame there is no frame file to pair with, so only the
                // controller's clipboard holds the copy.
                if (ActivePlaybackFrame == null)
                {
                    return;
                }

                if (curSelectionController.ClipboardImg != null)
                {
                    // Only one multi-frame clipboard is held at a time; the old one is disposed
                    // before it is replaced.
                    if (capturedFramesMultipleImageClipboard != null)
                    {
                        capturedFramesMultipleImageClipboard.Dispose();
                    }

                    string file = ActivePlaybackFrame.FullCapturedImagePath;

                    var path = lastOrigSelectionPath;
                    capturedFramesMultipleImageClipboard = new ZuMultipleImagesInClipboard(path);
                    capturedFramesMultipleImageClipboard.AddFrameImage(file, curSelectionController.ClipboardImg);
                }
            }
        }

        public void UserCutCurrentSelection()
        {
            // Same clipboard handling as copy. Here the path comes from the SelectionCut callback,
            // while the pixels are removed from the frame by the controller.
            if (curSelectionController != null)
            {
                curSelectionController.CutSelection();
                RefreshFilmView();

                if (ActivePlaybackFrame == null)
                {
                    return;
                }

                if (curSelectionController.ClipboardImg != null)
                {
                    if (capturedFramesMultipleImageClipboard != null)
                    {
                        capturedFramesMultipleImageClipboard.Dispose();
                    }

                    string file = ActivePlaybackFrame.FullCapturedImagePath;

                    var path = lastOrigSelectionPath;
                    capturedFramesMultipleImageClipboard = new ZuMultipleImagesInClipboard(path);
                    capturedFramesMultipleImageClipboard.AddFrameImage(file, curSelectionController.ClipboardImg);
                }
            }
        }

        public void UserPasteCurrentSelection()
        {
            // Pasting a copied selection first inserts one empty frame per image held in the
            // multi-frame clipboard at the current index, so each copied frame has a target. This
            // branch is skipped when no copy has filled that clipboard.
            if (lastWholeClipAction == WholeClipAction.SelectionCopy && capturedFramesMultipleImageClipboard != null)
            {
                // The undo snapshot is taken before frames are inserted. Undo then restores both
                // the frame list and the clip layout.
                SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditClips, "Paste Selection");

                ZuVideoTrack track = VideoTracks.GetTrack(ActiveVideoTrackID);
                if (track != null)
                {
                    // One empty frame per copied frame file. Example: three stored filenames
                    // insert three empty frames at CurrentFrameIndex, pushing later frames along.
                    int numFrames = capturedFramesMultipleImageClipboard.Filenames.Count;
                    List<AnimationFrame> frames = new List<AnimationFrame>();

                    for (int i = 0; i < numFrames; i++)
                    {
                        AnimationFrame frame = AnimationFrame.CreateEmptyFrame(this);
                        // Each new frame gets an image ID equal to its own frame ID for the
                        // current edit mode, so the frames do not share image data.
                        frame.SetImageID(frame.FrameID, curImageEditMode);
                        frames.Add(frame);
                    }

                    track.PlaceFramesAtIndex(frames, CurrentFrameIndex);
                    // The animation length is recomputed after insertion, so the timeline covers
                    // the added frames.
                    UpdateAnimationLength();
                }
            }

            if (curSelectionController != null)
            {
                // The controller is re-targeted at whatever frame is active now and the current
                // edit mode before pasting. The paste lands on that frame even if the controller
                // last worked on another one.
                curSelectionController.Reset(ActivePlaybackFrame, curImageEditMode);
                curSelectionController.PasteSelection();
                RefreshFilmView();
            }
        }

        public void UserDeleteCurrentSelection()
        {
            if (curSelectionController != null)
            {
                // Removal and its undo snapshot are handled by the controller; this side only
                // redraws.
                curSelectionController.DeleteSelection();
                RefreshFilmView();
            }
        }

        #endregion -----------------------------------------------

        public bool IsSelectionTransformModeOn()
        {
            // False when no controller exists, for example before a selection tool is chosen or
            // after UserDeselectTool.
            return (curSelectionController != null && curSelectionController.TransformModeEnabled);
        }

        #region ---------------------------- DRAWING SHAPES ON THE FILM VIEW WITH THE SELECT TOOL ------------------

        public bool DrawingOnActiveFrame
        {
            get
            {
                // With no active frame nothing can be drawn on, whatever the controller holds.
                if (ActivePlaybackFrame == null)
                {
                    return false;
                }

                // True while the active frame is mid brush stroke or mid shape, or while the
                // controller is dragging out a selection or holds a selected area.
                return ActivePlaybackFrame.DrawingWithBrush ||
                        ActivePlaybackFrame.DrawingShape ||
                        ActivePlaybackFrame.DrawingShape ||
                        (curSelectionController != null && 
                            (curSelectionController.DrawingSelectionArea || curSelectionController.AreaSelected));
            }
        }

        public void UserInitDrawingOnFilmView()
        {
            // Preconditions: playback must be stopped and there must be an active frame. Otherwise
            // nothing is set up, including the controller.
            if (currentPlayBackMode != PlayBackMode.Stopped)
            {
                return;
            }

            if (ActivePlaybackFrame == null)
            {
                return;
            }

            if (curDrawingMode == DrawingMode.Selection)
            {
                // The controller is built once and its callbacks are wired only here. Later calls
                // reuse it until UserDeselectTool disposes it.
                if (curSelectionController == null)
                {
                    curSelectionController = new ZuSelectionController(ActivePlaybackFrame, curImageEditMode);
                    // Forwards the controller's transform-mode changes to this class's
                    // SelectionTransformModeChanged event, if anyone listens.
                    curSelectionController.SelectionTransformModeChanged = (enableTransforms) =>
                    {
                        if (SelectionTransformModeChanged != null)
                        {
                            SelectionTransformModeChanged(enableTransforms);
                        }
                    };

                    curSelectionController.SaveStateForUndo = (saveImg, text) =>
                    {
                        // Undo always records the selection. When the controller says pixels will
                        // change, it also records the captured image or the drawing layer,
                        // depending on the current edit mode. Other edit modes add nothing.
                        UndoActionType undoAction = UndoActionType.Selection;

                        if (saveImg)
                        {
                            if (curImageEditMode == ImageType.Captured)
                            {
                                undoAction |= UndoActionType.CapturedImage;
                            }
                            else if (curImageEditMode == ImageType.Drawing)
                            {
                                undoAction |= UndoActionType.Drawing;
                            }
                        }

                        SaveStateForUndo(undoAction, text);
                    };

                    curSelectionController.SelectionCommitted = (path, transforms) =>
                    {
                        // Commit, cut, copy and delete all record the same four fields and differ
                        // only in the action. Setting lastWholeClipAction raises
                        // PendingWholeClipActionExists.
                        lastSelectionTransforms = transforms;
                        lastOrigSelectionPath = path;
                        lastWholeClipAction = WholeClipAction.SelectionTransform;
                        lastImageEditType = curImageEditMode;
                    };

                    curSelectionController.SelectionCut = (path, transforms) =>
                    {
                        lastSelectionTransforms = transforms;
                        lastOrigSelectionPath = path;
                        lastWholeClipAction = WholeClipAction.SelectionCut;
                        lastImageEditType = curImageEditMode;
                    };

                    curSelectionController.SelectionCopied = (path, transforms) =>
                    {
                        lastSelectionTransforms = transforms;
                        lastOrigSelectionPath = path;
                        lastWholeClipAction = WholeClipAction.SelectionCopy;
                        lastImageEditType = curImageEditMode;
                    };

                    curSelectionController.SelectionPasted = (path, transforms) =>
                    {
                        // A paste only updates state when a multi-frame clipboard exists. The
                        // copy's path and transforms are kept, and the paste's transforms go onto
                        // the clipboard instead.
                        if (capturedFramesMultipleImageClipboard != null)
                        {
                            capturedFramesMultipleImageClipboard.SetTransform(transforms);

                            if(applyAnimatedGifToMultipleFramesOnDeselect)
                            {
                                // The flag is cleared before the whole-clip apply runs, so the
                                // pending apply fires once. It applies to the drawing layer
                                // whatever the current edit mode.
                                capturedFramesMultipleImageClipboard.SetPath(path);
                                applyAnimatedGifToMultipleFramesOnDeselect = false;
                                ApplyPasteSelectionToClip(ImageType.Drawing, true);
                            }

                            lastWholeClipAction = WholeClipAction.SelectionPaste;
                            lastImageEditType = curImageEditMode;
                        } 
                    };

                    curSelectionController.SelectionDeleted = (path, transforms) =>
                    {
                        lastSelectionTransforms = transforms;
                        lastOrigSelectionPath = path;
                        lastWholeClipAction = WholeClipAction.SelectionDelete;
                        lastImageEditType = curImageEditMode;
                    };

                    curSelectionController.ImageModified = () =>
                    {
                    };

                    curSelectionController.AboutToModifyImage = () =>
                    {
                        if (DrawingEventStarted != null)
                        {
                            // Listeners learn a drawing edit is starting before the controller
                            // changes the image; the event carries null arguments.
                            DrawingEventStarted(this, null);
                        }
                    };
                }
                else
                {
                    if(ActivePlaybackFrame == null)
                    {
                        curSelectionController.Reset(null, curImageEditMode);
                    }
                    else if(curSelectionController.CurrentFrameID != ActivePlaybackFrame.FrameID)
                    {
                        // The controller is re-targeted only when the active frame changed;
                        // staying on the same frame keeps the current selection.
                        curSelectionController.Reset(ActivePlaybackFrame, curImageEditMode);
                    }
                }
            }
            
            // Runs in every drawing mode, not only selection, preparing the frame's image for the
            // current edit mode.
            ActivePlaybackFrame.InitForPotentialDrawing(curImageEditMode);

            // Fill, shape and selection tools leave currentBrush null, so they return here without
            // the refresh below.
            if (currentBrush == null) return;

            if(curImageEditMode == ImageType.Captured && currentBrush.Mode == ZuBrush.BrushMode.Replacer)
            {
                // A replacer brush on captured images takes its source pixels from the frame's
                // cached backup image.
                currentBrush.SetMagicSourceImage(ActivePlaybackFrame.CachedBackupImage);
            }

            RefreshFilmView();
        }

        public bool ShouldDrawFilmViewSelection
        {
            get
            {
                // Checks run in order. Playback, timeline scrolling and low-resolution display
                // always hide the overlay.
                if (IsPlaying) return false;
                if (userScrollingTimeline) return false;
                if (ShouldDisplayLowResImages)
                {
                    // don't display selection if playback quality is low (for performance reasons)
                    return false;
                }

                if (ActivePlaybackFrame != null)
                {
                    // When the controller has no area and is not dragging one, the result follows
                    // only whether the frame is drawing a shape, whatever the drawing mode.
                    if (curSelectionController == null || (!curSelectionController.AreaSelected && !curSelectionController.DrawingSelectionArea))
                    {
                        return ActivePlaybackFrame.DrawingShape;
                    }
                }

                // Otherwise the overlay is shown only in selection mode and only when a controller
                // exists.
                if (curDrawingMode != DrawingMode.Selection) return false;

                // there is a path selected
                if (curSelectionController != null) return true;
                
                return false;
            }
        }
        #endregion ---------------------------------------------------------------------

        public void UserEnableSelectionTransformMode(bool enable)
        {
            // Without a controller the request is dropped, though the film view is still
            // refreshed.
            if (curSelectionController != null)
            {
                curSelectionController.TransformModeEnabled = enable;
            }

            RefreshFilmView();
        }


        #region ------------------ When whole clip is drawn on (e.g. add chroma key to all frames in clip) ----------

        /// <summary>
        /// Both events are raised by the lastWholeClipAction setter, one on every assignment.
        /// </summary>
        public event EventHandler PendingWholeClipActionExists;
        public event EventHandler NoWholeClipActionExists;

        public bool WholeClipActionExists
        {
            get
            {
                // Any value other than None counts as pending, including repeated selection edits.
                return (lastWholeClipAction != WholeClipAction.None);
            }
        }

        private enum WholeClipAction
        {
            /// <summary>
            /// None means no edit is pending; each other value names the last edit that could be
            /// applied across the clip.
            /// </summary>
            None,
            AdjustChroma,
            ImportSprite,
            Fill,
            SelectionCopy,
            SelectionCut,
            SelectionDelete,
            SelectionPaste,
            SelectionTransform,
            DrawShape,
            DrawWithBrush
        }

        private WholeClipAction lastWholeClipAction
        {
            get
            {
                return _lastWholeClipAction;
            }
            set
            {
                // The stored value is read back through the getter, and one of the two events
                // fires on every set, even when the value does not change.
                _lastWholeClipAction = value;
                
                if(lastWholeClipAction != WholeClipAction.None)
                {
                    if (PendingWholeClipActionExists != null)
                    {
                        PendingWholeClipActionExists(this, null);
                    }
                }
                else
                {
                    if (NoWholeClipActionExists != null)
                    {
                        NoWholeClipActionExists(this, null);
                    }
                }
            }
        }


        public enum WholeClipActionDisplayMode
        {
            None,
            DrawingTools,
            Chroma,
            CapturedImageDrawing,
        }

        public WholeClipActionDisplayMode LastWholeClipActionDisplayMode
        {
            get
            {
                // AdjustChroma maps to Chroma, and ImportSprite, Fill and DrawShape map to
                // DrawingTools. Every other pending action maps by lastImageEditType: Captured
                // gives CapturedImageDrawing, Drawing gives DrawingTools, and any other type falls
                // through to None. Example: a cut made while editing the captured image gives
                // CapturedImageDrawing.
                if(lastWholeClipAction == WholeClipAction.AdjustChroma)
                {
                    return WholeClipActionDisplayMode.Chroma;
                }

                if (lastWholeClipAction == WholeClipAction.ImportSprite || lastWholeClipAction == WholeClipAction.Fill || lastWholeClipAction == WholeClipAction.DrawShape)
                {
                    return WholeClipActionDisplayMode.DrawingTools;
                }

                if(lastWholeClipAction != WholeClipAction.None)
                {
                    if (lastImageEditType == ImageType.Captured)
                    {
                        return WholeClipActionDisplayMode.CapturedImageDrawing;
                    }
                    else if (lastImageEditType == ImageType.Drawing)
                    {
                        return WholeClipActionDisplayMode.DrawingTools;
                    }
                }

                return WholeClipActionDisplayMode.None;
            }
        }

        #endregion ------------------------------------------------

        #region --------------------- Refreshing on Movement and Drawing -------------------

        /// <summary>
        /// Raised by the controller's AboutToModifyImage callback with null arguments.
        /// </summary>
        public event EventHandler DrawingEventStarted;

        public DrawingMode CurrentDrawingMode
        {
            get
            {
                return curDrawingMode;
            }
        }

        public ImageType CurrentImageEditMode
        {
            get
            {
                return curImageEditMode;
            }
        }

        #endregion --------------------------------------

        #region ------------- IMAGE IMPORTER ------------

        private void ImportImageClip(ZuImage dataImage, int DestFrameIndx, Guid VideoTrackID, int minNumFrames)
        {
            ZuVideoTrack track = VideoTracks.GetTrack(VideoTrackID);
            // The callback runs once per frame the clip updates. It marks the timeline cache stale
            // and redraws the film view only if that frame is current.
            ZuVideoClip clip = new ZuVideoClip(track, dataImage, minNumFrames, (updatedFrameID) =>
            {
                shouldClearTimelineCache = true;

                RefreshFilmViewIfFrameIDCurrent(updatedFrameID);
                // The timeline is not redrawn during playback or scrolling. The cleared-cache flag
                // lets a later redraw pick up the change.
                if (!userScrollingTimeline && currentPlayBackMode == PlayBackMode.Stopped)
                {
                    RefreshTimeLine();
                }
            }
            );

            // Shuffle placement makes room at DestFrameIndx for the new clip; the length and
            // timeline are then brought up to date.
            track.PlaceClip(clip, DestFrameIndx, ZuVideoTrack.ClipMoveMethod.Shuffle);
            UpdateAnimationLength();
            RefreshTimeLine();
        }

        #region ---------------- UI HELPER METHODS -------------

        public static string AudioExtensionFilter
        {
            get
            {
                // Builds a pattern such as "*.mp3;*.wav;" with a trailing semicolon; an empty
                // extension list gives an empty string.
                string filter = "";

                foreach (string ext in AudioExtension)
                {
                    filter += "*." + ext + ";";
                }

                return filter;
            }
        }

        public static string AudioExtensionFilterFull
        {
            get
            {
                // Produces a file-dialog filter in "Label|patterns" form, with the label looked up
                // through LocalizeTools.
                return LocalizeTools.GetString("_Audio_Files") + "|" + AudioExtensionFilter;
            }
        }

        public static string ImageExtensionFilter
        {
            get
            {
                string filter = "";

                foreach (string ext in ImageExtensions)
                {
                    filter += "*." + ext + ";";
                }

                return filter;
            }
        }

        public static string ImageExtensionFilterFull
        {
            get
            {
                return LocalizeTools.GetString("_Image_Files") + "|" + ImageExtensionFilter;
            }
        }

        public static string ImageAndVideoExtensionFilter
        {
            get
            {
                // Uses the combined image and video list, images first; that list is a new array
                // on each call.
                string filter = "";

                foreach (string ext in ImageAndVideoExtensions)
                {
                    filter += "*." + ext + ";";
                }

                return filter;
            }
        }

        public static string VideoExtensionFilter
        {
            get
            {
                string filter = "";

                foreach (string ext in VideoExtension)
                {
                    filter += "*." + ext + ";";
                }

                return filter;
            }
        }

        public static string VideoExtensionFilterFull
        {
            get
            {
                // Same "Label|patterns" form for video files.
                return LocalizeTools.GetString("_Video_Files") + "|" + VideoExtensionFilter;
            }
        }

        public static string VideoAndImageExtensionFilterFull
        {
            get
            {
                // Same "Label|patterns" form, covering both images and videos.
                return LocalizeTools.GetString("_Video_and_Images") + "|" + ImageAndVideoExtensionFilter;
            }
        }

        #endregion -------------------------------


        #region -------------- SUPPORTED MEDIA TYPES -----------------------------

        public static string[] ImageAndVideoExtensions
        {
            get
            {
                // A new array is built on every access, so callers may change it without affecting
                // the source lists.
                string[] combined = new string[ImageExtensions.Count + VideoExtension.Count];
                ImageExtensions.CopyTo(combined, 0);
                VideoExtension.CopyTo(combined, ImageExtensions.Count);
                return combined;
            }
        }

        public static RecognisedFileTypes RecognisedFileType(string ext)
        {
            // Lower-cases the extension and trims dots from both ends, so ".PNG" and "png" match
            // alike.
            ext = ext.ToLower().Trim('.');
            // Image, video and audio are checked in that order and the first match wins; no match
            // gives Other.
            if(ImageExtensions.Contains(ext))
            {
                return RecognisedFileTypes.Image;
            }

            if(VideoExtension.Contains(ext))
            {
                return RecognisedFileTypes.Video;
            }

            if (AudioExtension.Contains(ext))
            {
                return RecognisedFileTypes.Audio;
            }

            return RecognisedFileTypes.Other;
        }

        #endregion ---------------------------------------------------------------

        #endregion

        #region ----- User selection of drawing and chroma keying tools -----

        // ---------------- Chroma tools ----------------

        private ZuBrush ChromaRubber
        {
            get
            {
                // Created on first use with the default radius and shape and 0.5 fuzziness. The
                // same instance is then reused, so user changes persist across tool switches.
                if (chromaRubber == null)
                {
                    chromaRubber = new ZuBrush(DefaultBrushRadius, 0.5f, ZuBrush.BrushMode.Rubber, DefaultBrushShape);
                }
                return chromaRubber;
            }
        }

        private ZuBrush ChromaReplacer
        {
            get
            {
                // Same lazy single instance, for the replacer mode.
                if (chromaReplacer == null)
                {
                    chromaReplacer = new ZuBrush(DefaultBrushRadius, 0.5f, ZuBrush.BrushMode.Replacer, DefaultBrushShape);
                }
                return chromaReplacer;
            }
        }

        private ZuBrush MagicRubber
        {
            get
            {
                // Same lazy single instance, for the magic-rubber mode; MagicRubberHasImageLoaded
                // also reads it.
                if (magicRubber == null)
                {
                    magicRubber = new ZuBrush(DefaultBrushRadius, 0.5f, ZuBrush.BrushMode.MagicRubber, DefaultBrushShape);
                }
                return magicRubber;
            }
        }

        // ---------------- Drawing tools ----------------

        private ZuBrush DrawingBrush
        {
            get
            {
                if (drawingBrush == null)
                {
                    // The drawing brush is built with a colour, red by default, instead of a mode.
                    drawingBrush = new ZuBrush(DefaultBrushRadius, 0.5f, ZuColor.Red, DefaultBrushShape);
                }
                return drawingBrush;
            }
        }

        private ZuBrush DrawingRubber
        {
            get
            {
                if (drawingRubber == null)
                {
                    // Kept apart from the chroma rubber, so erasing drawings and erasing captured
                    // pixels have separate settings.
                    drawingRubber = new ZuBrush(DefaultBrushRadius, 0.5f, ZuBrush.BrushMode.Rubber, DefaultBrushShape);
                }
                return drawingRubber;
            }
        }



        #endregion ------------------------------------------------

        #region ----------------- USER INPUT -----------------

        // ---------------------------- Chroma Tools ---------------------------

        public void StartWaitingForMagicRubberSourceSelection()
        {
            // The flag is cleared again by UserDeselectTool and by choosing any tool other than
            // the magic rubber.
            waitingForMagicRubberSourceSelection = true;
        }

        public void StopWaitingForMagicRubberSourceSelection()
        {
            waitingForMagicRubberSourceSelection = false;
        }

        public void UserSetMagicRubberSourceImage(ZuImage img)
        {
            // The source image is only applied when the current brush is in magic-rubber or
            // replacer mode; otherwise the call is silently ignored.
            if (currentBrush != null)
            {
                if (currentBrush.Mode == ZuBrush.BrushMode.MagicRubber || currentBrush.Mode == ZuBrush.BrushMode.Replacer)
                {
                    currentBrush.SetMagicSourceImage(img);
                }
            }
        }

        public bool MagicRubberHasImageLoaded
        {
            get
            {
                // Reads the shared magic-rubber instance, creating it if needed, regardless of
                // which brush is current.
                return MagicRubber != null && MagicRubber.HasMagicSourceImage;
            }
        }

        public void GetBrushSettings(ChromaTools tool, out int radius, out double fuzzy, out ZuBrush.BrushShape shape, out ZuImage magicRubberSource)
        {
            // Only the magic-rubber case fills this out value; all other tools report null.
            magicRubberSource = null;
            switch (tool)
            {
                default:
                    // Tools without a brush of their own, such as the select tools, report the
                    // defaults: default radius and shape, 0.5 fuzziness.
                    radius = DefaultBrushRadius;
                    fuzzy = 0.5;
                    shape = DefaultBrushShape;
                    return;

                case ChromaTools.Rubber:
                    // Reading settings creates the cached brush if it does not exist yet, so later
                    // selection of the tool sees the same values.
                    radius = ChromaRubber.BrushRadius;
                    fuzzy = ChromaRubber.Fuzziness;
                    shape = ChromaRubber.Shape;
                    return;

                case ChromaTools.Replacer:
                    radius = ChromaReplacer.BrushRadius;
                    fuzzy = ChromaReplacer.Fuzziness;
                    shape = ChromaReplacer.Shape;
                    return;

                case ChromaTools.MagicRubber:
                    radius = MagicRubber.BrushRadius;
                    fuzzy = MagicRubber.Fuzziness;
                    shape = MagicRubber.Shape;
                    // The source image comes from GetMagicSourceImageCopy on the magic rubber.
                    magicRubberSource = MagicRubber.GetMagicSourceImageCopy();
                    return;
            }
        }

        public void GetBrushSettings(DrawingTools tool, out int radius, out double fuzzy)
        {
            // Fill, shape and select tools fall to the default branch and report the default
            // radius with 0.5 fuzziness.
            switch (tool)
            {
                default:
                    radius = DefaultBrushRadius;
                    fuzzy = 0.5;
                    return;

                case DrawingTools.Brush:
                    radius = DrawingBrush.BrushRadius;
                    fuzzy = DrawingBrush.Fuzziness;
                    return;

                case DrawingTools.Rubber:
                    radius = DrawingRubber.BrushRadius;
                    fuzzy = DrawingRubber.Fuzziness;
                    return;
            }
        }

        

        public void UserDeselectTool()
        {
            // The selection mode and image edit mode are left as they were; only the brush,
            // drawing mode and magic-rubber wait are reset here.
            currentBrush = null;
            curDrawingMode = DrawingMode.None;
            StopWaitingForMagicRubberSourceSelection();

            if (curSelectionController != null)
            {
                // Any pending selection is committed before disposal. The next selection tool then
                // gets a new controller with freshly wired callbacks.
                curSelectionController.ClearAndCommitSelection();
                curSelectionController.Dispose();
                curSelectionController = null;
                RefreshFilmView();
            }
        }

        public bool IsUsingFilmViewTool
        {
            get
            {
                // Only the drawing mode is checked; a chosen brush with mode None cannot occur
                // through the select methods here.
                return curDrawingMode != DrawingMode.None;
            }
        }

        public void UserSelectChromaTool(ChromaTools tool)
        {
            // Brush cases clear the selection mode, and selection cases clear the brush. The
            // magic-rubber case keeps a pending source selection alive. ChromaTools.None has no
            // case, so the drawing mode and brush stay as they were.
            switch (tool)
            {
                case ChromaTools.Rubber:
                    currentBrush = ChromaRubber;
                    curDrawingMode = DrawingMode.Brush;
                    waitingForMagicRubberSourceSelection = false;
                    curSelectionMode = DrawingSelectionMode.None;
                    break;

                case ChromaTools.Replacer:
                    currentBrush = ChromaReplacer;
                    curDrawingMode = DrawingMode.Brush;
                    waitingForMagicRubberSourceSelection = false;
                    curSelectionMode = DrawingSelectionMode.None;
                    break;

                case ChromaTools.MagicRubber:
                    curDrawingMode = DrawingMode.Brush;
                    currentBrush = MagicRubber;
                    curSelectionMode = DrawingSelectionMode.None;
                    break;

                case ChromaTools.LassoSelect:
                    curDrawingMode = DrawingMode.Selection;
                    curSelectionMode = DrawingSelectionMode.Lasso;
                    currentBrush = null;
                    break;

                case ChromaTools.RectangleSelect:
                    curDrawingMode = DrawingMode.Selection;
                    curSelectionMode = DrawingSelectionMode.Rectangle;
                    currentBrush = null;
                    break;

                case ChromaTools.MagicWandSelect:
                    curDrawingMode = DrawingMode.Selection;
                    curSelectionMode = DrawingSelectionMode.Magic;
                    currentBrush = null;
                    break;
            }

            if(tool != ChromaTools.None)
            {
                // Any chroma tool edits the captured image; None switches editing off.
                curImageEditMode = ImageType.Captured;
            }
            else
            {
                curImageEditMode = ImageType.None;
            }

            if (tool != ChromaTools.MagicRubber)
            {
                StopWaitingForMagicRubberSourceSelection();
            }

            // Leaving selection mode commits the pending selection but keeps the controller,
            // unlike UserDeselectTool, which disposes it.
            if (curDrawingMode != DrawingMode.Selection && curSelectionController != null)
            {
                curSelectionController.ClearAndCommitSelection();
                RefreshFilmView();
            }
            
            // Called last, so controller setup and frame preparation see the new modes.
            UserInitDrawingOnFilmView();
        }

        public void UserSelectDrawingTool(DrawingTools tool)
        {
            // All tool state is reset first, so each case sets only what it needs. An unlisted
            // tool leaves the drawing mode at None.
            currentBrush = null;
            curSelectionMode = DrawingSelectionMode.None;
            waitingForMagicRubberSourceSelection = false;
            curDrawingMode = DrawingMode.None;

            if(ActivePlaybackFrame != null)
            {
                // Ends any shape in progress on the active frame before the new tool takes over.
                ActivePlaybackFrame.DrawingShape = false;
            }

            switch (tool)
            {
                case DrawingTools.Brush:
                    currentBrush = DrawingBrush;
                    curDrawingMode = DrawingMode.Brush;
                    break;

                case DrawingTools.Rubber:
                    currentBrush = DrawingRubber;
                    curDrawingMode = DrawingMode.Brush;
                    break;

                case DrawingTools.Fill:
                    // Fill and the selection cases set no brush, so UserInitDrawingOnFilmView
                    // stops before its refresh for them.
                    curDrawingMode = DrawingMode.Fill;
                    break;

                case DrawingTools.LassoSelect:
                    curDrawingMode = DrawingMode.Selection;
                    curSelectionMode = DrawingSelectionMode.Lasso;
                    break;

                case DrawingTools.RectangleSelect:
                    curDrawingMode = DrawingMode.Selection;
                    curSelectionMode = DrawingSelectionMode.Rectangle;
                    break;

                case DrawingTools.MagicWandSelect:
                    curDrawingMode = DrawingMode.Selection;
                    curSelectionMode = DrawingSelectionMode.Magic;
                    break;

                case DrawingTools.Arrow:
                    // curShapeMode is set only by shape tools and keeps its old value for every
                    // other tool.
                    curDrawingMode = DrawingMode.Shapes;
                    curShapeMode = DrawingShapes.Arrow;
                    break;

                case DrawingTools.Circle:
                    curDrawingMode = DrawingMode.Shapes;
                    curShapeMode = DrawingShapes.Circle;
                    break;

                case DrawingTools.Explode:
                    curDrawingMode = DrawingMode.Shapes;
                    curShapeMode = DrawingShapes.Explode;
                    break;

                case DrawingTools.Lightening:
                    curDrawingMode = DrawingMode.Shapes;
                    curShapeMode = DrawingShapes.Lightening;
                    break;

                case DrawingTools.Square:
                    curDrawingMode = DrawingMode.Shapes;
                    curShapeMode = DrawingShapes.Square;
                    break;

                case DrawingTools.Star:
                    curDrawingMode = DrawingMode.Shapes;
                    curShapeMode = DrawingShapes.Star;
                    break;
            }

            if (tool != DrawingTools.None)
            {
                // Every drawing tool targets the drawing layer rather than the captured image.
                curImageEditMode = ImageType.Drawing;
            }
            else
            {
                curImageEditMode = ImageType.None;
            }

            // As with chroma tools, switching away from selection commits the current selection
            // and keeps the controller.
            if (curDrawingMode != DrawingMode.Selection && curSelectionController != null)
            {
                curSelectionController.ClearAndCommitSelection();
                RefreshFilmView();
            }

            UserInitDrawingOnFilmView();
        }


        #endregion

        public void UserChangeBrushShape(ZuBrush.BrushShape shape)
        {
            // Changes go to the cached per-tool brush instance, so they persist across tool
            // switches and GetBrushSettings reports them. With no current brush the change is
            // dropped.
            if (currentBrush == null) return;
            currentBrush.Shape = shape;
        }

        public void UserChangeBrushSize(int newSize)
        {
            if (currentBrush == null) return;
            // Goes to the current brush only, so the other tools' radii are left unchanged.
            currentBrush.BrushRadius = newSize;
        }

        public void UserChangeBrushFuzzy(double fuzzy)
        {
            if (currentBrush == null) return;
            // Applies only to the current brush; fill, shape and select tools have no brush, so
            // the change is ignored.
            currentBrush.Fuzziness = fuzzy;
        }
    }
}
