/*
 * Places copied or moved video clips onto tracks, steps the playback position, builds composite
 * frames, recalculates the animation length, positions sounds, builds safe file and folder names,
 * splits and groups timeline objects, and runs cut, copy and paste. Cut and copy fill
 * clipboardTimelineObjects, store the earliest start frame in copyStartInfo and set
 * LastCutCopyAction. Paste turns that action into a paste type for UpdateDraggingTimelineObjects.
 * The playback position is the shared currentNodeIndx, which MoveForward and MoveBack change. Most
 * edits end with UpdateAnimationLength, which the Suspend and Resume pair can defer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrataTia;

namespace BeldaRex
{
	public partial class Zu3DProject : System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// Builds a MoveClipData for each clip, with the destination track equal to the clip's own
		/// track index plus TrackOffset. Clips whose destination is at or past VideoTrackCount are
		/// skipped. If a clip would start before frame 0, FrameOffset is raised so that clip lands
		/// on frame 0, and the raised offset is used for the clips after it. Example: a clip at
		/// frame 3 with FrameOffset -5 sets FrameOffset to -3, so it lands at 0.
		/// </summary>
		private void PlaceClips(List<ZuVideoClip> clips, int FrameOffset, int TrackOffset, MoveFramesActions moveAction, List<ZuTimelineObject> pastedTitles)
		{
			List<MoveClipData> ClipsToMove = new List<MoveClipData>();

			foreach (ZuVideoClip clip in clips)
			{
				int destTrackInx = VideoTrackIndxFromID(clip.VideoTrackID) + TrackOffset;
				if (destTrackInx < VideoTrackCount)
				{
					if (clip.StartFrameIndex + FrameOffset < 0)
					{
						FrameOffset = clip.StartFrameIndex * -1;
					}

					ClipsToMove.Add(new MoveClipData(clip.StartFrameIndex + FrameOffset, destTrackInx, clip));
				}
			}

			PlaceClips(ClipsToMove, moveAction, pastedTitles);
		}

		/// <summary>
		/// A paste from a copy places a fresh copy of each clip, while every other action moves the
		/// original clip object. Each placed clip is selected and put down with the Shuffle method.
		/// The animation length is recalculated once, after all clips are placed.
		/// </summary>
		private void PlaceClips(List<MoveClipData> ClipsToMove, MoveFramesActions moveAction, List<ZuTimelineObject> pastedTitles)
		{
			foreach (MoveClipData moveClip in ClipsToMove)
			{
				ZuVideoTrack track = VideoTracks[moveClip.DestVideoTrackIndx];
				ZuVideoClip clip;
				if (moveAction == MoveFramesActions.PasteFromCopy)
				{
					clip = moveClip.ClipToMove.CreateNewClipAsCopy();
					if (pastedTitles != null)
					{
						// Every entry in pastedTitles must be a ZuTitle, or the foreach cast
						// throws. Titles that pointed at the source clip are relinked in both
						// directions to the new copy, so a pasted title follows the pasted clip
						// and not the original.
						foreach (ZuTitle title in pastedTitles)
						{
							if (title.AssociatedClipID == moveClip.ClipToMove.ID)
							{
								title.AssociatedClipID = clip.ID;
								clip.associatedTitleID = title.ID;
							}
						}
					}
				}
				else
				{
					clip = moveClip.ClipToMove;
				}

				clip.Selected = true;
				track.PlaceClip(clip, moveClip.DestFrameIndx, ZuVideoTrack.ClipMoveMethod.Shuffle);
			}

			UpdateAnimationLength();
		}

		/// <summary>
		/// Calls MoveForward once per frame from CurrentFrameIndex up to index - 1. For example,
		/// from 2 to 5 it calls it three times. When OnlyPlaySelectedFrames is set it moves
		/// nothing, and it returns true in every case.
		/// </summary>
		private bool MoveForwardToFrameIndx(int index)
		{
			//now go on to that frame
			for (int frmNum = CurrentFrameIndex; frmNum < index; frmNum++)
			{
				if (!OnlyPlaySelectedFrames)
				{
					MoveForward(theInterfaceSettings.LoopPlayback);
				}
			}
			return true;
		}

		/// <summary>
		/// Without looping, the index can run past VisibleFrameCount, and UserStepForward then sees
		/// CurrentPlaybackFrames as null. With looping, reaching VisibleFrameCount wraps the index
		/// back to 0.
		/// </summary>
		private void MoveForward(bool loop)
		{
			currentNodeIndx = currentNodeIndx + 1;

			if (loop && currentNodeIndx >= VisibleFrameCount)
			{
				currentNodeIndx = 0;
			}
		}

		private bool MoveToNextSelectedFrame()
		{
			return MoveToNextSelectedFrame(theInterfaceSettings.LoopPlayback, CurrentFrameIndex);
		}

		private bool MoveToNextSelectedFrame(bool loop)
		{
			return MoveToNextSelectedFrame(loop, CurrentFrameIndex);
		}

		/// <summary>
		/// Searches recursively from curIndx and returns the first selected frame index, or sets
		/// failed. Past LastAnimationFrameIndx it either wraps or fails. The wrap sets curIndx to
		/// -1, so the recursive call checks frame 0 next. The AreAnyFramesSelected check stops
		/// endless wrapping when nothing is selected. Recursion depth grows by one for each frame
		/// scanned.
		/// </summary>
		private int FindNextSelectedFrame(bool loop, int srtIndx, int curIndx, out bool failed)
		{
			failed = false;
			//if no frames are selected then we need to exit
			if (!AreAnyFramesSelected())
			{
				failed = true;
				return curIndx;
			}

			if (GetActualFramesAtIndex(curIndx).Selected)
			{
				return curIndx;
			}

			if (curIndx > LastAnimationFrameIndx)
			{
				if (loop)
				{
					curIndx = -1;
				}
				else
				{
					failed = true;
					return curIndx;
				}
			}

			return FindNextSelectedFrame(loop, srtIndx, curIndx + 1, out failed);
		}

		/// <summary>
		/// Advances one frame on each call and then recurses. It returns false when there are no
		/// frames at the new position, when the position is past the last animation frame, or when
		/// it comes back to startIndx. It returns true on the first selected frame. Both overloads
		/// pass CurrentFrameIndex as startIndx.
		/// </summary>
		private bool MoveToNextSelectedFrame(bool loop, int startIndx)
		{
			MoveForward(loop);

			if (CurrentPlaybackFrames == null)
			{
				return false;
			}

			if (CurrentFrameIndex > LastAnimationFrameIndx)
			{
				//restart
				return false;
			}

			if (CurrentPlaybackFrames.Selected)
			{
				return true;
			}

			//now we've reached this point we must restart
			if (currentNodeIndx == startIndx)
			{
				return false;
			}

			return MoveToNextSelectedFrame(loop, startIndx);
		}

		/// <summary>
		/// Playback is stopped before stepping so the manual step is not overwritten. If the step
		/// leaves no frames at the new position, only the views are refreshed: no sound plays and
		/// no scroll happens.
		/// </summary>
		public void UserStepForward()
		{
			if (CurrentPlaybackFrames == null)
			{
				return;
			}

			Stop();

			MoveForward(theInterfaceSettings.LoopPlayback);

			if (CurrentPlaybackFrames == null)
			{
				RefreshFilmView();
				RefreshTimeLine();
				RefreshTimelineFunctionBtns();
				return;
			}

			if (!theInterfaceSettings.bMute)
			{
				activeSounds.PlaySoundFrame(theProject.CurrentFrameIndex);
			}

			RefreshFilmView();
			ScrollHorizontalToFrame(CurrentFrameIndex, 0.5, false);
			RefreshTimeLine();
		}

		/// <summary>
		/// MoveBack returns false when the position did not change, such as frame 0 without
		/// looping, and then nothing is played or refreshed.
		/// </summary>
		public void UserStepBackwards()
		{
			Stop();

			if (MoveBack(theInterfaceSettings.LoopPlayback))
			{
				if (!theInterfaceSettings.bMute)
				{
					activeSounds.PlaySoundFrame(CurrentFrameIndex);
				}

				RefreshFilmView();
				ScrollHorizontalToFrame(CurrentFrameIndex, 0.5, false);
				RefreshTimeLine();
				RefreshTimelineFunctionBtns();
			}
		}

		/// <summary>
		/// Reports whether the position changed by comparing it with the value before the step.
		/// Example: at 0 with looping on and VisibleFrameCount 10, the position goes to 9 and the
		/// result is true.
		/// </summary>
		private bool MoveBack(bool loop)
		{
			int lastVal = currentNodeIndx;

			if (currentNodeIndx > 0)
			{
				currentNodeIndx -= 1;
			}
			else
			{
				if (loop)
				{
					currentNodeIndx = VisibleFrameCount - 1;
				}
			}

			return lastVal != currentNodeIndx;
		}

		/// <summary>
		/// Returns null when frames is null or produces no bitmap. A bitmap of the wrong size is
		/// replaced by a resized one and the first is disposed, so the caller only ever holds the
		/// returned image.
		/// </summary>
		public ZuImage CreateCompositeFrame(AnimationFrameCollection frames, SizeF outputSize, bool IncludeTitles, bool IncludeFades)
		{
			ZuImage compositeFrame = null;
			if (frames != null)
			{
				//this will get the overlayed image
				compositeFrame = frames.GetOutputProductionFrameBitmap(outputSize);
			}
			if (compositeFrame == null) { return null; }
			//now check if the size need shrinking
			if (compositeFrame.Size != (Size)outputSize)
			{
				//resize
				var newFrame = ZuImageTools.ResizeImage(compositeFrame, outputSize);
				compositeFrame.Dispose();
				compositeFrame = newFrame;
			}

			var gc = BrataTiaContext.FromImage(compositeFrame);
			gc.Dispose();

			return compositeFrame;
		}

		/// <summary>
		/// StoreSafeVideoTrackInfo refreshes the stored track info that the index-based getter
		/// reads, so the new value is visible there too.
		/// </summary>
		public void SetVideoTrackTransparency(Guid VideoTrackID, double trans)
		{
			VideoTracks.GetTrack(VideoTrackID).Transparency = trans;
			StoreSafeVideoTrackInfo();
			RefreshFilmView();
		}

		/// <summary>
		/// Reads the stored track info, not the live track, and returns 1 when there is none for
		/// this index.
		/// </summary>
		public double GetVideoTrackTransparency(int indx)
		{
			var safeTrackInfo = GetSafeVideoTrackInfo(indx);
			if (safeTrackInfo == null) { return 1; }
			else { return safeTrackInfo.transparency; }
		}

		/// <summary>
		/// Reads the live track directly, unlike the index overload.
		/// </summary>
		public double GetVideoTrackTransparency(Guid VideoTrackID)
		{
			return VideoTracks.GetTrack(VideoTrackID).Transparency;
		}

		public void SuspendUpdateAnimationLength()
		{
			suspendUpdateAnimationlength = true;
		}

		/// <summary>
		/// Clears the suspension and recalculates only if an update was requested while suspended.
		/// The return value is that of UpdateAnimationLength, or false when no recalculation ran.
		/// </summary>
		public bool ResumeUpdateAnimationLength()
		{
			suspendUpdateAnimationlength = false;
			if (updatelengthOnResume)
			{
				return UpdateAnimationLength();
			}
			return false;
		}

		/// <summary>
		/// Same as the other overload, except that forceUpdate recalculates even if no update was
		/// requested.
		/// </summary>
		public bool ResumeUpdateAnimationLength(bool forceUpdate)
		{
			suspendUpdateAnimationlength = false;
			if (updatelengthOnResume || forceUpdate)
			{
				return UpdateAnimationLength();
			}
			return false;
		}

		/// <summary>
		/// While suspended, it only records that a recalculation is owed and returns false.
		/// Otherwise lastAnimationFrameIndx becomes the largest of three values: the sounds' last
		/// index minus 1, the latest title end minus 1, and the largest track LastFrameIndx.
		/// Example: 50, 40 and 60 give 49, 39 and 60, so the result is 60. It returns true whenever
		/// an AnimationLengthChanged handler is attached, even if the length did not change.
		/// </summary>
		public bool UpdateAnimationLength()
		{
			if (suspendUpdateAnimationlength)
			{
				updatelengthOnResume = true;
				return false;
			}

			if (activeSounds == null)
			{
				activeSounds = new ZuSoundManager(this);
			}

			long soundFadeLastIndx = activeSounds.LastAnimationFrameIndex - 1;

			long titleFadeLastIndx = 0;
			foreach (ZuTitle title in Titles)
			{
				// The comparison is against the stored value, which is already one less than its
				// title's end. With titles ending at 10 and then 11, the stored value becomes 9
				// and then 10.
				if (title.EndFrameIndx > titleFadeLastIndx)
				{
					titleFadeLastIndx = title.EndFrameIndx - 1;
				}
			}

			long videoFadeLastIndx = 0;
			foreach (var trk in VideoTracks)
			{
				if (trk.LastFrameIndx > videoFadeLastIndx)
				{
					videoFadeLastIndx = trk.LastFrameIndx;
				}
			}

			lastAnimationFrameIndx = Math.Max(soundFadeLastIndx, titleFadeLastIndx);
			lastAnimationFrameIndx = Math.Max(lastAnimationFrameIndx, videoFadeLastIndx);

			if (AnimationLengthChanged != null)
			{
				AnimationLengthChanged();
				return true;
			}

			return false;
		}

		public object RebuildClipsLocker { get { return rebuildClipsLocker; } }

		/// <summary>
		/// Inserts the background clip only on the track at VideoTrackIndex, and returns null if no
		/// track has that index. Other tracks shift right by duration only when moveAllVideoTracks
		/// is set. Sounds and titles are always shifted, and splitSoundsTitles is passed on to
		/// them. The animation length is not recalculated here.
		/// </summary>
		public ZuVideoClip InsertBackgroundClip(int index, int duration, int VideoTrackIndex, AutoGenerateInformation bkgInfo, bool splitSoundsTitles, bool moveAllVideoTracks)
		{
			ZuVideoClip theBkgdClip = null;
			for (int i = 0; i < VideoTracks.Count; i++)
			{
				if (i == VideoTrackIndex)
				{
					theBkgdClip = VideoTracks[i].InsertBackgroundClip(index, duration, bkgInfo);
				}
				else if (moveAllVideoTracks)
				{
					VideoTracks[i].MoveClipsRight(index, duration);
				}
			}

			activeSounds.MoveSoundsAlong(index, duration, splitSoundsTitles);
			MoveTitlesAlong(index, duration, splitSoundsTitles);

			return theBkgdClip;
		}

		/// <summary>
		/// Searches the tracks in order and returns the first clip with that ID, or null if none
		/// has it.
		/// </summary>
		public ZuVideoClip GetVideoClipByID(Guid clipID)
		{
			foreach (var trk in VideoTracks)
			{
				ZuVideoClip clip = trk.GetClipByID(clipID);
				if (clip != null) { return clip; }
			}
			return null;
		}

		/// <summary>
		/// Dragging positions from the trimmed start frame, while dropping and pasting use the
		/// untrimmed start frame.
		/// </summary>
		private void UpdateDraggingSoundPosition(ZuSound selectedSound, int FrameOffset, int TrackOffset)
		{
			selectedSound.UpdateDraggingSoundPosition(selectedSound.TrimmedStartFrame + FrameOffset, selectedSound.SoundTrackIndx + TrackOffset);
		}

		/// <summary>
		/// The sound is added back to the active sounds at its new track, and the length is
		/// recalculated because the sound may now end later.
		/// </summary>
		private void DropDraggedSound(ZuSound snd, int FrameOffset, int TrackOffset)
		{
			snd.UpdateSoundPosition(snd.UnTrimmedStartFrame + FrameOffset, activeSounds.GetTrackAtIndx(snd.SoundTrackIndx + TrackOffset));
			activeSounds.AddActiveSound(snd);
			UpdateAnimationLength();
		}

		/// <summary>
		/// Same as a drop, except that the pasted sound is also left selected.
		/// </summary>
		private void PasteSound(ZuSound snd, int FrameOffset, int TrackOffset)
		{
			snd.UpdateSoundPosition(snd.UnTrimmedStartFrame + FrameOffset, activeSounds.GetTrackAtIndx(snd.SoundTrackIndx + TrackOffset));
			snd.Selected = true;
			activeSounds.AddActiveSound(snd);
			UpdateAnimationLength();
		}

		/// <summary>
		/// The length is recalculated only when the sound is already among the active sounds.
		/// </summary>
		public void UpdateSoundPosition(ZuSound snd, int StartFrame, int sndTrackIndx)
		{
			snd.UpdateSoundPosition(StartFrame, activeSounds.GetTrackAtIndx(sndTrackIndx));
			if (activeSounds.ContainsSound(snd))
			{
				UpdateAnimationLength();
			}
		}

		/// <summary>
		/// The timeline gets a copy set to the project frame rate, not the given sound. Callers
		/// must use the returned copy to work with what was added.
		/// </summary>
		public ZuSound AddActiveSound(ZuSound projectSound)
		{
			ZuSound snd = projectSound.CreateCopy();
			snd.UpdateFrameRate(FrameRate, false);
			activeSounds.AddActiveSound(snd);
			UpdateAnimationLength();

			return snd;
		}

		public bool RemoveActiveSound(ZuSound snd)
		{
			activeSounds.RemoveActiveSound(snd);
			return UpdateAnimationLength();
		}

		public void RemoveProjectSound(ZuSound snd)
		{
			activeSounds.RemoveProjectSound(snd);
		}

		/// <summary>
		/// Public callers always get the new folder structure.
		/// </summary>
		public static string GetSafeDataFolderName(string projectname)
		{
			return GetSafeDataFolderName(projectname, ProjectFolderStructure.New);
		}

		/// <summary>
		/// The new structure appends " [data]" to the name. The old structure lowercases the name
		/// and keeps only a-z, 0-9, '_' and '-'. It turns spaces into '_', drops everything else
		/// and adds a leading '_'. Example: "My Film 2!" becomes "_my_film_2".
		/// </summary>
		private static string GetSafeDataFolderName(string projectname, ProjectFolderStructure folderStructure)
		{
			if (folderStructure == ProjectFolderStructure.Old)
			{
				string safeString = "";
				projectname = projectname.ToLower();
				for (int indx = 0; indx < projectname.Length; indx++)
				{
					// The characters between '`' and '{' are a-z, and those between '/' and ':'
					// are 0-9.
					if (projectname[indx] > '`' && projectname[indx] < '{')
					{
						safeString += projectname[indx];
					}
					else if (projectname[indx] == '_')
					{
						safeString += projectname[indx];
					}
					else if (projectname[indx] > '/' && projectname[indx] < ':')
					{
						safeString += projectname[indx];
					}
					else if (projectname[indx] == '-')
					{
						safeString += projectname[indx];
					}

					if (projectname[indx] == ' ')
					{
						safeString += "_";
					}
				}

				safeString = "_" + safeString;

				return safeString;
			}
			else
			{
				return projectname + " [data]";
			}
		}

		/// <summary>
		/// Trims the name and replaces each invalid filename character with '-'. In the part before
		/// the extension it keeps A-Z, a-z, 0-9, '_' and '-', turns spaces into '_' and drops the
		/// rest. The extension is put back unchanged, and leading and trailing dots are trimmed.
		/// Example: "My Clip (1).png" becomes "My_Clip_1.png".
		/// </summary>
		public static string GetSafeFilename(string name)
		{
			name = name.Trim();
			foreach (var c in Path.GetInvalidFileNameChars())
			{
				name = name.Replace(c, '-');
			}

			string safeString = "";
			string fileName = Path.GetFileNameWithoutExtension(name);
			for (int indx = 0; indx < fileName.Length; indx++)
			{
				if (fileName[indx] > '@' && fileName[indx] < '[')
				{
					safeString += fileName[indx];
				}
				else if (fileName[indx] > '`' && fileName[indx] < '{')
				{
					safeString += fileName[indx];
				}
				else if (fileName[indx] == '_')
				{
					safeString += fileName[indx];
				}
				else if (fileName[indx] > '/' && fileName[indx] < ':')
				{
					safeString += fileName[indx];
				}
				else if (fileName[indx] == '-')
				{
					safeString += fileName[indx];
				}

				if (fileName[indx] == ' ')
				{
					safeString += "_";
				}
			}

			return Path.ChangeExtension(safeString, Path.GetExtension(name)).Trim(".".ToCharArray());
		}

		/// <summary>
		/// Builds the name from the old-structure folder name, strips every leading '_' and appends
		/// ".zif". Example: "My Film" becomes "my_film.zif".
		/// </summary>
		[Obsolete("there is no longer a .zif file in version 3 onwards", false)]
		public static string GetProjectInfoFileName(string projectName)
		{
			return GetSafeDataFolderName(projectName, ProjectFolderStructure.Old).TrimStart(new char[] { '_' }) + ".zif";
		}


		/// <summary>
		/// Does nothing when the file does not exist. Otherwise the file is deleted at once, and
		/// the whole folder holding it is deleted recursively in a background task. The task is not
		/// returned, so callers cannot wait for it or see its exceptions, and the folder may still
		/// exist when this returns.
		/// </summary>
		public static void DeleteProjectFilesAsync(string projectfullpathwithname)
		{
			if (File.Exists(projectfullpathwithname))
			{
				File.Delete(projectfullpathwithname);
				Task deleteTask = new Task(() =>
				{
					Directory.Delete(Path.GetDirectoryName(projectfullpathwithname), true);
				});

				deleteTask.Start();
			}
		}

		/// <summary>
		/// Collects the clip under the current frame on each track. It records the groups of those
		/// clips whether or not they are selected, but splits only the selected clips. Tracks,
		/// titles and sounds then process the group list by reference. If any groups remain, the
		/// selection is replaced by those whole groups.
		/// </summary>
		private void SplitSelectedClipsAtFrame()
		{
			var clips = ClipsFromFrameCollection(CurrentFrameIndex);

			List<ZuTimelineObject.ZuTimelineObjectGroup> groupsInvolved = new List<ZuTimelineObject.ZuTimelineObjectGroup>();

			foreach (var clip in clips)
			{
				if (clip.TimelineObjectGroupID != Guid.Empty && !groupsInvolved.Contains(clip.TimelineObjectGroup))
				{
					groupsInvolved.Add(clip.TimelineObjectGroup);
				}

				if (clip.Selected)
				{
					VideoTracks.GetTrack(clip.VideoTrackID).SplitClip(CurrentFrameIndex);
				}
			}

			foreach (var track in VideoTracks)
			{
				track.ProcessSplitGroup(ref groupsInvolved, CurrentFrameIndex);
			}

			Titles.ProcessSplitGroup(ref groupsInvolved, CurrentFrameIndex);

			activeSounds.ProcessSplitGroup(ref groupsInvolved, CurrentFrameIndex);

			if (groupsInvolved.Count > 0)
			{
				DeselectAll();

				foreach (var grp in groupsInvolved)
				{
					grp.SelectGroup(true);
				}
			}
		}

		public ZuVideoClip ClipFromFrame(int frmIndx, int VideoTrackindx)
		{
			return VideoTracks[VideoTrackindx].ClipFromIndex(frmIndx);
		}

		/// <summary>
		/// Returns at most one clip per track, in track order, and skips tracks with no clip at
		/// that frame.
		/// </summary>
		public List<ZuVideoClip> ClipsFromFrameCollection(int frameIndx)
		{
			var clips = new List<ZuVideoClip>();
			for (int trkNum = 0; trkNum < VideoTracks.Count; trkNum++)
			{
				var clip = VideoTracks[trkNum].ClipFromIndex(frameIndx);
				if (clip != null) { clips.Add(clip); }
			}

			return clips;
		}

		/// <summary>
		/// Only acts when a clip's fade is being changed. Fades left at zero length are removed
		/// from that clip.
		/// </summary>
		public void StopChangingClipFade()
		{
			if (selectedClipForFadeChange != null)
			{
				selectedClipForFadeChange.ClearZeroLengthFades();
			}
		}

		/// <summary>
		/// Uses the current frame and the top of the active track as the location. The paste
		/// version adds TimelineRowHeaderWidth to x, and this version does not.
		/// </summary>
		public void UserCopyTimelineObjects()
		{
			var location = new PointF(FrameWidth * CurrentFrameIndex, TopOfVideoTrack(ActiveVideoTrackIndex));
			UserCopyTimelineObjects(location);            
		}

		public void UserCopyTimelineObjects(PointF location)
		{
			TimelineLocationInfo tl = GetTimelineLocationInfo(location);
			CopyTimelineObjectsAt(tl);
		}

		/// <summary>
		/// Clips left on the clipboard by an earlier copy are disposed before the clipboard is
		/// replaced. Clips held from an earlier cut are not disposed here.
		/// </summary>
		private void CopyTimelineObjectsAt(TimelineLocationInfo tl)
		{
			copyStartInfo = tl;
			Stop();


			if (clipboardTimelineObjects != null && LastCutCopyAction == CutCopyAction.Copy)
			{
				//get rid of the old copied data
				foreach (var obj in clipboardTimelineObjects)
				{
					if (obj is ZuVideoClip)
					{
						((ZuVideoClip)obj).Dispose();
					}
				}
			}

			clipboardTimelineObjects = new List<ZuTimelineObject>();


			//sounds
			clipboardTimelineObjects.AddRange(activeSounds.CopySelectedSounds());
			// The titles are copied first but added last, because copying whole clips can change
			// the clip IDs stored in these titles.
			var titlesCopiedAtSameTime = Titles.CopySelectedTitles();

			//now do the frames
			if (TimeLineZoom == TimeLineState.ZoomedOut)
			{
				clipboardTimelineObjects.AddRange(CopySelectedClips(ref titlesCopiedAtSameTime));
			}
			else
			{
				clipboardTimelineObjects.AddRange(CopySelectedFrames());
			}

			//now add the titles that were copied at same time. This also stores the clip ID which may have
			//changed depending on zoom level.
			clipboardTimelineObjects.AddRange(titlesCopiedAtSameTime);

			// The earliest start frame becomes the copy origin. With an empty clipboard this stays
			// at int.MaxValue.
			int minIndx = int.MaxValue;
			foreach (var obj in clipboardTimelineObjects)
			{
				if (obj.StartFrameIndex < minIndx) { minIndx = obj.StartFrameIndex; }
			}

			copyStartInfo.SetFrameIndx(minIndx);

			LastCutCopyAction = CutCopyAction.Copy;
		}

		public void UserCutTimelineObjects()
		{
			var location = new PointF(FrameWidth * CurrentFrameIndex, TopOfVideoTrack(ActiveVideoTrackIndex));
			UserCutTimelineObjects(location);
		}

		public void UserCutTimelineObjects(PointF location)
		{
			var tl = GetTimelineLocationInfo(location);
			CutTimelineObjectsAt(tl);
		}

		/// <summary>
		/// Builds undo flags from what is selected. The clipboard is emptied even when nothing is
		/// selected, but then nothing is removed, no undo is saved and LastCutCopyAction keeps its
		/// old value.
		/// </summary>
		private void CutTimelineObjectsAt(TimelineLocationInfo tl)
		{
			copyStartInfo = tl;

			UndoActionType undoAction = UndoActionType.None;

			Stop();
			clipboardTimelineObjects = new List<ZuTimelineObject>();

			//sounds
			if (AreSoundsSelected()) { undoAction = undoAction | UndoActionType.EditSounds; }

			//titles
			List<ZuTitle> selectedTitles = new List<ZuTitle>();
			foreach (ZuTitle title in theProject.Titles)
			{
				if (title.Selected == true)
				{
					clipboardTimelineObjects.Add(title);
					selectedTitles.Add(title);

					undoAction = undoAction | UndoActionType.EditTitles;
				}
			}

			//frames   
			if (TimeLineZoom == TimeLineState.ZoomedOut)
			{
				if (AreAnyClipsSelected()) { undoAction = undoAction | UndoActionType.EditClips; }
			}
			else
			{
				if (AreAnyFramesSelected()) { undoAction = undoAction | UndoActionType.EditFrames; }
			}


			if (undoAction != UndoActionType.None)
			{
				// The specific label is used only when exactly one kind is cut. For example,
				// titles together with sounds keep the generic "urCutTimelineObjects" label.
				string urCutType = LocalizeTools.GetString("urCutTimelineObjects");
				if (undoAction == UndoActionType.EditClips)
				{
					urCutType = LocalizeTools.GetString("urCutClips");
				}
				if (undoAction == UndoActionType.EditSounds)
				{
					urCutType = LocalizeTools.GetString("urCutSounds");
				}
				if (undoAction == UndoActionType.EditTitles)
				{
					urCutType = LocalizeTools.GetString("urCutTitles");
				}
				if (undoAction == UndoActionType.EditFrames)
				{
					urCutType = LocalizeTools.GetString("urCutFrames");
				}

				// The undo state is saved before anything is removed, so it holds the state before
				// the cut.
				SaveStateForUndo(undoAction, urCutType);

				if (TimeLineZoom == TimeLineState.ZoomedOut)
				{
					clipboardTimelineObjects.AddRange(CutSelectedClips());

				}
				else
				{
					clipboardTimelineObjects.AddRange(CutSelectedFrames());
				}

				//and remove the selected titles
				foreach (var title in selectedTitles)
				{
					theProject.Titles.Remove(title);
				}

				clipboardTimelineObjects.AddRange(activeSounds.CutSelectedSounds());

				// The earliest start frame among the cut objects becomes the paste origin.
				int minIndx = int.MaxValue;
				foreach (var obj in clipboardTimelineObjects)
				{
					if (obj.StartFrameIndex < minIndx) { minIndx = obj.StartFrameIndex; }
				}
				copyStartInfo.SetFrameIndx(minIndx);

				//now remember the type of cut operation
				LastCutCopyAction = CutCopyAction.Cut;

				RefreshTimeLine();
				RefreshTimelineFunctionBtns();
			}
		}

		public void UserPasteTimelineObjects()
		{
			var location = new PointF(FrameWidth * CurrentFrameIndex + TimelineRowHeaderWidth, TopOfVideoTrack(ActiveVideoTrackIndex));
			UserPasteTimelineObjects(location);
		}

		public void UserPasteTimelineObjects(PointF location)
		{
			// The location is also kept in the curLocationInfo field.
			curLocationInfo = GetTimelineLocationInfo(location);
			PasteTimelineObjectsAt(curLocationInfo);
		}

		/// <summary>
		/// If there was no earlier cut or copy, None is passed to UpdateDraggingTimelineObjects.
		/// </summary>
		private void PasteTimelineObjectsAt(TimelineLocationInfo curLocationInfo)
		{
			TimeLineObjectsActions pasteType = TimeLineObjectsActions.None;
			if (LastCutCopyAction == CutCopyAction.Copy)
			{
				pasteType = TimeLineObjectsActions.PasteFromCopy;
			}
			else if (LastCutCopyAction == CutCopyAction.Cut)
			{
				pasteType = TimeLineObjectsActions.PasteFromCut;
			}

			UpdateDraggingTimelineObjects(pasteType, curLocationInfo);
		}

		/// <summary>
		/// Toggles Muted only when the object at the location is a sound, and otherwise does
		/// nothing.
		/// </summary>
		private void MuteSoundAt(TimelineLocationInfo curLocationInfo)
		{
			var TimelineObj = TimelineObjectFromLocation(curLocationInfo);
			if (TimelineObj is ZuSound)
			{
				(TimelineObj as ZuSound).Muted = !(TimelineObj as ZuSound).Muted;
				RefreshTimeLine();
			}
		}

		/// <summary>
		/// Sounds, titles and each track add their selected items to one new group by reference.
		/// The group is then registered without any check on how many items it holds.
		/// </summary>
		private void GroupSelectedItems()
		{
			var newGroup = new ZuTimelineObject.ZuTimelineObjectGroup();
			activeSounds.AddSelectedItemsToGroup(ref newGroup);
			Titles.AddSelectedTitlesToGroup(ref newGroup);

			foreach (var track in VideoTracks)
			{
				track.AddSelectedItemsToGroup(ref newGroup);
			}

			TimelineObjectGroups.Add(newGroup);
		}

		/// <summary>
		/// Ungroups the selected items everywhere, then clears the whole selection.
		/// </summary>
		private void UngroupSelectedItems()
		{
			activeSounds.UnGroupSelectedItems();
			Titles.UnGroupSelectedItems();

			foreach (var track in VideoTracks)
			{
				track.UnGroupSelectedItems();
			}

			DeselectAll();

			RefreshTimeLine();
		}
		/// <summary>
		/// Does nothing for a null clip. The trim range comes from the trimmingStartIndx and
		/// trimmingEndIndx fields, which must already be set.
		/// </summary>
		public void UpdateTrimmingClips(ZuVideoClip selectedClip)
		{
			if (selectedClip == null) { return; }

			VideoTracks.GetTrack(selectedClip.VideoTrackID).UpdateTrimmingClip(selectedClip, trimmingStartIndx, trimmingEndIndx);
			UpdateAnimationLength();
			RefreshTimeLine();
			RefreshFilmView();
		}

		public void StartTrimmingClips(ZuVideoClip trimmingClip, ZuVideoClip selectedClip)
		{
		}

		/// <summary>
		/// The titles list is passed by reference to each track so the track can update the clip
		/// links of copied titles.
		/// </summary>
		private List<ZuTimelineObject> CopySelectedClips(ref List<ZuTimelineObject> titlesCopiedAtSameTime)
		{
			var copiedClips = new List<ZuTimelineObject>();

			foreach (ZuVideoTrack track in VideoTracks)
			{
				copiedClips.AddRange(track.CopySelectedClips(ref titlesCopiedAtSameTime));
			}

			return copiedClips;
		}

		private List<ZuTimelineObject> CutSelectedClips()
		{
			var cutClips = new List<ZuTimelineObject>();
			foreach (var track in VideoTracks)
			{
				cutClips.AddRange(track.CutSelectedClips());
			}

			return cutClips;
		}

		/// <summary>
		/// Sums the selected frames of all video tracks.
		/// </summary>
		internal int GetNumFramesSelected()
		{
			var num = 0;

			foreach (var track in VideoTracks)
			{
				num += track.GetNumFramesSelected();
			}

			return num;
		}

		/// <summary>
		/// The track may replace draggingFade by reference, and DropFadeOnClips later gives that
		/// same fade to every track.
		/// </summary>
		public bool DragFadeObjectOverClips(int frmIndx, int VideoTrackIndx)
		{
			return VideoTracks[VideoTrackIndx].DragFadeObjectOverClips(frmIndx, VideoTrackIndx, ref draggingFade);
		}

		public void DropFadeOnClips()
		{
			foreach (var track in VideoTracks)
			{
				track.DropFadeOnClips(draggingFade);
			}
		}

		//this one snaps to clip start or end regardless of whether the end should be snapped to or not
		//used for cut frames
		public int SnapToClipStartOrEnd(int index, int videoTrackIndx, List<ZuTimelineObject> draggingObjects)
		{
			// A negative frame or track index is returned unchanged. The snap tolerance is
			// (int)(25 / FrameWidth), which shrinks as frames get wider. For example, FrameWidth 5
			// gives 5 frames and FrameWidth 30 gives 0.
			if (index >= 0 && videoTrackIndx >= 0)
			{
				return VideoTracks[videoTrackIndx].SnapToClipStartOrEnd(index, draggingObjects, (int)(25 / FrameWidth));
			}
			else { return index; }
		}

		public void DeselectVideoTrackClips()
		{
			foreach (var track in VideoTracks)
			{
				track.DeselectClips();
			}
		}

		/// <summary>
		/// An index matching no track deselects clips on every track.
		/// </summary>
		public void DeselectOtherVideoTrackClips(int thisTrackIndex)
		{
			for (int i = 0; i < VideoTracks.Count; i++)
			{
				if (i != thisTrackIndex)
				{
					VideoTracks[i].DeselectClips();
				}
			}
		}

		/// <summary>
		/// Returns true as soon as any one track allows splitting at the frame.
		/// </summary>
		public bool CheckClipSplittingAllowed(int frameIndx)
		{
			foreach (var track in VideoTracks)
			{
				if (track.CheckClipSplittingAllowed(frameIndx))
				{
					return true;
				}
			}
			return false;
		}
	}
}
