using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace ExplorateurPlus
{
    // User comments: cells marked with "IsCommentCell" can be edited inline (CommentAdorner).
    // The values live in the per-item personalization (PersonalValue) and, where the file
    // supports it, are written natively (System.Comment via NativeProperties / PropertyEditor).
    public static partial class ItemComments
    {
        // Native property keys: comment and title (the title is kept on one line).
        internal const string Key = "System.Comment";
        /// <summary>
        /// This also caps the inline editor's TextBox.
        /// </summary>
        internal const int MaxLength = 10000;
        internal const string TitleKey = "System.Title";
        internal const int TitleMaxLength = 1000;

        // Raised by Notify with the property key and the path -> text values that changed.
        internal static event Action<string, Dictionary<string, string>> Changed;
        // Marca les cel·les de comentari (vegeu OnCommentCell i CellIn).
        public static readonly DependencyProperty IsCommentCellProperty = DependencyProperty.RegisterAttached(
            "IsCommentCell", typeof(bool), typeof(ItemComments), new PropertyMetadata(false));
        public static bool GetIsCommentCell(DependencyObject target) { return (bool)target.GetValue(IsCommentCellProperty); }
        public static void SetIsCommentCell(DependencyObject target, bool value) { target.SetValue(IsCommentCellProperty, value); }

        // Normalitza: \r\n i \r -> \n, els \n es conserven (salts de línia dins la columna);
        // el títol es normalitza a una sola línia.
        internal static string Normalize(string text)
        {
            if (text == null) return "";
            // Trimming happens before the cut, so a 10005-character text keeps its first 10000
            // characters.
            text = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            return text.Length <= MaxLength ? text : text.Substring(0, MaxLength);
        }
        internal static string NormalizeTitle(string text)
        {
            if (text == null) return "";
            // Lines are trimmed, empty ones dropped and the rest joined by spaces: " a \r\n\r\n b
            // " becomes "a b".
            text = string.Join(" ", text.Replace("\r\n", "\n").Replace("\r", "\n")
                .Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
            return text.Length <= TitleMaxLength ? text : text.Substring(0, TitleMaxLength);
        }
        internal static string Normalize(string text, string key)
        {
            return key == TitleKey ? NormalizeTitle(text) : Normalize(text);
        }

        // Una línia: els salts de línia es mostren com a " · ". Sense comentari -> text buit.
        internal static string Label(string text)
        {
            // Blank lines vanish: "a\n\n b" becomes "a · b".
            return string.IsNullOrEmpty(text) ? "" : string.Join(" · ", text.Split('\n')
                .Select(line => line.Trim()).Where(line => line.Length > 0));
        }

        // El comentari personal d'un item (l'últim valor amb la clau Key).
        internal static string Personal(PersonalItem item)
        {
            if (item == null || item.Values == null) return null;
            // With duplicate keys the last value counts.
            var v = item.Values.LastOrDefault(v0 => v0 != null && v0.Key == Key);
            return v != null ? v.Value : null;
        }
        internal static void SetPersonal(Preferences preferences, string path, string text)
        {
            SetPersonal(preferences, path, text, Key);
        }
        internal static void SetPersonal(Preferences preferences, string path, string text, string key)
        {
            text = Normalize(text, key);
            // Clearing only looks up an existing item, so an empty text never adds one to the
            // preferences.
            var item = text.Length == 0 ? preferences.Find(path) : preferences.Get(path);
            if (item == null) return; // net sense item: res que netejar
            // Every value with this key is removed first, so at most one remains. Null entries are
            // purged along the way.
            item.Values.RemoveAll(v => v == null || v.Key == key);
            // When cleared, the item is dropped only if it has no colour, no kind and no other
            // values left.
            if (text.Length > 0) item.Values.Add(new PersonalValue { Key = key, Value = text });
            else if (string.IsNullOrEmpty(item.Color) && string.IsNullOrEmpty(item.Kind)
                     && item.Values.Count == 0) preferences.Items.Remove(item);
        }

        // Tots els comentaris personals: path -> text.
        internal static Dictionary<string, string> AllPersonal(Preferences preferences)
        {
            // Paths compare case-insensitively, and the first item for a path wins over later
            // duplicates.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in preferences.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Path)) continue;
                var text = Personal(item);
                if (!string.IsNullOrEmpty(text) && !map.ContainsKey(item.Path)) map.Add(item.Path, text);
            }
            return map;
        }

        // Escriu el comentari (nadiu si es pot, si no a la personalització).
        internal static bool Write(string path, string text, LocalStore store)
        {
            return Write(path, text, store, Key);
        }
        // Escriu un valor per clau (System.Comment o System.Title). false = només a la
        // personalització (carpeta, arrel d'un recurs compartit o propietat no suportada).
        internal static bool Write(string path, string text, LocalStore store, string key)
        {
            text = Normalize(text, key);
            // The normalized path is both the file checked and the key of any personal value.
            path = CopyEngine.Normalize(path);
            // Folders and share roots always go to the personalization, even when the value is
            // unchanged.
            if (System.IO.Directory.Exists(path) || NetworkPath.IsShareRoot(path))
            {
                store.Update(p => SetPersonal(p, path, text, key)); return false;
            }
            var original = GeneralProperties.Read(path);
            var fields = NativeProperties.Read(path, store);
            var field = fields.FirstOrDefault(f => f.Key == key);
            if (field == null) { store.Update(p => SetPersonal(p, path, text, key)); return false; }
            // An unchanged value writes nothing, but still reports whether the field is native, as
            // a real save would.
            if ((field.Value ?? "") == text) return field.Native;
            field.Value = text;
            try
            {
                // Passing the current name, dates and attributes as the edits means only the given
                // field differs from the original.
                PropertyEditor.Save(original, Unchanged(original), new List<DetailField> { field }, store);
                return field.Native;
            }
            catch (Exception)
            {
                // A failed save of a non-native field is passed to the caller; only a failed
                // native write falls back to the personalization, and then false is returned.
                if (!field.Native) throw;
                store.Update(p => SetPersonal(p, path, text, key)); return false;
            }
        }

        private static GeneralEdits Unchanged(GeneralProperties original)
        {
            return new GeneralEdits
            {
                Name = original.Name, Created = original.Created, Modified = original.Modified,
                ReadOnly = (original.Attributes & System.IO.FileAttributes.ReadOnly) != 0,
                Hidden = (original.Attributes & System.IO.FileAttributes.Hidden) != 0,
                Archive = (original.Attributes & System.IO.FileAttributes.Archive) != 0
            };
        }

        internal static void Notify(Dictionary<string, string> values)
        {
            Notify(Key, values);
        }
        internal static void Notify(string key, Dictionary<string, string> values)
        {
            if (Changed != null) Changed(key, values);
        }

        // És "target" (o un ascendent fins a "end") una cel·la de comentari?
        internal static bool OnCommentCell(DependencyObject target, DependencyObject end)
        {
            // The end element itself is never checked. Non-visual elements such as a Run have no
            // visual parent, so the logical tree is used.
            while (target != null && target != end)
            {
                if (GetIsCommentCell(target)) return true;
                target = target is Visual
                    ? VisualTreeHelper.GetParent(target)
                    : LogicalTreeHelper.GetParent(target);
            }
            return false;
        }

        // La cel·la amb IsCommentCell que conté "target" (per a l'edició in situ).
        internal static FrameworkElement CellIn(DependencyObject target)
        {
            // This is a depth-first search over the visual tree; the first marked FrameworkElement
            // found is returned.
            if (target is FrameworkElement && GetIsCommentCell(target)) return (FrameworkElement)target;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(target); i++)
            {
                var found = CellIn(VisualTreeHelper.GetChild(target, i));
                if (found != null) return found;
            }
            return null;
        }

        // Plantilla de cel·la: Border transparent a tota l'amplada (les zones buides també
        // reben clics) + un TextBlock amb el comentari en una línia.
        internal static DataTemplate CellTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border)); // hit target
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(FrameworkElement.MinHeightProperty, 18.0);
            border.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            border.SetValue(IsCommentCellProperty, true);
            // The indexer path must match Key, or the cell shows nothing.
            border.SetBinding(FrameworkElement.ToolTipProperty, new Binding("[System.Comment]") { Converter = new TipText() });
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("[System.Comment]") { Converter = new SingleLine() });
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(text);
            return new DataTemplate { VisualTree = border };
        }

        // Salts de línia -> " · " a la cel·la.
        private sealed class SingleLine : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Label(value as string);
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
        }

        // Tooltip: the full comment; none when empty.
        private sealed class TipText : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var text = value as string;
                return string.IsNullOrWhiteSpace(text) ? null : (object)text;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
        }
    }

    // Inline editor shared by the comment cell and the name label: an Adorner over the element
    // holding a TextBox.
    //
    // Enter saves, Escape cancels; losing focus saves, except when focus moves to a menu.
    // Closing happens only once.
    abstract class InlineEditAdorner : Adorner
    {
        private readonly VisualCollection visuals;
        protected readonly TextBox editor;
        private readonly AdornerLayer layer;
        protected readonly double width;
        private bool closed, saving;

        protected InlineEditAdorner(FrameworkElement element, TextBox box, AdornerLayer owner, double available,
                                    Func<string, System.Threading.Tasks.Task<bool>> commit, Action finished) : base(element)
        {
            layer = owner;
            width = available;
            visuals = new VisualCollection(this);
            editor = box;
            visuals.Add(editor);

            var initial = editor.Text;
            // The closed flag makes removal and finished run only once.
            Action close = () => { if (closed) return; closed = true; layer.Remove(this); finished(); };
            Func<System.Threading.Tasks.Task> save = async () =>
            {
                // Disabling the editor during a save moves focus away and raises
                // LostKeyboardFocus; the saving flag here and in that handler keeps one commit
                // from starting a second.
                if (closed || saving) return;
                string next = Edited(editor.Text, initial);
                if (next == null) { close(); return; } // nothing to save: just close
                saving = true; editor.IsEnabled = false;
                bool ok = false;
                // The finally block resets saving whatever commit does. A false result keeps the
                // editor open, enabled and focused for another try.
                try { ok = await commit(next); } finally
                {
                    saving = false;
                    if (ok) close();
                    else if (!closed) { editor.IsEnabled = true; editor.Focus(); }
                }
            };
            // A cancel during a save is ignored; the save result decides whether to close.
            Cancel = () => { if (!saving) close(); };
            editor.PreviewKeyDown += async (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; Cancel(); return; }
                // Shift+Enter is left unhandled in a box that accepts returns, so the TextBox
                // inserts the new line.
                if (e.Key == Key.Enter && !(editor.AcceptsReturn && (Keyboard.Modifiers & ModifierKeys.Shift) != 0))
                    { e.Handled = true; await save(); }
                else if (e.Key == Key.F2) e.Handled = true; // F2 is swallowed while editing
            };
            editor.LostKeyboardFocus += async (s, e) =>
            {
                // Focus moving to a menu or context menu leaves the editor open so the menu can
                // act on the text.
                if (saving || e.NewFocus is System.Windows.Controls.MenuItem || e.NewFocus is ContextMenu) return;
                await save();
            };
            layer.Add(this);
            // Focus is deferred until the adorner is in the layer; if it closed in the meantime,
            // nothing is focused.
            editor.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                if (closed) return;
                editor.Focus(); Keyboard.Focus(editor);
                Focused();
            }));
        }
        public Action Cancel { get; private set; }

        /// <summary>The text to commit, or null when the edit only closes.</summary>
        protected abstract string Edited(string text, string initial);

        /// <summary>Places the caret or the selection once the editor has the focus.</summary>
        protected abstract void Focused();

        protected override int VisualChildrenCount { get { return visuals.Count; } }
        protected override Visual GetVisualChild(int index) { return visuals[index]; }
        protected override Size MeasureOverride(Size constraint)
        {
            // The height stops at the editor's MaxHeight; taller text scrolls.
            editor.Measure(new Size(width, editor.MaxHeight));
            return editor.DesiredSize;
        }
    }

    // Inline editor for a comment cell: a TextBox that wraps and scrolls beyond its maximum
    // height. Shift+Enter inserts a new line.
    sealed class CommentAdorner : InlineEditAdorner
    {
        // Width is at least 300 when space allows and never under 160. A 120 px cell with 900
        // available gives 300; with 100 available it gives 160.
        public CommentAdorner(FrameworkElement cell, string current, AdornerLayer owner,
                              double available, Func<string, System.Threading.Tasks.Task<bool>> commit,
                              Action finished)
            : base(cell, new TextBox
            {
                Text = current ?? "", Padding = new Thickness(3),
                MinHeight = 30, MaxHeight = 160,
                TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
                MaxLength = ItemComments.MaxLength,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                ToolTip = Ui.HelpTip(BackupUi.T(
                    "Entrée pour valider · Maj+Entrée pour aller à la ligne · Échap pour annuler · Texte vide pour effacer",
                    "Enter to save · Shift+Enter for a new line · Escape to cancel · Empty text to clear"), 480)
            }, owner, Math.Max(160.0, Math.Min(Math.Max(cell.ActualWidth, 300.0), available)), commit, finished)
        {
        }

        // This compares the raw editor text, not the normalized value, so adding only whitespace
        // still commits.
        protected override string Edited(string text, string initial) { return text == initial ? null : text; }

        protected override void Focused() { editor.CaretIndex = editor.Text.Length; } // caret at the end

        protected override Size ArrangeOverride(Size finalSize)
        {
            // 3 px above the cell's top edge
            var height = Math.Max(30, editor.DesiredSize.Height);
            editor.Arrange(new Rect(0, -3, width, height));
            return finalSize;
        }
    }
}
