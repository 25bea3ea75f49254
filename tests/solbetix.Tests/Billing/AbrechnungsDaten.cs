using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using solbetix.Model;
using solbetix.Tests.Core;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Billing;

/// <summary>
/// A practice with one doctor in a fresh database, registered as App registers it, and the cases
/// the tests bill. Message boxes are answered with Yes.
/// </summary>
public sealed class AbrechnungsDaten : IDisposable
{
    public string Ordner { get; } = Directory.CreateTempSubdirectory("solbetix-abrechnung").FullName;
    public Database Db { get; }
    public TestMessageBoxService Meldungen { get; } = new() { Answer = MessageBoxResult.Yes };
    public Praxis Praxis { get; } = new() { Bsnr = "123456700", Strasse = "Hauptstr.", Hausnr = "1", Plz = "50667", Ort = "Köln", Email = "praxis@example.org", Telefon = "0221 1234" };
    public Arzt Arzt { get; } = new() { Lanr = "987654321", Titel = "Dr.", Vorname = "Eva", Nachname = "Heil", Aktiv = true };

    public AbrechnungsDaten()
    {
        Db = new Database(Path.Combine(Ordner, "data.sqlite"));
        ServiceLocator.RegisterService(Db);
        ServiceLocator.RegisterService<IMessageBoxService>(Meldungen);
        Db.SaveObject(Praxis);
        Arzt.PraxisId = Praxis.Id;
        Db.SaveObject(Arzt);
    }

    /// <summary>
    /// A patient with an insurer and an open case in the quarter of datum, holding a service and a
    /// diagnosis for each code given.
    /// </summary>
    public Schein Fall(string nachname, IntDate datum, string vertragsTyp = "DE", string[] leistungen = null, string[] diagnosen = null, string qualifizierung = "G")
    {
        var patient = new Patient { PatNr = Patient.NächsteFreiePatNr(Db), Nachname = nachname, Vorname = "Anna", Titel = "", Geschlecht = "W",
            Geburtsdatum = new IntDate(1980, 2, 29), Strasse = "Weg", Hausnr = "2", Plz = "50667", Ort = "Köln", Land = "D", Aktiv = true };
        Db.SaveObject(patient);
        var kt = new Kostenträger { PatientId = patient.Id, KassenNummer = "101234567", AbrechKasse = "AOK " + nachname, AbrechVknr = "38801",
            VersNummer = "A" + patient.Id, VersArt = "1", Nachname = nachname, Vorname = "Anna", VertragsTyp = vertragsTyp };
        Db.SaveObject(kt);
        var schein = new Schein { PatientId = patient.Id, KostenträgerId = kt.Id, ArztId = Arzt.Id, PraxisId = Praxis.Id, Lanr = Arzt.Lanr, Bsnr = Praxis.Bsnr,
            GültigVon = datum.QuartalStart, GültigBis = datum.QuartalEnde, Einlesedatum = datum, VertragsTyp = vertragsTyp, ScheinTyp = "Q" };
        Db.SaveObject(schein);
        foreach (var code in leistungen ?? new[] { "99604" })
            Db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = schein.Id, ArztId = Arzt.Id, Code = code, Bezeichnung = "GNR " + code, Datum = datum });
        foreach (var code in diagnosen ?? new[] { "J45.0" })
            Db.SaveObject(new Diagnose { PatientId = patient.Id, ScheinId = schein.Id, ArztId = Arzt.Id, Code = code, Bezeichnung = "Diagnose " + code, Qualifizierung = qualifizierung, Datum = datum });
        return schein;
    }

    /// <summary>
    /// A billed run as AbrechnungErstellenViewModel leaves it: the Abrechnung row, its cases billed
    /// and both archives named "&lt;LANR&gt;_&lt;date&gt;[_n]" in the quarter's folders.
    /// </summary>
    public Abrechnung Lauf(IntDate quartal, string suffix, params Schein[] scheine)
    {
        string ordner = Path.Combine(Ordner, "abrechnung", "BSNR_" + Praxis.Bsnr, $"{quartal.Year}Q{quartal.Quartal}");
        Directory.CreateDirectory(ordner);
        Directory.CreateDirectory(ordner + "_unverschluesselt");
        var abrechnung = new Abrechnung { ArztId = Arzt.Id, LANR = Arzt.Lanr, BSNR = Praxis.Bsnr, AnzahlScheine = scheine.Length, ErstelltAm = DateTime.Now,
            DatumVon = quartal.QuartalStart, DatumBis = quartal.QuartalEnde, Intervall = "Q", AbrechnungsTyp = 1,
            Beschreibung = $"Quartalsabrechnung Q{quartal.Quartal} {quartal.Year} Klassische Homöopathie",
            DateiName = Path.Combine(ordner, $"{Arzt.Lanr}_20240705{suffix}.zip") };
        Db.SaveObject(abrechnung);
        File.WriteAllText(abrechnung.DateiName, "verschlüsselt");
        File.WriteAllText(Path.Combine(ordner + "_unverschluesselt", $"{Arzt.Lanr}_20240705_unverschluesselt{suffix}.zip"), "Patientendaten");
        foreach (var schein in scheine)
        {
            schein.AbrechnungId = abrechnung.Id;
            schein.Status = 2;
        }
        Db.SaveObjects(scheine);
        return abrechnung;
    }

    public void Dispose()
    {
        Db.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Ordner, true);
    }
}

/// <summary>
/// Stands for the UI thread: a background worker started while it is current posts its progress
/// and completion here, and Abarbeiten runs them in order on the test's thread.
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback, object)> warteschlange = new();

    public override void Post(SendOrPostCallback d, object state) => warteschlange.Add((d, state));

    public static T Starte<T>(UiThread ui, Func<T> erzeuge)
    {
        var vorher = Current;
        SetSynchronizationContext(ui);
        try { return erzeuge(); }
        finally { SetSynchronizationContext(vorher); }
    }

    public void Abarbeiten(Func<bool> fertig)
    {
        var ende = DateTime.Now.AddSeconds(20);
        while (!fertig())
        {
            Assert.True(warteschlange.TryTake(out var eintrag, ende - DateTime.Now > TimeSpan.Zero ? ende - DateTime.Now : TimeSpan.Zero), "Der Worker wurde nicht fertig");
            eintrag.Item1(eintrag.Item2);
        }
    }
}
