/*
 * Drives a setup wizard with pages numbered 0 to 5. Page 0 chooses between a new installation,
 * taking over an older installation's settings, or restoring a backup archive. Pages 1 to 4
 * collect practice, doctor, user and card reader data, and NextPageCommand checks the page being
 * left through VerifyCurrentPage before it advances. SaveCommand stores the practice, doctor and
 * user in dependency order, grants the user's rights and writes this computer's card reader
 * settings, then closes the view with a true result. A lock file exists in the program folder from
 * construction until disposal, and a static helper fills phonetic surnames and hash values in a
 * given database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using solbetix.Cardreader.CtApi;
using solbetix.Cardreader.Konnektor;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Service;
using solbetix.Util;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Microsoft.Data.Sqlite;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Derives from DbViewModel, whose Db connection is used both to save the entered records and
    /// to be closed and reopened around a restore.
    /// </summary>
    public class SetupViewModel : DbViewModel
    {
        /// <summary>
        /// Loads the CT-API driver list from ctapi.xml in the constructor. It fills the driver
        /// choice, preselects an available driver, and maps the chosen name back to a driver id on
        /// save.
        /// </summary>
        private readonly CardReaderManager cardreader;
        public const string ViewName = "SetupWindow";
        public const string LockFileName = "setup.lock";
        /// <summary>
        /// Index of the final page: NextPageCommand stops incrementing here, and OnLastPage turns
        /// true.
        /// </summary>
        private const int LastPage = 5;
        private readonly string lockFile;
        private int currentPage;
        private bool onLastPage;
        private string passwort1;
        private string passwort2;
        private bool passwortOk;
        private bool passwortMismatch;
        private bool kartenleserKeiner;
        private bool kartenleserKonnektor;
        private bool kartenleserCtApi;
        private string selCtApiKartenleser;
        private bool onFirstPage;
        private bool neuinstallation;
        private bool rücksicherung;
        private string jalrarixIvPfad;
        private string sicherungsArchiv;
        private bool workerIsBusy;
        private bool importWirdAbgeschlossen;
        /// <summary>
        /// Starts at -1 so that assigning 0 in the constructor counts as a change and runs the
        /// setter, which sets Benutzer.Symbol to 1.
        /// </summary>
        private int selectedAvatarIndex = -1;

        public SetupViewModel()
        {
            cardreader = new CardReaderManager();
            cardreader.LoadCtapiConfig(Path.Combine(App.KonfigDir, "ctapi.xml"));
            // A deferred query over AvailableDrivers, so every enumeration by the view reads the
            // driver names again.
            AlleCtApiKartenLeser = cardreader.AvailableDrivers.Select(d => d.Name);

            // Praxis.Bundesland stores an index into this list, so the order of the sixteen
            // entries must stay fixed.
            Bundesländer = new List<string>
                {
                    "Baden-Württemberg",
                    "Bayern",
                    "Berlin",
                    "Brandenburg",
                    "Bremen",
                    "Hamburg",
                    "Hessen",
                    "Mecklenburg-Vorpommern",
                    "Niedersachsen",
                    "Nordrhein-Westfalen",
                    "Rheinland-Pfalz",
                    "Saarland",
                    "Sachsen",
                    "Sachsen-Anhalt",
                    "Schleswig-Holstein",
                    "Thüringen"
                };

            Praxis = new Praxis {Aktiv = true};
            // Fills Ort and Bundesland from the postal code; the handler is detached again in
            // Disposing.
            Praxis.PropertyChanged += PraxisOnPropertyChanged;
            Arzt = new Arzt {Aktiv = true};

            Benutzer = new Benutzer {Aktiv = true};

            // Next is blocked while WorkerIsBusy. Back is enabled only from page 2 on (CurrentPage
            // > 1), so the first data page cannot return to page 0 through it.
            NextPageCommand = new RelayCommand(NextPageCommandExecute, o => !WorkerIsBusy);
            PreviousPageCommand = new RelayCommand(PreviousPageCommandExecute, canExecute => CurrentPage > 1);
            SaveCommand = new RelayCommand(SaveCommandExecute);

            SelectBackupCommand = new RelayCommand(SelectBackupExecute);            
            SelectedAvatarIndex = 0;
            // Forcing -1 first lets the assignment of 0 pass the equality check in the setter, so
            // OnFirstPage and OnLastPage are set. The commands must already exist, because the
            // setter calls PreviousPageCommand.RaiseCanExecuteChanged.
            currentPage = -1;
            CurrentPage = 0;

            // The lock file lives in the program folder, where the launcher looks for it, for as
            // long as this wizard is open; Disposing removes it again.
            lockFile = Path.Combine(App.BaseDir, "bin", LockFileName);
            File.WriteAllText(lockFile, "setup");

            // A new installation is the preselected choice on page 0.
            Neuinstallation = true;
        }

        /// <summary>
        /// The picked path is kept only if SicherungsArchivÜberprüfen finds a database entry in it;
        /// otherwise it is cleared again.
        /// </summary>
        private void SelectBackupExecute(object obj)
        {
            string archiv;
            if (ServiceLocator.Get<IFileDialogService>().OpenFile(View, "Sicherungsdatei|backup_*.zip", out archiv))
            {
                SicherungsArchiv = archiv;
                SicherungsArchivÜberprüfen();
            }

        }

        /// <summary>
        /// Any failure, whether an unreadable file, a non-zip file or a missing data/data.sqlite
        /// entry, shows its message and resets SicherungsArchiv to empty. NextPageCommandExecute
        /// then treats the empty value as no backup selected.
        /// </summary>
        private void SicherungsArchivÜberprüfen()
        {
            try
            {
                using (var zip = ZipFile.Open(SicherungsArchiv, ZipArchiveMode.Read))
                {
                    // Entry names are lowercased and matched with either separator: the zip format
                    // writes forward slashes, older Windows tools backslashes.
                    if (!zip.Entries.Any(e => e.FullName.ToLower().Replace('\\', '/').StartsWith("data/data.sqlite")))
                    {
                        throw new Exception("Das angegebene Archiv enthält keine Datensicherung!");
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox(e.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                SicherungsArchiv = string.Empty;
            }            
        }

        /// <summary>
        /// The lock file is deleted only if it still exists, so disposal does not fail when it was
        /// already removed.
        /// </summary>
        protected override void Disposing()
        {
            Praxis.PropertyChanged -= PraxisOnPropertyChanged;
            if (File.Exists(lockFile))
            {
                File.Delete(lockFile);
            }
            base.Disposing();
        }

        private void PraxisOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to Plz changes while Ort is still empty, so a town entered by hand is
            // not overwritten.
            if (e.PropertyName == "Plz" && string.IsNullOrEmpty(Praxis.Ort))
            {
                var plzStamm = ServiceLocator.Get<PostleitzahlenStammdatei>();
                // The code must parse as an int, but the lookups use the original string, so a
                // leading zero as in 01067 is kept. The first matching town is taken, and a state
                // missing from Bundesländer gives index -1.
                if (int.TryParse(Praxis.Plz, out var plz))
                {
                    var ort = plzStamm.GetOrte(Praxis.Plz).FirstOrDefault();
                    Praxis.Ort = ort;

                    var bl = plzStamm.GetBundesland(Praxis.Plz);
                    Praxis.Bundesland = Bundesländer.IndexOf(bl);
                }
            }
        }

        private void SaveCommandExecute(object obj)
        {
            AllesSpeichern();
        }

        /// <summary>
        /// Praxis is saved first so Arzt can take its Id, and Arzt before Benutzer, which
        /// references Arzt.Id twice.
        /// </summary>
        private void AllesSpeichern()
        {
            Db.SaveObject(Praxis);
            Arzt.PraxisId = Praxis.Id;

            Db.SaveObject(Arzt);
            Benutzer.HauptbenutzerFuerArztId = Arzt.Id;
            Benutzer.LetzterArztId = Arzt.Id;
            Db.SaveObject(Benutzer);

            // Benutzer is saved once to obtain its Id, because the hash is computed from
            // Benutzer.Id and Passwort1, then saved again with the hash. An empty password stores
            // an empty hash.
            Benutzer.PwHash = string.IsNullOrEmpty(Passwort1) ? string.Empty : Benutzer.CalcPasswordHash(Benutzer.Id, Passwort1);
            Db.SaveObject(Benutzer);

            // The new user gets four rights with 0 as the last argument, and PraxisZugriff bound
            // to the new doctor's Id.
            Db.SaveObject(new BenutzerAcl(Benutzer.Id, Rechte.AdminmodusAnzeigeAendern, 0));
            Db.SaveObject(new BenutzerAcl(Benutzer.Id, Rechte.BenutzereinstellungenZurück, 0));
            Db.SaveObject(new BenutzerAcl(Benutzer.Id, Rechte.DatenbackupAusführen, 0));
            Db.SaveObject(new BenutzerAcl(Benutzer.Id, Rechte.AdminmodusAktivieren, 0));
            Db.SaveObject(new BenutzerAcl(Benutzer.Id, Rechte.PraxisZugriff, Arzt.Id));

            // Settings go into this computer's file: TI for the connector, CTAPI with the id of
            // the driver whose name matches the selection, or an empty mode for no reader. If no
            // driver name matches, CtApiDriver becomes null.
            var cardReaderSettings = new CardReaderSettings(Path.Combine(App.KonfigDir, CardReaderSettings.GetFilenameForCurrentComputer()));
            if (KartenleserKonnektor)
            {
                cardReaderSettings.Modus = "TI";
            }
            else if (KartenleserCtApi)
            {
                cardReaderSettings.Modus = "CTAPI";
                cardReaderSettings.CtApiDriver = cardreader.AvailableDrivers.FirstOrDefault(d => d.Name == SelCtApiKartenleser)
                    ?.Id;
            }
            else
            {
                cardReaderSettings.Modus = string.Empty;
            }

            cardReaderSettings.Save();
            // Success is reported through a true DialogResult before the view is closed.
            View.DialogResult = true;
            View.Close();
        }


        /// <summary>
        /// Checks only the page being left. Each model gets validation switched on here, and
        /// TriggerAllPropertiesChanged raises change notifications for all of its properties before
        /// the result is read.
        /// </summary>
        private bool VerifyCurrentPage()
        {
            switch (currentPage)
            {
                case 1:
                    Praxis.ValidationEnabled = true;
                    Praxis.TriggerAllPropertiesChanged();
                    return Praxis.GetValidationResult().IsValid;
                case 2:
                    Arzt.ValidationEnabled = true;
                    Arzt.TriggerAllPropertiesChanged();
                    // The user's name is copied from the doctor's name with title while leaving
                    // page 2, before page 3 is checked.
                    Benutzer.Name = Arzt.NameMitTitel;
                    return Arzt.GetValidationResult().IsValid;
                case 3:
                    Benutzer.ValidationEnabled = true;
                    Benutzer.TriggerAllPropertiesChanged();
                    // Page 3 needs a valid user and equal passwords; two empty passwords pass. The
                    // hash set here uses the Id the user has at this point, and AllesSpeichern
                    // computes it again after the first save.
                    var validationResult = Benutzer.GetValidationResult().IsValid && Passwort1 == Passwort2;
                    if (validationResult)
                    {
                        Benutzer.PwHash = string.IsNullOrEmpty(Passwort1)
                            ? string.Empty
                            : Benutzer.CalcPasswordHash(Benutzer.Id, Passwort1);
                        return validationResult;
                    }
                    else
                    {
                        // A failed check always sets PasswortMismatch, even where the live rules
                        // in the password setters had kept it false.
                        PasswortMismatch = true;
                        return validationResult;
                    }
                case 4:
                    // Page 4 passes with no reader or the connector, and with CT-API only when a
                    // driver name is selected.
                    return KartenleserKeiner || (KartenleserCtApi && !string.IsNullOrEmpty(SelCtApiKartenleser)) || KartenleserKonnektor;
                // Pages 0 and 5 need no check.
                default:
                    return true;
            }
        }

        private void PreviousPageCommandExecute(object obj)
        {
            if (CurrentPage > 0)
            {
                CurrentPage--;
            }
        }

        private void NextPageCommandExecute(object obj)
        {
            // On page 0 the choice is handled before any page check. Declining the warning keeps
            // the wizard on page 0.
            if (OnFirstPage)
            {
                if (Neuinstallation && !string.IsNullOrEmpty(JalrarixIvPfad) &&
                    MessageBox(
                        "Wenn Sie eine Neuinstallation durchführen, starten Sie mit einem leeren Patientenstamm. Sind Sie sicher, dass Sie keine Datenübernahme aus JALRARIX IV-Homöopathie wünschen?",
                        "Warnung", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                if (Rücksicherung)
                {
                    if (string.IsNullOrEmpty(SicherungsArchiv))
                    {
                        MessageBox("Bitte wählen Sie zuerst eine Datensicherung aus.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // A restore never advances the page; StarteRücksicherung reports its outcome
                    // through the dialog result.
                    StarteRücksicherung();
                    return;
                }

                // Neither a new installation nor a restore: the settings of the older product are
                // taken over before the practice pages follow.
                if (!Neuinstallation && !string.IsNullOrEmpty(JalrarixIvPfad))
                {
                    JalrarixIvEinstellungenÜbernehmen();
                }
            }

            // The page advances only after its check passes, and never beyond LastPage.
            if (!VerifyCurrentPage()) return;
            if (CurrentPage < LastPage)
            {
                CurrentPage++;
            }
        }

        /// <summary>
        /// The database is closed, the SQLite pools are cleared, and garbage collection with
        /// finalizers is forced before extraction. This releases connections still holding the
        /// database file, because the archive is then unpacked over App.BaseDir.
        /// </summary>
        private void StarteRücksicherung()
        {
            Db.Close();
            SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            try
            {
                // Existing files are overwritten, and entries are placed relative to App.BaseDir,
                // so data/data.sqlite replaces the database in its data folder.
                ZipFile.ExtractToDirectory(SicherungsArchiv, App.BaseDir, true);
            }
            catch (Exception e)
            {
                MessageBox("Fehler: " + e.Message, "Fehler beim Entpacken", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure the dialog result is false; the database is opened again as it was.
                Db.ReOpen();
                View.DialogResult = false;
                return;
            }

            MessageBox("Die Datensicherung wurde erfolgreich wiederhergestellt.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);

            // The database is opened again on success as well, now on the restored file.
            Db.ReOpen();

            View.DialogResult = true;
        }

        /// <summary>
        /// Every change updates OnFirstPage and OnLastPage and refreshes whether Back can run.
        /// </summary>
        public int CurrentPage
        {
            get => currentPage;
            set
            {
                if (currentPage == value) return;
                currentPage = value;
                OnFirstPage = currentPage == 0;
                OnPropertyChanged("CurrentPage");
                OnLastPage = currentPage == LastPage;
                PreviousPageCommand.RaiseCanExecuteChanged();
            }
        }

        public bool OnLastPage
        {
            get => onLastPage;
            set
            {
                if (onLastPage == value) return;
                onLastPage = value;
                OnPropertyChanged("OnLastPage");
            }
        }

        public Praxis Praxis { get; }
        public Arzt Arzt { get; }
        public Benutzer Benutzer { get; }

        public string Passwort1
        {
            get => passwort1;
            set
            {
                if (passwort1 == value) return;
                passwort1 = value;
                OnPropertyChanged("Passwort1");
                // PasswortOk needs both fields filled and equal, and PasswortMismatch is raised
                // here only when both are filled and differ.
                PasswortOk = passwort1 == passwort2 && !string.IsNullOrEmpty(passwort1) && !string.IsNullOrEmpty(passwort2);
                PasswortMismatch = (passwort1 != passwort2) && !string.IsNullOrEmpty(passwort1) && !string.IsNullOrEmpty(passwort2);
            }
        }

        public string Passwort2
        {
            get => passwort2;
            set
            {
                if (passwort2 == value) return;
                passwort2 = value;
                OnPropertyChanged("Passwort2");
                PasswortOk = passwort1 == passwort2 && !string.IsNullOrEmpty(passwort1) && !string.IsNullOrEmpty(passwort2);
                // Only in this setter must the repeat be at most one character shorter than the
                // first entry. Example: with Passwort1 "abcdef", typing "abcd" shows nothing,
                // while "abcde" (length 5 >= 6 - 1) already shows a mismatch until the last
                // character matches.
                PasswortMismatch = (passwort1 != passwort2) && !string.IsNullOrEmpty(passwort1) && !string.IsNullOrEmpty(passwort2) && passwort2.Length >= (passwort1.Length - 1);
            }
        }

        public bool PasswortOk
        {
            get => passwortOk;
            set
            {
                if (passwortOk == value) return;
                passwortOk = value;
                OnPropertyChanged("PasswortOk");
            }
        }

        public bool PasswortMismatch
        {
            get => passwortMismatch;
            set
            {
                if (passwortMismatch == value) return;
                passwortMismatch = value;
                OnPropertyChanged("PasswortMismatch");
            }
        }

        public IEnumerable<string> AlleCtApiKartenLeser { get; set; }

        public bool KartenleserKeiner
        {
            get => kartenleserKeiner;
            set
            {
                if (kartenleserKeiner == value) return;
                kartenleserKeiner = value;                
                OnPropertyChanged("KartenleserKeiner");
            }
        }

        public bool KartenleserKonnektor
        {
            get => kartenleserKonnektor;
            set
            {
                if (kartenleserKonnektor == value) return;
                kartenleserKonnektor = value;
                OnPropertyChanged("KartenleserKonnektor");
            }
        }

        public bool KartenleserCtApi
        {
            get => kartenleserCtApi;
            set
            {
                if (kartenleserCtApi == value) return;
                kartenleserCtApi = value;
                // Turning CT-API on with no driver chosen preselects the first CTAPI driver whose
                // DLL is available. If none is available, the selection stays empty and page 4
                // does not pass.
                if (value && string.IsNullOrEmpty(SelCtApiKartenleser))
                {
                    foreach (var driver in cardreader.AvailableDrivers)
                    {
                        if (driver is CTAPI ctapi && ctapi.IsDllAvailable())
                        {
                            SelCtApiKartenleser = driver.Name;
                            break;
                        }
                    }
                }

                OnPropertyChanged("KartenleserCtApi");
            }
        }

        public string SelCtApiKartenleser
        {
            get => selCtApiKartenleser;
            set
            {
                if (selCtApiKartenleser == value) return;
                selCtApiKartenleser = value;
                OnPropertyChanged("SelCtApiKartenleser");
            }
        }

        public int SelectedAvatarIndex
        {
            get => selectedAvatarIndex;
            set
            {
                if (selectedAvatarIndex == value) return;
                selectedAvatarIndex = value;
                OnPropertyChanged("SelectedAvatarIndex");
                // Benutzer.Symbol is one-based: index 0 gives 1.
                Benutzer.Symbol = value + 1;
            }
        }

        public bool OnFirstPage
        {
            get => onFirstPage;
            set
            {
                if (onFirstPage == value) return;
                onFirstPage = value;
                OnPropertyChanged("OnFirstPage");
            }
        }

        public bool Neuinstallation
        {
            get => neuinstallation;
            set
            {
                if (neuinstallation == value) return;
                neuinstallation = value;
                OnPropertyChanged("Neuinstallation");
            }
        }

        public bool Rücksicherung
        {
            get => rücksicherung;
            set
            {
                if (rücksicherung == value) return;
                rücksicherung = value;
                OnPropertyChanged("Rücksicherung");
            }
        }

        public List<string> Bundesländer { get; }
        public RelayCommand NextPageCommand { get; }
        public RelayCommand PreviousPageCommand { get; }
        public RelayCommand SaveCommand { get; }
        public RelayCommand SelectBackupCommand { get; }
        
        /// <summary>
        /// A nonempty path triggers the warning for a new installation and, otherwise, the takeover
        /// of settings from its konfig folder.
        /// </summary>
        public string JalrarixIvPfad
        {
            get => jalrarixIvPfad;
            set
            {
                if (jalrarixIvPfad == value) return;
                jalrarixIvPfad = value;
                OnPropertyChanged("JalrarixIvPfad");
                
            }
        }

        public string SicherungsArchiv
        {
            get => sicherungsArchiv;
            set
            {
                if (sicherungsArchiv == value) return;
                sicherungsArchiv = value;
                OnPropertyChanged("SicherungsArchiv");
            }
        }

        public bool WorkerIsBusy
        {
            get => workerIsBusy;
            set
            {
                if (workerIsBusy == value) return;
                workerIsBusy = value;
                OnPropertyChanged("WorkerIsBusy");
            }
        }

        public bool ImportWirdAbgeschlossen
        {
            get => importWirdAbgeschlossen;
            set
            {
                if (importWirdAbgeschlossen == value) return;
                importWirdAbgeschlossen = value;
                OnPropertyChanged("ImportWirdAbgeschlossen");
            }
        }

        /// <summary>
        /// Opens the given database file on its own connection and runs both updates in one
        /// transaction, which is committed only after both loops finish. The lists are read fully
        /// with ToList before any update runs.
        /// </summary>
        public static void KonvertierungAbschliessen(string dbFile)
        {
            using (var db = new Database(dbFile))
            {
                using (var tx = db.CreateTransaction())
                {
                    foreach (var patient in db.GetAll<Patient>().ToList())
                    {
                        // Single quotes are doubled so the code fits the SQL string literal. A
                        // null result is interpolated as an empty string.
                        var nachnamePhonetisch = KölnerPhonetik.Get(patient.Nachname)?.Replace("'", "''");
                        db.Execute($"update patient set nachnamephonetisch='{nachnamePhonetisch}' where id={patient.Id}", tx);
                    }

                    foreach (var kt in db.GetAll<Kostenträger>().ToList())
                    {
                        kt.ComputeHashValue();
                        kt.SaveHashValue(db);
                    }

                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// This takes over settings from the older product's config folder under JalrarixIvPfad:
        /// diagnoses, GDT, connector, card readers per computer, and the backup target.
        /// </summary>
        private void JalrarixIvEinstellungenÜbernehmen()
        {
            // optionenFile names the konfig folder, not a file; every older INI and XML file below
            // is read from it.
            var optionenFile = Path.Combine(JalrarixIvPfad, "konfig");
            var optionenIni = new IniReader(Path.Combine(optionenFile, "optionen.ini"));
            var settings = new GlobalSettings(Path.Combine(App.KonfigDir, "settings.xml"));
            var localSettings = new LocalSettings(Path.Combine(App.LocalSettingsDir, "localsettings.xml"));
            // Both settings files are loaded before the changes, so values not taken over are kept
            // when they are saved.
            settings.Load();
            localSettings.Load();

            settings.IcdNotationsKennzeichenErgänzenInAbrechnung = optionenIni.GetBoolValue("Diagnosen", "NotationskennzeichenErgaenzen", true);

            // GDT
            localSettings.GdtImportAktiv = optionenIni.GetBoolValue("gdt", "aktiviert", false);
            localSettings.GdtImportDirectory = optionenIni.GetStringValue("gdt", "Verzeichnis", "");
            localSettings.GdtEmpfängerId = optionenIni.GetStringValue("gdt", "aisid", "");
            localSettings.GdtSatzArt = optionenIni.GetStringValue("gdt", "satzart", "");

            // A codepage value of "1" maps to ibm850, and any other value, including a missing
            // one, maps to Windows-1252.
            localSettings.GdtImportZeichensatz = optionenIni.GetStringValue("gdt", "codepage", "") == "1" ? "ibm850" : "Windows-1252";
            localSettings.Save();
            settings.Save();

            // Connector mode counts as active when the key is missing, and it decides the card
            // reader mode of every computer below.
            var isKonnektor = optionenIni.GetBoolValue("Konnektor", "Aktiv", true);
            var konnektorConfFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "jalrarix", "konnektor.xml");
            if (File.Exists(konnektorConfFile))
            {
                var konnektorConf = new KonnektorKonfiguration(konnektorConfFile);
                if (!string.IsNullOrEmpty(konnektorConf.AuthUsername) && !string.IsNullOrEmpty(konnektorConf.AuthPassword))
                {
                    // Basic authentication is set only when both user name and password are
                    // present.
                    konnektorConf.Authentication = KonnektorAuthMode.Basic;
                }
                konnektorConf.Save(Path.Combine(App.KonfigDir, KonnektorKonfiguration.GetDefaultFileName()));
            }

            var kartenleserFile = Path.Combine(optionenFile, "kartenleser.ini");
            if (File.Exists(kartenleserFile))
            {
                var kartenleserIni = new IniReader(kartenleserFile);
                // Each INI section is a computer name and gets its own card reader settings file.
                foreach (var computer in kartenleserIni.GetSections())
                {
                    var cardReaderSettings = new CardReaderSettings(Path.Combine(App.KonfigDir, CardReaderSettings.GetFilenameForComputer(computer)));
                    if (isKonnektor)
                    {
                        cardReaderSettings.Modus = "TI";
                    }
                    else
                    {
                        cardReaderSettings.Modus = "CTAPI";
                        var treiber = kartenleserIni.GetStringValue(computer, "Treiber", "");
                        // custom reads dll and name from ctapi_user.xml, and modus defaults to 1.
                        // Any failure, such as a missing file or a non-numeric modus, only shows a
                        // warning, and the file is still saved with whatever was set before the
                        // failure.
                        if (treiber == "custom")
                        {
                            cardReaderSettings.CtApiDriver = "CUSTOM";
                            try
                            {
                                var treiberElement = XDocument.Load(Path.Combine(optionenFile, "ctapi_user.xml")).Root?.Element("treiber");
                                cardReaderSettings.CtApiCustomDriverDll = treiberElement?.Attribute("dll")?.Value;
                                cardReaderSettings.CtApiCustomDriverName = treiberElement?.Attribute("name")?.Value;
                                cardReaderSettings.CtApiModus = int.Parse(treiberElement?.Attribute("modus")?.Value ?? "1");
                                if (string.IsNullOrEmpty(cardReaderSettings.CtApiCustomDriverName) || string.IsNullOrEmpty(cardReaderSettings.CtApiCustomDriverDll))
                                {
                                    throw new Exception("Beim Import der CT-API Konfiguration ist ein Fehler aufgetreten, bitte später überprüfen.");
                                }
                            }
                            catch (Exception e)
                            {
                                MessageBox(e.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                        else
                        {
                            cardReaderSettings.CtApiDriver = treiber;
                            cardReaderSettings.CtApiModus = kartenleserIni.GetIntValue(computer, "Modus", 0);
                        }

                        // The port is read for custom and named drivers alike; a missing key gives
                        // 0.
                        cardReaderSettings.CtApiPort = kartenleserIni.GetIntValue(computer, "Port", 0);
                    }

                    cardReaderSettings.Save();
                }
            }

            var backupFile = Path.Combine(optionenFile, "backupu.ini");
            if (File.Exists(backupFile))
            {
                var backupIni = new IniReader(backupFile);
                var backupConfig = new BackupSettings(Path.Combine(App.KonfigDir, "backupsettings.xml"))
                {
                    DefaultBackupTarget = backupIni.GetStringValue("laufwerk", "pfad", "")
                };

                backupConfig.Save();
            }
        }
    }
}
