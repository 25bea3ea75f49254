/*
 * Backs one patient tab. It reads the patient record synchronously, then a PatientenDatenLoader
 * delivers payers, long-term diagnoses, to-dos and the treatment history through events, and those
 * events fill the bound collections. The treatment history Behandungsverlauf mixes billing forms
 * (ScheinViewModel) and enrolments (EinschreibungViewModel) in newest-first order, and inserts,
 * searches and counts here depend on that order. Command handlers open modal dialogs, save through
 * Db and patch the collections in place instead of reloading. Changes are announced through the
 * shared PatientUpdateWatcher; a change notice that arrives while a blocking command runs only
 * sets a flag, and that command calls CheckIfBehandungsverlaufRefreshRequested when its dialog
 * closes, which reloads then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using solbetix.Model;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    public class PatientTabViewModel : DbViewModel, ITabbedContent, IPatientKontext, Regelwerk.IRegelwerksKontext, INotifyArztWechsel, ToDoViewModel.ITodoDeleteNotification
    {
        /// <summary>
        /// Looked up once for the type from the application's resources, so Application.Current and
        /// the "UserOutlineIcon" key must exist before the first tab is created; every tab shares
        /// the same image.
        /// </summary>
        private static readonly System.Windows.Media.ImageSource PatHeaderIcon = (System.Windows.Media.ImageSource)System.Windows.Application.Current.Resources["UserOutlineIcon"];

        /// <summary>
        /// Set by SetTabbedContentHost after construction; CreateView, CloseExecute and
        /// NotifyTeilnahmeerklärungGedruckt dereference it, so no dialog can be opened before then.
        /// </summary>
        private ITabbedContentHost host;
        private readonly int patientId;
        /// <summary>
        /// True while the timer in LoaderOnBehandlungsverlaufGeladen is still adding chunks;
        /// BehandungsverlaufRefreshExecute refuses to reload during that time.
        /// </summary>
        private bool isPopulatingList;
        private bool isLoadingData;
        /// <summary>
        /// Set by NotifyRefreshOnNextActivation and consumed by NotifyTabActivated, which then
        /// reloads even if the last load is less than ten minutes old.
        /// </summary>
        private bool refreshOnNextTabActivation;
        private ArztNotiz arztNotiz;
        /// <summary>
        /// Set to null by Disposing; the chunk timer checks for null so it stops filling the list
        /// of a closed tab.
        /// </summary>
        private PatientenDatenLoader loader;
        /// <summary>
        /// Shared watcher fetched from ServiceLocator; RaisePatientChanged publishes every change
        /// made in this tab through it.
        /// </summary>
        private readonly Util.PatientUpdateWatcher updateWatcher;
        /// <summary>
        /// Start time of the last PatientenDatenLaden; NotifyTabActivated reloads when it is more
        /// than ten minutes ago.
        /// </summary>
        private DateTime lastLoadTime;
        /// <summary>
        /// Deferred reload request: set by NotifyPatientWasChanged while a blocking command runs,
        /// consumed by CheckIfBehandungsverlaufRefreshRequested at the end of that command.
        /// </summary>
        private bool behandungsverlaufRefreshRequested;
        /// <summary>
        /// Commands that open dialogs or write data; while any of them reports IsExecuting, change
        /// notices are deferred so the collections are not rebuilt underneath an open dialog.
        /// </summary>
        private readonly List<RelayCommand> blockingCommandList;
        /// <summary>
        /// Date of the last diagnosis or service recorded in this tab; NeueDiagnoseExecute uses it
        /// as the default date when no open form supplies one.
        /// </summary>
        private IntDate letztesErfassDatum;
        /// <summary>
        /// Backing field of Patient; ScheinDruckenExecute, LoaderOnKostenträgerGeladen and
        /// SetTabbedContentHost read it directly, and SetTabbedContentHost closes the tab when it
        /// is still null.
        /// </summary>
        private Patient patient;
        private ObservableCollection<KostenträgerViewModel> kostenträgerListe;
        private bool behandungsverlaufIstLeer;
        private bool patientHatEinschreibung;

        /// <summary>
        /// Creates the commands, collections and loader, then starts the first load. Because host
        /// is still null here, a patient that can't be read is closed only later, in
        /// SetTabbedContentHost.
        /// </summary>
        public PatientTabViewModel(IAbrechnungsKontext kontext, int patId)
        {
            AbrechnungsKontext = kontext;
            patientId = patId;
            updateWatcher = ServiceLocator.Get<Util.PatientUpdateWatcher>(false);

            KostenträgerBearbeitenCommand = new RelayCommand(KostenträgerBearbeitenExecute);
            VersNrKopierenCommand = new RelayCommand(VersNrKopierenExecute);
            CloseCommand = new RelayCommand(CloseExecute);
            ArztnotizBearbeitenCommand = new RelayCommand(ArztnotizBearbeitenExecute);
            ArztnotizErgänzenCommand = new RelayCommand(ArztnotizErgänzenExecute);
            PatientReaktivierenCommand = new RelayCommand(PatientReaktivierenExecute);
            NeueDauerdiagnoseCommand = new RelayCommand(NeueDauerdiagnoseExecute);
            NeueDiagnoseCommand = new RelayCommand(NeueDiagnoseExecute);
            BehandungsverlaufRefreshCommand = new RelayCommand(BehandungsverlaufRefreshExecute);
            VertragsangabenBearbeitenCommand = new RelayCommand(VertragsangabenBearbeitenExecute);
            PatientBearbeitenCommand = new RelayCommand(PatientBearbeitenExcute);
            NeueLeistungCommand = new RelayCommand(NeueLeistungExecute);
            ScheinLöschenCommand = new RelayCommand(ScheinLöschenExecute);
            ScheinBearbeitenCommand = new RelayCommand(ScheinBearbeitenExecute);
            ScheinDruckenCommand = new RelayCommand(ScheinDruckenExecute);
            TeilnahmeErklärungDruckenCommand = new RelayCommand(TeilnahmeErklärungDruckenExecute);
            NeueEinschreibungCommand = new RelayCommand(NeueEinschreibungExecute);
            EinschreibungBearbeitenCommand = new RelayCommand(EinschreibungBearbeitenExecute);
            EinschreibungLöschenCommand = new RelayCommand(EinschreibungLöschenExecute);
            NeuerKostenträgerCommand = new RelayCommand(NeuerKostenträgerExecute);
            DauerdiagnoseBearbeitenCommand = new RelayCommand(DauerdiagnoseBearbeitenExecute);
            DauerdiagnoseLöschenCommand = new RelayCommand(DauerdiagnoseLöschenExecute);
            NeuesToDoCommand = new RelayCommand(NeuesToDoExecute);

            // Holds every command except copying the insurance number, closing, reactivating and
            // the refresh itself. A change notice that arrives during one of those four is handled
            // at once.
            blockingCommandList = new List<RelayCommand>
            {
                KostenträgerBearbeitenCommand, ArztnotizBearbeitenCommand, ArztnotizErgänzenCommand, NeueDauerdiagnoseCommand,
                NeueDiagnoseCommand, VertragsangabenBearbeitenCommand, PatientBearbeitenCommand, NeueLeistungCommand,
                ScheinLöschenCommand, ScheinBearbeitenCommand, ScheinDruckenCommand, TeilnahmeErklärungDruckenCommand,
                NeueEinschreibungCommand, EinschreibungBearbeitenCommand, EinschreibungLöschenCommand, NeuerKostenträgerCommand,
                DauerdiagnoseBearbeitenCommand, DauerdiagnoseLöschenCommand, NeuesToDoCommand
            };

            Behandungsverlauf = new ObservableCollection<IBehandungsverlaufEintrag>();
            // Kept in sync on every add, remove, replace and clear, including each chunk the
            // loader timer adds.
            Behandungsverlauf.CollectionChanged += (s, e) => BehandungsverlaufIstLeer = Behandungsverlauf.Count == 0;
            Dauerdiagnosen = new ObservableCollection<Dauerdiagnose>();
            // "Dauerdiagnosen übernehmen" on the Scheine follows the list.
            Dauerdiagnosen.CollectionChanged += (s, e) =>
            {
                foreach (var scheinVm in Behandungsverlauf.OfType<ScheinViewModel>())
                    scheinVm.PatientHatDauerdiagnosen = Dauerdiagnosen.Any();
            };
            KostenträgerListe = new ObservableCollection<KostenträgerViewModel>();
            ToDoViewModels = new ObservableCollection<ToDoViewModel>();
            Ruhezeit = new RuhezeitViewModel();

            // IsLoadingData is cleared by the LoadingFinished event, not by PatientenDatenLaden,
            // so it stays true for the whole asynchronous load.
            loader = new PatientenDatenLoader(Db, patId);
            loader.BehandlungsverlaufGeladen += LoaderOnBehandlungsverlaufGeladen;
            loader.KostenträgerGeladen += LoaderOnKostenträgerGeladen;
            loader.DauerdiagnosenGeladen += LoaderOnDauerdiagnosenGeladen;
            loader.ToDosGeladen += LoaderOnToDosGeladen;
            loader.LoadingFinished += (_, _) => IsLoadingData = false;
            loader.LoadingError += LoaderOnLoadingError;

            // Runs last, so all handlers and collections exist before the loader can report back.
            PatientenDatenLaden();
        }

        /// <summary>
        /// Returns the tab itself, so whoever receives this rule context queries the history search
        /// methods at the end of this class.
        /// </summary>
        public Regelwerk.IRegelwerksKontext RegelwerksKontext => this;

        public IAbrechnungsKontext AbrechnungsKontext { get; }

        private void VersNrKopierenExecute(object obj)
        {
            // obj must be the KostenträgerViewModel of the clicked row; the cast throws for
            // anything else.
            System.Windows.Clipboard.SetText(((KostenträgerViewModel)obj).Kostenträger.VersNummer);
        }

        private void NeuesToDoExecute(object obj)
        {
            using (var vm = new TodoErstellenViewModel(Patient.Id, AbrechnungsKontext.AktuellerArzt.Id))
            {
                vm.View = CreateView("TodoErstellenWindow");
                if (!vm.View.ShowDialog().GetValueOrDefault()) return;

                // A new Kategorie 1 to-do dated the same as an existing Kategorie 1 to-do is
                // discarded without message: nothing is saved and the dialog input is lost.
                if (ToDoViewModels.Any(td => td.ToDo.Kategorie == 1 && td.ToDo.Datum == vm.ToDo.Datum)) return;

                Db.SaveObject(vm.ToDo, null);
                ToDoViewModels.Add(new ToDoViewModel(vm.ToDo, Db, this));
            }
        }

        /// <summary>
        /// Replaces the whole list on every load.
        /// </summary>
        private void LoaderOnToDosGeladen(List<ToDo> todos)
        {
            ToDoViewModels.Clear();
            foreach (var todo in todos)
            {
                ToDoViewModels.Add(new ToDoViewModel(todo, Db, this));
            }
        }

        /// <summary>
        /// Adds a dated paragraph to the doctor's note. A note that is still the shared
        /// ArztNotiz.Empty instance is first replaced by a new object for this patient, so the
        /// shared instance is never written to.
        /// </summary>
        private void ArztnotizErgänzenExecute(object obj)
        {
            using (var notizVm = new NeueNotizViewModel())
            {
                notizVm.View = CreateView("NeueNotizWindow");
                if (!notizVm.View.ShowDialog().GetValueOrDefault()) return;

                if (ReferenceEquals(ArztNotiz, ArztNotiz.Empty))
                {
                    ArztNotiz = new ArztNotiz();
                    ArztNotiz.PatientId = Patient.Id;
                }

                // An empty note simply becomes the date, a colon, a line break and the text.
                if (string.IsNullOrWhiteSpace(ArztNotiz.Inhalt))
                {
                    ArztNotiz.Inhalt = notizVm.Datum.ToString() + ": " + Environment.NewLine + notizVm.NotizInhalt;
                }
                else
                {
                    // The note is read as newest-first blocks, each starting with a line whose
                    // first word is a date followed by a colon. The sentinel line dated 31.12.1900
                    // gives the search below a header no later than the new date, so the new block
                    // lands at the end when all existing blocks are newer.
                    var zeilen = ArztNotiz.Inhalt.Split(Environment.NewLine, StringSplitOptions.None).ToList();
                    zeilen.Add("31.12.1900: ---");
                    int einfügeIndex = 0;
                    for (int i = 0; i < zeilen.Count; i++)
                    {
                        // The added space makes IndexOf find a space even in a one-word line, so
                        // Substring never gets -1. Lines under eight characters including that
                        // space are too short for a date header and are skipped, which also skips
                        // blank lines.
                        string zeile = zeilen[i].Trim() + " ";
                        if (zeile.Length < 8) continue;

                        int leerzeichen = zeile.IndexOf(' ');
                        // Example: blocks dated in March and January, new note dated February. The
                        // March header is later, the text lines don't parse as dates, the January
                        // header is not later, so einfügeIndex points at it and the February block
                        // goes between the two.
                        if (IntDate.TryParse(zeile.Substring(0, leerzeichen).TrimEnd(':'), out IntDate zeilenDatum) && zeilenDatum <= notizVm.Datum)
                        {
                            einfügeIndex = i;
                            break;
                        }
                    }

                    // Both inserts use the same index, so the date line, inserted second, ends up
                    // above the text.
                    zeilen.Insert(einfügeIndex, notizVm.NotizInhalt);
                    zeilen.Insert(einfügeIndex, notizVm.Datum.ToString() + ":");
                    // Every insert happens at or before the sentinel's index, so the sentinel is
                    // still the last line and removing it restores the note's own lines.
                    zeilen.RemoveAt(zeilen.Count - 1);
                    ArztNotiz.Inhalt = string.Join(Environment.NewLine, zeilen);
                }

                Db.SaveObject(ArztNotiz, null);
                RaisePatientChanged();
            }
        }

        /// <summary>
        /// Runs without IstErlaubt, since that check itself rejects blocked patients.
        /// </summary>
        private void PatientReaktivierenExecute(object obj)
        {
            Patient.Gesperrt = false;
            Db.SaveObject(Patient, null);
            RaisePatientChanged();
        }

        /// <summary>
        /// Returns true whenever the key is bound to any action of the patient group, even if the
        /// action is none of the three below or its command can't execute, so the caller treats the
        /// key as handled.
        /// </summary>
        public bool HandleKeyPress(Key key, ModifierKeys keyboardModifiers)
        {
            if (!ServiceLocator.Get<KeyBindings.KeyBindingManager>(false).IsKeyBoundToAction(KeyBindings.AppAction.GroupPatient, key, keyboardModifiers, out KeyBindings.KeyAction action))
            {
                return false;
            }

            switch (action.Id)
            {
                case "neuediagnose":
                    if (NeueDiagnoseCommand.CanExecute(null)) NeueDiagnoseCommand.Execute(null);
                    break;
                case "neuedauerdiagnose":
                    if (NeueDauerdiagnoseCommand.CanExecute(null)) NeueDauerdiagnoseCommand.Execute(null);
                    break;
                case "neueleistung":
                    if (NeueLeistungCommand.CanExecute(null)) NeueLeistungCommand.Execute(null);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Forms with a positive AbrechnungId are left untouched without a message. Only a change
        /// of payer is written here: the form gets the import date for the new payer's quarter, the
        /// new payer id and the chosen contract type, is saved, and its row is rebuilt.
        /// </summary>
        private void ScheinBearbeitenExecute(object obj)
        {
            if (!IstErlaubt()) return;
            if (obj is not ScheinViewModel scheinVm) return;
            if (scheinVm.Schein.AbrechnungId > 0) return;

            using (var vm = new ScheinBearbeitenViewModel(scheinVm.Schein.Id, KostenträgerListe))
            {
                vm.View = CreateView("ScheinBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    if (vm.SelKostenträger.Kostenträger.Id != scheinVm.Kostenträger.Id)
                    {
                        // Without an import run of the new payer for the form's quarter, the
                        // form's Einlesedatum becomes IntDate.Null.
                        var einlesevorgang = Einlesevorgang.SucheFürQuartal(Db, vm.SelKostenträger.Kostenträger.Id, scheinVm.SortDatum).FirstOrDefault();
                        scheinVm.Schein.Einlesedatum = einlesevorgang?.Datum ?? IntDate.Null;
                        scheinVm.Schein.KostenträgerId = vm.SelKostenträger.Kostenträger.Id;
                        scheinVm.Schein.VertragsTyp = vm.SelVertrag.Kürzel;
                        Db.SaveObject(scheinVm.Schein, null);

                        // The payer object is passed at construction, so a new row view model is
                        // built from the same services, diagnoses and form. It replaces the old
                        // one at the same index, which keeps the list order and the two flags
                        // copied below.
                        var neuesScheinVm = new ScheinViewModel(this, scheinVm.Schein,
                            scheinVm.Zeilen.SelectMany(z => z.Leistungen).ToList(),
                            scheinVm.Zeilen.SelectMany(z => z.Diagnosen).ToList(),
                            KostenträgerListe.First(k => k.Kostenträger.Id == vm.SelKostenträger.Kostenträger.Id).Kostenträger);
                        neuesScheinVm.AndererArzt = scheinVm.AndererArzt;
                        neuesScheinVm.PatientHatDauerdiagnosen = scheinVm.PatientHatDauerdiagnosen;
                        int index = Behandungsverlauf.IndexOf(scheinVm);
                        Behandungsverlauf[index] = neuesScheinVm;
                    }
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        /// <summary>
        /// Called by dialog commands after their dialog closes. It runs a reload deferred by
        /// NotifyPatientWasChanged, and it clears the flag before executing so the request is
        /// consumed exactly once.
        /// </summary>
        private void CheckIfBehandungsverlaufRefreshRequested()
        {
            if (!behandungsverlaufRefreshRequested) return;
            behandungsverlaufRefreshRequested = false;
            BehandungsverlaufRefreshCommand.Execute(null);
        }

        private void DauerdiagnoseLöschenExecute(object obj)
        {
            if (!IstErlaubt()) return;

            var dauerdiagnose = (Dauerdiagnose)obj;
            // Cancelling keeps the diagnosis. After deletion, the list's CollectionChanged handler
            // updates PatientHatDauerdiagnosen on every form.
            if (MessageBox($"Möchten Sie die Dauerdiagnose {dauerdiagnose.AsText} vom {dauerdiagnose.Datum} wirklich löschen?", "Fehler", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            Db.Delete(dauerdiagnose);
            Dauerdiagnosen.Remove(dauerdiagnose);
            CheckIfBehandungsverlaufRefreshRequested();
        }

        /// <summary>
        /// For a code flagged as invalid, the ICD mapping dialog comes first if the mapping service
        /// knows successor codes. When that dialog is confirmed, the saved record is read back and
        /// its fields are copied into the instance already in the list, and the method returns
        /// without the edit dialog.
        /// </summary>
        private void DauerdiagnoseBearbeitenExecute(object obj)
        {
            if (!IstErlaubt()) return;

            var dauerdiagnose = (Dauerdiagnose)obj;
            if (dauerdiagnose.CodeIstUngültig)
            {
                // Both services are fetched for today's date, so the mapping and the catalogue
                // valid today are used.
                var neueCodes = ServiceLocator.GetTimedService<Service.IcdÜberleitungsService>(DateTime.Today).GetNeueIcdCodes(dauerdiagnose.Code);
                if (neueCodes != null && neueCodes.Any())
                {
                    var icdKatalog = ServiceLocator.GetTimedService<Service.IcdStammdatei>(DateTime.Today);
                    var info = new IcdÜberleitungViewModel.IcdÜberleitungsInfo
                    {
                        AlteDiagnose = dauerdiagnose,
                        NeueDiagnosen = neueCodes.Select(x => icdKatalog.GetDiagnose(x)).ToList()
                    };
                    var infos = new List<IcdÜberleitungViewModel.IcdÜberleitungsInfo> { info };
                    using (var überleitungVm = new IcdÜberleitungViewModel(infos))
                    {
                        überleitungVm.View = ViewService.CreateView(View, "IcdÜberleitungWindow");
                        if (überleitungVm.View.ShowDialog().GetValueOrDefault())
                        {
                            var gespeichert = Db.Get<Dauerdiagnose>(dauerdiagnose.Id);
                            dauerdiagnose.Code = gespeichert.Code;
                            dauerdiagnose.Bezeichnung = gespeichert.Bezeichnung;
                            dauerdiagnose.Lokalisation = gespeichert.Lokalisation;
                            dauerdiagnose.Qualifizierung = gespeichert.Qualifizierung;
                            dauerdiagnose.Datum = gespeichert.Datum;
                            dauerdiagnose.CodeIstUngültig = false;
                            // AsText is computed from the fields and shows the new code only after this.
                            dauerdiagnose.TriggerAllPropertiesChanged();
                            return;
                        }
                    }
                }
            }

            // Reached when the code is valid, no successor codes exist, or the mapping dialog was
            // cancelled. For an invalid code the dialog's copy is flagged and dated today so the
            // user re-enters it.
            using (var vm = new DauerdiagnoseBearbeitenViewModel(dauerdiagnose.Id))
            {
                if (dauerdiagnose.CodeIstUngültig)
                {
                    vm.Dauerdiagnose.CodeIstUngültig = true;
                    vm.Dauerdiagnose.Datum = IntDate.Today;
                }

                vm.View = CreateView("DauerdiagnoseBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    // The dialog's object replaces the old one at the same position; the Replace
                    // event reaches the CollectionChanged handler like any other change.
                    int index = Dauerdiagnosen.IndexOf(dauerdiagnose);
                    Dauerdiagnosen[index] = vm.Dauerdiagnose;
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        /// <summary>
        /// The dialog's Patient object becomes this tab's Patient. HeaderText is raised by hand
        /// because the Patient setter only notifies "Patient".
        /// </summary>
        private void PatientBearbeitenExcute(object obj)
        {
            using (var vm = new PatientBearbeitenViewModel(Patient.Id))
            {
                vm.View = CreateView("PatientBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    Patient = vm.Patient;
                    vm.Patient = null;
                    RaisePatientChanged();
                    OnPropertyChanged("HeaderText");
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        /// <summary>
        /// Requires permission and an enrolment. The default date comes from the selected item of a
        /// selected open form, else from letztesErfassDatum, else today. The dialog reopens for as
        /// long as the user asks for one more; each confirmed pass finds or creates the form
        /// through ScheinBereitstellen and saves according to the chosen tab.
        /// </summary>
        private void NeueDiagnoseExecute(object obj)
        {
            if (!IstErlaubt()) return;

            if (!PatientHatEinschreibung)
            {
                MessageBox("Es muss zuerst eine Einschreibung hinterlegt werden bevor Sie Diagnosen erfassen können.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var datum = IntDate.Null;
            var selectedSchein = Behandungsverlauf.OfType<ScheinViewModel>().FirstOrDefault(i => i.IsSelected);
            if (selectedSchein is not null && (selectedSchein.ScheinIstOffenUndAktuell || selectedSchein.ScheinIstOffenUndAlt) && selectedSchein.SelectedItem != null)
            {
                datum = selectedSchein.SelectedItem switch
                {
                    Diagnose diagnose => diagnose.Datum,
                    Leistung leistung => leistung.Datum,
                    _ => datum
                };
            }
            if (datum.IsNull) datum = letztesErfassDatum;
            if (datum.IsNull) datum = IntDate.Today;

            // The active payer is moved to the front so the dialog lists it first; this is a copy,
            // and KostenträgerListe keeps its own order.
            var kostenträger = KostenträgerListe.Select(item => item.Kostenträger).ToList();
            var aktiverKostenträger = KostenträgerListe.FirstOrDefault(kt => kt.AktiverKostenträger);
            if (aktiverKostenträger != null)
            {
                kostenträger.Remove(aktiverKostenträger.Kostenträger);
                kostenträger.Insert(0, aktiverKostenträger.Kostenträger);
            }

            // Example for today 10.05.2024: maxAge is 10.05.2022, the current quarter starts
            // 01.04.2024, three months earlier is 01.01.2024, and that quarter's end 31.03.2024 is
            // minAge. Forms from the last 24 months up to the end of the previous quarter supply
            // the templates.
            var maxAge = IntDate.Today.PlusMonths(-24);
            var minAge = IntDate.Today.QuartalStart.PlusMonths(-3).QuartalEnde;
            // One diagnosis per code is kept, the first one met when walking the forms
            // newest-first; the result is then sorted by date descending.
            var vorquartalDiagnosen = Behandungsverlauf.OfType<ScheinViewModel>()
                .Where(x => x.SortDatum >= maxAge && x.SortDatum <= minAge)
                .SelectMany(s => s.Zeilen)
                .SelectMany(z => z.Diagnosen)
                .GroupBy(d => d.Code, (_, d) => d.FirstOrDefault())
                .OrderByDescending(d => d.Datum)
                .ToList();

            bool nochEineErfassen;
            do
            {
                // Long-term diagnoses whose code is flagged invalid are not offered as templates.
                using (var vm = new DiagnoseBearbeitenViewModel(Patient.Id, Patient.Geburtsdatum, Kbv.GeschlechtConverter.FromString(Patient.Geschlecht),
                           AbrechnungsKontext.AktuellerArzt.Id, AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id, kostenträger,
                           aktiverKostenträger?.Kostenträger, Dauerdiagnosen.Where(dd => !dd.CodeIstUngültig), vorquartalDiagnosen, datum))
                {
                    vm.View = CreateView("DiagnoseBearbeitenWindow");
                    if (vm.View.ShowDialog().GetValueOrDefault())
                    {
                        nochEineErfassen = vm.NochEineErfassen;
                        // Null means the user declined a warning or the payer has no contract
                        // type; break then leaves the do loop and this pass's input is not saved.
                        var scheinVm = ScheinBereitstellen(vm.SelKostenträger.Kostenträger, vm.Diagnose.Datum, AbrechnungsKontext.AktuellerArzt.Id, null);
                        if (scheinVm is null) break;

                        switch (vm.SelectedTabIndex)
                        {
                            // Tab 0 records a single diagnosis. The form's row gets a clone, so
                            // the saved object and the displayed one are separate instances.
                            case 0:
                                vm.Diagnose.ScheinId = scheinVm.Schein.Id;
                                Db.SaveObject(vm.Diagnose, null);
                                scheinVm.GetZeile(vm.Diagnose.Datum).Diagnosen.Add(vm.Diagnose.Clone());
                                DiagnoseHinzugefügt(vm.Diagnose);
                                break;
                            // Tab 1 copies the selected long-term diagnoses as new diagnoses dated
                            // on the dialog date, all in one transaction. Codes already on that
                            // day's row are skipped, so repeating the action adds no duplicates.
                            case 1:
                                using (var transaction = Db.CreateTransaction())
                                {
                                    var zeile = scheinVm.GetZeile(vm.Diagnose.Datum);
                                    foreach (var item in vm.Dauerdiagnosen.Where(dd => dd.IsSelected))
                                    {
                                        if (zeile.Diagnosen.Any(d => d.Code == item.Dauerdiagnose.Code)) continue;

                                        var dauerdiagnose = item.Dauerdiagnose;
                                        var diagnose = new Diagnose
                                        {
                                            ScheinId = scheinVm.Schein.Id,
                                            PatientId = Patient.Id,
                                            ArztId = AbrechnungsKontext.AktuellerArzt.Id,
                                            BenutzerId = AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id,
                                            Code = dauerdiagnose.Code,
                                            Datum = vm.Diagnose.Datum,
                                            IcdJahr = vm.Diagnose.Datum.Year,
                                            NotationsKennzeichen = item.NotKz ?? string.Empty,
                                            Bezeichnung = dauerdiagnose.Bezeichnung,
                                            Lokalisation = dauerdiagnose.Lokalisation,
                                            Qualifizierung = dauerdiagnose.Qualifizierung
                                        };
                                        Db.SaveObject(diagnose, transaction);
                                        zeile.Diagnosen.Add(diagnose);
                                        DiagnoseHinzugefügt(diagnose);
                                    }
                                    transaction.Commit();
                                }
                                break;
                            // Tab 2 works like tab 1, with the previous-quarter diagnoses as
                            // templates.
                            case 2:
                                using (var transaction = Db.CreateTransaction())
                                {
                                    var zeile = scheinVm.GetZeile(vm.Diagnose.Datum);
                                    foreach (var item in vm.VorquartalDiagnosen.Where(vd => vd.IsSelected))
                                    {
                                        if (zeile.Diagnosen.Any(d => d.Code == item.Diagnose.Code)) continue;

                                        var vorlage = item.Diagnose;
                                        var diagnose = new Diagnose
                                        {
                                            ScheinId = scheinVm.Schein.Id,
                                            PatientId = Patient.Id,
                                            ArztId = AbrechnungsKontext.AktuellerArzt.Id,
                                            BenutzerId = AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id,
                                            Code = vorlage.Code,
                                            Datum = vm.Diagnose.Datum,
                                            IcdJahr = vm.Diagnose.Datum.Year,
                                            NotationsKennzeichen = item.NotKz ?? string.Empty,
                                            Bezeichnung = vorlage.Bezeichnung,
                                            Lokalisation = vorlage.Lokalisation,
                                            Qualifizierung = vorlage.Qualifizierung
                                        };
                                        Db.SaveObject(diagnose, transaction);
                                        zeile.Diagnosen.Add(diagnose);
                                        DiagnoseHinzugefügt(diagnose);
                                    }
                                    transaction.Commit();
                                }
                                break;
                        }

                        // The form's flags for missing services and diagnoses are raised by hand
                        // after its rows change.
                        scheinVm.RaiseHatKeineLeistungenChanged();
                        scheinVm.RaiseHatKeineDiagnosenChanged();
                        RaisePatientChanged();
                    }
                    else
                    {
                        nochEineErfassen = false;
                    }
                    CheckIfBehandungsverlaufRefreshRequested();
                }
            } while (nochEineErfassen);
        }

        /// <summary>
        /// Opens the dialog for a manually entered payer, prefilled with the insurance number of
        /// the list's first entry. The new row always goes to the front of the list, active or not.
        /// </summary>
        private void NeuerKostenträgerExecute(object obj)
        {
            if (!IstErlaubt()) return;

            var ersterKostenträger = KostenträgerListe.FirstOrDefault()?.Kostenträger;
            using (var vm = new ManuellenKostenträgerBearbeitenViewModel(Patient.Id, ersterKostenträger?.VersNummer))
            {
                vm.LöschenErlaubt = false;
                vm.AktivÄndernMöglich = true;
                vm.WirdAktiverKostenträger = true;
                vm.View = CreateView("ManuellenKostenträgerBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    // The row wraps a clone, so later changes to the dialog's object don't reach
                    // the list.
                    var ktVm = new KostenträgerViewModel(vm.Kostenträger.Clone());
                    if (vm.WirdAktiverKostenträger)
                    {
                        Patient.AktKasseId = vm.Kostenträger.Id;
                        Patient.Kostenträger = vm.Kostenträger.KassenName;
                        Patient.VersNummer = vm.Kostenträger.VersNummer;
                        Patient.VertragsTyp = vm.Kostenträger.VertragsTyp;
                        Patient.SaveAktiveKasse(Db);
                        // The new row is marked before the existing rows are reset. It is not in
                        // the list yet, so the reset can't clear it.
                        ktVm.AktiverKostenträger = true;
                        KostenträgerListe.ToList().ForEach(x => x.AktiverKostenträger = false);
                        // Rest periods apply only to the DEQ and DE contract types; the same rule
                        // is repeated wherever the active payer changes.
                        Ruhezeit.VertragHatRuhezeit = Patient.VertragsTyp == SelektivVertrag.DEQ.Kürzel || Patient.VertragsTyp == SelektivVertrag.DE.Kürzel;
                    }
                    KostenträgerListe.Insert(0, ktVm);
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        private void EinschreibungLöschenExecute(object obj)
        {
            if (!IstErlaubt()) return;
            if (obj is not EinschreibungViewModel einschreibungVm) return;

            if (MessageBox($"Soll die Einschreibung vom {einschreibungVm.Einschreibung.Datum} wirklich gelöscht werden?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // PatientHatEinschreibung is recomputed from the remaining rows, so deleting the last
            // enrolment blocks new diagnoses and services.
            Db.Delete(einschreibungVm.Einschreibung);
            Behandungsverlauf.Remove(einschreibungVm);
            PatientHatEinschreibung = Behandungsverlauf.OfType<EinschreibungViewModel>().Any();
            RaisePatientChanged();
            CheckIfBehandungsverlaufRefreshRequested();
        }

        private void EinschreibungBearbeitenExecute(object obj)
        {
            if (!IstErlaubt()) return;
            if (obj is not EinschreibungViewModel einschreibungVm) return;

            using (var vm = new EinschreibungBearbeitenViewModel(this, einschreibungVm.Einschreibung))
            {
                vm.View = CreateView("EinschreibungBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    // The row is removed and a new one is inserted at the position for its
                    // possibly changed date, which keeps the newest-first order.
                    Behandungsverlauf.Remove(einschreibungVm);
                    einschreibungVm = new EinschreibungViewModel(vm.Einschreibung.Clone());
                    int index = GetBehandlungsverlaufDatumIndex(einschreibungVm.SortDatum);
                    Behandungsverlauf.Insert(index, einschreibungVm);
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        public RelayCommand EinschreibungLöschenCommand { get; }

        public RelayCommand EinschreibungBearbeitenCommand { get; }

        /// <summary>
        /// Determines the possible contracts for the active payer from the two payer lists. With
        /// none, the user may continue on the payer's own VertragsTyp; with two, the user chooses
        /// and the choice is saved on the payer. The enrolment dialog then runs against that payer.
        /// </summary>
        private void NeueEinschreibungExecute(object obj)
        {
            if (!IstErlaubt()) return;

            var aktiverKostenträger = KostenträgerListe.FirstOrDefault(kt => kt.AktiverKostenträger);
            if (aktiverKostenträger == null)
            {
                MessageBox("Kein aktiver Kostenträger gefunden", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var verträge = new List<SelektivVertrag>();
            // Both lists are queried by KassenNummer, and each contributes at most one contract.
            var kassenInfo = ServiceLocator.Get<Service.KassenlisteDzvhae>(false).GetKassenInfo(aktiverKostenträger.Kostenträger.KassenNummer);
            if (kassenInfo != null)
            {
                verträge.Add(SelektivVertrag.Get(kassenInfo.VertragsKürzel));
            }
            var kassenInfoIm = ServiceLocator.Get<Service.KassenlisteIntegrativeMedizin>(false).GetKassenInfo(aktiverKostenträger.Kostenträger.KassenNummer);
            if (kassenInfoIm != null)
            {
                verträge.Add(SelektivVertrag.Get(kassenInfoIm.VertragsKürzel));
            }

            if (verträge.Count == 0)
            {
                if (MessageBox($"Der Kostenträger {aktiverKostenträger.Kostenträger.KassenNummer} {aktiverKostenträger.Kostenträger.KassenName} ist aktuell nicht in der Kassenliste hinterlegt, möchten Sie trotzdem fortfahren?", "Warnung", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }
                if (string.IsNullOrEmpty(aktiverKostenträger.Kostenträger.VertragsTyp))
                {
                    MessageBox("Bitte bearbeiten Sie zuerst den Kostenträger und weisen Sie einen gültigen Vertragstyp zu.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                verträge.Add(SelektivVertrag.Get(aktiverKostenträger.Kostenträger.VertragsTyp));
            }

            // The payer's VertragsTyp is overwritten only when there is more than one candidate;
            // with exactly one, the payer is left as it is.
            if (verträge.Count > 1)
            {
                using (var auswahlVm = new VertragsTypAuswählenViewModel(verträge))
                {
                    auswahlVm.View = CreateView("VertragsTypAuswählenWindow");
                    if (!auswahlVm.View.ShowDialog().GetValueOrDefault()) return;

                    aktiverKostenträger.Kostenträger.VertragsTyp = auswahlVm.SelVertrag.Kürzel;
                    Db.SaveObject(aktiverKostenträger.Kostenträger, null);
                }
            }

            using (var vm = new EinschreibungBearbeitenViewModel(this, aktiverKostenträger.Kostenträger))
            {
                if (vm.KeineKassenInfoGefunden && MessageBox("Laut Kassenliste des DZVhÄ nimmt diese Kasse nicht (oder nicht mehr) am Selektivvertrag teil. Wenn Sie absolut sicher sind, dass die Kasse teilnimmt, können Sie den Patienten trotzdem einschreiben.\r\n\r\nMöchten Sie fortfahren?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                vm.View = CreateView("EinschreibungBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    // For a non-external DE or DEQ enrolment the rest-period confirmation is
                    // shown. Its result is ignored, and the first-service date is cleared in the
                    // database and in Ruhezeit in every case.
                    if (!vm.Einschreibung.ExterneEinschreibung &&
                        (vm.Einschreibung.VertragsTyp == SelektivVertrag.DE.Kürzel || vm.Einschreibung.VertragsTyp == SelektivVertrag.DEQ.Kürzel))
                    {
                        using (var ruhezeitVm = new RuhezeitBestätigenViewModel())
                        {
                            ruhezeitVm.View = CreateView("RuhezeitBestätigenWindow");
                            ruhezeitVm.View.ShowDialog();
                            Patient.ErsteLeistung = IntDate.Null;
                            Patient.SaveDatumsFelder(Db);
                            Ruhezeit.ErsteLeistung = IntDate.Null;
                        }
                    }

                    var einschreibungVm = new EinschreibungViewModel(vm.Einschreibung);
                    int index = GetBehandlungsverlaufDatumIndex(einschreibungVm.SortDatum);
                    Behandungsverlauf.Insert(index, einschreibungVm);
                    PatientHatEinschreibung = true;
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        private void NotifyTeilnahmeerklärungGedruckt()
        {
            host.ShowNotification("Die Teilnahmeerklärung für " + Patient.NameVornameMitTitel + " wurde gedruckt.");
        }

        private void TeilnahmeErklärungDruckenExecute(object obj)
        {
            if (obj is not EinschreibungViewModel einschreibungVm) return;

            // The enrolment refers to its payer by id; if that payer is gone from the list, the
            // user gets a message and nothing is printed.
            var ktVm = KostenträgerListe.FirstOrDefault(kt => kt.Kostenträger.Id == einschreibungVm.Einschreibung.KostenträgerId);
            if (ktVm == null)
            {
                MessageBox("Der Kostenträger für diese Einschreibung ist nicht mehr vorhanden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The last argument is true when the practice has more than one doctor.
            using (var vm = new EinschreibungDruckenViewModel(Patient, ktVm.Kostenträger, AbrechnungsKontext.AktuellePraxis, AbrechnungsKontext.AktuellerArzt,
                       einschreibungVm.Einschreibung, AbrechnungsKontext.AlleÄrzte.Count() > 1))
            {
                vm.View = CreateView("EinschreibungDruckenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    NotifyTeilnahmeerklärungGedruckt();
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        /// <summary>
        /// Builds a print view model from the form's services and diagnoses, loads the XAML
        /// template from the application's resources and wraps it in a FlowDocument. It runs
        /// without IstErlaubt, so forms of blocked patients can still be printed.
        /// </summary>
        private void ScheinDruckenExecute(object obj)
        {
            if (obj is not ScheinViewModel scheinVm) return;

            var druckVm = new AbrechnungsscheinDruckenViewModel
            {
                Patient = patient,
                Leistungen = scheinVm.Zeilen.SelectMany(z => z.Leistungen),
                Diagnosen = scheinVm.Zeilen.SelectMany(z => z.Diagnosen),
                QuartalText = scheinVm.Schein.GültigVon.QuartalJahrText,
                Kostenträger = scheinVm.Kostenträger
            };

            // A missing template ends the command with an exception.
            var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/;component/Print/View/Abrechnungsschein.xaml"));
            if (resource == null)
            {
                throw new Exception("Druckvorlage nicht gefunden");
            }

            System.Windows.Controls.Grid grid;
            using (var stream = resource.Stream)
            {
                grid = (System.Windows.Controls.Grid)System.Windows.Markup.XamlReader.Load(stream);
            }
            // The DataContext is set on both the grid and the document, so bindings in the loaded
            // template resolve against druckVm.
            grid.DataContext = druckVm;

            var document = new System.Windows.Documents.FlowDocument
            {
                DataContext = druckVm,
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                FontSize = 14d,
                PagePadding = new System.Windows.Thickness(60d)
            };
            document.Blocks.Add(new System.Windows.Documents.BlockUIContainer(grid));

            // A synchronous empty Invoke at ApplicationIdle priority returns only after the
            // dispatcher has run all higher-priority work, so bindings and layout of the template
            // are done before printing.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.ApplicationIdle, null);

            // The local setting chooses between the XPS shell path and the standard WPF print
            // dialog; the dialog prints only when the user confirms.
            if (ServiceLocator.Get<Konfig.LocalSettings>(false).LegacyXpsPrinting)
            {
                Print.AusdruckHelper.XpsPrintWithShellExecute(document);
            }
            else
            {
                var printDialog = new System.Windows.Controls.PrintDialog();
                if (printDialog.ShowDialog().GetValueOrDefault())
                {
                    printDialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, "Abrechnungsschein");
                }
            }
            CheckIfBehandungsverlaufRefreshRequested();
        }

        /// <summary>
        /// Deletes the services, the diagnoses and then the form in one transaction, so the form is
        /// removed only together with its rows. Removing the list entry is left to the caller.
        /// </summary>
        private void ScheinKomplettLöschen(ScheinViewModel scheinVm)
        {
            using (var transaction = Db.CreateTransaction())
            {
                var leistungen = scheinVm.Zeilen.SelectMany(z => z.Leistungen);
                var diagnosen = scheinVm.Zeilen.SelectMany(z => z.Diagnosen);
                Db.Delete(leistungen, transaction);
                Db.Delete(diagnosen, transaction);
                Db.Delete(scheinVm.Schein, transaction);
                transaction.Commit();
                RaisePatientChanged();
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        private void ScheinLöschenExecute(object obj)
        {
            if (!IstErlaubt()) return;
            if (obj is not ScheinViewModel scheinVm) return;

            // A form with no rows is deleted without confirmation.
            if (scheinVm.Zeilen.Count > 0 &&
                MessageBox("Möchten Sie den Abrechnungsschein für " + scheinVm.Schein.GültigVon.QuartalJahrText + " wirklich löschen?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            ScheinKomplettLöschen(scheinVm);
            Behandungsverlauf.Remove(scheinVm);
            // The row is disposed after it leaves the list, so nothing may use it afterwards.
            scheinVm.Dispose();
            RaisePatientChanged();
            CheckIfBehandungsverlaufRefreshRequested();
        }

        /// <summary>
        /// Returns the first index whose entry is not newer than datum, which keeps the
        /// newest-first order. Example: for dates June, March, January and datum March it returns
        /// 1, so a new entry goes before an equal one; a datum older than all returns Count, the
        /// end.
        /// </summary>
        private int GetBehandlungsverlaufDatumIndex(IntDate datum)
        {
            for (int i = 0; i < Behandungsverlauf.Count; i++)
            {
                if (datum >= Behandungsverlauf[i].SortDatum) return i;
            }
            return Behandungsverlauf.Count;
        }

        /// <summary>
        /// Finds or creates the form for the given payer, doctor and date. Without vertretung, the
        /// matching form with the latest creation date is used; with it, the form whose Vertretung
        /// flag matches. Returns null when the user declines a warning or the payer has no contract
        /// type, and callers must then stop.
        /// </summary>
        private ScheinViewModel ScheinBereitstellen(Kostenträger kostenträger, IntDate zeitpunkt, int arztId, bool? vertretung)
        {
            var passendeScheine = Behandungsverlauf.OfType<ScheinViewModel>()
                .Where(item => item.Kostenträger.Id == kostenträger.Id && item.Schein.ArztId == arztId && item.Schein.IstGültigFür(zeitpunkt))
                .ToList();

            var scheinVm = !vertretung.HasValue
                ? passendeScheine.OrderByDescending(x => x.Schein.ErstelltAm).FirstOrDefault()
                : passendeScheine.FirstOrDefault(s => s.Schein.Vertretung == vertretung.Value);

            // A form with a positive AbrechnungId is never written to. After confirmation, a new
            // form is created for the same quarter.
            if (scheinVm is not null && scheinVm.Schein.AbrechnungId > 0)
            {
                if (MessageBox("Es existiert bereits ein abgerechneter Schein für das Quartal " + zeitpunkt.QuartalJahrText + ". Sind Sie sicher, dass Sie einen zusätzlichen Abrechnungsschein erstellen möchten? Dies kann zu Problemen bei der Abrechnung führen.", "Fehler", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return null;
                }
                scheinVm = null;
            }

            if (vertretung.HasValue)
            {
                if (scheinVm is null)
                {
                    // An empty form with the opposite Vertretung flag is reused by flipping its
                    // flag and saving it, instead of creating a second form.
                    var andererSchein = passendeScheine.FirstOrDefault(item => item.Schein.Vertretung != vertretung.Value);
                    if (andererSchein is not null && andererSchein.HatKeineLeistungen)
                    {
                        andererSchein.Schein.Vertretung = vertretung.Value;
                        andererSchein.Schein.SaveVetretung(Db);
                        scheinVm = andererSchein;
                    }
                }

                // Services in substitution next to an existing non-substitution form need a second
                // form, and the user must confirm that.
                if (vertretung.Value && scheinVm is null && passendeScheine.FirstOrDefault(item => !item.Schein.Vertretung) is not null)
                {
                    string meldung = "Der Schein für das Quartal " + zeitpunkt.QuartalJahrText + " enthält bereits Leistungen, die nicht in Vertretung erbracht wurden. Sind Sie sicher, dass Sie jetzt Leistungen in Vertretung abrechnen möchten? Dazu muss ein zusätzlicher Schein angelegt werden. Fortfahren?";
                    if (MessageBox(meldung, "Warnung", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return null;
                    }
                }
            }

            if (scheinVm is null)
            {
                if (string.IsNullOrEmpty(kostenträger.VertragsTyp))
                {
                    MessageBox("Der gewählte Kostenträger hat keinen gültigen Vertragstyp.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }

                // The new form covers the quarter of zeitpunkt (10.05.2024 gives 01.04.2024 to
                // 30.06.2024) and belongs to the current doctor and practice. Its import date
                // comes from the payer's import run for that quarter, if there is one.
                var schein = new Schein
                {
                    ErstelltAm = IntDate.Today,
                    Vertretung = vertretung.GetValueOrDefault(),
                    GültigVon = zeitpunkt.QuartalStart,
                    GültigBis = zeitpunkt.QuartalEnde,
                    ArztId = AbrechnungsKontext.AktuellerArzt.Id,
                    PraxisId = AbrechnungsKontext.AktuellePraxis.Id,
                    Bsnr = AbrechnungsKontext.AktuellePraxis.Bsnr,
                    Lanr = AbrechnungsKontext.AktuellerArzt.Lanr,
                    Einlesedatum = Einlesevorgang.SucheFürQuartal(Db, kostenträger.Id, zeitpunkt).FirstOrDefault()?.Datum ?? IntDate.Null,
                    PatientId = Patient.Id,
                    KostenträgerId = kostenträger.Id,
                    ScheinTyp = "Q",
                    VertragsTyp = kostenträger.VertragsTyp,
                    Status = 0
                };
                Db.SaveObject(schein, null);

                scheinVm = new ScheinViewModel(this, schein, new List<Leistung>(), new List<Diagnose>(), kostenträger.Clone());
                scheinVm.AndererArzt = false;
                scheinVm.PatientHatDauerdiagnosen = Dauerdiagnosen.Any();
                // Inserted at its date position and selected, so the user sees where the entries
                // went.
                Behandungsverlauf.Insert(GetBehandlungsverlaufDatumIndex(scheinVm.SortDatum), scheinVm);
                scheinVm.IsSelected = true;
            }

            return scheinVm;
        }

        /// <summary>
        /// Requires permission, an enrolment and an active payer with a contract type. The dialog
        /// gets the date range from the enrolment to IntDate.Max, a default date and the days
        /// already recorded. On confirmation, each chosen code becomes one saved service on the
        /// form returned by ScheinBereitstellen.
        /// </summary>
        private void NeueLeistungExecute(object obj)
        {
            if (!IstErlaubt()) return;

            if (!PatientHatEinschreibung)
            {
                MessageBox("Es muss zuerst eine Einschreibung hinterlegt werden bevor Sie Leistungen erfassen können.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // LastOrDefault in the newest-first list yields the oldest enrolment, whose date is
            // the earliest date the dialog accepts.
            var einschreibungVm = Behandungsverlauf.OfType<EinschreibungViewModel>().LastOrDefault();
            if (einschreibungVm == null)
            {
                MessageBox("Dieser Patient wurde noch nicht eingeschrieben!", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var datum = IntDate.Today;
            var offeneScheine = Behandungsverlauf.OfType<ScheinViewModel>()
                .Where(i => i.ScheinIstOffenUndAktuell || i.ScheinIstOffenUndAlt)
                .ToList();
            if (offeneScheine.Any())
            {
                // Only the first open form is consulted; without a selected service or diagnosis
                // there, the date stays today.
                datum = offeneScheine.First().SelectedItem switch
                {
                    Diagnose diagnose => diagnose.Datum,
                    Leistung leistung => leistung.Datum,
                    _ => datum
                };
            }

            // Days that already have rows on open forms are highlighted in the dialog's calendar.
            var erfassteTage = offeneScheine.SelectMany(s => s.Zeilen).Select(z => z.Datum).Distinct().ToList();
            var kostenträger = KostenträgerListe.Select(item => item.Kostenträger).ToList();
            var aktiverKostenträger = KostenträgerListe.FirstOrDefault(kt => kt.AktiverKostenträger);
            if (aktiverKostenträger == null)
            {
                MessageBox("Es wurde kein aktiver Kostenträger gefunden. Bitte bearbeiten Sie einen Kostenträger und setzten Sie diesen auf 'aktiv'.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (string.IsNullOrEmpty(aktiverKostenträger.Kostenträger.VertragsTyp))
            {
                MessageBox("Der aktive Kostenträger hat keinen gültigen Vertragstyp. Bitte bearbeiten Sie den Kostenträger und setzen Sie einen Vertragstyp.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            kostenträger.Remove(aktiverKostenträger.Kostenträger);
            kostenträger.Insert(0, aktiverKostenträger.Kostenträger);

            using (var vm = new NeueLeistung2ViewModel(einschreibungVm.Einschreibung.Datum, IntDate.Max, Patient.Geburtsdatum, datum, kostenträger, aktiverKostenträger.Kostenträger, this, AbrechnungsKontext))
            {
                foreach (var tag in erfassteTage)
                {
                    vm.HightlightDates.Add(tag.AsDate);
                }
                vm.ErsteLeistung = true;
                // Substitution is preset when the patient has a treating doctor who is a
                // different, active doctor of the practice; an inactive or unknown treating doctor
                // gives false.
                vm.Vertretung = Patient.BehandlerId > 0 && AbrechnungsKontext.AktuellerArzt.Id != Patient.BehandlerId &&
                                (AbrechnungsKontext.AlleÄrzte.FirstOrDefault(a => a.Id == Patient.BehandlerId)?.Aktiv ?? false);
                vm.Leistungserbringer = AbrechnungsKontext.AktuellerArzt.NameMitTitel;
                vm.View = CreateView("NeueLeistung2Window");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    var scheinVm = ScheinBereitstellen(vm.SelKostenträger.Kostenträger, vm.Datum, AbrechnungsKontext.AktuellerArzt.Id, vm.Vertretung);
                    if (scheinVm is null) return;

                    foreach (string code in vm.GewählteLeistungsCodes)
                    {
                        // Only services dated today get the current time; other dates get
                        // IntTime.Null.
                        var leistung = new Leistung
                        {
                            ScheinId = scheinVm.Schein.Id,
                            PatientId = Patient.Id,
                            ArztId = AbrechnungsKontext.AktuellerArzt.Id,
                            BenutzerId = AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id,
                            Code = code,
                            Vertretung = vm.Vertretung,
                            Datum = vm.Datum,
                            VertragsTyp = vm.SelKostenträger.Kostenträger.VertragsTyp,
                            Uhrzeit = vm.Datum == IntDate.Today ? IntTime.Now : IntTime.Null
                        };
                        // The row is added before saving. LeistungHinzugefügt then updates the
                        // patient's date fields and may delete a to-do of the same quarter.
                        scheinVm.GetZeile(leistung.Datum).Leistungen.Add(leistung);
                        Db.SaveObject(leistung, null);
                        LeistungHinzugefügt(leistung);
                    }

                    scheinVm.RaiseHatKeineLeistungenChanged();
                    scheinVm.RaiseHatKeineDiagnosenChanged();
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        /// <summary>
        /// Dialogs are parented to the host's view, so host must already be set by
        /// SetTabbedContentHost.
        /// </summary>
        public IViewBase CreateView(string viewName)
        {
            return ViewService.CreateView(host.View, viewName);
        }

        private void VertragsangabenBearbeitenExecute(object obj)
        {
            if (!IstErlaubt()) return;

            using (var vm = new VertragsangabenBearbeitenViewModel(Patient.Id))
            {
                // The handler is attached only while the dialog is open and detached right after,
                // so the dialog's event doesn't keep a reference to this tab.
                vm.DatumDerletztenErstanamneseSuchenRequested += Vm_DatumDerletztenErstanamneseSuchenRequested;
                vm.View = CreateView("VertragsangabenBearbeitenWindow");
                bool? result = vm.View.ShowDialog();
                vm.DatumDerletztenErstanamneseSuchenRequested -= Vm_DatumDerletztenErstanamneseSuchenRequested;
                if (!result.GetValueOrDefault()) return;

                // A full reload follows and covers any deferred request, so the flag is just
                // cleared.
                behandungsverlaufRefreshRequested = false;
                PatientenDatenLaden();
            }
        }

        /// <summary>
        /// For each form it takes the first 99600 or 99601 service of each row, orders these by
        /// date descending, and returns the first result in list order, so the newest form that
        /// contains one wins. Without a match, e.Date stays unchanged.
        /// </summary>
        private void Vm_DatumDerletztenErstanamneseSuchenRequested(object sender, VertragsangabenBearbeitenViewModel.IntDateEventArgs e)
        {
            var erstanamnese = Behandungsverlauf.OfType<ScheinViewModel>()
                .SelectMany(x => x.Zeilen
                    .Select(z => z.Leistungen.FirstOrDefault(l => l.Code == "99600" || l.Code == "99601"))
                    .Where(l => l != null)
                    .OrderByDescending(l => l.Datum))
                .FirstOrDefault();
            if (erstanamnese != null)
            {
                e.Date = erstanamnese.Datum;
            }
        }

        /// <summary>
        /// The flag is cleared first, then the request is dropped, not deferred, while a load or
        /// the chunked fill is running.
        /// </summary>
        private void BehandungsverlaufRefreshExecute(object obj)
        {
            behandungsverlaufRefreshRequested = false;
            if (IsLoadingData || isPopulatingList) return;
            PatientenDatenLaden();
        }

        /// <summary>
        /// Each confirmed dialog adds its diagnosis to the list. If the user asks for one more, the
        /// dialog reopens with the last date preset.
        /// </summary>
        private void NeueDauerdiagnoseExecute(object obj)
        {
            if (!IstErlaubt()) return;

            bool nochEineErfassen;
            var datum = IntDate.Today;
            do
            {
                using (var vm = new DauerdiagnoseBearbeitenViewModel(Patient.Id, AbrechnungsKontext.AktuellerArzt.Id, AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id))
                {
                    vm.Dauerdiagnose.Datum = datum;
                    vm.View = CreateView("DauerdiagnoseBearbeitenWindow");
                    if (vm.View.ShowDialog().GetValueOrDefault())
                    {
                        nochEineErfassen = vm.NochEineErfassen;
                        datum = vm.Dauerdiagnose.Datum;
                        Dauerdiagnosen.Add(vm.Dauerdiagnose);
                        RaisePatientChanged();
                    }
                    else
                    {
                        nochEineErfassen = false;
                    }
                    CheckIfBehandungsverlaufRefreshRequested();
                }
            } while (nochEineErfassen);
        }

        /// <summary>
        /// Both failures show a message and return false, and callers then abort without further
        /// feedback.
        /// </summary>
        private bool IstErlaubt()
        {
            if (Patient.Gesperrt)
            {
                MessageBox("Der Patient ist gesperrt und muss reaktiviert werden bevor wieder Daten bearbeitet werden können.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (AbrechnungsKontext.AktuellerBenutzerMitRechten.DarfDatenErfassen) return true;

            MessageBox("Der aktuelle Benutzer verfügt über keine Berechtigung für diese Aktion.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        private void ArztnotizBearbeitenExecute(object obj)
        {
            if (!IstErlaubt()) return;

            // ArztNotiz may be the shared ArztNotiz.Empty, whose Id is passed as it is. After
            // confirmation the note is read back by the dialog's id, so the tab holds the saved
            // state.
            using (var vm = new ArztNotizBearbeitenViewModel(Patient.NameVornameMitTitel, Patient.Id, ArztNotiz.Id))
            {
                vm.View = CreateView("ArztNotizBearbeitenWindow");
                if (vm.View.ShowDialog().GetValueOrDefault())
                {
                    ArztNotiz = Db.Get<ArztNotiz>(vm.ArztNotiz.Id);
                    RaisePatientChanged();
                }
                CheckIfBehandungsverlaufRefreshRequested();
            }
        }

        /// <summary>
        /// Reads the patient synchronously, sets the birthday flag, the rest-period data and the
        /// doctor's note, then starts the asynchronous loader. The remaining lists arrive later
        /// through the loader's events.
        /// </summary>
        private void PatientenDatenLaden()
        {
            // This load satisfies a pending activation refresh.
            refreshOnNextTabActivation = false;
            IsLoadingData = true;
            try
            {
                // An ArgumentException from Db.Get ends the load and closes the tab.
                Patient = Db.Get<Patient>(patientId);
            }
            catch (ArgumentException)
            {
                // On the first load from the constructor there is no host yet: the tab is closed
                // as soon as it gets one (SetTabbedContentHost).
                IsLoadingData = false;
                host?.CloseTabPage(this);
                return;
            }

            var heute = IntDate.Today;
            // Compares only month and day; a birth date without them never matches.
            PatientHatGeburtstag = heute.Month == Patient.Geburtsdatum.Month && heute.Day == Patient.Geburtsdatum.Day;
            Ruhezeit.ErsteLeistung = Patient.ErsteLeistung;
            Ruhezeit.VertragHatRuhezeit = Patient.VertragsTyp == SelektivVertrag.DEQ.Kürzel || Patient.VertragsTyp == SelektivVertrag.DE.Kürzel;
            ArztNotiz = ArztNotiz.Get(Db, Patient.Id);
            // The loader reports back through the events wired in the constructor, and
            // lastLoadTime records when this load started.
            loader.PatientendatenLadenAsync(15);
            lastLoadTime = DateTime.Now;
        }

        /// <summary>
        /// Flags each long-term diagnosis as invalid when the ICD catalogue valid now doesn't know
        /// its code. DauerdiagnoseBearbeitenExecute and NeueDiagnoseExecute read that flag.
        /// </summary>
        private void LoaderOnDauerdiagnosenGeladen(List<Dauerdiagnose> ddListe)
        {
            var katalog = ServiceLocator.GetTimedService<Service.IcdStammdatei>(DateTime.Now);
            Dauerdiagnosen.Clear();
            ddListe.ForEach(dd =>
            {
                dd.CodeIstUngültig = katalog.GetDiagnose(dd.Code) == null;
                Dauerdiagnosen.Add(dd);
            });
        }

        /// <summary>
        /// Load errors are shown to the user. IsLoadingData is not reset here, only by
        /// LoadingFinished.
        /// </summary>
        private void LoaderOnLoadingError(object sender, string error)
        {
            string meldung = "Fehler beim Laden der Patientendaten:\r\n" + error;
            MessageBox(meldung, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Moves the active payer to the front. When that payer lacks a contract type, one is taken
        /// from the DZVhÄ payer list and saved; any exception from the lookup is ignored and the
        /// type stays empty.
        /// </summary>
        private void LoaderOnKostenträgerGeladen(List<KostenträgerViewModel> liste)
        {
            var aktiver = liste.FirstOrDefault(x => x.AktiverKostenträger);
            if (aktiver != null)
            {
                int index = liste.IndexOf(aktiver);
                liste.RemoveAt(index);
                liste.Insert(0, aktiver);
                if (string.IsNullOrEmpty(aktiver.Kostenträger.VertragsTyp))
                {
                    try
                    {
                        var kassenInfo = ServiceLocator.Get<Service.KassenlisteDzvhae>(false).GetKassenInfo(aktiver.Kostenträger.KassenNummer);
                        if (kassenInfo != null)
                        {
                            aktiver.Kostenträger.VertragsTyp = kassenInfo.VertragsKürzel;
                            Db.SaveObject(aktiver.Kostenträger, null);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // A new collection instance is assigned, so bindings see a property change rather than
            // item changes.
            KostenträgerListe = new ObservableCollection<KostenträgerViewModel>(liste);

            // When no payer is active, the one with the latest import date becomes active and is
            // saved as the patient's current payer. It keeps its place in the list.
            if (liste.Any() && !liste.Any(k => k.AktiverKostenträger))
            {
                var neuester = liste.OrderByDescending(k => k.Kostenträger.LetztesEinleseDatum).First();
                neuester.AktiverKostenträger = true;
                patient.AktKasseId = neuester.Kostenträger.Id;
                patient.SaveAktiveKasse(Db);
            }
        }

        /// <summary>
        /// Builds all form and enrolment rows at once, sorts them with the comparison reversed,
        /// then adds them to the visible list in chunks of four every 10 ms. Example: 10 entries
        /// give chunks of 4, 4 and 2; three ticks add them and the fourth tick ends the fill.
        /// </summary>
        private void LoaderOnBehandlungsverlaufGeladen(Behandlungsverlauf bhv)
        {
            var einträge = new List<IBehandungsverlaufEintrag>();
            var scheine = ScheinViewModel.CreateAll(this, bhv, KostenträgerListe.Select(k => k.Kostenträger)).ToList();
            scheine.ForEach(s =>
            {
                s.AndererArzt = s.Schein.ArztId != AbrechnungsKontext.AktuellerArzt.Id;
                s.PatientHatDauerdiagnosen = Dauerdiagnosen.Any();
            });
            einträge.AddRange(scheine);
            einträge.AddRange(bhv.Einschreibungen.Select(e => new EinschreibungViewModel(e)));
            einträge.Sort((a, b) => b.CompareTo(a));

            // Set immediately, although the visible list fills only over the following ticks.
            PatientHatEinschreibung = bhv.Einschreibungen.Any();

            var chunks = einträge
                .Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / 4)
                .Select(g => g.Select(v => v.Value).ToList())
                .ToList();
            int max = chunks.Count;
            int chunkIndex = 0;

            // Cleared before the empty check, so a history that has become empty also empties the
            // list.
            Behandungsverlauf.Clear();
            if (einträge.Count == 0) return;

            var timer = ServiceLocator.Get<IDispatcherTimer>(true);
            isPopulatingList = true;
            timer.Interval = TimeSpan.FromMilliseconds(10d);
            timer.Tick += (s, e) =>
            {
                // The tab was disposed meanwhile, so the timer stops without touching the list.
                if (loader == null)
                {
                    timer.Stop();
                    return;
                }

                if (chunkIndex == max)
                {
                    isPopulatingList = false;
                    timer.Stop();
                    var erster = Behandungsverlauf.FirstOrDefault();
                    // The newest entry is selected only when it lies in the current quarter.
                    if (erster != null && erster.SortDatum.SelbesQuartalWie(IntDate.Today))
                    {
                        erster.IsSelected = true;
                    }
                    return;
                }

                foreach (var eintrag in chunks[chunkIndex])
                {
                    Behandungsverlauf.Add(eintrag);
                }
                chunkIndex++;
            };
            timer.Start();
        }

        public void NotifyRefreshOnNextActivation()
        {
            refreshOnNextTabActivation = true;
        }

        /// <summary>
        /// While a blocking command is executing, the reload is deferred to
        /// CheckIfBehandungsverlaufRefreshRequested. Otherwise it runs at once through the refresh
        /// command, which skips it during a load.
        /// </summary>
        public void NotifyPatientWasChanged()
        {
            if (blockingCommandList.Any(cmd => cmd.IsExecuting))
            {
                behandungsverlaufRefreshRequested = true;
                return;
            }
            BehandungsverlaufRefreshCommand.Execute(null);
        }

        /// <summary>
        /// Only the AndererArzt flag of the forms depends on the current doctor, so no reload is
        /// needed.
        /// </summary>
        public void NotifyArztWechsel()
        {
            foreach (var eintrag in Behandungsverlauf)
            {
                if (eintrag is ScheinViewModel scheinVm)
                {
                    scheinVm.AndererArzt = scheinVm.Schein.ArztId != AbrechnungsKontext.AktuellerArzt.Id;
                }
            }
        }

        /// <summary>
        /// Refuses to delete the only payer, or one used by any form in the list, and names the
        /// quarters. Otherwise it deletes the row, the payer and all its import runs. If it was the
        /// active payer, the new first entry becomes active and the patient's payer fields are
        /// rewritten.
        /// </summary>
        private void KostenträgerLöschen(KostenträgerViewModel ktvm)
        {
            int ktId = ktvm.Kostenträger.Id;
            if (KostenträgerListe.Count == 1)
            {
                MessageBox("Der Kostenträger kann nicht gelöscht werden, da dies die einzige Kasse des Patienten ist. Fügen Sie zuerst eine neue Kasse hinzu, wenn Sie diese Kasse löschen möchten.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var quartale = Behandungsverlauf.OfType<ScheinViewModel>()
                .Where(scheinVm => scheinVm.Kostenträger.Id == ktId)
                .Select(x => x.Schein.GültigVon)
                .ToList();
            if (quartale.Count > 0)
            {
                // Example: forms from two quarters give the plural message with both quarter texts
                // joined by commas.
                string meldung = quartale.Count == 1
                    ? "Dieser Kostenträger kann nicht gelöscht werden, da er von einem Abrechnungsschein in " + quartale.First().QuartalJahrText + " verwendet wird."
                    : "Dieser Kostenträger kann nicht gelöscht werden, da er von " + quartale.Count + " Scheinen (" + string.Join(", ", quartale.Select(q => q.QuartalJahrText)) + ") verwendet wird.";
                MessageBox(meldung, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int index = KostenträgerListe.IndexOf(ktvm);
            KostenträgerListe.RemoveAt(index);
            Db.Delete(ktvm.Kostenträger);
            Db.DeleteAll<Einlesevorgang>($"kostentraegerid={ktId}");

            if (ktvm.AktiverKostenträger)
            {
                ktvm = KostenträgerListe.First();
                ktvm.AktiverKostenträger = true;
                Patient.AktKasseId = ktvm.Kostenträger.Id;
                Patient.Kostenträger = ktvm.Kostenträger.KassenName;
                Patient.VertragsTyp = ktvm.Kostenträger.VertragsTyp;
                Patient.VersNummer = ktvm.Kostenträger.VersNummer;
                Patient.SaveAktiveKasse(Db);
                Ruhezeit.VertragHatRuhezeit = Patient.VertragsTyp == SelektivVertrag.DEQ.Kürzel || Patient.VertragsTyp == SelektivVertrag.DE.Kürzel;
            }
            RaisePatientChanged();
        }

        /// <summary>
        /// Manual payers use ManuellenKostenträgerBearbeitenViewModel, others
        /// KostenträgerBearbeitenViewModel. In both paths a changed contract type is copied onto
        /// every form of that payer with AbrechnungId 0, and making the payer active rewrites the
        /// patient's payer fields.
        /// </summary>
        private void KostenträgerBearbeitenExecute(object obj)
        {
            if (!IstErlaubt()) return;

            var ktVm = (KostenträgerViewModel)obj;
            int ktId = ktVm.Kostenträger.Id;
            string alterVertragsTyp = ktVm.Kostenträger.VertragsTyp;

            if (ktVm.Kostenträger.Manuell)
            {
                using (var vm2 = new ManuellenKostenträgerBearbeitenViewModel(ktVm.Kostenträger.Id))
                {
                    vm2.WirdAktiverKostenträger = ktVm.AktiverKostenträger;
                    // AktivÄndernMöglich is false exactly for the patient's current payer.
                    vm2.AktivÄndernMöglich = Patient.AktKasseId != ktId;
                    vm2.View = CreateView("ManuellenKostenträgerBearbeitenWindow");
                    bool? result = vm2.View.ShowDialog();
                    if (result.HasValue)
                    {
                        if (result.Value)
                        {
                            if (vm2.Kostenträger.VertragsTyp != alterVertragsTyp)
                            {
                                // Forms with a nonzero AbrechnungId keep the contract type they
                                // were settled under.
                                foreach (var scheinVm in Behandungsverlauf.OfType<ScheinViewModel>().ToList()
                                             .Where(x => x.Kostenträger.Id == vm2.Kostenträger.Id && x.Schein.AbrechnungId == 0))
                                {
                                    if (scheinVm.Schein.VertragsTyp != vm2.Kostenträger.VertragsTyp)
                                    {
                                        scheinVm.Schein.VertragsTyp = vm2.Kostenträger.VertragsTyp;
                                        Db.SaveObject(scheinVm.Schein, null);
                                    }
                                }
                            }

                            if (vm2.WirdAktiverKostenträger)
                            {
                                Patient.AktKasseId = vm2.Kostenträger.Id;
                                Patient.Kostenträger = vm2.Kostenträger.KassenName;
                                Patient.VersNummer = vm2.Kostenträger.VersNummer;
                                Patient.VertragsTyp = vm2.Kostenträger.VertragsTyp;
                                Patient.SaveAktiveKasse(Db);
                                // All rows are reset first, then the edited one is marked active.
                                KostenträgerListe.ToList().ForEach(x => x.AktiverKostenträger = false);
                                ktVm.AktiverKostenträger = true;
                                Ruhezeit.VertragHatRuhezeit = Patient.VertragsTyp == SelektivVertrag.DEQ.Kürzel || Patient.VertragsTyp == SelektivVertrag.DE.Kürzel;
                            }
                            // For manual payers a full reload follows instead of patching the
                            // rows.
                            BehandungsverlaufRefreshExecute(null);
                        }
                        else if (vm2.Gelöscht)
                        {
                            // A false result together with Gelöscht means the dialog asked for
                            // deletion, and KostenträgerLöschen may still refuse it.
                            KostenträgerLöschen(ktVm);
                        }
                    }
                    RaisePatientChanged();
                }
            }
            else
            {
                using (var vm = new KostenträgerBearbeitenViewModel(ktId))
                {
                    vm.AktiverKostenträger = ktVm.AktiverKostenträger;
                    vm.AktivÄndernMöglich = Patient.AktKasseId != ktId;
                    vm.View = CreateView("KostenträgerBearbeitenWindow");
                    bool? result = vm.View.ShowDialog();
                    if (result.GetValueOrDefault())
                    {
                        bool geändert = false;
                        if (vm.Kostenträger.VertragsTyp != alterVertragsTyp)
                        {
                            if (vm.Kostenträger.Id == Patient.AktKasseId)
                            {
                                Patient.VertragsTyp = vm.Kostenträger.VertragsTyp;
                                Patient.SaveAktiveKasse(Db);
                            }
                            // The row's payer object is updated separately from the dialog's
                            // object, so the row shows the new type without a reload.
                            ktVm.Kostenträger.VertragsTyp = vm.Kostenträger.VertragsTyp;
                            Db.SaveObject(vm.Kostenträger, null);
                            geändert = true;

                            foreach (var scheinVm in Behandungsverlauf.OfType<ScheinViewModel>().ToList()
                                         .Where(x => x.Kostenträger.Id == vm.Kostenträger.Id && x.Schein.AbrechnungId == 0))
                            {
                                if (scheinVm.Schein.VertragsTyp != vm.Kostenträger.VertragsTyp)
                                {
                                    scheinVm.Schein.VertragsTyp = vm.Kostenträger.VertragsTyp;
                                    Db.SaveObject(scheinVm.Schein, null);
                                }
                            }
                        }

                        // Whichever way the flag changed, this payer ends up as the patient's
                        // active payer and every other row is marked inactive.
                        if (vm.AktiverKostenträger != ktVm.AktiverKostenträger)
                        {
                            Patient.AktKasseId = ktId;
                            Patient.Kostenträger = ktVm.Kostenträger.KassenName;
                            Patient.VertragsTyp = ktVm.Kostenträger.VertragsTyp;
                            Patient.VersNummer = ktVm.Kostenträger.VersNummer;
                            Patient.SaveAktiveKasse(Db);
                            foreach (var kt in KostenträgerListe)
                            {
                                kt.AktiverKostenträger = kt.Kostenträger.Id == ktId;
                            }
                            geändert = true;
                        }

                        if (geändert)
                        {
                            Ruhezeit.VertragHatRuhezeit = Patient.VertragsTyp == SelektivVertrag.DEQ.Kürzel || Patient.VertragsTyp == SelektivVertrag.DE.Kürzel;
                            RaisePatientChanged();
                        }
                    }
                    else if (result == false && vm.Gelöscht)
                    {
                        KostenträgerLöschen(ktVm);
                    }
                    CheckIfBehandungsverlaufRefreshRequested();
                }
            }
        }

        /// <summary>
        /// Only remembers the date as the default for the next NeueDiagnoseExecute.
        /// </summary>
        public void DiagnoseHinzugefügt(Diagnose diagnose)
        {
            letztesErfassDatum = diagnose.Datum;
        }

        /// <summary>
        /// Advances the patient's last visit, sets the first-service date once, and moves
        /// Erstanamnese to the latest 99600 or 99601 date. The date fields are saved only if one of
        /// them changed. A to-do in the same quarter as the service is deleted through its own
        /// command.
        /// </summary>
        public void LeistungHinzugefügt(Leistung leistung)
        {
            letztesErfassDatum = leistung.Datum;
            bool datumsFelderGeändert = false;
            if (leistung.Datum > Patient.LetzterBesuch)
            {
                datumsFelderGeändert = true;
                Patient.LetzterBesuch = leistung.Datum;
            }
            if (Patient.ErsteLeistung.IsNull)
            {
                datumsFelderGeändert = true;
                Patient.ErsteLeistung = leistung.Datum;
                Ruhezeit.ErsteLeistung = leistung.Datum;
            }
            if ((leistung.Code == "99600" || leistung.Code == "99601") && leistung.Datum > Patient.Erstanamnese)
            {
                datumsFelderGeändert = true;
                Patient.Erstanamnese = leistung.Datum;
            }

            bool patientGeändert = false;
            if (datumsFelderGeändert)
            {
                Patient.SaveDatumsFelder(Db);
                patientGeändert = true;
            }

            // Only the first to-do in that quarter is removed, whatever its category.
            var todo = ToDoViewModels.FirstOrDefault(t => t.ToDo.Datum.SelbesQuartalWie(leistung.Datum));
            if (todo != null)
            {
                todo.DeleteCommand.Execute(null);
                patientGeändert = true;
            }

            if (patientGeändert)
            {
                RaisePatientChanged();
            }
        }

        /// <summary>
        /// Announces the change under the patient's PatNr to every listener of the shared watcher.
        /// </summary>
        private void RaisePatientChanged()
        {
            updateWatcher.RaisePatientChanged(Patient.PatNr);
        }

        private void CloseExecute(object obj)
        {
            host.CloseTabPage(this);
        }

        /// <summary>
        /// Reloads when the data is more than ten minutes old or a refresh was requested for the
        /// next activation.
        /// </summary>
        public void NotifyTabActivated()
        {
            if ((DateTime.Now - lastLoadTime).TotalMinutes > 10 || refreshOnNextTabActivation)
            {
                PatientenDatenLaden();
            }
        }

        /// <summary>
        /// Completes a failed first load: if the patient could not be read in the constructor, the
        /// tab closes as soon as it has a host.
        /// </summary>
        public void SetTabbedContentHost(ITabbedContentHost contentHost)
        {
            host = contentHost;
            if (patient == null) host.CloseTabPage(this);
        }

        /// <summary>
        /// Derived from Patient; PatientBearbeitenExcute raises it by hand.
        /// </summary>
        public string HeaderText => Patient.NameVornameMitTitel;

        public System.Windows.Media.ImageSource HeaderIcon => PatHeaderIcon;

        public RelayCommand CloseCommand { get; }

        /// <summary>
        /// Compares by reference and raises only "Patient"; HeaderText is not notified here.
        /// </summary>
        public Patient Patient
        {
            get => patient;
            private set
            {
                if (ReferenceEquals(patient, value)) return;
                patient = value;
                OnPropertyChanged("Patient");
            }
        }

        /// <summary>
        /// Cancels the asynchronous load and drops the loader; the chunk timer then sees null and
        /// stops.
        /// </summary>
        protected override void Disposing()
        {
            loader?.CancelAsync();
            loader = null;
        }

        public RelayCommand KostenträgerBearbeitenCommand { get; }

        public RelayCommand VersNrKopierenCommand { get; }

        public ObservableCollection<KostenträgerViewModel> KostenträgerListe
        {
            get => kostenträgerListe;
            set
            {
                if (kostenträgerListe == value) return;
                kostenträgerListe = value;
                OnPropertyChanged("KostenträgerListe");
            }
        }

        public bool BehandungsverlaufIstLeer
        {
            get => behandungsverlaufIstLeer;
            set
            {
                if (behandungsverlaufIstLeer == value) return;
                behandungsverlaufIstLeer = value;
                OnPropertyChanged("BehandungsverlaufIstLeer");
            }
        }

        /// <summary>
        /// True from PatientenDatenLaden until the loader raises LoadingFinished, or until a failed
        /// patient read resets it.
        /// </summary>
        public bool IsLoadingData
        {
            get => isLoadingData;
            set
            {
                if (isLoadingData == value) return;
                isLoadingData = value;
                OnPropertyChanged("IsLoadingData");
            }
        }

        /// <summary>
        /// Kept newest-first: loads sort with the comparison reversed, and inserts go through
        /// GetBehandlungsverlaufDatumIndex. The search and count methods below and
        /// NeueLeistungExecute rely on that order.
        /// </summary>
        public ObservableCollection<IBehandungsverlaufEintrag> Behandungsverlauf { get; }

        public ObservableCollection<Dauerdiagnose> Dauerdiagnosen { get; }

        public ObservableCollection<ToDoViewModel> ToDoViewModels { get; }

        public ArztNotiz ArztNotiz
        {
            get => arztNotiz;
            set
            {
                if (ReferenceEquals(arztNotiz, value)) return;
                arztNotiz = value;
                OnPropertyChanged("ArztNotiz");
            }
        }

        public RuhezeitViewModel Ruhezeit { get; }

        /// <summary>
        /// Set only by PatientenDatenLaden, and raises no change notification.
        /// </summary>
        public bool PatientHatGeburtstag { get; private set; }

        public RelayCommand ArztnotizErgänzenCommand { get; }

        public RelayCommand ArztnotizBearbeitenCommand { get; }

        public RelayCommand PatientReaktivierenCommand { get; }

        public RelayCommand NeueDauerdiagnoseCommand { get; }

        public RelayCommand NeueDiagnoseCommand { get; }

        public RelayCommand BehandungsverlaufRefreshCommand { get; }

        public RelayCommand VertragsangabenBearbeitenCommand { get; }

        public RelayCommand PatientBearbeitenCommand { get; }

        public RelayCommand NeueLeistungCommand { get; }

        public RelayCommand ScheinLöschenCommand { get; }

        public RelayCommand ScheinBearbeitenCommand { get; }

        public RelayCommand TeilnahmeErklärungDruckenCommand { get; }

        public RelayCommand NeueEinschreibungCommand { get; }

        public RelayCommand NeuerKostenträgerCommand { get; }

        public RelayCommand DauerdiagnoseBearbeitenCommand { get; }

        public RelayCommand DauerdiagnoseLöschenCommand { get; }

        public RelayCommand ScheinDruckenCommand { get; }

        public RelayCommand NeuesToDoCommand { get; }

        /// <summary>
        /// Returns the date of a conversation service (as SelektivVertrag.IstGesprächsleistung
        /// decides) on or before datum, looking first among the unsaved services, then in the
        /// history. The history search visits only forms of the given contract type and BSNR and
        /// doesn't go past an enrolment. Returns IntDate.Null when nothing is found.
        /// </summary>
        public IntDate LetzteGesprächsleistungVorDatum(string vertragsTyp, IntDate datum, string bsnr, IEnumerable<Leistung> andereNeueLeistungen)
        {
            foreach (var leistung in andereNeueLeistungen)
            {
                // The first matching unsaved service wins, not the latest one.
                if (leistung.Datum <= datum && SelektivVertrag.IstGesprächsleistung(leistung.Code)) return leistung.Datum;
            }

            var quartalStart = datum.QuartalStart;
            // An enrolment inside the date's quarter comes before that quarter's forms in the
            // list: it ends the search only after them, and nothing dated before it counts.
            var einschreibungImQuartal = IntDate.Null;
            foreach (var eintrag in Behandungsverlauf)
            {
                if (eintrag is EinschreibungViewModel && einschreibungImQuartal.IsNull && eintrag.SortDatum > quartalStart && eintrag.SortDatum <= datum)
                {
                    einschreibungImQuartal = eintrag.SortDatum;
                    continue;
                }
                // Entries newer than the start of datum's quarter are skipped.
                if (eintrag.SortDatum > quartalStart) continue;
                // Once an enrolment inside the quarter has been seen, entries from before the
                // quarter are not searched.
                if (!einschreibungImQuartal.IsNull && eintrag.SortDatum < quartalStart) return IntDate.Null;

                if (eintrag is ScheinViewModel scheinVm && scheinVm.Schein.VertragsTyp == vertragsTyp && scheinVm.Schein.Bsnr == bsnr)
                {
                    foreach (var zeile in scheinVm.Zeilen)
                    {
                        foreach (var leistung in zeile.Leistungen)
                        {
                            // Within a form, the first match in row order is returned, and
                            // services before the in-quarter enrolment don't count.
                            if (leistung.Datum <= datum && leistung.Datum >= einschreibungImQuartal && SelektivVertrag.IstGesprächsleistung(leistung.Code)) return leistung.Datum;
                        }
                    }
                    continue;
                }

                // Any other enrolment reached ends the search, so services before it never count.
                if (eintrag is EinschreibungViewModel) return IntDate.Null;
            }
            return IntDate.Null;
        }

        /// <summary>
        /// Same search as LetzteGesprächsleistungVorDatum, but for services whose code equals gnr.
        /// </summary>
        public IntDate LetzteLeistungVorDatum(string gnr, string vertragsTyp, string bsnr, IntDate datum, IEnumerable<Leistung> andereNeueLeistungen)
        {
            foreach (var leistung in andereNeueLeistungen)
            {
                if (leistung.Datum <= datum && leistung.Code == gnr) return leistung.Datum;
            }

            var quartalStart = datum.QuartalStart;
            // An enrolment inside the date's quarter comes before that quarter's forms in the
            // list: it ends the search only after them, and nothing dated before it counts.
            var einschreibungImQuartal = IntDate.Null;
            foreach (var eintrag in Behandungsverlauf)
            {
                if (eintrag is EinschreibungViewModel && einschreibungImQuartal.IsNull && eintrag.SortDatum > quartalStart && eintrag.SortDatum <= datum)
                {
                    einschreibungImQuartal = eintrag.SortDatum;
                    continue;
                }
                if (eintrag.SortDatum > quartalStart) continue;
                if (!einschreibungImQuartal.IsNull && eintrag.SortDatum < quartalStart) return IntDate.Null;

                if (eintrag is ScheinViewModel scheinVm && scheinVm.Schein.VertragsTyp == vertragsTyp && scheinVm.Schein.Bsnr == bsnr)
                {
                    foreach (var zeile in scheinVm.Zeilen)
                    {
                        foreach (var leistung in zeile.Leistungen)
                        {
                            if (leistung.Datum <= datum && leistung.Datum >= einschreibungImQuartal && leistung.Code == gnr) return leistung.Datum;
                        }
                    }
                    continue;
                }

                if (eintrag is EinschreibungViewModel) return IntDate.Null;
            }
            return IntDate.Null;
        }

        /// <summary>
        /// True when the patient has an Erstanamnese elsewhere or a valid date for it. Otherwise it
        /// counts services up to vorDatum, starting from IntDate.Null: code 99400 for the IM
        /// contract, 99600 or 99601 for all others.
        /// </summary>
        public bool ErstAnamneseExistiert(string vertragsTyp, IntDate vorDatum, IEnumerable<Leistung> andereNeueLeistungen)
        {
            if (Patient.EaAnderweitig || Patient.Erstanamnese.IsValid(false)) return true;

            string gnr = vertragsTyp == SelektivVertrag.IM.Kürzel ? "99400" : "99600|99601";
            return GetAnzahlLeistungen(gnr, vertragsTyp, AbrechnungsKontext.AktuellePraxis.Bsnr, IntDate.Null, vorDatum, andereNeueLeistungen) > 0;
        }

        /// <summary>
        /// The newest enrolment dated on or before datum decides. If its contract type is empty,
        /// older enrolments are not consulted; the form valid for datum decides instead, and
        /// without one the patient's own contract type.
        /// </summary>
        public string GetVertragsTypAm(IntDate datum)
        {
            var einschreibungVm = Behandungsverlauf.OfType<EinschreibungViewModel>()
                .OrderByDescending(e => e.Einschreibung.Datum)
                .FirstOrDefault(e => datum >= e.Einschreibung.Datum);
            if (einschreibungVm != null && !string.IsNullOrEmpty(einschreibungVm.Einschreibung.VertragsTyp))
            {
                return einschreibungVm.Einschreibung.VertragsTyp;
            }

            var scheinVm = Behandungsverlauf.OfType<ScheinViewModel>().FirstOrDefault(s => s.Schein.IstGültigFür(datum));
            if (scheinVm is null) return Patient.VertragsTyp;
            return scheinVm.Schein.VertragsTyp;
        }

        /// <summary>
        /// Counts services whose code is in the pipe-separated list, for example "99600|99601",
        /// dated from datumVon to datumBis on forms with this BSNR and contract type that lie fully
        /// inside the covered quarters. Services not yet saved are added. The loop stops at the
        /// first form starting before datumVon's quarter, or at an enrolment on or before datumVon,
        /// which relies on the newest-first order.
        /// </summary>
        public int GetAnzahlLeistungen(string gnr, string vertragsTyp, string bsnr, IntDate datumVon, IntDate datumBis, IEnumerable<Leistung> andereNeueLeistungen)
        {
            int anzahl = 0;
            string[] gnrs = gnr.Split('|', StringSplitOptions.None);
            // Example: datumVon 15.02.2024 and datumBis 20.05.2024 give the range 01.01.2024 to
            // 30.06.2024. Forms for both quarters qualify, but only their services from 15.02 to
            // 20.05 are counted.
            var quartalStart = datumVon.QuartalStart;
            var quartalEnde = datumBis.QuartalEnde;

            foreach (var eintrag in Behandungsverlauf)
            {
                // Forms of other BSNRs neither count nor stop the loop.
                if (eintrag is ScheinViewModel scheinVm && scheinVm.Schein?.Bsnr == bsnr)
                {
                    if (scheinVm.Schein.GültigVon < quartalStart) break;

                    if (scheinVm.Schein.GültigVon >= quartalStart && scheinVm.Schein.GültigBis <= quartalEnde && scheinVm.Schein.VertragsTyp == vertragsTyp)
                    {
                        anzahl += scheinVm.Zeilen.Sum(zeile => zeile.Leistungen.Count(l => gnrs.Contains(l.Code) && l.Datum >= datumVon && l.Datum <= datumBis));
                    }
                    continue;
                }

                if (eintrag is EinschreibungViewModel einschreibungVm && einschreibungVm.Einschreibung.Datum <= datumVon) break;
            }

            // andereNeueLeistungen may be null.
            if (andereNeueLeistungen != null)
            {
                anzahl += andereNeueLeistungen.Count(l => gnrs.Contains(l.Code) && l.Datum >= datumVon && l.Datum <= datumBis);
            }
            return anzahl;
        }

        /// <summary>
        /// Gates NeueDiagnoseExecute, NeueLeistungExecute and FügeGdtDiagnosenHinzu. It follows the
        /// enrolment rows after loads, new enrolments and deletions.
        /// </summary>
        public bool PatientHatEinschreibung
        {
            get => patientHatEinschreibung;
            set
            {
                if (patientHatEinschreibung == value) return;
                patientHatEinschreibung = value;
                OnPropertyChanged("PatientHatEinschreibung");
            }
        }

        public bool SetFocusOnLoad { get; set; }

        /// <summary>
        /// Returns IntDate.Max when the contract has no rest period or its start is not set.
        /// </summary>
        public IntDate GetStartRuhezeit()
        {
            if (Ruhezeit.VertragHatRuhezeit && !Ruhezeit.StartRuhezeit.IsNull)
            {
                return Ruhezeit.StartRuhezeit;
            }
            return IntDate.Max;
        }

        /// <summary>
        /// The newest enrolment with SortDatum on or before refDatum decides, and an external
        /// enrolment gives true. No such enrolment gives false.
        /// </summary>
        public bool WirdInVertretungBehandelt(IntDate refDatum)
        {
            var einschreibungVm = Behandungsverlauf.OfType<EinschreibungViewModel>()
                .OrderByDescending(x => x.Einschreibung.Datum)
                .FirstOrDefault(x => x.SortDatum <= refDatum);
            return einschreibungVm != null && einschreibungVm.Einschreibung.ExterneEinschreibung;
        }

        /// <summary>
        /// Removes the view model with that id; an unknown id is ignored.
        /// </summary>
        public void OnToDoDeleted(int todoId)
        {
            var todoVm = ToDoViewModels.FirstOrDefault(x => x.ToDo.Id == todoId);
            if (todoVm == null) return;
            ToDoViewModels.Remove(todoVm);
        }

        /// <summary>
        /// Adds diagnoses handed in by the caller to the active payer's form for datum, after the
        /// same permission and enrolment checks as NeueDiagnoseExecute. The passed Diagnose objects
        /// themselves are filled in and saved in one transaction, and codes already on that day's
        /// row are skipped.
        /// </summary>
        public void FügeGdtDiagnosenHinzu(IntDate datum, IEnumerable<Diagnose> diagnosen)
        {
            if (!IstErlaubt()) return;

            if (!PatientHatEinschreibung)
            {
                MessageBox("Es muss zuerst eine Einschreibung hinterlegt werden bevor Sie Diagnosen erfassen können.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var kostenträger = KostenträgerListe.FirstOrDefault(kt => kt.AktiverKostenträger)?.Kostenträger;
            if (kostenträger == null)
            {
                MessageBox("Es wurde kein aktiver Kostenträger gefunden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var scheinVm = ScheinBereitstellen(kostenträger, datum, AbrechnungsKontext.AktuellerArzt.Id, null);
            if (scheinVm is null) return;

            using (var transaction = Db.CreateTransaction())
            {
                var zeile = scheinVm.GetZeile(datum);
                foreach (var diag in diagnosen)
                {
                    if (zeile.Diagnosen.Any(d => d.Code == diag.Code)) continue;

                    diag.ScheinId = scheinVm.Schein.Id;
                    diag.PatientId = Patient.Id;
                    diag.ArztId = AbrechnungsKontext.AktuellerArzt.Id;
                    diag.BenutzerId = AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id;
                    diag.Datum = datum;
                    diag.IcdJahr = datum.Year;
                    Db.SaveObject(diag, transaction);
                    zeile.Diagnosen.Add(diag);
                    DiagnoseHinzugefügt(diag);
                }
                transaction.Commit();
            }
            scheinVm.RaiseHatKeineDiagnosenChanged();
            RaisePatientChanged();
        }
    }
}
