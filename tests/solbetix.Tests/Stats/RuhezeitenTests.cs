/*
 * Checks the dialog that removes the rest period: OK stays disabled until a patient is marked, and
 * running it clears ErsteLeistung only for the marked patients, closes the dialog with true and
 * reports the count through the registered message box service.
 */
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Stats;

[Collection("ServiceLocator")]
public sealed class RuhezeitenTests : StatsDatenbank
{
    private static readonly IntDate ErsteLeistung = new(2015, 3, 1);

    [Fact]
    public void OnlyTheMarkedPatientsLoseTheirRestPeriod()
    {
        var a = Patient(1, "Abel", "A1", ersteLeistung: ErsteLeistung);
        var b = Patient(2, "Bauer", "A2", ersteLeistung: ErsteLeistung);
        var meldungen = new TestMessageBoxService();
        // Registered before OK runs, because OK shows its result message through this service.
        ServiceLocator.RegisterService<IMessageBoxService>(meldungen);
        var view = new TestView();
        var vm = new RuhezeitenEntfernenViewModel(new[] { a, b }) { View = view };
        Assert.False(vm.OkCommand.CanExecute(null));

        // the mark refreshes OK through WPF's dispatcher, which is not here, after it is set
        try { vm.Patienten.First().IsSelected = true; } catch (FileNotFoundException) { }
        Assert.True(vm.OkCommand.CanExecute(null));
        vm.OkCommand.Execute(null);

        Assert.True(view.DialogResult);
        // Both values are read back from the database: IntDate.Null for the marked first patient
        // and the unchanged date for the second.
        Assert.Equal((IntDate.Null, ErsteLeistung), (Db.Get<Patient>(a.Id).ErsteLeistung, Db.Get<Patient>(b.Id).ErsteLeistung));
        Assert.Equal("Die Ruhezeit wurde bei 1 Patienten entfernt.", meldungen.Shown.Single().Message);
    }
}
