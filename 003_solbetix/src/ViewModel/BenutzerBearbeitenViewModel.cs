using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Creates or edits a user: name, password, picture (Benutzer.Symbol), the four flag rights and
    /// the doctors the user may work for. OK validates and saves the user with its rights; the
    /// password is stored only as its hash. Löschen deactivates the user.
    /// </summary>
    public class BenutzerBearbeitenViewModel : DbDialogViewModel
    {
        public const string ViewName = "BenutzerBearbeitenWindow";

        private string passwort1;
        private string passwort2;
        private bool passwortÄndern;
        private string validationErrorMessage;

        /// <summary>
        /// One active doctor with the right (BenutzerAcl.ArztWechsel) to work for him.
        /// </summary>
        public class ArztRecht
        {
            public Arzt Arzt { get; init; }
            public bool Erlaubt { get; set; }
        }

        /// <summary>
        /// With an id of 0 a new active user with the default rights is created.
        /// </summary>
        public BenutzerBearbeitenViewModel(int benutzerId = 0)
        {
            if (benutzerId > 0)
            {
                BenutzerMitRechten = new BenutzerMitRechten(Db, Db.Get<Benutzer>(benutzerId));
                LöschenMöglich = Db.GetAll<Benutzer>().Count(b => b.Aktiv) > 1;
            }
            else
            {
                BenutzerMitRechten = new BenutzerMitRechten();
                BenutzerMitRechten.SetDefaultBerechtigungen();
                // A new user always gets a password (an empty one means none).
                passwortÄndern = true;
            }
            Ärzte = Db.GetAll<Arzt>().Where(a => a.Aktiv)
                .Select(a => new ArztRecht { Arzt = a, Erlaubt = benutzerId == 0 || BenutzerMitRechten.DarfZuArztWechseln(a.Id) }).ToList();
            LöschenCommand = new RelayCommand(LöschenExecute, _ => LöschenMöglich);
        }

        public BenutzerMitRechten BenutzerMitRechten { get; }

        public Benutzer Benutzer => BenutzerMitRechten.Benutzer;

        /// <summary>
        /// The picture list's index; the symbol counts from 1, as in the setup wizard.
        /// </summary>
        public int SelectedAvatarIndex
        {
            get => Benutzer.Symbol - 1;
            set => Benutzer.Symbol = value + 1;
        }

        public List<ArztRecht> Ärzte { get; }

        public bool LöschenMöglich { get; }

        public RelayCommand LöschenCommand { get; }

        /// <summary>
        /// For an existing user the password is kept unless this is set.
        /// </summary>
        public bool PasswortÄndern
        {
            get => passwortÄndern;
            set
            {
                if (passwortÄndern == value) return;
                passwortÄndern = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by the view from its password boxes.
        /// </summary>
        public string Passwort1
        {
            get => passwort1;
            set
            {
                if (passwort1 == value) return;
                passwort1 = value;
                OnPropertyChanged();
            }
        }

        public string Passwort2
        {
            get => passwort2;
            set
            {
                if (passwort2 == value) return;
                passwort2 = value;
                OnPropertyChanged();
            }
        }

        public string ValidationErrorMessage
        {
            get => validationErrorMessage;
            set
            {
                if (validationErrorMessage == value) return;
                validationErrorMessage = value;
                OnPropertyChanged();
            }
        }

        protected override void OkCommandExecute(object o)
        {
            Benutzer.ValidationEnabled = true;
            Benutzer.TriggerAllPropertiesChanged();
            var res = Benutzer.GetValidationResult();
            var fehler = res.Errors.Select(e => e.ErrorMessage).ToList();
            if (PasswortÄndern && (Passwort1 ?? string.Empty) != (Passwort2 ?? string.Empty))
                fehler.Add("Die Passwörter stimmen nicht überein.");
            ValidationErrorMessage = string.Join("\n", fehler);
            if (fehler.Any())
                return;

            Speichern();
            View.DialogResult = true;
        }

        /// <summary>
        /// Saves the user, its password hash (which needs the user's id, so a new user is saved
        /// twice) and replaces its stored rights by the ones set here.
        /// </summary>
        private void Speichern()
        {
            using var tx = Db.CreateTransaction();
            Db.SaveObject(Benutzer, tx);
            if (PasswortÄndern)
            {
                // An empty password gives an empty hash: the user logs in without one.
                Benutzer.PwHash = string.IsNullOrEmpty(Passwort1) ? string.Empty : Benutzer.CalcPasswordHash(Benutzer.Id, Passwort1);
                Db.SaveObject(Benutzer, tx);
            }

            var alteRechte = Db.GetAll<BenutzerAcl>("benutzerid=@id", new[] { new SqliteParameter("@id", Benutzer.Id) }, tx);
            Db.Delete(alteRechte, tx);
            var rechte = BenutzerMitRechten.Berechtigungen.Where(b => b.Berechtigung != BenutzerAcl.ArztWechsel)
                .Select(b => new BenutzerAcl(Benutzer.Id, b.Berechtigung, b.Parameter))
                .Concat(Ärzte.Where(a => a.Erlaubt).Select(a => new BenutzerAcl(Benutzer.Id, BenutzerAcl.ArztWechsel, a.Arzt.Id)));
            Db.SaveObjects(rechte, tx);
            tx.Commit();
        }

        private void LöschenExecute(object obj)
        {
            if (MessageBox("Sind Sie sicher, dass Sie diesen Benutzer löschen möchten?", "Bestätigen",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Other records keep referring to the user, so it is only deactivated.
            Benutzer.Aktiv = false;
            Db.SaveObject(Benutzer);
            View.DialogResult = true;
        }
    }
}
