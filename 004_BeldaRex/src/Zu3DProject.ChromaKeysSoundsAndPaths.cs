/*
 * Edits chroma keys, keeps frame images from being shared where an edit must stay local, and
 * drives timed playback, sound placement, timeline layout and project path lookup for the project.
 * Each chroma key call goes to the active playback frame when there is one, and otherwise to the
 * live image singleton when the live image is drawn. Frame edits save undo state first, and the
 * asynchronous frame updates refresh the film view and timeline from their completion callbacks.
 * TimerLoopTick reads the shared playback state and moves it forward: the start index, the start
 * timestamp, currentNodeIndx and the RefreshingDisplay guard. It works out the frame from elapsed
 * time using the per-frame milliseconds that SetFrameRate stores.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using System.Media;
using BrataTia;
using NAudio.Wave;

using System.Windows;
using System.Windows.Media;

namespace BeldaRex
{
	public partial class Zu3DProject : ISerializable
	{
		// ********************************************************************************
		//                             PUBLIC METHODS
		// ********************************************************************************
		public AnimationFrameCollection PreviousPlaybackFrame
		{
			get
			{
				// At index 0 this passes -1; what that returns is left to GetActualFramesAtIndex.
				int indx = currentNodeIndx - 1;
				return GetActualFramesAtIndex(indx);
			}
		}

		public AnimationFrameCollection NextPlaybackFrame
		{
			get
			{
				int indx = currentNodeIndx + 1;
				return GetActualFramesAtIndex(indx);
			}
		}

		public AnimationFrame ActivePlaybackFrame
		{
			get
			{
				// Picks from the current frame set the frame on the active video track, so it is
				// null whenever no frames are at the play position.
				if (CurrentPlaybackFrames != null)
				{
					return CurrentPlaybackFrames[activeVideoTrackIndex];
				}
				return null;
			}
		}

		public ChromaKey[] GetActiveChromaKeys()
		{
			// The active frame's keys take precedence over the live image's keys, and null means
			// neither source applies.
			if (ActivePlaybackFrame != null)
			{
				return ActivePlaybackFrame.GetChromaKeys();
			}
			else if (DrawLiveImage)
			{
				return ZuLiveImage.Instance.ChromaKeysList;
			}
			return null;
		}

		internal void EnsureCapturedFrameImageIsUnique(AnimationFrame frm)
		{
			EnsureFrameImageIsUnique(ImageType.Captured, frm);
		}

		internal void EnsureFrameImageIsUnique(ImageType imgType, AnimationFrame frm)
		{
			// Collects every frame on every track that uses frm's image ID; the null argument
			// means no clip is given to the search.
			List<AnimationFrame> framesWithImage = new List<AnimationFrame>();
			foreach (var track in VideoTracks)
			{
				track.GetFramesWithImageID(frm.GetImageID(imgType), null, imgType, ref framesWithImage);
			}
			// A count above one means the image ID is shared, so frm gets its own copy of the
			// image and its thumbnail is reset to match.
			if (framesWithImage.Count > 1)
			{
				// duplicate the image and call this image obselete
				frm.ConvertToHaveUniqueImage(imgType);
				ResetThumbnailImage(frm.ThumbnailID);
			}
		}

		internal void EnsureDrawingFrameImageIsUnique(AnimationFrame frm)
		{
			EnsureFrameImageIsUnique(ImageType.Drawing, frm);
		}

		internal void EnsureFramesImagesAreNotUsedInOtherClips(ZuVideoClip clip, Zu3DProject.ImageType imgType)
		{
			// First collects the distinct positive image IDs used by the clip's visible frames;
			// IDs of zero or below are skipped.
			HashSet<int> imageIDs = new HashSet<int>();
			List<AnimationFrame> visibleFrames = clip.GetReferencesToVisibleFrames(imgType);
			foreach (AnimationFrame frm in visibleFrames)
			{
				int imgID = frm.GetImageID(imgType);
				if (imgID > 0 && !imageIDs.Contains(imgID))
				{
					imageIDs.Add(imgID);
				}
			}
			foreach (int id in imageIDs)
			{
				List<AnimationFrame> framesWithImage = new List<AnimationFrame>();
				foreach (var track in VideoTracks)
				{
					// Passes the clip to the search, so the count covers frames found relative to
					// this clip rather than the clip's own frames alone.
					track.GetFramesWithImageID(id, clip, imgType, ref framesWithImage);
				}
				if (framesWithImage.Count > 0)
				{
					// -1 marks that no copy has been made yet for this ID. For example, if frames
					// A, B and C in the clip share ID 7 and 7 is found elsewhere, A is converted
					// to a new ID and B and C are re-pointed to it. The three frames keep sharing
					// one image among themselves.
					int newID = -1;
					foreach (AnimationFrame frm in visibleFrames)
					{
						if (frm.GetImageID(imgType) == id)
						{
							if (newID == -1)
							{
								// duplicate the image and call this image obselete
								frm.ConvertToHaveUniqueImage(imgType);
								newID = frm.GetImageID(imgType);
							}
							else
							{
								frm.SetImageID(newID, imgType);
							}
						}
					}
				}
			}
		}

		public void UserAddChromaKeyToActiveFrame(ZuColor color, bool preserve)
		{
			if (ActivePlaybackFrame != null)
			{
				// Undo state is saved before the asynchronous change starts, so the undo step
				// holds the image as it was before the key.
				SaveStateForUndo(UndoActionType.CapturedImage, "Add Chroma Key");
				lastWholeClipAction = WholeClipAction.AdjustChroma;
				ActivePlaybackFrame.AddChromaKeyAsync(color, preserve,
					() =>
					{
						if (ChromaKeysChanged != null)
						{
							ChromaKeysChanged();
						}
						// Frames from a video source pass their chroma on to the whole current
						// video clip once the key has been applied.
						if (ActivePlaybackFrame.IsFromVideoSource)
						{
							ApplyActiveFrameChromaToCurrentVideoClip();
						}
						RefreshFilmView();
						RefreshTimeLine();
					}
				);
			}
			else if (DrawLiveImage)
			{
				// The live image has no undo or async path; the key is built here and added at
				// once.
				ChromaKey key = new ChromaKey();
				key.KeyColour = color;
				key.Preserve = preserve;
				ZuLiveImage.Instance.AddChromaKey(key);
				ChromaKeysChanged();
			}
		}

		public virtual void UserUpdateActiveFrameChromaKey(Guid keyID, int newTolerance)
		{
			if (ActivePlaybackFrame != null)
			{
				// In fast chroma mode the undo state was already saved when the mode began, so
				// repeated tolerance drags do not each add an undo step.
				if (!ActivePlaybackFrame.InFastChromaMode)
				{
					SaveStateForUndo(UndoActionType.CapturedImage, "Adjust Chroma Key");
				}
				lastWholeClipAction = WholeClipAction.AdjustChroma;
				// The view is only refreshed when the frame reports that the key changed.
				if (ActivePlaybackFrame.UpdateChromaKey(keyID, newTolerance, ActivePlaybackFrame.InFastChromaMode))
				{
					RefreshFilmView();
					RefreshTimeLine();
				}
			}
			else if (DrawLiveImage)
			{
				ZuLiveImage.Instance.UpdateKey(keyID, newTolerance);
			}
		}

		public void UserUpdateActiveFrameChromaKey(Guid keyID, ZuColor col, bool preserve)
		{
			if (ActivePlaybackFrame != null)
			{
				if (!ActivePlaybackFrame.InFastChromaMode)
				{
					SaveStateForUndo(UndoActionType.CapturedImage, "Adjust Chroma Key");
				}
				lastWholeClipAction = WholeClipAction.AdjustChroma;
				ActivePlaybackFrame.UpdateChromaKeyAsync(keyID, col, preserve,
					(changemade) =>
					{
						if (changemade)
						{
							RefreshFilmView();
							RefreshTimeLine();
						}
						ChromaKeysChanged();
					});
			}
			else if (DrawLiveImage)
			{
				ZuLiveImage.Instance.UpdateKey(keyID, col, preserve);
				ChromaKeysChanged();
			}
		}

		public void UserRemoveActiveFrameChromaKey(Guid keyID)
		{
			if (ActivePlaybackFrame != null)
			{
				SaveStateForUndo(UndoActionType.CapturedImage, "Remove Chroma Key");
				lastWholeClipAction = WholeClipAction.AdjustChroma;
				// Removal is asynchronous, and listeners are told only after it completes,
				// followed by video-clip propagation if needed.
				ActivePlaybackFrame.RemoveChromaKeyAsync(keyID,
					() =>
					{
						RefreshFilmView();
						RefreshTimeLine();
						ChromaKeysChanged();
						if (ActivePlaybackFrame.IsFromVideoSource)
						{
							ApplyActiveFrameChromaToCurrentVideoClip();
						}
					}
				);
			}
			else if (DrawLiveImage)
			{
				ZuLiveImage.Instance.RemoveKey(keyID);
				ChromaKeysChanged();
			}
		}

		public void InitActiveFrameFastChromaMode()
		{
			// A frame with locked image access does not enter fast mode, and then no undo state is
			// saved for the session.
			if (ActivePlaybackFrame != null && !ActivePlaybackFrame.LockedImageAccess)
			{
				SaveStateForUndo(UndoActionType.CapturedImage, "Adjust Chroma Key");
				lastWholeClipAction = WholeClipAction.AdjustChroma;
				ActivePlaybackFrame.InitFastChromaMode();
			}
		}

		public void EndActiveFrameFastChromaMode()
		{
			if (ActivePlaybackFrame != null)
			{
				// The chroma is pushed to the video clip right away, not from this completion
				// callback.
				ActivePlaybackFrame.EndFastChromaModeAsync(
					()=>
					{
						RefreshFilmView();
						RefreshTimeLine();
						ChromaKeysChanged();
					});
			}
			if (ActivePlaybackFrame != null && ActivePlaybackFrame.IsFromVideoSource)
			{
				ApplyActiveFrameChromaToCurrentVideoClip();
			}
		}

		public int LastFrameOfCaptureTrackIndx
		{
			get
			{
				// Returns 0 when there is no capture track, which cannot be told apart from a last
				// frame at index 0.
				ZuVideoTrack captureTrack = GetCurrentCaptureTrack();
				if (captureTrack != null)
				{
					return captureTrack.LastFrameIndx;
				}
				return 0;
			}
		}

		public AnimationFrame LastFrameOfCaptureTrack
		{
			get
			{
				ZuVideoTrack captureTrack = GetCurrentCaptureTrack();
				if (captureTrack != null)
				{
					return captureTrack.LastVisibleFrame;
				}
				return null;
			}
		}

		// the index of the final filled frame within the animation
		public long LastAnimationFrameIndx
		{
			get
			{
				return lastAnimationFrameIndx;
			}
		}

		public double AnimationLengthSeconds
		{
			get
			{
				// Example: a last index of 250 at 25 frames per second gives 10 seconds.
				return (double)LastAnimationFrameIndx / FrameRate;
			}
		}

		public double MaximumRequiredSoundClipLength
		{
			get
			{
				// A floor of 25 seconds: a 10 second animation still needs 25 seconds of sound,
				// while a 40 second one needs 40.
				double reqLenSeconds = AnimationLengthSeconds;
				if (reqLenSeconds < 25)
				{
					reqLenSeconds = 25;
				}
				return reqLenSeconds;
			}
		}

		public long LastNonEmptyFrameIndx
		{
			get
			{
				// Starting at 0 means that with no tracks, or only tracks whose last index is
				// below 0, the result is 0.
				int frmIndx = 0;
				foreach (ZuVideoTrack track in VideoTracks)
				{
					if (track.LastFrameIndx > frmIndx)
					{
						frmIndx = track.LastFrameIndx;
					}
				}
				return frmIndx;
			}
		}

		public double Version
		{
			get
			{
				return version;
			}
		}

		public double Zu3DProjectVersion
		{
			get
			{
				return zu3dProjectVersion;
			}
		}

		private ProjectFolderStructure FolderStrucure
		{
			get
			{
				return folderStructure;
			}
		}

		public double LinearGUITimelineScale
		{
			get
			{
				// Maps the internal scale to a 0 to 1 slider position. Scales below 30 use a
				// gradient of 2.885 and no offset, and larger scales use the zoomed-in constants.
				double distToMoveFromLog = timeLineScale;
				double gradient = 1;
				double offset = 0;
				if (timeLineScale < 30)
				{
					gradient = 2.885f;
					offset = 0;
				}
				else
				{
					gradient = ZoomedInGradient;
					offset = ZoomedInAdjustmentValue;
				}
				// Example with a MaximumFrameWidth of 100 and a scale of 15: 0.15 times 2.885 is
				// 0.43275, giving a position of about 0.567.
				double distToMoveFromLinear = (((double)timeLineScale / MaximumFrameWidth) - offset) * gradient;
				double pixelPosition = 1 - distToMoveFromLinear;  // pixel position - 0 = top, 1 = bottom
				if (pixelPosition < 0)
				{
					pixelPosition = 0;
				}
				if (pixelPosition > 1)
				{
					// Values above 1 are clamped to 0.999, not 1, so the result stays strictly
					// below 1.
					pixelPosition = 0.999f;
				}
				return pixelPosition;
			}
		}

		// public so derived renderers & thi machine can read the value
		public double TimeLineScale
		{
			get
			{
				return timeLineScale;
			}
			private set
			{
				// TimeLineZoom is read before and after the assignment; the row header cache is
				// only cleared when the new scale moves it into another zoom state.
				if (timeLineScale != value)
				{
					TimeLineState oldState = TimeLineZoom;
					timeLineScale = (float)value;
					if (oldState != TimeLineZoom)
					{
						// state has changed
						ClearRowHeadersCache();
					}
					TimelineScrollChanged();
				}
			}
		}

		public string ProjectPath
		{
			get
			{
				return projectPath;
			}
		}

		private ProjectSaveLocation thisSaveLocation
		{
			get
			{
				// Having a project syncer at all is what marks the project as network synced.
				if (theProjectSyncer == null)
				{
					return ProjectSaveLocation.Local;
				}
				return ProjectSaveLocation.NetworkSync;
			}
		}

		public string GetFullProjectPathandFilename(ProjectPathsType pathType)
		{
			string pth = null;
			switch (pathType)
			{
			// The internal path is always the local project folder, whatever the save location.
			case ProjectPathsType.Internal:
				pth = projectPath;
				break;

			case ProjectPathsType.User:
				switch (thisSaveLocation)
				{
				case ProjectSaveLocation.Local:
					pth = projectPath;
					break;

				// For a synced project the user-facing path is the syncer's destination folder.
				case ProjectSaveLocation.NetworkSync:
					if (theProjectSyncer != null)
					{
						pth = theProjectSyncer.DestinationPath;
					}
					break;

				default:
					break;
				}
				break;

			default:
				break;
			}

			// The file name is the safe name plus the project extension, joined onto the chosen
			// folder. A null folder, from an unhandled type or location, gives null.
			if (pth != null)
			{
				string fl = projectSafeName + ProjectFileExt;
				pth = Path.Combine(pth, fl);
				return pth;
			}
			return null;
		}

		public string FullUserProjectPathandFilename
		{
			get
			{
				string pth = GetFullProjectPathandFilename(ProjectPathsType.User);
				return pth;
			}
		}

		// it's the one you think it is
		public string FullProjectPathandFilename
		{
			get
			{
				string pth = GetFullProjectPathandFilename(ProjectPathsType.Internal);
				return pth;
			}
		}

		private string FullPathToProjectSummaryFile
		{
			get
			{
				if (FullProjectPathandFilename != null)
				{
					// The summary file lives beside the project file with the extension replaced
					// by .sum.
					return Path.ChangeExtension(FullProjectPathandFilename, ".sum");
				}
				return null;
			}
		}

		public string BackgroundSourceImagesPath
		{
			get
			{
				// Builds project folder, then data folder, then background images folder.
				string pth = Path.Combine(ProjectPath, dataFolder);
				pth = Path.Combine(pth, BackgroundSourceImagesFolder);
				return pth;
			}
		}

		public string SoundsPath
		{
			get
			{
				// The data folder name is trimmed before it is joined, so stray spaces in it do
				// not reach the path.
				string path = Path.Combine(ProjectPath, dataFolder.Trim());
				path = Path.Combine(path, DefaultSoundPath);
				return path;
			}
		}

		public string VideoSourcesPath
		{
			get
			{
				string path = Path.Combine(ProjectPath, dataFolder.Trim());
				path = Path.Combine(path, DefaultVideoPath);
				return path;
			}
		}

		public string SpritesPath
		{
			get
			{
				string path = Path.Combine(DataFolderPath, DefaultSpritePath);
				return path;
			}
		}

		public string ProjectSafeName
		{
			get
			{
				return projectSafeName;
			}
		}

		public string ProjectDisplayName
		{
			get
			{
				return projectDisplayName;
			}
			set
			{
				// Only the display name changes; the safe name used in file paths stays the same.
				projectDisplayName = value;
				bIsDirty = true;
			}
		}

		public Guid ProjectUniqueID
		{
			get
			{
				return mProjectUniqueID;
			}
		}

		public void SetProjectID(Guid id)
		{
			// Unlike the display name setter, this does not mark the project dirty.
			mProjectUniqueID = id;
		}

		public double FrameRate
		{
			get
			{
				float result;
				// The lock pairs with the one in SetFrameRate. The rate is held as a float and
				// widened to double here.
				lock (fRateLocker)
				{
					result = m_mFrameRate;
				}
				return result;
			}
		}

		public void SetFrameRate(double fr, bool saveForUndoUpdateSoundsRefreshTimline)
		{
			if (saveForUndoUpdateSoundsRefreshTimline)
			{
				// The single flag controls both the undo save and the sound and timeline update
				// below.
				SaveStateForUndo(UndoActionType.FrameRate, LC.gs("Change Frame Rate"));
			}
			lock (fRateLocker)
			{
				m_mFrameRate = (float) fr;
			}
			// Milliseconds per frame drive TimerLoopTick; for example, 25 frames per second gives
			// 40 ms.
			mstimePerFrame = 1000 / fr;

			if (saveForUndoUpdateSoundsRefreshTimline)
			{
				// The animation length is recomputed only when the active sounds report that the
				// new rate changed them.
				if (activeSounds.UpdateFrameRate(fr))
				{
					UpdateAnimationLength();
				}

				// update the position of all our soundTracks
				RefreshTimeLine();
			}

			bIsDirty = true;

			RefreshFrameRateDisplay();
		}

		public string LastCreatedVideoFile
		{
			get
			{
				return mLastCreatedVideoFile;
			}
			set
			{
				mLastCreatedVideoFile = value;
			}
		}

		public int NumCopiedClips
		{
			get { return CopiedClipIDs.Count; }
		}

		public string UploadFilmTitle
		{
			get
			{
				return uploadFilmTitle;
			}
			set
			{
				uploadFilmTitle = value;
			}
		}

		public string UploadFilmDescription
		{
			get
			{
				return uploadFilmDescription;
			}
			set
			{
				uploadFilmDescription = value;
			}
		}

		public string UploadFilmTags
		{
			get
			{
				return uploadFilmTags;
			}
			set
			{
				uploadFilmTags = value;
			}
		}

		public bool IsPlaying
		{
			get
			{
				if (CurrentPlayBackMode == PlayBackMode.Stopped)
				{
					return false;
				}
				return true;
			}
		}

		public PlayBackMode CurrentPlayBackMode
		{
			get
			{
				return currentPlayBackMode;
			}
			private set
			{
				// The new value is not compared with the current one, so each assignment raises
				// its event again. Only PlayForward keeps OnlyPlaySelectedFrames set.
				if (value == PlayBackMode.PlayForward)
				{
					if (PlayBackStarted != null)
					{
						PlayBackStarted();
					}
				}
				else if (value != PlayBackMode.Stopped)
				{
					OnlyPlaySelectedFrames = false;
				}
				else
				{
					OnlyPlaySelectedFrames = false;
					// The field is set before PlayBackStopped is raised, so handlers already see
					// Stopped.
					currentPlayBackMode = value;
					if (PlayBackStopped != null)
					{
						PlayBackStopped();
					}
				}
				currentPlayBackMode = value;
			}
		}

		public void TimerLoopTick()
		{
			// A tick that arrives while a previous tick is still refreshing is dropped.
			if (RefreshingDisplay)
			{
				return;
			}

			var desiredFrame = CurrentFrameIndex;

			if (CurrentPlayBackMode != PlayBackMode.Stopped)
			{
				// -1 means the playback clock has not started; the first tick after playback
				// begins starts it.
				if (playStartTimeStamp == -1)
				{
					// start playing
					playStartTimeStamp = GetMillisecondTimeStamp();
				}
				var currtimeStamp = GetMillisecondTimeStamp() - playStartTimeStamp;

				// Example: starting at frame 10, 1000 ms elapsed at 40 ms per frame gives frame 10
				// plus 25, which is 35.
				desiredFrame = playStartFrameIndex + (int)Math.Round((double)currtimeStamp / mstimePerFrame);
				if (theInterfaceSettings.LoopPlayback == false)
				{
					// Without looping, a tick that would not move past the current frame returns
					// early and does no redraw.
					if (desiredFrame <= CurrentFrameIndex)
					{
						return;
					}
				}
				if (OnlyPlaySelectedFrames)
				{
					bool dontloop;
					var val = FindNextSelectedFrame(theInterfaceSettings.LoopPlayback,
						desiredFrame, desiredFrame, out dontloop);
					// Jumping to another selected frame restarts the clock from that frame, so
					// later ticks count from it.
					if (val != desiredFrame)
					{
						playStartFrameIndex = val;
						playStartTimeStamp = GetMillisecondTimeStamp();
						desiredFrame = val;
					}
				}
				if (theInterfaceSettings.LoopPlayback == true)
				{
					// Past the end with looping on, playback either pauses and resumes from the
					// start after a delay, or wraps at once to frame 0 or the first selected
					// frame.
					if (desiredFrame > LastAnimationFrameIndx)
					{
						if (theInterfaceSettings.PauseBeforeLoopSeconds > 0)
						{
							// we want to pause whilst playing rather than continue the play
							// back from frame 0
							UserStopAtLastFrame();
							// The timer variable is declared first so the one-shot callback can
							// capture it and dispose it. The callback fires once after
							// PauseBeforeLoopSeconds times 1000 ms and runs on a thread-pool
							// thread.
							System.Threading.Timer t = null;
							t = new System.Threading.Timer(new TimerCallback((state) =>
							{
								t.Dispose();
								// put the playframeindex back to zero and wait fpr playres to pick it up
								playStartFrameIndex = 0;
								currentNodeIndx = 0;
								if (OnlyPlaySelectedFrames)
								{
									bool dnLoop;
									playStartFrameIndex = currentNodeIndx = FindNextSelectedFrame(theInterfaceSettings.LoopPlayback, 0, 0, out dnLoop);
								}
								playStartTimeStamp = GetMillisecondTimeStamp();
							}), null, theInterfaceSettings.PauseBeforeLoopSeconds * 1000, Timeout.Infinite);
						}
						else
						{
							desiredFrame = 0;
							// put the playframeindex back to zero and wait fpr playres to pick it up
							playStartFrameIndex = 0;
							if (OnlyPlaySelectedFrames)
							{
								bool dnLoop;
								playStartFrameIndex = desiredFrame = FindNextSelectedFrame(theInterfaceSettings.LoopPlayback, 0, 0, out dnLoop);
							}
							playStartTimeStamp = GetMillisecondTimeStamp();
						}
					}
				}
			}

			switch (CurrentPlayBackMode)
			{
			case PlayBackMode.PlayForward:
				// Set here and cleared after the switch, so later ticks return at once while this
				// one works.
				RefreshingDisplay = true;

				bool playFinished = false;

				currentNodeIndx = desiredFrame;
				if (OnlyPlaySelectedFrames)
				{
					var val = FindNextSelectedFrame(theInterfaceSettings.LoopPlayback,
						currentNodeIndx, currentNodeIndx, out playFinished);
					if (!playFinished)
					{
						currentNodeIndx = val;
					}
				}
				// our animation playback has started now - time to stop the live video source
				ShutDownUsedDerviedVideoClips(currentNodeIndx);
				CueNextVideoClips(currentNodeIndx, BrataTia.ZuVideoFrameProvider.VideoMode.NormalMO);
				// End handling: without looping, sounds stop and playback stops at the last frame.
				// Playing only selected frames uses a plain Stop instead.
				if (CurrentFrameIndex > LastAnimationFrameIndx || playFinished)
				{
					if (theInterfaceSettings.LoopPlayback == false)
					{
						activeSounds.StopAllSounds();
						if (!OnlyPlaySelectedFrames)
						{
							UserStopAtLastFrame();
						}
						else
						{
							Stop();
						}
					}
					else if (theInterfaceSettings.PauseBeforeLoopSeconds > 0)
					{
						// we want to pause whilst playing rather than continue the play
						// back from frame 0 - run a timer and then set to zero
						Stop();
						System.Threading.Timer t = null;
						t = new System.Threading.Timer(new TimerCallback((state) =>
						{
							t.Dispose();
							// put the playframeindex back to zero and wait fpr playres to pick it up
							playStartFrameIndex = 0;
							currentNodeIndx = 0;
							playStartTimeStamp = GetMillisecondTimeStamp();
						}), null, theInterfaceSettings.PauseBeforeLoopSeconds * 1000, Timeout.Infinite);
					}
					else
					{
						// put the playframeindex back to zero and wait fpr playres to pick it up
						playStartFrameIndex = 0;
						currentNodeIndx = 0;
						playStartTimeStamp = GetMillisecondTimeStamp();
					}
				}
				else
				{
					if (!theInterfaceSettings.bMute)
					{
						// Sounds are started from the frame after the current one unless muted.
						activeSounds.PlayFromFrame(CurrentFrameIndex + 1);
					}
				}

				RefreshFilmView();
				if (theInterfaceSettings.ScrollTimelineWhilePlaying ||
					theInterfaceSettings.DrawPlayCursorWhilstPlaying)
				{
					if (theInterfaceSettings.ScrollTimelineWhilePlaying)
					{
						// 0.5 keeps the play position centred horizontally as the timeline
						// scrolls.
						ScrollHorizontalToFrame(CurrentFrameIndex, 0.5, false);
					}
					if (RefreshTimeLine != null)
					{
						RefreshTimeLine();
					}
				}
				break;
			case PlayBackMode.PlaySoundClip:
				// Because && binds tighter than ||, this reads as (not looping and no frames) or
				// past the sound's end frame. Only the second case stops all sounds.
				if (!theInterfaceSettings.LoopPlayback && CurrentPlaybackFrames == null
					|| CurrentFrameIndex > tmpPlayingSound.AnimationEndFrame)
				{
					CurrentPlayBackMode = PlayBackMode.Stopped;
					if (CurrentFrameIndex > tmpPlayingSound.AnimationEndFrame)
					{
						activeSounds.StopAllSounds();
					}
				}
				else
				{
					// The volume is looked up on the film frame, as UpdateVolume takes it.
					tmpPlayingSound.UpdateVolume(CurrentFrameIndex);
					if (!theInterfaceSettings.bMute
						&& tmpPlayingSound.SoundShouldBePlayingAtFrame(CurrentFrameIndex)
						&& !tmpPlayingSound.IsPlaying())
					{
						// Starts the sound only when it should be audible at this frame and is not
						// already playing, so it is not restarted on every tick.
						tmpPlayingSound.PlayFromFrame(CurrentFrameIndex);
					}
				}
				// Runs whether or not the sound clip stopped on this tick.
				MoveForwardToFrameIndx(desiredFrame);
				break;
			case PlayBackMode.Stopped:
				CurrentPlayBackMode = PlayBackMode.Stopped;
				break;
			}
			RefreshingDisplay = false;
		}

		///////////////////////////////////
		// drop a sound clip on the timeline
		///////////////////////////////////
		public void UserDragSoundOutOfTimeline(ZuSound snd, PointF location)
		{
			// Clears the drag preview so the timeline stops drawing the sound.
			droppingSound = null;
			RefreshTimeLine();
		}

		public void UserDragSoundOverTimeline(ZuSound snd, PointF location)
		{
			int frameIndex = theProject.FrameIndxFromPixelX((int)location.X);
			int trackIndx = theProject.SoundTrackFromMouseY((int)location.Y);
			// The dragged sound itself is used as the preview, positioned at the frame and track
			// under the pointer, not a copy.
			snd.UpdateFrameRate(FrameRate, true);
			droppingSound = snd;
			droppingSound.UpdateSoundPosition(frameIndex,
				activeSounds.GetTrackAtIndx(trackIndx));
			RefreshTimeLine();
		}

		public void UserDropSoundOnTimeline(ZuSound snd, PointF location)
		{
			// The preview is cleared first, and a copy of the sound is what gets placed.
			droppingSound = null;
			int frameIndex = theProject.FrameIndxFromPixelX((int)location.X);
			int trackIndx = theProject.SoundTrackFromMouseY((int)location.Y);
			AddSoundToTimeline(snd, frameIndex, trackIndx);
		}

		public ZuSound AddSoundToTimeline(ZuSound theSound, int FrameIndx, int track)
		{
			return AddSoundToTimeline(theSound, FrameIndx, track, null);
		}

		internal ZuSound AddSoundToTimeline(ZuSound theSound, int FrameIndx,
			int track, ZuTimelineObject.ZuTimelineObjectGroup group)
		{
			// The timeline holds a copy rather than the caller's sound. The copy takes the project
			// frame rate and this project's waveform and conversion handlers.
			ZuSound addedSound = theSound.CreateCopy();
			addedSound.UpdateFrameRate(FrameRate, true);

			addedSound.CreateWaveFormComplete += HandleCreateWaveformComplete;

			addedSound.ConvertSoundProgressChanged
				+= HandleConvertSoundProgressChanged;

			// The sound goes down one track at a time until it no longer overlaps, and is placed on
			// the free track found, before it joins a group.
			while (!activeSounds.ValidLocationForSound(addedSound, FrameIndx, track))
			{
				track++;
			}
			activeSounds.AddActiveSound(addedSound);
			UpdateSoundPosition(addedSound, FrameIndx, track);

			// Group membership is added after positioning, so the group gets the sound at its
			// final track.
			if (group != null)
			{
				group.Add(addedSound);
			}

			// update the height of theProject.TimeLineResizePanel

			RefreshTimelineSize();

			RefreshTimeLine();
			return addedSound;
		}

		private void RefreshTimelineSize()
		{
			// The timeline size is worked out from the current window size, because adding sounds
			// can add tracks.
			SizeF viewSize = theProject.GetTimeLineWindowSize();
			SizeF timelinesize = CalcTimelineSize(viewSize);

			UpdateTimeLineSize(timelinesize);
		}

		private void HandleConvertSoundProgressChanged(object sender,
			System.ComponentModel.ProgressChangedEventArgs e)
		{
			// only refresh ourselves if we've convertd the sound
			if (CurrentPlayBackMode == PlayBackMode.Stopped
				&& !userScrollingTimeline
				&& !userScrollingTimeline)
			{
				InvalidateSoundProgressArea((ZuSound)sender);
			}
		}

		private void HandleCreateWaveformComplete(object sender,
			System.ComponentModel.AsyncCompletedEventArgs e)
		{
			// Same guard as the progress handler: a finished waveform only triggers a full
			// timeline refresh when stopped and not scrolling.
			if (CurrentPlayBackMode == PlayBackMode.Stopped
				&& !userScrollingTimeline
				&& !userScrollingTimeline)
			{
				RefreshTimeLine();
			}
		}

		private void InvalidateSoundProgressArea(ZuSound snd)
		{
			if (activeSounds.ContainsSound(snd))
			{
				// sound is in the timeline
				int sndTrkInd = snd.SoundTrackIndx;
				double height = activeSounds.HeightOfSoundTrack(sndTrkInd);
				// Sound track tops are measured from the top of sound track 0, which sits below
				// the video tracks.
				double y = activeSounds.TopOfSoundTrack(
						sndTrkInd, TopOfSoundTrack(0));
				// draw the progress bar
				var brect = snd.ProcessingRect(height, y, FrameWidth);
				// The rectangle is shifted right by the row header width, since track content
				// starts after the headers. An empty-width rectangle is not redrawn.
				brect.Offset(TimelineRowHeaderWidth, 0);
				if (brect.Width > 0)
				{
					RefreshTimeLineRect(brect);
				}
			}
		}

		public bool DisplayOSImage
		{
			get
			{
				// True only on the frame right after the last capture-track frame, and only while
				// the live image alpha is not exactly 1. With a last index of 99 that is frame
				// 100.
				if (CurrentFrameIndex == LastFrameOfCaptureTrackIndx + 1 && !(ZuLiveImage.Instance.LiveImageAlpha == 1))
				{
					return true;
				}
				return false;
			}
		}

		public bool DrawLiveImage
		{
			get
			{
				bool showLiveImage = false;
				if (theProject == null)
				{
					showLiveImage = false;
				}
				else if (CurrentPlayBackMode != PlayBackMode.Stopped)
				{
					showLiveImage = false;
				}
				else if (theInterfaceSettings.LiveVideoMode == InterfaceSettings
						.DisplayLiveVideoMode.BeyondLastFrameOfAnimation
					&& CurrentFrameIndex > LastFrameOfCaptureTrackIndx)
				{
					showLiveImage = true;
				}
				else if (theInterfaceSettings.LiveVideoMode == InterfaceSettings
					.DisplayLiveVideoMode.OverEveryFrame)
				{
					showLiveImage = true;
				}
				else if (theInterfaceSettings.LiveVideoMode == InterfaceSettings
					.DisplayLiveVideoMode.DoNotShow)
				{
					showLiveImage = false;
				}
				return showLiveImage;
			}
		}

		public InterfaceSettings TheInterfaceSettings
		{
			get
			{
				return theInterfaceSettings;
			}
			set
			{
				theInterfaceSettings = value;
			}
		}

		public SizeF PreviewFrameSize
		{
			get
			{
				return theInterfaceSettings.PreviewFrameSize;
			}
		}

		public SizeF CaptureFrameSize
		{
			get
			{
				return theInterfaceSettings.CaptureFrameSize;
			}
		}

		public SizeF DrawingDefaultFrameSize
		{
			get
			{
				return theInterfaceSettings.DrawingFrameSize;
			}
		}

		public double FrameRatio
		{
			get
			{
				return theInterfaceSettings.ProjectFrameRatio;
			}
		}

		public ZuImageTools.ResizeImageMode ImageResizeMode
		{
			get
			{
				return theInterfaceSettings.NonConformingImagesMode;
			}
		}

		public bool ApplyChromaToLiveImage
		{
			get
			{
				return theInterfaceSettings.ApplyChromaToLiveImage;
			}
		}

		public bool ApplyChromaToCapturedImage
		{
			get
			{
				return theInterfaceSettings.ApplyChromaToCapturedImage;
			}
		}

		public ZuColor DefaultBackgroundColour
		{
			get
			{
				return defaultBackgroundColour;
			}
			set
			{
				defaultBackgroundColour = value;
				bIsDirty = true;
			}
		}

		public int TopOfVideoTrack(int trackIndx)
		{
			// Video tracks start 30 pixels down, below the title track when it is shown, then
			// stack. With no title and tracks 50 and 60 high, track 2 starts at 140.
			int top = 30;
			if (ShowTitleTrack)
			{
				top += TitleTrackHeight;
			}
			for (int count = 0; count < trackIndx; count++)
			{
				top += HeightOfVideoTrack(count);
			}
			return top;
		}

		public double BottomOfVideoTrack(int trackIndx)
		{
			return TopOfVideoTrack(trackIndx) + HeightOfVideoTrack(trackIndx);
		}

		public int HeightOfVideoTrack(int trackIndx)
		{
			// Out-of-range indices count as zero height; this lets TopOfSoundTrack ask for track
			// -1 when there are no video tracks.
			if (trackIndx < VideoTracks.Count && trackIndx >= 0)
			{
				return VideoTracks[trackIndx].GetHeight(TimeLineZoom);
			}
			return 0;
		}

		public int HeightOfVideoTrackByID(Guid trackID)
		{
			return VideoTracks.GetTrack(trackID).GetHeight(TimeLineZoom);
		}

		public int TitleTrackHeight
		{
			get
			{
				if (ShowTitleTrack)
				{
					return DefaultTitleTrackHeight;
				}
				else
				{
					return 0;
				}
			}
		}

		public bool AlwaysShowTitleTrack
		{
			get { return alwaysShowTitleTrack; }
			set { alwaysShowTitleTrack = value; }
		}

		public bool ShowTitleTrack
		{
			// The title track appears if forced on, if any titles exist, or if a title is being
			// copied or dragged.
			get { return alwaysShowTitleTrack || Titles.Count > 0 ||
						(TitleInClipBoard); }
		}

		private bool TitleInClipBoard
		{
			get
			{
				// With nothing in the clipboard or being dragged there is no title to show.
				if ((clipboardTimelineObjects == null || clipboardTimelineObjects.Count == 0) &&
					(draggingTimelineObjects == null || draggingTimelineObjects.Count == 0))
				{
					return false;
				}
				if (clipboardTimelineObjects != null &&
					clipboardTimelineObjects.Any((o) =>
					{
						return o is ZuTitle;
					}))
				{
					return true;
				}
				if (draggingTimelineObjects != null &&
					draggingTimelineObjects.Any((o) =>
					{
						return o is ZuTitle;
					}))
				{
					return true;
				}
				return false;
			}
		}

		public int MouseOverResizeVideoTrackRect(int Y)
		{
			for (int count = 0; count < VideoTracks.Count; count++)
			{
				// Hit area is a band 5 pixels either side of each track's bottom edge, edges
				// excluded. The first match wins, and -1 means none.
				if (Y > BottomOfVideoTrack(count) - 5 &&
					Y < BottomOfVideoTrack(count) + 5)
				{
					return count;
				}
			}
			return -1;
		}

		public int MouseOverResizeAudioTrackRect(int Y)
		{
			int count = 0;
			// The do-while checks track 0 even when Y is above it, then stops once a track's
			// bottom is at or below... not yet reaching Y no longer holds.
			do
			{
				if (Y > BottomOfSoundTrack(count) - 5 &&
					Y < BottomOfSoundTrack(count) + 5)
				{
					return count;
				}
				count++;
			} while (BottomOfSoundTrack(count) < Y);
			return -1;
		}

		public double TopOfSoundTrack(int sndTrackIndx)
		{
			// Sound tracks stack below the bottom of the last video track; with no sound list the
			// top is 0.
			double bottomVideoTrack = BottomOfVideoTrack(VideoTracks.Count - 1);
			if (activeSounds != null)
			{
				return activeSounds.TopOfSoundTrack(sndTrackIndx, bottomVideoTrack);
			}
			return 0;
		}

		public double BottomOfSoundTrack(int sndTrackIndx)
		{
			return TopOfSoundTrack(sndTrackIndx) + activeSounds.HeightOfSoundTrack(sndTrackIndx);
		}

		public int GetSoundTrackIndxFromY(int Ypos, int maxHeight)
		{
			// Any Y above the bottom of track 0 counts as track 0, including positions above it.
			if (Ypos < theProject.BottomOfSoundTrack(0))
			{
				return 0;
			}
			int indx = 1;
			do
			{
				if (Ypos >= theProject.BottomOfSoundTrack(indx - 1) &&
				   Ypos < theProject.BottomOfSoundTrack(indx))
				{
					return indx;
				}
				// The scan ends when the next bottom reaches maxHeight. Example: bottoms 100, 150
				// and 200 with maxHeight 180 and Y 500 return track 1.
				indx++;
			} while (theProject.BottomOfSoundTrack(indx) < maxHeight);
			return indx - 1;
		}

		/// <summary>
		/// The obsolete members below only forward to the newer properties or fields.
		/// </summary>
		[Obsolete("use SoundsPath", false)]
		public string GetSoundsPath()
		{
			return SoundsPath;
		}

		[Obsolete("use ProjectDataFolderPath", false)]
		public string GetProjectDataFolder()
		{
			string s = Path.Combine(ProjectPath, dataFolder.Trim());
			return s;
		}

		[Obsolete("use ProjectName", false)]
		public string GetProjectName()
		{
			return ProjectSafeName;
		}

		[Obsolete("use ProjectPath", false)]
		public string GetProjectPath()
		{
			return projectPath;
		}

		[Obsolete("use DefaultImagePath")]
		public string GetDefaultImagePath()
		{
			return DefaultImagePath;
		}

		[Obsolete("use DefaultImagePath")]
		public string GetPreviewImagePath()
		{
			return PreviewImageFolder;
		}

		public static string generateUniqueFolderName(string destinationPath, string folderName)
		{
			string DestName = Path.Combine(destinationPath, folderName);
			if (Directory.Exists(DestName))
			{
				// Numbering starts at 2: if Film and Film (2) exist, Film (3) is returned. The
				// folder is only named, not created.
				int num = 2;
				bool Trypath;
				do
				{
					DestName = Path.Combine(destinationPath, folderName + " (" + num + ")");
					Trypath = Directory.Exists(DestName);
					num++;
				} while (Trypath);
			}
			return DestName;
		}

		public ZuProjectSyncer TheProjectSyncer
		{
			get
			{
				// Null when the project is saved locally; thisSaveLocation relies on that.
				return theProjectSyncer;
			}
		}
	}
}
