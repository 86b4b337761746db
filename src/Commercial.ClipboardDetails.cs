/*
 * Builds user-facing text for file paths placed on the clipboard: a one-line summary naming the
 * first and last item, and a multi-line description listing every path with paste instructions.
 * DisplayName gives the short name shown for each path, with special handling for network share
 * roots and names that come out empty.
 */
using System;
using System.IO;
using System.Linq;

namespace ExplorateurPlus
{
    public static class ClipboardDetails
    {
        /// <summary>
        /// Reads paths[0], so an empty array throws; with several paths only the first and last
        /// names are shown, joined by an ellipsis.
        /// </summary>
        internal static string CopySummary(string[] paths)
        {
            string name = DisplayName(paths[0]);
            if (paths.Length > 1) name += " … " + DisplayName(paths[paths.Length - 1]);
            return string.Format(BackupUi.T("Copié dans le presse-papiers Windows : {0}", "Copied to the Windows clipboard: {0}"), name);
        }

        /// <summary>
        /// Trailing separators are trimmed first so a folder path still yields its last segment. A
        /// share root returns the part after its last separator. An empty file name, as for a drive
        /// root, falls back to the whole path.
        /// </summary>
        private static string DisplayName(string path)
        {
            string root = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (NetworkPath.IsShareRoot(path))
                return root.Substring(root.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + 1);
            string name = Path.GetFileName(root);
            return string.IsNullOrEmpty(name) ? path : name;
        }

        public static string Describe(string[] paths, bool move)
        {
            if (paths == null || paths.Length == 0)
                return L10n.T("Le presse-papiers ne contient pas de fichiers à copier.");

            return string.Format(L10n.T(move ? "{0} élément(s) à déplacer :" : "{0} élément(s) copié(s) dans le presse-papiers :"), paths.Length)
                + Environment.NewLine + string.Join(Environment.NewLine, paths.Select(path => { string name = DisplayName(path); return name == path ? name : name + " — " + path; }))
                + Environment.NewLine + Environment.NewLine
                + L10n.T("Ouvrez le répertoire de destination, puis Coller (Ctrl+V).")
                + (move ? Environment.NewLine + L10n.T("Les sources sont retirées uniquement après la copie réussie.") : "");
        }
    }
}
