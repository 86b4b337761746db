/*
 * Shows a modal find-and-replace dialog that batch-edits the name, extension or a metadata field
 * of the selected items, with a preview before anything changes. Show reads the last saved
 * settings, builds the controls and wires each input to a shared invalidate action. That action
 * drops the current plan and, with live preview on, restarts a 300 ms timer. updatePreview turns
 * the controls into a BatchTextRule, runs BatchTextPlan.Create on a worker thread and shows its
 * rows in the grid. The Apply button hands that plan to the caller's apply delegate. Closing is
 * refused while work runs; otherwise the visible settings are saved back to the store.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace ExplorateurPlus
{
    /// <summary>
    /// The class has no fields. All dialog state lives in locals of Show that its lambdas capture,
    /// so each call to Show gets its own state.
    /// </summary>
    public static class BatchTextDialog
    {
        /// <summary>
        /// Builds a label over a text box with ▲/▼ buttons, adds the group to parent and returns
        /// the box. fr and en are the box's tooltip texts, and a null saved value shows as "0".
        /// </summary>
        private static TextBox CharacterCount(Panel parent, string label, string saved, string fr, string en)
        {
            var group = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
            group.Children.Add(Ui.Text(label, 12, "#64748B"));
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var box = HelpTips.Tip(new TextBox { Text = saved ?? "0", Width = 96, Padding = new Thickness(6), VerticalContentAlignment = VerticalAlignment.Center }, fr, en);
            AutomationProperties.SetName(box, label);
            row.Children.Add(box);
            var buttons = new StackPanel { Margin = new Thickness(3, 0, 0, 0) };
            Action<int> step = delta =>
            {
                int value;
                // Text that is not a number, or is negative, counts as 0 before stepping. So ▼ on
                // "abc" yields 0 and ▲ yields 1.
                if (!int.TryParse(box.Text, out value) || value < 0) value = 0;
                // Widening to long keeps value + delta from overflowing. int.MaxValue plus 1
                // clamps back to int.MaxValue, and 0 minus 1 clamps to 0.
                box.Text = Math.Max(0, Math.Min(int.MaxValue, (long)value + delta)).ToString();
            };
            // Each pass builds one button. The loop variable is fresh per iteration, so each
            // button's lambda keeps its own delta.
            foreach (int delta in new[] { 1, -1 })
            {
                bool up = delta > 0;
                var button = HelpTips.Tip(Ui.Button(up ? "▲" : "▼", () => step(delta)),
                    up ? "Ajoute 1 au nombre de caractères à retirer." : "Retire 1 au nombre de caractères à retirer.",
                    up ? "Adds 1 to the number of characters to remove." : "Subtracts 1 from the number of characters to remove.");
                button.Width = 22;
                button.Height = 15;
                button.Padding = new Thickness(0);
                button.Margin = new Thickness(0);
                button.FontSize = 9;
                // The direction word is combined with the field label so assistive tools can tell
                // the start and end stepper pairs apart.
                string name = (up ? BackupUi.T("Augmenter", "Increase") : BackupUi.T("Diminuer", "Decrease")) + " · " + label;
                AutomationProperties.SetName(button, name);
                buttons.Children.Add(button);
            }
            row.Children.Add(buttons);
            group.Children.Add(row);
            parent.Children.Add(group);
            return box;
        }

        /// <summary>
        /// Accepts only a whole number of zero or more, for example "0" or "12". "", "-3" or "x"
        /// throw a FormatException prefixed with the label, and updatePreview shows that message in
        /// the status line.
        /// </summary>
        private static int ReadCharacterCount(TextBox box, string label)
        {
            int value;
            if (int.TryParse(box.Text, out value) && value >= 0) return value;
            throw new FormatException(label + " · " + BackupUi.T("Saisissez un entier positif ou zéro.", "Enter a whole number greater than or equal to zero."));
        }

        /// <summary>
        /// Blocks until the dialog closes. key picks the initial field when no saved field matches,
        /// store supplies and receives settings and is passed to BatchTextPlan.Create, and apply
        /// carries out a validated plan with cancellation and progress text.
        /// </summary>
        public static void Show(Window owner, string[] selected, string key, LocalStore store,
            Func<BatchTextPlan, CancellationToken, IProgress<string>, Task<BatchTextOperation>> apply)
        {
            BatchTextSettings saved = null;
            // A failing store read is ignored and defaults are used, so damaged settings never
            // stop the dialog from opening.
            try { saved = store.Read().LastBatchText; } catch (Exception) { }
            saved = saved ?? new BatchTextSettings();

            Window dialog = Ui.Dialog(owner, BackupUi.T("Rechercher et remplacer", "Find and replace"), 1080);
            // The size is capped to the work area so the dialog fits small screens.
            // SavedWindowBounds.Restore then gets the last say over the position and size.
            dialog.Width = Math.Min(1080, SystemParameters.WorkArea.Width - 40);
            dialog.Height = Math.Min(800, SystemParameters.WorkArea.Height - 50);
            dialog.SizeToContent = SizeToContent.Manual;
            dialog.ResizeMode = ResizeMode.CanResize;
            SavedWindowBounds.Restore(dialog, saved.Window);
            var root = new DockPanel { Margin = new Thickness(20) };
            var stack = new StackPanel();
            var body = new ScrollViewer { Content = stack };
            // Keeps the options area between 200 and 390 pixels tall. A work area 1040 high gives
            // min(390, 680) = 390, and one 500 high gives max(200, 140) = 200.
            body.MaxHeight = Math.Max(200, Math.Min(390, SystemParameters.WorkArea.Height - 360));
            body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            DockPanel.SetDock(body, Dock.Top);
            root.Children.Add(body);

            stack.Children.Add(Ui.Text(string.Format(BackupUi.T("{0} élément(s) sélectionné(s) · Aperçu avant application", "{0} selected item(s) · Preview before applying"), selected.Length), 19, "#192C43"));
            var options = new StackPanel();
            stack.Children.Add(options);

            // keys and names are parallel arrays: the combo index picks the key at the same index.
            // A new field must go into both at the same position.
            var keys = new[] { "System.Music.Artist", "System.Media.Year", "Name", "FileExtension", "System.Music.AlbumArtist", "System.Music.AlbumTitle", "System.Music.Genre", "System.Title", "System.Author", "System.Comment", "System.Keywords" };
            var names = new[] { BackupUi.T("Interprètes", "Artists"), BackupUi.T("Année", "Year"), BackupUi.T("Nom du fichier / dossier (extension conservée)", "File / folder name (extension preserved)"), BackupUi.T("Extension du fichier", "File extension"), BackupUi.T("Interprète de l’album", "Album artist"), BackupUi.T("Album", "Album"), BackupUi.T("Genre", "Genre"), BackupUi.T("Titre", "Title"), BackupUi.T("Auteurs", "Authors"), BackupUi.T("Commentaires", "Comments"), BackupUi.T("Mots clés", "Keywords") };
            // The saved field wins; otherwise the caller's key is used; if neither is found, index
            // 0 is selected.
            int savedField = Array.IndexOf(keys, saved.Field);
            var field = HelpTips.Tip(new ComboBox { ItemsSource = names, SelectedIndex = savedField >= 0 ? savedField : Math.Max(0, Array.IndexOf(keys, key)), Padding = new Thickness(7), Margin = new Thickness(0, 4, 0, 8), MaxWidth = 500, HorizontalAlignment = HorizontalAlignment.Left }, "Choisit le nom, l’extension ou l’information à modifier.", "Selects the name, extension, or information to edit.");
            AutomationProperties.SetName(field, BackupUi.T("Champ à modifier", "Field to edit"));
            options.Children.Add(field);
            var numberOptions = new WrapPanel { Margin = new Thickness(0, 0, 0, 7) };
            options.Children.Add(numberOptions);
            string numberingLabel = BackupUi.T("Numérotation dans l’ordre du panneau", "Numbering in pane order");
            // The selected index is later cast to BatchNameNumbering, so the item order must
            // follow the enum values. A saved value outside the enum falls back to index 0.
            var numberMode = HelpTips.Tip(new ComboBox { ItemsSource = new[] { BackupUi.T("Aucune numérotation", "No numbering"), BackupUi.T("Ajouter un préfixe numérique", "Add a numeric prefix"), BackupUi.T("Remplacer le nom par le numéro", "Replace the name with the number") }, SelectedIndex = Enum.IsDefined(typeof(BatchNameNumbering), saved.Numbering) ? (int)saved.Numbering : 0, MinWidth = 230, Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center }, "Numérote de 1 à N dans l’ordre de tri du panneau, du premier fichier sélectionné affiché au dernier.", "Numbers items from 1 to N in the pane’s sort order, from the first visible selected item to the last.");
            AutomationProperties.SetName(numberMode, numberingLabel);
            numberOptions.Children.Add(numberMode);
            string widthLabel = BackupUi.T("Nombre de chiffres", "Number of digits");
            numberOptions.Children.Add(new TextBlock { Text = widthLabel, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            // MaxLength stops long input, but the value is only checked, as 1 to 100, when a
            // preview with numbering is built.
            var numberWidth = HelpTips.Tip(new TextBox { Text = saved.NumberWidth ?? "4", Width = 62, MaxLength = 3, Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Center }, "Avec 4 chiffres, le compteur commence par 0001, 0002, 0003.", "With 4 digits, the counter starts at 0001, 0002, 0003.");
            AutomationProperties.SetName(numberWidth, widthLabel);
            numberOptions.Children.Add(numberWidth);
            var set = HelpTips.Tip(new CheckBox { IsChecked = saved.SetValue, Content = BackupUi.T("Définir la même valeur pour tous (sinon : transformer la valeur actuelle)", "Set the same value for all (otherwise: transform the current value)"), Margin = new Thickness(0, 0, 0, 5) }, "Part d’un même texte pour tous les éléments avant les transformations.", "Starts from the same text for every item before applying transformations.");
            options.Children.Add(set);
            // Starts disabled; fieldChanged, called below, enables it when the same-value box is
            // checked and number-only mode is off.
            var value = HelpTips.Tip(new TextBox { Text = saved.Value ?? "", Padding = new Thickness(6), IsEnabled = false, Margin = new Thickness(0, 0, 0, 8) }, "Valeur de départ commune. Une valeur vide efface le texte de départ.", "Common starting value. An empty value clears the starting text.");
            options.Children.Add(value);

            var transform = new WrapPanel();
            options.Children.Add(transform);
            // A saved case index is clamped to 0..3, so an out-of-range stored number still
            // selects a valid item.
            var letterCase = HelpTips.Tip(new ComboBox { ItemsSource = new[] { BackupUi.T("Casse inchangée", "Keep case"), BackupUi.T("Tout en MAJUSCULES", "ALL UPPERCASE"), BackupUi.T("Tout en minuscules", "all lowercase"), BackupUi.T("Première lettre en majuscule", "Capitalize first letter") }, SelectedIndex = Math.Min(3, Math.Max(0, saved.LetterCase)), Padding = new Thickness(6), Margin = new Thickness(0, 0, 12, 6) }, "Change les majuscules et minuscules du résultat après le remplacement et la découpe.", "Changes capitalization after replacement and trimming.");
            transform.Children.Add(letterCase);
            // Builds a labelled text box without steppers inside panel and returns it for the
            // caller to fill and decorate.
            Func<Panel, string, double, TextBox> field_ = (panel, label, width) =>
            {
                var group = new StackPanel { Margin = new Thickness(0, 0, 12, 6) };
                group.Children.Add(Ui.Text(label, 12, "#64748B"));
                var box = new TextBox { Width = width, Padding = new Thickness(6) };
                AutomationProperties.SetName(box, label);
                group.Children.Add(box);
                panel.Children.Add(group);
                return box;
            };
            var prefix = field_(transform, BackupUi.T("Préfixe", "Prefix"), 170);
            var suffix = field_(transform, BackupUi.T("Suffixe", "Suffix"), 170);
            prefix.Text = saved.Prefix ?? "";
            suffix.Text = saved.Suffix ?? "";
            HelpTips.Tip(prefix, "Ajoute le texte avant le nom transformé ou avant le numéro seul.", "Adds text before the transformed name or before the number in number-only mode.");
            HelpTips.Tip(suffix, "Ajoute le texte à la fin, avant l’extension d’un fichier.", "Adds text at the end, before a file extension.");
            var padding = field_(transform, BackupUi.T("Largeur des nombres (0 = aucune)", "Number width (0 = none)"), 130);
            padding.Text = saved.Padding ?? "0";
            HelpTips.Tip(padding, "Complète les nombres existants jusqu’à cette largeur. 0 désactive le remplissage.", "Pads existing numbers to this width. 0 turns padding off.");
            // Index 1 means '#' and index 0 means '0'; the rule built in updatePreview and the
            // saved PadWithHash flag both read it that way.
            var padChar = HelpTips.Tip(new ComboBox { ItemsSource = new[] { "0", "#" }, SelectedIndex = saved.PadWithHash ? 1 : 0, Width = 55, Padding = new Thickness(6), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 6) }, "Choisit le caractère de remplissage des nombres, 0 ou #.", "Chooses 0 or # as the number padding character.");
            transform.Children.Add(padChar);

            var replace = new WrapPanel();
            options.Children.Add(replace);
            var find = field_(replace, BackupUi.T("Rechercher la chaîne", "Find text"), 250);
            var replacement = field_(replace, BackupUi.T("Remplacer par", "Replace with"), 250);
            find.Text = saved.Find ?? "";
            replacement.Text = saved.Replacement ?? "";
            HelpTips.Tip(find, "Séparez les chaînes par ~, par exemple plan~action~code. Saisissez \\~ pour rechercher un tilde littéral.", "Separate search terms with ~, for example plan~action~code. Enter \\~ to find a literal tilde.");
            HelpTips.Tip(replacement, "Associez les remplacements dans le même ordre. Scène~~ remplace plan et supprime action et code. Une valeur vide ou manquante supprime la chaîne. Saisissez \\~ pour insérer un tilde.", "Enter replacements in the same order. Scene~~ replaces plan and removes action and code. An empty or missing value deletes the match. Enter \\~ to insert a tilde.");
            var ignoreCase = HelpTips.Tip(new CheckBox { IsChecked = saved.IgnoreCase, Content = BackupUi.T("Ignorer la casse", "Ignore case"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 10) }, "Trouve Plan, plan ou PLAN avec la même chaîne.", "Matches Plan, plan, or PLAN using the same search term.");
            replace.Children.Add(ignoreCase);

            var trimming = new WrapPanel();
            options.Children.Add(trimming);
            string firstCharactersLabel = BackupUi.T("Supprimer au début", "Remove from start");
            string lastCharactersLabel = BackupUi.T("Supprimer à la fin", "Remove from end");
            var first = CharacterCount(trimming, firstCharactersLabel, saved.RemoveFirst, "Retire les N premiers caractères après les remplacements. 0 conserve le début.", "Removes the first N characters after replacements. 0 keeps the start.");
            var last = CharacterCount(trimming, lastCharactersLabel, saved.RemoveLast, "Retire les N derniers caractères après les remplacements. Sur un fichier, l’extension reste entière. 0 conserve la fin.", "Removes the last N characters after replacements. For files, the extension stays intact. 0 keeps the end.");
            // Created here but added to options only after the extension fields, so it appears
            // below them.
            var recursive = HelpTips.Tip(new CheckBox { IsChecked = saved.Recursive, Content = BackupUi.T("Inclure les fichiers des dossiers sélectionnés et de leurs sous-dossiers (sans suivre les liens)", "Include files in selected folders and their subfolders (without following links)"), Margin = new Thickness(0, 2, 0, 7) }, "Pour les extensions et les métadonnées, inclut les fichiers des sous-dossiers.", "For extensions and metadata, includes files inside subfolders.");
            var extensionOptions = new WrapPanel();
            options.Children.Add(extensionOptions);
            var oldExtension = field_(extensionOptions, BackupUi.T("Extension actuelle", "Current extension"), 180);
            oldExtension.Text = saved.OldExtension ?? "";
            HelpTips.Tip(oldExtension, "Extension des fichiers à renommer, par exemple .jpeg.", "Extension of the files to rename, for example .jpeg.");
            var newExtension = field_(extensionOptions, BackupUi.T("Nouvelle extension", "New extension"), 180);
            newExtension.Text = saved.NewExtension ?? "";
            HelpTips.Tip(newExtension, "Extension à appliquer, par exemple .jpg.", "Extension to apply, for example .jpg.");
            options.Children.Add(recursive);
            var extensionHelp = Ui.Text(BackupUi.T("Exemple .jpeg → .jpg. La casse de l’extension actuelle est ignorée.", "Example .jpeg → .jpg. The current extension is matched without regard to case."), 12, "#64748B");
            stack.Children.Add(extensionHelp);
            var transformHelp = Ui.Text(BackupUi.T("Ordre : valeur → remplacement → découpe → casse → remplissage des séquences numériques → préfixe/suffixe. Exemple : piste7 → piste007 ; les nombres du préfixe/suffixe sont aussi complétés. L’année reste un nombre de 0 à 9999. Le stockage est précisé dans l’aperçu : dans le fichier si Windows le permet, sinon personnel à Browser++. Les erreurs empêchent l’application de cet aperçu.", "Order: value → replacement → trim → case → numeric sequence padding → prefix/suffix. Example: track7 → track007; prefix/suffix numbers are padded too. Year remains a number from 0 to 9999. The preview shows storage: in the file when Windows supports it, otherwise personal to Browser++. Errors prevent applying this preview."), 12, "#64748B");
            // The normal help text is kept so fieldChanged can switch back to it when number-only
            // mode is left.
            string defaultTransformHelp = transformHelp.Text;
            string numberOnlyHelp = BackupUi.T("Préfixe + numéro + suffixe. Exemple avec 5 chiffres, Plan_ et _montage → Plan_00001_montage.jpg.", "Prefix + number + suffix. Example with 5 digits, Plan_ and _edit → Plan_00001_edit.jpg.");
            stack.Children.Add(transformHelp);

            var footer = new StackPanel();
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            var status = Ui.Text(BackupUi.T("Configurez les modifications, puis cliquez sur Aperçu.", "Configure changes, then click Preview."), 13, "#192C43");
            footer.Children.Add(status);

            var actions = new WrapPanel();
            footer.Children.Add(actions);
            var livePreview = HelpTips.Tip(new CheckBox { Content = BackupUi.T("Aperçu en temps réel", "Live preview"), IsChecked = saved.LivePreview, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4) }, "Actualise l’aperçu après une courte pause dans la saisie. Seul Appliquer l’aperçu effectue les modifications.", "Refreshes the preview shortly after you stop typing. Only Apply preview makes changes.");
            // When no tooltip choice was saved, the global tooltip setting decides the initial
            // state.
            var showTooltips = UiSettings.TooltipToggle(dialog, saved.ShowTooltips ?? UiSettings.TooltipsEnabled, null);
            actions.Children.Add(livePreview);
            actions.Children.Add(showTooltips);
            var right_actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            footer.Children.Add(right_actions);

            var grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, Margin = new Thickness(0, 6, 0, 8), EnableRowVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.Column };
            HelpTips.Tip(grid, "Comparez les valeurs avant et après. Une erreur empêche l’application de l’aperçu.", "Compare values before and after. An error prevents applying the preview.");
            string[] columns = { "Name", "Before", "After", "Storage", "Status" };
            string[] labels = { BackupUi.T("Élément", "Item"), BackupUi.T("Avant", "Before"), BackupUi.T("Après", "After"), BackupUi.T("Stockage", "Storage"), BackupUi.T("Résultat", "Result") };
            string[] headerDescriptionsFrench = { "Nom et chemin de l’élément.", "Valeur actuelle.", "Résultat proposé.", "Champ ou emplacement de stockage.", "État de la modification ou détail de l’erreur." };
            string[] headerDescriptionsEnglish = { "Item name and path.", "Current value.", "Proposed result.", "Field or storage location.", "Change status or error details." };
            // The first column shows the item's Path as its tooltip, and every other column shows
            // its own bound value. The name column is twice as wide as the others.
            for (int n = 0; n < columns.Length; n++)
            {
                var wrap = new Style(typeof(TextBlock));
                wrap.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(n == 0 ? "Path" : columns[n])));
                grid.Columns.Add(new DataGridTextColumn { Header = HelpTips.Tip(new TextBlock { Text = labels[n] }, headerDescriptionsFrench[n], headerDescriptionsEnglish[n]), Binding = new Binding(columns[n]), ElementStyle = wrap, Width = new DataGridLength(n == 0 ? 2 : 1, DataGridLengthUnitType.Star), MinWidth = 100 });
            }
            root.Children.Add(grid);
            // The before column and its original style are kept so fieldChanged can swap in a Path
            // tooltip in extension mode and restore the value tooltip afterwards.
            var beforeColumn = (DataGridTextColumn)grid.Columns[1];
            var beforeValueStyle = ((DataGridBoundColumn)beforeColumn).ElementStyle;
            var beforePathStyle = new Style(typeof(TextBlock));
            beforePathStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("Path")));

            // Shared state for all handlers: plan is null when no valid preview exists, working is
            // true during a preview or an apply, applying only during an apply, and cancellation
            // belongs to the run in progress.
            BatchTextPlan plan = null;
            bool working = false, applying = false;
            CancellationTokenSource cancellation = null;
            // The timer runs on the UI thread. Because invalidate stops and restarts it, a live
            // preview fires only 300 ms after the last edit.
            var previewTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(300) };
            Button preview = null, commit = null, stop = null;
            // The errors button reads this variable when clicked, so it always shows the rows from
            // the latest preview.
            BatchTextRow[] displayedRows = new BatchTextRow[0];
            Button errors = Ui.Button(BackupUi.T("Détail des erreurs", "Error details"), () => BatchErrorDetails.Show(dialog, displayedRows));
            errors.IsEnabled = false;
            // Shows the number of error rows in the button caption and enables the button only
            // when at least one error exists.
            Action updateErrors = () => { int errorCount = displayedRows.Count(r => r.Error); errors.Content = BackupUi.T("Détail des erreurs", "Error details") + " (" + errorCount + ")"; errors.IsEnabled = errorCount > 0; };
            // Ignored during an apply so the plan being applied is not discarded. Otherwise it
            // clears the plan, cancels any running preview and, with live preview on, restarts the
            // delay timer. The null check covers the first call, made before commit exists.
            Action invalidate = () => { if (applying) return; plan = null; if (commit != null) commit.IsEnabled = false; if (cancellation != null) cancellation.Cancel(); status.Text = BackupUi.T("Aperçu à actualiser.", "Refresh the preview."); if (livePreview.IsChecked == true) { previewTimer.Stop(); previewTimer.Start(); } };
            // Every text input, including the digit count and both trim counts, makes the current
            // preview stale.
            foreach (TextBox box in new[] { value, prefix, suffix, padding, find, replacement, oldExtension, newExtension, numberWidth, first, last }) box.TextChanged += (s, e) => invalidate();
            foreach (ComboBox combo in new[] { letterCase, padChar }) combo.SelectionChanged += (s, e) => invalidate();
            // The shared value box is editable only while "same value" is checked.
            set.Click += (s, e) => { value.IsEnabled = set.IsChecked == true; invalidate(); };
            recursive.Click += (s, e) => invalidate();
            ignoreCase.Click += (s, e) => invalidate();
            // Number-only mode is Name with numbering index 2. It disables every transform,
            // because the result is just prefix, number and suffix. Numbering options are shown
            // only for Name.
            Action fieldChanged = () => { bool name = keys[field.SelectedIndex] == "Name"; bool extension = keys[field.SelectedIndex] == "FileExtension"; bool number_only = name && numberMode.SelectedIndex == 2; numberOptions.Visibility = name ? Visibility.Visible : Visibility.Collapsed; numberWidth.IsEnabled = name && numberMode.SelectedIndex > 0; set.IsEnabled = !number_only; value.IsEnabled = !number_only && set.IsChecked == true; letterCase.IsEnabled = padding.IsEnabled = padChar.IsEnabled = replace.IsEnabled = !number_only; trimming.IsEnabled = !number_only;
                transformHelp.Text = number_only ? numberOnlyHelp : defaultTransformHelp;
                // Column sorting is off while a Name numbering mode is active, so the grid keeps
                // the plan's row order while numbers are assigned.
                grid.CanUserSortColumns = !name || numberMode.SelectedIndex <= 0;
                // For extensions the item and storage columns are hidden, and the before cell's
                // tooltip shows the path instead of the value.
                grid.Columns[0].Visibility = grid.Columns[3].Visibility = extension ? Visibility.Collapsed : Visibility.Visible;
                beforeColumn.ElementStyle = extension ? beforePathStyle : beforeValueStyle;
                extensionOptions.Visibility = extensionHelp.Visibility = extension ? Visibility.Visible : Visibility.Collapsed;
                set.Visibility = value.Visibility = transform.Visibility = replace.Visibility = trimming.Visibility = transformHelp.Visibility = extension ? Visibility.Collapsed : Visibility.Visible;
                // Subfolders do not apply to renaming names, so the box is disabled and cleared.
                // The final invalidate marks any earlier preview as stale.
                recursive.IsEnabled = keys[field.SelectedIndex] != "Name"; if (!recursive.IsEnabled) recursive.IsChecked = false; invalidate(); };
            field.SelectionChanged += (s, e) => fieldChanged();
            numberMode.SelectionChanged += (s, e) => fieldChanged();
            // Sets the initial visibility and enabled states. Its invalidate also sets the status
            // and, with live preview on, starts the first automatic preview.
            fieldChanged();

            // Called only after preview, commit and stop exist. Options stay editable during a
            // preview, since an edit just invalidates and cancels it, and are locked only while
            // applying. Apply is enabled only when idle and the plan reports CanApply.
            Action<bool> busy = running => { working = running; options.IsEnabled = livePreview.IsEnabled = !applying; preview.IsEnabled = !running; stop.IsEnabled = running; commit.IsEnabled = !running && plan != null && plan.CanApply; };
            // An async lambda stored as an Action. Every exception is caught inside it, because
            // nothing awaits it.
            Action updatePreview = async () =>
            {
                // Prevents overlapping runs. While a preview or apply is still working, a new
                // request does nothing.
                if (working) return;
                previewTimer.Stop();
                // Validation errors thrown below skip the run and appear as the status. On
                // cancellation the plan is dropped, and "cancelled" is shown only if no live
                // refresh is pending. In every case the run's token source is disposed and
                // busy(false) restores the buttons.
                try
                {
                    string selectedKey = keys[field.SelectedIndex];
                    bool recursiveSelected = recursive.IsChecked == true;
                    BatchTextRule rule;
                    if (selectedKey == "FileExtension")
                        rule = new BatchTextRule { Key = selectedKey, Find = oldExtension.Text, Replacement = newExtension.Text, Recursive = recursiveSelected };
                    else
                    {
                        // Numbering only applies to the Name field; other fields always use None.
                        var mode = selectedKey == "Name" ? (BatchNameNumbering)numberMode.SelectedIndex : BatchNameNumbering.None;
                        int width = 4, pad = 0;
                        // Width defaults to 4 and is parsed only when numbering is on, so an
                        // invalid digit count blocks only previews that use it.
                        if (mode != BatchNameNumbering.None && (!int.TryParse(numberWidth.Text, out width) || width < 1 || width > 100)) throw new FormatException(BackupUi.T("Nombre de chiffres : entier de 1 à 100.", "Number of digits: integer from 1 to 100."));
                        // Padding is not parsed in number-only mode, where pad stays 0.
                        if (mode != BatchNameNumbering.NumberOnly && (!int.TryParse(padding.Text, out pad) || pad < 0 || pad > 100)) throw new FormatException(BackupUi.T("Largeur : nombre entier de 0 à 100.", "Width: integer from 0 to 100."));
                        // In number-only mode both trim counts are forced to 0 without reading
                        // their boxes, so invalid text there cannot block the preview.
                        rule = new BatchTextRule { Key = selectedKey, SetValue = set.IsChecked == true, Value = value.Text,
                            LetterCase = letterCase.SelectedIndex, Find = find.Text, Replacement = replacement.Text,
                            IgnoreCase = ignoreCase.IsChecked == true,
                            Prefix = prefix.Text, Suffix = suffix.Text, PadWidth = pad,
                            PadCharacter = padChar.SelectedIndex == 1 ? '#' : '0',
                            RemoveFirst = mode == BatchNameNumbering.NumberOnly ? 0 : ReadCharacterCount(first, firstCharactersLabel),
                            RemoveLast = mode == BatchNameNumbering.NumberOnly ? 0 : ReadCharacterCount(last, lastCharactersLabel),
                            Recursive = recursiveSelected, Numbering = mode, NumberWidth = width };
                    }
                    // A new source per run. Storing it in cancellation lets Stop, invalidate and
                    // Closing cancel exactly this run.
                    var run = new CancellationTokenSource();
                    cancellation = run;
                    busy(true);
                    status.Text = BackupUi.T("Préparation de l’aperçu…", "Preparing preview…");
                    // The Progress object, created on the UI thread, posts messages back to it. A
                    // message updates the status only while this run is still current, so late
                    // reports from a replaced run are dropped.
                    var reports = new Progress<string>(message => { if (cancellation == run) status.Text = message; });
                    // Plan building runs on the thread pool so the dialog stays responsive, and it
                    // receives the token for cancellation.
                    BatchTextPlan built = await Task.Run(() => BatchTextPlan.Create(selected, rule, store, run.Token, reports));
                    // If cancellation came after Create returned, the result is thrown away
                    // instead of being shown as current.
                    run.Token.ThrowIfCancellationRequested();
                    plan = built;
                    bool extensionOnly = selectedKey == "FileExtension";
                    // Extension mode lists only rows that change or fail, to hide the many files
                    // that do not match. The counts below still use every plan row.
                    displayedRows = (extensionOnly ? plan.Rows.Where(row => row.Changed || row.Error) : plan.Rows).ToArray();
                    grid.ItemsSource = displayedRows;
                    updateErrors();
                    status.Text = extensionOnly && displayedRows.Length == 0 ? BackupUi.T("Aucun fichier à renommer avec ces extensions.", "No files to rename with these extensions.") : string.Format(BackupUi.T("{0} à modifier · {1} inchangé(s) ou ignoré(s) · {2} erreur(s) · Aucun fichier modifié", "{0} to change · {1} unchanged or skipped · {2} error(s) · No file changed"), plan.Rows.Count(r => r.Changed), plan.Rows.Count(r => !r.Changed && !r.Error), plan.Rows.Count(r => r.Error));
                }
                catch (OperationCanceledException) { plan = null; if (!previewTimer.IsEnabled) status.Text = BackupUi.T("Aperçu annulé.", "Preview cancelled."); }
                catch (Exception ex) { plan = null; status.Text = ex.Message; }
                finally { if (cancellation != null) cancellation.Dispose(); cancellation = null; busy(false); }
            };
            // Preview starts the same routine as the live timer.
            preview = Ui.Button(BackupUi.T("Aperçu", "Preview"), updatePreview);
            // The timer repeats until updatePreview stops it. If a run is still working, each tick
            // is skipped and the next one tries again.
            previewTimer.Tick += (s, e) => { if (!working) updatePreview(); };
            // Unchecking cancels a pending refresh. Checking it invalidates the plan, so a fresh
            // preview follows after the delay.
            livePreview.Click += (s, e) => { if (livePreview.IsChecked == true) invalidate(); else previewTimer.Stop(); };
            // Applies the current plan through the caller's delegate. Setting applying locks the
            // options and makes invalidate a no-op until the apply finishes. Afterwards the plan
            // is cleared, so a new preview is required before applying again.
            commit = Ui.Button(BackupUi.T("Appliquer l’aperçu", "Apply preview"), async () =>
            {
                // Does nothing without a preview or when the plan reports it cannot be applied,
                // for example because of errors.
                if (plan == null || !plan.CanApply) return;
                previewTimer.Stop();
                applying = true;
                var run = new CancellationTokenSource();
                cancellation = run;
                busy(true);
                var reports = new Progress<string>(message => { if (cancellation == run) status.Text = message; });
                BatchTextOperation result = null;
                try
                {
                    result = await apply(plan, run.Token, reports);
                    // Redraws the existing rows so any row values changed by the apply appear
                    // without rebuilding the grid.
                    grid.Items.Refresh();
                    updateErrors();
                    // The changed count comes from the operation result and the error count from
                    // the plan rows. A stopped operation adds a note to the message.
                    status.Text = string.Format(BackupUi.T("{0} élément(s) modifié(s) · {1} erreur(s){2}. Annuler/Rétablir est disponible dans la fenêtre principale.", "{0} item(s) changed · {1} error(s){2}. Undo/Redo is available in the main window."), result.Applied.Count, plan.Rows.Count(r => r.Error), result.Cancelled ? BackupUi.T(" · opération arrêtée", " · operation stopped") : "");
                    // When the operation reports a retained workspace, its location is appended to
                    // the status.
                    if (!string.IsNullOrEmpty(result.RetainedWorkspace)) status.Text += BackupUi.T(" Copie temporaire isolée conservée : ", " Isolated temporary copy retained: ") + result.RetainedWorkspace;
                }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { applying = false; plan = null; if (cancellation != null) cancellation.Dispose(); cancellation = null; busy(false); }
            });
            commit.IsEnabled = false;
            // Cancels whichever preview or apply is current and also drops a pending live refresh.
            stop = Ui.Button(BackupUi.T("Arrêter", "Stop"), () => { previewTimer.Stop(); if (cancellation != null) cancellation.Cancel(); });
            stop.IsEnabled = false;
            var close = Ui.Button(BackupUi.T("Fermer", "Close"), dialog.Close);
            // IsCancel lets Escape close the dialog through the same Closing handler.
            close.IsCancel = true;
            right_actions.Children.Add(errors);
            right_actions.Children.Add(preview);
            right_actions.Children.Add(commit);
            right_actions.Children.Add(stop);
            right_actions.Children.Add(close);
            HelpTips.Tip(errors, "Affiche les erreurs de l’aperçu et les éléments concernés.", "Shows preview errors and affected items.");
            HelpTips.Tip(preview, "Calcule le résultat avec les réglages actuels.", "Calculates the result using the current settings.");
            HelpTips.Tip(commit, "Applique l’aperçu validé. Utilisez Annuler ou Rétablir dans la fenêtre principale.", "Applies the validated preview. Use Undo or Redo in the main window.");
            HelpTips.Tip(stop, "Demande l’arrêt de la préparation ou de l’application.", "Requests cancellation of preview or application.");
            HelpTips.Tip(close, "Ferme la fenêtre et mémorise les réglages affichés.", "Closes the window and remembers the settings shown.");
            // Tooltips stay visible on disabled controls, so their help remains readable while
            // those controls are locked.
            foreach (var control in new FrameworkElement[] { numberWidth, set, value, letterCase, padding, padChar, find, replacement, ignoreCase, first, last, recursive, errors, preview, commit, stop }) ToolTipService.SetShowOnDisabled(control, true);
            // While a preview or apply runs, closing is refused and the run is cancelled instead;
            // a second close after it ends succeeds. Otherwise the visible settings are saved as
            // typed, without validation, and a store failure is ignored.
            dialog.Closing += (s, e) =>
            {
                previewTimer.Stop();
                if (working)
                {
                    if (cancellation != null) cancellation.Cancel();
                    e.Cancel = true;
                    return;
                }
                var snapshot = new BatchTextSettings { Window = SavedWindowBounds.Capture(dialog), Field = keys[field.SelectedIndex], Numbering = (BatchNameNumbering)numberMode.SelectedIndex, NumberWidth = numberWidth.Text, SetValue = set.IsChecked == true, Value = value.Text, LetterCase = letterCase.SelectedIndex, Prefix = prefix.Text, Suffix = suffix.Text, Padding = padding.Text, PadWithHash = padChar.SelectedIndex == 1, Find = find.Text, Replacement = replacement.Text, IgnoreCase = ignoreCase.IsChecked == true, RemoveFirst = first.Text, RemoveLast = last.Text, Recursive = recursive.IsChecked == true, OldExtension = oldExtension.Text, NewExtension = newExtension.Text, LivePreview = livePreview.IsChecked == true, ShowTooltips = showTooltips.IsChecked == true };
                try { store.UpdateSession(p => p.LastBatchText = snapshot); } catch (Exception) { }
            };
            dialog.Content = root;
            // ShowDialog blocks until the dialog closes.
            dialog.ShowDialog();
        }
    }
}
