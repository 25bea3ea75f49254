using System;
using System.IO;
using System.Windows;
using Updater.View;
using Updater.ViewModel;
using VELMEDOR.Core.View;

namespace Updater
{
    /// <summary>
    /// Interaktionslogik für App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>Installationsverzeichnis: das übergeordnete Verzeichnis des bin-Ordners, in dem updater.exe liegt.</summary>
        public static string BaseDir { get; private set; }
        public static string KonfigDir { get; private set; }
        public static string TempDir { get; private set; }

        private MainViewModel mainVm;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                BaseDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
                KonfigDir = Path.Combine(BaseDir, "konfig");
                Directory.CreateDirectory(KonfigDir);
                TempDir = Path.Combine(BaseDir, "temp");
                Directory.CreateDirectory(TempDir);

                ViewService.RegisterWindowClass(MainViewModel.ViewName, () => new MainWindow());

                // Start() zeigt das Fenster (außer mit "silent") und beginnt die Suche nach Updates.
                mainVm = new MainViewModel();
                mainVm.CreateView(null, MainViewModel.ViewName);
                mainVm.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Starten:" + Environment.NewLine + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            }
        }

        private void App_OnExit(object sender, ExitEventArgs e)
        {
            // Gibt die Update-Sperre frei und löscht heruntergeladene Pakete.
            mainVm?.Dispose();
        }
    }
}
