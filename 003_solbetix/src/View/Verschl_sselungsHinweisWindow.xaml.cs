/*
 * A dialog that, on its first load, renders the view model's HTML into HtmlPanel through
 * HtmlToXaml.
 */
using System.Windows;
using solbetix.ViewModel;
using solbetix.Util;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class VerschlüsselungsHinweisWindow : Window, IViewBase
{
    public VerschlüsselungsHinweisWindow()
    {
        InitializeComponent();
    }

    public void Dispose()
    {
    }

    private void VerschlüsselungsHinweisWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        this.Loaded -= VerschlüsselungsHinweisWindow_OnLoaded;

        if (this.DataContext is VerschlüsselungsHinweisViewModel vm)
        {
            // The panel is emptied first so that only the converted HTML shows. Nothing is
            // rendered if DataContext is not that view model.
            HtmlPanel.Children.Clear();
            HtmlToXaml.AddHtmlContentToControl(HtmlPanel, vm.Html);
        }
    }
}
