/*
 * Search dialog window that puts keyboard focus into its search box whenever it is activated, so
 * typing can start at once. Its IViewBase members forward to the Window base.
 */
using System;
using System.Windows;
using VELMEDOR.Core.View;
using solbetix.ViewModel;
using LANMELOR;

namespace solbetix.View {

    public partial class SuchenDialog : Window, IDisposable, IViewBase {

        public SuchenDialog() {
            InitializeComponent();
        }

        #region IDisposable Support
        /// <summary>
        /// Dispose holds no cleanup, because the window keeps no subscriptions in code.
        /// </summary>
        public void Dispose() {
        }
        #endregion

        /// <summary>
        /// Activated fires on first showing and again each time the dialog regains focus from
        /// another window, so focus returns to the search box every time.
        /// </summary>
        private void SuchenDialog_OnActivated(object sender, EventArgs e) {
            // The Focusable check skips the request for a box that is set to refuse focus.
            if (SuchTextBox.Focusable) SuchTextBox.Focus();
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
