/*
 * Drives a dialog that edits an existing cost-carrier record or creates a manual one for a
 * patient, then validates and saves it. Whenever the record's KassenNummer changes, the lookup
 * service fills in the insurer name, VKNR and billing insurer, and the contract list sets
 * VertragsTyp and the non-participation flag. Pressing OK turns on validation, requires a contract
 * type and a billing entry, rejects an insurance number that another patient already uses, and
 * then saves. Deleting only sets a flag and closes the dialog. The record's PropertyChanged
 * subscription is removed again in Disposing.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using solbetix.KeyBindings;
using solbetix.Kbv;
using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

public class ManuellenKostenträgerBearbeitenViewModel : DbDialogViewModel
{
    /// <summary>
    /// Set while PrüfeAngaben re-raises every property, so the KassenNummer notification does not
    /// start another insurer lookup during validation.
    /// </summary>
    private bool   isValidating;
    public const string ViewName = "ManuellenKostenträgerBearbeitenWindow";

    /// <summary>
    /// A positive id loads that record. Any other value leaves Kostenträger unset, which the
    /// patient constructor relies on when it chains here with 0 and assigns its own record.
    /// </summary>
    public ManuellenKostenträgerBearbeitenViewModel(int ktId)
    {
        if (ktId > 0)
        {
            var kostenträger = Db.Get<Model.Kostenträger>(ktId);
            // Brings one-digit codes to two characters, e.g. "4" becomes "04".
            kostenträger.BesPersGruppe  = kostenträger.BesPersGruppe.PadLeft(2,  '0');
            kostenträger.DmpKennzeichen = kostenträger.DmpKennzeichen.PadLeft(2, '0');
            // The handler is attached before the property is assigned, so later edits to
            // KassenNummer go through SucheKasse.
            kostenträger.PropertyChanged += KostenträgerOnPropertyChanged;
            Kostenträger                 =  kostenträger;
            Title                        =  "Kostenträger bearbeiten";
        }

        LöschenCommand    = new RelayCommand(LöschenExecute);
        KasseSuchenCommand = new RelayCommand(KasseSuchenExecute);
        // Only a record loaded from the database can be deleted.
        LöschenErlaubt    = ktId > 0;
    }

    /// <summary>
    /// Builds a new manual record for the patient. The chained call with 0 has already created both
    /// commands and set LöschenErlaubt to false.
    /// </summary>
    public ManuellenKostenträgerBearbeitenViewModel(int patientId, string ktVersNummer) : this(0)
    {
        Title = "Neuer Kostenträger";
        // Validation stays off until OK is pressed, so an empty new form shows no errors at first.
        var kostenträger = new Model.Kostenträger { ValidationEnabled = false, PatientId = patientId };
        kostenträger.Manuell = true;
        // The number is copied only when it starts with a letter; for an empty string
        // FirstOrDefault yields '\0', which is not a letter.
        if (ktVersNummer != null && char.IsLetter(ktVersNummer.FirstOrDefault()))
            kostenträger.VersNummer = ktVersNummer;
        kostenträger.KartenTyp  = (int)KartenTyp.Manuell;
        kostenträger.ErstelltAm = IntDate.Today;

        // Name, birth date, sex and address are preset from the patient row.
        var patient = Db.Get<Model.Patient>(patientId);
        kostenträger.Nachname              = patient.Nachname;
        kostenträger.Vorname               = patient.Vorname;
        kostenträger.Titel                 = patient.Titel;
        kostenträger.Namenszusatz          = patient.Namenszusatz;
        kostenträger.Vorsatzwort           = patient.Vorsatzwort;
        kostenträger.Geburtsdatum          = patient.Geburtsdatum;
        kostenträger.Geschlecht            = patient.Geschlecht;
        kostenträger.Strasse               = patient.Strasse;
        kostenträger.Hausnummer            = patient.Hausnr;
        kostenträger.Plz                   = patient.Plz;
        kostenträger.Ort                   = patient.Ort;
        kostenträger.Land                  = patient.Land;
        kostenträger.PropertyChanged       += KostenträgerOnPropertyChanged;

        Kostenträger           = kostenträger;
        WirdAktiverKostenträger = true;
    }

    private void KostenträgerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Suppressed during PrüfeAngaben; only KassenNummer changes trigger any work.
        if (isValidating) return;

        switch (e.PropertyName)
        {
            case "KassenNummer":
                SucheKasse();
                break;
        }
    }

    /// <summary>
    /// When the number is not found in the master file, all five insurer fields are cleared so no
    /// data from an earlier number remains.
    /// </summary>
    private void SucheKasse()
    {
        var kasseService       = ServiceLocator.Get<KostenträgerStammdatei>();
        var kasseMitKostenträger = kasseService.GetKostenträgerByIk(Kostenträger.KassenNummer);
        if (kasseMitKostenträger == null)
        {
            Kostenträger.KassenName      = string.Empty;
            Kostenträger.Vknr            = string.Empty;
            Kostenträger.AbrechKasse     = string.Empty;
            Kostenträger.AbrechKasseDruck = string.Empty;
            Kostenträger.AbrechVknr      = string.Empty;
        }
        else
        {
            Kostenträger.KassenName       = kasseMitKostenträger.Name;
            Kostenträger.Vknr             = kasseMitKostenträger.VKNR;
            // With no separate billing entry, the insurer that was found also serves as the
            // billing insurer.
            var abrechKasse               = kasseService.GetAbrechKostenträger(Kostenträger.KassenNummer) ?? kasseMitKostenträger;
            Kostenträger.AbrechKasse      = abrechKasse.Name;
            Kostenträger.AbrechKasseDruck = abrechKasse.GetBedruckungsname("00");
            Kostenträger.AbrechVknr       = abrechKasse.VKNR;
        }

        // Also runs when the lookup failed, so VertragsTyp and the flag follow every number
        // change.
        VertragsTypAnzeigen();
    }

    /// <summary>
    /// The flag is set only for a nine-character number that has no entry in the contract list. An
    /// eight-character "10123456" gives false, whatever the list returns.
    /// </summary>
    private void VertragsTypAnzeigen()
    {
        var info = ServiceLocator.Get<KassenlisteDzvhae>().GetKassenInfo(Kostenträger.KassenNummer);
        if (String.IsNullOrEmpty(Kostenträger.KassenNummer) || Kostenträger.KassenNummer.Length != 9)
            KasseNimmtNichtTeil = false;
        else
            KasseNimmtNichtTeil = info == null;

        // Becomes null when no entry exists, which later blocks OK in PrüfeAngaben.
        Kostenträger.VertragsTyp = info?.VertragsKürzel;
    }

    private bool kasseNimmtNichtTeil;

    public bool KasseNimmtNichtTeil
    {
        get { return kasseNimmtNichtTeil; }
        set
        {
            if (kasseNimmtNichtTeil == value) return;
            kasseNimmtNichtTeil = value;
            OnPropertyChanged("KasseNimmtNichtTeil");
        }
    }

    /// <summary>
    /// The flag is reset before the validation result is read, so the re-raised notifications
    /// cannot start a lookup.
    /// </summary>
    private void PrüfeAngaben()
    {
        isValidating = true;
        Kostenträger.ValidationEnabled = true;
        Kostenträger.TriggerAllPropertiesChanged();
        isValidating = false;
        // A valid record is not enough: without a contract type the OK button stays unusable.
        AngabenVollständig             =  Kostenträger.GetValidationResult().IsValid && !String.IsNullOrEmpty(Kostenträger.VertragsTyp);
        OkCommand.RaiseCanExecuteChanged();
    }

    private void KasseSuchenExecute(object obj)
    {
        using (var kasseSuchenVM = new KasseSuchenViewModel())
        {
            kasseSuchenVM.View = ViewService.CreateView(View, "KasseSuchenWindow");
            if (kasseSuchenVM.View.ShowDialog() ?? false)
            {
                // Setting the billing IK as KassenNummer lets the PropertyChanged handler run the
                // lookup, provided the model raises the event for that property.
                Kostenträger.KassenNummer = kasseSuchenVM.SelKt.AbrechIk;
            }
        }
    }

    /// <summary>
    /// Nothing here removes the record from the database. The dialog closes with false and Gelöscht
    /// set, and the code that opened it reads that flag.
    /// </summary>
    private void LöschenExecute(object o)
    {
        var result = MessageBox("Soll dieser Kostenträger wirklich gelöscht werden?",
            "Bestätigen",    MessageBoxButton.YesNo, MessageBoxImage.Error);
        if (result != MessageBoxResult.Yes)
            return;

        Gelöscht         = true;
        View.DialogResult = false;

    }

    protected override void OkCommandExecute(object o)
    {
        PrüfeAngaben();
        if (!AngabenVollständig)
            return;

        // The billing entry is looked up again here, and saving stops if it is missing, even when
        // the form passed validation.
        var abrechIk = ServiceLocator.Get<KostenträgerStammdatei>().GetAbrechKostenträger(Kostenträger.KassenNummer);
        if (abrechIk == null)
        {
            MessageBox("In der Kostenträgerstammdatei ist keine Kasse mit der Nummer '" + Kostenträger.KassenNummer +
                       "' enthalten.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        Kostenträger.AbrechKasse      = abrechIk.Name;
        Kostenträger.AbrechKasseDruck = abrechIk.GetBedruckungsname("00");
        Kostenträger.AbrechVknr       = abrechIk.VKNR;

        // The same insurance number may stay on this patient but not on any other.
        var existingPatient = Patient.SucheVersNummer(Db, Kostenträger.VersNummer);
        if (existingPatient != null && existingPatient.Id != Kostenträger.PatientId)
        {
            MessageBox("Die Versichertennummer " + Kostenträger.VersNummer + $" ist bereits bei Patient #{existingPatient.PatNr} ({existingPatient.NameVorname}) hinterlegt!", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The hash is computed after the last field assignments above and before saving.
        Kostenträger.ComputeHashValue();
        Db.SaveObject(Kostenträger);
        View.DialogResult = true;
    }

    /// <summary>
    /// Returns true for every key bound in the new-insurer group. An action id not listed below
    /// leaves VersArt unchanged but still counts as handled.
    /// </summary>
    public bool HandleKeyPress(Key key, ModifierKeys modifiers)
    {
        if (ServiceLocator.Get<KeyBindingManager>().IsKeyBoundToAction(AppAction.GroupNeueKasse, key, modifiers, out var result))
        {
            var action = result;
            Kostenträger.VersArt = action.Id switch
            {
                "versartmitglied" => Versichertenart.Mitglied.Kürzel,
                "versartfamilie" => Versichertenart.Familienversichert.Kürzel,
                "versartrentner" => Versichertenart.Rentner.Kürzel,
                _ => Kostenträger.VersArt
            };
            return true;
        }
        return false;
    }

    public Model.Kostenträger Kostenträger { get; }

    private bool wirdAktiverKostenträger;

    public bool WirdAktiverKostenträger
    {
        get { return wirdAktiverKostenträger; }
        set
        {
            if (wirdAktiverKostenträger == value) return;
            wirdAktiverKostenträger = value;
            OnPropertyChanged("WirdAktiverKostenträger");
        }
    }

    public bool Gelöscht { get; set; }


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

    private bool angabenVollständig;

    public bool AngabenVollständig
    {
        get { return angabenVollständig; }
        private set
        {
            if (angabenVollständig == value) return;
            angabenVollständig = value;
            OnPropertyChanged("AngabenVollständig");
        }
    }

    /// <summary>
    /// Detaches the handler that both constructors attach; the null check covers a view model built
    /// with a non-positive id only.
    /// </summary>
    protected override void Disposing()
    {
        if (Kostenträger != null)
        {
            Kostenträger.PropertyChanged -= KostenträgerOnPropertyChanged;
        }
    }

    private bool isReadOnly;

    public bool IsReadOnly
    {
        get { return isReadOnly; }
        set
        {
            if (isReadOnly == value) return;
            isReadOnly = value;
            OnPropertyChanged("IsReadOnly");
        }
    }

    /// <summary>
    /// Set by the id constructor and readable from outside.
    /// </summary>
    public bool LöschenErlaubt { get; set; }

    #region Commands

    public RelayCommand LöschenCommand { get; }
    public RelayCommand KasseSuchenCommand { get; }

    #endregion Commands
}
