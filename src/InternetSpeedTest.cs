/*
 * Looks up the public IP address with city and country, and holds the data of an internet speed
 * test. LookupAsync fetches a small JSON document over HTTPS from the endpoint for the requested
 * address family, and Parse turns it into an address with optional city and country. Network
 * errors, a status other than 200, an oversize body, bad JSON or a wrong family all give null.
 * InternetSpeedResult is a mutable set of measurements that Snapshot copies, and
 * InternetSpeedProgress pairs a phase name and byte count with such a result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ExplorateurPlus
{
    internal sealed class InternetIpLocation
    {
        private const string IPv4Endpoint = "https://ipv4.geojs.io/v1/ip/geo.json";
        private const string IPv6Endpoint = "https://ipv6.geojs.io/v1/ip/geo.json";
        private const int MaximumResponseChars = 4096;

        internal readonly IPAddress Address;
        internal readonly string City;
        internal readonly string Country;

        private InternetIpLocation(IPAddress address, string city, string country)
        {
            Address = address;
            City = city;
            Country = country;
        }

        internal static async Task<InternetIpLocation> LookupAsync(AddressFamily family, CancellationToken token)
        {
            string endpoint = family == AddressFamily.InterNetworkV6
                ? IPv6Endpoint : IPv4Endpoint;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.AllowAutoRedirect = false;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            request.Accept = "application/json";
            // Cancellation aborts the request, which surfaces as one of the exceptions caught
            // below and yields null.
            using (token.Register(request.Abort))
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                    // With automatic redirects off, a redirect status arrives here and returns
                    // null like any status other than 200.
                    if (response.StatusCode != HttpStatusCode.OK)
                        return null;

                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // The buffer holds one character more than the limit: filling all 4097
                        // proves the body exceeds 4096 and returns null, while 4096 or fewer are
                        // parsed.
                        char[] buffer = new char[MaximumResponseChars + 1];
                        int count = await reader.ReadBlockAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                        return count > MaximumResponseChars ? null : Parse(new string(buffer, 0, count), family);
                    }
                }
            }
            catch (WebException ex)
            {
                // An error status such as 404 arrives as a WebException carrying the response,
                // which is closed here to free the connection.
                if (ex.Response != null)
                    ex.Response.Close();
                return null;
            }
            catch (IOException) { return null; }
            catch (ObjectDisposedException) { return null; }
        }

        internal static InternetIpLocation Parse(string json, AddressFamily family)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Malformed, too long or too deeply nested JSON throws one of the two caught
            // exceptions, giving null.
            serializer.MaxJsonLength = MaximumResponseChars;
            serializer.RecursionLimit = 12;
            object raw;
            try { raw = serializer.DeserializeObject(json); }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }

            System.Collections.Generic.Dictionary<string, object> fields =
                raw as System.Collections.Generic.Dictionary<string, object>;
            IPAddress address;
            if (fields == null || !IPAddress.TryParse(Field(fields, "ip"), out address))
                return null;

            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            if (address.AddressFamily != family)
                return null;

            return new InternetIpLocation(address, Field(fields, "city"), Field(fields, "country"));
        }

        private static string Field(System.Collections.Generic.Dictionary<string, object> fields, string name)
        {
            object value;
            string text = fields.TryGetValue(name, out value) ? value as string : null;
            // Only non-blank strings of at most 120 characters, counted before trimming, are kept;
            // numbers, nulls, longer text and missing keys give null.
            return !string.IsNullOrWhiteSpace(text) && text.Length <= 120 ? text.Trim() : null;
        }
    }

    public sealed class InternetSpeedResult
    {
        public double? DownloadMbps;
        public double? UploadMbps;
        public double? PingMs;
        public double? HttpsMs;
        public int PingsSent;
        public int PingsReceived;
        public long DownloadBytes;
        public long UploadBytes;
        public DateTime? CompletedAtUtc;
        public bool TimedOut;
        public bool Thorough;
        public bool Incomplete;
        public double DownloadSeconds;
        public double UploadSeconds;
        public int DownloadRequests;
        public int UploadRequests;
        public readonly System.Collections.Generic.List<string> Details =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// The copy gets its own Details list with the same entries, so later additions to either
        /// list do not affect the other.
        /// </summary>
        public InternetSpeedResult Snapshot()
        {
            InternetSpeedResult copy = new InternetSpeedResult
            {
                DownloadMbps = DownloadMbps,
                UploadMbps = UploadMbps,
                PingMs = PingMs,
                HttpsMs = HttpsMs,
                PingsSent = PingsSent,
                PingsReceived = PingsReceived,
                DownloadBytes = DownloadBytes,
                UploadBytes = UploadBytes,
                CompletedAtUtc = CompletedAtUtc,
                TimedOut = TimedOut,
                Thorough = Thorough,
                Incomplete = Incomplete,
                DownloadSeconds = DownloadSeconds,
                UploadSeconds = UploadSeconds,
                DownloadRequests = DownloadRequests,
                UploadRequests = UploadRequests
            };
            copy.Details.AddRange(Details);
            return copy;
        }
    }

    public sealed class InternetSpeedProgress
    {
        public string Phase;
        public long BytesInPhase;
        public InternetSpeedResult Result;
    }
}
