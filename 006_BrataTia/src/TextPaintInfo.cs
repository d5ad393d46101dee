/*
 * Holds the settings for painting text: fill mode and colours, plus an optional shadow, glow and
 * outline, all opted into JSON serialization. Each colour getter stores a default on first read
 * when the backing colour is null (red fill, black shadow, yellow glow, black outline), so reading
 * a property can change what is later serialized. Glow and Outline have no flag of their own and
 * are switched on when their radius or size passes a threshold. Shadow, by contrast, is an
 * explicit serialized flag.
 */
using Newtonsoft.Json;
using System.Windows;

namespace BrataTia {
    [JsonObject(MemberSerialization.OptIn)]
    public class TextPaintInfo {
        public enum FillMode {
            Solid, Gradient,
            // Gradient runs vertically (bottom to top), so these two are the same modes.
            Flat = Solid, GradientVert = Gradient
        }

        [JsonProperty]
        public FillMode Mode;

        [JsonProperty]
        public ZuColor _solidColor;

        [JsonProperty]
        bool shadow;
        [JsonProperty]
        public ZuColor _shadowColor;
        [JsonProperty]
        SizeF shadowOffset = new SizeF(0, 0);
        [JsonProperty]
        public float ShadowRadius = 5f;

        [JsonProperty]
        public ZuColor _glowColor;
        [JsonProperty]
        public float GlowRadius;


        [JsonProperty]
        public ZuColor _outlineColor;
        [JsonProperty]
        public float OutlineSize = 1f;

       [JsonProperty]
        public ZuColor[] GradientColors = new ZuColor[2];

        public TextPaintInfo() { }

        public ZuColor SolidColor
        {
            get
            {
                // Filling in the default here means a fresh instance serializes red after its
                // first read, but null if it was never read.
                if (_solidColor == null)
                    _solidColor = ZuColor.Red;
                return _solidColor;
            }
            set
            {
                _solidColor = value;
            }
        }


        public bool Shadow
        {
            get
            {
                return shadow;
            }
            set
            {
                shadow = value;
            }
        }

        public ZuColor ShadowColor
        {
            get
            {
                if (_shadowColor == null)
                    _shadowColor = ZuColor.Black;
                return _shadowColor;
            }
            set
            {
                _shadowColor = value;
            }
        }

        public SizeF ShadowOffset
        {
            get
            {
                return new SizeF(shadowOffset.Width, shadowOffset.Height);
            }
            set
            {
                shadowOffset = new SizeF(value.Width, value.Height);
            }
        }

        public bool Glow
        {
            get
            {
                // Strictly greater than 1, so the default radius of 0 and a radius of exactly 1
                // both mean no glow.
                return GlowRadius > 1f;
            }
        }

        public ZuColor GlowColor
        {
            get
            {
                if (_glowColor == null)
                    _glowColor = ZuColor.Yellow;
                return _glowColor;
            }
            set
            {
                _glowColor = value;
            }
        }

        public bool Outline
        {
            get
            {
                // The default OutlineSize of 1 means a new instance has its outline switched on
                // until the size is set to 0 or below.
                return OutlineSize > 0;
            }
        }

        public ZuColor OutlineColor
        {
            get
            {
                if (_outlineColor == null)
                    _outlineColor = ZuColor.Black;
                return _outlineColor;
            }
            set
            {
                _outlineColor = value;
            }
        }
    }
}
