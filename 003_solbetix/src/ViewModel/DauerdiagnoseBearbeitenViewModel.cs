/*
 * Edits or creates one chronic diagnosis on top of the shared diagnosis input. Either constructor
 * first fills Dauerdiagnose and then loads the patient's birth date and sex, which the base class
 * needs for its coding hints. The base class writes the chosen code, certainty and side into this
 * record through the three overrides. OK checks the date, then the required fields, then whether
 * the code is billable on the date, and saves only when all three pass.
 */
using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Enters or edits a chronic diagnosis of a patient; OK saves it.
    /// </summary>
    public class DauerdiagnoseBearbeitenViewModel : DiagnoseEingabeViewModel
    {
        public const string ViewName = "DauerdiagnoseBearbeitenWindow";

        public DauerdiagnoseBearbeitenViewModel(int id)
        {
            // PatientLaden must come after this line, because it reads the PatientId of the loaded
            // record.
            Dauerdiagnose = Db.Get<Dauerdiagnose>(id);
            PatientLaden();
        }

        public DauerdiagnoseBearbeitenViewModel(int patId, int arztId, int benutzerId)
        {
            // A new record dated today for the given patient, doctor and user; nothing is stored
            // before OK.
            Dauerdiagnose = new Dauerdiagnose { PatientId = patId, ArztId = arztId, BenutzerId = benutzerId, Datum = IntDate.Today };
            PatientLaden();
        }

        public Dauerdiagnose Dauerdiagnose { get; }

        protected override IntDate EingabeDatum => Dauerdiagnose.Datum;

        /// <summary>
        /// Makes the base class add the hint that a code is not suited as a chronic diagnosis.
        /// </summary>
        protected override bool IstDauerdiagnose => true;

        /// <summary>
        /// Birth date and sex of the patient for the coding hints.
        /// </summary>
        private void PatientLaden()
        {
            var patient = Db.Get<Patient>(Dauerdiagnose.PatientId);
            Geburtsdatum = patient.Geburtsdatum;
            Geschlecht = Kbv.GeschlechtConverter.FromString(patient.Geschlecht);
        }

        protected override void CodeÜbernehmen(Kbv.Diagnose icd)
        {
            Dauerdiagnose.Code = icd.Code;
            Dauerdiagnose.Bezeichnung = icd.Bezeichnung;
        }

        protected override void SetzeQualifizierung(string qualifizierung) => Dauerdiagnose.Qualifizierung = qualifizierung;

        protected override void SetzeLokalisation(string lokalisation) => Dauerdiagnose.Lokalisation = lokalisation;

        /// <summary>
        /// The code must be billable in the catalogue valid on the date.
        /// </summary>
        protected override void OkCommandExecute(object o)
        {
            if (!DatumIstGültig(Dauerdiagnose.Datum)) return;
            if (!Dauerdiagnose.GetValidationResult().IsValid)
            {
                MessageBox("Bitte wählen Sie einen ICD-Code und die Diagnosesicherheit.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // AbrechenbarerCode has already told the user when it returns null, so this only
            // stops.
            if (AbrechenbarerCode(Dauerdiagnose.Code, Dauerdiagnose.Datum) == null) return;

            // The ICD year follows the diagnosis date, the same date whose catalogue was just
            // checked.
            Dauerdiagnose.IcdJahr = Dauerdiagnose.Datum.Year;
            Db.SaveObject(Dauerdiagnose);
            Dauerdiagnose.CodeIstUngültig = false;
            base.OkCommandExecute(o);
        }
    }
}
