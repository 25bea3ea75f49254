/*
 * Loads a patient tab with a test context, synchronization context and timer, so that its history
 * is complete before the rule set for contract DE is queried. Kontext supplies doctor 1 and
 * practice 123, SofortKontext runs posted reports at once, and SofortTimer ticks until it is
 * stopped, so the timer-driven adding of the history finishes inside Start. Prüfe wraps
 * LeistungMöglich and returns null when a service is allowed, otherwise the error text.
 */
using solbetix.Model;
using solbetix.Regelwerk;
using solbetix.ViewModel;
using VELMEDOR.Core;
using Xunit;

namespace solbetix.Tests.Tab;

public sealed partial class TabTests
{
    private sealed class Kontext : IAbrechnungsKontext
    {
        public BenutzerMitRechten AktuellerBenutzerMitRechten { get; set; }
        public Arzt AktuellerArzt { get; set; } = new() { Id = 1 };
        public Praxis AktuellePraxis { get; set; } = new() { Bsnr = "123" };
        public IEnumerable<Arzt> AlleÄrzte { get; set; } = Array.Empty<Arzt>();
    }

    /// <summary>Runs the loader's reports on its own thread, in order.</summary>
    private sealed class SofortKontext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => d(state);
    }

    /// <summary>Adds the history in one go: ticks until stopped.</summary>
    private sealed class SofortTimer : IDispatcherTimer
    {
        private bool läuft;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;
        /// <summary>
        /// Start returns only after a Tick handler calls Stop; a handler that never does would keep
        /// this loop running.
        /// </summary>
        public void Start() { for (läuft = true; läuft;) Tick?.Invoke(this, EventArgs.Empty); }
        public void Stop() => läuft = false;
    }

    /// <summary>
    /// The patient tab answers the rule set from the loaded history, as NeueLeistung2ViewModel
    /// asks it for each service.
    /// </summary>
    [Fact]
    public void LeistungGegenDenBehandlungsverlaufGeprüft()
    {
        var schein = Schein(new IntDate(2024, 4, 1));
        db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = schein.Id, Code = "99600", Datum = new IntDate(2024, 4, 10) });
        db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = schein.Id, Code = "99604", Datum = new IntDate(2024, 5, 2) });
        // A new enrolment in the quarter: only conversations from its date on allow a repertorisation.
        db.SaveObject(new Einschreibung { PatientId = patient.Id, KostenträgerId = kasse.Id, Datum = new IntDate(2024, 5, 10), VertragsTyp = "DE" });
        db.SaveObject(new Leistung { PatientId = patient.Id, ScheinId = schein.Id, Code = "99605", Datum = new IntDate(2024, 5, 12) });
        // Registered as a factory, so each timer the tab asks for is a new SofortTimer.
        ServiceLocator.RegisterService<IDispatcherTimer>(() => new SofortTimer());
        var kontext = SynchronizationContext.Current;
        // Set only around the constructor, which starts the load; the previous context is restored
        // even if the constructor throws.
        SynchronizationContext.SetSynchronizationContext(new SofortKontext());
        PatientTabViewModel tab;
        try
        {
            tab = new PatientTabViewModel(new Kontext(), patient.Id);
            // The result of SpinUntil is not checked; after 20 seconds the test continues and the
            // history count assertion is what fails.
            SpinWait.SpinUntil(() => !tab.IsLoadingData, TimeSpan.FromSeconds(20));
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(kontext);
        }
        var regelwerk = IvHomRegelwerk.Get("DE");
        string Prüfe(string code, IntDate datum) =>
            regelwerk.LeistungMöglich(new Leistung { Code = code, Datum = datum }, "123", tab.RegelwerksKontext, new List<Leistung>(), out var fehler) ? null : fehler;

        Assert.Equal(2, tab.Behandungsverlauf.Count);
        // 99604 on 20 May is allowed, but a second one on 2 May is not, and the 99600 of 10 April
        // blocks another within two years. 99602 on 10 May finds no conversation from the
        // enrolment date on, while on 13 May the 99605 of 12 May counts.
        Assert.Null(Prüfe("99604", new IntDate(2024, 5, 20)));
        Assert.Equal("Ziffer 99604 darf nur 1 mal am Tag abgerechnet werden.", Prüfe("99604", new IntDate(2024, 5, 2)));
        Assert.Equal("Ziffer 99600 kann nur alle 2 Jahre abgerechnet werden.", Prüfe("99600", new IntDate(2025, 3, 1)));
        Assert.Equal("Ziffer 99602 erfordert eine vorausgegangene Gesprächsleistung.", Prüfe("99602", new IntDate(2024, 5, 10)));
        Assert.Null(Prüfe("99602", new IntDate(2024, 5, 13)));
    }
}
