/*
 * Asks the user, in a modal dialog, how to handle files of a copy plan that already exist at the
 * destination, and returns the choice as a CopyPolicy, or null if the dialog is closed without
 * confirming. Three radio buttons choose no replacement, full replacement, or conditional
 * replacement; the conditional choice enables two criteria checkboxes and an OR/AND combo. The OK
 * handler checks the input, writes the policy into a captured local and sets DialogResult, which
 * closes the window and lets ShowDialog return that local.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ExplorateurPlus;

public static class ConflictDialog
{
	public static CopyPolicy Ask(Window owner, CopyPlan plan)
	{
		// Stays null unless the OK handler completes, so Cancel, Escape or closing the window
		// makes Ask return null.
		CopyPolicy answer = null;
		var dialog = Ui.Dialog(owner, L10n.T("Fichiers déjà présents"), 675);
		var root = new StackPanel{Margin = new Thickness(28, 24, 28, 24)};
		root.Children.Add(Ui.Text(L10n.T("Voulez-vous remplacer les fichiers existants ?"), 22, "#192C43"));
		root.Children.Add(Ui.Text(string.Format(L10n.T("{0} fichier(s) déjà présent(s) sur {1}. Les autres fichiers seront copiés normalement. Les dossiers de même nom seront fusionnés."), plan.Conflicts, plan.Files.Count), 13, "#64748B"));
		var destination = Ui.Text(L10n.T("Destination : ") + plan.Destination, 12, "#64748B"); destination.MaxHeight = 50; root.Children.Add(destination);
		var no = new RadioButton{Content = L10n.T("Non · conserver tous les fichiers existants"), GroupName = "Mode", Margin = new Thickness(0,7,0,14)};
		var replace = new RadioButton{Content = L10n.T("Oui · remplacer tous les fichiers existants"), GroupName = "Mode", Margin = new Thickness(0,0,0,14)};
		var conditional = new RadioButton{Content = L10n.T("Oui, sous conditions…"), GroupName = "Mode", Margin = new Thickness(0,0,0,12)};
		root.Children.Add(no); root.Children.Add(replace); root.Children.Add(conditional);
		var conditions = new StackPanel{Margin = new Thickness(24,0,0,14), IsEnabled = true};
		var newer = new CheckBox{Content = L10n.T("Le fichier à destination est plus ancien que celui à copier"), IsChecked = true, Margin = new Thickness(0,0,0,10)};
		var larger = new CheckBox{Content = L10n.T("Le fichier à destination est plus petit que celui à copier"), IsChecked = true, Margin = new Thickness(0,0,0,10)};
		conditions.Children.Add(newer); conditions.Children.Add(larger);
// Item order matters: the OK handler maps index 0 to OR and index 1 to AND (RequireAll).
var combination = new ComboBox{ SelectedIndex = 0, Padding = new Thickness(7,5,7,5), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 310 }; combination.Items.Add("Au moins une condition cochée (OU)"); combination.Items.Add("Toutes les conditions cochées (ET)");
		L10n.Combo(combination);
		conditions.Children.Add(combination); root.Children.Add(conditions);
		// Handlers are attached before IsChecked is set to true, so the initial selection goes
		// through them. Picking another radio button unchecks this one and disables the criteria
		// panel.
		conditional.Checked += (s,e)=> conditions.IsEnabled = true; conditional.Unchecked += (s,e)=> conditions.IsEnabled = false; conditional.IsChecked = true;
		root.Children.Add(Ui.Text(L10n.T("Les dates ou tailles égales ne déclenchent pas le remplacement. Ce choix s’applique uniquement à ce collage."), 12, "#64748B"));
		var buttons = new StackPanel{Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,8,0,0)};
		var cancel = Ui.Button(L10n.T("Annuler le collage"), () => dialog.Close()); cancel.IsCancel = true; buttons.Children.Add(cancel);
		var ok = Ui.Button(L10n.T("Continuer la copie"), () =>
		{
			// Conditional mode with both criteria unchecked could never replace anything, so it is
			// refused and the dialog stays open.
			if (conditional.IsChecked == true && newer.IsChecked != true && larger.IsChecked != true) { MessageBox.Show(dialog, L10n.T("Cochez au moins une condition."), "Condition manquante", MessageBoxButton.OK, MessageBoxImage.Information); return; }
			// "Replace all" wins, then conditional, otherwise None. The criteria flags and
			// RequireAll are recorded even when the mode is not Conditional.
			answer = new CopyPolicy { Mode = replace.IsChecked == true ? ReplacementMode.All : conditional.IsChecked == true ? ReplacementMode.Conditional : ReplacementMode.None, SourceNewer = newer.IsChecked == true, SourceLarger = larger.IsChecked == true, RequireAll = combination.SelectedIndex == 1 };
			dialog.DialogResult = true;
		});
		ok.Background = Ui.Brush("#087F78"); ok.Foreground = Brushes.White; ok.IsDefault = true; buttons.Children.Add(ok); root.Children.Add(buttons);
		dialog.Content = root; dialog.ShowDialog(); return answer;
	}
}
