using System.Collections.Generic;
using System.IO;
using System.Linq;
using solbetix.Cardreader.CtApi;
using solbetix.Konfig;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Chooses this computer's CT-API card reader: one of the drivers of ctapi.xml (read through
    /// CardReaderManager) or an own driver DLL, and the port (0: found by the driver). OK writes the
    /// choice into the card-reader settings with Modus "CTAPI"; the caller saves them.
    /// </summary>
    public class CtApiKonfigViewModel : DialogViewModel
    {
        public const string ViewName = "CtApiKonfigWindow";
        public const string EigenerTreiber = "CUSTOM";

        private readonly CardReaderSettings settings;
        private KeyValuePair<string, string> selTreiber;
        private string validationErrorMessage;

        public CtApiKonfigViewModel(CardReaderSettings settings, string ctapiKonfigDatei)
        {
            this.settings = settings;
            var manager = new CardReaderManager();
            if (File.Exists(ctapiKonfigDatei)) manager.LoadCtapiConfig(ctapiKonfigDatei);
            // Id and name of each driver; the own driver comes last.
            Treiber = manager.AvailableDrivers.Select(d => new KeyValuePair<string, string>(d.Id, d.Name))
                .Append(new KeyValuePair<string, string>(EigenerTreiber, "Eigener Treiber")).ToList();
            selTreiber = Treiber.FirstOrDefault(t => t.Key == settings.CtApiDriver);
            Port = settings.CtApiPort;
            TreiberDll = settings.CtApiCustomDriverDll;
            TreiberName = settings.CtApiCustomDriverName;
            TreiberModus = settings.CtApiModus;
        }

        public List<KeyValuePair<string, string>> Treiber { get; }

        public KeyValuePair<string, string> SelTreiber
        {
            get => selTreiber;
            set
            {
                selTreiber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IstEigenerTreiber));
            }
        }

        public bool IstEigenerTreiber => SelTreiber.Key == EigenerTreiber;

        public int Port { get; set; }

        public string TreiberDll { get; set; }

        public string TreiberName { get; set; }

        public int TreiberModus { get; set; }

        public string ValidationErrorMessage
        {
            get => validationErrorMessage;
            set
            {
                if (validationErrorMessage == value) return;
                validationErrorMessage = value;
                OnPropertyChanged();
            }
        }

        protected override void OkCommandExecute(object o)
        {
            if (SelTreiber.Key == null)
                ValidationErrorMessage = "Bitte einen Kartenleser-Treiber auswählen.";
            else if (IstEigenerTreiber && (string.IsNullOrWhiteSpace(TreiberDll) || string.IsNullOrWhiteSpace(TreiberName)))
                ValidationErrorMessage = "Bitte Name und DLL des eigenen Treibers angeben.";
            else
            {
                settings.Modus = "CTAPI";
                settings.CtApiDriver = SelTreiber.Key;
                settings.CtApiPort = Port;
                // The own driver's details are kept only while it is chosen.
                settings.CtApiCustomDriverDll = IstEigenerTreiber ? TreiberDll : string.Empty;
                settings.CtApiCustomDriverName = IstEigenerTreiber ? TreiberName : string.Empty;
                settings.CtApiModus = IstEigenerTreiber ? TreiberModus : 0;
                base.OkCommandExecute(o);
            }
        }
    }
}
