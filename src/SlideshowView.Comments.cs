/*
 * Builds and runs the slideshow's file title and comment overlays, their option controls, and a
 * set of gallery settings read from the controls. ConfigureComments must run first: it creates
 * both metadata labels, puts their option controls in a panel, lays a frame of alignment rows over
 * the pictures, and wires label events to layout, typography and sequence rebuilds.
 * ArrangeMetadata puts each overlay into the row its label asks for, or both into the title's row
 * in single-line mode, and FitMetadataWidth then caps their widths to the frame.
 * ApplyMetadataOptions pushes stored options into the labels while the applyingMetadataOptions
 * flag holds back gallery restyling, then restyles once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ExplorateurPlus
{
  public sealed partial class SlideshowView : Grid, IDisposable
  {
    /// <summary>
    /// A null readTitle or readComment falls back to reading the shell property System.Title or
    /// System.Comment for the path through NativeProperties.Single.
    /// </summary>
    void ConfigureComments(Grid pictures, Panel controls,
      SlideshowCommentOptions comments, Func<string, string> readComment,
      SlideshowCommentOptions title, Func<string, string> readTitle, bool singleLine)
    {
      fileTitleLabel = new SlideshowMetadataLabel(
        BackupUi.T("Titre du fichier", "File title"), title, readTitle ??
          (path => NativeProperties.Single(path, "System.Title")));
      commentLabel = new SlideshowMetadataLabel(
        BackupUi.T("Commentaire", "Comment"), comments, readComment ??
          (path => NativeProperties.Single(path, "System.Comment")));
      CommentControls = new StackPanel();
      singleMetadataLine = HelpTips.Tip(new CheckBox
      {
        Content = BackupUi.T("Ligne unique", "Single line"),
        IsChecked = singleLine, Margin = new Thickness(0, 5, 0, 2)
      }, "Place le titre et le commentaire côte à côte, à la position choisie pour le titre.",
        "Places the title and comment side by side at the title’s selected position.", 420);
      // Both checking and unchecking re-run ArrangeMetadata, so the overlays move between shared
      // and separate rows at once.
      singleMetadataLine.Checked += (s, e) => ArrangeMetadata();
      singleMetadataLine.Unchecked += (s, e) => ArrangeMetadata();
      // Side-by-side only at the vision scope’s width; any narrower
      // gallery keeps the stacked order. The layout pass follows the
      // panel’s real width.
      metadataOptions = new UniformGrid { Columns = 1 };
      metadataOptions.Children.Add(fileTitleLabel.Controls);
      metadataOptions.Children.Add(commentLabel.Controls);
      CommentControls.Children.Add(metadataOptions);
      CommentControls.Children.Add(singleMetadataLine);
      // The column count is re-evaluated on every resize of the options panel, because
      // FitMetadataOptions depends on its actual width.
      CommentControls.SizeChanged +=
        (s, e) => FitMetadataOptions();
      controls.Children.Add(CommentControls);
      // With hit testing off, mouse input passes through the overlay frame to the pictures beneath
      // it.
      var frame = metadataFrame = new Grid { IsHitTestVisible = false,
        Margin = new Thickness(16, 8, 16, 8) };
      pictures.Children.Add(frame);
      // When a directory plaque exists, RefreshComment sends the current path to it alone and
      // leaves the two labels untouched.
      if (directoryPlaqueRoot != null)
      {
        directoryPlaque = new SlideshowDirectoryPlaque(directoryPlaqueRoot);
        pictures.Children.Add(directoryPlaque);
      }
      var verticalPositions = new[]
      {
        VerticalAlignment.Top, VerticalAlignment.Center, VerticalAlignment.Bottom
      };
      // Slot 0 aligns to the top, 1 to the centre and 2 to the bottom, each in its own grid row,
      // so a label's Position indexes straight into metadataPositions.
      for (var index = 0; index < metadataPositions.Length; index++)
      {
        frame.RowDefinitions.Add(new RowDefinition());
        var metadataPosition = new StackPanel
        {
          VerticalAlignment = verticalPositions[index],
          HorizontalAlignment = HorizontalAlignment.Center
        };
        metadataPositions[index] = metadataPosition;
        Grid.SetRow(metadataPosition, index);
        frame.Children.Add(metadataPosition);
      }
      frame.SizeChanged += (s, e) =>
      {
        foreach (var label in new[] { fileTitleLabel, commentLabel })
          label.Overlay.MaxHeight = Math.Max(0, e.NewSize.Height / 6 - 4);
        FitMetadataWidth();
      };
      foreach (var label in new[] { fileTitleLabel, commentLabel })
      {
        label.LayoutChanged += ArrangeMetadata;
        label.Overlay.IsVisibleChanged += (s, e) => FitMetadataWidth();
        // Turning a label on or off both refreshes the shown text and restyles the gallery
        // plaques.
        label.EnabledChanged += () =>
        {
          RefreshComment();
          RefreshGalleryTypography();
        };
        label.TypographyChanged += RefreshGalleryTypography;
        // A change to a label's exclusions rebuilds the slide sequence.
        label.ExclusionsChanged += async () => await RebuildSequence(false);
      }
      UpdateMetadataTypography();
      ArrangeMetadata();
    }
    /// <summary>Routes gallery subtitles through the same metadata
    /// appearance.</summary>
    void UpdateMetadataTypography()
    {
      // Returns early when called before ConfigureComments has created the labels.
      if (fileTitleLabel == null || commentLabel == null) return;
      // The single-line choice is hidden whenever the gallery is on.
      singleMetadataLine.Visibility = GalleryEnabled
        ? Visibility.Collapsed : Visibility.Visible;
      FitMetadataOptions();
      fileTitleLabel.EnableGalleryTypography(GalleryEnabled);
      commentLabel.EnableGalleryTypography(GalleryEnabled);
    }
    /// <summary>Side by side only in the gallery at the vision scope’s
    /// width; narrower widths keep the rows.</summary>
    void FitMetadataOptions()
    {
      // With the gallery on, a 1000-pixel panel gives two columns and a 900-pixel one gives one;
      // with the gallery off it is always one.
      metadataOptions.Columns = GalleryEnabled &&
        CommentControls.ActualWidth >= 940 ? 2 : 1;
    }
    void RefreshGalleryTypography()
    {
      // Skipped while ApplyMetadataOptions runs, so applying both labels restyles the plaques once
      // afterwards instead of on each label event.
      if (galleryActive && !applyingMetadataOptions)
        gallery.StylePlaques(GalleryPlaqueOptions(true),
          GalleryPlaqueOptions(false));
    }
    void ArrangeMetadata()
    {
      var singleLine = MetadataSingleLine;
      foreach (var position in metadataPositions)
      {
        // Every slot is emptied before the overlays are added back, so an overlay is never left in
        // two slots.
        position.Children.Clear();
        position.Orientation = singleLine
          ? Orientation.Horizontal : Orientation.Vertical;
      }
      fileTitleLabel.UseSingleLine(singleLine);
      commentLabel.UseSingleLine(singleLine);
      var row = fileTitleLabel.Position;
      metadataPositions[row].Children.Add(fileTitleLabel.Overlay);
      // In single-line mode the comment follows the title in the title's row and its own Position
      // is ignored.
      metadataPositions[singleLine ? row : commentLabel.Position]
        .Children.Add(commentLabel.Overlay);
      // The 5-pixel right margin on the title and left margin on the comment leave a 10-pixel gap
      // between them side by side; stacked, both have no side margins.
      fileTitleLabel.Overlay.Margin =
        new Thickness(0, 2, singleLine ? 5 : 0, 2);
      commentLabel.Overlay.Margin =
        new Thickness(singleLine ? 5 : 0, 2, 0, 2);
      FitMetadataWidth();
    }
    /// <summary>Keeps two side-by-side plaques inside the frame; the
    /// stacked layout keeps 90 per cent lanes.</summary>
    void FitMetadataWidth()
    {
      // Width is split only when both overlays are visible; if one is hidden, the other keeps the
      // full 90 per cent lane.
      var sideBySide = MetadataSingleLine
        && fileTitleLabel.Overlay.Visibility == Visibility.Visible
        && commentLabel.Overlay.Visibility == Visibility.Visible;
      // A 1000-pixel frame gives each overlay 440 pixels side by side, or 900 stacked.
      var width = metadataFrame.ActualWidth * (sideBySide ? .44 : .9);
      fileTitleLabel.Overlay.MaxWidth = commentLabel.Overlay.MaxWidth = width;
    }
    internal void ApplyMetadataOptions(
      SlideshowCommentOptions comments, SlideshowCommentOptions title,
      bool singleLine)
    {
      // The exclusions are taken before applying so they can be compared with the new ones
      // afterwards.
      var previousComments = CommentOptions.Exclusions;
      var previousTitle = FileTitleOptions.Exclusions;
      // The finally block clears the flag even if applying throws, otherwise gallery restyling
      // would stay blocked.
      applyingMetadataOptions = true;
      try
      {
        fileTitleLabel.Apply(title);
        commentLabel.Apply(comments);
        singleMetadataLine.IsChecked = singleLine;
      }
      finally { applyingMetadataOptions = false; }
      RefreshGalleryTypography();
      // Before the first run, or when no exclusions changed, only the shown text is refreshed
      // instead of rebuilding the sequence.
      if (!firstRun && (previousComments != CommentOptions.Exclusions
        || previousTitle != FileTitleOptions.Exclusions))
        RebuildSequence(false);
      else RefreshComment();
    }
    void ClearComment()
    {
      fileTitleLabel.Hide();
      commentLabel.Hide();
      directoryPlaque?.ShowArtwork(null);
    }

    void RefreshComment()
    {
      // The overlays get a null path while disposed, moving, in the active gallery or with a card
      // shown.
      var path = disposed || moving || galleryActive || activeCard != null
        ? null : CurrentPath;
      if (directoryPlaque != null) directoryPlaque.ShowArtwork(path);
      else
      {
        fileTitleLabel.Show(path);
        commentLabel.Show(path);
      }
    }
    internal BackroomsModel[] BackroomsLibrary { get; set; }
    internal event Action<BackroomsModel[]> BackroomsLibraryChanged
    {
      add { backroomsLibraryChanged += value; }
      remove { backroomsLibraryChanged -= value; }
    }
    /// <summary>
    /// Mode index 3 is the backrooms entry; see GalleryModeIndex for the full ordering.
    /// </summary>
    bool BackroomsEnabled { get { return galleryMode.SelectedIndex == 3; } }
    /// <summary>Recovers the stored gallery scope from its mode ordering,
    /// where backrooms is appended after the ordinary or circular forms.</summary>
    static int GalleryModeIndex(bool enabled, SlideshowGalleryAppearance appearance)
    {
      // Disabled gives 0, plain 1, circular 2 and backrooms 3; backrooms takes precedence over
      // circular.
      if (!enabled) return 0;
      return appearance.UseBackrooms ? 3 : appearance.Circular ? 2 : 1;
    }
    SurfaceMaterial MaterialFor(MaterialSurface surface)
    {
      // The enum value, cast to int, is the index into surfaceMaterials.
      return surfaceMaterials[(int)surface];
    }
    bool CamcorderEnabled
    {
      // The camera work belongs to the backrooms vision and is offered
      // only there.
      get
      {
        return BackroomsEnabled && backroomsCamcorder != null
          && backroomsCamcorder.IsChecked == true;
      }
    }
    /// <summary>
    /// Each stop entry adds half a second: index 3 gives 1.5 seconds, and no selection (-1) gives
    /// 0.
    /// </summary>
    double GalleryStopSeconds { get { return Math.Max(0, galleryManualStop.SelectedIndex) / 2.0; } }
    internal bool GalleryEnabled { get { return galleryMode.SelectedIndex > 0; } }
    internal double GallerySpeed { get { return gallerySpeed.Value; } }
    internal bool GalleryGuided { get { return galleryGuided.IsChecked == true; } }
    internal IDictionary<string, int> FolderStopPercent
    {
      get
      {
        // Callers get a case-insensitive copy, so changes to it never reach folderStopPercent.
        return new Dictionary<string, int>(folderStopPercent,
          StringComparer.OrdinalIgnoreCase);
      }
    }
    internal double GalleryPause { get { return galleryPause; } }
    internal double GalleryBpm
    {
      get
      {
        double value;
        // Commas become dots before an invariant parse, so "97,5" reads as 97.5; text that does
        // not parse gives 0.
        return double.TryParse(galleryBpmBox.Text.Replace(',', '.'),
          System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out value)
          ? Clamp(value, 0, 400, 0, 1) : 0;
      }
      set
      {
        // Written in the current culture with at most one decimal, so 98 shows as "98" and 97.5
        // may show as "97,5", which the getter reads back.
        galleryBpmBox.Text = Clamp(value, 0, 400, 0, 1)
          .ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
      }
    }
    internal bool GalleryHasFocus
    {
      get
      {
        // True when keyboard focus is inside any of the listed gallery controls.
        return galleryMode.IsKeyboardFocusWithin
          || backroomsButton.IsKeyboardFocusWithin
          || gallerySpeed.IsKeyboardFocusWithin
          || galleryGuided.IsKeyboardFocusWithin
          || galleryAutoFraming.IsKeyboardFocusWithin
          || galleryManualStop.IsKeyboardFocusWithin
          || galleryBpmBox.IsKeyboardFocusWithin
          || galleryDistance.IsKeyboardFocusWithin
          || galleryPanBox.IsKeyboardFocusWithin
          || galleryTiltBox.IsKeyboardFocusWithin
          || galleryDollyBox.IsKeyboardFocusWithin
          || galleryTruckBox.IsKeyboardFocusWithin
          || galleryPedestalBox.IsKeyboardFocusWithin
          || galleryGap.IsKeyboardFocusWithin
          || galleryLighting.IsKeyboardFocusWithin
          || galleryDimLighting.IsKeyboardFocusWithin
          || galleryArtworkSpots.IsKeyboardFocusWithin
          || galleryAdvancedSpots.IsKeyboardFocusWithin
          || galleryRelief.IsKeyboardFocusWithin
          || galleryReliefDepth.IsKeyboardFocusWithin
          || gallerySpotFlicker.IsKeyboardFocusWithin
          || backroomsWallSpotFlicker.IsKeyboardFocusWithin
          || galleryDimAmbient.IsKeyboardFocusWithin
          || galleryOpticsControls.IsKeyboardFocusWithin
          || galleryPresentation.IsKeyboardFocusWithin;
      }
    }
    internal bool GalleryDistanceInputHasFocus
    {
      get { return galleryDistanceBox.IsKeyboardFocusWithin; }
    }
    double GalleryFraction
    {
      // Without a route the fraction is 0; otherwise 15 seconds into a 60-second route gives 0.25.
      get { return galleryRoute == null ? 0 : galleryTime / galleryRoute.Duration; }
    }
  }
}
