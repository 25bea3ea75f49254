using System.Windows;
using System.Windows.Interop;

namespace VELMEDOR.Core.View;

/// <summary>
/// Creates views by the name they were registered under.
/// </summary>
public static class ViewService
{
    private static readonly Dictionary<string, Func<IViewBase>> factories = new();

    /// <summary>(parent, view), raised after each view is created.</summary>
    public static event Action<IViewBase, IViewBase> ViewCreated;

    /// <summary>The view created under the name "MainWindow".</summary>
    public static IViewBase MainView { get; private set; }

    public static void RegisterWindowClass(string name, Func<IViewBase> factory)
    {
        factories[name] = factory;
    }

    public static IViewBase CreateView(IViewBase parent, string viewClass)
    {
        if (!factories.TryGetValue(viewClass, out var factory))
            throw new ArgumentException($"No view registered under '{viewClass}'.", nameof(viewClass));

        IViewBase view = factory();
        // Only a window that has been shown can own another one.
        if (parent is Window owner && view is Window window && owner != window && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
            window.Owner = owner;
        if (viewClass == "MainWindow")
            MainView = view;
        ViewCreated?.Invoke(parent, view);
        return view;
    }
}
