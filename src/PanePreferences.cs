/*
 * Read-only snapshot of the directory views and personal items from one Preferences load. Both are
 * indexed by path case-insensitively, so pane code can look them up without rereading the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace ExplorateurPlus {
internal sealed class PanePreferences {
 private readonly Dictionary<string, FileViewSettings> views;
 private readonly Dictionary<string, PersonalItem> items;
 internal PanePreferences(Preferences preferences) {
  // Entries without a path are skipped, and when a path is stored more than once the first entry
  // wins.
  views = preferences.DirectoryViews.Where(view => view != null && !String.IsNullOrEmpty(view.Path)).GroupBy(view => view.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First().View, StringComparer.OrdinalIgnoreCase);
  items = preferences.Items.Where(item => item != null && !String.IsNullOrWhiteSpace(item.Path)).GroupBy(item => item.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
 }
 /// <summary>
 /// Falls back to the default settings when the path is unknown or its stored view is null.
 /// </summary>
 internal FileViewSettings ViewOf(string path) { FileViewSettings view; return views.TryGetValue(path, out view) && view != null ? view.Copy() : FileViewSettings.Default(); }
 internal string FolderColor(string path) { PersonalItem item; return items.TryGetValue(path, out item) ? item.Color : null; }
 /// <summary>
 /// When a key appears more than once the last entry wins, and keys are compared with
 /// case-sensitive ordinal equality.
 /// </summary>
 internal string PersonalValue(string path, string key) { PersonalItem item; var value = items.TryGetValue(path, out item) && item.Values != null ? item.Values.LastOrDefault(entry => entry != null && entry.Key == key) : null; return value == null ? null : value.Value; }
 /// <summary>
 /// Only overwrites keys the caller already placed in values. Keys stored for the item but absent
 /// from values are ignored.
 /// </summary>
 internal void ApplyPersonalValues(string path, Dictionary<string, string> values) { PersonalItem item; if (!items.TryGetValue(path, out item) || item.Values == null) { return; } foreach (var value in item.Values) { if (value != null && values.ContainsKey(value.Key)) { values[value.Key] = value.Value; } } }
}}
