using System.Globalization;

namespace ExplorateurPlus
{
    /// <summary>The counts of a transfer run by the transfer panel, as its status line tells them.</summary>
    internal sealed class CopyReport
    {
        internal int Copied { get; private set; }
        internal int Replaced { get; private set; }
        internal int Skipped { get; private set; }
        internal int Failed { get; private set; }
        internal int Total { get; private set; }
        internal double Seconds { get; private set; }
        /// <summary>The errors, one a line; empty when none.</summary>
        internal string Details { get; private set; }

        internal static CopyReport For(int copied, int replaced, int skipped, int failed, int total, double seconds, string details)
        {
            return new CopyReport { Copied = copied, Replaced = replaced, Skipped = skipped, Failed = failed, Total = total, Seconds = seconds, Details = details ?? "" };
        }

        public override string ToString()
        {
            string text = string.Format(CultureInfo.CurrentCulture, L10n.T("{0} copié(s) · {1} remplacé(s) · {2} ignoré(s) · {3} erreur(s) sur {4} · {5:0.0} s"),
                Copied, Replaced, Skipped, Failed, Total, Seconds);
            return Details.Length == 0 ? text : text + " · " + Details.Split('\n')[0].Trim();
        }
    }
}
