/*
 * Tests creating, checking, merging and searching patients through their view models on a SQLite
 * file created per test. The constructor registers the database, a recording message box that
 * answers Yes, and two insurer lists, one for each contract type. Liste writes a one-row CSV and
 * loads it into a list of the requested type. Stammdatei adds an insurer master file containing a
 * merged insurer, along with a wider list. NeuVonKarte runs the new-patient-from-card dialog and
 * returns the saved patient, or null when the dialog did not save. Further tests cover the search
 * column settings, Kölner Phonetik and Levenshtein distance.
 */
using Microsoft.Data.Sqlite;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Service;
using solbetix.Tests.Core;
using solbetix.Util;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Patients;

/// <summary>
/// Patient jobs on a fresh SQLite file, registered as App does; message boxes answer Yes.
/// </summary>
[Collection("ServiceLocator")]
public sealed partial class PatientsTests : IDisposable
{
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-pat").FullName;
    private readonly Database db;
    private readonly TestMessageBoxService meldungen = new() { Answer = MessageBoxResult.Yes };

    public PatientsTests()
    {
        db = new Database(Path.Combine(ordner, "data.sqlite"));
        ServiceLocator.RegisterService(db);
        ServiceLocator.RegisterService<IMessageBoxService>(meldungen);
        ServiceLocator.RegisterService(Liste<KassenlisteDzvhae>("kh.csv", "101234567;DE;Klassische Homöopathie"));
        ServiceLocator.RegisterService(Liste<KassenlisteIntegrativeMedizin>("im.csv", "109999999;IM;Integrative Medizin"));
    }

    public void Dispose()
    {
        db.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    /// <summary>
    /// Activator calls the constructor that takes the path, which both list types offer. Initialize
    /// then reads the file. Every list starts with the same header line.
    /// </summary>
    private T Liste<T>(string datei, string zeile) where T : KassenlisteDzvhae
    {
        var pfad = Path.Combine(ordner, datei);
        File.WriteAllText(pfad, "Ik;VertragsKürzel;VertragsTyp\n" + zeile + "\n");
        var liste = (T)Activator.CreateInstance(typeof(T), pfad);
        liste.Initialize(null);
        return liste;
    }

    /// <summary>
    /// Insurer master file with a merged insurer; KH list with DE, and E for the successor.
    /// </summary>
    private void Stammdatei()
    {
        var pfad = Path.Combine(ordner, "sdkt.xml");
        // Kasse builds one insurer element with its VKNR attribute, the same text as full and
        // short name, its IK list, and optional trailing elements.
        string Kasse(string vknr, string name, string iks, string ende = "") =>
            $"<kostentraeger V=\"{vknr}\"><bezeichnung><name V=\"{name}\"/><kurzname V=\"{name}\"/></bezeichnung><ik_liste>{iks}</ik_liste>{ende}</kostentraeger>";
        File.WriteAllText(pfad, "<ehd xmlns=\"urn:ehd/001\"><body><kostentraeger_liste xmlns=\"urn:ehd/kts/001\">" +
            Kasse("01234", "BKK A", "<ik V=\"101234567\"/>") + Kasse("04444", "IKK IM", "<ik V=\"109999999\"/>") +
            Kasse("01111", "BKK Alt", "<ik V=\"101111111\"/>", "<existenzbeendigung V=\"F\"><aufnehmender_kostentraeger V=\"05678\"/></existenzbeendigung>") +
            Kasse("05678", "BKK Neu", "<ik V=\"102222222\"/><ik V=\"103333333\" R=\"abrechnungs_ik\"/>") + "</kostentraeger_liste></body></ehd>");
        var stammdatei = new KostenträgerStammdatei(pfad);
        stammdatei.Initialize(null);
        ServiceLocator.RegisterService(stammdatei);
        // The new list adds the successor's billing IK under contract E. Cards of the ended
        // insurer are expected to end up with that contract.
        ServiceLocator.RegisterService(Liste<KassenlisteDzvhae>("kh2.csv", "101234567;DE;Klassische Homöopathie\n103333333;E;Homöopathie E"));
    }

    /// <summary>
    /// The tests vary the last name and insurance number to get past the duplicate checks, or to
    /// trigger them on purpose.
    /// </summary>
    private static Kostenträger Karte(string nachname = "Meyer", string versNummer = "A123456789") => new()
    {
        KassenNummer = "101234567", KassenName = "BKK A", VersNummer = versNummer, VersArt = "1", Nachname = nachname,
        Vorname = "Anna", Geburtsdatum = new IntDate(1980, 2, 29), Geschlecht = "W", Strasse = "Weg", Hausnummer = "1",
        Plz = "50667", Ort = "Köln", Land = "D", ErstelltAm = new IntDate(2024, 5, 2)
    };

    private Patient NeuVonKarte(Kostenträger karte, Action<PatientNeuKarteViewModel> eingabe = null)
    {
        // The doctor list holds one doctor with Id 3, and 3 is passed as the selected doctor.
        // eingabe lets a test change the dialog, or the database, before OK is pressed.
        using var vm = new PatientNeuKarteViewModel(karte, false, new[] { new Arzt { Id = 3 } }, 3) { View = new TestView() };
        eingabe?.Invoke(vm);
        vm.OkCommand.Execute(null);
        return vm.View.DialogResult == true ? vm.Patient : null;
    }

    [Fact]
    public void NeuerPatientVonKarteErhältNächsteFreieNummerKasseVertragUndEinlesevorgang()
    {
        var erster = NeuVonKarte(Karte("Schmidt", "B000000001"));
        var karte = Karte();
        var patient = NeuVonKarte(karte);

        var gespeichert = db.Get<Patient>(patient.Id);
        // The patient gets the next number after the first patient, the Kölner Phonetik code of
        // the last name, the card as current insurer, and the DE contract from the KH list entry
        // for the card's IK.
        Assert.Equal((erster.PatNr + 1, "67", karte.Id, "DE", "H", true), (gespeichert.PatNr, gespeichert.Nachnamephonetisch,
            gespeichert.AktKasseId, gespeichert.VertragsTyp, gespeichert.AbrTyp, gespeichert.Aktiv));
        Assert.Equal((patient.Id, "DE"), (db.Get<Kostenträger>(karte.Id).PatientId, db.Get<Kostenträger>(karte.Id).VertragsTyp));
        var einlesung = Assert.Single(Einlesevorgang.GetAll(db, karte.Id));
        // JahrQuartal is the year times ten plus the quarter, so a reading in quarter 2 of 2024
        // gives 20242.
        Assert.Equal((karte.ErstelltAm, 20242), (einlesung.Datum, einlesung.JahrQuartal));
        // The phonetic search matches other spellings of the stored name.
        Assert.Equal(patient.Id, Assert.Single(db.GetAll<Patient>("nachnamephonetisch=@p", new[] { new SqliteParameter("@p", KölnerPhonetik.Get("Maier")) })).Id);
    }

    [Fact]
    public void NeuerPatientVonKarteLehntVergebeneNummerUndVersichertennummerAb()
    {
        var erster = NeuVonKarte(Karte("Schmidt"));
        // The same insurance number again is refused.
        Assert.Null(NeuVonKarte(Karte("Schulz")));
        Assert.Contains("bereits vergeben", meldungen.Shown[^1].Message);
        // A typed number in use is refused, the proposed one taken meanwhile is replaced.
        Assert.Null(NeuVonKarte(Karte("Schulz", "C000000003"), vm => vm.Patient.PatNr = erster.PatNr));
        // If the first patient holds number n, the lambda saves another patient under the proposed
        // n+1 before OK. The dialog must then move to n+2 instead of failing.
        var patient = NeuVonKarte(Karte("Schulz", "C000000003"), vm => db.SaveObject(new Patient { PatNr = vm.Patient.PatNr }));
        Assert.Equal(erster.PatNr + 2, patient.PatNr);
        // Only the first patient, the inserted one and the one saved last exist, so the refused
        // attempts stored nothing.
        Assert.Equal(3, db.GetAll<Patient>().Count());
    }

    [Fact]
    public void NeuerPatientVonHandMitKasseAusDerStammdatei()
    {
        Stammdatei();
        // The service is constructed before its file exists. Only Initialize reads the file.
        var plz = new PostleitzahlenStammdatei(Path.Combine(ordner, "plz.csv"));
        File.WriteAllText(Path.Combine(ordner, "plz.csv"), "50667;Köln;Nordrhein-Westfalen\n");
        plz.Initialize(null);
        ServiceLocator.RegisterService(plz);
        var erster = NeuVonKarte(Karte("Schmidt", "B000000001"));
        using var vm = new PatientNeuManuellViewModel(new[] { new Arzt { Id = 3 } }, 3) { View = new TestView() };
        var p = vm.Patient;
        (p.Nachname, p.Vorname, p.Geburtsdatum, p.Geschlecht, p.Strasse, p.Hausnr, p.Plz) = ("Meyer", "Anna", new IntDate(1980, 1, 2), "W", "Weg", "1", "50667");
        var kt = vm.Kostenträger;
        (kt.KassenNummer, kt.VersArt, kt.VersNummer) = ("101234567", "1", "XA1234567890");
        // The IK is on the KH list, so the DE contract is preselected.
        Assert.True(vm.VertragsTypDE);

        // An insurance number off the A123456789 scheme needs a confirmation; refused, nothing is saved.
        meldungen.Answer = MessageBoxResult.No;
        vm.OkCommand.Execute(null);
        Assert.Contains("Schema", meldungen.Shown[^1].Message);
        Assert.Null(vm.View.DialogResult);
        kt.VersNummer = "A123456789";
        // The answer is still No, so the save succeeding shows that the scheme-conforming number
        // needed no confirmation.
        vm.OkCommand.Execute(null);

        Assert.True(vm.View.DialogResult);
        var pat = db.Get<Patient>(p.Id);
        // The city comes from the postal code file, and the insurer name comes from the master
        // file. The manual card copies the patient's name and city and gets the billing VKNR from
        // the master file.
        Assert.Equal((erster.PatNr + 1, "Köln", "67", kt.Id, "BKK A", "DE", "A123456789"),
            (pat.PatNr, pat.Ort, pat.Nachnamephonetisch, pat.AktKasseId, pat.Kostenträger, pat.VertragsTyp, pat.VersNummer));
        var gespeichert = db.Get<Kostenträger>(kt.Id);
        Assert.Equal((p.Id, true, (int)KartenTyp.Manuell, "01234", "Meyer", "Köln"),
            (gespeichert.PatientId, gespeichert.Manuell, gespeichert.KartenTyp, gespeichert.AbrechVknr, gespeichert.Nachname, gespeichert.Ort));
    }

    [Fact]
    public void ZusammenführenVerschiebtAllesDesEntferntenPatienten()
    {
        var behalten = NeuVonKarte(Karte("Meyer"));
        var weg = NeuVonKarte(Karte("Meier", "B000000001"));
        // A patient created from a card owns exactly one insurer record.
        var kt = Assert.Single(db.GetAll<Kostenträger>("patientid=" + weg.Id));
        var schein = new Schein { PatientId = weg.Id, KostenträgerId = kt.Id, GültigVon = new IntDate(2024, 4, 1), GültigBis = new IntDate(2024, 6, 30) };
        db.SaveObject(schein);
        db.SaveObjects(new DatabaseObject[]
        {
            new Leistung { PatientId = weg.Id, ScheinId = schein.Id, Code = "99600" }, new Diagnose { PatientId = weg.Id, ScheinId = schein.Id, Code = "J45.0" },
            new Dauerdiagnose { PatientId = weg.Id, Code = "I10.90" }, new Einschreibung { PatientId = weg.Id, KostenträgerId = kt.Id },
            new ToDo { PatientId = weg.Id, Kategorie = 1 }, new ArztNotiz { PatientId = weg.Id, Inhalt = "zweite" }, new ArztNotiz { PatientId = behalten.Id, Inhalt = "erste" }
        });
        using var vm = new PatientZusammenführenViewModel { View = new TestView(), PatientA = behalten, PatientB = weg };

        // Another letter-prefixed insurance number on the removed patient stops the merge.
        vm.OkCommand.Execute(null);
        Assert.Contains("Konflikt", meldungen.Shown[^1].Message);
        // The refused merge moved nothing, so the card still belongs to the patient that was to be
        // removed.
        Assert.Equal(weg.Id, db.Get<Kostenträger>(kt.Id).PatientId);

        kt.VersNummer = "A123456789";
        db.SaveObject(kt);
        vm.PatientB = null;
        // PatientB is cleared and then set to a fresh copy loaded after the card change, before OK
        // is tried again.
        vm.PatientB = db.Get<Patient>(weg.Id);
        vm.OkCommand.Execute(null);
        Assert.True(vm.View.DialogResult);
        Assert.Empty(db.GetAll<Patient>("id=" + weg.Id));
        // Every dependent table must be free of rows that still point to the removed patient.
        foreach (var tabelle in new[] { "kostentraeger", "schein", "leistung", "diagnose", "dauerdiagnose", "einschreibung", "todo", "arztnotiz" })
            Assert.Equal(0, db.ExecuteScalar($"select count(*) from {tabelle} where patientid={weg.Id}"));
        // The kept patient now owns both cards.
        Assert.Equal(2, db.GetAll<Kostenträger>("patientid=" + behalten.Id).Count());
        // The two doctor notes become one note, with the kept patient's text first, joined by a
        // newline.
        Assert.Equal("erste" + Environment.NewLine + "zweite", ArztNotiz.Get(db, behalten.Id).Inhalt);
    }

    [Fact]
    public void SpaltenauswahlBietetJedeSpalteEinmalUndSpeichertSie()
    {
        var datei = Path.Combine(ordner, "suche.xml");
        using var vm = new SuchListeKonfigViewModel(datei) { View = new TestView() };
        // The eleven entries all have distinct property names, so no column is offered twice.
        Assert.Equal(11, vm.Spalten.Select(s => s.PropName).Distinct().Count());
        Assert.Equal(11, vm.Spalten.Count());
        vm.Spalten.First(s => s.PropName == nameof(SucheSpaltenSettings.Geburtsdatum)).IsSelected = false;
        vm.OkCommand.Execute(null);

        // A new settings object reads the file that OK wrote. The cleared column is off, and the
        // others, such as Wohnort, stay on.
        var settings = new SucheSpaltenSettings(datei);
        settings.Load();
        Assert.Equal((false, true), (settings.Geburtsdatum, settings.Wohnort));
    }

    [Fact]
    public void PhonetikUndLevenshteinFindenÄhnlicheNamen()
    {
        Assert.Equal("65752682", KölnerPhonetik.Get("Müller-Lüdenscheidt"));
        // Kölner Phonetik maps Meier and Mayr to the same code, and ß to the same code as ss.
        Assert.Equal(KölnerPhonetik.Get("Meier"), KölnerPhonetik.Get("Mayr"));
        Assert.Equal(KölnerPhonetik.Get("Strauss"), KölnerPhonetik.Get("Strauß"));
        Assert.NotEqual(KölnerPhonetik.Get("Meier"), KölnerPhonetik.Get("Müller"));
        // A null name yields an empty code, not an exception.
        Assert.Equal("", KölnerPhonetik.Get(null));

        var leven = new Levenshtein("Schmitt");
        // The distance ignores case, so schmitt gives 0. Swapping t for d gives 1, an added e plus
        // that swap gives 2, and the empty string costs the full length of 7.
        Assert.Equal((0, 1, 2, 7), (leven.DistanceFrom("schmitt"), leven.DistanceFrom("Schmidt"), leven.DistanceFrom("Schmiedt"), leven.DistanceFrom("")));
    }
}
