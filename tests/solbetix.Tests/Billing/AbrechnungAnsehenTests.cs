/*
 * Tests the two read-only views of a stored billing run: the content view, with its search and its
 * export to a text file, and the sorted list that counts contracts, insurers, services and
 * diagnoses. The constructor stores one run of three Q2 cases. Each test builds its view model
 * through the UiThread helper, waits until IsBusy is false, and then checks the loaded data.
 */
using System.Reflection;
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using Xunit;

namespace solbetix.Tests.Billing;

[Collection("ServiceLocator")]
public sealed class AbrechnungAnsehenTests : IDisposable
{
    private readonly AbrechnungsDaten daten = new();
    private readonly UiThread ui = new();
    private readonly Abrechnung lauf;

    public AbrechnungAnsehenTests()
    {
        var q2 = new IntDate(2024, 5, 10);
        // Adler (DE, two services, two diagnoses), Berg (IM) and Cremer (DE) all carry J45.0.
        // Later counts follow from these lines: 99604 appears twice and J45.0 three times.
        lauf = daten.Lauf(q2, "",
            daten.Fall("Adler", q2, "DE", new[] { "99604", "99606" }, new[] { "J45.0", "F32.1" }),
            daten.Fall("Berg", q2, "IM", new[] { "99604" }, new[] { "J45.0" }),
            daten.Fall("Cremer", q2, "DE", new[] { "99607" }, new[] { "J45.0" }));
    }

    public void Dispose() => daten.Dispose();

    /// <summary>
    /// A file dialog that records the suggested file name and always confirms with the given path.
    /// Opening a file is not used by these tests.
    /// </summary>
    private class Speicherdialog(string datei) : IFileDialogService
    {
        public string Vorschlag;
        public bool SaveFile(IViewBase parent, string filter, string defaultFileName, out string fileName)
        {
            Vorschlag = defaultFileName;
            fileName = datei;
            return true;
        }

        public bool OpenFile(IViewBase parent, string filter, out string fileName) => throw new NotSupportedException();
    }

    [Fact]
    public void InhaltZeigtJedenFallSuchtUndSpeichertAlsText()
    {
        using var vm = UiThread.Starte(ui, () => new AbrechnungInhaltViewModel(lauf.Id) { View = new TestView() });
        ui.Abarbeiten(() => !vm.IsBusy);
        Assert.Equal((lauf.Beschreibung, 3, 3), (vm.Title, vm.ProgressMax, vm.Scheine.Count));

        // The search dialog hands its text to this handler; it looks in patient and insurer texts.
        var suchen = typeof(AbrechnungInhaltViewModel).GetMethod("SuchVmOnOnSuchen", BindingFlags.NonPublic | BindingFlags.Instance);
        // The handler is private, so the test calls it by reflection instead of going through the
        // search dialog.
        suchen.Invoke(vm, new object[] { "aok berg" });
        Assert.StartsWith("[2] Berg, Anna", vm.SearchResultItem.Patient);
        suchen.Invoke(vm, new object[] { "Zander" });
        Assert.Null(vm.SearchResultItem);
        Assert.Equal("'Zander' wurde nicht gefunden.", daten.Meldungen.Shown.Last().Message);

        string datei = Path.Combine(daten.Ordner, "inhalt.txt");
        var dialog = new Speicherdialog(datei);
        ServiceLocator.RegisterService<IFileDialogService>(dialog);
        vm.SpeichernCommand.Execute(null);
        var zeilen = File.ReadAllLines(datei);
        Assert.Equal(lauf.Beschreibung + ".txt", dialog.Vorschlag);
        Assert.Equal(new[] { lauf.Beschreibung, new string('-', 40) }, zeilen.Take(2));
        Assert.Contains("[1] Adler, Anna, geb. 29.02.1980    Kostenträger: 101234567 AOK Adler: Adler, Anna (A1)", zeilen);
        Assert.Contains("    [L] 10.05.2024 99606 GNR 99606", zeilen);
        Assert.Contains("    [D] 10.05.2024 F32.1 G Diagnose F32.1", zeilen);
        // 13 lines fit the two header lines plus one line per case (3), per service (4) and per
        // diagnosis (4).
        Assert.Equal(13, zeilen.Length);
    }

    [Fact]
    public void SortierlisteZähltVerträgeKassenLeistungenUndDiagnosen()
    {
        using var vm = UiThread.Starte(ui, () => new AbrechnungSortierListeViewModel(lauf.Id) { View = new TestView() });
        ui.Abarbeiten(() => !vm.IsBusy);

        // Two cases are DE and one is IM. All three cases count under one insurer number, and each
        // diagnosis code is listed with a trailing G.
        Assert.Equal(new[] { ("DE", "Homöopathie DE", 2), ("IM", "Integrative Medizin", 1) }, vm.Vertragstypen.Select(v => (v.Kürzel, v.Name, v.Anzahl)));
        Assert.Equal(new[] { ("38801", 3) }, vm.Kassen.Select(k => (k.Vknr, k.Anzahl)));
        Assert.Equal(new[] { ("99604", 2), ("99606", 1), ("99607", 1) }, vm.Leistungen.Select(l => (l.Gnr, l.Anzahl)).OrderBy(l => l.Gnr));
        Assert.Equal(new[] { ("J45.0 G", 3), ("F32.1 G", 1) }, vm.Diagnosen.Select(d => (d.Code, d.Anzahl)));
        Assert.Equal(new[] { "Adler", "Berg", "Cremer" }, vm.Patienten.Select(p => p.Nachname));
    }
}
