using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ExplorateurPlus
{
    /// <summary>A city of the embedded directory, as the weather settings list and store it.</summary>
    public sealed class ClockCity
    {
        public string Name { get; internal set; }
        public string Region { get; internal set; }
        public string Country { get; internal set; }
        public double Latitude { get; internal set; }
        public double Longitude { get; internal set; }
        internal string Key;

        /// <summary>"Name (Region, CC)", or "Name (CC)" when the region is missing or repeats the name.</summary>
        public string Label
        {
            get
            {
                bool region = !string.IsNullOrEmpty(Region) && !string.Equals(Region, Name, StringComparison.CurrentCultureIgnoreCase);
                return Name + " (" + (region ? Region + ", " : "") + Country + ")";
            }
        }

        public override string ToString() { return Label; }
    }

    /// <summary>
    /// The city directory shipped with the program (ClockCities.tsv, from GeoNames: name, region,
    /// country code, latitude, longitude, most populous first). Searching and locating run here,
    /// so no position or query leaves the PC.
    /// </summary>
    public static class ClockCities
    {
        const string Resource = "ClockCities.tsv";
        const int MaxResults = 50;
        /// <summary>A detected position farther than this from every listed city gets no suggestion.</summary>
        const double NearestLimitKm = 150;
        static readonly Lazy<ClockCity[]> all = new Lazy<ClockCity[]>(Load);

        public static bool Valid(double latitude, double longitude)
        {
            return !double.IsNaN(latitude) && !double.IsNaN(longitude) && latitude >= -90 && latitude <= 90 && longitude >= -180 && longitude <= 180;
        }

        /// <summary>
        /// Cities whose name matches the text, ignoring case and accents: the exact names first,
        /// then names starting with it, then names with a word starting with it, then names holding
        /// it; the most populous first within each.
        /// </summary>
        public static ClockCity[] Search(string text, CancellationToken token)
        {
            string query = Fold(text);
            if (query.Length == 0) return new ClockCity[0];
            var ranked = new List<ClockCity>[4];
            for (int i = 0; i < ranked.Length; i++) ranked[i] = new List<ClockCity>();
            int count = 0;
            foreach (ClockCity city in all.Value)
            {
                if ((++count & 1023) == 0) token.ThrowIfCancellationRequested();
                int position = city.Key.IndexOf(query, StringComparison.Ordinal);
                if (position < 0) continue;
                int rank = city.Key.Length == query.Length ? 0 : position == 0 ? 1 : city.Key.IndexOf(" " + query, StringComparison.Ordinal) >= 0 ? 2 : 3;
                ranked[rank].Add(city);
            }
            token.ThrowIfCancellationRequested();
            return ranked.SelectMany(list => list).Take(MaxResults).ToArray();
        }

        /// <summary>The closest listed city, or null when none lies within 150 km.</summary>
        public static ClockCity Nearest(double latitude, double longitude, CancellationToken token)
        {
            if (!Valid(latitude, longitude)) return null;
            ClockCity best = null;
            double bestDistance = double.MaxValue;
            int count = 0;
            foreach (ClockCity city in all.Value)
            {
                if ((++count & 1023) == 0) token.ThrowIfCancellationRequested();
                double distance = DistanceKm(latitude, longitude, city.Latitude, city.Longitude);
                if (distance < bestDistance) { bestDistance = distance; best = city; }
            }
            return bestDistance <= NearestLimitKm ? best : null;
        }

        static double DistanceKm(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            const double radians = Math.PI / 180;
            double dLatitude = (latitude2 - latitude1) * radians, dLongitude = (longitude2 - longitude1) * radians;
            double a = Math.Sin(dLatitude / 2) * Math.Sin(dLatitude / 2)
                + Math.Cos(latitude1 * radians) * Math.Cos(latitude2 * radians) * Math.Sin(dLongitude / 2) * Math.Sin(dLongitude / 2);
            return 2 * 6371.0 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>Lower case without accents, with hyphens and apostrophes read as spaces.</summary>
        static string Fold(string text)
        {
            var result = new StringBuilder();
            foreach (char c in (text ?? "").Trim().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                char folded = c == '-' || c == '\'' || c == '’' ? ' ' : char.ToLowerInvariant(c);
                if (folded == ' ' && (result.Length == 0 || result[result.Length - 1] == ' ')) continue;
                result.Append(folded);
            }
            return result.ToString().TrimEnd();
        }

        static ClockCity[] Load()
        {
            var cities = new List<ClockCity>();
            using (Stream input = typeof(ClockCities).Assembly.GetManifestResourceStream(Resource))
            {
                if (input == null) throw new FileNotFoundException(Resource);
                using (var reader = new StreamReader(input, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] fields = line.Split('\t');
                        if (line.StartsWith("#", StringComparison.Ordinal) || fields.Length < 5) continue;
                        cities.Add(new ClockCity
                        {
                            Name = fields[0], Region = fields[1], Country = fields[2],
                            Latitude = double.Parse(fields[3], CultureInfo.InvariantCulture),
                            Longitude = double.Parse(fields[4], CultureInfo.InvariantCulture),
                            Key = Fold(fields[0])
                        });
                    }
                }
            }
            return cities.ToArray();
        }
    }
}
