/*
 * Integer width and height pair serialized to JSON as two plain fields, with implicit conversions
 * to and from WPF sizes. Coming from WPF, fractions are truncated toward zero, so 12.8 by 4.2
 * becomes 12 by 4. Equality compares both fields through the Equals override.
 */
using Newtonsoft.Json;
using System;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public struct Size
    {
        [JsonProperty] public int Width;
        [JsonProperty] public int Height;

        public Size(int w, int h) {
            Width = w;
            Height = h;
        }

        public static Size Empty {
            get {
                return empty;
            }
        }

        private static Size empty = new Size(0, 0);

        public static implicit operator Size(System.Windows.Size s) {
            return new Size((int)s.Width, (int)s.Height);
        }

        public static implicit operator System.Windows.Size(Size s)
        {
            // The integers widen exactly to doubles. WPF's Size constructor throws for a negative
            // width or height, so a negative Size cannot be converted.
            return new System.Windows.Size(s.Width, s.Height);
        }

        public override bool Equals (object obj) {
            // Only another Size matches, so a SizeF holding the same numbers still compares
            // unequal.
            if (obj.GetType () == typeof (Size)) {
                var p = (Size)obj;
                return (p.Width == Width && Height == p.Height);
            }

            return false;
        }

        public static bool operator != (Size a, Size b) {
            return !(a == b);
        }

        public static bool operator == (Size a, Size b) {
            if (ReferenceEquals (a, b)) {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null)) {
                return false;
            }

            // Return true if the fields match:
            return a.Equals (b);
        }
    }
}
