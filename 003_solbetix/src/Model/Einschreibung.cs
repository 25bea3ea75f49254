/*
 * Keeps a patient's enrolment in a contract type as a row in table einschreibung, linked to a
 * patient and an insurer record by id. The properties go through Set, while Clone copies the
 * backing fields directly. Saving relies on SaveToDatabase listing the columns in the order
 * CreateTable defines them and LoadFromReader reads them. All instances share one
 * EinschreibungValidator for validation.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A patient's enrolment in a selective contract, done in this practice or (ExterneEinschreibung)
/// elsewhere; DatumÜbermittlung and DatumBestätigt note when it was sent off and confirmed.
/// </summary>
public class Einschreibung : DatabaseObject
{
    private const string TableName = "einschreibung";
    private static readonly EinschreibungValidator validator = new();

    private int patientId, kostenträgerId;
    private IntDate datum, datumÜbermittlung, datumBestätigt;
    private string vertragsTyp;
    private bool externeEinschreibung;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int KostenträgerId { get => kostenträgerId; set => Set(ref kostenträgerId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public IntDate DatumÜbermittlung { get => datumÜbermittlung; set => Set(ref datumÜbermittlung, value); }
    public IntDate DatumBestätigt { get => datumBestätigt; set => Set(ref datumBestätigt, value); }
    public string VertragsTyp { get => vertragsTyp; set => Set(ref vertragsTyp, value); }
    public bool ExterneEinschreibung { get => externeEinschreibung; set => Set(ref externeEinschreibung, value); }

    /// <summary>
    /// Copies Id too, so saving the clone updates the same row.
    /// </summary>
    public Einschreibung Clone()
    {
        // The initializer writes the backing fields, not the properties, so the clone's values
        // bypass Set. A field added to the class must also be added here, or the clone keeps that
        // field's default.
        return new Einschreibung
        {
            Id = Id, patientId = patientId, kostenträgerId = kostenträgerId, datum = datum, vertragsTyp = vertragsTyp,
            externeEinschreibung = externeEinschreibung, datumÜbermittlung = datumÜbermittlung, datumBestätigt = datumBestätigt
        };
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table einschreibung (id integer not null primary key,patientid integer,kostentraegerid integer,datum integer,vertragstyp text,externeeinschreibung integer,datumuebermittlung integer,datumbestaetigt integer)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "create index IdxEinschreibungPatient on einschreibung(patientid)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    /// <summary>
    /// Reader indices follow CreateTable's column order, with id at 0. A new column must be
    /// appended in CreateTable, here and in SaveToDatabase's list alike.
    /// </summary>
    internal override void LoadFromReader(SqliteDataReader reader)
    {
        patientId = GetInt(reader, 1);
        kostenträgerId = GetInt(reader, 2);
        datum = GetDate(reader, 3);
        vertragsTyp = GetText(reader, 4);
        externeEinschreibung = GetBool(reader, 5);
        datumÜbermittlung = GetDate(reader, 6);
        datumBestätigt = GetDate(reader, 7);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // Column names and values are paired by position, so the two lists must keep the same
        // order.
        SaveColumns(cmd, "patientid,kostentraegerid,datum,vertragstyp,externeeinschreibung,datumuebermittlung,datumbestaetigt",
            patientId, kostenträgerId, datum, vertragsTyp, externeEinschreibung, datumÜbermittlung, datumBestätigt);
    }
}
