/*
 * Builds the window from its markup and holds nothing, so Dispose has nothing to release.
 */
#nullable disable
using System.Windows;
using VELMEDOR.Core.View;

namespace solbetix.View;

public partial class NeueAbrechnungWindow : Window, IViewBase
{
   public NeueAbrechnungWindow()
   {
      InitializeComponent();
   }

   public void Dispose() { }
}
