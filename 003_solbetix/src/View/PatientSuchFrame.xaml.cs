/*
 * Shows patient search results in a grid view whose optional columns follow the view model's
 * column settings while keeping the column order seen at first load. On that first load the
 * headers are recorded once in a static list, then the frame subscribes to SpaltenChanged and
 * applies the settings at once. A left double-click, or Enter with a row selected, notifies the
 * view model that a patient was chosen and closes the view; Ctrl+Delete runs the delete command on
 * the selected item, and Escape closes the view.
 */
using VELMEDOR;
using LANMELOR;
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
  public partial class PatientSuchFrame
  {
    #region private fields

    /// <summary>
    /// Headers in their order at the first load of any instance, used as the sort key; being
    /// static, it is filled only once, so every instance uses that first capture. A column without
    /// a string header is recorded as an empty string.
    /// </summary>
    static List<string> origColOrder;

    #endregion private fields

    #region construction and disposal

    public PatientSuchFrame()
    {
      this.InitializeComponent();
      Loaded += OnLoaded;
    }

    #endregion construction and disposal

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
      this.Loaded -= OnLoaded;
      if (!(this.DataContext is PatientSuchViewModel vm))
        return;

      if (origColOrder == null)
      {
        origColOrder = new List<string>();
        foreach (var col in this.GridView.Columns)
        {
          string s = col.Header as string;
          origColOrder.Add(s ?? string.Empty);
        }
      }

      vm.SpaltenChanged += VmOnSpaltenChanged;
      // Called directly with null arguments to apply the current settings right away, since the
      // handler uses neither argument.
      VmOnSpaltenChanged(null, null);
    }

    private void VmOnSpaltenChanged(object? sender, EventArgs? e)
    {

      // Adding skips a column already present and removing skips one already absent, so repeated
      // calls are harmless; a re-added column lands at the end, which is why the columns are
      // reordered below.
      void SetCol(GridViewColumn col, bool add)
      {
        if (add)
        {
          if (!this.GridView.Columns.Contains(col))
            this.GridView.Columns.Add(col);
        }
        else 
        {
          if (this.GridView.Columns.Contains(col))
            this.GridView.Columns.Remove(col); 
        }
      }

      if (!(this.DataContext is PatientSuchViewModel vm))
        return;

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


      List<GridViewColumn> sortedCols = this.GridView.Columns.ToList();
      
      // A header missing from origColOrder gets index -1 and sorts before every known column.
      // Example: with origColOrder [Name, Geburtsdatum, Wohnort], comparing Wohnort (2) with Name
      // (0) gives 2, so Wohnort sorts after Name.
      sortedCols.Sort((colA, colB) =>
                        {
                          var aHdr = colA.Header as string ?? string.Empty;
                          var bHdr = colB.Header as string ?? string.Empty; 
                          var aOrder = origColOrder.IndexOf(aHdr);
                          var bOrder = origColOrder.IndexOf(bHdr);
                          return aOrder - bOrder; 
                        });

      // The loop runs over a snapshot because Move changes the live collection, and it re-reads
      // each column's current index, since earlier moves shift positions. Example: current [Name,
      // Wohnort, Geburtsdatum] and sorted [Name, Geburtsdatum, Wohnort]; Name stays at 0, Wohnort
      // moves from 1 to 2, and Geburtsdatum is then already at 1.
      var currCols = this.GridView.Columns.ToList();
      foreach (var curr in currCols)
      {
        var currIdx = this.GridView.Columns.IndexOf(curr);
        var expectedIdx = sortedCols.IndexOf(curr);
        if (expectedIdx == currIdx) continue; 
        this.GridView.Columns.Move(currIdx, expectedIdx); 
      }

    }

    private void SuchergebnisListView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton != MouseButton.Left)
        return;

      // The original source can be a non-control element inside a template, so the walk climbs to
      // the nearest Control to see what was really clicked.
      DependencyObject source = (DependencyObject) e.OriginalSource;
      while (source != null && !(source is Control)) source = VisualTreeHelper.GetParent(source);
      
      // A RepeatButton, such as a scroll bar arrow, means the double click was not meant to pick a
      // patient.
      if (source is System.Windows.Controls.Primitives.RepeatButton) 
        return; // double click on a button 
      
      if (!(this.DataContext is PatientSuchViewModel vm))
        return; 
      vm.NotifyPatientAusgewählt(); 

      // schließe die Ansicht
      vm.IsOpen = false;
    }

    private void SuchergebnisListView_OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
      var key = e.Key == Key.System ? e.SystemKey : e.Key;
      // Enter with no selection falls through every branch, is not marked handled and does
      // nothing.
      if (key == Key.Enter && this.SuchergebnisListView.SelectedItem != null)
      {
        // The key is marked handled before the view-model check, so it is consumed even when
        // DataContext is not a PatientSuchViewModel.
        e.Handled = true; 
        if (!(this.DataContext is PatientSuchViewModel vm))
          return;
        vm.NotifyPatientAusgewählt();

        // schließe die Ansicht
        vm.IsOpen = false;
      }
      else if (key == Key.Delete && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
      {
        e.Handled = true;
        if (!(this.DataContext is PatientSuchViewModel vm))
          return;
        var selected = this.SuchergebnisListView.SelectedItem;
        if (selected != null)
          vm.PatientLöschenCommand.Execute(selected);
      }
      else if (key == Key.Escape)
      {
        // Escape is not marked handled, so it keeps routing after the view is closed.
        if (this.DataContext is PatientSuchViewModel vm)
          vm.IsOpen = false;
      }
    }
  }
}
