/*
 * Adds three features to the file pane: a modal dialog that creates a folder in the displayed
 * directory, background loops that fill in entry counts and folder sizes for listed rows, and a
 * dialog that edits comments on the selected items. The new-folder dialog stays open while
 * creation runs. Afterwards it refreshes and selects the new folder only if the pane still shows
 * the same directory and no navigation is pending. The count and size loops stop quietly once
 * their token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace ExplorateurPlus {
  public sealed partial class FilePane : Border {
    /// <summary>
    /// The Create handler does the work inside the dialog and sets DialogResult only after a path
    /// comes back, so ShowDialog returns true only when a folder was created.
    /// </summary>
    async Task NewDirectoryAsync() {
      if (!CanCreateFolderInPane()) return;
      string parent = CurrentPath, created = null;
      var dialog = Ui.Dialog(Window.GetWindow(this), BackupUi.T("Nouveau dossier", "New folder"), 580);
      var content = new StackPanel { Margin = new Thickness(22) };
      content.Children.Add(BackupUi.Label(BackupUi.T("Créer dans le dossier affiché", "Create in the displayed folder")));
      content.Children.Add(Ui.Text(parent, 13, "#64748B"));
      string folderNameLabel = BackupUi.T("Nom du dossier", "Folder name");
      content.Children.Add(BackupUi.Label(folderNameLabel));
      var input = BackupUi.Input("", double.NaN);
      input.Name = "NewPaneFolderName";
      AutomationProperties.SetName(input, folderNameLabel);
      content.Children.Add(input);
      var feedback = BackupUi.Label("");
      feedback.Visibility = Visibility.Collapsed;
      content.Children.Add(feedback);
      var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
      // Create gets an empty action here because its real handler is attached below, where it can
      // reach the creating flag and the feedback label.
      var create = BackupUi.Button(BackupUi.T("Créer", "Create"), () => { }, true); create.IsDefault = true;
      var cancel = BackupUi.Button("Annuler", () => dialog.Close(), false); cancel.IsCancel = true;
      buttons.Children.Add(create); buttons.Children.Add(cancel); content.Children.Add(buttons);
      dialog.Content = content; dialog.Loaded += (s, e) => { input.Focus(); input.SelectAll(); };
      // Cancelling Closing while creation runs stops Escape or the close box from dismissing the
      // dialog before created is set.
      bool creating = false; dialog.Closing += (s, e) => { if (creating) e.Cancel = true; };
      create.Click += async (s, e) => {
        if (creating) return;
        // The name is read before the input is disabled, and the background task uses this copy
        // rather than the TextBox.
        string name = input.Text;
        creating = true; create.IsEnabled = cancel.IsEnabled = input.IsEnabled = false;
        feedback.Visibility = Visibility.Visible; feedback.Text = BackupUi.T("Création du dossier…", "Creating folder…");
        try {
          if (!FileOperationAllowed) throw new InvalidOperationException(BackupUi.T("Attendez la fin de l’opération en cours.", "Wait for the current operation to finish."));
          // The folder is created off the UI thread. If it throws, created stays null and the base
          // exception's message is shown instead.
          created = await Task.Run(() => FileOps.CreateFolder(parent, name));
        }
        catch (Exception ex) { feedback.Text = BackupUi.T("Création impossible. ", "Cannot create folder. ") + ex.GetBaseException().Message; }
        finally { creating = false; create.IsEnabled = cancel.IsEnabled = input.IsEnabled = true; }
        // On failure the dialog stays open with the error text, and the name is reselected so it
        // can be retyped.
        if (created != null) dialog.DialogResult = true;
        else { input.Focus(); input.SelectAll(); }
      };
      if (dialog.ShowDialog() != true) return;
      status(BackupUi.T("Dossier créé. ", "Folder created. ") + created);
      // A pending navigation or a different current path (compared case-insensitively) means the
      // view has moved on, so it is left alone.
      if (navigationCancellation != null || !string.Equals(CurrentPath, parent, StringComparison.OrdinalIgnoreCase)) return;
      // While searching, the search is rerun instead of navigating, so the result list is rebuilt.
      if (searching) { StartSearch(); return; }
      if (!await NavigateAsync(parent, false, true)) return;
      // The match is an exact ordinal comparison with the returned path, so a differently cased
      // listing selects nothing.
      var item = Files.Items.Cast<FileItem>().FirstOrDefault(x => x.FullPath == created);
      if (item != null) { Files.SelectedItem = item; Files.ScrollIntoView(item); }
    }

    /// <summary>
    /// Callers cannot await this async void method, so the catch-all keeps exceptions from
    /// escaping. The token is checked around each await so rows from a replaced listing are not
    /// updated.
    /// </summary>
    async void CountDirectoryEntriesAsync(List<FileItem> rows, CancellationToken token) {
      try {
        foreach (var item in rows) {
          if (token.IsCancellationRequested) return;
          var counts = await FolderFileCounts.CountAsync(item.FullPath, token);
          if (token.IsCancellationRequested) return;
          item.SetEntryCount(counts);
        }
      } catch {
        // Entry counts are supplementary. Missing or protected folders leave the row blank.
      }
    }

    /// <summary>
    /// Folders are measured one at a time in list order. The token is not passed to MeasureAsync,
    /// so cancellation only takes effect between folders.
    /// </summary>
    async void MeasureFolderSizesAsync(List<FileItem> rows, CancellationToken token) {
      try {
        Stopwatch sw = Stopwatch.StartNew();
        bool pendingResort = false;
        foreach (var item in rows) {
          if (token.IsCancellationRequested) return;
          var result = await FolderSizes.MeasureAsync(item.FullPath);
          if (token.IsCancellationRequested) return;
          item.SetFolderSize(result);
          // When sorted by size, reorder the rows at most every 600 ms rather than after each folder.
          if (sortKey == "Length") {
            pendingResort = true;
            // If folders finish at 200, 500 and 700 ms, the first two only set pendingResort, and
            // the third resorts and restarts the clock.
            if (sw.ElapsedMilliseconds >= 600) { ResortKeepingScroll(); pendingResort = false; sw.Restart(); }
          }
        }
        // This final resort covers rows measured since the last throttled resort.
        if (pendingResort && !token.IsCancellationRequested) ResortKeepingScroll();
      } catch (Exception e) {
        // After cancellation, errors are not reported because their listing has been replaced.
        if (!token.IsCancellationRequested) status(L10n.T("Taille des dossiers indisponible : ") + e.Message);
      }
    }

    void ShowCommentsBox() {
      // Only items accepted by FileOps.CanComment are edited. If none qualify, no dialog is shown.
      var selected = Files.SelectedItems.Cast<FileItem>().Where(FileOps.CanComment).ToArray();
      if (selected.Length == 0) return;
      // When the selected items carry different comments, the field starts empty and Clear is
      // enabled so all of them can be wiped together.
      bool mixed = selected.Select(x => ItemComments.Get(x.FullPath, x.Comment)).Distinct(StringComparer.Ordinal).Count() > 1;
      bool hadNote = !mixed && selected.Length == 1 && !string.IsNullOrEmpty(ItemComments.Get(selected[0].FullPath, selected[0].Comment));
      var dialog = Ui.Dialog(Window.GetWindow(this), BackupUi.T("Commentaire du fichier", "File comment"), 600, 380);
      // These are declared early so run can capture them. They are assigned before any click can
      // invoke run.
      Button save = null, clear = null;
      Func<string, Task> run = async text => {
        save.IsEnabled = clear.IsEnabled = false;   // prevents another simultaneous write
        try {
          // The dialog closes only if the save reports success and it is still open. Otherwise it
          // stays open for a retry.
          if (await SaveCommentsAsync(selected, text) && dialog.IsVisible) dialog.DialogResult = true;
        } finally { if (dialog.IsVisible) { save.IsEnabled = clear.IsEnabled = true; } }
      };
      var content = new StackPanel { Margin = new Thickness(22) };
      content.Children.Add(BackupUi.Label(L10n.TxtCommentMessage));
      content.Children.Add(Ui.Text(selected.Length == 1 ? selected[0].Name :
                                    BackupUi.T("Nombre d'éléments : ", "Item count: ") + selected.Length, 13, "#64748B"));
      var input = BackupUi.Input("", 120); input.TextWrapping = TextWrapping.Wrap;
      input.AcceptsReturn = true; input.MaxLength = 1000; input.Text = mixed ? "" : ItemComments.Get(selected[0].FullPath, selected[0].Comment);
      input.CaretIndex = input.Text.Length; content.Children.Add(input);
      var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
      save = BackupUi.Button(BackupUi.T("Enregistrer", "Save"), async () => await run(input.Text), true); save.IsDefault = true;
      clear = BackupUi.Button(L10n.T("Effacer"), async () => await run(""), false); clear.IsEnabled = hadNote || mixed;
      var cancel = BackupUi.Button(L10n.T("Fermer"), () => dialog.Close(), false); cancel.IsCancel = true;
      buttons.Children.Add(save); buttons.Children.Add(clear); buttons.Children.Add(cancel); content.Children.Add(buttons);
      dialog.Content = content;
      // Keyboard focus to the comment field and cursor at the end of the existing text.
      dialog.Loaded += (s, e) => { input.Focus(); input.CaretIndex = input.Text.Length; };
      dialog.ShowDialog();
    }

    /// <summary>
    /// True from the start of a batch until its finally block, even when a write throws.
    /// </summary>
    bool savingComments = false;
    async Task<bool> SaveCommentsAsync(Dictionary<string, string> values) {
      savingComments = true;
      int written = 0, essentialCount = 0; var errors = new List<string>();
      try {
        // The progress message appears only for batches or when a path is an existing file, so a
        // single folder comment skips it.
        if (values.Count > 1 || values.Keys.Any(File.Exists))
          status(BackupUi.T("Écriture du commentaire…", "Writing comment…"));
        var tagged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in values) {
          try {
            var path = item.Key; string text = item.Value;
            var result = await Task.Run(() => ItemComments.Write(path, text, personalStore));
            // The status messages below treat true as stored inside the file and false as kept in
            // the program's own store.
            if (result) written++; else essentialCount++;
            // Only paths that did not throw are added, with normalized text, so Notify fires once
            // for the whole batch.
            tagged[path] = ItemComments.Normalize(text);
          } catch (Exception ex) { errors.Add(Path.GetFileName(item.Key) + " : " + ex.Message); }
        }
        if (tagged.Count > 0) ItemComments.Notify(tagged);
        // At most the first three errors are shown, joined with " · ".
        if (errors.Count > 0) status(BackupUi.T("Commentaire non enregistré : ", "Comment not saved: ") + string.Join(" · ", errors.Take(3)));
        else if (values.Count == 1)
          status(written == 1 ? BackupUi.T("Commentaire enregistré dans le fichier.", "Comment saved in the file.") : BackupUi.T("Commentaire enregistré dans Browser++ (ce format ne le stocke pas).", "Comment saved in Browser++ (this format cannot store it)."));
        else status(string.Format(BackupUi.T("Commentaires enregistrés : {0} dans les fichiers, {1} dans Browser++.", "Comments saved: {0} in files, {1} in Browser++."), written, essentialCount));
        // Any failed path makes this false, even if other writes succeeded.
        return errors.Count == 0;
      } finally { savingComments = false; }
    }
  }
}
