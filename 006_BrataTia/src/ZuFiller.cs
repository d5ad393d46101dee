/*
 * Traces the outline of a region of pixels whose colour fuzzily matches one colour, or with
 * FillType.Negative does not, and builds a closed ZuPath from it. GetCompletePath calls
 * FindOuterBoundary, which calls Start. Start moves left to the end of the matching run, then
 * repeats Run, a wall-following walk kept in the shared CurrentPosition, StartPoint and
 * curDirection fields. The walk records each wall pixel it bumps into until it lands back on
 * StartPoint. If the closed path misses the start point, the trace is repeated from just left of
 * its leftmost point.
 */
using System;
using System.Collections.Generic;

namespace BrataTia
{
    internal class ZuFiller
    {
        private ZuPixelData bitmapData;
        private ZuColor oldColour;
        private Point StartPoint;
        private Point CurrentPosition;

        public ZuPath CompletePath;

        /// <summary>
        /// Tolerance passed to every FuzzyPixelCompare call; the constructor overwrites the 200
        /// default.
        /// </summary>
        private byte threshold = 200;

        private enum Direction
        {
            North,
            East,
            South,
            West
        }

        /// <summary>
        /// Start resets the heading to West before each trace, because StartPoint is the leftmost
        /// matching pixel and so the first step hits the wall.
        /// </summary>
        private Direction curDirection = Direction.West;

        public ZuFiller(ZuPixelData bmd, ZuColor oc, byte thres)
        {
            bitmapData = bmd;
            oldColour = oc;
            threshold = thres;
        }

        public enum FillType
        {
            Positive,
            Negative
        }

        /// <summary>
        /// Fills the path black on a white image, then strokes its outline 4 wide in white so
        /// pixels near the edge are not black, and scans this guide from row lastFinishPoint.Y
        /// down. It picks the first pixel where the guide is black and the source pixel does not
        /// fuzzily match the guide, and returns PointF.Empty when none qualifies.
        /// </summary>
        private PointF FindHoleSeed(PointF lastFinishPoint)
        {
            int BPP = 4;
            int Padding = bitmapData.Width * BPP;

            var g = BrataTiaContext.ForImage(bitmapData.Width, bitmapData.Height);
            g.FillRectangle(ZuColor.White, new RectangleF(0d, 0d, (double)bitmapData.Width, (double)bitmapData.Height));
            g.FillPath(ZuColor.Black, CompletePath);
            g.StrokePath(ZuColor.White, 4d, CompletePath);


            var bitmapGuide = new ZuPixelData(g.UnderLyingImage);
            g.Dispose();

            PointF answer = PointF.Empty;

            bitmapGuide.GoToPoint(0, 0);

            for (int y = 0; y < bitmapData.Height; y++)
            {
                if (y >= lastFinishPoint.Y)
                    for (int x = 0; x < Padding; x += 4)
                    {
                        // x steps 4 per pixel, so x / 4 gives columns 0 to Width - 1; for Width 3,
                        // x takes 0, 4 and 8.
                        PointF p = new PointF(x / 4, y);
                        // This column filter applies on every scanned row, not just the first row.
                        if (p.X > lastFinishPoint.X)
                        {

                            bitmapGuide.GoToPoint((int)p.X, (int)p.Y);
                            bitmapData.GoToPoint((int)p.X, (int)p.Y);

                            if (!ZuImageTools.FuzzyPixelCompare(bitmapData.R, bitmapData.G, bitmapData.B, bitmapData.A, bitmapGuide.R, bitmapGuide.G, bitmapGuide.B, bitmapGuide.A, threshold))
                                if (ZuImageTools.FuzzyPixelCompare(bitmapGuide.R, bitmapGuide.G, bitmapGuide.B, bitmapGuide.A, 0, 0, 0, 255, threshold))
                                {
                                    answer = p;
                                    // The break leaves only the column loop; the check below then
                                    // stops the row loop.
                                    break;
                                }
                        }
                    }

                if (answer != PointF.Empty)
                    break;
            }

            bitmapGuide.Dispose();
            g.Dispose();

            return answer;
        }

        /// <summary>
        /// If the trace records fewer than two points, CompletePath stays unchanged, which is null
        /// when no earlier trace set it.
        /// </summary>
        private void FindOuterBoundary(Point start)
        {
            var completePath = new HashSet<PointF>();
            Start(start, ref completePath, FillType.Positive);
            if (completePath.Count < 2)
            {
                return;
            }
            var completePathArray = new PointF[completePath.Count];
            completePath.CopyTo(completePathArray);

            // The path starts at the first point taken from the set and joins every recorded point
            // with lines, in the set's enumeration order.
            CompletePath = new ZuPath(completePathArray[0]);
            CompletePath.AddLines(completePathArray);

            CompletePath.CloseFigure();

            // The retry starts one pixel left of the leftmost recorded point; because the test
            // uses a strict less-than, the first point found wins when several share that X.
            if (CompletePath.Contains(start) == false)
            {
                int smallestX = int.MaxValue;
                Point s = new Point(-1, -1);
                foreach(var p in completePath)
                {
                    if(p.X < smallestX)
                    {
                        s = new Point((int)p.X, (int)p.Y);
                        smallestX = (int)p.X;
                    }
                }
                if(s != new Point(-1, -1))
                {
                    // The discarded path is disposed once the recursive call has replaced
                    // CompletePath.
                    var discardedPath = CompletePath;
                    FindOuterBoundary(new Point(s.X - 1, s.Y));
                    if (!ReferenceEquals(CompletePath, discardedPath))
                        discardedPath.Dispose();
                }
            }
            
                
            

        }

        public ZuPath GetCompletePath(Point start)
        {
            FindOuterBoundary(start);
            return CompletePath;
        }       

        /// <summary>
        /// Positive returns true when the pixel fuzzily matches the fill colour; Negative inverts
        /// the result, so the same walk traces a region of non-matching pixels.
        /// </summary>
        public bool PixComp(int x, int y, ZuColor oldcolor, byte threshold, FillType filltype)
        {
            bitmapData.GoToPoint(x, y);

            

            var result = ZuImageTools.FuzzyPixelCompare(bitmapData.R, bitmapData.G, bitmapData.B, bitmapData.A, oldColour.R, oldcolor.G, oldcolor.B, oldcolor.A, threshold);

            if (filltype == FillType.Positive)
                return result;
            else
                return !result;

        }

        /// <summary>
        /// When none of the four neighbours match, those neighbours are recorded as the outline and
        /// the walk is skipped. Neighbours past the right or bottom edge count as non-matching,
        /// while the up and left reads rely on Start having rejected an x or y of 0.
        /// </summary>
        private bool CheckForIsolatedPixel(Point start, ref HashSet<PointF> fillPath, FillType fillType)
        {
            if (PixComp(start.X, start.Y - 1, oldColour, threshold, fillType) == false &&
                    (start.X + 1 >= bitmapData.Width || PixComp(start.X + 1, start.Y, oldColour, threshold, fillType) == false) &&
                    (start.Y + 1 >= bitmapData.Height || PixComp(start.X, start.Y + 1, oldColour, threshold, fillType) == false) &&
                    PixComp(start.X - 1, start.Y, oldColour, threshold, fillType) == false)
            {
                fillPath.Add(new PointF(start.X, start.Y - 1));
                fillPath.Add(new PointF(start.X + 1, start.Y));
                fillPath.Add(new PointF(start.X, start.Y + 1));
                fillPath.Add(new PointF(start.X - 1, start.Y));
                return true;
            }

            return false;
        }

        public bool Start (Point start, ref HashSet<PointF> fillPath, FillType fillType) {
            int x = start.X, y = start.Y;

            // Row 0, column 0 and anything outside the image are rejected, so a seed on the top or
            // left border returns false.
            if (x <= 0 || x >= bitmapData.Width ||
                y <= 0 || y >= bitmapData.Height)
                return false;

            if (CheckForIsolatedPixel(start, ref fillPath, fillType))
            {
                return true;
            }            

            //move to the left end
            do {
                // With matching pixels at x 3 to 7 and a seed at 5, x runs down to 2, fails there,
                // and the increment below brings it back to 3.
                x--;
            } while (x >= 0 && PixComp (x, y, oldColour, threshold, fillType));
            x++;

            // Reached only when the pixel just left of the seed fails, so that x is back on the
            // seed, and the seed itself also fails.
            if (!PixComp (x, y, oldColour, threshold, fillType)) {
                return false;
            }

            StartPoint = new Point (x, y);
            CurrentPosition = StartPoint;
            curDirection = Direction.West;
            fillPath.Add (StartPoint);

                       

            // All the work happens inside Run; the loop ends when a step lands back on StartPoint.
            do {
            } 
            while (Run (ref fillPath, fillType));

            return true;
        }

        private bool InWall(FillType fillType)
        {
            // Row and column 0 and positions past the far edges count as wall, so the walk never
            // reads outside the image.
            if (CurrentPosition.X <= 0 || CurrentPosition.X >= bitmapData.Width ||
                CurrentPosition.Y <= 0 || CurrentPosition.Y >= bitmapData.Height)
            {
                return true;
            }              

            return !PixComp(CurrentPosition.X, CurrentPosition.Y, oldColour, threshold, fillType);
        }
        /// <summary>
        /// Each call takes one step. A wall cell is recorded once, and the walker steps back and
        /// turns left; an open cell is kept and the walker turns right. From StartPoint heading
        /// West, the first step hits the wall, is recorded, and the walker turns South and next
        /// steps to y - 1.
        /// </summary>
        private bool Run (ref HashSet<PointF> fillPath, FillType filltype) {
            

            // move forward one step
            this.MoveForward ();

            //check whether reach the fiting point
            if (CurrentPosition == StartPoint) {
                return false;
            }
            
            if (this.InWall(filltype)) {
                //move back
                if (!fillPath.Contains (CurrentPosition)) {
                    fillPath.Add (CurrentPosition);
                }

                this.MoveBackwards();

                //change direction
                this.TurnLeft ();
                return true;
            }
            // update the direction
            this.TurnRight ();
            return true;

        }

        /// <summary>
        /// TurnLeft and TurnRight rotate in opposite orders, so each undoes the other.
        /// </summary>
        private void TurnLeft () {
            switch (curDirection) {
            case Direction.North:
                curDirection = Direction.West;
                break;
            case Direction.East:
                curDirection = Direction.North;
                break;
            case Direction.South:
                curDirection = Direction.East;
                break;
            case Direction.West:
                curDirection = Direction.South;
                break;
            default:
                break;
            }
        }

        private void TurnRight () {
            switch (curDirection) {
            case Direction.North:
                curDirection = Direction.East;
                break;
            case Direction.East:
                curDirection = Direction.South;
                break;
            case Direction.South:
                curDirection = Direction.West;
                break;
            case Direction.West:
                curDirection = Direction.North;
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// North adds 1 to Y and South subtracts 1; MoveBackwards reverses each case exactly, and
        /// Run relies on this when stepping off a wall cell.
        /// </summary>
        private void MoveForward () {
            switch (curDirection) {
            case Direction.North:
                CurrentPosition.Y += 1;
                break;
            case Direction.East:
                CurrentPosition.X += 1;
                break;
            case Direction.South:
                CurrentPosition.Y -= 1;
                break;
            case Direction.West:
                CurrentPosition.X -= 1;
                break;
            default:
                break;
            }
        }

        private void MoveBackwards () {
            switch (curDirection) {
            case Direction.North:
                CurrentPosition.Y -= 1;
                break;
            case Direction.East:
                CurrentPosition.X -= 1;
                break;
            case Direction.South:
                CurrentPosition.Y += 1;
                break;
            case Direction.West:
                CurrentPosition.X += 1;
                break;
            default:
                break;
            }
        }
    }
}
