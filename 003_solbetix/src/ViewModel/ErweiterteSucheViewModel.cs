/*
 * Runs a choice of patient searches against the database for one tab page, shows the hits in a
 * sortable collection view, exports them as CSV and acts on a chosen patient. Picking an entry of
 * SuchOptionen sets SelSuchOption, which switches the input fields on or off and, for options that
 * need no input, starts the search at once; otherwise SuchenCommand starts it through
 * SuchenExecute. SuchenExecute checks the quarter where one is needed and hands one query method
 * to StartSearch, which runs it on a BackgroundWorker. WorkerOnRunWorkerCompleted then shows an
 * error or replaces Suchergebnis. The column choice lives in one static SucheSpaltenSettings
 * shared by every instance, and locking, unlocking, deleting and opening a patient go to the
 * database, events or the tab host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Data;
using System.Windows.Media;
using solbetix.Konfig;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using VELMEDOR.Core.View;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Database = solbetix.Model.Database;
using Window = System.Windows.Window;

namespace solbetix.ViewModel;

/// <summary>
/// Enthält die Logik für die erweiterte Suche.
/// </summary>
public class ErweiterteSucheViewModel : DbViewModel, ITabbedContent
{
    /// <summary>
    /// Column numbers passed as the parameter of SortListCommand; SortListExecute maps each one to
    /// the Patient property it sorts by.
    /// </summary>
    public const int SpaltePatNr = 1;
    public const int SpalteName = 2;
    public const int SpalteGeburtsdatum = 3;
    public const int SpalteGeschlecht = 4;
    public const int SpalteWohnort = 5;
    public const int SpalteKostenträger = 6;
    public const int SpalteVersNr = 7;
    public const int SpalteVertragstyp = 8;
    public const int SpalteErstanamnese = 9;
    public const int SpalteLetzterBesuch = 10;
    public const int SpalteKarteGelesen = 11;
    public const int SpalteBehandler = 12;
    public const int SpalteStartRuhezeit = 13;

    /// <summary>
    /// Settings file in App.KonfigDir; the static constructor loads it, and the same path is handed
    /// to the column dialog, after which the settings are read again.
    /// </summary>
    public const string KonfigFilename = "erwsuche.xml";

    /// <summary>
    /// Spalte, nach der zuletzt sortiert wurde (je nach View: SpaltePatNr, SpalteName, ..., SpalteStartRuhezeit).
    /// </summary>
    private int lastSortCol;

    /// <summary>
    /// Einstellungen, welche Spalten angezeigt werden sollen.
    /// </summary>
    private static readonly SucheSpaltenSettings spaltenSettings;

    /// <summary>
    /// The most recently started search; the completion handler ignores any other worker, and
    /// Disposing sets this to null.
    /// </summary>
    private BackgroundWorker worker;
    /// <summary>
    /// Loaded once from the application resources and shared by all instances as the tab icon.
    /// </summary>
    private static readonly ImageSource SucheIcon;

    /// <summary>
    /// Set through SetTabbedContentHost; opening a patient and closing the tab both use it, so it
    /// has to be set before those commands run.
    /// </summary>
    private ITabbedContentHost host;
    /// <summary>
    /// Holds the message of the last search that ended with an exception, or null after a search
    /// that returned patients.
    /// </summary>
    private string errorMessage;
    private int selQuartal;
    private int selJahr;
    private string ziffer;
    private bool mitIcdCode;
    private string icdCode;
    /// <summary>
    /// True when the chosen option waits for the Suchen command instead of running as soon as it is
    /// selected.
    /// </summary>
    private bool optionErfordertSuche;
    private int selSuchOption;
    private bool icdEingabeSichtbar;
    private bool ziffernEingabeSichtbar;
    private bool quartalAuswahlSichtbar;
    private ICollectionView suchergebnis;
    private Patient selPatient;
    private bool isBusy;

    /// <summary>
    /// Runs once, before the first instance is built, and needs Application.Current with a
    /// "SearchIcon" resource. The column settings are read here and kept for the whole process.
    /// </summary>
    static ErweiterteSucheViewModel()
    {
        SucheIcon = (ImageSource)Application.Current.Resources["SearchIcon"];
        spaltenSettings = new SucheSpaltenSettings(Path.Combine(App.KonfigDir, KonfigFilename));
        spaltenSettings.Load();
    }

    /// <summary>
    /// The CanExecute lambdas of the lock and unlock commands cast their parameter to Patient, so
    /// the view must bind them with a Patient. Sperren is enabled only for unlocked patients,
    /// Aktivieren only for locked ones, and Suchen only while no search is running.
    /// </summary>
    public ErweiterteSucheViewModel()
    {
        SortListCommand = new RelayCommand(SortListExecute);
        SuchenCommand = new RelayCommand(SuchenExecute, _ => !IsBusy);
        CloseCommand = new RelayCommand(OkCommandExecute);
        PatientÖffnenCommand = new RelayCommand(PatientÖffnenExecute);
        PatientAktivierenCommand = new RelayCommand(PatientAktivierenExecute, pat => ((Patient)pat).Gesperrt);
        PatientSperrenCommand = new RelayCommand(PatientSperrenExecute, pat => !((Patient)pat).Gesperrt);
        PatientLöschenCommand = new RelayCommand(PatientLöschenExecute);
        SpaltenAuswählenCommand = new RelayCommand(SpaltenAuswählenExecute);
        ExportCommand = new RelayCommand(ExportExecute);

        // The position of each text is the option number: the cases in SuchenExecute and the
        // ranges tested in the SelSuchOption setter rely on this exact order.
        SuchOptionen = new[]
        {
            "mit Karte, aber ohne Leistung",
            "mit Leistungsziffer",
            "mit ICD-Code",
            "in Ruhezeit",
            "mit Vertragstyp DEQ",
            "mit Vertragstyp DE",
            "mit Vertragstyp E",
            "mit Vertragstyp P",
            "mit Vertragstyp E-Diplom",
            "mit Vertragstyp IM",
            "allen Patienten",
            "enthalten in Quartalsabrechnung"
        };

        // Starts with the current quarter and year, so quarter-based searches can run without
        // input.
        var today = IntDate.Today;
        SelQuartal = today.Quartal;
        SelJahr = today.Year;

        // The field is set to -1 first so the setter below does not skip the value 0 as unchanged;
        // it thus sets the visibility flags. Option 0 waits for Suchen, so no search starts in the
        // constructor.
        selSuchOption = -1;
        SelSuchOption = 0;
    }

    private void ExportExecute(object obj)
    {
        // Before the first search there is no list to export.
        if (Suchergebnis == null)
        {
            return;
        }

        // The main window is the dialog owner; a cancelled dialog writes nothing.
        var dialog = new SaveFileDialog { Filter = "CSV Datei|*.csv", DefaultExt = "csv" };
        if (dialog.ShowDialog(MainViewModel.Current.View as Window).GetValueOrDefault())
        {
            // File.Create replaces any existing file of that name.
            using (var fout = File.Create(dialog.FileName))
            {
                // The header names 16 columns; each data line below writes them in the same order,
                // with street and house number joined by a space into the one Strasse field.
                using var wout = new StreamWriter(fout, Encoding.Latin1);
                wout.WriteLine(
                    "PatNr;Name;Vorname;Geburtsdatum;Geschlecht;Plz;Wohnort;Strasse;Kostenträger;VersNr;Vertragstyp;Erstanamnese;LetzterBesuch;KarteGelesen;Behandler;StartRuhezeit");
                // Doctors are loaded once before the loop. A BehandlerId of zero or below, or an
                // id with no matching doctor, gives an empty field.
                var aerzte = Db.GetAll<Arzt>().ToList();

                // Enumerating the collection view yields the rows in its current sort order, so
                // the file follows the sorting shown in the list.
                foreach (var item in Suchergebnis.OfType<Patient>())
                {
                    var behandler = item.BehandlerId > 0
                        ? aerzte.FirstOrDefault(a => a.Id == item.BehandlerId)?.NameMitTitel ?? ""
                        : "";

                    // Only DEQ and DE patients get a rest-period start, two years after
                    // ErsteLeistung through PlusYears; it stays empty when ErsteLeistung is null.
                    var startRuhezeit = "";
                    if (item.VertragsTyp == SelektivVertrag.DEQ.Kürzel || item.VertragsTyp == SelektivVertrag.DE.Kürzel)
                    {
                        if (!item.ErsteLeistung.IsNull) 
                            startRuhezeit = item.ErsteLeistung.PlusYears(2).ToString();
                    }
                    
                    wout.WriteLine($"{item.PatNr};{item.Nachname};{item.Vorname};" +
                                  $"{item.Geburtsdatum};{item.Geschlecht};" +
                                  $"{item.Plz};" +
                                  $"{item.Ort};{item.Strasse} {item.Hausnr};" +
                                  $"{item.Kostenträger};{item.VersNummer};" +
                                  $"{item.VertragsTyp};{item.Erstanamnese};{item.LetzterBesuch};" +
                                  $"{item.LetzteKarteGelesen};{behandler};{startRuhezeit}");
                }
                // The message is shown only after all lines are written.
                MessageBox(
                    $"Die Liste wurde unter dem Dateinamen '{dialog.FileName}' gespeichert.", "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// On OK the shared static settings are read again, so every instance sees the new columns, but
    /// only this instance raises SpaltenChanged for its view.
    /// </summary>
    private void SpaltenAuswählenExecute(object obj)
    {
        ViewModelBase vm = new SuchListeKonfigViewModel(Path.Combine(App.KonfigDir, KonfigFilename));
        vm.Title = "Erweiterte Suche: Spalten auswählen";
        vm.View = ViewService.CreateView(Application.Current.MainWindow as IViewBase, "SuchListeKonfigWindow");
        if (vm.View.ShowDialog().GetValueOrDefault())
        {
            spaltenSettings.Load();
            SpaltenChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Only asks for confirmation and passes the id on; the event handler does the deleting, and
    /// the row stays in Suchergebnis here.
    /// </summary>
    private void PatientLöschenExecute(object obj)
    {
        var pat = (Patient)obj;
        if (MessageBox($"Soll der Patient {pat.Nachname}, {pat.Vorname} wirklich gelöscht werden?", "Bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        PatientLöschenRequested?.Invoke(pat.Id);
    }

    /// <summary>
    /// After confirmation the flag is saved at once and PatientSperreGeändert lets listeners
    /// refresh.
    /// </summary>
    private void PatientSperrenExecute(object obj)
    {
        var pat = (Patient)obj;
        if (MessageBox($"Soll der Patient {pat.Nachname}, {pat.Vorname} wirklich gesperrt werden?", "Bestätigen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        pat.Gesperrt = true;
        Db.SaveObject(pat);
        PatientSperreGeändert?.Invoke(pat.Id);
    }

    /// <summary>
    /// Unlike locking, unlocking asks for no confirmation.
    /// </summary>
    private void PatientAktivierenExecute(object obj)
    {
        var pat = (Patient)obj;
        pat.Gesperrt = false;
        Db.SaveObject(pat);
        PatientSperreGeändert?.Invoke(pat.Id);
    }

    /// <summary>
    /// Falls back to the selected row when the parameter is not a Patient, so either one must be
    /// present.
    /// </summary>
    private void PatientÖffnenExecute(object obj)
    {
        var pat = obj as Patient ?? SelPatient;
        host.PatientAnzeigen(pat.Id, true, false);
    }

    private void SortListExecute(object obj)
    {
        if (Suchergebnis == null)
        {
            return;
        }

        // lastSortCol holds col + 1 after an ascending sort and 0 after a descending one. Example:
        // clicking Name (2) sorts ascending and stores 3; clicking it again finds 2 + 1 == 3,
        // sorts descending and stores 0; a third click sorts ascending again.
        var col = (int)obj;
        var dir = col + 1 == lastSortCol ? ListSortDirection.Descending : ListSortDirection.Ascending;
        lastSortCol = (dir == ListSortDirection.Descending) ? 0 : col + 1;


        // Each case replaces the whole sort with one key. A column number outside 1 to 13 leaves
        // the sort unchanged, though lastSortCol has already been updated. Behandler sorts by id,
        // not by name, and StartRuhezeit by ErsteLeistung, which keeps the same order as the date
        // two years later.
        switch (col)
        {
            case SpaltePatNr:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("PatNr", dir));
                break;
            case SpalteName:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("NameVornameMitTitel", dir));
                break;
            case SpalteGeburtsdatum:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("Geburtsdatum", dir));
                break;
            case SpalteGeschlecht:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("Geschlecht", dir));
                break;
            case SpalteWohnort:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("Ort", dir));
                break;
            case SpalteKostenträger:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("Kostenträger", dir));
                break;
            case SpalteVersNr:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("VersNummer", dir));
                break;
            case SpalteVertragstyp:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("VertragsTyp", dir));
                break;
            case SpalteErstanamnese:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("Erstanamnese", dir));
                break;
            case SpalteLetzterBesuch:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("LetzterBesuch", dir));
                break;
            case SpalteKarteGelesen:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("LetzteKarteGelesen", dir));
                break;
            case SpalteBehandler:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("BehandlerId", dir));
                break;
            case SpalteStartRuhezeit:
                Suchergebnis.SortDescriptions.Clear();
                Suchergebnis.SortDescriptions.Add(new SortDescription("ErsteLeistung", dir));
                break;
        }
    }


    /// <summary>
    /// The worker is not cancelled; a running query goes on to its end and its result is then
    /// dropped.
    /// </summary>
    protected override void Disposing()
    {
        worker = null; // drop this reference
    }

    /// <summary>
    /// Accepts quarters 1 to 4 and years 1901 to 2099; otherwise shows an error and returns false.
    /// </summary>
    private bool IsQuartalOk()
    {
        var okay = SelQuartal > 0 && SelQuartal < 5 && SelJahr > 1900 && SelJahr < 2100;
        if (!okay) MessageBox("Bitte geben Sie zuerst ein gültiges Quartal an.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        return okay;
    }

    /// <summary>
    /// Finds patients with a Schein whose gueltigbis equals the quarter's last day and which
    /// already belongs to a billing run (abrechnungid above zero); distinct keeps patients with
    /// several such Scheine to one row.
    /// </summary>
    private IEnumerable<Patient> SuchePatientenInAbrechnung(IntDate datum)
    {
        var ende = datum.QuartalEnde;
        var sql = "select distinct patient.* from schein join patient on patient.id = schein.patientid " +
                  $"where schein.gueltigbis={ende.Value} and schein.abrechnungid > 0";
        return LadePatientenMitSql(sql);
    }

    /// <summary>
    /// The date limits sit in the join condition of the left join, so services outside the quarter
    /// do not count, and "leistung.id is null" keeps only patients with a card read in the quarter
    /// but no service in it. Placed in the where clause, these limits would drop exactly the rows
    /// with no match. patient.* must stay first because the loader reads the id from column 0.
    /// </summary>
    private IEnumerable<Patient> SucheNachKartenOhneLeistung(IntDate datum)
    {
        var quartalStart = datum.QuartalStart;
        var quartalEnde = datum.QuartalEnde;
        var sql = "select distinct patient.*, leistung.id from einlesevorgang join kostentraeger on kostentraeger.id = einlesevorgang.kostentraegerid join patient on patient.id = kostentraeger.patientid " +
                  "left join leistung on leistung.patientid = patient.id " +
                  $"and leistung.datum >= {quartalStart.Value} and leistung.datum <= {quartalEnde.Value} " +
                  $"where einlesevorgang.datum >= {quartalStart.Value} and einlesevorgang.datum <= {quartalEnde.Value} " +
                  "and leistung.id is null";
        return LadePatientenMitSql(sql);
    }

    /// <summary>
    /// Each call replaces worker, so only the newest search reaches the view. proc runs on the
    /// worker thread, and search methods that read SelJahr and SelQuartal read them there, when
    /// they run, not when the search is started.
    /// </summary>
    private void StartSearch<T>(Func<T, IEnumerable<Patient>> proc, T param = default)
    {
        IsBusy = true;
        worker = new BackgroundWorker();
        worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
        worker.DoWork += (_, ea) =>
        {
            try
            {
                // A thrown exception turns into its message as a string result, which the
                // completion handler tells apart from a patient list.
                ea.Result = proc(param);
            }
            catch (Exception ex)
            {
                // The message is this search's result, so a search running alongside cannot
                // take or clear it.
                ea.Result = ex.Message;
            }
        };
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// BackgroundWorker raises this on the thread that started it, here the UI thread, so bound
    /// properties may be set directly.
    /// </summary>
    private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // Disposing sets worker to null. A search that finishes after disposal, or after a later
        // search was started, is therefore ignored instead of touching the view.
        if (worker == null || sender != worker) return; // viewmodel was disposed in the meantime
        // Setting IsBusy to false enables SuchenCommand again.
        IsBusy = false;
        // A string result means the search failed.
        errorMessage = e.Result as string;
        if (errorMessage != null)
        {
            MessageBox(errorMessage, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var result = (IEnumerable<Patient>)e.Result;
        // Without a result the previous result list stays in place.
        if (result != null) Suchergebnis = CollectionViewSource.GetDefaultView(result);
    }

    /// <summary>
    /// obj is not used. Options 0 to 2 and 11 check the quarter first; options 3 to 10 run without
    /// one.
    /// </summary>
    private void SuchenExecute(object obj)
    {
        switch (SelSuchOption)
        {
            case 0: // Suche mit Karte, aber ohne Leistung
            {
                if (!IsQuartalOk()) return;
                // SelQuartal * 3 - 2 gives the first month of the quarter: quarter 1 gives month
                // 1, quarter 2 gives 4, quarter 3 gives 7, quarter 4 gives 10.
                var datum = new IntDate(SelJahr, SelQuartal * 3 - 2, 1);
                StartSearch(SucheNachKartenOhneLeistung, datum);
            }
                break;
            case 1: //Suche mit Leistungsziffer
            {
                if (!IsQuartalOk()) return;
                // Ziffer and IcdCode are passed as they are when the search starts, while the
                // quarter is read again inside the search method.
                StartSearch(SucheNachLeistungsziffer, Ziffer);
            }
                break;
            case 2: //Suche mit Diagnosekode
            {
                if (!IsQuartalOk()) return;
                StartSearch(SucheNachDiagnose, IcdCode);
            }
                break;
            case 3: //Suche in Ruhezeit
                // The type argument is given explicitly because a bare null leaves T with nothing
                // to infer from.
                StartSearch<string>(SuchePatientenInRuhezeit, null);
                break;
            case 4: //Suche mit Vertragstyp
                // Options 4 to 9 differ only in the contract abbreviation passed on.
                StartSearch(SuchePatientenMitVertragsTyp, SelektivVertrag.DEQ.Kürzel);
                break;
            case 5: //Suche mit Vertragstyp
                StartSearch(SuchePatientenMitVertragsTyp, SelektivVertrag.DE.Kürzel);
                break;
            case 6: //Suche mit Vertragstyp
                StartSearch(SuchePatientenMitVertragsTyp, SelektivVertrag.E.Kürzel);
                break;
            case 7: //Suche mit Vertragstyp
                StartSearch(SuchePatientenMitVertragsTyp, SelektivVertrag.P.Kürzel);
                break;
            case 8: //Suche mit Vertragstyp
                StartSearch(SuchePatientenMitVertragsTyp, SelektivVertrag.ED.Kürzel);
                break;
            case 9: //Suche mit Vertragstyp
                StartSearch(SuchePatientenMitVertragsTyp, SelektivVertrag.IM.Kürzel);
                break;
            case 10: //Suche alle Patienten
                StartSearch<string>(SucheAllePatienten, null);
                break;
            case 11: // Suche enthalten in Abrechnung
                if (!IsQuartalOk()) return;
                var start = new IntDate(SelJahr, SelQuartal * 3 - 2, 1);
                StartSearch(SuchePatientenInAbrechnung, start);
                break;
        }
    }

    /// <summary>
    /// Where is deferred, so the Aktiv filter runs only when the collection view enumerates the
    /// result on the UI thread.
    /// </summary>
    private IEnumerable<Patient> SucheAllePatienten(string _)
    {
        return Db.GetAll<Patient>(null,null,null).Where(p => p.Aktiv);
    }

    /// <summary>
    /// The abbreviation goes in as a parameter. A null one becomes DBNull, and "= NULL" is never
    /// true in SQL, so that search finds nothing. Inactive patients are not filtered out here.
    /// </summary>
    private IEnumerable<Patient> SuchePatientenMitVertragsTyp(string vertragsKürzel)
    {
        return Db.GetAll<Patient>("vertragstyp=@vertragstyp",
            new[] { new SqliteParameter("@vertragstyp", (object)vertragsKürzel ?? DBNull.Value) }, null);
    }

    /// <summary>
    /// von is three years and bis two years before today, so only patients whose first service lies
    /// after the one and on or before the other are found; their rest-period start, two years after
    /// that service as in the export, falls within the last year.
    /// </summary>
    private IEnumerable<Patient> SuchePatientenInRuhezeit(string _)
    {
        var result = new List<Patient>();

        var von = IntDate.Today.PlusYears(-3);
        var bis = von.PlusYears(1); // Zeitspanne 4 Quartale

        var sql =
            $"select * from patient where ersteleistung > {von.Value} and ersteleistung <= {bis.Value}";
        Db.Execute(sql, reader =>
        {
            // Same loading as in LadePatientenMitSql: the id comes from the first column, and the
            // rest from LoadFromReader.
            var pat = new Patient { Id = reader.GetInt32(0) };
            pat.LoadFromReader(reader);
            result.Add(pat);
        });

        return result;
    }

    /// <summary>
    /// Builds the list at once, so all rows are read on the worker thread; the query must put
    /// patient.* first, because the id is read from column 0.
    /// </summary>
    private IEnumerable<Patient> LadePatientenMitSql(string sql)
    {
        var result = new List<Patient>();
        Db.Execute(sql, reader =>
        {
            var pat = new Patient { Id = reader.GetInt32(0) };
            pat.LoadFromReader(reader);
            result.Add(pat);
        });

        return result;
    }

    /// <summary>
    /// The code goes into a quoted SQL literal with single quotes doubled. Only active patients
    /// with a diagnosis dated inside the chosen quarter count.
    /// </summary>
    private IEnumerable<Patient> SucheNachDiagnose(string icd)
    {
        var datum = new IntDate(SelJahr, SelQuartal * 3 - 2, 1);
        var ende = datum.QuartalEnde;

        var sql = "select distinct patient.* from diagnose join patient on patient.id = diagnose.patientid where " +
                  $"diagnose.code='{icd?.Replace("'", "''")}' and patient.aktiv = 1 and diagnose.datum >= {datum.Value} and diagnose.datum <= {ende.Value}";

        return LadePatientenMitSql(sql);
    }

    /// <summary>
    /// With a null or empty Ziffer the code condition is left out, so every active patient with any
    /// service in the quarter is found.
    /// </summary>
    private IEnumerable<Patient> SucheNachLeistungsziffer(string gnr)
    {
        var datum = new IntDate(SelJahr, SelQuartal * 3 - 2, 1);
        var ende = datum.QuartalEnde;

        var sql = "select distinct patient.* from leistung join patient on patient.id = leistung.patientid where ";
        if (!string.IsNullOrEmpty(gnr))
            sql += $"leistung.code='{gnr.Replace("'", "''")}' and ";
        sql += $"patient.aktiv = 1 and leistung.datum >= {datum.Value} and leistung.datum <= {ende.Value}";

        return LadePatientenMitSql(sql);
    }

    /// <summary>
    /// Asks the host to close this tab.
    /// </summary>
    private void OkCommandExecute(object obj)
    {
        host.CloseTabPage(this);
    }

    /// <summary>
    /// Ausgewähltes Quartal im GUI
    /// </summary>
    public int SelQuartal
    {
        get { return selQuartal; }
        set
        {
            if (selQuartal == value) return;
            selQuartal = value;
            OnPropertyChanged(nameof(SelQuartal));
        }
    }

    /// <summary>
    /// Ausgewähltes Jahr im GUI
    /// </summary>
    public int SelJahr
    {
        get { return selJahr; }
        set
        {
            if (selJahr == value) return;
            selJahr = value;
            OnPropertyChanged(nameof(SelJahr));
        }
    }

    /// <summary>
    /// Eingegebene Leistungsziffer
    /// </summary>
    public string Ziffer
    {
        get { return ziffer; }
        set
        {
            if (ziffer == value) return;
            ziffer = value;
            OnPropertyChanged(nameof(Ziffer));
        }
    }

    /// <summary>
    /// Ob die Suche mit ICD-Code durchgeführt werden soll
    /// </summary>
    public bool MitIcdCode
    {
        get { return mitIcdCode; }
        set
        {
            if (mitIcdCode == value) return;
            mitIcdCode = value;
            OnPropertyChanged(nameof(MitIcdCode));
        }
    }

    /// <summary>
    /// Eingegebener ICD-Code
    /// </summary>
    public string IcdCode
    {
        get { return icdCode; }
        set
        {
            if (icdCode == value) return;
            icdCode = value;
            OnPropertyChanged(nameof(IcdCode));
        }
    }

    /// <inheritdoc />
    public void SetTabbedContentHost(ITabbedContentHost contentHost)
    {
        host = contentHost;
    }

    /// <inheritdoc />
    public string HeaderText
    {
        get { return "Erweiterte Suche"; }
    }

    /// <inheritdoc />
    public ImageSource HeaderIcon
    {
        get { return SucheIcon; }
    }

    /// <summary>
    /// Über diesen Befehl wird die Seite geschlossen.
    /// </summary>
    public RelayCommand CloseCommand { get; }

    /// <inheritdoc />
    public void NotifyTabActivated()
    {
    }

    public bool OptionErfordertSuche
    {
        get { return optionErfordertSuche; }
        set
        {
            if (optionErfordertSuche == value) return;
            optionErfordertSuche = value;
            OnPropertyChanged(nameof(OptionErfordertSuche));
        }
    }

    /// <summary>
    /// Verschiedene Suchoptionen.
    /// </summary>
    public IEnumerable<string> SuchOptionen { get; }

    /// <summary>
    /// Ausgewählte Suchoption
    /// </summary>
    public int SelSuchOption
    {
        get { return selSuchOption; }
        set
        {
            if (selSuchOption == value) return;
            selSuchOption = value;
            OnPropertyChanged(nameof(SelSuchOption));
            // Options 0 to 2 and 11 show the quarter choice, 1 the number field and 2 the ICD
            // field. Options 0 to 2, 10 and 11 wait for Suchen; for example selecting 4 (DEQ)
            // hides every input and starts the search at once.
            QuartalAuswahlSichtbar = selSuchOption < 3 || selSuchOption == 11;
            ZiffernEingabeSichtbar = selSuchOption == 1;
            IcdEingabeSichtbar = selSuchOption == 2;
            OptionErfordertSuche = selSuchOption < 3 || selSuchOption > 9;

            // Calls SuchenExecute directly rather than through SuchenCommand, so IsBusy does not
            // hold it back; the completion handler then keeps only the newest search.
            if (!OptionErfordertSuche)
                SuchenExecute(null);
        }
    }

    /// <summary>
    /// True, wenn das IcdEingabeBox-Fenster angezeigt werden soll
    /// </summary>
    public bool IcdEingabeSichtbar
    {
        get { return icdEingabeSichtbar; }
        set
        {
            if (icdEingabeSichtbar == value) return;
            icdEingabeSichtbar = value;
            OnPropertyChanged(nameof(IcdEingabeSichtbar));
        }
    }

    /// <summary>
    /// True, wenn das ZiffernEingabeBox-Fenster angezeigt werden soll
    /// </summary>
    public bool ZiffernEingabeSichtbar
    {
        get { return ziffernEingabeSichtbar; }
        set
        {
            if (ziffernEingabeSichtbar == value) return;
            ziffernEingabeSichtbar = value;
            OnPropertyChanged(nameof(ZiffernEingabeSichtbar));
        }
    }

    /// <summary>
    /// True, wenn das Quartal/Jahr-Auswahlfenster angezeigt werden soll
    /// </summary>
    public bool QuartalAuswahlSichtbar
    {
        get { return quartalAuswahlSichtbar; }
        private set
        {
            if (quartalAuswahlSichtbar == value) return;
            quartalAuswahlSichtbar = value;
            OnPropertyChanged(nameof(QuartalAuswahlSichtbar));
        }
    }

    /// <summary>
    /// Über diesen Befehl wird die Suche angestoßen.
    /// </summary>
    public RelayCommand SuchenCommand { get; }

    /// <summary>die Suchergebnisse</summary>
    public ICollectionView Suchergebnis
    {
        get { return suchergebnis; }
        set
        {
            // A new result list clears the selection, since the old patient may not be in it.
            if (suchergebnis == value) return;
            suchergebnis = value;
            SelPatient = null;
            OnPropertyChanged(nameof(Suchergebnis));
        }
    }

    /// <summary>
    /// Der in der Liste ausgewählte Patient
    /// </summary>
    public Patient SelPatient
    {
        get { return selPatient; }
        set
        {
            if (selPatient == value) return;
            selPatient = value;
            OnPropertyChanged(nameof(SelPatient));
        }
    }

    /// <summary>
    /// Gibt an, ob der Rechner gerade beschäftigt ist.
    /// </summary>
    public bool IsBusy
    {
        get { return isBusy; }
        set
        {
            if (isBusy == value) return;
            isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            // Lets the view re-query whether Suchen may run, as its CanExecute depends on IsBusy.
            SuchenCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Verwaltung der in der Suche anzuzeigenden Spalten
    /// </summary>
    public SucheSpaltenSettings SpaltenSettings
    {
        // Returns the static instance, so every tab shows the same column settings.
        get { return spaltenSettings; }
    }

    /// <summary>
    ///  Sortierung der Suchergebnis-Liste anpassen
    /// </summary>
    public RelayCommand SortListCommand { get; }

    /// <summary>
    /// Öffnet den Patienten
    /// </summary>
    public RelayCommand PatientÖffnenCommand { get; }

    /// <summary>
    /// Sperrt den Patienten
    /// </summary>
    public RelayCommand PatientSperrenCommand { get; }

    /// <summary>
    /// Entsperrt den Patienten
    /// </summary>
    public RelayCommand PatientAktivierenCommand { get; }

    /// <summary>
    /// Löscht den Patienten
    /// </summary>
    public RelayCommand PatientLöschenCommand { get; }

    /// <summary>
    /// Anzuzeigende Spalten wählen
    /// </summary>
    public RelayCommand SpaltenAuswählenCommand { get; }

    /// <summary>
    /// Die Suchergebnisse als CSV-Datei exportieren
    /// </summary>
    public RelayCommand ExportCommand { get; }

    /// <summary>
    /// Dieses Ereignis wird ausgelöst, wenn das Löschen eines Patienten angefordert wird.
    /// </summary>
    public event PatientSuchViewModel.PatientAusgewähltEvent PatientLöschenRequested;

    /// <summary>
    /// Dieses Ereignis wird ausgelöst, wenn der Sperrstatus eines Patienten geändert wurde.
    /// </summary>
    public event PatientSuchViewModel.PatientAusgewähltEvent PatientSperreGeändert;

    /// <summary>
    /// Dieses Event wird aufgerufen, wenn die anzuzeigenden Felder geändert wurden
    /// </summary>
    public event EventHandler SpaltenChanged;
}
