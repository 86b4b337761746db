using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ExplorateurPlus
{
    public static partial class FileDropRules
    {
        /// <summary>Effet du dépôt parmi ceux permis par la source. Aucun vers un hôte réseau nu, pour une racine,
        /// pour un dossier déposé en lui-même ou dans un de ses sous-dossiers, ou pour un dépôt dans son propre dossier.
        /// Shift ou preferMove sans Ctrl déplace ; sinon copie si permise, puis déplacement sans Ctrl.</summary>
        public static DragDropEffects Effect(string[] sources, string destination, DragDropKeyStates keys,
                                             DragDropEffects allowed, bool preferMove = false)
        {
            // An empty source list or a blank destination never accepts a drop.
            if (sources == null || sources.Length == 0 || string.IsNullOrWhiteSpace(destination))
                return DragDropEffects.None;
            try
            {
                string normalized = BackupPaths.Normalize(destination);
                string host;
                // A bare network host has no folder to drop into.
                if (NetworkPath.TryHost(normalized, out host))
                    return DragDropEffects.None;
                foreach (string source in sources)
                {
                    string origin = BackupPaths.Normalize(source);
                    // Rejects a root, a destination inside a source (a folder into itself or a
                    // subfolder), and a source already in the destination.
                    if (BackupPaths.IsRoot(origin) || BackupPaths.Within(normalized, origin)
                        || string.Equals(Path.GetDirectoryName(origin), normalized, StringComparison.OrdinalIgnoreCase))
                        return DragDropEffects.None;
                }
            }
            catch { return DragDropEffects.None; }
            bool ctrl = (keys & DragDropKeyStates.ControlKey) != 0;
            bool shift = (keys & DragDropKeyStates.ShiftKey) != 0;
            // Shift or preferMove asks for a move. If move is not allowed the result is None,
            // never a copy.
            if (!ctrl && (shift || preferMove))
                return (allowed & DragDropEffects.Move) != 0 ? DragDropEffects.Move : DragDropEffects.None;
            if ((allowed & DragDropEffects.Copy) != 0)
                return DragDropEffects.Copy;
            // Ctrl asks for a copy, so with only Move allowed nothing happens.
            if (ctrl || (allowed & DragDropEffects.Move) == 0)
                return DragDropEffects.None;
            return DragDropEffects.Move;
        }
    }
}
