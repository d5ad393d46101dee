/*
 * Keeps a project's video tracks and their order, samples a live camera image to decide when to
 * capture a frame automatically, and reports progress for nested background tasks. Tracks are held
 * twice: an array of every track ever created, and an ordered list of track IDs that sets display
 * order and decides which tracks are live; tracks missing from the ID list are flagged Deleted
 * rather than removed, so saved ID lists can bring them back on undo or redo. The enumerator walks
 * the ID list and looks each track up in the array by ID. The auto-capture singleton compares each
 * sampled frame with the previous one on a worker task, then asks the project to capture on the
 * calling context once the image has changed and then held still. The task reporter keeps a stack
 * of tasks and forwards events to its global handlers only for the task on top.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BrataTia;
using static BrataTia.ChromaKey;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using System.Collections;

namespace BeldaRex
{
    /// <summary>
    /// Yields tracks in the order of the ID list, not the array order, so display order is kept
    /// apart from where tracks sit in the array.
    /// </summary>
    public class VideoTracksEnum : IEnumerator
    {
        public ZuVideoTrack[] _videoTracks;
        public List<VidTrackInfo> _videoTracksInfo;

        // Enumerators are positioned before the first element
        // until the first MoveNext() call.
        int position = -1;

        public VideoTracksEnum(ZuVideoTrack[] videoTracks, List<VidTrackInfo> videoTracksInfo)
        {
            _videoTracks = videoTracks;
            _videoTracksInfo = videoTracksInfo;
        }

        /// <summary>
        /// Bounded only by the ID list: with 3 IDs it returns true for positions 0, 1 and 2 and
        /// false at 3, whatever the array length.
        /// </summary>
        public bool MoveNext()
        {
            position++;
            return (position < _videoTracksInfo.Count);
        }

        public void Reset()
        {
            position = -1;
        }

        object IEnumerator.Current
        {
            get
            {

                return Current;
            }
        }

        /// <summary>
        /// Looked up again on each read by a linear scan of the array for the ID at the current
        /// position, and null when no array entry has that ID. It does not skip tracks flagged
        /// Deleted. Reading it before MoveNext has returned true indexes the list at -1 and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ZuVideoTrack Current
        {
            get
            {
                foreach (ZuVideoTrack theTrack in _videoTracks)
                {
                    if (theTrack.VideoTrackID == _videoTracksInfo[position].TrackID)
                    {
                        return theTrack;
                    }
                }
                return null;
            }
        }

    }


    /// <summary>
    /// Holds one track ID as an entry of the ordered ID list. JSON writes only TrackID because of
    /// opt-in serialization, and binary serialization goes through the ISerializable members below.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class VidTrackInfo : ISerializable
    {
        [JsonProperty]
        public Guid TrackID;

        public VidTrackInfo()
        {

        }

        /// <summary>
        /// An exception while reading is swallowed, so TrackID keeps its default value.
        /// </summary>
        private VidTrackInfo(SerializationInfo info,
            StreamingContext ctxt)
        {
            try
            {
                TrackID = (Guid)info.GetValue("TrackID", typeof(Guid));
            }
            catch { }
        }

        #region ISerializable Members - doesn't call base...

        [System.Security.Permissions.SecurityPermission(
                    System.Security.Permissions.SecurityAction.Demand,
                    SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info,
                        StreamingContext ctxt)
        {
            // Written under the same key that the deserialization constructor reads.
            info.AddValue("TrackID", TrackID);
        }
        #endregion

        /// <summary>
        /// Builds a separate object with the same ID, so lists copied for undo do not share entries
        /// with the live list.
        /// </summary>
        public VidTrackInfo(VidTrackInfo infoToCopy)
        {
            TrackID = infoToCopy.TrackID;
        }

    }

    /// <summary>
    /// Owns all tracks of a project. theList may still hold tracks that were removed from view;
    /// VideoTracksInfo decides which tracks are shown and in what order; the two undo stacks hold
    /// earlier copies of VideoTracksInfo.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    class ZuVideoTrackList : ISerializable, IEnumerable
    {
        [JsonProperty]
        ZuVideoTrack[] theList = new ZuVideoTrack[1];

        [JsonProperty]
        List<VidTrackInfo> VideoTracksInfo = new List<VidTrackInfo>();

        /// <summary>
        /// Stacks of List&lt;VidTrackInfo&gt; with the newest copy at index 0. They carry no
        /// JsonProperty and GetObjectData does not write them, so they are not serialized and begin
        /// empty for a loaded or copied list.
        /// </summary>
        System.Collections.ArrayList UndoVideoTrackLists = new System.Collections.ArrayList();
        System.Collections.ArrayList RedoVideoTrackLists = new System.Collections.ArrayList();

        public ZuVideoTrackList()
        {

        }

        /// <summary>
        /// Field initializers run before this body, so the ID list is always empty here and one
        /// first track is always created.
        /// </summary>
        public ZuVideoTrackList(bool init, Zu3DProject projRef)
        {
            if (VideoTracksInfo.Count == 0)
                CreateNewVideoTrackBelow(projRef);
        }

        /// <summary>
        /// Copies the ID list entry by entry, then deep-copies only the tracks whose ID is in that
        /// list, packing them in array order. Example: array [A, B, C] where B was removed and IDs
        /// [C, A] give the array [A', C'] and IDs [C, A]; enumeration still yields C then A.
        /// </summary>
        private ZuVideoTrackList(ZuVideoTrackList listToCopy, bool recreateVideoProvdiers)
        {
            VideoTracksInfo = new List<VidTrackInfo>();
            foreach (VidTrackInfo trackInfo in listToCopy.VideoTracksInfo)
            {
                VideoTracksInfo.Add(new VidTrackInfo(trackInfo));
            }

            theList = new ZuVideoTrack[listToCopy.VideoTracksInfo.Count];
            int indx = 0;
            for (int i = 0; i < listToCopy.theList.Length; i++)
            {
                bool found = false;
                foreach (VidTrackInfo trackInfo in listToCopy.VideoTracksInfo)
                {
                    if (trackInfo.TrackID == listToCopy.theList[i].VideoTrackID)
                    {
                        found = true;
                        break;
                    }
                }
                // The index check keeps writes inside the new array, which is sized to the ID
                // count.
                if (found && indx < theList.Length)
                {
                    theList[indx++] = listToCopy.theList[i].CreateFullCopy(recreateVideoProvdiers);
                }

            }

        }

        /// <summary>
        /// The copy starts with empty undo and redo stacks, because the private constructor does
        /// not copy them.
        /// </summary>
        public ZuVideoTrackList CreateFullCopy(bool recreateVideoProvdiers)
        {
            ZuVideoTrackList newList = new ZuVideoTrackList(this, recreateVideoProvdiers);
            return newList;
        }

        /// <summary>
        /// Accepts theList stored either as an array or as a List of tracks. When no ID list can be
        /// read, the list is rebuilt from the non-null array entries in array order.
        /// </summary>
        private ZuVideoTrackList(SerializationInfo info,
            StreamingContext ctxt)
        {
            try
            {
                theList = (ZuVideoTrack[])info.GetValue("theList", typeof(ZuVideoTrack[]));
            }
            catch
            {
                List<ZuVideoTrack> list = (List<ZuVideoTrack>)info.GetValue("theList", typeof(List<ZuVideoTrack>));
                theList = list.ToArray();
            }
            try
            {
                VideoTracksInfo = (List<VidTrackInfo>)info.GetValue("VideoTracksInfo", typeof(List<VidTrackInfo>));
            }
            catch
            {
                // The argument only sets capacity; the list is empty and is filled by the block
                // below.
                VideoTracksInfo = new List<VidTrackInfo>(theList.Length);
            }

            // Also runs when an ID list was read but is empty.
            if (VideoTracksInfo.Count == 0)
            {
                for (int i = 0; i < theList.Length; i++)
                {
                    if (theList[i] != null)
                    {
                        VidTrackInfo info2 = new VidTrackInfo();
                        info2.TrackID = theList[i].VideoTrackID;
                        VideoTracksInfo.Add(info2);
                    }
                }
            }

        }

        #region ISerializable Members - doesn't call base...

        [System.Security.Permissions.SecurityPermission(
                    System.Security.Permissions.SecurityAction.Demand,
                    SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info,
                        StreamingContext ctxt)
        {
            info.AddValue("theList", theList);
            info.AddValue("VideoTracksInfo", VideoTracksInfo);
        }
        #endregion
        //IEnumerable
        IEnumerator IEnumerable.GetEnumerator()
        {
            return (IEnumerator)GetEnumerator();
        }

        //IEnumerable
        public VideoTracksEnum GetEnumerator()
        {
            // Hands the enumerator the current array and list references; if theList is replaced
            // later by growth, an enumerator made earlier still walks the old array.
            return new VideoTracksEnum(theList, VideoTracksInfo);
        }

        /// <summary>
        /// The index is a display position in the ID list; the result is null when the track there
        /// is flagged Deleted, and an index out of range throws.
        /// </summary>
        internal ZuVideoTrack this[int index]
        {
            get
            {
                ZuVideoTrack theTrack = GetTrack(VideoTracksInfo[index].TrackID);
                return theTrack;
            }
        }

        /// <summary>
        /// Takes the first array entry with the ID and hides it by returning null when it is
        /// flagged Deleted, as well as when no entry matches.
        /// </summary>
        internal ZuVideoTrack GetTrack(Guid trackID)
        {
            ZuVideoTrack theTrack = null;
            for (int i = 0; i < theList.Length; i++)
            {
                if (theList[i].VideoTrackID == trackID)
                {
                    theTrack = theList[i];
                    break;
                }
            }
            if (theTrack != null && !theTrack.Deleted)
            {
                return theTrack;
            }

            return null;
        }

        /// <summary>
        /// Position in display order, or -1 when the ID is not in the list.
        /// </summary>
        internal int GetTrackIndx(Guid trackID)
        {
            return VideoTracksInfo.FindIndex(o => o.TrackID == trackID);
        }

        /// <summary>
        /// Places a new track in the array only. The array grows by one when its last slot is in
        /// use: length 1 with slot 0 filled becomes length 2, and the track goes into slot 1.
        /// Callers must add the ID to VideoTracksInfo, or the track is never enumerated or counted.
        /// </summary>
        private ZuVideoTrack CreateNewVideoTrack(Zu3DProject projRef)
        {
            ZuVideoTrack newTrack = new ZuVideoTrack(projRef);
            if (theList[theList.Length - 1] != null)
            {
                ZuVideoTrack[] newTrackList = new ZuVideoTrack[theList.Length + 1];
                for (int i = 0; i < theList.Length; i++)
                    newTrackList[i] = theList[i];
                theList = newTrackList;
            }

            theList[theList.Length - 1] = newTrack;
            return newTrack;
        }

        /// <summary>
        /// Appends the ID, so the new track becomes the bottom track.
        /// </summary>
        internal ZuVideoTrack CreateNewVideoTrackBelow(Zu3DProject projRef)
        {
            ZuVideoTrack newTrack = CreateNewVideoTrack(projRef);
            VidTrackInfo info = new VidTrackInfo();
            info.TrackID = newTrack.VideoTrackID;
            VideoTracksInfo.Add(info);
            return newTrack;
        }

        /// <summary>
        /// Inserts the ID at 0, so the new track becomes the top track.
        /// </summary>
        internal ZuVideoTrack CreateNewVideoTrackAbove(Zu3DProject projRef)
        {
            ZuVideoTrack newTrack = CreateNewVideoTrack(projRef);
            VidTrackInfo info = new VidTrackInfo();
            info.TrackID = newTrack.VideoTrackID;
            VideoTracksInfo.Insert(0, info);
            return newTrack;
        }

        /// <summary>
        /// The index is clamped to the valid insert range: with 3 tracks, 7 becomes 3 (append) and
        /// -2 becomes 0.
        /// </summary>
        internal ZuVideoTrack CreateNewVideoTrackAtIndex(Zu3DProject projRef, int indx)
        {
            ZuVideoTrack newTrack = CreateNewVideoTrack(projRef);
            VidTrackInfo info = new VidTrackInfo();
            info.TrackID = newTrack.VideoTrackID;

            if (indx < 0)
                indx = 0;
            if (indx > VideoTracksInfo.Count)
                indx = VideoTracksInfo.Count;

            VideoTracksInfo.Insert(indx, info);
            return newTrack;
        }

        /// <summary>
        /// Flags the track Deleted and drops its ID, but keeps the track in the array so an undo of
        /// the ID list can unflag it. An index at or past Count does nothing.
        /// </summary>
        internal void RemoveAt(int indx)
        {
            if (indx < VideoTracksInfo.Count)
            {
                ZuVideoTrack theTrack = GetTrack(VideoTracksInfo[indx].TrackID);
                theTrack.Deleted = true;
                VideoTracksInfo.RemoveAt(indx);
            }
        }

        /// <summary>
        /// Counts the displayed tracks in the ID list, not the array slots.
        /// </summary>
        internal int Count
        {
            get
            {
                return VideoTracksInfo.Count;
            }
        }

        /// <summary>
        /// Highest LastFrameIndx over the listed tracks that are not flagged Deleted, or 0 when
        /// there are none.
        /// </summary>
        internal int LastNonEmptyFrameIndx
        {
            get
            {
                int lastNonEmptyFrameIndx = 0;
                foreach (ZuVideoTrack theTrack in this)
                    if (!theTrack.Deleted)
                        lastNonEmptyFrameIndx = Math.Max(lastNonEmptyFrameIndx, theTrack.LastFrameIndx);
                return lastNonEmptyFrameIndx;
            }
        }

        /// <summary>
        /// Saves per-track state in each track; this is separate from the undo stack of the ID list
        /// in this class.
        /// </summary>
        public void SaveClipsForUndo()
        {
            foreach (ZuVideoTrack theTrack in this)
            {
                if (!theTrack.Deleted)
                    theTrack.SaveStateForUndo(ZuVideoTrack.UndoMode.ClipsOnly);
            }
        }

        public void SaveFrameListsForUndo()
        {
            foreach (ZuVideoTrack theTrack in this)
            {
                if (!theTrack.Deleted)
                    theTrack.SaveStateForUndo(ZuVideoTrack.UndoMode.ClipsAndFrames);
            }
        }


        /// <summary>
        /// Both undo paths run the same per-track Undo; only redo passes the mode through to the
        /// tracks.
        /// </summary>
        internal bool UndoFramesList()
        {
            return UndoVideoTracksChanges();
        }

        internal bool UndoClipChanges()
        {
            return UndoVideoTracksChanges();
        }

        internal bool RedoFramesList()
        {
            return RedoVideoTracksChanges(ZuVideoTrack.UndoMode.ClipsAndFrames);
        }

        internal bool RedoClipChanges()
        {
            return RedoVideoTracksChanges(ZuVideoTrack.UndoMode.ClipsOnly);
        }


        /// <summary>
        /// True when at least one track reported a successful undo; every listed track is still
        /// asked, since |= does not stop early.
        /// </summary>
        private bool UndoVideoTracksChanges()
        {
            bool undoSuccessful = false;
            foreach (ZuVideoTrack theTrack in this)
            {
                if (!theTrack.Deleted)
                {
                    bool newUndoSuccessful = theTrack.Undo();
                    undoSuccessful |= newUndoSuccessful;
                }
            }
            return undoSuccessful;
        }


        /// <summary>
        /// Passes the mode to each track's Redo and returns true when any track redid something.
        /// </summary>
        private bool RedoVideoTracksChanges(ZuVideoTrack.UndoMode lastUndoMode)
        {
            bool redoedClips = false;
            foreach (ZuVideoTrack theTrack in this)
            {
                if (!theTrack.Deleted)
                {
                    bool newRedoedClips = theTrack.Redo(lastUndoMode);
                    redoedClips |= newRedoedClips;
                }
            }
            return redoedClips;
        }


        /// <summary>
        /// destIndx is an insert position counted before the moved entry is removed, and -1 means
        /// no target. Moving down takes one off it, because removal shifts later entries up.
        /// Example with [A, B, C, D]: start 0 and dest 4 give dest 3 and [B, C, D, A]; start 0 and
        /// dest 3 give dest 2 and [B, C, A, D].
        /// </summary>
        public void MoveVideoTrack(int startIndx, int destIndx, bool below)
        {
            if (destIndx == -1)
                return;

            if (destIndx > startIndx)
                destIndx--;

            if (destIndx == startIndx)
                return;

            // A destination outside the current list leaves the order unchanged.
            if (destIndx < VideoTracksInfo.Count && destIndx >= 0)
            {
                VidTrackInfo trackInfo = VideoTracksInfo[startIndx];

                VideoTracksInfo.RemoveAt(startIndx);

                if (destIndx == -1)
                    return;

                VideoTracksInfo.Insert(destIndx, trackInfo);
            }
        }


        /// <summary>
        /// Pushes a copy of the current order onto the undo stack. The cap of 10 is applied to this
        /// stack only when RedoVideoTrackState pushes onto it.
        /// </summary>
        internal void SaveVideoTrackListForUndo()
        {
            List<VidTrackInfo> copyOfCurList = new List<VidTrackInfo>();
            foreach (VidTrackInfo trackInfo in VideoTracksInfo)
            {
                copyOfCurList.Add(new VidTrackInfo(trackInfo));
            }
            UndoVideoTrackLists.Insert(0, copyOfCurList);
        }


        /// <summary>
        /// Saves the current order onto the redo stack, then makes the newest saved order live and
        /// brings the Deleted flags in line with it.
        /// </summary>
        internal bool UndoVideoTrackState()
        {
            if (UndoVideoTrackLists.Count > 0)
            {
                // With 10 or more saved orders, the entry at index 9 is dropped before the push,
                // so a stack of 10 stays at 10.
                if (RedoVideoTrackLists.Count >= 10)
                {
                    List<VidTrackInfo> lastRedoVideoTrack = (List<VidTrackInfo>)RedoVideoTrackLists[9];
                    RedoVideoTrackLists.RemoveAt(9);
                }

                List<VidTrackInfo> copyOfCurList = new List<VidTrackInfo>();
                foreach (VidTrackInfo trackInfo in VideoTracksInfo)
                {
                    copyOfCurList.Add(new VidTrackInfo(trackInfo));
                }
                RedoVideoTrackLists.Insert(0, copyOfCurList);

                // The saved list object itself becomes the live list; it is taken off the stack
                // below, so nothing else holds it.
                VideoTracksInfo = (List<VidTrackInfo>)UndoVideoTrackLists[0];

                // Tracks whose ID is in the restored order are unflagged and all others are
                // flagged Deleted, so a track removed after the save comes back and a track added
                // after it is hidden.
                for (int i = 0; i < theList.Length; i++)
                {
                    bool found = false;
                    foreach (VidTrackInfo trackInfo in VideoTracksInfo)
                    {
                        if (trackInfo.TrackID == theList[i].VideoTrackID)
                        {
                            found = true;
                            theList[i].Deleted = false;

                        }
                    }
                    if (!found)
                        theList[i].Deleted = true;
                }

                UndoVideoTrackLists.RemoveAt(0);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Mirror of UndoVideoTrackState: the current order goes onto the undo stack and the newest
        /// redo order becomes live.
        /// </summary>
        internal bool RedoVideoTrackState()
        {
            if (RedoVideoTrackLists.Count > 0)
            {
                if (UndoVideoTrackLists.Count >= 10)
                {
                    List<VidTrackInfo> lastUndoVideoTrack = (List<VidTrackInfo>)UndoVideoTrackLists[9];
                    UndoVideoTrackLists.RemoveAt(9);
                }

                List<VidTrackInfo> copyOfCurList = new List<VidTrackInfo>();
                foreach (VidTrackInfo trackInfo in VideoTracksInfo)
                {
                    copyOfCurList.Add(new VidTrackInfo(trackInfo));
                }
                UndoVideoTrackLists.Insert(0, copyOfCurList);

                VideoTracksInfo = (List<VidTrackInfo>)RedoVideoTrackLists[0];

                for (int i = 0; i < theList.Length; i++)
                {
                    bool found = false;
                    foreach (VidTrackInfo trackInfo in VideoTracksInfo)
                    {
                        if (trackInfo.TrackID == theList[i].VideoTrackID)
                        {
                            found = true;
                            theList[i].Deleted = false;
                        }
                    }
                    if (!found)
                        theList[i].Deleted = true;
                }

                RedoVideoTrackLists.RemoveAt(0);
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Lazily created singleton that watches the live image and triggers a project capture once the
    /// scene has changed and then held still.
    /// </summary>
    public class ZuAutoCapture
    {
        #region singleton
        private static ZuAutoCapture instance;

        public static ZuAutoCapture Instance
        {
            get
            {
                if (instance == null)
                    instance = new ZuAutoCapture();
                return instance;
            }
        }
        #endregion

        private bool autoCapture = false;
        /// <summary>
        /// Every frame is reduced to this size before comparison, which keeps the per-frame
        /// comparison cheap.
        /// </summary>
        private BrataTia.SizeF autoCaptureCompareSize = new BrataTia.SizeF(160, 120);

        /// <summary>
        /// Gate for CheckForAutoCapture: it is closed while a frame is analysed or a capture is
        /// pending, and reopened by the continuation or by ImageCaptured.
        /// </summary>
        public bool autoCaptureReadyForNextImage = true;
        private HSL[] lastAutoCaptureHist = null;
        private ZuImage lastAutoCaptureCapturedSmgImg = null;
        private HSL[] lastAutoCaptureCapturedHist = null;

        /// <summary>
        /// Number of consecutive frames that differ from the previous frame by less than
        /// autoCaptureFrameSameThreshold, counted only after a change was seen.
        /// </summary>
        private int autoCapNumberSteadyShots = 0;
        private bool autoCaptureFramechanged = false;
        /// <summary>
        /// A difference above this value marks the scene as changed.
        /// </summary>
        private int autoCaptureHandInThreshold = 10000;
        private int autoCaptureHandOutThreshold = 1400; //not used now
        private int autoCaptureFrameSameThreshold = 1;
        private int autoCapRequiredNumberSteadyShots = 3;

        /// <summary>
        /// When set, it receives a copy of the unprocessed frame with the difference image drawn
        /// over it.
        /// </summary>
        public Action<ZuImage> procImage;
        private ZuImage lastAutoCaptureSmgImg;
        int MF = 11;

        /// <summary>
        /// Written on the worker task and read through DifferenceToLast.
        /// </summary>
        long differenceToLast;

        /// <summary>
        /// Carries two difference values; CheckForAutoCapture passes the same number for both.
        /// </summary>
        public class AutoCaptureThresholdEventArgs : EventArgs
        {
            double curDifference;
            double differenceToCaptured;

            public AutoCaptureThresholdEventArgs(double curDiff, double diffToCaptured)
            {
                this.curDifference = curDiff;
                this.differenceToCaptured = diffToCaptured;
            }

            public double DifferenceToLast
            {
                get { return curDifference; }
            }

            public double DifferenceToCaptured
            {
                get { return differenceToCaptured; }
            }
        }

        private ZuAutoCapture()
        {
            Zu3DProject.SetProjectDelegates += new EventHandler(Zu3DProject_SetProjectDelegates);
        }

        private void Zu3DProject_SetProjectDelegates(object sender, EventArgs e)
        {
        }

        public int HandInThreshold
        {
            get
            {
                return autoCaptureHandInThreshold;
            }
            set
            {
                autoCaptureHandInThreshold = value;
            }
        }

        public int HandOutThreshold
        {
            get
            {
                return autoCaptureHandOutThreshold;
            }
            set
            {
                autoCaptureHandOutThreshold = value;
            }
        }

        public int AutoCaptureFrameSameThreshold
        {
            get
            {
                return autoCaptureFrameSameThreshold;
            }
            set
            {
                autoCaptureFrameSameThreshold = value;
            }
        }

        public int AutoCapRequiredNumberSteadyShots
        {
            get
            {
                return autoCapRequiredNumberSteadyShots;
            }
            set
            {
                autoCapRequiredNumberSteadyShots = value;
            }
        }

        public bool AutoCapture
        {
            get
            {
                return autoCapture;
            }
            set
            {
                autoCapture = value;
            }
        }

        public int NumberSteadyShots
        {
            get
            {
                return autoCapNumberSteadyShots;
            }
        }

        /// <summary>
        /// Reads and writes the same field as AutoCapture.
        /// </summary>
        public bool AutoCapture1
        {
            get
            {
                return autoCapture;
            }
            set
            {
                autoCapture = value;
            }
        }

        public long DifferenceToLast
        {
            get
            {
                return differenceToLast;
            }
        }

        public event EventHandler OnAutoCaptureFrameChanged;

        public event EventHandler OnAutoCapturedFrameReverted;

        public event EventHandler OnAutoCaptureFrameTaken;

        public event EventHandler<AutoCaptureThresholdEventArgs> OnAutoCaptureDifferenceChanged;

        public event EventHandler OnNumberSteadyShotsChanged;

        /// <summary>
        /// Runs one sampling step and returns at once; the comparison runs on a worker task. The
        /// continuation is scheduled with TaskScheduler.FromCurrentSynchronizationContext, so the
        /// caller needs a synchronization context or that call throws InvalidOperationException.
        /// </summary>
        public void CheckForAutoCapture()
        {
            if (!autoCaptureReadyForNextImage)
                return;

            ZuImage currentImage = null;

            currentImage = ZuLiveImage.Instance.GetCopyOfSize(autoCaptureCompareSize);

            // With no live image yet (before the camera's first frame) it returns before closing
            // the gate, so the next check runs.
            if (currentImage == null)
                return;

            // Closed before the task starts, so overlapping calls return early until this frame is
            // handled.
            autoCaptureReadyForNextImage = false;

            // Unprocessed copy kept for the overlay sent to procImage, because currentImage is
            // about to be replaced by its edge-detected form.
            ZuImage moo = currentImage.Clone();
            moo.EnterWindowsThreadSafeMode();

            // Both the current frame and the stored previous frame go through the same edge
            // detection and normalisation, so their difference measures changes in structure.
            currentImage = ZuImageTools.EdgeDetection(currentImage);
            currentImage = ZuImageTools.NormaliseImage(currentImage);

            currentImage.EnterWindowsThreadSafeMode();
            bool takeNewFRame = false;

            // Example with HandIn 10000, FrameSame 1 and Required 3: a frame differing by 12000
            // sets the changed flag, but its own difference is not below 1, so the count resets to
            // 0 in the same pass; the next frames with difference 0 count 1, 2, 3, 4, and on the
            // fourth the count exceeds 3 and a capture is requested.
            Task.Factory.StartNew(() =>
            {
                HSL[] currentHist = ZuImageTools.CreateHistogram(currentImage);

                // The first sample has nothing to compare with, so it is only stored.
                if (lastAutoCaptureSmgImg != null)
                {
                    differenceToLast = (ZuImageTools.CompareImages(currentImage, lastAutoCaptureSmgImg) / 1);

                    ZuImage differenceImg = ZuImageTools.ShowDifferenceImages(currentImage, lastAutoCaptureSmgImg);

                    if (procImage != null)
                    {
                        BrataTiaContext normalGraphic = BrataTiaContext.FromImage(moo);
                        normalGraphic.DrawImage(differenceImg, new BrataTia.RectangleF(0, 0, moo.Width, moo.Height), true);
                        procImage(normalGraphic.UnderLyingImage);
                        normalGraphic.Dispose();
                    }

                    if (OnAutoCaptureDifferenceChanged != null)
                        OnAutoCaptureDifferenceChanged(this, new AutoCaptureThresholdEventArgs(DifferenceToLast, DifferenceToLast));

                    Console.WriteLine("Cur: " + DifferenceToLast);
                    if (DifferenceToLast > autoCaptureHandInThreshold)
                    {
                        if (OnAutoCaptureFrameChanged != null)
                            OnAutoCaptureFrameChanged(this, null);

                        autoCaptureFramechanged = true;
                        Console.WriteLine("FRAME CHANGED");
                    }

                    if (autoCaptureFramechanged)
                    {
                        if (DifferenceToLast < autoCaptureFrameSameThreshold)
                            autoCapNumberSteadyShots++;
                        else
                            autoCapNumberSteadyShots = 0;

                        if (OnNumberSteadyShotsChanged != null)
                            OnNumberSteadyShotsChanged(this, null);

                        if (autoCapNumberSteadyShots > autoCapRequiredNumberSteadyShots)
                        {
                            if (OnAutoCaptureFrameTaken != null)
                                OnAutoCaptureFrameTaken(this, null);

                            Console.WriteLine("TAKE FRAME");
                            takeNewFRame = true;
                            autoCapNumberSteadyShots = 0;    //prime autoCapture again
                            autoCaptureFramechanged = false;     //reset                     

                        }
                    }
                }

                // Stored on every pass, so each frame is compared with the one sampled just before
                // it, not with the last captured frame.
                lastAutoCaptureSmgImg = currentImage;

                // Waiting 50 ms before the task ends delays reopening the gate, which throttles
                // sampling when no capture follows.
                if (!takeNewFRame)
                    Thread.Sleep(50);

                lastAutoCaptureHist = currentHist;
            }).ContinueWith(new Action<Task>(tt =>
            {
                // Runs after the worker finishes, so it sees the worker's write to the captured
                // local takeNewFRame. On capture the gate stays closed until ImageCaptured reopens
                // it.
                if (takeNewFRame)
                {
                    Zu3DProject.theProject.UserCaptureNewImage(1);
                }
                else
                {
                    autoCaptureReadyForNextImage = true;
                }
                takeNewFRame = false;
            }), TaskScheduler.FromCurrentSynchronizationContext());

        }

        /// <summary>
        /// Disposes the previous stored capture, reduces the new image through the same resize,
        /// edge detection and normalisation steps, stores its histogram and reopens the gate that
        /// CheckForAutoCapture left closed.
        /// </summary>
        public void ImageCaptured(ZuImage newImage)
        {
            if (lastAutoCaptureCapturedSmgImg != null)
                lastAutoCaptureCapturedSmgImg.Dispose();

            lastAutoCaptureCapturedSmgImg = ZuImageTools.ResizeImage(newImage, autoCaptureCompareSize);
            lastAutoCaptureCapturedSmgImg = ZuImageTools.EdgeDetection(lastAutoCaptureCapturedSmgImg);
            lastAutoCaptureCapturedSmgImg = ZuImageTools.NormaliseImage(lastAutoCaptureCapturedSmgImg);
            lastAutoCaptureCapturedHist = ZuImageTools.CreateHistogram(lastAutoCaptureCapturedSmgImg);
            lastAutoCaptureCapturedSmgImg.EnterWindowsThreadSafeMode();
            autoCaptureReadyForNextImage = true;



        }

    }

    /// <summary>
    /// Singleton that tracks nested background tasks on a stack. Only the task on top reaches the
    /// MostRecent handlers; each task also raises its own events.
    /// </summary>
    public class ZuBackgroundTaskReporter
    {
        private static ZuBackgroundTaskReporter _taskReporter;

        /// <summary>
        /// Plain public delegate fields rather than events, so assigning with = replaces any
        /// handler already set.
        /// </summary>
        public EventHandler<BackgroundTaskEventArgs> MostRecentBackgroundTaskStarted;
        public EventHandler<BackgroundTaskEventArgs> MostRecentBackgroundTaskProgressChanged;
        public EventHandler<BackgroundTaskEventArgs> MostRecentBackgroundTaskComplete;

        public enum TaskStatus
        {
            Started,
            ProgressChanged,
            Finished
        }

        /// <summary>
        /// The top is the task added most recently; finished tasks stay in the stack until every
        /// task above them has finished too.
        /// </summary>
        private Stack<ReportingTask> activeTasks = new Stack<ReportingTask>();

        private ZuBackgroundTaskReporter()
        {
        }

        public static ZuBackgroundTaskReporter TheTaskReporter
        {
            get
            {
                if (_taskReporter == null)
                    _taskReporter = new ZuBackgroundTaskReporter();

                return _taskReporter;
            }
        }

        /// <summary>
        /// Counts tasks in the stack that are not finished, since finished tasks below the top can
        /// remain there.
        /// </summary>
        private int NumOfActiveTasks
        {
            get
            {
                int count = 0;
                foreach (ReportingTask activeTask in activeTasks)
                {
                    if (activeTask.CurrentStatus != TaskStatus.Finished)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Ignored once the task is finished or when the stack is empty. Null messages fall back to
        /// the task's defaults; the global handler runs only when this task is on top, and the
        /// task's own subscribers are always told.
        /// </summary>
        private void ProgressChanged(ReportingTask newTask, int progress, string shrtMes, string longMes)
        {
            if (activeTasks.Count == 0)
                return;

            ReportingTask newTask1 = newTask;

            if (newTask1.CurrentStatus != TaskStatus.Finished)
                newTask1.CurrentStatus = TaskStatus.ProgressChanged;
            else
                return;
            newTask1.Progress = progress;

            if (shrtMes == null)
                shrtMes = newTask1.DefaultShortMessage;
            if (longMes == null)
                longMes = newTask1.DefaultLongMessage;

            BackgroundTaskEventArgs e = new BackgroundTaskEventArgs(TaskStatus.ProgressChanged, shrtMes, longMes, progress, NumOfActiveTasks);

            if (activeTasks.Peek().TasKID == newTask1.TasKID && MostRecentBackgroundTaskProgressChanged != null)
                MostRecentBackgroundTaskProgressChanged(newTask1, e);
            newTask.triggerTaskProgressChanged(e);
        }

        /// <summary>
        /// Pushes a new task and wires its internal delegates to the handlers below, so invoking
        /// TaskStarted, TaskProgressChanged, TaskProgressChangedWithMessage or TaskComplete on the
        /// task drives this reporter.
        /// </summary>
        public ReportingTask AddNewTask(string shortMessage, string longMessage)
        {
            ReportingTask newTask = new ReportingTask(shortMessage, longMessage);
            activeTasks.Push(newTask);

            // The stored status becomes ProgressChanged; Started appears only in the event args
            // sent out.
            newTask.TaskStarted += () =>
            {
                ReportingTask newTask1 = newTask;
                newTask1.CurrentStatus = TaskStatus.ProgressChanged;
                newTask1.Progress = 0;

                BackgroundTaskEventArgs e = new BackgroundTaskEventArgs(TaskStatus.Started, newTask1.DefaultShortMessage, newTask1.DefaultLongMessage, 0, NumOfActiveTasks);

                if (activeTasks.Peek().TasKID == newTask1.TasKID && MostRecentBackgroundTaskStarted != null)
                    MostRecentBackgroundTaskStarted(newTask, e);
                newTask.triggerTaskStarted(e);
            };

            newTask.TaskProgressChangedWithMessage += (int progress, string shrtMes, string longMes) =>
            {
                ProgressChanged(newTask, progress, shrtMes, longMes);
            };

            newTask.TaskProgressChanged += (progress) =>
            {
                ProgressChanged(newTask, progress, null, null);
            };

            // Only completion of the top task reaches the global handler. Example with stack [C,
            // B, A], C on top: B completing leaves it in place; C completing then pops C and B and
            // re-sends A's progress so listeners show A.
            newTask.TaskComplete += () =>
            {
                ReportingTask newTask1 = newTask;
                newTask1.CurrentStatus = TaskStatus.Finished;
                newTask1.Progress = 100;

                BackgroundTaskEventArgs e = new BackgroundTaskEventArgs(TaskStatus.Finished, newTask1.DefaultShortMessage, newTask1.DefaultLongMessage, 0, NumOfActiveTasks);

                if (activeTasks.Count > 0 && activeTasks.Peek().TasKID == newTask1.TasKID)
                {
                    if (MostRecentBackgroundTaskComplete != null)
                        MostRecentBackgroundTaskComplete(newTask1, e);
                    clearAnyTopFinishedTasks();

                    if (activeTasks.Count > 0)
                    {
                        ReportingTask newTopLevelTask = activeTasks.Peek();
                        ProgressChanged(newTopLevelTask, newTopLevelTask.Progress, null, null);
                    }
                }
                newTask.triggerTaskComplete(e);
            };

            return newTask;
        }

        /// <summary>
        /// Pops every finished task from the top, stopping at the first unfinished one or when the
        /// stack is empty.
        /// </summary>
        private void clearAnyTopFinishedTasks()
        {
            do
            {
                if (activeTasks.Count > 0 && activeTasks.Peek().CurrentStatus == TaskStatus.Finished) //user forgot to finish off the task
                    activeTasks.Pop();
            }
            while (activeTasks.Count > 0 && activeTasks.Peek().CurrentStatus == TaskStatus.Finished);
        }

        /// <summary>
        /// Unfinished tasks newest first, because enumerating a Stack runs from top to bottom.
        /// </summary>
        public List<ReportingTask> GetTasksList()
        {
            List<ReportingTask> theList = new List<ReportingTask>();
            foreach (ReportingTask task in activeTasks)
            {
                if (task.CurrentStatus != TaskStatus.Finished)
                    theList.Add(task);
            }
            return theList;
        }

        /// <summary>
        /// Handle for one reported task. Each task gets a fresh Guid, and its status starts as
        /// Started, the enum's first member.
        /// </summary>
        public class ReportingTask
        {

            private TaskStatus currentStatus;

            internal Action TaskStarted;
            internal Action<int> TaskProgressChanged;
            internal Action<int, string, string> TaskProgressChangedWithMessage;
            internal Action TaskComplete;

            private bool isCancelled = false;

            public int Progress = 0;
            string defaultshortMessage;
            string defaultLongMessage;

            Guid taskID = Guid.NewGuid();

            public event EventHandler<BackgroundTaskEventArgs> OnTaskStarted;
            public event EventHandler<BackgroundTaskEventArgs> OnTaskProgressChanged;
            public event EventHandler<BackgroundTaskEventArgs> OnTaskComplete;

            public ReportingTask(string shortMess, string longMess)
            {
                defaultshortMessage = shortMess;
                defaultLongMessage = longMess;
            }

            public Guid TasKID
            {
                get { return taskID; }
            }

            public TaskStatus CurrentStatus
            {
                get { return currentStatus; }
                internal set { currentStatus = value; }
            }

            /// <summary>
            /// Cancellation only sets the flag and raises OnTaskCancelled; status and stack stay
            /// the same, so the work has to check IsCancelled and finish itself.
            /// </summary>
            public void CancelTask()
            {
                isCancelled = true;
                if (OnTaskCancelled != null)
                    OnTaskCancelled(this, null);
            }

            internal event EventHandler<BackgroundTaskEventArgs> OnTaskCancelled;

            public string DefaultShortMessage
            {
                get
                {
                    return defaultshortMessage;
                }

                set
                {
                    defaultshortMessage = value;
                }
            }

            public string DefaultLongMessage
            {
                get
                {
                    return defaultLongMessage;
                }

                set
                {
                    defaultLongMessage = value;
                }
            }

            public bool IsCancelled
            {
                get
                {
                    return isCancelled;
                }
            }

            /// <summary>
            /// The reporter raises these three after it has updated the task's status and progress.
            /// </summary>
            internal void triggerTaskStarted(BackgroundTaskEventArgs e)
            {
                if (OnTaskStarted != null)
                    OnTaskStarted(this, e);
            }

            internal void triggerTaskProgressChanged(BackgroundTaskEventArgs e)
            {
                if (OnTaskProgressChanged != null)
                    OnTaskProgressChanged(this, e);
            }

            internal void triggerTaskComplete(BackgroundTaskEventArgs e)
            {
                if (OnTaskComplete != null)
                    OnTaskComplete(this, e);
            }
        }

        /// <summary>
        /// Event data for task updates. The public progress-only constructor has no count argument,
        /// so CurrentNumberOfRunningTasks keeps the field initializer's 1.
        /// </summary>
        public class BackgroundTaskEventArgs : EventArgs
        {
            TaskStatus status;
            string shortMessage;
            string longMessage;
            int progress;
            int currentNumberOfRunningTasks = 1;

            internal BackgroundTaskEventArgs(TaskStatus status, string shrtMess, string longMess, int progress, int currentRunningTasks)
            {
                this.status = status;
                this.shortMessage = shrtMess;
                this.longMessage = longMess;
                this.progress = progress;
                this.currentNumberOfRunningTasks = currentRunningTasks;
            }


            public BackgroundTaskEventArgs(int progress)
            {
                this.status = TaskStatus.ProgressChanged;
                this.shortMessage = null;
                this.longMessage = null;
                this.progress = progress;
            }

            public TaskStatus Status
            {
                get
                {
                    return status;
                }
            }

            public string ShortMessage
            {
                get
                {
                    return shortMessage;
                }
                set
                {
                    shortMessage = value;
                }
            }

            public string LongMessage
            {
                get
                {
                    return longMessage;
                }

                set
                {
                    longMessage = value;
                }
            }

            public int ProgressPercentage
            {
                get
                {
                    return progress;
                }
            }

            public int CurrentNumberOfRunningTasks
            {
                get
                {
                    return currentNumberOfRunningTasks;
                }
            }
        }

    }
}
