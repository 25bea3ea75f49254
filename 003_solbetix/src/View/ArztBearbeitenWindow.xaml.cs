/*
 * Window code-behind that loads its XAML and keeps the Space key out of KürzelTextBox.
 */
using System.Windows.Input;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View;

/// <summary>
/// Interaction logic for ArztBearbeitenWindow.xaml
/// </summary>
public partial class ArztBearbeitenWindow : IViewBase
{
    public ArztBearbeitenWindow()
    {
        InitializeComponent();            
    }      

    public void Dispose()
    {

    }

    private void KürzelTextBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handling PreviewKeyDown stops the keystroke before the text box can insert a space.
        if (e.Key == Key.Space) e.Handled = true;
    }
}
