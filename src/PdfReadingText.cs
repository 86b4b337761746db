using System;
using System.Collections.Generic;
using System.Windows;

namespace ExplorateurPlus
{
    /// <summary>
    /// Texte d’une page PDF prêt à être lu à voix haute : des sections dans l’ordre de lecture,
    /// chacune avec ses mots placés sur la page (coordonnées 0..1 depuis le haut à gauche).
    /// </summary>
    internal sealed class PdfReadingText
    {
        internal readonly Section[] Sections;

        internal PdfReadingText(Section[] sections)
        {
            Sections = sections ?? new Section[0];
        }

        internal sealed class Section
        {
            internal string Text = "";
            /// <summary>Pause, in milliseconds, after the section is spoken.</summary>
            internal int PauseAfter;
            internal readonly List<Word> Words = new List<Word>();
            /// <summary>Offsets in Text where a numbered heading starts, and where headings end.</summary>
            internal readonly List<int> HeadingStarts = new List<int>();
            internal readonly List<int> HeadingEnds = new List<int>();
        }

        internal sealed class Word
        {
            internal int Offset;
            internal int Length;
            internal Rect Bounds;
        }
    }

    /// <summary>
    /// Lien d’une page PDF : une zone (0..1 depuis le haut à gauche) qui mène à une autre page
    /// du document ou à une adresse web.
    /// </summary>
    internal sealed class PdfPageLink
    {
        internal readonly Rect Bounds;
        /// <summary>0-based page index, or -1 for a web link.</summary>
        internal readonly int PageIndex = -1;
        internal readonly Uri Target;

        internal PdfPageLink(Rect bounds, int pageIndex)
        {
            Bounds = bounds; PageIndex = pageIndex;
        }

        internal PdfPageLink(Rect bounds, Uri target)
        {
            Bounds = bounds; Target = target;
        }
    }
}
