using System.Windows;

namespace solbetix.View;

/// <summary>
/// Asks for one value: the caller sets the question in FrageTextBlock and reads the answer from
/// TextBox after ShowDialog returned true.
/// </summary>
public partial class WertAbfragenDialog : Window
{
    public WertAbfragenDialog()
    {
        InitializeComponent();
    }

    private void OkButton_OnClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
