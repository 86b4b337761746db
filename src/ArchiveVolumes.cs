using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>
    /// The disk side of an archive: whether the destination volume can hold it, the final name it
    /// takes beside an archive of the same name, and the removal of an archive left unfinished.
    /// </summary>
    internal static class ArchiveVolumes
    {
        /// <summary>The largest file a FAT32 volume holds.</summary>
        internal const long Fat32Limit = uint.MaxValue;

        /// <summary>
        /// Shows what the protected archive will hold and where, with a warning when the volume
        /// lacks the room or cannot hold a file that large; true when the user goes on.
        /// </summary>
        internal static bool Confirm(Window owner, IEnumerable<string> paths, string destination)
        {
            long size = 0; int files = 0;
            foreach (string path in paths)
            {
                if (File.Exists(path)) { size += new FileInfo(path).Length; files++; continue; }
                if (!Directory.Exists(path)) continue;
                try { foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories)) { size += file.Length; files++; } }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            string warning = Warning(destination, size);
            string text = L10n.F(L10n.T("Créer l’archive protégée {0} avec {1} fichier(s), {2} avant compression ?"), Path.GetFileName(destination), files, Ui.FormatBytes(size))
                + (warning == null ? "" : Environment.NewLine + Environment.NewLine + warning);
            return MessageBox.Show(owner, text, L10n.T("Archivage protégé"), MessageBoxButton.OKCancel,
                warning == null ? MessageBoxImage.Question : MessageBoxImage.Warning, MessageBoxResult.OK) == MessageBoxResult.OK;
        }

        /// <summary>Why the destination volume may not hold size bytes in one file; null when it can.</summary>
        internal static string Warning(string destination, long size)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination)));
                if (!drive.IsReady) return null;
                if (drive.AvailableFreeSpace < size) return L10n.F(L10n.T("Le volume {0} n’a que {1} libres."), drive.Name, Ui.FormatBytes(drive.AvailableFreeSpace));
                if (string.Equals(drive.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase) && size > Fat32Limit)
                    return L10n.F(L10n.T("Le volume {0} est en FAT32 : une archive de plus de 4 Go ne peut pas y être écrite."), drive.Name);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Gives the archive written at created the name destination, or the first free
        /// "name (2).zip"… when an item already stands there; returns the final path.
        /// </summary>
        internal static string ResolveExistingCollision(string destination, string created)
        {
            if (created == null || string.Equals(created, destination, StringComparison.OrdinalIgnoreCase)) return created;
            string target = File.Exists(destination) || Directory.Exists(destination) ? FileOperations.Numbered(destination) : destination;
            try { File.Move(created, target); }
            catch { Cleanup(created); throw; }
            return target;
        }

        /// <summary>Removes an archive left unfinished; nothing when none was made.</summary>
        internal static void Cleanup(string created)
        {
            if (string.IsNullOrEmpty(created)) return;
            try { if (File.Exists(created)) File.Delete(created); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
