using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// A reminder for a patient; Kategorie 1 means the quarter starting at Datum is still to be
/// billed.
/// </summary>
public class ToDo : DatabaseObject
{
    private const string TableName = "todo";

    private int patientId, arztId, kategorie;
    private IntDate datum;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int ArztId { get => arztId; set => Set(ref arztId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public int Kategorie { get => kategorie; set => Set(ref kategorie, value); }

    public static List<ToDo> GetFürPatient(Database db, int patientId)
    {
        // The filter on patientid can use IdxToDoPatient. ToList returns a new list holding every
        // category and date for that patient.
        return db.GetAll<ToDo>("patientid=@patientid", new[] { new SqliteParameter("@patientid", patientId) }).ToList();
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table todo (id integer not null primary key,patientid integer,arztid integer,datum integer,kategorie integer)";
        cmd.ExecuteNonQuery();
        // A second command text on the same command adds the index only after the table exists.
        cmd.CommandText = "create index IdxToDoPatient on todo(patientid)";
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
        datum = GetDate(reader, 3);
        kategorie = GetInt(reader, 4);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "patientid,arztid,datum,kategorie", patientId, arztId, datum, kategorie);
    }
}
