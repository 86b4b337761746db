/*
 * Takes a snapshot of personal items and directory view settings for every source and destination
 * path in a copy plan, and later writes one snapshot back into the store. Restore is called on one
 * snapshot and given another as expected. A path is reverted only if its entry differs between the
 * two snapshots and the store's current entry still equals the expected one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExplorateurPlus {
  public sealed class TransferAnnotations {
    private readonly HashSet<string> paths;
    private readonly List<PersonalItem> items;
    private readonly List<DirectoryViewSetting> views;

    public TransferAnnotations(Preferences preferences, CopyPlan plan) {
      // Paths are compared case-insensitively, so a path that is both a source and a destination
      // is held once.
      paths = new HashSet<string>(plan.Files.SelectMany(e => new[] { e.Source, e.Destination }).Concat(plan.DirectoryPairs.SelectMany(p => new[] { p.Item1, p.Item2 })), StringComparer.OrdinalIgnoreCase);
      // Items are cloned into new objects with new value lists, so the snapshot does not share
      // instances with the preferences.
      items = preferences.Items.Where(i => paths.Contains(i.Path)).Select(Clone).ToList();
      views = preferences.DirectoryViews.Where(v => paths.Contains(v.Path)).Select(v => new DirectoryViewSetting { Path = v.Path, View = v.View.Copy() }).ToList();
    }

    private static PersonalItem Clone(PersonalItem item) {
      return new PersonalItem { Path = item.Path, Color = item.Color, Kind = item.Kind, Values = item.Values.Select(v => new PersonalValue { Key = v.Key, Value = v.Value }).ToList() };
    }
    private static string ItemKey(PersonalItem item) {
      // A null item gives an empty key, which no real item produces. Values are sorted by key, so
      // b=2,a=1 and a=1,b=2 give the same key.
      return item == null ? "" : (item.Color + "\n" + item.Kind + "\n" + string.Join("\n", item.Values.OrderBy(v => v.Key).Select(v => v.Key + "=" + v.Value)));
    }
    private static string ViewKey(DirectoryViewSetting view) {
      if (view == null || view.View == null) return "";
      var s = view.View;
      // Widths use round-trip format with the invariant culture, so the key does not change with
      // the locale.
      return s.SortKey + "|" + s.Descending + "|" + s.DisplayMode + "|" + s.Zoom + "|" + string.Join("|", s.Columns.Select(c => c.Key + ":" + c.Width.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" + c.AutoSize));
    }

    // Restore only entries that the copy changed and that are still at their copied value.
    public void Restore(LocalStore store, TransferAnnotations expected) {
      store.Update(p => {
        foreach (var path in paths) {
          var before = items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
          var expectedAfter = expected.items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
          // If before is null, the entry is only removed, which restores its absence.
          if (ItemKey(before) != ItemKey(expectedAfter) && ItemKey(p.Find(path)) == ItemKey(expectedAfter)) {
            p.Items.RemoveAll(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
            if (before != null) p.Items.Add(Clone(before));
          }
          var viewBefore = views.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
          var viewAfter = expected.views.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
          var current = p.DirectoryViews.FirstOrDefault(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
          // This applies the same compare-and-revert rule to view settings.
          if (ViewKey(viewBefore) != ViewKey(viewAfter) && ViewKey(current) == ViewKey(viewAfter)) {
            p.DirectoryViews.RemoveAll(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase));
            if (viewBefore != null) p.DirectoryViews.Add(new DirectoryViewSetting { Path = path, View = viewBefore.View.Copy() });
          }
        }
      });
    }
  }
}
