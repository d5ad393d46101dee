/*
 * Describes a dash pattern as one on length and one off length, with an optional phase. Each
 * static preset builds a new instance on every read, so changing one preset's result never affects
 * later reads.
 */
namespace BrataTia
{
    public class ZuDashStyle
    {
        public float Phase;
        private double[] dashPattern;

        public double[] DashPattern { get { return dashPattern; } }

        public ZuDashStyle(float p1, float p2)
        {
            // Phase is left at 0 when this overload is used.
            dashPattern = new double[] { p1, p2 };
            
        }

        public ZuDashStyle(float p1, float p2, float phase)
        {
            dashPattern = new double[] { p1, p2 };
            Phase = phase;
        }

        public static ZuDashStyle Dash { get { return new ZuDashStyle(3, 3); } }
        public static ZuDashStyle InvertedDash { get { return new ZuDashStyle(3, 3, 3); } }
        public static ZuDashStyle Dot { get { return new ZuDashStyle(12,12); } }
    }
}
