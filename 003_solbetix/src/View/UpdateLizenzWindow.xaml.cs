/*
 * A licence-entry window that starts a timer once it has loaded. Every second the timer checks the
 * clipboard, and if CodeTextBox is empty it copies the clipboard text into the box. The text must
 * contain the start and end markers of either a licence or a licence extension. Closing the window
 * stops the timer, and a link click opens a web address in the default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class UpdateLizenzWindow : Window, IViewBase
{
    private DispatcherTimer timer;

    public UpdateLizenzWindow()
    {
        InitializeComponent();
    }

    private void TimerOnTick(object sender, EventArgs e)
    {
        // Nothing happens while the box already holds text, so typed or pasted input is never
        // overwritten.
        if (!Clipboard.ContainsText() || !string.IsNullOrEmpty(CodeTextBox.Text))
        {
            return;
        }

        string text;

        // Any exception from reading the clipboard ends this tick, and the next tick tries again.
        try
        {
            text = Clipboard.GetText();
        }
        catch (Exception)
        {
            return;
        }

        // Only text that contains both the start and the end marker of a licence or of a licence
        // extension is taken.
        if ((text.Contains("=====LIZENZ_START=====") == false || text.Contains("=====LIZENZ_ENDE=====") == false)
            && (text.Contains("=====LIZENZVERLAENGERUNG_START=====") == false || text.Contains("=====LIZENZVERLAENGERUNG_ENDE=====") == false))
        {
            return;
        }

        this.CodeTextBox.Text = text;
    }

    public void Dispose()
    {
    }

    private void WebLink_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        Process process = new()
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "https://vendor.example/",
                UseShellExecute = true
            }
        };
        process.Start();
    }

    private void UpdateLizenzWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes sure only one timer is ever created, even if Loaded is raised again.
        this.Loaded -= UpdateLizenzWindow_OnLoaded;

        timer = new DispatcherTimer();
        timer.Tick += TimerOnTick;
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Start();
    }

    private void UpdateLizenzWindow_OnClosed(object sender, EventArgs e)
    {
        // The null-conditional covers a close that happens before Loaded has created the timer.
        this.timer?.Stop();
    }
}
