/*
 * Edits the project's video tracks (add, delete, move, hide, transparency), moves and mutes sound
 * tracks, places titles, maps timeline pixels to frames and tracks, sets the zoom scale, keeps a
 * frame-thumbnail cache, handles dragging and dropping fades, and draws the composite output
 * frame. Editing methods save undo state before they change anything. They then rebuild the locked
 * video-track snapshot (safeVideoTracksInfo), recompute the animation length and refresh the
 * views. Every pixel calculation depends on FrameWidth, which comes from TimeLineScale, so
 * changing the scale changes the timeline size, hit testing and scroll position together.
 */
using System;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;
using BrataTia;

namespace BeldaRex
{
	public partial class Zu3DProject : ISerializable
	{
		/// <summary>
		/// Acts only when the point is on a video row header. Undo state is saved before the insert
		/// so undo restores the old track list. The row-header cache is cleared because the rows
		/// have changed.
		/// </summary>
		private void AddVideoTrackAt(TimelineLocationInfo tl)
		{
			if (tl.TrackType == TimelineTrackType.Video && tl.OnRowHeaders) {
				SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urAddVideoTrack"));
				VideoTracks.CreateNewVideoTrackAtIndex(this, tl.TrackIndx);
				ClearRowHeadersCache();
				// Assigning the property its own backing field runs the setter again with the same
				// ID, now against the shifted track list.
				ActiveVideoTrackID = _activeVideoTrackID;

				StoreSafeVideoTrackInfo();
				UpdateAnimationLength();
				RefreshTimelineSize();
				RefreshTimeLine();
				RefreshFilmView();
			}
		}

		/// <summary>
		/// AddVideoTrackAtTop does not refresh the views itself, so this wrapper does it
		/// afterwards.
		/// </summary>
		public void UserAddVideoTrack()
		{
			AddVideoTrackAtTop();
			RefreshTimelineSize();
			RefreshTimeLine();
			RefreshFilmView();
		}

		/// <summary>
		/// Unlike the top and indexed variants, this neither reapplies the active track nor
		/// refreshes the views.
		/// </summary>
		public void AddVideoTrackAtBottom()
		{
			SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urAddVideoTrack"));
			VideoTracks.CreateNewVideoTrackBelow(this);
			ClearRowHeadersCache();
			StoreSafeVideoTrackInfo();
			UpdateAnimationLength();
		}

		public void AddVideoTrackAtTop()
		{
			SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urAddVideoTrack"));
			// The active ID is captured before CreateNewVideoTrackAbove and set back afterwards,
			// so the previously active track stays active whatever the creation call does.
			Guid tempActiveTrack = ActiveVideoTrackID;

			VideoTracks.CreateNewVideoTrackAbove(this);
			ClearRowHeadersCache();
			ActiveVideoTrackID = tempActiveTrack;
			StoreSafeVideoTrackInfo();
			UpdateAnimationLength();
		}

		/// <summary>
		/// The point becomes a timeline location first; DeleteVideoTrackAt ignores any point that
		/// is not on a video row header.
		/// </summary>
		public void UserDeleteVideoTrack(PointF cxLocation)
		{
			TimelineLocationInfo tl = GetTimelineLocationInfo(cxLocation);
			DeleteVideoTrackAt(tl);
		}

		private void DeleteVideoTrackAt(TimelineLocationInfo tl)
		{
			if (tl.TrackType == TimelineTrackType.Video && tl.OnRowHeaders) {
				DeleteVideoTrack(tl.TrackIndx);
				RefreshTimelineSize();
				RefreshTimeLine();
				RefreshFilmView();
			}
		}
		/// <summary>
		/// Returns 1.0 when the point is not on a video row header or no track matches.
		/// VideoTrackIDFromIndx clamps the index, so a row past the end reads the last track.
		/// </summary>
		public double GetVideoTrackTransparency(PointF cxLocation)
		{
			TimelineLocationInfo tl = GetTimelineLocationInfo(cxLocation);
			if (tl.TrackType == TimelineTrackType.Video && tl.OnRowHeaders) {
				Guid vdTrkID = VideoTrackIDFromIndx(tl.TrackIndx);
				ZuVideoTrack vdTrk = VideoTracks.GetTrack(vdTrkID);
				if (vdTrk != null)
					return vdTrk.Transparency;
			}
			return 1.0;
		}
		public void UserSetVideoTrackTransparency(PointF cxLocation, double trans)
		{
			TimelineLocationInfo tl = GetTimelineLocationInfo(cxLocation);
			if (tl.TrackType == TimelineTrackType.Video && tl.OnRowHeaders) {
				Guid vdTrkID = VideoTrackIDFromIndx(tl.TrackIndx);
				VideoTracks.GetTrack(vdTrkID).Transparency = trans;
				UpdateAnimationLength();
				RefreshTimelineSize();
				RefreshTimeLine();
				RefreshFilmView();
			}
		}

		/// <summary>
		/// The guard keeps at least one track: with a single track nothing happens. Example: with
		/// three tracks, deleting index 1 while it was active makes the new last track (index 1,
		/// formerly 2) active.
		/// </summary>
		public void DeleteVideoTrack(int indx)
		{
			if (VideoTracks.Count > 1 && indx < VideoTrackCount) {
				SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urDeleteVideoTrack"));
				VideoTracks.RemoveAt(indx);
				// The active or capture track may be the one removed, no longer listed; both fall
				// back to the last track so they always name an existing one.
				if (VideoTrackIndxFromID(ActiveVideoTrackID) < 0) {
					ActiveVideoTrackID = VideoTracks[VideoTrackCount - 1].VideoTrackID;
				}
				if (VideoTrackIndxFromID(CaptureTrackID) < 0) {
					CaptureTrackID = VideoTracks[VideoTrackCount - 1].VideoTrackID;
				}
				// Reapplied so the active index follows the tracks that moved up.
				ActiveVideoTrackID = _activeVideoTrackID;
				StoreSafeVideoTrackInfo();
				UpdateAnimationLength();
			}
		}
		/// <summary>
		/// Returns null before the first snapshot exists or when indx is at or past its count.
		/// Otherwise it returns a new VideoTrackSafeInfo built from the stored entry, read under
		/// the same lock the writer uses.
		/// </summary>
		private VideoTrackSafeInfo GetSafeVideoTrackInfo(int indx)
		{
			lock (safeVideoTrackLocker) {
				if (safeVideoTracksInfo == null)
					return null;
				if (safeVideoTracksInfo.Count <= indx)
					return null;
				return new VideoTrackSafeInfo(safeVideoTracksInfo[indx]);
			}
		}

		/// <summary>
		/// Rebuilds the snapshot in place under the lock, so a locked reader sees either the old
		/// list or the complete new one. Each entry records the track's zero-based position in
		/// VideoTracks. It must run after any change to order, hidden or reference flags, or
		/// IsVideoTrackHidden and IsVideoReferenceOnly will report stale values.
		/// </summary>
		private void StoreSafeVideoTrackInfo()
		{
			lock (safeVideoTrackLocker) {
				if (safeVideoTracksInfo != null) {
					safeVideoTracksInfo.Clear();
				} else {
					safeVideoTracksInfo = new List<VideoTrackSafeInfo>();
				}
				int cntr = 0;
				foreach (ZuVideoTrack vt in VideoTracks) {
					safeVideoTracksInfo.Add(new VideoTrackSafeInfo(vt, cntr));
					cntr++;
				}
			}
		}

		/// <summary>
		/// Toggles the live track, then rebuilds the snapshot that IsVideoTrackHidden reads. No
		/// undo state is saved for this toggle.
		/// </summary>
		public void ToggleHideVideoTrack(int indx)
		{
			VideoTracks[indx].Hidden = !VideoTracks[indx].Hidden;
			StoreSafeVideoTrackInfo();
			RefreshTimeLine();
			RefreshFilmView();
		}

		/// <summary>
		/// Only the timeline is refreshed here, not the film view.
		/// </summary>
		public void ToggleVideoReferenceOnly(int indx)
		{
			VideoTracks[indx].ReferenceOnly = !VideoTracks[indx].ReferenceOnly;
			StoreSafeVideoTrackInfo();
			RefreshTimeLine();
		}

		/// <summary>
		/// Reads the snapshot, not VideoTracks, and reports false when the index has no entry.
		/// </summary>
		public bool IsVideoTrackHidden(int indx)
		{
			VideoTrackSafeInfo inf = GetSafeVideoTrackInfo(indx);
			if (inf == null)
				return false;
			return inf.isHidden;
		}

		/// <summary>
		/// Compares against the live list by reference, not through the snapshot.
		/// </summary>
		public bool IsVideoTrackCaptureTrack(int indx)
		{
			return VideoTracks[indx] == GetCurrentCaptureTrack();
		}

		public bool IsVideoReferenceOnly(int indx)
		{
			VideoTrackSafeInfo inf = GetSafeVideoTrackInfo(indx);
			if (inf == null)
				return false;

			return inf.isReference;
		}

		public Guid VideoTrackIDFromMouseY(int Y)
		{
			return VideoTracks[VideoTrackIndxFromMouseY(Y)].VideoTrackID;
		}
		/// <summary>
		/// Clamps out-of-range indices: -3 becomes 0, and 7 with four tracks becomes 3.
		/// </summary>
		public Guid VideoTrackIDFromIndx(int indx)
		{
			if (indx < 0)
				indx = 0;
			if (indx >= VideoTracks.Count)
				indx = VideoTracks.Count - 1;
			return VideoTracks[indx].VideoTrackID;
		}
		public int VideoTrackIndxFromID(Guid id)
		{
			return VideoTracks.GetTrackIndx(id);
		}

		/// <summary>
		/// The sound lookups pass straight through to activeSounds, which owns the sound tracks.
		/// </summary>
		public int SoundTrackIndxFromID(int id)
		{
			return activeSounds.GetTrackIndx(id);
		}
		internal ZuSoundTrack GetSoundTrackFromID(int id)
		{
			return activeSounds.GetTrack(id);
		}
		internal ZuSoundTrack GetSoundTrackAtIndx(int indx)
		{
			return activeSounds.GetTrackAtIndx(indx);
		}

		public void UserMoveVideoTrackUp(PointF cxLocation)
		{
			TimelineLocationInfo tl = GetTimelineLocationInfo(cxLocation);
			MoveVideoTrackUp(tl);
		}

		/// <summary>
		/// The timeline and film view are refreshed even when the point is not on a video row
		/// header.
		/// </summary>
		private void MoveVideoTrackUp(TimelineLocationInfo tl)
		{
			if (tl.TrackType == TimelineTrackType.Video && tl.OnRowHeaders) {
				MoveVideoTrackUp(tl.TrackIndx);
			}
			RefreshTimeLine();
			RefreshFilmView();
		}

		public void UserMoveVideoTrackDown(PointF cxLocation)
		{
			TimelineLocationInfo tl = GetTimelineLocationInfo(cxLocation);
			MoveVideoTrackDown(tl);
		}

		private void MoveVideoTrackDown(TimelineLocationInfo tl)
		{
			if (tl.TrackType == TimelineTrackType.Video && tl.OnRowHeaders) {
				MoveVideoTrackDown(tl.TrackIndx);
			}
			RefreshTimeLine();
			RefreshFilmView();
		}

		/// <summary>
		/// Passes indx - 1 with below false. The follow-up steps match MoveVideoTrack: recompute
		/// length, rebuild the snapshot, then reapply the active ID.
		/// </summary>
		internal void MoveVideoTrackUp(int indx)
		{
			SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urMoveVideoTrack"));
			VideoTracks.MoveVideoTrack(indx, indx - 1, false);
			UpdateAnimationLength();
			StoreSafeVideoTrackInfo();
			ActiveVideoTrackID = _activeVideoTrackID;
		}
		/// <summary>
		/// Passes indx + 2 with below true, unlike MoveSoundTrackDown, which passes indx + 1.
		/// </summary>
		public void MoveVideoTrackDown(int indx)
		{
			SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urMoveVideoTrack"));
			VideoTracks.MoveVideoTrack(indx, indx + 2, true);
			UpdateAnimationLength();
			StoreSafeVideoTrackInfo();
			ActiveVideoTrackID = _activeVideoTrackID;
		}

		public void MoveVideoTrack(int startindx, int endIndx, bool below)
		{
			SaveStateForUndo(UndoActionType.VideoTracks, LocalizeTools.GetString("urMoveVideoTrack"));
			VideoTracks.MoveVideoTrack(startindx, endIndx, below);
			UpdateAnimationLength();
			StoreSafeVideoTrackInfo();
			ActiveVideoTrackID = _activeVideoTrackID;
		}

		/// <summary>
		/// Sound-track moves save no undo state. This one recomputes the length without a refresh,
		/// while the Up and Down variants refresh without recomputing the length.
		/// </summary>
		public void MoveSoundTrack(int startindx, int endIndx, bool below)
		{
			activeSounds.MoveSoundTrack(startindx, endIndx, below);
			UpdateAnimationLength();
		}
		public void MoveSoundTrackUp(int indx)
		{
			activeSounds.MoveSoundTrack(indx, indx - 1, false);
			RefreshTimeLine();
		}
		public void MoveSoundTrackDown(int indx)
		{
			activeSounds.MoveSoundTrack(indx, indx + 1, true);
			RefreshTimeLine();
		}
		/// <summary>
		/// Flips the mute flag on the track object at that index and redraws the timeline.
		/// </summary>
		public void ToggleAudioTrackMute(int indx)
		{
			ZuSoundTrack sndTrk = activeSounds.GetTrackAtIndx(indx);
			sndTrk.Muted = !sndTrk.Muted;
			RefreshTimeLine();
		}

		/// <summary>
		/// The cast truncates: 12.9 becomes 12. Heights of 5 or less are ignored, so 5 is rejected
		/// and 6 is applied.
		/// </summary>
		public void SetVideoTrackHeight(int TrackIndx, double newHeight)
		{
			SetVideoTrackHeight(TrackIndx, (int)newHeight);
		}
		public void SetVideoTrackHeight(int TrackIndx, int newHeight)
		{
			if (newHeight > 5) {
				VideoTracks[TrackIndx].SetHeight(newHeight, TimeLineZoom);
			}
		}

		/// <summary>
		/// The same minimum applies to audio tracks; the value is truncated only when it is passed
		/// on.
		/// </summary>
		private void SetAudioTrackHeight(int TrackIndx, double newHeight)
		{
			if (newHeight > 5) {
				activeSounds.GetTrackAtIndx(TrackIndx).SetHeight((int)newHeight, TimeLineZoom);
			}
		}

		/// <summary>
		/// Undo state is saved first. Then every sound that GetSoundsOnTrack returns for the track
		/// is removed from the active sounds.
		/// </summary>
		public void ClearAudioTrack(int trkIndx)
		{
			SaveStateForUndo(UndoActionType.EditSounds, LC.gs("_Clear_Audio_Track"));
			foreach (ZuSound sd in activeSounds.GetSoundsOnTrack(trkIndx)) {
				activeSounds.RemoveActiveSound(sd);
			}
			RefreshTimeLine();
		}

		/// <summary>
		/// Clears selection in all three kinds of timeline content: clips, sounds and titles.
		/// </summary>
		public void DeselectAll()
		{
			DeselectVideoTrackClips();
			activeSounds.DeSelectSounds();
			Titles.DeSelectTitles();
		}

		/// <summary>
		/// X and width scale by FrameWidth: frame 4 and width 3 at FrameWidth 10 give X 40 and W
		/// 30. Only video tracks get a Y and height; other track types give Y and H of 0.
		/// </summary>
		private RectangleF TimelineObjectDisplayRect(TimelineLocationInfo startLocation, int widthInFrames)
		{
			double X = startLocation.FrameIndx * FrameWidth;
			double Y = 0;
			double W = widthInFrames * FrameWidth;
			double H = 0;
			TimelineTrackType t = startLocation.TrackType;
			switch (t) {
				case TimelineTrackType.Video:
					Y = TopOfVideoTrack(startLocation.TrackIndx);
					H = HeightOfVideoTrack(startLocation.TrackIndx);
					break;
			}

			return new RectangleF(X, Y, W, H);
		}

		/// <summary>
		/// The previous selection is cleared first. The frame range rounds outward: with FrameWidth
		/// 10, Left 25 and Right 61 give frames 2 to 7. A track counts when its vertical span
		/// touches the rectangle, edges included. Zoomed out selects whole clips; zoomed in selects
		/// single frames.
		/// </summary>
		public void SelectItemsViaRectangle(RectangleF rect)
		{
			DeselectAll();
			int STRD = (int)Math.Floor(rect.Left / FrameWidth);
			int ENRD = (int)Math.Ceiling(rect.Right / FrameWidth);

			for (int i = 0; i < VideoTrackCount; i++) {
				int top = TopOfVideoTrack(i);
				int bot = top + HeightOfVideoTrack(i);
				if ((bot >= rect.Y) && (top <= rect.Bottom)) {
					if (TimeLineZoom == TimeLineState.ZoomedOut) {
						VideoTracks[i].SelectClipsBetweenFrames(STRD, ENRD);
					} else {
						VideoTracks[i].SelectFramesBetweenFrames(STRD, ENRD);
					}
				}
			}

			activeSounds.SelectSoundsViaSelectionRectangle(rect, TopOfSoundTrack(0), FrameWidth);
			// Titles are tested below a 30-pixel top offset, the same height that
			// GetTimelineLocationInfo treats as the top bar.
			Titles.SelectTitlesViaSelectionRectangle(rect, 30, TitleTrackHeight, FrameWidth);
		}

		private TimelineLocationInfo GetTimelineLocationInfo(PointF Location)
		{
			return GetTimelineLocationInfo(Location, true);
		}

		/// <summary>
		/// The frame index truncates toward zero after the header width is removed. Example: X 150,
		/// header 100, FrameWidth 20 gives frame 2, and X 50 gives -2. Only the header and top-bar
		/// tests subtract the scroll offset, so they stay fixed while content scrolls. The title,
		/// video and audio bands compare the unadjusted Y with track tops.
		/// </summary>
		private TimelineLocationInfo GetTimelineLocationInfo(PointF Location, bool adjustForTimelineRowHeaderWidth)
		{
			PointF RectLocation;
			if (adjustForTimelineRowHeaderWidth)
				RectLocation = new PointF(Location.X - TimelineRowHeaderWidth, Location.Y);
			else
				RectLocation = Location;

			int FrIndx = (int)(RectLocation.X / FrameWidth);

			bool onHeaders, onPlayCurHeader;
			int trkIndx;
			TimelineTrackType trackT;
			PointF TLSOffset = new PointF(0, 0);
			// The scroll delegate is optional; without it the offset stays zero.
			if (GetTimeLineWindowScroll != null) {
				TLSOffset = GetTimeLineWindowScroll();
			}
			if ((Location.X - TLSOffset.X) < TimelineRowHeaderWidth)
				onHeaders = true;
			else
				onHeaders = false;
			if (rectGrabPlayingCursorHeader.Contains(new PointF(Location.X - TimelineRowHeaderWidth, Location.Y - TLSOffset.Y)))
				onPlayCurHeader = true;
			else
				onPlayCurHeader = false;

			if ((Location.Y - TLSOffset.Y) < 30) {
				trackT = TimelineTrackType.TopBar;
				trkIndx = 0;
			} else if (Location.Y < (TopOfVideoTrack(0)) && (TitleTrackDisabled == false)) {
				trackT = TimelineTrackType.Titles;
				trkIndx = 0;
			} else if (Location.Y < (TopOfSoundTrack(0))) {
				trackT = TimelineTrackType.Video;
				trkIndx = VideoTrackIndxFromMouseY((int)Location.Y);
			} else {
				trackT = TimelineTrackType.Audio;
				trkIndx = SoundTrackFromMouseY((int)Location.Y);
			}

			return new TimelineLocationInfo(FrIndx, trkIndx, trackT, onHeaders, onPlayCurHeader, RectLocation, TLSOffset);
		}

		/// <summary>
		/// Writes the startFrame field from the StartFrameIndex property; a negative offset moves
		/// the title earlier.
		/// </summary>
		public void MoveTitle(ZuTitle title, int FrameOffset)
		{
			title.startFrame = title.StartFrameIndex + FrameOffset;
		}

		/// <summary>
		/// Unlike AddTitle, there is no duplicate check before adding, and the pasted title arrives
		/// selected.
		/// </summary>
		public void PasteTitle(ZuTitle title, int FrameOffset)
		{
			title.startFrame = title.StartFrameIndex + FrameOffset;
			title.Selected = true;
			Titles.Add(title);
			UpdateAnimationLength();
		}

		public void UpdateTitlePosition(ZuTitle title, int StartFrame, int Duration, bool updateAnimationLength)
		{
			title.startFrame = StartFrame;
			title.Duration = Duration;
			// The non-short-circuit & evaluates Contains even when updateAnimationLength is false.
			// The length is recomputed only for a title that is in the collection.
			if (Titles.Contains(title) & updateAnimationLength) {
				UpdateAnimationLength();
			}
		}

		/// <summary>
		/// Width needs the last frame plus 6, or the current frame plus 6 if the playhead is
		/// further right. Example: last frame 100, current 50, FrameWidth 10 gives 1060 px; window
		/// 800 with header 100 leaves 700, so the width becomes 1160. Height is the bottom of the
		/// last used sound track, or the window height if that is larger, and it falls back to the
		/// window height on any exception.
		/// </summary>
		public SizeF CalcTimelineSize(SizeF currentTimelineWindowSize)
		{
			long newTimelineWidth = 0;
			int newTimelineHeight = 0;

			//fill up timeline with stuff.
			long framesToAddToRight = LastAnimationFrameIndx + 6;
			if (framesToAddToRight < CurrentFrameIndex) {
				framesToAddToRight = CurrentFrameIndex + 6;
			}

			int TimelineBorderWidth = (int)currentTimelineWindowSize.Width - TimelineRowHeaderWidth;
			if ((framesToAddToRight * FrameWidth) > TimelineBorderWidth) {
				newTimelineWidth = (long)(framesToAddToRight * FrameWidth + TimelineRowHeaderWidth);
			} else {
				newTimelineWidth = TimelineBorderWidth;
			}

			try {
				double botOfSndTrk = activeSounds.GetBottomOfLastUsedTrack(BottomOfVideoTrack(theProject.VideoTrackCount));
				if (botOfSndTrk > currentTimelineWindowSize.Height) {
					newTimelineHeight = (int)botOfSndTrk;
				} else {
					newTimelineHeight = (int)currentTimelineWindowSize.Height;
				}
			} catch {
				newTimelineHeight = (int)currentTimelineWindowSize.Height;
			}
			return new SizeF((int)newTimelineWidth, newTimelineHeight);
		}

		/// <summary>
		/// A border appears only once the scale passes GUIZoomSwitchValue. Math.Round rounds half
		/// to even: scale 62.5 gives 2.5, which becomes 2, so FrameWidth is 66.5.
		/// </summary>
		public double FrameHBorder {
			get {
				if (mBorderlessFrameWidth > GUIZoomSwitchValue) {
					return Math.Round((double)(mBorderlessFrameWidth / 25));
				} else {
					return 0;
				}
			}
		}
		private double mBorderlessFrameWidth {
			get { return TimeLineScale; }
		}

		/// <summary>
		/// Example: FrameWidth 54 and indx 3 give 162.
		/// </summary>
		public double FrameLeftEdge(int indx)
		{
			return Math.Round((double)((mBorderlessFrameWidth + FrameHBorder * 2) * indx));
		}
		public double FrameWidth {
			get { return (mBorderlessFrameWidth + FrameHBorder * 2); }
		}

		/// <summary>
		/// The same value is used as a slider-fraction threshold in SetScaleFromTimeLineSliderValue
		/// and as a scale threshold in FrameHBorder.
		/// </summary>
		internal double GUIZoomSwitchValue {
			get { return (86.55f / MaximumFrameWidth); }
		}
		/// <summary>
		/// Equals 1 - 1/ZoomedInGradient; a gradient of 2 gives 0.5.
		/// </summary>
		private double ZoomedInAdjustmentValue {
			get { return -((1 / ZoomedInGradient) - 1); }
		}

		/// <summary>
		/// The slider is inverted, so a value of 1 gives the smallest scale. Below the switch value
		/// a fixed gradient applies; above it the zoomed gradient plus offset applies. The tiny
		/// constant keeps the scale above zero. The playhead's pixel position must be read before
		/// SetScale, because FrameLeftEdge depends on the scale.
		/// </summary>
		public void SetScaleFromTimeLineSliderValue(double GUISliderValue, SizeF timelineWindowSize, PointF currentScroll)
		{
			double oldframeXDist = 0;
			if (CurrentPlaybackFrames != null) {
				oldframeXDist = FrameLeftEdge(CurrentFrameIndex);
			}

			double adjScrollBarPercent = 1.0 - GUISliderValue;

			double gradMult = 1;
			double adjVal = 0;
			if (adjScrollBarPercent < GUIZoomSwitchValue) {
				//smaller than two, using normal result
				gradMult = 2.885f;
				adjVal = 0;
			} else {
				//bigger than two, using adjusted result
				gradMult = ZoomedInGradient;
				adjVal = ZoomedInAdjustmentValue;
			}
			double newTimeScale = MaximumFrameWidth * ((adjScrollBarPercent / gradMult) + adjVal) + 0.00001f;

			SetScale(newTimeScale);
			SizeF newTimeLineSize = CalcTimelineSize(timelineWindowSize);

			UpdateTimeLineSize(newTimeLineSize);

			UpdateScrollAfterZoom(oldframeXDist, timelineWindowSize, currentScroll);
		}

		/// <summary>
		/// An equal value returns early, so the TimeLineScale setter is not run again.
		/// </summary>
		private void SetScale(double scale)
		{
			if (scale == TimeLineScale)
				return;
			TimeLineScale = scale;
		}

		/// <summary>
		/// Picks the scale that fits the animation into 60% of the visible width, caps it at 27,
		/// and maps it back through the normal gradient to a slider value. When LenX is 0, the
		/// double division gives infinity, which the cap turns into 27.
		/// </summary>
		public double GetTimelineSliderMaxValue(double visibleWidthOfTimeline)
		{
			long LenX = LastAnimationFrameIndx;
			//need to convert this into half the visible screen size
			double newScaleX = (visibleWidthOfTimeline * 0.6) / LenX;

			//check we are not too big
			if (newScaleX > 27) {
				newScaleX = 27;
			}

			double adjScale = (newScaleX * 2.885f - 0) / MaximumFrameWidth;
			return (1 - adjScale);
		}

		/// <summary>
		/// Reads the timeLineScale field, and only a value strictly above
		/// TLFrameSizeZoomSwitchValue counts as zoomed in.
		/// </summary>
		public TimeLineState TimeLineZoom {
			get {
				if (timeLineScale > TLFrameSizeZoomSwitchValue)
					return TimeLineState.ZoomedIn;
				else
					return TimeLineState.ZoomedOut;
			}
		}

		public bool TimelineIsZoomedIn {
			get {
				return TimeLineZoom == TimeLineState.ZoomedIn;
			}
		}

		/// <summary>
		/// Keeps the playhead at the same screen offset: old X 500 with scroll 300 is 200 px on
		/// screen, so a new X of 1000 scrolls to 800. If the playhead moved right but is still
		/// within the left 20% of the window, the old scroll is kept. Negative results become 0.
		/// </summary>
		private void UpdateScrollAfterZoom(double oldframeXDist, SizeF timelineWindowSize, PointF oldScroll)
		{
			double newFrameXDist = 0;
			if (CurrentPlaybackFrames != null) {
				newFrameXDist = FrameLeftEdge(CurrentFrameIndex);
			}
			double deltaXDist = newFrameXDist - (oldframeXDist - oldScroll.X);

			//if the playing cursor was on the left edge, and its on display, the stick it to the left edge.
			if (oldframeXDist < newFrameXDist && ((newFrameXDist - oldScroll.X) < (timelineWindowSize.Width * 0.2f))) {
				deltaXDist = oldScroll.X;
			}

			if (deltaXDist < 0)
				deltaXDist = 0;

			if (UpdateTimelineXScroll != null) {
				UpdateTimelineXScroll(deltaXDist, 0, true);
			}
		}

		public double CalcScrollXDeltaOnZoom(double oldFrameXPix, double newFrameXPix)
		{
			double XDiff = (oldFrameXPix - newFrameXPix);
			return XDiff;
		}

		/// <summary>
		/// Frames with neither a captured nor a drawing image return null. A cache hit returns the
		/// entry's ImageCopy. A missing entry, a null entry or a null copy leads to a new entry
		/// built outside the lock, which then replaces the old one.
		/// </summary>
		internal BrataTia.ZuImage GetThumbnailImage(AnimationFrame fr)
		{
			if (!fr.ShouldHaveCapturedImage && !fr.HasDrawingImage)
				return null;

			BrataTia.ZuImage zi = null;
			long id = fr.ThumbnailID;
			lock (thumbnailCacheLocker) {
				if (FrameThumbnailCache.ContainsKey(id)) {
					FrameImageThumbnailCache ft = FrameThumbnailCache[id];
					if (ft != null) {
						zi = ft.ImageCopy;
						if (zi != null) {
							return zi;
						}
					}
				}
			}
			BrataTia.ZuImage prvImg = null;
			if (fr.ShouldHaveCapturedImage || fr.HasDrawingImage) {
				prvImg = fr.CachedPreviewImage;
			}
			FrameImageThumbnailCache newFullPrvCache = new FrameImageThumbnailCache(id, fr.PreviewCaptureImagePath, prvImg);
			lock (thumbnailCacheLocker) {
				FrameThumbnailCache[id] = newFullPrvCache;
			}
			return newFullPrvCache.ImageCopy;
		}

		internal void ResetThumbnailImage(long imgID)
		{
			ResetThumbnailImage(imgID, null);
		}
		/// <summary>
		/// With an image, the entry is updated in place. With null, it is cleared and set to null
		/// but its key is kept, and GetThumbnailImage then treats the null entry as a miss and
		/// rebuilds it.
		/// </summary>
		internal void ResetThumbnailImage(long imgID, BrataTia.ZuImage previewImage)
		{
			lock (thumbnailCacheLocker) {
				if (FrameThumbnailCache.ContainsKey(imgID)) {
					FrameImageThumbnailCache ft = FrameThumbnailCache[imgID];
					if (ft != null) {
						if (previewImage != null) {
							ft.Update(previewImage);
						} else {
							ft.Clear();
							FrameThumbnailCache[imgID] = null;
						}
					}
				}
			}
		}

		/// <summary>
		/// Only titles with no associated clip are touched. Straddling titles are gathered into a
		/// separate list before splitting, so Titles is not changed while being enumerated.
		/// Example: start 10, duration 10 and StartIndx 15 satisfy 10 &lt; 15 and 20 &gt; 15, so
		/// that title is split.
		/// </summary>
		private void MoveTitlesAlong(int StartIndx, int Amount, bool split)
		{
			if (split) {
				//first split up other titles that needs splittin'.
				List<ZuTitle> titlsToSplit = new List<ZuTitle>();
				foreach (ZuTitle ti in Titles) {
					if (ti.AssociatedClipID == Guid.Empty)
						if ((ti.startFrame < StartIndx) && ((ti.startFrame + ti.Duration) > StartIndx))
							titlsToSplit.Add(ti);
				}
				foreach (ZuTitle ti in titlsToSplit) {
					Titles.SplitTitle(ti, StartIndx);
				}
			}

			foreach (ZuTitle ti in Titles) {
				if (ti.AssociatedClipID == Guid.Empty)
					if (ti.startFrame >= StartIndx)
						ti.startFrame = ti.StartFrameIndex + Amount;
			}
		}
		/// <summary>
		/// Mirrors the shift without splitting. Start frames are not clamped, so they can go below
		/// zero.
		/// </summary>
		public void MoveTitlesBack(int StartIndx, int Amount)
		{
			foreach (ZuTitle ti in Titles) {
				if (ti.AssociatedClipID == Guid.Empty)
					if (ti.startFrame >= StartIndx)
						ti.startFrame = ti.StartFrameIndex - Amount;
			}
		}

		public void RemoveAndDisposeTitle(ZuTitle title, bool moveOtherTitles)
		{
			Titles.RemoveAndDispose(title, moveOtherTitles);
		}

		/// <summary>
		/// The drop X moves left by half a frame, so the title lands on the nearest frame. Each
		/// title keeps its offset from the lead title: FrameWidth 10, drop X 203 and a title 3
		/// frames before DragTitleStartFrame give XPosition 168.
		/// </summary>
		public void StopDraggingTitles(ArrayList draggingTitles, PointF draggingPos, int DragTitleStartFrame)
		{
			PointF tDraggingPos = draggingPos;
			tDraggingPos.X = tDraggingPos.X - (int)(FrameWidth / 2);

			if (draggingTitles != null) {
				foreach (ZuTitle curTitle in draggingTitles) {
					//see where the title should now sit.
					int XPosition, newFrameIndx;
					XPosition = (int)(tDraggingPos.X - (int)((DragTitleStartFrame - curTitle.StartFrameIndex) * FrameWidth));
					newFrameIndx = FrameIndxFromPixelX(XPosition) + 1;

					UpdateTitlePosition(curTitle, newFrameIndx, curTitle.Duration, true);
				}
			}

			if (draggingTitles != null)
				draggingTitles.Clear();
		}

		/// <summary>
		/// Re-runs the drag at the drop point to find targets, and returns if there are none. Video
		/// and audio drops each save their own undo state, and both can apply. Resetting
		/// draggingFade makes the next drag start a new FadeDrag.
		/// </summary>
		public void UserDropFadeOntoTimeline(PointF location)
		{
			UserDragFadeOverTimeline(location);

			if (draggingFade.FadeInObject == null && draggingFade.FadeOutObject == null)
				return;

			if ((draggingFade.FadeInObject != null && draggingFade.FadeInObject.TrackType == TimelineTrackType.Video)
			    || (draggingFade.FadeOutObject != null && draggingFade.FadeOutObject.TrackType == TimelineTrackType.Video)) {
				SaveStateForUndo(UndoActionType.EditClips, LocalizeTools.GetString("urAddFradeToClip"));
				foreach (ZuVideoTrack vt in VideoTracks) {
					vt.DropFadeOnClips(draggingFade);
				}
			}

			if ((draggingFade.FadeInObject != null && draggingFade.FadeInObject.TrackType == TimelineTrackType.Audio)
			    || (draggingFade.FadeOutObject != null && draggingFade.FadeOutObject.TrackType == TimelineTrackType.Audio)) {
				SaveStateForUndo(UndoActionType.EditSounds, LocalizeTools.GetString("urAddFradeToSound"));
				activeSounds.DropFadeOnSounds(draggingFade);
			}


			RefreshTimeLine();
			draggingFade = null;
		}

		/// <summary>
		/// When the point hits no video clip or sound, both targets are cleared, so a drop there
		/// does nothing.
		/// </summary>
		public void UserDragFadeOverTimeline(PointF Location)
		{
			if (draggingFade == null)
				draggingFade = new FadeDrag();

			curTimeLineAction = TimelineUserAction.FadeDropping;
			TimelineLocationInfo loc = GetTimelineLocationInfo(Location);
			switch (loc.TrackType) {
				case TimelineTrackType.Video:
					if (DragFadeObjectOverClips(loc.FrameIndx, loc.TrackIndx)) {
						RefreshTimeLine();
						return;
					}
					break;
				case TimelineTrackType.Audio:
					if (activeSounds.DragFadeObjectOverSounds(loc.FrameIndx, loc.TrackIndx, ref draggingFade)) {
						RefreshTimeLine();
						return;
					}
					break;
			}

			draggingFade.FadeOutObject = null;
			draggingFade.FadeInObject = null;
			RefreshTimeLine();
		}

		/// <summary>
		/// A title already in the collection is not added twice.
		/// </summary>
		public void AddTitle(ZuTitle title)
		{
			if (Titles.Contains(title) == false) {
				Titles.Add(title);
			}
		}
		/// <summary>
		/// Returns null when the title track is disabled or hidden.
		/// </summary>
		public ZuTitleCollection GetCurrentTitles()
		{
			if (!TitleTrackDisabled && ShowTitleTrack) {
				return Titles.GetTitlesAtFrame(CurrentFrameIndex);
			}
			return null;
		}
		/// <summary>
		/// Each title is rendered at its local frame, the current frame minus its start, and at the
		/// full output size. Null images are skipped, and an exception is logged and yields null.
		/// </summary>
		public List<CachedGraphics> GetCurrentTitlesImage(RectangleF outputRect, bool flipY)
		{
			if (!TitleTrackDisabled && ShowTitleTrack) {
				try {
					ZuTitleCollection curTls = null;

					curTls = Titles.GetTitlesAtFrame(CurrentFrameIndex);

					if (curTls == null)
						return null;

					if (curTls != null) {
						List<CachedGraphics> graphList = new List<CachedGraphics>(curTls.Count);
						foreach (ZuTitle ti in curTls) {
							int curFrameIndx = 0;
							curFrameIndx = theProject.CurrentFrameIndex - ti.StartFrameIndex;

							SizeF titleSize = outputRect.Size;

							CachedGraphics titleCache = ti.GetTitleImage(titleSize, curFrameIndx, false, flipY);
							if (titleCache != null)
								graphList.Add(titleCache);

						}
						return graphList;
					}
					return null;
				} catch (Exception Ex) {
					ErrorLog.LogError(Ex, "GetCurrentTitlesImage");
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first selected title in collection order, or null when none is selected.
		/// </summary>
		public ZuTitle GetFirstSelectedTitle()
		{
			foreach (ZuTitle title in Titles) {
				if (title.Selected == true)
					return title;
			}
			return null;
		}

		/// <summary>
		/// Returns null when either the sound manager or its list is missing; otherwise the caller
		/// gets a read-only view.
		/// </summary>
		public System.Collections.ObjectModel.ReadOnlyCollection<ZuSound> ProjectSounds {
			get {
				if (activeSounds == null)
					return null;
				if (activeSounds.projectSounds == null)
					return null;
				return activeSounds.projectSounds.AsReadOnly();
			}
		}
		public ZuSound AddNewProjectSound(ZuSoundConverter sndConvertor, double maxrequiredLength)
		{
			return activeSounds.AddNewProjectSound(sndConvertor, maxrequiredLength);
		}

		/// <summary>
		/// Tracks are drawn from the last index to the first, so track 0 ends up on top.
		/// Reference-only tracks are skipped together with their grid. The grid goes under the
		/// track's images unless Above is set. Opacity is switched on only when it differs from
		/// 1.0. Titles are drawn after all tracks, except titleToExclude, each scaled to the frame
		/// width.
		/// </summary>
		public void DrawCompositeFrame(BrataTiaContext g, SizeF frameSize, int frameIndex, InterfaceSettings.GridSetup grid, ZuTitle titleToExclude = null, bool drawBackground = true)
		{
			g.EnableHighQuality();
			if (drawBackground)
				g.FillRectangle(defaultBackgroundColour, new RectangleF(0, 0, frameSize.Width, frameSize.Height));

			//Draw out each track
			for (int indx = VideoTracks.Count - 1; indx >= 0; indx--) {
				if (!VideoTracks[indx].ReferenceOnly) {
					double trackOpacity = 1.0;
					ZuMatrixData matrixData = null;
					RectangleF matrixRect = RectangleF.Empty;

					if (grid != null && grid.DrawOnExport && grid.VideoTrackIndex == indx && !grid.Above) {
						DrawGrid(g, grid, frameSize);
					}

					AnimationFrame fr = VideoTracks[indx].GetFrameAtIndex(frameIndex, out trackOpacity, out matrixData, out matrixRect);
					if (fr != null) {
						// The full-size path records the scale matrix that display points are
						// mapped to the captured image through.
						ZuImage img = fr.GetTransformedCapturedImage(frameSize, false);
						if (img != null) {
							if (trackOpacity != 1.0) {
								g.TurnOnTransparency(trackOpacity);
							}

							g.DrawFullImageWithTransformations(img, ImageResizeMode, matrixData, matrixRect);
							// Each image is disposed after drawing, and the caches of frames other
							// than the current one are then cleared, so exporting many frames does
							// not keep them all in memory.
							img.Dispose();
							if (trackOpacity != 1.0) {
								g.TurnOffTransparency();
							}
						}

						if (fr.HasDrawingImage) {
							ZuImage drawImg = fr.CachedDrawingFullImage;
							if (drawImg != null) {
								if (trackOpacity != 1.0) {
									g.TurnOnTransparency(trackOpacity);
								}

								g.DrawFullImageWithTransformations(drawImg, ImageResizeMode, matrixData, default(RectangleF));
								drawImg.Dispose();
								if (trackOpacity != 1.0) {
									g.TurnOffTransparency();
								}
							}
						}
						// The current frame keeps what the user edits (its drawing layer and
						// chroma engine) between redraws; FrameChanged clears it once left.
						if (frameIndex != CurrentFrameIndex) {
							fr.ClearImageCaches();
							fr.ClearCapturedImageCache();
						}
					}

					if (grid != null && grid.DrawOnExport && grid.VideoTrackIndex == indx && grid.Above) {
						DrawGrid(g, grid, frameSize);
					}
				}
			}

			ZuTitleCollection currentTitles;
			currentTitles = Titles.GetTitlesAtFrame(frameIndex);
			if (currentTitles != null) {
				foreach (ZuTitle ti in currentTitles) {
					if (ti != titleToExclude) {
						ti.SetScale((int)frameSize.Width);
						bool flipComposite = false;
						CachedGraphics titleCache = ti.GetTitleImage(frameSize, frameIndex - ti.startFrame, false, flipComposite);

						g.DrawDrawingGroup(titleCache);
					}
				}
			}
		}

		/// <summary>
		/// Thumbnail entries are disposed but left in the dictionary.
		/// </summary>
		public void ClearMemoryCaches()
		{
			foreach (ZuVideoTrack tr in VideoTracks) {
				tr.ClearMemoryCaches();
			}
			lock (thumbnailCacheLocker) {
				foreach (KeyValuePair<long, FrameImageThumbnailCache> item in FrameThumbnailCache) {
					if (item.Value != null)
						item.Value.Dispose();
				}
			}
		}

		/// <summary>
		/// Once one track reports saving, || skips querying the remaining tracks.
		/// </summary>
		public bool AreAnyFramesCurrentlySavingImages()
		{
			bool anyAreSaving = false;

			foreach (ZuVideoTrack vt in VideoTracks) {
				anyAreSaving = anyAreSaving || vt.AreAnyFramesCurrentlySavingImages();
			}

			return anyAreSaving;
		}

		/// <summary>
		/// Returns the new loop setting.
		/// </summary>
		private bool ToggleLoop()
		{
			theInterfaceSettings.LoopPlayback = !theInterfaceSettings.LoopPlayback;
			return theInterfaceSettings.LoopPlayback;
		}

		/// <summary>
		/// Turning mute on stops all sounds; turning it off does not restart them.
		/// </summary>
		private bool ToggleMute()
		{
			theInterfaceSettings.bMute = !theInterfaceSettings.bMute;
			if (theInterfaceSettings.bMute) {
				activeSounds.StopAllSounds();
			}
			return theInterfaceSettings.bMute;
		}

	}
}
