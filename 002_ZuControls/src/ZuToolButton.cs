/*
 * Preconfigures a ZuButton with inner glow 1, radius 8, and a background gradient from white to an
 * opaque colour at 90 degrees.
 */
namespace ZuControls
{
    using BrataTia;
    using System.Windows;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media;
    using System.Windows.Controls;

    public class ZuToolButton : ZuButton
	{
		public ZuToolButton ()
		{
			InnerGlow = 1;
			Radius = 8;

			Background = new LinearGradientBrush(Colors.White, Color.FromArgb(255, 13, 151, 255), 90);
		}
	}
}
