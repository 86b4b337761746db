namespace ExplorateurPlus
{
    // The texts of the backups, apart from the window helpers so that a run without a window can use them.
    public static partial class BackupUi
    {
        /// <summary>
        /// The English text is used only when the language is "en" and English text was passed.
        /// Otherwise the French text is the lookup key for L10n.T.
        /// </summary>
        public static string T(string fr, string en = null)
        {
            return L10n.Language == "en" && en != null ? en : L10n.T(fr);
        }
    }
}
