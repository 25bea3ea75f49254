using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// The doctor's free-text note on a patient, one per patient.
/// </summary>
public class ArztNotiz : DatabaseObject
{
    private const string TableName = "arztnotiz";

    /// <summary>
    /// Shared stand-in for a patient without note; it is never changed or saved.
    /// </summary>
    public static ArztNotiz Empty = new();

    private int patientId;
    private string inhalt;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public string Inhalt { get => inhalt; set => Set(ref inhalt, value); }

    /// <summary>
    /// The patient's note, or Empty.
    /// </summary>
    public static ArztNotiz Get(Database db, int patientId)
    {
        return db.GetAll<ArztNotiz>("patientid=@patientid", new[] { new SqliteParameter("@patientid", patientId) })
            .FirstOrDefault() ?? Empty;
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText = "create table arztnotiz (id integer not null primary key,patientid integer,inhalt text)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "create index IdxArztNotizPatient on arztnotiz(patientid)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        patientId = GetInt(reader, 1);
        inhalt = GetText(reader, 2);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "patientid,inhalt", patientId, inhalt);
    }
}
