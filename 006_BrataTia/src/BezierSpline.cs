using System;
using System.Windows;

namespace BrataTia
{
    public static class BezierSpline
    {
        /// <summary>
        /// Get open-ended Bezier Spline Control Points.
        /// </summary>
        /// <param name="knots">Input Knot Bezier spline points.</param>
        /// <param name="firstControlPoints">Output First Control points
        /// array of knots.Length - 1 length.</param>
        /// <param name="secondControlPoints">Output Second Control points
        /// array of knots.Length - 1 length.</param>
        /// <exception cref="ArgumentNullException"><paramref name="knots"/>
        ///parameter cannot be null.</exception>
        /// <exception cref="ArgumentException"><paramref name="knots"/>array 
        /// must contain at least two points.</exception>
        public static void GetCurveControlPoints(
            PointF[] knots,
           out PointF[] firstControlPoints,
            out PointF[] secondControlPoints)
        {
            // Builds smooth open-spline control points so the curve passes through every knot with
            // continuous first and second derivatives.
            if (knots == null)
                throw new ArgumentNullException("knots");
            int n = knots.Length - 1;
            if (n < 1)
                throw new ArgumentException
                        ("At least two knot points required", "knots");
            if (n == 1)
            { // Special case: Bezier curve should be a straight line.
                firstControlPoints = new PointF[1];
                // 3P1 = 2P0 + P3
                firstControlPoints[0].X = (2 * knots[0].X + knots[1].X) / 3.0;
                firstControlPoints[0].Y = (2 * knots[0].Y + knots[1].Y) / 3.0;

                secondControlPoints = new PointF[1];
                // P2 = 2P1 – P0
                secondControlPoints[0].X =
                    2.0 * firstControlPoints[0].X - knots[0].X;
                secondControlPoints[0].Y =
                    2.0 * firstControlPoints[0].Y - knots[0].Y;
                return;
            }

            // Calculate first Bezier control points
            // Right hand side vector
            double[] rhs = new double[n];
            var lastRhsInd = n - 1;
            // Set right hand side X values
            for (int i = 1; i < lastRhsInd; ++i)
                rhs[i] = 4 * knots[i].X + 2 * knots[i + 1].X;
            // The first and last rows differ from the inner rows because of the natural end
            // conditions (zero second derivative at both ends).
            rhs[0] = knots[0].X + 2 * knots[1].X;
            rhs[lastRhsInd] = (8 * knots[lastRhsInd].X + knots[n].X) / 2.0;
            // Get first control points X-values
            double[] x = GetFirstControlPoints(rhs);

            // Set right hand side Y values
            for (int i = 1; i < lastRhsInd; ++i)
                rhs[i] = 4 * knots[i].Y + 2 * knots[i + 1].Y;
            rhs[0] = knots[0].Y + 2 * knots[1].Y;
            rhs[lastRhsInd] = (8 * knots[lastRhsInd].Y + knots[n].Y) / 2.0;
            // Get first control points Y-values
            double[] y = GetFirstControlPoints(rhs);

            // Fill output arrays.
            firstControlPoints = new PointF[n];
            secondControlPoints = new PointF[n];
            for (int i = 0; i < n; ++i)
            {
                // First control point
                firstControlPoints[i] = new PointF(x[i], y[i]);
                // Second control point
                if (i < n - 1)
                    secondControlPoints[i] = new PointF(
                        2 * knots[i + 1].X - x[i + 1],
                        2 * knots[i + 1].Y - y[i + 1]);
                else
                    secondControlPoints[i] = new PointF(
                        (knots[n].X + x[n - 1]) / 2,
                         (knots[n].Y + y[n - 1]) / 2);
            }
        }

        /// <summary>
        /// Solves a tridiagonal system for one of coordinates (x or y)
        /// of first Bezier control points.
        /// </summary>
        /// <param name="rhs">Right hand side vector.</param>
        /// <returns>Solution vector.</returns>
        private static double[] GetFirstControlPoints(double[] rhs)
        {
            // Thomas algorithm for diagonal 2, then 4s, with 3.5 last and off-diagonals of 1; it
            // runs in O(n).
            int n = rhs.Length;
            double[] x = new double[n]; // Solution vector.
            double[] tmp = new double[n]; // Temp workspace.

            double b = 2.0;
            x[0] = rhs[0] / b;
            for (int i = 1; i < n; i++) // Decomposition and forward substitution.
            {
                tmp[i] = 1 / b;
                b = (i < n - 1 ? 4.0 : 3.5) - tmp[i];
                x[i] = (rhs[i] - x[i - 1]) / b;
            }
            for (int i = 1; i < n; i++)
                x[n - i - 1] -= tmp[n - i] * x[n - i];      // Backsubstitution.

            return x;
        }

    }
}
