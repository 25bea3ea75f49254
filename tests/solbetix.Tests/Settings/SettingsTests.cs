/*
 * Tests user editing, copying a backup archive, and the coding-guide view models against a fresh
 * SQLite database in a temp folder. The database and a test message box service are registered
 * with ServiceLocator, and one active doctor is saved so that user rights can refer to it. Dispose
 * closes the database and clears SQLite's pools before deleting the folder. Dialog results are
 * read from a TestView attached before each command. The copy tests poll up to ten seconds for
 * that result after Start. One copy test reads from a named pipe made through libc's mkfifo.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using solbetix.Model;
using solbetix.Service;
using solbetix.Tests.Core;
using solbetix.ViewModel;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using Xunit;

namespace solbetix.Tests.Settings;

/// <summary>
/// Users, the backup copy and the coding guide of the settings and help menus, on a fresh
/// database in a temp folder.
/// </summary>
[Collection("ServiceLocator")]
public sealed class SettingsTests : IDisposable
{
    private readonly string ordner = Directory.CreateTempSubdirectory("solbetix-settings").FullName;
    private readonly Database db;
    private readonly TestMessageBoxService meldungen = new();
    private readonly Arzt arzt;

    public SettingsTests()
    {
        db = new Database(Path.Combine(ordner, "data.sqlite"));
        ServiceLocator.RegisterService(db);
        ServiceLocator.RegisterService<IMessageBoxService>(meldungen);
        // No practice is saved; PraxisId 1 only needs to be set. The rights checks ask about this
        // doctor's Id.
        arzt = new Arzt { Aktiv = true, PraxisId = 1, Vorname = "Anna", Nachname = "Berg", Lanr = "987654321", Kürzel = "AB" };
        db.SaveObject(arzt);
    }

    public void Dispose()
    {
        db.Close();
        SqliteConnection.ClearAllPools();
        Directory.Delete(ordner, true);
    }

    private static T MitView<T>(T vm) where T : ViewModelBase
    {
        vm.View = new TestView();
        return vm;
    }

    [Fact]
    public void NewUserWithPasswordAndRightsLogsInWithIt()
    {
        var vm = MitView(new BenutzerBearbeitenViewModel());
        vm.Benutzer.Name = "Empfang";
        // Read back from the database further down.
        vm.Benutzer.Symbol = 4;
        // Both fields get the same text, because differing entries are refused.
        vm.Passwort1 = vm.Passwort2 = "geheim";
        // Only these two rights are cleared. The asserts below show that the rights left untouched
        // end up granted.
        vm.BenutzerMitRechten.DarfAbrechnungErstellen = false;
        vm.BenutzerMitRechten.DarfEinstellungenÄndern = false;
        vm.OkCommand.Execute(null);
        Assert.True(vm.View.DialogResult);

        // As LoginViewModel picks the active users and checks the password.
        var benutzer = db.GetAll<Benutzer>().Single(b => b.Aktiv && b.Name == "Empfang");
        Assert.Equal(4, benutzer.Symbol);
        Assert.True(benutzer.IsPasswordOk("geheim"));
        // The check is case-sensitive.
        Assert.False(benutzer.IsPasswordOk("Geheim"));
        // Benutzer.TagesPasswort is not accepted as this user's password.
        Assert.False(benutzer.IsPasswordOk(Benutzer.TagesPasswort));
        // Rights are built from the user's BenutzerAcl rows in the database.
        var rechte = new BenutzerMitRechten(db, benutzer);
        Assert.True(rechte.DarfDatenErfassen && rechte.DarfStatistikEinsehen);
        Assert.False(rechte.DarfAbrechnungErstellen || rechte.DarfEinstellungenÄndern);
        // Access to the one saved doctor was granted without being set in the dialog.
        Assert.True(rechte.DarfZuArztWechseln(arzt.Id));

        // Editing keeps the password unless it is changed, and replaces the stored rights.
        var bearbeiten = MitView(new BenutzerBearbeitenViewModel(benutzer.Id));
        // With PasswortÄndern off, the empty password fields leave the stored hash alone; the
        // check below confirms "geheim" still works.
        Assert.False(bearbeiten.PasswortÄndern);
        bearbeiten.BenutzerMitRechten.DarfStatistikEinsehen = false;
        // Ärzte has a single entry, for the one saved doctor; Single would throw otherwise.
        bearbeiten.Ärzte.Single().Erlaubt = false;
        bearbeiten.OkCommand.Execute(null);
        var neu = db.Get<Benutzer>(benutzer.Id);
        Assert.True(neu.IsPasswordOk("geheim"));
        // After the edit, only the Eingabe row remains for this user. The statistics right and the
        // doctor access are removed, and the two rights cleared earlier stay off.
        Assert.Equal([BenutzerAcl.Eingabe], db.GetAll<BenutzerAcl>("benutzerid=@id", [new SqliteParameter("@id", benutzer.Id)]).Select(r => r.Berechtigung));
    }

    [Fact]
    public void UserIsNotSavedWhenPasswordsDifferOrNameIsMissing()
    {
        var vm = MitView(new BenutzerBearbeitenViewModel());
        vm.Benutzer.Name = "Empfang";
        vm.Passwort1 = "geheim";
        // The two entries differ by one character.
        vm.Passwort2 = "geheimm";
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        Assert.Contains("Passwörter", vm.ValidationErrorMessage);

        vm.Passwort2 = "geheim";
        // The passwords now match, but the name is empty, so saving is still refused. Empty
        // confirms that neither attempt stored a user.
        vm.Benutzer.Name = "";
        vm.OkCommand.Execute(null);
        Assert.Null(vm.View.DialogResult);
        Assert.Empty(db.GetAll<Benutzer>());
    }

    [Fact]
    public void BackupArchiveIsCopiedToTheChosenFolder()
    {
        var archiv = Path.Combine(ordner, "backup_20240102_0930.zip");
        // 200,000 bytes; the byte cast wraps every 256, so the values run 0 to 255 and repeat (i =
        // 256 gives 0).
        File.WriteAllBytes(archiv, Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray());
        // Set so that the later check shows the copy keeps the source's write time.
        File.SetLastWriteTime(archiv, new DateTime(2024, 1, 2, 9, 30, 0));
        var ziel = Directory.CreateDirectory(Path.Combine(ordner, "usb")).FullName;

        var vm = MitView(new FileCopyViewModel([archiv], ziel));
        vm.Start();
        // SpinUntil returns false on timeout, which fails the assert.
        Assert.True(SpinWait.SpinUntil(() => vm.View.DialogResult != null, 10_000));
        Assert.True(vm.View.DialogResult);
        // The copy is byte for byte and keeps the file name.
        Assert.Equal(File.ReadAllBytes(archiv), File.ReadAllBytes(Path.Combine(ziel, Path.GetFileName(archiv))));
        Assert.Equal(new DateTime(2024, 1, 2, 9, 30, 0), File.GetLastWriteTime(Path.Combine(ziel, Path.GetFileName(archiv))));

        // The target folder is never created. The copy ends with false and sets ErrorMessage.
        var fehlt = MitView(new FileCopyViewModel([archiv], Path.Combine(ordner, "gibtsnicht")));
        fehlt.Start();
        Assert.True(SpinWait.SpinUntil(() => fehlt.View.DialogResult != null, 10_000));
        Assert.False(fehlt.View.DialogResult);
        Assert.NotNull(fehlt.ErrorMessage);
    }

    /// <summary>
    /// POSIX mkfifo, which returns 0 on success.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int mkfifo(string pfad, int modus);

    [Fact]
    public async Task BackupCopyReadsOnAfterAShortRead()
    {
        // A pipe hands over what is written so far, as a share or a file still being written does.
        var quelle = Path.Combine(ordner, "backup.zip");
        // The mode bits give the owner read and write permission.
        Assert.Equal(0, mkfifo(quelle, 0b110_000_000));
        var ziel = Directory.CreateDirectory(Path.Combine(ordner, "usb")).FullName;
        // Opening a FIFO for writing blocks until a reader opens it, so this waits for the copy to
        // start. The reader first gets only the flushed part, then the rest after the pause.
        var schreiber = Task.Run(() =>
        {
            using var pipe = new FileStream(quelle, FileMode.Open, FileAccess.Write);
            pipe.Write("erster Teil;"u8);
            pipe.Flush();
            Thread.Sleep(300);
            // Leaving the lambda disposes the stream and closes the write end, which gives the
            // reader end of file.
            pipe.Write("zweiter Teil"u8);
        });

        var vm = MitView(new FileCopyViewModel([quelle], ziel));
        vm.Start();
        Assert.True(SpinWait.SpinUntil(() => vm.View.DialogResult != null, 10_000));
        Assert.True(vm.View.DialogResult);
        // Both parts arrive, so the copy kept reading after the first short read until end of
        // file.
        Assert.Equal("erster Teil;zweiter Teil", File.ReadAllText(Path.Combine(ziel, "backup.zip")));
        // Awaited so that an exception on the writer's thread fails the test.
        await schreiber;
    }

    [Fact]
    public void CodingGuideShowsHintsAndChapterText()
    {
        XNamespace va = "urn:ehd/va/001", ehd = "urn:ehd/001";
        // Each node has a V number, a titel, an nr and a beschreibung whose paragraph holds "Text
        // zu " plus the title in bold, followed by any child nodes.
        XElement Knoten(string name, int v, string titel, params object[] inhalt) =>
            new(va + name, new XAttribute("V", v), new XElement(va + "titel", new XAttribute("V", titel)), new XElement(va + "nr", new XAttribute("V", v.ToString())),
                new XElement(va + "beschreibung", new XElement(va + "p", "Text zu ", new XElement(va + "b", titel))), inhalt);
        var datei = Path.Combine(ordner, "sdva.xml");
        // Nesting from top to bottom: haupt_zweig 1, hauptkapitel 2, kapitel 3, unterkapitel 4.
        new XDocument(new XElement(ehd + "ehd",
            new XElement(ehd + "header", new XElement(ehd + "service_tmr", new XAttribute("V", "2024-01-01..2024-12-31"))),
            new XElement(ehd + "body", Knoten("haupt_zweig", 1, "Allgemein",
                Knoten("hauptkapitel", 2, "Grundlagen", Knoten("kapitel", 3, "Akute Erkrankungen", Knoten("unterkapitel", 4, "Seitenangabe"))))))).Save(datei);
        var sdva = new VerschlüsselungsanleitungStammdatei(datei, 2024);
        // Initialized before registering, so code that resolves it through ServiceLocator gets
        // loaded data.
        sdva.Initialize(null);
        ServiceLocator.RegisterService(sdva);

        // The nodes are looked up by their V numbers, 3 and 4.
        var hinweis = new VerschlüsselungsHinweisViewModel([sdva.GetKnoten(3), sdva.GetKnoten(4)]);
        // Each node becomes an h1 with its title plus the markup of its beschreibung, in the order
        // given, all in one div and without the va namespace.
        Assert.Equal("<div><h1>Akute Erkrankungen</h1><p>Text zu <b>Akute Erkrankungen</b></p><h1>Seitenangabe</h1><p>Text zu <b>Seitenangabe</b></p></div>", hinweis.Html);

        var betrachter = new SdvaBetrachterViewModel();
        // The table of contents lists only the hauptkapitel, not the haupt_zweig above it.
        Assert.Equal(["Grundlagen"], betrachter.Inhaltsverzeichnis.Select(k => k.Titel));
        var gezeigt = new List<string>();
        betrachter.OnShowHtmlContentEvent += gezeigt.Add;
        // Going through Inhaltsverzeichnis, KapitelListe and Unterkapitel reaches node 4.
        // Selecting it shows only its description, without a heading; deselecting shows an empty
        // string.
        betrachter.SelKnoten = betrachter.Inhaltsverzeichnis.Single().KapitelListe.Single().Unterkapitel.Single();
        betrachter.SelKnoten = null;
        Assert.Equal(["<p>Text zu <b>Seitenangabe</b></p>", ""], gezeigt);
    }
}
