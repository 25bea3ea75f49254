/*
 * Lets the user pick individual claim cases (Schein) of one settlement (Abrechnung) and detach
 * them from it. The constructor loads the Abrechnung and starts a BackgroundWorker. The worker
 * reads every Schein with that abrechnungid, looks up each patient and returns ScheinInfo rows
 * sorted by patient name. Its completion handler fills VerfügbareScheine. The Auswählen and
 * Entfernen commands move the selected row between the available and the cancellation list. OK
 * then resets the chosen Scheine and lowers the settlement's AnzahlScheine inside a single
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;


namespace solbetix.ViewModel
{
  public class AbrechnungTeilweiseAnnullierenViewModel : DbDialogViewModel
  {
    public const string ViewName = "AbrechnungTeilweiseAnnullierenWindow";

    /// <summary>
    /// Display row for one Schein: the Schein id plus patient number, patient name and a "Q
    /// &lt;quarter&gt; &lt;year&gt;" label.
    /// </summary>
    public class ScheinInfo
    {
      public int ScheinId { get; set; }
      public int PatNum { get; set; }
      public string Quartal { get; set; }
      public string PatName { get; set; }
    }
    public AbrechnungTeilweiseAnnullierenViewModel(int abrechnungId)
      : base()
    {
      Abrechnung = Db.Get<Model.Abrechnung>(abrechnungId);
      StornierScheine = new System.Collections.ObjectModel.ObservableCollection<ScheinInfo>();
      VerfügbareScheine = new System.Collections.ObjectModel.ObservableCollection<ScheinInfo>();

      AuswählenCommand = new RelayCommand(AuswählenExecute, (o)=> { return SelVerfügbareScheine != null; });
      EntfernenCommand = new RelayCommand(EntfernenExecute, (o) => { return SelStornierScheine != null; });

      worker = new BackgroundWorker();
      worker.WorkerSupportsCancellation = true;
      worker.WorkerReportsProgress = true;
      worker.DoWork += WorkerOnDoWork;
      worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
      worker.ProgressChanged += WorkerOnProgressChanged;
      worker.RunWorkerAsync();
      // IsBusy is set here and cleared by the completion handler, or by the error branch of the
      // progress handler.
      IsBusy = true;
    }

    protected override void OkCommandExecute(object o)
    {
      if (MessageBox("Sind Sie sicher, dass Sie die gewählten Abrechnungsfälle stornieren möchten?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        return;

      List<Schein> scheins = new List<Schein>();
      foreach (var item in StornierScheine)
      {
        Schein sc = Db.Get<Schein>(item.ScheinId);
        scheins.Add(sc);       
      }
      // The Scheine are fetched before the transaction opens. If any save throws, Commit is
      // skipped, finally disposes the uncommitted transaction and DialogResult stays unset.
      var tr = Db.CreateTransaction();
      try
      {
        foreach (var schein in scheins)
        {
          // AbrechnungId 0 takes the Schein out of the abrechnungid filter that WorkerOnDoWork
          // loads with.
          schein.AbrechnungId = 0;
          schein.Status = 0;
          Db.SaveObject(schein, tr);
        }

        // The count drops by the number of cancelled rows; for example, 10 Scheine with 3 selected
        // leaves 7.
        Abrechnung.AnzahlScheine -= StornierScheine.Count;
        Db.SaveObject(Abrechnung, tr);
        tr.Commit();
        View.DialogResult = true;
      }
      finally
      {
        tr.Dispose();
      }
    }

    protected override bool CanOkCommandExecute()
    {
      // The move handlers call RaiseCanExecuteChanged after every change to StornierScheine, so
      // this check stays current.
      return StornierScheine.Count > 0;
    }

    private void EntfernenExecute(object obj)
    {
      ScheinInfo si = SelStornierScheine;
      StornierScheine.Remove(si);
      SelStornierScheine = null;
      // A returned row goes to the top of the available list, not back to its sorted place.
      VerfügbareScheine.Insert(0, si);
      OkCommand.RaiseCanExecuteChanged();
    }

    private void AuswählenExecute(object obj)
    {
      // At least one Schein must stay available. With 2 available, one can be moved; the next
      // attempt is refused.
      if (VerfügbareScheine.Count == 1)
      {
        MessageBox("Der letzte Abrechnungsfall kann nicht entfern werden, um die gesamte Abrechnung zu stornieren verwenden Sie bitte den entsprechenden Menüpunkt", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      ScheinInfo si = SelVerfügbareScheine;
      VerfügbareScheine.Remove(si);
      SelVerfügbareScheine = null;
      StornierScheine.Add(si);
      OkCommand.RaiseCanExecuteChanged();
    }

    //for the Worker  
    private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // A negative value is the error signal from WorkerOnDoWork's catch, and UserState holds the
      // exception message.
      if (e.ProgressPercentage < 0)
      {
        IsBusy = false;
        MessageBox("Beim Laden der Daten ist es zu einem Fehler gekommen: " + (string)e.UserState, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      // The value is a count of processed Scheine, measured against ProgressMax, not a percentage.
      // With 40 Scheine it runs from 1 to 40.
      LoadingProgress = e.ProgressPercentage;
    }

    //für den Bacground worker
    private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // Result is left null when loading was cancelled or failed, so the list is then left as it
      // was.
      if (e.Result != null)
      {
        List<ScheinInfo> data = (List<ScheinInfo>)e.Result;
        VerfügbareScheine.Clear();
        data.ForEach(item => VerfügbareScheine.Add(item));
      }

      // Nulling the worker keeps Disposing from cancelling a worker that has already finished.
      worker = null;
      IsBusy = false;
    }

    private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
    {
      try
      {
        List<Schein> scheins = Db.GetAll<Schein>("abrechnungid=" + Abrechnung.Id.ToString()).ToList();
        ProgressMax = scheins.Count;
        var scheininfos = new List<ScheinInfo>();

        int progress = 0;
        foreach (var schein in scheins)
        {
          progress++;
          Patient pat = Db.Get<Patient>(schein.PatientId);
          ScheinInfo si = new ScheinInfo();
          si.ScheinId = schein.Id;
          si.PatName = pat.NameVornameMitTitel;
          si.PatNum = pat.PatNr;
          si.Quartal = $"Q {schein.GültigVon.Quartal} {schein.GültigVon.Year}";

          scheininfos.Add(si);

          //Cancel
          if ((worker == null) || worker.CancellationPending)
            return;
          // Progress is reported only after the cancellation check. A cancel ends the loop without
          // setting Result.
          worker.ReportProgress(progress);
        }


        // Rows are sorted by PatName before they are handed to the completion handler.
        e.Result = scheininfos.OrderBy(x => x.PatName).ToList();
      }
      catch (Exception ex)
      {
        // The null-conditional call covers the case where Disposing has already cleared the
        // worker.
        worker?.ReportProgress(-1, ex.Message);
      }
    }

    /// <summary>
    /// Upper bound for LoadingProgress, set from the number of Scheine that were found.
    /// </summary>
    public int ProgressMax
    {
      get { return progressMax; }
      set
      {
        if (progressMax == value)
          return;
        progressMax = value;
        OnPropertyChanged("ProgressMax");
      }
    }

    public int LoadingProgress
    {
      get { return loadingProgress; }
      set
      {
        if (loadingProgress == value)
          return;
        loadingProgress = value;
        OnPropertyChanged("LoadingProgress");
      }
    }

    public bool IsBusy
    {
      get { return isBusy; }
      set
      {
        if (isBusy == value)
          return;
        isBusy = value;
        OnPropertyChanged("IsBusy");
      }
    }

    /// <summary>
    /// Requests cancellation, which WorkerOnDoWork checks once per Schein. Clearing the field also
    /// stops further progress reports.
    /// </summary>
    protected override void Disposing()
    {
      worker?.CancelAsync();
      worker = null;
    }
    //for the Worker  
    BackgroundWorker worker;
    private int progressMax;
    private int loadingProgress;
    private bool isBusy;
    private ScheinInfo selVerfügbareScheine;
    private ScheinInfo selStornierScheine;

    public Abrechnung Abrechnung { get; set; }
    public System.Collections.ObjectModel.ObservableCollection<ScheinInfo> VerfügbareScheine { get; }
    public System.Collections.ObjectModel.ObservableCollection<ScheinInfo> StornierScheine { get; }
    /// <summary>
    /// A change of selection re-evaluates AuswählenCommand, which is enabled only while a row is
    /// selected.
    /// </summary>
    public ScheinInfo SelVerfügbareScheine
    {
      get => selVerfügbareScheine;
      set
      {
        if (selVerfügbareScheine == value)
          return;
        selVerfügbareScheine = value;
        OnPropertyChanged(nameof(SelVerfügbareScheine));
        AuswählenCommand.RaiseCanExecuteChanged();
      }
    }
    /// <summary>
    /// A change of selection re-evaluates EntfernenCommand in the same way for the cancellation
    /// list.
    /// </summary>
    public ScheinInfo SelStornierScheine
    {
      get => selStornierScheine;
      set
      {
        if (selStornierScheine == value)
          return;
        selStornierScheine = value;
        OnPropertyChanged(nameof(SelStornierScheine));
        EntfernenCommand.RaiseCanExecuteChanged();
      }
    }

    public RelayCommand AuswählenCommand { get; }
    public RelayCommand EntfernenCommand { get; }
  }
}
