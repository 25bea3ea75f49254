/*
 * Declares button, icon and result enums so that view models can ask for a message box without WPF
 * types. DefaultMessageBoxService translates them to WPF values and back.
 */
namespace VELMEDOR.Core.ViewModel
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel,
        /// <summary>
        /// Ok shares the value of OK. The ToString of that value can give either name, which is why
        /// the conversion parses with ignoreCase.
        /// </summary>
        Ok = OK,
    }

    public enum MessageBoxImage
    {
        None,
        Error,
        Warning,
        Question,
        Information,
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No,
    }

    public interface IMessageBoxService
    {
        MessageBoxResult Show(ViewModelBase parentViewModel, string message, string title, MessageBoxButton button, MessageBoxImage image);
    }
}

namespace VELMEDOR.Core.ViewModel.ViewModelHelpers
{
    using System.Windows;

    /// <summary>Shows WPF's own message box, owned by the view model's window when it has one.</summary>
    public class DefaultMessageBoxService : IMessageBoxService
    {
        public ViewModel.MessageBoxResult Show(ViewModelBase parentViewModel, string message, string title, ViewModel.MessageBoxButton button, ViewModel.MessageBoxImage image)
        {
            // The button is converted by name. For example, YesNo becomes WPF's YesNo even though
            // the two enums order their members differently.
            var wpfButton = Enum.Parse<System.Windows.MessageBoxButton>(button.ToString(), ignoreCase: true);
            // Icons are mapped case by case, because WPF numbers its icons differently (Error is
            // 16 there, not 1).
            var wpfImage = image switch
            {
                ViewModel.MessageBoxImage.Error => System.Windows.MessageBoxImage.Error,
                ViewModel.MessageBoxImage.Warning => System.Windows.MessageBoxImage.Warning,
                ViewModel.MessageBoxImage.Question => System.Windows.MessageBoxImage.Question,
                ViewModel.MessageBoxImage.Information => System.Windows.MessageBoxImage.Information,
                _ => System.Windows.MessageBoxImage.None,
            };
            // A null view model, or a view that is not a Window, gives an unowned message box.
            var result = parentViewModel?.View is Window owner
                ? MessageBox.Show(owner, message, title, wpfButton, wpfImage)
                : MessageBox.Show(message, title, wpfButton, wpfImage);
            // WPF result names such as OK, Cancel, Yes and No match the members here, so a plain
            // name parse maps them back.
            return Enum.Parse<ViewModel.MessageBoxResult>(result.ToString());
        }
    }
}
