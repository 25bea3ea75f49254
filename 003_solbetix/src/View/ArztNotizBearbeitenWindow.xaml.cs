/*
 * Expands abbreviations typed in an editing text box into stored text blocks. On key release, the
 * word ending at the caret is looked up through the text block service and, if found, previewed in
 * a popup anchored at the caret. Pressing Tab then replaces that word with the stored text. Tab is
 * always marked handled in the editor.
 */
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using System;
using System.Windows;
using System.Windows.Input;
using Key = System.Windows.Input.Key;

namespace solbetix.View;

public partial class ArztNotizBearbeitenWindow : Window, IViewBase, IDisposable
{
    private readonly TextbausteinService tbService;
    public ArztNotizBearbeitenWindow()
    {
        InitializeComponent();
        tbService = ServiceLocator.Get<TextbausteinService>(false);
    }

    public void Dispose()
    {
    }

    private void TbHintAnzeigen(bool zeigen)
    {
        TbHintPopup.PlacementRectangle = EditTextBox.GetRectFromCharacterIndex(EditTextBox.SelectionStart);
        TbHintPopup.IsOpen = zeigen;
    }

    /// <summary>
    /// Walks left from the caret to the nearest space, line break, period, semicolon, colon or
    /// comma; e.g. "Dr. abc" with the caret at 7 stops at the space and returns "abc". Returns
    /// empty when text is selected, the text is empty, or the caret directly follows a separator.
    /// </summary>
    private string GetWordAtCursor()
    {
        if(EditTextBox.SelectionLength > 0)
        {
            return string.Empty; //Text ist selektiert
        }

        string input = EditTextBox.Text;
        if(string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        int pos = EditTextBox.SelectionStart;
        int start = pos;
        while(start > 0)
        {
            start--;
            char c = input[start];
            if(c == ' ' || c == '\r' || c == '\n' || c == '.' || c == ';' || c == ':' || c == ',')
            {
                // Step back over the separator so it is excluded; reaching index 0 without one
                // makes the word start at the beginning of the text.
                start++;
                break;
            }
        }

        if(start == pos)
        {
            return string.Empty;
        }

        return input.Substring(start, pos - start);
    }
    
    private void EditTextBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        const Key TabKeyUS = Key.System;
        const Key CurrentKey = Key.Tab;
        // WPF reports Key.System for some key presses and puts the real key in SystemKey, so Tab
        // is caught in that case too.
        Key realKey = e.Key == TabKeyUS ? e.SystemKey : e.Key;
        if(realKey == CurrentKey)
        {
            e.Handled = true;
            string word = GetWordAtCursor();
            if(tbService.TryGetTextbaustein(word, out var value))
            {
                int pos = EditTextBox.SelectionStart;
                // Select the word before the caret and overwrite it, then put the caret after the
                // inserted text; e.g. caret 7, word "abc", 10-character value gives caret 14.
                EditTextBox.SelectionStart = pos - word.Length;
                EditTextBox.SelectionLength = word.Length;
                EditTextBox.SelectedText = value;
                EditTextBox.SelectionStart = pos + value.Length - word.Length;
                EditTextBox.SelectionLength = 0;
            }
        }
    }

    private void EditTextBox_OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        bool zeigen = false;
        try
        {
            if(EditTextBox.SelectionLength > 0)
            {
                return; //Text ist selektiert
            }

            string word = GetWordAtCursor();
            if(string.IsNullOrEmpty(word))
            {
                return;
            }

            if(tbService.TryGetTextbaustein(word, out string? value))
            {
                TbHintTextBlock.Text = "<Tab> = " + value;
                zeigen = true;
            }
        }
        finally
        {
            // Runs on every early return as well, so the popup closes unless a match was found.
            TbHintAnzeigen(zeigen);
        }
    }
}
