/*
 * Tests preparing and creating a quarterly billing run against the test database from
 * AbrechnungsDaten. Laden drives the preparation dialog's loader through reflection, to check
 * which cases are chosen and how each is rated. Info turns a stored case into the ScheinInfo that
 * the creation code takes. Erstellen runs the creation view model with a fake timer and a plain
 * copy in place of encryption, and returns the stored run, whose archives the last tests open.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;
using ScheinInfo = solbetix.ViewModel.AbrechnungVorbereitenViewModel.AbrechnungScheinInfo;

namespace solbetix.Tests.Billing;

[Collection("ServiceLocator")]
public sealed class AbrechnungErstellenTests : IDisposable
{
    private readonly AbrechnungsDaten daten = new();
    private static readonly IntDate Q1 = new(2024, 2, 10), Q2 = new(2024, 5, 10);

    public void Dispose() => daten.Dispose();

    /// <summary>
    /// Runs the dialog's loader as its worker does. The dialog's constructor needs WPF (the list's
    /// CollectionView), so the view model is made without it and given the fields the constructor
    /// sets for the doctor and the range.
    /// </summary>
    private List<ScheinInfo> Laden(IntDate von, bool klassisch, bool integrativ, out bool abrechnungExistiert)
    {
        // An object made without its constructor has all fields at their defaults, so the fields
        // the loader needs are set below by reflection.
        var vm = (AbrechnungVorbereitenViewModel)RuntimeHelpers.GetUninitializedObject(typeof(AbrechnungVorbereitenViewModel));
        var worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        var geladen = new List<ScheinInfo>();
        // Each progress report should carry one ScheinInfo. A report of anything else throws and
        // fails the test.
        worker.ProgressChanged += (_, e) => geladen.Add((ScheinInfo)e.UserState ?? throw new Exception((string)e.UserState));
        void Setze(Type typ, string feld, object wert) => typ.GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(vm, wert);
        Setze(typeof(DbDialogViewModel), "Db", daten.Db);
        Setze(typeof(AbrechnungVorbereitenViewModel), "<Arzt>k__BackingField", daten.Arzt);
        Setze(typeof(AbrechnungVorbereitenViewModel), "abrechnungVon", von);
        // The end always stays at the end of Q2 and only the start varies; this is how a test asks
        // for the previous quarter too.
        Setze(typeof(AbrechnungVorbereitenViewModel), "abrechnungBis", Q2.QuartalEnde);
        Setze(typeof(AbrechnungVorbereitenViewModel), "klassischeHomöopathieAbrechnen", klassisch);
        Setze(typeof(AbrechnungVorbereitenViewModel), "integrativeMedizinAbrechnen", integrativ);
        Setze(typeof(AbrechnungVorbereitenViewModel), "worker", worker);
        // The loader is invoked directly, with the worker as sender and no argument, instead of
        // through RunWorkerAsync.
        typeof(AbrechnungVorbereitenViewModel).GetMethod("WorkerOnDoWork", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, new object[] { worker, null });
        abrechnungExistiert = vm.AbrechnungExistiertBereits;
        return geladen;
    }

    [Fact]
    public void VorbereitenWähltDieOffenenFälleDesZeitraumsUndVertragsUndPrüftSieAufVollständigkeit()
    {
        // Of these eight cases, only the first four are open Q2 cases without a contract argument.
        // Eich is IM, Fink lies in Q1, Gans is already part of a run and Horn lies in Q3.
        var ok = daten.Fall("Adler", Q2);
        var ohneQualifizierung = daten.Fall("Berg", Q2, qualifizierung: " ");
        var ohneLeistung = daten.Fall("Cremer", Q2, leistungen: Array.Empty<string>());
        var ktFehlerhaft = daten.Fall("Dorn", Q2);
        // Dorn's insurer is stored with an empty VersArt, which shows up below as "KT fehlerhaft".
        var kt = daten.Db.Get<Kostenträger>(ktFehlerhaft.KostenträgerId);
        kt.VersArt = "";
        daten.Db.SaveObject(kt);
        var im = daten.Fall("Eich", Q2, "IM");
        var vorquartal = daten.Fall("Fink", Q1, "IM");
        var abgerechnet = daten.Fall("Gans", Q2);
        daten.Lauf(Q2, "", abgerechnet);
        daten.Fall("Horn", new IntDate(2024, 8, 1));

        // The only stored run is Gans's Q2 run, and the loader reports that a run already exists.
        var kh = Laden(Q2.QuartalStart, true, false, out bool existiert).OrderBy(i => i.Schein.Id).ToList();
        Assert.True(existiert);
        // Status code 0 marks a complete case and 1 an incomplete one, and the text names the
        // cause.
        Assert.Equal(new[]
            {
                (ok.Id, "OK", 0, true), (ohneQualifizierung.Id, "Unvollständig (Diagnosefehler)", 1, false),
                (ohneLeistung.Id, "Unvollständig", 1, false), (ktFehlerhaft.Id, "KT fehlerhaft", 1, false)
            },
            kh.Select(i => (i.Schein.Id, i.StatusText, i.StatusCode, i.Vollständig)));

        // A case left out of billing is skipped but keeps its completeness.
        kh[0].Abrechnen = false;
        Assert.Equal(("Überspringen", 2, true), (kh[0].StatusText, kh[0].StatusCode, kh[0].Vollständig));
        kh[0].Abrechnen = true;
        Assert.Equal("OK", kh[0].StatusText);

        Assert.Equal(new[] { im.Id }, Laden(Q2.QuartalStart, false, true, out _).Select(i => i.Schein.Id));
        // With the previous quarter (the dialog's AuchVorQuartal) the range starts three months earlier.
        Assert.Equal(new[] { im.Id, vorquartal.Id }, Laden(Q1.QuartalStart, false, true, out _).Select(i => i.Schein.Id).Order());
        // Both contracts from the start of Q1 give 4 + 2 = 6 cases, still without Gans and Horn.
        Assert.Equal(6, Laden(Q1.QuartalStart, true, true, out _).Count);
    }

    /// <summary>
    /// Gathers the case's patient, insurer, services and diagnoses from the database into the form
    /// the creation code takes.
    /// </summary>
    private ScheinInfo Info(Schein schein) => new()
    {
        Schein = schein, Patient = daten.Db.Get<Patient>(schein.PatientId), Kostenträger = daten.Db.Get<Kostenträger>(schein.KostenträgerId),
        Leistungen = daten.Db.GetAll<Leistung>("scheinid=" + schein.Id).ToList(), Diagnosen = daten.Db.GetAll<Diagnose>("scheinid=" + schein.Id).ToList()
    };

    [Fact]
    public void AbrechnungsdateiEinesFallsEnthältLeistungenUndDiagnosen()
    {
        var info = Info(daten.Fall("Adler", Q2, leistungen: new[] { "99600", "12345" }, diagnosen: new[] { "J45.0", "U07.1" }));
        // When the last argument of ErstelleAbrechnungsDatei is true, this marker is appended to
        // the written code (U07.1!). When it is false, the Icd stays U07.1.
        info.Diagnosen[1].NotationsKennzeichen = "!";
        // These flags and the date add a 99000 procedure dated 2023-11-02 ahead of the case's own
        // services.
        info.Patient.EaAnderweitig = info.Patient.EaÜbertragen = true;
        info.Patient.ExtEaDatum = new IntDate(2023, 11, 2);
        string datei = Path.Combine(daten.Ordner, "fall.KH");

        AbrechnungErstellenViewModel.ErstelleAbrechnungsDatei(info, daten.Arzt, daten.Praxis, true).Save(datei);

        var xml = XDocument.Load(datei);
        XNamespace cda = "urn::hl7-org/cda", ssu = "urn::sciphox-org/sciphox";
        Assert.Equal("F", xml.Descendants(cda + "administrative_gender_cd").Single().Attribute("V").Value);
        Assert.Equal((info.Schein.Id.ToString(), "987654321"), (xml.Root.Element(cda + "clinical_document_header").Element(cda + "id").Attribute("EX").Value,
            xml.Descendants(cda + "provider").Descendants(cda + "id").Single().Attribute("EX").Value));
        // Each date's DN is its year and quarter: 2024-05-10 gives 20242 and 2023-11-02 gives
        // 20234.
        Assert.Equal(new[]
            {
                ("99000", "Homöopathische Erstanamnese wurde vor der Teilnahme am Selektivvertrag erbracht.", "2023-11-02", "20234"),
                ("99600", "Homöopathische Erstanamnese ab 12 Jahre", "2024-05-10", "20242"), ("12345", "GNR 12345", "2024-05-10", "20242")
            },
            xml.Descendants(ssu + "Prozedur").Select(p => (p.Element(ssu + "Prozedurcode").Attribute("V").Value, p.Element(ssu + "Prozedurcode").Attribute("DN").Value,
                p.Element(ssu + "Prozedurdatum").Attribute("V").Value, p.Element(ssu + "Prozedurdatum").Attribute("DN").Value)));
        Assert.Equal(new[] { ("J45.0", "G"), ("U07.1!", "G") },
            xml.Descendants(ssu + "Diagnose").Select(d => (d.Element(ssu + "Diagnosecode").Attribute("V").Value, d.Element(ssu + "Diagnosezusatz").Attribute("value").Value)));
        Assert.Equal("U07.1", AbrechnungErstellenViewModel.ErstelleAbrechnungsDatei(info, daten.Arzt, daten.Praxis, false).LevelOne.Body.Diagnosen[1].Icd);

        // A postal code that contains a letter makes the file builder throw, and the message names
        // the patient.
        info.Patient.Plz = "5066X";
        var fehler = Assert.Throws<Exception>(() => AbrechnungErstellenViewModel.ErstelleAbrechnungsDatei(info, daten.Arzt, daten.Praxis, true));
        Assert.Equal("Keine gültige Postleitzahl bei Patient Adler, Anna", fehler.Message);
    }

    private sealed class Timer : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;
        public bool Läuft { get; private set; }
        public void Start() => Läuft = true;
        public void Stop() => Läuft = false;
        public void Feuern() => Tick?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The run with everything but the call of gpg.exe, whose output is stood in by a copy.</summary>
    private sealed class OhneGpg(string installDir, int typ, IEnumerable<ScheinInfo> scheine, AbrechnungsDaten daten)
        : AbrechnungErstellenViewModel(installDir, typ, Q2.QuartalStart, Q2.QuartalEnde, scheine, daten.Arzt, daten.Praxis, false)
    {
        /// <summary>
        /// The copy gets the .gpg name, so the archive holds readable XML under the encrypted file
        /// name; the last test relies on this.
        /// </summary>
        protected override void EncryptFile(string dateiname) => File.Copy(dateiname, dateiname + ".gpg");
    }

    private Abrechnung Erstellen(int typ, params Schein[] scheine)
    {
        var timer = new Timer();
        // The timer is registered before the view model is built, because the test expects the
        // constructor to have started it already.
        ServiceLocator.RegisterService<IDispatcherTimer>(() => timer);
        var ui = new UiThread();
        using var vm = new OhneGpg(daten.Ordner, typ, scheine.Select(Info), daten) { View = new TestView() };
        Assert.True(timer.Läuft && vm.IsBusy);
        // A single tick, fired on the UI thread, sets the run going. Abarbeiten then works until
        // the dialog result is set, and true means the run finished.
        UiThread.Starte(ui, () => { timer.Feuern(); return 0; });
        ui.Abarbeiten(() => vm.View.DialogResult != null);
        Assert.True(vm.View.DialogResult);
        return daten.Db.Get<Abrechnung>(vm.ErstellteAbrechnungId);
    }

    private static string[] Einträge(string zip)
    {
        using var archiv = ZipFile.OpenRead(zip);
        return archiv.Entries.Select(e => e.Name).ToArray();
    }

    [Fact]
    public void AbrechnungSchreibtBeideArchiveUndSetztDieFälleAufAbgerechnet()
    {
        var kh = new[] { daten.Fall("Adler", Q2), daten.Fall("Berg", Q2) };
        var im = daten.Fall("Cremer", Q2, "IM");
        // Dorn is never passed to a run, so it stays open. Cremer stays open until the second run.
        var offen = daten.Fall("Dorn", Q2);

        var lauf = Erstellen(1, kh);
        // The archives sit under the practice's BSNR and the quarter, and are named by the LANR
        // and today's UTC date as yyyyMMdd.
        string ordner = Path.Combine(daten.Ordner, "abrechnung", "BSNR_123456700", "2024Q2"), heute = $"987654321_{DateTime.UtcNow:yyyyMMdd}";
        Assert.Equal((2, "Quartalsabrechnung Q2 2024 Klassische Homöopathie", 1, Q2.QuartalStart, Q2.QuartalEnde, "123456700", "987654321", "Q"),
            (lauf.AnzahlScheine, lauf.Beschreibung, lauf.AbrechnungsTyp, lauf.DatumVon, lauf.DatumBis, lauf.BSNR, lauf.LANR, lauf.Intervall));
        Assert.Equal(Path.Combine(ordner, heute + ".zip"), lauf.DateiName);
        // The encrypted archive holds one LANR_caseid.KH.gpg per case. The unencrypted archive
        // holds the same names without .gpg.
        Assert.Equal(kh.Select(s => $"987654321_{s.Id}.KH.gpg"), Einträge(lauf.DateiName));
        Assert.Equal(kh.Select(s => $"987654321_{s.Id}.KH"), Einträge(Path.Combine(ordner + "_unverschluesselt", heute + "_unverschluesselt.zip")));
        // Billed cases get the run's id and status 2. The two cases not passed in keep 0 and 0.
        Assert.Equal(new[] { (lauf.Id, 2), (lauf.Id, 2), (0, 0), (0, 0) },
            kh.Append(im).Append(offen).Select(s => daten.Db.Get<Schein>(s.Id)).Select(s => (s.AbrechnungId, s.Status)));
        Assert.False(Directory.Exists(Path.Combine(ordner + "_unverschluesselt", "temp")));
        Assert.Equal(new IntDate(lauf.ErstelltAm), daten.Db.Get<Arzt>(daten.Arzt.Id).LetzteAbrechnung);

        // The second contract type on the same day gets its own archives.
        var lauf2 = Erstellen(2, im);
        // Its files get the suffix _2, so their names differ from the first run's archives.
        Assert.Equal(("Quartalsabrechnung Q2 2024 Integrative Medizin", Path.Combine(ordner, heute + "_2.zip")), (lauf2.Beschreibung, lauf2.DateiName));
        Assert.True(File.Exists(Path.Combine(ordner + "_unverschluesselt", heute + "_unverschluesselt_2.zip")));
        Assert.Equal((lauf2.Id, 2), (daten.Db.Get<Schein>(im.Id).AbrechnungId, daten.Db.Get<Schein>(im.Id).Status));
    }

    [Fact]
    public void VerschlüsselteDateiEinesAbgebrochenenLaufsWirdNichtAbgerechnet()
    {
        var fall = daten.Fall("Adler", Q2);
        // Leaves a temp folder from an earlier run that holds a file with the very name the new
        // run writes, but with the content "alt".
        var temp = Directory.CreateDirectory(Path.Combine(daten.Ordner, "abrechnung", "BSNR_123456700", "2024Q2_unverschluesselt", "temp"));
        File.WriteAllText(Path.Combine(temp.FullName, $"987654321_{fall.Id}.KH.gpg"), "alt");
        ServiceLocator.RegisterService<IMessageBoxService>(new TestMessageBoxService());

        var lauf = Erstellen(1, fall);

        // The single entry contains the patient's name, so the archive took the freshly written
        // copy and not the old file.
        using var archiv = ZipFile.OpenRead(lauf.DateiName);
        using var inhalt = new StreamReader(archiv.Entries.Single().Open());
        Assert.Contains("Adler", inhalt.ReadToEnd());
    }
}
