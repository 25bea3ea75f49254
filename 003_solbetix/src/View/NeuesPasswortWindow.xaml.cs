/*
 * Whenever either password box changes, copies both boxes into a ChangePasswordViewModel, so the
 * view model always has the current pair. The view model is taken from DataContext on first use
 * and kept until Dispose.
 */
#nullable disable
using System;
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class NeuesPasswortWindow : Window, IViewBase
{
   private ViewModel.ChangePasswordViewModel vm;

   public NeuesPasswortWindow()
   {
      InitializeComponent();
   }

   private void PwBox_OnPasswordChanged(object sender, EventArgs e)
   {
      if (vm == null)
      {
         vm = DataContext as ViewModel.ChangePasswordViewModel;
      }
      // If DataContext is not that type, the change is ignored.
      if (vm == null) return;
      
      vm.Password1 = PwBox1.Password;
      vm.Password2 = PwBox2.Password;
   }

   public void Dispose()
   {
      vm = null;
   }
}
