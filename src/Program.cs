/*
 * Routes the process by its first argument: the back-up and MP4 rendering modes run without a
 * window and return through the exit code, while any other start goes through
 * InteractiveInstance.Run to build the WPF interface. The interactive path reads preferences from
 * a per-instance store, applies language, culture, theme and temporary-file settings, and loads
 * the main window from the embedded Main.xaml resource. When licensing is enabled, a licence check
 * gates startup. After that, a shared decision, a one-minute timer and the licence menu keep the
 * title and tooltip in step, with a flag that blocks overlapping checks. On the first render the
 * splash is disposed and instance 1 offers updates and FFmpeg setup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Markup;

namespace ExplorateurPlus
{
    public static class Program
    {
        static System.Windows.Threading.DispatcherUnhandledExceptionEventHandler
            reportFatal;
        [STAThread]
        public static void Main(string[] args)
        {
            // Back-up launched by the planner and encoding child processes: no
            // interface.
            if (args.Length > 0 && args[0] == "--backup-run") { Environment.ExitCode = BackupScheduler.RunCommand(args); return; }
            if (args.Length > 0 && args[0] == "--rendu-mp4") { Environment.ExitCode = SlideshowVideo.RunChunkWorker(args); return; }
            if (args.Length > 0 && args[0] == "--agent-rendu") { Environment.ExitCode = SlideshowVideo.RunRenderAgent(args); return; }
            // The using block disposes the splash whenever RunInteractive returns, including the
            // early returns after a refused licence.
            InteractiveInstance.Run((activation, number) => { using (var splash = new StartupSplash()) RunInteractive(args, activation, splash, number); });
        }

        static void RunInteractive(string[] args, System.Threading.EventWaitHandle activation, StartupSplash splash, int number)
        {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Donnees");
            string sharedPath = Path.Combine(directory, "preferences.xml");
            // Instance 1 uses the shared preferences.xml; instance 3, for example, gets
            // preferences-instance-3.xml, with the shared path passed as a second argument.
            var store = number == 1
                ? new LocalStore(sharedPath)
                : new LocalStore(Path.Combine(directory, "preferences-instance-" + number + ".xml"), sharedPath);
            Preferences preferences;
            // Any read failure falls back to default preferences so startup still continues.
            try { preferences = store.Read(); } catch (Exception) { preferences = new Preferences(); }
            L10n.Language = preferences.Language;
            UiSettings.Apply(preferences);
            TemporaryStorage.Configure(preferences.TemporaryFiles);
            // Only the value "en" selects en-GB; every other language value, null included, gives
            // fr-FR.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(preferences.Language == "en" ? "en-GB" : "fr-FR");
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            var app = new Application();
            app.DispatcherUnhandledException += (s, e) =>
            {
                MessageBox.Show(e.Exception.Message,
                    "Browser++ · Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the message
                // instead of letting WPF terminate it.
                e.Handled = true;
            };
            using (InteractiveInstance.Listen(app, activation))
            using (var reader = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
            {
            var window = (Window)XamlReader.Load(reader);
            ThemeManager.Apply(window, preferences.Theme, preferences.InterfaceSkin, preferences.CustomTheme);
            L10n.Tree(window, "fr");

            Licensing licence = null;
            if (Licensing.Enabled)
            {
                licence = Licensing.ForCurrentUser();
                var decision = licence.Check(true, DateTime.UtcNow, false);
                if (!decision.Allowed)
                {
                    // While the licence dialog is the only window, explicit shutdown stops its
                    // closing from ending the application.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    if (!LicenseDialog.Show(null, licence, decision, promptForKey: true)) return;
                    // The key may have been changed in the dialog, so the licence is checked again
                    // before continuing.
                    decision = licence.Check(false, DateTime.UtcNow, false);
                    if (!decision.Allowed) return;
                    app.ShutdownMode = ShutdownMode.OnLastWindowClose;
                }
            }

            var controller = new ExplorerController(window, args, store);
            string title = ApplicationVersion.WindowTitle;
            // Only a secondary instance is distinguished by its number;
            // number 1 keeps its title unchanged.
            if (number > 1) title += " · " + BackupUi.T("Instance ", "Instance ") + number;
            window.Title = title;

            if (licence != null)
            {
                var licenceMenu = (MenuItem)window.FindName("LicenseMenu");
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                var state = licence.Check(false, DateTime.UtcNow, false);
                // Reentrance guard.
                bool checkingLicence = false;
                Action<LicenseDecision> displayLicenceStatus = decision =>
                {
                    state = decision;
                    // Trial status and active grace: this periodic check keeps the limit current.
                    if (state.Status == LicenseStatus.Trial || state.Status == LicenseStatus.TransferActive || !state.Allowed) timer.Start(); else timer.Stop();
                    licenceMenu.ToolTip = state.Description;
                    window.Title = title + (state.Status == LicenseStatus.Trial ? " · " + state.Description : "");
                };
                timer.Tick += async (s, e) =>
                {
                    // Open licence form or question: never answer on their behalf.
                    if (checkingLicence || window.OwnedWindows.Cast<Window>().Any(w => w.IsVisible)) return;
                    bool transferring = state.Status == LicenseStatus.TransferActive;
                    // An allowed, non-transferring licence is skipped until its expiry passes; a
                    // trial expiring at 12:00 is rechecked on the first tick after 12:00.
                    if (!transferring && state.Allowed && (state.Expires == null || DateTime.UtcNow < state.Expires)) return;
                    checkingLicence = true;
                    try
                    {
                        // The check runs on the thread pool, and the await resumes on the
                        // dispatcher, so the display update touches the window on the UI thread.
                        displayLicenceStatus(await Task.Run(
                            () => licence.Check(false, DateTime.UtcNow, false)));
                        // The owned-window test is repeated because a dialog may have opened
                        // during the await; declining the dialog closes the main window.
                        if (!state.Allowed && window.IsActive && controller.CanPromptForLicence && !window.OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
                        {
                            if (LicenseDialog.Show(window, licence, state, true)) displayLicenceStatus(licence.Check(false, DateTime.UtcNow, false));
                            else window.Close();
                        }
                    }
                    finally { checkingLicence = false; }
                };
                // Stopping the timer prevents ticks and prompts after the window has gone.
                window.Closed += (s, e) => timer.Stop();
                licenceMenu.Visibility = Visibility.Visible;
                licenceMenu.Click += async (s, e) =>
                {
                    if (checkingLicence) return;
                    checkingLicence = true;
                    try
                    {
                        LicenseDialog.Show(window, licence, state, controller.CanPromptForLicence);
                        displayLicenceStatus(await Task.Run(() => licence.Check(false, DateTime.UtcNow, false)));
                        // After the menu dialog, a refused licence closes the window only when the
                        // controller allows prompting.
                        if (!state.Allowed && controller.CanPromptForLicence) window.Close();
                    }
                    finally { checkingLicence = false; }
                };
                // The first call sets the timer, tooltip and title from the startup decision.
                displayLicenceStatus(state);
            }
            EventHandler checkOnStartup = null;
            checkOnStartup = async (s, e) =>
            {
                // The handler detaches itself so it runs only on the first ContentRendered.
                window.ContentRendered -= checkOnStartup;
                splash.Dispose();
                if (number == 1)
                {
                    await ReleaseUpdates.OfferAsync(window);
                    // The FFmpeg offer is skipped if the window was closed or hidden during the
                    // update offer.
                    if (window.IsLoaded && window.IsVisible) await FfmpegSetup.OfferAsync(window);
                }
            };
            window.ContentRendered += checkOnStartup;
            app.Run(window);
            }
        }
    }
}
