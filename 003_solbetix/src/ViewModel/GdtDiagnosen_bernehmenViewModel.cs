/*
 * Lets the user choose which billing diagnoses from a GDT payer record to take over for a patient.
 * The constructor looks up each code in the ICD master data valid now and lists only the codes it
 * finds that are billable, all preselected. Every row's selection change re-queries the OK
 * command, which stays enabled while at least one row is ticked. GetSelectedDiagnosen then builds
 * new model diagnoses from the ticked rows, combining the GDT code, localisation and qualifier
 * with the master-data text and notation mark.
 */
using solbetix.Gdt;
using solbetix.Kbv;
using solbetix.Model;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace solbetix.ViewModel
{
    public class GdtDiagnosenÜbernehmenViewModel : DbDialogViewModel
    {
        /// <summary>
        /// Bindable row for one offered diagnosis; only IsSelected raises PropertyChanged, and the
        /// other properties are filled once when the row is built.
        /// </summary>
        public class ListItem : INotifyPropertyChanged
        {
            private bool isSelected;
            public GdtKostenträger.GdtDiagnose Diagnose { get; set; }
            public string DiagnoseText { get; set; }
            public string Beschreibung { get; set; }
            public string NotationsKennzeichen { get; set; }

            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected == value) { return; }
                    isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        }

        public const string ViewName = "GdtDiagnosenÜbernehmenWindow";
        private IntDate datum;

        public GdtDiagnosenÜbernehmenViewModel(GdtKostenträger kt, int patId)
        {
            Patient pat = Db.Get<Patient>(patId);
            PatName = pat.VornameNameMitTitel;
            Datum = IntDate.Today;
            KeineAuswählenCommand = new RelayCommand(KeineAuswählenExecute);
            AlleAuswählenCommand = new RelayCommand(AlleAuswählenExecute);

            // The service is chosen by the current time, so codes are checked against the master
            // data valid today.
            IcdStammdatei icdService = ServiceLocator.GetTimedService<IcdStammdatei>(System.DateTime.Now);
            List<ListItem> list = new List<ListItem>();
            foreach (GdtKostenträger.GdtDiagnose diag in kt.AbrechDiagnosen)
            {
                Kbv.Diagnose icdDiag = icdService.GetDiagnose(diag.Code);
                // Unknown codes and codes that are not billable are dropped silently and never
                // offered.
                if (icdDiag != null && icdDiag.Abrechenbar)
                {
                    // A missing notation mark becomes an empty string so the copied diagnoses
                    // never carry null; Beschreibung joins code and text with one space.
                    ListItem ni = new ListItem()
                    {
                        Diagnose = diag,
                        DiagnoseText = icdDiag.Bezeichnung,
                        IsSelected = true,
                        NotationsKennzeichen = icdDiag.Notationskennzeichen ?? string.Empty,
                        Beschreibung = diag.Code + " " + icdDiag.Bezeichnung
                    };
                    // Each tick or untick re-evaluates CanOkCommandExecute, so OK turns off as
                    // soon as the last row is cleared.
                    ni.PropertyChanged += (sender, args) => { if (args.PropertyName == nameof(ListItem.IsSelected)) { OkCommand.RaiseCanExecuteChanged(); } };
                    list.Add(ni);
                }
            }
            Diagnosen = list;
        }

        /// <summary>
        /// ToList fixes the result, so later changes to the checkboxes do not alter what the caller
        /// received.
        /// </summary>
        public IEnumerable<Model.Diagnose> GetSelectedDiagnosen()
        {
            return Diagnosen.Where(d => d.IsSelected)
                .Select(d => new Model.Diagnose()
                {
                    Code = d.Diagnose.Code,
                    Lokalisation = d.Diagnose.Lokalisation,
                    Qualifizierung = d.Diagnose.Qualifizierung,
                    Bezeichnung = d.DiagnoseText,
                    NotationsKennzeichen = d.NotationsKennzeichen
                }).ToList();
        }

        private void AlleAuswählenExecute(object obj)
        {
            // The rows' own handlers already refresh OK when their state changes; this explicit
            // call also covers an empty list or rows that were already selected.
            Diagnosen.ForEach(d => d.IsSelected = true);
            OkCommand.RaiseCanExecuteChanged();
        }

        private void KeineAuswählenExecute(object obj)
        {
            Diagnosen.ForEach(d => d.IsSelected = false);
            OkCommand.RaiseCanExecuteChanged();
        }

        protected override bool CanOkCommandExecute()
        {
            // An empty list, when no code passed the billable check, keeps OK disabled for good.
            return Diagnosen.Any(d => d.IsSelected);
        }

        public List<ListItem> Diagnosen { get; }
        public string PatName { get; }

        public IntDate Datum
        {
            get { return datum; }
            set
            {
                if (datum == value) { return; }
                datum = value;
                OnPropertyChanged(nameof(Datum));
            }
        }

        public RelayCommand AlleAuswählenCommand { get; }
        public RelayCommand KeineAuswählenCommand { get; }
    }
}
