using System;
using System.Diagnostics;

namespace ExplorateurPlus
{
    /// <summary>Shows an item in Windows Explorer: a folder is opened, a file is selected in its folder.</summary>
    internal static class OpenWindowsExplorerCommand
    {
        internal static bool Enabled(FileItem item)
        {
            return item != null && item.Name != ".." && !string.IsNullOrEmpty(item.FullPath);
        }

        /// <summary>With no item, the folder shown is opened when one is given.</summary>
        internal static void Open(FileItem item, string currentFolder, Action<string> status)
        {
            string path = Enabled(item) ? item.FullPath : currentFolder;
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                string arguments = Enabled(item) && !item.IsDirectory ? "/select,\"" + path + "\"" : "\"" + path + "\"";
                Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
            }
            catch (Exception error)
            {
                if (status != null) status(L10n.T("Ouverture impossible : ") + error.Message);
            }
        }
    }
}
