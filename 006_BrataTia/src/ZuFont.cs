/*
 * Describes a font by family or full name, size and mode, and derives a line height from WPF's
 * FontFamily.LineSpacing. The factory methods set the name, size and mode and then call
 * InitDetails. The Size setter and the deserialization callback call it again, so lineHeight
 * tracks size times line spacing. Custom mode loads the family from the application's packed
 * Resources/Fonts folder, and System mode by installed name. The name used is fontFamilyName when
 * set, otherwise the full font name.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;
using System.Windows.Media;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuFont
    {
        public enum FontMode
        {
            Custom,
            System,
            // An installed font, such as Arial.
            Normal = System
        }

        [JsonProperty] FontMode _fontMode;
        
        public FontMode Mode {
            get { return _fontMode; }
            // Private, so Mode is set only by the factory methods or by JSON through _fontMode.
            private set { _fontMode = value; }
        }

        

        [JsonProperty] string fontFamilyName;
        [JsonProperty] string fullfontname;
        [JsonProperty] float size = 10f;
        [JsonProperty] float lineHeightAdjustment = 1f;

        /// <summary>
        /// Serialized, but recomputed by InitDetails after deserialization, so a stored value is
        /// overwritten.
        /// </summary>
        [JsonProperty] float lineHeight;
        [JsonProperty] float baseLineOffset;

        [Preserve]
        public ZuFont()
        {
            
        }

        /// <summary>
        /// Json.NET runs this after filling the fields, which refreshes lineHeight from the loaded
        /// name and size.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            InitDetails();
        }

        /// <summary>
        /// Keeps name, size and mode, but not lineHeightAdjustment or baseLineOffset. A font known
        /// only by its full name is copied with that name stored as its family name.
        /// </summary>
        public ZuFont Copy() {
            return WithFontFamilyName(FontFamilyName, Size, Mode);
        }

        /// <summary>
        /// Mode is not set, so it stays at its default, Custom, the enum's first member.
        /// </summary>
        public static ZuFont WithFullFontName(string fullFontname, double size)
        {
            var f = new ZuFont();
            f.fullfontname = fullFontname;
            f.size = (float)size;
            f.InitDetails();
            return f;
        }

        /// <summary>
        /// This overload always produces a System font.
        /// </summary>
        public static ZuFont WithFontFamilyName(string fontfamilyname, double size)
        {
            var f = new ZuFont();
            f.fontFamilyName = fontfamilyname;
            f.size = (float)size;
            f.Mode = FontMode.System;
            f.InitDetails();
            return f;
            
        }

        public static ZuFont WithFontFamilyName(string fontfamilyname, double size, ZuFont.FontMode mode)
        {
            var f = new ZuFont();
            f.fontFamilyName = fontfamilyname;
            f.size = (float)size;
            f.Mode = mode;
            f.InitDetails();
            return f;
        }

        public string FontFamilyName
        {
            get
            {
                if (fontFamilyName != null)
                    return fontFamilyName;

                return fullfontname;

            }
        }

        public string Fullfontname
        {
            get
            {
                return fullfontname;
            }
        }
        
        public double LineHeight
        {
            get
            {
                return lineHeight;
            }
        }

        void InitDetails() {
            // Builds the family from the name alone, whatever the Mode. For example, size 12 with
            // a LineSpacing of 1.15 gives a line height of 13.8. lineHeightAdjustment is not
            // applied here.
            var f = new FontFamily(FontFamilyName);
            this.lineHeight = (float)(Size  * f.LineSpacing);
            
        }

        public double Size {
            get {
                return size;
            }

            // Setting the size recomputes lineHeight at once, so the two never disagree.
            set {
                this.size = (float)value;
                InitDetails();
            }
        }

        public double BaseLineOffset
        {
            get
            {
                return baseLineOffset;
            }
            set
            {
                baseLineOffset = (float)value;
            }
        }

        public double LineHeightAdjustment
        {
            get
            {
                return lineHeightAdjustment;
            }
            set
            {
                lineHeightAdjustment = (float)value;
            }
        }

        public System.Windows.Media.Typeface GetTypeFace()
        {
            return new System.Windows.Media.Typeface(GetFontFamily(), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        }

        public System.Windows.Media.FontFamily GetFontFamily()
        {
            FontFamily family = null;
            // A mode value outside the enum's defined members leaves family null.
            switch (Mode)
            {
                case FontMode.Custom:
                    // The name is prefixed with "./Fonts/#" and resolved against the Resources
                    // folder of the application pack URI, so family Foo is looked up as #Foo in
                    // Resources/Fonts.
                    family = new System.Windows.Media.FontFamily(new Uri("pack://application:,,,/Resources/"), "./Fonts/#" + FontFamilyName);
                    break;
                case FontMode.System:
                    family = new System.Windows.Media.FontFamily(FontFamilyName);
                    break;
            }

            return family;
        }
        
    }
}
