/*
 * Edits one doctor record in a dialog, either a new one or an existing one passed in. On OK, the
 * record's own validation runs and is extended by uniqueness checks for Kürzel and Lanr that are
 * handed to the caller through IArztBearbeitenCallback, but only for values changed since
 * construction. Delete closes the dialog with DialogResult false and sets Löschen, so the caller
 * must check Löschen to tell deletion apart from cancelling.
 */
using FluentValidation.Results;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using System.Windows.Input;

namespace solbetix.ViewModel
{
    public class ArztBearbeitenViewModel : DbDialogViewModel
    {
        /// <summary>
        /// Supplies the uniqueness checks; the dialog itself does not query existing doctors.
        /// </summary>
        private readonly IArztBearbeitenCallback callback;
        /// <summary>
        /// Values at construction; an unchanged Kürzel or Lanr skips the uniqueness check so a
        /// record does not clash with itself.
        /// </summary>
        private string origLanr;
        private string origKürzel;
        public const string ViewName = "ArztBearbeitenWindow";

        public interface IArztBearbeitenCallback
        {
            bool ArztBearbeitenLanrOk(int praxisId, string lanr);
            bool ArztBearbeitenKürzelOk(string kürzel);
        }

        public ArztBearbeitenViewModel(IArztBearbeitenCallback callback)
            : this(new Arzt(), callback)
        {
            // New doctors start as active.
            Arzt.Aktiv = true;
        }

        public ArztBearbeitenViewModel(Arzt arzt, IArztBearbeitenCallback callback)
        {
            Arzt = arzt;
            this.origLanr = arzt.Lanr;
            this.origKürzel = arzt.Kürzel;
            LöschenCommand = new RelayCommand(LöschenExecute);
            this.callback = callback;
        }

        private void LöschenExecute(object obj)
        {
            if (MessageBox("Sind Sie sicher, dass Sie diesen Arzt löschen möchten?", "Bestätigen", 
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Löschen = true;
            // Closes the dialog as not confirmed; Löschen, set just before, tells the caller that
            // deletion was meant.
            View.DialogResult = false;
        }

        protected override void OkCommandExecute(object o)
        {
            Arzt.ValidationEnabled = true;
            var res = Arzt.GetValidationResult();
            // A blank Kürzel is not checked for uniqueness, while a changed Lanr is checked even
            // when blank.
            if (Arzt.Kürzel != origKürzel && !string.IsNullOrWhiteSpace(Arzt.Kürzel) && !callback.ArztBearbeitenKürzelOk(Arzt.Kürzel))
            {
                res.Errors.Add(new ValidationFailure("Kürzel", "Das Kürzel wird bereits verwendet"));
            }
            if (Arzt.Lanr != origLanr && !callback.ArztBearbeitenLanrOk(Arzt.PraxisId, Arzt.Lanr))
            {
                res.Errors.Add(new ValidationFailure("Lanr", "Diese LANR wird bereits verwendet"));
            }
            Arzt.TriggerAllPropertiesChanged();
            // The callback failures were added to the result first, so IsValid and the message
            // include them.
            ValidationErrorMessage = res.IsValid ? string.Empty : res.ToString();
            // The base OK handler is not called; the dialog closes only on a valid result and
            // otherwise stays open showing the message.
            if (res.IsValid)
            {
                View.DialogResult = true;
            }
        }

        public Arzt Arzt { get; set; }
        private string validationErrorMessage;
        public string ValidationErrorMessage
        {
            get => validationErrorMessage;
            set
            {
                if (validationErrorMessage == value)
                    return;
                validationErrorMessage = value;
                OnPropertyChanged(nameof(ValidationErrorMessage));
            }
        }
        private bool löschenMöglich;
        /// <summary>
        /// Not set in this class; outside code decides whether deletion is offered.
        /// </summary>
        public bool LöschenMöglich
        {
            get => löschenMöglich;
            set
            {
                if (löschenMöglich == value)
                    return;
                löschenMöglich = value;
                OnPropertyChanged(nameof(LöschenMöglich));
            }
        }


        public bool Löschen { get; private set; }
        public ICommand LöschenCommand { get; }



        protected override void Disposing()
        {
            Arzt = null;
            base.Disposing();
        }
    }
}
