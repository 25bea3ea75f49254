/*
 * Reads an insured's card through the Konnektor client on a BackgroundWorker and turns the result
 * into a Kostenträger. OkCommandExecute first settles the online-check choice on the calling
 * thread, asking the user when the configuration says so. It then starts the worker, which calls
 * KarteEinlesen. The completion handler handles the worker's result: it shows an error, reports an
 * empty terminal, warns about a failed online check, or stores GeleseneKarte and closes the dialog
 * with true. IsBusy disables OK while a read is running.
 */
using System;
using System.ComponentModel;
using solbetix.Cardreader;
using solbetix.Cardreader.Konnektor;
using solbetix.Model;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

/// <summary>
/// Reads the insured's card through the TI Konnektor (KonnektorCardReaderWindow); when a card was
/// read the dialog closes with true and GeleseneKarte holds it as a new Kostenträger.
/// </summary>
public class KonnektorCardReaderViewModel : DbDialogViewModel
{
    public const string ViewName = "KonnektorCardReaderWindow";

    /// <summary>
    /// Built from the configuration file given to the constructor; its Konfiguration supplies the
    /// terminal id for the status texts and the online-check mode.
    /// </summary>
    private readonly KonnektorClient client;
    private string statusText;
    private bool isBusy;

    public KonnektorCardReaderViewModel(string konfigFile)
    {
        client = new KonnektorClient(konfigFile);
        Title = "Versichertenkarte lesen";
        OkButtonCaption = "Karte lesen";
        StatusText = $"Bitte die Versichertenkarte in das Kartenterminal {client.Konfiguration.CtId} stecken und 'Karte lesen' wählen.";
    }

    public Kostenträger GeleseneKarte { get; private set; }

    public string StatusText
    {
        get => statusText;
        set
        {
            if (statusText == value) return;
            statusText = value;
            OnPropertyChanged();
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (isBusy == value) return;
            isBusy = value;
            OnPropertyChanged();
            // Makes the bound OK button query CanOkCommandExecute again, so it greys out during a
            // read.
            OkCommand.RaiseCanExecuteChanged();
        }
    }

    protected override bool CanOkCommandExecute() => !IsBusy;

    protected override void OkCommandExecute(object o)
    {
        // First: the eGK is checked online when its insured has had no card read this quarter.
        bool? online = client.Konfiguration.OnlineCheck switch
        {
            KonnektorKonfiguration.OnlineCheckMode.Always => true,
            KonnektorKonfiguration.OnlineCheckMode.Never => false,
            KonnektorKonfiguration.OnlineCheckMode.User => MessageBox("Soll die Versichertenkarte online geprüft werden?", "Frage",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes,
            _ => null
        };

        // Both locals are captured by the two handlers: DoWork fills one of them, and
        // RunWorkerCompleted reads them after the work has ended.
        Exception fehler = null;
        VersichertenKarte karte = null;
        var worker = new BackgroundWorker();
        worker.DoWork += (sender, args) =>
        {
            try
            {
                // A fixed choice from the mode wins. Only a mode matched by none of the three
                // cases leaves online null, and then each call of the callback decides by the
                // card's KVNR through ErsteKarteImQuartal.
                karte = client.KarteEinlesen(kvnr => online ?? ErsteKarteImQuartal(kvnr));
            }
            catch (Exception ex)
            {
                // The exception is stored rather than rethrown, so the completion handler can show
                // it in the error dialog.
                fehler = ex;
            }
        };
        worker.RunWorkerCompleted += (sender, args) =>
        {
            // IsBusy is reset before any branch, so OK works again after an error, an empty
            // terminal or a read card.
            IsBusy = false;
            if (fehler != null)
            {
                StatusText = "Die Versichertenkarte konnte nicht gelesen werden.";
                var vm = new KonnektorErrorViewModel(KonnektorErrorViewModel.GuessErrorTypeFromException(fehler.GetType().FullName, fehler.Message), fehler.Message)
                {
                    Titel = "Fehler beim Lesen der Versichertenkarte",
                    View = ViewService.CreateView(View, KonnektorErrorViewModel.ViewName)
                };
                vm.View.ShowDialog();
                return;
            }
            // A null card without an exception means the terminal held no card; the dialog stays
            // open for another try.
            if (karte == null)
            {
                StatusText = $"Im Kartenterminal {client.Konfiguration.CtId} steckt keine Versichertenkarte.";
                return;
            }
            // A failed online check only warns; the card is still taken.
            if (!string.IsNullOrEmpty(karte.Pruefungsnachweis?.Fehlermeldung))
            {
                MessageBox("Die Online-Prüfung der Versichertenkarte meldet: " + karte.Pruefungsnachweis.Fehlermeldung, "Hinweis",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Every card type other than EGK is converted as a KVK.
            GeleseneKarte = KvkRawConverter.Convert(karte.KvkFelder, karte.CardType == VersichertenKarte.KartenTyp.EGK ? KartenTyp.EGK : KartenTyp.KVK);
            View.DialogResult = true;
        };
        // IsBusy is set before RunWorkerAsync, so OK is already disabled when the work starts.
        IsBusy = true;
        StatusText = "Die Versichertenkarte wird gelesen...";
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Returns true when the KVNR is empty, no patient has it, or the patient's last read card is
    /// older than the current quarter's start. For example, a card last read in the previous
    /// quarter gives true.
    /// </summary>
    private bool ErsteKarteImQuartal(string kvnr)
    {
        var patient = string.IsNullOrEmpty(kvnr) ? null : Patient.SucheVersNummer(Db, kvnr);
        return patient == null || patient.LetzteKarteGelesen < IntDate.Today.QuartalStart;
    }
}
