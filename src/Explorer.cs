using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Path = System.IO.Path;
using WindowsPoint = System.Windows.Point;
using WindowsClipboard = System.Windows.Clipboard;
using WindowsVerticalAlignment = System.Windows.VerticalAlignment;
using WindowsHorizontalAlignment = System.Windows.HorizontalAlignment;

namespace ExplorateurPlus
{
    public sealed class ColumnSetting
    {
        public string Key { get; set; }
        public double Width { get; set; }
        public bool AutoSize { get; set; }
    }

    public sealed class FileViewSettings
    {
        public List<ColumnSetting> Columns { get; set; }
        public string SortKey { get; set; }
        public bool Descending { get; set; }
        public string DisplayMode { get; set; }
        public int Zoom { get; set; }
        /// <summary>
        /// A new instance starts with no columns. Default() supplies the three starting columns.
        /// </summary>
        public FileViewSettings()
        {
            Columns = new List<ColumnSetting>();
            SortKey = "Name";
            DisplayMode = "Détails";
            Zoom = 100;
        }

        public static FileViewSettings Default()
        {
            return new FileViewSettings
            {
                Columns = new List<ColumnSetting>
                {
                    new ColumnSetting { Key = "Name", Width = 280 },
                    new ColumnSetting { Key = "Modified", Width = 121 },
                    new ColumnSetting { Key = "Length", Width = 90 }
                }
            };
        }

        /// <summary>
        /// Column settings are copied one by one, so editing the copy leaves this instance
        /// untouched. A null Columns becomes an empty list.
        /// </summary>
        public FileViewSettings Copy()
        {
            return new FileViewSettings
            {
                SortKey = SortKey,
                Descending = Descending,
                DisplayMode = DisplayMode,
                Zoom = Zoom,
                Columns = (Columns ?? new List<ColumnSetting>()).Select(c => new ColumnSetting { Key = c.Key, Width = c.Width, AutoSize = c.AutoSize }).ToList()
            };
        }
    }

    public sealed class DirectoryViewSetting
    {
        public string Path { get; set; }
        public FileViewSettings View { get; set; }
    }

    public sealed class ColumnProfile
    {
        public string Name { get; set; }
        public FileViewSettings View { get; set; }
    }

    public sealed class FileColumn
    {
        internal const string ExtensionColorKey = "ExtensionColor";

        public static readonly FileColumn[] All =
        {
            C("Name", "Nom", 280, false), C("Modified", "Modifié le", 121, false), C("System.ItemTypeText", "Type", 170, false),
            C(ExtensionColorKey, "Couleur extension", 145), C("Length", "Taille", 90, true), C("Created", "Date de création", 145), C("System.Author", "Auteurs", 180), C("System.Category", "Catégories", 160),
            C("System.Keywords", "Mots clés", 180), C("System.Title", "Titre", 230), C("System.Image.Dimensions", "Dimensions", 135),
            C("System.Video.FrameHeight", "Hauteur de trame", 145, true), C("System.Video.FrameRate", "FPS", 100, true),
            C("System.Music.BeatsPerMinute", "BPM", 85, true), C("System.Rating", "Notation", 105, true), C("ParentPath", "Emplacement", 245), C("System.Video.FrameWidth", "Largeur de trame", 145, true),
            C("System.Media.Duration", "Durée", 120), C("System.Music.Artist", "Interprètes", 190), C("System.Music.AlbumTitle", "Album", 190),
            C("System.Music.Genre", "Genre", 140), C("System.Media.Year", "Année", 85, true), C("System.Comment", "Commentaires", 230),
            C("System.Image.HorizontalSize", "Largeur de l’image", 145, true), C("System.Image.VerticalSize", "Hauteur de l’image", 145, true),
            C("System.Image.HorizontalResolution", "Résolution horizontale", 155, true), C("System.Image.VerticalResolution", "Résolution verticale", 155, true),
            C("System.Image.ResolutionUnit", "Unité de résolution", 145, true), C("Bitrate", "Débit binaire (kbit/s)", 155, true)
        };
        public string Key;
        private string label;
        public double Width;
        public bool Numeric;
        public string Label
        {
            // The stored label is the source text and is translated on every read.
            get { return L10n.T(label); }
            set { label = value; }
        }
        public bool Metadata
        {
            get
            {
                // Metadata columns are the "System." keys other than the item type, plus Bitrate.
                return Key == "Bitrate" || (Key != "System.ItemTypeText" && Key.StartsWith("System.", StringComparison.Ordinal));
            }
        }
        static FileColumn C(string key, string label, double width, bool numeric = false)
        {
            return new FileColumn { Key = key, Label = label, Width = width, Numeric = numeric };
        }

        /// <summary>
        /// Returns null for an unknown key.
        /// </summary>
        public static FileColumn Find(string key)
        {
            return All.FirstOrDefault(c => c.Key == key);
        }
    }

    public sealed partial class FileItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        readonly Dictionary<string, string> columnData = new Dictionary<string, string>();

        bool isPlaying; string fileCountBadge, folderCountBadge;

        bool showFolderSize;
        FolderSizeResult folderSize;
        public string this[string key]
        {
            get
            {
                // These keys are computed from the item's own properties. All other keys come from
                // columnData, and a missing key yields "".
                if (key == "Name") return Name; if (key == "Modified") return DateLabel;
                // Network shares show no dates.
                if (key == "Created") return IsNetworkShare ? "" : Created.ToString("dd/MM/yy HH:mm");
                if (key == "Length") return SizeLabel; if (key == "ParentPath") return ParentPath;
                if (key == "System.ItemTypeText") return IsDirectory ? L10n.T("Dossier") : Path.GetExtension(FullPath ?? "").TrimStart('.').ToUpperInvariant();
                string value; if (columnData.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) return value; return value ?? "";
            }
        }

        internal bool HasAnyColumnData { get { return columnData.Count > 0; } }
        public bool HasColumnData(string key) { return columnData.ContainsKey(key); }
        public void SetColumnData(Dictionary<string, string> values)
        {
            // Null values are stored as "", so HasColumnData is true for a key even when its value
            // is blank. "Item[]" refreshes every indexer binding.
            foreach (var pair in values) columnData[pair.Key] = pair.Value ?? "";
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
        }

        public string FullPath { get; set; }
        public string ParentPath { get { return Path.GetDirectoryName(FullPath); } }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsNetworkShare { get; set; }
        public bool IsPlaying
        {
            get { return isPlaying; }
            // Symbol depends on IsPlaying, so both properties are notified.
            set { if (isPlaying == value) return; isPlaying = value; if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("IsPlaying")); PropertyChanged(this, new PropertyChangedEventArgs("Symbol")); } }
        }
        public string Symbol { get { return IsPlaying ? "▶" : (IsDirectory ? "▰" : "▫"); } }
        public long Length { get; set; }
        public string IconColor { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Created { get; set; }
        public string DateLabel { get { return IsNetworkShare ? "" : Modified.ToString("dd/MM/yy HH:mm"); } }
        public string SizeLabel { get { return IsNetworkShare ? L10n.T("Partage réseau") : (IsDirectory ? DirectorySizeLabel : Ui.FormatBytes(Length)); } }
        public string FileCountBadge { get { return fileCountBadge; } }
        public bool HasFileCountBadge { get { return fileCountBadge != null; } }
        public string FolderCountBadge { get { return folderCountBadge; } }
        public bool HasFolderCountBadge { get { return folderCountBadge != null; } }
        internal void SetEntryCount(FolderEntryCount count)
        {
            var files = FolderFileCounts.Label(count.Files);
            var folders = FolderFileCounts.Label(count.Folders);
            // The Has… flag is raised with the text because it changes whenever the badge switches
            // between null and a value.
            if (files != fileCountBadge) { fileCountBadge = files; NotifyBadge("FileCountBadge"); NotifyBadge("HasFileCountBadge"); }
            if (folders != folderCountBadge) { folderCountBadge = folders; NotifyBadge("FolderCountBadge"); NotifyBadge("HasFolderCountBadge"); }
        }
        void NotifyBadge(string property) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property)); }
        internal bool ShowFolderSize
        {
            get { return showFolderSize; }
            // Files never show a folder size, so only directories raise a notification.
            set { if (showFolderSize == value) return; showFolderSize = value; if (IsDirectory) NotifySize(); }
        }
        internal FolderSizeResult FolderSize { get { return folderSize; } }
        internal void SetFolderSize(FolderSizeResult result)
        {
            // Only replacing an existing result with a different byte count or partial flag stamps
            // the change time. The first result never does.
            if (folderSize != null && result != null && (folderSize.Bytes != result.Bytes || folderSize.Partial != result.Partial))
                MarkSizeChanged();
            folderSize = result;
            if (showFolderSize) NotifySize();
        }
        internal DateTime SizeChangedUtc { get; private set; }
        internal void MarkSizeChanged() { SizeChangedUtc = DateTime.UtcNow; }
        internal long SortLength { get { return IsDirectory ? (showFolderSize && folderSize != null ? folderSize.Bytes : -1L) : Length; } }
        string DirectorySizeLabel
        {
            // " *" marks a size computed from a partial scan.
            get { return !showFolderSize ? L10n.T("Dossier") : (folderSize == null ? L10n.T("Calcul…") : Ui.FormatBytes(folderSize.Bytes) + (folderSize.Partial ? " *" : "")); }
        }
        void NotifySize()
        {
            if (PropertyChanged == null) return;
            PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged(this, new PropertyChangedEventArgs("SizeLabel"));
        }
        internal void NotifyFileChanged()
        {
            // An empty property name tells WPF that every property may have changed.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    public sealed class FileItemComparer : IComparer
    {
        readonly FileColumn column;
        readonly bool descending;
        readonly Func<FileItem, string> extensionColor;
        public FileItemComparer(string key, bool reverse)
            : this(key, reverse, null) {}
        readonly Dictionary<string, CommentPrice?> commentPrices = new Dictionary<string, CommentPrice?>(StringComparer.Ordinal);
        internal FileItemComparer(string key, bool reverse, Func<FileItem, string> extensionColor)
        {
            // An unknown key sorts by Name.
            column = FileColumn.Find(key) ?? FileColumn.Find("Name");
            descending = reverse;
            this.extensionColor = extensionColor;
        }
        public int Compare(object x, object y)
        {
            var a = (FileItem)x; var b = (FileItem)y;
            // Folders come first in both directions, because this returns before the descending
            // flip.
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            int result;
            // Folders with no size shown or not yet computed have a SortLength of -1, so they sort
            // before measured folders when ascending.
            if (column.Key == "Length") result = a.SortLength.CompareTo(b.SortLength);
            else if (column.Key == "Modified") result = a.Modified.CompareTo(b.Modified);
            else if (column.Key == "Created") result = a.Created.CompareTo(b.Created);
            else
            {
                // When an extensionColor function is given, its text replaces the column value for
                // both rows.
                string left = extensionColor == null ? a[column.Key] : extensionColor(a), right = extensionColor == null ? b[column.Key] : extensionColor(b);
                bool emptyLeft = String.IsNullOrWhiteSpace(left), emptyRight = String.IsNullOrWhiteSpace(right);
                // Blank values go last in both directions for the same reason.
                if (emptyLeft != emptyRight) return emptyLeft ? 1 : -1;
                if (column.Key == "System.Comment") result = CompareComments(left, right);
                else if (column.Numeric && Number(left, out var valueLeft) && Number(right, out var valueRight)) result = valueLeft.CompareTo(valueRight);
                else result = StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
            }
            // Only the primary result is flipped. The name and then full-path tie-breaks stay
            // ascending, so rows with equal keys keep a stable order.
            if (result != 0) return descending ? -Math.Sign(result) : Math.Sign(result);
            int by = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
            return by != 0 ? by : StringComparer.OrdinalIgnoreCase.Compare(a.FullPath, b.FullPath);
        }

        int CompareComments(string first, string second)
        {
            CommentPrice? left = ReadPrice(first), right = ReadPrice(second);
            // Comments holding a price come before those without one. Two comments without a price
            // compare as text.
            if (left.HasValue != right.HasValue) return left.HasValue ? -1 : 1;
            if (!left.HasValue) return StringComparer.CurrentCultureIgnoreCase.Compare(first, second);
            int currency = left.Value.Currency.CompareTo(right.Value.Currency);
            return currency != 0 ? currency : left.Value.Amount.CompareTo(right.Value.Amount);
        }
        CommentPrice? ReadPrice(string text)
        {
            // Text with neither symbol is rejected here, before it reaches the cache.
            if (string.IsNullOrWhiteSpace(text) || (text.IndexOf('€') < 0 && text.IndexOf('$') < 0)) return null;
            // Failed parses are cached as null too, so each distinct text is parsed once per
            // comparer. The cache grows with the number of distinct comments sorted.
            CommentPrice? price; if (!commentPrices.TryGetValue(text, out price)) { price = CommentPrice.Parse(text); commentPrices.Add(text, price); }
            return price;
        }
        /// <summary>
        /// The current culture is tried first, then the invariant one, so "1.5" still parses under
        /// a comma-decimal culture.
        /// </summary>
        static bool Number(string value, out decimal result)
        {
            return decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out result) ||
                decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
        }
        struct CommentPrice
        {
            static readonly Regex Price = new Regex(@"^\s*(?<sign>[+\-−]?)\s*(?<prefix>[€$]?)\s*(?<number>[+\-−]?[0-9][0-9., \u00A0\u202F]*)\s*(?<suffix>[€$]?)\s*\z");
            static readonly Regex European = new Regex(@"^(?:[0-9]+|[0-9]{1,3}(?: [0-9]{3})+|[0-9]{1,3}(?:\.[0-9]{3})+)(?:,[0-9]{1,2})?\z");
            static readonly Regex English = new Regex(@"^(?:[0-9]+|[0-9]{1,3}(?: [0-9]{3})+|[0-9]{1,3}(?:,[0-9]{3})+)(?:\.[0-9]{1,2})?\z");
            internal int Currency;
            internal decimal Amount;
            internal static CommentPrice? Parse(string text)
            {
                Match match = Price.Match(text);
                if (!match.Success) return null;
                string rawCurrency = match.Groups["prefix"].Value + match.Groups["suffix"].Value;
                // Exactly one currency symbol is required. A bare number or "€5€" gives null.
                if (rawCurrency.Length != 1) return null;
                // The number group also captures trailing spaces, hence TrimEnd. No-break and
                // narrow no-break spaces become plain spaces so the thousands patterns below can
                // match them.
                string rawNumber = match.Groups["number"].Value.TrimEnd().Replace('\u00A0', ' ').Replace('\u202F', ' ');
                string rawSign = match.Groups["sign"].Value;
                // The sign may sit before the symbol ("-€5") or after it ("€-5"), but not in both
                // places.
                if (rawNumber[0] == '+' || rawNumber[0] == '-' || rawNumber[0] == '−')
                {
                    if (rawSign.Length != 0) return null;
                    rawSign = rawNumber.Substring(0, 1);
                    rawNumber = rawNumber.Substring(1);
                }
                // European is tried before English, so an ambiguous "1.234" reads as 1234, not
                // 1.234. Examples: "1 234,50 €" gives 1234.50, "12,5€" gives 12.5, and "$1,234.5"
                // fails European and gives 1234.5 through English.
                if (European.IsMatch(rawNumber)) rawNumber = rawNumber.Replace(" ", "").Replace(".", "").Replace(',', '.');
                else if (English.IsMatch(rawNumber)) rawNumber = rawNumber.Replace(" ", "").Replace(",", "");
                else return null;
                decimal amount;
                // Invariant parsing does not accept the minus sign U+2212, so it is swapped for
                // '-'.
                if (!decimal.TryParse((rawSign.Replace('−', '-') + rawNumber), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount)) return null;
                // Euro is 0 and dollar is 1, so every euro price sorts before every dollar price
                // whatever the amounts.
                return new CommentPrice { Currency = rawCurrency == "€" ? 0 : 1, Amount = amount };
            }
        }
    }
}
