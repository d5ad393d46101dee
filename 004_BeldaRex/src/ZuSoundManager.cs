/*
 * Keeps the audio side of a timeline project: an ordered list of sound tracks, the sounds placed
 * on them, a library of project sounds and the converters those sounds read from. Drawing,
 * hit-testing and selection place a sound by finding its track's position and summing track
 * heights plus spacing up from a given baseline, so reordering tracks moves every sound on them.
 * Playback either plays a single frame for scrubbing or starts and stops sounds as frames advance.
 * Export mixes every unmuted playing sound into one 16-bit PCM frame, scaled by a factor that
 * CalcVolumeScale derives from a full-length peak scan. Edits are bracketed by SaveStateForUndo,
 * and Undo and Redo swap whole sound lists, keeping at most ten of each.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using NAudio.Wave;
using BrataTia;
using Newtonsoft.Json;

namespace BeldaRex
{
	[Serializable]
	[JsonObject(MemberSerialization.OptIn)]  //Only serialize explicitly stated members
	internal class ZuSoundManager : ISerializable
	{
		/// <summary>
		/// Pairs a sound's frame bytes with the volume scaler read when the bytes were collected,
		/// so the peak scan can apply each sound's own level.
		/// </summary>
		private struct SndSampleInfo
		{
			public byte[] sndBytes;
			public double VolumeScale;
		}

		/// <summary>
		/// Ordered tracks; a track's position in this list, not its ID, decides where it is drawn.
		/// </summary>
		[JsonProperty]
		private List<ZuSoundTrack> soundTracks = new List<ZuSoundTrack>();

		/// <summary>
		/// Sounds placed on the timeline; this list object is swapped wholesale by Undo and Redo,
		/// so callers should not keep a reference to it.
		/// </summary>
		[JsonProperty]
		private List<ZuSound> activeSounds = new List<ZuSound>();
		internal ReadOnlyCollection<ZuSound> ActiveSounds
		{
			get { return activeSounds.AsReadOnly() ; }
		}

		/// <summary>
		/// Library of imported sounds, newest first.
		/// </summary>
		[JsonProperty]
		internal List<ZuSound> projectSounds = new List<ZuSound>();
		
		/// <summary>
		/// Converters shared by sounds; sounds keep only a converter ID, which is resolved against
		/// this list.
		/// </summary>
		[JsonProperty]
		internal List<ZuSoundConverter> soundConvertors = new List<ZuSoundConverter>();

		Zu3DProject projectReference;

		/// <summary>
		/// Gap added below each track when stacking track tops.
		/// </summary>
		public const int SoundTrackSpacing = 3;

		//Undo System
		private List<List<ZuSound>> UndoCollections = new List<List<ZuSound>>();
		private List<List<ZuSound>> RedoCollections = new List<List<ZuSound>>();

		/// <summary>
		/// Starts with three tracks whose IDs are 0, 1 and 2.
		/// </summary>
		public ZuSoundManager()
		{
			for (int i=0; i<3; i++)
			{
				soundTracks.Add(new ZuSoundTrack(i));
			}
		}

		private int mLastFrame;
		private int mLastSingleFramePlayed;
		
		public ZuSoundManager(Zu3DProject projRef)
		{
			projectReference = projRef;
			for (int i=0; i<3; i++)
			{
				soundTracks.Add(new ZuSoundTrack(i));
			}
		}

		//Clone
		internal ZuSoundManager CreateFullCopy()
		{
			return new ZuSoundManager(this);
		}

		/// <summary>
		/// Tracks are shared, not cloned, while active and project sounds are cloned and converters
		/// are shared, because several sounds may point at one converter. Each clone is then
		/// re-linked to a converter by ID; List.Find gives null when no ID matches.
		/// </summary>
		private ZuSoundManager(ZuSoundManager soundManagerToCopy)
		{
			projectReference = soundManagerToCopy.projectReference;
			soundTracks = new List<ZuSoundTrack>(soundManagerToCopy.soundTracks);
			activeSounds = soundManagerToCopy.CreateSoundListCopyForUndo();
			
			//copy the project sounds, but not the converters as
			//some sounds may be using the same converter
			projectSounds = new List<ZuSound>();
			foreach (ZuSound snd in soundManagerToCopy.projectSounds)
			{
				projectSounds.Add(snd.Clone());
			}

			//Copy the converter list
			soundConvertors = new List<ZuSoundConverter>();
			foreach (ZuSoundConverter conv in soundManagerToCopy.soundConvertors)
			{
				soundConvertors.Add(conv);
			}

			foreach (ZuSound snd in activeSounds)
			{
				snd.SetSoundConverter(soundConvertors.Find(delegate(ZuSoundConverter o) { return o.ID == snd.SoundConvertorID; }));
			}

			//recreate the soundconverter reference
			foreach (ZuSound snd in projectSounds)
			{
				snd.SetSoundConverter(soundConvertors.Find(delegate(ZuSoundConverter o) { return o.ID == snd.SoundConvertorID; }));
			}
		}

		/// <summary>
		/// Pushes the project reference into every sound so sounds and manager agree after a copy
		/// or load.
		/// </summary>
		internal void SetProjectReference(Zu3DProject projectRef)
		{
			this.projectReference = projectRef;
			foreach (ZuSound snd in ActiveSounds)
			{
				snd.pRef = projectRef;
			}

			foreach (ZuSound snd in projectSounds)
			{
				snd.pRef = projectRef;
			}
		}

		/// <summary>
		/// Converter objects are not linked from the deserialized sounds, so each sound's link is
		/// rebuilt from its stored converter ID.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			//recreate the soundconverter reference
			foreach (ZuSound snd in activeSounds)
			{
				snd.SetSoundConverter(soundConvertors.Find(delegate(ZuSoundConverter o) { return o.ID == snd.SoundConvertorID; }));
			}

			//recreate the soundconverter reference
			foreach (ZuSound snd in projectSounds)
			{
				snd.SetSoundConverter(soundConvertors.Find(delegate(ZuSoundConverter o) { return o.ID == snd.SoundConvertorID; }));
			}
		}

		
		internal int NumbeOfSounds
		{
			get { return this.activeSounds.Count; }
		}
		
		internal int NumberOfTracks
		{
			get { return soundTracks.Count; }
		}

		/// <summary>
		/// Grows the track list on demand so the index is always valid; with three tracks and indx
		/// 5, tracks 3, 4 and 5 are added with IDs equal to their index.
		/// </summary>
		public ZuSoundTrack GetTrackAtIndx(int indx)
		{
			if (soundTracks.Count <= indx)
			{
				for (int i=soundTracks.Count; i< (indx+1); i++)
				{
					soundTracks.Add(new ZuSoundTrack( i));
				}

			}
			return soundTracks[indx];
		}

		public void SetAllTrackHeights(int height, TimeLineState state)
		{
			foreach (ZuSoundTrack track in soundTracks)
			{
				track.SetHeight(height, state);
			}
		}
		
		#region ISerializable Members
		/// <summary>
		/// This serialization path restores only the track list under the key it was saved with in
		/// GetObjectData.
		/// </summary>
		private ZuSoundManager(SerializationInfo info, StreamingContext ctxt)
		{
			soundTracks = (List<ZuSoundTrack>)info.GetValue("theList", typeof(List<ZuSoundTrack> ));
		}
		
		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("theList", soundTracks);
		}
		#endregion

		internal ZuSoundTrack this[int index]
		{
			get{ return soundTracks[index]; }
			set { soundTracks[index] = value; }
		}

		internal ZuSoundTrack GetTrack(int trackID)
		{
			return soundTracks.Find(delegate(ZuSoundTrack o) { return o.SoundTrackID == trackID; });
		}
		
		/// <summary>
		/// Returns -1 when no track has the ID.
		/// </summary>
		internal int GetTrackIndx(int trackID)
		{
			return soundTracks.FindIndex(delegate(ZuSoundTrack o) { return o.SoundTrackID == trackID; });
		}

		/// <summary>
		/// Method which takes a source and desinations rack by index and moves the source
		/// track beside the desination track
		/// </summary>
		/// <remarks>
		/// WE MUST call canvasRefresh after calling this method
		/// </remarks>
		internal void MoveSoundTrack(int startIndx, int destIndx, bool below)
		{
			// -1 is what GetTrackIndx returns for an unknown track.
			if (destIndx == -1)
			{
				return;
			}

			if (destIndx == startIndx)
			{
				return;
			}
			
			if (destIndx < soundTracks.Count && destIndx >= 0 &&
				startIndx < soundTracks.Count && startIndx >= 0)
			{
				ZuSoundTrack destTrack = soundTracks[destIndx];
				ZuSoundTrack sourceTrack = soundTracks[startIndx];
				
				// Removing the source shifts later tracks up by one, so the destination's index is
				// looked up again by ID. With [A,B,C], start 0, dest 2 and below true: removing A
				// gives [B,C], C is found at 1, below makes it 2, and the result is [B,C,A].
				soundTracks.RemoveAt(startIndx);
				
				destIndx = GetTrackIndx(destTrack.SoundTrackID);

				if (destIndx == -1)
				{
					return;
				}

				if (below)
				{
					destIndx++;
				}
				
				soundTracks.Insert(destIndx, sourceTrack);
			}
		}

		
		/// <summary>
		/// Sums the height and spacing of every track before the given index. With baseline 100,
		/// heights 20 and 30 and spacing 3, track 2 starts at 100 + 23 + 33 = 156.
		/// </summary>
		internal double TopOfSoundTrack (int sndTrackIndx, double bottomOfVideoTracks)
		{
			//normally draw tracks from bottom up
			double TopOfImgSequence = bottomOfVideoTracks;
			
			for (int i=0; i<sndTrackIndx; i++)
			{
				TopOfImgSequence += HeightOfSoundTrack(i) + SoundTrackSpacing;
			}

			return TopOfImgSequence;
		}

		/// <summary>
		/// Any index outside the list, including -1 from an unknown track ID, gets the default
		/// height. The zoom comes from the static project, not from projectReference.
		/// </summary>
		internal int HeightOfSoundTrack(int trackIndx)
		{
			if (trackIndx >= 0 && trackIndx < soundTracks.Count)
			{
				return soundTracks[trackIndx].GetHeight(Zu3DProject.theProject.TimeLineZoom);
			}
			
			return ZuSoundTrack.DefaultHeight;
		}

		#region Drawing
		/// <summary>
		/// Only selected sounds that overlap the visible frame range get handles; call this after
		/// the other drawing so the handles sit on top.
		/// </summary>
		internal void DrawGrabRects(BrataTiaContext g, int FirstVisibleIndx, int LastVisibleIndx, double topOfSoundTracks, TimeLineState timelinezoom)
		{
			//Draw the grab regions, draw on top of everything else
			foreach (ZuSound sound in activeSounds)
			{
				if (sound.Selected && sound.EndFrameIndx >= FirstVisibleIndx && 
					sound.StartFrameIndex <= LastVisibleIndx)
				{
					int indx = GetTrackIndx(sound.SoundTrackID);

					double top = TopOfSoundTrack(indx, topOfSoundTracks);
					double height = HeightOfSoundTrack(indx);
					sound.DrawGrabHandles(g, top, height);
				}
			}
		}



		internal void DrawSounds(BrataTiaContext g, RectangleF VisibleArea, double topOfSoundTracks, 
			double animationFrameWidth, bool usedCachedMode)
		{
			for (int i = 0; i < activeSounds.Count; i++)
			{
				ZuSound snd = activeSounds[i];
		
				int soundTrackIndx = GetTrackIndx(snd.SoundTrackID);
				double top = TopOfSoundTrack(soundTrackIndx, topOfSoundTracks);
				double height = HeightOfSoundTrack(soundTrackIndx);

				snd.DrawSound(g, VisibleArea, top, height, animationFrameWidth, false, usedCachedMode);
			}
		}

		internal void DrawDraggingSound(BrataTiaContext g, ZuSound draggingSound, RectangleF VisibleArea,
			double topOfSoundTracks, double animationFrameWidth)
		{
			// Uses the track index the sound is being dragged over, which may be past the last
			// track; the height then falls back to the default.
			int trackIndx = draggingSound.DraggingSoundTrackIndx;
			double top = TopOfSoundTrack(trackIndx, topOfSoundTracks) - 5;
			double height = HeightOfSoundTrack(trackIndx);

			draggingSound.DrawSound(g, VisibleArea, top, height, animationFrameWidth, true, true);
		}
		#endregion

		/// <summary>
		/// Only adds to the selection; sounds outside the rectangle keep their current state. Each
		/// sound's box spans its start frame times the frame width, for its length, over its
		/// track's full height.
		/// </summary>
		internal void SelectSoundsViaSelectionRectangle(RectangleF rect, double topOfSoundTracks, double AnimationFrameWidth)
		{
			foreach (ZuSound sound in activeSounds)
			{
				int trackIndx = GetTrackIndx(sound.SoundTrackID);			

				double height = HeightOfSoundTrack(trackIndx);
				double top = TopOfSoundTrack(trackIndx, topOfSoundTracks);
				
				RectangleF soundRect = new RectangleF(sound.StartFrameIndex * AnimationFrameWidth, top,
					sound.LengthInFrames * AnimationFrameWidth, height);
				
				if (soundRect.IntersectsWith(rect))
				{
					sound.Selected = true;
				}
			}
		}

        internal List<ZuSound> GetSoundsOnTrack(int trackIndx)
        {
            List<ZuSound> list = new List<ZuSound>();

            foreach (ZuSound sound in activeSounds)
            {
                // Compares the sound's own track index property, not a lookup by track ID.
                if (sound.SoundTrackIndx == trackIndx)
                {
                    list.Add(sound);
                }
            }
            
            return list;
        }

        /// <summary>
        /// Finds the first sound on the track under the frame and sets the fade side by which end
        /// is nearer. With trimmed start 10, end 30 and frame 25, dist1 is 15 and dist2 is 5, so it
        /// becomes a fade out; equal distances give a fade in. The other fade side is cleared. Fade
        /// information is only rebuilt when the sound changes, so an ongoing drag keeps its state.
        /// Returns false when no sound is under the frame.
        /// </summary>
        internal bool DragFadeObjectOverSounds(int FrameIndx, int soundTrackIndx, ref FadeDrag draggingFade)
		{
			//see if there is a sound there
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.SoundTrackIndx == soundTrackIndx &&
					snd.OverlapsFrameIndex(FrameIndx))
				{
					//see which way we are closer
					int dist1 = FrameIndx - snd.TrimmedStartFrame;
					int dist2 = snd.AnimationEndFrame - FrameIndx;
					
					if (dist1 > dist2)
					{
						//fade out
						draggingFade.FadeInObject = null;
						if (draggingFade.FadeOutObject == null ||
							snd.ID != draggingFade.FadeOutObject.objectId)
						{
							draggingFade.FadeOutObject = new FadeDragInformation(
								TimelineTrackType.Audio, snd, soundTrackIndx, FadeDirection.FadeOut);
						}
					}
					else
					{
						//fade in
						draggingFade.FadeOutObject = null;
						if (draggingFade.FadeInObject == null ||
							snd.ID != draggingFade.FadeInObject.objectId)
						{
							draggingFade.FadeInObject = new FadeDragInformation(
								TimelineTrackType.Audio, snd, soundTrackIndx, FadeDirection.FadeIn);
						}
					}

					return true;
				}
			}

			return false;
		}

		public int LastSingleFramePlayed
		{
			get
			{
				return mLastSingleFramePlayed;
			}
		}
		
		/// <summary>
		/// Latest end frame of any active sound, or 0 when there are none.
		/// </summary>
		public int LastFrame
		{
			get
			{
				int lastFrameIndx = 0;
				foreach (ZuSound snd in activeSounds)
				{
					if (snd.AnimationEndFrame > lastFrameIndx)
					{
						lastFrameIndx = snd.AnimationEndFrame;
					}
				}

				return lastFrameIndx;
			}
		}
		
		public void StopAllSounds()
		{
			for (int indx = 0; indx < activeSounds.Count; indx++)
			{
				activeSounds[indx].Stop();
			}
		}

		/// <summary>
		/// Places the sound by its untrimmed start, so any start trim stays relative to this
		/// position.
		/// </summary>
		public void AddActiveSound(ZuSound snd, int Position)
		{
			snd.UnTrimmedStartFrame = Position;

			//now add
			this.AddActiveSound(snd);
		}

		public void AddActiveSound(ZuSound value)
		{
			ZuSound sound = (ZuSound)value;

			if (sound.AnimationEndFrame > mLastFrame)
			{
				mLastFrame = sound.AnimationEndFrame;
			}

			activeSounds.Add(sound);
		}

		/// <summary>
		/// Single-frame scrub: every sound that covers the frame is reset to its default volume and
		/// plays that frame, and every other sound is stopped.
		/// </summary>
		public void PlaySoundFrame(int filmFrameindex)
		{
			for (int i = 0; i < activeSounds.Count; i++)
			{
				ZuSound snd = activeSounds[i];
				if (snd.SoundShouldBePlayingAtFrame(filmFrameindex))
				{
					snd.VolumeScaler = snd.DefaultVolume;
					snd.PlayFrame(filmFrameindex);
				}
				else
				{
					snd.Stop();
				}
			}

			mLastSingleFramePlayed = filmFrameindex;
		}

		/// <summary>
		/// Meant to be called as playback advances: sounds already playing keep going and only get
		/// a volume update, which lets fades apply, while new sounds start and sounds past their
		/// range stop.
		/// </summary>
		public void PlayFromFrame(int filmFrameindex)
		{
			for (int i = 0; i < activeSounds.Count; i++)
			{
				ZuSound snd = activeSounds[i];
				if (snd.SoundShouldBePlayingAtFrame(filmFrameindex))
				{
					if (!snd.Playing)
					{
						snd.PlayFromFrame(filmFrameindex);
					}
					else
					{
						snd.UpdateVolume(filmFrameindex);
					}
				}
				else
				{
					if (snd.Playing)
					{
						snd.Stop();
					}
				}
			}
		}

		/// <summary>
		/// Removes without disposing, so the sound object stays usable elsewhere.
		/// </summary>
		public void RemoveReference(ZuSound obj)
		{
			activeSounds.Remove(obj);
		}
				
		public void RemoveActiveSound(ZuSound obj)
		{
			obj.Dispose();
			activeSounds.Remove(obj);
		}

		/// <summary>
		/// Disposes each sound before removing the range; an index or count outside the list makes
		/// the list indexer throw partway through.
		/// </summary>
		public void RemoveRange(int index, int count)
		{
			for (int i = index; i < index + count; i++)
			{
				ZuSound obj = (ZuSound)activeSounds[i];
				obj.Dispose();
			}

			activeSounds.RemoveRange(index, count);
		}

		/// <summary>
		/// byteCount is taken from whichever sound is last in the list, playing or not, and sets
		/// the output frame length. Each output sample sums the 16-bit little-endian samples of all
		/// unmuted playing sounds, scaled by VolumeScale. A shorter source buffer is stretched
		/// through ratio: with 1600 output bytes and an 800-byte source, output offsets 4 and 6
		/// both read source offset 2, since an odd scaled offset is stepped back one byte first.
		/// </summary>
		public byte[] GetSoundFrameBytes(int sndFrame, bool audioFrames)
		{
			ArrayList sounds = new ArrayList();

			int byteCount = 0;

			for (int i = 0; i < activeSounds.Count; i++)
			{
				ZuSound snd = activeSounds[i];
				byteCount = snd.FrameByteCount;
				
				if (snd.SoundShouldBePlayingAtFrame(sndFrame) && !snd.Muted)
				{
					// The offset is relative to the untrimmed start, so trimmed-off frames are
					// still counted in the sound's own frame numbering.
					byte[] bytes = snd.GetSoundFrameBytes(sndFrame - snd.UnTrimmedStartFrame);
					sounds.Add(bytes);
				}
			}

			if (sounds.Count > 0)
			{
				byte[] finalFrame = new byte[byteCount];

				for (int AudioPushBytesIndex = 0; AudioPushBytesIndex < byteCount; AudioPushBytesIndex += 2)
				{
					//A pcm sample is 16bits or 2bytes
					finalFrame[AudioPushBytesIndex] = 0;

					int bufVal = 0;

					for (int i = 0; i < sounds.Count; i++)
					{
						double ratio = 1;

						if (byteCount > ((byte[])sounds[i]).Length)
						{
							ratio = (double)((byte[])sounds[i]).Length / (double)byteCount;
						}

						short thisVal = 0;

						if ((int)(AudioPushBytesIndex * ratio) % 2 == 0)
						{
							thisVal = (short)(BitConverter.ToInt16((byte[])sounds[i], (int)(AudioPushBytesIndex * ratio)) * VolumeScale);
						}
						else
						{
							thisVal = (short)(BitConverter.ToInt16((byte[])sounds[i], (int)((AudioPushBytesIndex-1) * ratio)) * VolumeScale);
						}

						// A sound's sample that would push the running sum outside the 16-bit
						// range is dropped from this sample rather than clamped.
						if ((bufVal + thisVal >= -32768) && (bufVal + thisVal <= 32767))
						{
							bufVal += thisVal;
						}
					}

					// Only the low two bytes of the int are written, which on a little-endian
					// machine are the 16-bit sample.
					byte[] bytes = BitConverter.GetBytes(bufVal);

					finalFrame[AudioPushBytesIndex] = bytes[0];
					finalFrame[AudioPushBytesIndex + 1] = bytes[1];
				}
				return finalFrame;
			}
			else
			{
				// With no sound playing at this frame the result is an empty array, not a silent
				// frame.
				byte[] finalFrame = new byte[0];
				for (int i = 0; i < finalFrame.Length; i++)
				{
					finalFrame[i] = 0;
				}
				return finalFrame;
			}
		}

		/// <summary>
		/// Mixes every frame from 0 to the last end frame like GetSoundFrameBytes, but with each
		/// sound's current VolumeScaler, no VolumeScale, no dropping of out-of-range sums and a
		/// long accumulator, and returns the largest absolute sample. The work grows with frames
		/// times samples times sounds.
		/// </summary>
		public long GetPeakAudioSample()
		{
			long peakSample = 0;

			ArrayList sounds = new ArrayList();

			int byteCount = 0;

			int maxFrame = 0;

			for (int i = 0; i < activeSounds.Count; i++)
			{
				ZuSound snd = activeSounds[i];

				if (snd.AnimationEndFrame > maxFrame)
				{
					maxFrame = snd.AnimationEndFrame;
				}
				byteCount = snd.FrameByteCount;
		  }


			for (int AudioFrameIndex = 0; AudioFrameIndex < maxFrame; AudioFrameIndex++)
			{
				sounds.Clear();

				for (int i = 0; i < activeSounds.Count; i++)
				{
					ZuSound snd = activeSounds[i];

					if (snd.SoundShouldBePlayingAtFrame(AudioFrameIndex) && !snd.Muted)
					{
						byte[] bytes = snd.GetSoundFrameBytes(AudioFrameIndex - snd.UnTrimmedStartFrame, false);
						SndSampleInfo info;
						info.sndBytes = bytes;
						info.VolumeScale = snd.VolumeScaler;
						sounds.Add(info);
					}
				}

				if (sounds.Count > 0)
				{
					for (int AudioPushBytesIndex = 0; AudioPushBytesIndex < byteCount; AudioPushBytesIndex += 2)
					{
						//A pcm sample is 16bits or 2bytes
						long bufVal = 0;

						for (int i = 0; i < sounds.Count; i++)
						{
							SndSampleInfo info = (SndSampleInfo) sounds[i];

							double ratio = 1;

							if (byteCount > info.sndBytes.Length)
							{
								ratio = (double)info.sndBytes.Length / (double)byteCount;
							}

							short thisVal = 0;

							if ((int)(AudioPushBytesIndex * ratio) % 2 == 0)
							{
								thisVal = (short)(BitConverter.ToInt16(info.sndBytes, (int)(AudioPushBytesIndex * ratio)) * info.VolumeScale);
							}
							else
							{
								thisVal = (short)(BitConverter.ToInt16(info.sndBytes, (int)((AudioPushBytesIndex-1) * ratio)) * info.VolumeScale);
							}

							bufVal +=  thisVal;
						}

						if (Math.Abs(bufVal) > peakSample)
						{
							peakSample = Math.Abs(bufVal);
						}
					}
				}
			}

			return peakSample;
		}

		/// <summary>
		/// Mix gain used by GetSoundFrameBytes; it stays 1 until CalcVolumeScale runs, so call that
		/// first to keep the export mix in range.
		/// </summary>
		double VolumeScale = 1;

		/// <summary>
		/// If the mixed peak exceeds the 16-bit limit the gain brings it back down, so a peak of
		/// 65534 gives 0.5; otherwise a slight 0.99 reduction is used.
		/// </summary>
		public void CalcVolumeScale()
		{
			long peak = this.GetPeakAudioSample();

			if (peak > 32767)
			{
				VolumeScale = 32767.0 / peak;
			}
			else
			{
				VolumeScale = .99;	
			}
		}

		public ZuSound FindSoundByID(Guid ID)
		{
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.ID == ID)
				{
					return snd;
				}
			}

			return null;
		}

		/// <summary>
		/// Checks every frame from StartFrm to StartFrm plus the length, both ends included,
		/// against every other sound on the track. The sound being moved is skipped so it cannot
		/// collide with its own old position.
		/// </summary>
		public bool ValidLocationForSound(ZuSound snd, int StartFrm, int TrackIndx)
		{
			
			int EndFrame = StartFrm + snd.LengthInFrames;

			bool isValid = true;

			for (int frmIndx = StartFrm; frmIndx <= EndFrame; frmIndx++)
			{
				foreach (ZuSound soundInList in activeSounds)
				{
					if (soundInList != snd)
					{
						if (soundInList.SoundTrackIndx == TrackIndx &&
							soundInList.SoundShouldBePlayingAtFrame(frmIndx))
						{
							isValid = false;
						}
					}
				}
			}

			return isValid;
		}

		/// <summary>
		/// Counts distinct track indexes that hold at least one sound.
		/// </summary>
		public int NumberOfSoundTracksUsed
		{
			get
			{
				List<int> trackIndxs = new List<int>();
				foreach (ZuSound snd in activeSounds)
				{
					if (!trackIndxs.Contains(snd.SoundTrackIndx))
					{
						trackIndxs.Add(snd.SoundTrackIndx);
					}
				}

				return trackIndxs.Count;
			}
		}


		/// <summary>
		/// The result is at least the bottom of track 0, so an empty timeline still reserves one
		/// track.
		/// </summary>
		public double GetBottomOfLastUsedTrack(double bottomOfvidTracks)
		{
			double bottomOfLastUsedTrack = 0;

			bottomOfLastUsedTrack = Math.Max(bottomOfLastUsedTrack, TopOfSoundTrack(0, bottomOfvidTracks) +
				HeightOfSoundTrack(0));

			foreach (ZuSound snd in activeSounds)
			{
				int trackIndx = snd.SoundTrackIndx;

				bottomOfLastUsedTrack = Math.Max(bottomOfLastUsedTrack, TopOfSoundTrack(trackIndx, bottomOfvidTracks) +
					HeightOfSoundTrack(trackIndx));
			}

			return bottomOfLastUsedTrack;
		}

		/// <summary>
		/// Start and end frames are both inclusive; the first matching sound on the track wins.
		/// </summary>
		internal ZuSound FindSound(int frmIndx, int soundTrackIndx)
		{
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.SoundTrackIndx == soundTrackIndx)
				{
					if (snd.StartFrameIndex <= frmIndx &&
						snd.AnimationEndFrame >= frmIndx)
					{
						return snd;
					}
				}
			}

			return null;
		}

		internal void MoveSoundsAlong(int StartIndx, int Amount, bool split)
		{
			// Sounds are collected first because SplitSound adds to activeSounds, and changing a
			// list during foreach throws. Frame 0 is never split.
			if (split)
			{
				//split the sounds which overlap this fram
				List<ZuSound> sounds = new List<ZuSound>();
				foreach (ZuSound snd in activeSounds)
				{
					if (snd.SoundShouldBePlayingAtFrame(StartIndx))
					{
						sounds.Add(snd);
					}
				}

				foreach (ZuSound snd in sounds)
				{
					if (StartIndx != 0)
					{
						SplitSound(snd, StartIndx);
					}
				}
			}

			//now move the sounds
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.TrimmedStartFrame >= StartIndx)
				{
					snd.UnTrimmedStartFrame += Amount;
				}
			}
		}

		/// <summary>
		/// The copy keeps the part from Indx onward through a start offset, and the original is cut
		/// at Indx through its end offset. With untrimmed start 10, total length 40 and Indx 25,
		/// the copy's start offset is 15 and the original's end offset is 25. The fade at the cut
		/// is removed on both sides.
		/// </summary>
		internal void SplitSound(ZuSound snd, int Indx)
		{
			ZuSound newSound = snd.CreateCopy();
			activeSounds.Add(newSound);
			
			newSound.StartOffsetFrameCount = Indx - snd.UnTrimmedStartFrame;
			snd.SetEndOffset(snd.UnTrimmedStartFrame + snd.TotalLengthInFrames - Indx);

			snd.FadeOut = false;
			newSound.FadeIn = false;

			// For an ungrouped sound the left part stays selected and the new right part does not.
			if (snd.TimelineObjectGroupID == Guid.Empty)
			{
				newSound.Selected = false;
				snd.Selected = true;
			}
		}

		// clear the active sounds list
		internal void Dispose()
		{
			if (activeSounds.Count > 0)
			{
				this.activeSounds.RemoveRange(0, activeSounds.Count);
			}
		}

		internal long LastAnimationFrameIndex
		{
			get
			{
				//get the last frame
				long lastFrame = 0;
				foreach (ZuSound snd in activeSounds)
				{
					if (snd.AnimationEndFrame > lastFrame)
					{
						lastFrame = snd.AnimationEndFrame;
					}
				}
				
				return lastFrame;
			}
		}

		/// <summary>
		/// Returns true if any sound's own update returns true; every sound is still updated.
		/// </summary>
		internal bool UpdateFrameRate(double framerate)
		{
			//We resample the data
			//foreach sound
			if (activeSounds != null)
			{
				bool DisplayMessageBox = false;
				foreach (ZuSound snd in this.activeSounds)
				{
					bool thisSndFlag = snd.UpdateFrameRate(framerate, false);
					DisplayMessageBox |= thisSndFlag;
				}
				
				return DisplayMessageBox;
			}

			return false;

		}

		public void DeSelectSounds()
		{
			for (int indx = 0; indx < this.activeSounds.Count; indx++)
			{
				activeSounds[indx].Selected = false;
			}
		}

		/// <summary>
		/// Fades are only applied to sounds longer than three frames and are capped at one frame
		/// less than the sound. A 12-frame fade dropped on a 10-frame sound becomes 9 frames.
		/// </summary>
		internal void DropFadeOnSounds(FadeDrag draggingFade)
		{
			foreach (ZuSound snd in activeSounds)
			{
				if (draggingFade.FadeInObject != null)
				{
					if (draggingFade.FadeInObject.objectId == snd.ID &&
						snd.LengthInFrames > 3)
					{
						//dropped this fade in
						snd.FadeIn = true;
						snd.FadeInFrameCount = draggingFade.FadeInObject.lengthInFrames;
						if (snd.FadeInFrameCount >= snd.LengthInFrames)
						{
							snd.FadeInFrameCount = snd.LengthInFrames - 1;
						}
					}
				}

				if (draggingFade.FadeOutObject != null)
				{
					if (draggingFade.FadeOutObject.objectId == snd.ID &&
						snd.LengthInFrames > 3)
					{
						//dropped this fade out
						snd.FadeOut = true;
						snd.FadeOutFrameCount = draggingFade.FadeOutObject.lengthInFrames;
						if (snd.FadeOutFrameCount >= snd.LengthInFrames)
						{
							snd.FadeOutFrameCount = snd.LengthInFrames - 1;
						}
					}
				}
			}
		}
		
		internal void DrawSoundFades(BrataTiaContext g, int FirstVisibleIndx, int LastVisibleIndx, double bottomOfVideoTracks)
		{
			foreach (ZuSound snd in activeSounds)
			{
				int indx = snd.SoundTrackIndx;
				double height = HeightOfSoundTrack(indx);
				double top = TopOfSoundTrack(indx,bottomOfVideoTracks);
				// The volume line is passed as an offset of height times volume, not an absolute
				// position.
				double middleOfTrack = height * snd.DefaultVolume;

				snd.DrawFades(g, FirstVisibleIndx, LastVisibleIndx, top, middleOfTrack, height, -1, -1, -1);
			}
		}

		/// <summary>
		/// Collected first so the list is not changed while it is enumerated; each removed sound is
		/// disposed.
		/// </summary>
		internal void RemoveSelectedSounds()
		{
			List<ZuSound> soundsToDelete = new List<ZuSound>();

			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected)
				{
					soundsToDelete.Add(snd);
				}
			}

			foreach (ZuSound snd in soundsToDelete)
			{
				snd.Dispose();
				activeSounds.Remove(snd);
			}
		}

		/// <summary>
		/// Method which removes and copies the selected sounds, the Selected sounds an highlighted sounds will
		/// be the same sounds if the sounds are selcted
		/// </summary>
		internal List<ZuTimelineObject> CutSelectedSounds()
		{
			// Cut sounds are removed without being disposed and keep their drag start information,
			// so the same objects can be placed again.
			List<ZuTimelineObject> soundsToMove = new List<ZuTimelineObject>();

			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected)
				{
					soundsToMove.Add(snd);
					snd.StoreDraggingStartInfo();
				}
			}

			foreach (ZuSound snd in soundsToMove)
			{
				activeSounds.Remove(snd);
			}

			return soundsToMove;
		}

		internal List<ZuTimelineObject> CopySelectedSounds()
		{
			List<ZuTimelineObject> soundsToCopy = new List<ZuTimelineObject>();
			
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected)
				{
					soundsToCopy.Add(snd.CreateCopy());
				}
			}

			return soundsToCopy;
		}

		internal void StopChangingVolumeOfSound()
		{
			foreach (ZuSound sound in activeSounds)
			{
				sound.VolumeChanging = false;
			}
		}

		/// <summary>
		/// Maps the pointer height in the track to volume, top meaning 1 and bottom 0. With top
		/// 100, height 40 and Y 110, volume is 1 - 10/40 = 0.75; values beyond the track are
		/// clamped to 0 and 1.
		/// </summary>
		internal void UpdateVolumeOfSound(PointF location, double topOfSoundtracks)
		{
			foreach (ZuSound sound in activeSounds)
			{
				if (sound.VolumeChanging && sound.Selected)
				{
					int TrackIndx = GetTrackIndx(sound.SoundTrackID);
					double top = TopOfSoundTrack(TrackIndx, topOfSoundtracks);
					double height = HeightOfSoundTrack(TrackIndx);

					//volume from 0 - 1
					double volume = 1 - ((location.Y - top) / (double)(height));

					if (volume < 0)
					{
						volume = 0;
					}

					if (volume > 1)
					{
						volume = 1;
					}

					sound.DefaultVolume = volume;
					
					//don't change more than one sound at once
					return;
				}
			}

		}
		
		/// <summary>
		/// A fade out dragged down to zero frames is switched off.
		/// </summary>
		internal void StopSoundFadeOutChanging()
		{
			foreach (ZuSound snd in activeSounds)
			{
				snd.FadeOutChanging = false;

				if (snd.FadeOutFrameCount == 0)
				{
					snd.FadeOut = false;
				}
			}
		}

		internal void SelectAllSounds()
		{
			foreach (ZuSound sound in activeSounds)
			{
				sound.Selected = true;
			}
		}

		/// <summary>
		/// In ConsectuiveGroup mode the clicked sound toggles and the others are left alone. In any
		/// other mode the clicked sound is selected, and the others are cleared only if it was not
		/// already selected, so clicking inside an existing multi-selection keeps it.
		/// </summary>
		public void SelectSound(ZuSound clickSound, TimeLineObjectSelectionModes selectionMode)
		{
			bool wasSelected = clickSound.Selected;

			foreach (ZuSound sound in activeSounds)
			{
				if (sound == clickSound)
				{
					if (sound.Selected && selectionMode == TimeLineObjectSelectionModes.ConsectuiveGroup)
					{
						sound.Selected = false;
					}
					else
					{
						sound.Selected = true;
					}
				}
				else
				{
					if (selectionMode != TimeLineObjectSelectionModes.ConsectuiveGroup && !wasSelected)
					{
						sound.Selected = false;
					}
				}
			}
		}

		internal bool AreSoundsSelected()
		{
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected)
				{
					return true;
				}
			}
			return false;
		}

		internal int GetNumberOfSoundsSelected()
		{
			int indx = 0;

			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected)
				{
					indx ++;
				}
			}
			return indx;
		}

		internal bool IsSoundAtIndexSelected(int frameIndex)
		{
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected && snd.StartFrameIndex <= frameIndex && snd.EndFrameIndx >= frameIndex)
				{
					return true;
				}
			}

			return false;
		}

		internal bool SoundsCanBeSplit( int frameIndex)
		{
			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected && snd.OverlapsFrameIndex(frameIndex))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Indexes at or past the end of the list report unmuted.
		/// </summary>
		internal bool IsAudioTrackMuted(int indx) 
		{
			if (indx < soundTracks.Count)
			{
				return soundTracks[indx].Muted;
			}
			return false;
		}

		internal void SplitSoundsAtIndex(int frameIndex)
		{
			// Collected first because splitting adds sounds to activeSounds.
			List<ZuSound> sndsToSplit = new List<ZuSound>();

			foreach (ZuSound snd in activeSounds)
			{
				if (snd.Selected && snd.OverlapsFrameIndex(frameIndex))
				{
					sndsToSplit.Add(snd);
				}
			}

			foreach (ZuSound snd in sndsToSplit)
			{
				this.SplitSound(snd, frameIndex);
			}
		}

		/// <summary>
		/// Method which must be called during the mouse down event for an editing
		/// action being carried out on the sounds in the sound manager
		/// </summary>
		internal void SaveStateForUndo()
		{
			// The snapshot holds clones, so later edits to the live sounds do not change it. The
			// newest entry goes to index 0 and the oldest entries past maxUndos are dropped.
			List<ZuSound> sounds = CreateSoundListCopyForUndo();

			UndoCollections.Insert(0, sounds);
			
			if (UndoCollections.Count > maxUndos)
			{
				UndoCollections.RemoveRange(maxUndos, UndoCollections.Count - maxUndos);
			}
		}

		/// <summary>
		/// Group references are cached with removal first, then the live list itself, not a copy,
		/// is pushed, since Undo replaces activeSounds straight afterward.
		/// </summary>
		private void SaveStateForRedo()
		{
			//destroy any group info as this will be recreated as a result of the redo
			this.CacheGroupReferences(true);
			RedoCollections.Insert(0, this.activeSounds);
			
			if (RedoCollections.Count > maxUndos)
			{
				RedoCollections.RemoveRange(maxUndos, RedoCollections.Count - maxUndos);
			}
		}

		private int maxUndos = 10;

		/// <summary>
		/// Saves the current list for redo, then makes the newest undo snapshot the live list.
		/// </summary>
		internal bool Undo()
		{
			if (UndoCollections.Count > 0)
			{
				//save the redo state
				SaveStateForRedo();

				List<ZuSound> list = UndoCollections[0];
				activeSounds = list;
				UndoCollections.RemoveAt(0);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Pushes a cloned snapshot of the current list for undo, then makes the newest redo list
		/// live.
		/// </summary>
		internal bool Redo()
		{
			if (RedoCollections.Count > 0)
			{
				//save the undo state
				SaveStateForUndo();

				List<ZuSound> list = RedoCollections[0];
				activeSounds = list;
				RedoCollections.RemoveAt(0);

				return true;
			}
			return false;
		}

		private List<ZuSound> CreateSoundListCopyForUndo()
		{
			//Create a copy of the sounds
			List<ZuSound> copy = new List<ZuSound>();

			foreach (ZuSound snd in this.activeSounds)
			{
				copy.Add(snd.Clone());
			}

			return copy;
		}

		internal bool ContainsSound(ZuSound snd)
		{
			return activeSounds.Contains(snd);
		}

		#region Selection Methods
		/// <summary>
		/// This method determines if a soundtrack volume visualizer has been grabbed
		/// and changes the volume and returns the sound object, otheriwse returns
		/// NULL
		/// </summary>
		/// <param name="location"></param>
		/// <returns>ZuSound object or NULL</returns>
		internal ZuSound TryStartChangingVolume(PointF location, double bottomOfVideoTrcks)
		{
			foreach (ZuSound sound in activeSounds)
			{
				if (sound.Selected)
				{
					int TrackIndx = GetTrackIndx(sound.SoundTrackID);
					double top = TopOfSoundTrack(TrackIndx, bottomOfVideoTrcks);

					//calculate from bottom of track upwards so SUBTRACT
					double TrackHeight = HeightOfSoundTrack(TrackIndx) * (1 - sound.DefaultVolume);
					
					int EdgeBuffer = 6;
					//move down twice edge Buffer
					double middleOfTrack = top + TrackHeight;
					
					RectangleF VolumeVisualizerGrabRectangle = new RectangleF(sound.StartFrameIndex *
						projectReference.FrameWidth,
						middleOfTrack - EdgeBuffer, 
						sound.LengthInFrames * projectReference.FrameWidth,
						(double) EdgeBuffer * 2);

					if (VolumeVisualizerGrabRectangle.Contains(location))
					{
						//found it, turn on change volume
						sound.VolumeChanging = true;

						return sound;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// For each selected sound the fade-in handle is tested before the fade-out handle.
		/// </summary>
		internal ZuSound CheckFadeTrimGrab(PointF location, double bottomOfVideoTrcks, out FadeDirection mode)
		{
			mode = FadeDirection.None;

			foreach (ZuSound sound in activeSounds)
			{
				if (sound.Selected)
				{
					int TrackIndx = GetTrackIndx(sound.SoundTrackID);				
					double top = TopOfSoundTrack(TrackIndx, bottomOfVideoTrcks);
					double height = HeightOfSoundTrack(TrackIndx);

					if (sound.FadeIn)
					{
						if (sound.FadeInGrabRect(top, height).Contains(location))
						{
							mode = FadeDirection.FadeIn;
							return sound;
						}
					}

					if (sound.FadeOut)
					{
						if (sound.FadeOutGrabRect(top, height).Contains(location))
						{
							mode = FadeDirection.FadeOut;
							return sound;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The height comes from the passed track while the top comes from each sound's own track;
		/// only sounds on the passed track are tested, the end handle before the start handle.
		/// </summary>
		internal ZuSound CheckForTrimGrab(PointF location, double bottomOfVideoTrcks, int TrackIndex,
			TimeLineState timelineState, out TrimGrabMode mode)
		{
			double height = HeightOfSoundTrack(TrackIndex);

			mode = TrimGrabMode.None;

			foreach (ZuSound sound in activeSounds)
			{
				if (sound.Selected)
				{
					int TrackIndx = GetTrackIndx(sound.SoundTrackID);				
					double trackTop = TopOfSoundTrack(TrackIndx, bottomOfVideoTrcks);

					// For now we'll just check if its the current track
					if (TrackIndx == TrackIndex)
					{
						if (sound.TrimEndGrabRect(trackTop, height).Contains(location))
						{
							mode = TrimGrabMode.End;
							return sound;
						}
						else if (sound.TrimStartGrabRect(trackTop, height).Contains(location))
						{
							mode = TrimGrabMode.Start;
							return sound;
						}
					}
				}
			}
			
			return null;
		}

		#endregion

		#region Sound Group Methods

		internal void RemapGroupsAfterUndo(ref List<ZuTimelineObject.ZuTimelineObjectGroup> groupsList)
		{
			ZuTimelineObjectController.RemapGroupsAfterUndo(this.activeSounds, ref groupsList);
		}

		#endregion

		#region Sound Track Manipulation
		/// <summary>
		/// A converter is registered only once even when several sounds use it, and the new sound
		/// goes to the front of the library.
		/// </summary>
		public ZuSound AddNewProjectSound(ZuSoundConverter sndConverter, double maxRequiredLength)
		{
			if (!soundConvertors.Contains(sndConverter))
			{
				this.soundConvertors.Add(sndConverter);
			}

			ZuSound newSnd = new ZuSound(sndConverter, maxRequiredLength, projectReference);

			projectSounds.Insert(0, newSnd);
			
			return newSnd;
		}

		internal void RemoveProjectSound(ZuSound snd)
		{
			snd.Dispose();
			projectSounds.Remove(snd);
		}

		internal void UpdateProjectSoundsPath(string fullPathToProjectSoundFolder)
		{
			foreach (ZuSoundConverter cv in soundConvertors)
			{
				cv.UpdateProjectSoundFolderPath(fullPathToProjectSoundFolder);
			}
		}
		#endregion

    internal void RecreateWaveFormsForExistingSubFiles(string fullPathToProjectSoundFolder)
		{
			foreach (ZuSoundConverter cv in soundConvertors)
			{
				cv.RecreateWaveFormsForExistingSubFiles(fullPathToProjectSoundFolder);
			}
		}

		#region Group Manipulation
		internal void ReGroupOrphanedTimelimeObjects(ref Dictionary<Guid, ZuTimelineObject.ZuTimelineObjectGroup> newGroups)
		{
			ZuTimelineObjectController.ReGroupOrphanedTimelimeObjects(this.activeSounds, ref newGroups);
		}

		internal void AddSelectedItemsToGroup(ref ZuTimelineObject.ZuTimelineObjectGroup group)
		{
			ZuTimelineObjectController.AddSelectedItemsToGroup(this.activeSounds, ref group);
		}

		internal void UnGroupSelectedItems()
		{
			ZuTimelineObjectController.UnGroupSelectedItems(this.activeSounds);
		}

		/// <summary>
		/// Works on the project's group list by reference, so projectReference must be set.
		/// </summary>
		internal void CacheGroupReferences(bool removeFromGroups)
		{
			ZuTimelineObjectController.CacheGroupReferences(activeSounds, ref projectReference.timelineObjectGroups, removeFromGroups);
		}

		internal void ProcessSplitGroup(ref List<ZuTimelineObject.ZuTimelineObjectGroup> splitGroups, int frmIdx)
		{
			ZuTimelineObjectController.ProcessSplitGroup(this.activeSounds, ref splitGroups, frmIdx);
		}

		#endregion

	}
}
