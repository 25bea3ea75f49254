/*
 * Loads card reader drivers from an XML configuration and runs one card read at a time on a
 * background thread. LoadCtapiConfig fills AvailableDrivers, SelectedDriver must be one of those
 * entries, and KarteEinlesen copies it into readDriver before starting the worker. The worker
 * forwards the driver's insert and remove prompts, the read card and any exception to subscribers
 * through an AsyncOperation created in the constructor, so those handlers run on the context
 * captured there. The status text, error text and busy flag can be set from the worker, so their
 * PropertyChanged can fire on that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.ComponentModel;
using System.Threading;

namespace solbetix.Cardreader.CtApi
{
  public class CardReaderManager : INotifyPropertyChanged
  {
    private bool isBusy;
    private Thread thread;
    /// <summary>
    /// Captures the synchronization context current at construction, and its Post calls run the
    /// event handlers back on that context.
    /// </summary>
    private readonly AsyncOperation asyncOp;

    private ICardReader selectedDriver;
    // The driver of the running read; SelectedDriver may change or be cleared meanwhile.
    private ICardReader readDriver;
    private string statusText;
    private string errorText;
    private int port;

    public CardReaderManager()
    {
      AvailableDrivers = new List<ICardReader>();

      asyncOp = AsyncOperationManager.CreateOperation(null);
    }


    /// <summary>
    /// Runs on the worker thread: it sets the status text directly and posts the event. Copying the
    /// delegate first means a handler removed in between cannot leave a null to call.
    /// </summary>
    void ThreadInsertCardNotification(object sender, EventArgs args)
    {
      StatusText = "Bitte Karte einlegen!";
      var evt = InsertCard;
      if (evt != null)
      {
        asyncOp.Post(obj => evt(sender, args), null);
      }
    }
    void ThreadRemoveCardNotification(object sender, EventArgs args)
    {
      StatusText = "Bitte Karte entnehmen!";
      var evt = RemoveCard;
      if (evt != null)
      {
        asyncOp.Post(obj => evt(sender, args), null);
      }
    }

    protected void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }


    /// <summary>
    /// Clears the list first, so a load that throws can leave it empty or only partly filled. Each
    /// "treiber" child of the root needs id, name, dll and an integer modus attribute.
    /// </summary>
    public void LoadCtapiConfig(string configFile)
    {
      AvailableDrivers.Clear();

      var doc = new XmlDocument();
      doc.Load(configFile);
      if (doc.DocumentElement == null)
        return;

      var nl = doc.DocumentElement.SelectNodes("treiber");
      if (nl != null)
      {
        foreach (XmlNode n in nl)
        {
          var d = new CTAPIDriver
          {
            DriverID = n.Attributes["id"].Value,
            DriverName = n.Attributes["name"].Value,
            Modus = int.Parse(n.Attributes["modus"].Value),
            DLL = n.Attributes["dll"].Value
          };
          var re = new CTAPI(d);
          AvailableDrivers.Add(re);
        }
      }
      OnPropertyChanged("AvailableDrivers");
    }


    /// <summary>
    /// Removes the handlers and clears IsBusy in the finally block, so a failed read also frees the
    /// manager for the next call. The outer catch then reports the failure.
    /// </summary>
    private void DoKarteEinlesen()
    {
      try
      {
        // Clears an abort request left over from an earlier read.
        readDriver.AbortCurrentOperation = false;
        readDriver.InsertCard += ThreadInsertCardNotification;
        readDriver.RemoveCard += ThreadRemoveCardNotification;
        try
        {
          StatusText = "Initialisiere Kartenleser...";
          // Copies the port when the read starts, so later Port changes do not reach this read.
          readDriver.Port = Port;
          VersichertenKarte karte = readDriver.KarteEinlesen();

          var evt = ReadCard;
          if (evt != null)
          {
            asyncOp.Post(obj => evt(this, new CardReaderEventArgs { Karte = karte }), null);
          }
        }
        finally
        {
          readDriver.InsertCard -= ThreadInsertCardNotification;
          readDriver.RemoveCard -= ThreadRemoveCardNotification;

          IsBusy = false;
          thread = null;
        }
      }
      catch (Exception ex)
      {
        // These property changes fire on the worker thread, unlike the posted ReaderException.
        ErrorText = ex.Message;
        StatusText = "Fehler beim Lesen der Versichertenkarte.";

        var evt = ReaderException;
        if (evt != null)
        {
          asyncOp.Post(obj => evt(this, new ThreadExceptionEventArgs(ex)), null);
        }
      }
    }

    /// <summary>
    /// Returns as soon as the thread starts, and the outcome arrives later through ReadCard or
    /// ReaderException. IsBusy is set before the start, so a second call throws until the worker
    /// finishes.
    /// </summary>
    public void KarteEinlesen()
    {
      if (isBusy)
        throw new Exception("Einlesevorgang bereits gestartet");
      if (SelectedDriver == null)
        throw new Exception("Kein Treiber ausgewählt");

      ErrorText = string.Empty;
      StatusText = string.Empty;
      IsBusy = true;

      readDriver = SelectedDriver;
      thread = new Thread(DoKarteEinlesen);
      thread.Start();
    }

    public List<ICardReader> AvailableDrivers { get; private set; }
    public ICardReader SelectedDriver
    {
      get { return selectedDriver; }
      set
      {
        // Null clears the selection, and any other value must already be in AvailableDrivers.
        if (value != null && !AvailableDrivers.Contains(value))
          throw new ArgumentException("SelectedDriver must be in AvailableDrivers[]", "value");
        selectedDriver = value;
        OnPropertyChanged("SelectedDriver");
      }
    }
    public bool IsBusy
    {
      get { return isBusy; }
      private set { isBusy = value; OnPropertyChanged("IsBusy"); }
    }
    public string StatusText
    {
      get { return statusText; }
      set
      {
        if (statusText != value)
        {
          statusText = value;
          OnPropertyChanged("StatusText");
        }
      }
    }
    public string ErrorText
    {
      get { return errorText; }
      set
      {
        if (errorText != value)
        {
          errorText = value;
          OnPropertyChanged("ErrorText");
        }
      }
    }
    public int Port
    {
      get { return port; }
      set
      {
        if (port != value)
        {
          port = value;
          OnPropertyChanged("Port");
        }
      }
    }

    public event EventHandler InsertCard;
    public event EventHandler RemoveCard;
    public event ThreadExceptionEventHandler ReaderException;
    public event EventHandler<CardReaderEventArgs> ReadCard;
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Only sets the running driver's AbortCurrentOperation flag. It neither waits for the thread
    /// nor changes IsBusy.
    /// </summary>
    public void Abort()
    {
      if (thread != null && readDriver != null && isBusy)
      {
        readDriver.AbortCurrentOperation = true;
      }
    }
  }

  public class CardReaderEventArgs : EventArgs
  {
    /// <summary>
    /// The card that the driver's KarteEinlesen returned.
    /// </summary>
    public VersichertenKarte Karte;
  }
}
