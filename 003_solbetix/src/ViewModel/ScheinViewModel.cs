/*
 * Presents one billing form (Schein) of a patient as date rows that each group the services
 * (Leistungen) and diagnoses entered on that day, and handles adding, editing and deleting them.
 * CreateAll builds one view model per Schein from a treatment history. The constructor groups the
 * entries into rows sorted newest first, and GetZeile keeps that order when rows are added later.
 * Each edit command first passes IstErlaubt, then changes the database and the row collections,
 * raises property changes for the derived flags, and reports the change through
 * PatientUpdateWatcher so other views can refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using solbetix.Kbv;
using solbetix.Model;
using Diagnose = solbetix.Model.Diagnose;
using Kostenträger = solbetix.Model.Kostenträger;
using solbetix.Util;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System.Windows.Input;

namespace solbetix.ViewModel
{
	public class ScheinViewModel : DbViewModel, IBehandungsverlaufEintrag
	{
		private readonly IPatientKontext patKontext;
		readonly PatientUpdateWatcher updateWatcher;
		bool isSelected;
		bool andererArzt;
		bool scheinIstOffenUndAktuell;
		bool scheinIstOffenUndAlt;
		bool patientHatDauerdiagnosen;
		object selectedItem;

		/// <summary>
		/// Each Schein gets only the services and diagnoses whose ScheinId matches its Id. First
		/// throws if no Kostenträger has the Schein's KostenträgerId. ToList makes the view models
		/// once, so enumerating the result again does not create new instances.
		/// </summary>
		public static IEnumerable<ScheinViewModel> CreateAll(IPatientKontext patVm,
											solbetix.Model.Behandlungsverlauf behandlungsverlauf,
											IEnumerable<Kostenträger> kostenträger)
		{
			return behandlungsverlauf.Scheine
				.Select(schein => new ScheinViewModel(patVm, schein,
								behandlungsverlauf.Leistungen.Where(l => l.ScheinId == schein.Id).ToList(),
								behandlungsverlauf.Diagnosen.Where(d => d.ScheinId == schein.Id).ToList(),
								kostenträger.First(kt => kt.Id == schein.KostenträgerId))).ToList();
		}

		public ScheinViewModel(IPatientKontext patKontext, Model.Schein schein, IEnumerable<Leistung> leistungen, IEnumerable<Diagnose> diagnosen, Kostenträger kostenträger)
		{
			this.patKontext = patKontext;

			updateWatcher = ServiceLocator.Get<PatientUpdateWatcher>(false);
			this.DauerdiagnosenÜbernehmenCommand = new RelayCommand(DauerdiagnosenÜbernehmenExecute);
			this.DiagnoseLöschenCommand = new RelayCommand(DiagnoseLöschenExecute);
			this.LeistungLöschenCommand = new RelayCommand(LeistungLöschenExecute);
			this.NeueLeistungCommand = new RelayCommand(NeueLeistungExecute);
			this.DiagnoseBearbeitenCommand = new RelayCommand(DiagnoseBearbeitenExecute);

			this.Schein = schein;
			// Both flags need AbrechnungId 0. GültigBis then decides which one is set, so at most
			// one of them is true, and both are false when AbrechnungId is not 0.
			this.ScheinIstOffenUndAktuell = schein.AbrechnungId == 0 && schein.GültigBis >= IntDate.Today;
			this.ScheinIstOffenUndAlt = schein.AbrechnungId == 0 && schein.GültigBis < IntDate.Today;
			this.Kostenträger = kostenträger;

			// Keyed by the date's integer Value, so services and diagnoses from the same day share
			// one row.
			var zeilenDict = new Dictionary<int, ScheinZeile>();
			foreach (var leist in leistungen)
			{
				ScheinZeile zeile;
				bool zeileNeu = !zeilenDict.TryGetValue(leist.Datum.Value, out zeile);
				if (zeileNeu)
					zeile = new ScheinZeile(leist.Datum);
				zeile.Leistungen.Add(leist);

				if (zeileNeu)
					zeilenDict[leist.Datum.Value] = zeile;
			}

			foreach (var diag in diagnosen)
			{
				ScheinZeile zeile;
				bool zeileNeu = !zeilenDict.TryGetValue(diag.Datum.Value, out zeile);
				if (zeileNeu)
					zeile = new ScheinZeile(diag.Datum);
				zeile.Diagnosen.Add(diag);

				if (zeileNeu)
					zeilenDict[diag.Datum.Value] = zeile;
			}

			// Newest date first. GetZeile and DauerdiagnosenÜbernehmenExecute rely on this
			// descending order.
			this.Zeilen = new ObservableCollection<ScheinZeile>(zeilenDict.Values.OrderByDescending(z => z.Datum));
		}

		/// <summary>
		/// Opens the edit dialog for the diagnosis passed as command parameter. After a confirmed
		/// close, the old instance leaves its row, and unless the dialog deleted it a clone of the
		/// edited diagnosis goes into the row for its possibly new date.
		/// </summary>
		private void DiagnoseBearbeitenExecute(object obj)
		{
			if (!IstErlaubt())
				return;

			var diag = obj as Diagnose;
			if (diag == null)
				return;

			using (var diagVm = new DiagnoseBearbeitenViewModel(diag.Id, patKontext.Patient.Geburtsdatum, GeschlechtConverter.FromString(patKontext.Patient.Geschlecht)))
			{
				diagVm.View = ViewService.CreateView(ViewService.MainView, "DiagnoseBearbeitenWindow");
				if (diagVm.View.ShowDialog() == true)
				{
					var zeile = Zeilen.First(z => z.Diagnosen.Contains(diag));
					zeile.Diagnosen.Remove(diag);
					if (!diagVm.DiagnoseGelöscht)
					{
						GetZeile(diagVm.Diagnose.Datum).Diagnosen.Add(diagVm.Diagnose.Clone());
					}
					// The old row is dropped only when neither list has entries left, so a day
					// that still has services stays visible.
					if (!zeile.Diagnosen.Any() && !zeile.Leistungen.Any())
						Zeilen.Remove(zeile);

					updateWatcher.RaisePatientChanged(patKontext.Patient.PatNr);

					if (zeile.Diagnosen.Count == 0)
					{
						OnPropertyChanged(nameof(this.HatKeineDiagnosen));
						OnPropertyChanged(nameof(this.NurSekundärIcdCodesVorhanden));
					}
				}
			}
		}

		/// <summary>
		/// Empties the rows before the base class disposes.
		/// </summary>
		protected override void Disposing()
		{
			Zeilen.Clear();
			base.Disposing();
		}

		private void LeistungLöschenExecute(object obj)
		{
			if (!IstErlaubt())
				return;

			var leist = obj as Leistung;
			if (leist != null)
				LeistungLöschen(leist);
		}

		/// <summary>
		/// Shows an error box and returns false if the patient is locked or the current user may
		/// not enter data. The patient lock is checked first.
		/// </summary>
		private bool IstErlaubt()
		{
			if (patKontext.Patient.Gesperrt)
			{
				MessageBox("Der Patient ist gesperrt und muss reaktiviert werden bevor wieder Daten bearbeitet werden können.", "Fehler",
				MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			if (!patKontext.AbrechnungsKontext.AktuellerBenutzerMitRechten.DarfDatenErfassen)
			{
				MessageBox("Der aktuelle Benutzer verfügt über keine Berechtigung für diese Aktion.",
					"Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Holding Shift skips the confirmation. The entry leaves its row, and an emptied row is
		/// removed, before the database delete. The selection is cleared through the field because
		/// the SelectedItem setter ignores null.
		/// </summary>
		public void LeistungLöschen(Leistung leist)
		{
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
				if (MessageBox($"Möchten Sie die Leistung mit der Ziffer {leist.Code} vom {leist.Datum} wirklich löschen?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					return;

			var zeile = Zeilen.First(z => z.Leistungen.Contains(leist));
			zeile.Leistungen.Remove(leist);
			if (zeile.Diagnosen.Count == 0 && zeile.Leistungen.Count == 0)
				Zeilen.Remove(zeile);

			Db.Delete(leist);

			if (zeile.Leistungen.Count == 0)
				OnPropertyChanged(nameof(this.HatKeineLeistungen));

			updateWatcher.RaisePatientChanged(patKontext.Patient.PatNr);
			if (this.SelectedItem == leist)
				this.selectedItem = null;
		}

		/// <summary>
		/// The date defaults to the selected diagnosis's or service's date, else today. A
		/// ScheinZeile passed as parameter overrides it. Existing row dates are highlighted in the
		/// dialog.
		/// </summary>
		private void NeueLeistungExecute(object obj)
		{
			if (!IstErlaubt())
				return;

			var leistungDatum = (this.SelectedItem as Diagnose)?.Datum ??
								(this.SelectedItem as Leistung)?.Datum ??
								IntDate.Today;

			// Stops before the dialog opens, because each new service copies a contract type from
			// the selected Kostenträger.
			if (string.IsNullOrEmpty(Kostenträger.VertragsTyp))
			{
				MessageBox("Der aktive Kostenträger hat keinen gültigen Vertragstyp. Bitte bearbeiten Sie den Kostenträger und wählen Sie einen Vertragstyp.", 
					"Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			var kts = new List<Kostenträger>() { Kostenträger };
			using (var leistVm = new NeueLeistung2ViewModel(Schein.GültigVon, Schein.GültigBis,
								patKontext.Patient.Geburtsdatum, leistungDatum,
								kts, Kostenträger, patKontext.RegelwerksKontext, patKontext.AbrechnungsKontext))
			{
				var daten = this.Zeilen.Select(z => z.Datum).Distinct().ToList();
				leistVm.Leistungserbringer = patKontext.AbrechnungsKontext.AktuellerArzt.NameMitTitel;
				foreach (var datum in daten)
					leistVm.HightlightDates.Add(datum.AsDate);

				if (obj is ScheinZeile zeile)
					leistVm.Datum = zeile.Datum;

				leistVm.View = ViewService.CreateView(ViewService.MainView, "NeueLeistung2Window");

				leistVm.ErsteLeistung = this.HatKeineLeistungen;
				// The first service starts with the flag off; the form's flag changes only when
				// it is saved below.
				leistVm.Vertretung = !leistVm.ErsteLeistung && Schein.Vertretung;
				if (leistVm.View.ShowDialog() == true)
				{
					// count records whether any service was actually created, so the Schein's
					// Vertretung flag is not changed when nothing was selected.
					int count = 0;
					foreach (var leistCode in leistVm.GewählteLeistungsCodes)
					{
						var leist = new Leistung();
						leist.ScheinId = Schein.Id;
						leist.PatientId = patKontext.Patient.Id;
						leist.ArztId = patKontext.AbrechnungsKontext.AktuellerArzt.Id;
						leist.BenutzerId = patKontext.AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id;
						leist.Code = leistCode;
						leist.Vertretung = leistVm.Vertretung;
						leist.VertragsTyp = leistVm.SelKostenträger.Kostenträger.VertragsTyp;
						leist.Datum = leistVm.Datum;
						// Only services dated today get the current time. Others get IntTime.Null.
						leist.Uhrzeit = leistVm.Datum == IntDate.Today ? IntTime.Now : IntTime.Null;
						GetZeile(leist.Datum).Leistungen.Add(leist);
						Db.SaveObject(leist);
						count++;

						patKontext.LeistungHinzugefügt(leist);
					}

					// The Vertretung choice goes to the Schein only for its first services, only
					// when it differs, and only when at least one service was saved.
					if (leistVm.ErsteLeistung && leistVm.Vertretung != Schein.Vertretung && count > 0)
					{
						Schein.Vertretung = leistVm.Vertretung;
						Schein.SaveVetretung(Db);
					}

					OnPropertyChanged(nameof(this.HatKeineLeistungen));
					updateWatcher.RaisePatientChanged(patKontext.Patient.PatNr);
				}
			}
		}

		/// <summary>
		/// Mirrors LeistungLöschen. HatKeineDiagnosen and NurSekundärIcdCodesVorhanden are raised
		/// only when the affected row has no diagnoses left.
		/// </summary>
		private void DiagnoseLöschen(Diagnose diag)
		{
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
				if (MessageBox($"Möchten Sie die Diagnose {diag.Code} vom {diag.Datum} wirklich löschen?", "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					return;

			var scheinZeile = Zeilen.First(z => z.Diagnosen.Contains(diag));
			scheinZeile.Diagnosen.Remove(diag);
			if (scheinZeile.Leistungen.Count == 0 && scheinZeile.Diagnosen.Count == 0)
				this.Zeilen.Remove(scheinZeile);

			Db.Delete(diag);

			if (scheinZeile.Diagnosen.Count == 0)
			{
				OnPropertyChanged(nameof(this.HatKeineDiagnosen));
				OnPropertyChanged(nameof(this.NurSekundärIcdCodesVorhanden));
			}

			updateWatcher.RaisePatientChanged(patKontext.Patient.PatNr);
			if (this.SelectedItem == diag)
				this.selectedItem = null;
		}

		private void DiagnoseLöschenExecute(object obj)
		{
			if (!IstErlaubt())
				return;

			var diag = obj as Diagnose;
			if (diag != null)
				DiagnoseLöschen(diag);
		}

		private void DauerdiagnosenÜbernehmenExecute(object obj)
		{
			if (!IstErlaubt())
				return;

			using (var vm = new DauerdiagnosenÜbernehmenViewModel(patKontext.Dauerdiagnosen))
			{
				// Because rows are newest first, the first row gives the latest date already used
				// on this Schein.
				var lastDatum = this.Zeilen.FirstOrDefault()?.Datum;
				if (lastDatum != null)
					vm.Datum = lastDatum.Value;

				vm.MinDatum = Schein.GültigVon;
				vm.MaxDatum = Schein.GültigBis;

				vm.View = ViewService.CreateView(ViewService.MainView, "DauerDiagnosenÜbernehmenWindow");
				if (vm.View.ShowDialog() == true)
				{
					ScheinZeile zeile = null;
					foreach (var item in vm.Items.Where(item => item.IsSelected))
					{
						var dyndiag = item.Dauerdiagnose;

						// A permanent diagnosis counts as already present when any diagnosis on
						// this Schein has the same Code and Bezeichnung. A warning appears for
						// each such one and it is skipped.
						var diagExists = Zeilen.Any(z => z.Diagnosen.Any(d => d.Code == dyndiag.Code && d.Bezeichnung == dyndiag.Bezeichnung));

						if (diagExists)
							MessageBox("Die Diagnose '" + dyndiag.AsText + "' ist im gewählten Quartal bereits erfasst worden.",
								"Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
						else
						{
							var diag = new Diagnose();
							diag.ArztId = patKontext.AbrechnungsKontext.AktuellerArzt.Id;
							diag.BenutzerId = patKontext.AbrechnungsKontext.AktuellerBenutzerMitRechten.Benutzer.Id;
							diag.Datum = vm.Datum;
							diag.IcdJahr = dyndiag.IcdJahr;
							diag.PatientId = patKontext.Patient.Id;
							diag.ScheinId = Schein.Id;
							diag.Code = dyndiag.Code;
							diag.Bezeichnung = dyndiag.Bezeichnung;
							diag.Lokalisation = dyndiag.Lokalisation;
							diag.Qualifizierung = dyndiag.Qualifizierung;
							diag.NotationsKennzeichen = item.NotKz ?? string.Empty;
							Db.SaveObject(diag);

							// Every diagnosis added here uses vm.Datum, so the row is looked up
							// once and reused.
							if (zeile == null)
								zeile = GetZeile(vm.Datum);
							zeile.Diagnosen.Add(diag);

							patKontext.DiagnoseHinzugefügt(diag);
						}
					}

					OnPropertyChanged(nameof(this.HatKeineDiagnosen));
					OnPropertyChanged(nameof(this.NurSekundärIcdCodesVorhanden));
					updateWatcher.RaisePatientChanged(patKontext.Patient.PatNr);
				}
			}
		}

		/// <summary>
		/// Returns the row for the date, or creates one and inserts it without breaking the
		/// descending order. For rows dated 15 and 5, a new 10 fails 10 &gt; 15 at index 0, passes
		/// 10 &gt; 5 at index 1 and is inserted there. A date older than all rows, or an empty
		/// list, leads to an append.
		/// </summary>
		public ScheinZeile GetZeile(IntDate datum)
		{
			var result = Zeilen.FirstOrDefault(z => z.Datum == datum);
			if (result != null)
				return result;

			result = new ScheinZeile(datum);
			int index = 0;
			bool simpleAdd = false;
			for (int i = 0; i < Zeilen.Count; i++)
			{
				index = i;
				if (datum > Zeilen[i].Datum)
				{
					simpleAdd = true;
					break;
				}
			}

			if (!simpleAdd)
				Zeilen.Add(result);
			else
				Zeilen.Insert(index, result);

			return result;
		}

		public Schein Schein { get; }
		public ObservableCollection<ScheinZeile> Zeilen { get; }
		public Kostenträger Kostenträger { get; }
		public class ScheinZeile
		{
			public ScheinZeile(IntDate datum)
			{
				this.Datum = datum;
				this.Leistungen = new ObservableCollection<Leistung>();
				this.Diagnosen = new ObservableCollection<Diagnose>();
			}
			public IntDate Datum { get; }

			public ObservableCollection<Leistung> Leistungen { get; }

			public ObservableCollection<Diagnose> Diagnosen { get; }
		}

		public int CompareTo(IBehandungsverlaufEintrag other)
		{
			return BehandungsVerlaufComparer.Compare(this, other);
		}

		/// <summary>
		/// Priority and SortDatum are inputs to BehandungsVerlaufComparer when entries of the
		/// treatment history are ordered.
		/// </summary>
		public int Priority => 2;

		public IntDate SortDatum => Schein.GültigVon;

		public bool IsSelected { get => isSelected;
			set { if (isSelected == value) return;
				isSelected = value;
				OnPropertyChanged(nameof(this.IsSelected));
			} }
		public bool AndererArzt { get => andererArzt;
			set { if (andererArzt == value) return;
				andererArzt = value;
				OnPropertyChanged(nameof(this.AndererArzt));
			} }
		public bool ScheinIstOffenUndAktuell { get => scheinIstOffenUndAktuell;
			private set { if (scheinIstOffenUndAktuell == value) return;
				scheinIstOffenUndAktuell = value;
				OnPropertyChanged(nameof(this.ScheinIstOffenUndAktuell));
			} }
		public bool ScheinIstOffenUndAlt { get => scheinIstOffenUndAlt;
			set { if (scheinIstOffenUndAlt == value) return;
				scheinIstOffenUndAlt = value;
				OnPropertyChanged(nameof(this.ScheinIstOffenUndAlt));
			} }

		public bool PatientHatDauerdiagnosen { get => patientHatDauerdiagnosen;
			set { if (patientHatDauerdiagnosen == value) return;
				patientHatDauerdiagnosen = value;
				OnPropertyChanged(nameof(this.PatientHatDauerdiagnosen));
			} }

		public void RaiseHatKeineDiagnosenChanged()
		{
			OnPropertyChanged(nameof(this.HatKeineDiagnosen));
			OnPropertyChanged(nameof(this.NurSekundärIcdCodesVorhanden));
		}

		public void RaiseHatKeineLeistungenChanged()
		{
			OnPropertyChanged(nameof(this.HatKeineLeistungen));
		}

		/// <summary>
		/// Setting null is ignored, so a selection stays until an entry is deleted, which clears
		/// the field directly.
		/// </summary>
		public object SelectedItem { get => selectedItem;
			set { if (value == null) return;
				selectedItem = value;
			} }
		public ICommand DauerdiagnosenÜbernehmenCommand { get; }

		/// <summary>
		/// True only when at least one diagnosis carries "*" or "!" and none carries any other
		/// marker. For example "*" with "!" gives true, "*" with an empty marker gives false, and
		/// no diagnoses give false.
		/// </summary>
		public bool NurSekundärIcdCodesVorhanden
		{
			get
			{
				if (Zeilen.Count == 0)
					return false;
				if (Zeilen.Any(z => z.Diagnosen.Any(d => d.NotationsKennzeichen == "*" || d.NotationsKennzeichen == "!")) &&
					!Zeilen.Any(z => z.Diagnosen.Any(d => d.NotationsKennzeichen != "*" && d.NotationsKennzeichen != "!")))

					return true;
				return false;
			}
		}

		public bool HatKeineDiagnosen => !Zeilen.Any(z => z.Diagnosen.Any());
		public bool HatKeineLeistungen => !Zeilen.Any(z => z.Leistungen.Any());

		public RelayCommand DiagnoseLöschenCommand { get; }

		public RelayCommand LeistungLöschenCommand { get; }

		public RelayCommand NeueLeistungCommand { get; }

		public RelayCommand DiagnoseBearbeitenCommand { get; }
	}
}
