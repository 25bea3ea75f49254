using System;
using System.Threading;

namespace solbetix.Util;

/// <summary>
/// Systemweiter Mutex, den Launcher und Hauptprogramm teilen: wer ihn zuerst anlegt, hält ihn bis
/// Close/Dispose; jeder weitere Prozess sieht IsAlreadyRunning.
/// </summary>
public class GlobalMutex : IDisposable
{
    private const string MutexName = @"Global\SOLBETIX";
    private Mutex mutex;
    private bool owned;

    public GlobalMutex()
    {
        mutex = new Mutex(true, MutexName, out owned);
    }

    public bool IsAlreadyRunning => !owned;

    /// <summary>
    /// Gibt den Mutex frei, damit ihn z. B. das vom Launcher gestartete Hauptprogramm übernehmen kann.
    /// </summary>
    public void Close()
    {
        if (mutex == null) return;
        if (owned) mutex.ReleaseMutex();
        mutex.Dispose();
        mutex = null;
        owned = false;
    }

    public void Dispose()
    {
        Close();
    }
}
