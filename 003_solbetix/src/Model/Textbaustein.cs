/*
 * Persists a text snippet as a row of table textbaustein with columns kuerzel and text. The reader
 * indices 1 and 2 and the save list follow that column order, with id at 0.
 */
using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// A text snippet: Kürzel followed by Tab in a note is replaced by Text.
/// </summary>
public class Textbaustein : DatabaseObject
{
    private const string TableName = "textbaustein";

    private string kürzel, text;

    public string Kürzel { get => kürzel; set => Set(ref kürzel, value); }
    public string Text { get => text; set => Set(ref text, value); }

    internal static void CreateTable(SqliteCommand cmd)
    {
        // The column is spelled kuerzel while the property is Kürzel, so queries on this table
        // must use the column name.
        cmd.CommandText = "create table textbaustein (id integer not null primary key,kuerzel text,text text)";
        cmd.ExecuteNonQuery();
    }

    internal override string GetTableName()
    {
        return TableName;
    }

    internal override void LoadFromReader(SqliteDataReader reader)
    {
        kürzel = GetText(reader, 1);
        text = GetText(reader, 2);
    }

    public override ValidationResult GetValidationResult()
    {
        return null;
    }

    internal override void SaveToDatabase(SqliteCommand cmd)
    {
        SaveColumns(cmd, "kuerzel,text", kürzel, text);
    }
}
