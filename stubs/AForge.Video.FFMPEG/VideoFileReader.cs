// Stand-in for VideoFileReader of a customised AForge.Video.FFMPEG build (native FFmpeg DLLs),
// which no registry here serves: only the members ZuVideoFrameProvider calls. It runs the ffprobe
// program for the rate, count and size, and the ffmpeg program, which pipes every decoded frame
// as raw BGRA from the frame last sought to (frame i starts at i / FrameRate seconds).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AForge.Video.FFMPEG
{
    public class VideoFileReader : IDisposable
    {
        private readonly int outputWidth, outputHeight;
        private string fileName;
        private int width, height;
        private Process ffmpeg;
        private byte[] frameData;
        private bool frameLoaded;
        private int nextFrame;

        /// <summary>Frames come out at width x height; 0 for either keeps the video's own size.</summary>
        public VideoFileReader(int width, int height)
        {
            outputWidth = width;
            outputHeight = height;
        }

        public double FrameRate { get; private set; }
        public long FrameCount { get; private set; }
        public bool IsOpen { get { return fileName != null; } }

        public void Open(string fileName)
        {
            Close();
            var info = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=width,height,avg_frame_rate,r_frame_rate,nb_frames,duration:format=duration -of default=nw=1 \"" + fileName + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            string avgRate = null, rRate = null, frames = null, duration = null;
            using (var probe = Process.Start(info))
            {
                string line;
                while ((line = probe.StandardOutput.ReadLine()) != null)
                {
                    int eq = line.IndexOf('=');
                    string key = eq < 0 ? line : line.Substring(0, eq), value = line.Substring(eq + 1);
                    if (key == "width") int.TryParse(value, out width);
                    else if (key == "height") int.TryParse(value, out height);
                    else if (key == "avg_frame_rate") avgRate = value;
                    else if (key == "r_frame_rate") rRate = value;
                    else if (key == "nb_frames") frames = value;
                    else if (key == "duration" && (duration == null || duration == "N/A")) duration = value;
                }
                probe.WaitForExit();
            }
            if (width <= 0 || height <= 0)
                throw new IOException("No video stream in " + fileName);
            FrameRate = Rate(avgRate) > 0 ? Rate(avgRate) : Rate(rRate);
            if (!(FrameRate > 0))
                throw new IOException("No frame rate for " + fileName);
            long count;
            double seconds;
            if (long.TryParse(frames, out count))
                FrameCount = count;
            else if (double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                FrameCount = (long)Math.Round(seconds * FrameRate);
            if (outputWidth > 0 && outputHeight > 0)
            {
                width = outputWidth;
                height = outputHeight;
            }
            frameData = new byte[width * height * 4];
            this.fileName = fileName;
            nextFrame = 0;
        }

        private static double Rate(string fraction)
        {
            var parts = (fraction ?? "").Split('/');
            double num, den = 1;
            if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out num)
                || (parts.Length > 1 && !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out den)) || den == 0)
                return 0;
            return num / den;
        }

        /// <summary>The next LoadNextFrameData loads frame frameIndex.</summary>
        public void SeekToFrame(int frameIndex)
        {
            StopDecoder();
            nextFrame = Math.Max(0, frameIndex);
        }

        /// <summary>
        /// Reads the next frame's pixels and returns its index, or -1 at the end of the video (or
        /// when the reader is closed).
        /// </summary>
        public int LoadNextFrameData()
        {
            frameLoaded = false;
            if (!IsOpen)
                return -1;
            if (ffmpeg == null)
                StartDecoder();
            var stream = ffmpeg.StandardOutput.BaseStream;
            int read = 0, n;
            while (read < frameData.Length && (n = stream.Read(frameData, read, frameData.Length - read)) > 0)
                read += n;
            if (read < frameData.Length)
                return -1;
            for (int i = 0; i < frameData.Length; i += 4)
            {
                int a = frameData[i + 3];
                if (a != 255)
                    for (int c = i; c < i + 3; c++)
                        frameData[c] = (byte)(frameData[c] * a / 255);
            }
            frameLoaded = true;
            return nextFrame++;
        }

        private void StartDecoder()
        {
            // Half a frame early, so that rounding cannot skip the frame sought.
            string seconds = (Math.Max(0, nextFrame - 0.5) / FrameRate).ToString("0.######", CultureInfo.InvariantCulture);
            var info = new ProcessStartInfo("ffmpeg", "-v error -nostdin -noautorotate -ss " + seconds + " -i \"" + fileName
                + "\" -an -sn -vsync passthrough -s " + width + "x" + height + " -pix_fmt bgra -f rawvideo -")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            ffmpeg = Process.Start(info);
            ffmpeg.ErrorDataReceived += (s, e) => { };
            ffmpeg.BeginErrorReadLine();
        }

        /// <summary>
        /// Puts the frame last loaded into bitmap (Pbgra32), making a new bitmap when it is null or
        /// of another size; leaves it as it is when no frame is loaded.
        /// </summary>
        public void DecodeVideoFrameAsWritableBitmap(ref WriteableBitmap bitmap)
        {
            if (!frameLoaded)
                return;
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height || bitmap.Format != PixelFormats.Pbgra32)
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), frameData, width * 4, 0);
        }

        private void StopDecoder()
        {
            frameLoaded = false;
            if (ffmpeg == null)
                return;
            try
            {
                if (!ffmpeg.HasExited)
                    ffmpeg.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            ffmpeg.Dispose();
            ffmpeg = null;
        }

        public void Close()
        {
            StopDecoder();
            fileName = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
