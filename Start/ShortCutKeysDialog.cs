using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BeldaRex;

namespace Start
{
    /// <summary>
    /// Settings > Configure Short-cut Keys: the shortcut list with each binding's action, mode and
    /// key. The user picks one and presses its new key (with Ctrl and Shift), which replaces that
    /// binding in a copy of the list the way SetupShortCutKeys makes bindings: by character for the
    /// keys the window reads as characters, else by key code; same action and mode. OK puts the
    /// copy in the settings and saves them.
    /// </summary>
    public class ShortCutKeysDialog : OkCancelDialog
    {
        readonly InterfaceSettings settings;
        readonly Func<Key, bool, bool, char> keyChar;
        readonly ZuShortCutKeysList keys;
        readonly ListView list;

        /// <param name="keyChar">The character the window reads a key as (with Shift and Ctrl), '\0' for none.</param>
        public ShortCutKeysDialog(InterfaceSettings settings, Func<Key, bool, bool, char> keyChar) : base("_Confgure_Short-cut_keys")
        {
            this.settings = settings;
            this.keyChar = keyChar;
            keys = new ZuShortCutKeysList(settings.ShortCutKeys);
            GridView view = new GridView();
            view.Columns.Add(Column("lblShortCutAction", "ActionDescription"));
            view.Columns.Add(Column("lblShortCutMode", "ModeDescription"));
            view.Columns.Add(Column("lblShortCutKey", "KeyPressDescription"));
            list = new ListView { View = view, ItemsSource = keys, Height = 400, SelectionMode = SelectionMode.Single };
            SetBody(new StackPanel { Children = { new TextBlock { Text = LocalizeTools.GetString("lblPressNewKey"), Margin = new Thickness(0, 0, 0, 6) }, list } });
            PreviewKeyDown += NewKey;
        }

        static GridViewColumn Column(string header, string property)
        {
            return new GridViewColumn { Header = LocalizeTools.GetString(header), DisplayMemberBinding = new Binding(property) };
        }

        /// <summary>
        /// While a binding is picked every key goes to it, save the modifiers alone (and Alt, which
        /// no binding has).
        /// </summary>
        void NewKey(object sender, KeyEventArgs e)
        {
            int i = list.SelectedIndex;
            if (i < 0 || e.Key == Key.System || e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.LeftShift || e.Key == Key.RightShift || e.Key == Key.LWin || e.Key == Key.RWin)
                return;
            e.Handled = true;
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            ZuShortCutKey old = keys[i];
            char c = keyChar(e.Key, shift, ctrl);
            keys[i] = c != '\0' ? new ZuShortCutKey(c, shift, ctrl, old.Action, old.ShortCutKeyMode)
                : new ZuShortCutKey((int)e.Key, shift, ctrl, old.Action, old.ShortCutKeyMode);
            list.Items.Refresh();
            list.SelectedIndex = i;
        }

        protected override void Apply()
        {
            settings.ShortCutKeys = keys;
            settings.Save();
        }
    }
}
