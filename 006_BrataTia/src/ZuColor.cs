/*
 * Represents an ARGB colour as four bytes that only the constructors write, with a cached
 * System.Windows.Media.Color kept in step on demand. Colours come from WPF colours, from byte
 * channels, or from doubles on a 0-1 scale that are multiplied by 255 and truncated. The named
 * static colours are built through a shared, lock-guarded dictionary, so each request for the same
 * channels returns one shared instance. Only the four bytes are serialized; the WPF colour is
 * rebuilt from them when BaseColor is read. Grey-scale and black-or-white contrast colours are
 * derived from 0.30/0.59/0.11 luminance weights.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Media;

namespace BrataTia
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuColor : IDisposable
    {
        /// <summary>
        /// The only serialized state; baseColor is derived from these bytes.
        /// </summary>
        [JsonProperty]
        private byte r, g, b, a;
        /// <summary>
        /// Not serialized: after deserialization it holds the default Color until BaseColor
        /// refreshes it.
        /// </summary>
        private System.Windows.Media.Color baseColor;

        /// <summary>
        /// Parameterless constructor for the JSON deserializer, which then fills the private bytes.
        /// </summary>
        [Preserve]
        public ZuColor() { }

        public byte R
        {
            get { return r; }
        }

        public byte G
        {
            get { return g; }
        }

        public byte B
        {
            get { return b; }
        }

        public byte A
        {
            get { return a; }
        }

        public System.Windows.Media.Color BaseColor
        {
            get
            {
                // Compares every channel and rebuilds only on a mismatch, so repeated reads reuse
                // the cached value.
                if (baseColor.A != a || baseColor.R != r || baseColor.G != g || baseColor.B != b)
                {
                    baseColor = System.Windows.Media.Color.FromArgb(a, r, g, b);
                }
                return baseColor;

            }
        }

        /// <summary>
        /// Keeps the given WPF colour as the cache and copies its channels.
        /// </summary>
        public ZuColor(System.Windows.Media.Color col)
        {
            baseColor = col;
            r = col.R;
            g = col.G;
            b = col.B;
            a = col.A;
        }

        public ZuColor(byte r, byte g, byte b)
        {
            baseColor = System.Windows.Media.Color.FromArgb(255, r, g, b);
            this.r = r;
            this.g = g;
            this.b = b;
            a = 255;
        }

        /// <summary>
        /// Does nothing; CreateBrushImage and CreateBrushImage4 still wrap colours in using, which
        /// compiles because ZuColor implements IDisposable.
        /// </summary>
        public void Dispose()
        {
            
        }

        public ZuColor(byte a, byte r, byte g, byte b)
        {
            baseColor = System.Windows.Media.Color.FromArgb(a, r, g, b);
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// Alpha 1 scales to 255, so the colour is opaque.
        /// </summary>
        public ZuColor(double r, double g, double b)
        {
            Setup(1, r, g, b);
        }

        public ZuColor(double a, double r, double g, double b)
        {
            Setup(a, r, g, b);
        }

        /// <summary>
        /// Each value is multiplied by 255 and truncated, so 0.5 gives 127 and 1 gives 255.
        /// </summary>
        private void Setup(double a, double r, double g, double b)
        {
            baseColor = System.Windows.Media.Color.FromArgb((byte)(a * 255),(byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
            this.r = (byte)(r * 255);
            this.g = (byte)(g * 255);
            this.b = (byte)(b * 255);
            this.a = (byte)(a * 255);
        }

        /// <summary>
        /// Keeps col's channels and replaces only the alpha; CreateBrushImage uses this with alpha
        /// 0 to clear its canvas.
        /// </summary>
        public static ZuColor FromARGB(byte a, ZuColor col)
        {
            return new ZuColor(System.Windows.Media.Color.FromArgb(a, col.R,col.G,col.B));
        }


        public static ZuColor FromARGB(byte a, byte r, byte g, byte b)
        {
            return new ZuColor(a,r,g,b);
        }

        public static ZuColor FromARGB(double a, double r, double g, double b)
        {
            return new ZuColor(a, r, g, b);
        }

        /// <summary>
        /// Returns an opaque grey of the same weighted brightness; the source alpha is not carried
        /// over.
        /// </summary>
        public ZuColor GetGrayScale()
        {
            byte tempRedChannel = 0, tempBlueChannel = 0, tempGreenChannel = 0;
            // Reads through BaseColor, which rebuilds baseColor from the bytes after
            // deserialization.
            tempRedChannel = (BaseColor.R);
            tempGreenChannel = (BaseColor.G);
            tempBlueChannel = (BaseColor.B);
            // For example, (200, 100, 50) weighs to 60 + 59 + 5.5 = 124.5, which truncates to 124.
            int gray = (int)(tempRedChannel * 0.30 + tempGreenChannel * 0.59 + tempBlueChannel * 0.11);
            return ZuColor.FromARGB((byte)255, (byte)gray, (byte)gray, (byte)gray);
        }

        /// <summary>
        /// Gives opaque black for light colours and opaque white for dark ones, as a contrasting
        /// colour.
        /// </summary>
        public ZuColor GetInverseColor()
        {
            byte tempRedChannel = 0, tempBlueChannel = 0, tempGreenChannel = 0;
            tempRedChannel = (BaseColor.R);
            tempGreenChannel = (BaseColor.G);
            tempBlueChannel = (BaseColor.B);
            int gray = (int)(tempRedChannel * 0.30 + tempGreenChannel * 0.59 + tempBlueChannel * 0.11);
            // Thresholding at 128 leaves gray as 0 or 255. ~0 is −1, which becomes 255 as a byte,
            // and ~255 is −256, which becomes 0. So (200, 100, 50), weighing 124, gives white.
            if (gray < 128) { gray = 0; }
            if (gray >= 128) { gray = 255; }
            byte red = (byte)(~gray);
            byte blue = (byte)(~gray);
            byte green = (byte)(~gray);
            // All three channels hold the same value, so the order they are passed in makes no
            // difference.
            return ZuColor.FromARGB(255, red, blue, green);
        }

        

        public static ZuColor White
        {
            get
            {
                // Named colours come from getColor, so every read returns the same cached
                // instance.
                return getColor((byte)255, (byte)255, (byte)255, (byte)255);
            }
        }

        public static ZuColor Black
        {
            get
            {
                return getColor((byte)255, (byte)0, (byte)0, (byte)0);
            }
        }

        public static ZuColor Red
        {
            get
            {
                // Red, Green, Gray and DarkGray go through the double overload, where 1 becomes
                // 255.
                return getColor(1f, 1f, 0f, 0f);
            }
        }

        public static ZuColor Green
        {
            get
            {
                return getColor(1f, 0f, 1f, 0f);
            }
        }

        public static ZuColor Transparent
        {
            get
            {
                return getColor((byte)0, (byte)0, (byte)0, (byte)0);
            }
        }

        public static ZuColor Yellow
        {
            get
            {
                return getColor((byte)255, (byte)255, (byte)255, (byte)0);
            }
        }

        public static ZuColor Blue
        {
            get
            {
                return getColor((byte)255, (byte)0, (byte)0, (byte)255);
            }
        }

        public static ZuColor LightGreen
        {
            get
            {
                return getColor((byte)255, (byte)50, (byte)255, (byte)50);

            }
        }

        public static ZuColor DarkGreen
        {
            get
            {
                return getColor((byte)255, (byte)0, (byte)200, (byte)0);

            }
        }

        public static ZuColor Gray
        {
            get
            {
                // 0.5 × 255 = 127.5 truncates to 127, so Gray is (127, 127, 127).
                return getColor(1, 0.5f, 0.5f, 0.5f);
            }
        }

        

        public static ZuColor DarkGray
        {
            get
            {
                // 0.2 × 255 gives 51 in each channel.
                return getColor(1, 0.2f, 0.2f, 0.2f);
            }
        }

        public static ZuColor LightGray
        {
            get
            {
                return getColor((byte)255, (byte)190, (byte)190, (byte)190);
            }
        }

        public static ZuColor Gainsborough
        {
            get
            {
                return getColor((byte)255, (byte)220, (byte)220, (byte)220);
            }
        }

        public static ZuColor DimGray
        {
            get
            {
                return getColor((byte)255, (byte)105, (byte)105, (byte)105);
            }
        }

        public static ZuColor LimeGreen
        {
            get
            {
                return getColor((byte)255, (byte)49, (byte)205, (byte)49);
            }
        }

        public static ZuColor Purple
        {
            get
            {
                return getColor((byte)255, (byte)128, (byte)0, (byte)127);
            }
        }

        public static ZuColor DarkCyan
        {
            get
            {
                return getColor((byte)255, (byte)0, (byte)138, (byte)139);
            }
        }

        public static ZuColor OrangeRed
        {
            get
            {
                return getColor((byte)255, (byte)255, (byte)69, (byte)0);
            }
        }

        public static ZuColor HotPink
        {
            get
            {
                return getColor((byte)255, (byte)254, (byte)105, (byte)180);
            }
        }

        public static ZuColor Khaki
        {
            get
            {
                return getColor((byte)255, (byte)240, (byte)229, (byte)140);
            }
        }

        public static ZuColor Brown
        {
            get
            {
                return getColor((byte)255, (byte)165, (byte)41, (byte)41);
            }
        }

        public static ZuColor DefaultGUIBackgroundColor
        {
            get
            {
                return getColor((byte)255, (byte)121, (byte)133, (byte)166);
            }
        }

        public static ZuColor IndianRed
        {
            get
            {
                return getColor((byte)255, (byte)205, (byte)92, (byte)92);
            }
        }

        public static ZuColor Orange
        {
            get
            {
                return getColor((byte)255, (byte)255, (byte)128, (byte)0);
            }
        }

        public static ZuColor LemonChiffon
        {
            get
            {
                return getColor((byte)255, (byte)255, (byte)250, (byte)205);
            }
        }

        public static ZuColor YellowGreen
        {
            get
            {
                return getColor((byte)255, (byte)154, (byte)205, (byte)50);
            }
        }

        public static ZuColor LawnGreen
        {
            get
            {
                return getColor((byte)255, (byte)124, (byte)252, (byte)0);
            }
        }

        public static ZuColor Cyan
        {
            get
            {
                return getColor((byte)255,(byte)0,(byte)255,(byte)255);
            }
        }

        public static ZuColor LightBlue
        {
            get
            {
                return getColor((byte)255,(byte)173,(byte)216,(byte)230);
            }
        }

        public static ZuColor SkyBlue
        {
            get
            {
                return getColor((byte)255, (byte)135, (byte)206, (byte)235);
            }
        }

        public static ZuColor CadetBlue
        {
            get
            {
                return getColor((byte)255,(byte)95,(byte)158,(byte)160);
            }
        }

        public static ZuColor DarkBlue
        {
            get
            {
                return getColor((byte)255,(byte)0,(byte)0,(byte)139);
            }
        }

        public static ZuColor DarkViolet
        {
            get
            {
                return getColor((byte)255,(byte)148,(byte)0,(byte)211);
            }
        }

        public static ZuColor Chocolate
        {
            get
            {
                return getColor((byte)255,(byte)210,(byte)105,(byte)30);
            }
        }

        public static ZuColor DarkSlateGray
        {
            get
            {
                return getColor((byte)255,(byte)47,(byte)79,(byte)79);
            }
        }

        public static ZuColor Pink
        {
            get
            {
                return getColor((byte)255,(byte)255,(byte)192,(byte)203);
            }
        }

        public static ZuColor CornflowerBlue
        {
            get
            {
                return getColor((byte)255, (byte)100, (byte)149, (byte)237);
            }
        }

        /// <summary>
        /// Cache shared by all threads; colorLocker guards every read and write of it in getColor.
        /// </summary>
        private static Dictionary<string, ZuColor> colorsList = new Dictionary<string, ZuColor>();
        private static object colorLocker = new object();

        private static ZuColor getColor(double a, double r, double g, double b)
        {
            // Scales each 0-1 value by 255 with truncation, then uses the byte overload's cache.
            return getColor((byte)(a*255), (byte)(r*255), (byte)(g*255), (byte)(b*255));
        }

        private static ZuColor getColor(byte a, byte r, byte g, byte b)
        {
            ZuColor col;
            // The key is the four channel values written as decimal text one after another.
            string thisKey = a.ToString() + r.ToString() + g.ToString() + b.ToString();
            // Check, add and read happen under one lock, so two threads asking for a new colour at
            // once cannot both add it; a second Dictionary.Add with the same key would throw.
            lock (colorLocker)
            {
                if (!colorsList.ContainsKey(thisKey))
                {
                    colorsList.Add(thisKey, ZuColor.FromARGB(a, r, g, b));
                }
                col = colorsList[thisKey];
            }
            return col;
        }
    }

    /// <summary>
    /// An attribute with one settable flag and no behaviour in this file; ZuColor's parameterless
    /// constructor carries it.
    /// </summary>
    internal class PreserveAttribute : System.Attribute
    {
        public bool Conditional { get; set; }
    }
}
