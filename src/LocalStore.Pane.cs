using System;
using System.Collections.Generic;
using System.Linq;

namespace ExplorateurPlus
{
    // What the file pane asks of the local store.
    public sealed partial class LocalStore
    {
        /// <summary>A read for the pane's menu: the pinned folders and the files ready to paste.</summary>
        internal sealed class MenuSnapshot
        {
            internal List<string> Pins;

            /// <summary>True when the Windows clipboard holds files, the ones Paste copies or moves.</summary>
            internal bool HasClipboardItems()
            {
                try { return System.Windows.Clipboard.ContainsFileDropList(); }
                catch (Exception) { return false; }
            }
        }

        internal MenuSnapshot Load()
        {
            return new MenuSnapshot { Pins = Read().QuickAccess ?? new List<string>() };
        }

        /// <summary>False when the store file cannot be read.</summary>
        internal bool IsAvailable
        {
            get
            {
                try { Read(); return true; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Keeps a comment in the store for a folder, or for a file whose comment the store
        /// already keeps, so that it follows the item when it is renamed or moved.
        /// </summary>
        internal void RememberComment(string path, bool isDirectory, string text)
        {
            Remember(path, isDirectory, text, ItemComments.Key);
        }

        internal void RememberTitle(string path, bool isDirectory, string text)
        {
            Remember(path, isDirectory, text, ItemComments.TitleKey);
        }

        void Remember(string path, bool isDirectory, string text, string key)
        {
            if (string.IsNullOrEmpty(path) || (!isDirectory && !Keeps(Read(), path, key))) return;
            Update(p => ItemComments.SetPersonal(p, path, text, key));
        }

        static bool Keeps(Preferences preferences, string path, string key)
        {
            PersonalItem item = preferences.Find(path);
            return item != null && item.Values != null && item.Values.Any(v => v != null && v.Key == key);
        }
    }
}
