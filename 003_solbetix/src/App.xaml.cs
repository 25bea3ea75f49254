/*
 * Starts the WPF application in one of two roles, chosen from where the executable lies and from
 * its command line. The launcher role checks for an update lock and then runs a launcher dialog,
 * which starts the main program. The main role needs a base= argument naming the installation
 * directory. It then runs in a fixed order: per-user folders, exception handlers, folders under
 * the base directory, the database, view and service registration, the license check, the main
 * view model and a heartbeat file. Paths and license results are kept in static properties that
 * other code reads, and the mutex and heartbeat are released on exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using solbetix.Model;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Shell;
using solbetix.Util;
using solbetix.ViewModel;
using solbetix.Cardreader.CtApi;
using solbetix.View;
using VELMEDOR.Core;
using Microsoft.Win32;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix
{
    /// <summary>
    /// Interaktionslogik für App.xaml
    /// </summary>
    public partial class App
    {
        public const string WebSiteUrl = "https://solbetix.example";
        public const string KassenlisteKHDownloadUrl = "https://solbetix.example/download/kassenlisteKH";
        public const string KassenlisteIMDownloadUrl = "https://solbetix.example/download/kassenlisteIM";
        private const string DatabaseFile = "data.sqlite";
        private const string LocalAppDataFolderName = "SOLBETIX";
        /// <summary>
        /// Key path relative to a registry hive, for APIs that open the hive separately.
        /// </summary>
        public const string RegPath = "SOFTWARE\\SOLBETIX";
        /// <summary>
        /// The same key written as a full name with the hive prefix, for APIs that take the whole
        /// key as one string.
        /// </summary>
        public const string HKCURegPath = "HKEY_CURRENT_USER\\SOFTWARE\\SOLBETIX";
        /// <summary>
        /// Passed to SetCurrentProcessExplicitAppUserModelID at startup so Windows groups this
        /// process's windows under this id.
        /// </summary>
        public const string SolbetixAppUserModelId = "HNX482BD-D299-4113-B70F-BD15035717FA";
        public const string UpdaterAppUserModelId = "HNXCD06D-42C6-49E4-BA04-45026E8F3EBA";
        public const string AppName = "SOLBETIX";
        public const string Version = "1.9.6";

        /// <summary>
        /// Installation directory shared by all workstations. The launcher sets it to the parent of
        /// its own folder; the main program takes it from the base= argument.
        /// </summary>
        public static string BaseDir { get; set; }

        /// <summary>
        /// Created only in the main program path and disposed in App_OnExit.
        /// </summary>
        private Heartbeat heartbeat;
        private MainViewModel mainVm;
        /// <summary>
        /// Held for the whole main program run so that a second start can detect it; released in
        /// App_OnExit.
        /// </summary>
        private GlobalMutex globalMutex;

        /// <summary>
        /// Windows expects the explicit AppUserModelID to be set before any window is shown, which
        /// is why OnStartup calls this first.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string appId);

        private void LogUnhandledException(Exception exception, String source)
        {
            // Fallback text if the assembly name cannot be read; the finally block shows a message
            // with either text.
            var message = $"Unhandled exception ({source})";

            try
            {
                // The catch below swallows failures here so the original exception is still
                // reported.
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                message = $"Unhandled exception in {assemblyName.Name} v{assemblyName.Version}";
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Reported through the program's message service on the UI thread, like the
                // command errors below; the launcher registers none and gets the default one.
                Dispatcher.Invoke(() => (ServiceLocator.Get<IMessageBoxService>() ?? new VELMEDOR.Core.ViewModel.ViewModelHelpers.DefaultMessageBoxService()).Show(null, message + " (" + source + "):" + Environment.NewLine + exception?.Message + Environment.NewLine + exception?.StackTrace, "Unbehandelter Fehler", VELMEDOR.Core.ViewModel.MessageBoxButton.OK, VELMEDOR.Core.ViewModel.MessageBoxImage.Error));
            }
        }

        /// <summary>
        /// Stellt eine zentrale Ausnahmeroutine zur Verfügung, die auf alle unbehandelten Ausnahmen angewendet wird.
        /// </summary>
        private void SetupExceptionHandling()
        {
            // ExceptionObject is typed as object, so the cast assumes an Exception was thrown.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                LogUnhandledException(e.Exception, "TaskScheduler.UnobservedTaskException");
                // Marks the task exception as observed so the runtime treats it as handled once it
                // has been shown.
                e.SetObserved();
            };

            // Exceptions thrown inside command handlers arrive through this event, not through the
            // AppDomain handler.
            RelayCommand.CommandException += (sender, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    // Unlike LogUnhandledException, this shows the message directly on the raising
                    // thread, with no assembly name header.
                    ServiceLocator.Get<IMessageBoxService>().Show(null, ex.Message + Environment.NewLine + ex.StackTrace, "Unbehandelter Fehler", VELMEDOR.Core.ViewModel.MessageBoxButton.OK, VELMEDOR.Core.ViewModel.MessageBoxImage.Error);
                }
            };
        }

        /// <summary>
        /// Prüft, ob das Programm als Launcher gestartet wurde.
        /// </summary>
        private static bool IsLauncher()
        {
            var execPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).ToLowerInvariant();
            var localAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).ToLowerInvariant();

            // Wenn das Programm im lokalen App-Data Verzeichnis liegt, dann ist es nicht der
            // Launcher
            if (execPath.StartsWith(localAppDataDir))
                return false;

            // Wurde das Programm immer noch nicht identifiziert, dann ist es der Launcher,
            // wenn es ohne Kommandozeilen-Parameter gestartet wurde.
            return !Environment.GetCommandLineArgs().Any(a => a.StartsWith("base="));
        }
        /// <summary>
        /// Stricter than IsLauncher: "base=" must be the first real argument, because args[0] is
        /// the executable path. For example, "app.exe /gdt base=X" is not a launcher start, yet it
        /// fails this check.
        /// </summary>
        private static bool IsLocalExe()
        {
            var args = Environment.GetCommandLineArgs();
            return args.Length >= 2 && args[1].StartsWith("base=");
        }

        private void StartLauncher()
        {
            // Disposed when the method returns, after the main executable has been started or the
            // dialog was cancelled.
            using var vm = new LauncherViewModel();
            if (vm.AppAlreadyRunning)
            {
                // An argument containing "/gdt", compared without case, suppresses the notice, so
                // such starts end silently.
                if (!Environment.GetCommandLineArgs().Any(a => a.ToLower().Contains("/gdt")))
                    MessageBox.Show("SOLBETIX wurde bereits gestartet!", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown();
                return;
            }

            vm.View = new LauncherWindow();
            // Anything but an explicit true result (cancel or close) ends without starting the
            // main program; OnStartup then shuts down.
            if (vm.View.ShowDialog() != true)
                return;

            if (vm.NeueReleaseNotesVerfügbar)
            {
                // Release notes are read from the per-user folder, so SetupLocalFolders must have
                // run before this point.
                using var vmUpdate = new UpdateInstalliertViewModel(Path.Combine(LocalAppDir, "bin", "release.txt"));
                vmUpdate.View = new UpdateInstalliertWindow();
                vmUpdate.View.ShowDialog();
            }

            // The last step of the launcher; OnStartup calls Shutdown once this returns.
            vm.StartMainExe();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Set after base.OnStartup and before any window, so German resources and formats
            // apply to all dialogs created on this thread.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                HostName = Environment.MachineName;
                // Called before anything can show a window, as the AppUserModelID must be in place
                // first.
                SetCurrentProcessExplicitAppUserModelID(SolbetixAppUserModelId);

                // Runs in both roles because CheckForSetupLock and StartLauncher use LocalTempDir
                // and LocalAppDir.
                SetupLocalFolders();
                SetupExceptionHandling();
                // Makes legacy code pages such as 1252 available to Encoding.GetEncoding on .NET
                // Core, which CheckForSetupLock needs.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

                ServiceLocator.RegisterService<IDispatcherTimer>(() => new WpfDispatcherTimer());

                if (IsLauncher())
                {
                    // Berechnung des Basis-Verzeichnisses (mit dem Programmverzeichnis als kompatiblen Default-Wert)
                    BaseDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

                    // With a setup lock present, the batch file takes over the decision whether to
                    // start, and this process exits at once.
                    if (CheckForSetupLock())
                    {
                        Current.Shutdown();
                        return;
                    }

                    // Der Launcher übernimmt die Aufgaben des Programm-Abgleichs.
                    StartLauncher();
                    Shutdown();
                }
                else
                {
                    // Main role without a leading base= argument; the exception lands in the catch
                    // below, which shows it and shuts down.
                    if (!IsLocalExe())
                    {
                        throw new Exception("Das Programm nur über den Installationspfad aufrufen!");
                    }

                    globalMutex = new GlobalMutex();

                    // A second main instance on the machine stops here; the same "/gdt" rule as in
                    // StartLauncher decides whether a notice appears.
                    if(globalMutex.IsAlreadyRunning)
                    {
                        if(!Environment.GetCommandLineArgs().Any(a => a.ToLower().Contains("/gdt")))
                            MessageBox.Show("SOLBETIX wurde bereits gestartet!", "Hinweis", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        Current.Shutdown();
                        return;
                    }

                    // Ab hier wird es erst richtig interessant!
                    InitializeFolders();
                    
                    InitializeDatabase();
                    
                    // Must precede the license check, because CreateView looks windows up by the
                    // names registered here.
                    RegisterViews();
                    // Declared with using inside this block, so it is disposed only after
                    // SetupHeartbeat has run.
                    using var licenseViewModel = new LizenzCheckViewModel(Path.Combine(KonfigDir, "lizenz_features.xml"), Path.Combine(KonfigDir, "lizenz_time.xml"));
                    if (!licenseViewModel.LizenzOk)
                    {
                        // An expired license is not fatal: the flag is set, the notice is shown
                        // and startup continues. Any other license failure ends the program.
                        if (licenseViewModel.Abgelaufen)
                        {
                            LizenzAbgelaufen = true;
                            licenseViewModel.View = ViewService.CreateView(null, nameof(LizenzAbgelaufenWindow));
                            licenseViewModel.View.ShowDialog();
                        }
                        else
                        {
                            licenseViewModel.View = ViewService.CreateView(null, nameof(LizenzKaputtWindow));
                            licenseViewModel.View.ShowDialog();
                            Current.Shutdown();
                            return;
                        }
                    }

                    // Read only after the checks above, so an expired license still supplies its
                    // demo flag and permitted count.
                    IsDemoVersion = licenseViewModel.DemoVersion;
                    MaxAbrechner = licenseViewModel.AnzahlÄrzte;

                    // Kept in a field so the main view model lives as long as the application.
                    mainVm = new MainViewModel();
                    mainVm.Startup();

                    // Last step, so the heartbeat file appears only after a complete startup.
                    SetupHeartbeat();
                }
            }
            catch (Exception ex)
            {
                // Any failure in either role ends here, with message and stack trace shown through
                // the standard WPF message box.
                MessageBox.Show("Fehler beim Starten:" + Environment.NewLine + ex.Message + Environment.NewLine +"---------------" + Environment.NewLine + ex.StackTrace, "SOLBETIX", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Current.Shutdown();
            }
        }

        /// <summary>
        /// Prüft, ob im Programmverzeichnis eine setup.lock liegt, also gerade ein Update durchgeführt wird.
        /// In diesem Fall wird dem Kunden ein Hinweis angezeigt, mit der Möglichkeit, trotzdem zu starten.
        /// </summary>
        private bool CheckForSetupLock()
        {
            // Falls back to an empty string so that Path.Combine yields a relative "setup.lock"
            // instead of throwing.
            var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            var setupLockPath = Path.Combine(exePath, "setup.lock");

            if (File.Exists(setupLockPath))
            {
                
                // choice returns errorlevel 1 for 'E' and 2 for 'T'. 'E' and any other result jump
                // to ENDE and end the script; 'T' falls through to TROTZDEM.
                var sb = $"@echo off\r\n" +
                                $"chcp 1252\r\n" +
                                $"color 4F\r\n" +
                                $"cls\r\n" +
                                $"echo.\r\n" +
                                $"echo ***************************************************\r\n" +
                                $"echo Aktuell wird ein Update von SOLBETIX durchgeführt!\r\n" +
                                $"echo Bitte versuchen Sie es in ein paar Minuten erneut.\r\n" +
                                $"echo ***************************************************\r\n" +
                                $"echo.\r\n" +
                                $"choice /C ET /N /M \"Drücken Sie 'E' zum Beenden oder 'T' um trotzdem zu starten.\"\r\n" +
                                $"IF \"%ERRORLEVEL%\" == \"1\" GOTO ENDE\r\n" +
                                $"IF \"%ERRORLEVEL%\" == \"2\" GOTO TROTZDEM\r\n" +
                                $"GOTO ENDE\r\n" +
                                $":TROTZDEM\r\n";

                // After 'T', the script deletes the lock first so that the restarted executable no
                // longer finds it and starts normally.
                sb += $"del /q \"{setupLockPath}\">NUL\r\n";
                sb += $"start \"\" \"{Path.Combine(exePath, "solbetix.exe")}\"";

                sb += $"\r\n" +
                                $":ENDE";

                // Written to the per-user temp folder and overwritten on every start, in code page
                // 1252 to match "chcp 1252" in the script.
                var cmdPath = Path.Combine(LocalTempDir, "setuprunning.bat");
                File.WriteAllText(cmdPath, sb, Encoding.GetEncoding(1252));
                Process.Start(cmdPath);
                // True tells OnStartup to shut this process down; the batch file may start a new
                // one.
                return true;
            }
            return false;
        }
        
        private void SetupHeartbeat()
        {
            // The machine name becomes a file name, so any character that is invalid in file names
            // is replaced, e.g. "PC:01" gives "PC_01.active".
            char[] invalidChars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(HostName.Length);
            foreach(var c in HostName)
                sb.Append(invalidChars.Contains(c) ? '_' : c);

            // The file lies in the shared temp folder under BaseDir, one per machine, so TempDir
            // must already be set.
            var hostname = Path.Combine(TempDir, sb + ".active");
            heartbeat = new Heartbeat(hostname);

            // Registered so other code can get the heartbeat through ServiceLocator; disposed in
            // App_OnExit.
            ServiceLocator.RegisterService(heartbeat);
        }

        private static void InitializeDatabase()
        {
            // The data folder is created on first use under the shared installation directory.
            var dataDir = Path.Combine(BaseDir, "data");
            // ReSharper disable once AssignNullToNotNullAttribute
            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            // The callback passed here is how the database asks the user to approve an upgrade.
            ServiceLocator.RegisterService(new Database(Path.Combine(dataDir, DatabaseFile), OnDatabaseUpgradeRequired));
        }

        private static void OnDatabaseUpgradeRequired(object sender, EventArgs e)
        {
            // Shows a modal window; if the sender is not a Database, the window receives null.
            new DatabaseUpgradeWindow(sender as Database).ShowDialog();
        }

        /// <summary>
        /// Stellt sicher, dass alle dynamisch angezeigten Fenster/Dialoge leicht instanziiert werden können.
        /// </summary>
        /// <remarks>
        /// Überall im Code können die Dialoge/Fenster durch Verwendung des Namens angezeigt/erzeugt werden.
        /// Nur hier direkt wird der Klassenname verwendet. Dadurch können wir den Code umstellen, ohne ihn
        /// überall ändern zu müssen.
        /// </remarks>
        private static void RegisterViews()
        {
            // Callers must use the key string, not the class name. Some keys differ from their
            // class, e.g. "ChangePasswordWindow" creates NeuesPasswortWindow.
            ViewService.RegisterWindowClass("ManuellenKostenträgerBearbeitenWindow", () => new ManuellenKostenträgerBearbeitenWindow()); 
            ViewService.RegisterWindowClass("HinweisZwischenablageWindow", () => new HinweisZwischenablageWindow());
            ViewService.RegisterWindowClass("UpdateLizenzWindow", () => new UpdateLizenzWindow());
            ViewService.RegisterWindowClass("ScheinBearbeitenWindow", () => new ScheinBearbeitenWindow());
            ViewService.RegisterWindowClass("TextbausteineVerwaltenWindow", () => new TextbausteineVerwaltenWindow());
            ViewService.RegisterWindowClass("TextbausteinBearbeitenWindow", () => new TextbausteinBearbeitenWindow());
            ViewService.RegisterWindowClass("PatientBearbeitenWindow", () => new PatientBearbeitenWindow());
            ViewService.RegisterWindowClass("HilfeWindow", () => new HilfeWindow());
            ViewService.RegisterWindowClass("FileCopyWindow", () => new FileCopyWindow());
            ViewService.RegisterWindowClass("LizenzAbgelaufenWindow", () => new LizenzAbgelaufenWindow());
            ViewService.RegisterWindowClass("LizenzKaputtWindow", () => new LizenzKaputtWindow());
            ViewService.RegisterWindowClass("StatistikWindow", () => new StatistikWindow());
            ViewService.RegisterWindowClass("RuhezeitenImportWindow", () => new RuhezeitenImportWindow());
            ViewService.RegisterWindowClass("RuhezeitenEntfernenWindow", () => new RuhezeitenEntfernenWindow());
            ViewService.RegisterWindowClass("AbrechnungErstellenWindow", () => new AbrechnungErstellenWindow());
            ViewService.RegisterWindowClass("AssignKeyWindow", () => new AssignKeyWindow());
            ViewService.RegisterWindowClass("KeyBindingWindow", () => new KeyBindingWindow());
            ViewService.RegisterWindowClass("EinschreibungDruckenWindow", () => new EinschreibungDruckenWindow());
            ViewService.RegisterWindowClass("EinschreibungBearbeitenWindow", () => new EinschreibungBearbeitenWindow());
            ViewService.RegisterWindowClass("NeueLeistung2Window", () => new NeueLeistung2Window());
            ViewService.RegisterWindowClass("DauerDiagnosenÜbernehmenWindow", () => new DauerdiagnosenÜbernehmenWindow());
            ViewService.RegisterWindowClass("AbrechnungVorbereitenWindow", () => new AbrechnungVorbereitenWindow());
            ViewService.RegisterWindowClass("NeueAbrechnungWindow", () => new NeueAbrechnungWindow());
            ViewService.RegisterWindowClass("AbrechnungTeilweiseAnnullierenWindow", () => new AbrechnungTeilweiseAnnullierenWindow());
            ViewService.RegisterWindowClass("AbrechnungSortierListeWindow", () => new AbrechnungSortierListeWindow());
            ViewService.RegisterWindowClass("SuchenDialog", () => new SuchenDialog());
            ViewService.RegisterWindowClass("AbrechnungInhaltWindow", () => new AbrechnungInhaltWindow());
            ViewService.RegisterWindowClass("AlteAbrechnungenWindow", () => new AlteAbrechnungenWindow());
            ViewService.RegisterWindowClass("VertragsangabenBearbeitenWindow", () => new VertragsangabenBearbeitenWindow());
            ViewService.RegisterWindowClass("DiagnoseBearbeitenWindow", () => new DiagnoseBearbeitenWindow());
            ViewService.RegisterWindowClass("DauerdiagnoseBearbeitenWindow", () => new DauerdiagnoseBearbeitenWindow());
            ViewService.RegisterWindowClass("ArztNotizBearbeitenWindow", () => new ArztNotizBearbeitenWindow());
            ViewService.RegisterWindowClass("KostenträgerBearbeitenWindow", () => new KostenträgerBearbeitenWindow());
            ViewService.RegisterWindowClass("PatientNeuKarteWindow", () => new PatientNeuKarteWindow());
            ViewService.RegisterWindowClass("KarteZuordnenWindow", () => new KarteZuordnenWindow());
            ViewService.RegisterWindowClass("EingeleseneKarteVerarbeitenWindow", () => new EingeleseneKarteVerarbeitenWindow());
            ViewService.RegisterWindowClass("CtApiKonfigWindow", () => new CtApiKonfigWindow());
            ViewService.RegisterWindowClass("BenutzerBearbeitenWindow", () => new BenutzerBearbeitenWindow());
            ViewService.RegisterWindowClass("PraxisAuswahlWindow", () => new PraxisAuswahlWindow());
            ViewService.RegisterWindowClass("PraxisBearbeitenWindow", () => new PraxisBearbeitenWindow());
            ViewService.RegisterWindowClass("ArztBearbeitenWindow", () => new ArztBearbeitenWindow());
            ViewService.RegisterWindowClass("EinstellungenWindow", () => new EinstellungenWindow());
            ViewService.RegisterWindowClass("KonnektorKonfigWindow", () => new KonnektorKonfigWindow());
            ViewService.RegisterWindowClass("KonnektorCardReaderWindow", () => new KonnektorCardReaderWindow());
            ViewService.RegisterWindowClass("PatientNeuManuellWindow", () => new PatientNeuManuellWindow());
            ViewService.RegisterWindowClass("ChangePasswordWindow", () => new NeuesPasswortWindow());
            ViewService.RegisterWindowClass("KasseSuchenWindow", () => new KasseSuchenWindow());
            ViewService.RegisterWindowClass("WaitWindow", () => new WaitWindow());
            ViewService.RegisterWindowClass("LoginWindow", () => new LoginWindow());
            ViewService.RegisterWindowClass("SetupWindow", () => new SetupWindow());
            ViewService.RegisterWindowClass("MainWindow", () => new MainWindow());
            ViewService.RegisterWindowClass("ImportWiederholenWindow", () => new ImportWiederholenWindow());
            ViewService.RegisterWindowClass("RuhezeitBestätigenWindow", () => new RuhezeitBestätigenWindow());
            ViewService.RegisterWindowClass("StatistikDruckenWindow", () => new StatistikDruckenWindow());
            ViewService.RegisterWindowClass("NeueNotizWindow", () => new NeueNotizWindow());
            ViewService.RegisterWindowClass("TodoErstellenWindow", () => new TodoErstellenWindow());
            ViewService.RegisterWindowClass("GdtDiagnosenÜbernehmenWindow", () => new GdtDiagnosenÜbernehmenWindow());
            ViewService.RegisterWindowClass("SuchListeKonfigWindow", () => new SuchListeKonfigWindow());
            ViewService.RegisterWindowClass("SdvaBetrachterWindow", () => new SdvaBetrachterWindow());
            ViewService.RegisterWindowClass("VerschlüsselungsHinweisWindow", () => new VerschlüsselungsHinweisWindow());
            ViewService.RegisterWindowClass("DoppelteScheineKorrigierenWindow", () => new DoppelteScheineKorrigierenWindow());
            ViewService.RegisterWindowClass("OptionalMessageWindow", () => new OptionalMessageWindow());
            ViewService.RegisterWindowClass("PatientZusammenführenWindow", () => new PatientZusammenführenWindow());
            ViewService.RegisterWindowClass("PatientZusammenführenPatAuswahlWindow", () => new PatientZusammenführenPatAuswahlWindow());
            ViewService.RegisterWindowClass("KonnektorErrorWindow", () => new KonnektorErrorWindow());
            ViewService.RegisterWindowClass("IcdÜberleitungWindow", () => new IcdÜberleitungWindow());
            ViewService.RegisterWindowClass("VertragsTypAuswählenWindow", () => new VertragstypAuswählenWindow());

            // Registered only in the main program path, so the launcher has no message box service
            // of its own.
            ServiceLocator.RegisterService<IFileDialogService>(new DefaultFileDialogService());
            ServiceLocator.RegisterService<IMessageBoxService>(new MyMessageBoxService());
            ServiceLocator.RegisterService<IFolderBrowserDialog>(new WpfFolderBrowserDialog());
        }

        private void InitializeFolders()
        {
            var commandLine = Environment.GetCommandLineArgs();
            // The first argument starting with "base=" wins. Substring(5) strips that prefix, so
            // "base=\\srv01\solbetix" gives "\\srv01\solbetix". Relative paths are resolved against
            // the current directory.
            string basePath = commandLine.FirstOrDefault(p => p.StartsWith("base="));

            if (string.IsNullOrEmpty(basePath))
                throw new ArgumentException("Kein Installationsverzeichnis angegeben.");

            // Substring(5) removes "base=", and GetFullPath turns the remainder into an absolute
            // path.
            BaseDir = Path.GetFullPath(basePath.Substring(5));

            if (!Directory.Exists(BaseDir))
            {
                string msg;
                // mapped network drive might catch user's eye
                if (BaseDir.StartsWith(@"\\"))
                {
                    var uri = new Uri(BaseDir);
                    msg = $"Die Installation konnte unter dem angegeben Netzwerkpfad '{BaseDir}' nicht gefunden werden. " +
                                $"Bitte überprüfen Sie, ob der Server {uri.Host} erreichbar ist.";
                }
                else
                {
                    msg = $"Die Installation konnte unter dem angegeben Pfad '{BaseDir}' nicht gefunden werden.";
                }
                
                throw new FileNotFoundException(msg);
            }

            try
            {
                // Creating and deleting a file is a direct test of write access. Any failure,
                // including a failed delete, is reported as missing write rights.
                var testfile = Path.Combine(BaseDir, "write-test");
                File.WriteAllText(testfile, "test");
                File.Delete(testfile);
            }
            catch (Exception)
            {
                throw new IOException("Sie besitzen keine Schreibrechte für das Verzeichnis " + BaseDir);
            }

            KonfigDir = Path.Combine(BaseDir, "konfig");
            if (!Directory.Exists(KonfigDir))
                Directory.CreateDirectory(KonfigDir);

            TempDir = Path.Combine(BaseDir, "temp");
            if (!Directory.Exists(TempDir))
                Directory.CreateDirectory(TempDir);

            // Deletes .patient files whose last write is at least 24 hours ago. At 10:00, a file
            // last written yesterday at 09:59 is removed. A file that cannot be deleted is skipped
            // and tried again on the next start.
            var fileList = Directory.EnumerateFiles(TempDir, "*.patient");
            var lastDay = DateTime.Now.Subtract(TimeSpan.FromDays(1));
            foreach (var file in fileList)
            {
                var fi = new FileInfo(file);
                if (fi.LastWriteTime <= lastDay)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Card reader drivers are loaded from the shared installation, not from the program
            // folder.
            CtApiLegacyDrivers.DllPath = Path.Combine(BaseDir, "ctapi");
        }

        private void SetupLocalFolders()
        {
            // Per-user folders under local app data and the user's temp path, separate from the
            // shared BaseDir folders.
            LocalAppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LocalAppDataFolderName);
            if (!Directory.Exists(LocalAppDir))
            {
                Directory.CreateDirectory(LocalAppDir);
            }

            LocalSettingsDir = Path.Combine(LocalAppDir, "konfig");
            if (!Directory.Exists(LocalSettingsDir))
            {
                Directory.CreateDirectory(LocalSettingsDir);
            }

            LocalTempDir = Path.Combine(Path.GetTempPath(), LocalAppDataFolderName);
            if (!Directory.Exists(LocalTempDir))
            {
                Directory.CreateDirectory(LocalTempDir);
            }
        }

        /// <summary>
        /// Set at the start of OnStartup and used to name the heartbeat file.
        /// </summary>
        public static string HostName { get; set; }

        public static string LocalAppDir { get; set; }
        public static string LocalSettingsDir { get; set; }
        public static string LocalTempDir { get; set; }

        public static string KonfigDir { get; set; }

        public static string TempDir { get; set; }

        /// <summary>
        /// True when startup continued with an expired license; the private setters keep these
        /// values fixed to what OnStartup read from the license check.
        /// </summary>
        public static bool LizenzAbgelaufen { get; private set; }

        public static bool IsDemoVersion { get; private set; }
        /// <summary>
        /// Taken from the license's doctor count.
        /// </summary>
        public static int MaxAbrechner { get; private set; }

        /// <summary>
        /// Both fields are null in the launcher role and after an early exit, so disposal uses
        /// null-conditional calls.
        /// </summary>
        private void App_OnExit(object sender, ExitEventArgs e)
        {
            // Release the heartbeat file
            heartbeat?.Dispose();

            // Release the global mutex
            globalMutex?.Dispose();
        }
    }
}
