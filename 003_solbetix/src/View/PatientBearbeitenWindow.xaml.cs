/*
 * Exposes this edit window through IViewBase, with every interface member forwarding to the
 * window's own member of the same name, and through IViewValidation so a caller can ask whether
 * the form holds invalid input. Dispose is empty, so disposing neither closes the window nor
 * releases resources.
 */
using VELMEDOR.Core.View;
using System.Windows;

namespace solbetix.View
{
  public partial class PatientBearbeitenWindow: IViewBase, System.IDisposable, IViewValidation
  {
    public PatientBearbeitenWindow()
    {
      InitializeComponent();
    }

    #region IDisposable 

    public void Dispose()
    {
    }

    #endregion IDisposable 

    #region IViewValidation

    /// <summary>
    /// Validation only asks TextBoxGebDat whether its date is invalid, so no other field on this
    /// form blocks the caller; a true result means at least that date is unusable.
    /// </summary>
    public bool HasValidationErrors()
    {
      return  TextBoxGebDat.HasInvalidDate(); 
    }

    #endregion IViewValidation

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
