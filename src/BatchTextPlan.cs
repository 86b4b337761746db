/*
 * Builds a preview of a batch edit over the selected files and folders. The edit either renames
 * items (changing name text, adding numbers, or swapping one extension for another) or rewrites
 * one metadata property. BatchTextRule holds the settings and turns an old string into a new one.
 * BatchTextPlan.Create expands the selection, reads each item, applies the rule and records one
 * BatchTextRow per path with its before and after values, a status and any error. Rename plans are
 * then checked across rows for name collisions and nested changes, and CanApply says whether the
 * result may be applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// Settings for one batch edit, set through public fields. Most checks happen when text is
    /// transformed, so bad settings surface as FormatException from Create or as a row error.
    /// </summary>
    public sealed class BatchTextRule
    {
        /// <summary>
        /// When Key equals this value, Create reads Find and Replacement as two extensions and
        /// edits names instead of a property.
        /// </summary>
        internal const string ExtensionKey = "FileExtension";
        public bool SetValue;
        public bool IgnoreCase;
        public bool Recursive;
        /// <summary>
        /// 1 is upper case, 2 is lower case, and 3 lowercases everything then capitalises the first
        /// text element. Any other value leaves case alone.
        /// </summary>
        public int LetterCase;
        public int PadWidth;
        /// <summary>
        /// RemoveFirst and RemoveLast count text elements, not chars, cut after replacement.
        /// Negative values are rejected in Transform.
        /// </summary>
        public int RemoveFirst;
        public int RemoveLast;
        public BatchNameNumbering Numbering;
        /// <summary>
        /// With NumberOnly the current name is dropped: ordinal 7, width 4 and Prefix "img" give
        /// "img0007" plus Suffix. The other non-None modes prepend the number and an underscore, as
        /// in "0007_" plus the transformed name. PadLeft never truncates, so ordinal 12345 at width
        /// 4 stays "12345".
        /// </summary>
        internal string TransformName(string current, int ordinal, Func<string, string> replace)
        {
            if (Numbering == BatchNameNumbering.None) return Transform(current, replace);
            string number = ordinal.ToString(CultureInfo.InvariantCulture)
                .PadLeft(NumberWidth, '0');
            return Numbering == BatchNameNumbering.NumberOnly
                ? Prefix + number + Suffix
                : number + "_" + Transform(current, replace);
        }
        /// <summary>
        /// Splits on every ~ not preceded by a backslash, then turns \~ into a literal ~, so
        /// "a~b\~c" gives "a" and "b~c". A null text yields one empty part.
        /// </summary>
        static string[] SplitReplacements(string text)
        {
            return Regex.Split(text ?? "", @"(?<!\\)~").Select(part => part.Replace(@"\~", "~")).ToArray();
        }
        /// <summary>
        /// Returns the identity when Find is empty or the name is discarded by NumberOnly.
        /// Otherwise term i is replaced by replacement i, and a term without a replacement is
        /// deleted. Terms are applied in order, so later ones see earlier output: Find "a~b" with
        /// Replacement "b~c" turns "a" into "c".
        /// </summary>
        internal Func<string, string> PrepareReplacement()
        {
            if (string.IsNullOrEmpty(Find) || Numbering == BatchNameNumbering.NumberOnly) return text => text;
            string[] terms = SplitReplacements(Find);
            string[] replacements = SplitReplacements(Replacement);
            if (terms.Any(string.IsNullOrEmpty))
                throw new FormatException(BackupUi.T("Chaque chaîne à rechercher doit être renseignée entre les séparateurs ~.", "Each search term between ~ separators must be filled in."));
            // Surplus replacement parts are only an error when non-empty, so a trailing ~ in
            // Replacement is tolerated.
            if (replacements.Skip(terms.Length).Any(part => part.Length > 0))
                throw new FormatException(BackupUi.T("Il y a plus de textes de remplacement que de chaînes à rechercher.", "There are more replacement values than search terms."));
            RegexOptions comparison = IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            // Terms are escaped, so matching is literal text, not regex syntax.
            Regex[] patterns = terms.Select(part => new Regex(Regex.Escape(part), comparison)).ToArray();
            return text =>
            {
                for (int i = 0; i < patterns.Length; i++)
                {
                    string replacement = i < replacements.Length ? replacements[i] : "";
                    // A match evaluator is used so that $ in the replacement is inserted as is
                    // rather than read as a group reference.
                    text = patterns[i].Replace(text, _ => replacement);
                }
                return text;
            };
        }
        public string Key = "System.Music.Artist";
        public string Value = "";
        public string Find = "";
        public string Replacement = "";
        public string Prefix = "";
        public string Suffix = "";
        public int NumberWidth = 4;
        public char PadCharacter = '0';
        /// <summary>
        /// Prepares the replacement on every call. Create prepares it once and calls the overload
        /// below for each row.
        /// </summary>
        public string Transform(string current)
        {
            return Transform(current, PrepareReplacement());
        }
        /// <summary>
        /// Order is source value, replacement, trimming, letter case, then digit padding with
        /// Prefix and Suffix around the result.
        /// </summary>
        internal string Transform(string current, Func<string, string> replace)
        {
            Func<string, string> find = replace;
            string set = (SetValue ? Value : current) ?? "";
            string text = find(set);
            if (RemoveFirst < 0 || RemoveLast < 0)
                throw new FormatException(BackupUi.T("Saisissez des nombres entiers positifs ou zéro.", "Enter whole numbers greater than or equal to zero."));
            if (RemoveFirst != 0 || RemoveLast != 0)
            {
                int[] boundaries = StringInfo.ParseCombiningCharacters(text);
                // Trimming "Hello" with RemoveFirst 1 and RemoveLast 2: there are 5 elements,
                // start is 1, end is max(1, 3) = 3, giving "el". Removing more than the length
                // makes start equal end, which yields "".
                int start = Math.Min(RemoveFirst, boundaries.Length), end = Math.Max(start, boundaries.Length - RemoveLast);
                text = start == end ? "" : text.Substring(boundaries[start], (end == boundaries.Length ? text.Length : boundaries[end]) - boundaries[start]);
            }
            if (LetterCase == 1) text = text.ToUpper(CultureInfo.CurrentCulture);
            if (LetterCase == 2) text = text.ToLower(CultureInfo.CurrentCulture);
            // "hELLO world" becomes "Hello world". Only the first text element is raised, so a
            // combined character stays whole.
            if (LetterCase == 3 && text.Length > 0)
            {
                text = text.ToLower(CultureInfo.CurrentCulture);
                int first = StringInfo.GetNextTextElement(text).Length;
                text = text.Substring(0, first).ToUpper(CultureInfo.CurrentCulture) + text.Substring(first);
            }
            if (PadWidth < 0 || PadWidth > 100 || (PadCharacter != '0' && PadCharacter != '#'))
                throw new FormatException(BackupUi.T("Le remplissage doit être de 0 à 100 caractères, avec 0 ou #.", "Padding must be from 0 to 100 characters, using 0 or #."));
            // Each run of digits is left-padded to PadWidth, and longer runs are unchanged: "Track
            // 7" at width 3 with '0' becomes "Track 007". Prefix, text and Suffix are padded
            // separately, so a digit run split across them is not treated as one number.
            Func<string, string> pad = value => PadWidth == 0 ? value : Regex.Replace(value, "[0-9]+", m => m.Value.PadLeft(PadWidth, PadCharacter));
            return pad(Prefix) + pad(text) + pad(Suffix);
        }
    }
    /// <summary>
    /// One row per expanded path. Before and After hold full names for renames and field values for
    /// property edits.
    /// </summary>
    public sealed class BatchTextRow
    {
        public string Path { get; set; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public string Before { get; set; }
        public string After { get; set; }
        public string Storage { get; set; }
        public string Status { get; set; }
        public bool Error, Skip;
        /// <summary>
        /// General is read for every row that gets past the link check. Field is the property whose
        /// Value is overwritten with After. Stamp is read only for native property changes.
        /// </summary>
        internal GeneralProperties General;
        internal long AfterLength;
        internal DetailField Field;
        internal BackupStamp Stamp;
        /// <summary>
        /// The personal stored value for the key, captured before the edit, and whether one
        /// existed.
        /// </summary>
        internal string PersonalBefore;
        internal bool HasPersonalBefore;
        /// <summary>
        /// The comparison is ordinal, so a case-only rename counts as a change.
        /// </summary>
        public bool Changed { get { return !Error && !Skip && Before != After; } }
    }
    public sealed class BatchTextPlan
    {
        public string Key;
        /// <summary>
        /// A single error row blocks the whole plan, even if other rows would change.
        /// </summary>
        public bool CanApply
        {
            get
            {
                return Rows.Any(r => r.Changed) &&
                    !Rows.Any(r => r.Error);
            }
        }
        /// <summary>
        /// Accepts the extension with or without its dot, so "jpg" becomes ".jpg". The case is kept
        /// as typed, and input rejected by NormalizeExtension throws.
        /// </summary>
        static string ReadExtension(string input)
        {
            string extension = (input ?? "").Trim();
            if (FileExtensionColor.NormalizeExtension(extension) == null)
                throw new FormatException(BackupUi.T("Saisissez deux extensions valides, par exemple .jpeg et .jpg.", "Enter two valid extensions, for example .jpeg and .jpg."));
            return extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
        }
        public List<BatchTextRow> Rows = new List<BatchTextRow>();
        /// <summary>
        /// Invalid numbering, extension or replacement settings throw before any file is read.
        /// Failures on single items become row errors, and cancellation propagates.
        /// </summary>
        public static BatchTextPlan Create(string[] selected, BatchTextRule rule, LocalStore store,
            CancellationToken token, IProgress<string> progress = null)
        {
            bool isExtension = rule.Key == BatchTextRule.ExtensionKey;
            if (rule.Numbering != BatchNameNumbering.None && (rule.Key != "Name" || rule.NumberWidth < 1 || rule.NumberWidth > 100))
                throw new FormatException(BackupUi.T("La numérotation des noms exige une largeur de 1 à 100 chiffres.", "Name numbering requires a width from 1 to 100 digits."));
            string extensionSearch = isExtension ? ReadExtension(rule.Find) : null;
            string extensionReplacement = isExtension ? ReadExtension(rule.Replacement) : null;
            // Prepared once so that terms are validated a single time and the regexes are reused.
            // It stays null in extension mode because TransformName is never called there.
            Func<string, string> replacement = isExtension ? null : rule.PrepareReplacement();
            BatchTextPlan plan = new BatchTextPlan { Key = isExtension ? "Name" : rule.Key };
            Preferences personal = store.Read();
            Stopwatch clock = Stopwatch.StartNew();
            // Incremented only for rows that reach the name transform, so skipped rows and rows
            // failing earlier use no number. The first numbered item gets 1.
            int ordinal = 0;
            // Folders are expanded only for property edits. Renames apply to the items exactly as
            // selected.
            foreach (string path in Expand(selected, rule.Recursive && rule.Key != "Name", token))
            {
                token.ThrowIfCancellationRequested();
                // Progress is reported at most about once per 100 ms.
                if (progress != null && clock.ElapsedMilliseconds >= 100) { progress.Report(path); clock.Restart(); }
                BatchTextRow row = new BatchTextRow
                {
                    Path = path, Before = "", After = "", Storage = "", Status = "",
                };
                // The row is added before the try, so every path appears in the plan even if
                // reading it fails.
                plan.Rows.Add(row);
                try
                {
                    if (OperationFiles.IsInternal(path))
                    {
                        row.Skip = true;
                        row.Status = BackupUi.T("Ignoré : fichier temporaire interne", "Skipped: internal temporary file");
                        continue;
                    }
                    CopyEngine.CheckNoLinks(path);
                    row.General = GeneralProperties.Read(path);
                    if (NetworkPath.IsShareRoot(path))
                        throw new IOException(BackupUi.T("Un partage réseau ne peut pas être modifié ici.", "A network share cannot be changed here."));
                    if (plan.Key == "Name")
                    {
                        // Folders are treated as having no extension, so a folder named
                        // "my.folder" is renamed as a whole.
                        string fileExtension = row.General.IsDirectory ? "" : System.IO.Path.GetExtension(path);
                        row.Before = row.General.Name;
                        // Skips items whose extension differs, ignoring case, and items whose
                        // whole name is the extension, such as ".jpeg".
                        if (isExtension && (row.Before.Length == fileExtension.Length ||
                            !string.Equals(fileExtension, extensionSearch, StringComparison.OrdinalIgnoreCase)))
                        {
                            row.After = row.Before; row.Skip = true;
                            row.Status = BackupUi.T("Extension différente ou absente", "Different or missing extension");
                            continue;
                        }
                        // For "photo.JPEG" in extension mode, the root is "photo" and the result
                        // "photo.jpg".
                        string rootName = row.Before.Substring(0, row.Before.Length - fileExtension.Length);
                        string rootResult = isExtension ? rootName : rule.TransformName(rootName, ++ordinal, replacement);
                        // The empty-name check applies only when trimming is in use.
                        if (!isExtension && (rule.RemoveFirst != 0 || rule.RemoveLast != 0) &&
                            string.IsNullOrWhiteSpace(rootResult))
                            throw new FormatException(BackupUi.T(
                                "Le nom obtenu est vide. Réduisez la découpe ou ajoutez un préfixe ou un suffixe.",
                                "The resulting name is empty. Remove fewer characters or add a prefix or suffix."));
                        row.After = rootResult + (isExtension ? extensionReplacement : fileExtension);
                        row.Storage = isExtension ? BackupUi.T("Extension du fichier", "File extension")
                            : BackupUi.T("Nom du fichier / dossier", "File / folder name");
                        PropertyEditor.ValidateName(row.After);
                        string destination = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), row.After);
                        // A target that equals the source ignoring case is allowed, so a case-only
                        // rename is not blocked by the item itself.
                        if (!string.Equals(path, destination, StringComparison.OrdinalIgnoreCase) &&
                            (File.Exists(destination) || Directory.Exists(destination)))
                            throw new IOException(BackupUi.T("Le nom de destination existe déjà.", "The destination name already exists."));
                    }
                    else
                    {
                        // Takes the first non-technical field with the rule's key.
                        row.Field = NativeProperties.ReadWithPersonal(path, personal)
                            .FirstOrDefault(f => f.Key == rule.Key && !f.Technical);
                        if (row.General.IsDirectory || row.Field == null)
                        {
                            row.Skip = true;
                            row.Status = BackupUi.T("Ignoré : champ absent pour ce type d’élément", "Skipped: field unavailable for this item type");
                            continue;
                        }
                        row.Before = row.Field.Value ?? "";
                        row.After = rule.Transform(row.Before, replacement);
                        // The year is normalised, so "0042" is stored as "42". An empty value is
                        // allowed and clears the field.
                        if (rule.Key == "System.Media.Year" && row.After.Length > 0)
                        {
                            uint parsedYear;
                            if (!uint.TryParse(row.After, out parsedYear) || parsedYear > 9999)
                                throw new FormatException(BackupUi.T(
                                    "L’année doit être un entier de 0 à 9999, ou vide.",
                                    "Year must be an integer from 0 to 9999, or empty."));
                            row.After = parsedYear.ToString(CultureInfo.InvariantCulture);
                        }
                        // The new value is written into the field so that Validate checks it, and
                        // the row keeps this field.
                        row.Field.Value = row.After;
                        NativeProperties.Validate(new[] { row.Field });
                        row.Storage = row.Field.Storage;
                        PersonalValue old = personal.Find(path)?.Values.FirstOrDefault(v => v.Key == rule.Key);
                        row.HasPersonalBefore = old != null;
                        row.PersonalBefore = old == null ? null : old.Value;
                        // The read-only check and the stamp are needed only when a native property
                        // actually changes.
                        if (row.Field.Native && row.Changed)
                        {
                            if ((row.General.Attributes & FileAttributes.ReadOnly) != 0)
                                throw new IOException(BackupUi.T("Fichier en lecture seule.", "File is read-only."));
                            row.Stamp = BackupStamp.Read(path, true, token);
                        }
                    }
                    row.Status = row.Before == row.After
                        ? BackupUi.T("Inchangé", "Unchanged")
                        : BackupUi.T("À modifier", "To change");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    row.Error = true;
                    row.Status = ex.Message;
                }
            }
            if (plan.Key == "Name")
            {
                // Groups valid rows by full target path, ignoring case, and flags every member.
                // For example, "x1.txt" and "x2.txt" with Find "1~2" would both become "x.txt".
                foreach (var duplicate in plan.Rows.Where(r => !r.Error && !r.Skip)
                    .GroupBy(r => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(r.Path), r.After),
                        StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                    foreach (var row in duplicate)
                    {
                        row.Error = true;
                        row.Status = BackupUi.T("Plusieurs éléments auraient le même nom.", "Several items would have the same name.");
                    }
                BatchTextRow[] changes = plan.Rows.Where(r => r.Changed).ToArray();
                for (int i = 0; i < changes.Length; i++)
                {
                    BatchTextRow row = changes[i];
                    // The parent test adds a backslash to the folder path so that "C:\a" does not
                    // match items under "C:\ab".
                    if (plan.Rows.Any(parent => !object.ReferenceEquals(parent, row) &&
                        parent.General != null && parent.General.IsDirectory && parent.Changed &&
                        row.Path.StartsWith(parent.Path.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                    {
                        row.Error = true;
                        row.Status = BackupUi.T(
                            "Sélectionnez séparément le dossier parent et son contenu.",
                            "Select the parent folder and its contents separately.");
                    }
                }
            }
            return plan;
        }
        /// <summary>
        /// Walks the selection breadth-first and lazily, interleaved with Create's loop. In
        /// recursive mode a folder is replaced by its children and is not yielded itself. Children
        /// that are reparse points are not queued.
        /// </summary>
        static IEnumerable<string> Expand(string[] selected, bool recursive, CancellationToken token)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Queue<string> pending = new Queue<string>(selected.Select(CopyEngine.Normalize));
            while (pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                string path = pending.Dequeue();
                // Duplicate paths, compared ignoring case, are yielded only once.
                if (!seen.Add(path)) continue;
                // Counts every distinct path seen, folders included, before anything is yielded.
                if (seen.Count > 100000)
                    throw new IOException(BackupUi.T("Limite de 100 000 éléments atteinte. Réduisez la sélection.",
                        "100,000 item limit reached. Reduce the selection."));
                // Internal files are yielded without descending, so that Create can mark them as
                // skipped.
                if (OperationFiles.IsInternal(path)) { yield return path; continue; }
                if (recursive && Directory.Exists(path))
                {
                    CopyEngine.CheckNoLinks(path);
                    foreach (string child in Directory.EnumerateFileSystemEntries(path))
                        if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) pending.Enqueue(child);
                }
                else yield return path;
            }
        }
    }
}
