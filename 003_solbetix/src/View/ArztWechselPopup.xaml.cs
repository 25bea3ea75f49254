/*
 * Popup control that exposes a bindable ICommand, ArztWechselCommand, whose value is stored in a
 * registered dependency property so owners can bind a command to it.
 */
using System.Windows;
using System.Windows.Input;

namespace solbetix.View;

/// <summary>
/// Interaction logic for ArztWechselPopup.xaml
/// </summary>
public partial class ArztWechselPopup
{
    /// <summary>
    /// Registered without metadata, so the default value is null and no change callback runs.
    /// </summary>
    public static readonly DependencyProperty ArztWechselCommandProperty = DependencyProperty.Register(nameof(ArztWechselCommand), typeof(ICommand), typeof(ArztWechselPopup));

    public ArztWechselPopup()
    {
        InitializeComponent();
    }

    public ICommand? ArztWechselCommand
    {
        get { return (ICommand)GetValue(ArztWechselCommandProperty); }
        set { SetValue(ArztWechselCommandProperty, value); }
    }
}
