/*
 * Lets callers show, hide, close, run modally and read or set the dialog result, data context,
 * title and position of this XAML-defined window through the IViewBase interface, without knowing
 * its concrete type. Each explicit interface member forwards directly to the window's own member
 * of the same name. Dispose is empty, so disposing the window neither closes it nor releases
 * anything.
 */
using VELMEDOR.Core.View;
using System.Windows;

namespace solbetix.View
{
  public partial class OptionalMessageWindow: IViewBase, System.IDisposable
  {
    public OptionalMessageWindow()
    {
      InitializeComponent();
    }

    #region IDisposable 

    public void Dispose()
    {
    }

    #endregion IDisposable 

    void IViewBase.Show()
    {
      Show();
    }

    void IViewBase.Hide()
    {
      Hide();
    }

    void IViewBase.Close()
    {
      Close(); 
    }

    bool? IViewBase.ShowDialog()
    {
      return ShowDialog();
    }

    /// <summary>
    /// Setting this through the interface sets the window's DialogResult, which in WPF closes a
    /// window opened with ShowDialog and throws for one opened with Show.
    /// </summary>
    bool? IViewBase.DialogResult
    {
      get { return DialogResult; }
      set { DialogResult = value; }
    }

    object IViewBase.DataContext
    {
      get { return DataContext; }
      set { DataContext = value; }
    }

    string IViewBase.Title
    {
      get { return Title; }
      set { Title = value; }
    }

    double IViewBase.Left
    {
      get
      {
        return Left;
      }
      set
      {
        Left = value;
      }
    }

    double IViewBase.Top
    {
      get
      {
        return Top;
      }
      set
      {
      Top = value;
      }
    }

    double IViewBase.Width
    {
      get
      {
        return Width;
      }
      set
      {
        Width = value;
      }
    }

    double IViewBase.Height
    {
      get
      {
        return Height;
      }
      set
      {
        Height = value;
      }
    }

  }
}
