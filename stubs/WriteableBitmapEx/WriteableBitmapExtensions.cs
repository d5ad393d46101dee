// Stand-in for the WriteableBitmapEx library (WPF build), which no registry here serves: the
// WriteableBitmapExtensions members that 006 and 004 call, written from those callers. Bitmaps
// are Pbgra32 (premultiplied alpha); other source formats are converted when read. Fills set
// pixels to the colour as given (no blending); Blit blends by BlendMode. BlendMode.Copy and the
// two edge kernels are named by the callers only.
using System.Collections.Generic;

namespace System.Windows.Media.Imaging
{
    public static class WriteableBitmapExtensions
    {
        /// <summary>
        /// How Blit puts a source pixel s on a destination pixel d. Alpha: s over d. Multiply: the
        /// colours multiplied where both are present, s or d alone elsewhere (s over a transparent
        /// d stays s). Mask: d scaled by the alpha of s. ColorKeying: s replaces d except where s
        /// is fully transparent. Copy: s replaces d.
        /// </summary>
        public enum BlendMode { Alpha, Multiply, Mask, ColorKeying, Copy }

        /// <summary>Vertical mirrors left and right; Horizontal turns top to bottom.</summary>
        public enum FlipMode { Vertical, Horizontal }

        public enum Interpolation { Bilinear }

        public static readonly int[,] KernelGaussianBlur3x3 = { { 1, 2, 1 }, { 2, 4, 2 }, { 1, 2, 1 } };
        // Sobel kernels: Horix answers to change along x, Vertx to change along y.
        public static readonly int[,] KernelEdgeHorix3x3 = { { -1, 0, 1 }, { -2, 0, 2 }, { -1, 0, 1 } };
        public static readonly int[,] KernelEdgeVertx3x3 = { { -1, -2, -1 }, { 0, 0, 0 }, { 1, 2, 1 } };

        public static BitmapContext GetBitmapContext(this WriteableBitmap bmp, ReadWriteMode mode = ReadWriteMode.ReadWrite)
        {
            return new BitmapContext(bmp, mode);
        }

        /// <summary>
        /// Draws sourceRect of source into destRect, scaled by nearest pixel and clipped to both
        /// bitmaps.
        /// </summary>
        public static void Blit(this WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect, BlendMode blendMode)
        {
            int dw = bmp.PixelWidth, dh = bmp.PixelHeight, sw = source.PixelWidth, sh = source.PixelHeight;
            int x0 = (int)destRect.X, y0 = (int)destRect.Y, w = (int)destRect.Width, h = (int)destRect.Height;
            if (w <= 0 || h <= 0 || !(sourceRect.Width > 0 && sourceRect.Height > 0))
                return;
            int[] dst = Read(bmp), src = Read(source);
            double fx = sourceRect.Width / w, fy = sourceRect.Height / h;
            for (int y = Math.Max(0, y0); y < Math.Min(dh, y0 + h); y++)
            {
                int sy = (int)Math.Floor(sourceRect.Y + (y - y0 + 0.5) * fy);
                if (sy < 0 || sy >= sh)
                    continue;
                for (int x = Math.Max(0, x0); x < Math.Min(dw, x0 + w); x++)
                {
                    int sx = (int)Math.Floor(sourceRect.X + (x - x0 + 0.5) * fx);
                    if (sx >= 0 && sx < sw)
                        dst[y * dw + x] = Blend(src[sy * sw + sx], dst[y * dw + x], blendMode);
                }
            }
            Write(bmp, dst);
        }

        private static int Blend(int s, int d, BlendMode mode)
        {
            int sa = Channel(s, 24), da = Channel(d, 24);
            if (mode == BlendMode.Copy || (mode == BlendMode.ColorKeying && sa != 0))
                return s;
            if (mode == BlendMode.ColorKeying)
                return d;
            int result = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                int cs = Channel(s, shift), cd = Channel(d, shift), c;
                if (mode == BlendMode.Alpha)
                    c = cs + cd * (255 - sa) / 255;
                else if (mode == BlendMode.Mask)
                    c = cd * sa / 255;
                else
                    c = (cs * cd + cs * (255 - da) + cd * (255 - sa)) / 255;
                result |= Math.Min(c, 255) << shift;
            }
            return result;
        }

        public static WriteableBitmap Flip(this WriteableBitmap bmp, FlipMode flipMode)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            int[] src = Read(bmp), dst = new int[src.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dst[y * w + x] = flipMode == FlipMode.Vertical ? src[y * w + w - 1 - x] : src[(h - 1 - y) * w + x];
            return Write(BitmapFactory.New(w, h), dst);
        }

        /// <summary>Turns the picture clockwise by angle, a multiple of 90 degrees.</summary>
        public static WriteableBitmap Rotate(this WriteableBitmap bmp, int angle)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight, turns = (angle / 90 % 4 + 4) % 4;
            int nw = turns % 2 == 0 ? w : h, nh = turns % 2 == 0 ? h : w;
            int[] src = Read(bmp), dst = new int[src.Length];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                    dst[y * nw + x] = turns == 0 ? src[y * w + x]
                        : turns == 1 ? src[(h - 1 - x) * w + y]
                        : turns == 2 ? src[(h - 1 - y) * w + w - 1 - x]
                        : src[x * w + w - 1 - y];
            return Write(BitmapFactory.New(nw, nh), dst);
        }

        /// <summary>
        /// Weighs each pixel's neighbours by the kernel (the border pixels repeat outside) and
        /// divides by the kernel's sum, or by 1 when it sums to 0. Alpha stays; colours are
        /// clamped to 0..alpha.
        /// </summary>
        public static WriteableBitmap Convolute(this WriteableBitmap bmp, int[,] kernel)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight, kh = kernel.GetLength(0), kw = kernel.GetLength(1), sum = 0;
            foreach (int k in kernel)
                sum += k;
            if (sum == 0)
                sum = 1;
            int[] src = Read(bmp), dst = new int[src.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int a = Channel(src[y * w + x], 24), result = a << 24;
                    for (int shift = 0; shift < 24; shift += 8)
                    {
                        int c = 0;
                        for (int ky = 0; ky < kh; ky++)
                            for (int kx = 0; kx < kw; kx++)
                            {
                                int sy = Math.Min(h - 1, Math.Max(0, y + ky - kh / 2));
                                int sx = Math.Min(w - 1, Math.Max(0, x + kx - kw / 2));
                                c += kernel[ky, kx] * Channel(src[sy * w + sx], shift);
                            }
                        result |= Math.Min(a, Math.Max(0, c / sum)) << shift;
                    }
                    dst[y * w + x] = result;
                }
            return Write(BitmapFactory.New(w, h), dst);
        }

        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            int[] src = Read(bmp), dst = new int[width * height];
            for (int y = 0; y < height; y++)
            {
                double fy = Math.Min(h - 1, Math.Max(0, (y + 0.5) * h / height - 0.5));
                int y1 = (int)fy, y2 = Math.Min(h - 1, y1 + 1);
                for (int x = 0; x < width; x++)
                {
                    double fx = Math.Min(w - 1, Math.Max(0, (x + 0.5) * w / width - 0.5));
                    int x1 = (int)fx, x2 = Math.Min(w - 1, x1 + 1), result = 0;
                    for (int shift = 0; shift < 32; shift += 8)
                    {
                        double top = Channel(src[y1 * w + x1], shift) * (1 - fx + x1) + Channel(src[y1 * w + x2], shift) * (fx - x1);
                        double bottom = Channel(src[y2 * w + x1], shift) * (1 - fx + x1) + Channel(src[y2 * w + x2], shift) * (fx - x1);
                        result |= (int)(top * (1 - fy + y1) + bottom * (fy - y1) + 0.5) << shift;
                    }
                    dst[y * width + x] = result;
                }
            }
            return Write(BitmapFactory.New(width, height), dst);
        }

        /// <summary>Fills the ellipse inside the box with corners (x1, y1) and (x2, y2).</summary>
        public static void FillEllipse(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            double cx = (x1 + x2) / 2d, cy = (y1 + y2) / 2d, rx = (x2 - x1) / 2d, ry = (y2 - y1) / 2d;
            FillRows(bmp, color, y =>
            {
                double dy = (y - cy) / ry, half = rx * Math.Sqrt(1 - dy * dy);
                return half > 0 ? new List<double> { cx - half, cx + half } : new List<double>();
            });
        }

        /// <summary>Fills from (x1, y1) up to, not including, (x2, y2).</summary>
        public static void FillRectangle(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            bmp.FillPolygon(new[] { x1, y1, x2, y1, x2, y2, x1, y2 }, color);
        }

        /// <summary>Fills by the even-odd rule; points holds x, y pairs, closed or not.</summary>
        public static void FillPolygon(this WriteableBitmap bmp, int[] points, Color color)
        {
            FillRows(bmp, color, y =>
            {
                var xs = new List<double>();
                for (int i = 0, j = points.Length - 2; i < points.Length - 1; j = i, i += 2)
                    if ((points[i + 1] > y) != (points[j + 1] > y))
                        xs.Add(points[j] + (y - points[j + 1]) * (points[i] - points[j]) / (points[i + 1] - points[j + 1]));
                xs.Sort();
                return xs;
            });
        }

        // For each row, crossings gives (at the row's pixel centres) pairs of x bounds left to
        // right; the pixels whose centres lie inside a pair take the colour.
        private static void FillRows(WriteableBitmap bmp, Color color, Func<double, List<double>> crossings)
        {
            int w = bmp.PixelWidth, h = bmp.PixelHeight, c = Premultiply(color);
            int[] px = Read(bmp);
            for (int y = 0; y < h; y++)
            {
                var xs = crossings(y + 0.5);
                for (int k = 0; k + 1 < xs.Count; k += 2)
                    for (int x = Math.Max(0, (int)Math.Ceiling(xs[k] - 0.5)); x < Math.Min(w, Math.Ceiling(xs[k + 1] - 0.5)); x++)
                        px[y * w + x] = c;
            }
            Write(bmp, px);
        }

        /// <summary>Replaces each pixel by func(x, y, its colour); colours are not premultiplied.</summary>
        public static void ForEach(this WriteableBitmap bmp, Func<int, int, Color, Color> func)
        {
            int w = bmp.PixelWidth;
            int[] px = Read(bmp);
            for (int i = 0; i < px.Length; i++)
            {
                int p = px[i], a = Channel(p, 24);
                var col = a == 0 ? Color.FromArgb(0, 0, 0, 0) : Color.FromArgb((byte)a,
                    (byte)Math.Min(255, Channel(p, 16) * 255 / a), (byte)Math.Min(255, Channel(p, 8) * 255 / a), (byte)Math.Min(255, Channel(p, 0) * 255 / a));
                px[i] = Premultiply(func(i % w, i / w, col));
            }
            Write(bmp, px);
        }

        private static int Channel(int pixel, int shift)
        {
            return (pixel >> shift) & 255;
        }

        private static int Premultiply(Color c)
        {
            return (c.A << 24) | (c.R * c.A / 255 << 16) | (c.G * c.A / 255 << 8) | (c.B * c.A / 255);
        }

        private static int[] Read(BitmapSource bmp)
        {
            if (bmp.Format != PixelFormats.Pbgra32)
                bmp = new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
            var px = new int[bmp.PixelWidth * bmp.PixelHeight];
            bmp.CopyPixels(px, bmp.PixelWidth * 4, 0);
            return px;
        }

        private static WriteableBitmap Write(WriteableBitmap bmp, int[] px)
        {
            bmp.WritePixels(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight), px, bmp.PixelWidth * 4, 0);
            return bmp;
        }
    }
}
