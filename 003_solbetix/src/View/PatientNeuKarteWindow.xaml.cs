/*
 * Exposes this new-patient window through IViewBase, with each interface member forwarding to the
 * window member of the same name, and through IViewValidation so callers can check the input
 * before accepting it. Dispose has an empty body and does no cleanup.
 */
using VELMEDOR.Core.View;
using System.Windows;

namespace solbetix.View
{
  public partial class PatientNeuKarteWindow: IViewBase, System.IDisposable, IViewValidation
  {
    public PatientNeuKarteWindow()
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
    /// The only check made here is TextBoxGebDat.HasInvalidDate, so any other input error on this
    /// window goes unreported by this method.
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
