/*
 * Builds a collapsible sidebar block from a localized title and any content, optionally with an
 * icon before the title. It reports each toggle of its own expanded state to a caller-supplied
 * callback so the state can be saved.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public sealed class SidebarSection : Expander
    {
        /// <summary>
        /// Overload without an icon, which gives the small grey heading style.
        /// </summary>
        public SidebarSection(string title, object content, bool collapsed, Action<bool> save)
            : this(title, content, collapsed, save, null) { }
        // icon : petite icône optionnelle affichée avant le titre.
        public SidebarSection(string title, object content, bool collapsed, Action<bool> save, FrameworkElement icon)
        {
            // Without an icon the heading is size 10 grey text; with one it is size 13 dark text
            // beside the icon.
            TextBlock heading = new TextBlock { Text = L10n.T(title), FontSize = icon == null ? 10 : 13, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush(icon == null ? "#8090A1" : "#192C43"), VerticalAlignment = VerticalAlignment.Center };
            if (icon == null) Header = heading;
            else
            {
                StackPanel combined = new StackPanel { Orientation = Orientation.Horizontal };
                icon.Margin = new Thickness(0, 0, 7, 0);
                combined.Children.Add(icon); combined.Children.Add(heading);
                Header = combined;
            }
            // IsExpanded is the inverse of the saved collapsed flag. The margin test uses the
            // untranslated title, so only the ACCÈS RAPIDE block has no top gap; every other block
            // sits 18 units lower.
            Content = content; IsExpanded = !collapsed; Foreground = Ui.Brush("#192C43"); Margin = new Thickness(0, title == "ACCÈS RAPIDE" ? 0 : 18, 0, 0); HorizontalContentAlignment = HorizontalAlignment.Stretch;
            SetResourceReference(TemplateProperty, "SidebarSectionTemplate");
            AutomationProperties.SetName(this, L10n.T(title));
            ToolTip = Ui.HelpTip(L10n.T("Cliquez sur le triangle pour replier ou déplier ce bloc."), 480);
            // The Source check ignores Expanded and Collapsed events that bubble up from expanders
            // nested in the content, so only this block's own toggle is saved; save gets true when
            // collapsed.
            Expanded += (s, e) => { if (e.Source == this) save(false); };
            Collapsed += (s, e) => { if (e.Source == this) save(true); };
        }
    }
}
