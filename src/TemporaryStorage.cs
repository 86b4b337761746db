/*
 * Keeps the user's choice of folders for temporary data, turns each empty choice into a default
 * location, and offers a WPF panel for editing those choices. Configure normalizes the options and
 * stores them behind a lock, and readers always get a copy, so the shared instance is never
 * exposed. Workspaces are random child folders of a root, and they are deleted only if their name
 * prefix and parent still match. ValidateWritable checks each chosen folder by creating and
 * deleting a probe file. The panel's Read turns its text boxes back into normalized options.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus {
  /// <summary>User-selected locations. Empty values keep the long-standing defaults.</summary>
  public sealed class TemporaryStorageOptions {
    public string GeneralFolder { get; set; }
    public string VideoFolder { get; set; }
    public string HistoryFolder { get; set; }
    public string ThumbnailCacheFolder { get; set; }

    /// <summary>
    /// Fields start as "" rather than null, and "" means "use the default" everywhere below.
    /// </summary>
    public TemporaryStorageOptions() { GeneralFolder = VideoFolder = HistoryFolder = ThumbnailCacheFolder = ""; }

    /// <summary>
    /// Strings are immutable, so this field-by-field copy is fully independent of the original.
    /// </summary>
    public TemporaryStorageOptions Copy() {
      return new TemporaryStorageOptions { GeneralFolder = GeneralFolder, VideoFolder = VideoFolder, HistoryFolder = HistoryFolder, ThumbnailCacheFolder = ThumbnailCacheFolder };
    }

    /// <summary>
    /// Returns a new instance and leaves this one unchanged; it throws ArgumentException if any
    /// non-empty field is invalid.
    /// </summary>
    public TemporaryStorageOptions Normalized() {
      return new TemporaryStorageOptions {
        GeneralFolder = Normalize(GeneralFolder), VideoFolder = Normalize(VideoFolder),
        HistoryFolder = Normalize(HistoryFolder), ThumbnailCacheFolder = Normalize(ThumbnailCacheFolder)
      };
    }

    internal static string Normalize(string value) {
      value = (value ?? "").Trim();
      if (value.Length==0) return "";
      // "D:\Temp" and "D:/Temp" count as drive paths; "D:Temp" is drive-relative and does not.
      bool drivePath = value.Length>=3 && char.IsLetter(value[0]) && value[1]==':' && (value[2]=='\\' || value[2]=='/');
      // A UNC path needs both a server and a share: "\\srv\share" has two segments and passes,
      // while "\\srv" has one and fails.
      bool uncPath = value.StartsWith(@"\\", StringComparison.Ordinal) && value.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
      // The colon search starts at index 2 for drive paths, so the drive colon is allowed but
      // "D:\a:b" is rejected; for UNC paths any colon is rejected.
      if ((!drivePath && !uncPath) || value.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0 || value.IndexOf(':', drivePath ? 2 : 0) >= 0)
        throw new ArgumentException(BackupUi.T("Indiquez un chemin absolu de dossier (exemple : D:\\Browser++-Temp) ou un partage réseau complet.", "Enter an absolute folder path (for example D:\\Browser++-Temp) or a full network share path."));
      // GetFullPath collapses ".." segments and turns "/" into "\", so "D:/Temp/../Cache/" becomes
      // "D:\Cache\" before trimming.
      string full = Path.GetFullPath(value);
      // Preserve drive roots, but remove a redundant trailing separator from subfolders.
      return full.Length>Path.GetPathRoot(full).Length ? full.TrimEnd('\\', '/') : full;
    }
  }

  public static class TemporaryStorage {
    private static readonly object gate = new object();
    private static TemporaryStorageOptions options = new TemporaryStorageOptions();
    /// <summary>The subfolder that holds the persistent video thumbnail cache.</summary>
    internal const string ThumbnailCacheSubfolder = "Cache-Miniatures-Video";
    /// <summary>
    /// Callers get a snapshot copy, so changing it never affects the stored options.
    /// </summary>
    public static TemporaryStorageOptions Options { get { lock(gate) return options.Copy(); } }
    /// <summary>
    /// Normalization runs before the lock; if it throws, the previous options stay in effect. A
    /// null argument resets every folder to its default.
    /// </summary>
    public static void Configure(TemporaryStorageOptions settings) { TemporaryStorageOptions value=(settings ?? new TemporaryStorageOptions()).Normalized(); lock(gate) options=value; }

    public static string DefaultGeneral { get { return Path.GetTempPath(); } }
    public static string DefaultVideo {
      get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "CacheVideo"); }
    }
    public static string DefaultHistory {
      get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees", "Historique"); }
    }
    public static string DefaultThumbnailCacheFolder {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraviNix"); }
    }

    private static string ThumbnailCachePath(string parent) {
      // The cache subfolder is always appended, whether the parent is the default folder or a
      // custom one.
      return Path.Combine(string.IsNullOrEmpty(parent) ? DefaultThumbnailCacheFolder : parent, ThumbnailCacheSubfolder);
    }
    public static string ThumbnailCacheRoot { get { return ThumbnailCachePath(Options.ThumbnailCacheFolder); } }

    /// <summary>
    /// Options is read once into a local variable, so the empty check and the returned value come
    /// from the same snapshot.
    /// </summary>
    public static string GeneralRoot { get { TemporaryStorageOptions current = Options; return string.IsNullOrEmpty(current.GeneralFolder) ? DefaultGeneral : current.GeneralFolder; } }
    public static string VideoRoot { get { TemporaryStorageOptions current = Options; return string.IsNullOrEmpty(current.VideoFolder) ? DefaultVideo : current.VideoFolder; } }
    public static string HistoryRoot(string dataFolder) {
      TemporaryStorageOptions current = Options;
      // When no folder is set, the default is built from the caller's dataFolder, not from
      // DefaultHistory.
      return string.IsNullOrEmpty(current.HistoryFolder) ? Path.Combine(dataFolder, "Historique") : current.HistoryFolder;
    }

    /// <summary>Creates an unguessable, browser-specific child folder inside the given root.</summary>
    public static string CreateWorkspace(string root) {
      // The root is made absolute and passed to CopyEngine.CheckNoLinks before anything is
      // created.
      root = Path.GetFullPath(root); CopyEngine.CheckNoLinks(root);
      // The "N" format gives 32 hex digits with no hyphens, so each call creates a new, distinct
      // folder name.
      string folder=Path.Combine(root, "BraviNix-temp-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder;
    }

    /// <summary>Deletes only an exact Browser++ workspace after re-validating ancestry and directory links.</summary>
    public static void RemoveWorkspace(string root, string folder) {
      if (string.IsNullOrEmpty(folder)) return;
      // The folder must be a direct child of root; a grandchild has a different parent and is
      // rejected.
      string full=Path.GetFullPath(folder), parent=Path.GetDirectoryName(full);
      // Trailing backslashes are trimmed on both sides, so a drive root such as "D:\" compares as
      // "D:" against the workspace's parent.
      string expectedParent=parent.TrimEnd('\\'), actualRoot=Path.GetFullPath(root).TrimEnd('\\');
      // The parent check ignores case, but the name prefix must match exactly, including case.
      if (!string.Equals(expectedParent,actualRoot,StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(folder).StartsWith("BraviNix-temp-", StringComparison.Ordinal))
        throw new IOException("Invalid temporary workspace.");
      CopyEngine.CheckNoLinks(folder);
      // The delete is recursive, and a folder that is already gone is not an error.
      if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>Creates and tests a folder without changing existing files. Empty values mean the default location.</summary>
    public static void ValidateWritable(TemporaryStorageOptions settings) {
      // Normalization runs first, so an invalid path throws ArgumentException before any folder is
      // created.
      TemporaryStorageOptions normalized = settings.Normalized();
      // For the thumbnail cache, the probe goes into the cache subfolder, which is the folder
      // actually used.
      string thumbnails = string.IsNullOrEmpty(normalized.ThumbnailCacheFolder) ? null : ThumbnailCachePath(normalized.ThumbnailCacheFolder);
      string[] roots = { normalized.GeneralFolder, normalized.VideoFolder, normalized.HistoryFolder, thumbnails };
      foreach (string root in roots) {
        if (string.IsNullOrEmpty(root)) continue;
        string probe = null;
        try {
          CopyEngine.CheckNoLinks(root); Directory.CreateDirectory(root);
          probe = Path.Combine(root, "BraviNix-check-" + Guid.NewGuid().ToString("N") + ".tmp");
          // CreateNew fails rather than overwrite an existing file, and writing one byte confirms
          // that writing is allowed.
          using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.WriteByte(42);
          // Clearing probe after a successful delete keeps the finally block from deleting it a
          // second time.
          File.Delete(probe); probe = null;
        } catch (Exception error) { throw new IOException(BackupUi.T("Dossier temporaire inaccessible : ", "Temporary folder is unavailable: ") + root + Environment.NewLine + error.Message, error); }
        finally { if (probe != null) { try { File.Delete(probe); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
      }
    }
  }

  public sealed class TemporaryPreferencesPanel : StackPanel {
    private readonly TextBox general;
    private readonly TextBox video;
    private readonly TextBox history;
    private readonly TextBox thumbnailCache;

    public TemporaryPreferencesPanel(TemporaryStorageOptions settings) {
      // With null settings, every field starts empty and the default paths are shown.
      TemporaryStorageOptions current = settings ?? new TemporaryStorageOptions();
      Children.Add(Ui.Text(BackupUi.T("Emplacement des fichiers temporaires", "Temporary file locations"), 20, "#192C43"));
      general = AddFolder(BackupUi.T("Téléchargements temporaires (FFmpeg)", "Temporary downloads (FFmpeg)"), current.GeneralFolder, TemporaryStorage.DefaultGeneral);
      video = AddFolder(BackupUi.T("Préparation des vidéos", "Video preparation"), current.VideoFolder, TemporaryStorage.DefaultVideo);
      history = AddFolder(BackupUi.T("Historique Annuler / Rétablir", "Undo / Redo history"), current.HistoryFolder, TemporaryStorage.DefaultHistory);
      Children.Add(Ui.Text(BackupUi.T("Les nouveaux emplacements s’appliquent aux prochaines opérations. Les fichiers déjà utilisés restent à leur emplacement et sont libérés à la fin de leur utilisation ou à la fermeture. Aucun fichier existant n’est déplacé ou supprimé en enregistrant ces réglages.", "New locations apply to subsequent operations. Files already in use stay in their current location and are released when no longer needed or on exit. Saving these settings does not move or delete existing files."), 13, "#64748B"));
      Children.Add(Ui.Text(BackupUi.T("Les fichiers provisoires de copie, de sauvegarde et de création ZIP restent à côté de leur destination pour permettre un remplacement fiable.", "Copy, backup and ZIP staging files stay beside their destination to allow reliable replacement."), 13, "#64748B"));
      thumbnailCache = AddFolder(BackupUi.T("Dossier du cache des miniatures vidéo", "Video thumbnail cache folder"), current.ThumbnailCacheFolder, TemporaryStorage.DefaultThumbnailCacheFolder);
      Children.Add(Ui.Text(BackupUi.T("Browser++ utilise le sous-dossier Cache-Miniatures-Video pour conserver les images entre les lancements. Les entrées les plus anciennes sont retirées lorsque le cache dépasse environ 128 Mo.", "Browser++ stores thumbnails across launches in the Cache-Miniatures-Video subfolder. The oldest entries are cleared when the cache exceeds about 128 MB."), 13, "#64748B"));
    }

    /// <summary>
    /// Adds a label, a text box with Browse, a Default button and a hint line, and returns the text
    /// box for Read.
    /// </summary>
    private TextBox AddFolder(string label, string value, string defaultPath) {
      Children.Add(Ui.Text(label, 15, "#192C43"));
      DockPanel panel=new DockPanel();
      TextBox field=new TextBox { Text=value ?? "", Padding=new Thickness(7), MinWidth=100, VerticalContentAlignment=VerticalAlignment.Center };
      System.Windows.Automation.AutomationProperties.SetName(field,label);
      Button browse=Ui.Button(BackupUi.T("Parcourir…", "Browse…"), delegate {
        System.Windows.Forms.FolderBrowserDialog picker=new System.Windows.Forms.FolderBrowserDialog();
        // When the field is blank, the picker opens at the default path for that field.
        picker.Description=label; picker.SelectedPath=string.IsNullOrWhiteSpace(field.Text)?defaultPath:field.Text; picker.ShowNewFolderButton=true;
        using (picker) { if (picker.ShowDialog()==System.Windows.Forms.DialogResult.OK) field.Text=picker.SelectedPath; }
      });
      DockPanel.SetDock(browse,Dock.Right);
      // Browse is added first and docked right, so the text box, as the last child, fills the rest
      // of the row.
      panel.Children.Add(browse); panel.Children.Add(field); Children.Add(panel);
      // Clearing the field sets it back to the default, because empty means default.
      Button reset=Ui.Button(BackupUi.T("Par défaut", "Default"), delegate { field.Text=""; }); reset.HorizontalAlignment=HorizontalAlignment.Left;
      Children.Add(reset);
      Children.Add(Ui.Text(BackupUi.T("Champ vide : ", "Empty field: ")+defaultPath,12,"#64748B"));
      return field;
    }

    public TemporaryStorageOptions Read() {
      // Whitespace-only text becomes ""; any other invalid text makes Normalized throw
      // ArgumentException.
      return new TemporaryStorageOptions { GeneralFolder=general.Text, VideoFolder=video.Text, HistoryFolder=history.Text, ThumbnailCacheFolder=thumbnailCache.Text }.Normalized();
    }
  }
}
