using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Application = System.Windows.Application;
using System.Windows.Input;
using solbetix.Cardreader.Konnektor;
using solbetix.Gdt;
using solbetix.KeyBindings;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Service;
using solbetix.Util;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// The main program after the licence check: setup wizard on an empty database, login, then the
    /// main window with its tabs, main menu, doctor switch, card reader and key bindings. It is the
    /// host of the tab pages and tells them who works for which doctor.
    /// </summary>
    public class MainViewModel : DbViewModel, ITabbedContentHost, IAbrechnungsKontext
    {
        public const string ViewName = "MainWindow";

        private ServiceLoader serviceLoader;
        private PatientUpdateWatcher updateWatcher;
        private Kartenleser kartenleser;
        private GdtImport gdtImport;
        private IDispatcherTimer mruTimer;
        private ITabbedContent selTab;
        private Arzt aktuellerArzt;
        private Praxis aktuellePraxis;
        private List<Arzt> alleÄrzte = new();
        private List<Arzt> arztWechselListe = new();
        private bool letztenAbrechnerMerken;
        private bool mehrereTabs;
        private string hinweis;

        public MainViewModel()
        {
            Current = this;
            EinstellungenCommand = new RelayCommand(EinstellungenExecute, _ => AktuellerBenutzerMitRechten?.DarfEinstellungenÄndern == true);
            ToDoListeCommand = new RelayCommand(_ => TabAnzeigen(() => new ToDoListeViewModel()));
            NeueAbrechnungCommand = new RelayCommand(NeueAbrechnungExecute, _ => AktuellerBenutzerMitRechten?.DarfAbrechnungErstellen == true);
            AlteAbrechnungenCommand = new RelayCommand(AlteAbrechnungenExecute, _ => AktuellerBenutzerMitRechten?.DarfAbrechnungErstellen == true);
            AbrechnungsStatistikCommand = new RelayCommand(AbrechnungsStatistikExecute, _ => AktuellerBenutzerMitRechten?.DarfStatistikEinsehen == true);
            RuhezeitCommand = new RelayCommand(_ => DialogZeigen(new RuhezeitenImportViewModel(), RuhezeitenImportViewModel.ViewName));
            TageslisteCommand = new RelayCommand(_ => TabAnzeigen(() => new TageslisteViewModel(AktuellerArzt.Id)));
            ClickHilfeCommand = new RelayCommand(_ => DialogZeigen(new HilfeViewModel(), HilfeViewModel.ViewName));
            ClickDeInstallanleitungCommand = new RelayCommand(_ => DialogZeigen(new SdvaBetrachterViewModel(), SdvaBetrachterViewModel.ViewName));
            ClickBackupCommand = new RelayCommand(ClickBackupExecute);
            AbmeldenCommand = new RelayCommand(AbmeldenExecute);
            KarteLesenCommand = new RelayCommand(_ => kartenleser.KarteLesen(View));
            KarteManuellCommand = new RelayCommand(KarteManuellExecute);
            ArztWechselCommand = new RelayCommand(ArztWechselExecute);
            LetztenPatientenÖffnenCommand = new RelayCommand(o => PatientAnzeigen(((PatientMRU)o).PatId, true, false));
        }

        /// <summary>The one main view model, for view models that open something in the main window.</summary>
        public static MainViewModel Current { get; private set; }

        public event EventHandler PatientAusgewählt;
        public event EventHandler RestoreWindowRequested;
        /// <summary>Raised with the tab's view model as sender, before the tab is removed.</summary>
        public event EventHandler BeforeRemoveTab;
        public event EventHandler PatientSuchenRequested;
        public event EventHandler ArztwechselRequested;
        public event EventHandler ArztwechselCompleted;
        public event EventHandler KeyBindingsChanged;

        public RelayCommand EinstellungenCommand { get; }
        public RelayCommand ToDoListeCommand { get; }
        public RelayCommand NeueAbrechnungCommand { get; }
        public RelayCommand AlteAbrechnungenCommand { get; }
        public RelayCommand AbrechnungsStatistikCommand { get; }
        public RelayCommand RuhezeitCommand { get; }
        public RelayCommand TageslisteCommand { get; }
        public RelayCommand ClickHilfeCommand { get; }
        public RelayCommand ClickDeInstallanleitungCommand { get; }
        public RelayCommand ClickBackupCommand { get; }
        public RelayCommand AbmeldenCommand { get; }
        public RelayCommand KarteLesenCommand { get; }
        public RelayCommand KarteManuellCommand { get; }
        public RelayCommand ArztWechselCommand { get; }
        public RelayCommand LetztenPatientenÖffnenCommand { get; }

        public PatientSuchViewModel PatSuchViewModel { get; private set; }

        public ObservableCollection<ITabbedContent> Tabs { get; } = new();

        public ITabbedContent SelTab
        {
            get => selTab;
            set
            {
                if (selTab == value) return;
                selTab = value;
                OnPropertyChanged();
                selTab?.NotifyTabActivated();
            }
        }

        public BenutzerMitRechten AktuellerBenutzerMitRechten { get; private set; }

        public Arzt AktuellerArzt
        {
            get => aktuellerArzt;
            private set { aktuellerArzt = value; OnPropertyChanged(); }
        }

        public Praxis AktuellePraxis
        {
            get => aktuellePraxis;
            private set { aktuellePraxis = value; OnPropertyChanged(); }
        }

        /// <summary>Every doctor, the inactive ones included (old cases refer to them).</summary>
        public IEnumerable<Arzt> AlleÄrzte => alleÄrzte;

        /// <summary>The active doctors the user may work for.</summary>
        public IEnumerable<Arzt> ArztWechselListe => arztWechselListe;

        /// <summary>true: each patient in a tab of his own; false: a patient replaces the open one.</summary>
        public bool MehrereTabs
        {
            get => mehrereTabs;
            private set { mehrereTabs = value; OnPropertyChanged(); }
        }

        /// <summary>A notice shown in the main window's status line.</summary>
        public string Hinweis
        {
            get => hinweis;
            private set { hinweis = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// The first start (no active user in the database) runs the setup wizard before the login.
        /// </summary>
        public static bool EinrichtungNötig(Database db)
        {
            return !db.GetAll<Benutzer>().Any(b => b.Aktiv);
        }

        /// <summary>
        /// Loads the catalogues in the background, runs the setup wizard on an empty database, logs the
        /// user in and shows the main window. Without login the program ends.
        /// </summary>
        public void Startup()
        {
            serviceLoader = new ServiceLoader(Path.Combine(App.LocalAppDir, "stammdaten"));
            serviceLoader.Start();
            ServiceLocator.RegisterService(new GlobalSettings(Path.Combine(App.KonfigDir, "settings.xml")));
            ServiceLocator.Get<GlobalSettings>().Load();
            ServiceLocator.RegisterService(new LocalSettings(Path.Combine(App.LocalSettingsDir, "localsettings.xml")));
            ServiceLocator.Get<LocalSettings>().Load();

            if (EinrichtungNötig(Db))
            {
                using var setup = new SetupViewModel();
                if (!DialogZeigen(setup, SetupViewModel.ViewName, null))
                {
                    Application.Current.Shutdown();
                    return;
                }
                // The wizard's takeover or restore may have written the settings files.
                ServiceLocator.Get<GlobalSettings>().Load();
                ServiceLocator.Get<LocalSettings>().Load();
            }

            if (!Anmelden())
            {
                Application.Current.Shutdown();
                return;
            }

            updateWatcher = new PatientUpdateWatcher(App.TempDir);
            updateWatcher.PatientChanged += (_, patNr) => Application.Current.Dispatcher.BeginInvoke(() =>
            {
                foreach (var tab in Tabs.OfType<PatientTabViewModel>().Where(t => t.Patient?.PatNr == patNr))
                    tab.NotifyPatientWasChanged();
            });
            ServiceLocator.RegisterService(updateWatcher);
            var textbausteine = new TextbausteinService();
            textbausteine.LoadFromDatabase();
            ServiceLocator.RegisterService(textbausteine);

            PatSuchViewModel = new PatientSuchViewModel { ZeigeErweiterteSuche = true };
            PatSuchViewModel.PatientAusgewählt += patId => PatientAnzeigen(patId, true, false);
            PatSuchViewModel.PatientLöschenRequested += PatientLöschen;
            PatSuchViewModel.PatientSperreGeändert += PatientGeändert;
            PatSuchViewModel.PatientenZusammengeführt += (entfernt, behalten) =>
            {
                PatientLöschen(entfernt.Id);
                PatientGeändert(behalten.Id);
            };
            PatSuchViewModel.ErweiterteSucheRequested += (_, _) => TabAnzeigen(() =>
            {
                var suche = new ErweiterteSucheViewModel();
                suche.PatientLöschenRequested += PatientLöschen;
                suche.PatientSperreGeändert += PatientGeändert;
                return suche;
            });
            OnPropertyChanged(nameof(PatSuchViewModel));

            mruTimer = ServiceLocator.Get<IDispatcherTimer>(true);
            mruTimer.Interval = TimeSpan.FromMinutes(1);
            mruTimer.Tick += (_, _) =>
            {
                foreach (var mru in PatSuchViewModel.ZuletztAufgerufenePatienten)
                    mru.CalcZeit();
            };
            mruTimer.Start();

            KonnektorClient.LogFile = Path.Combine(App.TempDir, "konnektor_log.txt");

            MehrereTabs = RegistryHelper.GetBoolValue("MehrereTabs", true);
            TabHinzufügen(new WelcomeTabViewModel(AktuellerBenutzerMitRechten.Benutzer.Name), true);
            View = ViewService.CreateView(null, ViewName);
            View.Show();

            // One-off repair of the duplicate Scheine of Q1 2022, until it has succeeded once.
            if (!RegistryHelper.GetBoolValue("DoppelteScheineKorrigiert"))
            {
                using var doppelteScheine = new DoppelteScheineKorrigierenViewModel(updateWatcher);
                DialogZeigen(doppelteScheine, DoppelteScheineKorrigierenViewModel.ViewName, View, doppelteScheine.Start);
                RegistryHelper.SetValue("DoppelteScheineKorrigiert", doppelteScheine.OpSuccess);
            }

            KartenleserUndGdtEinrichten();
        }

        /// <summary>
        /// Sets up the card reader and the GDT import from the saved settings, at the start and
        /// after the settings were changed.
        /// </summary>
        private void KartenleserUndGdtEinrichten()
        {
            kartenleser?.Dispose();
            kartenleser = new Kartenleser(this);
            kartenleser.KarteVerarbeitet += (_, patId) => PatientAnzeigen(patId, true, true);

            // The practice system puts its records into the import folder and starts the program with /gdt.
            // Without that folder the program runs without the GDT import.
            gdtImport?.Dispose();
            gdtImport = null;
            var lokal = ServiceLocator.Get<LocalSettings>();
            if (lokal.GdtImportAktiv && Directory.Exists(lokal.GdtImportDirectory))
            {
                gdtImport = new GdtImport(lokal.GdtImportDirectory, Encoding.GetEncoding(lokal.GdtImportZeichensatz));
                gdtImport.DatensatzEingegangen += (_, kt) => Application.Current.Dispatcher.BeginInvoke(() => GdtDatensatzVerarbeiten(kt));
                gdtImport.VorhandeneDateienLesen();
            }
        }

        /// <summary>
        /// A GDT record is taken like a read card (with the practice system's patient number for a
        /// new patient); the patient opens and his record's diagnoses may be taken over.
        /// </summary>
        private void GdtDatensatzVerarbeiten(GdtKostenträger kt)
        {
            int patId;
            using (var karte = new EingeleseneKarteVerarbeitenViewModel(kt, this) { GdtImportPatNr = kt.PatNr })
            {
                if (!karte.KarteVerarbeiten(View))
                    return;
                patId = karte.PatientId;
            }
            PatientAnzeigen(patId, true, true);
            var tab = Tabs.OfType<PatientTabViewModel>().FirstOrDefault(t => t.Patient?.Id == patId);
            if (tab == null || !kt.AbrechDiagnosen.Any())
                return;
            using var diagnosen = new GdtDiagnosenÜbernehmenViewModel(kt, patId);
            if (DialogZeigen(diagnosen, GdtDiagnosenÜbernehmenViewModel.ViewName, View))
                tab.FügeGdtDiagnosenHinzu(diagnosen.Datum, diagnosen.GetSelectedDiagnosen());
        }

        /// <summary>
        /// Login (with the password change the password of the day asks for), then the doctor and
        /// practice to work for. false when the user cancels.
        /// </summary>
        private bool Anmelden()
        {
            while (true)
            {
                using var login = new LoginViewModel();
                if (!DialogZeigen(login, LoginViewModel.ViewName, null))
                    return false;

                var benutzer = login.SelBenutzer.Benutzer;
                if (login.MussPasswortÄndern)
                {
                    using var passwort = new ChangePasswordViewModel(benutzer);
                    if (!DialogZeigen(passwort, ChangePasswordViewModel.ViewName, null))
                        continue;
                }

                AktuellerBenutzerMitRechten = new BenutzerMitRechten(Db, benutzer);
                letztenAbrechnerMerken = login.LetztenAbrechnerMerken;
                if (!ArztWählen())
                    continue;

                var keyBindings = new KeyBindingManager(Path.Combine(App.KonfigDir, $"tastenbelegung_{benutzer.Id}.xml"));
                keyBindings.KeyBindingsChanged += (_, _) => KeyBindingsChanged?.Invoke(this, EventArgs.Empty);
                ServiceLocator.RegisterService(keyBindings);
                KeyBindingsChanged?.Invoke(this, EventArgs.Empty);
                foreach (var command in new[] { EinstellungenCommand, NeueAbrechnungCommand, AlteAbrechnungenCommand, AbrechnungsStatistikCommand })
                    command.RaiseCanExecuteChanged();
                return true;
            }
        }

        /// <summary>
        /// The doctors the user may work for; with several practices among them the user picks one.
        /// The last doctor is taken again when the user asked to remember him, else the doctor the
        /// user is main user for.
        /// </summary>
        private bool ArztWählen()
        {
            ÄrzteLaden();
            var erlaubte = arztWechselListe;
            if (erlaubte.Count == 0)
            {
                MessageBox("Sie sind für keinen aktiven Arzt freigeschaltet.", "Anmeldung", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var praxen = Db.GetAll<Praxis>().Where(p => p.Aktiv && erlaubte.Any(a => a.PraxisId == p.Id)).ToList();
            if (praxen.Count > 1)
            {
                using var auswahl = new PraxisAuswahlViewModel { PraxisListe = praxen };
                if (!DialogZeigen(auswahl, PraxisAuswahlViewModel.ViewName, null))
                    return false;
                erlaubte = erlaubte.Where(a => a.PraxisId == auswahl.SelPraxis.Id).ToList();
            }

            var benutzer = AktuellerBenutzerMitRechten.Benutzer;
            ArztSetzen((letztenAbrechnerMerken ? erlaubte.FirstOrDefault(a => a.Id == benutzer.LetzterArztId) : null)
                       ?? erlaubte.FirstOrDefault(a => a.Id == benutzer.HauptbenutzerFuerArztId)
                       ?? erlaubte[0]);
            return true;
        }

        private void ÄrzteLaden()
        {
            alleÄrzte = Db.GetAll<Arzt>().ToList();
            arztWechselListe = alleÄrzte.Where(a => a.Aktiv && AktuellerBenutzerMitRechten.DarfZuArztWechseln(a.Id)).ToList();
            OnPropertyChanged(nameof(ArztWechselListe));
        }

        private void ArztSetzen(Arzt arzt)
        {
            AktuellerArzt = arzt;
            AktuellePraxis = Db.Get<Praxis>(arzt.PraxisId);
            var benutzer = AktuellerBenutzerMitRechten.Benutzer;
            if (letztenAbrechnerMerken && benutzer.LetzterArztId != arzt.Id)
            {
                benutzer.LetzterArztId = arzt.Id;
                Db.SaveObject(benutzer);
            }
            foreach (var tab in Tabs.OfType<INotifyArztWechsel>())
                tab.NotifyArztWechsel();
        }

        private void ArztWechselExecute(object obj)
        {
            if (obj is Arzt arzt)
                ArztSetzen(arzt);
            ArztwechselCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Keys of the main group run the menu commands; other keys are left to the focused element
        /// (the patient tab handles its own).
        /// </summary>
        public bool HandleKeyPress(Key key, ModifierKeys modifiers)
        {
            if (!ServiceLocator.Get<KeyBindingManager>().IsKeyBoundToAction(AppAction.GroupMain, key, modifiers, out var action))
                return false;

            ICommand command = action.Id switch
            {
                "paterfassen" => KarteLesenCommand,
                "patmanuellerfassen" => KarteManuellCommand,
                "tagesliste" => TageslisteCommand,
                "todoliste" => ToDoListeCommand,
                "einstellungen" => EinstellungenCommand,
                "neueabrechnung" => NeueAbrechnungCommand,
                "alteabrechnungen" => AlteAbrechnungenCommand,
                "statistik" => AbrechnungsStatistikCommand,
                "ruhezeit" => RuhezeitCommand,
                "hilfe" => ClickHilfeCommand,
                "verschlüsselungsanleitung" => ClickDeInstallanleitungCommand,
                "datensicherung" => ClickBackupCommand,
                "abmelden" => AbmeldenCommand,
                _ => null
            };
            if (action.Id == "patsuchen")
                PatientSuchenRequested?.Invoke(this, EventArgs.Empty);
            else if (action.Id == "arztwechsel" && arztWechselListe.Count > 1)
                ArztwechselRequested?.Invoke(this, EventArgs.Empty);
            else if (command != null && command.CanExecute(null))
                command.Execute(null);
            return true;
        }

        public void SetTabModus(bool mehrere)
        {
            MehrereTabs = mehrere;
            RegistryHelper.SetValue("MehrereTabs", mehrere);
        }

        #region Tabs

        /// <summary>
        /// The page is added before it gets its host, so a page that closes itself at once (a patient
        /// that no longer exists) is removed again.
        /// </summary>
        private void TabHinzufügen(ITabbedContent tab, bool aktivieren)
        {
            Tabs.Add(tab);
            tab.SetTabbedContentHost(this);
            if (aktivieren && Tabs.Contains(tab))
                SelTab = tab;
        }

        /// <summary>Selects the open tab of this type, or opens a new one.</summary>
        private void TabAnzeigen<T>(Func<T> erzeugen) where T : ITabbedContent
        {
            ITabbedContent tab = Tabs.OfType<T>().FirstOrDefault();
            if (tab == null)
                TabHinzufügen(erzeugen(), true);
            else
                SelTab = tab;
        }

        public void PatientAnzeigen(int patientId, bool aktivieren, bool neuLaden)
        {
            var tab = Tabs.OfType<PatientTabViewModel>().FirstOrDefault(t => t.Patient?.Id == patientId);
            if (tab == null)
            {
                if (!MehrereTabs)
                {
                    foreach (var alt in Tabs.OfType<PatientTabViewModel>().ToList())
                        CloseTabPage(alt);
                }
                tab = new PatientTabViewModel(this, patientId) { SetFocusOnLoad = aktivieren };
                TabHinzufügen(tab, aktivieren);
            }
            else
            {
                if (neuLaden)
                    PatientGeändert(patientId);
                if (aktivieren)
                    SelTab = tab;
            }

            if (tab.Patient != null)
                PatSuchViewModel.AddToMRU(tab.Patient);
            PatientAusgewählt?.Invoke(this, EventArgs.Empty);
            RestoreWindowRequested?.Invoke(this, EventArgs.Empty);
        }

        public void CloseTabPage(ITabbedContent content)
        {
            if (!Tabs.Contains(content))
                return;
            BeforeRemoveTab?.Invoke(content, EventArgs.Empty);
            Tabs.Remove(content);
            if (SelTab == content)
                SelTab = Tabs.LastOrDefault();
            (content as IDisposable)?.Dispose();
        }

        public void ShowNotification(string text)
        {
            Hinweis = text;
        }

        /// <summary>The patients were changed elsewhere (e.g. by the billing): their open tabs reload.</summary>
        public void NotifyTabPatientenChanged(IEnumerable<int> patientIds)
        {
            foreach (var patId in patientIds.Distinct())
                PatientGeändert(patId);
        }

        private void OffenePatientenNeuLaden()
        {
            NotifyTabPatientenChanged(Tabs.OfType<PatientTabViewModel>().Where(t => t.Patient != null).Select(t => t.Patient.Id).ToList());
        }

        private void PatientGeändert(int patId)
        {
            var tab = Tabs.OfType<PatientTabViewModel>().FirstOrDefault(t => t.Patient?.Id == patId);
            if (tab == null)
                return;
            if (SelTab == tab)
                tab.NotifyPatientWasChanged();
            else
                tab.NotifyRefreshOnNextActivation();
        }

        /// <summary>
        /// A deleted patient is kept for the past billings but marked inactive, so no search finds
        /// him any more; his tab closes.
        /// </summary>
        private void PatientLöschen(int patId)
        {
            // A merged patient's row is already gone.
            var patient = Db.Get<Patient>(new[] { patId }).FirstOrDefault();
            if (patient != null)
            {
                patient.Aktiv = false;
                Db.SaveObject(patient);
            }
            var tab = Tabs.OfType<PatientTabViewModel>().FirstOrDefault(t => t.Patient?.Id == patId);
            if (tab != null)
                CloseTabPage(tab);
            var mru = PatSuchViewModel.ZuletztAufgerufenePatienten.FirstOrDefault(m => m.PatId == patId);
            if (mru != null)
                PatSuchViewModel.ZuletztAufgerufenePatienten.Remove(mru);
        }

        #endregion

        #region Menu

        /// <summary>Shows the view model's window modally, owned by the main window; true on OK.</summary>
        private bool DialogZeigen(ViewModelBase vm, string viewName)
        {
            using (vm)
                return DialogZeigen(vm, viewName, View);
        }

        private static bool DialogZeigen(ViewModelBase vm, string viewName, IViewBase parent, Action vorDemZeigen = null)
        {
            vm.View = ViewService.CreateView(parent, viewName);
            vorDemZeigen?.Invoke();
            return vm.View.ShowDialog() == true;
        }

        private void EinstellungenExecute(object obj)
        {
            if (DialogZeigen(new EinstellungenViewModel(), EinstellungenViewModel.ViewName))
                KartenleserUndGdtEinrichten();
            // Doctors, rights and practices may have changed.
            AktuellerBenutzerMitRechten = new BenutzerMitRechten(Db, Db.Get<Benutzer>(AktuellerBenutzerMitRechten.Benutzer.Id));
            ÄrzteLaden();
            ArztSetzen(alleÄrzte.FirstOrDefault(a => a.Id == AktuellerArzt.Id) ?? AktuellerArzt);
        }

        private void NeueAbrechnungExecute(object obj)
        {
            using var neu = new NeueAbrechnungViewModel(AktuellerArzt.Id);
            if (!DialogZeigen(neu, NeueAbrechnungViewModel.ViewName, View))
                return;

            using var vorbereiten = new AbrechnungVorbereitenViewModel(AktuellerArzt.Id, neu.Jahr, neu.Quartal, neu.AuchVorQuartal,
                neu.KlassischeHomöopathieAbrechnen, neu.IntegrativeMedizinAbrechnen);
            vorbereiten.PatientÖffnenRequested += (_, args) => PatientAnzeigen(args.PatId, true, false);
            // The billed Scheine become read-only in the open tabs.
            if (DialogZeigen(vorbereiten, AbrechnungVorbereitenViewModel.ViewName, View))
                OffenePatientenNeuLaden();
            // "Unvollständige öffnen" ends the dialog and opens those patients.
            foreach (var patId in vorbereiten.UnvollständigePatienten ?? Enumerable.Empty<int>())
                PatientAnzeigen(patId, false, true);
        }

        private void AlteAbrechnungenExecute(object obj)
        {
            using var alte = new AlteAbrechnungenViewModel(AktuellerArzt.Id);
            DialogZeigen(alte, AlteAbrechnungenViewModel.ViewName, View);
            if (alte.AbrechnungenGeändert)
                OffenePatientenNeuLaden();
        }

        private void AbrechnungsStatistikExecute(object obj)
        {
            using var statistik = new StatistikViewModel(AktuellerArzt.Id);
            statistik.PatientÖffnenRequested += (_, args) => PatientAnzeigen(args.PatId, true, false);
            DialogZeigen(statistik, StatistikViewModel.ViewName, View);
        }

        private void KarteManuellExecute(object obj)
        {
            using var neu = new PatientNeuManuellViewModel(AlleÄrzte, AktuellerArzt.Id);
            if (DialogZeigen(neu, PatientNeuManuellViewModel.ViewName, View))
                PatientAnzeigen(neu.Patient.Id, true, false);
        }

        /// <summary>
        /// Packs the database and the settings of the install folder into backup_JJJJMMTT_HHmm.zip
        /// (as the setup wizard restores it) and copies it to the backup folder of BackupSettings,
        /// asking for one when none is set or it is not there.
        /// </summary>
        private void ClickBackupExecute(object obj)
        {
            var settings = new BackupSettings(Path.Combine(App.KonfigDir, BackupSettings.DefaultFilename));
            settings.Load();
            var ziel = settings.DefaultBackupTarget;
            if (string.IsNullOrEmpty(ziel) || !Directory.Exists(ziel))
            {
                if (!ServiceLocator.Get<IFolderBrowserDialog>().BrowseForFolder(View, out ziel))
                    return;
                settings.DefaultBackupTarget = ziel;
            }

            var archiv = Path.Combine(App.LocalTempDir, $"backup_{DateTime.Now:yyyyMMdd_HHmm}.zip");
            File.Delete(archiv);
            using (var zip = ZipFile.Open(archiv, ZipArchiveMode.Create))
            {
                // The database is copied first, so the program can keep it open.
                var kopie = Path.Combine(App.LocalTempDir, "data.sqlite");
                File.Copy(Db.Filename, kopie, true);
                zip.CreateEntryFromFile(kopie, @"data\data.sqlite");
                File.Delete(kopie);
                foreach (var datei in Directory.EnumerateFiles(App.KonfigDir))
                    zip.CreateEntryFromFile(datei, @"konfig\" + Path.GetFileName(datei));
            }

            using var kopieren = new FileCopyViewModel(new[] { archiv }, ziel);
            var ok = DialogZeigen(kopieren, FileCopyViewModel.ViewName, View);
            File.Delete(archiv);
            if (!ok)
            {
                MessageBox("Die Datensicherung ist fehlgeschlagen: " + kopieren.ErrorMessage, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            settings.LastBackupTime = DateTime.Now;
            settings.LastBackupFromComputer = App.HostName;
            settings.Save();
            MessageBox("Die Datensicherung wurde in " + ziel + " gespeichert.", "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Closes every tab and hides the main window until someone logs in again.</summary>
        private void AbmeldenExecute(object obj)
        {
            foreach (var tab in Tabs.ToList())
                CloseTabPage(tab);
            View.Hide();
            if (!Anmelden())
            {
                Application.Current.Shutdown();
                return;
            }
            TabHinzufügen(new WelcomeTabViewModel(AktuellerBenutzerMitRechten.Benutzer.Name), true);
            View.Show();
        }

        #endregion

        /// <summary>Called when the main window closes.</summary>
        public void Shutdown()
        {
            mruTimer?.Stop();
            foreach (var tab in Tabs.ToList())
                CloseTabPage(tab);
            kartenleser?.Dispose();
            gdtImport?.Dispose();
            updateWatcher?.Dispose();
        }
    }
}
