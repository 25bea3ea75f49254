using System;
using System.IO;

namespace solbetix.Util;

/// <summary>
/// Teilt anderen Arbeitsplätzen mit, dass ein Patient geändert wurde, und meldet deren Änderungen:
/// je Änderung wird &lt;install&gt;\temp\&lt;PatNr&gt;.patient mit der Kennung dieses Programms
/// geschrieben (App löscht Dateien, die älter als 24 Stunden sind). PatientChanged kommt auf einem
/// Hintergrund-Thread.
/// </summary>
public class PatientUpdateWatcher : IDisposable
{
    private readonly string verzeichnis;
    private readonly string kennung = Guid.NewGuid().ToString();
    private readonly FileSystemWatcher watcher;

    /// <summary>Ein anderer Arbeitsplatz hat den Patienten mit dieser PatNr geändert.</summary>
    public event EventHandler<int> PatientChanged;

    public PatientUpdateWatcher(string verzeichnis)
    {
        this.verzeichnis = verzeichnis;
        watcher = new FileSystemWatcher(verzeichnis, "*.patient");
        watcher.Created += WatcherOnChanged;
        watcher.Changed += WatcherOnChanged;
        watcher.EnableRaisingEvents = true;
    }

    public void RaisePatientChanged(int patNr)
    {
        try
        {
            File.WriteAllText(Path.Combine(verzeichnis, patNr + ".patient"), kennung);
        }
        catch (IOException)
        {
            // Ein anderer Arbeitsplatz schreibt gerade dieselbe Datei: dessen Meldung löst bei den
            // übrigen dasselbe Neuladen aus.
        }
    }

    private void WatcherOnChanged(object sender, FileSystemEventArgs e)
    {
        if (!int.TryParse(Path.GetFileNameWithoutExtension(e.Name), out var patNr)) return;
        try
        {
            // Leer oder gesperrt: die Datei wird noch geschrieben, das Ende meldet sich erneut.
            var inhalt = File.ReadAllText(e.FullPath);
            if (inhalt.Length == 0 || inhalt == kennung) return;
        }
        catch (IOException)
        {
            return;
        }

        PatientChanged?.Invoke(this, patNr);
    }

    public void Dispose()
    {
        watcher.Dispose();
    }
}
