using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MuteApp
{
    internal static class ControlUtils
    {
        /// <summary>
        /// Every element of type T in the visual tree below the given one, depth first.
        /// </summary>
        public static IEnumerable<T> GetChildrenOfType<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    yield return found;
                foreach (var descendant in GetChildrenOfType<T>(child))
                    yield return descendant;
            }
        }
    }
}
