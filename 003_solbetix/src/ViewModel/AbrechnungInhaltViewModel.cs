/*
 * Shows what one billing run contains. A background worker reads every Schein of the Abrechnung,
 * turns patient and payer into display text, and passes each ScheinInfo to the UI thread through
 * progress reports, which append it to Scheine. A search dialog, created on first use, scans
 * Scheine from a stored offset, so repeating the same text steps through successive matches and
 * wraps around. The save command writes the rows loaded so far, with their services and diagnoses,
 * to a text file. Disposing detaches the search dialog and cancels the worker, and a null worker
 * field also tells the loading loop to stop.
 */
using solbetix.Model;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Input;

namespace solbetix.ViewModel
{
    public class AbrechnungInhaltViewModel : DbDialogViewModel
    {
        /// <summary>
        /// Display row for one Schein: ready-formatted patient and payer text plus the Leistungen
        /// and Diagnosen read on the worker thread.
        /// </summary>
        public class ScheinInfo
        {
            public Schein Schein { get; set; }
            public IEnumerable<Leistung> Leistungen { get; set; }
            public IEnumerable<Diagnose> Diagnosen { get; set; }
            public string Patient { get; set; }
            public string Kasse { get; set; }
        }

        #region Fields

        private SuchenViewModel suchVm;
        /// <summary>
        /// Index in Scheine where the next search starts: one past the last hit, or 0 after the
        /// text changes or nothing more is found.
        /// </summary>
        private int suchOffset;
        /// <summary>
        /// Compared with each new search text to decide whether to continue from suchOffset or
        /// start again at 0.
        /// </summary>
        private string letzterSuchtext;
        public const string ViewName = "AbrechnungInhaltWindow";
        private BackgroundWorker worker;
        private ScheinInfo searchResultItem;
        private int loadingProgress;
        private bool isBusy;

        #endregion

        #region Ctor

        /// <summary>
        /// The Abrechnung is read synchronously before loading starts, so Title and ProgressMax are
        /// set at once. ProgressMax is the stored AnzahlScheine, while the worker reports a 1-based
        /// running index, so the bar reaches ProgressMax when that many rows have arrived.
        /// </summary>
        public AbrechnungInhaltViewModel(int abrechnungId)
        {
            this.Abrechnung = Db.Get<Abrechnung>(abrechnungId);
            this.Title = Abrechnung.Beschreibung;
            this.ProgressMax = Abrechnung.AnzahlScheine;
            this.Scheine = new ObservableCollection<ScheinInfo>();
            this.SpeichernCommand = new RelayCommand(SpeichernExecute);
            this.SuchenCommand = new RelayCommand(SuchenExecute);

            this.worker = new BackgroundWorker();
            this.worker.WorkerSupportsCancellation = true;
            this.worker.WorkerReportsProgress = true;
            this.worker.DoWork += WorkerOnDoWork;
            this.worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
            this.worker.ProgressChanged += WorkerOnProgressChanged;
            this.worker.RunWorkerAsync();
            this.IsBusy = true;
        }

        #endregion

        #region SearchCommand

        /// <summary>
        /// The dialog is created and subscribed only once and reused afterwards, so OnSuchen never
        /// gets this handler twice.
        /// </summary>
        private void SuchenExecute(object obj)
        {
            if (this.suchVm == null)
            {
                this.suchVm = new SuchenViewModel();
                this.suchVm.OnSuchen += SuchVmOnOnSuchen;
                this.suchVm.View = ViewService.CreateView(this.View, "SuchenDialog");
            }
            this.suchVm.View.Show();
        }

        /// <summary>
        /// Example: matches at indexes 2 and 5. The first call returns 2 and sets the offset to 3.
        /// The second returns 5 and sets it to 6. The third finds nothing from 6 and, because the
        /// offset is above 0, resets to 0 and recurses, which returns 2 again. The recursion runs
        /// at most once, because the second pass starts at 0 and ends in either a hit or the
        /// not-found message.
        /// </summary>
        private void SuchVmOnOnSuchen(string suchtext)
        {
            if (string.IsNullOrEmpty(suchtext))
            {
                return;
            }
            if (suchtext != this.letzterSuchtext)
            {
                this.letzterSuchtext = suchtext;
                this.suchOffset = 0;
            }
            for (int i = this.suchOffset; i < this.Scheine.Count; i++)
            {
                var item = this.Scheine[i];
                // Case-insensitive match in the current culture against either the patient text or
                // the payer text.
                if (item.Patient.Contains(suchtext, StringComparison.CurrentCultureIgnoreCase) || item.Kasse.Contains(suchtext, StringComparison.CurrentCultureIgnoreCase))
                {
                    this.SearchResultItem = item;
                    this.suchOffset = i + 1;
                    return;
                }
            }
            if (this.suchOffset > 0)
            {
                this.suchOffset = 0;
                this.SuchVmOnOnSuchen(suchtext);
            }
            else
            {
                this.SearchResultItem = null;
                this.suchOffset = 0;
                this.MessageBox("'" + suchtext + "' wurde nicht gefunden.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Assigning the instance that is already stored raises no PropertyChanged.
        /// </summary>
        public ScheinInfo SearchResultItem
        {
            get => this.searchResultItem;
            set
            {
                if (ReferenceEquals(this.searchResultItem, value))
                {
                    return;
                }
                this.searchResultItem = value;
                this.OnPropertyChanged("SearchResultItem");
            }
        }

        #endregion

        #region SpeichernCommand

        /// <summary>
        /// Nothing is written if the file dialog is cancelled. Only the rows already in Scheine are
        /// saved, so saving while loading continues gives a partial list.
        /// </summary>
        private void SpeichernExecute(object obj)
        {
            var fileManager = ServiceLocator.Get<IFileDialogService>(false);
            if (!fileManager.SaveFile(this.View, "Textdatei|*.txt", this.Abrechnung.Beschreibung + ".txt", out var dateiname))
            {
                return;
            }
            // false overwrites an existing file instead of appending to it.
            using (var stream = new StreamWriter(dateiname, false))
            {
                stream.WriteLine(this.Abrechnung.Beschreibung);
                stream.WriteLine(new String('-', 40));
                foreach (var info in this.Scheine)
                {
                    stream.WriteLine(info.Patient + "    Kostenträger: " + info.Kasse);
                    foreach (var leistung in info.Leistungen)
                    {
                        string text = "    [L] " + leistung.Datum + " " + leistung.Code + " " + leistung.Bezeichnung;
                        if (leistung.Vertretung)
                        {
                            text += " (in Vertretung)";
                        }
                        stream.WriteLine(text);
                    }
                    foreach (var diagnose in info.Diagnosen)
                    {
                        stream.WriteLine("    [D] " + diagnose.Datum + " " + diagnose.AsText);
                    }
                }
                // The explicit Close flushes the file before the success message appears; Dispose
                // at the end of the using block then has nothing left to do.
                stream.Close();
                this.MessageBox("Die Datei wurde erfolgreich gespeichert.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        #endregion

        #region Background stuff

        /// <summary>
        /// BackgroundWorker raises this on the thread that started it, which makes adding to the
        /// bound collection possible. A negative percentage is the error signal and carries the
        /// message string in UserState; otherwise UserState is a ScheinInfo.
        /// </summary>
        private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 0)
            {
                this.IsBusy = false;
                this.MessageBox("Beim Laden der Daten ist es zu einem Fehler gekommen: " + (string)e.UserState, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var item = (ScheinInfo)e.UserState;
            this.Scheine.Add(item);
            this.LoadingProgress = e.ProgressPercentage;
        }

        /// <summary>
        /// Clearing the field marks loading as finished, so Disposing has nothing left to cancel.
        /// </summary>
        private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.worker = null;
            this.IsBusy = false;
        }

        /// <summary>
        /// Runs on a pool thread and makes four Db reads per Schein: patient, payer, Leistungen and
        /// Diagnosen. Before each Schein it checks whether Disposing has cleared the field or
        /// requested cancellation. An exception becomes a -1 progress report, sent only if the
        /// worker still exists.
        /// </summary>
        private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                var scheine = this.Db.GetAll<Schein>("abrechnungid=" + this.Abrechnung.Id);
                int idx = 0;
                foreach (var schein in scheine)
                {
                    if (this.worker == null || this.worker.CancellationPending)
                    {
                        return;
                    }
                    idx++;
                    var patient = this.Db.Get<Patient>(schein.PatientId);
                    var kasse = this.Db.Get<Kostenträger>(schein.KostenträgerId);
                    var info = new ScheinInfo();
                    // Patient text, for example "[123] Name, geb. date"; the search matches
                    // against this string.
                    info.Patient = $"[{patient.PatNr}] {patient.NameVornameMitTitel}, geb. {patient.Geburtsdatum}";
                    info.Kasse = $"{kasse.KassenNummer} {kasse.AbrechKasse}: {kasse.Nachname}, {kasse.Vorname} ({kasse.VersNummer})";
                    info.Leistungen = this.Db.GetAll<Leistung>("scheinid=" + schein.Id);
                    info.Diagnosen = this.Db.GetAll<Diagnose>("scheinid=" + schein.Id);
                    this.worker?.ReportProgress(idx, info);
                }
            }
            catch (Exception e2)
            {
                this.worker?.ReportProgress(-1, e2.Message);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Filled only on the UI thread, one row per progress report, in the order the worker reads
        /// the Scheine.
        /// </summary>
        public ObservableCollection<ScheinInfo> Scheine { get; }

        public int ProgressMax { get; }

        public int LoadingProgress
        {
            get => this.loadingProgress;
            set
            {
                if (this.loadingProgress == value)
                {
                    return;
                }
                this.loadingProgress = value;
                this.OnPropertyChanged("LoadingProgress");
            }
        }

        public bool IsBusy
        {
            get => this.isBusy;
            set
            {
                if (this.isBusy == value)
                {
                    return;
                }
                this.isBusy = value;
                this.OnPropertyChanged("IsBusy");
            }
        }

        #endregion

        #region Base class methods

        /// <summary>
        /// Unsubscribes before disposing so the search dialog no longer references this view model.
        /// Then it cancels the load, and the cleared field stops the worker loop even if the cancel
        /// flag is not seen.
        /// </summary>
        protected override void Disposing()
        {
            if (this.suchVm != null)
            {
                this.suchVm.OnSuchen -= SuchVmOnOnSuchen;
                this.suchVm.Dispose();
                this.suchVm = null;
            }
            this.worker?.CancelAsync();
            this.worker = null;
        }

        #endregion


        public Abrechnung Abrechnung { get; }

        public ICommand SpeichernCommand { get; }

        public ICommand SuchenCommand { get; }
    }
}
