/*
 * Keeps a chroma-key edit of one captured image: an ordered key list is applied to an unaltered
 * backup copy to rebuild the working image. Off disk, the backup is mirrored to a path derived
 * from the save path. Keys are added, removed, reordered or changed under chromaKeyListLocker;
 * removal and reordering rerun ApplyChroma. ApplyChroma either builds a small fast-preview image
 * or replaces the full working image and saves it. Image fields are guarded by ImageLocker and the
 * preview by FastImageLocker, and engines for video sources take their images from the frame in
 * memory and never write to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrataTia;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace BeldaRex
{

    [JsonObject(MemberSerialization.OptIn)]
    public class ChromaEngine : ZuImageEditorBase
    {
        ZuImage _theImage = null; // THIS is main image to be processed WITHIN the picture editor.
        protected override ZuImage theImage { get { return _theImage; } set { _theImage = value; } }

        ZuImage _theBackupImage = null; // original image saved BACK to disk.
        /// <summary>
        /// Lazily reloads from BackupImagePath when the cached copy is null or invalid. If that
        /// file is missing, whatever is cached is returned, which may be null or invalid.
        /// </summary>
        private ZuImage theBackupImage
        {
            get
            {
                if (_theBackupImage == null || !_theBackupImage.isValid)
                {
                    if (File.Exists(BackupImagePath)) _theBackupImage = ZuImageTools.LoadImage(BackupImagePath);
                }
                return _theBackupImage;
            }
        }

        ZuImage _theBackupImageBlurred = null;
        /// <summary>
        /// Returns the cached copy, or builds and stores one through CreateBlurredImage.
        /// </summary>
        private ZuImage theBackupImageBlurred { get { if (_theBackupImageBlurred != null) return _theBackupImageBlurred; return CreateBlurredImage(); } }

        /// <summary>
        /// Opt-in JSON serialization includes this list, so saved engines keep their keys in list
        /// order.
        /// </summary>
        [JsonProperty]
        List<ChromaKey> _chromaKeys = new List<ChromaKey>();
        readonly object chromaKeyListLocker = new object();
        public ChromaKey[] ChromaKeys
        {
            // Returns a snapshot made through the ChromaKey copy constructor rather than the list
            // itself; the result is null only when the list is null.
            get
            {
                ChromaKey[] arr = null; 
                lock (chromaKeyListLocker)
                {
                    if (_chromaKeys != null)
                    {
                        arr = new ChromaKey[_chromaKeys.Count];
                        for (var i = 0; i < arr.Length; i++)
                        {
                            arr[i] = new ChromaKey(_chromaKeys[i]);
                        }
                    }
                }
                return arr;
            }
        }
        void ClearChromaKeyList()
        {
            lock (chromaKeyListLocker)
            {
                if (_chromaKeys != null)
                {
                    _chromaKeys.Clear();
                }
            }
        }
        
        [JsonProperty]
        private bool bSmooth = true;
        public bool Smooth { get { return bSmooth; } set { bSmooth = value; } }

        /// <summary>
        /// Passed unchanged to every ZuImageTools.ApplyChroma call below.
        /// </summary>
        ChromaMethods chromaMethod = ChromaMethods.Three;
        int smoothAmount = 4;

        /// <summary>
        /// Derived from fullSavePath, so it follows any change of the save path.
        /// </summary>
        public string BackupImagePath { get { return AnimationFrame.ConvertImagePathToBackupImgPath(this.fullSavePath); } }

        private bool userEditted;
        public bool UserEditted { get { return userEditted; } }

        #region constructors

        public ChromaEngine(){}

        /// <summary>
        /// Copies smoothing, the video-source flag and the keys. The keys come from the ChromaKeys
        /// snapshot, so each is a new ChromaKey object. SettingsOnly leaves the save path and base
        /// size unset.
        /// </summary>
        private ChromaEngine(ChromaEngine engineToCopy, ChromaEngineCopyMode copyMode)
        {
            bSmooth = engineToCopy.bSmooth;
            smoothAmount = engineToCopy.smoothAmount;
            isForVideoSource = engineToCopy.isForVideoSource;
            foreach (var key in engineToCopy.ChromaKeys){
                lock (chromaKeyListLocker){
                    _chromaKeys.Add(key);
                }
            }
            if (copyMode == ChromaEngineCopyMode.Full)
            { 
                fullSavePath = engineToCopy.fullSavePath;
                baseImageSize = engineToCopy.baseImageSize;
            }
        }

        public ChromaEngine CreateFullCopy()
        {
            return new ChromaEngine(this, ChromaEngineCopyMode.Full);
        }

        public ChromaEngine CreateSettingsOnlyCopy()
        {
            return new ChromaEngine(this, ChromaEngineCopyMode.SettingsOnly);
        }

        [JsonProperty]
        bool isForVideoSource;
        /// <summary>
        /// The engine keeps clones rather than origImg itself. The backup has its alpha layer
        /// removed, and it is written to disk only when no backup file exists yet, so an earlier
        /// backup on disk is kept.
        /// </summary>
        public ChromaEngine(AnimationFrame parentFrame, ZuImage origImg, ChromaKey[] keys)
        {
            lock (chromaKeyListLocker)
            {
                _chromaKeys = new List<ChromaKey>();
                _chromaKeys.AddRange(keys);
            }
            this.fullSavePath = parentFrame.FullCapturedImagePath;
            if (origImg != null && origImg.isValid)
            {
                lock (ImageLocker)
                {
                    _theImage = origImg.Clone();
                    _theBackupImage = ZuImageTools.RemoveAlphaLayer(origImg.Clone());
                    if (!File.Exists(BackupImagePath) && _theBackupImage != null && _theBackupImage.isValid)
                    {
                        _theBackupImage.SaveImage(BackupImagePath);
                    }
                }
            }
        }

        /// <summary>
        /// The working and backup images are separate clones of the source, each optionally
        /// switched to thread-safe mode; no save path is set.
        /// </summary>
        public void InitFromVideoSourceFrame(ZuImage vidSourceImg, bool makeThreadSafe)
        {
            theImage = vidSourceImg.Clone();
            if (makeThreadSafe) theImage.EnterWindowsThreadSafeMode();
            _theBackupImage = theImage.Clone();
            if (makeThreadSafe) _theBackupImage.EnterWindowsThreadSafeMode();
        }

        /// <summary>
        /// With start false, only the image size is read and the temporary image disposed. With
        /// start true, images come from disk, or, for video sources, from clones of the frame's
        /// cached image.
        /// </summary>
        public ChromaEngine(AnimationFrame parentFrame, bool start)
        {
            this.isForVideoSource = parentFrame.IsFromVideoSource;
            if (!this.isForVideoSource)
            {
                this.fullSavePath = parentFrame.FullCapturedImagePath;
            }
            if (start)
            {
                if (!this.isForVideoSource)
                {
                    LoadImagesFromDisk();
                }
                else
                {
                    var origFrameImg = parentFrame.CachedCapFullImage;
                    theImage = origFrameImg.Clone();
                    // The working copy enters thread-safe mode only when its Img is frozen, while
                    // the backup clone always does.
                    if (theImage.Img.IsFrozen) theImage.EnterWindowsThreadSafeMode();
                    _theBackupImage = theImage.Clone();
                    _theBackupImage.EnterWindowsThreadSafeMode();
                }
            }
            else
            {
                // just get the size of the pic...
                if (parentFrame.HasCapturedImage)
                {
                    ZuImage tmpImg = ZuImageTools.LoadImage(parentFrame.FullCapturedImagePath);
                    baseImageSize = tmpImg.Size;
                    tmpImg.Dispose();
                }
            }
        }

        /// <summary>
        /// The caller's image is disposed here and only its size is kept. The stored copy is then
        /// built from whatever theBackupImage can load.
        /// </summary>
        public ChromaEngine(ZuImage image){
            if (image == null) return;
            baseImageSize = image.Size;
            lock (ImageLocker)
            {
                image.Dispose();
            }
            CreateBlurredImage();
        }

        #endregion constructors

        public override void DrawTheImage(BrataTiaContext g, RectangleF destRect, RectangleF unScaledSourceRect, ZuImageTools.ResizeImageMode resizeMode)
        {
            lock (ImageLocker)
            {
                // Draws the full image unless preview mode is on and ApplyChroma has produced a
                // preview. Between InitFastPreviewMode and the first ApplyChroma, the full image
                // is still drawn. The source rectangle is scaled against the size of the image
                // actually drawn.
                if (!inFastPreviewMode || imgFastPreview == null)
                {
                    g.DrawImage(theImage, destRect, ZuImageTools.ScaleSourceRect(unScaledSourceRect, destRect, theImage.Size, resizeMode), true);
                }
                else
                {
                    g.DrawImage(imgFastPreview, destRect, ZuImageTools.ScaleSourceRect(unScaledSourceRect, destRect, imgFastPreview.Size, resizeMode), true);
                }
            }
        }

        public void SetImagePath(string flImgPath)
        {
            this.fullSavePath = flImgPath;
        }

        /// <summary>
        /// Returns quietly when the save file is missing. Otherwise it replaces the working image,
        /// records its size and ensures a backup exists, loading it into memory if it had to be
        /// created now.
        /// </summary>
        public override void LoadImagesFromDisk(bool forceNewImage = false)
        {
            if (!File.Exists(this.FullSavePath)) return;
            lock (ImageLocker)
            {
                if (theImage != null) theImage.Dispose();
                theImage = ZuImage.FromFile(this.FullSavePath);
                baseImageSize = theImage.Size;
                EnsureBackupImageExists(true);
            }
        }

        /// <summary>
        /// Copies the saved file to the backup path only when no backup file exists, so the first
        /// copy remains the revert point. With load true, the in-memory backup becomes a clone of
        /// theImage, which must already be loaded.
        /// </summary>
        internal void EnsureBackupImageExists(bool load)
        {
            if (!File.Exists(BackupImagePath))
            {
                Utilities.TolerantFileCopy(this.FullSavePath, BackupImagePath);
                if (load)
                {
                    if(_theBackupImage != null) _theBackupImage.Dispose();
                    _theBackupImage = theImage.Clone();
                }
            }
        }

        /// <summary>
        /// Disposes any earlier copy before cloning theBackupImage, which may reload from disk; the
        /// result is null when no backup is available.
        /// </summary>
        ZuImage CreateBlurredImage(){
            if(_theBackupImageBlurred != null) _theBackupImageBlurred.Dispose();
            _theBackupImageBlurred = null;
            lock (ImageLocker)
            {
                _theBackupImageBlurred = CreateBlurredImage(theBackupImage);
                return _theBackupImageBlurred;
            }
        }

        /// <summary>
        /// Returns a clone of img, or null for null input.
        /// </summary>
        static ZuImage CreateBlurredImage(ZuImage img)
        {
            ZuImage editImg = img != null ? img.Clone() : null;
            return editImg;
        }

        /// <summary>
        /// Does nothing without a backup file. Otherwise it disposes the working and preview
        /// images, leaving _theImage null, and copies the backup file over the save path. The
        /// working image then stays null until it is reloaded.
        /// </summary>
        public void RevertImageToBackup()
        {
            if (!File.Exists(BackupImagePath)) return;
            DisposeProcessedImages();
            userEditted = false;
            Utilities.TolerantFileCopy(BackupImagePath, this.FullSavePath);
        }

        public ZuImage GetBackupImage()
        {
            return ZuImageTools.LoadImage(BackupImagePath);
        }

        /// <summary>
        /// The clone belongs to the caller; null when no backup can be cached or loaded.
        /// </summary>
        public ZuImage BackupImage
        {
            get
            {
                ZuImage bkp = null;
                lock (ImageLocker)
                {
                    ZuImage img = theBackupImage;
                    if (img != null)
                    {
                        return img.Clone();
                    }
                }
                return bkp;
            }
        }

        /// <summary>
        /// Only adds the key; the image changes when ApplyChroma runs.
        /// </summary>
        public void SetupAutoChroma()
        {
            var col = GetMostCommonEdgeColour();
            AddKey(col);
        }

        // revert image first. then auto chroma.............

        internal void AutoChroma(bool method2)
        {
            // Order matters: reverting also empties the key list, so the auto key becomes the only
            // key before ApplyChroma rebuilds the image.
            this.ClearAlphaChanges();
            this.SetupAutoChroma();
            this.ApplyChroma();
        }

        public void ClearAlphaChanges()
        {
            RevertImageToBackup();
            ClearChromaKeyList();
        }

        public void AddKey(ZuColor col)
        {
            AddKey(col, false);
        }

        /// <summary>
        /// The key's distance settings are derived from the backup image before it is appended to
        /// the end of the list. Nothing is reapplied here.
        /// </summary>
        public void AddKey(ZuColor col, bool preserve)
        {
            var key = new ChromaKey();
            key.KeyColour = col;
            key.Preserve = preserve;
            lock (ImageLocker)
            {
                ZuImageTools.SetAutoDist(theBackupImage, key);
            }
            lock (this.chromaKeyListLocker)
            {
                _chromaKeys.Add(key);
            }
        }

        /// <summary>
        /// An unknown ID does nothing. Removing the last key reverts to the backup file, and
        /// otherwise the remaining keys are reapplied.
        /// </summary>
        internal void RemoveKey(Guid keyID)
        {
            ChromaKey key = null;
            lock (this.chromaKeyListLocker)
            {
                foreach (var k in _chromaKeys)
                {
                    // With duplicate IDs the last match in the list is the one removed.
                    if (k.ID == keyID) key = k;
                }
            }
            if (key != null)
            {
                lock (this.chromaKeyListLocker)
                {
                    _chromaKeys.Remove(key);
                }
                if (ChromaKeys.Length == 0)
                {
                    RevertImageToBackup();
                }
                else
                {
                    ApplyChroma();
                }
            }
        }

        /// <summary>
        /// IndexOf gives -1 for a missing key and 0 for the first key; both are left alone. A key
        /// at index 2 moves to index 1 and the image is rebuilt.
        /// </summary>
        public void MoveKeyUp(ChromaKey key)
        {
            int idx = 0;
            lock (this.chromaKeyListLocker)
            {
                idx = _chromaKeys.IndexOf(key);
            }
            if (idx > 0)
            {
                int newIdx = idx - 1;
                lock (this.chromaKeyListLocker)
                {
                    _chromaKeys.Remove(key);
                    _chromaKeys.Insert(newIdx, key);
                }
                ApplyChroma();
            }
        }

        public void MoveKeyDn(ChromaKey key)
        {
            int idx = 0;
            lock (this.chromaKeyListLocker)
            {
                idx = _chromaKeys.IndexOf(key);
            }
            // A missing key gives -1 and is left alone; key order matters since
            // ApplyChroma re-keys in list order.
            if (idx >= 0 && idx < ChromaKeys.Length - 1)
            {
                // With three keys, the key at index 1 moves to 2; the key at index 2 is already
                // last and the check above stops it.
                int newIdx = idx + 1;
                lock (this.chromaKeyListLocker)
                {
                    _chromaKeys.Remove(key);
                    _chromaKeys.Insert(newIdx, key);
                }
                ApplyChroma();
            }
        }


        #region fastImaging

        bool inFastPreviewMode = false;
        public bool InFastPreviewMode { get { return inFastPreviewMode; } }

        object FastImageLocker = new object();

        /// <summary>
        /// Drops older previews and reloads from disk when the backup is unusable, returning
        /// without entering preview mode if it still is. The scaled backup is built once, 320
        /// pixels wide with height kept in proportion: 1920x1080 gives 320x180. imgFastPreview
        /// stays null until ApplyChroma runs.
        /// </summary>
        public void InitFastPreviewMode()
        {
            if (imgFastPreview != null) imgFastPreview.Dispose();
            if (imgFastPreviewBlurred != null) imgFastPreviewBlurred.Dispose();

            if (theBackupImage == null || !theBackupImage.isValid) LoadImagesFromDisk();
            if (theBackupImage == null || !theBackupImage.isValid) return;

            if (imgFastPreviewBackup == null || !imgFastPreviewBackup.isValid)
            {
                lock (ImageLocker)
                {
                    imgFastPreviewBackup = ZuImageTools.ResizeImage(theBackupImage, new Size(320, (int)(320 * ((double)theBackupImage.Height / (double)theBackupImage.Width))));
                }
            }
            inFastPreviewMode = true;
        }

        ZuImage imgFastPreviewBackup = null;
        ZuImage imgFastPreview;
        ZuImage imgFastPreviewBlurred;

        public ZuImage tmp { get { return _theImage; } }
        /// <summary>
        /// Returns a clone the caller owns. Normally this is the full working image; in preview
        /// mode it is the preview, which is null until ApplyChroma has run.
        /// </summary>
        public ZuImage GetImageCopy()
        {
            ZuImage img = null;
            if (!inFastPreviewMode)
            {
                lock (ImageLocker)
                {
                    if (_theImage != null)
                    {
                        img = _theImage.Clone();
                        // For video sources the working image is switched to thread-safe mode
                        // after it is cloned.
                        if (isForVideoSource)
                        {
                            _theImage.EnterWindowsThreadSafeMode();
                        }
                    }
                }
            }
            else
            {
                lock (FastImageLocker)
                {
                    if (imgFastPreview != null)
                    {
                        img = imgFastPreview.Clone();
                    }
                }
            }
            return img;
        }

        /// <summary>
        /// Works from a snapshot of the keys, and an empty list triggers a full revert and key
        /// clear. Preview mode rebuilds only imgFastPreview from the scaled backup and freezes it.
        /// Otherwise the full image is rebuilt from the backup and saved unless the source is
        /// video. Errors are logged rather than thrown.
        /// </summary>
        public void ApplyChroma()
        {
            var keys = ChromaKeys;
            if (keys == null || keys.Length == 0)
            {
                ClearAlphaChanges();
                return;
            }

            if (inFastPreviewMode)
            {
                lock (FastImageLocker)
                {
                    try
                    {
                        imgFastPreview = ZuImageTools.ApplyChroma(imgFastPreviewBackup, keys, chromaMethod);
                        imgFastPreview.Freeze();
                    }
                    catch (Exception e)
                    {
                        ErrorLog.LogError(e, "FastPreview Apply Chroma");
                    }
                }
            }
            else
            {
                lock (ImageLocker)
                {
                    // The old working image is disposed before the rebuild. If the rebuild throws,
                    // img stays null and _theImage ends up null.
                    if (_theImage != null) _theImage.Dispose();
                }
                ZuImage img = null;
                try
                {
                    img = ZuImageTools.ApplyChroma(theBackupImage, keys, chromaMethod);
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(e, "chroma engine apply chroma");
                }
                lock (ImageLocker)
                {
                    _theImage = img != null ? img.Clone() : null;
                }
                if (!isForVideoSource) SaveImageToDisk();
            }
            userEditted = false;
        }

        /// <summary>
        /// imgFastPreviewBackup is kept, so a later InitFastPreviewMode reuses the scaled backup.
        /// </summary>
        public void DisposeFastPreview()
        {
            if (imgFastPreview != null) imgFastPreview.Dispose();
            if (imgFastPreviewBlurred != null) imgFastPreviewBlurred.Dispose();
            imgFastPreviewBlurred = null;
            imgFastPreview = null;
            inFastPreviewMode = false;
        }

        public int SmoothAmount { get { return smoothAmount; } set { smoothAmount = value; } }

        public ZuColor GetMostCommonEdgeColour()
        {
            lock (ImageLocker)
            {
                return ZuImageTools.GetMostCommonEdgeColour(theBackupImage);
            }
        }

        /// <summary>
        /// Recomputes the key's distances from the backup, then writes its Tolerance and Maximum
        /// onto the list entry with the same ID.
        /// </summary>
        private void SetAutoDist(ChromaKey key)
        {
            lock (ImageLocker)
            {
                ZuImageTools.SetAutoDist(theBackupImage, key);
            }
            UpdateKey(key.ID, key.Tolerance, key.Maximum);
        }

        internal bool UpdateKey(Guid keyID, int newTolerance)
        {
            return UpdateKey(keyID, newTolerance, 0);
        }
        /// <summary>
        /// Touches only entries whose ID matches. It returns true only when the tolerance changed;
        /// a maxValue of 0 leaves Maximum alone. No chroma is reapplied here.
        /// </summary>
        private bool UpdateKey(Guid keyID, int newTolerance, int maxValue)
        {
            bool updated = false;
            lock (this.chromaKeyListLocker)
            {
                foreach (var key in _chromaKeys)
                {
                    if (key.ID == keyID)
                    {
                        if (key.Tolerance != newTolerance)
                        {
                            key.Tolerance = newTolerance;
                            updated = true;
                        }
                        if (maxValue != 0) key.Maximum = maxValue;
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Returns true when either the colour or the preserve flag changed; callers decide whether
        /// to reapply.
        /// </summary>
        internal bool UpdateKey(Guid keyID, ZuColor col, bool preserve)
        {
            bool updated = false;
            lock (this.chromaKeyListLocker)
            {
                foreach (var key in _chromaKeys)
                {
                    if (key.ID == keyID)
                    {
                        if (key.KeyColour != col)
                        {
                            key.KeyColour = col;
                            updated = true;
                        }
                        if (key.Preserve != preserve)
                        {
                            key.Preserve = preserve;
                            updated = true;
                        }
                    }
                }
            }
            return updated;
        }

        #endregion fastImaging


        public override void SaveImageToDisk()
        {
            SaveImageToDisk(false);
        }

        /// <summary>
        /// Video-source engines never write. In async mode, clones are taken under the lock and
        /// written by a background task, so the call returns before the files exist. There, the
        /// backup is written only if no backup file existed at call time.
        /// </summary>
        public void SaveImageToDisk(bool async)
        {
            if (isForVideoSource) return;
            if (theImage != null)
            {
                lock (ImageLocker)
                {
                    if (async)
                    {
                        var img = theImage.Clone();
                        img.EnterWindowsThreadSafeMode();

                        ZuImage bkImg = null;
                        if (!File.Exists(BackupImagePath))
                        {
                            // Reading theBackupImage here may reload it from disk.
                            bkImg = theBackupImage.Clone();
                            bkImg.EnterWindowsThreadSafeMode();
                        }

                        Task.Factory.StartNew(() => {
                            img.SaveImage(this.FullSavePath);
                            
                            if (bkImg != null && bkImg.isValid)
                            {
                                bkImg.SaveImage(BackupImagePath);
                            }
                        });

                        return;
                    }
                    theImage.SaveImage(this.FullSavePath);
                    if (!File.Exists(BackupImagePath) && _theBackupImage != null && _theBackupImage.isValid)
                    {
                        _theBackupImage.SaveImage(BackupImagePath);
                    }
                }
            }
        }

        /// <summary>
        /// Backups go first, then the working and preview images, which also ends preview mode.
        /// </summary>
        public override void Dispose()
        {
            DisposeBackupImages();
            DisposeProcessedImages();
        }

        void DisposeBackupImages(){
            lock (ImageLocker)
            {
                if (_theBackupImage != null)
                {
                    _theBackupImage.Dispose();
                    _theBackupImage = null;
                }
                if (_theBackupImageBlurred != null)
                {
                    _theBackupImageBlurred.Dispose();
                    _theBackupImageBlurred = null;
                }
            }
        }

        /// <summary>
        /// Also clears the preview-mode flag, so DrawTheImage and GetImageCopy fall back to the
        /// full image.
        /// </summary>
        private void DisposeProcessedImages()
        {
            lock (ImageLocker)
            {
                if (imgFastPreview != null)
                {
                    imgFastPreview.Dispose();
                    imgFastPreview = null;
                }
                inFastPreviewMode = false;
                if (_theImage != null)
                {
                    _theImage.Dispose();
                    _theImage = null;
                }
            }
        }

        enum ChromaEngineCopyMode
        {
            Full,
            SettingsOnly
        }
    }

}
