/*
 * Backs the help dialog: it shows the license state and program version and offers commands to
 * open a web page, the local manual, a remote-support tool, the updater and license entry. The
 * constructor reads the license from two XML files in the configuration directory and turns its
 * state into a single status line. Two commands end the whole application: the update command
 * right after starting the updater, and the license command only when its dialog returns true.
 */
using solbetix.Util;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;

namespace solbetix.ViewModel
{
    public class HilfeViewModel : DbDialogViewModel
    {
        public const string ViewName = "HilfeWindow";

        private string lizenzGültigBis;
        /// <summary>
        /// TickCount64 value of the last accepted click; 0 means no click has been accepted yet.
        /// </summary>
        private long lastWebPageClickTime;

        public HilfeViewModel()
        {
            OpenWebpageCommand = new RelayCommand(OpenWebpageExecute);
            EditLicenseCommand = new RelayCommand(EditLicenseExecute);
            UpdateCommand = new RelayCommand(UpdateExecute);
            ManualCommand = new RelayCommand(ManualExecute);
            FernwartungCommand = new RelayCommand(FernwartungExecute);

            using (LizenzCheckViewModel lvm = new LizenzCheckViewModel(System.IO.Path.Combine(App.KonfigDir, "lizenz_features.xml"), System.IO.Path.Combine(App.KonfigDir, "lizenz_time.xml")))
            {
                // Expiry is tested before LizenzOk, so an expired license always shows its end
                // date; a demo license hides the date, and a doctor count above 1 is appended, so
                // 3 gives " (max. 3 Abrechner)".
                if (lvm.Abgelaufen) { LizenzGültigBis = $"Lizenz war bis zum {lvm.GültigBis} gültig, bitte Update einspielen."; }
                else if (lvm.LizenzOk)
                {
                    if (lvm.DemoVersion) { LizenzGültigBis = "Demo-Version"; }
                    else
                    {
                        string txt = $"Lizenz gültig bis {lvm.GültigBis}";
                        if (lvm.AnzahlÄrzte > 1) { txt += $" (max. {lvm.AnzahlÄrzte} Abrechner)"; }
                        LizenzGültigBis = txt;
                    }                    
                }
                else { LizenzGültigBis = "Keine gültige Lizenz gefunden!"; }
                // Version of the executing assembly; it is read inside the using block but does
                // not depend on the license object.
                AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }            
        }

        private void OpenWebpageExecute(object obj)
        {
            long currentTime = Environment.TickCount64;
            // Clicks within 3000 ms of the last accepted one are ignored; with clicks at 10000,
            // 11500 and 13500 ms the page opens at 10000 and again at 13500, because the second
            // click did not reset the time.
            if (lastWebPageClickTime > 0 && currentTime - lastWebPageClickTime < 3000) { return; }
            lastWebPageClickTime = currentTime;
            // UseShellExecute must be true on .NET Core and later to hand a URL to the default
            // browser.
            Process.Start(new ProcessStartInfo("https://vendor.example") { UseShellExecute = true, Verb = "open" });
        }

        private void FernwartungExecute(object o)
        {
            try
            {
                string providersPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnyDesk");
                string confFile = System.IO.Path.Combine(providersPath, "user.conf");
                // The support tool's settings file is written only when it is absent, so an
                // existing configuration there is never overwritten.
                if (!System.IO.File.Exists(confFile))
                {
                    System.IO.Directory.CreateDirectory(providersPath);
                    string content = "ad.ui.lang=de\nad.ui.main_win.x=0\nad.ui.main_win.y=0\nad.audio.transmit_mode=0\nad.roster.discovered.view_type=2\nad.roster.favorites.view_type=2\nad.roster.recent_out.view_type=2\nad.ui.main_win.max=true\nad.msg.data=\nad.roster.favorites=\nad.roster.items=\nad.ui.show_invite=false\nad.ui.alias_or_id=true\nad.ui.comment_session=false\nad.ui.show_connect_group=false\nad.features.install=false\nad.ui.window_title=SOLBETIX Fernwartung\nad.ui.id_group.text=Bitte teilem Sie dem Support die folgende Nummer mit:\n";
                    System.IO.File.WriteAllText(confFile, content);
                }
                // The variable is reused for the tool's executable in the application's util
                // folder; a failure while creating the folder, writing the file or starting the
                // process ends in one error box.
                confFile = System.IO.Path.Combine(App.BaseDir, "util", "support.exe");
                Process.Start(confFile);
            }
            catch (Exception e) { MessageBox("Fehler beim Starten der Fernwartung: " + e.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void UpdateExecute(object o)
        {
            Process.Start(System.IO.Path.Combine(App.BaseDir, "bin", "updater.exe"));
            // The application exits as soon as the updater process is launched, without waiting
            // for it.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// UseShellExecute opens the local HTML manual with the program associated with the file
        /// type.
        /// </summary>
        private void ManualExecute(object o) { Process.Start(new ProcessStartInfo(System.IO.Path.Combine(App.BaseDir, "handbuch", "index.html")) { UseShellExecute = true }); }

        private void EditLicenseExecute(object obj)
        {
            using (UpdateLizenzViewModel ulvm = new UpdateLizenzViewModel())
            {
                // The license window is created with this dialog's view as its owner.
                ulvm.View = ViewService.CreateView(View, "UpdateLizenzWindow");
                if (ulvm.View.ShowDialog() == true)
                {
                    // A confirmed license change closes this dialog with true and then shuts the
                    // application down; a cancelled one leaves both open.
                    View.DialogResult = true;
                    Application.Current.Shutdown();
                }
            }
        }

        public string LizenzGültigBis
        {
            get { return lizenzGültigBis; }
            set
            {
                if (lizenzGültigBis == value) { return; }
                lizenzGültigBis = value;
                OnPropertyChanged(nameof(LizenzGültigBis));
            }
        }

        public RelayCommand OpenWebpageCommand { get; }
        public RelayCommand EditLicenseCommand { get; }
        public RelayCommand ManualCommand { get; }
        public RelayCommand FernwartungCommand { get; }
        public RelayCommand UpdateCommand { get; }
        public string AssemblyVersion { get; }
    }
}
