/*
 * Tests cancelling billing runs, each test building a fresh database with AbrechnungsDaten and
 * billing its cases through Lauf before driving the cancellation view models. A full cancellation
 * goes through AlteAbrechnungenViewModel and removes the run, reopens its cases and deletes its
 * archives. A partial one goes through AbrechnungTeilweiseAnnullierenViewModel, which loads in the
 * background and so needs UiThread to pump its posted callbacks before the test can look at its
 * lists.
 */
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using Xunit;

namespace solbetix.Tests.Billing;

/// <summary>
/// The fixture registers its database and message box service in the static ServiceLocator, so
/// tests sharing that registration are put in one collection, and xUnit does not run them in
/// parallel.
/// </summary>
[Collection("ServiceLocator")]
public sealed class StornoTests : IDisposable
{
    private readonly AbrechnungsDaten daten = new();
    /// <summary>
    /// Any day in the second quarter of 2024 works, because Fall and Lauf widen it to the quarter's
    /// start and end.
    /// </summary>
    private static readonly IntDate Q2 = new(2024, 5, 10);

    public void Dispose() => daten.Dispose();

    [Fact]
    public void StornoEinesLaufsÖffnetSeineFälleUndLöschtBeideArchiveAuchBeiGleichemTag()
    {
        var kh = daten.Fall("Adler", Q2);
        var im = daten.Fall("Berg", Q2, "IM");
        // Both runs get the same fixed date in their archive names, so only the suffix "_2" keeps
        // the second run's files apart from the first's.
        var lauf1 = daten.Lauf(Q2, "", kh);
        var lauf2 = daten.Lauf(Q2, "_2", im);
        string ordner = Path.GetDirectoryName(lauf1.DateiName), unverschlüsselt = ordner + "_unverschluesselt";

        using var vm = new AlteAbrechnungenViewModel(daten.Arzt.Id) { View = new TestView() };
        vm.SelAbrechnung = vm.Abrechnungen.Single(a => a.Id == lauf2.Id);
        // The fixture's message boxes answer Yes, so the confirmation question lets the
        // cancellation go ahead.
        vm.AnnullierenCommand.Execute(null);

        Assert.True(vm.AbrechnungStorniert);
        Assert.Equal(new[] { lauf1.Id }, vm.Abrechnungen.Select(a => a.Id));
        Assert.Equal(new[] { lauf1.Id }, daten.Db.GetAll<Abrechnung>().Select(a => a.Id));
        // A reopened case has both its run link and its status set back to zero, while the case in
        // the other run keeps run id and status 2.
        Assert.Equal((0, 0), (daten.Db.Get<Schein>(im.Id).AbrechnungId, daten.Db.Get<Schein>(im.Id).Status));
        Assert.Equal((lauf1.Id, 2), (daten.Db.Get<Schein>(kh.Id).AbrechnungId, daten.Db.Get<Schein>(kh.Id).Status));
        // The other run of that day keeps its archives; the cancelled one leaves no patient data.
        Assert.Equal(new[] { "987654321_20240705.zip" }, Directory.GetFiles(ordner).Select(Path.GetFileName));
        Assert.Equal(new[] { "987654321_20240705_unverschluesselt.zip" }, Directory.GetFiles(unverschlüsselt).Select(Path.GetFileName));

        // Cancelling the last remaining run of the quarter also removes both of the quarter's
        // folders, not only the files in them.
        vm.SelAbrechnung = vm.Abrechnungen.Single();
        vm.AnnullierenCommand.Execute(null);
        Assert.Empty(daten.Db.GetAll<Abrechnung>());
        Assert.False(Directory.Exists(ordner) || Directory.Exists(unverschlüsselt));
    }

    [Fact]
    public void TeilstornoÖffnetNurDieGewähltenFälleUndZähltDenLaufHerunter()
    {
        var fälle = new[] { daten.Fall("Cremer", Q2), daten.Fall("Adler", Q2), daten.Fall("Berg", Q2) };
        var lauf = daten.Lauf(Q2, "", fälle);
        var ui = new UiThread();

        // The view model is built while UiThread is current, so its background load posts back to
        // that queue, and Abarbeiten runs those posts until IsBusy drops.
        using var vm = UiThread.Starte(ui, () => new AbrechnungTeilweiseAnnullierenViewModel(lauf.Id) { View = new TestView() });
        ui.Abarbeiten(() => !vm.IsBusy);
        // The cases were created as Cremer, Adler, Berg, so this checks that the list comes back
        // sorted by patient name.
        Assert.Equal(new[] { "Adler", "Berg", "Cremer" }, vm.VerfügbareScheine.Select(s => s.PatName.Split(',')[0]));
        Assert.Equal("Q 2 2024", vm.VerfügbareScheine[0].Quartal);

        // What the window's ">" button does with the selected case.
        var berg = vm.VerfügbareScheine[1];
        vm.VerfügbareScheine.Remove(berg);
        vm.StornierScheine.Add(berg);
        vm.OkCommand.Execute(null);

        Assert.True(vm.View.DialogResult);
        Assert.Equal(2, daten.Db.Get<Abrechnung>(lauf.Id).AnzahlScheine);
        // The cases stay in creation order (Cremer, Adler, Berg), so only the third, Berg, is
        // reopened, and the run's count falls from 3 to 2.
        Assert.Equal(new[] { (lauf.Id, 2), (lauf.Id, 2), (0, 0) }, fälle.Select(f => daten.Db.Get<Schein>(f.Id)).Select(s => (s.AbrechnungId, s.Status)));
        // The archives stay as they were: a partial cancellation changes only the database.
        Assert.True(File.Exists(lauf.DateiName));
    }
}
