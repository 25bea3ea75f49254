/*
 * Code-behind for a setup window that shows one tabbed page at a time, collapses every tab item
 * container and moves focus to a page's first input when the selected page changes. The two
 * password boxes do not push their text to the view model right away: each change restarts a 500
 * ms timer, and the tick copies both passwords at once. Closing is cancelled while the view model
 * reports a busy worker. Dispose stops and detaches the timer.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for SetupWindow.xaml
/// </summary>
public partial class SetupWindow : Window, IViewBase, IDisposable
{

    /// <summary>
    /// Debounce timer, so the view model only receives the passwords after 500 ms pass with no
    /// further change.
    /// </summary>
    private DispatcherTimer pwCheckTimer;


    public SetupWindow()
    {
        InitializeComponent();
        pwCheckTimer = new DispatcherTimer();
        pwCheckTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
        pwCheckTimer.Tick += PwCheckTimerOnTick;
    }

    private void PwCheckTimerOnTick(object? sender, EventArgs e)
    {
        // Stopping makes the tick fire once per pause instead of repeating every 500 ms.
        pwCheckTimer.Stop();

        if (DataContext is not SetupViewModel viewModel) return;
        viewModel.Passwort1 = Password1Edit.Password;
        viewModel.Passwort2 = Password2Edit.Password;
    }

    public void Dispose()
    {
        pwCheckTimer.Stop();
        pwCheckTimer.Tick -= PwCheckTimerOnTick;
        pwCheckTimer = null;
    }
    private void SetupWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Detaching keeps the style and the selection handler from being applied again if Loaded
        // fires a second time.
        Loaded -= SetupWindow_OnLoaded;

        var style = new Style();
        style.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));
        SetupTabControl.ItemContainerStyle = style;

        SetupTabControl.SelectionChanged += SetupTabControlOnSelectionChanged;
    }


    private void SetupTabControlOnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors on a page, so only the tab control's
        // own changes should move focus.
        if (e.Source is not TabControl) return;
        if (DataContext is not SetupViewModel viewModel) return;

        UIElement? control  = null;

        switch (viewModel.CurrentPage)
        {
            case 1:
                control = PraxisNameTextBox;
                break;
            case 2:
                control = ArztTitelTextBox;
                break;
            case 3:
                control = Password1Edit;
                break;
        }

        if (control == null) return;
        // Queued at idle priority so focus lands after the newly selected page has been laid out.
        Dispatcher.BeginInvoke(() => { control.Focus(); }, DispatcherPriority.ApplicationIdle);
    }


    private void PasswordBox1_OnPasswordChanged(object? sender, EventArgs e)
    {
        pwCheckTimer.Stop();
        pwCheckTimer.Start();
    }

    private void PasswordBox2_OnPasswordChanged(object? sender, EventArgs e)
    {
        pwCheckTimer.Stop();
        pwCheckTimer.Start();
    }

    private void SetupWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        if (DataContext is SetupViewModel viewModel)
        {
            // While WorkerIsBusy is true, the window stays open.
            e.Cancel = viewModel.WorkerIsBusy;
        }
    }
}
