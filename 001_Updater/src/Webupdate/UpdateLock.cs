using System;
using System.IO;
using System.Text;

namespace Updater.Webupdate
{
    /// <summary>
    /// Verhindert, dass auf mehreren Clients ein Update gleichzeitig durchgeführt wird.
    /// Solange die Klasse nicht disposed ist, hält sie eine Sperre aufrecht.
    /// Die Sperre gilt nicht ewig, sondern ist nach einer Stunde automatisch abgelaufen.
    /// </summary>
    public class UpdateLock : IDisposable
    {
        public const string DefaultFileName = ".updatelock";

        private readonly string lockFile;
        private FileStream lockStream;

        public UpdateLock(string lockFile)
        {
            this.lockFile = lockFile;
        }

        /// <summary>
        /// Only the creation time counts, in local time. Example: a file created at 10:00 counts as
        /// locked until 11:00.
        /// </summary>
        public bool IsLocked()
        {
            if (!File.Exists(lockFile))
                return false;

            // Attribut "LastWriteTime" wird bei Kopiervorgängen nicht geändert
            // daher prüfen wir CreationTime
            // nach einer Stunde ist der Update-Lock verfallen
            return (File.GetCreationTime(lockFile) > DateTime.Now.AddHours(-1));
        }

        /// <summary>
        /// Creates or truncates the lock file with an exclusive handle held until Unlock or
        /// Dispose, and writes the machine name into it. Calling it twice without Unlock throws.
        /// </summary>
        public bool TryLock()
        {
            if (lockStream != null)
                throw new Exception("Lock ist bereits vorhanden");

            try
            {
                lockStream = File.Open(lockFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                lockStream.Write(Encoding.ASCII.GetBytes(Environment.MachineName));
                // Flush(true) also flushes operating system buffers to disk.
                lockStream.Flush(true);
                return true;
            }
            catch (Exception)
            {
                // Geöffnet, aber nicht geschrieben: Handle schließen und Datei löschen, damit die
                // Sperre nicht hängen bleibt
                try
                {
                    Unlock();
                }
                catch (Exception)
                {
                    lockStream = null;
                }
                return false;
            }
        }

        public void Unlock()
        {
            if (lockStream == null)
                return;

            // The handle is closed before the delete. A file that cannot be deleted stays behind
            // and counts as locked for one hour from its creation.
            lockStream.Close();
            try
            {
                File.Delete(lockFile);
            }
            catch (Exception)
            {
                // Wir müssen die Lock-Datei hier nicht löschen
                // Ein anderer Client kann sie einfach überschreiben
            }
            lockStream.Dispose();
            lockStream = null;
        }

        public void Dispose()
        {
            Unlock();
        }
    }
}
