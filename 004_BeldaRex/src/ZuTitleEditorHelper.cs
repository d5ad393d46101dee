using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Xml.Serialization;
using BrataTia;

#if USE_OPENTK
using OpenTK.Graphics.OpenGL;
using PixelFormat = OpenTK.Graphics.OpenGL.PixelFormat;
#else
#endif


namespace BeldaRex
{
    public class ZuTitleEditorHelper
    {
        #region static members
        private static ZuTitleEditorHelper _theHelper = null;
        public static string ExampleTitleText = LC.gs("_Enter_your_title_here");
        public static string ExampleCreditsText = LC.gs("_Enter_your_credits_here");
        #endregion

        #region static properties
        public static ZuTitleEditorHelper SharedHelper{get { return _theHelper; }}
        #endregion

        #region private Members

        private ZuTitle theTitle;
        private ZuTitle originalTitle;
        private ZuTitle.TitleInitMode thisTitleInitMode;
        private TitleTextBox.ResizeState curResizeState;
        private bool FilmAsBackground;
        private AutoGenerateInformation backgroundInfo;
        private BrataTia.SizeF titlePreviewWindowSize;
        private TitleTextBox draggingTb;
        private SizeF draggingOffset;
        private PointF newTexboxStartLocation;
        private bool aboutToCreateNewTextbox;
        private bool creatingNewTextbox;
        private bool draggingMouse;


        private List<UndoInfo> UndoTitles = new List<UndoInfo>();
        private List<UndoInfo> RedoTitles = new List<UndoInfo>();
        private int MaxUndos = 10;

        public Action<bool, bool> SetUndoRedoBtns = delegate { };
        public Action<int> SetTitleOptionsTabIndex = delegate { };
        public Action<string> SelectPresetStyle = delegate { };
        public Func<TitleTextBox> GetSelectedStyle = delegate { return null; };
        public Action<ZuImage> SetBackgroundImage = delegate { };
        public Action<bool> ShowBackgroundButton = delegate { };
        public Action RefreshPreviewWindow  = delegate { };
        public Action<int> SelectSpeechBubble = delegate { };
        public Func<string> GetCurrentEditingTextBoxText = delegate { return null; };
        public Action RemoveCurrentEditingText = delegate { };
        public Action UpdateControlsForTextBox = delegate{};
        public Action<TitleTextBox, bool> EditTextBox = delegate { };
        public Action StartAnimationsBoxPreview = delegate { };
        public Action ResetTicker = delegate { };
        public Action<string> SetWindowTitle = delegate { };
        #endregion

        public Func<int> GetCurrentSelectedMainTabIndex = null;
        #region private properties

        private BrataTia.RectangleF DefaultTextRect
        {
            get
            {
                double h = this.titlePreviewWindowSize.Height;
                double previewWidth = 690.0;
                double width = previewWidth / 10.0 * 5.8f;
                return new RectangleF((previewWidth - width) / 2.0, h / 5.0, width, h / 4.0 * 3.0);
            }
        }

        private BrataTia.RectangleF DefaultSpeechBubbleRect
        {
            get
            {
                double height = this.titlePreviewWindowSize.Height;
                double previewWidth = 690.0;
                double ratioWidth = previewWidth * 0.28f;
                return new RectangleF((previewWidth - ratioWidth) / 2.0, height / 10.0, ratioWidth, height / 5.0);
            }
        }
        #endregion

        #region private methods
        // create and add the first text box at previewRect position
        private TitleTextBox AddTextBox(string exampleText, RectangleF boxSize, TitleTextBox selectedStyle)
        {
            TitleTextBox style = selectedStyle;

            TitleTextBox newTextBox;
            if (style != null)
                newTextBox = new TitleTextBox(style);
            else
            {
                newTextBox = new TitleTextBox();
                newTextBox.SetFont(BrataTia.ZuFont.WithFontFamilyName("Arial", 48.0));
            }
            
            newTextBox.SetScale(1.0);
            newTextBox.Text = exampleText;

            if (newTextBox.ScrollDirection != TitleTextBox.ScrollMode.Left && newTextBox.ScrollDirection != TitleTextBox.ScrollMode.Right)
                newTextBox.Alignment = BrataTia.HorizontalAlignment.Center;
            else
                newTextBox.Alignment = BrataTia.HorizontalAlignment.Left;

            // fix the position to be in the middle of the title
            newTextBox.Rect = boxSize;

            this.theTitle.Add(newTextBox);
            this.theTitle.SetScale((int)this.titlePreviewWindowSize.Width); // otherwise textbox doesn't take up the correct area
            newTextBox.SetFontSize(48.0);
            newTextBox.UpdateTextLines();
            newTextBox.ReCreateTextboxImage();

            newTextBox.Selected = true;
            newTextBox.Rect = GetUniqueRectangle(newTextBox.Rect);
            return newTextBox;
        }

        // if the rectangle (originalRect) is too close to another textbox move 
        // it by 10 pixels until it is in a unique position
        private RectangleF GetUniqueRectangle(RectangleF rect)
        {
            foreach (TitleTextBox box in this.theTitle)
            {
                if (box.Rect == rect || box.Location == rect.Location)
                {
                    rect.Offset(10.0, 10.0);
                    return GetUniqueRectangle(rect);
                }
            }
            return rect;
        }

        #endregion

        #region public static
        public static void CreateSharedHelper()
        {
            _theHelper = new ZuTitleEditorHelper();
        }

        public static void DisposeSharedHelper()
        {
            _theHelper = null;
        }

        #endregion

        #region public Properties

        public ZuTitle TheTitle { get { return theTitle; } set { theTitle = value; } }
        public ZuTitle OriginalTitle { get { return originalTitle; } }
        public TitleTextBox.ResizeState CurResizeState { get { return curResizeState; } }
        public AutoGenerateInformation BackgroundInfo { get { return this.backgroundInfo; } set { this.backgroundInfo = value; } }

        public BrataTia.SizeF TitlePreviewWindowSize
        {
            get
            {
                return this.titlePreviewWindowSize;
            }
            set
            {
                this.titlePreviewWindowSize = value;
            }
        }
        #endregion

        #region public Methods

        public void InitForLiveEdit(ZuTitle titleToEdit, BrataTia.SizeF previewSize)
        {
            theTitle = titleToEdit;

            this.titlePreviewWindowSize = previewSize;
            
            thisTitleInitMode = ZuTitle.TitleInitMode.EditLiveTitle;
        }

        public void Init(ZuTitle.TitleInitMode mode, ZuTitle titleToEdit, int startFrmIndex, BrataTia.SizeF previewSize)
        {
            this.InitForTitle(mode);
            this.thisTitleInitMode = mode;
            
            this.titlePreviewWindowSize = previewSize;

            if (titleToEdit == null)
            {
                theTitle = new ZuTitle(Zu3DProject.theProject);
                theTitle.Duration = (int)(4.0 * Zu3DProject.theProject.FrameRate);
            }
            else
            {
                this.originalTitle = titleToEdit;
                theTitle = titleToEdit.CreateCopy();
            }

            theTitle.ShowResizeHandles = true;
            theTitle.StartFrame = startFrmIndex;
            this.SetTitleOptionsTabIndex(0);
            this.ClearUndos();
            RectangleF r = this.DefaultTextRect;
            switch (thisTitleInitMode)
            {
                case ZuTitle.TitleInitMode.InsertTitle:
                    this.SelectPresetStyle("Superhero");
                    this.SetTitleOptionsTabIndex(0);
                    this.AddTextBox(ExampleTitleText, r, this.GetSelectedStyle());
                    this.backgroundInfo = new AutoGenerateInformation();
                    this.backgroundInfo.BackgroundSolidColor = ZuColor.Black;
                    this.backgroundInfo.BackgroundFirstColor = ZuColor.Yellow;
                    this.backgroundInfo.BackgroundSecondColor = ZuColor.FromARGB(255, 165, 41, 41);
                    this.backgroundInfo.BackgroundFillMode = ColorFillMode.RadialGradient;
                    this.SetBackgroundImage(this.backgroundInfo.CreateImage(Zu3DProject.theProject.CaptureFrameSize, Zu3DProject.theProject.ImageResizeMode));
                    this.ShowBackgroundButton(true);
                    break;

                case ZuTitle.TitleInitMode.InsertCredits:
                    this.SelectPresetStyle("Credits");
                    this.SetTitleOptionsTabIndex(0);
                    this.backgroundInfo = new AutoGenerateInformation();
                    this.backgroundInfo.BackgroundSolidColor = ZuColor.Black;
                    this.backgroundInfo.BackgroundFirstColor = ZuColor.Black;
                    this.backgroundInfo.BackgroundSecondColor = ZuColor.DarkBlue;
                    this.backgroundInfo.BackgroundFillMode = ColorFillMode.LinearGradient;
                    this.SetBackgroundImage(this.backgroundInfo.CreateImage(this.titlePreviewWindowSize, Zu3DProject.theProject.ImageResizeMode));
                    this.AddTextBox(ExampleCreditsText, r, this.GetSelectedStyle());
                    this.ShowBackgroundButton(true);
                    theTitle.EntranceEffect = ZuTitle.TitleEffects.None;
                    theTitle.ExitEffect = ZuTitle.TitleEffects.None;
                    break;

                case ZuTitle.TitleInitMode.InsertText:
                    this.SelectPresetStyle("Superhero");
                    this.SetTitleOptionsTabIndex(0);
                    this.backgroundInfo = new AutoGenerateInformation();
                    this.backgroundInfo.BackgroundSolidColor = ZuColor.Black;
                    this.backgroundInfo.BackgroundFirstColor = ZuColor.Yellow;
                    this.backgroundInfo.BackgroundSecondColor = ZuColor.Brown;
                    this.backgroundInfo.BackgroundFillMode = ColorFillMode.RadialGradient;
                    this.SetBackgroundImage(this.backgroundInfo.CreateImage(this.titlePreviewWindowSize, Zu3DProject.theProject.ImageResizeMode));
                    this.AddTextBox(ExampleTitleText, r, this.GetSelectedStyle());
                    this.ShowBackgroundButton(true);
                    break;

                case ZuTitle.TitleInitMode.OverlayText:
                    int distanceToEndOfLongestClip = Zu3DProject.theProject.GetDistanceToEndOfLongestCurrentClip();
                    if (distanceToEndOfLongestClip > 2)
                        this.theTitle.Duration = distanceToEndOfLongestClip;

                    this.SelectPresetStyle("Superhero");
                    this.AddTextBox(ExampleTitleText, r, this.GetSelectedStyle());
                    this.backgroundInfo = null;
                    this.ShowBackgroundButton(false);
                    break;
                case ZuTitle.TitleInitMode.OverlaySpeechBubbles:
                    distanceToEndOfLongestClip = Zu3DProject.theProject.GetDistanceToEndOfLongestCurrentClip();
                    
                    if (distanceToEndOfLongestClip > 2)
                        this.theTitle.Duration = distanceToEndOfLongestClip;
                    r = this.DefaultSpeechBubbleRect;
                    this.SelectPresetStyle("Simple Text");
                    this.SetTitleOptionsTabIndex(3);
                    var tb = this.AddTextBox(ExampleTitleText, r, this.GetSelectedStyle());
                    tb.SetFontSize(20.0);
  
                    // entrance and exit effects for speech bubble titles are set to none
                    ShowBackgroundButton(false);
                    TitleTextBox.SpeechBubblesLoaded += delegate(object sender, EventArgs e) {
                       if(theTitle != null && theTitle.TextBoxes.Count > 0 && theTitle.TextBoxes[0].SpeechBubble == null)
                       {
                            var speechBubbles = TitleTextBox.LoadSpeechBubbles();
                            if(speechBubbles != null)
                            {
                                theTitle.TextBoxes[0].SpeechBubble = speechBubbles[5];
                                RefreshPreviewWindow();
                            }
                       }
                    };
                    var firstbubbles = TitleTextBox.LoadSpeechBubbles();
                    if(firstbubbles != null)
                    {
                        tb.SpeechBubble = firstbubbles[5];
                    }
                    theTitle.EntranceEffect = ZuTitle.TitleEffects.None;
                    theTitle.ExitEffect = ZuTitle.TitleEffects.None;
                    this.SelectSpeechBubble(6);
                    tb.UpdateTextLines();
                    tb.ReCreateTextboxImage();
                    break;

                case ZuTitle.TitleInitMode.EditTitle:

                    if (this.theTitle.AssociatedClipID != Guid.Empty)
                        {
                        var ouch = Zu3DProject.theProject.GetVideoClipByID(this.theTitle.AssociatedClipID);
                        if (ouch != null)
                        {
                            // get the background color settings for the title its associated background
                            var autoGenInfo = ouch.GetFirstFrameAutoGenInfo();
                            if (autoGenInfo != null)
                            {
                                this.backgroundInfo = autoGenInfo;
                                this.SetBackgroundImage(this.backgroundInfo.CreateImage(this.titlePreviewWindowSize, Zu3DProject.theProject.ImageResizeMode));
                                this.ShowBackgroundButton(true);
                            }
                            else
                                this.ShowBackgroundButton(false);
                        }
                        else
                            this.ShowBackgroundButton(false);
                    }
                    else
                        this.ShowBackgroundButton(false);

                    break;
            }

            this.UpdateControlsForTextBox();
        }

        public void InitForTitle(ZuTitle.TitleInitMode initMode)
        {
            switch (initMode)
            {
                case ZuTitle.TitleInitMode.EditTitle:
                    this.SetWindowTitle(LocalizeTools.GetString("_Edit_Title"));
                    break;

                case ZuTitle.TitleInitMode.InsertCredits:
                    this.SetWindowTitle(LocalizeTools.GetString("_Insert_Credits"));
                    break;

                case ZuTitle.TitleInitMode.InsertText:
                    this.SetWindowTitle(LocalizeTools.GetString("_Overlay_Text"));
                    break;

                case ZuTitle.TitleInitMode.InsertTitle:
                    this.SetWindowTitle(LocalizeTools.GetString("_Insert_Title"));
                    break;

                case ZuTitle.TitleInitMode.OverlaySpeechBubbles:
                    this.SetWindowTitle(LocalizeTools.GetString("_Overlay_Speechbubbles"));
                    break;

                case ZuTitle.TitleInitMode.OverlayText:
                    this.SetWindowTitle(LocalizeTools.GetString("_Overlay_Title"));
                    break;
            }
        }

        #region Undo Redo methods

        // call SaveStateForUndo before making any change to the state of the title!
        // and that's about it.

        private void UpdateUndoRedoBtns()
        {
            bool undoOn = false;
            bool redoOn = false;
            if (UndoTitles.Count > 0)
                undoOn = true;
            else
                undoOn = false;
            if (RedoTitles.Count > 0)
                redoOn = true;
            else
                redoOn = false;
            this.SetUndoRedoBtns(undoOn, redoOn);
        }



        public void SaveStateForUndo()
        {
            int selectedTabIndx = 0;
            if(GetCurrentSelectedMainTabIndex != null)
            {
                selectedTabIndx = GetCurrentSelectedMainTabIndex();
            }
            var title = this.theTitle.CreateCopy();
            var info = new UndoInfo();
            info.title = title;
            info.Description = "";
            info.SelectedTabIndx = selectedTabIndx;
            // 09-09-2014 : changed undo/redo method, so that solid colour entire
            // background Titles back as is... even for live titles....
            if (!FilmAsBackground && this.backgroundInfo != null)
                info.BkgInfo = new AutoGenerateInformation( this.backgroundInfo);
            UndoTitles.Insert(0, info);
            while (UndoTitles.Count > MaxUndos)
            {
                this.UndoTitles[UndoTitles.Count - 1].Dispose();
                this.UndoTitles.RemoveAt(UndoTitles.Count - 1);
            }
            RedoTitles.Clear();
            UpdateUndoRedoBtns();
        }

        private void ClearUndos()
        {
            foreach (var info in UndoTitles)
            {
                info.title.Dispose();
            }
            foreach (var info in this.RedoTitles)
            {
                info.title.Dispose();
            }
            UndoTitles.Clear();
            RedoTitles.Clear();
            UpdateUndoRedoBtns();
        }

        public void Undo(int curTabIndex)
        {
            if (this.UndoTitles.Count > 0)
            {
                var info = this.UndoTitles[0];
                var savedCurrentInfo = new UndoInfo();
                savedCurrentInfo.title = this.theTitle;
                savedCurrentInfo.Description = info.Description;
                savedCurrentInfo.SelectedTabIndx = curTabIndex;
                if (!FilmAsBackground )
                    savedCurrentInfo.BkgInfo = this.backgroundInfo;

                this.theTitle = info.title.CreateCopy();
                if (!FilmAsBackground)
                {
                    this.backgroundInfo = new AutoGenerateInformation(info.BkgInfo);
                    this.SetBackgroundImage(this.backgroundInfo.CreateImage(Zu3DProject.theProject.CaptureFrameSize, Zu3DProject.theProject.ImageResizeMode));
                }
                foreach (TitleTextBox tb in this.theTitle.TextBoxes)
                {
                    tb.UpdateTextLines();
                    tb.ReCreateTextboxImage();
                }
                this.RedoTitles.Insert(0, savedCurrentInfo);
                while (this.RedoTitles.Count > MaxUndos)
                {
                    this.RedoTitles[this.RedoTitles.Count - 1].Dispose();
                    this.RedoTitles.RemoveAt(this.RedoTitles.Count - 1);
                }

                this.UndoTitles[0].Dispose();
                this.UndoTitles.RemoveAt(0);
                this.RefreshPreviewWindow();
            }
            UpdateUndoRedoBtns();
        }

        public void Redo(int curTabIndex)
        {
            if (this.RedoTitles.Count > 0)
            {
                var info = this.RedoTitles[0];
                var savedCurrentInfo = new UndoInfo();
                savedCurrentInfo.title = this.theTitle;
                savedCurrentInfo.Description = info.Description;
                savedCurrentInfo.SelectedTabIndx = curTabIndex;
                if (!FilmAsBackground)
                    savedCurrentInfo.BkgInfo = new AutoGenerateInformation(this.BackgroundInfo);
                this.UndoTitles.Insert(0, savedCurrentInfo);
                this.theTitle = info.title.CreateCopy();
                if (!FilmAsBackground)
                    this.BackgroundInfo = new AutoGenerateInformation(info.BkgInfo);
                foreach (TitleTextBox tb in this.theTitle.TextBoxes)
                {
                    tb.UpdateTextLines();
                    tb.ReCreateTextboxImage();
                }
                this.SetTitleOptionsTabIndex(info.SelectedTabIndx);
                if (!FilmAsBackground)
                    this.SetBackgroundImage(this.BackgroundInfo.CreateImage(Zu3DProject.theProject.CaptureFrameSize, Zu3DProject.theProject.ImageResizeMode));
                this.RefreshPreviewWindow();
                while (this.UndoTitles.Count > MaxUndos)
                {
                    this.UndoTitles[this.UndoTitles.Count - 1].Dispose();
                    this.UndoTitles.RemoveAt(this.UndoTitles.Count - 1);
                }
                this.RedoTitles[0].Dispose();
                this.RedoTitles.RemoveAt(0);
                this.RefreshPreviewWindow();
                this.UpdateControlsForTextBox();
            }
            UpdateUndoRedoBtns();
        }
        #endregion
        #region apply editor changes...
        public void PresetStyleSelected(TitleTextBox selectedStyle)
        {
            if (selectedStyle == null)
                return;
            this.SaveStateForUndo();
            foreach (TitleTextBox tb in this.theTitle)
            {
                if (tb.Selected)
                {
                    this.StopEditingTextBox(tb);
                    tb.SetStyle(selectedStyle);
                    tb.UnScaledFontSize = 72f;
                    double newScale = this.titlePreviewWindowSize.Width / 690.0;
                    tb.SetScale(newScale);
                    tb.Alignment = BrataTia.HorizontalAlignment.Center;
                    tb.UpdateTextLines();
                    tb.ReCreateTextboxImage();
                    this.UpdateControlsForTextBox();
                    this.RefreshPreviewWindow();
                    return; // update the first one...
                }
            }
        }

        public void StopEditingTextBox(TitleTextBox tb)
        {
            if (tb == null)
            {
                this.RemoveCurrentEditingText();
                return;
            }

            if (tb.Editing)
            {
                tb.Editing = false;
                tb.Text = this.GetCurrentEditingTextBoxText();
                this.RemoveCurrentEditingText();

                // if the textblock is empty, fill it with its origional exampleText
                if (string.IsNullOrWhiteSpace(tb.Text))
                    tb.Text = ExampleTitleText;

                tb.SetTextBoxAlignment = null;
                tb.SetTextBoxFont = null;
                tb.SetTextBoxForeColor = null;
                tb.SetTextBoxLocation = null;
                tb.SetTextBoxSize = null;
                tb.UpdateTextLines();
                tb.ReCreateTextboxImage();

                this.RefreshPreviewWindow();
                this.curResizeState = TitleTextBox.ResizeState.None;
            }
        }

        public TitleTextBox SelectedTextbox
        {
            get
            {
                if (theTitle == null)
                    return null;

                foreach (TitleTextBox tb in this.theTitle)
                {
                    if (tb.Selected)
                        return tb;
                }
                return null;
            }
        }

        public void StopEditingAllTextBoxes()
        {
            if (this.theTitle != null)
            {
                foreach (TitleTextBox tb in this.theTitle)
                    this.StopEditingTextBox(tb);

                this.RemoveCurrentEditingText();
            }
        }

        public void TitlePreview_MouseUp(BrataTia.PointF location)
        {
            this.draggingMouse = false;

            if (this.draggingTb != null)
            {
                this.StopEditingTextBox(this.draggingTb);

                this.draggingTb.UpdateTextLines();
                this.draggingTb.ReCreateTextboxImage();

                this.RefreshPreviewWindow();

            }
            else if (this.creatingNewTextbox)
            {
                var lastCreated = this.SelectedTextbox;
                this.StopEditingTextBox(lastCreated);

                lastCreated.UpdateTextLines();
                lastCreated.ReCreateTextboxImage();

                RefreshPreviewWindow();
            }
            else
            {
                TitleTextBox.ResizeState rsf = TitleTextBox.ResizeState.None;

                TitleTextBox tbStopEditing = null;
                foreach (TitleTextBox tb in this.theTitle)
                {
                    rsf = tb.GetResizeState(location);
                    if (rsf != TitleTextBox.ResizeState.None)
                    {
                        tbStopEditing = tb;
                        break;
                    }
                }
                if (rsf == TitleTextBox.ResizeState.None)
                {
                    var selScaledTb = this.SelectedTextbox;
                    // it wasn't a mouse up when the mouse was down on the text box or the resize handles
                    // just hide the resize handles, and stop editing the text box..
                    if (!this.theTitle.ShowResizeHandles || (selScaledTb != null && selScaledTb.Editing))
                        this.theTitle.ShowResizeHandles = true;
                    else
                        this.theTitle.ShowResizeHandles = false;

                    this.StopEditingAllTextBoxes();
                    this.RefreshPreviewWindow();
                    this.aboutToCreateNewTextbox = false;
                    return;
                }
                else if (rsf != TitleTextBox.ResizeState.Move)
                {
                    // user just clicked on a resize handle..
                    // make sure this TextBox is selected...
                    if (tbStopEditing != null)
                    {
                        bool wasSelected = tbStopEditing.Selected;
                        this.theTitle.DeSelectTextBoxes();

                        tbStopEditing.Selected = true;

                        if (!wasSelected)
                            this.UpdateControlsForTextBox();

                        this.theTitle.ShowResizeHandles = true;
                        this.RefreshPreviewWindow();
                    }
                }
                else if (rsf == TitleTextBox.ResizeState.Move && tbStopEditing != null)
                {
                    if (tbStopEditing.Selected)
                    {
                        // if it's selected, and we get a mouse up, startEditing!
                        // user like highlight the text and don't get that it is editable.. so give them a better clue..
                        this.theTitle.DeSelectTextBoxes();
                        this.StopEditingAllTextBoxes();
                        this.EditTextBox(tbStopEditing, true);
                        this.RefreshPreviewWindow();
                    }
                    else // bug fix 23-up
                    {
                        // if its not selected, start editing it should be now!
                        this.theTitle.DeSelectTextBoxes();
                        this.StopEditingAllTextBoxes();
                        tbStopEditing.Selected = true;
                        this.UpdateControlsForTextBox();
                        this.theTitle.ShowResizeHandles = true;
                        this.RefreshPreviewWindow();
                    }
                }
            }

            this.draggingTb = null;
            this.creatingNewTextbox = false;
            this.aboutToCreateNewTextbox = false;
        }

        public enum TitleEffectLocation { Entrance, Exit }

        public void SetTitleZoomLocation(BrataTia.PointF location, BrataTia.SizeF displaySize, TitleEffectLocation effect)
        {
            if ((effect == TitleEffectLocation.Entrance && (theTitle.EntranceEffect == ZuTitle.TitleEffects.ZoomIn || theTitle.EntranceEffect == ZuTitle.TitleEffects.ZoomOut || theTitle.EntranceEffect == ZuTitle.TitleEffects.SpinIn || theTitle.EntranceEffect == ZuTitle.TitleEffects.SpinOut))
                || (effect == TitleEffectLocation.Exit && (theTitle.ExitEffect == ZuTitle.TitleEffects.ZoomIn || theTitle.ExitEffect == ZuTitle.TitleEffects.ZoomOut || theTitle.ExitEffect == ZuTitle.TitleEffects.SpinIn || theTitle.ExitEffect == ZuTitle.TitleEffects.SpinOut)))
            {
                this.SaveStateForUndo();

                var zoomZuPoint = new BrataTia.PointF(location.X / displaySize.Width, location.Y / displaySize.Height);
                if (effect == TitleEffectLocation.Entrance)
                    theTitle.EntranceZoomCenterPoint = zoomZuPoint;
                else
                    theTitle.ExitZoomCenterPoint = zoomZuPoint;

                this.ResetTicker();
                this.RefreshPreviewWindow();
            }
        }

        private void FlipCurResizeState(bool xFlipped, bool yFlipped)
        {
            switch (this.curResizeState)
            {
                case TitleTextBox.ResizeState.BL:
                    if (xFlipped && !yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.BR;
                    else if (yFlipped && !xFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.TL;
                    else if (xFlipped & yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.TR;
                    break;

                case TitleTextBox.ResizeState.BR:
                    if (xFlipped && !yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.BL;
                    else if (yFlipped && !xFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.TR;
                    else if (xFlipped & yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.TL;
                    break;

                case TitleTextBox.ResizeState.TL:
                    if (xFlipped && !yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.TR;
                    else if (yFlipped && !xFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.BL;
                    else if (xFlipped & yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.BR;
                    break;

                case TitleTextBox.ResizeState.TR:
                    if (xFlipped && !yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.TL;
                    else if (yFlipped && !xFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.BR;
                    else if (xFlipped & yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.BL;
                    break;

                case TitleTextBox.ResizeState.Bottom:
                    if (yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.Top;
                    break;

                case TitleTextBox.ResizeState.Top:
                    if (yFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.Bottom;
                    break;

                case TitleTextBox.ResizeState.Right:
                    if (xFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.Left;
                    break;

                case TitleTextBox.ResizeState.Left:
                    if (xFlipped)
                        this.curResizeState = TitleTextBox.ResizeState.Right;
                    break;
            }

            if (xFlipped)
                this.FlipSpeechBubbleHorizontally();

            if (yFlipped)
                this.FlipSpeechBubbleVertically();
        }

        public void TitlePreview_MousePressMove(BrataTia.PointF location)
        {
            if (!this.draggingMouse)
            {
                this.draggingMouse = true;

                // see if a textboximage clicked on.. if not if the background color..

                TitleTextBox tb = null;
                this.theTitle.TextBoxes.Sort();
                foreach (TitleTextBox box in this.theTitle)
                {
                    this.curResizeState = box.GetResizeState(location);
                    if (this.curResizeState != TitleTextBox.ResizeState.None)
                    {
                        tb = box;
                        break;
                    }
                }
                if (tb == null && this.thisTitleInitMode != ZuTitle.TitleInitMode.EditLiveTitle)
                {
                    if (!this.creatingNewTextbox && !this.aboutToCreateNewTextbox)
                    {
                        this.aboutToCreateNewTextbox = true;
                        this.newTexboxStartLocation = location;
                    }

                    this.StopEditingAllTextBoxes();
                    return;
                }

                this.SaveStateForUndo();

                // if the user clicked on a resize handle or the textbox, get the resize handle they used...
                // must call this to make sure everything is updated..
                if (this.curResizeState != TitleTextBox.ResizeState.None)
                {
                    // if the user clicked on a textbox make sure it gets selected
                    if (!object.ReferenceEquals(this.SelectedTextbox, tb))
                    {
                        this.theTitle.DeSelectTextBoxes();
                        tb.Selected = true;
                        this.UpdateControlsForTextBox();
                    }

                    this.draggingTb = tb;

                    if (this.curResizeState == TitleTextBox.ResizeState.Move)
                        this.draggingOffset = new SizeF(location.X - tb.Location.X, location.Y - tb.Location.Y);
                    else
                    {
                        this.theTitle.ShowResizeHandles = true;
                        this.EditTextBox(tb, false); // don't start editing..
                    }
                    this.RefreshPreviewWindow();
                }
            }
            else
            {
                if (this.aboutToCreateNewTextbox)
                {
                    float dx = (float)Math.Abs(location.X - this.newTexboxStartLocation.X);
                    float dy = (float)Math.Abs(location.Y - this.newTexboxStartLocation.Y);
                    // sqrt(x^2 + y^2) = dPos > 20
                    if (Math.Sqrt(dx * dx + dy * dy) > 20)
                    {
                        this.SaveStateForUndo();

                        var textRect = new RectangleF((float)Math.Min(location.X, this.newTexboxStartLocation.X),
                                                             (float)Math.Min(location.Y, this.newTexboxStartLocation.Y),
                                                                          dx, dy);
                        this.aboutToCreateNewTextbox = false;
                        this.theTitle.DeSelectTextBoxes();
                        var tb = this.AddTextBox(ExampleTitleText, textRect, null);
                        tb.Selected = true;
                        this.aboutToCreateNewTextbox = false;
                        this.creatingNewTextbox = true;
                        this.theTitle.ShowResizeHandles = true;
                        this.EditTextBox(tb, false); // don't start editing..
                        this.RefreshPreviewWindow();
                    }
                }
                else if (this.creatingNewTextbox)
                {
                    float dx = (float)Math.Abs(location.X - this.newTexboxStartLocation.X);
                    float dy = (float)Math.Abs(location.Y - this.newTexboxStartLocation.Y);
                    var boundingRect = new BrataTia.RectangleF((float)Math.Min(location.X, this.newTexboxStartLocation.X),
                                                                (float)Math.Min(location.Y, this.newTexboxStartLocation.Y),
                                                                 dx, dy);
                    var selTextBox = this.SelectedTextbox;
                    if (selTextBox != null)
                        selTextBox.Rect = boundingRect;

                    this.RefreshPreviewWindow();
                }

                if (this.draggingTb != null)
                {
                    bool xFlipped = false, yFlipped = false;

                    switch (this.curResizeState)
                    {
                        case TitleTextBox.ResizeState.Move:
                            this.draggingTb.Rect = new BrataTia.RectangleF(new BrataTia.PointF(location.X - this.draggingOffset.Width, location.Y - this.draggingOffset.Height), this.draggingTb.Size);
                            break;

                        case TitleTextBox.ResizeState.TL:
                            this.draggingTb.Rect = this.CalcTextRect(location.Offset(TitleTextBox.GrabHandleOffset, TitleTextBox.GrabHandleOffset),
                                          new BrataTia.PointF(this.draggingTb.Right, this.draggingTb.Bottom), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.TR:
                            this.draggingTb.Rect = this.CalcTextRect(location.Offset(-TitleTextBox.GrabHandleOffset, TitleTextBox.GrabHandleOffset),
                                          new BrataTia.PointF(this.draggingTb.Left, this.draggingTb.Bottom), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.BR:
                            this.draggingTb.Rect = this.CalcTextRect(location.Offset(-TitleTextBox.GrabHandleOffset, -TitleTextBox.GrabHandleOffset),
                                          new BrataTia.PointF(this.draggingTb.Left, this.draggingTb.Top), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.BL:
                            this.draggingTb.Rect = this.CalcTextRect(location.Offset(TitleTextBox.GrabHandleOffset, -TitleTextBox.GrabHandleOffset),
                                          new BrataTia.PointF(this.draggingTb.Right, this.draggingTb.Top), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.Top:
                            this.draggingTb.Rect = this.CalcTextRect(new BrataTia.PointF(
                                                                 this.draggingTb.Right,
                                                                 location.Y + TitleTextBox.GrabHandleOffset),
                                          new BrataTia.PointF(this.draggingTb.Left, this.draggingTb.Bottom), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.Bottom:
                            this.draggingTb.Rect = this.CalcTextRect(new BrataTia.PointF(
                                                                 this.draggingTb.Right,
                                                                 location.Y - TitleTextBox.GrabHandleOffset),
                                          new BrataTia.PointF(this.draggingTb.Left, this.draggingTb.Top), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.Left:
                            this.draggingTb.Rect = this.CalcTextRect(new BrataTia.PointF(
                                                                 location.X + TitleTextBox.GrabHandleOffset,
                                                                 this.draggingTb.Bottom),
                                          new BrataTia.PointF(this.draggingTb.Right, this.draggingTb.Top), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;

                        case TitleTextBox.ResizeState.Right:
                            this.draggingTb.Rect = this.CalcTextRect(new BrataTia.PointF(
                                                                 location.X - TitleTextBox.GrabHandleOffset,
                                                                 this.draggingTb.Bottom),
                                          new BrataTia.PointF(this.draggingTb.Left, this.draggingTb.Top), this.titlePreviewWindowSize, out xFlipped, out yFlipped);
                            break;
                        default:
                            break;
                    }
                    this.FlipCurResizeState(xFlipped, yFlipped);

                    this.RefreshPreviewWindow();
                }
            }
        }

        private BrataTia.RectangleF CalcTextRect(BrataTia.PointF curPosition, BrataTia.PointF srtPosition, BrataTia.SizeF windowSize, out bool xFlipped, out bool yFlipped)
        {
            xFlipped = false;
            yFlipped = false;

            if (curPosition.X < 0)
                curPosition.X = 4;
            if (curPosition.X > windowSize.Width)
                curPosition.X = windowSize.Width - 5;
            if (curPosition.Y < 0)
                curPosition.Y = 4;
            if (curPosition.Y > windowSize.Height)
                curPosition.Y = windowSize.Height - 5;

            float x = (float)srtPosition.X;
            float y = (float)srtPosition.Y;
            float w = (float)(curPosition.X - srtPosition.X); // need to know neg or not
            float h = (float)(curPosition.Y - srtPosition.Y);

            switch (this.CurResizeState)
            {
                case TitleTextBox.ResizeState.BL:
                case TitleTextBox.ResizeState.BR:
                case TitleTextBox.ResizeState.Bottom:
                    if (h <= 0)
                        yFlipped = true;
                    break;

                case TitleTextBox.ResizeState.TL:
                case TitleTextBox.ResizeState.TR:
                case TitleTextBox.ResizeState.Top:
                    if (h >= 0)
                        yFlipped = true;
                    break;
            }
            switch (this.CurResizeState)
            {
                case TitleTextBox.ResizeState.TL:
                case TitleTextBox.ResizeState.BL:
                case TitleTextBox.ResizeState.Left:
                    if (w >= 0)
                        xFlipped = true;
                    break;

                case TitleTextBox.ResizeState.TR:
                case TitleTextBox.ResizeState.BR:
                case TitleTextBox.ResizeState.Right:
                    if (w <= 0)
                        xFlipped = true;
                    break;
            }

            if (srtPosition.X > curPosition.X)
                x = (float)curPosition.X;
            if (h < 0)
                y = (float)curPosition.Y;

            w = Math.Abs(w);
            h = Math.Abs(h);

            return new RectangleF(x, y, w, h);
        }

        public void DeleteSelectedTextBox()
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;

            this.theTitle.Remove(tb);

            if (this.theTitle.TextBoxes.Count > 0)
                theTitle.TextBoxes[theTitle.TextBoxes.Count - 1].Selected = true;

            this.RefreshPreviewWindow();
        }

        public void AddNewTextBox()
        {
            this.theTitle.DeSelectTextBoxes();
            this.StopEditingAllTextBoxes();
            this.AddTextBox(ExampleTitleText, this.DefaultTextRect, this.GetSelectedStyle());
            var selTextBox = this.SelectedTextbox;

            this.RefreshPreviewWindow();
        }

        public void CommitTitle()
        {
            this.StopEditingAllTextBoxes();
            Zu3DProject.theProject.SaveStateForUndo(UndoActionType.EditSounds | UndoActionType.EditTitles | UndoActionType.EditClips, LocalizeTools.GetString("urInsertTitle"));

            ZuVideoClip backClip = null;
            switch (this.thisTitleInitMode)
            {
                case ZuTitle.TitleInitMode.InsertTitle:
                    backClip = Zu3DProject.theProject.InsertBackgroundClip(theTitle.StartFrame,
                                      theTitle.Duration, 0, this.BackgroundInfo, false, true); // force key
                    Zu3DProject.theProject.Titles.Add(theTitle);
                    Zu3DProject.theProject.StartNewClip();
                    break;

                case ZuTitle.TitleInitMode.InsertCredits:
                    theTitle.UpdateLengthAsRequired();
                    backClip = Zu3DProject.theProject.InsertBackgroundClip(theTitle.StartFrame,
                                      theTitle.Duration, 0, this.BackgroundInfo, false, false); // don't key
                    Zu3DProject.theProject.AddTitle(theTitle);
                    Zu3DProject.theProject.StartNewClip();
                    break;
                
                case ZuTitle.TitleInitMode.InsertText:
                    backClip = Zu3DProject.theProject.InsertBackgroundClip(theTitle.StartFrame,
                                      theTitle.Duration, 0, this.BackgroundInfo, false, true);// force key
                    Zu3DProject.theProject.AddTitle(theTitle);
                    Zu3DProject.theProject.StartNewClip();
                    break;

                case ZuTitle.TitleInitMode.EditTitle:
                    ZuVideoClip clip = null;
                    if (this.theTitle.AssociatedClipID != Guid.Empty)
                    {
                        clip = Zu3DProject.theProject.GetVideoClipByID(this.theTitle.AssociatedClipID);
                        if (clip != null)
                        {
                            clip.SetBackgroundInfo(this.BackgroundInfo);
                            clip.UpdateFirstFrameAutoGenerateInformation();
                            // clip should have an associated title
                            clip.AssociatedTitleID = theTitle.ID;

                            // when undone, the clip object on the currentplaybackframe (in the player window) isn't affected and doesn't get the new background image
                            if (Zu3DProject.theProject.CurrentPlaybackFrames != null && Zu3DProject.theProject.CurrentPlaybackFrames.Length > 0 && Zu3DProject.theProject.CurrentPlaybackFrames[0] != null)
                            {
                                Zu3DProject.theProject.CurrentPlaybackFrames[0].RefreshAutoGenerateFrame();
                            }
                        }
                    }
                    
                    Zu3DProject.theProject.Titles.RemoveAndDispose(originalTitle);
                    Zu3DProject.theProject.Titles.Add(theTitle);
                    if (clip != null)
                        Zu3DProject.theProject.MatchClipToTitle(theTitle, clip);
                    break;

                case ZuTitle.TitleInitMode.OverlayText:
                    theTitle.UpdateLengthAsRequired();
                    Zu3DProject.theProject.AddTitle(theTitle);
                    break;

                case ZuTitle.TitleInitMode.OverlaySpeechBubbles:
                    theTitle.UpdateLengthAsRequired();
                    Zu3DProject.theProject.AddTitle(theTitle);
                    break;
            }
            theTitle.ClearCachedImage();
            if (backClip != null)
            {
                theTitle.AssociatedClipID = backClip.ID;
                backClip.AssociatedTitleID = theTitle.ID;
            }

            Zu3DProject.theProject.UpdateAnimationLength();
            Zu3DProject.theProject.RefreshTimeLine();
            theTitle.ClearUIElementTextboxes();
            Zu3DProject.theProject.RefreshFilmView();
        }
        #endregion


        public void FlipSpeechBubbleHorizontally()
        {
            this.SaveStateForUndo();
            var tb =this.SelectedTextbox;
            if (tb != null && tb.SpeechBubble != null)
            {
                tb.FlipSpeechBubbleHorizontal();
            }
            this.RefreshPreviewWindow();
        }

        public void FlipSpeechBubbleVertically()
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;
            if (tb != null && tb.SpeechBubble != null)
            {
                tb.FlipSpeechBubbleVertical();
            }

            this.RefreshPreviewWindow();
        }

        public void SetSpeechBubbleShadowSize(float size)
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;
            if (tb != null && tb.SpeechBubble != null)
            {
                tb.SetSpeechBubbleShadowSize(size);
            }

            this.RefreshPreviewWindow();
        }

	    /// <summary>
        /// Set speech bubble for selected textbox
	    /// </summary>
	    /// <param name="speechBubble"></param>
        public void SpeechBubbleSelected(BrataTia.ZuSpeechBubble speechBubble)
        {
            var bubble = speechBubble;
            var tb = this.SelectedTextbox;
            if (tb == null)
            {
                return;
            }
            if (tb.SpeechBubble != bubble)
            {
                this.SaveStateForUndo();

                if(tb != null)
                {
                    if(bubble != null)
                    {
                        tb.SpeechBubble = new BrataTia.ZuSpeechBubble(bubble);
                    }
                    else
                    {
                        tb.SpeechBubble = null;
                    }
                }
            }
            this.RefreshPreviewWindow();
        }

        public void BackgroundColorUpdated(ColorFillMode mode, ZuColor col1, ZuColor col2)
        {
            this.SaveStateForUndo();
            if (this.backgroundInfo == null)
                return;

            this.backgroundInfo.BackgroundFillMode = mode;
            this.backgroundInfo.BackgroundFirstColor = col1;
            this.backgroundInfo.BackgroundSecondColor = col2;
            this.backgroundInfo.BackgroundSolidColor = col1;

            this.SetBackgroundImage(this.backgroundInfo.CreateImage(Zu3DProject.theProject.CaptureFrameSize, Zu3DProject.theProject.ImageResizeMode));
            this.RefreshPreviewWindow();
        }

        public void BackgroundInfoSelected(ZuTitle.BackgroundImageInfo bkg)
        {
            this.SaveStateForUndo();
            if (bkg.ImageLocation == AutoGenerateInformation.ImageSource.Embedded)
            {
                var image = ZuImage.FromPackURI(bkg.EmbeddedImageUri);
                this.SetBackgroundImage(image);

                this.backgroundInfo.BackgroundFillMode = ColorFillMode.Image;
                this.backgroundInfo.EmbeddImgUri = bkg.EmbeddedImageUri;
                this.backgroundInfo.BackgroundImageLocation = AutoGenerateInformation.ImageSource.Embedded;
            }
            else
            {
                var image = ZuImage.FromFile(bkg.SourceImageFilename);
                this.SetBackgroundImage(image);

                this.backgroundInfo.BackgroundFillMode = ColorFillMode.Image;
                this.backgroundInfo.BackgroundImageLocation = AutoGenerateInformation.ImageSource.UserSelect;
                this.backgroundInfo.UserImagePath = bkg.SourceImageFilename;
            }
        }

        public void SetAlignment(BrataTia.HorizontalAlignment align)
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                tb.Alignment = align;
                if (!tb.Editing)
                    tb.ReCreateTextboxImage();
            }

            this.RefreshPreviewWindow();
        }

        public void SetFont(BrataTia.ZuFont fnt)
        {
            var tb = this.SelectedTextbox;
            if (tb != null && fnt != null)
            {
                tb.SetFont(fnt.Copy());
                if (!tb.Editing)
                {
                    tb.UpdateTextLines();
                    tb.ReCreateTextboxImage();
                }
            }

            this.RefreshPreviewWindow();
        }

        public void SetTextColour(ZuColor col)
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);
                tb.FillMode = TextPaintInfo.FillMode.Flat;
                tb.ForeColor = col;
                if (!tb.Editing)
                    tb.ReCreateTextboxImage();
            }
            this.RefreshPreviewWindow();
        }

        public void SetTextGradientColours(ZuColor col1, ZuColor col2)
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);
                tb.FillMode = TextPaintInfo.FillMode.GradientVert;
                tb.ForeColor = col1; // just in case...
                tb.FirstFillColour = col1;
                tb.SecondFillColour = col2;
                if (!tb.Editing)
                    tb.ReCreateTextboxImage();
            }
            this.RefreshPreviewWindow();
        }

        public void SetFontSize(double size)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                tb.SetFontSize(size);
                if (!tb.Editing)
                {
                    tb.UpdateTextLines();
                    tb.ReCreateTextboxImage();
                }
            }
            this.RefreshPreviewWindow();
        }

        public void SetShadowSize(float size)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);
                tb.ShadowOffset = new BrataTia.SizeF(size, size);
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetShadowOffset(BrataTia.SizeF size)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);
                tb.ShadowOffset = size;
                if (!tb.Editing)
                    tb.ReCreateTextboxImage();

                this.RefreshPreviewWindow();
            }
        }

        public void SetShadowBlur(float size)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);
                tb.ShadowRadius = size;
                if (!tb.Editing)
                    tb.ReCreateTextboxImage();

                this.RefreshPreviewWindow();
            }
        }

        public void SetShadow(bool on)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);
                tb.DropShadow = on;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetOutlineSize(float size)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);

                tb.OutlineSize = size;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetGlowSize(float size)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);

                tb.OuterGlowSize = size;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetOutlineParams(float size, ZuColor color)
        {
            this.SaveStateForUndo();

            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);

                tb.OutlineSize = size;
                tb.OutlineColour = color;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetShadowParams(float size, ZuColor color)
        {
            this.SaveStateForUndo();

            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);

                tb.ShadowOffset = new BrataTia.SizeF(size, size);
                tb.ShadowColour = color;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetShadowColor(ZuColor color)
        {
            this.SaveStateForUndo();

            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);

                tb.ShadowColour = color;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetGlowParams(float size, ZuColor color)
        {
            this.SaveStateForUndo();

            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                this.StopEditingTextBox(tb);

                tb.OuterGlowSize = size;
                tb.OuterGlowColour = color;
                if (!tb.Editing)
                {
                    tb.ReCreateTextboxImage();
                }
                this.RefreshPreviewWindow();
            }
        }

        public void SetAnimationType(ZuTitle.AnimationType type)
        {
            this.SaveStateForUndo();

            var tb = this.SelectedTextbox;
            if (tb == null)
                return;

            bool wasScrolling = tb.ScrollDirection != TitleTextBox.ScrollMode.None;

            switch (type)
            {
                case ZuTitle.AnimationType.None:
                    tb.TypeOut = false;
                    tb.ScrollDirection = TitleTextBox.ScrollMode.None;
                    break;

                case ZuTitle.AnimationType.Scrolling:
                    tb.TypeOut = false;
                    tb.ScrollDirection = TitleTextBox.ScrollMode.Up;
                    break;

                case ZuTitle.AnimationType.TypeOut:
                    tb.TypeOut = true;
                    tb.ScrollDirection = TitleTextBox.ScrollMode.None;
                    break;
            }

            if (!wasScrolling)
                this.theTitle.EntranceEffect = ZuTitle.TitleEffects.None;

            TheTitle.UpdateLengthAsRequired();
            TheTitle.ClearCachedImage();
            if (tb.ScrollDirection != TitleTextBox.ScrollMode.None || tb.TypeOut)
            {
                this.StartAnimationsBoxPreview();
            }
            this.RefreshPreviewWindow();
        }

        public void SetScrollSpeed(float speed)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
                tb.ScrollSpeed = speed;

            TheTitle.UpdateLengthAsRequired();
        }

        public void SetTypeOutSpeed(float speed)
        {
            var tb = this.SelectedTextbox;
            if (tb != null)
                tb.TypeOutFramesPerLetter = (int)speed;

            TheTitle.UpdateLengthAsRequired();
        }

        public void SetScrollDirection(TitleTextBox.ScrollMode direction)
        {
            this.SaveStateForUndo();
            var tb = this.SelectedTextbox;
            if (tb != null)
            {
                tb.ScrollDirection = direction;
            }
            this.RefreshPreviewWindow();
        }

        public void SetTitleEffect(TitleEffectLocation effectLocation, ZuTitle.TitleEffects effect)
        {
            this.SaveStateForUndo();

            if (effectLocation == TitleEffectLocation.Entrance)
            {
                TheTitle.EntranceEffect = effect;
            }
            else
                this.theTitle.ExitEffect = effect;

            this.ResetTicker();
            if(EntranceExitEffectChanged != null) EntranceExitEffectChanged(this, null);
        }
        public event EventHandler EntranceExitEffectChanged;

        public void SetTitleEffectSpeed(TitleEffectLocation effectLocation, float speed)
        {
            this.SaveStateForUndo();
            this.ResetTicker();
            if (effectLocation == TitleEffectLocation.Entrance)
                TheTitle.FadeInFrameCount = (int)speed;
            else
            {
                this.ResetTicker();
                TheTitle.FadeOutFrameCount = (int)speed;
            }
            if(EntranceExitEffectChanged != null) EntranceExitEffectChanged(this, null);
        }

        #endregion
#region private class UndoInfo
        private class UndoInfo
        {
            public ZuTitle title;
            public string Description;
            public int SelectedTabIndx;
            public AutoGenerateInformation BkgInfo;

            public void Dispose()
            {
                title.Dispose();
            }
        }
        #endregion
    }
}
