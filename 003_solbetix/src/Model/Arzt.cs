/*
 * Maps a doctor to one row of the arzt table. Database.GetAll reads each row by column position
 * into the fields. The setters raise PropertyChanged only when a value changes. SaveToDatabase
 * hands the fields to SaveColumns, which inserts when Id is 0 and updates otherwise.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A doctor of a practice (PraxisId), identified for billing by the LANR.
/// </summary>
public class Arzt : DatabaseObject
{
    private const string TableName = "arzt";
    /// <summary>
    /// One validator instance is shared by every Arzt. GetValidationResult runs it anew on each
    /// call, and bindings see its errors only when ValidationEnabled is set.
    /// </summary>
    private static readonly ArztValidator validator = new();

    private int praxisId;
    private string lanr, kürzel, titel, vorname, nachname;
    private bool aktiv;
    private IntDate letzteAbrechnung;

    public int PraxisId { get => praxisId; set => Set(ref praxisId, value); }
    public string Lanr { get => lanr; set => Set(ref lanr, value); }
    public string Kürzel { get => kürzel; set => Set(ref kürzel, value); }
    public string Titel { get => titel; set => Set(ref titel, value); }
    public string Vorname { get => vorname; set => Set(ref vorname, value); }
    public string Nachname { get => nachname; set => Set(ref nachname, value); }
    public bool Aktiv { get => aktiv; set => Set(ref aktiv, value); }
    public IntDate LetzteAbrechnung { get => letzteAbrechnung; set => Set(ref letzteAbrechnung, value); }

    /// <summary>
    /// For example "Dr. Anna Muster".
    /// </summary>
    public string NameMitTitel => Patient.Verbinde(Titel, Vorname, Nachname);

    /// <summary>
    /// For example "Dr. Muster".
    /// </summary>
    public string NachnameMitTitel => Patient.Verbinde(Titel, Nachname);

    internal static void CreateTable(SqliteCommand cmd)
    {
        // The column order here fixes the positions LoadFromReader reads, with id as column 0.
        // UpgradeDatabase rebuilds the table in this order, so a new column must be added here, in
        // LoadFromReader and in SaveToDatabase.
        cmd.CommandText =
            "create table arzt (id integer not null primary key,praxisid integer,lanr text,kuerzel text,titel text,vorname text,nachname text,aktiv integer,letzteabrechnung integer)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        praxisId = GetInt(reader, 1);
        lanr = GetText(reader, 2);
        kürzel = GetText(reader, 3);
        titel = GetText(reader, 4);
        vorname = GetText(reader, 5);
        nachname = GetText(reader, 6);
        // A NULL or 0 in aktiv reads as false and any other integer as true; a NULL
        // letzteabrechnung reads as an IntDate of 0.
        aktiv = GetBool(reader, 7);
        letzteAbrechnung = GetDate(reader, 8);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "praxisid,lanr,kuerzel,titel,vorname,nachname,aktiv,letzteabrechnung", praxisId, lanr, kürzel,
            titel, vorname, nachname, aktiv, letzteAbrechnung);
    }
}
