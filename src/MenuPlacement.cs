/*
 * Positions the popups of WPF menus by swapping their placement for custom callbacks found through
 * each item's template part "PART_Popup". Attach registers class-wide handlers once, which affect
 * every MenuItem with the SubmenuHeader role, and adds per-item handlers to the given menu's
 * top-level items. Both kinds of handler run on Loaded and SubmenuOpened.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shell;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace ExplorateurPlus
{
    /// <summary>
    /// Keeps menu popups next to the item that opened them.
    /// Top-level submenus open directly below their header; nested levels open
    /// to the right and flip to the left to prevent horizontal clipping.
    /// </summary>
    public static class MenuPlacement
    {
        /// <summary>
        /// Class handlers apply to all MenuItems in the application, so they are registered once;
        /// registering again would run AlignNestedMenu twice per event.
        /// </summary>
        private static bool nestedHandlersRegistered;

        private static void AlignNestedMenu(object sender, RoutedEventArgs e)
        {
            // SubmenuOpened bubbles, so the event is ignored unless this item raised it.
            if (!(sender is MenuItem item) || !ReferenceEquals(e.Source, item) || item.Role != MenuItemRole.SubmenuHeader)
                return;
            // Ensures the template's parts exist before FindName searches them.
            item.ApplyTemplate();
            if (!(item.Template?.FindName("PART_Popup", item) is Popup popup))
                return;
            popup.PlacementTarget = item;
            popup.HorizontalOffset = 0;
            // WPF tries these in order. For a 200-wide item and 150-wide popup, x=199 opens right,
            // overlapping one pixel; the fallback x=-149 ends the popup at x=1.
            popup.CustomPopupPlacementCallback = (size, target, offset) => new[]
            {
                new CustomPopupPlacement(new Point(target.Width - 1, 0), PopupPrimaryAxis.Vertical),
                new CustomPopupPlacement(new Point(1 - size.Width, 0), PopupPrimaryAxis.Vertical)
            };
            popup.Placement = PlacementMode.Custom;
        }

        public static void Attach(Menu menu)
        {
            if (!nestedHandlersRegistered)
            {
                nestedHandlersRegistered = true;
                EventManager.RegisterClassHandler(typeof(MenuItem), FrameworkElement.LoadedEvent, new RoutedEventHandler(AlignNestedMenu));
                EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.SubmenuOpenedEvent, new RoutedEventHandler(AlignNestedMenu));
            }

            // Only items present when Attach runs get these handlers.
            foreach (MenuItem item in menu.Items.OfType<MenuItem>())
            {
                Action align = () =>
                {
                    item.ApplyTemplate();
                    if (!(item.Template?.FindName("PART_Popup", item) is Popup popup))
                        return;
                    popup.PlacementTarget = item;
                    // The popup's top-left sits at the header's bottom-left, so a 22-high header
                    // gives y=22.
                    popup.CustomPopupPlacementCallback = (size, target, offset) => new[]
                    {
                        new CustomPopupPlacement(new Point(0, target.Height), PopupPrimaryAxis.Horizontal)
                    };
                    popup.Placement = PlacementMode.Custom;
                };
                item.Loaded += (s, e) => align();
                item.SubmenuOpened += (s, e) =>
                {
                    if (ReferenceEquals(e.Source, item)) align();
                };
            }
        }
    }

    /// <summary>
    /// Public fields default to null and false until assigned.
    /// </summary>
    public sealed class NetworkScan { public string[] Hosts; public bool Partial; }
}
