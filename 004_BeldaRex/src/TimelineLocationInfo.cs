/*
 * Holds a snapshot of what lies under a point on the timeline: the frame and track indices, the
 * track type, whether the point is on the row headers or the play cursor, and the raw position and
 * scroll offset used to find it. Everything is fixed at construction except the frame and track
 * indices, which have setters.
 */
using BrataTia;

namespace BeldaRex
{
    internal class TimelineLocationInfo
    {
        private PointF timelineScroll;
        private int frameIndx;
        private int trackIndx = -1;
        private int videoTrackIndx = -1;

        private TimelineTrackType trackType;
        private bool onRowHeaders;
        private bool onPlayCursor;
        private PointF actualPosition;

        /// <summary>
        /// The -1 field defaults never survive this constructor. VideoTrackIndx becomes trkIndex
        /// only for a Video track and 0 otherwise, so a non-video track at index 3 gives a
        /// VideoTrackIndx of 0.
        /// </summary>
        public TimelineLocationInfo(int frmIndex, int trkIndex, TimelineTrackType trackType, bool onRowHeaders, bool onPlayCursor, PointF actualPosition, PointF timelineScroll)
        {
            this.frameIndx = frmIndex;
            this.trackIndx = trkIndex;
            this.trackType = trackType;
            this.onRowHeaders = onRowHeaders;
            this.onPlayCursor = onPlayCursor;
            this.actualPosition = actualPosition;
            this.timelineScroll = timelineScroll;
            if (trackType == TimelineTrackType.Video)
            {
                videoTrackIndx = trkIndex;
            }
            else
            {
                videoTrackIndx = 0;
            }
        }

        public PointF TimelineScroll
        {
            get { return timelineScroll; }
        }

        public int FrameIndx
        {
            get { return frameIndx; }
        }

        public void SetFrameIndx(int indx)
        {
            this.frameIndx = indx;
        }

        public int TrackIndx
        {
            get { return trackIndx; }
        }

        /// <summary>
        /// Only TrackIndx changes here; VideoTrackIndx keeps the value chosen in the constructor.
        /// </summary>
        public void SetTrackIndex(int indx)
        {
            this.trackIndx = indx;
        }

        public int VideoTrackIndx
        {
            get { return videoTrackIndx; }
        }

        //actual mouse over track
        public TimelineTrackType TrackType
        {
            get { return trackType; }
        }

        public bool OnRowHeaders
        {
            get { return onRowHeaders; }
        }

        public bool OnPlayCursor
        {
            get { return onPlayCursor; }
        }

        public PointF ActualPosition
        {
            get { return actualPosition; }
        }
    }
}
