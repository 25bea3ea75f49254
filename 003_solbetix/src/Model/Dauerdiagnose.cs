/*
 * Stores a patient's chronic diagnosis in the dauerdiagnose table, with the same columns as
 * Diagnose except the case (scheinid) and the notation mark. Rows are read by column position in
 * LoadFromReader and written through SaveColumns using the Spalten list. So CreateTable,
 * LoadFromReader, Spalten and SaveToDatabase must keep one column order. CodeIstUngültig lives
 * only in memory.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A chronic diagnosis kept with the patient, from which case diagnoses are taken over.
/// </summary>
public class Dauerdiagnose : DatabaseObject, IDbDiagnose
{
    private const string TableName = "dauerdiagnose";
    /// <summary>
    /// Column names in the order SaveToDatabase passes the values. SaveColumns pairs names and
    /// values by position, so a name out of step stores a value in the wrong column.
    /// </summary>
    private const string Spalten = "patientid,arztid,benutzerid,datum,icdjahr,code,bezeichnung,qualifizierung,lokalisation";
    private static readonly DauerdiagnoseValidator validator = new();

    private int patientId, arztId, benutzerId, icdJahr;
    private IntDate datum;
    private string code, bezeichnung, qualifizierung, lokalisation;
    /// <summary>
    /// It is in neither Spalten nor LoadFromReader, so every freshly read object has it false until
    /// something sets it.
    /// </summary>
    private bool codeIstUngültig;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int ArztId { get => arztId; set => Set(ref arztId, value); }
    public int BenutzerId { get => benutzerId; set => Set(ref benutzerId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public int IcdJahr { get => icdJahr; set => Set(ref icdJahr, value); }
    public string Code { get => code; set => Set(ref code, value); }
    public string Bezeichnung { get => bezeichnung; set => Set(ref bezeichnung, value); }
    public string Qualifizierung { get => qualifizierung; set => Set(ref qualifizierung, value); }
    public string Lokalisation { get => lokalisation; set => Set(ref lokalisation, value); }

    /// <summary>
    /// Set after loading by a check against the ICD catalogue; not stored.
    /// </summary>
    public bool CodeIstUngültig { get => codeIstUngültig; set => Set(ref codeIstUngültig, value); }

    /// <summary>
    /// Code with certainty and side, then the name, e.g. "J45.0 G Asthma".
    /// </summary>
    public string AsText => Patient.Verbinde(Code, Qualifizierung, Lokalisation, Bezeichnung);

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table dauerdiagnose (id integer not null primary key,patientid integer,arztid integer,benutzerid integer,datum integer,icdjahr integer,code text,bezeichnung text,qualifizierung text,lokalisation text)";
        cmd.ExecuteNonQuery();
        // Serves queries that filter on patientid. When UpgradeDatabase rebuilds the table, it
        // drops the old table's indexes and recreates this one from the in-memory schema.
        cmd.CommandText = "create index IdxDauerdiagnosePatient on dauerdiagnose(patientid)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        patientId = GetInt(reader, 1);
        arztId = GetInt(reader, 2);
        benutzerId = GetInt(reader, 3);
        // A NULL datum becomes an IntDate of 0, and NULL text columns become null strings.
        datum = GetDate(reader, 4);
        icdJahr = GetInt(reader, 5);
        code = GetText(reader, 6);
        bezeichnung = GetText(reader, 7);
        qualifizierung = GetText(reader, 8);
        lokalisation = GetText(reader, 9);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, Spalten, patientId, arztId, benutzerId, datum, icdJahr, code, bezeichnung, qualifizierung, lokalisation);
    }
}
