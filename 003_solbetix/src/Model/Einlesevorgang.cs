/*
 * Stores each card reading of an insurer record as a row in table einlesevorgang: the insurer
 * record's id, date, time and a precomputed year-quarter number. SucheFürQuartal derives that
 * number from a date in the same way. The class itself never fills JahrQuartal, so a row is found
 * only if whoever created it set JahrQuartal to match Datum. CreateTable, LoadFromReader and
 * SaveToDatabase share one column order, which must stay aligned.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// One reading of an insurer's card; JahrQuartal is year * 10 + quarter of Datum.
/// </summary>
public class Einlesevorgang : DatabaseObject
{
    private const string TableName = "einlesevorgang";

    private int kostenträgerId, jahrQuartal;
    private IntDate datum;
    private IntTime uhrzeit;

    public int KostenträgerId { get => kostenträgerId; set => Set(ref kostenträgerId, value); }
    public IntDate Datum { get => datum; set => Set(ref datum, value); }
    public IntTime Uhrzeit { get => uhrzeit; set => Set(ref uhrzeit, value); }
    public int JahrQuartal { get => jahrQuartal; set => Set(ref jahrQuartal, value); }

    /// <summary>
    /// Readings of the insurer in the quarter of datum.
    /// </summary>
    public static IEnumerable<Einlesevorgang> SucheFürQuartal(Database db, int ktId, IntDate datum)
    {
        // Example: datum 15.08.2024 gives 2024 * 10 + (8 + 2) / 3 = 20243, which must equal the
        // stored jahrquartal exactly.
        return db.GetAll<Einlesevorgang>("kostentraegerid=@kt and jahrquartal=@jq",
            new[] { new SqliteParameter("@kt", ktId), new SqliteParameter("@jq", datum.Year * 10 + datum.Quartal) });
    }

    public static IEnumerable<Einlesevorgang> GetAll(Database db, int ktId)
    {
        return db.GetAll<Einlesevorgang>("kostentraegerid=@kt", new[] { new SqliteParameter("@kt", ktId) });
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table einlesevorgang (id integer not null primary key,kostentraegerid integer,datum integer,uhrzeit integer,jahrquartal integer)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "create index IdxEinlesevorgangKostentraeger on einlesevorgang(kostentraegerid);create index IdxEinlesevorgangDatum on einlesevorgang(datum)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    /// <summary>
    /// Index 0 is the id column, so the fields start at 1 in the column order of CreateTable.
    /// </summary>
    internal override void LoadFromReader(SqliteDataReader reader)
    {
        kostenträgerId = GetInt(reader, 1);
        datum = GetDate(reader, 2);
        uhrzeit = GetTime(reader, 3);
        jahrQuartal = GetInt(reader, 4);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "kostentraegerid,datum,uhrzeit,jahrquartal", kostenträgerId, datum, uhrzeit, jahrQuartal);
    }
}
