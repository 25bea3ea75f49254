/*
 * Base class for the statistics tests. Each test instance gets its own temp folder and SQLite
 * file, registered with the ServiceLocator so that view models find it; Dispose closes the file,
 * clears pooled connections and deletes the folder. The helpers save a patient together with an
 * insurer, a case for a doctor spanning a quarter, and services whose patient, doctor and contract
 * are copied from a case.
 */
using Microsoft.Data.Sqlite;
using solbetix.Model;
using VELMEDOR.Core;

namespace solbetix.Tests.Stats;

/// <summary>
/// A fresh database in a temp folder, registered as App registers it, with helpers that store
/// patients, cases and services as the patient tab does.
/// </summary>
public abstract class StatsDatenbank : IDisposable
{
    protected readonly string Ordner = Directory.CreateTempSubdirectory("solbetix-stats").FullName;
    protected readonly Database Db;

    protected StatsDatenbank()
    {
        Db = new Database(Path.Combine(Ordner, "data.sqlite"));
        ServiceLocator.RegisterService(Db);
    }

    public void Dispose()
    {
        Db.Close();
        // Pooled connections can keep data.sqlite open; clearing them lets Directory.Delete remove
        // it.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Ordner, true);
    }

    protected Patient Patient(int patNr, string nachname, string versNr, string vertrag = "DE", IntDate ersteLeistung = default, IntDate letzterBesuch = default)
    {
        var patient = new Patient
        {
            PatNr = patNr, Nachname = nachname, Vorname = "Eva", VersNummer = versNr, VertragsTyp = vertrag, Aktiv = true,
            Geburtsdatum = new IntDate(1970, 1, 1), ErsteLeistung = ersteLeistung, LetzterBesuch = letzterBesuch
        };
        // Saved first so that its Id exists for the insurer, then saved again with AktKasseId
        // pointing at that insurer.
        Db.SaveObject(patient);
        var kt = new Kostenträger { PatientId = patient.Id, KassenName = "AOK", AbrechKasse = "AOK Rheinland", VersNummer = versNr };
        Db.SaveObject(kt);
        patient.AktKasseId = kt.Id;
        Db.SaveObject(patient);
        return patient;
    }

    protected Schein Schein(Patient patient, int arztId, IntDate quartal, int abrechnungId = 0)
    {
        var schein = new Schein
        {
            PatientId = patient.Id, KostenträgerId = patient.AktKasseId, ArztId = arztId, GültigVon = quartal.QuartalStart, GültigBis = quartal.QuartalEnde,
            VertragsTyp = patient.VertragsTyp, AbrechnungId = abrechnungId
        };
        Db.SaveObject(schein);
        return schein;
    }

    protected void Leistung(Schein schein, IntDate datum, params string[] codes)
    {
        // One Leistung per code, all on the same day, each carrying the case's patient, doctor and
        // contract.
        Db.SaveObjects(codes.Select(code => new Leistung
        {
            PatientId = schein.PatientId, ScheinId = schein.Id, ArztId = schein.ArztId, Datum = datum, Code = code, VertragsTyp = schein.VertragsTyp
        }));
    }
}
