/*
 * Reads four settings files in the constructor and lists the active practices, the active doctors
 * of the selected practice, and the active users from the database. The view binds the settings
 * objects directly, and they are written to disk only in OkCommandExecute. The commands open
 * sub-dialogs. Practice and doctor results are saved to the database right after their dialog
 * closes, and the affected list is reloaded even on cancel. Changing the selected practice reloads
 * its doctors. The class also serves as ArztBearbeitenViewModel's callback, answering whether a
 * LANR or Kürzel is still free.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using solbetix.Cardreader.Konnektor;
using solbetix.Konfig;
using solbetix.Model;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// The settings dialog of the main menu. Practices, doctors and users are saved as soon as their
    /// own dialog is confirmed; the program settings (GlobalSettings, LocalSettings), the backup
    /// folder and this computer's card reader are saved on OK.
    /// </summary>
    public class EinstellungenViewModel : DbDialogViewModel, ArztBearbeitenViewModel.IArztBearbeitenCallback
    {
        public const string ViewName = "EinstellungenWindow";

        /// <summary>
        /// Kept for the Konnektor and CT-API dialogs, which store their files in the same folder.
        /// </summary>
        private readonly string konfigDir;
        /// <summary>
        /// PraxisBearbeiten sets this directly instead of going through SelPraxis, so that
        /// PraxenLaden can pick the fresh object with the same id.
        /// </summary>
        private Praxis selPraxis;

        public EinstellungenViewModel() : this(App.KonfigDir, App.LocalSettingsDir)
        {
        }

        /// <summary>
        /// Reads the settings from the install's konfig folder and the user's local settings folder.
        /// </summary>
        public EinstellungenViewModel(string konfigDir, string localSettingsDir)
        {
            this.konfigDir = konfigDir;
            GlobalSettings = new GlobalSettings(Path.Combine(konfigDir, GlobalSettings.DefaultFilename));
            GlobalSettings.Load();
            LocalSettings = new LocalSettings(Path.Combine(localSettingsDir, LocalSettings.DefaultFilename));
            LocalSettings.Load();
            BackupSettings = new BackupSettings(Path.Combine(konfigDir, BackupSettings.DefaultFilename));
            BackupSettings.Load();
            // The file name depends on the current computer, so each workstation keeps its own
            // card reader choice in the shared konfig folder.
            CardReaderSettings = new CardReaderSettings(Path.Combine(konfigDir, CardReaderSettings.GetFilenameForCurrentComputer()));

            PraxisNeuCommand = new RelayCommand(_ => PraxisBearbeiten(null));
            // The commands that need a selection do nothing without one.
            PraxisBearbeitenCommand = new RelayCommand(_ => { if (SelPraxis != null) PraxisBearbeiten(SelPraxis); });
            ArztNeuCommand = new RelayCommand(_ => { if (SelPraxis != null) ArztBearbeiten(null); });
            ArztBearbeitenCommand = new RelayCommand(_ => { if (SelArzt != null) ArztBearbeiten(SelArzt); });
            // Id 0 is passed for a new user.
            BenutzerNeuCommand = new RelayCommand(_ => BenutzerBearbeiten(0));
            BenutzerBearbeitenCommand = new RelayCommand(_ => { if (SelBenutzer != null) BenutzerBearbeiten(SelBenutzer.Id); });
            KonnektorEinrichtenCommand = new RelayCommand(KonnektorEinrichtenExecute);
            CtApiEinrichtenCommand = new RelayCommand(CtApiEinrichtenExecute);
            TastenbelegungCommand = new RelayCommand(TastenbelegungExecute);
            SicherungsordnerCommand = new RelayCommand(SicherungsordnerExecute);

            // PraxenLaden sets SelPraxis, and the SelPraxis setter already loads that practice's
            // doctors.
            PraxenLaden();
            BenutzerLaden();
        }

        public GlobalSettings GlobalSettings { get; }
        public LocalSettings LocalSettings { get; }
        public BackupSettings BackupSettings { get; }
        public CardReaderSettings CardReaderSettings { get; }

        public List<string> GdtZeichensätze { get; } = new() { "Windows-1252", "ibm850" };

        public List<Praxis> Praxen { get; private set; }
        public List<Arzt> Ärzte { get; private set; }
        public List<Benutzer> BenutzerListe { get; private set; }

        public Praxis SelPraxis
        {
            get => selPraxis;
            set
            {
                // This compares references, so assigning the same object does not reload the
                // doctors.
                if (selPraxis == value) return;
                selPraxis = value;
                OnPropertyChanged();
                ÄrzteLaden();
            }
        }

        /// <summary>
        /// These are plain properties with no change notification; the view sets them and the
        /// commands read them.
        /// </summary>
        public Arzt SelArzt { get; set; }
        public Benutzer SelBenutzer { get; set; }

        public RelayCommand PraxisNeuCommand { get; }
        public RelayCommand PraxisBearbeitenCommand { get; }
        public RelayCommand ArztNeuCommand { get; }
        public RelayCommand ArztBearbeitenCommand { get; }
        public RelayCommand BenutzerNeuCommand { get; }
        public RelayCommand BenutzerBearbeitenCommand { get; }
        public RelayCommand KonnektorEinrichtenCommand { get; }
        public RelayCommand CtApiEinrichtenCommand { get; }
        public RelayCommand TastenbelegungCommand { get; }
        public RelayCommand SicherungsordnerCommand { get; }

        /// <summary>
        /// The card reader of this computer: none, the Konnektor ("TI") or a CT-API reader.
        /// </summary>
        public bool KartenleserKeiner
        {
            get => string.IsNullOrEmpty(CardReaderSettings.Modus);
            // The three flags act as a radio group. Setting one to false is ignored, and setting
            // one to true writes Modus and notifies all three, so the other two clear.
            set { if (value) KartenleserModusSetzen(string.Empty); }
        }

        public bool KartenleserKonnektor
        {
            get => CardReaderSettings.Modus == "TI";
            set { if (value) KartenleserModusSetzen("TI"); }
        }

        public bool KartenleserCtApi
        {
            get => CardReaderSettings.Modus == "CTAPI";
            set { if (value) KartenleserModusSetzen("CTAPI"); }
        }

        /// <summary>
        /// Notifying all three flags keeps bound radio buttons correct when the mode is changed
        /// from code as well, for example after the CT-API dialog.
        /// </summary>
        private void KartenleserModusSetzen(string modus)
        {
            CardReaderSettings.Modus = modus;
            OnPropertyChanged(nameof(KartenleserKeiner));
            OnPropertyChanged(nameof(KartenleserKonnektor));
            OnPropertyChanged(nameof(KartenleserCtApi));
        }

        private void PraxenLaden()
        {
            // Practices are deactivated rather than removed (see PraxisBearbeiten), so inactive
            // ones are filtered out here.
            Praxen = Db.GetAll<Praxis>().Where(p => p.Aktiv).ToList();
            OnPropertyChanged(nameof(Praxen));
            // Reselects by id the practice that was selected before the reload, otherwise the
            // first one; with no active practice SelPraxis becomes null. For example, after
            // editing practice 3, selPraxis holds the saved object with Id 3, so the freshly read
            // object with Id 3 is selected.
            SelPraxis = Praxen.FirstOrDefault(p => p.Id == selPraxis?.Id) ?? Praxen.FirstOrDefault();
            // Needed when SelPraxis did not change, for example when it stays null because no
            // practice is active. Otherwise the setter has already loaded the doctors.
            ÄrzteLaden();
        }

        private void ÄrzteLaden()
        {
            // With no selected practice the id comparison never matches, so the list is empty.
            Ärzte = Db.GetAll<Arzt>().Where(a => a.Aktiv && a.PraxisId == SelPraxis?.Id).ToList();
            OnPropertyChanged(nameof(Ärzte));
        }

        private void BenutzerLaden()
        {
            BenutzerListe = Db.GetAll<Benutzer>().Where(b => b.Aktiv).ToList();
            OnPropertyChanged(nameof(BenutzerListe));
        }

        /// <summary>
        /// A LANR only has to be unique within a practice. For example, if an active doctor of
        /// practice 2 has LANR X, the answer for (2, X) is false and for (5, X) is true.
        /// </summary>
        public bool ArztBearbeitenLanrOk(int praxisId, string lanr)
        {
            return !Db.GetAll<Arzt>().Any(a => a.Aktiv && a.PraxisId == praxisId && a.Lanr == lanr);
        }

        public bool ArztBearbeitenKürzelOk(string kürzel)
        {
            // A Kürzel has to be unique across the active doctors of all practices.
            return !Db.GetAll<Arzt>().Any(a => a.Aktiv && a.Kürzel == kürzel);
        }

        /// <summary>
        /// The dialog edits a copy read from the database. A deleted practice is deactivated
        /// together with its doctors, since cases and billing runs still refer to them.
        /// </summary>
        private void PraxisBearbeiten(Praxis praxis)
        {
            // For an existing practice the dialog reads its own copy by id, so cancelling leaves
            // the listed object untouched. The view model is disposed when the method ends.
            using var vm = praxis == null ? new PraxisBearbeitenViewModel() : new PraxisBearbeitenViewModel(praxis.Id);
            // Delete is offered only for an existing practice and only while another active
            // practice remains. With a single active practice, Count is 1 and deletion is not
            // offered.
            vm.LöschenMöglich = praxis != null && Praxen.Count > 1;
            vm.View = ViewService.CreateView(View, PraxisBearbeitenViewModel.ViewName);
            var ok = vm.View.ShowDialog() == true;
            // Löschen is checked before the dialog result. Praxis is non-null here because
            // deletion is offered only for an existing practice.
            if (vm.Löschen)
            {
                // The practice and its doctors are deactivated in one transaction, committed at
                // the end.
                using var tx = Db.CreateTransaction();
                // The practice is read again rather than taken from the dialog, so edits made in
                // the dialog are not saved along with the deletion.
                var gelöscht = Db.Get<Praxis>(praxis.Id);
                gelöscht.Aktiv = false;
                Db.SaveObject(gelöscht, tx);
                // The doctors are read within the same transaction as the practice update.
                foreach (var arzt in Db.GetAll<Arzt>(tx: tx).Where(a => a.PraxisId == praxis.Id && a.Aktiv))
                {
                    arzt.Aktiv = false;
                    Db.SaveObject(arzt, tx);
                }
                tx.Commit();
            }
            else if (ok)
            {
                Db.SaveObject(vm.Praxis);
                // Remembered so that PraxenLaden reselects this practice by id.
                selPraxis = vm.Praxis;
            }
            // Runs on every outcome, including cancel.
            PraxenLaden();
        }

        /// <summary>
        /// A new doctor belongs to the selected practice; the licence limits the number of active
        /// doctors (App.MaxAbrechner).
        /// </summary>
        private void ArztBearbeiten(Arzt arzt)
        {
            // The limit applies only when adding a doctor and counts active doctors across all
            // practices. For example, with MaxAbrechner 3 and three active doctors, the message is
            // shown and no dialog opens.
            if (arzt == null && Db.GetAll<Arzt>().Count(a => a.Aktiv) >= App.MaxAbrechner)
            {
                MessageBox($"Ihre Lizenz erlaubt höchstens {App.MaxAbrechner} Abrechner.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // This instance is passed as the callback for the LANR and Kürzel checks. An existing
            // doctor is read again so that a cancelled edit does not touch the listed object.
            using var vm = arzt == null ? new ArztBearbeitenViewModel(this) : new ArztBearbeitenViewModel(Db.Get<Arzt>(arzt.Id), this);
            // SelPraxis is non-null here because ArztNeuCommand checks it first.
            if (arzt == null) vm.Arzt.PraxisId = SelPraxis.Id;
            // At least one active doctor must remain across all practices.
            vm.LöschenMöglich = arzt != null && Db.GetAll<Arzt>().Count(a => a.Aktiv) > 1;
            vm.View = ViewService.CreateView(View, ArztBearbeitenViewModel.ViewName);
            var ok = vm.View.ShowDialog() == true;
            if (vm.Löschen)
            {
                // Arzt is non-null here because deletion is offered only for an existing doctor.
                var gelöscht = Db.Get<Arzt>(arzt.Id);
                gelöscht.Aktiv = false;
                Db.SaveObject(gelöscht);
            }
            else if (ok)
            {
                Db.SaveObject(vm.Arzt);
            }
            // The doctor list is reloaded on every outcome, including cancel.
            ÄrzteLaden();
        }

        private void BenutzerBearbeiten(int benutzerId)
        {
            using var vm = new BenutzerBearbeitenViewModel(benutzerId);
            vm.View = ViewService.CreateView(View, BenutzerBearbeitenViewModel.ViewName);
            // Nothing is saved here; the user list is only reloaded when the dialog returns OK.
            if (vm.View.ShowDialog() == true)
                BenutzerLaden();
        }

        private void KonnektorEinrichtenExecute(object obj)
        {
            // The Konnektor dialog receives only its file path, and its result is not evaluated
            // here.
            using var vm = new KonnektorKonfigViewModel(Path.Combine(konfigDir, KonnektorKonfiguration.GetDefaultFileName()));
            vm.View = ViewService.CreateView(View, KonnektorKonfigViewModel.ViewName);
            vm.View.ShowDialog();
        }

        private void CtApiEinrichtenExecute(object obj)
        {
            // The CT-API dialog receives this same CardReaderSettings object and may change its
            // Modus. After OK the flags are raised again so the radio buttons reflect the change.
            // The file is written only on this dialog's OK.
            using var vm = new CtApiKonfigViewModel(CardReaderSettings, Path.Combine(konfigDir, "ctapi.xml"));
            vm.View = ViewService.CreateView(View, CtApiKonfigViewModel.ViewName);
            if (vm.View.ShowDialog() == true)
                KartenleserModusSetzen(CardReaderSettings.Modus);
        }

        private void TastenbelegungExecute(object obj)
        {
            using var vm = new KeyBindingViewModel();
            vm.View = ViewService.CreateView(View, KeyBindingViewModel.ViewName);
            vm.View.ShowDialog();
        }

        private void SicherungsordnerExecute(object obj)
        {
            // The backup target changes only when a folder is confirmed, and it is written to disk
            // on OK.
            if (ServiceLocator.Get<IFolderBrowserDialog>().BrowseForFolder(View, out var ordner))
                BackupSettings.DefaultBackupTarget = ordner;
        }

        /// <summary>
        /// Saves the settings files and has the program's shared settings read them again.
        /// </summary>
        protected override void OkCommandExecute(object o)
        {
            // The files are written before the shared instances reload, so those instances read
            // the new values. If a shared instance is not registered, its reload is skipped.
            GlobalSettings.Save();
            LocalSettings.Save();
            BackupSettings.Save();
            CardReaderSettings.Save();
            ServiceLocator.Get<GlobalSettings>()?.Load();
            ServiceLocator.Get<LocalSettings>()?.Load();
            base.OkCommandExecute(o);
        }
    }
}
