using System.ComponentModel;
using System.Runtime.CompilerServices;
using FluentValidation.Results;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// Base of every stored record: one row of the table GetTableName names, with id in column 0.
/// Errors come from GetValidationResult and are shown only once ValidationEnabled is set.
/// </summary>
public abstract class DatabaseObject : INotifyPropertyChanged, IDataErrorInfo
{
    public int Id { get; set; }

    public bool ValidationEnabled { get; set; }

    /// <summary>
    /// Row values as last read from the table; SaveObjectCheckLastModified compares them with the
    /// stored row.
    /// </summary>
    internal object[] GeladeneWerte { get; set; }

    internal abstract string GetTableName();

    internal abstract void LoadFromReader(SqliteDataReader reader);

    internal abstract void SaveToDatabase(SqliteCommand cmd);

    public abstract ValidationResult GetValidationResult();

    public string Error => ValidationEnabled ? GetValidationResult()?.ToString() ?? string.Empty : string.Empty;

    public string this[string columnName] => ValidationEnabled
        ? GetValidationResult()?.Errors.FirstOrDefault(e => e.PropertyName == columnName)?.ErrorMessage ?? string.Empty
        : string.Empty;

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// An empty property name makes bindings read every property again, and with it its error.
    /// </summary>
    public void TriggerAllPropertiesChanged()
    {
        OnPropertyChanged(string.Empty);
    }

    protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    protected static string GetText(SqliteDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetString(i);

    protected static int GetInt(SqliteDataReader reader, int i) => reader.IsDBNull(i) ? 0 : reader.GetInt32(i);

    protected static bool GetBool(SqliteDataReader reader, int i) => GetInt(reader, i) != 0;

    protected static IntDate GetDate(SqliteDataReader reader, int i) => new(GetInt(reader, i));

    protected static IntTime GetTime(SqliteDataReader reader, int i) => new(GetInt(reader, i));

    /// <summary>
    /// Inserts (Id 0) or updates this row with the given comma-separated columns, whose values
    /// follow in the same order.
    /// </summary>
    internal void SaveColumns(SqliteCommand cmd, string columns, params object[] values)
    {
        var names = columns.Split(',');
        cmd.CommandText = Id == 0
            ? $"insert into {GetTableName()} ({columns}) values ({string.Join(",", names.Select(n => "@" + n))})"
            : $"update {GetTableName()} set {string.Join(",", names.Select(n => n + "=@" + n))} where id=@id";
        cmd.Parameters.AddWithValue("@id", Id);
        for (int i = 0; i < names.Length; i++)
            cmd.Parameters.AddWithValue("@" + names[i], values[i] switch
            {
                IntDate d => d.Value,
                IntTime t => t.Value,
                null => DBNull.Value,
                var v => v
            });
        cmd.ExecuteNonQuery();
    }
}
