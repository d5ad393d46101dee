using System.Windows;
using System.Windows.Controls;
using BeldaRex;

namespace Start
{
    /// <summary>
    /// What the Settings menu's dialogs share: a small window over the main window with its body,
    /// then OK and Cancel as Prompt has them. OK applies what the dialog shows and closes it with
    /// DialogResult true; Cancel leaves everything as it was.
    /// </summary>
    public abstract class SettingsDialog : Window
    {
        protected SettingsDialog(string title)
        {
            Title = LocalizeTools.GetString(title);
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
        }

        /// <summary>
        /// Writes what the dialog shows to where it came from.
        /// </summary>
        protected abstract void Apply();

        protected void SetBody(UIElement body)
        {
            Button ok = new Button { Content = LocalizeTools.GetString("dlgOK"), IsDefault = true, Width = 80, Margin = new Thickness(0, 0, 10, 0) };
            Button cancel = new Button { Content = LocalizeTools.GetString("dlgCancel"), IsCancel = true, Width = 80 };
            ok.Click += (s, e) => { Apply(); DialogResult = true; };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0), Children = { ok, cancel } };
            Content = new StackPanel { Margin = new Thickness(10), Children = { body, buttons } };
        }
    }
}
