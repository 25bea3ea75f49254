/*
 * Statistics window whose four list views each open the patient behind a row on double-click.
 * Every handler takes the ListView's current selection, casts it to that list's row type, reads
 * its PatId and hands it to StatistikViewModel.PatientItemDoubleClicked. What happens after that
 * is decided by the view model. The remaining members only forward IViewBase calls to the Window
 * base.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VELMEDOR.Core.View;
using solbetix.ViewModel;

namespace solbetix.View {

    public partial class StatistikWindow : Window, IDisposable, IViewBase {

        public StatistikWindow() {
            InitializeComponent();
        }

        #region IDisposable Support
        public void Dispose() {
        }
        #endregion

        private void ÜbersichtScheine_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ListView lsvView = sender as ListView;
            // Returns when the sender is not a ListView or no row is selected. A double-click
            // anywhere in the list acts on the current selection, not on the spot that was
            // clicked.
            if (lsvView?.SelectedItem == null) return;

            // This is a direct cast, so the list must hold ScheinInfo rows or it throws
            // InvalidCastException.
            StatistikViewModel.ScheinInfo si = (StatistikViewModel.ScheinInfo) lsvView.SelectedItem;
            StatistikViewModel vm = DataContext as StatistikViewModel;
            // If DataContext is not a StatistikViewModel, the double-click is silently ignored.
            vm?.PatientItemDoubleClicked(si.PatId);
        }

        private void AlleLeistungen_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ListView lsvView = sender as ListView;
            if (lsvView?.SelectedItem == null) return;

            // Same pattern as above, for LeistungDetailInfo rows.
            StatistikViewModel.LeistungDetailInfo di = (StatistikViewModel.LeistungDetailInfo) lsvView.SelectedItem;
            StatistikViewModel vm = DataContext as StatistikViewModel;
            vm?.PatientItemDoubleClicked(di.PatId);
        }

        private void AlleDiagnosen_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ListView lsvView = sender as ListView;
            if (lsvView?.SelectedItem == null) return;

            // DiagnoseDetailInfo rows carry their own PatId, which is read the same way.
            StatistikViewModel.DiagnoseDetailInfo di = (StatistikViewModel.DiagnoseDetailInfo) lsvView.SelectedItem;
            StatistikViewModel vm = DataContext as StatistikViewModel;
            vm?.PatientItemDoubleClicked(di.PatId);
        }

        private void Vergütungen_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            ListView lsvView = sender as ListView;
            if (lsvView?.SelectedItem == null) return;

            // For EntgeltInfo rows, as in the other handlers, only the patient id is passed on,
            // not the row itself.
            StatistikViewModel.EntgeltInfo ei = (StatistikViewModel.EntgeltInfo) lsvView.SelectedItem;
            StatistikViewModel vm = DataContext as StatistikViewModel;
            vm?.PatientItemDoubleClicked(ei.PatId);
        }

        #region Implementation of IViewBase
        void IViewBase.Show() {
            base.Show();
        }

        void IViewBase.Hide() {
            base.Hide();
        }

        void IViewBase.Close() {
            base.Close();
        }

        bool? IViewBase.ShowDialog() {
            return base.ShowDialog();
        }

        bool? IViewBase.DialogResult {
            get => base.DialogResult;
            set => base.DialogResult = value;
        }

        object IViewBase.DataContext {
            get => DataContext;
            set => DataContext = value;
        }

        string IViewBase.Title {
            get => Title;
            set => Title = value;
        }

        double IViewBase.Left {
            get => Left;
            set => Left = value;
        }

        double IViewBase.Top {
            get => Top;
            set => Top = value;
        }

        double IViewBase.Width {
            get => Width;
            set => Width = value;
        }

        double IViewBase.Height {
            get => Height;
            set => Height = value;
        }
        #endregion
    }
}
