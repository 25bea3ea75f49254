/*
 * Code-behind for a window that shows the taskbar info of a LauncherViewModel taken from
 * DataContext, starts that view model once when the window first loads, and refuses to close while
 * it reports being busy.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;
using solbetix.ViewModel;

namespace solbetix.View
{
    public partial class LauncherWindow : Window, IViewBase
    {
        public LauncherWindow()
        {
            InitializeComponent();
        }

        private void LauncherWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once in WPF, so detaching first keeps Start from running a
            // second time.
            Loaded -= LauncherWindow_OnLoaded;

            if (DataContext is LauncherViewModel vm)
            {
                TaskbarItemInfo = vm.TaskbarItemInfo;
                vm.Start();
            }
        }

        private void LauncherWindow_OnClosing(object sender, CancelEventArgs e)
        {
            if (DataContext is LauncherViewModel vm)
            {
                // Closing is blocked only while IsBusy is true and is allowed again once it turns
                // false.
                e.Cancel = vm.IsBusy;
            }
        }

        public void Dispose()
        {
        }
    }
}
