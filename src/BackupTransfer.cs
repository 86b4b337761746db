/*
 * Checks FTP settings, then runs an external rclone process that is configured entirely through
 * environment variables. The process either lists the remote folder as a connection test or mounts
 * it as a Windows drive letter. FtpMounts keeps a lock-guarded map from drive letter to FtpDrive.
 * Mount starts rclone with a remote-control HTTP endpoint on a loopback port, protected by a
 * random password, and registers the drive once the letter appears and the endpoint answers.
 * FtpDrive posts JSON to that endpoint to check readiness, wait for uploads to settle, confirm a
 * file's size and ask the process to quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace ExplorateurPlus
{
/// <summary>The FTP options' encryption, in the order of their list.</summary>
public enum FtpEncryption { Explicit, Implicit, Plain }

/// <summary>
/// Raw settings as the user typed them; Validated turns them into the normalized copy that every
/// FTP operation uses.
/// </summary>
public sealed class FtpOptions
{
    public string Host { get; set; }
    public string Port { get; set; }
    public string Directory { get; set; }
    public string User { get; set; }
    public bool Anonymous { get; set; }
    public string Drive { get; set; }
    public FtpEncryption Encryption { get; set; }

    /// <summary>
    /// Works on a MemberwiseClone, so the caller's object is never changed. For example, an empty
    /// Port with Implicit becomes "990", `\www\\download\` becomes "/www/download", and an empty
    /// Directory becomes "/".
    /// </summary>
    internal FtpOptions Validated()
    {
        var value = (FtpOptions)MemberwiseClone();
        value.Host = (Host ?? "").Trim();
        if (Uri.CheckHostName(value.Host) == UriHostNameType.Unknown || value.Host.IndexOf('%') >= 0)
            throw new ArgumentException(BackupUi.T("Saisissez le nom d’hôte ou l’adresse IP du serveur FTP.", "Enter the FTP server host name or IP address."));
        // Catches an Encryption value cast from an integer outside the enum.
        if (!Enum.IsDefined(typeof(FtpEncryption), Encryption)) throw new ArgumentException("FTP");
        int port;
        var portText = (Port ?? "").Trim();
        if (portText.Length == 0) portText = Encryption == FtpEncryption.Implicit ? "990" : "21";
        if (!int.TryParse(portText, out port) || port < 1 || port > 65535)
            throw new ArgumentException(BackupUi.T("Le port doit être compris entre 1 et 65535.", "The port must be between 1 and 65535."));
        value.Port = port.ToString(CultureInfo.InvariantCulture);
        // Anonymous overrides any typed user name.
        value.User = Anonymous ? "anonymous" : (User ?? "").Trim();
        if (value.User.Length == 0 || value.User.Any(char.IsControl))
            throw new ArgumentException(BackupUi.T("Saisissez un nom d’utilisateur FTP.", "Enter an FTP user name."));
        var remote = (Directory ?? "").Replace('\\', '/')
            .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (remote.Any(part => part == "." || part == ".." || part.Any(char.IsControl)))
            throw new ArgumentException(BackupUi.T("Saisissez un dossier distant, par exemple /www/download.", "Enter a remote folder, for example /www/download."));
        value.Directory = "/" + string.Join("/", remote);
        return value;
    }
}

internal sealed partial class FtpMounts
{
    /// <summary>
    /// Names the rclone remote in two places: the "rbdftp:/dir" remote paths, and the upper-cased
    /// RCLONE_CONFIG_RBDFTP_ environment prefix set in Prepare.
    /// </summary>
    private const string RemoteName = "rbdftp";
    private readonly object gate = new object();
    /// <summary>
    /// Keyed case-insensitively by letter such as "F:", so Add in Mount throws if that letter is
    /// already registered.
    /// </summary>
    private readonly Dictionary<string, FtpDrive> mounted = new Dictionary<string, FtpDrive>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the set of used letters from GetLogicalDrives ("C:\" trimmed to "C:") plus the
    /// subkeys of HKCU\Network, which covers mapped drives that are not currently connected.
    /// Returns the remaining letters from "A:" to "Z:" in order.
    /// </summary>
    internal static string[] AvailableLetters()
    {
        var used = new HashSet<string>(Environment.GetLogicalDrives().Select(d => d.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        using (var network = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Network"))
            if (network != null)
                foreach (var name in network.GetSubKeyNames()) used.Add(name + ":");
        return Enumerable.Range('A', 26).Select(letter => ((char)letter) + ":")
            .Where(letter => !used.Contains(letter)).ToArray();
    }

    /// <summary>
    /// Drops and disposes drives whose process has exited before returning the rest sorted by
    /// letter.
    /// </summary>
    internal FtpDrive[] Active()
    {
        lock (gate)
        {
            foreach (var stale in mounted.Where(entry => entry.Value.Stopped).ToArray())
            {
                mounted.Remove(stale.Key);
                stale.Value.Dispose();
            }
            return mounted.Values.OrderBy(drive => drive.Letter).ToArray();
        }
    }

    /// <summary>
    /// Lists only directories one level deep, with short rclone timeouts. The output is ignored,
    /// and success means rclone exited with code 0 within 20 s.
    /// </summary>
    internal void Test(FtpOptions settings, string password)
    {
        var options = settings.Validated();
        var exe = FindRclone();
        // An anonymous login passes an empty password, for which Obscure returns "" without
        // starting a process.
        var start = Prepare(exe, options, Obscure(exe, options.Anonymous ? "" : password));
        start.Arguments = Arguments("lsf", RemoteName + ":" + options.Directory,
            "--dirs-only", "--max-depth", "1", "--config", "NUL", "--contimeout", "6s",
            "--timeout", "12s", "--retries", "1", "--low-level-retries", "1");
        Run(start, null, 20000);
    }

    internal void Connect(FtpOptions settings, string password)
    {
        var options = settings.Validated();
        // The letter is checked here before rclone starts, and checked again by the polling in
        // Mount, which needs the letter to appear.
        RequireAvailable(options.Drive);
        var exe = FindRclone();
        var start = Prepare(exe, options, Obscure(exe, options.Anonymous ? "" : password));
        // Host plus directory becomes the text shown after the letter in FtpDrive.Label.
        Mount(start, options.Drive, options.Host + options.Directory, RemoteName + ":" + options.Directory);
    }

    internal static void RequireAvailable(string letter)
    {
        if (!AvailableLetters().Contains(letter, StringComparer.OrdinalIgnoreCase))
            throw new IOException(BackupUi.T("Cette lettre de lecteur n’est plus disponible.", "That drive letter is no longer available."));
    }

    /// <summary>
    /// Picks a free loopback port by binding port 0 and releasing it. Then it polls every 150 ms
    /// for up to 20 s until the letter exists and CheckReady succeeds. A WebException only means
    /// the endpoint is not answering yet. If Add throws, Keep is never reached, so the finally
    /// block kills the process.
    /// </summary>
    private void Mount(ProcessStartInfo start, string letter, string label, string remote)
    {
        // The same 32-hex-digit value is the rc password and the cache folder name, so each mount
        // gets its own cache directory.
        var secret = Guid.NewGuid().ToString("N");
        int port;
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally { listener.Stop(); }
        start.EnvironmentVariables["RCLONE_RC_USER"] = "rbdbrowser";
        start.EnvironmentVariables["RCLONE_RC_PASS"] = secret;
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RBDBrowser", "Cache-FTP", secret);
        // Write-back of 0s uploads a written file right after it is closed, which VerifyUpload
        // relies on. The --rc-addr port is the one FtpDrive later calls.
        start.Arguments = Arguments("mount", remote, letter, "--config", "NUL", "--network-mode",
            "--volname", @"\\RBDBrowser-FTP\FTP-" + letter[0],
            "--vfs-cache-mode", "writes", "--vfs-write-back", "0s", "--cache-dir", cache, "--dir-cache-time", "10s",
            "--contimeout", "6s", "--timeout", "1m", "--low-level-retries", "1",
            "--rc", "--rc-addr", "127.0.0.1:" + port);
        var pending = new PendingMount(start);
        try
        {
            var drive = new FtpDrive(pending.Process, letter, label, port, secret, remote);
            var timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < 20000 && !drive.Stopped)
            {
                if (drive.LetterPresent)
                {
                    try
                    {
                        drive.CheckReady();
                        lock (gate) mounted.Add(letter, drive);
                        pending.Keep();
                        return;
                    }
                    catch (System.Net.WebException) { }
                }
                Thread.Sleep(150);
            }
            // Error appends the last line rclone wrote to stderr, when there is one.
            throw new IOException(pending.Error(BackupUi.T("Le lecteur FTP n’a pas pu être monté. Vérifiez WinFsp et la connexion.", "The FTP drive could not be mounted. Check WinFsp and the connection.")));
        }
        finally { pending.Dispose(); }
    }

    /// <summary>
    /// Acts only if this exact instance is still registered under its letter. Stop runs outside the
    /// lock because it can wait several seconds. If Stop throws, the drive stays registered. The
    /// final Remove keeps Dispose from running twice when Active has already pruned the drive.
    /// </summary>
    internal void Disconnect(FtpDrive drive)
    {
        lock (gate)
        {
            FtpDrive current;
            if (!mounted.TryGetValue(drive.Letter, out current) || current != drive) return;
        }
        drive.Stop();
        lock (gate) if (mounted.Remove(drive.Letter)) drive.Dispose();
    }

    /// <summary>
    /// Searches the PATH entries in order, skipping empty or relative entries and any that make
    /// Path.Combine throw. The current directory is never searched.
    /// </summary>
    private static string FindRclone()
    {
        foreach (var part in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            var dir = part.Trim().Trim('"');
            if (dir.Length == 0 || !Path.IsPathRooted(dir)) continue;
            string candidate;
            try { candidate = Path.Combine(dir, "rclone.exe"); }
            catch (ArgumentException) { continue; }
            if (File.Exists(candidate)) return candidate;
        }
        throw new IOException(BackupUi.T("rclone.exe est introuvable dans le PATH de Windows.", "rclone.exe was not found on the Windows PATH."));
    }

    /// <summary>
    /// Removes every inherited RCLONE_ variable, so the user's environment cannot add to or
    /// override the remote defined by Prepare.
    /// </summary>
    private static ProcessStartInfo StartInfo(string exe)
    {
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var name in start.EnvironmentVariables.Keys.Cast<string>().Where(n => n.StartsWith("RCLONE_", StringComparison.OrdinalIgnoreCase)).ToArray())
            start.EnvironmentVariables.Remove(name);
        return start;
    }

    /// <summary>
    /// rclone reads RCLONE_CONFIG_&lt;REMOTE&gt;_&lt;OPTION&gt; variables as a remote definition,
    /// which lets "--config NUL" run without any config file. Explicit sets EXPLICIT_TLS, Implicit
    /// sets TLS, and Plain leaves both false. The password must already be in obscured form.
    /// </summary>
    private static ProcessStartInfo Prepare(string exe, FtpOptions options, string password)
    {
        var start = StartInfo(exe);
        var prefix = "RCLONE_CONFIG_" + RemoteName.ToUpperInvariant() + "_";
        start.EnvironmentVariables[prefix + "TYPE"] = "ftp";
        start.EnvironmentVariables[prefix + "HOST"] = options.Host;
        start.EnvironmentVariables[prefix + "PORT"] = options.Port;
        start.EnvironmentVariables[prefix + "USER"] = options.User;
        start.EnvironmentVariables[prefix + "PASS"] = password;
        start.EnvironmentVariables[prefix + "EXPLICIT_TLS"] = options.Encryption == FtpEncryption.Explicit ? "true" : "false";
        start.EnvironmentVariables[prefix + "TLS"] = options.Encryption == FtpEncryption.Implicit ? "true" : "false";
        return start;
    }

    /// <summary>
    /// Runs "rclone obscure -" and writes the password to stdin, so it never appears on a command
    /// line. NUL, CR and LF are rejected because the password is sent as a single line.
    /// </summary>
    private static string Obscure(string exe, string password)
    {
        if (string.IsNullOrEmpty(password)) return "";
        if (password.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            throw new ArgumentException(BackupUi.T("Le mot de passe contient un caractère non pris en charge.", "The password contains an unsupported character."));
        var start = StartInfo(exe);
        start.RedirectStandardInput = true;
        start.Arguments = "obscure - --config NUL";
        return Run(start, password, 5000).Trim();
    }

    /// <summary>
    /// Starts reading stdout and stderr before writing stdin or waiting, so a full pipe cannot
    /// block the child. Disposing the writer closes stdin, which signals the end of input. On
    /// timeout the process is killed. A nonzero exit throws with the last stderr line appended.
    /// </summary>
    private static string Run(ProcessStartInfo start, string password, int timeout)
    {
        using (var process = Process.Start(start))
        {
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (password != null)
                using (var input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false))) input.WriteLine(password);
            if (!process.WaitForExit(timeout))
            {
                process.Kill();
                throw new IOException(BackupUi.T("Le serveur FTP ne répond pas dans le délai imparti.", "The FTP server did not respond in time."));
            }
            if (process.ExitCode != 0) throw new IOException(LastError(error.GetAwaiter().GetResult(), BackupUi.T("La connexion FTP a échoué.", "The FTP connection failed.")));
            return output.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Owns the mount process until Keep hands it over to FtpDrive. It keeps the last five
    /// non-empty stderr lines. Stdout is read and discarded so its pipe never fills.
    /// </summary>
    private sealed class PendingMount : IDisposable
    {
        private bool keep;
        private readonly object errorGate = new object();
        private readonly Queue<string> errors = new Queue<string>();
        internal Process Process { get; private set; }

        internal PendingMount(ProcessStartInfo start)
        {
            Process = new Process { StartInfo = start };
            Process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.Data)) return;
                lock (errorGate)
                {
                    // Drops the oldest line once five are held, so the queue never exceeds five
                    // entries.
                    if (errors.Count == 5) errors.Dequeue();
                    errors.Enqueue(e.Data);
                }
            };
            Process.Start();
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        internal string Error(string fallback)
        {
            // The parameterless WaitForExit after exit waits for the async readers to finish, so
            // the queue holds the final lines.
            if (Process.HasExited) Process.WaitForExit();
            string diagnostic;
            lock (errorGate) diagnostic = LastError(string.Join(Environment.NewLine, errors), fallback);
            return diagnostic;
        }

        internal void Keep() { keep = true; }
        /// <summary>
        /// Does nothing after Keep. Otherwise it kills a still-running process and always releases
        /// the Process object.
        /// </summary>
        public void Dispose()
        {
            if (keep) return;
            try { if (!Process.HasExited) Process.Kill(); }
            catch (InvalidOperationException) { }
            finally { Process.Dispose(); }
        }
    }

    /// <summary>
    /// Takes the last non-empty line and caps it at 420 characters. For example, "a\nERROR x\n"
    /// gives the fallback, a newline, then "ERROR x".
    /// </summary>
    private static string LastError(string text, string fallback)
    {
        var line = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (!string.IsNullOrWhiteSpace(line)) return fallback + Environment.NewLine + line.Substring(0, Math.Min(line.Length, 420));
        return fallback;
    }

    /// <summary>
    /// Quotes each argument by Windows command-line rules: a run of backslashes followed by a quote
    /// or by the end is doubled, and the quote is escaped. For example, `C:\dir\` becomes
    /// `"C:\dir\\"` and `a"b` becomes `"a\"b"`.
    /// </summary>
    private static string Arguments(params string[] args)
    {
        return string.Join(" ", args.Select(arg => "\"" +
            System.Text.RegularExpressions.Regex.Replace(arg, @"(\\*)(""|$)",
                m => { var slashes = m.Groups[1].Value; return slashes + slashes + (m.Groups[2].Value == "\"" ? "\\\"" : ""); }) + "\""));
    }
}

internal sealed partial class FtpDrive : IDisposable
{
    internal string Letter { get; private set; }
    public string Label { get; private set; }
    private readonly Process process;
    private readonly int port;
    /// <summary>
    /// Basic credentials matching the RCLONE_RC_USER and RCLONE_RC_PASS values given to the process
    /// in Mount.
    /// </summary>
    private readonly string authorization;
    private readonly string remote;
    /// <summary>
    /// Volatile because Stopped can be read from threads other than the one that disposes.
    /// </summary>
    private volatile bool disposed;

    /// <summary>
    /// HasExited throws InvalidOperationException once the Process has no associated process, and
    /// that case counts as stopped.
    /// </summary>
    internal bool Stopped { get { try { return disposed || process.HasExited; } catch (InvalidOperationException) { return true; } } }
    /// <summary>
    /// Adds "\" because GetLogicalDrives returns entries such as "F:\".
    /// </summary>
    internal bool LetterPresent { get { return Environment.GetLogicalDrives().Contains(Letter + "\\", StringComparer.OrdinalIgnoreCase); } }

    internal FtpDrive(Process process, string letter, string label, int port, string secret, string remote)
    {
        this.process = process;
        this.port = port;
        this.remote = remote;
        authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("rbdbrowser:" + secret));
        Letter = letter;
        Label = Letter + "  " + label;
    }

    /// <summary>
    /// Confirms that whatever answers on this port is this drive's own process, then that its VFS
    /// responds. A pid mismatch throws IOException, which Mount does not swallow.
    /// </summary>
    internal void CheckReady()
    {
        var pid = Convert.ToInt32(Request("core/pid", null)["pid"]);
        if (pid != process.Id) throw new IOException(BackupUi.T("Le montage du lecteur distant a changé.", "The remote drive mount has changed."));
        Request("vfs/stats", null);
    }

    internal void EnsureAvailable()
    {
        if (Stopped || !LetterPresent)
            throw new IOException(BackupUi.T("Le lecteur distant de ce transfert est déconnecté.", "The remote drive for this transfer is disconnected."));
    }

    /// <summary>
    /// Expects a full path on this drive. Substring(3) strips "F:\", so "F:\a\b.zip" becomes
    /// "a/b.zip" relative to the remote. Once uploads are idle, it stats the file until it is a
    /// file of the expected size. It gives up after 6 s of idle mismatches or 30 minutes in all.
    /// Endpoint failures become IOException with the same message.
    /// </summary>
    internal void VerifyUpload(string path, long expectedSize, CancellationToken token)
    {
        EnsureAvailable();
        var timer = Stopwatch.StartNew();
        var deniedMessage = BackupUi.T("Le serveur distant n’a pas confirmé le fichier transféré.", "The remote server did not confirm the transferred file.");
        try
        {
            var fields = new Dictionary<string, object> { { "fs", remote }, { "remote", path.Substring(3).Replace('\\', '/') } };
            // Time at which uploads were first seen idle; it is reset whenever an upload is
            // running or queued again.
            TimeSpan? idle = null;
            while (timer.Elapsed < TimeSpan.FromMinutes(30))
            {
                token.ThrowIfCancellationRequested();
                if (IsUploading()) { idle = null; }
                else
                {
                    // The as-cast leaves item null when the response has no object under "item",
                    // which counts as not yet confirmed.
                    var item = Request("operations/stat", fields)["item"] as Dictionary<string, object>;
                    if (item != null && !Convert.ToBoolean(item["IsDir"]) && Convert.ToInt64(item["Size"]) == expectedSize) return;
                    if (idle == null) idle = timer.Elapsed;
                    if (timer.Elapsed - idle.Value > TimeSpan.FromSeconds(6)) break;
                }
                token.WaitHandle.WaitOne(350);
            }
            throw new IOException(deniedMessage);
        }
        catch (System.Net.WebException exception) { throw new IOException(deniedMessage, exception); }
    }

    /// <summary>
    /// Any errored file in the disk cache throws, so VerifyUpload and Stop fail at once instead of
    /// waiting.
    /// </summary>
    private bool IsUploading()
    {
        var stats = Request("vfs/stats", null)["diskCache"] as Dictionary<string, object>;
        if (stats == null) throw new IOException(BackupUi.T("État des transferts distants indisponible.", "Remote transfer status is unavailable."));
        if (Convert.ToInt64(stats["erroredFiles"]) > 0) throw new IOException(BackupUi.T("Le serveur distant signale un envoi en erreur. Le lecteur reste connecté.", "A remote upload failed. The drive remains connected."));
        return Convert.ToInt64(stats["uploadsInProgress"]) > 0 || Convert.ToInt64(stats["uploadsQueued"]) > 0;
    }

    /// <summary>
    /// Refuses while uploads are pending. A failed quit request is tolerated only if the process
    /// exits within 2.5 s. Otherwise it allows up to 10 s for exit.
    /// </summary>
    internal void Stop()
    {
        if (Stopped) return;
        if (IsUploading()) throw new IOException(BackupUi.T("Des envois sont encore en cours sur le lecteur distant. Réessayez après les transferts.", "Uploads are still running on the remote drive. Try again after they finish."));
        try { Request("core/quit", null); }
        catch (System.Net.WebException) { if (!process.WaitForExit(2500)) throw; }
        if (!process.WaitForExit(10000)) throw new IOException(BackupUi.T("Le lecteur distant n’a pas encore été déconnecté.", "The remote drive has not disconnected yet."));
    }

    /// <summary>
    /// Sends a JSON POST to the local rc endpoint, with "{}" when there are no fields. The proxy is
    /// disabled so loopback calls go direct. Stat gets 20 s because it reaches the FTP server;
    /// other commands get 3.5 s.
    /// </summary>
    private Dictionary<string, object> Request(string command, Dictionary<string, object> fields)
    {
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        var body = Encoding.UTF8.GetBytes(fields == null ? "{}" : serializer.Serialize(fields));
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + port + "/" + command);
        request.Method = "POST";
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = request.ReadWriteTimeout = command == "operations/stat" ? 20000 : 3500;
        request.ContentType = "application/json";
        request.ContentLength = body.Length;
        request.Headers[System.Net.HttpRequestHeader.Authorization] = authorization;
        try
        {
            using (var body_stream = request.GetRequestStream()) body_stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }
        catch (System.Net.WebException exception)
        {
            // Disposes an error response before rethrowing, releasing its connection.
            if (exception.Response != null) exception.Response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Only marks the drive stopped and releases the Process handle; it does not end rclone, which
    /// Stop does.
    /// </summary>
    public void Dispose() { disposed = true; process.Dispose(); }
}
}
