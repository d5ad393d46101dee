// ZuVCWrapper: the program's video and sound converter. It runs the ffmpeg, ffprobe and sox
// programs, reads the information and the progress they print, and reports the end of every job
// through events, because all jobs except LoadInfo run in the background.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;

namespace ZuVCWrapper
{
    /// <summary>
    /// Formats a film is exported in. FCPXML frames are drawn without a background: they go into a
    /// QuickTime film with an alpha channel beside a Final Cut Pro XML file that places that film.
    /// </summary>
    public enum FileExportFormats { MP4, MOV, AVI, FCPXML }

    public class ZuVCWrapper
    {
        const string X264 = "-c:v libx264 -pix_fmt yuv420p -c:a aac";
        const string Wav = "-vn -ar 44100 -ac 2 -c:a pcm_s16le";
        static readonly Dictionary<FileExportFormats, string> FilmCodecs = new Dictionary<FileExportFormats, string>
        {
            { FileExportFormats.MP4, X264 },
            { FileExportFormats.MOV, X264 },
            { FileExportFormats.AVI, "-c:v mpeg4 -q:v 2 -c:a pcm_s16le" },
            { FileExportFormats.FCPXML, "-c:v prores_ks -profile:v 4444 -pix_fmt yuva444p10le -c:a pcm_s16le" },
        };

        readonly string toolsFolder;
        readonly StringBuilder log = new StringBuilder();
        readonly object locker = new object();
        Process process;
        bool cancelled;

        public ZuVCWrapper() : this(null) { }

        /// <param name="toolsFolder">The folder holding ffmpeg and ffprobe; null runs them from the PATH.</param>
        public ZuVCWrapper(string toolsFolder) { this.toolsFolder = toolsFolder; }

        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
        /// <summary>Raised when a job's program has ended, also when it failed: a failed job leaves no output file.</summary>
        public event EventHandler OnCompleted;
        public event EventHandler OnCancelled;

        /// <summary>Frames per second of the first video stream, 0 when there is none.</summary>
        public double FrameRate { get; private set; }
        public double Duration { get; private set; }
        /// <summary>The video is shown turned by 90 or 270 degrees.</summary>
        public bool IsRotated90Degrees { get; private set; }
        /// <summary>The video is shown turned by 180 degrees, upside down.</summary>
        public bool IsFlippedVertically { get; private set; }
        /// <summary>What the programs wrote to their error output.</summary>
        public string OutputLog { get { lock (log) return log.ToString(); } }

        /// <summary>Reads FrameRate, Duration and the rotation of a video or sound file; throws an IOException with the log when ffprobe cannot read it.</summary>
        public void LoadInfo(string path)
        {
            if (!Probe(path))
                throw new IOException(OutputLog);
        }

        bool Probe(string path)
        {
            string output;
            if (Tool.Run(toolsFolder, "ffprobe", "-v error -select_streams v:0 -show_entries format=duration:stream=avg_frame_rate:stream_side_data=rotation:stream_tags=rotate -of default=nw=1 " + Tool.Quote(path), log, out output) != 0)
                return false;
            int rotation = 0;
            FrameRate = Duration = 0;
            foreach (var line in output.Split('\n'))
            {
                var pair = line.Trim().Split('=');
                if (pair.Length != 2)
                    continue;
                if (pair[0] == "duration")
                    Duration = Tool.Number(pair[1]);
                else if (pair[0] == "rotation" || pair[0] == "TAG:rotate")
                    rotation = (int)Math.Abs(Tool.Number(pair[1])) % 360;
                else if (pair[0] == "avg_frame_rate")
                {
                    // A rate such as "30000/1001"; "0/0" when unknown.
                    var parts = pair[1].Split('/');
                    double den = parts.Length == 2 ? Tool.Number(parts[1]) : 0;
                    FrameRate = den > 0 ? Tool.Number(parts[0]) / den : 0;
                }
            }
            IsRotated90Degrees = rotation == 90 || rotation == 270;
            IsFlippedVertically = rotation == 180;
            return true;
        }

        public void ConvertToX264(string sourcePath, string destPath) { ConvertToX264(sourcePath, destPath, null, null); }

        /// <summary>Re-encodes the part from startSeconds to endSeconds (null: the start or the end of the source) as H.264 with AAC sound.</summary>
        public void ConvertToX264(string sourcePath, string destPath, double? startSeconds, double? endSeconds) { Convert(sourcePath, destPath, startSeconds, endSeconds, X264); }

        /// <summary>Re-encodes as H.264, scaled down (never up) to at most maxWidth pixels wide.</summary>
        public void ConvertToX264(string sourcePath, int maxWidth, string destPath)
        {
            Convert(sourcePath, destPath, null, null, "-vf \"scale='trunc(min(" + maxWidth + ",iw)/2)*2':-2\" " + X264);
        }

        public void TrimWithOutReencoding(string sourcePath, string destPath) { TrimWithOutReencoding(sourcePath, destPath, null, null); }

        // The sounds an MP4 file holds as they are; another sound, such as the PCM that cameras write in
        // MOV and AVI files, can't go into one.
        static readonly string[] Mp4Sounds = { "aac", "mp3", "mp2", "ac3", "eac3", "alac", "opus", "vorbis" };

        /// <summary>
        /// Copies the streams into the container destPath names, except a sound an MP4 file can't hold,
        /// which is encoded as AAC; cuts fall on the nearest key frames.
        /// </summary>
        public void TrimWithOutReencoding(string sourcePath, string destPath, double? startSeconds, double? endSeconds)
        {
            string sound;
            Tool.Run(toolsFolder, "ffprobe", "-v error -select_streams a:0 -show_entries stream=codec_name -of csv=p=0 " + Tool.Quote(sourcePath), log, out sound);
            bool encodeSound = Path.GetExtension(destPath).ToLowerInvariant() == ".mp4" && sound.Trim() != "" && !Mp4Sounds.Contains(sound.Trim());
            Convert(sourcePath, destPath, startSeconds, endSeconds, "-c copy" + (encodeSound ? " -c:a aac" : ""));
        }

        /// <summary>Writes the sound as a 44100 Hz, 16-bit stereo wav, the form the project's sounds use.</summary>
        public void ConvertAudioToWav(string sourcePath, string destPath) { Convert(sourcePath, destPath, null, null, Wav); }

        public void ExtractAudioAsWav(string sourcePath, string destPath) { ConvertAudioToWav(sourcePath, destPath); }

        public string ExtensionFromFormat(FileExportFormats format) { return "." + format.ToString().ToLowerInvariant(); }

        /// <summary>
        /// Starts making a film of frameRate frames a second, of the given size, with audioPath as its
        /// sound when that file exists. The frames are written to the returned writer's BaseStream as
        /// encoded images (PNG) one after another; closing that stream finishes the film and raises
        /// OnCompleted.
        /// </summary>
        public StreamWriter WriteImageStream(string outputPath, double frameRate, System.Windows.Size size, string audioPath, FileExportFormats format)
        {
            bool fcp = format == FileExportFormats.FCPXML, audio = File.Exists(audioPath);
            string film = fcp ? Path.ChangeExtension(outputPath, ".mov") : outputPath;
            string args = "-f image2pipe -c:v png -framerate " + Tool.N(frameRate) + " -i pipe:0 "
                + (audio ? "-i " + Tool.Quote(audioPath) + " " : "")
                + "-s " + (int)size.Width + "x" + (int)size.Height + " " + FilmCodecs[format] + " " + Tool.Quote(film);
            Process p;
            lock (locker)
                p = process = Start(args, true);
            Task.Factory.StartNew(() => Finish(p, 0, film, fcp ? () => WriteFcpXml(outputPath, film, frameRate, size, audio) : (Action)null));
            return p.StandardInput;
        }

        /// <summary>
        /// Stops the job, deletes its output and has it raise OnCancelled instead of OnCompleted. A job
        /// not started yet is cancelled when it starts (the export cancels during the sound mix).
        /// </summary>
        public void Cancel()
        {
            Process p;
            lock (locker)
            {
                // Callers may cancel again on every progress report; only the first call acts.
                if (cancelled)
                    return;
                cancelled = true;
                p = process;
            }
            if (p != null && !p.HasExited)
                p.Kill();
        }

        // Reads the source first (Duration gives the progress, and callers read the rotation on
        // completion), then runs ffmpeg on it in the background.
        void Convert(string sourcePath, string destPath, double? startSeconds, double? endSeconds, string codecArgs)
        {
            string args = (startSeconds.HasValue ? "-ss " + Tool.N(startSeconds.Value) + " " : "") + "-i " + Tool.Quote(sourcePath) + " "
                + (endSeconds.HasValue ? "-t " + Tool.N(endSeconds.Value - (startSeconds ?? 0)) + " " : "") + codecArgs + " " + Tool.Quote(destPath);
            Task.Factory.StartNew(() =>
            {
                Probe(sourcePath);
                Process p = null;
                lock (locker)
                    if (!cancelled)
                        p = process = Start(args, false);
                if (p != null)
                    Finish(p, (endSeconds ?? Duration) - (startSeconds ?? 0), destPath, null);
                else if (OnCancelled != null)
                    OnCancelled(this, EventArgs.Empty);
            });
        }

        Process Start(string args, bool input)
        {
            return Tool.Start(toolsFolder, "ffmpeg", (input ? "" : "-nostdin ") + "-hide_banner -nostats -y -progress pipe:1 " + args, input, log);
        }

        // Reports ffmpeg's progress until it ends, then the outcome.
        void Finish(Process p, double seconds, string destPath, Action onSuccess)
        {
            string line;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                if (seconds > 0 && line.StartsWith("out_time_us=") && OnProgressChanged != null)
                {
                    double percent = Tool.Number(line.Substring(12)) / 1e6 / seconds * 100;
                    OnProgressChanged(this, new ProgressChangedEventArgs((int)Math.Max(0, Math.Min(100, percent)), null));
                }
            }
            p.WaitForExit();
            if ((cancelled || p.ExitCode != 0) && File.Exists(destPath))
                File.Delete(destPath);
            if (cancelled)
            {
                if (OnCancelled != null)
                    OnCancelled(this, EventArgs.Empty);
                return;
            }
            if (p.ExitCode == 0 && onSuccess != null)
                onSuccess();
            if (OnCompleted != null)
                OnCompleted(this, EventArgs.Empty);
        }

        const string FcpXml = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<!DOCTYPE fcpxml>
<fcpxml version=""1.8"">
  <resources>
    <format id=""r1"" frameDuration=""{0}"" width=""{1}"" height=""{2}""/>
    <asset id=""r2"" name=""{3}"" src=""{4}"" start=""0s"" duration=""{5}"" hasVideo=""1"" hasAudio=""{6}"" format=""r1""/>
  </resources>
  <library>
    <event name=""{3}"">
      <project name=""{3}"">
        <sequence format=""r1"" duration=""{5}"">
          <spine>
            <asset-clip ref=""r2"" name=""{3}"" offset=""0s"" duration=""{5}""/>
          </spine>
        </sequence>
      </project>
    </event>
  </library>
</fcpxml>
";

        // One project whose timeline holds the whole film; times are in frames of 100/(rate*100) s.
        void WriteFcpXml(string xmlPath, string film, double frameRate, System.Windows.Size size, bool audio)
        {
            Probe(film);
            long rate = (long)Math.Round(frameRate * 100);
            string duration = (long)Math.Round(Duration * frameRate) * 100 + "/" + rate + "s";
            File.WriteAllText(xmlPath, string.Format(FcpXml, "100/" + rate + "s", (int)size.Width, (int)size.Height,
                SecurityElement.Escape(Path.GetFileNameWithoutExtension(xmlPath)), new Uri(film).AbsoluteUri, duration, audio ? 1 : 0));
        }
    }

    /// <summary>Mixes the film's sounds into one soundtrack with the sox program (from the PATH).</summary>
    public class ZuSoxWrapper
    {
        /// <summary>
        /// One sound of the mix: the part of file from startOffset seconds to endTrim seconds before
        /// its end, placed at startTime seconds on the timeline, scaled by volume, and faded in and
        /// out over the given seconds.
        /// </summary>
        public class ZuSOXMerge
        {
            internal readonly string File;
            internal readonly double StartTime, StartOffset, EndTrim, Volume, FadeInSeconds, FadeOutSeconds;

            public ZuSOXMerge(string file, double startTime, double startOffset, double endTrim, double volume, double fadeInSeconds, double fadeOutSeconds)
            {
                File = file;
                StartTime = startTime;
                StartOffset = startOffset;
                EndTrim = endTrim;
                Volume = volume;
                FadeInSeconds = fadeInSeconds;
                FadeOutSeconds = fadeOutSeconds;
            }
        }

        public event EventHandler OnCompleted;
        public event ErrorEventHandler OnErrorOccured;

        /// <summary>
        /// Writes, in the background, a 44100 Hz 16-bit stereo wav of lengthSeconds holding every
        /// sound at its place (silence where none plays), then raises OnCompleted. A sound sox cannot
        /// read is reported through OnErrorOccured and left out; when the mix itself fails it is
        /// reported likewise and outputPath is not written, but OnCompleted is still raised.
        /// </summary>
        public void CreateMergedSoundTrack(List<ZuSOXMerge> sounds, double lengthSeconds, string outputPath)
        {
            Task.Factory.StartNew(() =>
            {
                // Each sound is cut, faded and shifted into a temporary wav, and these are summed at
                // full volume over an endless silence that the final trim cuts to the film's length.
                var parts = new List<string>();
                foreach (var s in sounds)
                {
                    string part = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
                    string fade = s.FadeInSeconds > 0 || s.FadeOutSeconds > 0 ? " fade t " + Tool.N(s.FadeInSeconds) + " 0 " + Tool.N(s.FadeOutSeconds) : "";
                    if (Sox(Tool.Quote(s.File) + " -r 44100 -c 2 -b 16 " + Tool.Quote(part) + " trim " + Tool.N(s.StartOffset) + " -" + Tool.N(s.EndTrim)
                        + " vol " + Tool.N(s.Volume) + fade + " pad " + Tool.N(s.StartTime)))
                        parts.Add(part);
                }
                Sox((parts.Count > 0 ? "-m " : "") + "-v 1 -r 44100 -c 2 -n " + string.Concat(parts.Select(p => "-v 1 " + Tool.Quote(p) + " "))
                    + "-b 16 " + Tool.Quote(outputPath) + " trim 0 " + Tool.N(lengthSeconds));
                foreach (var part in parts)
                    File.Delete(part);
                if (OnCompleted != null)
                    OnCompleted(this, EventArgs.Empty);
            });
        }

        bool Sox(string args)
        {
            var log = new StringBuilder();
            string output;
            if (Tool.Run(null, "sox", args, log, out output) == 0)
                return true;
            if (OnErrorOccured != null)
                OnErrorOccured(this, new ErrorEventArgs(new IOException("sox " + args + Environment.NewLine + log)));
            return false;
        }
    }

    // Starts the converter programs and collects what they print.
    static class Tool
    {
        internal static Process Start(string folder, string name, string args, bool input, StringBuilder log)
        {
            var p = new Process
            {
                StartInfo = new ProcessStartInfo(folder == null ? name : Path.Combine(folder, name), args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = input,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };
            p.ErrorDataReceived += (s, e) =>
            {
                if (e.Data != null)
                    lock (log)
                        log.AppendLine(e.Data);
            };
            p.Start();
            p.BeginErrorReadLine();
            return p;
        }

        internal static int Run(string folder, string name, string args, StringBuilder log, out string output)
        {
            using (var p = Start(folder, name, args, false, log))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        internal static string Quote(string path) { return "\"" + path + "\""; }

        internal static string N(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }

        internal static double Number(string text)
        {
            double value;
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return value;
        }
    }
}
