using System;
using System.Collections.Generic;
using System.Linq;
using BrataTia;

namespace BeldaRex
{
    /// <summary>
    /// The latest image from the live camera and the chroma keys set on it. The camera hands each
    /// new frame to SetLiveImage, from any thread; readers get copies of the frame and of the keys,
    /// and a captured image takes the keys to its new frame, whose ChromaEngine applies them.
    /// </summary>
    public class ZuLiveImage
    {
        private static ZuLiveImage instance;
        public static ZuLiveImage Instance
        {
            get
            {
                if (instance == null)
                    instance = new ZuLiveImage();
                return instance;
            }
        }

        ZuImage liveImage = null;
        readonly object imageLocker = new object();
        List<ChromaKey> chromaKeys = new List<ChromaKey>();
        readonly object chromaKeyListLocker = new object();

        /// <summary>
        /// How opaque the window draws the live image; below 1 the onion skin shows through it.
        /// </summary>
        public double LiveImageAlpha = 1;

        /// <summary>
        /// Takes over the frame, made thread safe, and disposes the one it replaces. No frame
        /// yet means captures and copies give null.
        /// </summary>
        public void SetLiveImage(ZuImage frame)
        {
            frame.EnterWindowsThreadSafeMode();
            ZuImage old;
            lock (imageLocker)
            {
                old = liveImage;
                liveImage = frame;
            }
            if (old != null) old.Dispose();
        }

        public ZuImage CaptureImage(out ChromaKey[] keys)
        {
            keys = ChromaKeysList;
            lock (imageLocker)
            {
                return liveImage != null ? liveImage.Clone() : null;
            }
        }

        public ZuImage GetCopyOfSize(SizeF size)
        {
            lock (imageLocker)
            {
                return liveImage != null ? ZuImageTools.ResizeImage(liveImage, size) : null;
            }
        }

        public ChromaKey[] ChromaKeysList
        {
            get
            {
                lock (chromaKeyListLocker)
                {
                    return chromaKeys.Select(k => new ChromaKey(k)).ToArray();
                }
            }
        }

        public void AddChromaKey(ChromaKey key)
        {
            lock (chromaKeyListLocker)
            {
                chromaKeys.Add(key);
            }
        }

        /// <summary>
        /// Auto chroma, as ChromaEngine.AutoChroma does it for a frame: the keys give way to one
        /// key of the current image's most common edge colour, its tolerance set from that image.
        /// </summary>
        public void SetupChroma()
        {
            ChromaKey[] keys;
            ZuImage img = CaptureImage(out keys);
            if (img == null) return;
            ChromaKey key = new ChromaKey();
            key.KeyColour = ZuImageTools.GetMostCommonEdgeColour(img);
            ZuImageTools.SetAutoDist(img, key);
            img.Dispose();
            lock (chromaKeyListLocker)
            {
                chromaKeys.Clear();
                chromaKeys.Add(key);
            }
        }

        public void UpdateKey(Guid keyID, int newTolerance)
        {
            lock (chromaKeyListLocker)
            {
                foreach (var key in chromaKeys.Where(k => k.ID == keyID))
                    key.Tolerance = newTolerance;
            }
        }

        public void UpdateKey(Guid keyID, ZuColor col, bool preserve)
        {
            lock (chromaKeyListLocker)
            {
                foreach (var key in chromaKeys.Where(k => k.ID == keyID))
                {
                    key.KeyColour = col;
                    key.Preserve = preserve;
                }
            }
        }

        public void RemoveKey(Guid keyID)
        {
            lock (chromaKeyListLocker)
            {
                chromaKeys.RemoveAll(k => k.ID == keyID);
            }
        }
    }
}
