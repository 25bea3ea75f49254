/*
 * Loads the feature and time licence files and exposes the flags the licence dialogs bind to. A
 * load failure sets both LizenzOk and Abgelaufen to false and fills ErrorMessage. That case is
 * kept apart from an expired licence, where Abgelaufen is true. OpenWebSiteCommand opens the
 * vendor site and closes the dialog.
 */
#nullable disable

using VELMEDOR.Core.ViewModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using solbetix.Lizenzierung;

namespace solbetix.ViewModel
{
    public class LizenzCheckViewModel : DialogViewModel
    {
        public const string DefaultLizenzFeatureFilename = "lizenz_features.xml";
        public const string DefaultLizenzTimeFilename = "lizenz_time.xml";

        public const string ViewNameAbgelaufen = "LizenzAbgelaufenWindow";
        public const string ViewNameLizenzKaputt = "LizenzKaputtWindow";

        public LizenzCheckViewModel(string featureLizenzFile, string zeitLizenzFile)
        {
            OpenWebSiteCommand = new RelayCommand(OpenWebSiteExecute);
            try
            {
                // Both files load before any property is set. If either load fails, DemoVersion,
                // GültigBis and AnzahlÄrzte keep their defaults.
                var featureLicense = LizenzDatei<FeatureLizenz>.Load(featureLizenzFile);
                var zeitLicense = LizenzDatei<ZeitLizenz>.Load(zeitLizenzFile);

                DemoVersion = featureLicense.HatFeature(Feature.DemoVersion);
                // Compares local time strictly, so a GültigBis equal to now already counts as
                // expired.
                LizenzOk = DateTime.Now < zeitLicense.GültigBis;
                Abgelaufen = !LizenzOk;
                GültigBis = new Model.IntDate(zeitLicense.GültigBis);
                AnzahlÄrzte = featureLicense.AnzahlÄrzte;
            }
            catch (Exception ex)
            {
                LizenzOk = false;
                Abgelaufen = false;
                // A missing file gets a fixed message. Any other error shows the exception's own
                // text.
                ErrorMessage = ex is FileNotFoundException ? "Es wurde keine Lizenzdatei gefunden!" : ex.Message;
            }
        }
        
        private void OpenWebSiteExecute(object obj)
        {
            Process.Start(new ProcessStartInfo
             {
                 FileName = "https://vendor-site.example",
                 UseShellExecute = true
             });
            // Closes with true after starting the browser; the result doesn't depend on whether
            // the site opened.
            View.DialogResult = true;
        }

        public bool DemoVersion { get; }
        public bool LizenzOk { get; }
        public bool Abgelaufen { get; }
        public int AnzahlÄrzte { get; set; }
        public string ErrorMessage { get; set; }
        public Model.IntDate GültigBis { get; set; }

        public RelayCommand OpenWebSiteCommand { get; }
    }
}
