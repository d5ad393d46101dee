/*
 * Tracks one selection on a frame's image and turns pointer input into drawing, moving, resizing,
 * rotating, flipping and committing it. A drawn or wand outline is stored untransformed in
 * preRotPath, and each later edit is folded into AllTransformsForSelection. The visible path and
 * the handles are rebuilt from those two. The mouse entry points dispatch to Try/Update/Stop
 * methods, and the first real change of a gesture saves undo state and has the frame cut the
 * pixels into its selection image. Committing passes the reference path and the matrix, combined
 * with the shared static display transform, to the frame and to callbacks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using BrataTia;
using PointF = BrataTia.PointF;

namespace BeldaRex
{
	public class ZuSelectionController {
		/// <summary>
		/// Shared by every controller instance and passed unchanged to the frame's MagicWandSelect
		/// as a 0–255 byte.
		/// </summary>
		public static byte magicWandTolerance = 50;

		AnimationFrame ActivePlaybackFrame = null;
		Zu3DProject.ImageType editImageType = Zu3DProject.ImageType.Artwork;

		bool ignoreNextReset = false;

		public ZuSelectionController (AnimationFrame forFrame, Zu3DProject.ImageType imageType) {
			ActivePlaybackFrame = forFrame;
			editImageType = imageType;
		}

		/// <summary>
		/// Maps the byte onto 0..1: a value of 0.5 is stored as (byte)127.5 = 127 and reads back as
		/// 127/255 ≈ 0.498. The setter expects input in 0..1.
		/// </summary>
		public static double MagicWandTolerance {
			get { return magicWandTolerance / 255f;}
			set { magicWandTolerance = (byte)((255.0)*value); }
		}

		public static byte MagicWandToleranceByte {
			get { return magicWandTolerance; }
			set { magicWandTolerance = value; }
		}

		/// <summary>
		/// Returns -1 when no frame is attached.
		/// </summary>
		public int CurrentFrameID {
			get {
				int currentFrameID = -1;
				if (ActivePlaybackFrame != null)
					currentFrameID = ActivePlaybackFrame.FrameID;
				return currentFrameID;
			}
		}

		/// <summary>
		/// One-shot flag: only the next Reset call skips its commit, and that call clears the flag
		/// again.
		/// </summary>
		public void IgnoreNextReset () {
			ignoreNextReset = true;
		}

		/// <summary>
		/// Commits the current selection when the new frame is null, or when both frames exist and
		/// their ids differ. A switch from no frame to a frame commits nothing. The flag is
		/// consumed on every call. The frame and image type are replaced whether or not a commit
		/// happened.
		/// </summary>
		public void Reset (AnimationFrame frm, Zu3DProject.ImageType imageType) {
			bool ignoreResetThisTime = ignoreNextReset;
			ignoreNextReset = false;

			if (!ignoreResetThisTime) {
				if (frm == null || (ActivePlaybackFrame != null && frm.FrameID != ActivePlaybackFrame.FrameID)) {
					ClearAndCommitSelection ();
				}
			}
			editImageType = imageType;
			ActivePlaybackFrame = frm;
		}

		// SELECTION
		bool _transformModeEnabled = false;
		/// <summary>
		/// Turning the mode on is refused while no area is selected: the field snaps back to false
		/// and no event fires. Turning it off from true clears the rotation start angle and the
		/// frame's pre-rotation image. The change event fires only on a real transition.
		/// </summary>
		public bool TransformModeEnabled {
			get { return _transformModeEnabled; }
			set {
				bool oldState = _transformModeEnabled;
				_transformModeEnabled = value;
				if (_transformModeEnabled) {
					if (!bAreaSelected) {
						_transformModeEnabled = false;
						return;
					}
				} else {
					// Already off, so the rotation state is left alone and no event is raised.
					if (oldState == value) {
						return;
					}
					// reset rotation
					RotateStartAngle = -1;
					if (ActivePlaybackFrame != null) {
						ActivePlaybackFrame.ClearPreRotImag();
					}
				}
				if (oldState != value) {
					if (SelectionTransformModeChanged != null) {
						SelectionTransformModeChanged (value);
					}
				}
			}
		}
		/// <summary>
		/// Starts as a no-op delegate, but callers may assign null to it, so the setter still
		/// null-checks before invoking.
		/// </summary>
		public System.Action<bool> SelectionTransformModeChanged = (a) => { };

		/// <summary>
		/// Receives a copy of the untransformed path and a copy of the accumulated matrix
		/// multiplied by the current display transforms.
		/// </summary>
		public System.Action<ZuPath, ZuMatrix> SelectionCommitted;

		bool bDrawingSelectionArea = false;
		public bool DrawingSelectionArea {
			get { return bDrawingSelectionArea; }
		}	

		bool _bAreaSelected = false;
		/// <summary>
		/// The getter forces the stored flag to false whenever SelectionDrawingPath yields null.
		/// Clearing the path therefore also ends "area selected" without a separate assignment.
		/// </summary>
		bool bAreaSelected {
			get {
				if (SelectionDrawingPath == null) {
					_bAreaSelected = false;
				}
				return _bAreaSelected;
			}
			set { _bAreaSelected = value; }
		}

		/// <summary>
		/// Reading bAreaSelected already reads SelectionDrawingPath, so the second check only
		/// repeats it; while drawing, each read rebuilds the path.
		/// </summary>
		public bool AreaSelected {
			get {
				return bAreaSelected && SelectionDrawingPath != null;
			}
		}
		
		/// <summary>
		/// Lasso vertices in pointer order, from the press point onward; SelectionDrawingPath joins
		/// them into a closed polygon.
		/// </summary>
		List <PointF>	LassoSelectionPoints = new List<PointF>();
		/// <summary>
		/// Every finished move, rotation, resize and flip is folded in here. It maps preRotPath
		/// onto where the selection currently sits. It is reset to identity for each new selection.
		/// </summary>
		ZuMatrix		AllTransformsForSelection = new ZuMatrix();
		
		/// <summary>
		/// Opposite corners of the rectangle being dragged, in any order; the path getter
		/// normalises them.
		/// </summary>
		PointF selectionRectStart;
		PointF selectionRectEnd;
		// --
		DrawingSelectionMode currentSelectionMode;
		
		
		public System.Action<bool, string> SaveStateForUndo = (a,b) => { };
		public System.Action ImageModified;
		public System.Action AboutToModifyImage;

		/// <summary>
		/// Scales captured by the last DrawSelectionOutline. SetupResizeRects uses
		/// lastDrwnThisScale to size the handles, so handle size follows the most recent draw.
		/// </summary>
		double lastDrwnBaseScale = 1.0;
		double lastDrwnThisScale = 1.0;
		/// <summary>
		/// ptMoveSelection is the press point of a move or pivot drag. ptLastMovedAmount is the
		/// total offset of the move in progress.
		/// </summary>
		PointF ptMoveSelection = PointF.Empty;
		PointF ptLastMovedAmount = PointF.Empty;
		
		/// <summary>
		/// -1 marks "no rotation start angle recorded". It is set by TryStartRotatingSelection and
		/// cleared by StopRotatingSelection or by leaving transform mode.
		/// </summary>
		double RotateStartAngle = -1;

		/// <summary>
		/// Pivot stored as fractions of preRotPath's bounds, so it follows later transforms; 0.5,
		/// 0.5 is the centre.
		/// </summary>
		double pivXpercent = 0.5;
		double pivYpercent = 0.5;
		
		/// <summary>
		/// Set when pixels are cut out of the frame image; SaveImageIfModified commits and clears
		/// it.
		/// </summary>
		bool imageModified = false;

		// Selection Path
		ZuPath _seldrawingPath;
		
		/// <summary>
		/// Wrapper around _seldrawingPath that refreshes _selectionDrawingRect from the path's
		/// bounds on every set of a non-null path and on every get. It empties the rect on a get
		/// while null.
		/// </summary>
		ZuPath _selectionDrawingPath {
			set {
				_seldrawingPath = value;
				if (_seldrawingPath != null) {
					_selectionDrawingRect = _seldrawingPath.GetBounds ();
				}
			}
			get {
				if (_seldrawingPath != null) {
					_selectionDrawingRect = _seldrawingPath.GetBounds();
				} else {
					_selectionDrawingRect = RectangleF.Empty;
				}
				return _seldrawingPath;
			}
		}

		/// <summary>
		/// While a selection is being drawn, every read disposes the previous path and builds a new
		/// one from the rectangle corners or lasso points. Otherwise it returns the stored path,
		/// closing its figure first. A lasso with no points yields null.
		/// </summary>
		public ZuPath SelectionDrawingPath {
			get {				
				if (DrawingSelectionArea) {
					if (_selectionDrawingPath != null) {
						_selectionDrawingPath.Dispose ();
						_selectionDrawingPath = null;
					}
					
					switch (currentSelectionMode) {
						
						case DrawingSelectionMode.Rectangle:
							// Min and Abs let the drag go in any direction: start (100,80) and end
							// (40,20) give x 40, y 20, w 60, h 60.
							double x = Math.Min(selectionRectStart.X, selectionRectEnd.X);
							double y = Math.Min(selectionRectStart.Y, selectionRectEnd.Y);
							double w = Math.Abs(selectionRectEnd.X - selectionRectStart.X);
							double h = Math.Abs(selectionRectEnd.Y - selectionRectStart.Y);
							_selectionDrawingPath = new ZuPath( new RectangleF(x, y, w, h ) );
							_selectionDrawingPath.CloseFigure ();
							break;
						
						case DrawingSelectionMode.Lasso:
							if (LassoSelectionPoints.Count > 0) {
								// The path starts at the first point and AddLines also includes
								// that point, so the outline begins and ends on the press position
								// before CloseFigure.
								_selectionDrawingPath = new ZuPath( LassoSelectionPoints[ 0 ] );
								_selectionDrawingPath.AddLines(LassoSelectionPoints.ToArray() );
								_selectionDrawingPath.CloseFigure ();
							}
							break;
					}
				} else {
					if(_selectionDrawingPath != null)
						_selectionDrawingPath.CloseFigure ();
				}
				return _selectionDrawingPath;
			}
		}
		
		RectangleF _selectionDrawingRect = RectangleF.Empty;
		/// <summary>
		/// Cached bounds of the current selection path. They are refreshed only through the
		/// _selectionDrawingPath accessors and ApplyMatrixToSelection.
		/// </summary>
		public RectangleF SelectionDrawingRect
		{
			get { return _selectionDrawingRect; }
		}
		
		void DrawRotationIcons( BrataTiaContext g ) {
		}
		
		/// <summary>
		/// Hit areas for the four rotation icons, rebuilt on each transform-mode draw.
		/// MouseOverRotateArea treats any of them being null as "not over".
		/// </summary>
		ZuRotatableRect rRotTL;
		ZuRotatableRect rRotTR;
		ZuRotatableRect rRotBR;
		ZuRotatableRect rRotBL;
		/// <summary>
		/// Uses the midpoint of the TL–BR diagonal as the centre, so each corner's icon is placed
		/// and turned relative to it.
		/// </summary>
		void DrawRotationIcons3( BrataTiaContext g, double imgScale, double baseScale, PointF pos ) {
			PointF midPoint = GetMidPointOfLine( transformBounds.TL, transformBounds.BR );
			DrawRotateArrows( transformBounds.TL, midPoint, g, imgScale, baseScale, ref rRotTL, pos );
			DrawRotateArrows( transformBounds.TR, midPoint, g, imgScale, baseScale, ref rRotTR, pos );
			DrawRotateArrows( transformBounds.BR, midPoint, g, imgScale, baseScale, ref rRotBR, pos );
			DrawRotateArrows( transformBounds.BL, midPoint, g, imgScale, baseScale, ref rRotBL, pos );
		}

		/// <summary>
		/// Pushes the icon outward from the corner, away from the centre, by 10 times a direction
		/// normalised by the larger axis distance times baseScale. For corner (0,0), centre
		/// (100,50) and baseScale 1: midDist is 100, the direction is (1,0.5), and the icon sits at
		/// (-10,-5).
		/// </summary>
		void DrawRotateArrows( PointF cornerPoint, PointF midPoint, BrataTiaContext g, double imgScale, double baseScale, ref ZuRotatableRect rrToSet, PointF pos ) {

			PointF sizingPoint = cornerPoint;
			double midDist = Math.Max( Math.Abs( midPoint.X -  sizingPoint.X ), Math.Abs( midPoint.Y - sizingPoint.Y ) )*(double)baseScale;
			SizeF distVect = new SizeF( ( midPoint.X - sizingPoint.X ) / midDist, ( midPoint.Y - sizingPoint.Y ) / midDist );

			PointF drawingPoint = new PointF( sizingPoint.X - distVect.Width*10, sizingPoint.Y - distVect.Height*10 );
			// Full-circle angle (0..2π) of the centre-to-corner line; it turns the icon.
			double angleOfIcon = GetAngleOfLine ( midPoint, sizingPoint, false );

			SizeF rotArrowHalfSize = (SizeF)LocalizeTools.RotateArrow.RetinaSize;

			// position rectangles...
			RectangleF ptRect = new RectangleF( drawingPoint.X, drawingPoint.Y, rotArrowHalfSize.Width, rotArrowHalfSize.Height );

			// Built as a translate to drawingPoint's origin, a scale by imgScale, a rotation by
			// the line angle minus 45°, and a translate back. Icon and hit area share this matrix.
			ZuMatrix rotMat = new ZuMatrix ();
			rotMat.Translate (-drawingPoint.X, -drawingPoint.Y);
			rotMat.Scale (imgScale, imgScale);
			rotMat.Rotate (angleOfIcon - Math.PI / 4.0);
			rotMat.Translate (drawingPoint.X, drawingPoint.Y);

			// The hit area is the icon rectangle after Inflate(30,30), transformed like the icon,
			// so it tracks the drawn arrow and is easier to hit than the icon alone.
			RectangleF ex = ptRect;
			ex.Inflate (30.0,30.0);

			rrToSet = new ZuRotatableRect ( ex );
			rrToSet.Transform (rotMat);

			g.SaveState ();
			g.ApplyMatrix (rotMat);
			// The yellow variant is drawn while the pointer is inside the hit area.
			if (rrToSet.Contains (pos)) {
				g.DrawImage( LocalizeTools.RotateArrowYellow, ptRect , false, true );
			}
			else {
				g.DrawImage( LocalizeTools.RotateArrow, ptRect , false, true );
			}
			g.RestoreState ();
		}

		/// <summary>
		/// Keeps the centre fixed while scaling: (10,10,100,50) at 0.5 gives width 50 and height
		/// 25, at x = (100−50)/2+10 = 35 and y = (50−25)/2+10 = 22.5.
		/// </summary>
		RectangleF scaleRectAboutCentre( RectangleF rect, double scale ) {
			double newW = rect.Width*scale;
			double newH = rect.Height*scale;
			double newX = (rect.Width - newW)/2.0 + rect.X;
			double newY = (rect.Height - newH)/2.0 + rect.Y;
			return new RectangleF( newX, newY, newW, newH );
		}
		
		/// <summary>
		/// The visible-area diagonal divided by this gives the base drawing scale; a 1200×900 view
		/// has a 1500 diagonal, so the base scale is 1.0.
		/// </summary>
		public const double BASE_WIDTH = 1500.0;
		
		/// <summary>
		/// Rescales the stored paths and bounds by new/old display size, for example 800→1600 wide
		/// gives 2.0. The old size must be non-zero. When a selection path exists, preRotPath and
		/// transformBounds must also exist.
		/// </summary>
		public void ScaleSelectionPath( SizeF oldDisplaySize, SizeF newDisplaySize ) {
			double imageWidthRatio = newDisplaySize.Width / oldDisplaySize.Width;
			double imageHeightRatio = newDisplaySize.Height / oldDisplaySize.Height;
			
			if (_seldrawingPath != null) {
				
				ZuMatrix sPathMat = new ZuMatrix ();
				sPathMat.Scale (imageWidthRatio, imageHeightRatio);
			
				preRotPath.Transform (sPathMat);
				_seldrawingPath.Transform (sPathMat);
				transformBounds.Transform (sPathMat);
				// The handles are rebuilt because they are derived from transformBounds.
				SetupResizeRects();
				sPathMat.Dispose ();
			}
		}

		/// <summary>
		/// Cycles 10, 9 … 1 and then wraps back to 10; starting from 0, the first call goes to -1
		/// and becomes 10.
		/// </summary>
		int outLineTicker = 0;
		/// <summary>
		/// Draw order is the selection image (under the live transforms), then the white outline,
		/// then the handles and rotation icons in transform mode, and finally the pivot dot. The
		/// scales computed first feed stroke widths and SetupResizeRects.
		/// </summary>
		public void DrawSelectionOutline( BrataTiaContext g, double zoomScale, PointF p) {
			if(SelectionDrawingPath == null )
				return;
			
			if( !SelectionDrawingPath.isValid)
				return;
			
			if( SelectionDrawingPath.isEmpty )
				return;
			
			double visibleAreaWidth = g.VisibleRect.Width;
			double visibleAreaHeight = g.VisibleRect.Height;

			// For a 1200×900 view at zoomScale 2: base scale 1.0 and this scale 0.5, so the
			// outline is 1.25 wide and the handle radius is 12.5.
			lastDrwnBaseScale = Math.Sqrt (visibleAreaWidth * visibleAreaWidth + visibleAreaHeight * visibleAreaHeight) / BASE_WIDTH;
			lastDrwnThisScale = lastDrwnBaseScale * (1.0/zoomScale);
			
			// Copy taken because the getter may replace the path; the copy is stroked and then
			// disposed.
			ZuPath p_old = SelectionDrawingPath.Copy ();
			
			// The floating image is drawn only once the frame holds a cut-out selection image. It
			// is drawn into preRotPath's bounds, and the matrices carry it to the same place as
			// the outline.
			if (ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage && preRotPath != null ) {
				ZuImage selectionImage = ActivePlaybackFrame.SelectionImage;

				// Outside transform mode only a move in progress gets a live offset, which is
				// applied before the accumulated matrix.
				if (TransformModeEnabled == false) {
					g.SaveState ();
					RectangleF originalPathBoundsPreTransform = preRotPath.GetBounds ();

					if (MovingSelection && selectionHasBeenMoved) {
						g.TranslateTransform (ptLastMovedAmount.X, ptLastMovedAmount.Y);
					}
					g.ApplyMatrix ( AllTransformsForSelection);
					g.DrawImage (selectionImage, originalPathBoundsPreTransform, false, true);
					g.RestoreState ();
				}
				else {
						RectangleF pBounds = preRotPath.GetBounds ();

						g.SaveState ();
						// Live previews: a rotation turns about the pivot by LastRotateAngle
						// around the accumulated transforms, a move adds its offset, and a resize
						// applies pathScaler after the accumulated matrix. None of these are
						// folded into AllTransformsForSelection until the matching Stop method
						// runs.
						if (RotatingSelection && bRotatationHasOccured ) {
							g.TranslateTransform (pivot.X, pivot.Y);
							g.RotateTransform (LastRotateAngle);
							g.TranslateTransform (-pivot.X, -pivot.Y);
		
							g.ApplyMatrix (AllTransformsForSelection);
						}
						else if (MovingSelection && selectionHasBeenMoved ) {

							g.TranslateTransform (ptLastMovedAmount.X, ptLastMovedAmount.Y);
							g.ApplyMatrix (AllTransformsForSelection);
						}
						else if (ResizingSelection && pathScaler != null && bSelectionHasBeenResized) {
							g.ApplyMatrix ( AllTransformsForSelection );
							g.ApplyMatrix ( pathScaler );
						}
						else {
							g.ApplyMatrix ( AllTransformsForSelection );
						}
						g.DrawImage (selectionImage, pBounds, false, true);
						g.RestoreState ();
				}
			}
			// Width scaled by lastDrwnThisScale, so zooming in gives a thinner line in image
			// units.
			g.StrokePath (ZuColor.White, 2.5 * lastDrwnThisScale, p_old);
			p_old.Dispose ();
			
			// A handle is highlighted while the pointer is over it or while it is the handle being
			// dragged.
			if (TransformModeEnabled) {
				
				using (ZuColor highlightSelectionRectColor = new ZuColor( 198, 255, 0, 0 )) {
					DrawResizeRect( g, TL, highlightSelectionRectColor, lastDrwnThisScale, (TL.Contains(p) || currentResizeMode == ResizeModes.NW));
					DrawResizeRect( g, TC, highlightSelectionRectColor, lastDrwnThisScale, (TC.Contains(p) || currentResizeMode == ResizeModes.N ));
					DrawResizeRect( g, TR, highlightSelectionRectColor, lastDrwnThisScale, (TR.Contains(p) || currentResizeMode == ResizeModes.NE));
					DrawResizeRect( g, RC, highlightSelectionRectColor, lastDrwnThisScale, (RC.Contains(p) || currentResizeMode == ResizeModes.E ));
					DrawResizeRect( g, BR, highlightSelectionRectColor, lastDrwnThisScale, (BR.Contains(p) || currentResizeMode == ResizeModes.SE));
					DrawResizeRect( g, BC, highlightSelectionRectColor, lastDrwnThisScale, (BC.Contains(p) || currentResizeMode == ResizeModes.S ));
					DrawResizeRect( g, BL, highlightSelectionRectColor, lastDrwnThisScale, (BL.Contains(p) || currentResizeMode == ResizeModes.SW));
					DrawResizeRect( g, LC, highlightSelectionRectColor, lastDrwnThisScale, (LC.Contains(p) || currentResizeMode == ResizeModes.W ));
				}
				// rotation
				DrawRotationIcons3( g, lastDrwnThisScale, lastDrwnBaseScale, p );
			} 
			
			// The pivot dot (10×10, centred) is shown only when no resize, move or drawing is in
			// progress.
			if( currentResizeMode == ResizeModes.None && !bMovingSelection && !bDrawingSelectionArea) {
				g.FillCircle(ZuColor.Blue, new RectangleF (pivot.X-5, pivot.Y-5, 10, 10));
			}
		}
		 
		/// <summary>
		/// Highlight overrides the colour with yellow. Handles under 1 unit wide or tall are not
		/// drawn.
		/// </summary>
		void DrawResizeRect( BrataTiaContext g, RectangleF R, ZuColor b, double scale, Boolean highlight ) {
			
			if (highlight) {
				b = ZuColor.Yellow;
			}
			
			if( R.Width < 1.0 || R.Height < 1.0 )
				return;
			
			
			g.SaveState ();
			g.TranslateTransform( R.X + R.Width/2, R.Y + R.Height/2 );
			g.TranslateTransform( -R.X - R.Width/2, -R.Y - R.Height/2 );
			g.FillCircle(b, R);
			g.RestoreState ();
		}
		
		public void UpdateOutlineTicker() {
			outLineTicker--;
			if (outLineTicker <= 0) {
				outLineTicker = 10;
			}
		}
		
		/// <summary>
		/// RestoreTransformSettings starts by removing the current selection, so whatever is active
		/// is discarded rather than committed.
		/// </summary>
		public void RestoreTransformSettingsForDrawingLayerCopy() {
			RestoreTransformSettings (tmpSelectionStateInfo);
		}

		SelectionStateInfo tmpSelectionStateInfo;
		/// <summary>
		/// The path and matrix are copied so later edits don't change the snapshot. The selection
		/// image is taken from the frame only for non-Artwork image types.
		/// </summary>
		SelectionStateInfo SaveTransformSettings(Zu3DProject.ImageType imgType, bool storeImages) {
			// This function is resonsible for saving the data that uniquely represents the selection and any transforms being made to it
			SelectionStateInfo selInfo = default(SelectionStateInfo);

			if (preRotPath != null)
				selInfo.unTransformedSelectionPath = preRotPath.Copy();
			if (AllTransformsForSelection != null)
				selInfo.AllTransforms = AllTransformsForSelection.Copy ();
			selInfo.areaSelected = bAreaSelected;
			selInfo.transformModeEnabled = TransformModeEnabled;
			
			selInfo.imgType = imgType;
			if (imgType != Zu3DProject.ImageType.Artwork) {
				if (ActivePlaybackFrame != null && ActivePlaybackFrame.SelectionImage != null)
					selInfo.selectionImage = ActivePlaybackFrame.SelectionImage;
			}
			return selInfo;
		}
		
		/// <summary>
		/// First wipes the current selection through RemoveSelection. It then rebuilds preRotPath,
		/// the visible path, the bounds and the matrix from copies, so the snapshot stays reusable.
		/// The matrix is re-applied when an area was selected, and the frame's selection image is
		/// restored for non-Artwork types.
		/// </summary>
		void RestoreTransformSettings(SelectionStateInfo thisStateInfo) {
			RemoveSelection ();

			if (thisStateInfo.unTransformedSelectionPath != null)
				preRotPath = thisStateInfo.unTransformedSelectionPath.Copy ();
			else
				preRotPath = null;
			
			// With no stored path this leaves the path and transformBounds null, so nothing is
			// drawn and ApplyMatrixToSelection does nothing.
			ResetSelectionPathToPreTransform();
			if(thisStateInfo.AllTransforms != null )
				AllTransformsForSelection = thisStateInfo.AllTransforms.Copy ();
			bAreaSelected = thisStateInfo.areaSelected;
			if (bAreaSelected && thisStateInfo.unTransformedSelectionPath != null) {
				ApplyMatrixToSelection (AllTransformsForSelection);
			}
			
			// Set through the field, so the setter's area check and SelectionTransformModeChanged
			// are both bypassed.
			_transformModeEnabled = thisStateInfo.transformModeEnabled;
			
			if (thisStateInfo.imgType != Zu3DProject.ImageType.Artwork) {
				if (thisStateInfo.selectionImage != null && ActivePlaybackFrame != null) {
					ActivePlaybackFrame.SetSelectionImage (thisStateInfo.selectionImage, thisStateInfo.imgType);
				}
			}
		}
		
		/// <summary>
		/// Value type: copies of a snapshot share the same path, matrix and image objects. Dispose
		/// on one copy releases them for all copies but nulls only that copy's fields.
		/// </summary>
		struct SelectionStateInfo
		{
			public ZuPath unTransformedSelectionPath;
			public ZuMatrix AllTransforms;
			public bool areaSelected;
			public bool transformModeEnabled;
			public ZuImage selectionImage;
			public Zu3DProject.ImageType imgType;

			public void Dispose() {
				if (unTransformedSelectionPath != null) {
					unTransformedSelectionPath.Dispose ();
					unTransformedSelectionPath = null;
				}
				if (AllTransforms != null) {
					AllTransforms.Dispose ();
				}
				AllTransforms = null;
				if (selectionImage != null) {
					selectionImage.Dispose ();
					selectionImage = null;
				}
			}
		}

		public bool MovingSelection {
			get { return bMovingSelection; }
		}

		public bool RotatingSelection {
			get { return bRotatingSelection; }
		}

		/// <summary>
		/// Shared by all instances under a lock. The getter hands out a copy and the setter stores
		/// a copy, so no caller holds the shared matrix itself.
		/// </summary>
		static ZuMatrix currentImageDisplayTransforms = new ZuMatrix();
		static object curImgLocker = new object ();
		public static ZuMatrix CurrentImageDisplayTransforms {
			get {
				ZuMatrix lmat = new ZuMatrix ();
				lock (curImgLocker) {
					lmat = currentImageDisplayTransforms.Copy ();
				}
				return lmat;
			}
			set {
				lock (curImgLocker) {
					currentImageDisplayTransforms = value.Copy ();
				}
			}
		}

		/// <summary>
		/// Transforms the given path in place and returns it; every caller passes a copy.
		/// </summary>
		ZuPath getPathTransformedToCurrentImage (ZuPath p) {
			p.Transform (CurrentImageDisplayTransforms);
			return p;
		}

		/// <summary>
		/// With prepend false, m itself is multiplied by the display transforms and returned. With
		/// prepend true, m is untouched and a new matrix is built from the display transforms
		/// multiplied by m and then by their inverse.
		/// </summary>
		ZuMatrix getMatrixTransformedToCurrentImageDisplay (ZuMatrix m, bool prepend = false) {
			if (prepend == false) {
				m.Multiply (CurrentImageDisplayTransforms);
				return m;
			} else {
				ZuMatrix returnVal = CurrentImageDisplayTransforms.Copy ();
				ZuMatrix matCopy = CurrentImageDisplayTransforms.Copy ();
				returnVal.Multiply (m);
				returnVal.Multiply (matCopy.Invert ());
				return returnVal;
			}
		}

		/// <summary>
		/// Works only when there is a frame and a path and the frame does not yet hold a selection
		/// image. Repeat calls within one gesture therefore do nothing once the pixels are out. The
		/// path is mapped to image coordinates before CutSelection. Returns true only when a cut
		/// happened.
		/// </summary>
		public bool ExtractCurrentSelectionFromImage(bool commitToDisk = true) {
			if (ActivePlaybackFrame != null && SelectionDrawingPath != null && ActivePlaybackFrame.HasSelectionImage == false) {
				ZuPath pathToPass = getPathTransformedToCurrentImage(SelectionDrawingPath.Copy());
				ActivePlaybackFrame.CutSelection (pathToPass, editImageType, commitToDisk);

				imageModified = true;

				if (ImageModified != null)
					ImageModified.Invoke ();
				if (AboutToModifyImage != null)
					AboutToModifyImage.Invoke ();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only records the press. For a lasso, the point list is restarted with this position.
		/// </summary>
		public void SelectionDrawingMouseDown (PointF pos, DrawingSelectionMode selMode) {
			selectionRectStart = pos;
			// not immediately doing a selection drawing on mouse down
			// because we come in here when flicking

			// lasso is fine because there is a minimum distance between lasso path points.
			if (selMode == DrawingSelectionMode.Lasso) {
				LassoSelectionPoints.Clear();
				LassoSelectionPoints.Add(pos);
			}
		}
		
		/// <summary>
		/// Drawing begins only once the pointer is more than 10 units (Euclidean) from the press:
		/// from (0,0), (6,8) is exactly 10 and does not start it, while (6,9) at ≈10.8 does.
		/// Starting saves undo state and drops any previous path.
		/// </summary>
		public void TryStartSelectionDrawing( PointF pos, DrawingSelectionMode selMode ) {
			if (Math.Sqrt (Math.Pow (selectionRectStart.X - pos.X, 2) + Math.Pow (selectionRectStart.Y - pos.Y, 2)) > 10) {
				SaveStateForUndo(false, LocalizeTools.GetString("urDrawSelection") );
				selectionRectEnd = pos;
				bDrawingSelectionArea = true;
				currentSelectionMode = selMode;
				if( _selectionDrawingPath != null ) {
					_selectionDrawingPath.Dispose();
					_selectionDrawingPath = null;
				}
				
				if (selMode == DrawingSelectionMode.Lasso) {
					LassoSelectionPoints.Add (pos);
				}
			}
		}
		
		/// <summary>
		/// Rectangles just move their end corner; lassos gain a vertex per move, and the path is
		/// rebuilt from them on the next read.
		/// </summary>
		public void UpdateSelectionDrawing(  PointF pos ) {
			if (bDrawingSelectionArea) {
				switch (currentSelectionMode) {
					
					case DrawingSelectionMode.Rectangle:
						selectionRectEnd = pos;
						break;
					
					case DrawingSelectionMode.Lasso:
						LassoSelectionPoints.Add( pos );
						break;
				}
			}
		}

		/// <summary>
		/// The drawing flag is cleared before InitForNewSelection. From then on,
		/// SelectionDrawingPath returns the stored path instead of rebuilding it. Returns null when
		/// no drawing was in progress.
		/// </summary>
		public ZuPath StopDrawingSelection( PointF pos ) {
			if (bDrawingSelectionArea) {
				bDrawingSelectionArea = false;
				switch (currentSelectionMode) {
					
					case DrawingSelectionMode.Rectangle:
						selectionRectEnd = pos;
						break;
					
					
					case DrawingSelectionMode.Lasso:
						LassoSelectionPoints.Add( pos );
						break;
				}

				InitForNewSelection();

				return SelectionDrawingPath;
			}
			return null;
		}

		/// <summary>
		/// Turns a finished outline into the active selection. It marks the area selected, resets
		/// the matrix to identity, and keeps a copy of the path as preRotPath, the reference for
		/// all later transforms. It builds transformBounds and the handles and then enables
		/// transform mode. The area flag must be set first, or the TransformModeEnabled setter
		/// refuses.
		/// </summary>
		void InitForNewSelection() {

			if (SelectionDrawingPath != null) {
				if (AboutToModifyImage != null)
					AboutToModifyImage.Invoke ();
				
				bDrawingSelectionArea = false;
				bAreaSelected = true;
			} 
			
			// For example a lasso with no points: nothing to initialise.
			if (_selectionDrawingPath == null)
				return;
			
			if (AllTransformsForSelection == null) {
				AllTransformsForSelection = new ZuMatrix ();
			}
			AllTransformsForSelection.Reset ();
			
			if (preRotPath != null) {
				preRotPath.Dispose ();
				preRotPath = null;
			}
			preRotPath = _seldrawingPath.Copy ();
			RectangleF pathBounds = preRotPath.GetBounds ();
			
			transformBounds = new ZuRotatableRect (pathBounds);
			SetupResizeRects ();
			TransformModeEnabled = true;

			// Cleared for every new selection; PasteSelection sets it again after calling
			// SetSelectionPath.
			selectionSetFromPaste = false;
		}

		/// <summary>
		/// None means no resize drag; ResizingSelection is derived from it.
		/// </summary>
		ResizeModes currentResizeMode = ResizeModes.None;

		bool bMovingSelection = false;
		bool bMouseDownOnSelection = false;

		bool bRotatingSelection = false;
		bool bRotatationHasOccured = false;

		/// <summary>
		/// preRotPath is the selection outline before any transform. transformBounds is a rotatable
		/// rectangle that follows the transformed selection and positions the handles and rotation
		/// icons.
		/// </summary>
		ZuPath preRotPath;
		ZuRotatableRect transformBounds;

		/// <summary>
		/// Records the press point used by the move and pivot thresholds. Only Shift alone (an
		/// exact comparison, not a flag test) moves the pivot.
		/// </summary>
		public void MouseDownOnSelection( PointF pos ) {
			bMouseDownOnSelection = true;
			ptMoveSelection = pos;

			if (Keyboard.Modifiers == ModifierKeys.Shift) {
				
				setPivot (pos);
			}
		}

		/// <summary>
		/// Maps the point back through the inverse of the accumulated transforms and stores it as
		/// fractions of preRotPath's bounds. With bounds (100,100,200,100) and identity, (150,125)
		/// gives 0.25 and 0.25. Points outside the bounds give fractions outside 0..1.
		/// </summary>
		void setPivot( PointF pos ) {
			if (preRotPath == null || AllTransformsForSelection == null) {
				return;
			}
			ZuMatrix matInv = AllTransformsForSelection.Copy ().Invert ();
			PointF preTransPos = matInv.TransformPoint (pos);

			RectangleF pathBounds = preRotPath.GetBounds ();
			pivXpercent = (preTransPos.X - pathBounds.X) / pathBounds.Width;
			pivYpercent = (preTransPos.Y - pathBounds.Y) / pathBounds.Height;
		}

		public void MouseUpOnSelection() {
			ptMoveSelection = PointF.Empty;
			bMouseDownOnSelection = false;
		}
		
		/// <summary>
		/// Resize handles are tested before rotation icons, and only in transform mode.
		/// TryStartResizingSelection also sets currentResizeMode to None when the pointer is over
		/// no handle.
		/// </summary>
		public bool TryStartSelectionTransformation(PointF pos) {

			if (TransformModeEnabled) {
				if (TryStartResizingSelection (pos)) {
					return true; // Resize Started
				}
				if (TryStartRotatingSelection (pos)) {
					return true; // Rotate Started
				}
			}
			return false; // Rotate not Started
		}
		
		/// <summary>
		/// Needs a press on the selection and a drag of more than minMovement units. The moved flag
		/// is cleared so the first update saves undo state. NudgeSelection passes 0, so any
		/// non-zero offset starts a move.
		/// </summary>
		public bool TryStartMoveSelection( PointF pos, int minMovement = 5) {
			if (bMouseDownOnSelection &&
				Math.Sqrt(Math.Pow(ptMoveSelection.X-pos.X,2)+Math.Pow(ptMoveSelection.Y-pos.Y,2)) > minMovement) {
				selectionHasBeenMoved = false;
				bMovingSelection = true;
				return true; // Move Started
			}
			return false; // Move not started
		}

		bool bMovingPivot = false;
		/// <summary>
		/// Hit test against a 10×10 square centred on the pivot.
		/// </summary>
		bool MouseOnPivot(PointF pos) {
			PointF pivt = pivot;
			RectangleF rectPivot = new RectangleF ( pivt.X-5.0, pivt.Y-5.0, 10.0, 10.0 );
			if (rectPivot.Contains (pos)) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Tests the press point, not the current position, against the pivot, so a drag counts
		/// only if it began on the pivot.
		/// </summary>
		public bool TryStartMovePivot(PointF pos, int minMovement = 5) {
			if (MouseOnPivot(ptMoveSelection) &&
				Math.Sqrt(Math.Pow(ptMoveSelection.X-pos.X,2)+Math.Pow(ptMoveSelection.Y-pos.Y,2)) > minMovement) {
				bMovingPivot = true;
				return true; // Move Started
			}
			return false; // Move not started
		}

		public bool ResizingSelection {
			get {
				return currentResizeMode != ResizeModes.None;
			}
		}
		/// <summary>
		/// Corners are tested before edge midpoints, so where handles overlap the corner wins.
		/// </summary>
		public ResizeModes MouseOverResizeRect( PointF p ) {
			if (TL.Contains(p))		return ResizeModes.NW;
			else if (TR.Contains(p))return ResizeModes.NE;
			else if (BR.Contains(p))return ResizeModes.SE;
			else if (BL.Contains(p))return ResizeModes.SW;
			else if (TC.Contains(p))return ResizeModes.N;
			else if (BC.Contains(p))return ResizeModes.S;
			else if (LC.Contains(p))return ResizeModes.W;
			else if (RC.Contains(p))return ResizeModes.E;
			return ResizeModes.None;
		}
		
		public bool MouseOverRotateArea(PointF mousePos) {
			if (TransformModeEnabled) {
				if (rRotBL != null && rRotBR != null && rRotTL != null && rRotTR != null) {
					if ((rRotBL.Contains(mousePos) || rRotTL.Contains(mousePos) || 
						rRotTR.Contains(mousePos) || rRotBR.Contains(mousePos))) {
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Recomputed on each read from the stored fractions of preRotPath's bounds, mapped through
		/// the accumulated matrix. Fractions 0.5 on bounds (100,100,200,100) give (200,150) before
		/// transforming. Returns PointF.Empty when there is no selection.
		/// </summary>
		PointF pivot {
			get {
				if (preRotPath != null && AllTransformsForSelection != null) {
					RectangleF r = preRotPath.GetBounds ();
					PointF iPoint = new PointF (r.Width * pivXpercent + r.X, r.Height * pivYpercent + r.Y);
					iPoint = AllTransformsForSelection.TransformPoint (iPoint);
					return iPoint;

				} 
				return PointF.Empty;
			}
		}
		
		/// <summary>
		/// Needs a selected area, no drawing in progress, and the pointer over a rotation icon. The
		/// pointer angle around the pivot is atan(dx/dy), plus π when dy &lt; 0. For example,
		/// (10,10) gives π/4 and (10,−10) gives 3π/4.
		/// </summary>
		public bool TryStartRotatingSelection(PointF mousePos) {
			bRotatationHasOccured = false;
			if (bAreaSelected == false || bDrawingSelectionArea)
				return false;

			if (!MouseOverRotateArea ( mousePos ))
				return false;
			
			RectangleF r = preRotPath.GetBounds();
			double deltaX = mousePos.X - pivot.X;
			double deltaY = mousePos.Y - pivot.Y;
			double angle = Math.Atan(deltaX/deltaY);
			if( deltaY < 0.0 ) {
				angle += Math.PI;
			}
			
			// The start angle is kept from an earlier gesture until StopRotatingSelection or
			// leaving transform mode resets it. LastRotateAngle begins at it.
			if( RotateStartAngle == -1.0 ) {
				RotateStartAngle = angle;
			}
			LastRotateAngle = RotateStartAngle;
			bRotatingSelection = true;
			return true;
		}

		double LastRotateAngle = 0.0;
		/// <summary>
		/// The first update of a gesture saves undo state and cuts the pixels out. Each update then
		/// rebuilds the path from preRotPath plus the accumulated matrix and applies this gesture's
		/// rotation about the pivot on top. LastRotateAngle is folded into the matrix only by
		/// StopRotatingSelection.
		/// </summary>
		public void RotateSelection(PointF mousePos) {
			if (bRotatationHasOccured == false) {
				bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
				SaveStateForUndo (doCommitToDisk, "Rotate Selection");
				if (doCommitToDisk) {
					ExtractCurrentSelectionFromImage (true);
				}
			}
			
			bRotatationHasOccured = true;
			ResetAndApplyTransformations();
			
			RectangleF r = preRotPath.GetBounds();
			double deltaX = mousePos.X - pivot.X;
			double deltaY = mousePos.Y - pivot.Y;
			double angle = Math.Atan(deltaX/deltaY);
			if( deltaY < 0.0 ) {
				angle += Math.PI;
			}
			
			// The angle is wrapped into 0..2π: start 3π/4 with current π/4 gives π/2, and start
			// π/4 with current 3π/4 gives −π/2, which becomes 3π/2.
			double theAngle = RotateStartAngle-angle;
			theAngle = theAngle < 0.0 ? Math.PI*2.0 + theAngle : theAngle;
			theAngle = theAngle > Math.PI*2.0 ? theAngle - Math.PI*2.0 : theAngle;
			
			LastRotateAngle = theAngle;
			ZuMatrix rotMat = new ZuMatrix ();
			rotMat.Translate (-pivot.X, -pivot.Y );
			rotMat.Rotate (LastRotateAngle);
			rotMat.Translate (pivot.X, pivot.Y );
			ApplyMatrixToSelection ( rotMat);
			UpdateOutlineTicker();
		}
		
		/// <summary>
		/// Resets to the untransformed path and re-applies only the finished transforms, discarding
		/// any live gesture offset.
		/// </summary>
		void ResetAndApplyTransformations() {
			ResetSelectionPathToPreTransform();
			ApplyMatrixToSelection( AllTransformsForSelection );
		}

		/// <summary>
		/// Replaces the visible path with a fresh copy of preRotPath and rebuilds transformBounds
		/// from its axis-aligned bounds. Without preRotPath, both stay null.
		/// </summary>
		void ResetSelectionPathToPreTransform() {
			if (_selectionDrawingPath != null) {
				_selectionDrawingPath.Dispose ();
				_selectionDrawingPath = null;
			}
			if (transformBounds != null) {
				transformBounds = null;
			}
			if (preRotPath != null) {
				_selectionDrawingPath = preRotPath.Copy ();
				RectangleF pathBounds = preRotPath.GetBounds ();
				transformBounds = new ZuRotatableRect (pathBounds);
			}
		}
		
		/// <summary>
		/// No-op while transformBounds is null. Otherwise the bounds and the path are transformed
		/// together, and the handles and cached rect are refreshed to match.
		/// </summary>
		void ApplyMatrixToSelection( ZuMatrix mat ) {
			if (transformBounds == null)
				return;
			transformBounds.Transform (mat);
			SetupResizeRects ();
			_selectionDrawingPath.Transform (mat);
			if (_seldrawingPath != null)
				_selectionDrawingRect = _selectionDrawingPath.GetBounds ();
		}
		
		/// <summary>
		/// LastResizeAmounts starts at (0,0) here, and DoScaleCalcs overwrites it on the first
		/// update.
		/// </summary>
		public bool TryStartResizingSelection(PointF mousePos) {
			currentResizeMode = MouseOverResizeRect(mousePos);
			LastResizeAmounts = new SizeF (0, 0);
			LastResizeOrgin = new PointF (0, 0);
			bSelectionHasBeenResized = false;
			return currentResizeMode != ResizeModes.None;
		}

		bool bSelectionHasBeenResized = false;
		SizeF LastResizeAmounts = new SizeF(0,0);
		PointF LastResizeOrgin = new PointF (0, 0);
		ZuMatrix pathScaler;

		/// <summary>
		/// The first update saves undo state and cuts the pixels out. The bounds are mapped by the
		/// accumulated matrix so DoScaleCalcs measures against the on-screen handles. pathScaler is
		/// built in untransformed space, then applied to the untransformed path before the
		/// accumulated matrix, so the scaling happens in the selection's own unrotated frame.
		/// </summary>
		public void UpdateResizngSelection ( PointF mousePos, bool constrain) {
			if (bSelectionHasBeenResized == false) {
				bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
				SaveStateForUndo (doCommitToDisk, "Resize Selection");
				if (doCommitToDisk) {
					ExtractCurrentSelectionFromImage (true);
				}
			}

			if (currentResizeMode == ResizeModes.None) {
				return;
			}
			if (preRotPath == null) {
				return;
			}
			
			ResetSelectionPathToPreTransform();
			transformBounds.Transform( AllTransformsForSelection );
			
			pathScaler = DoScaleCalcs( mousePos, constrain );
			if (transformBounds != null) {
				transformBounds = null;
			}
			RectangleF r = preRotPath.GetBounds ();
			transformBounds = new ZuRotatableRect (r);
			ApplyMatrixToSelection( pathScaler );
			ApplyMatrixToSelection( AllTransformsForSelection );
			bSelectionHasBeenResized = true;
		}
		
		/// <summary>
		/// Midpoint of p1 and p2: (0,0) and (200,100) give (100,50).
		/// </summary>
		PointF GetMidPointOfLine( PointF p1, PointF p2 ) {
			return new PointF( (p2.X - p1.X) /2.0 + p1.X, (p2.Y - p1.Y)/2.0 + p1.Y);
		}

		/// <summary>
		/// The p1 terms cancel, so this returns p2 shifted by (−20,−20).
		/// </summary>
		PointF GeExtendedPointOfLine( PointF p1, PointF p2 ) {
			return new PointF( p2.X - p1.X -20.0 + p1.X, p2.Y - p1.Y - 20.0 + p1.Y);
		}
		
		/// <summary>
		/// For the dragged handle, the pointer offset from the handle's point on the on-screen
		/// bounds is projected along the relevant side and divided by that side's length; 1 is
		/// added. The opposite edge midpoint or corner of the untransformed bounds is the fixed
		/// origin. Constrain averages both factors for corners. LastResizeOrgin keeps the negated
		/// origin for StopResizingSelection.
		/// </summary>
		ZuMatrix DoScaleCalcs( PointF mousePos, bool constrain ) {
			ZuMatrix scaler = new ZuMatrix ();
			RectangleF pathBounds = preRotPath.GetBounds();
			PointF originPoint = new PointF( 0, 0 );
			double scaleX = 1.0, scaleY = 1.0;
			double bUpTLx = 0;
			double bRightTLy = 0;
			if (TL.Y > BL.Y) { bRightTLy = -bRightTLy; }
			if (TL.X > TR.X) { bUpTLx = -bUpTLx; }
			
			switch( currentResizeMode ) {
				case ResizeModes.N:
					mousePos = mousePos.Offset(0, bRightTLy);
					PointF p1 = GetMidPointOfLine( transformBounds.TL, transformBounds.TR );
					scaleY = 1.0+GetScaleRatio( transformBounds.BL, transformBounds.TL, p1, mousePos  );	
					originPoint = GetMidPointOfLine( new PointF( pathBounds.Left, pathBounds.Bottom ), new PointF( pathBounds.Right, pathBounds.Bottom ) );
					break;
				
				case ResizeModes.S:
					mousePos = mousePos.Offset(0, -bRightTLy);
					p1 = GetMidPointOfLine( transformBounds.BL, transformBounds.BR );
					scaleY = 1.0+GetScaleRatio( transformBounds.TL, transformBounds.BL, p1, mousePos );		
					originPoint = GetMidPointOfLine( new PointF( pathBounds.Left, pathBounds.Top ), new PointF( pathBounds.Right, pathBounds.Top ) );
					break;
				
				// With TL (0,0), TR (200,0) and handle point (200,50): a pointer at (250,50) gives
				// ratio 50/200, so scaleX is 1.25. A pointer at (150,50) flips the sign, so scaleX
				// is 0.75. The left edge midpoint stays fixed.
				case ResizeModes.E:
					mousePos = mousePos.Offset(-bUpTLx, 0);
					p1 = GetMidPointOfLine( transformBounds.TR, transformBounds.BR );
					scaleX = 1.0+GetScaleRatio( transformBounds.TL, transformBounds.TR, p1, mousePos );		
					originPoint = GetMidPointOfLine( new PointF( pathBounds.Left, pathBounds.Top ), new PointF( pathBounds.Left, pathBounds.Bottom ) );
					break;
				
				case ResizeModes.W:
					mousePos = mousePos.Offset(bUpTLx, 0);
					p1 = GetMidPointOfLine( transformBounds.TL, transformBounds.BL );
					scaleX = 1.0+GetScaleRatio( transformBounds.TR, transformBounds.TL, p1, mousePos );		
					originPoint = GetMidPointOfLine( new PointF( pathBounds.Right, pathBounds.Top ), new PointF( pathBounds.Right, pathBounds.Bottom ) );
					break;
				
				case ResizeModes.NE:
					mousePos = mousePos.Offset(-bUpTLx, bRightTLy);
					p1 = transformBounds.TR;
					scaleX = 1.0+GetScaleRatio( transformBounds.TL, transformBounds.TR, p1, mousePos );		
					scaleY = 1.0+GetScaleRatio( transformBounds.BL, transformBounds.TL, p1, mousePos );				
					if (constrain) {
						scaleX = scaleY = (scaleY + scaleX)/2.0;
					}
					originPoint = new PointF( pathBounds.Left, pathBounds.Bottom );
					break;
				
				case ResizeModes.NW:
					mousePos = mousePos.Offset(bUpTLx, bRightTLy);
					p1 = transformBounds.TL;
					scaleX = 1.0+GetScaleRatio( transformBounds.TR, transformBounds.TL, p1, mousePos );		
					scaleY = 1.0+GetScaleRatio( transformBounds.BL, transformBounds.TL, p1, mousePos );				
					if (constrain) {
						scaleX = scaleY = (scaleY + scaleX)/2.0;
					}
					originPoint = new PointF( pathBounds.Right, pathBounds.Bottom );
					break;
				
				case ResizeModes.SE:
					mousePos = mousePos.Offset(-bUpTLx, -bRightTLy);
					p1 = transformBounds.BR;
					scaleX = 1.0+GetScaleRatio( transformBounds.BL, transformBounds.BR, p1, mousePos );		
					scaleY = 1.0+GetScaleRatio( transformBounds.TL, transformBounds.BL, p1, mousePos );				
					if (constrain) {
						scaleX = scaleY = (scaleY + scaleX)/2.0;
					}
					originPoint = new PointF( pathBounds.Left, pathBounds.Top );
					break;
				
				case ResizeModes.SW:
					mousePos = mousePos.Offset(bUpTLx, -bRightTLy);
					p1 = transformBounds.BL;
					scaleX = 1.0+GetScaleRatio( transformBounds.BR, transformBounds.BL, p1, mousePos );		
					scaleY = 1.0+GetScaleRatio( transformBounds.TL, transformBounds.BL, p1, mousePos );				
					if (constrain) {
						scaleX = scaleY = (scaleY + scaleX)/2.0;
					}
					originPoint = new PointF( pathBounds.Right, pathBounds.Top );
					break;
			}
			
			LastResizeAmounts = new SizeF(scaleX, scaleY);
			// Translate the origin to zero, scale, translate back, so the origin point itself does
			// not move.
			scaler.Translate(-originPoint.X, -originPoint.Y);
			scaler.Scale( LastResizeAmounts.Width, LastResizeAmounts.Height);
			scaler.Translate(originPoint.X, originPoint.Y);
			LastResizeOrgin = new PointF (-originPoint.X , -originPoint.Y);
			return scaler;
		}
		
		/// <summary>
		/// With local false, the quadrant is restored and a full angle in 0..2π is returned: for
		/// (0,0)→(−1,1), |atan(−1)| = π/4 becomes 3π/4. With local true, the plain atan result is
		/// shifted into 0..2π, so opposite directions such as (1,1) and (−1,−1) both give π/4.
		/// </summary>
		double GetAngleOfLine( PointF point1, PointF point2, Boolean local ) {
			double deltaX = point2.X - point1.X;
			double deltaY = point2.Y - point1.Y;
			
			double theAngle = Math.Atan( deltaY/deltaX );
			
			if (local == false) {
				theAngle = Math.Abs (theAngle);
				if (deltaX < 0 & deltaY >= 0) { theAngle = Math.PI - theAngle; }
				if (deltaX < 0 & deltaY < 0) { theAngle = Math.PI + theAngle; }
				if (deltaX >= 0 & deltaY < 0) { theAngle = 2*Math.PI - theAngle; }
				return theAngle;
			} else {
				if (theAngle < 0.0) {theAngle = 2*Math.PI+theAngle;}
				if (theAngle >= 2*Math.PI) {theAngle = theAngle-2*Math.PI;}
				return theAngle;
			}
		}

		/// <summary>
		/// Projects the pointer's distance from startPos onto the Corner0→Corner1 direction via the
		/// cosine of the angle difference. The sign is set by comparing X coordinates, and the
		/// result is divided by the side length. It returns the fractional size change.
		/// </summary>
		double GetScaleRatio( PointF Corner0, PointF Corner1, PointF startPos, PointF mousePos   ) {
			double pAngle = GetAngleOfLine( Corner0, Corner1, true );
			double mAngle = GetAngleOfLine( mousePos, startPos, true);
			double sAngle = mAngle-pAngle;
			
			double dPoints = Math.Sqrt( Math.Pow(mousePos.Y-startPos.Y,2)+Math.Pow(mousePos.X-startPos.X,2)	);
			double dPointAng = Math.Cos( sAngle ) * dPoints;
			if (Corner0.X > Corner1.X && mousePos.X > startPos.X) {
				dPointAng = -dPointAng;
			} else if (Corner0.X <= Corner1.X && mousePos.X <= startPos.X) {
				dPointAng = -dPointAng;
			}
			double dTransformSize = Math.Sqrt( Math.Pow(Corner0.Y-Corner1.Y,2)+Math.Pow(Corner0.X-Corner1.X,2)	);
			return dPointAng/dTransformSize;
		}
		
		/// <summary>
		/// With no actual rotation, only the flag is cleared and the start angle is kept. Otherwise
		/// the pivot is read once before the matrix changes, because pivot depends on
		/// AllTransformsForSelection. The rotation about it is folded in and the path rebuilt.
		/// </summary>
		public void StopRotatingSelection() {
			if( bRotatingSelection == false ) {
				return;
			}
			bRotatingSelection = false;
			if (bRotatationHasOccured == false) {
				return;
			}
			PointF tmpPivot = pivot;
			AllTransformsForSelection.Translate (-tmpPivot.X, -tmpPivot.Y );
			AllTransformsForSelection.Rotate ( LastRotateAngle);
			AllTransformsForSelection.Translate (tmpPivot.X, tmpPivot.Y );
			ResetSelectionPathToPreTransform();
			ApplyMatrixToSelection ( AllTransformsForSelection );
			RotateStartAngle = -1;
		}
		
		/// <summary>
		/// Rebuilds the last scale about the stored origin and multiplies it with the accumulated
		/// matrix, then replaces that matrix. The amounts are reset to 1 and the visible path
		/// rebuilt from the new matrix.
		/// </summary>
		public void StopResizingSelection() {
			if (currentResizeMode == ResizeModes.None) {
				return;
			}
			currentResizeMode = ResizeModes.None;
			ZuMatrix extraResizing = new ZuMatrix ();

			extraResizing.Translate (LastResizeOrgin.X, LastResizeOrgin.Y);
			extraResizing.Scale( LastResizeAmounts.Width, LastResizeAmounts.Height);
			extraResizing.Translate (-LastResizeOrgin.X, -LastResizeOrgin.Y);
			extraResizing.Multiply (AllTransformsForSelection);
			AllTransformsForSelection = extraResizing;
			LastResizeAmounts = new SizeF (1, 1);
			LastResizeOrgin = new PointF (0, 0);
			ResetAndApplyTransformations();
			bSelectionHasBeenResized = false;
		}

		/// <summary>
		/// Replays a full press, move and release from the centre of transformBounds, offset by
		/// pos, with a zero threshold. A (1,0) nudge moves one unit right and records undo like a
		/// drag. A zero offset does not start a move. transformBounds must exist.
		/// </summary>
		public void NudgeSelection(PointF pos) {
			PointF mid = GetMidPointOfLine (transformBounds.TL, transformBounds.BR);
			MouseDownOnSelection (mid);
			TryStartMoveSelection (mid.Offset (pos.X, pos.Y), 0);
			UpdateMovingSelection (mid.Offset (pos.X, pos.Y));
			StopMovingSelection ();
			MouseUpOnSelection ();
		}

		bool selectionHasBeenMoved = false;
		/// <summary>
		/// The first update saves undo state and cuts the pixels out. In transform mode the path is
		/// rebuilt and the total offset from the press is applied. Otherwise the path is not
		/// rebuilt, so only the step since the last update is applied. For a press at (10,10) then
		/// (15,10) and (18,10): steps of 5 then 3, versus totals of 5 then 8.
		/// </summary>
		public void UpdateMovingSelection( PointF pos ) {
			if (bMovingSelection) {
				if (selectionHasBeenMoved == false) {
					bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
					SaveStateForUndo (doCommitToDisk, "Move Selection");
					if (doCommitToDisk) {
						ExtractCurrentSelectionFromImage (true);
					}
				}
				ZuMatrix movingMat = new ZuMatrix ();
				if (TransformModeEnabled) {
					ResetAndApplyTransformations ();
					movingMat.Translate (pos.X - ptMoveSelection.X, pos.Y - ptMoveSelection.Y);
					ApplyMatrixToSelection ( movingMat);
				}
				else {
					movingMat.Translate (pos.X - ptMoveSelection.X - ptLastMovedAmount.X, pos.Y - ptMoveSelection.Y - ptLastMovedAmount.Y);
					ApplyMatrixToSelection( movingMat );
				}
				movingMat.Dispose ();
				
				ptLastMovedAmount = new PointF( pos.X - ptMoveSelection.X, pos.Y - ptMoveSelection.Y );
				selectionHasBeenMoved = true;
			}
		}

		public void UpdateMovingPivot( PointF pos ) {
			if (bMovingPivot) {
				setPivot (pos);
			}
		}

		/// <summary>
		/// Commits pixel changes made by a cut once and clears the flag, so a second call does
		/// nothing.
		/// </summary>
		void SaveImageIfModified() {
			if (imageModified && ActivePlaybackFrame != null) {
				ActivePlaybackFrame.CommitImageChanges ( editImageType, false );
				imageModified = false;
			}
		}

		public void StopMovingPivot() {
			bMovingPivot = false;
		}

		/// <summary>
		/// Both branches fold the total offset into the matrix. Only transform mode rebuilds the
		/// path, because otherwise the step-by-step updates have already placed it.
		/// </summary>
		public void StopMovingSelection() {
			if( bMovingSelection == false ) {
				return;
			}

			if (TransformModeEnabled) {
				AllTransformsForSelection.Translate( ptLastMovedAmount.X, ptLastMovedAmount.Y);
				ResetAndApplyTransformations ();
			} else {
				AllTransformsForSelection.Translate( ptLastMovedAmount.X, ptLastMovedAmount.Y );
			}
			
			ptLastMovedAmount = PointF.Empty;
			
			bMovingSelection = false;
			selectionHasBeenMoved = false;
		}

		private bool flippedH = false;
		/// <summary>
		/// Mirrors the selection within its own bounds and folds the mirror into the accumulated
		/// matrix. Taking the steps in call order with bounds x 100 and width 50: x=100 maps 0, 0,
		/// 50, 150, and x=150 maps 50, −50, 0, 100.
		/// </summary>
		internal void FlipSelectionHorizontally () {
			if (!bAreaSelected || _selectionDrawingPath == null)
				return;
			ZuMatrix flipMat = new ZuMatrix ();

			bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
			SaveStateForUndo ( doCommitToDisk, "Flip Horizontally" );
			if (doCommitToDisk) {
				ExtractCurrentSelectionFromImage (true);
			}
			
			flippedH = !flippedH;

			flipMat.Translate (-_selectionDrawingPath.GetBounds ().X, -_selectionDrawingPath.GetBounds ().Y);
			flipMat.Scale (-1, 1);
			flipMat.Translate (_selectionDrawingPath.GetBounds ().Width, 0);
			flipMat.Translate (_selectionDrawingPath.GetBounds ().X, _selectionDrawingPath.GetBounds ().Y);

			if (TransformModeEnabled) {
				AllTransformsForSelection.Multiply (flipMat);
				ApplyMatrixToSelection (flipMat);
			} else {
				AllTransformsForSelection.Multiply (flipMat);
				ApplyMatrixToSelection (flipMat);
			}
			flipMat.Dispose ();
		}

		/// <summary>
		/// Same as the horizontal flip, on Y and height. The undo state is saved and the pixels are
		/// cut out before the matrix changes.
		/// </summary>
		internal void FlipSelectionVertically () {
			if (!bAreaSelected || _selectionDrawingPath == null)
				return;
			
			bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
			SaveStateForUndo ( doCommitToDisk, "Flip Vertically" );
			if (doCommitToDisk) {
				ExtractCurrentSelectionFromImage (true);
			}
			ZuMatrix flipMat = new ZuMatrix ();
			
			ExtractCurrentSelectionFromImage (true);
			flipMat.Translate (-_selectionDrawingPath.GetBounds ().X, -_selectionDrawingPath.GetBounds ().Y);
			flipMat.Scale (1, -1);
			flipMat.Translate (0, _selectionDrawingPath.GetBounds ().Height);
			flipMat.Translate (_selectionDrawingPath.GetBounds ().X, _selectionDrawingPath.GetBounds ().Y);

			if (TransformModeEnabled) {
				ApplyMatrixToSelection (flipMat);
				AllTransformsForSelection.Multiply (flipMat);
			} else {
				AllTransformsForSelection.Multiply (flipMat);
				ApplyMatrixToSelection (flipMat);
			}
			flipMat.Dispose ();
		}

		/// <summary>
		/// Images at least as wide as the canvas are shrunk to 60% of its width, keeping the aspect
		/// ratio, and then centred, with the position truncated to whole units. A 2000×1000 image
		/// on a 1000×800 canvas becomes 600×300 at (200,250). Requires a frame.
		/// </summary>
		public void SetSelectionImage( ZuImage img, SizeF imageSize ) {
			if (img == null)
				return;
			SaveStateForUndo ( false, "_Import_Sprite" );
			double width = img.Width;
			double height = img.Height;
			if (img.Width >= imageSize.Width) {
				width = imageSize.Width*0.6f;
				height = width * ( (double)img.Height / (double)img.Width);
			}
			int imageX = (int)((imageSize.Width - width)/2.0);
			int imageY = (int)((imageSize.Height - height)/2.0);
			RectangleF targetPathF = new RectangleF(imageX, imageY, width, height);
			ZuPath targetPath = new ZuPath();
			targetPath.AddRectangle(targetPathF);
			SetSelectionPath(targetPath);
			ActivePlaybackFrame.SetSelectionImage ( img, editImageType );
		}

		/// <summary>
		/// Placed like SetSelectionImage. The cut then paste leaves the image on the clipboard and
		/// marks the selection as pasted, so a commit reports through SelectionPasted.
		/// </summary>
		public void ImportImage( ZuImage img, SizeF imageSize ) {
			if (img == null)
				return;
			SaveStateForUndo ( false, "_Import_Sprite" );
			double width = img.Width;
			double height = img.Height;
			if (img.Width >= imageSize.Width) {
				width = imageSize.Width*0.6f;
				height = width * ( (double)img.Height / (double)img.Width);
			}
			int imageX = (int)((imageSize.Width - width)/2.0);
			int imageY = (int)((imageSize.Height - height)/2.0);
			RectangleF targetPathF = new RectangleF(imageX, imageY, width, height);
			ZuPath targetPath = new ZuPath(targetPathF);
			SetSelectionPath(targetPath);
			ActivePlaybackFrame.SetSelectionImage ( img, editImageType );

			CutSelection ();
			PasteSelection ();
		}
		
		/// <summary>
		/// Any current selection is committed first, even when p is null or empty. The controller
		/// takes p itself and disposes it later.
		/// </summary>
		public void SetSelectionPath( ZuPath p ) {
			if (bAreaSelected) {
				ClearAndCommitSelection ();
			}
			if (p != null) {
				if (p.isEmpty == false) {
					if (_selectionDrawingPath != null ) {
						_selectionDrawingPath.Dispose();
			 			_selectionDrawingPath = null;
					}
					_selectionDrawingPath = p;
					bAreaSelected = true;
					_selectionDrawingPath.CloseFigure();
					InitForNewSelection();
				}
			}
		}
		
		/// <summary>
		/// Acts only with a path and a selected area. With a cut-out image, SelectionCommitted or
		/// SelectionPasted is notified depending on where the selection came from, and the frame
		/// commits the reference path and the matrix mapped to display space. Each receives its own
		/// copies. The frame's preview and thumbnail are refreshed either way, and the controller's
		/// path state and pivot are cleared.
		/// </summary>
		public void ClearAndCommitSelection() {
			if (_selectionDrawingPath != null && bAreaSelected) {
				SaveStateForUndo (true, "Commit Selection");
				// Leaving transform mode also clears the rotation start angle and the frame's
				// pre-rotation image.
				TransformModeEnabled = false;
				if (ActivePlaybackFrame != null) {
					if (ActivePlaybackFrame.HasSelectionImage) {
						if (selectionSetFromPaste == false) {
							if (SelectionCommitted != null) {
								SelectionCommitted (preRotPath.Copy (), getMatrixTransformedToCurrentImageDisplay (AllTransformsForSelection.Copy (), false));
							}
						} else {
							if (SelectionPasted != null) {
								SelectionPasted (preRotPath.Copy (), getMatrixTransformedToCurrentImageDisplay (AllTransformsForSelection.Copy (), false));
							}
						}

						ActivePlaybackFrame.CommitSelection (preRotPath.Copy(), getMatrixTransformedToCurrentImageDisplay(AllTransformsForSelection.Copy (), false), false, editImageType );
						if (AboutToModifyImage != null) {
							AboutToModifyImage.Invoke ();
						}
					}
					ActivePlaybackFrame.ClearSelectionImage();
					ActivePlaybackFrame.ClearPreRotImag ();
					ActivePlaybackFrame.RecreateCapturePreviewImage ( Zu3DProject.theProject.PreviewFrameSize );
					Zu3DProject.theProject.ResetThumbnailImage ( ActivePlaybackFrame.ThumbnailID );
				}
				if (_selectionDrawingPath != null) {
					_selectionDrawingPath.Dispose ();
					_selectionDrawingPath = null;
				}
				if (preRotPath != null) {
					preRotPath.Dispose ();
					preRotPath = null;
				}
				if (transformBounds != null) {
					transformBounds = null;
				}
				resetPivot();
			}
		}

		/// <summary>
		/// Frame-side half of ClearAndCommitSelection: no undo entry, no callbacks, and the
		/// controller keeps its path. preRotPath must exist when the frame holds a selection image.
		/// </summary>
		internal void CommitSelectionOnly() {
			if (ActivePlaybackFrame != null ) {
				if (ActivePlaybackFrame.HasSelectionImage) {
					ActivePlaybackFrame.CommitSelection(preRotPath.Copy(), getMatrixTransformedToCurrentImageDisplay(AllTransformsForSelection.Copy (), false ), false, editImageType );
					if (AboutToModifyImage != null) {
						AboutToModifyImage.Invoke ();
					}
				}
				ActivePlaybackFrame.ClearSelectionImage();
				ActivePlaybackFrame.ClearPreRotImag ();
				ActivePlaybackFrame.RecreateCapturePreviewImage ( Zu3DProject.theProject.PreviewFrameSize );
				Zu3DProject.theProject.ResetThumbnailImage ( ActivePlaybackFrame.ThumbnailID );
			}
		}
		
		/// <summary>
		/// Drops the selection without committing it. The frame's selection image, the path, the
		/// bounds, transform mode, the lasso points and the pivot are all cleared, and the matrix
		/// is reset to identity.
		/// </summary>
		public void RemoveSelection() {
			if (ActivePlaybackFrame != null) {
				ActivePlaybackFrame.ClearSelectionImage();
			}
			if (_selectionDrawingPath != null) {
				_selectionDrawingPath.Dispose();
				_selectionDrawingPath = null;
			}
			if (AllTransformsForSelection != null) {
				AllTransformsForSelection.Reset ();
			}
			if (transformBounds != null) {
				transformBounds = null;
			}
			TransformModeEnabled = false;
			if (LassoSelectionPoints != null) {
				LassoSelectionPoints.Clear();
			}
			bAreaSelected = false;
			resetPivot ();
		}

		void resetPivot () {
			pivXpercent = 0.5;
			pivYpercent = 0.5;
		}

		/// <summary>
		/// Newest snapshot at index 0, and each list keeps at most MaxUndos entries.
		/// </summary>
		List<SelectionStateInfo> UndoSelectionList = new List<SelectionStateInfo>();
		List<SelectionStateInfo> RedoSelectionList = new List<SelectionStateInfo>();
		int MaxUndos = 10;
		public bool SaveSelectionStateForUndo() {
			return SaveSelectionStateForUndo(true);
		}

		bool selectionSetFromPaste = false;
		/// <summary>
		/// Inserts at the front. When a list grows past the cap, entries from index MaxUndos on are
		/// removed: an 11th entry drops the oldest. Returns true only when trimming happened.
		/// </summary>
		private bool SaveSelectionStateForUndo (bool ForUndo) {
			SelectionStateInfo thisStateInfo = SaveTransformSettings(editImageType, true);

			if (ForUndo) {
				UndoSelectionList.Insert(0, thisStateInfo);
			
				if( UndoSelectionList.Count > MaxUndos ) {
					for (int i = MaxUndos - 1; i < UndoSelectionList.Count - MaxUndos; i++)
						DisposeTransformSettings (UndoSelectionList [i]);
					UndoSelectionList.RemoveRange(MaxUndos, UndoSelectionList.Count-MaxUndos);
					return true;
				}
			} else {
				RedoSelectionList.Insert(0, thisStateInfo);
			
				if( RedoSelectionList.Count > MaxUndos ) {
					for (int i = MaxUndos - 1; i < RedoSelectionList.Count - MaxUndos; i++)
						DisposeTransformSettings (RedoSelectionList [i]);
					RedoSelectionList.RemoveRange(MaxUndos, RedoSelectionList.Count-MaxUndos);
					return true;
				}
			}

			return false;
		}

		void DisposeTransformSettings(SelectionStateInfo selInfo) {
			selInfo.Dispose ();
		}

		/// <summary>
		/// The current state goes onto the redo list before the frame is switched and the newest
		/// undo snapshot is restored and removed. Returns false when the undo list is empty.
		/// </summary>
		public bool UndoSelectionState(AnimationFrame activeFrame) {
			if (UndoSelectionList.Count > 0) {
				SaveSelectionStateForUndo (false);
				ActivePlaybackFrame = activeFrame;

				RestoreTransformSettings(UndoSelectionList[0]);
				UndoSelectionList.RemoveAt(0);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Mirror of UndoSelectionState: the current state goes onto the undo list and the newest
		/// redo snapshot is restored.
		/// </summary>
		public bool RedoSelectionState(AnimationFrame activeFrame) {
			if (RedoSelectionList.Count > 0) {
				SaveSelectionStateForUndo (true);
				ActivePlaybackFrame = activeFrame;

				RestoreTransformSettings(RedoSelectionList[0]);
				RedoSelectionList.RemoveAt(0);
				
				return true;
			}
			return false;
		}

		/// <summary>
		/// transformBounds is inflated by this before the handles are placed, so they sit outside
		/// the outline.
		/// </summary>
		const int RESIZE_RECT_OFFSET = 20;

		// on setup resize rects, we multiply the R by the lastdrawnthisscale
		const int bR = 25;
		const int bRR = 50;

		RectangleF _tl, _tr, _bl, _br, _tc,_lc,_rc,_bc;
		/// <summary>
		/// Requires transformBounds. Handle centres follow the inflated rotatable rectangle's
		/// corners and side midpoints, so they track rotation, while the handle squares stay
		/// axis-aligned.
		/// </summary>
		void SetupResizeRects() {
			double r = bR*lastDrwnThisScale;
			double rr = bRR*lastDrwnThisScale;
			RectangleF R = this.SelectionDrawingRect;
			// This is a border aroundd the selection area that we are allowing for the user
			// to drag to conrol struff - test for this on each drag start BTW
			ZuRotatableRect newOutBorder = transformBounds.Copy();
			newOutBorder.Inflate(RESIZE_RECT_OFFSET		);
			_tl = new RectangleF(newOutBorder.TL.X-r, newOutBorder.TL.Y-r, rr, rr);
			_tr = new RectangleF(newOutBorder.TR.X-r, newOutBorder.TR.Y-r, rr, rr);
			_bl = new RectangleF(newOutBorder.BL.X-r, newOutBorder.BL.Y-r, rr, rr);
			_br = new RectangleF(newOutBorder.BR.X-r, newOutBorder.BR.Y-r, rr, rr);

			PointF midPoint = GetMidPointOfLine( newOutBorder.TL, newOutBorder.TR );
			_tc = new RectangleF(midPoint.X-r, midPoint.Y-r, rr, rr );
			midPoint = GetMidPointOfLine( newOutBorder.TL, newOutBorder.BL );
			_lc = new RectangleF(midPoint.X-r, midPoint.Y-r, rr, rr );
			
			midPoint = GetMidPointOfLine( newOutBorder.TR,newOutBorder.BR );
			_rc = new RectangleF(midPoint.X-r, midPoint.Y-r, rr, rr );
			midPoint = GetMidPointOfLine( newOutBorder.BL, newOutBorder.BR );
			_bc = new RectangleF(midPoint.X-r, midPoint.Y-r, rr, rr );
		}
		public RectangleF TL { get { return _tl; } }
		public RectangleF TR { get { return _tr; } }
		public RectangleF BL { get { return _bl; } }
		public RectangleF BR { get { return _br; } }
		public RectangleF TC { get { return _tc; } }
		public RectangleF LC { get { return _lc; } }
		public RectangleF RC { get { return _rc; } }
		public RectangleF BC { get { return _bc; } }
		
		/// <summary>
		/// Half the cached selection size, truncated: 101×51 gives 50×25.
		/// </summary>
		SizeF GetRotAreaSizes() {
			return new SizeF() {Width=(int)(SelectionDrawingRect.Width/2.0f), Height=(int)(SelectionDrawingRect.Height/2.0f) };
		}

		public void Dispose() {
		}

		/// <summary>
		/// Handles and rotation icons take priority. A press inside the selection then arms a
		/// possible move. False tells the caller to start a new outline instead.
		/// </summary>
		bool SelectionToolMouseDown( PointF Location ) {
			if (TryStartSelectionTransformation (Location)) {
				return true;
			}
			if (AreaSelected && SelectionDrawingPath.Contains (Location)) {
				MouseDownOnSelection (Location);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Commits when the press falls outside the selected path and not on a handle or rotation
		/// icon. Those only count in transform mode. Returns true when a commit happened.
		/// </summary>
		public bool CheckAndClearSelectionIfRequired( PointF location ) {
			if (!TransformModeEnabled || (MouseOverResizeRect (location) == ResizeModes.None && !MouseOverRotateArea (location))) {
				if (bAreaSelected && SelectionDrawingPath != null && !SelectionDrawingPath.Contains (location)) {
					ClearAndCommitSelection ();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A click inside the current selection commits it and stops. Otherwise the click is mapped
		/// into image coordinates for the frame's wand, and the returned outline is mapped back
		/// through the inverse display transform and made the selection. Requires a frame.
		/// </summary>
		public void MagicWandMouseDown( PointF location ) {
			bDrawingSelectionArea = false;
			if (SelectionDrawingPath != null && SelectionDrawingPath.Contains (location)) {
				ClearAndCommitSelection ();
				return;
			}
			location = CurrentImageDisplayTransforms.TransformPoint (location);
			ZuPath wandPath = ActivePlaybackFrame.MagicWandSelect (location, magicWandTolerance, editImageType);
			if (wandPath != null) {
				ZuMatrix invMat = CurrentImageDisplayTransforms.Copy ();
				invMat = invMat.Invert ();
				wandPath.Transform (invMat);
				SetSelectionPath (wandPath);
			}
		}

		/// <summary>
		/// A press outside the selection commits it first. In Magic mode only handles and moves are
		/// tried here. Rectangle and lasso fall back to recording a drawing start.
		/// </summary>
		public void SelectionMouseDown( PointF location, DrawingSelectionMode curSelectionMode ) {
			currentSelectionMode = curSelectionMode;
			CheckAndClearSelectionIfRequired (location);
			switch (curSelectionMode) {
				case DrawingSelectionMode.Magic:
					SelectionToolMouseDown (location);
					break;

				case DrawingSelectionMode.Rectangle:
					if (!SelectionToolMouseDown (location)) {
						SelectionDrawingMouseDown (location, DrawingSelectionMode.Rectangle);
					}
					break;

				case DrawingSelectionMode.Lasso:
					if (!SelectionToolMouseDown (location)) {
						SelectionDrawingMouseDown (location, DrawingSelectionMode.Lasso);
					}
					break;
			}
		}

		/// <summary>
		/// Gestures are checked in fixed priority: pivot-drag start, pivot drag, resize, rotate or
		/// move start, move, drawing, then drawing start. The return value tells the caller whether
		/// all layers or only the selection needs redrawing.
		/// </summary>
		public RefreshFilmViewMode SelectionMouseMove( PointF Location, PointF clippedLocation, DrawingSelectionMode mode, bool constrainKeyDown = false ) {
			if (AreaSelected && !bMovingPivot && TryStartMovePivot (Location, 5)) {
				return RefreshFilmViewMode.AllLayers;
			}
			if (bMovingPivot) {
				UpdateMovingPivot (Location);
				return RefreshFilmViewMode.AllLayers;
			}
			if (ResizingSelection) {
				UpdateResizngSelection (Location, constrainKeyDown);
				return RefreshFilmViewMode.SelectionOnly;
			}
			// A drag beyond 5 units from the press becomes a move, handled by the next branch on
			// later events. Otherwise a started rotation follows the pointer.
			if (AreaSelected && !MovingSelection) {
				if (!TryStartMoveSelection (Location, 5) && RotatingSelection) {
					RotateSelection (Location);
				}
				return RefreshFilmViewMode.SelectionOnly;
			}
			if (AreaSelected && MovingSelection) {
				UpdateMovingSelection (Location);
				return RefreshFilmViewMode.SelectionOnly;
			}
			if (DrawingSelectionArea) {
				UpdateSelectionDrawing (clippedLocation);
				return RefreshFilmViewMode.SelectionOnly;
			}
			// New outlines start only with nothing selected and outside Magic mode; the 10-unit
			// threshold lives in TryStartSelectionDrawing.
			if (!AreaSelected && currentSelectionMode != DrawingSelectionMode.Magic) {
				TryStartSelectionDrawing (Location, mode);
				return RefreshFilmViewMode.SelectionOnly;
			}
			return RefreshFilmViewMode.AllLayers;
		}

		/// <summary>
		/// Ends every active gesture in fixed order and then clears the press state, so no gesture
		/// carries over to the next press.
		/// </summary>
		public void SelectionMouseUp( PointF location, PointF clippedLocation, DrawingSelectionMode mode ) {
			if (DrawingSelectionArea) {
				StopDrawingSelection (clippedLocation);
			}
			if (MovingSelection) {
				StopMovingSelection ();
			}
			if (bMovingPivot) {
				StopMovingPivot ();
			}
			if (ResizingSelection) {
				StopResizingSelection ();
			}
			if (RotatingSelection) {
				StopRotatingSelection ();
			}
			MouseUpOnSelection ();
		}

		/// <summary>
		/// Clipboard holds the image, the untransformed path and the accumulated matrix, so a paste
		/// can rebuild the same placement. Only the image is guarded by the lock.
		/// </summary>
		ZuImage clipboardImg = null;
		ZuPath clipBoardPath = null;
		ZuMatrix clipBoardTransforms = null;
		object clipboardImgLocker = new System.Object ();

		/// <summary>
		/// Returns a clone made under the lock, or null when the clipboard is empty; the caller
		/// owns the clone.
		/// </summary>
		public ZuImage ClipboardImg {
			get {
				ZuImage lockedClip = null;
				lock (clipboardImgLocker) {
					if (clipboardImg != null) {
						lockedClip = clipboardImg.Clone ();
					}
				}
				return lockedClip;					
			}
		}

		/// <summary>
		/// Each receives copies of the untransformed path and of the matrix mapped to display
		/// space. SelectionDeleted's path is also mapped into image coordinates.
		/// </summary>
		public System.Action<ZuPath, ZuMatrix> SelectionCopied;
		public System.Action<ZuPath, ZuMatrix> SelectionCut;
		public System.Action<ZuPath, ZuMatrix> SelectionDeleted;
		public System.Action<ZuPath, ZuMatrix> SelectionPasted;

		/// <summary>
		/// Leaves the selection untouched. The clipboard image is the frame's cut-out image when
		/// one exists; otherwise the pixels under the path, mapped to image coordinates, are
		/// copied. Requires a frame and preRotPath.
		/// </summary>
		public void CopySelection () {
			if (bAreaSelected == false)
				return;
		
			lock(clipboardImgLocker) {
				if (clipboardImg != null) {
					clipboardImg.Dispose ();
					clipboardImg = null;
				}
				if (ActivePlaybackFrame.HasSelectionImage) {
					clipboardImg = ActivePlaybackFrame.SelectionImage;
				} else {
					clipboardImg = ActivePlaybackFrame.CopySelection (getPathTransformedToCurrentImage (SelectionDrawingPath.Copy ()), editImageType);
				}
			}
			if (clipBoardPath != null) {
				clipBoardPath.Dispose ();
			}
			clipBoardPath = preRotPath.Copy ();
			clipBoardTransforms = AllTransformsForSelection.Copy ();

			if (SelectionCopied != null) {
				SelectionCopied (preRotPath.Copy (), getMatrixTransformedToCurrentImageDisplay (AllTransformsForSelection.Copy (), false));
			}
		}

		/// <summary>
		/// Ensures the pixels are cut out, with an undo entry, before taking the frame's selection
		/// image as the clipboard image. RemoveSelection then drops the selection without
		/// committing it back.
		/// </summary>
		public void CutSelection () {
			if (bAreaSelected == false)
				return;
			
			lock (clipboardImgLocker) {
				if (clipboardImg != null) {
					clipboardImg.Dispose ();
					clipboardImg = null;
				}
			}
			bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
			SaveStateForUndo ( doCommitToDisk, "Cut Selection" );
			if (doCommitToDisk) {
				ExtractCurrentSelectionFromImage (true);
			}
			lock (clipboardImgLocker) {
				clipboardImg = ActivePlaybackFrame.SelectionImage;
			}
			if (clipBoardPath != null) {
				clipBoardPath.Dispose ();
			}
			clipBoardPath = preRotPath.Copy ();
			clipBoardTransforms = AllTransformsForSelection.Copy ();

			if (SelectionCut != null) {
				SelectionCut (preRotPath.Copy (), getMatrixTransformedToCurrentImageDisplay (AllTransformsForSelection.Copy (), false));
			}
		
			RemoveSelection ();
		}

		/// <summary>
		/// Same cut-out and discard as CutSelection, but the clipboard is left alone.
		/// </summary>
		public void DeleteSelection () {
			if (bAreaSelected == false)
				return;
			bool doCommitToDisk = ActivePlaybackFrame != null && ActivePlaybackFrame.HasSelectionImage == false;
			SaveStateForUndo ( doCommitToDisk, "Delete Selection" );
			if (doCommitToDisk) {
				ExtractCurrentSelectionFromImage (true);
			}
			if (SelectionDeleted != null) {
				SelectionDeleted (getPathTransformedToCurrentImage(preRotPath.Copy ()), getMatrixTransformedToCurrentImageDisplay(AllTransformsForSelection.Copy (), false));
			}

			RemoveSelection ();
		}

		/// <summary>
		/// Commits the current selection before reading the clipboard, so a paste with an empty
		/// clipboard still commits.
		/// </summary>
		public void PasteSelection() {
			TransformModeEnabled = false;
			ClearAndCommitSelection ();

			lock (clipboardImgLocker) {
				if (clipboardImg == null || clipBoardPath == null)
					return;

				if( ActivePlaybackFrame != null )
					ActivePlaybackFrame.SetSelectionImage ( clipboardImg.Clone(), editImageType );
			}
			
			
			// The commit above cleared the path, so SetSelectionPath commits nothing further. It
			// resets the matrix and clears the paste flag, which is why the flag and the clipboard
			// transforms are set only afterward.
			SetSelectionPath( clipBoardPath.Copy() );
			selectionSetFromPaste = true;
			AllTransformsForSelection = clipBoardTransforms.Copy ();
			ApplyMatrixToSelection ( AllTransformsForSelection );
		}
	}
}
