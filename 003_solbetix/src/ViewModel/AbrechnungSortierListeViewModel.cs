/*
 * Builds summary lists for one billing run: how many Scheine there are per contract type and per
 * billing payer, how often each service code and each diagnosis code occurs, and which patients
 * are included. A background worker reads all Scheine. It groups them by contract type and
 * publishes that list first, then reads each Schein's patient, payer, services and diagnoses and
 * tallies them in dictionaries keyed by code. At the end it publishes the sorted lists through
 * properties that raise change notifications. The worker reports progress only to signal failure,
 * and Disposing cancels it.
 */
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace solbetix.ViewModel
{
    public class AbrechnungSortierListeViewModel : DbDialogViewModel
    {
        /// <summary>
        /// One row per billing VKNR; Anzahl counts Scheine, and Name comes from the first payer met
        /// with that key.
        /// </summary>
        public class KassenInfo
        {
            public string Vknr { get; set; }
            public string Name { get; set; }
            public int Anzahl { get; set; }
        }

        /// <summary>
        /// One row per service code; Anzahl counts every Leistung with that code across all
        /// Scheine.
        /// </summary>
        public class LeistungInfo
        {
            public string Gnr { get; set; }
            public string Name { get; set; }
            public int Anzahl { get; set; }
        }

        /// <summary>
        /// One row per AsTextNurCode value; Anzahl counts every Diagnose with that value.
        /// </summary>
        public class DiagnoseInfo
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public int Anzahl { get; set; }
        }

        public class VertragsTypInfo
        {
            public string Kürzel { get; set; }
            public string Name { get; set; }
            public int Anzahl { get; set; }
        }

        #region Fields

        public const string ViewName = "AbrechnungSortierListeWindow";
        private BackgroundWorker worker;
        private int loadingProgress;
        private bool isBusy;
        private IEnumerable<VertragsTypInfo> vertragstypen;
        private IEnumerable<Patient> patienten;
        private IEnumerable<LeistungInfo> leistungen;
        private IEnumerable<DiagnoseInfo> diagnosen;
        private IEnumerable<KassenInfo> kassen;

        #endregion

        #region Ctor

        /// <summary>
        /// Loading starts immediately; the lists stay null until the worker assigns them.
        /// </summary>
        public AbrechnungSortierListeViewModel(int abrechnungId)
        {
            this.Abrechnung = Db.Get<Abrechnung>(abrechnungId);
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

        #region Background stuff

        /// <summary>
        /// In the shown code the worker reports only the -1 failure signal, with the exception
        /// message in UserState.
        /// </summary>
        private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage < 0)
            {
                this.IsBusy = false;
                this.MessageBox("Beim Laden der Daten ist es zu einem Fehler gekommen: " + (string)e.UserState, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            this.LoadingProgress = e.ProgressPercentage;
        }

        private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.worker = null;
            this.IsBusy = false;
        }

        /// <summary>
        /// On a pool thread, every read and tally happens here. The result properties are assigned
        /// from this thread. A cancelled run returns before the final assignments, so only
        /// Vertragstypen may be set.
        /// </summary>
        private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // ToList reads the Scheine once and reuses them for the grouping and for the loop.
                var scheine = this.Db.GetAll<Schein>("abrechnungid=" + this.Abrechnung.Id).ToList();
                // Example: Scheine with types A, B, A give [A: 2, B: 1], sorted by count in
                // descending order.
                var vertragstypen = scheine
                    .GroupBy(s => s.VertragsTyp)
                    .Select(x => new VertragsTypInfo { Kürzel = x.Key, Anzahl = x.Count() })
                    .OrderByDescending(v => v.Anzahl).ToList();
                foreach (var sv in vertragstypen)
                {
                    // Name stays null when no entry in SelektivVertrag.AlleVerträge has the same
                    // Kürzel.
                    sv.Name = SelektivVertrag.AlleVerträge.FirstOrDefault(v => v.Kürzel == sv.Kürzel)?.Name;
                }
                // Published before the per-Schein loop, so this list can appear while the other
                // lists are still being built.
                this.Vertragstypen = vertragstypen;
                var kassen = new Dictionary<string, KassenInfo>();
                var leistungen = new Dictionary<string, LeistungInfo>();
                var diagnosen = new Dictionary<string, DiagnoseInfo>();
                var patienten = new List<Patient>();
                foreach (var schein in scheine)
                {
                    if (this.worker.CancellationPending)
                    {
                        return;
                    }
                    // One entry per Schein, so a patient with two Scheine in this run is listed
                    // twice.
                    patienten.Add(this.Db.Get<Patient>(schein.PatientId));
                    var kasse = this.Db.Get<Kostenträger>(schein.KostenträgerId);
                    var leistungenSchein = this.Db.GetAll<Leistung>("scheinid=" + schein.Id).ToList();
                    var diagnosenSchein = this.Db.GetAll<Diagnose>("scheinid=" + schein.Id).ToList();
                    // Keyed by AbrechVknr, so payers sharing a billing VKNR merge into one row.
                    if (kassen.TryGetValue(kasse.AbrechVknr, out var kasseInfo))
                    {
                        kasseInfo.Anzahl++;
                    }
                    else
                    {
                        kasseInfo = new KassenInfo();
                        kasseInfo.Vknr = kasse.AbrechVknr;
                        kasseInfo.Name = kasse.AbrechKasse;
                        kasseInfo.Anzahl = 1;
                        kassen[kasse.AbrechVknr] = kasseInfo;
                    }
                    foreach (var leistung in leistungenSchein)
                    {
                        // The name of the first Leistung seen with a code is kept. Example: one
                        // Schein with the same code twice adds 2.
                        if (leistungen.TryGetValue(leistung.Code, out var leistungInfo))
                        {
                            leistungInfo.Anzahl++;
                        }
                        else
                        {
                            leistungInfo = new LeistungInfo();
                            leistungInfo.Gnr = leistung.Code;
                            leistungInfo.Name = leistung.Bezeichnung;
                            leistungInfo.Anzahl = 1;
                            leistungen[leistung.Code] = leistungInfo;
                        }
                    }
                    foreach (var diagnose in diagnosenSchein)
                    {
                        // Diagnoses merge whenever their AsTextNurCode is equal, even if other
                        // fields differ.
                        if (diagnosen.TryGetValue(diagnose.AsTextNurCode, out var diagnoseInfo))
                        {
                            diagnoseInfo.Anzahl++;
                        }
                        else
                        {
                            diagnoseInfo = new DiagnoseInfo();
                            diagnoseInfo.Code = diagnose.AsTextNurCode;
                            diagnoseInfo.Name = diagnose.Bezeichnung;
                            diagnoseInfo.Anzahl = 1;
                            diagnosen[diagnoseInfo.Code] = diagnoseInfo;
                        }
                    }
                    // Second check after this Schein's reads; returning here skips publishing the
                    // remaining lists.
                    if (this.worker == null || this.worker.CancellationPending)
                    {
                        return;
                    }
                }
                // These OrderBy calls are deferred LINQ queries; the sorting runs each time the
                // view enumerates the property.
                this.Patienten = patienten.OrderBy(p => p.NameVornameMitTitel);
                this.Leistungen = leistungen.Values.OrderByDescending(l => l.Anzahl);
                this.Diagnosen = diagnosen.Values.OrderByDescending(d => d.Anzahl);
                this.Kassen = kassen.Values.OrderByDescending(k => k.Anzahl);
            }
            catch (Exception e2)
            {
                this.worker?.ReportProgress(-1, e2.Message);
            }
        }

        #endregion

        #region Properties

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

        protected override void Disposing()
        {
            this.worker?.CancelAsync();
            this.worker = null;
        }

        #endregion

        /// <summary>
        /// Read once in the constructor; the worker uses its Id to select the Scheine.
        /// </summary>
        public Abrechnung Abrechnung { get; set; }

        /// <summary>
        /// These setters have no equality check, so every assignment raises PropertyChanged.
        /// </summary>
        public IEnumerable<VertragsTypInfo> Vertragstypen
        {
            get => this.vertragstypen;
            set
            {
                this.vertragstypen = value;
                this.OnPropertyChanged("Vertragstypen");
            }
        }

        public IEnumerable<Patient> Patienten
        {
            get => this.patienten;
            set
            {
                this.patienten = value;
                this.OnPropertyChanged("Patienten");
            }
        }

        public IEnumerable<LeistungInfo> Leistungen
        {
            get => this.leistungen;
            set
            {
                this.leistungen = value;
                this.OnPropertyChanged("Leistungen");
            }
        }

        public IEnumerable<DiagnoseInfo> Diagnosen
        {
            get => this.diagnosen;
            set
            {
                this.diagnosen = value;
                this.OnPropertyChanged("Diagnosen");
            }
        }

        public IEnumerable<KassenInfo> Kassen
        {
            get => this.kassen;
            set
            {
                this.kassen = value;
                this.OnPropertyChanged("Kassen");
            }
        }
    }
}
