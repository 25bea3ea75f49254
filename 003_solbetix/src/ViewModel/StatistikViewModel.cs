/*
 * Computes billing statistics for one doctor over a chosen quarter, month or whole year, then
 * shows, sorts, prints and exports them as CSV. Choosing a year or period sets QuartalJahrChanged,
 * which enables StatistikBerechnenCommand. That command starts a BackgroundWorker that runs
 * BerechneStatistik. BerechneStatistik loads the doctor's services and diagnoses for the range,
 * builds one row list per section and hands each list to WorkerOnProgressChanged through
 * ReportProgress, using a stage number. The handler stores each list as an ICollectionView with a
 * default sort; the sort commands and grids then act on it. A run that completes without error
 * sets wurdeBerechnet, which unlocks printing.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using solbetix.Converter;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Print;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;
using MessageBoxResult = VELMEDOR.Core.ViewModel.MessageBoxResult;

namespace solbetix.ViewModel;

public class StatistikViewModel : DbDialogViewModel
{
    /// <summary>
    /// Passed to OptionalMessageViewModel.ShowOptionalMessage to identify the hint that
    /// PatientItemDoubleClicked shows after a patient is opened.
    /// </summary>
    private const int DontShowAgainMessageId = 7751;
    /// <summary>
    /// Becomes true only when the last worker run finished with no error. AllesDruckenCommand's
    /// CanExecute reads it together with !IsBusy, so a failed or cancelled run keeps printing
    /// disabled.
    /// </summary>
    private bool wurdeBerechnet;
    public Arzt Arzt { get; }
    /// <summary>
    /// Loaded once per view model from entgelt.xml in App.KonfigDir. BerechneStatistik's Vergütung
    /// stage asks it for each Schein's contract: a flat fee, or an amount per service code.
    /// </summary>
    private readonly EntgeltKatalog entgeltKatalog;
    /// <summary>
    /// The worker of the run in progress, or null when idle. BerechneStatistik publishes its
    /// results through worker?.ReportProgress, so once this is null the remaining stages are
    /// computed but never shown.
    /// </summary>
    private BackgroundWorker worker;
    /// <summary>
    /// Captured in the constructor so the worker thread can show the missing-contract warning on
    /// the thread that created this view model, and can wait for the answer.
    /// </summary>
    private readonly Dispatcher dispatcher;

    public const string ViewName = "StatistikWindow";
    private ICollectionView übersichtScheine;

    /// <summary>
    /// CanExecute needs both !IsBusy and QuartalJahrChanged. The setters of both properties call
    /// RaiseCanExecuteChanged on this command.
    /// </summary>
    public RelayCommand StatistikBerechnenCommand { get; }
    /// <summary>
    /// Every sort command expects the clicked column's index as an int parameter, because the
    /// handlers cast it with (int)obj. An index with no matching case leaves the current sort
    /// unchanged.
    /// </summary>
    public ICommand SortÜbersichtLeistungenCommand { get; }
    public ICommand SortÜbersichtDiagnosenCommand { get; }
    public ICommand SortAlleLeistungenCommand { get; }
    public ICommand SortAlleDiagnosenCommand { get; }
    public ICommand SortVergütungenCommand { get; }
    public ICommand SortPrüfzeitenCommand { get; }
    public RelayCommand SortScheineCommand { get; }

    public RelayCommand AllesDruckenCommand { get; }
    /// <summary>
    /// Each CSV command exports the current collection view of one section. It returns silently
    /// while that view is null (nothing computed yet) or empty.
    /// </summary>
    public RelayCommand LeistungenCsvExportCommand { get; }
    public RelayCommand DiagnosenCsvExportCommand { get; }
    public RelayCommand PrüfzeitenCsvExportCommand { get; }
    public RelayCommand VergütungCsvExportCommand { get; }
    public RelayCommand ScheineCsvExportCommand { get; }

    /// <summary>
    /// Raised by PatientItemDoubleClicked with the patient id. Subscribers decide what opening the
    /// patient means.
    /// </summary>
    public event EventHandler<PatÖffnenEventArgs> PatientÖffnenRequested;

    /// <summary>
    /// Builds the commands, loads the doctor and the contract catalog, and preselects the current
    /// year and quarter. The selection setters run last, after every command exists.
    /// </summary>
    public StatistikViewModel(int arztId)
    {
        // Dispatcher.CurrentDispatcher belongs to the calling thread. The worker later shows
        // message boxes through this dispatcher, so they appear on the constructor's thread.
        dispatcher = Dispatcher.CurrentDispatcher;
        // The backing field is written directly, because no binding listens yet during
        // construction.
        nochNieBerechnet = true;
        entgeltKatalog = new EntgeltKatalog(Path.Combine(App.KonfigDir, "entgelt.xml"));

        SortÜbersichtLeistungenCommand = new RelayCommand(SortÜbersichtLeistungenExecute);
        SortÜbersichtDiagnosenCommand = new RelayCommand(SortÜbersichtDiagnosenExecute);
        SortAlleLeistungenCommand = new RelayCommand(SortAlleLeistungenExecute);
        SortAlleDiagnosenCommand = new RelayCommand(SortAlleDiagnosenExecute);
        SortVergütungenCommand = new RelayCommand(SortVergütungenExecute);
        SortPrüfzeitenCommand = new RelayCommand(SortPrüfzeitenExecute);
        SortScheineCommand = new RelayCommand(SortScheineExecute);
        // Printing reads the collection views filled by a finished run. So it is allowed only
        // after a run with no error and while no new run is active.
        AllesDruckenCommand = new RelayCommand(AllesDruckenExecute, o => wurdeBerechnet && !IsBusy);
        LeistungenCsvExportCommand = new RelayCommand(LeistungenCsvExportExecute);
        DiagnosenCsvExportCommand = new RelayCommand(DiagnosenCsvExportExecute);
        PrüfzeitenCsvExportCommand = new RelayCommand(PrüfzeitenCsvExportExecute);
        VergütungCsvExportCommand = new RelayCommand(VergütungCsvExportExecute);
        ScheineCsvExportCommand = new RelayCommand(ScheineCsvExportExecute);
        // This must be assigned before SelJahr and SelZeitraumIndex are set below. Their setters
        // set QuartalJahrChanged, whose setter calls
        // StatistikBerechnenCommand.RaiseCanExecuteChanged(), and that call would fail on a null
        // command.
        StatistikBerechnenCommand = new RelayCommand(StatistikBerechnenExecute, o => !IsBusy && QuartalJahrChanged);

        Arzt = Db.Get<Arzt>(arztId);
        // The index layout is relied on elsewhere: 0–3 are quarters, 4–15 are January to December,
        // and 16 is the whole year. BerechneStatistik derives the date range from the index, and
        // AllesDruckenExecute uses it for the title.
        Zeitraum = new[] { "Q1", "Q2", "Q3", "Q4", "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November", "Dezember", "Gesamtjahr" };
        var year = DateTime.UtcNow.Year;
        // The current UTC year and the nine years before it, newest first. For a year Y this gives
        // Y, Y−1, …, Y−9.
        Jahre = Enumerable.Range(year - 9, 10).Reverse();
        // selJahr starts at 0, so this assignment always counts as a change. It sets
        // QuartalJahrChanged, so the compute command is enabled as soon as the window opens.
        SelJahr = year;
        // Preselects the current quarter: months 1–3 give 0, 4–6 give 1, and so on. For example,
        // month 8 gives (8−1)/3 = 2, which is Q3.
        SelZeitraumIndex = (DateTime.UtcNow.Month - 1) / 3;
    }

    /// <summary>
    /// Lets the user pick sections and a printer in a dialog, builds an A4 FlowDocument from the
    /// current collection views, and prints it. Each table is filled by enumerating its view, so
    /// rows print in the sort order currently shown in the grids.
    /// </summary>
    private void AllesDruckenExecute(object obj)
    {
        using var allesDruckenVM = new StatistikDruckenViewModel();
        allesDruckenVM.View = ViewService.CreateView(View, "StatistikDruckenWindow");
        // A cancelled or closed dialog returns false or null, and both end the method without
        // printing.
        var success = allesDruckenVM.View.ShowDialog().GetValueOrDefault();
        if (!success)
        {
            return;
        }

        // WPF lengths are in 1/96 inch. 793.70 × 1122.52 is 210 × 297 mm (A4), and the padding of
        // 56.69 is 15 mm. An infinite ColumnWidth with IsColumnWidthFlexible keeps the text in a
        // single column.
        var doc = new FlowDocument
        {
            PageHeight = 1122.51968503937,
            PageWidth = 793.7007874015748,
            PagePadding = new Thickness(56.69291338582677),
            ColumnGap = 0,
            ColumnWidth = double.PositiveInfinity,
            IsColumnWidthFlexible = true,
            FontFamily = new FontFamily("Arial"),
            FontSize = 11
        };

        // The selected index picks the period label for the title, using the same list the
        // selection box shows.
        var zeitraum = Zeitraum.ToArray()[SelZeitraumIndex];
        var p = new Paragraph(new Run("SOLBETIX Abrechnungsstatistik für " + zeitraum + " " + SelJahr)) { FontSize = 20, Margin = new Thickness(0) };
        doc.Blocks.Add(p);
        // 7.559 units is 2 mm of space above each subtitle line.
        p = new Paragraph(new Run(Arzt.NameMitTitel + " (" + Arzt.Lanr + ")")) { FontSize = 14, Margin = new Thickness(0, 7.559055118110237, 0, 0) };
        doc.Blocks.Add(p);
        p = new Paragraph(new Run("erstellt am " + DateTime.Now.ToLongDateString())) { Margin = new Thickness(0, 7.559055118110237, 0, 0) };
        doc.Blocks.Add(p);

        if (allesDruckenVM.ZusammenfassungLeistungen)
        {
            // The margins are 10 mm above and 5 mm below each section heading. KeepWithNext keeps
            // the heading on the same page as the first rows of its table.
            p = new Paragraph(new Run("Übersicht Leistungen")) { FontSize = 14, Margin = new Thickness(0, 37.79527559055118, 0, 18.89763779527559), KeepWithNext = true };
            doc.Blocks.Add(p);

            // The order of the header entries must match the case numbers in Selector, because
            // AddTableToFlowDocument passes the column position as i. A new column needs both a
            // header entry and a case.
            var headers = new List<Tuple<string, double>> { new Tuple<string, double>("Vertrag", 1.5), new Tuple<string, double>("Ziffer", 2.5), new Tuple<string, double>("Text", 12.5), new Tuple<string, double>("Anzahl", 1.5) };
            // A static local function cannot capture the surrounding state. Any index beyond the
            // defined columns yields an empty cell through the default case.
            static string Selector(LeistungAnzahlInfo data, int i)
            {
                string text;
                switch (i)
                {
                    case 0:
                        text = data.Vertrag;
                        break;
                    case 1:
                        text = data.Code;
                        break;
                    case 2:
                        text = data.Beschreibung;
                        break;
                    case 3:
                        text = data.Anzahl.ToString();
                        break;
                    default:
                        text = string.Empty;
                        break;
                }

                return text;
            }

            // Cast enumerates the ICollectionView in its current sort order. The view is a
            // non-null ÜbersichtLeistungen only after a run, which the command's CanExecute
            // requires.
            AusdruckHelper.AddTableToFlowDocument(doc, 11, ÜbersichtLeistungen.Cast<LeistungAnzahlInfo>(), headers, Selector);
        }

        if (allesDruckenVM.ZusammenfassungDiagnosen)
        {
            p = new Paragraph(new Run("Übersicht Diagnosen")) { FontSize = 14, Margin = new Thickness(0, 37.79527559055118, 0, 18.89763779527559), KeepWithNext = true };
            doc.Blocks.Add(p);

            var headers = new List<Tuple<string, double>> { new Tuple<string, double>("ICD", 4), new Tuple<string, double>("Text", 12.5), new Tuple<string, double>("Anzahl", 1.5) };
            static string Selector(DiagnoseAnzahlInfo data, int i)
            {
                string text;
                switch (i)
                {
                    case 0:
                        text = data.Code;
                        break;
                    case 1:
                        text = data.Beschreibung;
                        break;
                    case 2:
                        text = data.Anzahl.ToString();
                        break;
                    default:
                        text = string.Empty;
                        break;
                }

                return text;
            }

            AusdruckHelper.AddTableToFlowDocument(doc, 11, ÜbersichtDiagnosen.Cast<DiagnoseAnzahlInfo>(), headers, Selector);
        }

        if (allesDruckenVM.EinzelneLeistungen)
        {
            p = new Paragraph(new Run("Einzelne Leistungen")) { FontSize = 14, Margin = new Thickness(0, 37.79527559055118, 0, 18.89763779527559), KeepWithNext = true };
            doc.Blocks.Add(p);

            // The detail table has seven columns. Each Selector case below turns one
            // LeistungDetailInfo member into cell text.
            var headers = new List<Tuple<string, double>> { new Tuple<string, double>("Datum", 1.4), new Tuple<string, double>("Ziffer", 1), new Tuple<string, double>("Beschreibung", 5), new Tuple<string, double>("Patient", 4), new Tuple<string, double>("VT", .8), new Tuple<string, double>("Kostenträger", 4.3), new Tuple<string, double>("Abg.", .5) };
            static string Selector(LeistungDetailInfo data, int i)
            {
                string text;
                switch (i)
                {
                    case 0:
                        // The cell text is whatever IntDate.ToString returns. The CSV export's
                        // IntDateConverter uses the same call, so print and file agree.
                        text = data.Datum.ToString();
                        break;
                    case 1:
                        text = data.Code;
                        break;
                    case 2:
                        text = data.Beschreibung;
                        break;
                    case 3:
                        text = data.Patient;
                        break;
                    case 4:
                        text = data.Vertragstyp;
                        break;
                    case 5:
                        text = data.Kostenträger;
                        break;
                    case 6:
                        // Booleans are printed as Ja or Nein, which matches BoolConverter in the
                        // CSV maps.
                        text = data.Abgerechnet ? "Ja" : "Nein";
                        break;
                    default:
                        text = string.Empty;
                        break;
                }

                return text;
            }

            AusdruckHelper.AddTableToFlowDocument(doc, 9, AlleLeistungen.Cast<LeistungDetailInfo>(), headers, Selector);
        }

        if (allesDruckenVM.EinzelneDiagnosen)
        {
            p = new Paragraph(new Run("Einzelne Diagnosen")) { FontSize = 14, Margin = new Thickness(0, 37.79527559055118, 0, 18.89763779527559), KeepWithNext = true };
            doc.Blocks.Add(p);

            // Unlike the services table, this one has no Abg. column, because DiagnoseDetailInfo
            // carries no billing flag.
            var headers = new List<Tuple<string, double>> { new Tuple<string, double>("Datum", 1.4), new Tuple<string, double>("ICD", 1.5), new Tuple<string, double>("Beschreibung", 5), new Tuple<string, double>("Patient", 4), new Tuple<string, double>("VT", .8), new Tuple<string, double>("Kostenträger", 4.3) };
            static string Selector(DiagnoseDetailInfo data, int i)
            {
                string text;
                switch (i)
                {
                    case 0:
                        text = data.Datum.ToString();
                        break;
                    case 1:
                        text = data.Code;
                        break;
                    case 2:
                        text = data.Beschreibung;
                        break;
                    case 3:
                        text = data.Patient;
                        break;
                    case 4:
                        text = data.Vertragstyp;
                        break;
                    case 5:
                        text = data.Kostenträger;
                        break;
                    default:
                        text = string.Empty;
                        break;
                }

                return text;
            }

            AusdruckHelper.AddTableToFlowDocument(doc, 9, AlleDiagnosen.Cast<DiagnoseDetailInfo>(), headers, Selector);
        }

        if (allesDruckenVM.Leistungsvergütung)
        {
            p = new Paragraph(new Run("Vergütung")) { FontSize = 14, Margin = new Thickness(0, 37.79527559055118, 0, 18.89763779527559), KeepWithNext = true };
            doc.Blocks.Add(p);

            // Materialised once, so the table and the optional sum below use the same rows in the
            // same order.
            var entgeltList = Vergütungen.Cast<EntgeltInfo>().ToList();
            var headers = new List<Tuple<string, double>> { new Tuple<string, double>("Quartal", 1.5), new Tuple<string, double>("Bezeichnung", 6), new Tuple<string, double>("Patient", 4.5), new Tuple<string, double>("Vertrag", 1), new Tuple<string, double>("Vertretung", 1.2), new Tuple<string, double>("Betrag", 1.2), new Tuple<string, double>("Abg.", 1.2) };
            static string Selector(EntgeltInfo data, int i)
            {
                string text;
                switch (i)
                {
                    case 0:
                        text = data.Quartal;
                        break;
                    case 1:
                        text = data.Leistung;
                        break;
                    case 2:
                        text = data.Patient;
                        break;
                    case 3:
                        text = data.Vertrag;
                        break;
                    case 4:
                        text = data.Vertretung ? "Ja" : "Nein";
                        break;
                    case 5:
                        // The currency format follows the current UI culture for both symbol and
                        // separators.
                        text = data.Betrag.ToString("C", CultureInfo.CurrentCulture);
                        break;
                    case 6:
                        text = data.Abgerechnet ? "Ja" : "Nein";
                        break;
                    default:
                        text = string.Empty;
                        break;
                }

                return text;
            }

            AusdruckHelper.AddTableToFlowDocument(doc, 9, entgeltList, headers, Selector);

            if (allesDruckenVM.LeistungsvergütungMitSumme)
            {
                // Sums every listed row, both billed and open. For example, rows of 10, 20 and 30
                // print "Summe:" with 60 in the current currency format.
                var summe = entgeltList.Sum(p => p.Betrag);
                p = new Paragraph(new Run("Summe: " + summe.ToString("C", CultureInfo.CurrentCulture)))
                {
                    FontSize = 10,
                    Margin = new Thickness(517.7952755905511, 11.338582677165354, 0, 18.89763779527559),
                    FontWeight = FontWeights.Bold
                };
                doc.Blocks.Add(p);
            }
        }

        if (allesDruckenVM.Prüfzeiten)
        {
            p = new Paragraph(new Run("Prüfzeiten")) { FontSize = 14, Margin = new Thickness(0, 37.79527559055118, 0, 18.89763779527559), KeepWithNext = true };
            doc.Blocks.Add(p);

            // The time columns are titled with the service codes whose counts BerechneStatistik
            // converts into time values. The cells show those values through
            // IntToTimeStringConverter, whereas the CSV export writes the raw ints.
            var headers = new List<Tuple<string, double>> { new Tuple<string, double>("Datum", 2), new Tuple<string, double>("Gesamt", 2), new Tuple<string, double>("99600", 2), new Tuple<string, double>("99601", 2), new Tuple<string, double>("99602", 2), new Tuple<string, double>("99603", 2), new Tuple<string, double>("99604", 2), new Tuple<string, double>("99605", 2), new Tuple<string, double>("99606", 2) };
            static string Selector(PrüfZeitInfo data, int i)
            {
                string text;
                switch (i)
                {
                    case 0:
                        text = data.Datum.ToString();
                        break;
                    case 1:
                        text = IntToTimeStringConverter.ConvertToString(data.Gesamt);
                        break;
                    case 2:
                        text = IntToTimeStringConverter.ConvertToString(data.T99600);
                        break;
                    case 3:
                        text = IntToTimeStringConverter.ConvertToString(data.T99601);
                        break;
                    case 4:
                        text = IntToTimeStringConverter.ConvertToString(data.T99602);
                        break;
                    case 5:
                        text = IntToTimeStringConverter.ConvertToString(data.T99603);
                        break;
                    case 6:
                        text = IntToTimeStringConverter.ConvertToString(data.T99604);
                        break;
                    case 7:
                        text = IntToTimeStringConverter.ConvertToString(data.T99605);
                        break;
                    case 8:
                        text = IntToTimeStringConverter.ConvertToString(data.T99606);
                        break;
                    default:
                        text = string.Empty;
                        break;
                }

                return text;
            }

            AusdruckHelper.AddTableToFlowDocument(doc, 9, Prüfzeiten.Cast<PrüfZeitInfo>(), headers, Selector);
        }

        // A synchronous Invoke of an empty action at ApplicationIdle priority returns only after
        // the dispatcher has run all queued work of higher priority. This lets pending layout
        // settle before pagination.
        Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

        // The paginator page size repeats the A4 size set on the document.
        var paginator = new FooterPaginator(doc, "Arial", 9) { PageSize = new Size(793.7007874015748, 1122.51968503937) };

        var localSettings = ServiceLocator.Get<LocalSettings>(false);
        // With the local LegacyXpsPrinting setting, printing goes through
        // AusdruckHelper.XpsPrintWithShellExecute. The chosen printer and the success message are
        // then not used.
        if (localSettings.LegacyXpsPrinting)
        {
            AusdruckHelper.XpsPrintWithShellExecute(paginator);
            return;
        }

        using var server = new LocalPrintServer();
        // The queue is looked up by the printer name chosen in StatistikDruckenViewModel.
        // PrintDialog is never shown; it only sends the paginated document to that queue.
        var printDialog = new PrintDialog { PrintQueue = server.GetPrintQueue(allesDruckenVM.SelDrucker.Name) };
        printDialog.PrintDocument(paginator, "Abrechnungsstatistik");
        MessageBox("Die Abrechnungsstatistik wurde erfolgreich gedruckt.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Writes the Scheine view to a user-chosen file through ScheinInfoCsvMap. The records come
    /// from enumerating the view, so the file keeps the grid's current sort. File.Create overwrites
    /// an existing file.
    /// </summary>
    private void ScheineCsvExportExecute(object obj)
    {
        if (ÜbersichtScheine == null || ÜbersichtScheine.IsEmpty)
        {
            return;
        }

        var dialog = ServiceLocator.Get<IFileDialogService>(false);
        // Returns when the user cancels the save dialog, before any file is created.
        if (!dialog.SaveFile(View, "CSV-Dateien|*.csv", "Scheine.csv", out var filename))
        {
            return;
        }

        using var stream = File.Create(filename);
        // The file is written in code page 1252 instead of UTF-8.
        using var writer = new StreamWriter(stream, Encoding.GetEncoding(1252));
        // The culture governs how CsvHelper formats numbers, dates and currency in the fields. The
        // last argument, leaveOpen = false, lets the writer close the underlying stream.
        using var csv = new CsvWriter(writer, CultureInfo.CurrentCulture, false);
        csv.Context.RegisterClassMap<ScheinInfoCsvMap>();
        // The using declarations dispose in reverse order (csv, writer, stream) at the end of the
        // method, and that is when the buffered text reaches the file.
        csv.WriteRecords(ÜbersichtScheine);
    }

    /// <summary>
    /// Same steps as the Scheine export, for the Vergütung rows. Through EntgeltInfoCsvMap, PatId
    /// is left out and Abgerechnet is written as Ja/Nein.
    /// </summary>
    private void VergütungCsvExportExecute(object obj)
    {
        if (Vergütungen == null || Vergütungen.IsEmpty)
        {
            return;
        }

        var dialog = ServiceLocator.Get<IFileDialogService>(false);
        if (!dialog.SaveFile(View, "CSV-Dateien|*.csv", "Vergütung.csv", out var filename))
        {
            return;
        }

        using var stream = File.Create(filename);
        using var writer = new StreamWriter(stream, Encoding.GetEncoding(1252));
        using var csv = new CsvWriter(writer, CultureInfo.CurrentCulture, false);
        csv.Context.RegisterClassMap<EntgeltInfoCsvMap>();
        csv.WriteRecords(Vergütungen);
    }

    /// <summary>
    /// Same steps, for the daily time rows. PrüfZeitInfoCsvMap writes the raw int values, not the
    /// formatted times used in the printout.
    /// </summary>
    private void PrüfzeitenCsvExportExecute(object obj)
    {
        if (Prüfzeiten == null || Prüfzeiten.IsEmpty)
        {
            return;
        }

        var dialog = ServiceLocator.Get<IFileDialogService>(false);
        if (!dialog.SaveFile(View, "CSV-Dateien|*.csv", "Prüfzeiten.csv", out var filename))
        {
            return;
        }

        using var stream = File.Create(filename);
        using var writer = new StreamWriter(stream, Encoding.GetEncoding(1252));
        using var csv = new CsvWriter(writer, CultureInfo.CurrentCulture, false);
        csv.Context.RegisterClassMap<PrüfZeitInfoCsvMap>();
        csv.WriteRecords(Prüfzeiten);
    }

    /// <summary>
    /// Same steps, for every single diagnosis, mapped by DiagnoseDetailInfoCsvMap.
    /// </summary>
    private void DiagnosenCsvExportExecute(object obj)
    {
        if (AlleDiagnosen == null || AlleDiagnosen.IsEmpty)
        {
            return;
        }

        var dialog = ServiceLocator.Get<IFileDialogService>(false);
        if (!dialog.SaveFile(View, "CSV-Dateien|*.csv", "Diagnosen.csv", out var filename))
        {
            return;
        }

        using var stream = File.Create(filename);
        using var writer = new StreamWriter(stream, Encoding.GetEncoding(1252));
        using var csv = new CsvWriter(writer, CultureInfo.CurrentCulture, false);
        csv.Context.RegisterClassMap<DiagnoseDetailInfoCsvMap>();
        csv.WriteRecords(AlleDiagnosen);
    }

    /// <summary>
    /// Same steps, for every single service, mapped by AlleLeistungCsvMap.
    /// </summary>
    private void LeistungenCsvExportExecute(object obj)
    {
        if (AlleLeistungen == null || AlleLeistungen.IsEmpty)
        {
            return;
        }

        var dialog = ServiceLocator.Get<IFileDialogService>(false);
        if (!dialog.SaveFile(View, "CSV-Dateien|*.csv", "Leistungen.csv", out var filename))
        {
            return;
        }

        using var stream = File.Create(filename);
        using var writer = new StreamWriter(stream, Encoding.GetEncoding(1252));
        using var csv = new CsvWriter(writer, CultureInfo.CurrentCulture, false);
        csv.Context.RegisterClassMap<AlleLeistungCsvMap>();
        csv.WriteRecords(AlleLeistungen);
    }

    /// <summary>
    /// Each case clears the old descriptions so that only the chosen key applies. Date sorts
    /// ascending; every time column sorts descending, so the busiest days come first. The null
    /// check covers clicks before the first run.
    /// </summary>
    private void SortPrüfzeitenExecute(object obj)
    {
        if (Prüfzeiten == null)
        {
            return;
        }

        switch ((int)obj)
        {
            case 0:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            case 1:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("Gesamt", ListSortDirection.Descending));
                break;

            case 2:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99600", ListSortDirection.Descending));
                break;

            case 3:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99601", ListSortDirection.Descending));
                break;

            case 4:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99602", ListSortDirection.Descending));
                break;

            case 5:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99603", ListSortDirection.Descending));
                break;

            case 6:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99604", ListSortDirection.Descending));
                break;

            case 7:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99605", ListSortDirection.Descending));
                break;

            case 8:
                Prüfzeiten.SortDescriptions.Clear();
                Prüfzeiten.SortDescriptions.Add(new SortDescription("T99606", ListSortDirection.Descending));
                break;
        }
    }

    private void SortScheineExecute(object obj)
    {
        if (ÜbersichtScheine == null)
        {
            return;
        }

        // All Scheine columns sort ascending. Quartal is the text "Y/Qn", so within one year it
        // orders by quarter.
        switch ((int)obj)
        {
            case 0:
                ÜbersichtScheine.SortDescriptions.Clear();
                ÜbersichtScheine.SortDescriptions.Add(new SortDescription("PatNr", ListSortDirection.Ascending));
                break;

            case 1:
                ÜbersichtScheine.SortDescriptions.Clear();
                ÜbersichtScheine.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                break;

            case 2:
                ÜbersichtScheine.SortDescriptions.Clear();
                ÜbersichtScheine.SortDescriptions.Add(new SortDescription("Quartal", ListSortDirection.Ascending));
                break;

            case 3:
                ÜbersichtScheine.SortDescriptions.Clear();
                ÜbersichtScheine.SortDescriptions.Add(new SortDescription("Vertragstyp", ListSortDirection.Ascending));
                break;

            case 4:
                ÜbersichtScheine.SortDescriptions.Clear();
                ÜbersichtScheine.SortDescriptions.Add(new SortDescription("Status", ListSortDirection.Ascending));
                break;
        }
    }

    private void SortVergütungenExecute(object obj)
    {
        if (Vergütungen == null)
        {
            return;
        }

        // Quartal here is the text "Qn Y", so sorting compares the quarter digit before the year.
        // Betrag descending puts the largest amounts first. Abgerechnet descending puts billed
        // rows (true) before open rows.
        switch ((int)obj)
        {
            case 0:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Quartal", ListSortDirection.Descending));
                break;

            case 1:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Leistung", ListSortDirection.Ascending));
                break;

            case 2:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                break;

            case 3:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Vertrag", ListSortDirection.Ascending));
                break;

            case 4:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Vertretung", ListSortDirection.Ascending));
                break;

            case 5:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Betrag", ListSortDirection.Descending));
                break;

            case 6:
                Vergütungen.SortDescriptions.Clear();
                Vergütungen.SortDescriptions.Add(new SortDescription("Abgerechnet", ListSortDirection.Descending));
                break;
        }
    }

    private void SortAlleDiagnosenExecute(object obj)
    {
        if (AlleDiagnosen == null)
        {
            return;
        }

        // Multi-key cases add tie-breakers in order. For example, case 5 groups rows by payer,
        // then by patient within each payer, then by date.
        switch ((int)obj)
        {
            case 0:
                AlleDiagnosen.SortDescriptions.Clear();
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Descending));
                break;

            case 1:
                AlleDiagnosen.SortDescriptions.Clear();
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Code", ListSortDirection.Ascending));
                break;

            case 2:
                AlleDiagnosen.SortDescriptions.Clear();
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Beschreibung", ListSortDirection.Ascending));
                break;

            case 3:
                AlleDiagnosen.SortDescriptions.Clear();
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            case 4:
                AlleDiagnosen.SortDescriptions.Clear();
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Vertragstyp", ListSortDirection.Ascending));
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Kostenträger", ListSortDirection.Ascending));
                break;

            case 5:
                AlleDiagnosen.SortDescriptions.Clear();
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Kostenträger", ListSortDirection.Ascending));
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;
        }
    }

    private void SortAlleLeistungenExecute(object obj)
    {
        if (AlleLeistungen == null)
        {
            return;
        }

        switch ((int)obj)
        {
            case 0:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Descending));
                break;

            case 1:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Code", ListSortDirection.Ascending));
                break;

            case 2:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Beschreibung", ListSortDirection.Ascending));
                break;

            case 3:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            case 4:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Vertragstyp", ListSortDirection.Ascending));
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Kostenträger", ListSortDirection.Ascending));
                break;

            case 5:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Kostenträger", ListSortDirection.Ascending));
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            // Ascending on a bool puts open rows (false) before billed ones.
            case 6:
                AlleLeistungen.SortDescriptions.Clear();
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Abgerechnet", ListSortDirection.Ascending));
                break;
        }
    }

    private void SortÜbersichtDiagnosenExecute(object obj)
    {
        if (ÜbersichtDiagnosen == null)
        {
            return;
        }

        switch ((int)obj)
        {
            case 0:
                ÜbersichtDiagnosen.SortDescriptions.Clear();
                ÜbersichtDiagnosen.SortDescriptions.Add(new SortDescription("Code", ListSortDirection.Ascending));
                break;

            case 1:
                ÜbersichtDiagnosen.SortDescriptions.Clear();
                ÜbersichtDiagnosen.SortDescriptions.Add(new SortDescription("Beschreibung", ListSortDirection.Ascending));
                break;

            case 2:
                ÜbersichtDiagnosen.SortDescriptions.Clear();
                ÜbersichtDiagnosen.SortDescriptions.Add(new SortDescription("Anzahl", ListSortDirection.Descending));
                break;
        }
    }

    private void SortÜbersichtLeistungenExecute(object obj)
    {
        if (ÜbersichtLeistungen == null)
        {
            return;
        }

        // Each case adds a second key that breaks ties. Case 3 lists the most frequent codes
        // first, and codes with equal counts in ascending code order.
        switch ((int)obj)
        {
            case 0:
                ÜbersichtLeistungen.SortDescriptions.Clear();
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Vertrag", ListSortDirection.Ascending));
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Code", ListSortDirection.Ascending));
                break;

            case 1:
                ÜbersichtLeistungen.SortDescriptions.Clear();
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Code", ListSortDirection.Ascending));
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Anzahl", ListSortDirection.Descending));
                break;

            case 2:
                ÜbersichtLeistungen.SortDescriptions.Clear();
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Beschreibung", ListSortDirection.Ascending));
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Anzahl", ListSortDirection.Descending));
                break;

            case 3:
                ÜbersichtLeistungen.SortDescriptions.Clear();
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Anzahl", ListSortDirection.Descending));
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Code", ListSortDirection.Ascending));
                break;
        }
    }

    /// <summary>
    /// Starts one background run and returns at once. IsBusy disables this command, and
    /// AllesDruckenCommand's CanExecute also turns false. Both flags below are set while the worker
    /// may already be running. Clearing QuartalJahrChanged keeps the command disabled until the
    /// period or year changes again, even after the run ends.
    /// </summary>
    private void StatistikBerechnenExecute(object obj)
    {
        IsBusy = true;

        // A new worker is made for every run. WorkerOnRunWorkerCompleted detaches its handlers and
        // clears the field.
        worker = new BackgroundWorker
        {
            WorkerReportsProgress = true,
            WorkerSupportsCancellation = true
        };
        worker.DoWork += WorkerOnDoWork;
        worker.ProgressChanged += WorkerOnProgressChanged;
        worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
        worker.RunWorkerAsync();

        QuartalJahrChanged = false;
        NochNieBerechnet = false;
    }

    /// <summary>
    /// ProgressPercentage is used as a stage id from 1 to 7, not as a percentage. UserState is the
    /// ICollectionView built by the worker. BackgroundWorker raises this event through the context
    /// captured by RunWorkerAsync, so the views are assigned there. Each stage replaces its view
    /// and applies a default sort.
    /// </summary>
    private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
    {
        switch (e.ProgressPercentage)
        {
            case 1:
                ÜbersichtLeistungen = (ICollectionView)e.UserState;
                ÜbersichtLeistungen.SortDescriptions.Add(new SortDescription("Anzahl", ListSortDirection.Descending));
                break;

            case 2:
                ÜbersichtDiagnosen = (ICollectionView)e.UserState;
                ÜbersichtDiagnosen.SortDescriptions.Add(new SortDescription("Anzahl", ListSortDirection.Descending));
                break;

            case 3:
                AlleLeistungen = (ICollectionView)e.UserState;
                AlleLeistungen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            case 4:
                AlleDiagnosen = (ICollectionView)e.UserState;
                AlleDiagnosen.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            case 5:
                Vergütungen = (ICollectionView)e.UserState;
                Vergütungen.SortDescriptions.Add(new SortDescription("Quartal", ListSortDirection.Ascending));
                break;

            case 6:
                Prüfzeiten = (ICollectionView)e.UserState;
                Prüfzeiten.SortDescriptions.Add(new SortDescription("Datum", ListSortDirection.Ascending));
                break;

            case 7:
                ÜbersichtScheine = (ICollectionView)e.UserState;
                ÜbersichtScheine.SortDescriptions.Add(new SortDescription("Patient", ListSortDirection.Ascending));
                break;
        }
    }

    /// <summary>
    /// Only a computation that ran to its end makes printing available; after a failure or
    /// cancellation some sections are null or stale.
    /// </summary>
    private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        // Any exception thrown in BerechneStatistik arrives here as e.Error. This includes the
        // OperationCanceledException thrown when the user presses Cancel on the missing-contract
        // warning, so that case also shows "Fehler beim Erstellen der Statistik: Der Vorgang wurde
        // abgebrochen".
        if (e.Error != null)
        {
            var msg = e.Error.Message;
            MessageBox("Fehler beim Erstellen der Statistik: " + msg, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The field is already null if Disposing ran during the computation; then the handlers are
        // left attached.
        if (worker != null)
        {
            worker.DoWork -= WorkerOnDoWork;
            worker.RunWorkerCompleted -= WorkerOnRunWorkerCompleted;
            worker = null;
        }
        IsBusy = false;
        // Sections published before an error stay on screen. Printing is still disabled, because
        // the other sections may be null or belong to the previous period.
        wurdeBerechnet = e.Error == null;
        AllesDruckenCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Runs on a thread-pool thread. Collection results reach the UI only through ReportProgress.
    /// </summary>
    private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
    {
        BerechneStatistik();
    }

    /// <summary>
    /// Turns the selected period into an inclusive IntDate range. It then builds the sections in
    /// this order: service summary (1), diagnosis summary (2), Scheine (7), single services (3),
    /// single diagnoses (4), Vergütung (5), time values (6). All of them derive from one query of
    /// services and one query of diagnoses.
    /// </summary>
    private void BerechneStatistik()
    {
        IntDate von, bis;
        switch (selZeitraumIndex)
        {
            // Quarter: index 2 gives von = the first day of month 2×3+1 = 7, and bis =
            // von.QuartalEnde.
            case int i when i < 4:
                von = new IntDate(SelJahr, selZeitraumIndex * 3 + 1, 1);
                bis = von.QuartalEnde;
                break;
            // Month: index 5 ("Februar") gives month 5−3 = 2, so bis is day 28, or day 29 in a
            // leap year, from DateTime.DaysInMonth.
            case int i when i < 16:
                von = new IntDate(SelJahr, selZeitraumIndex - 3, 1);
                bis = new IntDate(SelJahr, selZeitraumIndex - 3, DateTime.DaysInMonth(SelJahr, selZeitraumIndex - 3));
                break;
            // Index 16, the whole year, runs from January 1 to December 31 of SelJahr.
            default:
                von = new IntDate(SelJahr, 1, 1);
                bis = new IntDate(SelJahr, 12, 31);
                break;
        }

        // Übersicht Leistungen
        var übersichtLeistungen = new List<LeistungAnzahlInfo>();
        // This one list of the doctor's services in the range feeds every section except the
        // diagnosis ones. It decides which Scheine and patients are loaded at all.
        var leistungen = Leistung.SucheLeistungenInZeitraum(Db, Arzt.Id, von, bis);
        // Grouped by contract type, then by code, so a code used under two contracts gives two
        // rows. For example, three 99600 under DE and one under E give (DE, 99600, 3) and (E,
        // 99600, 1).
        foreach (var vert in leistungen.GroupBy(l => l.VertragsTyp))
        {
            foreach (var group in vert.GroupBy(l => l.Code))
            {
                var info = new LeistungAnzahlInfo
                {
                    Vertrag = vert.Key,
                    Code = group.Key,
                    Beschreibung = HomZifferToTextConverter.GetZifferBeschreibung(group.Key),
                    Anzahl = group.Count()
                };
                übersichtLeistungen.Add(info);
            }
        }
        // worker?. publishes nothing once Disposing has cleared the field.
        worker?.ReportProgress(1, CollectionViewSource.GetDefaultView(übersichtLeistungen));

        // Übersicht Diagnosen
        var diagnosen = Diagnose.SucheDiagnosenInZeitraum(Db, Arzt.Id, von, bis);
        // Grouped only by Code. The description is taken from the first diagnosis in each group,
        // so differing Bezeichnung values for one code show just one of them.
        var diagnoseGroups = diagnosen.GroupBy(d => d.Code);
        var übersichtDiagnosen = new List<DiagnoseAnzahlInfo>();
        foreach (var group in diagnoseGroups)
        {
            var info = new DiagnoseAnzahlInfo { Code = group.Key, Anzahl = group.Count(), Beschreibung = group.First().Bezeichnung };
            übersichtDiagnosen.Add(info);
        }
        worker?.ReportProgress(2, CollectionViewSource.GetDefaultView(übersichtDiagnosen));

        // Scheine
        var scheinIds = leistungen.Select(l => l.ScheinId).Distinct();
        var scheine = Db.Get<Schein>(scheinIds).ToList();
        var scheinDict = scheine.ToDictionary(s => s.Id);
        // Counts compare each Schein's VertragsTyp with a contract's Kürzel. A Schein with any
        // other or an empty type adds to none of the six counts. These properties are set here on
        // the worker thread, not through ReportProgress.
        AnzahlScheineDE = scheine.Count(s => s.VertragsTyp == SelektivVertrag.DE.Kürzel);
        AnzahlScheineDEQ = scheine.Count(s => s.VertragsTyp == SelektivVertrag.DEQ.Kürzel);
        AnzahlScheineE = scheine.Count(s => s.VertragsTyp == SelektivVertrag.E.Kürzel);
        AnzahlScheineED = scheine.Count(s => s.VertragsTyp == SelektivVertrag.ED.Kürzel);
        AnzahlScheineP = scheine.Count(s => s.VertragsTyp == SelektivVertrag.P.Kürzel);
        AnzahlScheineIM = scheine.Count(s => s.VertragsTyp == SelektivVertrag.IM.Kürzel);

        // Patients are loaded only from service rows, so a diagnosis whose patient has no service
        // in the range shows "?" as the patient.
        var patIds = leistungen.Select(l => l.PatientId).Distinct();
        var patients = Db.Get<Patient>(patIds);
        var patDict = patients.ToDictionary(p => p.Id);

        var kArztIds = scheine.Select(s => s.KostenträgerId).Distinct();
        var kostenträger = Db.Get<Kostenträger>(kArztIds);
        var kostenträgerDict = kostenträger.ToDictionary(k => k.Id);

        // A Schein whose patient is not in patDict returns null and is dropped by the Where below,
        // so the Scheine table can have fewer rows than the counts above. A Schein whose validity
        // ends in the third quarter of year Y gets Quartal "Y/Q3".
        var uebersichtScheine = scheine.Select(schein =>
        {
            if (!patDict.TryGetValue(schein.PatientId, out var pat))
            {
                return null;
            }
            var info = new ScheinInfo
            {
                Patient = pat?.NameVorname,
                PatId = schein.PatientId,
                PatNr = pat?.PatNr ?? 0,
                Quartal = schein.GültigBis.Year + "/Q" + schein.GültigBis.Quartal,
                Status = schein.AbrechnungId > 0 ? "Abgerechnet" : "Offen",
                Vertragstyp = schein.VertragsTyp,
            };
            return info;
        }).Where(info => info != null).ToList();
        // Published before the single-service list, so the Scheine grid fills before the detail
        // grids.
        worker?.ReportProgress(7, CollectionViewSource.GetDefaultView(uebersichtScheine));

        // Leistungen
        var alleLeistungen = new List<LeistungDetailInfo>();
        // One row per service. A patient or payer that cannot be found shows "?". Without its
        // Schein, a row keeps Abgerechnet false. Vertragstyp comes from the service itself, while
        // diagnosis rows take it from the Schein.
        foreach (var leistung in leistungen)
        {
            var info = new LeistungDetailInfo
            {
                PatId = leistung.PatientId,
                Datum = leistung.Datum,
                Code = leistung.Code,
                Beschreibung = leistung.Bezeichnung
            };
            info.Patient = patDict.TryGetValue(leistung.PatientId, out var pat) ? pat.NameVornameMitTitel : "?";
            if (scheinDict.TryGetValue(leistung.ScheinId, out var schein))
            {
                info.Abgerechnet = schein.AbrechnungId > 0;
                info.Kostenträger = kostenträgerDict.TryGetValue(schein.KostenträgerId, out var kArzt) ? kArzt.AbrechKasse : "?";
            }
            else
            {
                info.Kostenträger = "?";
            }
            info.Vertragstyp = leistung.VertragsTyp;
            alleLeistungen.Add(info);
        }
        worker?.ReportProgress(3, CollectionViewSource.GetDefaultView(alleLeistungen));

        // Diagnosen
        var alleDiagnosen = new List<DiagnoseDetailInfo>();
        // One row per diagnosis. Both contract and payer come from the Schein, and both fall back
        // to "?" when the Schein was not loaded.
        foreach (var diagnose in diagnosen)
        {
            var info = new DiagnoseDetailInfo
            {
                PatId = diagnose.PatientId,
                Datum = diagnose.Datum,
                Code = diagnose.AsTextNurCode,
                Beschreibung = diagnose.Bezeichnung
            };
            info.Patient = patDict.TryGetValue(diagnose.PatientId, out var pat) ? pat.NameVornameMitTitel : "?";
            if (scheinDict.TryGetValue(diagnose.ScheinId, out var schein))
            {
                info.Vertragstyp = schein.VertragsTyp;
                info.Kostenträger = kostenträgerDict.TryGetValue(schein.KostenträgerId, out var kArzt) ? kArzt.AbrechKasse : "?";
            }
            else
            {
                info.Vertragstyp = "?";
                info.Kostenträger = "?";
            }
            alleDiagnosen.Add(info);
        }
        worker?.ReportProgress(4, CollectionViewSource.GetDefaultView(alleDiagnosen));

        // Vergütung
        var vergütung = new List<EntgeltInfo>();
        // decimal keeps the running total of currency amounts free of binary rounding.
        var gesamtvergütung = 0.0m;      // Gesamtvergütung in Euro
        // Each Schein yields one flat-fee row when its contract has a Pauschale, and otherwise one
        // row per service on it. A Schein with no VertragsTyp yields no row.
        foreach (var schein in scheine)
        {
            // When the patient is missing, pat stays null, and the rows fall back to "?" and PatId
            // 0. PatientItemDoubleClicked ignores PatId 0.
            patDict.TryGetValue(schein.PatientId, out var pat);
            if (string.IsNullOrEmpty(schein.VertragsTyp))
            {
                var msg = "Achtung, Schein #" + schein.Id + " bei Patient " + (pat?.NameVorname ?? "?") +
                    " hat keinen gültigen Vertragstyp hinterlegt, Schein wird übersprungen.";
                // The worker blocks until the user answers. OK skips this Schein and goes on.
                // Cancel throws, which ends the run and is reported in WorkerOnRunWorkerCompleted.
                if ((bool)dispatcher.Invoke(DispatcherPriority.Normal, new Func<bool>(() => MessageBox(msg, "Fehler",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)))
                {
                    throw new OperationCanceledException("Der Vorgang wurde abgebrochen");
                }
            }
            else
            {
                var vertrag = entgeltKatalog.GetVertrag(schein.VertragsTyp);
                // A contract type missing from entgelt.xml stops the whole run with an exception.
                // Sections already published stay visible, but printing stays disabled.
                if (vertrag == null)
                {
                    throw new Exception("Kein Entgeltkatalog hinterlegt für Vertragstyp " + schein.VertragsTyp +
                        " bei Patient " + (pat?.NameVorname ?? "?"));
                }

                if (vertrag.HatPauschale)
                {
                    var info = new EntgeltInfo
                    {
                        PatId = pat?.Id ?? 0,
                        Patient = pat?.NameVornameMitTitel ?? "?",
                        Quartal = "Q" + schein.GültigBis.Quartal + " " + schein.GültigBis.Year,
                        Leistung = "Pauschale",
                        Vertrag = schein.VertragsTyp,
                        Vertretung = schein.Vertretung,
                        Betrag = schein.Vertretung ? vertrag.PauschaleVertretung : vertrag.Pauschale,
                        Abgerechnet = schein.AbrechnungId > 0
                    };
                    vergütung.Add(info);
                    gesamtvergütung += info.Betrag;
                }
                else
                {
                    // Here Vertretung comes from each service, not from the Schein. So services on
                    // one Schein can be paid at different rates by GetEntgelt.
                    var alleDesScheins = leistungen.Where(l => l.ScheinId == schein.Id);
                    foreach (var leistung in alleDesScheins)
                    {
                        var info = new EntgeltInfo
                        {
                            PatId = pat?.Id ?? 0,
                            Patient = pat?.NameVornameMitTitel ?? "?",
                            Quartal = "Q" + schein.GültigBis.Quartal + " " + schein.GültigBis.Year,
                            Leistung = "Vergütung für " + leistung.Code + " (" + HomZifferToTextConverter.GetZifferKurzText(leistung.Code) + ")",
                            Vertrag = schein.VertragsTyp,
                            Vertretung = leistung.Vertretung,
                            Betrag = vertrag.GetEntgelt(leistung.Code, leistung.Vertretung),
                            Abgerechnet = schein.AbrechnungId > 0
                        };
                        vergütung.Add(info);
                        gesamtvergütung += info.Betrag;
                    }
                }
            }
        }
        // The total includes billed and open rows alike. It is set before the Vergütung view is
        // published.
        GeschätztesHonorar = gesamtvergütung;
        worker?.ReportProgress(5, CollectionViewSource.GetDefaultView(vergütung));

        // Prüfzeiten
        var prüfzeiten = new List<PrüfZeitInfo>();
        // All contracts are grouped by date. Each code's count is multiplied by a fixed factor per
        // code. Example: a day with two 99600 and three 99606 gives T99600 = 120 and T99606 = 21,
        // so Gesamt is 141. Any other code adds nothing, but its day still gets a row.
        var prüfzeitenLeistungen = leistungen.GroupBy(l => l.Datum);
        foreach (var tag in prüfzeitenLeistungen)
        {
            var info = new PrüfZeitInfo
            {
                Datum = tag.Key,
                T99600 = tag.Count(l => l.Code == "99600") * 60,
                T99601 = tag.Count(l => l.Code == "99601") * 40,
                T99602 = tag.Count(l => l.Code == "99602") * 10,
                T99603 = tag.Count(l => l.Code == "99603") * 10,
                T99604 = tag.Count(l => l.Code == "99604") * 15,
                T99605 = tag.Count(l => l.Code == "99605") * 30,
                T99606 = tag.Count(l => l.Code == "99606") * 7
            };
            info.Gesamt = info.T99600 + info.T99601 + info.T99602 + info.T99603 + info.T99604 + info.T99605 + info.T99606;
            prüfzeiten.Add(info);
        }
        worker?.ReportProgress(6, CollectionViewSource.GetDefaultView(prüfzeiten));
    }

    /// <summary>
    /// Ids of 0 or less are ignored; EntgeltInfo rows whose patient is missing carry PatId 0. After
    /// raising the event, the method shows the optional hint and turns on the short-lived
    /// PatGeöffnetHintZeigen flag.
    /// </summary>
    public void PatientItemDoubleClicked(int patId)
    {
        if (patId <= 0)
        {
            return;
        }

        PatientÖffnenRequested?.Invoke(this, new PatÖffnenEventArgs { PatId = patId });

        OptionalMessageViewModel.ShowOptionalMessage(View, DontShowAgainMessageId,
            "Der gewählte Patient wurde im Hauptfenster geöffnet. Sobald dieses Fenster geschlossen wurde, können Sie darauf zugreifen.", "Hinweis");

        PatGeöffnetHintZeigen = true;
    }

    public ICollectionView ÜbersichtScheine
    {
        get => übersichtScheine;
        set
        {
            if (übersichtScheine == value)
            {
                return;
            }

            übersichtScheine = value;
            OnPropertyChanged(nameof(ÜbersichtScheine));
        }
    }

    private ICollectionView übersichtLeistungen;
    /// <summary>
    /// Unlike the other view properties, this setter has no equality check, so every assignment
    /// raises PropertyChanged.
    /// </summary>
    public ICollectionView ÜbersichtLeistungen
    {
        get => übersichtLeistungen;
        set
        {
            übersichtLeistungen = value;
            OnPropertyChanged(nameof(ÜbersichtLeistungen));
        }
    }

    private ICollectionView übersichtDiagnosen;
    public ICollectionView ÜbersichtDiagnosen
    {
        get => übersichtDiagnosen;
        set
        {
            if (übersichtDiagnosen == value)
            {
                return;
            }

            übersichtDiagnosen = value;
            OnPropertyChanged(nameof(ÜbersichtDiagnosen));
        }
    }

    /// <summary>
    /// Filled once in the constructor. The item order defines the index ranges that
    /// BerechneStatistik decodes.
    /// </summary>
    public IEnumerable<string> Zeitraum { get; }

    private int selZeitraumIndex;
    /// <summary>
    /// A change only marks the selection as changed and enables the compute command. Results
    /// already shown stay until the next run replaces them.
    /// </summary>
    public int SelZeitraumIndex
    {
        get => selZeitraumIndex;
        set
        {
            if (selZeitraumIndex == value)
            {
                return;
            }

            selZeitraumIndex = value;
            OnPropertyChanged(nameof(SelZeitraumIndex));
            QuartalJahrChanged = true;
        }
    }

    public IEnumerable<int> Jahre { get; }

    private int selJahr;
    /// <summary>
    /// Behaves like SelZeitraumIndex: any new year enables the compute command again.
    /// </summary>
    public int SelJahr
    {
        get => selJahr;
        set
        {
            if (selJahr == value)
            {
                return;
            }

            selJahr = value;
            OnPropertyChanged(nameof(SelJahr));
            QuartalJahrChanged = true;
        }
    }

    private bool isBusy;
    /// <summary>
    /// This setter re-evaluates only StatistikBerechnenCommand. AllesDruckenCommand is re-evaluated
    /// at the end of WorkerOnRunWorkerCompleted.
    /// </summary>
    public bool IsBusy
    {
        get => isBusy;
        set
        {
            if (isBusy == value)
            {
                return;
            }

            isBusy = value;
            OnPropertyChanged(nameof(IsBusy));
            StatistikBerechnenCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Requests cancellation and clears the field. From then on, the running BerechneStatistik
    /// skips its remaining ReportProgress calls, and WorkerOnRunWorkerCompleted skips detaching the
    /// handlers.
    /// </summary>
    protected override void Disposing()
    {
        base.Disposing();
        if (worker == null)
        {
            return;
        }
        worker.CancelAsync();
        worker = null;
    }

    private int anzahlScheineDE;
    /// <summary>
    /// This count and the five below are set by BerechneStatistik for the Scheine with the matching
    /// contract Kürzel. They are replaced on every run.
    /// </summary>
    public int AnzahlScheineDE
    {
        get => anzahlScheineDE;
        set
        {
            if (anzahlScheineDE == value)
            {
                return;
            }

            anzahlScheineDE = value;
            OnPropertyChanged(nameof(AnzahlScheineDE));
        }
    }

    private int anzahlScheineDEQ;
    public int AnzahlScheineDEQ
    {
        get => anzahlScheineDEQ;
        set
        {
            if (anzahlScheineDEQ == value)
            {
                return;
            }

            anzahlScheineDEQ = value;
            OnPropertyChanged(nameof(AnzahlScheineDEQ));
        }
    }

    private int anzahlScheineE;
    public int AnzahlScheineE
    {
        get => anzahlScheineE;
        set
        {
            if (anzahlScheineE == value)
            {
                return;
            }

            anzahlScheineE = value;
            OnPropertyChanged(nameof(AnzahlScheineE));
        }
    }

    private int anzahlScheineED;
    public int AnzahlScheineED
    {
        get => anzahlScheineED;
        set
        {
            if (anzahlScheineED == value)
            {
                return;
            }

            anzahlScheineED = value;
            OnPropertyChanged(nameof(AnzahlScheineED));
        }
    }

    private int anzahlScheineP;
    public int AnzahlScheineP
    {
        get => anzahlScheineP;
        set
        {
            if (anzahlScheineP == value)
            {
                return;
            }

            anzahlScheineP = value;
            OnPropertyChanged(nameof(AnzahlScheineP));
        }
    }

    private int anzahlScheineIM;
    public int AnzahlScheineIM
    {
        get => anzahlScheineIM;
        set
        {
            if (anzahlScheineIM == value)
            {
                return;
            }

            anzahlScheineIM = value;
            OnPropertyChanged(nameof(AnzahlScheineIM));
        }
    }

    private decimal geschätztesHonorar;
    /// <summary>
    /// The sum of all Vergütung rows from the last run that got past that stage.
    /// </summary>
    public decimal GeschätztesHonorar
    {
        get => geschätztesHonorar;
        set
        {
            if (geschätztesHonorar == value)
            {
                return;
            }

            geschätztesHonorar = value;
            OnPropertyChanged(nameof(GeschätztesHonorar));
        }
    }

    private ICollectionView alleLeistungen;
    public ICollectionView AlleLeistungen
    {
        get => alleLeistungen;
        set
        {
            if (alleLeistungen == value)
            {
                return;
            }

            alleLeistungen = value;
            OnPropertyChanged(nameof(AlleLeistungen));
        }
    }

    private ICollectionView alleDiagnosen;
    public ICollectionView AlleDiagnosen
    {
        get => alleDiagnosen;
        set
        {
            if (alleDiagnosen == value)
            {
                return;
            }

            alleDiagnosen = value;
            OnPropertyChanged(nameof(AlleDiagnosen));
        }
    }

    private bool nochNieBerechnet;
    /// <summary>
    /// True only from construction until the first compute starts. No code sets it back to true.
    /// </summary>
    public bool NochNieBerechnet
    {
        get => nochNieBerechnet;
        set
        {
            if (nochNieBerechnet == value)
            {
                return;
            }

            nochNieBerechnet = value;
            OnPropertyChanged(nameof(NochNieBerechnet));
        }
    }

    private bool quartalJahrChanged;
    /// <summary>
    /// Set by either selection setter and cleared when a run starts. Its setter re-evaluates
    /// StatistikBerechnenCommand.
    /// </summary>
    public bool QuartalJahrChanged
    {
        get => quartalJahrChanged;
        set
        {
            if (quartalJahrChanged == value)
            {
                return;
            }

            quartalJahrChanged = value;
            OnPropertyChanged(nameof(QuartalJahrChanged));
            StatistikBerechnenCommand.RaiseCanExecuteChanged();
        }
    }

    private ICollectionView vergütungen;
    public ICollectionView Vergütungen
    {
        get => vergütungen;
        set
        {
            if (vergütungen == value)
            {
                return;
            }

            vergütungen = value;
            OnPropertyChanged(nameof(Vergütungen));
        }
    }

    /// <summary>
    /// Created lazily on the first true assignment. The Tick handler stops the timer and clears the
    /// flag, so the hint hides itself 2 seconds later.
    /// </summary>
    private IDispatcherTimer patGeöffnetHintZeigenTimer;
    private bool patGeöffnetHintZeigen;
    public bool PatGeöffnetHintZeigen
    {
        get => patGeöffnetHintZeigen;
        set
        {
            // While the hint is already showing, a second true value returns here without
            // restarting the timer. So a second double-click within 2 seconds still hides the hint
            // 2 seconds after the first one.
            if (patGeöffnetHintZeigen == value)
            {
                return;
            }

            if (value)
            {
                if (patGeöffnetHintZeigenTimer == null)
                {
                    patGeöffnetHintZeigenTimer = ServiceLocator.Get<IDispatcherTimer>(true);
                    patGeöffnetHintZeigenTimer.Interval = TimeSpan.FromSeconds(2);
                    patGeöffnetHintZeigenTimer.Tick += (_, _) =>
                    {
                        patGeöffnetHintZeigenTimer.Stop();
                        PatGeöffnetHintZeigen = false;
                    };
                }

                // Stop before Start makes each new showing count a full interval from now.
                patGeöffnetHintZeigenTimer.Stop();
                patGeöffnetHintZeigenTimer.Start();
            }

            patGeöffnetHintZeigen = value;
            OnPropertyChanged(nameof(PatGeöffnetHintZeigen));
        }
    }

    private ICollectionView prüfzeiten;
    public ICollectionView Prüfzeiten
    {
        get => prüfzeiten;
        set
        {
            if (prüfzeiten == value)
            {
                return;
            }

            prüfzeiten = value;
            OnPropertyChanged(nameof(Prüfzeiten));
        }
    }

    public class PatÖffnenEventArgs : EventArgs
    {
        public int PatId { get; set; }
    }

    /// <summary>
    /// One row per day with services. Each T value is that code's count times its factor from
    /// BerechneStatistik, and Gesamt is the sum of all seven.
    /// </summary>
    public class PrüfZeitInfo
    {
        public IntDate Datum { get; set; }
        public int T99600 { get; set; }
        public int T99601 { get; set; }
        public int T99602 { get; set; }
        public int T99603 { get; set; }
        public int T99604 { get; set; }
        public int T99605 { get; set; }
        public int T99606 { get; set; }
        public int Gesamt { get; set; }
    }

    /// <summary>
    /// Written in this order: Datum through IntDateConverter, Gesamt, then one column per code,
    /// titled with the bare code.
    /// </summary>
    public sealed class PrüfZeitInfoCsvMap : ClassMap<PrüfZeitInfo>
    {
        public PrüfZeitInfoCsvMap()
        {
            Map(m => m.Datum).TypeConverter<IntDateConverter>();
            Map(m => m.Gesamt);
            Map(m => m.T99600).Name("99600");
            Map(m => m.T99601).Name("99601");
            Map(m => m.T99602).Name("99602");
            Map(m => m.T99603).Name("99603");
            Map(m => m.T99604).Name("99604");
            Map(m => m.T99605).Name("99605");
            Map(m => m.T99606).Name("99606");
        }
    }

    /// <summary>
    /// One Vergütung row, either a flat fee or a single service. PatId is 0 when the patient could
    /// not be found.
    /// </summary>
    public class EntgeltInfo
    {
        public int PatId { get; set; }
        public string Quartal { get; set; }
        public string Leistung { get; set; }
        public string Patient { get; set; }
        public string Vertrag { get; set; }
        public bool Vertretung { get; set; }
        public decimal Betrag { get; set; }
        public bool Abgerechnet { get; set; }
    }

    /// <summary>
    /// AutoMap takes every public member. PatId is then excluded and Abgerechnet is written as
    /// Ja/Nein. Vertretung keeps CsvHelper's default bool text.
    /// </summary>
    public sealed class EntgeltInfoCsvMap : ClassMap<EntgeltInfo>
    {
        public EntgeltInfoCsvMap()
        {
            AutoMap(CultureInfo.CurrentCulture);
            Map(m => m.PatId).Ignore();
            Map(m => m.Abgerechnet).TypeConverter<BoolConverter>();
        }
    }

    /// <summary>
    /// One row per Schein that has a loaded patient. Status is "Abgerechnet" or "Offen".
    /// </summary>
    public class ScheinInfo
    {
        public int PatId { get; set; }
        public int PatNr { get; set; }
        public string Patient { get; set; }
        public string Quartal { get; set; }
        public string Status { get; set; }
        public string Vertragstyp { get; set; }
    }

    /// <summary>
    /// Every member except PatId is written, with headers taken from the property names.
    /// </summary>
    public sealed class ScheinInfoCsvMap : ClassMap<ScheinInfo>
    {
        public ScheinInfoCsvMap()
        {
            AutoMap(CultureInfo.CurrentCulture);
            Map(m => m.PatId).Ignore();
        }
    }

    /// <summary>
    /// One row per pair of contract type and code. Anzahl is the number of services in that pair.
    /// </summary>
    public class LeistungAnzahlInfo
    {
        public string Vertrag { get; set; }
        public string Code { get; set; }
        public string Beschreibung { get; set; }
        public int Anzahl { get; set; }
    }

    public class DiagnoseAnzahlInfo
    {
        public string Code { get; set; }
        public string Beschreibung { get; set; }
        public int Anzahl { get; set; }
    }

    /// <summary>
    /// One row per service. Kostenträger and Patient can be "?" when the lookups fail.
    /// </summary>
    public class LeistungDetailInfo
    {
        public int PatId { get; set; }
        public IntDate Datum { get; set; }
        public string Code { get; set; }
        public string Beschreibung { get; set; }
        public string Patient { get; set; }
        public string Vertragstyp { get; set; }
        public string Kostenträger { get; set; }
        public bool Abgerechnet { get; set; }
    }

    /// <summary>
    /// Only the writing direction is overridden. These maps are used here only for export.
    /// </summary>
    public sealed class IntDateConverter : DefaultTypeConverter
    {
        public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
        {
            return ((IntDate)value).ToString();
        }
    }

    /// <summary>
    /// Writes Ja or Nein, the same words as the printout.
    /// </summary>
    public sealed class BoolConverter : DefaultTypeConverter
    {
        public override string ConvertToString(object value, IWriterRow row, MemberMapData memberMapData)
        {
            return (bool)value ? "Ja" : "Nein";
        }
    }

    /// <summary>
    /// Without AutoMap, only the listed members are written, in this order. PatId is left out, and
    /// Code and Vertragstyp get the headers Ziffer and Vertrag.
    /// </summary>
    public sealed class AlleLeistungCsvMap : ClassMap<LeistungDetailInfo>
    {
        public AlleLeistungCsvMap()
        {
            Map(m => m.Datum).TypeConverter<IntDateConverter>();
            Map(m => m.Code).Name("Ziffer");
            Map(m => m.Beschreibung);
            Map(m => m.Patient);
            Map(m => m.Vertragstyp).Name("Vertrag");
            Map(m => m.Kostenträger);
            Map(m => m.Abgerechnet).TypeConverter<BoolConverter>();
        }
    }

    /// <summary>
    /// One row per diagnosis. Vertragstyp and Kostenträger come from the Schein, or "?" when it was
    /// not loaded.
    /// </summary>
    public class DiagnoseDetailInfo
    {
        public int PatId { get; set; }
        public IntDate Datum { get; set; }
        public string Code { get; set; }
        public string Beschreibung { get; set; }
        public string Patient { get; set; }
        public string Vertragstyp { get; set; }
        public string Kostenträger { get; set; }
    }

    /// <summary>
    /// Explicit maps leave out PatId. The code column is headed ICD-Code, and the contract column
    /// Vertrag.
    /// </summary>
    public sealed class DiagnoseDetailInfoCsvMap : ClassMap<DiagnoseDetailInfo>
    {
        public DiagnoseDetailInfoCsvMap()
        {
            Map(m => m.Datum).TypeConverter<IntDateConverter>();
            Map(m => m.Code).Name("ICD-Code");
            Map(m => m.Beschreibung);
            Map(m => m.Patient);
            Map(m => m.Vertragstyp).Name("Vertrag");
            Map(m => m.Kostenträger);
        }
    }
}
