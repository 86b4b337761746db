/*
 * Opens the lossless PDF compression window for one file or a batch, once qpdf can be found. Show
 * and ShowBatch only settle the list of paths and the starting destination folder, then both go
 * through Run, which looks up qpdf, builds the texts and hands the work to MediaBatchDialog. For
 * each path, MediaBatch.Run calls PdfCompression.Compress with the qpdf path found, the
 * destination chosen in the window, the cancellation token and the progress callbacks. The result
 * is whatever MediaBatchDialog.Show returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>The window of lossless PDF compression, for one PDF or a batch.</summary>
    internal static class PdfCompressionDialog
    {
        internal static string Caption { get { return BackupUi.T("Compresser le PDF sans perte…", "Compress PDF without quality loss…"); } }
        internal static string CancelCaption { get { return BackupUi.T("Annuler la compression du PDF", "Cancel PDF compression"); } }

        /// <summary>
        /// Only forwards to PdfCompression.Supports, so this window accepts exactly the items the
        /// compressor accepts.
        /// </summary>
        internal static bool Supports(FileItem item) { return PdfCompression.Supports(item); }

        /// <summary>
        /// One PDF, written beside it. When that PDF is already being compressed, the request
        /// cancels it instead. True when a smaller copy was created.
        /// </summary>
        internal static bool Show(Window owner, string path)
        {
            // A second request for a file already being compressed acts as a cancel: when Cancel
            // reports that it stopped one, no window opens and false is returned.
            if (PdfCompression.Cancel(path)) return false;
            // The copy goes to the PDF's own folder, and false keeps that destination fixed.
            return Run(owner, new[] { path }, Path.GetDirectoryName(path), false);
        }

        /// <summary>Several PDFs; the pane's folder is offered as destination and another can be chosen.</summary>
        internal static bool ShowBatch(Window owner, string[] paths, string currentFolder)
        {
            if (paths == null || paths.Length == 0) return false;
            // Falls back to the first PDF's folder when the pane's folder is empty or no longer
            // exists.
            string folder = !string.IsNullOrEmpty(currentFolder) && Directory.Exists(currentFolder) ? currentFolder : Path.GetDirectoryName(paths[0]);
            return Run(owner, paths, folder, true);
        }

        private static bool Run(Window owner, string[] paths, string folder, bool chooseFolder)
        {
            string title = BackupUi.T("Compression PDF sans perte", "Lossless PDF compression");
            // qpdf is looked up once, before the window opens, so every compression in the batch
            // uses the same executable path.
            string qpdf = PdfCompression.FindQpdf();
            if (qpdf == null)
            {
                MessageBox.Show(owner, BackupUi.T(
                    "qpdf est nécessaire pour compresser les PDF. Placez qpdf.exe (avec ses DLL) dans %LOCALAPPDATA%\\BraviNix\\Tools\\qpdf, dans le dossier « outils » du programme ou dans le PATH.",
                    "qpdf is required to compress PDFs. Put qpdf.exe (with its DLLs) in %LOCALAPPDATA%\\BraviNix\\Tools\\qpdf, in the program's \"outils\" folder or on the PATH."),
                    title, MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            string heading = paths.Length == 1 ? Path.GetFileName(paths[0]) : string.Format(BackupUi.T("{0} PDF à compresser", "{0} PDFs to compress"), paths.Length);
            string description = BackupUi.T(
                "qpdf recompresse les flux et regroupe les objets : les images gardent leur résolution et le texte reste sélectionnable. Une copie suffixée « - compressé » est créée seulement si elle est plus légère ; l’original reste intact. Les PDF chiffrés ou signés sont exclus.",
                "qpdf recompresses the streams and packs the objects: images keep their resolution and text stays selectable. A copy ending in ' - compressed' is created only when it is smaller; the original is kept. Encrypted or signed PDFs are excluded.");
            return MediaBatchDialog.Show(owner, title, heading, description, BackupUi.T("Compresser", "Compress"), paths.Length, folder, chooseFolder,
                (destination, token, activity, updates, unusedOption) => MediaBatch.Run(paths, token, updates,
                    (path, percentage) => PdfCompression.Compress(qpdf, path, destination, token, activity, percentage)), null);
        }
    }
}
