/*
 * Models a speech bubble whose outline comes from the inherited path builder and is positioned
 * relative to a base ellipse, with Json.NET opt-in serialization of its style, geometry and
 * transforms. Rotations and flips accumulate in a matrix that RefreshPath applies to the rebuilt
 * GraphicsPath, and each change clears the cached rendering. Drawing scales the path from the base
 * ellipse to a target ellipse. In working mode it draws straight onto a context; otherwise it goes
 * through a cached bitmap keyed on the target ellipse and line width scale. Equality and hashing
 * use only the Guid, so copies made with the copy constructor compare equal to their source.
 */
using System;
using System.Windows;
using System.Drawing;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrataTia {
    [JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public class ZuSpeechBubble : ZuPathBuilder {

        [JsonProperty]
        public ZuColor FillColor = ZuColor.White;

        [JsonProperty]
        public ZuColor LineColor = ZuColor.Black;

        [JsonProperty]
        public int LineWidth = 5;

        [JsonProperty]
        public PointF baseEllipseLocation;

        [JsonProperty]
        public SizeF baseEllipseSize;

        [JsonProperty]
        public Guid id = Guid.NewGuid();

        [JsonProperty]
        public bool DropShadow = false;

        /// <summary>
        /// Applied to GraphicsPath after every base rebuild in RefreshPath. Rotate adds to it,
        /// while UpdateFlips resets it, which also drops earlier rotations.
        /// </summary>
        [JsonProperty]
        private ZuMatrix pathTransForms = new ZuMatrix();

        [JsonProperty]
        private float shadowSize = 5.00f;

        [JsonProperty]
        private bool bFlipVertical = false;

        [JsonProperty]
        private bool bFlipHorizontal = false;

        /// <summary>
        /// Rendered fill and stroke for the last target ellipse and line width scale; it is
        /// disposed whenever it is replaced or cleared.
        /// </summary>
        private CachedGraphics cachedImage;

        /// <summary>
        /// Together with cachedTargetEllipse, this is the key that decides whether cachedImage can
        /// be reused.
        /// </summary>
        private double cachedScale = 1.0f;
        private RectangleF cachedTargetEllipse = RectangleF.Empty;

        [Preserve]
        public ZuSpeechBubble() {
            FillColor = ZuColor.White;
            LineColor = ZuColor.Black;
        }

        [JsonIgnore]
        public Point BaseEllipseLocation {
            // Truncates the stored float coordinates to int; only the float field is serialized.
            get { return new Point((int)baseEllipseLocation.X, (int)baseEllipseLocation.Y); }
            set {
                baseEllipseLocation = new PointF(value.X, value.Y);
            }
        }

        public ZuSpeechBubble(ZuSpeechBubble bubbleToCopy)
            : base(bubbleToCopy) {

            // The Guid is copied, so the copy equals the original under Equals. Colour, width,
            // shadow and flip fields are not assigned in this constructor.
            id = bubbleToCopy.id;

            baseEllipseSize = bubbleToCopy.baseEllipseSize;
            baseEllipseLocation = bubbleToCopy.baseEllipseLocation;

            // The matrix gets its own instance, so later transforms on either bubble stay
            // separate.
            pathTransForms = new ZuMatrix(bubbleToCopy.pathTransForms);

        }
        
        [JsonIgnore]
        public Size BaseEllipseSize {
            get { return new Size((int)baseEllipseSize.Width, (int)baseEllipseSize.Height); }
            set {
                baseEllipseSize = new SizeF(value.Width, value.Height);
            }
        }

        public Guid ID {
            get { return id; }
        }

        public override bool Equals(object obj) {
            if (!(obj is ZuSpeechBubble))
                return false;
            // Only identity counts: bubbles with different geometry but the same ID are equal.
            return ID == ((ZuSpeechBubble)obj).ID;
        }

        public override int GetHashCode() => id.GetHashCode();

        public ZuSpeechBubble(Point ellipseLocation, Size ellipseSize) {
            BaseEllipseLocation = ellipseLocation;
            BaseEllipseSize = ellipseSize;
        }

        public void FlipHorizontal() {
            bFlipHorizontal = !bFlipHorizontal;
            UpdateFlips();
        }

        public void FlipVertical() {
            bFlipVertical = !bFlipVertical;
            UpdateFlips();
        }

        public float ShadowSize { get => shadowSize; set => shadowSize = value; }

        public void Rotate(float deg) {
            pathTransForms.Rotate(deg);
            RefreshPath();
            ClearImageCache();
        }

        private void UpdateFlips() {

            // The matrix is rebuilt from scratch. Reset plus refresh gives the untransformed path,
            // so the flip helpers measure its bounds without any earlier flip or rotation; the
            // second refresh then applies the new matrix.
            pathTransForms.Reset();
            RefreshPath();

            if (bFlipHorizontal)
                flipHorizontal();

            if (bFlipVertical)
                flipVertical();

            RefreshPath();

            ClearImageCache();

        }

        private void flipHorizontal() {

            // Measures how far the path sticks out past the base ellipse: rightSepX is ellipse
            // right minus path right, and curLeftSep is path left minus ellipse left. Example:
            // ellipse X 100 and width 200 with a path from 80 to 310 give rightSepX -10,
            // curLeftSep -20 and flipSep 10, which is added to the width shift applied after the
            // mirror.
            int rightSepX = BaseEllipseLocation.X + BaseEllipseSize.Width - (int)GraphicsPath.GetBounds().Right;
            int orgX = BaseEllipseLocation.X;
            int curLeftSep = (int)GraphicsPath.GetBounds().X - orgX;
            int flipSep = rightSepX - curLeftSep;

            // GraphicsPath is not transformed until the next RefreshPath, so every GetBounds call
            // here sees the same bounds.
            pathTransForms.Translate(-GraphicsPath.GetBounds().X, -GraphicsPath.GetBounds().Y);
            pathTransForms.Scale(-1, 1);
            pathTransForms.Translate(GraphicsPath.GetBounds().Width + flipSep, 0f);
            pathTransForms.Translate(GraphicsPath.GetBounds().X, GraphicsPath.GetBounds().Y);

            ClearImageCache();

        }

        private void flipVertical() {

            // Vertical counterpart of flipHorizontal: margins are measured against the ellipse's
            // top and bottom, and the mirror is along Y.
            int botSepY = BaseEllipseLocation.Y + BaseEllipseSize.Height - (int)GraphicsPath.GetBounds().Bottom;
            int orgY = BaseEllipseLocation.Y;
            int curTopSep = (int)GraphicsPath.GetBounds().Y - orgY;
            int flipSep = botSepY - curTopSep;

            pathTransForms.Translate(-GraphicsPath.GetBounds().X, -GraphicsPath.GetBounds().Y);
            pathTransForms.Scale(1, -1);
            pathTransForms.Translate(0f, GraphicsPath.GetBounds().Height + flipSep);
            pathTransForms.Translate(GraphicsPath.GetBounds().X, GraphicsPath.GetBounds().Y);

            ClearImageCache();

        }

        public override void RefreshPath() {
            base.RefreshPath();
            // Runs after the base rebuild, so rotations and flips persist across every refresh.
            GraphicsPath.Transform(pathTransForms);
        }

        /// <summary>
        /// Scale is target size over base ellipse size per axis; e.g. base 200x100 to target
        /// 400x150 gives 2 and 1.5. When not working, the path's own top-left moves to the origin
        /// for drawing into a cache bitmap. When working, the base ellipse's top-left moves to the
        /// origin, and the result is placed at the target ellipse's position for direct drawing.
        /// </summary>
        public ZuPath GetScaledPositionedGraphicsPath(RectangleF targetEllipse, bool working) {
            ZuMatrix transforms = new ZuMatrix();

            RectangleF path = GraphicsPath.GetBounds();

            if (!working) {
                transforms.Translate(-path.X, -path.Y);

            } else {
                transforms.Translate(-BaseEllipseLocation.X, -BaseEllipseLocation.Y);
            }


            transforms.Scale(targetEllipse.Width / (float)BaseEllipseSize.Width, targetEllipse.Height / (float)BaseEllipseSize.Height);

            if (working)
                transforms.Translate(targetEllipse.X, targetEllipse.Y);

            // Transforms a copy, so GraphicsPath keeps its unscaled form.
            ZuPath ret = GraphicsPath.Copy();

            ret.Transform(transforms);

            return ret;

        }

        public void ClearImageCache() {

            if (cachedImage != null) {
                cachedImage.Dispose();
                cachedImage = null;
            }

        }

        // This is everything we can keep the same and allow a cache
        public CachedGraphics GetCachedImage(RectangleF targetEllipse, double lineWidthScaler) {

            if (EnsureValidPath() == false)
                return null;

            // A cache built for a different scale or ellipse is disposed before rebuilding.
            if ((cachedScale != lineWidthScaler || cachedTargetEllipse != targetEllipse) && cachedImage != null) {
                cachedImage.Dispose();
                cachedImage = null;

            }

            if (cachedImage == null) {
                RectangleF scaledPath = targetEllipse;

                ZuPath scaledGraphicsPath = GetScaledPositionedGraphicsPath(scaledPath, false);

                double lineWidth = LineWidth * lineWidthScaler;

                cachedScale = lineWidthScaler;
                cachedTargetEllipse = targetEllipse;

                var imageBounds = scaledGraphicsPath.GetBounds();
                // Inflate adds 10 on each side, so the bitmap is 20 larger than the scaled path in
                // each dimension.
                imageBounds.Inflate(10, 10);

                var lg = BrataTiaContext.ForImage((int)imageBounds.Width,
                                                    (int)imageBounds.Height);

                // Shifts drawing by the scaled line width so the stroke's left and top edges fall
                // inside the bitmap; GetLocation and DrawScaledImage subtract the same amount when
                // placing the image.
                lg.TranslateTransform(LineWidth * lineWidthScaler, LineWidth * lineWidthScaler);

                lg.FillPath(FillColor, scaledGraphicsPath);

                // The shadow effect is set whenever shadowSize is positive, after the fill and
                // before the stroke.
                if (shadowSize > 0f) {
                 
                    System.Windows.Media.Effects.DropShadowEffect shadow = new System.Windows.Media.Effects.DropShadowEffect();
                    shadow.ShadowDepth = shadowSize;
                    lg.DV.Effect = shadow;
                
                }

                lg.StrokePath(LineColor, lineWidth, scaledGraphicsPath);

                // The result is taken before lg is disposed, and from then on this bubble owns it
                // through cachedImage.
                cachedImage = lg.cachedGraphics;

                lg.Dispose();

            }

           return cachedImage;

        
        }

        private bool EnsureValidPath() {

            // Returns false only when the path is still empty after a refresh.
            if ((GraphicsPath == null) || (!GraphicsPath.isValid) || (GraphicsPath.isEmpty)) {
                RefreshPath();
                if (GraphicsPath.isEmpty)
                    return false;
            }
            return true;

        }

        public PointF GetLocation(RectangleF targetEllipse, double lineWidthScaler) {

            if (!EnsureValidPath())
                return PointF.Empty;

            RectangleF bounds = GraphicsPath.GetBounds();

            // Top-left at which the cached image lands: the target ellipse origin, minus the
            // scaled distance from the path's left edge to the base ellipse's left edge, minus the
            // scaled line width the cache drawing was offset by. Example: target X 50 and width
            // 400 over base width 200 (scale 2), base X 100, bounds X 80, LineWidth 5 and scaler 1
            // give 50 - 40 - 5 = 5.
            double x = targetEllipse.X - (targetEllipse.Width / (float)BaseEllipseSize.Width * (BaseEllipseLocation.X - bounds.X)) - LineWidth * lineWidthScaler;
            double y = targetEllipse.Y - (targetEllipse.Height / (float)BaseEllipseSize.Height * (BaseEllipseLocation.Y - bounds.Y)) - LineWidth * lineWidthScaler;

            return new PointF(x, y);
        }

        public void DrawScaledImage(BrataTiaContext g, RectangleF targetEllipse, double lineWidthScaler, bool working) {

            if ((GraphicsPath == null) || (!GraphicsPath.isValid) || (GraphicsPath.isEmpty)) {
                RefreshPath();
                if (GraphicsPath.isEmpty)
                    return;
            }

            RectangleF path = GraphicsPath.GetBounds();

            // Bounds of positive infinity or zero width lead to one more refresh before
            // positioning.
            if (path.X == Double.PositiveInfinity || path.Width == 0) {
                RefreshPath();
                path = GraphicsPath.GetBounds();
            }

            if (!working) {

                // The cache is rebuilt if absent or built for another ellipse or scale.
                if (cachedImage == null || cachedScale != lineWidthScaler || cachedTargetEllipse != targetEllipse)
                    GetCachedImage(targetEllipse, lineWidthScaler);

                // Same placement formula as GetLocation, so the cached image lands where that
                // method reports.
                double x = targetEllipse.X - (targetEllipse.Width / (float)BaseEllipseSize.Width * (BaseEllipseLocation.X - path.X)) - LineWidth * lineWidthScaler;
                double y = targetEllipse.Y - (targetEllipse.Height / (float)BaseEllipseSize.Height * (BaseEllipseLocation.Y - path.Y)) - LineWidth * lineWidthScaler;

                g.DrawImage(cachedImage, new RectangleF(x, y, cachedImage.RetinaWidth, cachedImage.RetinaHeight), false);

            } else {
                
                // Working mode draws the scaled path directly on every call and neither reads nor
                // updates the cache.
                RectangleF scaledPath = targetEllipse;

                ZuPath scaledGraphicsPath = GetScaledPositionedGraphicsPath(scaledPath, true);

                double lineWidth = LineWidth * lineWidthScaler;

                g.FillPath(FillColor, scaledGraphicsPath);
                g.StrokePath(LineColor, lineWidth, scaledGraphicsPath);

            }
        }

        /// <summary>
        /// Renders a preview of the whole bubble fitted into imageSize. Because it goes through
        /// DrawScaledImage in cached mode, it also replaces this bubble's cachedImage with one
        /// keyed on the sample ellipse.
        /// </summary>
        public CachedGraphics GetSampleImage(SizeF imageSize, float lineWidthScale) {

            RefreshPath();
            
            if ((!GraphicsPath.isValid) || (GraphicsPath.isEmpty)) {
                RefreshPath();
                if ((!GraphicsPath.isValid) || (GraphicsPath.isEmpty))
                    return null;
            }

            RectangleF path = GraphicsPath.GetBounds();
            // Pads the bounds by the scaled line width on both sides before computing the fit
            // ratios; e.g. bounds width 190, LineWidth 5 and scale 1 give 200, and an image width
            // of 100 then gives scalerX 0.5.
            path.Width += lineWidthScale * LineWidth * 2;
            path.Height += lineWidthScale * LineWidth * 2;

            double scalerX = imageSize.Width / path.Width;
            double scalerY = imageSize.Height / path.Height;

            // The ellipse is scaled by those ratios and reduced by 5% of the padded path width.
            // Its offset from the path's corner is scaled and moved in by 2.5% of that same width.
            int width = (int)((BaseEllipseSize.Width * scalerX) - (path.Width * .05f));
            int height = (int)((BaseEllipseSize.Height * scalerY) - (path.Width * .05f));


            int x = (int)(((BaseEllipseLocation.X - path.X) * scalerX) + (path.Width * .025f));
            int y = (int)(((BaseEllipseLocation.Y - path.Y) * scalerY) + (path.Width * .025f));

            RectangleF targetEllipse = new RectangleF(x, y, width, height);

            BrataTiaContext lg = BrataTiaContext.ForImage((int)imageSize.Width, (int)imageSize.Height);
            lg.EnableHighQuality();

            DrawScaledImage(lg, targetEllipse, lineWidthScale, false);

            CachedGraphics ret = lg.cachedGraphics;

            lg.Dispose();

            return ret;


        }

        /// <summary>
        /// Json.NET calls this after filling the [JsonProperty] members.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context) {

            // We need to copy the path to where we can save it for transfers between threads
            GraphicsPath.CacheForThreadTransfer();
           

        }

    }
}
