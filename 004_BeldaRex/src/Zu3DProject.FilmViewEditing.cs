/*
 * Handles pointer input on the film view for the active playback frame: a press starts a brush
 * stroke, selection, fill or shape, touch-moves continue it, and a lift finishes it and refreshes
 * the views. The three handlers share state, including ActivePlaybackFrame, curDrawingMode,
 * curSelectionController and the last* fields that record the most recent stroke, fill or shape,
 * so a press must come before its moves and lift. Undo state is saved at the start of each action,
 * before the frame changes. Other methods here build transparent overlay images for the selection
 * outline and the perspective grid, import an image or multi-frame GIF into the selection and
 * clipboard holder, copy the drawing layer to a new next frame, list unmuted sounds for a SOX
 * merge, and prepare copying a project to a new folder.
 */
namespace BeldaRex
{
	using System;
	using System.Runtime.Serialization;
	using System.IO;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml.Schema;
	using System.Xml.Serialization;
	using BrataTia;
	using Newtonsoft;
	using System.Security.AccessControl;
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using ZuVCWrapper;
	using System.Threading;

  #region Project data definition
  public partial class Zu3DProject : ISerializable
  {

    #region Supporting Classes

    /// <summary>
    /// Holds details of one sound file as public fields; FrameIndx starts at 0, trimLength at -1,
    /// and SaveTimelineStateForUndo at true.
    /// </summary>
    public class SndFileInfo
    {
      public string origFile;
      public string currentFile;
      public string filetype;
      public int Indx;
      public bool UserRecorded = false;
      public bool AddToTimeline = false;
      public int FrameIndx = 0;
      public ZuVideoClip clipToSyncLength = null;
      public bool SaveTimelineStateForUndo = true;
      public int trimLength = 0 - 1;
    }
    #endregion

    #region Mult image in clipboard helper
    /// <summary>
    /// When a gif or multiple images are selected only the first Image is stored
    /// on the selection. Copy all images and store it here so when the selection is released
    /// all images can be set for the captured region of the drawing
    /// </summary>

    [JsonObject(MemberSerialization.OptIn)]
    public class MultFrameImageHolder
    {
      #region ID

      /// <summary>
      /// A new Guid is made on construction, but the field is marked JsonProperty, so Json.NET
      /// writes a deserialized holder's saved value over it and the ID survives a save and load.
      /// </summary>
      [JsonProperty]
      private Guid id = Guid.NewGuid();
      /// <summary>
      /// Read-only; SaveImagesToDisk prefixes every undo filename with this ID, so the names stay
      /// tied to the holder after a reload.
      /// </summary>
      public Guid ID => id;
      #endregion

      [JsonProperty]
      public int FrameID;

      [JsonProperty]
      public Guid VideoTrackID;

      [JsonProperty]
      public Guid ClipID;

      [JsonProperty]
      public AnimationFrame frm;

      [JsonProperty]
      public string MainImageProjectFilename;

      [JsonProperty]
      public string MainImageUndoFilename;

      [JsonProperty]
      public string ChromaBackupImageProjectFilename;

      [JsonProperty]
      public string ChromaBackupImageUndoFilename;

      [JsonProperty]
      public string SelectionImageUndoFilename;

      [JsonProperty]
      public string PreRotImageUndoFilename;

      /// <summary>
      /// Kept only in memory between SaveImagesToDisk, which writes it out and releases it, and
      /// LoadSelectionAndPreRotUndoImages, which reads it back.
      /// </summary>
      [JsonProperty]
      public ZuImage SelectionImage = null;

      [JsonProperty]
      public ZuImage PreRotImage = null;

      [JsonProperty]
      public ImageType ImageType;

      /// <summary>
      /// Used when no image type is given, such as when Json.NET creates the holder before it fills
      /// in the marked fields.
      /// </summary>
      public MultFrameImageHolder()
      {

      }

      public MultFrameImageHolder(ImageType imgType)
      {
        ImageType = imgType;
      }

      /// <summary>
      /// Writes the holder's images into path under names built from ID, such as
      /// "&lt;ID&gt;_main.zud". The main and chroma undo filenames are set even when their project
      /// files do not exist, so only the copy is skipped, and readers must check the file.
      /// File.Copy does not overwrite, so a second call with the same path throws once those copies
      /// exist. Selection and pre-rotation names are set only when their images are non-null. The
      /// final Dispose leaves the holder with filenames only.
      /// </summary>
      public void SaveImagesToDisk(string path)
      {
        MainImageUndoFilename = System.IO.Path.Combine(path, ID.ToString() + "_main.zud");
        if (System.IO.File.Exists(MainImageProjectFilename))
        {
          System.IO.File.Copy(MainImageProjectFilename, MainImageUndoFilename);
        }

        ChromaBackupImageUndoFilename = System.IO.Path.Combine(path, ID.ToString() + "_bkp.zud");
        if (System.IO.File.Exists(ChromaBackupImageProjectFilename))
        {
          System.IO.File.Copy(ChromaBackupImageProjectFilename, ChromaBackupImageUndoFilename);
        }

        if (SelectionImage != null)
        {
          SelectionImageUndoFilename = System.IO.Path.Combine(path, ID.ToString() + "_selImage.zud");
          SelectionImage.SaveImage(SelectionImageUndoFilename);
        }

        if (PreRotImage != null)
        {
          PreRotImageUndoFilename = System.IO.Path.Combine(path, ID.ToString() + "_preRot.zud");
          PreRotImage.SaveImage(PreRotImageUndoFilename);
        }

        Dispose();
      }

      /// <summary>
      /// Restores only the selection and pre-rotation images; a name is still null when its image
      /// was null at save time, and a missing file leaves its field as it was. The main and chroma
      /// files are not loaded here.
      /// </summary>
      public void LoadSelectionAndPreRotUndoImages()
      {
        if (SelectionImageUndoFilename != null && System.IO.File.Exists(SelectionImageUndoFilename))
        {
          SelectionImage = ZuImage.FromFile(SelectionImageUndoFilename);
        }
        if (PreRotImageUndoFilename != null && System.IO.File.Exists(PreRotImageUndoFilename))
        {
          PreRotImage = ZuImage.FromFile(PreRotImageUndoFilename);
        }

      }

      /// <summary>
      /// Disposes and nulls both images; a second call finds both null and does nothing.
      /// </summary>
      public void Dispose()
      {
        if (PreRotImage != null)
        {
          PreRotImage.Dispose();
        }
        if (SelectionImage != null)
        {
          SelectionImage.Dispose();
        }
        PreRotImage = null;
        SelectionImage = null;
      }
    }
    #endregion

    #region Member Variables
    private static Zu3DProject _theProject = null;

    private static Object rtinaScalerLocker = new Object();

    /// <summary>
    /// Static, so one scale value is shared by every project instance; it starts at 1.
    /// </summary>
    private static int _retinaScale = 1;

    #endregion

    #region Drawing/Editting commands
    /// <summary>
    /// Returns true only when a drawing mode is set and a frame is active after the press, and the
    /// film view is then refreshed. Playback must be stopped. With no active frame, Drawing mode
    /// creates a frame at CurrentFrameIndex, while Captured mode returns at once. The chroma-key
    /// check comes after frame creation, so a press that only picks a colour may still have added a
    /// drawing frame.
    /// </summary>
    public bool UserPressOnFilmView(PointF location, SizeF filmViewSize, float curFilmViewDisplayScale, PointF rawlocation)
    {
      if (currentPlayBackMode != PlayBackMode.Stopped)
      {
        return false;
      }
      //Make new frame for drawing
      if (ActivePlaybackFrame == null)
      {
        if (curImageEditMode == ImageType.Captured)
        {
          return false; //You can't draw on an captured frame, dummy
        }
        else if (curImageEditMode == ImageType.Drawing)
        {
          //Create a drawing frame!
          VideoTracks.GetTrack(ActiveVideoTrackID).CreateNewFrameForDrawing(CurrentFrameIndex);
          // Run after adding a frame, so the animation length includes it.
          UpdateAnimationLength();
        }
      }
      //If we are waiting for chromakey selection we dont want to draw
      if (waitingForChromaKeyColourSelectionTap)
      {
        // Uses the unscaled raw location and the view size, not the scaled drawing point.
        ProcessWaitingForChromaKeyColorSelectTap(rawlocation, filmViewSize);
        return false; //return because we are selecting from the image
      }

      if (ActivePlaybackFrame != null)
      {
        switch (curDrawingMode)
        {
          case DrawingMode.Brush:
            if (currentBrush == null)
            {
              return false; //Then you shouldn't be able to draw
            }
            //You should not be able to start drawing with magic source brushes without an attached drawing image
            if (currentBrush.Mode == ZuBrush.BrushMode.MagicSourceMask || currentBrush.Mode == ZuBrush.BrushMode.MagicSourceRemove)
            {
              if (!currentBrush.HasMagicSourceImage)
              {
                return false; //without setting up the magic brush you cant draw!
              }
            }


            // UserInitDrawingOnFilmView runs only on the first stroke on a frame; the ID stored
            // below makes later strokes on the same frame skip it.
            if (lastDrawnOnFrameID != ActivePlaybackFrame.FrameID)
            {
			  UserInitDrawingOnFilmView();
            }
            
            lastDrawnOnFrameID = ActivePlaybackFrame.FrameID;

            // The undo type follows the edit mode and is saved before the stroke begins, so an
            // undo returns the image as it was before this press.
            if (curImageEditMode == ImageType.Captured)
            {
              SaveStateForUndo(UndoActionType.CapturedImage, "Draw on image");
            }
            else
            {
              SaveStateForUndo(UndoActionType.Drawing, "Draw on image");
            }
            // Releases the brush copy from the previous stroke; UserLiftOffFilmView stores a new
            // copy when this stroke ends.
            if (lastUsedBrush != null)
            {
              lastUsedBrush.Dispose();
            }
            // Together with lastImageEditType and lastWholeClipAction, these points, filled by
            // this press and each later move and lift, record the stroke as drawn.
            lastDrawnPoints.Clear();
            lastImageEditType = curImageEditMode;
            lastWholeClipAction = WholeClipAction.DrawWithBrush;

            // Only Normal brushes take the current foreground colour; the magic source modes keep
            // their own colour, and the colour is set only when it differs.
            if (currentBrush.Mode == ZuBrush.BrushMode.Normal)
            {
              ZuColor fgColor = GetBrushForegroundColor();
              if (currentBrush.BrushColor != fgColor)
              {
                currentBrush.BrushColor = fgColor;
              }
            }

            // The frame must be put into brush drawing before DrawWithBrush is called; the later
            // move and lift handlers check DrawingWithBrush and do nothing without it.
            ActivePlaybackFrame.StartDrawingWithBrush(currentBrush, curImageEditMode);
            if (DrawingEventStarted != null)
            {
              DrawingEventStarted(this, null);
            }            

            // The first dab is drawn at the press point; the point DrawWithBrush returns is what
            // gets recorded.
            PointF invPoint = ActivePlaybackFrame.DrawWithBrush(currentBrush, curFilmViewDisplayScale, location);
            if (DrawingEventStarted != null)
            {
              DrawingEventStarted(this, null);
            }

            lastDrawnPoints.Add(invPoint);

            break;


          case DrawingMode.Selection:
            // A selection tool chosen while no frame was active has no controller yet; it is
            // made here, as for a tool chosen on a frame.
            if (curSelectionController == null)
            {
              UserInitDrawingOnFilmView();
            }

            if (curSelectionController != null)
            {
              // Selection works in raw view coordinates, unlike brush, fill and shapes, which use
              // the scaled location.
              curSelectionController.SelectionMouseDown(rawlocation, curSelectionMode);
              if (DrawingEventStarted != null)
              {
                DrawingEventStarted(this, null);
              }
              curDrawingMode = DrawingMode.Selection;
            }
            break;

          // Fill only works on the Drawing layer; on a captured frame the press does nothing here
          // but still returns true. The fill uses the background colour and is complete in one
          // press, so the timeline is refreshed now instead of on lift.
          case DrawingMode.Fill:
            if (curImageEditMode == ImageType.Drawing)
            {
              SaveStateForUndo(UndoActionType.Drawing, "Fill");
              ZuColor bkgdColor = GetBrushBackgroundColor();
              lastWholeClipAction = WholeClipAction.Fill;
              lastFillPoint = location;
              lastFillColor = bkgdColor;
              lastFillTolerance = GetFillTolerance();
              lastImageEditType = curImageEditMode;
              // The tolerance is stored in lastFillTolerance and cast to byte for the fill call.
              ActivePlaybackFrame.FillDrawingLayer(location, bkgdColor, (byte)lastFillTolerance);
              RefreshTimeLine();
            }
            break;

          // Only the start point and shape type are taken here; colours, line width and fill mode
          // are read in UserLiftOffFilmView when the shape is finished.
          case DrawingMode.Shapes:
            if (curImageEditMode == ImageType.Drawing)
            {
              SaveStateForUndo(UndoActionType.Drawing, "Draw Shape");
              lastWholeClipAction = WholeClipAction.DrawShape;
              lastShapeStartPoint = location;
              lastImageEditType = curImageEditMode;
              lastDrawnShape = curShapeMode;
              ActivePlaybackFrame.StartDrawingShape(location, curShapeMode);
              if (DrawingEventStarted != null)
              {
                DrawingEventStarted(this, null);
              }
            }
            break;

        }
        // Any mode other than None gives true, even when its case did nothing, such as Fill on a
        // captured frame.
        if (curDrawingMode != DrawingMode.None)
        {
          RefreshFilmView();
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// The stored zoom scales the brush cursor size in UserMoveOverFilmView.
    /// </summary>
    public void SetCurrentFilmViewZoom(double zoom)
    {
      curFilmViewZoom = zoom;
    }

    /// <summary>
    /// Hover only changes the cursor and, for an active selection, refreshes it; nothing is drawn.
    /// While a chroma-key tap is awaited, the magic wand cursor overrides every mode.
    /// </summary>
    public void UserMoveOverFilmView(PointF location, double scale)
    {
      if (WaitingForChromaKeyColourSelectionTap)
      {

        ChangeCursor(ZuCursor.MagicWandCursor);
        return; //This is a short ciruit command where we may be selecting from the pallette and nothing els should change
      }

      switch (curDrawingMode)
      {
        case DrawingMode.Brush:
          if (currentBrush == null)
          {
            break;
          }
          switch (currentBrush.Shape)
          {
            case ZuBrush.BrushShape.Circle:
              // Cursor size is BrushRadius × zoom × RetinaScale ÷ scale, truncated: radius 12,
              // zoom 1.5, RetinaScale 2, scale 4 gives 36 ÷ 4 = 9.
              ChangeCursor(ZuCursor.CircleCursorOfRadius((int)(currentBrush.BrushRadius * curFilmViewZoom * RetinaScale / scale), ZuColor.White));
              break;
            case ZuBrush.BrushShape.Square:
              ChangeCursor(ZuCursor.SquareCursorOfSize((int)(currentBrush.BrushRadius * curFilmViewZoom * RetinaScale / scale), ZuColor.White));
              break;
            case ZuBrush.BrushShape.Triangle:
              ChangeCursor(ZuCursor.TriangleCursorOfSize((int)(currentBrush.BrushRadius * curFilmViewZoom * RetinaScale / scale), ZuColor.White));
              break;
            case ZuBrush.BrushShape.Octagon:
              ChangeCursor(ZuCursor.OctagonCursorOfSize((int)(currentBrush.BrushRadius * curFilmViewZoom * RetinaScale / scale), ZuColor.White));
              break;
          }
          break;

        case DrawingMode.Selection:
          switch (curSelectionMode)
          {
            case DrawingSelectionMode.Lasso:
              ChangeCursor(ZuCursor.LassoCursor);
              break;
            case DrawingSelectionMode.Rectangle:
              ChangeCursor(ZuCursor.CrossHair);
              break;
            case DrawingSelectionMode.Magic:
              ChangeCursor(ZuCursor.MagicWandCursor);
              break;
          }
          // With an area selected, only the SelectionOnly part of the view is refreshed on hover.
          if (curSelectionController != null && curSelectionController.AreaSelected)
          {
            RefreshPartialFilmView(RefreshFilmViewMode.SelectionOnly);
          }
          break;

        case DrawingMode.Fill:
          ChangeCursor(ZuCursor.CrossHair);
          break;
      }
    }

    /// <summary>
    /// Continues the action a press began; Fill has nothing to do on move. A brush moves only while
    /// the frame is DrawingWithBrush, so a press that returned early leaves later moves inert.
    /// </summary>
    public void UserTouchMoveOverFilmView(PointF location, PointF clippedLocation, PointF rawLocation, PointF clippedrawLocation, float curFilmViewDisplayScale, bool constrainKeyDown = false)
    {
      if (ActivePlaybackFrame == null)
      {
        return;
      }

      switch (curDrawingMode)
      {
        case DrawingMode.Brush:
          if (!ActivePlaybackFrame.DrawingWithBrush)
          {
            return;
          }
          PointF invPoint = ActivePlaybackFrame.DrawWithBrush(currentBrush, curFilmViewDisplayScale, location);
          lastDrawnPoints.Add(invPoint);
          RefreshFilmView();
          break;

        case DrawingMode.Selection:
          if (curSelectionController == null)
          {
            return;
          }
          // The controller reports which part of the view changed, so only that part is refreshed.
          RefreshFilmViewMode refreshArea = curSelectionController.SelectionMouseMove(rawLocation, clippedrawLocation, curSelectionMode, constrainKeyDown);
          RefreshPartialFilmView(refreshArea);
          break;

        case DrawingMode.Shapes:
          ActivePlaybackFrame.UpdateDrawingShape(location);
          RefreshFilmView();
          break;
      }
    }

    /// <summary>
    /// Finishes the action a press began, then refreshes the film view and timeline for every mode
    /// except a brush that was not drawing, which returns early.
    /// </summary>
    public void UserLiftOffFilmView(PointF location, PointF clippedLocation, PointF rawLocation, PointF rawLocationClipped, float curFilmViewDisplayScale)
    {
      if (ActivePlaybackFrame == null)
      {
        return;
      }

      switch (curDrawingMode)
      {
        case DrawingMode.Brush:
          if (!ActivePlaybackFrame.DrawingWithBrush)
          {
            return;
          }
          PointF invPoint = ActivePlaybackFrame.DrawWithBrush(currentBrush, curFilmViewDisplayScale, location);
          lastDrawnPoints.Add(invPoint);
          // Kept until the next brush press, which disposes it.
          lastUsedBrush = currentBrush.CreateCopy();
          ActivePlaybackFrame.StopDrawing();
          break;

        case DrawingMode.Selection:
          if (curSelectionController != null)
          {
            curSelectionController.SelectionMouseUp(rawLocation, rawLocationClipped, curSelectionMode);
          }
          break;

        case DrawingMode.Shapes:
          // Colours and line width are read when the shape ends, not when it starts, so a change
          // made mid-drag applies to the shape.
          lastShapeFillColor = GetBrushBackgroundColor();
          lastShapeLineColor = GetBrushForegroundColor();
          lastShapeLineWidth = GetShapeLineWidth();
          // LineAndFill is the fallback when no GetShapeFillMode delegate is set.
          DrawingLayer.ShapeFillMode fillMode = DrawingLayer.ShapeFillMode.LineAndFill;
          if (GetShapeFillMode != null)
          {
            fillMode = GetShapeFillMode();
          }
          ActivePlaybackFrame.StopDrawingShape(location, lastShapeLineWidth, lastShapeLineColor, lastShapeFillColor, fillMode);
          lastShapeEndPoint = location;
          lastShapeFillMode = fillMode;
          break;
      }
      RefreshFilmView();
      RefreshTimeLine();
    }

    /// <summary>
    /// Scales an existing selection path from the old display size to the new one; with no area
    /// selected nothing changes.
    /// </summary>
    public void FilmViewSizeChanged(SizeF oldDisplaySize, SizeF newDisplaySize)
    {
      if (curSelectionController != null)
      {
        if (curSelectionController.AreaSelected)
        {
          curSelectionController.ScaleSelectionPath(oldDisplaySize, newDisplaySize);
        }
      }
    }
    #endregion

    #region Drawing Helpers
    /// <summary>
    /// Builds a transparent overlay of frmSize. The selection outline is drawn only while no shape
    /// is in progress, and a shape outline only while one is, drawn after displayTrns is applied;
    /// so at most one of the two appears. The cached graphics are read before the context is
    /// disposed.
    /// </summary>
    public CachedGraphics GetCurrentSelectionImage(SizeF frmSize, double zoomscale, PointF mousePos, ZuMatrix displayTrns)
    {
      BrataTiaContext g = new BrataTiaContext((int)frmSize.Width, (int)frmSize.Height);
      g.FillRectangle(ZuColor.Transparent, new RectangleF(new PointF(0, 0), frmSize));

      if (curSelectionController != null)
      {
        if (ActivePlaybackFrame == null || !ActivePlaybackFrame.DrawingShape)
        {
          curSelectionController.DrawSelectionOutline(g, zoomscale, mousePos);
        }
      }

      if (ActivePlaybackFrame != null)
      {
        if (ActivePlaybackFrame.DrawingShape)
        {
          g.ApplyMatrix(displayTrns);
          ActivePlaybackFrame.DrawShapeOutline(g, frmSize);
        }

      }
      // The context is disposed here, as in GetCurrentGridImage.
      CachedGraphics retVal = g.cachedGraphics;
      g.Dispose();
      return retVal;
    }
    #endregion

    #region Image Import, Export, and Copying
    /// <summary>
    /// Is responsible for importing the image into the clipboard and opening an imported GIF that is animated!
    /// </summary>
    public void UserImportSelectionImage(string pathToImage)
    {
      // Edit mode is forced to Drawing, so a frame is created when none is active and the image
      // lands on the drawing layer. If no selection controller exists afterwards, or the file does
      // not exist, nothing is imported.
      RefreshFilmView();
      curImageEditMode = ImageType.Drawing;
      if (ActivePlaybackFrame == null && curImageEditMode == ImageType.Drawing)
      {
        VideoTracks.GetTrack(ActiveVideoTrackID).CreateNewFrameForDrawing(CurrentFrameIndex);
        UpdateAnimationLength();
      }

      if (curSelectionController == null)
      {
        UserInitDrawingOnFilmView();
      }
      else
      {
        curSelectionController.Reset(ActivePlaybackFrame, curImageEditMode);
      }
      if (curSelectionController == null)
      {
        return;
      }

      ZuImage img = null;
      if (System.IO.File.Exists(pathToImage))
      {
        img = ZuImage.FromFile(pathToImage);

        SizeF frmVSize = GetFilmViewWindowSize();

        curSelectionController.ImportImage(img, frmVSize);
        
        RefreshFilmView();
        // The extension is lowercased, so ".GIF" also matches; a GIF with one frame takes this
        // branch and gets no clipboard holder.
        if (System.IO.Path.GetExtension(pathToImage).ToLower() == ".gif")
        {
          ZuGIFSplitter gif = new ZuGIFSplitter(pathToImage);
          
          if (gif.NumberOfFrames > 1)
          {
            if (capturedFramesMultipleImageClipboard != null)
            {
              capturedFramesMultipleImageClipboard.Dispose();
            }

            // Any previous holder is disposed first, then every frame of the GIF is added with a
            // null path and the flag is set, so the frames are applied on deselect.
            capturedFramesMultipleImageClipboard = new ZuMultipleImagesInClipboard(curSelectionController.SelectionDrawingPath);

            for (int i = 0; i < gif.NumberOfFrames; i++)
            {
              bool isLast = false;                
              // The isLast output is not read; the loop is bounded by NumberOfFrames.
              ZuImage im = gif.GetFrameAtIndex(i, out isLast);
              capturedFramesMultipleImageClipboard.AddFrameImage(null, im);
            }

            applyAnimatedGifToMultipleFramesOnDeselect = true;
            
            
          }
        }
        else if (curSelectionController.ClipboardImg != null)
        {
          // For other files with a clipboard image, a one-image holder pairs the frame's captured
          // image path with that image.
          if (capturedFramesMultipleImageClipboard != null)
          {
            capturedFramesMultipleImageClipboard.Dispose();
          }
          string orgPath = ActivePlaybackFrame.FullCapturedImagePath;
          capturedFramesMultipleImageClipboard = new ZuMultipleImagesInClipboard(lastOrigSelectionPath);
          capturedFramesMultipleImageClipboard.AddFrameImage(orgPath, curSelectionController.ClipboardImg);
        }
      }
    }
    #endregion

    #region Command

    /// <summary>
    /// Copies the drawing layer into a new frame at CurrentFrameIndex + 1 and moves there; from
    /// frame 4 the new frame is 5, centred by the 0.5 scroll. The undo flags gain Selection when an
    /// area is selected, so the undo restores it too.
    /// </summary>
    public void UserCopyDrawingLayerToNextFrame()
    {
      if (ActivePlaybackFrame == null) return;
      UndoActionType undoTypes = UndoActionType.Drawing;

      if (curSelectionController != null)
      {
        if (curSelectionController.AreaSelected)
        {
          undoTypes = undoTypes | UndoActionType.Selection;
        }
      }

      SaveStateForUndo(undoTypes, "Copy to next frame");

      int frameIndex = CurrentFrameIndex + 1;

      ZuVideoTrack curTrack = VideoTracks.GetTrack(ActiveVideoTrackID);
      if (curTrack == null) return;
      AnimationFrame newFrm = curTrack.CreateNewFrameForDrawing(frameIndex);

      newFrm.OverlayDrawingLayer(ActivePlaybackFrame);
      if (curSelectionController != null)
      {
        if (curSelectionController.AreaSelected)
        {
          // The image is taken before CommitSelectionOnly, then handed to the new frame as a
          // Drawing selection; IgnoreNextReset comes before GotoFrameAtIndx below.
          ZuImage curSelectionImage = ActivePlaybackFrame.SelectionImage;
          curSelectionController.CommitSelectionOnly();
          curSelectionController.IgnoreNextReset();
          newFrm.SetSelectionImage(curSelectionImage, ImageType.Drawing);
        }
      }

      UpdateAnimationLength();
      GotoFrameAtIndx(frameIndex);
      ScrollHorizontalToFrame(frameIndex, 0.5, false);
      RefreshFilmView();
      RefreshTimeLine();
    }
    #endregion

    #region Grid
    /// <summary>
    /// Returns null when no grid settings exist, so callers must handle that; otherwise a
    /// transparent image of displaySize with the grid drawn on it.
    /// </summary>
    public CachedGraphics GetCurrentGridImage(SizeF displaySize)
    {
      if (theInterfaceSettings.GridSettings == null)
      {
        return null;
      }
      BrataTiaContext g = new BrataTiaContext((int)displaySize.Width, (int)displaySize.Height);
      g.FillRectangle(ZuColor.Transparent, new RectangleF(new PointF(0, 0), displaySize));
      if (theInterfaceSettings.GridSettings == null)
      {
        return null;
      }
      DrawGrid(g, theInterfaceSettings.GridSettings, displaySize);

      CachedGraphics retVal = g.cachedGraphics;
      g.Dispose();
      return retVal;
    }

    /// <summary>
    /// Select returns null, meaning keep the current grid. Perspective makes the base 1.2 × width
    /// and the top 0.8 × width; Square gives a full-width rectangle. Other presets get a
    /// default-constructed GridSetup.
    /// </summary>
    public static InterfaceSettings.GridSetup GetPresetGridSetup(GridPresets preset)
    {
      InterfaceSettings.GridSetup r = new InterfaceSettings.GridSetup();
      switch (preset)
      {
        case GridPresets.Select:
          return null; //Don't change
        case GridPresets.Perspective:
          r.numRows = 8;
          r.numCol = 8;
          r.BaseWidth = 1.2f;
          r.TopWidth = 0.8f;
          r.GridHeight = 0.4f;
          r.Above = true;
          r.VideoTrackIndex = 0;
          r.DisplayGrid = true;
          break;
        case GridPresets.Square:
          r.numRows = 8;
          r.numCol = 8;
          r.BaseWidth = 1f;
          r.TopWidth = 1f;
          r.GridHeight = 1f;
          r.Above = true;
          r.VideoTrackIndex = 0;
          r.DisplayGrid = true;
          break;
      }
      return r;
    }

    

    /// <summary>
    /// Forwards to DrawGrid unchanged.
    /// </summary>
    public static void DrawGridF(BrataTiaContext g, InterfaceSettings.GridSetup gridSettings, SizeF imgSize)
    {
      DrawGrid(g, gridSettings, imgSize);
    }

    

    /// <summary>
    /// BaseWidth and TopWidth are fractions of the image width, and each side is inset by width ×
    /// (1 − fraction). For a 1000 × 500 Perspective grid, baseWidth is −200, so the base runs from
    /// x −200 to 1200 at y 500, and GridHeight 0.4 gives topHeight 200, putting the top line at y
    /// 300.
    /// </summary>
    public static void DrawGrid(BrataTiaContext g, InterfaceSettings.GridSetup gridSettings, SizeF imgSize)
    {
      // Always 0, so the base lies on the bottom edge of the image.
      int heightOffset = 0;
      int baseWidth =(int)(imgSize.Width * (1f - gridSettings.BaseWidth));
      int topHeight = (int)(imgSize.Height * gridSettings.GridHeight);
      int topWidth = (int)(imgSize.Width * (1f - gridSettings.TopWidth));
      int gNumRow = gridSettings.numRows;
      int gNumCol = gridSettings.numCol;

      PointF bottomLeft = new PointF(baseWidth, imgSize.Height - heightOffset);
      PointF bottomRight = new PointF(imgSize.Width - baseWidth, imgSize.Height - heightOffset);
      PointF topLeft = new PointF(topWidth, imgSize.Height - topHeight);
      PointF topRight = new PointF(imgSize.Width - topWidth, imgSize.Height - topHeight);

      //Base line
      g.DrawLine(ZuColor.Black, 3, bottomLeft, bottomRight);
      // Each line is drawn black at width 3 and then white at width 1 over it, so the white line
      // has a dark edge.
      g.DrawLine(ZuColor.White, 1, bottomLeft, bottomRight);

      //Top line
      g.DrawLine(ZuColor.Black, 3, topLeft, topRight);
      g.DrawLine(ZuColor.White, 1, topLeft, topRight);


      // numRows splits both the base and the top into equal parts, giving numRows + 1 slanted
      // lines joining matching points.
      double horzInc = (bottomRight.X - bottomLeft.X) / gNumRow;
      double horzIncTop = (topRight.X - topLeft.X) / gNumRow;
      for (int h = 0; h < gNumRow + 1; h++)
      {
        PointF bot = new PointF(baseWidth + (int)(horzInc * h), bottomRight.Y);
        PointF top = new PointF(topWidth + (int)(horzIncTop * h), topRight.Y);
        g.DrawLine(ZuColor.Black, 3, bot, top);
        g.DrawLine(ZuColor.White, 1, bot, top);
      }

      // numCol splits the grid height into equal steps, giving numCol + 1 horizontal lines across
      // the full image width; height 500, topHeight 200 and 8 steps give lines every 25 from y 500
      // up to 300.
      double vertInc = (bottomLeft.Y - topLeft.Y) / gNumCol;
      for (int v = 0; v < gNumCol + 1; v++)
      {
        PointF left = new PointF(0, imgSize.Height - (int)(vertInc * v) + heightOffset);
        PointF right = new PointF(imgSize.Width, imgSize.Height - (int)(vertInc * v) + heightOffset);
        g.DrawLine(ZuColor.Black, 3, left, right);
        g.DrawLine(ZuColor.White, 1, left, right);
      }

    }
    #endregion

    #region Sound Utilities
    /// <summary>
    /// Frame counts become seconds through FrameRate. Muted sounds are skipped silently, and
    /// missing files are logged and skipped. A sound whose remaining length after both offsets is
    /// not positive is left out.
    /// </summary>
    public List<ZuSoxWrapper.ZuSOXMerge> GetSoundTrackInfoForSOX()
    {
      List<ZuSoxWrapper.ZuSOXMerge> mergeInfo = new List<ZuSoxWrapper.ZuSOXMerge>();

      foreach (ZuSound curMu in ActiveSounds)
      {
        if (!curMu.Muted)
        {
          string fileToUse = curMu.GetFilename();
          if (System.IO.File.Exists(fileToUse))
          {
            double startTime1 = ((double)curMu.StartFrameIndex) / FrameRate;
            
            double startTime2 = ((double)curMu.StartOffsetFrameCount) / FrameRate;
            // A sound starting before frame 0 is moved to 0, and the lost part becomes extra start
            // offset: at 25 fps, StartFrameIndex −50 and StartOffsetFrameCount 25 give startTime1
            // 0 and startTime2 3.
            if (startTime1 < 0)
            {
              startTime2 += -startTime1;
              startTime1 = 0;
            }


            double trimTimeStart = ((double)curMu.EndOffsetFrameCount) / FrameRate;
            if (startTime2 + trimTimeStart < curMu.TotalLengthInSeconds)
            {
              mergeInfo.Add(new ZuSoxWrapper.ZuSOXMerge(fileToUse, startTime1, startTime2, trimTimeStart, curMu.DefaultVolume, curMu.FadeInSeconds, curMu.FadeOutSeconds));
            }
          }
          else
          {
            ErrorLog.LogError(new Exception(), "missing sound", fileToUse);
          }
        }
      }
      return mergeInfo;
    }

    #endregion

    

    #region Stats for showing user warnings
    /// <summary>
    /// Sums the per-track counts over every video track.
    /// </summary>
    public int ValidFullCapturedImagesCount
    {
      get
      {
        int retVal = 0;
        foreach (ZuVideoTrack curTrack in VideoTracks)
        {
          retVal += curTrack.ValidFullCapturedImagesCount;
        }

        return retVal;
      }
    }
    #endregion

    #region save as apply clipboard here 
    /// <summary>
    /// Returns a ZuFileCopier set to copy the whole folder of the existing project into a uniquely
    /// named new folder. The out path is set at once, but that file exists only after SyncFinished
    /// fires, when the copied project file is renamed to the safe name plus ProjectFileExtM.
    /// </summary>
    public static ZuFileCopier SetupToCopyAndRenameProject(string fullPathToExistingProjectFile, string newLocation, string newProjectName, out string fullPathToNewProjectFile)
    {
      string pathToExistingProjectDir = System.IO.Path.GetDirectoryName(fullPathToExistingProjectFile);


      string safeFname = GetSafeFilename(newProjectName);

      string newPath = generateUniqueFolderName(newLocation, safeFname);

      fullPathToNewProjectFile = System.IO.Path.Combine(newPath, safeFname + ProjectFileExtM);
      // A local copy is needed because C# lambdas cannot capture out parameters.
      string newProjectFullPath = fullPathToNewProjectFile;
      ZuFileCopier retVal = new ZuFileCopier(pathToExistingProjectDir, newPath);
      retVal.SyncFinished += (object sss, EventArgs e2) =>
      {
        System.IO.File.Move(System.IO.Path.Combine(newPath, System.IO.Path.GetFileName(fullPathToExistingProjectFile)), newProjectFullPath);
      };
      return retVal;
    }
    #endregion


    #region Load actions as Async
    public partial class ZuProjectAsyncOpener
    {
      #region Cancel token
      /// <summary>
      /// CancelLoadingAsyncProject does nothing while cts is null; a default token never reports
      /// cancellation, so ShouldBeCancelled stays false until a source is set up.
      /// </summary>
      CancellationTokenSource cts;
      CancellationToken openProjectCancelToken;

      public void CancelLoadingAsyncProject()
      {
        if (cts != null)
        {
          cts.Cancel();
        }
      }

		public bool ShouldBeCancelled
		{
			get
			{
				return openProjectCancelToken.IsCancellationRequested;
			}
		}
		#endregion

		#region Callback delegates
		/// <summary>
		/// Public delegate fields, so assigning one with = replaces any earlier handler.
		/// </summary>
		public Action<Zu3DProject> ProjectLoaded;
    public Action<string> ProjectLoadingFailed;
    public Action ProjectLoadingCancelled;
    #endregion

    }
    #endregion

    #region Suported media file exts
    /// <summary>
    /// Entries are lowercase and have no leading dot, unlike the ".gif" check in
    /// UserImportSelectionImage; "3gp" is in both the video and audio lists.
    /// </summary>
    public static List<string> ImageExtensions = new List<string>() { "jpeg", "jpg", "png", "tif", "tiff", "bmp", "gif" };
    public static List<string> VideoExtension = new List<string>() { "mp4", "mov", "avi", "apng", "mpg", "3gp", "wmv" };
    public static List<string> AudioExtension = new List<string>() { "mp3", "wav", "3gp", "aiff", "wma" };


    #endregion
  }
  #endregion
}
