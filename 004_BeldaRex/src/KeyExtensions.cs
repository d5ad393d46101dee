/*
 * Two linear searches over shortcut entries: one returns the first entry whose Match accepts a key
 * press, the other the first entry bound to an action; both return null when nothing fits.
 */
using System;
using System.Collections.Generic;

namespace BeldaRex
{
    public static class KeyExtensions
    {
        public static ZuShortCutKey FindKey(this IEnumerable<ZuShortCutKey> list, char character, int KeyCode, bool shift, bool crtlOrCom, ShortCutKeyModes shortCutKeyMode)
        {
            foreach (var item in list)
            {
                if (item.Match(character, KeyCode, shift, crtlOrCom, shortCutKeyMode))
                {
                    return (item);
                }
            }

            return (null);
        }
        /// <summary>
        /// Only the first entry for the action is described, so an action bound to two keys shows
        /// just one of them.
        /// </summary>
        public static string KeyForAction(this IEnumerable<ZuShortCutKey> list, ShortCutKeyActions action)
        {
            foreach (var item in list)
            {
                if (item.Action == action)
                {
                    return (item.KeyPressDescription);
                }
            }

            return (null);
        }

    }
}
