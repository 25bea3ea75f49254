/*
 * Holds one practice site as a row of table praxis. LoadFromReader fills the fields from a reader
 * row, SaveToDatabase hands them to the base class's SaveColumns, and GetValidationResult checks
 * them with PraxisValidator. The column order declared in CreateTable, the reader indices and the
 * save list must stay aligned, so a new column is appended in all three places.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;
using solbetix.Model.Validator;

namespace solbetix.Model;

/// <summary>
/// A practice site with its BSNR; Bundesland is the position in SetupViewModel.Bundesländer.
/// </summary>
public class Praxis : DatabaseObject
{
    private const string TableName = "praxis";
    /// <summary>
    /// Static, so the rules are built once and shared by every Praxis.
    /// </summary>
    private static readonly PraxisValidator validator = new();

    private string name, bsnr, strasse, hausnr, plz, ort, telefon, telefax, email;
    private int bundesland;
    private bool aktiv;

    public string Name { get => name; set => Set(ref name, value); }
    public string Bsnr { get => bsnr; set => Set(ref bsnr, value); }
    public string Strasse { get => strasse; set => Set(ref strasse, value); }
    public string Hausnr { get => hausnr; set => Set(ref hausnr, value); }
    public string Plz { get => plz; set => Set(ref plz, value); }
    public string Ort { get => ort; set => Set(ref ort, value); }
    public int Bundesland { get => bundesland; set => Set(ref bundesland, value); }
    public string Telefon { get => telefon; set => Set(ref telefon, value); }
    public string Telefax { get => telefax; set => Set(ref telefax, value); }
    public string Email { get => email; set => Set(ref email, value); }
    public bool Aktiv { get => aktiv; set => Set(ref aktiv, value); }

    internal static void CreateTable(SqliteCommand cmd)
    {
        cmd.CommandText =
            "create table praxis (id integer not null primary key,bsnr text,strasse text,hausnr text,plz text,ort text,bundesland integer,telefon text,telefax text,email text,aktiv integer,name text)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        // Index 0 is the id column, so the fields start at 1. Name is read last, at 11, because it
        // is the last column in CreateTable, not because of the property order.
        bsnr = GetText(reader, 1);
        strasse = GetText(reader, 2);
        hausnr = GetText(reader, 3);
        plz = GetText(reader, 4);
        ort = GetText(reader, 5);
        bundesland = GetInt(reader, 6);
        telefon = GetText(reader, 7);
        telefax = GetText(reader, 8);
        email = GetText(reader, 9);
        aktiv = GetBool(reader, 10);
        name = GetText(reader, 11);
    }

    public override ValidationResult GetValidationResult()
    {
        return validator.Validate(this);
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        // The column names and the values pair up by position, so both lists must keep the same
        // order.
        SaveColumns(cmd, "bsnr,strasse,hausnr,plz,ort,bundesland,telefon,telefax,email,aktiv,name", bsnr, strasse, hausnr, plz,
            ort, bundesland, telefon, telefax, email, aktiv, name);
    }
}
