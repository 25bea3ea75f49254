using VELMEDOR.Core.ViewModel;
using solbetix.Model;
using VELMEDOR.Core;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Von diesem ViewModel erben alle ViewModels, die Zugriff auf die Datenbank benötigen.
    /// </summary>
    public class DbViewModel : ViewModelBase
    {
        /// <summary>
        /// Die Datenbank.
        /// </summary>
        protected readonly Database Db;

        /// <summary>
        /// Db is resolved once here, so the Database must be registered before any derived view
        /// model is created.
        /// </summary>
        public DbViewModel()
        {
            Db = ServiceLocator.Get<Database>();
        }
    }
}
