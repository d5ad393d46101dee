using System.Windows.Input;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// The film view's part in editing: telling a tap from a drag, and drawing over the frame what
    /// the project is editing on it.
    /// </summary>
    public partial class FilmView
    {
        // Where the left button went down (view coordinates), whether the mouse has moved since,
        // and the mouse's last frame point, which the selection's handles light up under.
        System.Windows.Point pressAt;
        bool moved;
        PointF mouse;

        void StartPress(MouseEventArgs e)
        {
            pressAt = e.GetPosition(this);
            moved = false;
        }

        /// <summary>
        /// Whether the mouse has left the point it was pressed at; WPF also sends moves without
        /// movement (on capture), which do not count.
        /// </summary>
        bool MovedSincePress(MouseEventArgs e)
        {
            moved |= e.GetPosition(this) != pressAt;
            return moved;
        }

        /// <summary>
        /// While a stroke is drawn, the frame's layer being drawn on as it stands (the composite
        /// frame takes the stroke in only when it stops); then, while the project says so, the
        /// selection (outline, handles and floating image) or the shape being dragged.
        /// </summary>
        void DrawEditing(BrataTiaContext g, RectangleF frame)
        {
            AnimationFrame active = proj.ActivePlaybackFrame;
            if (active != null && active.DrawingWithBrush)
            {
                ZuImage stroke = active.ActiveDrawingImage;
                if (stroke != null)
                    g.DrawImage(stroke, frame, false, true);
            }
            if (proj.ShouldDrawFilmViewSelection)
                g.DrawImage(proj.GetCurrentSelectionImage(FrameSize, 1, mouse, new ZuMatrix()), frame, true);
        }
    }
}
