/*
 * Checks the day list for doctor 3 on 14.05.2024: only that doctor's cases with services on that
 * day appear, with their codes joined and a billed case shown as Abgerechnet. It then sorts the
 * list, filters it to open cases, and searches the month for days with services.
 */
using System.ComponentModel;
using solbetix.Model;
using solbetix.ViewModel;
using Xunit;

namespace solbetix.Tests.Stats;

[Collection("ServiceLocator")]
public sealed class TageslisteTests : StatsDatenbank
{
    [Fact]
    public void DayListShowsTheDoctorsCasesWithTheServicesOfTheDay()
    {
        var tag = new IntDate(2024, 5, 14);
        var meier = Schein(Patient(1, "Meier", "A1"), 3, tag);
        Leistung(meier, tag, "99604", "99602");
        Leistung(meier, tag.PlusDays(1), "99606");
        // abrechnungId 7 makes this case billed, so it shows as Abgerechnet and drops out once
        // NurOffeneScheine is set.
        Leistung(Schein(Patient(2, "Abel", "A2"), 3, tag, abrechnungId: 7), tag, "99606");
        var andererArzt = Schein(Patient(3, "Cramer", "A3"), 4, tag);
        Leistung(andererArzt, tag, "99600");
        // Doctor 4's services appear neither in the list nor among the month's service days, so 20
        // May is missing from them.
        Leistung(andererArzt, tag.PlusDays(6), "99600");
        var vm = new TageslisteViewModel(3) { Datum = tag };
        var gemeldet = 0;
        // Counts the ErgebnisVorhanden events; a single search must raise exactly one.
        vm.ErgebnisVorhanden += (_, _) => gemeldet++;

        vm.PatientenSuchenCommand.Execute(null);
        Assert.Equal(new[] { ("Abel, Eva", "99606", "Abgerechnet"), ("Meier, Eva", "99604, 99602", "Offen") },
            vm.Ergebnis.Select(e => (e.Patient, e.Leistungen, e.Status)));
        Assert.Equal(1, gemeldet);

        vm.SortiereScheine(0, ListSortDirection.Ascending);
        Assert.Equal(new[] { 1, 2 }, vm.Ergebnis.Select(e => e.PatNr));
        vm.SortiereScheine(1, ListSortDirection.Descending);
        Assert.Equal(new[] { 1, 2 }, vm.Ergebnis.Select(e => e.PatNr));

        vm.NurOffeneScheine = true;
        vm.PatientenSuchenCommand.Execute(null);
        Assert.Equal(meier.PatientId, vm.Ergebnis.Single().PatId);

        vm.KalenderJahr = 2024;
        vm.KalenderMonat = 5;
        vm.StarteLeistungsTageSuche();
        Assert.Equal(new[] { new DateTime(2024, 5, 14), new DateTime(2024, 5, 15) }, vm.LeistungsTage.Order());
    }
}
