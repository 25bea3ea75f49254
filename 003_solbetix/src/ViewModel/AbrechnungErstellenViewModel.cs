/*
 * Builds a quarterly billing run for one doctor and practice from a list of Schein records,
 * producing an encrypted and an unencrypted zip archive plus a database record. The constructor
 * creates the output folders, picks unused archive names, clears leftovers from the temp folder
 * and starts a one-shot dispatcher timer. The timer tick launches a BackgroundWorker whose DoWork
 * turns each Schein into an AbrechnungsDatei through the static ErstelleAbrechnungsDatei, saves it
 * as a .KH file and encrypts it through the overridable EncryptFile. The plain and encrypted files
 * are then zipped into separate archives and deleted, and one transaction stores the Abrechnung,
 * links every Schein to it and updates the doctor's last billing date. Progress, busy state,
 * success and the error text flow back to the dialog through change-notifying properties and the
 * View's DialogResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using solbetix.Model;
using Diagnose = solbetix.Sciphox.Diagnose;
using solbetix.Sciphox;
using VELMEDOR;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Dialog view model that runs the billing in the background while the dialog shows progress;
    /// it closes the dialog with true only when the database transaction has been committed.
    /// </summary>
    public class AbrechnungErstellenViewModel : DbDialogViewModel
    {
        public const string ViewName = "AbrechnungErstellenWindow";
        /// <summary>
        /// Starts at 100 and is replaced by the number of Scheine when the worker begins.
        /// </summary>
        private int progressMax = 100;
        /// <summary>
        /// Extra progress units reported after the per-Schein loop; for example 120 Scheine gives
        /// Math.Round(2.4) = 2, while 10 Scheine gives 0.2, which rounds to 0 and is raised to 1.
        /// </summary>
        private readonly int lastProgressStep;
        /// <summary>
        /// Fires at most once per dialog, because the tick handler stops it before starting the
        /// worker.
        /// </summary>
        private readonly IDispatcherTimer timer;
        /// <summary>
        /// Holds the message of the exception that ended the worker; the completed handler shows
        /// it.
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Paths are fixed in the constructor, so both archives of a run share the same date-based
        /// base name.
        /// </summary>
        private readonly string abrechnungsArchiv;
        private readonly string abrechnungsArchivUnverschluesselt;
        /// <summary>
        /// Holds the .KH and .gpg files between their creation and their packing into the archives.
        /// </summary>
        private readonly string tempDir;
        /// <summary>
        /// Materialised once so the count used for progress and for the Abrechnung record matches
        /// the items processed.
        /// </summary>
        private readonly List<AbrechnungVorbereitenViewModel.AbrechnungScheinInfo> scheine;
        /// <summary>
        /// Set only while a run is active; cleared by the completed handler and by Disposing, which
        /// is why the worker code uses null-conditional calls.
        /// </summary>
        private BackgroundWorker worker;
        private readonly Arzt arzt;
        private readonly Praxis praxis;
        private readonly int jahr;
        private readonly int quartal;
        private readonly IntDate datumVon;
        private readonly IntDate datumBis;
        private readonly bool notationsKennzeichenErgänzen;
        private readonly int abrechnungsTyp;
        private readonly string installDir;
        private int progress;
        private bool isBusy;

        /// <summary>
        /// Uses App.BaseDir as the install folder; the protected overload allows another folder to
        /// be given.
        /// </summary>
        public AbrechnungErstellenViewModel(
            int abrechnungsTyp,
            IntDate datumVon,
            IntDate datumBis,
            IEnumerable<AbrechnungVorbereitenViewModel.AbrechnungScheinInfo> scheine,
            Arzt arzt,
            Praxis praxis,
            bool notationsKennzeichenErgänzen
        ) : this(App.BaseDir, abrechnungsTyp, datumVon, datumBis, scheine, arzt, praxis, notationsKennzeichenErgänzen)
        {
        }

        /// <summary>
        /// installDir is the install folder, which holds abrechnung\ and gpg\.
        /// </summary>
        protected AbrechnungErstellenViewModel(string installDir, int abrechnungsTyp, IntDate datumVon, IntDate datumBis,
            IEnumerable<AbrechnungVorbereitenViewModel.AbrechnungScheinInfo> scheine, Arzt arzt, Praxis praxis, bool notationsKennzeichenErgänzen)
        {
            this.installDir = installDir;
            this.abrechnungsTyp = abrechnungsTyp;
            this.scheine = scheine.ToList();
            this.arzt = arzt;
            this.praxis = praxis;
            this.notationsKennzeichenErgänzen = notationsKennzeichenErgänzen;
            this.datumVon = datumVon;
            this.datumBis = datumBis;
            // Year and quarter come from the end date only, so a range crossing quarters is filed
            // under the quarter of datumBis.
            jahr = datumBis.Year;
            quartal = (int)datumBis.Quartal;
            timer = ServiceLocator.Get<IDispatcherTimer>(true);
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += TimerOnTick;
            // Kept stopped until the folders and names exist, then started at the end of the
            // constructor.
            timer.Stop();

            // Archives go to installDir\abrechnung\BSNR_<Bsnr>\<jahr>Q<quartal>, with the
            // unencrypted copy in a sibling folder suffixed _unverschluesselt.
            string baseDir = Path.Combine(installDir, "abrechnung", "BSNR_" + praxis.Bsnr, $"{jahr}Q{quartal}");
            Directory.CreateDirectory(baseDir);
            DateTime now = DateTime.UtcNow;
            // The name is the LANR plus the UTC date as yyyyMMdd, so two runs on the same day
            // collide and UniqueFile adds a suffix.
            string archiv = $"{arzt.Lanr}_{now.Year}{now.Month:00}{now.Day:00}.zip";
            abrechnungsArchiv = UniqueFile(Path.Combine(baseDir, archiv));

            string baseDirUnverschluesselt = Path.Combine(installDir, "abrechnung", "BSNR_" + praxis.Bsnr, $"{jahr}Q{quartal}_unverschluesselt");
            Directory.CreateDirectory(baseDirUnverschluesselt);
            string archivUnverschluesselt = $"{arzt.Lanr}_{now.Year}{now.Month:00}{now.Day:00}_unverschluesselt.zip";
            abrechnungsArchivUnverschluesselt = UniqueFile(Path.Combine(baseDirUnverschluesselt, archivUnverschluesselt));
            tempDir = Path.Combine(baseDirUnverschluesselt, "temp");
            Directory.CreateDirectory(tempDir);
            // Leftover .KH, .gpg and .zip files from an aborted run are removed so they cannot
            // enter this run's archives; the match is case-insensitive.
            foreach (var file in Directory.GetFiles(tempDir))
            {
                if (file.ToLowerInvariant().EndsWith(".kh"))
                    File.Delete(file);
                if (file.ToLowerInvariant().EndsWith(".gpg"))
                    File.Delete(file);
                if (file.ToLowerInvariant().EndsWith(".zip"))
                    File.Delete(file);
            }

            // Counted with the materialised list rather than the original enumerable.
            lastProgressStep = (int)Math.Round(this.scheine.Count / 50.0);
            if (lastProgressStep < 1)
                lastProgressStep = 1;
            timer.Start();
            IsBusy = true;
        }

        /// <summary>
        /// Requests cancellation and closes the dialog with false without waiting; the worker only
        /// checks the flag at the start of each Schein, so a file already being encrypted is
        /// finished first.
        /// </summary>
        protected override void CancelCommandExecute(object obj)
        {
            worker?.CancelAsync();
            IsBusy = false;
            base.View.DialogResult = false;
        }


        /// <summary>
        /// Returns the path unchanged if free; otherwise tries name_2.ext, name_3.ext and so on,
        /// e.g. X.zip taken and X_2.zip taken yields X_3.zip. The check is not reserved, it only
        /// tests existence at call time.
        /// </summary>
        private string UniqueFile(string fullPath)
        {
            if (!File.Exists(fullPath))
                return fullPath;
            string path = fullPath;
            var cnt = 2;
            var dir = Path.GetDirectoryName(fullPath);
            var file = Path.GetFileNameWithoutExtension(fullPath);
            var ext = Path.GetExtension(fullPath);
            while (File.Exists(path))
            {
                path = Path.Combine(dir ?? "", file + $"_{cnt}" + ext);
                cnt++;
            }
            return path;
        }

        /// <summary>
        /// The timer is stopped first so later ticks cannot start a second worker.
        /// </summary>
        private void TimerOnTick(object sender, EventArgs e)
        {
            timer.Stop();
            ErstelleAbrechnung();
        }

        private void ErstelleAbrechnung()
        {
            // Cancellation and progress are enabled so CancelCommandExecute and the progress bar
            // can work; ProgressChanged and RunWorkerCompleted run on the context active when
            // RunWorkerAsync is called.
            worker = new BackgroundWorker();
            worker.DoWork += WorkerOnDoWork;
            worker.ProgressChanged += WorkerOnProgressChanged;
            worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// OpSuccess is false both after an exception and after cancellation, and the dialog result
        /// mirrors it.
        /// </summary>
        private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsBusy = false;
            worker = null;
            if (!OpSuccess)
            {
                MessageBox("Fehler beim Erstellen der Abrechnungsdatei:\r\n" + errorMessage, "Fehler", VELMEDOR.Core.ViewModel.MessageBoxButton.OK, VELMEDOR.Core.ViewModel.MessageBoxImage.Error);
            }
            base.View.DialogResult = OpSuccess;
        }

        private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ReportProgress(-1) is sent from the catch block as a failure signal; it ends the
            // busy state and leaves the progress value untouched.
            if (e.ProgressPercentage < 0)
            {
                IsBusy = false;
                return;
            }

            Progress = e.ProgressPercentage;
        }

        private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
        {
            // Paths are collected so both lists can be zipped and then deleted after all Scheine
            // are done.
            List<string> dateien = new List<string>();
            List<string> encryptedDateien = new List<string>();
            try
            {
                // Progress runs 1..n over the Scheine, then adds lastProgressStep after the
                // archives and twice that after the commit; with 120 Scheine the reports are
                // 1..120, then 122, then 124.
                ProgressMax = scheine.Count;
                int progressStep = 0;
                foreach (var item in scheine)
                {
                    progressStep++;
                    // On cancellation the method returns with OpSuccess still false and no archive
                    // or database entry written. The sender is asked, as Disposing clears the field.
                    if (((BackgroundWorker)sender).CancellationPending)
                        return;

                    // Any exception here, such as a missing gender or invalid postcode, aborts the
                    // whole run through the catch block, leaving earlier files in the temp folder.
                    AbrechnungsDatei file = ErstelleAbrechnungsDatei(item, arzt, praxis, notationsKennzeichenErgänzen);
                    // Files are named LANR_ScheinId.KH, so each Schein gets its own file within a
                    // run.
                    var dateiname = Path.Combine(tempDir, $"{arzt.Lanr}_{item.Schein.Id}.KH");
                    var dateinameCrypt = dateiname + ".gpg";
                    file.Save(dateiname);
                    dateien.Add(dateiname);
                    EncryptFile(dateiname);
                    // Checked again here because EncryptFile is virtual and an override might
                    // return without producing the .gpg file.
                    if (!File.Exists(dateinameCrypt))
                    {
                        throw new Exception("Der Aufruf von GPG ist fehlgeschlagen");
                    }
                    encryptedDateien.Add(dateinameCrypt);
                    worker?.ReportProgress(progressStep);
                }

                // ZipArchiveMode.Create does not overwrite an existing file, which is why the
                // archive paths were made unique beforehand.
                using (var archiv = ZipFile.Open(abrechnungsArchivUnverschluesselt, ZipArchiveMode.Create))
                {
                    foreach (var file in dateien)
                        archiv.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                }
                // Plain files are deleted only after they are inside the archive.
                dateien.ForEach(File.Delete);

                using (var archiv = ZipFile.Open(abrechnungsArchiv, ZipArchiveMode.Create))
                {
                    foreach (var file in encryptedDateien)
                        archiv.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
                }
                encryptedDateien.ForEach(File.Delete);

                worker?.ReportProgress(progressStep + lastProgressStep);
                // The three saves are committed together; the archives already exist on disk at
                // this point, so a failed commit leaves them without a database record.
                using (var trans = Db.CreateTransaction())
                {
                    var abrechnung = new Abrechnung();
                    abrechnung.AnzahlScheine = scheine.Count;
                    // abrechnungsTyp 2 is described as "Integrative Medizin"; any other value as
                    // "Klassische Homöopathie".
                    abrechnung.Beschreibung = $"Quartalsabrechnung Q{quartal} {jahr} " + (abrechnungsTyp == 2 ? "Integrative Medizin" : "Klassische Homöopathie");
                    abrechnung.ArztId = arzt.Id;
                    abrechnung.ErstelltAm = DateTime.Now;
                    abrechnung.DatumVon = datumVon;
                    abrechnung.DatumBis = datumBis;
                    abrechnung.BSNR = praxis.Bsnr;
                    abrechnung.LANR = arzt.Lanr;
                    abrechnung.Intervall = "Q";
                    // Stored as a full path so the record still points at the archive regardless
                    // of the current directory.
                    abrechnung.DateiName = Path.GetFullPath(abrechnungsArchiv);
                    abrechnung.AbrechnungsTyp = abrechnungsTyp;
                    // The Id of the saved Abrechnung is read right after this call to link the
                    // Scheine.
                    Db.SaveObject(abrechnung, trans);

                    foreach (var item in scheine)
                    {
                        item.Schein.AbrechnungId = abrechnung.Id;
                        // Each Schein gets status 2 together with the billing id, in the same
                        // transaction.
                        item.Schein.Status = 2;
                    }
                    Db.SaveObjects(scheine.Select(item => item.Schein), trans);
                    // Uses ErstelltAm, which is local time, while the archive name uses the UTC
                    // date.
                    arzt.LetzteAbrechnung = new IntDate(abrechnung.ErstelltAm);
                    Db.SaveObject(arzt, trans);
                    trans.Commit();
                    // Set only after a successful commit, so callers read a valid id only when
                    // OpSuccess is true.
                    ErstellteAbrechnungId = abrechnung.Id;
                    worker?.ReportProgress(progressStep + lastProgressStep * 2);
                    OpSuccess = true;

                    // Delays completion by half a second after the final progress report.
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the completed handler shows it because OpSuccess
                // stayed false.
                errorMessage = ex.Message;
                worker?.ReportProgress(-1);
            }

        }

        /// <summary>
        /// Runs gpg.exe from installDir\gpg in batch mode, encrypting for a fixed recipient from
        /// the relative keyrings; output is expected at dateiname + ".gpg". Success is judged by
        /// that file existing, not by the exit code, and any failure is rethrown with the file name
        /// in the message.
        /// </summary>
        protected virtual void EncryptFile(string dateiname)
        {
            string gpgExe = Path.Combine(installDir, "gpg", "gpg.exe");
            string args = @"--batch --no-options --quiet --always-trust " +
                          @"--no-default-keyring --keyring .\auto-pubring.gpg --secret-keyring .\auto-secring.gpg -e -r abrechnung@empfaenger.example """ + dateiname + '"';
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = gpgExe;
                    // The arguments are encoded to UTF-8 bytes and read back as Windows-1252, so
                    // each non-ASCII character in a path becomes several characters whose 1252
                    // bytes equal its UTF-8 bytes.
                    process.StartInfo.Arguments = Encoding.GetEncoding(1252).GetString(Encoding.UTF8.GetBytes(args));
                    var basedir = Path.GetDirectoryName(gpgExe);
                    // The working directory must be the gpg folder so the relative
                    // .\auto-pubring.gpg and .\auto-secring.gpg paths resolve.
                    process.StartInfo.WorkingDirectory = basedir;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    process.WaitForExit();
                    if (!File.Exists(dateiname + ".gpg"))
                    {
                        // Standard error is read only after exit and only when no output file
                        // appeared.
                        var output = process.StandardError.ReadToEnd();
                        throw new Exception("Fehler beim Ausführen von GPG: " + output);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Die Datei '" + dateiname + "' konnte nicht verschlüsselt werden: " + e.Message);
            }
        }


        /// <summary>
        /// Static, so it can be used without a dialog; builds one document per Schein from doctor,
        /// practice, patient, payer, services and diagnoses, and throws when the patient's gender
        /// is missing or a German postcode is invalid.
        /// </summary>
        public static AbrechnungsDatei ErstelleAbrechnungsDatei(
            AbrechnungVorbereitenViewModel.AbrechnungScheinInfo scheinInfo,
            Arzt arzt,
            Praxis praxis,
            bool notationsKennzeichenErgänzen
            )
        {
            var abrechnungsDatei = new AbrechnungsDatei();
            var header = abrechnungsDatei.LevelOne.Header;

            header.ArztLanr = arzt.Lanr;
            header.IdEx = scheinInfo.Schein.Id.ToString();
            header.Datum = DateTime.Now;

            var arztPerson = header.Provider;
            arztPerson.TypeCd = "PRF";
            arztPerson.Person.Bsnr = praxis.Bsnr;
            arztPerson.Person.Email = praxis.Email;
            arztPerson.Person.Lanr = arzt.Lanr;
            arztPerson.Person.Name.Vorname = arzt.Vorname;
            arztPerson.Person.Name.Nachname = arzt.Nachname;
            arztPerson.Person.Name.Titel = arzt.Titel;
            arztPerson.Person.Adresse.Strasse = praxis.Strasse;
            arztPerson.Person.Adresse.Hausnummer = praxis.Hausnr;
            arztPerson.Person.Adresse.Plz = praxis.Plz;
            arztPerson.Person.Adresse.Ort = praxis.Ort;
            arztPerson.Person.Email = praxis.Email;
            arztPerson.Person.Telefon = praxis.Telefon;
            arztPerson.Person.Telefax = praxis.Telefax;

            header.Patient.Geburtsdatum = scheinInfo.Patient.Geburtsdatum.AsDate;
            string geschlecht;
            // "m" or "M" maps to "M" and "w" or "W" to "F"; any other value is passed on
            // unchanged, and a null or empty value leads to the exception below.
            switch (scheinInfo.Patient.Geschlecht?.ToLower())
            {
                case "m": geschlecht = "M"; break;
                case "w": geschlecht = "F"; break;
                default:
                    geschlecht = scheinInfo.Patient.Geschlecht;
                    break;
            }
            if (string.IsNullOrEmpty(geschlecht))
                throw new Exception("Keine Angabe zum Geschlecht bei Patient " + scheinInfo.Patient.Nachname + ", " +
                                    scheinInfo.Patient.Vorname);
            header.Patient.Geschlecht = geschlecht;
            // These patient fields are trimmed, so each must be non-null.
            header.Patient.Person.Name.Vorname = scheinInfo.Patient.Vorname.Trim();
            header.Patient.Person.Name.Nachname = scheinInfo.Patient.Nachname.Trim();
            header.Patient.Person.Name.Titel = scheinInfo.Patient.Titel.Trim();
            header.Patient.Person.Adresse.Strasse = scheinInfo.Patient.Strasse.Trim();
            header.Patient.Person.Adresse.Hausnummer = scheinInfo.Patient.Hausnr.Trim();
            // Only patients with Land "D" are checked: the trimmed postcode must parse as an
            // integer from 0 to 99999, so "01234" passes and "1234A" fails. The trimmed string is
            // stored, keeping leading zeros.
            if (scheinInfo.Patient.Land == "D" && (!int.TryParse(scheinInfo.Patient.Plz.Trim(), out var plz) || plz < 0 || plz > 99999))
            {
                throw new Exception("Keine gültige Postleitzahl bei Patient " + scheinInfo.Patient.Nachname + ", " + scheinInfo.Patient.Vorname);
            }
            header.Patient.Person.Adresse.Plz = scheinInfo.Patient.Plz.Trim();
            header.Patient.Person.Adresse.Ort = scheinInfo.Patient.Ort.Trim();
            header.Patient.Person.IdEx = scheinInfo.Patient.PatNr.ToString();
            header.Patient.Person.IdRt = arzt.Lanr;

            if (string.IsNullOrEmpty(geschlecht))
                throw new Exception("Keine Angabe zum Geschlecht bei Patient " + scheinInfo.Patient.Nachname + ", " +
                                    scheinInfo.Patient.Vorname);
            header.Patient.Kostenträger.KassenNummer = scheinInfo.Kostenträger.KassenNummer;
            header.Patient.Kostenträger.DmpKennzeichen = scheinInfo.Kostenträger.DmpKennzeichen;
            header.Patient.Kostenträger.AbrechnungsVknr = scheinInfo.Kostenträger.AbrechVknr;
            header.Patient.Kostenträger.BesonderePersonengruppe = scheinInfo.Kostenträger.BesPersGruppe;
            header.Patient.Kostenträger.KassenName = scheinInfo.Kostenträger.AbrechKasse;
            header.Patient.Kostenträger.Versichertenart = scheinInfo.Kostenträger.VersArt;
            header.Patient.Kostenträger.Versichertennummer = scheinInfo.Kostenträger.VersNummer;
            // The card read date is written only when the Schein has one.
            if (!scheinInfo.Schein.Einlesedatum.IsNull)
                header.Patient.Kostenträger.KartenEinleseDatum = scheinInfo.Schein.Einlesedatum.AsDate;

            var body = abrechnungsDatei.LevelOne.Body;
            // An extra 99000 entry is added only when both flags are set and an external first
            // anamnesis date exists.
            if (scheinInfo.Patient.EaAnderweitig && scheinInfo.Patient.EaÜbertragen)
            {
                if (!scheinInfo.Patient.ExtEaDatum.IsNull)
                {
                    var earLei = new Prozedur();
                    earLei.Datum = scheinInfo.Patient.ExtEaDatum.AsDate;
                    earLei.Gnr = "99000";
                    earLei.GnrText = "Homöopathische Erstanamnese wurde vor der Teilnahme am Selektivvertrag erbracht.";
                    // Quartal is the year followed by the quarter digit, e.g. year 2021 and
                    // quarter 3 give "20213".
                    earLei.Quartal = scheinInfo.Patient.ExtEaDatum.Year + $"{scheinInfo.Patient.ExtEaDatum.Quartal}";
                    body.Leistungen.Add(earLei);
                }
            }
            foreach (var item in scheinInfo.Leistungen)
            {
                var lei = new Prozedur();
                lei.Datum = item.Datum.AsDate;
                lei.Vertretung = item.Vertretung;
                lei.Gnr = item.Code;
                // Known codes 99600 to 99607 get a fixed text; any other code gets "GNR " plus the
                // code.
                switch (lei.Gnr)
                {
                    case "99600":
                        lei.GnrText = "Homöopathische Erstanamnese ab 12 Jahre"; break;
                    case "99601":
                        lei.GnrText = "Homöopathische Erstanamnese unter 12 Jahre"; break;
                    case "99602":
                        lei.GnrText = "Repertorisation"; break;
                    case "99603":
                        lei.GnrText = "Homöopathische Analyse"; break;
                    case "99604":
                    case "99605":
                        lei.GnrText = "Homöopathische Folgeanamnese"; break;
                    case "99606":
                        lei.GnrText = "Homöopathische Beratung"; break;
                    case "99607":
                        lei.GnrText = "Akutanamnese"; break;
                    default:
                        lei.GnrText = "GNR " + lei.Gnr;break;
                }

                lei.Quartal = item.Datum.Year + $"{item.Datum.Quartal}";
                body.Leistungen.Add(lei);
            }

            foreach (var item in scheinInfo.Diagnosen)
            {
                var dia = new Diagnose();
                dia.Datum = item.Datum.AsDate;
                // With the flag set the notation mark is appended directly to the ICD code.
                dia.Icd = notationsKennzeichenErgänzen ? (item.Code + item.NotationsKennzeichen) : item.Code;
                dia.IcdText = item.Bezeichnung;
                dia.Lokalisation = item.Lokalisation;
                dia.Zusatz = item.Qualifizierung;
                body.Diagnosen.Add(dia);
            }
            return abrechnungsDatei;
        }


        /// <summary>
        /// Detaches the UI handlers before cancelling, so a worker still running can no longer set
        /// the dialog result; it then deletes leftover .KH, .zip and .gpg files (matching case
        /// here, unlike the constructor) and removes the temp folder.
        /// </summary>
        protected override void Disposing()
        {
            if (worker != null)
            {
                worker.ProgressChanged -= WorkerOnProgressChanged;
                worker.RunWorkerCompleted -= WorkerOnRunWorkerCompleted;
                worker.CancelAsync();
                worker = null;
            }
            if (!string.IsNullOrEmpty(tempDir))
            {
                foreach (string file in Directory.GetFiles(tempDir))
                {
                    if (file.EndsWith(".KH") || file.EndsWith(".zip") || file.EndsWith(".gpg"))
                        File.Delete(file);
                }
                Directory.Delete(tempDir);
            }
        }

        /// <summary>
        /// All three properties raise a change notification only when the value actually changes.
        /// </summary>
        public int ProgressMax
        {
            get => progressMax;
            set
            {
                if (progressMax == value)
                    return;
                progressMax = value;
                OnPropertyChanged();
            }
        }

        public int Progress
        {
            get => progress;
            set
            {
                if (progress == value)
                    return;
                progress = value;
                OnPropertyChanged();
            }
        }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                if (isBusy == value)
                    return;
                isBusy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set to true only by the worker after the commit; it decides the dialog result.
        /// </summary>
        public bool OpSuccess { get; set; }
        public int ErstellteAbrechnungId { get; private set; }
        public string ErrorMesssage => errorMessage;
    }
}
