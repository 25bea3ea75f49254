using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// One insurer of the patient in the tab's list, with the flag whether it is the patient's
    /// active insurer.
    /// </summary>
    public class KostenträgerViewModel : ViewModelBase
    {
        private bool aktiverKostenträger;

        public KostenträgerViewModel(Kostenträger kostenträger)
        {
            Kostenträger = kostenträger;
        }

        public Kostenträger Kostenträger { get; }

        public bool AktiverKostenträger
        {
            get => aktiverKostenträger;
            set
            {
                if (aktiverKostenträger == value) return;
                aktiverKostenträger = value;
                OnPropertyChanged(nameof(AktiverKostenträger));
            }
        }
    }
}
