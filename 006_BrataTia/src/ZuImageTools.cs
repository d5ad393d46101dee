/*
 * Provides static image utilities for WPF bitmaps wrapped in ZuImage: file loading and saving with
 * retries, resizing and rotation, chroma keying, filters, image and histogram comparison,
 * automatic chroma tolerance, and magic-wand path building. Most pixel work goes through
 * ZuPixelData, which wraps a ZuImage (often a clone), is walked either with GoToPoint or by
 * stepping one pixel at a time over width × height pixels, and is turned back into a ZuImage with
 * GetResultImage. The shared state is the square-root lookup table, filled by the static
 * constructor and read by ApplyChroma2, and the lock-guarded RetinaScale. Loading and saving retry
 * a failed attempt a fixed number of times, 5 ms apart. SetAutoDist builds a histogram of colour
 * distances and hands it to FindThresholdFromMinMax, which walks its peaks and valleys with
 * findNextMinima and findNextMaxmia.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrataTia
{
    public class ZuImageTools
    {
        #region Constants

        private const int MinPeakHeight = 1;

        #endregion

        #region Nested type: HistMax

        /// <summary>
        /// A peak in the smoothed histogram: its bin index and the count in that bin.
        /// </summary>
        private class HistMax : HistMaxMin
        {
            public HistMax(int indx, int height)
            {
                Indx = indx;
                Height = height;
            }
        }

        #endregion

        #region Nested type: HistMaxMin

        /// <summary>
        /// Base for peaks and valleys. CompareTo orders them by bin index only, so sorting a mixed
        /// list lays peaks and valleys out left to right as they occur in the histogram. The
        /// argument must be a HistMaxMin, or the cast throws.
        /// </summary>
        private abstract class HistMaxMin : IComparable
        {
            public int Indx;
            public int Height;

            public int CompareTo(object obj)
            {
                var other = (HistMaxMin)obj;
                return Indx.CompareTo(other.Indx);
            }
        }

        #endregion

        #region Nested type: HistMin

        /// <summary>
        /// A valley between peaks. The first pass of FindThresholdFromMinMax fills the neighbour
        /// heights and peakWidth, and the second turns them into rating, the depth that decides
        /// which valley becomes the threshold.
        /// </summary>
        private class HistMin : HistMaxMin
        {
            public int leftMaxHeight;
            private int PlateauLength;
            public double rating;
            public int rightMaxHeight;

            public int peakWidth;

            public HistMin(int indx, int plateaulen, int height)
            {
                Indx = indx;
                PlateauLength = plateaulen;
                Height = height;
            }
        }

        #endregion

        #region Constructors

        
        /// <summary>
        /// Static field initializers run before this body, so the table is already allocated at
        /// full size when it is filled. The static constructor runs before any static member is
        /// used, so ApplyChroma2 never reads an unfilled table.
        /// </summary>
        static ZuImageTools()
        {
            calcSqrtLookups();
        }

        #endregion

        #region Retina scale

        /// <summary>
        /// Guards _retinaScale so that reads and writes from different threads go through one lock.
        /// </summary>
        private static object retinaScalerLocker = new object();
        private static int _retinaScale = 1;

        public static int RetinaScale
        {
            get
            {
                var scale = 1;
                lock (retinaScalerLocker)
                {
                    scale = _retinaScale;
                }

                return scale;
            }
            set
            {
                lock (retinaScalerLocker)
                {
                    _retinaScale = value;
                }
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Same as LoadImage(path, true) with the default of 100 attempts.
        /// </summary>
        public static ZuImage LoadImage(string path)
        {
            return LoadImage(path, true);
        }

        /// <summary>
        /// Calls attemptLoadImage until it returns an image, sleeping 5 ms after each failure. With
        /// the default of 100 this is at most 100 tries, about half a second of waiting. With
        /// attempts of zero or less, the loop condition fails after the first try. Returns null if
        /// every try failed.
        /// </summary>
        public static ZuImage LoadImage(string path, bool inflate, int attempts = 100)
        {
            var count = 0;
            ZuImage img = null;
            do
            {
                img = attemptLoadImage(path, inflate);
                if (img == null && attempts > 0)
                {
                    System.Threading.Thread.Sleep(5);
                    count++;
                }
            } while (img == null && count < attempts);

            return img;
        }

       


        public static ZuImage ImageFromStream(Stream BitmapStream)
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad makes the decoder read the whole stream during EndInit, so the stream can be
            // closed as soon as this returns, as attemptLoadImage does with its using block.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = BitmapStream;
            img.EndInit();
            return new ZuImage(img);
        }

        private static ZuImage attemptLoadImage(string path, bool inflate)
        {
            try
            {
                ZuImage img = null;
                // FileShare.Read lets other readers keep the file open during the read. Any
                // exception becomes a null, which LoadImage treats as a reason to try again.
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    img = ImageFromStream(stream);
                }

                return img;
            }
            catch (Exception e)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the image as PNG, creating the folder first if needed. Only IOException is turned
        /// into false, the result SaveImage retries on; other exceptions propagate to the caller.
        /// </summary>
        private static bool attemptSaveImage(ZuImage img, string path)
        {
            try
            {
                var folder = Path.GetDirectoryName(path);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                var fs = new FileStream(path, FileMode.Create);
                var image = img.Img;
                // DPI is compared after rounding, so 96.0001 counts as 96 and the image is saved
                // as it is. Any other DPI is rebuilt at 96 with the same pixel size.
                if ((int)Math.Round(image.DpiX) != 96 || (int)Math.Round(image.DpiY) != 96)
                    image = ConvertTo96DPI(image);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(image));
                enc.Save(fs);
                fs.Close();
                return true;
            }
            catch (IOException e)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the pixel dimensions and only changes the resolution label, so the saved PNG has
        /// one device-independent unit per pixel.
        /// </summary>
        private static BitmapSource ConvertTo96DPI(BitmapSource SourceImage)
        {
            if (SourceImage.DpiX == 96 && SourceImage.DpiY == 96)
                return SourceImage;
            var PhotoDPI = 96.0;
            var imageWidth = SourceImage.PixelWidth;
            var imageHeight = SourceImage.PixelHeight;

            // The source is converted to Bgra32 first, so the copied bytes match the Bgra32 label.
            SourceImage = new FormatConvertedBitmap(SourceImage, PixelFormats.Bgra32, null, 0);
            var stride = imageWidth * 4; // 4 bytes per pixel
            // Rows are packed with no padding, so the buffer is stride × height bytes; a 10×5
            // image needs 40 × 5 = 200 bytes.
            var pixelData = new byte[stride * imageHeight];

            // copy image pixels to a buffer
            SourceImage.CopyPixels(pixelData, stride, 0);

            return BitmapSource.Create(imageWidth, imageHeight, PhotoDPI, PhotoDPI,
                PixelFormats.Bgra32, null, pixelData, stride);
        }


        /// <summary>
        /// Calls attemptSaveImage until it succeeds, sleeping 5 ms between failures. Returns false
        /// once the retry count reaches 100.
        /// </summary>
        public static bool SaveImage(ZuImage img, string path)
        {
            var count = 0;
            while (!attemptSaveImage(img, path) && count < 100)
            {
                System.Threading.Thread.Sleep(5);
                count++;
            }

            if (count >= 100) return false;
            return true;
        }

        #endregion

        public static ZuImage ResizeImage(ZuImage img, SizeF destSize)
        {
            // The target size is truncated to whole pixels, so a width of 99.7 becomes 99.
            var destRect = new RectangleF(0, 0, (int)destSize.Width, (int)destSize.Height);
            var actualSize = img.Size;
            var srcRect = ScaleSourceRect(destRect, destRect, actualSize, ResizeImageMode.Zoom);
            return ResizeImage(img, destRect, srcRect);
        }

        #region Image Layering

        public static ZuImage CreateCombineImage(ZuImage bkgImage, ZuImage topImage, SizeF destSize, double trans)
        {
            return null;
        }

        /// <summary>
        /// Sets every pixel's alpha to 255 and keeps its stored colour channels. The cast needs Img
        /// to be a WriteableBitmap after ConvertToPbgra32Format. That same bitmap is changed in
        /// place and then wrapped in a new ZuImage.
        /// </summary>
        public static ZuImage RemoveAlphaLayer(ZuImage img)
        {
            img.ConvertToPbgra32Format();
            var writeableBitmap = (WriteableBitmap)img.Img;
            writeableBitmap.ForEach((x, y, col) =>
            {
                var ret = col;
                ret.A = 255;
                return ret;
            });
            return new ZuImage(writeableBitmap);
        }

        public static ZuImage AdjustAlphaLayerOfBitmap(ZuImage image, double trans)
        {
            return null;
        }

        #endregion

        #region Image Resizing

        /// <summary>
        /// Rotates the rectangle about the origin (0,0), not about its centre, and returns what
        /// ZuMatrix.TransformRect gives for it. RotateImage uses only the width and height of the
        /// result.
        /// </summary>
        public static RectangleF GetBoundingBox(RectangleF startRect, double rotAngleRads)
        {
            var mat = new ZuMatrix();
            mat.Rotate(rotAngleRads);

            return mat.TransformRect(startRect);
        }

        /// <summary>
        /// Draws the image onto a canvas the size of the rotated bounding box. The transforms move
        /// the origin to the canvas centre, rotate, and move back, so the rotation turns about the
        /// centre. The image is offset by half the size difference so its centre lands on the
        /// canvas centre; a 100×50 image in a 112×86 box is drawn at (6, 18).
        /// </summary>
        public static ZuImage RotateImage(ZuImage image, double angleRadians)
        {
            var newRect = GetBoundingBox(new RectangleF(new PointF(0, 0), image.Size), angleRadians);

            int halfHeight = (int)(newRect.Height / 2), halfWidth = (int)(newRect.Width / 2);
            var gc = BrataTiaContext.ForImage((int)newRect.Width, (int)newRect.Height);

            gc.TranslateTransform(halfWidth, halfHeight);
            gc.RotateTransform(angleRadians);
            gc.TranslateTransform(-halfWidth, -halfHeight);
            gc.DrawImage(image, new RectangleF(new PointF((int)((newRect.Width - image.Width) / 2),
                    (int)((newRect.Height - image.Height) / 2)), image.Size),
                false
            );

            var ret = gc.UnderLyingImage;
            gc.Dispose();
            return ret;
        }

        /// <summary>
        /// How an image is fitted into a frame; GetScalers shows which ratios each mode picks.
        /// </summary>
        public enum ResizeImageMode
        {
            Zoom,
            Stretch,
            Center,
            // Images meant not to conform to the frame ratio; their drawing layer is rebuilt to
            // the frame ratio, and they are drawn stretched to the frame.
            IntendedNonConformedImage
        }


        /// <summary>
        /// Computes ratios of source pixels per display pixel. withRatio and heightRatio are the
        /// raw per-axis ratios. Zoom gives both axes the smaller ratio, so the image covers the
        /// frame and its overflow is cropped. Center gives both the larger ratio, so the whole
        /// image fits inside the frame. Stretch keeps the two ratios separate.
        /// IntendedNonConformedImage matches no case and keeps the Stretch values set first.
        /// Example: a 200×100 image in a 100×100 frame gives ratios 2 and 1; Zoom yields 1 for both
        /// axes, Center 2.
        /// </summary>
        public static void GetScalers(SizeF orignalImage, SizeF displaySize,
            ResizeImageMode resizeMode, out double scaleX, out double scaleY, out double withRatio, out double heightRatio)
        {
            withRatio = (double)orignalImage.Width / displaySize.Width;
            heightRatio = (double)orignalImage.Height / displaySize.Height;
            scaleY = heightRatio;
            scaleX = withRatio;
            // Box and Image are height-over-width aspect values. Comparing them shows which side
            // of the image is relatively longer than the frame's.
            var Box = displaySize.Height / (double)displaySize.Width;
            var Image = orignalImage.Height / (double)orignalImage.Width;

            switch (resizeMode)
            {
                case ResizeImageMode.Zoom:
                    if (Box >= Image)
                    {
                        scaleY = heightRatio;
                        scaleX = heightRatio;
                    }
                    else
                    {
                        scaleX = withRatio;
                        scaleY = withRatio;
                    }

                    break;
                case ResizeImageMode.Stretch:
                    scaleY = heightRatio;
                    scaleX = withRatio;
                    break;
                case ResizeImageMode.Center:
                    if (Box >= Image)
                    {
                        scaleX = withRatio;
                        scaleY = withRatio;
                    }
                    else
                    {
                        scaleY = heightRatio;
                        scaleX = heightRatio;
                    }

                    break;
            }
        }


        /// <summary>
        /// Maps a rectangle in frame coordinates to the image region it shows. The result is
        /// shifted by half the difference between the scaled frame and the image, which centres the
        /// region. Example with Zoom, a 200×100 image, a 100×100 frame and origSourceRect equal to
        /// the frame: both scales are 1, destWidth is 100 and destWidth2 is 200. So srcX = 0 − (100
        /// − 200)/2 = 50, and the result is (50, 0, 100, 100), the middle square of the image. An
        /// image already the frame's size returns origSourceRect unchanged.
        /// </summary>
        public static RectangleF ScaleSourceRect(RectangleF origSourceRect, RectangleF destRect, SizeF ImageSize,
            ResizeImageMode resizeMode)
        {
            if (ImageSize == destRect.Size)
                return origSourceRect;
            double scaleX, scaleY, withRatio, heightRatio;
            GetScalers(ImageSize, destRect.Size, resizeMode, out scaleY, out scaleX, out withRatio, out heightRatio);
            var w = (int)Math.Round(origSourceRect.Width * scaleY);
            var h = (int)Math.Round(origSourceRect.Height * scaleX);
            var destWidth = (double)Math.Round(destRect.Width * scaleY);
            var destHeight = (double)Math.Round(destRect.Height * scaleX);
            var destWidth2 = (double)Math.Round(destRect.Width * withRatio);
            var destHeight2 = (double)Math.Round(destRect.Height * heightRatio);
            var srcX = (int)Math.Round(origSourceRect.X * scaleY - (destWidth - destWidth2) / 2);
            var srcY = (int)Math.Round(origSourceRect.Y * scaleX - (destHeight - destHeight2) / 2);
            return new RectangleF(srcX, srcY, w, h);
        }

        /// <summary>
        /// Renders the whole of zImg.Img scaled to destRect's width and height, using high-quality
        /// scaling.
        /// </summary>
        public static ZuImage ResizeImage(ZuImage zImg, RectangleF destRect, RectangleF sourceRect)
        {
            return new ZuImage(ResizeImageWin(zImg.Img, (int)destRect.Width, (int)destRect.Height,
                BitmapScalingMode.HighQuality));
        }


        /// <summary>
        /// Keeps the image's aspect ratio by matching one side of newSize and deriving the other. A
        /// 400×200 image (ratio 2) asked for 100×100 (ratio 1) takes the first branch: the height
        /// 100 is kept and the width becomes 100 × 2 = 200. A 200×400 image takes the second
        /// branch: the width 100 is kept and the height becomes 200. The result therefore covers
        /// newSize rather than fitting inside it.
        /// </summary>
        public static ZuImage ResizeImageMaintanceAspectRatio(ZuImage zImg, SizeF newSize)
        {
            var actualImageAspectRatio = (double)zImg.Width / zImg.Height;
            var desiredAspectRatio = newSize.Width / newSize.Height;
            double multiplier = 1;
            if (actualImageAspectRatio > desiredAspectRatio)
            {
                multiplier = (double)zImg.Width / zImg.Height;
                newSize = new SizeF((float)(newSize.Height * multiplier), newSize.Height);
            }
            else
            {
                multiplier = (double)zImg.Height / zImg.Width;
                newSize = new SizeF(newSize.Width, (float)(newSize.Width * multiplier));
            }
            var destRect = new RectangleF(0, 0, (int)newSize.Width, (int)newSize.Height);
            var actualSize = zImg.Size;
            var srcRect = ScaleSourceRect(destRect, destRect, actualSize, ResizeImageMode.Center);
            return ResizeImage(zImg, destRect, srcRect);
        }


        /// <summary>
        /// Draws photo into a width × height rectangle through a DrawingGroup that carries the
        /// scaling mode. That drawing is then rendered into a new 96-DPI bitmap of the same pixel
        /// size.
        /// </summary>
        public static BitmapSource ResizeImageWin(BitmapSource photo, int width, int height, BitmapScalingMode scalingMode)
        {
            var group = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(group, scalingMode);
            group.Children.Add(new ImageDrawing(photo, new Rect(0, 0, width, height)));
            var targetVisual = new DrawingVisual();
            var targetContext = targetVisual.RenderOpen();
            targetContext.DrawDrawing(group);
            var target = new RenderTargetBitmap(
                width, height,
                96, 96,
                PixelFormats.Default);
            // The context must be closed before Render, because a DrawingVisual's content is only
            // committed when its drawing context is closed.
            targetContext.Close();
            target.Render(targetVisual);
            return target;
        }

        #endregion

        #region Method 2 of chroma keying

        /// <summary>
        /// Maps a point on the display back to image coordinates, with the same centring shift
        /// ScaleSourceRect uses. With Zoom, a 200×100 image and a 100×100 display, both scales are
        /// 1 and the shift is −(100 − 200)/2 = 50, so a click at (10, 10) maps to (60, 10).
        /// </summary>
        public static PointF ScalePoint(SizeF orginalImageSize, SizeF displaySize, ResizeImageMode resizeMode,
            PointF displayPos)
        {
            double scaleX, scaleY, withRatio, heightRatio;
            GetScalers(orginalImageSize, displaySize, resizeMode, out scaleY, out scaleX, out withRatio, out heightRatio);
            var original = (int)Math.Round(displaySize.Width * scaleY);
            var original2 = (int)Math.Round(displaySize.Height * scaleX);
            var destWidth2 = (int)Math.Round(displaySize.Width * withRatio);
            var destHeight2 = (int)Math.Round(displaySize.Height * heightRatio);
            return new PointF((int)(displayPos.X * scaleY) - (original - destWidth2) / 2,
                (int)(displayPos.Y * scaleX) - (original2 - destHeight2) / 2);
        }

        /// <summary>
        /// Turns on high quality when asked; this method doesn't turn it back off afterwards.
        /// </summary>
        public static void DrawImage(BrataTiaContext gc, ZuImage image, RectangleF destRect, RectangleF sourceRect,
            bool highQuality)
        {
            if (highQuality) gc.EnableHighQuality();
            gc.DrawImage(image, destRect, sourceRect, true);
        }

        /// <summary>
        ///     Finds the colour of sampled from the edges of the image
        /// </summary>
        public static ZuColor GetMostCommonEdgeColour(ZuImage theImage)
        {
            // Downsamples to 100 pixels wide, with the height scaled to keep the aspect ratio; a
            // 400×300 image becomes 100×75.
            var pixelData = new ZuPixelData(theImage, 100,
                (int)(100 * ((double)theImage.Height / theImage.Width)));
            // Each channel is split into 8 buckets of 32 levels, giving 512 colour cells; a red
            // value of 200 falls in bucket 6.
            var skipBuckets = 8;
            var skipWidth = 256 / skipBuckets;
            var map = new int[skipBuckets, skipBuckets, skipBuckets];
            var offset = 7;
            var high = 0;
            var highX = 0;
            var highY = 0;
            var highZ = 0;
            for (var x = offset; x < pixelData.Width - offset; x++)
            {
                pixelData.GoToPoint(x, offset);
                var indxX = pixelData.R / skipWidth;
                var indxY = pixelData.G / skipWidth;
                var indxZ = pixelData.B / skipWidth;
                map[indxX, indxY, indxZ]++;
                // The leader is updated as counts grow, so the first cell to reach the highest
                // count wins a tie.
                if (map[indxX, indxY, indxZ] > high)
                {
                    high = map[indxX, indxY, indxZ];
                    highX = indxX;
                    highY = indxY;
                    highZ = indxZ;
                }

                pixelData.GoToPoint(x, pixelData.Height - offset);
                indxX = pixelData.R / skipWidth;
                indxY = pixelData.G / skipWidth;
                indxZ = pixelData.B / skipWidth;
                map[indxX, indxY, indxZ]++;
                if (map[indxX, indxY, indxZ] > high)
                {
                    high = map[indxX, indxY, indxZ];
                    highX = indxX;
                    highY = indxY;
                    highZ = indxZ;
                }
            }

            for (var y = offset; y < pixelData.Height - offset; y++)
            {
                pixelData.GoToPoint(offset, y);
                var indxX = pixelData.R / skipWidth;
                var indxY = pixelData.G / skipWidth;
                var indxZ = pixelData.B / skipWidth;
                map[indxX, indxY, indxZ]++;
                if (map[indxX, indxY, indxZ] > high)
                {
                    high = map[indxX, indxY, indxZ];
                    highX = indxX;
                    highY = indxY;
                    highZ = indxZ;
                }

                pixelData.GoToPoint(pixelData.Width - offset, y);
                indxX = pixelData.R / skipWidth;
                indxY = pixelData.G / skipWidth;
                indxZ = pixelData.B / skipWidth;
                map[indxX, indxY, indxZ]++;
                if (map[indxX, indxY, indxZ] > high)
                {
                    high = map[indxX, indxY, indxZ];
                    highX = indxX;
                    highY = indxY;
                    highZ = indxZ;
                }
            }

            pixelData.Dispose();
            // Returns the lowest colour of the winning cell; cell (6, 1, 0) gives (192, 32, 0).
            return ZuColor.FromARGB(255, (byte)(highX * skipWidth), (byte)(highY * skipWidth), (byte)(highZ * skipWidth));
        }

        public static ZuImage ApplyChroma(ZuImage img, ChromaKey[] keyList, ChromaMethods method)
        {
            // Only Method2 is handled; any other method returns null.
            if (method == ChromaMethods.Method2)
                return ApplyChroma2(img, keyList);
            {
                return null;
            }
        }

        /// <summary>
        /// Chroma keying done block by block on a thumbnail. With blockSize 1 the thumbnail is full
        /// size, so each block is a single pixel. For each pixel and each enabled key, a distance
        /// below −threshold clears the whole block, or with Preserve copies it from the original. A
        /// distance within ±threshold tests each pixel of the block against the key's tolerance
        /// instead. returnPData starts as a copy, so pixels that match no key keep their colour.
        /// </summary>
        public static ZuImage ApplyChroma2a(ZuImage theImage, ChromaKey[] keyList)
        {
            var width = theImage.Width;
            var height = theImage.Height;
            var blockSize = 1;
            var threshold = 20; //The threshold where the colour is blended
            var thmWidth = width / blockSize;
            var thmHeight = height / blockSize;
            var orignalImage = new ZuPixelData(theImage.Clone(), width, height);
            var thmImage = new ZuPixelData(theImage.Clone(), thmWidth, thmHeight);
            var returnPData = new ZuPixelData(theImage.Clone(), width, height);
            returnPData.GoToPoint(0, 0);
            orignalImage.GoToPoint(0, 0);
            for (var thmPixelCount = 0; thmPixelCount < thmHeight * thmWidth; thmPixelCount++)
            {
                for (var keyCount = 0; keyCount < keyList.Length; keyCount++)
                {
                    var key = keyList[keyCount];
                    if (!key.Enabled) continue;
                    var to = key.ColorDistanceFromTolerance(thmImage.R, thmImage.G, thmImage.B);
                    if (to < -threshold)
                    {
                        // outX holds the row and outY the column, both derived from the running
                        // pixel count. They are passed column first to the block and GoToPoint
                        // calls. With thmWidth 10, pixel 23 is row 2, column 3.
                        var outX = thmPixelCount / thmWidth * blockSize;
                        var outY = thmPixelCount % thmWidth * blockSize;
                        if (!key.Preserve)
                        {
                            returnPData.ClearPixelBlock(outY, outX, blockSize);
                        }
                        else
                        {
                            returnPData.CopyPixelBlock(outY, outX, blockSize, orignalImage);
                        }
                    }
                    else if (to <= threshold)
                    {
                        var outX = thmPixelCount / thmWidth * blockSize;
                        var outY = thmPixelCount % thmWidth * blockSize;
                        for (var x = 0; x < blockSize; x++)
                        for (var y = 0; y < blockSize; y++)
                        {
                            returnPData.GoToPoint(outY + x, outX + y);
                            orignalImage.GoToPoint(outY + x, outX + y);
                            if (key.ColorLessThanToleranceOfKey(orignalImage.R, orignalImage.G, orignalImage.B))
                            {
                                if (!key.Preserve)
                                    returnPData.SetPixelBytes(0, 0, 0, 0);
                                else
                                    returnPData.SetPixelBytes(255, orignalImage.R, orignalImage.G, orignalImage.B);
                            }
                        }
                    }
                }

                // Only the thumbnail cursor advances once per pixel; returnPData and orignalImage
                // are positioned explicitly with GoToPoint.
                thmImage.StepForwardOnePixel();
            }

            orignalImage.Dispose();
            thmImage.Dispose();
            return returnPData.GetResultImage();
        }

        /// <summary>
        /// Integer square roots of 0 to 196607. The largest index ever used is 3 × 255² = 195075,
        /// the squared distance between black and white, so every lookup is in range.
        /// </summary>
        private static int[] _sqLookups = new int[65536 * 3];

        internal static int[] SqLookups => _sqLookups;

        private static void calcSqrtLookups()
        {
            for (var i = 0; i < _sqLookups.Length; i++) _sqLookups[i] = (int)Math.Sqrt(i);
        }

        /// <summary>
        /// Applies each enabled key over the whole image in list order, reading raw 32-bit pixels
        /// of the original and writing into a clone. Every key reads the original, not earlier
        /// results, so a later key overwrites what an earlier one wrote to the same pixel. For
        /// example, a Preserve key can restore a pixel that a previous key cleared. Pixels that no
        /// key matches keep their value from the clone.
        /// </summary>
        public static unsafe ZuImage ApplyChroma2(ZuImage theImage, ChromaKey[] keyList)
        {
            var width = theImage.Width;
            var height = theImage.Height;
            var orignalImage = new ZuPixelData(theImage, width, height);
            var returnPData = new ZuPixelData(theImage.Clone(), width, height);
            returnPData.GoToPoint(0, 0);
            orignalImage.GoToPoint(0, 0);

            for (var keyCount = 0; keyCount < keyList.Length; keyCount++)
            {
                var key = keyList[keyCount];
                if (!key.Enabled)
                    continue;
                var keyCol = key.KeyColour;
                var r = keyCol.R;
                var b = keyCol.B;
                var g = keyCol.G;
                var tol = key.Tolerance;
                var preserve = key.Preserve;
                for (var i = 0; i < width * height; i++)
                {
                    // bufPtr is indexed as one int per pixel, from 0 to width × height − 1. Each
                    // int packs alpha in the top byte, then red, green and blue.
                    var col = orignalImage.bufPtr[i];

                    //Calculate unmultiplied alpha
                    int colAlpha = (byte)(col >> 24);
                    // Zero alpha is treated as 1 so that the reciprocal below never divides by
                    // zero.
                    if (colAlpha == 0)
                        colAlpha = 1;
                    // Un-premultiplies with a fixed-point reciprocal: 0xFF00 / alpha equals 256 ×
                    // 255 / alpha, and each product is shifted down 8 bits. Alpha 255 gives 256,
                    // which leaves a channel unchanged; alpha 128 gives 510, so a stored 64
                    // becomes 127.
                    colAlpha = 0xFF00 / colAlpha;
                    var colR = (byte)((((col >> 16) & 0xFF) * colAlpha) >> 8);
                    var colG = (byte)((((col >> 8) & 0xFF) * colAlpha) >> 8);
                    var colB = (byte)(((col & 0xFF) * colAlpha) >> 8);

                    //Calculate individual differences
                    int distX;
                    if (colR > r)
                        distX = colR - r;
                    else
                        distX = r - colR;
                    distX *= distX;
                    int distZ;
                    if (colB > b)
                        distZ = colB - b;
                    else
                        distZ = b - colB;
                    distZ *= distZ;

                    int distY;
                    if (colG > g)
                        distY = colG - g;
                    else
                        distY = g - colG;
                    distY *= distY;

                    //Check if the colour is whithin threshold
                    if (_sqLookups[distX + distY + distZ] < tol)
                    {
                        // A pixel matches when the Euclidean RGB distance, taken from the lookup
                        // table, is strictly below the tolerance. Key (0, 255, 0) and pixel (30,
                        // 215, 0) give 900 + 1600 + 0 = 2500, whose root of 50 matches a tolerance
                        // of 60 but not 50. A matched pixel is cleared to transparent, or with
                        // Preserve written back opaque with its un-premultiplied colour.
                        if (!preserve)
                            returnPData.bufPtr[i] = 0x0;
                        else
                            returnPData.bufPtr[i] = unchecked((int)0xFF000000 | (colR << 16) | (colG << 8) | colB);
                    }
                }
            }

            orignalImage.Dispose();

            return returnPData.GetResultImage();
        }
        #endregion

        #region image tools

        /// <summary>
        /// Blurs with a 3×3 Gaussian kernel, then takes horizontal and vertical edge responses of
        /// the blurred copy. Their magnitude √(x² + y²), capped at 255, is written as an opaque
        /// grey pixel; responses of 180 and 180 give 254.6, stored as 254. The three pixel cursors
        /// advance together, one pixel per iteration, over width × height pixels.
        /// </summary>
        public static ZuImage EdgeDetection(ZuImage img)
        {
            var blurred = new WriteableBitmap(img.Img).Convolute(WriteableBitmapExtensions.KernelGaussianBlur3x3);
            var edgeX = blurred.Convolute(WriteableBitmapExtensions.KernelEdgeHorix3x3);
            var edgeY = blurred.Convolute(WriteableBitmapExtensions.KernelEdgeVertx3x3);

            var pData = new ZuPixelData(img.Width, img.Height);
            var pdx = new ZuPixelData(new ZuImage(edgeX));
            var pdy = new ZuPixelData(new ZuImage(edgeY));
            var width = img.Width;
            var height = img.Height;

            for (var i = 0; i < width * height; i++)
            {
                byte pix1 = pdx.Grey, pix2 = pdy.Grey;
                var pix3 = Math.Sqrt(pix1 * pix1 + pix2 * pix2);
                if (pix3 > 255)
                    pix3 = 255;
                pData.SetPixelBytes(255, (byte)pix3, (byte)pix3, (byte)pix3);
                pData.StepForwardOnePixel();
                pdx.StepForwardOnePixel();
                pdy.StepForwardOnePixel();
            }

            pdx.Dispose();
            pdy.Dispose();
            return pData.GetResultImage();
        }

        /// <summary>
        /// Replaces each pixel's colour with the per-channel median of a square window of side 2 ×
        /// (size / 2) + 1. Size 3 gives a 3×3 window and size 4 gives 5×5. Neighbours outside the
        /// image are skipped, so a corner pixel with size 3 uses only 4 samples. All reads come
        /// from source, so medians already written never feed later ones.
        /// </summary>
        public static ZuImage MedianFilter(ZuImage img, int size)
        {
            var width = img.Width;
            var height = img.Height;
            var source = new ZuPixelData(img.Clone(), width, height);
            var result = new ZuPixelData(img.Clone(), width, height);
            var half = size / 2;
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var rs = new List<byte>();
                var gs = new List<byte>();
                var bs = new List<byte>();
                for (var dy = -half; dy <= half; dy++)
                for (var dx = -half; dx <= half; dx++)
                {
                    var sx = x + dx;
                    var sy = y + dy;
                    if (sx < 0 || sy < 0 || sx >= width || sy >= height) continue;
                    source.GoToPoint(sx, sy);
                    rs.Add(source.R);
                    gs.Add(source.G);
                    bs.Add(source.B);
                }

                source.GoToPoint(x, y);
                result.GoToPoint(x, y);
                // The bitmap holds premultiplied pixels, so the medians are multiplied by alpha.
                result.SetPixelBytes(source.A, (byte)(Median(rs.ToArray()) * source.A / 255),
                    (byte)(Median(gs.ToArray()) * source.A / 255), (byte)(Median(bs.ToArray()) * source.A / 255));
            }

            source.Dispose();
            return result.GetResultImage();
        }

        /// <summary>
        /// Sorts xs in place and takes the element at Length / 2. For an even count this is the
        /// upper of the two middle values: {1, 5, 7, 9} gives 7.
        /// </summary>
        private static byte Median(byte[] xs)
        {
            Array.Sort(xs);
            return xs[xs.Length / 2];
        }

        /// <summary>
        /// Stretches brightness to the full range in two passes. The first pass finds the lowest
        /// and highest channel average; the second maps each average linearly onto 0–255 and writes
        /// it as opaque grey. With lowest 50 and highest 150, an average of 100 becomes 50 × 255 /
        /// 100 = 127. A flat image, where highest equals lowest, skips the second pass and keeps
        /// its colours.
        /// </summary>
        public static ZuImage NormaliseImage(ZuImage img)
        {
            var width = img.Width;
            var height = img.Height;
            var orignalImage = new ZuPixelData(img.Clone(), width, height);

            orignalImage.GoToPoint(0, 0);
            var lowest = 255;
            var highest = 0;
            for (var i = 0; i < width * height; i++)
            {
                var avg = (orignalImage.R + orignalImage.G + orignalImage.B) / 3;
                if (avg > highest) highest = avg;
                if (avg < lowest) lowest = avg;
                orignalImage.StepForwardOnePixel();
            }

            orignalImage.GoToPoint(0, 0);
            if (highest != lowest)
                for (var i = 0; i < width * height; i++)
                {
                    var val = ((orignalImage.R + orignalImage.G + orignalImage.B) / 3 - lowest) * 255 / (highest - lowest);
                    if (val > 255) val = 255;
                    orignalImage.SetPixelBytes(255, (byte)val, (byte)val, (byte)val);
                    orignalImage.StepForwardOnePixel();
                }

            return orignalImage.GetResultImage();
        }

        /// <summary>
        /// Counts hue, saturation and brightness into 180 bins each, with one HSL entry holding the
        /// three counts for a bin. Returns null for a null or invalid image.
        /// </summary>
        public static ChromaKey.HSL[] CreateHistogram(ZuImage img)
        {
            if (img == null || !img.isValid)
                return null;
            var width = img.Width;
            var height = img.Height;
            var histogram = new ChromaKey.HSL[180];
            Array.Clear(histogram, 0, histogram.Length);
            var pixelData = new ZuPixelData(img.Clone(), width, height);

            pixelData.GoToPoint(0, 0);
            for (var i = 0; i < width * height; i++)
            {
                double hue, sat, lum;
                ChromaKey.GetHSL2(pixelData.R, pixelData.G, pixelData.B, out hue, out lum, out sat);
                // The brightness bin comes from the integer channel average. An average of 255
                // gives 255 / 256 × 180 = 179.3, bin 179, so the index stays below 180.
                var lumIndx = (int)((pixelData.R + pixelData.G + pixelData.B) / 3 / 256.0 * histogram.Length);
                // Hue is rounded into 2-degree bins; a hue near 360 rounds to 180, which wraps
                // round to bin 0.
                histogram[(int)Math.Round(hue / (360 / histogram.Length)) % histogram.Length].H++;
                // Saturation is scaled by 179, so saturations from 0 to 1 land in bins 0 to 179.
                histogram[(int)(sat * (histogram.Length - 1))].S++;
                histogram[lumIndx].L++;
                pixelData.StepForwardOnePixel();
            }

            pixelData.Dispose();
            return histogram;
        }

        /// <summary>
        /// For each channel, sums (a − b)² / (a + b) over the bins where either count is non-zero,
        /// then averages the three channels. Identical histograms give 0, and larger values mean
        /// less alike; bin counts of 30 and 10 add 400 / 40 = 10. Histograms of different lengths
        /// return 0.
        /// </summary>
        public static double CompareHistograms(ChromaKey.HSL[] hist1, ChromaKey.HSL[] hist2)
        {
            if (hist1.Length != hist2.Length)
                return 0;
            var hueDiff = 0.0;
            var satDiff = 0.0;
            var lumDiff = 0.0;
            for (var i = 0; i < hist1.Length; i++)
            {
                float val1 = hist1[i].H;
                float val2 = hist2[i].H;
                if (val1 + val2 > 0)
                    hueDiff += (val1 - val2) * (val1 - val2) / (val1 + val2);

                val1 = hist1[i].S;
                val2 = hist2[i].S;
                if (val1 + val2 > 0)
                    satDiff += (val1 - val2) * (val1 - val2) / (val1 + val2);

                val1 = hist1[i].L;
                val2 = hist2[i].L;
                if (val1 + val2 > 0)
                    lumDiff += (val1 - val2) * (val1 - val2) / (val1 + val2);
            }

            return (satDiff + lumDiff + hueDiff) / 3;
        }

        /// <summary>
        /// Marks pixels whose grey values differ by more than 80 as opaque green and all others as
        /// transparent. Returns null if the images differ in size or either one is invalid.
        /// </summary>
        public static ZuImage ShowDifferenceImages(ZuImage imageOne, ZuImage imageTwo)
        {
            if (imageOne.Width != imageTwo.Width || imageTwo.Height != imageOne.Height)
                return null;
            if (!imageOne.isValid || !imageTwo.isValid)
                return null;
            var width = imageOne.Width;
            var height = imageOne.Height;
            var img1 = new ZuPixelData(imageOne.Clone(), width, height);
            var img2 = new ZuPixelData(imageTwo.Clone(), width, height);
            var imgRet = new ZuPixelData(width, height);

            img1.GoToPoint(0, 0);
            img2.GoToPoint(0, 0);
            long totalDifference = 0;

            for (var i = 0; i < width * height; i++)
            {
                var tx = i / width;
                var ty = i % width;
                var diff = Math.Abs(img1.Grey - img2.Grey);
                if (diff > 80)
                {
                    totalDifference += diff;
                    imgRet.SetPixelBytes(255, 0, 255, 0);
                }
                else
                {
                    imgRet.SetPixelBytes(0, 0, 0, 0);
                }

                imgRet.StepForwardOnePixel();
                img1.StepForwardOnePixel();
                img2.StepForwardOnePixel();
            }

            img1.Dispose();
            img2.Dispose();

            return imgRet.GetResultImage();
        }

        /// <summary>
        /// Sums the grey differences above 80 over all pixels; differences of 100, 50 and 90 give
        /// 190. Mismatched sizes or an invalid image give long.MaxValue, so such pairs rank as the
        /// least alike.
        /// </summary>
        public static long CompareImages(ZuImage imageOne, ZuImage imageTwo)
        {
            if (imageOne.Width != imageTwo.Width || imageTwo.Height != imageOne.Height)
                return long.MaxValue;
            if (!imageOne.isValid || !imageTwo.isValid)
                return long.MaxValue;
            var width = imageOne.Width;
            var height = imageOne.Height;
            var img1 = new ZuPixelData(imageOne.Clone(), width, height);
            var img2 = new ZuPixelData(imageTwo.Clone(), width, height);

            img1.GoToPoint(0, 0);
            img2.GoToPoint(0, 0);
            long totalDifference = 0;

            for (var i = 0; i < width * height; i++)
            {
                var tx = i / width;
                var ty = i % width;
                var diff = Math.Abs(img1.Grey - img2.Grey);
                if (diff > 80)
                    totalDifference += diff;
                img1.StepForwardOnePixel();
                img2.StepForwardOnePixel();
            }

            img1.Dispose();
            img2.Dispose();

            return totalDifference;
        }


        /// <summary>
        ///     Rates the images with a quantitative measuring of
        ///     how good the edges in the image are
        /// </summary>
        /// <param name="img">the input image</param>
        /// <returns></returns>
        public static double Edgeness(ZuImage img)
        {
            var width = img.Width;
            var height = img.Height;

            var i1 = new WriteableBitmap(img.Img);
            // The 3×3 Sobel kernel, which responds to brightness changes along x.
            var kernel = new int[3, 3] {
                {-1,0,1},
                {-2,0,2},
                {-1,0,1}
            };
            new ZuImage(i1.Convolute(kernel));
            return 1;
        }

        #endregion

        #region M

        /// <summary>
        ///     Applys a given affine transform matrix to a
        ///     vector path and, optionally, an image.
        /// </summary>
        /// <param name="mat">the affine transform matrix</param>
        /// <param name="path">the path object</param>
        /// <param name="transformImage">whether to also draw the image through the matrix</param>
        /// <param name="highQuality">the requested drawing quality</param>
        /// <param name="image">the image the be transformed</param>
        /// <returns>if transformImage is true, the transformed image, otherwise the given image</returns>
        public static ZuImage ApplyMatrixToPathAndImage(ZuMatrix mat, ZuPath path, bool transformImage, bool highQuality,
            ZuImage image)
        {
            // A null path or matrix returns null, not the given image.
            if (path == null)
                return null;
            if (mat == null)
                return null;
            var bb = path.GetBounds();
            var groupLocationOrigin = bb.Location;
            // The bounds are read again after path.Transform, so the canvas gets the transformed
            // path's size, rounded to whole pixels.
            path.Transform(mat);
            bb = path.GetBounds();

            if (transformImage)
            {
                var gc = BrataTiaContext.ForImage((int)Math.Round(bb.Width, 0),
                    (int)Math.Round(bb.Height));
                gc.ApplyMatrix(mat);
                // The image is drawn from the origin through the same matrix applied to the path.
                gc.DrawImage(image, new RectangleF(0, 0, image.Width, image.Height), false, true);
                var image2 = gc.UnderLyingImage;
                gc.Dispose();
                return image2;
            }

            return image;
        }

        #endregion

        #region Autodist

        /// <summary>
        /// Sets the key's Tolerance and Maximum from how the image's colours are spread around the
        /// key colour. The image is sampled at 320×240, and only pixels with non-zero alpha are
        /// counted.
        /// </summary>
        public static void SetAutoDist(ZuImage theImage, ChromaKey key)
        {
            var pixelData = new ZuPixelData(theImage, 320, 240);
            //load the image into a pixel data format
            //Create a buffer to hold the distances sampled
            var distancebuff = new int[450];
            var totalcount = 0;
            var height = pixelData.Height;
            var width = pixelData.Width;
            pixelData.GoToPoint(0, 0);
            for (var i = 0; i < height * width; i++)
            {
                if (pixelData.A != 0)
                {
                    var to = key.GetColourDistance(pixelData.R, pixelData.G, pixelData.B);
                    // The distance indexes the 450-bin buffer directly, so GetColourDistance must
                    // return 0 to 449 here.
                    distancebuff[to]++;
                    totalcount++;
                }

                pixelData.StepForwardOnePixel();
            }

            pixelData.Dispose();
            //Pixel Data is now disposed
            //the distance array now holds info on how many pixels existed at each
            //distance.
            //next step: average out the buffer to smooth the histogram
            var avgSampleSize = 25;
            var maxBuffer = 0;
            // Applies a forward moving average over 25 bins, written in place: bin i becomes the
            // truncated mean of bins i to i + 24, so a window summing to 50 gives 2. Each later
            // window starts after the bin just written, so no overwritten value is read again. The
            // last 25 bins stay unsmoothed, and maxBuffer ends as the highest averaged bin that is
            // still non-zero.
            for (var i = 0; i < distancebuff.Length - avgSampleSize; i++)
            {
                var lastBuffer = new List<int>(avgSampleSize);
                for (var j = i; j < i + avgSampleSize; j++) lastBuffer.Add(distancebuff[j]);
                var sum = 0;
                for (var k = 0; k < avgSampleSize; k++) sum += lastBuffer[k];
                distancebuff[i] = sum / avgSampleSize;
                if (distancebuff[i] != 0) maxBuffer = i;
            }

            var threshold = FindThresholdFromMinMax(distancebuff);

            key.Tolerance = threshold;
            key.Maximum = maxBuffer;
        }


        /// <summary>
        /// Picks a threshold bin from the smoothed histogram. Starting at the tallest bin, it walks
        /// left and then right, alternating findNextMinima and findNextMaxmia and recording valleys
        /// and peaks. Valleys are rated by their depth below the neighbouring peaks, and the best
        /// is returned. If none rates above zero, the lowest valley left of the rightmost peak is
        /// used, or 0 if there is no such valley.
        /// </summary>
        private static int FindThresholdFromMinMax(int[] data)
        {
            var history = new List<HistMax>();
            var valleys = new List<HistMin>();
            var maxmin = new List<HistMaxMin>();

            var max = 0;
            var maxIndx = 0;
            // Strict > keeps the first bin holding the highest count as the main peak.
            for (var i = 0; i < data.Length; i++)
                if (data[i] > max)
                {
                    max = data[i];
                    maxIndx = i;
                }

            // Each peak and valley is created twice, once for history or valleys and once for
            // maxmin, so removing entries from maxmin leaves the other lists intact.
            history.Add(new HistMax(maxIndx, data[maxIndx]));
            maxmin.Add(new HistMax(maxIndx, data[maxIndx]));
            var cp = maxIndx;
            var lastMax = maxIndx;
            do
            {
                //Find all the lesser peaks 
                int plateauLen;
                cp = findNextMinima(data, lastMax, false, out plateauLen);
                if (cp != maxIndx && cp >= 0)
                {
                    valleys.Add(new HistMin(cp, plateauLen, data[cp]));
                    maxmin.Add(new HistMin(cp, plateauLen, data[cp]));
                    lastMax = findNextMaxmia(data, cp, false);
                    if (lastMax != maxIndx)
                    {
                        history.Add(new HistMax(lastMax, data[lastMax]));
                        maxmin.Add(new HistMax(lastMax, data[lastMax]));
                    }
                }
            } while (lastMax > 0 && cp > 0);

            //Find all the greater peaks
            cp = maxIndx;
            lastMax = maxIndx;
            do
            {
                int plateauLen;
                cp = findNextMinima(data, lastMax, true, out plateauLen);
                // The right-hand walks never move past data.Length − 2, so an index equal to that
                // marks the end of the data rather than a real valley or peak.
                if (cp != maxIndx && cp != data.Length - 2)
                {
                    valleys.Add(new HistMin(cp, plateauLen, data[cp]));
                    maxmin.Add(new HistMin(cp, plateauLen, data[cp]));
                    lastMax = findNextMaxmia(data, cp, true);
                    if (lastMax != maxIndx && lastMax != data.Length - 2)
                    {
                        history.Add(new HistMax(lastMax, data[lastMax]));
                        maxmin.Add(new HistMax(lastMax, data[lastMax]));
                    }
                }
            } while (lastMax < data.Length - 2 && cp != maxIndx);

            // Sorting by index lays maxmin out as the histogram reads left to right, so each
            // valley's neighbours in the list are the peaks on either side of it.
            history.Sort();
            maxmin.Sort();
            var bestRating = 0.0;
            HistMin best = null;

            var deleteList = new List<HistMaxMin>();
            for (var i = 0; i < maxmin.Count; i++)
            {
                var v = maxmin[i] as HistMin;
                if (v != null)
                {
                    v.leftMaxHeight = 0;
                    v.rightMaxHeight = 0;
                    int lastMaxiIdx = -1, nextMaxiIdx = -1;
                    v.peakWidth = 0;
                    HistMax lastMaxHeight = null, nextMaxHeight = null;
                    //get the left hand value
                    if (i > 0)
                    {
                        lastMaxHeight = maxmin[i - 1] as HistMax;
                        if (lastMaxHeight != null)
                        {
                            v.leftMaxHeight = lastMaxHeight.Height;
                            lastMaxiIdx = lastMaxHeight.Indx;
                        }
                    }

                    //get the right hand value
                    if (i < maxmin.Count - 2)
                    {
                        nextMaxHeight = maxmin[i + 1] as HistMax;
                        v.rightMaxHeight = nextMaxHeight.Height;
                        nextMaxiIdx = nextMaxHeight.Indx;
                    }

                    // peakWidth is the distance in bins between the two neighbouring peaks; it
                    // stays 0 unless both were found.
                    if (lastMaxiIdx != -1 && nextMaxiIdx != -1)
                        v.peakWidth = nextMaxiIdx - lastMaxiIdx;

                    //Do the sphericalness test
                    if (nextMaxHeight != null)
                        if (v.leftMaxHeight > v.rightMaxHeight * 8 && v.peakWidth < 20)
                        {
                            // When one neighbour peak is more than 8 times the other and the two
                            // are under 20 bins apart, the valley and the smaller peak are
                            // dropped. With a left peak of 90, a right peak of 10 and a width of
                            // 15, the valley and the right peak go.
                            deleteList.Add(v);
                            deleteList.Add(nextMaxHeight);
                        }

                    if (lastMaxHeight != null)
                        if (v.rightMaxHeight > v.leftMaxHeight * 8 && v.peakWidth < 20)
                        {
                            deleteList.Add(v);
                            deleteList.Add(lastMaxHeight);
                        }
                }
            }

            // Removal waits until the scan is done, so indexes in maxmin don't shift while the
            // list is being walked. An entry listed twice is simply not found the second time.
            foreach (var histMaxMin in deleteList) maxmin.Remove(histMaxMin);

            for (var i = 0; i < maxmin.Count; i++)
            {
                var v = maxmin[i] as HistMin;
                if (v != null)
                {
                    // Rating is the mean of the two neighbouring peak heights, by integer
                    // division, minus the valley's own height: peaks of 40 and 30 over a valley of
                    // 5 rate 35 − 5 = 30. A valley missing either neighbour keeps a rating of 0
                    // and can't win, because the best must beat 0.
                    if (v.leftMaxHeight != 0 && v.rightMaxHeight != 0)
                        v.rating = (v.leftMaxHeight + v.rightMaxHeight) / 2 - v.Height;
                    // Strict > keeps the leftmost of equally rated valleys.
                    if (v.rating > bestRating)
                    {
                        bestRating = v.rating;
                        best = v;
                    }
                }
            }

            if (best != null)
                return best.Indx;
            // history is sorted by index, so its last entry is the rightmost peak.
            var lastPeak = history[history.Count - 1].Indx;
            var nextValley = int.MaxValue;
            var indx = 0;
            for (var i = 0; i < valleys.Count; i++)
                if (data[valleys[i].Indx] < nextValley && valleys[i].Indx < lastPeak)
                {
                    nextValley = data[valleys[i].Indx];
                    indx = valleys[i].Indx;
                }

            return indx;
        }

        /// <summary>
        /// Moves from startPoint until the next step would climb and the current bin is at least
        /// MinPeakHeight-sized (1) below the start; equal neighbours counted on the way are
        /// stepped back at the end, so the result is pulled back toward the start by the plateau
        /// length.
        /// </summary>
        private static int findNextMinima(int[] data, int startPoint, bool goRight, out int plateauLength)
        {
            plateauLength = 0;
            // Going left the walk can reach bin 0; going right it stops at data.Length − 2 and
            // never visits the last bin.
            var cp = startPoint;
            if (!goRight)
                while (cp - 1 >= 0)
                {
                    if (data[cp - 1] > data[cp] && data[startPoint] - data[cp] >= 1)
                        break;
                    if (data[cp - 1] == data[cp])
                        plateauLength++;
                    cp--;
                }
            else
                while (cp + 1 < data.Length - 1)
                {
                    if (data[cp + 1] > data[cp] && data[startPoint] - data[cp] >= 1)
                        break;
                    if (data[cp + 1] == data[cp])
                        plateauLength++;
                    cp++;
                }
            // Example, going right from 0 over [5, 3, 3, 3, 6, 2]: bins 2 and 3 each equal the bin
            // before them, giving a plateauLength of 2. The walk stops at bin 3 because the next
            // bin climbs, so the result is 3 − 2 = 1, the start of the flat run.
            cp = goRight ? cp - plateauLength : cp + plateauLength;
            return cp;
        }

        /// <summary>
        /// Climbs from startPoint until the next step would fall and the current bin is at least 1
        /// above the start. There is no plateau adjustment, so on a flat top the last bin of the
        /// run in the walking direction is returned; going right over [2, 4, 7, 7, 3, 1] from 0
        /// stops at 3. The right walk also stops at data.Length − 2.
        /// </summary>
        private static int findNextMaxmia(int[] data, int startPoint, bool goRight)
        {
            var cp = startPoint;
            if (!goRight)
                while (cp - 1 >= 0)
                {
                    if (data[cp - 1] < data[cp] && data[cp] - data[startPoint] >= 1)
                        break;
                    cp--;
                }
            else
                while (cp + 1 < data.Length - 1)
                {
                    if (data[cp + 1] < data[cp] && data[cp] - data[startPoint] >= 1)
                        break;
                    cp++;
                }

            return cp;
        }

        #endregion

        #region MagicWand

        /// <summary>
        /// Two pixels match when each colour difference, scaled by the first pixel's alpha as a
        /// fraction of 255, and the raw alpha difference are all strictly below thres. With thres
        /// 10 and a1 of 128, a red difference of 18 counts as about 9.0 and passes. A fully
        /// transparent first pixel matches any colour whose alpha is below thres.
        /// </summary>
        public static bool FuzzyPixelCompare(byte r1, byte g1, byte b1, byte a1, byte r2, byte g2, byte b2, byte a2,
            byte thres)
        {
            var difR = Math.Abs(r1 - r2);
            var difB = Math.Abs(b1 - b2);
            var difG = Math.Abs(g1 - g2);
            var difA = Math.Abs(a1 - a2);
            var alpha = a1 / 255.0;
            if (difR * alpha < thres && difB * alpha < thres && difG * alpha < thres && difA < thres) return true;
            return false;
        }

        /// <summary>
        /// Reads the colour at pos as the seed and passes it with the threshold to ZuFiller.
        /// GetCompletePath, run from pos, produces the CompletePath that is returned.
        /// </summary>
        public static ZuPath FillGraphicsPathMaker(ZuImage img, Point pos, byte threshold)
        {
            var pixData = new ZuPixelData(img);
            var col = pixData.GetPixelColor(new PointF(pos.X, pos.Y));
            var zf = new ZuFiller(pixData, col, threshold);
            zf.GetCompletePath(pos);
            pixData.Dispose();

            return zf.CompletePath;
        }

        #endregion

        #region Image size getting

        /// <summary>
        /// Returns SizeF.Empty for a missing file without trying to read it. Otherwise it reads the
        /// size up to 50 times, 5 ms apart, for as long as the result is Empty.
        /// </summary>
        public static SizeF GetImageSize(string filename)
        {
            var count = 0;
            var imageSize = SizeF.Empty;
            if (File.Exists(filename))
                do
                {
                    imageSize = attemptGetImageSize(filename);

                    if (imageSize == SizeF.Empty)
                    {
                        System.Threading.Thread.Sleep(5);
                        count++;
                    }
                } while (imageSize == SizeF.Empty && count < 50);

            return imageSize;
        }

        private static SizeF attemptGetImageSize(string filename)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // DelayCreation with no caching creates the frame without decoding the full image,
                // and the stream is closed when the using block exits.
                var frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                return new SizeF(frame.PixelWidth, frame.PixelHeight);
            }
        }

        #endregion
    }
}
