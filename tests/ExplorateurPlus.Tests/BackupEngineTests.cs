/*
 * Runs BackupEngine, BackupStore and BackupScheduler against real folders under a fresh temporary
 * root: a source, a copy, a versions folder and the store's data folder. Saved writes a profile to
 * the store and reads it back, so each run works on the stored form. Write dates files in the past
 * so that the engine sees a difference between runs. Reports, versions and restores are read back
 * from the store after each run. Dispose removes the whole root and ignores an IOException.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using Xunit;

public sealed class BackupEngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so a new GUID per instance keeps tests from
    /// sharing folders.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "backup-tests-" + Guid.NewGuid().ToString("N"));
    string Src => Path.Combine(root, "source");
    string Dst => Path.Combine(root, "copie");
    string Versions => Path.Combine(root, "versions");
    readonly BackupStore store;

    public BackupEngineTests()
    {
        Directory.CreateDirectory(Src); Directory.CreateDirectory(Dst);
        store = new BackupStore(Path.Combine(root, "donnees"));
    }

    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    static void Write(string path, string text, int minutesAgo = 10)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        // Dating the file minutesAgo in the past lets a later rewrite with a smaller value look
        // newer: 10 minutes for the first copy, 1 for the edit.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
    }

    BackupProfile Saved(BackupMode mode, bool versions = false, Action<BackupProfile> change = null)
    {
        // VersionRoot stays empty unless versions are kept.
        var profile = new BackupProfile { Name = "Test", Mode = mode, KeepVersions = versions, VersionRoot = versions ? Versions : "" };
        profile.Pairs.Add(new BackupPair { Source = Src, Destination = Dst });
        // The change hook runs before saving, so limits and schedules set there are stored with
        // the profile.
        change?.Invoke(profile);
        store.Save(profile);
        // Reading the profile back makes the test use what the store kept, including its Id.
        return store.Get(profile.Id);
    }

    static int Count(BackupReport report, string outcome) => report.Lines.Count(l => l.Outcome == outcome);

    [Fact]
    public void UpdateCopiesWhatIsNewThenOnlyWhatChangedAndKeepsTheReport()
    {
        Write(Path.Combine(Src, "a.txt"), "un");
        Write(Path.Combine(Src, "sous", "b.txt"), "deux");
        // The profile's filters leave the .tmp file out, as the later check on the copy shows.
        Write(Path.Combine(Src, "brouillon.tmp"), "exclu");
        var profile = Saved(BackupMode.Update);

        var first = BackupEngine.Run(store, profile, null, CancellationToken.None);
        Assert.Equal("Success", first.State);
        Assert.Equal("deux", File.ReadAllText(Path.Combine(Dst, "sous", "b.txt")));
        Assert.False(File.Exists(Path.Combine(Dst, "brouillon.tmp")));
        Assert.Equal(2, Count(first, "Copied"));
        // The run's report is stored under the profile and reloads with the same state and counts.
        var saved = store.Reports(profile.Id).Single(r => r.Id == first.Id);
        Assert.Equal("Success", saved.State);
        Assert.Equal(2, Count(saved, "Copied"));

        // a.txt is rewritten and dated one minute ago, which makes it newer than its copy from the
        // first run.
        Write(Path.Combine(Src, "a.txt"), "un, modifié", 1);
        Write(Path.Combine(Src, "c.txt"), "trois");
        File.Delete(Path.Combine(Src, "sous", "b.txt"));
        var second = BackupEngine.Run(store, profile, null, CancellationToken.None);
        Assert.Equal("Success", second.State);
        // Only the changed a.txt and the new c.txt are copied; the deleted b.txt produces no
        // copied line.
        Assert.Equal(new[] { "a.txt", "c.txt" }, second.Lines.Where(l => l.Outcome == "Copied").Select(l => l.Relative).OrderBy(s => s));
        Assert.Equal("un, modifié", File.ReadAllText(Path.Combine(Dst, "a.txt")));
        // Update never deletes.
        Assert.True(File.Exists(Path.Combine(Dst, "sous", "b.txt")));
        // Each run stores one report, so two runs give two.
        Assert.Equal(2, store.Reports(profile.Id).Length);
    }

    [Fact]
    public void MirrorDeletesWhatTheSourceLostKeepsExcludedFilesAndAVersionRestores()
    {
        Write(Path.Combine(Src, "a.txt"), "source");
        // ancien.txt exists only in the copy, so the mirror deletes it and, because versions are
        // kept, archives it.
        Write(Path.Combine(Dst, "ancien.txt"), "ancien contenu", 60);
        Write(Path.Combine(Dst, "parti", "x.txt"), "x");
        // garde.tmp matches the exclude filter, so it is neither copied nor deleted.
        Write(Path.Combine(Dst, "garde.tmp"), "filtré");
        var profile = Saved(BackupMode.Mirror, true);

        var report = BackupEngine.Run(store, profile, null, CancellationToken.None);
        Assert.Equal("Success", report.State);
        Assert.True(File.Exists(Path.Combine(Dst, "a.txt")));
        Assert.False(File.Exists(Path.Combine(Dst, "ancien.txt")));
        Assert.False(Directory.Exists(Path.Combine(Dst, "parti")));
        Assert.True(File.Exists(Path.Combine(Dst, "garde.tmp")));
        // The two deletions are ancien.txt and parti\x.txt; the emptied parti folder goes with
        // them.
        Assert.Equal(2, Count(report, "Deleted"));

        var version = store.Versions().Single(v => v.Relative == "ancien.txt");
        string output = Path.Combine(root, "restauration"); Directory.CreateDirectory(output);
        // Restore writes the archived version into the chosen folder and returns the new file's
        // path.
        string restored = BackupEngine.Restore(version, output, CancellationToken.None);
        Assert.Equal("ancien contenu", File.ReadAllText(restored));
        // The restored file carries the version's modification date.
        Assert.Equal(version.ModifiedUtc, File.GetLastWriteTimeUtc(restored));
        // A second restore to the same place is refused without overwrite.
        Assert.Throws<IOException>(() => BackupEngine.Restore(version, output, CancellationToken.None));
    }

    [Fact]
    public void MirrorStopsBeforeAnyWriteWhenTooManyFilesWouldGo()
    {
        Write(Path.Combine(Src, "a.txt"), "source");
        foreach (var name in new[] { "1.txt", "2.txt", "3.txt" }) Write(Path.Combine(Dst, name), name);
        // Deleting three of three files breaks both the count limit of 1 and the 10 percent limit.
        var profile = Saved(BackupMode.Mirror, false, p => { p.DeleteLimitCount = 1; p.DeleteLimitPercent = 10; });

        var report = BackupEngine.Run(store, profile, null, CancellationToken.None);
        Assert.Equal("Failed", report.State);
        // The run fails with a single report line that names the mirror protection.
        Assert.Contains("Protection miroir", report.Lines.Single().Message);
        // No file is deleted and a.txt is not copied either, so the check happens before any
        // write.
        Assert.Equal(3, Directory.GetFiles(Dst).Length);
        Assert.False(File.Exists(Path.Combine(Dst, "a.txt")));
    }

    [Fact]
    public void AnApprovedPreviewThatNoLongerMatchesIsNotRun()
    {
        Write(Path.Combine(Src, "a.txt"), "un");
        var profile = Saved(BackupMode.Update);
        // Compare plans without writing; here it finds one copy.
        var preview = BackupEngine.Compare(profile, CancellationToken.None);
        Assert.Equal(1, preview.Copies);
        // A file added after the preview makes the approved plan stale.
        Write(Path.Combine(Src, "b.txt"), "arrivé après l’aperçu");

        // Running with the stale preview fails without copying even a.txt.
        var report = BackupEngine.Run(store, profile, preview, CancellationToken.None);
        Assert.Equal("Failed", report.State);
        Assert.False(File.Exists(Path.Combine(Dst, "a.txt")));
    }

    [Fact]
    public void ScheduleXmlHoldsTheTriggersAndTheCommandThatRunsTheProfile()
    {
        // A monthly run on the 31st cannot fire in shorter months, so the XML must cover those
        // months separately.
        var profile = Saved(BackupMode.Update, false, p => { p.Schedule.Frequency = "Monthly"; p.Schedule.MonthDay = 31; p.Schedule.Time = "21:30"; });
        string xml = BackupScheduler.BuildXml(profile, Path.Combine(root, "ExplorateurPlus.exe"), store.Root, "PC\\moi");
        var doc = System.Xml.Linq.XDocument.Parse(xml); System.Xml.Linq.XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var days = doc.Descendants(ns + "Day").Select(d => d.Value).ToArray();
        // The first trigger names day 31 and a second trigger names the last day of the month.
        Assert.Equal(new[] { "31", "Last" }, days);
        var lastMonths = doc.Descendants(ns + "CalendarTrigger").Last().Descendants(ns + "Months").Single().Elements().Select(e => e.Name.LocalName);
        // The last trigger lists the five months that have fewer than 31 days.
        Assert.Equal(new[] { "February", "April", "June", "September", "November" }, lastMonths);
        // The task starts the program with the profile Id and the quoted store path.
        Assert.Equal("--backup-run " + profile.Id + " --backup-store \"" + store.Root + "\"", doc.Descendants(ns + "Arguments").Single().Value);

        // Days 34 is the bit set 2 + 32, and the XML reads bits 1 and 5 as Monday and Friday.
        profile.Schedule.Frequency = "Weekly"; profile.Schedule.Days = 34;
        doc = System.Xml.Linq.XDocument.Parse(BackupScheduler.BuildXml(profile, Path.Combine(root, "ExplorateurPlus.exe"), store.Root, "PC\\moi"));
        Assert.Equal(new[] { "Monday", "Friday" }, doc.Descendants(ns + "DaysOfWeek").Single().Elements().Select(e => e.Name.LocalName));
    }

    [Fact]
    public void RunCommandRefusesWithoutALicenceAndLogsWhy()
    {
        Write(Path.Combine(Src, "a.txt"), "un");
        // The profile is validated, enabled and bound to this machine, so the expected refusal
        // comes from the licence, as the log shows.
        var profile = Saved(BackupMode.Update, false, p => { p.Validated = true; p.Schedule.Enabled = true; p.Schedule.Machine = Environment.MachineName; });

        // An unknown profile Id returns 2.
        Assert.Equal(2, BackupScheduler.RunCommand(new[] { "--backup-run", "pas-un-id", "--backup-store", store.Root }));
        // The real profile also returns 2 and writes its reason to planification-erreurs.log in
        // the store root.
        Assert.Equal(2, BackupScheduler.RunCommand(new[] { "--backup-run", profile.Id, "--backup-store", store.Root }));
        Assert.Contains("Licence", File.ReadAllText(Path.Combine(store.Root, "planification-erreurs.log")));
        // No file is copied.
        Assert.False(File.Exists(Path.Combine(Dst, "a.txt")));
    }
}
