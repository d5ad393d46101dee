using BrataTia;

namespace BeldaRex
{
    /// <summary>
    /// A cursor the project asks its window for through ChangeCursor. A named cursor is known by
    /// its Kind alone; a brush cursor (Kind Brush) also carries the brush shape, its radius on
    /// screen in pixels and its colour, and the window draws that shape in a square of twice the
    /// radius, as ZuBrush draws its brush image.
    /// </summary>
    public class ZuCursor
    {
        public enum CursorKind
        {
            Default, Hand, HSplit, Dragger, FloatingArrows, VerticalArrows, SmallTrimmer,
            TrimLeft, TrimRight, Splitter, CrossHair, Lasso, MagicWand, Brush
        }

        public CursorKind Kind { get; private set; }
        public ZuBrush.BrushShape Shape { get; private set; }
        public int Size { get; private set; }
        public ZuColor Colour { get; private set; }

        ZuCursor(CursorKind kind) { Kind = kind; }

        ZuCursor(ZuBrush.BrushShape shape, int size, ZuColor colour)
        {
            Kind = CursorKind.Brush;
            Shape = shape;
            Size = size;
            Colour = colour;
        }

        public static readonly ZuCursor DefaultCursor = new ZuCursor(CursorKind.Default);
        public static readonly ZuCursor Hand = new ZuCursor(CursorKind.Hand);
        public static readonly ZuCursor HSplit = new ZuCursor(CursorKind.HSplit);
        public static readonly ZuCursor Dragger = new ZuCursor(CursorKind.Dragger);
        public static readonly ZuCursor FloatingArrows = new ZuCursor(CursorKind.FloatingArrows);
        public static readonly ZuCursor VerticalArrows = new ZuCursor(CursorKind.VerticalArrows);
        public static readonly ZuCursor SmallTrimmer = new ZuCursor(CursorKind.SmallTrimmer);
        public static readonly ZuCursor TrimLeft = new ZuCursor(CursorKind.TrimLeft);
        public static readonly ZuCursor TrimRight = new ZuCursor(CursorKind.TrimRight);
        public static readonly ZuCursor Splitter = new ZuCursor(CursorKind.Splitter);
        public static readonly ZuCursor CrossHair = new ZuCursor(CursorKind.CrossHair);
        public static readonly ZuCursor LassoCursor = new ZuCursor(CursorKind.Lasso);
        public static readonly ZuCursor MagicWandCursor = new ZuCursor(CursorKind.MagicWand);

        public static ZuCursor CircleCursorOfRadius(int radius, ZuColor colour) { return new ZuCursor(ZuBrush.BrushShape.Circle, radius, colour); }
        public static ZuCursor SquareCursorOfSize(int size, ZuColor colour) { return new ZuCursor(ZuBrush.BrushShape.Square, size, colour); }
        public static ZuCursor TriangleCursorOfSize(int size, ZuColor colour) { return new ZuCursor(ZuBrush.BrushShape.Triangle, size, colour); }
        public static ZuCursor OctagonCursorOfSize(int size, ZuColor colour) { return new ZuCursor(ZuBrush.BrushShape.Octagon, size, colour); }
    }
}
