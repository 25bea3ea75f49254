/*
 * Keeps selection exclusive across several list boxes. When one ListBox inside the same enclosing
 * ItemsControl gains a selection, every other ListBox found beneath that container is cleared. The
 * handler walks up the visual tree to the container, then searches down it for ListBox instances,
 * including GroupBox content.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbetix.View {

    public partial class ScheinView : UserControl {

        public ScheinView() {
            InitializeComponent();
        }

        private void ListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Clearing the other lists raises this handler again with RemovedItems set, and
            // returning here stops that from cascading.
            if (e.RemovedItems.Count > 0) return;

            DependencyObject parentGroupBox = FindParent<ItemsControl>(this);
            IEnumerable<ListBox> mylists = FindVisualChildren<ListBox>(parentGroupBox);
            foreach (ListBox list in mylists)
                if (list != sender) list.SelectedItem = null;
        }

        /// <summary>
        /// Checks ancestors only, never startAt itself, and returns null when the root is reached
        /// without a match, so nothing gets cleared.
        /// </summary>
        DependencyObject FindParent<T>(DependencyObject startAt) {
            if (startAt == null) return null;

            DependencyObject parent = VisualTreeHelper.GetParent(startAt);
            if (parent is T) return parent;

            return FindParent<T>(parent);
        }

        IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject {
            if (depObj != null) {
                int depObjCount = VisualTreeHelper.GetChildrenCount(depObj);
                for (int i = 0; i < depObjCount; i++) {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T) {
                        yield return (T)child;
                    }
                    // GroupBox content is yielded directly, and the search then continues inside
                    // that content rather than inside the GroupBox.
                    if (child is GroupBox groupBox) {
                        object gpchild = groupBox.Content;
                        if (gpchild is T t) {
                            yield return t;
                            child = t;
                        }
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }
    }
}
