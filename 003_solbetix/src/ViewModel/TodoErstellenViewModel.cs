using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using System;

namespace solbetix.ViewModel
{
	public class TodoErstellenViewModel : DbDialogViewModel
    {
        public const string ViewName = "TodoErstellenWindow";

        public TodoErstellenViewModel(int patientId, int arztId = 0)
        {
            ToDo = new ToDo();
            ToDo.PatientId = patientId;
            ToDo.Datum = IntDate.Today.QuartalStart;
            ToDo.ArztId = arztId;
            ToDo.Kategorie = 1;
            Jahr = ToDo.Datum.Year;
            Quartal = ToDo.Datum.Quartal;
            NächstesQuartalCommand = new RelayCommand(NächstesQuartalExecute);
            VorherigesQuartalCommand = new RelayCommand(VorherigesQuartalExecute);
        }

        void VorherigesQuartalExecute(Object obj)
        {
            // Stepping back wraps across the year: quarter 1 of 2024 becomes quarter 4 of 2023. A
            // quarter below 1 can only come from setting Quartal directly, and it is left
            // unchanged.
            if (Quartal < 1) return;
            int prevQuartal = Quartal - 1;
            int prevJahr = Jahr;
            if (prevQuartal < 1)
            {
                prevQuartal = 4;
                prevJahr--;
            }
            Quartal = prevQuartal;
            Jahr = prevJahr;
        }

        void NächstesQuartalExecute(Object obj)
        {
            // Stepping forward wraps the same way: quarter 4 of 2023 becomes quarter 1 of 2024. A
            // value above 4 is left unchanged.
            if (Quartal > 4) return;
            int nextQuartal = Quartal + 1;
            int nextJahr = Jahr;
            if (nextQuartal > 4)
            {
                nextJahr++;
                nextQuartal = 1;
            }
            Quartal = nextQuartal;
            Jahr = nextJahr;
        }

        public ToDo ToDo { get; }
        
        public RelayCommand NächstesQuartalCommand { get; }
        public RelayCommand VorherigesQuartalCommand { get; }

        protected override void OkCommandExecute(object o)
        {
            if (Quartal < 1 || Quartal > 4)
            {
                MessageBox(
                "Bitte geben Sie ein gültiges Quartal an.",
                "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            // Rejects years before 2000 and years more than one past the current UTC year; for
            // example, in 2025 the year 2027 fails.
            if (Jahr < 2000 || Jahr > DateTime.UtcNow.Year + 1)
            {
                MessageBox(
                "Bitte geben Sie ein gültiges Jahr an.",
                "Fehler", icon: MessageBoxImage.Error);
                return;
            }
            // Stored as the first day of the quarter; for example, quarter 2 gives month 4.
            ToDo.Datum = new IntDate(Jahr, Quartal * 3 - 2, 1);
            base.OkCommandExecute(o);
        }

        int quartal;

        public int Quartal
        {
            get => this.quartal;
            set
            {
                if (this.quartal == value) return;
                this.quartal = value;
                OnPropertyChanged(nameof(Quartal));
            }
        }

        int jahr;

        public int Jahr
        {
            get => this.jahr;
            set
            {
                if (this.jahr == value) return;
                this.jahr = value;
                OnPropertyChanged(nameof(Jahr));
            }
        }
    }
}
