/*
 * Models one title text element: its text, position, size, font, paint effects, optional speech
 * bubble and scroll or type-out animation, and renders it into a cached image. Geometry and font
 * size are kept twice, as unscaled values and as values multiplied by CurrentScaledValue; the Rect
 * setter records the unscaled ones and SetScale rebuilds the scaled ones from them. Text is
 * word-wrapped into TextLines on demand, and a renderer sets CurrentTick and then reads
 * TextBoxImg, which redraws only when size, tick or animation state require it. Static loaders
 * build shared lists of preset styles and of speech bubbles read from an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using BrataTia;
using System.IO;
using Newtonsoft.Json;
using System.Reflection;
using System.Threading.Tasks;

namespace BeldaRex
{
    /// <summary>
    /// With MemberSerialization.OptIn, Json.NET reads and writes only members marked
    /// [JsonProperty]. The Set... callbacks, ListBoxDisplayOffset, the image cache, the tick
    /// counters and the grab-handle fields are therefore not saved, and they start from their
    /// initializers after loading.
    /// </summary>
    [Serializable()]
    [JsonObject(MemberSerialization.OptIn)]
    public class TitleTextBox : ISerializable, IComparable
    {
        #region Public Fields

        /// <summary>
        /// Optional callbacks through which the box pushes changes to a bound editing control.
        /// Every setter checks for null before invoking one, so a box with no control attached
        /// works the same way.
        /// </summary>
        public Action<bool> SetTextBoxMultiline;
        public Action<string> SetTextBoxText;
        public Action<SizeF> SetTextBoxSize;
        public Action<PointF> SetTextBoxLocation;
        public Action<ZuColor> SetTextBoxForeColor;
        /// <summary>
        /// Invoked only from the ForeColor setter, and it receives the inverse of the new fore
        /// colour rather than a separate value.
        /// </summary>
        public Action<ZuColor> SetTextBoxBackColor;
        public Action<ZuFont> SetTextBoxFont;
        /// <summary>
        /// The Alignment setter skips this callback while mLoading is true.
        /// </summary>
        public Action<HorizontalAlignment> SetTextBoxAlignment;

        /// <summary>
        /// Read and written through ScrollDirection, whose setter also resizes and redraws. This
        /// field is assigned directly so that loading bypasses those side effects.
        /// </summary>
        [JsonProperty]
        private ScrollMode mScrollDirection = ScrollMode.None;

        [JsonProperty()]
        private ZuFont font;

        /// <summary>
        /// Cache of the word-wrapped lines, where null means stale. UpdateTextLines sets it to
        /// null, and the TextLines getter rebuilds it through GetTextLines on its next read.
        /// </summary>
        [JsonProperty()]
        private List<string> mTextLines = null;

        /// <summary>
        /// When true and a tick is known, each line is revealed one letter every
        /// TypeOutFramesPerLetter ticks, following the lines before it. GetRequiredLength also uses
        /// it to size a non-scrolling box.
        /// </summary>
        [JsonProperty]
        public bool TypeOut = false;
        /// <summary>
        /// Not marked [JsonProperty], so it is not saved. SetStyle copies it, and the preset loader
        /// gives each preset its own value.
        /// </summary>
        public int ListBoxDisplayOffset = 0;
        public const int DefaultScrollSpeed = 1;

        #endregion

        #region Private Fields

        /// <summary>
        /// Suppresses the side effects of the ScrollDirection setter and the Alignment callback.
        /// Only the deserialization constructor touches it, and it clears it again before
        /// returning.
        /// </summary>
        private bool mLoading = false;

        [JsonProperty()]
        private HorizontalAlignment _alignment = HorizontalAlignment.Left;

        [JsonProperty()]
        private SizeF size = new SizeF(0, 0);
        [JsonProperty()]
        private PointF location = new PointF(0, 0);
        [JsonProperty()]
        private bool selected;
        [JsonProperty()]
        private bool editing;
        /// <summary>
        /// A null value means the box has no bubble, and the flip and shadow-size methods then do
        /// nothing.
        /// </summary>
        [JsonProperty()]
        private ZuSpeechBubble _speechBubble = null;
        [JsonProperty()]
        public RotateFlipType SpeechBubbleFlip = RotateFlipType.RotateNoneFlipNone;
        /// <summary>
        /// The most recent rendered image. ReCreateTextboxImage disposes it before replacing it, so
        /// callers must not keep an older instance after a redraw.
        /// </summary>
        private CachedGraphics mTextBoxImg = null;

        #endregion

        #region TextLines Getter

        /// <summary>
        /// Wraps tb.Text into lines that fit tb's width by growing a candidate line word by word
        /// and measuring it with WPF FormattedText using tb's font. For example, with a box 100
        /// wide, if "aa bb " measures 90 and "aa bb cc" measures 120, the result is "aa bb" and
        /// "cc". The method needs tb.font to be set. TextLines calls it with this.
        /// </summary>
        public List<string> GetTextLines(TitleTextBox tb)
        {
            string text = tb.Text;
            List<string> TextLines = new List<string>();
            RectangleF rect = tb.Rect;
            SizeF textBoxSize = rect.Size;
            textBoxSize.Width = textBoxSize.Width;
            textBoxSize.Height = textBoxSize.Height * 20;

            // A box that scrolls sideways keeps all its text on one line. Only leading and
            // trailing CR/LF are removed, so spaces and inner line breaks stay.
            if (HorizontalScrolling)
            {
                TextLines.Add(text.Trim("\r\n".ToCharArray()));
                return (TextLines);
            }

            string tempString = "";
            double lineSize = -1;
            string thisLine = "";
            string thisWord = "";

            for (int i = 0; i < text.Length; i++)
            {
                // A space, a newline or the final character ends a word. Because the final
                // character counts as a boundary, the last word is also measured.
                if (text[i] == ' ' || i == text.Length - 1 || text[i] == '\n')
                {
                    // The boundary character stays in the word, so trailing spaces count towards
                    // the measured width. Trim removes them later.
                    thisWord += text[i];

                    tempString += thisWord;

                    //add this word to the test Line, and check the length of it
                    SizeF tempSize;
                    // Only the width and height of the formatted text matter here. The brush does
                    // not affect measurement.
                    var f = new System.Windows.Media.FormattedText(tempString, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, tb.font.GetTypeFace(), tb.font.Size, Brushes.Black);
                    tempSize = new SizeF(f.Width, f.Height);

                    if (lineSize == -1)
                    {
                        lineSize = tempSize.Height;
                    }

                    // The current line is closed either when adding the word makes it wider than
                    // the box or when the word ends in a newline.
                    if (tempSize.Width > textBoxSize.Width || text[i] == '\n')
                    {
                        //if the font size is the default measurement size, we've just
                        //got a long word that won't fit with no spaces, so overrule the
                        //test size
                        if (textBoxSize.Width > tempSize.Width)
                        {
                            // This branch runs only when the close was forced by a newline and the
                            // text still fits: the word and its newline end the current line. In
                            // the overflow case the word is held back and starts the next line
                            // instead.
                            thisLine += thisWord;
                            thisWord = "";
                        }

                        //add that line to the list, and clear the local string
                        string st = thisLine.Trim();
                        // Trim removes spaces and CR/LF at both ends. A single word wider than the
                        // box arrives with thisLine empty, so an empty entry is added first; both
                        // drawing loops skip blank entries.
                        TextLines.Add(st);
                        thisLine = "";
                        tempString = "";
                    }
                    // After a close, thisLine is empty, so the held-back word begins the new line.
                    // tempString is reset to the whole line so the next measurement covers
                    // everything on it.
                    thisLine += thisWord;
                    tempString = thisLine;
                    thisWord = "";
                }
                else
                {
                    thisWord += text[i];
                }

                if (i == text.Length - 1) //bug fix to add the last line...
                {
                    // The final character has already been handled as a boundary, so thisWord is
                    // normally empty and thisLine holds the text that was never closed.
                    if (thisWord.Length > 0 || thisLine.Length > 0)
                    {
                        thisLine += thisWord;

                        // Line breaks are normalised to CRLF in two steps, so a lone CR does not
                        // become CRCRLF. For example, "end\r" becomes "end\n", then "end\r\n", and
                        // Trim reduces it to "end". Only breaks inside the line survive.
                        thisLine = thisLine.Replace("\r", "\n");
                        thisLine = thisLine.Replace("\n", "\r\n");
                        string st = thisLine.Trim();
                        if (!string.IsNullOrWhiteSpace(st))
                            TextLines.Add(st);
                    }
                }
            }
            // Empty text skips the loop and gives an empty list. In horizontal mode, empty text
            // instead gives a single empty entry.
            return TextLines;
        }

        #endregion

        #region Preloading List Data

        public static event EventHandler SpeechBubblesLoaded=null;
        /// <summary>
        /// Raised with a null sender and null args by the continuation in PreLoadPresetStylesAsync
        /// once the build task has finished.
        /// </summary>
        public static event EventHandler PresetStylesLoaded = null;

        #endregion

        #region Preloading Speech Bubbles

        /// <summary>
        /// Guards reads and the single publish of loadedSpeechBubbles. The build itself runs
        /// outside the lock.
        /// </summary>
        static object speechBubblesLocker = new object();
        static List<ZuSpeechBubble> loadedSpeechBubbles = null;

        /// <summary>
        /// Returns the cached bubble list if it has been built. Otherwise it builds the list on the
        /// calling thread and returns null, so callers must call again to get the list.
        /// </summary>
        public static List<ZuSpeechBubble> LoadSpeechBubbles()
        {
            lock (speechBubblesLocker)
            {
                if (loadedSpeechBubbles != null)
                {
                    return loadedSpeechBubbles;
                }
            }
            PreLoadSpeechBubblesAsync();
            return null;
        }

        #endregion

        #region Resources Loading

        /// <summary>
        /// Scans the assemblies loaded in the current AppDomain and returns the first whose simple
        /// name matches Name (ignoring case) and whose culture is exactly en-GB. It returns null if
        /// none matches.
        /// </summary>
        public static System.Reflection.Assembly GetLoadedAssembly(string Name)
        {
            try
            {
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var e = a.GetName();
                    // A neutral-culture assembly with the same name does not match, because the
                    // culture name must equal "en-GB".
                    if (e.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase)
                        && e.CultureName == "en-GB")
                        return a;
                }
                return null;
            }
            catch
            {
                // Rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Reads the first manifest resource of the en-GB "Zu3D.resources" satellite as a
        /// .resources table. It returns the entries whose key contains "/folder/" and returns null
        /// when the assembly has no manifest resources. The satellite must already be loaded, or
        /// ass is null.
        /// </summary>
        public static List<System.Collections.DictionaryEntry> GetResourceNames(string filterFolder)
        {
            var ass = GetLoadedAssembly("Zu3D.resources");
            string[] names = ass.GetManifestResourceNames();
            if (names.Length == 0) return null;
            // Only the first manifest resource name is opened, even if the assembly has several.
            string reolductionToLoad = names[0];
            using (System.IO.Stream stream = ass.GetManifestResourceStream(reolductionToLoad))
            using (System.Resources.ResourceReader resources = new System.Resources.ResourceReader(stream))
            {
                List<System.Collections.DictionaryEntry> entries = new List<System.Collections.DictionaryEntry>();
                foreach (System.Collections.DictionaryEntry o in resources)
                {
                    // Only the filter is lower-cased; the key is compared as stored. For example,
                    // "SpeechBubbles" matches keys containing "/speechbubbles/" but not
                    // "/SpeechBubbles/".
                    if (o.Key.ToString().Contains("/" + filterFolder.ToLower() + "/"))
                        entries.Add(o);
                }
                return entries;
            }
        }

        /// <summary>
        /// Deserializes every speech-bubble resource with Json.NET on the calling thread and then
        /// publishes the whole list at once.
        /// </summary>
        private static void PreLoadSpeechBubblesAsync()
        {
            List<ZuSpeechBubble> sbs = new List<ZuSpeechBubble>();
            foreach (System.Collections.DictionaryEntry o in GetResourceNames("SpeechBubbles"))
            {
                try
                {
                    // Each entry's value is cast to a Stream and read as JSON into a
                    // ZuSpeechBubble.
                    StreamReader st = new StreamReader((Stream)o.Value);
                    var tss = new JsonSerializer();
                    var newBubble = (ZuSpeechBubble)tss.Deserialize(st, typeof(ZuSpeechBubble));
                    sbs.Add(newBubble);
                }
                catch (Exception ex)
                {
                    // A bubble that fails to load is logged under its resource key and left out,
                    // so one bad entry does not stop the rest.
                    ErrorLog.LogError(ex, "Loading speech bubble: " + o.Key.ToString());
                }
            }
            // The list is assigned only after it is complete, so a reader under the lock never
            // sees a partly filled list.
            lock (speechBubblesLocker)
            {
                loadedSpeechBubbles = sbs;
            }
         }
        #endregion

        #region Preloading Preset Styles

        /// <summary>
        /// Guards the check and publish of exampleTextBoxStyles, with the same pattern as
        /// speechBubblesLocker.
        /// </summary>
        static object styleLoaderLocker = new object();
        static List<TitleTextBox> exampleTextBoxStyles = null;

        /// <summary>
        /// Returns the cached preset list if it has been built. Otherwise it builds it
        /// synchronously and returns null, so the caller retries or waits for PresetStylesLoaded.
        /// </summary>
        public static List<TitleTextBox> LoadPresetStyles()
        {
            lock (styleLoaderLocker)
            {
                if (exampleTextBoxStyles != null)
                {
                    return exampleTextBoxStyles;
                }
            }
            loadPresetStyles();
            return null;
        }

        /// <summary>
        /// Builds the preset style boxes by setting paint properties, then fonts, then display
        /// offsets. It then scales every listed preset to 0.8, sorts them and publishes them.
        /// </summary>
        private static void loadPresetStyles()
        {
            List<TitleTextBox> presetTextBoxes = new List<TitleTextBox>();

            // This is the unscaled size given to every preset except the "Scroll Banner" one. At
            // scale 0.8 the fonts end up at 38.4.
            int fontSizePoints = 48;

            TitleTextBox tb1 = new TitleTextBox();
            tb1.ForeColor = ZuColor.Green;

            tb1.FirstFillColour = ZuColor.LightGreen;
            tb1.SecondFillColour = ZuColor.DarkGreen;
            tb1.FillMode = TextPaintInfo.FillMode.Gradient;
            tb1.DropShadow = false;
            tb1.Text = "Horror Show";
            presetTextBoxes.Add(tb1);

            TitleTextBox tb2 = new TitleTextBox();
            tb2.Text = "Parry Hotter";
            tb2.ForeColor = ZuColor.Yellow;
            tb2.ShadowOffset = new SizeF(5, 5);
            tb2.DropShadow = true;
            tb2.OutlineSize = 1;
            tb2.ListBoxDisplayOffset = 10;
            presetTextBoxes.Add(tb2);

            TitleTextBox tb3 = new TitleTextBox();
            tb3.ForeColor = ZuColor.Red;
            tb3.Text = "Superhero";
            tb3.ShadowOffset = new SizeF(5, 5);
            tb3.DropShadow = true;
            presetTextBoxes.Add(tb3);

            TitleTextBox tb5 = new TitleTextBox();
            tb5.Text = "ACME";
            tb5.ForeColor = ZuColor.Blue;

            tb5.FirstFillColour = ZuColor.Blue;
            tb5.FillMode = TextPaintInfo.FillMode.Gradient;
            tb5.SecondFillColour = ZuColor.White;

            tb5.OutlineColour = ZuColor.Black;
            tb5.OutlineSize = 1;
            presetTextBoxes.Add(tb5);

            TitleTextBox tb6 = new TitleTextBox();
            tb6.Text = "Aftershock";
            tb6.ShadowOffset = new SizeF(5, 5);
            tb6.DropShadow = true;
            tb6.ForeColor = ZuColor.Brown;
            presetTextBoxes.Add(tb6);

            TitleTextBox tb9 = new TitleTextBox();
            tb9.Text = "Plain as Day";
            tb9.DropShadow = false;
            tb9.OutlineSize = 0;
            tb9.ForeColor = ZuColor.Blue;
            presetTextBoxes.Add(tb9);

            TitleTextBox tb10 = new TitleTextBox();
            tb10.Text = "Typewriter";
            tb10.DropShadow = false;
            tb10.TypeOut = true;
            tb10.TypeOutFramesPerLetter = 2;
            tb10.ForeColor = ZuColor.DarkGray;
            tb10.OutlineSize = 0;
            presetTextBoxes.Add(tb10);

            TitleTextBox tb11 = new TitleTextBox();
            tb11.Text = "Old Style";
            tb11.DropShadow = false;
            tb11.ForeColor = ZuColor.DarkGray;
            tb11.OutlineSize = 0;

            TitleTextBox tb12 = new TitleTextBox();
            tb12.Text = "Robin Hood";
            tb12.DropShadow = false;


            tb12.FirstFillColour = ZuColor.DarkGreen;
            tb12.FillMode = TextPaintInfo.FillMode.Gradient;
            tb12.SecondFillColour = ZuColor.White;
            tb12.ForeColor = ZuColor.Green;
            tb12.OutlineSize =1;
            tb12.OutlineColour = ZuColor.DarkGreen;

            TitleTextBox tb13 = new TitleTextBox();
            tb13.Text = "Simple Text";
            tb13.DropShadow = false;
            tb13.ForeColor = ZuColor.Black;
            tb13.OutlineSize = 0;
            presetTextBoxes.Add(tb13);

            TitleTextBox tb14 = new TitleTextBox();
            tb14.Text = "Poster";
            tb14.ShadowOffset = new SizeF(5, 5);
            tb14.DropShadow = true;
            tb14.ForeColor = ZuColor.LimeGreen;
            tb14.OutlineSize = 1;
            presetTextBoxes.Add(tb14);

            TitleTextBox tb15 = new TitleTextBox();
            tb15.Text = "space age";
            tb15.ShadowOffset = new SizeF(5, 5);
            tb15.DropShadow = true;
            tb15.ForeColor = ZuColor.DarkCyan;
            tb15.FirstFillColour = ZuColor.DarkCyan;
            tb15.SecondFillColour = ZuColor.White;
            tb15.FillMode = TextPaintInfo.FillMode.Gradient;
            tb15.OutlineSize = 1;
            presetTextBoxes.Add(tb15);

            TitleTextBox tb16 = new TitleTextBox();
            tb16.Text = "Egyptian";
            tb16.DropShadow = false;
            tb16.OutlineSize = 1;
            tb16.ForeColor = ZuColor.OrangeRed;
            presetTextBoxes.Add(tb16);

            TitleTextBox tb17 = new TitleTextBox();
            tb17.Text = "Handwriting";
            tb17.DropShadow = false;
            tb17.OutlineSize = 0;
            tb17.ForeColor = ZuColor.Black;
            presetTextBoxes.Add(tb17);

            TitleTextBox tb18 = new TitleTextBox();
            tb18.Text = "Plump";
            tb18.DropShadow = false;
            tb18.OutlineSize = 1;
            tb18.ForeColor = ZuColor.HotPink;
            presetTextBoxes.Add(tb18);

            TitleTextBox tb19 = new TitleTextBox();
            tb19.Text = "Straightforward";
            tb19.DropShadow = false;
            tb19.OutlineSize = 1;
            tb19.ForeColor = ZuColor.White;
            presetTextBoxes.Add(tb19);

            TitleTextBox tb20 = new TitleTextBox();
            tb20.Text = "Stencil";
            tb20.DropShadow = false;
            tb20.OutlineSize = 0;
            tb20.ForeColor = ZuColor.DarkGray;
            presetTextBoxes.Add(tb20);

            TitleTextBox tb21 = new TitleTextBox();
            tb21.Text = "Credits";
            tb21.DropShadow = false;
            tb21.ScrollSpeed = 4;
            tb21.ScrollDirection = ScrollMode.Up;
            tb21.OutlineSize = 1;
            tb21.ForeColor = ZuColor.White;
            presetTextBoxes.Add(tb21);

            TitleTextBox tb22 = new TitleTextBox();
            tb22.Text = "Scroll Banner";
            tb22.DropShadow = false;
            tb22.ScrollDirection = ScrollMode.Left;
            tb22.ScrollSpeed = 4;
            tb22.ForeColor = ZuColor.Yellow;
            tb22.OutlineSize = 1;
            presetTextBoxes.Add(tb22);

            // Fonts are assigned after the paint properties. The sizes passed here are later
            // replaced through UnScaledFontSize and SetScale.
            tb1.SetFont(ZuFont.WithFontFamilyName("Liquidism", fontSizePoints));
            tb2.SetFont(ZuFont.WithFontFamilyName("Parry Hotter", fontSizePoints));
            tb3.SetFont(ZuFont.WithFontFamilyName("Jungle Fever NF", fontSizePoints));
            tb5.SetFont(ZuFont.WithFontFamilyName("Bubblegum Sans", fontSizePoints));
            tb6.SetFont(ZuFont.WithFontFamilyName("Aftershock Debris", fontSizePoints));
            tb9.SetFont(ZuFont.WithFontFamilyName("Arial", fontSizePoints,ZuFont.FontMode.Normal));
            tb10.SetFont(ZuFont.WithFontFamilyName("Special Elite", fontSizePoints));
            tb11.SetFont(ZuFont.WithFontFamilyName("Kingthings Italique", fontSizePoints));
            tb12.SetFont(ZuFont.WithFontFamilyName("Satanick", fontSizePoints));
            tb13.SetFont(ZuFont.WithFontFamilyName("Architects Daughter", fontSizePoints));
            tb14.SetFont(ZuFont.WithFontFamilyName("Coda", fontSizePoints));
            tb15.SetFont(ZuFont.WithFontFamilyName("Procyon", fontSizePoints));
            tb16.SetFont(ZuFont.WithFontFamilyName("Herakles", fontSizePoints));
            tb17.SetFont(ZuFont.WithFontFamilyName("Alex Brush", fontSizePoints));
            tb18.SetFont(ZuFont.WithFontFamilyName("Sigmar", fontSizePoints));
            tb19.SetFont(ZuFont.WithFontFamilyName("Kingthings Clarity", fontSizePoints));
            tb20.SetFont(ZuFont.WithFontFamilyName("Stardos Stencil", fontSizePoints));
            tb21.SetFont(ZuFont.WithFontFamilyName("Arial", fontSizePoints, ZuFont.FontMode.Normal));
            // This box is created at size 1, but the loop below gives it UnScaledFontSize 38, so
            // at scale 0.8 it renders at 30.4.
            tb22.SetFont(ZuFont.WithFontFamilyName("Jungle Fever NF", 1));

            tb2.ListBoxDisplayOffset = -15;
            tb14.ListBoxDisplayOffset = -10;
            tb5.ListBoxDisplayOffset = 5;
            tb6.ListBoxDisplayOffset = 5;
            tb18.ListBoxDisplayOffset = -8;
            tb13.ListBoxDisplayOffset = -8;
            tb17.ListBoxDisplayOffset = 5;
            tb1.ListBoxDisplayOffset = 5;
            tb15.ListBoxDisplayOffset = -5;
            tb10.ListBoxDisplayOffset = 5;
            tb16.ListBoxDisplayOffset = -5;

            //Resize all 
            //Scale and Sort to taste.
            foreach (var tb in presetTextBoxes)
            {
                try
                {
                    // The scroll banner is picked out by comparing its text with tb22.Text, not by
                    // reference.
                    if (tb.Text != tb22.Text)
                    {
                        tb.UnScaledFontSize = fontSizePoints;
                    }
                    else
                    {
                        tb.UnScaledFontSize = 38;
                    }
                    // SetScale recomputes Rect and the font size from the unscaled values, so the
                    // preset's size 48 becomes 38.4.
                    tb.SetScale(0.8f); //Force update of textbox scale...
                    tb.SetScale(0.8f);
                }
                catch (Exception)
                {
                }
            }
            // List.Sort uses CompareTo. None of these boxes is selected, so they end up in ordinal
            // text order.
            presetTextBoxes.Sort();

            // The finished list is published under the lock so it is seen whole.
            lock (styleLoaderLocker)
            {
                exampleTextBoxStyles = presetTextBoxes;
            }
        }

        /// <summary>
        /// Runs loadPresetStyles on a thread-pool task and raises PresetStylesLoaded once the task
        /// has ended.
        /// </summary>
        private static void PreLoadPresetStylesAsync()
        {
            Task loadTask = new Task(() =>
            {
                loadPresetStyles();
            }
                );
            loadTask.Start();
            // The continuation has no options, so it runs whether the build completed or faulted.
            // A handler should therefore call LoadPresetStyles and check the result for null.
            loadTask.ContinueWith((t) =>
            {
                if (PresetStylesLoaded != null)
                {
                    PresetStylesLoaded(null, null);
                }
            }
                );
        }
        #endregion

        /// <summary>
        /// A new Guid is drawn for each constructed box, so a box made with the copy constructor
        /// gets its own ID.
        /// </summary>
        [JsonProperty()]
        private Guid id = Guid.NewGuid();
        public Guid ID
        {
            get { return id; }
        }

        /// <summary>
        /// Changing the direction only has effects when not loading and when the value really
        /// changes. Any change then clears the wrapped lines and redraws.
        /// </summary>
        public ScrollMode ScrollDirection
        {
            get
            {
                return mScrollDirection;
            }
            set
            {
                var oldVal = mScrollDirection;
                mScrollDirection = value;
                if (!mLoading && oldVal != value)
                {
                    if (mScrollDirection == ScrollMode.Up || mScrollDirection == ScrollMode.Down)
                    {
                        UpdateTextLines();
                        ReCreateTextboxImage();
                    }
                    else
                    {
                        // Left and Right scrolling force a matching alignment. This overrides any
                        // Alignment set earlier, including in SetStyle.
                        if (mScrollDirection == ScrollMode.Right)
                        {
                            Alignment = HorizontalAlignment.Right;
                        }
                        if (mScrollDirection == ScrollMode.Left)
                        {
                            Alignment = HorizontalAlignment.Left;
                        }
                        if (mScrollDirection == ScrollMode.Right || mScrollDirection == ScrollMode.Left)
                        {
                            // A sideways-scrolling box is cut down to one line plus 5 pixels. For
                            // example, a FontLineHeight of 40 gives a height of 45, while position
                            // and width stay the same.
                            Rect = new RectangleF(Rect.X, Rect.Y, Rect.Width, (FontLineHeight + 5));
                        }
                        UpdateTextLines();
                        ReCreateTextboxImage();
                    }
                }
            }
        }
        
        /// <summary>
        /// Drawing moves the text by Math.Ceiling(ScrollSpeed * CurrentScaledValue) whole pixels
        /// per tick. For example, 2 at scale 0.8 gives a step of 2.
        /// </summary>
        [JsonProperty()]
        private float mScrollSpeed = 2; //Pixels per 1/25th second Frame
        
        /// <summary>
        /// All paint-style properties below read and write this one object, and it is saved as a
        /// single JSON member.
        /// </summary>
        [JsonProperty()]
        private TextPaintInfo textPaintEffects = new TextPaintInfo();
        private TextPaintInfo TextPaintEffects
        {
            get { return textPaintEffects; }
            set { textPaintEffects = value; }
        }

        /// <summary>
        /// These style properties only change textPaintEffects. They neither clear TextLines nor
        /// redraw, so callers follow them with UpdateAfterStyleChanges.
        /// </summary>
        public bool DropShadow { get { return textPaintEffects.Shadow; } set { textPaintEffects.Shadow = value; } }
        
        public ZuColor ShadowColour { get { return textPaintEffects.ShadowColor; } set { textPaintEffects.ShadowColor = value; } }

        /// <summary>
        /// The value is narrowed to float when stored.
        /// </summary>
        public double ShadowRadius { get { return textPaintEffects.ShadowRadius; } set { textPaintEffects.ShadowRadius = (float)value; } }
       
        public SizeF ShadowOffset
        {
            get { return textPaintEffects.ShadowOffset; }
            set
            {
                SizeF offset = value;
                textPaintEffects.ShadowOffset = offset;
            }
        }

        public bool Outline { get { return textPaintEffects.Outline; } }
        public ZuColor OutlineColour { get { return textPaintEffects.OutlineColor; } set { textPaintEffects.OutlineColor = value; } }

        /// <summary>
        /// Values below 1 are stored as 0. For example, 0.5 becomes 0, while 1 and 2.5 are kept.
        /// </summary>
        public double OutlineSize
        {
            get { return textPaintEffects.OutlineSize; }
            set
            {
                var outlineSize = value;
                if (outlineSize < 1) outlineSize = 0;
                textPaintEffects.OutlineSize = (float)outlineSize;
            }
        }

        public bool OuterGlow { get { return textPaintEffects.Glow; } }
        public ZuColor OuterGlowColour { get { return textPaintEffects.GlowColor; } set { textPaintEffects.GlowColor = value; } }

        /// <summary>
        /// Clamped the same way as OutlineSize: anything below 1 becomes a radius of 0.
        /// </summary>
        public double OuterGlowSize
        {
            get { return textPaintEffects.GlowRadius; }
            set
            {
                var glowSize = value;
                if (glowSize < 1) glowSize = 0;
                textPaintEffects.GlowRadius = (float)glowSize;
            }
        }

        public TextPaintInfo.FillMode FillMode { get { return textPaintEffects.Mode; } set { textPaintEffects.Mode = value; } }
        
        /// <summary>
        /// Reading this fills an empty first gradient slot with blue, so the getter can change
        /// state.
        /// </summary>
        public ZuColor FirstFillColour
        {
            get
            {
                if (textPaintEffects.GradientColors[0]==null)
                {
                    textPaintEffects.GradientColors[0] = ZuColor.Blue;
                }
                return textPaintEffects.GradientColors[0];
            }
            set { textPaintEffects.GradientColors[0] = value; }
        }

        /// <summary>
        /// Reading this fills an empty second gradient slot with white, in the same way as
        /// FirstFillColour.
        /// </summary>
        public ZuColor SecondFillColour
        {
            get
            {
                if (textPaintEffects.GradientColors[1] == null)
                {
                    textPaintEffects.GradientColors[1] = ZuColor.White;
                }
                return textPaintEffects.GradientColors[1];
            }
            set { textPaintEffects.GradientColors[1] = value; }
        }

        /// <summary>
        /// Read-only. Replace the font through SetFont or SetStyle.
        /// </summary>
        public ZuFont Font
        {
            get { return font; }
        }

        /// <summary>
        /// Returns 0 when there is no font, and setting it then does nothing. Unlike SetFontSize,
        /// it leaves UnScaledFontSize alone, so the next SetScale restores the size derived from
        /// UnScaledFontSize.
        /// </summary>
        public double FontSize
        {
            get
            {
                if (font != null) return font.Size;
                return 0;
            }
            set
            {
                if (font != null)
                    font.Size = value;
            }
        }

        /// <summary>
        /// This is the pitch between wrapped lines and the unit for scroll-down offsets and
        /// GetRequiredLength. It is 0 when no font is set.
        /// </summary>
        public double FontLineHeight
        {
            get
            {
                if (font != null) return font.LineHeight;
                return 0;
            }
        }

        /// <summary>
        /// Rewraps only when the cache has been cleared. Text, font and Alignment setters do not
        /// clear it themselves.
        /// </summary>
        public List<string> TextLines
        {
            get
            {
                if (mTextLines == null)
                {
                    mTextLines = GetTextLines(this);
                }
                return mTextLines;
            }
        }

        /// <summary>
        /// Write-only input for the TextBoxImg getter. The initial -1 means no tick, which draws
        /// the whole text at rest.
        /// </summary>
        public int CurrentTick
        {
            set { curTick = value; }
        }

        public double ScrollSpeed { get { return mScrollSpeed; } set { mScrollSpeed = (float)value; } }
        
        /// <summary>
        /// Only stores the value and notifies the control. Drawing picks it up on the next redraw.
        /// </summary>
        public HorizontalAlignment Alignment
        {
            get { return _alignment; }
            set
            {
                _alignment = value;
                if (!mLoading && SetTextBoxAlignment != null)
                    SetTextBoxAlignment(_alignment);
            }
        }

        [JsonProperty()]
        string _text = "";
        /// <summary>
        /// Setting Text notifies the control but keeps the cached TextLines. UpdateTextLines,
        /// UpdateAfterStyleChanges or a size change seen by TextBoxImg must follow before the new
        /// text is drawn.
        /// </summary>
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                if (SetTextBoxText != null)
                    SetTextBoxText(_text);
            }
        }

        public SizeF Size { get { return size; } }

        /// <summary>
        /// Settable only from inside the class, in practice through the Rect setter, which also
        /// clamps it and records the unscaled width.
        /// </summary>
        public double Width
        {
            get { return size.Width; }
            private set
            {
                size.Width = value;
                if (SetTextBoxSize != null)
                    SetTextBoxSize(size);
            }
        }

        public double Height
        {
            get { return size.Height; }
            private set
            {
                size.Height = value;
                if (SetTextBoxSize != null)
                    SetTextBoxSize(size);
            }
        }

        /// <summary>
        /// Unlike the Rect setter, assigning this records no unscaled position.
        /// </summary>
        public PointF Location
        {
            get { return location; }
            private set
            {
                location = value;
                if (SetTextBoxLocation != null)
                    SetTextBoxLocation(location);
            }
        }

        /// <summary>
        /// Only the Rect setter records unscaled values. A position set directly through Left or
        /// Top is undone by the next SetScale, which rebuilds position from UnScaledLeft and
        /// UnScaledTop.
        /// </summary>
        public double Left
        {
            get { return location.X; }
            set
            {
                location.X = value;
                if (SetTextBoxLocation != null)
                    SetTextBoxLocation(location);
            }
        }

        /// <summary>
        /// RectangleF.Empty means nothing has been stored.
        /// </summary>
        RectangleF storedRect = RectangleF.Empty;
        public void StoreRect()
        {
            storedRect = Rect;
        }
        /// <summary>
        /// Does nothing until StoreRect has been called. Going back through the Rect setter also
        /// restores the unscaled values.
        /// </summary>
        public void RevertRect()
        {
            if (storedRect != RectangleF.Empty)
                Rect = storedRect;
        }

        /// <summary>
        /// Get and Set relative to parent object
        /// </summary>
        public double Top
        {
            get { return location.Y; }
            // Moves the box vertically and notifies the control, without recording UnScaledTop.
            set
            {
                location.Y = value;
                if (SetTextBoxLocation != null)
                    SetTextBoxLocation(location);
            }
        }

        /// <summary>
        /// Get Only relative to parent object
        /// </summary>
        public double Bottom
        {
            get { return Top + Height; }
        }

        public double Right
        {
            get { return Left + Width; }
        }

        /// <summary>
        /// Reading this replaces a null solid colour with black, so BackColor and drawing always
        /// have a colour.
        /// </summary>
        public ZuColor ForeColor
        {
            get {
                if (textPaintEffects.SolidColor == null)
                {
                    textPaintEffects.SolidColor = ZuColor.Black;
                }              
                return textPaintEffects.SolidColor; 
            }
            set
            {
                textPaintEffects.SolidColor = value;
                if (SetTextBoxForeColor != null) SetTextBoxForeColor(value);
                // The control's background is kept as the inverse of the text colour on every
                // change.
                if (SetTextBoxBackColor != null) SetTextBoxBackColor(value.GetInverseColor());
            }
        }

        /// <summary>
        /// Derived from the solid text colour and never stored.
        /// </summary>
        public ZuColor BackColor
        {
            get { return textPaintEffects.SolidColor.GetInverseColor(); }
        }
        
        public bool Selected
        {
            get { return selected; }
            set { selected = value; }
        }

        public bool Editing
        {
            get { return editing; }
            set { editing = value; }
        }

        public ZuSpeechBubble SpeechBubble
        {
            get { return _speechBubble; }
            set { _speechBubble = value; }
        }

        /// <summary>
        /// Has an effect only when a bubble exists, and then prepares its graphics path before the
        /// box is handed to another thread.
        /// </summary>
        internal void CacheSpeechBubblesForThreadTransfer()
        {
            if (SpeechBubble!=null)
            {
                SpeechBubble.GraphicsPath.CacheForThreadTransfer();
            }
        }

        /// <summary>
        /// The flip and shadow-size methods act on the bubble in place and ignore a box without
        /// one.
        /// </summary>
        public void FlipSpeechBubbleHorizontal()
        {
            if (_speechBubble!=null)
            {
                _speechBubble.FlipHorizontal();
            }
        }

        public void FlipSpeechBubbleVertical()
        {
            if (_speechBubble != null)
            {
                _speechBubble.FlipVertical();
            }
        }

        public void SetSpeechBubbleShadowSize(float size)
        {
            if (_speechBubble != null)
            {
                _speechBubble.ShadowSize = size;
            }
        }

        /// <summary>
        /// Return the speechBubble as an image and scaled location
        /// </summary>
        public CachedGraphics GetSpeechBubbleImage(out PointF location)
        {
            // The bubble is fitted to the text rectangle enlarged by 20 on every side. For
            // example, (50, 50, 100, 40) becomes (30, 30, 140, 80).
            RectangleF textBubbleRect = Rect;
            textBubbleRect.Inflate((double)20, (double)20);
            // SpeechBubble must be non-null here. Both the location and the image follow the
            // current scale.
            location = SpeechBubble.GetLocation(textBubbleRect, CurrentScaledValue);
            return SpeechBubble.GetCachedImage(textBubbleRect, CurrentScaledValue);
        }

        /// <summary>
        /// Used as a divisor in type-out drawing, so it must not be 0 when TypeOut is on and a tick
        /// is given.
        /// </summary>
        [JsonProperty()]
        public int TypeOutFramesPerLetter = 1;
        
        /// <summary>
        /// LastTick records the tick last drawn by TextBoxImg. FullImageNotDrawn records that the
        /// last full draw stopped at a line below the box; while it is true, any tick change
        /// redraws.
        /// </summary>
        private int LastTick = -1;
        private bool FullImageNotDrawn = true;

        private int curTick = -1;

        /// <summary>
        /// This is half the side of each grab handle, so every handle is a 28 by 28 square.
        /// </summary>
        double GrabRectSize = 14;
        RectangleF[] GrabRects = new RectangleF[8];

        /// <summary>
        /// Geometry at scale 1. The Rect setter writes these by dividing by CurrentScaledValue, and
        /// SetScale multiplies them back.
        /// </summary>
        [JsonProperty()]
        public float UnScaledWidth = 382;
        [JsonProperty()]
        public float UnScaledHeight = 222;
        [JsonProperty()]
        public float UnScaledTop = 50;
        [JsonProperty()]
        public float UnScaledLeft = 50;
        [JsonProperty()]
        public float UnScaledFontSize = 48;
        /// <summary>
        /// Static, so changing it through GrabHandleOffset moves the handles of every box.
        /// </summary>
        private static double OF = 18; //Offset distance of Grabrect from Rect.

        /// <summary>
        /// Serves as the divisor in the Rect setter and in SetFontSize, so it must not be 0.
        /// </summary>
        [JsonProperty()]
        public float CurrentScaledValue = 1f;//Set by the main title editor to ensure consistent text resizing

        /// <summary>
        /// Takes nothing from info, so the box keeps its field initializers, and mLoading is false
        /// again on return.
        /// </summary>
        public TitleTextBox(SerializationInfo info, StreamingContext ctxt)
        {
            mLoading = true;
            mLoading = false;
        }

        /// <summary>
        /// Stores the given font object as it is and notifies the control. It does not update
        /// UnScaledFontSize, rewrap or redraw.
        /// </summary>
        public void SetFont(ZuFont font)
        {
            this.font = font;
            if (SetTextBoxFont != null)
            {
                SetTextBoxFont(font);
            }
        }


        /// <summary>
        /// Records the size at scale 1. For example, 38.4 at scale 0.8 stores UnScaledFontSize 48,
        /// so a later SetScale keeps the visual size.
        /// </summary>
        public void SetFontSize(double size)
        {
            UnScaledFontSize = (float)(size / CurrentScaledValue);
            if (font != null)
                font.Size = size;
            if (SetTextBoxFont != null && font != null)
            {
                SetTextBoxFont(font);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase")]
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
        }

        /// <summary>
        /// Leaves all fields at their initializers, including a new ID.
        /// </summary>
        public TitleTextBox() { } //Used for json serializer

        /// <summary>
        /// Copies text, scale, selection and editing flags, geometry and the bubble, and then all
        /// style settings through SetStyle.
        /// </summary>
        public TitleTextBox(TitleTextBox tbToCopy)
        {
            Text = tbToCopy.Text;
            // The scale is copied before Rect so that the Rect setter divides by the source's
            // scale and reproduces its unscaled geometry.
            CurrentScaledValue = tbToCopy.CurrentScaledValue;
            selected = tbToCopy.selected;
            editing = tbToCopy.editing;
            Rect = tbToCopy.Rect;
            if (tbToCopy.SpeechBubble!=null)
            {
                // A new bubble is built from the source's, so the copy does not hold the source's
                // bubble object.
                SpeechBubble = new ZuSpeechBubble(tbToCopy.SpeechBubble);
            }
            SetStyle(tbToCopy);
        }

        /// <summary>
        /// Copies every style setting from newStyleTb but not its text, geometry, ID or bubble.
        /// newStyleTb must have a font, because its Copy() is called.
        /// </summary>
        public void SetStyle(TitleTextBox newStyleTb)
        {          
            DropShadow = newStyleTb.DropShadow;
            ShadowOffset = newStyleTb.ShadowOffset;
            ShadowColour = newStyleTb.ShadowColour;
            ShadowRadius = newStyleTb.ShadowRadius;
            ForeColor = newStyleTb.ForeColor;
            FillMode = newStyleTb.FillMode;
            FirstFillColour = newStyleTb.FirstFillColour;
            SecondFillColour = newStyleTb.SecondFillColour;
            ListBoxDisplayOffset = newStyleTb.ListBoxDisplayOffset;
            // The font is taken through Copy() rather than by sharing the source's font reference.
            SetFont(newStyleTb.font.Copy());
            UnScaledFontSize = newStyleTb.UnScaledFontSize;
            Alignment = newStyleTb.Alignment;
            OutlineColour = newStyleTb.OutlineColour;
            OutlineSize = newStyleTb.OutlineSize;
            OuterGlowColour = newStyleTb.OuterGlowColour;
            OuterGlowSize = newStyleTb.OuterGlowSize;
            // This comes after Alignment, so a Left or Right scroll direction overrides the copied
            // alignment. If the direction changes, the setter also rewraps and redraws.
            ScrollDirection = newStyleTb.ScrollDirection;
            ScrollSpeed = newStyleTb.ScrollSpeed;
            TypeOut = newStyleTb.TypeOut;
            TypeOutFramesPerLetter = newStyleTb.TypeOutFramesPerLetter;
        }

        /// <summary>
        /// The next read of TextLines rewraps the text with the current text, font and width.
        /// </summary>
        public void UpdateTextLines()
        {
            mTextLines = null;
        }

        /// <summary>
        /// Class for return the grabRectangles for this textbox for movement and resizing
        /// </summary>

        private RectangleF centeredSquare(PointF midPoint)
        {
            // Builds a square of side 2 × GrabRectSize centred on midPoint. For example, the
            // centre (32, 70) gives (18, 56, 28, 28).
            return new RectangleF(midPoint.X - GrabRectSize,
                                 midPoint.Y - GrabRectSize,
                                 GrabRectSize * 2,
                                 GrabRectSize * 2);
        }

        /// <summary>
        /// Edge handles sit OF (18) outside the middle of each side. For example, a box at (50, 50)
        /// sized 100 by 40 has its left handle centred at (32, 70).
        /// </summary>
        internal RectangleF LeftGrabRect
        {
            get { return centeredSquare(new PointF(Left - OF, Top + Height / 2)); }
        }

        internal RectangleF RightGrabRect
        {
            get { return centeredSquare(new PointF(Right + OF, Top + Height / 2)); }
        }

        internal RectangleF TopGrabRect
        {
            get { return centeredSquare(new PointF(Left + Width / 2, Top - OF)); }
        }

        internal RectangleF BottomGrabRect
        {
            get { return centeredSquare(new PointF(Left + Width / 2, Bottom + OF)); }
        }
       
        /// <summary>
        /// Static and shared by all boxes. Changing it moves every handle and the arrows placed on
        /// them.
        /// </summary>
        public static double GrabHandleOffset
        {
            get
            {
                return OF;
            }
            set
            {
                OF = value;
            }
        }
        /// <summary>
        /// Corner handles sit OF outside both edges. Location.X and Location.Y are the same values
        /// as Left and Top.
        /// </summary>
        internal RectangleF TLGrabRect
        {
            get { return centeredSquare(new PointF(Location.X - OF, Location.Y - OF)); }
        }

        internal RectangleF TRGrabRect
        {
            get { return centeredSquare(new PointF(Right + OF, Top - OF)); }
        }

        internal RectangleF BLGrabRect
        {
            get { return centeredSquare(new PointF(Left - OF, Bottom + OF)); }
        }

        internal RectangleF BRGrabRect
        {
            get { return centeredSquare(new PointF(Right + OF, Bottom + OF)); }
        }

        private static ZuPath arrowPath = null;
        /// <summary>
        /// Builds the arrow template once and caches it in a static field. The per-handle arrow
        /// properties copy it into new paths, so the template itself is never transformed again.
        /// </summary>
        private static ZuPath ArrowPath
        {
            get
            {
                if (arrowPath == null)
                {
                    //template arrow with origin at top left corner
                    var length = (double)(36); //W
                    var width = (double)(18);//H
                    var stemWidth = (double)(6);
                    var stemHeight = (double)(9);

                    // The outline is a double-headed horizontal arrow 36 long and 18 tall. It has
                    // heads from x = 0 to 9 and x = 27 to 36, and a shaft 6 thick between y = 6
                    // (sl) and y = 12 (sm2), with both tips at y = 9 (sm1).
                    double l = stemHeight;
                    double h = length;
                    double hl = h - stemHeight;

                    double x1 = 0;
                    double y1 = 0;

                    double sl = (width - stemWidth) / 2;
                    double sm1 = sl + stemWidth / 2;
                    double sm2 = sm1 + stemWidth / 2;
                    double sr = width;


                    arrowPath = new ZuPath();

                    PointF[] pts = {
							        new PointF(x1,			    sm1),
							        new PointF(l,			    y1),
							        new PointF(l,			    sl),
							        new PointF(hl,			    sl),
							        new PointF(hl,			    y1),
							        new PointF(h,			    sm1),
							        new PointF(hl,			    sr),
							        new PointF(hl,			    sm2),
							        new PointF(l,			    sm2),
							        new PointF(l,			    sr),
							        new PointF(x1,			    sm1)
						            };
                    arrowPath.AddLines(pts);
                    var matrix = new ZuMatrix();
                    // Shifting up by 9 puts the arrow's centre line on y = 0, so it spans y = -9
                    // to 9 around the point it is placed at.
                    matrix.Translate(0, -stemHeight);
                    arrowPath.Transform(matrix);
                }
                return arrowPath;

            }
        }

        /// <summary>
        /// Each arrow property returns a new path that copies the template, rotates it by the
        /// handle's angle and moves it to its handle. This one uses π/4, the TR and BL arrows use
        /// 3π/4, and the top and bottom arrows use π/2.
        /// </summary>
        public ZuPath TLArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                matrix.Rotate(Math.PI / 4);
                matrix.Translate((double)TLGrabRect.X, (double)TLGrabRect.Y);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath TRArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                matrix.Rotate(3 * Math.PI / 4);
                matrix.Translate((double)TRGrabRect.Right, (double)TRGrabRect.Y);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath BRArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                matrix.Rotate(Math.PI / 4);
                matrix.Translate((double)BRGrabRect.Left, (double)BRGrabRect.Y);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath BLArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                matrix.Rotate(3 * Math.PI / 4);
                matrix.Translate((double)BLGrabRect.Right, (double)BLGrabRect.Y);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath TopArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                matrix.Rotate(Math.PI / 2);
                // The top arrow is centred on its handle horizontally and raised 5 above the
                // handle's top edge.
                matrix.Translate((double)(TopGrabRect.Left + TopGrabRect.Width / 2), (double)TopGrabRect.Y - 5);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath LeftArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                // The side arrows keep the template's horizontal direction and are only moved: 5
                // outward from their handle's left edge.
                matrix.Translate((double)LeftGrabRect.Left - 5, (double)LeftGrabRect.Y);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath RightArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);

                ZuMatrix matrix = new ZuMatrix();
                matrix.Translate((double)RightGrabRect.Left + 5, (double)RightGrabRect.Y);
                tempArrow.Transform(matrix);
                return tempArrow;
            }
        }

        public ZuPath BottomArrowPath
        {
            get
            {
                var tempArrow = new ZuPath();
                tempArrow.AddPath(ArrowPath);
                var matrix = new ZuMatrix();
                matrix.Rotate(Math.PI / 2);
                matrix.Translate((double)BottomGrabRect.Left, (double)BottomGrabRect.Y + 5);
                tempArrow.Transform(matrix);
                return tempArrow;

            }
        }

        /// <summary>
        /// Up and Down move the wrapped block vertically. Left and Right keep the text on one line
        /// and move it sideways.
        /// </summary>
        public enum ScrollMode
        {
            None,
            Up,
            Down,
            Left,
            Right,
        };

        /// <summary>
        /// The handle, if any, under a point, as reported by GetResizeState. Move means inside the
        /// box itself.
        /// </summary>
        public enum ResizeState
        {
            None,
            TL,
            TR,
            BL,
            BR,
            Top,
            Left,
            Bottom,
            Right,
            Move
        }

        /// <summary>
        /// Checks corners first, then edges, then the box itself. Where handles overlap, as on a
        /// very small box, the corner wins.
        /// </summary>
        public ResizeState GetResizeState(PointF location)
        {
            if (TLGrabRect.Contains(location))
            {
                return ResizeState.TL;
            }
            else if (TRGrabRect.Contains(location))
            {
                return ResizeState.TR;
            }
            else if (BRGrabRect.Contains(location))
            {
                return ResizeState.BR;
            }
            else if (BLGrabRect.Contains(location))
            {
                return ResizeState.BL;
            }
            else if (LeftGrabRect.Contains(location))
            {
                return ResizeState.Left;
            }
            else if (RightGrabRect.Contains(location))
            {
                return ResizeState.Right;
            }
            else if (TopGrabRect.Contains(location))
            {
                return ResizeState.Top;
            }
            else if (BottomGrabRect.Contains(location))
            {
                return ResizeState.Bottom;
            }
            else if (Rect.Contains(location))
            {
                return ResizeState.Move;
            }
            return ResizeState.None;
        }

        public RectangleF Rect
        {
            get
            {
                // If building the rectangle throws, an empty rectangle is returned instead.
                try
                {
                    return new RectangleF(Left, Top, Width, Height);
                }
                catch
                {
                    return new RectangleF();
                }
            }
            set
            {
                // The unscaled values are computed from the requested size before clamping. A
                // request of width 2 therefore records 2 / scale while the stored width becomes 3.
                UnScaledHeight = (float)(value.Height / CurrentScaledValue);
                UnScaledWidth = (float)(value.Width / CurrentScaledValue);
                UnScaledTop = (float)(value.Top / CurrentScaledValue);
                UnScaledLeft = (float)(value.Left / CurrentScaledValue);

                Left = value.Left;
                Top = value.Top;
                var newWidth = value.Width;
                // Width and height never go below 3, so the box stays visible and can be grabbed.
                if (newWidth < 3) newWidth = 3;
                Width = newWidth;
                var newHeight = value.Height;
                if (newHeight < 3) newHeight = 3;
                Height = newHeight;
            }
        }

        /// <summary>
        /// True only for Left and Right. It selects the single-line wrapping in GetTextLines and
        /// the forced rewrap in TextBoxImg.
        /// </summary>
        private bool HorizontalScrolling
        {
            get { return ScrollDirection == ScrollMode.Right || ScrollDirection == ScrollMode.Left; }
        }

        //mTextBoxImg will be regenerated if the scroll direction is up or down
        //and the current Tick has changed
        public CachedGraphics TextBoxImg
        {
            // Because && binds tighter than ||, a redraw happens when there is no valid image, or
            // when the tick has changed and the box types out, scrolls, or last stopped below its
            // height. A static, fully drawn box keeps its image across ticks.
            get
            {
                //if we are redrawing the main image but a line is drawing, return
                //the old image
                if (mTextBoxImg == null || !mTextBoxImg.isValid ||
                    (curTick != LastTick) && (this.TypeOut || (FullImageNotDrawn) || (ScrollDirection != ScrollMode.None)))
                {
                    //if size of text box has changed we must update the text lines:
                    if ((mTextBoxImg==null)||!mTextBoxImg.isValid ||(lastSize.Width != this.Size.Width) || (lastSize.Height != this.Size.Height) || (HorizontalScrolling))
                    {
                        // The text is rewrapped when the image is missing or invalid, when the
                        // size differs from the last draw, or on every redraw of a sideways
                        // scroller.
                        this.UpdateTextLines();
                    }
                    // Remembers the size this image was drawn at, for the comparison on the next
                    // read.
                    lastSize = this.Size;
                    ReCreateTextboxImage(curTick);
                    LastTick = curTick;
                }
                return mTextBoxImg;
            }
        }

        /// <summary>
        /// Rebuilds position, size and font size from the unscaled values. For example, the default
        /// UnScaledWidth 382 at scale 0.8 gives a width of 305.6, and UnScaledFontSize 48 gives
        /// 38.4.
        /// </summary>
        public void SetScale(double scaler)
        {
            double oldWidth = this.Width;
            CurrentScaledValue = (float)scaler;
            SizeF s = new SizeF((float)(UnScaledWidth * CurrentScaledValue), (float)(UnScaledHeight * CurrentScaledValue));
            PointF p = new PointF((float)(UnScaledLeft * CurrentScaledValue), (float)(UnScaledTop * CurrentScaledValue));
            this.Rect = new RectangleF(p, s);

            //Setting the font size to zero results in undesirable behavior
            double newFontSize = (UnScaledFontSize * CurrentScaledValue);
            // An unscaled size of 0 is replaced with 2, so the font size is never set to 0.
            if (newFontSize == 0)
            {
                newFontSize = 2;
            }
            if (FontSize != newFontSize)
                if (font != null)
                    font.Size = newFontSize;

            // The text is rewrapped and redrawn only when the width changed. A change of height or
            // font alone waits for the next TextBoxImg read.
            if (oldWidth != this.Width)
            {
                this.UpdateTextLines();
                ReCreateTextboxImage(curTick);
            }

        }

        /// <summary>
        /// Draws with tick -1, so there is no scroll offset and no type-out truncation.
        /// </summary>
        public void ReCreateTextboxImage()
        {
            ReCreateTextboxImage(-1);
        }

        /// <summary>
        /// Redraws using an older layout. For Left and Right scrolling, the context is twice the
        /// measured width of the first line and uses RetinaScale; otherwise it is padded by the
        /// shadow size. A tick of -1 acts as the export case.
        /// </summary>
        public void ReCreateTextboxImageOld(int curTick)
        {
            if (Width == 0 || Height == 0)
            {
                return;
            }

            if (drawing) return;
            drawing = true;

            bool forExport = (curTick == -1);

            RectangleF rect = this.Rect;

            if (mTextBoxImg != null)
            {
                mTextBoxImg.Dispose();
            }

            BrataTiaContext textboxGraphics;
            //if scrolling, we have no shadow offset, and retina scale
            if (ScrollDirection == ScrollMode.Left || ScrollDirection == ScrollMode.Right)
            {
                //this is a single text mode
                //set the graphicsContext to the size of one line, allowing
                //for extra height for underline etc. and width which allows
                //for scrolling
                if (TextLines.Count > 0)
                {
                    //measure the string..
                    BrataTiaContext tempContext = BrataTiaContext.ForImage((int)Width, (int)Height);
                    SizeF contextSize;
                    string text = TextLines[0].ToString().Trim();
                    contextSize = tempContext.MeasureString(text, font);
                    tempContext.Dispose();
                    //and now make the graphics context of this size.
                    textboxGraphics = BrataTiaContext.ForImage((int)contextSize.Width * 2, (int)contextSize.Height, (float)Zu3DProject.RetinaScale);
                    if (Zu3DProject.RetinaScale > 1)
                    {
                        textboxGraphics.ScaleTransform(Zu3DProject.RetinaScale, Zu3DProject.RetinaScale);
                    }
                }
                else
                {
                    int contextHeight = (int)((Height + ShadowOffset.Width + ShadowRadius));
                    textboxGraphics = BrataTiaContext.ForImage((int)(Width + ShadowOffset.Width + ShadowRadius), contextHeight);
                }
            }
            else
            {
                int contextHeight = (int)((Height + ShadowOffset.Width + ShadowRadius));
                textboxGraphics = BrataTiaContext.ForImage((int)(Width + ShadowOffset.Width + ShadowRadius), contextHeight);
            }

            //now we only have to draw in the text...

            textboxGraphics.SaveState();

            textboxGraphics.SetClip(textboxGraphics.VisibleRect);

            //Draw each line, using top and left offsets
            double topOffset = 0;

            // Only vertical directions move the text here, and only when a tick is given.
            if ((ScrollDirection != ScrollMode.None) && (curTick != -1))
            {
                if (ScrollDirection == ScrollMode.Up)
                {
                    topOffset -= (((int)curTick) * (int)Math.Ceiling(ScrollSpeed * CurrentScaledValue));
                }
                else if (ScrollDirection == ScrollMode.Down)
                {
                    topOffset += (((int)curTick) * (int)Math.Ceiling(ScrollSpeed * CurrentScaledValue)) - (FontLineHeight) * TextLines.Count;
                }
            }

            for (int i = 0; i < this.TextLines.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(TextLines[i]))
                {
                    // The vertical scroll offset is doubled here, whereas the newer overload
                    // multiplies it by RetinaScale.
                    double top = topOffset * 2 + FontLineHeight * font.LineHeightAdjustment * i + (font.BaseLineOffset * FontLineHeight);
                    double leftOffset = 0.0;

                    if (top > Height && forExport)
                    {
                        FullImageNotDrawn = true;
                        break;
                    }
                    FullImageNotDrawn = false;

                    //Draw the string image in
                    string textToDraw = this.TextLines[i].ToString();
                    RectangleF rectToDraw;

                    //Work out how many letters to draw up to in typeout mode
                    if (this.TypeOut && (curTick != -1))
                    {
                        int numLetters = 0;
                        for (int l = 0; l < i; l++)
                        {
                            numLetters += (this.TextLines[l].ToString().Length * TypeOutFramesPerLetter);
                        }
                        if (numLetters < curTick)
                        {
                            int letter = (curTick - numLetters) / TypeOutFramesPerLetter;
                            if (letter < textToDraw.Length)
                                textToDraw = textToDraw.Substring(0, letter);
                        }
                        else
                            if (curTick != (-1))
                            {
                                textToDraw = "";
                                break;
                            }
                    }
                    if (!string.IsNullOrWhiteSpace(textToDraw))
                    {
                        if (ScrollDirection == ScrollMode.Left || ScrollDirection == ScrollMode.Right)
                        {
                            rectToDraw = new RectangleF(0, top, textboxGraphics.VisibleRect.Width, rect.Height);
                        }
                        else
                        {
                            rectToDraw = new RectangleF(leftOffset + this.ShadowOffset.Width / 2, top, rect.Width, rect.Height);
                        }

                        //always at least CLIP the top. No point drawing letters invisible to the eye.
                        if ((rectToDraw.Top < Height) || (ScrollDirection == ScrollMode.Up || ScrollDirection == ScrollMode.Down))
                        {
                            textboxGraphics.DrawString(textToDraw, font, this.textPaintEffects, rectToDraw, this.Alignment, CurrentScaledValue);
                        }
                    }
                }
            }
            mTextBoxImg = textboxGraphics.cachedGraphics;
            textboxGraphics.Dispose();
            drawing = false;
        }

        /// <summary>
        /// Re-entrancy guard for the redraw methods. While it is set, a nested redraw returns at
        /// once instead of disposing the image being built.
        /// </summary>
        bool drawing = false;
        
        /// <summary>
        /// Redraws into a new transparent context padded by the shadow offset and radius. For
        /// example, a 300 by 100 box with shadow offset (5, 5) and radius 0 gives a 305 by 105
        /// context. The method returns null without drawing when the box has zero size, has no
        /// font, or is already drawing.
        /// </summary>
        public CachedGraphics ReCreateTextboxImage(int curTick, bool forExport = false)
        {
            if (Width == 0 || Height == 0)
            {
                return null;
            }

            if (font == null)
            {
                return null;
            }

            if (drawing) return null;
            drawing = true;

            bool curTickUnknown = curTick == -1;
            RectangleF rect = this.Rect;

            if (mTextBoxImg != null)
            {
                // The previous image is disposed before the new one exists, so mTextBoxImg must
                // not be read from inside this draw.
                mTextBoxImg.Dispose();
            }

            BrataTiaContext textboxGraphics;
            int contextHeight = (int)((Height + ShadowOffset.Height + ShadowRadius));
            textboxGraphics = BrataTiaContext.ForImage((int)(Width + ShadowOffset.Width + ShadowRadius), contextHeight);

            //now we only have to draw in the text...

            textboxGraphics.SaveState();

            //if we are saving to file, we must draw all characters, so disable the drawing clip.
            if (!forExport)
                textboxGraphics.SetClip(textboxGraphics.VisibleRect);

            // The context is cleared to transparent so that only the text and its effects are
            // drawn.
            textboxGraphics.FillRectangle(ZuColor.Transparent, textboxGraphics.VisibleRect);
            //Draw each line, using top and left offsets
            double topOffset = 0;
            double leftOffset = 0;

            // Export and tick -1 both draw the text at rest. Otherwise the offset is tick times
            // the whole-pixel step in the scroll direction.
            if (!forExport && (curTick != -1))
            {
                switch (ScrollDirection)
                {
                    case ScrollMode.Up:
                        // For example, tick 10 at speed 2 and scale 0.8 gives a step of ceil(1.6)
                        // = 2, so the text moves up by 20.
                        topOffset -= (((int)curTick) * (int)Math.Ceiling(ScrollSpeed * CurrentScaledValue));
                        break;
                    case ScrollMode.Down:
                        // Scrolling down starts with the whole block above the box. For example, 3
                        // lines of height 40 with a step of 2 start at -120 and reach 0 at tick
                        // 60.
                        topOffset += (((int)curTick) * (int)Math.Ceiling(ScrollSpeed * CurrentScaledValue)) - (FontLineHeight) * TextLines.Count;
                        break;
                    case ScrollMode.Left:
                        leftOffset -= (((int)curTick) * (int)Math.Ceiling(ScrollSpeed * CurrentScaledValue));
                        break;
                    case ScrollMode.Right:
                        leftOffset += (((int)curTick) * (int)Math.Ceiling(ScrollSpeed * CurrentScaledValue));
                        break;


                }
            }

            for (int i = 0; i < this.TextLines.Count; i++)
            {
                if (!string.IsNullOrWhiteSpace(TextLines[i]))
                {
                    double top = topOffset * Zu3DProject.RetinaScale + FontLineHeight * font.LineHeightAdjustment * i + (font.BaseLineOffset * FontLineHeight);

                    // When drawing at rest, the loop stops at the first line that starts below the
                    // box and sets the flag, so that TextBoxImg redraws on the next tick change.
                    if (top > Height && curTickUnknown)
                    {
                        FullImageNotDrawn = true;
                        break;
                    }
                    FullImageNotDrawn = false;

                    //Draw the string image in
                    string textToDraw = this.TextLines[i].ToString();
                    RectangleF rectToDraw;

                    //Work out how many letters to draw up to in typeout mode
                    if (this.TypeOut && (curTick != -1))
                    {
                        int numLetters = 0;
                        for (int l = 0; l < i; l++)
                        {
                            numLetters += (this.TextLines[l].ToString().Length * TypeOutFramesPerLetter);
                        }
                        if (numLetters < curTick)
                        {
                            int letter = (curTick - numLetters) / TypeOutFramesPerLetter;
                            if (letter < textToDraw.Length)
                                textToDraw = textToDraw.Substring(0, letter);
                        }
                        else
                            if (curTick != (-1))
                            {
                                textToDraw = "";
                                // A line whose turn has not yet come ends the loop, so none of the
                                // later lines are drawn either.
                                break;
                            }
                    }
                    if (!string.IsNullOrWhiteSpace(textToDraw))
                    {
                        // The horizontal offset is not multiplied by RetinaScale, unlike the
                        // vertical one.
                        rectToDraw = new RectangleF(leftOffset, top, rect.Width, rect.Height);
                        textboxGraphics.DrawString(textToDraw, font, this.textPaintEffects, rectToDraw, this.Alignment, CurrentScaledValue);
                    }
                }
            }
            mTextBoxImg = textboxGraphics.cachedGraphics;
            textboxGraphics.Dispose();
            drawing = false;
            return mTextBoxImg;
        }


        /// <summary>
        /// Call this after changing text or style so the text is rewrapped and drawn again.
        /// </summary>
        public void UpdateAfterStyleChanges()
        {
            UpdateTextLines();
            ReCreateTextboxImage();
        }

        /// <summary>
        /// A selected box compares as smaller than anything, without looking at obj. Otherwise the
        /// order is string order of Text, and any other argument, including null, throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (this.selected) { return -1; }
            if (obj is TitleTextBox)
            {
                TitleTextBox temp = (TitleTextBox)obj;
                return this.Text.CompareTo(temp.Text);
            }
            throw new ArgumentException("Object is not a title");
        }

        /// <summary>
        /// Calculates the time in 50ths of a second required to fully render
        /// this text box - used in the rendering clips override
        /// </summary>
        
        private SizeF lastSize = SizeF.Empty;

        public int GetRequiredLength()
        {
            if (ScrollDirection == TitleTextBox.ScrollMode.None)
            {
                if (this.TypeOut)
                {
                    // For example, an 8-letter text at 2 ticks per letter needs 16. A static box
                    // without type-out needs 0.
                    return Text.Length * TypeOutFramesPerLetter;
                }
                return 0;
            }

            if (ScrollDirection != ScrollMode.Left && ScrollDirection != ScrollMode.Right)
            {
                // The text is rewrapped first so the line count matches the current text and
                // width.
                UpdateTextLines();
                //if moving every 25th of a second by our FPS * our scroll speed, we can work out in proportion to the largest
                //number of images...
                //number of lines:
                int totalHeight = (int)((TextLines.Count +1) * FontLineHeight);

                double speedCrossed = ScrollSpeed * CurrentScaledValue;

                return (int)(totalHeight / speedCrossed);
            }
            else
            {//we must have scroll direction Left or Right
                //we must move half the width, in twice the time.
                int widthPx = mTextBoxImg.RetinaWidth;
                // Requires an image that has already been rendered. For example, a width of 600
                // with a step of ceil(1.6) = 2 gives 600 / 4 = 150.
                int speedCrossed = (int)(2 * Math.Ceiling(ScrollSpeed * CurrentScaledValue));
                return widthPx / speedCrossed;
            }
        }

        /// <summary>
        /// Draws the outline and handles into a new context sized Width by Height, using the box's
        /// own coordinates.
        /// </summary>
        public CachedGraphics GetEditingItemsImage(bool ShowResizeHandles)
        {
            var g = BrataTiaContext.ForImage((int)Width, (int)Height);
            DrawEditingItems(g, ShowResizeHandles);
            return g.cachedGraphics;
        }

        public void DrawEditingItems(BrataTiaContext g, bool ShowResizeHandles)
        {
            ZuColor outLineColor;
            // Red at alpha 160 marks the selected box. Unselected boxes get a faint blue at alpha
            // 40.
            if (Selected)
                outLineColor = ZuColor.FromARGB(160, ZuColor.Red);
            else
                outLineColor = ZuColor.FromARGB(40, ZuColor.Blue);
            g.StrokeRectangle(outLineColor, 1, Rect);

            if (ShowResizeHandles)
            {
                // Each 28-pixel handle square is shrunk by 2 on every side, so the dots are 24
                // pixels across.
                int inset = 2;
                g.FillCircle(outLineColor, insetRect(TLGrabRect, inset));
                g.FillCircle(outLineColor, insetRect(TRGrabRect, inset));
                g.FillCircle(outLineColor, insetRect(BLGrabRect, inset));
                g.FillCircle(outLineColor, insetRect(BRGrabRect, inset));

                g.FillCircle(outLineColor, insetRect(LeftGrabRect, inset));
                g.FillCircle(outLineColor, insetRect(RightGrabRect, inset));
                g.FillCircle(outLineColor, insetRect(TopGrabRect, inset));
                g.FillCircle(outLineColor, insetRect(BottomGrabRect, inset));
            }
        }

        /// <summary>
        /// Inflating by a negative amount shrinks each side. For example, a 28-wide square with an
        /// inset of 2 becomes 24 wide.
        /// </summary>
        RectangleF insetRect(RectangleF r, double inset)
        {
            var newRect = r;
            newRect.Inflate(-inset, -inset);
            return newRect;
        }

        /// <summary>
        /// Converts the shadow settings into a WPF DropShadowEffect, with the direction taken from
        /// the offset's angle and the depth from its length.
        /// </summary>
        public System.Windows.Media.Effects.DropShadowEffect GetWindowsEffect()
        {
            var shadow = new System.Windows.Media.Effects.DropShadowEffect();
            // Y is negated because WPF measures the direction counter-clockwise with y upward. For
            // example, an offset of (5, 5) gives a direction of -45 and a depth of about 7.07.
            shadow.Direction = Math.Atan2(-ShadowOffset.Height, ShadowOffset.Width) * 180d / Math.PI;
            shadow.ShadowDepth = Math.Sqrt(ShadowOffset.Width * ShadowOffset.Width + ShadowOffset.Height * ShadowOffset.Height);
            shadow.BlurRadius = ShadowRadius;
            shadow.Color = ShadowColour.BaseColor;
            return shadow;
        }
    }
}
