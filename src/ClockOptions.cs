/*
 * Holds the clock's display, chime, voice and weather settings. Normalized turns any stored copy
 * into one whose values are in range, and falls back to defaults for anything it cannot validate.
 * At normalizes before resolving the zone, so an unknown zone id means the local zone rather than
 * an exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace ExplorateurPlus {
	public sealed class ClockOptions {
		/// <summary>
		/// Every flag is on by default except TickTock and WeatherEnabled, and the enum properties
		/// keep their default values.
		/// </summary>
		public ClockOptions() { Enabled = Use24Hour = ShowSeconds = ShowDate = ShowNameDay = ShowLocation = true; Color = "#FFA000"; Location = ""; TimeZoneId = ""; Size = 400; }
		public bool Enabled { get; set; }
		public string Color { get; set; }
		public string Location { get; set; }
		public string TimeZoneId { get; set; }
		public bool Use24Hour { get; set; }
		public bool ShowSeconds { get; set; }
		public bool ShowDate { get; set; }
		public bool ShowNameDay { get; set; }
		public bool ShowLocation { get; set; }
		public bool TickTock { get; set; }
		public ClockChime HourlyChime { get; set; }
		public ClockVoice SpokenVoice { get; set; }
		public int Size { get; set; }
		public bool WeatherEnabled { get; set; }
		public string WeatherCity { get; set; }
		public double? WeatherLatitude { get; set; }
		public double? WeatherLongitude { get; set; }
		/// <summary>
		/// A weather city counts only when both coordinates are set and pass ClockCities.Valid, and
		/// the name is not blank; otherwise Normalized clears all three.
		/// </summary>
		public bool HasWeatherCity { get { return WeatherLatitude.HasValue && WeatherLongitude.HasValue && ClockCities.Valid(WeatherLatitude.Value, WeatherLongitude.Value) && !String.IsNullOrWhiteSpace(WeatherCity); } }
		public ClockOptions Copy() { return (ClockOptions)MemberwiseClone(); }
		public ClockOptions Normalized() {
			// Works on a copy and leaves the caller's instance untouched. Size is clamped, so 250
			// becomes 300 and 700 becomes 560.
			var options = Copy(); options.Size = Math.Max(300, Math.Min(560, options.Size));
			if (!Enum.IsDefined(typeof(ClockChime), options.HourlyChime)) { options.HourlyChime = ClockChime.Silent; }
			if (!Enum.IsDefined(typeof(ClockVoice), options.SpokenVoice)) { options.SpokenVoice = ClockVoice.Female; }
			// Only a seven-character #RRGGBB value that WPF can parse is kept. A null,
			// nine-character or unparseable value becomes the constructor's default.
			try { if (String.IsNullOrEmpty(options.Color) || options.Color.Length != 7 || options.Color[0] != '#') { throw new ArgumentException(); } ColorConverter.ConvertFromString(options.Color); } catch { options.Color = "#FFA000"; }
			// Control characters are dropped and the text is cut to 80 characters before trimming,
			// so leading spaces count against the limit.
			options.Location = new string((options.Location ?? "").Where(c => !Char.IsControl(c)).Take(80).ToArray()).Trim();
			options.WeatherCity = new string((options.WeatherCity ?? "").Where(c => !Char.IsControl(c)).Take(100).ToArray()).Trim();
			if (!options.HasWeatherCity) { options.WeatherLatitude = options.WeatherLongitude = null; options.WeatherCity = ""; }
			try { if (!String.IsNullOrEmpty(options.TimeZoneId)) { TimeZoneInfo.FindSystemTimeZoneById(options.TimeZoneId); } } catch { options.TimeZoneId = ""; }
			return options;
		}
		public DateTime At(DateTime utc) { var options = Normalized(); var zone = String.IsNullOrEmpty(options.TimeZoneId) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(options.TimeZoneId); return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone); }
		public string DateText(DateTime local, bool english) { return local.ToString(english ? "MM/dd/yyyy" : "dd/MM/yyyy", CultureInfo.InvariantCulture); }
		public string TimeText(DateTime local) { return local.ToString((Use24Hour ? "HH:mm" : "hh:mm") + (ShowSeconds ? ":ss" : ""), CultureInfo.InvariantCulture); }
	}
}
