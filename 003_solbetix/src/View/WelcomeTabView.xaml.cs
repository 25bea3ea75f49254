using System.Windows.Controls;

namespace solbetix.View;

/// <summary>
/// Interaction logic for WelcomeTabView.xaml
/// </summary>
public partial class WelcomeTabView : UserControl
{
    /// <summary>
    /// Content and bindings come entirely from the XAML markup.
    /// </summary>
    public WelcomeTabView()
    {
        InitializeComponent();
    }
}
