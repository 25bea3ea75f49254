/*
 * Tests the first-run setup and restore steps against a Database in a data subfolder of a temp
 * folder. Dispose disposes it, clears SQLite's pools so the file is released, and deletes the
 * folder. The first-run test saves a practice, a doctor, a user with a password hash and ACL rows,
 * and the card reader settings, then reads them back through a second Database on the same file.
 * The restore test zips the database, changes it, and extracts the archive over it. The last test
 * reads an INI file with IniReader.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using solbetix.Cardreader.CtApi;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Util;
using Xunit;

namespace solbetix.Tests.Start;

/// <summary>
/// SetupViewModel reads App's folders and so cannot run without WPF: these tests take the steps
/// of its AllesSpeichern and StarteRücksicherung through the classes they call.
/// </summary>
public sealed class SetupTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("setup-").FullName;
    private readonly string file;
    private readonly Database db;

    public SetupTests()
    {
        // The "data" subfolder matches the "data/data.sqlite" entry, so extracting the archive
        // into dir overwrites this exact file.
        file = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "data")).FullName, "data.sqlite");
        db = new Database(file);
    }

    public void Dispose()
    {
        db.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FirstRunSavesPracticeDoctorUserWithEveryRightAndTheReader()
    {
        var praxis = new Praxis { Aktiv = true, Name = "Praxis am Markt", Bsnr = "123456789", Strasse = "Markt", Plz = "50667", Ort = "Köln" };
        db.SaveObject(praxis);
        var arzt = new Arzt { Aktiv = true, PraxisId = praxis.Id, Titel = "Dr.", Vorname = "Anna", Nachname = "Berg", Lanr = "987654321" };
        db.SaveObject(arzt);
        // Saved once to get an Id, because the hash below is computed from the Id and the
        // password; then saved again with the hash.
        var benutzer = new Benutzer { Aktiv = true, Name = arzt.NameMitTitel, HauptbenutzerFuerArztId = arzt.Id, LetzterArztId = arzt.Id, Symbol = 3 };
        db.SaveObject(benutzer);
        benutzer.PwHash = Benutzer.CalcPasswordHash(benutzer.Id, "geheim");
        db.SaveObject(benutzer);
        // Four rights with 0 as the third argument, plus PraxisZugriff for the doctor's Id. The
        // asserts below show that these rows grant every Darf right.
        foreach (var recht in new[] { Rechte.AdminmodusAnzeigeAendern, Rechte.BenutzereinstellungenZurück, Rechte.DatenbackupAusführen, Rechte.AdminmodusAktivieren })
            db.SaveObject(new BenutzerAcl(benutzer.Id, recht, 0));
        db.SaveObject(new BenutzerAcl(benutzer.Id, Rechte.PraxisZugriff, arzt.Id));

        string ctapiXml = Path.Combine(dir, "ctapi.xml");
        File.WriteAllText(ctapiXml, "<ctapi><treiber id=\"T1\" name=\"Leser A\" modus=\"1\" dll=\"a.dll\"/><treiber id=\"T2\" name=\"Leser B\" modus=\"0\" dll=\"b.dll\"/></ctapi>");
        // made without the test's synchronization context, which would wait for the manager's open AsyncOperation
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        var cardreader = new CardReaderManager();
        SynchronizationContext.SetSynchronizationContext(context);
        cardreader.LoadCtapiConfig(ctapiXml);
        string readerFile = Path.Combine(dir, CardReaderSettings.GetFilenameForCurrentComputer());
        // The driver id is looked up by name, so "Leser B" gives "T2". The ?. gives null if no
        // driver has that name.
        new CardReaderSettings(readerFile) { Modus = "CTAPI", CtApiDriver = cardreader.AvailableDrivers.FirstOrDefault(d => d.Name == "Leser B")?.Id }.Save();

        var reader = new CardReaderSettings(readerFile);
        Assert.Equal(("CTAPI", "T2"), (reader.Modus, reader.CtApiDriver));
        // A second Database on the same file shows the rows were written to disk.
        using var reopened = new Database(file);
        var user = reopened.GetAll<Benutzer>().Single();
        Assert.Equal("Dr. Anna Berg", user.Name);
        Assert.True(user.IsPasswordOk("geheim"));
        Assert.False(user.IsPasswordOk("Geheim"));
        var rechte = new BenutzerMitRechten(reopened, user);
        Assert.True(rechte.DarfDatenErfassen && rechte.DarfAbrechnungErstellen && rechte.DarfStatistikEinsehen && rechte.DarfEinstellungenÄndern);
        Assert.True(rechte.DarfZuArztWechseln(arzt.Id));
        // The chain runs user, then doctor, then practice.
        Assert.Equal("Praxis am Markt", reopened.Get<Praxis>(reopened.Get<Arzt>(user.HauptbenutzerFuerArztId).PraxisId).Name);
    }

    [Fact]
    public void RestoreReplacesTheDatabaseWithTheBackupAndReopensIt()
    {
        // This row exists before the backup is taken.
        db.SaveObject(new Praxis { Bsnr = "111111111" });
        // Closed and the pools cleared so the file is not held open while it is zipped.
        db.Close();
        SqliteConnection.ClearAllPools();
        string archive = Path.Combine(dir, "backup_2024.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(file, "data/data.sqlite");
        db.ReOpen();
        // Added after the backup, so the restore must remove it.
        db.SaveObject(new Praxis { Bsnr = "222222222" });

        db.Close();
        SqliteConnection.ClearAllPools();
        // overwrite is true, so the entry replaces the database file.
        ZipFile.ExtractToDirectory(archive, dir, true);
        db.ReOpen();

        // Only the row from before the backup remains.
        Assert.Equal(["111111111"], db.GetAll<Praxis>().Select(p => p.Bsnr));
    }

    [Fact]
    public void TakeoverReadsTheOlderProductsIniFilesWithDefaultsForWhatIsMissing()
    {
        string ini = Path.Combine(dir, "optionen.ini");
        // Includes a comment line, spaces around "=", and mixed-case section and key names.
        File.WriteAllText(ini, "; Kommentar\n[GDT]\naktiviert = 1\nVerzeichnis=C:\\gdt\n[Diagnosen]\nNotationskennzeichenErgaenzen=nein\n[PC01]\nPort=3\n");
        var reader = new IniReader(ini);

        // Sections and keys are found regardless of case. "1" reads as true and "nein" reads as
        // false.
        Assert.True(reader.GetBoolValue("gdt", "Aktiviert", false));
        Assert.False(reader.GetBoolValue("Diagnosen", "NotationskennzeichenErgaenzen", true));
        Assert.Equal(@"C:\gdt", reader.GetStringValue("gdt", "verzeichnis", ""));
        Assert.Equal(3, reader.GetIntValue("PC01", "Port", 0));
        // Section names come back as written and in file order.
        Assert.Equal(["GDT", "Diagnosen", "PC01"], reader.GetSections());
        // A missing section returns the given default.
        Assert.True(reader.GetBoolValue("Konnektor", "Aktiv", true));
        // A missing file does not throw; the default is returned.
        Assert.Equal("", new IniReader(Path.Combine(dir, "fehlt.ini")).GetStringValue("gdt", "aisid", ""));
    }
}
