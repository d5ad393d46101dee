/*
 * Plays ZuOLSound over two generated WAV files through OpenAL with the null output driver. The
 * constructor fills each file with one byte value, 1 and then 2, so a test can tell which file a
 * byte came from. NewSound gives the sound a mapping from a global byte index to a file and an
 * offset within it. The tests cover playback timing and events, Stop and out-of-range starts,
 * reading across the file boundary and validity once a file is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;
using Xunit;
using ZuOpenAL;

namespace Tests
{
    // OpenAL's context is one per process, so these tests run one at a time.
    [Collection("OpenAL")]
    public class ZuOLSoundTests : IDisposable
    {
        // Two converted sub-files, as ZuSoundConverter lays them out: bytes [0, 26460) in the first
        // and [26460, 52920) in the second, 0.15 s each at 44100 Hz, 16 bits, stereo.
        const int FileBytes = 26460;
        readonly string[] files = new string[2];
        readonly string folder = Path.Combine(Path.GetTempPath(), "ZuOLSoundTests", Guid.NewGuid().ToString());

        public ZuOLSoundTests()
        {
            // There is no audio device here; OpenAL Soft's null output plays in real time.
            Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
            Directory.CreateDirectory(folder);
            for (int f = 0; f < files.Length; f++)
            {
                files[f] = Path.Combine(folder, "sub" + f + ".wav");
                // Each byte written is sample data after the WAV header, FileBytes bytes per file.
                using (var writer = new WaveFileWriter(files[f], new WaveFormat(44100, 16, 2)))
                    for (int i = 0; i < FileBytes; i++)
                        writer.WriteByte((byte)(f + 1));
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        ZuOLSound NewSound()
        {
            var sound = new ZuOLSound();
            // The file index is bytes / FileBytes and the offset is the remainder; for example,
            // 26464 gives file 1 at offset 4. Indexes outside both files give null, though the out
            // value must still be set.
            sound.FileNameFromBytes = (int bytes, out int byteIndexInFile) =>
            {
                byteIndexInFile = bytes % FileBytes;
                return bytes >= 0 && bytes < 2 * FileBytes ? files[bytes / FileBytes] : null;
            };
            return sound;
        }

        [Fact]
        public void PlaysAcrossTheFilesToTheEndThenRaisesCompletion()
        {
            ZuOLSound sound = NewSound();
            var complete = new ManualResetEvent(false);
            int aboutToStop = 0;
            sound.SoundAboutToStopPlaying += (s, e) => aboutToStop++;
            sound.SoundPlaybackComplete += (s, e) => complete.Set();

            var watch = Stopwatch.StartNew();
            // Both files together hold 0.3 s, so completion should take at least 250 ms, with
            // margin, and come well within 5 s.
            Assert.True(sound.PlayAtByteIndex(0, 0));
            Assert.True(sound.Playing);
            Assert.True(complete.WaitOne(5000));
            Assert.True(watch.ElapsedMilliseconds >= 250, "0.3 s of sound ended after " + watch.ElapsedMilliseconds + " ms");
            Assert.False(sound.Playing);
            // Raised once for the whole run, not once per file.
            Assert.Equal(1, aboutToStop);
        }

        [Fact]
        public void StopEndsPlaybackWithoutCompletionAndNothingPlaysPastTheEnd()
        {
            ZuOLSound sound = NewSound();
            bool completed = false;
            sound.SoundPlaybackComplete += (s, e) => completed = true;

            Assert.True(sound.PlayAtByteIndex(FileBytes, 0));
            // Stop ends playback without raising completion.
            sound.Stop();
            Assert.False(sound.Playing);
            Assert.False(completed);
            // Both starts map to null, so nothing plays: 2 * FileBytes is just past the end, and
            // -4 lies before the start.
            Assert.False(sound.PlayAtByteIndex(2 * FileBytes, 0));
            Assert.False(sound.PlayAtByteIndex(-4, 4));
        }

        [Fact]
        public void FrameBytesRunIntoTheNextFileAndTheMissingFileIsReported()
        {
            ZuOLSound sound = NewSound();
            byte[] frame = new byte[8];
            // Starting 4 bytes before the end of file 0, the read takes its last four 1s, then the
            // first four 2s of file 1.
            sound.GetDataBytes(ref frame, FileBytes - 4, 8);
            Assert.Equal(new byte[] { 1, 1, 1, 1, 2, 2, 2, 2 }, frame);

            frame = new byte[8];
            sound.GetDataBytes(ref frame, 2 * FileBytes - 4, 8);
            // Past the last file there is no data, so the rest of the buffer keeps its zeros.
            Assert.Equal(new byte[] { 2, 2, 2, 2, 0, 0, 0, 0 }, frame);
            Assert.Equal(44100, sound.Frequency);
            Assert.True(sound.IsValid);

            File.Delete(files[0]);
            // Validity is checked on each read: deleting a file turns it false.
            Assert.False(sound.IsValid);
        }
    }
}
