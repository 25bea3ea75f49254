/*
 * Queues HTTP downloads, each tagged with a caller-chosen state object, and fetches them one after
 * another, streaming each response body into its local file. Start works on a snapshot of the
 * queue and raises progress, completion or failure events for each entry on the dispatcher given
 * to the constructor. It ends with AllDownloadsFinished unless cancellation stopped the run. The
 * static DownloadAsync overload fetches a single file without any events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Updater.Webupdate
{
    /// <summary>
    /// Lädt Dateien per HTTP herunter. Die Ereignisse werden auf dem übergebenen Dispatcher ausgelöst;
    /// "state" ist das Objekt, das beim Hinzufügen des Downloads angegeben wurde.
    /// </summary>
    public class Downloader<T>
    {
        /// <summary>
        /// Static fields are kept per constructed generic type, so each Downloader&lt;T&gt; with a
        /// different T has its own HttpClient, shared by all its instances and the static overload.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly Dispatcher dispatcher;
        /// <summary>
        /// Start empties this list, so a second Start with no new AddDownload calls only raises
        /// AllDownloadsFinished.
        /// </summary>
        private readonly List<(Uri Url, string LocalFile, T State)> downloads = new();

        public event Action<T, int> DownloadProgressChanged;
        public event Action<T> DownloadComplete;
        public event Action<T, string> DownloadFailed;
        public event EventHandler AllDownloadsFinished;

        public Downloader(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public void AddDownload(Uri url, string localFile, T state)
        {
            downloads.Add((url, localFile, state));
        }

        /// <summary>
        /// Lädt alle hinzugefügten Dateien nacheinander. AllDownloadsFinished folgt auch dann, wenn einzelne
        /// Downloads fehlgeschlagen sind; nach einem Abbruch über das Token nicht mehr.
        /// </summary>
        public async Task Start(CancellationToken cancellationToken)
        {
            // Copying before clearing lets handlers call AddDownload during a run; those entries
            // wait for the next Start.
            var list = downloads.ToArray();
            downloads.Clear();

            foreach (var download in list)
            {
                try
                {
                    await DownloadAsync(download.Url, download.LocalFile,
                        percent => Raise(() => DownloadProgressChanged?.Invoke(download.State, percent)), cancellationToken);
                    Raise(() => DownloadComplete?.Invoke(download.State));
                }
                catch (Exception ex)
                {
                    // A cancelled run ends silently: no DownloadFailed for this entry, no
                    // AllDownloadsFinished, and the remaining entries are gone because the queue
                    // was already cleared.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    Raise(() => DownloadFailed?.Invoke(download.State, ex.Message));
                }
            }

            Raise(() => AllDownloadsFinished?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Lädt url nach localFile; wirft bei einem Fehler (auch bei einem HTTP-Fehlerstatus).
        /// </summary>
        public static Task DownloadAsync(Uri url, string localFile)
        {
            return DownloadAsync(url, localFile, null, CancellationToken.None);
        }

        private static async Task DownloadAsync(Uri url, string localFile, Action<int> progress, CancellationToken cancellationToken)
        {
            using HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;

            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using FileStream target = File.Create(localFile);
            var buffer = new byte[81920];
            long received = 0;
            // Starting at -1 makes the first chunk always report, even at 0 percent.
            int lastPercent = -1;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                // Ohne Content-Length ist kein Prozentwert bekannt.
                int percent = length > 0 ? (int)(received * 100 / length.Value) : 0;
                // Example: with Content-Length 200000 and full 81920-byte reads, the reports are
                // 40, then 81; a repeated value is skipped, and without a length everything stays
                // 0 and is reported once.
                if (progress != null && percent != lastPercent)
                {
                    lastPercent = percent;
                    progress(percent);
                }
            }
        }

        private void Raise(Action action)
        {
            // Invoke is synchronous, so the download loop waits until the handler has run on the
            // dispatcher's thread.
            dispatcher.Invoke(action);
        }
    }
}
