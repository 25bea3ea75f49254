/*
 * A window that starts the view model's work once on its first load. It cancels closing while the
 * view model reports IsBusy. Its Dispose does nothing.
 */
using System.ComponentModel;
using System.Windows;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View
{
    public partial class FileCopyWindow : Window, IViewBase
    {
        public FileCopyWindow()
        {
            InitializeComponent();
        }

        public void Dispose() { }

        void FileCopyViewModel_OnClosing(object? sender, CancelEventArgs e)
        {
            e.Cancel = (DataContext as FileCopyViewModel)?.IsBusy == true;
        }

        void FileCopyWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= FileCopyWindow_OnLoaded;
            (DataContext as FileCopyViewModel)?.Start();
        }
    }
}
