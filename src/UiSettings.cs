/*
 * Keeps tooltip and text-editing settings in static fields and applies them to WPF through
 * class-wide event handlers. Apply copies a Preferences object into those fields and pushes the
 * undo limit to text boxes already in open windows. On its first call only, it also registers
 * handlers for text-box load, right-click and focus, and for tooltip opening and opened. An
 * inheritable attached property lets a window or panel override the global tooltip flag.
 * OnTooltipOpening reads that property and copies it onto the ToolTip, and the Opened handler
 * checks it again before speaking or coloring the tip. TooltipToggle builds a checkbox that sets
 * this property and saves the choice through a callback.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ExplorateurPlus
{
    public static class UiSettings
    {
        /// <summary>
        /// Show duration in seconds, kept within 2..10 by NormalizeTooltipSeconds and multiplied by
        /// 1000 when set on an element.
        /// </summary>
        static int tooltipSeconds = DefaultTooltipSeconds;
        internal const int MinimumTooltipSeconds = 2;
        internal const int MaximumTooltipSeconds = 10;
        internal const int DefaultTooltipSeconds = 5;
        /// <summary>
        /// A null value means "follow the global setting". Because the property inherits, setting
        /// it on a window reaches every descendant element.
        /// </summary>
        static readonly DependencyProperty TooltipScopeProperty =
        DependencyProperty.RegisterAttached("TooltipScope", typeof(bool?), typeof(UiSettings),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// When true, the global setting shows tooltips only on GridView and DataGrid column
        /// headers. An explicit scope value overrides this.
        /// </summary>
        static bool columnHeadersOnly;
        static bool enabled = true;
        static bool speakingTooltips;
        /// <summary>
        /// An empty string means the tooltip keeps its default background and foreground.
        /// </summary>
        static string tooltipHex = "";
        /// <summary>
        /// Undo limit given to every configured TextBox. Apply clamps it to 1..100.
        /// </summary>
        static int historyLimit = 30;
        /// <summary>
        /// Guards the one-time registration in Apply, since class handlers registered twice would
        /// each run on every event.
        /// </summary>
        static bool initialized;

        internal static void SetTooltipScope(FrameworkElement scope, bool show)
        {
            scope.SetValue(TooltipScopeProperty, show);
        }

        /// <summary>
        /// The scope is set before the checkbox exists, so the initial state applies at once. When
        /// the save callback throws an IO or access exception, the checkbox and scope are reverted
        /// and a warning is shown, so the visible state matches the stored one. Any other exception
        /// propagates.
        /// </summary>
        internal static CheckBox TooltipToggle(FrameworkElement scope, bool show, Action<bool> save)
        {
            SetTooltipScope(scope, show);
            var check = HelpTips.Tip(new CheckBox { Content = BackupUi.T("Afficher les bulles d’aide", "Show tooltips"), IsChecked = show,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 4) },
                    "Affiche l’aide et les raccourcis des commandes de cette fenêtre.", "Shows help and keyboard shortcuts for this window’s controls.", 420);
            check.Click += (s, e) =>
            {
                bool value = check.IsChecked == true;
                SetTooltipScope(scope, value);
                if (!value)
                    TooltipSpeech.Stop();
                if (save != null)
                {
                    try { save(value); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        check.IsChecked = !value;
                        SetTooltipScope(scope, !value);
                        System.Windows.MessageBox.Show(Window.GetWindow(check), BackupUi.T("Impossible d’enregistrer le réglage des bulles d’aide.", "Unable to save the tooltip setting."), "Browser++", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            };
            return check;
        }

        public static bool TooltipsEnabled { get { return enabled; } }
        public static string TooltipColor { get { return tooltipHex; } }
        /// <summary>
        /// For example, 1 becomes 2, 15 becomes 10 and 7 stays 7.
        /// </summary>
        internal static int NormalizeTooltipSeconds(int seconds)
        {
            return Math.Max(MinimumTooltipSeconds, Math.Min(MaximumTooltipSeconds, seconds));
        }

        /// <summary>
        /// Safe to call repeatedly: the fields are refreshed on every call, but handlers are
        /// registered only on the first.
        /// </summary>
        public static void Apply(Preferences preferences)
        {
            enabled = preferences.TooltipsEnabled;
            tooltipHex = preferences.TooltipColor ?? "";
            tooltipSeconds = NormalizeTooltipSeconds(preferences.TooltipDurationSeconds);
            columnHeadersOnly = preferences.TooltipsColumnHeadersOnly;
            speakingTooltips = preferences.TooltipsSpoken;
            // Cuts off speech already in progress once tooltips or spoken tooltips are turned off.
            if (!enabled || !speakingTooltips) TooltipSpeech.Stop();
            // For example, 0 becomes 1 and 250 becomes 100.
            historyLimit = Math.Max(1, Math.Min(100, preferences.HistoryLimit));
            if (Application.Current != null)
            {
                // Text boxes that are already loaded will not raise Loaded again, so the new limit
                // is pushed to them here.
                foreach (Window window in Application.Current.Windows) SetTextUndoLimit(window);
            }

            if (initialized)
                return;
            initialized = true;
            HelpTips.Initialize();
            SliderFocus.Initialize();
            // The final true makes these handlers run even for events already marked handled.
            // Together they configure a box when it loads, before its context menu opens and when
            // it gets focus.
            EventManager.RegisterClassHandler(typeof(TextBox), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((s, e) => ConfigureTextBox((TextBox)s)), true);
            EventManager.RegisterClassHandler(typeof(TextBox),
                UIElement.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(
                    (s, e) => ConfigureTextBox((TextBox)s)), true);
            EventManager.RegisterClassHandler(typeof(TextBox),
                Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(
                    (s, e) => ConfigureTextBox((TextBox)s)), true);
            // Registered for both element base classes so that tooltips on content elements are
            // filtered too.
            EventManager.RegisterClassHandler(typeof(FrameworkElement),
                ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(OnTooltipOpening));
            EventManager.RegisterClassHandler(typeof(FrameworkContentElement),
                ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler(OnTooltipOpening));
            EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
                new RoutedEventHandler((s, e) =>
                {
                    var tip = (ToolTip)s;
                    var target = tip.PlacementTarget;
                    // The scope is looked up on the placement target first, then on the tip itself
                    // (copied there by OnTooltipOpening). If both are null, the global flag
                    // decides. A tip that fails this check is closed.
                    bool? scope = target == null ? null : (bool?)target.GetValue(TooltipScopeProperty);
                    if (scope == null)
                        scope = (bool?)tip.GetValue(TooltipScopeProperty);
                    if (scope ?? TooltipsEnabled)
                    {
                        if (speakingTooltips) TooltipSpeech.Read(tip);
                        if (string.IsNullOrEmpty(TooltipColor))
                        {
                            tip.ClearValue(Control.BackgroundProperty);
                            tip.ClearValue(Control.ForegroundProperty);
                        }
                        else
                        {
                            try
                            {
                                // Accepts any string ColorConverter understands, such as a color
                                // name or a #hex value. An unparsable string raises
                                // FormatException, which leaves the tip's current brushes
                                // unchanged.
                                var color = (Color)ColorConverter.ConvertFromString(TooltipColor);
                                tip.Background = new SolidColorBrush(color);
                                // The foreground is taken from ContrastColors.ReadableText for the
                                // new background.
                                tip.Foreground = ContrastColors.ReadableText(tip.Background, null);
                            }
                            catch (FormatException) { }
                        }
                    }
                    else tip.IsOpen = false;
                }));
        }

        static void OnTooltipOpening(object sender, ToolTipEventArgs e)
        {
            var element = (DependencyObject)sender;
            bool? scope = (bool?)element.GetValue(TooltipScopeProperty);
            // The ?? operator binds looser than &&, so an explicit scope wins outright, even over
            // columnHeadersOnly. For example, with scope null, tooltips enabled and
            // columnHeadersOnly true, a Button gives false and its tooltip is suppressed by
            // marking the event handled.
            if (!(scope ?? TooltipsEnabled && (!columnHeadersOnly || element is GridViewColumnHeader || element is DataGridColumnHeader)))
                e.Handled = true;
            else
            {
                HelpTips.Refresh(element);
                var tip = ToolTipService.GetToolTip(element) as ToolTip;
                // A tooltip opens in its own popup, outside the element's tree, so the scope is
                // copied onto the ToolTip for the Opened handler to read. When the tooltip is not
                // a ToolTip object, nothing is copied.
                if (tip != null) tip.SetValue(TooltipScopeProperty, scope);
                // For example, 5 seconds becomes 5000 ms.
                ToolTipService.SetShowDuration(element, tooltipSeconds * 1000);
            }
        }
        /// <summary>
        /// Runs many times per box. The undo limit is reapplied every time, but the menu is built
        /// only once, and a context menu assigned elsewhere is left alone.
        /// </summary>
        internal static void ConfigureTextBox(TextBox box)
        {
            box.UndoLimit = historyLimit;
            if (box.ContextMenu != null) return;
            var menu = new ContextMenu { PlacementTarget = box };
            var owner = Window.GetWindow(box);
            // The menu lives in a separate popup, so it borrows the window's resources to resolve
            // the SurfaceBrush and TextBrush references.
            if (owner != null) menu.Resources = owner.Resources;
            menu.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
            menu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // CommandTarget ties each command to this box rather than to whatever element has
            // focus.
            Action<string, RoutedUICommand, string> add = (label, command, gesture) =>
                menu.Items.Add(new MenuItem { Header = label, Command = command,
                    CommandTarget = box, InputGestureText = gesture });
            add(BackupUi.T("Annuler", "Undo"), ApplicationCommands.Undo, "Ctrl+Z");
            add(BackupUi.T("Rétablir", "Redo"), ApplicationCommands.Redo, "Ctrl+Y");
            menu.Items.Add(new Separator());
            add(BackupUi.T("Couper", "Cut"), ApplicationCommands.Cut, "Ctrl+X");
            add(BackupUi.T("Copier", "Copy"), ApplicationCommands.Copy, "Ctrl+C");
            add(BackupUi.T("Coller", "Paste"), ApplicationCommands.Paste, "Ctrl+V");
            menu.Items.Add(new Separator());
            add(BackupUi.T("Tout sélectionner", "Select all"), ApplicationCommands.SelectAll, "Ctrl+A");
            box.ContextMenu = menu;
        }
        /// <summary>
        /// Walks the logical tree recursively, so elements that exist only in the visual tree
        /// (inside templates) are not reached.
        /// </summary>
        static void SetTextUndoLimit(DependencyObject root)
        {
            if (root is TextBox box) ConfigureTextBox(box);
            foreach (var child in LogicalTreeHelper.GetChildren(root))
                if (child is DependencyObject d) SetTextUndoLimit(d);
        }
    }
}
