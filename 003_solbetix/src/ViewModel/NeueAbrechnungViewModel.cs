/*
 * Drives a dialog that picks the quarter and year for a new billing run and the kinds of billing
 * to include. The default quarter depends on today's date, with a cut-off on the 20th of the month
 * after a quarter ends. Every change to Jahr or Quartal restarts a 500 ms timer, and when it fires
 * the database is checked for an existing billing of that doctor and quarter. Quarter text, year
 * and future quarters are checked by a FluentValidation validator that serves both the
 * IDataErrorInfo members and the OK button.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using FluentValidation;
using VELMEDOR.Core;
using VELMEDOR.Core.ViewModel;
using solbetix.Model;

namespace solbetix.ViewModel
{
    public class NeueAbrechnungViewModel : DbDialogViewModel, IDataErrorInfo
    {
        public const string ViewName = "NeueAbrechnungWindow";
        /// <summary>
        /// A debounce timer. Jahr and Quartal restart it on each change, so several quick changes
        /// lead to a single database query.
        /// </summary>
        private readonly IDispatcherTimer timer;
        private const string WebLinkMgl = "https://www.mgl-gesund.de/integrative-medizin/";

        public NeueAbrechnungViewModel(int arztId)
        {
            klassischeHomöopathieAbrechnen = true;
            integrativeMedizinAbrechnen    = true;
            AuchVorQuartal                 = true;
            // The commands and the timer must exist before Quartal and Jahr are assigned below,
            // because their setters call NextQuartalCommand and restart the timer.
            PrevQuartalCommand             = new RelayCommand(PrevQuartalExecute);
            NextQuartalCommand = new RelayCommand(NextQuartalExecute, o => !QuartalIstAktuellQuartal());
            OpenImInfoWebPage  = new RelayCommand(OpenImInfoWebPageExecute);

            Arzt        = Db.Get<Model.Arzt>(arztId);
            Praxis      = Db.Get<Model.Praxis>(Arzt.PraxisId);
            timer       = ServiceLocator.Get<IDispatcherTimer>(true);
            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick  += (_, _) =>
                           {
                               timer.Stop();
                               PrüfeObAbrechnungExistiert();
                           };

            // After this stop, the quarter and year assignments below start the timer, so the
            // first check runs about 500 ms after the dialog is created.
            timer.Stop();

            var now  = DateTime.Today;
            var year = now.Year;
            // Until the 20th of the month after a quarter ends, that quarter is preselected. 15
            // Jan 2024 gives Q4 2023, 21 Jan 2024 gives Q1 2024, 20 Apr gives Q1 and 21 Apr gives
            // Q2.
            if (now.Month == 1 && now.Day < 21) // Für Abrechnung bis zum 20. Jan -> letztes Quartal
            {
                Quartal = 4;
                Jahr    = year - 1;
            }
            else if (now.Month < 4 || (now.Month == 4 && now.Day < 21)) // Für Abrechnung bis zum 20. Apr -> 1. Quartal
            {
                Quartal = 1;
                Jahr    = year;
            }
            else if (now.Month < 7 || (now.Month == 7 && now.Day < 21)) // Für Abrechnung bis zum 20. Jul -> 2. Quartal
            {
                Quartal = 2;
                Jahr    = year;
            }
            else if (now.Month < 10 || (now.Month == 10 && now.Day < 21)) // Für Abrechnung bis zum 20. Oct -> 3. Quartal
            {
                Quartal = 3;
                Jahr    = year;
            }
            else
            {
                Quartal = 4;
                Jahr    = year;
            }

            // Assigning the text parses "Q" plus the digit back into Quartal, which already holds
            // that value, so no further change occurs.
            QuartalText = "Q" + Quartal.ToString();
        }

        /// <summary>
        /// DateTime.MinValue means the page has not been opened yet.
        /// </summary>
        private DateTime debounceTime = DateTime.MinValue;

        private void OpenImInfoWebPageExecute(object obj)
        {
            if (debounceTime > DateTime.MinValue)
            {
                if ((DateTime.Now - debounceTime).TotalMilliseconds < 5000) // We can only open the browser once in 5 seconds
                    return;
            }

            // Opens the address through the shell, so the system's default handler shows it.
            Process.Start(new ProcessStartInfo(WebLinkMgl) { UseShellExecute = true });
            debounceTime = DateTime.Now;
        }

        /// <summary>
        /// At least one billing type must be selected. Both setters refresh OK when they change.
        /// </summary>
        protected override bool CanOkCommandExecute()
        {
            return KlassischeHomöopathieAbrechnen || IntegrativeMedizinAbrechnen;
        }

        protected override void OkCommandExecute(object o)
        {
            // The full validator runs again at OK. If it fails, the dialog simply stays open.
            if (validator.Validate(this).IsValid)
                View.DialogResult = true;
        }

        /// <summary>
        /// Uses the UTC date. For May, (5 - 1) / 3 + 1 = 2. While this returns true, the
        /// next-quarter button is disabled; going back has no limit.
        /// </summary>
        private bool QuartalIstAktuellQuartal()
        {
            var now    = DateTime.UtcNow;
            var year   = now.Year;
            var aktQrt = ((now.Month - 1) / 3) + 1;
            return Jahr == year && aktQrt == Quartal;
        }

        /// <summary>
        /// Q4 2023 moves to Q1 2024. Both setters restart the same timer, so only one existence
        /// check follows.
        /// </summary>
        private void NextQuartalExecute(object obj)
        {
            var newQuartal = Quartal + 1;
            var newYear    = Jahr;
            if (newQuartal > 4)
            {
                newQuartal = 1;
                newYear++;
            }

            Jahr        = newYear;
            Quartal     = newQuartal;
            QuartalText = "Q" + Quartal.ToString();
            NextQuartalCommand.RaiseCanExecuteChanged();
        }

        private void PrevQuartalExecute(object obj)
        {
            var newQuartal = Quartal - 1;
            var newYear    = Jahr;
            if (newQuartal < 1)
            {
                newQuartal = 4;
                newYear--;
            }


            Quartal     = newQuartal;
            Jahr        = newYear;
            QuartalText = "Q" + Quartal.ToString();
            NextQuartalCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Called only from the timer tick, with the year and quarter valid at that moment.
        /// </summary>
        private void PrüfeObAbrechnungExistiert()
        {
            var existingAbr         = Abrechnung.SucheFürQuartal(Db, Arzt.Id, Jahr, Quartal);
            QuartalBereitsAbgerechnet = existingAbr != null;
        }

        public Model.Arzt Arzt { get; }

        public Model.Praxis Praxis { get; }

        private string quartalText;

        public string QuartalText
        {
            get => quartalText;
            set
            {
                if (quartalText == value) return;
                // Quartal has a private setter, so this text is the view's way to change the
                // quarter. "Q3" sets Quartal to 3.
                try
                {
                    Quartal      = int.Parse(value.Substring(1));
                    quartalText = value;
                }
                catch (Exception)
                {
                    quartalText = value;
                    Quartal      = 0;
                }

                OnPropertyChanged("QuartalText");
            }
        }

        private int jahr;

        /// <summary>
        /// Das aktuelle Jahr
        /// </summary>
        public int Jahr
        {
            get => jahr;
            set
            {
                if (jahr == value) return;
                jahr = value;
                OnPropertyChanged("Jahr");
                // The year also decides whether the current quarter is shown, so the next-quarter
                // button is re-evaluated.
                NextQuartalCommand.RaiseCanExecuteChanged();
                timer.Stop();
                timer.Start();
            }
        }

        private int quartal;

        /// <summary>
        /// Das aktuelle Quartal
        /// </summary>
        public int Quartal
        {
            get => quartal;
            private set
            {
                if (quartal == value) return;
                quartal = value;
                OnPropertyChanged("Quartal");
                timer.Stop();
                timer.Start();
            }
        }

        private bool quartalBereitsAbgerechnet;

        /// <summary>
        /// TRUE, wenn für den Zeitraum bereits abgerechnet wurde
        /// </summary>
        public bool QuartalBereitsAbgerechnet
        {
            get => quartalBereitsAbgerechnet;
            private set
            {
                if (quartalBereitsAbgerechnet == value) return;
                quartalBereitsAbgerechnet = value;
                OnPropertyChanged("QuartalBereitsAbgerechnet");
            }
        }

        private bool auchVorQuartal;

        /// <summary>
        /// TRUE, wenn das vorige Quartal ebenfalls angezeigt (abgerechnet) werden soll
        /// </summary>
        public bool AuchVorQuartal
        {
            get => auchVorQuartal;
            set
            {
                if (auchVorQuartal == value) return;
                auchVorQuartal = value;
                OnPropertyChanged("AuchVorQuartal");
            }
        }

        private bool klassischeHomöopathieAbrechnen;
        public bool KlassischeHomöopathieAbrechnen
        {
            get => klassischeHomöopathieAbrechnen;
            set
            {
                if (value == klassischeHomöopathieAbrechnen) return;
                klassischeHomöopathieAbrechnen = value;
                OnPropertyChanged("KlassischeHomöopathieAbrechnen");
                OkCommand.RaiseCanExecuteChanged();
            }
        }
        private bool integrativeMedizinAbrechnen;
        public bool IntegrativeMedizinAbrechnen
        {
            get => integrativeMedizinAbrechnen;
            set
            {
                if (value == integrativeMedizinAbrechnen) return;
                integrativeMedizinAbrechnen = value;
                OnPropertyChanged("IntegrativeMedizinAbrechnen");
                OkCommand.RaiseCanExecuteChanged();
            }
        }

        public RelayCommand PrevQuartalCommand { get; }

        public RelayCommand NextQuartalCommand { get; }

        public RelayCommand OpenImInfoWebPage { get; }

        /// <summary>
        /// Reads the doctor loaded in the constructor; true when it has a last billing date.
        /// </summary>
        public bool HatLetzteAbrechnung => !Arzt.LetzteAbrechnung.IsNull;

        /// <summary>
        /// The text of all validation failures, empty when the form is valid.
        /// </summary>
        public string Error => validator.Validate(this).ToString();

        /// <summary>
        /// Runs the whole validator for each query and returns the first message for the requested
        /// property, or an empty string.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                var res = validator.Validate(this);
                var e = res.Errors.FirstOrDefault(e => e.PropertyName == columnName);
                return e?.ErrorMessage ?? String.Empty;
            }
        }

        private readonly NeueAbrechnungValidator validator = new NeueAbrechnungValidator();

        private class NeueAbrechnungValidator : AbstractValidator<NeueAbrechnungViewModel>
        {
            public NeueAbrechnungValidator()
            {
                // Accepts exactly "Q1" to "Q4".
                RuleFor(vm => vm.QuartalText).Must(s => s.Length == 2 && s[0] == 'Q' && s[1] >= '1' && s[1] <= '4').WithMessage("Bitte ein gültiges Quartal angeben");
                // Years from 2001 up to the current UTC year pass.
                RuleFor(vm => vm.Jahr).GreaterThan(2000).LessThanOrEqualTo(DateTime.UtcNow.Year).WithMessage("Bitte ein gültiges Jahr angeben");
                RuleFor(vm => vm.Jahr).LessThanOrEqualTo(DateTime.UtcNow.Year).WithMessage("Bitte ein gültiges Jahr angeben");
                // In the current year, a quarter after the current one is rejected: in May, "Q3"
                // fails. A non-numeric digit passes here and is left to the format rule. The
                // length condition keeps Substring(1, 1) in range.
                RuleFor(vm => vm.QuartalText).Must(q =>
                                                   {
                                                       var aktQrt = ((DateTime.UtcNow.Month - 1) / 3) + 1;
                                                       return   !int.TryParse(q.Substring(1, 1), out var nr) || nr <= aktQrt;
                                                   })
                                             .When(vm => vm.QuartalText.Length == 2 && vm.Jahr == DateTime.UtcNow.Year);
            }
        }
    }
}
