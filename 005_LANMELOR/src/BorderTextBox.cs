/*
 * A text box with a label and an empty-input hint that can also act as a typing aid for times and
 * dates. The constructor registers handlers that run even for handled events: key presses,
 * keyboard focus, Loaded and text changes. On Return the key handler first commits the binding and
 * caps the line count. Then, in TimeInputMode or DateInputMode, it pads digits into "HH:" or
 * "dd.MM." form as the user types at the end of the text. TimeInputMode is checked first, so with
 * both set only the time rules apply.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LANMELOR
{
  public class BorderTextBox : TextBox  // TextBox mit Rahmen und Label, lässt sich als Zeit/ Datum eingeben.
  {
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(string), typeof(BorderTextBox));
    public static readonly DependencyProperty EmptyHintTextProperty = DependencyProperty.Register(nameof(EmptyHintText), typeof(string), typeof(BorderTextBox));
    public static readonly DependencyProperty EmptyHintTextVisibilityProperty = DependencyProperty.Register(nameof(EmptyHintTextVisibility), typeof(Visibility), typeof(BorderTextBox));

    static BorderTextBox()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BorderTextBox), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (BorderTextBox)));
    }

    public BorderTextBox()
    {
      this.AddHandler(UIElement.PreviewKeyDownEvent, (Delegate) new KeyEventHandler(this.PreviewKeyDownHandler), true);
      this.AddHandler(UIElement.GotKeyboardFocusEvent, (Delegate) new RoutedEventHandler(BorderTextBox.SelectAllText), true);
      this.AddHandler(FrameworkElement.LoadedEvent, (Delegate) new RoutedEventHandler(this.TbLoaded), true);
      this.AddHandler(TextBoxBase.TextChangedEvent, (Delegate) new TextChangedEventHandler(this.TextChangedHandler), true);
      // SelectAllOnFocus is a plain CLR property, so it cannot be a binding target; it starts out
      // true.
      this.SelectAllOnFocus = true;
    }

    /// <summary>
    /// With EmptyHintText "Name", clearing the text makes the hint Visible, and typing any
    /// character collapses it.
    /// </summary>
    private void TextChangedHandler(object sender, TextChangedEventArgs e) => this.EmptyHintTextVisibility = string.IsNullOrEmpty(this.Text) && !string.IsNullOrEmpty(this.EmptyHintText) ? Visibility.Visible : Visibility.Collapsed;

    private void TbLoaded(object sender, RoutedEventArgs e)
    {
      // Only boxes with MinLines other than 0 get the visibility toggle below.
      if (this.MinLines == 0)
        return;
      UIElement uiElement = this.GetTemplateChild("PART_ContentHost") as UIElement;
      if (uiElement == null)
        return;
      uiElement.Visibility = Visibility.Hidden;
      uiElement.Visibility = Visibility.Visible;
    }

    private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
    {
      // Return pushes the current text to the bound source first, even when the key is then
      // swallowed below.
      if (e.Key == Key.Return)
        this.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
      // Once the box holds MaxLines lines, Return is swallowed so no further line can be added; a
      // MaxLines of 0 or less means no cap here.
      if (e.Key == Key.Return && this.MaxLines > 0 && this.LineCount >= this.MaxLines)
      {
        e.Handled = true;
      }
      else
      {
        Key key = e.Key;
        // Number-pad digits are folded into the main-row digit keys so the range checks below
        // treat both rows alike; the raw e.Key is still used for Alt+T and for the period check.
        switch (key)
        {
          case Key.NumPad0:
            key = Key.D0;
            break;
          case Key.NumPad1:
            key = Key.D1;
            break;
          case Key.NumPad2:
            key = Key.D2;
            break;
          case Key.NumPad3:
            key = Key.D3;
            break;
          case Key.NumPad4:
            key = Key.D4;
            break;
          case Key.NumPad5:
            key = Key.D5;
            break;
          case Key.NumPad6:
            key = Key.D6;
            break;
          case Key.NumPad7:
            key = Key.D7;
            break;
          case Key.NumPad8:
            key = Key.D8;
            break;
          case Key.NumPad9:
            key = Key.D9;
            break;
        }
        if (this.TimeInputMode)
        {
          // Alt+T arrives as Key.System with the letter in SystemKey, and only Alt on its own
          // counts; it fills in the current time.
          if (e.Key == Key.System && e.SystemKey == Key.T && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
          {
            this.Text = DateTime.Now.ToString("HH:mm");
            e.Handled = true;
          }
          else
          {
            // The completion rules act only when the caret is at the end and at most one character
            // is selected; edits in the middle are left to the TextBox.
            if (this.SelectionLength > 1 || this.SelectionStart < this.Text.Length)
              return;
            string d = this.Text.Length != 0 ? this.Text.Last<char>().ToString((IFormatProvider) CultureInfo.InvariantCulture) : string.Empty;
            // A period typed straight after a colon is dropped, so "07:" followed by "." stays
            // "07:".
            if (e.Key == Key.OemPeriod && d == ":")
            {
              e.Handled = true;
            }
            else
            {
              switch (this.SelectionStart)
              {
                case 0:
                  // An hour cannot begin with 3 to 9, so typing 7 into an empty box gives "07:"
                  // and the key itself is swallowed.
                  if (key >= Key.D3 && key <= Key.D9)
                  {
                    e.Handled = true;
                    this.Text = this.Text + "0" + ((char) ('0' + (key - Key.D0))).ToString() + ":";
                    this.SelectionStart = this.Text.Length + 1;
                    return;
                  }
                  return;
                case 1:
                  // The second hour digit closes the hour: "1" then 4 gives "14:". Other keys pass
                  // through unchanged.
                  if (key < Key.D0 || key > Key.D9)
                    return;
                  e.Handled = true;
                  this.Text = this.Text + ((char) ('0' + (key - Key.D0))).ToString() + ":";
                  this.SelectionStart = this.Text.Length + 1;
                  return;
                default:
                  return;
              }
            }
          }
        }
        else
        {
          if (!this.DateInputMode)
            return;
          // Alt+T fills in today's date in day.month.year form.
          if (e.Key == Key.System && e.SystemKey == Key.T && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
          {
            this.Text = DateTime.Today.ToString("dd.MM.yyyy");
            e.Handled = true;
          }
          else if (key == Key.Left && this.SelectionLength == 10 && this.SelectionStart == 0)
          {
            // Left with the full ten-character date selected narrows the selection to the day,
            // characters 0 and 1.
            e.Handled = true;
            this.SelectionStart = 0;
            this.SelectionLength = 2;
          }
          else if (key == Key.Right && this.SelectionLength == 2 && this.SelectionStart == 0)
          {
            // Right with the day selected moves the selection to the month, characters 3 and 4.
            e.Handled = true;
            this.SelectionStart = 3;
            this.SelectionLength = 2;
          }
          else
          {
            if (this.SelectionLength > 1 || this.SelectionStart < this.Text.Length)
              return;
            string d = this.Text.Length != 0 ? this.Text.Last<char>().ToString((IFormatProvider) CultureInfo.InvariantCulture) : string.Empty;
            // Comma, number-pad decimal and period all count as the date separator; the key is
            // swallowed and at most a "." is written.
            if (key == Key.OemComma || key == Key.Decimal || key == Key.OemPeriod)
            {
              e.Handled = true;
              // Two dots mean both separators are already there, so further separator keys are
              // ignored.
              if (this.Text.Count<char>((Func<char, bool>) (c => c == '.')) >= 2)
                return;
              if (d != ".")
              {
                // The caret is read before the text changes and is set one past the new dot
                // afterwards; each padding branch adds one more for its inserted 0.
                int selectionStart = this.SelectionStart;
                // A single-digit day is padded: "5" gives "05." with the caret at 3.
                if (selectionStart == 1 && this.Text.Length == 1)
                {
                  this.Text = "0" + this.Text + ".";
                  ++selectionStart;
                }
                else if (selectionStart == 4 && this.Text.Length == 4)
                {
                  // A single-digit month is padded: "12.3" gives "12.03." with the caret at 6.
                  this.Text = this.Text.Substring(0, 3) + "0" + this.Text.Substring(3, 1) + ".";
                  ++selectionStart;
                }
                else
                  this.Text = this.Text.Insert(selectionStart, ".");
                this.SelectionStart = selectionStart + 1;
              }
            }
            else
            {
              switch (this.SelectionStart)
              {
                case 0:
                  // A day cannot begin with 4 to 9, so 7 gives "07."; 0 to 3 are typed normally.
                  if (key >= Key.D4 && key <= Key.D9)
                  {
                    e.Handled = true;
                    this.Text = this.Text + "0" + ((char) ('0' + (key - Key.D0))).ToString() + ".";
                    this.SelectionStart = this.Text.Length + 1;
                    return;
                  }
                  break;
                case 1:
                // A second digit closes the day or month: "1" then 5 gives "15.", and "12.0" then
                // 3 gives "12.03.".
                case 4:
                  if (key >= Key.D0 && key <= Key.D9)
                  {
                    e.Handled = true;
                    this.Text = this.Text + ((char) ('0' + (key - Key.D0))).ToString() + ".";
                    this.SelectionStart = this.Text.Length + 1;
                    return;
                  }
                  break;
                case 3:
                  // 2 to 9 cannot start a month either, so "12." then 4 gives "12.04.".
                  if (key >= Key.D2 && key <= Key.D9)
                  {
                    e.Handled = true;
                    this.Text = this.Text + "0" + ((char) ('0' + (key - Key.D0))).ToString() + ".";
                    this.SelectionStart = this.Text.Length + 1;
                    return;
                  }
                  break;
              }
            }
          }
        }
      }
    }

    private static void SelectAllText(object sender, RoutedEventArgs e)
    {
      // Only focus that arrives on this text box itself selects all, and only while
      // SelectAllOnFocus is true.
      if (!(e.OriginalSource is BorderTextBox textBox) || !textBox.SelectAllOnFocus)
        return;
      textBox.SelectAll();
    }

    private void border_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Focuses the content host if the box is enabled and the host is focusable; a double click
      // also selects all the text.
      if (!(this.GetTemplateChild("PART_ContentHost") is UIElement templateChild))
        return;
      if (this.IsEnabled && templateChild.Focusable)
        templateChild.Focus();
      if (e.ClickCount != 2)
        return;
      this.SelectAll();
    }

    public bool HasInvalidDate()
    {
      // Any validation error on the control makes this return true, whichever binding raised it.
      ReadOnlyObservableCollection<ValidationError> errors = Validation.GetErrors((DependencyObject) this);
      return errors != null && errors.Any<ValidationError>();
    }

    [Category("Common")]
    public string Label
    {
      get => (string) this.GetValue(BorderTextBox.LabelProperty);
      set => this.SetValue(BorderTextBox.LabelProperty, (object) value);
    }

    [Category("Common")]
    public string EmptyHintText
    {
      get => (string) this.GetValue(BorderTextBox.EmptyHintTextProperty);
      set => this.SetValue(BorderTextBox.EmptyHintTextProperty, (object) value);
    }

    [Category("Common")]
    public bool SelectAllOnFocus { get; set; }

    public Visibility EmptyHintTextVisibility
    {
      get => (Visibility) this.GetValue(BorderTextBox.EmptyHintTextVisibilityProperty);
      private set => this.SetValue(BorderTextBox.EmptyHintTextVisibilityProperty, (object) value);
    }

    public bool DateInputMode { get; set; }

    public bool TimeInputMode { get; set; }
  }
}
