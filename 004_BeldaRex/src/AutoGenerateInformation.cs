using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using BrataTia;

namespace BeldaRex
{
    [Serializable]
    [JsonObject(MemberSerialization.OptOut)]
    public class AutoGenerateInformation : ISerializable
    {
        public ZuColor BackgroundSolidColor;
        public ZuColor BackgroundFirstColor;
        public ZuColor BackgroundSecondColor;
        public ColorFillMode BackgroundFillMode;
        /// <summary>
        /// Selects which of the two path fields DrawBackground reads when the fill mode is Image.
        /// </summary>
        public enum ImageSource {  Embedded, UserSelect}
        public ImageSource BackgroundImageLocation;
        public string EmbeddImgUri;
        public string UserImagePath;

        #region Constructors
        public AutoGenerateInformation() { }

        /// <summary>
        /// Assigns all seven settings from the source field by field, so the new instance starts
        /// with the same fill mode, colours and image source.
        /// </summary>
        public AutoGenerateInformation(AutoGenerateInformation bkgInfoToCopy) {
            BackgroundSolidColor = bkgInfoToCopy.BackgroundSolidColor;
            BackgroundFirstColor = bkgInfoToCopy.BackgroundFirstColor;
            BackgroundSecondColor = bkgInfoToCopy.BackgroundSecondColor;
            BackgroundFillMode = bkgInfoToCopy.BackgroundFillMode;
            BackgroundImageLocation = bkgInfoToCopy.BackgroundImageLocation;
            EmbeddImgUri = bkgInfoToCopy.EmbeddImgUri;
            UserImagePath = bkgInfoToCopy.UserImagePath;
        }

        public AutoGenerateInformation(SerializationInfo info, StreamingContext ctxt)
        {
            BackgroundSolidColor = (ZuColor)info.GetValue("BackgroundSolidColor", typeof(ZuColor));
            BackgroundFirstColor = (ZuColor)info.GetValue("BackgroundFirstColor", typeof(ZuColor));
            BackgroundSecondColor = (ZuColor)info.GetValue("BackgroundSecondColor", typeof(ZuColor));
            BackgroundFillMode = (ColorFillMode)info.GetValue("BackgroundFillMode", typeof(ColorFillMode));
            BackgroundImageLocation = (ImageSource)info.GetValue("BackgroundImageLocation", typeof(ImageSource));
            // The stored key is EmbeddImgName, not the field's name; it must match the key written
            // in GetObjectData, and changing either side alone would stop saved data from
            // restoring this value.
            EmbeddImgUri = (string)info.GetValue("EmbeddImgName", typeof(string));
            UserImagePath = (string)info.GetValue("UserImagePath", typeof(string));
        }
        #endregion Constructors

        #region ISerializable
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("BackgroundSolidColor", BackgroundSolidColor);
            info.AddValue("BackgroundFirstColor", BackgroundFirstColor);
            info.AddValue("BackgroundSecondColor", BackgroundSecondColor);
            info.AddValue("BackgroundFillMode", BackgroundFillMode);
            info.AddValue("BackgroundImageLocation", BackgroundImageLocation);
            info.AddValue("EmbeddImgName", EmbeddImgUri);
            info.AddValue("UserImagePath", UserImagePath);
        }
        #endregion ISerializable

        public ZuImage CreateImage(SizeF size, ZuImageTools.ResizeImageMode resizeMode)
        {
            // The requested size is truncated to whole pixels before the context is created.
            var g = BrataTiaContext.ForImage((int)size.Width, (int)size.Height);
            g.EnableHighQuality();

            DrawBackground(g, new RectangleF(0, 0, size.Width, size.Height), resizeMode);

            // The image is taken from the context before the context is disposed, and it belongs
            // to the caller.
            var img = g.UnderLyingImage;
            g.Dispose();
            return img;
        }

        public void DrawBackground(BrataTiaContext g, RectangleF destRect, ZuImageTools.ResizeImageMode resizeMode)
        {
            // Each fill mode paints differently; a mode not covered by these branches leaves the
            // context untouched.
            if (BackgroundFillMode == ColorFillMode.LinearGradient)
            {
                // The gradient runs vertically from the context's top edge down to destRect's
                // height, anchored at the origin rather than at destRect's position.
                g.DrawLinearGradient(BackgroundFirstColor, BackgroundSecondColor, new PointF(0, 0), new PointF(0, destRect.Height));
            }
            else if (BackgroundFillMode == ColorFillMode.Solid)
            {
                g.FillRectangle(BackgroundSolidColor, destRect);
            }
            else if (BackgroundFillMode == ColorFillMode.RadialGradient)
            {
                // Unlike the linear gradient, the radial gradient is bounded by destRect itself.
                g.DrawRadialGradient(BackgroundFirstColor, BackgroundSecondColor, destRect);
            }
            else if (BackgroundFillMode == ColorFillMode.Image)
            {
                ZuImage img = null;
                // Only the source chosen by BackgroundImageLocation is read; the other path is
                // ignored.
                switch (this.BackgroundImageLocation)
                {
                    case ImageSource.Embedded:
                        img = ZuImage.FromPackURI(EmbeddImgUri);
                        break;
                    case ImageSource.UserSelect:
                        img = ZuImage.FromFile(UserImagePath);
                        break;
                    default:
                        break;
                }
                // If no image was loaded, nothing is drawn. A loaded image is drawn with the given
                // resize mode and disposed straight after, because it is reloaded on every call.
                if (img != null)
                {
                    g.DrawFullImageWithTransformations(img, resizeMode, null, new RectangleF());
                    img.Dispose();
                }
            }
        }
    }
}
