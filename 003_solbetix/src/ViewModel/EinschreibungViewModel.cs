using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// An enrolment as an entry of the patient's treatment history.
    /// </summary>
    public class EinschreibungViewModel : ViewModelBase, IBehandungsverlaufEintrag
    {
        private bool isSelected;

        public EinschreibungViewModel(Einschreibung einschreibung)
        {
            Einschreibung = einschreibung;
        }

        public Einschreibung Einschreibung { get; }

        public string VertragsName => SelektivVertrag.Get(Einschreibung.VertragsTyp).Name;

        public IntDate SortDatum => Einschreibung.Datum;

        /// <summary>
        /// Below a Schein's (2): the history is sorted newest first, so on a quarter's first day
        /// the enrolment is shown under that quarter's Schein.
        /// </summary>
        public int Priority => 1;

        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value) return;
                isSelected = value;
                OnPropertyChanged();
            }
        }

        public int CompareTo(IBehandungsverlaufEintrag other)
        {
            return BehandungsVerlaufComparer.Compare(this, other);
        }
    }
}
