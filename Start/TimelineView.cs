using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// The timeline: as large as the project says its timeline is, inside a scroll viewer; the
    /// project draws the part that shows, with its row headers. Presses, moves, lifts and double
    /// clicks go to the project in timeline coordinates, and a right click shows the items of the
    /// project's context menu.
    /// </summary>
    public class TimelineView : FrameworkElement
    {
        public readonly ScrollViewer Scroller;

        public TimelineView()
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            Scroller = new ScrollViewer
            {
                Content = this,
                Focusable = false,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Scroller.ScrollChanged += (s, e) => InvalidateVisual();
            Scroller.SizeChanged += (s, e) => Resize();
        }

        private Zu3DProject proj
        {
            get { return Zu3DProject.theProject; }
        }

        public SizeF WindowSize
        {
            get { return new SizeF(Scroller.ViewportWidth, Scroller.ViewportHeight); }
        }

        public PointF WindowScroll
        {
            get { return new PointF(Scroller.HorizontalOffset, Scroller.VerticalOffset); }
        }

        public void SetSize(SizeF size)
        {
            Width = size.Width;
            Height = size.Height;
            InvalidateVisual();
        }

        /// <summary>
        /// Takes the size the project works out for the window's size.
        /// </summary>
        public void Resize()
        {
            if (proj != null)
                SetSize(proj.CalcTimelineSize(WindowSize));
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (proj == null)
                return;
            RectangleF visible = new RectangleF(WindowScroll, WindowSize);
            proj.DrawTheTimeline(new BrataTiaContext(dc, visible), visible, new RectangleF(new PointF(0, 0), WindowSize),
                Scroller.HorizontalOffset, Scroller.VerticalOffset, false);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (proj == null)
                return;
            if (e.ClickCount == 2)
            {
                // A title opens the title dialog on it once this press is handled, not inside it.
                if (proj.UserDoubleClickOnTimeline(e.GetPosition(this)) is ZuTitle)
                    Dispatcher.BeginInvoke(new Action(proj.UserEditTitleDialog));
            }
            else
                proj.UserSinglePressOnTimeLine(e.GetPosition(this), Keyboard.Modifiers.HasFlag(ModifierKeys.Control), Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (proj != null)
                proj.UserMoveOverTimeLine(e.GetPosition(this));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
            if (proj != null)
                proj.UserLiftOffTimeline(e.GetPosition(this));
        }

        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            if (proj == null)
                return;
            ContextMenu menu = new ContextMenu { PlacementTarget = this };
            foreach (Zu3DProject.TimelineContentMenuItem item in proj.UserContextPressOnTimeLine(e.GetPosition(this)).EnabledItems)
            {
                if (item.IsSeperator)
                {
                    menu.Items.Add(new Separator());
                    continue;
                }
                // Items the project gives no action (Properties, Set volume) show disabled.
                Action action = item.ActionOnClick;
                MenuItem mi = new MenuItem { Header = item.Name, IsChecked = item.IsChecked, IsEnabled = action != null };
                mi.Click += (s, a) => action();
                menu.Items.Add(mi);
            }
            menu.IsOpen = menu.Items.Count > 0;
            e.Handled = true;
        }
    }
}
