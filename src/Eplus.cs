/*
 * Resolves MAC addresses to vendor names through a prefix table, and runs batch media conversions
 * behind a modal progress dialog. MacVendors builds its table once under a lock. It prefers a
 * downloaded CSV in the user's folder with more than 10000 prefixes and otherwise falls back to an
 * embedded gzip resource. UpdateAsync downloads and checks a new CSV, swaps it into place, then
 * clears the table so the next lookup reloads it. MediaBatchDialog gathers a folder and an option,
 * then runs the caller's delegate on a worker thread. MediaBatch.Run converts sources one by one
 * into a MediaBatchResult, reporting (items done, current file, item percent).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Net;

namespace ExplorateurPlus {
  // Base du constructeur de chaque adresse MAC
  internal static class MacVendors {
    internal const string DownloadUrl = "https://standards-oui.ieee.org/oui/oui.csv";
    /// <summary>
    /// Guards table and source, which the UI and UpdateAsync's pool thread both read and reset.
    /// </summary>
    private static readonly object gate = new object();
    /// <summary>
    /// Null means not loaded yet: Table fills it and UpdateAsync sets it back to null to force a
    /// reload.
    /// </summary>
    private static Dictionary<string, string> table;
    private static string source = "";
    /// <summary>
    /// Table reads the downloaded registry from this path and UpdateAsync writes it there.
    /// </summary>
    internal static string UserFile {
      get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraviNix", "oui.csv"); }
    }
    /// <summary>
    /// Keeps only hex digits, uppercased, so "00-1a-2B:…" becomes "001A2B…". The first six digits
    /// are the key, and fewer than six hex digits give an empty string.
    /// </summary>
    internal static string Lookup(string mac) {
      StringBuilder hex = new StringBuilder(12);
      string value = mac ?? "";
      for (int i = 0; i < value.Length; i++) {
        char c = value[i];
        if (Uri.IsHexDigit(c)) hex.Append(Char.ToUpperInvariant(c));
      }
      if (hex.Length < 6) return "";
      // The first two hex digits form the first octet. For "3A…", 0x3A & 0x02 is 2, so a private
      // label is returned without any table lookup.
      int firstHextet = Int32.Parse(hex.ToString(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
      // Bit administré localement : adresse privée générée par l’appareil.
      if ((firstHextet & 0x02) != 0) return BackupUi.T("Adresse privée", "Private address");
      // An unknown prefix yields an empty string.
      string name;
      return Table().TryGetValue(hex.ToString(0, 6), out name) ? name : "";
    }
    internal static string SourceText {
      // Calls Table first so the text describes the loaded table rather than the empty starting
      // value.
      get { Table(); lock (gate) { return source; } }
    }
    /// <summary>
    /// Loads only on the first call and caches the result. The whole load runs inside the lock, so
    /// concurrent callers wait instead of loading twice.
    /// </summary>
    private static Dictionary<string, string> Table() {
      lock (gate) {
        if (table != null) return table;
        try {
          // The user file counts only when more than 10000 prefixes parse. A smaller or unreadable
          // file is ignored, since its exception is swallowed, and the built-in data is used.
          if (File.Exists(UserFile)) {
            Dictionary<string, string> imported = ParseCsv(File.ReadAllText(UserFile, Encoding.UTF8));
            if (imported.Count > 10000) {
              table = imported;
              // The label pairs the file's last write time, as a short date in the current
              // culture, with the prefix count.
              source = String.Format(BackupUi.T("Base IEEE du {0} · {1} préfixes", "IEEE database of {0} · {1} prefixes"), File.GetLastWriteTime(UserFile).ToString("d", System.Globalization.CultureInfo.CurrentCulture), table.Count);
              return table;
            }
          }
        } catch (Exception) {}
        // Keys are already uppercase, so ordinal comparison is enough.
        table = new Dictionary<string, string>(StringComparer.Ordinal);
        try {
          // Each resource line is a six-character prefix, a tab, then the vendor name. If the
          // resource is missing or corrupt, the exception is swallowed and the table keeps
          // whatever was read, possibly nothing, so lookups return "".
          using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Oui.tsv.gz"))
          using (GZipStream decompressed = new GZipStream(input, CompressionMode.Decompress))
          using (StreamReader reader = new StreamReader(decompressed, Encoding.UTF8)) {
            string line;
            while ((line = reader.ReadLine()) != null) {
              int colon = line.IndexOf('\t');
              // A repeated prefix overwrites the earlier line here, whereas ParseCsv keeps the
              // first one.
              if (colon == 6) table[line.Substring(0, 6)] = line.Substring(7);
            }
          }
        } catch (Exception) {}
        source = String.Format(BackupUi.T("Base intégrée · {0} préfixes", "Built-in database · {0} prefixes"), table.Count);
        return table;
      }
    }
    /// <summary>
    /// Takes the first three CSV fields of each line and uses the second as the prefix. Only
    /// six-hex-digit prefixes with a non-empty name are kept, and the first occurrence wins.
    /// </summary>
    private static Dictionary<string, string> ParseCsv(string text) {
      Dictionary<string, string> imported = new Dictionary<string, string>(StringComparer.Ordinal);
      using (StringReader reader = new StringReader(text)) {
        string line;
        while ((line = reader.ReadLine()) != null) {
          List<string> fields = Fields(line, 3);
          if (fields.Count < 3) continue;
          string assignment = fields[1].Trim().ToUpperInvariant();
          if (assignment.Length == 6 && IsHex(assignment) && fields[2].Trim().Length > 0 && !imported.ContainsKey(assignment))
            imported[assignment] = fields[2].Trim();
        }
      }
      return imported;
    }
    private static bool IsHex(string value) {
      foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
      return true;
    }
    /// <summary>
    /// A CSV splitter that honours double quotes and stops once the wanted number of fields is
    /// read. With `a,"b ""c""",d,e` and wanted 3, it returns a, b "c" and d, and never reaches e.
    /// Commas inside quotes stay in the field.
    /// </summary>
    private static List<string> Fields(string line, int wanted) {
      List<string> fields = new List<string>();
      StringBuilder current = new StringBuilder();
      bool quoted = false;
      for (int i = 0; i < line.Length && fields.Count < wanted; i++) {
        char c = line[i];
        if (quoted) {
          if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
          else if (c == '"') quoted = false;
          else current.Append(c);
        } else if (c == '"') quoted = true;
        else if (c == ',') { fields.Add(current.ToString()); current.Clear(); }
        else current.Append(c);
      }
      // The text after the last comma becomes a field only when fewer than wanted were found. A
      // line without commas gives one field, which ParseCsv skips.
      if (fields.Count < wanted) fields.Add(current.ToString());
      return fields;
    }
    /// <summary>
    /// All the work runs on the thread pool. Network, size and format failures surface through the
    /// returned Task, and on success it returns the number of prefixes parsed.
    /// </summary>
    internal static System.Threading.Tasks.Task<int> UpdateAsync() {
      return System.Threading.Tasks.Task.Run(delegate {
        // Adds TLS 1.2 to the process-wide allowed protocols without removing any others.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(DownloadUrl);
        request.UserAgent = "Browser++/" + ApplicationVersion.Current;
        request.Timeout = 60000;
        request.ReadWriteTimeout = 60000;
        request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        string text;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
          // ContentLength is -1 when the server sends none, so this only rejects a declared size
          // above 64 MiB.
          if (response.ContentLength > 64L * 1024L * 1024L) throw new InvalidDataException(BackupUi.T("Fichier IEEE trop volumineux.", "IEEE file too large."));
          text = reader.ReadToEnd();
        }
        Dictionary<string, string> parsed = ParseCsv(text);
        // Rejects the download before anything on disk is touched, so a bad download leaves the
        // existing file in place.
        if (parsed.Count < 10000) throw new InvalidDataException(BackupUi.T("Le fichier reçu ne ressemble pas au registre OUI de l’IEEE.", "The downloaded file does not look like the IEEE OUI registry."));
        string directory = System.IO.Path.GetDirectoryName(UserFile);
        Directory.CreateDirectory(directory);
        // Writes to a random name in the same folder and then replaces or moves it over the
        // target, so the user file is never half written. The finally block removes the temporary
        // file if that step failed.
        string temporary = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
        try {
          File.WriteAllText(temporary, text, new UTF8Encoding(false));
          if (File.Exists(UserFile)) File.Replace(temporary, UserFile, null);
          else File.Move(temporary, UserFile);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        // Runs only after the new file is in place, so the next Lookup or SourceText reloads from
        // it.
        lock (gate) { table = null; }
        return parsed.Count;
      });
    }
  }
  /// <summary>
  /// Processed is derived, so it counts every handled source, whether created, unchanged or failed.
  /// </summary>
  internal sealed class MediaBatchResult {
    internal readonly List<string> Created = new List<string>();
    internal readonly List<Tuple<string, string>> Errors = new List<Tuple<string, string>>();
    internal int Processed { get { return Created.Count + Unchanged + Errors.Count; } }
    internal int Unchanged;
    internal long BytesSaved;
    internal bool Cancelled;
  }
  internal static class MediaBatch {
    /// <summary>
    /// convert returns (created path, bytes saved), and a null path counts as unchanged. An
    /// OperationCanceledException stops the loop without recording the item. Any other exception
    /// records the file and its message, and the loop continues.
    /// </summary>
    internal static MediaBatchResult Run(string[] sources, System.Threading.CancellationToken token, IProgress<Tuple<int, string, int>> progress, Func<string, IProgress<int>, Tuple<string, long>> convert) {
      MediaBatchResult result = new MediaBatchResult();
      foreach (string source in sources) {
        if (token.IsCancellationRequested) break;
        // Captured before the call so that per-item reports carry the count of items finished
        // before this one.
        int done = result.Processed;
        progress.Report(Tuple.Create(done, source, 0));
        try {
          // The item percent is capped at 99 so an item never looks complete before it is counted.
          Tuple<string, long> created = convert(source, new ItemProgress(delegate(int percent) { progress.Report(Tuple.Create(done, source, Math.Min(99, percent))); }));
          if (created.Item1 == null) result.Unchanged++; else { result.Created.Add(created.Item1); result.BytesSaved += created.Item2; }
        } catch (OperationCanceledException) {
          break;
        } catch (Exception problem) { result.Errors.Add(Tuple.Create(source, problem.Message)); }
        progress.Report(Tuple.Create(result.Processed, source, 0));
      }
      // True when the loop ended early, through the token or a cancellation exception. For
      // example, 5 sources with 3 handled gives Cancelled.
      result.Cancelled = result.Processed < sources.Length;
      return result;
    }
    /// <summary>
    /// Forwards each value synchronously, on the thread that reports it.
    /// </summary>
    private sealed class ItemProgress : IProgress<int> {
      readonly Action<int> next;
      internal ItemProgress(Action<int> callback) { next = callback; }
      public void Report(int value) { next(value); }
    }
  }
  internal static class MediaBatchDialog {
    /// <summary>
    /// The run delegate receives the folder, the token, a status-text progress, a count progress
    /// and the option state.
    /// </summary>
    internal static bool Show(System.Windows.Window owner, string title, string heading, string explanation, string action, int total, string destination, bool chooseFolder, Func<string, System.Threading.CancellationToken, IProgress<string>, IProgress<Tuple<int, string, int>>, bool, MediaBatchResult> run, System.Windows.Controls.CheckBox option = null) {
      System.Windows.Window dialog = Ui.Dialog(owner, title, 580);
      System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(22) };
      panel.Children.Add(Ui.Text(heading, 16, "#192C43"));
      panel.Children.Add(Ui.Text(explanation, 13, "#64748B"));
      // The row is always built but hidden unless chooseFolder is set. The folder is still read
      // from the text box, so destination is used as given.
      System.Windows.Controls.DockPanel folderRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 14), Visibility = chooseFolder ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed };
      System.Windows.Controls.TextBox folder = new System.Windows.Controls.TextBox { Text = destination, IsReadOnly = true, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
      System.Windows.Controls.Button browse = Ui.Button(BackupUi.T("Choisir un dossier…", "Choose a folder…"), delegate { string chosen = BackupUi.Folder(dialog, folder.Text); if (chosen != null) folder.Text = chosen; });
      System.Windows.Controls.DockPanel.SetDock(browse, System.Windows.Controls.Dock.Right);
      folderRow.Children.Add(browse); folderRow.Children.Add(folder);
      if (chooseFolder) { string label = BackupUi.T("Dossier de destination", "Destination folder"); panel.Children.Add(Ui.Text(label, 13, "#192C43")); System.Windows.Automation.AutomationProperties.SetName(folder, label); }
      panel.Children.Add(folderRow);
      if (option != null) panel.Children.Add(option);
      System.Windows.Controls.TextBlock status = Ui.Text("", 13, "#64748B"); panel.Children.Add(status);
      System.Windows.Controls.ProgressBar progress = new System.Windows.Controls.ProgressBar { Height = 8, Maximum = 100, IsIndeterminate = true, Visibility = System.Windows.Visibility.Collapsed, Margin = new System.Windows.Thickness(0, 0, 0, 14) };
      panel.Children.Add(progress);
      System.Windows.Controls.TextBlock details = Ui.Text("", 12, "#192C43");
      System.Windows.Controls.ScrollViewer report = new System.Windows.Controls.ScrollViewer { Content = details, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, MaxHeight = 220, Visibility = System.Windows.Visibility.Collapsed };
      panel.Children.Add(report);
      System.Windows.Controls.StackPanel buttons = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
      panel.Children.Add(buttons);
      dialog.Content = panel;
      MediaBatchResult finalResult = null;
      using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource()) {
        bool running = false, finished = false;
        // During a run this button cancels instead of closing. The Closing handler likewise turns
        // a close attempt into a cancel, so the window stays open until the worker returns.
        System.Windows.Controls.Button close = Ui.Button("Annuler", delegate { if (running) cancellation.Cancel(); else dialog.Close(); }), start = new System.Windows.Controls.Button { Content = action, IsDefault = true };
        buttons.Children.Add(start); buttons.Children.Add(close);
        dialog.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) { if (!running) return; args.Cancel = true; cancellation.Cancel(); };
        start.Click += async delegate {
        // Control values are read here on the UI thread because the worker cannot touch controls.
        string chosenFolder = folder.Text, finishedStatus = null;
        bool optionChecked = option != null && option.IsChecked == true;
        running = true; start.IsEnabled = browse.IsEnabled = false; progress.Visibility = System.Windows.Visibility.Visible; status.Text = BackupUi.T("Préparation…", "Preparing…");
        if (option != null) option.IsEnabled = false;
        // Created on the UI thread so callbacks run there. The finished flag drops late updates
        // that would overwrite the final summary.
        IProgress<string> activity = new System.Progress<string>(delegate(string value) {
          if (!finished) status.Text = progress.IsIndeterminate ? value : value + " · " + progress.Value + " %";
        });
        IProgress<Tuple<int, string, int>> updates = new System.Progress<Tuple<int, string, int>>(delegate(Tuple<int, string, int> point) {
          if (finished) return;
          // Overall percent is (100 × done + item percent) / total. With total 4, done 1 and item
          // 50, that gives 150 / 4 = 37.
          int percent = (int)((100L * point.Item1 + point.Item3) / total);
          progress.IsIndeterminate = false;
          progress.Value = percent;
          status.Text = String.Format(BackupUi.T("{0}/{1} traité(s) · {2} % · {3}", "{0}/{1} processed · {2}% · {3}"), point.Item1, total, percent, System.IO.Path.GetFileName(point.Item2));
        });
        try {
          finalResult = await System.Threading.Tasks.Task.Run(delegate {
            // Checked on the worker, so a missing folder becomes an exception that is shown as the
            // failure message.
            if (!Directory.Exists(chosenFolder)) throw new DirectoryNotFoundException(BackupUi.T("Dossier de destination inaccessible.", "The destination folder is unavailable."));
            return run(chosenFolder, cancellation.Token, activity, updates, optionChecked);
          }, cancellation.Token);
        } catch (Exception problem) {
          // After a cancel any exception is treated as cancellation, and finishedStatus stays
          // null.
          if (!cancellation.IsCancellationRequested) finishedStatus = problem.Message;
        } finally { running = false; finished = true; }
        start.Visibility = System.Windows.Visibility.Collapsed; close.Content = L10n.T("Fermer"); close.IsDefault = true;
        progress.IsIndeterminate = false;
        // A null result means the run threw or was cancelled before returning.
        if (finalResult == null) { status.Text = finishedStatus == null ? BackupUi.T("Traitement annulé.", "Cancelled.") : BackupUi.T("Traitement impossible.", "Unable to process the files."); details.Text = finishedStatus ?? ""; }
        else {
          // For example, 3 processed out of 4 gives 75.
          progress.Value = 100L * finalResult.Processed / total;
          string label = finalResult.Cancelled ? BackupUi.T("Traitement annulé", "Cancelled") : BackupUi.T("Traitement terminé", "Complete");
          status.Text = label + " · " + progress.Value + " % · " + String.Format(BackupUi.T("{0} créé(s) · {1} erreur(s)", "{0} created · {1} error(s)"), finalResult.Created.Count, finalResult.Errors.Count);
          if (finalResult.Unchanged > 0) status.Text += String.Format(BackupUi.T(" · {0} sans gain", " · {0} with no savings"), finalResult.Unchanged);
          if (finalResult.BytesSaved > 0) status.Text += String.Format(BackupUi.T(" · Gain total {0}", " · Total savings {0}"), Ui.FormatBytes(finalResult.BytesSaved));
          // Shows the name of the created file only when there is exactly one. Errors follow as
          // the file name then its message, with a blank line between entries.
          details.Text = finalResult.Created.Count == 1 ? System.IO.Path.GetFileName(finalResult.Created[0]) : "";
          if (finalResult.Errors.Count > 0) details.Text += Environment.NewLine + String.Join(Environment.NewLine + Environment.NewLine, System.Linq.Enumerable.Select(finalResult.Errors, delegate(Tuple<string, string> entry) { return System.IO.Path.GetFileName(entry.Item1) + Environment.NewLine + entry.Item2; }));
        }
        // The scrolling report appears only when there is text to show.
        report.Visibility = String.IsNullOrWhiteSpace(details.Text) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        close.Focus();
        };
        dialog.ShowDialog();
      }
      // True only when at least one file was created.
      return finalResult != null && finalResult.Created.Count > 0;
    }
  }
}
