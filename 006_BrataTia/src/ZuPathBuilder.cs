/*
 * Keeps an editable drawing as a list of line and curve segments made of points, and rebuilds a
 * ZuPath from them for display, hit testing and rasterizing. Editing calls find, move, add, remove
 * or smooth points, or open, close and delete segments. Most of them then call RefreshPath, which
 * discards the old path and writes every segment into a new one. Only the segment list is
 * serialized, so GraphicsPath holds a newly built empty path until RefreshPath runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;


namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuPathBuilder
    {
        private ZuPath thePath = new ZuPath();


        [JsonProperty]
        public List<PathSegment> PathSegments = new List<PathSegment>();


        [Preserve]
        public ZuPathBuilder()
        {
        }

        public ZuPathBuilder(ZuPathBuilder pathToCopy)
        {
            // Builds a new PathSegment from each source segment; the path itself is not rebuilt
            // here.
            foreach (PathSegment seg in pathToCopy.PathSegments)
            {
                PathSegments.Add(new PathSegment(seg));
            }

        }
        public ZuPathBuilder(List<PathSegment> pathSegs)
        {
            // Keeps the caller's list itself, so later changes made through either side show in
            // both.
            PathSegments = pathSegs;
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public ZuImage GetImage()
        {
            RefreshPath();

            RectangleF bds = thePath.GetBounds();
            // The image is one unit larger than the truncated bounds, and the drawing is shifted
            // so the bounds' top left lands at the origin; bounds of (10.5, 20, 30.7, 40) give a
            // 31 by 41 image.
            BrataTiaContext g = BrataTiaContext.ForImage((int)bds.Width + 1, (int)bds.Height + 1);
            g.TranslateTransform(-bds.X, -bds.Y);
            g.FillPath(ZuColor.White, thePath);
            g.StrokePath(ZuColor.Black, 5, thePath);


            ZuImage ret = g.UnderLyingImage;
            g.Dispose();
            return ret;
        }

        private List<PointF> CurPointList
        {
            get
            {
                // These are the last segment's points; this throws when there are no segments, so
                // StartNewSegment must come first.
                return PathSegments[PathSegments.Count - 1].SegPoints;
            }

        }

        [JsonIgnore]
        public ZuPath GraphicsPath
        {
            get { return thePath; }
        }

        public int NumberOfSegments
        {
            get
            {
                return PathSegments.Count;
            }
        }



        public ZuPathPointInfo FindPoint(PointF loc, int tolerance)
        {


            for (int segIndx = 0; segIndx < PathSegments.Count; segIndx++)
            {
                for (int tt = 0; tt < PathSegments[segIndx].SegPoints.Count; tt++)
                {
                    PointF p = PathSegments[segIndx].SegPoints[tt];
                    // Matches the first point, in segment then point order, inside an open square
                    // reaching tolerance each way. With tolerance 5 around (100, 100), (104, 96)
                    // matches but (105, 100) does not; the result is null when nothing matches.
                    if ((p.X < loc.X + tolerance) && (p.X > loc.X - tolerance) &&
                        (p.Y < loc.Y + tolerance) && (p.Y > loc.Y - tolerance))
                    {
                        return new ZuPathPointInfo(tt, segIndx);
                    }
                }

            }
            return null;
        }

        public PointF GetPoint(ZuPathPointInfo inf)
        {
            return PathSegments[inf.SegIndx].SegPoints[inf.PointIndx];
        }

        public List<PointF> SegmentPointsList(int segIndx)
        {
            return PathSegments[segIndx].SegPoints;
        }

        public void UpdatePoint(ZuPathPointInfo inf, PointF newPoint)
        {
            PathSegments[inf.SegIndx].SegPoints[inf.PointIndx] = newPoint;
            RefreshPath();
        }




        public void RemovePoint(ZuPathPointInfo inf)
        {
            // Picking any point of a line segment removes the whole segment; other segments lose
            // only that point.
            if (PathSegments[inf.SegIndx].SegType == SegmentType.Line)
            {
                PathSegments.RemoveAt(inf.SegIndx);
            }
            else
            {
                PathSegments[inf.SegIndx].SegPoints.RemoveAt(inf.PointIndx);
            }

            RefreshPath();
        }

        public void StartNewSegment(SegmentType type)
        {
            PathSegments.Add(new PathSegment(type));
        }


        public void AddPointToCurrentSegment(PointF p)
        {
            CurPointList.Add(p);
        }

        public void AddPointToCurrentSegment(PointF p, int minDist)
        {

            // Needs at least one point already in the current segment. The new point is dropped
            // when it is closer than 5 units to the last one, so (3, 4) after (0, 0), exactly 5
            // away, is kept.
            double xDif = CurPointList[CurPointList.Count - 1].X - p.X;
            double yDif = CurPointList[CurPointList.Count - 1].Y - p.Y;
            double dist = Math.Sqrt(xDif * xDif + yDif * yDif);
            if (dist < 5)
                return;

            CurPointList.Add(p);

            RefreshPath();
        }
        public virtual void RefreshPath()
        {

            // The new path starts its first figure at the first point of the first segment, or at
            // PointF.Empty when there is none.
            PointF firstptn = PointF.Empty;
            if ((PathSegments.Count > 0) && (PathSegments[0].segPoints.Count > 0))
            {
                firstptn = PathSegments[0].segPoints[0];
            }
            thePath.Dispose();
            thePath = new ZuPath(firstptn);

            bool startNewSubPath = true;
            for (int i = 0; i < PathSegments.Count; i++)
            {
                PathSegment seg = PathSegments[i];
                // A line segment adds only its first two points, continuing the current figure; a
                // curve needs at least three points, and shorter segments are passed over.
                if ((seg.SegType == SegmentType.Line) && (seg.SegPoints.Count > 1))
                {
                    thePath.AddLine(seg.SegPoints[0], seg.SegPoints[1]);
                }
                if ((seg.SegType == SegmentType.Curve) && (seg.SegPoints.Count > 2))
                {
                    thePath.AddCurve(seg.SegPoints.ToArray(), startNewSubPath);
                }
                // A closed segment makes the next curve begin its own figure; after an open one,
                // the next curve is joined by a line from the current point.
                if (seg.Closed)
                {
                    startNewSubPath = true;
                }
                else
                {
                    startNewSubPath = false;
                }
            }
            thePath.CloseFigure();
        }


        public void IncrementalSmoothSegment(int segIndx)
        {

            SmoothSegment(segIndx, PathSegments[segIndx].LastSmoothedAmount);
            // SmoothSegment has just stored the amount it used, so each call raises the merge
            // distance by 3: 0, then 3, then 6.
            PathSegments[segIndx].LastSmoothedAmount += 3;
            RefreshPath();
        }

        public void SmoothSegment(int SegIndx, int MaxDist)
        {
            int maxDistSq = (int)Math.Pow((double)MaxDist, 2);

            for (int i = 0; i < (PathSegments[SegIndx].SegPoints.Count - 1); i++)
            {
                PointF ptn1 = PathSegments[SegIndx].SegPoints[i];
                PointF ptn2 = PathSegments[SegIndx].SegPoints[i + 1];

                // Adjacent points whose squared distance, truncated to an integer, is below
                // MaxDist squared are replaced by their midpoint; with MaxDist 3, (0, 0), (2, 0),
                // (10, 0) become (1, 0), (10, 0).
                if ((int)(Math.Abs(Math.Pow(ptn1.X - ptn2.X, 2)) + Math.Abs(Math.Pow(ptn1.Y - ptn2.Y, 2))) < maxDistSq)
                {
                    int ptrbefore = PathSegments[SegIndx].SegPoints.Count;
                    PointF halfPoint = new PointF((PathSegments[SegIndx].SegPoints[i].X + PathSegments[SegIndx].SegPoints[i + 1].X) / 2,
                                                  (PathSegments[SegIndx].SegPoints[i].Y + PathSegments[SegIndx].SegPoints[i + 1].Y) / 2);
                    PathSegments[SegIndx].SegPoints.RemoveAt(i + 1);
                    PathSegments[SegIndx].SegPoints[i] = halfPoint;
                    // Stepping back makes the next pass compare the new midpoint with its new
                    // neighbour, so a run of close points merges in one call.
                    if (ptrbefore != PathSegments[SegIndx].SegPoints.Count)
                        i--;
                }


            }
            PathSegments[SegIndx].LastSmoothedAmount = MaxDist;

        }


        public void UpdateSegmentCurveTension(float tension, int segIndx)
        {
            PathSegments[segIndx].Tension = tension;
            RefreshPath();

        }
        public void Clear()
        {
            PathSegments.Clear();
            RefreshPath();
        }

        public void DeleteSegment(int segIndx)
        {
            PathSegments.RemoveAt(segIndx);
            RefreshPath();
        }

        public void CloseSegment(int segIndx)
        {
            PathSegments[segIndx].Closed = true;
            RefreshPath();
        }

        public void OpenSegment(int segIndx)
        {
            PathSegments[segIndx].Closed = false;
            RefreshPath();
        }


    }
    public class ZuPathPointInfo
    {
        public int SegIndx;
        public int PointIndx;

        public ZuPathPointInfo(int pI, int sI)
        {
            SegIndx = sI;
            PointIndx = pI;
        }


    }
}
