/*
 * Keeps four corner points and one extra point, so a rectangle stays a general quadrilateral after
 * a ZuMatrix rotates, scales or moves it. The corners start axis-aligned. Transform maps all five
 * points through the matrix, and Inflate pushes each corner outward along its diagonal. ToPath and
 * Contains turn the corners into a closed ZuPath.
 */
using System;

namespace BrataTia
{

    public class ZuRotatableRect
    {

        public PointF TL
        {
            get { return p0; }
        }
        public PointF TR
        {
            get { return p1; }
        }
        public PointF BR
        {
            get { return p2; }
        }
        public PointF BL
        {
            get { return p3; }
        }

        public PointF OtherPoint
        {
            get { return otherPoint; }
            set { otherPoint = value; }
        }

        /// <summary>
        /// Only otherPoint has an initializer; init or the private constructor sets the corners.
        /// </summary>
        private PointF p0, p1, p2, p3, otherPoint = PointF.Empty;

        public ZuRotatableRect(RectangleF rec)
        {
            init(rec.X, rec.Y, rec.Width, rec.Height);
        }

        public ZuRotatableRect(double x, double y, double width, double height)
        {
            init(x, y, width, height);
        }

        private void init(double x, double y, double width, double height)
        {
            // For (1,2,3,4) this gives p0 (1,2), p1 (4,2), p2 (4,6), p3 (1,6), so p0 and p2 are
            // diagonal opposites, as are p1 and p3.
            p0 = new PointF(x, y);
            p1 = new PointF(x + width, y);
            p2 = new PointF(x + width, y + height);
            p3 = new PointF(x, y + height);
        }
        public void Transform(ZuMatrix m)
        {

            p0 = m.TransformPoint(p0);
            p1 = m.TransformPoint(p1);
            p2 = m.TransformPoint(p2);
            p3 = m.TransformPoint(p3);

            // otherPoint is mapped as a point, translation included, so it keeps its place
            // relative to the corners.
            otherPoint = m.TransformPoint(otherPoint);
        }

        public void Inflate(double amt)
        {

            // Each call returns its second point pushed amt farther from the first, so extBR is TL
            // moved away from BR. The assignments below put each result back at its own corner.
            // For a 10 by 10 square at the origin with amt √2, p0 becomes (-1,-1).
            PointF extTL = GeExtendedPointOfLine(this.TL, this.BR, amt);
            PointF extTR = GeExtendedPointOfLine(this.TR, this.BL, amt);
            PointF extBR = GeExtendedPointOfLine(this.BR, this.TL, amt);
            PointF extBL = GeExtendedPointOfLine(this.BL, this.TR, amt);

            p0 = extBR;
            p1 = extBL;

            p2 = extTL;
            p3 = extTR;

        }

        private PointF GetMidPointOfLine(PointF p1, PointF p2)
        {
            PointF midPt = new PointF((p2.X - p1.X) / 2 + p1.X, (p2.Y - p1.Y) / 2 + p1.Y);
            return midPt;
        }

        private PointF GeExtendedPointOfLine(PointF p1, PointF p2, double distAlongLine)
        {
            double angle = GetAngleOfLine(p1, p2, false);
            double yOff = (Math.Sin(angle) * distAlongLine);
            double xOff = (Math.Cos(angle) * distAlongLine);
            // The p1 terms cancel, leaving p2 moved distAlongLine in the direction from p1 to p2.
            PointF extPt = new PointF(
                                        p2.X - p1.X + xOff + p1.X,
                                        p2.Y - p1.Y + yOff + p1.Y);
            return extPt;
        }

        double GetAngleOfLine(PointF point1, PointF point2, bool local)
        {

            double xDiff = point2.X - point1.X;
            double yDiff = point2.Y - point1.Y;
            // Atan returns only (-π/2, π/2) and loses the quadrant; the branches below recover it
            // from the signs of the differences.
            double angle = Math.Atan(yDiff / xDiff);

            if (!local)
            {

                // For xDiff -1 and yDiff 1, Atan gives -π/4, Abs gives π/4, and the branch below
                // yields 3π/4, within [0, 2π).
                angle = Math.Abs(angle);
                if ((xDiff < 0) & (yDiff >= 0))
                {
                    angle = Math.PI - angle;
                }
                if ((xDiff < 0) & (yDiff < 0))
                {
                    angle = Math.PI + angle;
                }
                if ((xDiff >= 0) & (yDiff < 0))
                {
                    angle = Math.PI * 2 - angle;
                }
            }
            else
            {
                // Negative results wrap by adding 2π, so -π/4 becomes 7π/4.
                if (angle < 0)
                {
                    angle = Math.PI * 2 + angle;
                }
                if (angle >= Math.PI * 2)
                {
                    angle = angle - Math.PI * 2;
                }

            }

            return angle;

        }


        public ZuPath ToPath()
        {
            ZuPath ret = new ZuPath(p0);
            ret.AddLines(new PointF[] { p0, p1, p2, p3 });
            ret.CloseFigure();
            return ret;
        }
        public bool Contains(PointF p)
        {
            ZuPath path = this.ToPath();
            bool ret = path.Contains(p);
            // The path serves only this test, so it is disposed before returning.
            path.Dispose();
            return ret;
        }

        private ZuRotatableRect(PointF pp0, PointF pp1, PointF pp2, PointF pp3)
        {
            p0 = pp0; p1 = pp1; p2 = pp2; p3 = pp3;

        }

        public ZuRotatableRect Copy()
        {
            ZuRotatableRect ret = new ZuRotatableRect(p0, p1, p2, p3);
            // The private constructor sets only the corners, so otherPoint is copied here.
            ret.otherPoint = otherPoint;
            return ret;
        }

    }
}
