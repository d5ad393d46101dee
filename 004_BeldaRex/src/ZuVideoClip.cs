/*
 * Manages one timeline clip as a linked list of animation frames, plus a lazily rebuilt array of
 * the frames that are actually shown. The array keeps frames whose state is Visible or
 * DuplicatedForClipSpeed and then drops the start-trimmed and end-trimmed counts from either end.
 * Any edit to the list, the trims or frame visibility must be followed by ResetVisibleFrameList,
 * because the array is rebuilt only when it is null. A clip can be backed by a video frame
 * provider: its frames then stay empty and pull images through ProvideImageFromVideoSource, which
 * maps a frame's position to a source index. Keyframed transforms are interpolated per frame,
 * speed changes duplicate or hide frames, and several constructors fill frames on background tasks
 * after returning.
 */
using BrataTia;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace BeldaRex
{

    /// <summary>
    /// Opt-in serialization stores only members marked JsonProperty, so the project and parent
    /// track references, the visible-frame cache, the image cache and the drag-preview state are
    /// all absent after loading.
    /// </summary>
    [JsonObjectAttribute(MemberSerialization.OptIn)]
    public class ZuVideoClip : ZuTimelineObject, IComparable
    {
        /// <summary>
        /// Backing field returned by projectReference; set by the constructors, the copy
        /// constructor and SetProjectReference.
        /// </summary>
        private Zu3DProject pRef;
        
        /// <summary>
        /// Transform used for the whole clip while KeyFrames is empty; it stays null until a flip
        /// or SetWholeClipTransforms supplies one.
        /// </summary>
        [JsonPropertyAttribute]
        private ZuMatrixData transformData;

        #region decentduplication
      /// <summary>
      /// Cache behind VisibleFrames; null means stale, and the getter rebuilds it from
      /// FullFrameList and the trims.
      /// </summary>
      private AnimationFrame[] _visibleFrames;
      /// <summary>
      /// Extra source frames skipped before the first frame, added to startTrimmedAmount when
      /// mapping a clip position to a source index. UpdateTrimming spends it when the start is
      /// dragged left, and ChangeSpeed rescales it.
      /// </summary>
      [JsonPropertyAttribute]
      private int videoStrtOffset = 0;

      /// <summary>
      /// One-entry cache for ProvideImageFromVideoSource, keyed by the frame id and the preview
      /// flag held in the next two fields.
      /// </summary>
      private BrataTia.ZuImage lastVideoFrameProvided;
      private int lastVideoFrameIDProvided;
      private bool lastVideoFrameWasPreview = false;
      #endregion

      #region BrataTiaRelatedMembers
      /// <summary>
      /// A non-null value marks the clip as derived from a video: its frames hold no pixels of
      /// their own and load them through ProvideImageFromVideoSource.
      /// </summary>
      [JsonPropertyAttribute]
      private ZuVideoFrameProvider videoSource = null;
      #endregion

      /// <summary>
      /// GetFrameTransparencyValue applies the fade-in ramp only in Transparent mode; the same
      /// holds for FadeOutMode and the fade-out ramp.
      /// </summary>
      [JsonPropertyAttribute]
      internal FadeMode FadeInMode = FadeMode.Transparent;
      [JsonPropertyAttribute]
      internal FadeMode FadeOutMode = FadeMode.Transparent;


      /// <summary>
      /// Represents keyframing of position and scale
      /// for every frame across the length of the clip
      /// </summary>
      [JsonPropertyAttribute]
      private List<TransformationKeyFrame> KeyFrames = new List<TransformationKeyFrame>();

      /// <summary>
      /// Every frame of the clip, including trimmed frames and frames hidden for clip speed. Each
      /// frame keeps a reference to its own node here, so inserts go through the AddFrame helpers
      /// or set HoldingFrameListNodeReference directly.
      /// </summary>
      [JsonPropertyAttribute]
      private LinkedList<AnimationFrame> FullFrameList = new LinkedList<AnimationFrame>();

      /// <summary>
      /// Not serialized; set by the constructors, SetParentTrack and ChangeParentTrack.
      /// </summary>
      private ZuVideoTrack parentTrackRef = null;

      /// <summary>
      /// A new Guid is generated for every constructed clip. Equals and GetHashCode compare only
      /// this value, so DeepClone and ShallowClone, which copy it, produce clips that compare equal
      /// to the source.
      /// </summary>
      [JsonPropertyAttribute]
      private System.Guid clipID = Guid.NewGuid();

      /// <summary>
      /// Title whose start frame and duration are kept in step with this clip by
      /// SyncAssociatedTitle; Guid.Empty means there is none.
      /// </summary>
      [JsonPropertyAttribute]
      internal System.Guid associatedTitleID = System.Guid.Empty;

      [JsonPropertyAttribute]
      private RectangleF cropRectangle = RectangleF.Empty;

      /// <summary>
      /// Multiplier applied after the fade ramps in GetFrameTransparencyValue; the product is
      /// clamped to 0..1 there.
      /// </summary>
      [JsonPropertyAttribute]
      internal float transparency = 1.0f;

      #region ChangingClipSpeedRelatedMembers

      /// <summary>
      /// While true, StartFrameIndex and LengthInFrames report the two fields below, so a drag or
      /// speed preview can be drawn without touching the frame list.
      /// </summary>
      private bool clipFakeLengthChanging = false;
      private int fakeClipLength = 0;
      private int fakeStartFrame = 0;
      /// <summary>
      /// Last factor passed to ChangeSpeed; it is stored and reported only.
      /// </summary>
      [JsonPropertyAttribute]
      private double speedAdjust = 1.0;
      #endregion ChangingClipSpeedRelatedMembers

      [JsonPropertyAttribute]
      public string ClipName;
      /// <summary>
      /// Number of Visible or DuplicatedForClipSpeed frames hidden from the end of the clip; for a
      /// video-derived clip it also limits how far into the source the clip reaches.
      /// </summary>
      [JsonPropertyAttribute]
      private int endTrimmedAmount;
      /// <summary>
      /// Number of frames hidden from the front; for a video-derived clip it is also added to the
      /// source index of every visible frame.
      /// </summary>
      [JsonPropertyAttribute]
      private int startTrimmedAmount;
      /// <summary>
      /// Start trim in seconds at the source frame rate. ChangeSpeed converts it back to frames so
      /// that the trim keeps the same source time after a speed change.
      /// </summary>
      private double derivedClipStartTrimmedTime;

      #region OuterInterface


      internal override Zu3DProject projectReference
      {
         get
         {
            return pRef;
         }
      }

      #region TrasnlationRotationScale Stuff

      /// <summary>
      /// Without keyframes, this mirrors the static transform, creating one if needed. With
      /// keyframes, it takes the interpolated transform at this timeline frame and stores it,
      /// mirrored, as a keyframe at the clip-relative index (animationFrameIndex minus startIndex).
      /// </summary>
      public void FlipVertical(int animationFrameIndex)
      {

         if (this.KeyFrames == null || this.KeyFrames.Count == 0)
         {
            if (this.transformData == null)
            {
               this.transformData = new ZuMatrixData();

            }
            // Negating the scale mirrors the image, and a second call restores it.
            this.transformData.YScale = this.transformData.YScale * -1.0;
            return;
         }

         // When the index matches a keyframe exactly, this is that keyframe's own object, so the
         // negation below changes it in place before AddKeyFrame stores it again.
         ZuMatrixData d = this.GetTransformationData(animationFrameIndex);
         d.YScale = d.YScale * -1.0;
         this.AddKeyFrame(animationFrameIndex - this.startIndex, d, KeyFrameTweenType.Quad);

      }

      /// <summary>
      /// Same steps as FlipVertical, applied to XScale.
      /// </summary>
      public void FlipHorizontal(int animationFrameIndex)
      {
         if (this.KeyFrames == null || this.KeyFrames.Count == 0)
         {
            if (this.transformData == null)
            {
               this.transformData = new ZuMatrixData();

            }
            this.transformData.XScale = this.transformData.XScale * -1.0;
            return;
         }
         ZuMatrixData d = this.GetTransformationData(animationFrameIndex);
         d.XScale = d.XScale * -1.0;
         this.AddKeyFrame(animationFrameIndex - this.startIndex, d, KeyFrameTweenType.Quad);
      }

      public RectangleF CropRectangle
      {
         get { return cropRectangle; }
         internal  set
         {
            cropRectangle = value;
         }
      }
      public void SetCropRectangle(RectangleF rect)
      {
          this.cropRectangle = rect;
      }

      /// <summary>
      /// Builds a matrix from the static transform only, ignoring any keyframes, with both scale
      /// arguments at 1.0 and the combination order SrtRxRyT; null when no static transform exists.
      /// </summary>
      public ZuMatrix ClipTransform
      {
         get
         {
            if (this.transformData != null) return transformData.ToMatrix(1.0, 1.0, ZuMatrixData.ComboOrder.SrtRxRyT);
            return null;
         }
      }
      /// <summary>
      /// Replaces the static transform while there are no keyframes. Otherwise it stores m as a
      /// keyframe at the clip-relative position of animationFrameIndx, which defaults to 0.
      /// </summary>
      public void SetWholeClipTransforms(ZuMatrixData m, int animationFrameIndx = 0)
      {
         if (this.KeyFrames == null || this.KeyFrames.Count == 0)
         {
            this.transformData = m;
            return;
         }
         this.AddKeyFrame(animationFrameIndx - this.startIndex, m, KeyFrameTweenType.Quad);
      }

      /// <summary>
      /// Picks the last keyframe at this clip index. When none matches, Remove(null) finds nothing
      /// and the list is left unchanged.
      /// </summary>
      public void RemoveKeyFrame(int clipFrameIndex)
      {
         TransformationKeyFrame toRem = null;
         foreach (TransformationKeyFrame k in this.KeyFrames)
         {
            if (k.ClipFrameIndex == clipFrameIndex)
            {
               toRem = k;
            }

         }
         this.KeyFrames.Remove(toRem);
      }

      /// <summary>
      /// Updates an existing keyframe at the same clip index in place; otherwise it appends. The
      /// list is not sorted here: GetTransformationData and SplitClip sort it before they rely on
      /// the order.
      /// </summary>
      public void AddKeyFrame(int clipFrameIndex, ZuMatrixData trans, KeyFrameTweenType tween = KeyFrameTweenType.Quad)
      {
         TransformationKeyFrame nk = new TransformationKeyFrame(trans, clipFrameIndex, tween);

         foreach (TransformationKeyFrame k in KeyFrames)
         {
            if (k.ClipFrameIndex == clipFrameIndex)
            {

               k.ClipFrameIndex = clipFrameIndex;
               k.TransformData = trans;
               k.TweenType = tween;

               return;
            }

         }

         KeyFrames.Add(nk);
      }


      /// <summary>
      /// Scans keyframes in their stored order and returns the first one after the given timeline
      /// frame, converted back to a timeline index. A negative startIndex is treated as 0. Example:
      /// startIndex 10 and animationStartIndex 15 give 5, and keyframes at 3 and 8 return 18.
      /// Returns 0 when none follows.
      /// </summary>
      public int FindNextKeyFrame(int animationStartIndex)
      {
         int thestartIndex = this.startIndex;
         if (thestartIndex < 0)
         {
            thestartIndex = 0;
         }
         int filmStartIndex = animationStartIndex - thestartIndex;

         foreach (TransformationKeyFrame k in this.KeyFrames)
         {
            if (k.ClipFrameIndex > filmStartIndex)
            {
               return k.ClipFrameIndex + thestartIndex;
            }

         }
         return 0;
      }
      /// <summary>
      /// Mirror of FindNextKeyFrame that scans from the end of the list and returns Int32.MaxValue
      /// when no keyframe lies before the given frame.
      /// </summary>
      public int FindPreviousKeyFrame(int animationStartIndex)
      {
         int thestartIndex = this.startIndex;
         if (thestartIndex < 0)
         {
            thestartIndex = 0;
         }
         int filmStartIndex = animationStartIndex - thestartIndex;

         for (int i = (this.KeyFrames.Count - 1); i >= 0; i--)
         {
            TransformationKeyFrame k = this.KeyFrames[i];
            if (k.ClipFrameIndex < filmStartIndex)
            {
               return k.ClipFrameIndex + thestartIndex;
            }

         }
         return Int32.MaxValue;
      }

      /// <summary>
      /// Returns the transform for one timeline frame. Without keyframes it is the static
      /// transform, which may be null. Otherwise the keyframes are sorted in place and the frame is
      /// interpolated between its neighbours. Unlike the Find methods, a negative startIndex is
      /// used as it stands.
      /// </summary>
      public ZuMatrixData GetTransformationData(int animationFrameIndex)
      {
         int filmStartIndex = animationFrameIndex - this.startIndex;
         if (KeyFrames == null || KeyFrames.Count == 0)
         {
            return transformData;
         }

         TransformationKeyFrame prevKeyFrame = null;
         TransformationKeyFrame nextKeyFrame = null;

         KeyFrames.Sort((k1, k2) => k1.ClipFrameIndex.CompareTo(k2.ClipFrameIndex));

         // An exact match returns the keyframe's own data object. The last smaller index becomes
         // the previous keyframe, and the first larger index becomes the next one and ends the
         // scan.
         foreach (TransformationKeyFrame k in KeyFrames)
         {
            if (k.ClipFrameIndex == filmStartIndex)
            {
               return k.TransformData;
            }
            if (k.ClipFrameIndex < filmStartIndex)
            {
               prevKeyFrame = k;
            }
            if (k.ClipFrameIndex > filmStartIndex)
            {
               nextKeyFrame = k;
               break;
            }

         }

         // Before the first keyframe or after the last, both ends point at the same keyframe, so
         // the transform is held constant there.
         if (prevKeyFrame == null)
         {
            prevKeyFrame = nextKeyFrame;
         }
         if (nextKeyFrame == null)
         {
            nextKeyFrame = prevKeyFrame;
         }
         if (prevKeyFrame == null || nextKeyFrame == null)
         {
            prevKeyFrame = nextKeyFrame = new TransformationKeyFrame();
         }
         // Example: keyframes at 10 and 20 and a query at 14 give a span of 10 and 4 steps. When
         // both ends are the same keyframe, the span becomes 1 and the steps 0, which avoids a
         // division by zero.
         int totalNum = (nextKeyFrame.ClipFrameIndex - prevKeyFrame.ClipFrameIndex);
         int stepsToresult = filmStartIndex - prevKeyFrame.ClipFrameIndex;
         if (totalNum == 0)
         {
            totalNum = 1;
            stepsToresult = 0;
         }

         return resultantIntropolate(prevKeyFrame, nextKeyFrame,
                                     totalNum,
                                     stepsToresult);
      }

      /// <summary>
      /// Interpolates only X, Y, Rotate, XScale and YScale into a new ZuMatrixData; anything else
      /// in the result is whatever a new ZuMatrixData holds.
      /// </summary>
      private ZuMatrixData resultantIntropolate(TransformationKeyFrame beforeK, TransformationKeyFrame afterK, int totalNumSteps, int stepsToResult)
      {

         ZuMatrixData result = new ZuMatrixData();

         ZuMatrixData before = beforeK.TransformData;
         ZuMatrixData after = afterK.TransformData;

         result.X = intropolate(before.X, after.X, totalNumSteps, stepsToResult, beforeK.TweenType, afterK.TweenType);
         result.Y = intropolate(before.Y, after.Y, totalNumSteps, stepsToResult, beforeK.TweenType, afterK.TweenType);
         result.Rotate = intropolate(before.Rotate, after.Rotate, totalNumSteps, stepsToResult, beforeK.TweenType, afterK.TweenType);
         result.XScale = intropolate(before.XScale, after.XScale, totalNumSteps, stepsToResult, beforeK.TweenType, afterK.TweenType);
         result.YScale = intropolate(before.YScale, after.YScale, totalNumSteps, stepsToResult, beforeK.TweenType, afterK.TweenType);

         return result;
      }

      /// <summary>
      /// Uses the earlier keyframe's tween for the first half of the span and the later keyframe's
      /// tween for the rest. The span half uses integer division: with a span of 10, steps 0 to 4
      /// use inTween and steps 5 to 9 use outTween.
      /// </summary>
      private  double intropolate(double beforeVal, double afterVal, int totalNumSteps, int stepsToResult,
                                 KeyFrameTweenType inTween, KeyFrameTweenType outTween)
      {
         KeyFrameTweenType tween = KeyFrameTweenType.Linear;

         // A step count of zero is raised to one before the tween is chosen and the value is
         // computed.
         if (stepsToResult == 0)
         {
            stepsToResult = 1;
         }

         if (stepsToResult < totalNumSteps / 2)
         {
            tween = inTween;
         }
         else
         {
            tween = outTween;
         }
         switch (tween)
         {

            case KeyFrameTweenType.Linear:

               // Linear example: going from 0 to 10 over 10 steps, step 4 gives 4.
               return beforeVal + (((afterVal - beforeVal) / (double)totalNumSteps) * stepsToResult);

            case KeyFrameTweenType.Quad:
               // Quad is a cubic ease-in-out, with t running from 0 to 2 across the span. From 0
               // to 10 over 10 steps: step 4 gives t 0.8 and 5 times 0.512, which is 2.56; step 6
               // gives t 1.2, shifted to -0.8, and 5 times 1.488, which is 7.44.
               double t = stepsToResult / ((double)totalNumSteps / 2.0);
               if (t < 1) return (afterVal - beforeVal) / 2 * t * t * t + beforeVal;
               t -= 2;
               return (afterVal - beforeVal) / 2 * (t * t * t + 2) + beforeVal;
         }

         // Any other tween value falls back to linear interpolation.
         return beforeVal + (((afterVal - beforeVal) / (double)totalNumSteps) * stepsToResult);
      }

      /// <summary>
      /// Yields the nodes themselves rather than the values, so the caller can store each node in
      /// its frame.
      /// </summary>
      private static IEnumerable<LinkedListNode<T>> Nodes<T>(LinkedList<T> list)
      {
         for (var node = list.First; node != null;
              node = node.Next)
         {
            yield return node;
         }
      }
      /// <summary>
      /// After Json.NET rebuilds FullFrameList, each frame's node reference is pointed at its new
      /// node. For video-derived clips the image loader is bound again, because it is a delegate to
      /// this clip instance.
      /// </summary>
      [OnDeserialized]
      internal void OnDeserializedMethod(StreamingContext context)
      {
         //restore the Linked List and Frame References
         foreach (LinkedListNode<AnimationFrame> frameRef in ZuVideoClip.Nodes(this.FullFrameList))
         {
            frameRef.Value.HoldingFrameListNodeReference = frameRef;
            if (DerivedFromVideoSource)
            {
                frameRef.Value.LoadImageFromVideoSource = ProvideImageFromVideoSource;
            }
         }
      }

      #endregion TrasnlationRotationScale Stuff

        #region decentduplication

      /// <summary>
      /// Reading this property rebuilds the cache when it is null, so callers see the current trims
      /// and visibility states.
      /// </summary>
      private AnimationFrame[] VisibleFrames
      {
         get
         {
            if (this._visibleFrames == null)
            {
               RecreateVisibleFramesList();
            }
            return this._visibleFrames;
         }
            set { this._visibleFrames = value; }
      }

        #endregion decentduplication

      /// <summary>
      /// Leaves the project and parent track references null; SetProjectReference and
      /// SetParentTrack fill them in.
      /// </summary>
      public ZuVideoClip()
      {
      }

      /// <summary>
      /// Creates an empty clip attached to parent and to parent's project.
      /// </summary>
      public ZuVideoClip(ZuVideoTrack parent)
      {
         this.pRef = parent.projectReference;
         this.parentTrackRef = parent;
      }

        #region VideoSoureRelatedStuff

      #region internalStuffForVideoSourceMediaProviders
      internal int VideoStrtOffset
      {
         get
         {
            return this.videoStrtOffset;
         }
      }
      /// <summary>
      /// True only when a video source exists and reports that its preview has been created.
      /// </summary>
      internal bool VideoSourcePreviewExists()
      {
         return (this.videoSource != null && this.videoSource.PreviewCreated);
      }
      /// <summary>
      /// A clip without a video source always counts as ready.
      /// </summary>
      internal bool VideoSourceIsReady(ZuVideoFrameProvider.VideoMode mode)
      {
         return (this.videoSource == null || this.videoSource.IsReady(mode));
      }
      /// <summary>
      /// Timeline index just past the last source frame the clip can reach. Example: a start of
      /// 100, 250 source frames and an offset of 20 give 330. It reads StartFrameIndex, so it
      /// follows the drag preview.
      /// </summary>
      public int VideoSourceMaxTrimEndIndex
      {
         get
         {
            return this.StartFrameIndex + this.videoSource.NumberOfFrames - this.videoStrtOffset;
         }
      }
      /// <summary>
      /// Timeline index at which source frame 0 would sit. Example: startIndex 100, offset 20 and
      /// start trim 5 give 75.
      /// </summary>
      public int VideoSourceMinTrimStartIndex
      {
         get
         {
            return this.startIndex - this.videoStrtOffset - this.StartTrimmedAmount;
         }
      }
      /// <summary>
      /// Converts the trims to seconds in the source. Example at 24 fps: a start trim of 48 gives
      /// 2.0, and 240 frames with an end trim of 24 give 9.0. Each value stays null when there is
      /// no trim on that side or no video source.
      /// </summary>
      internal void GetValuesForVideoSourceClipTrims(out double? lowerTimeSeconds, out double? upperTimeSeconds)
      {
         lowerTimeSeconds = null;
         upperTimeSeconds = null;
         if (this.videoSource == null)
         {
            return;
         }
         if (this.startTrimmedAmount != 0)
         {
            lowerTimeSeconds = (double)this.startTrimmedAmount / (double)this.videoSource.FrameRate;
         }

         if (this.endTrimmedAmount > 0)
         {
            upperTimeSeconds = ((double)(this.videoSource.NumberOfFrames - this.endTrimmedAmount) / (double)this.videoSource.FrameRate);
         }
      }
      /// <summary>
      /// Inverse of the method above: converts source times back to timeline indexes, truncating to
      /// whole frames. Example at 24 fps: startIndex 100, start trim 24 and a lower time of 2.0
      /// give 48 frames and a new start of 124. The end index changes only when an upper time is
      /// given.
      /// </summary>
      internal void GetValuesForVideoSourceClipTrims(double? lowerTimeSeconds, double? upperTimeSeconds, out int newAnimationStartFrameIndex, out int newAnimationEndFrameIndex)
      {
         newAnimationStartFrameIndex = this.startIndex;
         newAnimationEndFrameIndex = this.EndFrameIndx;
         if (this.videoSource == null)
         {
            return;
         }
         int newstartTrimmedFrames = 0;
         if (lowerTimeSeconds.HasValue)
         {
            newstartTrimmedFrames = (int)(lowerTimeSeconds.Value * this.videoSource.FrameRate);
         }


         newAnimationStartFrameIndex = this.startIndex - this.startTrimmedAmount + newstartTrimmedFrames;

         int newEndTrimmedFrames = 0;

         if (upperTimeSeconds.HasValue)
         {
            newEndTrimmedFrames = (int)(upperTimeSeconds.Value * this.videoSource.FrameRate);
            newAnimationEndFrameIndex = this.startIndex - this.startTrimmedAmount + newEndTrimmedFrames;
         }
      }

      /// <summary>
      /// Loader bound to each frame of a video-derived clip. It finds the frame's position among
      /// the visible frames and reads the source at that position plus the start trim and the
      /// offset, switching the provider to preview or production mode first when needed. Returns
      /// null without a source.
      /// </summary>
      internal BrataTia.ZuImage ProvideImageFromVideoSource(int frameID, bool preview)
      {

         // A repeat request for the same frame and mode returns the cached image if it is still
         // valid, skipping the provider.
         if (this.lastVideoFrameIDProvided == frameID
               && this.lastVideoFrameWasPreview == preview
               && this.lastVideoFrameProvided != null && lastVideoFrameProvided.isValid)
         {
            return lastVideoFrameProvided;
         }
         // The count of entries before the matching frame id is its position; when the id is
         // absent, it equals the array length. Example: position 3, start trim 10 and offset 5
         // read source index 18.
         int modifiedFrameID =
                          this.VisibleFrames.TakeWhile(a => a == null || (a != null && a.FrameID != frameID)).Count();
         if (this.videoSource != null)
         {
            if (preview)
            {
               if (this.videoSource.CurrentVideoMode != ZuVideoFrameProvider.VideoMode.Preview)
               {
                  this.videoSource.SetMode(ZuVideoFrameProvider.VideoMode.Preview);

               }
            }
            else
            {
               if (this.videoSource.CurrentVideoMode != ZuVideoFrameProvider.VideoMode.Production)
               {
                  this.videoSource.SetMode(ZuVideoFrameProvider.VideoMode.Production);

               }
            }
            BrataTia.ZuImage result = this.videoSource.GetFrameAtIndex(modifiedFrameID + this.startTrimmedAmount + this.videoStrtOffset);
            this.lastVideoFrameIDProvided = frameID;
            this.lastVideoFrameProvided = result;
            this.lastVideoFrameWasPreview = preview;
            return result;
         }
         return null;

      }
      #endregion 
      public bool DerivedFromVideoSource
      {
         get
         {
            return (this.videoSource != null);
         }
      }
      public string GetVideoSourceFilePath()
      {
         if (this.videoSource != null)
         {
            return this.videoSource.FullPath;
         }
         return null;
      }
      public double DerivedVideoSourceLockedFrameRate
      {
         get
         {
            if (this.videoSource != null)
            {
               return (double)this.videoSource.FrameRate;
            }
            return 0;
         }
      }
      /// <summary>
      /// When converting between frame rates, you need to adjust the trimming of the video source
      /// </summary>
      /// <param name="frameRate"></param>
      public void SetDerivedVideoSourceLockedFrameRate(double frameRate)
      {
         // Shuts the provider down, applies the new rate, and then grows or shrinks FullFrameList
         // at its end until it matches the provider's NumberOfFrames. Example: 100 frames and a
         // provider that now reports 120 append 20 empty loader-bound frames. The trims are not
         // changed here.
         if (this.videoSource != null)
         {
            this.videoSource.ShutDown();
            this.videoSource.FrameRate = frameRate;
            int currentFrameCount = this.FullFrameList.Count;
            int neededFrameCount = videoSource.NumberOfFrames;
            if (neededFrameCount > currentFrameCount)
            {
               for (int i = currentFrameCount; i < neededFrameCount; i++)
               {
                  AnimationFrame newAnimFrame = AnimationFrame.CreateEmptyFrame(this.projectReference);
                  newAnimFrame.LoadImageFromVideoSource = ProvideImageFromVideoSource;
                  AddFrameLast(newAnimFrame);
               }

            }
            else if (currentFrameCount > neededFrameCount)
            {
               for (int i = currentFrameCount; i > neededFrameCount; i--)
               {
                  //Empty Clip is ok
                  this.FullFrameList.RemoveLast();
               }
            }
            ResetVisibleFrameList();
         }
      }

      /// <summary>
      /// Does nothing for clips without a video source.
      /// </summary>
      internal void ShutDownDerivedVideoSource()
      {
         if (this.videoSource != null)
         {
            this.videoSource.ShutDown();
         }
      }
      internal void UpdateDerivedVideoClipSizes(Size productionSize, Size previewSize)
      {
         if (this.videoSource != null)
         {
            this.videoSource.ProductionOutSize = productionSize;
            this.videoSource.PreviewOutSize = previewSize;
         }
      }

      #region constructorsVideoSources
      /// <summary>
      /// Create Video Clip from Video Derived From An Actual Video File
      /// </summary>
      /// <param name="parent"></param>
      /// <param name="vidSource"></param>
      public ZuVideoClip(ZuVideoTrack parent, ZuVideoFrameProvider vidSource)
      {

         this.videoSource = vidSource;

         this.pRef = parent.projectReference;
         this.parentTrackRef = parent;
         int numFrames = vidSource.NumberOfFrames;

         List<AnimationFrame> localFrameRefList = new List<AnimationFrame>();

         for (int i = 0; i < numFrames; i++)
         {
            AnimationFrame newanimFrame = AnimationFrame.CreateEmptyFrame(projectReference);
            newanimFrame.LoadImageFromVideoSource = ProvideImageFromVideoSource;
            localFrameRefList.Add(newanimFrame);
            AddFrameLast(newanimFrame);
         }

         ResetVisibleFrameList();

      }
      /// <summary>
      /// Turns a video-derived clip into a clip with its own images. Each visible frame is marked
      /// as waiting, the provider is replaced by a copy, and a background task reads the source
      /// into the frames. From this call on, DerivedFromVideoSource is false.
      /// </summary>
      public void ConvertDerivedClipToFrames( Action<int> updateFunction, Action actionWhenFinished)
      {
         List<AnimationFrame> tmpframesList = new List<AnimationFrame>();
         ZuVideoFrameProvider tmpVideoFrameProvider = this.videoSource.CreateCopy();

         foreach (AnimationFrame frame in this.VisibleFrames)
         {
            frame.ConvertToWaitingForData();
            tmpframesList.Add(frame);
         }
         
         // The original provider is disposed and cleared before the task starts, so only the copy
         // reads frames from here on.
         this.videoSource.Dispose();
         this.videoSource = null;

         // Source index of the first visible frame, the same mapping ProvideImageFromVideoSource
         // uses for position 0.
         int srtIndx = this.videoStrtOffset + this.startTrimmedAmount;
         int length = this.VisibleFrames.Length;

         Task taskk = new Task(() =>
         {
            tmpVideoFrameProvider.SetMode(ZuVideoFrameProvider.VideoMode.Production);
            tmpVideoFrameProvider.Setup();
            // If the copy never becomes ready, the task returns early and the frames stay in their
            // waiting state.
            if (!tmpVideoFrameProvider.InitAndWaitUntilReadyToRead())
            {
               return;
            }
            // Frame id of the last frame that received its own image; -1 until the first image is
            // stored.
            int imgID = -1;
            for (int i = srtIndx; i < srtIndx + length; i++)
            {
               // Leaves the loop once the project is gone; the provider copy is still disposed
               // after the loop.
               if (Zu3DProject.theProject == null)//Quit and clean up nicely
               {
                  break;
               }
               ZuImage gifImage = null;
                int transformedFrameIndex = (i - srtIndx);
               if (i < tmpVideoFrameProvider.NumberOfFrames)
               {
                  bool bIndependent = false;

                  try
                  {
                      // A failure is logged and leaves gifImage null, so that frame is neither
                      // filled nor made a copy of another frame.
                      gifImage = tmpVideoFrameProvider.GetFrameAtIndex(i, out bIndependent);
                  }
                  catch (Exception e)
                  {
                      ErrorLog.LogError(e, "tmpVideoFrameProvider.GetFrameAtIndex");
                  }
                  // When the provider sets bIndependent and an earlier frame already holds an
                  // image, the fetched image is disposed and this frame becomes a copy of that
                  // earlier frame. Otherwise a non-null image is stored and becomes the new source
                  // for later copies.
                  if (bIndependent && imgID != -1)
                  {
                     if (gifImage != null)
                     {
                        gifImage.Dispose();
                     }
                     tmpframesList[transformedFrameIndex].ConvertToCopyOfFrame(imgID);
                  }
                  else if (gifImage != null)
                  {
                     tmpframesList[transformedFrameIndex].SetCapturedDataImage(gifImage, false);
                     imgID = tmpframesList[transformedFrameIndex].FrameID;
                  }
               }
               else if (imgID != -1)
               {
                  tmpframesList[transformedFrameIndex].ConvertToCopyOfFrame(imgID);
               }

               /*Report Progress*/
               if (updateFunction != null)
               {
                  // Progress is reported from the background thread with the id of the frame just
                  // handled.
                  updateFunction(tmpframesList[transformedFrameIndex].FrameID);
               }
            }
            tmpVideoFrameProvider.Dispose();
         });

         // The continuation runs once the task ends, whether it finished, returned early or threw.
         if(actionWhenFinished!=null)
         {
             taskk.ContinueWith((arg)=>
             {
                  actionWhenFinished();
             });
         }

          // The task is started only after the continuation is attached.
          taskk.Start();
      }

      /// <summary>
      /// Create Video Clip from Gif File
      /// </summary>
      /// <param name="parent"></param>
      /// <param name="gifSplitter"></param>
      public ZuVideoClip(ZuVideoTrack parent, ZuAbstractMediaSplitter gifSplitter, int minLength, Action<int> updateFunction)
      {
         this.pRef = parent.projectReference;
         this.parentTrackRef = parent;
         int numFrames = Math.Max(gifSplitter.NumberOfFrames, minLength);
         
         List<AnimationFrame> localFrameRefList = new List<AnimationFrame>();
         // Shared with the task below: the id of the last frame that got its own image, used as
         // the source for copies.
         int imgID = -1;

         for (int i = 0; i < numFrames; i++)
         {
            AnimationFrame newanimFrame = AnimationFrame.CreateForPendingDataImage(projectReference);
            localFrameRefList.Add(newanimFrame);
            AddFrameLast(newanimFrame);
         }

         ResetVisibleFrameList();

         System.Threading.Tasks.Task taskk = new System.Threading.Tasks.Task(() =>
         {
            for (int i = 0; i < numFrames; i++)
            {
               if (Zu3DProject.theProject == null)//Quit and clean up nicely
               {
                  break;
               }
               ZuImage gifImage = null;

               if (i < gifSplitter.NumberOfFrames)
               {
                  bool bIndependent = false;
                  gifImage = gifSplitter.GetFrameAtIndex(i, out bIndependent);
                  // Same rule as in ConvertDerivedClipToFrames: a bIndependent frame after an
                  // earlier image becomes a copy of that earlier frame, and its own image is
                  // disposed.
                  if (bIndependent && imgID != -1)
                  {
                      if (gifImage != null)
                      {
                          gifImage.Dispose();
                      }
                      localFrameRefList[i].ConvertToCopyOfFrame(imgID);
                  }
                  else if (gifImage != null)
                  {
                     localFrameRefList[i].SetCapturedDataImage(gifImage, false);
                     imgID = localFrameRefList[i].FrameID;
                  }
               }
               else if (imgID != -1)
               {
                  localFrameRefList[i].ConvertToCopyOfFrame(imgID);
               }

              if(updateFunction!=null)
              {
                  updateFunction(localFrameRefList[i].FrameID);
              }
            }
            gifSplitter.Dispose();
         });
         taskk.Start();

      }

      /// <summary>
      /// Create Video Clip from image filenames
      /// </summary>
      /// <param name="parent"></param>
      /// <param name="imageFiles"></param>
      public ZuVideoClip(ZuVideoTrack parent, string[] imageFiles, int minLength, Action<int> updateFunction)
      {
         this.pRef = parent.projectReference;
         this.parentTrackRef = parent;
         int numFrames = Math.Max(imageFiles.Length, minLength);

         List<AnimationFrame> localFrameRefList = new List<AnimationFrame>();
         int imgID = -1;

         for (int i = 0; i < numFrames; i++)
         {
            AnimationFrame newanimFrame = AnimationFrame.CreateForPendingDataImage(projectReference);
            localFrameRefList.Add(newanimFrame);
            AddFrameLast(newanimFrame);
         }

         ResetVisibleFrameList();

         System.Threading.Tasks.Task taskk = new System.Threading.Tasks.Task(() =>
         {
            for (int i = 0; i < numFrames; i++)
            {
               if (Zu3DProject.theProject == null)//Quit and clean up nicely
               {
                  break;
               }
               ZuImage img = null;

               if (i < imageFiles.Length)
               {
                  img = ZuImage.FromFile(imageFiles[i]);
                  if (img != null)
                  {
                     localFrameRefList[i].SetCapturedDataImage(img, false);
                     imgID = localFrameRefList[i].FrameID;
                  }
               }
               else if (imgID != -1)
               {
                  localFrameRefList[i].ConvertToCopyOfFrame(imgID);
               }

              if(updateFunction!=null)
              {
                  updateFunction(localFrameRefList[i].FrameID);
              }
            }
         });
         taskk.Start();

      }

      /// <summary>
      /// Runs CueVideoProvider on the thread pool without waiting for it.
      /// </summary>
      public void CueVideoProviderAsync(ZuVideoFrameProvider.VideoMode mode)
      {
         Task.Factory.StartNew(() => { CueVideoProvider(mode); });
      }

      /// <summary>
      /// When the source is not ready for the mode, this switches mode and blocks until it can be
      /// read. If the clip starts past source frame 0, it then reads the first visible frame at the
      /// offset plus the start trim and discards the result.
      /// </summary>
      public void CueVideoProvider(ZuVideoFrameProvider.VideoMode mode)
       {
           if (this.videoSource != null)
           {
               if (!this.videoSource.IsReady(mode))
               {
                   videoSource.SetMode(mode);
                   videoSource.InitAndWaitUntilReadyToRead();

                   if (this.startTrimmedAmount + this.videoStrtOffset > 0)
                   {
                       videoSource.GetFrameAtIndex(this.videoStrtOffset + this.startTrimmedAmount);
                   }
               }
           }
       }

     

      /// <summary>
      /// Create Video Clip from single image data
      /// </summary>
      /// <param name="parent"></param>
      /// <param name="dataImage"></param>
      public ZuVideoClip(ZuVideoTrack parent, BrataTia.ZuImage dataImage, int minLength, Action<int> updateFunction)
      {
         this.pRef = parent.projectReference;
         this.parentTrackRef = parent;
         int numFrames = minLength;

         List<AnimationFrame> localFrameRefList = new List<AnimationFrame>();
         int imgID = -1;

         for (int i = 0; i < numFrames; i++)
         {
            AnimationFrame newanimFrame = AnimationFrame.CreateForPendingDataImage(projectReference);
            localFrameRefList.Add(newanimFrame);
            AddFrameLast(newanimFrame);
         }

         ResetVisibleFrameList();

         System.Threading.Tasks.Task taskk = new System.Threading.Tasks.Task(() =>
         {
            for (int i = 0; i < numFrames; i++)
            {
               if (Zu3DProject.theProject == null)//Quit and clean up nicely
               {
                  break;
               }
               ZuImage img = null;
               if (i == 0)
               {
                  img = dataImage;

                  localFrameRefList[i].SetCapturedDataImage(img, false);
                  imgID = localFrameRefList[i].FrameID;
               }
               else if (imgID != -1)
               {
                  localFrameRefList[i].ConvertToCopyOfFrame(imgID);
               }

               if (updateFunction != null)
               {
                  updateFunction(localFrameRefList[i].FrameID);
               }
            }
         });
         taskk.Start();

      }
      #endregion
        #endregion VideoSoureRelatedStuff

      /// <summary>
      /// Sets the reference only; unlike ChangeParentTrack, it does not add the clip to the track's
      /// list.
      /// </summary>
      internal void SetParentTrack(ZuVideoTrack parent)
      {
         this.parentTrackRef = parent;
      }

      /// <summary>
      /// Also points every frame, trimmed and hidden frames included, at the new project, and
      /// re-points the video source at the project's video folder and frame rate.
      /// </summary>
      internal void SetProjectReference(Zu3DProject projectRef)
      {
         this.pRef = projectRef;
         foreach (AnimationFrame frame in FullFrameList)
         {
            frame.ProjectReference = projectRef;
         }
         if (this.videoSource != null)
         {
            this.videoSource.UpdatePathToVideoFile(projectRef.VideoSourcesPath, projectRef.FrameRate);
         }
      }
      /// <summary>
      /// Adopts the given list object itself as FullFrameList. For a video-derived clip, it binds
      /// every frame's loader to this clip and takes newVideoSource as its provider.
      /// </summary>
      public ZuVideoClip(ZuVideoTrack parent, int startFrm, LinkedList<AnimationFrame> frames, ZuVideoFrameProvider newVideoSource)
      {
         this.pRef = parent.projectReference;
         this.parentTrackRef = parent;
         this.FullFrameList = frames;
         // Set through the startIndex property, so the group and title rules of its setter apply.
         this.startIndex = startFrm;

         if (newVideoSource != null)
         {
             foreach (AnimationFrame k in FullFrameList)
             {
                 k.LoadImageFromVideoSource = ProvideImageFromVideoSource;
             }
             this.videoSource = newVideoSource;
         }

      }

      public Guid ClipID
      {
         get
         {
            return this.clipID;
         }
         internal set
         {
            this.clipID = value;
         }
      }
      /// <summary>
      /// A clip's timeline id is its ClipID.
      /// </summary>
      public override Guid ID
      {
         get { return this.ClipID; }
      }
      public Guid AssociatedTitleID
      {
         get { return this.associatedTitleID; }
         set { this.associatedTitleID = value; }
      }
      /// <summary>
      /// Looks the title up in the project on every read; null without a project or when no title
      /// has that id.
      /// </summary>
      public ZuTitle AssociatedTitleReference
      {
         get
         {
            if (this.projectReference != null)
            {
               return projectReference.Titles.GetTitleByID(this.associatedTitleID);
            }
            return null;
         }
      }

      /// <summary>
      /// Copies the clip's start (including a drag preview) and its length onto the title; it runs
      /// from the startIndex setter and after each rebuild of the visible frames.
      /// </summary>
      private void SyncAssociatedTitle()
      {
         if (this.AssociatedTitleReference != null)
         {
            AssociatedTitleReference.startFrame = StartFrameIndex;
            AssociatedTitleReference.Duration = this.LengthInFrames;
         }
      }
      /// <summary>
      /// Selecting the clip also selects or deselects each visible frame and the associated title;
      /// the title is only written when its state differs.
      /// </summary>
      public override bool Selected
      {
         get
         {
            return base.Selected;
         }
         set
         {
            base.Selected = value;
            //images in the clip are selected when the clip is selected
            foreach (AnimationFrame f in this.VisibleFrames)
            {
               if (f != null)
               {
                  f.Selected = value;
               }
            }
            if (this.AssociatedTitleID != Guid.Empty)
            {
               ZuTitle ttle = this.AssociatedTitleReference;
               if (ttle != null && ttle.Selected != value)
               {
                  ttle.Selected = value;
               }
            }
         }
      }

      internal ZuVideoTrack ParentTrack
      {
         get
         {
            return this.parentTrackRef;
         }
      }

      /// <summary>
      /// Stored as a float, so the value read back is the narrowed value.
      /// </summary>
      public double Transparency
      {
         get
         {
            return this.transparency;
         }
         set
         {
            this.transparency = (float)value;
         }
      }
      /// <summary>
      /// Removes the clip from the old track before adding it to the new one; the clip must already
      /// have a parent track.
      /// </summary>
      internal void ChangeParentTrack(ZuVideoTrack newParent)
      {
         this.parentTrackRef.RemoveVideoClip(this);
         this.parentTrackRef = newParent;
         this.parentTrackRef.AddVideoClip(this);
      }

      public Guid VideoTrackID
      {
         get
         {
            return this.parentTrackRef.VideoTrackID;
         }
      }


        #region View Related Stuff

      /// <summary>
      /// Inside a group, the setter does not store the value: it passes the difference to
      /// UpdateAllGroupObjectPosition, for example 5 when moving from 10 to 15. Outside a group, it
      /// stores the value, resets the preview start and syncs the title.
      /// </summary>
      internal int startIndex
      {
         get
         {
            return _startIndex;
         }
         set
         {
            if (this.TimelineObjectGroupID != Guid.Empty)
            {
               int relativePosition = (value - this.startIndex);
               UpdateAllGroupObjectPosition(relativePosition);
            }
            else
            {

               this._startIndex = value;
               fakeStartFrame = value;
               //Update Title
               SyncAssociatedTitle();
            }
         }
      }

      /// <summary>
      /// During a drag or speed preview this reports the preview start instead of the stored one.
      /// </summary>
      internal override int StartFrameIndex
      {
         get
         {
            if (!this.clipFakeLengthChanging)
            {

               return this.startIndex;
            }
            else
            {
               return fakeStartFrame;
            }
         }
      }

      /// <summary>
      /// Exclusive end: a start of 10 and a length of 5 give 15, the first frame after the clip.
      /// </summary>
      internal override int EndFrameIndx
      {
         get
         {
            return (this.StartFrameIndex + this.LengthInFrames);
         }
      }

      internal bool ClipSpeedIsChanging
      {
         get
         {
            return clipFakeLengthChanging;
         }
      }
      /// <summary>
      /// Reports the preview length during a preview; otherwise the visible-frame count, which may
      /// trigger a rebuild of the cache.
      /// </summary>
      internal override int LengthInFrames
      {
         get
         {
            if (clipFakeLengthChanging)
            {
               return fakeClipLength;
            }
            return (this.VisibleFrames.Length);

         }
      }

      public double SpeedAdjust
      {
         get
         {
            return this.speedAdjust;
         }
      }

      #region cacheFriendlyHighTrimmingFrameRequest

      /// <summary>
      /// Null when no frames are visible. The array can also hold a single null entry when the
      /// trims exceed the frame count.
      /// </summary>
      internal AnimationFrame FirstVisibleFrame
      {
         get
         {
            if (this.VisibleFrames.Length != 0)
            {
               return this.VisibleFrames[0];
            }
            return null;
         }
      }

      internal AnimationFrame LastVisibleFrame
      {
         get
         {

            if (this.VisibleFrames.Length != 0)
            {
               return this.VisibleFrames[VisibleFrames.Length - 1];
            }
            return null;
         }
      }
      #endregion

      #endregion View Related Stuff

      #region junk
      /// <summary>
      /// Two clips are equal when their ClipID values match, regardless of their frames or
      /// position.
      /// </summary>
      public override  bool Equals(Object obj)
      {
         if (obj is ZuVideoClip)
         {
            if (((ZuVideoClip)obj).ClipID == this.ClipID)
               return true;
         }
         return false;
      }

      public override int GetHashCode()
      {
         return this.ClipID.GetHashCode();
      }

      /// <summary>
      /// Orders clips by StartFrameIndex; any object that is not a clip, null included, throws.
      /// </summary>
      public int CompareTo(object obj)
      {
         if (obj is ZuVideoClip)
         {
            ZuVideoClip cmp = (ZuVideoClip)obj;
            return this.StartFrameIndex.CompareTo(cmp.StartFrameIndex);
         }
         else
            throw new ArgumentException("Object is not a Clip");
      }


      /// <summary>
      /// Keeps the frame's node reference in step with the node the list creates.
      /// </summary>
      internal void AddFrameFirst(AnimationFrame frame)
      {
         LinkedListNode<AnimationFrame> frameRef = FullFrameList.AddFirst(frame);
         frame.HoldingFrameListNodeReference = frameRef;
      }
      internal void AddFrameLast(AnimationFrame frame)
      {
         LinkedListNode<AnimationFrame> frameRef = FullFrameList.AddLast(frame);
         frame.HoldingFrameListNodeReference = frameRef;
      }

      /// <summary>
      /// Inserts after the frame at filmIndex, or at the end when filmIndex is outside the visible
      /// range. The visible cache is not reset here, so the frame appears only after
      /// ResetVisibleFrameList.
      /// </summary>
      internal AnimationFrame AddFrameAtFilmIndex(AnimationFrame frame, int filmIndex)
      {
         AnimationFrame atFilmIndex = GetFrameAtFilmIndex(filmIndex);
         if (atFilmIndex != null)
         {
            frame.HoldingFrameListNodeReference = FullFrameList.AddAfter(atFilmIndex.HoldingFrameListNodeReference, frame);
            return frame;
         }
         frame.HoldingFrameListNodeReference = FullFrameList.AddLast(frame);
         return frame;
      }
     
      
      /// <summary>
      /// Keeps the frames whose state is Visible or DuplicatedForClipSpeed, then drops the start
      /// and end trims. Example: 20 kept frames with trims of 3 and 2 give 15 entries, taken from
      /// kept positions 3 to 17.
      /// </summary>
      private void RecreateVisibleFramesList()
      {
         List<AnimationFrame> transitionFrames = new List<AnimationFrame>();
         
         foreach (AnimationFrame frame in FullFrameList)
         {
            if (frame.VisibleState == AnimationFrame.FrameVisibleState.Visible
                 || frame.VisibleState == AnimationFrame.FrameVisibleState.DuplicatedForClipSpeed)
            {
               transitionFrames.Add(frame);
            }
         }

         int totalLength = transitionFrames.Count;
         int visibleclipLength = totalLength - this.startTrimmedAmount - this.endTrimmedAmount;
         // When the trims exceed the kept frames, the array gets one entry that stays null; for
         // example, 4 frames with trims of 3 and 2 give one null entry.
         if (visibleclipLength < 0)
         {
            visibleclipLength = 1;
         }
         VisibleFrames = new AnimationFrame[visibleclipLength];

         for (int k = 0; k < totalLength; k++)
         {
            if (k >= this.startTrimmedAmount && k < (totalLength - this.endTrimmedAmount))
            {
               VisibleFrames[k - this.startTrimmedAmount] = transitionFrames[k];
            }
         }
            SyncAssociatedTitle();
      }

      internal void ResetVisibleFrameList()
      {
          this.VisibleFrames = null;

      }

      /// <summary>
      /// Shuts down the provider, disposes every frame in the list, and drops the cached thumbnail.
      /// </summary>
      internal void Dispose()
      {
         ShutDownDerivedVideoSource();
         foreach (AnimationFrame k in this.FullFrameList)
         {
            k.Dispose();
         }
         ClearDerivedVideoThumbnail();
      }

      /// <summary>
      /// Moves the first node to just after the original last node until that node reaches the
      /// front. Example: A B C D becomes B C D A, then C D B A, then D C B A. Lists with fewer than
      /// two frames are left as they are.
      /// </summary>
      internal void Reverse()
      {
         if (FullFrameList.Count < 2)
         {
            return;
         }
         LinkedListNode<AnimationFrame> stpRev = FullFrameList.First;
         LinkedListNode<AnimationFrame> endRev = FullFrameList.Last;
         do
         {
            FullFrameList.Remove(stpRev);
            AddFrameAfter(endRev, stpRev.Value);
            stpRev = FullFrameList.First;
         } while (stpRev != endRev);

         ResetVisibleFrameList();
      }
      /// <summary>
      /// Returns null without adding anything when no node is given.
      /// </summary>
      private LinkedListNode<AnimationFrame> AddFrameAfter(LinkedListNode<AnimationFrame> beforeNode, AnimationFrame frame)
      {
         if (beforeNode != null)
         {
            LinkedListNode<AnimationFrame> newe = FullFrameList.AddAfter(beforeNode, frame);
            frame.HoldingFrameListNodeReference = newe;
            return newe;
         }
         return null;
      }
      /// <summary>
      /// Inserts FrmCount copies directly after the frame at this timeline index, which must be
      /// inside the visible range.
      /// </summary>
      internal void UserHoldFrame(int filmFrameIndx, int FrmCount)
      {
         AnimationFrame frame = GetFrameAtFilmIndex(filmFrameIndx);
         for (int i = 0; i < FrmCount; i++)
         {
            AnimationFrame copyFrame = frame.CreateCopy();
            AddFrameAfter(frame.HoldingFrameListNodeReference, copyFrame);
         }
         ResetVisibleFrameList();
      }

      /// <summary>
      /// Repairs a missing or foreign node reference by searching FullFrameList; it returns false
      /// when the frame is not in the list.
      /// </summary>
      private bool validateHoldingListReference(AnimationFrame fr)
      {
         if (fr.HoldingFrameListNodeReference == null || fr.HoldingFrameListNodeReference.List != FullFrameList)
         {
            fr.HoldingFrameListNodeReference = FullFrameList.Find(fr);
         }
         return fr.HoldingFrameListNodeReference != null;
      }
      /// <summary>
      /// Iterates the cached array, which is unaffected by removals from the list, so removing
      /// while looping is sound. Returns the number of frames removed.
      /// </summary>
      internal int UserDeleteSelectedFrames()
      {
         int output = 0;
         foreach (AnimationFrame fr in this.VisibleFrames)
         {
            if (fr.Selected && validateHoldingListReference(fr))
            {

               FullFrameList.Remove(fr.HoldingFrameListNodeReference);
               output++;

            }
         }
         ResetVisibleFrameList();
         return output;
      }

      internal void UserDeleteFame(int filmFrameIndx)
      {

         AnimationFrame frame = GetFrameAtFilmIndex(filmFrameIndx);

         if (frame != null)
         {

            // Removal by value searches the list for the first matching frame.
            FullFrameList.Remove(frame);
         }
         ResetVisibleFrameList();

      }

      /// <summary>
      /// Converts a timeline index using the stored start, not the preview start. Example: a start
      /// of 100 maps timeline frame 103 to visible entry 3; anything outside returns null.
      /// </summary>
      internal AnimationFrame GetFrameAtFilmIndex(int filmFrameIndex)
      {
         int modifiedFrameIndex = filmFrameIndex - this.startIndex;
         if (modifiedFrameIndex >= 0 && modifiedFrameIndex < this.VisibleFrames.Length)
         {
            return this.VisibleFrames[modifiedFrameIndex];
         }
         return null;
      }

      /// <summary>
      /// Checks only the visible frames, so trimmed and speed-hidden frames are not found.
      /// </summary>
      internal bool ContainsFrame(int frameID)
      {
         foreach (AnimationFrame k in this.VisibleFrames)
         {
            if (k.FrameID == frameID)
            {
               return true;
            }
         }
         return false;
      }
      #endregion

      /// <summary>
      /// Split a clip at filmIndx, creating two separate list of copies to avoid deleting data.
      /// </summary>
      /// <param name="filmFrameIndx"></param>
      /// <returns></returns>
      internal ZuVideoClip SplitClip(int filmFrameIndx)
      {
         filmFrameIndx--;//so that the fade frame is pushed to the second clip, instead of onto the last frame of the previous
         

         // After the decrement this is the last frame that stays in this clip.
         AnimationFrame splitFrame = GetFrameAtFilmIndex(filmFrameIndx);
         if (splitFrame != null)
         {

            LinkedList<AnimationFrame> secondHalfListofFRInOld = new LinkedList<AnimationFrame>();
            LinkedListNode<AnimationFrame> splitFrameRef = splitFrame.HoldingFrameListNodeReference;

            //it's only necessary to delete the end of the clip for video-clips accociated with
            //a video source, because all the frames are dummy frames except for the 
            //titles and thumb nails and the thumbnails should remain
            if (!DerivedFromVideoSource)
            {

               // Moves every node after the split frame, including end-trimmed and hidden frames,
               // into the new list in their original order.
               while (FullFrameList.Last != splitFrameRef)
               {
                  AnimationFrame movingFrame = FullFrameList.Last.Value;
                  movingFrame.HoldingFrameListNodeReference = secondHalfListofFRInOld.AddFirst(movingFrame);
                  FullFrameList.RemoveLast();
               }
            }
            else
            {

               // A video-derived clip keeps all its frames; the new clip gets copies of all of
               // them, and the split is expressed through trims instead.
               foreach (AnimationFrame frame in FullFrameList)
               {
                  secondHalfListofFRInOld.AddLast(frame.CreateCopy());
               }
            }
            int endTrimmed = this.endTrimmedAmount;//the first clip doesn't get this. it loses it
            int totalOldClipEndIndex = this.EndFrameIndx;
            if (!DerivedFromVideoSource)
            {
               this.endTrimmedAmount = 0;
            }
            else
            {
               // Example: startIndex 10, 20 visible frames ending at 30, an end trim of 2, and a
               // split at 19 give 30 - 19 + 2 - 1 = 12, so the last visible frame is 19.
               this.endTrimmedAmount = 
                  totalOldClipEndIndex 

                  - filmFrameIndx 

                  + endTrimmed - 1;
            }
            ResetVisibleFrameList();

            //only the second half get's transform stuff
            List<TransformationKeyFrame> secondHalfKeys = null;
            if (KeyFrames != null)
            {
               // Keyframes below filmFrameIndx stay here; the rest go to the new clip after their
               // index is reduced by the number of frames now in FullFrameList.
               KeyFrames.Sort((k1, k2) => k1.ClipFrameIndex.CompareTo(k2.ClipFrameIndex));
               List<TransformationKeyFrame> firstHalfKeys = new List<TransformationKeyFrame>();
               secondHalfKeys = new List<TransformationKeyFrame>();

               foreach (TransformationKeyFrame k in KeyFrames)
               {
                  if (k.ClipFrameIndex < filmFrameIndx)
                  {
                     firstHalfKeys.Add(k);
                  }
                  else
                  {
                     k.ClipFrameIndex -= FullFrameList.Count;
                     secondHalfKeys.Add(k);
                  }
               }
               KeyFrames = firstHalfKeys;
            }

            ZuVideoFrameProvider videoSrcCopy = null;

            if (videoSource != null)
            {
               videoSrcCopy = this.videoSource.CreateCopy();
            }
            //The frame at splitIndx will be part of the new clip, but should not be included in this clip
            ZuVideoClip newclip = new ZuVideoClip(this.ParentTrack, filmFrameIndx + 1, secondHalfListofFRInOld, videoSrcCopy);
            // The new clip inherits the original end trim, so it ends where the old clip ended.
            newclip.endTrimmedAmount = endTrimmed;

            if (newclip.DerivedFromVideoSource)
            {
               // The new clip's source window starts where the split lands: frames skipped before
               // the split plus this clip's own start trim. For example, startIndex 10, start trim
               // 5 and filmFrameIndx 19 give 15.
               newclip.startTrimmedAmount = (filmFrameIndx + 1 - this.startIndex) + this.startTrimmedAmount;
               // Keeps the trim in seconds consistent with the new frame count, for later speed
               // changes.
               newclip.derivedClipStartTrimmedTime = (double)newclip.startTrimmedAmount / newclip.DerivedVideoSourceLockedFrameRate;
            }

            newclip.KeyFrames = secondHalfKeys;
            if (this.transformData != null)
            {
               // The new clip gets its own ZuMatrixData built from this clip's static transform.
               newclip.transformData = new ZuMatrixData(this.transformData);
            }
            newclip.exTimelineObjectGroupID = this.TimelineObjectGroupID;

            // The fade-out moves to the second clip together with its frame count.
            newclip.FadeOut = this.FadeOut;
            newclip.fadeOutFrameCount = this.fadeOutFrameCount;

            // The associated title stays with the first clip only.
            newclip.associatedTitleID = Guid.Empty;

            this.FadeOut = false;//it's never visible in the middle of the clip, so don't bother with this
            return newclip;
         }
         return null;
      }

      internal ZuVideoClip CreateNewClipAsCopy()
      {
         return new ZuVideoClip(this, ClipCopyMode.NewClipAsCopy);
      }
      internal ZuVideoClip ShallowClone()
      {
         return new ZuVideoClip(this, ClipCopyMode.ShallowClone);
      }
      internal ZuVideoClip DeepClone(bool recreateVidProviders=false)
      {
         return new ZuVideoClip(this, ClipCopyMode.DeepClone, recreateVidProviders);
      }

      internal enum ClipCopyMode { NewClipAsCopy, ShallowClone, DeepClone }
      /// <summary>
      /// DeepClone clones every frame and keeps the clip id; the provider is shared unless
      /// recreateVidProviders asks for a copy. NewClipAsCopy copies frames and the provider under a
      /// new id. ShallowClone shares the very same FullFrameList object and the id, so frame edits
      /// affect both clips.
      /// </summary>
      private ZuVideoClip(ZuVideoClip clipToCopy, ClipCopyMode copyMode, bool recreateVidProviders = false)
      {
         this.pRef = clipToCopy.projectReference;
         // At this point the frame list is empty and the title id is still unset, so the setter's
         // propagation reaches no frame and no title.
         this.Selected = clipToCopy.Selected;

         switch (copyMode)
         {
            case ClipCopyMode.DeepClone:

               if (clipToCopy.videoSource != null)
               {
                   if(!recreateVidProviders)
                  this.videoSource = clipToCopy.videoSource;
                   else
                   this.videoSource = clipToCopy.videoSource.CreateCopy();

                  this.videoStrtOffset = clipToCopy.videoStrtOffset;
               }

               foreach (AnimationFrame frame in clipToCopy.FullFrameList)
               {
                  AnimationFrame newframe = frame.Clone();
                  newframe.HoldingFrameListNodeReference = this.FullFrameList.AddLast(newframe);
                  if (this.videoSource != null)
                  {
                      newframe.LoadImageFromVideoSource = ProvideImageFromVideoSource;
                  }
               }
               this.clipID = clipToCopy.clipID;

               this.tmpTimelineObjectGroupID = clipToCopy.TimelineObjectGroupID;

               break;

            case ClipCopyMode.NewClipAsCopy:

               if (clipToCopy.videoSource != null)
               {
                  this.videoSource = clipToCopy.videoSource.CreateCopy();
                  this.videoStrtOffset = clipToCopy.videoStrtOffset;
                  this.DerivedVideoThumbnail = clipToCopy.DerivedVideoThumbnail;
               }

               foreach (AnimationFrame frame in clipToCopy.FullFrameList)
               {
                  AnimationFrame newFrame = frame.CreateCopy();

                  newFrame.HoldingFrameListNodeReference = this.FullFrameList.AddLast(newFrame);

                  if (this.videoSource != null)
                  {
                      newFrame.LoadImageFromVideoSource = ProvideImageFromVideoSource;
                  }

               }

               if (clipToCopy.exTimelineObjectGroupID != Guid.Empty)
               {
                  this.exTimelineObjectGroupID = clipToCopy.exTimelineObjectGroupID;
               }
               else
               {
                  this.exTimelineObjectGroupID = clipToCopy.TimelineObjectGroupID;
               }

               break;
            case ClipCopyMode.ShallowClone:

               this.FullFrameList = clipToCopy.FullFrameList;

               this.clipID = clipToCopy.clipID;

               if (clipToCopy.videoSource != null)
               {
                  this.videoSource = clipToCopy.videoSource.CreateCopy();//shallow copy

                  this.DerivedVideoThumbnail = clipToCopy.DerivedVideoThumbnail;
               }

               this.tmpTimelineObjectGroupID = clipToCopy.TimelineObjectGroupID;
               break;

         }


         // Clears the cache built during the Selected call above; it is rebuilt lazily after the
         // trims below are copied.
         ResetVisibleFrameList();

         this.associatedTitleID = clipToCopy.associatedTitleID;
         this.endTrimmedAmount = clipToCopy.endTrimmedAmount;
         this.startTrimmedAmount = clipToCopy.startTrimmedAmount;
         this.startIndex = clipToCopy.startIndex;
         this.speedAdjust = clipToCopy.speedAdjust;
         this.ClipName = clipToCopy.ClipName;

         this.transformData = clipToCopy.transformData;

         this.cropRectangle = clipToCopy.cropRectangle;

         this.KeyFrames = clipToCopy.KeyFrames.Copy();

         this.parentTrackRef = clipToCopy.ParentTrack;

         this.CopyFadeInformation(clipToCopy);
         this.FadeOutMode = clipToCopy.FadeOutMode;
         this.FadeInMode = clipToCopy.FadeInMode;

         this.transparency = clipToCopy.transparency;
      }
      #region TrimStuff
      internal int EndTrimmedAmount
      {
         get
         {
            return this.endTrimmedAmount;
         }
      }
      internal int StartTrimmedAmount
      {
         get
         {
            return this.startTrimmedAmount;
         }
      }

      /// <summary>
      /// Starts a live trim preview: only the preview start and length change, with an exclusive
      /// end. For example, 100 and 130 give a length of 30. The frame list and trims stay untouched
      /// until UpdateTrimming.
      /// </summary>
      internal void FakeUpdateTrimming(int newStartIndex, int newEndIndex)
      {
     

         this.fakeStartFrame = newStartIndex;
         this.fakeClipLength = newEndIndex - this.fakeStartFrame;
         this.clipFakeLengthChanging = true;
      }

      /// <summary>
      /// Commits a trim. A negative or zero start delta becomes the new start trim: startIndex 100
      /// with trim 10 and a new start of 105 gives 15. A positive delta means extending past the
      /// trimmed frames, so frames are added at the front.
      /// </summary>
      internal void UpdateTrimming(int newStartIndex, int newEndIndex)
      {
         clipFakeLengthChanging = false;
         int deltaStart = this.startIndex - newStartIndex - this.startTrimmedAmount;
         if (deltaStart <= 0)
         {
            this.startTrimmedAmount = Math.Abs(deltaStart);
            this.derivedClipStartTrimmedTime = (double)this.startTrimmedAmount / this.DerivedVideoSourceLockedFrameRate;

         }
         else//we need to DupeStartFrame
         {
            // For a video clip, the extension is first taken from the source offset; when the
            // offset is too small, the extension is limited to what the offset holds and the
            // offset becomes 0.
            if (this.DerivedFromVideoSource)
            {
               if (this.videoStrtOffset >= deltaStart)
               {
                  this.videoStrtOffset -= deltaStart;
               }
               else
               {
                  deltaStart = this.videoStrtOffset;
                  this.videoStrtOffset = 0;
               }
            }
            this.startTrimmedAmount = 0;
            for (int i = 0; i < deltaStart; i++)
            {
                // The cache is not reset inside this loop, so each copy is of the frame that was
                // first visible before this call. Copies are selected and added to the front.
                AnimationFrame frameToDupe = FirstVisibleFrame.CreateCopy();
                frameToDupe.Selected = true; 
                frameToDupe.HoldingFrameListNodeReference = FullFrameList.AddFirst(frameToDupe);
            }
         }
         // Uses the old end, since the cache still holds the old length. Example: end 130 with end
         // trim 4 and a new end of 128 gives -6, so the end trim becomes 6; a new end of 136 gives
         // 2 copies of the last frame.
         int deltaEnd = newEndIndex - this.EndFrameIndx - this.endTrimmedAmount;
         if (deltaEnd <= 0)
         {
            this.endTrimmedAmount = Math.Abs(deltaEnd);
         }
         else//we need to DupeEndFrame
         {
            this.endTrimmedAmount = 0;
            for (int i = 0; i < deltaEnd; i++)
            {
               if (this.LastVisibleFrame != null)
               {
                  AnimationFrame frameToDupe = LastVisibleFrame.CreateCopy();
                  frameToDupe.Selected = true; 
                  frameToDupe.HoldingFrameListNodeReference = FullFrameList.AddLast(frameToDupe);
               }
            }
         }
         // Written to the field directly, bypassing the group move and the title sync of the
         // setter; the title is synced on the next rebuild of the visible frames.
         this._startIndex = newStartIndex;
         ClearDerivedVideoThumbnail();
         ResetVisibleFrameList();
      }
      #endregion
      #region UserCopyPasteFrameRelated

      /// <summary>
      /// Removes the selected visible frames and returns them in order. firstIndx is the timeline
      /// index of the first one, or -1 when none is selected. A failed removal is logged and the
      /// frame is still returned.
      /// </summary>
      internal List<AnimationFrame> RemoveSelectedFrames(out int firstIndx)
      {
         List<AnimationFrame> returnFrames = new List<AnimationFrame>();
         firstIndx = -1;
         for (int i = 0; i < VisibleFrames.Length; i++)
         {
            if (VisibleFrames[i].Selected)
            {
               returnFrames.Add(VisibleFrames[i]);
               if (firstIndx == -1)
               {
                  firstIndx = i + startIndex;
               }
                try
                {
                    FullFrameList.Remove(VisibleFrames[i].HoldingFrameListNodeReference);
                }
                catch(Exception e)
                {
                    ErrorLog.LogError(e, " FullFrameList.Remove(VisibleFrames[i].HoldingFrameListNodeReference);");
                }
            }
         }
         ResetVisibleFrameList();

         return returnFrames;
      }

      /// <summary>
      /// Like RemoveSelectedFrames, but returns copies and leaves the clip unchanged.
      /// </summary>
      internal List<AnimationFrame> CopySelectedFrames(out int firstIndx)
      {
         List<AnimationFrame> returnFrames = new List<AnimationFrame>();
         firstIndx = -1;
         for (int i = 0; i < VisibleFrames.Length; i++)
         {
            if (VisibleFrames[i].Selected)
            {
               returnFrames.Add(VisibleFrames[i].CreateCopy());
               if (firstIndx == -1)
               {
                  firstIndx = i + startIndex;
               }
            }
         }

         return returnFrames;

      }
      /// <summary>
      /// When the whole clip is selected, every visible frame's image id is returned.
      /// </summary>
      internal List<int> GetSelectedImageIDs()
      {
         List<int> returnIds = new List<int>();
         for (int i = 0; i < VisibleFrames.Length; i++)
         {
            if (this.Selected || VisibleFrames[i].Selected)
            {
               returnIds.Add(VisibleFrames[i].ImageID);
            }
         }

         return returnIds;
      }
      /// <summary>
      /// Adds each distinct path of the requested image type for visible frames from
      /// startFrameClipIndex on, skipping frames whose image id is negative. Every frame that has
      /// such an image gets its edit access locked, even when its path was already collected.
      /// </summary>
      public void GetImagePaths(Zu3DProject.ImageType imgType, int startFrameClipIndex, ref HashSet<string> imageFilenames)
      {
         for (int i = startFrameClipIndex; i < VisibleFrames.Length; i++)
         {
            if (VisibleFrames[i].GetImageID(imgType) >= 0)
            {
               string fPath = VisibleFrames[i].GetFullImageFilename(imgType);
               if (!imageFilenames.Contains(fPath))
               {
                  imageFilenames.Add(fPath);
               }
                  VisibleFrames[i].LockEditImageAccess();
            }
         }
      }
      internal List<AnimationFrame> GetSelectedFrames()
      {
         List<AnimationFrame> returnFrames = new List<AnimationFrame>();
         for (int i = 0; i < VisibleFrames.Length; i++)
         {
            if (VisibleFrames[i].Selected)
            {
               returnFrames.Add(VisibleFrames[i].CreateCopy());

            }
         }

         return returnFrames;

      }

      internal List<AnimationFrame> GetReferencesToVisibleFrames(Zu3DProject.ImageType imgType)
      {
         return GetReferencesToVisibleFrames(imgType, 0);
      }

      /// <summary>
      /// The Drawing type enables each frame's drawing layer; any other type returns the frames
      /// unchanged.
      /// </summary>
      internal List<AnimationFrame> GetReferencesToVisibleFrames(Zu3DProject.ImageType imgType, int startFrameClipIndex)
      {
         bool initDrawingLayer = false;
         if (imgType == Zu3DProject.ImageType.Drawing)
         {
            initDrawingLayer = true;
         }
         else if (imgType == Zu3DProject.ImageType.Captured)
         {
            initDrawingLayer = false;
         }
         return GetReferencesToVisibleFrames(initDrawingLayer, startFrameClipIndex);

      }
      internal List<AnimationFrame> GetReferencesToVisibleFrames(bool initDrawingLayer, int startFrameClipIndex)
      {
         List<AnimationFrame> returnFrames = new List<AnimationFrame>();
         for (int i = startFrameClipIndex; i < VisibleFrames.Length; i++)
         {
            // A null entry is skipped for the layer but still added to the result.
            if (initDrawingLayer && VisibleFrames[i] != null)
            {
               VisibleFrames[i].enableDrawingLayer();
            }
            returnFrames.Add(VisibleFrames[i]);
         }
         return returnFrames;
      }
      #endregion

      #region COPYPASTE_framestuff


      /// <summary>
      /// Joins a following clip into this one. This clip's frames from its first node through its
      /// last visible frame are kept, followed by the second clip's frames from its first visible
      /// frame to the end of its list. Each moved frame's node reference is pointed at the new
      /// list.
      /// </summary>
      internal void AddClip(ZuVideoClip secondClip)
      {
         LinkedList<AnimationFrame> copyFrames = new LinkedList<AnimationFrame>();

         LinkedListNode<AnimationFrame> fromFrameRef = this.FullFrameList.First;

         do
         {
            AnimationFrame movingFrame = fromFrameRef.Value;
            movingFrame.HoldingFrameListNodeReference = copyFrames.AddLast(movingFrame);

            // Stopping at the last visible frame drops this clip's end-trimmed frames and anything
            // after them; its start-trimmed frames are kept.
            if (fromFrameRef.Value == LastVisibleFrame)
            {
               break;
            }

            fromFrameRef = fromFrameRef.Next;
         } while (fromFrameRef != null);


         fromFrameRef = secondClip.FirstVisibleFrame.HoldingFrameListNodeReference;
         do
         {
            if (fromFrameRef != null)
            {

               AnimationFrame movingFrame2 = fromFrameRef.Value;
               movingFrame2.HoldingFrameListNodeReference = copyFrames.AddLast(movingFrame2);
               fromFrameRef = fromFrameRef.Next;
            }
         } while (fromFrameRef != null);

         this.FullFrameList = copyFrames;

         // The second clip's end-trimmed frames came along, so its end trim and fade-out are taken
         // over as well.
         this.endTrimmedAmount = secondClip.endTrimmedAmount;

         this.FadeOut = secondClip.FadeOut;
         this.fadeOutFrameCount = secondClip.fadeOutFrameCount;

         this.ResetVisibleFrameList();
      }

      internal bool SelectFrame(int filmFrmIndex)
      {
         AnimationFrame flm = GetFrameAtFilmIndex(filmFrmIndex);
         if (flm != null)
         {
            flm.Selected = true;
            return true;
         }
         return false;
      }
      internal bool DeSelectFrame(int filmFrmIndex)
      {
         AnimationFrame flm = GetFrameAtFilmIndex(filmFrmIndex);
         if (flm != null)
         {
            flm.Selected = false;
            return true;
         }
         return false;

      }
      #endregion

      #region ChangingClipSpeed
      /// <summary>
      /// Resets the list to normal speed: hidden frames become Visible and speed duplicates are
      /// removed. The preview length is then the visible count times 1 / changeAmount, rounded up.
      /// For example, 30 frames at 2.0 preview as 15, and 45 frames at 2.0 as 23.
      /// </summary>
      public void FakeChangeSpeed(double changeAmount)
      {
         double byThisMuch = (1.0 / changeAmount);
         List<AnimationFrame> remFromLst = new List<AnimationFrame>();

         foreach (AnimationFrame frame in FullFrameList)
         {
            if (frame.VisibleState == AnimationFrame.FrameVisibleState.HiddenForClipSpeed)
            {
               frame.VisibleState = AnimationFrame.FrameVisibleState.Visible;
            }
            else if (frame.VisibleState == AnimationFrame.FrameVisibleState.DuplicatedForClipSpeed)
            {
               remFromLst.Add(frame);
            }
         }
         foreach (AnimationFrame frame in remFromLst)
         {
            if (frame.HoldingFrameListNodeReference != null)
            {
               FullFrameList.Remove(frame.HoldingFrameListNodeReference);
            }
         }
         ResetVisibleFrameList();

         int totalLen = (int)Math.Ceiling((this.VisibleFrames.Length) * byThisMuch);

         this.fakeStartFrame = this.StartFrameIndex;
         this.fakeClipLength = totalLen;

         clipFakeLengthChanging = true;
      }

      /// <summary>
      /// Clears only the preview flag; the reset done by FakeChangeSpeed stays in place.
      /// </summary>
      public void StopFakeSpeedChangng()
      {
         this.clipFakeLengthChanging = false;
      }

      /// <summary>
      /// Resets the list to normal speed as FakeChangeSpeed does, then duplicates or hides frames
      /// until the visible count equals the target, the visible count times 1 / changeAmount
      /// rounded up.
      /// </summary>
      public void ChangeSpeed(double changeAmount)
      {
         clipFakeLengthChanging = false;
         double byThisMuch = (1.0 / changeAmount);
         List<AnimationFrame> remFromLst = new List<AnimationFrame>();

         foreach (AnimationFrame frame in FullFrameList)
         {
            if (frame.VisibleState == AnimationFrame.FrameVisibleState.HiddenForClipSpeed)
            {
               frame.VisibleState = AnimationFrame.FrameVisibleState.Visible;
            }
            else if (frame.VisibleState == AnimationFrame.FrameVisibleState.DuplicatedForClipSpeed)
            {
               remFromLst.Add(frame);
            }
         }
         foreach (AnimationFrame frame in remFromLst)
         {
            if (frame.HoldingFrameListNodeReference != null)
            {
               FullFrameList.Remove(frame.HoldingFrameListNodeReference);
            }
         }
         ResetVisibleFrameList();

         int numChangeBy = (int)Math.Ceiling((this.VisibleFrames.Length) * byThisMuch);

         int needThisMany = this.LengthInFrames;
         if (numChangeBy > needThisMany)
         {
            int difference = numChangeBy - needThisMany;

            // Each pass duplicates every Nth visible frame, where N is the current length divided
            // by the smaller of the shortfall and the current length. Example: 10 frames at 0.8
            // target 13, so N is 3, and frames 0, 3 and 6 get a copy placed right after them.
            do
            {
               int takeThisMuchAtATime = difference;
               if (difference > needThisMany)
               {
                  takeThisMuchAtATime = needThisMany;
               }
               int everyNthElement = (int)(needThisMany / takeThisMuchAtATime);
               int counter = 0;

               for (int i = 0; i < this.VisibleFrames.Length; i++)
               {
                  if (i % everyNthElement == 0)
                  {
                     if (counter < difference)
                     {
                        AnimationFrame dupedframe = this.VisibleFrames[i].CreateCopy();
                        dupedframe.VisibleState = AnimationFrame.FrameVisibleState.DuplicatedForClipSpeed;
                        dupedframe.Selected = true;
                        if (this.VisibleFrames[i].HoldingFrameListNodeReference == null)
                        {
                           this.VisibleFrames[i].HoldingFrameListNodeReference = FullFrameList.Find(this.VisibleFrames[i]);
                        }
                        //place the duplicate after it's parent frame
                        this.AddFrameAfter(this.VisibleFrames[i].HoldingFrameListNodeReference, dupedframe);
                     }
                     counter++;
                  }
               }
               ResetVisibleFrameList();
               needThisMany = this.LengthInFrames;
               difference = numChangeBy - needThisMany;
            } while (difference > 0);
         }

         else if (numChangeBy < needThisMany)
         {
            int difference = needThisMany - numChangeBy;


            // Each pass hides every Nth frame, with at most half the frames hidden per pass.
            // Example: 10 frames at 4.0 target 3; the first pass hides 5 frames at N 2, and the
            // second hides 2 more.
            do
            {
               int takeThisMuchAtATime = difference;
               if (difference > needThisMany / 2)
               {
                  takeThisMuchAtATime = (int)(needThisMany / 2);
               }
               int everyNthElement = (int)(needThisMany / takeThisMuchAtATime);
               int counter = 0;

               for (int i = 0; i < this.VisibleFrames.Length; i++)
               {
                  if ((i % everyNthElement == 0) && counter < difference)
                  {
                     VisibleFrames[i].VisibleState = AnimationFrame.FrameVisibleState.HiddenForClipSpeed;
                     counter++;
                  }

               }
               ResetVisibleFrameList();
               needThisMany = this.LengthInFrames;
               difference = needThisMany - numChangeBy;
            } while (difference > 0);
         }
         this.speedAdjust = changeAmount;
         //when you change the speed, you need to adjust the amount that the source is trimmed.
         if (this.DerivedFromVideoSource)
         {
            // Converts the start trim in seconds back to frames at the new speed. Example: 2.0
            // seconds at speed 2 and 24 fps gives 24 frames.
            this.startTrimmedAmount = (int)Math.Round(((this.derivedClipStartTrimmedTime / changeAmount) * this.DerivedVideoSourceLockedFrameRate));
         }
         // The current offset is divided each call, so two calls at 2.0 take an offset of 40 to
         // 10.
         this.videoStrtOffset = (int)Math.Round((videoStrtOffset / changeAmount));
         if (this.videoSource != null)
         {
            this.videoSource.AdjustSpeed(changeAmount);
         }


      }

 
        #endregion


      #region DispatcherRender
      
      
      /// <summary>
      /// Selects visible frames between two timeline indexes, both ends included; indexes outside
      /// the clip are skipped.
      /// </summary>
      internal void SelectFramesBetweenFrames(int strtFrm, int endFrm)
      {
     
         int statSelect = strtFrm - this.startIndex;
         int endSelect = endFrm - this.startIndex;
         for (int i = statSelect; i <= endSelect; i++)
         {
            if (i >= 0 && i < this.VisibleFrames.Length)
            {
               this.VisibleFrames[i].Selected = true;
            }
         }
      }
      /// <summary>
      /// A 3-pixel bar at the clip's end that reaches 2 pixels above and below the track.
      /// </summary>
      private RectangleF EndBarRect(double topOfTrack, double height)
      {
         return new RectangleF(projectReference.FrameLeftEdge(this.EndFrameIndx) - 2, topOfTrack - 2, 3, height + 4);
      }
      private RectangleF StartBarRect(double topOfTrack, double height)
      {
         return new RectangleF(projectReference.FrameLeftEdge(this.startIndex) - 1, topOfTrack - 2, 3, height + 4);
      }
      /// <summary>
      /// Position of the first visible frame that is still loading or locked, or -1; used to shade
      /// the processing span.
      /// </summary>
      private int IndexOfFirstStillProcessingFrame
      {
         get
         {
            for (int i = 0; i < this.VisibleFrames.Length; i++)
            {
               if (this.VisibleFrames[i] != null)
               {
                  if (this.VisibleFrames[i].LoadingImageDataAsync || this.VisibleFrames[i].LockedImageAccess)
                  {
                     return i;
                  }
               }
            }
            return -1;
         }
      }
      private int IndexOfLastStillProcessingFrame
      {
         get
         {
            for (int i = (this.VisibleFrames.Length - 1); i >= 0; i--)
            {
               if (this.VisibleFrames[i] != null)
               {
                  if (this.VisibleFrames[i].LoadingImageDataAsync || this.VisibleFrames[i].LockedImageAccess)
                  {
                     return i;
                  }
               }
            }
            return -1;
         }
      }

     /// <summary>
     /// Guards the cached thumbnail between drawing and the clear paths.
     /// </summary>
     private object derivedVideoThumbnailLocker=new object();
      private void ClearDerivedVideoThumbnail()
      {
          lock (derivedVideoThumbnailLocker)
          {
              if (this._derivedVideoThumbnail != null)
              {
                  this._derivedVideoThumbnail.Dispose();
                  this._derivedVideoThumbnail = null;
              }
          }
      }

      private BrataTia.ZuImage _derivedVideoThumbnail;
      /// <summary>
      /// Each read returns a new frozen clone that the caller owns and disposes, as
      /// DrawClipOnTimeline does.
      /// </summary>
      public BrataTia.ZuImage DerivedVideoThumbnail
      {
          get
          {
              BrataTia.ZuImage returnval = null;

              lock (derivedVideoThumbnailLocker)
              {

                  if(this._derivedVideoThumbnail != null)
                  {
                      returnval = this._derivedVideoThumbnail.FrozenClone();
                  }
              }
              return returnval;
          }
          set
          {
              lock (derivedVideoThumbnailLocker)
              {
                  this._derivedVideoThumbnail = value;
              }
          }
      }

      /// <summary>
      /// Draws the clip block in this order: a background tint chosen by selection and source type,
      /// the processing span, a thumbnail, the processing span again over the thumbnail, the
      /// border, the name, and the keyframe dots. It returns early when the block is off-screen or
      /// narrower than 5 pixels.
      /// </summary>
      internal void DrawClipOnTimeline(BrataTiaContext g, double topOfTrack, double height, double frameWidth, RectangleF VisibleArea, int FirstVisibleIndx, int LastVisibleIndx)
      {
        
         RectangleF processingRect = RectangleF.Empty;
         int stStInt = this.IndexOfFirstStillProcessingFrame;
         int endStInt = this.IndexOfLastStillProcessingFrame;
         if (stStInt >= 0 && endStInt >= 0)
         {
            // Example: frameWidth 10, a start of 100 and processing entries 2 to 4 shade x from
            // 1020 to 1050.
            double blockStartX = frameWidth * (this.StartFrameIndex + stStInt);
            double blockEndX = frameWidth * (this.StartFrameIndex + endStInt + 1);

            processingRect = new RectangleF(blockStartX, topOfTrack, blockEndX - blockStartX, height);

         }
         RectangleF clipRect = new RectangleF(frameWidth * this.StartFrameIndex, topOfTrack, frameWidth * this.LengthInFrames, height);

         // The fill is clipped to the visible area; a width of zero or less means the clip is
         // off-screen.
         double fillStart = (double)Math.Max(VisibleArea.Left, clipRect.Left);
         RectangleF fillRect = new RectangleF(fillStart, clipRect.Y, Math.Min(clipRect.Right, VisibleArea.Right) - fillStart, clipRect.Height);
         if (fillRect.Width <= 0)
         {
            return;
         }
         if (!this.Selected)
         {
            if (this.videoSource == null)
            {
               using (ZuColor BlueTransparency = ZuColor.FromARGB((byte)(100), (byte)(0), (byte)(0), (byte)(255)))
               {
                  g.FillRectangle(BlueTransparency, fillRect);
               }
            }
            else
            {
               using (ZuColor BlueTransparency = ZuColor.FromARGB((byte)(50), (byte)(0), (byte)(0), (byte)(255)))
               {
                  g.FillRectangle(BlueTransparency, fillRect);
               }
            }
         }
         else
         {
            using (ZuColor YellowTransparency = ZuColor.FromARGB((byte)(200), (byte)(255), (byte)(255), (byte)(0)))
            {
               g.FillRectangle(YellowTransparency, fillRect);
            }
         }

         if (processingRect != RectangleF.Empty)
         {
            g.FillRectangle(ZuColor.DarkGreen, processingRect);
         }

         if (fillRect.Width < (5))
         {
            return;
         }

         ZuImage imgToOutput = null;
         int padding = 3;
         double widthToTest = clipRect.Width - (padding * 2);
         double idealWidth = 0;
         if (widthToTest > 10)
         {
             if (this.FirstVisibleFrame != null)
             {
                 if (DerivedFromVideoSource == false)
                 {
                      imgToOutput = projectReference.GetThumbnailImage(this.FirstVisibleFrame);
                 }
                 else if (DerivedFromVideoSource == true)
                 {

                     // Uses the cached thumbnail if it is valid. Otherwise it takes the first
                     // frame's cached preview or asks the source in preview mode, then stores a
                     // 100 by 75 copy.
                     imgToOutput = this.DerivedVideoThumbnail;
                     if (imgToOutput == null || !imgToOutput.isValid)
                     {
                         BrataTia.ZuImage thumbnailImage = null;
                         if (this.FirstVisibleFrame.HasCachedPreviewImage)
                         {
                             thumbnailImage = this.FirstVisibleFrame.CachedPreviewImage;
                         }
                         else
                         {
                             thumbnailImage = this.FirstVisibleFrame.LoadImageFromVideoSource(this.FirstVisibleFrame.FrameID, true);
                         }
                         if (thumbnailImage != null)
                         {
                             this.DerivedVideoThumbnail = ZuImageTools.ResizeImage(thumbnailImage, new BrataTia.SizeF(100, 75));
                              thumbnailImage.Dispose();
                             imgToOutput = this.DerivedVideoThumbnail;
                         }
                         else
                         {
                             imgToOutput = LocalizeTools.ProcessingFrame;
                         }
                     }
                     else
                     {
                         imgToOutput = this.DerivedVideoThumbnail;
                     }
                 }
             }
            idealWidth = 0;
            if (imgToOutput != null && imgToOutput.isValid)
            {
               try
               {
                  // Scales the thumbnail to the padded height, capped at the padded width.
                  // Example: a 40-pixel clip and a 100 by 75 image give a ratio of 34/75 and a
                  // width of 45. That width then offsets the clip name.
                  double ratio = (clipRect.Height - padding * 2) / (double)imgToOutput.Height;
                  idealWidth = (int)((imgToOutput.Width) * ratio);
                  if (idealWidth > (clipRect.Width - (padding * 2)))
                  {
                     idealWidth = (clipRect.Width - (padding * 2));
                  }
                  g.DrawImage(imgToOutput, new RectangleF((int)(clipRect.Left) + padding, (int)(clipRect.Top) + padding, (int)idealWidth, (int)(clipRect.Height - padding * 2)), true, true);
               }
               catch (Exception)
               {
               }
               imgToOutput.Dispose();
               GC.Collect(0, GCCollectionMode.Optimized);
            }
         }

         if (processingRect != RectangleF.Empty)
         {
            g.FillRectangle(ZuColor.DarkGreen, processingRect);
         }

         if (this.Selected == false)
         {
            g.StrokeRectangle(ZuColor.Black, 1, clipRect);
         }
         else
         {
            g.StrokeRectangle(ZuColor.Black, 1, clipRect);
            clipRect.Inflate(-2, -2);
            g.StrokeRectangle(ZuColor.White, 1, clipRect);
         }

         // The name is drawn only when the padded width exceeds 120 pixels.
         if (this.ClipName != null && widthToTest > 120)
         {
            ZuFont font = ZuFont.WithFontFamilyName("Arial", 12);
            if (this.Selected == false)
            {
               g.DrawString(this.ClipName, font, new PointF(clipRect.Left + idealWidth, clipRect.Top + 2), ZuColor.White);
            }
            else
            {
               g.DrawString(this.ClipName, font, new PointF(clipRect.Left + idealWidth, clipRect.Top + 2), ZuColor.Black);
            }
         }
         /*Draw Transform KeyFrames*/
         if (this.KeyFrames != null && this.KeyFrames.Count > 0)
         {
            int circleDia = 4;
            foreach (TransformationKeyFrame k in this.KeyFrames)
            {
               // Draws a radius-4 dot centred in each keyframe's frame cell, at its ClipFrameIndex
               // plus the clip start.
               if (k.ClipFrameIndex <= this.EndFrameIndx)
               {
                  double xloc = ((double)(k.ClipFrameIndex + this.StartFrameIndex) * frameWidth) + ((double)frameWidth / 2.0);
                  g.FillCircle(ZuColor.Red, new RectangleF(xloc - circleDia, topOfTrack + height / 2.0 - circleDia, circleDia * 2, circleDia * 2));

               }
            }
         }

      }
      /// <summary>
      /// Converts the visible window to clip-relative positions. Example: a clip at 100 to 130 and
      /// a window of 110 to 200 give positions 10 to 30. Image clips draw one cell per frame; video
      /// clips draw one block.
      /// </summary>
      internal void DrawFramesTimeline(BrataTiaContext g, double clipStartY, double height, double frameWidth, int FirstVisibleIndx, int LastVisibleIndx)
      {

         // This local hides the startIndex property for the rest of the method.
         int startIndex = Math.Max(this.StartFrameIndex, FirstVisibleIndx) - this.StartFrameIndex;
         int endIndex = Math.Min(this.EndFrameIndx, LastVisibleIndx) - this.StartFrameIndex;

         if (this.videoSource == null)
         {
            for (int i = startIndex; i < endIndex; i++)
            {
               double loc = (i + StartFrameIndex) * frameWidth;
               RectangleF frame = new RectangleF(loc, clipStartY, frameWidth, height);
               AnimationFrame curFrame = VisibleFrames[i];
               if (curFrame.Selected == true)
               {
                  g.FillRectangle(ZuColor.Yellow, new RectangleF(frame.Left + 1, frame.Top + 1, frame.Width, frame.Height));
               }
               else
               {
                  g.FillRectangle(ZuColor.Blue, new RectangleF(frame.Left + 1, frame.Top + 1, frame.Width, frame.Height));
               }

               frame.Inflate(-3, -3);
               ZuImage img = projectReference.GetThumbnailImage(curFrame);
               if (img != null && img.isValid)
               {
                  try
                  {
                     g.DrawImage(img, frame, true, true);
                     img.Dispose();

                  }
                  catch (Exception e)
                  {
                     ErrorLog.LogError(e, "Drawing thumbnail");
                  }
               }
               // Frames still loading or locked get the processing image drawn over their
               // thumbnail.
               if (curFrame.LoadingImageDataAsync || curFrame.LockedImageAccess)
               {
                  g.DrawImage(LocalizeTools.ProcessingFrame, frame, true, true);

               }
               g.StrokeRectangle(ZuColor.Black, 1, frame);
            }
         }
         else
         {
            double loc = (startIndex + StartFrameIndex) * frameWidth;

            RectangleF frame = new RectangleF(loc, clipStartY, (endIndex - startIndex) * frameWidth, height);
            if (this.Selected)
            {
               g.FillRectangle(ZuColor.Yellow, new RectangleF(frame.Left + 1, frame.Top + 1, frame.Width, frame.Height));
            }
            else
            {
               using (ZuColor BlueTransparency = ZuColor.FromARGB((byte)(50), (byte)(0), (byte)(0), (byte)(255)))
               {
                  g.FillRectangle(BlueTransparency, new RectangleF(frame.Left + 1, frame.Top + 1, frame.Width, frame.Height));
               }
            }
            g.StrokeRectangle(ZuColor.Black, 1, frame);
         }
      }

      /// <summary>
      /// Draws grab handles at both ends, then the fade handles.
      /// </summary>
      internal void DrawGrabRect(BrataTiaContext g, double topOfTrack, double height)
      {
         base.DrawGrabRect(g, topOfTrack, height, TimelineObjectEnd.Left, GrabArrowDirection.Both);
         base.DrawGrabRect(g, topOfTrack, height, TimelineObjectEnd.Right, GrabArrowDirection.Both);
         DrawFadeGrabRects(g, topOfTrack, height);

      }
      internal void DrawClipEndBars(BrataTiaContext g, double topOfTrack, double height)
      {
         using (ZuColor BlackTransparency = ZuColor.FromARGB((0.8f), (0.0), (0.0), (0.0)))
         {

            g.FillRectangle(BlackTransparency, EndBarRect(topOfTrack, height));
            g.FillRectangle(BlackTransparency, StartBarRect(topOfTrack, height));
         }
      }
      /// <summary>
      /// The fade-in ramps from 0 at the clip start to 1 after fadeInFrameCount frames, and the
      /// fade-out mirrors it towards the end. Fade-in wins where both apply. Example: a fade-in of
      /// 10 at 4 frames in gives 0.4, and a transparency of 0.5 makes it 0.2. The result is clamped
      /// to 0..1.
      /// </summary>
      internal double GetFrameTransparencyValue(int filmIndx)
      {
         int diffFromStart = filmIndx - this.StartFrameIndex;
         int diffFromEnd = this.EndFrameIndx - filmIndx;
         double transparencyVal = 1;

         if (this.FadeIn && (this.FadeInMode == FadeMode.Transparent) && diffFromStart <= this.fadeInFrameCount)
         {
            transparencyVal = 1 - (double)(this.fadeInFrameCount - diffFromStart) / (double)this.fadeInFrameCount;
         }
         else if (this.FadeOut && (this.FadeOutMode == FadeMode.Transparent) && diffFromEnd <= this.fadeOutFrameCount)
         {
            transparencyVal = 1 - (double)(this.fadeOutFrameCount - diffFromEnd) / (double)this.fadeOutFrameCount;
         }
         transparencyVal = transparencyVal * this.transparency;
         if (transparencyVal > 1.0)
         {
            transparencyVal = 1.0;
         }
         else if (transparencyVal < 0.0)
         {
            transparencyVal = 0.0;
         }
         return transparencyVal;
      }
      /// <summary>
      /// The fade-in runs from the clip start to the given frame, never below 0. Example: a start
      /// of 100 and a current frame of 112 give 12.
      /// </summary>
      internal void UpdateClipFadeIn(int currentIndx)
      {
         this.fadeInFrameCount = currentIndx - this.StartFrameIndex;
         if (this.fadeInFrameCount < 0)
         {
            this.fadeInFrameCount = 0;
         }
      }

      /// <summary>
      /// The fade-out runs from the given frame to the exclusive end, never below 0.
      /// </summary>
      internal void UpdateClipFadeOut(int currentIndx)
      {
         this.fadeOutFrameCount = this.EndFrameIndx - currentIndx;
         if (this.fadeOutFrameCount < 0)
         {
            this.fadeOutFrameCount = 0;
         }
      }
      internal bool AreAnyFramesSelected()
      {
         foreach (AnimationFrame f in this.VisibleFrames)
         {
            if (f.Selected) return true;
         }
         return false;
      }

      internal int GetNumberFramesSelected()
      {
         int output = 0;
         foreach (AnimationFrame f in this.VisibleFrames)
         {
            if (f != null && f.Selected)
            {
               output++;
            }
         }
         return output;
      }
      /// <summary>
      /// Gives every frame in the list the same background info and the first visible frame's image
      /// id, after making that frame's image its own. Each frame's thumbnail is requested and the
      /// result discarded.
      /// </summary>
      public void SetBackgroundInfo(AutoGenerateInformation bkgInfo)
      {
         if (FirstVisibleFrame.CapturedImageIsCopy)
         {
            FirstVisibleFrame.ConvertToNonCopy();
         }
         foreach (AnimationFrame frame in FullFrameList)
         {
            frame.BackgroundInfo = bkgInfo;
            frame.ImageID = FirstVisibleFrame.ImageID;
            projectReference.GetThumbnailImage(frame);
         }
      }

      /// <summary>
      /// Null for a clip with no visible frames.
      /// </summary>
      public AutoGenerateInformation GetFirstFrameAutoGenInfo()
      {
         if (VisibleFrames.Length > 0)
         {
            return VisibleFrames[0].BackgroundInfo;
         }
         return null;
      }
      public void UpdateFirstFrameAutoGenerateInformation()
      {
         if (VisibleFrames.Length > 0)
         {
            VisibleFrames[0].RefreshAutoGenerateFrame();
         }
      }
      #endregion DispatcherRender

      /// <summary>
      /// Clear memory cache - just clear, not set to null, because could be used for other clips at auto background fill is in progress
      /// </summary>
      public void ClearMemoryCaches()
      {
         foreach (AnimationFrame frame in FullFrameList)
         {
            frame.ClearImageCaches();
            frame.ClearCapturedImageCache();
         }
         ClearDerivedVideoThumbnail();

      }
      /// <summary>
      /// Scans every frame in the list, trimmed and hidden ones included.
      /// </summary>
      public bool AreAnyFramesCurrentlySavingImages()
      {
         bool savingCaptures = false;
         foreach (AnimationFrame frame in FullFrameList)
         {
            savingCaptures = savingCaptures || frame.CurrentlySavingImage;
         }

         return savingCaptures;
      }
      /// <summary>
      /// Searches all frames, trimmed and hidden ones included; returns null when not found.
      /// </summary>
      public AnimationFrame GetFrameByID(int frameID)
      {

         foreach (AnimationFrame frame in FullFrameList)
         {
            if (frame.FrameID == frameID)
            {
               return frame;
            }
         }
         return null;
      }

      /// <summary>
      /// Position among the visible frames, or -1 when the id is not visible.
      /// </summary>
      public int GetVisibleFrameClipIndexFromID(int frameID)
      {
         int frameIndexCounter = 0;
         int result = -1;
         foreach (AnimationFrame frame in VisibleFrames)
         {
            if (frame.FrameID == frameID)
            {
               result = frameIndexCounter;
               break;
            }
            frameIndexCounter++;
         }

         return result;
      }

      internal void LockImageAccessToCapturedImages()
      {
         foreach (AnimationFrame frame in VisibleFrames)
         {
            frame.LockEditImageAccess();
         }
      }

      /// <summary>
      /// A negative id means no image, so nothing is added; matches are appended to the caller's
      /// list.
      /// </summary>
      internal void GetFramesWithImageID(int imageID, Zu3DProject.ImageType imgType, ref List<AnimationFrame> result)
      {
         if (imageID < 0)
         {
            return;
         }
         foreach (AnimationFrame frame in FullFrameList)
         {
            if (frame.GetImageID(imgType) == imageID)
            {
               result.Add(frame);
            }
         }
      }

      internal void GetFramesWithDrawingID(int drawingImageID, ref List<AnimationFrame> result)
      {
         if (drawingImageID < 0)
         {
            return;
         }
         foreach (AnimationFrame frame in FullFrameList)
         {
            if (frame.DrawingImageID == drawingImageID)
            {
               result.Add(frame);
            }
         }
      }

      /// <summary>
      /// True for an empty clip, since no frame can fail the test.
      /// </summary>
      internal bool HasOnlyDrawingImages
      {
         get
         {
            bool result = true;
            foreach (AnimationFrame frame in this.FullFrameList)
            {
               result = result && frame.HasDrawingImage;
            }
            return result;
         }
      }

      internal int ValidFullCapturedImagesCount
      {
         get
         {
            int output = 0;
            foreach (AnimationFrame frame in FullFrameList)
            {
               if (frame.CachedFullCapturedImageIsNotNull)
               {
                  output++;
               }
            }
            return output;
         }
      }
      /// <summary>
      /// Only Transparent mode is handled in GetFrameTransparencyValue; the other modes leave the
      /// ramp out there.
      /// </summary>
      internal enum FadeMode { Transparent, Colour, PreviousClip }
      public enum KeyFrameTweenType { Linear, Quad }
      /// <summary>
      /// Represents the movement, scale,  and rotation at one particular 
      /// part of a clip that is animated (has keyframes)
      /// </summary>
      public class TransformationKeyFrame
      {
         /// <summary>
         /// Index relative to the clip start, not to the timeline.
         /// </summary>
         private ZuMatrixData transformData;
         private int clipFrameIndex;
         private KeyFrameTweenType tweenType;

         /// <summary>
         /// Shares the same ZuMatrixData object as the source keyframe.
         /// </summary>
         public TransformationKeyFrame(TransformationKeyFrame copy)
         {
            this.clipFrameIndex = copy.clipFrameIndex;
            this.tweenType = copy.tweenType;
            this.transformData = copy.transformData;
         }
         /// <summary>
         /// A keyframe at clip index 0 with a new transform and Linear tween.
         /// </summary>
         public TransformationKeyFrame()
         {
            transformData = new ZuMatrixData();
            clipFrameIndex = 0;
            tweenType = KeyFrameTweenType.Linear;
         }
         /// <summary>
         /// Defaults to Linear, whereas AddKeyFrame defaults to Quad.
         /// </summary>
         public  TransformationKeyFrame(ZuMatrixData data, int clipIndx, KeyFrameTweenType tween = KeyFrameTweenType.Linear)
         {
            transformData = data;
            clipFrameIndex = clipIndx;
            tweenType = tween;
         }
         public ZuMatrixData TransformData
         {
            get { return transformData; }
            set { this.transformData = value; }
         }
         public int ClipFrameIndex
         {
            get { return clipFrameIndex; }
            set { clipFrameIndex = value; }
         }
         public KeyFrameTweenType TweenType
         {
            get { return tweenType; }
            set { this.tweenType = value; }
         }

      }
        #endregion OuterInterface
   }
}
