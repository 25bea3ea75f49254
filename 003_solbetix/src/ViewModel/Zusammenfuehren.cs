/*
 * Picking each side opens the search dialog with the other side's PatNr excluded. Assigning
 * PatientA or PatientB loads that patient's Scheine with their services and diagnoses, insurers
 * and enrolments at once. OK warns on a differing name or birth date, stops on an insurer number
 * conflict and asks once for confirmation if no warning was shown. It then writes the merge record
 * by record. Moved Scheine, insurers and enrolments come from the lists loaded at selection time,
 * while long-term diagnoses, to-dos and notes are queried during the merge.
 */
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using solbetix.Model;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace solbetix.ViewModel
{
	/// <summary>
	/// Merges two patient records: the one not kept loses its Scheine, services, diagnoses,
	/// enrolments, insurers, long-term diagnoses, to-dos and doctor's note to the kept one and is
	/// then deleted.
	/// </summary>
	public class PatientZusammenführenViewModel : DbDialogViewModel
	{
		public const string ViewName = "PatientZusammenführenWindow";

		public PatientZusammenführenViewModel()
		{
			SelectPatientACommand = new RelayCommand(SelectPatientAExecute);
			SelectPatientBCommand = new RelayCommand(SelectPatientBExecute);
			PatientABehalten = true;
		}

		/// <summary>
		/// Orders Scheine newest first by GültigVon; ToList materialises the result, so each
		/// Schein's services and diagnoses are queried once at selection instead of on every
		/// enumeration.
		/// </summary>
		private IEnumerable<ScheinInfo> LadeScheine(int patId)
		{
			return Db.GetAll<Schein>("patientid = " + patId).OrderByDescending(s => s.GültigVon)
					.Select(schein => new ScheinInfo()
					{
						Schein = schein,
						Leistungen = Db.GetAll<Leistung>("scheinid=" + schein.Id),
						Diagnosen = Db.GetAll<Diagnose>("scheinid=" + schein.Id)
					})
					.ToList();
		}

		/// <summary>
		/// Orders insurers newest first by ErstelltAm and materialises them, so the merge edits the
		/// same objects the view shows.
		/// </summary>
		private IEnumerable<Kostenträger> LadeKostenträger(int patId)
		{
			return Db.GetAll<Kostenträger>("patientid = " + patId).OrderByDescending(s => s.ErstelltAm).ToList();
		}

		private IEnumerable<Einschreibung> LadeEinschreibungen(int patId)
		{
			return Db.GetAll<Einschreibung>("patientid = " + patId).ToList();
		}

		protected override void OkCommandExecute(object o)
		{
			// Records whether a mismatch prompt was already answered with yes, which replaces the
			// final confirmation.
			bool warned = false;
			if (PatientA.NameVorname != PatientB.NameVorname)
			{
				if (MessageBox($"Der Name der beiden Patienten ist unterschiedlich! '{PatientA.NameVorname}' vs. '{PatientB.NameVorname}'. Fortfahren?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
					return;
				warned = true;
			}
			if (PatientA.Geburtsdatum != PatientB.Geburtsdatum)
			{
				if (MessageBox($"Das Geburtsdatum der beiden Patienten ist unterschiedlich! '{PatientA.Geburtsdatum}' vs. '{PatientB.Geburtsdatum}'. Fortfahren?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
					return;
				warned = true;
			}
			// pat is the record merged away and ziel the one kept; for example, with
			// PatientABehalten true, B's Scheine, enrolments and insurers move to A.
			Patient pat = PatientABehalten ? PatientB : PatientA;
			Patient ziel = PatientABehalten ? PatientA : PatientB;
			IEnumerable<ScheinInfo> scheine = PatientABehalten ? ScheineB : ScheineA;
			IEnumerable<Einschreibung> einschreibungen = PatientABehalten ? EinschreibungenB : EinschreibungenA;
			IEnumerable<Kostenträger> kostenträgerQuelle = PatientABehalten ? KostenträgerB : KostenträgerA;
			IEnumerable<Kostenträger> kostenträgerZiel = PatientABehalten ? KostenträgerA : KostenträgerB;
			// Set when any kept insurer's number starts with a letter; appending a space makes an
			// empty or null number test as a non-letter instead of failing on First.
			bool brauchtPutzVersNr = kostenträgerZiel.Any(k => char.IsLetter((k.VersNummer + " ").First()));
			foreach (Kostenträger kt in kostenträgerQuelle)
			{
				// Source numbers are checked only when they do not start with a digit and the
				// target has a letter-led number, and such a number must already exist on the
				// target. Otherwise the merge stops before anything is written. For example, with
				// target 'A123', source 'B456' conflicts, while '123' or 'A123' pass.
				if (!char.IsDigit((kt.VersNummer + " ").First()))
				{
					if (brauchtPutzVersNr && !kostenträgerZiel.Any(k => k.VersNummer == kt.VersNummer))
					{
						MessageBox($"Die Versichertenummer {kt.VersNummer} bei Patient #{pat.PatNr} steht im Konflikt mit einem Kostenträger bei Patient #{ziel.PatNr}", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
				}
			}
			if (!warned)
				if (MessageBox("Sollen die beiden Patienten wirklich zusammengeführt werden?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
					return;
			// Services and diagnoses are saved before their Schein; nothing here wraps these
			// writes in a transaction, so a failure midway leaves the records moved so far under
			// ziel.
			foreach (ScheinInfo schein in scheine)
			{
				schein.Schein.PatientId = ziel.Id;
				foreach (Leistung l in schein.Leistungen)
					l.PatientId = ziel.Id;
				Db.SaveObjects(schein.Leistungen);
				foreach (Diagnose d in schein.Diagnosen)
					d.PatientId = ziel.Id;
				Db.SaveObjects(schein.Diagnosen);
				Db.SaveObject(schein.Schein);
			}
			foreach (Einschreibung e in einschreibungen)
			{
				e.PatientId = ziel.Id;
				Db.SaveObjects(einschreibungen);
			}
			foreach (Kostenträger k in kostenträgerQuelle)
			{
				k.PatientId = ziel.Id;
				Db.SaveObject(k);
			}
			// Long-term diagnoses are queried with a bound parameter during the merge, not taken
			// from lists loaded at selection.
			foreach (Dauerdiagnose dd in Db.GetAll<Dauerdiagnose>("patientid=@patientid", new[] { new Microsoft.Data.Sqlite.SqliteParameter("@patientid", pat.Id) }))
			{
				dd.PatientId = ziel.Id;
				Db.SaveObject(dd);
			}
			foreach (ToDo todo in ToDo.GetFürPatient(Db, pat.Id))
			{
				todo.PatientId = ziel.Id;
				Db.SaveObject(todo);
			}
			// A patient has one note: when both have one, the moved text is appended to the kept one.
			ArztNotiz notiz = ArztNotiz.Get(Db, pat.Id), zielNotiz = ArztNotiz.Get(Db, ziel.Id);
			// The note moves as it is when the kept patient has none; if pat has no note, neither
			// branch runs.
			if (notiz != ArztNotiz.Empty && zielNotiz == ArztNotiz.Empty)
			{
				notiz.PatientId = ziel.Id;
				Db.SaveObject(notiz);
			}
			else if (notiz != ArztNotiz.Empty)
			{
				zielNotiz.Inhalt += Environment.NewLine + notiz.Inhalt;
				Db.SaveObject(zielNotiz);
				Db.Delete(notiz);
			}
			// The merged-away patient is deleted last, after its dependent records point to ziel.
			Db.Delete(pat);
			MessageBox("Die Patienten wurden erfolgreich zusammengeführt. Bitte überprüfen und korrigieren Sie ggf. das Ergebnis (doppelte Scheine o.ä.).", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
			View.DialogResult = true;
		}

		protected override bool CanOkCommandExecute()
		{
			return PatientA != null && PatientB != null;
		}

		/// <summary>
		/// Opens the search dialog as a child of this view and returns null when it is closed
		/// without OK.
		/// </summary>
		private Patient SelectPatient(int ignorePatNr)
		{
			var vm = new PatientZusammenführenPatAuswahlViewModel()
			{
				IgnorePatNr = ignorePatNr,
				View = ViewService.CreateView(View, PatientZusammenführenPatAuswahlViewModel.ViewName)
			};
			if (vm.View.ShowDialog() != true)
				return null;
			return vm.SelPatient;
		}

		private void SelectPatientBExecute(object obj)
		{
			var p = SelectPatient(PatientA == null ? 0 : PatientA.PatNr);
			if (p != null)
				PatientB = p;
			// Re-checks OK even when the pick was cancelled.
			OkCommand.RaiseCanExecuteChanged();
		}

		private void SelectPatientAExecute(object obj)
		{
			var p = SelectPatient(PatientB == null ? 0 : PatientB.PatNr);
			if (p != null)
				PatientA = p;
			OkCommand.RaiseCanExecuteChanged();
		}

		private Patient patientA;
		public Patient PatientA
		{
			get { return patientA; }
			set
			{
				if (value == patientA)
					return;
				patientA = value;
				OnPropertyChanged(nameof(PatientA));
				// Loading in the setter keeps the lists matched to the current pick; setting null
				// keeps the previous lists.
				if (patientA != null)
				{
					ScheineA = LadeScheine(patientA.Id);
					KostenträgerA = LadeKostenträger(patientA.Id);
					EinschreibungenA = LadeEinschreibungen(patientA.Id);
				}
			}
		}

		private Patient patientB;
		public Patient PatientB
		{
			get { return patientB; }
			set
			{
				if (value == patientB)
					return;
				patientB = value;
				OnPropertyChanged(nameof(PatientB));
				if (patientB != null)
				{
					ScheineB = LadeScheine(patientB.Id);
					KostenträgerB = LadeKostenträger(patientB.Id);
					EinschreibungenB = LadeEinschreibungen(patientB.Id);
				}
			}
		}

		/// <summary>
		/// Pairs a Schein with its services and diagnoses so the merge can move them together.
		/// </summary>
		public class ScheinInfo
		{
			public Schein Schein { get; set; }
			public IEnumerable<Leistung> Leistungen { get; set; }
			public IEnumerable<Diagnose> Diagnosen { get; set; }
		}

		private IEnumerable<ScheinInfo> scheineA;
		public IEnumerable<ScheinInfo> ScheineA
		{
			get { return scheineA; }
			set
			{
				if (value == scheineA)
					return;
				scheineA = value;
				OnPropertyChanged(nameof(ScheineA));
			}
		}

		private IEnumerable<ScheinInfo> scheineB;
		public IEnumerable<ScheinInfo> ScheineB
		{
			get { return scheineB; }
			set
			{
				if (value == scheineB)
					return;
				scheineB = value;
				OnPropertyChanged(nameof(ScheineB));
			}
		}

		private IEnumerable<Kostenträger> kostenträgerA;
		public IEnumerable<Kostenträger> KostenträgerA
		{
			get { return kostenträgerA; }
			set
			{
				if (value == kostenträgerA)
					return;
				kostenträgerA = value;
				OnPropertyChanged(nameof(KostenträgerA));
			}
		}

		private IEnumerable<Kostenträger> kostenträgerB;
		public IEnumerable<Kostenträger> KostenträgerB
		{
			get { return kostenträgerB; }
			set
			{
				if (value == kostenträgerB)
					return;
				kostenträgerB = value;
				OnPropertyChanged(nameof(KostenträgerB));
			}
		}

		public IEnumerable<Einschreibung> EinschreibungenA { get; set; }

		public IEnumerable<Einschreibung> EinschreibungenB { get; set; }

		/// <summary>
		/// true keeps A and merges B into it; false does the reverse.
		/// </summary>
		public bool PatientABehalten { get; set; }

		public bool PatientBBehalten { get; set; }

		public RelayCommand SelectPatientACommand { get; }

		public RelayCommand SelectPatientBCommand { get; }
	}
}
