using System.Windows;
using System.Windows.Media;

namespace solbetix.View
{
    public static class DependencyObjectExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T above start (start itself excluded), or null. Follows the
        /// logical parent where there is one, so the content of a Popup finds the Popup, and the
        /// visual parent elsewhere (inside templates).
        /// </summary>
        public static T FindParent<T>(this DependencyObject self, DependencyObject start) where T : DependencyObject
        {
            var parent = LogicalTreeHelper.GetParent(start) ?? (start is Visual ? VisualTreeHelper.GetParent(start) : null);
            if (parent == null || parent is T)
                return parent as T;
            return self.FindParent<T>(parent);
        }
    }
}
