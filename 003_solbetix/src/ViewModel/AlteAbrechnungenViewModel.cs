/*
 * Lists the past billing runs of one doctor and offers actions on the selected run: viewing its
 * contents or sort list, cancelling it fully or partly, opening its folder, copying its file name
 * and opening the billing portal. All actions work on SelAbrechnung, whose setter clears the flags
 * AbrechnungStorniert and AbrechnungsErfolgAbfragen, so these flags always refer to the current
 * selection. The portal action can raise AbrechnungsErfolgAbfragen; the Ja and Nein commands
 * answer it, and Nein can lead to a cancellation without a second prompt before the dialog closes.
 * Full and partial cancellation set AbrechnungenGeändert, which outside code can read but not set.
 */
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using VELMEDOR.Core.View;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using solbetix.Model;
using solbetix.Util;
using solbetix.Konfig;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace solbetix.ViewModel
{

    public class AlteAbrechnungenViewModel : DbDialogViewModel
    {
        public const string ViewName = "AlteAbrechnungenWindow";


        public AlteAbrechnungenViewModel(int arztId)
        {
            // An id of 0 is rejected before any database access.
            if (arztId == 0)
                throw new ArgumentNullException(nameof(arztId));
         
            Arzt = Db.Get<Arzt>(arztId);
            // The filter is passed as a raw condition string; sorting by DatumBis descending puts
            // the newest period first.
            var abrechnungen = Db.GetAll<Abrechnung>("arztid=" + arztId).OrderByDescending(a => a.DatumBis);
            Abrechnungen = new ObservableCollection<Abrechnung>(abrechnungen);
            // Only a list with exactly one run gets a preselection; with none or several the user
            // must choose.
            if (Abrechnungen.Count == 1)
            {
                SelAbrechnung = Abrechnungen.First();
            }
            AbrechnungsPortalCommand = new RelayCommand(AbrechnungsPortalExecute);
            InhaltAnzeigenCommand = new RelayCommand(InhaltAnzeigenExecute);
            SortierlisteCommand = new RelayCommand(SortierlisteExecute);
            AnnullierenCommand = new RelayCommand(AnnullierenExecute);
            TeilweiseAnnullierenCommand = new RelayCommand(TeilweiseAnnullierenExecute);
            OrdnerAnzeigenCommand = new RelayCommand(OrdnerAnzeigenExecute);
            DateinameKopierenCommand = new RelayCommand(DateinameKopierenExecute);
            PortalErfolgJaCommand = new RelayCommand(PortalErfolgJaExecute);
            PortalErfolgNeinCommand = new RelayCommand(PortalErfolgNeinExecute);
        }

        /// <summary>
        /// Clears the question flag, optionally cancels the run without asking again, then closes
        /// the dialog after half a second whether or not the user agreed.
        /// </summary>
        private async void PortalErfolgNeinExecute(object obj)
        {
            AbrechnungsErfolgAbfragen = false;
            if (MessageBox("Falls die Abrechnung Fehler enthielt und ein Einreichen nicht möglich war, dann sollte die Abrechnung annulliert werden um die Abrechnungsfälle wieder bearbeiten zu können. Anschließend können Sie die Abrechnung erneut erstellen. Soll die erstellte Abrechnung jetzt annulliert werden?", "Frage", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                AbrechnungAnnullieren(false);
            }
            await Task.Delay(500);
            CancelCommand.Execute(null);
        }

        private void PortalErfolgJaExecute(object obj)
        {
            AbrechnungsErfolgAbfragen = false;
        }

        private void DateinameKopierenExecute(object obj)
        {
            if (SelAbrechnung != null)
            {
                ClipboardHelper.SetText(SelAbrechnung.DateiName);
            }
        }

        private void OrdnerAnzeigenExecute(object obj)
        {
            // When the file no longer exists, no folder is opened and no message is shown.
            if (!File.Exists(SelAbrechnung.DateiName))
            {
                return;
            }
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(SelAbrechnung.DateiName))
            {
                UseShellExecute = true
            });
        }

        private void TeilweiseAnnullierenExecute(object obj)
        {
            using (var vm = new AbrechnungTeilweiseAnnullierenViewModel(SelAbrechnung.Id))
            {
                vm.View = ViewService.CreateView(View, AbrechnungTeilweiseAnnullierenViewModel.ViewName);
                // Only a confirmed dialog copies the new sheet count into the listed record, so
                // the list shows it without reloading from the database.
                if (vm.View.ShowDialog() == true)
                {
                    SelAbrechnung.AnzahlScheine = vm.Abrechnung.AnzahlScheine;
                    AbrechnungenGeändert = true;
                }
            }
        }

        private void AnnullierenExecute(object obj)
        {
            AbrechnungAnnullieren(true);
        }


        /// <summary>
        /// With bestätigen false, the Yes/No prompt is skipped; PortalErfolgNeinExecute uses this
        /// after its own question.
        /// </summary>
        private void AbrechnungAnnullieren(bool bestätigen)
        {
            if (bestätigen)
            {
                var msg = $"Möchten Sie die Abrechnung Q{selAbrechnung.DatumBis.Quartal} {selAbrechnung.DatumBis.Year} wirklich stornieren?";
                if (MessageBox(msg, "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }

            // The record is kept in a local variable because SelAbrechnung is cleared below, yet
            // its file name and period are still needed for the file cleanup.
            var a = SelAbrechnung;
            // The database cancellation happens before any file work, so it stands even if
            // deleting files fails later.
            a.Stornieren(Db);
            Abrechnungen.Remove(a);
            SelAbrechnung = null;
            // This must follow the null assignment, because the SelAbrechnung setter resets
            // AbrechnungStorniert to false.
            AbrechnungStorniert = true;
            AbrechnungenGeändert = true;

            try
            {
                if (File.Exists(a.DateiName))
                {
                    File.Delete(a.DateiName);
                }
                var folderName = Path.GetDirectoryName(a.DateiName) ?? string.Empty;
                // The unencrypted copy sits in a sibling folder named like
                // "2023Q3_unverschluesselt"; its zip carries "_unverschluesselt" before a same-day
                // suffix: "<LANR>_<date>_2.zip" belongs to "<LANR>_<date>_unverschluesselt_2.zip".
                var parentFolder = Path.Combine(folderName, "..", $"{a.DatumBis.Year}Q{a.DatumBis.Quartal}_unverschluesselt");
                // A name without any underscore does not match the pattern, so the same file name
                // is looked up unchanged in the unencrypted folder.
                var unverschlZip = Path.Combine(parentFolder, Regex.Replace(Path.GetFileNameWithoutExtension(a.DateiName), "^[^_]*_[^_]*", "$0_unverschluesselt") + ".zip");
                if (File.Exists(unverschlZip))
                {
                    File.Delete(unverschlZip);
                }
                // Both folders go only when no other run is left in them; the files are gone by
                // then.
                Directory.Delete(parentFolder);
                Directory.Delete(folderName);
            }
            catch (Exception)
            {
                //dann eben nicht..
            }
        }

        /// <summary>
        /// Opens the sort list dialog for the selected run; nothing is read back afterwards.
        /// </summary>
        private void SortierlisteExecute(object obj)
        {
            using (var vm = new AbrechnungSortierListeViewModel(SelAbrechnung.Id))
            {
                vm.View = ViewService.CreateView(View, AbrechnungSortierListeViewModel.ViewName);
                vm.View.ShowDialog();
            }
        }

        /// <summary>
        /// Opens the content view for the selected run; nothing is read back afterwards.
        /// </summary>
        private void InhaltAnzeigenExecute(object obj)
        {
            using (var vm = new AbrechnungInhaltViewModel(SelAbrechnung.Id))
            {
                vm.View = ViewService.CreateView(View, AbrechnungInhaltViewModel.ViewName);
                vm.View.ShowDialog();
            }
        }

        private async void AbrechnungsPortalExecute(object obj)
        {
            //Bevor das AbrechnungsPortal aufgerufen wird, muss im Dateiauswahlfenster der Abrechnungsupload 
            //die "Zip"-Datei mit den zu verschlüsselnden abzurechnenden Daten ausgewählt werden. Hierzu befindet 
            //sich der Dateiname in der Zwischenablage.
            if (!HinweisZwischenablageViewModel.HinweisDeaktiviert)
            {
                using (var vm = new HinweisZwischenablageViewModel())
                {
                    vm.View = ViewService.CreateView(View, HinweisZwischenablageViewModel.ViewName);
                    vm.View.ShowDialog();
                }
            }
            // The error message appears only when the file exists and copying fails; if the file
            // is missing, nothing is copied and nothing is reported.
            if (File.Exists(SelAbrechnung.DateiName) && !ClipboardHelper.SetText(SelAbrechnung.DateiName))
            {
                MessageBox("Der Dateiname konnte aufgrund eines Fehlers nicht in die Zwischenablage kopiert werden, Sie müssen die Abrechnungsdatei daher im Webbrowser manuell auswählen, der vollständige Pfad lautet: " + SelAbrechnung.DateiName, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The portal address comes from the global settings and is opened with the shell, so
            // the system's default handler for the address is used.
            var url = ServiceLocator.Get<GlobalSettings>().AbrechnungsPortalUrl;
            Process.Start(new ProcessStartInfo()
            {
                UseShellExecute = true,
                FileName = url
            });
            // Age is measured from ErstelltAm; for example, a run created 30 hours ago gives 1.25
            // days and gets no follow-up question.
            var timespan = DateTime.Now - SelAbrechnung.ErstelltAm;
            //nachfragen kann eh nur bis zum Tag nach Abrechnung erfolgen
            if (timespan.TotalDays > 1)
            {
                return;
            }
            // After a one-second wait the question is raised only if the same run is still
            // selected; a selection change in between skips it.
            var curAbrech = SelAbrechnung;
            await Task.Delay(1000);
            if (curAbrech != SelAbrechnung)
            {
                return;
            }
            AbrechnungsErfolgAbfragen = true;
        }


        public Arzt Arzt { get; }

        private Abrechnung selAbrechnung;

        /// <summary>
        /// Assigning the same record again returns early, so re-selecting does not clear the two
        /// flags.
        /// </summary>
        public Abrechnung SelAbrechnung
        {
            get => selAbrechnung;
            set
            {
                if (selAbrechnung == value)
                    return;
                selAbrechnung = value;
                OnPropertyChanged(nameof(SelAbrechnung));
                AbrechnungStorniert = false;
                AbrechnungsErfolgAbfragen = false;
            }
        }

        private bool abrechnungStorniert;

        public bool AbrechnungStorniert
        {
            get => abrechnungStorniert;
            set
            {
                if (abrechnungStorniert == value)
                    return;
                abrechnungStorniert = value;
                OnPropertyChanged(nameof(AbrechnungStorniert));
            }
        }

        private bool abrechnungsErfolgAbfragen;

        public bool AbrechnungsErfolgAbfragen
        {
            get => abrechnungsErfolgAbfragen;
            set
            {
                if (abrechnungsErfolgAbfragen == value)
                    return;
                abrechnungsErfolgAbfragen = value;
                OnPropertyChanged(nameof(AbrechnungsErfolgAbfragen));
            }
        }

        /// <summary>
        /// Set by full and partial cancellation and never reset within this class.
        /// </summary>
        public bool AbrechnungenGeändert { get; private set; }





        public ObservableCollection<Abrechnung> Abrechnungen { get; }


        public RelayCommand AbrechnungsPortalCommand { get; }
        public RelayCommand InhaltAnzeigenCommand { get; }
        public RelayCommand SortierlisteCommand { get; }
        public RelayCommand AnnullierenCommand { get; }
        public RelayCommand TeilweiseAnnullierenCommand { get; }
        public RelayCommand OrdnerAnzeigenCommand { get; }
        public RelayCommand DateinameKopierenCommand { get; }
        public RelayCommand PortalErfolgJaCommand { get; }
        public RelayCommand PortalErfolgNeinCommand { get; }


    }
}
