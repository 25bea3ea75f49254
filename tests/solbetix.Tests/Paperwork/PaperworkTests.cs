/*
 * Runs the patient tab's dialog view models against a SQLite file created per test: text snippets,
 * enrolments, contract details, to-dos, patient number edits, an insurer's reading history and the
 * rest-period calculator. The constructor registers the database, a message box service that
 * records each message and answers Yes, and a one-row insurer list in ServiceLocator. It then
 * stores one patient and one insurer record for the tests to work on. Each dialog gets a TestView
 * whose DialogResult shows the outcome: true when the dialog saved, null when a check kept it
 * open, and false when the save was refused. The shared collection keeps xUnit from running these
 * tests in parallel with others that use ServiceLocator.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Data.Sqlite;
using solbetix.Model;
using solbetix.Service;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Paperwork;

/// <summary>
/// The patient tab's dialogs on a fresh SQLite file, registered as App does; message boxes answer
/// Yes.
/// </summary>
[Collection("ServiceLocator")]
public sealed class PaperworkTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, file and
    /// registrations.
    /// </summary>
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-paper").FullName;
    private readonly Database db;
    private readonly TestMessageBoxService meldungen = new() { Answer = MessageBoxResult.Yes };
    private readonly Patient patient;
    private readonly Kostenträger kasse;

    public PaperworkTests()
    {
        db = new Database(Path.Combine(ordner, "data.sqlite"));
        ServiceLocator.RegisterService(db);
        ServiceLocator.RegisterService<IMessageBoxService>(meldungen);
        var liste = Path.Combine(ordner, "kh.csv");
        // A header line and one row. The row's IK equals the stored insurer's KassenNummer, so the
        // enrolment dialog finds contract info for it.
        File.WriteAllText(liste, "Ik;VertragsKürzel;VertragsTyp\n101234567;DE;Klassische Homöopathie\n");
        var kassenliste = new KassenlisteDzvhae(liste);
        kassenliste.Initialize(null);
        ServiceLocator.RegisterService(kassenliste);
        patient = new Patient { PatNr = 7, Nachname = "Muster", Vorname = "Anna", Geburtsdatum = new IntDate(1980, 3, 1), Geschlecht = "W", Strasse = "Weg", Plz = "50667", Ort = "Köln", Land = "D", Aktiv = true };
        db.SaveObject(patient);
        // The group and DMP codes are stored as single digits. KostenträgerBearbeitenViewModel is
        // expected to show them as the two-digit codes 04 and 01.
        kasse = new Kostenträger { PatientId = patient.Id, KassenNummer = "101234567", KassenName = "BKK A", VersNummer = "A123456789", VertragsTyp = "DE", BesPersGruppe = "4", DmpKennzeichen = "1" };
        db.SaveObject(kasse);
    }

    public void Dispose()
    {
        db.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    /// <summary>
    /// Provides only the patient. Every other member returns null or does nothing, and the
    /// enrolment dialog works with that in these tests.
    /// </summary>
    private sealed class Kontext(Patient patient) : IPatientKontext
    {
        public Patient Patient => patient;
        public IAbrechnungsKontext AbrechnungsKontext => null;
        public Regelwerk.IRegelwerksKontext RegelwerksKontext => null;
        public ObservableCollection<Dauerdiagnose> Dauerdiagnosen => null;
        public void LeistungHinzugefügt(Leistung leistung) { }
        public void DiagnoseHinzugefügt(Diagnose diagnose) { }
    }

    /// <summary>
    /// Fills in a new snippet and presses OK. The caller reads View.DialogResult to learn whether
    /// the snippet was saved, and reads meldungen for the reason if it was not.
    /// </summary>
    private TextbausteinBearbeitenViewModel NeuerTextbaustein(string kürzel)
    {
        var vm = new TextbausteinBearbeitenViewModel(0) { View = new TestView() };
        vm.Textbaustein.Kürzel = kürzel;
        vm.Textbaustein.Text = "Mit freundlichen Grüßen";
        vm.OkCommand.Execute(null);
        return vm;
    }

    [Fact]
    public void TextbausteinWirdNachDemSpeichernBeimTabulatorEingesetzt()
    {
        var service = new TextbausteinService();
        // The service reads snippets only in LoadFromDatabase, so a snippet saved later appears
        // only after a reload. The lookup is case-sensitive, so MFG is not found.
        Assert.True(NeuerTextbaustein("mfg").View.DialogResult);
        service.LoadFromDatabase();
        Assert.True(service.TryGetTextbaustein("mfg", out var text));
        Assert.Equal("Mit freundlichen Grüßen", text);
        Assert.False(service.TryGetTextbaustein("MFG", out _));

        // an abbreviation already used, or one the note windows could never take as one word
        Assert.Null(NeuerTextbaustein("mfg").View.DialogResult);
        Assert.Null(NeuerTextbaustein("z.B").View.DialogResult);
        // Each of the two refusals left exactly one message, in this order, and kept its dialog
        // open.
        Assert.Equal(new[] { "Das Kürzel \"mfg\" ist bereits vergeben.", "Das Kürzel darf keine Leerzeichen und keines der Zeichen . ; : , enthalten." },
            meldungen.Shown.Select(m => m.Message));

        var verwalten = new TextbausteineVerwaltenViewModel { View = new TestView() };
        // Deleting the only snippet sets WasChanged. The service still needs a reload before the
        // deletion shows.
        verwalten.LöschenCommand.Execute(verwalten.Textbausteine.Single());
        Assert.True(verwalten.WasChanged);
        service.LoadFromDatabase();
        Assert.False(service.TryGetTextbaustein("mfg", out _));
    }

    [Fact]
    public void EinschreibungWirdGespeichertUndEineZwischenzeitlicheÄnderungAbgewiesen()
    {
        // Opened with an insurer, the dialog creates a new enrolment for that insurer and takes
        // the contract type from the list entry.
        var neu = new EinschreibungBearbeitenViewModel(new Kontext(patient), kasse) { View = new TestView() };
        Assert.False(neu.KeineKassenInfoGefunden);
        neu.Einschreibung.Datum = new IntDate(2024, 2, 5);
        neu.OkCommand.Execute(null);
        Assert.True(neu.View.DialogResult);
        var gespeichert = db.GetAll<Einschreibung>().Single();
        Assert.Equal((patient.Id, kasse.Id, "DE", new IntDate(2024, 2, 5)), (gespeichert.PatientId, gespeichert.KostenträgerId, gespeichert.VertragsTyp, gespeichert.Datum));

        // Two dialogs are opened on the same stored enrolment. The first save wins, and the second
        // is refused with a message, so its flag is never written.
        var erster = new EinschreibungBearbeitenViewModel(new Kontext(patient), gespeichert) { View = new TestView() };
        var zweiter = new EinschreibungBearbeitenViewModel(new Kontext(patient), gespeichert) { View = new TestView() };
        erster.Einschreibung.DatumÜbermittlung = new IntDate(2024, 2, 6);
        erster.OkCommand.Execute(null);
        zweiter.Einschreibung.ExterneEinschreibung = true;
        zweiter.OkCommand.Execute(null);

        Assert.Equal((true, false), (erster.View.DialogResult, zweiter.View.DialogResult));
        Assert.StartsWith("Der Datensatz konnte nicht gespeichert werden", meldungen.Shown.Single().Message);
        var stand = db.Get<Einschreibung>(gespeichert.Id);
        Assert.Equal((new IntDate(2024, 2, 6), false), (stand.DatumÜbermittlung, stand.ExterneEinschreibung));

        // a future date is refused; an insurer not on its contract's list is reported to the tab
        erster = new EinschreibungBearbeitenViewModel(new Kontext(patient), stand) { View = new TestView() };
        // A future date keeps the dialog open and saves nothing.
        erster.Einschreibung.Datum = IntDate.Today.PlusDays(1);
        erster.OkCommand.Execute(null);
        Assert.Null(erster.View.DialogResult);
        kasse.KassenNummer = "109999999";
        // The changed IK is not on the list, so the dialog reports that it found no insurer info.
        Assert.True(new EinschreibungBearbeitenViewModel(new Kontext(patient), kasse).KeineKassenInfoGefunden);
    }

    [Fact]
    public void VertragsangabenWerdenGespeichertUndEineZwischenzeitlicheÄnderungAbgewiesen()
    {
        // Both dialogs load the same patient. As with enrolments, the later save is refused, so
        // the last visit stays Null while the first dialog's dates are stored.
        var erster = new VertragsangabenBearbeitenViewModel(patient.Id) { View = new TestView() };
        var zweiter = new VertragsangabenBearbeitenViewModel(patient.Id) { View = new TestView() };
        erster.Patient.Erstanamnese = new IntDate(2024, 2, 5);
        erster.Ruhezeit.ErsteLeistung = new IntDate(2024, 2, 5);
        erster.OkCommand.Execute(null);
        zweiter.Patient.LetzterBesuch = new IntDate(2024, 3, 1);
        zweiter.OkCommand.Execute(null);

        var stand = db.Get<Patient>(patient.Id);
        Assert.Equal((new IntDate(2024, 2, 5), erster.Ruhezeit.ErsteLeistung, IntDate.Null), (stand.Erstanamnese, stand.ErsteLeistung, stand.LetzterBesuch));
        Assert.StartsWith("Der Datensatz konnte nicht gespeichert werden", meldungen.Shown.Single().Message);
    }

    [Fact]
    public void ToDoFürEinQuartalWirdMitDessenErstemTagGefunden()
    {
        // Stepping back one quarter from quarter 1 of 2024 gives quarter 4 of 2023, and the
        // to-do's date becomes that quarter's first day. The dialog does not save, so the test
        // stores the to-do itself. The second constructor argument becomes ArztId.
        var vm = new TodoErstellenViewModel(patient.Id, 3) { View = new TestView(), Jahr = 2024, Quartal = 1 };
        vm.VorherigesQuartalCommand.Execute(null);
        vm.OkCommand.Execute(null);
        Assert.True(vm.View.DialogResult);
        db.SaveObject(vm.ToDo);

        var todo = ToDo.GetFürPatient(db, patient.Id).Single();
        Assert.Equal((new IntDate(2023, 10, 1), 1, 3), (todo.Datum, todo.Kategorie, todo.ArztId));
        Assert.Equal("Q4/2023 muss bei diesem Patienten noch abgerechnet werden.", new ToDoViewModel(todo, db, null).DisplayText);

        // Year 1999 is refused with one message, and the dialog stays open.
        var falsch = new TodoErstellenViewModel(patient.Id) { View = new TestView(), Jahr = 1999 };
        falsch.OkCommand.Execute(null);
        Assert.Null(falsch.View.DialogResult);
        Assert.Equal("Bitte geben Sie ein gültiges Jahr an.", meldungen.Shown.Single().Message);
    }

    [Fact]
    public void PatientennummerBleibtEindeutig()
    {
        db.SaveObject(new Patient { PatNr = 8, Nachname = "Andere", Vorname = "Eva", Geburtsdatum = new IntDate(1970, 1, 1), Geschlecht = "W", Strasse = "Weg", Plz = "50667", Ort = "Köln", Land = "D" });
        // Setting the number another patient holds keeps the dialog open with a message. A free
        // number then saves.
        var vm = new PatientBearbeitenViewModel(patient.Id) { View = new TestView() };
        vm.Patient.PatNr = 8;
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        Assert.Equal("Die Patienten-Nummer 8 ist bereits vergeben!", meldungen.Shown.Last().Message);

        vm.Patient.PatNr = 9;
        vm.OkCommand.Execute(null);
        Assert.True(vm.View.DialogResult);
        Assert.Equal(9, db.Get<Patient>(patient.Id).PatNr);
    }

    [Fact]
    public void KartenkostenträgerZeigtEinlesungenNeuesteZuerstMitAbrechnungsstand()
    {
        // There are two readings, one in quarter 1 and one in quarter 2. Only the quarter 1 case
        // carries a billing Id, so that reading is marked as billed, and the newer reading is
        // listed first.
        db.SaveObject(new Einlesevorgang { KostenträgerId = kasse.Id, Datum = new IntDate(2024, 2, 5) });
        db.SaveObject(new Einlesevorgang { KostenträgerId = kasse.Id, Datum = new IntDate(2024, 4, 8) });
        db.SaveObject(new Schein { PatientId = patient.Id, KostenträgerId = kasse.Id, GültigVon = new IntDate(2024, 1, 1), GültigBis = new IntDate(2024, 3, 31), AbrechnungId = 4 });
        db.SaveObject(new Schein { PatientId = patient.Id, KostenträgerId = kasse.Id, GültigVon = new IntDate(2024, 4, 1), GültigBis = new IntDate(2024, 6, 30) });

        var vm = new KostenträgerBearbeitenViewModel(kasse.Id);

        Assert.Equal(new[] { (new IntDate(2024, 4, 8), false), (new IntDate(2024, 2, 5), true) }, vm.Einlesedaten.Select(e => (e.EinleseDatum, e.Abgerechnet)));
        Assert.Equal(("04", "01"), (vm.Kostenträger.BesPersGruppe, vm.Kostenträger.DmpKennzeichen));
    }

    [Fact]
    public void LeereRuhezeitOderErsteLeistungSetztDieBerechnetenWerteZurück()
    {
        // A first service a little over two years ago puts the patient inside the rest period,
        // with some progress shown.
        var ruhezeit = new RuhezeitViewModel { ErsteLeistung = IntDate.Today.PlusYears(-2).PlusDays(-30) };
        Assert.True(ruhezeit.InRuhezeit);
        Assert.True(ruhezeit.Prozent > 0);
        var geändert = new List<string>();
        ((INotifyPropertyChanged)ruhezeit).PropertyChanged += (_, e) => geändert.Add(e.PropertyName);

        // Clearing the start of the rest period resets InRuhezeit and Prozent, raises change
        // notifications for both, and clears ErsteLeistung as well.
        ruhezeit.StartRuhezeit = IntDate.Null;

        Assert.Equal((false, 0, IntDate.Null), (ruhezeit.InRuhezeit, ruhezeit.Prozent, ruhezeit.ErsteLeistung));
        Assert.Contains(nameof(RuhezeitViewModel.InRuhezeit), geändert);
        Assert.Contains(nameof(RuhezeitViewModel.Prozent), geändert);

        // Clearing the first service clears every date computed from it.
        ruhezeit.ErsteLeistung = IntDate.Today.PlusYears(-1);
        ruhezeit.ErsteLeistung = IntDate.Null;
        Assert.Equal((IntDate.Null, IntDate.Null, IntDate.Null), (ruhezeit.StartLeistungszeitraum, ruhezeit.StartRuhezeit, ruhezeit.EndeRuhezeit));
    }
}
