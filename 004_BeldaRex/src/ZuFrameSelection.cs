using System;
using System.Collections.Generic;

namespace BeldaRex
{
    /// <summary>
    /// A run of frames taken from one video track (zoomed in, frames rather than whole clips are
    /// cut, copied or dragged). It moves through the clipboard and drags like a clip and is put
    /// back with ZuVideoTrack.PlaceFramesAtIndex.
    /// </summary>
    public class ZuFrameSelection : ZuTimelineObject
    {
        Guid id = Guid.NewGuid();
        List<AnimationFrame> frameList;
        int videoTrackIndex;
        Zu3DProject pRef;

        /// <param name="videoTrackIndex">The index (not the ID) of the video track the frames came from.</param>
        public ZuFrameSelection(List<AnimationFrame> frames, int startFrameIndex, int videoTrackIndex, Zu3DProject project)
        {
            frameList = frames;
            _startIndex = startFrameIndex;
            this.videoTrackIndex = videoTrackIndex;
            pRef = project;
        }

        public override Guid ID
        {
            get { return id; }
        }

        internal override int StartFrameIndex
        {
            get { return _startIndex; }
        }

        internal override int LengthInFrames
        {
            get { return frameList.Count; }
        }

        internal override int EndFrameIndx
        {
            get { return StartFrameIndex + LengthInFrames; }
        }

        internal override Zu3DProject projectReference
        {
            get { return pRef; }
        }

        /// <summary>
        /// The frames in film order; FrameList[0] sits at StartFrameIndex.
        /// </summary>
        internal List<AnimationFrame> FrameList
        {
            get { return frameList; }
        }

        internal int VideoTrackIndex
        {
            get { return videoTrackIndex; }
        }
    }
}
