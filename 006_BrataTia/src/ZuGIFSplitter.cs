/*
 * Opens an animated image file with System.Drawing and hands out single frames as ZuImage objects,
 * in the form the ZuAbstractMediaSplitter base type defines. The constructor counts the frames
 * along the first frame dimension. Each GetFrameAtIndex call re-encodes the selected frame as PNG
 * in memory and loads it as a WPF BitmapImage, and a lock guards the one Image that every call
 * shares.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace BrataTia
{
    public class ZuGIFSplitter : ZuAbstractMediaSplitter
    {
        
        Image imageSource;
        FrameDimension dimension;
        int numFrames;

        string filename;

        object imageSourceLocker = new object();

        public ZuGIFSplitter(string sourceFile)
        {

            lock (imageSourceLocker)
            {
                imageSource = Image.FromFile(sourceFile);

                // Only the first frame dimension is used, both for counting frames and for
                // selecting them.
                dimension = new FrameDimension(imageSource.FrameDimensionsList[0]);
                numFrames = imageSource.GetFrameCount(dimension);
            }
            filename = sourceFile;
        }

        public override int NumberOfFrames
        {
            get
            {
                return numFrames;
            }
        }
        /// <summary>
        /// idx must lie between 0 and NumberOfFrames - 1. Selecting a frame changes the shared
        /// Image, so selecting and saving happen under the lock. repeatLastFrame is always false
        /// here.
        /// </summary>
        public override ZuImage GetFrameAtIndex(int idx, out bool repeatLastFrame)
        {
            repeatLastFrame = false;
            MemoryStream ms = new MemoryStream();
            lock (imageSourceLocker)
            {
                imageSource.SelectActiveFrame(dimension, idx);
                imageSource.Save(ms, ImageFormat.Png);
            }
            // Rewinds the stream so BitmapImage decodes the PNG from its first byte.
            ms.Position = 0;
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            return new ZuImage(bitmap);
        }

        public override void Dispose()
        {
            lock (imageSourceLocker)
            {
                imageSource.Dispose();
                imageSource = null;
            }
        }
        
    }
}
