/*
 * Builds the right-click menu of a file pane's list. Each entry gets its own click handler, and
 * every time the menu opens one handler works out which entries are shown, enabled and labelled
 * from the current selection, FileOperationAllowed and the stored clipboard. Local flags shared by
 * several closures (lightboxOpening, slideshowOpening) keep a second lightbox or slideshow from
 * starting while one is still loading. With a null target the method also binds Space and Shift+F2
 * on the list and sets RefreshAudioChecks. The helpers below handle the slideshow dialog and scan
 * strip, extension colours and the loop that asks for a new folder name.
 */
namespace ExplorateurPlus;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using Keys = System.Windows.Input.Key;
using Path = System.IO.Path;

public sealed partial class FilePane : Border
{
    /// <summary>
    /// A null target builds the pane's own menu, which adds Space preview, Shift+F2, title,
    /// comment, new folder and extension colour. A non-null target stamps ModifiedAt on copy and
    /// duplicate, and hands paste to the target's pane. Most handlers call activated(this)
    /// first, so the action applies to this pane.
    /// </summary>
    ContextMenu CreateFileMenu(DuplicateMenuTarget target, Action copy, Action paste, Action move,
        LocalStore store, Action refreshAll, Action<string> pin,
        Action<string, string> renamedFolder, Action<string> unpin)
    {
        // These are lambdas, not snapshots: each call reads the list again, so AddZipMenu and the
        // other consumers see the selection at the moment they run, not when the menu was built.
        Func<FileItem[]> selection = () => Files.SelectedItems.OfType<FileItem>().ToArray();
        Func<FileItem> focused = () => Files.SelectedItem as FileItem;
        Func<Window> owner = () => Window.GetWindow(this);
        // Wraps an action so activated(this) always runs before it; handed to AddZipMenu so its
        // entries act on this pane.
        Action<Action> usePane = action => { activated(this); action(); };
        var menu = new ContextMenu();
        var openItem = new MenuItem { Header = L10n.T("Ouvrir") };
        openItem.Click += (sender, e) => { activated(this); OpenSelected(); };
        menu.Items.Add(openItem);
        var explorerItem = new MenuItem
        {
            Header = BackupUi.T("Ouvrir dans l’explorateur Windows", "Open in Windows Explorer"),
            Icon = CommandIcons.Create("explorer"),
            ToolTip = Ui.HelpTip(BackupUi.T(
                "Un dossier s’ouvre dans l’Explorateur Windows ; pour un fichier, l’Explorateur ouvre son dossier en le sélectionnant.",
                "A folder opens in Windows Explorer; for a file, Explorer opens its folder with the file selected."), 480)
        };
        explorerItem.Click += (sender, e) => { activated(this); OpenSelectedInWindowsExplorer(); };
        menu.Items.Add(explorerItem);
        var lightbox = new MenuItem
        {
            Header = FileLightbox.MenuLabel,
            InputGestureText = target == null ? FileLightbox.ShortcutLabel : null,
            Icon = CommandIcons.Create("eye"),
            Visibility = Visibility.Collapsed
        };
        // Shared by the lightbox Click handler, the Space handler and the Opened handler; true
        // only while FileLightbox.ShowFolder is being awaited.
        bool lightboxOpening = false;
        Func<FileItem, Task> showLightbox = async item =>
        {
            // Re-entry guard: a second click or Space press during loading returns at once. The
            // finally clears the flag even when ShowFolder throws, so the lightbox can be opened
            // again.
            if (lightboxOpening) return;
            lightboxOpening = true;
            try { await FileLightbox.ShowFolder(this, item, status); }
            finally { lightboxOpening = false; }
        };
        lightbox.Click += async (sender, e) =>
        {
            activated(this);
            var item = Files.SelectedItem as FileItem;
            if (item != null) await showLightbox(item);
        };
        // Space is bound to the list only for the pane's own menu; a menu built with a duplicate
        // target gets no key binding here.
        if (target == null)
            Files.PreviewKeyDown += async (sender, e) =>
            {
                // Space opens the lightbox only when no modifier is held and no lightbox is
                // loading. It is ignored when the key comes from a text box or combo box inside
                // the list, so typing a space in an in-place editor still works.
                if (Keyboard.Modifiers != ModifierKeys.None || e.Key != Keys.Space
                    || lightboxOpening || (e.OriginalSource is DependencyObject source
                        && (FindAncestor<TextBoxBase>(source) != null || FindAncestor<ComboBox>(source) != null)))
                {
                    return;
                }
                // Marked handled before the await, so the list does not process this Space press
                // itself.
                e.Handled = true;
                if (Files.SelectedItem is FileItem item) await showLightbox(item);
            };
        menu.Items.Add(lightbox);
        var openWith = new MenuItem { Header = L10n.T("Ouvrir avec…") };
        openWith.Click += (sender, e) => { activated(this); OpenSelectedWith(); };
        menu.Items.Add(openWith);
        var pdfReader = new MenuItem
        {
            Header = PdfBookReader.Caption,
            Icon = CommandIcons.Create("open"),
            Visibility = Visibility.Collapsed
        };
        pdfReader.Click += async (sender, e) =>
        {
            activated(this);
            var item = Files.SelectedItem as FileItem;
            // Only the focused item is passed to the reader, not the rest of the selection.
            if (item != null) await PdfBookReader.Show(this, item, status, () => 0, store, false);
        };
        menu.Items.Add(pdfReader);
        var play = new MenuItem
        {
            Header = L10n.T("Lecture avec Browser++"),
            IsCheckable = true,
            ToolTip = Ui.HelpTip(L10n.T(
                "Lire ce média jusqu’à la fin. Décocher, cliquer sur un autre élément ou appuyer sur Échap pour arrêter. Le survol n’arrête pas la lecture."), 480)
        };
        menu.Items.Add(play);
        var sequence = new MenuItem
        {
            Header = AudioPreview.SequenceCaption(5),
            IsCheckable = true
        };
        // Runs after WPF has already toggled the checkable entry, so IsChecked is the new state.
        // If the clicked entry is now checked and the focused item is audio or video, playback of
        // the folder starts from it in Selection mode. Otherwise, for example when a checked Play
        // is clicked again and becomes unchecked, both checks are cleared and playback stops.
        Action<bool> playFromMenu = async sequencePlayback =>
        {
            activated(this);
            if (Files.SelectedItem is not FileItem media) return;
            var checkedItem = sequencePlayback ? sequence : play;
            if (checkedItem.IsChecked && (media.IsAudio || media.IsVideo))
            {
                await MediaPlayback.PlayFolder(this, media, status,
                    MediaPlaybackMode.Selection, sequencePlayback);
                return;
            }
            play.IsChecked = false;
            sequence.IsChecked = false;
            MediaPlayback.Stop();
        };
        // Both entries share one routine; the argument only decides which entry's check state
        // counts and whether playback runs as a sequence.
        play.Click += async (sender, e) => playFromMenu(false);
        sequence.Click += async (sender, e) => playFromMenu(true);
        menu.Items.Add(sequence);
        var slideshow = new MenuItem
        {
            Header = L10n.T("Lancer le diaporama…"),
            Icon = CommandIcons.Create("slideshow"),
            ToolTip = Ui.HelpTip(L10n.T(
                "Parcourir toutes les images dans l’ordre affiché, à partir de la sélection. Durée et fondu réglables dans le diaporama ; Échap pour quitter."), 480)
        };
        // True while the slideshow is being prepared or shown; blocks a second start from another
        // click.
        var slideshowOpening = false;
        slideshow.Click += async (sender, e) =>
        {
            // A folder goes to the folder slideshow, which asks about its subfolders and scans it.
            if (Files.SelectedItem is FileItem folder && folder.IsDirectory)
            {
                menuActions.Slideshow_Click(sender, e);
                return;
            }
            // A second click during the scan or the show returns without doing anything.
            if (slideshowOpening)
            {
                return;
            }
            slideshowOpening = true;
            try
            {
                // Files are the non-folder items the lightbox accepts, in the order the list shows
                // them. The start is the first of these that is selected, so display order decides
                // the start, not the order of selection.
                var files = Files.Items.OfType<FileItem>()
                    .Where(item => !item.IsDirectory && ShowLightbox.Matches(item)).ToArray();
                var start = files.FirstOrDefault(Files.SelectedItems.Contains);
                // Paths on a network host are refused with a message before any dialog opens or
                // any scan starts.
                if (start != null && NetworkPath.TryHost(start.FullPath, out _))
                {
                    await Dialogs.ShowMessage(L10n.T(
                        "Le diaporama charge les images du dossier en un seul passage ; il ne prend pas encore les partages réseau."),
                        owner: Window.GetWindow(this));
                    return;
                }
                var preferences = store.Read();
                // ShowLightbox.Matches can accept items whose kind is not Image, so a folder with
                // only such items is refused here.
                if (!files.Any(item => ShowLightbox.KindOf(item) == ShowKind.Image))
                {
                    await Dialogs.ShowMessage(L10n.T("Aucune image dans ce dossier."),
                        owner: Window.GetWindow(this));
                    return;
                }
                // Start is null when the selection holds none of the matching files, for example
                // when only a non-matching file is selected.
                if (start == null)
                {
                    await Dialogs.ShowMessage(L10n.T("Sélectionnez d’abord une image."),
                        owner: Window.GetWindow(this));
                    return;
                }
                bool showPlaques, excludeNamesakes;
                // Returns null on Cancel, true for Yes, false for No. The label option is offered
                // only when ExtensionSettingsView is off, and that matches the condition for
                // saving it below.
                var includeSubfolders = AskSlideshowSubfolders(Window.GetWindow(this),
                    !ExtensionSettingsView, preferences.SlideshowShowDirectoryPlaques,
                    out showPlaques, out excludeNamesakes);
                if (includeSubfolders == null)
                {
                    return;
                }
                // The plaque choice is remembered in the preferences, as the folder slideshow does.
                if (!ExtensionSettingsView && showPlaques != preferences.SlideshowShowDirectoryPlaques)
                    store.UpdateSession(p => p.SlideshowShowDirectoryPlaques = showPlaques);
                // The entry stays disabled for the whole scan and show, in addition to the
                // slideshowOpening flag.
                slideshow.IsEnabled = false;
                try
                {
                    ShowSlideshowScan(L10n.T("Préparation du diaporama…"), true);
                    // With subfolders, the current folder is scanned again from disk, starting at
                    // the start file. Without them, the paths of the matching files already listed
                    // are used as they are.
                    var items = includeSubfolders.GetValueOrDefault()
                        ? await ScanSlideshowFolder(CurrentPath, true, start.FullPath, excludeNamesakes)
                        : files.Select(item => item.FullPath).ToArray();
                    var kind = preferences.SlideShowKind;
                    // The scan strip is hidden before the slideshow opens, so it does not stay
                    // visible behind it.
                    ShowSlideshowScan(null, false);
                    // Show returns the kind the user left the slideshow on; the preferences are
                    // written only when it changed.
                    kind = await ShowLightbox.Show(this, start, items, status, kind, showPlaques);
                    if (preferences.SlideShowKind != kind)
                    {
                        store.UpdateSession(p => p.SlideShowKind = kind);
                    }
                }
                finally
                {
                    // Runs on success and on error alike, so the strip is hidden and the entry is
                    // re-enabled.
                    ShowSlideshowScan(null, false);
                    slideshow.IsEnabled = true;
                }
            }
            catch
            {
                // Any exception ends the click quietly after restoring the UI. Each restore sits
                // in its own try, so a failure in one still lets the other run.
                try { slideshow.IsEnabled = true; } catch { }
                try { ShowSlideshowScan(null, false); } catch { }
            }
            finally
            {
                // Cleared on every exit path, including the early returns for network paths,
                // missing images and a cancelled dialog.
                slideshowOpening = false;
            }
        };
        menu.Items.Add(slideshow);
        var artworkDimensions = new MenuItem { Header = BackupUi.T("Dimensions du tableau…", "Artwork dimensions…") };
        artworkDimensions.Click += (sender, e) => { activated(this); SetArtworkDimensions(); };
        menu.Items.Add(artworkDimensions);
        // Play and Sequence appear only for a focused audio or video item. Play is checked only
        // when playback is active in this pane's folder and the playing file is one of the
        // selected non-folder items, with paths compared case-insensitively. Sequence is checked
        // only on top of that, when playback is a sequence in Selection mode. Slideshow appears
        // for a folder or an item that starts one.
        Action updateAudioMenu = () =>
        {
            var selected = Files.SelectedItem as FileItem;
            var mediaSelection = selected != null && (selected.IsAudio || selected.IsVideo);
            play.Visibility = mediaSelection ? Visibility.Visible : Visibility.Collapsed;
            sequence.Visibility = mediaSelection ? Visibility.Visible : Visibility.Collapsed;
            play.IsChecked = MediaPlayback.Active && Files.SelectedItem != null
                && string.Equals(MediaPlayback.ActiveFolder, CurrentPath, StringComparison.OrdinalIgnoreCase)
                && Files.SelectedItems.OfType<FileItem>().Any(item => !item.IsDirectory
                    && string.Equals(item.FullPath, MediaPlayback.ActiveFile,
                        StringComparison.OrdinalIgnoreCase));
            sequence.IsChecked = play.IsChecked && MediaPlayback.Sequence
                && MediaPlayback.Detail == MediaPlaybackMode.Selection;
            slideshow.Visibility = selected != null && (selected.IsDirectory || ShowLightbox.StartsSlideshow(selected))
                ? Visibility.Visible : Visibility.Collapsed;
        };
        // Lets playback changes update the checks while the menu is open; the playback markers in
        // the list are refreshed even when it is closed.
        if (target == null)
            RefreshAudioChecks = () => { if (menu.IsOpen) updateAudioMenu(); RefreshPlaybackMarkers(); };
        var rename = new MenuItem { Header = L10n.T("Renommer"), InputGestureText = "F2" };
        rename.Click += (sender, e) => { activated(this); RenameSelected(); };
        menu.Items.Add(rename);
        MenuItem commentItem = null;
        MenuItem titleItem = null;
        if (target == null)
        {
            titleItem = new MenuItem
            {
                Header = BackupUi.T("Modifier le titre…", "Edit title…"),
                ToolTip = Ui.HelpTip(BackupUi.T(
                    "Titre de l’image ou de la vidéo, affiché dans la colonne Titre et dans la bulle du fichier. Écrit dans la propriété Windows Titre quand le format la prend en charge, sinon gardé par Browser++.",
                    "Title of the image or video, shown in the Title column and in the file’s tooltip. Written to the Windows Title property when the format supports it, otherwise kept by Browser++."), 480)
            };
            // The edit is queued at Background priority, so it starts only after the menu click
            // has been fully processed, not inside the click handler.
            titleItem.Click += (sender, e) => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(BeginTitleEdit));
            menu.Items.Add(titleItem);
            commentItem = new MenuItem
            {
                Header = BackupUi.T("Modifier le commentaire…", "Edit comment…"),
                InputGestureText = BackupUi.T("Maj+F2", "Shift+F2"),
                ToolTip = Ui.HelpTip(BackupUi.T(
                    "Texte libre affiché dans la colonne Commentaires. Écrit dans la propriété Windows Commentaires quand le format la prend en charge, sinon gardé par Browser++. Double-clic dans la colonne Commentaires pour l’éditer sur place.",
                    "Free text shown in the Comments column. Written to the Windows Comments property when the format supports it, otherwise kept by Browser++. Double-click in the Comments column to edit it in place."), 480)
            };
            commentItem.Click += (sender, e) => Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(BeginCommentEdit));
            menu.Items.Add(commentItem);
        }
        var copyItem = new MenuItem { Header = L10n.T("Copier"), InputGestureText = "Ctrl+C" };
        copyItem.Click += (sender, e) =>
        {
            activated(this);
            // A duplicate target records the UTC time of the copy before the copy action runs.
            if (target != null) target.ModifiedAt = DateTime.UtcNow;
            copy();
        };
        menu.Items.Add(copyItem);
        var copyPath = new MenuItem { Header = BackupUi.T("Copier en tant que chemin d’accès", "Copy as path") };
        copyPath.Click += (sender, e) =>
        {
            activated(this);
            var paths = Files.SelectedItems.OfType<FileItem>().Select(item => item.FullPath).ToArray();
            CopyPathsToClipboard(paths);
            // The singular text is used only for exactly one path. Any other count, for example 3,
            // goes through the plural format with that count.
            status(paths.Length == 1
                ? BackupUi.T("Chemin du fichier copié.", "File path copied.")
                : L10n.FormatPlural(BackupUi.T("{0} chemin de fichier copié.", "{0} file paths copied."), paths.Length));
        };
        menu.Items.Add(copyPath);
        var moveItem = new MenuItem { Header = L10n.T("Couper"), InputGestureText = "Ctrl+X",
            ToolTip = L10n.T("Préparer le déplacement, puis Coller dans le dossier de destination") };
        moveItem.Click += (sender, e) => { activated(this); move(); };
        menu.Items.Add(moveItem);
        var pasteItem = new MenuItem { Header = L10n.T("Coller dans ce dossier"), InputGestureText = "Ctrl+V" };
        pasteItem.Click += (sender, e) => { activated(this); menuActions.usePane(paste); };
        menu.Items.Add(pasteItem);
        var duplicateItem = HelpTips.Tip(new MenuItem
        {
            Header = BackupUi.T("Dupliquer", "Duplicate"),
            Icon = CommandIcons.Create("copy")
        },
            "Crée une copie à côté du fichier original avec le suffixe défini dans Préférences → Général.",
            "Creates a copy beside the original file using the suffix from Preferences → General.",
            420);
        // As with Copy, a duplicate target is stamped with ModifiedAt before the selection is
        // duplicated.
        duplicateItem.Click += (sender, e) =>
        {
            activated(this);
            if (target != null) target.ModifiedAt = DateTime.UtcNow;
            DuplicateSelected();
        };
        menu.Items.Add(duplicateItem);
        // AddZipMenu receives the lazy selection and focus accessors and the pane-activating
        // wrapper, so its entries read the selection when they are used.
        AddZipMenu(menu, selection, focused, usePane);
        var pdfCompression = new MenuItem
        {
            Header = PdfCompressionDialog.Caption,
            Visibility = Visibility.Collapsed
        };
        // The work is queued at Background priority, like the other long operations in this menu,
        // so it starts after the click handler returns.
        pdfCompression.Click += (sender, e) =>
        {
            activated(this);
            var file = Files.SelectedItem as FileItem;
            // The condition that enabled the menu may have gone stale, so
            // compression re-checks against everything selected.
            if (file != null && PdfCompression.AllPdf(Files.SelectedItems.OfType<FileItem>()))
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => CompressPdfs(file)));
        };
        menu.Items.Add(pdfCompression);
        var videoCompression = new MenuItem
        {
            Header = VideoCompressionDialog.Caption(1),
            Visibility = Visibility.Collapsed
        };
        // At click time the selection is checked again: there must be a focused item, at least one
        // selected item, and every selected item must be a video other than "..".
        videoCompression.Click += (sender, e) =>
        {
            activated(this);
            var file = Files.SelectedItem as FileItem;
            var files = Files.SelectedItems.OfType<FileItem>().ToArray();
            if (file != null && files.Length > 0 && files.All(item => item.IsVideo && item.Name != ".."))
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => CompressVideos(file, files)));
        };
        menu.Items.Add(videoCompression);
        var convertImage = new MenuItem
        {
            Header = BackupUi.T("Convertir l’image", "Convert image"),
            Visibility = Visibility.Collapsed
        };
        // One submenu entry is made for each conversion target. Both handlers are added to the
        // parent's SubmenuOpened for every format, so each opening runs every entry's tip and
        // enable check. An entry is enabled only when file operations are allowed and every
        // selected item is an image.
        foreach (var format in ImageConversion.Targets)
        {
            // The Tag keeps the target format on the entry itself.
            var entry = new MenuItem { Header = format.Extension, Tag = format };
            convertImage.SubmenuOpened += new ConversionEntry { format = format, entry = entry }.ShowTip;
            convertImage.SubmenuOpened += (sender, e) => entry.IsEnabled = FileOperationAllowed
                && Files.SelectedItems.OfType<FileItem>().All(ImageConversion.IsImage);
            // The click checks again that the focused file is an image, then queues the conversion
            // of that file to this entry's format at Background priority.
            entry.Click += (sender, e) =>
            {
                activated(this);
                var file = Files.SelectedItem as FileItem;
                if (file != null && ImageConversion.IsImage(file))
                    Dispatcher.BeginInvoke(DispatcherPriority.Background,
                        new Action(() => ConvertImage(file, format)));
            };
            convertImage.Items.Add(entry);
        }
        menu.Items.Add(convertImage);
        // Stays null for duplicate-target menus; the Opened handler checks for null before using
        // it.
        MenuItem newFolder = null;
        if (target == null)
        {
            newFolder = new MenuItem
            {
                Header = BackupUi.T("Nouveau dossier…", "New folder…"),
                Icon = CommandIcons.Create("newFolder")
            };
            newFolder.Click += async (sender, e) =>
            {
                activated(this);
                // Checked again at click time, because a navigation or a permission change may
                // have happened after the menu opened.
                if (!CanCreateFolderInPane()) return;
                await CreateFolderInPaneAsync();
            };
            menu.Items.Add(newFolder);
        }
        menu.Items.Add(new Separator());
        var pinItem = new MenuItem { Header = L10n.T("Épingler à l’accès rapide") };
        // True when every selected folder is among the stored pins, compared case-insensitively;
        // the store is loaded again on each check. When no folder is selected, All returns true.
        Func<bool> allPinned = () => Files.SelectedItems.OfType<FileItem>().Where(item => item.IsDirectory)
            .All(folder => store.Load().Pins.Any(pinned => pinned.Equals(folder.FullPath,
                StringComparison.OrdinalIgnoreCase)));
        pinItem.Click += (sender, e) =>
        {
            FileItem[] folders = Files.SelectedItems.OfType<FileItem>().Where(item => item.IsDirectory).ToArray();
            // Nothing happens with no folder selected, or when any selected folder is a network
            // root.
            if (folders.Length == 0 || folders.Any(NetworkPath.IsRootFolder)) return;
            // The entry toggles the whole group. If all selected folders are pinned, they are all
            // unpinned. Otherwise every one is pinned, for example two folders of which one is
            // already pinned both go to pin.
            var pinNow = !allPinned();
            foreach (var folder in folders)
            {
                // Either callback can be null, in which case the call is skipped for that
                // direction.
                if (pinNow) pin?.Invoke(folder.FullPath);
                else unpin?.Invoke(folder.FullPath);
            }
            refreshAll();
        };
        menu.Items.Add(pinItem);
        var colorItem = new MenuItem { Header = L10n.T("Changer la couleur du dossier") };
        // Alternating label and colour strings; the loop steps by two, so index 0 gives the label
        // "Par défaut" and index 1 its colour.
        var colors = new[] { "Par défaut", "#B68932", "Jaune", "#D8AC25", "Orange", "#DE8426", "Rouge", "#D6534D", "Rose", "#D2589D", "Violet", "#8654BC", "Bleu", "#327BC3", "Turquoise", "#159D9A", "Vert", "#3C9755", "Gris", "#7A8796" };
        for (var index = 0; index < colors.Length; index += 2)
        {
            var colorLabel = colors[index];
            var color = colors[index + 1];
            var sample = new Border { Width = 16, Height = 12, CornerRadius = new CornerRadius(2), BorderBrush = Ui.Brush("#64748B"), BorderThickness = new Thickness(1) };
            var entry = new MenuItem { Header = L10n.T(colorLabel), Icon = sample };
            // Each ColorEntry keeps its label, colour and sample box. PaintSample runs on every
            // submenu opening, so the samples are repainted each time.
            var colorEntry = new ColorEntry { colorLabel = colorLabel, color = color, sample = sample };
            colorItem.SubmenuOpened += colorEntry.PaintSample;
            entry.Click += (sender, e) =>
            {
                activated(this);
                // The state of the menu that is open: ApplyColor colours its selected folders.
                colorEntry.state = menuState;
                colorEntry.ApplyColor(sender, e);
            };
            colorItem.Items.Add(entry);
        }
        menu.Items.Add(colorItem);
        // The custom icon menu gets accessors, so it reads the focused item and the permission
        // when it is used rather than now.
        var folderIcon = CustomFolderIcon.Menu(() => Files.SelectedItem as FileItem,
            owner, () => FileOperationAllowed, status);
        menu.Items.Add(folderIcon);
        var extensionColor = new MenuItem
        {
            Header = L10n.T("Changer la couleur de l’extension…"),
            Icon = CommandIcons.Create("color"),
            ToolTip = L10n.T("Appliquer une couleur à cette extension dans les deux panneaux.")
        };
        extensionColor.Click += (sender, e) =>
        {
            // For a folder, ExtensionOf returns null, and that null is what is sent with the
            // request; the Opened handler relabels the entry for folder types in that case.
            if (Files.SelectedItem is FileItem item && CanEditExtensionColor(item))
                ExtensionColorRequested(ExtensionOf(item));
        };
        // Only the pane's own menu shows this entry, but it is still handed to MenuState and
        // updated on opening.
        if (target == null)
            menu.Items.Add(extensionColor);
        var properties = new MenuItem
        {
            Header = L10n.T("Propriétés"),
            InputGestureText = "Alt+Entrée"
        };
        properties.Click += (sender, e) => { activated(this); ShowSelectedProperties(); };
        menu.Items.Add(properties);
        menu.Items.Add(new Separator());
        var delete = new MenuItem
        {
            Header = L10n.T("Supprimer"),
            InputGestureText = "Suppr",
            ToolTip = L10n.T("Envoyer les éléments sélectionnés à la corbeille Windows.")
        };
        var permanent = new MenuItem
        {
            Header = L10n.T("Supprimer définitivement…"),
            InputGestureText = "Maj+Suppr",
            ToolTip = L10n.T("Suppression irréversible, après confirmation Valider / Annuler.")
        };
        delete.Click += (sender, e) => { activated(this); DeleteSelected(false); };
        permanent.Click += (sender, e) => { activated(this); DeleteSelected(true); };
        menu.Items.Add(delete);
        menu.Items.Add(permanent);

        openItem.Icon = CommandIcons.Create("open");
        openWith.Icon = CommandIcons.Create("openWith");
        play.Icon = CommandIcons.Create("play");
        sequence.Icon = CommandIcons.Create("sequence");
        rename.Icon = CommandIcons.Create("rename");
        copyItem.Icon = CommandIcons.Create("copy");
        moveItem.Icon = CommandIcons.Create("move");
        pasteItem.Icon = CommandIcons.Create("paste");
        pinItem.Icon = CommandIcons.Create("pin");
        colorItem.Icon = CommandIcons.Create("color");
        properties.Icon = CommandIcons.Create("properties");
        delete.Icon = CommandIcons.Create("delete");
        permanent.Icon = CommandIcons.Create("permanent");

        // MenuState.OnMenuOpened sets the entries first; the handler below then refines them.
        ShareMenuActions(menu, target, store, refreshAll, pin, renamedFolder, unpin, new MenuState
        {
            openItem = openItem, explorerItem = explorerItem, lightbox = lightbox, openWith = openWith, pdfReader = pdfReader,
            play = play, sequence = sequence, slideshow = slideshow, artworkDimensions = artworkDimensions, rename = rename,
            titleItem = titleItem, commentItem = commentItem, copyItem = copyItem, moveItem = moveItem, pasteItem = pasteItem,
            duplicateItem = duplicateItem, pdfCompression = pdfCompression, videoCompression = videoCompression,
            convertImage = convertImage, newFolder = newFolder, pinItem = pinItem, colorItem = colorItem, folderIcon = folderIcon,
            extensionColor = extensionColor, properties = properties, delete = delete, permanent = permanent,
            updateAudioMenu = updateAudioMenu
        });
        var openingVersion = 0;
        menu.Opened += (sender, e) =>
        {
            // Normal means a focused item exists, is not the parent entry "..", and has a path;
            // most entries require it.
            var item = Files.SelectedItem as FileItem;
            var normal = item != null && item.Name != ".." && item.FullPath != null;
            var permitted = FileOperationAllowed;
            var isImage = item != null && ImageConversion.IsImage(item);
            // Conversion needs the focused item to be an image and every selected item to be an
            // image.
            var convertible = isImage && Files.SelectedItems.OfType<FileItem>().All(ImageConversion.IsImage);
            var compressible = item != null && PdfCompression.AllPdf(Files.SelectedItems.OfType<FileItem>());
            // Video compression is shown only when the focused item is a file other than ".." and
            // every selected item is a video other than "..".
            var videosSelected = item != null && !item.IsDirectory && item.Name != ".."
                && Files.SelectedItems.OfType<FileItem>().All(selected => selected.IsVideo && selected.Name != "..");
            var singlePdf = item != null && PdfCompression.IsOpenable(item);
            // True when any selected file is being written or converted; it disables video
            // compression and image conversion so they do not start on such a file.
            var filesWriting = item != null && Files.SelectedItems.OfType<FileItem>().Any(file =>
                !file.IsDirectory && (FilesBeingWritten.Has(file.FullPath) || ImageConversion.IsConverting(file.FullPath)));
            openItem.IsEnabled = normal && permitted;
            explorerItem.IsEnabled = normal && OpenWindowsExplorerCommand.Enabled(item);
            // The lightbox is offered only in the pane's own menu, for a matching focused item,
            // and only when no folder is in the selection.
            lightbox.Visibility = target == null && item != null && ShowLightbox.Matches(item)
                && !Files.SelectedItems.OfType<FileItem>().Any(selected => selected.IsDirectory)
                    ? Visibility.Visible : Visibility.Collapsed;
            // While a lightbox is loading, the entry stays visible but disabled, with the loading
            // text as its header.
            lightbox.IsEnabled = !lightboxOpening;
            lightbox.Header = lightboxOpening ? BackupUi.T("Chargement du diaporama…", "Loading slideshow…")
                : FileLightbox.MenuLabel;
            // The reader entry appears only for a focused PDF that can be opened, while no reader
            // is open and none has been requested.
            pdfReader.Visibility = singlePdf && PdfBookReader.Opened == null
                && !PdfBookReader.RequestVisible ? Visibility.Visible : Visibility.Collapsed;
            pdfReader.IsEnabled = normal;
            openWith.IsEnabled = normal && permitted;
            updateAudioMenu();
            // Artwork dimensions apply only to a folder.
            artworkDimensions.Visibility = normal && item.IsDirectory ? Visibility.Visible : Visibility.Collapsed;
            artworkDimensions.IsEnabled = normal && permitted;
            rename.IsEnabled = normal && permitted;
            var titleCommand = Files.SelectedItems.OfType<FileItem>().ToArray();
            if (titleItem != null)
            {
                // Title and comment editing need exactly one selected item.
                titleItem.IsEnabled = titleCommand.Length == 1 && normal && permitted;
                commentItem.IsEnabled = titleCommand.Length == 1 && normal && permitted;
            }
            copyItem.IsEnabled = normal && permitted;
            // Copy as path needs only a non-empty selection, even one holding "..".
            copyPath.IsEnabled = Files.SelectedItems.OfType<FileItem>().Any();
            // Cut is also refused for a network root folder.
            moveItem.IsEnabled = normal && permitted && !NetworkPath.IsRootFolder(item);
            // The pane's own menu pastes into a focused folder from the app clipboard. A duplicate
            // target only needs a focused item: the paste goes to the folder of its file.
            pasteItem.IsEnabled = (target == null ? item != null && item.IsDirectory : item != null)
                && permitted && store.Load().HasClipboardItems();
            // The own menu with stored clipboard items shows the folder paste text and Ctrl+V. In
            // every other case the header asks to paste a clipboard, with no shortcut shown.
            pasteItem.Header = target == null && store.Load().HasClipboardItems()
                ? L10n.T("Coller dans ce dossier") : L10n.T("Coller un presse-papiers") + "…";
            pasteItem.InputGestureText = target == null && store.Load().HasClipboardItems()
                ? "Ctrl+V" : null;
            duplicateItem.IsEnabled = normal && permitted;
            // The own menu needs a focused folder and at least one selected folder that is not a
            // network root. A duplicate-target menu needs a focused folder other than ".." that is
            // not the This PC entry.
            pinItem.IsEnabled = target == null
                ? item != null && item.IsDirectory
                && Files.SelectedItems.OfType<FileItem>().Any(folder => folder.IsDirectory && !NetworkPath.IsRootFolder(folder))
                : item != null && item.IsDirectory && item.Name != ".." && !Browser.IsThisPCItem(item);
            // The own menu offers removal when all selected folders are pinned. A duplicate-target
            // menu offers removal when only the unpin callback was given, with pin null.
            pinItem.Header = target == null
                ? item != null && item.IsDirectory && allPinned()
                    ? L10n.T("Retirer de l’accès rapide") : L10n.T("Épingler à l’accès rapide")
                : item != null && item.IsDirectory && unpin != null && pin == null
                    ? L10n.T("Retirer de l’accès rapide") : L10n.T("Épingler à l’accès rapide");
            colorItem.IsEnabled = item != null && item.IsDirectory && permitted && target == null;
            folderIcon.IsEnabled = item != null && item.IsDirectory && target == null;
            extensionColor.IsEnabled = item != null && CanEditExtensionColor(item);
            extensionColor.Header = item != null && ExtensionOf(item) == null && item.IsDirectory
                ? L10n.T("Changer la couleur du type de dossier…")
                : L10n.T("Changer la couleur de l’extension…");
            // Delete is enabled when any selected item other than ".." has a path on this
            // computer; permanent deletion follows the same rule.
            delete.IsEnabled = Files.SelectedItems.OfType<FileItem>().Any(file => file.Name != ".." && file.FullPath != null && PathUtil.InComputer(file.FullPath));
            permanent.IsEnabled = delete.IsEnabled;
            // When the focused PDF is already being written, the entry stays enabled even without
            // permission, and its header becomes the cancel caption.
            var compressingPdf = compressible && FilesBeingWritten.Has(item.FullPath);
            pdfCompression.Visibility = compressible ? Visibility.Visible : Visibility.Collapsed;
            pdfCompression.IsEnabled = permitted || compressingPdf;
            pdfCompression.Header = compressingPdf ? PdfCompressionDialog.CancelCaption
                : PdfCompressionDialog.Caption;
            videoCompression.Visibility = videosSelected ? Visibility.Visible : Visibility.Collapsed;
            videoCompression.IsEnabled = permitted && !filesWriting;
            convertImage.Visibility = convertible ? Visibility.Visible : Visibility.Collapsed;
            convertImage.IsEnabled = permitted && !filesWriting;
            if (newFolder != null) newFolder.IsEnabled = target == null && CanCreateFolderInPane();
            // Properties needs a focused item and at most one selected item.
            properties.IsEnabled = item != null && Files.SelectedItems.Count <= 1;
        };
        if (target == null)
            Files.KeyDown += (sender, e) =>
            {
                // Shift+F2 starts comment editing only when no earlier handler took the key, the
                // comment entry exists, exactly one item other than ".." is selected, and file
                // operations are allowed. Using KeyDown rather than PreviewKeyDown lets the list's
                // own handlers claim the key first.
                if (!e.Handled && e.Key == Keys.F2 && Keyboard.Modifiers == ModifierKeys.Shift
                    && commentItem != null && Files.SelectedItems.Count == 1
                    && Files.SelectedItem is FileItem item && item.Name != ".." && FileOperationAllowed)
                {
                    e.Handled = true;
                    BeginCommentEdit();
                }
            };
        return menu;
    }

    /// <summary>
    /// Collects the list items whose ExtensionCountKey equals the key; Tuple equality compares both
    /// parts. An empty match returns before the pane is activated. The first match is scrolled into
    /// view only when SelectFiles reports success.
    /// </summary>
    void SelectExtensionGroup(Tuple<bool, string> key)
    {
        var paths = Files.Items.OfType<FileItem>()
            .Where(item => ExtensionCountKey(item).Equals(key)).ToArray();
        if (paths.Length == 0) return;
        activated(this);
        if (((PaneFileList)Files).SelectFiles(paths))
        {
            Files.ScrollIntoView(paths[0]);
        }
    }

    private async Task<string[]> ScanSlideshowFolder(string path, bool includeSubfolders,
        string start, bool excludeNamesakes = false)
    {
        // The counting scan shows the number of images found on the animated strip.
        return await ScanSlideshowFolderAsync(path, includeSubfolders, start, excludeNamesakes);
    }

    /// <summary>
    /// A null message hides the text, and active drives the loading strip. The call with null and
    /// false is used to reset both.
    /// </summary>
    private void ShowSlideshowScan(string message, bool active)
    {
        slideshowScanText.Text = message;
        slideshowScanText.Visibility = message == null
            ? Visibility.Collapsed : Visibility.Visible;
        SetLoadingStrip(slideshowScanProgress, active);
    }

    /// <summary>
    /// Returns true for Yes, false for No and null when the dialog is cancelled or closed. Both out
    /// values are false unless the dialog was confirmed. The wider dialog is used only when the
    /// label option is shown.
    /// </summary>
    private static bool? AskSlideshowSubfolders(Window owner, bool canShowPlaques,
        bool savedShowPlaques, out bool showPlaques, out bool excludeNamesakes)
    {
        var dialog = Ui.Dialog(owner, BackupUi.T("Lancer le diaporama", "Start slideshow"),
            canShowPlaques ? 540 : 390);
        var stack = new StackPanel { Margin = new Thickness(18) };
        stack.Children.Add(BackupUi.Label(BackupUi.T("Inclure les sous-répertoires ?", "Include subfolders?")));
        var plaques = BackupUi.Check(BackupUi.T(
            "Afficher un cartel avec le nom de l’image et du sous-répertoire",
            "Show a label with the image and subfolder names"), savedShowPlaques);
        // The label checkbox is always created but added only when allowed, so showPlaques stays
        // false whenever it is hidden.
        if (canShowPlaques)
            stack.Children.Add(plaques);
        // Ticked by default; its value counts only when Yes is chosen. For example, ticked
        // followed by No gives excludeNamesakes false.
        var excludeSame = BackupUi.Check(BackupUi.T(
            "Exclure image du même nom", "Exclude image with the same name"), true);
        excludeSame.ToolTip = BackupUi.T(
            "Ignore les images dont le nom reprend celui du sous-répertoire, même avec un numéro ou des mots inversés.",
            "Skips images named after their subfolder, even with a number or reversed word order.");
        stack.Children.Add(excludeSame);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        var includeSubfolders = false;
        var yes = BackupUi.Button(BackupUi.T("Oui", "Yes"), () =>
            { includeSubfolders = true; dialog.DialogResult = true; });
        // No confirms the dialog without setting includeSubfolders, so the result is false rather
        // than null. It is also the default button for Enter.
        var no = BackupUi.Button(BackupUi.T("Non", "No"), () => dialog.DialogResult = true);
        no.IsDefault = true;
        // Cancel closes without setting DialogResult, so ShowDialog does not return true and the
        // method returns null. Esc triggers it through IsCancel.
        var cancel = BackupUi.Button("Annuler", () => dialog.Close());
        cancel.IsCancel = true;
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);
        dialog.Content = stack;
        var confirmed = dialog.ShowDialog() == true;
        showPlaques = confirmed && canShowPlaques && plaques.IsChecked == true;
        excludeNamesakes = confirmed && includeSubfolders && excludeSame.IsChecked == true;
        return confirmed ? includeSubfolders : (bool?)null;
    }

    /// <summary>
    /// Needs a subscriber to ExtensionColorRequested, an item that is not a network share, and
    /// either a folder or a file with an extension.
    /// </summary>
    bool CanEditExtensionColor(FileItem item)
    {
        return ExtensionColorRequested != null && !item.IsNetworkShare
            && (item.IsDirectory || ExtensionOf(item) != null);
    }

    /// <summary>
    /// Uses the last dot only when it is not the first character. "archive.tar.gz" gives ".gz"
    /// before normalising, while ".gitignore" (dot at 0) and "README" (no dot) give null.
    /// </summary>
    static string ExtensionOf(FileItem item)
    {
        if (item.IsDirectory || string.IsNullOrEmpty(item.Name)) return null;
        var dot = item.Name.LastIndexOf('.');
        return dot > 0 ? FileExtensionColor.NormalizeExtension(item.Name.Substring(dot)) : null;
    }

    /// <summary>
    /// Folder creation needs a known path, no navigation in progress (navigationCancellation null),
    /// a path that is not on a network host, and permission for file operations.
    /// </summary>
    bool CanCreateFolderInPane()
    {
        return CurrentPath != null && navigationCancellation == null
            && !NetworkPath.TryHost(CurrentPath, out _) && FileOperationAllowed;
    }

    /// <summary>
    /// Claims navigationCancellation with its own source, which also makes CanCreateFolderInPane
    /// false until it is released. The loop asks for a name again after a blank name or a failed
    /// creation. It ends on cancel, on success, or when another operation has replaced the source.
    /// </summary>
    async Task CreateFolderInPaneAsync()
    {
        var status = PaneStatus();
        var source = this.navigationCancellation = new CancellationTokenSource();
        while (true)
        {
            // The path is read before the dialog opens, so the folder is created where the pane
            // was when the name was asked for.
            var path = CurrentPath;
            var input = await Dialogs.ShowInput(Browser.NewFolderTitle, null,
                    owner: Window.GetWindow(this));
            // If another operation replaced the source while the dialog was open, the method
            // leaves without touching the status or the field, which now belong to that operation.
            if (!ReferenceEquals(navigationCancellation, source))
                return;
            if (input == null)
            {
                if (status != null)
                    status.Text = L10n.T("Création annulée.");
                // The field is released only if it still holds this call's source.
                if (navigationCancellation == source) navigationCancellation = null;
                return;
            }
            if (path != null && input.Trim().Length > 0)
            {
                try
                {
                    // When the path is not an existing directory, its parent directory is used.
                    // The name is trimmed, so "  Photos " creates "Photos".
                    Directory.CreateDirectory(System.IO.Path.Combine(Directory.Exists(path)
                        ? path : System.IO.Path.GetDirectoryName(path), input.Trim()));
                    if (status != null)
                        status.Text = L10n.T("Dossier créé.");
                    if (navigationCancellation == source) navigationCancellation = null;
                    return;
                }
                catch (Exception error)
                {
                    // A failure is shown in both the status text and a warning box, and then the
                    // loop asks for a name again.
                    if (status != null)
                        status.Text = L10n.Format(
                            "Impossible de créer le dossier « {0} » : {1}", input.Trim(), error.Message);
                    MessageBox.Show(L10n.Format(
                            "Impossible de créer le dossier « {0} » : {1}", input.Trim(), error.Message),
                        Browser.NewFolderTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                // A blank or whitespace-only name, or a null path, only sets this status and the
                // dialog is shown again.
                if (status != null)
                    status.Text = L10n.T("Nom du dossier manquant.");
            }
        }

    }
}
