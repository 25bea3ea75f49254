/*
 * Drives the updater window. It reads a query string from the local SQLite database, takes a lock
 * file shared by clients, downloads an XML update list, and filters it by install history, program
 * file version and valid-from date. Start must run first and schedules StartUpdateSearch. After
 * the search, the code waits for InstallCommand or, in silent mode, goes straight on to
 * InstallExecuteAsync. Downloader events move each UpdateItem through its states and collect
 * finished items in finishedDownloads. AllDownloadsFinished then hands that list to the script
 * worker, whose completion saves the history and shuts the application down. The IsInstalling,
 * IsDownloading and IsBusy flags gate the three commands.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml.Linq;
using VELMEDOR.Core.ViewModel;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Timer = System.Timers.Timer;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;
using Updater.Webupdate;

namespace Updater.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Created anew by each InstallExecuteAsync call and null before that, which is why
        /// CancelExecute and Disposing use the null-conditional operator.
        /// </summary>
        private CancellationTokenSource cts;
        public const string UpdaterChannel = "v1";
        public const string ViewName = "MainWindow";
        /// <summary>
        /// Set in Start from the command line. When true, the window stays hidden unless a problem
        /// has to be shown, and any updates found install without a click.
        /// </summary>
        private bool silentMode;
        /// <summary>
        /// Query string appended to the update-list URL. It is empty when no active row exists.
        /// </summary>
        private string praxisInfo;
        private readonly Downloader<UpdateItem> downloader;
        private readonly BackgroundWorker scriptWorker;
        private readonly string exeVersion;
        private readonly UpdateLock updateLock;
        /// <summary>
        /// Filled by DownloaderOnDownloadComplete in completion order. Only these items are
        /// installed and then judged in ScriptWorkerOnRunWorkerCompleted.
        /// </summary>
        private readonly List<UpdateItem> finishedDownloads;

        private bool isInstalling;
        private bool isDownloading;
        private bool isBusy;
        private bool updatesAvailable;
        private string status;
        private bool installationIstAktuell;
        private string cancelCommandText = "Abbrechen";

        public MainViewModel()
        {
            // Installing is the only state that disables CancelCommand, so cancel stays available
            // during the search and downloads. The other two commands need all three flags to be
            // false.
            CancelCommand = new RelayCommand(CancelExecute, _ => !IsInstalling);
            InstallCommand = new RelayCommand(InstallExecute, _ => !IsInstalling && !IsBusy && !IsDownloading);
            InstallFilePackageCommand = new RelayCommand(InstallFilePackageExecute, _ => !IsInstalling && !IsBusy && !IsDownloading);
            AvailableUpdates = new System.Collections.ObjectModel.ObservableCollection<UpdateItem>();

            // The downloader receives the dispatcher of the thread that runs this constructor.
            downloader = new Downloader<UpdateItem>(System.Windows.Threading.Dispatcher.CurrentDispatcher);
            downloader.DownloadProgressChanged += DownloaderOnDownloadProgressChanged;
            downloader.DownloadComplete += DownloaderOnDownloadComplete;
            downloader.DownloadFailed += DownloaderOnDownloadFailed;
            downloader.AllDownloadsFinished += DownloaderOnAllDownloadsFinished;

            scriptWorker = new BackgroundWorker();
            // BackgroundWorker.ReportProgress throws unless this is true, and DoWork uses it to
            // report script errors.
            scriptWorker.WorkerReportsProgress = true;
            scriptWorker.DoWork += SetupScriptWorkerOnDoWork;
            scriptWorker.ProgressChanged += ScriptWorkerOnProgressChanged;
            scriptWorker.RunWorkerCompleted += ScriptWorkerOnRunWorkerCompleted;

            finishedDownloads = new List<UpdateItem>();
            // The lock file sits in the installation's base directory, so every client sharing
            // that directory competes for the same file.
            updateLock = new UpdateLock(Path.Combine(App.BaseDir, ".updatelock"));

            string updatelog = Path.Combine(App.KonfigDir, "updatehistory.xml");
            UpdateHistory = new UpdateHistory(updatelog);

            string solbetixExePath = Path.Combine(App.BaseDir, "bin", "solbetix.exe");
            // A missing program file aborts construction with FileNotFoundException.
            if (!File.Exists(solbetixExePath))
                throw new FileNotFoundException("Programmdatei nicht gefunden", solbetixExePath);

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(solbetixExePath);
            // This file version is passed to IsVersionMatch for each update in ProcessUpdateInfo.
            exeVersion = versionInfo.FileVersion;
        }

        /// <summary>
        /// Saves the history once for the whole batch and judges the outcome only from
        /// finishedDownloads. Every branch ends in Shutdown.
        /// </summary>
        private void ScriptWorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            IsInstalling = false;

            UpdateHistory.Save();

            // With no finished downloads, All returns true here, so that case takes the failure
            // branch.
            if (finishedDownloads.All(update => !update.IsInstalled))
            {
                // Installiert wurde nichts
                if (silentMode)
                    View.Show();
                MessageBox("Das Installieren von Updates ist fehlgeschlagen!", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
            else if (finishedDownloads.All(update => update.IsInstalled))
            {
                // Alle Updates installiert
                if (!silentMode)
                {
                    AvailableUpdates.Clear();
                    UpdatesAvailable = false;

                    // Example: one finished download gives "Update wurde", and two or more give
                    // "Updates wurden".
                    string text = finishedDownloads.Count < 2 ? "Update wurde" : "Updates wurden";
                    MessageBox(text + " erfolgreich installiert!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                Application.Current.Shutdown();
            }
            else
            {
                // Nur teilweise installiert
                if (silentMode)
                    View.Show();
                MessageBox("Es konnten nicht alle Updates installiert werden!", "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Runs when the downloader has no work left. IsInstalling disables every command before
        /// DoWork starts. RunWorkerAsync throws if the worker is still busy.
        /// </summary>
        private void DownloaderOnAllDownloadsFinished(object sender, EventArgs e)
        {
            IsDownloading = false;
            IsInstalling = true;
            Status = "Installiere Update...";
            scriptWorker.RunWorkerAsync();
        }

        private void ScriptWorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // A negative percentage means UserState is the exception message from DoWork. Any
            // other value requires UserState to be an UpdateItem.
            if (e.ProgressPercentage < 0)
            {
                // Fehler aufgetreten
                string errorMessage = (string) e.UserState;
                MessageBox("Fehler beim Verarbeiten des Setup-Skripts: " + errorMessage, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                var update = (UpdateItem) e.UserState;
                update.IsInstalling = false;
                update.IsInstalled = true;
            }
        }

        /// <summary>
        /// Runs on the worker thread and installs each downloaded package into App.BaseDir in list
        /// order. An exception from one package is reported and the loop continues, so later
        /// packages still install. Cleanup runs even when Execute throws, but the history entry is
        /// written only after Execute succeeds.
        /// </summary>
        private void SetupScriptWorkerOnDoWork(object sender, DoWorkEventArgs e)
        {
            foreach (UpdateItem update in finishedDownloads)
            {
                update.IsDownloading = false;
                update.IsInstalling = true;

                try
                {
                    var package = new SetupPackage(update.LocalFile);
                    try
                    {
                        package.Execute(App.BaseDir);
                        update.IsInstalled = true;
                    }
                    finally
                    {
                        package.Cleanup();
                    }

                    UpdateHistory.AddInstalledUpdate(update.Update.Id, update.Update.Beschreibung);
                }
                catch (Exception ex)
                {
                    scriptWorker.ReportProgress(-1, ex.Message);
                }

                // After a failure IsInstalled stays false. Because Status only changes when a flag
                // turns true, the item keeps Status 3.
                update.IsInstalling = false;
            }
        }

        private void DownloaderOnDownloadFailed(UpdateItem state, string errormessage)
        {
            // Only shows the error. This handler does not add the item to finishedDownloads, so it
            // is not installed.
            MessageBox($"Fehler beim Herunterladen von {state.Update.Beschreibung}: {errormessage}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void DownloaderOnDownloadComplete(UpdateItem update)
        {
            // Sets Status 2, then queues the item for the script worker.
            update.IsDownloadComplete = true;
            finishedDownloads.Add(update);
        }

        private void DownloaderOnDownloadProgressChanged(UpdateItem update, int percent)
        {
            // Repeated for every progress event, but the setter returns early after the first, so
            // Status switches to 1 only once.
            update.IsDownloading = true;
            update.DownloadProgress = percent;
        }

        protected override void Disposing()
        {
            // Releases the lock file and the token source, then deletes each package file that
            // still exists. Items never downloaded have a null LocalFile and are skipped.
            updateLock?.Dispose();
            cts?.Dispose();
            if (AvailableUpdates == null)
                return;
            foreach (UpdateItem update in AvailableUpdates)
            {
                if (!string.IsNullOrEmpty(update.LocalFile) && File.Exists(update.LocalFile))
                    File.Delete(update.LocalFile);
            }
        }

        /// <summary>
        /// Runs a user-chosen .pkg file directly on the calling thread into App.BaseDir. This path
        /// is independent of AvailableUpdates and writes nothing to UpdateHistory.
        /// </summary>
        private void InstallFilePackageExecute(object obj)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Update Package|*.pkg";
            // ShowDialog returns bool?, and only an explicit true proceeds. Cancelling returns
            // false and does nothing.
            if (openFileDialog.ShowDialog(View as Window) == true)
            {
                try
                {
                    var package = new SetupPackage(openFileDialog.FileName);
                    package.Execute(App.BaseDir);

                    MessageBox($"{openFileDialog.FileName} wurde installiert!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox(ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void InstallExecute(object obj)
        {
            // Falls das Control gerade noch beschäftigt ist, muss die Verarbeitung
            // etwas verzögert werden. Status "IsBusy" kann nämlich zu diesem Zeitpunkt
            // noch nicht abgefragt werden
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(50);
            // The timer fires once, because the first tick stops it before awaiting.
            timer.Tick += async (s, e) =>
            {
                timer.Stop();
                await InstallExecuteAsync(null);
            };
            timer.Start();
        }

        /// <summary>
        /// Package files are numbered by position. Example: three updates give update1.package,
        /// update2.package and update3.package in App.TempDir. Only the first entry of each
        /// DownloadUrls is used, and First throws if that list is empty. With an empty
        /// AvailableUpdates list, IsDownloading stays false.
        /// </summary>
        private async Task InstallExecuteAsync(object obj)
        {
            cts = new CancellationTokenSource();

            int num = 1;
            int count = AvailableUpdates.Count;
            IsDownloading = count > 0;
            Status = count > 1 ? "Updates werden heruntergeladen..." : "Update wird heruntergeladen...";

            foreach (var au in AvailableUpdates)
            {
                au.LocalFile = Path.Combine(App.TempDir, $"update{num}.package");
                num++;
                downloader.AddDownload(new Uri(au.Update.DownloadUrls.First()), au.LocalFile, au);
            }

            // After this, the flow continues through the downloader events that were subscribed in
            // the constructor.
            await downloader.Start(cts.Token);
        }

        private void CancelExecute(object obj)
        {
            // While IsBusy (the update search) is true, this only cancels the token and the app
            // stays open. Otherwise the app shuts down. During the search, cts is still null
            // unless an install ran earlier.
            cts?.Cancel();
            if (!IsBusy)
                Application.Current.Shutdown();
        }

        private async Task StartUpdateSearch()
        {
            // TryLock fails when the file is held open elsewhere or cannot be created. IsLocked
            // then separates a recent lock (created less than an hour ago) from an older one.
            if (updateLock.TryLock() == false)
            {
                // Prüfen, ob Lock-File veraltet ist
                if (updateLock.IsLocked())
                {
                    Status = "Update läuft bereits";
                    if (!silentMode)
                    {
                        // BeginInvoke queues the message on the UI dispatcher. Awaiting it waits
                        // for the delegate to finish before Shutdown runs.
                        await Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox("Auf einem anderen Computer läuft bereits ein Update!", "Fehler",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        });
                    }

                    Application.Current.Shutdown();
                    return;
                }

                // War erforderlich, weil sonst das Dispatcher-Objekt null ist
                if (silentMode)
                    View.Show();

                Status = "Fehler";

                await Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    MessageBox("Installationssperre konnte nicht eingerichtet werden.", "Fehler",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                });

                Application.Current.Shutdown();
                return;
            }

            Status = "Suche nach Updates, bitte warten ...";
            // Example: with praxisInfo "bsnr=…&plz=…" the request becomes
            // DownloadInfoUrl?bsnr=…&plz=…. With no active row, the URL ends in a bare "?".
            var uri = new Uri(Properties.Settings.Default.DownloadInfoUrl + "?" + praxisInfo);
            // IsBusy disables the install commands and keeps CancelExecute from closing the app
            // during the search.
            IsBusy = true;
            // GetTempFileName creates an empty file that the download fills. The finally block
            // removes it.
            string tempFile = Path.GetTempFileName();

            try
            {
                await Downloader<UpdateItem>.DownloadAsync(uri, tempFile);

                // XML-Datei einlesen und auswerten
                string xml = File.ReadAllText(tempFile);
                ProcessUpdateInfo(xml);

                // Outside silent mode the method ends here, and the user starts installation
                // through InstallCommand.
                if (silentMode)
                {
                    if (UpdatesAvailable)
                    {
                        await InstallExecuteAsync(null);
                    }
                    else
                    {
                        await Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while downloading, parsing or filtering ends the app. The message is
                // shown only outside silent mode.
                Status = "Fehler";
                if (!silentMode)
                {
                    await Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox("Es ist ein Fehler aufgetreten: " + ex.Message,
                            "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }

                await Application.Current.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
            }
            finally
            {
                // This also runs after the silent-mode install call returns, so IsBusy stays true
                // until InstallExecuteAsync has finished.
                IsBusy = false;
                try
                {
                    File.Delete(tempFile);
                }
                catch
                {
                    // Wenn wir es nicht löschen können ist es nicht schlimm, denn es liegt im Temp-Ordner.
                    // Es wird früher oder später eh von Windows gelöscht.
                }
            }
        }

        private void ProcessUpdateInfo(string xml)
        {
            // XDocument.Parse throws on malformed XML, and StartUpdateSearch catches that.
            UpdatePackage updatePackage = UpdatePackage.FromXml(XDocument.Parse(xml));

            DateTime heute = DateTime.Today;

            // Keeps updates whose Id is not in the history, that pass IsVersionMatch for
            // exeVersion, and whose GueltigAb is today or earlier. DateTime.Today has no time
            // part, so an update dated today qualifies and one dated tomorrow waits.
            var updatesSuitableForExeVersion =
                updatePackage.Updates
                    .Where(u => UpdateHistory.Items.All(i => i.Id != u.Id))
                    .Where(x => x.IsVersionMatch(exeVersion))
                    .Where(x => heute >= x.GueltigAb)
                    .ToList();

            // This flag is set before the list is rebuilt, and it also drives the silent-mode
            // decision in StartUpdateSearch.
            UpdatesAvailable = updatesSuitableForExeVersion.Count > 0;

            AvailableUpdates.Clear();
            // Each new UpdateItem starts at Status 0.
            updatesSuitableForExeVersion
                .Select(x => new UpdateItem(x))
                .ToList()
                .ForEach(i => AvailableUpdates.Add(i));

            if (UpdatesAvailable)
            {
                Status = updatesSuitableForExeVersion.Count == 1
                    ? "Es ist ein Update verfügbar."
                    : $"Es sind {updatesSuitableForExeVersion.Count} Updates verfügbar.";
            }
            else
            {
                InstallationIstAktuell = true;
                Status = "Ihre Installation ist bereits auf dem aktuellen Stand.";
                // With nothing to install, the cancel button is relabelled as a close button.
                CancelCommandText = "Schließen";
            }
        }

        /// <summary>
        /// Exceptions from opening or querying the database are not caught here and reach Start's
        /// caller.
        /// </summary>
        private void LoadSystemInfo()
        {
            string databaseFile = Path.Combine(App.BaseDir, "data", "data.sqlite");

            var connectionStringBuilder = new SqliteConnectionStringBuilder();
            connectionStringBuilder.DataSource = databaseFile;

            using (var conn = new SqliteConnection(connectionStringBuilder.ConnectionString))
            {
                conn.Open();

                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "select bsnr, plz from praxis where aktiv=1";
                    using (SqliteDataReader sqlitedatareader = cmd.ExecuteReader())
                    {
                        // Only the first active row is used, and any further rows are ignored.
                        if (sqlitedatareader.Read())
                        {
                            string bsnr = sqlitedatareader.GetString(0);
                            string plz = sqlitedatareader.GetString(1);

                            praxisInfo = $"bsnr={bsnr}&plz={plz}";
                        }
                        else
                            praxisInfo = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Must run after construction. LoadSystemInfo and the silent flag have to be in place
        /// before the timer starts StartUpdateSearch.
        /// </summary>
        public void Start()
        {
            LoadSystemInfo();

            string[] args = Environment.GetCommandLineArgs();
            // Contains compares whole arguments, so only an argument exactly equal to "silent"
            // counts. args[0] is the program path.
            silentMode = args.Contains("silent");

            if (!silentMode)
                View.Show();

            // Falls das Control gerade noch beschäftigt ist, muss die Verarbeitung
            // etwas verzögert werden. Status "IsBusy" kann nämlich zu diesem Zeitpunkt
            // noch nicht abgefragt werden
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(50);
            // Same one-shot pattern as in InstallExecute.
            timer.Tick += async (s, e) =>
            {
                timer.Stop();
                await StartUpdateSearch();
            };
            timer.Start();
        }

        /// <summary>
        /// Refreshes all three commands, because each one's CanExecute reads IsInstalling.
        /// </summary>
        public bool IsInstalling
        {
            get { return isInstalling; }
            set
            {
                if (isInstalling == value)
                    return;
                isInstalling = value;
                OnPropertyChanged();
                InstallCommand.RaiseCanExecuteChanged();
                InstallFilePackageCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// CancelCommand ignores this flag, so only the two install commands are refreshed.
        /// </summary>
        public bool IsDownloading
        {
            get { return isDownloading; }
            set
            {
                if (isDownloading == value)
                    return;
                isDownloading = value;
                OnPropertyChanged();
                InstallCommand.RaiseCanExecuteChanged();
                InstallFilePackageCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// IsBusy is true only during the update search, and like IsDownloading it affects only the
        /// two install commands.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy == value)
                    return;
                isBusy = value;
                OnPropertyChanged();
                InstallCommand.RaiseCanExecuteChanged();
                InstallFilePackageCommand.RaiseCanExecuteChanged();
            }
        }

        public bool UpdatesAvailable
        {
            get { return updatesAvailable; }
            set
            {
                if (updatesAvailable == value)
                    return;
                updatesAvailable = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Rebuilt by ProcessUpdateInfo and read by InstallExecuteAsync and Disposing.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<UpdateItem> AvailableUpdates { get; }

        public string Status
        {
            get { return status; }
            set
            {
                if (status == value)
                    return;
                status = value;
                OnPropertyChanged();
            }
        }

        public bool InstallationIstAktuell
        {
            get { return installationIstAktuell; }
            set
            {
                if (installationIstAktuell == value)
                    return;
                installationIstAktuell = value;
                OnPropertyChanged();
            }
        }

        public string CancelCommandText
        {
            get { return cancelCommandText; }
            set
            {
                if (cancelCommandText == value)
                    return;
                cancelCommandText = value;
                OnPropertyChanged();
            }
        }

        public UpdateHistory UpdateHistory { get; }

        public RelayCommand InstallCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand InstallFilePackageCommand { get; }
    }
}
