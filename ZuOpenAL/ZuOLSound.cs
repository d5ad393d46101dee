using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using OpenTK.Audio;
using OpenTK.Audio.OpenAL;

namespace ZuOpenAL
{
    /// <summary>
    /// Plays one sound's PCM data through OpenAL. The data lives in converted wave files:
    /// FileNameFromBytes names the file that holds a byte index of the whole sound and the index
    /// inside that file, so playback and GetDataBytes run on across the files.
    /// </summary>
    public class ZuOLSound
    {
        public delegate void SoundPlaybackCompleteEventHandler(object sender, EventArgs e);
        public event SoundPlaybackCompleteEventHandler SoundPlaybackComplete;
        public event SoundPlaybackCompleteEventHandler SoundAboutToStopPlaying;

        public delegate string FileNameFromBytesHandler(int bytes, out int byteIndexInFile);
        public FileNameFromBytesHandler FileNameFromBytes;

        static AudioContext context;
        const int QueuedBuffers = 4;

        Thread player;
        volatile bool stopRequested;
        volatile bool playing;
        int source;
        double volume = 1;
        string formatFile;
        WaveFormat format;

        public bool Playing { get { return playing; } }

        public double Volume
        {
            get { return volume; }
            set
            {
                volume = value;
                if (playing) AL.Source(source, ALSourcef.Gain, (float)volume);
            }
        }

        /// <summary>
        /// False when the file said to hold the start of the sound is not on disk. Until the
        /// start is converted no file is named, and the sound still counts as valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                string name = FirstFileName();
                return name == null || File.Exists(name);
            }
        }

        /// <summary>
        /// The format of the file holding the start of the sound; until it exists, the format
        /// the converter writes (44100 Hz, 16 bits, stereo).
        /// </summary>
        WaveFormat Format
        {
            get
            {
                string name = FirstFileName();
                if (name != formatFile && name != null && File.Exists(name))
                {
                    using (var reader = new WaveFileReader(name))
                        format = reader.WaveFormat;
                    formatFile = name;
                }
                return format ?? new WaveFormat(44100, 16, 2);
            }
        }
        public int Channels { get { return Format.Channels; } }
        public int BitsPerSample { get { return Format.BitsPerSample; } }
        public int Frequency { get { return Format.SampleRate; } }

        string FirstFileName()
        {
            int byteIndexInFile;
            return FileNameFromBytes == null ? null : FileNameFromBytes(0, out byteIndexInFile);
        }

        /// <summary>
        /// Reads up to count bytes from byteIndex on, crossing into the next file where one
        /// ends; stops early where no file holds the next byte.
        /// </summary>
        byte[] Read(int byteIndex, int count)
        {
            byte[] data = new byte[count];
            int got = 0;
            while (got < count && FileNameFromBytes != null)
            {
                int byteIndexInFile;
                string name = FileNameFromBytes(byteIndex + got, out byteIndexInFile);
                if (name == null || !File.Exists(name))
                    break;
                int n;
                using (var reader = new WaveFileReader(name))
                {
                    reader.Position = byteIndexInFile;
                    n = reader.Read(data, got, count - got);
                }
                if (n <= 0)
                    break;
                got += n;
            }
            Array.Resize(ref data, got);
            return data;
        }

        /// <summary>
        /// Copies count bytes from offsetBytes into data; what no file holds stays as it was.
        /// </summary>
        public void GetDataBytes(ref byte[] data, int offsetBytes, int count)
        {
            byte[] got = Read(offsetBytes, count);
            Array.Copy(got, data, got.Length);
        }

        /// <summary>
        /// Plays bytesPerFrame bytes from byteIndex, or everything from there on when it is 0.
        /// Returns false when there is nothing to play there.
        /// </summary>
        public bool PlayAtByteIndex(int byteIndex, int bytesPerFrame)
        {
            Stop();
            WaveFormat fmt = Format;
            // A quarter of a second per OpenAL buffer, whole sample frames only.
            int chunk = fmt.AverageBytesPerSecond / 4 / fmt.BlockAlign * fmt.BlockAlign;
            int remaining = bytesPerFrame > 0 ? bytesPerFrame : int.MaxValue;
            byte[] first = Read(byteIndex, Math.Min(chunk, remaining));
            if (first.Length == 0)
                return false;

            if (context == null)
                context = new AudioContext();
            source = AL.GenSource();
            AL.Source(source, ALSourcef.Gain, (float)volume);
            stopRequested = false;
            playing = true;
            player = new Thread(() => Stream(fmt, chunk, byteIndex, remaining, first));
            player.IsBackground = true;
            player.Start();
            return true;
        }

        void Stream(WaveFormat fmt, int chunk, int next, int remaining, byte[] data)
        {
            ALFormat alFormat = fmt.Channels == 1
                ? (fmt.BitsPerSample == 8 ? ALFormat.Mono8 : ALFormat.Mono16)
                : (fmt.BitsPerSample == 8 ? ALFormat.Stereo8 : ALFormat.Stereo16);
            int queued = 0;
            while (!stopRequested)
            {
                int processed;
                AL.GetSource(source, ALGetSourcei.BuffersProcessed, out processed);
                for (; processed > 0; processed--, queued--)
                    AL.DeleteBuffer(AL.SourceUnqueueBuffer(source));

                if (data != null && queued < QueuedBuffers)
                {
                    int buffer = AL.GenBuffer();
                    AL.BufferData(buffer, alFormat, data, data.Length, fmt.SampleRate);
                    AL.SourceQueueBuffer(source, buffer);
                    queued++;
                    next += data.Length;
                    remaining -= data.Length;
                    data = remaining > 0 ? Read(next, Math.Min(chunk, remaining)) : new byte[0];
                    if (data.Length == 0)
                    {
                        data = null;
                        if (SoundAboutToStopPlaying != null) SoundAboutToStopPlaying(this, EventArgs.Empty);
                    }
                    // Starts the source, or starts it again after it ran dry waiting for data.
                    if (AL.GetSourceState(source) != ALSourceState.Playing)
                        AL.SourcePlay(source);
                }
                else if (data == null && AL.GetSourceState(source) != ALSourceState.Playing)
                    break;
                else
                    Thread.Sleep(10);
            }
            AL.SourceStop(source);
            AL.GetSource(source, ALGetSourcei.BuffersProcessed, out queued);
            for (; queued > 0; queued--)
                AL.DeleteBuffer(AL.SourceUnqueueBuffer(source));
            AL.DeleteSource(source);
            playing = false;
            if (!stopRequested && SoundPlaybackComplete != null) SoundPlaybackComplete(this, EventArgs.Empty);
        }

        public void Stop()
        {
            stopRequested = true;
            if (player != null && player != Thread.CurrentThread)
                player.Join();
        }
    }
}
