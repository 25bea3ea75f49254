/*
 * Backs the dialog for printing statistics. It lists local and connected print queues, preselects
 * a printer, and restores which report sections to print from the registry; on OK it writes both
 * choices back. The sections are bit flags 1 to 64 in one integer, read in the constructor and
 * rebuilt in OkCommandExecute. The printer setter and every section setter except
 * LeistungsvergütungMitSumme refresh OkCommand, whose rule is in CanOkCommandExecute.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using solbetix.Util;

namespace solbetix.ViewModel
{
    public class StatistikDruckenViewModel : DialogViewModel
    {
        public const string ViewName = "StatistikDruckenWindow";
        private IList<PrinterInfo> druckernamen;
        private PrinterInfo selDrucker;
        private bool zusammenfassungLeistungen;
        private bool zusammenfassungDiagnosen;
        private bool einzelneLeistungen;
        private bool einzelneDiagnosen;
        private bool leistungsvergütung;
        private bool leistungsvergütungMitSumme;
        private bool prüfzeiten;

        public StatistikDruckenViewModel()
        {
            using (var server = new PrintServer())
            {
                // Only local queues and connections are listed. Offline printers stay in the list
                // but get Opacity 0.5.
                var privatePrinters = server.GetPrintQueues(new[] {EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections}).ToList();
                Druckernamen = privatePrinters.Select(p => new PrinterInfo
                {
                    Name = p.Name,
                    Offline = p.IsOffline,
                    Opacity = p.IsOffline ? 0.5 : 1.0
                }).ToList();
                // Only the names are kept, so the queues are released here.
                privatePrinters.ForEach(p => p.Dispose());

                // Order of choice: the name last saved in the registry if it is still listed, else
                // the system default printer, else the first listed, or null when none is listed.
                var lastDrucker = RegistryHelper.GetStringValue("StatistikDruckerName", string.Empty);
                if (!string.IsNullOrEmpty(lastDrucker))
                {
                    var drucker = Druckernamen.FirstOrDefault(d => d.Name == lastDrucker);
                    if (drucker is not null)
                    {
                        SelDrucker = drucker;
                    }
                }

                if (SelDrucker is null)
                {
                    string defPrinter = null;
                    try
                    {
                        using (var defQueue = LocalPrintServer.GetDefaultPrintQueue())
                        {
                            defPrinter = defQueue?.Name;
                        }
                    }
                    catch (PrintSystemException)
                    {
                        // no default printer set
                    }
                    var drucker = Druckernamen.FirstOrDefault(d => d.Name == defPrinter);
                    SelDrucker = drucker ?? Druckernamen.FirstOrDefault();
                }

                // The default 127 sets all seven bits and selects every section when nothing was
                // saved. Example: a stored 5 turns on only ZusammenfassungLeistungen (1) and
                // EinzelneLeistungen (4).
                var optionen = RegistryHelper.GetIntValue("StatistikDruckenOptionen", 1 | 2 | 4 | 8 | 16 | 32 | 64);
                ZusammenfassungLeistungen = (optionen & 1) > 0;
                ZusammenfassungDiagnosen = (optionen & 2) > 0;
                EinzelneLeistungen = (optionen & 4) > 0;
                EinzelneDiagnosen = (optionen & 8) > 0;
                Leistungsvergütung = (optionen & 16) > 0;
                Prüfzeiten = (optionen & 32) > 0;
                LeistungsvergütungMitSumme = (optionen & 64) > 0;

                // With legacy XPS printing the printer choice is disabled, and CanOkCommandExecute
                // then no longer requires a printer.
                SelectPrinterEnabled = !ServiceLocator.Get<Konfig.LocalSettings>().LegacyXpsPrinting;
            }
        }

        protected override bool CanOkCommandExecute()
        {
            // A printer (unless the legacy printing ignores it) and at least one section have to
            // be selected. LeistungsvergütungMitSumme alone does not count, which is why its setter
            // does not refresh OkCommand.
            return (SelDrucker != null || !SelectPrinterEnabled) && (EinzelneDiagnosen || EinzelneLeistungen || ZusammenfassungDiagnosen || Prüfzeiten || Leistungsvergütung || ZusammenfassungLeistungen);
        }

        protected override void OkCommandExecute(object o)
        {
            base.OkCommandExecute(o);
            // Flags are rebuilt from zero, so a cleared option is also cleared in the registry.
            // Without a selected printer an empty name is stored.
            var optionen = 0;
            if (ZusammenfassungLeistungen) optionen |= 1;
            if (ZusammenfassungDiagnosen) optionen |= 2;
            if (EinzelneLeistungen) optionen |= 4;
            if (EinzelneDiagnosen) optionen |= 8;
            if (Leistungsvergütung) optionen |= 16;
            if (Prüfzeiten) optionen |= 32;
            if (LeistungsvergütungMitSumme) optionen |= 64;

            RegistryHelper.SetValue("StatistikDruckenOptionen", optionen);
            RegistryHelper.SetValue("StatistikDruckerName", SelDrucker?.Name ?? string.Empty);
        }

        public IList<PrinterInfo> Druckernamen
        {
            get => druckernamen;
            set
            {
                druckernamen = value;
                OnPropertyChanged("Druckernamen");
            }
        }

        public PrinterInfo SelDrucker
        {
            get => selDrucker;
            set
            {
                // Compared by reference, since PrinterInfo defines no value equality; a new
                // instance with the same name counts as a change.
                if (ReferenceEquals(selDrucker, value)) return;
                selDrucker = value;
                OnPropertyChanged("SelDrucker");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool ZusammenfassungLeistungen
        {
            get => zusammenfassungLeistungen;
            set
            {
                if (zusammenfassungLeistungen == value) return;
                zusammenfassungLeistungen = value;
                OnPropertyChanged("ZusammenfassungLeistungen");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool ZusammenfassungDiagnosen
        {
            get => zusammenfassungDiagnosen;
            set
            {
                if (zusammenfassungDiagnosen == value) return;
                zusammenfassungDiagnosen = value;
                OnPropertyChanged("ZusammenfassungDiagnosen");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool EinzelneLeistungen
        {
            get => einzelneLeistungen;
            set
            {
                if (einzelneLeistungen == value) return;
                einzelneLeistungen = value;
                OnPropertyChanged("EinzelneLeistungen");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool EinzelneDiagnosen
        {
            get => einzelneDiagnosen;
            set
            {
                if (einzelneDiagnosen == value) return;
                einzelneDiagnosen = value;
                OnPropertyChanged("EinzelneDiagnosen");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool Leistungsvergütung
        {
            get => leistungsvergütung;
            set
            {
                if (leistungsvergütung == value) return;
                leistungsvergütung = value;
                OnPropertyChanged("Leistungsvergütung");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool LeistungsvergütungMitSumme
        {
            get => leistungsvergütungMitSumme;
            set
            {
                if (leistungsvergütungMitSumme == value) return;
                leistungsvergütungMitSumme = value;
                OnPropertyChanged("LeistungsvergütungMitSumme");
            }
        }

        public bool Prüfzeiten
        {
            get => prüfzeiten;
            set
            {
                if (prüfzeiten == value) return;
                prüfzeiten = value;
                OnPropertyChanged("Prüfzeiten");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public bool SelectPrinterEnabled { get; }

        /// <summary>
        /// Item shown in the printer list; the constructor derives Opacity from Offline when it
        /// builds each item.
        /// </summary>
        public class PrinterInfo
        {
            public string Name { get; set; }
            public bool Offline { get; set; }
            public double Opacity { get; set; }
        }
    }
}
