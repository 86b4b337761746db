/*
 * Saves comment and title edits for a selection of items. Each save method normalizes the text,
 * merges the selected items into distinct paths (ignoring case) and reads their current values. It
 * returns early when nothing would change; otherwise it writes the new values and, unless History
 * is replaying, records an undo and redo pair. WriteTitlesAsync writes each path on the thread
 * pool, sends one batched change notice and reports the outcome in the status bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ExplorateurPlus
{
    public sealed partial class FilePane
    {
        private async Task<bool> SaveCommentsAsync(FileItem[] selected, string text)
        {
            // This only warns. The write to Windows properties is still attempted. The dialogs
            // raise savingComments themselves while they wait here and lower it after, so it is
            // not a refusal.
            bool available = personalStore != null && personalStore.IsAvailable;
            if (!available) { Ui.Warning(this, BackupUi.T("Impossible d’ouvrir la mémoire persistante locale. Le commentaire est conservé provisoirement si le changement se fait avec l’option Rechercher.", "Cannot open the local persistent memory. The comment is stored temporarily when changed through Search."), IsDarkTheme(this)); }
            string comment = ItemComments.Normalize(text);
            // Paths are compared ignoring case, so items whose DisplayPath differs only in case
            // share one write.
            string[] paths = selected.Select(i => i.DisplayPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // This snapshot is taken before any write, because it serves both as the no-change
            // check and as the undo source. For example, with A holding "x", B holding "y" and a
            // new comment "y", both paths are written but undo keeps only A:"x".
            var values = selected
                .GroupBy(i => i.DisplayPath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => comments.Get(g.Key), StringComparer.OrdinalIgnoreCase);
            // An empty selection also passes All, so it returns true without writing.
            if (values.Values.All(v => v == comment)) return true;

            var newValues = paths.ToDictionary(p => p, p => comment, StringComparer.OrdinalIgnoreCase);
            bool ok = await WriteCommentsAsync(newValues);
            // Items get the raw text rather than the normalized comment, whatever ok is.
            foreach (FileItem item in selected) { ItemComments.SetMetadata(item, text); item.ClearMetadataBackend(); if (searching) item.SearchComment = text; }
            // While History.Running is set, the undo and redo actions are replaying, so recording
            // them again would add duplicate entries.
            if (History != null && !History.Running)
            {
                var undo = values.Where(p => p.Value != comment)
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                if (undo.Count > 0)
                    History.RecordApplied("les commentaires",
                        () => WriteCommentsAsync(undo),
                        () => WriteCommentsAsync(undo.ToDictionary(p => p.Key, p => comment, StringComparer.OrdinalIgnoreCase)));
            }
            return ok;
        }

        private async Task<bool> SaveTitlesAsync(FileItem[] selected, string text)
        {
            // The title dialog raises savingComments itself while it waits here, so the flag is
            // not a refusal; it keeps the dialog from closing during the write.
            bool available = personalStore != null && personalStore.IsAvailable;
            if (!available) { Ui.Warning(this, BackupUi.T("Impossible d’ouvrir la mémoire persistante locale. Le titre est conservé provisoirement si le changement se fait avec l’option Rechercher.", "Cannot open the local persistent memory. The title is stored temporarily when changed through Search."), IsDarkTheme(this)); }
            string title = ItemComments.NormalizeTitle(text);
            // Titles are keyed by PrimaryInfoPath, not DisplayPath, so items that share it
            // collapse into one write.
            string[] paths = selected.Select(i => PrimaryInfoPath(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var values = selected
                .GroupBy(i => PrimaryInfoPath(i), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => titles.Get(g.Key), StringComparer.OrdinalIgnoreCase);
            if (values.Values.All(v => v == title)) return true;

            var newValues = paths.ToDictionary(p => p, p => title, StringComparer.OrdinalIgnoreCase);
            bool ok = await WriteTitlesAsync(newValues);
            // Unlike comments, no item field is set here; only the cached metadata backend is
            // cleared.
            foreach (FileItem item in selected) item.ClearMetadataBackend();
            if (History != null && !History.Running)
            {
                var undo = values.Where(p => p.Value != title)
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                if (undo.Count > 0)
                    History.RecordApplied(BackupUi.T("les titres", "titles"),
                        () => WriteTitlesAsync(undo),
                        () => WriteTitlesAsync(undo.ToDictionary(p => p.Key, p => title, StringComparer.OrdinalIgnoreCase)));
            }
            return ok;
        }

        private async Task<bool> WriteTitlesAsync(Dictionary<string, string> values)
        {
            // The finally block lowers the flag even if the status or warning calls throw.
            savingComments = true;
            try
            {
                int ok = 0, failed = 0;
                var errors = new List<string>();
                status(BackupUi.T("Écriture du titre…", "Writing title…"));
                var shown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in values)
                {
                    try
                    {
                        string path = pair.Key;
                        string title = pair.Value;
                        // The write runs off the UI thread. True is counted as stored in the file;
                        // false is counted as kept by the application because the format cannot
                        // store a title.
                        bool embedded = await Task.Run(() =>
                            ItemComments.Write(path, title, personalStore, "System.Title"));
                        if (embedded) ok++; else failed++;
                        // Only paths whose write did not throw are recorded, and their titles are
                        // normalized the same way as the save methods.
                        shown[path] = ItemComments.NormalizeTitle(title);
                    }
                    catch (Exception ex) { errors.Add(Path.GetFileName(pair.Key) + " : " + ex.Message); }
                }
                // One notification covers the whole batch, and it is skipped when every write
                // threw.
                if (shown.Count > 0) ItemComments.Notify("System.Title", shown);
                // Errors take precedence and at most three are shown. One path gets a file-or-not
                // message. Otherwise both counts are shown: for example, three paths with two
                // embedded give 2 and 1.
                if (errors.Count > 0)
                    status(BackupUi.T("Titre non enregistré : ", "Title not saved: ")
                        + string.Join(" · ", errors.Take(3)));
                else if (values.Count == 1)
                    status(ok == 1
                        ? BackupUi.T("Titre enregistré dans le fichier.", "Title saved in the file.")
                        : BackupUi.T("Titre enregistré dans Browser++ (ce format ne le stocke pas).",
                            "Title saved in Browser++ (this format cannot store it)."));
                else status(string.Format(
                    BackupUi.T("Titres enregistrés : {0} dans les fichiers, {1} dans Browser++.",
                        "Titles saved: {0} in files, {1} in Browser++."), ok, failed));
                if (errors.Count > 0) Ui.Warning(this, BackupUi.T("Windows a refusé d’enregistrer le titre pour un élément sélectionné. Aucun titre n’a été écrit dans Browser++.", "Windows refused to save the title for one selected item. No title was written by Browser++."), IsDarkTheme(this));
                // A single thrown write makes the result false even if others succeeded; titles
                // that are not embedded do not.
                return errors.Count == 0;
            }
            finally { savingComments = false; }
        }
    }
}
