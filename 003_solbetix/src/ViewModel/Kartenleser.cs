using System;
using System.IO;
using System.Linq;
using solbetix.Cardreader;
using solbetix.Cardreader.CtApi;
using solbetix.Cardreader.Konnektor;
using solbetix.Konfig;
using solbetix.Model;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

/// <summary>
/// The card reader this computer is set up for (CardReaderSettings: the Konnektor, a CT-API
/// driver or none). KarteLesen reads a card; each card read becomes a Kostenträger and goes to
/// EingeleseneKarteVerarbeitenViewModel. Create it on the UI thread: the CT-API reader posts its
/// events back to the thread that created it.
/// </summary>
public class Kartenleser : ViewModelBase
{
    private readonly IAbrechnungsKontext kontext;
    private readonly CardReaderSettings settings;
    private IViewBase parent;

    public Kartenleser(IAbrechnungsKontext kontext)
    {
        this.kontext = kontext;
        settings = new CardReaderSettings(Path.Combine(App.KonfigDir, CardReaderSettings.GetFilenameForCurrentComputer()));
        if (settings.Modus != "CTAPI") return;

        if (settings.CtApiDriver == "CUSTOM")
        {
            CtApi.AvailableDrivers.Add(new CTAPI(new CTAPIDriver
            {
                DriverID = settings.CtApiDriver, DriverName = settings.CtApiCustomDriverName, DLL = settings.CtApiCustomDriverDll, Modus = settings.CtApiModus
            }));
        }
        else
        {
            CtApi.LoadCtapiConfig(Path.Combine(App.KonfigDir, "ctapi.xml"));
        }
        CtApi.SelectedDriver = CtApi.AvailableDrivers.FirstOrDefault(d => d.Id == settings.CtApiDriver);
        CtApi.Port = settings.CtApiPort;
        CtApi.ReadCard += (sender, args) => KarteVerarbeiten(KvkRawConverter.Convert(args.Karte.Fields,
            args.Karte.KartenTyp == VersichertenKartenTyp.EGK ? KartenTyp.EGK : KartenTyp.KVK));
        CtApi.ReaderException += (sender, args) =>
        {
            if (args.Exception is not OperationCanceledException)
                MessageBox("Fehler beim Lesen der Versichertenkarte: " + args.Exception.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        };
    }

    /// <summary>
    /// Raised with the patient's id when a read card was stored for a patient.
    /// </summary>
    public event EventHandler<int> KarteVerarbeitet;

    /// <summary>
    /// The CT-API reader, whose StatusText and IsBusy tell how a read goes.
    /// </summary>
    public CardReaderManager CtApi { get; } = new();

    public void KarteLesen(IViewBase parent)
    {
        this.parent = parent;
        switch (settings.Modus)
        {
            case "TI":
                using (var vm = new KonnektorCardReaderViewModel(Path.Combine(App.KonfigDir, KonnektorKonfiguration.GetDefaultFileName())))
                {
                    vm.View = ViewService.CreateView(parent, KonnektorCardReaderViewModel.ViewName);
                    if (vm.View.ShowDialog() == true)
                        KarteVerarbeiten(vm.GeleseneKarte);
                }
                break;
            case "CTAPI":
                if (CtApi.SelectedDriver == null)
                    MessageBox("Der eingestellte CT-API-Kartenleser ist nicht vorhanden.", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
                else if (!CtApi.IsBusy)
                    CtApi.KarteEinlesen();
                break;
            default:
                MessageBox("Für diesen Computer ist kein Kartenleser eingerichtet.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }

    private void KarteVerarbeiten(Kostenträger karte)
    {
        using var vm = new EingeleseneKarteVerarbeitenViewModel(karte, kontext);
        if (vm.KarteVerarbeiten(parent))
            KarteVerarbeitet?.Invoke(this, vm.PatientId);
    }

    protected override void Disposing()
    {
        CtApi.Abort();
        base.Disposing();
    }
}
