using System;
using System.IO;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    /// <summary>
    /// The slideshow choices a pane starts with. A saved SlideShowSubfolders answers the
    /// subfolder question without asking; SlideShowKind is the kind the last slideshow showed.
    /// </summary>
    public sealed class SlideshowChoices
    {
        public bool? SlideShowSubfolders { get; set; }
        public bool SlideShowPlaques { get; set; }
        public ShowKind SlideShowKind { get; set; }

        public SlideshowChoices() { SlideShowKind = ShowKind.Image; }
    }

    /// <summary>
    /// Reads and writes the slideshow choices in Donnees\diaporama.xml beside the program's
    /// preferences.
    /// </summary>
    internal static class PreferencesStore
    {
        private static readonly object gate = new object();
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(SlideshowChoices));

        internal static string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "diaporama.xml");

        /// <summary>A missing file gives the defaults; an unreadable one throws to the caller.</summary>
        internal static SlideshowChoices Load()
        {
            lock (gate)
            {
                if (!File.Exists(FilePath)) return new SlideshowChoices();
                using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    return (SlideshowChoices)serializer.Deserialize(stream) ?? new SlideshowChoices();
            }
        }

        /// <summary>Written to a temporary file first, so a failed write leaves the previous choices whole.</summary>
        internal static void Save(SlideshowChoices choices)
        {
            if (choices == null) throw new ArgumentNullException("choices");
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string temporary = FilePath + ".tmp";
                using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
                    serializer.Serialize(stream, choices);
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null);
                else File.Move(temporary, FilePath);
            }
        }
    }
}
