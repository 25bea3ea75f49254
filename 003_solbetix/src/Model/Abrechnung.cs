/*
 * Maps a row of the abrechnung table to an object through the DatabaseObject base. LoadFromReader
 * reads the columns by position, and SaveToDatabase passes the same fields to SaveColumns in the
 * order of Spalten. CreateTable builds the table and an index on the doctor. Stornieren undoes a
 * run by resetting its Schein rows and then deleting the run, all in one transaction.
 * SucheFürQuartal finds a doctor's run by the quarter in which its end date falls.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// A billing run of a doctor: the archive written (DateiName) and the period DatumVon..DatumBis;
/// its cases carry its Id as AbrechnungId.
/// </summary>
public class Abrechnung : DatabaseObject
{
    private const string TableName = "abrechnung";
    /// <summary>
    /// The order here must match the value order passed to SaveColumns and the positions 1 to 11 in
    /// LoadFromReader; these follow the create statement, where id comes first.
    /// </summary>
    private const string Spalten = "arztid,lanr,bsnr,datumvon,datumbis,erstelltam,dateiname,beschreibung,anzahlscheine,abrechnungstyp,intervall";

    private int arztId, anzahlScheine, abrechnungsTyp;
    private string lanr, bsnr, dateiName, beschreibung, intervall;
    private IntDate datumVon, datumBis;
    private DateTime erstelltAm;

    public int ArztId { get => arztId; set => Set(ref arztId, value); }
    public string LANR { get => lanr; set => Set(ref lanr, value); }
    public string BSNR { get => bsnr; set => Set(ref bsnr, value); }
    public IntDate DatumVon { get => datumVon; set => Set(ref datumVon, value); }
    public IntDate DatumBis { get => datumBis; set => Set(ref datumBis, value); }
    public DateTime ErstelltAm { get => erstelltAm; set => Set(ref erstelltAm, value); }
    public string DateiName { get => dateiName; set => Set(ref dateiName, value); }
    public string Beschreibung { get => beschreibung; set => Set(ref beschreibung, value); }
    public int AnzahlScheine { get => anzahlScheine; set => Set(ref anzahlScheine, value); }
    public int AbrechnungsTyp { get => abrechnungsTyp; set => Set(ref abrechnungsTyp, value); }
    public string Intervall { get => intervall; set => Set(ref intervall, value); }

    /// <summary>
    /// Reopens the run's cases (AbrechnungId 0, status 0) and deletes the run, in one transaction;
    /// its files are left to the caller.
    /// </summary>
    public void Stornieren(Database db)
    {
        // Commit comes only after every case is saved and the run is deleted, so an exception on
        // the way skips it.
        using var tx = db.CreateTransaction();
        // Loads every case that carries this run's Id, inside the same transaction.
        foreach (var schein in db.GetAll<Schein>("abrechnungid=@id", new[] { new SqliteParameter("@id", Id) }, tx))
        {
            schein.AbrechnungId = 0;
            schein.Status = 0;
            db.SaveObject(schein, tx);
        }
        db.Delete(this, tx);
        tx.Commit();
    }

    /// <summary>
    /// The doctor's run ending in that quarter, or null (also for a quarter outside 1 to 4).
    /// </summary>
    public static Abrechnung SucheFürQuartal(Database db, int arztId, int jahr, int quartal)
    {
        // Rejects quarters outside 1 to 4 before building a date, because the month formula would
        // give -2 for quarter 0 or 13 for quarter 5.
        if (quartal is < 1 or > 4)
            return null;
        // quartal * 3 - 2 gives the quarter's first month: 1, 4, 7 or 10; for example, quarter 3
        // gives day 1 of month 7.
        var start = new IntDate(jahr, quartal * 3 - 2, 1);
        // Matches only on datumbis, using the stored integer values between the quarter's first
        // day and QuartalEnde, so a run that starts in an earlier quarter still matches. With
        // several matches, the first row returned wins, since the query sets no order.
        return db.GetAll<Abrechnung>("arztid=@arztid and datumbis>=@von and datumbis<=@bis", new[]
        {
            new SqliteParameter("@arztid", arztId), new SqliteParameter("@von", start.Value),
            new SqliteParameter("@bis", start.QuartalEnde.Value)
        }).FirstOrDefault();
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        // The period is stored as integers taken from IntDate, and erstelltam as text.
        cmd.CommandText =
            "create table abrechnung (id integer not null primary key,arztid integer,lanr text,bsnr text,datumvon integer,datumbis integer,erstelltam text,dateiname text,beschreibung text,anzahlscheine integer,abrechnungstyp integer,intervall text)";
        cmd.ExecuteNonQuery();
        // The index serves the arztid filter used by SucheFürQuartal.
        cmd.CommandText = "create index IdxAbrechnungArzt on abrechnung(arztid)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        arztId = GetInt(reader, 1);
        lanr = GetText(reader, 2);
        bsnr = GetText(reader, 3);
        datumVon = GetDate(reader, 4);
        datumBis = GetDate(reader, 5);
        // A NULL erstelltam gives default(DateTime), not an exception.
        erstelltAm = reader.IsDBNull(6) ? default : reader.GetDateTime(6);
        dateiName = GetText(reader, 7);
        beschreibung = GetText(reader, 8);
        anzahlScheine = GetInt(reader, 9);
        abrechnungsTyp = GetInt(reader, 10);
        intervall = GetText(reader, 11);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, Spalten, arztId, lanr, bsnr, datumVon, datumBis, erstelltAm, dateiName, beschreibung,
            anzahlScheine, abrechnungsTyp, intervall);
    }
}
