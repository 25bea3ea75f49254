/*
 * Code-behind for a WPF window with no logic of its own beyond loading its markup. Its IViewBase
 * members forward to the matching Window members, so the window can be driven through that
 * interface.
 */
using System;
using System.Printing;
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View
{
  public partial class StatistikDruckenWindow : Window, IDisposable, IViewBase {
                            
    public StatistikDruckenWindow() {
      InitializeComponent();
    }

    #region IDisposable Support
    /// <summary>
    /// Nothing to release, since the window keeps no subscriptions or resources in code.
    /// </summary>
    public void Dispose() {        
    }    
    #endregion

#region Implementation of IViewBase
    void IViewBase.Show() {
      base.Show();
    }

    void IViewBase.Hide() {
      base.Hide();
    }

    void IViewBase.Close() {
      base.Close();
    }

    bool? IViewBase.ShowDialog() {
      return base.ShowDialog();
    }

    /// <summary>
    /// Setting this is only valid while the window is open through ShowDialog, and WPF rejects it
    /// otherwise.
    /// </summary>
    bool? IViewBase.DialogResult {
      get => base.DialogResult;
      set => base.DialogResult = value;
    }

    object IViewBase.DataContext {
      get => DataContext;
      set => DataContext = value;
    }

    string IViewBase.Title {
      get => Title;
      set => Title = value;
    }

    double IViewBase.Left {
      get => Left;
      set => Left = value;
    }

    double IViewBase.Top {
      get => Top;
      set => Top = value;
    }

    double IViewBase.Width {
      get => Width;
      set => Width = value;
    }

    double IViewBase.Height {
      get => Height;
      set => Height = value;
    }
#endregion
  }
}
