/*
 * Manages quick-access shortcut groups through context-menu commands, a "move to group" submenu
 * and drag-and-drop reordering. Every change is written to the preferences store and then the
 * places list is rebuilt. Each section banner gets a one-item checkable context menu that mirrors,
 * and forwards clicks to, a View menu option, and ApplyViewOptions pushes the stored view
 * preferences into visibility, check marks and header colours. CreateArchiveAsync asks for
 * compression and confirmations, then builds a quick or protected archive on a worker thread
 * behind a cancellable progress dialog. The remaining members are small handlers that forward to
 * panes, telemetry, dialogs or the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Clipboard = System.Windows.Clipboard;

namespace ExplorateurPlus
{
    public sealed partial class ExplorerController
    {
        /// <summary>
        /// Builds the three commands of a group's context menu. The lambdas capture the group as it
        /// was when the menu was built, but the colour and delete writes match on group.Id inside
        /// the stored preferences, so they act on the current saved state.
        /// </summary>
        void AddQuickAccessGroupCommands(ItemsControl menu, QuickAccessGroup group) {
            menu.Items.Add(QuickAccessCommand("Modifier le groupe…", "Edit group…", delegate {
                RenameQuickAccessGroup(group);
            }));
            menu.Items.Add(QuickAccessCommand("Changer la couleur…", "Change colour…", delegate {
                // Only the group's colour is carried in the TabAppearance handed to the dialog. A
                // null result means the dialog was cancelled, and nothing is written.
                var chosen = AppearanceDialogs.ChooseColor(window, new TabAppearance { Color = group.Color }, true);
                if (chosen != null) {
                    UpdateQuickAccess(delegate(Preferences p) {
                        // The lookup can fail if the group was deleted in the meantime; the new
                        // colour is then dropped without any message.
                        var target = p.FindQuickAccessGroup(group.Id);
                        if (target != null) target.Color = chosen.Color;
                    });
                }
            }));
            menu.Items.Add(QuickAccessCommand("Supprimer le groupe…", "Delete group…", delegate {
                string question = BackupUi.T("Supprimer le groupe « {0} » ? Ses raccourcis reviendront dans la liste principale.",
                    "Delete the group “{0}”? Its shortcuts will return to the main list.");
                // The default result is No, so pressing Enter does not delete the group. The group
                // name fills the {0} placeholder of the question.
                if (MessageBox.Show(window, string.Format(question, group.Name),
                    BackupUi.T("Accès rapide", "Quick access"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) {
                    UpdateQuickAccess(delegate(Preferences p) {
                        // This delegate removes only the group entry whose Id matches; it does not
                        // touch the QuickAccess path list itself.
                        p.QuickAccessGroups.RemoveAll(delegate(QuickAccessGroup entry) { return entry.Id == group.Id; });
                    });
                }
            }));
        }

        /// <summary>
        /// Serves both creation (group is null) and renaming. For creation an empty initial name is
        /// shown and a null id is passed to NameQuickAccessGroup.
        /// </summary>
        void RenameQuickAccessGroup(QuickAccessGroup group) {
            string title = group == null ? BackupUi.T("Créer un groupe", "Create group")
                : BackupUi.T("Modifier le groupe", "Edit group");
            string name = BackupUi.Prompt(window, title, group == null ? "" : group.Name, null);
            // Only null counts as cancellation; an empty string returned by the prompt is passed
            // on as the name.
            if (name == null) return;
            UpdateQuickAccess(delegate(Preferences p) { p.NameQuickAccessGroup(group == null ? null : group.Id, name); });
        }

        // Les modifications des groupes passent directement par Preferences,
        // hors de l’EditHistory.
        void UpdateQuickAccess(Action<Preferences> update) {
            // BuildPlaces runs only if the store write succeeded. On failure the innermost
            // exception message is shown as a warning, and the places list is left as it was.
            try {
                store.Update(update);
                BuildPlaces();
            } catch (Exception ex) {
                MessageBox.Show(window, ex.GetBaseException().Message, BackupUi.T("Accès rapide", "Quick access"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The submenu is omitted entirely when no groups exist. Otherwise "No group" (null id)
        /// comes first, followed by each group in its stored order.
        /// </summary>
        void AddQuickAccessMoveMenu(ContextMenu menu, string path, Preferences settings) {
            if (settings.QuickAccessGroups.Count == 0) return;
            var current = settings.QuickAccessGroupFor(path);
            var move = new MenuItem { Header = BackupUi.T("Déplacer vers un groupe", "Move to a group") };
            Action<string, string> add = delegate(string groupId, string name) {
                var item = new MenuItem { Header = name };
                // Un groupe déjà actif reste visible, mais l’action devient
                // inopérante au lieu de déclencher une écriture inutile.
                item.IsEnabled = !string.Equals(current == null ? null : current.Id, groupId,
                    StringComparison.OrdinalIgnoreCase);
                // No anchor is passed, so the order of the shortcuts is kept and only the group
                // assignment changes.
                item.Click += delegate { MoveQuickAccess(path, groupId, null, false); };
                move.Items.Add(item);
            };
            add(null, BackupUi.T("Sans groupe", "No group"));
            foreach (var group in settings.QuickAccessGroups) add(group.Id, group.Name);
            menu.Items.Add(move);
        }

        /// <summary>
        /// Makes an element a drop target for dragged shortcuts. groupId is the destination group
        /// (null for ungrouped), and anchor is the shortcut the element represents, if any.
        /// </summary>
        void EnableQuickAccessDrop(FrameworkElement target, string groupId, string anchor = null) {
            target.AllowDrop = true;
            target.DragOver += delegate(object s, DragEventArgs e) {
                // Drags in other formats are left unhandled, so other handlers still see them.
                if (!e.Data.GetDataPresent(QuickAccessDragFormat)) return;
                // While an operation is busy, the cursor shows a refused drop, but the event is
                // still marked handled.
                e.Effects = busy ? DragDropEffects.None : DragDropEffects.Move;
                e.Handled = true;
            };
            target.Drop += delegate(object s, DragEventArgs e) {
                if (busy || !e.Data.GetDataPresent(QuickAccessDragFormat)) return;
                e.Handled = true;
                // Dropping on the lower half inserts after the anchor. For example, with a
                // 40-pixel-high target, Y = 25 is greater than 20, so the item goes after; Y = 20
                // goes before.
                bool afterAnchor = e.GetPosition(target).Y > target.ActualHeight / 2;
                // If the payload is not a string, 'as' yields null. MoveQuickAccess then finds no
                // matching path and returns.
                MoveQuickAccess(e.Data.GetData(QuickAccessDragFormat) as string, groupId, anchor, afterAnchor);
            };
        }

        /// <summary>
        /// Moves one shortcut to a new position and/or a new group as a single undoable step. All
        /// path comparisons ignore case.
        /// </summary>
        void MoveQuickAccess(string path, string groupId, string anchor, bool afterAnchor) {
            // Dropping a shortcut onto itself does nothing, as does any move while busy.
            if (busy || string.Equals(path, anchor, StringComparison.OrdinalIgnoreCase)) return;
            try {
                var current = store.Read();
                var comparer = StringComparer.OrdinalIgnoreCase;
                var order = current.QuickAccess;
                int source = order.FindIndex(delegate(string p) { return comparer.Equals(p, path); });
                // Stops if the dragged path is not a saved shortcut, or if the destination group
                // no longer exists.
                if (source < 0 || (groupId != null && current.FindQuickAccessGroup(groupId) == null)) return;
                var previousGroup = current.QuickAccessGroupFor(path);
                string previousId = previousGroup == null ? null : previousGroup.Id;
                // Without an anchor only the group can change, so a move into the group the
                // shortcut already belongs to is ignored.
                if (anchor == null && previousId == groupId) return;
                var nextOrder = new List<string>(order);
                if (anchor != null) {
                    // The item is removed first so that the anchor index is computed on the
                    // shortened list. Example: [A,B,C,D], drop A after C: removing A gives
                    // [B,C,D], C is at index 1, and inserting at 2 gives [B,C,A,D].
                    nextOrder.RemoveAt(source);
                    int target = nextOrder.FindIndex(delegate(string p) { return comparer.Equals(p, anchor); });
                    // If the anchor is no longer among the shortcuts, the move is abandoned.
                    if (target < 0) return;
                    nextOrder.Insert(target + (afterAnchor ? 1 : 0), order[source]);
                }
                // When neither the order nor the group changed, no history entry is recorded.
                if (nextOrder.SequenceEqual(order, comparer) && previousId == groupId) return;
                // Shared by redo and undo: writes the whole order and the group assignment in a
                // single store update, then rebuilds the places list.
                Action<List<string>, string> apply = delegate(List<string> paths, string id) {
                    store.Update(delegate(Preferences p) {
                        p.QuickAccess = new List<string>(paths);
                        // order[source] is the path spelled as stored, so a dragged string that
                        // differs only in casing still assigns the stored entry.
                        p.AssignQuickAccessGroup(order[source], id);
                    });
                    BuildPlaces();
                };
                // The forward delegate applies the new order and group; the backward one restores
                // the previous order and previousId.
                editHistory.Execute("l’ordre de l’accès rapide", delegate {
                    apply(nextOrder, groupId);
                }, delegate { apply(order, previousId); });
            } catch (Exception ex) {
                // Move failures are reported in the status bar rather than in a dialog.
                Status(BackupUi.T("Déplacement du raccourci impossible. ", "Unable to move the shortcut. ") + ex.Message);
            }
        }

        /// <summary>
        /// Each banner is linked by name to the View menu item whose option it mirrors.
        /// </summary>
        void ConfigureSectionContextMenus() {
            // Les menus Partitions et Rapport technique sont reliés au bandeau
            // des lecteurs, avec son option d’affichage.
            BindSectionContextMenu(driveCards, "ShowDrivesMenu");
            BindSectionContextMenu(Find<Border>("BrandHeader"), "ShowCommandBarMenu");
            BindSectionContextMenu(Find<Border>("CopyBar"), "ShowCopyBarMenu");
        }

        /// <summary>
        /// Walks up from the clicked element toward the section. It returns true only if it reaches
        /// the section without passing through an interactive control or the element named
        /// BrandLogo. If the walk reaches the root without finding the section (or target is null),
        /// the result is false.
        /// </summary>
        internal static bool IsSectionBackground(DependencyObject target, FrameworkElement section) {
            while (target != null && target != section) {
                var element = target as FrameworkElement;
                // Un bouton ou un élément interactif doit conserver son propre
                // menu contextuel, même s’il se trouve dans la section.
                if (target is ButtonBase || target is MenuItem || target is TextBoxBase ||
                    target is Selector || target is ScrollBar || target is Thumb || target is Slider ||
                    target is Hyperlink || (element != null && element.Name == "BrandLogo"))
                    return false;
                var content = target as FrameworkContentElement;
                // Content elements such as text runs are not Visuals, so their Parent is used.
                // Visuals climb the visual tree, and anything else falls back to the logical tree.
                target = content != null ? content.Parent : target is Visual ? VisualTreeHelper.GetParent(target)
                    : LogicalTreeHelper.GetParent(target);
            }
            return target == section;
        }

        // Chaque bandeau possède un menu unique : sa case reflète la case
        // correspondante du menu Vue.
        void BindSectionContextMenu(FrameworkElement section, string viewOption) {
            // The Vue menu item must exist, because its header and check state are copied on
            // every opening.
            var source = Find<MenuItem>(viewOption);
            // The first item of the banner menu is a checkable copy of the View option.
            var item = new MenuItem { IsCheckable = true };
            var menu = new ContextMenu();
            menu.Items.Add(item);
            section.ContextMenu = menu;
            // Copies the source item's header and check state, so the banner menu reflects
            // language changes and toggles made from the View menu.
            Action refresh = delegate {
                item.Header = source.Header;
                item.IsChecked = source.IsChecked;
            };
            refresh();
            section.ContextMenuOpening += delegate(object s, ContextMenuEventArgs e) {
                var origin = e.OriginalSource as DependencyObject;
                // Un élément doté de son propre menu contextuel le conserve.
                for (var node = origin; node != null && node != section; ) {
                    // An element between the click origin and the section that owns a ContextMenu
                    // keeps the event unhandled, so that menu opens instead of the banner's.
                    var element = node as FrameworkElement;
                    if (element != null && element.ContextMenu != null) return;
                    var content = node as FrameworkContentElement;
                    node = content != null ? content.Parent : node is Visual ? VisualTreeHelper.GetParent(node)
                        : LogicalTreeHelper.GetParent(node);
                }
                // A right-click on an interactive control without its own menu is marked handled,
                // which suppresses the banner menu there.
                if (!IsSectionBackground(origin, section)) { e.Handled = true; return; }
                refresh();
            };
            // Only the drives banner gets the two extra items for partitions and the technical
            // report.
            if (viewOption == "ShowDrivesMenu") {
                var partitions = new MenuItem();
                menu.Items.Add(partitions);
                menu.Opened += delegate {
                    // The headers are resolved through BackupUi.T each time the menu opens, not
                    // once at bind time.
                    partitions.Header = BackupUi.T("Afficher les partitions…", "Show partitions…");
                };
                partitions.Click += delegate { DiskLayoutDialog.Show(Window.GetWindow(section), store); };
                var technicalReport = new MenuItem();
                menu.Items.Add(technicalReport);
                menu.Opened += delegate {
                    technicalReport.Header = BackupUi.T("Rapport technique…", "Technical report…");
                };
                technicalReport.Click += delegate { DiskTechnicalReportDialog.Show(Window.GetWindow(section)); };
            }
            // The mirrored item is refreshed again on open, in addition to the refresh done in
            // ContextMenuOpening.
            menu.Opened += delegate { refresh(); };
            item.Click += delegate {
                // The source's check state is set before its Click is raised because
                // BindViewOption reads menu.IsChecked as the requested value. Raising ClickEvent
                // directly does not toggle a checkable MenuItem by itself.
                source.IsChecked = item.IsChecked;
                // Réutilise l’écriture et la validation existantes sans les dupliquer.
                source.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, source));
                // If the write failed, ApplyViewOptions has reset the source's check from the
                // store; this refresh copies that back onto the banner item.
                refresh();
            };
        }


        /// <summary>
        /// Pushes every stored view preference into the interface. It runs after each option change
        /// and again after a failed write, to resynchronise the UI.
        /// </summary>
        void ApplyViewOptions(Preferences settings) {
            // La barre de commandes et le bloc système peuvent être masqués
            // indépendamment : le bandeau ne subsiste que tant que l’un des deux est affiché.
            Find<StackPanel>("SystemBlockHost").Visibility = settings.ShowSystemBlock ? Visibility.Visible : Visibility.Collapsed;
            var commandHost = Find<Border>("CommandBarHost");
            // Example: command bar off and system block on leaves the host visible, right-aligned
            // and without the separator, so only the system block shows.
            commandHost.Visibility = settings.ShowCommandBar || settings.ShowSystemBlock ? Visibility.Visible : Visibility.Collapsed;
            commandHost.HorizontalAlignment = settings.ShowCommandBar ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
            Find<FrameworkElement>("SystemBlockSeparator").Visibility = settings.ShowCommandBar && settings.ShowSystemBlock
                ? Visibility.Visible : Visibility.Collapsed;
            Find<WrapPanel>("CommandBar").Visibility = settings.ShowCommandBar ? Visibility.Visible : Visibility.Collapsed;
            Find<Border>("CopyBar").Visibility = settings.ShowCopyBar ? Visibility.Visible : Visibility.Collapsed;
            // The check marks are always set from the stored values, so a menu click whose write
            // failed is reverted visually.
            Find<MenuItem>("TooltipsMenu").IsChecked = settings.TooltipsEnabled;
            Find<MenuItem>("GlowCursorMenu").IsChecked = settings.CursorGlow;
            Find<MenuItem>("ShowCommandBarMenu").IsChecked = settings.ShowCommandBar;
            Find<MenuItem>("ShowSystemBlockMenu").IsChecked = settings.ShowSystemBlock;
            Find<MenuItem>("ShowCopyBarMenu").IsChecked = settings.ShowCopyBar;
            UiSettings.Apply(settings);
            GlowCursor.SetEnabled(settings.CursorGlow);
            // Le choix retenu s’applique à toutes les ouvertures d’images.
            ImageViewer.UseWindowsViewer = settings.WindowsImageViewer;
            // Applique la couleur d’entête demandée par l’utilisateur.
            ApplyHeaderColor(settings);
            // La surveillance des tailles de dossiers n’est relancée que lorsque
            // la période change.
            if (FolderSizes.RefreshSeconds != settings.FolderSizeRefreshSeconds) {
                // Every pane on both sides then recomputes its folder-size watch with the new
                // period.
                FolderSizes.RefreshSeconds = settings.FolderSizeRefreshSeconds;
                foreach (var pane in left.All.Concat(right.All)) pane.UpdateFolderSizeWatch();
            }
            // Count badges are refreshed in all panes only when the option is actually toggled.
            if (FolderFileCounts.Enabled != settings.ShowFolderCountBadges) {
                FolderFileCounts.Enabled = settings.ShowFolderCountBadges;
                foreach (var pane in left.All.Concat(right.All)) pane.RefreshCountBadges();
            }
        }

        // Application de la couleur d’entête.
        // • Une couleur vide ou invalide retombe sur le bleu marine d’origine.
        // • La fenêtre entière ne change que sur demande explicite : sinon elle
        //   reprend le pinceau AppBg du thème actif.
        // • Le texte de l’entête prend une couleur lisible sur la couleur choisie.
        void ApplyHeaderColor(Preferences settings) {
            string hex = CustomThemeOptions.IsHex(settings.HeaderColor) ? settings.HeaderColor : DefaultHeaderColor;
            // A colour equal to the default, ignoring case, counts as not custom: the text stays
            // white and the whole-window option is ignored.
            bool custom = !string.Equals(hex, DefaultHeaderColor, StringComparison.OrdinalIgnoreCase);
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so the same instance can be shared by the
            // header, window, status bar and sidebar.
            brush.Freeze();
            var text = custom ? ContrastColors.ReadableText(brush, Brushes.White) : (Brush)Brushes.White;
            Find<Border>("BrandHeader").Background = brush;
            Find<TextBlock>("BrandName").Foreground = text;
            foreach (var menu in new[] { "EditMenu", "ViewMenu", "ToolsMenu", "HelpMenu" })
                Find<MenuItem>(menu).Foreground = text;
            bool wholeWindow = custom && settings.HeaderColorWholeWindow;
            // SetResourceReference replaces any earlier local brush with a dynamic link, so the
            // window follows later theme changes.
            if (wholeWindow) window.Background = brush;
            else window.SetResourceReference(Control.BackgroundProperty, "AppBg");
            // La barre d’état ne suit la couleur que lorsque toute la fenêtre est
            // recolorée ; sinon elle reprend les pinceaux du thème.
            var statusBar = Find<Border>("StatusSurface");
            var statusLabel = Find<TextBlock>("StatusLabel");
            if (wholeWindow) {
                statusBar.Background = brush;
                statusLabel.Foreground = ContrastColors.ReadableText(brush, null);
            } else {
                statusBar.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
                statusLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            }
            // La barre latérale n’est recolorée que si la couleur s’accorde avec
            // la luminosité du thème actif.
            bool lightText = ContrastColors.ReadableText(brush, null) == Brushes.White;
            var sidebar = Find<Border>("SidebarSurface");
            if (wholeWindow && lightText == ThemeManager.IsDark) {
                sidebar.Background = brush;
            } else {
                sidebar.SetResourceReference(Border.BackgroundProperty, "SidebarBrush");
            }
        }

        /// <summary>
        /// Binds the five View menu toggles; each description names the option in the edit history
        /// entry.
        /// </summary>
        void ConfigureViewOptions() {
            BindViewOption("TooltipsMenu", delegate(Preferences p) { return p.TooltipsEnabled; },
                delegate(Preferences p, bool v) { p.TooltipsEnabled = v; }, "les bulles d’aide");
            BindViewOption("GlowCursorMenu", delegate(Preferences p) { return p.CursorGlow; },
                delegate(Preferences p, bool v) { p.CursorGlow = v; }, "le curseur Glow");
            BindViewOption("ShowCommandBarMenu", delegate(Preferences p) { return p.ShowCommandBar; },
                delegate(Preferences p, bool v) { p.ShowCommandBar = v; }, "la barre de commandes");
            BindViewOption("ShowSystemBlockMenu", delegate(Preferences p) { return p.ShowSystemBlock; },
                delegate(Preferences p, bool v) { p.ShowSystemBlock = v; }, "le bloc système");
            BindViewOption("ShowCopyBarMenu", delegate(Preferences p) { return p.ShowCopyBar; },
                delegate(Preferences p, bool v) { p.ShowCopyBar = v; }, "la barre de copie");
        }

        /// <summary>
        /// On click, the item's IsChecked at that moment is taken as the requested value. That
        /// value and the previously stored one are then registered as a redo/undo pair.
        /// </summary>
        void BindViewOption(string name, Func<Preferences, bool> read, Action<Preferences, bool> write, string description) {
            var menu = Find<MenuItem>(name);
            menu.Click += delegate {
                // Annuler rétablit la valeur avant le choix ; répéter rétablit le
                // choix.
                bool requested = menu.IsChecked;
                // The previous value is read from the store rather than from the menu, so undo
                // restores what was actually saved.
                bool before = read(store.Read());
                Action<bool> apply = delegate(bool value) {
                    store.Update(delegate(Preferences p) { write(p, value); });
                    // The store is re-read after writing so the interface matches what was
                    // persisted.
                    ApplyViewOptions(store.Read());
                };
                try {
                    editHistory.Execute(description, delegate { apply(requested); }, delegate { apply(before); });
                } catch (Exception ex) {
                    // Après une erreur d’écriture, l’interface se réaligne sur
                    // les préférences enregistrées.
                    ApplyViewOptions(store.Read());
                    Status(L10n.T("Affichage non enregistré : ") + ex.Message);
                }
            };
        }

        /// <summary>
        /// Collects the selected paths and a destination, asks for compression and confirmations,
        /// then builds a quick or protected archive on the thread pool while a progress dialog
        /// shows its progress and allows cancellation.
        /// </summary>
        internal async Task CreateArchiveAsync(FilePane pane, bool quick) {
            var selectedPaths = pane.Selected.Select(delegate(FileItem file) { return file.FullPath; }).ToList();
            string selected = pane.CurrentPath;
            string destination = FileOperations.ArchiveDestination(selectedPaths, selected);
            // A null destination ends the operation before any dialog is shown.
            if (destination == null) return;
            var options = CopyPasteOptions.Fast;
            var videoProtection = CopyPasteOptions.VideoProtection;
            bool renderVideos = SlideshowVideo.ShouldRender(selectedPaths, false);
            ArchiveCompression compression = ArchiveCompression.RecommendedFor(selectedPaths,
                store.Read().ArchiveCompressionLevel);
            try {
                // A null compression choice aborts the operation. Quick mode skips the volume
                // confirmation.
                compression = ArchiveCompression.Choose(window, selectedPaths, store.Read().ArchiveCompressionLevel);
                if (compression == null) return;
                if (!quick && !ArchiveVolumes.Confirm(window, selectedPaths, destination)) return;
                // Declining the video settings is turned into a TimeoutException, which is shown
                // in a message box like an ExternalException. Both cases return before the
                // progress dialog opens.
                if (!SlideshowVideo.AskBeforeLaunchIfNeeded(window, selectedPaths, destination))
                    throw new TimeoutException(L10n.T("Fenêtre de paramétrage des vidéos annulée."));
            } catch (TimeoutException ex) {
                MessageBox.Show(window, ex.Message, "Browser++");
                return;
            } catch (ExternalException ex) {
                MessageBox.Show(window, ex.Message, "Browser++");
                return;
            }
            var dialog = new ProgressDialog(window, quick
                ? L10n.T("Archivage rapide")
                : L10n.T("Archivage protégé")) {
                StatusText = quick
                    ? L10n.T("Préparation de l’archivage rapide…")
                    : L10n.T("Analyse, expansion et empreinte locale MD5 puis SHA-512…")
            };
            using (var cancellation = new CancellationTokenSource()) {
                // Cancelling the dialog signals the token passed to the archive routines.
                dialog.Cancel += delegate { cancellation.Cancel(); };
                // Progress<T> is created on the UI thread, so its callbacks run there and may
                // update the dialog directly.
                var progressHandler = new Progress<CopyProgress>(delegate(CopyProgress value) {
                    dialog.StatusText = value.Source;
                    dialog.SetProgress(value);
                });
                dialog.Show();
                string created = null;
                try {
                    var paths = selectedPaths.ToList();
                    // The archive is built off the UI thread, and its result is passed through
                    // ResolveExistingCollision to obtain the created path.
                    created = await Task.Run(() => ArchiveVolumes.ResolveExistingCollision(destination,
                        quick ? FileOperations.CreateQuickArchive(paths, destination, cancellation.Token,
                            progressHandler, options, compression)
                        : FileOperations.CreateArchive(paths, destination, cancellation.Token,
                            progressHandler, options, renderVideos, videoProtection, compression)));
                    pane.Refresh();
                    dialog.Close();
                    // Clearing lastResult makes the Report button ignore the result of any earlier
                    // operation.
                    lastResult = null;
                    if (BackupBell.Play() == false)
                        cancellation.Token.ThrowIfCancellationRequested();
                    Ui.ReportArchive(window, created, quick
                        ? L10n.T("Archivage rapide")
                        : L10n.T("Archivage protégé"),
                        quick ? L10n.T("ZIP rapide créé.")
                            : L10n.T("Archive protégée créée et vérifiée."));
                } catch (OperationCanceledException) {
                    pane.Refresh();
                    // If the failure happened inside the awaited task, created is still null,
                    // because it is only assigned after the await returns.
                    ArchiveVolumes.Cleanup(created);
                    dialog.Close();
                    Status(L10n.T("Archivage annulé."));
                } catch (Exception ex) {
                    pane.Refresh();
                    ArchiveVolumes.Cleanup(created);
                    dialog.Close();
                    Ui.ReportFailure(window, quick
                        ? L10n.T("Archivage rapide")
                        : L10n.T("Archivage protégé"), ex);
                }
            }
        }
        /// <summary>
        /// Tells every pane on both sides that these paths were removed, with an empty rename list.
        /// </summary>
        void ApplyRemovedPaths(string[] removed) {
            foreach (var pane in left.All.Concat(right.All))
                pane.ApplyKnownChanges(new Tuple<string, string>[0],
                    removed, null, null, true);
        }
        bool PutPathOnClipboard(string path, bool move) {
            // A cut is refused while an operation is busy; a plain copy is always attempted.
            return !(move && busy) && PutClipboard(move, new[] { path });
        }
        void OnClipboardTipRefresh(object s, RoutedEventArgs e) { RefreshClipboardTip(); }
        /// <summary>
        /// Refreshes the three graph hosts. The GPU host also depends on a GPU being available, and
        /// the RAM host shows "RAM : —" when no memory reading exists.
        /// </summary>
        void UpdateSystemMetrics(double? usage, HardwareSnapshot sensors) {
            var interval = systemTelemetry.IntervalSeconds;
            bool gpu = systemTelemetry.GpuAvailable;
            UpdateSystemMetric("CpuGraphHost", systemTelemetry.ShowCpu,
                sensors.Summary(usage, interval, true, false),
                true);
            UpdateSystemMetric("GpuGraphHost", systemTelemetry.ShowGpu,
                sensors.Summary(null, interval, false, true),
                gpu);
            UpdateSystemMetric("RamGraphHost", systemTelemetry.ShowRam,
                systemTelemetry.Memory == null ? "RAM : —" : systemTelemetry.Memory.Summary, true);
        }
        int CpuIntervalSeconds() { return systemTelemetry.IntervalSeconds; }
        string CpuTelemetryDescription() { return systemTelemetry.CpuDescription; }
        int GpuIntervalSeconds() { return systemTelemetry.IntervalSeconds; }
        string GpuTelemetryDescription() { return systemTelemetry.GpuDescription; }
        int RamIntervalSeconds() { return systemTelemetry.IntervalSeconds; }
        string RamTelemetryDescription() { return systemTelemetry.RamDescription; }
        Window OwnerWindow() { return window; }
        /// <summary>
        /// Reads the store on every call and compares the path against each shortcut, ignoring
        /// case.
        /// </summary>
        bool IsQuickAccessPath(string path) { return store.Read().QuickAccess.Any(delegate(string p) { return string.Equals(p, path, StringComparison.OrdinalIgnoreCase); }); }
        void ManageWifiDrives(FreeboxStation device) {
            // Managing network drives is refused while another operation is running.
            if (busy) { Status(L10n.T("Attendez la fin de l’opération avant de gérer les lecteurs réseau.")); return; }
            WifiDriveDialog.Show(window, device, store, new Action(RefreshMountedDrives), new Action<string>(OpenPlace));
        }
        /// <summary>
        /// Builds a lookup from host to drive letters; two hosts differing only in case share one
        /// key.
        /// </summary>
        static ILookup<string, string> ActiveSmbDrivesByHost() {
            // Les lecteurs SMB actifs sont groupés par hôte, sans tenir compte
            // de la casse.
            return SmbDrive.Active().Select(delegate(SmbDrive drive) {
                return new { drive.Host, drive.Letter };
            }).ToLookup(drive => drive.Host, drive => drive.Letter, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Removes null profiles and profiles whose endpoint is not a share root. A null WifiDrives
        /// list is left as is.
        /// </summary>
        static void NormalizePreferences(Preferences p) {
            InitializeQuickAccess(p);
            if (p.WifiDrives != null) {
                p.WifiDrives.RemoveAll(delegate(WifiDriveSettings profile) {
                    return profile == null || !NetworkPath.IsShareRoot(profile.Endpoint);
                });
            }
        }
        void RefreshPanesAndPlaces() { left.Refresh(); right.Refresh(); BuildPlaces(); }
        /// <summary>
        /// Renames and moves are both forwarded to FollowFolderMoves as a single before/after pair.
        /// </summary>
        void OnFolderRenamed(string before, string after) {
            FollowFolderMoves(new[] { Tuple.Create(before, after) });
        }
        void OnFolderMoved(string before, string after) {
            FollowFolderMoves(new[] { Tuple.Create(before, after) });
        }
        void RefreshAllAudioChecks() {
            foreach (var pane in left.All.Concat(right.All))
                if (pane.RefreshAudioChecks != null) pane.RefreshAudioChecks();
        }
        /// <summary>
        /// Playback stops if the closing pane is the one playing audio; both the closing and closed
        /// notifications check this.
        /// </summary>
        void OnPaneClosing(FilePane pane) { if (audioPane == pane) StopMedia(); }
        void OnPaneClosed(FilePane pane) { if (audioPane == pane) StopMedia(); }
        void NavigateActivePane(string path) { if (activePane != null) activePane.Navigate(path, true); }
        void OnDrivesChanged() { DriveHardware.Invalidate(); RefreshDriveLists(); }
        void OnLocalNetworkClick(object s, RoutedEventArgs e) {
            var dialog = new LocalNetworkDialog(window, store, LocalNetwork.Available(),
                store.Read().NetworkLocations.ToArray(), networkSidebar.KnownWifiDevices, OpenPlace);
            dialog.Window.ShowDialog();
        }
        void OnRenderAgentClick(object s, RoutedEventArgs e) {
            try { SlideshowVideo.LaunchRenderAgent(); }
            catch (Exception ex) { MessageBox.Show(window, ex.Message, "Browser++"); }
        }
        void OnCopyClick(object s, RoutedEventArgs e) { Copy(); }
        void OnMoveClick(object s, RoutedEventArgs e) { Move(); }
        /// <summary>
        /// Zoom changes in steps of 10 and resets to 100; any limits are left to SetZoom.
        /// </summary>
        void OnZoomOutClick(object s, RoutedEventArgs e) { if (activePane != null) activePane.SetZoom(activePane.Zoom - 10); }
        void OnZoomInClick(object s, RoutedEventArgs e) { if (activePane != null) activePane.SetZoom(activePane.Zoom + 10); }
        void OnZoomResetClick(object s, RoutedEventArgs e) { if (activePane != null) activePane.SetZoom(100); }
        void OnPasteClick(object s, RoutedEventArgs e) { Paste(); }
        void OnRefreshClick(object s, RoutedEventArgs e) {
            left.Refresh(); right.Refresh(); BuildPlaces();
            // The drive cards are redrawn only while they are shown.
            if (drivesVisible) driveCards.ShowDrives(true);
        }
        void OnNetworkRefreshClick(object s, RoutedEventArgs e) { networkSidebar.Refresh(true); }
        void OnCancelClick(object s, RoutedEventArgs e) { Cancel(); }
        /// <summary>
        /// Does nothing until an operation has stored a result.
        /// </summary>
        void OnReportClick(object s, RoutedEventArgs e) { if (lastResult != null) Ui.ShowReport(window, lastResult); }
        void OnFindDuplicatesClick(object s, RoutedEventArgs e) { TogglePairedVideos(); }
    }
}
