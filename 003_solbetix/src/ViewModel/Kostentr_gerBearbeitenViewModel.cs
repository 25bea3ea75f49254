/*
 * Opens one Kostenträger by id for editing. Its two code fields are padded to two digits. It lists
 * the card readings, newest first, each marked as billed when a Schein date equals the quarter
 * start of that reading. Löschen deletes nothing itself: after a Yes it sets Gelöscht and closes
 * the dialog with DialogResult false.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using VELMEDOR.Core.ViewModel;
using solbetix.Model;

namespace solbetix.ViewModel
{
    
    public class KostenträgerBearbeitenViewModel : DbDialogViewModel 
    {
        public const string ViewName = "KostenträgerBearbeitenWindow";

        public KostenträgerBearbeitenViewModel(int ktId)
        {
            LöschenCommand = new RelayCommand(LöschenExecute);

            Kostenträger = Db.Get<Kostenträger>(ktId);
            // PadLeft adds a leading zero only to shorter values: "5" becomes "05", while "12" or
            // longer values stay unchanged.
            Kostenträger.BesPersGruppe = Kostenträger.BesPersGruppe.PadLeft(2, '0');
            Kostenträger.DmpKennzeichen = Kostenträger.DmpKennzeichen.PadLeft(2, '0');
            var einlesungen = Einlesevorgang.GetAll(Db, ktId);
            // Distinct drops repeated dates before they become keys, because ToDictionary throws
            // on a duplicate key. The dictionary serves only ContainsKey lookups.
            var daten = Schein.GetScheinDatumFürKostenträger(Db, ktId).Distinct().ToDictionary(date => date.Value);
            Einlesedaten = new ObservableCollection<KartenInfo>();
            // Abgerechnet is true when the quarter start of the reading date appears among this
            // Kostenträger's Schein dates.
            Einlesedaten = new ObservableCollection<KartenInfo>(einlesungen.Select(x => new KartenInfo()
            {
                EinleseDatum = x.Datum,
                Abgerechnet = daten.ContainsKey(x.Datum.QuartalStart.Value)
            }).OrderByDescending(x => x.EinleseDatum).ToList());
        }

        private void LöschenExecute(object obj)
        {
            var antwort = MessageBox("Soll dieser Kostenträger wirklich gelöscht werden?", "Bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Error);

            if (antwort != MessageBoxResult.Yes)
                return;
            
            Gelöscht = true;
            // False here still means deleted, because Gelöscht carries the choice.
            View.DialogResult = false;
        }

        public class KartenInfo
        {
            public IntDate EinleseDatum { get; set; }
            public bool Abgerechnet { get; set; }
        }

        public ObservableCollection<KartenInfo> Einlesedaten { get; }
        public ICommand LöschenCommand { get; }
        public Kostenträger Kostenträger { get; }

        public bool Gelöscht { get; set; }

        private bool aktiverKostenträger;
        public bool AktiverKostenträger
        {
            get { return aktiverKostenträger; }
            set
            {
                if (aktiverKostenträger == value) return;
                aktiverKostenträger = value;
                OnPropertyChanged("AktiverKostenträger");
            }
        }

        private bool aktivÄndernMöglich;
        public bool AktivÄndernMöglich
        {
            get { return aktivÄndernMöglich; }
            set
            {
                if (aktivÄndernMöglich == value) return;
                aktivÄndernMöglich = value;
                OnPropertyChanged("AktivÄndernMöglich");
            }
        }

    }
}
