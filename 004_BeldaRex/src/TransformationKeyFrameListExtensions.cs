using System.Collections.Generic;

namespace BeldaRex
{
    internal static class TransformationKeyFrameListExtensions
    {
        /// <summary>
        /// Copies every key frame, so moving or editing a key frame of one clip (SplitClip shifts
        /// ClipFrameIndex, AddKeyFrame rewrites in place) leaves the other clip's list alone. As in
        /// the TransformationKeyFrame copy constructor, the copies share the ZuMatrixData.
        /// </summary>
        internal static List<ZuVideoClip.TransformationKeyFrame> Copy(this List<ZuVideoClip.TransformationKeyFrame> keyFrames)
        {
            return keyFrames.ConvertAll(k => new ZuVideoClip.TransformationKeyFrame(k));
        }
    }
}
