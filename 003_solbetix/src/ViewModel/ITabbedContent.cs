using System.Windows.Media;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// A view model shown as a tab page of the main window.
    /// </summary>
    public interface ITabbedContent
    {
        string HeaderText { get; }
        ImageSource HeaderIcon { get; }
        RelayCommand CloseCommand { get; }

        /// <summary>Called by the host when the page is added.</summary>
        void SetTabbedContentHost(ITabbedContentHost contentHost);

        /// <summary>Called by the host each time the page becomes the selected tab.</summary>
        void NotifyTabActivated();
    }

    /// <summary>
    /// The owner of the tab pages (the main view model).
    /// </summary>
    public interface ITabbedContentHost
    {
        /// <summary>The main window; parent of the dialogs a page opens.</summary>
        IViewBase View { get; }

        /// <summary>
        /// Opens the patient's tab, or selects it when it is already open.
        /// </summary>
        /// <param name="aktivieren">false leaves the current tab selected (when many are opened at once)</param>
        /// <param name="neuLaden">true reloads an already open tab</param>
        void PatientAnzeigen(int patientId, bool aktivieren, bool neuLaden);

        void CloseTabPage(ITabbedContent content);

        void ShowNotification(string text);
    }
}
