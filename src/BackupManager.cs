/*
 * Shows a WPF window for managing backup profiles. It lists profiles, previews a dry-run
 * comparison, runs an approved plan, shows past reports, and restores archived file versions. The
 * fields plan, cancel, control and IsBusy are shared by every operation: each async operation
 * creates cancel, calls Busy(true), awaits work on the thread pool, then calls Busy(false) to
 * dispose it. A one-second timer polls the state of a scheduled run and reloads results when that
 * run changes, or every ten seconds. Profile edits and restores take a machine-wide named mutex,
 * so they wait for or refuse a backup that holds it. Execute only runs after Compare has produced
 * a plan for the same profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    public sealed partial class BackupManager
    {
        /// <summary>
        /// Wraps a DispatcherTimer that fires every second on the UI thread, so the callback can
        /// touch controls directly. Dispose only stops the timer; the Tick handler stays attached.
        /// </summary>
        private sealed class DispatcherTimerProxy : IDisposable
        {
            private readonly DispatcherTimer timer = new DispatcherTimer();
            public DispatcherTimerProxy(Action tick)
            {
                timer.Interval = TimeSpan.FromSeconds(1); timer.Tick += delegate { tick(); }; timer.Start();
            }
            public void Dispose() { timer.Stop(); }
        }

        public readonly Window Window; public readonly DataGrid Profiles, Comparison, History, Versions;
        public readonly TabControl Tabs = new TabControl();
        /// <summary>
        /// Source of profiles, reports and archived versions for every tab.
        /// </summary>
        private readonly BackupStore store;
        /// <summary>
        /// Holds per-user preferences. This window uses it for the profile column widths and also
        /// hands it to the profile editor.
        /// </summary>
        private readonly LocalStore networkSettings;
        private readonly TextBlock status;
        private readonly ProgressBar progress;
        private readonly WrapPanel actions = new WrapPanel();
        private readonly TextBox search = BackupUi.Input("");
        /// <summary>
        /// Maps each BackupAction value to its filter checkbox. FilterPlan looks entries up by
        /// action, so the constructor fills a key for every enum value.
        /// </summary>
        private readonly Dictionary<BackupAction, CheckBox> actionChecks = new Dictionary<BackupAction, CheckBox>();
        private readonly DispatcherTimerProxy refresh;
        /// <summary>
        /// State of the scheduled run read on the last poll, or null when none is in progress.
        /// </summary>
        private ScheduledBackupState scheduledRun;
        /// <summary>
        /// Time of the last full reload; PollScheduled uses it to force a reload after ten seconds.
        /// </summary>
        private DateTime lastRefreshUtc;
        /// <summary>
        /// Id of the newest finished scheduled report seen on the previous reload. It keeps the
        /// same automatic result from being shown twice.
        /// </summary>
        private string latestScheduledResult;
        /// <summary>
        /// Stays false until the first reload, so a scheduled result that already existed when the
        /// window opened is not announced as new.
        /// </summary>
        private bool loadedResults;
        /// <summary>
        /// Last loaded reports. RefreshResults treats the first report found for a profile as its
        /// latest, so it relies on the order the store returns.
        /// </summary>
        private BackupReport[] reports = new BackupReport[0];
        /// <summary>
        /// Both are created per operation and disposed by Busy(false). Only Execute creates a run
        /// control, so Pause works for real runs only.
        /// </summary>
        private CancellationTokenSource cancel; private BackupRunControl control;
        /// <summary>
        /// Result of the last Compare. It is kept only while the selected profile serializes
        /// exactly like plan.Profile, and Execute refuses to run without it.
        /// </summary>
        private BackupPlan plan;
        private readonly Button compareButton, executeButton, pause, stop;
        public bool IsBusy { get; private set; }
        private BackupProfile Selected { get { return Profiles.SelectedItem as BackupProfile; } }

        public BackupManager(Window owner, BackupStore data, LocalStore personal = null)
        {
            // Without an explicit preference store, preferences.xml is placed in the parent folder
            // of the backup store root.
            networkSettings = personal ?? new LocalStore(Path.Combine(Path.GetDirectoryName(data.Root), "preferences.xml"));
            store = data;
            Window = BackupUi.Window(owner, BackupUi.T("Planificateur de sauvegardes", "Backup scheduler"), 1180, 760);
            var root = new DockPanel { Margin = new Thickness(20) }; Window.Content = root;
            var title = Ui.Text(BackupUi.T("Mes sauvegardes", "My backups"), 23, "#192C43"); DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
            var bottom = new StackPanel { Margin = new Thickness(0,12,0,0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            progress = new ProgressBar { Height = 8, Minimum = 0, Maximum = 100 }; bottom.Children.Add(progress);
            status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,6,0,8) }; bottom.Children.Add(status);
            var buttons = new WrapPanel(); bottom.Children.Add(buttons);
            compareButton = BackupUi.Button("Comparer", Compare);
            executeButton = BackupUi.Button("Exécuter", Execute);
            buttons.Children.Add(compareButton);
            buttons.Children.Add(executeButton);
            // Flips the paused state of the current run. The button is only enabled while a run
            // control exists.
            pause = BackupUi.Button("Pause / Reprendre", () => { if (control != null) { control.Pause(!control.Paused); status.Text = control.Paused ? BackupUi.T("Sauvegarde en pause", "Backup paused") : BackupUi.T("Reprise…", "Resuming…"); } });
            pause.IsEnabled = false; buttons.Children.Add(pause);
            // Cancels the token, then unpauses the run so that a paused run can reach a
            // cancellation check and stop.
            stop = BackupUi.Button("Annuler l’opération", () => { if (cancel != null) { cancel.Cancel(); if (control != null) control.Pause(false); } });
            stop.IsEnabled = false; buttons.Children.Add(stop);
            buttons.Children.Add(BackupUi.Button("Fermer", () => Window.Close()));

            root.Children.Add(Tabs);

            var profilesPage = new DockPanel();
            Tabs.Items.Add(new TabItem { Header = BackupUi.T("Profils", "Profiles"), Content = profilesPage });
            DockPanel.SetDock(actions, Dock.Top); profilesPage.Children.Add(actions);
            actions.Children.Add(BackupUi.Button("Nouveau…", () => Edit(new BackupProfile())));
            actions.Children.Add(BackupUi.Button("Modifier…", () => { if (Selected != null) Edit(Selected); }));
            actions.Children.Add(BackupUi.Button("Renommer…", Rename));
            actions.Children.Add(BackupUi.Button("Dupliquer", Duplicate));
            actions.Children.Add(BackupUi.Button("Activer / Désactiver", Toggle));
            actions.Children.Add(BackupUi.Button("Supprimer…", Delete));
            actions.Children.Add(BackupUi.Button("Importer…", Import));
            actions.Children.Add(BackupUi.Button("Exporter…", Export));

            // The binding paths of these columns also serve as the keys under which their widths
            // are saved and restored.
            Profiles = BackupUi.Grid("Nom|Name|180", "Mode|ModeText|95", "Destination|DestinationText|390",
                "Prochaine exécution|NextText|155", "Dernier résultat|LastResultText|270");
            Profiles.Name = "BackupProfiles";
            Profiles.ColumnHeaderStyle = (Style)Window.FindResource("BackupProfileColumnHeader");
            Profiles.CanUserResizeColumns = true;
            // Applies saved widths right after the columns exist and before the grid is shown.
            RestoreProfileWidths();
            profilesPage.Children.Add(Profiles);
            // Drops the plan when the newly selected profile differs in any serialized field from
            // the one that was compared. An edited profile with the same id is also caught, so
            // Execute can never run a stale plan.
            Profiles.SelectionChanged += delegate {
                if (plan != null && (Selected == null || BackupStore.Serialize(Selected) != BackupStore.Serialize(plan.Profile))) {
                    plan = null;
                    Comparison.ItemsSource = null;
                }
                if (!IsBusy) UpdateRunButtons();
            };
            Profiles.MouseDoubleClick += delegate {
                if (!IsBusy && Selected != null) Edit(Selected);
            };
            // Selects the row under the cursor so the context menu acts on it. A right click
            // outside any row is marked handled.
            Profiles.PreviewMouseRightButtonDown += delegate(object s, MouseButtonEventArgs e) {
                DataGridRow row = ItemsControl.ContainerFromElement(Profiles, e.OriginalSource as DependencyObject) as DataGridRow;
                if (row != null) { Profiles.SelectedItem = row.Item; Profiles.Focus(); }
                else e.Handled = true;
            };
            ContextMenu menu = new ContextMenu();
            // Mirrors each profile action button as a context menu item. Every child of the
            // actions panel is a Button at this point. Raising the button's Click reuses its
            // handler; the IsBusy check is needed because Busy disables the panel but not this
            // menu.
            foreach (Button source in actions.Children)
            {
                Button button = source;
                MenuItem item = new MenuItem { Header = ((ContentControl)source).Content };
                item.Click += delegate { if (!IsBusy) button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); };
                menu.Items.Add(item);
            }
            Profiles.ContextMenu = menu;

            var comparePage = new DockPanel();
            Tabs.Items.Add(new TabItem { Header = BackupUi.T("Comparaison", "Comparison"), Content = comparePage });
            var compareBar = new StackPanel(); DockPanel.SetDock(compareBar, Dock.Top); comparePage.Children.Add(compareBar);
            compareBar.Children.Add(BackupUi.Label("Rechercher un nom de fichier dans la comparaison"));
            compareBar.Children.Add(search);
            search.TextChanged += delegate { FilterPlan(); };
            var checks = new WrapPanel(); compareBar.Children.Add(checks);
            // One filter box per action value, with its label taken from BackupEntry.ActionText.
            // All are checked except Excluded, so excluded files are hidden until asked for.
            foreach (BackupAction value in Enum.GetValues(typeof(BackupAction)))
            {
                BackupAction action = value;
                CheckBox c = BackupUi.Check(new BackupEntry { Action = action }.ActionText, action != BackupAction.Excluded);
                checks.Children.Add(c); actionChecks.Add(action, c);
                c.Click += delegate { FilterPlan(); };
            }
            compareBar.Children.Add(Ui.Text(BackupUi.T("Les fichiers exclus ne sont pas copiés. Cochez « Exclu / conservé » pour les consulter dans cet aperçu.", "Excluded files are not copied. Check ‘Excluded / kept’ to inspect them in this preview."), 12, "#64748B"));
            Comparison = BackupUi.Grid("Chemin relatif|Relative", "Action|ActionText|155", "Taille|SizeText|110", "Information|Reason");
            Comparison.Name = "BackupComparison";
            comparePage.Children.Add(Comparison);

            var historyPage = new DockPanel();
            Tabs.Items.Add(new TabItem { Header = BackupUi.T("Historique et bilans", "History and reports"), Content = historyPage });
            var historyBar = new WrapPanel(); DockPanel.SetDock(historyBar, Dock.Top); historyPage.Children.Add(historyBar);
            historyBar.Children.Add(BackupUi.Button("Actualiser", Refresh));
            historyBar.Children.Add(BackupUi.Button("Voir le bilan", () => { BackupReport report = History.SelectedItem as BackupReport; if (report != null) ShowReport(report); }));
            History = BackupUi.Grid("Date|DateText|145", "Profil|ProfileName|190", "Résultat|StateText|145",
                "Durée|DurationText|105", "Bilan|Summary");
            History.Name = "BackupHistory";
            historyPage.Children.Add(History);
            History.MouseDoubleClick += delegate { BackupReport report = History.SelectedItem as BackupReport; if (report != null) ShowReport(report); };

            var versionPage = new DockPanel();
            Tabs.Items.Add(new TabItem { Header = BackupUi.T("Anciennes versions / Restaurer", "Previous versions / Restore"), Content = versionPage });
            var versionBar = new WrapPanel(); DockPanel.SetDock(versionBar, Dock.Top); versionPage.Children.Add(versionBar);
            versionBar.Children.Add(BackupUi.Button("Actualiser les versions", () => ReloadVersions()));
            versionBar.Children.Add(BackupUi.Button("Restaurer les fichiers sélectionnés…", () => Restore(), true));
            Versions = BackupUi.Grid("Profil|ProfileName|180", "Fichier|Relative", "Archivé le|DateText|170", "Octets|Length|110");
            Versions.Name = "BackupVersions"; Versions.SelectionMode = DataGridSelectionMode.Extended;
            versionPage.Children.Add(Versions);

            // SelectionChanged also bubbles up from the DataGrids inside the tabs, so only the tab
            // control's own events are handled. Index 2 is history and index 3 is versions;
            // neither is reloaded while an operation runs.
            Tabs.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) {
                if (e.Source != Tabs || IsBusy) return;
                if (Tabs.SelectedIndex == 2) ReloadHistory();
                if (Tabs.SelectedIndex == 3) ReloadVersions();
            };
            // Closing is refused while busy because a running operation still updates this
            // window's controls when it finishes and calls Busy(false).
            Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
                if (IsBusy) { e.Cancel = true; MessageBox.Show(Window, BackupUi.T("Une opération est en cours. Annulez-la ou attendez sa fin avant de fermer cette fenêtre.", "An operation is running. Cancel it or wait for it to finish before closing this window.")); }
            };
            status.Text = BackupUi.T("Sélectionnez un profil ou créez une sauvegarde. Comparer ne modifie aucun fichier.", "Select a profile or create a backup. Compare does not modify any files.");
            // A forced poll fills the grids once before the timer starts polling every second.
            PollScheduled(true);
            refresh = new DispatcherTimerProxy(() => PollScheduled(false));
            // Stops polling and stores the current column widths when the window goes away.
            Window.Closed += delegate { refresh.Dispose(); SaveProfileWidths(); };
        }

        /// <summary>
        /// Matches saved widths to columns by binding path. It applies only widths between the
        /// column's MinWidth and 5000, and any failure leaves the default widths.
        /// </summary>
        private void RestoreProfileWidths()
        {
            try
            {
                List<BackupColumnWidth> remembered = networkSettings.Read().BackupProfileColumnWidths;
                if (remembered == null) return;
                foreach (var c in Profiles.Columns.OfType<DataGridTextColumn>())
                {
                    BackupColumnWidth width = remembered.FirstOrDefault(w => w.Column == ((Binding)c.Binding).Path.Path);
                    if (width != null && width.Width >= c.MinWidth && width.Width <= 5000) c.Width = new DataGridLength(width.Width);
                }
            }
            catch (Exception) { }
        }

        private void SaveProfileWidths()
        {
            // Stores absolute widths as they are and uses the rendered width for star or auto
            // columns; widths outside 80 to 5000 are dropped. For example, a star column rendered
            // at 390 is saved as 390.
            List<BackupColumnWidth> widths = Profiles.Columns.OfType<DataGridTextColumn>()
                .Select(c => new BackupColumnWidth { Column = ((Binding)c.Binding).Path.Path, Width = c.Width.IsAbsolute ? c.Width.Value : c.ActualWidth })
                .Where(c => c.Width >= 80 && c.Width <= 5000).ToList();
            // Failures are ignored so that closing the window never raises an error.
            try { networkSettings.Update(p => p.BackupProfileColumnWidths = widths); }
            catch (Exception) { }
        }

        /// <summary>
        /// Does nothing while an operation runs. A full reload happens when forced, when the
        /// scheduled report id changes, or after ten seconds. Example: a run with report R ends, so
        /// previous is R and current is null, and RefreshResults(R) then displays R's result.
        /// </summary>
        private void PollScheduled(bool force)
        {
            if (IsBusy) return;
            ScheduledBackupState previous = scheduledRun;
            scheduledRun = ScheduledBackupProgress.Read(store);
            followedRun = scheduledRun;
            string previousRun = previous == null ? null : previous.ReportId;
            string currentRun = scheduledRun == null ? null : scheduledRun.ReportId;
            if (force || previousRun != currentRun || DateTime.UtcNow - lastRefreshUtc >= TimeSpan.FromSeconds(10)) RefreshResults(previousRun);
            if (scheduledRun != null)
            {
                // While a scheduled run is active, its progress replaces the status line, prefixed
                // with the profile name and elapsed time.
                ShowProgress(scheduledRun.Progress, "Planifiée · " + scheduledRun.ProfileName + " · " + BackupProgress.FormatDuration(DateTime.UtcNow - scheduledRun.StartedUtc) + " écoulée · ");
            }
        }

        public void Refresh()
        {
            PollScheduled(true);
        }

        private void RefreshResults(string previousRun)
        {
            lastRefreshUtc = DateTime.UtcNow;
            try
            {
                // Remembers the selection by id, because replacing ItemsSource below loses it.
                string selectedId = Selected == null ? null : Selected.Id;
                BackupProfile[] profiles = store.Catalog().Profiles.OrderBy(p => p.Name).ToArray();
                reports = store.Reports(null);
                // Marks the report of the running scheduled backup so it is not mistaken for a
                // finished result.
                foreach (BackupReport r in reports) r.IsActive = scheduledRun != null && r.Id == scheduledRun.ReportId;
                // Reports without a profile id are grouped under an empty key. Profiles with no
                // report show "Non exécuté".
                var latestByProfile = reports.GroupBy(r => r.ProfileId ?? "").ToDictionary(g => g.Key, g => g.First());
                foreach (BackupProfile p in profiles) p.LastResultText = latestByProfile.TryGetValue(p.Id, out BackupReport latest) ? latest.ResultText : "Non exécuté";
                // Newest scheduled report that is not the one still running.
                BackupReport latestScheduled = reports.FirstOrDefault(r => r.Scheduled && !r.IsActive);
                // With no scheduled run active, a run that just ended shows its own report.
                // Otherwise a scheduled report is shown only if it is new since the last reload
                // and this is not the first load. Example: on opening, loadedResults is false, so
                // nothing is shown; later a report X appears, is shown once, and then matches
                // latestScheduledResult.
                if (scheduledRun == null)
                {
                    BackupReport previousResult = previousRun == null ? null : reports.FirstOrDefault(r => r.Id == previousRun);
                    BackupReport autoResult = previousResult ?? (loadedResults && latestScheduled != null && latestScheduled.Id != latestScheduledResult ? latestScheduled : null);
                    if (autoResult != null) ShowResult(autoResult);
                }
                latestScheduledResult = latestScheduled == null ? null : latestScheduled.Id;
                loadedResults = true;
                UpdateHistory();
                // Replacing ItemsSource clears the selection and fires SelectionChanged, which
                // discards the plan. The plan is kept aside and restored only if the reselected
                // profile still serializes identically.
                BackupPlan retainedPlan = plan;
                Profiles.ItemsSource = profiles;
                Profiles.SelectedItem = profiles.FirstOrDefault(p => p.Id == selectedId) ?? profiles.FirstOrDefault();
                if (retainedPlan != null && Selected != null && BackupStore.Serialize(Selected) == BackupStore.Serialize(retainedPlan.Profile)) { plan = retainedPlan; FilterPlan(); }
                UpdateRunButtons();
            }
            catch (Exception ex) { status.Text = ex.GetBaseException().Message; }
        }

        /// <summary>
        /// Runs profile-changing work under the named mutex that backup runs and Restore also take.
        /// The attempt does not wait: if the mutex is held, an error is shown instead. An abandoned
        /// mutex counts as acquired. Any exception from the work is reported in a dialog, and the
        /// mutex is released only when it was owned.
        /// </summary>
        private void Guard(Action work)
        {
            if (IsBusy) return;
            bool ownsLock = false;
            using (Mutex mutex = new Mutex(false, "Global\\BraviNix_BackupExecution"))
            {
                try
                {
                    try { ownsLock = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { ownsLock = true; }
                    if (!ownsLock) throw new IOException("Une sauvegarde planifiée est en cours. Attendez sa fin avant de modifier les profils.");
                    work();
                }
                catch (Exception ex) { BackupUi.Error(Window, ex); }
                finally { if (ownsLock) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// The editor dialog is modal and runs inside Guard, so the mutex stays held while the user
        /// edits. SaveProfile is the editor's save callback, and the lists are reloaded after it
        /// closes.
        /// </summary>
        public void Edit(BackupProfile profile, int tab = 0)
        {
            Guard(delegate {
                var editor = new BackupEditor(Window, profile, SaveProfile, networkSettings);
                editor.Tabs.SelectedIndex = tab;
                editor.Window.ShowDialog();
                Refresh();
            });
        }

        public void EditOptions()
        {
            // Opens the editor on its fourth tab, for the selected profile or a new one.
            Edit(Selected ?? new BackupProfile(), 3);
        }

        public void SaveProfile(BackupProfile profile)
        {
            // Validate runs before anything is written.
            BackupProfile previous = store.Get(profile.Id); profile.Validate();
            if (previous != null)
            {
                // Compares old and new versions with name, enabled flag, schedule and validation
                // blanked out. Any other difference clears Validated. Example: renaming only keeps
                // Validated, but changing a destination clears it.
                BackupProfile expected = BackupStore.Clone(previous);
                BackupProfile requested = BackupStore.Clone(profile);
                expected.Name = requested.Name = "";
                expected.Enabled = requested.Enabled = true;
                expected.Schedule = requested.Schedule = new BackupSchedule();
                expected.Validated = requested.Validated = false;
                if (BackupStore.Serialize(expected) != BackupStore.Serialize(requested)) profile.Validated = false;
            }
            // A schedule can only be enabled once Execute has marked the profile validated after a
            // successful manual run.
            if (profile.Schedule.Enabled && !profile.Validated) throw new InvalidOperationException("Enregistrez ce profil avec la planification désactivée, effectuez une sauvegarde manuelle réussie, puis activez son calendrier.");
            string password = null;
            // Runs that must start without an open session need the current Windows account and
            // its password; a cancelled prompt returns null and stops the save.
            if (profile.Enabled && profile.Schedule.Enabled && profile.Schedule.ClosedSession)
            {
                profile.Schedule.Account = WindowsIdentity.GetCurrent().Name;
                password = BackupUi.Password(Window, profile.Schedule.Account);
                if (password == null) throw new OperationCanceledException("Planification non enregistrée.");
            }
            // The profile is written before the scheduler is touched, so it persists even if
            // scheduling fails.
            store.Save(profile);
            try
            {
                // Apply also runs when the schedule was on before, so a turned-off schedule
                // reaches the scheduler too. The profile is saved again after Apply.
                if (profile.Schedule.Enabled || (previous != null && previous.Schedule.Enabled))
                {
                    BackupScheduler.Apply(profile, store, password);
                    store.Save(profile);
                }
            }
            catch (Exception ex)
            {
                profile.Schedule.Enabled = false; store.Save(profile);
                try { BackupScheduler.SetEnabled(profile.Id, false); } catch { }
                throw new IOException("Le profil est enregistré, mais sa planification est désactivée : " + ex.GetBaseException().Message, ex);
            }
            finally { password = null; }
            // The saved profile may no longer match the compared one, so the plan is dropped.
            plan = null;
            UpdateRunButtons();
        }

        /// <summary>
        /// Writes the new name straight to the store, bypassing SaveProfile. Since the name is
        /// ignored by the validation comparison, Validated is unaffected anyway. A null prompt
        /// result means cancel.
        /// </summary>
        private void Rename()
        {
            Guard(delegate {
                if (Selected == null) return;
                BackupProfile copy = BackupStore.Clone(Selected);
                string name = BackupUi.Prompt(Window, BackupUi.T("Renommer le profil", "Rename profile"), copy.Name, null);
                if (name == null) return;
                copy.Name = name;
                store.Save(copy);
                Refresh();
            });
        }

        /// <summary>
        /// Starts from the portable form and gives the copy and each of its pairs fresh ids, so
        /// nothing is shared with the original. The copy is reselected after the reload; First
        /// throws if it is missing, and Guard reports that.
        /// </summary>
        private void Duplicate()
        {
            Guard(delegate {
                if (Selected == null) return;
                BackupProfile copy = BackupStore.Portable(Selected);
                copy.Id = Guid.NewGuid().ToString("N");
                copy.Name = store.UniqueName(copy.Name + " - copie");
                foreach (BackupPair p in copy.Pairs) p.Id = Guid.NewGuid().ToString("N");
                store.Save(copy);
                Refresh();
                Profiles.SelectedItem = Profiles.Items.Cast<BackupProfile>().First(x => x.Id == copy.Id);
            });
        }

        /// <summary>
        /// Goes through SaveProfile so the scheduler follows the change. The enabled flag is
        /// excluded from the validation comparison, so toggling keeps Validated.
        /// </summary>
        private void Toggle()
        {
            Guard(delegate {
                if (Selected == null) return;
                BackupProfile copy = BackupStore.Clone(Selected);
                copy.Enabled = !copy.Enabled;
                SaveProfile(copy);
                Refresh();
            });
        }

        /// <summary>
        /// The confirmation defaults to No. The schedule entry is removed before the profile
        /// record.
        /// </summary>
        private void Delete()
        {
            Guard(delegate {
                if (Selected == null) return;
                BackupProfile p = Selected;
                if (MessageBox.Show(Window, BackupUi.T("Supprimer le profil et sa planification ? Les fichiers, anciennes versions et bilans sont conservés.", "Delete this profile and its schedule? Backup files, previous versions and reports are kept.") + "\n\n" + p.Name,
                    BackupUi.T("Supprimer le profil", "Delete profile"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                BackupScheduler.Remove(p.Id); store.Delete(p.Id); plan = null; Refresh();
            });
        }

        private void Import()
        {
            Guard(delegate {
                // Refresh shows the imported profile among the others.
                OpenFileDialog dialog = new OpenFileDialog { Filter = "Profil Browser++ (*.xml)|*.xml" };
                if (dialog.ShowDialog(Window) == true) { store.Import(dialog.FileName); Refresh(); status.Text = "Profil importé avec planification désactivée. Vérifiez les chemins avant un premier essai."; }
            });
        }

        private void Export()
        {
            Guard(delegate {
                if (Selected == null) return;
                SaveFileDialog dialog = new SaveFileDialog { Filter = "Profil Browser++ (*.xml)|*.xml", FileName = "sauvegarde.xml" };
                // Exports the portable form of the selected profile.
                if (dialog.ShowDialog(Window) == true) BackupStore.Write(dialog.FileName, BackupStore.Portable(Selected));
            });
        }

        /// <summary>
        /// Highlights the button of the running operation. Otherwise it highlights Compare when
        /// there is no plan and Execute when one is ready; with no selection, or while busy without
        /// a running button, neither is highlighted.
        /// </summary>
        private void UpdateRunButtons(Button running = null)
        {
            Button preferred = running != null ? running : (!IsBusy && Selected != null ? (plan == null ? compareButton : executeButton) : null);
            BackupUi.SetPrimary(compareButton, preferred == compareButton);
            BackupUi.SetPrimary(executeButton, preferred == executeButton);
        }

        /// <summary>
        /// While busy, the profile actions and grid are disabled, Stop is enabled, and Pause is
        /// enabled only when a run control exists. Busy(false) disposes cancel, so every caller
        /// creates it before calling Busy(true).
        /// </summary>
        private void Busy(bool value, Button running = null)
        {
            IsBusy = value; actions.IsEnabled = Profiles.IsEnabled = !value; pause.IsEnabled = value && control != null; stop.IsEnabled = value;
            progress.IsIndeterminate = value; UpdateRunButtons(running);
            if (value) progress.Value = 0; else { cancel.Dispose(); cancel = null; if (control != null) { control.Dispose(); control = null; } }
        }

        private void ShowProgress(BackupProgress value, string prefix = "")
        {
            // The bar stays indeterminate until the plan is ready and has items to process.
            progress.IsIndeterminate = !value.PlanReady || value.Total == 0;
            progress.Value = value.Percent;
            status.Text = prefix + value.Message;
            if (value.PlanReady)
            {
                if (value.Total > 0)
                {
                    // The verb switches to "processed" once anything fails, and the copied and
                    // failed counts are added. Example: Done 50 of Total 200 with 5 failures gives
                    // "50/200 traités (45 copiés, 5 en erreur)" when Copied is 45.
                    string verb = value.Failed > 0 ? BackupUi.T(" traités", " processed") : BackupUi.T(" copiés", " copied"); status.Text += " · " + value.Percent.ToString("0.#") + " % · " + value.Done + "/" + value.Total + verb;
                    if (value.Failed > 0) status.Text += " (" + value.Copied + BackupUi.T(" copiés, ", " copied, ") + value.Failed + BackupUi.T(" en erreur)", " failed)");
                    status.Text += " · " + Ui.FormatBytes(value.Transferred) + " / " + Ui.FormatBytes(value.TotalBytes);
                    if (value.BytesPerSecond > 0) status.Text += " · " + Ui.FormatBytes((long)value.BytesPerSecond) + "/s";
                }
                // A remaining time is shown only when positive and under a year.
                if (value.RemainingSeconds > 0 && value.RemainingSeconds < TimeSpan.FromDays(365).TotalSeconds) status.Text += BackupUi.T(" · Temps restant estimé : ", " · Estimated time remaining: ") + BackupProgress.FormatDuration(TimeSpan.FromSeconds(value.RemainingSeconds));
            }
        }

        private void ShowResult(BackupReport result)
        {
            progress.IsIndeterminate = false;
            // The bar is set to full only for a successful report; other results leave its value
            // as it is.
            if (result.State == "Success") progress.Value = 100;
            status.Text = (result.Scheduled ? BackupUi.T("Planifiée · ", "Scheduled · ") : "") + result.StateText + " · " + result.Summary + " · " + result.DurationText + (result.State == "Success" ? " · 100 %" : "");
        }

        /// <summary>
        /// Captures the token source of the operation being started. Reports that arrive after it
        /// ends, once cancel has changed, are ignored. Progress&lt;T&gt; invokes the callback on
        /// the UI thread it was created on.
        /// </summary>
        private Progress<BackupProgress> Progress()
        {
            CancellationTokenSource operation = cancel;
            return new Progress<BackupProgress>(p => { if (IsBusy && cancel == operation) ShowProgress(p); });
        }

        private async void Compare()
        {
            if (IsBusy || Selected == null) return;
            // Works on a clone, so edits to the grid item during the comparison cannot affect it.
            BackupProfile profile = BackupStore.Clone(Selected);
            cancel = new CancellationTokenSource(); Busy(true, compareButton);
            try
            {
                var reporter = Progress();
                // Builds the plan on the thread pool and also prepares an estimate from the past
                // reports of this profile.
                var output = await Task.Run(delegate { BackupPlan value = BackupEngine.Compare(profile, cancel.Token, reporter); return Tuple.Create(value, BackupEstimate.Describe(value, store.Reports(profile.Id))); });
                // Switches to the comparison tab and states that nothing was written.
                plan = output.Item1; FilterPlan(); Tabs.SelectedIndex = 1; status.Text = plan.Summary + " · Aperçu sans écriture\n" + output.Item2;
            }
            catch (OperationCanceledException) { status.Text = "Comparaison annulée."; }
            catch (Exception ex) { plan = null; Comparison.ItemsSource = null; BackupUi.Error(Window, ex); status.Text = ex.GetBaseException().Message; }
            finally { Busy(false); }
        }

        private void FilterPlan()
        {
            // Keeps entries whose action box is checked and whose relative path contains the
            // trimmed search text, ignoring case. Example: " docs " matches "Docs/a.txt". With no
            // plan, the grid is emptied.
            Comparison.ItemsSource = plan == null ? new BackupEntry[0] : plan.Entries.Where(e => actionChecks[e.Action].IsChecked == true && (string.IsNullOrWhiteSpace(search.Text) || (e.Relative ?? "").IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)).ToArray();
        }

        private async void Execute()
        {
            if (IsBusy || Selected == null) return;
            // Without a matching plan, it asks for a comparison first and goes back to the
            // profiles tab.
            if (plan == null || plan.Profile.Id != Selected.Id) { status.Text = "Cliquez d’abord sur Comparer pour vérifier les opérations."; Tabs.SelectedIndex = 0; return; }
            BackupPlan approved = plan; BackupProfile profile = BackupStore.Clone(Selected);
            // The confirmation defaults to No and, for mirror mode, warns that planned deletions
            // apply to the destination.
            if (MessageBox.Show(Window, profile.Name + "\n" + profile.ModeText + "\n" + approved.Summary + (profile.Mode == BackupMode.Mirror ? "\n\nLes suppressions prévues s’appliquent à la destination." : ""), BackupUi.T("Exécuter la sauvegarde", "Run backup"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            cancel = new CancellationTokenSource(); control = new BackupRunControl(); Busy(true, executeButton);
            try
            {
                var reporter = Progress();
                BackupReport result = await Task.Run(() => BackupEngine.Run(store, profile, approved, cancel.Token, control, reporter));
                ShowResult(result);
                if (result.State == "Success") {
                    BackupProfile current = store.Get(profile.Id);
                    // Validation is granted only if the stored profile still matches what was run.
                    // This flag is what lets SaveProfile accept a schedule.
                    if (current != null && BackupStore.Serialize(current) == BackupStore.Serialize(profile)) { current.Validated = true; store.Save(current); }
                    progress.Value = 100;
                }
                // The plan is used up by the run, so it is cleared, and the new report is selected
                // in the history tab.
                plan = null; Comparison.ItemsSource = null; ReloadHistory(); Tabs.SelectedIndex = 2;
                History.SelectedItem = History.Items.Cast<BackupReport>().FirstOrDefault(r => r.Id == result.Id);
            }
            catch (Exception ex) { BackupUi.Error(Window, ex); status.Text = ex.GetBaseException().Message; }
            finally { Busy(false); Refresh(); }
        }

        /// <summary>
        /// Reloads reports only, with the same active-run marking as RefreshResults, and leaves the
        /// profile grid alone.
        /// </summary>
        private void ReloadHistory()
        {
            try
            {
                reports = store.Reports(null);
                foreach (BackupReport r in reports) r.IsActive = scheduledRun != null && r.Id == scheduledRun.ReportId;
                UpdateHistory();
            }
            catch (Exception ex) { status.Text = ex.GetBaseException().Message; }
        }

        /// <summary>
        /// Report objects are new after each load, so the selection is restored by id.
        /// </summary>
        private void UpdateHistory()
        {
            BackupReport selected = History.SelectedItem as BackupReport;
            History.ItemsSource = reports;
            if (selected != null) History.SelectedItem = reports.FirstOrDefault(r => r.Id == selected.Id);
        }

        private async void ReloadVersions()
        {
            if (IsBusy) return;
            // A token source is created because Busy(false) disposes it.
            cancel = new CancellationTokenSource(); Busy(true);
            try
            {
                DataGrid grid = Versions;
                BackupVersion[] result = await Task.Run(delegate { return store.Versions(); });
                grid.ItemsSource = result;
                status.Text = "Versions disponibles : " + Versions.Items.Count + ". Les archives des destinations déconnectées ne sont pas affichées.";
            }
            catch (Exception ex) { BackupUi.Error(Window, ex); }
            finally { Busy(false); }
        }

        /// <summary>
        /// Restores the selected archived versions into a chosen folder as one recorded operation.
        /// </summary>
        private async void Restore()
        {
            if (IsBusy || Versions.SelectedItems.Count == 0) return;
            BackupVersion[] selected = Versions.SelectedItems.Cast<BackupVersion>().ToArray();
            // Two versions of the same path, compared without case, would target the same file, so
            // that selection is rejected.
            if (selected.Select(v => v.Relative).GroupBy(p => p, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) { status.Text = "Sélectionnez une seule version par chemin de fichier."; return; }
            string folder = BackupUi.Folder(Window);
            if (folder == null) return;
            bool overwrite = false;
            // Only when a target file already exists: Yes archives and replaces it, No keeps it,
            // and Cancel aborts.
            if (selected.Any(v => File.Exists(BackupPaths.Join(folder, v.Relative))))
            {
                MessageBoxResult choice = MessageBox.Show(Window, "Des fichiers existent déjà dans le dossier choisi.\n\nOui : archiver ces fichiers avant de les remplacer.\nNon : conserver les fichiers déjà présents (ils seront signalés).\nAnnuler : choisir un autre dossier.", "Fichiers existants", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                if (choice == MessageBoxResult.Cancel) return;
                overwrite = choice == MessageBoxResult.Yes;
            }
            if (MessageBox.Show(Window, "Restaurer " + selected.Length + " fichier(s) vers :\n" + folder + (overwrite ? "\n\nLes fichiers existants seront archivés avant remplacement." : "\n\nLes fichiers déjà présents seront conservés."), "Restaurer", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            cancel = new CancellationTokenSource(); Busy(true);
            try
            {
                // The report takes the profile id of the first selected version.
                BackupReport result = await Task.Run(delegate {
                    BackupReport report = new BackupReport
                    {
                        ProfileId = selected[0].ProfileId,
                        ProfileName = "Restauration", Mode = "Restauration vers " + folder,
                        StartedUtc = DateTime.UtcNow
                    };
                    // Waits for the same mutex as backup runs and profile edits, in 200 ms slices,
                    // so cancellation is noticed while waiting. It is taken and released on this
                    // one pool thread, as a mutex has thread affinity.
                    using (Mutex scheduledMutex = new Mutex(false, "Global\\BraviNix_BackupExecution"))
                    {
                        bool ownsScheduledMutex = false;
                        try
                        {
                            while (!ownsScheduledMutex)
                            {
                                cancel.Token.ThrowIfCancellationRequested();
                                try { ownsScheduledMutex = scheduledMutex.WaitOne(200); }
                                catch (AbandonedMutexException) { ownsScheduledMutex = true; }
                            }
                            // Each file is restored on its own. An error is recorded and the loop
                            // moves on, while cancellation marks the report cancelled and stops.
                            foreach (BackupVersion v in selected)
                            {
                                try { cancel.Token.ThrowIfCancellationRequested(); string path = BackupEngine.Restore(v, folder, cancel.Token, overwrite); report.Lines.Add(new BackupReportLine { Outcome = "Copied", Relative = v.Relative, Source = v.Payload, Destination = path, Message = "Version restaurée : " + v.DateText }); }
                                catch (OperationCanceledException) { report.State = "Cancelled"; break; }
                                catch (Exception ex) { report.Lines.Add(new BackupReportLine { Outcome = "Error", Relative = v.Relative, Message = ex.Message }); }
                            }
                        }
                        finally { if (ownsScheduledMutex) scheduledMutex.ReleaseMutex(); }
                    }
                    // A cancelled state is kept; otherwise any error makes the result Partial.
                    // Example: three files with one failure gives Partial.
                    if (report.State != "Cancelled") report.State = report.Lines.Any(l => l.Outcome == "Error") ? "Partial" : "Success";
                    // Saved like a backup report, so the restore appears in the history.
                    report.EndedUtc = DateTime.UtcNow; store.SaveReport(report); return report;
                });
                status.Text = result.StateText + " · " + result.Summary; ReloadHistory();
            }
            catch (Exception ex) { BackupUi.Error(Window, ex); }
            finally { Busy(false); }
        }

        /// <summary>
        /// Opens a modal report viewer that filters lines by outcome and by file name. Outcomes
        /// outside the five listed values have no checkbox and are never shown.
        /// </summary>
        private void ShowReport(BackupReport report)
        {
            Window dialog = BackupUi.Window(Window, "Bilan de la sauvegarde", 1050, 650);
            DockPanel root = new DockPanel { Margin = new Thickness(20) };
            dialog.Content = root;
            StackPanel header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
            header.Children.Add(Ui.Text(report.ProfileName + " · " + report.DateText + " · " + report.StateText, 18, "#192C43"));
            header.Children.Add(BackupUi.Label(report.Summary + BackupUi.T(" · Durée totale : ", " · Total duration: ") + report.DurationText));
            if (report.Scheduled) header.Children.Add(BackupUi.Label(BackupUi.T("Exécution planifiée", "Scheduled run")));
            TextBox query = BackupUi.Input(""); query.ToolTip = "Rechercher un nom de fichier";
            header.Children.Add(query);
            WrapPanel filters = new WrapPanel();
            header.Children.Add(filters);
            Dictionary<string, CheckBox> checks = new Dictionary<string, CheckBox>();
            DataGrid grid = BackupUi.Grid("Résultat|OutcomeText|100", "Fichier|Relative", "Détail|Message", "Destination|Destination");
            Action update = delegate { grid.ItemsSource = report.Lines.Where(l => checks.ContainsKey(l.Outcome) && checks[l.Outcome].IsChecked == true && (string.IsNullOrWhiteSpace(query.Text) || (l.Relative ?? "").IndexOf(query.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)).ToArray(); };
            string[] outcomes = new[] { "Copied", "Ignored", "Error", "Deleted", "Directory" };
            foreach (string outcome in outcomes)
            {
                CheckBox c = BackupUi.Check(new BackupReportLine { Outcome = outcome }.OutcomeText, true);
                checks.Add(outcome, c); filters.Children.Add(c);
                c.Click += delegate { update(); };
            }
            query.TextChanged += delegate { update(); };
            WrapPanel buttons = new WrapPanel { Margin = new Thickness(0,12,0,0) };
            DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
            // The error log button appears only when the report has errors.
            if (report.Lines.Any(l => l.Outcome == "Error")) buttons.Children.Add(BackupUi.Button(BackupUi.T("Journal des erreurs…", "Error log…"), () => ShowErrorLog(dialog, report)));
            buttons.Children.Add(BackupUi.Button("Exporter le bilan complet…", delegate {
                SaveFileDialog d = new SaveFileDialog { Filter = "Bilan texte (*.txt)|*.txt", FileName = "bilan-sauvegarde.txt" };
                if (d.ShowDialog(dialog) == true) try { File.WriteAllText(d.FileName, report.Text(), System.Text.Encoding.UTF8); } catch (Exception ex) { BackupUi.Error(dialog, ex); }
            }));
            buttons.Children.Add(BackupUi.Button("Exporter la liste filtrée…", delegate {
                SaveFileDialog d = new SaveFileDialog { Filter = "Bilan texte (*.txt)|*.txt", FileName = "bilan-filtre.txt" };
                // Writes exactly the lines the grid currently shows, after filtering.
                if (d.ShowDialog(dialog) == true)
                    try { File.WriteAllLines(d.FileName, grid.Items.Cast<BackupReportLine>().Select(l => l.OutcomeText + " : " + l.Relative + " · " + l.Message + " · " + l.Destination), System.Text.Encoding.UTF8); }
                    catch (Exception ex) { BackupUi.Error(dialog, ex); }
            }));
            buttons.Children.Add(BackupUi.Button("Fermer", delegate { dialog.Close(); }));
            root.Children.Add(grid); update();
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shows the error text built from the report. When an error log file exists for the
        /// report, its path is shown first. The close button is marked as cancel, so Escape closes
        /// the dialog.
        /// </summary>
        private void ShowErrorLog(Window owner, BackupReport report)
        {
            Window dialog = BackupUi.Window(owner, BackupUi.T("Journal des erreurs", "Error log"), 950, 620);
            DockPanel root = new DockPanel { Margin = new Thickness(18) };
            Button close = BackupUi.Button("Fermer", delegate { dialog.Close(); });
            close.IsCancel = true; close.HorizontalAlignment = HorizontalAlignment.Right; DockPanel.SetDock(close, Dock.Bottom); root.Children.Add(close);
            string logPath = store.ErrorLogPath(report.Id);
            string text = BackupStore.ErrorLogText(report);
            if (File.Exists(logPath)) text = logPath + Environment.NewLine + Environment.NewLine + text;
            root.Children.Add(new TextBox { Text = text, IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(8) });
            dialog.Content = root; dialog.ShowDialog();
        }
    }
}
