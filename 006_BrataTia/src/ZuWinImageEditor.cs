/*
 * Draws onto a Pbgra32 WriteableBitmap with WriteableBitmapEx: ZuImage blits in a chosen blend
 * mode, brush stamps placed singly or spaced along a line, and filled ellipses, rectangles and
 * polygons. The bitmap is either converted from a ZuImage or created blank, and the result is read
 * back through UnderLyingImage or the cloned UnderLyingImageX. DrawLine works by calling DrawBrush
 * repeatedly, which in turn draws through DrawImage.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace BrataTia
{
    public class ZuWinImageEditor
    {
        private WriteableBitmap theBitmap;
        public ZuWinImageEditor(ZuImage img)
        {
            theBitmap = img.ConvertToPbgra32Format();
        }
        public static ZuWinImageEditor ForImage(int width, int height)
        {
            return new ZuWinImageEditor(width, height);
        }
        public static ZuWinImageEditor FromImage(ZuImage img)
        {
            return new ZuWinImageEditor(img);
        }
        public ZuWinImageEditor(int width, int height)
        {
            theBitmap = BitmapFactory.New(width, height);
        }

        /// <summary>
        /// Transparent drawing uses Alpha blending and opaque drawing uses ColorKeying; the whole
        /// source is blitted into rect and scaled to it, after converting the source to Pbgra32 on
        /// each call.
        /// </summary>
        public void DrawImage(ZuImage theImage, RectangleF rect, bool withTransparency)
        {
            WriteableBitmapExtensions.BlendMode mode = WriteableBitmapExtensions.BlendMode.Alpha;
            if (withTransparency)
                mode = WriteableBitmapExtensions.BlendMode.Alpha;
            else
                mode = WriteableBitmapExtensions.BlendMode.ColorKeying;

            theBitmap.Blit(rect, theImage.ConvertToPbgra32Format(),
                                    new Rect(0, 0, theImage.Width, theImage.Height),
                                   mode);
        }
        public void DrawImage(ZuImage theImage, RectangleF rect, WriteableBitmapExtensions.BlendMode blendMode)
        {
            theBitmap.Blit(rect, theImage.ConvertToPbgra32Format(),
                                    new Rect(0, 0, theImage.Width, theImage.Height),
                                   blendMode);
        }
        public void DrawImage(ZuImage theImage, RectangleF destrect, RectangleF srcRect, WriteableBitmapExtensions.BlendMode blendMode)
        {

            theBitmap.Blit(destrect, theImage.ConvertToPbgra32Format(),srcRect,
                                   blendMode);
        }
        /// <summary>
        /// The stamp is a square of side 2 * scaledBrushRadius centred on the location rounded to
        /// whole pixels: location (10.4, 7.6) with radius 3 gives a 6 by 6 square at (7, 5).
        /// </summary>
        public void DrawBrush(ZuBrush brush, PointF location)
        {
            location.X = System.Math.Round(location.X);
            location.Y = System.Math.Round(location.Y);
            var rd = new RectangleF(location.X - brush.scaledBrushRadius, location.Y - brush.scaledBrushRadius,
                              brush.scaledBrushRadius*2, brush.scaledBrushRadius*2);

            if (brush.Mode == ZuBrush.BrushMode.Magic|| brush.Mode== ZuBrush.BrushMode.Replacer)
            {
                // For Magic and Replacer brushes, the brush supplies the image and, through
                // srcRect, the area of this bitmap it is drawn into; nothing is drawn on null, and
                // the temporary image is disposed after the blit.
                var img=brush.GetMagicImageAtRect(rd,
                    new SizeF(theBitmap.Width, theBitmap.Height),
                    out RectangleF srcRect);

                if (img == null)
                    return;
                
                this.DrawImage(img, srcRect, WriteableBitmapExtensions.BlendMode.Alpha);

                img.Dispose();
            }
            else
            {
                // Mode None alpha-blends the brush image; every other non-magic mode multiplies it
                // into the bitmap. An absent or invalid brush image draws nothing.
                var colco = System.Windows.Media.Imaging.WriteableBitmapExtensions.BlendMode.Alpha;
                if (brush.Mode == ZuBrush.BrushMode.None)
                    colco = WriteableBitmapExtensions.BlendMode.Alpha;
                else colco = WriteableBitmapExtensions.BlendMode.Multiply;

                if (brush.BrushImage != null&&brush.BrushImage.isValid)
                    DrawImage(brush.BrushImage , rd, colco);
            }


        }
        /// <summary>
        /// Stamps the brush along the longer axis every BrushRadius / 4 pixels, at least 1, and
        /// takes the other coordinate from the slope, truncated. From (0, 0) to (10, 4) with radius
        /// 8 the step is 2, giving x 0, 2, 4, 6, 8 with y 0, 0, 1, 2, 3; the end point itself is
        /// not stamped, and equal points give one stamp at to.
        /// </summary>
        public void DrawLine(PointF from, PointF to, ZuBrush brush)
        {
            var deltaX = to.X - from.X;
            var deltaY = to.Y - from.Y;

            if (deltaX != 0 || deltaY != 0)
            {
                // For a vertical line deltaX is 0 and the floating-point slope is infinite, so y /
                // mult gives 0 and x stays at from.X; a horizontal line gives slope 0.
                var mult = deltaY / deltaX;

                int res_x = brush.BrushRadius / 4;
                int res_y = brush.BrushRadius / 4;
                if (res_x < 1)
                    res_x = 1;

                if (res_y < 1)
                    res_y = 1;

                if (System.Math.Abs(deltaX) > System.Math.Abs(deltaY))
                {
                    if (deltaX > 0)
                    {
                        for (int x = 0; x < deltaX; x += res_x)
                        {
                            var y = (int)(mult * x);
                            var p = new PointF(x + from.X, y + from.Y);

                            DrawBrush(brush, p);
                        }
                    }
                    else
                    {
                        for (int x = 0; x > deltaX; x -= res_x)
                        {
                            var y = (int)(mult * x);
                            var p = new PointF(x + from.X, y + from.Y);
                            DrawBrush(brush, p);
                        }
                    }
                }
                else
                {
                    if (deltaY > 0)
                    {
                        for (int y = 0; y < deltaY; y += res_y)
                        {
                            var x = (int)(y / mult);
                            var p = new PointF(x + from.X, y + from.Y);

                            DrawBrush(brush, p);
                        }
                    }
                    else
                    {
                        for (int y = 0; y > deltaY; y -= res_y)
                        {

                            var x = (int)(y / mult);
                            var p = new PointF(x + from.X, y + from.Y);
                            DrawBrush(brush, p);

                        }
                    }
                }
            }
            else
                DrawBrush(brush, to);
        }
        /// <summary>
        /// CloneCurrentValue makes a separate bitmap, so later drawing here does not change the
        /// returned image.
        /// </summary>
        public ZuImage UnderLyingImageX
        {
            get
            {
                return new ZuImage(theBitmap.CloneCurrentValue());
            }
        }
        /// <summary>
        /// Hands over the editor's own bitmap rather than a clone.
        /// </summary>
        public ZuImage UnderLyingImage
        {
            get
            {
                return new ZuImage(theBitmap, true);
            }
        }
        /// <summary>
        /// Only drops the bitmap reference; the editor cannot draw afterwards.
        /// </summary>
        public void Dispose()
        {
            theBitmap = null;
        }
        /// <summary>
        /// WriteableBitmapEx takes corner coordinates, so left, top, right and bottom are passed,
        /// each truncated toward zero, and the ellipse fills that box.
        /// </summary>
        public void FillCircle(ZuColor col, RectangleF rect)
        {
            theBitmap.FillEllipse((int)rect.X,(int)rect.Y,(int)rect.Right, (int)rect.Bottom, col.BaseColor);
        }
        public void FillRectangle(ZuColor col, RectangleF rect)
        {
            theBitmap.FillRectangle((int)rect.X, (int)rect.Y, (int)rect.Right, (int)rect.Bottom, col.BaseColor);
        }
        /// <summary>
        /// Flattens the points into the interleaved x, y int array WriteableBitmapEx expects,
        /// truncating each value: (1.7, 2.2), (5, 6) becomes 1, 2, 5, 6.
        /// </summary>
        public void FillPolygon(ZuColor col, PointF[] points)
        {
            
            int[] ptoints = new int[points.Length * 2];
            int ctr = 0;
            foreach (var pt in points)
            {
                ptoints[ctr++] = (int)pt.X;
                ptoints[ctr++] = (int)pt.Y;
            }

            theBitmap.FillPolygon(ptoints,  col.BaseColor);
        }
    }
}
