using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// The colour dialog of tabs and quick access groups, and the Preferences dialog, built from
    /// the panels of each section (clock, extensions, FTP, temporary files, custom theme...).
    /// </summary>
    internal static class AppearanceDialogs
    {
        internal static readonly string[] Gradients = { "Uni", "Couleur → blanc", "Blanc → couleur" };

        /// <summary>
        /// Asks for a colour, and for a tab its gradient. Returns a new look, with an empty colour
        /// when "Sans couleur" was chosen, or null when the dialog was cancelled. colorOnly hides
        /// the gradient (quick access groups have none).
        /// </summary>
        internal static TabAppearance ChooseColor(Window owner, TabAppearance current, bool colorOnly = false)
        {
            TabAppearance look = (current ?? new TabAppearance()).Copy();
            TabAppearance result = null;
            var dialog = Ui.Dialog(owner, BackupUi.T("Couleur", "Colour"), 420);
            var stack = new StackPanel { Margin = new Thickness(22) };
            var swatch = new Border { Width = 46, Height = 26, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), BorderBrush = Ui.Brush("#64748B"), Margin = new Thickness(0, 0, 10, 0) };
            Action show = () => swatch.Background = CustomThemeOptions.IsHex(look.Color) ? Ui.Brush(look.Color) : System.Windows.Media.Brushes.Transparent;
            show();
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            row.Children.Add(swatch);
            row.Children.Add(Ui.Button(BackupUi.T("Choisir…", "Choose…"), () =>
            {
                string chosen = Ui.ChooseColor(owner, CustomThemeOptions.IsHex(look.Color) ? look.Color : "#087F78");
                if (chosen != null) { look.Color = chosen; look.ColorDisabled = false; show(); }
            }));
            var none = Ui.Button(BackupUi.T("Sans couleur", "No colour"), () => { look.Color = ""; show(); });
            none.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(none);
            stack.Children.Add(row);
            var gradient = new ComboBox { ItemsSource = Gradients, SelectedItem = Gradients.Contains(look.Gradient) ? look.Gradient : Gradients[0], Margin = new Thickness(0, 0, 0, 12) };
            if (!colorOnly)
            {
                stack.Children.Add(new TextBlock { Text = BackupUi.T("Dégradé", "Gradient"), Margin = new Thickness(0, 0, 0, 4) });
                stack.Children.Add(gradient);
            }
            stack.Children.Add(OkCancel(dialog, () => { look.Gradient = (string)gradient.SelectedItem; result = look; }));
            dialog.Content = stack;
            dialog.ShowDialog();
            return result;
        }

        /// <summary>
        /// The Preferences dialog, its tabs named as the help names them. It edits the given
        /// preferences; Save hands them to apply with the sections imported from a settings file
        /// (SkinSections.None when none was). The panes layout can be exported, imported or reset
        /// from the "État des panneaux" tab.
        /// </summary>
        internal static void Preferences(Window owner, Preferences current, Action<Preferences, SkinSections> apply,
            FtpMounts ftp, Action drivesChanged, Func<PanelStateArchive> capturePanels, Action<PanelStateArchive> applyPanels, Action resetPanels)
        {
            var window = BackupUi.Window(owner, BackupUi.T("Préférences", "Preferences"), 900, 720);
            var imported = SkinSections.None;
            // Each tab registers what it writes back into the preferences when they are read.
            var readers = new List<Action<Preferences>>();
            var tabs = new TabControl();
            Action build = null;
            build = () =>
            {
                readers.Clear();
                int selected = Math.Max(0, tabs.SelectedIndex);
                tabs.Items.Clear();
                // The audio, video and slideshow settings are in Général, as the help places them.
                var general = GeneralPage(current, readers);
                general.Children.Add(MediaPage(current, readers));
                tabs.Items.Add(Tab(BackupUi.T("Général", "General"), general));
                tabs.Items.Add(Tab(BackupUi.T("Skin", "Skin"), AppearancePage(window, current, readers)));
                tabs.Items.Add(Tab(BackupUi.T("État des panneaux", "Pane state"), PanelsPage(window, capturePanels, applyPanels, resetPanels)));
                tabs.Items.Add(Tab(BackupUi.T("Transfert des réglages", "Transfer settings"), TransferPage(window, current, readers,
                    (archive, sections) =>
                    {
                        // What was typed so far is kept, then the file's sections replace theirs.
                        foreach (var read in readers.ToArray()) read(current);
                        archive.Apply(current, sections, false);
                        imported |= sections;
                        build();
                    })));
                var extensions = new ExtensionPreferencesPanel(window, current.FileExtensions ?? new FileExtensionOptions());
                readers.Add(p => p.FileExtensions = extensions.Read());
                tabs.Items.Add(Tab(BackupUi.T("Extensions", "Extensions"), extensions));
                tabs.Items.Add(Tab(BackupUi.T("Miniatures", "Thumbnails"), ThumbnailsPage(current, readers)));
                // The temporary files' place is set in Système, as the help places it.
                var system = SystemPage(current, readers);
                var temporary = new TemporaryPreferencesPanel((current.TemporaryFiles ?? new TemporaryStorageOptions()).Normalized());
                readers.Add(p => p.TemporaryFiles = temporary.Read());
                system.Children.Add(temporary);
                tabs.Items.Add(Tab(BackupUi.T("Système", "System"), system));
                var ftpPanel = new FtpPreferencesPanel(window, current.Ftp ?? new FtpOptions(), ftp, drivesChanged);
                readers.Add(p => p.Ftp = ftpPanel.Read());
                tabs.Items.Add(Tab(BackupUi.T("Réseau", "Network"), ftpPanel));
                var clock = new ClockPreferencesPanel((current.Clock ?? new ClockOptions()).Normalized());
                readers.Add(p => p.Clock = clock.ReadValidated());
                tabs.Items.Add(Tab(BackupUi.T("Horloge", "Clock"), clock));
                tabs.SelectedIndex = Math.Min(selected, tabs.Items.Count - 1);
            };
            build();
            var root = new DockPanel { Margin = new Thickness(18) };
            var search = new PreferencesSearch(tabs);
            DockPanel.SetDock(search, Dock.Top);
            root.Children.Add(search);
            var buttons = OkCancel(window, () =>
            {
                foreach (var read in readers) read(current);
                apply(current, imported);
            }, BackupUi.T("Enregistrer", "Save"));
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            tabs.Margin = new Thickness(0, 12, 0, 0);
            root.Children.Add(tabs);
            window.Content = root;
            window.ShowDialog();
        }

        private static TabItem Tab(string header, UIElement content)
        {
            return new TabItem { Header = header, Content = new ScrollViewer { Content = content, Padding = new Thickness(16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        }

        /// <summary>
        /// Save (or OK) and Cancel. Save runs accept and closes; an error it throws (an invalid
        /// value) is shown and the dialog stays open.
        /// </summary>
        private static FrameworkElement OkCancel(Window dialog, Action accept, string caption = "OK")
        {
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var ok = BackupUi.Button(caption, () =>
            {
                try { accept(); dialog.Close(); }
                catch (Exception ex) { MessageBox.Show(dialog, ex.Message, BackupUi.T("Préférences", "Preferences"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            }, true);
            ok.IsDefault = true;
            var cancel = BackupUi.Button(L10n.Cancel, () => dialog.Close());
            cancel.IsCancel = true; cancel.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(ok); actions.Children.Add(cancel);
            return actions;
        }

        private static CheckBox Check(StackPanel page, string french, string english, bool value, List<Action<Preferences>> readers, Action<Preferences, bool> write)
        {
            var box = BackupUi.Check(BackupUi.T(french, english), value);
            box.Margin = new Thickness(0, 0, 0, 8);
            page.Children.Add(box);
            readers.Add(p => write(p, box.IsChecked == true));
            return box;
        }

        /// <summary>A whole number between minimum and maximum; anything else is refused on save.</summary>
        private static TextBox Number(StackPanel page, string french, string english, int value, int minimum, int maximum, List<Action<Preferences>> readers, Action<Preferences, int> write)
        {
            string label = BackupUi.T(french, english);
            page.Children.Add(new TextBlock { Text = label + string.Format(" ({0} – {1})", minimum, maximum), Margin = new Thickness(0, 4, 0, 4) });
            var box = new TextBox { Text = value.ToString(), Width = 90, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
            page.Children.Add(box);
            readers.Add(p =>
            {
                int number;
                if (!int.TryParse(box.Text.Trim(), out number) || number < minimum || number > maximum)
                    throw new ArgumentException(label + " : " + string.Format(BackupUi.T("saisissez un nombre de {0} à {1}.", "enter a number from {0} to {1}."), minimum, maximum));
                write(p, number);
            });
            return box;
        }

        private static TextBox Field(StackPanel page, string french, string english, string value, List<Action<Preferences>> readers, Action<Preferences, string> write)
        {
            page.Children.Add(new TextBlock { Text = BackupUi.T(french, english), Margin = new Thickness(0, 4, 0, 4) });
            var box = new TextBox { Text = value ?? "", Margin = new Thickness(0, 0, 0, 10) };
            page.Children.Add(box);
            readers.Add(p => write(p, box.Text.Trim()));
            return box;
        }

        private static ComboBox Choice(StackPanel page, string french, string english, string[] values, string[] captions, string value, List<Action<Preferences>> readers, Action<Preferences, string> write)
        {
            page.Children.Add(new TextBlock { Text = BackupUi.T(french, english), Margin = new Thickness(0, 4, 0, 4) });
            var box = new ComboBox { ItemsSource = captions, SelectedIndex = Math.Max(0, Array.IndexOf(values, value)), Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
            page.Children.Add(box);
            readers.Add(p => write(p, values[Math.Max(0, box.SelectedIndex)]));
            return box;
        }

        private static StackPanel GeneralPage(Preferences current, List<Action<Preferences>> readers)
        {
            var page = new StackPanel();
            Choice(page, "Langue", "Language", new[] { "fr", "en" }, new[] { "Français", "English" }, current.Language, readers, (p, v) => p.Language = v);
            Number(page, "Opérations mémorisées pour Annuler", "Operations kept for Undo", current.HistoryLimit, 1, 100, readers, (p, v) => p.HistoryLimit = v);
            Field(page, "Suffixe des doublons (# devient le numéro)", "Duplicate suffix (# becomes the number)", current.DuplicateFileSuffix, readers, (p, v) => p.DuplicateFileSuffix = v);
            Number(page, "Actualisation de la taille des dossiers (secondes)", "Folder size refresh (seconds)", current.FolderSizeRefreshSeconds, 0, 3600, readers, (p, v) => p.FolderSizeRefreshSeconds = v);
            Check(page, "Afficher le nombre d’éléments sur les dossiers", "Show item counts on folders", current.ShowFolderCountBadges, readers, (p, v) => p.ShowFolderCountBadges = v);
            Check(page, "Ouvrir les images avec la visionneuse de Windows", "Open images with the Windows viewer", current.WindowsImageViewer, readers, (p, v) => p.WindowsImageViewer = v);
            Field(page, "Icône des dossiers par défaut (fichier .ico ou image, vide : icône standard)", "Default folder icon (.ico or image file, empty: standard icon)", current.DefaultFolderIcon, readers, (p, v) => p.DefaultFolderIcon = v);
            page.Children.Add(Ui.Text(BackupUi.T("Bulles d’aide", "Help tooltips"), 16, "#192C43"));
            Check(page, "Afficher les bulles d’aide", "Show help tooltips", current.TooltipsEnabled, readers, (p, v) => p.TooltipsEnabled = v);
            Check(page, "Seulement sur les en-têtes de colonnes", "Only on column headers", current.TooltipsColumnHeadersOnly, readers, (p, v) => p.TooltipsColumnHeadersOnly = v);
            Check(page, "Lire les bulles à voix haute", "Read tooltips aloud", current.TooltipsSpoken, readers, (p, v) => p.TooltipsSpoken = v);
            Number(page, "Durée d’affichage (secondes)", "Display time (seconds)", current.TooltipDurationSeconds, UiSettings.MinimumTooltipSeconds, UiSettings.MaximumTooltipSeconds, readers, (p, v) => p.TooltipDurationSeconds = v);
            Field(page, "Couleur des bulles (#RRGGBB, vide : thème)", "Tooltip colour (#RRGGBB, empty: theme)", current.TooltipColor, readers, (p, v) =>
            {
                if (v.Length > 0 && !CustomThemeOptions.IsHex(v)) throw new ArgumentException(BackupUi.T("Couleur des bulles : saisissez #RRGGBB.", "Tooltip colour: enter #RRGGBB."));
                p.TooltipColor = v;
            });
            return page;
        }

        /// <summary>
        /// The previews of the icon views, and the size of the custom folder icons in Details and
        /// quick access (ThumbnailOptions.Copy turns a size below the minimum into 0, automatic).
        /// </summary>
        private static StackPanel ThumbnailsPage(Preferences current, List<Action<Preferences>> readers)
        {
            var page = new StackPanel();
            var thumbnails = (current.Thumbnails ?? new ThumbnailOptions()).Copy();
            Check(page, "Images", "Pictures", thumbnails.Images, readers, (p, v) => thumbnails.Images = v);
            Check(page, "Musique", "Music", thumbnails.Music, readers, (p, v) => thumbnails.Music = v);
            Check(page, "Vidéos", "Videos", thumbnails.Videos, readers, (p, v) => thumbnails.Videos = v);
            Check(page, "Documents", "Documents", thumbnails.Documents, readers, (p, v) => thumbnails.Documents = v);
            Number(page, "Taille des icônes personnalisées du mode Détails et d’Accès rapide (8 à 160 pixels, 0 : automatique)", "Custom folder icon size for Details and Quick Access (8 to 160 pixels, 0: automatic)",
                thumbnails.CustomFolderIconSize, 0, ThumbnailOptions.MaximumIconSize, readers, (p, v) => { thumbnails.CustomFolderIconSize = v; p.Thumbnails = thumbnails.Copy(); });
            return page;
        }

        private static StackPanel AppearancePage(Window owner, Preferences current, List<Action<Preferences>> readers)
        {
            var page = new StackPanel();
            string[] themes = { "Clair", "Sombre", "Système", CustomThemeOptions.Mode };
            Choice(page, "Thème", "Theme", themes, new[] { BackupUi.T("Clair", "Light"), BackupUi.T("Sombre", "Dark"), BackupUi.T("Système (automatique)", "System (automatic)"), BackupUi.T("Personnalisé", "Custom") },
                current.Theme, readers, (p, v) => p.Theme = v);
            var custom = new CustomThemePanel(owner, (current.CustomTheme ?? new CustomThemeOptions()).Normalized());
            page.Children.Add(custom);
            readers.Add(p => p.CustomTheme = custom.Read());
            Choice(page, "Style des contrôles", "Control style", new[] { ControlSkin.Windows11, ControlSkin.WindowsXp }, new[] { ControlSkin.Windows11, ControlSkin.WindowsXp },
                ControlSkin.Normalize(current.InterfaceSkin), readers, (p, v) => p.InterfaceSkin = v);
            Check(page, "Teinter le contenu des panneaux", "Tint the panes' content", current.TintContent, readers, (p, v) => p.TintContent = v);
            Check(page, "Curseur Glow", "Glow cursor", current.CursorGlow, readers, (p, v) => p.CursorGlow = v);
            Field(page, "Couleur d’entête (#RRGGBB, vide : bleu d’origine)", "Header colour (#RRGGBB, empty: original blue)", current.HeaderColor, readers, (p, v) =>
            {
                if (v.Length > 0 && !CustomThemeOptions.IsHex(v)) throw new ArgumentException(BackupUi.T("Couleur d’entête : saisissez #RRGGBB.", "Header colour: enter #RRGGBB."));
                p.HeaderColor = v;
            });
            Check(page, "Appliquer la couleur d’entête à toute la fenêtre", "Apply the header colour to the whole window", current.HeaderColorWholeWindow, readers, (p, v) => p.HeaderColorWholeWindow = v);
            return page;
        }

        private static StackPanel MediaPage(Preferences current, List<Action<Preferences>> readers)
        {
            var page = new StackPanel();
            Number(page, "Écoute automatique d’un morceau (secondes)", "Automatic audio preview (seconds)", current.AudioAutoPlaySeconds, AudioPreview.ClampDuration(0), AudioPreview.ClampDuration(int.MaxValue), readers, (p, v) => p.AudioAutoPlaySeconds = v);
            Number(page, "Fondu entre morceaux (secondes)", "Audio crossfade (seconds)", current.AudioCrossfadeSeconds, AudioPreview.ClampFade(0), AudioPreview.ClampFade(int.MaxValue), readers, (p, v) => p.AudioCrossfadeSeconds = v);
            Number(page, "Aperçu automatique d’une vidéo (secondes)", "Automatic video preview (seconds)", current.VideoAutoPlaySeconds, AudioPreview.ClampDuration(0), AudioPreview.ClampDuration(int.MaxValue), readers, (p, v) => p.VideoAutoPlaySeconds = v);
            Number(page, "Fondu entre vidéos (secondes)", "Video crossfade (seconds)", current.VideoCrossfadeSeconds, AudioPreview.ClampFade(0), AudioPreview.ClampFade(int.MaxValue), readers, (p, v) => p.VideoCrossfadeSeconds = v);
            Choice(page, "Moteur vidéo", "Video engine", new[] { VlcRuntime.Windows, VlcRuntime.Vlc }, new[] { "Windows", "VLC" },
                VlcRuntime.Normalize(current.VideoEngine), readers, (p, v) => p.VideoEngine = v);
            page.Children.Add(Ui.Text(BackupUi.T("Diaporama", "Slideshow"), 16, "#192C43"));
            Field(page, "Dossier de musique du diaporama", "Slideshow music folder", current.SlideshowMusicFolder, readers, (p, v) => p.SlideshowMusicFolder = v);
            Check(page, "Lancer la musique automatiquement", "Start the music automatically", current.SlideshowAutoplay, readers, (p, v) => p.SlideshowAutoplay = v);
            Check(page, "Rendre les vidéos MP4 avec Blender", "Render MP4 videos with Blender", current.SlideshowUseBlender, readers, (p, v) => p.SlideshowUseBlender = v);
            Field(page, "Chemin de Blender (blender.exe)", "Blender path (blender.exe)", current.SlideshowBlenderPath, readers, (p, v) => p.SlideshowBlenderPath = v);
            return page;
        }

        private static StackPanel SystemPage(Preferences current, List<Action<Preferences>> readers)
        {
            var page = new StackPanel();
            Check(page, "Afficher le bloc système", "Show the system block", current.ShowSystemBlock, readers, (p, v) => p.ShowSystemBlock = v);
            Check(page, "Processeur (CPU)", "Processor (CPU)", current.ShowCpuInfo, readers, (p, v) => p.ShowCpuInfo = v);
            Check(page, "Carte graphique (GPU)", "Graphics card (GPU)", current.ShowGpuInfo, readers, (p, v) => p.ShowGpuInfo = v);
            Check(page, "Mémoire (RAM)", "Memory (RAM)", current.ShowRamInfo, readers, (p, v) => p.ShowRamInfo = v);
            Number(page, "Intervalle de mesure (secondes)", "Sampling interval (seconds)", current.SystemSamplingSeconds, 1, SystemTelemetry.ClampInterval(int.MaxValue), readers, (p, v) => p.SystemSamplingSeconds = v);
            return page;
        }

        /// <summary>Export and import of the look settings (SkinArchive).</summary>
        private static StackPanel TransferPage(Window owner, Preferences current, List<Action<Preferences>> readers,
            Action<SkinArchive, SkinSections> importSkin)
        {
            var page = new StackPanel();
            page.Children.Add(Ui.Text(BackupUi.T("Réglages d’apparence", "Appearance settings"), 16, "#192C43"));
            page.Children.Add(Ui.Text(BackupUi.T("Thème, couleurs des onglets, des dossiers et des groupes, profils de colonnes, horloge et commentaires.", "Theme, tab, folder and group colours, column profiles, clock and comments."), 13, "#64748B"));
            var skin = new WrapPanel { Margin = new Thickness(0, 0, 0, 16) };
            skin.Children.Add(BackupUi.Button(BackupUi.T("Exporter…", "Export…"), () => SettingsFileDialogs.Export(owner, SettingsJson.SkinFile, path =>
            {
                var snapshot = Copy(current);
                foreach (var read in readers) read(snapshot);
                SettingsJson.Write(path, SkinArchive.Capture(snapshot));
            })));
            var import = BackupUi.Button(BackupUi.T("Importer…", "Import…"), () => SettingsFileDialogs.Import(owner, SettingsJson.SkinFile, path =>
            {
                SkinArchive archive = SettingsJson.ReadSkin(path);
                SkinSections sections = SettingsFileDialogs.ChooseSections(owner, archive.Available());
                if (sections != SkinSections.None) importSkin(archive, sections);
            }));
            import.Margin = new Thickness(8, 0, 0, 0);
            skin.Children.Add(import);
            page.Children.Add(skin);
            return page;
        }

        /// <summary>Export and import of the panes layout (PanelStateArchive), and its reset.</summary>
        private static StackPanel PanelsPage(Window owner, Func<PanelStateArchive> capturePanels, Action<PanelStateArchive> applyPanels, Action resetPanels)
        {
            var page = new StackPanel();
            page.Children.Add(Ui.Text(BackupUi.T("Onglets ouverts, leurs réglages et vues, et la répartition entre les deux panneaux. L’import et la réinitialisation s’appliquent tout de suite.", "Open tabs, their settings and views, and the split between the two panes. Import and reset apply at once."), 13, "#64748B"));
            var layout = new WrapPanel();
            layout.Children.Add(BackupUi.Button(BackupUi.T("Exporter…", "Export…"), () => SettingsFileDialogs.Export(owner, PanelStateArchive.FileName, path => SettingsJson.Write(path, capturePanels()))));
            var importPanels = BackupUi.Button(BackupUi.T("Importer…", "Import…"), () => SettingsFileDialogs.Import(owner, PanelStateArchive.FileName, path => applyPanels(SettingsJson.ReadPanels(path))));
            var reset = BackupUi.Button(BackupUi.T("Réinitialiser", "Reset"), () =>
            {
                if (MessageBox.Show(owner, BackupUi.T("Rétablir l’aménagement d’origine des panneaux (Documents à gauche, Téléchargements à droite) ?", "Restore the original panes layout (Documents on the left, Downloads on the right)?"),
                    BackupUi.T("État des panneaux", "Pane state"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                    resetPanels();
            });
            importPanels.Margin = reset.Margin = new Thickness(8, 0, 0, 0);
            layout.Children.Add(importPanels); layout.Children.Add(reset);
            page.Children.Add(layout);
            return page;
        }

        /// <summary>A deep copy through the same XML form the store writes.</summary>
        private static Preferences Copy(Preferences value)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Preferences));
            using (var memory = new MemoryStream())
            {
                serializer.Serialize(memory, value);
                memory.Position = 0;
                return (Preferences)serializer.Deserialize(memory);
            }
        }
    }
}
