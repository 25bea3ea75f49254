/*
 * Exercises the update flow against a local HTTP server, with every test working inside its own
 * temporary directory. MakePackage writes zip packages from entry and text pairs, StartServer puts
 * the update list into dir/server and starts an UpdateServer on a loopback port, and Entry formats
 * one update element. The tests cover filtering a downloaded list by history, version and date,
 * and installing a package and recording it in the history. They also cover rejecting a non-zip
 * package, a package that targets bin/setup.lock, and the rules of UpdateLock.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Updater;
using Updater.ViewModel;
using Updater.Webupdate;
using UpdateServerStub;
using Xunit;

namespace solbetix.Tests.Updater;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh directory.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("updater-").FullName;

    /// <summary>
    /// Recursive delete removes the server folder, packages, installs and history files the test
    /// left behind.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    private string MakePackage(string name, params (string Entry, string Text)[] files)
    {
        string file = Path.Combine(dir, name);
        using ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create);
        foreach (var (entry, text) in files)
        {
            // Disposing the writer closes the entry before the next CreateEntry, because Create
            // mode allows only one open entry stream at a time.
            using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
            writer.Write(text);
        }
        // The using declaration disposes the archive as the method returns, so the zip is complete
        // before the caller uses the path.
        return file;
    }

    /// <summary>Starts the stand-in on a free port; its folder is dir/server.</summary>
    private UpdateServer StartServer(string updatesXml)
    {
        string folder = Directory.CreateDirectory(Path.Combine(dir, "server")).FullName;
        File.WriteAllText(Path.Combine(folder, UpdateServer.DescriptionFile), updatesXml);
        // Binding to port 0 lets the OS choose a free port. The probe is then stopped so the
        // server can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new UpdateServer(port, folder);
        server.Start();
        return server;
    }

    /// <summary>
    /// id[..1] takes the first character, so an id starting with "11111111" gives the description
    /// "Update 1". With empty attributes, two spaces are left between the other attributes.
    /// </summary>
    private static string Entry(string id, string attributes, string file) =>
        $"<update id=\"{id}\" {attributes} file=\"{file}\"><beschreibung>Update {id[..1]}</beschreibung></update>";

    [Fact]
    public async Task UpdateListFromServerIsFilteredByVersionDateAndHistory()
    {
        const string passt = "11111111-1111-1111-1111-111111111111", ohneModul = "22222222-2222-2222-2222-222222222222",
            zuAlt = "33333333-3333-3333-3333-333333333333", zukunft = "44444444-4444-4444-4444-444444444444",
            installiert = "55555555-5555-5555-5555-555555555555";
        using UpdateServer server = StartServer("<updates>" +
            Entry(passt, "minversion=\"1.9.0.0\" maxversion=\"1.9.6.0\" date=\"2021-03-15\" modul=\"KTSTAMM\"", "p.package") +
            Entry(ohneModul, "", "p.package") +
            Entry(zuAlt, "maxversion=\"1.9.5.9\" modul=\"A\"", "p.package") +
            Entry(zukunft, $"date=\"{DateTime.Today.AddDays(1):yyyy-MM-dd}\" modul=\"A\"", "p.package") +
            Entry(installiert, "modul=\"A\"", "p.package") +
            Entry("66666666-6666-6666-6666-666666666666", "modul=\"A\"", "fehlt.package") + "</updates>");
        // This must follow StartServer, because ZipFile.Open cannot create the missing dir/server
        // folder.
        MakePackage("server/p.package", ("bin/release.txt", "neu"));
        var history = new UpdateHistory(Path.Combine(dir, "updatehistory.xml"));
        // The history is only changed in memory. The filter below reads Items directly, so no Save
        // is needed.
        history.AddInstalledUpdate(Guid.Parse(installiert), "schon da");

        // as MainViewModel.StartUpdateSearch and ProcessUpdateInfo do it
        string tempFile = Path.Combine(dir, "liste.xml");
        await Downloader<UpdateItem>.DownloadAsync(new Uri(server.UpdateListUrl + "?bsnr=123456789&plz=12345"), tempFile);
        UpdatePackage package = UpdatePackage.FromXml(XDocument.Parse(File.ReadAllText(tempFile)));
        var offered = package.Updates
            .Where(u => history.Items.All(i => i.Id != u.Id))
            .Where(x => x.IsVersionMatch("1.9.6.0"))
            .Where(x => DateTime.Today >= x.GueltigAb)
            .ToList();

        Assert.Equal(5, package.Updates.Count);
        Assert.Equal([passt, ohneModul], offered.Select(u => u.Id.ToString()));
        // An entry without a modul attribute is expected to give an empty string, not null.
        Assert.Equal("", offered[1].ModulName);
        // Replacing "updates" with "files/" in the list URL gives the prefix expected for package
        // download URLs.
        Assert.StartsWith(server.UpdateListUrl.Replace("updates", "files/"), offered[0].DownloadUrls.Single());
    }

    [Fact]
    public async Task DownloadedPackageIsInstalledCleanedUpAndRecordedInHistory()
    {
        string id = Guid.NewGuid().ToString();
        using UpdateServer server = StartServer("<updates>" + Entry(id, "modul=\"A\"", "p.package") + "</updates>");
        MakePackage("server/p.package", ("bin/release.txt", "neu"), ("stammdaten/liste.csv", "1;2"));
        // Creating install/bin and taking its parent makes baseDir dir/install, with bin already
        // present.
        string baseDir = Directory.CreateDirectory(Path.Combine(dir, "install", "bin")).Parent!.FullName;
        // A file already holding "alt" shows that Execute overwrites existing files. stammdaten
        // does not exist yet, so Execute must also create it.
        File.WriteAllText(Path.Combine(baseDir, "bin", "release.txt"), "alt");
        string listFile = Path.Combine(dir, "liste.xml");
        await Downloader<UpdateItem>.DownloadAsync(new Uri(server.UpdateListUrl), listFile);
        Update update = UpdatePackage.FromXml(XDocument.Load(listFile)).Updates.Single();

        // download and install as MainViewModel's InstallExecuteAsync and SetupScriptWorkerOnDoWork do it
        string localFile = Path.Combine(dir, "update1.package");
        await Downloader<UpdateItem>.DownloadAsync(new Uri(update.DownloadUrls.First()), localFile);
        var setup = new SetupPackage(localFile);
        setup.Execute(baseDir);
        // The assertion below expects Cleanup to delete the downloaded package.
        setup.Cleanup();
        var history = new UpdateHistory(Path.Combine(dir, "updatehistory.xml"));
        history.AddInstalledUpdate(update.Id, update.Beschreibung);
        history.Save();

        Assert.Equal("neu", File.ReadAllText(Path.Combine(baseDir, "bin", "release.txt")));
        Assert.Equal("1;2", File.ReadAllText(Path.Combine(baseDir, "stammdaten", "liste.csv")));
        Assert.False(File.Exists(localFile));
        // A new UpdateHistory on the same path reads what Save wrote.
        Update saved = new UpdateHistory(Path.Combine(dir, "updatehistory.xml")).Items.Single();
        Assert.Equal((update.Id, update.Beschreibung), (saved.Id, saved.Beschreibung));
        // A package missing on the server is expected to surface as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            Downloader<UpdateItem>.DownloadAsync(new Uri(server.UpdateListUrl.Replace("updates", "files/fehlt.package")), localFile));
    }

    [Fact]
    public void BrokenPackageRaisesScriptExceptionAndChangesNothing()
    {
        string baseDir = Directory.CreateDirectory(Path.Combine(dir, "install")).FullName;
        string broken = Path.Combine(dir, "kaputt.pkg");
        File.WriteAllText(broken, "kein ZIP-Archiv");

        var exception = Assert.Throws<ScriptException>(() => new SetupPackage(broken).Execute(baseDir));

        // The message is expected to name the broken package file.
        Assert.Contains("kaputt.pkg", exception.Message);
        Assert.Empty(Directory.EnumerateFileSystemEntries(baseDir));
    }

    [Fact]
    public void SetupLockIsHeldWhileThePackageIsExtractedAndRemovedAfterwards()
    {
        string baseDir = Directory.CreateDirectory(Path.Combine(dir, "install", "bin")).Parent!.FullName;
        string package = MakePackage("lock.pkg", ("bin/setup.lock", "überschrieben"));

        // the package cannot replace bin/setup.lock because the install holds it
        Assert.Throws<ScriptException>(() => new SetupPackage(package).Execute(baseDir));

        // The lock file is gone even though Execute threw, so it is removed on failure too.
        Assert.False(File.Exists(Path.Combine(baseDir, "bin", "setup.lock")));
    }

    [Fact]
    public void UpdateLockIsRefusedWhileHeldAndExpiresAfterAnHour()
    {
        string lockFile = Path.Combine(dir, UpdateLock.DefaultFileName);
        using var first = new UpdateLock(lockFile);
        using var second = new UpdateLock(lockFile);

        // No lock file exists yet, so nothing counts as locked.
        Assert.False(first.IsLocked());
        Assert.True(first.TryLock());
        Assert.False(second.TryLock());
        Assert.True(second.IsLocked());

        // Backdating the creation time by two hours makes IsLocked report false while first still
        // holds the lock.
        File.SetCreationTime(lockFile, DateTime.Now.AddHours(-2));
        Assert.False(second.IsLocked());

        // Unlock deletes the file, which lets second take the lock.
        first.Unlock();
        Assert.False(File.Exists(lockFile));
        Assert.True(second.TryLock());
    }
}
