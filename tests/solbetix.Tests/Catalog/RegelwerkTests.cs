using solbetix.Model;
using solbetix.Regelwerk;
using solbetix.Service;
using VELMEDOR.Core;
using Xunit;

namespace solbetix.Tests.Catalog;

/// <summary>Billing rules through a treatment history the test gives, and the catalogue loader.</summary>
public sealed class RegelwerkTests : IDisposable
{
    /// <summary>
    /// A folder per test instance, deleted with its contents in Dispose.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("stammdaten-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Saved services of one patient, answered the way PatientTabViewModel answers.</summary>
    private sealed class Verlauf(params Leistung[] gespeichert) : IRegelwerksKontext
    {
        /// <summary>
        /// IntDate.Max keeps the rest period from starting unless a test sets it.
        /// </summary>
        public IntDate Ruhezeit = IntDate.Max;

        /// <summary>
        /// Unsaved services of the batch count along with the saved ones, and a null batch counts
        /// as empty.
        /// </summary>
        private IEnumerable<Leistung> Alle(IEnumerable<Leistung> neu) => gespeichert.Concat(neu ?? []);

        /// <summary>
        /// Only services strictly before datum count. IntDate.Null is returned if none match.
        /// </summary>
        private IntDate Letzte(IEnumerable<Leistung> neu, IntDate datum, Func<Leistung, bool> passt) =>
            Alle(neu).Where(l => l.Datum < datum && passt(l)).Select(l => l.Datum).DefaultIfEmpty(IntDate.Null).Max();

        /// <summary>
        /// gnr may hold several codes separated by '|'. Both date bounds are inclusive; contract
        /// type and BSNR are not looked at.
        /// </summary>
        public int GetAnzahlLeistungen(string gnr, string vertragsTyp, string bsnr, IntDate datumVon, IntDate datumBis, IEnumerable<Leistung> neu) =>
            Alle(neu).Count(l => gnr.Split('|').Contains(l.Code) && l.Datum >= datumVon && l.Datum <= datumBis);

        public bool WirdInVertretungBehandelt(IntDate refDatum) => false;

        public bool ErstAnamneseExistiert(string vertragsTyp, IntDate vorDatum, IEnumerable<Leistung> neu) =>
            GetAnzahlLeistungen("99600|99601", vertragsTyp, null, IntDate.Null, vorDatum, neu) > 0;

        public IntDate LetzteGesprächsleistungVorDatum(string vertragsTyp, IntDate datum, string bsnr, IEnumerable<Leistung> neu) =>
            Letzte(neu, datum, l => SelektivVertrag.IstGesprächsleistung(l.Code));

        public IntDate LetzteLeistungVorDatum(string gnr, string vertragsTyp, string bsnr, IntDate datum, IEnumerable<Leistung> neu) =>
            Letzte(neu, datum, l => l.Code == gnr);

        public IntDate GetStartRuhezeit() => Ruhezeit;
    }

    private static Leistung L(string code, int jahr, int monat, int tag) => new() { Code = code, Datum = new IntDate(jahr, monat, tag) };

    /// <summary>
    /// Null when the service is allowed, otherwise the rule set's error text.
    /// </summary>
    private static string Prüfe(string vertrag, Leistung leistung, Verlauf verlauf, params Leistung[] neu) =>
        IvHomRegelwerk.Get(vertrag).LeistungMöglich(leistung, "123456789", verlauf, neu, out var fehler) ? null : fehler;

    [Fact]
    public void RuleSetsAllowAndRefuseServices()
    {
        var erstanamnese = L("99600", 2022, 10, 5);
        // 99600 of 2022-10-05 allows a 99600 on 2024-10-06 but refuses one in 2023, the following
        // calendar year.
        Assert.Null(Prüfe("DE", L("99604", 2023, 2, 1), new Verlauf(erstanamnese)));
        Assert.Null(Prüfe("DE", L("99600", 2024, 10, 6), new Verlauf(erstanamnese)));

        // Both two-year limits of DE: the same code, and 99600 against 99601, in the previous calendar year.
        Assert.Equal("Ziffer 99600 kann nur alle 2 Jahre abgerechnet werden.", Prüfe("DE", L("99600", 2023, 6, 1), new Verlauf(erstanamnese)));
        Assert.Equal("Ziffer 99601 darf nicht zusammen mit 99600 im selben Zyklus abgerechnet werden.",
            Prüfe("DEQ", L("99601", 2024, 3, 1), new Verlauf(erstanamnese)));
        // E has no rule against 99601 after 99600.
        Assert.Null(Prüfe("E", L("99601", 2024, 3, 1), new Verlauf(erstanamnese)));

        Assert.Equal("Ziffer 99604 benötigt eine vorherige Erstanamnese.", Prüfe("E", L("99604", 2023, 2, 1), new Verlauf()));
        // Q1 2023 already holds two 99604, so a third is refused.
        Assert.Equal("Ziffer 99604 darf nur 2 mal im Quartal abgerechnet werden.",
            Prüfe("ED", L("99604", 2023, 3, 30), new Verlauf(erstanamnese, L("99604", 2023, 1, 2), L("99604", 2023, 2, 2))));
        // Services of the same batch count too.
        Assert.Equal("Ziffer 99605 darf nicht zusammen mit 99604 am selben Tag abgerechnet werden.",
            Prüfe("P", L("99605", 2023, 2, 1), new Verlauf(erstanamnese), L("99604", 2023, 2, 1)));
        // Neither the 99600 of 2022 nor the 99602 of January counts as the conversation this rule
        // needs.
        Assert.Equal("Ziffer 99602 erfordert eine vorausgegangene Gesprächsleistung.",
            Prüfe("E", L("99602", 2023, 2, 1), new Verlauf(erstanamnese, L("99602", 2023, 1, 1))));
        Assert.Equal("Ziffer 99604 darf nicht während der Ruhezeit abgerechnet werden.",
            Prüfe("DE", L("99604", 2023, 2, 1), new Verlauf(erstanamnese) { Ruhezeit = new IntDate(2023, 2, 1) }));

        Assert.IsType<RegelwerkIM>(IvHomRegelwerk.Get("IM"));
        // IM allows 99604 without any Erstanamnese.
        Assert.Null(Prüfe("IM", L("99604", 2023, 2, 1), new Verlauf()));
        // An unknown contract code throws instead of returning a rule set.
        Assert.Throws<ArgumentException>(() => IvHomRegelwerk.Get("XY"));
    }

    [Fact]
    public async Task LoaderRegistersTheCataloguesAndLoadsThemInTheBackground()
    {
        void Datei(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);
        // The year in each file name decides which dates that catalogue answers: 2022 up to 31
        // December 2022, 2023 from 1 January 2023.
        Datei("sdicd_2022.xml", CatalogTests.IcdDatei(CatalogTests.Icd("U07.1", "COVID-19")));
        Datei("sdicd_2023.xml", CatalogTests.IcdDatei(CatalogTests.Icd("U07.10", "COVID-19, Virus nachgewiesen")));
        Datei("icd_ueberleitung_2023.csv", "U07.1;U07.10\n");
        Datei("kassenliste_im.csv", "Ik;VertragsKürzel;VertragsTyp\n101234567;IM;Integrative Medizin\n");

        var loader = new ServiceLoader(dir);
        var gemeldet = new TaskCompletionSource();
        // Subscribed before Start so the completion event cannot be missed.
        loader.LoadingCompleted += (_, _) => gemeldet.SetResult();
        await loader.Start();
        await gemeldet.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(loader.LoadingComplete);
        // The loader registers itself and the catalogues in ServiceLocator, which is static and
        // shared by all tests.
        Assert.Same(loader, ServiceLocator.Get<ServiceLoader>());
        Assert.NotNull(ServiceLocator.GetTimedService<IcdStammdatei>(new DateTime(2022, 12, 31)).GetDiagnose("U07.1"));
        var icd2023 = ServiceLocator.GetTimedService<IcdStammdatei>(new DateTime(2023, 1, 1));
        // New codes from the transition file are kept only if the 2023 catalogue knows them.
        Assert.Equal(["U07.10"], ServiceLocator.GetTimedService<IcdÜberleitungsService>(new DateTime(2023, 5, 1)).GetNeueIcdCodes("U07.1")
            .Where(code => icd2023.GetDiagnose(code) != null));
        Assert.Equal("IM", ServiceLocator.Get<KassenlisteIntegrativeMedizin>().GetKassenInfo("101234567").VertragsKürzel);
        // Catalogues whose file is missing stay registered and answer nothing.
        Assert.Null(ServiceLocator.Get<KassenlisteDzvhae>().GetKassenInfo("101234567"));
        Assert.Null(ServiceLocator.Get<KostenträgerStammdatei>().GetKostenträgerByIk("101234567"));
        Assert.Empty(ServiceLocator.Get<PostleitzahlenStammdatei>().GetOrte("01067"));
        // Without its file this catalogue stays registered but not loaded.
        Assert.False(ServiceLocator.Get<VerschlüsselungsanleitungStammdatei>().Loaded);
    }
}
