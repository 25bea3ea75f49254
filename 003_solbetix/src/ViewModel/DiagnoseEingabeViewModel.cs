using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Input;
using solbetix.KeyBindings;
using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Common part of the diagnosis and chronic diagnosis dialogs: ICD search in the catalogue
    /// valid on the diagnosis date, certainty (V/G/Z/A) and side (L/R/B) by shortcut, the calendar,
    /// and the coding hints of a chosen code for the patient's age and sex.
    /// </summary>
    public abstract class DiagnoseEingabeViewModel : DbDialogViewModel
    {
        /// <summary>
        /// A letter followed by a digit starts a code; any other text is searched in the names.
        /// </summary>
        private static readonly Regex CodeAnfang = new(@"^[A-Za-z]\d");

        private string suchText;
        private IList<Kbv.Diagnose> suchergebnis = new List<Kbv.Diagnose>();
        private Kbv.Diagnose selSuchergebnis;
        private string hinweis;
        private bool zeigeKalender;
        private bool nochEineErfassen;
        protected IntDate Geburtsdatum;
        protected Kbv.Geschlecht Geschlecht;

        protected DiagnoseEingabeViewModel()
        {
            DatumAuswählenCommand = new RelayCommand(_ => ZeigeKalender = true);
        }

        protected abstract IntDate EingabeDatum { get; }

        /// <summary>
        /// Writes code, name and notation mark of the chosen catalogue entry into the edited
        /// diagnosis.
        /// </summary>
        protected abstract void CodeÜbernehmen(Kbv.Diagnose icd);

        protected abstract void SetzeQualifizierung(string qualifizierung);

        protected abstract void SetzeLokalisation(string lokalisation);

        protected virtual bool IstDauerdiagnose => false;

        public string SuchText
        {
            get => suchText;
            set
            {
                if (suchText == value) return;
                suchText = value;
                OnPropertyChanged(nameof(SuchText));
                Suchergebnis = Suche(value);
            }
        }

        public IList<Kbv.Diagnose> Suchergebnis
        {
            get => suchergebnis;
            private set
            {
                suchergebnis = value;
                OnPropertyChanged(nameof(Suchergebnis));
            }
        }

        public Kbv.Diagnose SelSuchergebnis
        {
            get => selSuchergebnis;
            set
            {
                if (selSuchergebnis == value) return;
                selSuchergebnis = value;
                OnPropertyChanged(nameof(SelSuchergebnis));
                if (value == null) return;
                CodeÜbernehmen(value);
                Hinweis = Hinweise(value, EingabeDatum);
            }
        }

        /// <summary>
        /// Coding hints of the chosen code, one per line; empty when there are none.
        /// </summary>
        public string Hinweis
        {
            get => hinweis;
            private set
            {
                if (hinweis == value) return;
                hinweis = value;
                OnPropertyChanged(nameof(Hinweis));
            }
        }

        public bool ZeigeKalender
        {
            get => zeigeKalender;
            set
            {
                if (zeigeKalender == value) return;
                zeigeKalender = value;
                OnPropertyChanged(nameof(ZeigeKalender));
            }
        }

        /// <summary>
        /// The caller opens the dialog again after OK while this is set.
        /// </summary>
        public bool NochEineErfassen
        {
            get => nochEineErfassen;
            set
            {
                if (nochEineErfassen == value) return;
                nochEineErfassen = value;
                OnPropertyChanged(nameof(NochEineErfassen));
            }
        }

        public RelayCommand DatumAuswählenCommand { get; }

        /// <summary>
        /// Searches the catalogue valid on the diagnosis date (today while the date is invalid);
        /// without a catalogue for that date, or while it is still loading, nothing is found.
        /// </summary>
        private IList<Kbv.Diagnose> Suche(string text)
        {
            var katalog = ServiceLocator.GetTimedService<IcdStammdatei>(EingabeDatum.IsValid() ? EingabeDatum.AsDate : DateTime.Today);
            if (katalog == null || !katalog.Loaded || string.IsNullOrWhiteSpace(text)) return new List<Kbv.Diagnose>();

            var treffer = CodeAnfang.IsMatch(text.Trim()) ? katalog.SucheIcdCode(text.Trim()) : katalog.SucheIcdText(text);
            return treffer.OrderBy(d => d.Code).ThenBy(d => d.Bezeichnung).ToList();
        }

        /// <summary>
        /// The catalogue entry of exactly this code valid on the date, if it may be billed;
        /// otherwise null, after telling the user.
        /// </summary>
        protected Kbv.Diagnose AbrechenbarerCode(string code, IntDate datum)
        {
            var icd = string.IsNullOrEmpty(code) ? null : ServiceLocator.GetTimedService<IcdStammdatei>(datum.AsDate)?.GetDiagnose(code);
            if (icd != null && icd.Abrechenbar) return icd;

            MessageBox($"Der ICD-Code '{code}' ist am {datum} nicht gültig oder nicht abrechenbar.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }

        /// <summary>
        /// Checks the date field of the view and the date itself, which must not lie in the
        /// future; tells the user what is wrong.
        /// </summary>
        protected bool DatumIstGültig(IntDate datum)
        {
            if (View is VELMEDOR.Core.View.IViewValidation validation && validation.HasValidationErrors())
            {
                MessageBox("Bitte überprüfen Sie Ihre Eingaben.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (!datum.IsValid() || datum > IntDate.Today)
            {
                MessageBox("Bitte geben Sie ein gültiges Datum ein, das nicht in der Zukunft liegt.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        private string Hinweise(Kbv.Diagnose icd, IntDate datum)
        {
            var hinweise = new List<string>();
            if (Geburtsdatum.IsValid() && datum.IsValid() && icd.AltersFehler(Geburtsdatum.AsDate, datum.AsDate, out var altersHinweis))
                hinweise.Add(altersHinweis);
            // Only a known sex of the patient is compared with the code's.
            if (icd.Geschlechtsbezug != Kbv.Geschlecht.Unbekannt && (Geschlecht == Kbv.Geschlecht.Männlich || Geschlecht == Kbv.Geschlecht.Weiblich) && icd.Geschlechtsbezug != Geschlecht)
                hinweise.Add("Bitte Kodierung überprüfen: Diagnose gilt " + (icd.GeschlechtsbezugFehlerArt == "m" ? "nur" : "überwiegend") +
                             (icd.Geschlechtsbezug == Kbv.Geschlecht.Männlich ? " für männliche Patienten" : " für weibliche Patienten"));
            if (!icd.IstPrimärCode)
                hinweise.Add("Sekundärcode: nur zusammen mit einem Primärcode abrechenbar");
            if (icd.KrankheitSelten)
                hinweise.Add("Krankheit in Mitteleuropa sehr selten");
            if (icd.IfsgMeldepflicht)
                hinweise.Add("Meldepflichtig nach dem Infektionsschutzgesetz");
            if (IstDauerdiagnose && icd.KeineDauerdiagnose)
                hinweise.Add("Dieser Code ist nicht als Dauerdiagnose geeignet");
            return string.Join(Environment.NewLine, hinweise);
        }

        /// <summary>
        /// Sets certainty and side by the shortcuts of the diagnosis group; true when the key was
        /// one of them.
        /// </summary>
        public bool HandleKeyPress(Key key, ModifierKeys modifiers)
        {
            if (!ServiceLocator.Get<KeyBindingManager>(false).IsKeyBoundToAction(AppAction.GroupNeueDiagnose, key, modifiers, out KeyAction action))
                return false;

            switch (action.Id)
            {
                case "diagverdacht": SetzeQualifizierung("V"); break;
                case "diaggesichert": SetzeQualifizierung("G"); break;
                case "diagzustand": SetzeQualifizierung("Z"); break;
                case "diagausschluss": SetzeQualifizierung("A"); break;
                case "diaglinks": SetzeLokalisation("L"); break;
                case "diagrechts": SetzeLokalisation("R"); break;
                case "diagbeidseits": SetzeLokalisation("B"); break;
                default: return false;
            }
            return true;
        }
    }
}
