/*
 * Wraps either a ZuImage bitmap or a WPF DrawingGroup paired with an explicit size, so callers can
 * pass either kind of graphic through one type. Implicit conversions move between the wrapper and
 * each underlying kind, and converting to the kind it does not hold yields null. Type picks the
 * kind by checking whether a DrawingGroup is set, and the size properties then read the stored
 * size or ask the image. Dispose releases the image and drops both references, after which isValid
 * reports false.
 */
using System;
using System.Xml.Serialization;
using System.Windows.Ink;
using System.Windows.Media;

namespace BrataTia
{
    public class CachedGraphics
    {
        public enum GraphicsType
        {
            ZuImage,
            DrawingGroup
        }

        ZuImage theImage;
        SizeF drawingSize;
        System.Windows.Media.DrawingGroup theDrawingGroup;


        public CachedGraphics(ZuImage gp)
        {

            theImage = gp;
        }

        /// <summary>
        /// Yields null when the wrapper was built from a DrawingGroup.
        /// </summary>
        public static implicit operator ZuImage(CachedGraphics p)
        {
            return p.theImage;
        }

        public static implicit operator CachedGraphics(ZuImage dg)
        {
            return new CachedGraphics(dg);
        }

        public CachedGraphics(System.Windows.Media.DrawingGroup gp, SizeF size)
        {
            drawingSize = size;
            theDrawingGroup = gp;
        }

        

        public static implicit operator System.Windows.Media.DrawingGroup(CachedGraphics p)
        {
            return p.theDrawingGroup;
        }

        public GraphicsType Type
        {
            get
            {
                if (theDrawingGroup != null)
                    return GraphicsType.DrawingGroup;

                return GraphicsType.ZuImage;
            }
        }

        public int RetinaWidth
        {
            get
            {
                // The stored double width is truncated toward zero, so 99.7 gives 99.
                if (Type == GraphicsType.DrawingGroup)
                    return (int)drawingSize.Width;

                return theImage.RetinaWidth;
            }
        }

        public int RetinaHeight
        {
            get
            {
                if (Type == GraphicsType.DrawingGroup)
                    return (int)drawingSize.Height;

                return theImage.RetinaHeight;
            }
        }

        public Size RetinaSize
        {
            get
            {
                // The SizeF converts implicitly to the integer Size, truncating each side as in
                // RetinaWidth.
                if (Type == GraphicsType.DrawingGroup)
                    return drawingSize;

                return theImage.RetinaSize;
            }
        }

        public void Dispose()
        {
            if (theImage != null)
                theImage.Dispose();
            theImage = null;

            theDrawingGroup = null;
        }

        public bool isValid
        {
            get
            {
                // When an image is held, its own validity decides the result and the drawing group
                // is not consulted.
                if (theImage != null)
                    return theImage.isValid;

                return theDrawingGroup != null;
            }
        }

        


    }
}
