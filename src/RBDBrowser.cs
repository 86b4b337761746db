/*
 * Reads text aloud through one of two Windows speech engines and reports which characters are
 * being spoken, so that an overlay can mark the current word. Voices lists the enabled desktop
 * voices and may add one male French voice from the Windows Runtime engine. PdfVoicePlayback then
 * either drives the desktop synthesizer through its events or hands off to
 * PdfWindowsVoicePlayback, which synthesizes to memory, plays the audio and polls the play
 * position against word cues. PdfWordHighlight draws rounded highlights over a TextBox character
 * range or over rectangles from a callback. PingLine is an unrelated record that formats one ping
 * attempt as text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Speech.Synthesis;
using WinSpeech = Windows.Media.SpeechSynthesis;
using SpeechCue = Windows.Media.Core.SpeechCue;

namespace ExplorateurPlus
{
/// <summary>
/// Exactly one engine is set up per instance: windowsPlayback when the voice carries a
/// WindowsVoice, otherwise synthesizer, which stays null on the Windows Runtime path.
/// </summary>
internal sealed class PdfVoicePlayback : IDisposable
{
    private readonly SpeechSynthesizer synthesizer;
    private readonly PdfWindowsVoicePlayback? windowsPlayback;

    /// <summary>
    /// The desktop voices are always returned. At most one Windows Runtime voice is appended: it
    /// must be male, have a language starting with "fr-", and not share both name and language with
    /// a desktop voice. Sorting on the boolean puts fr-FR voices first, so FirstOrDefault prefers
    /// fr-FR.
    /// </summary>
    internal static PdfReadingVoice[] Voices()
    {
        using var synth = new SpeechSynthesizer();
        var desktop = synth.GetInstalledVoices()
            .Where(voice => voice.Enabled)
            .Select(voice => new PdfReadingVoice(voice.VoiceInfo))
            .ToArray();
        // Any exception while querying Windows Runtime voices falls back to the desktop list
        // alone.
        try
        {
            var modern = WinSpeech.SpeechSynthesizer.AllVoices
                .Where(voice => voice.Gender == WinSpeech.VoiceGender.Male &&
                                voice.Language.StartsWith("fr-", StringComparison.OrdinalIgnoreCase) &&
                                !desktop.Any(existing => string.Equals(existing.Name, voice.DisplayName, StringComparison.OrdinalIgnoreCase) &&
                                                         string.Equals(existing.Language, voice.Language, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(voice => string.Equals(voice.Language, "fr-FR", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            return modern is null ? desktop
                : desktop.Concat(new[] { new PdfReadingVoice(modern) }).ToArray();
        }
        catch (Exception)
        {
            return desktop;
        }
    }

    /// <summary>
    /// A null voice keeps the desktop synthesizer's default voice. If selecting the voice or the
    /// audio device throws, the synthesizer is disposed before the exception propagates.
    /// </summary>
    internal PdfVoicePlayback(PdfReadingVoice voice)
    {
        if (voice is not null && voice.WindowsVoice is not null)
        {
            windowsPlayback = new PdfWindowsVoicePlayback(voice.WindowsVoice);
            return;
        }

        synthesizer = new SpeechSynthesizer();
        try
        {
            if (voice is not null) synthesizer.SelectVoice(voice.Name);
            synthesizer.Volume = 100;
            synthesizer.SetOutputToDefaultAudioDevice();
        }
        catch { synthesizer.Dispose(); throw; }
    }

    /// <summary>
    /// Turns the desktop synthesizer's event-based SpeakAsync into an awaitable task that
    /// completes, faults or cancels according to SpeakCompleted.
    /// </summary>
    internal async Task SpeakAsync(string text, Action<int, int> progress, CancellationToken token)
    {
        if (windowsPlayback is not null)
        {
            await windowsPlayback.SpeakAsync(text, progress, token);
            return;
        }
        token.ThrowIfCancellationRequested();
        // Continuations run asynchronously so the awaiting code does not resume inside the
        // synthesizer's event callback.
        var complete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<SpeakProgressEventArgs> onProgress = (sender, args) => progress(args.CharacterPosition, args.CharacterCount);
        EventHandler<SpeakCompletedEventArgs> onComplete = (sender, args) =>
        {
            if (args.Cancelled) complete.TrySetCanceled();
            else if (args.Error is { } error) complete.TrySetException(error);
            else complete.TrySetResult(true);
        };
        // Handlers are removed in finally, so repeated calls on one instance do not stack progress
        // or completion handlers.
        synthesizer.SpeakProgress += onProgress;
        synthesizer.SpeakCompleted += onComplete;
        try
        {
            synthesizer.SpeakAsync(text);
            // Cancellation only completes the task as canceled; the queued speech itself is
            // stopped in finally.
            using var stop = token.Register(() => complete.TrySetCanceled());
            await complete.Task;
        }
        finally
        {
            synthesizer.SpeakProgress -= onProgress;
            synthesizer.SpeakCompleted -= onComplete;
            if (token.IsCancellationRequested) synthesizer.SpeakAsyncCancelAll();
        }
    }

    public void Dispose()
    {
        if (windowsPlayback is not null) windowsPlayback.Dispose();
        else synthesizer.Dispose();
    }
}

/// <summary>
/// Synthesizes the whole text to an in-memory stream before playback, so progress comes from the
/// audio play position rather than from synthesizer events.
/// </summary>
internal sealed class PdfWindowsVoicePlayback : IDisposable
{
    private readonly WinSpeech.SpeechSynthesizer synthesizer;

    internal PdfWindowsVoicePlayback(WinSpeech.VoiceInformation voice)
    {
        synthesizer = new WinSpeech.SpeechSynthesizer();
        try
        {
            synthesizer.Voice = voice;
            // Without word-boundary metadata the stream has no word cues, so words would be empty
            // and no progress would be reported.
            synthesizer.Options.IncludeWordBoundaryMetadata = true;
        }
        catch { synthesizer.Dispose(); throw; }
    }

    internal async Task SpeakAsync(string text, Action<int, int> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var synthesis = await synthesizer.SynthesizeTextToStreamAsync(text).AsTask(token);
        try
        {
            // Word cues are sorted by start time so the playback loop can move one index forward
            // through them.
            var words = synthesis.TimedMetadataTracks.Where(track => track.Label == "SpeechWord").SelectMany(track => track.Cues)
                .OfType<SpeechCue>()
                .OrderBy(cue => cue.StartTime)
                .ToArray();
            using var audio = new MemoryStream();
            // The stream is rewound before reading so the copy starts at the beginning of the
            // audio.
            synthesis.Seek(0);
            var input = synthesis.AsStreamForRead();
            try
            {
                await input.CopyToAsync(audio, 81920, token);
            }
            finally { input?.Dispose(); }
            token.ThrowIfCancellationRequested();
            using var wave = new WindowsWavePlayback(audio.ToArray());
            var reported = 0;
            var content = TimeSpan.Zero;
            var contentWatch = Stopwatch.StartNew();
            // Polls every 25 ms until playback finishes. If the position has not moved forward for
            // more than 8 seconds, playback is treated as stalled and an exception is thrown.
            while (!wave.Finished)
            {
                token.ThrowIfCancellationRequested();
                var position = wave.Position;
                if (position > content) { content = position; contentWatch.Restart(); }
                else if (contentWatch.Elapsed > TimeSpan.FromSeconds(8)) throw new InvalidOperationException(BackupUi.T("La sortie audio Windows ne répond pas.", "The Windows audio output is not responding."));
                var advanced = reported;
                while (reported < words.Length && words[reported]!.StartTime <= position) reported++;
                if (reported > advanced)
                {
                    var current = words[reported - 1]!;
                    var start = current.StartPositionInInput.Value;
                    // The end position is treated as inclusive, hence the +1, and clamped to the
                    // text length. For a cue covering 10 to 14, this calls progress(10, 5).
                    var end = Math.Min(text.Length, current.EndPositionInInput.Value + 1);
                    if (start >= 0 && start < end) progress(start, end - start);
                }
                await Task.Delay(25, token);
            }
        }
        finally { synthesis?.Dispose(); }
    }

    public void Dispose() => synthesizer.Dispose();
}

/// <summary>
/// Overlay that is invisible to hit testing, so input passes through it. It redraws when the
/// TextBox scrolls so the highlight stays on the word.
/// </summary>
internal sealed class PdfWordHighlight : FrameworkElement
{
    private readonly Brush highlight;
    private readonly System.Windows.Controls.TextBox text;
    private int start, length;
    private Func<Rect[]>? imageBounds;

    internal PdfWordHighlight(System.Windows.Controls.TextBox text, System.Windows.Media.Color? color = null)
    {
        this.text = text;
        // The default colour has alpha 112 of 255, so text stays readable beneath it. The brush is
        // frozen because it is never changed.
        var value = new System.Windows.Media.SolidColorBrush(color ?? System.Windows.Media.Color.FromArgb(112, 255, 194, 17));
        value.Freeze();
        highlight = value;
        IsHitTestVisible = false;
        text.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler((_, _) => InvalidateVisual()));
    }

    /// <summary>
    /// Switches to text mode by clearing any image-bounds callback.
    /// </summary>
    internal void ShowWord(int offset, int count)
    {
        start = offset;
        length = count;
        imageBounds = null;
        InvalidateVisual();
    }

    internal void ShowImageWord(Func<Rect>? wordBounds)
        => ShowImageWords(wordBounds is null ? null : () => new[] { wordBounds() });

    /// <summary>
    /// Bounds are fetched from the callback on each render, so they follow layout changes. A null
    /// callback with length 0 draws nothing.
    /// </summary>
    internal void ShowImageWords(Func<Rect[]>? wordBounds)
    {
        length = 0;
        imageBounds = wordBounds;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        if (imageBounds is not null)
        {
            foreach (var bounds in imageBounds())
                if (!bounds.IsEmpty) drawing.DrawRoundedRectangle(highlight, null, bounds, 2, 2);
            return;
        }
        // Stops if there is nothing to show, the box is hidden, or the range no longer fits the
        // current text.
        if (length == 0 || !text.IsVisible || start < 0 || start + length > text.Text.Length) return;
        var scroller = text.Template?.FindName("PART_ContentHost", text) as System.Windows.Controls.ScrollViewer;
        // Uses the scroll viewer's viewport when it has a size, otherwise the control's size minus
        // the TextBox padding.
        var width = scroller is not null && scroller.ViewportWidth > 0 ? scroller.ViewportWidth : ActualWidth - text.Padding.Left - text.Padding.Right;
        var height = scroller is not null && scroller.ViewportHeight > 0 ? scroller.ViewportHeight : ActualHeight - text.Padding.Top - text.Padding.Bottom;
        if (width <= 0 || height <= 0) return;
        // Clipping to the viewport keeps highlights for scrolled-off lines from drawing outside
        // the visible text area.
        drawing.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(text.Padding.Left, text.Padding.Top, width, height)));
        // end is inclusive: start 5 with length 3 gives end 7.
        var end = start + length - 1;
        var firstLine = text.GetLineIndexFromCharacterIndex(start);
        var lastLine = text.GetLineIndexFromCharacterIndex(end);
        // One rectangle is drawn per line, so a word wrapped across lines gets a separate
        // highlight on each line.
        for (var line = Math.Max(0, firstLine); line <= lastLine; line++)
        {
            var lineStart = text.GetCharacterIndexFromLineIndex(line);
            var segmentStart = Math.Max(start, lineStart);
            var segmentEnd = Math.Min(end, lineStart + text.GetLineLength(line) - 1);
            if (segmentStart > segmentEnd) continue;
            var first = text.GetRectFromCharacterIndex(segmentStart);
            // The trailing edge of the last character gives the rectangle's right side, and the
            // width is kept to at least 2.
            var last = text.GetRectFromCharacterIndex(segmentEnd, true);
            if (first.IsEmpty || last.IsEmpty) continue;
            var bounds = new Rect(Math.Min(first.Left, last.Left), Math.Min(first.Top, last.Top),
                Math.Max(2, Math.Abs(last.Left - first.Left)), Math.Max(first.Height, last.Height));
            drawing.DrawRoundedRectangle(highlight, null, bounds, 2, 2);
        }
        // Pops the clip pushed above. The earlier returns happen before PushClip, so push and pop
        // stay balanced.
        drawing.Pop();
    }
}

public sealed class PingLine
{
    public int   Attempt;
    public string Address;
    public string Status;
    public long  Milliseconds;
    public bool  Success;
    /// <summary>
    /// Success shows the translated reply prefix, the address and the time, for example 2/4
    /// followed by that prefix, the address and 14 ms. Failure shows only Status after the attempt
    /// counter.
    /// </summary>
    public override string ToString() => Attempt + "/4  "
        + (Success ? L10n.T("Réponse de ") + Address + " · " + Milliseconds + " ms" : Status);
}
}
