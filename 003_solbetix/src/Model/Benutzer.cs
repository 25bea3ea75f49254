using System.Security.Cryptography;
using System.Text;
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A user who logs in. PwHash holds CalcPasswordHash of the password, empty for a user without
/// password; the password itself is never stored.
/// </summary>
public class Benutzer : DatabaseObject
{
    private const string TableName = "benutzer";
    private static readonly BenutzerValidator validator = new();

    private string name, pwHash;
    private bool aktiv;
    private int symbol, hauptbenutzerFuerArztId, letzterArztId;

    public string Name { get => name; set => Set(ref name, value); }
    public bool Aktiv { get => aktiv; set => Set(ref aktiv, value); }
    public string PwHash { get => pwHash; set => Set(ref pwHash, value); }

    /// <summary>
    /// Index of the user's picture.
    /// </summary>
    public int Symbol { get => symbol; set => Set(ref symbol, value); }

    public int HauptbenutzerFuerArztId { get => hauptbenutzerFuerArztId; set => Set(ref hauptbenutzerFuerArztId, value); }
    public int LetzterArztId { get => letzterArztId; set => Set(ref letzterArztId, value); }

    /// <summary>
    /// The password of the day has no algorithm in these sources: each read gives a new random
    /// value that nobody knows, so no typed password equals it.
    /// </summary>
    public static string TagesPasswort => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// PBKDF2 (SHA-256) of the password, salted with the user's Id.
    /// </summary>
    public static string CalcPasswordHash(int id, string pw)
    {
        var salt = Encoding.UTF8.GetBytes("solbetix.Benutzer." + id);
        return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(pw ?? string.Empty, salt, 100_000, HashAlgorithmName.SHA256, 32));
    }

    public bool IsPasswordOk(string pw)
    {
        return PwHash == CalcPasswordHash(Id, pw);
    }

    /// <summary>
    /// Copies Id too, so saving the clone updates the same row.
    /// </summary>
    public Benutzer Clone()
    {
        return new Benutzer
        {
            Id = Id, name = name, aktiv = aktiv, pwHash = pwHash, symbol = symbol,
            hauptbenutzerFuerArztId = hauptbenutzerFuerArztId, letzterArztId = letzterArztId
        };
    }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table benutzer (id integer not null primary key,name text,aktiv integer,pwhash text,symbol integer,hauptbenutzerfuerarztid integer,letzterarztid integer)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        name = GetText(reader, 1);
        aktiv = GetBool(reader, 2);
        pwHash = GetText(reader, 3);
        symbol = GetInt(reader, 4);
        hauptbenutzerFuerArztId = GetInt(reader, 5);
        letzterArztId = GetInt(reader, 6);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "name,aktiv,pwhash,symbol,hauptbenutzerfuerarztid,letzterarztid", name, aktiv, pwHash, symbol,
            hauptbenutzerFuerArztId, letzterArztId);
    }
}
