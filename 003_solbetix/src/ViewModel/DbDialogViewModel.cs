using VELMEDOR.Core.ViewModel;
using solbetix.Model;
using VELMEDOR.Core;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Von diesem ViewModel erben alle ViewModels, die Zugriff auf die Datenbank benötigen.
    /// </summary>
    public class DbDialogViewModel : DialogViewModel
    {
        /// <summary>
        /// Die Datenbank.
        /// </summary>
        protected readonly Database Db;

        /// <summary>
        /// Db is fetched once at construction, so a Database must be registered with the
        /// ServiceLocator before any derived dialog is created.
        /// </summary>
        public DbDialogViewModel()
        {
            Db = ServiceLocator.Get<Database>();
        }

        public void ShowRecordChangedWarning()
        {
            MessageBox("Der Datensatz konnte nicht gespeichert werden, da er in der Zwischenzeit von einem anderen Benutzer verändert wurde." +
                " Bitte laden Sie den Patienten neu.", "Fehler");
        }        
    }
}
