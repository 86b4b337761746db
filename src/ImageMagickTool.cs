/*
 * Builds the image-conversion dialog and supplies the ImageMagick executable it runs.
 * ImageConversionDialog.Show builds the texts and an optional checkbox, then hands
 * MediaBatchDialog a callback. That callback first calls ImageMagickTool.Ensure, which downloads,
 * verifies and unpacks a portable build on first use. It then converts each source through
 * MediaBatch.Run. ImageMetadata separately reads an image's pixel size through the WPF decoders.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WinForms = System.Windows.Forms;

namespace ExplorateurPlus
{
    internal static class ImageConversionDialog
    {
        /// <summary>
        /// Returns whatever MediaBatchDialog.Show returns. Index zero of sources is read whenever
        /// the count is not plural, and whenever no current folder is given.
        /// </summary>
        internal static bool Show(Window owner, string[] sources, ImageConversion.Target format,
            int skipped, string currentFolder)
        {
            // Skipped files count toward the plural form, so one source plus one skipped file
            // still gets the plural title and the batch folder choice.
            bool plural = sources.Length + skipped > 1;
            string title = plural
                ? BackupUi.T("Convertir les images", "Convert images")
                : BackupUi.T("Convertir l’image", "Convert image");
            // The count shown is sources.Length alone: with 2 sources and 1 skipped, the label
            // reads "2 image(s) to convert" while the subtitle reports 1 skipped.
            string label = plural ? string.Format(
                BackupUi.T("{0} image(s) à convertir", "{0} image(s) to convert"),
                sources.Length) : Path.GetFileName(sources[0]);
            string subtitle = BackupUi.T(format.French, format.English) + Environment.NewLine +
                Environment.NewLine + BackupUi.T(
                    "Les originaux sont conservés. Les animations GIF et WebP sont conservées vers GIF ou WebP. Les autres conversions utilisent la première image.",
                    "The originals are kept. GIF and WebP animations are retained when converting to GIF or WebP. Other conversions use the first frame.");
            if (skipped > 0)
            {
                subtitle += Environment.NewLine + string.Format(BackupUi.T(
                    "{0} image(s) déjà au format choisi seront ignorées.",
                    "{0} image(s) already in the target format will be skipped."), skipped);
            }
            // In plural mode a non-blank current folder is offered as the starting output folder;
            // otherwise the first source's own folder is used.
            string initial = plural && !string.IsNullOrWhiteSpace(currentFolder)
                ? currentFolder : Path.GetDirectoryName(sources[0]);
            System.Windows.Controls.CheckBox transparency = null;
            // The transparency checkbox exists only for icon output; for every other format, null
            // is passed to the dialog.
            if (format.Extension == ".ico")
            {
                transparency = HelpTips.Tip(new System.Windows.Controls.CheckBox
                {
                    Content = BackupUi.T("Appliquer la transparence", "Apply transparency"),
                    Margin = new Thickness(0, 0, 0, 12)
                }, "Retire le fond blanc ou presque blanc relié au bord avant de générer les tailles de l’icône.",
                    "Removes the white or near-white background connected to the edge before generating the icon sizes.", 420);
            }
            return MediaBatchDialog.Show(owner, title, label + " → " + format.Extension,
                subtitle, BackupUi.T("Convertir", "Convert"), sources.Length,
                initial, plural, (folder, token, activity, progress, applyTransparency) =>
                {
                    // The tool is ensured inside the background callback, before any file is
                    // processed, so a first-time download reports through the same activity and
                    // cancellation token.
                    string tool = ImageMagickTool.Ensure(token, activity);
                    // Each conversion is paired with 0L as the second tuple item.
                    return MediaBatch.Run(sources, token, progress, (path, percentage) => Tuple.Create(
                        ImageConversion.Convert(tool, path, format, folder, token, applyTransparency), 0L));
                }, transparency);
        }
    }

    /// <summary>
    /// Installs a portable ImageMagick under a per-user folder, keyed by its version, and returns
    /// the path to magick.exe.
    /// </summary>
    internal static class ImageMagickTool
    {
        private const string Version = "7.1.2-36";
        private const string Package = "ImageMagick-7.1.2-36-portable-Q16-HDRI-x64.7z";
        private const string Source = "https://github.com/ImageMagick/ImageMagick/releases/download/7.1.2-36/ImageMagick-7.1.2-36-portable-Q16-HDRI-x64.7z";
        /// <summary>
        /// The downloaded archive's SHA-256 must match this value, compared without regard to case,
        /// before anything is extracted.
        /// </summary>
        private const string Sha256 = "E7C705840E2D989EB9FDBD5C2AC87C5B7A9F95B97DAEE1A1E6E66AA152548AE5";
        private const int PackageBytes = 12205968;
        /// <summary>
        /// Written as policy.xml beside magick.exe. It denies delegates, filters and "@" indirect
        /// path reads, and caps memory, map and disk resources. It disables every coder except the
        /// listed raster formats, and allows HEIC/HEIF only for reading.
        /// </summary>
        private const string Policy = "<?xml version=\"1.0\"?>\n" +
            "<policymap>\n" +
            "  <policy domain=\"delegate\" rights=\"none\" pattern=\"*\" />\n" +
            "  <policy domain=\"filter\" rights=\"none\" pattern=\"*\" />\n" +
            "  <policy domain=\"path\" rights=\"none\" pattern=\"@*\" />\n" +
            "  <policy domain=\"resource\" name=\"memory\" value=\"512MiB\" />\n" +
            "  <policy domain=\"resource\" name=\"map\" value=\"1GiB\" />\n" +
            "  <policy domain=\"resource\" name=\"disk\" value=\"4GiB\" />\n" +
            "  <policy domain=\"coder\" rights=\"none\" pattern=\"*\" />\n" +
            "  <policy domain=\"coder\" rights=\"read|write\" pattern=\"{JPEG,JPG,JPE,PNG,PNG32,GIF,WEBP,AVIF,JXL,BMP,ICO,ICON,CUR,TIFF,TGA,PSD,JP2,PNM,PPM,PGM,PBM}\" />\n" +
            "  <policy domain=\"coder\" rights=\"read\" pattern=\"{HEIC,HEIF}\" />\n" +
            "</policymap>";
        /// <summary>
        /// Serialises Ensure across threads so that two batches in this process do not download at
        /// the same time.
        /// </summary>
        private static readonly object gate = new object();

        internal static string Root
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "BraviNix", "Tools", "ImageMagick");
            }
        }

        private static string Exe(string root)
        {
            // The version is a folder level, so a different version installs beside an older one
            // instead of over it.
            return Path.Combine(root, Version, "magick.exe");
        }

        internal static string Ensure(CancellationToken token, IProgress<string> progress)
        {
            lock (gate)
            {
                token.ThrowIfCancellationRequested();
                // An existing executable is trusted as installed; the hash is checked only for a
                // fresh download.
                if (File.Exists(Exe(Root))) return Exe(Root);
                string temp = TemporaryStorage.GeneralRoot;
                // The archive is downloaded into a scratch workspace, which the finally block
                // removes whether installation succeeds or fails.
                string work = TemporaryStorage.CreateWorkspace(temp);
                try
                {
                    progress.Report(BackupUi.T("Téléchargement d’ImageMagick…",
                        "Downloading ImageMagick…"));
                    string archive = Path.Combine(work, Package);
                    QpdfTool.DownloadPackage(Source, archive, PackageBytes, token);
                    progress.Report(BackupUi.T("Vérification d’ImageMagick…",
                        "Verifying ImageMagick…"));
                    // Install takes the hash as the "verifying" step shown in the progress
                    // message.
                    return Install(archive, Root, token);
                }
                finally { TemporaryStorage.RemoveWorkspace(temp, work); }
            }
        }

        internal static string Install(string archive, string root, CancellationToken token)
        {
            if (!BackupPaths.HashFile(archive, token).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(BackupUi.T("L’empreinte du paquet ImageMagick est incorrecte.",
                    "The ImageMagick package checksum is invalid."));
            }
            string destination = Exe(root);
            if (File.Exists(destination)) return destination;
            // Extraction happens in a workspace under root, so the later move to the version
            // folder stays within one directory tree.
            string work = TemporaryStorage.CreateWorkspace(root);
            try
            {
                string tar = Path.Combine(Environment.SystemDirectory, "tar.exe");
                string detail;
                // Uses the system tar.exe. A non-zero exit code, or no magick.exe at the top of
                // the extracted tree, is an extraction failure, and tar's output is appended to
                // the error.
                if (MediaToolProcess.Run(tar, "-xf " + VideoCompatibility.Quote(archive) + " -C " +
                    VideoCompatibility.Quote(work), token, null, out detail, null) != 0 ||
                    !File.Exists(Path.Combine(work, "magick.exe")))
                {
                    throw new IOException(BackupUi.T("Impossible d’extraire ImageMagick.",
                        "Could not extract ImageMagick.") + " " + detail);
                }
                File.WriteAllText(Path.Combine(work, "policy.xml"), Policy);
                token.ThrowIfCancellationRequested();
                // If another installer created the version folder first, the move fails. That
                // IOException is swallowed only when magick.exe is now present, and that copy is
                // returned.
                try { Directory.Move(work, Path.GetDirectoryName(destination)); }
                catch (IOException) { if (!File.Exists(destination)) throw; }
                return destination;
            }
            finally { TemporaryStorage.RemoveWorkspace(root, work); }
        }
    }

    public static class ImageMetadata
    {
        /// <summary>
        /// Returns "width × height" for the first frame, or an empty string when a dimension is
        /// zero or opening or decoding throws for any reason.
        /// </summary>
        public static string Dimensions(string path)
        {
            try
            {
                // The share flags let the file be read while another program holds it open for
                // writing or deletion.
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(stream,
                        BitmapCreateOptions.DelayCreation, BitmapCacheOption.Default);
                    BitmapFrame frame = decoder.Frames[0];
                    return frame.PixelWidth > 0 && frame.PixelHeight > 0 ?
                        frame.PixelWidth + " × " + frame.PixelHeight : "";
                }
            }
            catch (Exception) { return ""; }
        }
    }
}
