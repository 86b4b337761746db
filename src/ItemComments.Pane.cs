using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ExplorateurPlus
{
    // The comment values that the file pane compares and shows right after a write.
    public static partial class ItemComments
    {
        // The comments written by this program, by normalized path, kept from Notify.
        static readonly ConcurrentDictionary<string, string> written = FollowWrites();

        static ConcurrentDictionary<string, string> FollowWrites()
        {
            var values = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Changed += (key, changed) =>
            {
                if (key != Key || changed == null) return;
                foreach (var pair in changed) values[CopyEngine.Normalize(pair.Key)] = pair.Value ?? "";
            };
            return values;
        }

        /// <summary>
        /// The comment of a path: the last one written by this program, else the one the item
        /// shows.
        /// </summary>
        internal static string Get(string path, string shown)
        {
            string value;
            if (!string.IsNullOrEmpty(path) && written.TryGetValue(CopyEngine.Normalize(path), out value)) return value;
            return Normalize(shown ?? "");
        }

        /// <summary>A text as a title compares: normalized on one line.</summary>
        internal static string ComparableTitle(string text)
        {
            return NormalizeTitle(text ?? "");
        }

        /// <summary>Shows a comment on the item at once, before the column is read again.</summary>
        internal static void SetMetadata(FileItem item, string text)
        {
            item.SetColumnData(new Dictionary<string, string> { { Key, Normalize(text) } });
        }
    }
}
