/*
 * Holds a fixed number of animation frame slots, plus parallel per-slot arrays of transparency,
 * transform and crop rectangle. All four arrays are sized once in the constructor, so index i in
 * each belongs to the same slot. Enumeration walks the frame array, so empty slots come out as
 * null. The bounds-checked indexer getter, Selected and RecreatePreviewImage all tolerate those
 * null slots.
 */
using System.Collections;
using System.Collections.Generic;
using BrataTia;

namespace BeldaRex
{
    public class AnimationFrameCollection : IEnumerable, IEnumerator
    {
        #region Members
        /// <summary>
        /// Slots start null and are filled only through the indexer setter.
        /// </summary>
        AnimationFrame[] theList;
        /// <summary>
        /// Parallel to theList: each of these arrays has numberOfTacks entries, and entry i
        /// describes frame slot i.
        /// </summary>
        public double[] FrameTransparency;
        public ZuMatrixData[] FrameTransform;
        public RectangleF[] cropRect;
        #endregion Members

        #region Implementations
        public System.Collections.IEnumerator GetEnumerator()
        {
            return theList.GetEnumerator();
        }

        bool System.Collections.IEnumerator.MoveNext()
        {
            return theList.GetEnumerator().MoveNext();
        }

        void System.Collections.IEnumerator.Reset()
        {
            theList.GetEnumerator().Reset();
        }

        object System.Collections.IEnumerator.Current
        {
            get { return theList.GetEnumerator().Current; }
        }
        #endregion Implementations

        #region Constructor

        /// <summary>
        /// Setup the tacks...
        /// </summary>
        /// <param name="numberOfTacks"></param>
        public AnimationFrameCollection(int numberOfTacks)
        {
            this.theList = new AnimationFrame[numberOfTacks];
            this.FrameTransparency = new double[numberOfTacks];
            this.FrameTransform = new ZuMatrixData[numberOfTacks];
            this.cropRect = new RectangleF[numberOfTacks];
        }

        /// <summary>
        /// Accessor
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public AnimationFrame this[int index]
        {
            get
            {
                // An out-of-range index returns null instead of throwing: index 5 on a 3-slot
                // collection gives null. The setter has no such check, so the array throws there.
                if (this.theList.Length > index && index >= 0)
                {
                    return this.theList[index];
                }
                else
                {
                    return null;
                }
            }
            set { this.theList[index] = value; }
        }

        public int Length
        {
            get
            {
                return this.theList.Length;
            }
        }

        /// <summary>
        /// True as soon as any non-null frame reports Selected; false for a collection whose slots
        /// are all empty.
        /// </summary>
        public bool Selected
        {
            get
            {
                foreach (var item in this.theList)
                {
                    if (item != null && item.Selected)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        #endregion Constructor

        /// <summary>
        /// Sizes are truncated to whole pixels, so a width of 640.7 becomes 640. The whole area is
        /// filled with the project's default background colour, and the context's underlying image
        /// is returned after the context is disposed.
        /// </summary>
        internal BrataTia.ZuImage GetOutputProductionFrameBitmap(SizeF frameSize)
        {
            var g = new BrataTiaContext((int)frameSize.Width, (int)frameSize.Height);
            g.FillRectangle(Zu3DProject.theProject.DefaultBackgroundColour, new RectangleF(0, 0, frameSize.Width, frameSize.Height));
            var img = g.UnderLyingImage;
            g.Dispose();
            return img;
        }

        public void RecreatePreviewImage(SizeF desiredSize)
        {
            // The enumerator comes from theList, so items arrive as object and need the cast
            // below; null slots are skipped.
            foreach (var frame in this)
            {
                if (frame != null)
                {
                    (frame as AnimationFrame).RecreateCapturePreviewImage(desiredSize);
                }
            }
        }
    }

}
