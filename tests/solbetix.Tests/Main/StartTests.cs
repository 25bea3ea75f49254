using Microsoft.Data.Sqlite;
using solbetix.Model;
using solbetix.ViewModel;
using Xunit;

namespace solbetix.Tests.Main;

/// <summary>
/// MainViewModel.Startup runs the setup wizard instead of going straight to the login when the
/// database has no active user.
/// </summary>
public sealed class StartTests : IDisposable
{
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-start").FullName;
    private readonly Database db;

    public StartTests()
    {
        db = new Database(Path.Combine(ordner, "data.sqlite"));
    }

    public void Dispose()
    {
        db.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    [Fact]
    public void SetupOnEmptyDatabaseLoginOnceAnActiveUserExists()
    {
        Assert.True(MainViewModel.EinrichtungNötig(db));

        var inaktiv = new Benutzer { Name = "Alt", Aktiv = false };
        db.SaveObject(inaktiv);
        Assert.True(MainViewModel.EinrichtungNötig(db));

        db.SaveObject(new Benutzer { Name = "Dr. Muster", Aktiv = true });
        Assert.False(MainViewModel.EinrichtungNötig(db));
    }
}
