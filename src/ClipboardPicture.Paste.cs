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

        /// <summary>The temporary file named for the picture; the import deletes it.</summary>
        internal string StagingPath { get; private set; }

        /// <summary>
        /// Encodes a clipboard bitmap in the chosen format and keeps the bytes, so the picture can
        /// then be imported under its final name. The picture is staged by Save(directory) in
        /// the destination folder, so nothing is written to stagingFile.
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
            return new ClipboardPicture(bytes, format == Format.Jpeg ? ".jpg" : format == Format.Bmp ? ".bmp" : ".png") { StagingPath = stagingFile };
        }
    }

    /// <summary>Writes a pasted picture into a folder under the name the user typed.</summary>
    internal static class ClipboardPictureImporter
    {
        /// <summary>
        /// Writes the picture into the folder as name + its extension through Save(directory),
        /// which numbers a taken name: name (2), name (3)... An empty name gives Image, Image
        /// (2)... The staging file is deleted. Returns the written path.
        /// </summary>
        internal static Task<string> ImportAsync(ClipboardPicture picture, string destination, string name)
        {
            return Task.Run(() =>
            {
                try
                {
                    return string.IsNullOrWhiteSpace(name) ? picture.Save(destination)
                        : picture.Save(destination, Path.GetFileNameWithoutExtension(name.Trim()));
                }
                finally
                {
                    if (picture.StagingPath != null) { try { File.Delete(picture.StagingPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                }
            });
        }
    }
}
