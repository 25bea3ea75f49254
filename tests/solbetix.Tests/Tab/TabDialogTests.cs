/*
 * Dialog tests for the patient tab, sharing the TabTests database, patient, insurer and ICD
 * catalogue. The first edits a diagnosis and checks that codes the catalogue rejects, and a date
 * before the case starts, keep the dialog open, then that a valid edit is saved with certainty,
 * side and ICD year. The second builds the treatment history and checks its order and its rows per
 * day.
 */
using solbetix.Kbv;
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using Xunit;
using Diagnose = solbetix.Model.Diagnose;

namespace solbetix.Tests.Tab;

public sealed partial class TabTests
{
    private Schein Schein(IntDate tag, string bsnr = "123")
    {
        // A case spanning the quarter of the given day for the shared patient and insurer, with
        // practice number 123 unless another is given.
        var schein = new Schein { PatientId = patient.Id, KostenträgerId = kasse.Id, GültigVon = tag.QuartalStart, GültigBis = tag.QuartalEnde, Bsnr = bsnr, VertragsTyp = "DE" };
        db.SaveObject(schein);
        return schein;
    }

    /// <summary>
    /// Certainty and side come from the toggle buttons, which write them into the diagnosis.
    /// </summary>
    [Fact]
    public void DiagnoseMitUngültigemCodeAbgelehntGültigeMitSicherheitUndSeiteGespeichert()
    {
        var schein = Schein(IntDate.Today);
        var diagnose = new Diagnose { PatientId = patient.Id, ScheinId = schein.Id, Code = "J45.0", Qualifizierung = "G", Datum = IntDate.Today };
        db.SaveObject(diagnose);
        var vm = new DiagnoseBearbeitenViewModel(diagnose.Id, patient.Geburtsdatum, Geschlecht.Weiblich) { View = new TestView() };

        vm.SuchText = "N40";
        vm.SelSuchergebnis = vm.Suchergebnis.Single();
        // N40 is marked male-only in the catalogue and the patient is female, so choosing it
        // produces a hint.
        Assert.Contains("männliche Patienten", vm.Hinweis);
        // E11 cannot be billed and X00 is not in the catalogue; in both cases OK leaves
        // DialogResult null and the message quotes the code.
        foreach (var code in new[] { "E11", "X00" })
        {
            vm.Diagnose.Code = code;
            vm.OkCommand.Execute(null);
            Assert.Null(vm.View.DialogResult);
            Assert.Contains($"'{code}' ist am", meldungen.Shown.Last().Message);
        }

        vm.SuchText = "e11";
        vm.SelSuchergebnis = Assert.Single(vm.Suchergebnis);
        vm.Diagnose.Qualifizierung = "V";
        vm.Diagnose.Lokalisation = "L";
        // One day before the case starts, so OK is refused again.
        vm.Diagnose.Datum = schein.GültigVon.PlusDays(-1);
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        vm.Diagnose.Datum = IntDate.Today;
        vm.OkCommand.Execute(null);

        Assert.True(vm.View.DialogResult);
        var gespeichert = db.Get<Diagnose>(diagnose.Id);
        // Searching e11 gives E11.9 as the single hit, and that is the code saved.
        Assert.Equal(("E11.9", "V", "L", IntDate.Today.Year), (gespeichert.Code, gespeichert.Qualifizierung, gespeichert.Lokalisation, gespeichert.IcdJahr));
    }

    [Fact]
    public void BehandlungsverlaufNeuesteZuerstZeilenJeTag()
    {
        var alt = Schein(new IntDate(2024, 2, 1));
        var neu = Schein(new IntDate(2024, 5, 1));
        db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = neu.Id, Code = "99604", Datum = new IntDate(2024, 4, 3) });
        db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = neu.Id, Code = "99606", Datum = new IntDate(2024, 5, 8) });
        db.SaveObject(new Diagnose { PatientId = patient.Id, ScheinId = neu.Id, Code = "J45.0", Datum = new IntDate(2024, 4, 3) });

        var einträge = ScheinViewModel.CreateAll(null, new Behandlungsverlauf(db, patient.Id), new[] { kasse }).ToList<IBehandungsverlaufEintrag>();
        // Comparing b with a sorts the entries newest first.
        einträge.Sort((a, b) => b.CompareTo(a));

        Assert.Equal(new[] { neu.Id, alt.Id }, einträge.Cast<ScheinViewModel>().Select(s => s.Schein.Id));
        var zeilen = ((ScheinViewModel)einträge[0]).Zeilen;
        // Rows per day, newest first: 8 May has one service and no diagnosis, while 3 April has
        // one service and one diagnosis.
        Assert.Equal(new[] { (new IntDate(2024, 5, 8), 1, 0), (new IntDate(2024, 4, 3), 1, 1) }, zeilen.Select(z => (z.Datum, z.Leistungen.Count, z.Diagnosen.Count)));
    }
}
