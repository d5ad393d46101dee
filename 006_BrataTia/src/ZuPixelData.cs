/*
 * Gives pixel-level access to an image converted to premultiplied BGRA (Pbgra32). It does this by
 * holding a WriteableBitmap's BitmapContext and a raw int pointer into its buffer. Each pixel is
 * one 32-bit int with alpha in the top byte, addressed by a linear offset of row times width plus
 * column. A cursor set by GoToPoint and moved by the Step methods loads un-premultiplied A, R, G
 * and B into fields that the channel properties return, while the block methods, the indexer and
 * GetPixel address pixels directly. Pixel access belongs before Dispose or GetResultImage, since
 * both dispose the context.
 */
using System;

using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;


namespace BrataTia {
    public class ZuPixelData : IDisposable {
        WriteableBitmap theBitmap;
        BitmapContext bitmapContext;
        /// <summary>
        /// Linear index of the cursor pixel; only GoToPoint and the Step methods change it.
        /// </summary>
        int curOffset;
        /// <summary>
        /// Row stride in pixels, cached from the context width for offset arithmetic.
        /// </summary>
        int w;

        internal unsafe int* bufPtr;

        const int PIXP = 1; // multiplier of ARGB structure for Byte calculations

        byte a;
        byte r;
        byte g;
        byte b;


        public unsafe ZuPixelData(ZuImage img) {

            // WPF frozen objects are read-only, so a clone is converted in that case.
            if (img.Img.IsFrozen)
                img = img.Clone();

            theBitmap = img.ConvertToPbgra32Format();
            bitmapContext = theBitmap.GetBitmapContext();
            w = bitmapContext.Width;
            bufPtr = bitmapContext.Pixels;

        }

        public unsafe ZuPixelData(ZuImage img, int width, int height) {

            // for now, assume this for the image size - we will do advanced adjustment at some point
            width = img.Width;
            height = img.Height;

            WriteableBitmap src = img.ConvertToPbgra32Format();

            // The width and height arguments were just replaced by the image's own size, so a
            // resize happens only when the converted bitmap differs from img.Width or img.Height
            // by more than 2 pixels.
            if ((Math.Abs(src.Width - width) > 2) || (Math.Abs(src.Height - height) > 2))
                theBitmap = src.Resize((int)width, (int)height, WriteableBitmapExtensions.Interpolation.Bilinear);
            else
                theBitmap = src;

            bitmapContext = theBitmap.GetBitmapContext();
            w = bitmapContext.Width;
            bufPtr = bitmapContext.Pixels;

        }

        public static ZuPixelData ForImage(int width, int height) {
            return new ZuPixelData(width, height);
        }


        // Used to create a scratch image
        public unsafe ZuPixelData(int width, int height) {

            theBitmap = BitmapFactory.New(width, height);
            bitmapContext = theBitmap.GetBitmapContext();
            w = bitmapContext.Width;
            bufPtr = bitmapContext.Pixels;

        }

        public int Width {
            get { return bitmapContext.Width; }
        }

        public int Height {
            get { return bitmapContext.Height; }
        }


        public ZuImage GetResultImage() {
            // The context is disposed before the bitmap is wrapped, which ends the pointer-based
            // editing of its buffer.
            bitmapContext.Dispose();
            return new ZuImage(bitmapContext.WriteableBitmap);
        }

        // Dispose should be used to end processing so the result bitmap can be worked with
        public void Dispose() {
            bitmapContext.Dispose();
        }

        public void GoToPoint(int x, int y) {
            // Example: with w = 100, point (3, 2) gives offset 2 * 100 + 3 = 203.
            curOffset = (w * y) + x;
            loadCurrentRGBValues();
        }

        public void StepForwardOnePixel() {
            curOffset++;
            loadCurrentRGBValues();
        }

        /// <summary>
        /// Skips the channel reload, so A, R, G and B keep describing the previous pixel until the
        /// next loading call.
        /// </summary>
        public void StepForwardOnePixelDontLoadCurrentRGB() {
            curOffset++;
        }

        private unsafe void loadCurrentRGBValues() {
            int currentInt = *(bufPtr + curOffset);
            a = (byte)(currentInt >> 24);

            // Pixels are stored premultiplied, so each colour channel is scaled by 255/alpha in
            // 8.8 fixed point. For alpha 128 the factor is 0xFF00/128 = 510, and a stored 64
            // becomes (64*510)>>8 = 127; for alpha 255 the factor is 256 and values pass through
            // unchanged. Alpha 0 is replaced by 1 to avoid dividing by zero.
            int divBy = a;
            if (divBy == 0)
                divBy = 1;

            divBy = 0xFF00 / divBy;

            r = (byte)((((currentInt >> 16) & 0xFF) * divBy) >> 8);
            g = (byte)((((currentInt >> 8) & 0xFF) * divBy) >> 8);
            b = (byte)(((currentInt & 0xFF) * divBy) >> 8);
        }

        /// <summary>
        /// Clears a numPixels by numPixels square starting at the cursor: y walks along the row
        /// from curOffset, and x*w steps down one row at a time.
        /// </summary>
        public unsafe void ClearPixelBlock(int numPixels) {
            for (int y = curOffset; y < (curOffset + numPixels); y++)
                for (int x = 0; x < numPixels; x++)
                    bitmapContext.Pixels[y + x * w] = 0;
        }

        public unsafe void ClearPixelBlock(int x, int y, int numPixels) {

            for (int h = 0; h < numPixels; h++) {
                int offset = w * (y + h) + x;
                for (int xx = offset; xx < (offset + numPixels); xx++)
                   bufPtr[xx] = 0;

            }

        }

        /// <summary>
        /// Copies a numPixels square at (x, y) from srcData using the same offsets in both buffers,
        /// so both images are addressed with this image's width.
        /// </summary>
        public unsafe void CopyPixelBlock(int x, int y, int numPixels, ZuPixelData srcData) {

            for (int j = (w * y) + x; j < ((w * y) + x + numPixels); j++)
                for (int i = 0; i < numPixels; i++)
                   bufPtr[j + i * w] = srcData[j + i * w];
        }

        public unsafe int CurrentPixeli {
            get { return bufPtr[curOffset]; }
        }

        public byte A {
            get { return a; }
        }

        public byte R {
            get { return r; }
        }

        public byte G {
            get { return g; }
        }

        public byte B {
            get { return b; }
        }

        /// <summary>
        /// Uses the 0.299/0.587/0.114 luma weights on the un-premultiplied cursor channels; for r =
        /// g = b = 200 the weights total 1.0 and give 200.
        /// </summary>
        public byte Grey {
            get {
                return (byte)((0.299 * r) + (0.587 * g) + (0.114 * b));
            }
        }

        /// <summary>
        /// Reads any pixel without moving the cursor or touching the cursor channel fields, and
        /// applies the same un-premultiply step as loadCurrentRGBValues.
        /// </summary>
        public unsafe System.Windows.Media.Color GetPixel(int x, int y) {
            int currentInt = *(bufPtr + (y * w + x));
            byte tSrcAlpha = (byte)(currentInt >> 24);

            int divBy = tSrcAlpha;
            if (divBy == 0)
                divBy = 1;

            divBy = 0xFF00 / divBy;

            byte r = (byte)((((currentInt >> 16) & 0xFF) * divBy) >> 8);
            byte g = (byte)((((currentInt >> 8) & 0xFF) * divBy) >> 8);
            byte b = (byte)(((currentInt & 0xFF) * divBy) >> 8);

            return System.Windows.Media.Color.FromArgb(tSrcAlpha, r, g, b);
        }

        public ZuColor GetPixelColor(PointF p) {
             // The int casts truncate fractional coordinates toward zero.
             return new ZuColor(GetPixel((int)p.X, (int)p.Y));
        }

        /// <summary>
        /// Returns the raw premultiplied int at a linear offset, with no bounds check.
        /// </summary>
        public unsafe int this[int offset] {
            get { return *(bufPtr + offset); }
        }

        /// <summary>
        /// Packs the given bytes into the cursor pixel as they are, with no premultiplication and
        /// no update of the cached channel fields.
        /// </summary>
        public unsafe void SetPixelBytes(byte a, byte r, byte g, byte b) {
            *(bufPtr + curOffset) = (a << 24) | (r << 16) | (g << 8) | b;
        }

    }
}
