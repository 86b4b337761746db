using System.Globalization;

namespace ExplorateurPlus
{
    /// <summary>The counts of a transfer run by the transfer panel, as its status line tells them.</summary>
    internal sealed class CopyReport
    {
        private readonly string text;

        private CopyReport(string text) { this.text = text; }

        /// <summary>details holds the errors, one a line; the first is told after the counts.</summary>
        internal static CopyReport For(int copied, int replaced, int skipped, int failed, int total, double seconds, string details)
        {
            string counts = string.Format(CultureInfo.CurrentCulture, L10n.T("{0} copié(s) · {1} remplacé(s) · {2} ignoré(s) · {3} erreur(s) sur {4} · {5:0.0} s"),
                copied, replaced, skipped, failed, total, seconds);
            return new CopyReport(string.IsNullOrEmpty(details) ? counts : counts + " · " + details.Split('\n')[0].Trim());
        }

        public override string ToString() { return text; }
    }
}
