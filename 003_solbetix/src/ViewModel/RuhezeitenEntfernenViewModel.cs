/*
 * Lets the user tick patients from a supplied list and, on OK, clears ErsteLeistung on each ticked
 * one within one transaction. Each patient is wrapped in a PatientItem that tells this parent when
 * its tick changes, so OK is re-evaluated and enabled only while at least one patient is ticked.
 */
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;

namespace solbetix.ViewModel
{
	public class RuhezeitenEntfernenViewModel : DbDialogViewModel
	{
		public const string ViewName = "RuhezeitenEntfernenWindow";

		public RuhezeitenEntfernenViewModel(IEnumerable<Patient> patienten)
		{
			// IEnumerable hier nicht geeignet wegen öfterer Aufrufe der Eigenschaft.
			Patienten = patienten.Select(p => new PatientItem(this, p)).ToList();
			// Select all and select none go through IsSelected, so each change re-evaluates OK.
			SelectAllCommand = new RelayCommand(o => { foreach (var item in Patienten) item.IsSelected = true; });
			SelectNoneCommand = new RelayCommand(o => { foreach (var item in Patienten) item.IsSelected = false; });
		}

		public IEnumerable<PatientItem> Patienten { get; }

		public RelayCommand SelectAllCommand { get; }

		public RelayCommand SelectNoneCommand { get; }

		protected override bool CanOkCommandExecute()
		{
			return Patienten.Any(p => p.IsSelected);
		}

		protected override void OkCommandExecute(object o)
		{
			int anz = Patienten.Count(p => p.IsSelected);
			// With nothing ticked, a warning is shown and nothing is written.
			if (anz == 0)
			{
				MessageBox("Bitte markieren Sie zuerst die Patienten, bei denen die Ruhezeit entfernt werden soll.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// Commit comes only after every save, so an exception in the loop leaves the
			// transaction uncommitted.
			using (var t = Db.CreateTransaction())
			{
				foreach (PatientItem item in Patienten)
					if (item.IsSelected)
					{
						item.Patient.ErsteLeistung = IntDate.Null;
						Db.SaveObject(item.Patient, t);
					}
				t.Commit();
				// anz was counted before the loop, so the message reports how many were ticked
				// when OK ran.
				MessageBox($"Die Ruhezeit wurde bei {anz} Patienten entfernt.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
				View.DialogResult = true;
			}
		}

		public class PatientItem : INotifyPropertyChanged
		{
			private readonly RuhezeitenEntfernenViewModel vm;

			public PatientItem(RuhezeitenEntfernenViewModel vm, Patient pat)
			{
				this.vm = vm;
				Patient = pat;
				IsSelected = false;
			}

			public Patient Patient { get; }

			private bool isSelected;
			public bool IsSelected
			{
				get { return isSelected; }
				set
				{
					if (isSelected == value)
						return;
					isSelected = value;
					OnPropertyChanged();
					// Makes the parent's OK command re-check CanOkCommandExecute after every tick
					// change.
					vm.OkCommand.RaiseCanExecuteChanged();
				}
			}
			public event PropertyChangedEventHandler PropertyChanged;
			protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
