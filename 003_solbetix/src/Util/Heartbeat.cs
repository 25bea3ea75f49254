using System;
using System.IO;
using System.Threading;

namespace solbetix.Util;

/// <summary>
/// Zeigt anderen Arbeitsplätzen, dass das Programm auf diesem Rechner läuft: die Datei
/// (&lt;install&gt;\temp\&lt;host&gt;.active) wird beim Start geschrieben, jede Minute erneuert und beim
/// Beenden gelöscht.
/// </summary>
public class Heartbeat : IDisposable
{
    private static readonly TimeSpan Intervall = TimeSpan.FromMinutes(1);
    private readonly string filePath;
    private readonly Timer timer;

    public Heartbeat(string filePath)
    {
        this.filePath = filePath;
        File.WriteAllText(filePath, DateTime.Now.ToString("s"));
        timer = new Timer(Erneuern, null, Intervall, Intervall);
    }

    private void Erneuern(object state)
    {
        try
        {
            File.WriteAllText(filePath, DateTime.Now.ToString("s"));
        }
        catch (IOException)
        {
            // z. B. Netzlaufwerk kurz weg: der nächste Schlag versucht es wieder
        }
    }

    public void Dispose()
    {
        timer.Dispose();
        if (File.Exists(filePath))
            File.Delete(filePath);
    }
}
