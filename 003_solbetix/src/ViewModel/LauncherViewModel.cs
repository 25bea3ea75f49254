/*
 * Runs the launcher step. Start calls ProgrammAbgleich.Abgleichen with the parent of the launcher
 * directory and App.LocalAppDir on a BackgroundWorker. The taskbar shows the status and progress.
 * Success closes the mutex and sets DialogResult true. An error message sets it false.
 * StartMainExe starts bin\solbetix.exe under App.LocalAppDir with "base=" plus the launcher's own
 * arguments.
 */
#nullable disable

using System.IO;
using System.Linq;
using System.Windows.Shell;
using System.Diagnostics;
using System.Runtime.InteropServices;
using solbetix.Util;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using System;
using System.ComponentModel;
using System.Threading;

namespace solbetix.ViewModel;

public class LauncherViewModel : ViewModelBase
{
    /// <summary>
    /// Created in the constructor, where AppAlreadyRunning is read from it once. It is closed after
    /// a successful sync and disposed in Disposing.
    /// </summary>
    private readonly GlobalMutex mutex;
    private readonly string appDir;
    private BackgroundWorker worker;
    private bool isBusy;
    private string statusText;

    [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
    public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

    public LauncherViewModel()
    {
        TaskbarItemInfo = new TaskbarItemInfo();
        mutex = new GlobalMutex();
        AppAlreadyRunning = mutex.IsAlreadyRunning;
        appDir = AppDomain.CurrentDomain.BaseDirectory;
        if (appDir == null) throw new Exception("BaseDirectory is NULL");
        // The path stays unnormalized, e.g. "…\Launcher\.." for a base directory of "…\Launcher\".
        // It is passed in "base=" in that form.
        appDir = Path.Combine(appDir, "..");
    }

    protected override void Disposing()
    {
        mutex?.Dispose();
        base.Disposing();
    }

    public bool AppAlreadyRunning { get; }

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

    /// <summary>
    /// Also copied into the taskbar description, so the status shows there too.
    /// </summary>
    public string StatusText
    {
        get { return statusText; }
        set
        {
            if (statusText == value) return;
            statusText = value;
            OnPropertyChanged("StatusText");
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.Description = value;
            }
        }
    }

    public bool NeueReleaseNotesVerfügbar { get; private set; }

    public void Start()
    {
        StatusText = "Start wird vorbereitet ...";
        IsBusy = true;
        if (TaskbarItemInfo != null)
        {
            TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
            TaskbarItemInfo.Description = StatusText;
        }

        worker = new BackgroundWorker();
        worker.DoWork += WorkerOnDoWork;
        worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
        worker.RunWorkerAsync();
    }

    /// <summary>
    /// A non-null e.Result is the error message set by WorkerOnDoWork. Null means the sync finished
    /// without an exception.
    /// </summary>
    private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
        IsBusy = false;
        if (e.Result != null)
        {
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Error;
            }

            string msg = (string)e.Result;
            MessageBox(msg, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            View.DialogResult = false;
        }
        else
        {
            // Closed before DialogResult is set, while the window is still open.
            mutex.Close();

            View.DialogResult = true;
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
            }
        }
    }

    /// <summary>
    /// Turns every exception into a string result, so the completion handler only needs to check
    /// e.Result.
    /// </summary>
    private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
    {
        try
        {
            // Set on the worker thread and readable once the worker has completed.
            NeueReleaseNotesVerfügbar = ProgrammAbgleich.Abgleichen(appDir, App.LocalAppDir);
            e.Result = null;
        }
        catch (Exception ex)
        {
            e.Result = ex.Message;
        }
    }

    public void StartMainExe()
    {
        var processStartInfo = new ProcessStartInfo(Path.Combine(App.LocalAppDir, "bin", "solbetix.exe"))
        {
            UseShellExecute = false
        };
        // "base=" comes first; the arguments go as a list, so the main program gets each one as
        // it came, spaces, quotes and trailing backslashes included.
        processStartInfo.ArgumentList.Add("base=" + appDir);
        foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
        {
            processStartInfo.ArgumentList.Add(arg);
        }

        Process.Start(processStartInfo);

        // The launcher window is closed by now and App shuts down right after this call, so the
        // launcher waits here until the main program shows its login window, at most 10 s.
        var maxTick = Environment.TickCount64 + 10000;
        // Polls every 250 ms, about 40 times at most. It returns either when the window appears or
        // when the time runs out, and gives no sign of which happened.
        while (FindWindow(null, "Nutzerauswahl") == IntPtr.Zero && Environment.TickCount64 <= maxTick)
        {
            Thread.Sleep(250);
        }
    }

    public TaskbarItemInfo TaskbarItemInfo { get; }
}
