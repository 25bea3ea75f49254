/*
 * Code-behind for a day-list view that passes user actions to the TageslisteViewModel found in
 * DataContext. Column header clicks switch the sort direction and hand the column index to the
 * view model. Loaded runs the first search once and subscribes to view model events; Unloaded
 * removes those subscriptions and re-arms Loaded. Calendar selection and checkbox clicks rerun the
 * patient search, and calendar paging sets the year and month for another search.
 */
using solbetix.ViewModel;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace solbetix.View
{
    /// <summary>
    /// Interaction logic for TageslisteView.xaml
    /// </summary>
    public partial class TageslisteView : UserControl
    {
        // sorting
        private GridViewColumnHeader lastHeaderClicked;
        /// <summary>
        /// Together with lastHeaderClicked, this makes a second click on an ascending column sort
        /// it descending; any other click sorts ascending.
        /// </summary>
        private ListSortDirection lastDirection;

        /// <summary>
        /// The first SelectedDatesChanged after construction is ignored and triggers no search.
        /// </summary>
        bool isFirstSelectionChange = true;

        public TageslisteView()
        {
            InitializeComponent();
        }


        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader columnHeader = e.OriginalSource as GridViewColumnHeader;
            if (columnHeader == null)
                return;

            ListSortDirection direction = ListSortDirection.Ascending;
            if (columnHeader == lastHeaderClicked
                && lastDirection == ListSortDirection.Ascending)
                direction = ListSortDirection.Descending;

            // The index comes from the GridView's Columns collection, so it follows the column
            // order as displayed.
            int idx = ((GridView)ErgebnisListView.View).Columns.IndexOf(columnHeader.Column);
            SortColumn(idx, direction);

            lastHeaderClicked = columnHeader;
            lastDirection = direction;
        }

        // Sort by column nr
        private void SortColumn(int idx, ListSortDirection dir)
        {
            (DataContext as TageslisteViewModel)?.SortiereScheine(idx, dir);
        }

        private void TageslisteView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing here makes the code below run once per Loaded; Unloaded subscribes it
            // again for the next one.
            Loaded -= this.TageslisteView_OnLoaded;

            var vm = DataContext as TageslisteViewModel;

            if (vm == null)
                return;

            // BereitsGeladen lives on the view model, so the initial search runs only the first
            // time that view model is shown, not on every reload.
            if (!vm.BereitsGeladen)
            {
                vm.BereitsGeladen = true;

                if (vm.PatientenSuchenCommand.CanExecute(null))
                    vm.PatientenSuchenCommand.Execute(null);
            }

            // UserControl_Unloaded removes these handlers, so Load/Unload cycles don't stack
            // duplicate subscriptions.
            vm.ErgebnisVorhanden += VmOnErgebnisVorhanden;
            vm.PropertyChanged += Vm_PropertyChanged;
        }


        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Loaded += this.TageslisteView_OnLoaded;

            var vm = DataContext as TageslisteViewModel;

            if (vm == null)
                return;

            vm.ErgebnisVorhanden -= VmOnErgebnisVorhanden;
            vm.PropertyChanged -= Vm_PropertyChanged;
        }

        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ZeigeKalender")
            {
                var vm = DataContext as TageslisteViewModel;

                if (vm == null)
                    return;

                // When ZeigeKalender changes, the calendar jumps to the month of the view model's
                // current date.
                DatumKalender.DisplayDate = vm.Datum.AsDate;
            }
        }

        private void VmOnErgebnisVorhanden(object sender, EventArgs e)
        {
            TextBoxDatum.Focus();
        }

        private void Calendar_OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isFirstSelectionChange)
            {
                isFirstSelectionChange = false;
                return;
            }

            // Focus moves only if the date was picked while the popup was open; the popup is
            // closed either way.
            if (CalendarPopup.IsOpen)
            {
                TextBoxDatum.Focus();
            }

            CalendarPopup.IsOpen = false;
            // Reuses the checkbox handler to rerun the search; it ignores sender and args.
            CheckBox_Click(null, null);
        }

        private void DatumKalender_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
        {
            var vm = DataContext as TageslisteViewModel;
            if (vm == null)
                return;

            // Fourteen days are added before the year and month are read, so a display date of 20
            // January yields February, while 1 January stays January.
            var db = DatumKalender.DisplayDate.AddDays(14);
            vm.KalenderJahr = db.Year;
            vm.KalenderMonat = db.Month;

            vm.StarteLeistungsTageSuche();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as TageslisteViewModel;
            if (vm == null)
                return;

            if (vm.PatientenSuchenCommand.CanExecute(null))
                vm.PatientenSuchenCommand.Execute(null);
        }
    }
}
