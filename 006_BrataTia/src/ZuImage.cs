/*
 * Holds one bitmap with its pixel size and switches it between two storage modes. In Standard mode
 * the WPF bitmap is kept in _baseimg. EnterWindowsThreadSafeMode converts it to Pbgra32, copies
 * its pixels into a byte array and drops it; from then on every read of baseImage or Img builds a
 * new bitmap from those bytes, until ExitWindowsThreadSafeMode turns them back into a held bitmap.
 * Width and Height come from the size field, which constructors and the rotate methods set, not
 * from the bitmap on each read. Loading and saving go through ZuImageTools, and rotation either
 * stacks WPF transforms or rewrites pixels.
 */
using System;
using System.Linq;
using System.IO;

using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json.Converters;
using BeldaRex;
using Size = System.Drawing.Size;


namespace BrataTia
{
    [Serializable()]
    public class ZuImage
    {

        /// <summary>
        /// Reads _baseimg directly, so it never rebuilds a bitmap. It returns true when no bitmap
        /// is held, as right after EnterWindowsThreadSafeMode clears it, when the bitmap has no
        /// dispatcher, or when the bitmap belongs to the calling thread.
        /// </summary>
        public bool CheckAccess()
        {
            if (_baseimg == null)
                return true;
            else
                return _baseimg.Dispatcher == null || _baseimg.Dispatcher.CheckAccess();
        }

        private BitmapSource _baseimg;
        /// <summary>
        /// In Standard mode this is just _baseimg. In Multi mode the getter ignores _baseimg and
        /// allocates a fresh Width by Height bitmap from cachedForThreadData on each read, so two
        /// reads give two separate objects and pixel writes into one never reach the cached bytes.
        /// It returns null, logging any exception, when there is no cache or the copy throws. The
        /// setter always writes _baseimg, whatever the mode.
        /// </summary>
        private BitmapSource baseImage
        {
            get
            {
                if (threadMode == WindowsThreadMode.Standard)
                    return _baseimg;
                else
                {
                    if (cachedForThreadData == null)
                        return null;
                    try
                    {
                        // The copy assumes the cache holds exactly Width × Height × 4 bytes, in
                        // the layout EnterWindowsThreadSafeMode captured.
                        var bmp = BitmapFactory.New(Width, Height) ;
                        using (var newcontext = bmp.GetBitmapContext()) 
                        {
                            BitmapContext.BlockCopy(cachedForThreadData, 0, newcontext, 0, cachedForThreadData.Length);
                        }

                        return bmp;
                    }
                    catch (Exception e)
                    {
                        BeldaRex.ErrorLog.LogError(e, "baseImage conversion from threadsafe", new string[0]);
                        return null;
                    }
                }
            }
            set
            {
                _baseimg = value;
            }
        }



        #region attributes

        /// <summary>
        /// Starts in Standard; only EnterWindowsThreadSafeMode, ExitWindowsThreadSafeMode and the
        /// copy constructor change it.
        /// </summary>
        private WindowsThreadMode threadMode = WindowsThreadMode.Standard;

        public WindowsThreadMode ThreadMode
        {
            get
            {
                return threadMode;
            }
        }

        public enum WindowsThreadMode
        {
            Standard,
            Multi
        }

        /// <summary>
        /// Pbgra32 pixel bytes, four per pixel. While in Multi mode this is the image's only
        /// storage; ExitWindowsThreadSafeMode and Dispose set it back to null.
        /// </summary>
        byte[] cachedForThreadData;

        /// <summary>
        /// Captures pixels from the held bitmap, so it is meant to run in Standard mode with a
        /// bitmap the calling thread can read. Once the cache exists in Multi mode, a further call
        /// returns at once.
        /// </summary>
        public void EnterWindowsThreadSafeMode()
        {
            if (ThreadMode == WindowsThreadMode.Multi && cachedForThreadData != null) // already in thread safe mode.
                return;
            
            // Storing the converted WriteableBitmap first is what lets Img, read next, be cast to
            // WriteableBitmap.
            baseImage = ConvertToPbgra32Format();
            
            using (BitmapContext bitmapcontext = ((WriteableBitmap)Img).GetBitmapContext(ReadWriteMode.ReadOnly))
            {
                // Four bytes per Pbgra32 pixel, so a 100 × 50 image needs 20000 bytes. An existing
                // buffer is reused only when its length already matches.
                int mem = bitmapcontext.Height * bitmapcontext.Width * 4;
                if (cachedForThreadData == null || cachedForThreadData.Length != mem)
                    cachedForThreadData = new byte[mem];
                BitmapContext.BlockCopy(bitmapcontext, 0, cachedForThreadData, 0, bitmapcontext.Height * bitmapcontext.Width * 4);
                
            }

            if (_baseimg is BitmapImage)
            {
                ((BitmapImage)_baseimg).StreamSource.Dispose();
                ((BitmapImage)_baseimg).StreamSource = null;
            }

            // The bitmap is cleared only after its bytes are captured, leaving the cache as the
            // only copy. The getter switches to that cache once threadMode becomes Multi.
            _baseimg = null;

            threadMode = WindowsThreadMode.Multi;
        }

        /// <summary>
        /// The getter is read while still in Multi mode, so _baseimg receives a bitmap rebuilt from
        /// the cache. The cache is cleared and the mode reset only after that. In Standard mode the
        /// call does nothing.
        /// </summary>
        public void ExitWindowsThreadSafeMode()
        {
            if (threadMode == WindowsThreadMode.Multi)
            {                
                _baseimg = baseImage;
                cachedForThreadData = null;
                threadMode = WindowsThreadMode.Standard;

            }
        }
        #endregion
        /// <summary>
        /// Nothing in this class assigns it after this initializer, so RetinaWidth and RetinaHeight
        /// equal Width and Height.
        /// </summary>
        double retinaScale = 1.0;

        /// <summary>
        /// A Multi source gives a Multi copy with its own byte array and no bitmap, while a
        /// Standard source gives a bitmap copy. The size field is copied in both cases.
        /// </summary>
        public ZuImage(ZuImage zImg)
        {
            threadMode = zImg.threadMode;

            if (zImg.ThreadMode == WindowsThreadMode.Multi)
            {
                if (zImg.cachedForThreadData!=null)
                {
                    cachedForThreadData = new byte[zImg.cachedForThreadData.Length];
                    Buffer.BlockCopy(zImg.cachedForThreadData, 0, cachedForThreadData, 0, zImg.cachedForThreadData.Length);
                }
            }
            else
            {
                if (zImg.Img.IsFrozen)
                {
                    baseImage = (BitmapSource)zImg.Img.Clone();
                }
                else
                {
                    // This call can replace the source's own stored bitmap with a Pbgra32 version,
                    // so copying may change how the source holds its image.
                    WriteableBitmap srcimg = zImg.ConvertToPbgra32Format();
                    WriteableBitmap destimg = BitmapFactory.New(zImg.Width, zImg.Height);

                    using (BitmapContext ctxdest = destimg.GetBitmapContext(ReadWriteMode.ReadWrite))
                    {
                        using (BitmapContext ctxsrc = srcimg.GetBitmapContext(ReadWriteMode.ReadOnly))
                        {
                            // BitmapContext.Length counts pixels, so multiplying by four gives the
                            // byte count of the whole image.
                            BitmapContext.BlockCopy(ctxsrc, 0, ctxdest, 0, ctxsrc.Length * 4);
                        }
                    }
                    baseImage = destimg;
                }
            }
            size = new Size(zImg.Width, zImg.Height);            
        }

        public ZuImage(BitmapSource img)
        {
            baseImage = (BitmapSource)img.CloneCurrentValue();
            size = new Size(baseImage.PixelWidth, baseImage.PixelHeight);
            img = null;
        }

        public ZuImage(BitmapSource img, double retinaScale)
        {
            size = new Size((int)(img.Width), (int)(img.Height));
            // This second assignment replaces the first, so size holds the pixel size rather than
            // the device-independent size.
            size = new Size(img.PixelWidth, img.PixelHeight);

            // Wrapping the source in a new WriteableBitmap gives this instance a writable copy
            // that is separate from img.
            BitmapSource bitmapSource = new WriteableBitmap(img);
            baseImage = bitmapSource;
        }

        /// <summary>
        /// With shallow true, the caller's bitmap object itself is held. Later changes to it show
        /// up here, and Dispose here can dispose its stream source.
        /// </summary>
        public ZuImage(BitmapSource img, bool shallow)
        {
            if (!shallow)
            {
                baseImage = (BitmapSource)img.CloneCurrentValue();
                img = null;
            }
            else
                baseImage = img;
            size = new Size(baseImage.PixelWidth, baseImage.PixelHeight);
           
        }

        /// <summary>
        /// Writes _baseimg directly with a new bitmap of the given size.
        /// </summary>
        public ZuImage(Size size)
        {
            this.size = size;
            _baseimg =  BitmapFactory.New(size.Width, size.Height);
        }

        #region Getters and Setters

        public double RetinaScale
        {
            get { return retinaScale; }
        }


        public Size RetinaSize
        {
            get { return new Size(RetinaWidth, RetinaHeight); }
        }

        public RectangleF Bounds
        {
            get
            {
                return new RectangleF(0, 0, Width, Height);
            }
        }

        private Size size;

        public Size Size
        {
            get { return size; }
        }

        public int Width
        {
            get
            {
               return size.Width;
            }
        }

        public int Height
        {
            get
            {
                return size.Height;
            }
        }

        public int RetinaWidth
        {
            get
            {
                return (int)(Width / retinaScale);
            }
        }

        public int RetinaHeight
        {
            get
            {
                return (int)(Height / retinaScale);
            }
        }

        

        /// <summary>
        /// A BitmapImage's stream is disposed only when the bitmap is reachable from the calling
        /// thread. In every case all references are dropped and the cache cleared, so afterwards
        /// isValid reports false and Img returns null.
        /// </summary>
        public void Dispose()
        {
            if (_baseimg != null && (_baseimg.Dispatcher == null || _baseimg.Dispatcher.CheckAccess()))
            {
                if (_baseimg is BitmapImage)
                {
                    ((BitmapImage)_baseimg).StreamSource.Dispose();
                    // A frozen Freezable rejects property changes, so StreamSource is cleared only
                    // on an unfrozen bitmap.
                    if (!_baseimg.IsFrozen)
                        ((BitmapImage)_baseimg).StreamSource = null;

                }
            }

            _baseimg = null;
            cachedForThreadData = null;
            baseImage = null;
        }

        public BitmapSource Img
        {
            get { return baseImage; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public ZuImage Clone()
        {
            return new ZuImage(this);
        }

        /// <summary>
        /// In Multi mode this freezes only the temporary bitmap the getter builds, and the stored
        /// bytes are unaffected.
        /// </summary>
        public void Freeze()
        {
            baseImage.Freeze();
        }

        /// <summary>
        /// Only the new copy is frozen, so this instance stays writable.
        /// </summary>
        public ZuImage FrozenClone()
        {
            ZuImage tmp = new ZuImage(this);
            tmp.Freeze();
            return tmp;
        }

        public bool SaveImage(string path)
        {
            return ZuImageTools.SaveImage(this, path);
        }

        public static ZuImage FromFile(string path)
        {
            return ZuImageTools.LoadImage(path);
        }
        /// <summary>
        /// Uses 100 retry attempts.
        /// </summary>
        public static ZuImage FromFile(string path, bool inflate)
        {
            return ZuImageTools.LoadImage(path, inflate, 100);
        }
        public static ZuImage FromFile(string path, bool inflate, int retryAttempts)
        {
            return ZuImageTools.LoadImage(path, inflate, retryAttempts);
        }
        // http://www.c-sharpcorner.com/uploadfile/mahesh/WPF03192007065425AM/WPF.aspx
        public static ZuImage FromPackURI(string imagePath)
        {
            // Any exception while opening or decoding the resource makes this return null.
            try
            {
                var x = Application.GetResourceStream(new Uri(imagePath));
                var src = new BitmapImage();
                src.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image does not depend on
                // reading the stream later.
                src.CacheOption = BitmapCacheOption.OnLoad;
                src.StreamSource = x.Stream;
                src.EndInit();

                return new ZuImage(src);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// When a conversion is needed, the Pbgra32 result is stored back into this image. When the
        /// stored bitmap is not a WriteableBitmap, the returned WriteableBitmap is a new one that
        /// is not stored, so pixel writes to it do not reach this image.
        /// </summary>
        public WriteableBitmap ConvertToPbgra32Format()
        {
            if (Img.Format != PixelFormats.Pbgra32)
            {
                var tmpimg = BitmapFactory.ConvertToPbgra32Format(Img);
                // The old bitmap reference is released and a generation-0 collection is requested
                // before the converted bitmap is stored.
                baseImage = null;
                GC.Collect(0, GCCollectionMode.Optimized);
                baseImage = tmpimg;
            }

            if (baseImage is WriteableBitmap) return (WriteableBitmap)baseImage;
            else return new WriteableBitmap((BitmapSource)baseImage);
        }

        /// <summary>
        /// A held bitmap counts as valid only when the calling thread can access it. In Multi mode,
        /// having cached bytes is enough.
        /// </summary>
        public bool isValid
        {
            get
            {
                if (threadMode == WindowsThreadMode.Standard && baseImage != null)
                {
                    return (baseImage.Dispatcher == null || baseImage.Dispatcher.CheckAccess());

                }
                else if (threadMode == WindowsThreadMode.Multi && cachedForThreadData != null)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Rotate-Flip functions using WPF BitmapSource Transform baseImage
        /// </summary>
        public void RotateFlipWPF(RotateFlipType rotFlip)
        {
            // RotateNoneFlipNone returns at once and leaves the image untouched.
            if (rotFlip == RotateFlipType.RotateNoneFlipNone) return;
            bool isTransformed = false;
            TransformGroup tgroup;
            // If an earlier call already produced a TransformedBitmap, its TransformGroup is
            // cloned and extended, and the result is rebuilt on the original Source. Transforms
            // therefore add up in one group instead of nesting bitmaps.
            if (baseImage is TransformedBitmap)
            {
                tgroup = ((TransformGroup)((TransformedBitmap)baseImage).Transform).Clone();
                isTransformed = true;
            }
            else
            {
                tgroup = new TransformGroup();                
            }

            // Some enum names share a value. For example, Rotate270FlipXY equals Rotate90FlipNone,
            // and rotating 270 then scaling by (-1, -1), itself a half turn, gives a net 90-degree
            // turn.
            switch (rotFlip)
            {
                case RotateFlipType.Rotate180FlipNone:
                    tgroup.Children.Add(new RotateTransform(180));                 
                    break;
                case RotateFlipType.RotateNoneFlipY:
                    tgroup.Children.Add(new RotateTransform(180));
                    tgroup.Children.Add(new ScaleTransform(-1, 1));
                    break;
                case RotateFlipType.Rotate180FlipXY:
                    tgroup.Children.Add(new RotateTransform(180));
                    tgroup.Children.Add(new ScaleTransform(-1, -1));
                    break;
                case RotateFlipType.Rotate180FlipY:
                    tgroup.Children.Add(new RotateTransform(180));
                    tgroup.Children.Add(new ScaleTransform(1, -1));
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    tgroup.Children.Add(new RotateTransform(270));                    
                    break;
                case RotateFlipType.Rotate90FlipY:
                    tgroup.Children.Add(new RotateTransform(270));
                    tgroup.Children.Add(new ScaleTransform(-1, 1));                    
                    break;
                case RotateFlipType.Rotate270FlipXY:
                    tgroup.Children.Add(new RotateTransform(270));
                    tgroup.Children.Add(new ScaleTransform(-1, -1));                    
                    break;
                case RotateFlipType.Rotate90FlipX:
                    tgroup.Children.Add(new RotateTransform(270));
                    tgroup.Children.Add(new ScaleTransform(1, -1));
                    break;
            }

            if (isTransformed)
                baseImage = new TransformedBitmap(((TransformedBitmap)baseImage).Source, tgroup);
            else
            {
                var tmptransbmp = new TransformedBitmap(baseImage, tgroup);
                baseImage = null;
                GC.Collect(0, GCCollectionMode.Optimized);
                baseImage = tmptransbmp;
            }
            // Quarter turns swap the dimensions, so size is re-read from the result: 640 × 480
            // becomes 480 × 640.
            size = new Size(baseImage.PixelWidth, baseImage.PixelHeight);
        }

        // http://stackoverflow.com/questions/1349325/how-do-you-rotate-and-mirror-an-image-in-wpf-c
        public void RotateFlip(RotateFlipType rotFlip)
        {

            if (rotFlip != RotateFlipType.RotateNoneFlipNone)
            {
                // The working copy is always Pbgra32, and each case replaces baseImage with a new
                // bitmap. Size is re-read afterwards, as in RotateFlipWPF.
                WriteableBitmap img = BitmapFactory.ConvertToPbgra32Format(this.Img);
                // These hold the intermediate bitmaps for the two- and three-step cases; only the
                // last step's result is kept.
                WriteableBitmap tmpImg1 = null, tmpImg2 = null;

                // Set the src image to the ZuImages.
                switch (rotFlip)
                {
                    case RotateFlipType.Rotate180FlipNone:
                        // Rotate returns a new bitmap and leaves img as it was.
                        baseImage = img.Rotate(180);                        
                        break;
                    case RotateFlipType.RotateNoneFlipY:
                        tmpImg1 = img.Rotate(180);                        
                        baseImage = tmpImg1.Flip(WriteableBitmapExtensions.FlipMode.Vertical);
                        break;
                    case RotateFlipType.Rotate180FlipXY:
                        tmpImg1 = img.Rotate(180);
                        tmpImg2 = tmpImg1.Flip(WriteableBitmapExtensions.FlipMode.Horizontal);
                        baseImage = tmpImg2.Flip(WriteableBitmapExtensions.FlipMode.Vertical);
                        break;
                    case RotateFlipType.Rotate180FlipY:
                        tmpImg1 = img.Rotate(180);
                        baseImage = tmpImg1.Flip(WriteableBitmapExtensions.FlipMode.Horizontal);
                        break;
                    case RotateFlipType.Rotate270FlipNone:
                        baseImage = img.Rotate(270);  
                        break;
                    case RotateFlipType.Rotate90FlipY:
                        tmpImg1 = img.Rotate(270);
                        baseImage = tmpImg1.Flip(WriteableBitmapExtensions.FlipMode.Vertical);
                        break;
                    case RotateFlipType.Rotate270FlipXY:
                        tmpImg1 = img.Rotate(270);
                        tmpImg2 = tmpImg1.Flip(WriteableBitmapExtensions.FlipMode.Horizontal);
                        baseImage = tmpImg2.Flip(WriteableBitmapExtensions.FlipMode.Vertical);
                        break;
                    case RotateFlipType.Rotate90FlipX:
                        tmpImg1 = img.Rotate(270);
                        baseImage = tmpImg1.Flip(WriteableBitmapExtensions.FlipMode.Horizontal);
                        break;
                }

                size = new Size(baseImage.PixelWidth, baseImage.PixelHeight);
                img = null; tmpImg1 = null; tmpImg2 = null;
            }
        }
        #endregion
    }
}
