using System;
using System.IO;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// Shows a ZuCursor as a WPF cursor: a named kind as the nearest standard cursor, a brush
    /// cursor as the brush shape outlined in its colour in a square of twice its radius, with the
    /// hot spot in the middle.
    /// </summary>
    public static class CursorHelper
    {
        static ZuCursor lastBrush;
        static Cursor lastBrushCursor;

        public static Cursor ToCursor(ZuCursor cursor)
        {
            switch (cursor.Kind)
            {
                case ZuCursor.CursorKind.Hand:
                    return Cursors.Hand;
                case ZuCursor.CursorKind.HSplit:
                case ZuCursor.CursorKind.VerticalArrows:
                    return Cursors.SizeNS;
                case ZuCursor.CursorKind.Dragger:
                case ZuCursor.CursorKind.FloatingArrows:
                    return Cursors.SizeAll;
                case ZuCursor.CursorKind.SmallTrimmer:
                case ZuCursor.CursorKind.TrimLeft:
                case ZuCursor.CursorKind.TrimRight:
                case ZuCursor.CursorKind.Splitter:
                    return Cursors.SizeWE;
                case ZuCursor.CursorKind.CrossHair:
                case ZuCursor.CursorKind.MagicWand:
                    return Cursors.Cross;
                case ZuCursor.CursorKind.Lasso:
                    return Cursors.Pen;
                case ZuCursor.CursorKind.Brush:
                    return BrushCursor(cursor);
            }
            return Cursors.Arrow;
        }

        /// <summary>
        /// The film view asks for the brush cursor on every move, so the last one made is kept.
        /// </summary>
        static Cursor BrushCursor(ZuCursor cursor)
        {
            if (lastBrush != null && lastBrush.Shape == cursor.Shape && lastBrush.Size == cursor.Size)
                return lastBrushCursor;

            // A cursor file holds at most 256 pixels a side.
            int side = Math.Max(4, Math.Min(256, cursor.Size * 2));
            BrataTiaContext g = BrataTiaContext.ForImage(side, side);
            RectangleF r = new RectangleF(1, 1, side - 2, side - 2);
            switch (cursor.Shape)
            {
                case ZuBrush.BrushShape.Circle:
                    g.StrokeCircle(cursor.Colour, r);
                    break;
                case ZuBrush.BrushShape.Square:
                    g.StrokeRectangle(cursor.Colour, 1, r);
                    break;
                case ZuBrush.BrushShape.Triangle:
                    g.StrokePolygon(cursor.Colour, new[] { new PointF(r.X, r.Y), new PointF(r.X + r.Width / 2, r.Bottom), new PointF(r.Right, r.Y) });
                    break;
                default:
                    g.StrokePolygon(cursor.Colour, ZuBrush.Octagon(r));
                    break;
            }

            MemoryStream png = new MemoryStream();
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(g.UnderLyingImage.Img));
            encoder.Save(png);

            // A .cur file with one PNG image: the header (reserved, type 2 for a cursor, one image),
            // then the image's entry (width and height, 0 meaning 256; no palette; hot spot x and y;
            // the image's length and where it starts), then the image.
            MemoryStream cur = new MemoryStream();
            BinaryWriter w = new BinaryWriter(cur);
            w.Write((short)0);
            w.Write((short)2);
            w.Write((short)1);
            w.Write((byte)side);
            w.Write((byte)side);
            w.Write((short)0);
            w.Write((short)(side / 2));
            w.Write((short)(side / 2));
            w.Write((int)png.Length);
            w.Write(22);
            png.WriteTo(cur);
            cur.Position = 0;

            lastBrush = cursor;
            lastBrushCursor = new Cursor(cur);
            return lastBrushCursor;
        }
    }
}
