using System;
using System.Reflection;
using System.Threading.Tasks;
using BrataTia;
using Xunit;

namespace Tests
{
    // Geometry and colour rules of 006 that load on mono (no PresentationCore in their fields).
    public class BrataTiaTests
    {
        static void Near(double expected, double actual)
        {
            Assert.Equal(expected, actual, 4);
        }

        [Fact]
        public void ClipTransformScalesRotatesThenMovesByTheAdjustedOffset()
        {
            var data = new ZuMatrixData { XScale = 2, YScale = 3, Rotate = Math.PI / 2, X = 10, Y = 20 };
            var p = data.ToMatrix(0.5, 0.25, ZuMatrixData.ComboOrder.SrtRxRyT).TransformPoint(new PointF(1, 1));
            // (1,1) scaled to (2,3), turned a quarter clockwise to (-3,2), moved by (5,5).
            Near(2, p.X);
            Near(7, p.Y);
        }

        [Fact]
        public void MatrixInvertsAndLeavesASingularOneAsItIs()
        {
            var m = new ZuMatrix();
            m.Scale(2, 4);
            m.Translate(3, 5);
            var back = m.Invert().TransformPoint(m.TransformPoint(new PointF(7, -2)));
            Near(7, back.X);
            Near(-2, back.Y);

            var flat = new ZuMatrix();
            flat.Scale(0, 1);
            Assert.Equal(flat, flat.Invert());

            // A rectangle's origin moves with the translation; its size takes only the scale.
            var r = m.TransformRect(new RectangleF(1, 2, 3, 4));
            Assert.Equal(new RectangleF(5, 13, 6, 16), r);
        }

        [Fact]
        public void RotatedRectInflatesEachCornerOutAlongItsDiagonal()
        {
            var rr = new ZuRotatableRect(0, 0, 2, 2);
            var turn = new ZuMatrix();
            turn.Rotate(Math.PI / 2);
            rr.Transform(turn);
            rr.Inflate(Math.Sqrt(2));

            Near(1, rr.TL.X); Near(-1, rr.TL.Y);
            Near(1, rr.TR.X); Near(3, rr.TR.Y);
            Near(-3, rr.BR.X); Near(3, rr.BR.Y);
            Near(-3, rr.BL.X); Near(-1, rr.BL.Y);
        }

        [Fact]
        public void RectangleRulesContainsInflateAndEmptySizes()
        {
            var r = new RectangleF(10, 10, 4, 4);
            Assert.True(r.Contains(new PointF(14, 14)));
            Assert.False(r.Contains(new PointF(14.01, 12)));

            r.Inflate(1, 2);
            Assert.Equal(new RectangleF(9, 8, 6, 8), r);

            Assert.True(r.IntersectsWith(new RectangleF(14, 15, 5, 5)));
            Assert.False(r.IntersectsWith(new RectangleF(10, 10, 0, 5)));

            // The timeline's visible part of a label: the overlap, or nothing when apart.
            r.Intersect(new RectangleF(12, 4, 10, 6));
            Assert.Equal(new RectangleF(12, 8, 3, 2), r);
            r.Intersect(new RectangleF(30, 30, 5, 5));
            Assert.Equal(0, r.Width);

            // A flat rectangle (a line's bounds) grows like any other.
            var flat = new RectangleF(5, 5, 10, 0);
            flat.Inflate(2, 2);
            Assert.Equal(new RectangleF(3, 3, 14, 4), flat);
        }

        [Fact]
        public void ChromaKeyColourDistanceRules()
        {
            // (A key loaded from a project file can't be made here: its KeyColour is a WPF colour,
            // and a failed load of that type on mono breaks the title tests that run after it.)
            // With HSL, the squared RGB distance (127^2) is scaled by the mean H, S, L difference
            // (0.25 / 3 here: only the lightness differs).
            var green = new ChromaKey.HSL { H = 120, S = 1, L = 0.5f };
            Assert.Equal(36, ChromaKey.GetColourDistance(0, 255, 0, 0, 128, 0, true, green));

            // Hue in degrees; between red and magenta it comes out negative.
            double h, l, s;
            ChromaKey.GetHSL(255, 0, 51, out h, out l, out s);
            Near(-12, h);
            Near(1, s);

            // The histogram's conversion also gives degrees: pure green is 120.
            ChromaKey.GetHSL2(0, 255, 0, out h, out l, out s);
            Near(120, h);
        }

        [Fact]
        public async Task AutoDistanceOfAnAllTransparentSampleEnds()
        {
            // A sample of fully transparent pixels gives an all-zero distance histogram.
            var find = typeof(ZuImageTools).GetMethod("FindThresholdFromMinMax", BindingFlags.NonPublic | BindingFlags.Static);
            var search = Task.Run(() => (int)find.Invoke(null, new object[] { new int[450] }));
            Assert.Same(search, await Task.WhenAny(search, Task.Delay(5000)));
            Assert.Equal(0, await search);
        }
    }
}
