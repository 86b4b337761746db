/*
 * Provides three pieces for a PDF reader: a WPF element that draws a page turn in 3D, a splitter
 * that cuts section text into spoken parts with pauses, and a wrapper for a voice from either of
 * two speech APIs. The page turn gives one vertex collection to two meshes that differ in triangle
 * winding and texture direction. A Progress dependency property rebuilds that collection on every
 * change, and PlayAsync animates it from 0 to 1. Split first gathers stop offsets and their pauses
 * in a sorted map, keeping the largest pause per offset, then walks the stops in order to emit
 * parts.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace ExplorateurPlus
{
    // Animation de tourne-page : une feuille découpée en bandelettes part du dos du livre et
    // s'enroule autour de lui vers le côté opposé, avec un léger affaissement vers le bord libre.
    // Elle est éclairée par une lumière ambiante et une lumière directionnelle.
    internal sealed class PdfPageTurn : FrameworkElement
    {
        /// <summary>
        /// Length of the animation started by PlayAsync, during which the eased Progress goes from
        /// 0 to 1.
        /// </summary>
        internal static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(2200);
        /// <summary>
        /// Number of strips across the sheet's width: each face gets Strips + 1 columns of two
        /// vertices, so 28 gives 58 vertices and 168 triangle indices.
        /// </summary>
        private const int Strips = 28;
        /// <summary>
        /// Every change of Progress, including each animation frame, rebuilds the vertex positions
        /// from the current RenderSize.
        /// </summary>
        private static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(PdfPageTurn), new PropertyMetadata(0d, (target, _) => ((PdfPageTurn)target).UpdateSheet()));
        private readonly Viewport3D scene = new Viewport3D();
        private readonly OrthographicCamera camera = new OrthographicCamera();
        private readonly MeshGeometry3D frontMesh = new MeshGeometry3D();
        private readonly MeshGeometry3D backMesh = new MeshGeometry3D();
        /// <summary>
        /// Starting and landing page rectangles in surface pixels; the sheet's width, top and
        /// height interpolate between them.
        /// </summary>
        private readonly Rect front;
        private readonly Rect back;
        /// <summary>
        /// Either +1 or -1; it multiplies each strip's horizontal step and the light's x component,
        /// so a backward turn mirrors the geometry.
        /// </summary>
        private readonly double direction;
        /// <summary>
        /// Surface x coordinate that the sheet's first column is pinned to while the sheet stands
        /// up.
        /// </summary>
        private readonly double spine;

        internal PdfPageTurn(Rect front, Rect back, Brush frontFace, Brush backFace, double spine, bool forward)
        {
            this.front = front; this.back = back; this.spine = spine;
            // Step away carries the page visible from the vantage point; step toward reveals the opposite one.
            direction = forward ? 1 : -1;
            IsHitTestVisible = false;
            ClipToBounds = true;
            scene.ClipToBounds = true;
            AddVisualChild(scene);
            scene.Camera = camera;

            var lights = new Model3DGroup();
            // Le reflet speculaire des surfaces fonce toutes les zones verticales de routine : la
            // lumiere ambiante seule se prolonge alors dans le shader en un niveau noir plein. Les
            // deux valeurs restent non saturees mais donnent encore du relief par ombrage diffus.
            lights.Children.Add(new AmbientLight(Color.FromRgb(152, 152, 152)));
            // The light's x component follows direction, so the shading is mirrored along with the
            // turn.
            lights.Children.Add(new DirectionalLight(Color.FromRgb(105, 105, 105),
                new Vector3D(-0.6 * direction, -0.15, -1)));
            scene.Children.Add(new ModelVisual3D { Content = lights });

            // La page "courante" devient face avant, la page "suivante" face arrière ; l'ordre
            // des triangles et la texture sont inversés selon le sens de la tourne.
            BuildFace(frontMesh, !forward, !forward, frontFace);
            // No BackMaterial is set, so WPF draws each mesh only from its front side; with
            // opposite windings on shared positions, one texture shows from each side of the
            // sheet.
            BuildFace(backMesh, forward, forward, backFace);
        }

        private void BuildFace(MeshGeometry3D mesh, bool reverseIndices, bool reverseTexture, Brush texture)
        {
            // Vertex 2*step is the top of column step and 2*step+1 its bottom, in the same order
            // that UpdateSheet adds positions.
            for (int step = 0; step <= Strips; step++)
            {
                double u = (double)step / Strips;
                // Reversing u maps the first column to the right edge of the brush instead of the
                // left.
                if (reverseTexture) u = 1 - u;
                mesh.TextureCoordinates.Add(new Point(u, 0));
                mesh.TextureCoordinates.Add(new Point(u, 1));
                // The last column closes the previous quad and starts none.
                if (step != Strips)
                {
                    int i = step * 2;
                    // Two triangles per strip; the reversed order swaps the winding, which flips
                    // the side WPF treats as front.
                    int[] quad = reverseIndices ? new[] { i, i + 2, i + 1, i + 1, i + 2, i + 3 } : new[] { i, i + 1, i + 2, i + 1, i + 3, i + 2 };
                    foreach (int index in quad) mesh.TriangleIndices.Add(index);
                }
            }

            var model = new Model3DGroup();
            model.Children.Add(new GeometryModel3D(mesh, new DiffuseMaterial(texture)));
            scene.Children.Add(new ModelVisual3D { Content = model });
        }

        protected override int VisualChildrenCount { get { return 1; } }
        protected override Visual GetVisualChild(int index) { if (index != 0) throw new ArgumentOutOfRangeException("index"); return scene; }
        protected override Size MeasureOverride(Size available) { scene.Measure(available); return scene.DesiredSize; }
        /// <summary>
        /// finalSize is passed directly, so the sheet is rebuilt for the new size without relying
        /// on RenderSize here.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize) { scene.Arrange(new Rect(finalSize)); UpdateSheet(finalSize); return finalSize; }

        private void UpdateSheet()
        {
            UpdateSheet(RenderSize);
        }

        private void UpdateSheet(Size surface)
        {
            // Before the first layout the size is zero, so Progress changes are ignored until
            // ArrangeOverride runs.
            if (surface.Width <= 0 || surface.Height <= 0) return;
            // An orthographic width equal to the surface width maps one world unit to one pixel,
            // with the origin at the centre.
            camera.Position = new Point3D(0, 0, surface.Width * 2);
            camera.LookDirection = new Vector3D(0, 0, -1);
            camera.Width = surface.Width;

            // At turn 0 the sheet lies flat over front and at 1 flat over back, while theta goes
            // from 0 to π.
            double turn = (double)GetValue(ProgressProperty);
            double theta = Math.PI * turn;
            // Roll that builds as the page leaves and settles at the end of its trajectory.
            double slope = Math.Sin(theta) * 1.25;
            // Linear interpolation: at turn 0.5, a front 400 wide and a back 600 wide give 500.
            double width = front.Width + (back.Width - front.Width) * turn;
            double top = front.Top + (back.Top - front.Top) * turn;
            double height = front.Height + (back.Height - front.Height) * turn;
            // Forward turns start at front's left edge and end at back's right edge, and backward
            // turns use the opposite edges; subtracting half the width moves x to centred world
            // coordinates.
            double firstEdge = direction > 0 ? front.Left : front.Right;
            double finalEdge = direction > 0 ? back.Right : back.Left;
            double trailing = firstEdge + (finalEdge - firstEdge) * turn - surface.Width / 2;
            double depth = 0;
            // standing is 1 whenever sin θ ≥ 0.5, that is for turn between 1/6 and 5/6, pinning
            // the first column at the spine; near both ends it blends back, for example turn 0.05
            // gives sin ≈ 0.156 and standing ≈ 0.31.
            double standing = Math.Min(1, Math.Sin(theta) * 2);
            trailing += (spine - surface.Width / 2 - trailing) * standing;

            var positions = new Point3DCollection(Strips * 2 + 2);
            for (int step = 0; step <= Strips; step++)
            {
                double progress = (double)step / Strips;
                // Affaissement croissant vers le bord libre de la feuille.
                double sag = Math.Sin(theta) * height * 0.08 * progress * progress;
                // Top and bottom vertices of the column, with y flipped because world y grows
                // upward; the bottom takes a quarter of the sag, so at turn 0.5 the free edge
                // moves 8% of height at the top and 2% at the bottom.
                positions.Add(new Point3D(trailing, surface.Height / 2 - top + sag, depth));
                positions.Add(new Point3D(trailing, surface.Height / 2 - top - height + sag * 0.25, depth));
                // The angle runs from theta − 0.4·slope at the spine to theta + 0.6·slope at the
                // free edge, which curls the sheet; at turn 0 and 1 slope is 0 and the sheet is
                // flat.
                double heading = theta + slope * (progress - 0.4);
                // Each strip advances width/Strips along its heading; at theta = π the cosine is
                // −1, so the sheet lies back across the landing rectangle.
                trailing += direction * Math.Cos(heading) * width / Strips;
                depth += Math.Sin(heading) * width / Strips;
            }
            // Freezing lets the single collection be shared by both meshes.
            positions.Freeze();
            frontMesh.Positions = backMesh.Positions = positions;
        }

        internal async Task PlayAsync(CancellationToken token)
        {
            var completion = new TaskCompletionSource<bool>();
            var animation = new DoubleAnimation(0, 1, Duration) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            // Completion and cancellation race through TrySet, so only the first settles the task;
            // a cancelled token makes the await throw.
            animation.Completed += (_, __) => completion.TrySetResult(true);
            BeginAnimation(ProgressProperty, animation);
            using (token.Register(() => completion.TrySetCanceled())) await completion.Task;
        }
    }

    // Découpe un passage en énoncés selon la ponctuation et les titres, avec la pause à marquer
    // après chacun ; les nombres décimaux, initiales et abréviations restent liés.
    internal static class PdfSpeechPacing
    {
        internal const int HeadingPause = 750;
        /// <summary>
        /// Matches, after optional leading spaces, up to three digits followed by '.' or ')' and
        /// then a letter, or two digits, a slash and a letter.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NumberedHeading = new System.Text.RegularExpressions.Regex(@"^\s*(?:\d{1,3}[.)]\s*\p{L}|\d{2}\s*/\s*\p{L})");
        private static readonly System.Text.RegularExpressions.Regex SectionNumber = new System.Text.RegularExpressions.Regex(@"^\d{2}\s*/\s*\p{L}");
        // Mid-sentence abbreviations: without this, "M. X" or english "Mr" gets split.
        private static readonly System.Collections.Generic.HashSet<string> Abbreviations = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "M", "Mme", "Mlle", "Dr", "Dre", "Pr", "St", "Ste", "p", "ex", "cf", "env", "av", "apr", "vol", "fig", "n", "no", "Mr", "Mrs", "Ms", "vs" };
        internal static bool IsNumberedHeading(string text)
        {
            // Texts longer than 100 characters are never treated as headings.
            return text.Length <= 100 && NumberedHeading.IsMatch(text);
        }

        internal sealed class Part
        {
            internal readonly int Offset;
            internal readonly string Text;
            internal readonly int PauseAfter;
            private readonly bool splitNumber;
            internal Part(int offset, string text, int pause, bool splitNumber)
            {
                Offset = offset; Text = text; PauseAfter = pause; this.splitNumber = splitNumber;
            }
            internal int SourceOffset(int spokenOffset)
            {
                // When the number was split, one space was inserted at index 1, so spoken offsets
                // after it shift back by one; "01/Le" is spoken as "0 1.Le", and spoken offset 3
                // maps to source offset 2.
                return Offset + (splitNumber && spokenOffset > 1 ? spokenOffset - 1 : spokenOffset);
            }
        }

        private static void MergePause(System.Collections.Generic.IDictionary<int, int> stops, int end, int pause)
        {
            int existing;
            // When two rules end at the same offset, the longer pause wins.
            stops[end] = stops.TryGetValue(end, out existing) ? Math.Max(existing, pause) : pause;
        }

        private static bool IsPartOfWordOrNumber(PdfReadingText.Section section, int i)
        {
            string s = section.Text;
            // A mark between two digits, as in "3,5" or "2.5", never ends a part.
            if (i > 0 && i + 1 < s.Length && char.IsDigit(s[i - 1]) && char.IsDigit(s[i + 1])) return true;
            if (s[i] != '.') return false;
            // Walk the letters before the '.', no matter how many there are.
            int start = i;
            while (start > 0 && char.IsLetterOrDigit(s[start - 1])) start--;
            string prefix = s.Substring(start, i - start);
            // An abbreviation at the very end of the text still counts as a stop.
            if (i + 1 < s.Length && Abbreviations.Contains(prefix)) return true;
            if (prefix.Length == 1 && char.IsUpper(prefix[0]) && i + 1 < s.Length) return true; // initial: "E. Dupont"
            // Numbered headings ("01. Le trône"): only at the start of a section or a line, so a
            // sentence ending in a two/three-digit number keeps its pause.
            if (prefix.Length == 0 || prefix.Length > 3 || !prefix.All(char.IsDigit)) return false;
            if (section.HeadingStarts.Contains(start)) return true;
            int p = start; while (p > 0 && s[p - 1] != '\n' && char.IsWhiteSpace(s[p - 1])) p--;
            // True when only whitespace other than newlines separates the number from the text
            // start or a newline.
            return p == 0 || s[p - 1] == '\n';
        }

        private static bool IsClosingMark(char value)
        {
            return value == '"' || value == '»' || value == '”' || value == ')' || value == ']' || value == '’';
        }

        private static int PunctuationPause(char value)
        {
            switch (value)
            {
                case '.': case '…': case '?': case '!': return 560;
                case ',': return 220;
                case ';': case ':': return 380;
                default: return 0;
            }
        }

        internal static System.Collections.Generic.IEnumerable<Part> Split(PdfReadingText.Section section, int start)
        {
            string text = section.Text;
            var stops = new System.Collections.Generic.SortedDictionary<int, int>();
            // Heading ends at or before start are dropped, because parts begin at start.
            foreach (int end in section.HeadingEnds) if (end > start && end <= text.Length) stops[end] = HeadingPause;
            // When there are no explicit heading ends, a short text shaped like a numbered heading
            // gets the heading pause at its end.
            if (section.HeadingEnds.Count == 0 && IsNumberedHeading(text)) stops[text.Length] = HeadingPause;
            // For "Oui, 3,5 kg. Fin" from 0, the stops are 4 (220) and 12 (560), plus the end with
            // PauseAfter, giving parts "Oui,", "3,5 kg." and "Fin" at offsets 0, 5 and 13.
            for (int i = start; i < text.Length; i++)
            {
                int pause = PunctuationPause(text[i]);
                if (pause == 0) continue;
                int pauseEnd = i + 1;
                while (pauseEnd < text.Length && PunctuationPause(text[pauseEnd]) != 0) pause = Math.Max(pause, PunctuationPause(text[pauseEnd++]));
                if (pauseEnd == i + 1 && IsPartOfWordOrNumber(section, i)) continue;
                while (pauseEnd < text.Length && IsClosingMark(text[pauseEnd])) pauseEnd++;
                // Punctuation followed by a non-space, as in "a.b", sets no stop; either way
                // scanning resumes after the run.
                if (pauseEnd < text.Length && !char.IsWhiteSpace(text[pauseEnd])) i = pauseEnd - 1;
                else { MergePause(stops, pauseEnd, pause); i = pauseEnd - 1; }
            }
            // The section's own pause merges at the end, so a final period keeps whichever pause
            // is longer.
            MergePause(stops, text.Length, section.PauseAfter);
            int cursor = start;
            foreach (var stop in stops)
            {
                int end = stop.Key;
                while (cursor < end && char.IsWhiteSpace(text[cursor])) cursor++;
                if (cursor >= end) continue;
                string spoken = text.Substring(cursor, end - cursor);
                // cursor is not advanced, so a piece made only of punctuation joins the next part
                // instead of being emitted alone.
                if (!spoken.Any(char.IsLetterOrDigit)) continue;
                // Only a section number at the very start of the section is split.
                bool splitNumber = cursor == 0 && SectionNumber.IsMatch(spoken);
                // The slash becomes a dot and a space follows the first digit, so the length grows
                // by exactly one, which SourceOffset undoes.
                if (splitNumber) { int slash = spoken.IndexOf('/'); spoken = spoken.Remove(slash, 1).Insert(slash, ".").Insert(1, " "); }
                yield return new Part(cursor, spoken, stop.Value, splitNumber);
                cursor = end;
            }
        }
    }

    // Voix installée proposée au lecteur de PDF, issue de SAPI ou du moteur vocal de Windows.
    internal sealed class PdfReadingVoice
    {
        /// <summary>
        /// List controls that call ToString display Label.
        /// </summary>
        public override string ToString() { return Label; }
        internal readonly string Name;
        internal readonly string Language;
        internal readonly Windows.Media.SpeechSynthesis.VoiceInformation WindowsVoice;
        internal string PreferenceId
        {
            // SAPI voices are identified by name and language and Windows voices by their Id; the
            // prefix keeps the two kinds apart.
            get { return WindowsVoice == null ? "sapi:" + Name + "|" + Language : "winrt:" + WindowsVoice.Id; }
        }
        public string Label { get; private set; }

        internal PdfReadingVoice(System.Speech.Synthesis.VoiceInfo voice)
        {
            Name = voice.Name; Language = voice.Culture.Name; Label = voice.Name + " · " + Language;
        }

        internal PdfReadingVoice(Windows.Media.SpeechSynthesis.VoiceInformation voice)
        {
            WindowsVoice = voice; Name = voice.DisplayName; Language = voice.Language; Label = Name + " · " + Language;
        }
    }
}
