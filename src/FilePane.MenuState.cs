/*
 * Sets up a context menu each time it opens. The selection is read once, and every entry's header,
 * visibility and enabled state is set from the selected files' kinds, the pane's flags and whether
 * `target` is null. Image conversion entries and folder color entries are small objects that point
 * back to the menu state and act on the selection read when clicked. A folder color change is
 * recorded as an apply/revert pair in the pane's history when there is one. The file also holds a
 * background slideshow folder scan that reports image counts while it runs, and a new-folder
 * dialog that will not close while a folder is being created.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    public sealed partial class FilePane : Border
    {
        sealed partial class MenuState
        {
            /// <summary>
            /// Async void event handler. Everything before the single await runs at once, so the
            /// menu shows with its final layout except the lightbox entry for files of unknown
            /// kind.
            /// </summary>
            internal async void OnMenuOpened(object s, RoutedEventArgs e)
            {
                var scope = new SelectionScope();
                scope.state = this;
                // Each opening takes a new number. After the await, a result from an earlier
                // opening is dropped if a newer opening has started since.
                int version = ++openingVersion;
                // Every check below uses this one snapshot of the selection, so the entries stay
                // consistent with each other.
                scope.selected = selection();
                FileItem[] selected = scope.selected;

                pdfCompression.Header = selected.Length > 1 ? BackupUi.T("Compresser les PDF sans perte…", "Compress PDFs without quality loss…") : PdfCompressionDialog.Caption;
                // An empty selection hides the entry, because `All` on an empty array would be
                // true on its own.
                pdfCompression.Visibility = selected.Length > 0 && selected.All(PdfCompressionDialog.Supports) ? Visibility.Visible : Visibility.Collapsed;
                pdfCompression.IsEnabled = pane.FileOperationAllowed;
                videoCompression.Header = VideoCompressionDialog.Caption(selected.Length);
                videoCompression.Visibility = selected.Length > 0 && selected.All(VideoCompressionDialog.Supports) ? Visibility.Visible : Visibility.Collapsed;
                videoCompression.IsEnabled = pane.FileOperationAllowed;
                convertImage.Header = selected.Length > 1 ? BackupUi.T("Convertir les images", "Convert images") : BackupUi.T("Convertir l’image", "Convert image");
                bool convertible = selected.Length > 0 && selected.All(ImageConversion.Supports);
                // A conversion subitem is shown only when every selected file is convertible and
                // at least one of them passes that item's filter.
                foreach (MenuItem item in convertImage.Items)
                {
                    var filter = new ConversionFilter();
                    filter.scope = scope;
                    filter.state = this;
                    filter.entry = item;
                    filter.entry.Visibility = convertible && selected.Any(filter.Accepts) ? Visibility.Visible : Visibility.Collapsed;
                }
                convertImage.Visibility = convertible ? Visibility.Visible : Visibility.Collapsed;
                convertImage.IsEnabled = pane.FileOperationAllowed;

                // The kind is looked up only for a single selection. Otherwise `Text` is used,
                // which keeps the lightbox entry visible.
                LightboxKind kind = selected.Length == 1 ? (LightboxKind)FileLightbox.Kind(selected[0]) : LightboxKind.Text;
                lightbox.Header = FileLightbox.MenuLabel;
                lightbox.InputGestureText = target == null ? FileLightbox.ShortcutLabel : null;
                lightbox.Visibility = kind == LightboxKind.None || kind == LightboxKind.Unknown ? Visibility.Collapsed : Visibility.Visible;
                if (newFolder != null)
                {
                    newFolder.Header = BackupUi.T("Nouveau dossier…", "New folder…");
                    newFolder.IsEnabled = pane.CanCreateFolderInPane();
                }

                bool duplicable = selected.Length > 0 && selected.All(scope.CanDuplicate);
                duplicateItem.Visibility = duplicable ? Visibility.Visible : Visibility.Collapsed;
                duplicateItem.IsEnabled = pane.DuplicateRequested != null && pane.FileOperationAllowed;
                openItem.IsEnabled = selected.Length == 1;
                // With nothing selected, the entry stays usable only when `target` is null and the
                // pane has a current path.
                explorerItem.IsEnabled = selected.Length > 0 || (target == null && !string.IsNullOrEmpty(pane.CurrentPath));
                pdfReader.Visibility = selected.Length == 1 && PdfCompressionDialog.Supports(selected[0]) ? Visibility.Visible : Visibility.Collapsed;
                openWith.Visibility = selected.Length == 1 && !selected[0].IsDirectory ? Visibility.Visible : Visibility.Collapsed;
                // Play is offered for one non-folder file that `MediaHints` classes as "Musique"
                // or "Vidéo". The sequence entry copies this visibility.
                play.Visibility = (selected.Length == 1 && !selected[0].IsDirectory && (MediaHints.Kind(selected[0].FullPath) == "Musique" || MediaHints.Kind(selected[0].FullPath) == "Vidéo")) ? Visibility.Visible : Visibility.Collapsed;
                sequence.Visibility = play.Visibility;
                sequence.IsEnabled = pane.PlaySequenceRequested != null;
                play.IsEnabled = pane.PlayRequested != null;

                bool slideshowSelection = selected.Length == 1 && (selected[0].IsDirectory || MediaHints.Kind(selected[0].FullPath) == "Image");
                // Without a single folder or image selected, the slideshow is offered when
                // `target` is null, nothing is selected and the listing has at least two images.
                // `Take(2)` stops counting once two are found.
                bool slideshowAvailable = slideshowSelection
                    || (target == null && selected.Length == 0
                        && pane.Files.Items.Cast<FileItem>().Where(f => !f.IsDirectory && MediaHints.Kind(f.FullPath) == "Image").Take(2).Count() == 2);
                slideshow.ToolTip = (selected.Length == 1 && selected[0].IsDirectory) ? Ui.HelpTip(BackupUi.T("Parcourir les images de ce dossier, avec ou sans ses sous-répertoires.", "Play the images in this folder, with or without its subfolders."), 480.0) : Ui.HelpTip(L10n.T("Parcourir toutes les images dans l’ordre affiché, à partir de la sélection. Durée et fondu réglables dans le diaporama ; Échap pour quitter."), 480.0);
                slideshow.Visibility = slideshowAvailable ? Visibility.Visible : Visibility.Collapsed;
                slideshow.IsEnabled = pane.SlideshowRequested != null;
                artworkDimensions.Visibility = selected.Length == 1 && !selected[0].IsDirectory && MediaHints.Kind(selected[0].FullPath) == "Image" ? Visibility.Visible : Visibility.Collapsed;

                // When `target` is null the pane refreshes its audio checks; otherwise
                // `updateAudioMenu` is used.
                if (target == null)
                {
                    pane.RefreshAudioChecks();
                }
                else
                {
                    updateAudioMenu();
                }
                rename.IsEnabled = selected.Length == 1 && !selected[0].IsNetworkShare && pane.RenameRequested != null;
                if (titleItem != null)
                {
                    titleItem.Visibility = selected.Length > 0 && selected.All(FilePane.IsTitleCandidate) ? Visibility.Visible : Visibility.Collapsed;
                    titleItem.IsEnabled = !pane.savingComments;
                }
                if (commentItem != null)
                {
                    commentItem.IsEnabled = selected.Length > 0 && !pane.savingComments;
                }
                copyItem.IsEnabled = moveItem.IsEnabled = selected.Length > 0;
                properties.IsEnabled = selected.Length == 1;
                colorItem.Visibility = selected.Length > 0 && selected.All(f => f.IsDirectory) ? Visibility.Visible : Visibility.Collapsed;
                folderIcon.Visibility = selected.Length == 1 && CustomFolderIcon.IsCandidate(selected[0]) ? Visibility.Visible : Visibility.Collapsed;
                folderIcon.IsEnabled = pane.FileOperationAllowed;
                extensionColor.Visibility = selected.Length == 1 && pane.CanEditExtensionColor(selected[0]) ? Visibility.Visible : Visibility.Collapsed;
                pinItem.Visibility = pin != null && selected.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Delete and permanent delete share one value. Any network share in the selection
                // disables both.
                delete.IsEnabled = permanent.IsEnabled = pane.DeleteRequested != null && selected.Length > 0 && selected.All(f => !f.IsNetworkShare);
                moveItem.IsEnabled = selected.Length > 0 && selected.All(f => !f.IsNetworkShare);
                // `allPinned` is called only when `unpin` is set, because `&&` stops early.
                pinItem.Header = L10n.T(unpin != null && allPinned() ? "Désépingler de l’accès rapide" : "Épingler à l’accès rapide");
                pinItem.Icon = CommandIcons.Create((unpin != null && allPinned()) ? "unpin" : "pin");
                // When `target` is set, move, paste, delete and permanent delete depend only on
                // `FileOperationAllowed`. Rename keeps its earlier condition and also needs that
                // flag.
                if (target != null)
                {
                    moveItem.IsEnabled = pasteItem.IsEnabled = pane.FileOperationAllowed;
                    rename.IsEnabled = rename.IsEnabled & pane.FileOperationAllowed;
                    delete.IsEnabled = permanent.IsEnabled = pane.FileOperationAllowed;
                }

                // `Unknown` can only come from a single selection, so `selected[0]` exists here.
                // The entry is shown only if this opening is still the latest one and the menu is
                // still open when the text check returns.
                if (kind == LightboxKind.Unknown
                    && await FileLightbox.IsTextAsync(selected[0].FullPath)
                    && version == openingVersion && menu.IsOpen)
                {
                    lightbox.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Holds one target image format and the menu item that converts to it.
        /// </summary>
        sealed class ConversionEntry
        {
            public MenuState state;
            public ImageConversion.Target format;
            public MenuItem entry;

            public void ShowTip(object s, RoutedEventArgs e)
            {
                // The tooltip is built when the item asks for it, from the format's French and
                // English text.
                entry.ToolTip = Ui.HelpTip(BackupUi.T(format.French, format.English), 480.0);
            }

            public void Convert(object s, RoutedEventArgs e)
            {
                // Reads the selection at click time, not the snapshot taken when the menu opened.
                FileItem[] selected = state.selection();
                if (selected.Length == 0 || !selected.All(ImageConversion.Supports) || !state.pane.FileOperationAllowed)
                {
                    return;
                }
                // Only files that can convert to this format are sent. For example, with 5
                // selected and 3 convertible, the dialog gets 2 as the count of files left out.
                string[] paths = selected.Where(item => ImageConversion.CanConvert(item, format)).Select(item => item.FullPath).ToArray();
                if (paths.Length > 0 && ImageConversionDialog.Show(state.owner(), paths, format, selected.Length - paths.Length, state.pane.CurrentPath))
                {
                    // Refreshes only when the dialog returns true.
                    state.refreshAll();
                }
            }
        }

        /// <summary>Applies or clears the custom color of the selected folders.</summary>
        sealed class ColorEntry
        {
            public MenuState state;
            public string colorLabel;
            public string color;
            public Border sample;

            public void PaintSample(object s, RoutedEventArgs e)
            {
                // The swatch shows the color that `ContrastColors.ForInk` returns for this color
                // against white with 3.0.
                sample.Background = Ui.Brush(ContrastColors.ForInk(color, Ui.Brush("#FFFFFF"), 3.0));
            }

            public void ApplyColor(object s, RoutedEventArgs e)
            {
                try
                {
                    // Only folders in the selection get a color. The array is captured once, so
                    // undo and redo act on the same folders even if the selection changes later.
                    FileItem[] selected = state.selection().Where(f => f.IsDirectory).ToArray();
                    // Read before any change, so revert can restore each folder's earlier color.
                    Preferences before = state.store.Read();
                    // The "Par défaut" label clears the color (null). Any other color is stored as
                    // adjusted by `ContrastColors.ForInk` against the file list's background, not
                    // as the raw value.
                    string selectedColor = colorLabel == "Par défaut" ? null : ContrastColors.ForInk(color, state.pane.Files.Background, 3.0);
                    Action apply = delegate ()
                    {
                        state.store.Update((Action<Preferences>)delegate (Preferences p)
                        {
                            foreach (FileItem item in selected)
                            {
                                p.Get(item.FullPath).Color = selectedColor;
                            }
                        });
                        state.refreshAll();
                    };
                    Action revert = delegate ()
                    {
                        state.store.Update((Action<Preferences>)delegate (Preferences p)
                        {
                            foreach (FileItem item in selected)
                            {
                                PersonalItem previous = before.Find(item.FullPath);
                                // A folder that had no saved entry goes back to null, not to an
                                // earlier color.
                                p.Get(item.FullPath).Color = previous != null ? previous.Color : null;
                            }
                        });
                        state.refreshAll();
                    };
                    // With history, the change can be undone. Without it, the change is applied
                    // directly and has no revert.
                    if (state.pane.History != null)
                    {
                        state.pane.History.Execute("la couleur du dossier", apply, revert);
                    }
                    else
                    {
                        apply();
                    }
                    state.pane.status("Couleur enregistrée dans Browser++.");
                }
                catch (Exception ex)
                {
                    // Any exception from reading, updating or refreshing is reported in the status
                    // line instead of being thrown.
                    state.pane.status("Couleur non enregistrée : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper for callers that cannot await the async version.
        /// </summary>
        async void CreateFolderInPane()
        {
            await CreateFolderInPaneAsync();
        }

        async Task<string[]> ScanSlideshowFolderAsync(string path, bool includeSubfolders, string start, bool excludeNamesakes)
        {
            Action<int> showCount = ShowSlideshowScanCount;
            scanningSlideshowFolder = true;
            showCount(0);
            // `Progress<int>` posts to the context it was created on, so counts reach the UI from
            // the thread-pool scan. Counts that arrive after the `finally` has cleared the flag
            // are ignored.
            IProgress<int> progress = new Progress<int>(images =>
            {
                if (scanningSlideshowFolder)
                {
                    showCount(images);
                }
            });
            try
            {
                // The folder walk runs off the UI thread, passing the subfolder choice, the start
                // item and the namesake exclusion.
                return await Task.Run(() => SlideshowFiles.FolderSequence(path, includeSubfolders, start, progress, excludeNamesakes));
            }
            finally
            {
                // Runs on success, failure or cancellation, so the count display is always cleared
                // and hidden.
                scanningSlideshowFolder = false;
                ShowSlideshowScan(null, false);
            }
        }

        sealed partial class NewFolderDialog
        {
            public string parent;
            public string created;
            public Window dialog;
            public TextBox input;
            public TextBlock feedback;
            public Button create;
            public Button cancel;
            /// <summary>
            /// True while a folder is being created. The close handler reads it to keep the window
            /// open.
            /// </summary>
            public bool creating;
            public FilePane pane;

            public void Close()
            {
                dialog.Close();
            }

            public void FocusInput(object s, RoutedEventArgs e)
            {
                input.Focus();
            }

            public void KeepOpenWhileCreating(object s, CancelEventArgs e)
            {
                // Cancels any close request, including the window's own close button, while
                // creation is in progress.
                e.Cancel = creating;
            }

            public bool IsCreated(FileItem entry)
            {
                // Matches a listing entry to the newly created path, ignoring case.
                return string.Equals(entry.FullPath, created, StringComparison.OrdinalIgnoreCase);
            }

            sealed class FolderCreation
            {
                public NewFolderDialog request;
                public string name;

                public string Create()
                {
                    // The creation cannot be cancelled, because it is given
                    // `CancellationToken.None`.
                    return BackupFolderCreation.CreateChild(request.parent, name, CancellationToken.None, false);
                }
            }
        }
    }
}
