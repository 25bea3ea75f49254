using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A patient's enrolment in a selective contract, done in this practice or (ExterneEinschreibung)
/// elsewhere.
/// </summary>
public class Einschreibung : DatabaseObject
{
    private const string TableName = "einschreibung";
    private static readonly EinschreibungValidator validator = new();

    private int patientId, kostenträgerId;
    private IntDate datum;
    private string vertragsTyp;
    private bool externeEinschreibung;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int KostenträgerId { get => kostenträgerId; set => Set(ref kostenträgerId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public string VertragsTyp { get => vertragsTyp; set => Set(ref vertragsTyp, value); }
    public bool ExterneEinschreibung { get => externeEinschreibung; set => Set(ref externeEinschreibung, value); }

    /// <summary>
    /// Copies Id too, so saving the clone updates the same row.
    /// </summary>
    public Einschreibung Clone()
    {
        return new Einschreibung
        {
            Id = Id, patientId = patientId, kostenträgerId = kostenträgerId, datum = datum, vertragsTyp = vertragsTyp,
            externeEinschreibung = externeEinschreibung
        };
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table einschreibung (id integer not null primary key,patientid integer,kostentraegerid integer,datum integer,vertragstyp text,externeeinschreibung integer)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "create index IdxEinschreibungPatient on einschreibung(patientid)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        patientId = GetInt(reader, 1);
        kostenträgerId = GetInt(reader, 2);
        datum = GetDate(reader, 3);
        vertragsTyp = GetText(reader, 4);
        externeEinschreibung = GetBool(reader, 5);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "patientid,kostentraegerid,datum,vertragstyp,externeeinschreibung", patientId, kostenträgerId,
            datum, vertragsTyp, externeEinschreibung);
    }
}
