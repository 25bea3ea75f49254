using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using VELMEDOR.Core.View;

namespace Updater.View;

/// <summary>
/// Interaktionslogik für MainWindow.xaml
/// </summary>
public partial class MainWindow : IViewBase
{
    public MainWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
    }

    private void MainWindow_OnClosed(object? sender, EventArgs e)
    {
        // Ends the whole application, even if other windows remain open or ShutdownMode would keep
        // it running.
        Application.Current.Shutdown();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Show the local update button via [CTRL]+[ALT]+[L]
        if (e.Key == Key.L && Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftAlt))
        {
            // Handle the key event to prevent further processing
            e.Handled = true;

            // Only left Ctrl and Alt count; once shown, the button stays visible.
            LokalesUpdateButton.Visibility = Visibility.Visible;
        }
    }
}
