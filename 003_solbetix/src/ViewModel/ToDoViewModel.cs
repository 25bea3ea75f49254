using solbetix.Model;
using VELMEDOR.Core.ViewModel;

namespace solbetix.ViewModel
{
    public class ToDoViewModel
    {
        public interface ITodoDeleteNotification
        {
            void OnToDoDeleted(int todoId);
        }

        public ToDoViewModel(ToDo todo, Database db, ITodoDeleteNotification notify)
        {
            ToDo = todo;
            this.db = db;
            this.todo = todo;
            this.notify = notify;
            string displayText;
            switch (todo.Kategorie)
            {
                case 1:
                    displayText = todo.Datum.QuartalJahrText + " muss bei diesem Patienten noch abgerechnet werden.";
                    break;
                default:
                    displayText = "Unbekannte Kategorie " + todo.Kategorie.ToString();
                    break;
            }
            DisplayText = displayText;
            DeleteCommand = new RelayCommand(DeleteExecute);
        }
        private readonly ToDo todo;
        private readonly Database db;
        private readonly ITodoDeleteNotification notify;

        void DeleteExecute(object obj)
        {
            db.Delete(todo);
            // The listener may be null. It is called only after the database delete has returned.
            notify?.OnToDoDeleted(todo.Id);
        }

        public string DisplayText { get; }
        public RelayCommand DeleteCommand { get; }
        public ToDo ToDo { get; }
    }
}
