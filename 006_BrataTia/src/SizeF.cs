/*
 * Double-precision width and height pair whose JSON form carries each value as a float, through
 * private properties that use the public names. Converting from the integer Size is implicit and
 * exact. Converting to it is also implicit but truncates toward zero, so 3.9 by 2.5 becomes 3 by
 * 2. Conversions with WPF Size are explicit in both directions, and equality compares both doubles
 * exactly.
 */
using Newtonsoft.Json;
using System;
using Point = System.Windows.Point;

namespace BrataTia {
    [JsonObject(MemberSerialization.OptIn)]
    public struct SizeF {
        /// <summary>
        /// These fields are not marked for opt-in serialization, so JSON reaches them only through
        /// the float properties below.
        /// </summary>
        public double Width;
        public double Height;

        [JsonProperty("Width")] float _w
        {
            get
            {
                return (float)Width;
            }

            set
            {
                Width = value;
            }
        }

        [JsonProperty("Height")] float _h
        {
            get
            {
                return (float)Height;
            }

            set
            {
                Height = value;
            }
        }


        /// <summary>
        /// Separate float, double and int overloads let each argument type bind directly, and new
        /// SizeF(0, 0) binds to the int overload.
        /// </summary>
        public SizeF(float w, float h) {
            Width = w;
            Height = h;
        }

        public SizeF(double w, double h) {
            Width = w;
            Height = h;
        }

        public SizeF(int w, int h) {
            Width = w;
            Height = h;
        }

        private static SizeF empty = new SizeF(0, 0);

        public static SizeF Empty {
            get {
                return empty;
            }
        }

        public static implicit operator SizeF (Size s) {
            return new SizeF ((double)s.Width, (double)s.Height);
        }

        /// <summary>
        /// WPF's Size constructor throws for a negative width or height, so this cast fails on
        /// negative values.
        /// </summary>
        public static explicit operator System.Windows.Size (SizeF s) {
            return new System.Windows.Size (s.Width, s.Height);
        }

        public static explicit operator SizeF (System.Windows.Size s) {
            return new SizeF (s.Width, s.Height);
        }

        /// <summary>
        /// Both sides are truncated toward zero before the integer Size is built.
        /// </summary>
        public static implicit operator Size (SizeF s) {
            return new Size ((int)s.Width, (int)s.Height);
        }

        public override bool Equals (object obj) {
            if (obj.GetType () == typeof (SizeF)) {
                var p = (SizeF)obj;
                return (p.Width == Width && Height == p.Height);
            }

            return false;
        }

        public static bool operator != (SizeF a, SizeF b) {
            return !(a == b);
        }

        public static bool operator == (SizeF a, SizeF b) {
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
