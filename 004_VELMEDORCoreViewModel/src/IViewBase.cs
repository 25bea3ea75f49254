namespace VELMEDOR.Core.View;

/// <summary>
/// A view as the view models see it: the members of a WPF Window, without WPF types.
/// </summary>
public interface IViewBase : IDisposable
{
    object DataContext { get; set; }
    bool? DialogResult { get; set; }
    bool? ShowDialog();
    void Show();
    void Hide();
    void Close();
    string Title { get; set; }
    double Left { get; set; }
    double Top { get; set; }
    double Width { get; set; }
    double Height { get; set; }
}

/// <summary>
/// A view that can tell whether its input fields hold invalid values.
/// </summary>
public interface IViewValidation
{
    bool HasValidationErrors();
}

public interface IFolderBrowserDialog
{
    bool BrowseForFolder(IViewBase parent, out string folder);
}
