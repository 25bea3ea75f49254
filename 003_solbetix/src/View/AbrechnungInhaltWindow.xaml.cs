using System.Windows;
using VELMEDOR.Core.View;
using System.Windows.Controls;

namespace solbetix.View;

/// <summary>
/// Interaction logic for AbrechnungInhaltWindow.xaml
/// </summary>
public partial class AbrechnungInhaltWindow : IViewBase
{
    public AbrechnungInhaltWindow()
    {
        InitializeComponent();            
    }      

    public void Dispose()
    {

    }

    /// <summary>
    /// Runs on every selection change, so the selected entry is brought into view however it was
    /// selected.
    /// </summary>
    private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        //if listbox.selecteditem not null, scroll into view
        if (InhaltListBox.SelectedItem != null)
        {
            InhaltListBox.ScrollIntoView(InhaltListBox.SelectedItem);
        }
    }
}
