/*
 * Holds one editable drawing image, loads it from and saves it to a path on disk, and paints
 * shapes, flood fills and overlaid images into it. Drawing a shape takes three calls in order:
 * StartDrawingShape records the anchor point and shape kind, UpdateDrawingShape moves the far
 * corner, and StopDrawingShape renders the path from GetPath onto the image. Each edit builds a
 * BrataTiaContext from the current image, or from a blank one, draws into it, disposes the old
 * image and adopts the context's underlying image. Every use of the layer image in this class
 * happens under ImageLocker, and baseImageSize is kept equal to the size of whichever image was
 * last loaded or created.
 */
using System;
using System.Linq;
using BrataTia;
using System.IO;

namespace BeldaRex
{
    public class DrawingLayer : ZuImageEditorBase
    {
        public DrawingLayer()
        {
        }

        public DrawingLayer(SizeF imageSize)
        {
            baseImageSize = imageSize;
        }

        /// <summary>
        /// Takes the save path and size from the frame, so a later LoadImagesFromDisk reads that
        /// frame's file or creates a blank image of the frame's drawing size.
        /// </summary>
        public DrawingLayer(AnimationFrame parentFrame)
        {
            fullSavePath = parentFrame.FullDrawingImagePath;
            SizeF imgSize = parentFrame.DesiredDrawingImageSize;
            baseImageSize = FullImageSize(imgSize);
        }

        private static SizeF MinFullSize = new SizeF(640, 480);
        /// <summary>
        /// Returns the capture size unchanged, so the layer is exactly the requested size.
        /// </summary>
        public static SizeF FullImageSize(SizeF CaptureSize)
        {
            return CaptureSize;
        }

        /// <summary>
        /// If the file is missing or forceCreateNewImage is set, a new blank image is created only
        /// when none exists or the current one reports itself invalid; a valid in-memory image is
        /// kept. Otherwise the file on disk replaces the image in memory.
        /// </summary>
        public override void LoadImagesFromDisk(bool forceCreateNewImage = false)
        {
            if (!System.IO.File.Exists(FullSavePath) || forceCreateNewImage)
            {
                lock (ImageLocker)
                {
                    if ((theImage == null) || !theImage.isValid)
                    {
                        theImage = new ZuImage(baseImageSize);
                    }                    
                    // Syncs the recorded size with the image actually held, which may differ from
                    // baseImageSize when an existing valid image was kept.
                    baseImageSize = theImage.Size;
                }
                return;
            }

            // Get Drawing Layer image
            lock (ImageLocker)
            {
                // The previous image is disposed before the reference is replaced, so the file
                // load never leaves two live images on this layer.
                if (theImage != null) 
                    theImage.Dispose();

                theImage = ZuImage.FromFile(FullSavePath);
                baseImageSize = theImage.Size;
            }
        }

        /// <summary>
        /// Deletes the saved file before dropping the image, so a later LoadImagesFromDisk finds no
        /// file and starts from a blank image of baseImageSize.
        /// </summary>
        public void ClearDrawingImage()
        {
            if (System.IO.File.Exists(FullSavePath))
                System.IO.File.Delete(FullSavePath);

            lock (ImageLocker)
            {
                if (theImage != null)
                {
                    theImage.Dispose();
                    theImage = null;
                }
            }
        }

        /// <summary>
        /// Corners of the shape being dragged, in image coordinates; GetShapePath builds its
        /// bounding box from these two points.
        /// </summary>
        PointF shapeStart = PointF.Empty;
        PointF shapeEnd = PointF.Empty;
        Zu3DProject.DrawingShapes currentShape = Zu3DProject.DrawingShapes.Square;


        private ZuImage _theImage;
        protected override ZuImage theImage
        {
            get { return _theImage; }
            set { _theImage = value; }
        }


        /// <summary>
        /// True between StartDrawingShape and StopDrawingShape; UpdateDrawingShape does not check
        /// it.
        /// </summary>
        private bool drawingShape;
        public bool DrawingShape
        {
            get { return drawingShape; }
            internal set { drawingShape = value; }
        }

        /// <summary>
        /// Sets both corners to the press point, so until UpdateDrawingShape moves the end the
        /// shape has zero width and height.
        /// </summary>
        public void StartDrawingShape(PointF pos, Zu3DProject.DrawingShapes shape)
        {
            shapeStart = pos;
            shapeEnd = pos;
            drawingShape = true;
            currentShape = shape;
        }

        public void UpdateDrawingShape(PointF pos)
        {
            shapeEnd = pos;
        }

        /// <summary>
        /// Commits the shape: takes the final corner, clears the drawing flag and renders into the
        /// existing image, or into a blank context of FullSize whose width and height are truncated
        /// to whole pixels.
        /// </summary>
        internal void StopDrawingShape(BrataTia.PointF pos, double lineWidth, ZuColor StrokeColor, ZuColor FillColor, ShapeFillMode fillMode)
        {
            // Get Image (or create a new one
            lock (ImageLocker)
            {
                shapeEnd = pos;
                drawingShape = false;

                BrataTiaContext context;
                if (theImage != null)
                {
                    context = BrataTiaContext.FromImage(theImage);
                }
                else
                {
                    context = BrataTiaContext.ForImage((int)FullSize.Width, (int)FullSize.Height);
                }

                DrawShape(context, lineWidth, StrokeColor, FillColor, fillMode);


                // The context's underlying image becomes the layer image. As in Fill and
                // OverlayImage, the old image is disposed first.
                if (theImage != null)
                    theImage.Dispose();
                // The new image is read from the context before the context is disposed; the old
                // image was disposed just above.
                theImage = context.UnderLyingImage;
                context.Dispose();
            }
        }

        public enum ShapeFillMode
        {
            NoFill = 0,
            LineAndFill = 1,
            NoLine = 2
        }

        /// <summary>
        /// Draws with offset 0.
        /// </summary>
        void DrawShape(BrataTiaContext g, double lineWidth, ZuColor StrokeColor, ZuColor FillColor, ShapeFillMode fillMode)
        {
            DrawShape(g, lineWidth, StrokeColor, FillColor, fillMode, 0);
        }

        /// <summary>
        /// NoFill only strokes, NoLine only fills, and LineAndFill fills first and then strokes, so
        /// the outline sits on top of the fill. The path is disposed once drawing is done.
        /// </summary>
        void DrawShape(BrataTiaContext g, double lineWidth, ZuColor StrokeColor, ZuColor FillColor, ShapeFillMode fillMode, int offset)
        {
            ZuPath aPath = GetShapePath();

            switch (fillMode)
            {
                case ShapeFillMode.NoFill:
                    g.StrokePath(StrokeColor, lineWidth, aPath);
                    break;
                case ShapeFillMode.NoLine:
                    g.FillPath(FillColor, aPath);
                    break;
                case ShapeFillMode.LineAndFill:
                    g.FillPath(FillColor, aPath);
                    g.StrokePath(StrokeColor, lineWidth, aPath);
                    break;
            }
            aPath.Dispose();
        }

        public ZuPath GetShapePath()
        {          
            return GetPath(shapeStart, shapeEnd, currentShape);
        }

        /// <summary>
        /// Normalizes the drag into a box whose top left is (minX, minY) with width w and height h,
        /// so the drag direction does not change its position. Each shape point is a fraction of w
        /// and h measured from that corner.
        /// </summary>
        public static ZuPath GetPath(PointF shapeStart, PointF shapeEnd, Zu3DProject.DrawingShapes currentShape)
        {
            int offset = 0;
            double minX = Math.Min(shapeStart.X, shapeEnd.X);
            double minY = Math.Min(shapeStart.Y, shapeEnd.Y);
            double w = Math.Abs(shapeEnd.X - shapeStart.X);
            double h =  Math.Abs(shapeEnd.Y - shapeStart.Y);

            // i becomes 1 when the drag ran right to left. Arrow and Lightening use it to mirror
            // their points horizontally: Abs(i - f) gives f when i is 0 and 1 - f when i is 1.
            int i = 0;
            if (shapeStart.X > shapeEnd.X)
            {
                i = 1;
            }

            ZuPath aPath = null;
            switch (currentShape)
            {
                case Zu3DProject.DrawingShapes.Square:
                    // A click with no drag gives w = h = 0 and a degenerate rectangle.
                    aPath = new ZuPath(new RectangleF(minX + offset, minY + offset, w, h));
                    aPath.CloseFigure();
                    break;

                case Zu3DProject.DrawingShapes.Circle:
                    aPath = new ZuPath(false);
                    aPath.AddEllipseInRect(new RectangleF(minX + offset, minY + offset, w, h));
                    aPath.CloseFigure();
                    break;

                case Zu3DProject.DrawingShapes.Star:
                    // Ten points alternate between outer tips at even indices (top at 0.5w,0;
                    // right at w,0.38h; lower corners at 0.8w,h and 0.2w,h; left at 0,0.38h) and
                    // inner corners at odd indices.
                    PointF[] points = new PointF[10];


                    points[0] = new PointF(minX + 0, minY + 0.38f * h);
                    points[1] = new PointF(minX + 0.38f * w, minY + 0.38f * h);
                    points[2] = new PointF(minX + 0.5f * w, minY + 0.0f * h);
                    points[3] = new PointF(minX + 0.61f * w, minY + 0.38f * h);
                    points[4] = new PointF(minX + 1.0f * w, minY + 0.38f * h);
                    points[5] = new PointF(minX + 0.69f * w, minY + 0.62f * h);
                    points[6] = new PointF(minX + 0.8f * w, minY + 1.0f * h);
                    points[7] = new PointF(minX + 0.5f * w, minY + 0.76f * h);
                    points[8] = new PointF(minX + 0.2f * w, minY + 1.0f * h);
                    points[9] = new PointF(minX + 0.31f * w, minY + 0.62f * h);


                    aPath = new ZuPath(points[0]);
                    aPath.AddLines(points);
                    aPath.CloseFigure();
                    break;
                // The tip is points2[3]. Dragging from (0,50) to (100,150) gives i = 0, so the tip
                // is at (100,100) and the head's base is at x = 52. Dragging from (100,50) to
                // (0,150) gives i = 1, so the tip is at (0,100), the head's base is at x = 48 and
                // the tail is at x = 100.
                case Zu3DProject.DrawingShapes.Arrow:
                    PointF[] points2 = new PointF[7];
                    points2[0] = new PointF(minX + (i * w), (minY + (0.34f * h)));
                    points2[1] = new PointF(minX + ((Math.Abs(i - 0.52f)) * w), (minY + (0.34f * h)));
                    points2[2] = new PointF(minX + (Math.Abs(i - 0.52f) * w), (minY + (0.18f * h)));
                    points2[3] = new PointF(minX + ((1 - i) * w), (minY + (0.5f * h)));
                    points2[4] = new PointF(minX + (Math.Abs(i - 0.52f) * w), (minY + (0.83f * h)));
                    points2[5] = new PointF(minX + (Math.Abs(i - 0.52f) * w), (minY + (0.66f * h)));
                    points2[6] = new PointF(minX + (i * w), (minY + (0.66f * h)));


                    aPath = new ZuPath(points2[0]);
                    aPath.AddLines(points2);
                    aPath.CloseFigure();
                    break;
                // 22 points alternate between outer spikes and inner notches. The outline touches
                // the top edge at index 4, the right edge at 8, the bottom at 14 and the left at
                // 18.
                case Zu3DProject.DrawingShapes.Explode:
                    PointF[] points3 = new PointF[22];
                    points3[0] = new PointF(minX + 0.19f * w, minY + 0.06f * h);
                    points3[1] = new PointF(minX + 0.48f * w, minY + 0.25f * h);
                    points3[2] = new PointF(minX + 0.51f * w, minY + 0.08f * h);
                    points3[3] = new PointF(minX + 0.56f * w, minY + 0.24f * h);
                    points3[4] = new PointF(minX + 0.78f * w, minY + 0 * h);
                    points3[5] = new PointF(minX + 0.73f * w, minY + 0.26f * h);
                    points3[6] = new PointF(minX + 0.97f * w, minY + 0.21f * h);
                    points3[7] = new PointF(minX + 0.76f * w, minY + 0.37f * h);
                    points3[8] = new PointF(minX + 1f * w, minY + 0.4f * h);
                    points3[9] = new PointF(minX + 0.79f * w, minY + 0.5f * h);
                    points3[10] = new PointF(minX + 0.94f * w, minY + 0.64f * h);
                    points3[11] = new PointF(minX + 0.72f * w, minY + 0.61f * h);
                    points3[12] = new PointF(minX + 0.86f * w, minY + 0.88f * h);
                    points3[13] = new PointF(minX + 0.58f * w, minY + 0.69f * h);
                    points3[14] = new PointF(minX + 0.35f * w, minY + 1f * h);
                    points3[15] = new PointF(minX + 0.46f * w, minY + 0.62f * h);
                    points3[16] = new PointF(minX + 0.12f * w, minY + 0.79f * h);
                    points3[17] = new PointF(minX + 0.35f * w, minY + 0.55f * h);
                    points3[18] = new PointF(minX + 0f * w, minY + 0.5f * h);
                    points3[19] = new PointF(minX + 0.32f * w, minY + 0.44f * h);
                    points3[20] = new PointF(minX + 0.14f * w, minY + 0.3f * h);
                    points3[21] = new PointF(minX + 0.37f * w, minY + 0.32f * h);


                    aPath = new ZuPath(points3[0]);
                    aPath.AddLines(points3);
                    aPath.CloseFigure();
                    break;
                // Eleven-point zigzag outline; with i = 0 the top corner is at 0.20w and the
                // bottom point at 0.89w, and a right-to-left drag mirrors both to 0.80w and 0.11w.
                case Zu3DProject.DrawingShapes.Lightening:
                    PointF[] points4 = new PointF[11];
                    points4[0] = new PointF(minX + (Math.Abs(i - 0.05f) * w), (minY + (0.06f * h)));
                    points4[1] = new PointF(minX + (Math.Abs(i - 0.20f) * w), (minY + (0.00f * h)));
                    points4[2] = new PointF(minX + (Math.Abs(i - 0.29f) * w), (minY + (0.39f * h)));
                    points4[3] = new PointF(minX + (Math.Abs(i - 0.58f) * w), (minY + (0.29f * h)));
                    points4[4] = new PointF(minX + (Math.Abs(i - 0.65f) * w), (minY + (0.60f * h)));
                    points4[5] = new PointF(minX + (Math.Abs(i - 0.86f) * w), (minY + (0.53f * h)));
                    points4[6] = new PointF(minX + (Math.Abs(i - 0.89f) * w), (minY + (1.00f * h)));
                    points4[7] = new PointF(minX + (Math.Abs(i - 0.77f) * w), (minY + (0.65f * h)));
                    points4[8] = new PointF(minX + (Math.Abs(i - 0.54f) * w), (minY + (0.70f * h)));
                    points4[9] = new PointF(minX + (Math.Abs(i - 0.47f) * w), (minY + (0.40f * h)));
                    points4[10] = new PointF(minX + (Math.Abs(i - 0.19f) * w), (minY + (0.51f * h)));

                    aPath = new ZuPath(points4[0]);
                    aPath.AddLines(points4);
                    aPath.CloseFigure();
                    break;
            }

            return aPath;
        }

        /// <summary>
        /// Flood fill: ZuImageTools builds a region path from the image, the start position and
        /// threshold thres. With no image or no path the layer is left unchanged.
        /// </summary>
        public void Fill(ZuColor fillCol, Point fillPos, byte thres)
        {
            lock (ImageLocker)
            {
                if (theImage == null)
                    return;

                ZuPath fillPath = ZuImageTools.FillGraphicsPathMaker(theImage, fillPos, thres);
                if (fillPath == null)
                    return;

                BrataTiaContext context = BrataTiaContext.FromImage(theImage);
                context.FillPath(fillCol, fillPath);
                theImage.Dispose();
                theImage = context.UnderLyingImage;
                context.Dispose();
            }
        }

        /// <summary>
        /// With no image in memory nothing is written, so any file already at FullSavePath stays as
        /// it was.
        /// </summary>
        public override void SaveImageToDisk()
        {
            lock (ImageLocker)
            {
                if (theImage != null)
                    theImage.SaveImage(FullSavePath);
            }
        }

        /// <summary>
        /// Releases only the image, under the same lock as every other image use.
        /// </summary>
        public override void Dispose()
        {
            lock (ImageLocker)
            {
                if (_theImage != null)
                {
                    _theImage.Dispose();
                    _theImage = null;
                }
            }
        }

        /// <summary>
        /// Takes ownership of img: it becomes the layer as a clone when the layer is empty, or is
        /// drawn over the current image with resizeMode. Either way img is disposed on return, so
        /// the caller must not use it afterwards.
        /// </summary>
        internal void OverlayImage(ZuImage img, ZuImageTools.ResizeImageMode resizeMode)
        {
            lock (ImageLocker)
            {
                if (theImage == null)
                {
                    theImage = img.Clone();
                }
                else
                {
                    BrataTiaContext context = BrataTiaContext.FromImage(theImage);
                    context.DrawFullImageWithTransformations(img, resizeMode);
                    theImage.Dispose();
                    theImage = context.UnderLyingImage;
                    context.Dispose();
                }
            }
            // Runs after the lock is released; a clone, not img, was kept for an empty layer, so
            // disposing img here leaves the layer image intact.
            img.Dispose();
        }
    }
}
