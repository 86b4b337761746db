using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ExplorateurPlus
{
    /// <summary>
    /// A help topic entry with a title and a plain-text body.
    /// </summary>
    public sealed class HelpEntry
    {
        /// <summary>Displayed title.</summary>
        public string Title;
        /// <summary>Plain-text body.</summary>
        public string Body;
        /// <summary>Creates an entry with a title and body.</summary>
        public HelpEntry(string title, string body)
        {
            // Title and body are stored as given, with no null check.
            Title = title;
            Body = body;
        }
    }

}
