using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace solbetix.Model;

/// <summary>
/// The SQLite file all records live in. Every call takes its own pooled connection, so the
/// instance can be used from several threads at once. A call without transaction made on a
/// thread that has one open joins it; reads on other threads see the committed state and
/// their writes wait until it ends.
/// </summary>
public class Database : IDisposable
{
    /// <summary>
    /// Kept in the file as PRAGMA user_version; a smaller one means the file needs UpgradeDatabase.
    /// </summary>
    private const int SchemaVersion = 3;

    private static readonly Action<SqliteCommand>[] Tabellen =
    {
        Patient.CreateTable, Kostenträger.CreateTable, Schein.CreateTable, Leistung.CreateTable, Diagnose.CreateTable,
        Dauerdiagnose.CreateTable, Einlesevorgang.CreateTable, Einschreibung.CreateTable, Abrechnung.CreateTable,
        Arzt.CreateTable, Praxis.CreateTable, Benutzer.CreateTable, BenutzerAcl.CreateTable, ToDo.CreateTable,
        ArztNotiz.CreateTable, Textbaustein.CreateTable
    };

    private readonly string connectionString;
    private readonly EventHandler upgradeRequired;
    private readonly ConcurrentDictionary<int, Transaction> offeneTransaktionen = new();

    /// <summary>
    /// Without a handler an older file is upgraded at once.
    /// </summary>
    public Database(string file) : this(file, (sender, _) => ((Database)sender).UpgradeDatabase())
    {
    }

    /// <summary>
    /// Opens or creates the file; when it holds an older schema, upgradeRequired is called before
    /// the constructor returns.
    /// </summary>
    public Database(string file, EventHandler upgradeRequired)
    {
        Filename = System.IO.Path.GetFullPath(file);
        connectionString = new SqliteConnectionStringBuilder { DataSource = Filename }.ToString();
        this.upgradeRequired = upgradeRequired;
        ReOpen();
    }

    public string Filename { get; }

    /// <summary>
    /// Gives a new file the full schema and calls upgradeRequired for an older one; used again
    /// after Close, e.g. once a backup was restored over the file.
    /// </summary>
    public void ReOpen()
    {
        long version;
        using (var tx = CreateTransaction())
        {
            version = ExecuteScalar("pragma user_version");
            if (ExecuteScalar("select count(*) from sqlite_master where type='table'") == 0)
            {
                Run(tx, ErstelleSchema);
                version = SchemaVersion;
            }
            tx.Commit();
        }
        if (version < SchemaVersion)
            upgradeRequired?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closes the idle pooled connections, so the file is no longer held open.
    /// </summary>
    public void Close()
    {
        SqliteConnection.ClearPool(new SqliteConnection(connectionString));
    }

    public void Dispose()
    {
        Close();
    }

    private static void ErstelleSchema(SqliteCommand cmd)
    {
        foreach (var createTable in Tabellen)
            createTable(cmd);
        cmd.CommandText = $"pragma user_version={SchemaVersion}";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Brings every table to the current layout: a missing table is created, one whose columns
    /// differ is rebuilt in the current column order with the data of the columns both share.
    /// </summary>
    public void UpgradeDatabase()
    {
        using var soll = new SqliteConnection("Data Source=:memory:");
        soll.Open();
        using (var cmd = soll.CreateCommand())
            ErstelleSchema(cmd);
        using var tx = CreateTransaction();
        foreach (var tabelle in Lies(soll, "select name, sql from sqlite_master where type='table'"))
        {
            string name = tabelle[0], alt = name + "_alt";
            var spalten = Lies(soll, "select name from pragma_table_info(@t)", name).Select(s => s[0]).ToList();
            var alteSpalten = Lies(tx.Connection, "select name from pragma_table_info(@t)", name).Select(s => s[0]).ToList();
            if (alteSpalten.SequenceEqual(spalten, StringComparer.OrdinalIgnoreCase)) continue;
            if (alteSpalten.Count > 0)
            {
                Execute($"alter table {name} rename to {alt}", tx);
                foreach (var index in Lies(tx.Connection, "select name from sqlite_master where type='index' and sql is not null and tbl_name=@t", alt))
                    Execute($"drop index {index[0]}", tx);
            }
            Execute(tabelle[1], tx);
            foreach (var index in Lies(soll, "select sql from sqlite_master where type='index' and sql is not null and tbl_name=@t", name))
                Execute(index[0], tx);
            if (alteSpalten.Count == 0) continue;
            var gemeinsam = string.Join(",", spalten.Intersect(alteSpalten, StringComparer.OrdinalIgnoreCase));
            Execute($"insert into {name} ({gemeinsam}) select {gemeinsam} from {alt}", tx);
            Execute($"drop table {alt}", tx);
        }
        Execute($"pragma user_version={SchemaVersion}", tx);
        tx.Commit();
    }

    private static List<string[]> Lies(SqliteConnection con, string sql, string tabelle = null)
    {
        using var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        if (tabelle != null) cmd.Parameters.AddWithValue("@t", tabelle);
        using var reader = cmd.ExecuteReader();
        var zeilen = new List<string[]>();
        while (reader.Read())
            zeilen.Add(Enumerable.Range(0, reader.FieldCount).Select(reader.GetString).ToArray());
        return zeilen;
    }

    private SqliteConnection Open()
    {
        var con = new SqliteConnection(connectionString);
        con.Open();
        return con;
    }

    /// <summary>
    /// Runs action on the given transaction, else on the one this thread has open, else on a
    /// connection of its own.
    /// </summary>
    private T Run<T>(Transaction tx, Func<SqliteCommand, T> action)
    {
        tx ??= offeneTransaktionen.GetValueOrDefault(Environment.CurrentManagedThreadId);
        if (tx != null)
        {
            using var txCmd = tx.Connection.CreateCommand();
            return action(txCmd);
        }
        using var con = Open();
        using var cmd = con.CreateCommand();
        return action(cmd);
    }

    private void Run(Transaction tx, Action<SqliteCommand> action)
    {
        Run(tx, cmd =>
        {
            action(cmd);
            return 0;
        });
    }

    /// <summary>
    /// Throws ArgumentException when no row has this id.
    /// </summary>
    public T Get<T>(int id) where T : DatabaseObject, new()
    {
        return GetAll<T>("id=@id", new[] { new SqliteParameter("@id", id) }).FirstOrDefault()
               ?? throw new ArgumentException($"Datensatz {id} in Tabelle {new T().GetTableName()} existiert nicht", nameof(id));
    }

    /// <summary>
    /// Ids without a row are left out of the result.
    /// </summary>
    public IEnumerable<T> Get<T>(IEnumerable<int> ids) where T : DatabaseObject, new()
    {
        return GetAll<T>("id in (select value from json_each(@ids))",
            new[] { new SqliteParameter("@ids", "[" + string.Join(",", ids) + "]") });
    }

    /// <summary>
    /// Reads select * from the table of T, with where appended as given.
    /// </summary>
    public IEnumerable<T> GetAll<T>(string where = null, IEnumerable<SqliteParameter> parameters = null, Transaction tx = null)
        where T : DatabaseObject, new()
    {
        return Run(tx, cmd =>
        {
            cmd.CommandText = $"select * from {new T().GetTableName()}" + (string.IsNullOrEmpty(where) ? "" : " where " + where);
            foreach (var p in parameters ?? Enumerable.Empty<SqliteParameter>())
                cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
            var result = new List<T>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var obj = new T { Id = reader.GetInt32(0) };
                obj.LoadFromReader(reader);
                obj.GeladeneWerte = Werte(reader);
                result.Add(obj);
            }
            return result;
        });
    }

    private static object[] Werte(SqliteDataReader reader)
    {
        var werte = new object[reader.FieldCount];
        reader.GetValues(werte);
        return werte;
    }

    /// <summary>
    /// Inserts (Id 0, then Id is the new row's) or updates the object.
    /// </summary>
    public void SaveObject(DatabaseObject obj, Transaction tx = null)
    {
        Run(tx, cmd =>
        {
            var neu = obj.Id == 0;
            obj.SaveToDatabase(cmd);
            if (!neu) return;
            cmd.Parameters.Clear();
            cmd.CommandText = "select last_insert_rowid()";
            obj.Id = Convert.ToInt32(cmd.ExecuteScalar());
        });
    }

    public void SaveObjects(IEnumerable<DatabaseObject> objs, Transaction tx = null)
    {
        foreach (var obj in objs)
            SaveObject(obj, tx);
    }

    /// <summary>
    /// Saves only the given columns of a stored object (see DatabaseObject.SaveColumns).
    /// </summary>
    internal void SaveColumns(DatabaseObject obj, string columns, params object[] values)
    {
        Run(null, cmd => obj.SaveColumns(cmd, columns, values));
    }

    /// <summary>
    /// Saves the object only if its row is still as it was read; otherwise, or when the row is
    /// gone, throws RecordWasChangedException and saves nothing.
    /// </summary>
    public void SaveObjectCheckLastModified(DatabaseObject obj)
    {
        using var tx = CreateTransaction();
        object[] LeseZeile() => Run(tx, cmd =>
        {
            cmd.CommandText = $"select * from {obj.GetTableName()} where id=@id";
            cmd.Parameters.AddWithValue("@id", obj.Id);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? Werte(reader) : null;
        });
        var gespeichert = LeseZeile();
        if (obj.GeladeneWerte != null && (gespeichert == null || !gespeichert.SequenceEqual(obj.GeladeneWerte)))
            throw new RecordWasChangedException(obj);
        SaveObject(obj, tx);
        obj.GeladeneWerte = LeseZeile();
        tx.Commit();
    }

    /// <summary>
    /// Deletes the object's row only; rows referring to it stay.
    /// </summary>
    public void Delete(DatabaseObject obj, Transaction tx = null)
    {
        Run(tx, cmd =>
        {
            cmd.CommandText = $"delete from {obj.GetTableName()} where id=@id";
            cmd.Parameters.AddWithValue("@id", obj.Id);
            cmd.ExecuteNonQuery();
        });
    }

    public void Delete(IEnumerable<DatabaseObject> objs, Transaction tx = null)
    {
        foreach (var obj in objs)
            Delete(obj, tx);
    }

    public void DeleteAll<T>(string where) where T : DatabaseObject, new()
    {
        Execute($"delete from {new T().GetTableName()} where {where}", tx: null);
    }

    /// <summary>
    /// Calls perRow once for each row the query gives.
    /// </summary>
    public void Execute(string sql, Action<SqliteDataReader> perRow)
    {
        Run(null, cmd =>
        {
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                perRow(reader);
        });
    }

    public void Execute(string sql, Transaction tx)
    {
        Run(tx, cmd =>
        {
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// The first column of the first row as a number; NULL gives 0.
    /// </summary>
    public long ExecuteScalar(string sql)
    {
        return Run(null, cmd =>
        {
            cmd.CommandText = sql;
            var wert = cmd.ExecuteScalar();
            return wert is DBNull or null ? 0 : Convert.ToInt64(wert);
        });
    }

    /// <summary>
    /// Starts a write transaction (BEGIN IMMEDIATE) on a connection of its own.
    /// </summary>
    public Transaction CreateTransaction()
    {
        return new Transaction(this);
    }

    /// <summary>
    /// Dispose without Commit rolls back.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Database db;
        private readonly SqliteTransaction transaction;
        private readonly int threadId = Environment.CurrentManagedThreadId;

        internal Transaction(Database db)
        {
            this.db = db;
            Connection = db.Open();
            try
            {
                transaction = Connection.BeginTransaction();
            }
            catch
            {
                // e.g. another writer held the file past the timeout: the connection goes back to the pool
                Connection.Dispose();
                throw;
            }
            db.offeneTransaktionen[threadId] = this;
        }

        internal SqliteConnection Connection { get; }

        public void Commit()
        {
            transaction.Commit();
        }

        public void Dispose()
        {
            db.offeneTransaktionen.TryRemove(new KeyValuePair<int, Transaction>(threadId, this));
            transaction.Dispose();
            Connection.Dispose();
        }
    }
}
