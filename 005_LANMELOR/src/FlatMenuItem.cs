/*
 * A templated control used as a flat menu entry: it shows Label (also reachable as Header),
 * ShortcutText and an Icon, and runs Command with CommandParameter when the template's
 * PART_FlatMenuItemButton is clicked or Enter is released. The command runs only when it is set
 * and CanExecute returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LANMELOR
{
  public class FlatMenuItem : Control
  {
    public static readonly DependencyProperty LabelProperty;
    public static readonly DependencyProperty ShortcutTextProperty;
    public static readonly DependencyProperty IconProperty;
    public static readonly DependencyProperty IconSizeProperty;
    public static readonly DependencyProperty CommandProperty;
    public static readonly DependencyProperty CommandParameterProperty;

    /// <summary>
    /// Raised after every button click, whether or not the command ran; the Enter key path does not
    /// raise it.
    /// </summary>
    public event EventHandler CommandWasExecuted;

    static FlatMenuItem()
    {
      FlatMenuItem.LabelProperty = DependencyProperty.Register(nameof (Label), typeof (string), typeof (FlatMenuItem), new PropertyMetadata((object) null));
      FlatMenuItem.ShortcutTextProperty = DependencyProperty.Register(nameof (ShortcutText), typeof (string), typeof (FlatMenuItem), new PropertyMetadata((object) null));
      FlatMenuItem.IconProperty = DependencyProperty.Register(nameof (Icon), typeof (object), typeof (FlatMenuItem), new PropertyMetadata((object) null));
      // Icon size defaults to 16 device-independent units.
      FlatMenuItem.IconSizeProperty = DependencyProperty.Register("IconSize", typeof (double), typeof (FlatMenuItem), new PropertyMetadata((object) 16.0));
      FlatMenuItem.CommandProperty = DependencyProperty.Register(nameof (Command), typeof (ICommand), typeof (FlatMenuItem));
      FlatMenuItem.CommandParameterProperty = DependencyProperty.Register(nameof (CommandParameter), typeof (object), typeof (FlatMenuItem));
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (FlatMenuItem), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (FlatMenuItem)));
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // A template without the button is tolerated; clicks then do nothing, while Enter still runs
      // the command.
      if (!(this.GetTemplateChild("PART_FlatMenuItemButton") is Button templateChild))
        return;
      templateChild.Click += new RoutedEventHandler(this.Button_Click);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      this.ExecuteCommand();
      EventHandler wasExecuted = this.CommandWasExecuted;
      if (wasExecuted == null)
        return;
      wasExecuted((object) this, EventArgs.Empty);
    }

    protected override void OnPreviewKeyUp(KeyEventArgs e)
    {
      // Enter is marked handled so it goes no further; any other key falls through to the base
      // handling.
      if (e.Key == Key.Return)
      {
        this.ExecuteCommand();
        e.Handled = true;
      }
      else
        base.OnPreviewKeyUp(e);
    }

    protected void ExecuteCommand()
    {
      // A null Command or a false CanExecute ends the call without running anything.
      if (!(this.Command?.CanExecute(this.CommandParameter) ?? false))
        return;
      this.Command.Execute(this.CommandParameter);
    }

    public string Label
    {
      get => (string) this.GetValue(FlatMenuItem.LabelProperty);
      set => this.SetValue(FlatMenuItem.LabelProperty, (object) value);
    }

    /// <summary>
    /// Header is a plain alias of Label, not a dependency property of its own, so it cannot be a
    /// binding target.
    /// </summary>
    public string Header { get => this.Label; set => this.Label = value; }

    public string ShortcutText
    {
      get => (string) this.GetValue(FlatMenuItem.ShortcutTextProperty);
      set => this.SetValue(FlatMenuItem.ShortcutTextProperty, (object) value);
    }

    public object Icon
    {
      get => this.GetValue(FlatMenuItem.IconProperty);
      set => this.SetValue(FlatMenuItem.IconProperty, (object) value);
    }

    public double IconSize
    {
      get => (double) this.GetValue(FlatMenuItem.IconSizeProperty);
      set => this.SetValue(FlatMenuItem.IconSizeProperty, (object) value);
    }

    public ICommand Command
    {
      get => (ICommand) this.GetValue(FlatMenuItem.CommandProperty);
      set => this.SetValue(FlatMenuItem.CommandProperty, (object) value);
    }

    public object CommandParameter
    {
      get => this.GetValue(FlatMenuItem.CommandParameterProperty);
      set => this.SetValue(FlatMenuItem.CommandParameterProperty, value);
    }
  }
}
