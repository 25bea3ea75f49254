using solbetix.Model;
using solbetix.ViewModel;
using Xunit;

namespace solbetix.Tests.Patients;

/// <summary>
/// A read card as EingeleseneKarteVerarbeitenViewModel handles it without asking the user to pick
/// a patient: insurer master file with a merged insurer, KH list (DE, and E for the successor), IM list.
/// </summary>
public sealed partial class PatientsTests
{
    private bool Verarbeiten(Kostenträger karte)
    {
        using var vm = new EingeleseneKarteVerarbeitenViewModel(karte, null);
        return vm.KarteVerarbeiten(null);
    }

    [Fact]
    public void BekannteKarteWirdAktualisiertUndEinmalProQuartalAlsEinlesungGezählt()
    {
        Stammdatei();
        var patient = NeuVonKarte(Karte());
        var kt = db.Get<Kostenträger>(patient.AktKasseId);
        var schein = new Schein { PatientId = patient.Id, KostenträgerId = kt.Id, GültigVon = new IntDate(2024, 7, 1), GültigBis = new IntDate(2024, 9, 30) };
        db.SaveObject(schein);

        foreach (var tag in new[] { new IntDate(2024, 8, 10), new IntDate(2024, 9, 1) })
        {
            var karte = Karte();
            karte.ErstelltAm = tag;
            Assert.True(Verarbeiten(karte));
        }

        Assert.Equal(new[] { new IntDate(2024, 5, 2), new IntDate(2024, 9, 1) }, Einlesevorgang.GetAll(db, kt.Id).Select(e => e.Datum).OrderBy(d => d.Value));
        Assert.Equal(new IntDate(2024, 8, 10), db.Get<Patient>(patient.Id).LetzteKarteGelesen);
        Assert.Equal(new IntDate(2024, 8, 10), db.Get<Schein>(schein.Id).Einlesedatum);
        Assert.Equal(("BKK A", "01234"), (db.Get<Kostenträger>(kt.Id).AbrechKasse, db.Get<Kostenträger>(kt.Id).AbrechVknr));
        Assert.Single(db.GetAll<Kostenträger>());
    }

    [Fact]
    public void NeueKarteWirdDemPatientenMitDerVersichertennummerZugeordnet()
    {
        Stammdatei();
        // A card of the merged insurer: billed and looked up under the successor, stored with its own IK.
        var alt = Karte();
        alt.KassenNummer = "101111111";
        var patient = NeuVonKarte(alt, vm => vm.VertragsTypUnbekannt = true);
        var schein = new Schein { PatientId = patient.Id, KostenträgerId = alt.Id, GültigVon = IntDate.Today.QuartalStart, GültigBis = IntDate.Today.QuartalEnde };
        db.SaveObject(schein);
        var neu = Karte();
        neu.KassenNummer = "101111111";
        neu.Strasse = "Neuer Weg";
        neu.ErstelltAm = IntDate.Today;
        Assert.True(Verarbeiten(neu));

        var gespeichert = db.Get<Kostenträger>(neu.Id);
        Assert.Equal((patient.Id, "101111111", "BKK Neu", "05678", "01111", "E"),
            (gespeichert.PatientId, gespeichert.KassenNummer, gespeichert.AbrechKasse, gespeichert.AbrechVknr, gespeichert.Vknr, gespeichert.VertragsTyp));
        var pat = db.Get<Patient>(patient.Id);
        Assert.Equal((neu.Id, "E", "Neuer Weg", IntDate.Today), (pat.AktKasseId, pat.VertragsTyp, pat.Strasse, pat.LetzteKarteGelesen));
        Assert.Equal(neu.Id, db.Get<Schein>(schein.Id).KostenträgerId);
        Assert.Single(Einlesevorgang.GetAll(db, neu.Id));

        // An insurer only on the IM list keeps the IM contract.
        var im = Karte();
        im.KassenNummer = "109999999";
        im.Ort = "Bonn";
        Assert.True(Verarbeiten(im));
        Assert.Equal(("IM", "IM"), (db.Get<Kostenträger>(im.Id).VertragsTyp, db.Get<Patient>(patient.Id).VertragsTyp));

        // An insurer missing from the master file is refused and nothing is stored.
        var unbekannt = Karte();
        unbekannt.KassenNummer = "108888888";
        unbekannt.Ort = "Bonn";
        Assert.False(Verarbeiten(unbekannt));
        Assert.Contains("nicht in der Kostenträgerstammdatei", meldungen.Shown[^1].Message);
        Assert.Equal(3, db.GetAll<Kostenträger>().Count());
    }
}
