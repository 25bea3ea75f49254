/*
 * Lets the user pick a folder with the Microsoft.Win32 OpenFolderDialog, owned by the parent when
 * it is a WPF Window and shown without an owner otherwise.
 */
using Microsoft.Win32; 
using System.Windows; 
using solbetix.ViewModel; 
using VELMEDOR.Core.View;

namespace solbetix.View
{
    internal class WpfFolderBrowserDialog : IFolderBrowserDialog
    {
        public bool BrowseForFolder(IViewBase parent, out string folder)
        {
            var dlg = new OpenFolderDialog(); 
            bool? result;
            if (parent is Window window )
                result = dlg.ShowDialog(window);
            else 
                result = dlg.ShowDialog();
            // Cancelling yields false or null; both return false with an empty folder, because the
            // out parameter must always be assigned.
            if (result == true)
            {
                folder = dlg.FolderName;
                return true;
            }
            folder = string.Empty;
            return false;
        }
    }
}
