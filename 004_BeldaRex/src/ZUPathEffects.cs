using System;

using BrataTia;
using System.Windows.Media;

namespace BeldaRex
{
	/// <summary>
	/// Fills a path with effects on a graphics context. Only FillGradient and DrawInnerGlow draw
	/// anything; the other effect methods draw nothing.
	/// </summary>
	public class ZUPathEffects
	{
		public ZUPathEffects (ZuPath path, BrataTiaContext context, RectangleF bounds)
		{
			Setup(path, context, bounds);
		}

		public ZUPathEffects (ZuPath path, BrataTiaContext context)
		{
			Setup(path, context, RectangleF.Empty);
		}

		void Setup(ZuPath path, BrataTiaContext context, RectangleF bounds)
		{
			this.path = path;
			this.context = context;
			// A RectangleF.Empty argument means "use the path's own bounds".
			if (bounds == RectangleF.Empty)
			{
				this.bounds = path.GetBounds();
			}
			else
			{
				this.bounds = bounds;
			}
		}

		public void DrawStroke (ZuColor strokeCol, double strokeWidth)
		{
		}

		public void DrawOuterBevel(ZuColor fillColor, double radius, SizeF offset)
		{
			context.SaveState();
			context.RestoreState();
		}

		public void DrawInnerBevel(ZuColor fillColor, double radius, SizeF offset)
		{
		}

		public void Fill(ZuColor col)
		{
		}

		public void FillGradient(ZuColor colorTop, ZuColor colorBot)
		{
			System.Windows.Point sp = new System.Windows.Point(0, 0);
			System.Windows.Point ep = new System.Windows.Point(0, 1);

			// The points are relative to the geometry's bounding box, so the gradient runs from
			// top to bottom of the path whatever its size.
			var b = new LinearGradientBrush(colorTop.BaseColor, colorBot.BaseColor, sp, ep);
			b.GradientStops[1].Offset = 1.0;
			// Freezing makes the brush read-only.
			b.Freeze();

			context.GC.DrawGeometry(b, null, path.BasePath);
		}


		public void DrawInnerGlow(ZuColor glowColor, double radius)
		{
			// Clipped to the path, only the inner half of each stroke shows. Four faint strokes,
			// the widest reaching radius in, pile up to the strongest colour at the edge.
			context.SaveState();
			context.SetClip(path);
			var faint = ZuColor.FromARGB((byte)(glowColor.A / 4), glowColor);
			for (int i = 1; i <= 4; i++)
				context.StrokePath(faint, radius * i / 2, path);
			context.RestoreState();
		}

		public void DrawInnerShadow() { }
		public void DrawInnerShadow(SizeF shadOffset)
		{
		}

		public const float DefaultInnerGlow = 6;

		private ZuPath path;
		private BrataTiaContext context;
		private RectangleF bounds;

		private ZuPath PathForInnerShadow
		{
			get
			{
				if (pathforInnerShadow == null)
				{
					pathforInnerShadow = new ZuPath();
					RectangleF inflatedRect = bounds;
					// A border of 15 around the bounds. Adding the path inside the rectangle
					// leaves a frame-shaped area to cast the inner shadow from.
					inflatedRect.Inflate(15, 15);
					pathforInnerShadow.AddRectangle(inflatedRect);
					pathforInnerShadow.AddPath(path);
					pathforInnerShadow.CloseFigure();
				}
				return pathforInnerShadow;
			}
		}

		private ZuPath pathforInnerShadow;
	}
}
