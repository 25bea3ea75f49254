/*
 * Holds one permission entry for a user in the benutzeracl table: a user id, a permission code
 * from the constants below, and an integer parameter. The property setters raise change
 * notifications only when the value actually differs. LoadFromReader and Clone write the backing
 * fields directly, so neither raises notifications. CreateTable must have run before any load or
 * save. SaveToDatabase inserts when Id is 0 and otherwise updates the row with that Id.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

public class BenutzerAcl : DatabaseObject
{
    /// <summary>
    /// Permission codes stored in the berechtigung column. For ArztWechsel entries, Parameter holds
    /// the id that ErlaubteArztIds returns.
    /// </summary>
    public const int Eingabe = 1, Abrechnung = 2, Statistik = 3, Einstellungen = 4, ArztWechsel = 5;

    private const string TableName = "benutzeracl";
    private int benutzerId;
    private int berechtigung;
    private int parameter;

    public BenutzerAcl()
    {
    }

    /// <summary>
    /// When parameter is omitted, 0 is what gets stored.
    /// </summary>
    public BenutzerAcl(int benutzerId, int berechtigung, int parameter =0)
    {
        BenutzerId = benutzerId;
        Berechtigung = berechtigung;
        Parameter = parameter;
    }

    public int BenutzerId
    {
        get => benutzerId;
        set
        {
            // Returning early on an equal value keeps OnPropertyChanged from firing when nothing
            // changed.
            if (benutzerId == value) return;
            benutzerId = value;
            OnPropertyChanged();
        }
    }

    public int Berechtigung
    {
        get => berechtigung;
        set
        {
            if (berechtigung == value) return;
            berechtigung = value;
            OnPropertyChanged();
        }
    }

    public int Parameter
    {
        get => parameter;
        set
        {
            if (parameter == value) return;
            parameter = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Returns the Parameter of every ArztWechsel entry. For example, (ArztWechsel, 7), (Statistik,
    /// 0) and (ArztWechsel, 9) give [7, 9]. ToList runs the filter once, at call time.
    /// </summary>
    public static IEnumerable<int> ErlaubteArztIds(IEnumerable<BenutzerAcl> rechte)
    {
        return rechte.Where(r => r.berechtigung == ArztWechsel).Select(r => r.Parameter)
            .ToList();
    }

    /// <summary>
    /// Overwrites the command's text twice. A plain CREATE TABLE fails if the table already exists.
    /// The index on benutzerId serves per-user lookups.
    /// </summary>
    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table benutzeracl (id integer not null primary key,benutzerId integer not null,berechtigung integer not null,parameter integer not null)";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "CREATE INDEX IdxBenutzerAcl ON benutzeracl(benutzerid)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    /// <summary>
    /// Column positions 1 to 3 follow the CREATE TABLE order, with id at 0.
    /// </summary>
    internal override void LoadFromReader(SqliteDataReader reader)
    {
        benutzerId = reader.GetInt32(1);
        berechtigung = reader.GetInt32(2);
        parameter = reader.GetInt32(3);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // Id 0 marks an entry that has not been stored yet.
        if (Id == 0)
            cmd.CommandText =
                "insert into benutzeracl (benutzerId, berechtigung, parameter) values (@benutzerId, @berechtigung, @parameter)";
        else
            cmd.CommandText = "update benutzeracl set benutzerId=@benutzerId, berechtigung=@berechtigung, parameter=@parameter where id=" +
                              Id;
        // Both the insert and the update statements use the same three parameters.
        cmd.Parameters.AddWithValue("@benutzerId", benutzerId);
        cmd.Parameters.AddWithValue("@berechtigung", berechtigung);
        cmd.Parameters.AddWithValue("@parameter", parameter);
        cmd.ExecuteNonQuery();
    }

    public BenutzerAcl Clone()
    {
        var clone = new BenutzerAcl { Id = Id, parameter = parameter, benutzerId = benutzerId, berechtigung = berechtigung };
        return clone;
    }
}
