/*
 * Converts one image file to a chosen Target by running an external ImageMagick tool. Convert
 * copies the source into a temporary workspace, optionally prepares a transparent PNG for icons,
 * and runs the tool with the target's options. It then fixes the header when a cursor is produced
 * and publishes the result under a unique name in the destination folder. Inputs decides which
 * extensions can be read and names the coder used to decode each one, while Targets lists the
 * output formats with bilingual descriptions. The workspace and the mark set by BeginConverting
 * are released whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ExplorateurPlus
{
    // Presets ImageMagick. Entre GIF et WebP, les animations sont conservées
    // (-coalesce) ; sinon seule la première image est convertie.
    internal static partial class ImageConversion
    {
        /// <summary>
        /// Flattens transparency onto white for targets written without alpha.
        /// </summary>
        private const string Opaque = " -background white -alpha remove -alpha off";
        /// <summary>
        /// Fits the image into a 256-pixel square, centred on a transparent background.
        /// </summary>
        private const string Square = " -resize 256x256 -background none -gravity center -extent 256x256";

        /// <summary>
        /// Rejects null, folders, network shares and extensions missing from Inputs; a name without
        /// an extension gives "" and fails.
        /// </summary>
        internal static bool Supports(FileItem item)
        {
            return item != null && !item.IsDirectory && !item.IsNetworkShare &&
                Inputs.ContainsKey(Path.GetExtension(item.Name) ?? "");
        }

        internal static bool CanConvert(FileItem item, Target target)
        {
            return Supports(item) && !SameFormat(
                Path.GetExtension(item.Name), target);
        }

        /// <summary>
        /// The .cur target uses the ICO coder, so it is compared with "CUR" instead: ICO to CUR is
        /// allowed, CUR to CUR is not. Unknown extensions never match.
        /// </summary>
        private static bool SameFormat(string extension, Target target)
        {
            string source;
            return Inputs.TryGetValue(extension, out source) &&
                source == (target.Extension == ".cur" ? "CUR" : target.Coder);
        }

        internal static string Convert(
            string tool, string source, Target target, string folder,
            System.Threading.CancellationToken token,
            bool applyTransparency = false)
        {
            source = Path.GetFullPath(source);
            folder = Path.GetFullPath(folder);
            string extension = Path.GetExtension(source);
            if (SameFormat(extension, target))
                throw new ArgumentException("Le format de sortie est identique au format source.");
            // Throws KeyNotFoundException for an extension missing from Inputs, so callers are
            // expected to check Supports first.
            string source_format = Inputs[extension];
            // Animations are kept only when both formats can hold them; otherwise "[0]" below
            // selects the first frame.
            bool animated = (source_format == "GIF" || source_format == "WEBP") &&
                (target.Coder == "GIF" || target.Coder == "WEBP");
            string work = TemporaryStorage.CreateWorkspace(folder);
            BeginConverting(source);
            try
            {
                // The tool reads a copy inside the workspace, never the original file. The copy
                // loop checks for cancellation after each 256 KB read.
                string decoded = Path.Combine(work, "input" + Path.GetExtension(source));
                string published = Path.Combine(work, "output" + target.Extension);
                using (FileStream input = new FileStream(
                    source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream decoder = File.Open(decoded, FileMode.CreateNew))
                {
                    byte[] buffer = new byte[1 << 18];
                    int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        decoder.Write(buffer, 0, count);
                    }
                }
                // The coder prefix forces the decoder named in Inputs instead of letting the tool
                // guess from the content, giving for example "GIF:…\input.gif[0]".
                string image = source_format + ":" + decoded + (animated ? "" : "[0]");
                string options = " -auto-orient" + (animated ? " -coalesce" : "");
                // For transparent icons the prepared PNG replaces the input. The orientation
                // options are dropped because orientation was already applied during preparation.
                if (applyTransparency && target.Extension == ".ico")
                {
                    image = PrepareTransparentIcon(tool, image, work, token);
                    options = "";
                }
                Run(tool, image, options + target.Options, target.Coder, published, work, token);
                if (target.Extension == ".cur") SetCursorHeader(published);
                return OperationFiles.PublishUnique(
                    published, folder, Path.GetFileNameWithoutExtension(source),
                    target.Extension, token);
            }
            finally
            {
                EndConverting(source);
                // Cleanup errors are ignored so they cannot hide the conversion's result or its
                // exception.
                try { TemporaryStorage.RemoveWorkspace(folder, work); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static string PrepareTransparentIcon(
            string tool, string image, string workspace, System.Threading.CancellationToken token)
        {
            // Décodage en PNG32 sRGB, limité à 1024 pixels, avant la
            // suppression du fond blanc.
            string decoded = Path.Combine(workspace, "decoded.png");
            // The ">" flag only shrinks images larger than 1024 pixels and never enlarges smaller
            // ones.
            Run(tool, image, " -auto-orient -colorspace sRGB -resize \"1024x1024>\"",
                "PNG32", decoded, workspace, token);
            System.Windows.Media.Imaging.BitmapSource source;
            // OnLoad reads all pixels immediately, so the stream can be closed afterwards.
            using (FileStream input = File.OpenRead(decoded))
                source = System.Windows.Media.Imaging.BitmapFrame.Create(
                    input, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            System.Windows.Media.Imaging.BitmapSource transparent =
                ImageTransparency.RemoveWhiteBackground(source);
            token.ThrowIfCancellationRequested();
            // Getting back the same instance means no change was made, so the decoded PNG is used
            // as is.
            if (object.ReferenceEquals(transparent, source)) return "PNG:" + decoded;
            string path = Path.Combine(workspace, "transparent.png");
            System.Windows.Media.Imaging.PngBitmapEncoder encoder =
                new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(transparent));
            using (FileStream output = File.Open(path, FileMode.CreateNew))
                encoder.Save(output);
            return "PNG:" + path;
        }

        private static void Run(
            string tool, string input, string options, string coder, string output,
            string workspace, System.Threading.CancellationToken token)
        {
            // The command line is the quoted input spec, then the options, then the quoted output
            // spec with its coder prefix.
            string arguments = VideoCompatibility.Quote(input) + options + " " +
                VideoCompatibility.Quote(coder + ":" + output);
            string diagnostic;
            // Failure means a non-zero exit code, a missing output or an empty one; the tool's
            // diagnostic text is appended to the message. Configuration is read from the tool's
            // own folder, and temporary files go to the workspace, which is removed with it.
            if (MediaToolProcess.Run(tool, arguments, token, null, out diagnostic,
                delegate (ProcessStartInfo start)
                {
                    start.WorkingDirectory = workspace;
                    start.EnvironmentVariables["MAGICK_CONFIGURE_PATH"] =
                        Path.GetDirectoryName(tool);
                    start.EnvironmentVariables["MAGICK_TEMPORARY_PATH"] = workspace;
                }) != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
                throw new IOException(BackupUi.T(
                    "La conversion d’image a échoué.", "The image conversion failed.") +
                    " " + diagnostic);
        }

        private static void SetCursorHeader(string path)
        {
            // The icon header must read reserved 0, type 1 and one image; anything else is
            // refused. Offset 10 holds the first directory entry's planes and bit count in an
            // icon, read as hotspot X and Y in a cursor, and writing a zero uint sets both to 0.
            using (FileStream stream = File.Open(
                path, FileMode.Open, FileAccess.ReadWrite))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Une seule image attendue : le type passe à 2 (curseur) et le
                // point actif de l'unique entrée du répertoire est mis à 0,0.
                if (reader.ReadUInt16() != 0 || reader.ReadUInt16() != 1 ||
                    reader.ReadUInt16() != 1)
                    throw new IOException("En-tête d’icône inattendu.");
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    stream.Position = 2; writer.Write((ushort)2);
                    stream.Position = 10; writer.Write((uint)0);
                }
            }
        }

        /// <summary>
        /// Describes one output format: the extension written, the coder given to the tool, the
        /// French and English descriptions, and options appended after the conversion options.
        /// </summary>
        internal sealed class Target
        {
            internal readonly string Extension;
            internal readonly string Coder;
            internal readonly string French;
            internal readonly string English;
            internal readonly string Options;

            internal Target(string extension, string coder, string french,
                string english, string options = "")
            {
                Extension = extension;
                Coder = coder;
                French = french;
                English = english;
                Options = options;
            }
        }

        /// <summary>
        /// The .cur entry produces a single 32-pixel image without auto-resize, which is the
        /// one-image layout SetCursorHeader requires.
        /// </summary>
        internal static readonly Target[] Targets = new Target[] {
            new Target(".jpg", "JPEG",
                "JPEG · Photos, compression avec perte. Transparence sur fond blanc.",
                "JPEG · Photos, lossy compression. Transparency becomes a white background.",
                Opaque + " -quality 92"),
            new Target(".png", "PNG", "PNG · Compression sans perte et transparence.",
                "PNG · Lossless compression and transparency."),
            new Target(".gif", "GIF", "GIF · 256 couleurs, transparence simple et animations.",
                "GIF · 256 colours, simple transparency and animations."),
            new Target(".webp", "WEBP", "WebP · Format moderne avec transparence et animation. Conversion sans perte.",
                "WebP · Modern format with transparency and animation. Lossless output.",
                " -define webp:lossless=true"),
            new Target(".avif", "AVIF", "AVIF · Forte compression avec perte et transparence. Le format prend en charge le HDR.",
                "AVIF · High lossy compression and transparency. The format supports HDR.",
                " -quality 80"),
            new Target(".jxl", "JXL", "JPEG XL · Format récent. Conversion sans perte.",
                "JPEG XL · Modern format. Lossless output.", " -quality 100"),
            new Target(".bmp", "BMP", "Bitmap · Image Windows non compressée, aplatie sur fond blanc.",
                "Bitmap · Uncompressed Windows image, flattened onto white.",
                Opaque + " -compress none"),
            new Target(".ico", "ICO", "ICO · Icône Windows avec plusieurs tailles de 16 à 256 pixels.",
                "ICO · Windows icon with sizes from 16 to 256 pixels.",
                Square + " -define icon:auto-resize=256,128,64,48,32,16"),
            new Target(".cur", "ICO", "CUR · Curseur Windows de 32 pixels. Point actif en haut à gauche.",
                "CUR · 32-pixel Windows cursor. Hotspot at the top left.",
                Square.Replace("256x256", "32x32")),
            new Target(".tif", "TIFF", "TIFF · Image pour l’édition et l’archivage. Compression sans perte.",
                "TIFF · Editing and archival image. Lossless compression.",
                " -compress Zip")
        };

        /// <summary>
        /// Maps readable extensions, case-insensitively, to the coder prefix used to decode them.
        /// Several extensions can share one coder; for example .jpg, .jpeg, .jpe and .jfif all
        /// decode as JPEG.
        /// </summary>
        private static readonly Dictionary<string, string> Inputs =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {".jpg","JPEG"},{".jpeg","JPEG"},{".jpe","JPEG"},{".jfif","JPEG"},
            {".png","PNG"},{".gif","GIF"},{".webp","WEBP"},{".avif","AVIF"},
            {".jxl","JXL"},{".heic","HEIC"},{".heif","HEIF"},{".bmp","BMP"},
            {".ico","ICO"},{".cur","CUR"},{".tif","TIFF"},{".tiff","TIFF"},
            {".tga","TGA"},{".psd","PSD"},{".jp2","JP2"},{".pnm","PNM"},
            {".ppm","PPM"},{".pgm","PGM"},{".pbm","PBM"}};
    }
}
