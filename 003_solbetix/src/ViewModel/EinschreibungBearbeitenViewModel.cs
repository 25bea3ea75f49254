using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Creates an enrolment for an insurer or edits a stored one, and saves it on OK. A stored one
    /// is saved only if nobody changed it since the dialog read it.
    /// </summary>
    public class EinschreibungBearbeitenViewModel : DbDialogViewModel
    {
        public const string ViewName = "EinschreibungBearbeitenWindow";

        /// <summary>
        /// Edits a copy read again from the database, so the entry shown in the history stays as
        /// it was until the caller takes over the saved one.
        /// </summary>
        public EinschreibungBearbeitenViewModel(IPatientKontext kontext, Einschreibung einschreibung)
        {
            Einschreibung = Db.Get<Einschreibung>(einschreibung.Id);
            Title = "Einschreibung bearbeiten";
        }

        /// <summary>
        /// A new enrolment of the patient in the insurer's contract, dated today.
        /// </summary>
        public EinschreibungBearbeitenViewModel(IPatientKontext kontext, Kostenträger kostenträger)
        {
            Einschreibung = new Einschreibung
            {
                PatientId = kontext.Patient.Id,
                KostenträgerId = kostenträger.Id,
                VertragsTyp = kostenträger.VertragsTyp,
                Datum = IntDate.Today
            };
            Title = "Neue Einschreibung";
            // Integrative Medizin has its own list; every other contract is on the DZVhÄ's.
            KassenlisteDzvhae kassenliste = kostenträger.VertragsTyp == SelektivVertrag.IM.Kürzel
                ? ServiceLocator.Get<KassenlisteIntegrativeMedizin>(false)
                : ServiceLocator.Get<KassenlisteDzvhae>(false);
            KeineKassenInfoGefunden = kassenliste.GetKassenInfo(kostenträger.KassenNummer) == null;
        }

        public Einschreibung Einschreibung { get; }

        public string VertragsName => SelektivVertrag.Get(Einschreibung.VertragsTyp).Name;

        /// <summary>
        /// The insurer is not on the list of its contract; the caller asks before going on.
        /// </summary>
        public bool KeineKassenInfoGefunden { get; }

        protected override void OkCommandExecute(object o)
        {
            if (View is IViewValidation viewValidation && viewValidation.HasValidationErrors())
            {
                MessageBox("Bitte überprüfen Sie Ihre Eingaben.", "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            Einschreibung.ValidationEnabled = true;
            var ergebnis = Einschreibung.GetValidationResult();
            if (!ergebnis.IsValid)
            {
                MessageBox(ergebnis.ToString(), "Fehler", icon: MessageBoxImage.Error);
                return;
            }

            try
            {
                Db.SaveObjectCheckLastModified(Einschreibung);
            }
            catch (RecordWasChangedException)
            {
                // Nothing was saved; the caller keeps the entry it shows.
                ShowRecordChangedWarning();
                View.DialogResult = false;
                return;
            }
            base.OkCommandExecute(o);
        }
    }
}
