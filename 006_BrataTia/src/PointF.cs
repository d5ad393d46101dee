/*
 * A double-precision 2D point that converts to and from System.Windows.Point and an integer Point
 * type. Json.NET sees only the private float properties _x and _y under the names X and Y. The
 * values therefore round-trip through float, and any precision beyond float is lost on save.
 * Offset and the conversions return new values and leave the original point unchanged.
 */
using Newtonsoft.Json;
using System;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public struct PointF
    {
        public double X, Y;

        [JsonProperty("X")]
        private float _x { get { return (float)X; } set { this.X = value; } }

        [JsonProperty("Y")]
        private float _y { get { return (float)Y; } set { this.Y = value; } }


        public static PointF Empty { get { return new PointF(0, 0); } }

        /// <summary>
        /// The test is exact, so a point at (0.0001, 0) does not count as empty.
        /// </summary>
        public bool IsEmpty { get { return X == 0 && Y == 0; } }

        public PointF(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }

        public PointF(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public PointF Offset(double x, double y)
        {
            // Because PointF is a struct, this line copies it, and the caller's point stays where
            // it was.
            PointF tempPoint = this;
            tempPoint.X += x;
            tempPoint.Y += y;
            return tempPoint;
        }

        public static implicit operator PointF(System.Windows.Point p)
        {
            return new PointF(p.X, p.Y);
        }

        public static implicit operator System.Windows.Point(PointF poin)
        {
            return new System.Windows.Point(poin.X, poin.Y);
        }

        /// <summary>
        /// The conversion is explicit because the casts truncate toward zero, so 2.9 becomes 2 and
        /// -2.9 becomes -2.
        /// </summary>
        public static explicit operator Point(PointF poin)
        {
            return new Point((int)poin.X, (int)poin.Y);
        }

        public static implicit operator PointF(Point poin)
        {
            return new PointF(poin.X, poin.Y);
        }

        public static bool operator !=(PointF a, PointF b)
        {
            return !(a == b);
        }

        public static bool operator !=(PointF a, Point b)
        {
            // Doubles are compared numerically against the integer coordinates, so (3.0, 4.0)
            // equals Point(3, 4) but (3.5, 4) does not.
            return !(a.X == b.X && a.Y == b.Y);
        }

        public static bool operator ==(PointF a, PointF b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }


            // Equality falls back to the struct's Equals, which this type does not override.
            return a.Equals(b);
        }

        public static bool operator ==(PointF a, Point b)
        {
            if (object.ReferenceEquals(a, b))
            {
                return true;
            }

            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return (a.X == b.X && a.Y == b.Y);
        }
    }
}
