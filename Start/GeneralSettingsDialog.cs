/*
 * The dialog copies the settings' values into check boxes, a combo box and local fields when
 * built. The two numeric values change only through Prompt, via the Change buttons beside their
 * rows. Within this class the settings object is written only in Apply, field by field, and then
 * saved. Typing a ratio clears the auto-detect box, so Apply's mode and ratio agree with the
 * user's last choice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// Settings > General Settings: the InterfaceSettings values the project reads, and the
    /// project's aspect ratio, detected from the camera or the one given. The numbers are asked for
    /// through Prompt; OK writes them all to the settings (a given ratio through SetAspectRatio,
    /// which tells the project when it changes) and saves the settings.
    /// </summary>
    public class GeneralSettingsDialog : OkCancelDialog
    {
        /// <summary>
        /// Read once in the constructor and written back in Apply; no other member touches it.
        /// </summary>
        readonly InterfaceSettings settings;
        readonly CheckBox autoSave, scrollTimeline, drawPlayCursor, autoRatio;
        readonly ComboBox resizeMode = new ComboBox { MinWidth = 200 };
        readonly TextBlock pauseText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock ratioText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Working copies of the two prompted numbers, shown through ShowNumbers and written to the
        /// settings in Apply.
        /// </summary>
        int pauseBeforeLoopSeconds;
        double ratioWidth, ratioHeight;

        public GeneralSettingsDialog(InterfaceSettings settings) : base("_General_Settings")
        {
            this.settings = settings;
            autoSave = Check("lblAutoSaveProjectOnChange", settings.AutoSaveProjectOnChange);
            scrollTimeline = Check("lblScrollTimelineWhilePlaying", settings.ScrollTimelineWhilePlaying);
            drawPlayCursor = Check("lblDrawPlayCursorWhilstPlaying", settings.DrawPlayCursorWhilstPlaying);
            autoRatio = Check("lblAspectRatioAutoDetect", settings.AspectRatioMode == InterfaceSettings.AspectRatioModes.AutoDetect);
            // Each ResizeImageMode value gets one item, tagged with the value itself so Apply can
            // read it back from the Tag. The item matching the stored mode is preselected.
            foreach (ZuImageTools.ResizeImageMode mode in Enum.GetValues(typeof(ZuImageTools.ResizeImageMode)))
            {
                ComboBoxItem item = new ComboBoxItem { Content = LocalizeTools.GetString("lblResize" + mode), Tag = mode };
                resizeMode.Items.Add(item);
                if (mode == settings.NonConformingImagesMode)
                    resizeMode.SelectedItem = item;
            }
            pauseBeforeLoopSeconds = settings.PauseBeforeLoopSeconds;
            ratioWidth = settings.AspectRatioWidth;
            ratioHeight = settings.AspectRatioHeight;
            // Fills the two texts before the body is built, so the rows open showing the stored
            // values.
            ShowNumbers();

            SetBody(new StackPanel
            {
                Children =
                {
                    autoSave, scrollTimeline, drawPlayCursor,
                    Row("lblNonConformingImagesMode", resizeMode, null),
                    Row("lblPauseBeforeLoopSeconds", pauseText, AskPause),
                    Row("lblAspectRatio", ratioText, AskRatio), autoRatio,
                }
            });
        }

        static CheckBox Check(string label, bool value)
        {
            return new CheckBox { Content = LocalizeTools.GetString(label), IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
        }

        /// <summary>
        /// A label, the control or value beside it and, where a number is asked for, a button
        /// that asks for it.
        /// </summary>
        static StackPanel Row(string label, FrameworkElement value, Action change)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock { Text = LocalizeTools.GetString(label), Width = 200, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(value);
            // Only rows that pass an action get a Change button; the resize row passes null
            // because its combo box is edited in place.
            if (change != null)
            {
                Button button = new Button { Content = LocalizeTools.GetString("btnChange"), Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(8, 0, 8, 0) };
                // The lambda ignores the click's sender and arguments and just runs the row's
                // action.
                button.Click += (s, e) => change();
                row.Children.Add(button);
            }
            return row;
        }

        void ShowNumbers()
        {
            pauseText.Text = pauseBeforeLoopSeconds.ToString();
            // For example, a width of 16 and a height of 9 shows as "16 : 9".
            ratioText.Text = ratioWidth + " : " + ratioHeight;
        }

        void AskPause()
        {
            // The prompt keeps the value between 0 and 60 seconds. Null means it was cancelled,
            // which leaves the old value.
            double? seconds = Prompt.AskNumber("_General_Settings", "lblPauseBeforeLoopSeconds", pauseBeforeLoopSeconds, 0, 60);
            if (seconds != null)
                pauseBeforeLoopSeconds = (int)Math.Round(seconds.Value);
            ShowNumbers();
        }

        void AskRatio()
        {
            // Both sides are bounded from 1 to 10000, so neither side of the ratio can be zero.
            // Null means the prompt was cancelled.
            double[] ratio = Prompt.AskNumbers("_General_Settings", new[] { "lblAspectRatioWidth", "lblAspectRatioHeight" }, new[] { ratioWidth, ratioHeight }, 1, 10000);
            if (ratio != null)
            {
                ratioWidth = ratio[0];
                ratioHeight = ratio[1];
                // A typed ratio implies manual mode, so auto-detect is cleared; the user may tick
                // it again before pressing OK.
                autoRatio.IsChecked = false;
            }
            ShowNumbers();
        }

        protected override void Apply()
        {
            settings.AutoSaveProjectOnChange = autoSave.IsChecked == true;
            settings.ScrollTimelineWhilePlaying = scrollTimeline.IsChecked == true;
            settings.DrawPlayCursorWhilstPlaying = drawPlayCursor.IsChecked == true;
            // The Tag holds the enum value set in the constructor, so the label's text plays no
            // part here.
            settings.NonConformingImagesMode = (ZuImageTools.ResizeImageMode)((ComboBoxItem)resizeMode.SelectedItem).Tag;
            settings.PauseBeforeLoopSeconds = pauseBeforeLoopSeconds;
            // Auto-detect takes the ratio from the camera each time the capture size is set (setting
            // it again takes the camera's now); a given ratio lasts.
            settings.AspectRatioMode = autoRatio.IsChecked == true ? InterfaceSettings.AspectRatioModes.AutoDetect : InterfaceSettings.AspectRatioModes.Manual;
            if (settings.AspectRatioMode == InterfaceSettings.AspectRatioModes.Manual)
                settings.SetAspectRatio(ratioWidth, ratioHeight);
            else
                settings.CaptureFrameSize = settings.CaptureFrameSize;
            // Saved last, after every field is written, so the stored settings hold the whole
            // change at once.
            settings.Save();
        }
    }
}
