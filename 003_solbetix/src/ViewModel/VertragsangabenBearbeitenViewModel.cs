/*
 * Edits a patient's contract data in a dialog: the constructor loads the patient and the active
 * doctors and copies the rest-period start into a separate RuhezeitViewModel. Rest-period edits
 * stay in that object until OK. OK checks view validation and each date in turn, writes the rest
 * period back, then saves the patient with a last-modified check. The search for the date of the
 * last initial anamnesis is handed to whoever handles the
 * DatumDerletztenErstanamneseSuchenRequested event.
 */
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace solbetix.ViewModel
{
    public class VertragsangabenBearbeitenViewModel : DbDialogViewModel
    {
        public const string ViewName = "VertragsangabenBearbeitenWindow";

        public VertragsangabenBearbeitenViewModel(int patId)
        {
            Patient = Db.Get<Patient>(patId);
            // Only doctors whose Aktiv flag is true are offered.
            Ärzte = Db.GetAll<Arzt>().Where(a => a.Aktiv == true).ToList();

            // Ruhezeit
            Ruhezeit = new RuhezeitViewModel();
            Ruhezeit.ErsteLeistung = Patient.ErsteLeistung;

            ResetRuhezeitCommand = new RelayCommand(ResetRuhezeitExecute);

            DatumDerletztenErstanamneseSuchenCommand = new RelayCommand(DatumDerletztenErstanamneseSuchenExecute);
        }

        void DatumDerletztenErstanamneseSuchenExecute(object obj)
        {
            var args = new IntDateEventArgs();
            // Null is the not-found marker. If there is no subscriber, or no handler sets a date,
            // the warning below is shown and ExtEaDatum keeps its value.
            args.Date = IntDate.Null;
            DatumDerletztenErstanamneseSuchenRequested?.Invoke(this, args);
            if (args.Date != IntDate.Null)
            {
                Patient.ExtEaDatum = args.Date;
            }
            else
            {
                MessageBox(
                    "Es konnte leider keine Erstanamnese ermittelt werden.",
                    "Fehler", icon: MessageBoxImage.Warning);
            }
        }

        void ResetRuhezeitExecute(object obj)
        {
            if (MessageBox(
                    "Soll die Ruhezeit für diesen Patienten wirklich zurückgesetzt werden? Im Zweifel können Sie im PVS-pria-Portal prüfen, ob sich dieser Patient in der Ruhezeit befindet.",
                    "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // Only the copy in Ruhezeit is cleared; the patient keeps its value until OK writes it
            // back.
            Ruhezeit.ErsteLeistung = IntDate.Null;
        }


        protected override void OkCommandExecute(object o)
        {
            if (View is VELMEDOR.Core.View.IViewValidation viewValidation && viewValidation.HasValidationErrors())
            {
                MessageBox(
                    "Bitte überprüfen Sie Ihre Eingaben.",
                    "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            // Fails when the transfer flag is set without an external date, or when that date is
            // not valid.
            if ((Patient.EaÜbertragen && Patient.ExtEaDatum.IsNull) || !Patient.ExtEaDatum.IsValid(true))
            {
                MessageBox(
                    "Bitte geben Sie ein gültiges Datum für die historische Erstanamnese an.",
                    "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            if (!Ruhezeit.ErsteLeistung.IsValid(true))
            {
                MessageBox(
                    "Bitte geben Sie ein gültiges Datum für die Ruhezeit an.",
                    "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            // This is written back before the remaining date checks. If one of them then fails,
            // the in-memory patient already holds the new rest-period start, though nothing has
            // been saved.
            Patient.ErsteLeistung = Ruhezeit.ErsteLeistung;
            if (!Patient.Erstanamnese.IsValid(true))
            {
                MessageBox(
                    "Bitte geben Sie ein gültiges Datum für die Erstanamnese an.",
                    "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            if (!Patient.LetzterBesuch.IsValid(true))
            {
                MessageBox(
                    "Bitte geben Sie ein gültiges Datum für den letzten Besuch an.",
                    "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            if (!Patient.Einschreibung.IsValid(true))
            {
                MessageBox(
                    "Bitte geben Sie ein gültiges Datum für die Einschreibung an.",
                    "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            try
            {
                // If the record was changed elsewhere in the meantime, the warning is shown and
                // the dialog still closes. Other exceptions are not caught here.
                Db.SaveObjectCheckLastModified(Patient);
            }
            catch (RecordWasChangedException)
            {
                ShowRecordChangedWarning();
                View.DialogResult = true;
            }
            View.DialogResult = true;
        }

        public RuhezeitViewModel Ruhezeit { get; }

        public Patient Patient { get; set; }
        public IEnumerable<Arzt> Ärzte { get; }

        public RelayCommand ResetRuhezeitCommand { get; }

        public RelayCommand DatumDerletztenErstanamneseSuchenCommand { get; }
        public event EventHandler<IntDateEventArgs> DatumDerletztenErstanamneseSuchenRequested;

        public class IntDateEventArgs : EventArgs
        {
            public IntDate Date { get; set; }
        }
    }
}
