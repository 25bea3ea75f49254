/*
 * Loads a patient's data on a BackgroundWorker, in parts chosen by bit flags. Each loaded part is
 * handed over through ReportProgress, with its flag as the progress value and the data as
 * UserState. The progress handler then raises the typed event for that part. When a worker is
 * started from a UI thread, the progress and completion handlers run on that thread. An exception
 * stops the load, and its message is raised as LoadingError before LoadingFinished. A cancelled
 * load ends quietly, but LoadingFinished is still raised.
 */
using System.ComponentModel;
using System.Data;
using solbetix.Model;

namespace solbetix.ViewModel;

public class PatientenDatenLoader
{
    public delegate void KostenträgerGeladenEventHandler(List<KostenträgerViewModel> kostenträgerListe);
    public delegate void BehandlungsverlaufGeladenEventHandler(Behandlungsverlauf bhv);
    public delegate void DauerdiagnosenGeladenEventHandler(List<Dauerdiagnose> dauerdiagnosen);
    public delegate void ToDosGeladenEventHandler(List<ToDo> todos);

    /// <summary>
    /// Each flag is also the progress value that identifies its part in ReportProgress.
    /// </summary>
    private const int LoadFlagKostenträger = 0x01;
    private const int LoadFlagBehandlungsverlauf = 0x02;
    private const int LoadFlagDauerdiagnosen = 0x04;
    private const int LoadFlagToDo = 0x08;
    /// <summary>
    /// All four flags combined. For example, 0x05 loads only the payers and the long-term
    /// diagnoses.
    /// </summary>
    private const int LoadFlagAlles = 0x0F;

    public event KostenträgerGeladenEventHandler? KostenträgerGeladen;
    public event BehandlungsverlaufGeladenEventHandler? BehandlungsverlaufGeladen;
    public event EventHandler<string>? LoadingError;
    public event EventHandler? LoadingFinished;
    public event DauerdiagnosenGeladenEventHandler? DauerdiagnosenGeladen;
    public event ToDosGeladenEventHandler? ToDosGeladen;
    
    private readonly Database db;
    private readonly int patientId;
    private string? errorMessage;

    private BackgroundWorker? loadWorker;

    public PatientenDatenLoader(Database db, int patientId)
    {
        this.db = db;
        this.patientId = patientId;
    }

    public void CancelAsync()
    {
        loadWorker?.CancelAsync();
    }

    /// <summary>
    /// Each call replaces loadWorker, so CancelAsync reaches only the latest load; an older
    /// worker's completion leaves it in place.
    /// </summary>
    public void PatientendatenLadenAsync(int loadFlags = LoadFlagAlles)
    {
        // Clears an error left from an earlier load, so it is not reported again.
        errorMessage = null;
        loadWorker = new BackgroundWorker();
        loadWorker.DoWork += WorkerLadeDaten;
        loadWorker.ProgressChanged += LadeBehandlungsDatenOnProgressChanged;
        loadWorker.RunWorkerCompleted += LoadWorkerOnRunWorkerCompleted;
        loadWorker.WorkerSupportsCancellation = true;
        loadWorker.WorkerReportsProgress = true;
        loadWorker.RunWorkerAsync(loadFlags);
    }

    private void LoadWorkerOnRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        // LoadingFinished follows in every case, also after an error or a cancellation.
        if (errorMessage != null)
            LoadingError?.Invoke(this, errorMessage);

        LoadingFinished?.Invoke(this, EventArgs.Empty);
        errorMessage = null;
        // The field is cleared only if the finished worker is still the current one, so a newer
        // load stays cancellable.
        if (sender == loadWorker)
            loadWorker = null;
    }
    
    private void LadeBehandlungsDatenOnProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        // Progress values 1, 2, 4 and 8 match the load flags; any other value is ignored.
        switch (e.ProgressPercentage)
        {
            case LoadFlagKostenträger:
                KostenträgerGeladen?.Invoke((List<KostenträgerViewModel>) e.UserState!);
                break;
            case LoadFlagBehandlungsverlauf:
                BehandlungsverlaufGeladen?.Invoke((Behandlungsverlauf) e.UserState!);
                break;
            case LoadFlagDauerdiagnosen:
                DauerdiagnosenGeladen?.Invoke((List<Dauerdiagnose>) e.UserState!);
                break;
            case LoadFlagToDo:
                ToDosGeladen?.Invoke((List<ToDo>)e.UserState!);
                break;
        }
    }

    private void WorkerLadeDaten(object? sender, DoWorkEventArgs e)
    {
        // The worker is taken from the sender, as a later load replaces loadWorker.
        var worker = (BackgroundWorker)sender!;

        void CheckCancellation()
        {
            if (worker.CancellationPending)
                throw new OperationCanceledException();
        }
        
        try
        {
            // The patient is loaded whatever the flags are; it supplies the active payer id.
            var patient = db.Get<Patient>(patientId)!;
            var loadFlags = (int) e.Argument!;

            // The parts load in this order: payers, long-term diagnoses, treatment history,
            // to-dos. This is not the order of the flag values.
            if ((loadFlags & LoadFlagKostenträger) > 0)
            {
                var kostenträgerListe = db
                    .GetAll<Kostenträger>("patientid=" + patientId.ToString())
                    .ToList()
                    .Select(kt => new KostenträgerViewModel(kt))
                    .ToList();

                foreach (var kostenträger in kostenträgerListe)
                    kostenträger.AktiverKostenträger = kostenträger.Kostenträger.Id == patient.AktKasseId;
		
                // Sorts by last read-in date in descending order, so the most recently read-in
                // payer comes first.
                kostenträgerListe.Sort((a, b) => b.Kostenträger.LetztesEinleseDatum.CompareTo(a.Kostenträger.LetztesEinleseDatum));
                // Cancellation is checked before and after each handover, so no part is reported
                // once a cancel is pending.
                CheckCancellation();
                worker.ReportProgress(LoadFlagKostenträger, kostenträgerListe);
                CheckCancellation();
            }
            
            if ((loadFlags & LoadFlagDauerdiagnosen) > 0)
            {
                CheckCancellation();
                var dauerdiagnosen = db.GetAll<Dauerdiagnose>("patientid=" + patientId.ToString()).ToList();
                worker.ReportProgress(LoadFlagDauerdiagnosen, dauerdiagnosen);
                CheckCancellation();
            }

            if ((loadFlags & LoadFlagBehandlungsverlauf) > 0)
            {
                var bhv = new Behandlungsverlauf(db, patientId);
                CheckCancellation();
                worker.ReportProgress(LoadFlagBehandlungsverlauf, bhv);
                CheckCancellation();
            }
            
            if ((loadFlags & LoadFlagToDo) > 0)
            {
                var todos = ToDo.GetFürPatient(db, patientId);
                CheckCancellation();
                worker.ReportProgress(LoadFlagToDo, todos);
                CheckCancellation();
            }

        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exc)
        {
            // Only the message is kept. It is raised as LoadingError when the worker completes.
            errorMessage = exc.Message;
        }
    }
}
