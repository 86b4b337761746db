/*
 * Persists Preferences as XML in one file, with every read and write going through a lock shared
 * by all instances. Update reads the file, applies an edit, then swaps in a fully flushed
 * temporary file. ReadPanePreferences reuses a parsed snapshot stamped with the file's length and
 * write time until either changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
namespace ExplorateurPlus {
public sealed partial class LocalStore {
 private static readonly object Gate = new object();
 private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Preferences));
 internal const int RecentSearchLimit = 20;
 public event Action<string, FileViewSettings, object> DirectoryViewChanged;
 private sealed class PaneCache {
  private readonly long length;
  private readonly DateTime writeTime;
  internal readonly PanePreferences Data;
  /// <summary>
  /// A missing file is stamped with length -1, so the stamp matches only while the file stays
  /// missing.
  /// </summary>
  internal PaneCache(FileInfo file, PanePreferences data) { length = file.Exists ? file.Length : -1L; writeTime = file.LastWriteTimeUtc; Data = data; }
  internal bool Matches(FileInfo file) { return length == (file.Exists ? file.Length : -1L) && writeTime == file.LastWriteTimeUtc; }
 }
 private volatile PaneCache paneCache;
 public readonly string FilePath;
 private readonly string initialFilePath;
 public LocalStore(string path) : this(path, null) {}
 internal LocalStore(string path, string initialFilePath) { FilePath = path; this.initialFilePath = initialFilePath; }
 /// <summary>
 /// Falls back to initialFilePath only while FilePath does not exist. If neither exists, it returns
 /// a fresh profile with default file extensions and writes nothing.
 /// </summary>
 public Preferences Read() { lock (Gate) { var path = File.Exists(FilePath) ? FilePath : initialFilePath; if (!File.Exists(path)) { return new Preferences { FileExtensions = FileExtensionOptions.ForNewProfile() }; } using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) { return (Preferences) Serializer.Deserialize(stream); } } }
 /// <summary>
 /// The first check runs without the lock and relies on the volatile field. Under the lock it
 /// checks again, stamps the file before reading, and caches only if the stamp still matches
 /// afterwards, so a file changed mid-read is returned but not cached.
 /// </summary>
 internal PanePreferences ReadPanePreferences() { var cache = paneCache; if (cache != null && cache.Matches(new FileInfo(FilePath))) { return cache.Data; } lock (Gate) { var path = new FileInfo(FilePath); cache = paneCache; if (cache != null && cache.Matches(path)) { return cache.Data; } var tag = new PaneCache(path, null); var data = new PanePreferences(Read()); var after = new FileInfo(FilePath); if (tag.Matches(after)) { paneCache = new PaneCache(path, data); } return data; } }
 internal void RememberSearch(string pattern, DateTime usedUtc) {
  if (String.IsNullOrWhiteSpace(pattern) || pattern.Length > 512) { return; }
  UpdateSession(p => {
   var searches = (p.RecentSearches ?? new List<RecentSearch>()).Concat(new RecentSearch[] { new RecentSearch { Pattern = pattern, UsedUtc = usedUtc } });
   // Sorting newest first before grouping makes First the latest use of each pattern, compared
   // case-insensitively. For example, *.txt used at 10:00 and *.TXT at 11:00 leave only *.TXT at
   // 11:00, and at most 20 patterns remain.
   p.RecentSearches = searches.Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Pattern)).OrderByDescending(entry => entry.UsedUtc).GroupBy(entry => entry.Pattern, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).Take(RecentSearchLimit).ToList();
  });
 }
 internal string[] SearchPatterns() { return (Read().RecentSearches ?? new List<RecentSearch>()).Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Pattern)).Select(entry => entry.Pattern).Take(RecentSearchLimit).ToArray(); }
 public void Update(Action<Preferences> edit) { Update(edit, false); }
 internal void UpdateSession(Action<Preferences> edit) { Update(edit, true); }
 private void Update(Action<Preferences> edit, bool sessionOnly) { lock (Gate) {
  // For session-only edits a still-valid cache is re-stamped rather than rebuilt, so such edits
  // must leave DirectoryViews and Items unchanged. Any other write drops the cache.
  var cached = paneCache; var refresh = sessionOnly && cached != null && cached.Matches(new FileInfo(FilePath)); var preferences = Read();
  edit(preferences);
  Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
  var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
  // Flush(true) forces the data to disk before the swap. If serializing or swapping throws, the
  // finally block removes the leftover temporary file.
  try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Serializer.Serialize(stream, preferences); stream.Flush(true); }
  if (File.Exists(FilePath)) { File.Replace(temp, FilePath, null); } else { File.Move(temp, FilePath); }
  paneCache = refresh ? new PaneCache(new FileInfo(FilePath), cached.Data) : null; }
  finally { if (File.Exists(temp)) { File.Delete(temp); } }
 } }
 public void Color(string path, string color) { Update(p => p.Get(path).Color = color); }
 public void SaveDirectoryView(string path, FileViewSettings view, object origin) { Update(p => p.SaveDirectoryView(path, view)); if (DirectoryViewChanged != null) { DirectoryViewChanged(CopyEngine.Normalize(path), view.Copy(), origin); } }
 /// <summary>
 /// Paths match case-insensitively, and for a duplicated path the last stored view wins. Paths
 /// without a view get the default settings, and every event is raised with a null origin.
 /// </summary>
 public void NotifyDirectoryViews(System.Collections.Generic.IEnumerable<string> paths) { var views = Read().DirectoryViews.Where(v => v.View != null).GroupBy(v => v.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().View, StringComparer.OrdinalIgnoreCase); foreach (var item in paths) { FileViewSettings value; if (!views.TryGetValue(item, out value)) { value = FileViewSettings.Default(); } if (DirectoryViewChanged != null) { DirectoryViewChanged(item, value.Copy(), null); } } }
}}
