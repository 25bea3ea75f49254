/*
 * Collects a search text in a dialog, and the search command trims it and raises OnSuchen with the
 * result. Cancel only hides the view so it can be shown again. Disposal closes the view and drops
 * the reference.
 */
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System.Windows.Input;

namespace solbetix.ViewModel
{
  public class SuchenViewModel : DialogViewModel
  {
    /// <summary>
    /// ViewModel
    /// </summary>
    public SuchenViewModel()
    {
      SuchCommand = new RelayCommand(SuchenExecute);
    }

    private void SuchenExecute(object? obj)
    {
      string? param = SuchText?.Trim();
      // If SuchText is null, param stays null and handlers receive null despite the non-nullable
      // parameter.
      OnSuchen?.Invoke(param!);
    }




    protected override void CancelCommandExecute(object? obj)
    {
      // Hiding keeps SuchText and the view instance for the next time the dialog is shown.
      View.Hide();
    }


    protected override void Disposing()
    {
      // The null-conditional covers a view that was already released.
      View?.Close();
      View = null;
      base.Disposing();
    }

    /// <summary>
    /// Such-Text.
    /// </summary>
    public string? SuchText
    {
      get;
      set;
    }

    public ICommand SuchCommand { get; }


    public event SuchenEventHandler? OnSuchen;

    /// <summary>
    /// Delegate für Such-Ergebniss.
    /// </summary>
    public delegate void SuchenEventHandler(string suchText);

    /// <summary>
    /// Name des Views.
    /// </summary>
    public const string ViewName = "SuchenDialog";
  }
}
