/*
 * Runs project imports against a real project opened from a temp folder. Each test opens the
 * project, builds media with the sox, ffmpeg and ffprobe command-line tools through Run, and
 * checks what the import, copy, conversion and timeline code make of it. Sounds go through
 * ImportedSound, which waits for both the conversion and the waveform before returning. Dispose
 * closes the project, puts XDG_CONFIG_HOME back and deletes the folder, so each test starts clean.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BeldaRex;
using NAudio.Wave;
using Xunit;

namespace Tests
{
    // Each test opens a project as the window does (the project's opener, then
    // FinishedLoadingAysncProject) from a project file of one video track in a temp folder. Opening
    // adds it to the recent-projects list under XDG_CONFIG_HOME, pointed at that folder, as the
    // ErrorLog collection's list tests do.
    [Collection("ErrorLog")]
    public class ImportTests : IDisposable
    {
        /// <summary>
        /// A new random folder per test instance, so the tests never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "import" + Guid.NewGuid().ToString("N"));
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly Zu3DProject proj;

        public ImportTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            string file = F("Film.z3dm");
            // The track ID is the same in the track list and the track info, which pairs the two.
            // The dataFolder names where the project's own files go.
            File.WriteAllText(file, "{\"VideoTracks\":{\"theList\":[{\"videoTrackID\":\"5b0c1b6e-0000-4000-8000-000000000001\"}],"
                + "\"VideoTracksInfo\":[{\"TrackID\":\"5b0c1b6e-0000-4000-8000-000000000001\"}]},\"activeSounds\":{},\"dataFolder\":\"Film [data]\"}");
            Zu3DProject loaded = null;
            var opened = new ManualResetEventSlim();
            var opener = new Zu3DProject.ZuProjectAsyncOpener();
            opener.ProjectLoaded = p => { loaded = p; opened.Set(); };
            // A failed load also sets the event, but loaded stays null, so the assert fails at
            // once instead of waiting out the 30 seconds.
            opener.ProjectLoadingFailed = message => opened.Set();
            opener.OpenProjectAsync(file);
            Assert.True(opened.Wait(30000) && loaded != null);
            Zu3DProject.FinishedLoadingAysncProject(loaded, new InterfaceSettings());
            proj = Zu3DProject.theProject;
            // With no window, a fixed 800 by 200 size stands in for the timeline's.
            proj.GetTimeLineWindowSize = () => new BrataTia.SizeF(800, 200);
        }

        public void Dispose()
        {
            Zu3DProject.Close();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(dir, true);
        }

        string F(string name) { return Path.Combine(dir, name); }

        static string Run(string name, string args)
        {
            // Standard output is read to the end before the wait, so a full pipe cannot stall the
            // tool. A non-zero exit or timeout fails the test with the tool's error text.
            var p = Process.Start(new ProcessStartInfo(name, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(30000) && p.ExitCode == 0, p.StandardError.ReadToEnd());
            return output.Trim();
        }

        // A sound of the project's sounds, imported as the Sound tab's Import does it, once converted
        // and its waveform made (else the waveform's work outlives the project and logs errors
        // into the log file the next test class writes).
        ZuSound ImportedSound()
        {
            // Makes a one-second 300 Hz mono sine at 22050 Hz as the source sound.
            Run("sox", "-n -r 22050 -c 1 " + F("tone.wav") + " synth 1 sine 300");
            var converter = new ZuSoundConverter(F("tone.wav"), proj.SoundsPath);
            var converted = new ManualResetEventSlim();
            var waveform = new ManualResetEventSlim();
            converter.ConvertSoundCompleted += (s, e) => converted.Set();
            converter.CreateWaveFormComplete += (s, e) => waveform.Set();
            ZuSound sound = proj.AddNewProjectSound(converter, proj.MaximumRequiredSoundClipLength);
            Assert.True(converted.Wait(30000));
            Assert.True(waveform.Wait(30000));
            return sound;
        }

        [Fact]
        public void CameraVideoWithPcmSoundIsCopiedIntoVideoSourcesWithItsPictureAsItWas()
        {
            // The import sorts files by type: a .wmv film is a video, a .wma file a sound.
            Assert.Equal(Zu3DProject.RecognisedFileTypes.Video, Zu3DProject.RecognisedFileType(".wmv"));
            Assert.Equal(Zu3DProject.RecognisedFileTypes.Audio, Zu3DProject.RecognisedFileType(".wma"));

            string mov = F("camera.mov");
            // Builds a two-second 160 by 120 H.264 film with PCM sound in a .mov container.
            Run("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=25:duration=2 -f lavfi -i sine=duration=2 -c:v libx264 -pix_fmt yuv420p -c:a pcm_s16le " + mov);

            // As ImportMediaAsClip copies a video from outside the project.
            Directory.CreateDirectory(proj.VideoSourcesPath);
            string copy = Path.Combine(proj.VideoSourcesPath, Guid.NewGuid() + ".mp4");
            var vc = new ZuVCWrapper.ZuVCWrapper(null);
            var done = new ManualResetEventSlim();
            vc.OnCompleted += (s, e) => done.Set();
            vc.TrimWithOutReencoding(mov, copy);
            Assert.True(done.Wait(30000));

            Assert.True(File.Exists(copy), vc.OutputLog);
            string picture = "-v error -i \"{0}\" -map 0:v -c copy -f md5 -";
            // The MD5 of the picture stream, copied without re-encoding, is the same in both
            // files, so the picture came through untouched while the sound was changed to AAC.
            Assert.Equal(Run("ffmpeg", string.Format(picture, mov)), Run("ffmpeg", string.Format(picture, copy)));
            Assert.Equal("aac", Run("ffprobe", "-v error -select_streams a -show_entries stream=codec_name -of csv=p=0 \"" + copy + "\""));
            vc.LoadInfo(copy);
            // The copy's length is 2 seconds, compared to one decimal place.
            Assert.Equal(2, vc.Duration, 1);
        }

        [Fact]
        public void VideoCopiedOverAnExistingOneInAFolderWithANumberGetsTheNextNameBesideIt()
        {
            // As ImportVideoIntoVideoSourcesFolderAsync names a video whose name is taken.
            string folder = F("Films(2)");
            // The folder's own "(2)" must not be counted. The number goes on the file name, so
            // clip.mp4 gives clip(2).mp4, and once that exists, clip(3).mp4.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "clip.mp4"), "");
            Assert.Equal(Path.Combine(folder, "clip(2).mp4"), Utilities.GetUnqiueFilename(Path.Combine(folder, "clip.mp4")));
            File.WriteAllText(Path.Combine(folder, "clip(2).mp4"), "");
            Assert.Equal(Path.Combine(folder, "clip(3).mp4"), Utilities.GetUnqiueFilename(Path.Combine(folder, "clip.mp4")));
        }

        [Fact]
        public void ImportedSoundBecomesTheProjectsWaveFiles()
        {
            ZuSound sound = ImportedSound();

            Assert.Same(sound, proj.ProjectSounds[0]);
            string wave = sound.GetFilename();
            Assert.Equal(Path.Combine(proj.SoundsPath, ZuSoundConverter.CONVERTED_FOLDER_NAME), Path.GetDirectoryName(wave));
            using (var reader = new WaveFileReader(wave))
            {
                // The 22050 Hz mono source comes out as 44100 Hz 16-bit stereo. Its 44100 samples
                // are the source's one second.
                Assert.Equal(new WaveFormat(44100, 16, 2), reader.WaveFormat);
                Assert.Equal(44100, reader.SampleCount);
            }
        }

        [Fact]
        public void FourHourSoundIsLaidOutInSubFilesThatRunToItsEnd()
        {
            // Made without the import's background copy of the source (which would outlive the test).
            var converter = new ZuSoundConverter();
            converter.UpdateProjectSoundFolderPath(proj.SoundsPath);
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(ZuSoundConverter).GetProperty("urlPath", Private).SetValue(converter, F("film.wav"));
            // The sub-file layout is worked out for a sound of 4 × 3600 = 14400 seconds.
            typeof(ZuSoundConverter).GetMethod("SetupSubFileInformation", Private).Invoke(converter, new object[] { 4 * 3600.0 });

            long end = 0;
            foreach (object subFile in (Array)typeof(ZuSoundConverter).GetField("subFilesInformation", Private).GetValue(converter))
            {
                Assert.Equal(end, Convert.ToInt64(subFile.GetType().GetProperty("StartByteIndex").GetValue(subFile)));
                end = Convert.ToInt64(subFile.GetType().GetProperty("EndByteIndex").GetValue(subFile));
            }
            // At 176400 bytes a second (44100 × 2 channels × 2 bytes), the last sub-file ends at
            // 2,540,160,000. That is past the range of int, hence the long. Each sub-file starts
            // where the one before ended.
            Assert.Equal(4 * 3600 * 176400L, end);
        }

        [Fact]
        public void SoundAddedWhereAnotherPlaysGoesOnTheNextFreeTrack()
        {
            ZuSound sound = ImportedSound();

            ZuSound first = proj.AddSoundToTimeline(sound, 0, 0);
            // A sound starting at frame 5 overlaps the first one on track 0, so it goes on track
            // 1.
            Assert.Equal(1, proj.AddSoundToTimeline(sound, 5, 0).SoundTrackIndx);
            // A sound starting at the first one's end frame does not overlap it, so it goes back
            // on track 0.
            Assert.Equal(0, proj.AddSoundToTimeline(sound, first.AnimationEndFrame, 0).SoundTrackIndx);
            Assert.Equal(0, first.SoundTrackIndx);
        }

        [Fact]
        public void ExportedFrameOfALaterSoundIsScaledByItsFadeIn()
        {
            ZuSound placed = proj.AddSoundToTimeline(ImportedSound(), 10, 0);
            placed.FadeIn = true;
            placed.FadeInFrameCount = 12;

            // Film frame 16 is frame 6 of the sound, half-way through its fade-in; the sound
            // manager passes the frame counted from the sound's start.
            byte[] raw = placed.GetSoundFrameBytes(6, false);
            // With a 12-frame fade-in, frame 6 is scaled by 6 / 12 = 0.5. Each 16-bit sample, read
            // two bytes at a time, is halved, and the short cast drops the fraction.
            byte[] faded = placed.GetSoundFrameBytes(6);
            Assert.Contains(raw, b => b != 0);
            for (int i = 0; i < raw.Length; i += 2)
                Assert.Equal((short)(BitConverter.ToInt16(raw, i) * 0.5), BitConverter.ToInt16(faded, i));
        }

        [Fact]
        public void ConvertedVideoDoesNotOverwriteASourceOfTheSameName()
        {
            string avi = F("clip.avi");
            Run("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=25:duration=1 -c:v mpeg4 " + avi);
            Directory.CreateDirectory(proj.VideoSourcesPath);
            string existing = Path.Combine(proj.VideoSourcesPath, "clip.mp4");
            File.WriteAllText(existing, "an earlier source");

            string imported = null;
            var done = new ManualResetEventSlim();
            var task = ZuBackgroundTaskReporter.TheTaskReporter.AddNewTask("Import", "Import");
            // The true argument has the AVI converted. Its clip.mp4 name is already taken, so the
            // result must go to another name and leave the earlier source as it was.
            proj.ImportVideoIntoVideoSourcesFolderAsync(avi, null, null, true, path => { imported = path; done.Set(); }, task);
            Assert.True(done.Wait(30000));

            Assert.Equal("an earlier source", File.ReadAllText(existing));
            Assert.NotEqual(existing, imported);
            Assert.True(new FileInfo(imported).Length > 0);
        }
    }
}
