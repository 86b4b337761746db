/*
 * Holds the user's saved settings as one XML-serializable object, along with the methods that keep
 * its path-keyed lists consistent. Several settings are stored as nullable values that are written
 * only when set, with a ShouldSerialize method beside each. Each such value is paired with an
 * [XmlIgnore] property that supplies the default when the value is absent. The methods maintain
 * quick-access pins and groups, per-folder views, personal items, network locations and column
 * profiles. Paths are normalized with CopyEngine.Normalize before most stores and lookups, and
 * compared ignoring case. Relocate carries these entries across a folder copy or move, and
 * QuickAccess is the master list that group membership depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace ExplorateurPlus {
public sealed partial class Preferences {
    public List<RecentSearch> RecentSearches { get; set; }
    public bool QuickAccessCollapsed { get; set; }
    public bool DrivesCollapsed { get; set; }
    public bool NetworkCollapsed { get; set; }
    public bool NetworkDevicesCollapsed { get; set; }
    public bool WifiDevicesCollapsed { get; set; }
    public List<NetworkLocation> NetworkLocations { get; set; }
    public double SidebarWidth { get; set; }
    public double LeftFraction { get; set; }
    public bool RightPaneActive { get; set; }
    public List<PersonalItem> Items { get; set; }
    public List<string> QuickAccess { get; set; }
    public List<QuickAccessGroup> QuickAccessGroups { get; set; }
    public bool QuickAccessInitialized { get; set; }
    public ThumbnailOptions Thumbnails { get; set; }
    public FileExtensionOptions FileExtensions { get; set; }
    public ClockOptions Clock { get; set; }
    public FtpOptions Ftp { get; set; }
    public List<WifiDriveSettings> WifiDrives { get; set; }
    public string IphoneExchangeFolder { get; set; }
    public TemporaryStorageOptions TemporaryFiles { get; set; }
    public List<string> LeftTabs { get; set; }
    public List<string> RightTabs { get; set; }
    public List<TabSessionSettings> LeftTabSettings { get; set; }
    public List<TabSessionSettings> RightTabSettings { get; set; }
    public int LeftSelectedTab { get; set; }
    public int RightSelectedTab { get; set; }
    public bool ShowDrives { get; set; }
    public string Theme { get; set; }
    public CustomThemeOptions CustomTheme { get; set; }
    public string InterfaceSkin { get; set; }
    public bool TintContent { get; set; }
    public bool CursorGlow { get; set; }
    public bool ShowCommandBar { get; set; }
    public bool ShowSystemInformation { get; set; }
    public bool ShowSystemGraphs { get; set; }
    public bool? SystemBlockVisible { get; set; }
    /// <summary>
    /// XmlSerializer calls this method and omits the element while the value is null, so the choice
    /// stays derived until the user sets it explicitly.
    /// </summary>
    public bool ShouldSerializeSystemBlockVisible() { return SystemBlockVisible.HasValue; }
    /// <summary>
    /// While unset, the block shows if either system information or graphs is on: Information false
    /// and Graphs true gives true. Once assigned, the stored value wins over both flags.
    /// </summary>
    [XmlIgnore] public bool ShowSystemBlock { get { return SystemBlockVisible ?? (ShowSystemInformation || ShowSystemGraphs); } set { SystemBlockVisible = value; } }
    public bool ShowCopyBar { get; set; }
    public int HistoryLimit { get; set; }
    public int AudioAutoPlaySeconds { get; set; }
    public int AudioCrossfadeSeconds { get; set; }
    public int VideoAutoPlaySeconds { get; set; }
    public int VideoCrossfadeSeconds { get; set; }
    public string VideoEngine { get; set; }
    public double SlideshowIntervalSeconds { get; set; }
    public double SlideshowFadeSeconds { get; set; }
    public bool SlideshowFadeOff { get; set; }
    public string SlideshowTransition { get; set; }
    public string SlideshowMusic { get; set; }
    public string SlideshowMusicFolder { get; set; }
    public string SlideshowMusicTrack { get; set; }
    public string[] SlideshowMusicTracks { get; set; }
    public SlideshowMp4AudioOptions SlideshowMp4Audio { get; set; }
    public int SlideshowMp4ResolutionHeight { get; set; }
    public bool SlideshowAutoplay { get; set; }
    public bool SlideshowShowDirectoryPlaques { get; set; }
    /// <summary>The kind of media the last slideshow started from a pane showed.</summary>
    public ShowKind SlideShowKind { get; set; } = ShowKind.Image;
    public bool SlideshowUseBlender { get; set; }
    public int SlideshowMp4RenderCores { get; set; }
    public bool SlideshowMp4RemoteEnabled { get; set; }
    public string SlideshowMp4RemoteHost { get; set; }
    public int SlideshowMp4RemoteCores { get; set; }
    public bool SlideshowMp4ShowCores { get; set; }
    public double SlideshowMp4ProgressWidth { get; set; }
    public double SlideshowMp4ProgressHeight { get; set; }
    public int SlideshowRenderAgentCores { get; set; }
    public int SlideshowMp4RecordingSeconds { get; set; }
    public int SlideshowMp4RenderScalePercent { get; set; }
    public int SlideshowMp4FrameRate { get; set; }
    public bool SlideshowMp4UseBrowserEngine { get; set; }
    public int SlideshowBlenderQuality { get; set; }
    public string SlideshowBlenderPath { get; set; }
    public int? SlideshowMusicVolume { get; set; }
    /// <summary>
    /// The element is omitted while null, so the property below keeps supplying its default of 50.
    /// </summary>
    public bool ShouldSerializeSlideshowMusicVolume() { return SlideshowMusicVolume.HasValue; }
    /// <summary>
    /// Clamped to 0–100 on both read and write. A stored 140 reads as 100, and assigning -5 stores
    /// 0.
    /// </summary>
    [XmlIgnore] public int SlideshowMusicVolumePercent { get { return Math.Max(0, Math.Min(100, SlideshowMusicVolume ?? 50)); } set { SlideshowMusicVolume = Math.Max(0, Math.Min(100, value)); } }
    public string SlideshowTitleText { get; set; }
    public SlideshowTitle SlideshowOpeningCard { get; set; }
    public SlideshowTitle SlideshowClosingCard { get; set; }
    public List<SlideshowProfile> SlideshowProfiles { get; set; }
    public SavedWindowBounds SlideshowWindow { get; set; }
    public SavedWindowBounds SlideshowOpeningCardWindow { get; set; }
    public SavedWindowBounds SlideshowClosingCardWindow { get; set; }
    public GalleryTimelineViewState SlideshowCameraTimelineView { get; set; }
    public string SlideshowTitleColor { get; set; }
    public int SlideshowTitleOpacity { get; set; }
    public double SlideshowTitleSeconds { get; set; }
    public string SlideshowVideoFolder { get; set; }
    public bool SlideshowBpmMode { get; set; }
    public double SlideshowBpm { get; set; }
    public bool SlideshowLoop { get; set; }
    /// <summary>
    /// Only the four known names are returned as they are. Any other value, including null, falls
    /// back to the SlideshowFadeOff flag, giving "none" when it is set and "fade" otherwise. The
    /// setter keeps that flag in step: assigning an unknown name such as "zoom" clears it, so the
    /// getter then yields "fade".
    /// </summary>
    [XmlIgnore] public string SlideshowTransitionMode {
        get {
            if (SlideshowTransition == "none" || SlideshowTransition == "fade" ||
                SlideshowTransition == "kenburns" || SlideshowTransition == "fade-kenburns") return SlideshowTransition;
            return SlideshowFadeOff ? "none" : "fade";
        }
        set { SlideshowTransition = value; SlideshowFadeOff = value == "none"; }
    }
    public bool WindowsImageViewer { get; set; }
    public bool ImageViewerTooltips { get; set; }
    public bool SlideshowTooltips { get; set; }
    public SlideshowCommentOptions SlideshowComments { get; set; }
    public SlideshowCommentOptions SlideshowFileTitle { get; set; }
    public bool SlideshowMetadataSingleLine { get; set; }
    public bool SlideshowShadow { get; set; }
    public int? SlideshowShadowDensity { get; set; }
    public bool SlideshowMenuLocked { get; set; }
    public bool SlideshowGallery { get; set; }
    public double SlideshowGallerySpeed { get; set; }
    public bool SlideshowGalleryGuided { get; set; }
    public double? SlideshowGalleryPause { get; set; }
    public double SlideshowGalleryBpm { get; set; }
    public SlideshowGalleryAppearance SlideshowGalleryAppearance { get; set; }
    public BackroomsModel[] SlideshowBackroomsLibrary { get; set; }
    public int SystemSamplingSeconds { get; set; }
    public bool ShowCpuInfo { get; set; }
    public bool ShowGpuInfo { get; set; }
    public bool ShowRamInfo { get; set; }
    public bool TooltipsEnabled { get; set; }
    public string TooltipColor { get; set; }
    public string DefaultFolderIcon { get; set; }
    public bool? FolderCountBadgesVisible { get; set; }
    public bool ShouldSerializeFolderCountBadgesVisible() { return FolderCountBadgesVisible.HasValue; }
    /// <summary>
    /// Count badges are shown by default while no explicit choice is stored.
    /// </summary>
    [XmlIgnore] public bool ShowFolderCountBadges { get { return FolderCountBadgesVisible ?? true; } set { FolderCountBadgesVisible = value; } }
    public string HeaderColor { get; set; }
    public bool HeaderColorWholeWindow { get; set; }
    public int? FolderSizeRefreshDelay { get; set; }
    public bool ShouldSerializeFolderSizeRefreshDelay() { return FolderSizeRefreshDelay.HasValue; }
    /// <summary>
    /// Both directions go through FolderSizes.ClampRefreshSeconds, and an unset delay reads as the
    /// clamped value of 3.
    /// </summary>
    [XmlIgnore] public int FolderSizeRefreshSeconds {
        get { return FolderSizes.ClampRefreshSeconds(FolderSizeRefreshDelay ?? 3); }
        set { FolderSizeRefreshDelay = FolderSizes.ClampRefreshSeconds(value); }
    }
    public int TooltipDurationSeconds { get; set; }
    public bool TooltipsColumnHeadersOnly { get; set; }
    public bool TooltipsSpoken { get; set; }
    public string Language { get; set; }
    public List<DirectoryViewSetting> DirectoryViews { get; set; }
    public List<ColumnProfile> ColumnProfiles { get; set; }
    public List<TabAppearance> LeftLooks { get; set; }
    public List<TabAppearance> RightLooks { get; set; }
    public List<FileViewSettings> LeftViews { get; set; }
    public List<FileViewSettings> RightViews { get; set; }
    public SavedWindowBounds PartitionWindow { get; set; }
    public SavedWindowBounds LocalNetworkWindow { get; set; }
    public BatchTextSettings LastBatchText { get; set; }
    public string DuplicateFileSuffix { get; set; }
    public bool LocalNetworkTooltips { get; set; }
    public string LocalNetworkExportFolder { get; set; }
    public string LocalNetworkIconFolder { get; set; }
    public string VideoCompressionFolder { get; set; }
    public int LocalNetworkIconSize { get; set; }
    public List<LocalNetworkName> LocalNetworkNames { get; set; }
    public SavedWindowBounds PdfReaderWindow { get; set; }
    public int PdfReaderZoom { get; set; }
    public int PdfReaderReadingPause { get; set; }
    public bool PdfReaderWordHighlight { get; set; }
    public bool PdfReaderTextMode { get; set; }
    public string PdfReaderPaperColor { get; set; }
    public string PdfReaderTextColor { get; set; }
    public string PdfReaderVoice { get; set; }
    public List<BackupColumnWidth> BackupProfileColumnWidths { get; set; }
    public bool HasWindowPlacement { get; set; }
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    /// <summary>
    /// XmlSerializer runs this parameterless constructor before applying the elements present in
    /// the file, so these defaults survive for any setting missing from it. The lists created here
    /// let the methods below call Any and RemoveAll without null checks. Members not assigned here,
    /// such as WifiDrives, Ftp and SlideshowProfiles, start null.
    /// </summary>
    public Preferences() { SidebarWidth = 174; LeftFraction = .5; ShowDrives = false; RecentSearches = new List<RecentSearch>(); Items = new List<PersonalItem>(); QuickAccess = new List<string>(); QuickAccessGroups = new List<QuickAccessGroup>(); NetworkLocations = new List<NetworkLocation>(); LocalNetworkNames = new List<LocalNetworkName>(); LeftTabs = new List<string>(); RightTabs = new List<string>(); LeftTabSettings = new List<TabSessionSettings>(); RightTabSettings = new List<TabSessionSettings>(); LeftLooks = new List<TabAppearance>(); RightLooks = new List<TabAppearance>(); LeftViews = new List<FileViewSettings>(); RightViews = new List<FileViewSettings>(); DirectoryViews = new List<DirectoryViewSetting>(); ColumnProfiles = new List<ColumnProfile>(); Theme = "Clair"; CustomTheme = new CustomThemeOptions(); InterfaceSkin = "Windows 11"; ShowCommandBar = ShowSystemInformation = ShowSystemGraphs = ShowCopyBar = true;
            LocalNetworkTooltips = true;
            DuplicateFileSuffix = " (#)";
            HistoryLimit = 30; TooltipsEnabled = true; ImageViewerTooltips = true; SlideshowTooltips = true; TooltipColor = ""; Language = "fr"; TooltipDurationSeconds = 5; AudioAutoPlaySeconds = 5; VideoAutoPlaySeconds = 5; SlideshowIntervalSeconds = 3; SlideshowFadeSeconds = 1; SystemSamplingSeconds = 5; ShowCpuInfo = ShowGpuInfo = ShowRamInfo = true; Thumbnails = new ThumbnailOptions(); FileExtensions = new FileExtensionOptions(); Clock = new ClockOptions(); TemporaryFiles = new TemporaryStorageOptions(); }
    /// <summary>
    /// Pinning an already pinned path, in any case, changes nothing. New pins go to the end of the
    /// list and join no group.
    /// </summary>
    public void Pin(string path) {
        var normalized = CopyEngine.Normalize(path);
        if (!QuickAccess.Any(p => string.Equals(p, normalized, StringComparison.OrdinalIgnoreCase))) QuickAccess.Add(normalized);
    }
    /// <summary>
    /// The entry is rebuilt from its path and label alone through NetworkLocation.Create. Any
    /// stored entry with the same path is removed, so a re-saved location moves to the end of the
    /// list.
    /// </summary>
    public void SaveNetworkLocation(NetworkLocation location) {
        var valid = NetworkLocation.Create(location.Path, location.Label);
        NetworkLocations.RemoveAll(n => string.Equals(n.Path, valid.Path, StringComparison.OrdinalIgnoreCase));
        NetworkLocations.Add(valid);
    }
    /// <summary>
    /// The argument is matched against stored paths as given, ignoring case; it is not normalized
    /// first.
    /// </summary>
    public void RemoveNetworkLocation(string path) { NetworkLocations.RemoveAll(n => string.Equals(n.Path, path, StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Returns a copy, so callers can edit the result without changing the stored view. Returns
    /// null when there is no entry or its View is null.
    /// </summary>
    public FileViewSettings FindDirectoryView(string path) {
        var normalized = CopyEngine.Normalize(path);
        var entry = DirectoryViews.FirstOrDefault(d => string.Equals(d.Path, normalized, StringComparison.OrdinalIgnoreCase));
        return entry != null && entry.View != null ? entry.View.Copy() : null;
    }
    /// <summary>
    /// Replaces any entry for the same folder and stores a copy, so later edits to the caller's
    /// view object are not stored. The view must be non-null, since Copy is called on it.
    /// </summary>
    public void SaveDirectoryView(string path, FileViewSettings view) {
        var normalized = CopyEngine.Normalize(path);
        DirectoryViews.RemoveAll(d => string.Equals(d.Path, normalized, StringComparison.OrdinalIgnoreCase));
        DirectoryViews.Add(new DirectoryViewSetting { Path = normalized, View = view.Copy() });
    }
    /// <summary>
    /// A null name becomes empty and surrounding spaces are dropped, so "  Photos  " is saved as
    /// "Photos". The new profile is appended at the end of the list.
    /// </summary>
    public void SaveColumnProfile(string name, FileViewSettings view) {
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 80) throw new ArgumentException("Le nom du profil doit contenir entre 1 et 80 caractères.");
        // The current columns take precedence when replacing an existing profile.
        ColumnProfiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        ColumnProfiles.Add(new ColumnProfile { Name = name, View = view.Copy() });
    }
    /// <summary>
    /// Throws InvalidOperationException when no profile matches the original name. The duplicate
    /// check skips the profile being renamed, so a case-only rename such as "photos" to "Photos" is
    /// accepted.
    /// </summary>
    public void RenameColumnProfile(string original, string requested) {
        requested = (requested ?? "").Trim();
        if (requested.Length == 0 || requested.Length > 80 || requested.Any(char.IsControl))
            throw new ArgumentException(L10n.T("Le nom du profil doit contenir entre 1 et 80 caractères."));
        var profile = ColumnProfiles.FirstOrDefault(p => string.Equals(p.Name, original, StringComparison.OrdinalIgnoreCase));
        if (profile == null) throw new InvalidOperationException(L10n.T("Profil introuvable."));
        if (ColumnProfiles.Any(p => p != profile && string.Equals(p.Name, requested, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(L10n.T("Un profil porte déjà ce nom."));
        profile.Name = requested;
    }
    /// <summary>
    /// Removes every profile matching ignoring case, and throws only when none matched.
    /// </summary>
    public void RemoveColumnProfile(string name) {
        if (ColumnProfiles.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
            throw new InvalidOperationException(L10n.T("Profil introuvable."));
    }
    public void MigrateDirectoryViews() {
        // Per-tab views are paired with tab paths by index, and only up to the shorter list: with
        // 3 left tabs and 2 left views, only the first two tabs are migrated. A tab with settings
        // at the same index uses FolderToOpen to pick the folder. A folder that already has a
        // directory view keeps it, so running this again adds nothing.
        foreach (var panel in new[]{new { Paths=LeftTabs, Views=LeftViews, Tabs=LeftTabSettings }, new { Paths=RightTabs, Views=RightViews, Tabs=RightTabSettings }})
        for(int name =0; name < panel.Paths.Count && name < panel.Views.Count; name++){var t=panel.Tabs!=null&&name<panel.Tabs.Count?panel.Tabs[name]:null;var path=t==null?panel.Paths[name]:t.FolderToOpen(panel.Paths[name]);if(panel.Views[name]!=null && FindDirectoryView(path)==null)SaveDirectoryView(path,panel.Views[name]);}
    }
    /// <summary>
    /// The path leaves QuickAccess first. AssignQuickAccessGroup with a null id then strips it from
    /// every group, and its pinned-only check keeps it from being re-added.
    /// </summary>
    public void Unpin(string path) { var n = CopyEngine.Normalize(path); QuickAccess.RemoveAll(p => string.Equals(p, n, StringComparison.OrdinalIgnoreCase)); AssignQuickAccessGroup(n, null); }
    public PersonalItem Find(string path) { var key = CopyEngine.Normalize(path); return Items.FirstOrDefault(i => string.Equals(i.Path, key, StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Returns the existing item, or creates, stores and returns one with the normalized path.
    /// </summary>
    public PersonalItem Get(string path) { var item = Find(path); if (item == null) { item = new PersonalItem { Path = CopyEngine.Normalize(path) }; Items.Add(item); } return item; }
    /// <summary>
    /// The removeSource flag separates a move from a copy. Views and personal items are duplicated
    /// to the destination in both cases and dropped at the source only on a move. Quick-access pins
    /// and tab paths are remapped only on a move.
    /// </summary>
    public void Relocate(string source, string destination, bool removeSource, bool descendants) {
        source = CopyEngine.Normalize(source);
        destination = CopyEngine.Normalize(destination);
        // The trailing backslash makes descendant matching stop at folder boundaries. For source
        // C:\A the prefix is C:\A\, so C:\AB is not treated as inside it.
        var prefix = source.TrimEnd('\\') + "\\";
        // A snapshot is taken because the loop below adds to and removes from DirectoryViews.
        var views = DirectoryViews.Where(v => string.Equals(v.Path, source, StringComparison.OrdinalIgnoreCase) || (descendants && v.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).ToArray();
        // The source part of the path is swapped for the destination: C:\A\x moved to D:\B becomes
        // D:\B\x. SaveDirectoryView stores a copy and replaces any view already saved there.
        foreach (var entry in views) { SaveDirectoryView(destination + entry.Path.Substring(source.Length), entry.View); if (removeSource) DirectoryViews.Remove(entry); }
        if (removeSource) {
            // Maps the source and, if descendants is set, anything under it. Every other path is
            // returned unchanged.
            Func<string, string> translate = path => string.Equals(path, source, StringComparison.OrdinalIgnoreCase) || (descendants && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) ? destination + path.Substring(source.Length) : path;
            RemapQuickAccess(translate);
            // A locked tab keeps its path. A tab with no settings entry, including when the
            // settings list is shorter or null, counts as unlocked.
            foreach (var panel in new[]{new { Paths=LeftTabs, Settings=LeftTabSettings }, new { Paths=RightTabs, Settings=RightTabSettings }})
            for (var i = 0; i < panel.Paths.Count; i++)
                if (panel.Settings == null || i >= panel.Settings.Count || panel.Settings[i] == null || !panel.Settings[i].Locked) panel.Paths[i] = translate(panel.Paths[i]);
        }
        // A snapshot is taken because the loop below modifies Items.
        var items = Items.Where(i => string.Equals(i.Path, source, StringComparison.OrdinalIgnoreCase) || (descendants && i.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))).ToArray();
        foreach (var item in items) {
            // Any item already at the destination is replaced. For a case-only rename this
            // RemoveAll also matches the source item itself, so the later Remove finds nothing
            // left to remove.
            var next = destination + item.Path.Substring(source.Length); Items.RemoveAll(i => string.Equals(i.Path, next, StringComparison.OrdinalIgnoreCase));
            // Values are copied pair by pair, so source and destination never share PersonalValue
            // objects. The source item's Values must be non-null.
            Items.Add(new PersonalItem { Path = next, Color = item.Color, Kind = item.Kind, Values = item.Values.Select(v => new PersonalValue { Key = v.Key, Value = v.Value }).ToList() });
            if (removeSource) Items.Remove(item);
        }
    }
    // A pinned path belongs to at most one named group.
    internal QuickAccessGroup QuickAccessGroupFor(string path) {
        // Returns the first group listing the path, ignoring case, or null when it is ungrouped.
        return QuickAccessGroups.FirstOrDefault(group => group.Paths.Contains(path, StringComparer.OrdinalIgnoreCase));
    }
    internal QuickAccessGroup FindQuickAccessGroup(string id) {
        // Ids are compared exactly, including case.
        return QuickAccessGroups.FirstOrDefault(group => group.Id == id);
    }
    /// <summary>
    /// A null id creates a new group with a fresh 32-hex-digit id, and a known id renames that
    /// group. An unknown id passes validation and then changes nothing. The name check skips the
    /// group itself, so a case-only rename is allowed.
    /// </summary>
    internal void NameQuickAccessGroup(string id, string name) {
        name = (name ?? "").Trim();
        if (name.Length == 0 || name.Length > 80 || name.Any(char.IsControl))
            throw new ArgumentException(BackupUi.T("Saisissez un nom de groupe de 1 à 80 caractères.","Enter a group name of 1 to 80 characters."));
        var group = FindQuickAccessGroup(id);
        if (QuickAccessGroups.Any(other => other != group && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException(BackupUi.T("Un groupe porte déjà ce nom.","A group already uses that name."));
        if (id == null)
            QuickAccessGroups.Add(new QuickAccessGroup { Id = Guid.NewGuid().ToString("N"), Name = name });
        else if (group != null) group.Name = name;
    }
    /// <summary>
    /// Removing the path from every group first means a null or unknown id simply ungroups it. The
    /// path is stored as given, not normalized.
    /// </summary>
    internal void AssignQuickAccessGroup(string path, string id) {
        foreach (var group in QuickAccessGroups) group.Paths.RemoveAll(member => string.Equals(member, path, StringComparison.OrdinalIgnoreCase));
        var target = FindQuickAccessGroup(id);
        // QuickAccess is the master list: only pinned paths can join a group.
        if (target != null && QuickAccess.Contains(path, StringComparer.OrdinalIgnoreCase)) target.Paths.Add(path);
    }
    internal void RemapQuickAccess(Func<string, string> translate) {
        // Distinct(OrdinalIgnoreCase) keeps the first path of any pair that the
        // remap has just collided (two shortcuts merged by a folder move, or a
        // case-only rename) and drops the second. HashSet.Add keeps that same
        // "first wins" rule, so a path still only ever lives in one group.
        QuickAccess = QuickAccess.Select(translate).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The set is created once outside the loop, so it spans all groups. When two groups end up
        // holding the same path, the group earlier in QuickAccessGroups keeps it.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in QuickAccessGroups) group.Paths = group.Paths.Select(translate).Where(seen.Add).ToList();
    }
}
}
