// Stand-in for the live camera (a capture device the program reads through its capture
// library, which is not here). While started it feeds ZuLiveImage generated frames at its frame
// rate: a green backdrop with a red square crossing it, so live view, chroma keys and capture run.
using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BeldaRex;
using BrataTia;

namespace ZuCamera
{
    public class StandInCamera
    {
        /// <summary>
        /// The name its settings are stored under, as a capture device's moniker string names it.
        /// </summary>
        public const string MonikerString = "ZuCamera.StandInCamera";

        readonly int width, height;
        readonly double frameRate;
        Timer timer;
        int frameCount;

        public StandInCamera(int width, int height, double frameRate)
        {
            this.width = width;
            this.height = height;
            this.frameRate = frameRate;
        }

        public void Start()
        {
            if (timer == null)
                timer = new Timer(_ => ZuLiveImage.Instance.SetLiveImage(NextFrame()), null, 0, (int)(1000 / frameRate));
        }

        public void Stop()
        {
            if (timer != null) timer.Dispose();
            timer = null;
        }

        ZuImage NextFrame()
        {
            byte[] px = new byte[width * height * 4];
            int side = height / 4;
            int left = (frameCount++ * 4) % Math.Max(1, width - side);
            int top = (height - side) / 2;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    bool inSquare = x >= left && x < left + side && y >= top && y < top + side;
                    px[i + 1] = inSquare ? (byte)0 : (byte)177;
                    px[i + 2] = inSquare ? (byte)220 : (byte)0;
                    px[i + 3] = 255;
                }
            BitmapSource bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null, px, width * 4);
            bmp.Freeze();
            return new ZuImage(bmp);
        }
    }
}
