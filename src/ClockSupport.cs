/*
 * Resolves the user's city from the Windows location service, holds one weather reading with
 * French or English formatting, and turns weather failures into a short localized message. Detect
 * starts a location watcher and a 15-second timer, both of which feed a single completion source.
 * The first fix, refusal, timeout or cancellation to reach that source decides the result. The fix
 * is then matched to a city on a worker thread. ClockWeatherException tags failures with a Kind
 * string, which ClockWeatherErrors.Describe reads back when it builds the text shown to the user.
 */
using System;
using System.Device.Location;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    public static class ClockPosition
    {
        /// <summary>
        /// Completes with the city nearest the first usable fix. It faults with TimeoutException or
        /// InvalidOperationException, or is cancelled through the token. The finally block stops
        /// the timer and disposes the watcher on every path.
        /// </summary>
        public static async Task<ClockCity> Detect(CancellationToken token)
        {
            GeoCoordinateWatcher watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
            var source = new TaskCompletionSource<GeoCoordinate>();
            DispatcherTimer timer = new DispatcherTimer();
            EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> changed = null;
            EventHandler<GeoPositionStatusChangedEventArgs> status = null;
            // All outcomes use TrySet calls, so only the first outcome takes effect and any later
            // event is ignored.
            Action timeout = () => source.TrySetException(new TimeoutException(BackupUi.T("Position indisponible sur ce PC. Recherchez votre ville manuellement.", "Location is unavailable on this PC. Search for your city manually.")));
            Action check = null;
            check = () => {
                // A denial or disabled service fails at once. A fix is accepted only when it is
                // known and at most 15 minutes old, so a cached 20-minute-old position is skipped
                // until a newer one arrives or the timer fires.
                if (watcher.Permission == GeoPositionPermission.Denied || watcher.Status == GeoPositionStatus.Disabled) source.TrySetException(new InvalidOperationException(BackupUi.T("La localisation Windows est désactivée ou refusée. Activez-la dans les paramètres Windows, ou recherchez votre ville manuellement.", "Windows location is disabled or denied. Enable it in Windows settings, or search for your city manually.")));
                else if (!watcher.Position.Location.IsUnknown && DateTimeOffset.UtcNow - watcher.Position.Timestamp <= TimeSpan.FromMinutes(15)) source.TrySetResult(watcher.Position.Location);
            };
            try
            {
                changed = (_, __) => check();
                status = (_, __) => check();
                watcher.PositionChanged += changed;
                watcher.StatusChanged += status;
                timer.Interval = TimeSpan.FromSeconds(15);
                timer.Tick += (_, __) => timeout();
                // The registration is disposed when the block ends, so a later cancellation no
                // longer touches the finished source. Awaiting a cancelled source throws
                // TaskCanceledException.
                using (token.Register(() => source.TrySetCanceled()))
                {
                    token.ThrowIfCancellationRequested();
                    timer.Start();
                    watcher.Start(false);
                    // This first direct check catches a position or refusal that already exists
                    // before any change event fires.
                    check();
                    GeoCoordinate position = await source.Task;
                    // The city search runs on the thread pool with the same token, so cancellation
                    // can also stop it there.
                    return await Task.Run(() => ClockCities.Nearest(position.Latitude, position.Longitude, token), token);
                }
            }
            finally { timer.Stop(); watcher.Stop(); watcher.Dispose(); }
        }
    }
    public sealed class ClockWeatherData
    {
        public DateTime FetchedUtc, ValidUtc;
        public double TemperatureC, ApparentC, WindKmh;
        public int Humidity, Code;
        public bool IsDay;
        /// <summary>
        /// Celsius is converted for English, and "0.#" keeps at most one decimal. For example, 20.5
        /// becomes "68.9 °F" in English and "20,5 °C" in French, because fr-FR uses a decimal
        /// comma.
        /// </summary>
        public static string Temperature(double value, bool english) { double shown = english ? (value * 9.0 / 5.0 + 32.0) : value; return shown.ToString("0.#", CultureInfo.GetCultureInfo(english ? "en-US" : "fr-FR")) + (english ? " °F" : " °C"); }
        public static string Condition(int code, bool english)
        {
            string fr, en;
            if (code == 0) { fr = "Ciel dégagé"; en = "Clear sky"; }
            else if (code == 1) { fr = "Peu nuageux"; en = "Mainly clear"; }
            else if (code == 2) { fr = "Partiellement nuageux"; en = "Partly cloudy"; }
            else if (code == 3) { fr = "Couvert"; en = "Overcast"; }
            else if (code == 45 || code == 48) { fr = "Brouillard"; en = "Fog"; }
            else if (code >= 51 && code <= 57) { fr = "Bruine"; en = "Drizzle"; }
            else if ((code >= 61 && code <= 67) || (code >= 80 && code <= 82)) { fr = "Pluie"; en = "Rain"; }
            else if ((code >= 71 && code <= 77) || code == 85 || code == 86) { fr = "Neige"; en = "Snow"; }
            else if (code == 95 || code == 96 || code == 99) { fr = "Orage"; en = "Thunderstorm"; }
            else { fr = "Conditions indisponibles"; en = "Conditions unavailable"; }
            return english ? en : fr;
        }
        /// <summary>
        /// Codes up to 1 pick sun or moon from IsDay. Any code from 95 up gives the lightning sign.
        /// Codes that no branch matches, such as drizzle 53 or an unknown 4, fall through to the
        /// umbrella.
        /// </summary>
        public string Icon { get { return Code <= 1 ? (IsDay ? "☀" : "☾") : Code == 2 ? "⛅" : (Code == 3 || Code == 45 || Code == 48 ? "☁" : (Code >= 95 ? "ϟ" : (Code >= 71 && Code <= 77 || Code == 85 || Code == 86 ? "❄" : "☂"))); } }
        public string Summary(bool english) { return Icon + " " + Temperature(TemperatureC, english) + " · " + Condition(Code, english); }
        /// <summary>
        /// Builds two lines joined by a newline. Apparent temperature is converted like
        /// Temperature, but wind stays in km/h for both languages.
        /// </summary>
        public string Details(bool english) { CultureInfo c = CultureInfo.GetCultureInfo(english ? "en-US" : "fr-FR"); return (english ? "Feels like " : "Ressenti ") + Temperature(ApparentC, english) + " · " + (english ? "humidity " : "humidité ") + Humidity + " %\n" + (english ? "Wind " : "Vent ") + WindKmh.ToString("0.#", c) + " km/h"; }
    }
    public sealed class ClockWeatherException : IOException
    {
        public readonly string Kind; public readonly int HttpStatus;
        public ClockWeatherException(string kind, string message, int status = 0) : base(message) { Kind = kind; HttpStatus = status; }
    }
    public static class ClockWeatherErrors
    {
        /// <summary>
        /// Walks the InnerException chain and stops at the first weather, timeout or web exception.
        /// If none is found, the reason stays "invalid response".
        /// </summary>
        public static string Describe(Exception error, bool english)
        {
            string reason = english ? "invalid response" : "réponse invalide";
            for (Exception current = error; current != null; current = current.InnerException)
            {
                ClockWeatherException weather = current as ClockWeatherException;
                if (weather != null)
                {
                    // Kind is compared exactly. An unknown Kind keeps the default reason but still
                    // ends the walk. An Http kind with status 503 gives "service error 503", while
                    // 429 gets its own text.
                    if (weather.Kind == "Compression") reason = english ? "unreadable compression" : "compression illisible";
                    else if (weather.Kind == "Stale") reason = english ? "outdated data" : "données périmées";
                    else if (weather.Kind == "Units") reason = english ? "unexpected units" : "unités inattendues";
                    else if (weather.Kind == "Data") reason = english ? "incomplete data" : "données incomplètes";
                    else if (weather.Kind == "Http") reason = weather.HttpStatus == 429 ? (english ? "request limit reached" : "limite de requêtes atteinte") : (english ? "service error " : "erreur du service ") + weather.HttpStatus;
                    break;
                }
                if (current is TimeoutException) { reason = english ? "request timed out" : "délai dépassé"; break; }
                WebException network = current as WebException;
                if (network != null)
                {
                    // Trust and secure-channel failures share one message, and a web timeout reads
                    // the same as TimeoutException. Every other WebException status counts as a
                    // failed connection.
                    if (network.Status == WebExceptionStatus.TrustFailure || network.Status == WebExceptionStatus.SecureChannelFailure) reason = english ? "secure connection refused" : "connexion sécurisée refusée";
                    else if (network.Status == WebExceptionStatus.Timeout) reason = english ? "request timed out" : "délai dépassé";
                    else reason = english ? "connection failed" : "connexion impossible";
                    break;
                }
            }
            return (english ? "Weather unavailable · " : "Météo indisponible · ") + reason;
        }
    }
}
