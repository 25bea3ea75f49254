/*
 * Lets the user edit the Telematik connector settings in a dialog and test them before saving. The
 * constructor loads the configuration file. If the file still holds the untouched default, the
 * constructor offers to copy a complete configuration from another workstation's konnektor-*.xml.
 * The connection test validates the fields and normalizes the URL. It then writes a scratch copy
 * and queries the card terminals on a BackgroundWorker. The completion handler fills CardTerminals
 * and reselects the stored terminal, or shows an error dialog. OK drops the credentials that the
 * chosen auth mode doesn't use and saves.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using solbetix.Cardreader.Konnektor;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel;

public class KonnektorKonfigViewModel : DialogViewModel
{
    public const string ViewName = "KonnektorKonfigWindow";

    /// <summary>
    /// Scratch file in App.LocalTempDir. The connection test saves to it and opens KonnektorClient
    /// from it, so testing never writes the real file; only OK calls Konfiguration.Save().
    /// </summary>
    private readonly string tempKonfigFile;
    /// <summary>
    /// Written by the worker thread and read by the completion handler. An empty errorMsg means
    /// success. Both fields are reset before each test.
    /// </summary>
    private string errorMsg;
    private string errorExceptionClass;
    private IEnumerable<KonnektorCardTerminal> cardTerminals;
    private KonnektorCardTerminal selectedKonnektorCardTerminal;
    private bool isBusy;
    private bool logfileExistiert;

    /// <summary>
    /// Scans App.KonfigDir for other hosts' files and copies the first complete one the user
    /// accepts. Any exception, such as a name without a dot or an unreadable file, ends the search
    /// silently.
    /// </summary>
    private void SucheAndereKonfiguration()
    {
        try
        {
            foreach (var konfigDatei in Directory.EnumerateFiles(App.KonfigDir, "konnektor-*.xml"))
            {
                var dateiName = Path.GetFileName(konfigDatei);
                var punktPos = dateiName.IndexOf('.');
                // The host is taken from the file name after the 10-character prefix, e.g.
                // "konnektor-PC01.xml" has its dot at 14, so Substring(10, 4) gives "PC01".
                var host = dateiName.Substring(10, punktPos - 10).ToUpper();

                // Andere Arbeitsplatz-Konfiguration prüfen
                // (der eigene Computer hat noch keine Konfigurationsdatei!)
                if (!host.Equals(App.HostName, StringComparison.OrdinalIgnoreCase))
                {
                    var ac = new KonnektorKonfiguration(konfigDatei);
                    // Only a file with all five values filled counts. Incomplete files are skipped
                    // and the loop moves on to the next file.
                    if (!string.IsNullOrEmpty(ac.KonnektorUrl) && !string.IsNullOrEmpty(ac.MandantId) &&
                        !string.IsNullOrEmpty(ac.ClientSystemId) && !string.IsNullOrEmpty(ac.WorkplaceId) &&
                        !string.IsNullOrEmpty(ac.CtId))
                    {
                        var msg =
                            $"Dieser Computer wurde noch nicht für die Anbindung an den Telematik-Konnektor konfiguriert. Möchten Sie die Einstellungen von Arbeitsplatz '{host}' übernehmen?";
                        if (MessageBox(msg, "Frage", MessageBoxButton.YesNo, MessageBoxImage.Question) !=
                            MessageBoxResult.Yes)
                        {
                            // Answering No ends the whole search, so no further workstation is
                            // offered.
                            return;
                        }

                        // Übernehmen
                        Konfiguration.Assign(ac);
                        break;
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    public KonnektorKonfigViewModel(string konfigFile)
    {
        // Conversion must run before the file is loaded on the next line, so a converted file is
        // picked up.
        if (!File.Exists(konfigFile))
        {
            // Alte Konfigurations-Datei evtl. in neue importieren
            solbetix.Konfig.AbomedIvKonnektorKonfig.TryConvertOldKonfigFile();
        }
        tempKonfigFile = Path.Combine(App.LocalTempDir, "konnektortest.xml");
        Konfiguration = new KonnektorKonfiguration(konfigFile);
        // That exact URL with empty ClientSystemId and MandantId is treated as never edited.
        // Changing any one of the three skips the search.
        if (Konfiguration.KonnektorUrl == "https://192.168.1.100/connector.sds" && string.IsNullOrEmpty(Konfiguration.ClientSystemId) &&
            string.IsNullOrEmpty(Konfiguration.MandantId))
        {
            // Sonderfall => noch gar nichts ist konfiguriert => Versuch eine anderen Arbeitsplatz zu finden
            SucheAndereKonfiguration();
        }

        // The button is disabled while IsBusy is true. The test calls RaiseCanExecuteChanged at
        // each IsBusy change so the state is re-queried.
        VerbindungstestCommand = new RelayCommand(o => VerbindungstestCommandExecute(o),
            x => !IsBusy);
        LogfileAnzeigenCommand = new RelayCommand(o => LogfileAnzeigenCommandExecute(o));
        CardTerminals = new List<KonnektorCardTerminal>()
        {
            new KonnektorCardTerminal() { Name = "(Zuerst Verbindungstest durchführen" }
        };
        // Assigning the field bypasses the setter, so Konfiguration.CtId keeps its loaded value
        // and no PropertyChanged is raised.
        selectedKonnektorCardTerminal = CardTerminals.First();
        // Checked only once here and never refreshed while the dialog is open.
        logfileExistiert = File.Exists(Path.Combine(App.TempDir, "konnektor_log.txt"));
    }

    /// <summary>
    /// Opens the log with its shell-associated program. If the file is missing, nothing happens.
    /// </summary>
    private void LogfileAnzeigenCommandExecute(object obj)
    {
        var logfile = Path.Combine(App.TempDir, "konnektor_log.txt");
        if (File.Exists(logfile))
        {
            Process.Start(new ProcessStartInfo(logfile) { UseShellExecute = true, Verb = "open" });
        }
    }

    private void VerbindungstestCommandExecute(object obj)
    {
        try
        {
            // The checks run in order. The first missing value shows a message and returns before
            // anything is saved or started.
            if (string.IsNullOrWhiteSpace(Konfiguration.KonnektorUrl))
            {
                MessageBox("Bitte zuerst die URL des Konnektors angeben", "Fehler", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(Konfiguration.MandantId))
            {
                MessageBox("Bitte zuerst eine MandantId angeben", "Fehler", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(Konfiguration.WorkplaceId))
            {
                MessageBox("Bitte zuerst eine WorkplaceId angeben", "Fehler", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (string.IsNullOrWhiteSpace(Konfiguration.ClientSystemId))
            {
                MessageBox("Bitte zuerst eine ClientSystemId angeben", "Fehler", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (!Konfiguration.KonnektorUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                Konfiguration.KonnektorUrl = "https://" + Konfiguration.KonnektorUrl;
            }
            var uri = new Uri(Konfiguration.KonnektorUrl);
            if (uri.AbsolutePath == "/" && !Konfiguration.KonnektorUrl.EndsWith("/"))
            {
                // Der Konnektor läuft im Root-Folder (z.B. https://192.168.1.100), wir müssen aber auf den aktuellen WebService zugreifen:
                Konfiguration.KonnektorUrl += "/connector.sds";
            }

            // Modes not listed here pass through without any check.
            switch (Konfiguration.Authentication)
            {
                case KonnektorAuthMode.None: // Keine Authentifizierung
                    Konfiguration.AuthUsername = string.Empty;
                    Konfiguration.AuthPassword = string.Empty;
                    break;
                case KonnektorAuthMode.Basic: // Basic 
                    if (string.IsNullOrEmpty(Konfiguration.AuthUsername) || string.IsNullOrEmpty(Konfiguration.AuthPassword))
                    {
                        MessageBox("Bitte Benutzername/Passwort für die Authentifizierung angeben.", "Fehler", MessageBoxButton.OK, 
                            MessageBoxImage.Error);
                        return;
                    }
                    break;
                case KonnektorAuthMode.Certificate: // Zertifikat
                    if (string.IsNullOrEmpty(Konfiguration.AuthCertificateFile) || !File.Exists(Konfiguration.AuthCertificateFile))
                    {
                        MessageBox("Bitte zuerst eine gültige Zertifikatsdatei angeben.", "Fehler", MessageBoxButton.OK, 
                            MessageBoxImage.Error);
                        return;
                    }
                    break;
            }

            // Saved only after validation and normalization, so the worker reads the final values.
            Konfiguration.Save(tempKonfigFile);

            errorMsg = null;
            errorExceptionClass = null;
            var bgWorker = new BackgroundWorker();
            bgWorker.DoWork += (sender, args) =>
            {
                try
                {
                    var client = new KonnektorClient(tempKonfigFile);
                    client.ServerCertificateValidationCallback = (o, certificate, chain, sslPolicyErrors) => true;
                    // Overlays the in-memory settings onto the client's configuration loaded from
                    // the scratch file.
                    client.Konfiguration.Assign(Konfiguration);
                    client.LoadEndPoints(true);
                    // Handed to the completion handler through args.Result. It is only read when
                    // errorMsg stayed empty.
                    args.Result = client.GetCardTerminals();
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    errorMsg = ex.Message;
                    errorExceptionClass = ex.GetType().FullName;
                }
            };
            // BackgroundWorker raises this on the thread that started it, so the dialogs and bound
            // properties below are set from there.
            bgWorker.RunWorkerCompleted += (sender, args) =>
            {
                IsBusy = false;
                VerbindungstestCommand.RaiseCanExecuteChanged();
                if (string.IsNullOrEmpty(errorMsg))
                {
                    // Captured before the reselection, because the SelectedKonnektorCardTerminal
                    // setter overwrites Konfiguration.CtId. If the old id matches no terminal,
                    // FirstOrDefault gives null and the setter clears CtId.
                    var oldCtId = Konfiguration.CtId;
                    MessageBox("Verbindungstest erfolgreich!", "Information", MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    CardTerminals = (IEnumerable<KonnektorCardTerminal>)args.Result;
                    // Without a stored id, the first terminal is chosen. An empty list gives null,
                    // which also clears CtId.
                    SelectedKonnektorCardTerminal = !string.IsNullOrEmpty(oldCtId)
                        ? CardTerminals.FirstOrDefault(c => c.CtId == oldCtId)
                        : CardTerminals.FirstOrDefault();
                }
                else
                {
                    // The error type is guessed from the exception's class name and message, and
                    // shown in a modal window created for this dialog's View.
                    var vm = new KonnektorErrorViewModel(
                        KonnektorErrorViewModel.GuessErrorTypeFromException(errorExceptionClass, errorMsg), errorMsg)
                    {
                        Titel = "Fehler beim Verbindungsaufbau mit dem Konnektor",
                        View = ViewService.CreateView(View, "KonnektorErrorWindow")
                    };
                    vm.View.ShowDialog();
                }
                return;
            };
            // Set before RunWorkerAsync so the button is disabled before the work starts.
            IsBusy = true;
            VerbindungstestCommand.RaiseCanExecuteChanged();
            bgWorker.RunWorkerAsync();
        }
        catch (Exception ex)
        {
            // Catches failures on this thread, such as an unparsable Uri. Exceptions inside DoWork
            // are caught there and reach the completion handler instead.
            MessageBox("Fehler: " + ex.Message + Environment.NewLine + ex.StackTrace, "Fehler", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Clears the fields of the inactive modes, so the saved file keeps only the active mode's
    /// credentials. It saves before the base method runs.
    /// </summary>
    protected override void OkCommandExecute(object o)
    {
        switch (Konfiguration.Authentication)
        {
            case KonnektorAuthMode.None: // Keine AUthorisierung
                Konfiguration.AuthUsername = string.Empty;
                Konfiguration.AuthPassword = string.Empty;
                Konfiguration.AuthCertificateFile = string.Empty;
                break;
            case KonnektorAuthMode.Basic: // Basic
                Konfiguration.AuthCertificateFile = string.Empty;
                break;
            case KonnektorAuthMode.Certificate: // Zertifikat
                Konfiguration.AuthUsername = string.Empty;
                Konfiguration.AuthPassword = string.Empty;
                break;
        }

        Konfiguration.Save();
        base.OkCommandExecute(o);
    }

    public KonnektorKonfiguration Konfiguration { get; }
    public RelayCommand VerbindungstestCommand { get; }
    public RelayCommand LogfileAnzeigenCommand { get; }

    public IEnumerable<KonnektorCardTerminal> CardTerminals
    {
        get { return cardTerminals; }
        set
        {
            cardTerminals = value;
            OnPropertyChanged("CardTerminals");
        }
    }

    public KonnektorCardTerminal SelectedKonnektorCardTerminal
    {
        get { return selectedKonnektorCardTerminal; }
        set
        {
            // A terminal with a null CtId leaves the previous CtId in place, while null clears it.
            if (selectedKonnektorCardTerminal == value) return;
            selectedKonnektorCardTerminal = value;
            if (value == null)
            {
                Konfiguration.CtId = null;
            }
            else if (value.CtId != null)
            {
                Konfiguration.CtId = value.CtId;
            }
            OnPropertyChanged("SelectedKonnektorCardTerminal");
        }
    }

    public bool IsBusy
    {
        get { return isBusy; }
        set
        {
            if (isBusy == value) return;
            isBusy = value;
            OnPropertyChanged("IsBusy");
        }
    }

    public bool LogfileExistiert
    {
        get { return logfileExistiert; }
        set
        {
            if (logfileExistiert == value) return;
            logfileExistiert = value;
            OnPropertyChanged("LogfileExistiert");
        }
    }
}
