/*
 * Forwards every member to a WPF DispatcherTimer created with the wrapper. The Tick accessors pass
 * handlers straight through, so unsubscribing removes them from the inner timer.
 */
using System.Windows.Threading;

namespace VELMEDOR.Core;

/// <summary>A timer whose Tick runs on the UI thread.</summary>
public interface IDispatcherTimer
{
    TimeSpan Interval { get; set; }
    event EventHandler Tick;
    void Start();
    void Stop();
}

public class WpfDispatcherTimer : IDispatcherTimer
{
    /// <summary>
    /// A DispatcherTimer uses the dispatcher of the thread that creates it, so the wrapper must be
    /// constructed on the UI thread.
    /// </summary>
    private readonly DispatcherTimer timer = new();

    public TimeSpan Interval
    {
        get => timer.Interval;
        set => timer.Interval = value;
    }

    public event EventHandler Tick
    {
        add => timer.Tick += value;
        remove => timer.Tick -= value;
    }

    public void Start() => timer.Start();

    public void Stop() => timer.Stop();
}
