/*
 * Holds the state of a dialog that creates, shows or deletes a Praxis, built from a new record, an
 * id looked up in Db, or a given object. OK runs the model's validation plus a check that no other
 * active Praxis already uses the BSNR. It closes with true only when both pass; otherwise the
 * error text stays on screen. Deleting asks for confirmation, sets Löschen and closes with false,
 * so callers must read Löschen to tell a delete from a cancel.
 */
using FluentValidation.Results;
using solbetix.Model;
using VELMEDOR.Core.ViewModel;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace solbetix.ViewModel
{
	public class PraxisBearbeitenViewModel : DbDialogViewModel
	{
		public const string ViewName = "PraxisBearbeitenWindow";

		void LöschenExecute(object obj)
		{
			if (MessageBox("Sind Sie sicher, dass Sie diese Betriebsstätte und alle zugeordneten Ärzte löschen möchten?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;
			Löschen = true;
			View.DialogResult = false;
		}

		public PraxisBearbeitenViewModel() // neue Praxis
		{
			Praxis = new Praxis();
			// Only a new record is marked active here; loaded or passed-in records keep their
			// stored state.
			Praxis.Aktiv = true;
			LöschenCommand = new RelayCommand(LöschenExecute);
		}

		public PraxisBearbeitenViewModel(int id) // nur vorhandene Praxis anzeigen
		{
			Praxis = Db.Get<Praxis>(id);
			LöschenCommand = new RelayCommand(LöschenExecute);
		}

		public PraxisBearbeitenViewModel(Praxis praxis) // nur vorhandene Praxis anzeigen
		{
			Praxis = praxis;
			LöschenCommand = new RelayCommand(LöschenExecute);
		}

		protected override void OkCommandExecute(object o)
		{
			// Validation is switched on and every property is re-announced first, so bound fields
			// show their errors before the result is read.
			Praxis.ValidationEnabled = true;
			Praxis.TriggerAllPropertiesChanged();
			ValidationResult valres = Praxis.GetValidationResult();
			// Ist die BSNR bereits in Verwendung?
			Praxis praxExistierend = Db.GetAll<Praxis>().FirstOrDefault(p => p.Aktiv && p.Bsnr == Praxis.Bsnr);
			// The Id comparison lets a Praxis keep its own BSNR when it is edited; inactive
			// records with the same BSNR are ignored.
			if (praxExistierend != null && praxExistierend.Id != Praxis.Id)
				valres.Errors.Add(new ValidationFailure("Bsnr", "Die BSNR " + Praxis.Bsnr + " wird bereits verwendet."));

			if (!valres.IsValid)
			{
				ValidationErrorMessage = valres.ToString();
				return;
			}
			// Clearing the text on success removes a stale error left from an earlier failed
			// attempt.
			ValidationErrorMessage = string.Empty;
			View.DialogResult = true;
		}

		public List<string> Bundesländer { get; } = new List<string>()
		{
			"Baden-Württemberg",
			"Bayern",
			"Berlin",
			"Brandenburg",
			"Bremen",
			"Hamburg",
			"Hessen",
			"Mecklenburg-Vorpommern",
			"Niedersachsen",
			"Nordrhein-Westfalen",
			"Rheinland-Pfalz",
			"Saarland",
			"Sachsen",
			"Sachsen-Anhalt",
			"Schleswig-Holstein",
			"Thüringen"
			};

		protected override void Disposing()
		{
			Praxis = null;
			base.Disposing();
		}

		public Praxis Praxis { get; set; }

		public bool Löschen { get; set; }

		public ICommand LöschenCommand { get; }

		private bool löschenMöglich;
		public bool LöschenMöglich
		{
			get { return löschenMöglich; }
			set
			{
				if (löschenMöglich == value)
					return;
				löschenMöglich = value;
				OnPropertyChanged("LöschenMöglich");
			}
		}

		private string validationErrorMessage;
		public string ValidationErrorMessage
		{
			get { return validationErrorMessage; }
			set
			{
				if (validationErrorMessage == value)
					return;
				validationErrorMessage = value;

				OnPropertyChanged("ValidationErrorMessage");
			}
		}
	}
}
