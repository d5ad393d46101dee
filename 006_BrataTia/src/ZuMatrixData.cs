using System.Windows;
using Newtonsoft.Json;

namespace BrataTia
{
    /// <summary>
    /// Serializable transform settings; scales default to 1 so a new instance gives the identity
    /// matrix.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class ZuMatrixData
    {
        public double X;
        public double Y;
        public double Rotate;
        public double XScale = 1.0;
        public double YScale = 1.0;

        public enum ComboOrder
        {
            ScaleRotateTranslate,
            // Scale, rotate, then translate by X and Y times the two adjust ratios: what ToMatrix
            // builds for either order.
            SrtRxRyT
        }

        /// <summary>
        /// allow scale for x and y as similar to the screen coordinates can be different to the saved values
        /// </summary>
        /// <param name="xScaleAdjust"></param>
        /// <param name="yScaleAdjust"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        public ZuMatrix ToMatrix(double xScaleAdjust = 1.0, double yScaleAdjust = 1.0,
           ComboOrder order = ComboOrder.ScaleRotateTranslate)
        {
            // Built in scale, rotate, translate order, as each call appends. The order argument is
            // not read.
            ZuMatrix ret = new ZuMatrix();
            ret.Scale(this.XScale, this.YScale);
            ret.Rotate(Rotate);
            // Only the translation is multiplied by the adjust factors; scale and rotation are
            // kept as saved.
            ret.Translate(X * xScaleAdjust, Y * yScaleAdjust);

            return ret;
        }

        public ZuMatrixData()
        {
        }

        public ZuMatrixData(ZuMatrixData from)
        {
            // A null source leaves the defaults: zero offsets and rotation, unit scales.
            if (from != null)
            {
                this.X = from.X; this.Y = from.Y;
                this.XScale = from.XScale; this.YScale = from.YScale;
                this.Rotate = from.Rotate;
            }
        }
    }
}
