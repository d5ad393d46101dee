/*
 * Lists the two kinds of path segment: straight lines and curves.
 */
using Newtonsoft.Json;
using System.Windows.Media.Animation;
namespace BrataTia
{
    public enum SegmentType
    {
        Line,
        Curve
    }
}
