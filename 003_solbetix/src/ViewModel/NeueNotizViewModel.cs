/*
 * Dialog view model for writing a dated note. OK is enabled only while the text holds
 * non-whitespace characters, and the text setter re-evaluates this. A command opens text-block
 * management as a nested dialog and reloads the text blocks afterwards if they were changed.
 */
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using solbetix.Model;
using solbetix.Service;

namespace solbetix.ViewModel;

public class NeueNotizViewModel : DialogViewModel
{
    public const string ViewName = "NeueNotizWindow";

    private string? notizInhalt;
    private IntDate datum;

    public NeueNotizViewModel()
    {
        // The date starts as today; the field is set directly, so no change notification is raised
        // during construction.
        datum = IntDate.Today;
        TextbausteinCommand = new RelayCommand(TextbausteinExecute);
        DatumHeuteCommand = new RelayCommand(DatumHeuteExecute);
    }

    protected override bool CanOkCommandExecute()
    {
        return !string.IsNullOrWhiteSpace(NotizInhalt);
    }

    private void DatumHeuteExecute(object? obj)
    {
        Datum = IntDate.Today;    
    }

    private void TextbausteinExecute(object? obj)
    {
        // The nested view model is disposed when this method returns, after its dialog has closed.
        using var model = new TextbausteineVerwaltenViewModel();
        model.View = ViewService.CreateView(View!, "TextbausteineVerwaltenWindow");
        model.View.ShowDialog();
        
        if (model.WasChanged)
        {
            // The shared text-block service is reloaded only when the management dialog reports a
            // change.
            ServiceLocator.Get<TextbausteinService>().LoadFromDatabase();
        }
    }

    public RelayCommand TextbausteinCommand { get; set; }
    public RelayCommand DatumHeuteCommand { get; set; }

    public string? NotizInhalt
    {
        get => notizInhalt;
        set
        {
            if (notizInhalt == value) 
                return;
            notizInhalt = value;
            OnPropertyChanged(nameof(NotizInhalt));
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    public IntDate Datum
    {
        get => datum;
        set
        {
            if (datum == value) return;
            datum = value;
            OnPropertyChanged(nameof(Datum));
        }
    }
}
