using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// The interface's texts. The French text is the key: in French it is shown as it is, in English
    /// it is looked up in the table of English texts that ships with the program (L10n-en.tsv, one
    /// "French TAB English" pair a line). A text that the table lacks stays as it is.
    /// </summary>
    public static class L10n
    {
        const string TableResource = "L10n-en.tsv";
        static Dictionary<string, string> english, french;
        static readonly DependencyProperty KeepDataProperty =
            DependencyProperty.RegisterAttached("KeepData", typeof(bool), typeof(L10n), new PropertyMetadata(false));

        /// <summary>"fr" or "en"; anything other than "en" shows French.</summary>
        public static string Language { get; set; } = "fr";

        public static string Cancel { get { return T("Annuler"); } }

        public static string TxtCommentMessage { get { return T("Commentaire (laisser vide pour effacer) :"); } }

        public static string T(string french)
        {
            if (french == null || Language != "en") return french;
            string text;
            return English.TryGetValue(french, out text) ? text : french;
        }

        public static string F(string format, params object[] args)
        {
            return string.Format(Culture, T(format), args);
        }

        public static string Format(string format, params object[] args)
        {
            return F(format, args);
        }

        /// <summary>Formats a count into the text, in the plural from two on.</summary>
        public static string FormatPlural(string format, long count)
        {
            string text = T(format);
            // A French text is written in the singular: from two on, the noun after the count and
            // the closing participle or adjective take the plural "s".
            if (Language != "en" && Math.Abs(count) >= 2)
            {
                text = Regex.Replace(text, @"(\{0\} \p{L}+)(?<![sxz])\b", "$1s");
                text = Regex.Replace(text, @"(?<=\p{L}{2})(?<![sxz])\b(?=\W*$)", "s");
            }
            return string.Format(Culture, text, count);
        }

        static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "fr-FR"); } }

        /// <summary>Marks an element whose text is data (a name, a path): Tree leaves it and its content as they are.</summary>
        public static void KeepData(DependencyObject element)
        {
            element.SetValue(KeepDataProperty, true);
        }

        /// <summary>Translates the items of a combo box written in French.</summary>
        public static void Combo(ComboBox combo)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var text = combo.Items[i] as string;
                if (text != null) combo.Items[i] = T(text);
            }
        }

        /// <summary>Sets the language and translates the window's texts from the former language.</summary>
        public static void ChangeLanguage(Window window, string language)
        {
            string former = Language == "en" ? "en" : "fr";
            Language = language;
            Tree(window, former);
        }

        /// <summary>
        /// Translates the texts of an element and of its logical children, written in the language
        /// <paramref name="from"/>, into the current language. Elements marked with KeepData stay.
        /// </summary>
        public static void Tree(DependencyObject root, string from)
        {
            string to = Language == "en" ? "en" : "fr";
            if (root == null || (from == "en" ? "en" : "fr") == to) return;
            Walk(root, to == "en" ? English : French);
        }

        static void Walk(DependencyObject element, Dictionary<string, string> table)
        {
            if ((bool)element.GetValue(KeepDataProperty)) return;
            var frameworkElement = element as FrameworkElement;
            if (frameworkElement != null && frameworkElement.ToolTip is string)
                frameworkElement.ToolTip = Translate((string)frameworkElement.ToolTip, table);
            var headered = element as HeaderedItemsControl;
            if (headered != null && headered.Header is string) headered.Header = Translate((string)headered.Header, table);
            var headeredContent = element as HeaderedContentControl;
            if (headeredContent != null && headeredContent.Header is string) headeredContent.Header = Translate((string)headeredContent.Header, table);
            var content = element as ContentControl;
            if (content != null && content.Content is string) content.Content = Translate((string)content.Content, table);
            var window = element as Window;
            if (window != null && window.Title != null) window.Title = Translate(window.Title, table);
            var text = element as TextBlock;
            if (text != null && text.Inlines.Count <= 1 && !string.IsNullOrEmpty(text.Text)) text.Text = Translate(text.Text, table);
            var items = element as ItemsControl;
            if (items != null && items.ItemsSource == null)
                for (int i = 0; i < items.Items.Count; i++)
                    if (items.Items[i] is string) items.Items[i] = Translate((string)items.Items[i], table);
            foreach (object child in LogicalTreeHelper.GetChildren(element))
            {
                var dependencyChild = child as DependencyObject;
                if (dependencyChild != null) Walk(dependencyChild, table);
            }
        }

        static string Translate(string text, Dictionary<string, string> table)
        {
            string translated;
            return table.TryGetValue(text, out translated) ? translated : text;
        }

        static Dictionary<string, string> English { get { Load(); return english; } }

        static Dictionary<string, string> French { get { Load(); return french; } }

        static void Load()
        {
            if (english != null) return;
            var en = new Dictionary<string, string>(StringComparer.Ordinal);
            var fr = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream stream = typeof(L10n).Assembly.GetManifestResourceStream(TableResource))
                if (stream != null)
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        Read(reader, en, fr);
            french = fr;
            english = en;
        }

        /// <summary>Reads "French TAB English" lines; "\n" in a text stands for a line break.</summary>
        internal static void Read(TextReader reader, Dictionary<string, string> en, Dictionary<string, string> fr)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int tab = line.IndexOf('\t');
                if (tab <= 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                string key = line.Substring(0, tab).Replace("\\n", "\n"), value = line.Substring(tab + 1).Replace("\\n", "\n");
                en[key] = value;
                if (!fr.ContainsKey(value)) fr[value] = key;
            }
        }
    }
}
