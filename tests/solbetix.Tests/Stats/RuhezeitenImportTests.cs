/*
 * Tests the rest-period import view model on a CSV file written in code page 1252, with a
 * Warteschlange installed as the SynchronizationContext so that the worker's reports queue up for
 * the test thread. Lies sets the German UI culture and the queue only while the read is started,
 * and restores both afterwards. The first test runs queued reports until IsBusy drops and then
 * checks the status of each row. The second test closes the dialog while the worker is held at its
 * first report, then checks that no removal candidates were collected.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text;
using solbetix.Model;
using solbetix.ViewModel;
using Xunit;

namespace solbetix.Tests.Stats;

[Collection("ServiceLocator")]
public sealed class RuhezeitenImportTests : StatsDatenbank
{
    /// <summary>
    /// Shared first-service date for the matched patients, so only the dates in the file differ
    /// between them.
    /// </summary>
    private static readonly IntDate ErsteLeistung = new(2015, 3, 1);

    /// <summary>
    /// Queues the worker's reports for the test thread, as the dispatcher does in the program.
    /// </summary>
    private sealed class Warteschlange : SynchronizationContext
    {
        /// <summary>
        /// Unbounded queue of posted callbacks with their state; the test thread takes each one out
        /// with a timeout and invokes it itself.
        /// </summary>
        public readonly BlockingCollection<(SendOrPostCallback, object)> Posts = new();
        /// <summary>When given, the worker waits after each report until it is set.</summary>
        public ManualResetEventSlim Weiter;

        /// <summary>
        /// The report is queued before the wait, so the test can take it while the posting thread
        /// is still blocked; with Weiter null, Post returns at once.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            Posts.Add((d, state));
            Weiter?.Wait();
        }
    }

    /// <summary>
    /// Restoring in finally keeps a failing read from leaving the de-DE culture and the queue on
    /// this thread for whatever runs on it next.
    /// </summary>
    private static void Lies(RuhezeitenImportViewModel vm, string datei, Warteschlange warteschlange)
    {
        var kultur = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        SynchronizationContext.SetSynchronizationContext(warteschlange);
        try
        {
            vm.LiesCsvDatei(datei);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(null);
            CultureInfo.CurrentUICulture = kultur;
        }
    }

    [Fact]
    public void PortalFileRowsAreMatchedByInsuranceNumberAndComparedByRestPeriodInterval()
    {
        // Code page 1252 is not built into .NET Core; registering the provider lets
        // Encoding.GetEncoding(1252) return it.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Patient(1, "Gleich", "A1", ersteLeistung: ErsteLeistung);
        Patient(2, "Anders", "A2", ersteLeistung: ErsteLeistung);
        Patient(3, "Zyklus", "A3", ersteLeistung: ErsteLeistung);
        var datei = Path.Combine(Ordner, "ruhezeiten.csv");
        // One row per case that the assertion checks: A1 and A3 belong to stored patients and end
        // as OK, A2 ends as Weicht ab, and Z9 has no patient and ends as Unbekannter Patient.
        File.WriteAllText(datei, "Gleich;Eva;01.01.1970;A1;AOK;01.03.2017\nAnders;Eva;01.01.1970;A2;AOK;01.04.2017\n" +
            "Zyklus;Eva;01.01.1970;A3;AOK;01.03.2020\nNeu;Max;02.02.1980;Z9;BKK;01.03.2017\n", Encoding.GetEncoding(1252));
        var vm = new RuhezeitenImportViewModel();
        var warteschlange = new Warteschlange();
        Lies(vm, datei, warteschlange);
        // Each pass takes one report and runs it here, then reads IsBusy again; a report missing
        // for 10 seconds fails the test instead of hanging it.
        while (vm.IsBusy)
        {
            Assert.True(warteschlange.Posts.TryTake(out var post, 10000));
            // the completion refreshes OK through WPF's dispatcher, which is not here
            try { post.Item1(post.Item2); } catch (FileNotFoundException) { }
        }

        Assert.True(vm.EinlesenBeendet);
        // Tuples are PatNr, VersNr, Status, AktualisierungErforderlich and WeichtAb; A3 is OK yet
        // still needs an update, while A2 both deviates and needs one.
        Assert.Equal(new[]
        {
            ("1", "A1", "OK", false, false), ("2", "A2", "Weicht ab", true, true), ("3", "A3", "OK", true, false),
            ("", "Z9", "Unbekannter Patient", false, false)
        }, vm.InhaltCsvDatei.Select(r => (r.PatNr, r.VersNr, r.Status, r.AktualisierungErforderlich, r.WeichtAb)));
    }

    [Fact]
    public void ClosingTheDialogStopsTheComparison()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Patient(1, "Gleich", "A1", ersteLeistung: ErsteLeistung);
        // In the rest period, not seen for three years and not in the file: a candidate for removal.
        Patient(2, "Ruhe", "A3", ersteLeistung: IntDate.Today.PlusYears(-2).PlusDays(-30), letzterBesuch: IntDate.Today.PlusYears(-4));
        var datei = Path.Combine(Ordner, "ruhezeiten.csv");
        // The file lists only A1 and A2, so the patient with A3 is absent from it.
        File.WriteAllText(datei, "Gleich;Eva;01.01.1970;A1;AOK;01.03.2017\nAnders;Eva;01.01.1970;A2;AOK;01.04.2017\n", Encoding.GetEncoding(1252));
        var vm = new RuhezeitenImportViewModel();
        // Weiter starts unset, so the worker blocks inside Post after its first report until the
        // test sets it.
        var warteschlange = new Warteschlange { Weiter = new ManualResetEventSlim() };
        Lies(vm, datei, warteschlange);

        // The dialog is closed while the worker reports its first row.
        Assert.True(warteschlange.Posts.TryTake(out _, 10000));
        // Dispose runs while the worker is blocked, so the stop is already in place when the
        // worker continues.
        vm.Dispose();
        warteschlange.Weiter.Set();
        Assert.True(warteschlange.Posts.TryTake(out _, 10000));

        // patientenOhneRuhezeit is private and is read by reflection; an empty list shows that the
        // stopped comparison added no candidate, not even the A3 patient.
        var ohneRuhezeit = (List<Patient>)typeof(RuhezeitenImportViewModel).GetField("patientenOhneRuhezeit", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vm);
        Assert.Empty(ohneRuhezeit);
    }
}
