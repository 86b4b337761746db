/*
 * Builds an A4 PDF of the disk report with PdfPig and saves it to the chosen path. Build lays out
 * each section as wrapped text below a heading repeated on every page, and adds footers with the
 * version and page numbers once all pages exist. Text is first sanitized against the regular Segoe
 * UI character map, then wrapped by binary-searching prefixes measured with PdfPig's MeasureText.
 * Write holds the finished bytes in memory and writes them to a temporary file next to the
 * destination, then replaces or moves it. The destination therefore changes only after the whole
 * file has been written.
 */
using PdfPig = UglyToad.PdfPig;
using PdfPigContent = UglyToad.PdfPig.Content;
using PdfPigCore = UglyToad.PdfPig.Core;
using PdfPigWriter = UglyToad.PdfPig.Writer;
using Media = System.Windows.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace ExplorateurPlus
{
    internal static class DiskTechnicalReportPdf
    {
        internal static void Write(string destination, DiskTechnicalReport report)
        {
            // This must run before Build; NoInlining on Build keeps its PdfPig references from
            // being compiled into this method before initialization.
            PdfNativeTextSource.InitializePdfAssemblies();
            var bytes = Build(report);
            var directory = Path.GetDirectoryName(destination);
            // The temporary file sits in the destination folder, keeping File.Replace and
            // File.Move on the same volume.
            var temporary = Path.Combine(directory, ".rbdb-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(destination)) File.Replace(temporary, destination, null);
                else File.Move(temporary, destination);
            }
            finally
            {
                // After a successful replace or move the temporary file no longer exists, so this
                // only removes it when writing or replacing failed.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static byte[] Build(DiskTechnicalReport report)
        {
            // Both Segoe UI files are read from the system fonts folder; if either is missing,
            // ReadAllBytes throws and the dialog reports the error.
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var regularPath = Path.Combine(fonts, "segoeui.ttf");
            var boldPath = Path.Combine(fonts, "segoeuib.ttf");
            using (var document = new PdfPigWriter.PdfDocumentBuilder())
            {
                var regular = document.AddTrueTypeFont(File.ReadAllBytes(regularPath));
                var bold = document.AddTrueTypeFont(File.ReadAllBytes(boldPath));
                // Only the regular font's character map is loaded; Sanitize checks titles against
                // it as well, although titles are drawn in bold.
                var glyphs = new Media.GlyphTypeface(new Uri(regularPath)).CharacterToGlyphMap;
                PdfPigWriter.PdfPageBuilder page = null;
                double y = 0;

                // newPage reassigns the shared page and y: heading, summary, date and a rule are
                // drawn below the top edge, and body text starts 62 points below the top line.
                Action newPage = () =>
                {
                    page = document.AddPage(PdfPigContent.PageSize.A4, true);
                    var top = page.PageSize.Height - 43;
                    page.SetTextAndFillColor(18, 45, 65);
                    page.AddText(report.Heading, 21, new PdfPigCore.PdfPoint(42, top), bold);
                    page.AddText(report.Summary, 9.5, new PdfPigCore.PdfPoint(42, top - 18), regular);
                    page.AddText(report.GeneratedAt, 9.5, new PdfPigCore.PdfPoint(42, top - 32), regular);
                    page.SetStrokeColor(165, 192, 207);
                    page.DrawLine(new PdfPigCore.PdfPoint(42, top - 42), new PdfPigCore.PdfPoint(page.PageSize.Width - 42, top - 42), 0.65);
                    y = top - 62;
                };
                newPage();

                // Text width is the page width less two 42-point margins; fullPage is the height a
                // fresh page offers between the first body line and the 57-point bottom limit.
                var width = page.PageSize.Width - 84;
                var fullPage = y - 57;
                foreach (var section in report.Sections)
                {
                    var titleLines = Wrap(page, bold, Sanitize(section.Title, glyphs), 12, width).ToList();
                    var bodyLines = section.Lines.SelectMany(line => Wrap(page, regular, Sanitize(line, glyphs), 9.5, width - 10)).ToList();
                    var required = titleLines.Count * 16 + bodyLines.Count * 12.5;
                    // A section that fits on a full page moves whole to a new page when it does
                    // not fit here; a longer one needs only its title plus three 12.5-point lines.
                    // Example: one title line and ten body lines need 16 + 125 = 141, so at y =
                    // 150 the page breaks.
                    var needed = required <= fullPage ? required : titleLines.Count * 16 + 37.5;
                    if (y - needed < 57) newPage();
                    page.SetTextAndFillColor(0, 97, 94);
                    foreach (var line in titleLines) { page.AddText(line, 12, new PdfPigCore.PdfPoint(42, y), bold); y -= 16; }
                    foreach (var line in bodyLines)
                    {
                        // When a body line would fall below 57, a new page opens with the section
                        // title and a continued suffix at 10 points.
                        if (y < 57)
                        {
                            newPage();
                            page.SetTextAndFillColor(0, 97, 94);
                            foreach (var title in Wrap(page, bold, Sanitize(section.Title, glyphs) + BackupUi.T(" (suite)", " (continued)"), 10, width))
                            { page.AddText(title, 10, new PdfPigCore.PdfPoint(42, y), bold); y -= 16; }
                        }
                        page.SetTextAndFillColor(30, 50, 65);
                        page.AddText(line, 9.5, new PdfPigCore.PdfPoint(52, y), regular);
                        y -= 12.5;
                    }
                    // 9 points of extra space separate consecutive sections.
                    y -= 9;
                }

                // Footers are drawn after layout because the total page count is only known then.
                foreach (var p in document.Pages.Values)
                {
                    p.SetStrokeColor(165, 192, 207);
                    p.DrawLine(new PdfPigCore.PdfPoint(42, 43), new PdfPigCore.PdfPoint(p.PageSize.Width - 42, 43), 0.65);
                    p.SetTextAndFillColor(47, 77, 97);
                    p.AddText("Browser++ " + ApplicationVersion.Current, 9, new PdfPigCore.PdfPoint(42, 27), regular);
                    var number = p.PageNumber + " / " + document.Pages.Count;
                    // The page number is right-aligned by subtracting its measured width from the
                    // right margin.
                    p.AddText(number, 9, new PdfPigCore.PdfPoint(p.PageSize.Width - 42 - TextWidth(p, regular, number, 9), 27), regular);
                }
                return document.Build();
            }
        }

        static string Sanitize(string text, IDictionary<int, ushort> glyphs)
        {
            var result = new StringBuilder(text.Length);
            foreach (var character in text)
            {
                if (char.IsWhiteSpace(character)) result.Append(' ');
                else if (!char.IsControl(character)) result.Append(glyphs.ContainsKey((int)character) ? character : '?');
            }
            return result.ToString().Trim();
        }

        /// <summary>
        /// Width is the farthest right edge of any measured glyph, using its baseline end or
        /// bounding box; an empty string measures 0.
        /// </summary>
        static double TextWidth(PdfPigWriter.PdfPageBuilder page, PdfPigWriter.PdfDocumentBuilder.AddedFont font, string text, double size)
        {
            var letters = page.MeasureText(text, size, new PdfPigCore.PdfPoint(0, 0), font);
            return letters.Count == 0 ? 0 : letters.Max(glyph => Math.Max(glyph.EndBaseLine.X, glyph.BoundingBox.Right));
        }

        /// <summary>
        /// Yields nothing for empty text, so a blank report line adds no output line.
        /// </summary>
        static IEnumerable<string> Wrap(PdfPigWriter.PdfPageBuilder page, PdfPigWriter.PdfDocumentBuilder.AddedFont font, string text, double size, double width)
        {
            while (text.Length > 0)
            {
                if (TextWidth(page, font, text, size) <= width) { yield return text; yield break; }
                // low starts at 1 and is kept even if one character is too wide, so each pass
                // consumes at least one character.
                var low = 1;
                var high = text.Length - 1;
                while (low < high)
                {
                    // Rounding mid up makes low = mid always shrink the range, so the search ends.
                    var mid = (low + high + 1) / 2;
                    if (TextWidth(page, font, text.Substring(0, mid), size) <= width) low = mid;
                    else high = mid - 1;
                }
                // LastIndexOf also looks at index low, the first character that did not fit. For
                // "abc def ghi" with low 6, it finds the space at 3, yields "abc" and continues
                // with "def ghi".
                var space = text.LastIndexOf(' ', low);
                // With no space, or a space only at index 0, the line is cut at low in the middle
                // of a word.
                var count = space > 0 ? space : low;
                yield return text.Substring(0, count).TrimEnd();
                text = text.Substring(count).TrimStart();
            }
        }
    }
}
