using System;
using System.IO;
using solbetix.Cardreader.Konnektor;

namespace solbetix.Konfig;

/// <summary>
/// The older program kept the Konnektor settings of each Windows user in
/// %APPDATA%\jalrarix\konnektor.xml, in the format KonnektorKonfiguration reads.
/// </summary>
public static class AbomedIvKonnektorKonfig
{
    /// <summary>
    /// Copies the older program's settings into this computer's konnektor-&lt;computer&gt;.xml;
    /// false when there are none or they cannot be read.
    /// </summary>
    public static bool TryConvertOldKonfigFile()
    {
        try
        {
            var alteDatei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "jalrarix", "konnektor.xml");
            if (!File.Exists(alteDatei)) return false;
            var konfiguration = new KonnektorKonfiguration(alteDatei);
            // Basic authentication is used when both a user name and a password were kept.
            if (!string.IsNullOrEmpty(konfiguration.AuthUsername) && !string.IsNullOrEmpty(konfiguration.AuthPassword))
                konfiguration.Authentication = KonnektorAuthMode.Basic;
            konfiguration.Save(Path.Combine(App.KonfigDir, KonnektorKonfiguration.GetDefaultFileName()));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
