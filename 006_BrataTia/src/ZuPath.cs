/*
 * Builds vector outlines for drawing and hit testing by writing figures into a WPF StreamGeometry
 * through its open StreamGeometryContext. Most constructors open the context, and the Add methods
 * write lines, arcs, ellipses and spline curves into it. Nothing written shows in the geometry
 * until CloseFigure closes the context. For moving between threads, the geometry and its transform
 * are turned into JSON strings and the geometry is dropped; RecoverFromThreadCache rebuilds them
 * and must run before the geometry is used again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace BrataTia
{
    /// <summary>
    /// A class to create complex line drawings used to describe features of UI and animations
    /// </summary>
    /// <remarks>
    /// This now uses the WPF streamgeometry for everything, because this generates a serializable
    /// system.windows.media object that can be passed between sync and main threads
    /// </remarks>
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuPath
    {

        public StreamGeometry basePathGeom;

        [JsonProperty]
        public StreamGeometry BasePath
        {
            get
            {
                return basePathGeom;
            }

        }


        /// <summary>
        /// Null for a path wrapped around an existing geometry, which therefore cannot be written
        /// to.
        /// </summary>
        private StreamGeometryContext streamGeomContext;

        [Preserve]
        public ZuPath()
        {
            Setup(PointF.Empty);
        }

        public ZuPath(bool init)
        {
            if (init)
            {
                Setup(PointF.Empty);
            }
            else
            {
                // Opens the context without a figure, so the first write must be one that begins a
                // figure, such as AddRectangle, AddEllipseInRect, or AddCurve with a new subpath.
                basePathGeom = new StreamGeometry();
                streamGeomContext = this.basePathGeom.Open();
            }
        }

        public ZuPath(RectangleF rect)
        {

            // Writes the rectangle and closes the context at once, so the geometry is complete on
            // return.
            Setup(rect);
        }
        public ZuPath(double srtX, double srtY)
        {
            Setup(new PointF(srtX, srtY));
        }

        public ZuPath(PointF startPos)
        {
            Setup(startPos);
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Straight after deserializing, the geometry is moved into the string caches and
            // dropped, so RecoverFromThreadCache must run before the path is used.
            CacheForThreadTransfer();
        }



        private void Setup(PointF startPos)
        {
            basePathGeom = new StreamGeometry();

            streamGeomContext = this.basePathGeom.Open();
            streamGeomContext.BeginFigure((System.Windows.Point)startPos, true, true);
        }
        private void Setup(RectangleF rect)
        {
            basePathGeom = new StreamGeometry();

            streamGeomContext = this.basePathGeom.Open();

            AddRectangle(rect);
            CloseFigure();

        }

        public ZuPath(StreamGeometry p)
        {
            basePathGeom = p;
        }

        public void AddPath(ZuPath path)
        {
            // The other path's figures exist only once its context is closed. Flattening bakes its
            // Transform into the points, as this path has one Transform for all its figures;
            // curves come back as short lines.
            path.CloseFigure();
            foreach (PathFigure pf in path.BasePath.GetFlattenedPathGeometry().Figures)
            {
                // Each flattened figure is written as a new figure here, keeping its start point
                // and its filled and closed flags.
                streamGeomContext.BeginFigure(pf.StartPoint, pf.IsFilled, pf.IsClosed);
                foreach (var s in pf.Segments)
                    if (s is LineSegment l) streamGeomContext.LineTo(l.Point, s.IsStroked, s.IsSmoothJoin);
                    else streamGeomContext.PolyLineTo(((PolyLineSegment)s).Points, s.IsStroked, s.IsSmoothJoin);
            }
        }

        public void AddLines(PointF[] points)
        {
            foreach (PointF p in points)
            {
                streamGeomContext.LineTo((System.Windows.Point)p, true, true);
            }
        }

        public void AddRectangle(RectangleF rect)
        {

            // Starts a new figure and walks the corners back to the start; (0, 0, 10, 5) gives (0,
            // 0), (10, 0), (10, 5), (0, 5), (0, 0).
            streamGeomContext.BeginFigure((System.Windows.Point)rect.Location, true, true);
            streamGeomContext.LineTo((System.Windows.Point)new PointF(rect.Right, rect.Top), true, true);
            streamGeomContext.LineTo((System.Windows.Point)new PointF(rect.Right, rect.Bottom), true, true);
            streamGeomContext.LineTo((System.Windows.Point)new PointF(rect.Left, rect.Bottom), true, true);
            streamGeomContext.LineTo((System.Windows.Point)rect.Location, true, true);
        }
        public void AddArc(double x, double y, double width, double height,
                                     double startangleDegrees, double sweepangleDegrees)
        {
            AddArc(x, y, width, height, new Angle((float)startangleDegrees), new Angle((float)sweepangleDegrees));
        }

        public void AddArc(double x, double y, double width, double height,
                                    Angle startangle, Angle sweepangle)
        {
            // A negative sweep runs counterclockwise, and a sweep beyond 180 degrees either way
            // needs the large arc, since WPF chooses among arcs by end points, radii and these two
            // flags.
            SweepDirection drct = sweepangle.Degrees < 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
            bool isLargeAngle = Math.Abs(sweepangle.Degrees) > 180;

            double rx = width / 2;
            double ry = height / 2;
            // The end points lie on the ellipse around (x + rx, y + ry); with (0, 0, 20, 10),
            // start 0 and sweep 90, rx = 10 and ry = 5, so the arc runs from (20, 5) to (10, 10).
            double x0 = x + rx + Math.Cos(startangle.Radians) * rx;
            double y0 = y + ry + Math.Sin(startangle.Radians) * ry;
            double x1 = x
              + rx
              + (Math.Cos(startangle.Radians + sweepangle.Radians) * rx);
            double y1 = y
              + ry
              + (Math.Sin(startangle.Radians + sweepangle.Radians) * ry);

            // A line from the current point to the arc start joins the arc to what came before,
            // since ArcTo records only the end point.
            streamGeomContext.LineTo((System.Windows.Point)new PointF(x0, y0), true, true);
            streamGeomContext.ArcTo((System.Windows.Point)new PointF(x1, y1),
                                    new System.Windows.Size(rx, ry),
                                    0.0,
                                    isLargeAngle,
                                    drct, true, false);

        }

        public void AddEllipseInRect(RectangleF rect)
        {
            // WPF supplies the ellipse outline as curves; only the first figure is taken, and it
            // is copied in as a new figure.
            PathFigure pf = PathGeometry.CreateFromGeometry(new EllipseGeometry(
                                     new System.Windows.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2),
                                    rect.Width / 2,
                                    rect.Height / 2)
                                      ).Figures[0];

            DrawBezierFigure(streamGeomContext, pf);
        }


        private void DrawBezierFigure(StreamGeometryContext ctx, PathFigure figure)
        {
            ctx.BeginFigure(figure.StartPoint, figure.IsFilled, figure.IsClosed);

            foreach (PolyBezierSegment pbs in figure.Segments.OfType<PolyBezierSegment>())
                ctx.PolyBezierTo(pbs.Points, pbs.IsStroked, pbs.IsSmoothJoin);
        }

        public void AddLine(PointF point1, PointF point2)
        {
            AddLine(point1.X, point1.Y, point2.X, point2.Y);
        }
        public void AddLine(double x1, double y1, double x2, double y2)
        {
            // Both points continue the current figure, so a stroked line also runs from the
            // current point to the first point.
            streamGeomContext.LineTo(new System.Windows.Point(x1, y1), true, true);
            streamGeomContext.LineTo(new System.Windows.Point(x2, y2), true, true);
        }

        public void AddLine(double x1, double y1)
        {
            streamGeomContext.LineTo(new System.Windows.Point(x1, y1), true, true);
        }

        private PointF[] fromPoints(PointF[] points)
        {
            PointF[] res = new PointF[points.Length];

            for (int i = 0; i < points.Length; i++)
            {
                res[i] = points[i];
            }


            return res;

        }


        public void AddCurve(PointF[] points, bool newSubPath)
        {
            PointF[] cPt1, cPt2;
            // Gives one pair of control points for each span between neighbouring points; the
            // spline code throws for fewer than two points.
            BezierSpline.GetCurveControlPoints(fromPoints(points), out cPt1, out cPt2);
            // Either continues the current figure with a line to the first point, or begins a new
            // filled, closed figure there.
            if (!newSubPath)
            {
                streamGeomContext.LineTo((System.Windows.Point)points[0], true, true);
            }
            else
            {
                streamGeomContext.BeginFigure((System.Windows.Point)points[0], true, true);
            }
            // One cubic Bezier per span: three points give two curves, the first ending at
            // points[1] with control points cPt1[0] and cPt2[0].
            for (int i = 1; i < points.Length; i++)
            {
                streamGeomContext.BezierTo((System.Windows.Point)cPt1[i - 1], (System.Windows.Point)cPt2[i - 1], (System.Windows.Point)points[i], true, true);
            }
        }

        public RectangleF GetBounds()
        {
            return (RectangleF)basePathGeom.Bounds;
        }
        private bool closed=false;

        public void CloseFigure()
        {
            // The context is closed at most once; later calls, and calls on a path with no
            // context, only set the flag.
            if ((!closed)&&(null !=streamGeomContext))
            {
                streamGeomContext.Close();
            }
            closed = true;
        }


        public void Dispose()
        {
        }

        public void Transform(ZuMatrix m)
        {
            // Clones the current transform, which may be frozen or shared, and casts it, so the
            // geometry's Transform must be a MatrixTransform here.
            System.Windows.Media.MatrixTransform bas = (System.Windows.Media.MatrixTransform)this.BasePath.Transform.CloneCurrentValue();
            if (bas != null)
            {
                Matrix mat = bas.Matrix;
                // Append makes m act after the existing transform: an existing shift of (5, 0)
                // followed by m scaling by 2 sends (1, 0) to (12, 0).
                mat.Append(m.BaseTrans.Matrix);
                bas.Matrix = mat;
            }
            else
            {
                bas = m.BaseTrans;
            }


            BasePath.Transform = bas;
        }

        public ZuPath Copy()
        {
            // The copy wraps a cloned geometry with no context, so it cannot be written to.
            return new ZuPath(this.BasePath.CloneCurrentValue());
        }


        private string cachedPath;
        private string cachedTransforms;


        public void CacheForThreadTransfer()
        {
            JsonSerializer ser = new JsonSerializer();
            StringWriter sw = new StringWriter();
            JsonTextWriter tw = new JsonTextWriter(sw);
            // The geometry and its transform are cached as separate strings, which carry no thread
            // affinity, unlike an unfrozen WPF object.
            ser.Serialize(tw, basePathGeom);
            cachedPath = sw.ToString();

            sw = new StringWriter();
            tw = new JsonTextWriter(sw);
            ser.Serialize(tw, basePathGeom.Transform);
            cachedTransforms = sw.ToString();

            this.basePathGeom = null;
        }
        public void RecoverFromThreadCache()
        {
            if (cachedPath != null)
            {
                JsonTextReader reader = new JsonTextReader(new StringReader(cachedPath));
                JsonSerializer ser = new JsonSerializer();
                basePathGeom = ser.Deserialize<StreamGeometry>(reader);
                // Each cache is cleared once used, so a second call without a new cache does
                // nothing.
                cachedPath = null;
            }
            if (cachedTransforms != null)
            {
                JsonTextReader reader = new JsonTextReader(new StringReader(cachedTransforms));
                JsonSerializer ser = new JsonSerializer();
                Transform transforms = ser.Deserialize<Transform>(reader);
                // A frozen geometry cannot take a new Transform, so a modifiable clone replaces it
                // first; this step needs the geometry to be restored or present.
                if (basePathGeom.IsFrozen)
                {
                    basePathGeom = basePathGeom.CloneCurrentValue();
                }
                basePathGeom.Transform = transforms;

                cachedTransforms = null;

            }
        }

        public bool isValid
        {
            get
            {
                // True while a geometry is held; otherwise true only if a context exists and
                // belongs to the calling thread's dispatcher.
                if (null != basePathGeom)
                    return true;

                if (null != streamGeomContext)
                {
                    if (!streamGeomContext.Dispatcher.CheckAccess())
                        return false;
                }
                return null != streamGeomContext;
            }
        }



        public bool isEmpty
        {
            get { return basePathGeom.IsEmpty(); }
        }

        public bool Contains(PointF p)
        {
            // Tests against the filled area, so points inside a closed figure count, not only
            // points on its outline.
            return basePathGeom.FillContains((System.Windows.Point)p);
        }

    }
}
