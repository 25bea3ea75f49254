/*
 * User control hosted in a Popup; whenever one of its menu commands reports it ran, it asks
 * FindParent for a Popup and closes any it gets.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace solbetix.View
{
    public partial class MainMenuPopup : UserControl
    {
        public MainMenuPopup()
        {
            InitializeComponent();
        }

        private void MainMenuCommandWasExecuted(object sender, System.EventArgs e)
        {
            Popup popup = this.FindParent<Popup>(this);
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }
    }
}
