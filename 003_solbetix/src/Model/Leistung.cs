/*
 * Keeps each billed service as a row in table leistung. A row ties the service to a patient, a
 * case (ScheinId), a doctor and a user by id, and holds date, time, service code, its text and
 * contract type. SucheLeistungenInZeitraum finds a doctor's services in a date span by comparing
 * the stored date numbers. For a new service with no text, saving fills the text in from the
 * contract's service list in IvHomRegelwerk. Spalten, CreateTable, LoadFromReader and
 * SaveToDatabase share one column order.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;
using solbetix.Regelwerk;

namespace solbetix.Model;

/// <summary>
/// A billed service (Leistungsziffer) on a case.
/// </summary>
public class Leistung : DatabaseObject
{
    private const string TableName = "leistung";
    private const string Spalten = "patientid,scheinid,arztid,benutzerid,datum,uhrzeit,code,bezeichnung,vertragstyp,vertretung";
    private static readonly LeistungValidator validator = new();

    private int patientId, scheinId, arztId, benutzerId;
    private IntDate datum;
    private IntTime uhrzeit;
    private string code, bezeichnung, vertragsTyp;
    private bool vertretung;

    public int PatientId { get => patientId; set => Set(ref patientId, value); }
    public int ScheinId { get => scheinId; set => Set(ref scheinId, value); }
    public int ArztId { get => arztId; set => Set(ref arztId, value); }
    public int BenutzerId { get => benutzerId; set => Set(ref benutzerId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public IntTime Uhrzeit { get => uhrzeit; set => Set(ref uhrzeit, value); }
    public string Code { get => code; set => Set(ref code, value); }
    public string Bezeichnung { get => bezeichnung; set => Set(ref bezeichnung, value); }
    public string VertragsTyp { get => vertragsTyp; set => Set(ref vertragsTyp, value); }
    public bool Vertretung { get => vertretung; set => Set(ref vertretung, value); }

    /// <summary>
    /// Services of a doctor from von to bis, both included.
    /// </summary>
    public static IEnumerable<Leistung> SucheLeistungenInZeitraum(Database db, int arztId, IntDate von, IntDate bis)
    {
        // Dates compare as yyyyMMdd integers, so Q3 of 2024 is von 20240701 to bis 20240930. A
        // Null von (0) takes everything up to bis. The (arztid, datum) index matches this filter.
        return db.GetAll<Leistung>("arztid=@arztid and datum>=@von and datum<=@bis", new[]
        {
            new SqliteParameter("@arztid", arztId), new SqliteParameter("@von", von.Value), new SqliteParameter("@bis", bis.Value)
        });
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table leistung (id integer not null primary key,patientid integer,scheinid integer,arztid integer,benutzerid integer,datum integer,uhrzeit integer,code text,bezeichnung text,vertragstyp text,vertretung integer)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "create index IdxLeistungSchein on leistung(scheinid);create index IdxLeistungPatient on leistung(patientid, datum);create index IdxLeistungArzt on leistung(arztid, datum)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        patientId = GetInt(reader, 1);
        scheinId = GetInt(reader, 2);
        arztId = GetInt(reader, 3);
        benutzerId = GetInt(reader, 4);
        datum = GetDate(reader, 5);
        uhrzeit = GetTime(reader, 6);
        code = GetText(reader, 7);
        bezeichnung = GetText(reader, 8);
        vertragsTyp = GetText(reader, 9);
        vertretung = GetBool(reader, 10);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // A new service takes the text of its code from its contract's service list.
        if (Id == 0 && bezeichnung == null && vertragsTyp != null)
            bezeichnung = IvHomRegelwerk.Get(vertragsTyp).Leistungen.FirstOrDefault(l => l.Kürzel == code)?.Text;
        // The lookup above writes the field itself, so the text stays on the object after saving.
        // If no service has that Kürzel, bezeichnung stays null. A row that already has an Id is
        // never filled this way.
        SaveColumns(cmd, Spalten, patientId, scheinId, arztId, benutzerId, datum, uhrzeit, code, bezeichnung, vertragsTyp, vertretung);
    }
}
