/*
 * A wait dialog that, once loaded, checks its WaitViewModel every 50 ms. It closes with
 * DialogResult true as soon as Finished is true. Any attempt to close it earlier is cancelled.
 * Dispose stops the timer, unhooks it and drops both references.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class WaitWindow : Window, IViewBase
{
    private DispatcherTimer timer;
    private WaitViewModel vm;

    public WaitWindow()
    {
        InitializeComponent();
    }

    private void TimerOnTick(object sender, EventArgs e)
    {
        if (vm != null && vm.Finished == true)
        {
            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            this.DialogResult = true;
            timer.Stop();
        }
    }

    public void Dispose()
    {
        this.timer.Stop();
        this.timer.Tick -= TimerOnTick;
        this.timer = null;
        this.vm = null;
    }

    private void WaitWindow_OnClosing(object sender, CancelEventArgs e)
    {
        // While Finished is false, every close request is refused, including the user's.
        e.Cancel = vm.Finished == false;
    }

    private void WaitWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        this.Loaded -= WaitWindow_OnLoaded;

        this.timer = new DispatcherTimer();
        this.timer.Interval = TimeSpan.FromMilliseconds(50);
        this.timer.Tick += TimerOnTick;
        // This is a direct cast, so DataContext must already be a WaitViewModel by the time the
        // window loads.
        this.vm = (WaitViewModel)this.DataContext;
        this.timer.Start();
    }
}
