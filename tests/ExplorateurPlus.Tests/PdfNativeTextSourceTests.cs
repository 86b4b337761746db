/*
 * Builds a two-page PDF with PdfPig's document builder and reads it back through
 * PdfNativeTextSource. Read turns a page into reading sections whose words carry offsets into the
 * section text and bounds as fractions of the page measured from its top. ReadLinks keeps web and
 * in-document links and leaves out a mailto link. A missing file or a disposed source yields null
 * or an empty array instead of throwing, except on cancellation. PdfSpeechPacing.Split then cuts
 * one section into spoken parts, each with its pause.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using ExplorateurPlus;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;
using Xunit;

public class PdfNativeTextSourceTests : IDisposable
{
    /// <summary>
    /// File.Delete does not throw when the file is absent, so Dispose also works for a test that
    /// never wrote the PDF.
    /// </summary>
    readonly string path = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N") + ".pdf");
    public void Dispose() { File.Delete(path); }

    // Two 600×800 pages: a numbered heading and a paragraph with three links on the first, only a
    // drawn rectangle on the second.
    void WritePdf()
    {
        PdfDocumentBuilder builder = new PdfDocumentBuilder();
        var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        var regular = builder.AddStandard14Font(Standard14Font.Helvetica);
        PdfPageBuilder first = builder.AddPage(600, 800);
        PdfPageBuilder second = builder.AddPage(600, 800);
        // PDF coordinates start at the bottom left, so y 720 is near the top of an 800-high page.
        first.AddText("1. Introduction", 18, new PdfPoint(60, 720), bold);
        first.AddText("The quick brown fox jumps over the lazy dog near the river.", 12, new PdfPoint(60, 690), regular);
        first.AddText("It was a sunny day and the dog was not amused at all.", 12, new PdfPoint(60, 675), regular);
        first.AddLink("https://example.org/page", new PdfRectangle(60, 600, 300, 700));
        first.AddLink("mailto:someone@example.org", new PdfRectangle(60, 100, 300, 120));
        // The destination names page 2 in the PDF's one-based numbering, which ReadLinks reports
        // as PageIndex 1.
        first.AddLink(new ExplicitDestination(2, ExplicitDestinationType.FitPage, ExplicitDestinationCoordinates.Empty), new PdfRectangle(300, 0, 600, 50));
        second.DrawRectangle(new PdfPoint(100, 100), 200, 100);
        File.WriteAllBytes(path, builder.Build());
    }

    [Fact]
    public void PageTextComesInReadingSectionsWithPlacedWords()
    {
        WritePdf();
        using (PdfNativeTextSource source = new PdfNativeTextSource(path))
        {
            PdfReadingText text = source.Read(0, CancellationToken.None);
            Assert.NotNull(text);
            string all = string.Join(" ", text.Sections.Select(s => s.Text));
            Assert.Contains("1. Introduction", all);
            Assert.Contains("quick brown fox", all);
            PdfReadingText.Section heading = text.Sections.First(s => s.Text.Contains("Introduction"));
            // HeadingStarts holds the offset where "1. Introduction" begins in its section's text.
            Assert.Contains(heading.Text.IndexOf("1. Introduction", StringComparison.Ordinal), heading.HeadingStarts);
            foreach (PdfReadingText.Section section in text.Sections)
                foreach (PdfReadingText.Word word in section.Words)
                {
                    // Each word ends inside its section's text, and its bounds are fractions
                    // between 0 and 1.
                    Assert.InRange(word.Offset + word.Length, 1, section.Text.Length);
                    Assert.InRange(word.Bounds.Left, 0, 1); Assert.InRange(word.Bounds.Bottom, 0, 1);
                }
            PdfReadingText.Word fox = text.Sections.SelectMany(s => s.Words.Select(w => new { s, w })).First(x => x.s.Text.Substring(x.w.Offset, x.w.Length) == "fox").w;
            // "fox" sits on the line at y 690 of 800, so its top is near 0.14 from the page top.
            Assert.InRange(fox.Bounds.Top, 0.12, 0.15);
            // A page without a letter gives no text.
            Assert.Null(source.Read(1, CancellationToken.None));
        }
    }

    [Fact]
    public void LinksLeadToPagesOrWebAddressesOnly()
    {
        WritePdf();
        using (PdfNativeTextSource source = new PdfNativeTextSource(path))
        {
            PdfPageLink[] links = source.ReadLinks(0, CancellationToken.None);
            // Three links were added, but the mailto one is left out, leaving two.
            Assert.Equal(2, links.Length);
            PdfPageLink web = links.Single(l => l.Target != null);
            Assert.Equal(new Uri("https://example.org/page"), web.Target);
            // The web link spans x 60 to 300 and y 600 to 700 on a 600 × 800 page: 60/600 = 0.1,
            // 240/600 = 0.4, 100/800 = 0.125 for its height, and (800 − 700)/800 = 0.125 from the
            // page top.
            Assert.Equal(0.1, web.Bounds.X, 6); Assert.Equal(0.125, web.Bounds.Y, 6);
            Assert.Equal(0.4, web.Bounds.Width, 6); Assert.Equal(0.125, web.Bounds.Height, 6);
            PdfPageLink inner = links.Single(l => l.Target == null);
            Assert.Equal(1, inner.PageIndex);
            Assert.Empty(source.ReadLinks(1, CancellationToken.None));
            // An already cancelled token throws instead of returning an empty array.
            Assert.Throws<OperationCanceledException>(() => source.ReadLinks(0, new CancellationToken(true)));
        }
    }

    [Fact]
    public void MissingFileOrClosedSourceGivesNothing()
    {
        // A missing file does not make the constructor throw. Read gives null and ReadLinks an
        // empty array.
        using (PdfNativeTextSource missing = new PdfNativeTextSource(path))
        {
            Assert.Null(missing.Read(0, CancellationToken.None));
            Assert.Empty(missing.ReadLinks(0, CancellationToken.None));
        }
        WritePdf();
        PdfNativeTextSource source = new PdfNativeTextSource(path);
        source.Dispose();
        // After Dispose, Read gives null rather than throwing.
        Assert.Null(source.Read(0, CancellationToken.None));
    }

    [Fact]
    public void SpokenPartsStopAtSentencesAndHeadingsButNotInsideNumbersOrNames()
    {
        var section = new PdfReadingText.Section { Text = "01/ Intro M. Dupont paie 3.5 euros, puis part. Fin", PauseAfter = 300 };
        // "01/ Intro" is 9 characters long, so the heading ends at offset 9.
        section.HeadingEnds.Add(9);
        var parts = PdfSpeechPacing.Split(section, 0).ToArray();
        // "01/" is spoken as "0 1." with a space between the digits. "M." before a name and the
        // "3.5" inside a number do not end a part, but the comma and the full stop do.
        Assert.Equal(new[] { "0 1. Intro", "M. Dupont paie 3.5 euros,", "puis part.", "Fin" }, parts.Select(p => p.Text).ToArray());
        // HeadingPause follows the heading, 220 a comma, 560 a sentence end, and the section's own
        // 300 follows its last part.
        Assert.Equal(new[] { PdfSpeechPacing.HeadingPause, 220, 560, 300 }, parts.Select(p => p.PauseAfter).ToArray());
        // Spoken offsets map back past the inserted space.
        Assert.Equal(3, parts[0].SourceOffset(4));
    }
}
