// Stand-in for the Druid.MVVM.WPF4 library's visual tree helpers.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Druid.MVVM.WPF4.Extensions
{
    public static class VisualTreeUtils
    {
        /// <summary>
        /// Every descendant of type T, depth first.
        /// </summary>
        public static IEnumerable<T> GetVisualChildren<T>(this DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    yield return match;
                foreach (T descendant in GetVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// The first descendant of type T, or null.
        /// </summary>
        public static T FindVisualChild<T>(this DependencyObject parent) where T : DependencyObject
        {
            foreach (T child in GetVisualChildren<T>(parent))
                return child;
            return null;
        }
    }
}
