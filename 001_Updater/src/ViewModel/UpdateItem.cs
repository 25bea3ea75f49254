/*
 * Holds one update and its progress for display. Each of four flags, when set to true, moves
 * Status to a fixed code read by UpdateStatusImageConverter: 1 downloading, 2 downloaded, 3
 * installing, 4 installed, and 0 before any of these. Setting a flag to false leaves Status
 * unchanged, so Status reflects the flag most recently set to true. Example: IsInstalled true then
 * IsInstalling false stays 4, while IsInstalling true then IsDownloading true gives 1.
 */
using VELMEDOR.Core.ViewModel;
using Updater.Webupdate;

namespace Updater.ViewModel
{
    public class UpdateItem : ViewModelBase
    {
        private bool isDownloadComplete;
        private bool isDownloading;
        private bool isInstalling;
        private bool isInstalled;
        private int downloadProgress;
        /// <summary>
        /// Starts at 0, which the converter shows as NormalImage.
        /// </summary>
        private int status;

        /// <summary>
        /// Used by object initializers such as UpdateItems.DemoData.
        /// </summary>
        public UpdateItem()
        {

        }
        
        public UpdateItem(Update update)
        {
            Update = update;
        }

        public Update Update { get; set; }

        public bool IsDownloadComplete
        {
            get { return isDownloadComplete; }
            set
            {
                if (isDownloadComplete == value)
                    return;
                isDownloadComplete = value;
                OnPropertyChanged();

                // Only a change to true moves Status. Resetting the flag to false keeps the
                // previous code.
                if (value == true)
                    Status = 2; // Update heruntergeladen: Warten auf Installation
            }
        }

        public bool IsDownloading
        {
            get { return isDownloading; }
            set
            {
                if (isDownloading == value)
                    return;
                isDownloading = value;
                OnPropertyChanged();

                if (value == true)
                    Status = 1; // Update wird heruntergeladen
            }
        }

        public bool IsInstalling
        {
            get { return isInstalling; }
            set
            {
                if (isInstalling == value)
                    return;
                isInstalling = value;
                OnPropertyChanged();

                if (value == true)
                    Status = 3; // Update wird gerade installiert
            }
        }

        public bool IsInstalled
        {
            get { return isInstalled; }
            set
            {
                if (isInstalled == value)
                    return;
                isInstalled = value;
                OnPropertyChanged();

                if (value == true)
                    Status = 4; // Update wurde installiert
            }
        }

        public int DownloadProgress
        {
            get { return downloadProgress; }
            set
            {
                if (downloadProgress == value)
                    return;
                downloadProgress = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The private setter means only the four flag setters change this value.
        /// </summary>
        public int Status
        {
            get { return status; }
            private set
            {
                if (status == value)
                    return;
                status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by MainViewModel to a numbered file in the temp directory just before downloading,
        /// and null until then.
        /// </summary>
        public string LocalFile { get; set; }
    }
}
