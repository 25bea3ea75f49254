using System;
using System.IO;

namespace solbetix.Util;

/// <summary>
/// Der Abgleich des Launchers: spiegelt "stammdaten" und "bin" der Installation in den lokalen
/// Programmordner des Benutzers (%LOCALAPPDATA%\SOLBETIX).
/// </summary>
public static class ProgrammAbgleich
{
    /// <summary>
    /// Kopiert jede Datei, deren Änderungszeit abweicht, löscht lokale Dateien, die es in der
    /// Installation nicht mehr gibt, und meldet true, wenn dabei eine vorhandene bin\release.txt durch
    /// eine andere ersetzt wurde (neue Release-Notes).
    /// </summary>
    public static bool Abgleichen(string appDir, string localAppDir)
    {
        // lokale Methode:
        void SyncAppDir(string name)
        {
            var sourceBasePath = Path.Combine(appDir, name);
            var targetBasePath = Path.Combine(localAppDir, name);
            SynchronizeFolder(sourceBasePath, targetBasePath);
        }

        // Bisherige Release-Notes laden
        var releaseNotesPath = Path.Combine(localAppDir, "bin", "release.txt");
        var lastModifiedBefore = File.Exists(releaseNotesPath) ? File.GetLastWriteTime(releaseNotesPath) : DateTime.MinValue;

        SyncAppDir("stammdaten");
        SyncAppDir("bin");

        // Release-Notes sind aktualisiert worden?
        var lastModifiedAfter = File.Exists(releaseNotesPath) ? File.GetLastWriteTime(releaseNotesPath) : DateTime.MinValue;
        return lastModifiedAfter != lastModifiedBefore && lastModifiedBefore > DateTime.MinValue && lastModifiedAfter > DateTime.MinValue;
    }

    private static void SynchronizeFolder(string source, string target)
    {
        if (!Directory.Exists(target))
        {
            Directory.CreateDirectory(target);
        }

        foreach (var file in Directory.EnumerateFiles(source))
        {
            var targetFile = Path.Combine(target, Path.GetFileName(file));
            var lwt = File.GetLastWriteTime(file);
            if ((File.Exists(targetFile) ? File.GetLastWriteTime(targetFile) : DateTime.MinValue) != lwt)
            {
                try
                {
                    SharedFile.Copy(file, targetFile);
                    File.SetLastWriteTime(targetFile, lwt);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Fehler beim Kopieren von {file}: {ex.Message}");
                }
            }
        }

        foreach (var file in Directory.EnumerateFiles(target))
        {
            if (!File.Exists(Path.Combine(source, Path.GetFileName(file))))
            {
                File.Delete(file);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            SynchronizeFolder(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }
}
