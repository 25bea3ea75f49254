/*
 * Window that backs up the database file, then runs Database.UpgradeDatabase on a BackgroundWorker
 * thread when it loads. It blocks closing until the worker completes. On completion it shows any
 * error and closes itself.
 */
using System;
using System.ComponentModel;
using System.Windows;
using solbetix.Model;

namespace solbetix.View;

public partial class DatabaseUpgradeWindow
{
    private readonly Database db;
    private bool finished;

    /// <summary>
    /// Used alone, this leaves db null, and loading the window then throws.
    /// </summary>
    public DatabaseUpgradeWindow()
    {
        InitializeComponent();
    }

    public DatabaseUpgradeWindow(Database db) : this()
    {
        this.db = db ?? throw new ArgumentNullException(nameof(db));
        var original = db.Filename;
        var backup = db.Filename + ".bak";
        try
        {
            // Overwrites any earlier backup. A failed copy is ignored, so the upgrade still runs
            // without a backup.
            System.IO.File.Copy(original, backup, true);
        }
        catch (Exception)
        {
            // leider egal
        }
    }

    private void DatabaseUpgradeWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing keeps the upgrade to a single run even if Loaded fires again.
        Loaded -= DatabaseUpgradeWindow_OnLoaded;

        if (db == null) throw new Exception("DB is NULL");

        var worker = new BackgroundWorker();

        worker.DoWork += (_, _) => { db.UpgradeDatabase(); };

        // RunWorkerCompleted runs on the UI thread, which lets it show a MessageBox and close the
        // window.
        worker.RunWorkerCompleted += (sender1, e1) =>
        {
            if (e1.Error != null)
                MessageBox.Show(this, e1.Error.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);

            // Set before Close so that the Closing handler lets this close through.
            finished = true;
            Close();
        };

        worker.RunWorkerAsync();
    }

    private void DatabaseUpgradeWindow_OnClosing(object sender, CancelEventArgs e)
    {
        // Cancels every close attempt while the upgrade is still running.
        e.Cancel = !finished;
    }
}
