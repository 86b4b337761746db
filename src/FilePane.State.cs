using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    // The fields that the state classes of the context menu and of the column-profile dialog read.
    public sealed partial class FilePane : Border
    {
        /// <summary>
        /// What a context menu's handlers share: the pane, the menu's target (null for the pane's
        /// own menu), its selection and the callbacks handed to the pane's constructor.
        /// </summary>
        private sealed partial class MenuActions
        {
            public FilePane pane;
            public DuplicateMenuTarget target;
            public Func<FileItem[]> selection;
            public Func<FileItem> focused;
            public Func<Window> owner;
            public Action<Action> usePane;
            public LocalStore store;
            public Action refreshAll;
            public Action<string> pin, unpin;
            public Action<string, string> renamedFolder;
            public Func<bool> allPinned;
            public MenuItem properties;
            public bool lightboxOpening, slideshowOpening;
            public Func<FileItem, Task> showLightbox;
        }

        /// <summary>The menu entries whose state is set each time the menu opens.</summary>
        sealed partial class MenuState
        {
            public FilePane pane;
            public DuplicateMenuTarget target;
            public ContextMenu menu;
            public Func<FileItem[]> selection;
            public Func<Window> owner;
            public LocalStore store;
            public Action refreshAll;
            public Action<string> pin, unpin;
            public Func<bool> allPinned;
            public Action updateAudioMenu;
            public int openingVersion;
            public MenuItem openItem, explorerItem, lightbox, openWith, pdfReader, play, sequence, slideshow,
                artworkDimensions, rename, titleItem, commentItem, copyItem, moveItem, pasteItem, duplicateItem,
                pdfCompression, videoCompression, convertImage, newFolder, pinItem, colorItem, folderIcon,
                extensionColor, properties, delete, permanent;
        }

        /// <summary>The selection read once for one opening of the menu.</summary>
        sealed class SelectionScope
        {
            public MenuState state;
            public FileItem[] selected;

            /// <summary>Real items with a path can be duplicated; the parent entry, shares and roots cannot.</summary>
            public bool CanDuplicate(FileItem item)
            {
                return item != null && item.Name != ".." && !string.IsNullOrEmpty(item.FullPath)
                    && !item.IsNetworkShare && !NetworkPath.IsRootFolder(item);
            }
        }

        /// <summary>One conversion format of the menu, shown when a selected image accepts it.</summary>
        sealed class ConversionFilter
        {
            public SelectionScope scope;
            public MenuState state;
            public MenuItem entry;

            public bool Accepts(FileItem item)
            {
                var format = entry.Tag as ImageConversion.Target;
                return format != null && ImageConversion.CanConvert(item, format);
            }
        }

        /// <summary>The dialog that applies a column profile to a folder and, on request, its subfolders.</summary>
        private sealed partial class ColumnProfileDialogState
        {
            internal FilePane pane;
            internal string name, target, server;
            internal Window dialog;
            internal RadioButton single, recursive;
            internal Button apply, cancel;
            internal TextBlock progress;
            internal bool working, committing;
            internal CancellationTokenSource cancellation;

            internal void ReportProgress(int folders)
            {
                // A late report from the scan must not overwrite the commit message.
                if (working && !committing) progress.Text = string.Format(L10n.T("{0} répertoire(s) trouvé(s)…"), folders);
            }

            /// <summary>One application: the folders found, then the views written for them.</summary>
            internal sealed partial class ColumnProfileRun
            {
                internal ColumnProfileDialogState owner;
                internal CancellationToken token;
                internal IProgress<int> reports;
                internal ColumnProfilePlan plan;
                internal ColumnProfileBatch batch;

                internal ColumnProfilePlan ReadPlan() { return ColumnProfileBatch.Scan(owner.target, token, reports); }

                internal ColumnProfileBatch WriteProfiles()
                {
                    return ColumnProfileBatch.Apply(owner.pane.personalStore, owner.name, plan.Paths, token);
                }

                internal void RevertProfiles() { batch.Restore(owner.pane.personalStore, true); }

                internal async Task RedoAsync()
                {
                    await Task.Run(() => batch.Restore(owner.pane.personalStore, false));
                    owner.pane.personalStore.NotifyDirectoryViews(plan.Paths);
                }
            }
        }
    }
}
