/*
 * Shows the Win32 save and open dialogs through one helper. A parent owns the dialog only when it
 * is a WPF Window. Both methods return true only when the user confirmed, and then give the chosen
 * path.
 */
using System.Windows;
using Microsoft.Win32;
using VELMEDOR.Core.View;

namespace VELMEDOR.Core;

public interface IFileDialogService
{
    bool SaveFile(IViewBase parent, string filter, string defaultFileName, out string fileName);
    bool OpenFile(IViewBase parent, string filter, out string fileName);
}

public class DefaultFileDialogService : IFileDialogService
{
    public bool SaveFile(IViewBase parent, string filter, string defaultFileName, out string fileName)
    {
        return Show(new SaveFileDialog { Filter = filter, FileName = defaultFileName }, parent, out fileName);
    }

    public bool OpenFile(IViewBase parent, string filter, out string fileName)
    {
        return Show(new OpenFileDialog { Filter = filter }, parent, out fileName);
    }

    private static bool Show(FileDialog dialog, IViewBase parent, out string fileName)
    {
        // ShowDialog returns a bool?, and comparing with true turns both null and false into
        // false.
        bool result = (parent is Window owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
        // On cancel, the out parameter is null rather than the dialog's file name.
        fileName = result ? dialog.FileName : null;
        return result;
    }
}
