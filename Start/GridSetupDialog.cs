using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BeldaRex;

namespace Start
{
    /// <summary>
    /// Settings > Grid Setup: no grid, or one of the project's preset grids
    /// (Zu3DProject.GetPresetGridSetup) into InterfaceSettings.GridSettings. DrawCompositeFrame
    /// draws a grid whose DrawOnExport flag is set, so a chosen grid has it on: the film view and
    /// the exporter both pass the settings' grid, and both show it.
    /// </summary>
    public class GridSetupDialog : OkCancelDialog
    {
        readonly InterfaceSettings settings;
        readonly RadioButton off;
        readonly Dictionary<RadioButton, Zu3DProject.GridPresets> presets = new Dictionary<RadioButton, Zu3DProject.GridPresets>();

        public GridSetupDialog(InterfaceSettings settings) : base("_Grid_Setup")
        {
            this.settings = settings;
            InterfaceSettings.GridSetup grid = settings.GridSettings;
            StackPanel body = new StackPanel();
            off = Radio(body, "None", grid == null);
            // Select is no grid of its own: GetPresetGridSetup gives null for it, "keep the grid".
            foreach (Zu3DProject.GridPresets preset in Enum.GetValues(typeof(Zu3DProject.GridPresets)))
            {
                InterfaceSettings.GridSetup p = Zu3DProject.GetPresetGridSetup(preset);
                if (p != null)
                    presets.Add(Radio(body, "lblGrid" + preset, grid != null && grid.BaseWidth == p.BaseWidth && grid.TopWidth == p.TopWidth && grid.GridHeight == p.GridHeight), preset);
            }
            body.Children.Add(new TextBlock { Text = LocalizeTools.GetString("lblGridDrawnOnFilm"), Margin = new Thickness(0, 10, 0, 0) });
            SetBody(body);
        }

        static RadioButton Radio(Panel body, string label, bool isChecked)
        {
            RadioButton radio = new RadioButton { Content = LocalizeTools.GetString(label), IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 4) };
            body.Children.Add(radio);
            return radio;
        }

        /// <summary>
        /// With no choice checked (a grid that is none of the presets) the grid is kept.
        /// </summary>
        protected override void Apply()
        {
            if (off.IsChecked == true)
            {
                settings.GridSettings = null;
                return;
            }
            Zu3DProject.GridPresets chosen = presets.Where(kv => kv.Key.IsChecked == true).Select(kv => kv.Value).DefaultIfEmpty(Zu3DProject.GridPresets.Select).First();
            InterfaceSettings.GridSetup grid = Zu3DProject.GetPresetGridSetup(chosen);
            if (grid != null)
            {
                grid.DrawOnExport = true;
                settings.GridSettings = grid;
            }
        }
    }
}
