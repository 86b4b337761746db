/*
 * Handles the file pane's context-menu commands and keyboard shortcuts. Each handler reads the
 * current selection through selection(), focused() and owner(), checks the pane's guards
 * (FileOperationAllowed, callback presence, item kind), then either opens a dialog and calls
 * refreshAll() on success or forwards full paths to one of the pane's request callbacks. When
 * target is set, delete, properties and slideshow go through it instead of the plain list.
 * Lightbox and slideshow opening await work, so the lightboxOpening and slideshowOpening flags
 * block a second open while one is pending, and finally blocks always clear them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public sealed partial class FilePane : Border
    {
        #region Context menu

        private sealed partial class MenuActions
        {
            public void CompressPdf_Click(object s, RoutedEventArgs e)
            {
                FileItem[] selected = selection();
                // The && chain stops at the first failed check, so no dialog opens unless the
                // selection is non-empty, every item is supported and the pane allows file
                // operations. One item uses Show with its path; several use ShowBatch with the
                // current folder. The list is refreshed only when the dialog returns true.
                if (selected.Length > 0 && selected.All(PdfCompressionDialog.Supports) && pane.FileOperationAllowed && (selected.Length == 1 ? PdfCompressionDialog.Show(owner(), selected[0].FullPath) : PdfCompressionDialog.ShowBatch(owner(), selected.Select(item => item.FullPath).ToArray(), pane.CurrentPath)))
                {
                    refreshAll();
                }
            }

            public void CompressVideo_Click(object s, RoutedEventArgs e)
            {
                FileItem[] selected = selection();
                // Unlike the PDF case, even a single file goes through the array overload, along
                // with the current folder and the settings store.
                if (selected.Length > 0 && selected.All(VideoCompressionDialog.Supports) && pane.FileOperationAllowed && VideoCompressionDialog.Show(owner(), selected.Select(item => item.FullPath).ToArray(), pane.CurrentPath, store))
                {
                    refreshAll();
                }
            }

            /// <summary>
            /// Returns true only when every selected item is already in quick access, and false for
            /// an empty selection.
            /// </summary>
            public bool AllSelectedPinned()
            {
                FileItem[] selected = selection();
                List<string> favorites = store.Read().QuickAccess;
                if (selected.Length != 0)
                {
                    // Both sides go through CopyEngine.Normalize and are compared
                    // case-insensitively, so paths that differ only in letter case count as the
                    // same. If two of three selected files are pinned, the result is false.
                    return selected.All(f => favorites.Any(p => string.Equals(CopyEngine.Normalize(p), CopyEngine.Normalize(f.FullPath), StringComparison.OrdinalIgnoreCase)));
                }
                return false;
            }

            public void TogglePin_Click(object s, RoutedEventArgs e)
            {
                // Unpin is chosen only when an unpin callback exists and allPinned() reports the
                // whole selection pinned. A mixed selection therefore calls pin for every item,
                // including those already pinned. If the chosen callback is null, nothing happens.
                Action<string> action = unpin != null && allPinned() ? unpin : pin;
                if (action != null)
                {
                    foreach (FileItem fileItem in selection())
                    {
                        action(fileItem.FullPath);
                    }
                }
            }

            /// <summary>
            /// Gives the focused item only when exactly one item is selected; with zero or several
            /// selected it returns null.
            /// </summary>
            public FileItem SingleFocused()
            {
                if (selection().Length != 1)
                {
                    return null;
                }

                return focused();
            }

            public void ExtensionColor_Click(object s, RoutedEventArgs e)
            {
                FileItem[] selected = selection();
                // Needs exactly one selected item that the pane accepts for colour editing. The
                // request carries that item's extension.
                if (selected.Length == 1 && pane.CanEditExtensionColor(selected[0]))
                {
                    pane.ExtensionColorRequested(FilePane.ExtensionOf(selected[0]));
                }
            }

            public void Properties_Click(object s, RoutedEventArgs e)
            {
                // Audio playback is stopped before the modal dialog opens.
                if (pane.StopAudio != null)
                {
                    pane.StopAudio();
                }

                FileItem[] selected = selection();
                if (selected.Length != 1)
                {
                    pane.status("Sélectionnez un seul élément pour ouvrir ses propriétés.");
                    return;
                }

                // The callback receives the saved path as next. selected[0] was captured before
                // the dialog, so it still holds the old path when the two are compared.
                PropertiesDialog.Show(owner(), selected[0].FullPath, store, next =>
                {
                    refreshAll();
                    // A changed path on a folder means it was renamed, so renamedFolder is told
                    // the old and new paths.
                    if (selected[0].IsDirectory && selected[0].FullPath != next && renamedFolder != null)
                    {
                        renamedFolder(selected[0].FullPath, next);
                    }

                    pane.status("Propriétés enregistrées : " + next);
                    if (target != null)
                    {
                        target.PropertiesChanged();
                    }
                });
            }

            public void Delete_Click(object s, RoutedEventArgs e)
            {
                // When target is set, it owns the removal; otherwise the pane's selected paths go
                // to DeleteRequested. The flag is false here and true in the permanent variant.
                if (target != null)
                {
                    target.Remove(false);
                }
                else if (pane.DeleteRequested != null)
                {
                    pane.DeleteRequested(pane.SelectedPaths(), false);
                }
            }

            public void DeletePermanently_Click(object s, RoutedEventArgs e)
            {
                if (target != null)
                {
                    target.Remove(true);
                }
                else if (pane.DeleteRequested != null)
                {
                    pane.DeleteRequested(pane.SelectedPaths(), true);
                }
            }

            public void Files_KeyDown(object s, KeyEventArgs e)
            {
                // Delete is ignored if any selected item is a network share. Holding Shift sets
                // the permanent flag. This path always uses SelectedPaths and never target.
                if (e.Key == Key.Delete && pane.DeleteRequested != null && selection().All(f => !f.IsNetworkShare))
                {
                    pane.DeleteRequested(pane.SelectedPaths(), (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                    e.Handled = true;
                }
                else if (e.Key == Key.System && e.SystemKey == Key.Return && pane.Files.SelectedItems.Count == 1)
                {
                    properties.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    e.Handled = true;
                }
            }

            public async Task ShowLightboxAsync(FileItem item)
            {
                // Re-entrancy guard: a second call while one is pending returns at once.
                if (lightboxOpening)
                {
                    return;
                }

                lightboxOpening = true;
                try
                {
                    try
                    {
                        LightboxKind kind = FileLightbox.Kind(item);
                        if (kind == LightboxKind.None)
                        {
                            return;
                        }

                        // Items classed as text are checked asynchronously, and the preview is
                        // dropped if the content does not pass IsTextAsync.
                        if (kind == LightboxKind.Text && !await FileLightbox.IsTextAsync(item.FullPath))
                        {
                            return;
                        }

                        // The window is fetched only after the await, so a window closed or not
                        // yet loaded in the meantime is skipped silently.
                        Window window = owner();
                        if (window == null || !window.IsLoaded)
                        {
                            return;
                        }

                        if (pane.StopAudio != null)
                        {
                            pane.StopAudio();
                        }

                        await FileLightbox.ShowAsync(window, item);
                    }
                    catch (Exception ex)
                    {
                        // Any failure while classifying or showing the preview becomes a status
                        // message instead of leaving an async handler.
                        pane.status(BackupUi.T("Aperçu impossible · ", "Preview unavailable · ") + ex.Message);
                    }
                }
                finally
                {
                    lightboxOpening = false;
                }
            }

            public async void Preview_Click(object s, RoutedEventArgs e)
            {
                FileItem[] selected = selection();
                if (selected.Length == 1)
                {
                    await showLightbox(selected[0]);
                }
            }

            public async void Files_SpaceKeyDown(object s, KeyEventArgs e)
            {
                // Space is left alone when a modifier is held, or when it comes from a text box or
                // a button, so typing and button activation still work.
                if (e.Key != Key.Space || Keyboard.Modifiers != ModifierKeys.None || e.OriginalSource is TextBoxBase || e.OriginalSource is ButtonBase)
                {
                    return;
                }

                FileItem[] selected = selection();
                if (selected.Length != 1 || FileLightbox.Kind(selected[0]) == LightboxKind.None)
                {
                    return;
                }

                // The key is marked handled before the repeat check, so a held Space is swallowed
                // but only its first press opens the lightbox.
                e.Handled = true;
                if (e.IsRepeat)
                {
                    return;
                }

                await showLightbox(selected[0]);
            }

            public async void Slideshow_Click(object s, RoutedEventArgs e)
            {
                // Refuses to start while a slideshow is already being opened, while the pane is
                // scanning a slideshow folder, or when no one handles SlideshowRequested.
                if (slideshowOpening || pane.scanningSlideshowFolder || pane.SlideshowRequested == null)
                {
                    return;
                }

                slideshowOpening = true;
                // scanned records whether a folder scan ran, so errors and empty results also go
                // to the scan display.
                bool scanned = false;
                try
                {
                    try
                    {
                        // Falls back from the focused item to the first selected one; start can be
                        // null.
                        FileItem start = focused() ?? selection().FirstOrDefault();
                        string[] paths;
                        string slideshowFolder = null;
                        bool showPlaques = false;
                        if (start != null && start.IsDirectory)
                        {
                            bool plaquesAvailable = pane.FolderSlideshowRequested != null;
                            bool savedPlaques = plaquesAvailable && store.Read().SlideshowShowDirectoryPlaques;
                            bool scanOption;
                            bool? subfolders = FilePane.AskSlideshowSubfolders(owner(), plaquesAvailable, savedPlaques, out showPlaques, out scanOption);
                            // A null answer means the subfolder question was cancelled.
                            if (!subfolders.HasValue)
                            {
                                return;
                            }

                            // The plaque choice is saved only when it differs from the stored one.
                            // A failed save is reported but the slideshow still starts.
                            if (plaquesAvailable && showPlaques != savedPlaques)
                            {
                                try
                                {
                                    store.UpdateSession(p => p.SlideshowShowDirectoryPlaques = showPlaques);
                                }
                                catch (Exception saveError)
                                {
                                    pane.status(L10n.T("Réglages du diaporama non enregistrés : ") + saveError.Message);
                                }
                            }

                            slideshowFolder = start.FullPath;
                            scanned = true;
                            paths = await pane.ScanSlideshowFolder(start.FullPath, subfolders.Value, null, scanOption);
                        }
                        else if (target != null)
                        {
                            scanned = true;
                            // Scans the parent folder without subfolders, passing the start file's
                            // path as the third argument.
                            paths = await pane.ScanSlideshowFolder(start.ParentPath, false, start.FullPath, false);
                        }
                        else
                        {
                            // Without target and with no folder chosen, the sequence is built from
                            // the items already listed, starting at start when there is one.
                            paths = SlideshowView.Sequence(pane.Files.Items.Cast<FileItem>(), start == null ? null : start.FullPath);
                        }

                        if (paths.Length == 0)
                        {
                            string message = BackupUi.T("Aucune image trouvée dans le périmètre choisi.", "No images found in the selected scope.");
                            if (scanned)
                            {
                                // Only an actual scan updates the scan display; the status line
                                // always gets the message.
                                pane.ShowSlideshowScan(message, false);
                            }

                            pane.status(message);
                            return;
                        }

                        Window window = owner();
                        if (window != null && window.IsLoaded)
                        {
                            usePane(() =>
                            {
                                // A folder-based slideshow with plaques is requested only when it
                                // started from a directory and a handler exists; otherwise the
                                // flat path list is sent.
                                if (slideshowFolder != null && pane.FolderSlideshowRequested != null)
                                {
                                    pane.FolderSlideshowRequested(paths, slideshowFolder, showPlaques);
                                }
                                else
                                {
                                    pane.SlideshowRequested(paths);
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // GetBaseException unwraps nested exceptions so the message shown is the
                        // innermost cause.
                        string str = BackupUi.T("Diaporama impossible · ", "Unable to start slideshow · ") + ex.GetBaseException().Message;
                        if (scanned)
                        {
                            pane.ShowSlideshowScan(str, false);
                        }

                        pane.status(str);
                    }
                }
                finally
                {
                    slideshowOpening = false;
                }
            }

            public async void Duplicate_Click(object s, RoutedEventArgs e)
            {
                FileItem[] selected = selection();
                // Nothing happens without a handler, when file operations are blocked, or when
                // nothing is selected.
                if (pane.DuplicateRequested == null || !pane.FileOperationAllowed || selected.Length <= 0)
                {
                    return;
                }

                // Every selected path is duplicated into the parent folder of the first selected
                // item.
                await pane.DuplicateRequested(selected.Select(item => item.FullPath).ToArray(), selected[0].ParentPath);
            }
        }
        #endregion
    }
}
