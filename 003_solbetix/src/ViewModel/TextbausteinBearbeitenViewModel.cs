using Microsoft.Data.Sqlite;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Edits one text snippet (id 0: a new one) and saves it on OK.
    /// </summary>
    public class TextbausteinBearbeitenViewModel : DbDialogViewModel
    {
        public const string ViewName = "TextbausteinBearbeitenWindow";

        /// <summary>
        /// The note windows take the word before the cursor up to one of these characters, so an
        /// abbreviation holding one of them could never be expanded.
        /// </summary>
        private static readonly char[] Trennzeichen = { ' ', '\r', '\n', '.', ';', ':', ',' };

        public TextbausteinBearbeitenViewModel(int textbausteinId)
        {
            Textbaustein = textbausteinId != 0 ? Db.Get<Textbaustein>(textbausteinId) : new Textbaustein();
            Title = textbausteinId != 0 ? "Textbaustein bearbeiten" : "Neuer Textbaustein";
        }

        public Textbaustein Textbaustein { get; }

        protected override void OkCommandExecute(object o)
        {
            if (string.IsNullOrEmpty(Textbaustein.Kürzel) || string.IsNullOrEmpty(Textbaustein.Text))
            {
                MessageBox("Bitte geben Sie ein Kürzel und einen Text ein.", "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            if (Textbaustein.Kürzel.IndexOfAny(Trennzeichen) >= 0)
            {
                MessageBox("Das Kürzel darf keine Leerzeichen und keines der Zeichen . ; : , enthalten.", "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            if (Db.GetAll<Textbaustein>("kuerzel=@kuerzel and id<>@id",
                    new[] { new SqliteParameter("@kuerzel", Textbaustein.Kürzel), new SqliteParameter("@id", Textbaustein.Id) }).Any())
            {
                MessageBox($"Das Kürzel \"{Textbaustein.Kürzel}\" ist bereits vergeben.", "Fehler", icon: MessageBoxImage.Error);
                return;
            }

            Db.SaveObject(Textbaustein);
            base.OkCommandExecute(o);
        }
    }
}
