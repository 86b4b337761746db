/*
 * Turns a typed search query into column conditions, tests files against them, and draws the small
 * vector glyphs used on the command strips. Parse breaks the query into tokens, with quotes
 * grouping words, and splits each token into column, operator and value. The column is resolved
 * through FindColumn's aliases, and any token that names no column becomes part of a plain name
 * filter. Matches applies the name filter, then the cheap file-system attributes, and only then
 * reads the metadata columns once per file and overlays personal values. Test and Evaluate compare
 * by date range, byte size, duration, number or accent-insensitive text, depending on the value
 * type and the column. CommandIcons builds each glyph from path strings on a 24-unit canvas scaled
 * into a 16-pixel box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorateurPlus
{
    /// <summary>Column filters of the query grammar.</summary>
    internal sealed class ColumnQuery
    {
        const CompareOptions Loose = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth;
        /// <summary>
        /// The column must start with a letter or underscore and may contain dots, so full keys
        /// like System.Music.Artist parse. The two-character operators come first in the
        /// alternation so "&gt;=" is not read as "&gt;" followed by a value starting with "=". The
        /// value may be empty, which Evaluate treats as an emptiness test.
        /// </summary>
        static readonly Regex Condition = new Regex(@"^(?<column>[\p{L}_][\p{L}\p{N}_.]*)(?<op>>=|<=|!=|!:|=|:|>|<)(?<value>.*)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Invariant-culture comparer used for all text comparisons, so ordering and accent folding
        /// do not depend on the user's locale.
        /// </summary>
        static readonly CompareInfo Text = CultureInfo.InvariantCulture.CompareInfo;

        // Spoken and everyday fr/en words mapped onto column keys, in addition to the full column names.
        static readonly Dictionary<string, string> Extra = BuildExtra();

        /// <summary>
        /// Aliases are written already simplified (lowercase, no accents, no spaces) because
        /// FindColumn looks them up after Simplify, for example "date de création" arrives as
        /// "datedecreation".
        /// </summary>
        static Dictionary<string, string> BuildExtra()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            Action<string, string> add = delegate(string key, string aliases)
            {
                // Each space-separated word becomes its own key; if the same alias were added for
                // two columns, the one added last would win.
                foreach (string alias in aliases.Split(' ')) map[alias] = key;
            };
            add("Name", "nom name fichier");
            add("Modified", "modifie modifiele modification date modified");
            add("System.ItemTypeText", "type ext extension");
            add("Length", "taille size length poids");
            add("Created", "cree creation datedecreation created");
            add("System.Author", "auteur auteurs author authors");
            add("System.Category", "categorie categories category");
            add("System.Keywords", "motscles motcle tags tag keywords");
            add("System.Title", "titre title");
            add("System.Image.Dimensions", "dimensions dimension");
            add("System.Video.FrameHeight", "hauteurdetrame frameheight");
            add("System.Video.FrameWidth", "largeurdetrame framewidth");
            add("System.Video.FrameRate", "fps framerate");
            add("System.Music.BeatsPerMinute", "bpm tempo");
            add("System.Rating", "notation etoiles rating stars");
            add("ParentPath", "emplacement chemin location path");
            add("System.Media.Duration", "duree duration");
            add("System.Music.Artist", "interpretes interprete artiste artistes artist artists");
            add("System.Music.AlbumTitle", "album");
            add("System.Music.Genre", "genre");
            add("System.Media.Year", "annee an year");
            add("System.Comment", "commentaires commentaire comment comments notes note");
            add("System.Image.HorizontalSize", "largeur width");
            add("System.Image.VerticalSize", "hauteur height");
            add("System.Image.HorizontalResolution", "resolutionhorizontale dpix");
            add("System.Image.VerticalResolution", "resolutionverticale dpiy");
            add("System.Image.ResolutionUnit", "unitederesolution uniteresolution");
            add("Bitrate", "debit debitbinaire bitrate kbps");
            return map;
        }

        /// <summary>
        /// Decomposes to FormD so accented letters split into a base letter plus combining marks,
        /// then keeps only lowercase letters and digits: "Durée" becomes "duree" and "Mots-clés"
        /// becomes "motscles". Null or punctuation-only input yields an empty string.
        /// </summary>
        static string Simplify(string text)
        {
            StringBuilder result = new StringBuilder();
            string folded = (text ?? "").Normalize(NormalizationForm.FormD);
            foreach (char c in folded)
                if (char.IsLetterOrDigit(c) && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    result.Append(char.ToLowerInvariant(c));
            return result.ToString();
        }

        /// <summary>Recognises a column by its key, its display label or a spoken/typed alias,
        /// whatever accents or capitals are used: "modifie", "Modified", "duree", "albums"...</summary>
        internal static FileColumn FindColumn(string alias)
        {
            // Both sides of every comparison go through Simplify, so case, accents, spaces and
            // punctuation in the typed name never matter.
            string wanted = Simplify(alias);
            if (wanted.Length == 0) return null;
            string mapped;
            // The explicit alias table is checked before labels and keys, so an alias takes
            // precedence over a column whose label simplifies to the same word.
            if (Extra.TryGetValue(wanted, out mapped)) return FileColumn.Find(mapped);
            // Fallback match on the display label or on the last dotted segment of the key, so
            // "Artist" finds System.Music.Artist. The ExtensionColor column is never offered as a
            // query target.
            foreach (FileColumn column in FileColumn.All)
                if (column.Key == "ExtensionColor") continue;
                else if (Simplify(column.Label) == wanted || Simplify(column.Key.Substring(column.Key.LastIndexOf('.') + 1)) == wanted)
                    return column;
            return null;
        }

        /// <summary>
        /// Words that were not recognised as conditions, joined with single spaces and matched
        /// against the file name by FileSearch.
        /// </summary>
        internal string NameText = "";
        internal readonly List<ColumnCondition> Conditions = new List<ColumnCondition>();
        /// <summary>
        /// Distinct metadata columns referenced by the conditions, computed once in Parse so
        /// Matches knows whether any property read is needed at all.
        /// </summary>
        FileColumn[] metadata;

        internal static ColumnQuery Parse(string query)
        {
            // Without any of ':', '=', '<' or '>' the query cannot contain a condition, so null
            // tells the caller to fall back to an ordinary name search.
            if (string.IsNullOrWhiteSpace(query) || query.IndexOfAny(new[] { ':', '=', '<', '>' }) < 0) return null;
            ColumnQuery result = new ColumnQuery();
            List<string> words = new List<string>();
            foreach (string token in Tokens(query))
            {
                Match match = Condition.Match(token);
                FileColumn column = match.Success ? FindColumn(match.Groups["column"].Value) : null;
                // A token shaped like a condition but naming an unknown column, such as "foo:bar",
                // is kept whole as a name word rather than rejected.
                if (column == null) { words.Add(token); continue; }
                result.Conditions.Add(new ColumnCondition { Column = column, Operator = match.Groups["op"].Value, Value = match.Groups["value"].Value.Trim() });
            }
            // A query whose every token failed to resolve also returns null, so ColumnQuery is
            // only used when at least one real condition exists.
            if (result.Conditions.Count == 0) return null;
            result.NameText = string.Join(" ", words);
            result.metadata = result.Conditions.Select(c => c.Column).Where(c => c.Metadata).Distinct().ToArray();
            return result;
        }

        /// <summary>
        /// Splits on whitespace outside double quotes. Quote characters toggle the mode and are
        /// dropped, so artist:"Daft Punk" yields the single token artist:Daft Punk. An unclosed
        /// quote keeps the rest of the query in one token.
        /// </summary>
        static IEnumerable<string> Tokens(string query)
        {
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];
                if (c == '"') quoted = !quoted;
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (current.Length > 0) { yield return current.ToString(); current.Clear(); }
                    continue;
                }
                else current.Append(c);
            }
            if (current.Length > 0) yield return current.ToString();
        }

        internal bool Matches(FileSystemInfo info, bool directory, PanePreferences personal)
        {
            // The name filter is checked first because it needs no I/O at all.
            if (NameText.Length > 0 && !FileSearch.Matches(info.Name, NameText)) return false;

            // Basic attributes come free from the directory query; only the remaining conditions
            // cost anything, and our own colour/rating tables are applied for free too.
            foreach (ColumnCondition condition in Conditions.Where(c => !c.Column.Metadata))
                if (!Test(condition, BasicValue(info, directory, condition.Column.Key))) return false;
            // When every condition was a basic attribute, the file is accepted without reading any
            // metadata.
            if (metadata.Length == 0) return true;

            // Every metadata key starts as empty text, so indexing values later cannot miss a key
            // even when the property read returns nothing or throws.
            Dictionary<string, string> values = metadata.ToDictionary(c => c.Key, c => "");
            string full = CopyEngine.Normalize(info.FullName);
            if (!directory)
                try { foreach (KeyValuePair<string, string> value in NativeProperties.ReadColumns(info.FullName, metadata)) values[value.Key] = value.Value ?? ""; }
                catch (Exception) { }
            // Applied after the native read so personal colour and rating values override what the
            // file itself reports.
            if (personal != null) personal.ApplyPersonalValues(full, values);
            foreach (ColumnCondition condition in Conditions.Where(c => c.Column.Metadata))
                if (!Test(condition, values[condition.Column.Key])) return false;
            return true;
        }

        /// <summary>
        /// Returns a DateTime, a long, a string or null; Evaluate chooses its comparison from that
        /// runtime type. Directories have no length, so null makes any size condition fail unless
        /// it tests for emptiness.
        /// </summary>
        static object BasicValue(FileSystemInfo info, bool directory, string key)
        {
            switch (key)
            {
                case "Name": return info.Name;
                case "Modified": return info.LastWriteTime;
                case "Created": return info.CreationTime;
                case "Length": return directory ? null : (object)((FileInfo)info).Length;
                case "ParentPath": return Path.GetDirectoryName(info.FullName) ?? "";
                // Files give their extension in capitals without the dot ("photo.jpg" gives
                // "JPG"); folders give the localised folder word.
                case "System.ItemTypeText": return directory ? L10n.T("Dossier") : Path.GetExtension(info.Name).TrimStart('.').ToUpperInvariant();
                default: return "";
            }
        }

        static bool Test(ColumnCondition condition, object actual)
        {
            string op = condition.Operator;
            string value = condition.Value;
            // Negated operators are reduced to their positive form and the result inverted, so
            // "title!=" matches every item whose title is not empty.
            bool negated = op == "!=" || op == "!:";
            if (negated) op = op == "!=" ? "=" : ":";
            bool result = Evaluate(condition.Column, op, value, actual);
            return negated ? !result : result;
        }

        static bool Evaluate(FileColumn column, string op, string value, object actual)
        {
            // text is null only for non-string, non-null values such as dates and sizes, which are
            // handled before any text comparison reads it.
            string text = actual is string ? (string)actual : actual == null ? "" : null;
            bool empty = actual == null || (text != null && string.IsNullOrWhiteSpace(text));
            // An empty value means "field is empty" for ':' and '='; for ordering operators an
            // empty value never matches.
            if (value.Length == 0)
                return (op == ":" || op == "=") ? empty : false;
            // "column:*" is the "has any value" test, as opposed to a wildcard mask.
            if (value == "*" && op == ":") return !empty;
            if (empty) return false;
            if (actual is DateTime)
            {
                DateTime first, after;
                if (!DateRange(value, out first, out after)) return false;
                DateTime when = (DateTime)actual;
                // DateRange turns the value into a half-open interval from first up to after, so a
                // four-digit year covers the whole year. '>' means strictly after the interval,
                // '<=' means up to its end, and '=' or ':' mean inside it.
                switch (op) { case ">": return when >= after; case ">=": return when >= first; case "<": return when < first; case "<=": return when < after; default: return when >= first && when < after; }
            }
            if (actual is long)
            {
                decimal bytes;
                // A value that does not parse as a size makes the condition fail rather than fall
                // back to text.
                return Size(value, out bytes) && Compare(op, (long)actual, bytes);
            }
            TimeSpan span, wanted;
            // Durations are compared in seconds only when both the stored text and the typed value
            // parse as colon-separated times; otherwise the numeric and text rules below apply.
            if (column.Key == "System.Media.Duration" && Duration(text, out span) && Duration(value, out wanted))
                return Compare(op, (decimal)span.TotalSeconds, (decimal)wanted.TotalSeconds);
            decimal number, expected;
            // Ordering operators try numeric comparison even on non-numeric columns, so
            // "year>1999" compares numbers; if either side is not a number, text ordering is used.
            if ((column.Numeric || op.StartsWith("<") || op.StartsWith(">")) && Number(text, out number) && Number(value, out expected))
                return Compare(op, number, expected);
            // Without '*' or '?' this is an accent-, case- and width-insensitive substring search;
            // with wildcards the whole text must fit the mask.
            if (op == ":")
                return value.IndexOf('*') < 0 && value.IndexOf('?') < 0
                    ? Text.IndexOf(text, value, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth) >= 0
                    : FileSearch.MatchesMask(text, value);
            if (op == "=")
                return Text.Compare(text.Trim(), value, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth) == 0;
            // Only the ordering operators reach this point; text is ordered with the same
            // insensitive comparison.
            int compared = Text.Compare(text.Trim(), value, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth);
            return op == ">" ? compared > 0 : op == ">=" ? compared >= 0 : op == "<" ? compared < 0 : compared <= 0;
        }

        static bool Compare(string op, decimal actual, decimal expected)
        {
            switch (op) { case ">": return actual > expected; case ">=": return actual >= expected; case "<": return actual < expected; case "<=": return actual <= expected; default: return actual == expected; }
        }

        /// <summary>
        /// Removes ordinary, no-break and narrow no-break spaces used as thousands separators, then
        /// tries the current culture and falls back to invariant with ',' turned into '.'. So "1
        /// 234,5" reads as 1234.5 in either a French or an English culture.
        /// </summary>
        static bool Number(string text, out decimal result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim().Replace('\u00a0', ' ').Replace('\u202f', ' ').Replace(" ", "");
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out result) ||
                decimal.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
        }

        static bool Size(string text, out decimal bytes)
        {
            bytes = 0;
            // Accepts a number, an optional k/m/g/t prefix and an optional o, b, io or ib suffix,
            // so "10k", "1.5 Mo" and "2GiB" all parse.
            Match match = Regex.Match(text.Trim().ToLowerInvariant(), @"^(?<n>[0-9]+(?:[.,][0-9]+)?)\s*(?<u>[kmgt]?)(?:[ob]|io|ib)?$");
            decimal amount;
            // The one separator of the digits is a decimal point, whatever the culture.
            if (!match.Success || !decimal.TryParse(match.Groups["n"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) return false;
            // The prefix's position in " kmgt" is the power of 1024: no prefix is 0 and 'm' is 2,
            // so "1.5 mo" gives 1.5 × 1024 × 1024 = 1572864 bytes.
            int power = " kmgt".IndexOf(match.Groups["u"].Value.Length == 0 ? ' ' : match.Groups["u"].Value[0]);
            bytes = amount;
            for (int i = 0; i < power; i++) bytes *= 1024;
            return true;
        }

        /// <summary>
        /// Each colon-separated part shifts the total by 60, so "1:30" is 90 seconds and "1:02:03"
        /// is 3723 seconds. Decimal commas are accepted, and more than three parts are refused.
        /// </summary>
        static bool Duration(string text, out TimeSpan result)
        {
            result = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = text.Trim().Split(':');
            double seconds = 0;
            foreach (string part in parts)
            {
                double number;
                if (!double.TryParse(part.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
                seconds = seconds * 60 + number;
            }
            if (parts.Length > 3) return false;
            result = TimeSpan.FromSeconds(seconds);
            return true;
        }

        /// <summary>
        /// Returns a half-open range from start to end sized to the precision that was typed: a
        /// whole year, a whole month, a whole day, or a single minute when a time of day was given.
        /// </summary>
        static bool DateRange(string text, out DateTime start, out DateTime end)
        {
            text = text.Trim();
            int year;
            // The year > 1600 guard keeps small four-digit numbers from being read as years.
            if (text.Length == 4 && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out year) && year > 1600)
            { start = new DateTime(year, 1, 1); end = start.AddYears(1); return true; }
            DateTime month;
            if (DateTime.TryParseExact(text, new[] { "MM/yyyy", "M/yyyy", "yyyy-MM" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out month))
            { start = new DateTime(month.Year, month.Month, 1); end = start.AddMonths(1); return true; }
            DateTime day;
            // Day-first and ISO formats are tried first. Only then does the current culture's
            // parser get a chance, and that is what allows a typed time of day.
            if (DateTime.TryParseExact(text, new[] { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yy", "d/M/yy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out day) ||
                DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out day))
            { bool withTime = day.TimeOfDay != TimeSpan.Zero; start = withTime ? day : day.Date; end = withTime ? day.AddMinutes(1) : day.Date.AddDays(1); return true; }
            // Both outputs must be assigned before returning false; callers treat false as
            // "condition not met".
            start = end = DateTime.MinValue;
            return false;
        }
    }

    /// <summary>Small, language-independent vector glyphs for the command strips.</summary>
    public static class CommandIcons
    {
        /// <summary>A 16x16, stroke-based icon.</summary>
        public static FrameworkElement Create(string kind, Brush brush = null)
        {
            // Path coordinates are written on a 24-unit grid and scaled down later by the Viewbox.
            // Hit testing is off so clicks reach the button that hosts the icon.
            Canvas canvas = new Canvas { Width = 24, Height = 24, IsHitTestVisible = false };
            Brush ink = brush ?? Ui.Brush("#192C43");
            // Each call adds one stroked path with round joins and caps. Filled paths use the ink
            // colour as fill, and the others use a transparent fill.
            Action<string, bool> add = delegate(string data, bool filled)
            {
                Geometry geometry = Geometry.Parse(data);
                // Freezing makes the parsed geometry immutable, so WPF can skip change tracking
                // for it.
                geometry.Freeze();
                canvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = geometry, Stroke = ink,
                    Fill = filled ? ink : System.Windows.Media.Brushes.Transparent,
                    StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
                });
            };
            switch (kind)
            {
                case "open": add("M2,7 L2,20 21,20 23,9 10,9 7,5 2,5 Z M2,11 L21,11", false); break;
                case "explorer": add("M2,5 L7,5 10,8 22,8 22,21 2,21 Z M7,14.5 L16,14.5 M13,11.5 L16,14.5 13,17.5", false); break;
                case "newFolder": add("M2,5 L7,5 10,8 22,8 22,21 2,21 Z M8,14 L16,14 M12,10 L12,18", false); break;
                case "openWith": add("M12,3 L3,3 3,21 21,21 21,12 M12,12 L22,2 M15,2 L22,2 22,9", false); break;
                case "play": add("M6,3 L21,12 6,21 Z", true); break;
                // A segment of length 0.1 with round caps renders as a dot; the same trick gives
                // the dots in the USB and colour icons.
                case "wifi": add("M2,8 Q12,-1 22,8 M6,12 Q12,6 18,12 M9,16 Q12,13 15,16 M12,20 h0.1", false); break;
                case "diskDrive": add("M5,5 H19 L22,14 V20 H2 V14 Z M2,14 H22 M6,17 H11 M18,17 H19", false); break;
                case "usbDrive": add("M7,8 H17 V22 H7 Z M9,8 V2 H15 V8 M11,4.5 h0.1 M13,4.5 h0.1 M12,18 V11 M10,13 L12,11 14,13", false); break;
                case "opticalDrive": add("M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 M7,8 L9,6 M15,18 L17,16", false); break;
                case "networkDrive": add("M3,3 H21 V11 H3 Z M6,7 H10 M17,7 H18 M12,11 V16 M4,20 V16 H20 V20 M12,16 V20", false); break;
                case "computer": add("M2,3 H22 V17 H2 Z M12,17 V22 M7,22 H17", false); break;
                case "slideshow":
                    add("M2,3 L22,3 22,18 2,18 Z M12,18 L12,22 M7,22 L17,22", false);
                    add("M9,7 L16,11 9,15 Z", true); break;
                case "sequence":
                    add("M2,5 L11,12 2,19 Z", true);
                    add("M13,5 L13,19 M22,14 A5,5 0 1 1 12,14 A5,5 0 1 1 22,14 M17,11 L17,14 20,14", false); break;
                case "refresh": add("M20,8 A9,9 0 1 0 21,15 M20,3 V8 H15", false); break;
                case "search":
                case "searchExclude":
                    add("M20,10 A7,7 0 1 1 6,10 A7,7 0 1 1 20,10 M8,15 L3,22", false);
                    // The exclude variant adds a minus bar across the lens.
                    if (kind == "searchExclude") add("M9.5,10 H16.5", false);
                    break;
                case "close": add("M5,5 L19,19 M19,5 L5,19", false); break;
                case "lock": case "unlock":
                    add("M5,10 H19 V22 H5 Z M12,14 V18", false);
                    // The unlocked shackle stops after the arc, leaving its right leg open.
                    add(kind == "lock" ? "M8,10 V6 A4,4 0 0 1 16,6 V10" : "M8,10 V6 A4,4 0 0 1 16,6", false);
                    break;
                case "rename": add("M3,18 L3,22 7,21 22,6 18,2 Z M15,5 L19,9 M10,22 L22,22", false); break;
                case "copy": add("M8,8 L21,8 21,22 8,22 Z M16,8 L16,2 2,2 2,16 8,16", false); break;
                case "zip": add("M4,2 L16,2 21,7 21,22 4,22 Z M16,2 L16,7 21,7 M10,3 L10,5 M12,6 L12,8 M10,9 L10,11 M12,12 L12,14 M10,15 L13,15 13,19 10,19 Z", false); break;
                case "move": add("M7,8 A3,3 0 1 1 1,8 A3,3 0 1 1 7,8 M7,18 A3,3 0 1 1 1,18 A3,3 0 1 1 7,18 M6,10 L21,21 M6,16 L21,2", false); break;
                case "paste": add("M8,4 L4,4 4,22 21,22 21,4 17,4 M9,2 L16,2 16,7 9,7 Z M8,12 L17,12 M8,16 L17,16", false); break;
                case "pin": case "unpin":
                    add("M8,3 L19,3 M10,3 L10,10 6,15 20,15 16,10 16,3 M13,15 L13,23", false);
                    // The unpin variant crosses the pin with a diagonal stroke, as eyeOff does for
                    // the eye.
                    if (kind == "unpin") add("M2,2 L22,22", false);
                    break;
                case "properties":
                    add("M22,12 A10,10 0 1 1 2,12 A10,10 0 1 1 22,12 M12,10 L12,18 M12,6 L12,7", false); break;
                case "delete": case "permanent":
                    add("M3,6 L22,6 M8,6 L8,2 17,2 17,6 M6,6 L7,22 19,22 20,6", false);
                    add(kind == "delete" ? "M10,10 L10,18 M16,10 L16,18" : "M9,10 L17,18 M17,10 L9,18", false);
                    break;
                case "color": add("M22,12 A10,10 0 1 0 12,22 L15,22 C19,22 15,17 18,16 C21,16 22,15 22,12 Z", false); add("M7,8 L7,9 M13,5 L13,6 M18,9 L18,10 M5,14 L5,15", false); break;
                case "eye": case "eyeOff":
                    add("M2,12 C5,7 8,5 12,5 C16,5 19,7 22,12 C19,17 16,19 12,19 C8,19 5,17 2,12 Z M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12", false);
                    if (kind == "eyeOff") add("M3,3 L21,21", false);
                    break;
                // Any kind not listed here throws, so a misspelt icon name fails at the moment the
                // icon is created.
                default: throw new ArgumentException("Unknown command icon: " + kind);
            }
            // Uniform scaling from 24 to 16 units also scales the stroke: 1.6 × 16 / 24 is about
            // 1.07 pixels on screen.
            Viewbox viewbox = new Viewbox { Width = 16, Height = 16, Stretch = Stretch.Uniform, Child = canvas };
            viewbox.IsHitTestVisible = false;
            return viewbox;
        }
    }
}
