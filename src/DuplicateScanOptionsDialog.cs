/*
 * A modal choice of which tabs a duplicate search covers, shown with the count of saved network
 * places. The constructor builds the radio buttons and the two buttons; Ask then shows the window
 * and returns whatever the search button stored, or Cancel when the window closes any other way.
 */
using System.Windows;
using System.Windows.Controls;

namespace ExplorateurPlus
{
    /// <summary>
    /// Asks, before a duplicate search, whether the network places join the search: all tabs,
    /// only the tabs on this PC, or only the tabs elsewhere.
    /// </summary>
    internal sealed class DuplicateScanOptionsDialog
    {
        internal enum PersonalFilesBehavior { All, Include, Exclude, Cancel }

        private readonly Window window;
        /// <summary>
        /// Stays Cancel unless the search button runs, so closing with Esc, the cancel button or
        /// the window frame all give Cancel.
        /// </summary>
        private PersonalFilesBehavior answer = PersonalFilesBehavior.Cancel;

        internal DuplicateScanOptionsDialog(Window owner, string title, int networkPlaces)
        {
            window = Ui.Dialog(owner, title, 520);
            var stack = new StackPanel { Margin = new Thickness(22) };
            stack.Children.Add(Ui.Text(L10n.F(L10n.T("{0} emplacement(s) réseau enregistré(s). Quels onglets la recherche parcourt-elle ?"), networkPlaces), 14, "#192C43"));
            var all = new RadioButton { Content = L10n.T("Tous les onglets"), IsChecked = true, Margin = new Thickness(0, 0, 0, 6) };
            var include = new RadioButton { Content = L10n.T("Seulement les emplacements de ce PC"), Margin = new Thickness(0, 0, 0, 6) };
            var exclude = new RadioButton { Content = L10n.T("Seulement les emplacements hors de ce PC"), Margin = new Thickness(0, 0, 0, 12) };
            stack.Children.Add(all); stack.Children.Add(include); stack.Children.Add(exclude);
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var ok = Ui.Button("Rechercher", () =>
            {
                // Include is tested first, then Exclude, and any other state falls back to All,
                // which is also the radio checked at start.
                answer = include.IsChecked == true ? PersonalFilesBehavior.Include
                    : exclude.IsChecked == true ? PersonalFilesBehavior.Exclude : PersonalFilesBehavior.All;
                window.Close();
            });
            // Enter runs the search button; IsCancel on the cancel button lets Esc close the
            // window.
            ok.IsDefault = true;
            var cancel = Ui.Button("Annuler", () => window.Close());
            cancel.IsCancel = true; cancel.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(ok); actions.Children.Add(cancel);
            stack.Children.Add(actions);
            window.Content = stack;
        }

        /// <summary>Shows the dialog modally; Cancel when it is closed without a choice.</summary>
        internal PersonalFilesBehavior Ask()
        {
            window.ShowDialog();
            return answer;
        }
    }
}
