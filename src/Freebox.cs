/*
 * Lists the devices on the box's Wi-Fi access points through its HTTP JSON API. Associate reads
 * the API version and uid, posts an authorization request and polls its track until it is granted.
 * It then stores the app token in an XML file, sealed per uid. Stations reads that token back,
 * turns a login challenge into a session password and walks each access point's station list.
 * Every API request goes through Call, which unwraps the success envelope, and Send, which handles
 * HTTP, cancellation and the certificate check. The root certificates are parsed once and cached
 * in a static field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace ExplorateurPlus
{
    /// <summary>A device that the Freebox reports on one of its Wi-Fi access points.</summary>
    internal sealed class FreeboxStation
    {
        /// <summary>Name given by the box, else the host name, else the MAC address.</summary>
        internal string Name;
        /// <summary>
        /// Trimmed MAC as the box reports it; null when none was given, and such stations are then
        /// never de-duplicated.
        /// </summary>
        internal string Mac;
        /// <summary>Active IPv4 address, else an active IPv6 one, else null.</summary>
        internal string Address;
        /// <summary>The address that drives are mapped on: the normalised IP, or null.</summary>
        internal string Host { get { return WifiDriveDialog.DeviceAddress(this); } }
    }

    /// <summary>An answer of the Freebox that the Wi-Fi panel shows as is.</summary>
    internal sealed class FreeboxException : Exception
    {
        /// <summary>The pairing is missing, refused, expired or revoked: the panel offers it again.</summary>
        internal bool NeedsAssociation { get; private set; }
        internal FreeboxException(string message, bool needsAssociation = false) : base(message) { NeedsAssociation = needsAssociation; }
    }

    /// <summary>
    /// Client of the Freebox OS HTTP API for the Wi-Fi panel: api_version, pairing through
    /// login/authorize (approved on the box's display), a session signed with HMAC-SHA1, then the
    /// stations of each access point (wifi/ap/, wifi/ap/{id}/stations/). Read-only: it never
    /// changes the box's settings. The app token is bound to the box's uid and kept encrypted with
    /// DPAPI for the current Windows account.
    /// </summary>
    internal sealed class FreeboxWifi
    {
        /// <summary>
        /// Sent in both the authorization request and the session login, so the two always carry
        /// the same value.
        /// </summary>
        internal const string AppId = "fr.explorateurplus.browser";
        const string DefaultRoot = "https://mafreebox.freebox.fr";
        readonly string root, tokenFile;

        /// <summary>
        /// root: the box's address, null for the setting EXPLORATEURPLUS_FREEBOX_URL, else
        /// mafreebox.freebox.fr over HTTPS. tokenFile: null for %LOCALAPPDATA%\Browser++\freebox.xml.
        /// </summary>
        internal FreeboxWifi(string root, string tokenFile)
        {
            // An empty or blank root falls back to the environment setting, then to the default
            // address.
            if (string.IsNullOrWhiteSpace(root))
            {
                var setting = Environment.GetEnvironmentVariable("EXPLORATEURPLUS_FREEBOX_URL");
                root = string.IsNullOrWhiteSpace(setting) ? DefaultRoot : setting.Trim();
            }
            this.root = root.TrimEnd('/');
            this.tokenFile = tokenFile ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Browser++", "freebox.xml");
        }

        /// <summary>A token is stored; whether the box still accepts it is known only on reading.</summary>
        internal bool Associated
        {
            // Only file and XML read failures count as not associated. A file whose every entry
            // fails to decrypt also gives zero tokens, and so false.
            get { try { return ReadTokens().Count > 0; } catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is System.Xml.XmlException) { return false; } }
        }

        /// <summary>
        /// Answer of api_version: the uid that keys the stored tokens, and the versioned base URL
        /// that every later call is built on.
        /// </summary>
        sealed class Api { internal string Uid, Base; }

        /// <summary>Asks the box for an app token and waits until it is approved on its display.</summary>
        internal void Associate(IProgress<string> progress, CancellationToken token)
        {
            var api = Version(token);
            var request = new Dictionary<string, object>
            {
                { "app_id", AppId },
                { "app_name", "Browser++" },
                { "app_version", ApplicationVersion.Current },
                { "device_name", Environment.MachineName }
            };
            // Posted without a session; the result holds the token to keep and the track id to
            // poll.
            var granted = (IDictionary<string, object>)Call(api.Base + "login/authorize/", request, null, token);
            var appToken = Convert.ToString(granted["app_token"], CultureInfo.InvariantCulture);
            var track = Convert.ToString(granted["track_id"], CultureInfo.InvariantCulture);
            if (progress != null) progress.Report(L10n.T("Validez la demande Browser++ sur l’afficheur de la Freebox…"));
            // The box drops a request after about a minute; the loop is bounded beyond that.
            for (int poll = 0; poll < 150; poll++)
            {
                // Each poll is a GET with neither body nor session.
                var state = (IDictionary<string, object>)Call(api.Base + "login/authorize/" + track, null, null, token);
                switch (Convert.ToString(state["status"], CultureInfo.InvariantCulture))
                {
                    case "granted":
                        // Nothing is written before the grant, so a refused or expired request
                        // leaves earlier stored tokens untouched.
                        SaveToken(api.Uid, appToken);
                        return;
                    case "pending":
                        break;
                    case "denied":
                        throw new FreeboxException(L10n.T("Association refusée sur la Freebox."), true);
                    case "timeout":
                        throw new FreeboxException(L10n.T("Demande expirée. Relancez l’association et validez-la sur la Freebox."), true);
                    // Any other status, including an unknown one, ends the pairing and offers it
                    // again.
                    default:
                        throw new FreeboxException(L10n.T("Association à renouveler."), true);
                }
                // Waits one second between polls and wakes at once on cancellation; 150 polls give
                // about two and a half minutes, plus request time.
                if (token.WaitHandle.WaitOne(1000)) token.ThrowIfCancellationRequested();
            }
            // Reached only after 150 answers of pending.
            throw new FreeboxException(L10n.T("Demande expirée. Relancez l’association et validez-la sur la Freebox."), true);
        }

        /// <summary>
        /// Devices associated or authenticated on the box's access points, those flagged
        /// unauthorized left out, one entry per MAC address.
        /// </summary>
        internal FreeboxStation[] Stations(CancellationToken token)
        {
            var api = Version(token);
            string appToken;
            // Looked up by the uid the box reports now, so a token saved for another box is never
            // sent to this one.
            if (!ReadTokens().TryGetValue(api.Uid, out appToken)) throw new FreeboxException(L10n.T("Association à renouveler."), true);
            var session = Session(api, appToken, token);
            var found = new List<FreeboxStation>();
            // MACs compare without case, so a device listed on two access points is kept once,
            // from the first access point listed.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var point in List(Call(api.Base + "wifi/ap/", null, session, token)))
            {
                var id = Convert.ToString(point["id"], CultureInfo.InvariantCulture);
                foreach (var station in List(Call(api.Base + "wifi/ap/" + Uri.EscapeDataString(id) + "/stations/", null, session, token)))
                {
                    var state = Text(station, "state");
                    // A station with no state is kept; any state other than these two skips it.
                    if (state != null && state != "associated" && state != "authenticated") continue;
                    var flags = station.ContainsKey("flags") ? station["flags"] as IDictionary<string, object> : null;
                    // Only an explicit boolean false drops the station; missing flags or a missing
                    // authorized key keep it.
                    if (flags != null && flags.ContainsKey("authorized") && false.Equals(flags["authorized"])) continue;
                    var mac = Text(station, "mac");
                    if (mac != null && !seen.Add(mac)) continue;
                    var host = station.ContainsKey("host") ? station["host"] as IDictionary<string, object> : null;
                    // The name falls back from the host's primary name to the station's hostname,
                    // then to the MAC, then to a dash, so it is never null.
                    found.Add(new FreeboxStation
                    {
                        Mac = mac,
                        Name = (host == null ? null : Text(host, "primary_name")) ?? Text(station, "hostname") ?? mac ?? "—",
                        Address = host == null ? null : Address(host)
                    });
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Keeps the l3connectivities entries whose active is boolean true, then prefers the first
        /// IPv4 over the first IPv6. An active ipv6 entry listed before an active ipv4 one still
        /// yields the IPv4 address. Returns null when no active entry has an af of ipv4 or ipv6, or
        /// when the chosen entry has no addr.
        /// </summary>
        static string Address(IDictionary<string, object> host)
        {
            object value;
            if (!host.TryGetValue("l3connectivities", out value) || !(value is IEnumerable)) return null;
            var active = ((IEnumerable)value).OfType<IDictionary<string, object>>().Where(item => true.Equals(item.ContainsKey("active") ? item["active"] : null)).ToArray();
            var ipv4 = active.FirstOrDefault(item => Text(item, "af") == "ipv4");
            var chosen = ipv4 ?? active.FirstOrDefault(item => Text(item, "af") == "ipv6");
            return chosen == null ? null : Text(chosen, "addr");
        }

        /// <summary>
        /// Any value becomes invariant-culture text, trimmed. A missing key, a null value or text
        /// that is empty after trimming all give null, so callers can chain fallbacks with ??.
        /// </summary>
        static string Text(IDictionary<string, object> item, string key)
        {
            object value;
            var text = item.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture).Trim() : null;
            return string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Null, strings and other non-sequences become an empty sequence, and elements that are
        /// not JSON objects are dropped.
        /// </summary>
        static IEnumerable<IDictionary<string, object>> List(object result)
        {
            // An empty list comes back without "result".
            return result is IEnumerable && !(result is string) ? ((IEnumerable)result).OfType<IDictionary<string, object>>() : Enumerable.Empty<IDictionary<string, object>>();
        }

        Api Version(CancellationToken token)
        {
            // The answer is read directly, not through Call's success envelope.
            var answer = (IDictionary<string, object>)Send(root + "/api_version", null, null, token);
            var uid = Text(answer, "uid");
            var number = Text(answer, "api_version");
            if (uid == null || number == null) throw new FreeboxException(L10n.T("Réponse inattendue de la Freebox."));
            // Only the major part of the version is used: "8.2" gives "v8".
            var major = number.Split('.')[0];
            return new Api { Uid = uid, Base = root + "/" + (Text(answer, "api_base_url") ?? "/api/").Trim('/') + "/v" + major + "/" };
        }

        /// <summary>
        /// Fetches a challenge from login/ and signs it with HMAC-SHA1 keyed by the app token, both
        /// as UTF-8. The lowercase hex digest goes to login/session/ as the password. A missing
        /// challenge is signed as an empty string. The returned session_token is what Send puts in
        /// the X-Fbx-App-Auth header. When it is absent the result is null, and later calls go
        /// without that header.
        /// </summary>
        string Session(Api api, string appToken, CancellationToken token)
        {
            var login = (IDictionary<string, object>)Call(api.Base + "login/", null, null, token);
            var challenge = Text(login, "challenge") ?? "";
            string password;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(appToken)))
                password = string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            var session = (IDictionary<string, object>)Call(api.Base + "login/session/", new Dictionary<string, object> { { "app_id", AppId }, { "password", password } }, null, token);
            return Text(session, "session_token");
        }

        /// <summary>An API call: the "result" of a successful answer, else a FreeboxException.</summary>
        object Call(string address, object body, string session, CancellationToken token)
        {
            var answer = Send(address, body, session, token) as IDictionary<string, object>;
            if (answer == null) throw new FreeboxException(L10n.T("Réponse inattendue de la Freebox."));
            // Success must be boolean true. A successful answer without result gives null, which
            // List turns into an empty sequence.
            if (true.Equals(answer.ContainsKey("success") ? answer["success"] : null)) return answer.ContainsKey("result") ? answer["result"] : null;
            // These three codes mean the pairing must be redone, so NeedsAssociation is set.
            switch (Text(answer, "error_code"))
            {
                case "invalid_token":
                case "pending_token":
                case "auth_required":
                    throw new FreeboxException(L10n.T("Association à renouveler."), true);
                case "insufficient_rights":
                    throw new FreeboxException(L10n.T("Droits insuffisants : autorisez Browser++ à lire les réglages dans Freebox OS."));
                default:
                    throw new FreeboxException(L10n.T("La Freebox a refusé la demande : ") + (Text(answer, "msg") ?? Text(answer, "error_code") ?? "?"));
            }
        }

        /// <summary>
        /// Each request has a 15-second timeout for connecting and reading, asks for JSON and
        /// checks the certificate with TrustBox. A body makes it a POST carrying that object as
        /// JSON; otherwise it is a GET. Cancellation aborts the request through the registration
        /// below, and the resulting WebException is rethrown as OperationCanceledException.
        /// </summary>
        object Send(string address, object body, string session, CancellationToken token)
        {
            // Stops before any network work when cancellation is already requested.
            token.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = request.ReadWriteTimeout = 15000;
            request.Accept = "application/json";
            request.ServerCertificateValidationCallback = TrustBox;
            if (session != null) request.Headers["X-Fbx-App-Auth"] = session;
            using (token.Register(request.Abort))
            {
                try
                {
                    if (body != null)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                        // The body must be fully written before GetResponse, which completes the
                        // POST.
                        using (var output = request.GetRequestStream()) output.Write(bytes, 0, bytes.Length);
                    }
                    using (var response = request.GetResponse())
                        return Parse(response);
                }
                catch (WebException error) when (token.IsCancellationRequested)
                {
                    // This filter comes first, so an aborted request is reported as cancellation
                    // even when it carries a response.
                    throw new OperationCanceledException(error.Message, error, token);
                }
                catch (WebException error) when (error.Response != null)
                {
                    // Refusals come as 4xx answers that still carry the JSON error.
                    using (var response = error.Response)
                    {
                        // An error body that is not JSON makes the serializer throw
                        // ArgumentException, and the original WebException is rethrown instead.
                        try { return Parse(response); }
                        catch (ArgumentException) { throw error; }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8. Objects come back as dictionaries and arrays as object
        /// arrays, which Call and List cast to IDictionary and IEnumerable.
        /// </summary>
        static object Parse(WebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
        }

        /// <summary>
        /// Filled on the first TLS check. It holds an empty array when the resource is absent,
        /// which switches TrustBox to the Windows check.
        /// </summary>
        static X509Certificate2[] roots;

        /// <summary>The Freebox root certificates shipped as the resource FreeboxRoots.pem.</summary>
        static X509Certificate2[] Roots()
        {
            if (roots != null) return roots;
            var found = new List<X509Certificate2>();
            using (var input = typeof(FreeboxWifi).Assembly.GetManifestResourceStream("FreeboxRoots.pem"))
                if (input != null)
                {
                    var text = new StreamReader(input).ReadToEnd();
                    const string begin = "-----BEGIN CERTIFICATE-----", end = "-----END CERTIFICATE-----";
                    // Each pass takes the Base64 between one BEGIN marker and the next END marker
                    // after it. It then searches for the next BEGIN from one character past the
                    // current one. A BEGIN with no END stops the scan.
                    for (int start = text.IndexOf(begin, StringComparison.Ordinal); start >= 0; start = text.IndexOf(begin, start + 1, StringComparison.Ordinal))
                    {
                        int stop = text.IndexOf(end, start, StringComparison.Ordinal);
                        if (stop < 0) break;
                        // Convert.FromBase64String skips the line breaks inside each block.
                        found.Add(new X509Certificate2(Convert.FromBase64String(text.Substring(start + begin.Length, stop - start - begin.Length))));
                    }
                }
            return roots = found.ToArray();
        }

        /// <summary>
        /// HTTPS to the box: the name must match and the chain must end at one of the Freebox
        /// roots; while no root is shipped, the chain must be one that Windows trusts.
        /// </summary>
        static bool TrustBox(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // A missing certificate, a name mismatch or an unavailable certificate is refused
            // before any chain is built.
            if (certificate == null || (errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0) return false;
            var trusted = Roots();
            // With no shipped root, only a certificate with no policy error at all is accepted.
            if (trusted.Length == 0) return errors == SslPolicyErrors.None;
            using (var own = new X509Chain())
            {
                // Revocation is not checked and an unknown authority does not fail the build here.
                // Acceptance rests on the thumbprint comparison below.
                own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                own.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                own.ChainPolicy.ExtraStore.AddRange(new X509Certificate2Collection(trusted));
                if (!own.Build(new X509Certificate2(certificate))) return false;
                // The last chain element is the root the build reached; it must be one of the
                // shipped roots.
                var top = own.ChainElements[own.ChainElements.Count - 1].Certificate;
                return trusted.Any(item => item.Thumbprint == top.Thumbprint);
            }
        }

        /// <summary>
        /// Maps each uid to its clear token for every box element that decrypts with the current
        /// user's DPAPI key, using the uid as entropy. A later entry with the same uid overwrites
        /// an earlier one. IO and XML errors reach the caller.
        /// </summary>
        Dictionary<string, string> ReadTokens()
        {
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal);
            // A missing file means no pairing yet, not an error.
            if (!File.Exists(tokenFile)) return tokens;
            foreach (var box in XDocument.Load(tokenFile).Root.Elements("box"))
            {
                try
                {
                    var clear = ProtectedData.Unprotect(Convert.FromBase64String((string)box.Attribute("token") ?? ""), Encoding.UTF8.GetBytes((string)box.Attribute("uid") ?? ""), DataProtectionScope.CurrentUser);
                    tokens[(string)box.Attribute("uid")] = Encoding.UTF8.GetString(clear);
                }
                // Another account's or machine's token cannot be read: that box needs a new pairing.
                catch (Exception error) when (error is CryptographicException || error is FormatException) { }
            }
            return tokens;
        }

        /// <summary>
        /// Loads or creates the freebox document and removes any entry with the same uid, so one
        /// uid keeps one token. It then seals the token with the uid as entropy, adds it and writes
        /// the file, creating its folder first.
        /// </summary>
        void SaveToken(string uid, string appToken)
        {
            var document = File.Exists(tokenFile) ? XDocument.Load(tokenFile) : new XDocument(new XElement("freebox"));
            document.Root.Elements("box").Where(box => (string)box.Attribute("uid") == uid).Remove();
            var sealedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(appToken), Encoding.UTF8.GetBytes(uid), DataProtectionScope.CurrentUser);
            document.Root.Add(new XElement("box", new XAttribute("uid", uid), new XAttribute("token", Convert.ToBase64String(sealedToken))));
            Directory.CreateDirectory(Path.GetDirectoryName(tokenFile));
            document.Save(tokenFile);
        }
    }
}
