/*
 * Print preview window. On load it takes the view model from DataContext, subscribes to its
 * preview-ready event and then calls ViewIsLoaded, so the handler is in place before a preview can
 * be reported. When the event fires, the view model's XPS document is shown fit to width. Dispose
 * reverses this and clears the page contents.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using solbetix.ViewModel;
using VELMEDOR.Core.View;

namespace solbetix.View {
    /// <summary>
    /// Interaktionslogik für EinschreibungDruckenWindow.xaml
    /// </summary>
    public partial class EinschreibungDruckenWindow : Window, IViewBase {
        /// <summary>
        /// Set only in the Loaded handler and cleared again by Dispose.
        /// </summary>
        private EinschreibungDruckenViewModel vm;

        public EinschreibungDruckenWindow() {
            InitializeComponent();
        }

        public void Dispose() {
            // If Dispose runs before Loaded, or the DataContext is another type, there is nothing
            // to release.
            if (vm == null) {
                return;
            }
            vm.VorschauDocumentVerfügbar -= VmOnVorschauDocumentVerfügbar;
            DocumentViewer.Document = null;
            // An empty callback at SystemIdle priority blocks until the dispatcher has processed
            // all pending higher-priority work, so the viewer has let go of the document before
            // its pages are cleared.
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.SystemIdle, new DispatcherOperationCallback(delegate { return null; }), null);
            foreach (var child in vm.XpsEinschreibung.Pages.Select(pageContent => pageContent.Child)) {
                child.Children.Clear();
            }
            vm = null;
        }

        private void EinschreibungDruckenWindow_OnLoaded(object sender, RoutedEventArgs e) {
            Loaded -= EinschreibungDruckenWindow_OnLoaded;

            vm = DataContext as EinschreibungDruckenViewModel;
            if (vm == null) {
                return;
            }

            vm.VorschauDocumentVerfügbar += VmOnVorschauDocumentVerfügbar;
            vm.ViewIsLoaded();
        }

        private void VmOnVorschauDocumentVerfügbar(object sender, EventArgs e) {
            DocumentViewer.Document = vm.XpsEinschreibung;
            DocumentViewer.FitToWidthCommand.Execute(null, DocumentViewer);
        }
    }
}
