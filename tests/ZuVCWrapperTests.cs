/*
 * Runs ZuVCWrapper and ZuSoxWrapper on real media made on the spot with the ffmpeg and sox
 * command-line tools, so both must be on the PATH. Each test works in its own temp folder, removed
 * in Dispose. Long jobs report through OnProgressChanged, OnCompleted and OnCancelled; Wait hooks
 * these around a job and blocks until it ends. Results are checked by loading info back with
 * LoadInfo, by probing with ffprobe, or by measuring amplitudes with sox stat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZuVCWrapper;
using VC = ZuVCWrapper.ZuVCWrapper;

namespace Tests
{
    // Makes its media with ffmpeg and sox in a temp folder, then runs the converter on it.
    public class ZuVCWrapperTests : IDisposable
    {
        /// <summary>
        /// The N format gives 32 hex digits without hyphens, so the folder name holds no
        /// punctuation.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "vc" + Guid.NewGuid().ToString("N"));

        public ZuVCWrapperTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        string F(string name) { return Path.Combine(dir, name); }

        /// <summary>
        /// Runs a tool without a shell and fails the test with its stderr as the message on a
        /// nonzero exit. Stderr is read to the end before WaitForExit, so a full pipe cannot stall
        /// the tool. It is returned because sox stat and ffprobe print their reports there.
        /// </summary>
        static string Tool(string name, string args)
        {
            var p = Process.Start(new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardError = true });
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, err);
            return err;
        }

        // 3 s of 25 fps video with a key frame every second and a tone.
        string Video(string name)
        {
            // -g 25 at 25 fps puts a key frame every second, so the cuts at 1 s below fall on one.
            Tool("ffmpeg", "-v error -y -f lavfi -i testsrc=size=160x120:rate=25:duration=3 -f lavfi -i sine=duration=3 -c:v libx264 -g 25 -pix_fmt yuv420p -c:a aac " + F(name));
            return F(name);
        }

        static double MaxAmplitude(string wav, double start, double length)
        {
            // Takes the value of sox stat's Maximum amplitude line, 0 for silence up to 1 for full
            // scale; the invariant culture reads its decimal point whatever the machine's locale.
            string stat = Tool("sox", wav + " -n trim " + start + " " + length + " stat");
            string line = stat.Split('\n').First(l => l.StartsWith("Maximum amplitude"));
            return double.Parse(line.Split(':')[1], System.Globalization.CultureInfo.InvariantCulture);
        }

        // Runs a job and waits for the event that ends it.
        static List<int> Wait(VC vc, Action job, bool cancelOnProgress = false)
        {
            var progress = new List<int>();
            var done = new ManualResetEventSlim();
            // The end handlers are attached before the job starts, so a job that ends at once is
            // still caught; a cancel adds -1 to the list.
            vc.OnCompleted += (s, e) => done.Set();
            vc.OnCancelled += (s, e) => { progress.Add(-1); done.Set(); };
            job();
            // Attached once job has returned; with cancelOnProgress, the first report received
            // cancels the job.
            vc.OnProgressChanged += (s, e) => { progress.Add(e.ProgressPercentage); if (cancelOnProgress) vc.Cancel(); };
            // Fails the test if the job has not ended within 30 s.
            Assert.True(done.Wait(30000));
            return progress;
        }

        [Fact]
        public void LoadInfoReadsRateLengthAndRotation()
        {
            // Copies the streams unchanged, adding only rotate=90 metadata to the video.
            Tool("ffmpeg", "-v error -y -i " + Video("a.mp4") + " -c copy -metadata:s:v:0 rotate=90 " + F("rot.mp4"));
            var vc = new VC(null);
            vc.LoadInfo(F("rot.mp4"));
            Assert.Equal(25, vc.FrameRate, 3);
            Assert.Equal(3, vc.Duration, 1);
            Assert.True(vc.IsRotated90Degrees);
            Assert.False(vc.IsFlippedVertically);

            // A missing file is reported as an IOException.
            Assert.Throws<IOException>(() => vc.LoadInfo(F("missing.mp4")));
        }

        [Fact]
        public void ConvertAndTrimWriteTheChosenPartAndReportProgress()
        {
            string src = Video("a.mp4");
            var vc = new VC();
            // From the 3 s source the result is expected to last 2 s, so the 1 here removes the
            // first second.
            var progress = Wait(vc, () => vc.ConvertToX264(src, F("c.mp4"), 1, null));
            Assert.NotEmpty(progress);
            Assert.All(progress, p => Assert.InRange(p, 0, 100));
            var info = new VC();
            info.LoadInfo(F("c.mp4"));
            Assert.Equal(2, info.Duration, 1);

            // Trimming from 1 to 2.5 should leave about 1.5 s.
            Wait(vc, () => vc.TrimWithOutReencoding(src, F("t.mp4"), 1, 2.5));
            info.LoadInfo(F("t.mp4"));
            Assert.InRange(info.Duration, 1.45, 1.65);   // a stream copy cuts on whole frames
            Assert.Equal(25, info.FrameRate, 3);

            Wait(vc, () => vc.ConvertToX264(src, 100, F("small.mp4")));
            // ffprobe's stream line must show 100x76 for a 4:3 source, whose exact height would be
            // 75.
            Assert.Contains("100x76", Tool("ffprobe", F("small.mp4")));
        }

        [Fact]
        public void FailedOrCancelledConversionLeavesNoOutput()
        {
            // Text, not a film: the conversion must still end, leave no output and name the input
            // in its log.
            File.WriteAllText(F("bad.mp4"), "not a film");
            var vc = new VC();
            Wait(vc, () => vc.ConvertToX264(F("bad.mp4"), F("out.mp4")));
            Assert.False(File.Exists(F("out.mp4")));
            Assert.Contains("bad.mp4", vc.OutputLog);

            // A 60 s, 640x480 MPEG-4 file, long enough for a cancel at the first progress report
            // to land mid-job.
            Tool("ffmpeg", "-v error -y -f lavfi -i testsrc=size=640x480:rate=25:duration=60 -c:v mpeg4 " + F("long.avi"));
            var cancelled = new VC();
            var progress = Wait(cancelled, () => cancelled.ConvertToX264(F("long.avi"), F("out.mp4")), true);
            Assert.Contains(-1, progress);
            Assert.True(progress.Max() < 90);   // stopped, not run to the end
            Assert.False(File.Exists(F("out.mp4")));

            var early = new VC();
            early.Cancel();   // as the export does when cancelled during the sound mix
            // Cancelled before it starts, the job ends through OnCancelled with no progress, so
            // the list is exactly -1.
            Assert.Equal(new[] { -1 }, Wait(early, () => early.ConvertToX264(F("long.avi"), F("out.mp4"))));
            Assert.False(File.Exists(F("out.mp4")));
        }

        [Fact]
        public void AudioBecomesStereo44100Wav()
        {
            // 1 s of 300 Hz sine, mono at 22050 Hz.
            Tool("sox", "-n -r 22050 -c 1 " + F("mono.wav") + " synth 1 sine 300");
            var vc = new VC(null);
            Wait(vc, () => vc.ConvertAudioToWav(F("mono.wav"), F("s.wav")));
            byte[] head = File.ReadAllBytes(F("s.wav")).Take(36).ToArray();
            // Canonical WAV header: channel count at byte 22, sample rate at 24, bits per sample
            // at 34.
            Assert.Equal(2, BitConverter.ToInt16(head, 22));
            Assert.Equal(44100, BitConverter.ToInt32(head, 24));
            Assert.Equal(16, BitConverter.ToInt16(head, 34));
            // The converted duration is read from the same vc after the job.
            Assert.Equal(1, vc.Duration, 2);
        }

        [Fact]
        public void SoxMixesEachSoundAtItsPlace()
        {
            Tool("sox", "-n -r 22050 -c 1 " + F("a.wav") + " synth 1 sine 300");
            Tool("sox", "-n -r 44100 -c 2 " + F("b.wav") + " synth 2 sine 500");
            var sounds = new List<ZuSoxWrapper.ZuSOXMerge>
            {
                new ZuSoxWrapper.ZuSOXMerge(F("a.wav"), 0.5, 0, 0, 0.5, 0, 0),
                new ZuSoxWrapper.ZuSOXMerge(F("b.wav"), 2, 0.5, 0.5, 1, 0, 0),   // plays 2..3
                new ZuSoxWrapper.ZuSOXMerge(F("none.wav"), 0, 0, 0, 1, 0, 0),
            };
            var sox = new ZuSoxWrapper();
            var errors = new List<Exception>();
            var done = new ManualResetEventSlim();
            sox.OnErrorOccured += (s, e) => errors.Add(e.GetException());
            sox.OnCompleted += (s, e) => done.Set();
            // The 4 sets the length of the mix, which is checked next.
            sox.CreateMergedSoundTrack(sounds, 4, F("mix.wav"));
            Assert.True(done.Wait(30000));

            Assert.Single(errors);
            var info = new VC();
            info.LoadInfo(F("mix.wav"));
            Assert.Equal(4, info.Duration, 2);
            string mix = F("mix.wav");
            // The sound windows sit 0.05 s inside each expected edge: silence before 0.5, a up to
            // 1.5, a gap until 2, b up to 3, then silence. a's peak should be about half b's.
            Assert.True(MaxAmplitude(mix, 0, 0.45) < 0.01);
            double a = MaxAmplitude(mix, 0.55, 0.9), b = MaxAmplitude(mix, 2.05, 0.9);
            Assert.InRange(a / b, 0.4, 0.6);
            Assert.True(MaxAmplitude(mix, 1.55, 0.4) < 0.01);
            Assert.True(MaxAmplitude(mix, 3.05, 0.9) < 0.01);
        }

        [Fact]
        public void WriteImageStreamMakesAFilmOfTheFramesWrittenToIt()
        {
            Tool("ffmpeg", "-v error -y -f lavfi -i color=c=red:s=64x48 -frames:v 1 " + F("f.png"));
            Tool("sox", "-n -r 44100 -c 2 " + F("sound.wav") + " synth 1 sine 300");
            byte[] png = File.ReadAllBytes(F("f.png"));
            foreach (var format in new[] { FileExportFormats.MP4, FileExportFormats.FCPXML })
            {
                var vc = new VC(null);
                // The output's extension comes from the format, so each export gets its own name.
                string output = F("film" + vc.ExtensionFromFormat(format));
                Wait(vc, () =>
                {
                    // Ten PNG frames at 10 fps make 1 s; disposing the BinaryWriter closes the
                    // returned stream, which ends the input so the job can complete.
                    using (var writer = new BinaryWriter(vc.WriteImageStream(output, 10, new System.Windows.Size(64, 48), F("sound.wav"), format).BaseStream))
                        for (int i = 0; i < 10; i++)
                            writer.Write(png);
                });
                var info = new VC();
                // An FCPXML export writes its film as a .mov beside the .fcpxml.
                info.LoadInfo(Path.ChangeExtension(output, format == FileExportFormats.FCPXML ? ".mov" : ".mp4"));
                Assert.Equal(10, info.FrameRate, 3);
                Assert.Equal(1, info.Duration, 1);
            }
            string xml = File.ReadAllText(F("film.fcpxml"));
            // The XML must point at the .mov by its file URI and give a duration of 1000/1000 s,
            // that is, 1 s.
            Assert.Contains(new Uri(F("film.mov")).AbsoluteUri, xml);
            Assert.Contains("duration=\"1000/1000s\"", xml);
        }
    }
}
