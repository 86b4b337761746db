using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace ExplorateurPlus
{
    // What the file pane reads and clears on a listed item.
    public sealed partial class FileItem
    {
        /// <summary>The path under which the item's comment and title are kept.</summary>
        public string DisplayPath { get { return FullPath; } }

        public bool IsAudio { get { return !IsDirectory && FullPath != null && MediaHints.Kind(FullPath) == "Musique"; } }
        public bool IsVideo { get { return !IsDirectory && FullPath != null && MediaHints.Kind(FullPath) == "Vidéo"; } }

        /// <summary>The comment shown in the Comments column.</summary>
        public string Comment { get { return this[ItemComments.Key]; } }

        /// <summary>The comment of a search result; setting it updates the shown column at once.</summary>
        public string SearchComment
        {
            get { return this[ItemComments.Key]; }
            set { SetColumnData(new Dictionary<string, string> { { ItemComments.Key, ItemComments.Normalize(value) } }); }
        }

        /// <summary>Drops every column value read so far, so the next load reads them again.</summary>
        public void ClearColumnData()
        {
            columnData.Clear();
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>
        /// Takes the file's size and dates from the disk again. The metadata cache keys its values
        /// on them, so values read before a write are no longer served.
        /// </summary>
        public void ClearMetadataBackend()
        {
            if (IsDirectory || string.IsNullOrEmpty(FullPath)) return;
            try
            {
                var info = new FileInfo(FullPath);
                if (!info.Exists) return;
                info.Refresh();
                Length = info.Length;
                Modified = info.LastWriteTime;
                Created = info.CreationTime;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
