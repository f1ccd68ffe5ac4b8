/*
 * Visual-tree helper used by the drop handler to climb from a hit-tested element to its list item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PcToPhoneWindow.Control
{
    internal static class Utils
    {
        /// <summary>
        /// Checks obj itself first, so an element already of type T is returned as is. Otherwise it
        /// climbs VisualTreeHelper parents, which follow only the visual tree, and returns null
        /// when it reaches the root without a match.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject obj) where T : class
        {
            while (obj != null)
            {
                if (obj is T)
                {
                    return obj as T;
                }

                obj = VisualTreeHelper.GetParent(obj);
            }

            return null;
        }
    }
}
