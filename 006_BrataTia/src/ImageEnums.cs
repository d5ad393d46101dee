using System.Drawing;
using System.Windows;

namespace BrataTia
{
    public enum ChromaMethods
    {
        Original,
        Method2,
        iOS,
        // The chroma engine's default: the keying of Method2 (ApplyChroma2), which video frames
        // get directly.
        Three = Method2
    }
    /// <summary>
    /// Several names share one value because they describe the same transform; for example
    /// Rotate180FlipXY equals RotateNoneFlipNone, and Rotate270FlipX equals Rotate90FlipY.
    /// </summary>
    public enum RotateFlipType
    {
        RotateNoneFlipNone = 0,
        Rotate90FlipNone = 1,
        Rotate180FlipNone = 2,
        Rotate270FlipNone = 3,
        RotateNoneFlipX = 4,
        RotateNoneFlipY = 6,
        Rotate180FlipXY = 0,
        Rotate180FlipX = 6,
        Rotate180FlipY = 4,
        Rotate90FlipXY = 3,
        Rotate90FlipX = 5,
        Rotate90FlipY = 7,
        RotateNoneFlipXY = 2,
        Rotate270FlipXY = 1,
        Rotate270FlipX = 7,
        Rotate270FlipY = 5
    }
    public enum HorizontalAlignment
    {
        /// <summary>Specifies that content is aligned to the left of the layout box.</summary>
        Left,
        /// <summary>Specifies that content is aligned to the right of the layout box.</summary>
        Right,
        /// <summary>Specifies that content is aligned in the center of the layout box.</summary>
        Center
    }
}
