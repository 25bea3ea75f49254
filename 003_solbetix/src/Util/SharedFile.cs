using System.IO;

namespace solbetix.Util;

public static class SharedFile
{
    /// <summary>
    /// Kopiert eine Datei auch dann, wenn ein anderer Prozess sie gerade geöffnet hat (File.Copy
    /// scheitert, sobald jemand anderes die Quelle zum Schreiben offen hält). Das Ziel wird überschrieben.
    /// </summary>
    public static void Copy(string source, string target)
    {
        using var quelle = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ziel = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        quelle.CopyTo(ziel);
    }
}
