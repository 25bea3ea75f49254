/*
 * Imports a semicolon-separated CSV of rest-period start dates, compares each row with the patient
 * found by insurance number, and lets the user write the differing dates back. LiesCsvDatei parses
 * the whole file on the calling thread and hands the rows to a BackgroundWorker. The worker
 * reports each compared row through ReportProgress, and the UI-thread handler adds it to
 * InhaltCsvDatei. After the rows, the worker collects patients in a rest period who are absent
 * from the file into patientenOhneRuhezeit. OK stays disabled until the worker completes without
 * error. It then saves the updates, records the import date and passes patientenOhneRuhezeit to a
 * second dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using VELMEDOR.Core;
using solbetix.Model;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    public class RuhezeitenImportViewModel : DbDialogViewModel
    {
        /// <summary>
        /// View key passed to ViewService.CreateView to build this dialog's window.
        /// </summary>
        public const string ViewName = "RuhezeitenImportWindow";
        /// <summary>
        /// Name of the file under App.KonfigDir that holds the date of the last accepted import.
        /// </summary>
        public const string LastImportFilename = "ruhezeitimport.txt";

        #region ctor

        public RuhezeitenImportViewModel()
        {
            OpenPortalCommand = new RelayCommand(OpenPortalExecute);
            InhaltCsvDatei = new ObservableCollection<CsvItemMitPatient>();
        }

        #endregion

        #region Methoden

        protected override void OkCommandExecute(object o)
        {
            // Counts only rows flagged WeichtAb, although every row needing an update is saved.
            var weicht = 0;
            foreach (var p in InhaltCsvDatei)
            {
                if (p.AktualisierungErforderlich)
                {
                    var pat = Db.Get<Patient>(p.PatId);
                    // Inverts the two-year offset used in WorkerOnDoWork, so the stored first
                    // service plus two years equals the file's start date afterwards.
                    pat.ErsteLeistung = p.StartRuhezeitPria.PlusYears(-2);
                    Db.SaveObject(pat);
                    if (p.WeichtAb)
                        weicht++;
                }
            }

            MessageBox($"Die Ruhezeit wurde bei {weicht} Patienten angepasst.", "Information",
                    MessageBoxButton.OK, MessageBoxImage.Information);

            // Written only after all patients are saved and before the removal dialog opens.
            File.WriteAllText(Path.Combine(App.KonfigDir, LastImportFilename), IntDate.Today.ToString());

            // The list was filled by the last worker that ran to the end of its loop; an empty
            // list skips the second dialog.
            if (patientenOhneRuhezeit.Any())
            {
                using (var vm = new RuhezeitenEntfernenViewModel(patientenOhneRuhezeit))
                {
                    vm.View = ViewService.CreateView(View, RuhezeitenEntfernenViewModel.ViewName);
                    vm.View.ShowDialog();
                }
            }

            View.DialogResult = true;
        }

        protected override bool CanOkCommandExecute()
        {
            // True only after a worker finished without setting errorMessage, so OK cannot save a
            // half-compared or failed import.
            return EinlesenBeendet;
        }

        protected override void Disposing()
        {
            base.Disposing();
            if (worker == null)
                return;

            // Clearing the field after cancelling makes the worker's late progress and completion
            // events fail their sender check.
            worker.CancelAsync();
            worker = null;
        }

        private void OpenPortalExecute(object obj)
        {
            var settings = ServiceLocator.Get<Konfig.GlobalSettings>();
            var proc = new System.Diagnostics.ProcessStartInfo
            {
                FileName = settings.AbrechnungsPortalUrl,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(proc);
        }

        public RelayCommand OpenPortalCommand { get; }

        /// <summary>
        /// Each call resets the loaded rows and the error state before reading, so a second file
        /// replaces the first.
        /// </summary>
        public void LiesCsvDatei(string dateiname)
        {
            try
            {
                errorMessage = null;
                EinlesenBeendet = false;
                InhaltCsvDatei.Clear();
                // Reads the file as Windows code page 1252.
                using (var reader = new StreamReader(dateiname, Encoding.GetEncoding(1252)))
                {
                    // Dates in the file are parsed with the current UI culture; the file has no
                    // header row.
                    var config = new CsvConfiguration(System.Globalization.CultureInfo.CurrentUICulture);
                    config.Delimiter = ";";
                    config.HasHeaderRecord = false;
                    using (var csv = new CsvReader(reader, config))
                    {
                        // All records are materialised here because the reader and stream are
                        // disposed when the using blocks end, before the worker runs.
                        var items = csv.GetRecords<CsvItem>().ToList();
                        // A comparison still running for an earlier file is stopped.
                        worker?.CancelAsync();
                        worker = new BackgroundWorker();
                        worker.WorkerReportsProgress = true;
                        worker.WorkerSupportsCancellation = true;
                        worker.DoWork += WorkerOnDoWork;
                        worker.ProgressChanged += WorkerOnProgressChanged;
                        worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
                        worker.RunWorkerAsync(items);
                        IsBusy = true;
                    }
                }
            }
            catch (Exception e)
            {
                // A parse or file error lands here before any worker starts, so EinlesenBeendet
                // stays false and OK stays disabled.
                MessageBox($"Fehler beim Einlesen der CSV-Datei: "+ e.Message,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void WorkerOnRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            // A worker of an earlier file or of a disposed dialog no longer counts.
            if (sender != worker)
                return;
            IsBusy = false;
            worker = null;
            // A worker that hit an exception has set errorMessage, which keeps OK disabled.
            EinlesenBeendet = errorMessage == null;
            OkCommand.RaiseCanExecuteChanged();
        }

        private void WorkerOnProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            // Progress arriving after disposal or completion, or from an earlier file, is ignored.
            if (sender != worker)
                return;

            // A percentage of -1 is the error signal sent from the catch in WorkerOnDoWork;
            // errorMessage was set just before it.
            if (e.ProgressPercentage < 0)
            {
                MessageBox($"Fehler beim Verarbeiten der CSV-Datei: "+ errorMessage,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            InhaltGeladen = true;

            // Runs on the UI thread through the BackgroundWorker's progress event, so the bound
            // collection is changed only there.
            if (e.UserState is CsvItemMitPatient it)
                InhaltCsvDatei.Add(it);
        }

        private void WorkerOnDoWork(object? sender, DoWorkEventArgs e)
        {
            // Any argument other than a row sequence ends the work at once without rows or an
            // error.
            var src = e.Argument as IEnumerable<CsvItem>;
            if (src == null)
                return;

            var items = src.ToList();
            // The field is cleared or replaced when the dialog is disposed or another file is read.
            var thisWorker = (BackgroundWorker)sender!;

            try
            {
                foreach (var item in items)
                {
                    // Disposing the dialog cancels the worker, and that ends the loop as well.
                    if (thisWorker.CancellationPending)
                        return;

                    // The patient is matched only by insurance number; name and birth date from
                    // the file are copied for display only.
                    var pat = Patient.SucheVersNummer(Db, item.VersNr);
                    var p = new CsvItemMitPatient();
                    p.Geburtsdatum = new IntDate(item.Geburtsdatum);
                    p.PatientName = item.Nachname + ", " + item.Vorname;
                    p.VersNr = item.VersNr;
                    p.Kasse = item.Kasse;
                    p.StartRuhezeitPria = new IntDate(item.StartRuhezeit);
                    if (pat != null)
                    {
                        p.PatNr = pat.PatNr.ToString();
                        p.PatId = pat.Id;
                        var rh = new RuhezeitViewModel { ErsteLeistung = pat.ErsteLeistung, VertragHatRuhezeit = true };
                        // The program's start is the stored first service plus two years; if the
                        // file gives that same date, no update is needed.
                        p.StartRuhezeitProgramm = pat.ErsteLeistung.PlusYears(2);
                        p.AktualisierungErforderlich = p.StartRuhezeitPria != p.StartRuhezeitProgramm;
                        // Differing dates that IstSelbesInterval still places in the same interval
                        // are saved but shown as OK and not counted.
                        p.WeichtAb = p.AktualisierungErforderlich && !rh.IstSelbesInterval(p.StartRuhezeitPria);
                        p.Status = p.WeichtAb ? "Weicht ab" : "OK";
                    }
                    else
                    {
                        // Unmatched rows keep PatId at 0 and are never updated by
                        // OkCommandExecute.
                        p.StartRuhezeitProgramm = IntDate.Null;
                        p.Status = "Unbekannter Patient";
                        p.PatNr = "";
                        p.AktualisierungErforderlich = false;
                        p.WeichtAb = false;
                    }

                    thisWorker.ReportProgress(0, p);
                }

                // Selects DE and DEQ patients whose last visit is more than three years before
                // today and who have a first service recorded.
                var dt = IntDate.Today.PlusYears(-3);
                var alle = Db.GetAll<Patient>($"(vertragstyp = 'DE' or vertragstyp = 'DEQ') and letzterbesuch < {dt.Value} and ersteleistung > 0");
                var ruhe = new RuhezeitViewModel();
                patientenOhneRuhezeit.Clear();
                foreach (var pat in alle)
                {
                    ruhe.ErsteLeistung = pat.ErsteLeistung;
                    // Patients in a rest period are listed when their insurance number does not
                    // appear in any file row.
                    if (ruhe.InRuhezeit)
                    {
                        var gefunden = items.Any(i => i.VersNr == pat.VersNummer);
                        if (!gefunden)
                            patientenOhneRuhezeit.Add(pat);
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                // The error reaches the user only through the progress handler, and the loop ends
                // here, so patientenOhneRuhezeit is not rebuilt.
                thisWorker.ReportProgress(-1);
            }
        }

        #endregion

        #region Properties

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                if (isBusy == value) return;
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public bool ImportMitAnmerkungen
        {
            get => importMitAnmerkungen;
            set
            {
                if (importMitAnmerkungen == value) return;
                importMitAnmerkungen = value;
                OnPropertyChanged(nameof(ImportMitAnmerkungen));
            }
        }

        public bool InhaltGeladen
        {
            get => inhaltGeladen;
            set
            {
                if (inhaltGeladen == value) return;
                inhaltGeladen = value;
                OnPropertyChanged(nameof(InhaltGeladen));
            }
        }

        public bool EinlesenBeendet
        {
            get => einlesenBeendet;
            set
            {
                if (einlesenBeendet == value) return;
                einlesenBeendet = value;
                OnPropertyChanged(nameof(EinlesenBeendet));
            }
        }

        #endregion

        #region Felder

        private BackgroundWorker worker;

        /// <summary>
        /// Filled row by row while the worker runs and cleared when the next file is read.
        /// </summary>
        public ObservableCollection<CsvItemMitPatient> InhaltCsvDatei { get; }
        private string errorMessage;
        private bool isBusy;
        private bool importMitAnmerkungen;
        private bool inhaltGeladen;
        private bool einlesenBeendet;
        /// <summary>
        /// Shared between the worker, which rebuilds it, and OkCommandExecute, which hands it to
        /// the removal dialog.
        /// </summary>
        private readonly List<Patient> patientenOhneRuhezeit = new List<Patient>();

        #endregion

        #region interne Klassen

        /// <summary>
        /// One CSV row, read without a header; Geburtsdatum and StartRuhezeit are converted to
        /// IntDate in WorkerOnDoWork.
        /// </summary>
        public class CsvItem
        {
            public string Nachname { get; set; }
            public string Vorname { get; set; }
            public DateTime Geburtsdatum { get; set; }
            public string VersNr { get; set; }
            public string Kasse { get; set; }

            public DateTime StartRuhezeit { get; set; }
        }

        /// <summary>
        /// Display row combining a CSV line with the matched patient; PatId and the two flags drive
        /// the save in OkCommandExecute.
        /// </summary>
        public class CsvItemMitPatient
        {
            public bool WeichtAb { get; set; }
            public bool AktualisierungErforderlich { get; set; }
            public string Status { get; set; }
            // Patient
            public int PatId { get; set; }
            public string PatNr { get; set; }
            public string PatientName { get; set; }
            public IntDate Geburtsdatum { get; set; }
            public string VersNr { get; set; }
            public string Kasse { get; set; }
            public IntDate StartRuhezeitPria { get; set; }
            public IntDate StartRuhezeitProgramm { get; set; }
        }

        #endregion
    }
}
