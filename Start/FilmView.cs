using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// The film view: the project draws its current frame here, with the live camera image where
    /// the project shows it, at the size of its drawing frame, scaled to fit the view. Mouse
    /// presses, moves and lifts go to the project in that frame's coordinates; a lift with no
    /// move since the press goes as a tap.
    /// </summary>
    public partial class FilmView : FrameworkElement
    {
        private Zu3DProject proj
        {
            get { return Zu3DProject.theProject; }
        }

        /// <summary>
        /// The frame the view shows, the project's drawing frame, so that drawing-layer points are
        /// frame points.
        /// </summary>
        public SizeF FrameSize
        {
            get { return proj.TheInterfaceSettings.DrawingFrameSize; }
        }

        /// <summary>
        /// How much the frame is enlarged to fit the view.
        /// </summary>
        private double Scale
        {
            get { return Math.Min(ActualWidth / FrameSize.Width, ActualHeight / FrameSize.Height); }
        }

        private Vector FrameOffset
        {
            get { return new Vector((ActualWidth - FrameSize.Width * Scale) / 2, (ActualHeight - FrameSize.Height * Scale) / 2); }
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.DimGray, null, new Rect(RenderSize));
            if (proj == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;

            // Drawn into a group of its own, so the frame's transform and clip wrap everything the
            // project pushes.
            RectangleF frame = new RectangleF(0, 0, FrameSize.Width, FrameSize.Height);
            DrawingGroup group = new DrawingGroup();
            using (DrawingContext gdc = group.Open())
            {
                BrataTiaContext g = new BrataTiaContext(gdc, frame);
                proj.DrawCompositeFrame(g, FrameSize, proj.CurrentFrameIndex, proj.TheInterfaceSettings.GridSettings);
                if (proj.DrawLiveImage)
                {
                    ZuImage live = ZuLiveImage.Instance.GetCopyOfSize(FrameSize);
                    if (live != null)
                    {
                        // The onion skin: the previous frame under the live image.
                        if (proj.DisplayOSImage)
                            proj.DrawCompositeFrame(g, FrameSize, proj.CurrentFrameIndex - 1, null);
                        g.TurnOnTransparency(ZuLiveImage.Instance.LiveImageAlpha);
                        g.DrawImage(live, frame, false, true);
                        g.TurnOffTransparency();
                        live.Dispose();
                    }
                }
                DrawEditing(g, frame);
            }
            group.ClipGeometry = new RectangleGeometry(frame);
            group.Transform = new MatrixTransform(Scale, 0, 0, Scale, FrameOffset.X, FrameOffset.Y);
            dc.DrawDrawing(group);
        }

        private PointF FramePoint(MouseEventArgs e)
        {
            var p = e.GetPosition(this) - FrameOffset;
            return new PointF(p.X / Scale, p.Y / Scale);
        }

        private PointF Clipped(PointF p)
        {
            return new PointF(Math.Max(0, Math.Min(FrameSize.Width, p.X)), Math.Max(0, Math.Min(FrameSize.Height, p.Y)));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (proj == null)
                return;
            PointF p = FramePoint(e);
            proj.UserPressOnFilmView(p, FrameSize, (float)(1 / Scale), p);
            StartPress(e);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (proj == null)
                return;
            PointF p = mouse = FramePoint(e);
            if (!IsMouseCaptured)
                proj.UserMoveOverFilmView(p, 1 / Scale);
            else if (MovedSincePress(e))
                proj.UserTouchMoveOverFilmView(p, Clipped(p), p, Clipped(p), (float)(1 / Scale));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (proj == null || !IsMouseCaptured)
                return;
            ReleaseMouseCapture();
            PointF p = FramePoint(e);
            if (moved)
                proj.UserLiftOffFilmView(p, Clipped(p), p, Clipped(p), (float)(1 / Scale));
            else
                proj.UserTapOnFilmview(p, p, FrameSize, (float)(1 / Scale));
        }
    }
}
