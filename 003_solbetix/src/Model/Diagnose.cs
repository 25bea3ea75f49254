/*
 * Stores one ICD diagnosis of a case in the diagnose table, tied to a patient, a case (scheinid),
 * a doctor and a user. Database.GetAll builds instances and LoadFromReader fills them by column
 * position. SaveToDatabase passes the fields to SaveColumns in Spalten order, so the create
 * statement, LoadFromReader and Spalten must keep one order. Clone gives an editable copy of a
 * loaded row, and SucheDiagnosenInZeitraum reads one doctor's diagnoses for a date range.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// An ICD diagnosis on a case, with its certainty (Qualifizierung), side (Lokalisation) and
/// notation mark.
/// </summary>
public class Diagnose : DatabaseObject, IDbDiagnose
{
    private const string TableName = "diagnose";
    private const string Spalten = "patientid,scheinid,arztid,benutzerid,datum,icdjahr,code,bezeichnung,qualifizierung,lokalisation,notationskennzeichen";
    private static readonly DiagnoseValidator validator = new();

    private int patientId, scheinId, arztId, benutzerId, icdJahr;
    private IntDate datum;
    private string code, bezeichnung, qualifizierung, lokalisation, notationsKennzeichen;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int ScheinId { get => scheinId; set => Set(ref scheinId, value); }
    public int ArztId { get => arztId; set => Set(ref arztId, value); }
    public int BenutzerId { get => benutzerId; set => Set(ref benutzerId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public int IcdJahr { get => icdJahr; set => Set(ref icdJahr, value); }
    public string Code { get => code; set => Set(ref code, value); }
    public string Bezeichnung { get => bezeichnung; set => Set(ref bezeichnung, value); }
    public string Qualifizierung { get => qualifizierung; set => Set(ref qualifizierung, value); }
    public string Lokalisation { get => lokalisation; set => Set(ref lokalisation, value); }
    public string NotationsKennzeichen { get => notationsKennzeichen; set => Set(ref notationsKennzeichen, value); }

    /// <summary>
    /// Code with notation mark, certainty and side, e.g. "E11.30† G R".
    /// </summary>
    public string AsTextNurCode => Patient.Verbinde(Code + NotationsKennzeichen, Qualifizierung, Lokalisation);

    public string AsText => Patient.Verbinde(AsTextNurCode, Bezeichnung);

    /// <summary>
    /// Copies Id too, so saving the clone updates the same row.
    /// </summary>
    public Diagnose Clone()
    {
        // Only Id and the stored fields are copied. The clone has no GeladeneWerte, so
        // SaveObjectCheckLastModified saves it without comparing against the stored row, and its
        // ValidationEnabled starts false.
        return new Diagnose
        {
            Id = Id, patientId = patientId, scheinId = scheinId, arztId = arztId, benutzerId = benutzerId, datum = datum,
            icdJahr = icdJahr, code = code, bezeichnung = bezeichnung, qualifizierung = qualifizierung,
            lokalisation = lokalisation, notationsKennzeichen = notationsKennzeichen
        };
    }

    /// <summary>
    /// Diagnoses of a doctor from von to bis, both included.
    /// </summary>
    public static IEnumerable<Diagnose> SucheDiagnosenInZeitraum(Database db, int arztId, IntDate von, IntDate bis)
    {
        // Dates compare as the integers IntDate.Value holds, with >= and <= on both bounds. So von
        // equal to bis gives that one day's diagnoses, and von after bis gives none.
        return db.GetAll<Diagnose>("arztid=@arztid and datum>=@von and datum<=@bis", new[]
        {
            new SqliteParameter("@arztid", arztId), new SqliteParameter("@von", von.Value), new SqliteParameter("@bis", bis.Value)
        });
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table diagnose (id integer not null primary key,patientid integer,scheinid integer,arztid integer,benutzerid integer,datum integer,icdjahr integer,code text,bezeichnung text,qualifizierung text,lokalisation text,notationskennzeichen text)";
        cmd.ExecuteNonQuery();
        // This one command creates all three indexes: scheinid for a case's diagnoses, (patientid,
        // datum) for a patient's, and (arztid, datum) for the query in SucheDiagnosenInZeitraum.
        cmd.CommandText = "create index IdxDiagnoseSchein on diagnose(scheinid);create index IdxDiagnosePatient on diagnose(patientid, datum);create index IdxDiagnoseArzt on diagnose(arztid, datum)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        // Index 0 is id, which GetAll sets before this call, so the fields start at 1 in
        // create-statement order.
        patientId = GetInt(reader, 1);
        scheinId = GetInt(reader, 2);
        arztId = GetInt(reader, 3);
        benutzerId = GetInt(reader, 4);
        datum = GetDate(reader, 5);
        icdJahr = GetInt(reader, 6);
        code = GetText(reader, 7);
        bezeichnung = GetText(reader, 8);
        qualifizierung = GetText(reader, 9);
        lokalisation = GetText(reader, 10);
        notationsKennzeichen = GetText(reader, 11);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // Values follow Spalten exactly. An insert leaves Id at 0 here, and SaveObject then reads
        // last_insert_rowid into Id.
        SaveColumns(cmd, Spalten, patientId, scheinId, arztId, benutzerId, datum, icdJahr, code, bezeichnung,
            qualifizierung, lokalisation, notationsKennzeichen);
    }
}
