/*
 * Shows or hides the optional columns of the result list to match the view model's column
 * settings, and keeps the visible columns in the header order recorded at first load. That order
 * is captured once in a static list shared by all instances. OnLoaded then subscribes to
 * SpaltenChanged and applies the current settings once. Double-click or Enter on the list opens
 * the selected patient, and Enter in the element wired to UIElement_OnKeyDown runs the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using solbetix.ViewModel;

namespace solbetix.View
{
    public partial class ErweiterteSucheView : UserControl
    {
        /// <summary>
        /// Headers of all columns as first seen, with non-string headers stored as empty strings;
        /// it stays null until an instance loads with an ErweiterteSucheViewModel.
        /// </summary>
        static List<string> origColOrder;

        public ErweiterteSucheView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing here keeps a reloaded view from subscribing to SpaltenChanged a second
            // time.
            Loaded -= OnLoaded;
            if (DataContext is not ErweiterteSucheViewModel vm) return;
            if (origColOrder == null)
            {
                origColOrder = new List<string>();
                foreach (var col in GridView.Columns)
                {
                    string? header = col.Header as string;
                    origColOrder.Add(header ?? string.Empty);
                }
            }

            vm.SpaltenChanged += VmOnSpaltenChanged;
            // Applies the current settings now instead of waiting for the first change event.
            VmOnSpaltenChanged(null, null);
        }

        void VmOnSpaltenChanged(object? sender, EventArgs? e)
        {
            // Calling this twice with the same flag does nothing the second time. Add appends at
            // the end, so the reordering below is needed.
            void SetCol(GridViewColumn col, bool add)
            {
                if (add)
                {
                    if (!GridView.Columns.Contains(col)) GridView.Columns.Add(col);
                }
                else
                {
                    if (GridView.Columns.Contains(col)) GridView.Columns.Remove(col);
                }
            }
            if (DataContext is not ErweiterteSucheViewModel vm) return;
            SetCol(ColLetzterBesuch, vm.SpaltenSettings.LetzterBesuch);
            SetCol(ColLetzteKarteGelesen, vm.SpaltenSettings.LetztesEinlesedatum);
            SetCol(ColGeburtsdatum, vm.SpaltenSettings.Geburtsdatum);
            SetCol(ColGeschlecht, vm.SpaltenSettings.Geschlecht);
            SetCol(ColWohnort, vm.SpaltenSettings.Wohnort);
            SetCol(ColBehandler, vm.SpaltenSettings.Betreuarzt);
            SetCol(ColStartRuheZeit, vm.SpaltenSettings.RuhezeitAb);
            SetCol(ColErstanamnese, vm.SpaltenSettings.Erstanamnese);
            SetCol(ColKostenträger, vm.SpaltenSettings.Kostenträger);
            SetCol(ColVersNummer, vm.SpaltenSettings.Versichertennummer);
            SetCol(ColVertragstyp, vm.SpaltenSettings.Vertragstyp);

            var newColOrder = GridView.Columns.ToList();
            // A header missing from the recorded list gets -1 and sorts first. Example: recorded
            // [A,B,C], B hidden then shown gives [A,C,B]; indices 0,2,1 sort back to [A,B,C].
            newColOrder.Sort((colA, colB) =>
            {
                string headerA = colA.Header as string ?? string.Empty;
                string headerB = colB.Header as string ?? string.Empty;
                int indA = origColOrder.IndexOf(headerA);
                int indB = origColOrder.IndexOf(headerB);
                return indA - indB;
            });
            // Iterates over a snapshot because Move changes the collection. Each step moves a
            // column to its sorted position.
            foreach (var col in GridView.Columns.ToList())
            {
                int i = GridView.Columns.IndexOf(col);
                int j = newColOrder.IndexOf(col);
                if (j != i) GridView.Columns.Move(i, j);
            }
        }

        void SuchergebnisListView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Walks up from the clicked element to the nearest Control, so that a double-click on
            // a RepeatButton, such as a scrollbar arrow, is ignored.
            DependencyObject? dpo = (DependencyObject?)e.OriginalSource;
            while (dpo != null)
            {
                if (dpo is Control) break;
                dpo = VisualTreeHelper.GetParent(dpo);
            }
            if (dpo is System.Windows.Controls.Primitives.RepeatButton) return;
            if (DataContext is ErweiterteSucheViewModel vm && vm.SelPatient != null) vm.PatientÖffnenCommand.Execute(null);
        }

        void SuchergebnisListView_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (DataContext is ErweiterteSucheViewModel vm && vm.SelPatient != null) vm.PatientÖffnenCommand.Execute(null);
            }
        }

        void UIElement_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            // Runs the search whether or not a patient is selected.
            if (DataContext is ErweiterteSucheViewModel vm) vm.SuchenCommand.Execute(null);
        }
    }
}
