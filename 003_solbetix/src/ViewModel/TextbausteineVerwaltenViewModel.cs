/*
 * Loads every snippet from the database, sorted by Kürzel, into an observable collection that the
 * view binds to. The edit and delete commands act on the command parameter when it is a
 * Textbaustein and otherwise on the current selection. Bearbeiten opens the edit dialog modally.
 * After OK it puts the saved snippet into the list, selects it and sets WasChanged. Löschen asks
 * for confirmation, then removes the snippet from the database and from the list. New snippets are
 * appended at the end, so the Kürzel order holds only for the entries loaded at construction.
 */
using System.Collections.ObjectModel;
using solbetix.Model;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    /// <summary>
    /// Lists the text snippets and adds, edits or deletes them; WasChanged tells the note dialogs
    /// to reload the TextbausteinService.
    /// </summary>
    public class TextbausteineVerwaltenViewModel : DbDialogViewModel
    {
        public const string ViewName = "TextbausteineVerwaltenWindow";

        private Textbaustein selTextbaustein;

        public TextbausteineVerwaltenViewModel()
        {
            Title = "Textbausteine verwalten";
            Textbausteine = new ObservableCollection<Textbaustein>(Db.GetAll<Textbaustein>().OrderBy(t => t.Kürzel));
            NeuCommand = new RelayCommand(_ => Bearbeiten(null));
            // With no Textbaustein parameter and nothing selected, this passes null, and
            // Bearbeiten then opens the dialog for a new snippet.
            BearbeitenCommand = new RelayCommand(o => Bearbeiten(o as Textbaustein ?? SelTextbaustein));
            // If neither the parameter nor the selection gives a snippet, Löschen receives null
            // and does nothing.
            LöschenCommand = new RelayCommand(o => Löschen(o as Textbaustein ?? SelTextbaustein));
        }

        /// <summary>
        /// textbaustein null creates a new one. The dialog edits its own copy, which replaces the
        /// list entry once it was saved.
        /// </summary>
        private void Bearbeiten(Textbaustein textbaustein)
        {
            // The dialog view model is disposed once the dialog has closed, whatever its result.
            using (var vm = new TextbausteinBearbeitenViewModel(textbaustein?.Id ?? 0))
            {
                vm.View = ViewService.CreateView(View, TextbausteinBearbeitenViewModel.ViewName);
                // Cancel, or closing the window without OK, leaves the list, the selection and
                // WasChanged untouched.
                if (vm.View.ShowDialog() != true) return;

                // A snippet not found in the list, as with the null passed for a new one, gives -1
                // and is added; a found one is replaced at its old position.
                int index = Textbausteine.IndexOf(textbaustein);
                if (index < 0)
                    Textbausteine.Add(vm.Textbaustein);
                else
                    Textbausteine[index] = vm.Textbaustein;
                SelTextbaustein = vm.Textbaustein;
                WasChanged = true;
            }
        }

        private void Löschen(Textbaustein textbaustein)
        {
            if (textbaustein == null) return;
            if (MessageBox($"Soll der Textbaustein \"{textbaustein.Kürzel}\" wirklich gelöscht werden?", "Bestätigen",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The database row goes first, and the list entry is removed only after the delete
            // call returns.
            Db.Delete(textbaustein);
            Textbausteine.Remove(textbaustein);
            WasChanged = true;
        }

        public ObservableCollection<Textbaustein> Textbausteine { get; }

        public Textbaustein SelTextbaustein
        {
            get => selTextbaustein;
            set
            {
                if (selTextbaustein == value) return;
                selTextbaustein = value;
                OnPropertyChanged();
            }
        }

        public bool WasChanged { get; private set; }

        public RelayCommand NeuCommand { get; }
        public RelayCommand BearbeitenCommand { get; }
        public RelayCommand LöschenCommand { get; }
    }
}
