using System;
using System.Collections.Generic;
using BrataTia;

namespace BeldaRex
{
    /// <summary>
    /// The project's titles, all on the one title track. The collection is the list itself, so
    /// the project saves it as a JSON array of titles and the ZuTimelineObjectController group
    /// helpers run on it directly. Undo and redo keep whole copies of the list, as
    /// ZuSoundManager does for sounds.
    /// </summary>
    [Serializable]
    public class ZuTitleCollection : List<ZuTitle>
    {
        [NonSerialized]
        private UndoRedoList<List<ZuTitle>> undoRedo = new UndoRedoList<List<ZuTitle>>(10);

        internal void SetProjectReference(Zu3DProject projectRef)
        {
            foreach (ZuTitle title in this)
            {
                title.pRef = projectRef;
            }
        }

        /// <summary>
        /// Clones keep their IDs, so clips still find their titles in the copy.
        /// </summary>
        internal ZuTitleCollection CreateFullCopy()
        {
            ZuTitleCollection copy = new ZuTitleCollection();
            copy.AddRange(CreateTitleListCopy());
            return copy;
        }

        private List<ZuTitle> CreateTitleListCopy()
        {
            List<ZuTitle> copy = new List<ZuTitle>();
            foreach (ZuTitle title in this)
            {
                copy.Add(title.CreateClone());
            }
            return copy;
        }

        #region Finding
        internal ZuTitle GetTitleByID(Guid id)
        {
            foreach (ZuTitle title in this)
            {
                if (title.ID == id)
                {
                    return title;
                }
            }
            return null;
        }

        /// <summary>
        /// Titles may overlap on the track. The search runs from the end of the list, so the title
        /// drawn last, on top, is the one found.
        /// </summary>
        internal ZuTitle FindTitle(int frameIndx)
        {
            for (int i = Count - 1; i >= 0; i--)
            {
                if (this[i].IsTitleShowingAtFrame(frameIndx))
                {
                    return this[i];
                }
            }
            return null;
        }

        internal ZuTitleCollection GetTitlesAtFrame(int frameIndx)
        {
            ZuTitleCollection titles = new ZuTitleCollection();
            foreach (ZuTitle title in this)
            {
                if (title.IsTitleShowingAtFrame(frameIndx))
                {
                    titles.Add(title);
                }
            }
            return titles;
        }

        /// <summary>
        /// Longest first, so that a short title drawn over a long one stays visible.
        /// </summary>
        internal void SortByLength()
        {
            Sort((a, b) => b.LengthInFrames.CompareTo(a.LengthInFrames));
        }
        #endregion

        #region Selection
        internal void DeSelectTitles()
        {
            foreach (ZuTitle title in this)
            {
                title.Selected = false;
            }
        }

        internal bool AreTitlesSelected()
        {
            return GetNumberTitlesSelected() > 0;
        }

        internal int GetNumberTitlesSelected()
        {
            int count = 0;
            foreach (ZuTitle title in this)
            {
                if (title.Selected)
                {
                    count++;
                }
            }
            return count;
        }

        internal bool IsTitleAtIndexSelected(int frameIndex)
        {
            foreach (ZuTitle title in this)
            {
                if (title.Selected && title.OverlapsFrameIndex(frameIndex))
                {
                    return true;
                }
            }
            return false;
        }

        internal void SelectTitlesViaSelectionRectangle(RectangleF rect, double topOfTrack, double height, double frameWidth)
        {
            foreach (ZuTitle title in this)
            {
                RectangleF titleRect = new RectangleF(title.StartFrameIndex * frameWidth, topOfTrack,
                    title.LengthInFrames * frameWidth, height);
                if (titleRect.IntersectsWith(rect))
                {
                    title.Selected = true;
                }
            }
        }

        internal void AddSelectedTitlesToGroup(ref ZuTimelineObject.ZuTimelineObjectGroup group)
        {
            this.AddSelectedItemsToGroup(ref group);
        }
        #endregion

        #region Grabs and drawing
        /// <summary>
        /// Only selected titles show grabs. The end grab is tested first, so on a very short title
        /// the end trim wins, as for clips and sounds.
        /// </summary>
        internal ZuTitle CheckForTrimGrab(PointF location, double topOfTrack, double height, out TrimGrabMode mode)
        {
            mode = TrimGrabMode.None;
            foreach (ZuTitle title in this)
            {
                if (title.Selected)
                {
                    if (title.TrimEndGrabRect(topOfTrack, height).Contains(location))
                    {
                        mode = TrimGrabMode.End;
                        return title;
                    }
                    if (title.TrimStartGrabRect(topOfTrack, height).Contains(location))
                    {
                        mode = TrimGrabMode.Start;
                        return title;
                    }
                }
            }
            return null;
        }

        internal ZuTitle CheckFadeTrimGrab(PointF location, double topOfTrack, double height, out FadeDirection mode)
        {
            mode = FadeDirection.None;
            foreach (ZuTitle title in this)
            {
                if (title.Selected)
                {
                    if (title.FadeIn && title.FadeInGrabRect(topOfTrack, height).Contains(location))
                    {
                        mode = FadeDirection.FadeIn;
                        return title;
                    }
                    if (title.FadeOut && title.FadeOutGrabRect(topOfTrack, height).Contains(location))
                    {
                        mode = FadeDirection.FadeOut;
                        return title;
                    }
                }
            }
            return null;
        }

        internal void DrawGrabRects(BrataTiaContext g, int FirstVisibleIndx, int LastVisibleIndx, double topOfTrack, double height)
        {
            foreach (ZuTitle title in this)
            {
                if (title.Selected && title.EndFrameIndx >= FirstVisibleIndx && title.StartFrameIndex <= LastVisibleIndx)
                {
                    title.DrawGrabHandles(g, topOfTrack, height);
                }
            }
        }

        internal void DrawTitleFades(BrataTiaContext g, int FirstVisibleIndx, int LastVisibleIndx, double topOfTrack, double height)
        {
            foreach (ZuTitle title in this)
            {
                title.DrawFades(g, FirstVisibleIndx, LastVisibleIndx, topOfTrack, height, height);
            }
        }
        #endregion

        #region Editing
        /// <summary>
        /// With moveOtherTitles the titles after it close the gap, as when the clip holding the
        /// title is deleted with it.
        /// </summary>
        internal void RemoveAndDispose(ZuTitle title, bool moveOtherTitles = false)
        {
            Remove(title);
            title.Dispose();
            if (moveOtherTitles)
            {
                title.projectReference.MoveTitlesBack(title.EndFrameIndx, title.Duration);
            }
        }

        internal List<ZuTimelineObject> CopySelectedTitles()
        {
            List<ZuTimelineObject> titlesToCopy = new List<ZuTimelineObject>();
            foreach (ZuTitle title in this)
            {
                if (title.Selected)
                {
                    titlesToCopy.Add(title.CreateCopy());
                }
            }
            return titlesToCopy;
        }

        /// <summary>
        /// The selected titles themselves leave the list and are returned.
        /// </summary>
        internal List<ZuTimelineObject> CutSelectedTitles()
        {
            List<ZuTimelineObject> titlesToMove = new List<ZuTimelineObject>();
            foreach (ZuTitle title in this)
            {
                if (title.Selected)
                {
                    titlesToMove.Add(title);
                }
            }
            foreach (ZuTitle title in titlesToMove)
            {
                Remove(title);
            }
            return titlesToMove;
        }

        /// <summary>
        /// Splits the selected titles that the frame lies strictly inside, the rule by which
        /// EnableSplitTimelineObjectButton offers a title split.
        /// </summary>
        internal void SplitTitlesAtIndex(int frameIndex)
        {
            List<ZuTitle> titlesToSplit = new List<ZuTitle>();
            foreach (ZuTitle title in this)
            {
                if (title.Selected && title.StartFrameIndex < frameIndex && title.EndFrameIndx > frameIndex)
                {
                    titlesToSplit.Add(title);
                }
            }
            foreach (ZuTitle title in titlesToSplit)
            {
                SplitTitle(title, frameIndex);
            }
        }

        /// <summary>
        /// The title keeps the part before frameIndex and a copy takes the rest. As with a split
        /// clip, the copy is not linked to a clip and only it keeps the exit effect; the entrance
        /// effect stays on the first part. The copy records the group in exTimelineObjectGroupID
        /// (CreateCopy), so regrouping puts the second parts in a group of their own.
        /// </summary>
        internal void SplitTitle(ZuTitle title, int frameIndex)
        {
            ZuTitle newTitle = title.CreateCopy();
            newTitle.AssociatedClipID = Guid.Empty;
            newTitle.EntranceEffect = ZuTitle.TitleEffects.None;
            title.ExitEffect = ZuTitle.TitleEffects.None;

            newTitle.startFrame = frameIndex;
            newTitle.Duration = title.EndFrameIndx - frameIndex;
            title.Duration = frameIndex - title.StartFrameIndex;
            Add(newTitle);

            if (title.TimelineObjectGroupID == Guid.Empty)
            {
                newTitle.Selected = false;
                title.Selected = true;
            }
        }
        #endregion

        #region Undo
        /// <summary>
        /// Stores copies of the titles as they are now, newest first; only the newest 10 are
        /// kept.
        /// </summary>
        internal void SaveStateForUndo()
        {
            undoRedo.PushItem(CreateTitleListCopy(), UndoRedoType.Undo);
        }

        /// <summary>
        /// The live titles leave their groups (keeping the group in tmpTimelineObjectGroupID, so
        /// a redo regroups them) and go to the redo list as they are.
        /// </summary>
        private void SaveStateForRedo()
        {
            ZuTimelineObjectController.CacheGroupReferences(this, ref Zu3DProject.theProject.timelineObjectGroups, true);
            undoRedo.PushItem(new List<ZuTitle>(this), UndoRedoType.Redo);
        }

        internal bool Undo()
        {
            List<ZuTitle> titles = undoRedo.PopItem(UndoRedoType.Undo);
            if (titles == null)
            {
                return false;
            }
            SaveStateForRedo();
            ReplaceTitles(titles);
            return true;
        }

        internal bool Redo()
        {
            List<ZuTitle> titles = undoRedo.PopItem(UndoRedoType.Redo);
            if (titles == null)
            {
                return false;
            }
            SaveStateForUndo();
            ReplaceTitles(titles);
            return true;
        }

        private void ReplaceTitles(List<ZuTitle> titles)
        {
            Clear();
            AddRange(titles);
        }
        #endregion
    }
}
