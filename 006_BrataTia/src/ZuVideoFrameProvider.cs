/*
 * Serves video frames by index from a source file on disk, at a chosen extraction frame rate and
 * playback speed. Two private ActualReader instances, one for preview and one for production, each
 * wrap a decoder on a file path. The current VideoMode picks which reader answers seeks, reads and
 * setup calls, and preview reads fall back to the production reader while the preview asset is not
 * ready. Conversions run through ZuVCWrapper, and their completion handlers swap paths and
 * readers, so production reader access goes through lockerProductionReader. Only the JsonProperty
 * fields are serialized, so after loading, UpdatePathToVideoFile or Setup must run before any
 * frame can be read.
 */
using AForge.Video.FFMPEG;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Threading;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuVideoFrameProvider : ZuAbstractMediaSplitter
    {
        /// <summary>
        /// UpdatePathToVideoFile sets both paths to the same source file. They diverge only when a
        /// conversion finishes: the preview path then points at the temporary preview file, and the
        /// full path at the converted ".cov.mp4" file.
        /// </summary>
        private string previewAssetPath, fullAssetPath;
        [JsonProperty]
        private int extrationDoubleFrameRate;
        [JsonProperty]
        private double frameRate;
        /// <summary>
        /// Assigning recomputes the doubled rate, clears the cached frame count and reads
        /// NumberOfFrames at once, so the count is recalculated for the new rate. If no reader can
        /// count yet, the count stays 0 and is retried on the next read.
        /// </summary>
        public double FrameRate
        {
            get { return frameRate; }
            set
            {
                frameRate = value;
                extrationDoubleFrameRate = (int)(value * 2);
                numFrames = 0;
                var n = NumberOfFrames;
            }
        }
        [JsonProperty]
        private string videoFilename;
        [JsonProperty]
        private double speedAdjust=1;
        /// <summary>
        /// UpdatePathToVideoFile rebuilds these readers; they are not serialized, so they are null
        /// on a freshly deserialized instance.
        /// </summary>
        private ActualReader previewReader,productionReader;
        /// <summary>
        /// Guards productionReader, which the full-conversion completion handler disposes and
        /// replaces. Every use of the production reader in this class takes this lock, while
        /// previewReader is used without one.
        /// </summary>
        private object lockerProductionReader=new object();
        [JsonProperty]
        private bool previewCreated;
        /// <summary>
        /// Output sizes handed to the readers; a reader applies a size only when its decoder is
        /// next opened by Init.
        /// </summary>
        private Size previewOutSize, productionOutSize;
        // Playback (per frame and in real time) reads preview frames.
        public enum VideoMode { Preview, Production, NormalMO = Preview, Realtime = Preview };
        /// <summary>
        /// Defaults to Preview, the enum's first member. NormalMO and Realtime have the same value,
        /// so the switches below send them to the Preview branch.
        /// </summary>
        private VideoMode videoMode;
        private string fullPath="";
        /// <summary>
        /// Cached frame count in extraction-rate frames; 0 means not yet known, and NumberOfFrames
        /// keeps retrying until a reader returns a nonzero count.
        /// </summary>
        [JsonProperty]
        private int numFrames=0;
        /// <summary>
        /// Conversions in progress, kept so CancelConversion can reach them; each completion
        /// handler removes its own wrapper.
        /// </summary>
        private List<ZuVCWrapper.ZuVCWrapper> runningWrappers = new List<ZuVCWrapper.ZuVCWrapper>();
        /// <summary>
        /// Largest forward gap, in source frames, that a reader decodes through instead of seeking.
        /// </summary>
        private const int SKIPAMOUNT = 20;
        public ZuVideoFrameProvider() : base()
        {
        }
        /// <summary>
        /// Copies the playback settings and builds fresh readers from the directory of the current
        /// full asset path, so the copy shares no decoder with this instance. The frame rate
        /// arrives through UpdatePathToVideoFile, and previewCreated is not carried over. It needs
        /// fullAssetPath already set.
        /// </summary>
        public ZuVideoFrameProvider CreateCopy()
        {
            var copy = new ZuVideoFrameProvider();
            var vidFilename = videoFilename;
            var path = Path.GetDirectoryName(fullAssetPath);
            copy.videoFilename = vidFilename;
            copy.speedAdjust = speedAdjust;
            copy.videoMode = videoMode;
            copy.numFrames = numFrames;
            copy.previewOutSize  = previewOutSize;
            copy.productionOutSize = productionOutSize;
            
            copy.UpdatePathToVideoFile(path, frameRate);
            return copy;
        }
        /// <summary>
        /// Copies src over dest, creating the destination folder first. Whenever anything throws,
        /// it waits 5 ms and retries, for at most 100 attempts (about half a second of waiting),
        /// then gives up without throwing. A missing source counts as success and copies nothing.
        /// </summary>
        public static void TolerantFileCopy(string src, string dest)
        {
			int tolerance = 0;
			bool exceptionRaised = false;
			do
			{
				try
				{
					string destFolder = Path.GetDirectoryName(dest);
					if ( !Directory.Exists(destFolder) )
						Directory.CreateDirectory(destFolder);

					if ( File.Exists(src) )
						File.Copy(src, dest, true);
					 exceptionRaised = false;

				}
				catch ( Exception )
				{
					exceptionRaised = true;
					System.Threading.Thread.Sleep(5);
				}
				tolerance += 1;
			} while ( exceptionRaised && tolerance<100 );
		}
        public event EventHandler PreviewCreationStarted;
        public override event EventHandler PreviewCreationFinished;
        public override event EventHandler<System.ComponentModel.ProgressChangedEventArgs> PreviewCreationProgressChanged;

        public override event EventHandler ProductionConversionStarted;
        public override event EventHandler ProductionConversionFinished;
        public override event EventHandler<System.ComponentModel.ProgressChangedEventArgs> ProductionConversionProgressChanged;
        public bool PreviewCreated { get { return previewCreated; } }

        public Size PreviewOutSize
        {
            get { return previewOutSize; }
            set {
                // The live reader stores the new size but applies it only when its decoder is
                // reopened.
                previewOutSize = value;
                if(previewReader!=null)
                    previewReader.SetOutputSize(previewOutSize);
            }
        }
        public Size ProductionOutSize
        {
            get { return productionOutSize; }
            set
            {
                productionOutSize = value;
                if (productionReader != null)
                    productionReader.SetOutputSize(productionOutSize);
            }
        }
        /// <summary>
        /// Keeps only the preview output size and points both readers at the file. When the file
        /// exists, it opens the preview decoder and raises PreviewCreationFinished synchronously;
        /// no conversion starts here. The event fires before previewCreated is set, so handlers
        /// that read PreviewCreated during it still see the previous value.
        /// </summary>
        public override void Setup(string pathToProjectVideoFolder, string vidFilename, double frRate, Size outputSize)
        {
               previewOutSize = outputSize;
               videoFilename = vidFilename;
               UpdatePathToVideoFile(pathToProjectVideoFolder, frRate);
               
               
                // previewAssetPath equals the source path at this point, so this checks that the
                // source video exists.
                if (File.Exists(previewAssetPath))
                {
                    previewReader.SetupAsset(extrationDoubleFrameRate);
                    if (PreviewCreationFinished != null)
                        PreviewCreationFinished(this, null);
                    previewCreated = true;

                }
        }

        /// <summary>
        /// With beginOptimize false this only sets the path. Otherwise a source whose extension is
        /// not exactly ".apng" (compared case-sensitively) gets a preview conversion. When that
        /// completes and the preview file exists, the preview reader is opened,
        /// PreviewCreationFinished is raised and the full conversion starts, so the two conversions
        /// run one after the other.
        /// </summary>
        public void SetupOld(string pathToProjectVideoFolder, string vidFilename, double frRate, bool beginOptimize)
        {
            videoFilename = vidFilename;
            UpdatePathToVideoFile(pathToProjectVideoFolder, frRate);
            if (!beginOptimize)
                return;
           
                if (Path.GetExtension(videoFilename) != ".apng")
                {
                    CreatePreviewVideo(Path.Combine(pathToProjectVideoFolder, videoFilename), () =>
                     {
                         if (File.Exists(previewAssetPath))
                         {
                             previewReader.SetupAsset(extrationDoubleFrameRate);
                             if (PreviewCreationFinished != null)
                                 PreviewCreationFinished(this, null);
                             previewCreated = true;
                             ConvertFullVideo();
                         }
                     });
                }
            
        }
        public string FullPath
        {
            get { return fullPath; }
        }
        /// <summary>
        /// Rebuilds both readers on every call, both on the same combined path, so any earlier
        /// conversion swap of previewAssetPath or fullAssetPath is overwritten. The doubled rate is
        /// recomputed here, but numFrames keeps its old value.
        /// </summary>
        public void UpdatePathToVideoFile(string pathToProjectVideoFolder, double frRate)
        {
            fullPath = Path.Combine(pathToProjectVideoFolder, videoFilename);
            fullAssetPath = fullPath;
            previewAssetPath = fullAssetPath;
            frameRate = frRate;
            extrationDoubleFrameRate = (int)(frameRate * 2);
            setupProductionReader();
            setupPreviewReader();

        }
       
        /// <summary>
        /// The reader only records the path and whether the file exists; its decoder opens lazily
        /// in Init. The handler re-raises the reader's event as this provider's
        /// ReadyForPreviewFramesToBeRead, keeping the reader as sender, and setupPreviewReader does
        /// the same.
        /// </summary>
        private void setupProductionReader()
        {
            lock (lockerProductionReader)
            {

                productionReader = new ActualReader(fullAssetPath, productionOutSize.Width, productionOutSize.Height);
                productionReader.ReadyForPreviewFramesToBeRead += (sender, e) =>
                 {
                     if (ReadyForPreviewFramesToBeRead != null)
                         ReadyForPreviewFramesToBeRead(sender, e);
                 };
            }
        }
        private void setupPreviewReader()
        {
            previewReader = new ActualReader(previewAssetPath, previewOutSize.Width, previewOutSize.Height);
            previewReader.ReadyForPreviewFramesToBeRead += (sender, e) =>
                 {
                     if (ReadyForPreviewFramesToBeRead != null)
                         ReadyForPreviewFramesToBeRead(sender, e);
                 };
        }
        public VideoMode CurrentVideoMode { get { return videoMode; } }
        public void SetMode(VideoMode mode)
        {
            if (videoMode != mode)
            {
                videoMode = mode;
            }
        }
        /// <summary>
        /// Asks the production reader first, under its lock, then the preview reader. Because 0
        /// means unknown, the getter returns 0 and tries again on each call while neither asset can
        /// be opened.
        /// </summary>
        public override int NumberOfFrames
        {
            get
            {
                if (numFrames == 0)
                {
                    lock (lockerProductionReader)
                    {
                        if (productionReader != null)
                            numFrames = productionReader.GetNumberOfFrames(extrationDoubleFrameRate);
                    }
                }
                if (numFrames== 0&& previewReader!=null)
                    numFrames= previewReader.GetNumberOfFrames(extrationDoubleFrameRate);

                return numFrames;
            }
        }
        public void AdjustSpeed(double value)
        {
            speedAdjust = value;
        }
        /// <summary>
        /// The index reaches the reader unchanged, so it is a source-file frame index.
        /// GetFrameAtIndex, by contrast, maps an extraction index through the frame rates and
        /// speed.
        /// </summary>
        public void SeekToFrame(int idx)
        {
            switch (videoMode)
            {
                case VideoMode.Preview:
                    if(previewReader!=null)
                        previewReader.SeekToFrame(idx);
                    break;
                case VideoMode.Production:
                    if(productionReader!=null)
                        productionReader.SeekToFrame(idx);
                    break;
            }
        }
        /// <summary>
        /// Convenience overload that discards the repeat flag.
        /// </summary>
        public ZuImage GetFrameAtIndex(int idx)
        {

            bool x;
            return GetFrameAtIndex(idx, out x);
        }
        public bool IsReady(VideoMode mode)
        {
            switch (mode)
            {
                case VideoMode.Preview:
                    return previewReader != null && previewReader.IsReady;
                case VideoMode.Production:
                    return productionReader != null && productionReader.IsReady;
                default: return false;
            }
        }
        /// <summary>
        /// In Preview mode the preview reader answers once its asset is ready, otherwise the
        /// production reader stands in. If previewReader is null, nothing is read even when a
        /// production reader exists. Production mode uses only the production reader. When no
        /// reader is used, the result is null with repeatLastImage false.
        /// </summary>
        public override ZuImage GetFrameAtIndex(int idx, out bool repeatLastImage)
        {
            var mode = CurrentVideoMode;
            switch (mode)
            {
                case VideoMode.Preview:
                    if (previewReader != null)
                    {
                        if (previewReader.AssetReady)
                        {
                            return previewReader.GetFrameAtIndex(idx, speedAdjust, extrationDoubleFrameRate, SKIPAMOUNT, out repeatLastImage);
                        }
                        else
                        {
                            lock (this.lockerProductionReader)
                            {
                                if (productionReader != null)
                                {
                                   
                                    return productionReader.GetFrameAtIndex(idx, speedAdjust, extrationDoubleFrameRate, SKIPAMOUNT, out repeatLastImage);
                                }
                            }
                        }
                    }
                    break;
                case VideoMode.Production:
                    lock (lockerProductionReader)
                    {
                        if (productionReader != null)
                        {
                           
                            return productionReader.GetFrameAtIndex(idx, speedAdjust, extrationDoubleFrameRate, SKIPAMOUNT, out repeatLastImage);
                        }
                    }
                    break;
            }
            repeatLastImage = false;
            return null;
        }
       

        /// <summary>
        /// Releases the decoders of both readers but keeps the reader objects, so a later read
        /// calls Init and opens a new decoder.
        /// </summary>
        public override void Dispose()
        {
            if (previewReader != null)
                previewReader.Dispose();
            lock (lockerProductionReader)
            {
                if (productionReader != null)
                    productionReader.Dispose();
            }
        }
        /// <summary>
        /// Like Dispose, but each reader also resets its read position and cached frame count.
        /// </summary>
        public void ShutDown()
        {
            if (previewReader != null)
                previewReader.ShutDown();
            lock (lockerProductionReader)
            {
                if (productionReader != null)
                    productionReader.ShutDown();
            }

        }
        /// <summary>
        /// Releases only the decoder of the given mode's reader, taking the production lock for the
        /// production reader.
        /// </summary>
        private void ShutDown(VideoMode mode)
        {
            switch (mode)
            {
                case VideoMode.Preview:
                    if (previewReader != null)
                        previewReader.ShutDown();
                    break;
                case VideoMode.Production:
                    lock (lockerProductionReader)
                    {
                        if (productionReader != null)
                            productionReader.ShutDown();
                    }
                    break;
            }

        }
        /// <summary>
        /// Opens the current mode's decoder if none exists yet, without changing the cached frame
        /// count.
        /// </summary>
        public void Setup()
        {
            var mode = CurrentVideoMode;
            switch (mode)
            {
                case VideoMode.Preview:
                    if (previewReader != null)
                        previewReader.SetupAsset(extrationDoubleFrameRate);
                    break;
                case VideoMode.Production:
                    lock (lockerProductionReader)
                    {
                        if (productionReader != null)
                            productionReader.SetupAsset(extrationDoubleFrameRate);
                    }
                    break;
            }

        }
        /// <summary>
        /// Opens a new decoder for the current mode's reader and returns whether it is open. It
        /// returns false when the reader is null, the file is missing or opening throws.
        /// </summary>
        public bool InitAndWaitUntilReadyToRead()
        {
            var mode = CurrentVideoMode;
            switch (mode)
            {
                case VideoMode.Preview:
                    if (previewReader != null)
                        return previewReader.Init();
                    break;
                case VideoMode.Production:
                   

                        lock (lockerProductionReader)
                        {
                            if (productionReader != null)
                                return productionReader.Init();
                        }
                    
                    break;
            }
            return false;
        }
        /// <summary>
        /// Closes the current mode's decoder but keeps it assigned, so IsReady turns false and the
        /// next GetFrameAtIndex reopens it through Init.
        /// </summary>
        public void StopReading()
        {
            var mode = CurrentVideoMode;
            switch (mode)
            {
                case VideoMode.Preview:
                    if (previewReader != null)
                        previewReader.StopReading();
                    break;
                case VideoMode.Production:
                    lock (lockerProductionReader)
                    {
                        if (productionReader != null)
                            productionReader.StopReading();
                    }
                    break;
            }
        }
        
        public Action<string,double> AudioExtracted;
        /// <summary>
        /// Writes the audio of the full asset as a WAV file into a "recorded" subfolder, created if
        /// missing. On completion, AudioExtracted receives the file path and the wrapper's
        /// Duration. This wrapper is not added to runningWrappers, so CancelConversion does not
        /// reach it.
        /// </summary>
        public override void ExtractAudio(string fullPathToProjectSoundFolder)
        {
            var vcWrap = new ZuVCWrapper.ZuVCWrapper();
            
            //check if the folder exists..
            var extractFolder = Path.Combine(fullPathToProjectSoundFolder,"recorded");
            if (!Directory.Exists(extractFolder))
                Directory.CreateDirectory(extractFolder);

            var filename = Path.GetFileName(fullAssetPath);
            // The tick count keeps each extraction name distinct: "clip.mp4" becomes "clip.N.wav",
            // where N is the current tick count and ChangeExtension adds the dot.
            filename = Path.ChangeExtension(filename, DateTime.Now.Ticks + ".wav");
            var destfile = Path.Combine(extractFolder, filename);

            vcWrap.OnCompleted += (s, e) =>
            {

                if (AudioExtracted != null)
                    AudioExtracted(destfile, vcWrap.Duration);
            };
            

            vcWrap.ExtractAudioAsWav(fullAssetPath, destfile);
        }

        public override event EventHandler ReadyForPreviewFramesToBeRead;
        public EventHandler<string> VideoConversionFailed;
        /// <summary>
        /// Raises PreviewCreationStarted, then converts the source to a ".tmp.mp4" file beside the
        /// preview path. On completion, if the temporary file exists and the preview path already
        /// holds a file (true while the preview path is the source itself), the preview reader is
        /// rebuilt on the temporary file; otherwise the temporary file is moved into place. A
        /// missing temporary file raises VideoConversionFailed with the conversion log, and
        /// finishedAction runs in both cases.
        /// </summary>
        private void CreatePreviewVideo(string sourcePath, Action finishedAction)
        {
            if (PreviewCreationStarted != null)
                PreviewCreationStarted(this, null);
            var oldPath = sourcePath;
            var previewPath = previewAssetPath;
            var tempPath = previewAssetPath + ".tmp.mp4";
            var ffmpeg = new ZuVCWrapper.ZuVCWrapper();
            ffmpeg.OnCompleted += (sender, e) =>
             {

                 if (File.Exists(tempPath))
                 {
                     if (File.Exists(previewPath))
                     {
                         previewAssetPath = tempPath;
                         setupPreviewReader();
                     }
                     else
                         File.Move(tempPath, previewPath);
                 }
                 else
                 {
                     if (VideoConversionFailed != null)
                         VideoConversionFailed(this, ffmpeg.OutputLog);
                 }
                 if (finishedAction != null)
                     finishedAction();
                 lock (runningWrappers)
                     runningWrappers.Remove(ffmpeg);
             };
            // The wrapper is registered before the conversion starts, so CancelConversion can
            // reach it at once.
            lock (runningWrappers)
                runningWrappers.Add(ffmpeg);
            ffmpeg.ConvertToX264(oldPath, 960, tempPath);
            
            ffmpeg.OnProgressChanged += (s, e) =>
             {
                 if (PreviewCreationProgressChanged != null)
                 {
                     PreviewCreationProgressChanged(s, e);
                 }
             };
        }

        /// <summary>
        /// Inserts ".cov" before the extension unless the path already contains ".cov.": "clip.mp4"
        /// becomes "clip.cov.mp4", while "clip.cov.mp4" stays as it is, so the marker is never
        /// added twice.
        /// </summary>
        private string convertedFullVideoFilePath {
            get {
                string res = fullAssetPath;
                if (!fullAssetPath.Contains(".cov."))
                {
                    res = Path.ChangeExtension(fullAssetPath, ".cov.mp4");
                }
                return res;
            }
        }
        private bool fullVideoConverted;
        /// <summary>
        /// Converts the full asset to the ".cov.mp4" path. The first completion handler, under the
        /// production lock, points fullAssetPath and the serialized videoFilename at the converted
        /// file when it exists and replaces the production reader. The last handler raises
        /// ProductionConversionFinished whether or not the file was produced.
        /// </summary>
        private void ConvertFullVideo()
        {
            if (ProductionConversionStarted != null)
                ProductionConversionStarted(this, null);
            var oldPath = fullAssetPath;
            var ffmpeg = new ZuVCWrapper.ZuVCWrapper();
            ffmpeg.OnCompleted += (sender, e) =>
            {
                lock (lockerProductionReader)
                if (File.Exists(convertedFullVideoFilePath))
                {
                    fullAssetPath = convertedFullVideoFilePath;
                    videoFilename = Path.GetFileName(convertedFullVideoFilePath);

                    // The old decoder is released before the swap. The new reader starts with a
                    // 0×0 output size until ProductionOutSize is assigned again.
                    productionReader.Dispose();
                    productionReader = new ActualReader(fullAssetPath, 0, 0);
                    fullVideoConverted = true;
                }
                lock (runningWrappers)
                    runningWrappers.Remove(ffmpeg);
            };
            lock (runningWrappers)
                runningWrappers.Add(ffmpeg);
            ffmpeg.ConvertToX264(oldPath, convertedFullVideoFilePath);
            ffmpeg.OnProgressChanged += (s, e) =>
                  {
                      if (ProductionConversionProgressChanged != null)
                      {
                          ProductionConversionProgressChanged(s, e);
                      }
                  };
            ffmpeg.OnCompleted += (s, e) =>
              {
                  if (ProductionConversionFinished != null)
                      ProductionConversionFinished(s, e);
              };

        }
        public override void CancelConversion()
        {
            // Completion handlers remove wrappers from this list, so the loop runs over a copy.
            ZuVCWrapper.ZuVCWrapper[] wrappers;
            lock (runningWrappers)
                wrappers = runningWrappers.ToArray();
            foreach (var wrapper in wrappers)
            {
                wrapper.Cancel();
            }
        }

        /// <summary>
        /// Wraps one decoder on one file path and turns frame requests into sequential reads or
        /// seeks. It remembers the last source frame read, the last image produced and the source
        /// frames that yielded no image. vidLocker serializes the decoder calls that take it.
        /// </summary>
        private class ActualReader
        {
            private string assetPath;
           private VideoFileReader asset;
            private long numFrames = 0;
            private int lastExDoubleFR;
            /// <summary>
            /// Counts frames at the extraction rate from the file's duration: 300 source frames at
            /// 25 fps last 12 s, and a doubled rate of 60 means 30 frames per second, giving 360.
            /// It returns 0 when the file was missing at construction or the decoder cannot be
            /// opened.
            /// </summary>
            public int GetNumberOfFrames(int extrationDoubleFrameRate)
            {
               if( !assetReady)
                    return 0;
               
                if (assetReady && asset == null)
                    Init();

                if (asset == null)
                    return 0;

                //recalculate
                if (extrationDoubleFrameRate != lastExDoubleFR)
                    numFrames = 0;

                if (numFrames == 0)
                    numFrames = (int)((asset.FrameCount / asset.FrameRate)*(extrationDoubleFrameRate/2d));

                return (int)numFrames;
            }
            private Size outputSize = Size.Empty;
            
            /// <summary>
            /// Source index of the frame whose data was last loaded; -1 after a seek or reopen, so
            /// the next read never counts as a repeat.
            /// </summary>
            private int lastReadIdx = -1;
            /// <summary>
            /// Source indices that once produced no image. Entries are only ever added, so such a
            /// frame returns null without decoding for the rest of this reader's life.
            /// </summary>
            private HashSet<int> NullFrames = new HashSet<int>();
            /// <summary>
            /// assetReady comes from whether the file exists at construction; the decoder itself
            /// opens lazily in Init.
            /// </summary>
            public ActualReader(string path, int width = 0, int height = 0)
            {
                assetPath = path;
                outputSize = new Size(width, height);
                if (File.Exists(path))
                {
                    assetReady = true;

                }
            }
            public void SetOutputSize( Size size)
            {
                outputSize = size;
            }
            private object vidLocker = new object();
            /// <summary>
            /// When a seek fails, the decoder is closed and reopened. ShutDown and Init take
            /// vidLocker again, which works because Monitor locks are reentrant on the same thread.
            /// Either way lastReadIdx is cleared, so the next read starts fresh.
            /// </summary>
            public void SeekToFrame(int frmIndx)
            {
                lock (vidLocker)
                {
                    if (asset == null)
                        return;
                    try
                    {
                        asset.SeekToFrame(frmIndx);
                    }
                    catch (Exception )
                    {
                        ShutDown();
                        Init();
                    }
                }
                lastReadIdx = -1;
            }

            /// <summary>
            /// Opens a new decoder with the stored output size and caches the file's frame rate and
            /// frame count, which GetFrameAtIndex uses to map indices. Any exception leaves the
            /// reader marked not ready; a missing file returns false without touching state.
            /// </summary>
            internal bool Init()
            {
                if (File.Exists(assetPath))
                {
                    lock (vidLocker)
                    {
                        try
                        {
                            asset = new VideoFileReader(outputSize.Width,outputSize.Height);
                            asset.Open(assetPath);
                            videoFileFrameRate = asset.FrameRate;
                            videoFileFrameCount = asset.FrameCount;
                            lastReadIdx = -1;
                            ReadyToReadPreview = asset.IsOpen;
                        }
                        catch (Exception )
                        {
                            ReadyToReadPreview = false;
                        }

                    }
                    return ReadyToReadPreview;
                }
                return false;
            }

            

            public event EventHandler ReadyForPreviewFramesToBeRead;
            private double videoFileFrameRate;
            private long videoFileFrameCount;
            volatile private bool ReadyToReadPreview = false;
            volatile private bool assetReady = false;

            /// <summary>
            /// Clears readiness, then opens a decoder only if none exists. On success it marks the
            /// asset ready and drops the cached image so no stale frame is repeated. A decoder that
            /// already exists is left as it is.
            /// </summary>
            internal void SetupAsset(int extrationDoubleFrameRate)
            {
                ReadyToReadPreview = false;
               
                
                lock (vidLocker)
                {
                    if (!File.Exists(assetPath))
                        return;

                    if (asset == null && Init())
                    {
                        
                        assetReady = true;
                        lastReadIdx = -1;
                        if (lastImage != null)
                        {
                            lastImage.Dispose();
                            lastImage = null;
                        }
                    }
                }

            }
            /// <summary>
            /// Closes without the lock and keeps the decoder object, so IsReady reports false until
            /// Init reopens it.
            /// </summary>
            public void StopReading()
            {
                if (asset != null)
                    asset.Close();
            }
            /// <summary>
            /// Leaves the reader reusable: with asset null, GetFrameAtIndex or GetNumberOfFrames
            /// reopens the decoder through Init.
            /// </summary>
            public void ShutDown()
            {
                lock (vidLocker)
                {
                    if (asset != null)
                    {
                        asset.Close();
                        asset.Dispose();
                    }
                    asset = null;
                }
                lastReadIdx = -1;
                numFrames = 0;
                if (lastImage != null)
                {
                    lastImage.Dispose();
                    lastImage = null;
                }
            }

            private void WriteTime(string s)
            {
            }
            private long lastTick;
           
            private WriteableBitmap wbImage;
            private ZuImage lastImage;

            /// <summary>
            /// Returns the image for requiredFrame by reading forward from the decoder's current
            /// position. A request for the frame last read sets repeatLast and returns a clone of
            /// the cached image, or decodes the loaded frame again if the cache is invalid.
            /// Otherwise the result is the cached instance itself, which the next read, ShutDown or
            /// Dispose disposes, so callers must not keep it beyond that.
            /// </summary>
            public ZuImage ReadNextMovieFrame(int requiredFrame, out bool repeatLast)
            {
                lastTick = DateTime.Now.Ticks;
                WriteTime("begin read next movie frame");
                repeatLast = false;
                if (asset == null || !asset.IsOpen)
                    return null;

                ZuImage image = null;

                lock (vidLocker)
                {

                    // Checked again inside the lock, because ShutDown or Dispose can null the
                    // decoder between the first check and taking the lock.
                    if (asset == null)
                        return null;
                    if (asset.IsOpen)
                    {
                        if (requiredFrame == lastReadIdx)
                        {
                            repeatLast = true;
                            if (lastImage != null && lastImage.isValid)
                                return lastImage.Clone();
                            else
                            {
                                asset.DecodeVideoFrameAsWritableBitmap(ref wbImage);
                                lastImage = new ZuImage(wbImage,true);
                                return lastImage;
                            }

                        }
                        WriteTime("begin read next movie frame:  1");

                        WriteTime("begin read next movie frame:  2");

                        {
                            WriteTime("begin read next movie frame:  3");
                            int idx = 0;

                            int rls = 0;
                            // Frames before the target are only loaded, not decoded, which keeps
                            // skipping cheap. With lastReadIdx 10 and a target of 14, frames 11 to
                            // 13 are loaded and frame 14 is decoded. An index of -1 ends the loop
                            // when the decoder has no next frame.
                            do
                            {
                                idx = asset.LoadNextFrameData();
                                if (idx != -1)
                                {
                                    if (idx < requiredFrame)
                                    {
                                    }
                                    else if (requiredFrame <= idx)
                                    {
                                        asset.DecodeVideoFrameAsWritableBitmap(ref wbImage);
                                        break;
                                    }
                                }

                                rls++;
                            } while (!(requiredFrame <= idx) && idx != -1);
                            // When loading hits the end, the position stays at the last frame
                            // read.
                            if (idx != -1)
                                lastReadIdx = idx;

                            // wbImage is a field passed by ref and not cleared here, so when this
                            // call decodes nothing, a bitmap from an earlier call still yields an
                            // image.
                            if (wbImage != null)
                            {
                                if (lastImage != null)
                                {
                                    lastImage.Dispose();
                                    lastImage = null;
                                }
                                {
                                   
                                    lastImage = new ZuImage(wbImage, true);
                                }

                                image = lastImage;
                            }
                            else
                            {
                                image = null;
                                if (lastImage != null)
                                {
                                    lastImage.Dispose();
                                    lastImage = null;
                                }

                            }

                            WriteTime("begin read next movie frame:  7");
                            // Requests a generation-0 collection that the runtime may skip when it
                            // judges it not worthwhile, keeping per-frame garbage short-lived.
                            GC.Collect(0, GCCollectionMode.Optimized);
                            WriteTime("begin read next movie frame:  8");
                        }
                    }
                }
                WriteTime("end read next movie frame");
                return image;
            }
            public bool IsReady
            {
                get { return asset != null && asset.IsOpen; }
            }
            /// <summary>
            /// Maps an extraction index to a source frame: i1 = sourceRate / (doubledRate / 2) *
            /// idx * speedAdjust, truncated. With a 25 fps source and a doubled rate of 60, idx 12
            /// gives (25 / 30) * 12 = 10, or 20 at speed 2. A closed decoder is reopened first.
            /// </summary>
            public ZuImage GetFrameAtIndex(int idx, double speedAdjust, int extrationDoubleFrameRate,  int skipForwardAmountAllowed, out bool repeatLast)
            {
                repeatLast = false;
                if (asset == null || !asset.IsOpen)
                    Init();

                double f = (extrationDoubleFrameRate/2d);
                int i1 = (int)(((double)videoFileFrameRate / f) * idx*speedAdjust);

                if(NullFrames.Contains(i1))
                {
                    return null;
                }

                // Past the end, the last image is repeated as a clone. Without a valid cached
                // image, the request is clamped to the final frame, and the read then sets the
                // repeat flag afresh.
                if (i1 >= videoFileFrameCount)
                {
                    repeatLast = true;
                    if (lastImage != null && lastImage.isValid)
                        return lastImage.Clone();
                    i1 = (int)(videoFileFrameCount - 1);
                }

                // Seeks on any backward step or on a forward gap larger than
                // skipForwardAmountAllowed. From lastReadIdx 10, frame 25 (gap 15) is read
                // forward, while frame 40 (gap 30) triggers a seek. After a seek lastReadIdx is
                // -1, so the gap is i1 + 1.
                if(i1<lastReadIdx||(i1-lastReadIdx)> skipForwardAmountAllowed)
                {
                    SeekToFrame(i1);
                }

                int realRequired = i1;
                ZuImage img= ReadNextMovieFrame(realRequired, out repeatLast);
                // A null result marks this source frame, so later requests for it return null at
                // once.
                if (img == null)
                {
                    NullFrames.Add(realRequired);
                }
                return img;
            }
            public bool AssetReady { get => assetReady; set => assetReady = value; }

            /// <summary>
            /// Unlike ShutDown, this keeps lastReadIdx and the cached frame count, but it still
            /// nulls the decoder, so a later read can reopen it.
            /// </summary>
            public void Dispose()
            {
                lock (vidLocker)
                {
                    if (lastImage != null)
                        lastImage.Dispose();
                    lastImage = null;

                    if (asset != null)
                    {
                        asset.Close();
                        asset.Dispose();
                    }
                    asset = null;
                }
            }
            
        }
    }
    
}
