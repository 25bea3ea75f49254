/*
 * Implements IMessageBoxService by showing MessageBoxWindow modally over the most suitable parent
 * window and returning the chosen result.
 */
using VELMEDOR.Core.ViewModel;
using System.Windows;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;
using MessageBoxResult = VELMEDOR.Core.ViewModel.MessageBoxResult;

namespace solbetix.View;

public class MyMessageBoxService : IMessageBoxService
{
      public MessageBoxResult Show( ViewModelBase parentViewModel, string message, string title, MessageBoxButton button, MessageBoxImage image )
      {
            // Owner search order: first the view model's view, if it is a loaded and visible
            // window; then any active, loaded window; then a loaded MainWindow.
            Window parentWindow = parentViewModel?.View as Window;
            if ( parentWindow == null || !parentWindow.IsLoaded || !parentWindow.IsVisible )
                  parentWindow = Application.Current.Windows.OfType< Window >().FirstOrDefault( x => x.IsActive && x.IsLoaded );
            if ( parentWindow == null )
                  parentWindow = Application.Current.Windows.OfType< MainWindow >().FirstOrDefault( x => x.IsLoaded );

            var dlg = new MessageBoxWindow();
            if ( parentWindow != null )
                  dlg.Owner = parentWindow;
            else
                  dlg.ShowInTaskbar = true;
            dlg.Prepare( message, title, button, image );
            // ShowDialog blocks until a button sets DialogResult or the window is closed, so the
            // result is read only afterwards.
            dlg.ShowDialog();
            return dlg.GetShowResult();
      }
}
