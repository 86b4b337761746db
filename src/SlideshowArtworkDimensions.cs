/*
 * Stores and edits artwork dimensions per file path as preference values written "width|height" in
 * centimetres. Read and TryRead parse those strings back into sizes in metres, skipping anything
 * malformed. Save replaces or removes the entry for one path. Edit shows a dialog prefilled from
 * the stored value, checks the input with the same parser, and writes the result through a session
 * update.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace ExplorateurPlus
{
    internal static class SlideshowArtworkDimensions
    {
        internal const string Key = "BrowserPlus.ArtworkDimensionsCm";

        internal static Dictionary<string, Size> Read(Preferences settings)
        {
            // Keys ignore case, so paths differing only in case share one entry and the later item
            // wins.
            var result = new Dictionary<string, Size>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in settings.Items)
            {
                Size size;
                if (item != null && !string.IsNullOrEmpty(item.Path) && item.Values != null &&
                    TryRead(item, out size)) result[item.Path] = size;
            }
            return result;
        }

        private static bool TryRead(PersonalItem item, out Size size)
        {
            size = Size.Empty;
            var entry = item == null || item.Values == null ? null :
                item.Values.FirstOrDefault(value => value != null && value.Key == Key);
            if (entry == null || string.IsNullOrEmpty(entry.Value)) return false;
            var parts = entry.Value.Split('|');
            double width, height;
            if (parts.Length != 2 || !TryCentimeters(parts[0], out width) ||
                !TryCentimeters(parts[1], out height)) return false;
            // Centimetres become metres, so "42|29.7" gives 0.42 by 0.297.
            size = new Size(width / 100d, height / 100d);
            return true;
        }

        /// <summary>
        /// AllowDecimalPoint rejects signs, exponents and thousands separators, so "1,234.5" fails
        /// after the replacement; accepted values lie above 0 and up to 100000.
        /// </summary>
        private static bool TryCentimeters(string text, out double value)
        {
            // Accept the decimal separator used by either French or English Windows
            // cultures; the stored value remains culture-independent.
            return double.TryParse(text.Trim().Replace(',', '.'),
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) &&
                value > 0 && value <= 100000;
        }

        internal static void Save(Preferences settings, string path, double width, double height)
        {
            // Any non-positive dimension means remove; Edit's restore button relies on this by
            // passing zeros.
            bool remove = width <= 0 || height <= 0;
            // Removal looks the item up with Find and storing uses Get; a null item leaves nothing
            // to change.
            PersonalItem item = remove ? settings.Find(path) : settings.Get(path);
            if (item == null) return;
            if (item.Values == null) item.Values = new List<PersonalValue>();
            // Clearing old entries first keeps at most one value for the key from this method.
            item.Values.RemoveAll(value => value != null && value.Key == Key);
            if (!remove) item.Values.Add(new PersonalValue { Key = Key,
                Value = string.Format(CultureInfo.InvariantCulture, "{0:G17}|{1:G17}", width, height) });
        }

        internal static void Edit(Window owner, LocalStore store, string path)
        {
            Size size;
            bool measured = TryRead(store.Read().Find(path), out size);
            var dialog = Ui.Dialog(owner, BackupUi.T("Dimensions du tableau", "Artwork dimensions"), 460);
            var panel = new StackPanel { Margin = new Thickness(18) };
            panel.Children.Add(BackupUi.Label(System.IO.Path.GetFileName(path)));
            string widthText = BackupUi.T("Largeur (cm)", "Width (cm)");
            string heightText = BackupUi.T("Hauteur (cm)", "Height (cm)");
            // Prefilled in the current culture without grouping, so a French "29,7" parses back
            // through the comma replacement.
            var width = new TextBox {
                Text = !measured ? "" : (size.Width * 100).ToString("0.####", CultureInfo.CurrentCulture),
                Margin = new Thickness(0, 3, 0, 9)
            };
            var height = new TextBox {
                Text = !measured ? "" : (size.Height * 100).ToString("0.####", CultureInfo.CurrentCulture),
                Margin = new Thickness(0, 3, 0, 9)
            };
            AutomationProperties.SetName(width, widthText);
            AutomationProperties.SetName(height, heightText);
            panel.Children.Add(BackupUi.Label(widthText));
            panel.Children.Add(width);
            panel.Children.Add(BackupUi.Label(heightText));
            panel.Children.Add(height);
            panel.Children.Add(new TextBlock { Text = BackupUi.T(
                "Ces mesures s’appliquent aux galeries et à l’export MP4.",
                "These measurements apply to galleries and MP4 exports."),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 12) });
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(error);
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            // Captured by the button callbacks and read after the dialog closes; they stay 0
            // unless validation succeeds.
            double newWidth = 0, newHeight = 0;
            var save = BackupUi.Button(BackupUi.T("Enregistrer", "Save"), () =>
            {
                // Invalid input leaves the dialog open with the error text instead of closing it.
                if (TryCentimeters(width.Text, out newWidth) && TryCentimeters(height.Text, out newHeight))
                    dialog.DialogResult = true;
                else error.Text = BackupUi.T(
                    "Saisissez une largeur et une hauteur positives en centimètres.",
                    "Enter a positive width and height in centimeters.");
            });
            save.IsDefault = true;
            // Offered only when a stored measurement exists to remove.
            if (measured) buttons.Children.Add(BackupUi.Button(
                BackupUi.T("Rétablir l’estimation", "Restore estimate"), () =>
            {
                newWidth = newHeight = 0;
                dialog.DialogResult = true;
            }));
            buttons.Children.Add(save);
            // Close without a DialogResult makes ShowDialog return false, so nothing is saved.
            var cancel = BackupUi.Button(BackupUi.T("Annuler", "Cancel"), () => dialog.Close());
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            if (dialog.ShowDialog() == true) store.UpdateSession(delegate(Preferences settings) {
                SlideshowArtworkDimensions.Save(settings, path, newWidth, newHeight);
            });
        }
    }
}
