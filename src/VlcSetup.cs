/*
 * Offers to install VLC through winget and tells the user how it went. OfferAsync returns true at
 * once when VlcRuntime reports VLC available. Otherwise it reads a stored choice and asks at most
 * once per session unless forced, saving a No or Later answer with a seven-day reminder. On Yes it
 * runs winget silently on a worker thread while a progress window that refuses to close stays up.
 * The result is judged by checking VLC availability again, and winget's exit code appears only in
 * the failure message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>Proposes installing VLC, the optional playback engine of the video pop-out player.
    /// Mirrors the FFmpeg offer: asked at most once per session, reminded after a week,
    /// and remembered through its own choice file.</summary>
    public static class VlcSetup
    {
        /// <summary>
        /// Set by the first shown prompt; for the rest of the process only a forced call gets past
        /// it.
        /// </summary>
        static bool offered;
        /// <summary>
        /// True while winget runs; it makes a second OfferAsync return false and keeps the progress
        /// window from closing.
        /// </summary>
        static bool working;

        public static string ChoiceFile
        {
            // Kept under the per-user LocalApplicationData folder, separate from the FFmpeg choice
            // file.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraviNix", "vlc-choice.xml"); }
        }

        // Finds winget.exe in the WindowsApps folder or on PATH. Missing is a normal
        // answer here; that case offers the official download page.
        static string Winget()
        {
            // The per-user WindowsApps location is tried before any PATH entry.
            string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");
            if (File.Exists(store)) return store;
            // PATH entries may be quoted or padded. A relative entry, which would resolve against the
            // working folder, is skipped, and so is one with invalid path characters.
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // An empty PATH entry trims to an empty string, which is not rooted and is skipped
                // like a relative one.
                try { string dir = folder.Trim().Trim('"'); if (!Path.IsPathRooted(dir)) continue; string file = Path.Combine(dir, "winget.exe"); if (File.Exists(file)) return file; }
                catch (ArgumentException) { }
            }
            return null;
        }

        public static async Task<bool> OfferAsync(Window owner, bool force = false)
        {
            if (working) return false;
            if (VlcRuntime.Available)
            {
                // A forced call confirms that VLC is present; forced or not, this path returns
                // true.
                if (force) MessageBox.Show(owner, BackupUi.T("VLC est déjà installé.", "VLC is already installed."));
                return true;
            }
            FfmpegChoice choice;
            // A missing or unreadable choice file falls back to a new default choice rather than
            // stopping the offer.
            try { choice = File.Exists(ChoiceFile) ? BackupStore.Read<FfmpegChoice>(ChoiceFile) : new FfmpegChoice(); }
            catch { choice = new FfmpegChoice(); }
            // Unforced calls stop here after one prompt this session, or while the stored choice
            // says not to offer yet at the current UTC time.
            if (!force && (offered || !choice.ShouldOffer(DateTime.UtcNow))) return false;
            offered = true;
            // Stays 0 if the dialog is closed without a button, and that case is saved as Later,
            // like answer 3.
            int answer = 0;
            Window dialog = Ui.Dialog(owner, BackupUi.T("Installer VLC ?", "Install VLC?"), 650);
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(Ui.Text(BackupUi.T("VLC n’est pas installé. Le lecteur vidéo intégré peut l’utiliser comme moteur de lecture : la 4K y est souvent plus fluide qu’avec le moteur Windows.", "VLC is not installed. The built-in video player can use it as its playback engine; 4K is often smoother than with the Windows engine."), 14, "#192C43"));
            panel.Children.Add(Ui.Text(BackupUi.T("Installer VLC (VideoLAN, gratuit, environ 45 Mo) pour tout le PC ? L’installation passe par winget, le gestionnaire de paquets de Windows ; Windows demande l’autorisation d’administrateur.", "Install VLC (VideoLAN, free, about 45 MB) for the whole PC? Installation uses winget, the Windows package manager; Windows asks for administrator permission."), 13, "#64748B"));
            var options = new System.Windows.Controls.WrapPanel();
            panel.Children.Add(options);
            // Only Yes sets DialogResult, which closes the modal dialog; the other buttons call
            // Close.
            options.Children.Add(BackupUi.Button(BackupUi.T("Oui", "Yes"), delegate { answer = 1; dialog.DialogResult = true; }, true));
            options.Children.Add(BackupUi.Button(BackupUi.T("Non", "No"), delegate { answer = 2; dialog.Close(); }, false));
            options.Children.Add(BackupUi.Button(BackupUi.T("Me rappeler plus tard", "Remind me later"), delegate { answer = 3; dialog.Close(); }, false));
            dialog.Content = panel; dialog.ShowDialog();
            if (answer != 1)
            {
                // No and Later both store a reminder seven days ahead; what each means later is up
                // to ShouldOffer.
                choice.Choice = answer == 2 ? "No" : "Later"; choice.RemindUtc = DateTime.UtcNow.AddDays(7);
                // A failed save is shown to the user, and the method still returns false.
                try { BackupStore.Write(ChoiceFile, choice); } catch (Exception choiceError) { BackupUi.Error(owner, choiceError); }
                return false;
            }
            string winget = Winget();
            // Without winget the VLC download page is opened in the browser and the method returns
            // false.
            if (winget == null)
            {
                MessageBox.Show(owner, BackupUi.T("Le gestionnaire de paquets winget est absent. La page de téléchargement de VLC va s’ouvrir : installez la version 64 bits, puis revenez dans Browser++.", "The winget package manager is missing. The VLC download page will open: install the 64-bit version, then come back to Browser++."));
                try { Process.Start("https://www.videolan.org/vlc/"); } catch (Exception launchError) { BackupUi.Error(owner, launchError); }
                return false;
            }
            // Set before the progress window is shown, so its Closing handler cancels any close by
            // the user.
            working = true;
            Window progress = Ui.Dialog(owner, BackupUi.T("Installation de VLC", "VLC installation"), 600);
            var progressPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
            progressPanel.Children.Add(Ui.Text(BackupUi.T("Téléchargement et installation de VLC par winget… Acceptez la demande d’autorisation de Windows si elle apparaît.", "Downloading and installing VLC with winget… Accept the Windows permission request if it appears."), 14, "#192C43"));
            progressPanel.Children.Add(new System.Windows.Controls.ProgressBar { IsIndeterminate = true, Height = 8, Margin = new Thickness(0, 8, 0, 8) });
            progress.Content = progressPanel;
            // Closing is blocked while winget runs.
            progress.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (working) e.Cancel = true; };
            // Show rather than ShowDialog keeps the UI thread free for the await below.
            progress.Show();
            // AcceptPackageAgreements/AcceptSourceAgreements are required for a silent run.
            var startInfo = new ProcessStartInfo(winget, "install --id VideoLAN.VLC --exact --architecture x64 --silent --accept-package-agreements --accept-source-agreements --disable-interactivity") { UseShellExecute = false, CreateNoWindow = true };
            try
            {
                // The wait for winget runs on a pool thread, and the await resumes on the UI
                // thread that owns the progress window.
                int code = await Task.Run(delegate { using (Process process = Process.Start(startInfo)) { process.WaitForExit(); return process.ExitCode; } });
                // working must be false before Close, or the Closing handler would cancel it.
                working = false; progress.Close();
                if (VlcRuntime.Available)
                {
                    // Records the choice as Installed.
                    BackupStore.Write(ChoiceFile, new FfmpegChoice { Choice = "Installed" });
                    MessageBox.Show(owner, BackupUi.T("VLC est installé. Le moteur VLC est disponible dans le lecteur vidéo intégré et dans les Préférences.", "VLC is installed. The VLC engine is available in the built-in video player and in Preferences."));
                    return true;
                }
                MessageBox.Show(owner, string.Format(BackupUi.T("L’installation de VLC n’a pas abouti (code winget {0}). Vous pouvez l’installer depuis {1}.", "VLC installation did not complete (winget code {0}). You can install it from {1}."), code, "https://www.videolan.org/vlc/"));
                return false;
            }
            catch (Exception error) { working = false; progress.Close(); BackupUi.Error(owner, error); return false; }
            finally { working = false; }
        }
    }
}
