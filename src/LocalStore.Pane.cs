using System;
using System.Collections.Generic;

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
    }
}
