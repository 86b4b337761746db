/*
 * Extracts speakable text and clickable links from individual pages of a PDF file using PdfPig,
 * which is loaded on demand from embedded resources. Read and ReadLinks take a shared lock, open
 * the document lazily on first use, and pass the zero-based page index to worker methods that
 * return page-relative, top-left-origin rectangles in the 0–1 range. Text is grouped into blocks
 * and ordered for reading, with offsets for words and headings and a pause length after each
 * block. Dispose closes the document under the same lock, and every later call returns nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Annotations;
using UglyToad.PdfPig.Actions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace ExplorateurPlus {
    internal sealed class PdfNativeTextSource : IDisposable {
        private readonly string path;
        private readonly object gate = new object();
        /// <summary>
        /// Created by GetDocument on first use and released by Dispose; only touched while holding
        /// gate.
        /// </summary>
        private object document;
        private bool closed;
        /// <summary>
        /// Set once an I/O, access or type-load failure shows the file or library cannot be used,
        /// so later reads stop retrying.
        /// </summary>
        private bool unavailable;
        internal PdfNativeTextSource(string path) {
            this.path = path;
            InitializePdfAssemblies();
        }

        /// <summary>
        /// Calling this empty method forces the nested class's static constructor to run, which
        /// registers the assembly resolver before any PdfPig type is needed.
        /// </summary>
        internal static void InitializePdfAssemblies() { EmbeddedPdfAssemblies.Initialize(); }

        internal PdfReadingText Read(int index, CancellationToken token) {
            lock (gate) {
                token.ThrowIfCancellationRequested();
                if (closed || unavailable) return null;
                // Other exceptions also yield null but leave the source usable, so a single bad
                // page does not disable the rest.
                try { return ReadPdf(index); } catch (Exception ex) { unavailable = ex is IOException || ex is UnauthorizedAccessException || ex is TypeLoadException; return null; }
            }
        }

        internal PdfPageLink[] ReadLinks(int index, CancellationToken token) {
            lock (gate) {
                token.ThrowIfCancellationRequested();
                if (closed || unavailable) return new PdfPageLink[0];
                try { return ExtractLinks(index); } catch (Exception) { return new PdfPageLink[0]; }
            }
        }

        /// <summary>
        /// NoInlining keeps the PdfPig types used here inside this method's own compilation, so a
        /// failure to load them is thrown within the try in the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PdfPageLink[] ExtractLinks(int index) {
            PdfDocument pdfDocument = GetDocument();
            // PdfPig numbers pages from 1, while callers pass a zero-based index.
            Page page = pdfDocument.GetPage(index + 1);
            List<PdfPageLink> result = new List<PdfPageLink>();
            foreach (Annotation annotation in page.GetAnnotations()) {
                if (annotation.Type != AnnotationType.Link) continue;
                Rect targetBounds = NormalizeRectangle(annotation.Rectangle, page.Width, page.Height);
                if (targetBounds.IsEmpty) continue;
                GoToAction targetAction = annotation.Action as GoToAction;
                if (targetAction != null && targetAction.Destination != null) {
                    int targetIndex = targetAction.Destination.PageNumber - 1;
                    // Internal links to pages outside the document are dropped, and the continue
                    // stops them from being tried as web links.
                    if (targetIndex >= 0 && targetIndex < pdfDocument.NumberOfPages)
                        result.Add(new PdfPageLink(targetBounds, targetIndex));
                    continue;
                }
                UriAction uriAction = annotation.Action as UriAction;
                Uri target;
                // Only absolute http or https addresses with a host are kept; other schemes and
                // relative URIs are ignored.
                if (uriAction != null && Uri.TryCreate(uriAction.Uri, UriKind.Absolute, out target) && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp) && !string.IsNullOrEmpty(target.Host))
                    result.Add(new PdfPageLink(targetBounds, target));
            }
            return result.ToArray();
        }

        private PdfDocument GetDocument() {
            if (document == null) {
                // The file-share flags let other programs write, rename or delete the file while
                // it is open here.
                FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                try { document = PdfDocument.Open(stream); }
                catch { stream.Dispose(); throw; }
            }
            return (PdfDocument)document;
        }

        /// <summary>
        /// Converts PDF points, origin bottom-left, to fractions of the page with origin top-left,
        /// clipped to the page; degenerate boxes become Rect.Empty.
        /// </summary>
        private static Rect NormalizeRectangle(PdfRectangle bounds, double width, double height) {
            if (bounds.Right <= bounds.Left || bounds.Top <= bounds.Bottom || width <= 0 || height <= 0) return Rect.Empty;
            // Example: on a 600×800 page, left 60, bottom 700, right 180, top 760 gives x 0.1, y
            // 0.05, width 0.2, height 0.075.
            Rect rect = new Rect(bounds.Left / width, 1 - (bounds.Top / height), (bounds.Right - bounds.Left) / width, (bounds.Top - bounds.Bottom) / height);
            return Rect.Intersect(rect, new Rect(0, 0, 1, 1));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private PdfReadingText ReadPdf(int index) {
            PdfDocument pdfDocument = GetDocument();
            Page page = pdfDocument.GetPage(index + 1);
            Word[] words = page.GetWords(NearestNeighbourWordExtractor.Instance).ToArray();
            // Pages with no letter or digit in any word, such as scanned images, return null
            // rather than empty text.
            if (!words.Any(word => word.Text.Any(char.IsLetterOrDigit))) return null;
            IReadOnlyList<TextBlock> blocks = DocstrumBoundingBoxes.Instance.GetBlocks(words);
            if (blocks.Count == 0) return null;
            TextBlock[] substantive = blocks.Where(block => block.Text.Length >= 30).ToArray();
            // A page counts as two-column if some block of 30 or more characters ends more than 12
            // points left of another such block and the two overlap vertically by over 6 points;
            // for example, a right edge at 200 and a left edge at 220 qualify.
            bool looksTwoColumn = substantive.Any(left => substantive.Any(right => {
                PdfRectangle bounds = left.BoundingBox;
                return bounds.Right + 12 < right.BoundingBox.Left && Math.Min(bounds.Top, right.BoundingBox.Top) - Math.Max(left.BoundingBox.Bottom, right.BoundingBox.Bottom) > 6;
            }));
            TextBlock[] ordered = looksTwoColumn
                ? new UnsupervisedReadingOrderDetector(5, UnsupervisedReadingOrderDetector.SpatialReasoningRules.ColumnWise, false).Get(blocks).ToArray()
                : blocks.OrderByDescending(block => block.BoundingBox.Top).ThenBy(block => block.BoundingBox.Left).ToArray();
            PdfReadingText.Section[] sections = ordered.Select(block => {
                // Lines are joined with single spaces, so each line starts one character after the
                // previous line's end; searchOffset relies on this.
                PdfReadingText.Section section = new PdfReadingText.Section { Text = string.Join(" ", block.TextLines.Select(line => line.Text.Trim())), PauseAfter = 300 };
                int firstWord = 0;
                int searchOffset = 0;
                TextLine[] lines = block.TextLines.ToArray();
                for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++) {
                    TextLine styledLine = lines[lineIndex];
                    string lineText = styledLine.Text.Trim();
                    bool numberedHeading = PdfSpeechPacing.IsNumberedHeading(lineText);
                    bool styledHeading = IsStyledHeading(styledLine);
                    int lineEnd = searchOffset + lineText.Length;
                    // A heading that runs onto a following bold line that is not itself numbered
                    // is closed only at its last line. With lines "1 Intro" and "Body", the start
                    // is 0, the end is 7 and the next line begins at 8.
                    bool headingContinues = lineIndex + 1 < lines.Length && !PdfSpeechPacing.IsNumberedHeading(lines[lineIndex + 1].Text.Trim()) && IsStyledHeading(lines[lineIndex + 1]);
                    if (numberedHeading) section.HeadingStarts.Add(searchOffset);
                    if ((numberedHeading || styledHeading) && !headingContinues) section.HeadingEnds.Add(lineEnd);
                    searchOffset = lineEnd + 1;
                    foreach (Word word in styledLine.Words) {
                    // Searching from just past the previous match maps repeated words to
                    // successive occurrences; words not found are skipped without moving the
                    // search point.
                    int offset = section.Text.IndexOf(word.Text, firstWord, StringComparison.Ordinal);
                    if (offset < 0) continue;
                    PdfRectangle bounds = word.BoundingBox;
                    if (bounds.Width > 0 && bounds.Height > 0)
                        section.Words.Add(new PdfReadingText.Word { Offset = offset, Length = word.Text.Length, Bounds = new Rect(bounds.Left / page.Width, 1 - bounds.Top / page.Height, bounds.Width / page.Width, bounds.Height / page.Height) });
                    firstWord = offset + word.Text.Length;
                    }
                }
                return section;
            }).ToArray();
            // Only images at least 10% of the page wide and 5% high count as figures.
            PdfRectangle[] imageBounds = page.GetImages().Select(image => image.BoundingBox).Where(bounds => bounds.Width >= page.Width * 0.10 && bounds.Height >= page.Height * 0.05).ToArray();
            for (int i = 0; i + 1 < sections.Length; i++) {
                PdfRectangle above = ordered[i].BoundingBox;
                PdfRectangle below = ordered[i + 1].BoundingBox;
                // An image lying in the vertical gap between two consecutive blocks, within 12
                // points, lengthens the pause after the upper block from 300 to 1150.
                if (imageBounds.Any(image => image.Top <= above.Bottom + 12 && image.Bottom >= below.Top - 12))
                    sections[i].PauseAfter = 1150;
            }
            return new PdfReadingText(sections);
        }

        private static bool IsStyledHeading(TextLine line) {
            // A heading line must be 3 to 100 characters long with at most 14 words, and at least
            // 85% of its letters must be bold, judged by the font flag or a font name containing
            // "bold"; for example, 17 of 20 letters.
            if (line.Text.Length < 3 || line.Text.Length > 100 || line.Words.Count > 14) return false;
            Letter[] letters = line.Words.SelectMany(word => word.Letters).Where(letter => letter.Value.Any(char.IsLetter)).ToArray();
            if (letters.Length == 0) return false;
            int bold = letters.Count(letter => letter.FontDetails.IsBold || (letter.FontName ?? "").IndexOf("bold", StringComparison.OrdinalIgnoreCase) >= 0);
            return bold >= letters.Length * 0.85;
        }

        public void Dispose() {
            // Taking the lock lets any read in progress finish before the document is released.
            lock (gate) {
                closed = true;
                IDisposable disposable = document as IDisposable;
                if (disposable != null) disposable.Dispose();
                document = null;
            }
        }

        private static class EmbeddedPdfAssemblies {
            private static readonly object loadGate = new object();
            private static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

            static EmbeddedPdfAssemblies() { AppDomain.CurrentDomain.AssemblyResolve += Resolve; }
            internal static void Initialize() { }

            private static Assembly Resolve(object sender, ResolveEventArgs args) {
                string name = new AssemblyName(args.Name).Name;
                // Only PdfPig and the listed support libraries are served; returning null for
                // every other name leaves normal resolution in charge.
                if (!name.StartsWith("UglyToad.PdfPig", StringComparison.OrdinalIgnoreCase) && name != "Microsoft.Bcl.HashCode" && name != "System.Buffers" && name != "System.Memory" && name != "System.Numerics.Vectors" && name != "System.Runtime.CompilerServices.Unsafe") return null;
                lock (loadGate) {
                    Assembly assembly;
                    // The cache is keyed by the full requested name, so repeated requests return
                    // the same loaded assembly.
                    if (loaded.TryGetValue(args.Name, out assembly)) return assembly;
                    // Assemblies are read from embedded resources named "PdfReader.<name>.dll" and
                    // loaded from a byte array; a missing resource returns null.
                    using (Stream stream = typeof(PdfNativeTextSource).Assembly.GetManifestResourceStream("PdfReader." + name + ".dll")) {
                        if (stream == null) return null;
                        using (MemoryStream buffer = new MemoryStream()) { stream.CopyTo(buffer); assembly = Assembly.Load(buffer.ToArray()); }
                    }
                    loaded.Add(args.Name, assembly);
                    return assembly;
                }
            }
        }
    }
}
