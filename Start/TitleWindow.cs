using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// The title dialog the project opens (Zu3DProject.OpenTitleWindowDialog) to make each kind of
    /// title or edit one. It drives the project's title editor, ZuTitleEditorHelper: the user types
    /// the text of the selected text box, picks a preset style, the entrance and exit effects and,
    /// for a speech bubble, its bubble, and sees the title in a preview. OK commits the title
    /// through the helper; Cancel commits nothing.
    /// </summary>
    public class TitleWindow : OkCancelDialog
    {
        readonly ZuTitleEditorHelper helper = new ZuTitleEditorHelper();
        readonly TextBox text = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60 };
        readonly ComboBox styles = new ComboBox();
        readonly ComboBox entrance = new ComboBox();
        readonly ComboBox exit = new ComboBox();
        readonly ComboBox bubbles = new ComboBox();
        readonly TitlePreview preview;

        /// <summary>
        /// Opens the dialog on the title (null for a new one) in the mode the project asks for.
        /// </summary>
        public static void Open(ZuTitle title, int startFrame, ZuTitle.TitleInitMode mode)
        {
            new TitleWindow(title, startFrame, mode).ShowDialog();
        }

        // The helper gives the window its title for the mode (SetWindowTitle).
        TitleWindow(ZuTitle title, int startFrame, ZuTitle.TitleInitMode mode) : base(null)
        {
            // As wide as the frame the title code lays titles out in, at the drawing frame's ratio.
            SizeF frame = Zu3DProject.theProject.TheInterfaceSettings.DrawingFrameSize;
            SizeF previewSize = new SizeF(ZuTitle.DEFAULT_FRAME_SIZE, ZuTitle.DEFAULT_FRAME_SIZE * frame.Height / frame.Width);
            preview = new TitlePreview(helper, previewSize);

            // The lists the helper picks from while it sets the title up. The first call of each
            // loads the list and gives null, the second gives it.
            foreach (TitleTextBox style in TitleTextBox.LoadPresetStyles() ?? TitleTextBox.LoadPresetStyles())
                styles.Items.Add(new ComboBoxItem { Content = LocalizeTools.GetString(style.Text), Tag = style });
            foreach (ZuTitle.TitleEffectInfo effect in ZuTitle.GetTitleEntranceExitEffects())
            {
                entrance.Items.Add(new ComboBoxItem { Content = effect.Name, Tag = effect.Effect });
                exit.Items.Add(new ComboBoxItem { Content = effect.Name, Tag = effect.Effect });
            }
            bool speechBubble = mode == ZuTitle.TitleInitMode.OverlaySpeechBubbles
                || mode == ZuTitle.TitleInitMode.EditTitle && title.TextBoxes.Any(tb => tb.SpeechBubble != null);
            List<ZuSpeechBubble> speechBubbles = speechBubble ? TitleTextBox.LoadSpeechBubbles() ?? TitleTextBox.LoadSpeechBubbles() : new List<ZuSpeechBubble>();
            // Item 0 takes the bubble away, item i is bubble i - 1, as SelectSpeechBubble counts.
            // GetSampleImage also builds each bubble's path from its segments, which a bubble read
            // on this thread lacks (ZuSpeechBubble leaves it cached for a thread transfer).
            bubbles.Items.Add(new ComboBoxItem { Content = LocalizeTools.GetString("None") });
            foreach (ZuSpeechBubble bubble in speechBubbles)
                bubbles.Items.Add(new ComboBoxItem { Content = new Image { Source = new DrawingImage((DrawingGroup)bubble.GetSampleImage(new SizeF(90, 60), 0.5f)), Width = 90, Height = 60 }, Tag = bubble });

            helper.SetWindowTitle = t => Title = t;
            helper.SelectPresetStyle = name => styles.SelectedItem = styles.Items.Cast<ComboBoxItem>().FirstOrDefault(i => ((TitleTextBox)i.Tag).Text == name);
            helper.GetSelectedStyle = () => styles.SelectedItem == null ? null : (TitleTextBox)((ComboBoxItem)styles.SelectedItem).Tag;
            helper.SelectSpeechBubble = index => bubbles.SelectedIndex = index;
            helper.SetBackgroundImage = image => preview.BackgroundImage = image;
            helper.RefreshPreviewWindow = preview.InvalidateVisual;
            helper.GetCurrentEditingTextBoxText = () => text.Text;
            helper.Init(mode, title, startFrame, previewSize);

            // The text box the dialog edits: the selected one, else the first.
            if (helper.SelectedTextbox == null && helper.TheTitle.TextBoxes.Count > 0)
                helper.TheTitle.TextBoxes[0].Selected = true;
            TitleTextBox box = helper.SelectedTextbox;
            text.Text = box != null ? box.Text : "";
            text.IsEnabled = box != null;
            entrance.SelectedItem = entrance.Items.Cast<ComboBoxItem>().First(i => (ZuTitle.TitleEffects)i.Tag == helper.TheTitle.EntranceEffect);
            exit.SelectedItem = exit.Items.Cast<ComboBoxItem>().First(i => (ZuTitle.TitleEffects)i.Tag == helper.TheTitle.ExitEffect);
            if (mode == ZuTitle.TitleInitMode.EditTitle && box != null && box.SpeechBubble != null)
                bubbles.SelectedIndex = speechBubbles.IndexOf(box.SpeechBubble) + 1;

            // What the user changes from here goes to the helper.
            text.TextChanged += (s, e) => HandOverText();
            styles.SelectionChanged += (s, e) => helper.PresetStyleSelected(helper.GetSelectedStyle());
            entrance.SelectionChanged += (s, e) => helper.SetTitleEffect(ZuTitleEditorHelper.TitleEffectLocation.Entrance, (ZuTitle.TitleEffects)((ComboBoxItem)entrance.SelectedItem).Tag);
            exit.SelectionChanged += (s, e) => helper.SetTitleEffect(ZuTitleEditorHelper.TitleEffectLocation.Exit, (ZuTitle.TitleEffects)((ComboBoxItem)exit.SelectedItem).Tag);
            bubbles.SelectionChanged += (s, e) => helper.SpeechBubbleSelected((ZuSpeechBubble)((ComboBoxItem)bubbles.SelectedItem).Tag);

            Grid grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            AddRow(grid, "lblTitleText", text);
            AddRow(grid, "lblPresetStyle", styles);
            AddRow(grid, "lblEntranceEffect", entrance);
            AddRow(grid, "lblExitEffect", exit);
            if (speechBubble)
                AddRow(grid, "lblSpeechBubble", bubbles);

            SetBody(new StackPanel { Children = { preview, grid } });
            Loaded += (s, e) => { text.Focus(); text.SelectAll(); };
        }

        /// <summary>
        /// OK commits the title: the undo entry, the background clip where the mode has one, the
        /// title in the project's titles.
        /// </summary>
        protected override void Apply()
        {
            helper.CommitTitle();
        }

        /// <summary>
        /// The typed text goes to the selected text box the way the helper takes an edit: the box
        /// is in editing state and the helper's StopEditingTextBox reads the text
        /// (GetCurrentEditingTextBoxText), lays it out and refreshes the preview. CommitTitle ends
        /// any edit the same way.
        /// </summary>
        void HandOverText()
        {
            TitleTextBox box = helper.SelectedTextbox;
            box.Editing = true;
            helper.StopEditingTextBox(box);
        }

        /// <summary>
        /// The title as the helper holds it, on the background the helper gives (grey for the
        /// overlay titles, which have none), at the preview size the helper lays it out in.
        /// </summary>
        class TitlePreview : FrameworkElement
        {
            readonly ZuTitleEditorHelper helper;
            readonly SizeF size;
            public ZuImage BackgroundImage;

            public TitlePreview(ZuTitleEditorHelper helper, SizeF size)
            {
                this.helper = helper;
                this.size = size;
                Width = size.Width;
                Height = size.Height;
            }

            protected override void OnRender(DrawingContext dc)
            {
                RectangleF frame = new RectangleF(0, 0, size.Width, size.Height);
                dc.DrawRectangle(Brushes.DimGray, null, new Rect(0, 0, size.Width, size.Height));
                if (helper.TheTitle == null)
                    return;
                BrataTiaContext g = new BrataTiaContext(dc, frame);
                if (BackgroundImage != null)
                    g.DrawImage(BackgroundImage, frame, false, false);
                helper.TheTitle.DrawTitleImage(g, true, -1, size);
            }
        }
    }
}
