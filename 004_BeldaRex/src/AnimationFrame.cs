/*
 * Models one frame of an animation clip by tying a frame ID to a captured image, an optional
 * drawing overlay and an optional chroma-keyed version, each kept as a PNG file under the
 * project's data folder and named from an integer ID. Images are read lazily into separately
 * locked caches (preview, full captured, full drawing, transformed render) and written back
 * through SaveImage, either inline or on a Task. Several frames can point at one image file; the
 * ConvertToHaveUnique methods copy the files to a new ID before the frame's own copy is changed.
 * Copies and clones join the source's rippleSetImageID chain and clone list, so ID assignments,
 * edit locks and chroma settings reach them. Brush, shape, fill and selection edits map display
 * coordinates into image space, run on the DrawingLayer or ChromaEngine, then refresh caches,
 * previews and thumbnails through the Zu3DProject reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using System.Threading;

using BrataTia;



namespace BeldaRex
{

    /// <summary>
    /// With opt-in serialization Json.NET writes only the members marked [JsonProperty]; caches,
    /// locks, delegates and the project reference are not persisted.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
	public class AnimationFrame
	{
        [JsonProperty]
        private AutoGenerateInformation backgroundInfo;

        /// <summary>
        /// Set when the captured image is another frame's file (the NewFrameAsCopy mode of the copy
        /// constructor, ConvertToCopyOfFrame) and cleared when the frame gets its own file in
        /// either ConvertToHaveUnique method.
        /// </summary>
        [JsonProperty]
        internal bool capturedImageIsCopy = false;

        /// <summary>
        /// Bundles everything SaveImage needs into one object, because SaveImage takes a single
        /// object argument so that it can be handed to a Task as its state.
        /// </summary>
        private class SaveImageInfo
        {
            public SaveImageInfo(ZuImage fullImage, string previewPath, string capturePath, SizeF previewSize, SizeF captureSize)
            {
                this.fullImage = fullImage;
                this.previewPath = previewPath;
                this.capturePath = capturePath;
                this.previewSize = previewSize;
                this.captureSize = captureSize;
            }
            /// <summary>
            /// SaveImage disposes fullImage when it finishes, so every caller passes in a clone or
            /// an image it gives up.
            /// </summary>
            public ZuImage fullImage;
            public string previewPath;
            public string capturePath;
            public SizeF previewSize;
            public SizeF captureSize;
        }
        /// <summary>
        /// Keeps one image behind a private lock; both accessors work with frozen clones, so the
        /// stored instance is never handed out and never taken directly from the caller.
        /// </summary>
        private class ImageInfo
        {
            private ZuImage _frameImage;
            public ZuImage FrameImage
            {
                get
                {
                    ZuImage retImg;
                    lock (frameImageLocker)
                    {
                        retImg = _frameImage.FrozenClone();
                    }
                    return retImg; 
                }
                set
                {
                    lock (frameImageLocker)
                    {
                        // A null value clears the slot instead of cloning.
                        if (value != null)
                            _frameImage = value.FrozenClone();
                        else
                            _frameImage = null;
                    }
                }
            }
            public string ThumbnailID;

            /// <summary>
            /// Disposes the stored image under the same lock that the getter uses, so disposal
            /// never overlaps a clone in progress.
            /// </summary>
            public void Dispose()
            {
                lock (frameImageLocker)
                {
                    _frameImage.Dispose();
                    _frameImage = null;
                }
            }

            private object frameImageLocker = new object();
        }
        /// <summary>
        /// Volatile because it is set and read from different threads; LockEditImageAccess and
        /// UnLockEditImageAccess change it and cascade the change to clone references.
        /// </summary>
        private volatile bool lockedEditImageAccess = false;
        /// <summary>
        /// Back-reference to the node that holds this frame in a linked list of frames; Dispose
        /// clears it.
        /// </summary>
        internal LinkedListNode<AnimationFrame> HoldingFrameListNodeReference = null;

        /// <summary>
        /// Chooses the behaviour of the private copy constructor: NewFrameAsCopy takes a fresh
        /// frame ID and marks the frame as a copy, Clone keeps the source's ID, lock state and
        /// full-image lock.
        /// </summary>
        enum FrameCopyMode
        {
            NewFrameAsCopy,
            Clone,
        }

        /// <summary>
        /// The frame's role in a clip speed change; the frameState setter derives isHidden from it.
        /// </summary>
        internal enum FrameVisibleState
        {
            Visible, HiddenForClipSpeed, DuplicatedForClipSpeed
        }
        [JsonProperty]
        private FrameVisibleState _frameState = FrameVisibleState.Visible;

        /// <summary>
        /// Stays -1 until a constructor draws an ID from projectReference.GetNextFrameID; Equals
        /// and GetHashCode use nothing else.
        /// </summary>
        [JsonProperty]
        private int frameID = -1;

        /// <summary>
        /// ID of the file that holds the captured image: equal to frameID for an own image, another
        /// frame's ID for a shared one, -1 for none; FullCapturedImagePath and ThumbnailID are
        /// computed from it.
        /// </summary>
        [JsonProperty]
        private int imageID = -1;

        /// <summary>
        /// Same scheme as imageID for the drawing overlay file, which carries the "_D" suffix; -1
        /// means no drawing.
        /// </summary>
        [JsonProperty]
        private int drawingImageID = -1;


        /// <summary>
        /// One lock per cache, so preview, full captured, drawing and save-flag access do not block
        /// each other; most captured-image paths only try the lock briefly, so under contention
        /// they skip work instead of waiting.
        /// </summary>
        private object cachedCapPreviewImageLocker = new object();
        private object cachedCapFullImageLocker = new object();
        private object cachedDrawingFullImageLocker = new object();
        private object currentlySavingImageLocker = new object();

        /// <summary>
        /// User display transform applied on top of the scale matrix when the captured image is
        /// rendered; created as identity on first use.
        /// </summary>
        private ZuMatrix imageTransforms;
        /// <summary>
        /// Scale matrix recorded by the last non-preview GetTransformedCapturedImage call; null
        /// before that, and while it is null the Transform methods skip the inverse scaling.
        /// </summary>
        private ZuMatrix capturedImagScaleMatrix;
        /// <summary>
        /// Matrices used by the last non-preview render, compared with the current ones to decide
        /// whether cachedTransformedCapturedImg can be reused.
        /// </summary>
        private ZuMatrix lastImgTrans;
        private ZuMatrix lastScaleMatrix;

        // the captured image as it is displayed according to the display matrix currently
        private ZuImage cachedTransformedCapturedImg;
        /// <summary>
        /// Preview-sized image, composited with the drawing when there is one, matching what is
        /// written to PreviewCaptureImagePath.
        /// </summary>
        private ZuImage _cachedCapPreviewImage;
        /// <summary>
        /// Full-size captured image (the chroma result when an engine exists); readers get clones,
        /// never this instance.
        /// </summary>
        private ZuImage _cachedCapFullImage;
        /// <summary>
        /// Full-size drawing overlay, read from FullDrawingImagePath or copied from the drawing
        /// layer.
        /// </summary>
        private ZuImage _cachedDrawingFullImage;
        /// <summary>
        /// Backing field of CurrentlySavingImage; it is read and written only under
        /// currentlySavingImageLocker.
        /// </summary>
        private bool _currentlySavingImage;
        
        // the captured image size
        private SizeF capturedImageSize = SizeF.Empty;
        /// <summary>
        /// True while image data is still awaited (pending frames, ConvertToWaitingForData,
        /// SetCapturedDataImage before its save ends); while it is set CachedPreviewImage returns
        /// the processing placeholder.
        /// </summary>
        private volatile bool loadingDataAsync = false;

        /// <summary>
        /// used with the concept of lock referneces. It stores a delegate that needs to be called when the refenced lockedEditImageAccess is unlocked.
        /// </summary>
        private Action<int> rippleSetImageID = null;

        /// <summary>
        /// Frameids of the attributing copies. 
        /// When a frame is ever set to NonCapturedImage then we use the Clone method to create a copy of it and then attatch the reference of the new object to the referecnceFrame
        /// and all frames that deriven their reference eventually from the instance now refernece the refrence frame. the when cloned is call all frames that reference the calling function
        /// are changed to reference the clone. All calls like the reloadFrame thread, saveCapturedImage,  reference the refrecne and are not affected by clone calls or ever call()
        /// save on the undo stack to ensure that there is no orphan code hanging around. 
        /// </summary>
        private List<AnimationFrame> cloneReferencesForWholeClipActions = new List<AnimationFrame>();
        /// <summary>
        /// Project the frame belongs to, which supplies IDs, the data folder, frame sizes and the
        /// thumbnail cache; most members dereference it without a null check, so it must be set
        /// before they are used.
        /// </summary>
        private Zu3DProject projectReference = null;

        /// <summary>
        /// UI selection flag; the copy constructor carries it over to copies and clones.
        /// </summary>
        public bool Selected = false;
        public bool bContextShown = false;
        private string loadedImagePath = null;

        /// <summary>
        ///  if not null then chroma editing is enabled
        /// </summary>
        [JsonProperty]
        private ChromaEngine theChromaEngine = null;

        /// <summary>
        /// this delegate provides a method that gives the frame the ability to ask the source to regenerate the frame
        /// this is used like when the underlying source is capturing a video and we want the frame to get its image on demand.
        /// </summary>
        public Func<int, bool, ZuImage> LoadImageFromVideoSource = null;

        /// <summary>
        /// Leaves frameID at -1 and projectReference null, so ProjectReference and the stored
        /// fields must be assigned before the frame is used.
        /// </summary>
        public AnimationFrame()
        {
        }

        public AutoGenerateInformation BackgroundInfo
        {
            get { return backgroundInfo; }
            set { this.backgroundInfo = value; }
        }







        /// <summary>
        /// Frames are equal when their frame IDs match, so a Clone, which keeps the source's
        /// frameID, equals its source; two frames that still hold -1 also compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is AnimationFrame) {
                return frameID == ((AnimationFrame)obj).frameID;
            }
            return false;
        }

        /// <summary>
        /// Matches Equals: the frame ID itself is the hash.
        /// </summary>
        public override int GetHashCode()
        {
            return frameID;
        }



        public int FrameID { get { return frameID; } }
        

        public int DrawingImageID { get { return drawingImageID;  } }

        /// <summary>
        /// True only for IDs of 0 or more, whereas HasCapturedImage is true for any value other
        /// than -1; an imageID of -2 makes HasCapturedImage true and this false.
        /// </summary>
        internal bool ShouldHaveCapturedImage { get { return imageID >= 0; } }

        /// <summary>
        /// If a frame is a reference to another frames image this get -1. Else it gets the imageId form the source frame. 
        /// if a frame will is having its data async then it is the -2 value. Async data values are always unique.
        /// </summary>
        public int ImageID
        {
            get { return imageID; }
            internal set { imageID = value; }
        }

        /// <summary>
        /// Any image type other than Captured and Drawing yields -1.
        /// </summary>
        public int GetImageID(Zu3DProject.ImageType imgType)
        {
            switch (imgType)
            {
                case Zu3DProject.ImageType.Captured:
                    return ImageID;
                case Zu3DProject.ImageType.Drawing:
                    return DrawingImageID;
            }
            return -1;
        }

        /// <summary>
        /// A new drawing ID also repoints an existing drawing layer at the matching file; other
        /// image types are ignored.
        /// </summary>
        public void SetImageID(int id, Zu3DProject.ImageType imgType)
        {
            switch (imgType)
            {
                case Zu3DProject.ImageType.Captured:
                    imageID = id;
                    break;
                case Zu3DProject.ImageType.Drawing:
                    drawingImageID = id;
                    if (theDrawingLayer != null)
                        theDrawingLayer.SetImagePath(FullDrawingImagePath);
                    break;
            }
        }

        /// <summary>
        /// Returns a unique id based on the 2 input ints.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static long PerfectlyHashThem(int a, int b)
        {

            // Folds each signed int into a non-negative value: 0, 1, 2 become 0, 2, 4 and -1, -2
            // become 1, 3, so different ints never fold to the same value; the long arithmetic
            // keeps int.MinValue from overflowing.
            ulong aa = (ulong)(a >= 0 ? 2L * a : -2L * a - 1L);
            ulong bb = (ulong)(b >= 0 ? 2L * b : -2L * b - 1L);
            // Pairs the folded values: aa*aa+aa+bb when aa >= bb, otherwise aa+bb*bb, then halves.
            // Example: a=1, b=2 give aa=2, bb=4, so (2+16)/2 = 9; a=12, b=0 give aa=24, bb=0, so
            // (576+24)/2 = 300.
            var c = (long)((aa >= bb ? aa * aa + aa + bb : aa + bb * bb) / 2); // Note the trick to prevent overflow
            // The result stays positive only when both inputs share a sign; mixed signs give -c-1.
            // getThumbnailID clamps both inputs to at least 0, so thumbnail IDs always take the
            // first branch.
            return (a < 0 && b < 0) || (a >= 0 && b >= 0) ? c : -c - 1;
        }

        /// <summary>
        /// provides a reference number based on the captured image and the darwing image paths
        /// </summary>
        internal long ThumbnailID { get { return getThumbnailID(imageID, drawingImageID); } }


        /// <summary>
        /// provides a reference number based the 2 input image IDs
        /// </summary>
        /// <param name="capImgId"></param>
        /// <param name="drwImgID"></param>
        /// <returns></returns>
        private long getThumbnailID(int capImgId, int drwImgID) 
        {
            // Missing images (negative IDs) are clamped to 0, so a frame with captured image 12
            // and no drawing pairs (12,0), giving thumbnail ID 300 and preview file
            // preview/00300.png.
            if (capImgId < 0) capImgId = 0;
            if (drwImgID < 0) drwImgID = 0;
            return PerfectlyHashThem(capImgId, drwImgID);
        }

        public bool CapturedImageIsCopy { get { return capturedImageIsCopy; } }

        internal void ConvertToNonCopy()
        {
            // Points the captured image at the file named by the frame's own ID and drops the
            // video source, so the image is read from disk; no file is copied here.
            imageID = frameID;
            LoadImageFromVideoSource = null;
        }

        /// <summary>
        /// Dispatches on the image type; other types are ignored.
        /// </summary>
        internal void ConvertToHaveUniqueImage(Zu3DProject.ImageType imgType)
        {
            switch (imgType)
            {
                case Zu3DProject.ImageType.Drawing:
                    ConvertToHaveUniqueDrawingImage();
                    break;
                case Zu3DProject.ImageType.Captured:
                    ConvertToHaveUniqueCapturedImage();
                    break;
            }
        }

        internal void ConvertToHaveUniqueCapturedImage()
        {
            // Old paths are taken before the ID changes, because FullCapturedImagePath and
            // PreviewCaptureImagePath are computed from imageID and ThumbnailID.
            string fullCapPath = FullCapturedImagePath;
            string prevCapPath = PreviewCaptureImagePath;
            string oldBkpPath = ConvertImagePathToBackupImgPath(fullCapPath);

            // A shared image (imageID naming another frame) moves to the frame's own ID; if the
            // frame already uses its own ID, a fresh ID is taken from the project instead.
            if (imageID != frameID)
                imageID = frameID; // make it reference its own frame id
            else {
                imageID = projectReference.GetNextFrameID();
            }

            string newFullCapPath = FullCapturedImagePath;
            string newPrevCapPath = PreviewCaptureImagePath;
            string newBkpPath = ConvertImagePathToBackupImgPath(newFullCapPath);

            // Each file is copied only if it exists, so a missing preview or backup is skipped;
            // the backup path turns images/00007.png into images/00007.bkp.png.
            if (System.IO.File.Exists(fullCapPath))
                Utilities.TolerantFileCopy(fullCapPath, newFullCapPath);

            if (System.IO.File.Exists(prevCapPath))
                Utilities.TolerantFileCopy(prevCapPath, newPrevCapPath);

            if (System.IO.File.Exists(oldBkpPath))
                Utilities.TolerantFileCopy(oldBkpPath, newBkpPath);

            // reset the loaded delegate and the capturedImageIsCopy property
            LoadImageFromVideoSource = null;
            // The frame now reads its own file, so it stops pulling from the video source and is
            // no longer flagged as a copy.
            capturedImageIsCopy = false;

            // if there is any chroma data, point it to the new image path
            if (theChromaEngine != null)
            {
                // Keeps the chroma engine working on the copied file instead of the old one.
                theChromaEngine.SetImagePath(newFullCapPath);
            }
        }
        internal void ConvertToHaveUniqueDrawingImage()
        {
            // The preview path depends on ThumbnailID, which includes drawingImageID, so the old
            // path is taken before the drawing ID changes.
            string fullDrwPath = FullDrawingImagePath;
            string prevCapPath = PreviewCaptureImagePath;

            if (drawingImageID != frameID)
                drawingImageID = frameID; // make it reference its own frame id
            else {
                drawingImageID = projectReference.GetNextFrameID();
            }

            string newFullDrwPath = FullDrawingImagePath;
            string newPrevCapPath = PreviewCaptureImagePath;

            // Only the drawing file and the preview are copied; no backup file is involved for
            // drawings.
            if (System.IO.File.Exists(fullDrwPath))
                Utilities.TolerantFileCopy(fullDrwPath, newFullDrwPath);

            // copy the preview image if there is one.
            if (System.IO.File.Exists(prevCapPath))
                Utilities.TolerantFileCopy(prevCapPath, newPrevCapPath);

            // reset the capturedImageIsCopy property
            capturedImageIsCopy = false;
            // The drawing layer has to write to the new file from now on.
            if (theDrawingLayer != null)
                theDrawingLayer.SetImagePath(newFullDrwPath);
        }
        
        /// <summary>
        /// Drops the video source and sets loadingDataAsync, so CachedPreviewImage shows the
        /// processing placeholder until SetCapturedDataImage or ConvertToCopyOfFrame clears the
        /// flag.
        /// </summary>
        internal void ConvertToWaitingForData()
        {
            LoadImageFromVideoSource = null;
            this.loadingDataAsync = true;
        }
        public bool LockedImageAccess { get { return lockedEditImageAccess; } }
        /// <summary>
        /// Sets the flag here and recursively on every frame registered in
        /// cloneReferencesForWholeClipActions, so a whole tree of clones is locked together.
        /// </summary>
        public void LockEditImageAccess()
        { 
            lockedEditImageAccess = true;
            foreach (AnimationFrame cloneFrame in cloneReferencesForWholeClipActions)
            {
                cloneFrame.LockEditImageAccess(); 
            }
        }

        /// <summary>
        /// Counterpart of LockEditImageAccess: clears the flag down the whole clone tree.
        /// </summary>
        public void UnLockEditImageAccess()
        {
            lockedEditImageAccess = false; 
            foreach (AnimationFrame cloneFrame in cloneReferencesForWholeClipActions)
            {
                cloneFrame.UnLockEditImageAccess(); 
            }
        }
        /// <summary>
        /// True for any ID other than -1, including other negative values.
        /// </summary>
        public bool HasCapturedImage { get { return ImageID != -1; } }

        public bool HasDrawingImage { get { return drawingImageID != -1; } }

        /// <summary>
        /// Tells us if a frame is running on chroma mode
        /// </summary>
        public bool InChromaMode { get { return theChromaEngine != null && theChromaEngine.HasValidImage; } }

        /// <summary>
        /// Gets/Sets the visible state.
        /// <para>Do not use the set method of this property unless you are specifically changing frames in the clip after the clip has already been created</para>
        /// </summary>
        internal FrameVisibleState VisibleState { get { return frameState; } set { frameState = value; } }

        /// <summary>
        /// Gets/Sets the visible state.
        /// <para>Note: This is set to be hidden when the frame state is set to HiddenForClipSpeed</para>
        /// </summary>
        private FrameVisibleState frameState { get { return this._frameState; } set { this._frameState = value; isHidden = _frameState == FrameVisibleState.HiddenForClipSpeed; } }

        /// <summary>
        /// Serialized next to _frameState; only the frameState setter recomputes it, so after
        /// deserialization it holds the stored value.
        /// </summary>
        [JsonProperty]
        private bool isHidden = false;
        /// <summary>
        /// Gets a bool indicating if a frame has the VisibleState set to be hidden.
        /// </summary>
        public bool IsHidden { get { return isHidden; } }

        /// <summary>
        /// Extension used for every captured, drawing, backup and preview file name.
        /// </summary>
        public static String Ext { get { return "png"; } }

        [JsonProperty]
        private String importedImageOrginFilename;
        public String ImportedImageOrginalFilename { get { return importedImageOrginFilename; } }


        /// <summary>
        /// Reuses another frame's preview when both resolve to the same thumbnail ID (same captured
        /// and drawing files) and the old frame does not read from a video source, which avoids a
        /// disk read; any preview held afterwards is pushed into the project's thumbnail cache.
        /// </summary>
        public void CopyCachedPreviewImageIfTheSame(AnimationFrame oldFrame)
        {
            if (oldFrame.ThumbnailID == this.ThumbnailID && oldFrame.LoadImageFromVideoSource == null)
                lock (this.cachedCapPreviewImageLocker)
                {
                    // Only an empty or invalid cache is filled. The value taken from
                    // oldFrame.CachedPreviewImage is the old frame's cached instance, not a clone,
                    // so both frames then hold the same image object.
                    if (((_cachedCapPreviewImage == null) || (!_cachedCapPreviewImage.isValid)))
                        if (oldFrame._cachedCapPreviewImage != null && oldFrame._cachedCapPreviewImage.isValid)
                            _cachedCapPreviewImage = oldFrame.CachedPreviewImage;
                }
            if (HasCachedPreviewImage)
                this.projectReference.ResetThumbnailImage(ThumbnailID, CachedPreviewImage);
        }

        /// <summary>
        /// Accepts the image when its width/height ratio is within 0.2 of the project ratio; a
        /// 1600x1200 image (1.333) matches project ratios from about 1.133 to 1.533.
        /// </summary>
        private bool AspectRatioMatchProject(ZuImage img)
        {
            double aspRatio = this.projectReference.TheInterfaceSettings.AspectRatioWidth / this.projectReference.TheInterfaceSettings.AspectRatioHeight;
            double imgAspRatio = img.Width / (double)img.Height;

            if (Math.Abs(aspRatio - imgAspRatio) > 0.2)
                return false;
            
            return true;
        }

        /// <summary>
        /// Needs an exact pixel match with the project's preview frame size; a difference in either
        /// dimension fails.
        /// </summary>
        private bool SizeMatchesPreviewSize(ZuImage img)
        {
            if (img.Width != projectReference.TheInterfaceSettings.PreviewFrameSize .Width || img.Height != projectReference.TheInterfaceSettings.PreviewFrameSize.Height)
                return false;

            return true;
        }

        /// <summary>
        /// Only reports whether the preview reference is set; validity is not checked and nothing
        /// is loaded.
        /// </summary>
        public bool HasCachedPreviewImage
        {
            get
            {
                bool hasImg = false;
                lock (cachedCapPreviewImageLocker)
                {
                    hasImg = _cachedCapPreviewImage != null;
                }
                return hasImg;
            }
        }

        /// <summary>
        /// Returns the preview used for thumbnails: the processing placeholder while data is
        /// pending, a video-source frame, the preview file, or a freshly recreated preview. The
        /// lock is only tried, never waited for, so a call that finds it busy returns null and
        /// callers must handle that.
        /// </summary>
        public ZuImage CachedPreviewImage
        {
            get
            {
                ZuImage retImg = null;
                if (LoadingImageDataAsync)
                    return LocalizeTools.ProcessingFrame;

                if (Monitor.TryEnter(cachedCapPreviewImageLocker))
                {
                    try
                    {
                        // The video source is asked only when the cache is empty or invalid,
                        // unless the frame has a drawing and its preview file exists on disk; the
                        // second argument is true here and false in CachedCapFullImage. A chroma
                        // engine is fed the frame and its keys applied before caching.
                        if (LoadImageFromVideoSource != null
                            && (_cachedCapPreviewImage == null || !_cachedCapPreviewImage.isValid)
                            && (!HasDrawingImage || PreviewCaptureImagePath == null || !System.IO.File.Exists(PreviewCaptureImagePath)))
                        {
                            ZuImage videoImg = LoadImageFromVideoSource(frameID, true);
                            if (videoImg == null || !videoImg.isValid)
                                videoImg = null;
                            if (theChromaEngine != null)
                            {
                                theChromaEngine.InitFromVideoSourceFrame(videoImg, false);
                                videoImg = ZuImageTools.ApplyChroma2(videoImg, theChromaEngine.ChromaKeys);
                            }
                            _cachedCapPreviewImage = videoImg;
                            // A failed video read leaves the cache null and returns the
                            // placeholder, so the next call asks the source again.
                            if (_cachedCapPreviewImage == null)
                                return LocalizeTools.ProcessingFrame;
                            return _cachedCapPreviewImage;
                        }

                        // Loads the preview file when present; if the preview file is missing but
                        // a full captured or drawing file exists, RecreateCapturePreviewImage
                        // rebuilds it, re-entering this lock on the same thread (Monitor is
                        // reentrant) and filling the cache.
                        if ((_cachedCapPreviewImage == null || !_cachedCapPreviewImage.isValid) && PreviewCaptureImagePath != null)
                        {
                            if ((HasCapturedImage || HasDrawingImage) && System.IO.File.Exists(PreviewCaptureImagePath))
                                _cachedCapPreviewImage = ZuImage.FromFile(PreviewCaptureImagePath, true);

                            if (!System.IO.File.Exists(PreviewCaptureImagePath)
                                && (System.IO.File.Exists(FullCapturedImagePath) || System.IO.File.Exists(FullDrawingImagePath)))
                                RecreateCapturePreviewImage(projectReference.TheInterfaceSettings.PreviewFrameSize);
                        }

                        // The cached instance itself is returned, frozen but not cloned, so
                        // callers must not dispose it.
                        if (_cachedCapPreviewImage != null)
                        {
                            retImg = _cachedCapPreviewImage;
                            retImg.Freeze();
                        }
                    }
                    finally
                    {
                        Monitor.Exit(cachedCapPreviewImageLocker);
                    }
                }
                return retImg;
            }
        }

        /// <summary>
        /// The lock is only tried, so contention reads as invalid and callers fall through to a
        /// reload or a null result.
        /// </summary>
        private bool isCapturedImageValid
        {
            get
            {
                if (Monitor.TryEnter(cachedCapFullImageLocker))
                {
                    try
                    {
                        if (_cachedCapFullImage != null && _cachedCapFullImage.isValid)
                            return true;
                    }
                    finally
                    {
                        Monitor.Exit(cachedCapFullImageLocker);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Unlocked null check, usable only as a quick hint.
        /// </summary>
        internal bool CachedFullCapturedImageIsNotNull { get { return _cachedCapFullImage != null; } }

        /// <summary>
        /// Returns a frozen clone of the full captured image that the caller owns and disposes, as
        /// GetTransformedCapturedImage does; an empty or invalid cache is first filled from the
        /// video source or from disk, and the returned size is recorded in capturedImageSize.
        /// </summary>
        public ZuImage CachedCapFullImage
        {
            get
            {
                ZuImage retImg = null;
                if (LoadImageFromVideoSource != null && !isCapturedImageValid)
                {
                    // The video frame is fetched outside the lock; if the lock cannot be taken
                    // within 50 ms the frame is not cached and the following steps still see the
                    // cache as invalid.
                    ZuImage videoImg = LoadImageFromVideoSource(frameID, false);
                    if (theChromaEngine != null)
                    {
                        theChromaEngine.InitFromVideoSourceFrame(videoImg, true);
                        videoImg = ZuImageTools.ApplyChroma2(videoImg, theChromaEngine.ChromaKeys);
                    }
                    if (Monitor.TryEnter(cachedCapFullImageLocker, 50))
                    {
                        try
                        {
                            _cachedCapFullImage = videoImg;
                        }
                        finally
                        {
                            Monitor.Exit(cachedCapFullImageLocker);
                        }
                    }
                }
                else if (FullCapturedImagePath == null && !isCapturedImageValid)
                    return null;

                // Disk loading is skipped while SaveImage is writing, so a half-written file is
                // not read; it is also skipped for negative IDs and when the file does not exist.
                if (!isCapturedImageValid && FullCapturedImagePath != null && !CurrentlySavingImage && ImageID >= 0
                    && System.IO.File.Exists(FullCapturedImagePath) && Monitor.TryEnter(cachedCapFullImageLocker, 50))
                {
                    try
                    {
                        _cachedCapFullImage = ZuImage.FromFile(FullCapturedImagePath, true);
                        if (_cachedCapFullImage != null)
                            _cachedCapFullImage.Freeze();
                    }
                    finally
                    {
                        Monitor.Exit(cachedCapFullImageLocker);
                    }
                }

                if (isCapturedImageValid)
                {
                    if (Monitor.TryEnter(cachedCapFullImageLocker, 50))
                    {
                        try
                        {
                            retImg = _cachedCapFullImage.Clone();
                        }
                        finally
                        {
                            Monitor.Exit(cachedCapFullImageLocker);
                        }
                    }
                    if (retImg != null)
                    {
                        // Only clones whose ThreadMode is the enum's default value are frozen;
                        // others are returned as they are.
                        if (retImg.ThreadMode == default(ZuImage.WindowsThreadMode))
                            retImg.Freeze();
                        // capturedImageSize follows the last returned image, and CapturedImageSize
                        // reports it.
                        capturedImageSize = (SizeF)retImg.Size;
                    }
                }
                return retImg;
            }
        }

        /// <summary>
        /// Drawing counterpart of CachedCapFullImage with a blocking lock: null when there is no
        /// drawing file name and no valid cache, otherwise the drawing file is loaded if needed and
        /// a frozen clone the caller owns is returned.
        /// </summary>
        public ZuImage CachedDrawingFullImage
        {
            get
            {
                ZuImage retImg = null;
                lock (cachedDrawingFullImageLocker)
                {
                    if (FullDrawingFilename == null && (_cachedDrawingFullImage == null || !_cachedDrawingFullImage.isValid))
                        return null;

                    if (_cachedDrawingFullImage == null || !_cachedDrawingFullImage.isValid)
                    {
                        if (FullDrawingFilename != null && drawingImageID >= 0 && System.IO.File.Exists(FullDrawingImagePath))
                            _cachedDrawingFullImage = ZuImage.FromFile(FullDrawingImagePath, true);
                    }

                    if (_cachedDrawingFullImage != null && _cachedDrawingFullImage.isValid)
                    {
                        retImg = _cachedDrawingFullImage.Clone();
                        retImg.Freeze();
                    }
                }
                return retImg;
            }
        }

        /// <summary>
        /// Dispatches on the image type; null for other types.
        /// </summary>
        public ZuImage GetCachedFullImage(Zu3DProject.ImageType imgType)
        {
            switch (imgType)
            {
                case Zu3DProject.ImageType.Drawing:
                    return CachedDrawingFullImage;
                case Zu3DProject.ImageType.Captured:
                    return CachedCapFullImage;
            }
            return null;
        }

        /// <summary>
        /// Renders the full captured image through the scale matrix and imageTransforms into a
        /// requiredSize canvas and returns an image the caller owns; non-preview calls also record
        /// the matrices that TransformDisplayPointToImage later inverts.
        /// </summary>
        public ZuImage GetTransformedCapturedImage(SizeF requiredSize, bool forPreviewImage)
        {
            ZuImage capImg = CachedCapFullImage;
            if (capImg == null)
                return null;

            double width = requiredSize.Width;
            double height = requiredSize.Height;
            ZuMatrix scaleMatrix = new ZuMatrix();
            // Only non-preview calls replace capturedImagScaleMatrix, so a preview render never
            // changes how display points map to image points.
            if (!forPreviewImage)
                capturedImagScaleMatrix = scaleMatrix;
            if (imageTransforms == null)
                imageTransforms = new ZuMatrix();

            // With no user transform the image is returned as is, or for a preview scaled to
            // requiredSize.Width with its aspect kept: 1920x1080 at width 320 becomes 320x180, and
            // the source clone is disposed once the resized copy exists.
            if (imageTransforms.IsIdentity)
            {
                if (forPreviewImage)
                {
                    SizeF previewSize = new SizeF(requiredSize.Width, (double)capImg.Height / (double)capImg.Width * requiredSize.Width);
                    ZuImage resized = ZuImageTools.ResizeImage(capImg, previewSize);
                    capImg.Dispose();
                    return resized;
                }
                return capImg;
            }

            // reuse the last transformed image when nothing has changed
            if (((object)scaleMatrix).Equals(lastScaleMatrix) && ((object)imageTransforms).Equals(lastImgTrans)
                && cachedTransformedCapturedImg != null && !drawingWithBrush)
                return cachedTransformedCapturedImg.FrozenClone();

            // Scale is applied before the user transform; TransformDisplayPointToImage undoes both
            // in the reverse order.
            ZuMatrix finalTransform = new ZuMatrix();
            finalTransform.Multiply(scaleMatrix);
            finalTransform.Multiply(imageTransforms);
            if (!forPreviewImage)
            {
                // Records the references that the next call compares; preview calls leave them
                // alone.
                lastImgTrans = imageTransforms;
                lastScaleMatrix = capturedImagScaleMatrix;
            }

            BrataTiaContext gC = BrataTiaContext.ForImage((int)width, (int)height);
            gC.ApplyMatrix(finalTransform);
            gC.ClearRect(new RectangleF(0, 0, capImg.Width, capImg.Height));
            // While drawingWithBrush is set, renders use low quality and the cached render is
            // never reused; after StopDrawing clears the flag, both return to normal.
            if (drawingWithBrush)
                gC.EnableLowQuality();
            else
                gC.EnableHighQuality();
            gC.DrawImage(capImg, new RectangleF(0, 0, capImg.Width, capImg.Height), false, true);

            // The previous transformed image is disposed before the new one replaces it; callers
            // receive a frozen clone, so disposing the returned image leaves the cache intact.
            if (cachedTransformedCapturedImg != null)
            {
                cachedTransformedCapturedImg.Dispose();
                cachedTransformedCapturedImg = null;
            }
            cachedTransformedCapturedImg = gC.UnderLyingImage;
            capImg.Dispose();
            gC.Dispose();

            ZuImage retImg = cachedTransformedCapturedImg.Clone();
            retImg.Freeze();
            return retImg;
        }

        /// <summary>
        /// With a chroma engine this is the engine's BackupImage; otherwise a clone of the full
        /// captured image that the caller owns.
        /// </summary>
        internal ZuImage CachedBackupImage
        {
            get
            {
                if (theChromaEngine != null)
                    return theChromaEngine.BackupImage;
                return CachedCapFullImage;
            }
        }

        /// <summary>
        /// Loads the chroma backup file and scales it to the given width with the aspect kept: a
        /// 1600x1200 backup at width 320 becomes 320x240. Null without an engine or backup file.
        /// </summary>
        public ZuImage GetBackupImageAtSize(int width)
        {
            if (theChromaEngine != null && System.IO.File.Exists(theChromaEngine.BackupImagePath))
            {
                ZuImage bkpImg = ZuImageTools.LoadImage(theChromaEngine.BackupImagePath, true, 100);
                ZuImage resized = ZuImageTools.ResizeImageMaintanceAspectRatio(bkpImg, new SizeF(width, (int)((double)bkpImg.Height / (double)bkpImg.Width * width)));
                bkpImg.Dispose();
                return resized;
            }
            return null;
        }

        /// <summary>
        /// Drops the preview cache, the resources of the chroma engine and drawing layer, and the
        /// drawing cache; the full captured cache is left to ClearCapturedImageCache. Dropped
        /// caches are reloaded from disk by the next read.
        /// </summary>
        public void ClearImageCaches()
        {
            // Waits at most 200 ms; if the preview lock stays busy the preview cache is kept.
            if (Monitor.TryEnter(cachedCapPreviewImageLocker, 200))
            {
                try
                {
                    if (_cachedCapPreviewImage != null && _cachedCapPreviewImage.isValid)
                        _cachedCapPreviewImage.Dispose();
                    _cachedCapPreviewImage = null;
                }
                finally
                {
                    Monitor.Exit(cachedCapPreviewImageLocker);
                }
            }
            if (theChromaEngine != null)
                theChromaEngine.Dispose();
            if (theDrawingLayer != null)
                theDrawingLayer.Dispose();
            lock (cachedDrawingFullImageLocker)
            {
                if (_cachedDrawingFullImage != null)
                {
                    _cachedDrawingFullImage.Dispose();
                    _cachedDrawingFullImage = null;
                }
            }
        }

        internal void ClearCapturedImageCache()
        {
            // When the lock cannot be taken in time, the reference is dropped without being
            // disposed.
            if (Monitor.TryEnter(cachedCapFullImageLocker, new TimeSpan(0, 0, 10, 500)))
            {
                try
                {
                    if (_cachedCapFullImage != null && _cachedCapFullImage.isValid)
                        _cachedCapFullImage.Dispose();
                    _cachedCapFullImage = null;
                }
                finally
                {
                    Monitor.Exit(cachedCapFullImageLocker);
                }
            }
            else
            {
                _cachedCapFullImage = null;
            }
            // The transformed render is dropped as well, so the next render is built from the
            // reloaded image.
            if (cachedTransformedCapturedImg != null)
            {
                cachedTransformedCapturedImg.Dispose();
                cachedTransformedCapturedImg = null;
            }
            if (theChromaEngine != null)
                theChromaEngine.Dispose();
        }

        /// <summary>
        /// Writes a SaveImageInfo's full image and a resized preview to disk, then disposes the
        /// full image. It runs inline or as a Task; CurrentlySavingImage stays true for the whole
        /// call, so CachedCapFullImage does not load the file meanwhile.
        /// </summary>
        private void SaveImage(object oInfo)
        {
            CurrentlySavingImage = true;
            SaveImageInfo info = (SaveImageInfo)oInfo;
            if (info.fullImage == null)
            {
                CurrentlySavingImage = false;
                return;
            }

            // The full file is written under the full-image lock, waited for at most 50 ms; the
            // preview step runs in either case.
            if (Monitor.TryEnter(cachedCapFullImageLocker, 50))
            {
                try
                {
                    ZuImageTools.SaveImage(info.fullImage, info.capturePath);
                    capturedImageSize = (SizeF)info.fullImage.Size;
                }
                finally
                {
                    Monitor.Exit(cachedCapFullImageLocker);
                }
            }

            // The preview is scaled to previewSize with the aspect kept and written under the
            // preview lock, the same lock CachedPreviewImage holds while it reads that file.
            ZuImage previewImg = ZuImageTools.ResizeImageMaintanceAspectRatio(info.fullImage, info.previewSize);
            if (previewImg != null)
            {
                lock (cachedCapPreviewImageLocker)
                {
                    ZuImageTools.SaveImage(previewImg, info.previewPath);
                }
                previewImg.Dispose();
            }
            info.fullImage.Dispose();
            CurrentlySavingImage = false;
        }

        /// <summary>
        /// Only SaveImage changes this flag, since the setter is private.
        /// </summary>
        public bool CurrentlySavingImage
        {
            get
            {
                bool saving = false;
                lock (currentlySavingImageLocker)
                {
                    saving = _currentlySavingImage;
                }
                return saving;
            }
            private set
            {
                lock (currentlySavingImageLocker)
                {
                    _currentlySavingImage = value;
                }
            }
        }

        /// <summary>
        /// Serialized form of capturedImageSize; assigned values are truncated to whole pixels, so
        /// 1920.6 x 1080.4 becomes 1920 x 1080.
        /// </summary>
        [JsonProperty]
        private SizeF _capturedImageSize {
            get { return new SizeF(capturedImageSize.Width, capturedImageSize.Height); }
            set { capturedImageSize = new SizeF((int)value.Width, (int)value.Height); }
        }

        /// <summary>
        /// Reads the recorded size under the full-image lock for up to 50 ms; when that fails or
        /// nothing was recorded yet, the project's CaptureFrameSize is returned.
        /// </summary>
        public SizeF CapturedImageSize { get { 
            SizeF retSize = SizeF.Empty;
            if (Monitor.TryEnter(cachedCapFullImageLocker, 50))
            {
                try
                {
                    retSize = capturedImageSize;
                }
                finally
                {
                    Monitor.Exit(cachedCapFullImageLocker);
                }
            }
            if (retSize == SizeF.Empty && projectReference != null)
                retSize = projectReference.CaptureFrameSize;
            return retSize;
        } }

        /// <summary>
        /// Drawings take the project's default size, not the captured image's size.
        /// </summary>
        public SizeF DesiredDrawingImageSize
        {
            get
            {
                return projectReference.DrawingDefaultFrameSize;
            }
        }



        /// <summary>
        /// Sets the captured image and saves it to disk on the sepcified location.
        /// This function should be called when we have an image that is not generated from a video source.
        /// </summary>
        /// <param name="dataImage">The image we are setting</param>
        /// <param name="initAndSaveAsync">If true executes on a seperate thread</param>
        internal void SetCapturedDataImage(ZuImage dataImage, bool initAndSaveAsync)
        {
            // Whoever triggers the ripple also sets this frame's imageID and stops video reads; +=
            // keeps handlers added earlier by copies or previous calls.
            rippleSetImageID += imgID =>
            {
                imageID = imgID;
                LoadImageFromVideoSource = null;
            };
            // The save message gets its own clone of the data and targets files named by this
            // frame's own ID, with the preview ID computed as if there were no drawing: frameID 12
            // gives images/00012.png and preview/00300.png.
            SaveImageInfo msg = new SaveImageInfo(dataImage.Clone(), GetPreviewImagePathFromImageID(getThumbnailID(frameID, -1)), GetFullImagePathFromImageID(frameID), projectReference.PreviewFrameSize, projectReference.CaptureFrameSize);

            // On the async path the preview cache and thumbnail update at once, so the new image
            // shows before the save ends; the full image enters thread-safe mode for the worker,
            // and when the save finishes the caches are cleared and loadingDataAsync is reset.
            if (initAndSaveAsync)
            {
                // update the preview caches for immediate update
                lock (cachedCapPreviewImageLocker)
                {
                    // Swaps the local reference for a frozen clone, so the Dispose at the end
                    // releases this clone and the caller's image is left untouched on this path.
                    dataImage = dataImage.FrozenClone();
                    _cachedCapPreviewImage =  ZuImageTools.ResizeImageMaintanceAspectRatio(dataImage, projectReference.PreviewFrameSize);
                    // Running the ripple sets imageID to frameID and passes the ID on to copies
                    // subscribed to this frame.
                    rippleSetImageID(FrameID);
                    // regenerate the thumbnail
                    ZuImage tbd = projectReference.GetThumbnailImage(this);
                    if (tbd != null)
                        tbd.Dispose();
                }
                msg.fullImage.EnterWindowsThreadSafeMode();
                Task saveImageTask = new Task(SaveImage, msg);
                saveImageTask.ContinueWith(arg =>
                    {
                        ClearImageCaches(); loadingDataAsync = false;
                    });
                saveImageTask.Start();
            }
            else
            {
                // Synchronous path: save first, then take the ID and clear the loading flag.
                SaveImage(msg);
                rippleSetImageID(FrameID);
                loadingDataAsync = false;
            }
            // On the synchronous path this disposes the image the caller passed in, which must not
            // be used afterwards; on the async path it disposes the frozen clone made above.
            dataImage.Dispose();
        }

        /// <summary>
        /// Gets/Sets the reference to the project instance. 
        /// </summary>
        internal Zu3DProject ProjectReference
        {
            get
            {
                return projectReference;
            }
            set
            {
                projectReference = value;
                // Chroma file paths are derived from the project folder, so they are refreshed
                // whenever the project changes.
                if (theChromaEngine != null)
                {
                    theChromaEngine.SetImagePath(FullCapturedImagePath);
                }
            }
        }

        /// <summary>
        /// Creates a frame with its drawing layer ready; initDrawingLayer makes the frame ID the
        /// drawing ID.
        /// </summary>
        public static AnimationFrame CreateForDrawing(Zu3DProject projRef)
        {
            AnimationFrame frame = new AnimationFrame(projRef);
            frame.initDrawingLayer();
            return frame;
        }
 
        /// <summary>
        /// Constructs a new animation frame with an captured image data not generated
        /// from a web camera
        /// </summary>
        /// <param name="dataImage">Captured image</param>
        /// <param name="keys">Chroma keys to apply to the image</param>
        /// <param name="projRef">The project the frame belongs to</param>
        public static AnimationFrame CreateForCapturedImage(ZuImage dataImage, ChromaKey[] keys, Zu3DProject projRef)
        {
            // Captured images are saved on a worker (true), while imported images below are saved
            // on the calling thread.
            return new AnimationFrame(dataImage,true,projRef,keys);            
        }

        public static AnimationFrame CreateForImportedImage(ZuImage dataImage, Zu3DProject projRef)
        {
            return new AnimationFrame(dataImage, false, projRef, null);
        }

        /// <summary>
        /// Frame with no image yet; loadingDataAsync makes its preview the processing placeholder
        /// until data arrives.
        /// </summary>
        public static AnimationFrame CreateForPendingDataImage(Zu3DProject pref)
        {
            AnimationFrame frame = new AnimationFrame(pref);
            frame.loadingDataAsync = true;
            return frame;
        }

        public static AnimationFrame CreateEmptyFrame(Zu3DProject pref)
        {
            return new AnimationFrame(pref);
        }

        /// <summary>
        /// Without keys the image goes through SetCapturedDataImage; with keys a chroma engine is
        /// built on a clone, applied, cached with a rebuilt preview and saved by the engine, after
        /// which the clone is disposed.
        /// </summary>
        private AnimationFrame(ZuImage dataImage, bool initAndSaveAsync, Zu3DProject projRef, ChromaKey[] keys)
        {
            projectReference = projRef;
            frameID = projectReference.GetNextFrameID();
            if (keys == null || keys.Length == 0)
            {
                SetCapturedDataImage(dataImage, initAndSaveAsync);
            }
            else if (keys != null && keys.Length > 0)
            {
                ZuImage cloned = dataImage.Clone(); // need to clone because the dataimage object reference is hadled externally. 
                this.imageID = frameID;
                this.theChromaEngine = new ChromaEngine(this, cloned, keys);
                theChromaEngine.ApplyChroma();
                this.SetFullCapturedImageCache(theChromaEngine.GetImageCopy(), true);
                theChromaEngine.SaveImageToDisk();
                cloned.Dispose();
            }
        }

        /// <summary>
        /// Takes a fresh frame ID and nothing else; imageID and drawingImageID stay -1.
        /// </summary>
        private AnimationFrame(Zu3DProject prRef)
        {
            projectReference = prRef;
            frameID = projectReference.GetNextFrameID();
        }
        

        public bool LoadingImageDataAsync { get { return loadingDataAsync; } }


        /// <summary>
        /// Points the captured image at imageID's file, marks the frame as a copy, clears pending
        /// state and unlocks editing; the handler added to rippleSetImageID repeats these steps for
        /// any later ID and is run at once with the current ID. Each call adds one more handler to
        /// the chain.
        /// </summary>
        internal void ConvertToCopyOfFrame(int imageID)
        {
            this.capturedImageIsCopy = true;
            this.imageID = imageID;
            this.loadingDataAsync = false;
            this.LoadImageFromVideoSource = null;
            UnLockEditImageAccess();
            rippleSetImageID += imgID =>
            {
                this.imageID = imgID;
                LoadImageFromVideoSource = null;
                loadingDataAsync = false;
                UnLockEditImageAccess();
            };
            rippleSetImageID(this.imageID);
        }


        public AnimationFrame(AutoGenerateInformation bkgInfo, Zu3DProject projRef)
        {
            this.projectReference = projRef;
            this.frameID = projectReference.GetNextFrameID();
            this.imageID = frameID;
            this.backgroundInfo = bkgInfo;
            this.RefreshAutoGenerateFrame();
        }

        /// <summary>
        /// Shared by CreateCopy and Clone; the ID fields point at the same files as the source, so
        /// nothing is copied on disk here.
        /// </summary>
        private AnimationFrame(AnimationFrame frameToCopy, FrameCopyMode mode)
        {
            this.projectReference = frameToCopy.projectReference;
            this.imageID = frameToCopy.imageID;
            this.drawingImageID = frameToCopy.drawingImageID;
            this.importedImageOrginFilename = frameToCopy.ImportedImageOrginalFilename;
            this.Selected = frameToCopy.Selected;
            this.backgroundInfo = frameToCopy.backgroundInfo;
            this.loadingDataAsync = frameToCopy.loadingDataAsync;
            // A frame that has an image subscribes to the source's ripple: when the source later
            // gets an ID, this frame takes it, clears its pending flag, runs its own handlers once
            // and then drops them.
            if (imageID != -1)
            {
                frameToCopy.rippleSetImageID += imgID =>
                {
                    imageID = imgID;
                    loadingDataAsync = false;
                    if (rippleSetImageID != null)
                        rippleSetImageID(imgID);
                    rippleSetImageID = null;
                };
            }

            this.LoadImageFromVideoSource = frameToCopy.LoadImageFromVideoSource;
            this.VisibleState = frameToCopy.VisibleState;

            // Each new frame gets a full copy of the chroma engine, so later chroma edits on one
            // frame do not reach the other's engine.
            if (frameToCopy.theChromaEngine != null)
                this.theChromaEngine = frameToCopy.theChromaEngine.CreateFullCopy();

            // NewFrameAsCopy: a new frame ID and the copy flag, since the image files still belong
            // to the source.
            if (mode == FrameCopyMode.NewFrameAsCopy)
            {
                this.frameID = projectReference.GetNextFrameID();
                this.capturedImageIsCopy = true;
            }
            else
            {
                // Clone keeps identity: same frame ID, so Equals is true, plus the copy flag and
                // lock state. A clone made while locked registers with the source, so later lock,
                // unlock and SetChromaEngine calls reach it.
                this.frameID = frameToCopy.frameID;
                this.capturedImageIsCopy = frameToCopy.capturedImageIsCopy;
                this.lockedEditImageAccess = frameToCopy.lockedEditImageAccess;
                if (this.lockedEditImageAccess)
                    frameToCopy.cloneReferencesForWholeClipActions.Add(this);

                // The clone receives a frozen clone of the source's selection image and shares the
                // source's full-image lock object, so full-image access of both instances goes
                // through one monitor.
                lock (selectImgLocker) selectionImage = frameToCopy.SelectionImage;
                cachedCapFullImageLocker = frameToCopy.cachedCapFullImageLocker;
            }
        }



        /// <summary>
        /// Refreshes the background image and re-saves it to the frame-on-disk
        /// </summary>
        public void RefreshAutoGenerateFrame()
        {
            // Renders at the project's capture size, puts the same image into the preview and full
            // caches, resets the thumbnail, writes file and preview synchronously from a frozen
            // clone, and then ClearImageCaches drops the preview and drawing caches so later reads
            // come from disk.
            if (backgroundInfo != null)
            {
                ZuImage autoGenImg = backgroundInfo.CreateImage(projectReference.CaptureFrameSize, projectReference.ImageResizeMode);
                if (Monitor.TryEnter(cachedCapFullImageLocker,100))
                {
                    try
                    {
                        _cachedCapPreviewImage = autoGenImg;
                    }
                    finally
                    {
                        Monitor.Exit(cachedCapFullImageLocker);
                    }
                }
                if (Monitor.TryEnter(cachedCapFullImageLocker,50))
                {
                    try
                    {
                        _cachedCapFullImage = autoGenImg;
                    }
                    finally
                    {
                        Monitor.Exit(cachedCapFullImageLocker);
                    }
                }
                projectReference.ResetThumbnailImage(ThumbnailID);
                SaveImageInfo msg = new SaveImageInfo(autoGenImg.FrozenClone(), PreviewCaptureImagePath, FullCapturedImagePath,
                    projectReference.PreviewFrameSize, projectReference.CaptureFrameSize);
                SaveImage(msg);
                ClearImageCaches();
            }
        }

        /// <summary>
        /// Creates a copy of this frame proxy as far as the references are concerned, the image is however independed from the source. 
        /// <para>Note: To make an clip to contain copies of the same images you have to make cluster frames copies. This behavior is the same as the non-proxy frame </para>
        /// </summary>
        /// <returns></returns>
        public AnimationFrame CreateCopy()
        {
            // New frame ID sharing this frame's image files; the copy flag stays until a
            // ConvertToHaveUnique method gives it files of its own.
            return new AnimationFrame(this, FrameCopyMode.NewFrameAsCopy);
        }

        public AnimationFrame Clone()
        {
            // Same frame ID; see the Clone branch of the copy constructor.
            return new AnimationFrame(this, FrameCopyMode.Clone);
        }

        
        /// <summary>
        /// Follows imageID, so a frame sharing another frame's image resolves to that frame's file.
        /// </summary>
        public string FullCapturedImagePath { 
            get { return GetFullImagePathFromImageID(imageID); }
        }
        public string FullDrawingImagePath
        {
            get { return GetFullDrawingImagePathFromDrawingImageID(drawingImageID); }
        }

        /// <summary>
        /// Null for negative IDs or without a project; otherwise the images folder under
        /// DataFolderPath plus the file name, so ID 42 gives images/00042.png.
        /// </summary>
        internal string GetFullImagePathFromImageID(int imgId)
        {
            if (imgId < 0) return null;
            if (projectReference == null) return null;

            String dirPath = System.IO.Path.Combine(projectReference.DataFolderPath, "images");
            String fileName = filenameFromImageID(imgId);
            
            return System.IO.Path.Combine(dirPath, fileName);
        }

        /// <summary>
        /// Same layout with the drawing suffix: ID 42 gives images/00042_D.png.
        /// </summary>
        internal string GetFullDrawingImagePathFromDrawingImageID(int imgId)
        {
            if (imgId < 0) return null;
            if (projectReference == null) return null;

            String dirPath = System.IO.Path.Combine(projectReference.DataFolderPath, "images");
            String fileName = drawingImagefilenameFromImageID(imgId);

            return System.IO.Path.Combine(dirPath, fileName);
        }

        /// <summary>
        /// File name only, without folder; null when the ID is negative.
        /// </summary>
        public string FullCapturedFilename {
            get { return filenameFromImageID(imageID); }
        }
        public string FullDrawingFilename
        {
            get { return drawingImagefilenameFromImageID(drawingImageID); }
        }

        public string GetFullImageFilename(Zu3DProject.ImageType imgType)
        {
            switch (imgType)
            {
                case Zu3DProject.ImageType.Captured:
                    return FullCapturedFilename;
                case Zu3DProject.ImageType.Drawing:
                    return FullDrawingFilename;
            }
            return null;
        }

        public string GetFullImagePath(Zu3DProject.ImageType imgType)
        {
            switch (imgType)
            {
                case Zu3DProject.ImageType.Captured:
                    return FullCapturedImagePath;
                case Zu3DProject.ImageType.Drawing:
                    return FullDrawingImagePath;
            }
            return null;
        }

        /// <summary>
        /// D5 pads to at least five digits: 7 gives 00007.png, while 123456 stays 123456.png.
        /// </summary>
        internal static string filenameFromImageID(int imgID)
        {
            if (imgID < 0) return null;
            return string.Format("{0:D5}.{1}", imgID, Ext);
        }

        /// <summary>
        /// Drawing files differ only by the "_D" suffix, so 7 gives 00007_D.png next to 00007.png.
        /// </summary>
        internal static string drawingImagefilenameFromImageID(int imgID)
        {
            if (imgID < 0) return null;
            return string.Format("{0:D5}_D.{1}", imgID, Ext);
        }
        /// <summary>
        /// Gets the path to the preview images depending on the keyFrameID.
        /// </summary>
        public string PreviewCaptureImagePath { get { return GetPreviewImagePathFromImageID(ThumbnailID); } }

        /// <summary>
        /// Preview files live in the preview folder under DataFolderPath and are named by the long
        /// thumbnail ID padded to five digits; ImgMode is empty, so no suffix is added.
        /// </summary>
        internal string GetPreviewImagePathFromImageID(long imgID)
        {
            if (imgID < 0) return null;
            String dirPath = System.IO.Path.Combine(projectReference.DataFolderPath, "preview");
            String ImgMode = "";
            String fileName = string.Format("{0:D5}{2}.{1}", imgID, Ext, ImgMode);
            
            return System.IO.Path.Combine(dirPath, fileName);
        }

        /// <summary>
        /// ChangeExtension replaces ".png" with ".bkp.png", so 00007.png becomes 00007.bkp.png.
        /// </summary>
        internal static string ConvertImagePathToBackupImgPath(string imgPath)
        {
            string ext = System.IO.Path.GetExtension(imgPath);
            string bkpExt = "bkp" + ext;
            return System.IO.Path.ChangeExtension(imgPath, bkpExt);
        }

        /// <summary>
        /// Rebuilds the preview from the current display transform and drawing, caches it, writes
        /// it to PreviewCaptureImagePath and resets the project's thumbnail.
        /// </summary>
        public void RecreateCapturePreviewImage(SizeF desiredSize)
        {
            // Such frames take their preview from the source in CachedPreviewImage.
            if (LoadImageFromVideoSource != null && !HasDrawingImage)// nothing to recreate for video source frames without drawings
                return;
            
            lock (cachedCapPreviewImageLocker)
            {
                if (_cachedCapPreviewImage != null)
                {
                    _cachedCapPreviewImage.Dispose();
                    _cachedCapPreviewImage = null;
                }
            }

            // mirror the transformations of the preview image. 
            ZuImage transformedCap = this.GetTransformedCapturedImage(desiredSize, true);
            // Without a drawing the transformed capture becomes the preview directly; it is null
            // when there is no captured image.
            if (!HasDrawingImage)
            {
                lock (cachedCapPreviewImageLocker)
                {
                    _cachedCapPreviewImage = transformedCap;
                }
            }
            else
            {
                // construct a new preview image as a combination of the cached transform and the current drawing
                BrataTiaContext gC;
                // The drawing is drawn over the transformed capture, or over an empty canvas of
                // desiredSize when there is none, stretched to the canvas's visible rectangle.
                if (transformedCap != null)
                {
                    gC = BrataTiaContext.FromImage(transformedCap);
                    transformedCap.Dispose();
                }
                else
                {
                    gC = BrataTiaContext.ForImage((int)desiredSize.Width, (int)desiredSize.Height);
                }
                ZuImage drawingImg = this.CachedDrawingFullImage;
                if (drawingImg != null)
                {
                    gC.DrawImage((CachedGraphics)drawingImg, new RectangleF(0,0,(int)gC.VisibleRect.Width, (int)gC.VisibleRect.Height), true);
                    drawingImg.Dispose();
                }
                lock (cachedCapPreviewImageLocker)
                {
                    this._cachedCapPreviewImage = gC.UnderLyingImage;
                }
                gC.Dispose();
            }
            // Only a valid preview is written to disk.
            lock (cachedCapPreviewImageLocker)
            {
                if (this._cachedCapPreviewImage != null && this._cachedCapPreviewImage.isValid)
                    this._cachedCapPreviewImage.SaveImage(PreviewCaptureImagePath);
            }
            this.projectReference.ResetThumbnailImage(ThumbnailID);
        }

        /// <summary>
        /// Ensures Timely disposal of all the underlying images cached in this frame instance.
        /// <para> If there is a need for the image just about to be disposed it is regenerated from disk.</para>
        /// </summary>
        public void Dispose()
        {
            // dispose the cached imags amd delte their pending tasks. 
            ClearImageCaches();
            // Caches are cleared first; then the ripple chain and list node are dropped, so later
            // propagation no longer reaches this frame.
            ClearCapturedImageCache();
            this.rippleSetImageID = null;
            this.HoldingFrameListNodeReference = null;
        }




        /// <summary>
        /// Creates an instance of the chroma engine class that is the same as the one for this frame
        /// </summary>
        /// <returns></returns>
        internal ChromaEngine CreateChromaEngineSettingsCopy()
        {
            // The copy carries settings only, no image; null without an engine.
            if (theChromaEngine != null)
            {
                return theChromaEngine.CreateSettingsOnlyCopy();
            }
            return null;
        }

        /// <summary>
        /// Replaces the engine with a settings-only copy bound to this frame's captured file, then
        /// passes the same source engine to each registered clone, so every clone builds its own
        /// copy.
        /// </summary>
        internal void SetChromaEngine(ChromaEngine chroma)
        {
            if (theChromaEngine != null)
            {
                theChromaEngine.Dispose();
                theChromaEngine = null;
            }
            theChromaEngine = chroma.CreateSettingsOnlyCopy();
            this.theChromaEngine.SetImagePath(this.FullCapturedImagePath);
            foreach (AnimationFrame frame in cloneReferencesForWholeClipActions)
            {
                frame.SetChromaEngine(chroma);
            }
        }



        /// <summary>
        /// Clears registrations depth-first across the clone tree; after this, lock and chroma
        /// changes no longer cascade.
        /// </summary>
        public void ClearCloneRefrenceForWholeClipActions()
        {
            foreach (AnimationFrame f in this.cloneReferencesForWholeClipActions)
            {
                f.ClearCloneRefrenceForWholeClipActions();
            }
            cloneReferencesForWholeClipActions = new List<AnimationFrame>();
        }


        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
        }

        #region ChromaEngine methods
        /// <summary>
        /// Gets the number of colors in the chroma key list
        /// </summary>
        /// <returns>Gets the number of colors in the chroma key list</returns>
        internal ChromaKey[] GetChromaKeys()
        {
            if (theChromaEngine != null)
                return theChromaEngine.ChromaKeys;
            return null;
        }

        /// <summary>
        /// Removes the key on a worker, refreshes the full cache and preview and resets the
        /// thumbnail; onCompleteAction runs on the synchronization context captured at the call, so
        /// the caller's thread must have one. Without an engine nothing runs, not even the
        /// callback.
        /// </summary>
        internal void RemoveChromaKeyAsync(Guid keyID, Action onCompleteAction) 
        {
            if (theChromaEngine != null)
            {
                Task t = new Task(() =>
                    {
                        theChromaEngine.RemoveKey(keyID);
                        SetFullCapturedImageCache(theChromaEngine.GetImageCopy(), true);                        
                        projectReference.ResetThumbnailImage(this.ThumbnailID);
                    });
                t.ContinueWith(arg =>
                {
                    if (onCompleteAction != null) onCompleteAction();
                }, TaskScheduler.FromCurrentSynchronizationContext());
                t.Start();
            }
        }

        /// <summary>
        /// Reapplies chroma and refreshes the cache only when the engine reports a change;
        /// fastPreview skips preview recreation. The result is true whether or not anything
        /// changed.
        /// </summary>
        internal bool UpdateChromaKey(Guid keyID, int newTolerance, bool fastPreview)
        {
            bool changeMade = false;
            if (theChromaEngine != null)
            {
                changeMade = theChromaEngine.UpdateKey(keyID, newTolerance);
            }
            if (changeMade)
            {
                theChromaEngine.ApplyChroma();
                // update the image caches as well
                // copy to auvoid object disposes issues
                if (fastPreview)
                    SetFullCapturedImageCache(theChromaEngine.GetImageCopy(), false);
                else
                    SetFullCapturedImageCache(theChromaEngine.GetImageCopy(), true);
                
            }
            return true;
        }

        /// <summary>
        /// changeMade is set on the worker and read by the continuation, which runs after the task
        /// completes, on the caller's synchronization context.
        /// </summary>
        internal void UpdateChromaKeyAsync(Guid keyID, ZuColor col, bool preserve, Action<bool> actionAfter)
        {
            bool changeMade = false;
            Task t = new Task(()=>
                {
                    if ( theChromaEngine != null)
                    {
                        changeMade = theChromaEngine.UpdateKey(keyID, col, preserve);
                    }
                    if (changeMade)
                    {
                        this.theChromaEngine.ApplyChroma();
                        SetFullCapturedImageCache(this.theChromaEngine.GetImageCopy(), true);
                    }
                }
            );
            t.ContinueWith(arg => { if( actionAfter != null) actionAfter(changeMade); }, TaskScheduler.FromCurrentSynchronizationContext());
            t.Start();
        }

        /// <summary>
        /// Routes to the captured or drawing cache setter; other types are ignored.
        /// </summary>
        private void SetFullImageCache(ZuImage img, bool recreatePreview, Zu3DProject.ImageType imageType)
        {
            switch (imageType)
            {
                case Zu3DProject.ImageType.Captured:
                        SetFullCapturedImageCache(img, recreatePreview);
                    break;
                case Zu3DProject.ImageType.Drawing:
                        SetFullDrawingImageCache(img ,recreatePreview);
                    break;
            }
        }
        /// <summary>
        /// Replaces the cached full captured image and optionally recreates the preview image.
        /// </summary>
        /// <returns></returns>
        private void SetFullCapturedImageCache(ZuImage img, bool recreatePreview)
        {
            // Takes ownership of img and disposes the previous cache; if the lock is not obtained
            // within 50 ms the new image is not stored.
            if (Monitor.TryEnter(cachedCapFullImageLocker, 50))
            {
                try
                {
                    if (_cachedCapFullImage != null)
                    {
                        _cachedCapFullImage.Dispose();
                        _cachedCapFullImage = null;
                    }
                    _cachedCapFullImage = img;
                }
                finally
                {
                    Monitor.Exit(cachedCapFullImageLocker);
                }
            }
            // Video-source frames skip preview recreation, since their previews come from the
            // source.
            if (recreatePreview && !IsFromVideoSource)
            {
                this.RecreateCapturePreviewImage(projectReference.PreviewFrameSize);
                projectReference.ResetThumbnailImage(this.ThumbnailID);
            }
        }

        /// <summary>
        /// Takes ownership of img and disposes the old drawing cache. Preview recreation runs while
        /// this lock is held; RecreateCapturePreviewImage reads CachedDrawingFullImage, which
        /// re-enters the same lock on this thread.
        /// </summary>
        private void SetFullDrawingImageCache(ZuImage img, bool recreatePreview)
        {
            lock (cachedDrawingFullImageLocker)
            {
                if (_cachedDrawingFullImage != null)
                {
                    _cachedDrawingFullImage.Dispose();
                    _cachedDrawingFullImage = null;
                }
                _cachedDrawingFullImage = img;

                if (recreatePreview)
                {
                    this.RecreateCapturePreviewImage(projectReference.PreviewFrameSize);
                    projectReference.ResetThumbnailImage(this.ThumbnailID);
                }
            }
        }

        /// <summary>
        /// If the underlying frame information in this instance is generated from a video source this bollean is true. 
        /// otherwise it returns false. This is used when preview caching is disabled in the projectRefrence.
        /// </summary>
        public bool IsFromVideoSource { get { return LoadImageFromVideoSource != null; } }



        /// <summary>
        /// Takes ownership of img and disposes any previous preview.
        /// </summary>
        private void SetPreviewImageCache(ZuImage img)
        {
            lock (cachedCapPreviewImageLocker)
            {
                if (_cachedCapPreviewImage != null) _cachedCapPreviewImage.Dispose();
                _cachedCapPreviewImage = img;
            }
        }

        /// <summary>
        /// Gets a bool indicating if the frame is in fast chroma editing mode
        /// </summary>
        public bool InFastChromaMode
        {
            get { return theChromaEngine != null && theChromaEngine.InFastPreviewMode; }
        }

        /// <summary>
        /// Puts the chroma engine into a state where preview imges from the chroma key are shown immedialtely after a change in the keys tolerance is not interpolated. 
        /// </summary>
        internal void InitFastChromaMode()
        {
            // The engine is created lazily, the same way the other chroma entry points do it.
            if (this.theChromaEngine == null)
                this.theChromaEngine = new ChromaEngine(this, true);
            this.theChromaEngine.InitFastPreviewMode();
        }

        /// <summary>
        /// Exits the fast chroma mode. Difference is that the image will be chrome-interpolated agian.
        /// </summary>
        internal void EndFastChromaModeAsync(Action actionAfter)
        {
            // Order matters: the fast preview is dropped and the keys reapplied before caching,
            // and the project is asked to make the captured image unique before the engine writes
            // to disk. actionAfter runs on the caller's context; without an engine nothing runs.
            if (this.theChromaEngine != null)
            {
                Task t = new Task(() =>
                {
                    theChromaEngine.DisposeFastPreview();
                    theChromaEngine.ApplyChroma();
                    SetFullCapturedImageCache(this.theChromaEngine.GetImageCopy(), true);
                    projectReference.EnsureFrameImageIsUnique(Zu3DProject.ImageType.Captured, this);
                    theChromaEngine.SaveImageToDisk();
                });
                t.ContinueWith(arg => { if (actionAfter != null) actionAfter(); }, TaskScheduler.FromCurrentSynchronizationContext());
                t.Start();
            }
        }


        /// <summary>
        /// Convinience method that automaticaly sets up the chromaengine into a state whhere the image gets chroma images matically and is displayed on the screen it up to the
        /// user of the call that they are done editing. after that the Editvideo frame -> StopDrawing has to be called to ensure that the new chroma image is saved
        /// </summary>
        public void AutoChromaAsync(Action completeAction)
        {
            // Uniqueness is settled on the calling thread before the worker changes the image.
            projectReference.EnsureCapturedFrameImageIsUnique(this);
            Task t = new Task(()=>
                {
                    if (this.theChromaEngine == null)
                        this.theChromaEngine = new ChromaEngine(this, true);
                    this.theChromaEngine.AutoChroma(true);

                    // The engine's result becomes the full cache in thread-safe mode, and it stays
                    // in that mode until the continuation leaves it on the caller's context.
                    if (Monitor.TryEnter(cachedCapFullImageLocker, 50))
                    {
                        try
                        {
                            if (this._cachedCapFullImage != null)
                                this._cachedCapFullImage = null;
                            this._cachedCapFullImage = this.theChromaEngine.GetImageCopy();
                            _cachedCapFullImage.EnterWindowsThreadSafeMode();
                        }
                        finally
                        {
                            Monitor.Exit(cachedCapFullImageLocker);
                        }
                    }
                    ZuImage fullImg = CachedCapFullImage;
                    fullImg.EnterWindowsThreadSafeMode();
                    SaveImageInfo msg = new SaveImageInfo(fullImg, this.PreviewCaptureImagePath, this.FullCapturedImagePath, 
                        projectReference.PreviewFrameSize, projectReference.CaptureFrameSize);
                    Task t2 = new Task(this.SaveImage, msg);
                }
            );
            // Runs on the caller's context: leaves thread-safe mode, rebuilds the preview from the
            // new image and calls completeAction.
            t.ContinueWith(tt=>
                { 
                    this._cachedCapFullImage.ExitWindowsThreadSafeMode();
                    this.RecreateCapturePreviewImage(this.projectReference.TheInterfaceSettings.PreviewFrameSize);
                    if (completeAction != null) completeAction();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            t.Start();
        }

        /// <summary>
        /// same as function above but synchronis
        /// </summary>
        public void AutoChroma(bool method2)
        {
            // Synchronous counterpart: the chroma result replaces the full cache (waiting up to 50
            // ms for the lock), and the preview is rebuilt from it at the end.
            if (this.theChromaEngine == null)
                this.theChromaEngine = new ChromaEngine(this, true);
            this.theChromaEngine.AutoChroma(method2);

            if (Monitor.TryEnter(cachedCapFullImageLocker,50))
            {
                try
                {
                    if (this._cachedCapFullImage != null)
                        this._cachedCapFullImage = null;
                    this._cachedCapFullImage = this.theChromaEngine.GetImageCopy();
                }
                finally
                {
                    Monitor.Exit(cachedCapFullImageLocker);
                }
            }
            SaveImageInfo msg = new SaveImageInfo(this.CachedCapFullImage, 
                this.PreviewCaptureImagePath, this.FullCapturedImagePath, 
                projectReference.PreviewFrameSize, projectReference.CaptureFrameSize);
            Task t = new Task(this.SaveImage, msg);
            t.ContinueWith(argt =>
                {}
            );
            
            RecreateCapturePreviewImage(projectReference.TheInterfaceSettings.PreviewFrameSize);
        }


        /// <summary>
        /// The key is added on the calling thread; only applying it runs on the worker.
        /// actionAfterApplied is called without a null check, so it must be supplied, and it runs
        /// on the caller's synchronization context.
        /// </summary>
        internal void AddChromaKeyAsync(ZuColor col, bool preserve, Action actionAfterApplied)
        {
            if (theChromaEngine == null)
                theChromaEngine = new ChromaEngine(this, true);
            theChromaEngine.AddKey(col, preserve);
            Task t = new Task(() => { theChromaEngine.ApplyChroma(); SetFullCapturedImageCache(theChromaEngine.GetImageCopy(), true); });
            t.ContinueWith(arg => { actionAfterApplied(); }, TaskScheduler.FromCurrentSynchronizationContext());
            t.Start();
        }
        #endregion


        #region BrushEditImage methods
        /// <summary>
        /// Editor for the drawing overlay, created by initDrawingLayer or enableDrawingLayer.
        /// </summary>
        private DrawingLayer theDrawingLayer = null;

        public bool DrawingWithBrush { get { return drawingWithBrush; } }
        /// <summary>
        /// Set by InitForPotentialDrawing and StartDrawingWithBrush; decides whether
        /// ActiveDrawingImage, DrawWithBrush and StopDrawing act on the drawing layer or the chroma
        /// engine.
        /// </summary>
        Zu3DProject.ImageType currentImageEditMode;
        // while we are drawing with the brush the user can switch between the chroma and the brush
        private bool drawingWithBrush = false;
        /// <summary>
        /// Last point drawn, in image coordinates; (-99,-99) marks that no stroke has started, and
        /// any point with a coordinate at or below 0 is treated the same way.
        /// </summary>
        private PointF lastDrawnPoint;

        /// <summary>
        /// Gives the frame a drawing ID if it lacks one, creates the layer, loads its images when
        /// they are not valid yet (passing true when the ID was just assigned), adapts the aspect
        /// ratio in intended-non-conformed mode and refreshes the drawing cache.
        /// </summary>
        void initDrawingLayer()
        {
            bool isSaved = false;
            if (drawingImageID == -1)
            {
                this.drawingImageID = frameID;
                isSaved = false;
            }
            else
                isSaved = true;


            if (theDrawingLayer == null)
                theDrawingLayer = new DrawingLayer(this);

            // at this point we can assume that we have an image that is loaded so we dont need to check for Image-ID
            if (!theDrawingLayer.HasValidImage)
            {
                theDrawingLayer.LoadImagesFromDisk(!isSaved);
                // In this mode a loaded drawing whose ratio differs from the project frame ratio
                // is rebuilt at the project ratio.
                if (projectReference.TheInterfaceSettings.NonConformingImagesMode == ZuImageTools.ResizeImageMode.IntendedNonConformedImage)
                     if(theDrawingLayer.AspectRatio != projectReference.TheInterfaceSettings.ProjectFrameRatio)
                        theDrawingLayer.RecreateImageWithNewAspectRatio(projectReference.TheInterfaceSettings.ProjectFrameRatio);
            }
                
            updateDrawingImageCache();            
        }       

        /// <summary>
        /// Like initDrawingLayer, but only assigns the ID and creates the layer, without loading or
        /// caching.
        /// </summary>
        internal void enableDrawingLayer()
        {
            if (drawingImageID == -1)
            {
                this.drawingImageID = frameID;
            }
            if (theDrawingLayer == null)
                theDrawingLayer = new DrawingLayer(this);
        }




    /// <summary>
    /// Rebuilds an existing layer at the project's current frame ratio; does nothing without a
    /// layer.
    /// </summary>
    internal void UpdateDrawingLayerAspectRatio()
    {
        if (theDrawingLayer != null)
            theDrawingLayer.RecreateImageWithNewAspectRatio(projectReference.TheInterfaceSettings.ProjectFrameRatio);
    }

        // make sure that the chroma engine is initialized. Pull the image data if it is not done already
        void initChromaEngine()
        {
         // Creates the engine when needed and loads its images from disk when it has none.
         if (theChromaEngine == null)
                this.theChromaEngine = new ChromaEngine(this, true);
            if (theChromaEngine.HasValidImage == false)
                theChromaEngine.LoadImagesFromDisk(false);
        }

        /// <summary>
        /// This function is called when the elements on screen are set to be disabled for drawing and we are switching between modes on the fly.
        /// After this call we can re-call set-image and it will pull the image from cache it. until the next time the element rests from drawing again 
        /// when it should be called again or called Stop during a drawing procedure
        /// </summary>
        internal void InitForPotentialDrawing(Zu3DProject.ImageType editMode)
        {
            // Later edits read currentImageEditMode, so this call has to come before them.
            this.currentImageEditMode = editMode;
            switch (editMode)
            {
                case Zu3DProject.ImageType.Drawing:
                    initDrawingLayer();
                    break;
                case Zu3DProject.ImageType.Captured:
                    if (theChromaEngine == null)
                        this.theChromaEngine = new ChromaEngine(this, true);
                    if (theChromaEngine.HasValidImage == false)
                        theChromaEngine.LoadImagesFromDisk(false);
                    break;
            }
        }

        internal bool DrawingShape
        {
            get
            {
                // False when no drawing layer exists.
                bool ret = false;
                if (theDrawingLayer != null)
                    ret = theDrawingLayer.DrawingShape;
                return ret;
            }
            set
            {
                if (theDrawingLayer != null)
                    theDrawingLayer.DrawingShape = false;
            }
        }

        internal void DrawShapeOutline(BrataTiaContext g, SizeF frmeSize)
        {
            if (theDrawingLayer != null)
            {
                // The path is stroked as the layer returns it; no display transform is applied
                // here.
                ZuPath p = theDrawingLayer.GetShapePath();

                // stroke the path with a contrasting colo wo that the path is visible
                g.StrokePath(ZuColor.White, 1.5, p);
            }
        }


        /// <summary>
        /// Image being edited in the current mode, or null when that mode's editor has not been
        /// created.
        /// </summary>
        public ZuImage ActiveDrawingImage
        {
            get
            {
                switch (currentImageEditMode)
                {
                    case Zu3DProject.ImageType.Drawing:
                        if (theDrawingLayer != null)
                            return theDrawingLayer.ActiveImage;
                        break;
                    case Zu3DProject.ImageType.Captured:
                        if (theChromaEngine != null)
                            return theChromaEngine.ActiveImage;
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// Sets up the frame to be ready to receive brush drawings.
        /// </summary>
        /// <param name="brush">The brush to use</param>
        /// <param name="mode">Weather to draw on the chroma keyed image or on the actual drawing itself</param>
        internal void StartDrawingWithBrush(ZuBrush brush, Zu3DProject.ImageType mode)
        {
            // The brush is not stored here; DrawWithBrush receives it on each call.
            currentImageEditMode = mode;
            switch (mode)
            {
                case Zu3DProject.ImageType.Drawing:
                    initDrawingLayer();
                    theDrawingLayer.StartDrawingWithBrush();
                    break;
                case Zu3DProject.ImageType.Captured:
                    if (theChromaEngine == null)
                        this.theChromaEngine = new ChromaEngine(this, true);
                    if (theChromaEngine.HasValidImage == false)
                        theChromaEngine.LoadImagesFromDisk(false);
                    theChromaEngine.StartDrawingWithBrush();
                    break;
            }
            // drawingWithBrush switches GetTransformedCapturedImage to low quality and turns off
            // its render reuse until StopDrawing; the sentinel point makes the next DrawWithBrush
            // stamp a single dab.
            drawingWithBrush = true;
            lastDrawnPoint = new PointF(-99, -99);
        }

        /// <summary>
        /// stops the current drawing. Should be called before a call to save or screen redraw
        /// </summary>
        internal void StopDrawing()
        {
            // Cleared first so renders from here on use high quality; the project is asked to make
            // the edited image unique before anything is saved.
            drawingWithBrush = false;
            projectReference.EnsureFrameImageIsUnique(currentImageEditMode, this);
            
            switch (currentImageEditMode)
            {
                case Zu3DProject.ImageType.Captured:
                    
                    // The full cache is replaced with the engine's copy (waiting up to 50 ms for
                    // the lock), then the engine finishes the stroke and writes its file.
                    if (Monitor.TryEnter(cachedCapFullImageLocker,50))
                    {
                        try
                        {
                            if (this._cachedCapFullImage != null)
                            {
                                this._cachedCapFullImage.Dispose();
                                this._cachedCapFullImage = null;
                            }
                            this._cachedCapFullImage = this.theChromaEngine.GetImageCopy();
                        }
                        finally
                        {
                            Monitor.Exit(cachedCapFullImageLocker);
                        }
                    }
                    if (this.theChromaEngine != null)
                    {
                        this.theChromaEngine.StopDrawing();
                        this.theChromaEngine.SaveImageToDisk();
                    }
                    break;
                case Zu3DProject.ImageType.Drawing:
                    updateDrawingImageCache();
                    if (theDrawingLayer != null)
                    {
                        this.theDrawingLayer.StopDrawing();
                        this.theDrawingLayer.SaveImageToDisk();
                    }
                    break;
            }
            // The preview size comes from the static project instance, not from projectReference.
            RecreateCapturePreviewImage(Zu3DProject.theProject.PreviewFrameSize);
            projectReference.ResetThumbnailImage(ThumbnailID);
            
        }

        /// <summary>
        /// Starts drawing a shape on the current layer - call UpdateDrawingShape for each list location
        /// </summary>
        /// <param name="untransformedloc">Display location</param>
        /// <param name="shape">Shape value</param>
        internal void StartDrawingShape(PointF untransformedloc, Zu3DProject.DrawingShapes shape)
        {
            // The display point is mapped into image space and truncated to whole pixels before
            // the shape starts.
            double sT;
            PointF inImg = this.TransformDisplayPointToImage(untransformedloc, out sT);
            initDrawingLayer();
            theDrawingLayer.StartDrawingShape(new PointF((int)inImg.X, (int)inImg.Y), shape);
        }

        internal void UpdateDrawingShape(PointF untransformedloc)
        {
            double sT;
            PointF inImg = this.TransformDisplayPointToImage(untransformedloc, out sT);
            initDrawingLayer();
            theDrawingLayer.UpdateDrawingShape(inImg);
        }

        internal void StopDrawingShape(PointF unTransformedLoc, double lineWidth, ZuColor strokeColor, ZuColor fillColor, DrawingLayer.ShapeFillMode fillmode)
        {
            // Without a layer there is no shape to finish. After finishing, the order is cache,
            // uniqueness, preview, thumbnail and then the layer's file write.
            if (theDrawingLayer == null)
                return;
            double sT;
            PointF inImg = this.TransformDisplayPointToImage(unTransformedLoc, out sT);
            theDrawingLayer.StopDrawingShape(inImg, lineWidth, strokeColor, fillColor, fillmode);
            updateDrawingImageCache();
            projectReference.EnsureDrawingFrameImageIsUnique(this);
            RecreateCapturePreviewImage(Zu3DProject.theProject.PreviewFrameSize);
            projectReference.ResetThumbnailImage(ThumbnailID);
            this.theDrawingLayer.SaveImageToDisk();

        }

        /// <summary>
        /// Flood fills a preselected layer
        /// </summary>
        /// <param name="unTransformedLocation">Location of the selection</param>
        /// <param name="fillcolor">The color to fill the flood region with</param>
        /// <param name="thres">Tolerance of the floodfill</param>
        internal void FillDrawingLayer(PointF unTransformedLocation, ZuColor fillcolor, byte thres)
        {
            // The fill point is truncated to whole pixels and thres sets the flood tolerance;
            // uniqueness and the disk write come before the cache copy and preview rebuild.
            initDrawingLayer();
            double sT;
            PointF inImg = this.TransformDisplayPointToImage(unTransformedLocation, out sT);
            this.theDrawingLayer.Fill(fillcolor, new Point((int)inImg.X, (int)inImg.Y), thres);
            projectReference.EnsureDrawingFrameImageIsUnique(this);
            this.theDrawingLayer.SaveImageToDisk();
            this.SetFullImageCache(this.theDrawingLayer.GetImageCopy(), true, Zu3DProject.ImageType.Drawing);
        }

        /// <summary>
        /// Returns a point that corresponds to the same point on screen but on the underlying raw image
        /// </summary>
        /// <param name="unTransformedLocation"></param>
        /// <param name="scaleTrans"></param>
        /// <returns></returns>
        internal PointF TransformDisplayPointToImage(PointF unTransformedLocation, out double scaleTrans)
        {
            // Undoes the display transform and then the scale matrix, and reports in scaleTrans
            // the product of the inverse X scales, or 1 when that is 0. With an identity scale
            // matrix and imageTransforms scaling by 2, display point (200,100) maps to (100,50)
            // with scaleTrans 0.5.
            scaleTrans = 1.0;
            ZuMatrix _finalTransform = new ZuMatrix();
            if (imageTransforms == null)
                imageTransforms = new ZuMatrix();
            ZuMatrix invTransform = this.imageTransforms.Invert();
            scaleTrans = invTransform.Xscale;
            if (scaleTrans == 0) scaleTrans = 1.0;
            _finalTransform.Multiply(invTransform);

            // Before any non-preview render has set capturedImagScaleMatrix, the point comes back
            // unchanged, although scaleTrans already holds the inverse transform's X scale.
            if (capturedImagScaleMatrix == null) return unTransformedLocation;
            ZuMatrix invScale = capturedImagScaleMatrix.Invert();
            _finalTransform.Multiply(invScale);

            scaleTrans = invScale.Xscale * invTransform.Xscale;
            PointF retPoint = _finalTransform.TransformPoint(unTransformedLocation);
            if (scaleTrans == 0) scaleTrans = 1.0;
            return retPoint;
        }

        /// <summary>
        /// Same inversion for a path, applied to a Copy of the input; while the scale matrix is
        /// unset the input path itself is returned, and a null path yields null.
        /// </summary>
        internal ZuPath TransformDisplayPathToImage(ZuPath unTransformedPath)
        {
            ZuMatrix _finalTransform = new ZuMatrix();
            if (imageTransforms == null)
                imageTransforms = new ZuMatrix();
            ZuMatrix invTransform = this.imageTransforms.Invert();
            _finalTransform.Multiply(invTransform);

            if (capturedImagScaleMatrix == null) return unTransformedPath;
            ZuMatrix invScale = capturedImagScaleMatrix.Invert();
            _finalTransform.Multiply(invScale);

            if (unTransformedPath == null) return null;
            ZuPath retPath = unTransformedPath.Copy();
            retPath.Transform(_finalTransform);

            return retPath;
        }

        /// <summary>
        /// Forward direction: scale, then display transform, each skipped when null; a null path
        /// gives null.
        /// </summary>
        internal ZuPath TransformImagePathToDisplay(ZuPath p)
        {
            ZuMatrix finalTransform = new ZuMatrix();

            if (this.capturedImagScaleMatrix != null)
                finalTransform.Multiply(this.capturedImagScaleMatrix);

            if (this.imageTransforms != null)
                finalTransform.Multiply(this.imageTransforms);

            ZuPath retP = null;

            if (p != null)
            { 
            retP = p.Copy();
            retP.Transform(finalTransform);
            }

            return retP;
        }

        /// <summary>
        /// Draws a line forward to the point at the specified location. If no line 
        /// </summary>
        /// <param name="brush">Draws a line between the last point drawn and the</param>
        /// <param name="displayScale"></param>
        /// <param name="unTransformedLocation"></param>
        internal PointF DrawWithBrush(ZuBrush brush, double displayScale,PointF unTransformedLocation)
        {
            // A null brush draws nothing and returns PointF.Empty.
            if (brush == null) return PointF.Empty;
            double sT;
            PointF inImagePointer = this.TransformDisplayPointToImage(unTransformedLocation, out sT);
            double brushScale = sT;
            // The brush is scaled by sT, the inverse of the display scale; at 2x display zoom sT
            // is 0.5.
            brush.SetBrushScale(brushScale);
            switch (currentImageEditMode)
            {
                case Zu3DProject.ImageType.Captured:
                    this.initChromaEngine();
                    // Draws a line from the previous point when one exists, otherwise stamps a
                    // single dab.
                    if (this.lastDrawnPoint.X > 0 && lastDrawnPoint.Y > 0)
                        this.theChromaEngine.DrawLine(brush, lastDrawnPoint, inImagePointer);
                    else
                        this.theChromaEngine.DrawBrush(brush, inImagePointer);
                    lastDrawnPoint = inImagePointer;
                    break;
                case Zu3DProject.ImageType.Drawing:
                    // In Drawing mode theDrawingLayer is used without initialization, so
                    // StartDrawingWithBrush or InitForPotentialDrawing must have run first.
                    if (lastDrawnPoint.X > 0 && lastDrawnPoint.Y > 0)
                        this.theDrawingLayer.DrawLine(brush, lastDrawnPoint, inImagePointer);
                    else
                        this.theDrawingLayer.DrawBrush(brush, inImagePointer);
                    lastDrawnPoint = inImagePointer;
                    break;
            }
            return inImagePointer;

        }

        /// <summary>
        /// Replaces the drawing cache with a fresh copy from the layer, which must exist;
        /// GC.Collect runs after the old image is released.
        /// </summary>
        private void updateDrawingImageCache()
        {
            lock (cachedDrawingFullImageLocker)
            {
                if (_cachedDrawingFullImage != null)
                {
                    _cachedDrawingFullImage.Dispose();
                    _cachedDrawingFullImage = null;
                    GC.Collect();
                }
                _cachedDrawingFullImage = theDrawingLayer.GetImageCopy();
            }
        }
        #endregion

        #region selectionMethods
        private object selectImgLocker = new object();
        /// <summary>
        /// Image cut or copied by the user and owned by this frame; selectionImageType records
        /// which editor it came from.
        /// </summary>
        private ZuImage selectionImage;
        private Zu3DProject.ImageType selectionImageType;
        /// <summary>
        /// Pre-rotation copy that goes with the current selection, guarded by preRotImagLocker.
        /// </summary>
        private ZuImage preRotImag;

        /// <summary>
        /// Returns a frozen clone the caller owns, or null when no valid selection exists.
        /// </summary>
        public ZuImage SelectionImage
        {
            get 
            {
                ZuImage retimg=null;
                lock (selectImgLocker)
                {
                    if (selectionImage != null && selectionImage.isValid)
                    {
                        retimg = selectionImage.FrozenClone();
                    }
                }
                return retimg;
            }
        }

        public Zu3DProject.ImageType SelectionType { get { return selectionImageType; } }

        public ZuImage PreRotImage { get {
            ZuImage retImg = null;
            lock (preRotImagLocker)
            {
                if (preRotImag != null)
                    retImg = preRotImag.FrozenClone();
            }
            return retImg;
        } }

        /// <summary>
        /// Sets the image that is used as a user selection. set the 
        /// </summary>
        /// <param name="img"></param>
        public void UpdateSelectionImage(ZuImage img)
        {
            // Keeps the current selection type.
            SetSelectionImage(img, this.selectionImageType);
        }
        internal void SetSelectionImage(ZuImage img, Zu3DProject.ImageType selType)
        {
            // Setting the same instance again is ignored, since it would otherwise be disposed and
            // then stored; otherwise the frame takes ownership of img and disposes the previous
            // selection.
            if (img == selectionImage) return;
            lock (this.selectImgLocker)
            {
                if (selectionImage != null)
                    selectionImage.Dispose();

                this.selectionImage = img;
            }
            this.selectionImageType = selType;
        }

        /// <summary>
        /// Writes the editor's image to disk only when the engine or layer holds a valid image,
        /// after the project ensures the image is unique; the async flag applies to the chroma
        /// engine only.
        /// </summary>
        internal void CommitImageChanges(Zu3DProject.ImageType selType, bool async)
        {
            switch (selType)
            {
                case Zu3DProject.ImageType.Captured:
                    if (this.theChromaEngine != null && this.theChromaEngine.HasValidImage == true)
                    {
                        projectReference.EnsureCapturedFrameImageIsUnique(this);
                        this.theChromaEngine.SaveImageToDisk(async);
                    }
                    break;
                case Zu3DProject.ImageType.Drawing:
                    if (this.theDrawingLayer != null && this.theDrawingLayer.HasValidImage == true)
                    {
                        projectReference.EnsureDrawingFrameImageIsUnique(this);
                        this.theDrawingLayer.SaveImageToDisk();
                    }
                    break;
            }
        }

        /// <summary>
        /// The path is mapped into image coordinates and cut from the editor; committing to disk is
        /// optional and async. The cut piece becomes the selection and the remaining image
        /// refreshes the cache and preview.
        /// </summary>
        internal void CutSelection(ZuPath unTransformedPath, Zu3DProject.ImageType selType, bool commitToDisk)
        {
            ZuPath inImagePath = this.TransformDisplayPathToImage(unTransformedPath);
            ZuImageEditorBase frame = getEditLayer(selType);
            ZuImage selectedImage = frame.CutSelection(inImagePath);
            if (commitToDisk)
                CommitImageChanges(selType, true);
            this.SetSelectionImage(selectedImage, selType);
            this.SetFullImageCache(frame.GetImageCopy(), true, selType);
        }

        /// <summary>
        /// Creates and loads the editor lazily; returns null for other types.
        /// </summary>
        private ZuImageEditorBase getEditLayer(Zu3DProject.ImageType selType)
        {
            ZuImageEditorBase frame = null;
            switch (selType)
            {
                case Zu3DProject.ImageType.Drawing:
                    initDrawingLayer();
                    frame = theDrawingLayer;
                    break;
                case Zu3DProject.ImageType.Captured:
                    this.initChromaEngine();
                    frame = theChromaEngine;
                    break;
            }
            return frame;
        }

        internal ZuImage CopySelection(ZuPath unTransformedPath, Zu3DProject.ImageType selType)
        {
            // Copies without changing the edited image or any cache.
            ZuPath inImagePath = this.TransformDisplayPathToImage(unTransformedPath);
            return getEditLayer(selType).CopySelection(inImagePath);
        }

        internal ZuPath MagicWandSelect(PointF p, byte tolerance, Zu3DProject.ImageType selType)
        {
            double sT;
            p = this.TransformDisplayPointToImage(p, out sT);

            // PointF.IsEmpty is true at (0,0), so a click that maps exactly onto the image origin
            // returns null instead of a selection.
            if (p.IsEmpty)
                return null;

            ZuPath newPath = getEditLayer(selType).MagicWandSelect(new Point((int)p.X, (int)p.Y), tolerance);
            // The wand works in image pixels; the resulting path is mapped back to display
            // coordinates for the caller.
            newPath = TransformImagePathToDisplay(newPath);

            return newPath;
        }


        private object preRotImagLocker = new object();
        /// <summary>
        ///  The pre-rotated image that is associated witht the current selection
        /// </summary>
        public void SetPreRotImag(ZuImage img)
        {
            // Takes ownership of img and disposes the earlier pre-rotation image.
            lock (preRotImagLocker)
            {
                if (preRotImag != null) preRotImag.Dispose();
                preRotImag = img;
            }
        }

        public void ClearPreRotImag()
        {
            if (preRotImag != null) preRotImag.Dispose();
            preRotImag = null;
        }
        /// <summary>
        /// Indication if the frame has a selection image
        /// </summary>
        public bool HasSelectionImage { get { return selectionImage != null; } }

        /// <summary>
        /// Clears the selection image from this frame. Use this when you done using the selection method and you 
        /// </summary>
        public void ClearSelectionImage()
        {
            // Disposes the selection, so any reference still held elsewhere becomes unusable.
            if (selectionImage != null)
                selectionImage.Dispose();
            selectionImage = null;
        }



        /// <summary>
        /// Merges the selection back into the chosen editor at the original path with the user's
        /// transformations, then refreshes caches and saves synchronously; with disposeImage false
        /// the selection reference is only dropped, not disposed.
        /// </summary>
        public void CommitSelection(ZuPath originalSelectionPath, ZuMatrix userTransformations, bool disposeImage, Zu3DProject.ImageType imgType)
        {
            ZuImageEditorBase frame = null;
            if (selectionImage != null)
            {
                frame = this.getEditLayer(imgType);
                if (frame != null)
                {
                    ZuPath inImagePath = this.TransformDisplayPathToImage(originalSelectionPath);
                    // SelectionImage hands the editor a frozen clone, so the stored selection
                    // itself is not given away here.
                    frame.CommitSelection(this.SelectionImage, inImagePath, userTransformations, false);
                    if (disposeImage)
                        ClearSelectionImage();
                    else
                        this.selectionImage = null;
                    this.SetFullImageCache(frame.GetImageCopy(), true, this.selectionImageType);
                    this.CommitImageChanges(imgType, false);
                    
                }
            }
        }

        internal void OverlayDrawingLayer(AnimationFrame fromFrame)
        {
            // Nothing happens when the source has no drawing; both layers are initialized, so a
            // drawing that exists only on disk is loaded before it is copied.
            if (!fromFrame.HasDrawingImage)
                return;

            this.initDrawingLayer();
            fromFrame.initDrawingLayer();

            ZuImage img = fromFrame.theDrawingLayer.GetImageCopy();
            if (img != null)
            {
                // The overlay uses the project's resize mode; the result refreshes the cache and
                // preview and is written to disk synchronously.
                theDrawingLayer.OverlayImage(img, projectReference.ImageResizeMode);
                this.SetFullImageCache(theDrawingLayer.GetImageCopy(), true, Zu3DProject.ImageType.Drawing);
                this.CommitImageChanges(Zu3DProject.ImageType.Drawing, false);
            }
        }
        #endregion
	}
}
