using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace ExplorateurPlus
{
    internal sealed partial class ClipboardPicture
    {
        /// <summary>The file formats a pasted picture can be written in.</summary>
        internal enum Format { Png, Jpeg, Bmp }

        /// <summary>The staging file that holds the encoded picture until it is imported.</summary>
        internal string StagingPath { get; private set; }

        /// <summary>
        /// Encodes a clipboard bitmap in the chosen format into the given staging file and keeps
        /// the bytes, so the picture can then be imported under its final name.
        /// </summary>
        internal static ClipboardPicture Save(BitmapSource image, string stagingFile, Format format)
        {
            if (image == null) throw new InvalidDataException(BackupUi.T("Le presse-papiers ne contient plus d’image.", "The clipboard no longer holds a picture."));
            CheckSize(image);
            BitmapEncoder encoder = format == Format.Jpeg ? new JpegBitmapEncoder { QualityLevel = 92 }
                : format == Format.Bmp ? (BitmapEncoder)new BmpBitmapEncoder() : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            byte[] bytes;
            using (var memory = new MemoryStream()) { encoder.Save(memory); bytes = memory.ToArray(); }
            File.WriteAllBytes(stagingFile, bytes);
            return new ClipboardPicture(bytes, format == Format.Jpeg ? ".jpg" : format == Format.Bmp ? ".bmp" : ".png") { StagingPath = stagingFile };
        }

        internal byte[] EncodedBytes { get { return encoded; } }
    }

    /// <summary>Writes a pasted picture into a folder under the name the user typed.</summary>
    internal static class ClipboardPictureImporter
    {
        /// <summary>
        /// Writes the picture into the folder as name + its extension; an empty name gives
        /// Image, Image (2)... A taken name gets " (2)", " (3)"... unless overwrite is set. The
        /// staging file is deleted. Returns the written path.
        /// </summary>
        internal static Task<string> ImportAsync(ClipboardPicture picture, string destination, string name, bool overwrite)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(name) || picture.EncodedBytes == null) return picture.Save(destination);
                    string baseName = Path.GetFileNameWithoutExtension(name.Trim());
                    for (int number = 1; ; number++)
                    {
                        string target = Path.Combine(destination, (number == 1 ? baseName : baseName + " (" + number + ")") + picture.Extension);
                        if (!overwrite && (File.Exists(target) || Directory.Exists(target))) continue;
                        using (var stream = new FileStream(target, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            stream.Write(picture.EncodedBytes, 0, picture.EncodedBytes.Length);
                        return target;
                    }
                }
                finally
                {
                    if (picture.StagingPath != null) { try { File.Delete(picture.StagingPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                }
            });
        }
    }
}
