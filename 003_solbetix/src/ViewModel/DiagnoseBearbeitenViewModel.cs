/*
 * Enters or edits a diagnosis and offers chronic diagnoses and earlier-quarter diagnoses for
 * copying. The public constructors both chain to one shared setup that builds the insurer, chronic
 * and earlier-quarter lists. Editing loads the stored diagnosis and its Schein, and the presence
 * of that Schein decides how OK behaves: with it, the date must lie in the Schein's quarter and
 * the diagnosis is saved. Without it, an insurer must be chosen and nothing is saved. OK then
 * checks only the page named by SelectedTabIndex and fills the notation marks the caller takes
 * along.
 */
using System.Collections.Generic;
using System.Linq;
using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Diagnosis dialog. Page 0 enters one diagnosis, page 1 picks chronic diagnoses and page 2
    /// diagnoses of earlier quarters to copy; SelectedTabIndex tells the caller which page was
    /// confirmed.
    /// </summary>
    public class DiagnoseBearbeitenViewModel : DiagnoseEingabeViewModel
    {
        public const string ViewName = "DiagnoseBearbeitenWindow";

        /// <summary>
        /// Set when editing a stored diagnosis: its date must stay within this Schein's quarter.
        /// </summary>
        private readonly Schein schein;

        /// <summary>
        /// Edits a stored diagnosis: OK saves it, Löschen deletes it.
        /// </summary>
        public DiagnoseBearbeitenViewModel(int diagnoseId, IntDate geburtsdatum, Kbv.Geschlecht geschlecht)
            : this(Enumerable.Empty<Kostenträger>(), null, Enumerable.Empty<Dauerdiagnose>(), Enumerable.Empty<Diagnose>())
        {
            // The Schein is set only on this path; OK relies on it to tell editing from entering.
            Diagnose = Db.Get<Diagnose>(diagnoseId);
            schein = Db.Get<Schein>(Diagnose.ScheinId);
            Geburtsdatum = geburtsdatum;
            Geschlecht = geschlecht;
        }

        /// <summary>
        /// Enters new diagnoses of a patient. Nothing is saved here: the caller puts them on the
        /// Schein of the chosen insurer for the chosen date.
        /// </summary>
        public DiagnoseBearbeitenViewModel(int patientId, IntDate geburtsdatum, Kbv.Geschlecht geschlecht, int arztId, int benutzerId,
            IEnumerable<Kostenträger> kostenträger, Kostenträger aktiverKostenträger, IEnumerable<Dauerdiagnose> dauerdiagnosen,
            IEnumerable<Diagnose> vorquartalDiagnosen, IntDate datum)
            : this(kostenträger, aktiverKostenträger, dauerdiagnosen, vorquartalDiagnosen)
        {
            // A new, unsaved diagnosis; schein stays null, so OK asks for an insurer instead of
            // checking a quarter.
            Diagnose = new Diagnose { PatientId = patientId, ArztId = arztId, BenutzerId = benutzerId, Datum = datum };
            Geburtsdatum = geburtsdatum;
            Geschlecht = geschlecht;
        }

        /// <summary>
        /// The editing constructor passes empty lists and no active insurer, so there
        /// SelKostenträger ends up null.
        /// </summary>
        private DiagnoseBearbeitenViewModel(IEnumerable<Kostenträger> kostenträger, Kostenträger aktiverKostenträger,
            IEnumerable<Dauerdiagnose> dauerdiagnosen, IEnumerable<Diagnose> vorquartalDiagnosen)
        {
            Kostenträger = kostenträger.Select(kt => new KostenträgerViewModel(kt) { AktiverKostenträger = kt == aktiverKostenträger }).ToList();
            // Preselects the flagged insurer, else the first one; null when the list is empty.
            SelKostenträger = Kostenträger.FirstOrDefault(k => k.AktiverKostenträger) ?? Kostenträger.FirstOrDefault();
            Dauerdiagnosen = dauerdiagnosen.Select(dd => new DauerdiagnosenÜbernehmenViewModel.ItemInfo { Dauerdiagnose = dd }).ToList();
            VorquartalDiagnosen = vorquartalDiagnosen.Select(d => new VorquartalDiagnose { Diagnose = d }).ToList();
            // The lambda reads Diagnose only when asked, because the public constructors set it
            // after this one runs; a new diagnosis has id 0, so Löschen stays disabled for it.
            LöschenCommand = new RelayCommand(LöschenExecute, _ => Diagnose.Id != 0);
        }

        /// <summary>
        /// One earlier-quarter diagnosis offered for copying; OK fills NotKz from the catalogue
        /// valid on the new diagnosis date.
        /// </summary>
        public class VorquartalDiagnose
        {
            public Diagnose Diagnose { get; set; }
            public bool IsSelected { get; set; }
            public string NotKz { get; set; }
        }

        public Diagnose Diagnose { get; }

        public List<KostenträgerViewModel> Kostenträger { get; }

        public KostenträgerViewModel SelKostenträger { get; set; }

        public List<DauerdiagnosenÜbernehmenViewModel.ItemInfo> Dauerdiagnosen { get; }

        public List<VorquartalDiagnose> VorquartalDiagnosen { get; }

        /// <summary>
        /// Set by the view; OK checks only the page it names, and any other value skips the page
        /// checks.
        /// </summary>
        public int SelectedTabIndex { get; set; }

        /// <summary>
        /// Tells the caller that the dialog closed because the diagnosis was deleted.
        /// </summary>
        public bool DiagnoseGelöscht { get; private set; }

        public RelayCommand LöschenCommand { get; }

        protected override IntDate EingabeDatum => Diagnose.Datum;

        protected override void CodeÜbernehmen(Kbv.Diagnose icd)
        {
            Diagnose.Code = icd.Code;
            Diagnose.Bezeichnung = icd.Bezeichnung;
            // A missing notation mark is stored as empty text.
            Diagnose.NotationsKennzeichen = icd.Notationskennzeichen ?? string.Empty;
        }

        protected override void SetzeQualifizierung(string qualifizierung) => Diagnose.Qualifizierung = qualifizierung;

        protected override void SetzeLokalisation(string lokalisation) => Diagnose.Lokalisation = lokalisation;

        private void LöschenExecute(object obj)
        {
            if (MessageBox($"Möchten Sie die Diagnose {Diagnose.Code} vom {Diagnose.Datum} wirklich löschen?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Deleted at once and the dialog closes; the caller sees this through
            // DiagnoseGelöscht.
            Db.Delete(Diagnose);
            DiagnoseGelöscht = true;
            View.DialogResult = true;
        }

        /// <summary>
        /// Every code taken must be billable in the catalogue valid on the date; the notation mark
        /// of that catalogue goes with it. A stored diagnosis is saved here.
        /// </summary>
        protected override void OkCommandExecute(object o)
        {
            if (!DatumIstGültig(Diagnose.Datum)) return;
            // Only for a stored diagnosis: its edited date must still fall in the quarter of its
            // Schein.
            if (schein != null && !schein.IstGültigFür(Diagnose.Datum))
            {
                MessageBox($"Das Datum muss im Quartal des Scheins ({schein.QuartalText}) liegen.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // New diagnoses go onto a Schein of the chosen insurer, so one is needed.
            if (schein == null && SelKostenträger == null)
            {
                MessageBox("Bitte wählen Sie einen Kostenträger.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            switch (SelectedTabIndex)
            {
                case 0:
                    if (!Diagnose.GetValidationResult().IsValid)
                    {
                        MessageBox("Bitte wählen Sie einen ICD-Code und die Diagnosesicherheit.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // A null result has already been reported to the user.
                    var icd = AbrechenbarerCode(Diagnose.Code, Diagnose.Datum);
                    if (icd == null) return;
                    // The coding guide's entries for this code are shown before the diagnosis is taken.
                    var anleitungen = (icd.Verschlüsselungsanleitungen ?? []).Select(nr => ServiceLocator.Get<VerschlüsselungsanleitungStammdatei>()?.GetKnoten(nr)).Where(k => k != null).ToList();
                    // A missing guide, or node numbers it cannot find, are dropped by the null
                    // filter, so the hint appears only when at least one node exists.
                    if (anleitungen.Count > 0)
                    {
                        // The hint is shown modally and disposed when this case ends.
                        using var hinweis = new VerschlüsselungsHinweisViewModel(anleitungen);
                        hinweis.View = ViewService.CreateView(View, VerschlüsselungsHinweisViewModel.ViewName);
                        hinweis.View.ShowDialog();
                    }
                    // Overwrites the mark written at selection with the one from the catalogue
                    // valid on the date.
                    Diagnose.NotationsKennzeichen = icd.Notationskennzeichen ?? string.Empty;
                    Diagnose.IcdJahr = Diagnose.Datum.Year;
                    // Only a stored diagnosis is saved here; a new one goes back to the caller
                    // unsaved.
                    if (schein != null) Db.SaveObject(Diagnose);
                    break;
                case 1:
                    var dauerdiagnosen = Dauerdiagnosen.Where(i => i.IsSelected).ToList();
                    // With nothing selected, OK does nothing and shows no message.
                    if (!dauerdiagnosen.Any()) return;
                    foreach (var item in dauerdiagnosen)
                    {
                        // A chronic diagnosis without certainty cannot be copied and has to be
                        // corrected first.
                        if (string.IsNullOrEmpty(item.Dauerdiagnose.Qualifizierung))
                        {
                            MessageBox($"Die Dauerdiagnose {item.Dauerdiagnose.Code} hat keine Diagnosesicherheit. Bitte korrigieren Sie zuerst die Dauerdiagnose.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        // Checked against the date of the new diagnosis, not the chronic
                        // diagnosis's own date.
                        var dauerIcd = AbrechenbarerCode(item.Dauerdiagnose.Code, Diagnose.Datum);
                        // Stops at the first code that fails; marks already set on earlier items
                        // stay set.
                        if (dauerIcd == null) return;
                        item.NotKz = dauerIcd.Notationskennzeichen;
                    }
                    break;
                case 2:
                    var vorquartal = VorquartalDiagnosen.Where(i => i.IsSelected).ToList();
                    if (!vorquartal.Any()) return;
                    foreach (var item in vorquartal)
                    {
                        // Earlier-quarter codes must also be billable in the catalogue of the new
                        // date.
                        var vorIcd = AbrechenbarerCode(item.Diagnose.Code, Diagnose.Datum);
                        if (vorIcd == null) return;
                        item.NotKz = vorIcd.Notationskennzeichen;
                    }
                    break;
            }

            base.OkCommandExecute(o);
        }
    }
}
