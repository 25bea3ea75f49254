/*
 * Runs a search-and-pick dialog used while merging patients. Each change of SuchText reruns a name
 * search, drops the patient whose number is IgnorePatNr from the hits and clears the selection, so
 * IgnorePatNr must be set before typing starts. OK is enabled only while a patient is selected.
 */
using solbetix.Model;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System.Collections.ObjectModel;
using System.Linq;

namespace solbetix.ViewModel
{
	public class PatientZusammenführenPatAuswahlViewModel : DbDialogViewModel
	{
		public const string ViewName = "PatientZusammenführenPatAuswahlWindow";

		public PatientZusammenführenPatAuswahlViewModel()
		{
			Patienten = new ObservableCollection<Patient>();
		}

		public ObservableCollection<Patient> Patienten { get; }
		public int IgnorePatNr { get; set; }

		private Patient selPatient;
		public Patient SelPatient
		{
			get { return selPatient; }
			set
			{
				if (value == selPatient)
					return;
				selPatient = value;
				OnPropertyChanged("SelPatient");
				OkCommand.RaiseCanExecuteChanged();
			}
		}

		private string suchText = string.Empty;
		public string SuchText
		{
			get { return suchText; }
			set
			{
				if (value == suchText)
					return;
				suchText = value;
				OnPropertyChanged("SuchText");
				Suchen();
			}
		}

		protected override bool CanOkCommandExecute()
		{
			return SelPatient != null;
		}

		private void Suchen()
		{
			Patienten.Clear();
			// Texts of zero or one character leave the list empty; for example 'M' finds nothing,
			// while 'Me' searches.
			if (SuchText.Length > 1)
				Patient.SucheNachName(Db, SuchText).ToList().ForEach(x => { if (x.PatNr != IgnorePatNr) Patienten.Add(x); });
			// A new result list always resets the selection, which also disables OK.
			SelPatient = null;
			OkCommand.RaiseCanExecuteChanged();
		}
	}
}
