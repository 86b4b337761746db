/*
 * Attaches bilingual help tooltips to WPF controls, either explicitly through the Tip extension or
 * automatically when a button loads with a label found in a lookup table. Each control's
 * French/English pair is kept in an attached property, so Refresh can later redraw its tooltip in
 * the current language and reuse the TextBlock when it can. Initialize must run once before
 * automatic matching works: it fills the table, calls HelpTipCatalog.Register and hooks the Loaded
 * event of every ButtonBase. When the audit variable is set, buttons left without a match are
 * logged to a text file in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ExplorateurPlus
{
    // Association statique des bulles d'aide aux contrôles de l'interface.
    public static class HelpTips
    {
        /// <summary>
        /// Guards Initialize so the tables are filled and the class handler is registered only
        /// once.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// Holds the Pair behind a control's tooltip; Refresh reads it back to rebuild the tooltip
        /// or change its text.
        /// </summary>
        private static readonly DependencyProperty PairProperty =
            DependencyProperty.RegisterAttached("HelpTipPair", typeof(Pair), typeof(HelpTips));

        /// <summary>
        /// Fluent extension: it stores the pair, sets a tooltip in the current language and returns
        /// the same element so calls can be chained. A null element returns null and changes
        /// nothing. Width defaults to 420.
        /// </summary>
        internal static T Tip<T>(this T element, string fr, string en, double width = 420) where T : FrameworkElement
        {
            if (element == null) return default(T);
            Pair pair = new Pair { Fr = fr, En = en, Width = width };
            element.SetValue(PairProperty, pair);
            element.ToolTip = Build(pair);
            return element;
        }

        private static ToolTip Build(Pair pair)
        {
            // The cast below assumes the tooltip's Content is a DependencyObject; Refresh later
            // expects it to be a TextBlock so it can update the text in place.
            ToolTip tip = Ui.HelpTip(Text(pair), pair.Width);
            L10n.KeepData(tip);
            L10n.KeepData((DependencyObject)tip.Content);
            return tip;
        }

        private static string Text(Pair pair)
        {
            // English is used only when the language is exactly "en" and the English text is
            // non-empty. Otherwise French is shown, so a pair registered with a null English text
            // shows French in both languages.
            return L10n.Language == "en" && !String.IsNullOrEmpty(pair.En) ? pair.En : pair.Fr;
        }

        /// <summary>
        /// Does nothing for controls that never received a pair, or for owners that are not
        /// FrameworkElements. When the current tooltip is a ToolTip holding a TextBlock, only its
        /// text is replaced; any other tooltip, including one set by other code, is rebuilt from
        /// the pair.
        /// </summary>
        internal static void Refresh(DependencyObject owner)
        {
            Pair pair = owner.GetValue(PairProperty) as Pair;
            if (pair == null) return;
            FrameworkElement element = owner as FrameworkElement;
            ToolTip tip = element == null ? null : element.ToolTip as ToolTip;
            TextBlock block = tip == null ? null : tip.Content as TextBlock;
            if (block == null && element != null) { element.ToolTip = Build(pair); return; }
            if (block != null) block.Text = Text(pair);
        }

        // Bulles standard, attribuées à tout bouton portant un libellé connu et
        // resté sans bulle propre. Le libellé doit correspondre après
        // Key() : séquence d'accélérateur et points de suspension
        // confondus.
        private static readonly Dictionary<string, Pair> standard =
            new Dictionary<string, Pair>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each translated French label to its pair. Find fills it lazily the first time an
        /// English label misses the standard table.
        /// </summary>
        private static readonly Dictionary<string, Pair> english =
            new Dictionary<string, Pair>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds every registered French label with its pair, in registration order; the English
        /// table is built from it.
        /// </summary>
        private static readonly List<Tuple<string, Pair>> labels =
            new List<Tuple<string, Pair>>();
        /// <summary>
        /// Set to "en" once the english table has been built, so later misses reuse it.
        /// </summary>
        private static string englishFor = "";

        /// <summary>
        /// The French key always overwrites an earlier entry, while the English key is added only
        /// if still free. So "OK"/"OK" or "Pause"/"Pause" keep a single entry, and an English label
        /// never displaces a French one.
        /// </summary>
        private static void Add(string fr, string en, string tipFr, string tipEn)
        {
            Pair pair = new Pair { Fr = tipFr, En = tipEn, Width = 420 };
            standard[Key(fr)] = pair;
            if (!String.IsNullOrEmpty(en) && !standard.ContainsKey(Key(en))) standard[Key(en)] = pair;
            labels.Add(Tuple.Create(fr, pair));
        }

        /// <summary>
        /// Entry point for other classes to register more labels under the same rules as Add.
        /// </summary>
        internal static void Label(string fr, string en, string tipFr, string tipEn)
        {
            Add(fr, en, tipFr, tipEn);
        }

        private static string Key(string label)
        {
            // Normalises a label: underscores (access-key markers) are dropped, three dots become
            // the ellipsis character and outer spaces are trimmed. For example, "_Parcourir..."
            // and "Parcourir…" share one key, and the dictionaries' comparer ignores case.
            return (label ?? "").Replace("_", "").Replace("...", "…").Trim();
        }

        private static Pair Find(string label)
        {
            Pair pair;
            // A direct match on a registered French or English label is tried first.
            if (standard.TryGetValue(Key(label), out pair)) return pair;
            // French gets no second chance. In English, labels produced by L10n.T that differ from
            // the registered English text are tried next.
            if (L10n.Language != "en") return null;
            if (englishFor != "en")
            {
                english.Clear();
                foreach (Tuple<string, Pair> entry in labels)
                {
                    string key = Key(L10n.T(entry.Item1));
                    // When two French labels translate to the same text, the first one registered
                    // keeps the key.
                    if (!english.ContainsKey(key)) english[key] = entry.Item2;
                }
                englishFor = "en";
            }
            return english.TryGetValue(Key(label), out pair) ? pair : null;
        }

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;

            // Couvre d'emblée les boutons d'action courants. Tout bouton sans
            // correspondance est consigné en mode audit.
            Add("Fermer", "Close", "Ferme cette fenêtre.", "Closes this window.");
            Add("Annuler", "Cancel", "Ferme la fenêtre sans appliquer les modifications, ou interrompt l’opération en cours (Échap).", "Closes the window without applying the changes, or stops the current operation (Esc).");
            Add("Enregistrer", "Save", "Enregistre les valeurs affichées.", "Saves the values shown.");
            Add("OK", "OK", "Valide et ferme la fenêtre.", "Confirms and closes the window.");
            Add("Valider", "Confirm", "Valide les valeurs saisies.", "Confirms the values entered.");
            Add("Appliquer", "Apply", "Applique les modifications affichées.", "Applies the changes shown.");
            Add("Oui", "Yes", "Accepte la proposition.", "Accepts the proposal.");
            Add("Non", "No", "Refuse la proposition.", "Declines the proposal.");
            Add("Parcourir…", "Browse…", "Ouvre une fenêtre pour choisir l’emplacement.", "Opens a window to choose the location.");
            Add("Choisir…", "Choose…", "Ouvre le sélecteur pour faire un choix.", "Opens the picker to make a choice.");
            Add("Effacer", "Clear", "Vide ce champ.", "Clears this field.");
            Add("Actualiser", "Refresh", "Relit les informations et met la liste à jour.", "Reads the information again and updates the list.");
            Add("Arrêter", "Stop", "Arrête l’opération en cours.", "Stops the current operation.");
            Add("Pause", "Pause", "Met l’opération en pause ; cliquez à nouveau pour reprendre.", "Pauses the operation; click again to resume.");
            Add("Démarrer", "Start", "Lance l’opération.", "Starts the operation.");
            Add("Rechercher", "Search", "Lance la recherche avec les critères saisis.", "Runs the search with the criteria entered.");
            Add("Aperçu", "Preview", "Montre le résultat avant de l’appliquer.", "Shows the result before applying it.");
            Add("Tout cocher", "Select all", "Coche toutes les cases de la liste.", "Ticks every box in the list.");
            Add("Tout décocher", "Clear all", "Décoche toutes les cases de la liste.", "Clears every box in the list.");
            Add("Couleur par défaut", "Default colour", "Revient à la couleur d’origine.", "Goes back to the original colour.");
            Add("Autre couleur…", "Other colour…", "Ouvre le sélecteur de couleurs de Windows pour choisir une couleur libre.", "Opens the Windows colour picker to choose any colour.");
            Add("Ajouter", "Add", "Ajoute l’élément saisi à la liste.", "Adds the item entered to the list.");
            Add("Ajouter…", "Add…", "Ajoute un nouvel élément à la liste.", "Adds a new item to the list.");
            Add("Modifier…", "Edit…", "Modifie l’élément sélectionné.", "Edits the selected item.");
            Add("Supprimer", "Delete", "Supprime l’élément sélectionné.", "Deletes the selected item.");
            Add("Renommer…", "Rename…", "Donne un autre nom à l’élément sélectionné.", "Gives the selected item another name.");
            Add("Nouveau…", "New…", "Crée un nouvel élément.", "Creates a new item.");
            Add("Créer", "Create", "Crée l’élément avec les valeurs saisies.", "Creates the item with the values entered.");
            Add("Copier", "Copy", "Copie le texte affiché dans le Presse-papiers.", "Copies the text shown to the clipboard.");
            Add("Ouvrir", "Open", "Ouvre l’élément sélectionné.", "Opens the selected item.");
            Add("Importer", "Import", "Importe les éléments cochés.", "Imports the ticked items.");
            Add("Importer…", "Import…", "Choisit un fichier à importer.", "Chooses a file to import.");
            Add("Nouvel essai", "Try again", "Relance l’opération.", "Runs the operation again.");
            Add("Par défaut", "Default", "Remet les valeurs par défaut.", "Restores the default values.");
            Add("Sélectionner", "Select", "Retient l’élément sélectionné.", "Keeps the selected item.");
            Add("Dossier parent", "Parent folder", "Remonte d’un niveau dans l’arborescence.", "Goes up one level in the folder tree.");
            Add("← Retour", "← Back", "Revient à l’affichage précédent.", "Goes back to the previous view.");
            Add("Annuler l’opération", "Cancel operation", "Interrompt l’opération en cours ; ce qui est déjà fait est conservé.", "Interrupts the current operation; what is already done is kept.");
            Add("Inclure les sous-dossiers", "Include subfolders", "Traite aussi le contenu de tous les sous-dossiers.", "Also processes the content of every sub-folder.");
            Add("Choisir un dossier…", "Choose a folder…", "Ouvre une fenêtre pour choisir le dossier.", "Opens a window to choose the folder.");
            Add("Tester la connexion", "Test connection", "Essaie de se connecter avec les paramètres saisis, sans rien enregistrer.", "Tries to connect with the settings entered, without saving anything.");
            Add("Me rappeler plus tard", "Remind me later", "Ferme ce message ; il sera proposé de nouveau plus tard.", "Closes this message; it will be offered again later.");
            // Runs after the standard entries are in place; any label later registered through
            // Label with an existing French key replaces that entry, following Add's rules.
            HelpTipCatalog.Register();
            // The final true makes the handler run even for Loaded events already marked handled.
            // Being bound to ButtonBase, it also covers check boxes, toggle buttons and repeat
            // buttons for every Loaded event raised after this call.
            EventManager.RegisterClassHandler(typeof(ButtonBase), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnButtonLoaded), true);
        }

        // Audit des boutons restés sans bulle, activé par une variable
        // d'environnement.
        private static readonly bool audit = Environment.GetEnvironmentVariable("RBDB_BULLES_AUDIT") == "1";
        /// <summary>
        /// Records already written, so each window/type/label combination is logged only once per
        /// process; every access goes through a lock.
        /// </summary>
        private static readonly HashSet<string> audited = new HashSet<string>();

        private static void OnButtonLoaded(object sender, RoutedEventArgs e)
        {
            ButtonBase button = (ButtonBase)sender;
            // Controls that already have a tooltip keep it. Buttons generated by a template
            // (TemplatedParent set), such as parts of a ScrollBar or ComboBox, are left alone.
            if (button.ToolTip != null || button.TemplatedParent != null) return;
            // Only plain string content or a TextBlock's text is matched; buttons with other
            // content, such as images, go straight to the audit branch.
            string content = button.Content as string;
            if (content == null)
            {
                TextBlock block = button.Content as TextBlock;
                if (block != null) content = block.Text;
            }
            Pair pair = content == null ? null : Find(content);
            if (pair != null)
            {
                // Storing the pair lets Refresh switch this automatic tooltip to another language,
                // just like one set through Tip.
                button.SetValue(PairProperty, pair);
                button.ToolTip = Build(pair);
            }
            else
            {
                // Consigné seulement si l'audit est actif, et une seule fois
                // par couple fenêtre/libellé.
                if (!audit) return;
                Window window = Window.GetWindow(button);
                if (HasAncestorTip(button)) return;
                // Each record reads "window title | button type | label", with "?" when the button
                // has no window and the content's string form when it is not text.
                string record = (window == null ? "?" : window.Title) + " | " + button.GetType().Name + " | " +
                    (content ?? Convert.ToString(button.Content));
                // HashSet.Add returns false for a record already seen, which ends the handler
                // before anything is written.
                lock (audited)
                    if (!audited.Add(record)) return;
                try
                {
                    // Each line is prefixed with the local time in the sortable "s" format.
                    // IOException is swallowed, so a failed write never interrupts loading the
                    // button.
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "Browser++-bulles-manquantes.txt"),
                        DateTime.Now.ToString("s") + " | " + record + Environment.NewLine);
                }
                catch (IOException) { }
            }
        }

        // Un ancêtre visuel porteur d'une bulle couvre déjà le contrôle, ce
        // qui n'est pas un manque.
        private static bool HasAncestorTip(DependencyObject element)
        {
            // Climbs the visual tree from the button's parent. The tooltip test runs before the
            // Window test, so a tooltip on the window itself still counts; the walk ends at the
            // first Window or at the root.
            for (DependencyObject parent = VisualTreeHelper.GetParent(element);
                parent != null; parent = VisualTreeHelper.GetParent(parent))
            {
                FrameworkElement ancestor = parent as FrameworkElement;
                if (ancestor != null && ancestor.ToolTip != null) return true;
                if (parent is Window) return false;
            }
            return false;
        }

        /// <summary>
        /// Holds the French and English tooltip texts and the width. Instances are shared, so every
        /// button matched to one label refers to the same Pair.
        /// </summary>
        private sealed class Pair
        {
            public string Fr;
            public string En;
            public double Width;
        }
    }
}
