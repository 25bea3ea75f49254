/*
 * Creates both commands in the constructor and lets subclasses override their handlers. An
 * override can validate and call the base handler only on success, as
 * TextbausteinBearbeitenViewModel does. CanOkCommandExecute controls whether OK is enabled. View
 * must be set before either command runs, because both handlers write View.DialogResult.
 */
namespace VELMEDOR.Core.ViewModel;

/// <summary>
/// View model of a dialog: OK closes the view with DialogResult true, Cancel with false.
/// </summary>
public class DialogViewModel : ViewModelBase
{
    private string okButtonCaption = "OK";

    public DialogViewModel()
    {
        OkCommand = new RelayCommand(OkCommandExecute, _ => CanOkCommandExecute());
        CancelCommand = new RelayCommand(CancelCommandExecute);
    }

    public RelayCommand OkCommand { get; }

    public RelayCommand CancelCommand { get; }

    public string OkButtonCaption
    {
        get => okButtonCaption;
        set
        {
            // A change notification is raised only when the caption really differs.
            if (okButtonCaption != value)
            {
                okButtonCaption = value;
                OnPropertyChanged();
            }
        }
    }

    protected virtual void OkCommandExecute(object o)
    {
        View.DialogResult = true;
    }

    protected virtual bool CanOkCommandExecute() => true;

    protected virtual void CancelCommandExecute(object obj)
    {
        View.DialogResult = false;
    }
}
