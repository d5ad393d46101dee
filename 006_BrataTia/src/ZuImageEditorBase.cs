/*
 * Base for image editors: a subclass supplies the stored image through theImage, and this class
 * edits it by building a new ZuImage and swapping it in while holding ImageLocker. Brush drawing
 * is a session: StartDrawingWithBrush creates or reuses a ZuWinImageEditor, DrawBrush and DrawLine
 * paint into it and publish its image after each call, and StopDrawing disposes it. Selections go
 * through CutCopyClearSelection for copying and clearing, CommitSelection for drawing back under a
 * transform, and MagicWandSelect for building a path. baseImageSize is kept apart from the image
 * and is the only field marked for JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using BeldaRex;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class ZuImageEditorBase
    {
        /// <summary>
        /// Held wherever theImage is read for drawing or replaced. Monitor locks are re-entrant, so
        /// the nested locks in CutCopyClearSelection do not block.
        /// </summary>
        protected object ImageLocker = new object();

        public ZuImageEditorBase()
        {
            
        }

        // Added as copyofzuimage kept locking and slowing processing. This is an interim solution
        //until images have been properly parallelized.
        //Use inside a critical section.
        public ZuImage GetImageCopy()
        {
            // Returns null when there is no image. The clone is taken under the lock, so swaps
            // done under the same lock cannot happen mid-copy.
            ZuImage cpyimg = null;
                lock (ImageLocker)
                    if (theImage != null)
                        cpyimg = theImage.Clone();
            return cpyimg;
        }

        #region common methods (don't care if image is saved to memory or disk)

       
        public abstract void LoadImagesFromDisk(bool forceCreateNewImage = false);

        public abstract void SaveImageToDisk();

        /// <summary>
        /// The subclass decides where and how the image is stored; every edit in this class assigns
        /// a new ZuImage to it.
        /// </summary>
        protected abstract ZuImage theImage { get; set; }

        /// <summary>
        /// Logical image size, serialized to JSON. In this class it is set from the image only when
        /// StartDrawingWithBrush finds it empty, and other edits leave it unchanged.
        /// </summary>
        [JsonProperty]
        protected SizeF baseImageSize;
        
        public SizeF FullSize { get { return baseImageSize; } }

        /// <summary>
        /// Width over height, so 300 × 200 gives 1.5. It is zero when the height is not positive.
        /// </summary>
        public double AspectRatio { get { if (baseImageSize.Height > 0) return baseImageSize.Width / baseImageSize.Height; else return 0; } }

        public void RecreateImageWithNewAspectRatio(double desiredAspectRatio)
        {
            // This is an exact double comparison, so any difference, however small, goes on to
            // rebuild the image.
            if (this.AspectRatio == desiredAspectRatio)
                return;

            if (theImage == null || !theImage.isValid)
                return;

            double newWidth, newHeight, offsetX, offsetY;

            newHeight = this.baseImageSize.Height;
            newWidth = this.baseImageSize.Width;
            offsetX = 0; offsetY = 0;

            // The image is too wide, so the height is padded. At width 200, ratio 1 gives height
            // 200, and the offset is half the difference.
            if (this.AspectRatio > desiredAspectRatio) // Pad Height
            {
                newHeight = this.baseImageSize.Width / desiredAspectRatio;
                offsetY = (newHeight - this.baseImageSize.Height) / 2;
            }
            else if (this.AspectRatio < desiredAspectRatio) // Pad Width
            {
                // The image is too tall, so the width is padded: the height times the ratio.
                newWidth = this.baseImageSize.Height * desiredAspectRatio;
                offsetX = (newWidth - this.baseImageSize.Width) / 2;
            }

            // For example, a 300 × 200 image padded to ratio 1 gets a 300 × 300 context and is
            // drawn at (0, 50, 300, 200). The new size is truncated to whole pixels.
            BrataTiaContext zuG = BrataTiaContext.ForImage((int)newWidth, (int)newHeight);            
            lock (ImageLocker)
            {
                // The old image is disposed and replaced within one lock, so readers under the
                // lock never see the disposed one. baseImageSize is not updated, so FullSize and
                // AspectRatio keep reporting the unpadded size.
                zuG.DrawImage(theImage, new RectangleF(offsetX, offsetY, baseImageSize.Width,baseImageSize.Height), true);
                theImage.Dispose();
                theImage = zuG.UnderLyingImage;
            }
        }

        public bool ValidImage { get { lock(ImageLocker) return ((theImage != null && theImage.isValid));  } }

        public bool HasValidImage { get { lock (ImageLocker) return (theImage != null && theImage.isValid); } }

        public abstract void Dispose();

        protected string fullSavePath;

        protected string FullSavePath { get { return fullSavePath; } }

        public void SetImagePath(string flImgPath)
        {
            fullSavePath = flImgPath;
        }

        /// <summary>
        /// Renders a part of the ZuImageEditor's ZuImage within a given Rectangle.
        /// Like windows undo, this method can be used to preview without cleaning up. 
        /// User of this method may have to Invalidate() and Update() the display underneath.
        /// </summary>
        public virtual void DrawTheImage(BrataTiaContext g, RectangleF destRect, RectangleF unScaledSourceRect, ZuImageTools.ResizeImageMode resizeMode)
        {
            // ZuImageTools.ScaleSourceRect scales the source rectangle against the image's pixel
            // size for the resize mode. The whole call runs under the lock, so the image cannot be
            // swapped while it is drawn.
            lock (ImageLocker)
                g.DrawImage(theImage, destRect, ZuImageTools.ScaleSourceRect(unScaledSourceRect, destRect, (SizeF)theImage.Size, resizeMode), true);
        }
        #endregion

        #region draw on the image with brush (eg. pen or paintbrush)

        // Should be initialized when doing StartDrawingWithBrush()
        ZuWinImageEditor tmpDrawingContext;

        /// <summary>
        /// Hack to improve draw performance. Need to create a marker class that is initialized by calling this.
        /// Call this and follow it up with DrawBrush(), DrawLine() or StopDrawing()
        /// </summary>
        public virtual void StartDrawingWithBrush()
        {

            // An empty baseImageSize is first filled from a valid image. If it is still empty,
            // there is no size for a blank canvas and no session starts.
            if (baseImageSize == SizeF.Empty && theImage != null && theImage.isValid)
                baseImageSize = (SizeF)theImage.Size;

            if (baseImageSize == SizeF.Empty)
                return;

            lock (ImageLocker)
            {
                // An existing session is reused. Otherwise the session wraps the current image or,
                // without a valid one, a blank canvas of baseImageSize.
                if (tmpDrawingContext == null)
                {
                    if (theImage != null && theImage.isValid)
                        tmpDrawingContext = ZuWinImageEditor.FromImage(theImage);
                    else
                        tmpDrawingContext = ZuWinImageEditor.ForImage((int)baseImageSize.Width, (int)baseImageSize.Height);
                }
            }
        }

        public ZuImage ActiveImage
        {
            get {
                return theImage; }
        }

        // on each mouse move event, call DrawBrush() to fill gaps in mouse events
        public virtual void DrawBrush(ZuBrush brush, PointF pos)
        {
            // Does nothing unless StartDrawingWithBrush created a context.
            if (tmpDrawingContext == null) return;

            tmpDrawingContext.DrawBrush(brush, pos); // uses one segment to "fill polygon gaps" i.e. when the user moves the mouse quicky relative to mouse events           

            // Each stroke publishes the context's image as theImage; the previous theImage is not
            // disposed here.
            lock (ImageLocker)
                theImage = tmpDrawingContext.UnderLyingImage;
        }

        public virtual void DrawLine(ZuBrush brush, PointF fromPoint, PointF toPoint)
        {
            if (tmpDrawingContext == null) return;

            tmpDrawingContext.DrawLine(fromPoint, toPoint, brush); // uses one segment to "fill polygon gaps" i.e. when the user moves the mouse quicky relative to mouse events

            lock (ImageLocker)
                theImage = tmpDrawingContext.UnderLyingImage;
        }
        
        /// <summary>
        /// theImage still refers to the last image published by DrawBrush or DrawLine, and a later
        /// start creates a new context.
        /// </summary>
        public virtual void StopDrawing()
        {
            if (tmpDrawingContext != null)
                tmpDrawingContext.Dispose();
            tmpDrawingContext = null;
        }

        #endregion

        #region selection

        enum CutCopyClearMode { Cut, Copy, Clear } 

        public virtual ZuImage CutSelection(ZuPath SelectionPath)
        {
            return CutCopyClearSelection(SelectionPath, CutCopyClearMode.Cut);
        }

        public virtual ZuImage CopySelection(ZuPath SelectionPath)
        {
            return CutCopyClearSelection(SelectionPath, CutCopyClearMode.Copy);
        }
        
        // again, this can return a image.Clone
        private ZuImage CutCopyClearSelection(ZuPath TransformedSelectionPath, CutCopyClearMode mode)
        {

            // Everything, including the clear step, runs inside this lock, so no swap elsewhere
            // under ImageLocker can come between the read and the replace.
            lock (ImageLocker)
            {
                if (theImage != null)
                {
                    ZuPath SelectionPath = TransformedSelectionPath;

                    if (SelectionPath == null)
                        return null;

                    RectangleF bounds = SelectionPath.GetBounds();

                    // The origin is floored and the size ceiled separately, so bounds (10.4, 5.7,
                    // 20.2, 3.1) become (10, 5, 21, 4).
                    RectangleF boundsNew = new RectangleF(
                        (float)(Math.Floor(bounds.X)),
                        (float)(Math.Floor(bounds.Y)),
                        (float)Math.Ceiling(bounds.Width),
                        (float)Math.Ceiling(bounds.Height));

                    // An empty box returns null before anything is copied or cleared.
                    if (boundsNew.Width <= 0 || boundsNew.Height <= 0)
                        return null;

                    ZuImage copycutimg = null;

                    if (mode != CutCopyClearMode.Clear)
                    {
                        // The copy is shifted so the top-left of its bounds sits at (0, 0),
                        // matching the copy canvas.
                        ZuPath pathRelativeToBounds = new ZuPath();
                        pathRelativeToBounds = SelectionPath.Copy();
                        ZuMatrix offset = new ZuMatrix();
                        offset.Translate(-SelectionPath.GetBounds().X, -SelectionPath.GetBounds().Y);
                        pathRelativeToBounds.Transform(offset);

                        BrataTiaContext contextCopy = BrataTiaContext.ForImage((int)boundsNew.Width, (int)boundsNew.Height);
                        ZuWinImageEditor imageEditorCopy = new ZuWinImageEditor((int)boundsNew.Width, (int)boundsNew.Height);

                        // A box that starts left of the image is trimmed to the part inside, so X
                        // -5 with width 20 becomes X 0 with width 15. If the box lies wholly to
                        // the left, the method returns null without clearing anything.
                        if (boundsNew.X < 0)
                        {
                            if (Math.Abs(boundsNew.X)<boundsNew.Width)
                            {
                                boundsNew.Width = boundsNew.Width + boundsNew.X;
                                boundsNew.X = 0;
                            }
                            else
                                return null;
                        }
                        if (boundsNew.Y < 0)
                        {
                            if (Math.Abs(boundsNew.Y) < boundsNew.Height)
                            {
                                boundsNew.Height = boundsNew.Height + boundsNew.Y;
                                boundsNew.Y = 0;
                            }
                            else
                                return null;
                        }

                        // The copy blend takes the rectangle's pixels as they are, alpha included,
                        // rather than blending them.
                        // A trimmed part keeps its place in the selection's box, where the mask is.
                        imageEditorCopy.DrawImage(theImage, new RectangleF(boundsNew.X - (float)Math.Floor(bounds.X), boundsNew.Y - (float)Math.Floor(bounds.Y), boundsNew.Width, boundsNew.Height), boundsNew, WriteableBitmapExtensions.BlendMode.Copy);

                        // Clipping to the shifted path leaves pixels outside the selection shape
                        // out of the copy.
                        contextCopy.SetClip(pathRelativeToBounds);

                        contextCopy.DrawImage(imageEditorCopy.UnderLyingImage, contextCopy.VisibleRect, true);

                        copycutimg = contextCopy.UnderLyingImage;
                        imageEditorCopy.Dispose();
                        pathRelativeToBounds.Dispose();
                        offset.Dispose();
                        contextCopy.Dispose();
                    }
                    // Cut and Clear both erase the selection in place; only Copy skips this step.
                    if (mode != CutCopyClearMode.Copy)
                    {
                        ZuWinImageEditor pixeliseimg;
                        lock (ImageLocker)
                            pixeliseimg = new ZuWinImageEditor(theImage);

                        // Flattening turns curves into line segments, and only PolyLineSegment
                        // points are collected. Points from every figure are joined into one list
                        // and filled as one polygon, using image coordinates rather than the
                        // shifted ones used for the copy.
                        PathGeometry pgop = SelectionPath.basePathGeom.GetFlattenedPathGeometry();

                        List<PointF> ptlist = new List<PointF>();

                        foreach (PathFigure pf in pgop.Figures)
                        {                            
                            foreach (System.Windows.Media.PathSegment ps in pf.Segments)
                            {
                                if (ps is PolyLineSegment)
                                {
                                    foreach (System.Windows.Point pt in ((PolyLineSegment)ps).Points)
                                        ptlist.Add(new PointF((float)pt.X, (float)pt.Y));
                                }
                            }
                        }
                        // The polygon is filled with ZuColor.Transparent on a separate editor
                        // built from theImage, and that editor's image then replaces theImage.
                        pixeliseimg.FillPolygon(ZuColor.Transparent, ptlist.ToArray());

                        lock (ImageLocker) {
                            if (theImage != null) theImage.Dispose();
                                theImage = pixeliseimg.UnderLyingImage;
                        }

                        pixeliseimg.Dispose();
                    }

                    // Whenever the method gets this far, the caller's selection path is disposed
                    // here, so it must not be reused afterwards.
                    SelectionPath.Dispose();

                    return copycutimg;

                }
                return null;
            }
        }

        public virtual void CommitSelection(ZuImage imgMoveSelection, ZuPath TranformedSelectionPath, ZuMatrix userTransformations, bool disposeImage)
        {
            if (imgMoveSelection != null)
            {
                // An empty selection box leaves the image unchanged.
                RectangleF bounds = TranformedSelectionPath.GetBounds();
                if (bounds == RectangleF.Empty)
                    return;

                RectangleF boundsNew = new RectangleF(
                        (float)(Math.Floor(bounds.X)),
                        (float)(Math.Floor(bounds.Y)),
                        (float)Math.Ceiling(bounds.Width),
                        (float)Math.Ceiling(bounds.Height));

                BrataTiaContext context;
                // Without an image, the selection is drawn on a blank canvas of baseImageSize
                // instead.
                lock (ImageLocker) 
                    if (theImage == null) {context = BrataTiaContext.ForImage((int)baseImageSize.Width, (int)baseImageSize.Height); }
                    else {context = BrataTiaContext.FromImage(theImage); }

                // The user matrix is set on the context before drawing, so the selection drawn at
                // the rounded box is placed through that transform.
                context.ApplyMatrix(userTransformations);
                context.EnableHighQuality();

                context.DrawImage(imgMoveSelection, boundsNew, true);
                lock (ImageLocker)
                {
                    // The old image is disposed under the lock before the result replaces it.
                    if (theImage != null) theImage.Dispose();
                    theImage = context.UnderLyingImage;
                }
                context.Dispose();

                // Setting the parameter to null clears only the local reference; the caller's
                // reference still points to the disposed image.
                if (disposeImage)
                {
                    imgMoveSelection.Dispose();
                    imgMoveSelection = null;
                }

            }
        }

        public virtual ZuPath MagicWandSelect(Point pos, byte threshold)
        {
            ZuPath SelectionPath;

            lock (ImageLocker)
            {
                // Returns null when there is no image or when ZuImageTools.FillGraphicsPathMaker
                // makes no path from the seed point and threshold. The path is built under the
                // lock, so the image cannot be swapped while it is read.
                if (theImage == null) return null;

                SelectionPath = ZuImageTools.FillGraphicsPathMaker(theImage,
                     pos, threshold);
                if (SelectionPath == null)
                    return null;
            }
            return SelectionPath;
        }

        #endregion
    }
}
