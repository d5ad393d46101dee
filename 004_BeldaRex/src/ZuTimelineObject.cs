/*
 * Models timeline items for an editor: per-track sound settings, the state of a fade being
 * dragged, and an abstract base for clips placed on the timeline. The base class holds a selection
 * flag, fade flags and frame counts, and an optional group that shares selection and moves. It
 * derives fade, trim and grab rectangles from the project's frame width and frame edges, and it
 * draws fade triangles and grab handles. Group moves go through a shared set of processed group
 * IDs on ZuTimelineObjectController, so each group is shifted once per pass even when several
 * members ask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BrataTia;
using Newtonsoft.Json;

namespace BeldaRex
{
    /// <summary>
    /// Json.NET writes only the members marked JsonProperty. The SerializationInfo constructor and
    /// GetObjectData use the keys "SoundTrackID", "Height" and "Muted", and "Height" carries the
    /// zoomed-in height.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    class ZuSoundTrack
    {
        [JsonProperty]
        public bool Muted;
        /// <summary>
        /// Only the zoomed-in height is stored, and the zoomed-out height is derived from it on
        /// every read.
        /// </summary>
        [JsonProperty]
        int zoomedin_height = DefaultHeight;

        /// <summary>
        /// The factor is static, so it applies to every track at once. At 1 both zoom states report
        /// the same height.
        /// </summary>
        internal static double ZoomedOutPercentageChange = 1;
        /// <summary>
        /// When zoomed out, the stored height is scaled and truncated. With a factor of 0.5, a
        /// height of 49 reads as (int)24.5 = 24.
        /// </summary>
        internal int GetHeight(TimeLineState timelineState)
        {
            if (timelineState == TimeLineState.ZoomedIn)
            {
                return zoomedin_height;
            }
            else
            {
                return (int)(zoomedin_height * ZoomedOutPercentageChange);
            }
        }
        /// <summary>
        /// Zoomed-out input is converted back to a zoomed-in height. With a factor of 0.5, setting
        /// 24 stores 48, so a 49 read as 24 and written back becomes 48.
        /// </summary>
        internal void SetHeight(int value, TimeLineState timelineState)
        {
            if (timelineState == TimeLineState.ZoomedIn)
            {
                zoomedin_height = value;
            }
            else
            {
                zoomedin_height = (int)(value / ZoomedOutPercentageChange);
            }
        }

        [JsonProperty]
        internal int SoundTrackID;
        /// <summary>
        /// The field initializer reads this value at construction, so changing it affects only
        /// tracks created afterwards.
        /// </summary>
        public static int DefaultHeight=49;
        public ZuSoundTrack(int id)
        {
            SoundTrackID=id;
        }
        /// <summary>
        /// Reads the same three keys that GetObjectData writes, so the two must keep matching names
        /// and types.
        /// </summary>
        private ZuSoundTrack(SerializationInfo info, StreamingContext ctxt)
        {
            SoundTrackID = (int)info.GetValue("SoundTrackID", typeof(int));
            zoomedin_height = (int)info.GetValue("Height", typeof(int));
            Muted = (bool)info.GetValue("Muted", typeof(bool));
        }
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("SoundTrackID", SoundTrackID);
            info.AddValue("Height", zoomedin_height);
            info.AddValue("Muted", Muted);
        }
    }

    /// <summary>
    /// Pairs the drag state for an object's fade-in and fade-out. Both start as null until
    /// assigned.
    /// </summary>
    class FadeDrag
    {
        internal FadeDragInformation FadeInObject;
        internal FadeDragInformation FadeOutObject;

        public FadeDrag()
        {
        }
    }

    class FadeDragInformation
    {
        internal TimelineTrackType TrackType;
        internal int startFrmIndx;
        internal int lengthInFrames;
        internal int trackIndx;
        internal Guid objectId;
        /// <summary>
        /// Starts a fade drag with a 12-frame fade, clamped to one frame less than the object. An
        /// 8-frame object gets 7, so a fade-out then starts at EndFrameIndx - 7. A direction other
        /// than FadeIn or FadeOut leaves startFrmIndx at 0.
        /// </summary>
        public FadeDragInformation(TimelineTrackType trackType, ZuTimelineObject timelineObject, int trackIndx, FadeDirection direction)
        {
            TrackType = trackType;
            lengthInFrames = 12;
            if (lengthInFrames >= timelineObject.LengthInFrames)
            {
                lengthInFrames = timelineObject.LengthInFrames - 1;
            }
            if (direction == FadeDirection.FadeIn)
            {
                startFrmIndx = timelineObject.StartFrameIndex;
            }
            else if (direction == FadeDirection.FadeOut)
            {
                startFrmIndx = timelineObject.EndFrameIndx - lengthInFrames;
            }
            this.trackIndx = trackIndx;
            objectId = timelineObject.ID;

        }

    }

    /// <summary>
    /// Subclasses supply the ID, the frame range and the project. Frame ranges run from
    /// StartFrameIndex up to but not including EndFrameIndx, which OverlapsFrameIndex relies on.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ZuTimelineObject
    {
        /// <summary>
        /// ZuTimelineObjectGroup.Add resets both IDs to Empty whenever the object joins a group. Of
        /// the two, only tmpTimelineObjectGroupID is serialized, while the live group reference is
        /// not.
        /// </summary>
        internal Guid exTimelineObjectGroupID = Guid.Empty;
        [JsonProperty]
        internal Guid tmpTimelineObjectGroupID = Guid.Empty;
        ZuTimelineObjectGroup timelineObjectGroup;

        /// <summary>
        /// This is internal so that a group can shift every member's start directly by a delta.
        /// </summary>
        [JsonProperty]
        internal int _startIndex;
        private bool selected = false;
        /// <summary>
        /// The counts are kept even while a fade is switched off. The public getters report 0 in
        /// that case, but the rectangle methods use these raw counts.
        /// </summary>
        [JsonProperty]
        protected int fadeOutFrameCount = 12;
        [JsonProperty]
        protected int fadeInFrameCount = 12;
        [JsonProperty]
        bool _fadeIn;
        [JsonProperty]
        bool _fadeOut;
        /// <summary>
        /// These UI flags are public and not serialized, so they reset to false when an object is
        /// loaded from JSON.
        /// </summary>
        public bool FadeInHighLighted = false;
        public bool FadeOutHighLighted = false;
        public bool FadeOutChanging = false;

        /// <summary>
        /// This is the grab margin in pixels. Grab rectangles span twice this width, centred on a
        /// fade boundary.
        /// </summary>
        protected static int FadeGrabWidth = 17;
        const int TRIM_GRAB_WIDTH = 24;

        public abstract Guid ID { get; }

        internal abstract int StartFrameIndex { get; }
        internal abstract int LengthInFrames { get; }
        internal abstract int EndFrameIndx { get; }
        internal abstract Zu3DProject projectReference { get; }

        internal ZuTimelineObjectGroup TimelineObjectGroup { get { return timelineObjectGroup; } }
        /// <summary>
        /// Objects without a group never match, not even each other, because an Empty ID is
        /// excluded before the comparison.
        /// </summary>
        internal bool InSameTimelineObjectGroup(ZuTimelineObject obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this.TimelineObjectGroupID == Guid.Empty || obj.TimelineObjectGroupID == Guid.Empty)
            {
                return false;
            }
            return this.TimelineObjectGroupID==obj.TimelineObjectGroupID;
        }
        /// <summary>
        /// Derived from the live group reference, so it becomes Empty as soon as the object is
        /// removed or the reference is cleared.
        /// </summary>
        internal Guid TimelineObjectGroupID
        {
            get
            {
                if (timelineObjectGroup != null)
                {
                    return timelineObjectGroup.ID;
                }
                return Guid.Empty;
            }
        }
        /// <summary>
        /// Drops only this object's reference. The group's list still contains the object, unlike
        /// RemoveFromGroup, which updates both sides.
        /// </summary>
        internal void ClearGroupReference()
        {
            timelineObjectGroup = null;
        }
        /// <summary>
        /// Returns false when the object is ungrouped, or when its group was already shifted during
        /// the current pass.
        /// </summary>
        internal bool UpdateAllGroupObjectPosition(int startIndexDelta)
        {
            if (timelineObjectGroup != null)
            {
                return timelineObjectGroup.UpdateAllGroupObjectPosition(startIndexDelta);
            }
            return false;
        }
        internal void RemoveFromGroup()
        {
            if (timelineObjectGroup != null)
            {
                timelineObjectGroup.Remove(this);
            }
        }
        /// <summary>
        /// The group keeps its member list and each member's back-reference in step through Add and
        /// Remove. Add does not detach an object from an earlier group, so CopyGroupInformation
        /// removes it first.
        /// </summary>
        internal class ZuTimelineObjectGroup
        {
            [JsonProperty]
            Guid id;
            [JsonProperty]
            List<ZuTimelineObject> list;

            public Guid ID { get { return id; } }

            public ZuTimelineObjectGroup()
            {
                id = Guid.NewGuid();
                list = new List<ZuTimelineObject>();
            }
            /// <summary>
            /// Recreates a group under a known ID rather than generating a new one.
            /// </summary>
            public ZuTimelineObjectGroup(Guid existingID)
            {
                id = existingID;
                list = new List<ZuTimelineObject>();
            }
            public void Add(ZuTimelineObject to)
            {
                list.Add(to);
                to.timelineObjectGroup = this;
                to.exTimelineObjectGroupID = Guid.Empty;
                to.tmpTimelineObjectGroupID = Guid.Empty;
            }

            public void Remove(ZuTimelineObject to)
            {
                list.Remove(to);
                to.timelineObjectGroup = null;
            }
            /// <summary>
            /// Writes the private field rather than the Selected setter, so selecting a member does
            /// not call back into SelectGroup for every member again.
            /// </summary>
            public void SelectGroup(bool select)
            {
                foreach (var obj in list)
                {
                    obj.selected = select;
                }
            }

            /// <summary>
            /// The processed-ID set makes one call per group count. For a group of three with delta
            /// 5, the first member's call moves all three by 5 and returns true, and the other two
            /// members' calls return false. The set must be cleared by the controller before the
            /// next pass, or later moves will be skipped.
            /// </summary>
            internal bool UpdateAllGroupObjectPosition(int startIndexDelta)
            {
                if (ZuTimelineObjectController.tmpProcessedGroups.Contains(this.ID))
                {
                    return false;
                }
                ZuTimelineObjectController.tmpProcessedGroups.Add(this.ID);
                foreach (var timlineObj in list)
                {
                    timlineObj._startIndex += startIndexDelta;
                }
                return true;
            }

            internal bool Contains(ZuTimelineObject to)
            {
                return list.Contains(to);
            }

            /// <summary>
            /// Collects the group's sounds that share the clip's start or end frame. For a clip
            /// spanning 10 to 40, sounds spanning 10 to 25 and 15 to 40 are included, but one
            /// spanning 12 to 30 is not.
            /// </summary>
            internal List<ZuSound> SyncedSounds(ZuVideoClip clip)
            {
                List<ZuSound> soundList = new List<ZuSound>();
                foreach (var timlineObj in list)
                {
                    if (timlineObj is ZuSound)
                    {
                        if (timlineObj.StartFrameIndex == clip.StartFrameIndex || timlineObj.EndFrameIndx == clip.EndFrameIndx)
                        {
                            soundList.Add(timlineObj as ZuSound);
                        }
                    }
                }
                return soundList;
            }
        }

        /// <summary>
        /// Setting the value also applies it to every member of the group, including this object
        /// itself.
        /// </summary>
        public virtual bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                if (timelineObjectGroup != null)
                {
                    timelineObjectGroup.SelectGroup(value);
                }
            }
        }
        public virtual bool FadeIn 
        {
            get
            {
                return _fadeIn;
            }
            set
            {
                _fadeIn = value;

            }
        }
        public virtual bool FadeOut 
        {
            get
            {
                return _fadeOut;
            }
            set
            {
                _fadeOut=value;
            }
        }
        /// <summary>
        /// Setting a count of 0 switches the fade-out off. The fade-in setter does not do this, and
        /// ClearZeroLengthFades covers both directions.
        /// </summary>
        public int FadeOutFrameCount 
        {
            get
            {
                if (FadeOut)
                {
                    return fadeOutFrameCount;
                }
                return 0;
            }
            set
            {
                fadeOutFrameCount = value;
                if (fadeOutFrameCount == 0)
                {
                    FadeOut = false;
                }
            }
        }
        public int FadeInFrameCount
        {
            get
            {
                if (FadeIn)
                {
                    return fadeInFrameCount;
                }
                return 0;
            }
            set
            {
                fadeInFrameCount = value;
            }
        }
        /// <summary>
        /// The end is exclusive. For start 10 and end 20, frame 10 returns true and frame 20
        /// returns false.
        /// </summary>
        internal bool OverlapsFrameIndex(int filmIndex)
        {
            if (StartFrameIndex <= filmIndex && EndFrameIndx > filmIndex)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Copies the raw counts rather than the getters, so a count survives even when the
        /// source's fade flag is off.
        /// </summary>
        internal void CopyFadeInformation(ZuTimelineObject sourceObject)
        {
            this.FadeIn=sourceObject.FadeIn;
            this.FadeOut=sourceObject.FadeOut;
            this.fadeInFrameCount=sourceObject.fadeInFrameCount;
            this.fadeOutFrameCount = sourceObject.fadeOutFrameCount;
        }
        internal void CopyGroupInformation(ZuTimelineObject sourceObject)
        {
            // This leaves any previous group and joins the source's group, so group moves and
            // selection reach this object too.
            RemoveFromGroup();
            if (sourceObject.timelineObjectGroup != null)
            {
                sourceObject.timelineObjectGroup.Add(this);
            }
        }
        /// <summary>
        /// Starts at the left edge of the first frame and spans fadeInFrameCount frames, whether or
        /// not the fade-in is enabled.
        /// </summary>
        internal RectangleF FadeInRect(double topOfTrack, double height)
        {
            double fadeWidth = projectReference.FrameWidth * fadeInFrameCount;
            return new RectangleF(projectReference.FrameLeftEdge(this.StartFrameIndex), topOfTrack, fadeWidth, height);
        }
        /// <summary>
        /// Widened to the right by the grab margin, so hovering just past the fade's end still
        /// counts.
        /// </summary>
        public RectangleF FadeInHoverRect(double topOfTrack, double height)
        {
            RectangleF r = FadeInRect(topOfTrack, height);
            return new RectangleF(r.Left, r.Y, r.Width + FadeGrabWidth, r.Height);
        }
        /// <summary>
        /// Centred on the boundary where the fade ends. With FrameWidth 4, start 10 and 12 fade
        /// frames, the boundary is at 88, giving x = 71 and a width of 34, which covers 71 to 105.
        /// This uses start × FrameWidth rather than FrameLeftEdge.
        /// </summary>
        internal RectangleF FadeInGrabRect(double topOfTrack, double height)
        {
            return new RectangleF((this.StartFrameIndex + fadeInFrameCount) * projectReference.FrameWidth - FadeGrabWidth, topOfTrack, FadeGrabWidth * 2, height);

        }
        /// <summary>
        /// Centred on the boundary where the fade-out begins, namely EndFrameIndx minus the
        /// fade-out count, in frames times FrameWidth.
        /// </summary>
        internal RectangleF FadeOutGrabRect(double topOfTrack, double height)
        {
            return new RectangleF((this.EndFrameIndx - fadeOutFrameCount) * projectReference.FrameWidth - FadeGrabWidth, topOfTrack, FadeGrabWidth * 2, height);
        }

        /// <summary>
        /// Shifts the rectangle by the given offsets so it can be used in another coordinate space.
        /// </summary>
        public RectangleF FadeInInvalidateRectOffset(int XOffset, int YOffset, double topOfTrack, double height)
        {
            var r =  FadeInInvalidateRect(topOfTrack, height);
            r.Offset(XOffset, YOffset);
            return r;
        }

        /// <summary>
        /// Truncates to whole units and adds 30 to the width, so the repainted area covers more
        /// than the hover area on the right.
        /// </summary>
        public RectangleF FadeInInvalidateRect(double topOfTrack, double height)
        {
            RectangleF r = FadeInHoverRect(topOfTrack, height );
            var r2=new RectangleF((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
            r2.Width+=30;
            return r2;
        }
        /// <summary>
        /// Ends at the left edge of EndFrameIndx and extends left by fadeOutFrameCount frames.
        /// </summary>
        internal RectangleF FadeOutRect(double topOfTrack, double height)
        {
            double fadeWidth = projectReference.FrameWidth * fadeOutFrameCount;
            return new RectangleF(projectReference.FrameLeftEdge(this.EndFrameIndx) - fadeWidth, topOfTrack, fadeWidth, height);
        }
        /// <summary>
        /// Widened to the left by the grab margin, the mirror image of FadeInHoverRect.
        /// </summary>
        public RectangleF FadeOutHoverRect(double topOfTrack, double height)
        {
            var r = FadeOutRect(topOfTrack, height);
            return new RectangleF(r.Left-FadeGrabWidth, r.Y, r.Width + FadeGrabWidth, r.Height);
        }

        public RectangleF FadeOutInvalidateRectOffset(int XOffset, int YOffset, double topOfTrack, double height)
        {
            RectangleF r = FadeOutInvalidateRect(topOfTrack, height);
            r.Offset(XOffset, YOffset);
            return r;
        }
        /// <summary>
        /// Truncates to whole units, then adds 30 to the width on the right, just as
        /// FadeInInvalidateRect does.
        /// </summary>
        public RectangleF FadeOutInvalidateRect(double topOfTrack, double height)
        {
            RectangleF r = FadeOutHoverRect(topOfTrack, height);
            var r2 = new RectangleF((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
            r2.Width += 30;
            return r2;
        }
        /// <summary>
        /// Centred on the start edge. Integer division gives 12 pixels on each side of the 24-pixel
        /// width.
        /// </summary>
        internal RectangleF TrimStartGrabRect(double topOfTrack, double height)
        {
            return new RectangleF(projectReference.FrameLeftEdge(this.StartFrameIndex) - TRIM_GRAB_WIDTH / 2,topOfTrack, TRIM_GRAB_WIDTH, height);

        }
        /// <summary>
        /// Centred on the left edge of EndFrameIndx, which is the first frame after the object.
        /// </summary>
        internal RectangleF TrimEndGrabRect(double topOfTrack, double height)
        {
            return new RectangleF(projectReference.FrameLeftEdge(this.EndFrameIndx) - TRIM_GRAB_WIDTH / 2, topOfTrack, TRIM_GRAB_WIDTH, height);

        }
        internal enum GrabArrowDirection
        {
            Left,
            Right,
            Both
        }

        internal enum TimelineObjectEnd
        {
            Left,
            Right
        }

        /// <summary>
        /// Fills the chosen trim handle with half-transparent red, then stacks two arrow images,
        /// centred, inside it. A direction of Left or Right draws the same arrow twice.
        /// </summary>
        internal virtual void DrawGrabRect(BrataTiaContext g, double topOfTrack, double height, TimelineObjectEnd objectEnd, GrabArrowDirection direction)
        {
            RectangleF r = RectangleF.Empty;
            switch (objectEnd)
            {
                case TimelineObjectEnd.Left:

                    r = TrimStartGrabRect(topOfTrack, height);

                    break;

                case TimelineObjectEnd.Right:
                    r = TrimEndGrabRect(topOfTrack, height);
                    break;
            }
            const float grabRectMarginRatio = .1f;
            // Shrinks the handle by 10% of the track height at the top and at the bottom. A height
            // of 50 leaves 40.
            r.Inflate(0, -(height*grabRectMarginRatio));
            using (ZuColor c = ZuColor.FromARGB(.5, 1.0, 0, 0))
            {
                g.FillRectangle(c, r);
            }

            ZuImage leftImage = null;
            ZuImage rightImage = null;
            switch (direction)
            {
                case GrabArrowDirection.Left:
                    leftImage=rightImage=LocalizeTools.ClipTrimLeft;
                    break;
                case GrabArrowDirection.Right:
                    leftImage = rightImage = LocalizeTools.ClipTrimRight;
                    break;
                case GrabArrowDirection.Both:
                    leftImage = LocalizeTools.ClipTrimLeft;
                    rightImage = LocalizeTools.ClipTrimRight;
                    break;
            }
            if(leftImage!= null && rightImage!= null)
            {
                var leftImageSize = (SizeF)leftImage.Size;
                // The pair of images is centred as a block twice an image's height, and the second
                // image is placed directly below the first.
                var leftRect= new RectangleF(r.X + (r.Width - leftImageSize.Width) / 2, r.Y + (r.Height - leftImageSize.Height*2) / 2, leftImageSize.Width, leftImageSize.Height);
                var rightRect = new RectangleF(leftRect.X, leftRect.Bottom, leftImageSize.Width, leftImageSize.Height);
                g.DrawImage(leftImage, leftRect, true, true);
                g.DrawImage(rightImage, rightRect, true, true);
            }
        }

        /// <summary>
        /// Draws a yellow-backed double-arrow icon, centred on each enabled fade's grab rectangle.
        /// The image size is read only when at least one fade is on.
        /// </summary>
        internal void DrawFadeGrabRects(BrataTiaContext g, double topOfTrack, double height)
        {
            if (FadeIn || FadeOut)
            {
                var imageSize = (SizeF)LocalizeTools.DoubleArrows.Size;
                if (FadeIn)
                {
                    RectangleF fadeInGrabRect = FadeInGrabRect(topOfTrack, height);
                    RectangleF imageRect = new RectangleF(fadeInGrabRect.X + (fadeInGrabRect.Width - imageSize.Width) / 2, fadeInGrabRect.Y + (fadeInGrabRect.Height - imageSize.Height) / 2, imageSize.Width, imageSize.Height);
                    g.FillRectangle(ZuColor.Yellow, imageRect);
                    g.DrawImage(LocalizeTools.DoubleArrows, imageRect, true, true);

                }
                if (FadeOut)
                {
                    RectangleF fadeOutGrabRect = FadeOutGrabRect(topOfTrack, height);
                    RectangleF imageRect = new RectangleF(fadeOutGrabRect.X + (fadeOutGrabRect.Width - imageSize.Width) / 2, fadeOutGrabRect.Y + (fadeOutGrabRect.Height - imageSize.Height) / 2, imageSize.Width, imageSize.Height);
                    g.FillRectangle(ZuColor.Yellow, imageRect);
                    g.DrawImage(LocalizeTools.DoubleArrows, imageRect, true, true);

                }
            }
        }
        /// <summary>
        /// The triangle has a vertical edge at the fade start and a point at the top-right, sitting
        /// at the bottom of the track (fadeY = top + fullheight − fadeheight). A selected fade gets
        /// a red outline inset by 1 pixel and red fill at alpha 51. Otherwise it is filled with
        /// black at 0.2 alpha.
        /// </summary>
        internal static void DrawFadeIn(BrataTiaContext g, double frameWidth, double topOfTrack, double fullheight, double fadeheight, int fadeStartFrameIndx, int fadeFrameCount, bool selected)
        {
            double fadeX = (double)frameWidth * (int)fadeStartFrameIndx;
            double fadeWidth = (double)frameWidth * (int)fadeFrameCount;
            ZuColor fillColor;
            if (!selected)
            {
                fillColor = ZuColor.Yellow;
            }
            else
            {
                fillColor = ZuColor.Red;
            }
            PointF[] points = new PointF[3];
            double fadeY = topOfTrack + (fullheight - fadeheight);
            points[0] = new PointF(fadeX , fadeY);
            points[2] = new PointF(fadeX , fadeY + fadeheight);
            points[1] = new PointF(fadeX + fadeWidth, fadeY);
            if (selected)
            {
                RectangleF selectedRect = new RectangleF(fadeX, topOfTrack, fadeWidth, fullheight);
                selectedRect.Inflate(-1, -1);
                // After the inset, both sides must still be greater than 1 pixel before the
                // outline is stroked.
                if (selectedRect.Width > 1 && selectedRect.Height > 1)
                {
                    g.StrokeRectangle(ZuColor.Red, 1, selectedRect);

                }
                using (ZuColor c = ZuColor.FromARGB((byte)51, fillColor))
                {
                    g.FillPolygon(c, points);
                }
            }
            else
            {
                using (ZuColor c = ZuColor.FromARGB(.2, 0, 0, 0))
                {
                    g.FillPolygon(c, points);
                }
            }
        }
        /// <summary>
        /// This mirrors DrawFadeIn: the vertical edge is at the fade's end and the point is at the
        /// top-left where the fade begins. The outline is drawn only when the width exceeds 2
        /// before the 1-pixel inset.
        /// </summary>
        internal static void DrawFadeOut(BrataTiaContext g, double frameWidth, double topOfTrack, double fullheight, double fadeheight, int fadeStartFrameIndx, int fadeFrameCount, bool selected)
        {
            double fadeX = (double)frameWidth * (int)fadeStartFrameIndx;
            double fadeWidth = (double)frameWidth * (int)fadeFrameCount;
            PointF[] points = new PointF[3];
            double fadeY = topOfTrack + (fullheight - fadeheight);

            points[0] = new PointF(fadeX + fadeWidth, fadeY);
            points[2] = new PointF(fadeX + fadeWidth, fadeY + fadeheight);
            points[1] = new PointF(fadeX , fadeY );

            ZuColor fillColor;
            if (!selected)
            {
                fillColor = ZuColor.Yellow;
            }
            else
            {
                fillColor = ZuColor.Red;
            }
            if (selected)
            {
                RectangleF selectedRect = new RectangleF(fadeX, topOfTrack, fadeWidth, fullheight);
                if (selectedRect.Width > 2)
                {
                    selectedRect.Inflate(-1, -1);
                    g.StrokeRectangle(ZuColor.Red, 1, selectedRect);

                }
                using (ZuColor c = ZuColor.FromARGB((byte)51, fillColor))
                {
                    g.FillPolygon(c, points);
                }
            }
            else
            {
                using (ZuColor c = ZuColor.FromARGB(.2, 0, 0, 0))
                {
                    g.FillPolygon(c, points);
                }
            }
        }

        /// <summary>
        /// A value of -1 for frameWidth, strIndx or endIndx means the object's own value is used,
        /// so callers can draw fades at another position or scale. Each fade is drawn only when its
        /// frame span overlaps the visible index range.
        /// </summary>
        internal void DrawFades(BrataTiaContext g, int FirstVisibleIndx, int LastVisibleIndx, double TopOfTrack, double fadeHeight, double fullheight, double frameWidth = -1, int strIndx = -1, int endIndx = -1)
        {
            if(FadeIn==false && FadeOut == false)
            {
                return;
            }
            if (frameWidth == -1)
            {
                frameWidth = projectReference.FrameWidth;
            }
            if (strIndx == -1)
            {
                strIndx = this.StartFrameIndex;
            }
            if (endIndx == -1)
            {
                endIndx = EndFrameIndx;
            }
            // For a visible range of 100 to 200, an end of 105 and 12 fade-out frames, the check
            // is 105 ≥ 100 and 93 ≤ 200, so the fade-out is drawn.
            if (FadeOut & (endIndx >= FirstVisibleIndx && (endIndx - FadeOutFrameCount <= LastVisibleIndx)))
            {
                DrawFadeOut(g, frameWidth, TopOfTrack, fullheight, fadeHeight, endIndx - FadeOutFrameCount, FadeOutFrameCount, this.Selected);
            }
            if (FadeIn & ((strIndx + FadeInFrameCount) >= FirstVisibleIndx && (strIndx <= LastVisibleIndx)))
            {
                DrawFadeIn(g, frameWidth, TopOfTrack, fullheight, fadeHeight, strIndx, fadeInFrameCount, this.Selected);
            }

        }

        /// <summary>
        /// A fade with a stored count of 0 is switched off. This is virtual so subclasses can
        /// extend the cleanup.
        /// </summary>
        internal virtual void ClearZeroLengthFades()
        {
            if(fadeInFrameCount == 0)
            {
                FadeIn = false;
            }
            if(fadeOutFrameCount == 0)
            {
                FadeOut = false;
            }
        }
    }
}
