/*
 * Records vector drawing commands into a WPF DrawingContext and hands them back as a drawing group
 * or as a rendered bitmap. A context either owns a DrawingVisual that it opened itself (the size
 * and image factories) or wraps a DrawingContext supplied by the caller. In the second case there
 * is no visual to render, to set scaling quality on or to attach effects to. Transform, clip and
 * opacity calls push entries onto the DrawingContext and are counted in the frame opened by
 * SaveState, so RestoreState pops that many. Brushes and pens are frozen and cached in static
 * dictionaries that all instances share, keyed by colour and by colour plus width.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TextAlignment = System.Windows.TextAlignment;

namespace BrataTia
{
    public partial class BrataTiaContext
    {
        /// <summary>
        /// Drawing area in device-independent units; it sets the bitmap size in UnderLyingImage,
        /// the full-canvas gradient, the transform in DrawFullImageWithTransformations and the
        /// outline clip in DrawString.
        /// </summary>
        private RectangleF visibleRect;
        /// <summary>
        /// Only set when the context opened its own visual; stays null for the constructor that
        /// takes an outside DrawingContext.
        /// </summary>
        private DrawingVisual dv;
        /// <summary>
        /// The context every draw call writes to; UnderLyingImage replaces it with a newly opened
        /// one after rendering.
        /// </summary>
        private DrawingContext gc;
        /// <summary>
        /// Keeps the image passed to the image-based constructor; that image is also drawn as the
        /// first content.
        /// </summary>
        private ZuImage underlyingImage;
        private bool transparencyIsOn;

        public RectangleF VisibleRect => visibleRect;
        public DrawingContext GC => gc;
        public DrawingVisual DV => dv;

        /// <summary>
        /// Key for the pen cache. Default struct equality compares the brush reference and the
        /// width, and that matches per colour because getBrush hands out one shared frozen brush
        /// for each colour.
        /// </summary>
        private struct PenInfo
        {
            public SolidColorBrush brush;
            public float width;
        }

        /// <summary>
        /// Wraps a DrawingContext owned by the caller; dv stays null, so UnderLyingImage returns
        /// null and the quality switches do nothing.
        /// </summary>
        public BrataTiaContext(DrawingContext g, RectangleF dims)
        {
            gc = g;
            visibleRect = dims;
        }

        /// <summary>
        /// Closes the context to commit the recorded content and reads it back as a DrawingGroup;
        /// unlike UnderLyingImage, it does not reopen the context.
        /// </summary>
        public DrawingGroup GetDrawingGroup()
        {
            gc.Close();
            return VisualTreeHelper.GetDrawing(dv);
        }

        /// <summary>
        /// Calls GetDrawingGroup on every read, so each access closes the context again.
        /// </summary>
        public CachedGraphics cachedGraphics => new CachedGraphics(GetDrawingGroup(), VisibleRect.Size);

        public ZuImage UnderLyingImage
        {
            get
            {
                // A context without its own visual has nothing to render.
                if (dv != null)
                {
                    // check to make sure width and height are not zero
                    if (VisibleRect.Width <= 0 ||
                        VisibleRect.Height <= 0)
                    {
                        return null;
                    }
                    // RenderTargetBitmap only sees committed content, so the context must be
                    // closed first.
                    gc.Close();

                    // The size is truncated to whole pixels at 96 dpi, so 100.9 x 50.2 becomes a
                    // 100 x 50 bitmap.
                    var rtb = new RenderTargetBitmap((int)visibleRect.Width, (int)visibleRect.Height,
                        96, 96, PixelFormats.Pbgra32);
                    rtb.Render(dv);

                    // RenderOpen discards the visual's previous content, so the committed drawing
                    // is read out first and then drawn back as the first item of the new context.
                    var drawingGroup = VisualTreeHelper.GetDrawing(dv);
                    // Reopen the context with the committed content so drawing can continue.
                    gc = dv.RenderOpen();
                    gc.DrawDrawing(drawingGroup);

                    return new ZuImage(rtb);
                }
                return null;
            }
        }

        /// <summary>
        /// The returned context starts with the image drawn at its full size and has a visible rect
        /// equal to the image size.
        /// </summary>
        public static BrataTiaContext FromImage(ZuImage image)
        {
            return new BrataTiaContext(image);
        }

        public static BrataTiaContext ForImage(int width, int height)
        {
            return new BrataTiaContext(width, height);
        }
        /// <summary>
        /// The backing canvas is the logical size times the scale, truncated: 100 x 50 at 2.0 gives
        /// a 200 x 100 canvas.
        /// </summary>
        public static BrataTiaContext ForImage(int width, int height,float retinaScale)
        {
            return new BrataTiaContext((int)(width*retinaScale), (int)(height*retinaScale)) {retinaScale = retinaScale};
        }
        private BrataTiaContext(ZuImage image)
        {
            underlyingImage = image;
            dv = new DrawingVisual();
            gc = dv.RenderOpen();
            visibleRect = new RectangleF(0, 0, image.Width, image.Height);
            gc.DrawImage(image.Img, visibleRect);
        }

        public BrataTiaContext(int width, int height)
        {
            dv = new DrawingVisual();
            gc = dv.RenderOpen();
            visibleRect = new  RectangleF(0,0,width,height);
        }

        public static BrataTiaContext ForImage24(int width, int height)
        {
            var g = new BrataTiaContext(width, height);
            return g;
        }
        private float retinaScale=1.0f;
        private double lastSelectedFontSize = -1.0;
        /// <summary>
        /// Opacity entries nest multiplicatively, so 0.5 inside an outer 0.5 gives 0.25. The push
        /// is counted in the current SaveState frame, and the context is returned so calls can be
        /// chained.
        /// </summary>
        public BrataTiaContext TurnOnTransparency(double alpha)
        {
            transparencyIsOn = true;
            gc.PushOpacity(alpha);
            incSavedState();

            return this;
        }

        /// <summary>
        /// Pops whatever entry was pushed last, which is the opacity only if nothing was pushed
        /// after TurnOnTransparency. The save-state counter of the current frame is decremented here.
        /// </summary>
        public void TurnOffTransparency()
        {
            transparencyIsOn = false;
            gc.Pop();
            // Keeps the frame counter in step with the pop so a later RestoreState does not pop
            // the opacity a second time.
            if (SavedStates.Count > 0 && SavedStates.Peek() > 0)
            {
                SavedStates.Push(SavedStates.Pop() - 1);
            }
        }
        public bool TransparencyIsOn => transparencyIsOn;

        /// <summary>
        /// Sets how images are scaled for the whole DrawingVisual, so the last call before it is
        /// rendered wins. A context over an outside DrawingContext has no visual and is unchanged.
        /// </summary>
        public void EnableHighQuality()
        {
            if (dv != null) RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.HighQuality);
        }
        public void EnableLowQuality()
        {
            if (dv != null) RenderOptions.SetBitmapScalingMode(dv, BitmapScalingMode.LowQuality);
        }

        /// <summary>
        /// Rebuilds the same rectangle with float-cast fields; the values are unchanged.
        /// </summary>
        public static RectangleF RectToRectangleF(RectangleF rect)
        {
            return new RectangleF((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
        }

        /// <summary>
        /// Truncates each field toward zero: (1.7, 2.9, 10.5, 3.2) becomes (1, 2, 10, 3), and -1.5
        /// becomes -1.
        /// </summary>
        public static RectangleF RectangleFToRect(RectangleF rect)
        {
            return new RectangleF((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
        }

        public void DrawDrawingGroup(DrawingGroup dg)
        {
            gc.DrawDrawing(dg);
        }

        public void DrawImage(ZuImage img, RectangleF destRect, bool flipY, bool withTransparency)
        {
            // The image is stretched to the truncated destination rectangle.
            gc.DrawImage(img.Img, RectangleFToRect(destRect));
        }

        /// <summary>
        /// Draws the sourceRect part of the image scaled into destRect; parts of sourceRect outside
        /// the image stay empty.
        /// </summary>
        public void DrawImage(ZuImage img, RectangleF destRect, RectangleF sourceRect, bool withTransparency)
        {
            // Scale factors from source units to destination units. For example, sourceRect width
            // 100 into destRect width 50 gives 0.5.
            var sx = destRect.Width / sourceRect.Width;
            var sy = destRect.Height / sourceRect.Height;
            // The whole image is drawn scaled and shifted, then clipped to destRect, instead of
            // cutting out a sub-bitmap.
            gc.PushClip(new RectangleGeometry(destRect));
            // Offsets the image so that sourceRect's corner lands on destRect's corner. With a 200
            // x 100 image, sourceRect (50, 0, 100, 100) and destRect (10, 10, 50, 50), the scale
            // is 0.5 and the image sits at (-15, 10, 100, 50), so source x 50 maps to x 10.
            gc.DrawImage(img.Img, new Rect(destRect.X - sourceRect.X * sx, destRect.Y - sourceRect.Y * sy, img.Width * sx, img.Height * sy));
            gc.Pop();
        }

        // used to show saved images that have been open using LoadImageFromFile
        // this function receives an destination rectangle and the saved image , 
        // then scales the souce to match detsination rect 
        public void DrawImage(CachedGraphics img, RectangleF destRect, bool withTransparency)
        {
            // A null or invalid cached graphic draws nothing.
            if (img == null || !img.isValid)
            {
                return;
            }
            if (img.Type == CachedGraphics.GraphicsType.ZuImage)
            {
                // A bitmap is stretched to fill destRect.
                gc.DrawImage(((ZuImage)img).Img, destRect);
            }
            else
            {
                // A drawing group keeps its own coordinates and size and is only moved by
                // destRect's origin; destRect's size is not applied to it.
                gc.PushTransform(new TranslateTransform(destRect.X, destRect.Y));
                gc.DrawDrawing((DrawingGroup)(img));
                gc.Pop();
            }
        }

        public void DrawFullImageWithTransformations(ZuImage imgToDisplay, ZuImageTools.ResizeImageMode resizeMode, ZuMatrixData frmTrns = null, RectangleF cropRect = default(RectangleF))
        {
            // The visible rect is the target, and sx and sy are its ratios to the image size.
            var destRect = VisibleRect;

            var sy = (float)destRect.Height / imgToDisplay.Height;
            var sx = (float)destRect.Width / imgToDisplay.Width;

            var comboTtrans = new ZuMatrix();

            RectangleF imgSrcRect;

            switch (resizeMode)
            {
                case ZuImageTools.ResizeImageMode.Center:
                    // Center mode fits a landscape image by height and centres it horizontally.
                    // With a 1280 x 720 target and a 1920 x 1440 image, sy is 0.5 and xx is (1280
                    // - 960) / 2 = 160.
                    if (imgToDisplay.Width > imgToDisplay.Height)
                    {
                        var xx = ((float)destRect.Width - imgToDisplay.Width * sy) / 2f;
                        comboTtrans.Scale(sy, sy);
                        comboTtrans.Translate(xx, 0);
                        imgSrcRect = new RectangleF(destRect.X, destRect.Y,destRect.Width / sy,destRect.Height / sy);
                    }
                    else
                    {
                        // A portrait or square image is fitted by width, and the leftover height
                        // is split equally above and below.
                        var yy = (destRect.Height - imgToDisplay.Height * sx) / 2;
                        comboTtrans.Scale(sx, sx);
                        comboTtrans.Translate(0, (float)yy);
                        imgSrcRect = new RectangleF(destRect.X, destRect.Y,destRect.Width / sx,destRect.Height / sx);
                    }
                    break;

                case ZuImageTools.ResizeImageMode.Stretch:
                case ZuImageTools.ResizeImageMode.IntendedNonConformedImage:
                    // Each axis is scaled on its own, so the aspect ratio can change.
                    comboTtrans.Scale(sx, sy);
                    imgSrcRect = new RectangleF(destRect.X, destRect.Y,destRect.Width / sx,destRect.Height / sy);
                    break;

                case ZuImageTools.ResizeImageMode.Zoom:
                    // Zoom picks the axis the other way round from Center: a portrait image uses
                    // the height ratio and is centred horizontally, and any other image uses the
                    // width ratio.
                    if (imgToDisplay.Width < imgToDisplay.Height)
                    {
                        var xx = (destRect.Width - imgToDisplay.Width * sy) / 2;
                        comboTtrans.Scale(sy, sy);
                        comboTtrans.Translate(xx, 0);
                    }
                    else
                    {
                        var yy = (destRect.Height - imgToDisplay.Height * sx) / 2;
                        comboTtrans.Scale(sx, sx);
                        comboTtrans.Translate(0, yy);
                    }
                    break;
            }
            // if CropRec was passed than draw image with an clip on portion of image that fits in crop rec 
            // if not cropRec passed than draw full image
            if (cropRect == default(RectangleF))
            {
                imgSrcRect = new RectangleF(0, 0, imgToDisplay.Width, imgToDisplay.Height);
            }
            else
            {
                imgSrcRect = new RectangleF(imgToDisplay.Width * cropRect.X, imgToDisplay.Height * cropRect.Y, imgToDisplay.Width * (cropRect.Width), imgToDisplay.Height * (cropRect.Height));
            }

            if (frmTrns != null)
            {
                // The frame matrix is expressed for a 1280 x 720 reference, so a 1920-wide target
                // gives scaleX 1.5.
                var scaleX = destRect.Width / 1280.0;
                var scaleY = destRect.Height / 720.0;
                // The frame matrix sits between moves by minus and plus half the visible size, so
                // it acts relative to the centre of the visible rect.
                comboTtrans.Translate(-destRect.Width / 2.0, -destRect.Height / 2.0);
                comboTtrans.Multiply(frmTrns.ToMatrix(scaleX, scaleY, ZuMatrixData.ComboOrder.ScaleRotateTranslate));
                comboTtrans.Translate(destRect.Width / 2.0, destRect.Height / 2.0);
            }

            // One combined transform is pushed and popped around the draw, so it leaves no entry
            // behind and is not counted in SaveState frames.
            gc.PushTransform(comboTtrans.BaseTrans);

            if (cropRect == default(RectangleF))
            {
                // Drawn at the image's own pixel size; the pushed transform maps it onto the
                // target.
                gc.DrawImage(imgToDisplay.Img, imgSrcRect);
            }
            else
            {
                // Fractions become whole pixels: crop (0.25, 0, 0.5, 1) on an 800 x 600 image
                // gives (200, 0, 400, 600).
                var r = new Int32Rect(
                    ((int)(imgToDisplay.Width * cropRect.Left)),
                    ((int)(imgToDisplay.Height * cropRect.Top)),
                    ((int)(imgToDisplay.Width * cropRect.Width)),
                    ((int)(imgToDisplay.Height * cropRect.Height))
                    );
                var imageSource = new CroppedBitmap(imgToDisplay.Img, r);


                // The cropped bitmap is placed where that region lies in the full image, so the
                // same transform still lines it up.
                gc.DrawImage(imageSource, new Rect(r.X, r.Y, r.Width, r.Height));

            }
            gc.Pop();
        }

        public void DrawImage(ZuImage image, RectangleF destRect, ZuImageTools.ResizeImageMode resizeMode, bool withTransparency)
        {
            // first calculate the destRect convert to integers
            var iDestRect = RectangleFToRect(destRect);

            // now the sourceRect size and then call the draw function
            var sourceSize = (SizeF)image.Size;
            // The destination is truncated to whole units before the source rectangle is derived,
            // and then the clipping overload draws it.
            var sourceRect = ZuImageTools.ScaleSourceRect(iDestRect, RectangleFToRect(destRect), sourceSize, resizeMode);
            DrawImage(image, destRect, sourceRect, withTransparency);
        }

        public void DrawLinearGradient(ZuColor color1, ZuColor color2, PointF startPoint, PointF endPoint)
        {
            DrawLinearGradient(color1, color2, startPoint, endPoint, true);
        }
        public void DrawLinearGradient(ZuColor color1, ZuColor color2, PointF startPoint, PointF endPoint, bool afterLocation)
        {
            // The gradient always runs vertically from the top of the visible rect. The end is
            // given as a fraction of its height, so an endPoint.Y of 100 on a 200-high canvas
            // reaches color2 halfway down, and the rest stays color2.
            startPoint = new PointF(0, 0);
            endPoint = new PointF(0.0, endPoint.Y / visibleRect.Height);
            GradientBrush gradientBrush = new LinearGradientBrush(color1.BaseColor, color2.BaseColor, startPoint, endPoint);
            gradientBrush.GradientStops[1].Offset = (1.0);
            gradientBrush.Freeze();
            // Fills the whole visible rect, not just the area between the points.
            gc.DrawRectangle(gradientBrush, null, visibleRect);
        }

        public void DrawRadialGradient(ZuColor color1, ZuColor color2, RectangleF destRect)
        {
            var gradientBrush = new RadialGradientBrush(color1.BaseColor, color2.BaseColor);
            // With the outer stop at 1.4, the rim of the ellipse (offset 1.0) is only about 71% of
            // the way to color2; the full color2 lies outside the ellipse.
            gradientBrush.GradientStops[1].Offset = 1.4;

            gradientBrush.Freeze();
            // The radial gradient is sized to destRect's bounding box.
            gc.DrawRectangle(gradientBrush, null, destRect);
        }

         public void StrokeCircle(ZuColor col, RectangleF rec)
        {
            // Draws with a fixed 2-unit pen centred on the rectangle; unequal width and height
            // give an ellipse.
            gc.DrawEllipse(null,getPen(col,2),rec.Center,rec.Width/2,rec.Height/2);
        }
        
         public void FillCircle(ZuColor col, RectangleF rec)
        {
            gc.DrawEllipse(getBrush(col),null,new System.Windows.Point(rec.X+rec.Width/2,rec.Y+rec.Height/2),rec.Width/2,rec.Height/2);
        }

        /// <summary>
        /// The phase moves the tiles by that many units, so the hatching can be made to crawl.
        /// </summary>
        public void FillRectangleHashed(ZuColor color, RectangleF rect, SizeF phase = default(SizeF))
        {
            // A tiled VisualBrush paints a single diagonal line per tile.
            var brush = new VisualBrush();

            brush.TileMode = TileMode.Tile;
            // Each 10 x 10 tile shows a 12 x 12 viewbox, so the line is scaled by 10/12. Its
            // origin is the phase, so a phase of (5, 0) shifts the hatching by half a tile.
            brush.Viewport = new Rect(phase.Width, phase.Height, 10, 10);
            brush.ViewportUnits = BrushMappingMode.Absolute;
            brush.Viewbox = new Rect(0, 0, 12, 12);
            brush.ViewboxUnits = BrushMappingMode.Absolute;
 
            // The line runs from (15, -3) to (-3, 15), past the corners of the 12 x 12 box, so the
            // cut ends of neighbouring tiles meet in a continuous diagonal.
            brush.Visual = new Line
            {
                Stroke = getBrush(color),
                Width = 12,
                StrokeEndLineCap = PenLineCap.Flat,
                Height = 12,
                X1 = 15,
                Y1 = -3,
                X2 = -3,
                Y2 = 15,
                StrokeThickness = 1
            };
            gc.DrawRectangle(brush, null, rect);
        }

        public void FillRectangle(ZuColor color, RectangleF rect)
        {
            // Reuses the cached frozen brush for this colour.
            var brush = getBrush(color);

            gc.DrawRectangle(brush, null, rect);
        }

        public void FillRectangleWithRedDiagonalPattern(RectangleF rect, SizeF phase)
        {
            FillRectangleHashed(ZuColor.Red, rect, phase);
        }

        public void FillRectangleWithGreenDiagonalPattern(RectangleF rect, SizeF phase)
        {
            FillRectangleHashed(ZuColor.Green, rect, phase);
        }

        public void StrokeRectangle(ZuColor color, double width, RectangleF rect)
        {
            StrokeRectangle(color, width, rect, null);
            var pen = getPen(color, (float)width);
            gc.DrawRectangle(null, pen, rect);
        }

        public void StrokeRectangle(ZuColor color, double width, RectangleF rect, ZuDashStyle dashstyle)
        {
            // Builds a new pen for each call rather than using the cache, because a dash style
            // makes it unique.
            var pen = new Pen(new SolidColorBrush(color.BaseColor), width);
            if (dashstyle != null)
            {
                pen.DashStyle = new DashStyle(dashstyle.DashPattern, dashstyle.Phase);
            }
            pen.Freeze();
            gc.DrawRectangle(null, pen, rect);
        }

        public SizeF MeasureString(string text, ZuFont font)
        {
            // Measures with the family name only and normal style, weight and stretch. The
            // returned width leaves out trailing whitespace.
            var family = new FontFamily(font.FontFamilyName);
            // ------- return formatted text
            var formatted =
                new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(family, FontStyles.Normal,
                        FontWeights.Normal, FontStretches.Normal),
                    font.Size, Brushes.Black);

            return new SizeF(formatted.Width,formatted.Height);
        }


        public void FillPolygon(ZuColor col, PointF[] points)
        {

            // Create a StreamGeometry to use to specify myPath.
            StreamGeometry geometry = new StreamGeometry();
            // Open the StreamGeometry context object and dispose it when it goes out of scope
            using (StreamGeometryContext ctx = geometry.Open())
            {
                // An empty array throws here, because the figure starts at the first point.
                ctx.BeginFigure(points[0],true, /* is closed */ true /* is filled */);
                // The first point is also the target of the first LineTo, which adds a zero-length
                // segment before the real edges. The figure is closed back to the start.
                foreach (var p in points)
                {
                    ctx.LineTo(p, true, /* is smooth join */ true /* is stroked */);
                }
            }
            // Freeze the geometry (make it unmodifiable)
            geometry.Freeze();


            // Filled only, without an outline pen.
            gc.DrawGeometry(getBrush(col), null, geometry);

        }






        public void StrokePolygon(ZuColor col, PointF[] points)
        {

            // Create a StreamGeometry to use to specify myPath.
            StreamGeometry geometry = new StreamGeometry();
            // Open the StreamGeometry context object and dispose it when it goes out of scope
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(points[0],true, /* is closed */ true /* is filled */);
                foreach (var p in points)
                {
                    ctx.LineTo(p, true, /* is smooth join */ true /* is stroked */);
                }
            }
            // Freeze the geometry (make it unmodifiable)
            geometry.Freeze();


            // Same closed figure as FillPolygon, stroked with a 1-unit cached pen and not filled.
            gc.DrawGeometry(null, getPen(col, 1), geometry);

        }


        /// <summary>
        /// Fills the given path with the given color.
        /// </summary>
        public void FillPath(ZuColor col, ZuPath path)
        {
            gc.DrawGeometry(getBrush(col), null, path.BasePath);
        }
        /// <summary>
        /// Fills the given path with the given color.
        /// </summary>
        public void FillPath(ZuColor topCol, ZuColor botCol, ZuPath path)
        {
            // The relative points run the gradient from the top (topCol) to the bottom (botCol) of
            // the path's bounding box.
            PointF startPoint = new PointF(0, 0);
            PointF endPoint = new PointF(0, 1);
            var gradientBrush = new LinearGradientBrush(topCol.BaseColor, botCol.BaseColor, startPoint, endPoint);
            gradientBrush.GradientStops[1].Offset = (1.0);
            gradientBrush.Freeze();

            gc.DrawGeometry(gradientBrush, null, path.BasePath);
        }

        public void FillPath(ZuColor col, ZuRotatableRect rotRec)
        {
        }

        /// <summary>
        /// Strokes the given path with the given color.
        /// </summary>
        public void StrokePath(ZuColor col, double width, ZuPath path)
        {
            // Uses the cached pen for this colour and width.
            gc.DrawGeometry(null, getPen(col, (float)width), path.BasePath);
        }

        public void StrokePath(ZuColor col, double width, ZuRotatableRect rotRec)
        {
        }

        public void InitFastTextDrawing(ZuFont font, ZuColor color)
        {
        }

        public void FastDrawText(string text, PointF position)
        {
        }

        public void EndFastTextDrawing()
        {
        }

        public void DrawString(string text, ZuFont font, PointF position, ZuColor color)
        {
            // ------- return formatted text

            var formatted =
                new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    font.GetTypeFace(),
                    font.Size, getBrush(color));

            // The position is the top-left of the text's layout box.
            gc.DrawText(formatted, position);
        }

        public void DrawString()
        {
        }

        public void DrawString(string text, ZuFont font, ZuColor color, RectangleF destRect, HorizontalAlignment alignment)
        {
            // Solid fill with no outline; the effect scale of 1 is passed on.
            var paintInfo = new TextPaintInfo();
            paintInfo.Mode = TextPaintInfo.FillMode.Solid;
            paintInfo.SolidColor = color;
            paintInfo.OutlineSize = 0;
            DrawString(text, font, paintInfo, destRect, alignment, 1);
        }

        public void DrawString(string text, ZuFont font, ZuColor gradientColor1, ZuColor gradientColor2, RectangleF destRect, HorizontalAlignment alignment)
        {
            var paintInfo = new TextPaintInfo();
            paintInfo.Mode = TextPaintInfo.FillMode.Gradient;
            // The first colour ends up at the bottom of the text and the second at the top,
            // because the shared overload draws its gradient upward.
            paintInfo.GradientColors = new[] { gradientColor1, gradientColor2 };
            DrawString(text, font, paintInfo, destRect, alignment, 1);
        }

        public void DrawString(string text, ZuFont font, TextPaintInfo paintInfo, RectangleF destRect, HorizontalAlignment alignment, double effectScale)
        {
            // Null, empty or whitespace text returns before any effect is set.
            if(String.IsNullOrWhiteSpace(text))
                return;

            // The effect is set on the whole DrawingVisual, so it applies to everything the visual
            // holds and stays set after this call. Shadow wins when both shadow and glow are on.
            if (paintInfo.Shadow)
            {
                var shadowEffect = new System.Windows.Media.Effects.DropShadowEffect();
                shadowEffect.BlurRadius = paintInfo.ShadowRadius;
                shadowEffect.ShadowDepth = paintInfo.ShadowOffset.Width;
                shadowEffect.Color = paintInfo.ShadowColor.BaseColor;
                shadowEffect.Freeze();
                dv.Effect = shadowEffect;
            }
            else if (paintInfo.Glow)
            {
                // A glow is a drop shadow with zero depth, so the blur spreads evenly around the
                // glyphs.
                var shadowEffect = new System.Windows.Media.Effects.DropShadowEffect();
                shadowEffect.BlurRadius = paintInfo.GlowRadius;
                shadowEffect.ShadowDepth = 0;
                shadowEffect.Color = paintInfo.GlowColor.BaseColor;
                shadowEffect.Freeze();
                dv.Effect = shadowEffect;
            }

            Brush brush;
            // if not gradient we just draw solid text
            if (paintInfo.Mode == TextPaintInfo.FillMode.Gradient)
            {
                // Relative points run from the bottom (first colour) to the top (second colour) of
                // the text bounds.
                brush = new LinearGradientBrush(paintInfo.GradientColors[0].BaseColor, paintInfo.GradientColors[1].BaseColor, new System.Windows.Point(0, 1), new System.Windows.Point(0, 0));
                brush.Freeze();
            }
            else
            {
                brush = getBrush(paintInfo.SolidColor);
            }

            var formatted =new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                font.GetTypeFace(),
                font.Size, brush);

            var locc = destRect.Location;
            // With no maximum width set, FormattedText aligns about the origin point, so the
            // origin moves to the centre or right edge. With destRect x 10 and width 100, centred
            // text is laid out about x 60. Only X changes; the top stays at destRect.Y.
            switch (alignment)
            {
                case HorizontalAlignment.Center:
                    formatted.TextAlignment = TextAlignment.Center;
                    locc.X = locc.X + destRect.Width / 2;
                    break;
                case HorizontalAlignment.Left:
                    formatted.TextAlignment = TextAlignment.Left;
                    break;
                case HorizontalAlignment.Right:
                    formatted.TextAlignment = TextAlignment.Right;
                    locc.X = locc.X + destRect.Width;
                    break;
            }

            if (!paintInfo.Outline)
            {
                gc.DrawText(formatted, locc);
                return;
            }
            
            // Outline mode draws glyph geometry instead of text so it can be both filled and
            // stroked.
            var textPath = formatted.BuildGeometry(locc);
            gc.DrawGeometry(brush,null,textPath);
            // The clip is the visible rect minus the glyphs, so only the outer half of the stroke
            // shows. That is why the pen is twice OutlineSize: the visible band is OutlineSize
            // wide.
            var comboGeom = new CombinedGeometry();
            comboGeom.Geometry1 = new RectangleGeometry(VisibleRect);
            comboGeom.Geometry2 = textPath;
            comboGeom.GeometryCombineMode = GeometryCombineMode.Exclude;
            gc.PushClip(comboGeom);
            gc.DrawGeometry(brush,getPen(paintInfo.OutlineColor, paintInfo.OutlineSize * 2f), textPath);
            gc.Pop();

        }

        public void DrawLine(ZuColor color, float width, PointF from, PointF to)
        {
            // A two-point polyline, so it uses the cached pen.
            DrawLines(color, width, new[] { from, to });
        }

        public static SolidColorBrush GetBrush(ZuColor col)
        {
            return getBrush(col);
        }

        private static Dictionary<System.Windows.Media.Color, SolidColorBrush> cachedBrushes = new Dictionary<System.Windows.Media.Color, SolidColorBrush>();
        private static Dictionary<PenInfo, Pen> cachedPens = new Dictionary<PenInfo, Pen>();
        /// <summary>
        /// The brush is created and frozen once per colour and reused afterwards. The cache lives
        /// for the whole process and holds one entry per distinct colour.
        /// </summary>
        private static SolidColorBrush getBrush(ZuColor color)
        {
            SolidColorBrush brush=null;
            if (cachedBrushes.ContainsKey(color.BaseColor))
            {
                brush = cachedBrushes[color.BaseColor];
            }
            if (brush == null)
            {
                brush = new SolidColorBrush(color.BaseColor);
                brush.Freeze();
                cachedBrushes[color.BaseColor]=brush;
            }
            return brush;
        }

        private static Pen getPen(ZuColor color, float width)
        {
            // Because the brush comes from the brush cache, equal colours give the same reference,
            // so equal colour and width hit the same cached pen.
            PenInfo info = new PenInfo() { width = width, brush = getBrush(color) };
            Pen pen = null;
            if (cachedPens.ContainsKey(info))
            {
                pen = cachedPens[info];
            }
            if (pen == null)
            {
                pen = new Pen(info.brush,info.width);
                pen.Freeze();
                cachedPens[info]=pen;
            }



            return pen;
        }

        public void DrawLines(ZuColor color, float width, PointF[] points)
        {

            var pen = getPen(color, width);
            // Draws each consecutive pair as its own line, with no joins; fewer than two points
            // draws nothing.
            for (var i = 0; i < points.Length - 1; i++)
            {
                gc.DrawLine(pen, points[i], points[i + 1]);
            }
        }

        /// <summary>
        /// Every push below adds to the open SaveState frame so that RestoreState can undo it.
        /// </summary>
        public void ApplyMatrix(ZuMatrix m)
        {
            gc.PushTransform(m.BaseTrans);
            incSavedState();
        }

        public void TranslateTransform(double x, double y)
        {
            gc.PushTransform(new TranslateTransform(x, y));
            incSavedState();
        }

        public void ScaleTransform(double sx, double sy)
        {
            gc.PushTransform(new ScaleTransform(sx, sy));
            incSavedState();
        }

        public void RotateTransform(double angleRadians)
        {
            // Converts radians to degrees for WPF: π/2 becomes 90.
            double angle = (angleRadians*180)/Math.PI;

            gc.PushTransform(new RotateTransform(angle));
            incSavedState();
        }

        public void SetClip(ZuPath clipPath)
        {
            gc.PushClip(clipPath.BasePath);
            incSavedState();
        }

        public void SetClip(RectangleF clipRect)
        {
            gc.PushClip(new RectangleGeometry(clipRect));
            incSavedState();
        }

        /// <summary>
        /// Pushes made while no SaveState frame is open are not counted, so RestoreState never pops
        /// them.
        /// </summary>
        private void incSavedState()
        {
            if (SavedStates.Count > 0)
            {
                var x = SavedStates.Pop();
                x++;
                SavedStates.Push(x);
            }
        }

        /// <summary>
        /// One counter per open SaveState call, holding the number of DrawingContext entries pushed
        /// since that call.
        /// </summary>
        Stack<int> SavedStates = new Stack<int>();
        /// <summary>
        /// Opens a new frame; nested calls stack, and each RestoreState closes only the innermost
        /// one.
        /// </summary>
        public void SaveState()
        {
            SavedStates.Push(0);
        }

        /// <summary>
        /// Pops exactly as many entries as the innermost frame recorded. For example, SaveState,
        /// TranslateTransform, SetClip gives 2, and both are popped. Without an open frame it does
        /// nothing.
        /// </summary>
        public void RestoreState()
        {
            if (SavedStates.Count > 0)
            {
                var cnt = SavedStates.Pop();
                for (var i = 0; i < cnt; i++)
                {
                    gc.Pop();
                }
            }
        }


        public void DrawLine(PointF from, PointF to, ZuBrush brush)
        {
            // Stamps the brush along the line instead of stroking it.
            double width = (double)(to.X - from.X);
            double height = (double)(to.Y - from.Y);

            // A zero-length line stamps once at the end point.
            if (width == 0 && height == 0)
            {
                DrawBrush(brush, to);
                return;
            }

            // The slope is derived before the axis is chosen. A vertical line gives an infinite
            // ratio, and i divided by it is 0, so x stays put.
            double ratio = height / width;
            // For brush accuracy.
            int widthInc = brush.BrushRadius / 4;
            int heightInc = brush.BrushRadius / 4;
            if (widthInc < 1)
            {
                widthInc = 1;
            }
            if (heightInc < 1)
            {
                heightInc = 1;
            }

            // The loop walks the longer axis so the stamps never leave gaps wider than the step.
            // From (0, 0) to (10, 5) with radius 8, the step is 2 and the stamps fall at (0, 0),
            // (2, 1), (4, 2), (6, 3) and (8, 4). The end point is excluded because the loop stops
            // before it.
            if (Math.Abs(width) > Math.Abs(height))
            {
                if (width > 0)
                {
                    for (int i = 0; i < width; i += widthInc)
                    {
                        // The other coordinate is truncated toward zero to whole units.
                        int ver = (int)(ratio * (double)i);
                        var p = new PointF(i + from.X, ver + from.Y);
                        DrawBrush(brush, p);
                    }
                }
                else
                {
                    for (int i = 0; i > width; i -= widthInc)
                    {
                        int ver = (int)(ratio * (double)i);
                        var p = new PointF(i + from.X, ver + from.Y);
                        DrawBrush(brush, p);
                    }
                }
            }
            else
            {
                if (height > 0)
                {
                    for (int i = 0; i < height; i += heightInc)
                    {
                        // Here the short axis is derived by dividing by the slope, because the
                        // loop runs along y.
                        int ver = (int)((double)i / ratio);
                        var p = new PointF(ver + from.X, i + from.Y);
                        DrawBrush(brush, p);
                    }
                }
                else
                {
                    for (int i = 0; i > height; i -= heightInc)
                    {
                        int ver = (int)((double)i / ratio);
                        var p = new PointF(ver + from.X, i + from.Y);
                        DrawBrush(brush, p);
                    }
                }
            }
        }

        public void DrawBrush(ZuBrush brush, PointF location)
        {
        }

        public void Dispose()
        {
        }

        public void ClearRect(RectangleF rec)
        {
        }
    }
}
