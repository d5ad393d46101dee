/*
 * The base type for media sources that hand out decoded frames by index. A subclass must report
 * NumberOfFrames, return a ZuImage for each index together with an out flag, and release its
 * resources in Dispose. Setup, conversion, audio extraction and the progress events are virtual
 * hooks, and their base versions do nothing.
 */
using System;
using System.ComponentModel;

namespace BrataTia
{
    public abstract class ZuAbstractMediaSplitter
    {
        public ZuAbstractMediaSplitter() { }
        public abstract int NumberOfFrames { get; }
        /// <summary>
        /// The subclass sets repeatLastImage alongside the returned frame.
        /// </summary>
        public abstract ZuImage GetFrameAtIndex(int idx, out bool repeatLastImage);
        public abstract void Dispose();

        // Conversion and audio extraction: a source that needs neither (a GIF) keeps these empty.
        public virtual void Setup(string pathToProjectVideoFolder, string vidFilename, double frRate, Size outputSize) { }
        public virtual void CancelConversion() { }
        public virtual void ExtractAudio(string fullPathToProjectSoundFolder) { }
        /// <summary>
        /// These are field-like virtual events, and nothing in this base class raises any of them.
        /// </summary>
        public virtual event EventHandler PreviewCreationFinished;
        public virtual event EventHandler<ProgressChangedEventArgs> PreviewCreationProgressChanged;
        public virtual event EventHandler ProductionConversionStarted;
        public virtual event EventHandler ProductionConversionFinished;
        public virtual event EventHandler<ProgressChangedEventArgs> ProductionConversionProgressChanged;
        public virtual event EventHandler ReadyForPreviewFramesToBeRead;
    }
}
