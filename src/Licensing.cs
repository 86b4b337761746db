/*
 * Decides whether the program may run on this PC by checking three sources in order: a signed
 * permanent activation file, a transferable lease renewed through an HTTPS service, and a local
 * trial record. Check takes a named system mutex derived from the storage folder, and
 * CheckUnderLock returns the first source that yields a decision. Trial and transfer state are
 * encrypted with DPAPI for the current user and written through a temporary file that then
 * replaces the target. Transfer state moves through the phases starting, active, releasing and
 * released, and is saved before each network call so that an interrupted activation or release can
 * resume.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ExplorateurPlus
{
    /// <summary>
    /// Unavailable is also the fallback when the device code or key is missing, when stored data is
    /// unreadable or malformed, and when the lock times out.
    /// </summary>
    internal enum LicenseStatus { Active, TransferActive, ReleasePending, Released, RenewalRequired, Trial, NotStarted, Expired, Clock, Unavailable }
    /// <summary>
    /// Immutable result of a check. Expires holds the lease end for TransferActive and the trial
    /// end for Trial, Expired and Clock.
    /// </summary>
    internal sealed class LicenseDecision
    {
        internal readonly LicenseStatus Status;
        internal readonly DateTime? Expires;
        internal LicenseDecision(LicenseStatus status, DateTime? expires = null) { Status = status; Expires = expires; }
        /// <summary>
        /// Expired and Clock deny use even though they carry an end date.
        /// </summary>
        internal bool Allowed { get { return Status == LicenseStatus.Active || Status == LicenseStatus.TransferActive || Status == LicenseStatus.Trial; } }
        internal string Description
        {
            get
            {
                switch (Status)
                {
                    case LicenseStatus.Active: return BackupUi.T("Licence permanente activée pour ce PC.", "Permanent licence activated for this PC.");
                    case LicenseStatus.TransferActive: return BackupUi.T("Licence transférable activée sur ce PC.", "Transferable licence active on this PC.");
                    case LicenseStatus.ReleasePending: return BackupUi.T("Désactivation en attente. Connectez ce PC à Internet et réessayez.", "Deactivation pending. Connect this PC to the internet and try again.");
                    case LicenseStatus.Released: return BackupUi.T("La licence a été libérée. Vous pouvez l’activer sur un autre PC.", "The licence was released. You can activate it on another PC.");
                    case LicenseStatus.RenewalRequired: return BackupUi.T("Vérification en ligne nécessaire. Connectez ce PC à Internet.", "Online verification required. Connect this PC to the internet.");
                    // Expires.Value requires a Trial decision to carry an end date, which
                    // CheckUnderLock always supplies. The stored UTC value is converted to local
                    // time for display.
                    case LicenseStatus.Trial: return string.Format(BackupUi.T("Essai de {0} jours. Fin le {1:g}.", "{0}-day trial. Ends on {1:g}."), Licensing.TrialDays, Expires.Value.ToLocalTime());
                    case LicenseStatus.NotStarted: return BackupUi.T("Ouvrez Browser++ pour démarrer l’essai.", "Open Browser++ to start the trial.");
                    case LicenseStatus.Expired: return BackupUi.T("L’essai est terminé. Activez une licence pour continuer.", "The trial has ended. Activate a licence to continue.");
                    case LicenseStatus.Clock: return BackupUi.T("L’horloge Windows a reculé. Vérifiez la date et l’heure.", "The Windows clock has gone back. Check the date and time.");
                    // Reached for Unavailable.
                    default: return BackupUi.T("Données de licence ou code du PC indisponibles.", "Licence data or PC code unavailable.");
                }
            }
        }
    }

    internal sealed class Licensing
    {
        /// <summary>
        /// Used both for the trial end date and for the upper bound in ParseDate.
        /// </summary>
        internal const int TrialDays = 10;
        internal static readonly bool Enabled = true;
        /// <summary>
        /// Each file uses its own DPAPI entropy, so a blob protected for one file cannot be
        /// unprotected as the other.
        /// </summary>
        private static readonly byte[] entropy = Encoding.ASCII.GetBytes("BraviNix/trial/v1");
        private static readonly byte[] transferEntropy = Encoding.ASCII.GetBytes("BraviNix/transfer/v1");
        private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Caps token length, stored file size and the size of the JSON reply, all at 4096.
        /// </summary>
        private const int LicenseSizeLimit = 4096;
        /// <summary>
        /// Takes an action name and the request fields and returns the reply fields, or null on
        /// failure. When this is null, transfer is disabled.
        /// </summary>
        private readonly Func<string, System.Collections.Generic.Dictionary<string, string>, System.Collections.Generic.Dictionary<string, string>> transferRequest;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first check of an instance may renew at once. It is
        /// kept only in memory.
        /// </summary>
        private DateTime nextRenewalAttempt;
        private readonly string root;
        private readonly string publisherKey;
        private readonly string mutexName;
        /// <summary>
        /// Hashed device code. It may be null, which Check reports as Unavailable.
        /// </summary>
        internal readonly string Device;
        internal bool TransferEnabled { get { return transferRequest != null; } }
        private string TransferPath { get { return Path.Combine(root, "transfert.dat"); } }

        /// <summary>
        /// Phase is one of starting, active, releasing or released. Secret is 64 lowercase hex
        /// characters generated per activation. Lease is the last accepted token.
        /// </summary>
        private sealed class TransferState
        {
            internal string Phase;
            internal string Secret;
            internal string Lease;
            internal TransferState(string phase, string secret = "", string lease = "") { Phase = phase; Secret = secret; Lease = lease; }
        }

        /// <summary>
        /// Returns null when no file exists. A tampered blob makes Unprotect throw
        /// CryptographicException, and a wrong field count throws IOException. Check maps both to
        /// Unavailable, but in ActivateTransfer and DeactivateTransfer they reach the caller.
        /// </summary>
        private TransferState ReadTransfer()
        {
            if (!File.Exists(TransferPath)) return null;
            string[] values = Encoding.ASCII.GetString(
                ProtectedData.Unprotect(ReadBounded(TransferPath), transferEntropy, DataProtectionScope.CurrentUser))
                .Split('\n');
            if (values.Length != 3) throw new IOException("Données de transfert invalides.");
            return new TransferState(values[0], values[1], values[2]);
        }

        private void SaveTransfer(TransferState state)
        {
            byte[] plain = Encoding.ASCII.GetBytes(string.Join("\n", new string[] { state.Phase, state.Secret, state.Lease }));
            WriteAtomic(TransferPath, ProtectedData.Protect(plain, transferEntropy, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// The trailing slash is normalised so that relative action names resolve beneath the base
        /// path. A path ending in api becomes api/, so the action renew resolves to api/renew
        /// instead of replacing api. Without the resource, the method returns null and transfer
        /// stays disabled.
        /// </summary>
        internal static Uri ReadTransferEndpoint()
        {
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LicenseTransferEndpoint.txt"))
            {
                if (stream == null) return null;
                using (StreamReader reader = new StreamReader(stream))
                    return new Uri(reader.ReadToEnd().Trim().TrimEnd('/') + "/", UriKind.Absolute);
            }
        }

        /// <summary>
        /// Forces a renewal attempt that bypasses the five-minute throttle. It never starts a
        /// trial.
        /// </summary>
        internal LicenseDecision CheckTransferNow()
        {
            return Check(false, DateTime.UtcNow, true);
        }

        /// <summary>
        /// Returns null to let the caller fall through to the trial when transfer is disabled, when
        /// no state exists, or when a starting state has no valid lease.
        /// </summary>
        private LicenseDecision CheckTransfer(DateTime now, bool retry)
        {
            if (!TransferEnabled) return null;
            TransferState state = ReadTransfer();
            if (state == null) return null;
            if (state.Phase == "released") return new LicenseDecision(LicenseStatus.Released);
            if (state.Phase == "releasing") return new LicenseDecision(LicenseStatus.ReleasePending);
            DateTime expiration;
            bool valid = VerifyTransferLease(state.Lease, Device, state.Secret, publisherKey, now, out expiration);
            bool renewDue = retry || now >= nextRenewalAttempt;
            // A lease with more than 23 hours left is used without contacting the service. For
            // example, a lease issued at 10:00 and ending at 10:00 the next day skips the network
            // at 10:30 (23.5 h left), but at 11:05 (22.9 h left) it renews if renewal is due.
            if (valid && expiration - now > TimeSpan.FromHours(23)) return new LicenseDecision(LicenseStatus.TransferActive, expiration);
            if (renewDue)
            {
                var reply = RequestTransfer("renew", state.Secret);
                // The throttle is set after every attempt, successful or not, so failing renewals
                // repeat at most every five minutes unless retry is set.
                nextRenewalAttempt = now.AddMinutes(5);
                // Only an active state becomes released on an inactive reply. A starting state is
                // left alone.
                if (ReplyStatus(reply) == "inactive" && state.Phase == "active")
                {
                    SaveTransfer(new TransferState("released"));
                    return new LicenseDecision(LicenseStatus.Released);
                }
                // Uses a fresh UtcNow because the request may have taken seconds. AcceptLease
                // saves the new lease and moves the phase to active.
                if (AcceptLease(reply, state.Secret, DateTime.UtcNow, out expiration))
                    return new LicenseDecision(LicenseStatus.TransferActive, expiration);
                // Re-checks the stored lease at the current time, since it may have expired during
                // the request.
                valid = VerifyTransferLease(state.Lease, Device, state.Secret, publisherKey, DateTime.UtcNow, out expiration);
            }
            if (valid) return new LicenseDecision(LicenseStatus.TransferActive, expiration);
            // A starting state without a valid lease lets the trial apply.
            if (state.Phase == "starting") return null;
            return new LicenseDecision(LicenseStatus.RenewalRequired);
        }

        /// <summary>
        /// Returns already-active, releasing, active, unavailable, or the status string sent by the
        /// service. A starting state reuses its secret, so retrying after a lost reply presents the
        /// same secret.
        /// </summary>
        internal string ActivateTransfer(string value)
        {
            if (!TransferEnabled || string.IsNullOrEmpty(Device)) return "unavailable";
            return Locked(delegate {
                var state = ReadTransfer();
                if (state != null && state.Phase == "releasing") return "releasing";
                if (state != null && state.Phase == "active") return "already-active";
                string secret;
                if (state != null && state.Phase == "starting") secret = state.Secret;
                else
                {
                    byte[] raw = new byte[32];
                    using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(raw);
                    // Thirty-two random bytes become 64 lowercase hex characters.
                    secret = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
                    // Saved before the request, so the secret survives a crash during the call.
                    SaveTransfer(new TransferState("starting", secret));
                }
                var reply = RequestTransfer("activate", secret, value.Trim());
                string status = ReplyStatus(reply);
                DateTime expiration;
                if (AcceptLease(reply, secret, DateTime.UtcNow, out expiration)) return "active";
                // On rejection, a freshly created starting file is removed, or the earlier state
                // (such as released) is written back. An existing starting state is kept for
                // retry.
                if (status == "invalid" || status == "occupied")
                {
                    if (state == null || state.Phase != "starting")
                    {
                        if (state == null) File.Delete(TransferPath);
                        else SaveTransfer(state);
                    }
                }
                // A reply of active reaches this line only when the lease failed verification, so
                // it is reported as unavailable. A null reply also yields unavailable through
                // ReplyStatus.
                return status == "active" ? "unavailable" : status;
            });
        }

        /// <summary>
        /// Returns true once the licence is released. Starting or missing state returns false.
        /// </summary>
        internal bool DeactivateTransfer()
        {
            if (!TransferEnabled || string.IsNullOrEmpty(Device)) return false;
            return Locked(delegate {
                TransferState state = ReadTransfer();
                if (state == null) return false;
                if (state.Phase == "released") return true;
                if (state.Phase != "active" && state.Phase != "releasing") return false;
                // Releasing is saved before the request, so CheckTransfer reports ReleasePending
                // and a later call can retry the release with the same secret.
                if (state.Phase != "releasing") SaveTransfer(new TransferState("releasing", state.Secret));
                if (ReplyStatus(RequestTransfer("release", state.Secret)) != "inactive") return false;
                // The released state keeps neither secret nor lease.
                SaveTransfer(new TransferState("released"));
                return true;
            });
        }

        /// <summary>
        /// Saves anything only when the reply has status active, a lease field, and a lease valid
        /// for this device and secret at now.
        /// </summary>
        private bool AcceptLease(System.Collections.Generic.Dictionary<string, string> reply, string secret, DateTime now, out DateTime expiration)
        {
            expiration = default(DateTime);
            string lease;
            if (ReplyStatus(reply) != "active"
                || !reply.TryGetValue("lease", out lease)
                || !VerifyTransferLease(lease, Device, secret, publisherKey, now, out expiration))
                return false;
            SaveTransfer(new TransferState("active", secret, lease));
            return true;
        }

        /// <summary>
        /// Token form is RBDB2.payload.signature. The payload is
        /// BraviNix|transfert|device|secret|issued|ending, in Unix seconds. NumberStyles.None
        /// rejects signs and spaces. For example, issued 1000 and ending 87400 is a 86400-second
        /// lifetime and is accepted, while 87401 is rejected.
        /// </summary>
        internal static bool VerifyTransferLease(string token, string device, string secret, string publicKey, DateTime now, out DateTime expiration)
        {
            expiration = default(DateTime);
            if (string.IsNullOrEmpty(token) || token.Length > LicenseSizeLimit || string.IsNullOrEmpty(secret)) return false;
            string[] parts = token.Split('.');
            if (parts.Length != 3 || parts[0] != "RBDB2") return false;
            try
            {
                byte[] data = Convert.FromBase64String(parts[1]);
                string[] fields = Encoding.ASCII.GetString(data).Split('|');
                long issued, ending;
                if (fields.Length != 6 || fields[0] != "BraviNix" || fields[1] != "transfert"
                    || fields[2] != device || fields[3] != secret
                    || !long.TryParse(fields[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out issued)
                    || !long.TryParse(fields[5], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ending)
                    || ending <= issued || ending - issued > 86400) return false;
                // Five minutes of clock skew are allowed before the issue time. Out-of-range
                // seconds make AddSeconds throw ArgumentOutOfRangeException, which is caught
                // below. The signature is checked only after the cheaper field checks pass.
                DateTime start = unixEpoch.AddSeconds(issued).AddMinutes(-5), end = unixEpoch.AddSeconds(ending);
                if (now < start || now >= end || !VerifySignature(data, Convert.FromBase64String(parts[2]), publicKey)) return false;
                expiration = end;
                return true;
            }
            catch (FormatException) { return false; }
            catch (ArgumentOutOfRangeException) { return false; }
            catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// A null reply or a missing status both read as unavailable.
        /// </summary>
        private static string ReplyStatus(System.Collections.Generic.Dictionary<string, string> reply)
        {
            string status; return reply != null && reply.TryGetValue("status", out status) ? status : "unavailable";
        }
        /// <summary>
        /// Always sends device and secret. The key field is added only for activate.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> RequestTransfer(string action, string secret, string key = null)
        {
            var data = new System.Collections.Generic.Dictionary<string, string> { { "device", Device }, { "secret", secret } };
            if (key != null) data.Add("key", key);
            return transferRequest(action, data);
        }
        /// <summary>
        /// A non-HTTPS endpoint throws while the Licensing object is being constructed.
        /// </summary>
        private static Func<string, System.Collections.Generic.Dictionary<string, string>, System.Collections.Generic.Dictionary<string, string>> CreateTransferTransport(Uri endpoint)
        {
            if (endpoint.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("Le service de licences exige HTTPS.");
            return (action, data) => SendTransferRequest(new Uri(endpoint, action), data);
        }
        /// <summary>
        /// Returns null on transport errors, a non-200 status, an oversized body, or
        /// deserialization failures of the caught exception types.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> SendTransferRequest(Uri endpoint, System.Collections.Generic.Dictionary<string, string> data)
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer =
                new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = LicenseSizeLimit };
            try
            {
                // Adds TLS 1.2 to the process-wide setting without removing protocols already
                // enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(endpoint);
                request.Method = "POST";
                request.ContentType = "application/json";
                // With redirects disabled, a 3xx reply is not followed and fails the OK check.
                // Error statuses arrive as WebException.
                request.AllowAutoRedirect = false;
                // Both connection and read/write are limited to 4 seconds, so a check that renews
                // can block for several seconds while the mutex is held.
                request.Timeout = 4000;
                request.ReadWriteTimeout = 4000;
                byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(data));
                request.ContentLength = body.Length;
                using (System.IO.Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK) return null;
                    // Reads one character past the limit to detect oversize. A 4097-character body
                    // fills the buffer and returns null.
                    char[] buffer = new char[LicenseSizeLimit + 1];
                    int count = reader.ReadBlock(buffer, 0, buffer.Length);
                    return count <= LicenseSizeLimit
                        ? serializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(new string(buffer, 0, count))
                        : null;
                }
            }
            catch (System.Net.WebException failure)
            {
                // The error response is disposed so its connection is freed.
                if (failure.Response != null) failure.Response.Dispose();
                return null;
            }
            catch (System.IO.IOException) { return null; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        internal Licensing(string folder, string device, string publicKey, Uri transferEndpoint = null)
            : this(folder, device, publicKey, transferEndpoint == null ? null : CreateTransferTransport(transferEndpoint))
        {
        }

        /// <summary>
        /// The mutex name hashes the upper-cased full path, so different spellings or letter cases
        /// of the same folder share one lock. The Global prefix places the name in the machine-wide
        /// namespace.
        /// </summary>
        internal Licensing(string folder, string device, string publicKey, Func<string, System.Collections.Generic.Dictionary<string, string>, System.Collections.Generic.Dictionary<string, string>> transferRequest)
        {
            root = Path.GetFullPath(folder);
            Device = device;
            publisherKey = publicKey;
            this.transferRequest = transferRequest;
            mutexName = "Global\\BraviNix.Licence." + Hash(root.ToUpperInvariant());
        }

        /// <summary>
        /// Returns null for an unparseable or empty GUID. Formatting with N makes braces and letter
        /// case irrelevant to the resulting code.
        /// </summary>
        internal static string DeviceCode(string machineGuid)
        {
            Guid parsed;
            if (!Guid.TryParse(machineGuid, out parsed) || parsed == Guid.Empty) return null;
            return Hash("BraviNix/device/v1|" + parsed.ToString("N"));
        }

        /// <summary>
        /// Keeps the first 16 bytes of SHA-256 as 32 uppercase hex characters.
        /// </summary>
        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)), 0, 16).Replace("-", "");
        }

        /// <summary>
        /// The 64-bit registry view gives a 32-bit process the same MachineGuid. Access or IO
        /// failures leave device or key null, which Check then reports as Unavailable.
        /// </summary>
        internal static Licensing ForCurrentUser()
        {
            string device = null, publicKey = null;
            try
            {
                using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    device = DeviceCode(key == null ? null : key.GetValue("MachineGuid") as string);
                using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LicensePublicKey.xml"))
                    if (stream != null) using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) publicKey = reader.ReadToEnd();
            }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
            catch (IOException) { }
            return new Licensing(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "BraviNix", "Licence"), device, publicKey, ReadTransferEndpoint());
        }

        /// <summary>
        /// Token form is RBDB1.payload.signature with payload BraviNix|permanente|device|id, where
        /// id is a non-empty 32-hex GUID. Surrounding whitespace on the token is trimmed.
        /// </summary>
        internal static bool Verify(string token, string device, string publicKey)
        {
            if (string.IsNullOrWhiteSpace(token) || token.Length > LicenseSizeLimit
                || string.IsNullOrEmpty(device) || string.IsNullOrEmpty(publicKey)) return false;
            string[] parts = token.Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "RBDB1") return false;
            try
            {
                byte[] data = Convert.FromBase64String(parts[1]);
                string[] fields = Encoding.ASCII.GetString(data).Split('|');
                Guid id;
                if (fields.Length != 4 || fields[0] != "BraviNix" || fields[1] != "permanente"
                    || fields[2] != device || !Guid.TryParseExact(fields[3], "N", out id) || id == Guid.Empty) return false;
                return VerifySignature(data, Convert.FromBase64String(parts[2]), publicKey);
            }
            catch (FormatException) { return false; }
            catch (CryptographicException) { return false; }
        }

        private static bool VerifySignature(byte[] data, byte[] signature, string publicKey)
        {
            if (string.IsNullOrEmpty(publicKey)) return false;
            // PersistKeyInCsp is false so the imported key is not kept in the key container.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
            {
                rsa.PersistKeyInCsp = false;
                try { rsa.FromXmlString(publicKey); } catch (System.Security.XmlSyntaxException) { return false; }
                // Requires a public-only key of at least 2048 bits. Import errors other than XML
                // syntax surface as CryptographicException, which callers catch.
                return rsa.PublicOnly && rsa.KeySize >= 2048 && rsa.VerifyData(data, "SHA256", signature);
            }
        }

        /// <summary>
        /// startTrial creates the trial record when none exists. The now argument drives trial and
        /// lease timing, though transfer re-verification after a request uses UtcNow.
        /// </summary>
        internal LicenseDecision Check(bool startTrial, DateTime now, bool retryTransfer = false)
        {
            if (string.IsNullOrEmpty(Device) || string.IsNullOrWhiteSpace(publisherKey))
                return new LicenseDecision(LicenseStatus.Unavailable);
            try { return Locked(() => CheckUnderLock(startTrial, now, retryTransfer)); }
            catch (IOException) { return new LicenseDecision(LicenseStatus.Unavailable); }
            catch (UnauthorizedAccessException) { return new LicenseDecision(LicenseStatus.Unavailable); }
            catch (CryptographicException) { return new LicenseDecision(LicenseStatus.Unavailable); }
            catch (System.TimeoutException) { return new LicenseDecision(LicenseStatus.Unavailable); }
        }

        /// <summary>
        /// Order sets precedence: permanent activation, then transfer, then trial. An activation
        /// file that is empty or over the size limit throws IOException, and the result is
        /// Unavailable without the later sources being tried.
        /// </summary>
        private LicenseDecision CheckUnderLock(bool startTrial, DateTime now, bool retryTransfer)
        {
            string activation = Path.Combine(root, "activation.rbdblic");
            if (File.Exists(activation) && Verify(ReadKey(activation), Device, publisherKey))
                return new LicenseDecision(LicenseStatus.Active);
            LicenseDecision transfer = CheckTransfer(now, retryTransfer);
            if (transfer != null) return transfer;
            string trial = Path.Combine(root, "essai.dat");
            bool hasTrial = File.Exists(trial);
            // Without a record and without startTrial, nothing is written.
            if (!hasTrial && !startTrial) return new LicenseDecision(LicenseStatus.NotStarted);
            DateTime started = now, lastSeen = now;
            if (hasTrial)
            {
                string[] values = Encoding.ASCII.GetString(ProtectedData.Unprotect(ReadBounded(trial), entropy, DataProtectionScope.CurrentUser)).Split('|');
                // The record holds Device|started|lastSeen as round-trip UTC stamps. A device
                // mismatch or lastSeen before started yields Unavailable.
                if (values.Length != 3 || values[0] != Device || !ParseDate(values[1], out started)
                    || !ParseDate(values[2], out lastSeen) || lastSeen < started) return new LicenseDecision(LicenseStatus.Unavailable);
            }
            // effective is the later of now and lastSeen, so setting the clock back cannot extend
            // the trial. Started day 0, lastSeen day 8, clock at day 2: effective is day 8, and
            // the end stays day 10.
            DateTime end = started.AddDays(TrialDays), effective = now > lastSeen ? now : lastSeen;
            // lastSeen only ever moves forward. A backward clock leaves the record unchanged.
            if (!hasTrial || now > lastSeen)
            {
                string payload = Device + "|" + Stamp(started) + "|" + Stamp(effective);
                WriteAtomic(trial, ProtectedData.Protect(Encoding.ASCII.GetBytes(payload), entropy, DataProtectionScope.CurrentUser));
            }
            // Checked before the clock rule, so an expired trial reports Expired even after the
            // clock went back.
            if (effective >= end) return new LicenseDecision(LicenseStatus.Expired, end);
            // Five minutes of backward drift are tolerated. In the earlier example, with the clock
            // six days back, Clock is returned.
            if (lastSeen - now > TimeSpan.FromMinutes(5)) return new LicenseDecision(LicenseStatus.Clock, end);
            return new LicenseDecision(LicenseStatus.Trial, end);
        }

        /// <summary>
        /// The token is verified before taking the lock, and stored trimmed. Every later Check
        /// verifies it again.
        /// </summary>
        internal bool Activate(string token)
        {
            if (!Verify(token, Device, publisherKey)) return false;
            return Locked(delegate {
                WriteAtomic(Path.Combine(root, "activation.rbdblic"), Encoding.ASCII.GetBytes(token.Trim()));
                return true;
            });
        }

        /// <summary>
        /// Strips a leading byte-order mark so keys saved with one still verify.
        /// </summary>
        internal static string ReadKey(string path) { return Encoding.UTF8.GetString(ReadBounded(path)).TrimStart('\uFEFF'); }
        private static string Stamp(DateTime date) { return date.ToString("o", System.Globalization.CultureInfo.InvariantCulture); }
        private static bool ParseDate(string date, out DateTime utc)
        {
            // Only UTC values are accepted, capped at MaxValue minus TrialDays so that
            // started.AddDays(TrialDays) cannot overflow.
            if (DateTime.TryParseExact(date, "o", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out utc) && utc.Kind == DateTimeKind.Utc)
                return utc <= DateTime.MaxValue.AddDays(-TrialDays);
            return false;
        }
        private static byte[] ReadBounded(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                // Empty or oversized files throw IOException, which Check maps to Unavailable.
                if (stream.Length > LicenseSizeLimit || stream.Length == 0) throw new IOException("Fichier de licence invalide.");
                using (BinaryReader reader = new BinaryReader(stream)) return reader.ReadBytes((int)stream.Length);
            }
        }
        /// <summary>
        /// Waits up to five seconds and then throws TimeoutException. An abandoned mutex is treated
        /// as acquired, and the mutex is released only when owned.
        /// </summary>
        private T Locked<T>(Func<T> action)
        {
            using (var mutex = new System.Threading.Mutex(false, mutexName))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (System.Threading.AbandonedMutexException) { owned = true; }
                    if (!owned) throw new System.TimeoutException();
                    return action();
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Writes to a uniquely named temporary file in the same folder, flushed to disk, then
        /// replaces or moves it onto the target. Any leftover temporary file is deleted in finally.
        /// </summary>
        private void WriteAtomic(string path, byte[] data)
        {
            Directory.CreateDirectory(root);
            string temporary = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(data, 0, data.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
