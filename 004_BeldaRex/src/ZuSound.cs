/*
 * Models one sound clip on an animation timeline. It pairs a ZuSoundConverter, which supplies
 * decoded audio, waveform data and conversion progress, with its own ZuOLSound playback buffer.
 * The clip's start frame, start and end trims, track, mute, fade and volume are kept in frame
 * units at mAnimationFrameRate. Constructors and SetSoundConverter subscribe to converter and
 * buffer events and re-raise them with this sound as sender, and Dispose detaches them. Playback
 * and export turn a film frame into a byte offset through SamplesPerFrame and BytesPerFrame,
 * setting the fade volume through UpdateVolume first. DrawSound renders the waveform into a cached
 * image and, while scrolling, renders only the newly exposed strip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrataTia;
using ZuOpenAL;
using System.ComponentModel;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BeldaRex
{
    /// <summary>
    /// With MemberSerialization.OptIn, Json.NET writes only the members marked [JsonProperty]. That
    /// is why private backing fields and a few private wrapper properties carry the attribute while
    /// most public properties do not.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuSound : ZuTimelineObject, IComparable
    {
        /// <summary>
        /// The owning project. It stays null when the parameterless constructor is used, so
        /// SoundTrackIndx then returns 0.
        /// </summary>
        internal Zu3DProject pRef;

        internal override Zu3DProject projectReference
        {
            get { return pRef; }
        }
        /// <summary>
        /// Each ZuSound creates its own playback buffer, even when a copy shares the converter of
        /// another sound. Dispose sets it to null, and that null is what Disposed reports.
        /// </summary>
        ZuOLSound soundBuffer;

        [JsonProperty]
        public bool VolumeChanging;
        /// <summary>
        /// Static, so one flag is shared by every sound. Setters for trims, mute, label and
        /// position raise it.
        /// </summary>
        static bool bDirty;
        /// <summary>
        /// A new Guid for every instance. Clone overwrites it with the source's ID, and
        /// deserialization restores the saved value.
        /// </summary>
        [JsonProperty]
        Guid mID = Guid.NewGuid();
        public override Guid ID
        {
            get { return mID; }
        }

        [JsonProperty]
        string mDisplayName;
        [JsonProperty]
        string mdisplayTime;
        /// <summary>
        /// Chop-line state kept as public fields for code that draws or applies a cut. Nothing in
        /// this class reads it.
        /// </summary>
        public bool bChopLineShowing = false;
        public int ChopLineX;
        public int ChopLineFrame;
        /// <summary>
        /// Lazily computed samples per video frame. Zero means it has not been computed yet.
        /// </summary>
        int spf = 0;
        /// <summary>
        /// Frames trimmed off the front and off the back of the clip. They are measured at
        /// mAnimationFrameRate, so UpdateFrameRate has to rescale them.
        /// </summary>
        [JsonProperty]
        int nStartOffsetFrameCount = 0;
        [JsonProperty]
        int nEndOffsetFrameCount = 0;
       
        /// <summary>
        /// The playback layout assumed throughout: 16-bit samples at 44100 Hz in two channels.
        /// IsCorrectFormat checks the buffer's frequency against this value.
        /// </summary>
        const int BytesPerSample = 2;
        const int Frequency = 44100;

        const int NumChannels = 2;


        /// <summary>
        /// Cache for the resolved track. soundTrackID is the persisted value that lets the
        /// SoundTrack getter find the track again after loading.
        /// </summary>
        internal ZuSoundTrack _soundTrack;
        [JsonProperty]
        int soundTrackID;
        [JsonProperty]
        bool bMuted = false;
        /// <summary>
        /// Public, and shared by reference between a sound and its copies or clones, so a
        /// conversion started by one sound is seen by all of them.
        /// </summary>
        public ZuSoundConverter soundConverter;
        [JsonProperty]
        Guid soundConvertorID;
        public double DefaultVolume = 1;

        /// <summary>
        /// Waveform image cache for DrawSound. The last span, frame width and selection state
        /// decide whether the image can be reused.
        /// </summary>
        private ZuImage lastDrawnImage;
        private bool lastSelectedState;
        private ZuSoundTrack mDraggingSoundTrack;
        private int mDraggingStartFrame;
        private double lastCachedFrameWidth = -1;
        /// <summary>
        /// The start sentinel begins at int.MaxValue and the end sentinel at int.MinValue. This
        /// keeps the first DrawSound from matching a cached span.
        /// </summary>
        private double lastSrtPixel = int.MaxValue;
        private double lastEndPixel = int.MinValue;
        private SizeF soundNameTextSize = SizeF.Empty;

        /// <summary>
        /// Leaves pRef null and the frame rate at its default of 12 until deserialized fields or
        /// later calls set them.
        /// </summary>
        public ZuSound()
        {
        }

        public ZuSound(Zu3DProject projRef)
        {
            pRef = projRef;
        }

        public static bool Dirty
        {
            get { return bDirty; }
            set { bDirty = value; }
        }

        internal override int StartFrameIndex
        {
            get { return this.TrimmedStartFrame; }
        }

        /// <summary>
        /// Built lazily by UpdateDisplayTime. It is rebuilt when a trim changes or the frame rate
        /// is updated.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (mDisplayName == null)
                {
                    UpdateDisplayTime();

                }

                return this.mDisplayName;
            }
        }
         [JsonProperty]
        double mAnimationFrameRate = 12;
         /// <summary>
         /// Built lazily together with DisplayName. It formats the full length of the sound, not
         /// the trimmed length.
         /// </summary>
         public string DisplayTime
        {
            get
            {
                if (mdisplayTime == null)
                {
                    UpdateDisplayTime();
                }
               return this.mdisplayTime;
               
            }
        }

        public string SoundName
        {
            get { if (soundConverter != null) return soundConverter.SoundName;
            return "";
            }
        }

        const int Bits = 16; 
      
        /// <summary>
        /// The getter converts the fade frame count to seconds. For example, 18 frames at 12 fps
        /// gives 1.5 s. It reports 0 whenever FadeIn is off, whatever the stored count is.
        /// </summary>
        public double FadeInSeconds
        {
            get
            {
             if (this.FadeIn) return FadeInFrameCount / mAnimationFrameRate;
             return 0;
            }
            set
            {
             if (value > 0)
                 this.FadeIn = true;
             else
                 this.FadeIn = false;

            // Truncates to whole frames. Setting 1.5 s at 12 fps stores 18 frames, while 0.1 s at
            // 12 fps stores 1 frame because 1.2 is truncated to 1.
            this.FadeInFrameCount = (int)((double)value*mAnimationFrameRate);
            }
        }
        /// <summary>
        /// Mirrors FadeInSeconds. A value of zero or less turns the fade off and stores the count
        /// truncated from that value.
        /// </summary>
        public double FadeOutSeconds
        {
            get
            {
                if (this.FadeOut) return FadeOutFrameCount / mAnimationFrameRate;
                return 0;
            }
            set
            {

                if (value > 0)
                    this.FadeOut = true;
                else
                    this.FadeOut = false;
                this.FadeOutFrameCount = (int)((double)value*mAnimationFrameRate);

            }
        }

        /// <summary>
        /// Stops playback first, then removes the handlers added by SetupSoundConvertorEvents and
        /// SetupSoundBuffer. Removing with a new delegate instance works because delegates that
        /// wrap the same target and method compare equal.
        /// </summary>
        public void Dispose()
        {
            Stop();
            // The converter may also be shared by copies, so unsubscribing keeps it from calling
            // back into this disposed sound.
            if (soundConverter != null)
            {
                soundConverter.ConvertSoundProgressChanged -= new ZuSoundConverter.ConvertSoundProgressChangedEventHandler(soundConverter_ConvertSoundProgressChanged);
                soundConverter.CreateWaveFormProgressChnaged -= HandleCreateWaveFormProgressChnaged;
                soundConverter.ConvertSoundCompleted -= new ZuSoundConverter.ConvertSoundCompleteChangedEventHandler(soundConverter_ConvertComplete);
                soundConverter.CreateWaveFormComplete -= HandleConverterWaveFormComplete;
            }
            if (soundBuffer != null)
            {
                soundBuffer.SoundPlaybackComplete -= new ZuOpenAL.ZuOLSound.SoundPlaybackCompleteEventHandler(PlayBack_Complete);
                soundBuffer.SoundAboutToStopPlaying -= PlayBack_Complete;
                soundBuffer = null;
            }
        }

        public bool Disposed { get { return soundBuffer == null; } }
        
      
        /// <summary>
        /// Counts sample frames per channel from the converter's byte length, dividing by two bytes
        /// and two channels. For example, 176400 bytes gives 44100, which is one second.
        /// </summary>
        public int LengthInSamples
        {
            get
            {
                if (soundConverter != null)
                    return (int)(soundConverter.FullLengthBytes / BytesPerSample / 2);
                return 0;
            }
        }
        public double TotalLengthInSeconds
        {
            get
            {
                if (soundConverter != null)
                    return this.soundConverter.FullLengthSeconds;
                return 0;
            }
        }
        /// <summary>
        /// The length left after trimming, in seconds. For example, 10 s total with 6 frames
        /// trimmed from the front and 12 from the back at 12 fps gives 10 − 1 − 0.5 = 8.5 s.
        /// </summary>
        public double CurrentLengthInSeconds
        {
            get
            {
                if (mAnimationFrameRate != 0)
                    return TotalLengthInSeconds - EndOffsetFrameCount / mAnimationFrameRate - StartOffsetFrameCount / mAnimationFrameRate;
                else
                    return 0;
            }
        }
        /// <summary>
        /// The visible length in frames. Both trims are subtracted from TotalLengthInFrames.
        /// </summary>
        internal override int LengthInFrames
        {
            get
            {
                return TotalLengthInFrames - this.StartOffsetFrameCount - this.EndOffsetFrameCount;
            }

        }
        public int CurrentLengthInFrames { get { return LengthInFrames; } }

        /// <summary>
        /// Rounds up so a partial last frame still counts. For example, 10.05 s at 12 fps is 120.6
        /// frames, which becomes 121.
        /// </summary>
        internal int TotalLengthInFrames { get
        {
            if (soundConverter != null)
                return (int)Math.Ceiling(this.TotalLengthInSeconds / (1.0 / mAnimationFrameRate));
            return 0;
        }}
        public bool Playing
        {
            get
            {
                return soundBuffer != null && soundBuffer.Playing;
            }
        }
        /// <summary>
        /// Returns the Samples per Video Frame to be used for syncing the Sound Playback 
        /// </summary>
        int SamplesPerFrame
        {
            get
            {
                // Computed only once, on first use. After that it changes only when
                // UpdateFrameRate assigns it, not when mAnimationFrameRate changes. At 12 fps it
                // is (int)(44100 / 12) = 3675, which gives BytesPerFrame 3675 × 2 × 2 = 14700.
                if (spf == 0)
                    spf = (int)(Frequency / (double)mAnimationFrameRate);

                return spf;
            }
            set { spf = value; }
        }

        /// <summary>
        /// Returns the number of Bytes Per Video Frame to be used for syncing the Sound Playback 
        /// </summary>
        int BytesPerFrame
        {
            get
            {
                return this.SamplesPerFrame * BytesPerSample * 2;
            }
        }

        /// <summary>
        /// A private wrapper so the base class's _startIndex is serialized under this name.
        /// </summary>
        [JsonProperty]
        int unTrimmedStartFrame { get { return _startIndex; } set { _startIndex = value; } }
        public int UnTrimmedStartFrame
        {
            get { return unTrimmedStartFrame; }
            // When the sound belongs to a group, the difference from the current start goes to the
            // base class group update, which moves the whole group. This setter then does not
            // assign the value itself.
            internal set
            {
                if (this.TimelineObjectGroupID != Guid.Empty)
                {
                    int offsetDif = value - this.unTrimmedStartFrame;
                    base.UpdateAllGroupObjectPosition(offsetDif);
                }
                else
                    this.unTrimmedStartFrame = value;
            }
        }

        /// <summary>
        /// Changing the front trim also rebuilds the display strings and marks the project dirty.
        /// The untrimmed start is not moved, so the visible start shifts by the same amount.
        /// </summary>
        public int StartOffsetFrameCount
        {
            get { return nStartOffsetFrameCount; } 
            set
            { 
                nStartOffsetFrameCount = value;
                UpdateDisplayTime();
                Dirty = true;
            }
        }

        /// <summary>
        /// The frame where audible playback begins. For example, an untrimmed start of 100 with 6
        /// frames trimmed gives 106.
        /// </summary>
        public int TrimmedStartFrame
        {
            get { return this.UnTrimmedStartFrame + nStartOffsetFrameCount; } 
        }

        public int EndOffsetFrameCount { get { return nEndOffsetFrameCount; } }

        /// <summary>
        /// Lowering the end offset exposes more audio, so the converter is asked for enough seconds
        /// to cover it. For example, 121 total frames with a new offset of 1 at 12 fps requests 120
        /// / 12 = 10 s. A larger offset only shortens the clip and starts no conversion.
        /// </summary>
        internal void SetEndOffset(int newEndOffset)
        {
            if (newEndOffset < this.EndOffsetFrameCount)
            {
                double newlen = (this.TotalLengthInFrames - newEndOffset) / mAnimationFrameRate;
                if (soundConverter != null) soundConverter.StartAsyncConversion(newlen);
            }
            nEndOffsetFrameCount = newEndOffset; 
            UpdateDisplayTime();
            Dirty = true;
        }
        /// <summary>
        /// The getter resolves the track lazily from soundTrackID through the static project. The
        /// setter keeps soundTrackID in step, so the track can be found again after serialization.
        /// </summary>
        internal ZuSoundTrack SoundTrack { get { if (_soundTrack == null) _soundTrack = Zu3DProject.theProject.GetSoundTrackFromID(this.soundTrackID); return _soundTrack; } set { _soundTrack = value; if (_soundTrack != null) this.soundTrackID = _soundTrack.SoundTrackID; } }

        public int SoundTrackID { get { return soundTrackID; } }
        public int SoundTrackIndx
        { 
            get
            {
                if (this.projectReference != null)
                    return projectReference.SoundTrackIndxFromID(this.SoundTrackID);
                return 0;
            } 
        }
        /// <summary>
        /// A sound is muted when its own flag is set or when its track is muted. The setter changes
        /// only the sound's own flag.
        /// </summary>
        public bool Muted { get { if (SoundTrack != null) return bMuted || SoundTrack.Muted; return bMuted; } set { bMuted = value; bDirty = true; } }

        [JsonProperty]
        private bool bShowSoundLabel = true;
        public bool ShowSoundLabel { get { return bShowSoundLabel; } set { bShowSoundLabel = value; bDirty = true; } }

        /// <summary>
        /// The frame just past the last audible frame. It equals the trimmed start plus the trimmed
        /// length, so the range is half-open.
        /// </summary>
        public int AnimationEndFrame { get { return StartFrameIndex + this.LengthInFrames; } }
        internal override int EndFrameIndx { get { return AnimationEndFrame; } }

        /// <summary>
        /// Stores the converter and its ID, subscribes to the converter's events and then gives
        /// this sound a fresh playback buffer.
        /// </summary>
        internal void SetSoundConverter(ZuSoundConverter convertor)
        {
            soundConverter = convertor;
            soundConvertorID = convertor.ID;
            SetupSoundConvertorEvents();
            SetupSoundBuffer();
        }

        public delegate void ConvertSoundProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);
        public event ConvertSoundProgressChangedEventHandler ConvertSoundProgressChanged;

        public delegate void CreateWaveformCompleteEventHandler(object sender, AsyncCompletedEventArgs e);
        public event CreateWaveformCompleteEventHandler CreateWaveFormComplete;

        public delegate void SoundPlaybackCompleteEventHandler(object sender, EventArgs e);
        public event SoundPlaybackCompleteEventHandler SoundPlaybackComplete;

        /// <summary>
        /// A plain snapshot of the editable values, for callers that record and restore a sound's
        /// state.
        /// </summary>
        public struct UndoableValues
        {
            public int AnimationStartFrame;
            public int EndOffsetFrameCount;
            public int SoundTrackIndx;
            public int StartOffsetFrameCount;
            public float DefaultVolume;
            public bool FadeIn;
            public bool FadeOut;
            public int FadeInFrameCount;
            public int FadeOutFrameCount;
            public string filename;
            public Guid SoundID;
        }

       enum SoundCopyMode {NewSoundAsCopy, Clone}
       /// <summary>
       /// Shared by CreateCopy and Clone. Clone keeps the source's ID and group, so it stands for
       /// the same sound. A copy keeps its own new ID and records the source's group in
       /// exTimelineObjectGroupID, preferring the source's own exTimelineObjectGroupID when that is
       /// set.
       /// </summary>
       private ZuSound(ZuSound sourceSnd, SoundCopyMode mode)
       {
            this.pRef = sourceSnd.projectReference;
          

           
           if (mode == SoundCopyMode.Clone)
           {
               this.mID = sourceSnd.ID;
               this.tmpTimelineObjectGroupID = sourceSnd.TimelineObjectGroupID;
           }
           if (mode == SoundCopyMode.NewSoundAsCopy)
           {
               if (sourceSnd.exTimelineObjectGroupID != Guid.Empty)
                   exTimelineObjectGroupID = sourceSnd.exTimelineObjectGroupID;
               else
                   exTimelineObjectGroupID = sourceSnd.TimelineObjectGroupID;
           }

           
            // The converter object is shared with the source, not duplicated. Events are
            // subscribed before the null check, and SetupSoundConvertorEvents itself does nothing
            // when the converter is null.
            soundConverter = sourceSnd.soundConverter;
            soundConvertorID = sourceSnd.soundConvertorID;
            SetupSoundConvertorEvents();
           if (soundConverter == null) throw new Exception("soundConverter is null");
           if (soundBuffer == null) this.SetupSoundBuffer();
                  

            this.nEndOffsetFrameCount = sourceSnd.EndOffsetFrameCount;
            this.nStartOffsetFrameCount = sourceSnd.nStartOffsetFrameCount;
          
            
            this.DefaultVolume = sourceSnd.DefaultVolume;
            this.VolumeChanging = sourceSnd.VolumeChanging;
            this.UnTrimmedStartFrame = sourceSnd.UnTrimmedStartFrame;
            this.SoundTrack = sourceSnd.SoundTrack;

            CopyFadeInformation(sourceSnd);
            
            this.mAnimationFrameRate = sourceSnd.mAnimationFrameRate;
            this.percentConverted = sourceSnd.percentConverted;

            // Copies the source's event invocation lists, so whoever listens to the source also
            // receives this sound's progress, waveform and playback events.
            this.SoundPlaybackComplete = sourceSnd.SoundPlaybackComplete;
            this.CreateWaveFormComplete = sourceSnd.CreateWaveFormComplete;
            this.ConvertSoundProgressChanged = sourceSnd.ConvertSoundProgressChanged;

            this.Selected = sourceSnd.Selected;
           
            // Rebuilds the display strings with the copied frame rate, offsets and converter.
            UpdateDisplayTime();
        
        }

        public ZuSound CreateCopy()
        {
            return new ZuSound(this, SoundCopyMode.NewSoundAsCopy);

        }
        public ZuSound Clone()
        {
            return new ZuSound(this, SoundCopyMode.Clone);

        }

        public Guid SoundConvertorID { get { return soundConvertorID; } }

        internal string GetFilename()
        {
            int byteIndex;
            return soundConverter.FileNameFromBytes(0, out byteIndex);
        }
               
        /// <summary>
        /// Takes the frame rate from the project, then creates the buffer and subscribes to
        /// converter events before starting conversion, so progress reported by that conversion
        /// reaches this sound.
        /// </summary>
        internal ZuSound(ZuSoundConverter sndConverter, double maxRequiredLength,Zu3DProject projRef)
        {
            pRef = projRef;           
            mAnimationFrameRate = pRef.FrameRate;
           

            this.soundConvertorID = sndConverter.ID;
            this.soundConverter = sndConverter;

            this.SetupSoundBuffer();



            this.SetupSoundConvertorEvents();
            soundConverter.StartAsyncConversion(maxRequiredLength);
        }

        public static ZuSound CreateStandAloneSound(ZuSoundConverter zs, double maxDuration, Zu3DProject projRef)
        {
            return new ZuSound(zs, maxDuration,projRef);

        }

        /// <summary>
        /// Wiring is additive. Calling it twice on the same converter would subscribe each handler
        /// twice, and Dispose removes only one subscription of each.
        /// </summary>
        void SetupSoundConvertorEvents()
        {
            if (this.soundConverter != null)
            {
                soundConverter.ConvertSoundProgressChanged += new ZuSoundConverter.ConvertSoundProgressChangedEventHandler(soundConverter_ConvertSoundProgressChanged);
                soundConverter.CreateWaveFormProgressChnaged += HandleCreateWaveFormProgressChnaged;
                soundConverter.ConvertSoundCompleted += new ZuSoundConverter.ConvertSoundCompleteChangedEventHandler(soundConverter_ConvertComplete);
                soundConverter.CreateWaveFormComplete += HandleConverterWaveFormComplete;
            }
        }

        /// <summary>
        /// Marks the cached waveform image stale so the next DrawSound renders fresh data, then
        /// forwards the event with this sound as sender.
        /// </summary>
        private void HandleConverterWaveFormComplete(object sender, AsyncCompletedEventArgs e)
        {
            ClearCachedSoundImage();
            if (this.CreateWaveFormComplete != null) this.CreateWaveFormComplete(this, e);
        }

        /// <summary>
        /// Waveform progress is forwarded through ConvertSoundProgressChanged too, but unlike
        /// conversion progress it does not update percentConverted.
        /// </summary>
        private void HandleCreateWaveFormProgressChnaged(object sender, ProgressChangedEventArgs e)
        {
            if (this.ConvertSoundProgressChanged != null)
                this.ConvertSoundProgressChanged(this,e);
        }

        private void SetupSoundBuffer()
        {
            soundBuffer = new ZuOLSound();
            if (soundBuffer != null)
            {
                // The buffer asks this sound, and through it the converter, which file and byte
                // position a global byte offset falls in.
                soundBuffer.FileNameFromBytes = FilenameFromBytes;
            
                soundBuffer.SoundPlaybackComplete += new ZuOpenAL.ZuOLSound.SoundPlaybackCompleteEventHandler(PlayBack_Complete);
                // Both the completion event and the about-to-stop event lead to the same handler,
                // so SoundPlaybackComplete can be raised for either one.
                soundBuffer.SoundAboutToStopPlaying += PlayBack_Complete;
            }
        }

        

        private void PlayBack_Complete(object sender, EventArgs e)
        {
            if (SoundPlaybackComplete != null) SoundPlaybackComplete(this, e);
        }

        [JsonProperty]
        int percentConverted;
        public int PercentConveted { get { return percentConverted; } }

        /// <summary>
        /// Keeps the latest percentage for PercentConveted and re-raises the event with this sound
        /// as sender.
        /// </summary>
        private void soundConverter_ConvertSoundProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            percentConverted = e.ProgressPercentage;
            if (ConvertSoundProgressChanged != null) ConvertSoundProgressChanged(this, e);
        }

        private void soundConverter_ConvertComplete(object sender, AsyncCompletedEventArgs e)
        {
        }

        /// <summary>
        /// A private wrapper that persists DefaultVolume as a float.
        /// </summary>
        [JsonProperty]
        float defaultVolume { get { return (float)DefaultVolume; } set { DefaultVolume =(float)value; } }
       
        /// <summary>
        /// Clears the cached time string, then rebuilds it only when a length is known. A negative
        /// end offset is clamped to zero along the way.
        /// </summary>
        private void UpdateDisplayTime()
        {
            mdisplayTime = null;
            if (TotalLengthInSeconds > 0)
            {

                mdisplayTime = " (";
                if (EndOffsetFrameCount < 0)
                    this.nEndOffsetFrameCount = 0;
                // For example, 75.5 s gives " (01:15:05)". The minutes part is left out when there
                // are no whole minutes, and milliseconds are shown as tenths, so 500 ms becomes
                // "05". Minutes come from TimeSpan.Minutes, so whole hours are not shown.
                TimeSpan t = TimeSpan.FromSeconds(TotalLengthInSeconds);
                if (t.Minutes > 0)
                    mdisplayTime += t.Minutes.ToString("00") + ":";
                mdisplayTime += t.Seconds.ToString("00") + ":" + ((t.Milliseconds / 100d).ToString("00") + ")");
            }
            // Capitalises the first letter and turns underscores into spaces, so "my_sound"
            // becomes "My sound". Names of one character or fewer are used as they are.
            if (SoundName.Length >1)
                mDisplayName = SoundName[0].ToString().ToUpper() + SoundName.Substring(1).Replace('_', ' ');
            else
                mDisplayName = SoundName;
        }
        /// <summary>
        /// Converts frame-based state from the current rate to newframeRate. It returns false when
        /// the rate is unchanged and force is not set, and also when the sound has the same total
        /// frame count at the new rate. In both of those cases the offsets are left as they are.
        /// </summary>
        internal bool UpdateFrameRate(double newframeRate, bool force)
        {
            if (newframeRate == mAnimationFrameRate && !force)
                return false;

            int TotalFramesOrig = this.TotalLengthInFrames;


            // For example, 44100 / 24 = 1837.5, and Math.Round rounds half to even, giving 1838.
            SamplesPerFrame = (int)Math.Round(Frequency / newframeRate);
            if ((int)Math.Ceiling(this.LengthInSamples / (double)SamplesPerFrame) == TotalFramesOrig)
            {
                mAnimationFrameRate = newframeRate;
                return false;
            }

            // Trims are converted through seconds. A 6-frame front trim at 12 fps is 0.5 s, which
            // is 12 frames at 24 fps. The untrimmed start moves back by the 6-frame difference, so
            // TrimmedStartFrame stays where it was.
            double ST1 = this.nStartOffsetFrameCount / (double)mAnimationFrameRate;
            double End1 = this.nEndOffsetFrameCount / (double)mAnimationFrameRate;
            int newSttOffset = (int)Math.Round(ST1 * newframeRate);
            int sttOffsetDiff = newSttOffset - this.nStartOffsetFrameCount;

            this.UnTrimmedStartFrame = this.UnTrimmedStartFrame - sttOffsetDiff;


            if (this.nEndOffsetFrameCount != 0)
                this.nEndOffsetFrameCount = (int)Math.Round(End1 * newframeRate);
            if (this.nStartOffsetFrameCount != 0)
                this.nStartOffsetFrameCount = newSttOffset; 

            // If rounding leaves the clip with no frames, one frame of trim is given back, from
            // the front if there is front trim and otherwise from the back.
            if (this.LengthInFrames < 1)
            {
                if (this.nStartOffsetFrameCount > 0) this.nStartOffsetFrameCount--;
                else
                    if (this.nEndOffsetFrameCount > 0) this.nEndOffsetFrameCount--;
            }

            if (this.soundConverter != null)
            {
            // Caps the visible part at what the converter was asked to decode. For example, 10 s
            // total with only 8 s requested at 24 fps sets the end offset to 48 frames.
            if (this.soundConverter.DesiredConvertedLength < TotalLengthInSeconds - EndOffsetFrameCount / (double)newframeRate)
                this.nEndOffsetFrameCount = (int)((TotalLengthInSeconds - this.soundConverter.DesiredConvertedLength) * newframeRate);
            }

            // The new rate is stored only here, so every conversion above divides by the old rate.
            this.mAnimationFrameRate = newframeRate;

            UpdateDisplayTime();
            return true;
        }



        /// <summary>
        /// Starts from byte 0 and passes 0 as the length, as PlayFromFrame does, while PlayFrame
        /// passes one frame's bytes. It returns false without touching the buffer when muted.
        /// </summary>
        public bool Play()
        {
            return soundBuffer != null && !Muted && soundBuffer.PlayAtByteIndex(0,0);
        }

        public void Stop()
        {
            if (soundBuffer != null)
                if (soundBuffer.Playing)
                    soundBuffer.Stop();
        }
        public bool IsPlaying()
        {
            return soundBuffer != null && soundBuffer.Playing;
        }
        /// <summary>
        /// Each fade is a linear ramp, and the quieter of the two is used. With a 10-frame fade-in,
        /// the frame 4 frames after the trimmed start gets 0.4 × DefaultVolume. With EndFrameIndx
        /// 100 and a 10-frame fade-out, frame 95 gets 4 / 10 = 0.4 and frame 99 gets 0.
        /// </summary>
        public void UpdateVolume(int filmIndexFrame)
        {
            double FIVol = this.DefaultVolume;
            double FOVol = this.DefaultVolume;
                
            int nFrameIndx = filmIndexFrame - this.StartFrameIndex;
            if (this.FadeIn)
                if (nFrameIndx < this.FadeInFrameCount) FIVol = this.DefaultVolume * (nFrameIndx / (double)this.FadeInFrameCount);

            if (this.FadeOut)
            {
                // The extra −1 makes the last audible frame reach exactly zero volume.
                int nEndFrameIndx = this.EndFrameIndx - filmIndexFrame - 1;
                if (nEndFrameIndx < this.FadeOutFrameCount) FOVol = this.DefaultVolume * (nEndFrameIndx / (double)this.FadeOutFrameCount);
            }

            // Writing VolumeScaler sets the playback buffer's volume directly, so this also
            // changes live playback.
            VolumeScaler = Math.Min(FIVol, FOVol);
        }
        /// <summary>
        /// Plays one video frame's worth of audio. The byte index counts from the untrimmed start,
        /// so trimmed-off audio is skipped. For example, an untrimmed start of 100 and film frame
        /// 106 at 14700 bytes per frame gives byte 88200. The volume is updated even when the sound
        /// is muted.
        /// </summary>
        public void PlayFrame(int filmFrameIndex)
        {
            if (soundBuffer != null)
            {
                UpdateVolume(filmFrameIndex);
                int frameInSound = filmFrameIndex - this.UnTrimmedStartFrame;
                int SndBytesIndex = BytesPerFrame * frameInSound;
                if (!Muted)
                    soundBuffer.PlayAtByteIndex(SndBytesIndex,BytesPerFrame);

            } 
        }
        /// <summary>
        /// Works out the same byte index as PlayFrame, but passes 0 as the length.
        /// </summary>
        public void PlayFromFrame(int filmFrameIndex)
        {
            if (soundBuffer != null)
            {
               
                    UpdateVolume(filmFrameIndex);
                    int frameInSound = filmFrameIndex - this.UnTrimmedStartFrame;
                    int SndBytesIndex = BytesPerFrame * frameInSound;
                    if (!Muted)
                        soundBuffer.PlayAtByteIndex(SndBytesIndex,0);
            }
        }

        int SecondsToBytes(double seconds)
        {
            return (int)(Frequency * soundBuffer.Channels*2 * seconds);
        }
        double BytesToSeconds(int bytes)
        {
            return bytes / (float)(Frequency*2*2);
        }
        /// <summary>
        /// The delegate handed to the playback buffer. Without a converter it reports no file and
        /// byte index 0.
        /// </summary>
        string FilenameFromBytes(int bytes, out int byteIndexInFile)
        {
            if (soundConverter != null)
                return soundConverter.FileNameFromBytes(bytes, out byteIndexInFile);
            else
            {
                byteIndexInFile = 0;
                return null;
            }
        }

        public byte[] GetSoundFrameBytes(int frame)
        {
            return GetSoundFrameBytes(frame, true);


        }
        /// <summary>
        /// Returns the bytes of one frame, sized to the buffer's channel count, from the playback
        /// buffer. Scaling reads VolumeScaler, which UpdateVolume has just written, so exporting
        /// also changes the live buffer volume. It returns null when the sound has been disposed.
        /// </summary>
        public byte[] GetSoundFrameBytes(int frame, bool ApplyVolume)
        {
            if (soundBuffer != null)
            {
                // frame counts from the untrimmed start of the sound, as the sound manager passes
                // it; the volume ramps are worked out on the film frame.
                if (ApplyVolume)
                    UpdateVolume(frame + this.UnTrimmedStartFrame);
                // The byte offset of the frame, counted from the untrimmed start. At 12 fps in
                // stereo, frame 2 starts at 3675 × 2 × 2 × 2 = 29400.
                int frameOffsetinBytes = (this.SamplesPerFrame * soundBuffer.Channels * BytesPerSample * frame);
                byte[] dataBytes = new byte[BytesPerSample * this.SamplesPerFrame * soundBuffer.Channels];
                soundBuffer.GetDataBytes(ref dataBytes, frameOffsetinBytes, BytesPerSample*this.SamplesPerFrame*soundBuffer.Channels);
                double vol = this.VolumeScaler;

                // When ApplyVolume is false, the raw bytes are
                // returned unscaled.
                if (ApplyVolume)
                {
                    byte[] dataBytesWVolCalculated = new byte[dataBytes.Length];
                    for (int i = 0; i < dataBytesWVolCalculated.Length; i++)
                    {
                        // 8-bit data scales each byte. 16-bit data reads a little-endian sample,
                        // scales it and writes both bytes back. For any other bit depth the new
                        // array stays all zero bytes.
                        switch (soundBuffer.BitsPerSample){
                            case 8:
                                dataBytesWVolCalculated[i] = (byte)((dataBytes[i])*vol);
                                break;
                            case 16:
                        
                                byte[] Bytes=BitConverter.GetBytes(((short)(BitConverter.ToInt16(dataBytes,i) *vol)));
                                dataBytesWVolCalculated[i] = Bytes[0];
                                dataBytesWVolCalculated[i+1] = Bytes[1];
                                i++; //As we are directly setting [i+1] value of byte array, we should perform i++ to make sure we are not changing that i+1byte's value again in this same loop.
                                break;

                        }
                    }
                    return dataBytesWVolCalculated;
                }
                else
                    return dataBytes;
            }
            return null;
        }

        /// <summary>
        /// The size of each array GetSoundFrameBytes returns. It is 0 once the buffer is gone.
        /// </summary>
        public int FrameByteCount
        {
            get
            {
                if (soundBuffer != null)
                {
                    return BytesPerSample * this.SamplesPerFrame * soundBuffer.Channels;
                }
                else return 0;
            }
        }

        /// <summary>
        /// Only sets a flag. DrawSound reads it to skip the cache once and then clears it.
        /// </summary>
        void ClearCachedSoundImage()
        {
            this.clearlastDrawnImage = true;
        }

        /// <summary>
        /// The phase of the striped pattern. It is reset from the clock on each draw, so the
        /// stripes appear to move.
        /// </summary>
        double processingPatternTicker =0;
        /// <summary>
        /// Draws the parts that are not in the cached waveform image: the edge lines, the
        /// unconverted stripes, the volume shade, the name label and the missing-file warning. When
        /// drawCachedImage is set, the cached waveform is drawn first into drawRect.
        /// </summary>
        void DrawNonCachedSoundParts(BrataTiaContext g, RectangleF drawRect,RectangleF displayRect, RectangleF VisibleArea, int waveFormLengthInFrames, double AnimationFrameWidth,bool drawCachedImage)
        {
            if (drawCachedImage)
                g.DrawImage(this.lastDrawnImage, drawRect,false,true);
            
            ZuColor borderColor;
            if (Selected)
                borderColor = ZuColor.Red;
            else
                borderColor =ZuColor.DarkGreen;

            int textSize = 14;
            // An edge line is drawn only when that edge of the sound lies inside the visible area.
            if (displayRect.Left >= VisibleArea.Left)
                g.DrawLine(borderColor, 2, new PointF(drawRect.Left, drawRect.Top), new PointF(drawRect.Left, drawRect.Bottom));

            if (displayRect.Right <= VisibleArea.Right)
                g.DrawLine(borderColor, 2, new PointF(drawRect.Right, drawRect.Top), new PointF(drawRect.Right, drawRect.Bottom));


            //processing rect
            if (waveFormLengthInFrames < LengthInFrames - 1)
            {
                // The unconverted tail, in pixels, capped at the sound's width. It is drawn only
                // when the waveform is more than one frame short, and it is anchored to the right
                // edge, inset by 10% top and bottom.
                double processingWidth = (LengthInFrames - waveFormLengthInFrames) * AnimationFrameWidth;
                if (processingWidth > displayRect.Width)
                    processingWidth = displayRect.Width;
                RectangleF processingRect = new RectangleF(displayRect.Right - processingWidth, displayRect.Top + displayRect.Height * .1f, processingWidth, displayRect.Height - displayRect.Height * .2f);
                if (Selected)
                    g.FillRectangleWithRedDiagonalPattern(processingRect, new SizeF(processingPatternTicker,processingPatternTicker));
                else
                    g.FillRectangleWithGreenDiagonalPattern(processingRect, new SizeF(processingPatternTicker, processingPatternTicker));
                // Millisecond / 62 gives a phase from 0 to 16.
                processingPatternTicker  = (int)(DateTime.Now.Millisecond / 62.0);
            }

            
            // Shades the top of the clip in proportion to the volume cut. At DefaultVolume 0.6 the
            // top 40% is shaded.
            if (DefaultVolume != 1)
            {
                RectangleF r = new RectangleF(drawRect.Left, drawRect.Top, drawRect.Width, ((1 - DefaultVolume) * drawRect.Height));
                
                if (Selected) 
                    using (ZuColor c = ZuColor.FromARGB(.2f, 1.0f, .0f, .0f))
                        g.FillRectangle(c, r);
                else
                    using (ZuColor c = ZuColor.FromARGB(.2f, 0.0f, 0.0f, 0.0f))
                        g.FillRectangle(c, r);
            }

            if (bShowSoundLabel)
            {
                ZuFont font = ZuFont.WithFontFamilyName("Arial", textSize);
                // The text size is measured only once and then reused, even if DisplayName changes
                // later.
                if (soundNameTextSize == SizeF.Empty) soundNameTextSize = g.MeasureString(this.DisplayName, font);
                if (soundNameTextSize.Width < displayRect.Width)
                {
                    RectangleF strRect = new RectangleF(displayRect.Left + 7, displayRect.Top + 5, soundNameTextSize.Width + 10, soundNameTextSize.Height + 3);
                    RectangleF strRectRestrained = strRect;
                    strRectRestrained.Intersect(VisibleArea);
                    if (strRectRestrained.Width > 0)
                    {
                        g.FillRectangle(borderColor, strRect);
                        g.DrawString(this.DisplayName, font, new PointF(displayRect.Left + 13, displayRect.Top + 5), ZuColor.White);
                    }
                }
            }
            // The warning is drawn whenever the buffer reports invalid data, at the label
            // position.
            if (soundBuffer != null)
            {
                if (!soundBuffer.IsValid)
                {
                    ZuFont font = ZuFont.WithFontFamilyName("Arial", textSize);
                    g.DrawString("File Missing", font , new PointF(displayRect.Left + 13, displayRect.Top + 5), ZuColor.Red);
                }
            }
        }
        /// <summary>
        /// Gives the timeline rectangle of the still-unconverted tail, using the same arithmetic as
        /// the striped area. For example, 100 visible frames with 70 frames of waveform at 5 px per
        /// frame gives a 150 px rectangle ending at AnimationEndFrame × 5. Its start is clamped to
        /// the clip start and its width to the clip length.
        /// </summary>
        internal RectangleF ProcessingRect(double height, double topOfTrack, double AnimationFrameWidth)
        {
            
            int waveFormLengthInFrames = (int)(this.soundConverter.GetWaveFormLengthinSeconds () * mAnimationFrameRate)- this.StartOffsetFrameCount;

            double processingWidth = (LengthInFrames - waveFormLengthInFrames ) * AnimationFrameWidth;

            RectangleF displayRect = new RectangleF(AnimationFrameWidth * StartFrameIndex, topOfTrack, AnimationFrameWidth * LengthInFrames, height);
            double displayProcessingRectSrt = AnimationFrameWidth * AnimationEndFrame - processingWidth;
            if (displayProcessingRectSrt < AnimationFrameWidth * StartFrameIndex)
                displayProcessingRectSrt = AnimationFrameWidth * StartFrameIndex;
            if (processingWidth > AnimationFrameWidth * CurrentLengthInFrames)
                processingWidth = AnimationFrameWidth * CurrentLengthInFrames;
          return  new RectangleF(displayProcessingRectSrt, displayRect.Top, processingWidth, displayRect.Height);
        }

        
        private bool _clearlastDrawnImage;
        private object lastDrawnImageLocker = new object();
        private bool clearlastDrawnImage
        {
            get
            {
                bool ret = false;
                lock (lastDrawnImageLocker) { ret = this._clearlastDrawnImage; };
                return ret;
            }
            set
            {
                lock (lastDrawnImageLocker) { this._clearlastDrawnImage = value; };


            }

        }



        /// <summary>
        /// Draws the clip's waveform for the visible part of the timeline. In cached mode it
        /// renders into an offscreen image and keeps it. When only the left or right edge of the
        /// visible span has grown, it renders just the new strip and joins it to the old image. It
        /// always finishes with DrawNonCachedSoundParts and then records the span it drew.
        /// </summary>
        internal void DrawSound(BrataTiaContext g, RectangleF VisibleArea, double topOfTrack, double height, double AnimationFrameWidth, bool dragging, bool usedCachedMode)
        {

            // A pending clear from ClearCachedSoundImage turns cached mode off for this call only.
            usedCachedMode = usedCachedMode && !this.clearlastDrawnImage;

            int waveFormLengthInFrames = (int)(this.soundConverter.GetWaveFormLengthinSeconds() * mAnimationFrameRate);
            int waveFormLengthToDraw = waveFormLengthInFrames - StartOffsetFrameCount;
            RectangleF totalSoundOBJFrImageRect;
            if (!dragging)
                totalSoundOBJFrImageRect = new RectangleF(AnimationFrameWidth * StartFrameIndex, topOfTrack, AnimationFrameWidth * LengthInFrames, height);
            else
                totalSoundOBJFrImageRect = new RectangleF(AnimationFrameWidth * this.mDraggingStartFrame, topOfTrack, AnimationFrameWidth * LengthInFrames, height);

            // Returns early when the clip lies entirely outside the visible area, leaving the
            // cache untouched.
            if (VisibleArea.Right < totalSoundOBJFrImageRect.Left || VisibleArea.Left > totalSoundOBJFrImageRect.Right)
                return;

            // The front trim is measured in pixels with the project's FrameWidth, so sound-local x
            // positions count from the untrimmed start.
            int startOffset = 0;
            if (this.StartOffsetFrameCount != 0)
                startOffset = (int)(this.projectReference.FrameWidth * this.StartOffsetFrameCount);
            // srtSkip is how far into the sound the visible part begins, in sound-local pixels.
            // Clipped amounts under one pixel are ignored.
            double srtSkip = VisibleArea.Left - totalSoundOBJFrImageRect.Left;
            if (srtSkip < 1) srtSkip = 0;
            srtSkip += startOffset;

            double staringClipIndx = Math.Max(VisibleArea.Left, totalSoundOBJFrImageRect.Left);
            double sndEndClip = Math.Min(totalSoundOBJFrImageRect.Right, VisibleArea.Right);
            double top = totalSoundOBJFrImageRect.Y;

            RectangleF chopRect = new RectangleF(0, 0, (sndEndClip - staringClipIndx), totalSoundOBJFrImageRect.Height);


            // The end of the visible span, in the same sound-local pixels as srtSkip.
            double endValForRedraw = (sndEndClip - staringClipIndx) + srtSkip;

            // Full cache hit: the same span, frame width and selection state, and no pending
            // clear. The cached image is simply redrawn, one pixel wider on each side.
            if (usedCachedMode && lastDrawnImage != null && lastDrawnImage.isValid && lastCachedFrameWidth == AnimationFrameWidth && (lastEndPixel == endValForRedraw && lastSrtPixel == srtSkip) && lastSelectedState == Selected)
            {
                DrawNonCachedSoundParts(g,
                    new RectangleF((staringClipIndx) - 1, top, (sndEndClip - staringClipIndx) + 2, totalSoundOBJFrImageRect.Height),
                    totalSoundOBJFrImageRect, VisibleArea,
                    waveFormLengthToDraw, AnimationFrameWidth, true);
                return;
            }

            bool drawStrip1Only = false;
            bool drawStrip2Only = false;

            // The names are crossed. srtPixelNow holds the span's end and endPixelNow its start,
            // and they are stored back crosswise at the end, so lastEndPixel gets the end and
            // lastSrtPixel the start.
            double srtPixelNow = endValForRedraw;
            double endPixelNow = srtSkip;

            // Partial reuse. If the span grew on the left by at least a pixel, only the strip from
            // srtSkip up to the old start is rendered. Otherwise, if it grew on the right, only
            // the strip from the old end is rendered.
            if (usedCachedMode && lastDrawnImage != null && lastCachedFrameWidth == AnimationFrameWidth && (endValForRedraw > lastEndPixel || srtSkip < lastSrtPixel) && lastSelectedState == Selected)
            {
                
                if (lastSrtPixel - srtSkip >= 1)
                {
                    chopRect.Width = lastSrtPixel - srtSkip;
                    endValForRedraw = lastSrtPixel;
                    drawStrip1Only = true;
                }
                else if (usedCachedMode && endValForRedraw - lastEndPixel >= 1)
                {
                    chopRect.Width = endValForRedraw - lastEndPixel;
                    srtSkip = lastEndPixel;
                    drawStrip2Only = true;
                }
            }
            // A span that truncates to zero width is widened to one pixel, so the offscreen image
            // always has a size.
            if ((int)(endValForRedraw - srtSkip) <= 0)
            {
                endValForRedraw = srtSkip + 1;
                chopRect.Width = 1;
            }

            BrataTiaContext lastDrawncg;

            // Cached mode renders into a new image exactly as wide as the strip. Otherwise it
            // draws straight into g, moved to the clip's visible origin and saved so it can be
            // restored afterwards.
            if (usedCachedMode)
            {
                lastDrawncg = BrataTiaContext.ForImage((int)Math.Ceiling(endValForRedraw - srtSkip), (int)chopRect.Height);
            }
            else
            {
                lastDrawncg = g;
                lastDrawncg.SaveState();
                lastDrawncg.TranslateTransform(staringClipIndx, top);
            }

            ZuColor ConvASndColor;
            ZuColor BorderAndTextColor;
            // A muted sound gets no fill. The red hatching shows only when the sound itself is
            // muted while its track is not.
            if (Muted)
            {
                if (SoundTrack != null && SoundTrack.Muted == false)
                    lastDrawncg.FillRectangleHashed(ZuColor.Red, chopRect);
            }
            else
            {
                if (Selected)
                {
                    ConvASndColor = ZuColor.FromARGB(150, 255, 255, 0);
                    BorderAndTextColor = ZuColor.Red;
                }

                else
                {
                    ConvASndColor = ZuColor.FromARGB(150, 0, 255, 0);
                    BorderAndTextColor = ZuColor.DarkGreen;
                }
                lastDrawncg.FillRectangle(ConvASndColor, chopRect);
                ConvASndColor.Dispose();
            }

            // Selected uses red; a sound muted by its own flag uses gray; anything else uses dark
            // green.
            if (Selected)
                BorderAndTextColor = ZuColor.Red;
            else
                if (!bMuted)
                    BorderAndTextColor = ZuColor.DarkGreen;
                else
                    BorderAndTextColor = ZuColor.Gray;
#region draw points
            // With no amplitude or no waveform frames, neither the waveform nor the centre line is
            // drawn.
            long maxAmp = soundConverter.WaveFormMaxAmp;
            int arrLen = this.soundConverter.WaveFormArrayLength;

            if (waveFormLengthInFrames * this.projectReference.FrameWidth > 0)
            {
                // How many waveform entries map to one pixel. For example, 10000 entries over 100
                // frames at 5 px gives 20.
                double ratioToDraw = arrLen / (double)(waveFormLengthInFrames * this.projectReference.FrameWidth);

                double y_Offset = (height / 2);
                if (maxAmp > 0)
                {
                    // Scales the largest amplitude to half the height around the centre line.
                    double ratioToMaxHt = Math.Abs(((height / 2) / maxAmp));

                    List<PointF> LinePnts = new List<PointF>();
                    List<PointF> LinePnts2 = new List<PointF>();

                    for (double xVal = srtSkip; xVal <= endValForRedraw; xVal++)
                    {
                        // For each pixel, the maximum and minimum over the entries it covers give
                        // the top and bottom edges. x is shifted so the strip starts at 0.
                        int dataIndex = (int)Math.Round(xVal * ratioToDraw);
                        int valMax;
                        int valMin;

                        this.soundConverter.GetWaveFormDataAtIndex(dataIndex, (int)ratioToDraw, out valMax, out valMin);
                        double posY = y_Offset - (int)((valMax) * ratioToMaxHt);
                        double posY2 = y_Offset - (int)((valMin) * ratioToMaxHt);
                        double posX = xVal - (srtSkip);

                        PointF p = new PointF(posX, posY);
                        LinePnts.Add(p);
                        PointF p2 = new PointF(posX, posY2);
                        LinePnts2.Add(p2);
                    }

                    if (LinePnts.Count > 0)
                    {
                        // The top edge runs left to right and the reversed bottom edge runs back,
                        // so together they close one filled outline.
                        LinePnts2.Reverse();
                        LinePnts.AddRange(LinePnts2);
                        lastDrawncg.FillPolygon(BorderAndTextColor, LinePnts.ToArray());
                    }
                    lastDrawncg.DrawLine(BorderAndTextColor, 1, new PointF(chopRect.Left, chopRect.Top + y_Offset), new PointF(chopRect.Right, chopRect.Top + y_Offset));
                }
            }
#endregion


            // Joins a new left strip to the old image. The strip is drawn at x 0 and the old image
            // after it, stretched if needed to fill the visible width.
            if (drawStrip1Only && lastDrawnImage != null && lastDrawnImage.isValid)
            {
                int lastImgToDraw = (int)Math.Round(sndEndClip - staringClipIndx, 0);
                if (lastImgToDraw > 0 && height > 0)
                {
                    BrataTiaContext newDrawingContext = BrataTiaContext.ForImage(lastImgToDraw, (int)height);
                    ZuImage began = lastDrawncg.UnderLyingImage;
                    newDrawingContext.DrawImage(began, new RectangleF(0, 0, began.Width, began.Height), false, false);

                    int width2Draw = lastDrawnImage.Width;
                    if (width2Draw < lastImgToDraw - began.Width) width2Draw = lastImgToDraw - began.Width;
                    newDrawingContext.DrawImage(lastDrawnImage, new RectangleF(began.Width, 0, width2Draw, lastDrawnImage.Height), false, false);
                    began.Dispose(); began = null;

                    lastDrawnImage.Dispose();
                    lastDrawnImage = newDrawingContext.UnderLyingImage;
                    newDrawingContext.Dispose();
                }
            }
            else if (drawStrip2Only && lastDrawnImage != null && lastDrawnImage.isValid)
            {
                // Joins a new right strip after the old image. The two overlap by a pixel.
                ZuImage last = lastDrawncg.UnderLyingImage;
                int lastImgToDraw = (int)Math.Round(sndEndClip - staringClipIndx + 1, 0);
                if (lastImgToDraw > 0 && height > 0)
                {
                    BrataTiaContext newDrawingContext = BrataTiaContext.ForImage(lastImgToDraw, (int)height);
                    // Where the old image starts in the merged image. It is the gap between the
                    // old and current span starts, and when that gap is not zero it is reduced by
                    // how much the span has widened.
                    double xWhereLastImgStarts = lastSrtPixel - endPixelNow;
                    if (xWhereLastImgStarts != 0) xWhereLastImgStarts -= srtPixelNow - endPixelNow - (lastEndPixel - lastSrtPixel);

                    newDrawingContext.DrawImage(lastDrawnImage, new RectangleF(xWhereLastImgStarts, 0, lastDrawnImage.Width, lastDrawnImage.Height), false, false);
                    newDrawingContext.DrawImage(last, new RectangleF(xWhereLastImgStarts + lastDrawnImage.Width - 1, 0, lastImgToDraw - (xWhereLastImgStarts + lastDrawnImage.Width) + 2, last.Height), false, false);
                    last.Dispose(); last = null;

                    lastDrawnImage.Dispose();
                    lastDrawnImage = newDrawingContext.UnderLyingImage;
                    newDrawingContext.Dispose();
                }
            }
            else
            {
                // Without a merge, the newly rendered image replaces the old cache.
                if (lastDrawnImage != null && lastDrawnImage.isValid) lastDrawnImage.Dispose();
                lastDrawnImage = lastDrawncg.UnderLyingImage;
            }
            // Undoes the translation applied for direct drawing.
            if (!usedCachedMode)
                lastDrawncg.RestoreState();

            // The overlay parts are drawn with the cached image only in cached mode, because in
            // direct mode the waveform is already on g.
            DrawNonCachedSoundParts(g, new RectangleF(staringClipIndx, top, (sndEndClip - staringClipIndx) + 1, totalSoundOBJFrImageRect.Height), totalSoundOBJFrImageRect, VisibleArea, waveFormLengthToDraw, AnimationFrameWidth,usedCachedMode);
           

            // Records the span just drawn, the frame width and the selection state as the key for
            // the next cache check, and clears the pending-clear flag.
            lastEndPixel = srtPixelNow;
            lastSrtPixel = endPixelNow;
            lastCachedFrameWidth = AnimationFrameWidth;
            lastSelectedState = this.Selected;
            clearlastDrawnImage = false;
            if (usedCachedMode)
                lastDrawncg.Dispose();
        }



        /// <summary>
        /// Checks only the sample rate against 44100, not channels or bits. It returns true when
        /// there is no buffer.
        /// </summary>
        public bool IsCorrectFormat()
        {
            if (soundBuffer != null)
                return soundBuffer.Frequency == Frequency ;
            
            return true;
        }

        /// <summary>
        /// The index of the track shown during a drag, looked up through the static project. It
        /// returns 0 when no drag track is set.
        /// </summary>
        public int DraggingSoundTrackIndx
        {
            get {if (mDraggingSoundTrack == null) return 0; return Zu3DProject.theProject.SoundTrackIndxFromID(mDraggingSoundTrack.SoundTrackID); }
        }

        /// <summary>
        /// Sets the fade-in to end at the given film frame. For example, a trimmed start of 106 and
        /// frame 118 gives a 12-frame fade. Frames before the start give 0.
        /// </summary>
        internal void UpdateSoundFadeIn(int filmFrmIndex)
        {
            fadeInFrameCount = filmFrmIndex - TrimmedStartFrame;
            if (fadeInFrameCount < 0) fadeInFrameCount = 0;
        }


        /// <summary>
        /// Sets the fade-out to begin at the given film frame. For example, an end of 200 and frame
        /// 190 gives 10 frames. Frames past the end give 0.
        /// </summary>
        internal void UpdateSoundFadeOut(int filmFrmIndex)
        {

            fadeOutFrameCount = AnimationEndFrame - filmFrmIndex;
            if (fadeOutFrameCount < 0) fadeOutFrameCount = 0;
        }

        /// <summary>
        /// Commits a move. The real position and track are updated, and the drag preview is updated
        /// to match, so drawing shows no jump.
        /// </summary>
        internal void UpdateSoundPosition(int StartFrame, ZuSoundTrack sndTrack)
        {
            

            UnTrimmedStartFrame = StartFrame;

            SoundTrack = sndTrack;
            
            this.mDraggingStartFrame = StartFrame;
            mDraggingSoundTrack = sndTrack;

            bDirty = true;
        }


        /// <summary>
        /// Moves only the drag preview that DrawSound uses when dragging is set. The committed
        /// position and the Dirty flag are not touched.
        /// </summary>
        public void UpdateDraggingSoundPosition(int StartFrame, int sndTrackIndx)
        {   

            mDraggingStartFrame = StartFrame;
            mDraggingSoundTrack = Zu3DProject.theProject.GetSoundTrackAtIndx(sndTrackIndx);
        }

        /// <summary>
        /// True for unmuted frames in the half-open range from the trimmed start to EndFrameIndx.
        /// For example, a start of 106 and a length of 50 covers frames 106 to 155.
        /// </summary>
        public bool SoundShouldBePlayingAtFrame(int FrameIndx)
        {
            if (FrameIndx >= StartFrameIndex && FrameIndx < EndFrameIndx)
            { 
                if (Muted == false)
                    return true;
                else
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Takes a snapshot before a drag, so the preview starts where the sound already is.
        /// </summary>
        internal void StoreDraggingStartInfo()
        {
            mDraggingStartFrame = this.StartFrameIndex;
            mDraggingSoundTrack = this.SoundTrack;
        }

        /// <summary>
        /// Steps of 0.2, clamped to the range 0 to 1. The steps are added as floats, so the results
        /// are not exact tenths.
        /// </summary>
        public void DecreaseVolume()
        {
            if (this.DefaultVolume >= .2)
                this.DefaultVolume -= .2f;
            else
                this.DefaultVolume = 0;
        }

        public void IncreaseVolume()
        {
            if (this.DefaultVolume <= .8)
                this.DefaultVolume += .2f;
            else
                this.DefaultVolume = 1;

        }

        /// <summary>
        /// Reads and writes the buffer volume directly. Unlike VolumeScaler, it reports 0 rather
        /// than 1 when there is no buffer.
        /// </summary>
        public double Volume { get { if (soundBuffer != null) return soundBuffer.Volume; else return 0; } set { if (soundBuffer != null) soundBuffer.Volume = value; } }
        /// <summary>
        /// The getter and the setter both use the linear buffer volume, so a value written here is
        /// the value read back.
        /// </summary>
        public double VolumeScaler { get { if (soundBuffer != null) return soundBuffer.Volume; return 1; } set { if (soundBuffer != null) soundBuffer.Volume = value; } }

        /// <summary>
        /// Maps a linear level to hundredths of a decibel. For example, 0.5 gives (int)(−2000 ×
        /// log10 2) = −602. Levels of 0 or less give −10000, and levels of 1 or more give 0.
        /// </summary>
        static int LinearToLogVol(double fLevel)
        {
            if (fLevel <= 0.0)
                return -10000;
            else if (fLevel >= 1.0)
                return 0;
            return (int)(-2000.0 * Math.Log10(1.0 / fLevel));
        }

        /// <summary>
        /// The inverse mapping, which works out to 10^(level / 2000). For example, −602 gives about
        /// 0.5. Levels at or below −9600 give 0, and levels at or above 0 give 1.
        /// </summary>
        static double LogToLinearVol(int iLevel)
        {
            if (iLevel <= -9600)
                return 0;
            else if (iLevel >= 0)
                return 1;
            return (Math.Pow(10, ((iLevel + 2000) / 2000.0))) / 10;
        }

        // Implement the CompareTo method for IComparable. 
        public int CompareTo(object obj)
        {
            // Orders sounds by untrimmed start frame. Any other object, including null, throws.
            if (obj is ZuSound)
            {
                ZuSound otherSnd = (ZuSound)obj;
                return this.UnTrimmedStartFrame.CompareTo(otherSnd.UnTrimmedStartFrame);

            }
            else
                throw new ArgumentException("Object is not a Sound");
        }

        /// <summary>
        /// Two nulls are equal and a single null is not. Otherwise the IDs are compared, so a clone
        /// matches its source but a copy does not.
        /// </summary>
        public static bool CompareSoundsByID(ZuSound snd1, ZuSound snd2)
        {
            if (object.ReferenceEquals(snd1, snd2))
                return true;

            if (object.ReferenceEquals(snd1, null) && !object.ReferenceEquals(snd2, null))
                return false;

            if (object.ReferenceEquals(snd2, null) && !object.ReferenceEquals(snd1, null))
                return false;

            return snd1.ID == snd2.ID;

        } // end methodCompareByID

        public void DrawSoundTableEntry(BrataTiaContext cg, RectangleF bounds, bool selected)
        {
        }


        /// <summary>
        /// Picks the arrow for each end from the trim on that side and whether more than one frame
        /// is left, then draws the left and right handles followed by the fade handles.
        /// </summary>
        internal void DrawGrabHandles(BrataTiaContext g, double topOfTrack, double height)
        {
            GrabArrowDirection leftArrow = GrabArrowDirection.Right;
            // Left end: with front trim and more than one frame, Both; with front trim and at most
            // one frame, Right; with no front trim, Left. A negative trim keeps the default Right.
            if (this.StartOffsetFrameCount > 0 && LengthInFrames > 1)
                leftArrow = GrabArrowDirection.Both;
            else
                if (this.StartOffsetFrameCount > 0 && LengthInFrames <= 1)
                    leftArrow = GrabArrowDirection.Right;
            else
                if (this.StartOffsetFrameCount == 0)
                    leftArrow = GrabArrowDirection.Left;

            base.DrawGrabRect(g, topOfTrack, height, TimelineObjectEnd.Left, leftArrow);


            // Right end: with end trim and more than one frame, Both; with end trim and at most
            // one frame, Left; with no end trim, Right.
            GrabArrowDirection RightArrow1 = GrabArrowDirection.Right;
            if (this.EndOffsetFrameCount > 0 && LengthInFrames > 1)
                RightArrow1 = GrabArrowDirection.Both;
            else
                if (this.EndOffsetFrameCount > 0 && LengthInFrames <= 1)
                    RightArrow1 = GrabArrowDirection.Left;
            else
                if (this.EndOffsetFrameCount == 0)
                    RightArrow1 = GrabArrowDirection.Right;

            base.DrawGrabRect(g, topOfTrack, height, TimelineObjectEnd.Right, RightArrow1);

            this.DrawFadeGrabRects(g, topOfTrack, height);
        }

    }
}
