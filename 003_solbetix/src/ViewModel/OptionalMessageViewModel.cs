/*
 * Dialog showing a message with a "don't show again" option. The option is stored in the registry
 * under one key per message id.
 */
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using solbetix.Util;

namespace solbetix.ViewModel;

public class OptionalMessageViewModel : DialogViewModel
{
    public const string ViewName = "OptionalMessageWindow";

    private bool dontShowAgain;
    private string message = null!;

    public OptionalMessageViewModel(string title, string message)
    {
        // The checkbox starts checked, so a dialog closed without unticking it suppresses that
        // message from then on.
        DontShowAgain = true;
        Title = title;
        Message = message;
    }

    public static void ShowOptionalMessage(IViewBase parentView, int messageId, string message, string title)
    {
        // For example, message id 7 uses the key "DontShowMessage7".
        var key = "DontShowMessage" + messageId.ToString();
        var skip = RegistryHelper.GetBoolValue(key);
        if (skip)
            return;
        
        var vm = new OptionalMessageViewModel(title, message);
        vm.View = ViewService.CreateView(parentView, OptionalMessageViewModel.ViewName);
        vm.View.ShowDialog();
        // The choice is stored however the dialog was closed.
        RegistryHelper.SetValue(key, vm.DontShowAgain);
    }
    
    public bool DontShowAgain
    {
        get => dontShowAgain;
        set
        {
            if (dontShowAgain == value) return;
            dontShowAgain = value;
            OnPropertyChanged(nameof(DontShowAgain));
        }
    }

    public string Message
    {
        get => message;
        set
        {
            if (message == value) 
                return;
            message = value;
            OnPropertyChanged(nameof(Message));
        }
    }
}
