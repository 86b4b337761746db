/*
 * Builds the controls and modal dialogs used by the backup screens, giving labels, inputs, buttons
 * and grids consistent spacing and styling. Text for labels and titles goes through T before
 * display. The modal helpers (Prompt, Folder, Password) block until the dialog closes and return
 * the chosen value, or null when the user cancels or closes the window. Folder bridges to the
 * Windows Forms folder picker by wrapping the WPF owner's native handle in NativeOwner.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public static partial class BackupUi
    {
        public static TextBlock Label(string text)
        {
            return new TextBlock { Text = T(text), Margin = new Thickness(0, 8, 0, 5), TextWrapping = TextWrapping.Wrap };
        }

        public static TextBox Input(string value, double width = double.NaN)
        {
            return new TextBox { Text = value ?? "", Padding = new Thickness(7), Margin = new Thickness(0, 0, 0, 5), MinHeight = 32, Width = width };
        }

        public static CheckBox Check(string label, bool value)
        {
            return new CheckBox { Content = T(label), IsChecked = value, Margin = new Thickness(0, 8, 12, 6) };
        }

        public static Button Button(string label, Action click, bool primary = false)
        {
            // Wraps Ui.Button and only widens its padding; primary buttons also get the accent
            // colours.
            var button = Ui.Button(T(label), click);
            button.Padding = new Thickness(12, 7, 12, 7);
            if (primary) SetPrimary(button, true);
            return button;
        }

        // Resting state uses whatever Ui.Button resolved for the current theme;
        // only the primary accent button gets an explicit teal fill.
        internal static void SetPrimary(Button button, bool primary)
        {
            if (primary)
            {
                button.Background = Ui.Brush("#087F78");
                button.Foreground = Brushes.White;
            }
            else
            {
                // Clearing the local values lets the style or theme value apply again, so a button
                // can be switched back and forth.
                button.ClearValue(Control.BackgroundProperty);
                button.ClearValue(Control.ForegroundProperty);
            }
        }

        /// <summary>
        /// Each column definition reads "Header|BindingPath" or "Header|BindingPath|Width". The
        /// width is parsed with the invariant culture as a fixed size; without one, the column
        /// takes a star share of the remaining space. A definition without a binding path part
        /// throws when the column is built.
        /// </summary>
        public static DataGrid Grid(params string[] columns)
        {
            var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
                CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single,
                SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, MinRowHeight = 35,
                EnableRowVirtualization = true, EnableColumnVirtualization = true,
                Background = Ui.Brush("#FFFFFF"), Foreground = Ui.Brush("#192C43"), RowBackground = Ui.Brush("#FFFFFF"),
                AlternatingRowBackground = Ui.Brush("#F5F7FA"), BorderBrush = Ui.Brush("#DCE3EB") };
            var header = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            header.Setters.Add(new Setter(Control.BackgroundProperty, Ui.Brush("#E9EEF4")));
            header.Setters.Add(new Setter(Control.ForegroundProperty, Ui.Brush("#192C43")));
            header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 7, 8, 7)));
            grid.ColumnHeaderStyle = header;
            foreach (var definition in columns)
            {
                var parts = definition.Split('|');
                var cell = new Style(typeof(TextBlock));
                cell.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 5, 6, 5)));
                cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                // The tooltip binds to the same path, so text cut off with an ellipsis can still
                // be read in full.
                cell.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(parts[1])));
                grid.Columns.Add(new DataGridTextColumn { Header = T(parts[0]), Binding = new Binding(parts[1]), ElementStyle = cell, MinWidth = 80,
                    Width = parts.Length > 2 ? new DataGridLength(double.Parse(parts[2], CultureInfo.InvariantCulture)) : new DataGridLength(1, DataGridLengthUnitType.Star) });
            }
            return grid;
        }

        /// <summary>
        /// Starts from Ui.Dialog, then switches to manual sizing at the given height. The window
        /// stays resizable down to 760 by 500.
        /// </summary>
        public static Window Window(Window owner, string title, double width, double height)
        {
            var window = Ui.Dialog(owner, T(title), width);
            window.SizeToContent = SizeToContent.Manual;
            window.Height = height;
            window.MinHeight = 500;
            window.MinWidth = 760;
            window.ResizeMode = ResizeMode.CanResize;
            window.Icon = AppAssets.Icon;
            return window;
        }

        public static void Error(Window owner, Exception ex)
        {
            MessageBox.Show(owner, ex.GetBaseException().Message, T("Sauvegardes", "Backups"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The title doubles as the label above the input. Returns the text only when Save is
        /// pressed; Cancel or closing the window returns null.
        /// </summary>
        public static string Prompt(Window owner, string title, string value, string hint = null)
        {
            string result = null;
            var window = Ui.Dialog(owner, T(title), 530);
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Label(title));
            var box = Input(value);
            stack.Children.Add(box);
            if (hint != null) stack.Children.Add(Label(hint));
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // IsDefault and IsCancel let Enter save and Escape cancel.
            var save = Button("Enregistrer", () => { result = box.Text; window.DialogResult = true; }, true); save.IsDefault = true;
            actions.Children.Add(save);
            var cancel = Button("Annuler", () => window.Close()); cancel.IsCancel = true;
            actions.Children.Add(cancel);
            stack.Children.Add(actions);
            window.Content = stack;
            // Focusing and selecting on Loaded means typing replaces the current value straight
            // away.
            window.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
            window.ShowDialog();
            return result;
        }

        public static string Folder(Window owner, string initial = "")
        {
            // The starting folder is used only if it exists; otherwise the picker opens with an
            // empty path.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = T("Choisissez un dossier", "Choose a folder"),
                SelectedPath = Directory.Exists(initial) ? initial : "", ShowNewFolderButton = true })
            {
                // FolderBrowserDialog needs a Windows Forms owner, so the WPF window's native
                // handle is wrapped to keep the picker modal to it.
                var parent = new NativeOwner { Handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle };
                return dialog.ShowDialog(parent) == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Returns the typed password only when the save button is pressed; otherwise it returns
        /// null.
        /// </summary>
        public static string Password(Window owner, string account)
        {
            string result = null;
            var window = Ui.Dialog(owner, T("Compte Windows de la planification", "Scheduled task Windows account"), 560);
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Label("Compte : " + account));
            stack.Children.Add(Ui.Text(T("Saisissez le mot de passe Windows de ce compte, pas son code PIN. Il est transmis au Planificateur Windows et n’est pas enregistré dans le profil Browser++. Le compte doit avoir accès au NAS.",
                "Enter this account's Windows password, not its PIN. It is passed to Windows Task Scheduler and never saved in the Browser++ profile. The account must have NAS access."), 13, "#64748B"));
            var password = new PasswordEntry(T("Mot de passe Windows", "Windows password")) { Margin = new Thickness(0, 8, 0, 16) };
            stack.Children.Add(password);
            stack.Children.Add(Button("Enregistrer la planification", () => { result = password.Value; window.DialogResult = true; }, true));
            stack.Children.Add(Button("Annuler", () => window.Close()));
            // The entry is cleared once the window closes, whatever the outcome. The value has
            // already been copied into result by then.
            window.Closed += (s, e) => password.Clear();
            window.Content = stack;
            window.ShowDialog();
            return result;
        }

        /// <summary>
        /// Carries only a native window handle, so a WPF window can be passed where Windows Forms
        /// expects an IWin32Window owner.
        /// </summary>
        internal sealed class NativeOwner : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; set; }
        }
    }
}
