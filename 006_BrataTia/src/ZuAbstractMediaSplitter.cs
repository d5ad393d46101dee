namespace BrataTia
{
    /// <summary>
    /// Frame source for media. Callers use NumberOfFrames to bound the index passed to
    /// GetFrameAtIndex.
    /// </summary>
    public abstract class ZuAbstractMediaSplitter
    {
        public ZuAbstractMediaSplitter() { }
        public abstract int NumberOfFrames { get; }
        /// <summary>
        /// repeatLastImage tells the caller to reuse the previous frame.
        /// </summary>
        public abstract ZuImage GetFrameAtIndex(int idx, out bool repeatLastImage);
        public abstract void Dispose();
    }
}
