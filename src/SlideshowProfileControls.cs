/*
 * Builds a row with an editable name box and four buttons that load, save, rename and delete
 * slideshow profiles kept by a SlideshowProfileStore in the settings file's folder. The owner
 * supplies capture, which reads the current settings into a new profile, apply, which puts a
 * profile into effect asynchronously, and message, which shows a status line. Every action goes
 * through Run, and after each store operation Reload rereads the profiles and resets the list
 * under the reloading flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// The slideshow's saved profiles: choosing one applies it at once; save the current settings
    /// under a name, rename or delete one. Profiles are kept beside the preferences, shared by every
    /// window.
    /// </summary>
    internal sealed class SlideshowProfileControls : WrapPanel
    {
        private readonly Window owner;
        private readonly SlideshowProfileStore store;
        private readonly Func<SlideshowProfile> capture;
        private readonly Func<SlideshowProfile, Task> apply;
        private readonly Action<string> message;
        /// <summary>
        /// Editable so that a new name can be typed for Save, while a saved profile can still be
        /// picked from the list.
        /// </summary>
        private readonly ComboBox names = new ComboBox { IsEditable = true, Width = 220, Margin = new Thickness(0, 0, 8, 4),
            VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The list last read by Reload, sorted; it is both the ItemsSource and the list that names
        /// are looked up in.
        /// </summary>
        private List<SlideshowProfile> profiles = new List<SlideshowProfile>();
        private bool reloading;

        internal SlideshowProfileControls(Window owner, LocalStore settings, Func<SlideshowProfile> capture,
            Func<SlideshowProfile, Task> apply, Action<string> message)
        {
            this.owner = owner; this.capture = capture; this.apply = apply; this.message = message;
            // GetFullPath first, so a settings path given as a bare file name still yields its
            // folder rather than an empty string.
            store = new SlideshowProfileStore(Path.GetDirectoryName(Path.GetFullPath(settings.FilePath)));
            HelpTips.Tip(names, "Nom du profil à enregistrer, ou profil enregistré à charger.", "Name of the profile to save, or saved profile to load.", 420);
            Children.Add(names);
            // A profile chosen in the list is applied at once; the list's own reloads apply nothing,
            // nor does a name being typed (no text search, which would pick a profile halfway).
            names.IsTextSearchEnabled = false;
            names.SelectionChanged += async (s, e) => { if (!reloading && names.SelectedItem is SlideshowProfile) await Run(Load); };
            Add(BackupUi.T("Charger", "Load"), Load);
            Add(BackupUi.T("Enregistrer", "Save"), Save);
            Add(BackupUi.T("Renommer…", "Rename…"), Rename);
            Add(BackupUi.T("Supprimer", "Delete"), Delete);
            Reload(null);
        }

        private void Add(string text, Func<Task> click)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 4), Padding = new Thickness(10, 3, 10, 3) };
            // Each click awaits through Run, so expected file and state errors become a message
            // instead of escaping the async event handler.
            button.Click += async (s, e) => await Run(click);
            Children.Add(button);
        }

        /// <summary>
        /// Wraps a synchronous action as an already completed task so both kinds share Run.
        /// </summary>
        private void Add(string text, Action click) { Add(text, () => { click(); return Task.FromResult(0); }); }

        private async Task Run(Func<Task> action)
        {
            try { await action(); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
            {
                message(BackupUi.T("Profils non disponibles : ", "Profiles unavailable: ") + exception.Message);
            }
        }

        private void Reload(string select)
        {
            // Entries that are null or have a blank name are dropped, then the rest are sorted
            // case-insensitively in the current culture.
            profiles = store.Read().Where(profile => profile != null && !string.IsNullOrWhiteSpace(profile.Name))
                .OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            reloading = true;
            try
            {
                names.ItemsSource = profiles;
                names.SelectedItem = select == null ? null : SlideshowProfileStore.Find(profiles, select);
                // When the requested name matches no stored profile, it stays in the text box so
                // the typed name is not lost.
                if (select != null && names.SelectedItem == null) names.Text = select;
            }
            finally { reloading = false; }
        }

        private SlideshowProfile Selected
        {
            // Falls back to the typed text, trimmed, so typing a stored name and pressing Load
            // works without picking it from the list.
            get { return names.SelectedItem as SlideshowProfile ?? SlideshowProfileStore.Find(profiles, (names.Text ?? "").Trim()); }
        }

        private Task Load()
        {
            SlideshowProfile profile = Selected;
            if (profile == null) { message(BackupUi.T("Choisissez un profil enregistré.", "Choose a saved profile.")); return Task.FromResult(0); }
            message(null);
            return apply(profile);
        }

        private void Save()
        {
            // A profile picked in the list gives its stored name; otherwise the typed text is
            // used, trimmed.
            string name = (names.SelectedItem is SlideshowProfile chosen ? chosen.Name : names.Text ?? "").Trim();
            if (name.Length == 0) { message(BackupUi.T("Donnez un nom au profil.", "Give the profile a name.")); return; }
            SlideshowProfile previous = SlideshowProfileStore.Find(profiles, name);
            // Replacing an existing profile asks first; any answer but Yes leaves everything
            // unchanged.
            if (previous != null && MessageBox.Show(owner, string.Format(BackupUi.T("Remplacer le profil « {0} » ?", "Replace the profile “{0}”?"), previous.Name),
                BackupUi.T("Profils", "Profiles"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SlideshowProfile profile = capture();
            // Keeps the stored name when replacing, so the entry being replaced keeps its exact
            // spelling.
            profile.Name = previous != null ? previous.Name : name;
            // False from the store is reported as a change from another window; the list is
            // reloaded in both cases, selecting the saved name.
            if (!store.Save(profile, previous))
                message(BackupUi.T("Le profil a changé dans une autre fenêtre : rechargé, enregistrez à nouveau.",
                    "The profile changed in another window: reloaded, save again."));
            else message(string.Format(BackupUi.T("Profil « {0} » enregistré.", "Profile “{0}” saved."), profile.Name));
            Reload(profile.Name);
        }

        private void Rename()
        {
            SlideshowProfile profile = Selected;
            if (profile == null) { message(BackupUi.T("Choisissez un profil enregistré.", "Choose a saved profile.")); return; }
            string name = (BackupUi.Prompt(owner, BackupUi.T("Renommer le profil", "Rename profile"), profile.Name) ?? "").Trim();
            if (name.Length == 0) return;
            bool? renamed = store.Rename(profile, name);
            if (renamed == null)
                message(string.Format(BackupUi.T("Un profil s’appelle déjà « {0} ».", "A profile is already named “{0}”."), name));
            else if (renamed == false)
                message(BackupUi.T("Le profil a changé dans une autre fenêtre.", "The profile changed in another window."));
            // Selects the new name only after a successful rename, otherwise the old one.
            Reload(renamed == true ? name : profile.Name);
        }

        private void Delete()
        {
            SlideshowProfile profile = Selected;
            // With nothing selected or typed that matches, Delete does nothing and shows no
            // message, unlike Load and Rename.
            if (profile == null) return;
            if (MessageBox.Show(owner, string.Format(BackupUi.T("Supprimer le profil « {0} » ?", "Delete the profile “{0}”?"), profile.Name),
                BackupUi.T("Profils", "Profiles"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (!store.Delete(profile))
                message(BackupUi.T("Le profil a changé dans une autre fenêtre.", "The profile changed in another window."));
            Reload(null);
        }
    }
}
