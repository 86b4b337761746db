/*
 * Builds and drives the gallery-tour part of the slideshow view: the camera-distance controls,
 * generic labelled sliders, per-folder stop settings, and the route the camera follows. Control
 * values are read by CreateGalleryRoute into a GalleryRoute. UpdateGalleryRoute swaps in a new
 * route while keeping the camera at the matching time or artwork. MoveGallery clamps a time onto
 * the current route, positions the camera and updates the caption. Most route work is skipped
 * unless galleryActive is set. LeaveGallery clears it and drops the route, so MoveGallery must not
 * be called between leaving and starting again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Threading;

namespace ExplorateurPlus
{
public sealed partial class SlideshowView : Grid, IDisposable
{
    /// <summary>
    /// The slider holds the stored distance (.65–4.5 m, snapped to .01) and the text box mirrors it
    /// for typing. Moving the slider rewrites the text and rebuilds the route without restarting
    /// it. Typed text only takes effect when committed on focus loss or Enter.
    /// </summary>
    void ConfigureGalleryDistance(Panel row, double distance)
    {
        string label = BackupUi.T("Recul de visite", "Viewing distance");
        galleryDistance = HelpTips.Tip(new Slider
        {
            Minimum = .65, Maximum = 4.5, Width = 85, SmallChange = .01, LargeChange = .1,
            TickFrequency = .01, IsSnapToTickEnabled = true,
            Margin = new Thickness(5, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
        }, "Règle la distance de la caméra en mètres. Flèche haut augmente le recul de 1 cm, flèche bas le diminue.", "Sets the camera distance in metres. Up adds 1 cm, and Down subtracts 1 cm.");
        galleryDistanceBox = HelpTips.Tip(new TextBox
        {
            Width = 56,
            Margin = new Thickness(5, 0, 3, 0),
            Padding = new Thickness(4, 2, 4, 2),
            VerticalAlignment = VerticalAlignment.Center
        }, "Règle la distance de la caméra en mètres. Flèche haut augmente le recul de 1 cm, flèche bas le diminue.", "Sets the camera distance in metres. Up adds 1 cm, and Down subtracts 1 cm.");
        AutomationProperties.SetName(galleryDistance, label);
        AutomationProperties.SetName(galleryDistanceBox, label + " (m)");
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(CameraTimelineLink(label, GalleryCameraSetting.Distance));
        panel.Children.Add(galleryDistanceBox);
        panel.Children.Add(new TextBlock { Text = "m", VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(galleryDistance);
        row.Children.Add(panel);
        // SetGalleryDistance also raises this event, so typed and stepped values reach the route
        // through the same path. UpdateGalleryRoute returns at once while the gallery is inactive.
        galleryDistance.ValueChanged += delegate { ShowGalleryDistance(); UpdateGalleryRoute(false); };
        galleryDistanceBox.LostKeyboardFocus += delegate { CommitGalleryDistance(); };
        galleryDistanceBox.KeyDown += delegate(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;
            CommitGalleryDistance();
            // Marks Enter as consumed once the typed distance is committed, so the key goes no
            // further.
            e.Handled = true;
        };
        // Going through SetGalleryDistance brings an out-of-range starting distance inside the
        // slider bounds and fills the text box.
        SetGalleryDistance(distance);
    }
    void ShowGalleryDistance()
    {
        // Two decimals in the current culture, so 2.4 shows as "2.40", or "2,40" under a
        // comma-decimal culture.
        galleryDistanceBox.Text = galleryDistance.Value.ToString("0.00", CultureInfo.CurrentCulture);
    }
    void SetGalleryDistance(double distance)
    {
        // The slider's own Minimum and Maximum are passed as bounds, so the stored value stays
        // within .65–4.5.
        galleryDistance.Value = Clamp(distance, galleryDistance.Minimum, galleryDistance.Maximum, 2.4, 2);
        ShowGalleryDistance();
    }
    void CommitGalleryDistance()
    {
        double value;
        // Commas become dots and parsing is invariant, so "2,5" and "2.5" both give 2.5.
        // Unparseable text is replaced by the slider's current value instead of being kept.
        if (double.TryParse(galleryDistanceBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            SetGalleryDistance(value);
        else
            ShowGalleryDistance();
    }
    /// <summary>
    /// Steps the distance by 1 cm and reports whether it acted; it does nothing while the gallery
    /// is disabled. Text still being typed is committed first. For example, typing 3 then pressing
    /// Up gives 3.01, not the old value plus .01.
    /// </summary>
    internal bool AdjustGalleryDistance(bool increase)
    {
        if (!GalleryEnabled)
            return false;
        if (GalleryDistanceInputHasFocus)
            CommitGalleryDistance();
        SetGalleryDistance(galleryDistance.Value + (increase ? .01 : -.01));
        return true;
    }
    /// <summary>
    /// Each call appends a fresh wrap row to galleryPresentation, so rows appear in call order.
    /// </summary>
    WrapPanel SurfaceRow()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        galleryPresentation.Children.Add(row);
        return row;
    }
    static void AddSurfaceButton(Panel row, Button button, double width)
    {
        button.Width = width;
        button.Margin = new Thickness(0, 0, 8, 4);
        row.Children.Add(button);
    }
    /// <summary>
    /// Builds any labelled slider, not only distances. Metre sliders move freely, while every other
    /// unit snaps to step, and LargeChange is five steps. The returned slider keeps its own readout
    /// current.
    /// </summary>
    Slider AddGalleryDistance(Panel row, string label, double min, double max, double value,
        string tip, string englishTip, string unit = "m", double step = .05, string caption = null,
        GalleryCameraSetting? timelineSetting = null, bool alignEffects = false, string automaticLabel = null,
        bool suffixAfterValue = true)
    {
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, Width = 85,
            SmallChange = step, LargeChange = step * 5, TickFrequency = step,
            IsSnapToTickEnabled = unit != "m",
            Margin = new Thickness(5, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        slider = HelpTips.Tip(slider, tip, englishTip);
        AutomationProperties.SetName(slider, label);
        var valueText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var readout = new Run();
        valueText.Inlines.Add(readout);
        // When a timeline link is shown it already carries the label, so the readout omits it.
        // automaticLabel replaces values below half a step; with step .05, anything under .025
        // reads as automaticLabel. The unit follows the value unless suffixAfterValue is off.
        Action update = () => readout.Text = (timelineSetting == null ? caption ?? label : "")
            + " · "
            + (automaticLabel != null && slider.Value < step / 2 ? automaticLabel : unit.Length == 0 ? slider.Value.ToString("0.##")
                : suffixAfterValue ? slider.Value.ToString("0.##") + " " + unit : unit + " " + slider.Value.ToString("0.##"));
        slider.ValueChanged += delegate { update(); };
        update();
        var combined = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (alignEffects)
            combined.Margin = new Thickness(0, 0, 0, 4);
        // Percentage rows get a minimum width of 177.
        if (unit == "%")
            combined.MinWidth = 177;
        if (timelineSetting != null)
            combined.Children.Add(CameraTimelineLink(label, timelineSetting.Value));
        combined.Children.Add(valueText);
        combined.Children.Add(slider);
        row.Children.Add(combined);
        return slider;
    }
    /// <summary>
    /// surfaceRefresh is stopped even when the gallery is inactive. Otherwise the surfaces are
    /// restyled from the current appearance and materials, and the camera is placed again at
    /// galleryTime.
    /// </summary>
    void RefreshGalleryWalls()
    {
        surfaceRefresh.Stop();
        if (!galleryActive)
            return;
        gallery.StyleSurfaces(CaptureGalleryAppearance(),
            MaterialFor(MaterialSurface.Wall).Texture,
            MaterialFor(MaterialSurface.Ceiling).Texture,
            MaterialFor(MaterialSurface.Floor).Texture,
            null);
        RefreshCameraTimeline();
        MoveGalleryCamera(galleryTime, false);
    }
    /// <summary>
    /// Dim ambient and spot flicker stay available in Backrooms mode, or when their own lighting
    /// option is checked. Advanced spots need spots on, and Backrooms wall flicker needs both. The
    /// general lighting control is disabled while dim lighting is checked.
    /// </summary>
    void UpdateGalleryLightingAvailability()
    {
        bool ambient = galleryDimLighting.IsChecked == true;
        bool spot = galleryArtworkSpots.IsChecked == true;
        galleryDimAmbient.IsEnabled = BackroomsEnabled || ambient;
        gallerySpotFlicker.IsEnabled = BackroomsEnabled || spot;
        galleryAdvancedSpots.IsEnabled = spot;
        backroomsWallSpotFlicker.IsEnabled = BackroomsEnabled && spot;
        galleryLighting.IsEnabled = !ambient;
    }

    int ActiveGalleryImageScale => BackroomsEnabled
        ? currentBackrooms.ImageScale
        : standardGalleryImageScale;
    void SyncGalleryImageScale()
    {
        // Item index is scale minus 50, so scale 50 selects the first item and 100 selects index
        // 50.
        galleryImageScale.SelectedIndex = ActiveGalleryImageScale - 50;
    }

    /// <summary>
    /// The map is cleared first, so folders missing from the appearance fall back to the 100 %
    /// default. A missing global value becomes 100, and all values are clamped to 0–100. Null
    /// entries and blank folders are skipped, and a repeated folder keeps its last value.
    /// </summary>
    void LoadFolderStops(SlideshowGalleryAppearance appearance)
    {
        globalFolderStopPercent = Math.Max(0, Math.Min(100, appearance.GlobalFolderStopPercent ?? 100));
        folderStopPercent.Clear();
        if (appearance.FolderStops == null)
            return;
        foreach (GalleryFolderStop stop in appearance.FolderStops)
            if (stop != null && !string.IsNullOrWhiteSpace(stop.Folder))
                folderStopPercent[stop.Folder] = Math.Max(0, Math.Min(100, stop.Percent));
    }

    void EditFolderStops()
    {
        // The trailing separator makes prefix stripping yield clean relative names. For example,
        // launch folder C:\Pics with group C:\Pics\Trips shows as "Trips".
        string root = string.IsNullOrEmpty(slideshowLaunchFolder) ? null :
            Path.GetFullPath(slideshowLaunchFolder).TrimEnd(Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Images are grouped by directory case-insensitively, and groups without a directory are
        // dropped.
        IGrouping<string, string>[] groups = paths.GroupBy(Path.GetDirectoryName,
            StringComparer.OrdinalIgnoreCase)
            .Where(group => !string.IsNullOrEmpty(group.Key))
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (groups.Length == 0)
        {
            MessageBox.Show(Window.GetWindow(this), BackupUi.T("Aucun dossier d’images à régler.",
                "No image folders to configure."));
            return;
        }
        Window dialog = Ui.Dialog(Window.GetWindow(this), BackupUi.T("Arrêts par dossier",
            "Stops by folder"), 600);
        var content = new StackPanel { Margin = new Thickness(18) };
        content.Children.Add(BackupUi.Label(BackupUi.T(
            "Part des images devant lesquelles la caméra s’arrête (0–100 %).",
            "Share of images at which the camera stops (0–100%).")));
        var rows = new StackPanel();
        var fields = new Dictionary<string, TextBox>();
        // A local copy, so a new global percentage is only saved if Apply succeeds; Cancel
        // discards it.
        int appliedGlobal = globalFolderStopPercent;
        var error = new TextBlock { Text = BackupUi.T("Saisissez un nombre entier de 0 à 100.", "Enter a whole number from 0 to 100."),
            Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };
        if (groups.Length > 1)
        {
            string globalLabel = BackupUi.T("Pourcentage global (%)", "Overall percentage (%)");
            var globalRow = new WrapPanel { Margin = new Thickness(0, 9, 0, 8) };
            globalRow.Children.Add(new TextBlock { Text = globalLabel, VerticalAlignment = VerticalAlignment.Center });
            var globalField = new TextBox
            {
                Width = 60,
                MaxLength = 3,
                Margin = new Thickness(9, 0, 9, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Text = appliedGlobal.ToString(CultureInfo.CurrentCulture)
            };
            AutomationProperties.SetName(globalField, globalLabel);
            globalRow.Children.Add(globalField);
            // Only copies a valid global value into every folder field. Nothing is stored until
            // Apply.
            Action applyAll = () =>
            {
                int percent;
                if (!TryReadFolderStopPercent(globalField, out percent))
                {
                    error.Visibility = Visibility.Visible;
                    return;
                }
                appliedGlobal = percent;
                string text = percent.ToString(CultureInfo.CurrentCulture);
                foreach (TextBox field in fields.Values)
                    field.Text = text;
                error.Visibility = Visibility.Collapsed;
            };
            globalField.TextChanged += delegate { error.Visibility = Visibility.Collapsed; };
            // Handled in the preview phase so Enter applies the global value instead of reaching
            // the default Apply button.
            globalField.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Return)
                    return;
                e.Handled = true;
                applyAll();
            };
            globalRow.Children.Add(BackupUi.Button(BackupUi.T("Appliquer à tous les dossiers",
                "Apply to all folders"), applyAll, false));
            content.Children.Add(globalRow);
        }
        content.Children.Add(error);
        foreach (IGrouping<string, string> group in groups)
        {
            int percent;
            // Folders with no stored stop show 100.
            if (!folderStopPercent.TryGetValue(group.Key, out percent))
                percent = 100;
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var field = new TextBox { Width = 60, MaxLength = 3,
                Text = percent.ToString(CultureInfo.CurrentCulture) };
            // With a single folder only its name is shown. Otherwise the launch-folder prefix is
            // stripped when present, and the full path is shown if not.
            string folderName = groups.Length == 1 ? new DirectoryInfo(group.Key).Name
                : root != null && group.Key.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? group.Key.Substring(root.Length) : group.Key;
            AutomationProperties.SetName(field, folderName + " (%)");
            DockPanel.SetDock(field, Dock.Right);
            row.Children.Add(field);
            row.Children.Add(new TextBlock { Text = folderName + " · " + group.Count() + " " +
                    BackupUi.T("image(s)", "image(s)"), TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, ToolTip = folderName });
            fields.Add(group.Key, field);
            rows.Children.Add(row);
        }
        content.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 370,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right };
        // Every field is validated before anything is written. The first bad field gets focus and
        // the error appears, leaving folderStopPercent untouched.
        Button apply = BackupUi.Button(BackupUi.T("Appliquer", "Apply"), delegate
        {
            var values = new Dictionary<string, int>();
            foreach (var item in fields)
            {
                int percent;
                if (!TryReadFolderStopPercent(item.Value, out percent))
                {
                    error.Visibility = Visibility.Visible;
                    return;
                }
                values.Add(item.Key, percent);
            }
            foreach (var item in values)
                folderStopPercent[item.Key] = item.Value;
            globalFolderStopPercent = appliedGlobal;
            dialog.DialogResult = true;
        }, false);
        apply.IsDefault = true;
        buttons.Children.Add(apply);
        Button cancel = BackupUi.Button(BackupUi.T("Annuler", "Cancel"),
            delegate { dialog.Close(); }, false);
        cancel.IsCancel = true;
        buttons.Children.Add(cancel);
        content.Children.Add(buttons);
        dialog.Content = content;
        if (dialog.ShowDialog() == true)
            UpdateGalleryRoute(false, true);
    }

    /// <summary>
    /// Parses with int.TryParse defaults, so surrounding spaces pass but decimals fail. On failure
    /// the field is focused and selected for correction.
    /// </summary>
    static bool TryReadFolderStopPercent(TextBox field, out int percent)
    {
        if (int.TryParse(field.Text, out percent) && percent >= 0 && percent <= 100)
            return true;
        field.Focus();
        field.SelectAll();
        return false;
    }

    /// <summary>
    /// Snapshots the current control values. The folderStopPercent dictionary is passed as is.
    /// </summary>
    GalleryRoute CreateGalleryRoute()
    {
        return new GalleryRoute(galleryLayout, GalleryGuided, Loop, GallerySpeed,
            galleryDistance.Value, GalleryBeat(GalleryBpm), galleryAutoFraming.IsChecked == true,
            GalleryStopSeconds, folderStopPercent);
    }
    /// <summary>
    /// Returns early while settings are being applied, the gallery is inactive or ending, or the
    /// view is disposed. The old route and time are kept so the new position can be derived. It is
    /// the current artwork with retainArtwork, zero with restart, and otherwise the old time mapped
    /// onto the new route.
    /// </summary>
    void UpdateGalleryRoute(bool restart = false, bool retainArtwork = false)
    {
        if (applyingGallery || !galleryActive || galleryEnding || disposed)
            return;
        GalleryRoute oldRoute = galleryRoute;
        double oldTime = galleryTime;
        galleryRoute = CreateGalleryRoute();
        RefreshCameraTimeline();
        if (retainArtwork)
            MoveGallery(galleryRoute.AtArtwork(position));
        else
            MoveGallery(restart ? 0 : galleryRoute.MapTime(oldRoute, oldTime));
        // The phase clock restarts for the new route but is stopped again when paused or while the
        // progress bar is dragged.
        phase.Restart();
        if (!playing || draggingProgress)
            phase.Stop();
        UpdateProgress();
    }
    /// <summary>
    /// These three entry points differ only in how they pick the start time from the new route. For
    /// example, SeekGallery(.5) on a 120 s route starts at 60 s.
    /// </summary>
    Task SeekGallery(double fraction)
    {
        return StartGalleryCore(route => fraction * route.Duration);
    }
    Task StartGalleryAtArtwork(int index)
    {
        return StartGalleryCore(route => route.AtArtwork(index));
    }
    Task StartGallery(double seconds)
    {
        return StartGalleryCore(route => seconds);
    }

    /// <summary>
    /// Pending preparation and opening state are reset even if the gallery is not active. Scene
    /// teardown only happens when it is.
    /// </summary>
    void LeaveGallery()
    {
        surfaceRefresh.Stop();
        ceilingHeightRefresh.Stop();
        galleryPreparation?.Cancel();
        galleryPreparation = null;
        openingGallery = null;
        galleryFadeRemaining = 0;
        galleryStartedFromOpening = false;
        if (!galleryActive)
            return;
        // Cleared before teardown so UpdateGalleryRoute ignores any calls made meanwhile.
        galleryActive = false;
        ((UIElement)gallery).Visibility = Visibility.Collapsed;
        galleryLoad?.Cancel();
        galleryLoad = null;
        gallery.Clear();
        galleryRoute = null;
        cameraTimeline = null;
    }
    void MoveGallery(double seconds, bool previewFraming = false)
    {
        // Clamped to the route, so -3 becomes 0 and anything past the end becomes Duration.
        galleryTime = Math.Max(0, Math.Min(galleryRoute.Duration, seconds));
        int index = MoveGalleryCamera(galleryTime, previewFraming);
        UpdateGalleryTimecode();
        // The caption is rewritten only when the artwork changes, or when something else has
        // replaced the gallery caption. The visit number is shown one-based.
        if (position != index || !caption.Text.StartsWith(BackupUi.T("Galerie", "Gallery"),
            StringComparison.Ordinal))
        {
            position = index;
            caption.Text = BackupUi.T("Galerie", "Gallery") + " · " + (galleryRoute.VisitNumber(position) + 1)
                + " / " + paths.Length;
            caption.ToolTip = null;
            UpdateControls();
        }
        GalleryLoadRun();
    }
    /// <summary>
    /// Joins the file title label, the shell Title and Subject properties and the comment label.
    /// Failed property reads count as empty, and empty values are skipped. Title and Subject are
    /// skipped when they repeat an earlier part; the comment is always added.
    /// </summary>
    internal Func<string, string> GalleryDimensionsTitle => path =>
    {
        var parts = new List<string> { fileTitleLabel.Read(path) };
        foreach (string property in new[] { "System.Title", "System.Subject" })
        {
            string value = "";
            try { value = NativeProperties.Single(path, property) ?? ""; }
            catch (Exception) { }
            if (value.Length > 0 && !parts.Contains(value))
                parts.Add(value);
        }
        parts.Add(commentLabel.Read(path));
        return string.Join(" ", parts);
    };
    string ReadGalleryComment(string path)
    {
        // Returns null when there is no gallery or it has no comment reader.
        return gallery == null || gallery.CommentProperty == null ? null : gallery.CommentProperty(path);
    }
    internal Tuple<string, string> ReadGalleryLabels(string path)
    {
        // With a plaque root set, labels come from SlideshowFiles.ArtworkLabels; otherwise from
        // the title and comment labels.
        return directoryPlaqueRoot != null ? SlideshowFiles.ArtworkLabels(path, directoryPlaqueRoot) :
            Tuple.Create(fileTitleLabel.Read(path), commentLabel.Read(path));
    }
}
}
