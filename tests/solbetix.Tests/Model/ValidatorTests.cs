/*
 * Checks the validation rules of the model classes through GetValidationResult. Fehler reduces a
 * result to the property names of its failures in the order they are reported, and the Leistung
 * test compares the messages instead. Each test starts from a valid record, then breaks several
 * fields at once, which checks both that every rule fires and the order in which they report. The
 * last test covers IntDate's quarter arithmetic, text format, parsing and ordering.
 */
using FluentValidation.Results;
using solbetix.Model;
using Xunit;

namespace solbetix.Tests.Model;

/// <summary>
/// The rules as GetValidationResult applies them, one grouped test per record type.
/// </summary>
public class ValidatorTests
{
    /// <summary>
    /// The order of the failures is kept, so each assertion also fixes the order in which the rules
    /// report.
    /// </summary>
    private static string[] Fehler(ValidationResult result) => result.Errors.Select(e => e.PropertyName).ToArray();

    private static Patient Patient() => new()
    {
        PatNr = 1, Geburtsdatum = new IntDate(1980, 1, 1), Geschlecht = "W", Vorname = "Anna", Nachname = "Muster",
        Strasse = "Weg", Plz = "01067", Ort = "Dresden", Land = "D"
    };

    [Fact]
    public void PatientRegeln()
    {
        var patient = Patient();
        Assert.Empty(Fehler(patient.GetValidationResult()));
        // Error is the empty string when no rule fails.
        Assert.Equal("", patient.Error);

        patient.PatNr = 0;
        patient.Plz = "00000";
        patient.Geburtsdatum = IntDate.Today.PlusDays(1);
        // These four values each break a rule: number 0, a birth date after today, an all-zero
        // postal code, and an impossible 30 February.
        patient.Erstanamnese = new IntDate(2024, 2, 30);
        Assert.Equal(new[] { "PatNr", "Geburtsdatum", "Plz", "Erstanamnese" }, Fehler(patient.GetValidationResult()));
        // The indexer stays empty until ValidationEnabled is set, even though rules fail. After
        // that it returns the message for the property, and Error contains the messages.
        Assert.Equal("", patient["PatNr"]);
        patient.ValidationEnabled = true;
        Assert.Equal("Bitte eine gültige Patientennummer angeben.", patient["PatNr"]);
        Assert.Contains("Bitte eine 5-stellige Postleitzahl angeben.", patient.Error);

        patient = Patient();
        // For a country other than D the five-digit rule does not apply, so a postal code with a
        // letter prefix passes.
        patient.Land = "A";
        patient.Plz = "A-1010";
        Assert.Empty(Fehler(patient.GetValidationResult()));
    }

    [Fact]
    public void KostenträgerRegeln()
    {
        var kt = new Kostenträger
        {
            KassenNummer = "101234567", KassenName = "AOK", VersNummer = "A123456789", VersArt = Versichertenart.Rentner.Kürzel,
            BesPersGruppe = BesonderePersonengruppe.Keine.Kürzel, DmpKennzeichen = "03"
        };
        Assert.Empty(Fehler(kt.GetValidationResult()));
        kt.KassenNummer = "1012345";
        // The seven-digit IK and these insured-type, person-group and DMP codes are all rejected,
        // and they are reported in field order.
        kt.VersArt = "2";
        kt.BesPersGruppe = "4";
        kt.DmpKennzeichen = "07";
        Assert.Equal(new[] { "KassenNummer", "VersArt", "BesPersGruppe", "DmpKennzeichen" }, Fehler(kt.GetValidationResult()));
    }

    [Fact]
    public void LeistungRegeln()
    {
        var leistung = new Leistung { Datum = new IntDate(2024, 5, 2), Code = "99604", BenutzerId = 1, ArztId = 2, ScheinId = 3, VertragsTyp = "DE" };
        Assert.Empty(Fehler(leistung.GetValidationResult()));
        leistung.ArztId = 0;
        leistung.VertragsTyp = null;
        // Here the rule texts themselves are compared, not the property names.
        Assert.Equal(new[] { "Es wurde keine Arzt-ID angegeben", "Es wurde kein Vertragstyp angegeben" },
            leistung.GetValidationResult().Errors.Select(e => e.ErrorMessage));
    }

    [Fact]
    public void DiagnoseUndDauerdiagnose()
    {
        Assert.Empty(Fehler(new Diagnose { Code = "J45.0", Qualifizierung = "G", Datum = IntDate.Today }.GetValidationResult()));
        Assert.Equal(new[] { "Code", "Datum" }, Fehler(new Diagnose { Qualifizierung = "G" }.GetValidationResult()));
        // A permanent diagnosis with only a code fails on date and qualification, while a plain
        // diagnosis without a date or code fails on those two.
        Assert.Equal(new[] { "Datum", "Qualifizierung" }, Fehler(new Dauerdiagnose { Code = "J45.0" }.GetValidationResult()));
    }

    [Fact]
    public void EinschreibungRegeln()
    {
        var einschreibung = new Einschreibung { Datum = IntDate.Today, VertragsTyp = "DE", KostenträgerId = 1, PatientId = 2 };
        Assert.Empty(Fehler(einschreibung.GetValidationResult()));
        // An enrolment dated tomorrow fails, and so does an insurer Id of 0.
        einschreibung.Datum = IntDate.Today.PlusDays(1);
        einschreibung.KostenträgerId = 0;
        Assert.Equal(new[] { "Datum", "KostenträgerId" }, Fehler(einschreibung.GetValidationResult()));
    }

    [Fact]
    public void BenutzerArztUndPraxis()
    {
        Assert.Equal(new[] { "Name" }, Fehler(new Benutzer().GetValidationResult()));
        Assert.Empty(Fehler(new Arzt { Vorname = "Anna", Nachname = "Muster", Lanr = "123456601" }.GetValidationResult()));
        // A nine-digit Lanr passes and an eight-digit one fails. The missing first name is
        // reported before the Lanr.
        Assert.Equal(new[] { "Vorname", "Lanr" }, Fehler(new Arzt { Nachname = "Muster", Lanr = "12345660" }.GetValidationResult()));
        Assert.Empty(Fehler(new Praxis { Bsnr = "381234500", Strasse = "Weg", Plz = "50667", Ort = "Köln" }.GetValidationResult()));
        // Without Bsnr and Ort the practice fails on both, in that order.
        Assert.Equal(new[] { "Bsnr", "Ort" }, Fehler(new Praxis { Strasse = "Weg", Plz = "50667" }.GetValidationResult()));
    }

    [Fact]
    public void IntDateRechnetQuartaleUndLiestSeinTextformat()
    {
        var datum = new IntDate(2024, 8, 31);
        Assert.Equal((3, new IntDate(2024, 7, 1), new IntDate(2024, 9, 30), "Q3/2024"), (datum.Quartal, datum.QuartalStart, datum.QuartalEnde, datum.QuartalJahrText));
        // PlusMonths and PlusYears clamp to the last day of the month: 31 August plus one month
        // gives 30 September, and 29 February 2024 plus one year gives 28 February 2025. PlusDays
        // rolls over into the next month.
        Assert.Equal((new IntDate(2024, 9, 30), new IntDate(2025, 2, 28), new IntDate(2024, 9, 1)), (datum.PlusMonths(1), new IntDate(2024, 2, 29).PlusYears(1), datum.PlusDays(1)));
        Assert.True(datum.SelbesQuartalWie(new IntDate(2024, 7, 1)) && !datum.SelbesQuartalWie(new IntDate(2023, 7, 1)));
        Assert.Equal("31.08.2024", datum.ToString());
        Assert.Equal(datum, IntDate.Parse(datum.ToString()));
        // TryParse accepts one-digit day and month, and it rejects a day the month does not have.
        Assert.True(IntDate.TryParse("1.2.2024", out var kurz) && kurz == new IntDate(2024, 2, 1));
        Assert.False(IntDate.TryParse("31.02.2024", out _));
        Assert.Throws<FormatException>(() => IntDate.Parse("gestern"));
        // IntDate.Null is valid only when IsValid is passed true. A 29 February in a non-leap year
        // is invalid.
        Assert.True(IntDate.Null.IsValid(true) && !IntDate.Null.IsValid() && !new IntDate(2023, 2, 29).IsValid());
        // Null sorts before a real date, and adding years to Null keeps it Null.
        Assert.True(IntDate.Null < datum && datum < IntDate.Max && IntDate.Null.PlusYears(2).IsNull);
        // The lists sort date columns through the non-generic comparer.
        Assert.True(System.Collections.Comparer.Default.Compare(datum, IntDate.Null) > 0);
    }
}
