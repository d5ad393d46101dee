/*
 * Represents one node of a menu tree: a localized label, an optional shortcut key and icon, a
 * click action, lazily evaluated enabled and checked predicates, and an optional list of child
 * nodes. Nodes are built through the constructors or the CreateItem factories. A parent grows its
 * SubItems list through the AddSubItem and AddSeparator helpers, which create the list on first
 * use.
 */
using BrataTia;
using System;
using System.Collections.Generic;
using System.Text;

namespace BeldaRex
{
    public class ZuMenuItem
    {

        private ZuImage icon;
        ShortCutKeyActions shortcutkey;
        private bool isSeparator;
        string displayText;
        public List<ZuMenuItem> SubItems;
        public Action OnClickAction;
        public Func<bool> IsChecked;
        public Func<bool> IsEnabled;



        /// <summary>
        /// Passes text through LocalizeTools.GetString, so DisplayText holds the localized string
        /// rather than the text given.
        /// </summary>
        public ZuMenuItem(string text, ShortCutKeyActions shortcutkey, Action onClicked, ZuImage icon, Func<bool> isEnabled, Func<bool> isChecked = null)
        {
            displayText = LocalizeTools.GetString(text);
            this.shortcutkey = shortcutkey;
            OnClickAction = onClicked;
            IsChecked = isChecked;
            IsEnabled = isEnabled;
            this.icon = icon;
        }

        /// <summary>
        /// Used for submenu headers. The click action, shortcut, icon and check predicate are left
        /// at their default values.
        /// </summary>
        public ZuMenuItem(string text, Func<bool> isEnabled = null)
        {
            IsEnabled = isEnabled;
            this.displayText = LocalizeTools.GetString(text);
          
        }


        /// <summary>
        /// Separator nodes set only isSeparator, so their label, action and predicates stay null.
        /// </summary>
        private ZuMenuItem(bool sep)
        {
            this.isSeparator = sep;
        }

        public static ZuMenuItem CreateSeparator()
        {
            return new ZuMenuItem(true);
        }

        public static ZuMenuItem CreateItem(string text, Action onClicked)
        {
            return new ZuMenuItem(text, ShortCutKeyActions.None, onClicked, null, null, null);
        }

        public static ZuMenuItem CreateItem(string text, ShortCutKeyActions shortcutkey, Action onClicked,ZuImage icon, Func<bool> isEnabled = null, Func<bool> isChecked=null)
        {
            return new ZuMenuItem(text, shortcutkey, onClicked, icon, isEnabled, isChecked);
        }


        public ZuImage Icon
        {
            get { return icon; }
        }

        public ShortCutKeyActions ShortcutKey
        {
            get { return shortcutkey; }
        }

        public bool IsSeparator
        {
            get
            {
                return isSeparator;
            }
        }

      

        public string DisplayText
        {
            get
            {
                return displayText;
            }
            // Stores the new label as given, without passing it through LocalizeTools.
            internal set
            {
                displayText = value;
            }
        }

        public void AddSubItem(string displayText, Action onClick)
        {
            AddSubItem(displayText, ShortCutKeyActions.None, onClick);
        }

        /// <summary>
        /// The (ZuImage)null cast selects the icon overload. A bare null would match both the icon
        /// overload and the predicate overload, and the call would be ambiguous.
        /// </summary>
        public void AddSubItem(string displayText, ShortCutKeyActions shortcutkey, Action onClick)
        {
            AddSubItem(displayText, shortcutkey, onClick, (ZuImage)null, null);
        }

        /// <summary>
        /// Creates SubItems on first use, so a parent need not initialize it. The added item never
        /// gets an icon.
        /// </summary>
        public void AddSubItem(string displayText, ShortCutKeyActions shortcutkey, Action onClick, Func<bool> isEnabled, Func<bool> ischecked=null)
        {
            if (SubItems == null)
            {
                SubItems = new List<ZuMenuItem>();
            }

            SubItems.Add(CreateItem(displayText, shortcutkey, onClick, null, isEnabled, ischecked));
        }

        public void AddSubItem(string displayText, Action onClick, Func<bool> isEnabled, Func<bool> ischecked=null)
        {
            if (SubItems == null)
            {
                SubItems = new List<ZuMenuItem>();
            }

            SubItems.Add(CreateItem(displayText, ShortCutKeyActions.None, onClick, null, isEnabled, ischecked));
        }

        /// <summary>
        /// The only AddSubItem form that keeps an icon, and its check predicate is always null.
        /// </summary>
        public void AddSubItem(string displayText, ShortCutKeyActions shortcutkey, Action onClick, ZuImage icon, Func<bool> isEnabled)
        {
            if (SubItems == null)
            {
                SubItems = new List<ZuMenuItem>();
            }

            SubItems.Add(CreateItem(displayText, shortcutkey, onClick, icon, isEnabled, null));
        }

        /// <summary>
        /// Appends an already built node, which is how nested submenus are attached.
        /// </summary>
        public void AddSubItem(ZuMenuItem mi)
        {
            if (SubItems == null)
            {
                SubItems = new List<ZuMenuItem>();
            }

            SubItems.Add(mi);
        }

        public void AddSeparator()
        {
            if (SubItems == null)
            {
                SubItems = new List<ZuMenuItem>();
            }

            SubItems.Add(ZuMenuItem.CreateSeparator());
        }

    }
}
