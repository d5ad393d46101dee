/*
 * Integer point that writes only X and Y to JSON and converts implicitly to and from WPF points.
 * Fractions from WPF are truncated toward zero, and equality compares both fields through the
 * default struct Equals.
 */
using System;
using Newtonsoft.Json;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public struct Point
    {
        [JsonProperty] public int X;
        [JsonProperty] public int Y;

        public Point(int x, int y) {
            X = x;
            Y = y;
        }

        private static Point empty = new Point(0, 0);
        public static Point Empty
        {
            get
            {
                return empty;
            }
        }

        public static implicit operator Point(System.Windows.Point s) {
            // Truncation is toward zero on both sides, so (2.9, -1.5) becomes (2, -1).
            return new Point((int)s.X, (int)s.Y);
        }

        public static implicit operator System.Windows.Point(Point s)
        {
            // Widening back to WPF doubles is exact, so a round trip from here loses nothing.
            return new System.Windows.Point(s.X, s.Y);
        }

        public static bool operator !=(Point a, Point b)
        {
            return !(a == b);
        }

        public static bool operator == (Point a, Point b)
        {
            if (ReferenceEquals(a, b)) {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Return true if the fields match:
            return a.Equals(b);
        }
    }
}
