/*
 * Exports and imports appearance settings as a versioned JSON document. Capture copies the current
 * Preferences into a SkinArchive of seven optional sections, and SettingsJson.Write serializes it
 * through a temporary file. On import, ReadSkin parses the file, checks the format tag and
 * version, converts it and calls Validate, which rejects malformed sections and normalizes colors,
 * paths and names in place. Apply then copies the chosen sections back into Preferences, either
 * replacing or merging. A null section means the file lacks it, and every step skips it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace ExplorateurPlus
{
    /// <summary>
    /// Each section property is null when the imported file omits that section; Available and Apply
    /// depend on this.
    /// </summary>
    internal sealed class SkinArchive
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public PanelAppearance Panels { get; set; }
        public TabAppearances Tabs { get; set; }
        public Dictionary<string, string> Folders { get; set; }
        public Dictionary<string, string> QuickAccessGroups { get; set; }
        public List<ColumnProfile> ColumnProfiles { get; set; }
        public ClockOptions Clock { get; set; }
        public Dictionary<string, string> Comments { get; set; }
        /// <summary>
        /// Sets one flag per non-null section; a file with none of them yields None.
        /// </summary>
        internal SkinSections Available()
        {
            var value = SkinSections.None;
            if (Panels != null) value |= SkinSections.Panels;
            if (Tabs != null) value |= SkinSections.Tabs;
            if (Folders != null) value |= SkinSections.Folders;
            if (QuickAccessGroups != null) value |= SkinSections.QuickAccessGroups;
            if (ColumnProfiles != null) value |= SkinSections.ColumnProfiles;
            if (Clock != null) value |= SkinSections.Clock;
            if (Comments != null) value |= SkinSections.Comments;
            return value;
        }
        /// <summary>
        /// Takes a snapshot of the current preferences. Theme, skin, tooltip seconds and clock are
        /// normalized on the way out, a null header color becomes an empty string, and only items
        /// with a color are exported as folder colors.
        /// </summary>
        internal static SkinArchive Capture(Preferences settings)
        {
            return new SkinArchive {
                Format = "BraviNix.Settings", Version = 1,
                Panels = new PanelAppearance {
                    Theme = settings.Theme,
                    CustomTheme = (settings.CustomTheme ?? new CustomThemeOptions()).Normalized(),
                    InterfaceSkin = ControlSkin.Normalize(settings.InterfaceSkin),
                    TintContent = settings.TintContent, CursorGlow = settings.CursorGlow,
                    TooltipsEnabled = settings.TooltipsEnabled, TooltipColor = settings.TooltipColor,
                    TooltipDurationSeconds = UiSettings.NormalizeTooltipSeconds(settings.TooltipDurationSeconds),
                    TooltipsColumnHeadersOnly = settings.TooltipsColumnHeadersOnly,
                    TooltipsSpoken = settings.TooltipsSpoken,
                    FolderCountBadges = settings.ShowFolderCountBadges,
                    HeaderColor = settings.HeaderColor ?? "",
                    HeaderColorWholeWindow = settings.HeaderColorWholeWindow,
                    FolderSizeRefreshSeconds = settings.FolderSizeRefreshSeconds
                },
                Tabs = new TabAppearances {
                    Left = CopyLooks(settings.LeftLooks), Right = CopyLooks(settings.RightLooks)
                },
                Folders = Colors(settings.Items.Where(item => !string.IsNullOrEmpty(item.Color)),
                    item => item.Path, item => item.Color),
                QuickAccessGroups = Colors(settings.QuickAccessGroups, group => group.Name, group => group.Color),
                ColumnProfiles = settings.ColumnProfiles.Select(profile => new ColumnProfile {
                    Name = profile.Name, View = profile.View.Copy()
                }).ToList(),
                Clock = (settings.Clock ?? new ClockOptions()).Normalized(),
                Comments = ItemComments.AllPersonal(settings)
            };
        }
        /// <summary>
        /// Maps each key to a color and skips blank keys. Keys that differ only in case collapse
        /// into one entry holding the first item's key and color, e.g. C:\A red then c:\a blue give
        /// { C:\A: red }.
        /// </summary>
        private static Dictionary<string, string> Colors<T>(IEnumerable<T> items, Func<T, string> key, Func<T, string> color)
        {
            return items.Where(item => !string.IsNullOrWhiteSpace(key(item)))
                .GroupBy(key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => color(group.First()), StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Copies each tab look, putting a default look in place of null entries, so the result
        /// contains no nulls.
        /// </summary>
        private static List<TabAppearance> CopyLooks(IEnumerable<TabAppearance> looks)
        {
            return looks.Select(look => (look ?? new TabAppearance()).Copy()).ToList();
        }
        /// <summary>
        /// Merge for tab looks keeps the current list's length, using the imported look where that
        /// index exists and the current look beyond it. For example, 5 current and 3 imported looks
        /// give imported 0 to 2 plus current 3 and 4; extra imported looks are dropped.
        /// </summary>
        internal static List<TabAppearance> OverlayLooks(List<TabAppearance> current, List<TabAppearance> imported)
        {
            return current.Select((look, index) => (index < imported.Count ? imported[index] : look).Copy()).ToList();
        }
        /// <summary>
        /// Copies the requested sections into settings. With merge, existing entries the archive
        /// does not mention are kept; otherwise they are cleared. The values assigned here are not
        /// rechecked, so this relies on Validate having normalized them first.
        /// </summary>
        internal void Apply(Preferences settings, SkinSections sections, bool merge)
        {
            // Intersecting with Available means the blocks below never dereference a null section,
            // even when the caller asks for all of them.
            sections &= Available();
            if ((sections & SkinSections.Panels) != 0)
            {
                // Fields that Validate requires are always assigned; nullable ones overwrite only
                // when present, so a file without them leaves the current values.
                settings.Theme = Panels.Theme;
                if (Panels.CustomTheme != null) settings.CustomTheme = Panels.CustomTheme.Normalized();
                if (Panels.InterfaceSkin != null) settings.InterfaceSkin = Panels.InterfaceSkin;
                settings.TintContent = Panels.TintContent; settings.CursorGlow = Panels.CursorGlow;
                settings.TooltipsEnabled = Panels.TooltipsEnabled; settings.TooltipColor = Panels.TooltipColor;
                if (Panels.TooltipDurationSeconds.HasValue) settings.TooltipDurationSeconds = UiSettings.NormalizeTooltipSeconds(Panels.TooltipDurationSeconds.Value);
                if (Panels.TooltipsColumnHeadersOnly.HasValue) settings.TooltipsColumnHeadersOnly = Panels.TooltipsColumnHeadersOnly.Value;
                if (Panels.TooltipsSpoken.HasValue) settings.TooltipsSpoken = Panels.TooltipsSpoken.Value;
                if (Panels.FolderCountBadges.HasValue) settings.ShowFolderCountBadges = Panels.FolderCountBadges.Value;
                if (Panels.HeaderColor != null) settings.HeaderColor = Panels.HeaderColor;
                if (Panels.HeaderColorWholeWindow.HasValue) settings.HeaderColorWholeWindow = Panels.HeaderColorWholeWindow.Value;
                if (Panels.FolderSizeRefreshSeconds.HasValue) settings.FolderSizeRefreshSeconds = Panels.FolderSizeRefreshSeconds.Value;
            }
            if ((sections & SkinSections.Tabs) != 0)
            {
                settings.LeftLooks = merge ? OverlayLooks(settings.LeftLooks, Tabs.Left) : CopyLooks(Tabs.Left);
                settings.RightLooks = merge ? OverlayLooks(settings.RightLooks, Tabs.Right) : CopyLooks(Tabs.Right);
            }
            if ((sections & SkinSections.Folders) != 0)
            {
                // Index of existing items by path, ignoring case, where the first duplicate wins.
                // It is built before any additions.
                var existing = settings.Items.GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                // Replace mode: every item whose path is missing from the archive loses its color,
                // but the item itself stays. After Validate, Folders ignores case in this lookup.
                if (!merge) foreach (var item in settings.Items) if (!Folders.ContainsKey(item.Path)) item.Color = null;
                foreach (var pair in Folders)
                {
                    PersonalItem item;
                    // An existing item takes the imported color even if it is empty. An unknown
                    // path is added only when it carries a color, so empty entries never create
                    // items.
                    if (existing.TryGetValue(pair.Key, out item)) item.Color = pair.Value;
                    else if (!string.IsNullOrEmpty(pair.Value)) settings.Items.Add(new PersonalItem { Path = pair.Key, Color = pair.Value });
                }
            }
            // Only groups that already exist are recolored, and archive names without a match are
            // ignored. Merge has no effect on this section.
            if ((sections & SkinSections.QuickAccessGroups) != 0)
                foreach (var group in settings.QuickAccessGroups)
                {
                    string color;
                    if (QuickAccessGroups.TryGetValue(group.Name, out color)) group.Color = color;
                }
            if ((sections & SkinSections.ColumnProfiles) != 0)
            {
                // Replace mode empties the list first; each imported profile is then handed to
                // SaveColumnProfile.
                if (!merge) settings.ColumnProfiles.Clear();
                foreach (var profile in ColumnProfiles) settings.SaveColumnProfile(profile.Name, profile.View);
            }
            if ((sections & SkinSections.Clock) != 0) settings.Clock = Clock.Normalized();
            if ((sections & SkinSections.Comments) != 0)
            {
                // Replace mode clears, by setting null, each personal comment whose path is absent
                // from the archive. The keys are copied with ToArray before any SetPersonal call,
                // so the loop does not depend on whether SetPersonal alters that collection.
                if (!merge)
                    foreach (var path in ItemComments.AllPersonal(settings).Keys.ToArray())
                        if (!Comments.ContainsKey(path)) ItemComments.SetPersonal(settings, path, null);
                foreach (var pair in Comments) ItemComments.SetPersonal(settings, pair.Key, pair.Value);
            }
        }
        /// <summary>
        /// Checks the converted archive against the raw parsed dictionary and normalizes it in
        /// place; any problem throws InvalidFile. The raw dictionary is needed for presence checks,
        /// because a missing field converts silently to its default value.
        /// </summary>
        internal void Validate(Dictionary<string, object> document)
        {
            // A file with no recognized section is rejected.
            if (Available() == SkinSections.None) throw SettingsJson.InvalidFile();
            if (Panels != null)
            {
                SettingsJson.RequireFields(document["Panels"], "Theme", "TintContent", "CursorGlow", "TooltipsEnabled", "TooltipColor");
                // The theme must exactly match one of the four known names; a skin is optional but
                // must be known when given.
                if (!new[] { "Clair", "Sombre", "Système", "Personnalisé" }.Contains(Panels.Theme)) throw SettingsJson.InvalidFile();
                if (Panels.InterfaceSkin != null && !ControlSkin.IsKnown(Panels.InterfaceSkin)) throw SettingsJson.InvalidFile();
                // A null or empty color becomes an empty string; any other color must be accepted
                // by NormalizeColor.
                Panels.TooltipColor = ColorOrDefault(Panels.TooltipColor);
                if (Panels.HeaderColor != null) Panels.HeaderColor = ColorOrDefault(Panels.HeaderColor);
                if (Panels.FolderSizeRefreshSeconds.HasValue)
                    Panels.FolderSizeRefreshSeconds = FolderSizes.ClampRefreshSeconds(Panels.FolderSizeRefreshSeconds.Value);
            }
            if (Tabs != null)
            {
                if (Tabs.Left == null || Tabs.Right == null) throw SettingsJson.InvalidFile();
                foreach (var look in Tabs.Left.Concat(Tabs.Right))
                {
                    // A null look or an unknown gradient name aborts the import. A look with no
                    // color cannot keep ColorDisabled set.
                    if (look == null || !new[] { "Uni", "Couleur → blanc", "Blanc → couleur" }.Contains(look.Gradient))
                        throw SettingsJson.InvalidFile();
                    look.Color = ColorOrDefault(look.Color);
                    if (string.IsNullOrEmpty(look.Color)) look.ColorDisabled = false;
                }
            }
            if (Folders != null)
            {
                var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Folders)
                {
                    var path = pair.Key ?? "";
                    // Accepts only drive-rooted paths such as C:\x or C:/x, or UNC paths starting
                    // with two backslashes, so relative paths are rejected. Two spellings that
                    // normalize to the same key make the file invalid rather than letting one
                    // silently win.
                    var absolute = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
                    if (!absolute && !path.StartsWith(@"\\", StringComparison.Ordinal)) throw SettingsJson.InvalidFile();
                    var key = CopyEngine.Normalize(path);
                    if (normalized.ContainsKey(key)) throw SettingsJson.InvalidFile();
                    normalized.Add(key, ColorOrDefault(pair.Value));
                }
                // The case-insensitive normalized dictionary replaces the original; Apply's
                // ContainsKey checks depend on it.
                Folders = normalized;
            }
            if (QuickAccessGroups != null)
            {
                var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in QuickAccessGroups)
                {
                    // Group names are trimmed and checked by Name, and two names equal apart from
                    // case are rejected.
                    var key = Name(pair.Key);
                    if (normalized.ContainsKey(key)) throw SettingsJson.InvalidFile();
                    normalized.Add(key, ColorOrDefault(pair.Value));
                }
                QuickAccessGroups = normalized;
            }
            if (ColumnProfiles != null)
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var profile in ColumnProfiles)
                {
                    // Rejects a null profile, a missing view or column list, a null or keyless
                    // column, and a NaN or infinite width.
                    if (profile == null || profile.View == null || profile.View.Columns == null
                        || profile.View.Columns.Any(column => column == null || string.IsNullOrEmpty(column.Key)
                            || double.IsNaN(column.Width) || double.IsInfinity(column.Width)))
                        throw SettingsJson.InvalidFile();
                    profile.Name = Name(profile.Name);
                    // HashSet.Add returns false for a name already seen, ignoring case.
                    if (!names.Add(profile.Name)) throw SettingsJson.InvalidFile();
                }
            }
            if (Comments != null)
            {
                var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in Comments)
                {
                    // Comment paths follow the same rooted-or-UNC and duplicate rules as folder
                    // colors; the texts pass through ItemComments.Normalize.
                    var path = pair.Key ?? "";
                    var absolute = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
                    if (!absolute && !path.StartsWith(@"\\", StringComparison.Ordinal)) throw SettingsJson.InvalidFile();
                    var key = CopyEngine.Normalize(path);
                    if (normalized.ContainsKey(key)) throw SettingsJson.InvalidFile();
                    normalized.Add(key, ItemComments.Normalize(pair.Value));
                }
                Comments = normalized;
            }
            if (Clock != null)
            {
                SettingsJson.RequireFields(document["Clock"], "Enabled", "Color", "Size",
                    "TimeZoneId", "TickTock", "HourlyChime", "SpokenVoice", "WeatherEnabled");
                Clock = Clock.Normalized();
            }
        }
        /// <summary>
        /// Trims the value, e.g. "  Work  " becomes "Work". A result that is empty, longer than 80
        /// characters or contains a control character throws.
        /// </summary>
        private static string Name(string value)
        {
            var result = (value ?? "").Trim();
            if (result.Length == 0 || result.Length > 80 || result.Any(char.IsControl))
                throw SettingsJson.InvalidFile();
            return result;
        }
        /// <summary>
        /// Empty stays empty; any other value must normalize, or the file is invalid.
        /// </summary>
        private static string ColorOrDefault(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var color = FileExtensionColor.NormalizeColor(value);
            if (color == null) throw SettingsJson.InvalidFile();
            return color;
        }
    }
    /// <summary>
    /// Shared JSON reading and writing for the archive kinds, with a size cap and a format and
    /// version header check.
    /// </summary>
    internal static class SettingsJson
    {
        internal const string ExtensionsFile = "Browser++_ext.json";
        internal const string SkinFile = "Browser++_parms.json";
        /// <summary>
        /// One 16 MiB cap serves as the file size limit on read, the byte limit on write and the
        /// serializer's MaxJsonLength.
        /// </summary>
        private const int MaxBytes = 16 * 1024 * 1024;
        private static JavaScriptSerializer Serializer()
        {
            // A new serializer is created per call; the recursion limit of 32 bounds nesting
            // depth.
            return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 32 };
        }
        internal static void WriteExtensions(string path, FileExtensionOptions options)
        {
            Write(path, new ExtensionArchive {
                Format = "BraviNix.Extensions", Version = 1, Extensions = options.Normalized()
            });
        }
        /// <summary>
        /// Requires the three fields, and each rule must have a valid extension and color. If
        /// Normalized returns a different number of rules than were read, the file is rejected.
        /// </summary>
        internal static FileExtensionOptions ReadExtensions(string path)
        {
            var data = Read(path, "BraviNix.Extensions");
            object extensions;
            if (!data.TryGetValue("Extensions", out extensions)) throw InvalidFile();
            RequireFields(extensions, "ShowExtensions", "ColorExtensions", "Rules");
            var archive = Serializer().ConvertToType<ExtensionArchive>(data);
            var value = archive.Extensions;
            if (value.Rules == null || value.Rules.Any(rule => rule == null
                || FileExtensionColor.NormalizeExtension(rule.Extension) == null
                || FileExtensionColor.NormalizeColor(rule.Color) == null))
                throw InvalidFile();
            var result = value.Normalized();
            if (result.Rules.Count != value.Rules.Count) throw InvalidFile();
            return result;
        }
        internal static PanelStateArchive ReadPanels(string path)
        {
            // Panel state requires Left, Right and LeftFraction, then runs its own Validate.
            var data = Read(path, "BraviNix.PanelState");
            RequireFields(data, "Left", "Right", "LeftFraction");
            var value = Serializer().ConvertToType<PanelStateArchive>(data);
            value.Validate();
            return value;
        }
        internal static SkinArchive ReadSkin(string path)
        {
            // No top-level fields are required here, since every skin section is optional;
            // Validate does the checking.
            var data = Read(path, "BraviNix.Settings");
            var value = Serializer().ConvertToType<SkinArchive>(data);
            value.Validate(data);
            return value;
        }
        internal static InvalidDataException InvalidFile()
        {
            return new InvalidDataException(BackupUi.T("Le fichier JSON est incomplet ou contient des réglages invalides.", "The JSON file is incomplete or contains invalid settings."));
        }
        /// <summary>
        /// The value must be a JSON object, so null, an array or a scalar fails, as does any
        /// missing field.
        /// </summary>
        internal static void RequireFields(object value, params string[] fields)
        {
            var data = value as Dictionary<string, object>;
            if (data == null || fields.Any(field => !data.ContainsKey(field))) throw InvalidFile();
        }
        private static Dictionary<string, object> Read(string path, string format)
        {
            // FileShare.Read lets other readers open the file while writers are refused.
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > MaxBytes) throw InvalidFile();
                // The decoder throws on invalid UTF-8; that exception derives from
                // ArgumentException, so the catch below also turns bad bytes into InvalidFile.
                using (var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false, true)))
                {
                    Dictionary<string, object> data;
                    try { data = Serializer().DeserializeObject(reader.ReadToEnd())
                            as Dictionary<string, object>; }
                    catch (ArgumentException) { throw InvalidFile(); }   // Tronque/corrompu
                    object version, kind;
                    // Only a Version that deserializes as the int 1 matches, together with the
                    // exact format tag this command expects.
                    if (data == null || !data.TryGetValue("Version", out version) || !object.Equals(version, 1)
                        || !data.TryGetValue("Format", out kind) || !object.Equals(kind, format))
                        throw new InvalidDataException(BackupUi.T("Le format ou la version de ce fichier JSON ne correspond pas à cette commande.", "This JSON file format or version does not match this command."));
                    return data;
                }
            }
        }
        internal static void Write(string path, object data)
        {
            // Serialized as UTF-8 without a byte order mark.
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(Serializer().Serialize(data));
            if (bytes.Length > MaxBytes) throw InvalidFile();
            // The uniquely named temporary file sits next to the target. File.Replace swaps it in
            // without a backup, or File.Move is used when no target exists. The finally block
            // removes the temporary file if any step failed.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(path))
                    File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
