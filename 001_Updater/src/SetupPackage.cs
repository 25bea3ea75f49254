namespace Updater;

using System;
using System.IO;
using System.IO.Compression;
using Updater.Webupdate;

/// <summary>
/// Ein Update-Paket: ein ZIP-Archiv, dessen Einträge relativ zum Installationsverzeichnis liegen
/// (z.B. bin/solbetix.exe, stammdaten/...).
/// </summary>
public class SetupPackage
{
    private readonly string packageFile;

    public SetupPackage(string packageFile)
    {
        this.packageFile = packageFile;
    }

    /// <summary>
    /// Entpackt das Paket in das Installationsverzeichnis und überschreibt vorhandene Dateien.
    /// </summary>
    public void Execute(string baseDir)
    {
        // Solange die Dateien ersetzt werden, zeigt bin\setup.lock dem Launcher, dass ein Update läuft.
        using var setupLock = new UpdateLock(Path.Combine(baseDir, "bin", "setup.lock"));
        setupLock.TryLock();
        try
        {
            ZipFile.ExtractToDirectory(packageFile, baseDir, true);
        }
        catch (Exception ex)
        {
            throw new ScriptException($"Das Update-Paket {Path.GetFileName(packageFile)} konnte nicht installiert werden: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Löscht die Paketdatei.
    /// </summary>
    public void Cleanup()
    {
        if (File.Exists(packageFile))
            File.Delete(packageFile);
    }
}
