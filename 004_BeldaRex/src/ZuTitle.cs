using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using BrataTia;

namespace BeldaRex
{
    /// <summary>
    /// Contains the various effect options for the title. Used by the UI as well.
    /// </summary>
    [Serializable]
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuTitle : ZuTimelineObject, IComparable
    {
        #region Variables
        internal Zu3DProject pRef;

        [JsonProperty]
        private int duration = 48;
        public const float DEFAULT_FRAME_SIZE = 690F;

        [JsonProperty]
        private List<TitleTextBox> _textBoxes = new List<TitleTextBox>();

         [JsonProperty] private Guid associatedClipID = Guid.Empty;

        /// <summary>
        /// The point that zoom entrance effects should originate from on the <see cref="ZuTitle"/>
        /// </summary>
        [JsonProperty] private PointF entranceZoomCenterPoint = new PointF(0.5, 0.5);

        /// <summary>
        /// The point that zoom exit effects should originate from on the <see cref="ZuTitle"/>
        /// </summary>
        [JsonProperty] private PointF exitZoomCenterPoint = new PointF(0.5, 0.5);

        /// <summary>
        /// A simple Guid to identify the Title for copying purposes
        /// </summary>
        [JsonProperty]
        private Guid TitleID = Guid.NewGuid();


        /// <summary>
        /// The effect that should be used for title entry
        /// </summary>
        [JsonProperty]
        public TitleEffects EntranceEffect = TitleEffects.Fade;

        /// <summary>
        /// The effect that should be used for title exit
        /// </summary>
        [JsonProperty]
        public TitleEffects ExitEffect = TitleEffects.Fade;

        /// <summary>
        /// Set this to true when the user is trying to resize the title, which will cause grab handles to appear.
        /// </summary>
        public bool ShowResizeHandles = false;


        private int curFrameWidth = 690;

        private double roateAngleRad = 0;

        private CachedGraphics cachedTitleDrawing = null;
        private Size cachedTitleSize;
        private int lastTickVal = -1;

        internal override Zu3DProject projectReference
        {
            get { return pRef; }
        }

        [JsonProperty]
        internal int startFrame
        {
            get { return _startIndex; }
            set
            {
                // When the title is grouped, the change is passed on as a delta to every object in
                // the group rather than stored here directly. For example, moving from frame 10 to
                // 14 shifts every group member by 4.
                if (TimelineObjectGroupID != Guid.Empty)
                {
                    int numFrmsToMove = value - startFrame;
                    UpdateAllGroupObjectPosition(numFrmsToMove);
                }
                else
                {
                    _startIndex = value;
                }
            }
        }

        internal override int StartFrameIndex
        {
            get { return _startIndex; }
        }
        /// <summary>
        /// The frame on which the Title starts
        /// </summary>
        public int StartFrame
        {
            get { return StartFrameIndex; }
            set { startFrame = value; }
        }

        /// <summary>
        /// How many frames the Title lasts
        /// </summary>
        public int Duration
        {
            get { return duration; }
            set
            {
                // The fields are written before the fade checks below, so those checks see the new
                // Duration through EndFrameIndx.
                duration = value;

                // Raise the fade out if it is no longer contained within the Title
                if (EntranceEffect != TitleEffects.None && ExitEffect == TitleEffects.None)
                {
                    // With only one effect active, that effect alone may fill the whole title but
                    // never exceed it.
                    if (FadeInFrameCount > Duration)
                        FadeInFrameCount = Duration;
                }
                else if (EntranceEffect == TitleEffects.None && ExitEffect != TitleEffects.None)
                {
                    if (FadeOutFrameCount > Duration)
                        FadeOutFrameCount = Duration;
                }
                else if (EntranceEffect != TitleEffects.None && ExitEffect != TitleEffects.None)
                {
                    // This test is the same as FadeInFrameCount + FadeOutFrameCount > Duration,
                    // because EndFrameIndx is StartFrameIndex + Duration.
                    if (StartFrame + FadeInFrameCount > EndFrameIndx - FadeOutFrameCount)
                    {
                        // Shrink it downwords in the case of a ovelap
                        int overLap = (FadeOutFrameCount + FadeInFrameCount) - Duration;
                        int mod = 0;

                        // If overlap is odd, remove shrink one of the effect another frames
                        if (overLap % 2 != 0)
                        {
                            mod = 1;
                        }

                        // The odd frame is added to the smaller count before both are reduced by
                        // the rounded-up half. That way the larger count ends up one frame shorter
                        // than the smaller one would have left it, and the two counts sum exactly
                        // to Duration.
                        if (FadeInFrameCount > FadeOutFrameCount)
                        {
                            FadeOutFrameCount += mod;
                        }
                        else
                        {
                            FadeInFrameCount += mod;
                        }

                        int roundedupHalf = (int)Math.Ceiling(overLap / 2.0);

                        FadeInFrameCount -= roundedupHalf;
                        FadeOutFrameCount -= roundedupHalf;

                        // We don't want any flipped effects, so
                        if (FadeOutFrameCount < 0)
                        {
                            FadeOutFrameCount = 0;
                        }

                        if (FadeInFrameCount < 0)
                        {
                            FadeInFrameCount = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// How many frames this clip will last
        /// </summary>
        internal override int LengthInFrames
        {
            get { return duration; }
        }

        /// <summary>
        /// The frame on which this clip will end
        /// </summary>
        internal override int EndFrameIndx
        {
            get { return StartFrameIndex + Duration; }
        }

        /// <summary>
        /// The textboxes included in this title
        /// </summary>
        public List<TitleTextBox> TextBoxes
        {
            get { return _textBoxes; }
        }

        /// <summary>
        /// The number of Text Boxes in this Title
        /// </summary>
        public int Count
        {
            get
            {
                return _textBoxes.Count;
            }
        }
        #endregion

        #region Enumerators

        /// <summary>
        /// Enumerator for the specific effects that a Title can show.
        /// </summary>
        public enum TitleEffects
        {
            None,
            Fade,
            ZoomIn,
            ZoomOut,
            SpinIn,
            SpinOut,
            SlideUp,
            SlideDown,
            SlideRight,
            SlideLeft,
            SlideUpLeft,
            SlideUpRight,
            SlideDownLeft,
            SlideDownRight
        }

        /// <summary>
        /// Whether an effect brings the Title in or takes it out.
        /// </summary>
        public enum TitleEffectDirection
        {
            In,
            Out
        }

        public enum AnimationType
        {
            None,
            Scrolling,
            TypeOut
        }

        public enum TitleInitMode
        {
            InsertTitle,
            InsertCredits,
            InsertText,
            OverlaySpeechBubbles,
            OverlayText,
            EditTitle,
            EditLiveTitle
        }

        public class TitleEffectInfo
        {
            public string Name;
            public ZuImage Image;
            public TitleEffects Effect;

            public TitleEffectInfo(string name, ZuImage img, TitleEffects effect)
            {
                Name = name;
                Image = img;
                Effect = effect;
            }
        }

        public class BackgroundImageInfo
        {
            public ZuImage ThumbnailImage;
            public string Name;
            public string SourceImageFilename;
            public string EmbeddedImageUri; // local file in resources
            // The image source should be set to embedded whenever there is a resource uri set.
            public AutoGenerateInformation.ImageSource ImageLocation { get { return EmbeddedImageUri != null ? AutoGenerateInformation.ImageSource.Embedded : AutoGenerateInformation.ImageSource.UserSelect; } }
            
        };

        public static List<TitleEffectInfo> GetTitleEntranceExitEffects()
        {
            var effects = new List<TitleEffectInfo> 
            {
                new TitleEffectInfo(LocalizeTools.GetString("None"), LocalizeTools.TitleEffectNone, TitleEffects.None),
                new TitleEffectInfo(LocalizeTools.GetString("Fade"), LocalizeTools.TitleEffectFade, TitleEffects.Fade),
                new TitleEffectInfo(LocalizeTools.GetString("ZoomAway"), LocalizeTools.TitleEffectZoomIn, TitleEffects.ZoomOut),
                new TitleEffectInfo(LocalizeTools.GetString("ZoomTowards"), LocalizeTools.TitleEffectZoomOut, TitleEffects.ZoomIn),
                new TitleEffectInfo(LocalizeTools.GetString("SpinAway"), LocalizeTools.TitleEffectSpinIn, TitleEffects.SpinOut),
                new TitleEffectInfo(LocalizeTools.GetString("SpinTowards"), LocalizeTools.TitleEffectSpinOut, TitleEffects.SpinIn),
                new TitleEffectInfo(LocalizeTools.GetString("SlideLeft"), LocalizeTools.TitleEffectSlideLeft, TitleEffects.SlideLeft),
                new TitleEffectInfo(LocalizeTools.GetString("SlideRight"), LocalizeTools.TitleEffectSlideRight, TitleEffects.SlideRight),
                new TitleEffectInfo(LocalizeTools.GetString("SlideUp"), LocalizeTools.TitleEffectSlideUp, TitleEffects.SlideUp),
                new TitleEffectInfo(LocalizeTools.GetString("SlideDown"), LocalizeTools.TitleEffectSlideDown, TitleEffects.SlideDown),
                new TitleEffectInfo(LocalizeTools.GetString("SlideUpLeft"), LocalizeTools.TitleEffectSlideUpLeft, TitleEffects.SlideUpLeft),
                new TitleEffectInfo(LocalizeTools.GetString("SlideUpRight"), LocalizeTools.TitleEffectSlideUpRight, TitleEffects.SlideUpRight),
                new TitleEffectInfo(LocalizeTools.GetString("SlideDownLeft"), LocalizeTools.TitleEffectSlideDownLeft, TitleEffects.SlideDownLeft),
                new TitleEffectInfo(LocalizeTools.GetString("SlideDownRight"), LocalizeTools.TitleEffectSlideDownRight, TitleEffects.SlideDownRight)
            };
            return effects;
        }

        // Intended for user selection of assets.
        public static List<BackgroundImageInfo> GetSampleBackgroundImages()
        {
            var backgroundImages = new List<BackgroundImageInfo>();
            foreach (DictionaryEntry titleGraphic in TitleTextBox.GetResourceNames("TitleBackgrounds/Thumbnails"))
            {
                try
                {
                    var thumbnailImage = ZuImageTools.ImageFromStream((Stream) titleGraphic.Value); 
                    var backInfo = new BackgroundImageInfo();
                    backInfo.ThumbnailImage = thumbnailImage;
                    // The "human readable" name is the file name without its extension
                    backInfo.Name = LocalizeTools.GetString(Path.GetFileNameWithoutExtension(titleGraphic.Key.ToString()));
                    backInfo.EmbeddedImageUri = LocalizeTools.PathToResources + "TitleBackgrounds/" + Path.GetFileName(titleGraphic.Key.ToString());
                    backgroundImages.Add(backInfo);
                }
                catch (Exception e)
                {
                    ErrorLog.LogError(e, "Getsamplebackground");
                    // Unknown filetype for a thumbnail, ex: thumb.db
                    // Just ignore. (And doesn't fill with empty entry)
                }
            }
            return backgroundImages;
        }

        #endregion

        #region Accessors / Mutators

        public virtual TitleTextBox this[int Index]
        {
            get
            {
                return _textBoxes[Index];
            }
        }
        public void Remove(TitleTextBox tb)
        {
            _textBoxes.Remove(tb);
        }

        public void Add(TitleTextBox tb)
        {
            _textBoxes.Add(tb);
        }

        /// <summary>
        /// Gets an enumerator to iterate on the TitleTextBoxes contained in the Title.
        /// </summary>
#pragma warning disable IDE1006 // Naming Styles
        public System.Collections.IEnumerator GetEnumerator()
#pragma warning restore IDE1006 // Naming Styles
        {
            return _textBoxes.GetEnumerator();
        }

        public override Guid ID
        {
            get
            {
                return TitleID;
            }
        }

        public Guid AssociatedClipID
        {
            get
            {
                return associatedClipID;
            }

            set
            {
                associatedClipID = value;
            }
        }


        /// <summary>
        /// The point that zoom entrance effects should originate from on the <see cref="ZuTitle"/>
        /// </summary>
        public PointF EntranceZoomCenterPoint
        {
            get { return entranceZoomCenterPoint; }
            set { entranceZoomCenterPoint = value; }
        }

        /// <summary>
        /// The point that zoom exit effects should originate from on the <see cref="ZuTitle"/>
        /// </summary>
        public PointF ExitZoomCenterPoint
        {
            get { return exitZoomCenterPoint; }
            set { exitZoomCenterPoint = value; }
        }

        /// <summary>
        /// Indicates whether or not the Title is fading in.
        /// </summary>
        public override bool FadeIn
        {
            get
            {
                return EntranceEffect != TitleEffects.None;
            }
        }

        /// <summary>
        /// Indicates whether or not the Title is fading out.
        /// </summary>
        public override bool FadeOut
        {
            get
            {
                return ExitEffect != TitleEffects.None;
            }
        }

        /// <summary>
        /// True when at least one text box neither types out nor scrolls sideways or downwards.
        /// </summary>
        public bool EntranceEffectsAllowed
        {
            get
            {
                bool allowed = false;
                foreach (var tb in _textBoxes)
                {
                    // One box that neither types out nor scrolls sideways or down is enough.
                    // Up-scrolling boxes count as allowed.
                    if ((tb.ScrollDirection == TitleTextBox.ScrollMode.None || tb.ScrollDirection == TitleTextBox.ScrollMode.Up) && !tb.TypeOut)
                    {
                        allowed = true;
                    }
                }
                return allowed;
            }
        }
        #endregion

        #region Modifying Functions

        internal override void ClearZeroLengthFades()
        {
            base.ClearZeroLengthFades();
            // A zero-length fade also turns its effect off, so FadeIn and FadeOut then report
            // false.
            if (fadeInFrameCount == 0)
            {
                EntranceEffect = TitleEffects.None;
            }
            if (fadeOutFrameCount == 0)
            {
                ExitEffect = TitleEffects.None;
            }
        }

        /// <summary>
        /// Two titles are equal when they share the same TitleID.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ZuTitle))
                return false;

            return ((ZuTitle)obj).TitleID == TitleID;
        }

        /// <summary>
        /// Gives the same value as GetHashCode.
        /// </summary>
        public int hashCode()
        {
            byte[] idBytes = TitleID.ToByteArray();
            return idBytes[0] | (idBytes[1] << 8) | (idBytes[2] << 16) | (idBytes[3] << 24);
        }

        /// <summary>
        /// Uses the first four bytes of TitleID, matching Equals, which compares only TitleID. Two
        /// titles that are equal therefore always hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            byte[] idBytes = TitleID.ToByteArray();
            return idBytes[0] | (idBytes[1] << 8) | (idBytes[2] << 16) | (idBytes[3] << 24);
        }

        #region Copy Constructors

        /// <summary>
        /// Create a default Title
        /// </summary>
        public ZuTitle()
        {
            FadeInFrameCount = 20;
            FadeOutFrameCount = 20;
        }

        public ZuTitle(Zu3DProject projectRef)
        {
            pRef = projectRef;
            FadeInFrameCount = 20;
            FadeOutFrameCount = 20;
        }

        /// <summary>
        /// A private constructor used by the <see cref="CreateCopy"/> method that creates a deep copy of the <see cref="ZuTitle"/>
        /// </summary>
        /// <param name="titleToCopy">The <see cref="ZuTitle"/> to be copied</param>
        /// <param name="copyMode">Indicates whether or not this is a true clone or simply a new title created as a copy of another.</param>
        private ZuTitle(ZuTitle titleToCopy, TitleCopyMode copyMode)
        {
            pRef = titleToCopy.projectReference;
            associatedClipID = titleToCopy.associatedClipID;
            // Fade information is copied before Duration is set, so the Duration setter can trim
            // the copied fades against the copied length.
            CopyFadeInformation(titleToCopy);
            Duration = titleToCopy.duration;
            startFrame = titleToCopy.startFrame;
            EntranceEffect = titleToCopy.EntranceEffect;
            ExitEffect = titleToCopy.ExitEffect;
            EntranceZoomCenterPoint = titleToCopy.EntranceZoomCenterPoint;
            ExitZoomCenterPoint = titleToCopy.ExitZoomCenterPoint;
            // The copy is repeated so the final fade counts and settings match the source exactly,
            // replacing any trimming the Duration setter did above.
            CopyFadeInformation(titleToCopy);
            Selected = titleToCopy.Selected;
            foreach (TitleTextBox xtb in titleToCopy.TextBoxes)
            {
                TextBoxes.Add(new TitleTextBox(xtb));
            }
            
            // A new copy gets a fresh TitleID, so Equals and GetHashCode treat it as a different
            // title. A clone keeps the source TitleID and so compares equal to it.
            if (copyMode == TitleCopyMode.NewTitleAsCopy)
            {
                GenerateNewID();

                // We keep the existing group ID as long as there is one. It represents which title it was copied from
                // and the other titles in its group. This way the user can select a title, go to timeline,
                // select copy until the end of titles, then select them all and affect change together.
                if (titleToCopy.exTimelineObjectGroupID == Guid.Empty)
                {
                    exTimelineObjectGroupID = titleToCopy.TimelineObjectGroupID;
                }
                else
                {
                    exTimelineObjectGroupID = titleToCopy.exTimelineObjectGroupID;
                }
            }
            else
            {
                TitleID = titleToCopy.ID;
                // A clone records the group in the temporary group field rather than joining it,
                // so setting startFrame later does not move the source's group.
                tmpTimelineObjectGroupID = titleToCopy.TimelineObjectGroupID;
            }
        }
        /// <summary>
        /// A enum created to determine whether or not the clone operation is a simple copy or a clone for the purposes of stitching film segments.
        /// </summary>
        internal enum TitleCopyMode { NewTitleAsCopy, Clone };

        /// <summary>
        /// Creates an exact duplicate copy of this title, although the TitleID value will still be unique to this clone. 
        /// Used for creating a new title, etc.
        /// </summary>
        /// <returns></returns>
        public ZuTitle CreateCopy()
        {
            return new ZuTitle(this, TitleCopyMode.NewTitleAsCopy);
        }

        /// <summary>
        /// Creates a specific clever clone of the title for stitching together the individual film segments
        /// </summary>
        /// <returns></returns>
        public ZuTitle CreateClone()
        {
            return new ZuTitle(this, TitleCopyMode.Clone);
        }

        #endregion

        /// <summary>
        /// Compares this title to another object by start frame. Throws if the object is not a title.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // Orders titles by start frame. Ties compare equal, so sorting may leave tied titles
            // in any order.
            if (obj is ZuTitle)
            {
                var temp = (ZuTitle)obj;
                return StartFrameIndex.CompareTo(temp.StartFrameIndex);
            }
            else
            {
                throw new ArgumentException("Object is not a Title");
            }
        }
        #endregion

        /// <summary>
        /// Inflate with a negative value shrinks every side. For example, a 40x40 grab rect with an
        /// inset of 8 becomes 24x24, centred on the same point.
        /// </summary>
        private RectangleF insetRect(RectangleF r, double inset)
        {
            RectangleF tmpRect = r;
            tmpRect.Inflate(-inset, -inset);

            return tmpRect;
        }


        #region Drawing Functions
        /// <summary>
        /// This function recalculates the Title Image and Transition Effects/Image every time it is called
        /// </summary>
        /// <param name="showEditingControls">flip flops depending on whether the client is drawing a fore (editing UI) or a back (background rendering) Title image.</param>
        /// <param name="tickNumber">The tick value to render; -1 when editing controls are shown.</param>
        public void DrawTitleImage(BrataTiaContext g, bool showEditingControls, int tickNumber, SizeF imgSize)
        {

            // Editing mode always draws the static state, whatever tick is passed in.
            if (showEditingControls)
                tickNumber = -1;

            SetScale((int)imgSize.Width);
            g.EnableHighQuality();
            // Unselected boxes are drawn first, so selected ones paint over them.
            foreach (TitleTextBox xtb in _textBoxes)
            {
                if (xtb.Selected) continue;

                g.SaveState();
                g.RotateTransform(roateAngleRad);

                DrawTextBox(g, xtb, showEditingControls, tickNumber);

                // Selected boxes were skipped above, so this condition only depends on
                // showEditingControls.
                if (!xtb.Selected & showEditingControls)
                {
                    using (ZuColor color = ZuColor.FromARGB(0x28, ZuColor.Blue))
                    {
                        // Sideways-scrolling boxes show a single-line outline, because their text
                        // runs as one line wider than the box.
                        if (xtb.ScrollDirection == TitleTextBox.ScrollMode.Left ||
                            xtb.ScrollDirection == TitleTextBox.ScrollMode.Right)
                        {
                            g.StrokeRectangle(color, 1, new RectangleF(xtb.Rect.X, xtb.Rect.Y, xtb.Width,
                                xtb.FontLineHeight + 4));
                        }
                        else
                        {
                            g.StrokeRectangle(color, 1, xtb.Rect);
                        }
                    }

                    if (ShowResizeHandles)
                    {
                        using (ZuColor color = ZuColor.FromARGB(0x28, ZuColor.Blue))
                        {
                            int inset = 8;
                            g.FillCircle(color, insetRect(xtb.TLGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.TRGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.BLGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.BRGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.LeftGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.RightGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.TopGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.BottomGrabRect, inset));
                        }
                    }
                }

                g.RestoreState();
            }

            foreach (TitleTextBox xtb in _textBoxes)
            {
                if (!xtb.Selected) continue;

                g.SaveState();

                // See http://www.raywenderlich.com/zh-hans/19088/how-to-rotate-a-draggable-object-with-uigesturerecognizers
                g.RotateTransform(roateAngleRad);

                DrawTextBox(g, xtb, showEditingControls, tickNumber);

                g.RestoreState();
            }

            // Red outlines and handles for the selected boxes are drawn last, so they sit above
            // all text.
            if (showEditingControls)
            {
                foreach (TitleTextBox xtb in _textBoxes)
                {
                    if (!xtb.Selected) continue;
                    g.SaveState();
                    g.RotateTransform(roateAngleRad);

                    ZuColor c;
                    if (ShowResizeHandles == true) c = ZuColor.FromARGB(0xFF, ZuColor.Red);
                    else c = ZuColor.FromARGB(0x78, ZuColor.Red);
                    g.StrokeRectangle(c, 1, xtb.Rect);
                    // The color is created outside a using block, so it is disposed by hand here.
                    c.Dispose();

                    if (ShowResizeHandles)
                    {
                        using (ZuColor color = ZuColor.FromARGB(0xB4, ZuColor.Red))
                        {
                            int inset = 4;
                            g.FillCircle(color, insetRect(xtb.TLGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.TRGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.BLGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.BRGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.LeftGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.RightGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.TopGrabRect, inset));
                            g.FillCircle(color, insetRect(xtb.BottomGrabRect, inset));
                        }
                    }
                    g.RestoreState();
                }
            }
        }


        private void DrawTextBox(BrataTiaContext g, TitleTextBox tb, bool fromEditingScreen, int tickNumber)
        {
            if (!fromEditingScreen)
                tb.CurrentTick = tickNumber;
            else
                tb.CurrentTick = -1;

            CachedGraphics textBoxImg;
            // Scrolling boxes rebuild their image for this tick. Others reuse the box's cached
            // image.
            if (tb.ScrollDirection != TitleTextBox.ScrollMode.None)
            {
                textBoxImg = tb.ReCreateTextboxImage(tickNumber, true);
            }
            else
            {
                textBoxImg = tb.TextBoxImg;
            }

            CachedGraphics dropShadowimg;
            // The effect is baked into a new image so it can be drawn like any other image.
            if ((tb.DropShadow || tb.OuterGlow) && textBoxImg != null)
            {
                var dg = BrataTiaContext.ForImage((int)textBoxImg.RetinaWidth, (int)textBoxImg.RetinaHeight);
                dg.DV.Effect = tb.GetWindowsEffect();
                dg.DrawDrawingGroup((DrawingGroup)textBoxImg);
                dropShadowimg = (CachedGraphics)dg.UnderLyingImage;
            }
            else
            {
                dropShadowimg = textBoxImg;
            }

            // Nothing is drawn for an empty or invalid image, and the speech bubble is skipped as
            // well.
            if (dropShadowimg == null || !dropShadowimg.isValid) return;

            RectangleF searchBounds = tb.Rect;
            searchBounds.Inflate(2, 2);

            if (tb.SpeechBubble != null)
            {
                // multiply by 2 of the speech bubble length if the size of the image speechbubble rotated by 45 degrees
                double newBubbleSize = Math.Sqrt(2);
                double newBubbleWidth = searchBounds.Width * newBubbleSize;
                double newBubbleheigth = searchBounds.Height * newBubbleSize;
                //Subtracting the increased size form the old one to centralize new size of the bubble image
                int newX = (int)(searchBounds.X - ((newBubbleWidth - searchBounds.Width) / 2.0));
                int newY = (int)(searchBounds.Y - ((newBubbleheigth - searchBounds.Height) / 2.0));
                RectangleF newBound = new RectangleF(newX, newY, (int)newBubbleWidth, (int)newBubbleheigth);

                if (tb.SpeechBubble.ShadowSize > 0)
                {
                    DropShadowEffect myDropShadowEffect = new DropShadowEffect();
                    myDropShadowEffect.ShadowDepth = tb.SpeechBubble.ShadowSize * tb.CurrentScaledValue;
                    // The shadowed bubble is rendered on a separate full-surface image, then drawn
                    // at (0, 0). Its own coordinates therefore match the bounds on g.
                    BrataTiaContext speechBubbleGraphicsContex = BrataTiaContext.ForImage((int)g.VisibleRect.Width, (int)g.VisibleRect.Height);
                    tb.SpeechBubble.DrawScaledImage(speechBubbleGraphicsContex, newBound, tb.CurrentScaledValue, true);
                    BrataTiaContext speecbubleShadowImageContext = BrataTiaContext.ForImage((int)g.VisibleRect.Width, (int)g.VisibleRect.Height);
                    speecbubleShadowImageContext.DV.Effect = myDropShadowEffect;
                    speecbubleShadowImageContext.DrawDrawingGroup((DrawingGroup)speechBubbleGraphicsContex.cachedGraphics);
                    g.DrawImage((CachedGraphics)speecbubleShadowImageContext.UnderLyingImage,
                        new RectangleF(0, 0, (int)g.VisibleRect.Width, (int)g.VisibleRect.Height), true);
                    speechBubbleGraphicsContex.Dispose();
                }
                else
                {
                    tb.SpeechBubble.DrawScaledImage(g, newBound, tb.CurrentScaledValue, true);
                }
            }
            // A box being edited draws only its bubble, not its text.
            if (!tb.Editing)
            {
                if (tb.ScrollDirection != TitleTextBox.ScrollMode.Left && tb.ScrollDirection != TitleTextBox.ScrollMode.Right)
                {
                    g.SaveState();
                    g.SetClip(new RectangleF(searchBounds.X, searchBounds.Y, searchBounds.Width, searchBounds.Height));
                    double y = searchBounds.Y;

                    //Using this as the ZuTitle and ZuTitleTextBox are depending on a tickNumber for rendering preview while they are
                    // are calculating scroll speed as a pixel value. In the future the scroll speed should be worked on in terms of 
                    // time scale.
                    if (!fromEditingScreen && tickNumber != -1)
                    {
                        if (tb.ScrollDirection == TitleTextBox.ScrollMode.Up)
                        {
                            // Whole pixels per tick, rounded up. For example, speed 1.5 at scale 1
                            // moves 2 px per tick, so tick 10 moves up 20 px.
                            y -= (tickNumber * (int)Math.Ceiling(tb.ScrollSpeed * tb.CurrentScaledValue));
                        }
                        else if (tb.ScrollDirection == TitleTextBox.ScrollMode.Down)
                        {
                            // Down-scrolling starts one full text height above the box, then moves
                            // down by the same whole-pixel step each tick.
                            y += (tickNumber * (int)Math.Ceiling(tb.ScrollSpeed * tb.CurrentScaledValue) - (tb.FontLineHeight * tb.TextLines.Count));
                        }
                    }
                    if (tb.ScrollDirection == TitleTextBox.ScrollMode.None)
                    {
                        // Static text shorter than the box is centred vertically. Taller text
                        // stays top-aligned and is clipped.
                        if (searchBounds.Height - dropShadowimg.RetinaHeight > 0)
                        {
                            y = searchBounds.Y + ((searchBounds.Height - dropShadowimg.RetinaHeight) / 2);
                        }
                    }

                    // The text is always centred horizontally, and may overflow both sides equally
                    // before clipping.
                    var x = searchBounds.X + ((searchBounds.Width - dropShadowimg.RetinaWidth) / 2.0); 
                    g.DrawImage(dropShadowimg, new RectangleF((int)x, (int)y, dropShadowimg.RetinaWidth, dropShadowimg.RetinaHeight), true);
                    
                    g.RestoreState();
                }
                #region Scrolling control
                else
                {
                    g.SaveState();
                    // Empty sideways-scrolling text draws nothing.
                    if (tb.TextLines.Count > 0)
                    {
                        g.SetClip(new RectangleF(searchBounds.X, searchBounds.Y, searchBounds.Width, searchBounds.Height));
                        if (!fromEditingScreen)
                        {
                            tb.CurrentTick = tickNumber;
                        }
                        else
                        {
                            tb.CurrentTick = -1;
                        }
                        double y = searchBounds.Y;
                        double x = searchBounds.X;
                        if (!fromEditingScreen && tickNumber != -1)
                        {
                            if (tb.ScrollDirection == TitleTextBox.ScrollMode.Left)
                            {
                                // Sideways scrolling starts at the box's left edge and moves by a
                                // whole number of pixels per tick, like vertical scrolling.
                                x -= tickNumber * (int)Math.Ceiling(tb.ScrollSpeed * tb.CurrentScaledValue); 
                            }

                            if (tb.ScrollDirection == TitleTextBox.ScrollMode.Right)
                            {
                                x += tickNumber * (int)Math.Ceiling(tb.ScrollSpeed * tb.CurrentScaledValue);
                            }    
                        }                       
                        g.DrawImage(dropShadowimg, new RectangleF((int)x, (int)y, dropShadowimg.RetinaWidth, dropShadowimg.RetinaHeight), true);
                    }
                    g.RestoreState();
                }
                #endregion
            }           
        }

        /// <summary>
        /// Determines the matrix that should be used at a specific frame of the Title.
        /// </summary>
        /// <param name="tickVal">The frame of the Title to retrieve the matrix of the image at.</param>
        /// <param name="outputSize">The <see cref="BrataTia.Size"/> that the image needs to be rendered at.</param>
        /// <param name="alpha">The alpha value that should be used at the given frame when fading.</param>
        /// <returns>A <see cref="BrataTia.ZuMatrix"/> representing all the effects that should be present at the given frame.</returns>
        public ZuMatrix GetEffectMatrixAtTick(int tickVal, SizeF outputSize, out double alpha)
        {
            var mtx = new ZuMatrix();// CGAffineTransformIdentity;
            alpha = 1.0;

            // tickVal counts from the title's own first frame, not the film frame. Entrance takes
            // priority, so if the two ranges overlap, only the entrance effect is applied at those
            // ticks.
            if (EntranceEffect != TitleEffects.None && tickVal < FadeInFrameCount)
            {
                var centerLoc = entranceZoomCenterPoint;
                switch (EntranceEffect)
                {
                    case TitleEffects.Fade:
                        alpha = GetTitleAlpha(tickVal, true);
                        break;
                    case TitleEffects.ZoomIn:
                        mtx = GetZoomTitleMatrix(tickVal, outputSize, true, TitleEffectDirection.In,
                            centerLoc);
                        break;
                    case TitleEffects.ZoomOut:
                        mtx = GetZoomTitleMatrix(tickVal, outputSize, false, TitleEffectDirection.In,
                            centerLoc);
                        break;
                    case TitleEffects.SpinIn:
                        mtx = GetSpinTitleMatrix(tickVal, outputSize, true, TitleEffectDirection.In,
                            centerLoc);
                        break;
                    case TitleEffects.SpinOut:
                        mtx = GetSpinTitleMatrix(tickVal, outputSize, false, TitleEffectDirection.In,
                            centerLoc);
                        break;
                    // Every remaining effect is a slide, handled by GetSlideTitleMatrix.
                    default:
                        mtx = GetSlideTitleMatrix(tickVal, outputSize, true);
                        break;
                }

            }
            else if (ExitEffect != TitleEffects.None && tickVal > Duration - FadeOutFrameCount)
            {
                var centerLoc = exitZoomCenterPoint;
                switch (ExitEffect)
                {
                    case TitleEffects.Fade:
                        alpha = GetTitleAlpha(tickVal, false);
                        break;
                    case TitleEffects.ZoomIn:
                        mtx = GetZoomTitleMatrix(tickVal, outputSize, false, TitleEffectDirection.Out,
                            centerLoc);
                        break;
                    case TitleEffects.ZoomOut:
                        mtx = GetZoomTitleMatrix(tickVal, outputSize, true, TitleEffectDirection.Out,
                            centerLoc);
                        break;
                    case TitleEffects.SpinOut:
                        mtx = GetSpinTitleMatrix(tickVal, outputSize, true, TitleEffectDirection.Out,
                            centerLoc);
                        break;
                    case TitleEffects.SpinIn:
                        mtx = GetSpinTitleMatrix(tickVal, outputSize, false, TitleEffectDirection.Out,
                            centerLoc);
                        break;
                    default:
                        mtx = GetSlideTitleMatrix(tickVal, outputSize, false);
                        break;
                }

            }

            return mtx;
        }

        /// <summary>
        /// Draws the complete Title image with effects at the specified frame.
        /// </summary>
        /// <param name="outputSize">The size that the Title image needs to be rendered as.</param>
        /// <param name="tickVal">The frame of the Title to retrieve the matrix of the image at.</param>
        /// <param name="drawingEditingConrols">Flips to true when the user is trying to edit the Title, causing the editing controls to draw.</param>
        /// <param name="Yflipped">Flips to true when the Title will be rendered onto a Y flipped surface. Normally this will be true when video does not need to be exported.</param>
        /// <returns>A <see cref="CachedGraphics"/> representing the Title image with effects at the requested size.</returns>
        public CachedGraphics GetTitleImage(SizeF outputSize, int tickVal, bool drawingEditingConrols, bool Yflipped)
        {
            // Despite its name, isValid set to true means the cached image must be redrawn.
            bool isValid = false;
            if (cachedTitleDrawing == null || !cachedTitleDrawing.isValid)
                isValid = true;
            else if (cachedTitleSize != (Size)outputSize)
                isValid = true;
            else
            {
                // A frame inside the entrance range, or the move out of it, changes the image and
                // forces a redraw. The lastTickVal check lets a repeated request for the same tick
                // reuse the cache.
                if (EntranceEffect != TitleEffects.None
                    && (tickVal < FadeInFrameCount || lastTickVal < FadeInFrameCount)
                    && lastTickVal != tickVal)
                {
                    isValid = true;
                }
                else if (ExitEffect != TitleEffects.None
                    && (tickVal > (Duration - FadeOutFrameCount) || lastTickVal > (Duration - FadeOutFrameCount))
                    && lastTickVal != tickVal)
                {
                    isValid = true;
                }
                else if (UsesTypeOut || UsesScrolling)
                    isValid = true;
            }

            // The tick is recorded even when the cache is reused, so the next call can detect
            // leaving an effect range.
            lastTickVal = tickVal;

            if (isValid)
            {
                // Returns null only when both sides are under 2 pixels. A 1x500 request is still
                // drawn.
                if (outputSize.Width < 2 && outputSize.Height < 2) return null;
                cachedTitleSize = (Size)outputSize;

                SetScale((int)outputSize.Width);
                var g = BrataTiaContext.ForImage((int)outputSize.Width, (int)outputSize.Height, Zu3DProject.RetinaScale);

                // Now when rendered onto our canvas, it will be the desired size
                g.ScaleTransform(Zu3DProject.RetinaScale, Zu3DProject.RetinaScale);

                g.EnableHighQuality();
                if (Yflipped)
                {
                    // The translate comes first so that the flip maps y = 0 to the bottom edge: y
                    // becomes outputSize.Height - y.
                    g.TranslateTransform(0, outputSize.Height);
                    g.ScaleTransform(1, -1);
                }

                // Do the appropriate transformations on the image before rendering.
                double alpha = 1.0;
                var mtx = GetEffectMatrixAtTick(tickVal, outputSize, out alpha);
                // Transparency is only switched on for a partial fade. Full opacity skips it.
                if (alpha != 1.0)
                    g.TurnOnTransparency(alpha);
                // The effect matrix applies to the whole title, so zoom, spin and slide move every
                // text box together.
                g.ApplyMatrix(mtx);
                DrawTitleImage(g, drawingEditingConrols, tickVal, new SizeF((int)outputSize.Width, (int)outputSize.Height));

                // Do cleanup of saved images
                if (cachedTitleDrawing != null)
                {
                    cachedTitleDrawing = null;
                }
                cachedTitleDrawing = g.cachedGraphics;
                g.Dispose();
            }

            return cachedTitleDrawing;
        }

        public void ClearCachedImage()
        {
            if (cachedTitleDrawing != null)
            {
                cachedTitleDrawing = null;
            }
        }

        #region Graphical grab rects


        internal void UpdateTitleEntranceLength(int filmFrmIndex)
        {
            // Sets the entrance length to the frames from the title start up to a film frame, and
            // never below zero.
            fadeInFrameCount = filmFrmIndex - StartFrameIndex;
            if (fadeInFrameCount < 0)
                fadeInFrameCount = 0;
        }
        internal void UpdateTitleExitLength(int filmFrmIndex)
        {
            // Sets the exit length to the frames from a film frame to the title end, and never
            // below zero.
            fadeOutFrameCount = EndFrameIndx - filmFrmIndex;
            if (fadeOutFrameCount < 0)
                fadeOutFrameCount = 0;
        }

        internal void DrawGrabHandles(BrataTiaContext g, double topOfTrack, double height)
        {
            // Start grab rect
            GrabArrowDirection dir = GrabArrowDirection.Right;
            // A title of one frame or less shows arrows on each handle that only point outward,
            // since it cannot get shorter.
            if (LengthInFrames > 1)
                dir = GrabArrowDirection.Both;
            else if (LengthInFrames <= 1)
                dir = GrabArrowDirection.Right;
            base.DrawGrabRect(g, topOfTrack, height, TimelineObjectEnd.Left, dir);

            // End grab rect
            GrabArrowDirection dir2 = GrabArrowDirection.Right;
            if (LengthInFrames > 1)
                dir2 = GrabArrowDirection.Both;
            else if (LengthInFrames <= 1)
                dir2 = GrabArrowDirection.Left;
            base.DrawGrabRect(g, topOfTrack, height, TimelineObjectEnd.Right, dir2);
            DrawFadeGrabRects(g, topOfTrack, height);
        }
        #endregion

        /// <summary>
        /// Determines the alpha that should be used at a specific frame of the Title.
        /// </summary>
        /// <param name="tickVal">The frame of the Title to retrieve the matrix of the image at.</param>
        /// <param name="In">Indicates whether or not the Title is fading in.</param>
        /// <returns>A value between 0.0 and 1.0</returns>
        private double GetTitleAlpha(int tickVal, bool In)
        {
            double alpha = 1.0;
            if (In == true)
            {
                // Rises linearly from 0 at tick 0. For example, with 20 entrance frames, tick 10
                // gives 0.5.
                alpha = (1.0f / FadeInFrameCount) * tickVal;
            }
            else
            {
                // Reaches 0 on the last tick. For example, with Duration 48 and 20 exit frames,
                // tick 47 gives 0 and tick 38 gives 9/20 = 0.45.
                alpha = (1.0f / FadeOutFrameCount) * (Duration - tickVal - 1);
            }

            // The result is clamped to the range 0 to 1, whatever the tick.
            if (alpha > 1.0) alpha = 1.0;
            if (alpha < 0.0) alpha = 0.0;

            return alpha;
        }

        /// <summary>
        /// Determines the matrix needed to show the zoom effect at a specific frame of the Title.
        /// </summary>
        /// <param name="tickVal">The frame of the Title to retrieve the matrix of the image at.</param>
        /// <param name="outputSize">The <see cref="BrataTia.Size"/> that the image has been rendered at.</param>
        /// <param name="startSmall">Indicates whether or not the zoom will start small and grow to the final size (TRUE), or start large and shrink to the final size (FALSE)</param>
        /// <param name="direction">Used to differentiate in and out effects in the cases of overlap. Ex. if (StartFrame + FadeInFrameCount > EndFrameIndx - FadeOutFrameCount).</param>
        /// <param name="centerLoc">The point from which the zoom should emanate.</param>
        /// <returns>A ZuMatrix representing all the effects that should be present at the given frame.</returns>
        public ZuMatrix GetZoomTitleMatrix(int tickVal, SizeF outputSize, bool startSmall, TitleEffectDirection direction, PointF centerLoc)
        {
            int tempNumFrms;

            if (direction == TitleEffectDirection.In)
            {
                tempNumFrms = FadeInFrameCount;
            }
            else
            {
                tempNumFrms = FadeOutFrameCount;
                // For exits the tick counts down from the end, so the exit plays the entrance in
                // reverse. For example, with Duration 48, tick 40 becomes 8.
                tickVal = Duration - tickVal;
            }

            // scaling matrix 
            double scaleFactor = 1.0;
            if (startSmall == true)
            {
                // Grows from 0 to 1 over the effect. For example, tick 5 of 20 gives 0.25.
                scaleFactor = (double)tickVal / tempNumFrms;
            }
            else
            {
                // Shrinks from 4x down to 1x. For example, tick 0 gives 4.0 and tick 10 of 20
                // gives 2.5.
                scaleFactor = 1.0 + ((1 - ((double)tickVal / tempNumFrms)) * 3.0);

                // When starting large, the centre is mirrored, so the magnified image pulls in
                // toward the chosen point. For example, (0.2, 0.3) becomes (0.8, 0.7).
                centerLoc.X = 1.0 - centerLoc.X;
                centerLoc.Y = 1.0 - centerLoc.Y;
            }
            ZuMatrix mtx = new ZuMatrix(); // CGAffineTransformIdentity;
            // The chosen point is moved to the origin before scaling and back afterwards, so it
            // stays fixed on screen. Centre values are fractions of the output size.
            mtx.Translate(-(outputSize.Width * centerLoc.X), -(outputSize.Height * centerLoc.Y)); // Make it zoom from center
            mtx.Scale(scaleFactor, scaleFactor);
            mtx.Translate((outputSize.Width * centerLoc.X), (outputSize.Height * centerLoc.Y));  // the move it back again on complete
            return mtx;
        }

        /// <summary>
        /// Determines the matrix needed to show the spin effect at a specific frame of the Title.
        /// </summary>
        /// <param name="tickVal">The frame of the Title to retrieve the matrix of the image at.</param>
        /// <param name="outputSize">The <see cref="BrataTia.Size"/> that the image has been rendered at.</param>
        /// <param name="startSmall">Indicates whether or not the spin will start small and grow to the final size (TRUE), or start large and shrink to the final size (FALSE)</param>
        /// <param name="direction">Used to differentiate in and out effects in the cases of overlap. Ex. if (StartFrame + FadeInFrameCount > EndFrameIndx - FadeOutFrameCount).</param>
        /// <param name="centerLoc">The point from which the spin should emanate.</param>
        /// <returns>A ZuMatrix representing all the effects that should be present at the given frame.</returns>
        public ZuMatrix GetSpinTitleMatrix(int tickVal, SizeF outputSize, bool StartSmall, TitleEffectDirection direction, PointF centerLoc)
        {
            ZuMatrix mtx = new ZuMatrix();
            int tempNumFrms;
            if (direction == TitleEffectDirection.In)
            {
                tempNumFrms = FadeInFrameCount;
            }
            else
            {
                tempNumFrms = FadeOutFrameCount;
                tickVal = Duration - tickVal;
            }
            double scaleFactor = 1;
            //scaling
            if (StartSmall == true)
            {
                scaleFactor = (double)tickVal / tempNumFrms;
            }
            else
            {
                scaleFactor = 1.0 + ((1 - ((double)tickVal / tempNumFrms)) * 3.0);
            }

            //rotating
            double rotateAngle;
            // Both branches use the same angle, so startSmall only changes the scale.
            if (StartSmall == true)
            {
                // Starts upside down at π and turns a further 3π by tick n - 1, ending at 4π,
                // which is upright. For example, with 20 frames, tick 19 gives π + 3π.
                rotateAngle = Math.PI + (3 * Math.PI / (tempNumFrms - 1)) * tickVal;
            }
            else
            {
                rotateAngle = Math.PI + (3 * Math.PI / (tempNumFrms - 1)) * tickVal;
            }

            mtx.Translate(-(outputSize.Width * centerLoc.X), -(outputSize.Height * centerLoc.Y));
            mtx.Scale(scaleFactor, scaleFactor);
            // Rotation is applied after scaling and before the translate back, so both the spin
            // and the zoom happen around the centre point.
            mtx.Rotate(rotateAngle);
            mtx.Translate((outputSize.Width * centerLoc.X), (outputSize.Height * centerLoc.Y));
            return mtx;
        }

        /// <summary>
        /// Determines the matrix needed to show the slide effect at a specific frame of the Title.
        /// </summary>
        /// <param name="tickVal">The frame of the Title to retrieve the matrix of the image at.</param>
        /// <param name="outputSize">The <see cref="BrataTia.Size"/> that the image has been rendered at.</param>
        /// <param name="In">Indicates whether or not the slide is bringing the Title onto the screen (TRUE) or pushing it off (FALSE)</param>
        /// <returns>A ZuMatrix representing all the effects that should be present at the given frame.</returns>
        private ZuMatrix GetSlideTitleMatrix(int tickVal, SizeF OutputSize, bool In)
        {
            ZuMatrix mtx = new ZuMatrix();
            double xOffset = 0.0;
            double yOffset = 0.0;

            if (In)
            {
                // Divides by one less than the frame count, so the slide lands exactly at offset 0
                // on the last entrance tick. For example, with 20 frames, a SlideLeft at tick 0
                // starts a full width (690) to the right, and at tick 19 it is at 0.
                int tempNumFrms = FadeInFrameCount - 1;
                int tempTick = tickVal;
                switch (EntranceEffect)
                {
                    case TitleEffects.SlideUpLeft:
                        // Start bottom right to top left
                        yOffset = OutputSize.Height - ((OutputSize.Height / tempNumFrms) * tempTick);
                        xOffset = OutputSize.Width - ((OutputSize.Width / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideDownLeft:
                        yOffset = ((OutputSize.Height / tempNumFrms) * tempTick) - OutputSize.Height;
                        xOffset = OutputSize.Width - ((OutputSize.Width / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideLeft:
                        xOffset = OutputSize.Width - ((OutputSize.Width / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideUpRight:
                        yOffset = OutputSize.Height - ((OutputSize.Height / tempNumFrms) * tempTick);
                        xOffset = ((OutputSize.Width / tempNumFrms) * tempTick) - OutputSize.Width;
                        break;
                    case TitleEffects.SlideDownRight:
                        yOffset = ((OutputSize.Height / tempNumFrms) * tempTick) - OutputSize.Height;
                        xOffset = ((OutputSize.Width / tempNumFrms) * tempTick) - OutputSize.Width;
                        break;
                    case TitleEffects.SlideRight:
                        xOffset = ((OutputSize.Width / tempNumFrms) * tempTick) - OutputSize.Width;
                        break;
                    case TitleEffects.SlideUp:
                        yOffset = OutputSize.Height - ((OutputSize.Height / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideDown:
                        yOffset = ((OutputSize.Height / tempNumFrms) * tempTick) - OutputSize.Height;
                        break;
                }
            }
            else
            {
                int tempNumFrms = FadeOutFrameCount;
                // Counts down so that the last tick of the title (Duration - 1) gives 0. The
                // offset then grows toward the opposite side to the entrance with the same name.
                int tempTick = this.Duration - tickVal - 1;

                switch (ExitEffect)
                {
                    case TitleEffects.SlideUpLeft:
                        yOffset = ((OutputSize.Height / tempNumFrms) * tempTick) - OutputSize.Height;
                        xOffset = ((OutputSize.Width / tempNumFrms) * tempTick) - OutputSize.Width;
                        break;
                    case TitleEffects.SlideDownLeft:
                        yOffset = OutputSize.Height - ((OutputSize.Height / tempNumFrms) * tempTick);
                        xOffset = ((OutputSize.Width / tempNumFrms) * tempTick) - OutputSize.Width;
                        break;
                    case TitleEffects.SlideLeft:
                        xOffset = ((OutputSize.Width / tempNumFrms) * tempTick) - OutputSize.Width;
                        break;
                    case TitleEffects.SlideUpRight:
                        yOffset = ((OutputSize.Height / tempNumFrms) * tempTick) - OutputSize.Height;
                        xOffset = OutputSize.Width - ((OutputSize.Width / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideDownRight:
                        yOffset = OutputSize.Height - ((OutputSize.Height / tempNumFrms) * tempTick);
                        xOffset = OutputSize.Width - ((OutputSize.Width / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideRight:
                        xOffset = OutputSize.Width - ((OutputSize.Width / tempNumFrms) * tempTick);
                        break;
                    case TitleEffects.SlideUp:
                        yOffset = ((OutputSize.Height / tempNumFrms) * tempTick) - OutputSize.Height;
                        break;
                    case TitleEffects.SlideDown:
                        yOffset = OutputSize.Height - ((OutputSize.Height / tempNumFrms) * tempTick);
                        break;
                }
            }

            // The offsets are whole output sizes at the extremes, so the title starts or ends
            // fully off-screen.
            mtx.Translate(xOffset, yOffset);
            return mtx;
        }
        #endregion

        public bool UsesTypeOut
        {
            get
            {

                foreach (var tb in _textBoxes)
                {
                    if (tb.TypeOut) return true;
                }

                return false;
            }
        }

        public bool UsesScrolling
        {
            get
            {
                foreach (var tb in _textBoxes)
                {
                    if (tb.ScrollDirection != TitleTextBox.ScrollMode.None) return true;
                }

                return false;
            }
        }

        public void DeSelectTextBoxes()
        {
            foreach (var tb in _textBoxes)
            {
                tb.Selected = false;
            }
        }
        public void SetScale(int FrameWidth)
        {
            curFrameWidth = FrameWidth;
            // Scale is relative to a 690-pixel frame. For example, a width of 1380 gives 2.0 for
            // every text box.
            double scaleValue = (curFrameWidth / DEFAULT_FRAME_SIZE);

            foreach (var tb in _textBoxes)
            {
                tb.SetScale(scaleValue);
            }
        }
        /// <summary>
        /// Returns true if the title should appear onscreen at a given frame.
        /// </summary>
        public bool IsTitleShowingAtFrame(int Frame)
        {
            // The end is exclusive. For example, start 10 with Duration 5 shows on frames 10 to
            // 14.
            if (Frame >= StartFrameIndex && Frame < (StartFrameIndex + Duration))
                return true;
            else
                return false;
        }


        public void UpdateAllTextLines()
        {
            foreach (var item in _textBoxes)
            {
                item.UpdateTextLines();
            }
        }

        public void Dispose()
        {

        }

        public void GenerateNewID()
        {
            TitleID = Guid.NewGuid();
        }

        /// <summary>
        /// On a clash of either the whole rect or the top-left point, the rect shifts 10 right and
        /// 10 down, then is checked again against every box until nothing matches.
        /// </summary>
        public RectangleF GetUniqueRectangle(RectangleF rect)
        {
            foreach (var tb in _textBoxes)
            {
                if (tb.Rect == rect || tb.Location == rect.Location)
                {
                    rect.Offset(10, 10);
                    return GetUniqueRectangle(rect);
                }
            }
            return rect;
        }

        public RectangleF DraggingDisplayRect
        {
            get
            {
                // Inset by one pixel on the left and width, so the block sits inside the frame
                // borders. Duration is used in place of the drag length.
                return new RectangleF((projectReference.FrameLeftEdge(DraggingStartFrame)) + 1, 31,
                    (int)((Duration * projectReference.FrameWidth) - 1), projectReference.TitleTrackHeight - 1);
            }
        }

        #region Timeline Graphics

        public void DrawTitleOnTimeline(BrataTiaContext g, RectangleF VisibleArea, double topOfTrack, double height, double AnimationFrameWidth)
        {
            RectangleF thisRect = new RectangleF(AnimationFrameWidth * StartFrameIndex, topOfTrack,
                AnimationFrameWidth * LengthInFrames, height);
            // The block is cut to the visible area. A negative width means it lies wholly outside,
            // so nothing is drawn.
            double x = Math.Max(VisibleArea.Left, thisRect.Left);
            RectangleF newRect = new RectangleF(x, thisRect.Y, Math.Min(thisRect.Right, VisibleArea.Right) - x,
                thisRect.Height);
            if (newRect.Width < 0)
                return;
            if (!Selected)
            {
                using (var col = ZuColor.FromARGB(0x96, 0x90, 0, 0xFF))
                   g.FillRectangle(col , newRect);

            }
            else
                g.FillRectangle(ZuColor.Yellow, newRect);

            
            ZuColor borderColor;
            if (!Selected)
                borderColor = ZuColor.DarkBlue;
            else
                borderColor = ZuColor.Red;
            // An edge line is drawn only when the real end of the block is visible, not where
            // clipping cut it.
            if (thisRect.Left >= VisibleArea.Left)
            {
                g.DrawLine(borderColor, 1, new PointF(newRect.Left, newRect.Top), new PointF(newRect.Left, newRect.Bottom));
            }
            if (thisRect.Right <= VisibleArea.Right)
            {
                g.DrawLine(borderColor, 1, new PointF(newRect.Right, newRect.Top), new PointF(newRect.Right, newRect.Bottom));
            }

            // Only the first text box's text labels the block, flattened to one line and clipped
            // to the full block.
            if (_textBoxes.Count > 0)
            {
                TitleTextBox curTB = _textBoxes[0];
                g.SaveState();
                g.SetClip(thisRect);
                var titleFont = ZuFont.WithFontFamilyName("Arial", 14);
                string toDraw = curTB.Text.Replace(Environment.NewLine, " ");
                if (!Selected)
                    g.DrawString(toDraw, titleFont, ZuColor.White, new RectangleF(thisRect.Left, thisRect.Top + 2, thisRect.Width, thisRect.Height - 4), HorizontalAlignment.Left);
                else
                    g.DrawString(toDraw, titleFont, ZuColor.Black, new RectangleF(thisRect.Left, thisRect.Top + 2, thisRect.Width, thisRect.Height - 4), HorizontalAlignment.Left);
                g.RestoreState();
            }
        }

        // This is only used when editing a title. It creates a blank dummy title for the duration with a cursor at the currently viewed frame
        public void DrawDummyTitleOnTimeline(BrataTiaContext g, RectangleF VisibleArea, int curTick, double topOfTrack, double height, double AnimationFrameWidth)
        {
            // The block always starts at x = 0, because it stands alone for the title being
            // edited.
            RectangleF thisRect = new RectangleF(0, topOfTrack,
                AnimationFrameWidth * LengthInFrames, height);
            double x = Math.Max(VisibleArea.Left, thisRect.Left);
            RectangleF newRect = new RectangleF(x, thisRect.Y, Math.Min(thisRect.Right, VisibleArea.Right) - x,
                thisRect.Height);
            if (newRect.Width < 0)
                return;
            if (!Selected)
            {
                using (var col = ZuColor.FromARGB(0x96, 0x90, 0, 0xFF))
                    g.FillRectangle(col, newRect);

            }
            else
                g.FillRectangle(ZuColor.Yellow, newRect);


            ZuColor borderColor;
            if (!Selected)
                borderColor = ZuColor.DarkBlue;
            else
                borderColor = ZuColor.Red;
            if (thisRect.Left >= VisibleArea.Left)
            {
                g.DrawLine(borderColor, 1, new PointF(newRect.Left, newRect.Top), new PointF(newRect.Left, newRect.Bottom));
            }
            if (thisRect.Right <= VisibleArea.Right)
            {
                g.DrawLine(borderColor, 1, new PointF(newRect.Right, newRect.Top), new PointF(newRect.Right, newRect.Bottom));
            }

            // The cursor sits at the left edge of the current tick's frame.
            g.DrawLine(ZuColor.Red, 2, new PointF((curTick * AnimationFrameWidth), 0), new PointF((curTick * AnimationFrameWidth), newRect.Height));
        }
        

        // This one is for a dropdown window that is tracking the cursor as the user drags the Title.
        public static void DrawFloatingTitle(BrataTiaContext g, int startFrame, int endFrame, Zu3DProject projectReference)
        {
            // The length is end minus start, so the end frame itself is not covered.
            int duration = endFrame - startFrame;
            RectangleF thisRect = new RectangleF(projectReference.FrameLeftEdge(startFrame), 30, (int)(projectReference.FrameWidth * duration), projectReference.TitleTrackHeight);

            g.StrokeRectangle(ZuColor.Red, 1, thisRect);

            using(ZuColor col = ZuColor.FromARGB(0x80, ZuColor.Yellow))
            g.FillRectangle(col, thisRect);
        }
        #endregion

        /// <summary>
        /// Loops through the title and updates the LengthInFrames of the title to be the max length required by its title blocks
        /// </summary>
        /// <returns></returns>
        public int UpdateLengthAsRequired()
        {
            // Update the length of the title if required
            int newDuration = 0;

            // The longest requirement of any text box wins.
            foreach (var tb in _textBoxes)
            {
                newDuration = Math.Max(newDuration, tb.GetRequiredLength());
            }

            // If there are no title boxes, keep the current one
            if (newDuration == 0)
            {
                newDuration = LengthInFrames;
            }
            // Otherise, the title has been changed
            else
            {
                Duration = newDuration;

                // Need to keep the fades within acceptable length
                int totalFadeLength = 0;

                if (EntranceEffect != TitleEffects.None)
                {
                    totalFadeLength += FadeInFrameCount;
                }
                if (ExitEffect != TitleEffects.None)
                {
                    totalFadeLength += FadeOutFrameCount;
                }

                // Duration is raised until every active effect fits without overlap. For example,
                // 20 + 20 frames of fades on a 30-frame need gives 40.
                if (Duration < totalFadeLength)
                {
                    Duration = totalFadeLength;
                }
            }


            return newDuration;
        }

        /// <summary>
        /// Indicates whether or not this rectangle is selected in the UI and requires some special drawing.
        /// </summary>
        public override bool Selected
        {
            get
            {
                return base.Selected;
            }

            set
            {
                base.Selected = value;
                // Selection is mirrored onto the linked video clip. The comparison skips the
                // assignment when the clip already matches.
                if (AssociatedClipID != Guid.Empty)
                {
                    var associatedClip = Zu3DProject.theProject.GetVideoClipByID(associatedClipID);
                    if (associatedClip != null && associatedClip.Selected != value)
                    {
                        associatedClip.Selected = value;
                    }
                }
            }
        }

        public bool bChopLineShowing = false;
        public int ChopLineX = 0;
        public int ChopLineFrame = 0;

        int DraggingStartFrame = 0;

        public bool BeingDragged = false;

        #region ios

        Dictionary<Guid, TextBoxImageSet> WinDisplayBoxes = new Dictionary<Guid, TextBoxImageSet>();

        /// <summary>
        /// Remove all the boxes that are created for this title. Only called when force deleting a title.
        /// </summary>
        public void ClearUIElementTextboxes()
        {
            WinDisplayBoxes.Clear();
        }

        public struct TextBoxImageSet
        {
            public System.Windows.Controls.Image TextImage;
            public System.Windows.Controls.Image SpeechBubbleImage;
            public System.Windows.Controls.Image GrabLinesImage;
        }

        /// <summary>
        /// Returns the boxes that should be added to the screen to render this title.
        /// </summary>
        public Dictionary<Guid, TextBoxImageSet> GetUIElementTexboxes(bool includeEditingControls, int titleTickIndex, SizeF outputSize)
        {
            int tickVal = titleTickIndex;

            // Only playback views use the cache. With editing controls on, everything is rebuilt
            // on every call.
            if (!includeEditingControls) // current titles should always be recalc'd to account for the redraw point swapping
            {
                bool isValid = false;
                // A cache holding fewer entries than there are text boxes means a box was added.
                if (WinDisplayBoxes == null || WinDisplayBoxes.Count < TextBoxes.Count)
                    isValid = true;
                else if (cachedTitleSize != (Size)outputSize)
                    isValid = true;
                else if (UsesTypeOut || UsesScrolling)
                    isValid = true;

                lastTickVal = tickVal;

                if (!isValid)
                    return WinDisplayBoxes;

                if (outputSize.Width < 2 && outputSize.Height < 2)
                    return null;

                cachedTitleSize = (Size) outputSize;
            }

            SetScale((int) outputSize.Width);

            // We must copy these textboxes because by the time we finish with this loop they could have been destroyed
            List<Guid> tempTitleTextBoxes = new List<Guid>();
            // Entries are gathered first and removed after, because removing from a dictionary
            // while enumerating its keys throws. Entries for boxes that are gone, or that now
            // scroll, are dropped.
            foreach (var tID in WinDisplayBoxes.Keys)
            {
                bool foundID = false;
                foreach (var tb in TextBoxes)
                    if (tID == tb.ID && tb.ScrollDirection == TitleTextBox.ScrollMode.None)
                        foundID = true;

                if (!foundID)
                    tempTitleTextBoxes.Add(tID);
            }

            foreach (var tb in tempTitleTextBoxes)
                WinDisplayBoxes.Remove(tb);

            foreach (var textbox in TextBoxes)
            {
                if (!includeEditingControls)
                    textbox.CurrentTick = tickVal;
                else
                    textbox.CurrentTick = -1;
                
                // If it does not exist, create a new one. Otherwise modify the existing one.

                TextBoxImageSet iBoxes;
                // TextBoxImageSet is a struct, so changes go to a local copy. That copy is stored
                // back into the dictionary at the end of the loop.
                bool imageExists = WinDisplayBoxes.ContainsKey(textbox.ID);
                if (!imageExists)
                {
                    iBoxes = new TextBoxImageSet();
                    iBoxes.TextImage = new System.Windows.Controls.Image();
                    iBoxes.TextImage.Stretch = System.Windows.Media.Stretch.None;
                    iBoxes.TextImage.RenderTransformOrigin = new System.Windows.Point(0, 0);
                }
                else
                {
                    iBoxes = WinDisplayBoxes[textbox.ID];
                }

                if (!textbox.Editing)
                {
                    if (textbox.DropShadow || textbox.OuterGlow)
                    {
                        iBoxes.TextImage.Effect = textbox.GetWindowsEffect();
                    }
                    else
                    {
                        iBoxes.TextImage.Effect = null; 
                    }

                    DrawingImage src = new DrawingImage((DrawingGroup)textbox.TextBoxImg);
                    src.Freeze();
                    iBoxes.TextImage.Source = new DrawingImage((DrawingGroup)textbox.TextBoxImg);
                    System.Windows.Controls.Panel.SetZIndex(iBoxes.TextImage, 15);
                    System.Windows.Controls.Canvas.SetTop(iBoxes.TextImage, (double)textbox.Top);
                    System.Windows.Controls.Canvas.SetLeft(iBoxes.TextImage, (double)textbox.Left);
                    iBoxes.TextImage.Width = textbox.Width;
                    iBoxes.TextImage.Height = src.Height;
                    iBoxes.TextImage.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    iBoxes.TextImage.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (includeEditingControls)
                {
                    if (iBoxes.GrabLinesImage == null)
                    {
                        iBoxes.GrabLinesImage = new System.Windows.Controls.Image();
                        iBoxes.GrabLinesImage.Stretch = System.Windows.Media.Stretch.None;
                        iBoxes.GrabLinesImage.Effect = new System.Windows.Media.Effects.DropShadowEffect();
                    }

                    iBoxes.GrabLinesImage.Source = new DrawingImage((DrawingGroup)textbox.GetEditingItemsImage(true));
                    iBoxes.GrabLinesImage.Visibility = System.Windows.Visibility.Visible;
                    System.Windows.Controls.Panel.SetZIndex(iBoxes.GrabLinesImage, 15);
                    // The grab-lines image extends 50 beyond each side of the box, so its handles
                    // can draw outside the text area.
                    System.Windows.Controls.Canvas.SetTop(iBoxes.GrabLinesImage, (double)textbox.Top - 50);
                    System.Windows.Controls.Canvas.SetLeft(iBoxes.GrabLinesImage, (double)textbox.Left - 50);
                    iBoxes.GrabLinesImage.Width = (double)textbox.Width + 100;
                    iBoxes.GrabLinesImage.Height = (double)textbox.Height + 100;
                }
                else if (iBoxes.GrabLinesImage != null)
                {
                    iBoxes.GrabLinesImage.Visibility = System.Windows.Visibility.Collapsed;
                }
                
                    if (textbox.SpeechBubble != null)
                    {
                        if (iBoxes.SpeechBubbleImage == null)
                        {
                            iBoxes.SpeechBubbleImage = new System.Windows.Controls.Image();
                            iBoxes.SpeechBubbleImage.Stretch = System.Windows.Media.Stretch.None;
                        }
                        System.Windows.Media.Effects.DropShadowEffect speechBubbleShadow = new System.Windows.Media.Effects.DropShadowEffect();
                        speechBubbleShadow.ShadowDepth = textbox.SpeechBubble.ShadowSize;
                        iBoxes.SpeechBubbleImage.Effect = speechBubbleShadow;

                        iBoxes.SpeechBubbleImage.Source = new DrawingImage((DrawingGroup)textbox.SpeechBubble.GetCachedImage(textbox.Rect, (double)textbox.CurrentScaledValue));

                        PointF Locationoffset;
                        // The second Source assignment replaces the first, and its offset sets the
                        // bubble position.
                        iBoxes.SpeechBubbleImage.Source = new DrawingImage((DrawingGroup)textbox.GetSpeechBubbleImage(out Locationoffset));

                        // Z-index 0 keeps the bubble behind the text and grab lines, which are at
                        // 15.
                        System.Windows.Controls.Panel.SetZIndex(iBoxes.SpeechBubbleImage, 0);
                        System.Windows.Controls.Canvas.SetTop(iBoxes.SpeechBubbleImage, Locationoffset.Y);
                        System.Windows.Controls.Canvas.SetLeft(iBoxes.SpeechBubbleImage, Locationoffset.X);
                    }   
                if (!imageExists)
                    WinDisplayBoxes.Add(textbox.ID, iBoxes);
                else
                    WinDisplayBoxes[textbox.ID] = iBoxes;
            }

            return WinDisplayBoxes;
        }

        /// <summary>
        /// Passes the request on to every text box in turn.
        /// </summary>
        internal void CacheSpeechBubblesForThreadTransfer()
        {
            foreach (var textbox in TextBoxes)
            {
                textbox.CacheSpeechBubblesForThreadTransfer();
            }
        }

        #endregion
    }
}
