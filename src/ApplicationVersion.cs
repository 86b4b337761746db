using System;
using System.Reflection;

namespace ExplorateurPlus
{
    public static class ApplicationVersion
    {
        internal const string ReleaseDate = "2026/12/07";

        /// <summary>
        /// Reads the file version attribute on the assembly containing this class, so the assembly
        /// must carry that attribute.
        /// </summary>
        public static string Current =>
            ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(
                typeof(ApplicationVersion).Assembly,
                typeof(AssemblyFileVersionAttribute))).Version;

        public static string HelpTitle
        {
            get
            {
                // Only the trailing label goes through L10n.T; the product name and version are
                // not translated.
                return "Browser++ " + Current + " · " + L10n.T("Mode d’emploi");
            }
        }
        public static string Copyright =>
            ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                typeof(ApplicationVersion).Assembly,
                typeof(AssemblyCopyrightAttribute))).Copyright;

        public static string WindowTitle
        {
            get
            {
                return "Browser++ — " + Current + " — " + Copyright;
            }
        }
    }
}
