/*
 * Tests ProgrammAbgleich's mirroring of an install folder into a local one, plus GlobalMutex and
 * Heartbeat, in a temp folder for each test that Dispose deletes. Write creates any missing
 * folders, then a file with the given text and last write time. The mirror tests check both the
 * flag Abgleichen returns and the local files it leaves behind.
 */
using solbetix.Util;
using Xunit;

namespace solbetix.Tests.Start;

public sealed class LauncherTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("start-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The write time matters because the mirror compares time stamps, as the same.dll case shows.
    /// </summary>
    private string Write(string path, string text, DateTime time)
    {
        string file = Path.Combine(dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
        File.SetLastWriteTime(file, time);
        return file;
    }

    [Fact]
    public void MirrorCopiesChangedFilesDeletesExtraOnesAndFlagsNewReleaseNotes()
    {
        string install = Path.Combine(dir, "install"), local = Path.Combine(dir, "local");
        var old = new DateTime(2024, 1, 1);
        var neu = new DateTime(2024, 6, 1);
        // release.txt is newer in install than locally, which makes this run return true.
        Write("install/bin/release.txt", "1.9.6", neu);
        Write("install/bin/solbetix.exe", "neu", neu);
        // Same time stamp on both sides but different content, so the local copy is left as it is.
        Write("install/bin/same.dll", "installiert", old);
        // Missing locally; it is copied together with its folders.
        Write("install/stammdaten/icd/icd.xml", "<icd/>", old);
        Write("local/bin/release.txt", "1.9.5", old);
        Write("local/bin/solbetix.exe", "alt", old);
        Write("local/bin/same.dll", "lokal", old);
        // Exists only locally, so the mirror deletes it.
        Write("local/bin/entfernt.dll", "weg", old);

        Assert.True(ProgrammAbgleich.Abgleichen(install, local));

        Assert.Equal("neu", File.ReadAllText(Path.Combine(local, "bin", "solbetix.exe")));
        // The copy takes the source's write time, which is why the second run finds nothing to do.
        Assert.Equal(neu, File.GetLastWriteTime(Path.Combine(local, "bin", "solbetix.exe")));
        // same time stamp: not copied again
        Assert.Equal("lokal", File.ReadAllText(Path.Combine(local, "bin", "same.dll")));
        Assert.False(File.Exists(Path.Combine(local, "bin", "entfernt.dll")));
        Assert.Equal("<icd/>", File.ReadAllText(Path.Combine(local, "stammdaten", "icd", "icd.xml")));

        // nothing changed since: no new notes
        Assert.False(ProgrammAbgleich.Abgleichen(install, local));
    }

    [Fact]
    public void FirstMirrorShowsNoReleaseNotesAndMissingSourceFails()
    {
        string install = Path.Combine(dir, "install"), local = Path.Combine(dir, "local");
        // No local folder exists; the first run creates it and returns false even though
        // release.txt is new.
        Write("install/bin/release.txt", "1.9.6", DateTime.Now);
        // An empty stammdaten folder is enough for the first run. Once it is removed, the call
        // throws DirectoryNotFoundException.
        Directory.CreateDirectory(Path.Combine(install, "stammdaten"));

        Assert.False(ProgrammAbgleich.Abgleichen(install, local));
        Assert.True(File.Exists(Path.Combine(local, "bin", "release.txt")));

        Directory.Delete(Path.Combine(install, "stammdaten"));
        Assert.Throws<DirectoryNotFoundException>(() => ProgrammAbgleich.Abgleichen(install, local));
    }

    [Fact]
    public void GlobalMutexRefusesASecondHolderUntilTheFirstCloses()
    {
        // While this instance holds the mutex, a second one reports IsAlreadyRunning. After Close,
        // a third instance can take it.
        using var first = new GlobalMutex();
        Assert.False(first.IsAlreadyRunning);
        using (var second = new GlobalMutex())
            Assert.True(second.IsAlreadyRunning);

        first.Close();
        using var third = new GlobalMutex();
        Assert.False(third.IsAlreadyRunning);
    }

    [Fact]
    public void HeartbeatFileIsWrittenAndRemoved()
    {
        string file = Path.Combine(dir, "PC1.active");
        // The constructor writes the file at once, and Dispose removes it.
        var heartbeat = new Heartbeat(file);
        Assert.True(File.Exists(file));

        heartbeat.Dispose();
        Assert.False(File.Exists(file));
    }
}
