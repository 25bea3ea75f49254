/*
 * Covers the quarter search behind the statistics and the CSV maps of its exports, using the
 * German culture so that dates come out as dd.MM.yyyy and decimals use a comma. Export writes
 * records through a class map to text and reads them back as raw string rows, header first. The
 * tests therefore compare the exact cells of each file.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using solbetix.Model;
using solbetix.ViewModel;
using Xunit;
using static solbetix.ViewModel.StatistikViewModel;

namespace solbetix.Tests.Stats;

/// <summary>
/// The computation itself builds WPF collection views and cannot run here; these tests cover the
/// period search it runs and the CSV export it writes.
/// </summary>
[Collection("ServiceLocator")]
public sealed class StatistikTests : StatsDatenbank
{
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    [Fact]
    public void QuarterHoldsTheDoctorsServicesAndDiagnosesFromItsFirstToItsLastDay()
    {
        var schein = Schein(Patient(1, "Meier", "A1"), 3, new IntDate(2024, 4, 1));
        // The dates straddle both quarter edges: 31 March and 1 July fall outside Q2 2024, while 1
        // April and 30 June are its first and last days.
        foreach (var tag in new[] { new IntDate(2024, 3, 31), new IntDate(2024, 4, 1), new IntDate(2024, 6, 30), new IntDate(2024, 7, 1) })
        {
            Leistung(schein, tag, "99606");
            Db.SaveObject(new Diagnose { PatientId = schein.PatientId, ScheinId = schein.Id, ArztId = 3, Datum = tag, Code = "J45.0" });
        }
        // A service by another doctor inside the quarter, which the search for doctor 3 must not
        // return.
        Leistung(Schein(Patient(2, "Abel", "A2"), 4, new IntDate(2024, 5, 1)), new IntDate(2024, 5, 2), "99600");

        // Q2 as the statistics' period index 1 gives it
        var von = new IntDate(2024, 1 * 3 + 1, 1);
        // Order() makes the comparison independent of the order in which the search returns rows.
        Assert.Equal(new[] { new IntDate(2024, 4, 1), new IntDate(2024, 6, 30) },
            solbetix.Model.Leistung.SucheLeistungenInZeitraum(Db, 3, von, von.QuartalEnde).Select(l => l.Datum).Order());
        Assert.Equal(new[] { new IntDate(2024, 4, 1), new IntDate(2024, 6, 30) },
            Diagnose.SucheDiagnosenInZeitraum(Db, 3, von, von.QuartalEnde).Select(d => d.Datum).Order());
    }

    private static List<string[]> Export<TMap, T>(params T[] zeilen) where TMap : ClassMap<T>
    {
        var text = new StringWriter();
        // Disposing the writer at the end of this block flushes the records into text before that
        // text is read back.
        using (var csv = new CsvWriter(text, Deutsch, false))
        {
            csv.Context.RegisterClassMap<TMap>();
            csv.WriteRecords(zeilen);
        }
        using var reader = new CsvReader(new StringReader(text.ToString()), Deutsch);
        var gelesen = new List<string[]>();
        while (reader.Read()) gelesen.Add(reader.Parser.Record);
        return gelesen;
    }

    [Fact]
    public void CsvExportsReadBackWithTheirColumnsDatesAndYesNo()
    {
        var tag = new IntDate(2024, 5, 14);
        Assert.Equal(new[]
        {
            new[] { "Datum", "Ziffer", "Beschreibung", "Patient", "Vertrag", "Kostenträger", "Abgerechnet" },
            new[] { "14.05.2024", "99604", "Folgeanamnese", "Meier, Eva", "DE", "AOK", "Nein" }
        }, Export<AlleLeistungCsvMap, LeistungDetailInfo>(new LeistungDetailInfo
        {
            PatId = 5, Datum = tag, Code = "99604", Beschreibung = "Folgeanamnese", Patient = "Meier, Eva", Vertragstyp = "DE", Kostenträger = "AOK"
        }));

        // Codes that are not set export as 0, and Gesamt is written exactly as given (141 = 120 +
        // 21), so this checks the columns, not a sum.
        Assert.Equal(new[]
        {
            new[] { "Datum", "Gesamt", "99600", "99601", "99602", "99603", "99604", "99605", "99606" },
            new[] { "14.05.2024", "141", "120", "0", "0", "0", "0", "0", "21" }
        }, Export<PrüfZeitInfoCsvMap, PrüfZeitInfo>(new PrüfZeitInfo { Datum = tag, T99600 = 120, T99606 = 21, Gesamt = 141 }));

        var vergütung = Export<EntgeltInfoCsvMap, EntgeltInfo>(new EntgeltInfo
        {
            PatId = 5, Quartal = "Q2 2024", Leistung = "Pauschale", Patient = "Meier, Eva", Vertrag = "IM", Betrag = 12.5m, Abgerechnet = true
        });
        // PatId is set on the record but has no column in this map.
        Assert.DoesNotContain("PatId", vergütung[0]);
        // 12.5m is written with a German decimal comma, and true appears as Ja in the last column.
        Assert.Equal(("12,5", "Ja"), (vergütung[1][Array.IndexOf(vergütung[0], "Betrag")], vergütung[1][^1]));
    }
}
