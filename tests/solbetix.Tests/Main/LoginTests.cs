using Microsoft.Data.Sqlite;
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using Xunit;

namespace solbetix.Tests.Main;

/// <summary>
/// LoginViewModel reads the registry and raises CanExecuteChanged (Windows and WPF only), so its
/// password rule is tested through the classes it calls: the hash ChangePasswordViewModel stores
/// and Benutzer.IsPasswordOk.
/// </summary>
[Collection("ServiceLocator")]
public sealed class LoginTests : IDisposable
{
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-login").FullName;
    private readonly Database db;

    public LoginTests()
    {
        db = new Database(Path.Combine(ordner, "data.sqlite"));
        ServiceLocator.RegisterService(db);
    }

    public void Dispose()
    {
        db.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    private Benutzer NeuerBenutzer()
    {
        var benutzer = new Benutzer { Name = "Dr. Muster", Aktiv = true };
        db.SaveObject(benutzer);
        return benutzer;
    }

    [Fact]
    public void ForcedPasswordChangeStoresHashThatLogsIn()
    {
        var benutzer = NeuerBenutzer();
        var vm = new ChangePasswordViewModel(benutzer) { View = new TestView(), Password1 = "geheim", Password2 = "geheim" };
        vm.OkCommand.Execute(null);

        Assert.True(vm.View.DialogResult);
        var geladen = db.Get<Benutzer>(benutzer.Id);
        Assert.False(string.IsNullOrEmpty(geladen.PwHash));
        Assert.True(geladen.IsPasswordOk("geheim"));
        Assert.False(geladen.IsPasswordOk("Geheim"));
        Assert.False(geladen.IsPasswordOk(""));
        Assert.False(geladen.IsPasswordOk(Benutzer.TagesPasswort));
    }

    [Fact]
    public void DifferingEntriesStoreNothingAndEmptyOnesRemoveThePassword()
    {
        var benutzer = NeuerBenutzer();
        var vm = new ChangePasswordViewModel(benutzer) { View = new TestView(), Password1 = "eins", Password2 = "zwei" };
        vm.OkCommand.Execute(null);

        Assert.Null(vm.View.DialogResult);
        Assert.NotNull(vm.Fehlertext);
        Assert.True(string.IsNullOrEmpty(db.Get<Benutzer>(benutzer.Id).PwHash));

        vm.Password1 = "neu";
        vm.Password2 = "neu";
        vm.OkCommand.Execute(null);
        vm = new ChangePasswordViewModel(db.Get<Benutzer>(benutzer.Id)) { View = new TestView() };
        vm.OkCommand.Execute(null);
        // A user without password: LoginViewModel asks for none (empty PwHash).
        Assert.True(string.IsNullOrEmpty(db.Get<Benutzer>(benutzer.Id).PwHash));
    }
}
