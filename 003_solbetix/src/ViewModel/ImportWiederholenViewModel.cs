/*
 * Dialog state for repeating an import from a folder the user picks through the folder browser
 * service. Changing the folder path re-queries the OK command, so whether OK is available can
 * depend on the path. WorkerIsBusy, KonvertierungLäuft and Gestartet are bindable flags that
 * notify only when their value actually changes; within this class they are only stored and
 * reported.
 */
using CsvHelper;
using solbetix.Kbv;
using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;

namespace solbetix.ViewModel
{
    public class ImportWiederholenViewModel : DbDialogViewModel
    {
        public const string ViewName = "ImportWiederholenWindow";

        private string abomedIvDir;
        private bool workerIsBusy;
        private bool konvertierungLäuft;
        private bool gestartet;

        public string AbomedIvDir
        {
            get { return abomedIvDir; }
            set
            {
                if (abomedIvDir == value) { return; }
                abomedIvDir = value;
                OnPropertyChanged(nameof(AbomedIvDir));
                // OK availability is re-queried after each new path, because the base class
                // decides it and may look at the folder.
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public ImportWiederholenViewModel()
        {
            SelectFolderCommand = new RelayCommand(SelectFolderExecute);
        }

        private void SelectFolderExecute(object obj)
        {
            IFolderBrowserDialog folderBrowser = ServiceLocator.Get<IFolderBrowserDialog>(false);
            // A cancelled browse leaves the current folder unchanged; only a confirmed choice goes
            // through the setter and its notifications.
            if (folderBrowser.BrowseForFolder(this.View, out string selDir)) { AbomedIvDir = selDir; }
        }

        public bool WorkerIsBusy
        {
            get { return workerIsBusy; }
            set
            {
                if (workerIsBusy == value) { return; }
                workerIsBusy = value;
                OnPropertyChanged(nameof(WorkerIsBusy));
            }
        }

        public bool KonvertierungLäuft
        {
            get { return konvertierungLäuft; }
            set
            {
                if (konvertierungLäuft == value) { return; }
                konvertierungLäuft = value;
                OnPropertyChanged(nameof(KonvertierungLäuft));
            }
        }

        public bool Gestartet
        {
            get { return gestartet; }
            set
            {
                if (gestartet == value) { return; }
                gestartet = value;
                OnPropertyChanged(nameof(Gestartet));
            }
        }

        public RelayCommand SelectFolderCommand { get; }
    }
}
