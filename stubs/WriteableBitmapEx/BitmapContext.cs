// Stand-in for the WriteableBitmapEx library (WPF build), which no registry here serves:
// BitmapContext, BitmapFactory and ReadWriteMode, with only what 006 calls. Bitmaps are Pbgra32
// (premultiplied alpha, 4 bytes a pixel, rows of width * 4 bytes).
using System.Runtime.InteropServices;

namespace System.Windows.Media.Imaging
{
    public enum ReadWriteMode { ReadOnly, ReadWrite }

    /// <summary>
    /// Keeps a bitmap locked so its back buffer can be read or written through Pixels; Dispose
    /// unlocks it (once) and, in ReadWrite mode, marks the whole bitmap changed.
    /// </summary>
    public unsafe struct BitmapContext : IDisposable
    {
        private readonly WriteableBitmap bitmap;
        private readonly ReadWriteMode mode;
        private bool locked;

        public BitmapContext(WriteableBitmap bitmap, ReadWriteMode mode)
        {
            this.bitmap = bitmap;
            this.mode = mode;
            bitmap.Lock();
            locked = true;
        }

        public WriteableBitmap WriteableBitmap { get { return bitmap; } }
        public int Width { get { return bitmap.PixelWidth; } }
        public int Height { get { return bitmap.PixelHeight; } }
        /// <summary>Number of pixels, not bytes.</summary>
        public int Length { get { return Width * Height; } }
        public int* Pixels { get { return (int*)bitmap.BackBuffer; } }

        // Offsets and counts are in bytes.
        public static void BlockCopy(BitmapContext src, int srcOffset, BitmapContext dest, int destOffset, int count)
        {
            Buffer.MemoryCopy((byte*)src.Pixels + srcOffset, (byte*)dest.Pixels + destOffset, count, count);
        }

        public static void BlockCopy(byte[] src, int srcOffset, BitmapContext dest, int destOffset, int count)
        {
            Marshal.Copy(src, srcOffset, dest.bitmap.BackBuffer + destOffset, count);
        }

        public static void BlockCopy(BitmapContext src, int srcOffset, byte[] dest, int destOffset, int count)
        {
            Marshal.Copy(src.bitmap.BackBuffer + srcOffset, dest, destOffset, count);
        }

        public void Dispose()
        {
            if (!locked)
                return;
            locked = false;
            if (mode == ReadWriteMode.ReadWrite)
                bitmap.AddDirtyRect(new Int32Rect(0, 0, Width, Height));
            bitmap.Unlock();
        }
    }

    public static class BitmapFactory
    {
        public static WriteableBitmap New(int pixelWidth, int pixelHeight)
        {
            return new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32, null);
        }

        /// <summary>Always a new bitmap, converted to Pbgra32 when the source is in another format.</summary>
        public static WriteableBitmap ConvertToPbgra32Format(BitmapSource source)
        {
            if (source.Format != PixelFormats.Pbgra32)
                source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            return new WriteableBitmap(source);
        }
    }
}
