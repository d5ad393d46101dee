using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using BeldaRex;
using BrataTia;

namespace Start
{
    /// <summary>
    /// The Drawing and Chroma tabs: a button for each of the project's drawing and chroma tools,
    /// the brush settings, the colours, shape fill, line width and fill tolerance the project asks
    /// its window for, the selection's actions, and the chroma keys of the current frame (or of
    /// the live image) with their tolerances.
    /// </summary>
    public partial class MainWindow
    {
        static readonly ZuColor[] Palette = { ZuColor.Black, ZuColor.White, ZuColor.Gray, ZuColor.Red, ZuColor.Orange, ZuColor.Yellow,
            ZuColor.Green, ZuColor.Blue, ZuColor.Cyan, ZuColor.Purple, ZuColor.HotPink, ZuColor.Brown };
        static readonly ZuBrush.BrushShape[] BrushShapes = { ZuBrush.BrushShape.Circle, ZuBrush.BrushShape.Square, ZuBrush.BrushShape.Triangle, ZuBrush.BrushShape.Octagon };
        static readonly DrawingLayer.ShapeFillMode[] FillModes = { DrawingLayer.ShapeFillMode.LineAndFill, DrawingLayer.ShapeFillMode.NoFill, DrawingLayer.ShapeFillMode.NoLine };
        // The chroma tools UserSelectChromaTool handles.
        static readonly Zu3DProject.ChromaTools[] ChromaToolButtons = { Zu3DProject.ChromaTools.Replacer, Zu3DProject.ChromaTools.Rubber,
            Zu3DProject.ChromaTools.MagicRubber, Zu3DProject.ChromaTools.RectangleSelect, Zu3DProject.ChromaTools.LassoSelect, Zu3DProject.ChromaTools.MagicWandSelect };

        // What the project asks for when it draws with the brush or a shape, or fills.
        ZuColor lineColour = ZuColor.Black;
        ZuColor fillColour = ZuColor.White;
        DrawingLayer.ShapeFillMode fillMode = DrawingLayer.ShapeFillMode.LineAndFill;
        int lineWidth = 2;
        int fillTolerance = 32;

        // The controls that show the project's state; made again whenever the tabs are.
        readonly List<RadioButton> toolButtons = new List<RadioButton>();
        Slider drawingSize, drawingSoftness, chromaSize, chromaSoftness;
        ComboBox chromaShape;
        ToggleButton transformMode;
        StackPanel chromaKeys;
        Button autoChroma;

        /// <summary>
        /// Gives the Drawing and Chroma tabs their content (called for each tab SetupTabs makes).
        /// </summary>
        void SetDrawingTabContent(string tabName, UserControl view)
        {
            if (tabName == "tab" + ZuMainTabHelper.TabType.Drawing)
                view.Content = Scrolled(DrawingTab());
            else if (tabName == "tab" + ZuMainTabHelper.TabType.Chroma)
                view.Content = Scrolled(ChromaTab());
        }

        /// <summary>
        /// The project's drawing delegates: colours, fill and line from the Drawing tab, and the
        /// tabs' refresh when the keys, the current frame or the selection's transform mode change.
        /// </summary>
        void SetDrawingDelegates(Zu3DProject p)
        {
            p.GetBrushForegroundColor = () => lineColour;
            p.GetBrushBackgroundColor = () => fillColour;
            p.GetShapeFillMode = () => fillMode;
            p.GetShapeLineWidth = () => lineWidth;
            p.GetFillTolerance = () => fillTolerance;
            p.ChromaKeysChanged = () => Dispatcher.BeginInvoke(new Action(RefreshChromaKeys));
            // Another frame has its own keys (and cancels a colour pick). A hidden Chroma tab reads
            // them when it shows, so playback does not rebuild it on every frame.
            p.CurrentFrameChanged = () => Dispatcher.BeginInvoke(new Action(() => { if (chromaKeys != null && chromaKeys.IsVisible) RefreshChromaKeys(); }));
            p.SelectionTransformModeChanged = on => OnUi(() => { if (transformMode != null) transformMode.IsChecked = on; });
            // A project starts with no tool chosen, and its brushes with the default settings.
            CheckTool(null);
            int radius;
            double fuzzy;
            p.GetBrushSettings(Zu3DProject.DrawingTools.None, out radius, out fuzzy);
            ShowBrush(drawingSize, drawingSoftness, radius, fuzzy);
            ShowBrush(chromaSize, chromaSoftness, radius, fuzzy);
            RefreshChromaKeys();
        }

        #region Drawing tab
        UIElement DrawingTab()
        {
            StackPanel panel = new StackPanel();
            WrapPanel tools = new WrapPanel();
            foreach (Zu3DProject.DrawingTools tool in Enum.GetValues(typeof(Zu3DProject.DrawingTools)))
            {
                if (tool == Zu3DProject.DrawingTools.ImportSprite)
                    tools.Children.Add(ProjectButton("btn" + tool, ImportSprite));
                else
                    tools.Children.Add(ToolButton(tool, p => SelectDrawingTool(p, tool)));
            }
            panel.Children.Add(tools);

            drawingSize = AddSlider(panel, "lblBrushSize", 1, 100, 1, v => OnProject(p => p.UserChangeBrushSize((int)v)));
            drawingSoftness = AddSlider(panel, "lblBrushSoftness", 0, 1, 0, v => OnProject(p => p.UserChangeBrushFuzzy(v)));
            panel.Children.Add(Label("lblBrushShape"));
            panel.Children.Add(Choice(BrushShapes, "lblShape", -1, shape => OnProject(p => p.UserChangeBrushShape(shape))));

            panel.Children.Add(Label("lblLineColour"));
            panel.Children.Add(PaletteRow(() => lineColour, c => lineColour = c));
            panel.Children.Add(Label("lblFillColour"));
            panel.Children.Add(PaletteRow(() => fillColour, c => fillColour = c));
            panel.Children.Add(Label("lblFillMode"));
            panel.Children.Add(Choice(FillModes, "lbl", Array.IndexOf(FillModes, fillMode), mode => fillMode = mode));
            AddSlider(panel, "lblLineWidth", 1, 20, lineWidth, v => lineWidth = (int)v);
            AddSlider(panel, "lblFillTolerance", 0, 255, fillTolerance, v => fillTolerance = (int)v);

            transformMode = new ToggleButton { Content = LocalizeTools.GetString("btnTransformMode"), Margin = new Thickness(2) };
            transformMode.Click += (s, e) =>
            {
                OnProject(p => p.UserEnableSelectionTransformMode(transformMode.IsChecked == true));
                // The project refuses transform mode while no area is selected.
                transformMode.IsChecked = proj != null && proj.IsSelectionTransformModeOn();
            };
            panel.Children.Add(new WrapPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Children =
                {
                    ProjectButton("skCutSelectedArea", p => p.UserCutCurrentSelection()),
                    ProjectButton("skCopySelectedArea", p => p.UserCopyCurrentSelection()),
                    ProjectButton("skPasteSelectedArea", p => p.UserPasteCurrentSelection()),
                    ProjectButton("skDeleteSelectedArea", p => p.UserDeleteCurrentSelection()),
                    ProjectButton("Flip Horizontally", p => p.UserFlipHoriztonallyCurrentSelection()),
                    ProjectButton("Flip Vertically", p => p.UserFlipVerticallyCurrentSelection()),
                    transformMode,
                    ProjectButton("skCopyDrawingLayerToNextFrame", p => p.UserCopyDrawingLayerToNextFrame()),
                }
            });
            return panel;
        }

        /// <summary>
        /// Chooses a drawing tool ("none" deselects) and shows the tool's brush size and softness.
        /// </summary>
        void SelectDrawingTool(Zu3DProject p, Zu3DProject.DrawingTools tool)
        {
            if (tool == Zu3DProject.DrawingTools.None)
                p.UserDeselectTool();
            else
                p.UserSelectDrawingTool(tool);
            int radius;
            double fuzzy;
            p.GetBrushSettings(tool, out radius, out fuzzy);
            ShowBrush(drawingSize, drawingSoftness, radius, fuzzy);
        }

        /// <summary>
        /// Places an image file on the drawing layer as a floating selection. The project makes
        /// the selection only while a selection tool is chosen, and only a selection tool moves it,
        /// so the rectangle selection is chosen first.
        /// </summary>
        void ImportSprite(Zu3DProject p)
        {
            string file = AskImageFile();
            if (file == null)
                return;
            SelectDrawingTool(p, Zu3DProject.DrawingTools.RectangleSelect);
            CheckTool(Zu3DProject.DrawingTools.RectangleSelect);
            p.UserImportSelectionImage(file);
        }

        /// <summary>
        /// A row of the palette's colours; the one chosen has a thick border.
        /// </summary>
        WrapPanel PaletteRow(Func<ZuColor> chosen, Action<ZuColor> choose)
        {
            WrapPanel row = new WrapPanel();
            foreach (ZuColor colour in Palette)
            {
                Button swatch = new Button { Width = 22, Height = 22, Margin = new Thickness(1), Tag = colour, Background = new SolidColorBrush(colour.BaseColor) };
                swatch.Click += (s, e) =>
                {
                    choose(colour);
                    MarkChosen(row, chosen());
                };
                row.Children.Add(swatch);
            }
            MarkChosen(row, chosen());
            return row;
        }

        static void MarkChosen(WrapPanel row, ZuColor chosen)
        {
            foreach (Button swatch in row.Children)
                swatch.BorderThickness = new Thickness(Equals(swatch.Tag, chosen) ? 3 : 1);
        }
        #endregion

        #region Chroma tab
        UIElement ChromaTab()
        {
            StackPanel panel = new StackPanel();
            WrapPanel tools = new WrapPanel();
            foreach (Zu3DProject.ChromaTools tool in ChromaToolButtons)
                tools.Children.Add(ToolButton(tool, p => SelectChromaTool(p, tool)));
            panel.Children.Add(tools);

            chromaSize = AddSlider(panel, "lblBrushSize", 1, 100, 1, v => OnProject(p => p.UserChangeBrushSize((int)v)));
            chromaSoftness = AddSlider(panel, "lblBrushSoftness", 0, 1, 0, v => OnProject(p => p.UserChangeBrushFuzzy(v)));
            panel.Children.Add(Label("lblBrushShape"));
            chromaShape = Choice(BrushShapes, "lblShape", -1, shape => OnProject(p => p.UserChangeBrushShape(shape)));
            panel.Children.Add(chromaShape);
            AddSlider(panel, "lblMagicWandTolerance", 0, 1, ZuSelectionController.MagicWandTolerance, v => OnProject(p => p.UserChangeMagicWandTolerance(v)));
            panel.Children.Add(ProjectButton("btnMagicRubberSource", SetMagicRubberSource));

            autoChroma = ProjectButton("btnAutoChroma", p => p.UserAutoChromaCurrentFrameAsync(false));
            panel.Children.Add(new WrapPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Children = { ProjectButton("btnPickKeyColour", p => p.UserStartWaitingForChromaKeyColourSelection()), autoChroma }
            });
            chromaKeys = new StackPanel();
            panel.Children.Add(chromaKeys);
            // The keys are those of the current frame, so they are read again when the tab shows.
            panel.IsVisibleChanged += (s, e) => { if (panel.IsVisible) RefreshChromaKeys(); };
            RefreshChromaKeys();
            return panel;
        }

        /// <summary>
        /// Chooses a chroma tool and shows its brush size, softness and shape.
        /// </summary>
        void SelectChromaTool(Zu3DProject p, Zu3DProject.ChromaTools tool)
        {
            p.UserSelectChromaTool(tool);
            int radius;
            double fuzzy;
            ZuBrush.BrushShape shape;
            ZuImage source;
            p.GetBrushSettings(tool, out radius, out fuzzy, out shape, out source);
            if (source != null)
                source.Dispose();
            ShowBrush(chromaSize, chromaSoftness, radius, fuzzy);
            chromaShape.SelectedIndex = Array.IndexOf(BrushShapes, shape);
        }

        /// <summary>
        /// Gives the magic rubber the image it restores from, read from a file; the magic rubber
        /// is chosen first, as the project gives the image to the current brush.
        /// </summary>
        void SetMagicRubberSource(Zu3DProject p)
        {
            string file = AskImageFile();
            if (file == null)
                return;
            SelectChromaTool(p, Zu3DProject.ChromaTools.MagicRubber);
            CheckTool(Zu3DProject.ChromaTools.MagicRubber);
            p.UserSetMagicRubberSourceImage(ZuImage.FromFile(file));
        }

        /// <summary>
        /// Shows what the project's chroma-key display mode asks for: the prompt to pick a
        /// colour on the film view, a wait while the frame is processed, or the keys of the
        /// current frame (or of the live image), each with its tolerance and a remove button.
        /// </summary>
        void RefreshChromaKeys()
        {
            if (chromaKeys == null)
                return;
            chromaKeys.Children.Clear();
            autoChroma.IsEnabled = proj != null && proj.EnableAutoChromaButton;
            if (proj == null)
                return;
            switch (proj.CurrentChromaKeyDisplayMode)
            {
                case Zu3DProject.ChromaKeyDisplayMode.WaitingForChromaColorSelect:
                    chromaKeys.Children.Add(Label("msgPickKeyColour"));
                    return;
                case Zu3DProject.ChromaKeyDisplayMode.ConvertProcessing:
                    chromaKeys.Children.Add(Label("msgProcessing"));
                    return;
            }
            foreach (ChromaKey key in proj.GetActiveChromaKeys() ?? new ChromaKey[0])
                chromaKeys.Children.Add(ChromaKeyRow(key));
        }

        UIElement ChromaKeyRow(ChromaKey key)
        {
            Guid id = key.ID;
            Border swatch = new Border { Width = 22, Height = 22, Background = new SolidColorBrush(key.KeyColour.BaseColor), BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) };
            Slider tolerance = new Slider { Minimum = 0, Maximum = key.Maximum, Value = key.Tolerance, Width = 170, Margin = new Thickness(4, 0, 4, 0), IsSnapToTickEnabled = true, TickFrequency = 1 };
            tolerance.ValueChanged += (s, e) => OnProject(p => p.UserUpdateActiveFrameChromaKey(id, (int)e.NewValue));
            // A drag is one undo step, in the project's fast chroma mode.
            tolerance.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((s, e) => OnProject(p => p.InitActiveFrameFastChromaMode())), true);
            tolerance.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((s, e) => OnProject(p => p.EndActiveFrameFastChromaMode())), true);
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0),
                Children = { swatch, tolerance, ProjectButton("btnRemoveKey", p => p.UserRemoveActiveFrameChromaKey(id)) }
            };
        }
        #endregion

        #region Controls
        void OnProject(Action<Zu3DProject> act)
        {
            if (proj != null)
                act(proj);
        }

        static ScrollViewer Scrolled(UIElement content)
        {
            return new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8), Content = content };
        }

        static TextBlock Label(string key)
        {
            return new TextBlock { Text = LocalizeTools.GetString(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) };
        }

        /// <summary>
        /// A button that calls the project, when there is one.
        /// </summary>
        Button ProjectButton(string key, Action<Zu3DProject> act)
        {
            Button button = new Button { Content = LocalizeTools.GetString(key), Margin = new Thickness(2), Padding = new Thickness(4, 1, 4, 1) };
            button.Click += (s, e) => OnProject(act);
            return button;
        }

        /// <summary>
        /// A tool's button (a drawing or chroma tool); the tools of both tabs are one group, as the
        /// project has one tool.
        /// </summary>
        RadioButton ToolButton(object tool, Action<Zu3DProject> choose)
        {
            RadioButton button = new RadioButton { Content = LocalizeTools.GetString("btn" + tool), Tag = tool, GroupName = "tools", Margin = new Thickness(2, 2, 8, 2) };
            button.Click += (s, e) => OnProject(choose);
            toolButtons.Add(button);
            return button;
        }

        /// <summary>
        /// Shows a brush's settings on a tab's sliders (when the tab is there).
        /// </summary>
        static void ShowBrush(Slider size, Slider softness, int radius, double fuzzy)
        {
            if (size == null)
                return;
            size.Value = radius;
            softness.Value = fuzzy;
        }

        /// <summary>
        /// Shows the tool as chosen (none for null).
        /// </summary>
        void CheckTool(object tool)
        {
            foreach (RadioButton button in toolButtons)
                button.IsChecked = Equals(button.Tag, tool);
        }

        /// <summary>
        /// A labelled slider.
        /// </summary>
        Slider AddSlider(Panel panel, string key, double min, double max, double value, Action<double> changed)
        {
            Slider slider = new Slider { Minimum = min, Maximum = max, Value = value };
            if (max > 1)
            {
                slider.IsSnapToTickEnabled = true;
                slider.TickFrequency = 1;
            }
            slider.ValueChanged += (s, e) => changed(e.NewValue);
            panel.Children.Add(Label(key));
            panel.Children.Add(slider);
            return slider;
        }

        /// <summary>
        /// A list of enum values shown by their keys (prefix + value name).
        /// </summary>
        ComboBox Choice<T>(T[] values, string keyPrefix, int selected, Action<T> chosen)
        {
            ComboBox box = new ComboBox { ItemsSource = values.Select(v => LocalizeTools.GetString(keyPrefix + v)).ToList(), SelectedIndex = selected };
            box.SelectionChanged += (s, e) => { if (box.SelectedIndex >= 0) chosen(values[box.SelectedIndex]); };
            return box;
        }

        string AskImageFile()
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = Zu3DProject.ImageExtensionFilterFull };
            return dialog.ShowDialog(this) == true ? dialog.FileName : null;
        }
        #endregion
    }
}
