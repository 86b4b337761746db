/*
 * Renders a file or folder name as a TextBlock, where the extension can be hidden or tinted by a
 * per-extension color rule, or the label can instead show a color swatch with its hex code.
 * Settings come from two inherited properties that are set once on an ancestor: pane backgrounds
 * through SetBackgrounds, and extension options through ApplyOptions, which builds a
 * case-insensitive lookup. CreateElement builds templates that bind the item's Name and
 * IsDirectory and, for rename targets, the enclosing ListViewItem's selection. Any change to these
 * properties goes through RefreshLabel, which rebuilds the text in UpdateText.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public sealed class FileNameLabel : TextBlock
    {
        /// <summary>
        /// Because of the Inherits flag, a value set on a container reaches every label beneath it.
        /// The white/white default applies until some ancestor calls SetBackgrounds.
        /// </summary>
        private static readonly DependencyProperty PaneColorsProperty = DependencyProperty.RegisterAttached(
            "PaneColors", typeof(PaneColors), typeof(FileNameLabel),
            new FrameworkPropertyMetadata(new PaneColors(Brushes.White, Brushes.White),
                FrameworkPropertyMetadataOptions.Inherits, RefreshLabel));

        private static readonly DependencyProperty SelectedProperty = DependencyProperty.Register(
            "Selected", typeof(bool), typeof(FileNameLabel), new PropertyMetadata(false, RefreshLabel));

        /// <summary>
        /// Also inherited. A change runs RefreshAppearance, so a FilePane that receives the new
        /// value re-sorts by extension color as well as refreshing labels.
        /// </summary>
        private static readonly DependencyProperty ExtensionAppearanceProperty = DependencyProperty.RegisterAttached(
            "ExtensionAppearance", typeof(ExtensionAppearance), typeof(FileNameLabel),
            new FrameworkPropertyMetadata(new ExtensionAppearance(new FileExtensionOptions()),
                FrameworkPropertyMetadataOptions.Inherits, RefreshAppearance));

        private static readonly DependencyProperty FileNameProperty = DependencyProperty.Register(
            "FileName", typeof(string), typeof(FileNameLabel), new PropertyMetadata("", RefreshLabel));

        private static readonly DependencyProperty FolderProperty = DependencyProperty.Register(
            "Folder", typeof(bool), typeof(FileNameLabel), new PropertyMetadata(false, RefreshLabel));

        private static readonly DependencyProperty ShowSwatchProperty = DependencyProperty.Register(
            "ShowSwatch", typeof(bool), typeof(FileNameLabel), new PropertyMetadata(false, RefreshLabel));

        /// <summary>
        /// True while Inlines hold custom runs or a swatch and an automation name has been set, so
        /// SetPlainText knows it must undo them.
        /// </summary>
        private bool hasColor;

        internal static void SetBackgrounds(DependencyObject target, Brush background, Brush selection)
        {
            target.SetValue(PaneColorsProperty, new PaneColors(background, selection));
        }

        internal static void ApplyOptions(DependencyObject scope, FileExtensionOptions options)
        {
            // Null options fall back to defaults. The dictionary in ExtensionAppearance uses Add
            // with case-insensitive keys, so rules must not repeat an extension, even with
            // different letter case.
            scope.SetValue(ExtensionAppearanceProperty, new ExtensionAppearance((options ?? new FileExtensionOptions()).Normalized()));
        }

        internal static DataTemplate ColorColumnTemplate()
        {
            // Passing false leaves out the selection binding and the rename marker, and ShowSwatch
            // switches UpdateText into swatch mode.
            FrameworkElementFactory label = CreateElement(false);
            label.SetValue(ShowSwatchProperty, true);
            label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            return new DataTemplate { VisualTree = label };
        }

        /// <summary>
        /// The appearance is read once, when this method is called, so a later ApplyOptions does
        /// not change the returned delegate. The delegate returns the rule's hex, or null for
        /// folders and unmatched names.
        /// </summary>
        internal static Func<FileItem, string> ColorLookup(DependencyObject scope)
        {
            ExtensionAppearance appearance = (ExtensionAppearance)scope.GetValue(ExtensionAppearanceProperty);
            return delegate(FileItem item)
            {
                string name = item.Name ?? "";
                // For "photo.JPG" the dot is at 5, and Find looks up ".JPG", which matches a rule
                // keyed ".jpg" because comparison ignores case.
                ColorRule color = item.IsDirectory ? null : appearance.Find(name, name.LastIndexOf('.'));
                return color == null ? null : color.Hex;
            };
        }

        internal static FrameworkElementFactory CreateElement(bool renameTarget = true)
        {
            FrameworkElementFactory label = new FrameworkElementFactory(typeof(FileNameLabel));
            label.SetBinding(FileNameProperty, new Binding("Name"));
            label.SetBinding(FolderProperty, new Binding("IsDirectory"));
            if (renameTarget)
            {
                // Level 1 finds the nearest ListViewItem. Its selection picks which background the
                // extension ink is contrasted against.
                label.SetBinding(SelectedProperty, new Binding("IsSelected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListViewItem), 1)
                });
                label.SetValue(RenameSupport.IsNameProperty, true);
            }
            return label;
        }

        /// <summary>
        /// Runs on every element that receives the inherited value, not only on labels.
        /// </summary>
        private static void RefreshAppearance(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            RefreshLabel(target, args);
            FilePane pane = target as FilePane;
            if (pane != null) pane.RefreshExtensionColorSort();
        }

        private static void RefreshLabel(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            FileNameLabel label = target as FileNameLabel;
            if (label != null) label.UpdateText();
        }

        private void UpdateText()
        {
            string name = (GetValue(FileNameProperty) as string) ?? "";
            bool folder = (bool)GetValue(FolderProperty);
            ExtensionAppearance appearance = (ExtensionAppearance)GetValue(ExtensionAppearanceProperty);
            // Swatch mode ignores ShowExtensions and ColorExtensions, and folders get an empty
            // swatch cell.
            if ((bool)GetValue(ShowSwatchProperty))
            {
                ShowSwatch(folder ? null : appearance.Find(name, name.LastIndexOf('.')));
                return;
            }
            // The name is split only for files whose extension is either hidden or colored. Every
            // other case falls through to the full plain name.
            if (!folder && (!appearance.ShowExtensions || appearance.ColorExtensions))
            {
                int dot = name.LastIndexOf('.');
                // A dot at 0, as in ".gitignore", or at the end, as in "a.", does not count as an
                // extension, so such names are shown whole.
                if (dot > 0 && dot < name.Length - 1)
                {
                    // Hiding wins over coloring, so a hidden extension is never tinted.
                    if (!appearance.ShowExtensions) { SetPlainText(name.Substring(0, dot)); return; }
                    ColorRule color = appearance.Find(name, dot);
                    if (color != null)
                    {
                        PaneColors colors = (PaneColors)GetValue(PaneColorsProperty);
                        Color baseInk = color.Brush.Color;
                        // The ink is adjusted toward a 4.5 contrast ratio against the selected or
                        // normal background range. If it comes back unchanged, the rule's shared
                        // frozen brush is reused instead of making a new one.
                        Color ink = ContrastColors.AdjustInk(baseInk,
                            (bool)GetValue(SelectedProperty) ? colors.Selected : colors.Normal, 4.5);
                        Inlines.Clear();
                        Inlines.Add(new Run(name.Substring(0, dot)));
                        Run extension = new Run(name.Substring(dot));
                        extension.Foreground = ink == baseInk ? color.Brush : new SolidColorBrush(ink);
                        Inlines.Add(extension);
                        // The text is split across two runs, so the full name is given to
                        // automation explicitly. SetPlainText clears it later.
                        AutomationProperties.SetName(this, name);
                        hasColor = true;
                        return;
                    }
                }
            }
            SetPlainText(name);
        }

        private void ShowSwatch(ColorRule color)
        {
            // A missing rule shows an empty cell rather than a swatch.
            if (color == null) { SetPlainText(""); return; }
            Inlines.Clear();
            Inlines.Add(new InlineUIContainer(new Border
            {
                Width = 13,
                Height = 13,
                Margin = new Thickness(0, 0, 6, 0),
                BorderBrush = Ui.Brush("#64748B"),
                BorderThickness = new Thickness(1),
                Background = color.Brush,
                CornerRadius = new CornerRadius(2),
                IsHitTestVisible = false
            })
            { BaselineAlignment = BaselineAlignment.Center });
            Inlines.Add(new Run(color.Hex));
            AutomationProperties.SetName(this, color.Hex);
            hasColor = true;
        }

        private void SetPlainText(string name)
        {
            // Only the colored and swatch paths set inlines and an automation name, so they are
            // cleared only when hasColor says they exist.
            if (hasColor)
            {
                Inlines.Clear();
                ClearValue(AutomationProperties.NameProperty);
            }
            hasColor = false;
            Text = name;
        }

        private sealed class ColorRule
        {
            internal readonly string Hex;
            internal readonly SolidColorBrush Brush;

            internal ColorRule(string hex)
            {
                Hex = hex;
                // ConvertFromString throws for text it cannot parse as a color. Freezing makes the
                // brush immutable so one instance can be shared by every label using the rule.
                Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                Brush.Freeze();
            }
        }

        private sealed class ExtensionAppearance
        {
            internal readonly bool ShowExtensions;
            internal readonly bool ColorExtensions;
            private readonly Dictionary<string, ColorRule> colors = new Dictionary<string, ColorRule>(StringComparer.OrdinalIgnoreCase);

            internal ExtensionAppearance(FileExtensionOptions options)
            {
                ShowExtensions = options.ShowExtensions;
                ColorExtensions = options.ColorExtensions;
                foreach (FileExtensionColor rule in options.Rules) colors.Add(rule.Extension, new ColorRule(rule.Color));
            }

            internal ColorRule Find(string name, int dot)
            {
                ColorRule color;
                // Applies the same bounds as UpdateText: the dot must not be first or last. The
                // key includes the dot, for example ".txt".
                return dot > 0 && dot < name.Length - 1 && colors.TryGetValue(name.Substring(dot), out color) ? color : null;
            }
        }

        private sealed class PaneColors
        {
            internal readonly ContrastColors.BackgroundRange Normal;
            internal readonly ContrastColors.BackgroundRange Selected;

            /// <summary>
            /// Each brush becomes a BackgroundRange, which AdjustInk compares ink against for the
            /// normal and selected states.
            /// </summary>
            internal PaneColors(Brush background, Brush selection)
            {
                Normal = new ContrastColors.BackgroundRange(background);
                Selected = new ContrastColors.BackgroundRange(selection);
            }
        }
    }
}
