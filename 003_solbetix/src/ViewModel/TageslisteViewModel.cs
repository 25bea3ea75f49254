using System.ComponentModel;
using System.Windows.Media;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

/// <summary>
/// Tab listing the cases (Scheine) of the doctor's patients that have services on one day, with
/// the codes of that day. The calendar marks the days of the shown month that have services.
/// </summary>
public class TageslisteViewModel : DbViewModel, ITabbedContent
{
    private readonly int arztId;
    private ITabbedContentHost host;
    private IntDate datum = IntDate.Today;
    private bool zeigeKalender;
    private bool nurOffeneScheine;
    private List<Eintrag> ergebnis = new();
    private ICollection<DateTime> leistungsTage = new HashSet<DateTime>();

    public TageslisteViewModel(int arztId)
    {
        this.arztId = arztId;
        PatientenSuchenCommand = new RelayCommand(PatientenSuchenExecute);
        PatientÖffnenCommand = new RelayCommand(o =>
        {
            if (o is Eintrag eintrag) host.PatientAnzeigen(eintrag.PatId, true, true);
        });
        CloseCommand = new RelayCommand(_ => host.CloseTabPage(this));
        // the calendar opens on this month without a DisplayDate change, so its days are looked up here
        KalenderJahr = datum.Year;
        KalenderMonat = datum.Month;
        StarteLeistungsTageSuche();
    }

    public event EventHandler ErgebnisVorhanden;

    public RelayCommand PatientenSuchenCommand { get; }
    public RelayCommand PatientÖffnenCommand { get; }

    /// <summary>
    /// Set by the view once it ran the first search, so a view bound again later does not repeat it.
    /// </summary>
    public bool BereitsGeladen { get; set; }

    public IntDate Datum
    {
        get => datum;
        set
        {
            if (datum == value) return;
            datum = value;
            OnPropertyChanged();
        }
    }

    public bool ZeigeKalender
    {
        get => zeigeKalender;
        set
        {
            if (zeigeKalender == value) return;
            zeigeKalender = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Leaves out the cases that are already billed.
    /// </summary>
    public bool NurOffeneScheine
    {
        get => nurOffeneScheine;
        set
        {
            if (nurOffeneScheine == value) return;
            nurOffeneScheine = value;
            OnPropertyChanged();
        }
    }

    public List<Eintrag> Ergebnis
    {
        get => ergebnis;
        private set
        {
            ergebnis = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Month the calendar shows; StarteLeistungsTageSuche looks up its days with services.
    /// </summary>
    public int KalenderJahr { get; set; }
    public int KalenderMonat { get; set; }

    public ICollection<DateTime> LeistungsTage
    {
        get => leistungsTage;
        private set
        {
            leistungsTage = value;
            OnPropertyChanged();
        }
    }

    private void PatientenSuchenExecute(object o)
    {
        var leistungen = Leistung.SucheLeistungenInZeitraum(Db, arztId, Datum, Datum).ToList();
        var scheine = Db.Get<Schein>(leistungen.Select(l => l.ScheinId).Distinct()).Where(s => !NurOffeneScheine || s.AbrechnungId == 0).ToList();
        var patienten = Db.Get<Patient>(scheine.Select(s => s.PatientId).Distinct()).ToDictionary(p => p.Id);
        var kostenträger = Db.Get<Kostenträger>(scheine.Select(s => s.KostenträgerId).Distinct()).ToDictionary(k => k.Id);

        Ergebnis = scheine.Select(schein => new Eintrag
        {
            PatId = schein.PatientId,
            PatNr = patienten.TryGetValue(schein.PatientId, out var pat) ? pat.PatNr : 0,
            Patient = pat?.NameVornameMitTitel ?? "?",
            Vertrag = schein.VertragsTyp,
            Kostenträger = kostenträger.TryGetValue(schein.KostenträgerId, out var kt) ? kt.AbrechKasse : "?",
            Leistungen = string.Join(", ", leistungen.Where(l => l.ScheinId == schein.Id).Select(l => l.Code)),
            Status = schein.AbrechnungId > 0 ? "Abgerechnet" : "Offen"
        }).OrderBy(e => e.Patient).ToList();
        ErgebnisVorhanden?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Column indexes follow the list's columns: Pat-Nr., Patient, Vertrag, Kostenträger,
    /// Leistungen, Status.
    /// </summary>
    public void SortiereScheine(int spalte, ListSortDirection dir)
    {
        Func<Eintrag, object> schlüssel = spalte switch
        {
            0 => e => e.PatNr,
            1 => e => e.Patient,
            2 => e => e.Vertrag,
            3 => e => e.Kostenträger,
            4 => e => e.Leistungen,
            5 => e => e.Status,
            _ => throw new ArgumentException("Ungültige Spalte")
        };
        Ergebnis = (dir == ListSortDirection.Ascending ? Ergebnis.OrderBy(schlüssel) : Ergebnis.OrderByDescending(schlüssel)).ToList();
    }

    public void StarteLeistungsTageSuche()
    {
        var von = new IntDate(KalenderJahr, KalenderMonat, 1);
        var bis = new IntDate(KalenderJahr, KalenderMonat, DateTime.DaysInMonth(KalenderJahr, KalenderMonat));
        LeistungsTage = Leistung.SucheLeistungenInZeitraum(Db, arztId, von, bis).Select(l => l.Datum.AsDate).ToHashSet();
    }

    public class Eintrag
    {
        public int PatId { get; set; }
        public int PatNr { get; set; }
        public string Patient { get; set; }
        public string Vertrag { get; set; }
        public string Kostenträger { get; set; }
        public string Leistungen { get; set; }
        public string Status { get; set; }
    }

    #region ITabbedContent

    public string HeaderText => "Tagesliste";

    public ImageSource HeaderIcon => null;

    public RelayCommand CloseCommand { get; }

    public void SetTabbedContentHost(ITabbedContentHost contentHost)
    {
        host = contentHost;
    }

    /// <summary>
    /// Services entered in other tabs meanwhile show up when the tab is selected again.
    /// </summary>
    public void NotifyTabActivated()
    {
        if (BereitsGeladen) PatientenSuchenExecute(null);
    }

    #endregion
}
