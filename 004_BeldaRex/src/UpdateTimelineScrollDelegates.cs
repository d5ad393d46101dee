using BrataTia;

namespace BeldaRex
{
    /// <summary>
    /// Set by the timeline window to scroll it to a position, the counterpart of
    /// Zu3DProject.GetTimeLineWindowScroll.
    /// </summary>
    public delegate void UpdateTimelineScrollDelegate(PointF scroll);

    /// <summary>
    /// Set by the timeline window to scroll it horizontally so that the timeline x position
    /// refLocation shows at the fraction percentdistfromleftEdge of the window width (0.5 is the
    /// middle); allowNegative lets the scroll go left of the start.
    /// </summary>
    public delegate void UpdateTimelineScrollXDelegate(double refLocation, double percentdistfromleftEdge, bool allowNegative);
}
