using System;
using System.IO;
using System.Text;

namespace solbetix.Gdt
{
    /// <summary>
    /// Takes the GDT records the practice system puts into the import folder (LocalSettings
    /// GdtImportDirectory): each file is read and deleted, and its record handed on. Records of
    /// files put there while the program runs come on a background thread.
    /// </summary>
    public class GdtImport : IDisposable
    {
        private readonly string verzeichnis;
        private readonly Encoding zeichensatz;
        private readonly FileSystemWatcher watcher;

        public event EventHandler<GdtKostenträger> DatensatzEingegangen;

        public GdtImport(string verzeichnis, Encoding zeichensatz)
        {
            this.verzeichnis = verzeichnis;
            this.zeichensatz = zeichensatz;
            watcher = new FileSystemWatcher(verzeichnis);
            watcher.Created += (_, e) => DateiLesen(e.FullPath);
            watcher.Changed += (_, e) => DateiLesen(e.FullPath);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Reads the files that came before the program started (the practice system writes the
        /// file, then starts the program with /gdt).
        /// </summary>
        public void VorhandeneDateienLesen()
        {
            foreach (var datei in Directory.GetFiles(verzeichnis))
                DateiLesen(datei);
        }

        private void DateiLesen(string datei)
        {
            GdtKostenträger datensatz;
            // One event at a time, so a file reported twice is read once.
            lock (watcher)
            {
                try
                {
                    // Still being written: the writer's last change reports it again. Gone: an
                    // earlier event took it.
                    using (new FileStream(datei, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    datensatz = GdtKostenträger.Lade(datei, zeichensatz);
                    File.Delete(datei);
                }
                catch (IOException)
                {
                    return;
                }
            }

            DatensatzEingegangen?.Invoke(this, datensatz);
        }

        public void Dispose()
        {
            watcher.Dispose();
        }
    }
}
