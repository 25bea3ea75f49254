using solbetix.Konfig;
using solbetix.Model;
using solbetix.Print;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;

namespace solbetix.ViewModel
{
    public class ToDoListeViewModel : DbViewModel, ITabbedContent
    {
        /// <summary>
        /// Read from application resources once, when the type is first used, so the resource must
        /// exist by then; every instance shares this icon.
        /// </summary>
        private static readonly ImageSource todoIcon = (ImageSource)Application.Current.Resources["AlertIcon"];

        public class ViewItem
        {
            public ViewItem(Patient pat, int jahr, int quartal)
            {
                Patient = pat;
                // The first month of a quarter is quartal*3-2: quarter 3 gives month 7 and quarter
                // 1 gives month 1.
                Datum = new IntDate(jahr, quartal * 3 - 2, 1);
            }
            public Patient Patient { get; }
            public IntDate Datum { get; }
        }

        public ToDoListeViewModel()
        {
            DruckenCommand = new RelayCommand(DruckenExecute);
            PatientenÖffnenCommand = new RelayCommand(PatientenÖffnenExecute);
            PatientÖffnenCommand = new RelayCommand(PatientÖffnenExecute);
            CloseCommand = new RelayCommand(CloseExecute);
        }

        void PatientÖffnenExecute(object obj)
        {
            // A parameter that is not a row, including null, is ignored.
            if (!(obj is ViewItem item)) return;
            host.PatientAnzeigen(item.Patient.Id, true, true);
        }

        void CloseExecute(object obj)
        {
            host.CloseTabPage(this);
        }

        void PatientenÖffnenExecute(object obj)
        {
            ZuÖffnendePatienten = ToDoListe.Cast<ViewItem>().Select(x => x.Patient.Id).ToList();
            foreach (var patId in ZuÖffnendePatienten)
            {
                // Unlike the single-row command, this passes false as the second argument.
                host.PatientAnzeigen(patId, false, true);
            }
        }

        void DruckenExecute(object obj)
        {
            FlowDocument doc = new FlowDocument();
            doc.ColumnWidth = Double.PositiveInfinity;
            Paragraph para = new Paragraph(new Run("To-Do-Liste"))
            {
                FontSize = 16,
                Margin = new Thickness(0, 37.79527559055118, 0, 9.448818897637794),
                KeepWithNext = true
            };
            doc.Blocks.Add(para);
            para = new Paragraph(new Run("Patienten, bei denen noch Leistungen oder Diagnosen eingetragen werden müssen:"))
            {
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 37.79527559055118),
                KeepWithNext = true
            };
            doc.Blocks.Add(para);
            var spalten = new List<Tuple<string, double>>()
            {
                new Tuple<string, double>("Pat-Nr.", 2.5),
                new Tuple<string, double>("Patient", 10),
                new Tuple<string, double>("Quartal", 6),
            };
            // The selector maps indices 0, 1 and 2 to patient number, name and quarter text, in
            // the same order as the three headings above.
            AusdruckHelper.AddTableToFlowDocument(doc, 12, ToDoListe.Cast<ViewItem>(), spalten, (data, i) =>
            {
                switch (i)
                {
                    case 0:
                        return data.Patient.PatNr.ToString();
                    case 1:
                        return data.Patient.NameVorname;
                    case 2:
                        return data.Datum.QuartalJahrText;
                    default:
                        // Any index beyond the three defined columns yields an empty cell.
                        return String.Empty;
                }
            });

            // Die Queue abarbeiten, damit der Container an WPF übergeben wird
            Dispatcher.CurrentDispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);

            // The LocalSettings flag only chooses the printing route; the document built above is
            // the same for both.
            if (ServiceLocator.Get<LocalSettings>(false).LegacyXpsPrinting)
            {
                AusdruckHelper.XpsPrintWithShellExecute(doc);
            }
            else
            {
                AusdruckHelper.PrintFlowDocument(doc);
            }
        }

        public void Load()
        {
            // The database reads run in DoWork, off the calling thread, and RunWorkerCompleted
            // assigns the result. A failed load shows the error and leaves the previous list in
            // place.
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, args) =>
            {
                var todos = Db.GetAll<ToDo>();
                var patienten = new List<ViewItem>();
                foreach (var t in todos)
                {
                    ViewItem item = new ViewItem(Db.Get<Patient>(t.PatientId), t.Datum.Year, t.Datum.Quartal);
                    patienten.Add(item);
                }
                args.Result = patienten;
            };
            worker.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    MessageBox(
                    args.Error.Message,
                    "Fehler", icon: MessageBoxImage.Error);
                    return;
                }
                // A new view is created on every load, so a sort chosen through Sortiere is lost
                // and the list falls back to last name ascending.
                var view = CollectionViewSource.GetDefaultView((IEnumerable<ViewItem>)args.Result);
                view.SortDescriptions.Add(new SortDescription(nameof(ViewItem.Patient) + "." + nameof(Patient.Nachname), ListSortDirection.Ascending));
                ToDoListe = view;
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Column 0 sorts by patient number, column 1 by last name and column 2 by the quarter
        /// date; any other index throws. Clearing first keeps exactly one sort key, so choosing
        /// column 2 drops the last-name ordering entirely.
        /// </summary>
        public void Sortiere(int spalte, ListSortDirection dir)
        {
            string name;
            switch (spalte)
            {
                case 0:
                    name = nameof(ViewItem.Patient) + "." + nameof(Patient.PatNr);
                    break;
                case 1:
                    name = nameof(ViewItem.Patient) + "." + nameof(Patient.Nachname);
                    break;
                case 2:
                    name = nameof(ViewItem.Datum);
                    break;
                default:
                    throw new ArgumentException("Ungültige Spalte");
            }
            ToDoListe.SortDescriptions.Clear();
            ToDoListe.SortDescriptions.Add(new SortDescription(name, dir));
            ToDoListe.Refresh();
        }


        private ICollectionView toDoListe;

        public ICollectionView ToDoListe
        {
            get => this.toDoListe;
            set
            {
                // The comparison is by reference, so assigning the same view again raises no
                // notification.
                if (this.toDoListe == value) return;
                this.toDoListe = value;
                OnPropertyChanged(nameof(ToDoListe));
            }
        }

        /// <summary>
        /// The open-all command fills this with the ids in list order, duplicates included.
        /// </summary>
        public List<int> ZuÖffnendePatienten { get; set; }

        public RelayCommand DruckenCommand { get; }
        public RelayCommand PatientenÖffnenCommand { get; }
        public RelayCommand PatientÖffnenCommand { get; }

        #region ITabbedContent

        public string HeaderText => "To-Do-Liste";

        public ImageSource HeaderIcon => todoIcon;

        public RelayCommand CloseCommand { get; }

        private ITabbedContentHost host;

        public void SetTabbedContentHost(ITabbedContentHost contentHost)
        {
            host = contentHost;
        }

        /// <summary>
        /// Reloads from the database each time the tab becomes active.
        /// </summary>
        public void NotifyTabActivated()
        {
            Load();
        }

        #endregion
    }
}
