/*
 * Edits one doctor's note for a patient: an existing note loaded by id, or a new one tied to the
 * patient when the id is 0. OK saves the note before the base class handles closing, and the text
 * snippet manager can be opened from here.
 */
using solbetix.Model;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using solbetix.Service;

namespace solbetix.ViewModel
{
    public class ArztNotizBearbeitenViewModel: DbDialogViewModel
    {
        public const string ViewName = "ArztNotizBearbeitenWindow";

        public ArztNotizBearbeitenViewModel(string patName, int patId, int notizId)
        {
            // For notizId 0, nothing is loaded and the new note gets only the patient id.
            ArztNotiz = notizId != 0 ? Db.Get<ArztNotiz>(notizId) : new ArztNotiz()
            {
                PatientId = patId
            };
            Title = "Arztnotiz für " + patName;

            TextbausteinCommand = new RelayCommand(TextbausteinExecute);
        }


        private void TextbausteinExecute(object obj)
        {
            using (var vm = new TextbausteineVerwaltenViewModel())
            {
                vm.View = ViewService.CreateView(View, TextbausteineVerwaltenViewModel.ViewName);
                vm.View.ShowDialog();
                // The snippet service reloads from the database only when the manager reports
                // changes.
                if (vm.WasChanged)
                {
                    ServiceLocator.Get<TextbausteinService>().LoadFromDatabase();
                }
            }
        }
        protected override void OkCommandExecute(object o)
        {
            // Saved before the base OK handler runs, so the note is written before the dialog
            // closes.
            Db.SaveObject(ArztNotiz);
            base.OkCommandExecute(o);
        }

        public ArztNotiz ArztNotiz
        {
            get;
        }


        public RelayCommand TextbausteinCommand { get; set; }
    }
}
