/*
 * Holds the clips of one timeline track and maps frame indexes to clips, using half-open ranges
 * from a clip's start up to its end index. Editing methods usually sort TrackClips, change one
 * clip through its own methods, and then call ShuffleClipsRight, ShuffleClipsBackwards or
 * ShuffleTouchingClipsLeft to move later clips, so that clips do not overlap and ripple edits
 * close their gaps. The same clip list drives mouse selection, fade dragging, drawing, and cueing
 * of video providers ahead of playback. Undo and Redo swap whole clip lists between TrackClips and
 * two stacks capped at maxUndos, so SaveStateForUndo must run before an edit that should be
 * undoable. Only the fields marked JsonProperty are serialized, and OnDeserializedMethod re-links
 * each clip to its track afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrataTia;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Size = BrataTia.Size;
using RectangleF = BrataTia.RectangleF;
using PointF = BrataTia.PointF;

namespace BeldaRex {
    // Video track contains the clips that we display and make up the whole background image.
    // When we are using videos we might have multiple video source videos on this track and
    // when we render them, we want to compose them into a single video for saving.
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuVideoTrack
    {
        /// <summary>
        /// Serialized clip list. Its order is not kept up to date by every edit, so methods that
        /// need neighbours or list position call Sort first, which uses ZuVideoClip's default
        /// comparer.
        /// </summary>
        [JsonProperty] 
        private List<ZuVideoClip> TrackClips = new List<ZuVideoClip>();
        /// <summary>
        /// Snapshots of earlier clip lists, with the newest at index 0. SaveStateForUndo disposes
        /// and trims entries past maxUndos. These lists are not serialized.
        /// </summary>
        private List<List<ZuVideoClip>> UndoCollections = new List<List<ZuVideoClip>>();
        /// <summary>
        /// Clip lists taken off the track by Undo, with the newest at index 0. SaveStateForRedo
        /// trims them to maxUndos without disposing them.
        /// </summary>
        private List<List<ZuVideoClip>> RedoCollections = new List<List<ZuVideoClip>>();
        /// <summary>
        /// A fresh Guid is made on construction, but deserialization and the copy constructor
        /// overwrite it, so a full copy shares its source's ID.
        /// </summary>
        [JsonProperty]
        private Guid videoTrackID = Guid.NewGuid();
        /// <summary>
        /// Height is stored only in zoomed-in units. GetHeight and SetHeight scale it by
        /// ZoomedOutPercentageChange for the zoomed-out view.
        /// </summary>
        [JsonProperty] 
        private int zoomedin_height = DefaultRowHeight;


        /// <summary>
        /// When set, DrawVideoTrack paints a translucent red band across the visible frames of the
        /// track.
        /// </summary>
        [JsonProperty] 
        private bool referenceOnly = false;

        /// <summary>
        /// Track-wide factor that GetFrameAtIndex multiplies into each clip's per-frame
        /// transparency.
        /// </summary>
        [JsonProperty] 
        private float transparency = 1.0f;
        // So we can parse it in track header view
        [JsonProperty] 
        private bool hidden = false;
        // We can delete a track so the track heights take the right offsets
        [JsonProperty] 
        private bool deleted = false;
        // We can denote this track as the video capture track
        [JsonProperty]
        internal bool IsVideoCaptureTrack = false;

        /// <summary>
        /// Anchor for shift-click frame range selection. It is updated only when a press selects a
        /// frame that was not selected before.
        /// </summary>
        public AnimationFrame lastFrameSelected;
        /// <summary>
        /// Anchor for shift-click clip range selection. The range runs from this clip's start frame
        /// to the pressed index.
        /// </summary>
        public ZuVideoClip lastClipSelected;
        /// <summary>
        /// Not serialized. It is set by the project constructor, the copy constructor or
        /// SetProjectReference, and it supplies frame widths, new frames and the timeline group
        /// table.
        /// </summary>
        internal Zu3DProject projectReference;

        /// <summary>
        /// Static, so all tracks share it. At 1.0 the zoomed-in and zoomed-out heights are equal.
        /// </summary>
        internal static double ZoomedOutPercentageChange = 1.0;
        internal static int DefaultRowHeight = 80;
        /// <summary>
        /// Caps both the undo stack and the redo stack.
        /// </summary>
        private int maxUndos = 10;

        /// <summary>
        /// Adds no clip, unlike the project constructor, so a track built this way starts with an
        /// empty clip list until TrackClips is filled.
        /// </summary>
        public ZuVideoTrack() {
        }

        /// <summary>
        /// Starts the track with one new clip whose parent is this track.
        /// </summary>
        public ZuVideoTrack(Zu3DProject projRef) {
            projectReference = projRef;
            if (TrackClips.Count == 0) {
                TrackClips.Add(new ZuVideoClip(this)); }}

        internal Guid VideoTrackID {
            get {
                return videoTrackID;
            }
        }

        /// <summary>
        /// The zoomed-out height is truncated. For example, a stored 80 with a factor of 0.5 gives
        /// 40.
        /// </summary>
        internal int GetHeight(TimeLineState timelineState) {
            if (timelineState == TimeLineState.ZoomedIn) {
                return zoomedin_height; }
            return (int)((double)zoomedin_height * ZoomedOutPercentageChange); }

        /// <summary>
        /// Inverse of GetHeight, and it truncates too. With a factor of 0.3, setting 25 zoomed-out
        /// stores 83, and GetHeight then returns 24, so a round trip can lose a pixel.
        /// </summary>
        internal void SetHeight(int value, TimeLineState timelineState) {
            if (timelineState == TimeLineState.ZoomedIn) {
                zoomedin_height = value; }
            else {
                zoomedin_height = (int)((double)value / ZoomedOutPercentageChange); }}


        public bool ReferenceOnly { get { return referenceOnly; } set { referenceOnly = value; } }
        public bool Hidden { get { return hidden; } set { hidden = value; } }
        public bool Deleted 
        { 
            get { return deleted; } 
            // Marking the track deleted also clears IsVideoCaptureTrack, so a deleted track does
            // not stay the capture track through this setter.
            set {
                deleted = value;
                if (deleted) {
                    IsVideoCaptureTrack = false;
                }
            }
        }
        // Last frame on track represents what the user see as the longest track.
        public int LastFrameIndx {
            // Uses the last clip in list order and subtracts one because EndFrameIndx is
            // exclusive. A last clip spanning 10 to 15 gives 14. An empty track gives -1.
            get {
               if (TrackClips.Count>0) {
                   return TrackClips[TrackClips.Count-1].EndFrameIndx-1;}
               return -1;}}
        public AnimationFrame LastVisibleFrame {
            // Taken from the last clip in list order. It is null when the track has no clips.
            get {
                if (TrackClips.Count>0) {
                    return TrackClips[TrackClips.Count-1].LastVisibleFrame; }
                return null; }}

        internal double Transparency {
            // Kept as a float in the field and stored by truncating the incoming double.
            get { return transparency; }
            set { transparency=(float)value; }}
        /// <summary>
        /// Removal leaves a gap: later clips are not shifted.
        /// </summary>
        internal void RemoveVideoClip(ZuVideoClip clip) { 
            if (TrackClips.Contains(clip)) {
                TrackClips.Remove(clip); }}
        /// <summary>
        /// Skips clips already present. It neither sorts nor shuffles, so the caller is responsible
        /// for ordering and overlaps.
        /// </summary>
        internal void AddVideoClip(ZuVideoClip clip) {
            if (!TrackClips.Contains(clip)) {
                TrackClips.Add(clip); }}

        /// <summary>
        /// Each selected clip reverses its own frames; clip positions are not touched here.
        /// </summary>
        internal void ReverseSelectedClips() {
            foreach(ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    clip.Reverse();}}}

        /// <summary>
        /// Selected clips are removed whole, and every later clip is pulled back by their length.
        /// Other clips drop only their selected frames, and clips starting after the clip's new end
        /// move back by the amount removed. For example, with clips 0-10 and 10-20, deleting 3
        /// frames from the first gives an end of 7, and the second clip moves to 7. The sort makes
        /// each shift land before later clips are visited. Removal waits until after the loop
        /// because changing the list during foreach would throw.
        /// </summary>
        internal void UserDeleteSelectedFrames() {
            TrackClips.Sort();
            List<ZuVideoClip> deleteClips = new List<ZuVideoClip>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (!clip.Selected) {
                    int amountDeleted = clip.UserDeleteSelectedFrames();
                    ShuffleClipsBackwards(clip.EndFrameIndx, amountDeleted);
                    if (clip.LengthInFrames == 0) {
                        deleteClips.Add(clip);}}
                else {
                    deleteClips.Add(clip);
                    ShuffleClipsBackwards(clip.StartFrameIndex, clip.LengthInFrames); }}
            foreach(ZuVideoClip clipToDelete in deleteClips) {
                TrackClips.Remove(clipToDelete); }}

        /// <summary>
        /// Without ripple, removed clips leave gaps. With ripple, each removed clip's length is
        /// taken off every clip starting after it, so with clips 0-10, 10-20 and 20-30 and the
        /// middle one selected, the last clip moves to 10.
        /// </summary>
        internal void UserDeleteSelectedClips(bool rippledelete) {
            if (rippledelete) {
                TrackClips.Sort(); }
            List<ZuVideoClip> deleteClips = new List<ZuVideoClip>();
            foreach(ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    deleteClips.Add(clip);
                    if (rippledelete) {
                        ShuffleClipsBackwards(clip.StartFrameIndex, clip.LengthInFrames); }}}
            foreach(ZuVideoClip clipToDelete in deleteClips) {
                TrackClips.Remove(clipToDelete); }}

        /// <summary>
        /// Works only when frmIndex lies in a gap. It measures the gap from the end of the clip
        /// before it to the start of the clip after it, and pulls the later clips back by that
        /// width. With clips 0-10 and 15-20 and frmIndex 12, the gap is 10 to 15, so the second
        /// clip moves to start at 10.
        /// </summary>
        internal void UserRippleDeleteEmptyClip(int frmIndex) {
            if (ClipFromIndex(frmIndex) != null) {
                return; }
            int startFrmIndx = 0;
            int endFrmIndx = -1;
            // Zero-length clips are dropped first so they cannot act as gap boundaries.
            RemoveZeroLengthClips();
            TrackClips.Sort();
            foreach (ZuVideoClip clip in TrackClips) {
                if ( clip.EndFrameIndx <= frmIndex) {
                    startFrmIndx = clip.EndFrameIndx; }
                if (clip.startIndex > frmIndex) {
                    endFrmIndx = clip.startIndex;
                    break; }}
            ShuffleClipsBackwards(startFrmIndx, endFrmIndx-startFrmIndx);}

        /// <summary>
        /// The clip lengthens itself to hold the frame, then clips from its old end onward are
        /// pushed so they start no earlier than its new end.
        /// </summary>
        internal void UserHoldFrame(int FrameIndx, int FrmCount) {
            ZuVideoClip clip = ClipFromIndex(FrameIndx);
            if (clip != null) {
                int origEndIndex = clip.EndFrameIndx;
                clip.UserHoldFrame(FrameIndx, FrmCount);
                ShuffleClipsRight(origEndIndex, clip.EndFrameIndx); }}


        /// <summary>
        /// ClipsOnly snapshots shallow clones of the clips. ClipsAndFrames snapshots deep clones
        /// that include the frames.
        /// </summary>
        internal enum UndoMode
        {
            ClipsOnly,
            ClipsAndFrames,
        }

        /// <summary>
        /// The clip removes the frame itself; no later clips are moved by this method.
        /// </summary>
        internal void UserDeleteFrame(int FrameIndx) {
            ZuVideoClip clip = ClipFromIndex(FrameIndx);
            if (clip != null) {
                clip.UserDeleteFame(FrameIndx); }}
        /// <summary>
        /// True only when the index is strictly inside the clip, excluding both its first and its
        /// last frame. For a clip spanning 10 to 15 (frames 10 to 14), this holds for 11, 12 and
        /// 13.
        /// </summary>
        internal bool ClipCanBeSplitAtIndx(int FrameIndx) {
            ZuVideoClip clip = ClipFromIndex(FrameIndx);
            if (clip != null && clip.startIndex < FrameIndx && clip.EndFrameIndx - 1 > FrameIndx) {
                return true; }
            return false;}


        /// <summary>
        /// The split-off clip has its title link cleared, so an associated title stays with the
        /// original clip. The sort then places the new clip by its start.
        /// </summary>
        internal void SplitClip(int FrameIndx) {
            ZuVideoClip clip = ClipFromIndex(FrameIndx);
            if (clip != null) {
                ZuVideoClip newClip = clip.SplitClip(FrameIndx);
                if (newClip != null) {
                    newClip.associatedTitleID = Guid.Empty;
                    TrackClips.Add(newClip); }
                TrackClips.Sort(); }}

        /// <summary>
        /// Collects the clips first and removes them afterwards, because removing inside foreach
        /// would throw.
        /// </summary>
        private void RemoveZeroLengthClips() {
            List<ZuVideoClip> removeClips = new List<ZuVideoClip>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.LengthInFrames==0) {
                    removeClips.Add(clip); }}
            foreach (ZuVideoClip removeClip in removeClips) {
                TrackClips.Remove(removeClip); }}

        internal bool IsClipAtIndexSelected(int frameIndx) {
            ZuVideoClip clip = ClipFromIndex(frameIndx);
            if (clip != null && clip.Selected) {
                return true; }
            return false; }

        /// <summary>
        /// Returns the first clip in list order whose half-open range contains the index, without
        /// needing a sorted list. It returns null when the index lies in a gap.
        /// </summary>
        internal ZuVideoClip ClipFromIndex(int frameIndx) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (frameIndx >= clip.StartFrameIndex 
                    && frameIndx < clip.EndFrameIndx) {
                    return clip; }}
            return null; }

        /// <summary>
        /// Needs TrackClips sorted. It returns the last clip that ends at or before the index,
        /// stopping at the first clip that ends after it. With clips 0-10 and 12-20, index 12 gives
        /// the first clip. It returns null if the first clip already ends after the index.
        /// </summary>
        internal ZuVideoClip FirstClipBeforeIndex(int frameIndx) {
            ZuVideoClip lastClip = null;
            foreach (ZuVideoClip clip in TrackClips) {
                if (frameIndx < clip.EndFrameIndx) {
                    break; }
                else {
                    lastClip = clip; }}
            return lastClip;}

        /// <summary>
        /// After a clip's end moves left, the clip that started exactly at the old end is moved to
        /// the new end, and the recursion does the same for the clip touching that one. A gap stops
        /// the chain. If an end moves from 20 to 17, a clip at 20-30 becomes 17-27, and a clip
        /// starting at 30 moves to 27.
        /// </summary>
        private void ShuffleTouchingClipsLeft(int oldEndOfMovedClip, int newEndOfMovedClip) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.startIndex == oldEndOfMovedClip) {
                    // The end is read before the start changes, so the recursion looks for a
                    // follower at this clip's old end.
                    int newEndClip = clip.EndFrameIndx;
                    clip.startIndex = newEndOfMovedClip;
                    ShuffleTouchingClipsLeft(newEndClip, clip.EndFrameIndx );
                    return; }}}

        /// <summary>
        /// Shifts only clips that start strictly after startIndx, so a clip starting exactly there
        /// stays put. A negative frameCount moves clips right instead.
        /// </summary>
        private void ShuffleClipsBackwards(int startIndx, int frameCount) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.startIndex>startIndx) {
                    clip.startIndex = clip.startIndex - frameCount; }}}

        /// <summary>
        /// Shuffle pushes later clips only as far as needed to clear the placed clip. Move shifts
        /// every clip at or after the start by the clip's length, which keeps existing gaps.
        /// </summary>
        public enum ClipMoveMethod {
            Shuffle,
            Move }

        /// <summary>
        /// The clip is taken out of the list first, so ClipFromIndex finds only the clip
        /// underneath, and the shuffles below do not move the clip being placed. If the start lands
        /// inside another clip outside its group, that clip is split at the start. Its tail then
        /// begins there and is pushed along with the other later clips. Finally the clip is
        /// re-parented if it came from another track, added back, and the list is sorted.
        /// </summary>
        internal void PlaceClip(ZuVideoClip clip, int newStartFrmIndx, ClipMoveMethod moveOrshuffle = ClipMoveMethod.Shuffle) {
            if (TrackClips.Contains(clip)) {
                TrackClips.Remove(clip); }
            ZuVideoClip clipAtIndx = ClipFromIndex(newStartFrmIndx);
            clip.startIndex = newStartFrmIndx;
            if (clipAtIndx == null || clipAtIndx == clip || clipAtIndx.InSameTimelineObjectGroup(clip) ) {
                int newEndClip = clip.EndFrameIndx;
                if (moveOrshuffle == ClipMoveMethod.Shuffle) {
                    ShuffleClipsRight(newStartFrmIndx, newEndClip); }
                else {
                    MoveClipsRight(newStartFrmIndx, clip.LengthInFrames); }}
            else {
                ZuVideoClip newClip = clipAtIndx.SplitClip(newStartFrmIndx);
                if (newClip != null) {
                    TrackClips.Add(newClip); }
                if (moveOrshuffle == ClipMoveMethod.Shuffle) {
                    ShuffleClipsRight(newStartFrmIndx, clip.EndFrameIndx); }
                else {
                    MoveClipsRight(newStartFrmIndx, clip.LengthInFrames); }}
            if (clip.ParentTrack != this) {
                clip.ChangeParentTrack(this); }
            if (!TrackClips.Contains(clip)) {
                TrackClips.Add(clip); }
            TrackClips.Sort();}

        /// <summary>
        /// Every clip starting at or after startIndex moves right by amount, whether or not it
        /// touches the one before, so gaps between those clips are kept.
        /// </summary>
        internal void MoveClipsRight(int startIndex, int amount) {
            TrackClips.Sort();
            for (int i = 0; i < TrackClips.Count; i++) {
                ZuVideoClip clip = TrackClips[i];
                if (clip.startIndex >= startIndex) {
                    clip.startIndex = clip.startIndex + amount; }}}

        /// <summary>
        /// Finds the first sorted clip starting at or after oldStart and pushes it, and then each
        /// following clip it would overlap, so that none starts before newStart. If a clip grows
        /// from an end of 20 to 25, calling this with 20 and 25 moves a clip at 20-30 to 25-35 and
        /// a clip starting at 32 to 35. A clip at 40 stays put.
        /// </summary>
        internal void ShuffleClipsRight(int oldStart, int newStart) {
            TrackClips.Sort();
            int startingClipIndx = 0;
            for (int i = 0; i < TrackClips.Count; i++) {
                ZuVideoClip clip = TrackClips[i];
                if (clip.startIndex >= oldStart) {                 
                    startingClipIndx = i;
                    ShuffleDownClips3Loop(newStart, startingClipIndx);
                    return; }}}

        /// <summary>
        /// Moves the first clip from startingClipIndx that starts before newStart up to newStart,
        /// then recurses from the next clip with that clip's new end as the limit. Clips already
        /// past the limit are skipped, and the recursion depth equals the number of clips moved.
        /// </summary>
        private void ShuffleDownClips3Loop(int newStart, int startingClipIndx) {
            for (int i = startingClipIndx; i < TrackClips.Count; i++) {
                ZuVideoClip clip = TrackClips[i];
                if (clip.startIndex < newStart) {
                    clip.startIndex = newStart;
                    ShuffleDownClips3Loop(clip.EndFrameIndx, i+1);
                    return; }}}

        /// <summary>
        /// Moves the first other clip in list order that starts after this clip's start and at or
        /// before its end so that it starts at this clip's end. It then repeats from the moved
        /// clip.
        /// </summary>
        private void ShuffleDownOverlappingClip(ZuVideoClip clip) {
            foreach (ZuVideoClip overlapClip in  TrackClips) {
                if (overlapClip != clip && overlapClip.startIndex > clip.startIndex 
                    && overlapClip.startIndex <= clip.EndFrameIndx) {
                    overlapClip.startIndex = overlapClip.startIndex 
                        + (clip.EndFrameIndx-overlapClip.startIndex);
                        ShuffleDownOverlappingClip(overlapClip);
                    return; }}}



        /// <summary>
        /// Runs the same trim and neighbour shuffling as UpdateTrimmingClip, but the clip applies
        /// the change through FakeUpdateTrimming.
        /// </summary>
        internal void FakeUpdateTrimmingClip(ZuVideoClip clipToUpdate,
                                               int NewStartIndex,
                                               int NewEndIndex) {
            UpdateTrimmingClip(clipToUpdate, NewStartIndex, NewEndIndex, true); }

        internal void UpdateTrimmingClip(ZuVideoClip clipToUpdate, 
                                                int NewStartIndex, 
                                                int NewEndIndex) {
            UpdateTrimmingClip(clipToUpdate, NewStartIndex, NewEndIndex, false); }

        /// <summary>
        /// Sorts the list and drops empty clips, because FirstClipBeforeIndex needs sorted order. A
        /// new start that would overrun the gap before the clip is clamped to the previous clip's
        /// end, and the end moves by the same amount to keep the requested length. For example,
        /// with a previous clip ending at 10 and this one starting at 14 (a gap of 4), a new start
        /// of 8 overruns by 2, so the start becomes 10. After the trim, a longer clip pushes its
        /// followers right and a shorter one pulls touching followers left.
        /// </summary>
        private void UpdateTrimmingClip(ZuVideoClip clipToUpdate, 
                                                int NewStartIndex, 
                                                int NewEndIndex, bool fake) {
            TrackClips.Sort();
            RemoveZeroLengthClips();
            int oldStart = clipToUpdate.StartFrameIndex;
            int oldEnd = clipToUpdate.EndFrameIndx;
            int oldLength = clipToUpdate.LengthInFrames;
            ZuVideoClip prevClip = FirstClipBeforeIndex(oldStart);
            int lastEndClip = 0; if (prevClip!=null) lastEndClip = prevClip.EndFrameIndx;
            int gapBeforeTrimmed = oldStart - lastEndClip;
            int frameMovedClipRight = oldStart-NewStartIndex-gapBeforeTrimmed;
            if (frameMovedClipRight<0) {
                frameMovedClipRight=0; }
            if (frameMovedClipRight>0) {
                NewStartIndex += frameMovedClipRight;
                NewEndIndex += frameMovedClipRight;
                ShuffleClipsRight(oldStart, NewStartIndex); }
            if (fake) {
                clipToUpdate.FakeUpdateTrimming(NewStartIndex, NewEndIndex);}
            else {
                clipToUpdate.UpdateTrimming(NewStartIndex, NewEndIndex); }
            if (oldLength < clipToUpdate.LengthInFrames) {
                ShuffleClipsRight(oldEnd, clipToUpdate.EndFrameIndx); }
            else if (oldLength > clipToUpdate.LengthInFrames) {
                ShuffleTouchingClipsLeft(oldEnd, clipToUpdate.EndFrameIndx); }
            // A shared static collection in ZuTimelineObjectController that is emptied after every
            // trim.
            ZuTimelineObjectController.tmpProcessedGroups.Clear(); }
        

        /// <summary>
        /// Returns null when the index falls in a gap.
        /// </summary>
        internal AnimationFrame GetFrameAtIndex(int index) {
            ZuVideoClip selectClip = ClipFromIndex(index);
            if (selectClip!=null) {
                return selectClip.GetFrameAtFilmIndex(index); }
            return null;}

        /// <summary>
        /// A hidden track yields no frame, a transparency of 0 and an empty crop. Inside a clip,
        /// the transparency is the clip's per-frame value times the track transparency, so 0.5
        /// times 0.8 gives 0.4. In a gap the frame is null but the transparency stays 1.0.
        /// </summary>
        internal AnimationFrame GetFrameAtIndex(int index, out double transparency, out ZuMatrixData frmTransform, out RectangleF cropRect) {
            if (hidden) {
                transparency = 0.0;
                frmTransform = null;
                cropRect = RectangleF.Empty;
                return null;}
            ZuVideoClip selectClip = ClipFromIndex(index);
            transparency = 1.0;
            if (selectClip != null) {
                transparency = selectClip.GetFrameTransparencyValue(index);
                transparency = transparency * Transparency;
                frmTransform = selectClip.GetTransformationData(index);
                cropRect = selectClip.CropRectangle;
                return  selectClip.GetFrameAtFilmIndex(index); }
            frmTransform = null;
            cropRect = RectangleF.Empty;
            return null;}

        internal void ShutDownDerivedVideoSources() {
            foreach (ZuVideoClip videoClip in TrackClips) {
                videoClip.ShutDownDerivedVideoSource(); }}

        /// <summary>
        /// Only clips whose exclusive end is below idx are shut down. A clip ending at 100 is shut
        /// once idx reaches 101.
        /// </summary>
        internal void ShutDownUsedDerviedVideoClips(int idx) {
            foreach (ZuVideoClip videoClip in TrackClips) {
                if (videoClip.EndFrameIndx < idx) {
                    videoClip.ShutDownDerivedVideoSource(); }}}

        internal void UpdateDerivedVideoClipSizes(Size productionSize, Size previewSize) {
            foreach(ZuVideoClip videoClip in TrackClips) {
                videoClip.UpdateDerivedVideoClipSizes(productionSize, previewSize); }}


        /// <summary>
        /// Copies each selected clip. Any title in titlesCopiedAtSameTime that pointed at the
        /// original is repointed to the copy, and the copy records that title's ID, so the pasted
        /// clip and title stay linked. The track itself is unchanged.
        /// </summary>
        internal List<ZuTimelineObject> CopySelectedClips(ref List<ZuTimelineObject> titlesCopiedAtSameTime) {
            List<ZuTimelineObject> copyClips = new List<ZuTimelineObject>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {                    
                    ZuVideoClip copyClip = clip.CreateNewClipAsCopy();
                    foreach (ZuTitle title in titlesCopiedAtSameTime) {
                        if (title.AssociatedClipID == clip.ID) {
                            title.AssociatedClipID = copyClip.ID;
                            copyClip.associatedTitleID = title.ID; }}
                    copyClips.Add(copyClip); }}
            return copyClips;}

        /// <summary>
        /// Returns the original clip objects rather than copies, and removes them without
        /// shuffling, so gaps remain where they were.
        /// </summary>
        internal List<ZuTimelineObject> CutSelectedClips() {
            List<ZuTimelineObject> copyClips = new List<ZuTimelineObject>();
            foreach(ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    copyClips.Add(clip); }}
            foreach(ZuVideoClip copyClip in copyClips) {
                TrackClips.Remove(copyClip); }
            return copyClips;}

        /// <summary>
        /// Returns true if any clip on the track is derived from a video source. The clips'
        /// Selected state is not consulted.
        /// </summary>
        internal bool AreAnyDerivedVideoClipsSelected() {
            foreach(ZuVideoClip clip in TrackClips) {
                if(clip.DerivedFromVideoSource) {
                    return true; }}
            return false;}

        internal bool AreAnyClipsSelected() {
            foreach(ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    return true; }}
            return false; }

        internal bool AreAnyFramesSelected() {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.AreAnyFramesSelected()) {
                    return true; }}
            return false;}

        /// <summary>
        /// Sums the per-clip counts of selected frames.
        /// </summary>
        internal int GetNumFramesSelected() {
            int count = 0;
            foreach (ZuVideoClip clip in TrackClips) {
                count += clip.GetNumberFramesSelected(); }
            return count;}
        internal int GetNumClipsSelected() {
            int count = 0;
            foreach(ZuVideoClip clip in TrackClips) {
                if(clip.Selected) {
                    count +=1; }}
            return count;}

        /// <summary>
        /// Inside a clip, the existing frame is returned. In a gap, a new drawing frame is made. It
        /// is appended to the clip just before the index if that clip holds only drawing images;
        /// otherwise it goes into a new clip starting at the index. With a drawing clip 0-10, a
        /// request at 10 extends that clip to 0-11. No other clips are shuffled here.
        /// </summary>
        public AnimationFrame CreateNewFrameForDrawing(int frmIndx) {
            ZuVideoClip clip = ClipFromIndex(frmIndx);
            if (clip != null) {
                return clip.GetFrameAtFilmIndex(frmIndx); }
            AnimationFrame newFrame = AnimationFrame.CreateForDrawing(projectReference);
            ZuVideoClip prevClip = ClipFromIndex(frmIndx-1);
            if (prevClip!=null && prevClip.HasOnlyDrawingImages) {
                prevClip.AddFrameLast(newFrame);
                prevClip.ResetVisibleFrameList(); }
            else {
                clip = new ZuVideoClip(this);
                clip.startIndex = frmIndx;
                clip.AddFrameLast(newFrame);
                AddVideoClip(clip);
                TrackClips.Sort();}
            return newFrame; }

        public AnimationFrame AddNewFrameAtEndOfTrack(AnimationFrame newFrame, int repeatCount, 
                                                      bool StartNewClip) {
            // After sorting, the last clip in the list is the one the frames are appended to, or
            // the one a new clip starts after. A new clip starts at 0 on an empty track.
            TrackClips.Sort();
            ZuVideoClip previousClip = null;
            if (TrackClips.Count > 0) {
                previousClip = TrackClips[TrackClips.Count-1]; }
            ZuVideoClip clip = null;
            if (!StartNewClip && previousClip!=null) {
                clip = previousClip; }
            else {
                clip = new ZuVideoClip(this);
                clip.startIndex = 0;
                if (previousClip != null) {
                    clip.startIndex=previousClip.EndFrameIndx; }
                TrackClips.Add(clip); }
            // The captured-image cache of the current last frame is cleared before it stops being
            // last.
            if (clip.LastVisibleFrame != null) {
                clip.LastVisibleFrame.ClearCapturedImageCache(); }
            clip.AddFrameLast(newFrame);
            // repeatCount counts the first frame, so 3 adds the frame plus two copies. Values of 1
            // or less add just the one frame.
            for (int i=1;i<repeatCount;i++) {
                clip.AddFrameLast(newFrame.CreateCopy()); }
            clip.ResetVisibleFrameList();
            return clip.LastVisibleFrame;}

        /// <summary>
        /// Frames cannot go into a video-derived clip, so such a clip is split at the index.
        /// Because clip still refers to the derived clip after the split, a new clip is made for
        /// the frames. In a gap, the clip ending just before the index is extended if one exists.
        /// Clips from the clip's old end are pushed right by the added length. The last frame added
        /// is returned.
        /// </summary>
        internal AnimationFrame InsertNewFrameAtIndex(AnimationFrame newFrame, int repeatCount, int frmIndex ) {
            ZuVideoClip clip = ClipFromIndex(frmIndex);
            if (clip != null && clip.DerivedFromVideoSource) {
                SplitClip(frmIndex); }
            if (clip==null) {
                clip = ClipFromIndex(frmIndex-1); }
            if (clip==null || clip.DerivedFromVideoSource) {
                clip = new ZuVideoClip(this);
                // The new clip starts at frmIndex, like the other paths. It joins the track only
                // after the shuffle, so the shuffle moves the clips after it and not the clip itself.
                clip.startIndex = frmIndex; }
            int origEndIndex = clip.EndFrameIndx;
            AnimationFrame addedFrame = clip.AddFrameAtFilmIndex(newFrame, frmIndex);
            for (int i=1;i<repeatCount;i++) {
                addedFrame = clip.AddFrameAtFilmIndex(newFrame.CreateCopy(), frmIndex); }
            clip.ResetVisibleFrameList();
            ShuffleClipsRight(origEndIndex, clip.EndFrameIndx);
            AddVideoClip(clip);
            TrackClips.Sort();
            return addedFrame;}

        /// <summary>
        /// In a gap, a new clip is created at the index and added to the list immediately. Each
        /// frame in newFrames is inserted at frmIndex, and clips from the clip's old end onward are
        /// pushed clear of its new end.
        /// </summary>
        internal void PlaceFramesAtIndex(List<AnimationFrame> newFrames, 
                                         int frmIndex) {
            ZuVideoClip clip = ClipFromIndex(frmIndex);
            if (clip==null) {
                clip = new ZuVideoClip(this);
                clip.startIndex = frmIndex;
                TrackClips.Add(clip); }
            int origEndIndex = clip.EndFrameIndx;
            // For an empty clip the end equals the start. Bumping the threshold by one stops
            // ShuffleClipsRight from picking this clip itself and moving it to its own new end.
            if (origEndIndex == clip.startIndex) {
                origEndIndex++; }
            foreach(AnimationFrame newFrame in newFrames) {
                clip.AddFrameAtFilmIndex(newFrame, frmIndex);}
            clip.ResetVisibleFrameList();
            ShuffleClipsRight(origEndIndex, clip.EndFrameIndx);
            TrackClips.Sort();}

        /// <summary>
        /// Dragged clips are ignored. The first other clip in list order whose start or end lies
        /// within SnapAmount-1 frames of indx wins. With SnapAmount 3 and a clip starting at 20,
        /// indices 18 to 22 return 19. With a clip ending at 40, indices 38 to 42 return 40.
        /// </summary>
        public int SnapToClipStartOrEnd(int indx, List<ZuTimelineObject> draggedTimelineObjects, int SnapAmount) {
            List<ZuVideoClip> draggedClips = new List<ZuVideoClip>();
            foreach(ZuTimelineObject item in draggedTimelineObjects) {
                ZuVideoClip draggedClip = item as ZuVideoClip;
                if (draggedClip != null) {
                    draggedClips.Add(draggedClip); }}
            foreach(ZuVideoClip clip in TrackClips) {
                if (!draggedClips.Contains(clip)) {
                    if (indx > clip.StartFrameIndex-SnapAmount && indx < clip.startIndex+SnapAmount) {
                        return clip.StartFrameIndex-1; }
                    if (indx > clip.EndFrameIndx-SnapAmount && indx < clip.EndFrameIndx+SnapAmount) {
                        return clip.EndFrameIndx; }}}
            return indx;}

        /// <summary>
        /// Clears the clip-level Selected flag on each clip.
        /// </summary>
        internal void DeselectClips() {
            foreach(ZuVideoClip clip in TrackClips) {
                clip.Selected = false; }}
        /// <summary>
        /// Only the clip's start index is excluded, so unlike ClipCanBeSplitAtIndx the last frame
        /// qualifies. For a clip spanning 10 to 15, indices 11 to 14 are allowed.
        /// </summary>
        internal bool CheckClipSplittingAllowed(int frameIndx) {
            ZuVideoClip clip = ClipFromIndex(frameIndx);
            if (clip!=null && frameIndx != clip.startIndex && frameIndx != clip.EndFrameIndx) {
                return true; }
            return false;}

        /// <summary>
        /// Only selected clips are tested, in list order. The end handle is checked before the
        /// start handle, so where both rectangles contain the point, End wins.
        /// </summary>
        internal ZuVideoClip CheckForTrimGrab(PointF location, double topOfTrack, TimeLineState timelineState, out TrimGrabMode mode) {
            double height = GetHeight(timelineState);
            mode = TrimGrabMode.None;
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    if (clip.TrimEndGrabRect(topOfTrack,height).Contains(location)) {
                        mode = TrimGrabMode.End;
                        return clip; }
                    if (clip.TrimStartGrabRect(topOfTrack,height).Contains(location)) {
                        mode = TrimGrabMode.Start;
                        return clip; }}}
            return null;}

        internal ZuVideoClip GetClipByID(Guid id) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.ID == id) {
                    return clip; }}
            return null; }

        /// <summary>
        /// Only selected clips with the matching fade enabled are tested. The fade-in handle is
        /// checked before the fade-out handle.
        /// </summary>
        internal ZuVideoClip CheckFadeTrimGrab(PointF location, double topOfTrack, TimeLineState timelineState, out FadeDirection mode) {
            double height = GetHeight(timelineState);
            mode = FadeDirection.None;
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    if (clip.FadeIn) {
                        if (clip.FadeInGrabRect(topOfTrack,height).Contains(location)) {
                            mode = FadeDirection.FadeIn;
                            return clip; }}
                    if (clip.FadeOut) {
                        if (clip.FadeOutGrabRect(topOfTrack,height).Contains(location)) {
                            mode = FadeDirection.FadeOut;
                            return clip; }}}}
            return null;}

        /// <summary>
        /// Converts a frame ID into a track index by adding the clip's start to the clip-relative
        /// visible index. It returns -1 when no clip knows the ID.
        /// </summary>
        private int FrameIndexFromFrameID(int frameID) {
            foreach (ZuVideoClip clip in TrackClips) {
                int clipFrmIndx = clip.GetVisibleFrameClipIndexFromID(frameID);
                if (clipFrmIndx > -1) {
                    return clipFrmIndx + clip.StartFrameIndex; }}
            return -1;}

        /// <summary>
        /// Zoomed in on a drawn clip, presses act on frames; otherwise they act on whole clips.
        /// Ctrl adds to the selection or toggles an item off, and shift selects a range from the
        /// last anchor. A press in a gap without ctrl clears all clip selection and returns None.
        /// With ctrl held, a gap press changes nothing and also returns None.
        /// </summary>
        internal TimelineUserAction UserSinglePressOnTrack(int frmIndex, 
                                                           TimeLineState timelineState,
                                                           out bool itemWasAlreadySelected,
                                                           out ZuVideoClip selectedClip,
                                                           bool ctrlPressed = false,
                                                           bool shiftPressed = false ) {

            TimelineUserAction timeAction = TimelineUserAction.None;
            selectedClip = null;
            ZuVideoClip videoClip = ClipFromIndex(frmIndex);
            if (videoClip == null && !ctrlPressed) {
                timeAction = TimelineUserAction.None;
                DeselectClips();
                itemWasAlreadySelected = false;       
                return timeAction; }
            if (timelineState == TimeLineState.ZoomedIn 
                && videoClip != null
                && !videoClip.DerivedFromVideoSource) {
                AnimationFrame frame = videoClip.GetFrameAtFilmIndex(frmIndex);
                if (frame  != null) {
                    // Range selection needs an anchor that is still selected. It returns early
                    // without moving the anchor, so repeated shift-clicks extend from the same
                    // frame.
                    if (shiftPressed && lastFrameSelected != null && lastFrameSelected.Selected) {
                        int lastSelectedFrameIndx = FrameIndexFromFrameID(lastFrameSelected.FrameID);
                        int curfrmIndx = frmIndex;
                        int startIndx = Math.Min(lastSelectedFrameIndx, curfrmIndx);
                        int endFrmIndx = Math.Max(lastSelectedFrameIndx, curfrmIndx);
                        foreach(ZuVideoClip clip in TrackClips) {
                            clip.SelectFramesBetweenFrames(startIndx, endFrmIndx); }
                        itemWasAlreadySelected = frame.Selected;
                        return TimelineUserAction.PressDownOnFrame; }
                    if (!frame.Selected) {
                        if (!ctrlPressed) {
                            DeselectClips();}
                        itemWasAlreadySelected = false;
                        frame.Selected = true;
                        lastFrameSelected = frame; }
                    else {
                        itemWasAlreadySelected = true;
                        // With ctrl held, pressing a selected frame deselects it. The anchor is
                        // left unchanged.
                        if (ctrlPressed) {
                            frame.Selected = false; }}
                    timeAction = TimelineUserAction.PressDownOnFrame; }
                else {
                    if (!ctrlPressed) {
                        DeselectClips();}
                    itemWasAlreadySelected = false; }}
            else { 
                if (videoClip!=null) {
                    // The clip range runs from the anchor clip's start frame to the pressed index,
                    // inclusive. SelectClipsBetweenFrames selects each clip that touches it.
                    if (shiftPressed && lastClipSelected != null && lastClipSelected.Selected) {
                        int lastSelectedFrameIndx = lastClipSelected.StartFrameIndex;
                        int curfrmIndx = frmIndex;
                        int startIndx = Math.Min(lastSelectedFrameIndx, curfrmIndx);
                        int endFrmIndx = Math.Max(lastSelectedFrameIndx, curfrmIndx);
                        SelectClipsBetweenFrames(startIndx, endFrmIndx);
                        itemWasAlreadySelected = videoClip.Selected;
                        return TimelineUserAction.PressDownOnClip; }
                    if (!videoClip.Selected) {
                        if (!ctrlPressed) {
                            DeselectClips(); }
                        itemWasAlreadySelected = false;
                        videoClip.Selected = true;
                        lastClipSelected = videoClip; }
                    else {
                        itemWasAlreadySelected = true; 
                        if (ctrlPressed) {
                            videoClip.Selected = false; }}
                    timeAction = TimelineUserAction.PressDownOnClip;
                    // selectedClip stays null when a ctrl-press has just deselected the clip.
                    if (videoClip.Selected) {
                        selectedClip = videoClip; }}
                else {
                    if (!ctrlPressed) {
                        DeselectClips(); }
                    itemWasAlreadySelected = false; }}
            return timeAction; }

        /// <summary>
        /// Used for context presses. An item that is already selected keeps the current selection;
        /// otherwise everything is deselected and only the pressed item is selected. It returns
        /// false in a gap, which clears the selection. It also returns false when zoomed in and no
        /// frame exists at the index, which leaves the selection as it was.
        /// </summary>
        internal bool UserContextPressOnTrack(int frmIndex, out bool itemWasAlreadySelected, TimeLineState timelineState) { 
            itemWasAlreadySelected = false;
            ZuVideoClip videoClip = ClipFromIndex(frmIndex);
            if (videoClip == null) {
                DeselectClips();
                return false ; }
            if (timelineState == TimeLineState.ZoomedIn && !videoClip.DerivedFromVideoSource) {
                AnimationFrame frameClip = videoClip.GetFrameAtFilmIndex(frmIndex);
                if (frameClip != null) {
                    if (frameClip.Selected) {
                        itemWasAlreadySelected = true; }
                    else {
                        DeselectClips();
                        frameClip.Selected = true;}
                    return true; }
                return false; }
            else {
                if (videoClip.Selected) {
                    itemWasAlreadySelected = true; }
                else {
                    DeselectClips();
                    videoClip.Selected = true; }
                return true; }}

        /// <summary>
        /// True only for clips starting strictly after the index.
        /// </summary>
        internal bool AreThereClipsDownStream(int frmIndex) {
            foreach(ZuVideoClip clip in TrackClips) {
                if (clip.StartFrameIndex > frmIndex) {
                    return true; }}
            return false; }

        /// <summary>
        /// Needs sorted order. It takes the group of the last clip ending at or before the index
        /// and the group of the first clip starting after it; a clip covering the index counts as
        /// neither. Two empty group IDs never count as a match. Groups A, A across the gap give
        /// true and A, B give false.
        /// </summary>
        internal bool AreClipsEitherSideInSameGroup(int frmIndx, out Guid groupID) {
            Guid befClipGroupID = Guid.Empty;
            Guid aftClipGroupID = Guid.Empty;
            foreach(ZuVideoClip clip in TrackClips) {
                if (clip.EndFrameIndx <= frmIndx) {
                    befClipGroupID = clip.TimelineObjectGroupID; }
                else if (clip.StartFrameIndex > frmIndx) {
                    aftClipGroupID = clip.TimelineObjectGroupID;
                    break; }}
            if (aftClipGroupID == befClipGroupID && aftClipGroupID != Guid.Empty) {
                groupID = aftClipGroupID;
                return true; }
            groupID = Guid.Empty;
            return false;}

        /// <summary>
        /// Sets the clip-level Selected flag on every clip.
        /// </summary>
        internal void SelectAllFrames() {
            foreach (ZuVideoClip clip in TrackClips) {
                clip.Selected = true; }}

        /// <summary>
        /// Acts on every clip sharing theClip's ClipID. IndivudalGroup toggles those clips and
        /// leaves the others alone. Other modes select them, and if theClip was not already
        /// selected they also deselect all other clips. deSelectedOthers is reported only for modes
        /// other than IndivudalGroup and ConsectuiveGroup. The result is the last matching clip
        /// left selected, or null if none was, or if theClip belongs to another track.
        /// </summary>
        internal ZuVideoClip SelectClip(ZuVideoClip theClip, TimeLineObjectSelectionModes selectionMode, out bool deSelectedOthers ) {
            if (theClip.ParentTrack != this) {
                deSelectedOthers = false;
                return null; }
            TrackClips.Sort();
            Guid clipID = theClip.ClipID;
            deSelectedOthers = false;
            bool origClipState = theClip.Selected;
            ZuVideoClip selectedClip = null;
            // Select or deselect the clips that share the clip's ID
            foreach(ZuVideoClip chkClip in TrackClips) {
                if (chkClip.ClipID == clipID) {
                    if (chkClip.Selected && selectionMode == TimeLineObjectSelectionModes.IndivudalGroup) {
                        chkClip.Selected = false; }
                    else {
                        chkClip.Selected = true;
                        selectedClip = chkClip;}}
                else {
                    // Deselect all other clips
                    if (selectionMode != TimeLineObjectSelectionModes.IndivudalGroup && !origClipState) {
                        chkClip.Selected = false; }}}
            if (selectionMode != TimeLineObjectSelectionModes.IndivudalGroup 
                && selectionMode != TimeLineObjectSelectionModes.ConsectuiveGroup
                && !origClipState) {               
                deSelectedOthers = true; }
            return selectedClip; }

        /// <summary>
        /// Joins adjacent selected drawn clips whose gap is under ALLOW_JOIN_CLIPS_GAP. The scan
        /// restarts after each join because clip2 has left the list, and it ends on a pass that
        /// joins nothing. Clips 0-10 and 12-20 (a gap of 2) join; clips 0-10 and 13-20 (a gap of 3)
        /// do not.
        /// </summary>
        internal void JoinSelectedClips() {
            TrackClips.Sort();
            bool clipJoined;
            do { clipJoined=false;
                for (int i=0;i<TrackClips.Count-1;i++) {
                    ZuVideoClip clip1 = TrackClips[i];
                    ZuVideoClip clip2 = TrackClips[i+1];
                    if (clip1.Selected && clip2.Selected && 
                        clip2.startIndex - clip1.EndFrameIndx < ALLOW_JOIN_CLIPS_GAP &&
                        !clip1.DerivedFromVideoSource && !clip2.DerivedFromVideoSource)
                    {
                        JoinClips(clip1, clip2);
                        clipJoined = true;
                        break;
                     }}} while(clipJoined);}

        /// <summary>
        /// Gaps of 0, 1 or 2 frames allow a join. Overlapping clips give a negative gap and also
        /// qualify.
        /// </summary>
        const int ALLOW_JOIN_CLIPS_GAP = 3;
        /// <summary>
        /// Applies the same test as JoinSelectedClips without changing anything. It still sorts
        /// TrackClips as a side effect.
        /// </summary>
        internal bool CanSelectedClipsBeJoined() {
            TrackClips.Sort();
            for (int i=0;i<TrackClips.Count-1;i++) {
                ZuVideoClip clip1 = TrackClips[i];
                ZuVideoClip clip2 = TrackClips[i+1];
                if (clip1.Selected && clip2.Selected && 
                    clip2.startIndex - clip1.EndFrameIndx < ALLOW_JOIN_CLIPS_GAP &&
                    !clip1.DerivedFromVideoSource && !clip2.DerivedFromVideoSource) {
                    return true; }}
            return false;}

        /// <summary>
        /// The first clip absorbs the second, which is then removed. Clips belonging to another
        /// track are ignored.
        /// </summary>
        private void JoinClips(ZuVideoClip clip1, ZuVideoClip clip2) { 
            if(clip1.ParentTrack !=this || clip2.ParentTrack != this) {
                return; }
            clip1.AddClip(clip2);
            TrackClips.Remove(clip2);}

        /// <summary>
        /// With one selected clip, its value is returned. With several, 1.0 is returned; with none,
        /// 0.0.
        /// </summary>
        internal double GetTransparencyForSelectedClip() {
            double selTransparency = 0.0;
            int numClips=0;
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    selTransparency = clip.Transparency;
                    numClips++; }}
            if (numClips==1) {
                return selTransparency; }
            if (numClips>1) {
                return 1.0; }
            return 0.0; }


        /// <summary>
        /// With one selected clip, its transform at the index is returned. With none or several, a
        /// new default ZuMatrixData is returned.
        /// </summary>
        internal ZuMatrixData GetTransformsForSelectedClip(int animationFrameIndex) {
            ZuMatrixData selTransform = new ZuMatrixData();
            int numSelected = 0;
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    selTransform = clip.GetTransformationData(animationFrameIndex);
                    numSelected++; }}
            if (numSelected<=1) {
                return selTransform; }
            return new ZuMatrixData(); }

        internal void SetTransparencydOfSelectedClips(double newTreans) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    // Writes the clip field directly.
                    clip.transparency = (float)newTreans; }}}

        /// <summary>
        /// Follows the same rule as transparency: one clip gives its speed, several give 1.0 and
        /// none give 0.0.
        /// </summary>
        internal double GetSpeedValueForSelectedClip() {
            double selSpeed = 0.0;
            int numClips=0;
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    selSpeed = clip.SpeedAdjust;
                    numClips++; }}
            if (numClips==1) {
                return selSpeed; }
            if (numClips>1) {
                return 1.0; }
            return 0.0; }

        internal void SetTransformOfSelectedClips(ZuMatrixData trans, int animationFrameIndx) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    clip.SetWholeClipTransforms(trans, animationFrameIndx); }}}

        /// <summary>
        /// The selection is collected first because each speed change sorts TrackClips, and sorting
        /// a list while enumerating it with foreach would throw.
        /// </summary>
        internal void ChangeSpeedOfSelectedClips(double changeAmount) {
            List<ZuVideoClip> clips = new List<ZuVideoClip>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    clips.Add(clip); }}
            foreach (ZuVideoClip clip in clips) {
                ChangeSpeedOfClip(clip, changeAmount); }}

        /// <summary>
        /// Same as ChangeSpeedOfSelectedClips, but each clip goes through FakeChangeSpeedOfClip.
        /// </summary>
        internal void FakeChangeSpeedOfSelectedClips(double changeAmount) {
            List<ZuVideoClip> clips = new List<ZuVideoClip>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected) {
                    clips.Add(clip); }}
            foreach (ZuVideoClip clip in clips) {
                FakeChangeSpeedOfClip(clip, changeAmount); }}

        /// <summary>
        /// Ends any fake speed state before the real change. If the clip shrinks, touching
        /// followers are pulled left. If it grows, followers are pushed right; for example, an end
        /// moving from 30 to 36 moves a clip starting at 30 to 36.
        /// </summary>
        private void ChangeSpeedOfClip(ZuVideoClip clip, double changeAmount) {
            if (clip.ParentTrack != this) {
                return; }
            clip.StopFakeSpeedChangng();
            int origClipEnd = clip.EndFrameIndx;
            clip.ChangeSpeed(changeAmount);
            if (origClipEnd > clip.EndFrameIndx) {
                ShuffleTouchingClipsLeft(origClipEnd, clip.EndFrameIndx); }
            else {
                ShuffleClipsRight(origClipEnd, clip.EndFrameIndx); }}

        /// <summary>
        /// The clip call is skipped when the speed already matches. The shuffle still runs, and it
        /// moves nothing if the end did not change.
        /// </summary>
        private void FakeChangeSpeedOfClip(ZuVideoClip clip, double changeAmount) {
            if (clip.ParentTrack != this) {
                return; }
            int origClipEnd = clip.EndFrameIndx;
            if (clip.SpeedAdjust != changeAmount) {
                clip.FakeChangeSpeed(changeAmount); }
            if (origClipEnd > clip.EndFrameIndx) {
                ShuffleTouchingClipsLeft(origClipEnd, clip.EndFrameIndx); }
            else {
                ShuffleClipsRight(origClipEnd, clip.EndFrameIndx); }}

        /// <summary>
        /// The overlap test is inclusive at both ends. Because clip ends are exclusive, a clip
        /// spanning 5 to 10 is selected for a range starting at 10.
        /// </summary>
        internal void SelectClipsBetweenFrames(int startFrm, int endFrm) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.EndFrameIndx >=startFrm && clip.startIndex <= endFrm) {
                    clip.Selected = true;}}}
        /// <summary>
        /// Uses the same inclusive overlap test and lets each touching clip pick its own frames.
        /// </summary>
        internal void SelectFramesBetweenFrames(int startFrmIdx, int endFrm) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.EndFrameIndx >=startFrmIdx && clip.startIndex <= endFrm) {
                    clip.SelectFramesBetweenFrames(startFrmIdx, endFrm);}}}

        /// <summary>
        /// Selected video-derived clips are cut whole. Every other clip gives up its selected
        /// frames as a ZuFrameSelection carrying their start and the int track index. That int
        /// parameter, not the Guid field of the same name, is what is passed on. Whole clips are
        /// removed afterwards, and no later clips are shifted.
        /// </summary>
        internal List<ZuTimelineObject> CutSelectedFrames(int videoTrackID) {
            List<ZuTimelineObject> copyClips = new List<ZuTimelineObject>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected && clip.DerivedFromVideoSource) { 
                    copyClips.Add(clip); }
                else {
                    int startFrm;
                    List<AnimationFrame> copyFrames = clip.RemoveSelectedFrames(out startFrm);
                    if (copyFrames.Count>0) {
                        ZuFrameSelection selClip = new ZuFrameSelection(copyFrames, startFrm, videoTrackID, projectReference);
                        copyClips.Add(selClip); }}}
            foreach( ZuTimelineObject clipToRemove in copyClips) {
                if (clipToRemove is ZuVideoClip) {
                    TrackClips.Remove((ZuVideoClip)clipToRemove); }}
            return copyClips; }

        /// <summary>
        /// Copies instead of cutting. Selected video-derived clips are duplicated with
        /// CreateNewClipAsCopy, and the other clips contribute copies of their selected frames as
        /// ZuFrameSelection objects.
        /// </summary>
        internal List<ZuTimelineObject> CopySelectedFrames(int videoTrackID) {
            List<ZuTimelineObject> copyClips = new List<ZuTimelineObject>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.Selected && clip.DerivedFromVideoSource) {
                    copyClips.Add(clip.CreateNewClipAsCopy()); }
                else {
                    int startFrm;
                    List<AnimationFrame> copyFrames = clip.CopySelectedFrames(out startFrm);
                    if (copyFrames.Count>0) {
                        ZuFrameSelection selClip = new ZuFrameSelection(copyFrames, startFrm, videoTrackID, projectReference);
                        copyClips.Add(selClip); }}}
            foreach ( ZuTimelineObject clipToRemove in copyClips) {
                if (clipToRemove is ZuVideoClip) {
                    TrackClips.Remove((ZuVideoClip)clipToRemove); }}
            return copyClips; }

        /// <summary>
        /// Zoomed out, grab rectangles are drawn only for selected visible clips. Zoomed in, each
        /// visible clip gets its end bars.
        /// </summary>
        internal void DrawClipGrabRects(BrataTiaContext g, int FirstVisibleIndx, 
            int LastVisibleIndx, double TopOfTrack, TimeLineState timelinezoom) {
            double yMin=TopOfTrack; double height = GetHeight(timelinezoom);
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.EndFrameIndx >=FirstVisibleIndx && clip.startIndex <= LastVisibleIndx) {
                    if (timelinezoom == TimeLineState.ZoomedOut) {
                        if (clip.Selected) {
                            clip.DrawGrabRect(g, yMin, height); }}
                    else {
                        clip.DrawClipEndBars(g, yMin, height); }}}}

        /// <summary>
        /// Every clip is passed the visible range and decides for itself what to draw.
        /// </summary>
        internal void DrawClipFades(BrataTiaContext g, int FirstVisibleIndx, 
            int LastVisibleIndx, double TopOfTrack, TimeLineState timelinezoom) {
            double height = GetHeight(timelinezoom);
            foreach (ZuVideoClip clip in TrackClips) {
                clip.DrawFades(g, FirstVisibleIndx, LastVisibleIndx, TopOfTrack, height, height); }}

        /// <summary>
        /// The reference band spans from the first visible frame's left edge over (LastVisibleIndx
        /// - FirstVisibleIndx + 2) frame widths. Clips are drawn as blocks when zoomed out or
        /// video-derived, and frame by frame otherwise. This visibility test uses a strict
        /// comparison with the last visible index, unlike the grab-rectangle test.
        /// </summary>
        internal void DrawVideoTrack(BrataTiaContext g, int FirstVisibleIndx, 
            int LastVisibleIndx, RectangleF visibleArea, double TopOfTrack, TimeLineState timelinezoom) {

            double height = GetHeight(timelinezoom);
            double yValue = TopOfTrack;
            if (referenceOnly) {
                // The colour object is disposed as soon as the band is filled.
                using (ZuColor refClipColor = ZuColor.FromARGB(90,255,0,0)) {
                    g.FillRectangle(refClipColor, 
                    new RectangleF(projectReference.FrameLeftEdge(FirstVisibleIndx), TopOfTrack,
                    (LastVisibleIndx-FirstVisibleIndx+2)*projectReference.FrameWidth, height));}}
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.EndFrameIndx >=FirstVisibleIndx && clip.startIndex < LastVisibleIndx) {
                    if (timelinezoom==TimeLineState.ZoomedOut || clip.DerivedFromVideoSource) {
                        clip.DrawClipOnTimeline(g, yValue, height,
                                         projectReference.FrameWidth, visibleArea,
                                         FirstVisibleIndx, LastVisibleIndx); }
                    else {
                        clip.DrawFramesTimeline(g,yValue,height,
                                           projectReference.FrameWidth,
                                           FirstVisibleIndx, LastVisibleIndx); }}}}


        /// <summary>
        /// Finds the clip under the cursor, with both ends inclusive. On its later half the clip
        /// fades out and the next clip in list order fades in; on its earlier half the clip fades
        /// in and the previous clip fades out. With a clip spanning 10 to 20 and the cursor at 17,
        /// fromStart is 7 and toEnd is 3, so it fades out. A fade object for the same ClipID is
        /// kept so its drag state survives. The method returns false when no clip is under the
        /// cursor.
        /// </summary>
        internal bool DragFadeObjectOverClips(int curFrmIndx, int trackIndx, ref FadeDrag draggingFade) {
            if (draggingFade == null) {
                draggingFade = new FadeDrag(); }
            for (int i=0; i<TrackClips.Count;i++) {
                ZuVideoClip clip = TrackClips[i];
                if (curFrmIndx <= clip.EndFrameIndx && curFrmIndx >= clip.StartFrameIndex) {
                    int clipFromStart = curFrmIndx - clip.StartFrameIndex;
                    int clipToEnd = clip.EndFrameIndx - curFrmIndx;
                    if (clipFromStart > clipToEnd) { 
                        if(draggingFade.FadeOutObject == null 
                            || clip.ClipID!=draggingFade.FadeOutObject.objectId) {
                            if (clip.LengthInFrames > 4) {
                                draggingFade.FadeOutObject = new FadeDragInformation(
                                    TimelineTrackType.Video, clip, trackIndx, FadeDirection.FadeOut); }}
                        ZuVideoClip secondClip = null;
                        if (i<TrackClips.Count-1) {
                            secondClip = TrackClips[i+1]; }
                        if (secondClip != null) {
                            if (draggingFade.FadeInObject == null 
                                || secondClip.ClipID!=draggingFade.FadeInObject.objectId) { 
                                if (secondClip.LengthInFrames > 4) {  // Cant fade in clips of 4 frames or fewer.
                                draggingFade.FadeInObject = new FadeDragInformation(
                                    TimelineTrackType.Video, secondClip, trackIndx, FadeDirection.FadeIn); }}}
                        else {
                            draggingFade.FadeInObject = null; }}
                    else {
                        if (draggingFade.FadeInObject == null 
                            || clip.ClipID!=draggingFade.FadeInObject.objectId ) {
                            if (clip.LengthInFrames > 4) {  // Cant fade in clips of 4 frames or fewer.
                                draggingFade.FadeInObject = new FadeDragInformation(
                                    TimelineTrackType.Video, clip, trackIndx, FadeDirection.FadeIn); }}
                        ZuVideoClip firstClip = null;
                        if (i>0) {
                            firstClip = TrackClips[i-1]; }
                        if (firstClip != null) {
                            if (draggingFade.FadeOutObject == null 
                                || firstClip.ClipID!=draggingFade.FadeOutObject.objectId ) {
                                if (firstClip.LengthInFrames > 4) { // Cant fade out clips of 4 frames or fewer.
                                    draggingFade.FadeOutObject = new FadeDragInformation(
                                        TimelineTrackType.Video, firstClip, trackIndx, FadeDirection.FadeOut); }}}
                        else {
                            draggingFade.FadeOutObject = null; }}
                    return true; }}
            return false;}

        /// <summary>
        /// Applies the dragged fades to clips longer than 3 frames that match by ClipID. The fade
        /// length is capped at the clip length minus one, so a 12-frame fade on a 10-frame clip
        /// becomes 9.
        /// </summary>
        internal void DropFadeOnClips(FadeDrag draggingFade) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (draggingFade.FadeInObject != null && 
                    draggingFade.FadeInObject.objectId==clip.ClipID && clip.LengthInFrames > 3) {
                    clip.FadeIn = true;
                    clip.FadeInFrameCount = draggingFade.FadeInObject.lengthInFrames;
                    if (clip.FadeInFrameCount >= clip.LengthInFrames) {
                        clip.FadeInFrameCount=clip.LengthInFrames-1; }}
                if (draggingFade.FadeOutObject != null && 
                    draggingFade.FadeOutObject.objectId == clip.ClipID  && clip.LengthInFrames > 3) {
                    clip.FadeOut = true;
                    clip.FadeOutFrameCount = draggingFade.FadeOutObject.lengthInFrames;
                    if (clip.FadeOutFrameCount >= clip.LengthInFrames) {
                        clip.FadeOutFrameCount=clip.LengthInFrames-1; }}}}
        
        /// <summary>
        /// Clips are deserialized without their track link, so each is given this track as parent.
        /// projectReference is not restored here.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context) {
            foreach(ZuVideoClip clip in TrackClips) {
                clip.SetParentTrack(this); }}

        /// <summary>
        /// Duplicates have their memory caches cleared so snapshots do not hold cached images.
        /// recreateVidProviders is passed to DeepClone only in ClipsAndFrames mode.
        /// </summary>
        private List<ZuVideoClip> CreateTrackClipsDuplicate(UndoMode mode, bool recreateVidProviders = false) {
            List<ZuVideoClip> retList = new List<ZuVideoClip>();
            foreach (ZuVideoClip clip in TrackClips) {
                if (mode == UndoMode.ClipsOnly) {
                    ZuVideoClip retClip = clip.ShallowClone();
                    retClip.ClearMemoryCaches();
                    retList.Add(retClip); }
                else {
                    if (mode == UndoMode.ClipsAndFrames) {
                        ZuVideoClip retClip = clip.DeepClone(recreateVidProviders);
                        retClip.ClearMemoryCaches();
                        retList.Add(retClip); }}}
            return retList;}

        /// <summary>
        /// The snapshot goes in at the top. When the stack exceeds maxUndos, the clips of the
        /// oldest entries are disposed before those entries are dropped; an 11th entry, at index
        /// 10, is disposed and removed. The redo stack is left as it is.
        /// </summary>
        internal void SaveStateForUndo(UndoMode mode) {
            List<ZuVideoClip> saveClips = CreateTrackClipsDuplicate(mode);
            UndoCollections.Insert(0, saveClips);
            if (UndoCollections.Count > maxUndos) {
                for(int i=UndoCollections.Count, j=maxUndos;j<i; j++) {
                    foreach (ZuVideoClip vc in UndoCollections[j]) {
                        vc.Dispose(); }}
                UndoCollections.RemoveRange(maxUndos, UndoCollections.Count - maxUndos); }}
        
        internal ZuVideoTrack CreateFullCopy(bool recreateVideoProvdiers) {
            ZuVideoTrack retTrack = new ZuVideoTrack(this, recreateVideoProvdiers);
            return retTrack;}

        /// <summary>
        /// Removes the source's zero-length clips first, which changes the source track too. It
        /// copies the ID, transparency, flags and height, along with deep clones of the clips. The
        /// deleted flag, the capture marker, the undo stacks and the selection anchors start fresh.
        /// </summary>
        private ZuVideoTrack(ZuVideoTrack trackToCopy, bool recreateVideoProvdiers) {
            trackToCopy.RemoveZeroLengthClips();
            projectReference = trackToCopy.projectReference;
            TrackClips = trackToCopy.CreateTrackClipsDuplicate(UndoMode.ClipsAndFrames, recreateVideoProvdiers);
            videoTrackID = trackToCopy.videoTrackID;
            transparency = trackToCopy.transparency;
            referenceOnly = trackToCopy.referenceOnly;
            zoomedin_height =trackToCopy.zoomedin_height;
            hidden = trackToCopy.hidden;}

        /// <summary>
        /// Pushes the live list object itself, not a copy, after shutting down its video sources,
        /// clearing its caches and caching its group references with removal. Entries beyond
        /// maxUndos are dropped without being disposed.
        /// </summary>
        private void SaveStateForRedo() {
            foreach(ZuVideoClip vc in TrackClips) {
                vc.ShutDownDerivedVideoSource();
                vc.ClearMemoryCaches();}
            ZuTimelineObjectController.CacheGroupReferences(TrackClips, ref projectReference.timelineObjectGroups, true);
            RedoCollections.Insert(0, TrackClips);
            if (RedoCollections.Count > maxUndos) {
                RedoCollections.RemoveRange(maxUndos, RedoCollections.Count - maxUndos); }}

        /// <summary>
        /// The live list moves to the redo stack and the newest undo snapshot becomes TrackClips.
        /// It returns false when there is nothing to undo.
        /// </summary>
        internal bool Undo() {
            if (UndoCollections.Count > 0) {
                SaveStateForRedo();
                List<ZuVideoClip> clipList = UndoCollections[0];
                TrackClips = clipList;
                UndoCollections.RemoveAt(0);
                return true; }
            return false; }

        /// <summary>
        /// The current state is snapshotted onto the undo stack in the given mode, then the newest
        /// redo list becomes TrackClips.
        /// </summary>
        internal bool Redo(UndoMode lastUndoMode) {
            if (RedoCollections.Count > 0) {
                SaveStateForUndo(lastUndoMode);
                List<ZuVideoClip> clipList = RedoCollections[0];
                TrackClips = clipList;
                RedoCollections.RemoveAt(0);
                return true;}
            return false;}


        /// <summary>
        /// Builds numFrames frames, the first plus copies, with 1 or less giving one frame. Placing
        /// them with Move shifts every clip from the index right by the new clip's length.
        /// Zero-length clips left behind, such as an empty split piece, are then dropped.
        /// </summary>
        internal ZuVideoClip InsertBackgroundClip(int index, int numFrames, AutoGenerateInformation bkgInfo) {
            ZuVideoClip newClip = new ZuVideoClip(this);
            AnimationFrame newframe = new AnimationFrame(bkgInfo, projectReference);
            
            newClip.AddFrameLast(newframe);
            for(int copyIndx=0;copyIndx<numFrames-1;copyIndx++) {
                newClip.AddFrameLast(newframe.CreateCopy()); }
            newClip.ResetVisibleFrameList();
            PlaceClip(newClip,index, ClipMoveMethod.Move);
            RemoveZeroLengthClips();
            return newClip; }
        /// <summary>
        /// The clips receive the same reference, since they and the track use it for project data.
        /// </summary>
        internal void SetProjectReference(Zu3DProject projectRef) {
            projectReference = projectRef;
            foreach(ZuVideoClip clip in TrackClips) {
                clip.SetProjectReference(projectRef); }}

        /// <summary>
        /// Disposes the live clips only; undo and redo snapshots are not touched here.
        /// </summary>
        internal void Dispose() {
            foreach (ZuVideoClip clip in TrackClips) {
                clip.Dispose(); }}
        public void ClearMemoryCaches() {
            foreach(ZuVideoClip clip in TrackClips) {
                clip.ClearMemoryCaches(); }}

        public bool AreAnyFramesCurrentlySavingImages() {
            bool SavingImages = false;
            foreach(ZuVideoClip clip in TrackClips) {
                // The OR short-circuits, so once one clip reports saving, the remaining clips are
                // not queried.
                SavingImages = SavingImages || clip.AreAnyFramesCurrentlySavingImages(); }
            return SavingImages; }

       
        internal AnimationFrame FindAnimationFrame(Guid clipID, int FrameID) {
            ZuVideoClip clip = GetClipByID(clipID);
            if (clip != null) {
                return clip.GetFrameByID(FrameID); }
            return null;}

        /// <summary>
        /// Needs sorted order. It returns the first key frame a clip reports after strtIndx, or
        /// strtIndx itself when none is found.
        /// </summary>
        internal int FindNextKeyFrame(int strtIndx) {
            TrackClips.Sort();
            foreach (ZuVideoClip clip in TrackClips) {
                int nextKeyFrameInClip = clip.FindNextKeyFrame(strtIndx);
                if (nextKeyFrameInClip > strtIndx) {
                    return nextKeyFrameInClip; }}
            return strtIndx;}

        internal int FindPreviousKeyFrame(int strtIndx) {
            // Walks the list from the end in its current order, without sorting. It returns the
            // first result below strtIndx, or strtIndx itself when none is found.
            for(int i = TrackClips.Count-1;i>=0;i--) {
                ZuVideoClip clip = TrackClips[i];
                int prevKeyFrameInClip = clip.FindPreviousKeyFrame(strtIndx);
                if (prevKeyFrameInClip < strtIndx) {
                    return prevKeyFrameInClip; }}
            return strtIndx;}

        internal void CueVideoTracks(ZuVideoFrameProvider.VideoMode mode) {
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.DerivedFromVideoSource) {
                    clip.CueVideoProvider(mode); }}}

        /// <summary>
        /// Volatile because a background task resets it. While it is false, CueNextVideoClips
        /// returns at once, so only one cueing pass runs at a time.
        /// </summary>
        volatile bool readyToCue = true;
        /// <summary>
        /// Looks at clips not yet finished at curIdx. Video-derived clips already under the
        /// playhead are cued synchronously. Upcoming ones that are not ready are cued together on a
        /// background task, which sets readyToCue back to true when done. The scan stops after the
        /// first clip starting more than 150 frames past curIdx. The loop relies on list order, and
        /// no sort is done here.
        /// </summary>
        internal void CueNextVideoClips(int curIdx, ZuVideoFrameProvider.VideoMode mode) {
            if (!readyToCue) {
                return ; }
            List<ZuVideoClip> clipsToQue = new List<ZuVideoClip>();            
            int CueOffset = 150;
            readyToCue=false;
            foreach (ZuVideoClip clip in TrackClips) {
                if (clip.EndFrameIndx>curIdx) {
                    if (clip.DerivedFromVideoSource) {
                        if (clip.startIndex > curIdx) {
                            if (!clip.VideoSourceIsReady(mode)) {
                                clipsToQue.Add(clip); }}
                        else {
                            clip.CueVideoProvider(mode); }}
                    if (clip.startIndex > curIdx+CueOffset) {
                        break;}}}
            if (clipsToQue.Count > 0) {
                Task.Factory.StartNew(()=>
                {
                    foreach (ZuVideoClip clip in clipsToQue) {
                        clip.CueVideoProvider(mode);}
                    readyToCue=true;
                });
            }
            else {
                readyToCue=true; }}

        /// <summary>
        /// The index must fall inside a clip. In a gap, ClipFromIndex returns null and this call
        /// throws a NullReferenceException.
        /// </summary>
        internal HashSet<String> GetCapturedImageFilenamesFromClipAtFrameIndex(int idx) {
            HashSet<String> retStrings = new HashSet<string>();
            ClipFromIndex(idx).GetImagePaths(Zu3DProject.ImageType.Captured, 0, ref retStrings);
            return retStrings; }

        /// <summary>
        /// Negative image IDs are ignored. ignoreClip is matched by ID, so a copy with the same ID
        /// is skipped too.
        /// </summary>
        internal void GetFramesWithImageID(int imageID, ZuVideoClip ignoreClip, 
                                           Zu3DProject.ImageType imgType, 
                                           ref List<AnimationFrame> result) {
            if (imageID < 0) { return; }
            foreach (ZuVideoClip clip in TrackClips) {
                if (ignoreClip == null || ignoreClip.ID != clip.ID)  {
                    clip.GetFramesWithImageID(imageID, imgType, ref result); }}}

        /// <summary>
        /// Follows the same rules as GetFramesWithImageID but matches drawing IDs.
        /// </summary>
        internal void GetFramesWithDrawingImageID(int drawingImageID, ZuVideoClip ignoreClip, 
                                           ref List<AnimationFrame> result) {
            if (drawingImageID < 0) { return; }
            foreach (ZuVideoClip clip in TrackClips) {
                if (ignoreClip == null || ignoreClip.ID != clip.ID)  {
                    clip.GetFramesWithDrawingID(drawingImageID, ref result); }}}


        internal int ValidFullCapturedImagesCount {
            get {
                int ret = 0;
                foreach (ZuVideoClip clip in TrackClips) {
                    ret += clip.ValidFullCapturedImagesCount; }
                return ret;}}

        /// <summary>
        /// This group operation and the ones that follow pass the live TrackClips list to
        /// ZuTimelineObjectController, so they act on the current list and not on undo snapshots.
        /// </summary>
        internal void ReGroupOrphanedTimelimeObjects(ref Dictionary<Guid, ZuTimelineObject.ZuTimelineObjectGroup> newGroups) {
            ZuTimelineObjectController.ReGroupOrphanedTimelimeObjects(TrackClips, ref newGroups);}

        internal void AddSelectedItemsToGroup(ref ZuTimelineObject.ZuTimelineObjectGroup group) {
            ZuTimelineObjectController.AddSelectedItemsToGroup(TrackClips, ref group); }

        internal void UnGroupSelectedItems() {
            ZuTimelineObjectController.UnGroupSelectedItems(TrackClips); }

        internal void RemapGroupsAfterUndo(ref List<ZuTimelineObject.ZuTimelineObjectGroup> groupsList) {
            ZuTimelineObjectController.RemapGroupsAfterUndo(TrackClips, ref groupsList); }

        /// <summary>
        /// Reads the project's group table through projectReference, which must therefore be set.
        /// </summary>
        internal void CacheGroupReferences(bool removeFromGroups) {
            ZuTimelineObjectController.CacheGroupReferences(TrackClips, ref projectReference.timelineObjectGroups, removeFromGroups); }

        internal void ProcessSplitGroup(ref List<ZuTimelineObject.ZuTimelineObjectGroup> splitGroups, int frmIdx) {
            ZuTimelineObjectController.ProcessSplitGroup(TrackClips, ref splitGroups, frmIdx); }
    }
}
