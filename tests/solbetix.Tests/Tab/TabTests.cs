/*
 * Fixture and tests for the patient tab. Each instance gets a temp SQLite file, a message box
 * service that answers Yes, a small ICD catalogue built with the catalogue tests' helpers, and one
 * patient with an insurer. The tests cover taking over permanent diagnoses, importing a GDT file,
 * the ICD transition, and PatientenDatenLoader, including a second load started while the first is
 * held inside an event handler. Dispose clears pooled connections before deleting the folder, so
 * that the database file can be removed.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using solbetix.Gdt;
using solbetix.Model;
using solbetix.Service;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;
using static solbetix.Tests.Catalog.CatalogTests;

namespace solbetix.Tests.Tab;

/// <summary>
/// Jobs of the patient tab on a fresh SQLite file and a small ICD catalogue, registered as App
/// and the ServiceLoader do; message boxes answer Yes.
/// </summary>
[Collection("ServiceLocator")]
public sealed partial class TabTests : IDisposable
{
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-tab").FullName;
    private readonly Database db;
    /// <summary>
    /// Answering Yes lets confirmations pass, and Shown keeps each message for the assertions.
    /// </summary>
    private readonly TestMessageBoxService meldungen = new() { Answer = MessageBoxResult.Yes };
    private readonly Patient patient;
    private readonly Kostenträger kasse;

    public TabTests()
    {
        db = new Database(Path.Combine(ordner, "data.sqlite"));
        ServiceLocator.RegisterService(db);
        ServiceLocator.RegisterService<IMessageBoxService>(meldungen);
        var datei = Path.Combine(ordner, "icd.xml");
        // E11 is only a parent code, its child E11.9 may be billed; G63.2 is a secondary code.
        File.WriteAllText(datei, IcdDatei(Icd("E11", "Diabetes mellitus, Typ 2", abrechenbar: "n"),
            Icd("E11.9", "Diabetes mellitus, Typ 2, ohne Komplikationen"), Icd("J45.0", "Allergisches Asthma"),
            Icd("G63.2", "Diabetische Polyneuropathie", "<notationskennzeichen V=\"*\"/>"),
            Icd("N40", "Prostatahyperplasie", "<geschlechtsbezug V=\"m\"/>")));
        // Built for the current year and initialised before it is registered.
        var icd = new IcdStammdatei(datei, DateTime.Today.Year);
        icd.Initialize(null);
        // From the first date the tests look up on, so no catalogue another test registered earlier is found.
        ServiceLocator.RegisterTimedService(new DateTime(2024, 1, 1), icd);

        patient = new Patient { PatNr = 1, Nachname = "Muster", Vorname = "Anna", Geburtsdatum = new IntDate(1980, 3, 1), Geschlecht = "W", Aktiv = true };
        db.SaveObject(patient);
        // Read in on 02.04.2024; the loader test adds a second insurer read in later, and that
        // date decides their order.
        kasse = new Kostenträger { PatientId = patient.Id, KassenNummer = "101234567", KassenName = "AOK", VersNummer = "A123456789", VertragsTyp = "DE", LetztesEinleseDatum = new IntDate(2024, 4, 2) };
        db.SaveObject(kasse);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    private Dauerdiagnose Dauerdiagnose(string code, string qualifizierung = "G")
    {
        // Saved with a fixed date in January 2024 and the code itself as its description.
        var dd = new Dauerdiagnose { PatientId = patient.Id, Code = code, Bezeichnung = code, Qualifizierung = qualifizierung, Datum = new IntDate(2024, 1, 10) };
        db.SaveObject(dd);
        return dd;
    }

    /// <summary>
    /// Only selections that stay as they are: a changed selection re-queries OK through
    /// RaiseCanExecuteChanged, which needs WPF.
    /// </summary>
    [Fact]
    public void DauerdiagnosenÜbernehmenNurImLeistungszeitraumMitKennzeichenDesKatalogs()
    {
        var vm = new DauerdiagnosenÜbernehmenViewModel(new[] { Dauerdiagnose("E11.9"), Dauerdiagnose("G63.2") })
        {
            View = new TestView(), MinDatum = IntDate.Today.QuartalStart, MaxDatum = IntDate.Today.QuartalEnde
        };
        // Both entries start selected and valid; only G63.2 carries the catalogue's secondary-code
        // mark *.
        Assert.Equal(new[] { (true, true, ""), (true, true, "*") }, vm.Items.Select(i => (i.IsSelected, i.CodeIstGültig, i.NotKz)));

        // One day before the current quarter, below MinDatum, so OK is refused with exactly one
        // message.
        vm.Datum = IntDate.Today.QuartalStart.PlusDays(-1);
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        Assert.Contains("außerhalb des Leistungszeitraums", meldungen.Shown.Single().Message);

        vm.Datum = IntDate.Today;
        vm.OkCommand.Execute(null);
        Assert.True(vm.View.DialogResult);
    }

    [Fact]
    public void GdtDateiLiefertPatientKasseUndNurAbrechenbareDiagnosen()
    {
        var gdtOrdner = Directory.CreateDirectory(Path.Combine(ordner, "gdt")).FullName;
        var datei = Path.Combine(gdtOrdner, "import.gdt");
        // A GDT line is a three-digit length, a four-digit field id, the content and CRLF; the
        // length is 3 + 4 + content + 2, so the content 6302 gives 013.
        string Feld(string id, string inhalt) => $"{7 + inhalt.Length + 2:000}{id}{inhalt}\r\n";
        // The diagnoses come as 6001 code, 6003 certainty and 6004 side, plus a 3673/3674 pair
        // that ends up among Dauerdiagnosen; the sex field 1 comes back as M.
        File.WriteAllText(datei, Feld("8000", "6302") + Feld("3000", "4711") + Feld("3101", "Müller") + Feld("3102", "Jörg") +
            Feld("3103", "01021970") + Feld("3110", "1") + Feld("3106", "50667 Köln") + Feld("4111", "101234567") +
            Feld("6001", "E11.9") + Feld("6003", "G") + Feld("6004", "R") + Feld("6001", "E11") + Feld("6003", "V") +
            Feld("3673", "J45.0") + Feld("3674", "G"), Encoding.Latin1);

        // As the program starts with /gdt after the practice system wrote the file: the import reads and removes it.
        GdtKostenträger kt = null;
        // The handler is attached before the files are read so that it catches the record; using
        // ends the import once VorhandeneDateienLesen returns.
        using (var import = new GdtImport(gdtOrdner, Encoding.Latin1))
        {
            import.DatensatzEingegangen += (_, datensatz) => kt = datensatz;
            import.VorhandeneDateienLesen();
        }
        Assert.False(File.Exists(datei));
        Assert.Equal((4711, "Müller", "Jörg", new IntDate(1970, 2, 1), "M", "50667", "Köln", "101234567"),
            (kt.PatNr, kt.Nachname, kt.Vorname, kt.Geburtsdatum, kt.Geschlecht, kt.Plz, kt.Ort, kt.KassenNummer));
        Assert.Equal(("J45.0", "G"), (kt.Dauerdiagnosen.Single().Code, kt.Dauerdiagnosen.Single().Qualifizierung));

        var vm = new GdtDiagnosenÜbernehmenViewModel(kt, patient.Id) { View = new TestView() };
        // Only E11.9 is offered, because the catalogue marks E11 as not billable, and J45.0 came
        // in as a permanent diagnosis.
        var diagnose = vm.GetSelectedDiagnosen().Single();
        Assert.Equal(("E11.9", "G", "R", "Diabetes mellitus, Typ 2, ohne Komplikationen"), (diagnose.Code, diagnose.Qualifizierung, diagnose.Lokalisation, diagnose.Bezeichnung));
    }

    [Fact]
    public void IcdÜberleitungSpeichertNeuenCodeUndLässtFälleOhneNachfolgerStehen()
    {
        var alt = Dauerdiagnose("E14.9");
        // X99 is not in the catalogue and is given an empty list of successors.
        var ohneNachfolger = Dauerdiagnose("X99");
        // Today falls after the 2024-01-01 registration, so this lookup finds the catalogue this
        // fixture registered.
        var icd = ServiceLocator.GetTimedService<IcdStammdatei>(DateTime.Today);
        var vm = new IcdÜberleitungViewModel(new List<IcdÜberleitungViewModel.IcdÜberleitungsInfo>
        {
            new() { AlteDiagnose = alt, NeueDiagnosen = new[] { icd.GetDiagnose("E11.9") } },
            new() { AlteDiagnose = ohneNachfolger, NeueDiagnosen = new List<Kbv.Diagnose>() }
        }) { View = new TestView() };

        vm.OkCommand.Execute(null);

        Assert.True(vm.View.DialogResult);
        var gespeichert = db.Get<Dauerdiagnose>(alt.Id);
        Assert.Equal(("E11.9", "Diabetes mellitus, Typ 2, ohne Komplikationen"), (gespeichert.Code, gespeichert.Bezeichnung));
        // An entry without a successor keeps its old code rather than being cleared.
        Assert.Equal("X99", db.Get<Dauerdiagnose>(ohneNachfolger.Id).Code);
    }

    [Fact]
    public void LoaderLiefertKassenDauerdiagnosenVerlaufUndToDos()
    {
        // Read in on 01.07.2024, later than the first insurer, so it is listed first; the
        // patient's active insurer remains the first one.
        var zweite = new Kostenträger { PatientId = patient.Id, KassenNummer = "109999999", KassenName = "TK", LetztesEinleseDatum = new IntDate(2024, 7, 1) };
        db.SaveObject(zweite);
        patient.AktKasseId = kasse.Id;
        db.SaveObject(patient);
        Dauerdiagnose("J45.0");
        var schein = new Schein { PatientId = patient.Id, KostenträgerId = kasse.Id, GültigVon = new IntDate(2024, 4, 1), GültigBis = new IntDate(2024, 6, 30) };
        db.SaveObject(schein);
        db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = schein.Id, Code = "99606", Datum = new IntDate(2024, 5, 2) });
        db.SaveObject(new ToDo { PatientId = patient.Id, Datum = new IntDate(2024, 7, 1), Kategorie = 1 });

        var loader = new PatientenDatenLoader(db, patient.Id);
        List<KostenträgerViewModel> kassen = null;
        Behandlungsverlauf verlauf = null;
        List<Dauerdiagnose> dauerdiagnosen = null;
        List<ToDo> todos = null;
        using var fertig = new ManualResetEventSlim();
        loader.KostenträgerGeladen += liste => kassen = liste;
        loader.BehandlungsverlaufGeladen += bhv => verlauf = bhv;
        loader.DauerdiagnosenGeladen += liste => dauerdiagnosen = liste;
        loader.ToDosGeladen += liste => todos = liste;
        loader.LoadingFinished += (_, _) => fertig.Set();
        var kontext = SynchronizationContext.Current;
        // With no context installed, the events are not posted back to this thread, so the test
        // blocks on fertig until LoadingFinished fires.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            loader.PatientendatenLadenAsync();
            // The 20-second bound makes a load that never finishes fail the test instead of
            // hanging it.
            Assert.True(fertig.Wait(TimeSpan.FromSeconds(20)));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(kontext);
        }

        // Newest read-in first; the patient's active insurer is flagged.
        Assert.Equal(new[] { ("TK", false), ("AOK", true) }, kassen.Select(k => (k.Kostenträger.KassenName, k.AktiverKostenträger)));
        Assert.Equal("99606", verlauf.Leistungen.Single().Code);
        Assert.Equal("J45.0", dauerdiagnosen.Single().Code);
        Assert.Equal(1, todos.Single().Kategorie);
    }

    /// <summary>Runs each event at once on the worker's thread, so a handler can hold a load.</summary>
    private sealed class Sofort : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => d(state);
    }

    [Fact]
    public void LoaderLädtZuEndeAuchWennEinNeuerLadevorgangBeginnt()
    {
        var loader = new PatientenDatenLoader(db, patient.Id);
        using var ersterGemeldet = new ManualResetEventSlim();
        using var weiter = new ManualResetEventSlim();
        var fehler = new List<string>();
        int dauerdiagnosen = 0, fertig = 0;
        loader.KostenträgerGeladen += _ =>
        {
            // Only the first report blocks; later reports return at once so that the second load
            // can finish.
            if (ersterGemeldet.IsSet) return;
            ersterGemeldet.Set();
            // Holds the first load inside its KostenträgerGeladen handler, which Sofort runs on
            // the loader's thread.
            weiter.Wait(TimeSpan.FromSeconds(20));
        };
        loader.DauerdiagnosenGeladen += _ => Interlocked.Increment(ref dauerdiagnosen);
        loader.LoadingError += (_, meldung) => fehler.Add(meldung);
        loader.LoadingFinished += (_, _) => Interlocked.Increment(ref fertig);
        var kontext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new Sofort());
        try
        {
            loader.PatientendatenLadenAsync();
            Assert.True(ersterGemeldet.Wait(TimeSpan.FromSeconds(20)));
            // The second load runs to its end while the first one waits.
            loader.PatientendatenLadenAsync();
            // fertig reaches 1 through the second load while the first is still held.
            Assert.True(SpinWait.SpinUntil(() => fertig == 1, 20_000));
            weiter.Set();
            // Once released, the first load also finishes, bringing the count to 2.
            Assert.True(SpinWait.SpinUntil(() => fertig == 2, 20_000));
        }
        finally
        {
            // Set again in finally so that a failed assertion does not leave the first load
            // blocked for up to 20 seconds.
            weiter.Set();
            SynchronizationContext.SetSynchronizationContext(kontext);
        }

        // No error and two permanent-diagnosis reports show that starting a second load neither
        // cancelled nor broke the first.
        Assert.Empty(fehler);
        Assert.Equal(2, dauerdiagnosen);
    }
}
