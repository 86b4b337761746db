/*
 * Shows the file dialogs used to export and import `.json` settings, and a dialog for choosing
 * which setting categories to import. The save and open dialogs pass the chosen path to a
 * caller-supplied callback. Any exception raised by a dialog or a callback is shown in an error
 * message box instead of reaching the caller. ChooseSections builds one checkbox for each category
 * flag present in the file and returns the ticked flags OR-ed together. The classes at the end are
 * property bags for archived extension options, panel appearance and per-side tab appearances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace ExplorateurPlus
{
    /// <summary>
    /// Accessible import and export dialogs for `.json` application settings.
    /// </summary>
    internal static class SettingsFileDialogs
    {
        /// <summary>
        /// Built on each access as "label|*.json", so both dialogs show the label text followed by
        /// the pattern.
        /// </summary>
        private static string Filter { get { return BackupUi.T("Réglages Browser++ (*.json)", "Browser++ settings (*.json)") + "|*.json"; } }

        /// <summary>
        /// Calls the write callback only when the user confirms the save dialog, so cancelling
        /// writes nothing.
        /// </summary>
        internal static void Export(Window owner, string filename, Action<string> write)
        {
            Guard(owner, () =>
            {
                // Because AddExtension is on and DefaultExt is ".json", a name typed without an
                // extension gets ".json" appended.
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Filter, DefaultExt = ".json", AddExtension = true, FileName = filename };
                if (dialog.ShowDialog(owner) == true) write(dialog.FileName);
            });
        }

        /// <summary>
        /// Calls the read callback only on confirmation, and CheckFileExists makes the dialog
        /// refuse a file name that does not exist.
        /// </summary>
        internal static void Import(Window owner, string filename, Action<string> read)
        {
            Guard(owner, () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter, CheckFileExists = true, FileName = filename };
                if (dialog.ShowDialog(owner) == true) read(dialog.FileName);
            });
        }

        /// <summary>
        /// Presents the categories actually contained in the selected file and
        /// returns the checked subset. A cancel returns None.
        /// </summary>
        internal static SkinSections ChooseSections(Window owner, SkinSections available)
        {
            var dialog = Ui.Dialog(owner, BackupUi.T("Choisir les réglages à importer", "Choose settings to import"), 490);
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(Ui.Text(BackupUi.T("Choisissez les catégories à restaurer. Les réglages sont appliqués lorsque vous enregistrez les préférences.", "Select the categories to restore. Changes take effect when you save preferences."), 14, "#192C43"));
            var choices = new Dictionary<SkinSections, CheckBox>();
            // Setting DialogResult to true closes the modal dialog, so ShowDialog below returns
            // true.
            var apply = Ui.Button(BackupUi.T("Importer", "Import"), () => { dialog.DialogResult = true; });
            apply.IsDefault = true;
            HelpTips.Tip(apply, "Reprend les catégories cochées ; enregistrez ensuite les préférences pour les appliquer.", "Restores the ticked categories; then save the preferences to apply them.", 420);
            // Every checkbox starts unchecked, so Import stays disabled until update sees at least
            // one ticked box.
            apply.IsEnabled = false;
            Action update = () => apply.IsEnabled = choices.Values.Any(box => box.IsChecked == true);
            Action<SkinSections, string> add = (section, label) =>
            {
                // Categories missing from the file get no checkbox; with available = Panels |
                // Clock, only those two boxes appear.
                if ((available & section) == 0) return;
                var check = BackupUi.Check(label, false);
                HelpTips.Tip(check, "Cochée : cette catégorie du fichier remplace vos réglages actuels. Décochée : vos réglages sont gardés.", "Ticked: this category from the file replaces your current settings. Cleared: your settings are kept.", 420);
                // Each flag is added exactly once below, so Dictionary.Add never meets a duplicate
                // key.
                choices.Add(section, check); panel.Children.Add(check);
                // Both events call update, and "Select all" sets IsChecked, which raises Checked,
                // so Import is enabled after it too.
                check.Checked += (sender2, e2) => update(); check.Unchecked += (sender2, e2) => update();
            };
            add(SkinSections.Panels, BackupUi.T("Apparence des panneaux, thème et bulles d’aide", "Pane appearance, theme and help tooltips"));
            add(SkinSections.Tabs, BackupUi.T("Couleurs et dégradés des onglets", "Tab colours and gradients"));
            add(SkinSections.Folders, BackupUi.T("Couleurs des dossiers", "Folder colours"));
            add(SkinSections.QuickAccessGroups, BackupUi.T("Couleurs des groupes d’accès rapide", "Quick Access group colours"));
            add(SkinSections.ColumnProfiles, BackupUi.T("Profils de colonnes", "Column profiles"));
            add(SkinSections.Clock, BackupUi.T("Paramètres de l’horloge", "Clock settings"));
            add(SkinSections.Comments, BackupUi.T("Commentaires gardés par Browser++ (dossiers et formats sans propriété Commentaires)", "Comments kept by Browser++ (folders and formats without a Comments property)"));
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(Ui.Button(BackupUi.T("Tout cocher", "Select all"), () => { foreach (var box in choices.Values) box.IsChecked = true; }));
            actions.Children.Add(apply);
            // Close without setting DialogResult makes ShowDialog return false, which maps to None
            // below.
            var cancel = Ui.Button(L10n.Cancel, () => dialog.Close());
            cancel.IsCancel = true; actions.Children.Add(cancel); panel.Children.Add(actions); dialog.Content = panel;
            bool? result = dialog.ShowDialog();
            // Cancel, Escape and the window's close button all lead here and return None, whatever
            // was ticked.
            if (result != true) return SkinSections.None;
            // ORs together the flags of the ticked boxes; with Tabs and Clock ticked, the result
            // is Tabs | Clock.
            return choices.Where(choice => choice.Value.IsChecked == true).Aggregate(SkinSections.None, (sections, choice) => sections | choice.Key);
        }

        /// <summary>
        /// Catches every exception from the action and shows its message, owned by the given
        /// window; nothing is rethrown, so the caller cannot tell failure from success.
        /// </summary>
        private static void Guard(Window owner, Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(owner, ex.Message, BackupUi.T("Transfert des réglages", "Transfer settings"), MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    /// <summary>
    /// An archived set of file extension options with its format and version.
    /// </summary>
    internal sealed class ExtensionArchive
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public FileExtensionOptions Extensions { get; set; }
    }

    /// <summary>
    /// The nullable properties can hold no value, unlike the plain bool properties, which default
    /// to false.
    /// </summary>
    internal sealed class PanelAppearance
    {
        public string Theme { get; set; }
        public CustomThemeOptions CustomTheme { get; set; }
        public string InterfaceSkin { get; set; }
        public bool TintContent { get; set; }
        public bool CursorGlow { get; set; }
        public bool TooltipsEnabled { get; set; }
        public string TooltipColor { get; set; }
        public int? TooltipDurationSeconds { get; set; }
        public bool? TooltipsColumnHeadersOnly { get; set; }
        public bool? TooltipsSpoken { get; set; }
        public bool? FolderCountBadges { get; set; }
        public string HeaderColor { get; set; }
        public bool? HeaderColorWholeWindow { get; set; }
        public int? FolderSizeRefreshSeconds { get; set; }
    }

    /// <summary>
    /// Keeps separate tab appearance lists for the Left and Right sides.
    /// </summary>
    internal sealed class TabAppearances
    {
        public List<TabAppearance> Left { get; set; }
        public List<TabAppearance> Right { get; set; }
    }
}
