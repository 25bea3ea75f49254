/*
 * Window that shows a tree of nodes and renders HTML supplied by its SdvaBetrachterViewModel. When
 * the window loads, it subscribes to the view model's HTML event, and each event replaces the
 * panel content through HtmlToXaml. Tree selection is pushed back into the view model's SelKnoten.
 * Dispose removes the subscription, so the DataContext must already be that view model when the
 * window loads.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VELMEDOR.Core.View;
using solbetix.Util;
using solbetix.ViewModel;

namespace solbetix.View {

    public partial class SdvaBetrachterWindow : Window, IDisposable, IViewBase {
        /// <summary>
        /// Makes Dispose run its unsubscribe only once, however often it is called.
        /// </summary>
        private bool disposed = false;

        public SdvaBetrachterWindow() {
            InitializeComponent();
        }

        #region IDisposable        
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            
            if (!(DataContext is SdvaBetrachterViewModel vm)) return;
            vm.OnShowHtmlContentEvent -= VmOnOnShowHtmlContentEvent;
        }
        #endregion

        #region Events
        private void SdvaBetrachterWindow_OnLoaded(object sender, RoutedEventArgs e) {
            // The handler detaches itself, so a later Loaded event cannot add a duplicate
            // subscription.
            Loaded -= SdvaBetrachterWindow_OnLoaded;
            if (!(DataContext is SdvaBetrachterViewModel vm)) return;
            vm.OnShowHtmlContentEvent += VmOnOnShowHtmlContentEvent;
        }

        private void VmOnOnShowHtmlContentEvent(string html) {
            // Clearing first makes each HTML event replace the shown content instead of appending
            // to it.
            HtmlPanel.Children.Clear();
            HtmlToXaml.AddHtmlContentToControl(HtmlPanel, html);
        }
        
        private void TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            if (!(DataContext is SdvaBetrachterViewModel vm)) return;
            // A null NewValue passes through as null, but a tree item of any other type makes this
            // cast throw.
            vm.SelKnoten = (Service.VerschlüsselungsanleitungStammdatei.Knoten ) e.NewValue;
        }
        #endregion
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
