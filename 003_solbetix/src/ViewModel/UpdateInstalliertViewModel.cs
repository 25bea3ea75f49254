/*
 * Builds the post-update dialog's content once, in the constructor. The plain notes come from the
 * given file read as UTF-8, or from a fixed German sentence when that file is missing. Whether the
 * HTML page exists is checked only at that moment.
 */
using VELMEDOR.Core.ViewModel;
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Shows the notes after an update; the HTML notes are looked up by the program's version in
    /// the manual folder.
    /// </summary>
    public class UpdateInstalliertViewModel : DialogViewModel
    {
        public UpdateInstalliertViewModel(string releaseNotesFile)
        {
            // Dots in the version become underscores, so version 2.5.1 looks for
            // neu_in_2_5_1.html.
            string basename = App.Version.Replace(".", "_");
            HtmlReleaseNotesFile = Path.Combine(App.BaseDir, "handbuch", "neu_in_" + basename + ".html");
            HtmlReleaseNotesVerfügbar = File.Exists(HtmlReleaseNotesFile);
            ReleaseNotes = File.Exists(releaseNotesFile) ? File.ReadAllText(releaseNotesFile, Encoding.UTF8) : "Es liegen leider keine weiteren Angaben zum Update vor.";
        }

        private string releaseNotes;

        public string ReleaseNotes
        {
            get => this.releaseNotes;
            set
            {
                if (this.releaseNotes == value) return;
                this.releaseNotes = value;
                OnPropertyChanged(nameof(ReleaseNotes));
            }
        }

        public string HtmlReleaseNotesFile { get; }
        public bool HtmlReleaseNotesVerfügbar { get; }
        private bool htmlReleaseNotesGestartet;

        /// <summary>
        /// Unlike ReleaseNotes, this setter has no equality check, so every assignment raises a
        /// change notification.
        /// </summary>
        public bool HtmlReleaseNotesGestartet
        {
            get => this.htmlReleaseNotesGestartet;
            set
            {
                this.htmlReleaseNotesGestartet = value;
                OnPropertyChanged(nameof(HtmlReleaseNotesGestartet));
            }
        }
    }
}
