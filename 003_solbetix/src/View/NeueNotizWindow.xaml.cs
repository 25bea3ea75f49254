/*
 * Window for entering a new note, whose text box expands short words into stored text snippets. On
 * each key release it looks up the word before the caret through TextbausteinService and, if a
 * snippet exists, shows a popup hint near the caret. Pressing Tab replaces that word with the
 * snippet. The window also releases mouse capture taken by its calendar.
 */
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.View;

public partial class NeueNotizWindow : IViewBase
{
    private readonly TextbausteinService tbService;

    public NeueNotizWindow()
    {
        InitializeComponent();
        tbService = ServiceLocator.Get< TextbausteinService >( false );
    }

    public void Dispose()
    {
    }

    // Popup mit Hinweis auf einen Textbaustein zeigen
    private void TbHintAnzeigen( bool zeigen )
    {
        // Anchors the popup to the rectangle of the character at the caret. The position is
        // recomputed on every call, so the hint follows typing.
        TbHintPopup.PlacementRectangle = EditTextBox.GetRectFromCharacterIndex( EditTextBox.SelectionStart );
        TbHintPopup.IsOpen = zeigen;
    }

    /// <summary>
    /// Returns the text from the last delimiter (space, line break, period, semicolon, colon or
    /// comma) up to the caret. For example, "Gruß mfg" with the caret at 8 walks back to the space
    /// at index 4 and returns "mfg". An active selection, or a caret right after a delimiter, gives
    /// an empty string.
    /// </summary>
    private string GetWordAtCursor()
    {
        if ( EditTextBox.SelectionLength > 0 )
            return string.Empty;

        string text = EditTextBox.Text;
        if ( string.IsNullOrEmpty( text ) )
            return string.Empty;

        int end = EditTextBox.SelectionStart;
        int start = end;
        // If no delimiter comes before the caret, the loop runs down to index 0 and the word
        // starts at the beginning of the text.
        while ( start > 0 )
        {
            start--;
            char ch = text[ start ];
            if ( ch == ' ' || ch == '\r' || ch == '\n' || ch == '.' || ch == ';' || ch == ':' || ch == ',' )
            {
                start++;
                break;
            }
        }
        if ( start == end )
            return string.Empty;

        return text[ start..end ];
    }

    // Wenn die Tabulatortaste gedrückt wird, prüfen, ob auf dem aktuellen Wort
    // ein Textbaustein liegt, dann diesen einfügen und den Fokus bleiben lassen.
    private void EditTextBox_OnPreviewKeyDown( object sender, System.Windows.Input.KeyEventArgs e )
    {
        // While Alt is held, WPF reports Key.System and puts the real key into SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        if ( key == System.Windows.Input.Key.Tab )
        {
            // Tab is swallowed whether or not a snippet is found, so it never moves focus away
            // from the text box.
            e.Handled = true;

            // Textbaustein suchen und einfügen
            string word = GetWordAtCursor();
            if ( tbService.TryGetTextbaustein( word, out string tb ) )
            {
                int originalCursor = EditTextBox.SelectionStart;
                // Selects the word just before the caret and replaces it with the snippet. For
                // example, with the caret at 8, the word "mfg" (3 characters) and a 20-character
                // snippet, the caret ends at 8 + 20 - 3 = 25, which is the end of the inserted
                // text.
                EditTextBox.SelectionStart = originalCursor - word.Length;
                EditTextBox.SelectionLength = word.Length;
                EditTextBox.SelectedText = tb;
                EditTextBox.SelectionStart = originalCursor + tb.Length - word.Length;
                EditTextBox.SelectionLength = 0;
            }
        }
    }

    // Bei Eingabe Hinweis auf Textbaustein anzeigen. Die Möglichkeit, Textbausteine einzufügen,
    // bleibt bestehen, wenn der Popup angezeigt wird.
    private void EditTextBox_OnPreviewKeyUp( object sender, System.Windows.Input.KeyEventArgs e )
    {
        bool hintAngezeigt = false;

        // The finally block closes the popup on every early return and opens it only when a
        // snippet was found.
        try
        {
            if ( EditTextBox.SelectionLength > 0 )
                return;

            string word = GetWordAtCursor();
            if ( string.IsNullOrEmpty( word ) )
                return;

            if ( tbService.TryGetTextbaustein( word, out string tb ) )
            {
                TbHintTextBlock.Text = $"<Tab> = {tb}";
                hintAngezeigt = true;
            }

        }
        finally
        {
            TbHintAnzeigen( hintAngezeigt );
        }
    }

    /// <summary>
    /// When a calendar day button or the calendar item takes mouse capture, it is released at once.
    /// This way a following click elsewhere in the window reaches its target directly.
    /// </summary>
    private void Calendar_OnGotMouseCapture( object sender, System.Windows.Input.MouseEventArgs e )
    {
        if ( e.OriginalSource is System.Windows.UIElement element
             && ( element is System.Windows.Controls.Primitives.CalendarDayButton
                  || element is System.Windows.Controls.Primitives.CalendarItem
                )
           )
        {
            element.ReleaseMouseCapture();
        }
    }
}
