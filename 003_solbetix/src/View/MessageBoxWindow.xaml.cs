/*
 * Shows a modal message dialog with up to three buttons and an optional colored icon, and records
 * which choice was made. A caller creates the window, calls Prepare with the text, title, button
 * set and icon, shows it modally and then reads GetShowResult. Prepare stores the button set in
 * mode. Each click handler maps its button through mode to a result, stores it in result and sets
 * DialogResult, which closes the modal window.
 */
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System.Windows;
using System.Windows.Media;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;
using MessageBoxResult = VELMEDOR.Core.ViewModel.MessageBoxResult;

namespace solbetix.View;

public partial class MessageBoxWindow : Window
{
    /// <summary>
    /// Holds the button set from the last Prepare call. The click handlers read it to turn a
    /// physical button into a result.
    /// </summary>
    private MessageBoxButton mode;
    /// <summary>
    /// Holds the choice made by a click. It stays unchanged if the window closes without any of the
    /// three buttons being clicked.
    /// </summary>
    private MessageBoxResult result;

    public MessageBoxWindow()
    {
        InitializeComponent();
        if ( Owner == null )
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// Meaningful only after the dialog has closed. MyMessageBoxService reads it right after
    /// ShowDialog returns.
    /// </summary>
    public MessageBoxResult GetShowResult() => result;

    /// <summary>
    /// The icons are built once and shared by every dialog. Each one parses a path geometry and
    /// fills it with a single solid brush.
    /// </summary>
    private static readonly ImageSource errorIcon = new DrawingImage( new GeometryDrawing( Brushes.Red, new Pen(), Geometry.Parse( "M12,2C17.53,2 22,6.47 22,12C22,17.53 17.53,22 12,22C6.47,22 2,17.53 2,12C2,6.47 6.47,2 12,2M15.59,7L12,10.59L8.41,7L7,8.41L10.59,12L7,15.59L8.41,17L12,13.41L15.59,17L17,15.59L13.41,12L17,8.41L15.59,7Z" ) ) );
    private static readonly ImageSource warnIcon = new DrawingImage( new GeometryDrawing( Brushes.Orange, new Pen(), Geometry.Parse( "M13 14H11V9H13M13 18H11V16H13M1 21H23L12 2L1 21Z" ) ) );
    private static readonly ImageSource questionIcon = new DrawingImage( new GeometryDrawing( Brushes.LightSkyBlue, new Pen(), Geometry.Parse( "M15.07,11.25L14.17,12.17C13.45,12.89 13,13.5 13,15H11V14.5C11,13.39 11.45,12.39 12.17,11.67L13.41,10.41C13.78,10.05 14,9.55 14,9C14,7.89 13.1,7 12,7A2,2 0 0,0 10,9H8A4,4 0 0,1 12,5A4,4 0 0,1 16,9C16,9.88 15.64,10.67 15.07,11.25M13,19H11V17H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12C22,6.47 17.5,2 12,2Z" ) ) );
    private static readonly ImageSource infoIcon = new DrawingImage( new GeometryDrawing( Brushes.DodgerBlue, new Pen(), Geometry.Parse( "M13,9H11V7H13M13,17H11V11H13M12,2A10,10 0 0,0 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2Z" ) ) );

    /// <summary>
    /// None maps to null, which Prepare takes as a request to hide the icon. Any value outside the
    /// five handled ones throws.
    /// </summary>
    private static ImageSource GetIconImageSource( MessageBoxImage icon )
    {
        return icon switch
        {
            MessageBoxImage.None => null!,
            MessageBoxImage.Error => errorIcon,
            MessageBoxImage.Question => questionIcon,
            MessageBoxImage.Warning => warnIcon,
            MessageBoxImage.Information => infoIcon,
            _ => throw new ArgumentOutOfRangeException( nameof(icon), icon, null ),
        };
    }

    public void Prepare( string message, string title, MessageBoxButton button, MessageBoxImage image )
    {
        mode = button;

        Title = title;
        // Messages of 500 characters or more are cut to their first 500 characters plus a trailing
        // " ...". For example, a 700-character message shows 500 characters and the marker.
        MessageBoxText.Text = message.Length < 500 ? message : $"{message[ ..500 ]} ...";

        // Button1 is the default (Enter) button in every set. Where a set has a Cancel choice, the
        // last visible button is the cancel (Esc) button. YesNo has no cancel button.
        switch ( button )
        {
            case MessageBoxButton.OK:
                Button1.Content = "OK";
                Button1.IsDefault = true;
                Button2.Visibility = Visibility.Collapsed;
                Button3.Visibility = Visibility.Collapsed;
                break;
            case MessageBoxButton.OKCancel:
                Button1.Content = "OK";
                Button1.IsDefault = true;
                Button2.Content = "Abbrechen";
                Button2.Background = Brushes.Gray;
                Button2.IsCancel = true;
                Button3.Visibility = Visibility.Collapsed;
                break;
            case MessageBoxButton.YesNoCancel:
                Button1.Content = "Ja";
                Button1.Background = Brushes.ForestGreen;
                Button1.IsDefault = true;
                Button2.Content = "Nein";
                Button3.Content = "Abbrechen";
                Button3.Background = Brushes.Gray;
                Button3.IsCancel = true;
                break;
            case MessageBoxButton.YesNo:
                Button1.Content = "Ja";
                Button1.Background = Brushes.ForestGreen;
                Button1.IsDefault = true;
                Button2.Content = "Nein";
                Button3.Visibility = Visibility.Collapsed;
                break;
            default:
                throw new ArgumentOutOfRangeException( nameof(button), button, null );
        }

        ImageSource imageSource = GetIconImageSource( image );
        if ( imageSource == null )
        {
            MessageBoxIcon.Visibility = Visibility.Collapsed;
        }
        else
        {
            MessageBoxIcon.Source = imageSource;
        }
    }

    // Button 1
    private void Button1_Click( object sender, RoutedEventArgs e )
    {
        // In the OK and OKCancel sets Button1 means OK, and in the two Yes/No sets it means Yes.
        result = mode switch
        {
            MessageBoxButton.OK or MessageBoxButton.OKCancel => MessageBoxResult.OK,
            MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo => MessageBoxResult.Yes,
            _ => result
        };

        // Setting DialogResult closes a window opened with ShowDialog. The actual choice lives in
        // result, so true is set for every button, including Cancel.
        DialogResult = true;
    }

    // Button 2
    private void Button2_Click( object sender, RoutedEventArgs e )
    {
        // Button2 means Cancel in OKCancel and No in the Yes/No sets. In OK mode it is collapsed,
        // and result is left as it is.
        result = mode switch
        {
            MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo => MessageBoxResult.No,
            _ => result
        };

        DialogResult = true;
    }

    // Button 3
    private void Button3_Click( object sender, RoutedEventArgs e )
    {
        // Button3 is visible only in YesNoCancel, where it is the cancel button.
        result = MessageBoxResult.Cancel;
        DialogResult = true;
    }
}
