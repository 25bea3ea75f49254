/*
 * Copies a set of files into one target directory on a background worker and reports the bytes
 * copied so far for a progress display. The constructor adds up the sizes of all source files into
 * the total before anything is copied. Start wires the worker events and runs WorkerOnDoWork,
 * which streams each file in 64 KiB chunks and passes the running byte count to BytesCurrent about
 * every 50 ms. When the worker ends, IsBusy is cleared and the dialog result is set from whether
 * an error message was recorded, so View must be assigned before Start.
 */
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace solbetix.ViewModel
{
    public class FileCopyViewModel : ViewModelBase
    {
        public const string ViewName = "FileCopyWindow";

        private readonly IEnumerable<string> files;
        private readonly string targetDir;
        private BackgroundWorker worker;
        private bool isBusy;
        private long bytesTotal;
        private long bytesCurrent;

        public FileCopyViewModel(IEnumerable<string> files, string targetDir)
        {
            this.files = files;
            this.targetDir = targetDir;
            // Sizes are read here, so every source file must exist when the object is built; a
            // missing file makes FileInfo.Length throw out of the constructor instead of setting
            // ErrorMessage. The sequence is enumerated again in the worker and should yield the
            // same files both times.
            foreach (string file in files) { bytesTotal += new FileInfo(file).Length; }
        }

        public void Start()
        {
            // Clearing the old error lets Start run again, because completion treats a null
            // ErrorMessage as success.
            ErrorMessage = null;
            worker = new BackgroundWorker();
            worker.DoWork += WorkerOnDoWork;
            // Must be true before ReportProgress is called, or BackgroundWorker throws
            // InvalidOperationException.
            worker.WorkerReportsProgress = true;
            worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
            worker.ProgressChanged += WorkerOnProgressChanged;
            IsBusy = true;
            worker.RunWorkerAsync();
        }

        private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState carries the cumulative byte count, boxed as a long by the worker; the
            // percentage argument is always 0 and is not read.
            BytesCurrent = (long)e.UserState;
        }

        private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsBusy = false;
            // Any exception caught in the worker leaves a message behind, so the dialog closes
            // with false after a failure and with true otherwise.
            View.DialogResult = ErrorMessage == null;
        }

        private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
        {
            // A failure in any file stops all remaining copies; files already copied stay in the
            // target and only the exception's message is kept.
            try
            {
                long bytesCopied = 0;
                byte[] copyBuffer = new byte[64 * 1024];
                // Environment.TickCount counts milliseconds, so progress is posted at most about
                // 20 times a second however small the chunks are.
                int nextProgressTime = Environment.TickCount + 50;
                foreach (string file in files)
                {
                    string targetFilename = Path.Combine(targetDir, Path.GetFileName(file));
                    // Resetting the attributes to Normal clears a read-only flag, because opening
                    // a read-only target with FileMode.Create would fail.
                    if (File.Exists(targetFilename)) { File.SetAttributes(targetFilename, FileAttributes.Normal); }
                    // FileShare.ReadWrite lets a source be copied while another process still has
                    // it open for writing.
                    using (FileStream inputFile = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (FileStream outputFile = File.Open(targetFilename, FileMode.Create, FileAccess.Write))
                    {
                        for (; ; )
                        {
                            int bytes = inputFile.Read(copyBuffer, 0, 64 * 1024);
                            if (bytes == 0) { break; }
                            outputFile.Write(copyBuffer, 0, bytes);
                            // The total runs across all files, so progress keeps rising from one
                            // file to the next; after a 100 KiB file and 30 KiB of the next,
                            // 133120 bytes are reported.
                            bytesCopied += bytes;
                            if (Environment.TickCount > nextProgressTime)
                            {
                                worker?.ReportProgress(0, bytesCopied);
                                nextProgressTime = Environment.TickCount + 50;
                            }
                        }
                        inputFile.Close();
                        outputFile.Close();
                        // The source's modification time is applied only after both streams are
                        // closed, so the final flush of the output cannot overwrite it.
                        File.SetLastWriteTime(targetFilename, File.GetLastWriteTime(file));
                    }
                }
            }
            catch (Exception ex) { ErrorMessage = ex.Message; }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy == value) { return; }
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        public long BytesTotal
        {
            get { return bytesTotal; }
            set
            {
                if (bytesTotal == value) { return; }
                bytesTotal = value;
                OnPropertyChanged(nameof(BytesTotal));
            }
        }

        public long BytesCurrent
        {
            get { return bytesCurrent; }
            set
            {
                if (bytesCurrent == value) { return; }
                bytesCurrent = value;
                OnPropertyChanged(nameof(BytesCurrent));
            }
        }

        /// <summary>
        /// Set on the worker thread and read on completion; null means the last run ended without
        /// an exception.
        /// </summary>
        public string ErrorMessage { get; private set; }
    }
}
