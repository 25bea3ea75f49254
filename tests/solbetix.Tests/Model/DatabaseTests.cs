/*
 * Exercises the Database layer end to end against a SQLite file created for each test: storing and
 * loading linked patient, card, case, service and diagnosis records, lookups by number, name and
 * card hash, rollback across threads, parallel writers, a modification check through a second
 * connection, upgrading an older file, reversing a billing run, and password hashing. The
 * constructor opens the file with an upgrade handler that throws, so a fresh file that asks for an
 * upgrade fails at setup. Dispose closes the database and clears SQLite's pools before deleting
 * the folder. Several tests start from PatientAnlegen, which leaves one patient with one card, one
 * case, one service and one diagnosis.
 */
using Microsoft.Data.Sqlite;
using solbetix.Model;
using Xunit;

namespace solbetix.Tests.Model;

/// <summary>
/// Each test works on a fresh SQLite file in a temp folder (this also checks that SQLite's native
/// library loads here).
/// </summary>
public sealed class DatabaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own folder
    /// and its own database file.
    /// </summary>
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-db").FullName;
    private readonly Database db;

    public DatabaseTests()
    {
        // The second argument is the handler raised when the file needs a schema upgrade. A newly
        // created file must not raise it, so throwing here makes such a case fail at construction.
        db = new Database(Path.Combine(ordner, "data.sqlite"), (_, _) => throw new InvalidOperationException("neue Datei braucht kein Upgrade"));
    }

    public void Dispose()
    {
        db.Close();
        // Pooled connections can keep the file open after Close. Clearing all pools releases the
        // file so the recursive delete can remove the folder.
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    /// <summary>
    /// The card has a leap-day birth date, so the load test also checks that such a date is stored
    /// and read back unchanged.
    /// </summary>
    private static Kostenträger Karte() => new()
    {
        KassenNummer = "101234567", KassenName = "AOK", VersNummer = "A123456789", VersArt = "1", Nachname = "Muster",
        Vorname = "Anna", Titel = "Dr.", Geburtsdatum = new IntDate(1980, 2, 29), Strasse = "Weg", Hausnummer = "1",
        Plz = "50667", Ort = "Köln", Land = "D", ErstelltAm = new IntDate(2024, 5, 2), VertragsTyp = "DE"
    };

    /// <summary>
    /// As PatientNeuKarteViewModel stores a new patient from a card, then a case with a service
    /// and a diagnosis.
    /// </summary>
    private (Patient, Kostenträger, Schein) PatientAnlegen()
    {
        var kt = Karte();
        var patient = Patient.FromKostenträger(kt);
        // The number is fetched before the transaction opens. On the empty table this gives 1,
        // which the first test checks.
        patient.PatNr = Patient.NächsteFreiePatNr(db);
        patient.Aktiv = true;
        // The patient is saved twice in one transaction. The first save assigns the Id that the
        // card needs as PatientId. The second save stores the card's Id and the fields copied from
        // it, so the two records reference each other.
        using (var tr = db.CreateTransaction())
        {
            db.SaveObject(patient, tr);
            kt.PatientId = patient.Id;
            // The stored hash is what Kostenträger.SucheKarte later matches when the same card is
            // read again.
            kt.ComputeHashValue();
            db.SaveObject(kt, tr);
            patient.AktKasseId = kt.Id;
            patient.VersNummer = kt.VersNummer;
            patient.Kostenträger = kt.KassenName;
            patient.VertragsTyp = kt.VertragsTyp;
            db.SaveObject(patient, tr);
            tr.Commit();
        }
        // The case spans the quarter of the card's reading date. Because the reading falls in
        // quarter 2 of 2024, the range query in the first test finds it.
        var schein = new Schein
        {
            PatientId = patient.Id, KostenträgerId = kt.Id, ArztId = 3, GültigVon = kt.ErstelltAm.QuartalStart,
            GültigBis = kt.ErstelltAm.QuartalEnde, VertragsTyp = "DE", ScheinTyp = "Q"
        };
        db.SaveObject(schein);
        // SaveObjects takes records of different types in one call. Both records point to the case
        // Id that the preceding save assigned.
        db.SaveObjects(new DatabaseObject[]
        {
            new Leistung { PatientId = patient.Id, ScheinId = schein.Id, ArztId = 3, BenutzerId = 4, Code = "99604", VertragsTyp = "DE", Datum = kt.ErstelltAm, Uhrzeit = IntTime.Now, Vertretung = true },
            new Diagnose { PatientId = patient.Id, ScheinId = schein.Id, ArztId = 3, Code = "J45.0", NotationsKennzeichen = "!", Qualifizierung = "G", Bezeichnung = "Asthma", Datum = kt.ErstelltAm }
        });
        return (patient, kt, schein);
    }

    [Fact]
    public void PatientMitKostenträgerScheinLeistungUndDiagnoseWirdGespeichertUndGeladen()
    {
        var (patient, kt, schein) = PatientAnlegen();

        var geladen = db.Get<Patient>(patient.Id);
        // The name is formatted as last name, then title and first name. Vorsatzwort was never set
        // and loads as null.
        Assert.Equal((1, "Muster, Dr. Anna", new IntDate(1980, 2, 29), kt.Id, "A123456789", true, (string)null),
            (geladen.PatNr, geladen.NameVornameMitTitel, geladen.Geburtsdatum, geladen.AktKasseId, geladen.VersNummer, geladen.Aktiv, geladen.Vorsatzwort));
        // With one patient holding number 1, the next free number is 2.
        Assert.Equal(2, Patient.NächsteFreiePatNr(db));
        Assert.Equal(patient.Id, Patient.SucheVersNummer(db, "A123456789").Id);
        Assert.Null(Patient.SucheVersNummer(db, "B000000000"));
        // SucheNachName matches a prefix, so three letters find the stored last name.
        Assert.Equal(patient.Id, Assert.Single(Patient.SucheNachName(db, "Mus")).Id);

        // The same card read again is recognised by its hash; another reading date does not matter.
        var nochmal = Karte();
        nochmal.ErstelltAm = IntDate.Today;
        nochmal.ComputeHashValue();
        Assert.Equal(kt.Id, Kostenträger.SucheKarte(db, nochmal.HashValue).Id);
        // The street is part of the hash, so changing it makes the same lookup return null.
        nochmal.Strasse = "Anderer Weg";
        nochmal.ComputeHashValue();
        Assert.Null(Kostenträger.SucheKarte(db, nochmal.HashValue));

        // Behandlungsverlauf loads the cases, services, diagnoses and enrolments of one patient.
        var verlauf = new Behandlungsverlauf(db, patient.Id);
        Assert.Equal(schein.Id, Assert.Single(verlauf.Scheine).Id);
        var leistung = Assert.Single(verlauf.Leistungen);
        // The service was saved without a Bezeichnung, so the loaded description must come from
        // its code.
        Assert.Equal(("99604", "Folgeanamnese (mind. 15 Min)", new IntDate(2024, 5, 2), true, schein.Id),
            (leistung.Code, leistung.Bezeichnung, leistung.Datum, leistung.Vertretung, leistung.ScheinId));
        // AsText writes the code and the notation mark with no space between them, followed by the
        // qualification and the description, each separated by a space.
        Assert.Equal("J45.0! G Asthma", Assert.Single(verlauf.Diagnosen).AsText);
        Assert.Empty(verlauf.Einschreibungen);
        // The first query finds the case through its insurer Id with patient 0. The second uses
        // insurer 0 and a patient Id that does not exist, and returns nothing.
        Assert.Equal(schein.Id, Assert.Single(Schein.GetScheineInZeitraum(db, new IntDate(2024, 4, 1), new IntDate(2024, 6, 30), kt.Id, 0)).Id);
        Assert.Empty(Schein.GetScheineInZeitraum(db, new IntDate(2024, 4, 1), new IntDate(2024, 6, 30), 0, patient.Id + 1));
    }

    [Fact]
    public void GetOhneZeileWirftUndListeLässtFehlendeAus()
    {
        var (patient, _, _) = PatientAnlegen();
        // Loading a single missing Id throws ArgumentException. The list overload skips missing
        // Ids and returns only the rows it finds.
        Assert.Throws<ArgumentException>(() => db.Get<Patient>(patient.Id + 1));
        Assert.Equal(new[] { patient.Id }, db.Get<Patient>(new[] { patient.Id, patient.Id + 1 }).Select(p => p.Id));
    }

    [Fact]
    public void TransaktionOhneCommitRolltZurückAuchAufrufeOhneTransaktionDesselbenThreads()
    {
        var (patient, kt, _) = PatientAnlegen();
        // The card delete, SaveAktiveKasse and the save passed a null transaction all run on this
        // thread while the transaction is open. Disposing the transaction without Commit must undo
        // all three.
        using (var tr = db.CreateTransaction())
        {
            db.Delete(kt, tr);
            patient.Ort = "Bonn";
            patient.SaveAktiveKasse(db);
            db.SaveObject(new Einlesevorgang { KostenträgerId = kt.Id, Datum = new IntDate(2024, 5, 2), JahrQuartal = 20242 }, null);
            // Another thread reads the committed state meanwhile.
            int anderswoGelesen = -1;
            // The reader runs on another thread and sees only committed data, so it still counts
            // the one card.
            var leser = new Thread(() => anderswoGelesen = db.GetAll<Kostenträger>().Count());
            leser.Start();
            leser.Join();
            Assert.Equal(1, anderswoGelesen);
        }
        // After the rollback the card is back, the patient's city is unchanged, and the reading
        // event saved with a null transaction is gone.
        Assert.Single(db.GetAll<Kostenträger>());
        Assert.Equal("Köln", db.Get<Patient>(patient.Id).Ort);
        Assert.Empty(Einlesevorgang.GetAll(db, kt.Id));
    }

    [Fact]
    public void VieleThreadsSchreibenUndLesenGleichzeitig()
    {
        // Forty iterations run in parallel. Every fourth one saves inside an explicit transaction
        // and the rest save without one, and each iteration then reads all rows. The final checks
        // require exactly the PatientIds 0 to 39, with no row lost or doubled.
        Parallel.For(0, 40, i =>
        {
            if (i % 4 == 0)
            {
                using var tr = db.CreateTransaction();
                db.SaveObject(new ToDo { PatientId = i, Kategorie = 1 }, tr);
                tr.Commit();
            }
            else db.SaveObject(new ToDo { PatientId = i, Kategorie = 1 });
            db.GetAll<ToDo>().ToList();
        });
        Assert.Equal(Enumerable.Range(0, 40), db.GetAll<ToDo>().Select(t => t.PatientId).OrderBy(i => i));
        Assert.Equal(40, db.ExecuteScalar("select count(*) from todo"));
    }

    [Fact]
    public void SaveObjectCheckLastModifiedErkenntÄnderungEinesAnderenArbeitsplatzes()
    {
        var (patient, _, _) = PatientAnlegen();
        // A second Database on the same file plays the other workstation. Its save makes the copy
        // loaded through db outdated.
        using var anderer = new Database(db.Filename);
        var hier = db.Get<Patient>(patient.Id);
        var dort = anderer.Get<Patient>(patient.Id);
        dort.Nachname = "Neu";
        anderer.SaveObject(dort);

        hier.Ort = "Bonn";
        // Saving the outdated copy is refused with RecordWasChangedException and writes nothing,
        // so the city keeps its old value.
        Assert.Throws<RecordWasChangedException>(() => db.SaveObjectCheckLastModified(hier));
        Assert.Equal("Köln", db.Get<Patient>(patient.Id).Ort);

        // After a reload, two checked saves of the same object in a row both succeed, so a
        // successful checked save leaves the object valid for the next check. The row ends up
        // holding the edits from both workstations.
        hier = db.Get<Patient>(patient.Id);
        hier.Ort = "Bonn";
        db.SaveObjectCheckLastModified(hier);
        hier.Strasse = "Gasse";
        db.SaveObjectCheckLastModified(hier);
        Assert.Equal(("Neu", "Bonn", "Gasse"), (db.Get<Patient>(patient.Id).Nachname, db.Get<Patient>(patient.Id).Ort, db.Get<Patient>(patient.Id).Strasse));
    }

    [Fact]
    public void AlteDateiVerlangtUpgradeUndBehältIhreDaten()
    {
        var datei = Path.Combine(ordner, "alt.sqlite");
        // Builds an older file by hand, with only a minimal patient table and its index, so
        // opening it through Database must raise the upgrade handler.
        using (var con = new SqliteConnection("Data Source=" + datei))
        {
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = "create table patient (id integer not null primary key, nachname text, patnr integer);" +
                              "create index IdxPatientPatNr on patient(patnr);insert into patient values (7, 'Alt', 12)";
            cmd.ExecuteNonQuery();
        }

        int aufrufe = 0;
        // The handler counts its calls and upgrades the file through the sender. After that, the
        // old row loads, a city can be saved, and a card can be stored in a table the old file
        // lacked.
        using (var alt = new Database(datei, (sender, _) =>
               {
                   aufrufe++;
                   ((Database)sender).UpgradeDatabase();
               }))
        {
            var patient = alt.Get<Patient>(7);
            Assert.Equal(("Alt", 12), (patient.Nachname, patient.PatNr));
            patient.Ort = "Köln";
            alt.SaveObject(patient);
            alt.SaveObject(new Kostenträger { PatientId = 7 });
            Assert.Equal("Köln", alt.Get<Patient>(7).Ort);
        }
        // Reopening the upgraded file must not raise the handler again, so the count stays at 1.
        using (new Database(datei, (_, _) => aufrufe++)) { }
        Assert.Equal(1, aufrufe);
    }

    [Fact]
    public void StornierenÖffnetDieScheineWiederUndSuchtNachQuartal()
    {
        var (_, _, schein) = PatientAnlegen();
        // The billing run covers exactly the case's quarter. Giving the case the run's Id and
        // status 2 links it to the run.
        var abrechnung = new Abrechnung { ArztId = 3, DatumVon = schein.GültigVon, DatumBis = schein.GültigBis, ErstelltAm = new DateTime(2024, 7, 3, 9, 30, 0) };
        db.SaveObject(abrechnung);
        schein.AbrechnungId = abrechnung.Id;
        schein.Status = 2;
        db.SaveObject(schein);

        // The arguments are doctor, year and quarter. Quarter 2 of 2024 finds the run, and quarter
        // 3 does not.
        var gefunden = Abrechnung.SucheFürQuartal(db, 3, 2024, 2);
        Assert.Equal((abrechnung.Id, new DateTime(2024, 7, 3, 9, 30, 0)), (gefunden.Id, gefunden.ErstelltAm));
        Assert.Null(Abrechnung.SucheFürQuartal(db, 3, 2024, 3));
        // A half-typed quarter ("Q" gives 0) finds nothing.
        Assert.Null(Abrechnung.SucheFürQuartal(db, 3, 2024, 0));
        // GetScheinDatumFürKostenträger returns the start of validity of each case for the
        // insurer, here the single case's quarter start.
        Assert.Equal(new[] { new IntDate(2024, 4, 1) }, Schein.GetScheinDatumFürKostenträger(db, schein.KostenträgerId));

        // Reversing the run sets AbrechnungId and Status of its case back to 0 and deletes the run
        // itself.
        gefunden.Stornieren(db);
        var offen = db.Get<Schein>(schein.Id);
        Assert.Equal((0, 0), (offen.AbrechnungId, offen.Status));
        Assert.Empty(db.GetAll<Abrechnung>());
    }

    [Fact]
    public void PasswortWirdGesalzenGehashtUndTagesPasswortLässtNichtsDurch()
    {
        var benutzer = new Benutzer { Name = "Anna", Aktiv = true };
        db.SaveObject(benutzer);
        // The hash is computed after the first save because it takes the user's Id, which exists
        // only then. The check below shows that another Id gives another hash for the same
        // password.
        benutzer.PwHash = Benutzer.CalcPasswordHash(benutzer.Id, "geheim");
        db.SaveObject(benutzer);

        var geladen = db.Get<Benutzer>(benutzer.Id);
        Assert.DoesNotContain("geheim", geladen.PwHash);
        Assert.True(geladen.IsPasswordOk("geheim"));
        Assert.False(geladen.IsPasswordOk("Geheim"));
        Assert.NotEqual(geladen.PwHash, Benutzer.CalcPasswordHash(benutzer.Id + 1, "geheim"));
        Assert.False(string.IsNullOrEmpty(Benutzer.TagesPasswort));
        // Two reads in a row yield different values, so the property produces a new value on each
        // read.
        Assert.NotEqual(Benutzer.TagesPasswort, Benutzer.TagesPasswort);
    }
}
