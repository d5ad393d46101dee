using System;
using System.Windows;
using System.Windows.Controls;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// The timeline's own controls: the zoom slider and the clip buttons (Split, Join, Reverse,
    /// Speed) in the bar above it, and the dialogs its context menu opens. Each dialog asks through
    /// Prompt and hands the answer to the project method that exists for it.
    /// </summary>
    public partial class MainWindow
    {
        readonly Slider zoomSlider = new Slider { Width = 150, SmallChange = 0.01, LargeChange = 0.1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        readonly Button splitButton = new Button();
        readonly Button joinButton = new Button();
        readonly Button reverseButton = new Button();
        readonly Button speedButton = new Button();
        // Set while the window itself moves the slider, so that only the user's moves zoom.
        bool settingZoom;

        /// <summary>
        /// Puts the clip buttons and the zoom slider into the bar, before its last control (the
        /// status line).
        /// </summary>
        void AddTimelineControls(Panel bar)
        {
            AddClipButton(bar, splitButton, "btnSplit", p => p.UserSplitTimelineObject());
            AddClipButton(bar, joinButton, "btnJoin", p => p.UserJoinSelectedClips());
            AddClipButton(bar, reverseButton, "btnReverse", p => p.UserReverseSelectedClips());
            AddClipButton(bar, speedButton, "btnSpeed", p => p.UserOpenChangeClipSpeedDialog());

            // From the most zoomed in (the minimum) to the whole film in view (the maximum).
            zoomSlider.Minimum = Zu3DProject.TimelineSliderMinValue;
            zoomSlider.ToolTip = LocalizeTools.GetString("lblTimelineZoom");
            zoomSlider.ValueChanged += (s, e) =>
            {
                if (proj != null && !settingZoom)
                    proj.SetScaleFromTimeLineSliderValue(e.NewValue, timeline.WindowSize, timeline.WindowScroll);
            };
            bar.Children.Insert(bar.Children.Count - 1, zoomSlider);
            timeline.Scroller.SizeChanged += (s, e) => RefreshZoomRange();
            RefreshTimelineControls();
        }

        void AddClipButton(Panel bar, Button button, string key, Action<Zu3DProject> action)
        {
            button.Content = LocalizeTools.GetString(key);
            button.Margin = new Thickness(10, 0, 0, 0);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.VerticalAlignment = VerticalAlignment.Center;
            button.Focusable = false;
            button.Click += (s, e) =>
            {
                if (proj == null)
                    return;
                action(proj);
                RefreshClipButtons();
            };
            bar.Children.Insert(bar.Children.Count - 1, button);
        }

        /// <summary>
        /// The project's calls for the timeline controls and for the context menu's dialogs.
        /// </summary>
        void SetTimelineDelegates(Zu3DProject p)
        {
            p.RefreshTimelineFunctionBtns = () => OnUi(RefreshClipButtons);
            // Added to the window's own handler: the zoom range follows the film's length.
            p.AnimationLengthChanged += () => OnUi(RefreshZoomRange);

            p.OpenChangeVideoTrackTransDialog = id =>
            {
                double? opacity = Prompt.AskNumber("_Set_transparency", "lblOpacity", p.GetVideoTrackTransparency(id), 0, 1);
                if (opacity != null)
                    p.SetVideoTrackTransparency(id, opacity.Value);
            };
            p.OpenChangeClipTransparencyDialog = () =>
            {
                double? opacity = Prompt.AskNumber("Set transparency", "lblOpacity", p.GetTransparencyOfSelectedClips(), 0, 1);
                if (opacity != null)
                    p.SetTransparencyOfSelectedClips(opacity.Value);
            };
            p.OpenChangeClipTransformsDialog = () =>
            {
                // The clip under the play cursor on the active track; without one there is nothing to edit.
                if (p.GetActiveVideoClipID() == Guid.Empty)
                    return;
                // A clip never flipped or transformed has no transform data: it starts from none.
                ZuMatrixData m = p.GetActiveClipTransforms() ?? new ZuMatrixData();
                RectangleF crop = p.GetActiveClipCrops();
                double[] v = Prompt.AskNumbers("Transform / Crop Clip",
                    new[] { "lblX", "lblY", "lblRotation", "lblXScale", "lblYScale", "lblCropX", "lblCropY", "lblCropWidth", "lblCropHeight" },
                    new[] { m.X, m.Y, m.Rotate, m.XScale, m.YScale, crop.X, crop.Y, crop.Width, crop.Height }, -100000, 100000);
                if (v == null)
                    return;
                p.SetActiveClipTransforms(new ZuMatrixData { X = v[0], Y = v[1], Rotate = v[2], XScale = v[3], YScale = v[4] });
                p.SetActiveClipCrops(new RectangleF(v[5], v[6], v[7], v[8]));
            };
            p.OpenTrimClip = () =>
            {
                Guid clip = p.GetActiveVideoClipID();
                if (clip == Guid.Empty)
                    return;
                double? start, end;
                p.GetActiveClipTrims(out start, out end);
                // Untrimmed shows as 0, as the clip itself keeps it; an end of 0 keeps the video's end.
                double[] v = Prompt.AskNumbers("Trim Clip", new[] { "lblStartSeconds", "lblEndSeconds" }, new[] { start ?? 0, end ?? 0 }, 0, 86400);
                if (v != null)
                    p.UpdateClipVideoTrims(clip, v[0], v[1] > 0 ? v[1] : (double?)null);
            };
            p.OpenHoldFrameDialog = point =>
            {
                double? frames = Prompt.AskNumber("_Hold_Frame", "lblFrameCount", 1, 1, 1000);
                if (frames != null)
                    p.UserHoldFrame(point, (int)Math.Round(frames.Value));
            };
            p.OpenChangeClipSpeedDialog = speed =>
            {
                double? factor = Prompt.AskNumber("dlgClipSpeed", "lblSpeedFactor", speed, 0.1, 10);
                if (factor != null)
                    p.UserChangeSpeedOfSelectedClips(factor.Value);
            };
            RefreshTimelineControls();
        }

        void RefreshTimelineControls()
        {
            RefreshZoomRange();
            RefreshClipButtons();
        }

        /// <summary>
        /// The slider runs to the zoom that shows the whole film in the timeline's width, and shows
        /// the project's present zoom.
        /// </summary>
        void RefreshZoomRange()
        {
            zoomSlider.IsEnabled = proj != null;
            if (proj == null)
                return;
            settingZoom = true;
            zoomSlider.Maximum = proj.GetTimelineSliderMaxValue(timeline.WindowSize.Width);
            zoomSlider.Value = proj.LinearGUITimelineScale;
            settingZoom = false;
        }

        /// <summary>
        /// Each clip button is enabled when the project says its action has something to act on.
        /// </summary>
        void RefreshClipButtons()
        {
            Zu3DProject p = proj;
            splitButton.IsEnabled = p != null && p.EnableSplitTimelineObjectButton();
            joinButton.IsEnabled = p != null && p.CanSelectedClipsBeJoined();
            reverseButton.IsEnabled = speedButton.IsEnabled = p != null && p.AreAnyClipsSelected();
        }
    }
}
