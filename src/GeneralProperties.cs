using System;
using System.IO;

namespace ExplorateurPlus
{
    /// <summary>
    /// The general properties of one file or folder, read once: what the properties dialog shows
    /// and edits, and what the batch tools compare to see that an item did not change since the
    /// preview. Times are local.
    /// </summary>
    public sealed class GeneralProperties
    {
        public string Path { get; private set; }
        public string Name { get; private set; }
        public bool IsDirectory { get; private set; }
        /// <summary>0 for a folder.</summary>
        public long Length { get; private set; }
        public DateTime Created { get; private set; }
        public DateTime Modified { get; private set; }
        public FileAttributes Attributes { get; private set; }

        /// <summary>
        /// Throws FileNotFoundException when nothing stands at the path.
        /// </summary>
        public static GeneralProperties Read(string path)
        {
            FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException(L10n.T("Élément introuvable : ") + path, path);
            var file = info as FileInfo;
            return new GeneralProperties
            {
                Path = info.FullName,
                Name = info.Name,
                IsDirectory = file == null,
                Length = file == null ? 0 : file.Length,
                Created = info.CreationTime,
                Modified = info.LastWriteTime,
                Attributes = info.Attributes
            };
        }
    }
}
