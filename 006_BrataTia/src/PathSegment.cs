/*
 * Stores one path segment: a list of double-precision points plus its type, closed flag, tension
 * and a smoothing amount. Points are copied value by value on every way in, so a segment never
 * shares a list with its caller. The public segPoints field is what JSON stores, while SegPoints
 * is ignored by JSON and hands out integer-truncated copies.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace BrataTia
{
    public class PathSegment
    {
        public bool Closed;
        public SegmentType SegType;
        public int LastSmoothedAmount = 5;
        public float Tension = 0.6f;
        public List<PointF> segPoints = new List<PointF>();

        [Preserve]
        public PathSegment() { }

        public PathSegment(PathSegment segmentToCopy)
        {
            this.SegType = segmentToCopy.SegType;
            this.Closed = segmentToCopy.Closed;
            this.Tension = segmentToCopy.Tension;
            // PointF is a struct, so AddRange copies the point values and later changes to the
            // source list do not reach this segment.
            this.segPoints.AddRange(segmentToCopy.segPoints.ToArray());
        }

        public PathSegment(SegmentType type)
        {
            SegType = type;
        }

        public PathSegment(SegmentType type, bool closed, float tension, List<PointF> points)
        {
            SegType = type;
            Closed = closed;
            Tension = tension;
            foreach (PointF pnt in points)
            {
                segPoints.Add(new PointF((float)pnt.X, (float)pnt.Y));
            }
        }


        [JsonIgnore]
        public List<PointF> SegPoints
        {
            get {

                List<PointF> tempPnts = new List<PointF>();
                foreach (PointF pt in segPoints)
                {
                    // Each coordinate is truncated through int, so (3.7, -2.2) becomes (3, -2).
                    tempPnts.Add(new PointF((int)pt.X, (int)pt.Y));
                }
                return tempPnts;
            }
            set {
                // The setter builds a new list rather than clearing the old one, so a list
                // returned earlier by the getter is left as it was.
                this.segPoints = new List<PointF>();
                foreach (PointF spt in value)
                {
                    segPoints.Add(new PointF((float)spt.X, (float)spt.Y));
                }
            }
        }
    }

}
