/*
 * A dialog view model for choosing which Dauerdiagnose entries to take over at a chosen date. Each
 * entry is wrapped in an ItemInfo that starts out selected. Every change of Datum checks all codes
 * against the IcdStammdatei for that date, which deselects invalid codes and refreshes NotKz.
 * Every selection change re-evaluates the OK command, which is enabled only while at least one
 * item is selected. Pressing OK checks the view, then the date, then each selected entry's
 * Qualifizierung, and only then sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using VELMEDOR.Core.ViewModel;
using VELMEDOR.Core.View;
using solbetix.Model;
using VELMEDOR.Core;
using solbetix.Service;

namespace solbetix.ViewModel
{
    public class DauerdiagnosenÜbernehmenViewModel : DialogViewModel
    {
        public const string ViewName = "DauerDiagnosenÜbernehmenWindow";
        
        private IntDate datum;
        /// <summary>
        /// Gewählter Übernahmezeitpunkt.
        /// </summary>
        public IntDate Datum
        {
            get { return datum; }
            set
            {
                // Skipping unchanged values also skips the master-file lookup over all items.
                if (datum == value)
                {
                    return;
                }

                datum = value;
                OnPropertyChanged(nameof(Datum));
                // Validity depends on the date, so any new Datum re-runs the check against the
                // master data for that date.
                PrüfeDiagnosenGültigkeit();
            }
        }

        /// <summary>
        /// Frühestes zulässiges Übernahmedatum.
        /// </summary>
        public IntDate MinDatum { get; set; }

        /// <summary>
        /// Spätestes zulässiges Übernahmedatum.
        /// </summary>
        public IntDate MaxDatum { get; set; }

        private bool zeigeKalender;
        public bool ZeigeKalender
        {
            get { return zeigeKalender; }
            set
            {
                if (zeigeKalender == value)
                {
                    return;
                }

                zeigeKalender = value;
                OnPropertyChanged(nameof(ZeigeKalender));
            }
        }

        /// <summary>
        /// Prüft für alle Dauerdiagnosen, ob deren Code gültig ist und setzt die IsSelected-Property.
        /// </summary>
        private void PrüfeDiagnosenGültigkeit()
        {
            // The constructor assigns Datum only after Items is built, so this guard does not skip
            // the initial check.
            if (Items == null) return;
            // The service is fetched per call with the current date, so the codes are checked
            // against the master data in effect on Datum.
            var icdStammdatei = ServiceLocator.GetTimedService<IcdStammdatei>(Datum.AsDate);
            foreach (var item in Items)
            {
                // Exactly this code: a parent code is invalid even when its children may be billed.
                // No match leaves the code invalid and NotKz untouched.
                var icd = icdStammdatei.GetDiagnose(item.Dauerdiagnose.Code);
                item.CodeIstGültig = icd != null && icd.Abrechenbar;
                if (!item.CodeIstGültig)
                {
                    // Invalid codes are forced off, but a code that becomes valid again after a
                    // date change is not reselected automatically.
                    item.IsSelected = false;
                }
                
                if (icd != null)
                {
                    item.NotKz = icd.Notationskennzeichen;
                }
            }
        }

        public List<ItemInfo> Items { get; }

        public DauerdiagnosenÜbernehmenViewModel(IEnumerable<Dauerdiagnose> dauerdiagnosen)
        {
            // Every entry starts selected, and the Datum assignment below then deselects those
            // whose code is invalid today.
            Items = dauerdiagnosen.Select(dd => new ItemInfo { Dauerdiagnose = dd, IsSelected = true}).ToList();
            // This subscription keeps the OK command's enabled state in step with each item's
            // selection.
            Items.ForEach(i => i.PropertyChanged += ListItemOnPropertyChanged);
            AlleWählenCommand = new RelayCommand(AlleWählenExecute);
            KeineWählenCommand = new RelayCommand(KeineWählenExecute);
            DatumAuswählenCommand = new RelayCommand(DatumAuswählenExecute);
            // This assignment must come after Items is filled, because the setter runs the
            // validity check over the list.
            Datum = IntDate.Today;
        }
        
        /// <summary>
        /// ItemInfo wraps one Dauerdiagnose with the UI state the dialog changes. Its IsSelected
        /// and CodeIstGültig properties raise PropertyChanged only on a real change.
        /// </summary>
        public class ItemInfo : INotifyPropertyChanged
        {
            public Dauerdiagnose Dauerdiagnose { get; set; }
            
            private bool isSelected;
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected == value)
                    {
                        return;
                    }

                    isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
            
            private bool codeIstGültig;
            public bool CodeIstGültig
            {
                get { return codeIstGültig; }
                set
                {
                    if (codeIstGültig == value)
                    {
                        return;
                    }

                    codeIstGültig = value;
                    OnPropertyChanged(nameof(CodeIstGültig));
                }
            }
            
            public string NotKz { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;

            [NotifyPropertyChangedInvocator]
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public RelayCommand AlleWählenCommand { get; }

        public RelayCommand KeineWählenCommand { get; }
        
        public RelayCommand DatumAuswählenCommand { get; }

        private void DatumAuswählenExecute(object obj)
        {
            // This only opens the calendar; a new date arrives later through the Datum setter.
            ZeigeKalender = true;
        }

        private void ListItemOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to CodeIstGültig are ignored here; they affect OK only through the
            // deselection they trigger.
            if (e.PropertyName != nameof(ItemInfo.IsSelected))
                return;
            OkCommand.RaiseCanExecuteChanged();
        }

        protected override void OkCommandExecute(object o)
        {
            // The checks run in a fixed order and stop at the first failure, so the user sees one
            // error message at a time.
            var validation = View as IViewValidation;
            var error = (validation != null && validation.HasValidationErrors());
            if (error)
            {
                MessageBox("Bitte überprüfen Sie Ihre Eingaben.", "Fehler");
                return;
            }
            
            if (Datum.IsValid(false) == false)
            {
                MessageBox("Bitte geben Sie ein gültiges Datum ein.", "Fehler");
                return;
            }
            
            // This is tested before the range check, so a future date inside MinDatum–MaxDatum
            // still gets the future-date message.
            if (Datum > IntDate.Today)
            {
                MessageBox("Das gewählte Datum liegt in der Zukunft!", "Fehler");
                return;
            }

            if (Datum < MinDatum || Datum > MaxDatum)
            {
                MessageBox($"Das Datum '{Datum}' liegt außerhalb des Leistungszeitraums ({MinDatum}-{MaxDatum}).", "Fehler");
                return;
            }
            
            // Prüfen ob alle ausgewählten Diagnosen die Pflichtfelder (Qualifizierung, gültiger Zeitraum) ausgefüllt haben
            var validDiagnosen = true;
            // The loop keeps going after a failure. For example, with three entries selected and
            // two lacking a Qualifizierung, two warnings appear and both entries are deselected.
            // The dialog stays open with one entry selected, so the next OK can succeed.
            foreach (var item in Items)
            {
                if (item.IsSelected && String.IsNullOrEmpty(item.Dauerdiagnose.Qualifizierung))
                {
                    item.IsSelected = false;
                    validDiagnosen = false;
                    MessageBox(
                        $"Die Dauerdiagnose {item.Dauerdiagnose.Code} wurde ohne eine gültige Qualifizierung (Gesichert oder Verdacht) gespeichert " +
                        $"und kann deshalb nicht übernommen werden. Bitte korrigieren Sie zuerst die Dauerdiagnose.", "Warnung",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            if (validDiagnosen == false)
                return;
            
            // Reaching this point means every selected item has a Qualifizierung; the caller can
            // then read the selected Items.
            View.DialogResult = true;
        }

        protected override bool CanOkCommandExecute()
        {
            // An empty list or an all-deselected list disables OK.
            return Items.Any(i => i.IsSelected);
        }

        private void KeineWählenExecute(object obj)
        {
            // This clears every item, including ones whose code is invalid.
            Items.ForEach(i => i.IsSelected = false);
        }

        /// <summary>
        /// Selects every code that may be billed on the chosen date.
        /// </summary>
        private void AlleWählenExecute(object obj)
        {
            Items.Where(i => i.CodeIstGültig).ToList().ForEach(i => i.IsSelected = true);
        }
    }

}
