using solbetix.Model;
using solbetix.Service;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Patients;

public sealed partial class PatientsTests
{
    [Fact]
    public void NeuerPatientVonHandMitKasseAusDerStammdatei()
    {
        Stammdatei();
        var plz = new PostleitzahlenStammdatei(Path.Combine(ordner, "plz.csv"));
        File.WriteAllText(Path.Combine(ordner, "plz.csv"), "50667;Köln;Nordrhein-Westfalen\n");
        plz.Initialize(null);
        ServiceLocator.RegisterService(plz);
        var erster = NeuVonKarte(Karte("Schmidt", "B000000001"));
        using var vm = new PatientNeuManuellViewModel(new[] { new Arzt { Id = 3 } }, 3) { View = new TestView() };
        var p = vm.Patient;
        (p.Nachname, p.Vorname, p.Geburtsdatum, p.Geschlecht, p.Strasse, p.Hausnr, p.Plz) = ("Meyer", "Anna", new IntDate(1980, 1, 2), "W", "Weg", "1", "50667");
        var kt = vm.Kostenträger;
        (kt.KassenNummer, kt.VersArt, kt.VersNummer) = ("101234567", "1", "XA1234567890");
        Assert.True(vm.VertragsTypDE);

        // An insurance number off the A123456789 scheme needs a confirmation; refused, nothing is saved.
        meldungen.Answer = MessageBoxResult.No;
        vm.OkCommand.Execute(null);
        Assert.Contains("Schema", meldungen.Shown[^1].Message);
        Assert.Null(vm.View.DialogResult);
        kt.VersNummer = "A123456789";
        vm.OkCommand.Execute(null);

        Assert.True(vm.View.DialogResult);
        var pat = db.Get<Patient>(p.Id);
        Assert.Equal((erster.PatNr + 1, "Köln", "67", kt.Id, "BKK A", "DE", "A123456789"),
            (pat.PatNr, pat.Ort, pat.Nachnamephonetisch, pat.AktKasseId, pat.Kostenträger, pat.VertragsTyp, pat.VersNummer));
        var gespeichert = db.Get<Kostenträger>(kt.Id);
        Assert.Equal((p.Id, true, (int)KartenTyp.Manuell, "01234", "Meyer", "Köln"),
            (gespeichert.PatientId, gespeichert.Manuell, gespeichert.KartenTyp, gespeichert.AbrechVknr, gespeichert.Nachname, gespeichert.Ort));
    }
}
