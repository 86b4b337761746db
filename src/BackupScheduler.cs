/*
 * Turns a backup profile into a Windows Task Scheduler definition, registers it through the
 * Schedule.Service COM interface, and runs the scheduled backup when the task calls the program
 * back. BuildXml writes the task XML, and Apply registers it under the name TaskName derives from
 * the profile id. SetEnabled and Remove change or delete that task. The task's action passes the
 * profile id and store root as "--backup-run <id> --backup-store <root>", which RunCommand parses
 * and checks again before running the backup. Apply stores the account, machine and executable on
 * the profile, and RunCommand refuses to run a profile whose Machine differs from the current PC.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace ExplorateurPlus
{
    public static class BackupScheduler
    {
        /// <summary>
        /// SetEnabled and Remove match this HResult so that a task that is not registered counts as
        /// nothing to do, not as an error.
        /// </summary>
        private const int TaskNotFoundHResult = unchecked((int)0x80070002); // ERROR_FILE_NOT_FOUND

        /// <summary>
        /// Accepts only a 32-hex-digit id with no dashes ("N" format), so every task name is the
        /// fixed prefix followed by exactly that id; RunCommand also calls this only to reject a
        /// bad id.
        /// </summary>
        public static string TaskName(string id)
        {
            Guid parsedId;
            if (!Guid.TryParseExact(id, "N", out parsedId))
                throw new ArgumentException("Identifiant de tâche invalide.");
            return "BraviNix_Backup_" + id;
        }
        /// <summary>
        /// Validates the profile before writing anything, then builds a version 1.2 task document
        /// in which every element uses the task namespace through the helper e.
        /// </summary>
        public static string BuildXml(BackupProfile p, string executable, string dataRoot, string account)
        {
            p.Validate();
            executable = BackupPaths.Normalize(executable);
            dataRoot = BackupPaths.Normalize(dataRoot);
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var x = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings { Indent = true }))
            {
                x.WriteStartElement("Task", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                x.WriteAttributeString("version", "1.2");
                Action<string, string> e = (n, v) => x.WriteElementString(n, "http://schemas.microsoft.com/windows/2004/02/mit/task", v);
                x.WriteStartElement("RegistrationInfo", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                e("Description", "Sauvegarde Browser++ : " + p.Name);
                e("Author", account);
                x.WriteEndElement();
                x.WriteStartElement("Triggers", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                string[] names = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
                // True for months shorter than MonthDay, using the fixed year's month lengths; for
                // MonthDay 31 these are February, April, June, September and November.
                Func<int, bool> leap = m => DateTime.DaysInMonth(2025, m) < p.Schedule.MonthDay;
                // A monthly day above 28 does not exist in every month, so two triggers are
                // written: one on the exact day for months that have it, and one on "Last" for the
                // rest.
                int copies = p.Schedule.Frequency == "Monthly" && p.Schedule.MonthDay > 28 ? 2 : 1;
                for (int c = 0; c < copies; c++)
                {
                    string type = p.Schedule.Frequency == "Logon" ? "LogonTrigger" : "CalendarTrigger";
                    x.WriteStartElement(type, "http://schemas.microsoft.com/windows/2004/02/mit/task");
                    // Time must be exactly "hh:mm", or ParseExact throws; a start time already
                    // passed today moves to tomorrow, so at 10:00 a Time of "08:30" starts
                    // tomorrow at 08:30.
                    DateTime start = DateTime.Today.Add(TimeSpan.ParseExact(p.Schedule.Time, "hh\\:mm", CultureInfo.InvariantCulture));
                    if (start <= DateTime.Now) start = start.AddDays(1);
                    if (type == "CalendarTrigger") e("StartBoundary", start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    e("Enabled", "true");
                    // A logon trigger fires only for this account and waits one minute after
                    // logon.
                    if (type == "LogonTrigger") { e("UserId", account); e("Delay", "PT1M"); }
                    else if (p.Schedule.Frequency == "Daily") { x.WriteStartElement("ScheduleByDay", "http://schemas.microsoft.com/windows/2004/02/mit/task"); e("DaysInterval", "1"); x.WriteEndElement(); }
                    else if (p.Schedule.Frequency == "Weekly")
                    {
                        x.WriteStartElement("ScheduleByWeek", "http://schemas.microsoft.com/windows/2004/02/mit/task"); e("WeeksInterval", "1"); x.WriteStartElement("DaysOfWeek", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                        string[] days = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
                        // Days is a bit mask with bit 0 for Sunday; for example 34 (bits 1 and 5)
                        // writes Monday and Friday.
                        for (int d = 0; d < 7; d++) if ((p.Schedule.Days & (1 << d)) != 0) e(days[d], "");
                        x.WriteEndElement(); x.WriteEndElement();
                    }
                    else
                    {
                        x.WriteStartElement("ScheduleByMonth", "http://schemas.microsoft.com/windows/2004/02/mit/task"); x.WriteStartElement("DaysOfMonth", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                        // The second copy (c == 1) is the "Last" day trigger.
                        e("Day", c == 1 ? "Last" : p.Schedule.MonthDay.ToString(CultureInfo.InvariantCulture));
                        x.WriteEndElement(); x.WriteStartElement("Months", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                        // With one copy every month is listed; with two, copy 0 lists the months
                        // long enough for MonthDay and copy 1 lists the shorter ones, so each
                        // month appears once.
                        for (int m = 1; m <= 12; m++) if (copies == 1 || leap(m) == (c == 1)) e(names[m - 1], "");
                        x.WriteEndElement(); x.WriteEndElement();
                    }
                    x.WriteEndElement();
                }
                x.WriteEndElement();
                // The id "BackupUser" is the name the Actions Context attribute refers to further
                // down.
                x.WriteStartElement("Principals", "http://schemas.microsoft.com/windows/2004/02/mit/task"); x.WriteStartElement("Principal", "http://schemas.microsoft.com/windows/2004/02/mit/task"); x.WriteAttributeString("id", "BackupUser");
                // A task that runs with no session open needs a stored password; otherwise it uses
                // the interactive token of the logged-on user.
                e("UserId", account); e("LogonType", p.Schedule.ClosedSession ? "Password" : "InteractiveToken"); e("RunLevel", "LeastPrivilege"); x.WriteEndElement(); x.WriteEndElement();
                x.WriteStartElement("Settings", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                // IgnoreNew skips a new start while a run is still going.
                e("MultipleInstancesPolicy", "IgnoreNew"); e("DisallowStartIfOnBatteries", p.Schedule.NoBattery ? "true" : "false"); e("StopIfGoingOnBatteries", "false");
                e("AllowHardTerminate", "false"); e("StartWhenAvailable", p.Schedule.CatchUp ? "true" : "false"); e("RunOnlyIfNetworkAvailable", p.Schedule.NetworkRequired ? "true" : "false");
                // A task is enabled only if both the profile and its schedule are; PT0S means no
                // time limit on a run.
                e("AllowStartOnDemand", "true"); e("Enabled", p.Enabled && p.Schedule.Enabled ? "true" : "false"); e("Hidden", "false"); e("WakeToRun", p.Schedule.Wake ? "true" : "false"); e("ExecutionTimeLimit", "PT0S");
                // For example, ScheduleRetries 3 and RetryMinutes 10 give Interval PT10M and Count
                // 3.
                if (p.ScheduleRetries > 0) { x.WriteStartElement("RestartOnFailure", "http://schemas.microsoft.com/windows/2004/02/mit/task"); e("Interval", "PT" + p.RetryMinutes + "M"); e("Count", p.ScheduleRetries.ToString(CultureInfo.InvariantCulture)); x.WriteEndElement(); }
                x.WriteEndElement();
                x.WriteStartElement("Actions", "http://schemas.microsoft.com/windows/2004/02/mit/task");
                // The store root is quoted so that a path with spaces reaches RunCommand as the
                // single argument args[3].
                x.WriteAttributeString("Context", "BackupUser"); x.WriteStartElement("Exec", "http://schemas.microsoft.com/windows/2004/02/mit/task"); e("Command", executable); e("Arguments", "--backup-run " + p.Id + " --backup-store \"" + dataRoot + "\""); e("WorkingDirectory", Path.GetDirectoryName(executable)); x.WriteEndElement(); x.WriteEndElement();
                x.WriteEndElement();
            }
            // Read only after the using block, because disposing the XmlWriter flushes what it has
            // buffered into sw.
            return sw.ToString();
        }
        public static void Apply(BackupProfile p, BackupStore store, string password = null)
        {
            // A disabled profile keeps its registered task but turns it off; if no task exists,
            // SetEnabled returns quietly.
            if (!p.Schedule.Enabled || !p.Enabled) { SetEnabled(p.Id, false); return; }
            // Scheduling requires a profile already marked as validated by a successful manual
            // backup.
            if (!p.Validated) throw new InvalidOperationException("Effectuez une première sauvegarde manuelle réussie avant d’activer le calendrier.");
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            string account = WindowsIdentity.GetCurrent().Name;
            if (p.Schedule.ClosedSession && string.IsNullOrEmpty(password)) throw new InvalidOperationException("Le mot de passe du compte Windows est requis pour enregistrer cette tâche sans session ouverte.");
            dynamic svc = null, folder = null, task = null;
            try
            {
                svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)); svc.Connect(); folder = svc.GetFolder("\\");
                // Flag 6 creates the task or updates an existing one with the same name; the logon
                // type argument follows the same choice as the XML LogonType, so the password is
                // passed only for a run with no session open.
                task = folder.RegisterTask(TaskName(p.Id), BuildXml(p, exe, store.Root, account), 6, account, p.Schedule.ClosedSession ? password : null, p.Schedule.ClosedSession ? 1 : 3, null);
                // These values are recorded only after RegisterTask succeeds; RunCommand later
                // checks Machine against the current PC.
                p.Schedule.Account = account;
                p.Schedule.Machine = Environment.MachineName;
                p.Schedule.Executable = exe;
            }
            finally { if (task != null) Release(task); if (folder != null) Release(folder); if (svc != null) Release(svc); }
        }
        public static void SetEnabled(string id, bool enabled)
        {
            dynamic svc = null, folder = null, task = null;
            try {
                svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)); svc.Connect(); folder = svc.GetFolder("\\");
                // If the task is missing, the method returns, and the finally block still releases
                // the COM objects obtained so far.
                try { task = folder.GetTask(TaskName(id)); } catch (Exception ex) when (ex.HResult == TaskNotFoundHResult) { return; }
                task.Enabled = enabled;
            } finally { if (task != null) Release(task); if (folder != null) Release(folder); if (svc != null) Release(svc); }
        }

        public static void Remove(string id)
        {
            dynamic svc = null, folder = null;
            try {
                svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true)); svc.Connect(); folder = svc.GetFolder("\\");
                // The filter catches "not found", so removing an absent task succeeds.
                try { folder.DeleteTask(TaskName(id), 0); } catch (Exception ex) when (ex.HResult == TaskNotFoundHResult) { }
            } finally { if (folder != null) Release(folder); if (svc != null) Release(svc); }
        }
        /// <summary>
        /// Only real COM objects are released, and FinalReleaseComObject drops all of their
        /// references at once.
        /// </summary>
        private static void Release(object value) { if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }

        /// <summary>
        /// Exit codes: 0 when the backup succeeds, 1 when it runs but does not succeed, and 2 for
        /// bad arguments or any exception, which is also logged.
        /// </summary>
        public static int RunCommand(string[] args)
        {
            try
            {
                // The argument shape must match exactly what BuildXml writes into the task action.
                if (args.Length != 4 || args[0] != "--backup-run" || args[2] != "--backup-store")
                    return 2;
                // Called only to validate the id; a malformed id throws, which is logged and
                // returns 2.
                TaskName(args[1]);
                if (Licensing.Enabled)
                {
                    LicenseDecision decision = Licensing.ForCurrentUser().Check(false, DateTime.UtcNow, false);
                    if (!decision.Allowed) throw new IOException("Licence Browser++ : " + decision.Description);
                }
                var store = new BackupStore(args[3]); BackupProfile p = store.Get(args[1]);
                if (p == null) throw new IOException("Profil de sauvegarde introuvable.");
                // Refuses a profile that was disabled, never validated, or scheduled from another
                // PC since its task was registered.
                if (!p.Enabled || !p.Schedule.Enabled || p.Schedule.Machine != Environment.MachineName || !p.Validated)
                    throw new IOException("Profil désactivé, non validé ou non activé sur ce PC.");
                using (var control = new BackupRunControl())
                {
                    BackupReport r = BackupEngine.Run(store, p, null, CancellationToken.None, control, null, true);
                    // Notifications follow the profile: failures when NotifyErrors is set,
                    // successes when NotifySuccess is set.
                    if ((r.State != "Success" && p.NotifyErrors) || (r.State == "Success" && p.NotifySuccess))
                        Notify(p.Name, r.StateText + " : " + r.Summary, r.State != "Success");
                    return r.State == "Success" ? 0 : 1;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // When the arguments are malformed, the store root cannot be trusted, so the
                    // log goes under the default root.
                    string failureRoot = args.Length == 4 ? BackupPaths.Normalize(args[3]) : BackupStore.DefaultRoot;
                    Directory.CreateDirectory(failureRoot);
                    // Each failure adds one line: a sortable local timestamp, then the exception
                    // message.
                    File.AppendAllText(Path.Combine(failureRoot, "planification-erreurs.log"), DateTime.Now.ToString("s") + " " + ex.Message + Environment.NewLine);
                }
                catch { }
                return 2;
            }
        }
        /// <summary>
        /// Shows a tray balloon from a process that has no message loop; errors are ignored so that
        /// notifying never changes the exit code.
        /// </summary>
        private static void Notify(string title, string message, bool error)
        {
            try
            {
                using (var icon = new NotifyIcon())
                {
                    icon.Icon = error ? SystemIcons.Warning : SystemIcons.Information;
                    icon.Visible = true;
                    icon.ShowBalloonTip(5000, "Browser++ - " + title, message, error ? ToolTipIcon.Warning : ToolTipIcon.Info);
                    // Pumps messages for about three seconds (30 × 100 ms) so that the balloon can
                    // appear before the icon is hidden and disposed.
                    for (int i = 0; i < 30; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }
                    icon.Visible = false;
                }
            }
            catch { }
        }
    }
}
