/*
 * Keeps the user interface settings in one shared InterfaceSettings instance. Load reads it from a
 * JSON file under the user's application-data folder, LoadFromString builds it from a JSON string,
 * and Save and SaveToString write it back. Most public fields are plain preferences. The frame
 * sizes sit behind per-field locks, and setting the capture size in AutoDetect mode resizes the
 * preview and recomputes the reduced aspect ratio, which DrawingFrameSize then follows. Camera
 * settings are kept in a list keyed by device moniker, and small helper types for browse
 * locations, play button behaviour and localized strings follow the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Media;
using BrataTia;
using Newtonsoft.Json;

namespace BeldaRex
{
    /// <summary>
    /// With Json.NET OptOut, public members are written unless marked JsonIgnore; private fields
    /// are included only when marked JsonProperty, and the lock objects are excluded.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptOut)]
    public class InterfaceSettings
    {
        /// <summary>
        /// The shared instance; it stays null until Load or LoadFromString runs.
        /// </summary>
        private static InterfaceSettings theSettings;

        /// <summary>
        /// Each read builds the path and creates its folder when it is missing, so Save and Load
        /// can open the file without checking first.
        /// </summary>
        private static String Filename
        {
            get
            {
                string aStr = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrideNix", "PrideNixSettings.json");
                if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(aStr)))
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(aStr));
                }
                return (aStr);
            }
        }

        /// <summary>
        /// Writes this instance and overwrites any existing file.
        /// </summary>
        public void Save() {
            JsonSerializer json = new JsonSerializer();
            using (StreamWriter sw = File.CreateText(InterfaceSettings.Filename))
            {
                json.Serialize(sw, this);
            }
        }

        public static InterfaceSettings TheInterfaceSettings { get { return (theSettings); } }

        /// <summary>
        /// A blank or whitespace string gives default settings, as does one that fails to parse
        /// (the error is logged). Unlike Load, this leaves the camera list and shortcut keys
        /// exactly as deserialized.
        /// </summary>
        public static void LoadFromString(String val)
        {
            if (String.IsNullOrWhiteSpace(val))
            {
                theSettings = new InterfaceSettings();
                return;
            }
            try
            {
                JsonSerializer json = new JsonSerializer();
                StringReader reader = new StringReader(val);
                theSettings = (InterfaceSettings)json.Deserialize(reader, typeof(InterfaceSettings));
            }
            catch (Exception e)
            {
                ErrorLog.LogError(e, "retrieveInterfaceSettingsFromUserDefaults");
                theSettings = new InterfaceSettings();
            }
        }

        /// <summary>
        /// Serializes the settings object held by the current project, whichever instance this is
        /// called on.
        /// </summary>
        public string SaveToString()
        {
            JsonSerializer json = new JsonSerializer();

            using(StringWriter sw = new StringWriter())
            {
                json.Serialize(sw, Zu3DProject.theProject.TheInterfaceSettings);
                return(sw.ToString());
            }
        }

        /// <summary>
        /// A missing or unreadable file gives defaults. StoredCameraSettings and ShortCutKeys are
        /// then filled in when null, with Init run only on a newly created key list, before the
        /// result becomes the shared instance.
        /// </summary>
        public static void Load()
        {
            string fileName = InterfaceSettings.Filename;
            InterfaceSettings ifSettings = null;

            if (File.Exists(fileName)) 
            {
                try
                {
                    using (StreamReader sr = File.OpenText(InterfaceSettings.Filename))
                    {
                        JsonSerializer json = new JsonSerializer();
                        ifSettings = (InterfaceSettings)json.Deserialize(sr, typeof(InterfaceSettings));
                    }
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(e, "Load Interface settings");
                    ifSettings = null;
                }
            }

            if(ifSettings == null)
                ifSettings = new InterfaceSettings();

            if (ifSettings.StoredCameraSettings == null)
                ifSettings.StoredCameraSettings = new List<CameraSettings>();

            if (ifSettings.ShortCutKeys == null)
            {
                ifSettings.ShortCutKeys = new ZuShortCutKeysList();
                ifSettings.ShortCutKeys.Init();                
            }         

            theSettings = ifSettings;
        }



        public int NumFramesToPreview = 10;

        /// <summary>
        /// Stored privately with JsonProperty so the serializer reaches it; code reads and writes
        /// it through the locked PreviewFrameSize.
        /// </summary>
        [JsonProperty]
        private SizeF _previewFrameSize = new SizeF(854, 480);
        [JsonIgnore]
        private object previewFrameSizeLocker = new object();

        [JsonProperty]
        private SizeF _drawingFrameSize = new SizeF(427, 240);
        [JsonIgnore]
        private object drawingFrameSizeLocker = new object();

        public float DefaultFrameRate = 12;

        public int nOnionSkinLayers = 5;
        public int nTimeLineSplitterHeight = 190;
        public byte nLiveViewTrans = 128;
        public int ShowLiveAfterPreviewFrameCount = 24;
        public bool SoundsWhenPreviewing = true;
        public bool AutomaticallyDownloadUpdates = true;

        /// <summary>
        /// Static, so the serializer does not write it; it only seeds _captureFrameSize.
        /// </summary>
        public static SizeF DefaultCaptureFrameSize = new SizeF(1280, 720);
        private SizeF _captureFrameSize = DefaultCaptureFrameSize;
        [JsonIgnore]
        private object captureFrameSizeLocker = new object();

        /// <summary>
        /// SetAspectRatio keeps these in lowest terms; the 4:3 default gives ProjectFrameRatio
        /// 0.75.
        /// </summary>
        public double aspectRatioWidth = 4.0;
        public double aspectRatioHeight = 3.0;
        Object nonConImgLocker = new object();
        public bool ShowMultiEditInfo = true;
        public bool ShowDeletedFramesModeInfo = true;
        public bool ShowOnionSkinningInfo = true;
        public bool ShowMagicRubberInfo = true;

        public enum RotateImage
        {
            None,
            Clockwise,
            AntiClockWise,
        }

        public bool SmoothChromaOnByDefault = true;
        public bool BeepOnFrameTake = true;

        public bool AutoSaveProjectOnChange = true;
        public double AutosaveFrequencyMins = 2;
        public bool SaveInterfaceOnClose = true;

        public bool DrawPlayCursorWhilstPlaying = true;
        public bool ScrollTimelineWhilePlaying = true;
        public const double DefaultCaptureFrameRate = 10.0;

        public enum AspectRatioModes
        {
            AutoDetect,
            Manual,
        }

        public AspectRatioModes AspectRatioMode;

        public string UploadAuthor = "";
        public string UploadSchool = "";
        public string UploadEmail = "";


        public enum TitlesQuality
        {
            Low,
            High
        }

        public TitlesQuality TitleQuality;

        public int ExportWMVVideoCodecIndx = -1;
        public int ExportAVIVideoCodecIndx = -1;
        public int ExportAudioCodecIndx = -1;

        /// <summary>
        /// Returns the localized label for each mode, or null for a value outside the enum.
        /// </summary>
        public static string LiveVideoModeTostring(DisplayLiveVideoMode mode)
        {
            switch (mode)
            {
                    
                case InterfaceSettings.DisplayLiveVideoMode.BeyondLastFrameOfAnimation:
                    return LocalizeTools.GetString("_After_the_last_captured_frame");
                case InterfaceSettings.DisplayLiveVideoMode.OverEveryFrame:
                    return LocalizeTools.GetString("_Over_every_frame");
                case InterfaceSettings.DisplayLiveVideoMode.DoNotShow:
                    return LocalizeTools.GetString("_Don't_show_live_video");
            }

            return null;
        }


        [JsonIgnore]
        public SizeF PreviewFrameSize
        {
            get { lock (previewFrameSizeLocker) { return _previewFrameSize; } }           
            set
            {
                lock (previewFrameSizeLocker)
                {
                    _previewFrameSize = value;
                }
            }
        }

        /// <summary>
        /// The getter keeps the width, recomputes the height to match the project aspect ratio, and
        /// stores the corrected size. For example, the default 427x240 with a 4:3 ratio (0.75)
        /// gives a height of 427 * 0.75 = 320.25, so 427x320.25 is returned and kept.
        /// </summary>
        [JsonIgnore]
        public SizeF DrawingFrameSize
        {
            get
            {
                SizeF ret;
                lock (drawingFrameSizeLocker)
                {
                    ret = _drawingFrameSize;
                }

                if (ret.Height / ret.Width != ProjectFrameRatio)
                {
                    ret.Height = ret.Width * ProjectFrameRatio;
                    lock (drawingFrameSizeLocker)
                    {
                        _drawingFrameSize = ret;
                    }
                }

                return (ret);
            }
            set
            {
                lock (drawingFrameSizeLocker)
                {
                    _drawingFrameSize = value;
                }
            }

        }


        /// <summary>
        /// In AutoDetect mode, setting a capture size also resizes the preview and updates the
        /// aspect ratio; in Manual mode only the size is stored.
        /// </summary>
        [JsonIgnore]
        public SizeF CaptureFrameSize
        {
            get
            {
                lock (captureFrameSizeLocker)
                {
                    return _captureFrameSize; 
                }
            }
            set
            {
                lock (captureFrameSizeLocker)
                {
                    _captureFrameSize = value;
                }
                if (AspectRatioMode == AspectRatioModes.AutoDetect)
                {
                    // Calculate new preview window size to suit how captured video determined
                    float AspectRatio = (float)(value.Width / value.Height);
                    // Keeps the preview height and derives the width. For 1280x720 the ratio is
                    // 1.777..., so a 480-high preview becomes (int)(480 * 1.777...) = 853 wide.
                    PreviewFrameSize = new SizeF((int)(PreviewFrameSize.Height * AspectRatio), PreviewFrameSize.Height);

                    SetAspectRatio(value.Width, value.Height);

                }
            }
        }

        /// <summary>
        /// Divides every entry in place by their common GCD and returns the same array.
        /// </summary>
        int[] Simplify(int[] numbers)
        {
            int gcd = GCD(numbers);
            for (int i = 0; i < numbers.Length; i++)
            {
                numbers[i] /= gcd;
            }
            return (numbers);
        }

        /// <summary>
        /// Euclid's algorithm. GCD(720, 1280) steps through the remainders 720, 560, 160, 80, 0 and
        /// returns 80. When b starts at 0 or below, a is returned unchanged.
        /// </summary>
        int GCD(int a, int b)
        {
            int temp;
            while (b > 0) { temp = a % b; a = b; b = temp; }
            return a;
        }

        /// <summary>
        /// Folds the pairwise GCD across the array; a one-element array returns its only element.
        /// </summary>
        int GCD(int[] args)
        {
            return args.Aggregate((gcd, arg) => GCD(gcd, arg));
        }

        /// <summary>
        /// Truncates both values to int, reduces them, and stores them as the ratio, with index 0
        /// holding the height and index 1 the width. For example, 1280 x 720 becomes 16:9, so
        /// ProjectFrameRatio moves from 0.75 to 0.5625. The project's ProjectAspectRatioChanged
        /// callback runs only when the ratio actually changed and a project with a handler exists.
        /// </summary>
        public void SetAspectRatio(double width, double height)
        {
            double oldRatio = ProjectFrameRatio;
            int[] ratiosArray = Simplify(new int[] { (int)height, (int)width });

            aspectRatioWidth = ratiosArray[1];
            aspectRatioHeight = ratiosArray[0];

            if (((ProjectFrameRatio != oldRatio))
                && (Zu3DProject.theProject != null)
                && (Zu3DProject.theProject.ProjectAspectRatioChanged != null))
            {
                Zu3DProject.theProject.ProjectAspectRatioChanged();
            }
        }

        public double AspectRatioWidth
        {
            get { return aspectRatioWidth; }
        }

        public double AspectRatioHeight
        {
            get { return aspectRatioHeight; }
        }

        /// <summary>
        /// Height over width, so a wider frame gives a smaller value.
        /// </summary>
        public double ProjectFrameRatio
        {
            get { return AspectRatioHeight / AspectRatioWidth; }
        }

        public ZuImageTools.ResizeImageMode NonConformingImagesMode
        {
            get
            {
                lock (nonConImgLocker)
                {
                    return (_nonConformingImagesMode);
                }
            }
            set
            {
                lock (nonConImgLocker)
                {
                    _nonConformingImagesMode = value;
                }
            }
        }

        public ZuImageTools.ResizeImageMode _nonConformingImagesMode;


        public PlayButtonAction GreenPlackBackButtonAction = new PlayButtonAction();

        
        public enum PlayMode
        {
            Normal,
            Preview,
        }

        public bool bShowHiddenFrames;
        public bool LoopPlayback;
        public bool bMute;
        public PlayMode PlayBtnMode;
        public int PauseBeforeLoopSeconds;

        public double mLiveFrameRate;

        public string LastUsedCameraMonikerString;

        public int NumOfCaptureDevices;
        public bool EditMultipleFrames = false;
        public bool OnionSkinSelectedFrames = false;
        public bool ApplyChromaToLiveImage = false;
        public bool ApplyChromaToCapturedImage = false;
        public RotateFlipType RotateFlipCaptureImage;
        public bool AutosaveProjectAtInterval;
        public string SaveToLocation;

        public enum DisplayLiveVideoMode
        {
            BeyondLastFrameOfAnimation,
            OverEveryFrame,
            DoNotShow,
        }

        public DisplayLiveVideoMode LiveVideoMode;

        public bool LiveVideoEnabled { get {return(!(LiveVideoMode == DisplayLiveVideoMode.DoNotShow));}}


        public enum CaptureImageTrackMode
        {
            SpecifiedVideoTrack,
            ActiveVideoTrack
        }

        public CaptureImageTrackMode CaptureTrackMode;

        public enum CaptureImageInsertMode
        {
            AtEndOfTrack,
            PositionOfPlayCursor,
        }

        public CaptureImageInsertMode CaptureInsertMode;

        public string ExportPublishToLocation;

        public int ExportFileTypeIndx;
        public int ExportAudioFormatIndx;
        public enum enExportCompressionMode
        {
            Best,
            CompressTo,
            MoreSettings,
        }
        public enExportCompressionMode ExportCompressionMode;
        public int ExportCompressToMegaBytes;
        public int ExportCompressMoreSettingsIndx;



        /// <summary>
        /// Load gives this a fresh, initialised list when the file had none.
        /// </summary>
        private ZuShortCutKeysList shortCutKeys;
        public ZuShortCutKeysList ShortCutKeys
        {
            get { return (shortCutKeys); }
            set { shortCutKeys = value; }
        }

        /// <summary>
        /// Two settings are equal when their MonikerString values match, so list lookups treat two
        /// entries for the same device as one; the hash uses the same key when it is set.
        /// </summary>
        [Serializable]
        [JsonObject(MemberSerialization.OptOut)]
        public class CameraSettings
        {
            public string MonikerString;
            public System.Drawing.Size FrameSize;
            public Guid ColorSpaceID;
            public int RefreshRate;

            public override bool Equals(object obj)
            {
                CameraSettings other = obj as CameraSettings;
                if (other == null)
                    return false;

                return (this.MonikerString == other.MonikerString);
            }

            // override object.GetHashCode
            public override int GetHashCode()
            {
                if (MonikerString != null)
                    return this.MonikerString.GetHashCode();
                return base.GetHashCode();
            }

        }

        private List<CameraSettings> storedCameraSettings;
        public List<CameraSettings> StoredCameraSettings
        {
            get { return storedCameraSettings; }
            set { storedCameraSettings = value; }
        }



        /// <summary>
        /// Replaces any stored entry with the same moniker by removing it and appending the new
        /// one, so the most recently stored camera ends up last. That camera also becomes the last
        /// used camera.
        /// </summary>
        public void StoreCameraSettings(CameraSettings camSettings)
        {
            if (StoredCameraSettings == null)
                StoredCameraSettings = new List<CameraSettings>();

            if (StoredCameraSettings.Contains(camSettings))
            {
                int existingSettingsIndx = StoredCameraSettings.IndexOf(camSettings);
                this.StoredCameraSettings.RemoveAt(existingSettingsIndx);
            }


            StoredCameraSettings.Add(camSettings);

            this.LastUsedCameraMonikerString = camSettings.MonikerString;

        }

        /// <summary>
        /// Compares monikers directly and returns the first match, or null when the list is missing
        /// or has no match.
        /// </summary>
        public CameraSettings GetSettingsForCamera(String monkierString)
        {
            if (StoredCameraSettings != null)
            {
                foreach (CameraSettings camSettings in StoredCameraSettings)
                {
                    if (camSettings.MonikerString == monkierString)
                        return camSettings;
                }
            }
            return null;
        }

        /// <summary>
        /// Null when no stored entry carries the last used moniker.
        /// </summary>
        public CameraSettings LastUsedCameraSettings()
        {
            CameraSettings ret = GetSettingsForCamera(LastUsedCameraMonikerString);
            return (ret);
        }

        /// <summary>
        /// changed starts true, so a fresh grid counts as needing to be drawn; MarkAsChanged and
        /// MarkAsDrawn switch it on and off.
        /// </summary>
        public class GridSetup
        {
            private bool changed = true;
            public bool MarkedAsChanged
            {
                get
                {
                    return(this.changed);
                }
            }

            public void MarkAsChanged()
            {
                this.changed = true;
            }

            public void MarkAsDrawn()
            {
                this.changed = false;
            }

            public int numRows = 8;
            public int numCol = 8;
            public float BaseWidth = 1.2f;
            public float TopWidth = 0.8f;
            public float GridHeight = 0.4f;
            public bool Above = true;

            public int VideoTrackIndex;
            public bool DisplayGrid;
            public bool DrawOnExport;
        }

        private GridSetup _gridSettings;

        public GridSetup GridSettings
        {
            get { return (this._gridSettings); }
            set { _gridSettings = value; }
        }

        private List<BrowseLocations> browseLocations;
        public List<BrowseLocations> BrowseLocations
        {
            get { return (this.browseLocations); }
            set { this.browseLocations = value; }
        }
    }

    public class BrowseLocations
    {
        public string FullPath { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// Returns the display name rather than the path.
        /// </summary>
        public override string ToString()
        {
            return (this.DisplayName);
        }
    }

    public class PlayButtonAction
    {
        public PlayAction PlackbackAction;

        /// <summary>
        /// Only valid if playback action =  PlayAction.PlayNumOfFrames
        /// </summary>
        public int PreviewFrames = 10;
    }

    /// <summary>
    /// Short wrappers over LocalizeTools.GetString.
    /// </summary>
    public class LC
    {
        static public string gs(string txt)
        {
            return (LocalizeTools.GetString(txt));
        }
        /// <summary>
        /// Localizes txt first and then formats it with opts, so the translated text must use
        /// placeholders that opts can fill; String.Format throws FormatException for an index
        /// beyond opts.
        /// </summary>
        static public string gs(string txt,params object[] opts)
        {

            return(String.Format( LocalizeTools.GetString(txt), opts));
        }
    }
}
