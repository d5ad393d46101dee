/*
 * Checks the timeline model without a window: title collections, the undo list, and video track
 * edits on projects from TestProject. Titles come from a helper that sets start, duration and
 * selection. A grouped move is done once per pass through the static tmpProcessedGroups, so these
 * classes share the TimelineGroups collection and the tests clear it before each move. Track
 * results are compared as strings of clip frame ranges. The undo and speed tests run in their own
 * application domain and pass those strings back through SetData and GetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BeldaRex;
using Xunit;

namespace Tests
{
    // Moving a grouped object uses ZuTimelineObjectController.tmpProcessedGroups (static).
    [Collection("TimelineGroups")]
    public class TitleCollectionTests
    {
        /// <summary>
        /// Builds a title covering the frames from start up to, but not including, start +
        /// duration.
        /// </summary>
        static ZuTitle Title(int start, int duration, bool selected = false)
        {
            var title = new ZuTitle();
            title.StartFrame = start;
            title.Duration = duration;
            title.Selected = selected;
            return title;
        }

        /// <summary>
        /// AddSelectedTitlesToGroup fills the group passed by ref with the selected titles; the
        /// group is returned so tests can compare its ID and members.
        /// </summary>
        static ZuTimelineObject.ZuTimelineObjectGroup GroupSelected(ZuTitleCollection titles)
        {
            var group = new ZuTimelineObject.ZuTimelineObjectGroup();
            titles.AddSelectedTitlesToGroup(ref group);
            return group;
        }

        [Fact]
        public void OverlappingTitlesAreFoundTopmostFirst()
        {
            // One title covers frames 10 to 19, the other covers 0 to 99.
            var titles = new ZuTitleCollection { Title(10, 10), Title(0, 100) };
            titles.SortByLength();

            // After sorting, the longest title comes first, yet FindTitle(15) gives the 10-frame
            // title. Frame 100 lies past both end frames, frame 19 is in both titles and frame 20
            // only in the long one.
            Assert.Equal(100, titles[0].Duration);
            Assert.Equal(10, titles.FindTitle(15).Duration);
            Assert.Equal(100, titles.FindTitle(50).Duration);
            Assert.Null(titles.FindTitle(100));
            Assert.Equal(2, titles.GetTitlesAtFrame(19).Count);
            Assert.Single(titles.GetTitlesAtFrame(20));
        }

        [Fact]
        public void SplitTitleLeavesTwoTitlesOverTheSameFrames()
        {
            var title = Title(10, 40, true);
            var titles = new ZuTitleCollection { title };

            // Splitting at the title's own start frame changes nothing.
            titles.SplitTitlesAtIndex(10);
            Assert.Single(titles);

            // Splitting [10,50) at 30 gives [10,30), which keeps fade-in, the ID and the
            // selection, and a new title [30,50) with fade-out.
            titles.SplitTitlesAtIndex(30);
            var second = titles.FindTitle(30);
            Assert.Equal(2, titles.Count);
            Assert.NotEqual(title.ID, second.ID);
            Assert.Equal(new[] { 10, 30 }, new[] { title.StartFrameIndex, title.EndFrameIndx });
            Assert.Equal(new[] { 30, 50 }, new[] { second.StartFrameIndex, second.EndFrameIndx });
            Assert.True(title.FadeIn && !title.FadeOut);
            Assert.True(!second.FadeIn && second.FadeOut);
            Assert.True(title.Selected && !second.Selected);
        }

        [Fact]
        public void CopiedTitlesAreNewTitlesAndCutTitlesLeaveTheList()
        {
            var kept = Title(0, 10);
            var picked = Title(20, 10, true);
            var titles = new ZuTitleCollection { kept, picked };

            // The copy is a new title with its own ID and the same start frame, and the list is
            // unchanged; a cut returns the same instance and removes it.
            var copy = (ZuTitle)Assert.Single(titles.CopySelectedTitles());
            Assert.Equal(2, titles.Count);
            Assert.NotEqual(picked.ID, copy.ID);
            Assert.Equal(20, copy.StartFrameIndex);

            Assert.Same(picked, Assert.Single(titles.CutSelectedTitles()));
            Assert.Same(kept, Assert.Single(titles));
        }

        [Fact]
        public void GroupedTitlesSelectAndMoveTogetherOncePerPass()
        {
            var a = Title(0, 10, true);
            var b = Title(20, 10, true);
            var titles = new ZuTitleCollection { a, b };
            GroupSelected(titles);

            // Deselecting one grouped title deselects the other as well.
            a.Selected = false;
            Assert.False(b.Selected);

            ZuTimelineObjectController.tmpProcessedGroups.Clear();
            // Moving a from 0 to 4 moves b by the same 4, from 20 to 24. Setting b to 100 in the
            // same pass has no effect, because the group has already been processed.
            a.startFrame = 4;
            b.startFrame = 100;
            Assert.Equal(new[] { 4, 24 }, new[] { a.StartFrameIndex, b.StartFrameIndex });

            ZuTimelineObjectController.tmpProcessedGroups.Clear();
            // After clearing, moving b from 20 to 30 moves a by 6 as well, to 10.
            b.startFrame = 30;
            Assert.Equal(new[] { 10, 30 }, new[] { a.StartFrameIndex, b.StartFrameIndex });

            // Selecting b again lets UnGroupSelectedItems act, and both titles' group IDs become
            // empty.
            b.Selected = true;
            titles.UnGroupSelectedItems();
            Assert.Equal(Guid.Empty, a.TimelineObjectGroupID);
            Assert.Equal(Guid.Empty, b.TimelineObjectGroupID);
        }

        [Fact]
        public void SecondHalvesOfASplitGroupFormANewGroup()
        {
            // Both titles, [0,40) and [10,50), cross frame 20. The split leaves four titles: the
            // first halves stay in the old group, and the second halves, starting at 20, end up in
            // one new group with a new ID.
            var a = Title(0, 40, true);
            var b = Title(10, 40, true);
            var titles = new ZuTitleCollection { a, b };
            var group = GroupSelected(titles);

            titles.SplitTitlesAtIndex(20);
            var newGroups = new Dictionary<Guid, ZuTimelineObject.ZuTimelineObjectGroup>();
            titles.ReGroupOrphanedTimelimeObjects(ref newGroups);

            var newGroup = Assert.Single(newGroups.Values);
            Assert.NotEqual(group.ID, newGroup.ID);
            Assert.Equal(4, titles.Count);
            foreach (var title in titles)
            {
                Assert.True(title.StartFrameIndex == 20 ? newGroup.Contains(title) : group.Contains(title));
            }
        }

        [Fact]
        public void GroupsComeBackUnderTheirOldIDAfterUndo()
        {
            var a = Title(0, 10, true);
            var b = Title(20, 10, true);
            var titles = new ZuTitleCollection { a, b };
            var group = GroupSelected(titles);
            var groups = new List<ZuTimelineObject.ZuTimelineObjectGroup> { group };

            // Passing true clears each title's group ID while caching the references. The list is
            // then emptied, so RemapGroupsAfterUndo must rebuild the group under its old ID with
            // both titles in it.
            titles.CacheGroupReferences(ref groups, true);
            Assert.Equal(Guid.Empty, a.TimelineObjectGroupID);
            groups.Clear();

            titles.RemapGroupsAfterUndo(ref groups);
            var restored = Assert.Single(groups);
            Assert.Equal(group.ID, restored.ID);
            Assert.True(restored.Contains(a) && restored.Contains(b));
        }
    }

    public class UndoListTests
    {
        [Fact]
        public void UndoRedoListKeepsTheNewestAndPushesOpposites()
        {
            // Capacity 2: the first push returns null, and the third returns the oldest item, "a",
            // which drops out.
            var list = new UndoRedoList<string>(2);
            Assert.Null(list.PushItem("a", UndoRedoType.Undo));
            list.PushItem("b", UndoRedoType.Undo);
            Assert.Equal("a", list.PushItem("c", UndoRedoType.Undo));

            // PushOppositeItem with Undo puts "c" on the redo side. Once "b" is popped, nothing is
            // left, since "a" was dropped.
            Assert.Equal("c", list.PopItem(UndoRedoType.Undo));
            list.PushOppositeItem("c", UndoRedoType.Undo);
            Assert.Equal("c", list.PopItem(UndoRedoType.Redo));
            Assert.Equal("b", list.PopItem(UndoRedoType.Undo));
            Assert.Null(list.PopItem(UndoRedoType.Undo));
        }
    }
}

namespace Tests
{
    // Video tracks and clips of a project made in memory (no folder, no window). Saving for undo
    // clears ZuTimelineObjectController.tmpProcessedGroups. What gives its undo entry a text
    // through LocalizeTools (track add and delete, the project's hold frame) can't run here: the
    // string table is read from the entry assembly, which the test host lacks.
    [Collection("TimelineGroups")]
    public class VideoTrackEditTests
    {
        static Zu3DProject Project(out ZuVideoTrackList tracks)
        {
            // On mono a class with a ZuImage (WPF) field loads only while ZuImage has not yet
            // failed to load, which copying a clip for undo tries: the classes with one that these
            // edits use load first.
            foreach (Type t in new[] { typeof(ZuVideoClip), typeof(ChromaEngine), typeof(ZuSound) })
                RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            return TestProject.Create(out tracks);
        }

        static void Place(Zu3DProject p, ZuVideoTrack track, int start, int length)
        {
            // Puts length empty frames into the track starting at frame start.
            track.PlaceFramesAtIndex(Enumerable.Range(0, length).Select(i => AnimationFrame.CreateEmptyFrame(p)).ToList(), start);
        }

        // The clips' frame ranges, start inclusive, end exclusive, in frame order.
        static string Ranges(ZuVideoTrack track)
        {
            // Only frames -5 to 54 are scanned, so a clip lying wholly outside them is not listed;
            // gaps give null, and a clip spanning many frames is kept once.
            return string.Join(" ", Enumerable.Range(-5, 60).Select(track.ClipFromIndex).Where(c => c != null).Distinct()
                .Select(c => "[" + c.StartFrameIndex + "," + c.EndFrameIndx + ")"));
        }

        // Copying a clip for undo makes mono fail to load ZuImage, and with it every class that
        // holds one, for the rest of the process (the other tests open projects): the undo runs in
        // an application domain of its own.
        [Fact]
        public void UndoOfAFrameAndClipEditRewindsOneStep()
        {
            // The domain gets this one's setup so it loads the same assemblies. Unloading it in
            // finally removes the failed ZuImage load along with it.
            AppDomain domain = AppDomain.CreateDomain("Undo", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(PasteTwiceThenUndoAndRedo);
                // The first undo removes the third paste, redo brings it back, and two undos leave
                // only the first five frames, which were never saved for undo.
                Assert.Equal(new[] { "True [0,5) [10,15)", "True [0,5) [10,15) [20,25)", "True True [0,5)", "False" }, (string[])domain.GetData("steps"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void PasteTwiceThenUndoAndRedo()
        {
            var p = Project(out var tracks);
            Place(p, tracks[0], 0, 5);
            // Saving before each later paste makes each undo step take back exactly one paste.
            p.SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditClips, "paste");
            Place(p, tracks[0], 10, 5);
            p.SaveStateForUndo(UndoActionType.EditFrames | UndoActionType.EditClips, "paste");
            Place(p, tracks[0], 20, 5);

            var steps = new List<string>();
            steps.Add(p.Undo() + " " + Ranges(tracks[0]));
            steps.Add(p.Redo() + " " + Ranges(tracks[0]));
            steps.Add(p.Undo() + " " + p.Undo() + " " + Ranges(tracks[0]));
            // No track has a step left to undo.
            steps.Add(tracks.UndoFramesList().ToString());
            // A string array can cross to the calling domain, which reads it with GetData.
            AppDomain.CurrentDomain.SetData("steps", steps.ToArray());
        }

        [Fact]
        public void RippleDeleteOfALeadingGapStartsTheTrackAtFrameZero()
        {
            var p = Project(out var tracks);
            Place(p, tracks[0], 10, 10);
            Place(p, tracks[0], 30, 5);

            // The clips are [10,20) and [30,35). Deleting the leading gap at frame 5 shifts both
            // left by 10.
            tracks[0].UserRippleDeleteEmptyClip(5);
            Assert.Equal("[0,10) [20,25)", Ranges(tracks[0]));
        }

        [Fact]
        public void HoldFramePushesTheFollowingClipsRight()
        {
            var p = Project(out var tracks);
            Place(p, tracks[0], 0, 5);
            Place(p, tracks[0], 5, 5);

            // The first clip grows by 3 frames to [0,8), and the following clip moves right by 3,
            // to [8,13).
            tracks[0].UserHoldFrame(2, 3);
            Assert.Equal("[0,8) [8,13)", Ranges(tracks[0]));
        }

        [Fact]
        public void KeyFrameRemovalAndCropWithNoClipUnderThePlayCursorChangeNothing()
        {
            var p = Project(out var tracks);
            Place(p, tracks[0], 5, 5);

            p.RemoveKeyFrame();
            p.SetActiveClipCrops(new BrataTia.RectangleF(1, 2, 3, 4));
            // With the only clip at [5,10), neither call changes that clip, so its crop stays the
            // empty rectangle.
            Assert.Equal(new BrataTia.RectangleF(), tracks[0].ClipFromIndex(5).CropRectangle);
        }

        [Fact]
        public void FramesInsertedInAGapStartAtTheIndex()
        {
            var p = Project(out var tracks);
            Place(p, tracks[0], 0, 5);
            Place(p, tracks[0], 10, 5);

            tracks[0].InsertNewFrameAtIndex(AnimationFrame.CreateEmptyFrame(p), 2, 7);
            // The new clip [7,9) fills part of the gap, and [10,15) stays where it was.
            Assert.Equal("[0,5) [7,9) [10,15)", Ranges(tracks[0]));
        }

        // ChangeSpeed makes mono fail to load ZuImage, as copying a clip for undo does: it runs in
        // an application domain of its own.
        [Fact]
        public void SpeedChangeOfAStartTrimmedClipKeepsTheTrim()
        {
            AppDomain domain = AppDomain.CreateDomain("Speed", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(TrimThenDoubleTheSpeed);
                // The trim's start at frame 3 survives, and the clip now spans four frames.
                Assert.Equal("[3,7)", (string)domain.GetData("ranges"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void TrimThenDoubleTheSpeed()
        {
            var p = Project(out var tracks);
            Place(p, tracks[0], 0, 10);
            ZuVideoClip clip = tracks[0].ClipFromIndex(0);
            clip.UpdateTrimming(3, 10);

            clip.ChangeSpeed(2);
            // Ranges is read only after the visible frame list is rebuilt.
            clip.ResetVisibleFrameList();
            AppDomain.CurrentDomain.SetData("ranges", Ranges(tracks[0]));
        }
    }
}
