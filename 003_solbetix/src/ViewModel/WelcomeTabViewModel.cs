/*
 * Holds a greeting built from the user name and the ITabbedContent members of a closable tab with
 * a fixed header and no icon. SetTabbedContentHost must run before CloseCommand executes, because
 * closing asks that host to remove this tab.
 */
using System.Windows.Media;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// The tab shown after login, until the user opens something else.
    /// </summary>
    public class WelcomeTabViewModel : ViewModelBase, ITabbedContent
    {
        private ITabbedContentHost host;

        public WelcomeTabViewModel(string benutzerName)
        {
            Begrüßung = "Willkommen, " + benutzerName + "!";
            CloseCommand = new RelayCommand(_ => host.CloseTabPage(this));
        }

        public string Begrüßung { get; }

        public string HeaderText => "Willkommen";
        public ImageSource HeaderIcon => null;
        public RelayCommand CloseCommand { get; }

        public void SetTabbedContentHost(ITabbedContentHost contentHost)
        {
            host = contentHost;
        }

        /// <summary>
        /// The content never changes, so activation has nothing to refresh.
        /// </summary>
        public void NotifyTabActivated()
        {
        }
    }
}
