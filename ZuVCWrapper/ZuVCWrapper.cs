// API SKELETON ONLY (shared base for parallel work; bodies are filled in on branch "vc").
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace ZuVCWrapper
{
    public enum FileExportFormats { MP4, MOV, AVI, FCPXML }

    public class ZuVCWrapper
    {
        public ZuVCWrapper() : this(null) { }
        public ZuVCWrapper(string toolsFolder) { throw new NotImplementedException(); }

        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
        public event EventHandler OnCompleted;
        public event EventHandler OnCancelled;

        public double FrameRate { get; private set; }
        public double Duration { get; private set; }
        public bool IsRotated90Degrees { get; private set; }
        public bool IsFlippedVertically { get; private set; }
        public string OutputLog { get { throw new NotImplementedException(); } }

        public void LoadInfo(string path) { throw new NotImplementedException(); }
        public void ConvertToX264(string sourcePath, string destPath) { throw new NotImplementedException(); }
        public void ConvertToX264(string sourcePath, string destPath, double? startSeconds, double? endSeconds) { throw new NotImplementedException(); }
        public void ConvertToX264(string sourcePath, int maxWidth, string destPath) { throw new NotImplementedException(); }
        public void TrimWithOutReencoding(string sourcePath, string destPath) { throw new NotImplementedException(); }
        public void TrimWithOutReencoding(string sourcePath, string destPath, double? startSeconds, double? endSeconds) { throw new NotImplementedException(); }
        public void ConvertAudioToWav(string sourcePath, string destPath) { throw new NotImplementedException(); }
        public void ExtractAudioAsWav(string sourcePath, string destPath) { throw new NotImplementedException(); }
        public string ExtensionFromFormat(FileExportFormats format) { throw new NotImplementedException(); }
        public Stream WriteImageStream(string outputPath, double frameRate, System.Windows.Size size, string audioPath, FileExportFormats format) { throw new NotImplementedException(); }
        public void Cancel() { throw new NotImplementedException(); }
    }

    public class ZuSoxWrapper
    {
        public class ZuSOXMerge
        {
            public ZuSOXMerge(string file, double startTime, double startOffset, double endTrim, double volume, double fadeInSeconds, double fadeOutSeconds) { throw new NotImplementedException(); }
        }

        public event EventHandler OnCompleted;
        public event ErrorEventHandler OnErrorOccured;

        public void CreateMergedSoundTrack(List<ZuSOXMerge> sounds, double lengthSeconds, string outputPath) { throw new NotImplementedException(); }
    }
}
