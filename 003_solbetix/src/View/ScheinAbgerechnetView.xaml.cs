/*
 * Keeps selection exclusive across list boxes. When one list box gains a selection, the view
 * climbs to the enclosing ItemsControl and clears the selection of every other list box found
 * below it, including list boxes held as a GroupBox's content.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using solbetix.ViewModel;
using VELMEDOR;
using System.Windows.Media;

namespace solbetix.View
{
  public partial class ScheinAbgerechnetView
  {
    public ScheinAbgerechnetView()
      {
      InitializeComponent();
      }

    private void ListBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
      {
      // Only pure additions go on. Clearing another list raises a change with removed items, so if
      // that list uses this handler it stops here instead of cascading.
      if (e.RemovedItems.Count > 0)
        {
        return;
        }

        DependencyObject gp = FindParent<ItemsControl>(this);

        //find all Listboxes outside of this itemcontrol

        foreach (ListBox lb in FindVisualChildren<ListBox>(gp))
          {
          if (lb != sender)
            {
            lb.SelectedItem = null;
            }
          }
        }

      /// <summary>
      /// Returns the nearest visual ancestor of type T, starting at the parent of startAt, or null
      /// once the root is passed; startAt itself is never returned.
      /// </summary>
      private DependencyObject FindParent<T>(DependencyObject startAt)
      {
      while (true)
        {
        if (startAt == null) return null;

        DependencyObject parentObject = VisualTreeHelper.GetParent(startAt);

        if  (parentObject is T)
          {
          return parentObject;
          }

        startAt = parentObject;
        }
      }

    private IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
      {
      if (depObj != null)
        {
        int depObjCount = VisualTreeHelper.GetChildrenCount(depObj);
        for (int i = 0; i < depObjCount; i++)
          {
          DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
          if (child != null && child is T)
            {
            yield return (T)child;
            }


          // A GroupBox's Content is checked directly. If it is a T, it is yielded and the
          // recursion continues from it rather than from the GroupBox.
          if (child is GroupBox gb)
            {
            object gpchild = gb.Content;

            if (gpchild is T)
              {
              yield return (T)gpchild;

              child = gpchild as T;
              }
            }

          // Depth-first: each child's descendants follow right after the child itself.
          foreach (T childOfChild in FindVisualChildren<T>(child))
            {
            yield return childOfChild;
            }
          }
        }
      }




    }
}
