/*
 * Builds and holds a brush stamp: a square ZuImage twice the scaled radius wide, painted as nested
 * shapes whose alpha rises along a 1 − e^(−x²/2) curve from the rim inward. Changing Shape,
 * BrushColor, BrushRadius, Fuzziness or the scale through SetBrushScale rebuilds the stamp at
 * once, while changing Mode does not. In the magic modes the brush also owns a source image;
 * GetMagicImageAtRect cuts the matching piece out of it, multiplies it onto a stamp-sized canvas
 * and masks it with the stamp. The stamp enters Windows thread-safe mode after building and leaves
 * that mode when read through BrushImage.
 */
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrataTia
{
    public class ZuBrush
    {
        #region "Brush Properties"
        private BrushMode mode = BrushMode.Normal;
        public BrushMode Mode
        {
            get
            {
                return mode;
            }
            set
            {
                mode = value;
            }
        }
        
        private BrushShape shape = BrushShape.Circle;

        public BrushShape Shape
        {
            get { return shape; }
            set { shape = value; CreateBrushImage(); }
        }

        internal double[] BrushShapeArray;

        private ZuImage brushImage;

        /// <summary>
        /// Reading the stamp switches it out of multi-thread mode first, so callers always receive
        /// it in single-thread mode.
        /// </summary>
        internal ZuImage BrushImage
        {
            get
            {
                if (brushImage.ThreadMode == ZuImage.WindowsThreadMode.Multi)
                {
                    brushImage.ExitWindowsThreadSafeMode();
                }
                return brushImage;
            }
        }


        private ZuColor _brushColor;

        public ZuColor BrushColor
        {
            get { return _brushColor; }
            set { _brushColor = value; CreateBrushImage(); }
        }

        private int _brushRadius;

        public int BrushRadius
        {
            get { return _brushRadius; }
            set { _brushRadius = value; CreateBrushImage(); }
        }

        /// <summary>
        /// The radius after SetBrushScale, never below 1; for example, radius 10 at scale 0.05
        /// gives 0.5, which truncates to 0 and is then raised to 1.
        /// </summary>
        public int scaledBrushRadius
        {
            get
            {
                int tempRadius = (int)((double)_brushRadius * brushScale);
                if (tempRadius < 1) { tempRadius = 1; }

                return tempRadius;
            }
        }

        private double _brushFuzziness;

        public double Fuzziness
        {
            get { return _brushFuzziness; }
            set { _brushFuzziness = value; CreateBrushImage(); }
        }
        #endregion

        #region "Constructors"

        private ZuImage magicSourceImage;

        /// <summary>
        /// Creates a brush of given radius and fuzziness
        /// </summary>
        /// <param name="radius">Radius of the brush</param>
        /// <param name="fuzziness">Fuzzyness of the brush</param>
        public ZuBrush(int radius, float fuzziness, BrushMode mode, BrushShape shape)
        {
            // Backing fields are assigned directly, and before Shape, because the Shape setter
            // builds the stamp from radius, fuzziness and colour.
            _brushFuzziness = fuzziness;
            _brushRadius = radius;

            // Every mode other than Rubber starts red here, since CreateBrushImage reads
            // BrushColor.R and so needs a colour.
            if (mode == BrushMode.Rubber)
            {
                _brushColor = ZuColor.White;
            }
            else
            {
                _brushColor = ZuColor.Red;
            }
            this.Mode = mode;
            this.Shape = shape;
            CreateBrushImage();

            this.Mode = mode;
        }

        /// <summary>
        /// Creates a brush of given radius, fuzziness and colour
        /// </summary>
        /// <param name="radius">Radius of the brush</param>
        /// <param name="fuzziness">Fuzzyness of the brush</param>
        /// <param name="col">Colour of the brush</param>
        public ZuBrush(int radius, float fuzziness, ZuColor col, BrushShape shape)
        {
            // Colour, radius and fuzziness are in place before Shape is set, because that setter
            // builds the stamp from them.
            _brushColor = col;
            _brushRadius = radius;
            _brushFuzziness = fuzziness;
            this.Shape = shape;
            CreateBrushImage();

            // Mode is set last; it does not rebuild the stamp.
            Mode = BrushMode.Normal;
        }

        /// <summary>
        /// The stamp and magic source are taken through Clone rather than as shared references, and
        /// fields are set directly so no rebuild runs.
        /// </summary>
        private ZuBrush(ZuBrush brush)
        {
            _brushColor = brush.BrushColor;
            brushImage = brush.brushImage.Clone();
            _brushRadius = brush.BrushRadius;
            brushScale = brush.brushScale;
            _brushFuzziness = brush.Fuzziness;
            if (brush.magicSourceImage != null)
            {
                magicSourceImage = brush.GetMagicSourceImageCopy();
            }

            mode = brush.mode;
            shape = brush.shape;
        }

        public ZuBrush CreateCopy()
        {
            return new ZuBrush(this);
        }

        /// <summary>
        /// Takes over the given image. The previous source is disposed first, and this one is
        /// disposed later by Dispose or ClearMagicSourceImage. Normal and Rubber switch to Magic;
        /// any other mode is kept.
        /// </summary>
        public void SetMagicSourceImage(ZuImage image)
        {
            if (magicSourceImage != null)
            {
                magicSourceImage.Dispose();
            }
            magicSourceImage = image;
            if (mode == BrushMode.Normal || mode == BrushMode.Rubber)
            {
                mode = BrushMode.Magic;
            }
            CreateBrushImage();
        }

        public bool HasMagicSourceImage
        {
            get
            {
                // False both when no source was set and when the stored image reports itself
                // invalid.
                return (magicSourceImage == null || !magicSourceImage.isValid) ? false : true;
            }
        }

        /// <summary>
        /// Returns a clone for the caller to own, or null when no source is set.
        /// </summary>
        public ZuImage GetMagicSourceImageCopy()
        {
            if (magicSourceImage != null)
            {
                return magicSourceImage.Clone();
            }
            return null;
        }

        public void ClearMagicSourceImage()
        {
            if (magicSourceImage != null)
            {
                magicSourceImage.Dispose();
            }
        }

        public void Dispose()
        {
            if (magicSourceImage != null)
            {
                this.magicSourceImage.Dispose();
            }
            this.magicSourceImage = null;

            // Reading through BrushImage takes the stamp out of multi-thread mode before it is
            // disposed.
            if (this.BrushImage != null)
            {
                BrushImage.Dispose();
            }
        }

        private double brushScale = 1;
        public void SetBrushScale(double scale)
        {
            // Rebuilds only when the scale actually changes, since each build repaints every ring.
            if (brushScale != scale)
            {
                brushScale = scale;
                CreateBrushImage();
            }
        }

        #endregion
        /// <summary>
        /// Leaves the stamp unset; CopyBrush relies on its Shape assignment to build one.
        /// </summary>
        private ZuBrush() { }
        
        
        /// <summary>
        /// rect is in destination-image coordinates, and destImgSize is that image's size. On
        /// return, resultRect is rect when there is no valid source, empty when the clipped area is
        /// empty, and rect again on success.
        /// </summary>
        public ZuImage GetMagicImageAtRect(RectangleF rect, SizeF destImgSize, out RectangleF resultRect)
        {
            resultRect = rect;
            if (magicSourceImage == null || !magicSourceImage.isValid)
            {
                return null;
            }
            int flip = 0; //do not flip
            RectangleF sourceRect = rect;
            resultRect = RectangleF.Empty;
            RectangleF sourceRectOnImage;

            // Ratio of source pixels to destination pixels; for example, a 2000-pixel-wide source
            // under a 1000-wide destination gives 2, so a rect at X 100 with width 40 maps to X
            // 200 with width 80 in the source.
            float downScale = (float)magicSourceImage.Width / (float)Math.Round(destImgSize.Width);
            float downScaleY = (float)magicSourceImage.Height / (float)Math.Round(destImgSize.Height);
            
            ZuMatrix matrix = new ZuMatrix();
            if (flip == 1)
            {
                matrix.Translate(0, -destImgSize.Height);
                matrix.Scale(downScale, -(downScaleY));
            }
            else
            {
                // With flip at 0, this plain scale is the only transform.
                matrix.Scale(downScale, downScaleY);
            }
            sourceRectOnImage = matrix.TransformRect(rect);
            // Clips the mapped rect to the source: right and bottom edges are cut back, and a
            // negative left or top is moved to 0 with the size shortened to the old right or
            // bottom edge.
            if (sourceRectOnImage.Right > magicSourceImage.Width)
            {
                sourceRectOnImage.Width = magicSourceImage.Width - sourceRectOnImage.Left;
            }
            if (sourceRectOnImage.Left < 0)
            {
                sourceRectOnImage.Width = sourceRectOnImage.Right;
                sourceRectOnImage.X = 0;
            }
            if (sourceRectOnImage.Top < 0)
            {
                sourceRectOnImage.Height = sourceRectOnImage.Bottom;
                sourceRectOnImage.Y = 0;
            }
            if (sourceRectOnImage.Bottom > magicSourceImage.Height)
            {
                sourceRectOnImage.Height = magicSourceImage.Height - sourceRectOnImage.Top;
            }

            // Nothing of the source lies under the rect.
            if (sourceRectOnImage.Width == 0 || sourceRectOnImage.Height == 0) { return null; }

            // Maps the clipped source area back to destination coordinates, then makes it relative
            // to rect's corner so it lands on a canvas the size of the stamp.
            matrix = matrix.Invert();
            RectangleF tempRect = matrix.TransformRect(sourceRectOnImage);
            ZuWinImageEditor ime = new ZuWinImageEditor(brushImage.Width, brushImage.Height);
            RectangleF tempDestRect = tempRect;
            tempDestRect.Offset(-sourceRect.X, -sourceRect.Y);
            // The source piece is drawn first with Multiply, then the stamp is drawn over the same
            // area with Mask.
            ime.DrawImage(magicSourceImage, tempDestRect, sourceRectOnImage, WriteableBitmapExtensions.BlendMode.Multiply);
            ime.DrawImage(brushImage, tempDestRect, tempDestRect, WriteableBitmapExtensions.BlendMode.Mask);
            // The canvas image is taken before the editor is disposed and is handed to the caller.
            ZuImage result = ime.UnderLyingImage;
            ime.Dispose();
            resultRect = sourceRect;

            return result;
           
        }

        /// <summary>
        /// Values run from 0 in order; MagicRubber is an alias of Magic, so switches and
        /// comparisons treat the two as one.
        /// </summary>
        public enum BrushMode
        {
            Normal,
            Rubber,
            Replacer,
            Magic,
            // The brush that paints the chosen source picture, which is what Magic does.
            MagicRubber = Magic,
            /// <summary>
            /// Numbering continues from MagicRubber's value, so this member is 4, one past Magic.
            /// </summary>
            MagicSourceRemove,
            MagicSourceMask,
            Erase,
            Fix,
            None
        }

        /// <summary>
        /// RoundFuzzy is an alias of Circle (0), so it draws through the Circle case in
        /// CreateBrushImage.
        /// </summary>
        public enum BrushShape
        {
            Circle,
            Square,
            Triangle,
            Octagon,
            // Circle brushes are already soft-edged by Fuzziness.
            RoundFuzzy = Circle
        }

        /// <summary>
        /// Builds a regular octagon inset by a 10% margin and rotated by Math.PI / 8 about the
        /// rect's centre. bigSide is the corner cut and tempSide the edge of a regular octagon in a
        /// square of side w − 2·smallSide, using side = cut·(2 + √2); for example, w 100 gives
        /// smallSide 10, bigSide 80 / 3.414 ≈ 23.4 and tempSide ≈ 33.1. Side lengths come from the
        /// width only, so the height affects just the bottom points.
        /// </summary>
        public static PointF[] Octagon(RectangleF rect)
        {
            double w = rect.Width;
            double h = rect.Height;
            double smallSide = w * 0.1;
            double bigSide = (w - smallSide * 2) / (2 + Math.Sqrt(2));
            double tempSide = w - smallSide * 2 - bigSide * 2;
            // Nine points, where the last repeats the first to close the outline.
            PointF[] tempPoints = 
            {
                new PointF(bigSide + smallSide, smallSide),
                new PointF(bigSide + tempSide + smallSide,smallSide),
                new PointF( w-smallSide,bigSide + smallSide),
                new PointF( w-smallSide,bigSide + tempSide + smallSide),
                new PointF( bigSide + tempSide + smallSide,h-smallSide),
                new PointF( bigSide + smallSide,h-smallSide),
                new PointF( smallSide,bigSide + tempSide + smallSide),
                new PointF( smallSide ,bigSide + smallSide),
                new PointF( bigSide + smallSide,smallSide)
            };
            
            // Translates to the centre, rotates, translates back, then moves to rect's position.
            ZuMatrix tempMatrix = new ZuMatrix();
            tempMatrix.Translate(-w / 2, -h / 2);
            tempMatrix.Rotate(Math.PI / 8);
            tempMatrix.Translate(w / 2, h / 2);
            tempMatrix.Translate(rect.X, rect.Y);
            tempPoints = tempMatrix.TransformPoints(tempPoints);

            return tempPoints;
        }

        /// <summary>
        /// Paints the stamp as up to radius − use_radius + 1 nested shapes, each inset one pixel
        /// more than the last, on a canvas first cleared to fully transparent.
        /// </summary>
        private void CreateBrushImage()
        {
            int radius = scaledBrushRadius;
            // use_radius is the solid inner part; fuzziness 0.5 on radius 20 leaves 10, so 11
            // rings are drawn.
            int use_radius = (int)(scaledBrushRadius * (1 - _brushFuzziness));
            ZuWinImageEditor ime = ZuWinImageEditor.ForImage(radius * 2, radius * 2);
            ime.FillRectangle(ZuColor.FromARGB((byte)0, ZuColor.White), new RectangleF(0, 0, radius * 2 - 1, radius * 2 - 1));
            for (int i = 0; i < radius - use_radius + 1; i++)
            {

                RectangleF tempRect = new RectangleF(i, i, radius * 2 - i * 2, radius * 2 - i * 2);

                byte tempAlpha = 255;

                // Each ring's alpha is 260·(1 − e^(−x²/2)), capped at 255, with x growing by
                // 2.7/(radius − use_radius − 1) per ring. With radius 20 and use_radius 10 the
                // step is 0.3: ring 0 gets about 11, ring 8 (x = 2.7) about 253, and rings 9 and
                // 10 are capped at 255. With fuzziness 0 there is one ring and the divisor is −1,
                // so x = −2.7 and alpha is 253. A gap of 1 divides by zero, x is infinite and
                // alpha is 255.
                float normalisedX = (float)(2.7 / (radius - use_radius - 1)) * (i + 1);
                double sigmoid = 260 * (1 - Math.Pow(Math.E, -0.5 * Math.Pow(normalisedX, 2)));
                if (sigmoid > 255) { sigmoid = 255; }

                tempAlpha = (byte)sigmoid;



                // Rings whose alpha truncates to 0 are skipped rather than painted.
                if (tempAlpha > 0)
                {
                    using (ZuColor thisCol = new ZuColor(tempAlpha, BrushColor.R, BrushColor.G, BrushColor.B))
                    {
                        switch (Shape)
                        {
                            case BrushShape.Circle:
                                ime.FillCircle(thisCol, tempRect);
                                break;
                            case BrushShape.Square:

                                ime.FillRectangle(thisCol, tempRect);
                                break;
                            case BrushShape.Triangle:

                                // A triangle with its base along the top of the ring rect and its
                                // point at the bottom centre.
                                ime.FillPolygon(thisCol, new PointF[]{
                                                                                    new PointF(tempRect.X,tempRect.Y),
                                                                                    new PointF(tempRect.X + tempRect.Width/2,tempRect.Y + tempRect.Height),
                                                                                    new PointF(tempRect.X + tempRect.Width,tempRect.Y)
                                                                                });
                                break;
                            case BrushShape.Octagon:
                                PointF[] pnts = Octagon(tempRect);
                                ime.FillPolygon(thisCol,pnts);
                                break;
                        }
                    }
                }
            }

            // The editor's image becomes the stamp and enters thread-safe mode; BrushImage leaves
            // that mode on read.
            brushImage = ime.UnderLyingImage;
            brushImage.EnterWindowsThreadSafeMode();
        }

        /// <summary>
        /// Another stamp builder: a canvas of radius·(1 + fuzziness), cleared to fully transparent
        /// red, with circles drawn from the innermost (inset use_radius) out to the full canvas.
        /// sss is (255 / use_radius) × use_radius, which comes to about 255 for any positive
        /// use_radius, so every circle gets that alpha.
        /// </summary>
        private void CreateBrushImage4()
        {
            int radius = (int)((double)_brushRadius * (1 + _brushFuzziness));
            BrataTiaContext gfx = BrataTiaContext.ForImage(radius * 2, radius * 2);
            gfx.FillRectangle(new ZuColor((byte)0, (byte)255, (byte)0, (byte)0), new RectangleF(0, 0, radius * 2, radius * 2));
            int use_radius = (int)(radius - (_brushRadius * Fuzziness));
            for (int i = use_radius; i >= 0; i--)
            {
                RectangleF tempRect = new RectangleF(i, i, radius * 2 - i * 2, radius * 2 - i * 2);
                float sss = ((float)255 / use_radius) * use_radius;
                if (sss < 2) { sss = 2; }
                using (ZuColor thisCol = new ZuColor((byte)(sss), BrushColor.R, BrushColor.G, BrushColor.B))
                {
                    gfx.FillCircle(thisCol, tempRect);
                }
            }
            brushImage = gfx.UnderLyingImage;
            gfx.Dispose();
        }

        /// <summary>
        /// Shallow copy built through the private constructor. Initializers run in the order
        /// written, so radius, fuzziness and colour are in place before the Shape setter builds the
        /// stamp. Unlike CreateCopy, the new brush keeps scale 1, has no magic source and shares
        /// the same BrushShapeArray.
        /// </summary>
        public ZuBrush CopyBrush()
        {
            return new ZuBrush()
            {
                _brushRadius = this._brushRadius,
                _brushFuzziness = this._brushFuzziness,
                _brushColor = this._brushColor,
                Mode = this.Mode,
                Shape = this.Shape,
                BrushShapeArray = this.BrushShapeArray
            };

        }
    }
}
