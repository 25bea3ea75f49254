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

namespace solbetix.ViewModel;

public class LauncherViewModel : ViewModelBase
{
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
            mutex.Close();

            View.DialogResult = true;
            if (TaskbarItemInfo != null)
            {
                TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
            }
        }
    }

    private void SynchronizeFolder(string source, string target)
    {
        if (!Directory.Exists(target))
        {
            Directory.CreateDirectory(target);
        }

        foreach (var file in Directory.EnumerateFiles(source))
        {
            var targetFile = Path.Combine(target, Path.GetFileName(file));
            var lwt = File.GetLastWriteTime(file);
            if ((File.Exists(targetFile) ? File.GetLastWriteTime(targetFile) : DateTime.MinValue) != lwt)
            {
                try
                {
                    SharedFile.Copy(file, targetFile);
                    File.SetLastWriteTime(targetFile, lwt);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Fehler beim Kopieren von {file}: {ex.Message}");
                }
            }
        }

        foreach (var file in Directory.EnumerateFiles(target))
        {
            if (!File.Exists(Path.Combine(source, Path.GetFileName(file))))
            {
                File.Delete(file);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(source))
        {
            SynchronizeFolder(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }

    private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
    {
        // lokale Methode:
        void SyncAppDir(string name)
        {
            var sourceBasePath = Path.Combine(appDir, name);
            var targetBasePath = Path.Combine(App.LocalAppDir, name);
            SynchronizeFolder(sourceBasePath, targetBasePath);
        }

        try
        {
            // Bisherige Release-Notes laden
            var releaseNotesPath = Path.Combine(App.LocalAppDir, "bin", "release.txt");
            var lastModifiedBefore = File.Exists(releaseNotesPath) ? File.GetLastWriteTime(releaseNotesPath) : DateTime.MinValue;

            SyncAppDir("stammdaten");
            SyncAppDir("bin");

            // Release-Notes sind aktualisiert worden?
            var lastModifiedAfter = File.Exists(releaseNotesPath) ? File.GetLastWriteTime(releaseNotesPath) : DateTime.MinValue;
            NeueReleaseNotesVerfügbar = lastModifiedAfter != lastModifiedBefore && lastModifiedBefore > DateTime.MinValue && lastModifiedAfter > DateTime.MinValue;
            
            e.Result = null;
        }
        catch (Exception ex)
        {
            e.Result = ex.Message;
        }
    }

    public void StartMainExe()
    {
        var rest = string.Join(' ', Environment.GetCommandLineArgs().Skip(1));
        var arguments = "base=" + (appDir.Contains(' ') ? $"\"{appDir}\"" : appDir);
        if (!string.IsNullOrEmpty(rest))
        {
            arguments += " " + rest;
        }

        var processStartInfo = new ProcessStartInfo(Path.Combine(App.LocalAppDir, "bin", "solbetix.exe"),
            arguments)
        {
            UseShellExecute = false
        };

        Process.Start(processStartInfo);

        var maxTick = Environment.TickCount64 + 10000;
        var timer = ServiceLocator.Get<IDispatcherTimer>(true);
        timer.Interval = TimeSpan.FromMilliseconds(250);
        timer.Tick += (a, b) =>
        {
            if (FindWindow(null, "SOLBETIX - Anmelden") != IntPtr.Zero || Environment.TickCount64 > maxTick)
            {
                timer.Stop();
                View.DialogResult = true;
            }
        };
        timer.Start();
    }

    public TaskbarItemInfo TaskbarItemInfo { get; }
}
