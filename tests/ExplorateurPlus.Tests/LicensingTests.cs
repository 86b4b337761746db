/*
 * Runs Licensing against a temporary folder that holds its state, the trial file essai.dat and the
 * activation file activation.rbdblic. Every test builds several Licensing objects through Make on
 * the same folder, so what one Check or Activate writes is read back from disk by the next object.
 * Check takes the current time as an argument, so trial length and clock rules are traced with
 * fixed instants instead of the real clock. The publisher key given never verifies a signature, so
 * every activation key is refused.
 */
using System;
using System.IO;
using System.Text;
using ExplorateurPlus;
using Xunit;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder name and starts
    /// with no trial or activation file.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "licence-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Thirty-two hex digits. A different string of the same shape in the unavailable test plays
    /// another machine reading this machine's trial file.
    /// </summary>
    const string Device = "0123456789ABCDEF0123456789ABCDEF";
    // Not a publisher key: nothing is signed here, so every key stays refused.
    const string PublisherKey = "aucune clé d’éditeur";
    /// <summary>
    /// A fixed UTC instant from which the trial's expiry and every later check are computed as
    /// offsets.
    /// </summary>
    static readonly DateTime Start = new DateTime(2030, 3, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A fresh Licensing per call, so each assertion sees only what earlier calls wrote to the
    /// folder.
    /// </summary>
    Licensing Make(string device = Device, string key = PublisherKey) { return new Licensing(folder, device, key, (Uri)null); }

    /// <summary>
    /// When a test wrote nothing, the folder is absent and Directory.Delete throws
    /// DirectoryNotFoundException, a kind of IOException, which is ignored here.
    /// </summary>
    public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

    [Fact]
    public void TrialStartsOnlyWhenAskedRunsTenDaysThenStaysExpiredEvenWithTheClockBack()
    {
        // Check with false never starts a trial: with no trial file the status is NotStarted.
        Assert.Equal(LicenseStatus.NotStarted, Make().Check(false, Start).Status);
        var trial = Make().Check(true, Start);
        Assert.Equal(LicenseStatus.Trial, trial.Status);
        Assert.True(trial.Allowed);
        // Expires is Start plus TrialDays. Day 9 below is still Trial, and the exact moment Start
        // plus 10 days already counts as Expired.
        Assert.Equal(Start.AddDays(Licensing.TrialDays), trial.Expires);
        Assert.Equal(LicenseStatus.Trial, Make().Check(false, Start.AddDays(9)).Status);

        var expired = Make().Check(false, Start.AddDays(10));
        Assert.Equal(LicenseStatus.Expired, expired.Status);
        Assert.False(expired.Allowed);
        // The latest time seen is kept: a clock put back neither restarts nor revives the trial.
        Assert.Equal(LicenseStatus.Expired, Make().Check(true, Start.AddDays(1)).Status);
    }

    [Fact]
    public void AClockPutBackMoreThanFiveMinutesIsRefused()
    {
        // Starts the trial so the later checks have a stored latest time to compare with.
        Make().Check(true, Start);
        // Day 5 becomes the latest time seen.
        Assert.Equal(LicenseStatus.Trial, Make().Check(false, Start.AddDays(5)).Status);
        // Four minutes earlier than the latest time stays within the tolerance and is still Trial.
        Assert.Equal(LicenseStatus.Trial, Make().Check(false, Start.AddDays(5).AddMinutes(-4)).Status);
        // Three days earlier than the latest time seen is beyond the tolerance and gives Clock.
        var back = Make().Check(false, Start.AddDays(2));
        Assert.Equal(LicenseStatus.Clock, back.Status);
        Assert.False(back.Allowed);
    }

    [Fact]
    public void AKeyThatDoesNotVerifyIsNeitherSavedNorHonoured()
    {
        // A fixed seed makes the 256 random bytes the same on every run. They verify against no
        // key.
        byte[] signature = new byte[256]; new Random(7).NextBytes(signature);
        // The key has three dot-separated parts: a prefix, a base64 payload whose '|'-separated
        // fields include this test's device, and a base64 signature.
        string key = "RBDB1." + Convert.ToBase64String(Encoding.ASCII.GetBytes("BraviNix|permanente|" + Device + "|" + Guid.NewGuid().ToString("N")))
            + "." + Convert.ToBase64String(signature);
        // A key that fails verification makes Activate return false and leaves no activation file
        // behind.
        Assert.False(Make().Activate(key));
        Assert.False(File.Exists(Path.Combine(folder, "activation.rbdblic")));

        // Writing the same key by hand does not help. Check ignores the file and, with no trial
        // started, reports NotStarted.
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "activation.rbdblic"), key);
        Assert.Equal(LicenseStatus.NotStarted, Make().Check(false, Start).Status);
    }

    [Fact]
    public void MissingPublisherKeyOrDeviceOrAForeignOrDamagedTrialFileIsUnavailable()
    {
        // The trial is started first, so each Unavailable below comes from the key, the device or
        // the file, never from a missing trial.
        Make().Check(true, Start);
        // A null or whitespace-only publisher key makes Licensing unusable, even when a trial is
        // asked for.
        Assert.Equal(LicenseStatus.Unavailable, Make(key: null).Check(true, Start).Status);
        Assert.Equal(LicenseStatus.Unavailable, Make(key: " ").Check(true, Start).Status);
        Assert.Equal(LicenseStatus.Unavailable, Make(device: null).Check(true, Start).Status);
        // Another device reading the trial file written for Device is refused, so that file only
        // counts for the machine that made it.
        Assert.Equal(LicenseStatus.Unavailable, Make(device: "FEDCBA9876543210FEDCBA9876543210").Check(true, Start).Status);

        string trial = Path.Combine(folder, "essai.dat");
        // XOR with 0x5A changes the middle byte of the trial file.
        byte[] data = File.ReadAllBytes(trial); data[data.Length / 2] ^= 0x5A; File.WriteAllBytes(trial, data);
        // A damaged trial file gives Unavailable rather than a fresh trial, even though starting
        // one is asked for.
        Assert.Equal(LicenseStatus.Unavailable, Make().Check(true, Start.AddDays(1)).Status);
    }
}
