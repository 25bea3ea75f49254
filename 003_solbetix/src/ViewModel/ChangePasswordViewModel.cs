using solbetix.Model;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Sets a new password for the user ("ChangePasswordWindow"): both entries must agree; an empty
    /// password leaves the user without one, as in the setup wizard.
    /// </summary>
    public class ChangePasswordViewModel : DbDialogViewModel
    {
        public const string ViewName = "ChangePasswordWindow";

        private string fehlertext;

        public ChangePasswordViewModel(Benutzer benutzer)
        {
            Benutzer = benutzer;
            Title = "Neues Passwort für " + benutzer.Name;
        }

        public Benutzer Benutzer { get; }

        public string Password1 { get; set; }

        public string Password2 { get; set; }

        public string Fehlertext
        {
            get => fehlertext;
            private set
            {
                fehlertext = value;
                OnPropertyChanged();
            }
        }

        protected override void OkCommandExecute(object o)
        {
            if ((Password1 ?? string.Empty) != (Password2 ?? string.Empty))
            {
                Fehlertext = "Die beiden Passwörter stimmen nicht überein.";
                return;
            }

            Benutzer.PwHash = string.IsNullOrEmpty(Password1) ? string.Empty : Benutzer.CalcPasswordHash(Benutzer.Id, Password1);
            Db.SaveObject(Benutzer);
            View.DialogResult = true;
        }
    }
}
