/*
 * Dialog view model for entering one or more new services on a chosen date for a chosen payer.
 * Selecting a payer rebuilds the list of selectable codes from that payer's rule set. Changing the
 * date recomputes whether the patient counts as a child, and the list is rebuilt again when that
 * status flips. Every change to a code's Selected flag re-evaluates whether OK may run. OK checks
 * the date, optionally confirms skipping the rule check, then checks each selected code in sort
 * order against the codes already accepted, and stores the accepted codes in
 * GewählteLeistungsCodes before closing.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using VELMEDOR.Core.ViewModel;
using solbetix.Model;
using solbetix.Regelwerk;
using System.Windows.Input;
using solbetix.KeyBindings;
using VELMEDOR.Core;
using VELMEDOR.Core.View;

namespace solbetix.ViewModel;

public class NeueLeistung2ViewModel : DialogViewModel
{
    /// <summary>
    /// One selectable code with its label and sort order; only Selected raises change
    /// notifications, and the owning view model listens to them to re-evaluate OK.
    /// </summary>
    public class Leistungsziffer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private bool selected;

        public Leistungsziffer(string gnr, string bezeichnung, int sortOrder = 0)
        {
            Gnr = gnr;
            Bezeichnung = bezeichnung;
            SortOrder = sortOrder;
        }
        
        public string Gnr { get; }
        public string Bezeichnung { get; }
        public int SortOrder { get; }
        
        public bool Selected
        {
            get => selected;
            set
            {
                // An assignment of the current value raises nothing, so OK is re-evaluated only on
                // a real change.
                if (value == selected) return;
                selected = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }
    }
    
    /// <summary>
    /// Pairs a payer with a flag telling whether it is the patient's active payer, for display in
    /// the payer list.
    /// </summary>
    public class KostenträgerViewItem
    {
        public Kostenträger Kostenträger { get; set; } = null!;
        public bool IstAktiverKostenträger { get; set; }
    }
    
    private readonly IRegelwerksKontext prüfKontext;
    private readonly IAbrechnungsKontext abrechKontext;
    
    public const string ViewName = "NeueLeistung2Window";
    
    private bool istKind;
    public IntDate Geburtsdatum;
    private IntDate datum;
    private bool ersteLeistung;
    private bool vertretung;
    private bool mehrAlsEinKostenträger;
    private KostenträgerViewItem? selKostenträger;
    private bool hasError;
    private string errorText;
    private bool mitRegelwerksprüfung;
    private string leistungserbringer;
    
    public NeueLeistung2ViewModel(IntDate minDatum, IntDate maxDatum, IntDate geburtsdatum, IntDate leistDatum,
        IEnumerable<Kostenträger> kostenträgerListe, Kostenträger? aktiverKostenträger,
        IRegelwerksKontext prüfKontext, IAbrechnungsKontext abrechKontext)
    {
        Leistungsziffern = new ObservableCollection<Leistungsziffer>();
        MitRegelwerksprüfung = true;
        ErrorText = string.Empty;
        HasError = false;
        MinDatum = minDatum;
        MaxDatum = maxDatum;
        // Geburtsdatum has to be set before Datum below, because the Datum setter computes the age
        // from it.
        Geburtsdatum = geburtsdatum;
        this.prüfKontext = prüfKontext;
        this.abrechKontext = abrechKontext;

        // This runs BerechneAlter, but SelKostenträger is still null, so the code list is not
        // built yet; that happens when SelKostenträger is assigned below.
        Datum = leistDatum;
        HightlightDates = new HashSet<DateTime>();
        DatumHeuteCommand = new RelayCommand(DatumHeuteExecute);
        
        Kostenträger = kostenträgerListe
            .Select(kt => new KostenträgerViewItem()
            {
                IstAktiverKostenträger = aktiverKostenträger != null && kt.Id == aktiverKostenträger.Id,
                Kostenträger = kt
            }).ToList();
        
        // Prefers the active payer and falls back to the first one. Assigning the property builds
        // the code list. With an empty payer list it stays null, and no codes are offered.
        SelKostenträger = Kostenträger.FirstOrDefault(k => k.IstAktiverKostenträger) 
                          ?? Kostenträger.FirstOrDefault();
        MehrAlsEinKostenträger = (Kostenträger != null) && (Kostenträger.Count > 1);
    }

    /// <summary>
    /// Replaces the whole code list for the selected payer. New items start unselected, so any
    /// earlier selection is dropped. Does nothing while no payer is selected.
    /// </summary>
    private void ErmittleVerfügbareZiffern()
    {
        if (SelKostenträger == null) return;
        // Handlers are detached from the old items before they are discarded, so they no longer
        // trigger OK re-evaluation.
        Leistungsziffern.ToList().ForEach(z =>
        {
            z.PropertyChanged -= ZiffernPropertyChanged;
        });
        Leistungsziffern.Clear();

        void AddZiffer(VertragsLeistung leistung)
        {
            var ziffer = new Leistungsziffer(leistung.Kürzel, leistung.Text, leistung.SortOrder);
            ziffer.PropertyChanged += ZiffernPropertyChanged;
            Leistungsziffern.Add(ziffer);
        }
        
        var regelwerk = IvHomRegelwerk.Get(SelKostenträger.Kostenträger.VertragsTyp);
        // Under RegelwerkIM every code of the rule set is offered. Under other rule sets 99600 is
        // offered only to non-children and 99601 only to children, so just one of the pair
        // appears.
        if (regelwerk is RegelwerkIM)
        {
            foreach (var leistung in regelwerk.Leistungen)
            {
                AddZiffer(leistung);
            }
        }
        else
        {
            foreach (var leistung in regelwerk.Leistungen)
            {
                if ((leistung.Kürzel == "99600") && IstKind)
                    continue;

                if ((leistung.Kürzel == "99601") && !IstKind)
                    continue;
                
                AddZiffer(leistung);
            }
        }
    }

    private void ZiffernPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Leistungsziffer.Selected))
        {
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Sets the date to today and raises ZumAktuellenDatumScrollen so a listener can move its
    /// calendar to that date.
    /// </summary>
    private void DatumHeuteExecute(object? obj)
    {
        Datum = IntDate.Today;
        ZumAktuellenDatumScrollen?.Invoke(this, EventArgs.Empty);
    }

    public bool IstKind 
    { 
        get => istKind;
        set
        {
            if (istKind == value) return;
            istKind = value;
            OnPropertyChanged(nameof(IstKind));
        }
    }

    public IntDate MinDatum { get; }
    public IntDate MaxDatum { get; }

    public IntDate Datum
    {
        get => datum;
        set
        {
            if (datum == value) 
                return;
            datum = value;
            OnPropertyChanged(nameof(Datum));
            // The age is recomputed after every real date change, which can rebuild the code list.
            BerechneAlter();
        }
    }

    /// <summary>
    /// Builds an unchecked service from the code, using the current Vertretung flag and Datum.
    /// </summary>
    private Leistung CreateLeistung(string gnr)
    {
        return new Leistung
        {
            Code = gnr, 
            Vertretung = Vertretung, 
            Datum = Datum
        };
    }

    /// <summary>
    /// Returns true untouched when the rule check is off. Otherwise it asks the rule set, passing
    /// the current practice's Bsnr and the services accepted so far, and it sets HasError and
    /// ErrorText (empty on success) for the view.
    /// </summary>
    private bool PrüfeLeistung(IvHomRegelwerk regelwerk, Leistung leistung, IEnumerable<Leistung> andereNeueLeistungen)
    {
        if (!MitRegelwerksprüfung)
            return true;
        
        HasError = !regelwerk.LeistungMöglich(leistung, abrechKontext.AktuellePraxis!.Bsnr, prüfKontext, andereNeueLeistungen, out var msg);
        ErrorText = HasError ? msg : string.Empty;
        return !HasError;
    }

    protected override void OkCommandExecute(object? o)
    {
        if (View is IViewValidation validation && validation.HasValidationErrors())
        {
            MessageBox("Bitte überprüfen Sie Ihre Eingaben.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);       
            return;
        }
        
        if (!Datum.IsValid(false))
        {
            MessageBox("Das Datum ist ungültig.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        
        if ((Datum < MinDatum) || (Datum > MaxDatum))
        {
            MessageBox($"Das Datum liegt außerhalb des Leistungszeitraums ({MinDatum}-{MaxDatum}).", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (Datum > IntDate.Today)
        {
            MessageBox("Das Datum liegt in der Zukunft.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Cancel aborts. No switches the rule check back on and goes on with it. Yes goes on
        // without it.
        if (!MitRegelwerksprüfung)
        {
            var ret = MessageBox("Sind Sie sicher, dass Sie keine Regelwerksprüfung der Leistungen durchführen möchten?", 
                "Bestätigen",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            
            if (ret == MessageBoxResult.Cancel)
                return;
            
            if (ret == MessageBoxResult.No)
                MitRegelwerksprüfung = true;
        }
        
        var regelwerk = IvHomRegelwerk.Get(SelKostenträger!.Kostenträger.VertragsTyp);

        // Sorting by SortOrder fixes the order of the checks, so each code is checked against the
        // lower-sorted codes already accepted.
        var gnrenList = Leistungsziffern
            .Where(z => z.Selected).OrderBy(z => z.SortOrder).Select(z => z.Gnr).ToList();

        List<Leistung> erstellteLeistungen = new List<Leistung>();
        foreach (var gnr in gnrenList)
        {
            var leistung = CreateLeistung(gnr);
            // The first failing code aborts the whole OK. Nothing is returned, and the dialog
            // stays open with ErrorText giving the reason.
            if (!PrüfeLeistung(regelwerk, leistung, erstellteLeistungen))
                return;
            erstellteLeistungen.Add(leistung);
        }

        GewählteLeistungsCodes = erstellteLeistungen.Select(l => l.Code).ToList();
                     
        // The dialog closes only if at least one service was accepted.
        if (erstellteLeistungen.Count > 0)
            View!.DialogResult = true;
    }

    /// <summary>
    /// OK needs a payer, a valid date and at least one selected code.
    /// </summary>
    protected override bool CanOkCommandExecute()
    {
        if (SelKostenträger == null)
            return false;
        if (!Datum.IsValid(false))
            return false;
        return Leistungsziffern.Any(z => z.Selected);
    }

    /// <summary>
    /// Decides whether the patient is under 12 on Datum. Example: born 2010-06-15, Datum 2022-03-01
    /// gives 12 years by calendar year; the PlusYears step gives 2010-03-01, which is earlier than
    /// the birth date, so the age becomes 11 and the patient counts as a child. With Datum
    /// 2022-07-01 the age stays 12, so the patient is not a child.
    /// </summary>
    private void BerechneAlter()
    {
        var wasKind = IstKind;
        int alter = Datum.Year - Geburtsdatum.Year;

        if (alter > 12)
        {
            IstKind = false;
        }
        else if (alter < 12)
        {
            IstKind = true;
        }
        else
        {
            if (Geburtsdatum > Datum.PlusYears(-alter))
                alter--;

            IstKind = alter < 12;
        }
        // The list is rebuilt only when the child status flips, because only the 99600/99601
        // filter depends on it.
        if (wasKind != IstKind)
            ErmittleVerfügbareZiffern();
    }

    /// <summary>
    /// Stays null until OK has accepted the services. It then holds their codes in checking order.
    /// </summary>
    public IEnumerable<string>? GewählteLeistungsCodes { get; private set; }

    public bool ErsteLeistung
    {
        get => ersteLeistung;
        set
        {
            if (ersteLeistung == value) return;
            ersteLeistung = value;
            OnPropertyChanged(nameof(ErsteLeistung));
        }
    }

    public bool Vertretung
    {
        get => vertretung;
        set
        {
            if (vertretung == value)
                return;
            vertretung = value;
            OnPropertyChanged(nameof(Vertretung));
        }
    }

    public ObservableCollection<Leistungsziffer> Leistungsziffern { get; }

    public List<KostenträgerViewItem> Kostenträger { get; }

    public bool MehrAlsEinKostenträger
    {
        get => mehrAlsEinKostenträger;
        set
        {
            if (mehrAlsEinKostenträger == value) return;
            mehrAlsEinKostenträger = value;
            OnPropertyChanged(nameof(MehrAlsEinKostenträger));
        }
    }

    public KostenträgerViewItem? SelKostenträger
    {
        get => selKostenträger;
        set
        {
            if (selKostenträger == value) 
                return;
            // The list is rebuilt before the notification, so listeners already see the codes of
            // the new payer.
            selKostenträger = value;
            ErmittleVerfügbareZiffern();
            OnPropertyChanged(nameof(SelKostenträger));
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    public bool HasError
    {
        get => hasError;
        private set
        {
            if (hasError == value) return;
            hasError = value;
            OnPropertyChanged(nameof(HasError));
        }
    }

    public string ErrorText
    {
        get => errorText;
        set
        {
            if (errorText == value) return;
            errorText = value;
            OnPropertyChanged(nameof(ErrorText));
        }
    }

    public bool MitRegelwerksprüfung
    {
        get => mitRegelwerksprüfung;
        set
        {
            if (mitRegelwerksprüfung == value) return;
            mitRegelwerksprüfung = value;
            OnPropertyChanged(nameof(MitRegelwerksprüfung));
        }
    }

    public string Leistungserbringer
    {
        get => leistungserbringer;
        set
        {
            if (leistungserbringer == value) return;
            leistungserbringer = value;
            OnPropertyChanged(nameof(Leistungserbringer));
        }
    }

    /// <summary>
    /// Maps keyboard shortcuts of the new-service group to code toggles. It returns true for any
    /// key bound in that group, even when the action id has no case here or the code is not in the
    /// list.
    /// </summary>
    public bool HandleKeyPress(Key key, ModifierKeys modifiers)
    {
        void ToggleZiffer(string gnr)
        {
            // A code missing from the list, for example filtered out by the child rule, makes the
            // toggle do nothing.
            var ziffer = Leistungsziffern.FirstOrDefault(z => z.Gnr == gnr);
            if (ziffer == null)
                return;
            ziffer.Selected = !ziffer.Selected;
        }

        if (ServiceLocator.Get<KeyBindingManager>().IsKeyBoundToAction(AppAction.GroupNeueLeistung, key, modifiers, out var action))
        {
            switch (action.Id)
            {
                case "neueleistung1": 
                    // Picks the child or adult variant, matching the filter in
                    // ErmittleVerfügbareZiffern, so the shortcut always reaches the code that is
                    // shown.
                    ToggleZiffer(IstKind ? "99601" : "99600"); 
                    break;
                case "neueleistung2": 
                    ToggleZiffer("99602"); 
                    break;
                case "neueleistung3": 
                    ToggleZiffer("99603"); 
                    break;
                case "neueleistung4":
                    ToggleZiffer("99604"); 
                    break;
                case "neueleistung5":
                    ToggleZiffer("99605"); 
                    break;
                case "neueleistung6":
                    ToggleZiffer("99606"); 
                    break;
            }

            return true;
        }

        return false;
    }

    public HashSet<DateTime> HightlightDates { get; }

    public RelayCommand DatumHeuteCommand { get; }

    public event EventHandler? ZumAktuellenDatumScrollen;
}
