/*
 * Restyles a WPF context menu and every nested MenuItem with fixed dark colors, a 12-point font
 * and minimum widths, then swaps known English labels for friendlier wording. Apply sets the
 * menu-level look and passes each entry to PrepareObject, which forwards only MenuItem instances
 * to PrepareItem. PrepareItem recurses into submenus the same way, so separators and other
 * non-MenuItem entries are left untouched.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    internal static class SceneDirectorContextMenuStyler
    {
        private const string MenuStyleKey = "SceneDirectorContextMenuStyle";
        private const string ItemStyleKey = "SceneDirectorMenuItemStyle";

        public static void Apply(FrameworkElement owner, ContextMenu? menu)
        {
            if (menu is null)
            {
                return;
            }

            // Fills PlacementTarget only when it is unset, so a target assigned elsewhere is kept.
            menu.PlacementTarget ??= owner;
            // Math.Max keeps a larger existing minimum: 300 stays 300, while 0 becomes 230.
            menu.MinWidth = Math.Max(menu.MinWidth, 230);
            menu.FontSize = 12;
            menu.Foreground = BrushFrom("#F2F7FF");
            menu.Background = BrushFrom("#F0152035");
            menu.BorderBrush = BrushFrom("#725CFF");
            menu.BorderThickness = new Thickness(1);
            menu.Padding = new Thickness(7);

            // Local values outrank style setters in WPF, so this resource style can only supply
            // properties not already set directly above.
            if (owner?.TryFindResource(MenuStyleKey) is Style menuStyle)
            {
                menu.Style = menuStyle;
            }

            foreach (object item in menu.Items)
            {
                PrepareObject(owner, item);
            }
        }

        public static MenuItem PrepareItem(FrameworkElement owner, MenuItem item)
        {
            if (item is null)
            {
                return item!;
            }

            if (owner?.TryFindResource(ItemStyleKey) is Style itemStyle)
            {
                item.Style = itemStyle;
            }

            item.Header = RewriteHeader(item.Header);
            item.MinWidth = Math.Max(item.MinWidth, 220);
            item.FontSize = 12;
            // The color is picked from IsEnabled once, at this call, and does not follow later
            // changes to the enabled state.
            item.Foreground = item.IsEnabled ? BrushFrom("#F2F7FF") : BrushFrom("#7F90B8");

            foreach (object child in item.Items)
            {
                PrepareObject(owner, child);
            }

            return item;
        }

        private static void PrepareObject(FrameworkElement owner, object? item)
        {
            if (item is MenuItem menuItem)
            {
                PrepareItem(owner, menuItem);
            }
        }

        private static object RewriteHeader(object header)
        {
            if (header is not string text || string.IsNullOrWhiteSpace(text))
            {
                return header;
            }

            // Matching uses the trimmed text, but an unmatched label returns the original header
            // object, untrimmed.
            return text.Trim() switch
            {
                "Edit in inspector" => "Open controls",
                "Focus event" => "Focus this effect",
                "Toggle bypass" => "Hide / show effect",
                "Solo" => "Show only this",
                "Move up in stack" => "Move earlier in stack",
                "Move down in stack" => "Move later in stack",
                "Toggle support cluster" => "Keep linked with stack",
                "Break support cluster" => "Separate from stack",
                "Target quick control" => "Focus area",
                "Focus target" => "Focus this area",
                "Clear selection" => "Clear selection",
                "Transition style" => "Change transition",
                "Direction" => "Move direction",
                _ => header
            };
        }

        /// <summary>
        /// Eight-digit hex strings carry alpha first, so "#F0152035" gives a slightly translucent
        /// background.
        /// </summary>
        private static SolidColorBrush BrushFrom(string value)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)!);
        }
    }
}
