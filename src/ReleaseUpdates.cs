/*
 * OfferAsync drives one update check: it reads the page address from an embedded resource,
 * downloads the page on a worker thread with a size cap, lets Find pick at most one installer and
 * one manual link, and lets Newer keep those above the installed versions. Each remaining offer
 * then gets its own modal dialog, one after another. Reminders live in a JSON file under the
 * user's local application data, read once per check and rewritten after each remind-later choice.
 * The manual flag decides whether an empty or failed check is reported or kept silent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// The update offer: reads the publisher's download page, finds there the newest installer
    /// (.msi) and the newest illustrated manual (.pdf) by the version in their file names, and
    /// offers those newer than this program and its manual. "Remind me in 24 hours" is kept per
    /// kind in UpdateReminderState; the check from the Help menu ignores the reminders. The page's
    /// address is a setting: the resource ReleasePage.txt (empty: no check).
    /// </summary>
    internal static class ReleaseUpdates
    {
        const string AddressResource = "ReleasePage.txt";
        /// <summary>
        /// Cap on the page size, counted in characters as read, not in bytes.
        /// </summary>
        const int PageSizeLimit = 1024 * 1024;
        /// <summary>
        /// Captures an href value up to the first quote, '#' or '?', so query strings and fragments
        /// are dropped; unquoted href values are not matched.
        /// </summary>
        static readonly Regex Link = new Regex("href\\s*=\\s*[\"']([^\"'#?]+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Two to four dot-separated numbers: "2.10.3" matches, a lone "2" does not.
        /// </summary>
        static readonly Regex VersionText = new Regex(@"\d+(?:\.\d+){1,3}");

        static string ReminderPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Browser++", "rappel-mises-a-jour.json"); }
        }

        internal static async Task OfferAsync(Window owner, bool manual = false, Action<string> status = null)
        {
            // No address means no check at all; only a manual check says so.
            Uri page = PageAddress();
            if (page == null)
            {
                if (manual) Report(owner, status, L10n.T("Aucune adresse de mise à jour n’est configurée."), MessageBoxImage.Information);
                return;
            }
            List<ReleaseDownload> offers;
            try
            {
                // The blocking download runs on a pool thread so the window stays responsive while
                // the page loads.
                string text = await Task.Run(() => Download(page));
                offers = Newer(Find(text, page), Version.Parse(ApplicationVersion.Current), Version.Parse(IllustratedManual.Version)).ToList();
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is InvalidDataException || ex is UriFormatException)
            {
                // At startup a failed check stays silent; asked for, it is reported.
                if (manual) Report(owner, status, L10n.T("Vérification des mises à jour impossible : ") + ex.Message, MessageBoxImage.Warning);
                return;
            }
            // Reminders are read even for a manual check, since a remind-later choice below adds
            // to this state and saves it whole.
            UpdateReminderState reminders = ReadReminders();
            DateTime now = DateTime.UtcNow;
            if (!manual) offers = offers.Where(offer => reminders.IsDue(offer, now)).ToList();
            if (offers.Count == 0)
            {
                if (manual) Report(owner, status, L10n.T("Browser++ et son manuel sont à jour."), MessageBoxImage.Information);
                return;
            }
            if (status != null) status("");
            foreach (ReleaseDownload offer in offers)
            {
                // The window may have closed while an earlier offer was open.
                if (!owner.IsLoaded) return;
                switch (Ask(owner, offer))
                {
                    case Choice.Download:
                        // Download only opens the file's address through the shell, which hands it
                        // to the default browser; this code does not fetch the file itself.
                        try { Process.Start(new ProcessStartInfo(offer.Address.AbsoluteUri) { UseShellExecute = true }).Dispose(); }
                        catch (System.ComponentModel.Win32Exception ex) { MessageBox.Show(owner, ex.Message, "Browser++", MessageBoxButton.OK, MessageBoxImage.Warning); }
                        break;
                    case Choice.RemindLater:
                        // Saved at once after each choice, so a remind-later is kept even when the
                        // window closes before the remaining offers are shown.
                        reminders.RemindLater(offer, DateTime.UtcNow);
                        try { SaveReminders(reminders); }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        { MessageBox.Show(owner, L10n.T("Le rappel n’a pas pu être enregistré : ") + ex.Message, "Browser++", MessageBoxButton.OK, MessageBoxImage.Warning); }
                        break;
                }
            }
        }

        /// <summary>The page's address from the resource; null when it is missing or empty.</summary>
        static Uri PageAddress()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(AddressResource))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd().Trim();
                    Uri address;
                    // Empty or whitespace text, or text that is not an absolute address, gives
                    // null.
                    return Uri.TryCreate(text, UriKind.Absolute, out address) ? address : null;
                }
            }
        }

        static string Download(Uri page)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(page);
            request.UserAgent = "Browser++/" + ApplicationVersion.Current;
            request.Timeout = 15000;
            // Timeout bounds the wait for the response, ReadWriteTimeout each read of the body.
            request.ReadWriteTimeout = 15000;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // One character more than the limit lets ReadBlock tell an oversized page from one
                // exactly at it: 1,048,576 characters pass, 1,048,577 throw. ReadBlock keeps
                // reading until the buffer is full or the stream ends.
                var buffer = new char[PageSizeLimit + 1];
                int count = reader.ReadBlock(buffer, 0, buffer.Length);
                if (count > PageSizeLimit) throw new InvalidDataException(L10n.T("La page des versions est trop grande."));
                return new string(buffer, 0, count);
            }
        }

        /// <summary>
        /// The newest installer (.msi) and the newest manual (.pdf) linked from the page, each with
        /// the version written in its file name; links without a version are left aside.
        /// </summary>
        internal static List<ReleaseDownload> Find(string page, Uri pageAddress)
        {
            // Keyed by IsManual, so there is one slot for the installer and one for the manual,
            // and at most two results.
            var newest = new Dictionary<bool, ReleaseDownload>();
            foreach (Match link in Link.Matches(page ?? ""))
            {
                Uri address;
                // Relative links are resolved against the page address after HTML entities such as
                // &amp; are decoded; links that do not form an address are skipped.
                if (!Uri.TryCreate(pageAddress, WebUtility.HtmlDecode(link.Groups[1].Value.Trim()), out address)) continue;
                if (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp) continue;
                // The last path segment, unescaped so that %20 becomes a space, is the file name.
                string name = Uri.UnescapeDataString(address.Segments.Last());
                string extension = Path.GetExtension(name).ToLowerInvariant();
                if (extension != ".msi" && extension != ".pdf") continue;
                // The first version-like run in the name without its extension counts:
                // "setup-x64-2.4.1" gives 2.4.1, since "64" has no dot after it.
                Match number = VersionText.Match(Path.GetFileNameWithoutExtension(name));
                Version version;
                if (!number.Success || !Version.TryParse(number.Value, out version)) continue;
                bool isManual = extension == ".pdf";
                ReleaseDownload known;
                // A later link replaces the kept one only when strictly newer, so on a tie the
                // first link on the page wins; comparing normalized versions makes 2.4 and 2.4.0 a
                // tie.
                if (!newest.TryGetValue(isManual, out known) || Normalized(version) > Normalized(known.Version))
                    newest[isManual] = new ReleaseDownload(isManual, version, number.Value, address);
            }
            // false sorts before true, so the installer comes before the manual.
            return newest.Values.OrderBy(download => download.IsManual).ToList();
        }

        /// <summary>The releases newer than the program (installer) and than its manual (PDF).</summary>
        internal static IEnumerable<ReleaseDownload> Newer(IEnumerable<ReleaseDownload> found, Version program, Version manual)
        {
            // Strictly newer only: an equal normalized version is not offered.
            return found.Where(download => Normalized(download.Version) > Normalized(download.IsManual ? manual : program));
        }

        /// <summary>Missing parts count as 0, so 1.2 and 1.2.0.0 are the same version.</summary>
        static Version Normalized(Version version)
        {
            // Build and Revision are -1 when absent; Math.Max turns them into 0, so 1.2 becomes
            // 1.2.0.0.
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        static UpdateReminderState ReadReminders()
        {
            try
            {
                // A missing file, or one that cannot be read or parsed, gives a fresh, empty state
                // instead of an error.
                if (File.Exists(ReminderPath))
                    return new JavaScriptSerializer().Deserialize<UpdateReminderState>(File.ReadAllText(ReminderPath, Encoding.UTF8)) ?? new UpdateReminderState();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException) { }
            return new UpdateReminderState();
        }

        static void SaveReminders(UpdateReminderState reminders)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ReminderPath));
            // The new content goes to a temporary file first, so an existing reminder file is not
            // left half written.
            string temporary = ReminderPath + ".tmp";
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(reminders), Encoding.UTF8);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(ReminderPath)) File.Replace(temporary, ReminderPath, null);
            else File.Move(temporary, ReminderPath);
        }

        static void Report(Window owner, Action<string> status, string text, MessageBoxImage image)
        {
            if (status != null) status(text);
            MessageBox.Show(owner, text, L10n.T("Mises à jour"), MessageBoxButton.OK, image);
        }

        enum Choice { Close, Download, RemindLater }

        static Choice Ask(Window owner, ReleaseDownload offer)
        {
            // Stays Close unless a button sets it, so closing the window from its title bar counts
            // as Close.
            var choice = Choice.Close;
            Window dialog = Ui.Dialog(owner, L10n.T("Mise à jour disponible"), 520);
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(Ui.Text(offer.IsManual
                ? L10n.F("Une nouvelle version du mode d’emploi détaillé (PDF) est disponible : {0}.", offer.PublishedVersion)
                : L10n.F("Une nouvelle version de Browser++ est disponible : {0} (version installée : {1}).", offer.PublishedVersion, ApplicationVersion.Current), 14, "#192C43"));
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Action<string, Choice> add = (label, value) =>
            {
                Button button = Ui.Button(label, () => { choice = value; dialog.Close(); });
                button.Margin = new Thickness(8, 0, 0, 0);
                button.Padding = new Thickness(10, 6, 10, 6);
                // Enter presses Download, and the next line makes Escape press Close.
                if (value == Choice.Download) button.IsDefault = true;
                if (value == Choice.Close) button.IsCancel = true;
                actions.Children.Add(button);
            };
            add("Télécharger", Choice.Download);
            add("Me le rappeler dans 24 h", Choice.RemindLater);
            add("Fermer", Choice.Close);
            panel.Children.Add(actions);
            dialog.Content = panel;
            // ShowDialog blocks until a button or the title bar closes the dialog; the choice
            // captured by the button lambdas is then returned.
            dialog.ShowDialog();
            return choice;
        }
    }
}
