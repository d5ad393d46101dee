namespace Start
{
    public partial class MainWindow
    {
        /// <summary>
        /// The Settings menu's three dialogs. Set before menuController.Setup(), which copies the
        /// handlers into the menu items.
        /// </summary>
        void SetSettingsMenuHandlers()
        {
            menuController.OnSettingsGeneralSettings = () =>
            {
                if (new GeneralSettingsDialog(settings).ShowDialog() == true)
                {
                    Refresh(filmView);
                    Refresh(timeline);
                }
            };
            menuController.OnSettingsGridSetup = () =>
            {
                if (new GridSetupDialog(settings).ShowDialog() == true)
                    Refresh(filmView);
            };
            menuController.OnSettingsConfigureShortCutKeys = () =>
            {
                // The menu shows each item's key as it is built.
                if (new ShortCutKeysDialog(settings, KeyChar).ShowDialog() == true)
                    BuildMenu();
            };
        }
    }
}
