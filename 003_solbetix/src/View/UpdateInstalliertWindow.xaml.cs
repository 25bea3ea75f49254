/*
 * A dialog that keeps its center in place when its size changes. A left click on a text block
 * opens the view model's release-notes file through the shell. Three seconds later it runs the
 * view model's OK command, unless Dispose has run by then. wasShown limits the click to one
 * launch, and wasClosed, which Dispose sets, cancels the delayed OK.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class UpdateInstalliertWindow : Window, IViewBase
{
    private bool wasShown;
    private bool wasClosed;

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        if (sizeInfo.HeightChanged)
        {
            // The position moves by half the size change. For example, if the height grows from
            // 200 to 300, Top changes by (200 - 300) / 2 = -50, so the window grows evenly up and
            // down.
            Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
        }

        if (sizeInfo.WidthChanged)
        {
            Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
        }
    }

    public UpdateInstalliertWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
        wasClosed = true;
    }

    private void TextBlock_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        object dc = this.DataContext;

        if (dc is not UpdateInstalliertViewModel vm)
        {
            return;
        }

        // Only the first valid click launches the file, so repeated clicks never open it again.
        if (wasShown)
        {
            return;
        }

        wasShown = true;

        using Process process = new()
        {
            StartInfo = new ProcessStartInfo(vm.HtmlReleaseNotesFile)
            {
                UseShellExecute = true,
                Verb = "open"
            }
        };
        process.Start();

        vm.HtmlReleaseNotesGestartet = true;

        // The timer is local and stops itself on its first tick, so it fires only once.
        DispatcherTimer timer = new();
        timer.Interval = TimeSpan.FromSeconds(3.0);
        timer.Tick += (o, args) =>
        {
            timer.Stop();

            // If Dispose ran before the tick, the dialog is treated as closed and the OK command
            // is skipped.
            if (wasClosed)
            {
                return;
            }

            vm.OkCommand.Execute(null);
            vm.HtmlReleaseNotesGestartet = false;
        };
        timer.Start();
    }
}
