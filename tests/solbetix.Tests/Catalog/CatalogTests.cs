using System.Xml.Linq;
using solbetix.Kbv;
using solbetix.Konfig;
using solbetix.Sciphox;
using solbetix.Service;
using Xunit;

namespace solbetix.Tests.Catalog;

/// <summary>Catalogue parsers and the billing file, each on a small file in the format it reads.</summary>
public sealed class CatalogTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder. Dispose deletes it
    /// with its contents.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("catalog-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Datei(string name, string text)
    {
        var file = Path.Combine(dir, name);
        File.WriteAllText(file, text);
        return file;
    }

    /// <summary>
    /// belegt and abrechenbar default to "j". The tests pass "n" to get an unused or non-billable
    /// code.
    /// </summary>
    internal static string Icd(string code, string text, string extra = "", string belegt = "j", string abrechenbar = "j") =>
        $"<diagnose><schlüsselnummer_mit_inhalt_belegt V=\"{belegt}\"/><abrechenbar V=\"{abrechenbar}\"/>" +
        $"<icd_code V=\"{code}\"/><bezeichnung V=\"{text}\"/>{extra}</diagnose>";

    /// <summary>
    /// Inside icd:liste the default namespace changes, so the diagnose elements are in the ICD
    /// namespace, not the ehd one.
    /// </summary>
    internal static string IcdDatei(params string[] diagnosen) =>
        "<ehd xmlns=\"urn:ehd/001\" xmlns:icd=\"urn:ehd/icd/001\"><body><icd:liste xmlns=\"urn:ehd/icd/001\">" +
        string.Concat(diagnosen) + "</icd:liste></body></ehd>";

    [Fact]
    public void IcdCatalogueLoadsLimitsAndSearchesByCodeAndText()
    {
        var icd = new IcdStammdatei(Datei("icd.xml", IcdDatei(
            Icd("N40", "Prostatahyperplasie", "<geschlechtsbezug V=\"m\"/><untere_altersgrenze V=\"18\" U=\"Jahr\"/>" +
                "<diagnosethesaurus_liste><diagnosethesaurus V=\"Vergrößerte Prostata\"><arztgruppen_liste><arztgruppe V=\"26\"/></arztgruppen_liste>" +
                "</diagnosethesaurus></diagnosethesaurus_liste>"),
            Icd("F90.0", "Aufmerksamkeitsstörung", "<untere_altersgrenze V=\"0\" U=\"Tag\"/><obere_altersgrenze V=\"17\" U=\"Jahr\"/>" +
                "<altersbezug_fehlerart V=\"m\"/>"),
            Icd("P07.3", "Frühgeborenes", "<untere_altersgrenze V=\"0\" U=\"Tag\"/><obere_altersgrenze V=\"28\" U=\"Tag\"/>"),
            Icd("R95", "Plötzlicher Kindstod", "<untere_altersgrenze V=\"7\" U=\"Tag\"/>"),
            Icd("F90", "Hyperkinetische Störungen", abrechenbar: "n"),
            Icd("F91", "Nicht belegt", belegt: "n"))), DateTime.Today.Year);
        // Initialize loads the file; null is accepted as its argument.
        icd.Initialize(null);

        // The search is case-insensitive. It finds F90.0 but not F90, which is not billable.
        Assert.Equal(["F90.0"], icd.SucheIcdCode("f90").Select(d => d.Code));
        // A code marked as unused is not found even by its exact code.
        Assert.Null(icd.GetDiagnose("F91"));
        // Both words must occur, in any case. The hit comes from the thesaurus text, not from the
        // code's own name.
        var thesaurus = Assert.Single(icd.SucheIcdText("prostata VERGRÖ"));
        Assert.True(thesaurus.AusThesaurus);
        Assert.Equal(Geschlecht.Männlich, thesaurus.Geschlechtsbezug);
        // The doctor groups come from the thesaurus entry and are kept by Clone.
        Assert.Equal(["26"], ((Kbv.Diagnose)thesaurus.Clone()).ArztGruppen);
        Assert.Equal(Geschlecht.Unbekannt, icd.GetDiagnose("F90.0").Geschlechtsbezug);

        // "0 Tag" and "124 Jahr" mean no limit; every other limit counts, in years or in days.
        var adhs = icd.GetDiagnose("F90.0");
        Assert.Null(adhs.UntereAltersgrenze);
        var stichtag = new DateTime(2024, 6, 30);
        // Cut-off date 2024-06-30: someone born 2006-07-01 is still 17 and passes, while someone
        // born 2006-06-30 is 18 and breaks the upper limit of 17 years.
        Assert.False(adhs.AltersFehler(new DateTime(2006, 7, 1), stichtag, out _));
        Assert.True(adhs.AltersFehler(new DateTime(2006, 6, 30), stichtag, out var text));
        Assert.Equal("Bitte Kodierung überprüfen: Diese Diagnose hat eine obere Altersgrenze von 17 Jahren", text);
        // Exactly 17 years old is below the lower limit of 18 years.
        Assert.True(icd.GetDiagnose("N40").AltersFehler(stichtag.AddYears(-17), stichtag, out text));
        Assert.StartsWith("Bitte Kodierung überprüfen: Diagnose gilt überwiegend für Patienten ab einem Alter von 18", text);
        var frühchen = icd.GetDiagnose("P07.3");
        // Day limits include their last day: 28 days old passes, 29 days old does not.
        Assert.False(frühchen.AltersFehler(stichtag.AddDays(-28), stichtag, out _));
        Assert.True(frühchen.AltersFehler(stichtag.AddDays(-29), stichtag, out text));
        Assert.EndsWith("28 Tagen", text);
        // Six days old is below the lower limit of 7 days.
        Assert.True(icd.GetDiagnose("R95").AltersFehler(stichtag.AddDays(-6), stichtag, out _));
    }

    /// <summary>
    /// A null condition or check leaves out its element entirely.
    /// </summary>
    private static string Regel(string bedingung, string prüfung, string hinweis) =>
        "<kodierregel><bezugsraum V=\"7\"/><regelkategorie V=\"1\"/>" +
        $"{(bedingung == null ? "" : $"<bedingung>{bedingung}</bedingung>")}{(prüfung == null ? "" : $"<pruefung>{prüfung}</pruefung>")}" +
        $"<fehlerbehandlung><hinweis V=\"{hinweis}\"/><korrektur><parameter V=\"ICD\"/><regel V=\"DELETE\"/></korrektur></fehlerbehandlung></kodierregel>";

    /// <summary>
    /// With existenz TRUE, one of the codes must be present; with FALSE, none of them. The operator
    /// joins the codes.
    /// </summary>
    private static string Icds(bool existenz, string op, params string[] codes) =>
        $"<parameter V=\"ICD\"/><operator V=\"{op}\"/><existenz V=\"{(existenz ? "TRUE" : "FALSE")}\"/><value_liste>" +
        string.Concat(codes.Select(c => $"<value V=\"{c}\"/>")) + "</value_liste>";

    private sealed record Dia(string Code, string Sicherheit) : IDiagnose
    {
        public string GetCode() => Code;
        public string GetDiagnosesicherheit() => Sicherheit;
        public string GetLokalisation() => null;
    }

    [Fact]
    public void CodingRulesReportABrokenRuleAndPassOthers()
    {
        var regelwerk = new KodierRegelwerk();
        regelwerk.Laden(Datei("krw.xml", "<ehd xmlns=\"urn:ehd/001\"><body><kodierregel_liste xmlns=\"urn:ehd/krw/001\">" +
            Regel(Icds(true, "OR", "E11.90"), null, "Diabetes") +
            Regel(Icds(true, "OR", "I21.0", "I21.1") + "<subbedingung><parameter V=\"DS\"/><existenz V=\"TRUE\"/><value_liste><value V=\"Z\"/></value_liste></subbedingung>",
                Icds(false, "AND", "I25.2"), "Zustand nach Infarkt: I25.2 kodieren") +
            Regel(null, Icds(true, "OR", "Z95.1") + "<subbedingung><parameter V=\"DS\"/><existenz V=\"TRUE\"/><value_liste><value V=\"V\"/></value_liste></subbedingung>",
                "Z95.1 nicht als Verdacht") +
            "</kodierregel_liste></body></ehd>"));

        // A fresh context per call, so errors of one check never show up in the next.
        KodierRegelwerkPrüfKontext Prüfe(params Dia[] diagnosen)
        {
            var kontext = new KodierRegelwerkPrüfKontext();
            kontext.Diagnosen.AddRange(diagnosen);
            regelwerk.Pruefen(kontext);
            return kontext;
        }

        // The first rule's condition fails; the second rule is still checked and hits.
        var verstoss = Assert.Single(Prüfe(new Dia("I21.0", "Z")).Fehler);
        Assert.Equal("Zustand nach Infarkt: I25.2 kodieren", verstoss.Korrektur.Hinweis);
        // Certainty G instead of Z fails the subcondition, so the rule does not apply.
        Assert.Empty(Prüfe(new Dia("I21.0", "G")).Fehler);
        // With I25.2 coded the check no longer holds: a rule reports only when its condition and
        // its check both hold.
        Assert.Empty(Prüfe(new Dia("I21.1", "Z"), new Dia("I25.2", "G")).Fehler);
        // A rule without a check reports whenever its condition holds.
        Assert.Single(Prüfe(new Dia("E11.90", "G")).Fehler);
        // A rule without a condition is decided by its check, including the check's subcondition.
        Assert.Equal("Z95.1 nicht als Verdacht", Assert.Single(Prüfe(new Dia("Z95.1", "V")).Fehler).Korrektur.Hinweis);
        Assert.Empty(Prüfe(new Dia("Z95.1", "G")).Fehler);
    }

    [Fact]
    public void IcdTransitionMapsOldCodesToNewOnes()
    {
        // Each line maps an old code to a new one, and an old code may repeat to collect several.
        // The blank line is skipped, spaces around the fields are trimmed, and a third field is
        // ignored.
        var überleitung = new IcdÜberleitungsService(Datei("ueb.csv", "U07.1;U07.10\nU07.1;U07.11\n\n B99 ; B99.1 ;x\n"), 2024);
        überleitung.Initialize(null);
        Assert.Equal(["U07.10", "U07.11"], überleitung.GetNeueIcdCodes("U07.1"));
        Assert.Equal(["B99.1"], überleitung.GetNeueIcdCodes("B99"));
        Assert.Null(überleitung.GetNeueIcdCodes("A00"));

        // A missing file throws nothing and answers null.
        var ohneDatei = new IcdÜberleitungsService(Path.Combine(dir, "fehlt.csv"), 2024);
        ohneDatei.Initialize(null);
        Assert.Null(ohneDatei.GetNeueIcdCodes("U07.1"));
    }

    [Fact]
    public void InsurerListsAndMasterFilesAnswerLookups()
    {
        // The first line is a header and is not read as an insurer.
        var kh = new KassenlisteDzvhae(Datei("kh.csv", "Ik;Kasse;VertragsKürzel;VertragsTyp\n101234567;BKK A;DE;Klassische Homöopathie\n109999999;BKK B;E;Homöopathie E\n"));
        var im = new KassenlisteIntegrativeMedizin(Datei("im.csv", "Ik;VertragsKürzel;VertragsTyp\n109999999;IM;Integrative Medizin\n"));
        kh.Initialize(null);
        im.Initialize(null);
        Assert.Equal("DE", kh.GetKassenInfo("101234567").VertragsKürzel);
        Assert.Equal("Homöopathie E", kh.GetKassenInfo("109999999").VertragsTyp);
        Assert.Null(im.GetKassenInfo("101234567"));
        Assert.Equal("IM", im.GetKassenInfo("109999999").VertragsKürzel);

        const string ns = "urn:ehd/kts/001";
        var kt = new KostenträgerStammdatei(Datei("sdkt.xml", $"<ehd xmlns=\"urn:ehd/001\"><body><kostentraeger_liste xmlns=\"{ns}\">" +
            "<kostentraeger V=\"01234\"><bezeichnung><name V=\"BKK Alt\"/><kurzname V=\"BKK ALT\"/></bezeichnung>" +
            "<ik_liste><ik V=\"101111111\"><gueltigkeit V=\"2000-01-01..2019-12-31\"/></ik></ik_liste>" +
            "<existenzbeendigung V=\"F\"><letztes_quartal V=\"20194\"/><aufnehmender_kostentraeger V=\"05678\"/></existenzbeendigung></kostentraeger>" +
            "<kostentraeger V=\"05678\"><bezeichnung><name V=\"BKK Neu\"/><kurzname V=\"BKK NEU\"/></bezeichnung>" +
            "<ik_liste><ik V=\"102222222\"/><ik V=\"103333333\" R=\"abrechnungs_ik\"/></ik_liste>" +
            "<kt_abrechnungsbereich_liste><kt_abrechnungsbereich V=\"00\"><bedruckungsname V=\"BKK Neu Primär\"/></kt_abrechnungsbereich></kt_abrechnungsbereich_liste>" +
            "</kostentraeger></kostentraeger_liste></body></ehd>"));
        kt.Initialize(null);
        // An insurer with existenzbeendigung counts as merged when looked up by one of its IKs.
        Assert.True(kt.GetKostenträgerByIk("101111111").Fusioniert);
        var abrech = kt.GetAbrechKostenträger("101111111");
        // The billing insurer follows the merge from 01234 to 05678 and takes the IK marked
        // abrechnungs_ik, 103333333, not the first one.
        Assert.Equal(("05678", "103333333", "BKK Neu Primär"), (abrech.VKNR, abrech.AbrechIk, abrech.GetBedruckungsname("00")));
        Assert.Null(kt.GetAbrechKostenträger("109999999"));
        // Name search is case-insensitive. The VKNR and IK searches below match by prefix; "10"
        // matches both insurers.
        Assert.Equal(["BKK Neu"], kt.SucheNachName("neu").Select(k => k.Name));
        Assert.Equal(["BKK Alt"], kt.SucheNachVknr("012").Select(k => k.Name));
        Assert.Equal(2, kt.SucheNachIk("10").Count);

        // A postcode shared by several places gives all of them, in file order.
        var plz = new PostleitzahlenStammdatei(Datei("plz.csv", "01067;Dresden;Sachsen\n99084;Erfurt;Thüringen\n99084;Erfurt-Mitte;Thüringen\n"));
        plz.Initialize(null);
        Assert.Equal(["Erfurt", "Erfurt-Mitte"], plz.GetOrte("99084"));
        Assert.Equal("Sachsen", plz.GetBundesland("01067"));
        Assert.Empty(plz.GetOrte("12345"));
    }

    [Fact]
    public void FeeCatalogueGivesFeesPerServiceOrFlatRate()
    {
        // The catalogue is read in the constructor; there is no Initialize call.
        var katalog = new EntgeltKatalog(Datei("entgelt.xml", "<entgelt><vertrag kuerzel=\"DE\"><leistung gnr=\"99600\" betrag=\"120.50\" vertretung=\"90\"/>" +
            "<leistung gnr=\"99606\" betrag=\"20\"/></vertrag><vertrag kuerzel=\"IM\" pauschale=\"75\" pauschaleVertretung=\"50\"/></entgelt>"));
        var de = katalog.GetVertrag("DE");
        Assert.False(de.HatPauschale);
        // Without a vertretung value the substitute fee is the normal fee, and an unknown service
        // gives 0.
        Assert.Equal((120.50m, 90m, 20m, 0m), (de.GetEntgelt("99600", false), de.GetEntgelt("99600", true), de.GetEntgelt("99606", true), de.GetEntgelt("99000", false)));
        Assert.True(katalog.GetVertrag("IM").HatPauschale);
        Assert.Equal(50m, katalog.GetVertrag("IM").PauschaleVertretung);
        Assert.Null(katalog.GetVertrag("P"));
        // A missing file gives null for every contract rather than an exception.
        Assert.Null(new EntgeltKatalog(Path.Combine(dir, "fehlt.xml")).GetVertrag("DE"));
    }

    [Fact]
    public void BillingFileIsWrittenAsIsoLatin1Xml()
    {
        var datei = new AbrechnungsDatei();
        var header = datei.LevelOne.Header;
        (header.IdEx, header.ArztLanr, header.Datum) = ("42", "123456789", new DateTime(2024, 7, 1));
        (header.Provider.Person.Lanr, header.Provider.Person.Bsnr, header.Provider.Person.Telefon) = ("123456789", "987654321", "0301234");
        (header.Patient.Person.IdEx, header.Patient.Person.IdRt, header.Patient.Geschlecht) = ("7", "123456789", "F");
        header.Patient.Person.Name.Nachname = "Müller";
        header.Patient.Kostenträger.KassenNummer = "101234567";
        header.Patient.Kostenträger.BesonderePersonengruppe = "4";
        datei.LevelOne.Body.Leistungen.Add(new Prozedur { Gnr = "99604", GnrText = "Folgeanamnese", Quartal = "20243", Datum = new DateTime(2024, 7, 2), Vertretung = true });
        datei.LevelOne.Body.Diagnosen.Add(new Sciphox.Diagnose { Icd = "F32.1", IcdText = "Depression", Zusatz = "G", Datum = new DateTime(2024, 7, 2) });
        var file = Path.Combine(dir, "abrechnung.xml");
        // Save must replace an existing file.
        File.WriteAllText(file, "alt");
        datei.Save(file);

        // The file is read as Latin-1 to check the declared encoding.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"iso-8859-1\"?>", File.ReadAllText(file, System.Text.Encoding.Latin1));
        var doc = XDocument.Load(file);
        XNamespace cda = "urn::hl7-org/cda", ssu = "urn::sciphox-org/sciphox";
        Assert.Equal(cda + "levelone", doc.Root.Name);
        Assert.Equal("Müller", doc.Descendants(cda + "patient").Descendants(cda + "FAM").Single().Attribute("V").Value);
        Assert.Equal("tel:0301234", doc.Descendants(cda + "provider").Descendants(cda + "telecom").Single().Attribute("V").Value);
        // The nine-digit number 101234567 is written without its first two digits: 1234567.
        Assert.Equal("1234567", doc.Descendants(ssu + "KrankenkassennummerIK").Single().Attribute("V").Value);
        // A one-digit special group is written with two digits: "4" becomes "04".
        Assert.Equal("04", doc.Descendants(ssu + "BesonderePersonengruppe").Single().Attribute("V").Value);
        var prozedur = doc.Descendants(ssu + "Prozedurcode").Single();
        // Vertretung = true is written as SN "V".
        Assert.Equal(("99604", "V"), (prozedur.Attribute("V").Value, prozedur.Attribute("SN").Value));
        Assert.Equal("2024-07-02", doc.Descendants(ssu + "Diagnosedatum").Single().Attribute("value").Value);
        // A diagnosis without a localisation writes no Lokalisation element.
        Assert.Empty(doc.Descendants(ssu + "Lokalisation"));
        Assert.Equal("G", doc.Descendants(ssu + "Diagnosezusatz").Single().Attribute("value").Value);
    }
}
