/*
 * Lets the user assign a read insurance card to an existing patient through an embedded patient
 * search limited to plain searching. OK is enabled while the search has a selected patient;
 * confirming copies that patient into SelPatient and closes with true. Disposing releases the
 * search view model and clears both references.
 */
using solbetix.Model;
using VELMEDOR.Core;
using System.Windows;

namespace solbetix.ViewModel
{
    public class KarteZuordnenViewModel : DbDialogViewModel
    {
        public const string ViewName = "KarteZuordnenWindow";

        public KarteZuordnenViewModel(Kostenträger geleseneKarte)
        {
            PatientSuchViewModel = new PatientSuchViewModel();
            PatientSuchViewModel.ZeigeErweiterteSuche = false;
            PatientSuchViewModel.NurSuchenModus = true;
            PatientSuchViewModel.SelPatientChanged += (a, b) => OkCommand.RaiseCanExecuteChanged();
            // A double click in the list picks the patient like OK.
            PatientSuchViewModel.PatientAusgewählt += _ => OkCommand.Execute(null);
            GeleseneKarte = geleseneKarte;
        }

        public PatientSuchViewModel PatientSuchViewModel { get; private set; }
        public Kostenträger GeleseneKarte { get; }
        public Patient SelPatient { get; set; }

        protected override void OkCommandExecute(object o)
        {
            SelPatient = PatientSuchViewModel.SelPatient;
            // With no patient selected, OK does nothing and the dialog stays open.
            if (SelPatient != null) { View.DialogResult = true; }
        }

        protected override bool CanOkCommandExecute() { return PatientSuchViewModel?.SelPatient != null; }

        protected override void Disposing()
        {
            // The guard makes a second disposal harmless, since the search is set to null after
            // the first.
            if (PatientSuchViewModel == null) { return; }
            PatientSuchViewModel.Dispose();
            PatientSuchViewModel = null;
            SelPatient = null;
        }
    }
}
