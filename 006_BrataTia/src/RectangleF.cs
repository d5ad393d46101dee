/*
 * Holds an axis-aligned rectangle as four doubles and converts to and from WPF Rect. Right, Bottom
 * and Center are computed on each read rather than stored. Offset, Inflate and Intersect change
 * the value in place, so calling them on a copy, such as one returned by a property, changes only
 * that copy. JSON sees only four private float properties named X, Y, Width and Height, so a round
 * trip through Newtonsoft.Json passes each value through float precision.
 */
using Newtonsoft.Json;
using System;
using System.Windows;

namespace BrataTia {
    /// <summary>
    /// OptIn serializes only members marked JsonProperty, which keeps the public double properties
    /// and derived ones such as Right and Center out of the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public struct RectangleF {
        double x;
        double y;
        double width;
        double height;
        /// <summary>
        /// Reads narrow the double to float and writes widen it back; both go through X, so
        /// serialized and in-code values share the x field.
        /// </summary>
        [JsonProperty("X")] float _x
        {
            get
            {
                return (float)X;
            }

            set
            {
                X = value;
            }
        }

        [JsonProperty("Y")] float _y
        {
            get
            {
                return (float)Y;
            }

            set
            {
                Y = value;
            }
        }

        public double Y
        {
            get
            {
                return y;
            }
            set
            {
                y = value;
            }
        }

        public double X
        {
            get
            {
                return x; 
            }
            set
            {
                x = value;
            }
        }
        [JsonProperty("Width")] float _w
        {
            get
            {
                return (float)width;
            }

            set
            {
                width = value;
            }
        }

        [JsonProperty("Height")] float _h
        {
            get
            {
                return (float)height;
            }

            set
            {
                height = value;
            }
        }
        
        /// <summary>
        /// Left and Top read and write the same fields as X and Y, so setting Left moves the
        /// rectangle without changing its width.
        /// </summary>
        public double Left
        {
            get
            {
                return x;
            }

            set
            {
                x = value;
            }
        }

        public double Top
        {
            get
            {
                return y;
            }

            set
            {
                y = value;
            }
        }
        public double Width
        {
            get
            {
                return width;
            }

            set
            {
                width = value;
            }
        }

        public double Height
        {
            get
            {
                return height;
            }

            set
            {
                height = value;
            }
        }

        /// <summary>
        /// Right and Bottom follow any change to position or size; (2, 3, 10, 4) gives Right 12 and
        /// Bottom 7.
        /// </summary>
        public double Right
        {
            get
            {
                return x + width;
            }
        }

        public double Bottom
        {
            get
            {
                return y + height;
            }
        }

        public static RectangleF Empty
        {
            get
            {
                return new RectangleF(0, 0, 0, 0);
            }
        }

        public PointF Location
        {
            get
            {
                return new PointF (X , Y);
            }
            set
            {
                x = value.X;
                y = value.Y;
            }
        }

        /// <summary>
        /// Each coordinate is the midpoint of its side: (0, 0, 10, 4) has Center (5, 2).
        /// </summary>
        public PointF Center
        {
            get
            {
                return new PointF(X + Width/2.0 , Y + Height/2.0);
            }
        }

        public SizeF Size
        {
            get
            {
                return new SizeF(width, height);
            }
        }

        public RectangleF(PointF location, SizeF size)
        {
            x = location.X;
            y = location.Y;
            width = size.Width;
            height = size.Height;
        }

        /// <summary>
        /// Inflation moves each side outward, as WPF Rect does: (10, 10, 4, 4) inflated by
        /// 1 and 2 becomes (9, 8, 6, 8).
        /// </summary>
        public void Inflate(double x, double y)
        {
            this.x -= x;
            this.y -= y;
            this.width += 2 * x;
            this.height += 2 * y;
        }

        /// <summary>
        /// Every edge is inclusive: (0, 0, 10, 10) contains both (10, 10) and (0, 5).
        /// </summary>
        public bool Contains(PointF p)
        {
            return (p.X >= this.Left) && (p.X <= this.Right) && (p.Y >= this.Top) && (p.Y <= this.Bottom);
        }

        public void Offset(double x, double y)
        {
            this.x += x;
            this.y += y;
        }

        public RectangleF(Rect r)
        {
            x = r.Left;
            y = r.Top;
            width = r.Width;
            height = r.Height;
        }

        public RectangleF(double x, double y, double width, double height)
        {
            this.x = x;
            this.y = y;
            this.height = height;
            this.width = width;
        }

        public static implicit operator RectangleF(Rect x)
        {
            return new RectangleF(x);
        }

        /// <summary>
        /// Only a strictly positive width and height give a real Rect; a zero or negative size
        /// becomes Rect.Empty.
        /// </summary>
        public static implicit operator Rect(RectangleF zuRect)
        {
            if (zuRect.width > 0d && zuRect.height > 0d)
                return new Rect(zuRect.x, zuRect.y, zuRect.width, zuRect.height);
            else
                return Rect.Empty;
        }

        /// <summary>
        /// Becomes the overlap of the two rectangles, or Empty when they do not overlap.
        /// </summary>
        public void Intersect(RectangleF r)
        {
            // The overlap uses the larger left and top and the smaller right and bottom: (0, 0,
            // 10, 10) with (5, 5, 10, 10) gives left 5, top 5, right 10, bottom 10, so the result
            // is (5, 5, 5, 5).
            double left = Math.Max(x, r.x), top = Math.Max(y, r.y);
            double right = Math.Min(x + width, r.x + r.width), bottom = Math.Min(y + height, r.y + r.height);
            // Using >= lets rectangles that only touch keep a zero-size result instead of Empty:
            // (0, 0, 10, 10) with (10, 0, 5, 5) becomes (10, 0, 0, 5).
            if (right >= left && bottom >= top)
            {
                x = left; y = top; width = right - left; height = bottom - top;
            }
            else
            {
                this = Empty;
            }
        }

        /// <summary>
        /// Both sides pass through the Rect conversion, so a rectangle of zero width or height is
        /// tested as Rect.Empty and gets false here, even where Intersect would give a zero-size
        /// overlap.
        /// </summary>
        public bool IntersectsWith(RectangleF r)
        {
            Rect wr = (System.Windows.Rect)r;
            return ((Rect)this).IntersectsWith(wr);
        }

        public static bool operator != (RectangleF a, RectangleF b)
        {
            return !(a == b);
        }

        public static bool operator == (RectangleF a, RectangleF b)
        {
            if (ReferenceEquals(a, b))
            {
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

        /// <summary>
        /// The boxed value must be exactly a RectangleF, and all four doubles must match exactly
        /// with no tolerance.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj.GetType() == typeof(RectangleF))
            {
                RectangleF r = (RectangleF)obj;
                return (r.Width == Width && r.Height == Height && r.X == X && r.Y == Y);

            }

            return false;

            
        }
    }
}
