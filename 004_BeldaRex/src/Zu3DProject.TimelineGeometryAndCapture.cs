/*
 * Draws the timeline's row headers, ruler and in-progress drag previews, converts mouse Y and
 * pixel X into track and frame indexes, and feeds captured images into a chosen video track. The
 * layout helpers TopOfVideoTrack, BottomOfSoundTrack and FrameWidth drive both the drawing and the
 * hit-testing, so what is drawn and what is clicked share one geometry. Capture runs either
 * through UserCaptureNewImage(int), which raises RequestFrameCaptured, or through
 * CaptureNewImageFromLiveImage, which grabs a live image and passes it on. In both cases the
 * three-argument UserCaptureNewImage picks the track through GetCurrentCaptureTrack, records undo,
 * inserts the frames and refreshes the views. The capture track ID is read and written under a
 * lock, and startNewClip is a one-shot flag that each completed capture clears.
 */
using System;
using BrataTia;
using System.Collections.Generic;
using NAudio.Dsp;
using NAudio.Wave;
using System.Linq;
using System.Runtime;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace BeldaRex
{
	public partial class Zu3DProject : ISerializable
	{

		/// <summary>
		/// Draws one video row header, shifted up by the vertical scroll yOffset. The background
		/// rectangle starts 2 units above the track top and is 2 units taller than the track.
		/// </summary>
		private void DrawVideoTrackHeader(BrataTiaContext g, int yOffset, int TrackIndx)
		{
			RectangleF imgBounds = new RectangleF(0, TopOfVideoTrack(TrackIndx) - yOffset - 2, TimelineRowHeaderWidth, HeightOfVideoTrack(TrackIndx) + 2);
			// Reference-only tracks get no filled background or border, only the icon and badges.
			if (!IsVideoReferenceOnly(TrackIndx))
			{
				g.FillRectangle(ZuColor.LightGray, imgBounds);
				g.StrokeRectangle(ZuColor.DarkGray, 1, imgBounds);
			}

			// The clip keeps the centred icon inside this header's row. State is restored before
			// the camera and hidden badges are drawn, so those badges are not clipped.
			g.SaveState();
			g.SetClip(imgBounds);

			ZuImage imgDragHandle = LocalizeTools.VideoTrackIcon;
			// The active-track strip is only drawn when there is more than one video track. It is
			// a 10-unit-wide translucent band along the left edge.
			if (VideoTracks.Count>1 && TrackIndx == theProject.ActiveVideoTrackIndex)
			{
				// Highlight active track
				imgDragHandle = LocalizeTools.VideoTrackIcon;
				RectangleF activeTrackRect = new RectangleF(0, TopOfVideoTrack(TrackIndx) - 1, 10, HeightOfVideoTrack(TrackIndx) - 2);
				using (ZuColor color = new ZuColor(128, 255, 255, 0))
				{
					g.FillRectangle(color, activeTrackRect);
				}
					
			}
			// Icon pixel sizes are divided by RetinaScale to get layout units, then centred in the
			// header. Example: header width 60 and a 40 px icon at scale 2 give a width of 20 and
			// x = (60 - 20) / 2 = 20.
			g.DrawImage(imgDragHandle, new RectangleF(new PointF((TimelineRowHeaderWidth - imgDragHandle.Width / RetinaScale) / 2, TopOfVideoTrack(TrackIndx) + (HeightOfVideoTrack(TrackIndx) - imgDragHandle.Height / RetinaScale) / 2 - yOffset), new SizeF(imgDragHandle.Width / RetinaScale, imgDragHandle.Height / RetinaScale)), true, true);
			g.RestoreState();

			// TopOfVideoTrack(TrackIndx + 1) is the next track's top, so subtracting 17 places the
			// camera badge near this track's bottom right corner.
			if (IsVideoTrackCaptureTrack(TrackIndx))
			{
				// If this is the track that is the capture track, sign it as such
				g.DrawImage(LocalizeTools.SmallCameraIcon, new RectangleF(TimelineRowHeaderWidth - LocalizeTools.SmallCameraIcon.RetinaWidth - 2, TopOfVideoTrack(TrackIndx + 1) - yOffset - 17, LocalizeTools.SmallCameraIcon.RetinaWidth, LocalizeTools.SmallCameraIcon.RetinaHeight), true, true);
			}

			// Bounds check before indexing, since TrackIndx is used above without one. The hidden
			// badge sits at this track's bottom left corner.
			if (VideoTracks.Count>TrackIndx)
			{
				if (VideoTracks[TrackIndx].Hidden)
				{
					g.DrawImage(LocalizeTools.DisabledIcon, new RectangleF(2, TopOfVideoTrack(TrackIndx + 1) - yOffset - 19, LocalizeTools.DisabledIcon.RetinaWidth, LocalizeTools.DisabledIcon.RetinaHeight), true, true);
				}
			}


		}

		/// <summary>
		/// Sound headers always get a background. The rectangle starts 1 unit above the track top
		/// and is 3 units taller than the track, and the icon is centred in that same rectangle
		/// with its y truncated to an integer.
		/// </summary>
		private void DrawSoundTrackHeader(BrataTiaContext g, int yOffset, int SoundIndx)
		{
			RectangleF imgBounds = new RectangleF(0, (int)(TopOfSoundTrack(SoundIndx) - 1) - yOffset, TimelineRowHeaderWidth, activeSounds.HeightOfSoundTrack(SoundIndx) + 3);

			g.FillRectangle(ZuColor.LightGray, imgBounds);
			g.StrokeRectangle(ZuColor.DarkGray, 1, imgBounds);

			ZuImage imgDragHandle = LocalizeTools.AudioTrackIcon;
			g.DrawImage(imgDragHandle, new RectangleF(new PointF((TimelineRowHeaderWidth - imgDragHandle.Width / RetinaScale) / 2, (int)(TopOfSoundTrack(SoundIndx) - 1 + (activeSounds.HeightOfSoundTrack(SoundIndx) + 3 - imgDragHandle.Height / RetinaScale) / 2) - yOffset), new SizeF(imgDragHandle.Width / RetinaScale, imgDragHandle.Height / RetinaScale)), true, true);

		}

		/// <summary>
		/// Renders a plain header tile off screen. The underlying image is read out before the
		/// drawing context is disposed and is then returned to the caller.
		/// </summary>
		private ZuImage GetTimelineRowHeaderImage(int height)
		{
			BrataTiaContext imgContext = BrataTiaContext.ForImage(TimelineRowHeaderWidth, height);

			RectangleF imgBounds = imgContext.VisibleRect;
			imgContext.FillRectangle(ZuColor.LightGray, imgBounds);
			imgContext.StrokeRectangle(ZuColor.DarkGray, 1, imgBounds);

			ZuImage underlyingImage = imgContext.UnderLyingImage;
			imgContext.Dispose();

			return underlyingImage;
		}

		/// <summary>
		/// Asks every track in index order to cut its selected frames, passing each track its own
		/// index, and joins the results into one list.
		/// </summary>
		private List<ZuTimelineObject> CutSelectedFrames()
		{
			List<ZuTimelineObject> movingFrames = new List<ZuTimelineObject>();

			for (int i = 0; i < VideoTracks.Count; i++)
			{
				movingFrames.AddRange(VideoTracks[i].CutSelectedFrames(i));
			}
			return movingFrames;
		}

		/// <summary>
		/// Same gathering as the cut, but through each track's CopySelectedFrames.
		/// </summary>
		private List<ZuTimelineObject> CopySelectedFrames()
		{
			List<ZuTimelineObject> copyingFrames = new List<ZuTimelineObject>();

			for (int i = 0; i < VideoTracks.Count; i++)
			{
				copyingFrames.AddRange(VideoTracks[i].CopySelectedFrames(i));
			}
			return copyingFrames;
		}

		/// <summary>
		/// Draws each dragged object at its pickup position shifted by FrameOffset frames and
		/// TrackOffset tracks. A null list draws nothing, and each object is tested against sound,
		/// title, video clip and frame selection in turn.
		/// </summary>
		public void DrawDraggingTimeLineObjects(BrataTiaContext g, RectangleF VisibleArea, List<ZuTimelineObject> DraggingObjects, int FrameOffset, int TrackOffset,BrataTia.PointF draggingPos)
		{
			if (DraggingObjects != null)
			{
				foreach (ZuTimelineObject timelineObject in DraggingObjects)
				{
					ZuSound zuSound = timelineObject as ZuSound;
					if (zuSound != null)
					{
						// widen the visible area to the left so the sound is drawn under the row headers too
						RectangleF adjustedVisibleArea = new RectangleF(VisibleArea.Left - TimelineRowHeaderWidth, VisibleArea.Top, VisibleArea.Width + TimelineRowHeaderWidth, VisibleArea.Height);
						activeSounds.DrawDraggingSound(g, zuSound, adjustedVisibleArea, TopOfSoundTrack(0), FrameWidth);
					}

					ZuTitle zuTitle = timelineObject as ZuTitle;
					if (zuTitle != null)
					{
						// Titles shift only in time; TrackOffset is not applied to them.
						ZuTitle.DrawFloatingTitle(g, zuTitle.StartFrameIndex + FrameOffset, zuTitle.EndFrameIndx + FrameOffset, this);
					}

					ZuVideoClip zuVideoClip = timelineObject as ZuVideoClip;
					if (zuVideoClip != null)
					{
						// Example: start frame 10, FrameOffset 3 and FrameWidth 8 give left = 104.
						int left = (int)((zuVideoClip.StartFrameIndex + FrameOffset) * FrameWidth);
						// The target row is the clip's own track index plus the offset, but the
						// height still comes from the clip's original track ID.
						int trackIndx = VideoTrackIndxFromID(zuVideoClip.VideoTrackID)+TrackOffset;
						RectangleF clipRect = new RectangleF(left, TopOfVideoTrack(trackIndx) - 5, (int)(FrameWidth * zuVideoClip.LengthInFrames - 2), HeightOfVideoTrackByID(zuVideoClip.VideoTrackID));

						g.StrokeRectangle(ZuColor.Red, 1, clipRect);
						using (ZuColor color = ZuColor.FromARGB(200, 255, 255, 0))
						{
							g.FillRectangle(color, clipRect);
						}

						ZuImage imgClip = null;
						if (zuVideoClip.FirstVisibleFrame != null)
						{
							imgClip = GetThumbnailImage(zuVideoClip.FirstVisibleFrame);
						}

						double imgW = 0;
						if (imgClip != null)
						{
							// Any exception while scaling or drawing the thumbnail is caught and
							// ignored, and the thumbnail is disposed afterwards in every case.
							try
							{
								int spacer = 3;
								// The thumbnail is scaled to fill the clip height minus 3-unit
								// margins, and its width is capped at the clip width minus the
								// margins. Example: clip height 46 and a 480x270 image give a
								// ratio of 40/270 and a width of 71.
								double imgRatio = (clipRect.Height - spacer*2) / imgClip.Height;
								imgW = (int)(imgClip.Width * imgRatio);
								if (imgW>clipRect.Width-spacer * 2)
								{
									imgW = clipRect.Width-spacer * 2;
								}
								g.DrawImage(imgClip, new RectangleF((int)clipRect.Left+spacer, (int)clipRect.Top+spacer, (int)imgW, (int)(clipRect.Height - spacer*2)), true, true);
							}
							catch
							{
                                
							}
							imgClip.Dispose();
						}
					}

					ZuFrameSelection zuFrameSelection = timelineObject as ZuFrameSelection;
					if (zuFrameSelection != null)
					{
						// Dragged frame selections are drawn by DrawDraggingFrames with the same
						// offsets.
						DrawDraggingFrames(zuFrameSelection, FrameOffset, TrackOffset,g);
					}

				}
			}
		}

		// motion or stereo moves
		private void PlaceFrames(List<ZuFrameSelection> DraggedFrames, int FrameOffset, int TrackOffset, MoveFramesActions action)
		{
			// An empty list does nothing. Each selection's destination is its own start frame and
			// track index plus the drag offsets.
			if (DraggedFrames.Count > 0)
			{
				// organise them into their track indexes. 
				List<MoveFramesData> framesToMove = new List<MoveFramesData>();
				foreach (ZuFrameSelection trackFrames in DraggedFrames)
				{
					int startPos = trackFrames.StartFrameIndex + FrameOffset;
					int destTrackIndx = (int)(trackFrames.VideoTrackIndex) + TrackOffset;
					framesToMove.Add(new MoveFramesData(startPos, destTrackIndx, trackFrames));
				}
				// place them into their new video tracks
				PlaceFrames(framesToMove);

				// if we are cutting then paste, we will need to clear the moved objects.
				if (action==MoveFramesActions.PasteFromCut || action == MoveFramesActions.MoveInTimeLine)
				{
					// Cut-paste and timeline moves clear the caller's list once the frames are
					// placed. Any other action leaves the list intact.
					DraggedFrames.Clear();
				}
			}
		}

		// motion or stereo moves
		private void PlaceFrames(List<MoveFramesData> framestoMove)
		{
			foreach (MoveFramesData track in framestoMove)
			{
				// Destinations outside the track range are skipped without error.
				if (VideoTracks.Count> track.DestVideoTrackIndx && track.DestVideoTrackIndx>=0)
				{
					VideoTracks[track.DestVideoTrackIndx].PlaceFramesAtIndex(track.framesToMove.FrameList, track.DestFrameIndx);
				}
			}
			// The animation length is recomputed once, after every track has received its frames.
			UpdateAnimationLength();
		}

		/// <summary>
		/// The title lane has a single row, so it maps to 0, as does any unlisted track type.
		/// </summary>
		private int GetTrackIndexFromY(TimelineTrackType trackType, int Y)
		{
			switch(trackType)
			{
				case TimelineTrackType.Video:
					return VideoTrackIndxFromMouseY(Y);

				case TimelineTrackType.Audio:
					return SoundTrackFromMouseY(Y);

				case TimelineTrackType.Titles:
					return 0;
			}

			return 0;
		}

		/// <summary>
		/// Walks the track bottoms until y falls inside one. A y above the bottom of track 0,
		/// including negative values, gives 0, and a y below the last track gives VideoTrackCount -
		/// 1. Example: bottoms 50, 100, 150 with y = 120 returns 2, and y = 400 also returns 2.
		/// </summary>
		public int VideoTrackIndxFromMouseY(int y)
		{
			if (y < BottomOfVideoTrack(0))
			{
				return 0;
			}

			int trackIndx = 1;
			do
			{
				if (y >= BottomOfVideoTrack(trackIndx - 1) && y < BottomOfVideoTrack(trackIndx))
				{
					if (trackIndx < VideoTrackCount)
					{
						return trackIndx;
					}
				}
				trackIndx++;
			} while (trackIndx < VideoTrackCount);		

			if (trackIndx < VideoTrackCount)
				return trackIndx;

			return VideoTrackCount-1;
		}

		/// <summary>
		/// The boundaries here are the track midpoints, so the result is the gap a drop would fill.
		/// Example: bottoms 50, 100, 150 and heights of 50 put the midpoints at 25, 75 and 125, so
		/// y = 90 returns 1. Any y past the last midpoint returns VideoTrackCount - 1.
		/// </summary>
		public int VideoTrackIndxFromMouseYCentred(int y)
		{
			if (y < BottomOfVideoTrack(0) - HeightOfVideoTrack(0) / 2)
			{
				return 0;
			}

			
			int trackIndx = 1;
			do
			{
				if (y >= BottomOfVideoTrack(trackIndx-1) - HeightOfVideoTrack(trackIndx - 1) / 2 && y < BottomOfVideoTrack(trackIndx) - HeightOfVideoTrack(trackIndx) / 2)
				{
					return trackIndx;
				}
				trackIndx++;
			} while (trackIndx < VideoTrackCount);
			return trackIndx-1;
		}

		/// <summary>
		/// Convenience overload that discards the half-of-track flag.
		/// </summary>
		public int SoundTrackFromMouseY(int y)
		{
			bool below;
			return SoundTrackFromMouseY(y, out below);
		}

		/// <summary>
		/// Also reports whether y is in the lower half of the matched track. A y above the bottom
		/// of track 0 returns 0 with below left false.
		/// </summary>
		public int SoundTrackFromMouseY(int y,out bool below)
		{
			below = false;
			if (y<BottomOfSoundTrack(0))
			{
				return 0;
			}
			int soundIndx = 1;

			do
			{
				// Example: bottoms 200 and 260 with a height of 60 for track 1 and y = 230. The
				// test 200 <= 230 < 260 matches track 1, and 230 >= 200 + 30, so below is true.
				if (y>=BottomOfSoundTrack(soundIndx-1) && y <BottomOfSoundTrack(soundIndx))
				{
					// is it in the upper or the lower half of the track?
					if (y>=BottomOfSoundTrack(soundIndx-1)+activeSounds.HeightOfSoundTrack(soundIndx)/2)
					{
						below = true;
					}
					else
					{
						below = false;
					}
					return soundIndx;

				}
				// The loop ends once the next track's bottom is no longer above y, and that index
				// is returned without the half test.
				soundIndx++;
			}
			while (BottomOfSoundTrack(soundIndx)<y);

			return soundIndx;
		}

		/// <summary>
		/// Snaps a scroll position to the nearest frame boundary. Example: FrameWidth 8 and x = 21
		/// give 21/8 = 2.625, which rounds to 3, so the result is 24.
		/// </summary>
		public double RoundToNearestFrameEdge(double xScrollPos)
		{
			return Math.Round((int)Math.Round(xScrollPos / FrameWidth) * FrameWidth);
		}

		/// <summary>
		/// Truncates, so any x inside a frame maps to that frame. Small negative x values truncate
		/// toward zero and give frame 0.
		/// </summary>
		public int FrameIndxFromPixelX(double x)
		{
			return (int)(x / FrameWidth);
		}

		/// <summary>
		/// Shifting by half a frame makes the result change at frame centres. Example: FrameWidth 8
		/// and x = 12 give (12 - 4) / 8 = 1.
		/// </summary>
		public int FrameIndxFromPixelXCentered(int x)
		{
			return (int)((x - FrameWidth / 2) / FrameWidth);
		}

		/// <summary>
		/// The increment and the read happen together under the lock, so concurrent callers each
		/// get a distinct ID.
		/// </summary>
		internal int GetNextFrameID()
		{
			int result;
			lock (nextFrameIdLocker)
			{
				nxtFrameId++;
				result = nxtFrameId;
			}
			return result;
		}

		[JsonProperty]
		Guid CaptureTrackID
		{
			get
			{
				Guid result;
				lock (capTrackIDLocker)
				{
					result = new Guid(_captureTrackID.ToByteArray());
				}
				return result;
			}
			set
			{
				lock (capTrackIDLocker)
				{
					_captureTrackID = value;
				}
			}
		}

		public void SetCaptureTrack(int trackIndx)
		{
			SetCaptureTrack(VideoTrackIDFromIndx(trackIndx));
		}

		/// <summary>
		/// Storing a capture track also switches the capture mode to SpecifiedVideoTrack.
		/// </summary>
		public void SetCaptureTrack(Guid VideoTrackID)
		{
			CaptureTrackID = VideoTrackID;

			// Once you have made a Capture Track, then it's on. You can have as many Capture tracks you want without thinking
			// The user can break the connection however as soon as they do any editing or adding other video tracks
			TheInterfaceSettings.CaptureTrackMode = InterfaceSettings.CaptureImageTrackMode.SpecifiedVideoTrack;
			RefreshTimeLine();
		}

		public int CaptureTrackIndex
		{
			get
			{
				// Resolves the stored ID to its current index, so the value follows the track if
				// tracks are reordered.
				return VideoTrackIndxFromID(CaptureTrackID);
			}
		}

		/// <summary>
		/// In active-track mode the active track's ID is copied in first. An empty ID, or one that
		/// no longer matches a track, falls back to the first track and that fallback is stored. At
		/// least one video track must exist.
		/// </summary>
		private ZuVideoTrack GetCurrentCaptureTrack()
		{
			if (theInterfaceSettings.CaptureTrackMode == InterfaceSettings.CaptureImageTrackMode.ActiveVideoTrack)
			{
				CaptureTrackID = ActiveVideoTrackID;
			}
			if (CaptureTrackID == Guid.Empty)
			{
				CaptureTrackID = VideoTracks[0].VideoTrackID;
			}
			ZuVideoTrack captureTrack = VideoTracks.GetTrack(CaptureTrackID);
			if (captureTrack == null)
			{
				CaptureTrackID = VideoTracks[0].VideoTrackID;
				captureTrack = VideoTracks.GetTrack(CaptureTrackID);
			}
			return captureTrack;
		}

		public double GetTransparencyOfSelectedClips()
		{
			// return a value if there is one to be had, if they are different, just return the top result
			double result = 0;
			// Zero doubles as "no selected clip in this track", so if every track reports 0 the
			// result is 1. A real transparency of 0 therefore also reads back as 1.
			foreach(ZuVideoTrack track in VideoTracks)
			{
				var thisResult = track.GetTransparencyForSelectedClip();
				if (thisResult != 0)
				{
					if (result == 0)
					{
						// take the first valid result
						result = thisResult;
					}
				}
			}
			if (result==0)
			{
				result = 1;
			}
			return result;

		}

		/// <summary>
		/// Key frames are stored relative to the clip start with Quad tweening. Example: cursor 25
		/// in a clip starting at 20 stores the key at 5. With no active clip nothing happens.
		/// </summary>
		public void SetKeyFrame(ZuMatrixData data)
		{
			ZuVideoClip clip = GetActiveVideoClip();
			if (clip==null)
			{
				return;
			}
			clip.AddKeyFrame(currentNodeIndx- clip.startIndex, data, ZuVideoClip.KeyFrameTweenType.Quad);
			RefreshFilmView();
			RefreshTimeLine();
		}

		public void GoToNextKeyFrame()
		{
			// The search runs only on the active video track, and its result goes straight to
			// UserGotoFrameIndex.
			int frameIndx = VideoTracks[activeVideoTrackIndex].FindNextKeyFrame(currentNodeIndx);
			UserGotoFrameIndex(frameIndx);
		}
		public void GoToPreviousKeyFrame()
		{
			int frameIndx = VideoTracks[activeVideoTrackIndex].FindPreviousKeyFrame(currentNodeIndx);
			UserGotoFrameIndex(frameIndx);
		}

		public void RemoveKeyFrame()
		{
			ZuVideoClip clip = GetActiveVideoClip();
			if (clip == null)
				return;
			// Uses the same clip-relative offset as SetKeyFrame, so removal finds the key that was
			// stored there.
			clip.RemoveKeyFrame(currentNodeIndx - clip.startIndex);
			RefreshFilmView();
			RefreshTimeLine();
		}

		public void SetActiveClipCrops(RectangleF rect)
		{
			var clip = GetActiveVideoClip();
			if (clip == null)
				return;
			// Only the film view is refreshed after the crop is set; the timeline is not redrawn.
			clip.CropRectangle = rect;


			RefreshFilmView();
		}

		public void SetTransparencyOfSelectedClips(double value)
		{
			foreach (ZuVideoTrack track in VideoTracks)
			{
				track.SetTransparencydOfSelectedClips(value);
			}
			RefreshFilmView();
		}
		

		public double GetSpeedAdjustmentOfSelectedClips()
		{
			// return a value if there is one to be had, if they are different, just return the top result
			double result = 0;
			// Uses the same zero-as-missing rule as the transparency getter: the first non-zero
			// speed wins, and 1 is returned when none is found.
			foreach (ZuVideoTrack track in VideoTracks)
			{
				var thisResult = track.GetSpeedValueForSelectedClip();
				if (thisResult != 0)
				{
					if (result == 0)
					{
						// take the first valid result
						result = thisResult;
					}
				}
			}
            if (result == 0)
			{
				result = 1;
			}
			return result;
		}

		public void UserChangeSpeedOfSelectedClips(double speed)
		{
			foreach (ZuVideoTrack track in VideoTracks)
			{
				track.ChangeSpeedOfSelectedClips(speed);
			}
			// The animation length is recomputed after all tracks have changed and before the
			// timeline is redrawn.
			UpdateAnimationLength();
			RefreshTimeLine();
		}

		/// <summary>
		/// Calls each track's FakeChangeSpeedOfSelectedClips, then follows the same length-update
		/// and refresh order as the real speed change.
		/// </summary>
		public void UserFakeChangeSpeedOfSelectedClips(double speed)
		{
			foreach (ZuVideoTrack track in VideoTracks)
			{
				track.FakeChangeSpeedOfSelectedClips(speed);
			}
			UpdateAnimationLength();
			RefreshTimeLine();
		}

		public void StartNewClip()
		{
			// The flag is read and cleared by the next capture.
			startNewClip = true;
		}

		public void UserCaptureNewImage(int nFrameHold)
		{
			// With no subscriber to RequestFrameCaptured, the request does nothing.
			if (RequestFrameCaptured!=null)
			{
				RequestFrameCaptured(nFrameHold);
			}
		}

		public AnimationFrame CaptureNewImageFromLiveImage(int nFrameHold)
		{
			// We will start the liveview first so that even if we need to refresh it, it is on the liveview
			// window first. 
			StartLiveView();

			ChromaKey[] Keys;
			// The chroma keys returned alongside the image are passed into the new frame
			// unchanged.
			ZuImage newImage = ZuLiveImage.Instance.CaptureImage(out Keys);

			return UserCaptureNewImage(nFrameHold, newImage, Keys);

		}

		public AnimationFrame UserCaptureNewImage(int nFrameHold, ZuImage newImage, ChromaKey[] keys)
		{
			// Length updates are suspended so inserting frames does not recompute the animation
			// length per step; the early return on a null image below resumes them too.
			SuspendUpdateAnimationLength();
			// The capture track is resolved before the null-image check, so a fallback to the
			// first track may be stored even when no frame is added.
			ZuVideoTrack captureTrack = GetCurrentCaptureTrack();

			if (newImage == null)
			{
				ResumeUpdateAnimationLength();
				return null;
			}
			// The undo state is saved only once a non-null image is known.
			SaveStateForUndo(UndoActionType.EditFrames, LocalizeTools.GetString("urCaptureNewFrame"));
			

			AnimationFrame newAnimFrame = AnimationFrame.CreateForCapturedImage(newImage, keys, this);

			if (theInterfaceSettings.CaptureInsertMode == InterfaceSettings.CaptureImageInsertMode.PositionOfPlayCursor)
			{
				// In play-cursor mode the frames are inserted after the current frame and the cursor
				// then steps to the last of them, so successive captures land in order.
				newAnimFrame = captureTrack.InsertNewFrameAtIndex(newAnimFrame, nFrameHold, CurrentFrameIndex);
				// Example: cursor 10 and a hold of 3 move the cursor to frame 13 on the capture
				// track.
				GotoFrameAtIndx(CurrentFrameIndex + nFrameHold, captureTrack.VideoTrackID);
				ScrollHorizontalToFrame(CurrentFrameIndex + 1, 0.5, false);
			}
			else
			{
				// When the last frame came from a video source, a new clip is forced.
				if (LastFrameOfCaptureTrack!=null)
				if (LastFrameOfCaptureTrack.LoadImageFromVideoSource != null)
				{
					// By figuring this out here, a) it makes it thread save, and b) it doesn't really care what the last frame of the 
					// video is doing because it will just use the same digitizer as the last one - meaning it will be nice and speedy
					// to come to grips with capturing on any digitizer
					startNewClip = true;
				}

				// In append mode the frames go to the end of the track, and the cursor and scroll
				// move one frame past the new last frame.
				newAnimFrame = captureTrack.AddNewFrameAtEndOfTrack(newAnimFrame, nFrameHold, startNewClip);
				GotoFrameAtIndx(captureTrack.LastFrameIndx + 1, captureTrack.VideoTrackID);
				ScrollHorizontalToFrame(captureTrack.LastFrameIndx + 1, 0.5, false);
			}


			
			// Clearing the flag means only the capture right after StartNewClip, or a
			// video-sourced last frame, begins a new clip.
			startNewClip = false;
			ResumeUpdateAnimationLength(true);
			RefreshTimeLine();
			RefreshTimelineFunctionBtns();
			RefreshFilmView();

			
			// CompactOnce asks the runtime to compact the large object heap during the next
			// blocking full collection, which GC.Collect forces at once.
			GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
			GC.Collect();
			
			makeDirty();

			// The event receives the frame returned by the track, not the one created before
			// insertion.
			if (FrameCaptured!=null)
			{
				FrameCaptured(newAnimFrame);
			}
			return newAnimFrame;
		}

		private void DrawVideoTracks(int firstVisibleIndx, int lastVisibleIndx, RectangleF visibleArea, BrataTiaContext g)
		{
			for (int i = 0; i < VideoTracks.Count; i++)
			{
				// Each track draws itself at its own top with the current zoom, limited to the
				// visible frame range.
				VideoTracks[i].DrawVideoTrack(g, firstVisibleIndx, lastVisibleIndx, visibleArea, TopOfVideoTrack(i), TimeLineZoom);
			}
		}

		private void DrawFades(int firstVisibleIndx, int lastVisibleIndx, BrataTiaContext g)
		{
			for (int i = 0; i < VideoTracks.Count; i++)
			{
				VideoTracks[i].DrawClipFades(g, firstVisibleIndx, lastVisibleIndx, TopOfVideoTrack(i),TimeLineZoom);
			}
			activeSounds.DrawSoundFades(g, firstVisibleIndx, lastVisibleIndx, TopOfSoundTrack(0));
			// The title lane is drawn at y = 30, directly under the 30-unit ruler drawn by
			// DrawTimelineTopBar.
			Titles.DrawTitleFades(g, firstVisibleIndx, lastVisibleIndx, 30, TitleTrackHeight);
		}

		private void DrawGrabHandles(int firstVisibleIndx, int lastVisibleIndx, BrataTiaContext g)
		{
			for (int i = 0; i < VideoTracks.Count; i++)
			{
				VideoTracks[i].DrawClipGrabRects(g, firstVisibleIndx, lastVisibleIndx, TopOfVideoTrack(i), TimeLineZoom);
			}

			// Sound grab handles use the top of sound track 0 as their reference, and titles use
			// the fixed y = 30 lane.
			activeSounds.DrawGrabRects(g, firstVisibleIndx, lastVisibleIndx, TopOfSoundTrack(0), TimeLineZoom);
			Titles.DrawGrabRects(g, firstVisibleIndx, lastVisibleIndx, 30, TitleTrackHeight);
		}


		public void UpdateSoundEndOffset(ZuSound snd, int EndOffset)
		{
			snd.SetEndOffset(EndOffset);
		}

		/// <summary>
		/// Draws the ruler strip, translated by YScroll so that it scrolls with the view.
		/// </summary>
		private void DrawTimelineTopBar(BrataTiaContext g, double YScroll, RectangleF visibleRect, RectangleF bounds, int StartIndx,int EndIndx,bool drawNumbers)
		{
			SizeF winSize = GetTimeLineWindowSize();
			
			double left = visibleRect.X;
			double right = visibleRect.X + visibleRect.Width;

			double EndOfRuler = 30;
			RectangleF rulerRect = new RectangleF(visibleRect.X, 0, visibleRect.Width, EndOfRuler);

			int NumbersOffSet = 12;
			string fontName = "Arial";

			g.SaveState();
			g.TranslateTransform(0, YScroll);

			g.FillRectangle(ZuColor.LightGray, rulerRect);
			int nLines = 4;
			// 211 / 4 = 52, so four lines at y = 30, 29, 28 and 27 get grey levels 0, 52, 104 and
			// 156, forming a dark-to-light edge.
			int offset = (255 - 44) / nLines;

			for (int i = 0; i < nLines; i++)
			{
				double top = 30 - i;
				using (ZuColor col = ZuColor.FromARGB(255, (byte)(i * offset), (byte)(i * offset), (byte)(i * offset)))
				{
					g.DrawLines(col, 1, new PointF[2] { new PointF(left, top), new PointF(right, top) });
				}

			}


			bool isFramesPerPixel = (this.TimeLineZoom == TimeLineState.ZoomedIn);
			ZuFont fnt = ZuFont.WithFontFamilyName(fontName, NumbersOffSet);
			double BigLineStart = 12;
			double LittleLineStart = 21;
			double LineEnd = 30;
			double LittleLoop = LittleLineStart;
			// The first assignment is overwritten. Major ticks run from the visible height up to y
			// = 12, so they extend down across the tracks.
			LittleLoop = visibleRect.Height;

			if (isFramesPerPixel)
			{
				// Draw Frame Numbers
				for (int i = StartIndx - 2; i < EndIndx + 2; i++)
				{
					if (i >= 0)
					{
						if (drawNumbers)
						{
							// Labels are one-based and zero-padded: frame 0 shows "#001".
							string number = "#" + (i + 1).ToString("000");
							SizeF measure = new SizeF(16, 16);
							measure = g.MeasureString(number, fnt);
							// Each label is centred on its frame's right edge.
							g.DrawString(number, fnt, new PointF(FrameLeftEdge(i) + FrameWidth - measure.Width / 2, 0), ZuColor.Black);
						}
					}
					// Draw Lines
					double linestart = FrameLeftEdge(i);
					using (ZuColor col = ZuColor.FromARGB(0.5, 0.10, 0.10, 0.10))
					{
						g.DrawLine(col, 1, new PointF(linestart, LittleLoop), new PointF(linestart, BigLineStart));

						// Four minor ticks, at 0.2 to 0.8 of a frame, are drawn between y = 21 and
						// y = 30.
						for (double dFrame = 0.2; dFrame < 1; dFrame += 0.2)
						{
							double lineDrawStart = Math.Round(linestart + FrameWidth * dFrame);
							g.DrawLine(col, 1, new PointF(lineDrawStart, LineEnd), new PointF(lineDrawStart, LittleLineStart));
						}
					}

				}
			}
			else
			{
				// In zoomed-out mode the ruler works in seconds: the visible frame range is
				// divided by FrameRate.
				double startLoc = (int)Math.Floor((double)StartIndx / (double)FrameRate);
				double endLoc = ((double)EndIndx / (double)FrameRate);

				if (startLoc < 0)
				{
					startLoc = 0;
				}
				// The first step estimate is the seconds visible divided by 10. Example: width
				// 1000, scale 1, FrameWidth 10 and rate 25 give 0.4 s. It is then snapped to the
				// spacers entry whose midpoint band contains it; the end entries are never chosen,
				// and with no match the estimate stays.
				double delatSize = winSize.Width * RetinaScale / FrameWidth / FrameRate / 10;
				for (int i = 1; i < spacers.Length - 1; i++)
				{
					double spacerBottom = spacers[i] - (spacers[i] - spacers[i - 1]) / 2;
					double spacerTop = spacers[i] + (spacers[i + 1] - spacers[i]) / 2;
					if (delatSize > spacerBottom && delatSize < spacerTop)
					{
						delatSize = spacers[i];
						break;
					}

				}

				// Both ends are aligned to multiples of the step and widened by two steps.
				// Example: start 3 s with step 0.5 gives 6 * 0.5 - 1 = 2.
				startLoc = (int)(startLoc / delatSize) * delatSize - delatSize * 2;
				endLoc = (int)(endLoc / delatSize) * delatSize + delatSize * 2;
				// strangeness to force 100s of minutes line
				bool forceminhundreds = (double)LastAnimationFrameIndx / FrameRate > 60;
				// from here we can get the width of the delta
				double deltaW = delatSize * FrameRate * FrameWidth;

				for (double timeLoc = startLoc; timeLoc < endLoc; timeLoc += delatSize)
				{
					// get left edge
					double xLoc = timeLoc * FrameRate * FrameWidth;

					// Example: 75.5 s gives seconds 75, dec 50 and minutes 1, then seconds 15, so
					// the label reads "1:15.50". Animations longer than 60 s always show the
					// minutes prefix, and once a label reaches a minute the later labels keep it.
					int seconds = (int)Math.Floor(timeLoc);
					int dec = (int)((timeLoc - seconds) * 100);

					int minutes = 0;
					if (seconds >= 60)
					{
						minutes = seconds / 60;
					}

					if (forceminhundreds || minutes != 0)
					{
						forceminhundreds = true;
					}

					// take minutess out of it
					seconds = seconds - minutes * 60;

					string number = seconds.ToString();

					if (dec != 0)
					{
						number += "." + dec.ToString("00");
					}
					if (forceminhundreds)
					{
						number = minutes.ToString() + ":" + number;
					}

					bool deccase = false;
					if (dec != 0)
					{
						deccase = true;
					}

					// Fractional-second labels are drawn 4 units lower than whole-second labels.
					double numStart = 0;
					if (deccase)
					{
						numStart = 4;
					}

					if (drawNumbers)
					{
						// draw frame number
						SizeF size = g.MeasureString(number, fnt);
						g.DrawString(number, fnt, new PointF(xLoc - size.Width / 2, numStart), ZuColor.Black);
					}
					// draw lines
					using (ZuColor col = ZuColor.FromARGB(0.5, 0.10, 0.10, 0.10))
					{
						g.DrawLine(col, 1, new PointF(xLoc, LittleLoop), new PointF(xLoc, BigLineStart));

						for (double dFrame = 0.2; dFrame < 1; dFrame += 0.2)
						{

							// Minor ticks split each step's pixel width deltaW into fifths.
							double lineDrawStart = Math.Round(xLoc + deltaW * dFrame);
							g.DrawLine(col, 1, new PointF(lineDrawStart, LineEnd), new PointF(lineDrawStart, LittleLineStart));
						}
					}

				}
			}
			g.RestoreState();
		}

		/// <summary>
		/// Returns the largest number of frames from the cursor to the end of any clip under the
		/// cursor, or 0 when none is. Example: cursor 40 with clips ending at 55 and 70 gives 30.
		/// </summary>
		internal int GetDistanceToEndOfLongestCurrentClip()
		{
			int result = 0;
			foreach (ZuVideoTrack track in VideoTracks)
			{
				ZuVideoClip clip = track.ClipFromIndex(CurrentFrameIndex);
				if (clip != null)
				{
					result = Math.Max(result, clip.EndFrameIndx - CurrentFrameIndex);
				}
			}
			return result;
		}

		private void DrawDraggingFade(BrataTiaContext g, FadeDragInformation fadeInfo, FadeDirection direction, bool selected)
		{
			double top = 0;
			double height = 0;
			// Picks the lane geometry for the track type; the title lane is the fixed y = 30 band.
			// Any other direction value draws nothing.
			switch (fadeInfo.TrackType)
			{
				case TimelineTrackType.Video:
					top = TopOfVideoTrack(fadeInfo.trackIndx);
					height = HeightOfVideoTrack(fadeInfo.trackIndx);
					break;

				case TimelineTrackType.Audio:
					top = TopOfSoundTrack(fadeInfo.trackIndx);
					height = activeSounds.HeightOfSoundTrack(fadeInfo.trackIndx);
					break;

				case TimelineTrackType.Titles:
					top = 30;
					height = TitleTrackHeight;
					break;
			}


			if (direction == FadeDirection.FadeIn)
			{
				ZuTimelineObject.DrawFadeIn(g, FrameWidth, top, height, height, fadeInfo.startFrmIndx, fadeInfo.lengthInFrames, selected);
			}
			else
			if (direction == FadeDirection.FadeOut)
			{
				ZuTimelineObject.DrawFadeOut(g, FrameWidth, top, height, height, fadeInfo.startFrmIndx, fadeInfo.lengthInFrames, selected);
			}
        }

		/// <summary>
		/// Draw order is fades, then the dropped sound, then dragged objects, then track-drag
		/// previews, so later items are drawn over earlier ones.
		/// </summary>
		private void DrawDraggingObjects(BrataTiaContext g, RectangleF VisibleArea)
		{
			if (draggingFade!=null)
			{
				if (draggingFade.FadeInObject != null)
					DrawDraggingFade(g, draggingFade.FadeInObject, FadeDirection.FadeIn, true);
				if (draggingFade.FadeOutObject != null)
					DrawDraggingFade(g, draggingFade.FadeOutObject, FadeDirection.FadeOut, true);
			}

            if (droppingSound != null)
			{
				int trackIndex = droppingSound.SoundTrackIndx;
				double top = TopOfSoundTrack(trackIndex);
				double height = activeSounds.HeightOfSoundTrack(trackIndex);

				droppingSound.DrawSound(g, VisibleArea, top, height, FrameWidth,false,false);
			}

			// we are dragging timeline objects if we are here
			if (curTimeLineAction == TimelineUserAction.DraggingTimelineObject)
			{
				// OffSet from where I picked it up
				int FrameOffset = curLocationInfo.FrameIndx - draggingStartInfo.FrameIndx;
				int TrackOffset = curLocationInfo.TrackIndx - draggingStartInfo.TrackIndx;
				DrawDraggingTimeLineObjects(g, VisibleArea, draggingTimelineObjects, FrameOffset, TrackOffset, draggingPos);
			}

			if (curTimeLineAction == TimelineUserAction.DraggingVideoTrack)
			{
				// we need to draw the video track we are dragging
				if (imgDragTrack != null)
				{
					g.SaveState();
					g.TurnOnTransparency(0.5);
					// The track image is drawn at half opacity. Subtracting the pickup Y keeps the
					// point that was grabbed under the cursor.
					double Top = TopOfVideoTrack(DraggingVideoTrackIndx) - draggingStartInfo.ActualPosition.Y;
					g.DrawImage(imgDragTrack, new RectangleF(new PointF(VisibleArea.X, draggingPos.Y + Top), new SizeF(imgDragTrack.Width, imgDragTrack.Height)), false, true);
					g.RestoreState();
				}

				TimelineLocationInfo LocInfo = GetTimelineLocationInfo(draggingPos);
				int trackIndx = LocInfo.TrackIndx;
				int bottom = 0;
				// The red insertion line marks the top of the target video track. Over the audio
				// lane it sits at the top of the first sound track, which is below the last video
				// track.
				if (curLocationInfo.TrackType != TimelineTrackType.Audio)
				{
					bottom = TopOfVideoTrack(trackIndx);
				}
				else
				{
					bottom = (int)TopOfSoundTrack(0);
				}
				g.DrawLine(ZuColor.Red, 4, new PointF(-TimelineRowHeaderWidth, bottom), new PointF(imgDragTrack?.Width ?? 0, bottom));
			}

			if (curTimeLineAction == TimelineUserAction.DraggingAudioTrack)
			{
				// we need to draw the audio track we are dragging
				if (imgDragTrack != null)
				{

					// The audio track image is placed at the raw drag Y, with no pickup offset.
					g.DrawImage(imgDragTrack, new RectangleF(new PointF(0, draggingPos.Y), new SizeF(imgDragTrack.Width, imgDragTrack.Height)), true, true);
				}


				TimelineLocationInfo LocInfo = GetTimelineLocationInfo(draggingPos);
				int trackIndx = LocInfo.TrackIndx;

				int bottom = 0;
				// Over the video lane, the audio insertion line sits at the top of the first sound
				// track.
				if (curLocationInfo.TrackType != TimelineTrackType.Video)
				{
					bottom = (int)TopOfSoundTrack(trackIndx);
				}
				else
				{
					bottom = (int)TopOfSoundTrack(0);
				}
				g.DrawLine(ZuColor.Red, 4, new PointF(-TimelineRowHeaderWidth, bottom), new PointF(imgDragTrack?.Width ?? 0, bottom));
			}
		}

		public void UserAddVideoTrack(BrataTia.PointF cxLocation)
		{
			// The click point is hit-tested first, so the new track is placed according to the
			// lane and row under it.
			TimelineLocationInfo LocInfo = GetTimelineLocationInfo(cxLocation);

			AddVideoTrackAt(LocInfo);

			
		}
	}
}
