using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Threading;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using BrataTia;

#if NETFX_CORE
using Windows.UI.Xaml;
using Windows.Networking;
using Windows.Storage;
using Windows.UI.Core;
using Windows.System;
using Windows.UI.Input;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI.StartScreen;
using Windows.Security.Authorization.AppCapabilityAccess;
using WindowsStreaming.Media;
#endif

#if NETFX_CORE
using WinFormsPointF = Windows.Foundation.Point;
using WinFormsSizeF = Windows.Foundation.Size;
using WinFormsRectangleF = BrataTia.RectangleF;
using Double = System.Double;
#else
using WinFormsPointF = BrataTia.PointF;
using WinFormsSizeF = BrataTia.SizeF;
using WinFormsRectangleF = BrataTia.RectangleF;
#endif

namespace BeldaRex
{
	[Serializable, JsonObject(MemberSerialization.OptIn)]
	public partial class Zu3DProject :ISerializable
	{
		#region Constants
		//project file extension is local to save & load project
		public const string ProjectFileExtOld = ".z3d";
		public const string ProjectFileExtM = ".z3dm";

		/// <summary>
		/// Gets the project file ext for the extension type being used by this project.
		/// </summary>
		private string ProjectFileExt
		{
			get {
				switch (projectExtensionType) {
					case ExtensionType.Z3Dm:
						return ProjectFileExtM;
					case ExtensionType.Z3D:
						return ProjectFileExtOld;
					default:
						return ProjectFileExtM;
				}
			}
		}
		enum ExtensionType
		{
			Z3Dm,
			Z3D
		}

		private ExtensionType projectExtensionType;
		#endregion

		#region Project Actions

		[ProjectAction(true)]
		public Action ToggleFullScreen = () => { };

		[ProjectAction(true)]
		public Func<SizeF> GetFilmViewWindowSize;

		[ProjectAction(true)]
		public Func<SizeF> GetTimeLineWindowSize;

		[ProjectAction(true)]
		public Func<PointF> GetTimeLineWindowScroll;

		[ProjectAction(true)]
		public UpdateTimelineScrollDelegate UpdateTimelineScroll;

		[ProjectAction(true)]
		public UpdateTimelineScrollXDelegate UpdateTimelineXScroll;

		[ProjectAction(true)]
		public Func<ZuColor> GetBrushForegroundColor;

		[ProjectAction(true)]
		public Func<ZuColor> GetBrushBackgroundColor;

		[ProjectAction(true)]
		public Func<DrawingLayer.ShapeFillMode> GetShapeFillMode;

		[ProjectAction(true)]
		public Func<int> GetFillTolerance;

		[ProjectAction(true)]
		public Func<int> GetShapeLineWidth;

		[ProjectAction(true)]
		public Action ProjectAspectRatioChanged;

		[ProjectAction(true)]
		public Action<int> RequestFrameCaptured;

		[ProjectAction(true)]
		public Action AnimationLengthChanged = () => { };
		#endregion

		#region Constants
		public const string DefaultImagePath = "images";
		public const string PreviewImageFolder = "preview";
		public const string DefaultSoundPath = "sounds";
		public const string DefaultVideoPath = "videos";
		public const string DefaultSpritePath = "sprites";
		public const string BackgroundSourceImagesFolder = "BackgroundSourceImages";
		internal const int UndoMaxCount = 10;

		public const string UndoFileExt = ".zud";
		public const string ClipboardFileExt = ".zclip";
		public const string ImportVideosFolder = "Zu3D Imported Videos";
		public const string ExportedVideosFolder = "Zu3D Exported Videos";
		#endregion

		#region Dirty flags
		bool bIsDirty;


		#endregion


		#region for listing videos/audio.
		int activeVideoTrackIndex; //local "storage" for active video track index

		[JsonProperty]
		ZuVideoTrackList VideoTracks;

		[JsonProperty]
		ZuSoundManager activeSounds;

		#endregion

		#region Project Unique ID and Some Other Properties

		[JsonProperty]
		private double version = 3.1;
		[JsonProperty]
		private double zu3dProjectVersion = 3.1;
		[JsonProperty]
		public ProjectFolderStructure folderStructure = ProjectFolderStructure.New;

		[JsonProperty]
		private float timeLineScale = 100;

		private string projectPath;
		[JsonProperty]
		private string projectSafeName = "";
		[JsonProperty]
		private string projectDisplayName = "";
		[JsonProperty]
		string dataFolder;

		[JsonProperty]
		private Guid mProjectUniqueID = Guid.NewGuid();

		//make this string JSON accessible to persist it, if needed, across project launches.
		[JsonProperty]
		string mLastCreatedVideoFile;

		long lastAnimationFrameIndx;

		[JsonProperty]
		double mstimePerFrame = 83.33333333333333;

		[JsonProperty]
		float m_mFrameRate = 12;
		object fRateLocker = new object();

		[JsonProperty]
		string uploadFilmTitle = "";
		[JsonProperty]
		string uploadFilmDescription = "";
		[JsonProperty]
		string uploadFilmTags = "";

		InterfaceSettings theInterfaceSettings;

		[JsonProperty]
		ZuColor defaultBackgroundColour;
		#endregion

		#region Project Consts and methods
		[Preserve]
		public Zu3DProject()
		{
			Init();
		}

		/// <summary>
		/// Creates a copy Zu3DProject. This is a shallow copy but is good for syncing to database.
		/// </summary>
		/// <param name="copyProject"></param>
		/// <param name="recreateVideoProvdiers"></param>
		Zu3DProject(Zu3DProject copyProject, bool recreateVideoProvdiers)
		{
			if (copyProject.VideoTracks != null) {
				VideoTracks = copyProject.VideoTracks.CreateFullCopy(recreateVideoProvdiers);
			}
			if (copyProject.Titles != null) {
				Titles = copyProject.Titles.CreateFullCopy();
			}
			foreach (ZuTitle tlt in Titles) {
				tlt.CacheSpeechBubblesForThreadTransfer();
			}
			if (copyProject.activeSounds != null) {
				activeSounds = copyProject.activeSounds.CreateFullCopy();
			}
			this.projectPath = copyProject.projectPath;
			this.projectSafeName = copyProject.projectSafeName;
			this.projectDisplayName = copyProject.projectDisplayName;
			this.projectExtensionType = copyProject.projectExtensionType;
			this.dataFolder = copyProject.dataFolder;
			this.version = copyProject.version;
			this.zu3dProjectVersion = copyProject.zu3dProjectVersion;
			this.nxtFrameId = copyProject.nxtFrameId;
			this.folderStructure = copyProject.folderStructure;
			this.mProjectUniqueID = copyProject.mProjectUniqueID;
			this.mLastCreatedVideoFile = copyProject.mLastCreatedVideoFile;
			this.timeLineScale = copyProject.timeLineScale;
			this.m_mFrameRate = copyProject.m_mFrameRate;
			defaultBackgroundColour = copyProject.defaultBackgroundColour;
			this.CaptureTrackID = copyProject.CaptureTrackID;
			UpdateAnimationLength();
			this.theProjectSyncer = copyProject.TheProjectSyncer;
			this.G = copyProject.G;
			this.timelineObjectGroups = copyProject.timelineObjectGroups;

			this.theInterfaceSettings = copyProject.theInterfaceSettings;

			Init();
		}

		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			foreach (ZuSound snd in activeSounds.ActiveSounds) {
				snd.CreateWaveFormComplete += HandleCreateWaveformComplete;
			}
			ClearMemoryCaches();
		}


		void Init()
		{
			UpdateRowHeightsForIpad();
			this.ProjectAspectRatioChanged += () => {
				if (ActivePlaybackFrame != null && ActivePlaybackFrame.HasDrawingImage) {
					ActivePlaybackFrame.UpdateDrawingLayerAspectRatio();
				}
			};
		}

		public void UpdateRowHeightsForIpad()
		{
#if NETFX_CORE

			DefaultTitleTrackHeight = 50;
			ZuVideoTrack.DefaultVideoTrackHeight = 50;
#endif
		}


		Zu3DProject(SerializationInfo info, StreamingContext ctxt)
		{
			projectSafeName = (string)info.GetValue("projectName", typeof(string));
			dataFolder = (string)info.GetValue("dataFolder", typeof(string));
			this.version = (double)info.GetValue("version", typeof(double));
			try {
				this.nxtFrameId = (int)info.GetValue("nxtFrameId", typeof(int));
			} catch { }
			if (this.version >= 3) {
				VideoTracks = (ZuVideoTrackList)info.GetValue("VideoTracks", typeof(ZuVideoTrackList));
				activeSounds = (ZuSoundManager)info.GetValue("SoundTracks", typeof(ZuSoundManager));
			}
			try {
				this.folderStructure = (ProjectFolderStructure)info.GetValue("FolderStructure", typeof(ProjectFolderStructure));
			} catch {
				this.folderStructure = ProjectFolderStructure.Old;
			}
			try {
				this.mProjectUniqueID = (Guid)info.GetValue("ProjectUniqueID", typeof(Guid));
				Titles = (ZuTitleCollection)info.GetValue("Titles", typeof(ZuTitleCollection));
				LastCreatedVideoFile = (string)info.GetValue("LastCreatedVideoFile", typeof(string));
				timeLineScale = (int)info.GetValue("TimeLineScale", typeof(int));
			} catch (Exception x) {
				ErrorLog.LogError(x, "SerializationInfo");
				if (this.ProjectUniqueID.Equals(Guid.Empty)) {
					mProjectUniqueID = Guid.NewGuid();
				}
			} try {
				this.SetFrameRate((double)info.GetValue("mFrameRate", typeof(double)), false);
			} catch {
				this.SetFrameRate(this.FrameRate, false);
			}
			bIsDirty = false;
			Init();
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("projectName", projectSafeName);
			info.AddValue("dataFolder", dataFolder);
			info.AddValue("version", version);
			info.AddValue("VideoTracks", VideoTracks);
			info.AddValue("SoundTracks", activeSounds);
			info.AddValue("FolderStructure", folderStructure);
			info.AddValue("mFrameRate", this.FrameRate);
			info.AddValue("ActiveSounds", activeSounds);
			info.AddValue("ProjectSounds", ProjectSounds);
			info.AddValue("ProjectUniqueID", mProjectUniqueID);
			info.AddValue("LastCreatedVideoFile", LastCreatedVideoFile);
			info.AddValue("TimeLineScale", TimeLineScale);
			info.AddValue("Titles", Titles);
			info.AddValue("nxtFrameId", nxtFrameId);
		}

		internal void RefreshFilmView()
		{
			if (RefreshPartialFilmView != null) {
				RefreshPartialFilmView(RefreshFilmViewMode.AllLayers);
			}
		}

		void RefreshFilmViewIfFrameIDCurrent(int frameID)
		{
			InvokeOnMainThread(() => {
				if (theProject == null) {
					return;
				}
				if (theProject.CurrentPlaybackFrames != null) {
					foreach (AnimationFrame frm in theProject.CurrentPlaybackFrames) {
						if (frm != null && frm.FrameID == frameID) {
							RefreshPartialFilmView(RefreshFilmViewMode.AllLayers);
						}
					}
				}
			});
		}
		#endregion

		#region Project Id and name
		public static string FullPathToImportedVideosFolder
	
		{
			get {
				return Path.Combine(
				
					Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
					ImportVideosFolder);
			}
		}

		public static string FullPathToExportedVideosFolder
	
		{
			get {
				return Path.Combine(
				
					Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
					ExportedVideosFolder);
			}
		}

		#endregion
		
		/// <summary>
		/// Gets whether there is unserialized data in this project.
		/// </summary>
		public bool IsDirty
		{
			get { return bIsDirty; }
		}

	

		#region Video Properties
		Guid _activeVideoTrackID = Guid.Empty;

		/// <summary>
		/// Gets the Id of the current active video track.
		/// </summary>
		Guid ActiveVideoTrackID {
			get {
				if (_activeVideoTrackID == Guid.Empty) {
					_activeVideoTrackID = VideoTracks[0].VideoTrackID;
				}
				return _activeVideoTrackID;
			}
			set {
				Guid oldVal = _activeVideoTrackID;
				if (VideoTracks.GetTrack(value) != null) {
					_activeVideoTrackID = value;
					this.activeVideoTrackIndex = VideoTrackIndxFromID(value);
					if (activeVideoTrackIndex < 0) {
						activeVideoTrackIndex = 0;
					}
					if (oldVal != _activeVideoTrackID) {
						ClearRowHeadersCache();
						int indx = VideoTrackIndxFromID(oldVal);
						if (indx > -1 && indx < CurrentPlaybackFrames.Length) {
							FrameChanged(CurrentPlaybackFrames);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets the index in this.VideoTracks of the current active video track.
		/// </summary>
		public int ActiveVideoTrackIndex {
			get {
				return activeVideoTrackIndex;
			}
		}

		/// <summary>
		/// Gets the number of video tracks in this project.
		/// </summary>
		public int VideoTrackCount {
			get {
				return VideoTracks.Count;
			}
		}




		#endregion

		#region Sound

		ZuSound tmpPlayingSound;

		public ReadOnlyCollection<ZuSound> ActiveSounds {
			get {
				return activeSounds.ActiveSounds;
			}
		}

		#endregion


		#region Frame changing events/suspend methods
		bool reportingFrameChangingSuspended;

		/// <summary>
		/// Needed for processes in which marking the "current frame" multiple times for each frame in a clip would be really inefficient.
		/// </summary>
		void SuspendReportingFrameChanged()
		{
			this.reportingFrameChangingSuspended = true;
		}

		/// <summary>
		/// Enables events whenever the "current frame" is changed.
		/// </summary>
		void ResumeReportingFrameChanged()
		{
			this.reportingFrameChangingSuspended = false;
			if (CurrentFrameChanging != null) {
				CurrentFrameChanging(CurrentPlaybackFrames, ActivePlaybackFrame);
			}
		}

		int _currentNodeIndx;

		private int currentNodeIndx {
			get { return _currentNodeIndx; }
			set {
				var oldFrms = this.CurrentPlaybackFrames;
				bool frameHasChanged = false;
				if (!reportingFrameChangingSuspended && _currentNodeIndx != value) {
					frameHasChanged = true;
					if (CurrentFrameChanging != null) {
						CurrentFrameChanging(CurrentPlaybackFrames, this.ActivePlaybackFrame);
					}
				}
				_currentNodeIndx = value;
				if (!reportingFrameChangingSuspended) {
					if (frameHasChanged) {
						FrameChanged(oldFrms);
					}
				}
			}
		}

		void FrameChanged(AnimationFrameCollection oldFrms)
		{
			if (curSelectionController != null) {
				if (ActivePlaybackFrame != null)
					curSelectionController.Reset(ActivePlaybackFrame, curImageEditMode);
				else
					curSelectionController.Reset(null, curImageEditMode);
			}
			if (oldFrms != null) {
				foreach (AnimationFrame frm in oldFrms) {
					if (frm != null) {
						//if at all possible, want to make sure that a display image for a clip frame does not get lost so can 
						//just peak at cached frame when that happens instead of loading from the source again.
						if (ActivePlaybackFrame != null && frm.ImageID == ActivePlaybackFrame.ImageID && frm.LoadImageFromVideoSource == null) {
							ActivePlaybackFrame.CopyCachedPreviewImageIfTheSame(frm);
						}
						frm.ClearImageCaches();
					

						if (frm != LastFrameOfCaptureTrack) {
							frm.ClearCapturedImageCache();
						}
						else {
							if (LastFrameOfCaptureTrack != null) {
								
								LastFrameOfCaptureTrack.ClearCapturedImageCache();
								LastFrameOfCaptureTrack.ClearImageCaches();
							}
						}
					}
				}
			}
			waitingForChromaKeyColourSelectionTap = false;
			if (CurrentFrameChanged != null) {
				CurrentFrameChanged();
			}
		}

		#region project actions
		[ProjectAction(true)]
		public Action<AnimationFrameCollection, AnimationFrame> CurrentFrameChanging = (a, b) => { };

		[ProjectAction(true)]
		public Action CurrentFrameChanged = () => { };
		#endregion





		#endregion

		#region Current Animation Properties
		/// <summary>
		/// Gets just the frames from the current animation that are in visible layers (no null frames).
		/// But it may be absent of frames.
		/// </summary>
		public AnimationFrameCollection CurrentPlaybackFrames {
			get {
				return GetActualFramesAtIndex(currentNodeIndx);
			}
		}


		#endregion

	
		#region Project Actions ( methods implemented by client applications to access actions only available on the device


		[ProjectAction(true)]
		public Func<double> GetMillisecondTimeStamp = () => { return 0; };

		[ProjectAction(true)]
		public Action<AnimationFrame> FrameCaptured = a => { };
	
		/// <summary>
		/// Event is thrown whenever there is a request to stop the playback which does not originate from 
		/// Zu3DProject itself.
		/// </summary>
		[ProjectActionAttribute(true)]
		public Action PlayBackStopped = () => { };

		/// <summary>
		/// Event is thrown whenever there is a request to start the playback which does not originate from 
		/// Zu3DProject itself.
		/// </summary>
		[ProjectAction(true)]
		public Action PlayBackStarted = () => { };

		[ProjectAction(true)]
		public Action RefreshFrameRateDisplay = () => { };


		[ProjectAction(true)]
		public event EventHandler<ZuProjectSyncer.SyncErrorEventArgs> NetworkSyncErrorOccured;

		public void RequestLiveViewStopped()
		{
			if (StopLiveView != null) {
				StopLiveView();
			}
		}

		[ProjectAction(true)]
		public Action<RefreshFilmViewMode> RefreshPartialFilmView= e => { };

		[ProjectAction(true)]
		public Action<WinFormsRectangleF> RefreshTimeLineRect = e => { };

		[ProjectAction(true)]
		public Action RefreshTimeLine = () => { };

		[ProjectAction(true)]
		public Action RefreshTimelineFunctionBtns = () => { };

		[ProjectAction(true)]
		public Action<WinFormsSizeF> UpdateTimeLineSize = e => { };

		[ProjectAction(true)]
		public event EventHandler NetworkSyncStarted;
		[ProjectAction(true)]
		public event EventHandler NetworkSyncFinished;
		/// <summary>
		/// Gets or sets the flag whether to only play the selected frames or playback every frame.
		/// </summary>
		public bool OnlyPlaySelectedFrames;

		[ProjectAction(true)]
		public Action ChromaKeysChanged = () => { };

		[ProjectAction(true)]
		public Action<int> ChromaKeysChangedForFrameWithID = a => { };

		[ProjectAction(true)]
		public Action SomeFramesHaveBeenLockedForAccess = () => { };

		[ProjectActionAttribute(true)]
		public Action<ZuCursor> ChangeCursor = a => { };


		[ProjectAction(true)]
		public Action<ZuTitle, int, ZuTitle.TitleInitMode> OpenTitleWindowDialog = (a, b, e) => { };

		[ProjectAction(true)]
		public Action<double> OpenChangeClipSpeedDialog = a => { };
		[ProjectAction(true)]
		public Action OpenChangeClipTransformsDialog = () => { };
		[ProjectAction(true)]
		public Action OpenTrimClip = () => { };
		[ProjectAction(true)]
		public Action OpenChangeClipTransparencyDialog = () => { };
		[ProjectAction(true)]
		public Action<Guid> OpenChangeVideoTrackTransDialog = a => { };

		[ProjectAction(true)]
		public Action<Action> InvokeOnMainThread = a => { };

		[ProjectAction(true)]
		public Action OpenTimelapseDialog = () => { };

		[ProjectActionAttribute(true)]
		public Action<bool> OpenImportAudioDialog = a => { };

		[ProjectActionAttribute(true)]
		public Action<WinFormsPointF> OpenHoldFrameDialog = a => { };
		[ProjectActionAttribute(true)]
		public Action OpenOpenProjectDialog = () => { };
		[ProjectActionAttribute(true)]
		public Action OpenNewProjectDialog = () => { };

		[ProjectActionAttribute(true)]
		public Action RequestGUICloseProject = () => { };

		[ProjectActionAttribute(true)]
		public Action RequestGUIHelp = () => { };

		[ProjectActionAttribute(true)]
		public Action TimelineScrollChanged = () => { };

		[ProjectActionAttribute(true)]
		public Action<WinFormsRectangleF> ClipCursor = (a) => { };

		[ProjectActionAttribute(true)]
		public Action StartLiveView = () => { };

		[ProjectActionAttribute(true)]
		public Action StopLiveView = () => { };

		[ProjectAction(true)]
		public event EventHandler BackgroundProcessEventStarted;
		[ProjectAction(true)]
		public event EventHandler BackgroundProcessEventFinished;
		[ProjectAction(true)]
		public event EventHandler<ProgressChangedEventArgs> BackgroundProcessEventProgressChanged;

		[ProjectActionAttribute(true)]
		public Action<bool> SelectionTransformModeChanged = (a) => { };

		[ProjectActionAttribute(true)]
		public Action<string, bool> UpdateRedoMenuItem = (a, b) => { };

		[ProjectActionAttribute(true)]
		public Action<string, bool> UpdateUndoMenuItem = (a, b) => { };
		#endregion

		#region TimeLine
		public const int TopBarHeight = 30;
		public const int TopOfTitleTrack = TopBarHeight;
		/// <summary>
		/// Short value that indicates that the "title track" should be easily accesible regardless of where the trackheader has been scrolled to.
		/// </summary>
		bool alwaysShowTitleTrack;

		public bool TitleTrackDisabled = false;

		[JsonProperty]
		internal List<Guid> G;

		internal List<ZuTimelineObject.ZuTimelineObjectGroup> timelineObjectGroups;
		internal int DefaultTitleTrackHeight = TopBarHeight;
		//records the last time we saved revert to original successfully.
		//protect this with a lock!
		DateTime timeLastRevertSaved = DateTime.MinValue;
		object SaveProjectLocker = new object();
		private ZuProjectSyncer theProjectSyncer;
		public static BackgroundWorker projectLoadWorker;
		private Task asyncSaveTask;

		double playStartTimeStamp = -1;
		int playStartFrameIndex = -1;
		PlayButton lastPlayedFromButton = PlayButton.Blue;

		int lastLoadedFrameIndex = -1;
		const string ProjectThumbnailFilename = "thumbnail.png";

		bool open;
		AnimationFrameCollection lastLoadedFrames;
		bool suspendUpdateAnimationlength;
		bool updatelengthOnResume;

		#region Tap,Slider,Selection Sized Timeline Implementation
		#region Rebuilding Videoclips
		//protect call to RebuildClipDependancies so it doesn't occur more than once concurrently.
		object rebuildClipsLocker = new object();

		#endregion

		#region Selection Outline Drawing Property
		ZuDashStyle selectionRectdash = ZuDashStyle.Dash;
		ZuDashStyle selectionRectInverteddash = ZuDashStyle.Dash;
		int selectionOutLineTicker = 12;
		System.Threading.Timer selectionOutlineTimer;
		#endregion

		RectangleF rectGrabPlayingCursorHeader = RectangleF.Empty;

		public double scrollingFrameCursorX;
		#region zooming/scrolling
		double frameCursorDistFromLeftEdgeWhenScrolling;
		bool userScrollingTimeline;
		bool userPinchZooming;
		#endregion

		#region image cache
		#region BACKGROUND TIMELINE
		/// <summary>
		/// This is an offscreen image representing all visible tracks.
		/// 
		/// </summary>
		ZuImage cachedTimelineImage;
		RectangleF cachedTimelineVisibleRect;
		//use threadsafe property
		bool _shouldClearTimelineCache = false;
		object shouldClearTimelineCacheLocker = new object();
		#endregion

		#region Row headers
		ZuImage rowHeadersCache;
		bool rowHeaderTitleTrackWasVisible;
		object rowHeadersCacheLocker = new object();
		#endregion

		[JsonProperty]
		private int nxtFrameId = 0;

		bool startNewClip = false;
		private object nextFrameIdLocker = new object();

		#endregion

		#region Row Header
		public int TimelineRowHeaderWidth = 50;
		private const int RowHeaderExtra = 0;
		double rowHeaderLastY = 0;
		#endregion
		Guid _captureTrackID = Guid.Empty;


		object capTrackIDLocker = new object();

		double[] spacers = new double[] { 0, 0.25, 0.5, 1, 2, 5, 10, 20, 30, 60, 120, 9999 };
		private List<VideoTrackSafeInfo> safeVideoTracksInfo;
		object safeVideoTrackLocker = new object();

		/// <summary>
		/// Gets list of titles in this project.
		/// </summary>
		[JsonProperty]
		public ZuTitleCollection Titles = new ZuTitleCollection();


		#region TimeLine Values

		public const int FrameVBorder = 4;
		public const float TimelineSliderMinValue = 0;
		//2.885 is the position on the slider mentioned below that we will switch over
		const float ZoomedOutGradient = 2.885f;
		//later in the class it is described how we will switch zooming behaviour.
		const float TLFrameSizeZoomSwitchValue = 30;
		double ZoomedInGradient = 0.1923000067472458;
		const float ZoomedOutAdjustmentValue = 0f;
		double MaximumFrameWidth = 100.0;


		#endregion

		/// <summary>
		/// This is a thumbnail image for each frame. it is used to decrease the amount of images in memory needed to show the timeline
		/// works like a data sized cache.
		/// </summary>
		object thumbnailCacheLocker = new object();
		Dictionary<long, FrameImageThumbnailCache> FrameThumbnailCache = new Dictionary<long, FrameImageThumbnailCache>();
		#endregion

		#region FilmView
		List<WinFormsPointF> lastDrawnPoints = new List<WinFormsPointF>();
		int lastDrawnOnFrameID = -1;
		int lastShapeLineWidth = 1;
		double curFilmViewZoom = 1;
		#endregion

		#region Saving & temp selection sets
		public List<AnimationFrame> FramesToEdit;
		#endregion
		#endregion

		#region Title
		BrataTia.ZuImage imgDragTrack;
		ZuTitle selectedTitle;

		int nDraggingOffset;

		bool waitingForChromaKeyColourSelectionTap = false;

		TimeLineContextMenuStatus _contextMenuStatus;
		#endregion

		#region Tap, Slider, Selection Sized Timeline Gestures

		#region global vars not related to any one gesture

		const float pixClipSnapDist = 25;

		WinFormsPointF draggingPos;
		WinFormsPointF mouseDownPos;

		#region Selection Rect Gesture vars


		RectangleF selectionRect;

		TimelineUserAction curTimeLineAction;
		List<ZuTimelineObject> draggingTimelineObjects;
		List<ZuTimelineObject> clipboardTimelineObjects;

		TimelineLocationInfo draggingStartInfo;

		TimelineLocationInfo curLocationInfo;

		TimelineLocationInfo copyStartInfo;

		int DraggingVideoTrackIndx;
		int DraggingSoundTrackIndx;
		ZuSound selectedSound;
		ZuSound droppingSound;

		ZuVideoClip selectedClipForTrimming;
		ZuVideoClip selectedClipForFadeChange;
		int trimmingStartIndx;
		int trimmingEndIndx;



		internal FadeDrag draggingFade;
		#endregion


		#endregion

		#region gestures

		CutCopyAction LastCutCopyAction = CutCopyAction.Copy;
		#endregion
		#endregion

		#region Drawing Globals
		ZuBrush currentBrush;
		const int DefaultBrushRadius = 20;
		const float DefaultBrushFuzzy = 0.5f;
		ZuBrush.BrushShape DefaultBrushShape = ZuBrush.BrushShape.RoundFuzzy;

		ZuBrush chromaRubber;
		ZuBrush chromaReplacer;
		ZuBrush magicRubber;
		ZuBrush drawingBrush;
		ZuBrush drawingRubber;

		public Action<ZuImage> MagicRubberFrameSelected;

		bool waitingForMagicRubberSourceSelection = false;
		#endregion

		#region Drawing Gestures

		#region Global Vars
		DrawingMode curDrawingMode;
		DrawingSelectionMode curSelectionMode;
		ZuSelectionController curSelectionController;
		DrawingShapes curShapeMode;
		ImageType curImageEditMode;
		WholeClipAction _lastWholeClipAction = WholeClipAction.None;

		ImageType lastImageEditType;
		ZuBrush lastUsedBrush;
		ZuMatrix lastSelectionTransforms;
		ZuMatrix lastSelectionDisplaytoImgTransforms;
		ZuPath lastOrigSelectionPath;
		WinFormsPointF lastFillPoint;
		ZuColor lastFillColor;
		int lastFillTolerance;
		WinFormsPointF lastShapeStartPoint;
		WinFormsPointF lastShapeEndPoint;
		ZuColor lastShapeFillColor;
		ZuColor lastShapeLineColor;
		DrawingShapes lastDrawnShape;
		DrawingLayer.ShapeFillMode lastShapeFillMode;
		bool applyAnimatedGifToMultipleFramesOnDeselect = false;
		#endregion
		#endregion

		#region Clipboard globals

		//if a clip has been completly trimmed we save all info in here about which frames were trimmed and 
		//where they should go.
		ArrayList CopiedClipIDs = new ArrayList();
		ArrayList CopyFramesClipBoard = new ArrayList();
		ArrayList CopyClipFramesClipBoard = new ArrayList();



		#endregion

		#region Undo Redo
		const int maxUndos = 25;
		bool UndoStateSavingSuspended = false;

		UndoActionType pendingUndoActions = UndoActionType.None;

		List<UndoInfo> UndoActions = new List<UndoInfo>();
		List<UndoInfo> RedoActions = new List<UndoInfo>();
		List<string> DrawingMultiSelectUndoList = new List<string>();
		List<string> DrawingMultiSelectRedoList = new List<string>();
		UndoRedoList<SingleFrameEditUndoInfo> SingleCapturedFrameEditUndoRedos = new UndoRedoList<SingleFrameEditUndoInfo>(maxUndos);
		UndoRedoList<SingleFrameEditUndoInfo> SingleDrawingFrameEditUndoRedos = new UndoRedoList<SingleFrameEditUndoInfo>(maxUndos);
		UndoRedoList<WholeClipUndoInfo> WholeClipUndoRedos = new UndoRedoList<WholeClipUndoInfo>(maxUndos);
		#endregion

		#region Capture
		/// <summary>
		/// Gets the images that represent an entire clipped segment that was just modified
		/// this is used when capturing a whole film segment to write it to disk.
		/// The contents of this page will vary depending on what action is going on.
		/// FrameID -> Multiple cached frames as MultipleImageClipboard
		/// ImageID -> Original Imported image.
		/// </summary>
		ZuMultipleImagesInClipboard capturedFramesMultipleImageClipboard;

		volatile bool wholeClipProcessingActionIsUnderway = false;
		Task wholeClipProcessingTask;
		CancellationTokenSource wholeClipProcessingCancellationSource;
		Action ActionAfterCancelingWholeClipProcessing;
		#endregion

		#region Current Playback Status
		private PlayBackMode currentPlayBackMode = PlayBackMode.Stopped;
		public volatile bool RefreshingDisplay;
		#endregion

		#region Properties
		public static Zu3DProject theProject{
			get { return _theProject; }
		}

		public static bool Exists {
			get { return _theProject != null; }
		}
		#endregion
	}
}
