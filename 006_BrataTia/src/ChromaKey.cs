/*
 * Decides whether a pixel colour is close enough to a stored key colour. Setting KeyColour caches
 * the key's byte channels, its dominant base colour and its HSL values. GetColourDistance then
 * measures the Euclidean RGB distance from those cached values, optionally weighted by how far
 * hue, lightness and saturation differ, and the tolerance tests compare that distance with
 * Tolerance. The cached fields are serialized alongside the colour, so a deserialized key works
 * without the setter running. The static HSL converters and Isqrt need no instance.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace BrataTia
{
    /// <summary>
    /// Opt-in serialization: KeyColour and UseHSLtoDistoryCube carry no JsonProperty, so Json.NET
    /// reads and writes the backing fields directly and the KeyColour setter never runs on load.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ChromaKey
    {
        [JsonProperty]
        private ZuColor keyColour;

        public ZuColor KeyColour
        {
            get { return keyColour; }
            set
            {
                keyColour = value;
                ZuColor tempFromCol = keyColour;
                // The largest channel decides the base colour, and it must be strictly larger than
                // both others to pick Red or Blue, so ties and greys all land on Green; for
                // example, (200, 200, 50) gives Green.
                if (tempFromCol.R > tempFromCol.B && tempFromCol.R > tempFromCol.G)
                {
                    keyBaseColour = ZuColor.Red;
                }
                else if (tempFromCol.B > tempFromCol.R && tempFromCol.B > tempFromCol.G)
                {
                    keyBaseColour = ZuColor.Blue;
                }
                else
                {
                    keyBaseColour = ZuColor.Green;
                }

                // Channels and HSL are cached here so each distance call neither re-reads the
                // colour object nor converts it to HSL again.
                kR = keyColour.R;
                kG = keyColour.G;
                kB = keyColour.B;
                thisHSL = ChromaKey.GetHSL(keyColour);
            }
        }

        [JsonProperty]
        private bool useHSLtoDistoryCube;

        public bool UseHSLtoDistoryCube
        {
            get { return useHSLtoDistoryCube; }
            set { useHSLtoDistoryCube = value; }
        }

        /// <summary>
        /// A fresh Guid for each new instance; deserialization overwrites it with the stored one,
        /// and the copy constructor carries it over.
        /// </summary>
        [JsonProperty]
        private Guid id = Guid.NewGuid();

        public Guid ID
        {
            get { return id; }
        }

        [JsonProperty]
        private byte kR;
        [JsonProperty]
        private byte kG;
        [JsonProperty]
        private byte kB;

        /// <summary>
        /// A colour matches when its distance from the key is strictly below this value;
        /// ColorDistanceFromTolerance returns the signed gap.
        /// </summary>
        [JsonProperty]
        public int Tolerance = 100;
        [JsonProperty]
        public bool Enabled = true;
        [JsonProperty]
        public bool Preserve = false;
        [JsonProperty]
        public int Maximum = 450;

        [JsonProperty]
        private ZuColor keyBaseColour;

        /// <summary>
        /// HSL of the key as filled by GetHSL(ZuColor): H in degrees, S and L from 0 to 1. It is
        /// read only when UseHSLtoDistoryCube is true.
        /// </summary>
        [JsonProperty]
        private HSL thisHSL;

        public ChromaKey() { }

        /// <summary>
        /// Copies every field, including the ID, so the copy counts as the same key.
        /// </summary>
        public ChromaKey(ChromaKey keyToCopy)
        {
            // Fields are assigned directly rather than through KeyColour, so the cached channels
            // and HSL are taken as they are and not recomputed.
            this.keyColour = keyToCopy.keyColour;
            this.keyBaseColour = keyToCopy.keyBaseColour;
            this.Tolerance = keyToCopy.Tolerance;
            this.thisHSL = keyToCopy.thisHSL;
            this.Maximum = keyToCopy.Maximum;
            this.Enabled = keyToCopy.Enabled;
            this.Preserve = keyToCopy.Preserve;
            this.kB = keyToCopy.kB;
            this.kG = keyToCopy.kG;
            this.kR = keyToCopy.kR;
            this.id = keyToCopy.id;
            this.useHSLtoDistoryCube = keyToCopy.useHSLtoDistoryCube;

        }

        public ZuColor KeyBaseColour
        {
            get
            {
                return keyBaseColour;
            }
        }

        public struct HSL
        {
            public float H;
            public float S;
            public float L;
        }

        /// <summary>
        /// Resolves to the double overload because the out variables are double, then narrows each
        /// result to float; note that the out order there is H, L, S.
        /// </summary>
        public static HSL GetHSL(ZuColor col)
        {
            HSL hsl = new HSL();
            double h, l, s;

            GetHSL(col.R, col.G, col.B, out h, out l, out s);
            hsl.H = (float)h;
            hsl.L = (float)l;
            hsl.S = (float)s;
            return hsl;
        }

        /// <summary>
        /// Alternative converter in which L is the largest channel and S is the spread divided by
        /// that maximum (the value and saturation of an HSV model). H comes out in degrees through
        /// a swap trick.
        /// </summary>
        public static void GetHSL2(byte R, byte G, byte B, out double H, out double L, out double S)
        {
            double var_R = R / 255f;                   //RGB from 0 to 255
            double var_G = G / 255f;
            double var_B = B / 255f;

            double myTemp = 0;

            //Swap the RGB vas so that var_R is always the max
            if (var_G < var_B)
            {
                double tempSwap = var_G;
                var_G = var_B;
                var_B = tempSwap;
                myTemp = -1;
            }
            // After both swaps var_R holds the maximum and myTemp holds a hue offset in turns. For
            // pure green (0, 255, 0) only this swap runs, myTemp becomes -1/3, del_Max is 1, and H
            // = |-1/3 + 0| × 360 = 120.
            if (var_R < var_G)
            {
                double tempSwap = var_R;
                var_R = var_G;
                var_G = tempSwap;
                myTemp = -0.333333333f - myTemp;
            }


            double del_Max = var_R - Math.Min(var_G, var_B);   //Delta RGB value
            // The 1e-20 term stops a divide by zero when all channels are equal; for greys, H and
            // S then come out as 0.
            H = Math.Abs(myTemp + (var_G - var_B) / (6 * del_Max + 1e-20f));
            S = del_Max / (var_R + 1e-20f);
            L = var_R;
            H = H * 360;

        }


        /// <summary>
        /// Standard RGB-to-HSL on a 0-1 scale. H is in degrees but is not wrapped into 0-360:
        /// red-dominant colours with more blue than green give values down to -60, so the full
        /// range is -60 to 300.
        /// </summary>
        public static void GetHSL(byte r, byte g, byte b, out double H, out double L, out double S)
        {
            H = 0;
            L = 0;
            S = 0;

            double _r = r / 255.0f;
            double _g = g / 255.0f;
            double _b = b / 255.0f;
            // cMax and cMin are divided exactly as _r, _g and _b are (a byte over 255.0f), so the
            // equality tests below can match exactly.
            double cMax = Math.Max(Math.Max(r, g), b) / 255.0f;
            double cMin = Math.Min(Math.Min(r, g), b) / 255.0f;

            L = (cMax + cMin) / 2.0;
            // Equal channels mean a grey with no saturation and no hue; this test also keeps the
            // hue formulas below from dividing by zero.
            if (cMax == cMin)
            {
                S = 0;
            }
            else if (L < 0.5)
            {
                S = (cMax - cMin) / (cMax + cMin);
            }
            else if (L >= 0.5)
            {
                S = (cMax - cMin) / (2.0 - cMax - cMin);
            }

            if (cMax == cMin)
            {
                H = 0;
            }
            else
            {
                // The three tests are not exclusive, so when two channels share the maximum the
                // later branch wins. The results agree except for equal red and blue, which gives
                // 300 rather than -60, the same angle.
                if (_r == cMax)
                {
                    H = (_g - _b) / (cMax - cMin);
                }
                if (_g == cMax)
                {
                    H = 2.0 + (_b - _r) / (cMax - cMin);
                }
                if (_b == cMax)
                {
                    H = 4.0 + (_r - _g) / (cMax - cMin);
                }
            }
            H = H * 60;
        }
        /// <summary>
        /// Integer variant on the 0-255 scale: every division truncates, L ranges from 0 to 255,
        /// and H comes out as a whole multiple of 60.
        /// </summary>
        public static void GetHSL(byte r, byte g, byte b, out int H, out int L, out int S)
        {
            H = 0;
            L = 0;
            S = 0;

            int cMax = Math.Max(Math.Max(r, g), b);
            int cMin = Math.Min(Math.Min(r, g), b);

            L = (cMax + cMin) / 2;
            if (cMax == cMin)
            {
                S = 0;
            }
            else if (L < 128)
            {
                S = (cMax - cMin) / (cMax + cMin);
            }
            else if (L >= 128)
            {
                S = (cMax - cMin) / (2 * 256 - cMax - cMin);
            }

            if (cMax == cMin)
            {
                H = 0;
            }
            else
            {
                if (r == cMax)
                {
                    H = (g - b) / (cMax - cMin);
                }
                if (g == cMax)
                {
                    H = 2 + (b - r) / (cMax - cMin);
                }
                if (b == cMax)
                {
                    H = 4 + (r - g) / (cMax - cMin);
                }
            }
            H = H * 60;
        }

        public int ColorDistanceFromTolerance(byte R, byte G, byte B)
        {
            // A negative result means the colour is inside tolerance; for example, a distance of
            // 70 with Tolerance 100 returns -30.
            return GetColourDistance(R, G, B) - Tolerance;
        }
        
        /// <summary>
        /// Takes a packed ARGB int with premultiplied colour. At alpha 255 the factor 0xff00 / 255
        /// is 256, so each channel is unchanged; at alpha 128 the factor is 510, and a stored 64
        /// becomes 64 × 510 &gt;&gt; 8 = 127.
        /// </summary>
        public bool ColorLessThanToleranceOfKey(int iColor)
        {
            // Store the components of the color
            int alpha = (byte)(iColor >> 24);
            // Watch for divide-by-zero and multiply by 255 here and not in each component call
            // Use an extra multiply since we need to divide by 256 instead of 255 when computing components
            //   (otherwise slightly sub-optimal colors will result)
            if (alpha == 0)
                alpha = 1;
            alpha = (0xff00 / alpha);
            // Store the components of the color
            byte R = (byte)(((iColor >> 16) & 0xff) * alpha >> 8);
            byte G = (byte)(((iColor >> 8) & 0xff) * alpha >> 8);
            byte B = (byte)((iColor & 0xff) * alpha >> 8);

            return ColorLessThanToleranceOfKey(R, G, B);
        }
        
        public bool ColorLessThanToleranceOfKey(byte R, byte G, byte B)
        {
            // The comparison is strict, so a distance exactly equal to Tolerance does not match.
            return GetColourDistance(R, G, B) < Tolerance;
        }
        

        //Operators w/ alpha assume non-premultiplied alpha, and do the un-premultiplication 
        //  themselves if premultiplied values are passed in

        /// <summary>
        /// Calculates Euclidean distance between two colors, not counting alpha
        /// </summary>
        /// <returns>Distance between the key colour and the given colour</returns>
        public int GetColourDistance(byte R, byte G, byte B)
        {
            // Uses the cached key channels and HSL, so results follow the last KeyColour set or
            // the values loaded by deserialization.
            return GetColourDistance(kR,kG,kB,R,G,B, useHSLtoDistoryCube, thisHSL);
        }
        
        
        public static int GetColourDistance(byte kR,byte kG,byte kB,byte R,byte G,byte B, bool useHSLtoDistoryCube = false, HSL thisHSL = new HSL())
        {
            // Each squared channel difference is at most 255² = 65025, so the sum runs from 0 to
            // 195075 and fits an int.
            int finalColDistance = 0;
            int redDistance = 0;
            if (R > kR) { redDistance = R - kR; } else { redDistance = kR - R; }
            redDistance = redDistance * redDistance;

            int blueDistance = 0;
            if (B > kB) { blueDistance = B - kB; } else { blueDistance = kB - B; }
            blueDistance = blueDistance * blueDistance;
            
            int greenDistance = 0;
            if (G > kG) { greenDistance = G - kG; } else { greenDistance = kG - G; }

            greenDistance = greenDistance * greenDistance;

            // HSL mode scales the squared RGB distance by the mean of the hue, lightness and
            // saturation differences, each brought to 0-1, and then takes the root; for example, a
            // squared sum of 10000 with a mean of 0.25 gives sqrt(2500) = 50.
            if (useHSLtoDistoryCube)
            {
                double thisH, thisL, thisS;
                GetHSL(R, G, B, out thisH, out thisL, out thisS);
                double hDist = (double)(thisHSL.H - thisH);
                // Hue is measured the shorter way round. Hues run from -60 to 300, so a difference
                // of 320 (key 290, pixel -30) becomes 40, and -320 becomes 40 through the next
                // test.
                if (hDist > 180)
                {
                    hDist = 360 - hDist;
                }

                if (hDist < -180)
                {
                    hDist = 360 + hDist;
                }
                if (hDist < 0)
                {
                    hDist *= -1;
                }
                // Dividing by 180, the largest possible gap after wrapping, puts hue on the same
                // 0-1 scale as L and S.
                hDist = hDist / 180.0;
                
                double lDist = thisHSL.L - thisL;
                if (lDist < 0) { lDist *= -1; }

                double sDist = thisHSL.S - thisS;
                if (sDist < 0) { sDist *= -1; }


                double totalHsl = (sDist + hDist + lDist) / 3.0;
                finalColDistance = (int)Math.Sqrt((redDistance + blueDistance + greenDistance) * totalHsl);
            }
            else
            {
                // The table is indexed by the squared sum, so it needs at least 195076 entries to
                // cover white against black.
                finalColDistance = ZuImageTools.SqLookups[redDistance + blueDistance + greenDistance];
            }
                
            return finalColDistance;
        }

        

        //http://ubuntuforums.org/showthread.php?t=141264
        public static int Isqrt(int num)
        {
            // Newton's iteration on integers, stopping when the estimate no longer falls; for
            // example, 10 goes 6, 3, 3 and returns 3, the floor of its square root.
            if (num == 0) return 0;
            int n = (num / 2) + 1;
            int n1 = (n + num / n) / 2;
            while (n1 < n)
            {
                n = n1;
                n1 = (n + num / n) / 2;
            } // end while
            return n;
        } // end Isqrt
    }
}
