using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BeldaRex;
using BrataTia;
using ZuCamera;
using ZuControls;

namespace Start
{
    /// <summary>
    /// The main window. Whenever a project is set (Zu3DProject.SetProjectDelegates) it hands the
    /// project the delegates the project calls on its window; it shows the film view and the
    /// timeline, the main menu of ZuMainMenuController, the tabs of ZuMainTabHelper and a play
    /// button, and passes keys through the shortcut list to the project.
    /// </summary>
    public partial class MainWindow : Window
    {
        string licenceState;
        readonly InterfaceSettings settings;
        readonly ZuMainMenuController menuController = new ZuMainMenuController();
        readonly Menu menu = new Menu();
        readonly FilmView filmView = new FilmView();
        readonly TimelineView timeline = new TimelineView();
        readonly ZuTabCtrl tabs = new ZuTabCtrl();
        readonly ZuMainTabHelper tabHelper = new ZuMainTabHelper(new RectangleF(0, 0, ZuMainTabHelper.MW, 400));
        readonly ZuButton playButton = new ZuButton();
        readonly TextBlock status = new TextBlock();
        StandInCamera camera;
        WindowState stateBeforeFullScreen;
        readonly DispatcherTimer playTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(10) };
        readonly DispatcherTimer liveTimer = new DispatcherTimer();
        readonly Stopwatch clock = Stopwatch.StartNew();
        // What the project last said of its undo and redo entries: the text to add to the item's
        // own, and whether it can be done.
        readonly Dictionary<ShortCutKeyActions, KeyValuePair<string, bool>> undoRedo = new Dictionary<ShortCutKeyActions, KeyValuePair<string, bool>>();

        private Zu3DProject proj
        {
            get { return Zu3DProject.theProject; }
        }

        public MainWindow(string projectFile)
        {
            CheckLicence();

            InterfaceSettings.Load();
            settings = InterfaceSettings.TheInterfaceSettings;
            SetupCamera();
            liveTimer.Tick += (s, e) => filmView.InvalidateVisual();
            playTimer.Tick += (s, e) => proj.TimerLoopTick();

            playButton.Width = 60;
            playButton.Height = 40;
            playButton.Content = new Path { Data = Geometry.Parse("M0,0 L12,7 L0,14 Z"), Fill = Brushes.Black };
            playButton.Click += (s, e) => { if (proj != null) proj.UserTogglePlay(Zu3DProject.PlayButton.Blue); };
            status.VerticalAlignment = VerticalAlignment.Center;
            status.Margin = new Thickness(10, 0, 0, 0);
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, Children = { playButton, status } };
            AddTimelineControls(bar);

            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ZuMainTabHelper.MW) });
            Grid.SetColumn(tabs, 1);
            body.Children.Add(filmView);
            body.Children.Add(tabs);

            timeline.Scroller.Height = settings.nTimeLineSplitterHeight;
            DockPanel.SetDock(menu, Dock.Top);
            DockPanel.SetDock(timeline.Scroller, Dock.Bottom);
            DockPanel.SetDock(bar, Dock.Bottom);
            Content = new DockPanel { Children = { menu, timeline.Scroller, bar, body } };
            // None of the window's own controls keeps the keyboard focus after a click (as the play
            // and clip buttons do), so Space, the arrows and the other film keys reach OnKeyDown.
            foreach (Type type in new[] { typeof(Button), typeof(System.Windows.Controls.Primitives.ToggleButton), typeof(RadioButton), typeof(CheckBox),
                typeof(Slider), typeof(ComboBox), typeof(ListBox), typeof(ListBoxItem), typeof(ScrollViewer) })
                Resources.Add(type, new Style(type) { Setters = { new Setter(FocusableProperty, false) } });
            Width = 1100;
            Height = 760;

            tabHelper.SetupGraphics = SetupTabs;
            tabHelper.UpdateCurrentView = refresh => tabs.CurTabIndex = tabHelper.CurrentTabIndex;
            tabs.TabChanged += (s, e) => tabHelper.CurrentTabIndex = tabs.CurTabIndex;
            tabHelper.SetupTabs(true);

            // The menu's own handlers; the ones bound to a project the controller sets itself.
            menuController.OnFileNew = NewProject;
            menuController.OnFileClose = CloseProject;
            menuController.OnFileExit = Close;
            SetFileAndHelpHandlers();
            SetSettingsMenuHandlers();
            menuController.OnSettingsCaptureSettings = OnSettingsCaptureSettings;
            SetMediaMenuHandlers();
            menuController.Setup();
            BuildMenu();
            menu.AddHandler(MenuItem.SubmenuOpenedEvent, new RoutedEventHandler((s, e) => RefreshMenu((MenuItem)e.OriginalSource)));

            Zu3DProject.SetProjectDelegates += (s, e) => SetProjectDelegates();
            Zu3DProject.ClearProjectDelegates += (s, e) => ClearProjectDelegates();
            SetTitle();

            Loaded += (s, e) =>
            {
                if (!StartNetworkSession())
                    return;
                if (projectFile != null)
                    OpenProject(projectFile);
                else
                    NewProject();
            };
            Closing += (s, e) =>
            {
                CloseProject();
                ZuRegistration.StopRecordingActiveSession();
                if (settings.SaveInterfaceOnClose)
                    settings.Save();
            };
        }

        #region Project
        /// <summary>
        /// Opens the project file through the project's own opener, which reads it on a worker
        /// thread; a failure shows in the status line.
        /// </summary>
        void OpenProject(string projectFile, string displayName = null)
        {
            Zu3DProject.ZuProjectAsyncOpener opener = new Zu3DProject.ZuProjectAsyncOpener();
            opener.ProjectLoaded = p => Dispatcher.Invoke(() => Zu3DProject.FinishedLoadingAysncProject(p, settings));
            opener.ProjectLoadingFailed = message => Dispatcher.Invoke(() => status.Text = message);
            opener.OpenProjectAsync(projectFile, null, displayName);
        }

        void NewProject()
        {
            CloseProject();
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Films");
            Zu3DProject.NewProject("Film", folder, settings, ZuColor.White);
        }

        void CloseProject()
        {
            if (proj == null)
                return;
            // Always: the background save an edit starts holds the project as it was before the
            // edit, yet clears the dirty flag when it ends.
            proj.SaveProject(false);
            if (proj.TheProjectSyncer != null)
                proj.TheProjectSyncer.Sync();
            Zu3DProject.Close();
        }

        /// <summary>
        /// The delegates the project calls on its window.
        /// </summary>
        void SetProjectDelegates()
        {
            Zu3DProject p = proj;
            p.GetFilmViewWindowSize = () => filmView.FrameSize;
            p.GetTimeLineWindowSize = () => OnUi(() => timeline.WindowSize);
            p.GetTimeLineWindowScroll = () => OnUi(() => timeline.WindowScroll);
            p.UpdateTimelineScroll = scroll => OnUi(() =>
            {
                timeline.Scroller.ScrollToHorizontalOffset(scroll.X);
                timeline.Scroller.ScrollToVerticalOffset(scroll.Y);
            });
            // The scroll viewer keeps the scroll within the timeline, so it never goes left of the start.
            p.UpdateTimelineXScroll = (x, fromLeft, allowNegative) => OnUi(() => timeline.Scroller.ScrollToHorizontalOffset(x - fromLeft * timeline.WindowSize.Width));
            p.UpdateTimeLineSize = size => OnUi(() => timeline.SetSize(size));
            p.AnimationLengthChanged = () => OnUi(timeline.Resize);

            SetDrawingDelegates(p);

            p.RefreshPartialFilmView = mode => Refresh(filmView);
            p.RefreshTimeLine = () => Refresh(timeline);
            p.RefreshTimeLineRect = rect => Refresh(timeline);
            // Added to the project's own handler, which fits the drawing layer to the new ratio.
            p.ProjectAspectRatioChanged += () => Refresh(filmView);
            p.ChangeCursor = cursor => OnUi(() => filmView.Cursor = timeline.Cursor = CursorHelper.ToCursor(cursor));
            p.InvokeOnMainThread = action => Dispatcher.Invoke(action);
            p.OpenOpenProjectDialog = OpenProjectDialog;
            p.OpenNewProjectDialog = NewProject;
            p.ToggleFullScreen = ToggleFullScreen;

            p.StartLiveView = () => OnUi(() => { camera.Start(); liveTimer.Start(); });
            p.StopLiveView = () => OnUi(() => { camera.Stop(); liveTimer.Stop(); });
            p.RequestFrameCaptured = frames => p.CaptureNewImageFromLiveImage(frames);
            SetCameraDelegates(p);

            // Playback: the project works out the frame from the clock on every tick while it plays.
            p.GetMillisecondTimeStamp = () => clock.Elapsed.TotalMilliseconds;
            p.PlayBackStarted = () => OnUi(() => { playTimer.Start(); playButton.Selected = true; });
            p.PlayBackStopped = () => OnUi(() => { playTimer.Stop(); playButton.Selected = false; });

            undoRedo[ShortCutKeyActions.Undo] = new KeyValuePair<string, bool>("", false);
            undoRedo[ShortCutKeyActions.Redo] = new KeyValuePair<string, bool>("", false);
            p.UpdateUndoMenuItem = (text, enabled) => OnUi(() => undoRedo[ShortCutKeyActions.Undo] = new KeyValuePair<string, bool>(text, enabled));
            p.UpdateRedoMenuItem = (text, enabled) => OnUi(() => undoRedo[ShortCutKeyActions.Redo] = new KeyValuePair<string, bool>(text, enabled));
            p.OpenTitleWindowDialog = TitleWindow.Open;
            SetMediaDelegates(p);

            SetTimelineDelegates(p);
            BuildMenu();
            SetTitle();
            timeline.Resize();
            p.StartLiveView();
            Refresh(filmView);
        }

        void ClearProjectDelegates()
        {
            camera.Stop();
            liveTimer.Stop();
            playTimer.Stop();
            ClearCameraDelegates();
            undoRedo.Clear();
            RefreshTimelineControls();
            RefreshSoundList();
            SetTitle();
            Refresh(filmView);
            Refresh(timeline);
        }

        /// <summary>
        /// Full screen (F11): the window loses its frame and fills the screen, then goes back to
        /// its frame and the state it had.
        /// </summary>
        void ToggleFullScreen()
        {
            if (WindowStyle == WindowStyle.None)
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = stateBeforeFullScreen;
                return;
            }
            stateBeforeFullScreen = WindowState;
            // Normal first: a window maximised with its frame keeps clear of the taskbar.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }

        void SetTitle()
        {
            Title = (proj != null ? proj.ProjectDisplayName + " - " : "") + licenceState;
        }

        void Refresh(UIElement view)
        {
            Dispatcher.BeginInvoke(new Action(view.InvalidateVisual));
        }

        void OnUi(Action action)
        {
            Dispatcher.Invoke(action);
        }

        T OnUi<T>(Func<T> get)
        {
            return Dispatcher.Invoke(get);
        }
        #endregion

        #region Menu, keys and tabs
        void BuildMenu()
        {
            menu.Items.Clear();
            foreach (ZuMenuItem item in menuController.MenuItems)
                menu.Items.Add(MakeMenuItem(item));
        }

        object MakeMenuItem(ZuMenuItem item)
        {
            if (item.IsSeparator)
                return new Separator();
            MenuItem mi = new MenuItem { Header = item.DisplayText, Tag = item, InputGestureText = settings.ShortCutKeys.KeyForAction(item.ShortcutKey) ?? "" };
            if (item.SubItems != null)
                foreach (ZuMenuItem sub in item.SubItems)
                    mi.Items.Add(MakeMenuItem(sub));
            else if (item.OnClickAction != null)
                mi.Click += (s, e) => { e.Handled = true; item.OnClickAction(); };
            return mi;
        }

        /// <summary>
        /// An item's enabled and checked state is asked for each time its menu opens; an item with
        /// nothing to do is disabled.
        /// </summary>
        void RefreshMenu(MenuItem parent)
        {
            foreach (MenuItem mi in parent.Items.OfType<MenuItem>())
            {
                ZuMenuItem item = (ZuMenuItem)mi.Tag;
                KeyValuePair<string, bool> said;
                bool undoOrRedo = undoRedo.TryGetValue(item.ShortcutKey, out said);
                mi.Header = undoOrRedo && said.Key != "" ? item.DisplayText + " " + said.Key : item.DisplayText;
                mi.IsEnabled = (item.OnClickAction != null || item.SubItems != null)
                    && (item.IsEnabled == null || item.IsEnabled()) && (!undoOrRedo || said.Value);
                if (item.IsChecked != null && mi.IsEnabled)
                    mi.IsChecked = item.IsChecked();
            }
        }

        /// <summary>
        /// A key the shortcut list knows (for the project's current mode) is carried out by the
        /// project, and what it says of it shows in the status line.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (proj == null || e.Handled)
                return;
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            ZuShortCutKey key = settings.ShortCutKeys.FindKey(KeyChar(e.Key, shift, ctrl), (int)e.Key, shift, ctrl, proj.CurrentShortCutKeyMode);
            if (key != null)
            {
                status.Text = proj.CarryOutKeyDownAction(key);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The character of the keys the shortcut list names by character: letters (upper case
        /// with Shift, or with Caps Lock unless Ctrl is held, since the list names its Ctrl
        /// shortcuts in lower case), minus and plus.
        /// </summary>
        static char KeyChar(Key key, bool shift, bool ctrl)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                char c = (char)('a' + (key - Key.A));
                return shift ^ (!ctrl && Keyboard.IsKeyToggled(Key.CapsLock)) ? char.ToUpper(c) : c;
            }
            if (key == Key.OemMinus || key == Key.Subtract)
                return '-';
            if (key == Key.OemPlus || key == Key.Add)
                return '+';
            return '\0';
        }

        /// <summary>
        /// One tab of the tab control for each tab the helper lists, with its icon where the
        /// program has one.
        /// </summary>
        void SetupTabs()
        {
            tabs.TabContentViews.Clear();
            tabs.TabImages.Clear();
            // Lays out the tab hit rectangles, which GetTabIconInfo places the icons in.
            tabHelper.GetMainTabAreaPath(true).Dispose();
            for (int i = 0; i < tabHelper.totalNumTabs; i++)
            {
                RectangleF iconRect;
                ZuImage icon;
                string name;
                tabHelper.GetTabIconInfo(i, out iconRect, out icon, out name);
                if (icon != null)
                    tabs.TabImages.Add(icon);
                tabs.TabContentViews.Add(new UserControl { Content = new TextBlock { Text = LocalizeTools.GetString(name), Margin = new Thickness(10) } });
                SetDrawingTabContent(name, tabs.TabContentViews[i]);
                if (name == "tab" + ZuMainTabHelper.TabType.Camera)
                    tabs.TabContentViews[i].Content = CameraTab();
                if (name == "tab" + ZuMainTabHelper.TabType.Sound)
                    tabs.TabContentViews[i].Content = SoundTab();
            }
            tabs.CurTabIndex = tabHelper.CurrentTabIndex;
        }
        #endregion
    }
}
