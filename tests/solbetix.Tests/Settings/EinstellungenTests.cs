/*
 * Tests the settings dialog's view models against a temp folder that holds a fresh SQLite database
 * and separate konfig and lokal subfolders. The constructor registers the database and a test
 * message box service with ServiceLocator, then saves one active practice and one doctor, which
 * the duplicate checks compare against. Dispose clears the registered GlobalSettings, closes the
 * database, clears SQLite's pools and deletes the folder. Every dialog gets a TestView before its
 * OkCommand runs, because the asserts read DialogResult from that view. The ServiceLocator
 * collection keeps these tests from running in parallel with other tests in that collection.
 */
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Settings;

/// <summary>
/// The settings dialog as EinstellungenViewModel joins its parts (its constructor taking the
/// settings folders instead of App's), on a fresh database and settings folder.
/// </summary>
[Collection("ServiceLocator")]
public sealed class EinstellungenTests : IDisposable
{
    /// <summary>
    /// xunit builds a new instance for each test, so each test gets its own folder, database and
    /// records.
    /// </summary>
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-settings").FullName;
    private readonly string konfig;
    private readonly string lokal;
    private readonly Database db;
    private readonly TestMessageBoxService meldungen = new();
    private readonly Praxis praxis;
    private readonly Arzt arzt;

    public EinstellungenTests()
    {
        // konfig and lokal stand in for App's folders. Later the card reader, global and backup
        // files are read back from konfig, and the local settings file from lokal.
        konfig = Directory.CreateDirectory(Path.Combine(ordner, "konfig")).FullName;
        lokal = Directory.CreateDirectory(Path.Combine(ordner, "lokal")).FullName;
        db = new Database(Path.Combine(ordner, "data.sqlite"));
        // Registered so that code resolving Database or IMessageBoxService through ServiceLocator
        // gets this test's instances.
        ServiceLocator.RegisterService(db);
        ServiceLocator.RegisterService<IMessageBoxService>(meldungen);
        praxis = new Praxis { Aktiv = true, Name = "Praxis am Markt", Bsnr = "123456789", Strasse = "Markt", Hausnr = "1", Plz = "50667", Ort = "Köln" };
        // Saved first so that its Id exists for the doctor's PraxisId.
        db.SaveObject(praxis);
        arzt = new Arzt { Aktiv = true, PraxisId = praxis.Id, Vorname = "Anna", Nachname = "Berg", Lanr = "987654321", Kürzel = "AB" };
        // The refusal test reuses this doctor's Lanr and Kürzel.
        db.SaveObject(arzt);
    }

    public void Dispose()
    {
        // The card reader test registers a GlobalSettings that points into this test's folder.
        // Clearing it keeps that stale instance from reaching later tests once the folder is
        // deleted.
        ServiceLocator.RegisterService<GlobalSettings>((GlobalSettings)null);
        db.Close();
        // Pooled connections can keep data.sqlite open, which would make the Directory.Delete
        // below fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    /// <summary>
    /// Returns the same view model so it can wrap construction. DialogResult on the attached view
    /// stays null while validation refuses OK.
    /// </summary>
    private static T MitView<T>(T vm) where T : ViewModelBase
    {
        vm.View = new TestView();
        return vm;
    }

    [Fact]
    public void DoctorWithLanrOrShortNameInUseIsRefused()
    {
        var einstellungen = new EinstellungenViewModel(konfig, lokal);
        // Only the one doctor saved in the constructor is listed.
        Assert.Equal([arzt.Id], einstellungen.Ärzte.Select(a => a.Id));

        var vm = MitView(new ArztBearbeitenViewModel(einstellungen));
        vm.Arzt.PraxisId = praxis.Id;
        vm.Arzt.Vorname = "Carl";
        vm.Arzt.Nachname = "Dorn";
        // This LANR is the existing doctor's, in the same practice. OK is refused, the dialog
        // stays open and the message names the LANR.
        vm.Arzt.Lanr = arzt.Lanr;
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        Assert.Contains("LANR", vm.ValidationErrorMessage);

        vm.Arzt.Lanr = "111111111";
        // The LANR is now unique, so the next check to fail is the Kürzel, which is the existing
        // doctor's.
        vm.Arzt.Kürzel = "AB";
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        Assert.Contains("Kürzel", vm.ValidationErrorMessage);

        vm.Arzt.Kürzel = "CD";
        vm.OkCommand.Execute(null);
        // With both values unique, the dialog closes with true.
        Assert.True(vm.View.DialogResult);

        // The same LANR in another practice, and an unchanged one, pass.
        var andere = MitView(new ArztBearbeitenViewModel(einstellungen));
        // No saved practice has this id.
        andere.Arzt.PraxisId = praxis.Id + 1;
        andere.Arzt.Vorname = "Eva";
        andere.Arzt.Nachname = "Fink";
        andere.Arzt.Lanr = arzt.Lanr;
        andere.OkCommand.Execute(null);
        Assert.True(andere.View.DialogResult);
        // Built from the stored record through the editing constructor. Its own LANR and Kürzel
        // must not count as duplicates.
        var selbst = MitView(new ArztBearbeitenViewModel(db.Get<Arzt>(arzt.Id), einstellungen));
        selbst.OkCommand.Execute(null);
        Assert.True(selbst.View.DialogResult);
    }

    /// <summary>
    /// CardReaderManager starts an AsyncOperation on the current context and never completes it;
    /// xunit's context would wait for it at the test's end, so the dialog is made without one.
    /// </summary>
    private static CtApiKonfigViewModel CtApiDialog(CardReaderSettings settings, string ctapiXml)
    {
        var kontext = SynchronizationContext.Current;
        // Cleared only while the constructor runs.
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return new CtApiKonfigViewModel(settings, ctapiXml);
        }
        finally
        {
            // Restored in finally, so the rest of the test runs under xunit's context even if the
            // constructor throws.
            SynchronizationContext.SetSynchronizationContext(kontext);
        }
    }

    [Fact]
    public void CardReaderAndProgramSettingsAreSavedAndReadBack()
    {
        // A driver list with two entries; the dialog shows their names in file order.
        new XDocument(new XElement("root",
            new XElement("treiber", new XAttribute("id", "ORGA"), new XAttribute("name", "ORGA 6141"), new XAttribute("modus", "1"), new XAttribute("dll", "ctorg32.dll")),
            new XElement("treiber", new XAttribute("id", "CHERRY"), new XAttribute("name", "Cherry ST-1503"), new XAttribute("modus", "0"), new XAttribute("dll", "ctcym.dll"))))
            .Save(Path.Combine(konfig, "ctapi.xml"));
        // Registered so the dialog edits this instance; the check near the end reads it without
        // reloading.
        var gemeinsam = new GlobalSettings(Path.Combine(konfig, GlobalSettings.DefaultFilename));
        ServiceLocator.RegisterService(gemeinsam);
        var einstellungen = MitView(new EinstellungenViewModel(konfig, lokal));
        // No card reader file exists yet, so the dialog starts on "no reader".
        Assert.True(einstellungen.KartenleserKeiner);

        var ctApi = MitView(CtApiDialog(einstellungen.CardReaderSettings, Path.Combine(konfig, "ctapi.xml")));
        // The two drivers from the file, followed by the extra entry for an own driver.
        Assert.Equal(["ORGA 6141", "Cherry ST-1503", "Eigener Treiber"], ctApi.Treiber.Select(t => t.Value));
        // Choosing the own-driver entry with nothing else filled in is refused: DialogResult stays
        // null.
        ctApi.SelTreiber = ctApi.Treiber.Last();
        ctApi.OkCommand.Execute(null);
        Assert.Null(ctApi.View.DialogResult);
        // The second driver from the file, with port 3, is accepted.
        ctApi.SelTreiber = ctApi.Treiber[1];
        ctApi.Port = 3;
        ctApi.OkCommand.Execute(null);
        Assert.True(ctApi.View.DialogResult);
        // The settings dialog's mode follows the CardReaderSettings object it shares with the
        // CT-API dialog.
        Assert.True(einstellungen.KartenleserCtApi);

        // One value is set in each of three settings objects, and each is stored in its own file.
        einstellungen.GlobalSettings.AbrechnungsPortalUrl = "https://portal.example";
        einstellungen.LocalSettings.LegacyXpsPrinting = true;
        einstellungen.BackupSettings.DefaultBackupTarget = @"E:\Sicherung";
        einstellungen.OkCommand.Execute(null);
        Assert.True(einstellungen.View.DialogResult);

        // A fresh instance reads the file saved under this computer's name, so the values come
        // from disk.
        var kartenleser = new CardReaderSettings(Path.Combine(konfig, CardReaderSettings.GetFilenameForCurrentComputer()));
        // The mode is "CTAPI", the driver is the id attribute of the second driver in the file,
        // and the port is 3.
        Assert.Equal(("CTAPI", "CHERRY", 3), (kartenleser.Modus, kartenleser.CtApiDriver, kartenleser.CtApiPort));
        Assert.Equal("https://portal.example", gemeinsam.AbrechnungsPortalUrl);
        // Read through a new instance and Load, so the value comes from the file and not from the
        // dialog's object.
        var lokalGelesen = new LocalSettings(Path.Combine(lokal, LocalSettings.DefaultFilename));
        lokalGelesen.Load();
        Assert.True(lokalGelesen.LegacyXpsPrinting);
        var sicherung = new BackupSettings(Path.Combine(konfig, BackupSettings.DefaultFilename));
        sicherung.Load();
        Assert.Equal(@"E:\Sicherung", sicherung.DefaultBackupTarget);

        // Opened again, the dialog shows the saved choice.
        var wieder = CtApiDialog(new EinstellungenViewModel(konfig, lokal).CardReaderSettings, Path.Combine(konfig, "ctapi.xml"));
        Assert.Equal(("CHERRY", 3), (wieder.SelTreiber.Key, wieder.Port));
    }
}
