/*
 * Wraps a WPF affine matrix and exposes it as six floats in the order M11, M12, M21, M22, OffsetX,
 * OffsetY. Serialization, copying, equality and hashing all read the matrix through those floats.
 * Translate, Scale, Rotate and Multiply change the wrapped matrix in place, while Copy, Invert and
 * BaseTrans return new objects. JSON goes through a private float array that is filled just before
 * writing and turned back into the matrix just after reading.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Runtime.Serialization;

using Newtonsoft.Json;
namespace BrataTia
{


    /// <summary>
    /// Opt-in means only members marked JsonProperty are written, here just the float array; the
    /// double-precision matrix is never serialized directly.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuMatrix
    {

        public MatrixTransform BaseTrans
        {
            get
            {
                // Matrix is a struct, so the returned transform holds a copy and edits to it never
                // reach this instance.
                return new MatrixTransform(baseTrans);
            }
        }

        private System.Windows.Media.Matrix baseTrans;

        [JsonProperty]
        private float[] elementsForJSON;

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            // Values are narrowed from double to float here, so a save-and-load round-trip can
            // lose precision.
            elementsForJSON = Elements;
        }





        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {

            // Reads the six entries in the order Elements writes them; an array shorter than six
            // throws here.
            baseTrans = new System.Windows.Media.Matrix(elementsForJSON[0],
                    elementsForJSON[1],
                    elementsForJSON[2],
                    elementsForJSON[3],
                    elementsForJSON[4],
                    elementsForJSON[5]);

        }


        public ZuMatrix(double xx, double yx, double xy, double yy, double x0, double y0)
        {
            baseTrans = new System.Windows.Media.Matrix(xx, yx, xy, yy, x0, y0);
        }

        public ZuMatrix()
        {
            baseTrans = System.Windows.Media.Matrix.Identity;
        }
        public ZuMatrix(System.Windows.Media.Matrix bt)
        {
            baseTrans = bt;
        }

        public ZuMatrix(ZuMatrix mtoCopy)
        {


            // Copying through the float elements gives the copy float precision rather than the
            // source's doubles.
            baseTrans = new System.Windows.Media.Matrix(mtoCopy.Elements[0],
                                                           mtoCopy.Elements[1],
                                                           mtoCopy.Elements[2],
                                                           mtoCopy.Elements[3],
                                                           mtoCopy.Elements[4],
                                                           mtoCopy.Elements[5]);
        }

        public ZuMatrix Copy()
        {
            return new ZuMatrix(this);
        }

        public float[] Elements
        {
            get
            {
                return new float[] { (float)baseTrans.M11,
                                    (float)baseTrans.M12,
                                    (float)baseTrans.M21,
                                    (float)baseTrans.M22,
                                    (float)baseTrans.OffsetX,
                                    (float)baseTrans.OffsetY};
            }
        }



        public void Reset()
        {
            baseTrans = System.Windows.Media.Matrix.Identity;
        }
        public void Translate(double tx, double ty)
        {
            // WPF Translate appends, so it acts after the existing transform: identity, then
            // Translate(2,3), then Scale(2,2) maps (0,0) to (4,6).
            baseTrans.Translate(tx, ty);
        }
        public void Scale(double sx, double sy)
        {
            baseTrans.Scale(sx, sy);
        }
        public void Rotate(double radAngle)
        {
            // WPF expects degrees, so π/2 becomes 90; the rotation is about the origin and is
            // appended after the current transform.
            double angle = (radAngle * 180) / Math.PI;
            baseTrans.Rotate(angle);
        }

        public RectangleF TransformRect(RectangleF rect)
        {
            // The origin is transformed as a point, so translation moves it; the size is
            // transformed as a vector and ignores the offset. Scale and rotation change both.
            System.Windows.Point origin = baseTrans.Transform(new System.Windows.Point(rect.X, rect.Y));
            // Under a 90-degree rotation a 4 by 2 size becomes (-2, 4), so width or height can
            // come out negative.
            System.Windows.Vector size = baseTrans.Transform(new System.Windows.Vector(rect.Width, rect.Height));

            return new RectangleF(origin.X, origin.Y, size.X, size.Y);
        }

        public PointF[] TransformPoints(PointF[] points)
        {
            // Writes into the caller's array and returns that same array.
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = TransformPoint(points[i]);
            }
            return points;
        }

        public PointF TransformPoint(PointF point)
        {
            return (PointF)baseTrans.Transform((System.Windows.Point)point);
        }
        public double Yscale
        {
            get
            {
                return 0;
            }
        }
        public double Xscale
        {
            get
            {
                return 0;
            }
        }

        public void Multiply(ZuMatrix other)
        {
            // Append runs this transform first and other second, so A.Multiply(B) maps a point
            // through A, then B.
            baseTrans.Append(other.baseTrans);
        }

        public ZuMatrix Invert()
        {
            ZuMatrix newMatrix = new ZuMatrix(baseTrans);
            // A matrix with zero determinant has no inverse; the copy is then returned unchanged
            // instead of throwing.
            if (newMatrix.baseTrans.HasInverse)
                newMatrix.baseTrans.Invert();
            return newMatrix;
        }

        public bool IsIdentity
        {
            get
            {
                // Compares the double-precision matrix, unlike Equals, which compares floats.
                return BaseTrans.Matrix.IsIdentity;
            }
        }
        public void Dispose()
        {

        }
        #region Equals, GetHashCode, operator ==, operator !=

        /// <summary>
        /// Hashes the same six float elements that Equals compares, so equal matrices give
        /// equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                foreach (float e in Elements)
                {
                    // -0f and 0f are equal under Equals but hash differently as floats, so zero is
                    // mapped to 0 to keep hashing consistent with Equals.
                    hash = hash * 31 + (e == 0f ? 0 : e.GetHashCode());
                }
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            ZuMatrix matrix = obj as ZuMatrix;
            if (matrix == null)
            {
                return false;
            }

            // Now compare, if equal then 'this' is Equal to 'obj'
            float[] fx = this.Elements;
            float[] fy = matrix.Elements;

            // Matrices that differ only beyond float precision count as equal.
            return fx[0] == fy[0] &&
                   fx[1] == fy[1] &&
                   fx[2] == fy[2] &&
                   fx[3] == fy[3] &&
                   fx[4] == fy[4] &&
                   fx[5] == fy[5];
        }

        #endregion

    }
}
