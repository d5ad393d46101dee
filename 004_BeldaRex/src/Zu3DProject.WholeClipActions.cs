/*
 * Applies the latest edit on the active frame to the frames of the active video clip. That edit
 * can be a fill, a shape, a pasted or transformed selection, a brush stroke or chroma settings.
 * The file also keeps single-frame and whole-clip undo data. Most whole-clip methods capture the
 * edit's parameters on the calling thread, reserve an undo folder and build three delegates for
 * ApplyUndoAbleActionToClipImages: one rewrites an image file, one refreshes and unlocks the
 * frames using that file, and one unlocks the frames left after a cancel. That runner calls the
 * delegates from one background task, and wholeClipProcessingActionIsUnderway blocks a second
 * action until the task's continuation clears it. Single-frame undo and redo swap image files
 * between the project's image folder and files held by the undo and redo stacks.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrataTia;
using Newtonsoft.Json;

namespace BeldaRex
{
	public partial class Zu3DProject : ISerializable
	{
		#region PROJECT EDITING METHODS

		/// <summary>
		/// Repeats the last flood fill (lastFillColor, lastFillPoint, lastFillTolerance) on the
		/// drawing image of each visible frame of the active clip, except the active frame's own
		/// image. It works in the background with whole-clip undo, and returns at once while
		/// another whole-clip action runs.
		/// </summary>
		void ApplyFillToClip()
		{
			ImageType imgType = ImageType.Drawing;

			if (wholeClipProcessingActionIsUnderway)
				return;

			ZuVideoClip activeClip = GetActiveVideoClip();

			string activeFramePath = ActivePlaybackFrame.GetFullImagePath(imgType);
			SizeF fullImageSize = ZuImageTools.GetImageSize(activeFramePath);
            // The size is truncated to whole pixels. If the result is empty (0.6 x 0.4, for
            // example, becomes 0 x 0), CaptureFrameSize is used, so each DrawingLayer gets a
            // usable size.
            fullImageSize = new SizeF((int)fullImageSize.Width, (int)fullImageSize.Height);
			if (fullImageSize == SizeF.Empty) {
				fullImageSize = CaptureFrameSize;
			}


			if (activeClip == null)
				return;

			string undoFolder;
			// The undo folder returned here is where the runner copies each original image before
			// the delegate rewrites it, so it must exist before the task starts.
			SaveWholeClipActionForUndo (imgType, "Fill", out undoFolder);

			// This list is shared by the update and cancel delegates. Updated frames are removed
			// from it, so after a cancel it holds the frames not yet refreshed and unlocked.
			List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (imgType);

			Action<string> ImageProcessingAction = delegate(string imageFilename) {

				// The runner passes a full path, so it compares with the active frame's full path.
				// That image is left unchanged here, though its frames still go through the update
				// delegate.
				if (activeFramePath != imageFilename) {
					DrawingLayer drawingLayer = new DrawingLayer(fullImageSize);
					drawingLayer.SetImagePath (imageFilename);
					drawingLayer.LoadImagesFromDisk (false);
					drawingLayer.Fill (lastFillColor, new Point ((int)lastFillPoint.X, (int)lastFillPoint.Y), (byte)lastFillTolerance);
					drawingLayer.SaveImageToDisk ();
					drawingLayer.Dispose ();
				}
			};

			// Runs on the background task after each file, with the bare filename from the
			// runner's set. Several frames may share one file, so every matching frame is
			// refreshed, unlocked and cleared of its clone reference. Matches are collected and
			// removed after the loop, because removing inside the foreach would break the
			// enumerator.
			Action<string> ImageProcessedUpdate = delegate(string filename) {

				List<AnimationFrame> framesCompleted = new List<AnimationFrame>();
				foreach (AnimationFrame frame in framesToProcess) {
                
					if (frame.GetFullImageFilename (imgType) == filename) {
						frame.ClearCapturedImageCache ();
						frame.ClearImageCaches ();
						frame.RecreateCapturePreviewImage (PreviewFrameSize);
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						RefreshFilmViewIfFrameIDCurrent (frame.FrameID);

						frame.UnLockEditImageAccess ();
						frame.ClearCloneRefrenceForWholeClipActions ();
						RefreshTimeLine?.Invoke ();

						framesCompleted.Add (frame);
					}
				}

				foreach (AnimationFrame frame in framesCompleted) {
					framesToProcess.Remove (frame);
				}
            };

			// The runner calls this once, on the task, when it sees a cancel before a file. It
			// unlocks the frames still listed so none stay locked.
			Action CancelledAction = delegate() {
				foreach (AnimationFrame frame in framesToProcess) {
					frame.UnLockEditImageAccess ();
					frame.ClearCloneRefrenceForWholeClipActions ();
				}
			};

			// Returns as soon as the task starts; the image edits finish later on the background
			// thread.
			ApplyUndoAbleActionToClipImages (
				activeClip, imgType, undoFolder, 
				ImageProcessingAction, ImageProcessedUpdate, CancelledAction);			
		}

		/// <summary>
		/// Same flow as ApplyFillToClip, but replays the last drawn shape on each other frame's
		/// drawing image.
		/// </summary>
		void ApplyDrawShapeToClip()
		{
			ImageType imgType = ImageType.Drawing;

			if (wholeClipProcessingActionIsUnderway)
				return;

			ZuVideoClip activeClip = GetActiveVideoClip();

			string activeFramePath = ActivePlaybackFrame.GetFullImagePath(imgType);
			SizeF fullImageSize = ZuImageTools.GetImageSize(activeFramePath);
            fullImageSize = new SizeF((int)fullImageSize.Width, (int)fullImageSize.Height);
			if (fullImageSize == SizeF.Empty) {
				fullImageSize = CaptureFrameSize;
			}


			if (activeClip == null)
				return;

			string undoFolder;
			SaveWholeClipActionForUndo (imgType, "Draw Shape", out undoFolder);

			List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (imgType);

			Action<string> ImageProcessingAction = delegate(string imageFilename) {

				if (activeFramePath != imageFilename) {
					DrawingLayer drawingLayer = new DrawingLayer(fullImageSize);
					drawingLayer.SetImagePath (imageFilename);
					drawingLayer.LoadImagesFromDisk (false);
					// The shape is rebuilt as one start-to-end gesture from the stored start and
					// end points, line width, colours and fill mode.
					drawingLayer.StartDrawingShape (lastShapeStartPoint, lastDrawnShape);
					drawingLayer.StopDrawingShape (lastShapeEndPoint, lastShapeLineWidth, lastShapeLineColor, lastShapeFillColor, lastShapeFillMode);
					drawingLayer.SaveImageToDisk ();
					drawingLayer.Dispose ();
				}
			};

			Action<string> ImageProcessedUpdate = delegate(string filename) {

				List<AnimationFrame> framesCompleted = new List<AnimationFrame>();
				foreach (AnimationFrame frame in framesToProcess) {

					if (frame.GetFullImageFilename (imgType) == filename) {
						frame.ClearCapturedImageCache ();
						frame.ClearImageCaches ();
						frame.RecreateCapturePreviewImage (PreviewFrameSize);
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						RefreshFilmViewIfFrameIDCurrent (frame.FrameID);

						frame.UnLockEditImageAccess ();
						frame.ClearCloneRefrenceForWholeClipActions ();
						RefreshTimeLine?.Invoke ();

						framesCompleted.Add (frame);
					}
				}

				foreach (AnimationFrame frame in framesCompleted) {
					framesToProcess.Remove (frame);
				}
			};

			Action CancelledAction = delegate() {
				foreach (AnimationFrame frame in framesToProcess) {
					frame.UnLockEditImageAccess ();
					frame.ClearCloneRefrenceForWholeClipActions ();
				}
			};

			ApplyUndoAbleActionToClipImages (
				activeClip, imgType, undoFolder, 
				ImageProcessingAction, ImageProcessedUpdate, CancelledAction);			
		}

		/// <summary>
		/// Pastes the clipboard's images into the visible frames of the active clip, one clipboard
		/// image per processed file, using the clipboard's selection path and transforms. With
		/// onlyLengthOfClipboard the paste starts at the active frame; otherwise it starts at the
		/// first visible frame.
		/// </summary>
		void ApplyPasteSelectionToClip(ImageType imgType, bool onlyLengthOfClipboard)
		{
			if (wholeClipProcessingActionIsUnderway)
				return;

			ZuVideoClip        activeClip       = GetActiveVideoClip();
			if (capturedFramesMultipleImageClipboard == null)
				return;

			SizeF              fullImageSize    = CaptureFrameSize;
			string             activeFramePath  = null;
	
			// Without an active frame, activeFramePath stays null and CaptureFrameSize is kept.
			if (ActivePlaybackFrame != null) {
				activeFramePath = ActivePlaybackFrame.GetFullImagePath (imgType);
				SizeF tmpImgSize = ZuImageTools.GetImageSize (activeFramePath);
				fullImageSize = new SizeF ((int)tmpImgSize.Width, (int)tmpImgSize.Height);
				// When the active image has no size, the fallback follows curImageEditMode, not
				// imgType: CaptureFrameSize in Captured mode, the interface's drawing frame size
				// otherwise.
				if (fullImageSize == SizeF.Empty) {
					if (curImageEditMode == ImageType.Captured) {
						fullImageSize = CaptureFrameSize;
					} else {
						fullImageSize = theInterfaceSettings.DrawingFrameSize;
					}
				}
			}


			// With no clip at the playhead, one empty frame per clipboard image is placed on the
			// active track at CurrentFrameIndex. Each frame's image ID for imgType is set to its
			// own frame ID. The clip is then looked up again, and if there is still none, nothing
			// is pasted.
			if (activeClip == null) {
                ZuVideoTrack vTrack = VideoTracks.GetTrack(ActiveVideoTrackID);
				if (vTrack == null)
					return;
				int frameCnt = capturedFramesMultipleImageClipboard.Filenames.Count;
				List<AnimationFrame> framesToSave = new List<AnimationFrame>();
				for (int i = 0; i < frameCnt; i++) {
					AnimationFrame tmpFrame = AnimationFrame.CreateEmptyFrame (this);
					tmpFrame.SetImageID (tmpFrame.FrameID, imgType);
					framesToSave.Add (tmpFrame);
				}
				vTrack.PlaceFramesAtIndex (framesToSave, CurrentFrameIndex);
				activeClip = GetActiveVideoClip ();
				if (activeClip == null) {
					return;
				}
			}

			// If the active clip holds a single frame while the clipboard holds several images,
			// add empty frames to the clip.
			if (activeClip.LengthInFrames == 1 && capturedFramesMultipleImageClipboard.Filenames.Count > 1) {
				// The loop runs from minus the clip length up to the image count. With one frame
				// and 3 clipboard images, i takes -1, 0, 1 and 2, so 4 empty frames are appended,
				// giving a 5-frame clip. The visible list and animation length are then refreshed.
				for (int i = (-activeClip.LengthInFrames); i < capturedFramesMultipleImageClipboard.Filenames.Count; i++) {
					AnimationFrame frame = AnimationFrame.CreateEmptyFrame (this);
					activeClip.AddFrameLast (frame);
				}
                activeClip.ResetVisibleFrameList ();
				UpdateAnimationLength ();
			}

			string undoFolder;
			SaveWholeClipActionForUndo (imgType, "Paste Selection", out undoFolder);

			// copyFrom is the active frame's index among the visible frames; a negative result is
			// clamped to 0. The same index goes to the runner, so the image set and
			// framesToProcess both start at that frame.
			int copyFrom = 0;
			if(onlyLengthOfClipboard) {
				copyFrom = activeClip.GetVisibleFrameClipIndexFromID (ActivePlaybackFrame.FrameID);
			}
			if (copyFrom < 0) {
				copyFrom = 0;
			}

			List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (imgType, copyFrom);

			// The clipboard path is copied and converted from display to image coordinates of the
			// active frame, then cached for thread transfer. The delegate recovers it on the task
			// thread before each commit and works on these copies, not on the clipboard's own
			// objects.
			ZuPath pathForPasting = capturedFramesMultipleImageClipboard.SelectionPath.Copy ();
			pathForPasting = ActivePlaybackFrame.TransformDisplayPathToImage (pathForPasting);
			pathForPasting.CacheForThreadTransfer ();
			ZuMatrix transformsForPasting = capturedFramesMultipleImageClipboard.Transforms.Copy ();
			// Shared counter for clipboard images; it advances once per file processed, in the
			// order the runner enumerates its set. The active frame's file does not advance it.
			int imgCnt = 0;

			Action<string> ImageProcessingAction = delegate(string imageFilename) {

				if (activeFramePath != imageFilename) {
					bool skipped = false;
					ZuImage imgToPaste = capturedFramesMultipleImageClipboard.GetImage (imgCnt++, out skipped);

					// A skipped clipboard image is left out only when onlyLengthOfClipboard is
					// set; otherwise any returned image is pasted. The counter has advanced either
					// way.
					if (!skipped || !onlyLengthOfClipboard) {
						if (imgToPaste != null) {
							ZuImageEditorBase imgToMod = null;
							// Drawing images are edited through a DrawingLayer of the computed
							// size, captured images through a ChromaEngine.
							switch (imgType) {
							case ImageType.Drawing: {
									imgToMod = new DrawingLayer (fullImageSize);
									break;
								}
							case ImageType.Captured: {
									imgToMod = new ChromaEngine ();
									break;
								}
							}

							imgToMod.SetImagePath (imageFilename);
							imgToMod.LoadImagesFromDisk (false);
							pathForPasting.RecoverFromThreadCache ();
							imgToMod.CommitSelection (imgToPaste, pathForPasting, transformsForPasting, true);
							imgToMod.SaveImageToDisk ();
							imgToMod.Dispose ();
						}
					}
				}
			};

			Action<string> ImageProcessedUpdate = delegate(string filename) {

				List<AnimationFrame> framesCompleted = new List<AnimationFrame>();
				foreach (AnimationFrame frame in framesToProcess) {

					if (frame.GetFullImageFilename (imgType) == filename) {
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						frame.RecreateCapturePreviewImage (PreviewFrameSize);
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						RefreshFilmViewIfFrameIDCurrent (frame.FrameID);

						frame.UnLockEditImageAccess ();
						frame.ClearCloneRefrenceForWholeClipActions ();
						RefreshTimeLine?.Invoke ();

						framesCompleted.Add (frame);
					}
				}

				foreach (AnimationFrame frame in framesCompleted) {
					framesToProcess.Remove (frame);
				}
			};

			Action CancelledAction = delegate() {
				foreach (AnimationFrame frame in framesToProcess) {
					frame.UnLockEditImageAccess ();
					frame.ClearCloneRefrenceForWholeClipActions ();
				}
			};

			ApplyUndoAbleActionToClipImages (
				activeClip, imgType, undoFolder, copyFrom, 
				ImageProcessingAction, ImageProcessedUpdate, CancelledAction);			
		}

		/// <summary>
		/// Replays the last selection move on the other frames. From each image it cuts the area of
		/// the original selection and commits it back with the stored selection transforms applied.
		/// </summary>
		void ApplyLastSelectionTransformToClip(ImageType imgType)
		{
			if (wholeClipProcessingActionIsUnderway)
				return;

			ZuVideoClip activeClip = GetActiveVideoClip();
			if (activeClip == null)
				return;

			string undoFolder;
			// Here the undo folder is reserved before the active frame's size and paths are read.
			SaveWholeClipActionForUndo (imgType, "Selection Transforms", out undoFolder);

			string activeFramePath = ActivePlaybackFrame.GetFullImagePath (imgType);
			SizeF fullImageSize = ZuImageTools.GetImageSize (activeFramePath);
            fullImageSize = new SizeF((int)fullImageSize.Width, (int)fullImageSize.Height);
			if (fullImageSize == SizeF.Empty) {
				fullImageSize = CaptureFrameSize;
			}


			List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (imgType);

			// Two forms of the original selection are prepared. originalPathForMatch comes from
			// TransformDisplayPathToImage and is used for the commit. originalPathForCutting also
			// has the current display transforms applied and is used for the cut. Both are cached
			// for the task.
			ZuPath originalPathForMatch = ActivePlaybackFrame.TransformDisplayPathToImage (lastOrigSelectionPath);
			ZuPath originalPathForCutting = originalPathForMatch.Copy ();
			originalPathForCutting.Transform (ZuSelectionController.CurrentImageDisplayTransforms);
			originalPathForCutting.CacheForThreadTransfer ();
			originalPathForMatch.CacheForThreadTransfer ();
			ZuMatrix newSelectionTransforms = lastSelectionTransforms.Copy ();
				
			Action<string> ImageProcessingAction = delegate(string imageFilename) {
				// Both paths are recovered on every call, including the call for the active
				// frame's file.
				originalPathForMatch.RecoverFromThreadCache ();
				originalPathForCutting.RecoverFromThreadCache ();

				if (activeFramePath != imageFilename) {
					ZuImageEditorBase imgToMod = null;

					switch (imgType) {
					case ImageType.Drawing: {
							imgToMod = new DrawingLayer (fullImageSize);
							break;
						}
					case ImageType.Captured: {
							imgToMod = new ChromaEngine ();
							break;
						}
					}

					// Only Drawing and Captured produce an editor; for any other image type the
					// file is left untouched.
					if (imgToMod != null) {
						imgToMod.SetImagePath (imageFilename);
						imgToMod.LoadImagesFromDisk (false);
						ZuImage imgToPaste = imgToMod.CutSelection (originalPathForCutting);
						imgToMod.CommitSelection (imgToPaste, originalPathForMatch, newSelectionTransforms, true);
						imgToMod.SaveImageToDisk ();
						imgToMod.Dispose ();
					}
				}
			};

			Action<string> ImageProcessedUpdate = delegate(string filename) {

				List<AnimationFrame> framesCompleted = new List<AnimationFrame>();
				foreach (AnimationFrame frame in framesToProcess) {

					if (frame.GetFullImageFilename (imgType) == filename) {
						frame.ClearCapturedImageCache ();
						frame.ClearImageCaches ();
						frame.RecreateCapturePreviewImage (PreviewFrameSize);
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						RefreshFilmViewIfFrameIDCurrent (frame.FrameID);

						frame.UnLockEditImageAccess ();
						frame.ClearCloneRefrenceForWholeClipActions ();
						RefreshTimeLine?.Invoke ();

						framesCompleted.Add (frame);
					}
				}

				foreach (AnimationFrame frame in framesCompleted) {
					framesToProcess.Remove (frame);
				}
			};

			Action CancelledAction = delegate() {
				foreach (AnimationFrame frame in framesToProcess) {
					frame.UnLockEditImageAccess ();
					frame.ClearCloneRefrenceForWholeClipActions ();
				}
			};

			ApplyUndoAbleActionToClipImages (
				activeClip, imgType, undoFolder, ImageProcessingAction, ImageProcessedUpdate, CancelledAction);			
		}

		/// <summary>
		/// Replays the last brush stroke on each other visible frame. The stroke is painted once
		/// into a separate full-size brush image. That image is then combined with each frame by
		/// the brush mode: through the backup image for Fix on captured images, by multiply for
		/// Erase, drawn over for the rest.
		/// </summary>
		void ApplyLastDrawingActionToClip(ImageType imgType)
		{
			if (wholeClipProcessingActionIsUnderway)
				return;

			if (lastUsedBrush == null)
				return;

			ZuVideoClip activeClip = GetActiveVideoClip();
			if (activeClip == null)
				return;

			string undoFolder;
			SaveWholeClipActionForUndo (imgType, "Draw on clip", out undoFolder);

            SizeF fullImageSize = theProject.CaptureFrameSize;
            // The active frame's cached image only supplies the size; it is disposed once the
            // brush editor of that width and height exists.
            ZuImage fullImageSizeIm = ActivePlaybackFrame.GetCachedFullImage(imgType);
            fullImageSize = (SizeF)fullImageSizeIm.Size;

            ZuWinImageEditor fullBrushEditor = ZuWinImageEditor.ForImage(fullImageSizeIm.Width, fullImageSizeIm.Height);
            fullImageSizeIm.Dispose();

			// The original mode is kept in lastDrawnBrushMode and later decides how the marks are
			// applied. Erase and Fix are switched to Normal on the shared lastUsedBrush itself, so
			// the stroke is painted as plain marks.
			ZuBrush.BrushMode lastDrawnBrushMode = lastUsedBrush.Mode;
			if (lastUsedBrush.Mode == ZuBrush.BrushMode.Erase || lastUsedBrush.Mode == ZuBrush.BrushMode.Fix) {
				lastUsedBrush.Mode = ZuBrush.BrushMode.Normal;
			}

			//create brushImage in full image size
			if (lastDrawnPoints.Count > 1) {
				// One segment per pair of consecutive points, so 4 points give 3 segments; with
				// fewer than two points nothing is drawn.
				for (int i = 1; i < lastDrawnPoints.Count; i++) {
					fullBrushEditor.DrawLine (lastDrawnPoints[i - 1], lastDrawnPoints[i], lastUsedBrush);
				}
			}

			ZuImage fullBrushImage = fullBrushEditor.UnderLyingImage;
			// Put into thread-safe mode because the delegate reads this one brush image from the
			// background task for every frame.
			fullBrushImage.EnterWindowsThreadSafeMode ();
            fullBrushEditor.Dispose();

            string activeFramePath = ActivePlaybackFrame.GetFullImagePath (imgType);
			List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (imgType);

			Action<string> ImageProcessingAction = delegate(string imageFilename) {

				if (activeFramePath != imageFilename) { 
					if (activeFramePath != imageFilename) {
						ChromaEngine imgDataCreator = new ChromaEngine ();
						imgDataCreator.SetImagePath (imageFilename);
						// Makes sure each frame has a backup image before it changes; the Fix
						// branch reads that backup.
						imgDataCreator.EnsureBackupImageExists (false);
						imgDataCreator.Dispose ();
					}

					ZuWinImageEditor fullImageEditor;
					SizeF currentImageSize;
					// A frame with no image file gets a new editor of the active frame's size, so
					// the stroke still yields a file.
					if (File.Exists (imageFilename)) {
						ZuImage currentImage = ZuImageTools.LoadImage (imageFilename);
						fullImageEditor = ZuWinImageEditor.FromImage(currentImage);
						currentImageSize = (SizeF)currentImage.Size;
					} else {
						currentImageSize = fullImageSize;
						fullImageEditor = ZuWinImageEditor.ForImage((int)fullImageSize.Width, (int)fullImageSize.Height);
					}

					//ALTER FULL IMAGE
					if (lastDrawnBrushMode == ZuBrush.BrushMode.Fix) {
						// Fix acts only on captured images. The backup image is drawn through the
						// brush image in Mask mode, and the result is drawn over the current
						// image. For a drawing image the file is saved as loaded.
						if (imgType == ImageType.Captured) {
							ZuImage capImg = ZuImage.FromFile(AnimationFrame.ConvertImagePathToBackupImgPath(imageFilename));
							ZuWinImageEditor capImgEditor = ZuWinImageEditor.FromImage(capImg);
							capImgEditor.DrawImage (fullBrushImage, new RectangleF (0.0, 0.0, capImg.Width, capImg.Height),
								new RectangleF(0, 0, fullBrushImage.Width, fullBrushImage.Height), WriteableBitmapExtensions.BlendMode.Mask);
							ZuImage capImgErase = capImgEditor.UnderLyingImage;
							fullImageEditor.DrawImage(capImgErase, new RectangleF (0.0, 0.0, currentImageSize.Width, 
								currentImageSize.Height), true);
							capImgErase.Dispose();
						}
					} else if (lastDrawnBrushMode == ZuBrush.BrushMode.Erase) {
						// Erase multiplies the current image by the brush image, stretched to the
						// frame's size.
						fullImageEditor.DrawImage (fullBrushImage, new RectangleF (0.0, 0.0, currentImageSize.Width, currentImageSize.Height),
							new RectangleF(0, 0, fullBrushImage.Width, fullBrushImage.Height), WriteableBitmapExtensions.BlendMode.Multiply);
					} else {
						// Other modes draw the brush image over the frame, stretched to its size.
						fullImageEditor.DrawImage (fullBrushImage,
							new RectangleF (0.0, 0.0, currentImageSize.Width, currentImageSize.Height), true);
					}

					ZuImage fullEditImage = fullImageEditor.UnderLyingImage;
                    // Overwrites the file the runner passed in; its original was copied to the
                    // undo folder before this delegate ran.
                    fullEditImage.SaveImage(imageFilename);
					fullEditImage.Dispose ();
					fullImageEditor.Dispose ();
				}
			};

			Action<string> ImageProcessedUpdate = delegate(string filename) {
                
				List<AnimationFrame> framesCompleted = new List<AnimationFrame>();
				foreach (AnimationFrame frame in framesToProcess) {

					if (frame.GetFullImageFilename (imgType) == filename) {
						frame.ClearCapturedImageCache ();
						frame.ClearImageCaches ();
						frame.RecreateCapturePreviewImage (PreviewFrameSize);
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						RefreshFilmViewIfFrameIDCurrent (frame.FrameID);

						frame.UnLockEditImageAccess ();
						frame.ClearCloneRefrenceForWholeClipActions ();
						RefreshTimeLine?.Invoke ();

						framesCompleted.Add (frame);
					}
				}

				foreach (AnimationFrame frame in framesCompleted) {
					framesToProcess.Remove (frame);
				}
			};

			Action CancelledAction = delegate() {
				foreach (AnimationFrame frame in framesToProcess) {
					frame.UnLockEditImageAccess ();
					frame.ClearCloneRefrenceForWholeClipActions ();
				}
			};

			ApplyUndoAbleActionToClipImages (
				activeClip, imgType, undoFolder, 
				ImageProcessingAction, ImageProcessedUpdate, CancelledAction);			
		}

		/// <summary>
		/// Gives each other visible frame the active frame's chroma settings, only when the clip
		/// comes from a video source. It works synchronously, with no undo and no image rewriting.
		/// All those frames receive the same ChromaEngine instance.
		/// </summary>
		void ApplyActiveFrameChromaToCurrentVideoClip()
		{
			ZuVideoClip activeClip = GetActiveVideoClip();
			if (activeClip == null)
				return;

			if (activeClip.DerivedFromVideoSource) {
				ChromaEngine chromaEngine = ActivePlaybackFrame.CreateChromaEngineSettingsCopy ();
				if (chromaEngine == null) {
					return;
				}

				List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (ImageType.Captured);

				foreach (AnimationFrame frame in framesToProcess) {
					if (ActivePlaybackFrame != frame) { 
						frame.SetChromaEngine (chromaEngine);
					}
				}
			}
		}

		/// <summary>
		/// Applies the active frame's chroma settings to the captured image of each other visible
		/// frame, in the background with whole-clip undo. Returns true once the task has started.
		/// Returns false while another action runs, or when there is no clip or no settings copy.
		/// </summary>
		public bool ApplyActiveFrameChromaToClip()
		{
			if (wholeClipProcessingActionIsUnderway)
				return false;

			ZuVideoClip activeClip = GetActiveVideoClip();
			if (activeClip == null)
				return false;

			ChromaEngine engine = ActivePlaybackFrame.CreateChromaEngineSettingsCopy ();
            
			string undoFolder;
			SaveWholeClipActionForUndo (ImageType.Captured, "Adjust chroma for clip", out undoFolder);

            if (engine == null)
                return false;

            string  activeFramePath     = ActivePlaybackFrame.FullCapturedImagePath;
            List<AnimationFrame> framesToProcess = activeClip.GetReferencesToVisibleFrames (ImageType.Captured);

			Action<string> ImageProcessingAction = delegate(string imageFilename) {
				if (theProject == null)
					return;

				if (activeFramePath != imageFilename) {
					// One engine instance with the copied settings handles each file in turn: it
					// is pointed at the file, loads it, applies the chroma, saves and is disposed.
					engine.SetImagePath (imageFilename);
					engine.LoadImagesFromDisk (false);
					engine.ApplyChroma ();
					engine.SaveImageToDisk ();
					engine.Dispose ();
				}

				// This loop is outside the active-frame check, so frames on the active file also
				// get the engine. It compares full paths, while the update delegate compares bare
				// filenames.
				foreach (AnimationFrame frame in framesToProcess) {
					if (frame.FullCapturedImagePath == imageFilename) {
						frame.SetChromaEngine (engine);
					}
				}
			};

			Action<string> ImageProcessedUpdate = delegate(string filename) {
				List<AnimationFrame> framesCompleted = new List<AnimationFrame>();
				foreach (AnimationFrame frame in framesToProcess) {
					if (theProject == null)
						return;

					if (frame.FullCapturedFilename == filename) {
						frame.ClearCapturedImageCache ();
						frame.ClearImageCaches ();
						frame.RecreateCapturePreviewImage (PreviewFrameSize);
						frame.ClearImageCaches ();
						frame.ClearCapturedImageCache ();
						RefreshFilmViewIfFrameIDCurrent (frame.FrameID);

						frame.UnLockEditImageAccess ();
						frame.ClearCloneRefrenceForWholeClipActions ();

						// On top of the shared refreshes, listeners learn that this frame's chroma
						// keys changed.
						ChromaKeysChangedForFrameWithID?.Invoke(frame.FrameID);

						RefreshTimeLine?.Invoke ();

						framesCompleted.Add (frame);
					}
				}

				foreach (AnimationFrame frame in framesCompleted) {
					framesToProcess.Remove (frame);
				}
			};

			Action CancelledAction = delegate() {
				foreach (AnimationFrame frame in framesToProcess) {
					frame.UnLockEditImageAccess ();
					frame.ClearCloneRefrenceForWholeClipActions ();
				}
			};

			ApplyUndoAbleActionToClipImages (
				activeClip, ImageType.Captured, undoFolder,
				ImageProcessingAction, ImageProcessedUpdate, CancelledAction);

			return true;
		}

		/// <summary>
		/// Pushes a whole-clip undo entry for the active clip; an entry pushed out of the stack has
		/// its folder deleted. Returns the new entry's folder. The clip's ID is read without a null
		/// check, so an active clip is required.
		/// </summary>
		string SetupAndStoreUndoForWholeClipAction(ImageType imgType)
		{
			WholeClipUndoInfo newUndo = new WholeClipUndoInfo (GetActiveVideoClip().ID, imgType);

			WholeClipUndoInfo oldUndo;
			oldUndo = WholeClipUndoRedos.PushItem (newUndo, UndoRedoType.Undo);

			if (oldUndo != null) {
				oldUndo.DeleteFolder ();
			}

			return newUndo.PathToUndoFolder;
		}

		/// <summary>
		/// Parent of the undo folders, under the local temp path.
		/// </summary>
		public static string PathToUndoParentFolder {
			get {
				return Path.Combine (Utilities.GetLocalTempPath (), "undo");
			}
		}

		#endregion

		#region PATHS

		public static string PathToLocalTempProjects {
			get {
				return Path.Combine(Utilities.GetLocalTempPath (), "SyncProjects");
			}
		}
		#endregion

		#region << UNDO AND REDO >>

        /// <summary>
        /// Records the active frame's drawing or captured image for single-frame undo. It pushes an
        /// entry for the image ID and copies the current file into that entry's undo file. Does
        /// nothing without an active frame, for other image types, or when the ID is -1.
        /// </summary>
        void SaveSingleImageForUndo(ImageType imgType)
		{

            if (this.ActivePlaybackFrame == null)
            {
                return;
            }

			int              imageID = -1;
			string           imageFileName = null;

            // Order shouldn't matter
            switch (imgType) {
				case ImageType.Drawing: {
                    imageID = this.ActivePlaybackFrame.DrawingImageID;
                    imageFileName = this.ActivePlaybackFrame.FullDrawingFilename;
					break;
				}
				case ImageType.Captured: {
                    imageID = this.ActivePlaybackFrame.ImageID;
                    imageFileName = this.ActivePlaybackFrame.FullCapturedFilename;
					break;
				}
			}

			if (imageID == -1)
				return;

			SingleFrameEditUndoInfo newUndo = new SingleFrameEditUndoInfo (imageID, imgType);
			SingleFrameEditUndoInfo oldUndo = null;

			// Order shouldn't matter
			switch (imgType) {
				case ImageType.Drawing: {
					oldUndo = SingleDrawingFrameEditUndoRedos.PushItem (newUndo, UndoRedoType.Undo);
					break;
				}
				case ImageType.Captured: {
					oldUndo = SingleCapturedFrameEditUndoRedos.PushItem (newUndo, UndoRedoType.Undo);
					break;
				}
			}

			// An entry displaced from the stack is disposed.
			if (oldUndo != null) {
				oldUndo.Dispose ();
			}

			// Copy so undo works
			string srcPath         = Path.Combine (DataFolderPath, Zu3DProject.DefaultImagePath);
			string srcFileAndPath  = Path.Combine (srcPath, imageFileName);
			string destFileAndPath = newUndo.FullPathToUndoFilename;
			// The copy runs on its own task and is not awaited, so the undo file may appear after
			// this method returns.
			Task.Factory.StartNew (() => {
				Utilities.TolerantFileCopy (srcFileAndPath, destFileAndPath);
			});
		}

        /// <summary>
        /// Undoes or redoes one frame image. It pops an entry of the given direction, saves the
        /// current project image into a new entry on the opposite stack, then restores the popped
        /// file. Returns false when that stack is empty.
        /// </summary>
        bool UndoRedoSingleFrameImage(UndoRedoType type, ImageType imgType)
		{
			SingleFrameEditUndoInfo itemToCurrent = null;

			// Order shouldn't matter
			switch (imgType) {
				case ImageType.Drawing: {
					itemToCurrent = SingleDrawingFrameEditUndoRedos.PopItem (type);
					break;
				}
				case ImageType.Captured: {
					itemToCurrent = SingleCapturedFrameEditUndoRedos.PopItem (type);
					break;
				}
			}

			if (itemToCurrent == null) {
				return false;
			}

			// The new entry keeps the same image ID, and PushOppositeItem places it on the other
			// stack. That way an undo can be redone, and a redo undone, on the same file.
			SingleFrameEditUndoInfo undo = new SingleFrameEditUndoInfo (itemToCurrent.ImageID, imgType);
			string             projImgPath = "";
			SingleFrameEditUndoInfo oldUndo = null;
			// Order shouldn't matter
			switch (imgType) {
				case ImageType.Drawing: {
					oldUndo = SingleDrawingFrameEditUndoRedos.PushOppositeItem (undo, type);
					projImgPath = AnimationFrame.drawingImagefilenameFromImageID (itemToCurrent.ImageID);
					break;
				}
				case ImageType.Captured: {
					oldUndo = SingleCapturedFrameEditUndoRedos.PushOppositeItem (undo, type);
					projImgPath = AnimationFrame.filenameFromImageID (itemToCurrent.ImageID);
					break;
				}
			}

			if (oldUndo != null) {
				oldUndo.Dispose ();
			}

			// Copy so undo works
			string srcFileAndPath  = itemToCurrent.FullPathToUndoFilename;
			string origPath = Path.Combine (DataFolderPath, DefaultImagePath, projImgPath);
			string previewPath = Path.Combine (DataFolderPath, PreviewImageFolder, projImgPath);
			string destFileAndPath = undo.FullPathToUndoFilename;
            // The current image is saved before being overwritten. If the popped entry has no
            // file, the project image is deleted.
            Utilities.TolerantFileCopy (origPath, destFileAndPath);
            if (File.Exists(srcFileAndPath)) {
                Utilities.TolerantFileCopy(srcFileAndPath, origPath);
            } else {
                Utilities.TolerantFileDelete(origPath);
            }
            
            // The preview file is removed and the thumbnail reset, then the timeline, film view
            // and chroma listeners are refreshed.
            Utilities.TolerantFileDelete (previewPath);

			ResetThumbnailImage ((long)itemToCurrent.ImageID);
            RefreshTimeLine?.Invoke();
            RefreshFilmView();
            ChromaKeysChanged?.Invoke();

			return true;
		}

		#endregion

		#region UNDO/REDO FOR ACTIONS ON FRAMES WITHIN CLIP
		/// <summary>
		/// True from just before the task starts until its continuation runs; the whole-clip entry
		/// points return early while it is set.
		/// </summary>
		public bool WholeClipProcessingActionIsUnderway { 
			get { return wholeClipProcessingActionIsUnderway; }
		}
		public event EventHandler WholeClipProcessingActionFinished;
		/// <summary>
		/// Processes the clip from index 0.
		/// </summary>
		void ApplyUndoAbleActionToClipImages(ZuVideoClip clip, ImageType imgType, string undoFolder, 
			Action<string> ImageProcessingAction, Action<string> ImageProcessedUpdate, Action CancelledAction)
		{
			ApplyUndoAbleActionToClipImages(clip, imgType, undoFolder, 0,
				ImageProcessingAction, ImageProcessedUpdate, CancelledAction);
		}

		/// <summary>
		/// Runs the delegates over each distinct image file of the clip from startFrmClipIdx on, in
		/// one background task. For each file it copies the original into undoFolder when one is
		/// given. It then calls ImageProcessingAction with the full path and ImageProcessedUpdate
		/// with the bare filename. Each step is skipped once cancellation is requested.
		/// </summary>
		void ApplyUndoAbleActionToClipImages (ZuVideoClip clip, ImageType imgType, string undoFolder, int startFrmClipIdx,
			Action<string> ImageProcessingAction, Action<string> ImageProcessedUpdate, Action CancelledAction)
		{
            if (wholeClipProcessingActionIsUnderway)
				return;

			// Only undoable runs, those with an undo folder, make this call.
			if (!String.IsNullOrWhiteSpace (undoFolder)) {
				EnsureFramesImagesAreNotUsedInOtherClips (clip, imgType);
			}

			// A set, so a file shared by several frames is processed once; its enumeration order
			// is not defined.
			HashSet<string> imageFilenames = new HashSet<string> ();
			clip.GetImagePaths (imgType, startFrmClipIdx, ref imageFilenames);

			RefreshTimeLine?.Invoke(); // Update icons for frames involved
            SomeFramesHaveBeenLockedForAccess?.Invoke();

			string imgSrcPath = Path.Combine(DataFolderPath, DefaultImagePath);
			// The previous token source is disposed and replaced, so
			// CancelWholeClipProcessingAsync targets the latest run.
			if (wholeClipProcessingCancellationSource != null) {
				wholeClipProcessingCancellationSource.Dispose ();
				wholeClipProcessingCancellationSource = null;
			}
			wholeClipProcessingCancellationSource = new CancellationTokenSource ();
			CancellationToken wholeClipProcessingCancellationToken = wholeClipProcessingCancellationSource.Token;

			wholeClipProcessingTask = new Task((object obj) => {
				wholeClipProcessingActionIsUnderway = true;
				lastWholeClipAction = WholeClipAction.None;
				// The set comes in as task state. If theProject becomes null the loop returns
				// early, and the continuation still clears the flag.
				foreach (string imgFilename in (HashSet<string>)obj) {
					if (theProject == null)
						return;

					// Cancellation is checked before each file and before each delegate. Seen at
					// the top of an iteration, it makes CancelledAction run once and stops the
					// loop. Arriving during the last file, it just ends the loop without
					// CancelledAction.
					if (!wholeClipProcessingCancellationToken.IsCancellationRequested) {
						string srcPath         = Path.Combine (imgSrcPath, imgFilename);

						if (!String.IsNullOrWhiteSpace (undoFolder)) {
							string destFileAndPath = Path.Combine (undoFolder, imgFilename);
							Utilities.TolerantFileCopy (srcPath, destFileAndPath);
						}

						if (!wholeClipProcessingCancellationToken.IsCancellationRequested && ImageProcessingAction != null) {
							ImageProcessingAction (srcPath);
						}
						if (!wholeClipProcessingCancellationToken.IsCancellationRequested && ImageProcessedUpdate != null) {
							ImageProcessedUpdate (imgFilename);
						}
					} else {
						if (CancelledAction != null) {
							CancelledAction ();
						}
						break;
					}
				}
				wholeClipProcessingActionIsUnderway = false;
			}, imageFilenames, wholeClipProcessingCancellationToken);

			// Runs after the task whatever its outcome, clears the flag and raises the finish
			// events. ActionAfterCancelingWholeClipProcessing is called after every run, not only
			// cancelled ones.
			wholeClipProcessingTask.ContinueWith ((arg) => {
				wholeClipProcessingActionIsUnderway = false;
				WholeClipProcessingActionFinished?.Invoke (this, null);
				if(ActionAfterCancelingWholeClipProcessing != null){
					ActionAfterCancelingWholeClipProcessing();
				}
                NoWholeClipActionExists?.Invoke(this, null);
            });

			// Set before Start so a call made before the task's first line already sees the action
			// as underway.
			wholeClipProcessingActionIsUnderway = true;
			wholeClipProcessingTask.Start ();
		}

		/// <summary>
		/// Only requests cancellation and returns. The task stops at its next check, then the
		/// continuation raises the finish events.
		/// </summary>
		public void CancelWholeClipProcessingAsync()
		{
			if (wholeClipProcessingCancellationSource != null) {
				wholeClipProcessingCancellationSource.Cancel ();
			}
		}

        #endregion
    }
}
