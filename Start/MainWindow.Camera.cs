using System;
using System.Windows;
using System.Windows.Controls;
using BeldaRex;
using BrataTia;
using ZuCamera;

namespace Start
{
    /// <summary>
    /// The window's camera jobs: the stand-in camera it creates from the stored camera settings,
    /// the Camera tab (take, onion skin, auto-capture, timelapse) and Settings > Camera Settings.
    /// </summary>
    public partial class MainWindow
    {
        CheckBox autoCaptureBox;
        TimelapseWindow timelapseWindow;

        /// <summary>
        /// Creates the camera with the settings in use, and has the live timer check for an
        /// auto-capture while it is on and the live image shows. The check runs on the window's
        /// thread, where its continuation (which takes the frame) comes back to.
        /// </summary>
        void SetupCamera()
        {
            camera = CreateCamera(CameraSettingsInUse());
            liveTimer.Tick += (s, e) =>
            {
                if (proj != null && ZuAutoCapture.Instance.AutoCapture && proj.DrawLiveImage)
                    ZuAutoCapture.Instance.CheckForAutoCapture();
            };
        }

        /// <summary>
        /// The last used camera settings where there are some, else the capture size and frame
        /// rate the settings give by default.
        /// </summary>
        InterfaceSettings.CameraSettings CameraSettingsInUse()
        {
            return settings.LastUsedCameraSettings() ?? new InterfaceSettings.CameraSettings
            {
                MonikerString = StandInCamera.MonikerString,
                FrameSize = new System.Drawing.Size((int)settings.CaptureFrameSize.Width, (int)settings.CaptureFrameSize.Height),
                RefreshRate = (int)InterfaceSettings.DefaultCaptureFrameRate,
            };
        }

        /// <summary>
        /// A stand-in camera of the given size and frame rate. The capture size follows it (in
        /// AutoDetect mode the project's frame takes its aspect ratio) and the live view redraws
        /// at its frame rate.
        /// </summary>
        StandInCamera CreateCamera(InterfaceSettings.CameraSettings cameraSettings)
        {
            settings.CaptureFrameSize = new SizeF(cameraSettings.FrameSize.Width, cameraSettings.FrameSize.Height);
            liveTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / cameraSettings.RefreshRate);
            return new StandInCamera(cameraSettings.FrameSize.Width, cameraSettings.FrameSize.Height, cameraSettings.RefreshRate);
        }

        /// <summary>
        /// The Camera tab: Take, the onion-skin slider, the auto-capture check box and Timelapse.
        /// </summary>
        UIElement CameraTab()
        {
            Button take = new Button { Content = LocalizeTools.GetString("btnTake"), Margin = new Thickness(0, 0, 0, 10) };
            take.Click += (s, e) => { if (proj != null) proj.UserCaptureNewImage(1); };

            // The more onion skin, the less opaque the live image over the previous frame.
            Slider onionSkin = new Slider { Minimum = 0, Maximum = 1, Value = 1 - ZuLiveImage.Instance.LiveImageAlpha, Margin = new Thickness(0, 0, 0, 10) };
            onionSkin.ValueChanged += (s, e) => { ZuLiveImage.Instance.LiveImageAlpha = 1 - e.NewValue; Refresh(filmView); };

            autoCaptureBox = new CheckBox { Content = LocalizeTools.GetString("lblAutoCapture"), IsChecked = ZuAutoCapture.Instance.AutoCapture, Margin = new Thickness(0, 0, 0, 10) };
            autoCaptureBox.Checked += (s, e) => ZuAutoCapture.Instance.AutoCapture = true;
            autoCaptureBox.Unchecked += (s, e) => ZuAutoCapture.Instance.AutoCapture = false;

            Button timelapse = new Button { Content = LocalizeTools.GetString("btnTimelapse") };
            timelapse.Click += (s, e) => { if (proj != null) proj.UserOpenTimelapseDialog(); };

            return new StackPanel
            {
                Margin = new Thickness(10),
                Children = { take, new TextBlock { Text = LocalizeTools.GetString("lblOnionSkin") }, onionSkin, autoCaptureBox, timelapse },
            };
        }

        /// <summary>
        /// A captured frame reopens the auto-capture's gate with a copy of the live image it was
        /// taken from (the new frame holds no image yet: it saves its own on a worker task); the
        /// timelapse dialog is the window's one, opened or brought to the front.
        /// </summary>
        void SetCameraDelegates(Zu3DProject p)
        {
            p.FrameCaptured = frame =>
            {
                ChromaKey[] keys;
                ZuImage image = ZuLiveImage.Instance.CaptureImage(out keys);
                if (image == null)
                    return;
                ZuAutoCapture.Instance.ImageCaptured(image);
                image.Dispose();
            };
            p.OpenTimelapseDialog = () => OnUi(() =>
            {
                if (timelapseWindow == null)
                {
                    timelapseWindow = new TimelapseWindow { Owner = this };
                    timelapseWindow.Closed += (s, e) => timelapseWindow = null;
                    timelapseWindow.Show();
                }
                timelapseWindow.Activate();
            });
        }

        /// <summary>
        /// A running timelapse captures into the current project on every interval: closing its
        /// window stops it. The project turned auto-capture off as it closed.
        /// </summary>
        void ClearCameraDelegates()
        {
            if (timelapseWindow != null)
                timelapseWindow.Close();
            if (autoCaptureBox != null)
                autoCaptureBox.IsChecked = ZuAutoCapture.Instance.AutoCapture;
        }

        /// <summary>
        /// Settings > Camera Settings: asks the capture size, then the frame rate, stores them as
        /// the stand-in camera's settings (so they are the last used) and restarts the camera
        /// with them.
        /// </summary>
        void OnSettingsCaptureSettings()
        {
            InterfaceSettings.CameraSettings inUse = CameraSettingsInUse();
            double[] size = Prompt.AskNumbers("_Camera_Settings", new[] { "lblCaptureWidth", "lblCaptureHeight" },
                new double[] { inUse.FrameSize.Width, inUse.FrameSize.Height }, 16, 4096);
            if (size == null)
                return;
            double? frameRate = Prompt.AskNumber("_Camera_Settings", "lblFrameRate", inUse.RefreshRate, 1, 60);
            if (frameRate == null)
                return;

            InterfaceSettings.CameraSettings chosen = new InterfaceSettings.CameraSettings
            {
                MonikerString = StandInCamera.MonikerString,
                FrameSize = new System.Drawing.Size((int)size[0], (int)size[1]),
                RefreshRate = (int)frameRate,
            };
            settings.StoreCameraSettings(chosen);
            camera.Stop();
            camera = CreateCamera(chosen);
            if (liveTimer.IsEnabled)
                camera.Start();
        }
    }
}
