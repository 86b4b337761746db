using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ExplorateurPlus
{
    /// <summary>
    /// The French calendar of name days that the clock shows, read from the data shipped with the
    /// program (SaintCalendar.tsv: "MM-DD", a tab, then the day's names separated by " · ").
    /// </summary>
    public static class SaintCalendar
    {
        const string Resource = "SaintCalendar.tsv";
        static readonly Lazy<Dictionary<string, string>> days = new Lazy<Dictionary<string, string>>(Load);

        /// <summary>The names of the date's day and month, the year aside; empty for a day the table lacks.</summary>
        public static string For(DateTime date)
        {
            string names;
            return days.Value.TryGetValue(date.ToString("MM-dd", CultureInfo.InvariantCulture), out names) ? names : "";
        }

        static Dictionary<string, string> Load()
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream input = typeof(SaintCalendar).Assembly.GetManifestResourceStream(Resource))
            {
                if (input == null) throw new FileNotFoundException(Resource);
                using (var reader = new StreamReader(input, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int tab = line.IndexOf('\t');
                        if (line.StartsWith("#", StringComparison.Ordinal) || tab < 0) continue;
                        table[line.Substring(0, tab)] = line.Substring(tab + 1).Trim();
                    }
                }
            }
            return table;
        }
    }
}
