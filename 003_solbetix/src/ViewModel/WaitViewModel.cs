/*
 * Holds the text and completion flag shown by a wait view, raising change notifications so bound
 * views update.
 */
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

public class WaitViewModel : ViewModelBase
{
    public const string ViewName = "WaitWindow";

    private string waitText = "Bitte warten...";
    public string WaitText
    {
        get => waitText;
        set
        {
            // Notifying only on an actual change avoids redundant updates when the same text is
            // assigned again.
            if (waitText != value)
            {
                waitText = value;
                OnPropertyChanged(nameof(WaitText));
            }
        }
    }

    private bool finished = false;
    public bool Finished
    {
        get => finished;
        set
        {
            if (finished != value)
            {
                finished = value;
                OnPropertyChanged(nameof(Finished));
            }
        }
    }
}
