/*
 * Code-behind for a WPF search window that adds mouse and keyboard shortcuts to a result list. A
 * left double-click on the list confirms through the view model's OkCommand. Pressing Down in the
 * search box moves focus into the results and selects the first entry.
 */
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VELMEDOR.Core.View;
using solbetix.ViewModel;


namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for KasseSuchenWindow.xaml
    /// </summary>
    public partial class KasseSuchenWindow : Window , IViewBase
    {
        public KasseSuchenWindow()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
            
        }

        private void ListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton !=MouseButton.Left)
                return;
            var depObj = e.OriginalSource as DependencyObject;

            // Walks up the visual tree from the clicked element to the nearest Control, so a click
            // on text inside an entry resolves to its ListBoxItem and a click on a scrollbar arrow
            // resolves to a RepeatButton.
            while (depObj != null && !(depObj is Control))
            {
                depObj = VisualTreeHelper.GetParent(depObj);
            }

            if (depObj is RepeatButton)
            {
                return; // HACK weil das zweimal das Command abfeuert.
            }
            var vm = DataContext as KasseSuchenViewModel;
            // OkCommand runs only while the view model holds a selection in SelKt.
            if (vm?.SelKt != null)
            {
                vm.OkCommand.Execute(null);
            }
        }

        private void SuchTextBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, keys arrive as Key.System, so the real key is read from SystemKey.
            var key=e.Key == Key.System ? e.SystemKey : e.Key;
            switch (key)
            {
                case Key.Down:
                    {
                        if (SuchergebnisListBox.SelectedItem == null && SuchergebnisListBox.Items.Count > 0)
                        {
                            SuchergebnisListBox.Focus();
                            SuchergebnisListBox.SelectedItem = SuchergebnisListBox.Items[0];
                            var item = SuchergebnisListBox.ItemContainerGenerator.ContainerFromItem(SuchergebnisListBox.Items[0]) as ListBoxItem;
                            item?.Focus();

                        }
                        // Down is marked handled even when focus does not move, so the search box
                        // never processes it itself.
                        e.Handled = true;
                    }
                    break;
            }
        }
    }
}
