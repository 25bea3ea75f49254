/*
 * Prepares a quarterly billing run for one doctor. A background worker loads each Schein of the
 * billing period and builds an AbrechnungScheinInfo with patient, payer, services and diagnoses
 * for each one that matches the chosen contract types. It passes each one to the UI thread through
 * progress reports, which fill Scheine and UnvollständigeScheine. Once loading completes, the list
 * is sorted and OK is enabled. OK checks diagnosis codes against the ICD mapping, splits the
 * billable Scheine by contract type and opens one creation dialog per group.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using solbetix.Konfig;
using solbetix.Model;
using solbetix.Print;
using solbetix.Service;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using Microsoft.Data.Sqlite;
using JetBrains.Annotations;
using MessageBoxButton = VELMEDOR.Core.ViewModel.MessageBoxButton;
using MessageBoxImage = VELMEDOR.Core.ViewModel.MessageBoxImage;
using MessageBoxResult = VELMEDOR.Core.ViewModel.MessageBoxResult;

namespace solbetix.ViewModel
{
	public class AbrechnungVorbereitenViewModel : DbDialogViewModel
	{
		public const string ViewName = "AbrechnungVorbereitenWindow";

		/// <summary>
		/// Wraps one Schein with its loaded data and a derived status. StatusCode 0 means OK, 1
		/// means incomplete and 2 means skipped. Vollständig records whether the Schein may be
		/// billed, and the view refreshes through PropertyChanged.
		/// </summary>
		public class AbrechnungScheinInfo : INotifyPropertyChanged
		{
			private string statusText = null;
			private int statusCode = 0;
			private bool abrechnen = true;
			private bool kostentraegerVollständig = false;
			private bool vollständig = false;

			public event PropertyChangedEventHandler PropertyChanged;

			public Schein Schein { get; set; }
			public Patient Patient { get; set; }
			public Kostenträger Kostenträger { get; set; }
			public List<Diagnose> Diagnosen { get; set; }
			public List<Leistung> Leistungen { get; set; }

			public string StatusText
			{
				get { return statusText; }
				private set
				{
					if (statusText == value)
						return;
					statusText = value;
					OnPropertyChanged();
				}
			}

			/// <summary>
			/// Checks run in a fixed order and the first failing one wins. A Schein with Abrechnen
			/// false becomes "Überspringen" with code 2 and keeps its previous Vollständig value.
			/// For example, a Schein whose services list is empty but whose payer data is complete
			/// reaches the fourth check and ends as "Unvollständig" with code 1.
			/// KostentraegerVollständig must be set before this is called.
			/// </summary>
			public void UpdateStatusText()
			{
				if (!Abrechnen)
				{
					StatusText = "Überspringen";
					StatusCode = 2;
					return;
				}

				// Runs before the count check, so an empty diagnosis list passes here and is
				// caught further down.
				if (Diagnosen.Any(d => string.IsNullOrWhiteSpace(d.Qualifizierung)))
				{
					Vollständig = false;
					StatusText = "Unvollständig (Diagnosefehler)";
					StatusCode = 1;
					return;
				}

				if (!KostentraegerVollständig)
				{
					StatusText = "KT fehlerhaft";
					StatusCode = 1;
					Vollständig = false;
					return;
				}

				if (Leistungen.Count == 0 || Diagnosen.Count == 0)
				{
					StatusText = "Unvollständig";
					StatusCode = 1;
					Vollständig = false;
					return;
				}

				StatusText = "OK";
				StatusCode = 0;
				Vollständig = true;
			}

			public int StatusCode
			{
				get { return statusCode; }
				set
				{
					if (statusCode == value)
						return;
					statusCode = value;
					OnPropertyChanged();
				}
			}

			public bool Abrechnen
			{
				get { return abrechnen; }
				set
				{
					if (abrechnen == value)
						return;
					abrechnen = value;
					OnPropertyChanged();
					// Unchecking or rechecking a Schein recomputes its status at once, so code 2
					// appears or disappears in the list.
					UpdateStatusText();
				}
			}

			public bool KostentraegerVollständig
			{
				get { return kostentraegerVollständig; }
				// Does not recompute the status; callers call UpdateStatusText afterwards, as
				// WorkerOnDoWork does.
				set
				{
					if (kostentraegerVollständig == value)
						return;
					kostentraegerVollständig = value;
					OnPropertyChanged();
				}
			}

			public bool Vollständig
			{
				get { return vollständig; }
				set
				{
					if (vollständig == value)
						return;
					vollständig = value;
					OnPropertyChanged();
				}
			}

			[NotifyPropertyChangedInvocator]
			protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Passed to ShowOptionalMessage as the identifier of the hint shown when a patient is
		/// opened.
		/// </summary>
		private const int DontShowAgainMessageId = 8532;

		/// <summary>
		/// The two flags choose which contract types the worker picks up; with both false, no
		/// Schein passes the filter.
		/// </summary>
		public AbrechnungVorbereitenViewModel(int arztId, int jahr, int quartal, bool mitVorQuartal, bool klassischeHomöopathieAbrechnen, bool integrativeMedizinAbrechnen)
		{
			Title =
				$"Quartalsabrechnung Q{quartal} {jahr}";
			this.klassischeHomöopathieAbrechnen = klassischeHomöopathieAbrechnen;
			this.integrativeMedizinAbrechnen = integrativeMedizinAbrechnen;

			DruckenCommand = new RelayCommand(DruckenExecute);
			UnvollständigeÖffnenCommand = new RelayCommand(UnvollständigeÖffnenExecute);
			ScheinLöschenCommand = new RelayCommand(ScheinLöschenExecute);
			PatientÖffnenCommand = new RelayCommand(PatientÖffnenExecute);

			Arzt = this.Db.Get<Arzt>(arztId);
			Praxis = this.Db.Get<Praxis>(Arzt.PraxisId);
			// The practice setting is the default; the dialog's checkbox can change it for this run.
			NotationsKennzeichenÜbertragen = ServiceLocator.Get<GlobalSettings>().IcdNotationsKennzeichenErgänzenInAbrechnung;

			// Month quartal*3 falls inside the requested quarter, for example quarter 2 gives
			// month 6. The period's start and end are taken from that date, and mitVorQuartal
			// moves the start three months earlier.
			this.abrechnungVon = new IntDate(jahr, quartal * 3, 1).QuartalStart;
			this.abrechnungBis = abrechnungVon.QuartalEnde;
			if (mitVorQuartal)
				this.abrechnungVon = abrechnungVon.PlusMonths(-3);

			Scheine = new ObservableCollection<AbrechnungScheinInfo>();
			ScheineView = (CollectionView)CollectionViewSource.GetDefaultView(Scheine);

			UnvollständigeScheine = new ObservableCollection<AbrechnungScheinInfo>();
			// Keeps the summary text in step with the number of incomplete Scheine.
			UnvollständigeScheine.CollectionChanged += UnvollständigeScheineOnCollectionChanged;

			worker = new BackgroundWorker
			{
				WorkerSupportsCancellation = true,
				WorkerReportsProgress = true
			};
			worker.DoWork += WorkerOnDoWork;
			worker.ProgressChanged += WorkerOnProgressChanged;
			worker.RunWorkerCompleted += WorkerOnRunWorkerCompleted;
			// The worker starts last, after every collection and field it reads exists. When the
			// view model is built on the WPF UI thread, its completion runs on that thread after
			// this constructor has returned and set IsBusy.
			worker.RunWorkerAsync();

			IsBusy = true;
		}

		public class PatÖffnenEventArgs : EventArgs
		{
			public int PatId { get; set; }
		}

		public event EventHandler<PatÖffnenEventArgs> PatientÖffnenRequested;

		/// <summary>
		/// Unlike the delete command, this one takes its Schein from the command parameter and
		/// ignores calls with any other parameter type.
		/// </summary>
		private void PatientÖffnenExecute(object obj)
		{
			if (!(obj is AbrechnungScheinInfo scheinInfo))
				return;
			PatientÖffnenRequested?.Invoke(this, new PatÖffnenEventArgs { PatId = scheinInfo.Patient.Id });
			OptionalMessageViewModel.ShowOptionalMessage(View, DontShowAgainMessageId, "Der gewählte Patient wurde im Hauptfenster geöffnet. Sobald dieses Fenster geschlossen wurde, können Sie darauf zugreifen.", "Hinweis");
			// Starts the two-second timer that hides the hint again.
			PatGeöffnetHintZeigen = true;
		}

		/// <summary>
		/// Works on the current selection, not on the command parameter. A Schein without services
		/// and diagnoses is deleted without asking.
		/// </summary>
		private void ScheinLöschenExecute(object obj)
		{
			AbrechnungScheinInfo scheinInfo = SelScheinInfo;
			if (scheinInfo == null)
				return;

			if (scheinInfo.Leistungen.Any() || scheinInfo.Diagnosen.Any())
			{
				string reducedMessage = $"Möchten Sie den Abrechnungsschein {scheinInfo.Schein.QuartalText} für {scheinInfo.Patient.NameVornameMitTitel} wirklich löschen?";
				if (MessageBox(reducedMessage, "Bestätigen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
					return;
			}

			// Services and diagnoses are deleted before their Schein in one transaction. The
			// in-memory lists change only after Commit returns, so a failing delete leaves the
			// list as it was.
			using (Database.Transaction context = Db.CreateTransaction())
			{
				if (scheinInfo.Leistungen.Any())
					Db.Delete(scheinInfo.Leistungen, context);
				if (scheinInfo.Diagnosen.Any())
					Db.Delete(scheinInfo.Diagnosen, context);
				Db.Delete(scheinInfo.Schein, context);
				context.Commit();

				// Remove on an ObservableCollection does nothing when the item is not contained.
				if (!scheinInfo.Vollständig)
					UnvollständigeScheine.Remove(scheinInfo);
				Scheine.Remove(scheinInfo);
				SelScheinInfo = null;
			}
		}

		private void UnvollständigeÖffnenExecute(object obj)
		{
			// The LINQ query is lazy, so it is evaluated against Scheine only when the property is
			// read.
			UnvollständigePatienten = Scheine.Where(i => !i.Vollständig).Select(s => s.Patient.Id);
			// Closes the dialog without billing; the collected patient ids stay on the view model.
			View.DialogResult = false;
		}

		private void DruckenExecute(object obj)
		{
			var pDialog = new PrintDialog();
			if (pDialog.ShowDialog() != true)
				return;

			// Page sizes come from the chosen printer. Lengths are in WPF units of 1/96 inch, so
			// 1.5 cm is 1.5 / 2.54 * 96 ≈ 56.69.
			var flowDocument = new FlowDocument();
			flowDocument.PageHeight = pDialog.PrintableAreaHeight;
			flowDocument.PageWidth = pDialog.PrintableAreaWidth;
			flowDocument.PagePadding = new Thickness(56.69291338582677); // 1.5 cm
			flowDocument.ColumnGap = 0;
			flowDocument.ColumnWidth = pDialog.PrintableAreaWidth;
			flowDocument.IsColumnWidthFlexible = true;

			// Überschrift + Quartal
			var paragraph = new Paragraph(new Run("Abrechnungsscheine für " + abrechnungBis.QuartalJahrText));
			paragraph.FontSize = 20;
			flowDocument.Blocks.Add(paragraph);

			var table = new Table();
			table.Margin = new Thickness(0);
			table.CellSpacing = 4;
			table.Columns.Add(new TableColumn());
			table.Columns.Add(new TableColumn());
			table.Columns.Add(new TableColumn());
			table.Columns.Add(new TableColumn());
			table.Columns.Add(new TableColumn());
			table.Columns[0].Width = new GridLength(94.48818897637796, GridUnitType.Pixel); // 2.5 cm
			table.Columns[1].Width = new GridLength(75.59055118110236, GridUnitType.Pixel); // 2 cm
			table.Columns[2].Width = new GridLength(56.69291338582677, GridUnitType.Pixel); // 1.5 cm
			table.Columns[3].Width = new GridLength(75.59055118110236, GridUnitType.Pixel); // 2 cm
			// The four fixed columns take 2.5 + 2 + 1.5 + 2 = 8 cm, and this column gets the
			// printable width minus 10 cm (377.95 units).
			table.Columns[4].Width = new GridLength(pDialog.PrintableAreaWidth - 377.9527559055118, GridUnitType.Pixel); // Rest abzüglich 10 cm

			flowDocument.Blocks.Add(table);

			foreach (var scheinInfo in Scheine)
			{
				table.RowGroups.Add(new TableRowGroup());
				var row = new TableRow();
				// Each row goes into the first row group, so rows print in the order of Scheine,
				// not in the sorted view order.
				table.RowGroups[0].Rows.Add(row);
				row.Cells.Add(new TableCell(new Paragraph(new Run(scheinInfo.StatusText))));
				row.Cells.Add(new TableCell(new Paragraph(new Run(scheinInfo.Schein.QuartalText))));
				row.Cells.Add(new TableCell(new Paragraph(new Run(scheinInfo.Schein.VertragsTyp))));
				row.Cells.Add(new TableCell(new Paragraph(new Run(scheinInfo.Patient.PatNr.ToString()))));
				row.Cells.Add(new TableCell(new Paragraph(new Run(scheinInfo.Patient.NameVornameMitTitel))));
			}

			// Invoking an empty action at ApplicationIdle priority blocks until the dispatcher has
			// processed all pending work of higher priority.
			Dispatcher.CurrentDispatcher.Invoke(new Action(() =>
			{
			}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

			var localSettingsService = ServiceLocator.Get<LocalSettings>(false);
			// A local setting selects the helper-based XPS path instead of printing through the
			// dialog's paginator.
			if (localSettingsService.LegacyXpsPrinting)
			{
				AusdruckHelper.XpsPrintWithShellExecute(flowDocument);
			}
			else
			{
				pDialog.PrintDocument(((IDocumentPaginatorSource)flowDocument).DocumentPaginator,
					"Vorschau Quartalsabrechnung");
			}
		}

		public ObservableCollection<AbrechnungScheinInfo> Scheine { get; }
		public CollectionView ScheineView { get; }

		private void UnvollständigeScheineOnCollectionChanged(object sender,
			NotifyCollectionChangedEventArgs e)
		{
			// For example, three incomplete Scheine give "Es existieren 3 unvollständige Scheine",
			// and zero clears the text.
			switch (UnvollständigeScheine.Count)
			{
				case 0:
					UnvollständigeScheineText = string.Empty;
					break;
				case 1:
					UnvollständigeScheineText = "Es existiert ein unvollständiger Schein";
					break;
				default:
					UnvollständigeScheineText =
						$"Es existieren {UnvollständigeScheine.Count} unvollständige Scheine";
					break;
			}
		}

		protected override bool CanOkCommandExecute()
		{
			// OK stays disabled while the worker is still loading; the IsBusy setter raises the
			// matching CanExecuteChanged.
			return !IsBusy;
		}

		/// <summary>
		/// Runs on the UI thread when the worker was started there. A negative percentage signals a
		/// failure whose message is in UserState; any other report carries one finished
		/// AbrechnungScheinInfo.
		/// </summary>
		private void WorkerOnProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.ProgressPercentage < 0)
			{
				IsBusy = false;
				string exceptionMessage = (string)e.UserState;
				MessageBox(exceptionMessage, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
				View.DialogResult = false;
				return;
			}

			Progress = e.ProgressPercentage;

			var scheinInfo = (AbrechnungScheinInfo)e.UserState;
			Scheine.Add(scheinInfo);

			// Only code 1 counts as incomplete here; skipped Scheine (code 2) are not listed.
			if (scheinInfo.StatusCode == 1)
				UnvollständigeScheine.Add(scheinInfo);
		}

		protected override void Disposing()
		{
			base.Disposing();

			// Cancelling and clearing the field makes the worker's loop stop at its next null or
			// cancellation check. Later reports are suppressed by the null-conditional calls.
			if (worker != null)
			{
				worker.CancelAsync();
				worker.Dispose();
				worker = null;
			}
		}

		private void WorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Clearing the field here lets Disposing skip the cancellation once loading is over.
			worker = null;

			IsBusy = false;

			// Column 0 sorts by status text, after the status code as the primary key.
			SortiereScheine(0, ListSortDirection.Ascending);
			SelScheinInfo = Scheine.FirstOrDefault();

			// With nothing to bill, the dialog shows a notice and closes. It adds a hint when a
			// billing for the quarter already exists, which the worker set at the end of DoWork.
			if (this.Scheine.Count == 0)
			{
				var c = "Keine abzurechnenden Fälle gefunden!";
				if (abrechnungExistiertBereits)
					c = c + "\r\n\r\n" +
						$"Für das Quartal {abrechnungBis.QuartalJahrText} existiert bereits eine Abrechnung, wenn Sie dieses Quartal erneut abrechnen wollen, müssen Sie die vorhandene Abrechnung zuerst stornieren.";
				MessageBox(c,
					"Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
				View.DialogResult = false;
			}
		}

		private void WorkerOnDoWork(object sender, DoWorkEventArgs e)
		{
			try
			{
				// Selects the doctor's Scheine whose validity lies entirely inside the period and
				// whose status is below 2.
				var abzurechnendeScheine = Db.GetAll<Schein>("arztid=@arztid and gueltigvon>=@von and gueltigbis<=@bis and status<@status",
					new[]
					{
						new SqliteParameter("@arztid", Arzt.Id),
						new SqliteParameter("@von", abrechnungVon.Value),
						new SqliteParameter("@bis", abrechnungBis.Value),
						new SqliteParameter("@status", 2)
					}).ToList();
				// The maximum counts every loaded Schein, while progress counts only those passing
				// the contract filter, so the bar can stop short of full.
				ProgressMax = abzurechnendeScheine.Count;
				int progress = 0;

				foreach (var schein in abzurechnendeScheine)
				{

					bool filterOK = false;

					// Klassische Homöopathie
					if (klassischeHomöopathieAbrechnen)
					{
						// Scheine whose contract type is not IM count as classical homeopathy; the
						// two flags together decide inclusion.
						if (schein.VertragsTyp != SelektivVertrag.IM.Kürzel)
							filterOK = true;
					}

					// Integrative Medizin
					if (integrativeMedizinAbrechnen)
					{
						if (schein.VertragsTyp == SelektivVertrag.IM.Kürzel)
							filterOK = true;
					}


					if (filterOK == true)
					{


						++progress;
						// Stops early when the dialog was disposed or cancellation was requested.
						// RunWorkerCompleted still follows.
						if (worker == null || worker.CancellationPending)
							return;

						AbrechnungScheinInfo info = new AbrechnungScheinInfo
						{
							Patient = Db.Get<Patient>(schein.PatientId),
							Kostenträger = Db.Get<Kostenträger>(schein.KostenträgerId),
							Schein = schein,
							Leistungen = Db
								.GetAll<Leistung>("scheinid=@scheinid", new[] { new SqliteParameter("@scheinid", schein.Id) })
								.OrderByDescending(l => l.Datum).ToList(),
							Diagnosen = Db
								.GetAll<Diagnose>("scheinid=@scheinid", new[] { new SqliteParameter("@scheinid", schein.Id) })
								.OrderByDescending(d => d.Datum).ToList(),
						};

						// The payer counts as complete only when the insurance number, the fund
						// number and the insurance type are all non-empty.
						info.KostentraegerVollständig = (!string.IsNullOrEmpty(info.Kostenträger.VersNummer) &&
							!string.IsNullOrEmpty(info.Kostenträger.KassenNummer) &&
							!string.IsNullOrEmpty(info.Kostenträger.VersArt));
						info.UpdateStatusText();

						worker?.ReportProgress(progress, info);
					}
				}

				// Looks up an existing billing for the quarter and year of the period's end date.
				var vorhandeneAbrechnung = Abrechnung.SucheFürQuartal(Db, Arzt.Id, abrechnungBis.Year, abrechnungBis.Quartal);
				AbrechnungExistiertBereits = (vorhandeneAbrechnung != null);
			}
			catch (Exception ex)
			{
				// Reports the failure as progress -1; the progress handler shows it and closes the
				// dialog.
				worker?.ReportProgress(-1, ex.Message);
			}
		}

		/// <summary>
		/// Maps the column index 0 to 4 to a property path for the view's sort. Any other index
		/// throws ArgumentException.
		/// </summary>
		public void SortiereScheine(int spalte, ListSortDirection dir)
		{
			string s;

			switch (spalte)
			{
				case 0:
					s = nameof(AbrechnungScheinInfo.StatusText);
					break;
				case 1:
					s = $"{nameof(AbrechnungScheinInfo.Schein)}.QuartalText";
					break;
				case 2:
					s = $"{nameof(AbrechnungScheinInfo.Kostenträger)}.VertragsTyp";
					break;
				case 3:
					s = $"{nameof(AbrechnungScheinInfo.Patient)}.PatNr";
					break;
				case 4:
					s = $"{nameof(AbrechnungScheinInfo.Patient)}.Nachname";
					break;
				default:
					throw new ArgumentException("Ungültige Spalte");
			}

			ScheineView.SortDescriptions.Clear();
			// The status code always sorts first and descending, so skipped and incomplete Scheine
			// stay above OK ones whatever column is chosen.
			ScheineView.SortDescriptions.Add(new SortDescription(nameof(AbrechnungScheinInfo.StatusCode), ListSortDirection.Descending));
			ScheineView.SortDescriptions.Add(new SortDescription(s, dir));
			// Sorting by last name adds the first name as an ascending tie-breaker, independent of
			// dir.
			if (spalte == 4)
				ScheineView.SortDescriptions.Add(new SortDescription(
					$"{nameof(AbrechnungScheinInfo.Patient)}.{nameof(Patient.Vorname)}", ListSortDirection.Ascending));

			ScheineView.Refresh();
		}

		public bool IsBusy
		{
			get { return isBusy; }
			set
			{
				if (isBusy == value)
					return;
				isBusy = value;
				OnPropertyChanged();
				// Re-evaluates OK whenever loading starts or ends.
				OkCommand.RaiseCanExecuteChanged();
			}
		}

		public int ProgressMax
		{
			get { return progressMax; }
			set
			{
				if (progressMax == value)
					return;
				progressMax = value;
				OnPropertyChanged();
			}
		}

		public int Progress
		{
			get { return progress; }
			set
			{
				if (progress == value)
					return;
				progress = value;
				OnPropertyChanged();
			}
		}

		public Arzt Arzt { get; }
		public Praxis Praxis { get; }

		public AbrechnungScheinInfo SelScheinInfo
		{
			get { return selScheinInfo; }
			set
			{
				if (selScheinInfo == value)
					return;
				selScheinInfo = value;
				OnPropertyChanged();
			}
		}

		public ObservableCollection<AbrechnungScheinInfo> UnvollständigeScheine { get; }

		public string UnvollständigeScheineText
		{
			get { return unvollständigeScheineText; }
			set
			{
				if (unvollständigeScheineText == value)
					return;
				unvollständigeScheineText = value;
				OnPropertyChanged();
			}
		}

		public bool AbrechnungExistiertBereits
		{
			get { return abrechnungExistiertBereits; }
			set
			{
				if (abrechnungExistiertBereits == value)
					return;
				abrechnungExistiertBereits = value;
				OnPropertyChanged();
			}
		}

		public bool NotationsKennzeichenÜbertragen
		{
			get { return notationsKennzeichenÜbertragen; }
			set
			{
				if (notationsKennzeichenÜbertragen == value)
					return;
				notationsKennzeichenÜbertragen = value;
				OnPropertyChanged();
			}
		}

		public IEnumerable<int> UnvollständigePatienten
		{
			get { return unvollständigePatienten; }
			set
			{
				// Raises PropertyChanged on every assignment, even when the value is unchanged.
				unvollständigePatienten = value;
				OnPropertyChanged();
			}
		}

		public bool PatGeöffnetHintZeigen
		{
			get { return patGeöffnetHintZeigen; }
			set
			{
				// Setting true while the hint is already shown returns here, so the running timer
				// is not restarted.
				if (patGeöffnetHintZeigen == value)
					return;

				if (value)
				{
					// The timer is created once and reused. Its tick stops it and hides the hint.
					if (patGeöffnetHintZeigenTimer == null)
					{
						patGeöffnetHintZeigenTimer = ServiceLocator.Get<IDispatcherTimer>(true);
						patGeöffnetHintZeigenTimer.Interval = TimeSpan.FromSeconds(2.0);
						patGeöffnetHintZeigenTimer.Tick += (_, _) =>
						{
							patGeöffnetHintZeigenTimer.Stop();
							PatGeöffnetHintZeigen = false;
						};
					}

					patGeöffnetHintZeigenTimer.Stop();
					patGeöffnetHintZeigenTimer.Start();
				}

				patGeöffnetHintZeigen = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Returns true when no diagnosis needs mapping or when the mapping dialog was confirmed.
		/// It returns false when the dialog was cancelled.
		/// </summary>
		private bool IcdCodesPrüfen(List<AbrechnungScheinInfo> abzurechnendeScheine)
		{
			var uebergabeParam = new List<IcdÜberleitungViewModel.IcdÜberleitungsInfo>();

			foreach (AbrechnungScheinInfo scheinInfo in abzurechnendeScheine)
			{
				// Scheine starting before 2023 are skipped, and so are dates for which no mapping
				// service is returned.
				if (scheinInfo.Schein.GültigVon.Year < 2023)
				{
					// IcdÜberleitungsService existiert erst seit Q1/2023
					continue;
				}

				var icdKatalog = ServiceLocator.GetTimedService<IcdStammdatei>(scheinInfo.Schein.GültigVon.AsDate);
				var überleitung = ServiceLocator.GetTimedService<IcdÜberleitungsService>(scheinInfo.Schein.GültigVon.AsDate);
				if (überleitung == null)
					continue;

				foreach (Diagnose diagnosis in scheinInfo.Diagnosen)
				{
					// A code found in the catalogue and marked billable needs no mapping; any
					// other code is looked up in the mapping service.
					Kbv.Diagnose diagnose = icdKatalog.GetDiagnose(diagnosis.Code);
					// wenn der Diagnosecode gefunden wurde, ist alles OK
					if (diagnose != null && diagnose.Abrechenbar)
						continue;

					var neueDiagnoseIcds = überleitung.GetNeueIcdCodes(diagnosis.Code);
					if (neueDiagnoseIcds == null)
						continue;

					var helperObj = new IcdÜberleitungViewModel.IcdÜberleitungsInfo
					{
						AlteDiagnose = diagnosis,
						NeueDiagnosen = neueDiagnoseIcds.SelectMany(x => icdKatalog.SucheIcdCode(x)).ToList()
					};

					uebergabeParam.Add(helperObj);
				}
			}

			if (uebergabeParam.Count == 0)
				return true;

			using var überleitungsViewModel = new IcdÜberleitungViewModel(uebergabeParam)
			{
				View = ViewService.CreateView(View, "IcdÜberleitungWindow")
			};
			if (überleitungsViewModel.View.ShowDialog() == true)
			{
				// Tells the main window which patients' diagnoses may have changed.
				MainViewModel.Current.NotifyTabPatientenChanged(uebergabeParam.Select(x => x.AlteDiagnose.PatientId));
				return true;
			}

			return false;
		}

		protected override void OkCommandExecute(object o)
		{
			// Only Scheine that are checked for billing and complete are billed.
			List<AbrechnungScheinInfo> abzurechnendeScheine = Scheine.Where(s => s.Abrechnen && s.Vollständig).ToList();
			if (abzurechnendeScheine.Count == 0)
			{
				MessageBox("Es gibt keine Scheine, die abgerechnet werden können!", "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			if (App.IsDemoVersion)
			{
				MessageBox("Sie nutzen aktuell die eingeschränkte Demoversion von SOLBETIX. Bitte beachten Sie, dass in der Demoversion nur die ersten 3 Patienten mit in die Abrechnung übernommen werden.", "Hinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
				// The demo limit applies after the completeness filter, so the first three
				// billable Scheine in list order remain.
				abzurechnendeScheine = abzurechnendeScheine.Take(3).ToList();
			}

			// gibt es Diagnosecodes die sich verändert haben?
			if (!IcdCodesPrüfen(abzurechnendeScheine))
			{
				// A cancelled ICD mapping does not stop billing by itself; the user decides
				// whether to go on.
				if (MessageBox("Möchten Sie mit der Abrechnung fortfahren?", "Bestätigen",
					MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
					return;
			}

			// Scheine aufteilen
			var scheineKlassischeHomöopathie = abzurechnendeScheine.Where(schein => (schein.Schein.VertragsTyp != SelektivVertrag.IM.Kürzel)).ToList();
			var scheineIntegrativeMedizin = abzurechnendeScheine.Where(schein => (schein.Schein.VertragsTyp == SelektivVertrag.IM.Kürzel)).ToList();

			int erstellteAbrechnungenOk = 0; // So viele Abrechnungen konnten erfolgreich erstellt werden

			if (scheineKlassischeHomöopathie.Count > 0)
			{
				// Klassische Homöopathie
				using (var abrechnungVm = new AbrechnungErstellenViewModel(1, abrechnungVon, abrechnungBis, scheineKlassischeHomöopathie, Arzt, Praxis, NotationsKennzeichenÜbertragen))
				{
					abrechnungVm.View = ViewService.CreateView(View, "AbrechnungErstellenWindow");

					if (abrechnungVm.View.ShowDialog() == true)
					{
						// If both dialogs succeed, the second id overwrites the first, so the
						// property holds the id of the last billing created.
						ErstellteAbrechnungId = abrechnungVm.ErstellteAbrechnungId;
						erstellteAbrechnungenOk++;
					}
				}
			}

			if (scheineIntegrativeMedizin.Count > 0)
			{
				// Integrative Medizin
				using (var abrechnungVm = new AbrechnungErstellenViewModel(2, abrechnungVon, abrechnungBis, scheineIntegrativeMedizin, Arzt, Praxis, NotationsKennzeichenÜbertragen))
				{
					abrechnungVm.View = ViewService.CreateView(View, "AbrechnungErstellenWindow");

					if (abrechnungVm.View.ShowDialog() == true)
					{
						ErstellteAbrechnungId = abrechnungVm.ErstellteAbrechnungId;
						erstellteAbrechnungenOk++;
					}
				}
			}


			// One success closes the dialog with true; with two, the message adds that each
			// billing is submitted separately.
			if (erstellteAbrechnungenOk > 0)
			{
				// Mindestens eine Abrechnung wurde erfolgreich erstellt
				string prompt = (erstellteAbrechnungenOk > 1)
								? "Die Abrechnungen wurden erfolgreich erstellt. Bitte beachten Sie, dass Sie jede Abrechnung getrennt im PVS-Portal übermitteln müssen."
								: "Die Abrechnung wurde erfolgreich erstellt!";

				MessageBox(prompt, "Hinweis", MessageBoxButton.OK, MessageBoxImage.Information);
				View.DialogResult = true;
			}
			else
			{
				// Keine Abrechnung wurde erfolgreich erstellt
				MessageBox("Es konnte keine Abrechnung erstellt werden!", "Warnung", MessageBoxButton.OK, MessageBoxImage.Warning);
				View.DialogResult = false;
			}
		}

		public int ErstellteAbrechnungId { get; private set; }

		/// <summary>
		/// Set only in the constructor, and read by the worker, printing and billing.
		/// </summary>
		private readonly IntDate abrechnungVon, abrechnungBis;

		/// <summary>
		/// Non-null only while loading runs; both completion and Disposing clear it.
		/// </summary>
		private BackgroundWorker worker;

		private bool isBusy;
		private int progressMax;
		private int progress;
		private AbrechnungScheinInfo selScheinInfo;

		private string unvollständigeScheineText;

		private bool abrechnungExistiertBereits = false;

		private bool notationsKennzeichenÜbertragen = false;

		private IEnumerable<int> unvollständigePatienten;

		/// <summary>
		/// Copied from constructor arguments and read only by the worker's filter.
		/// </summary>
		private bool klassischeHomöopathieAbrechnen = false;
		private bool integrativeMedizinAbrechnen = false;

		private IDispatcherTimer patGeöffnetHintZeigenTimer;
		private bool patGeöffnetHintZeigen;

		#region Commands

		public ICommand UnvollständigeÖffnenCommand { get; }
		public ICommand PatientÖffnenCommand { get; }
		public ICommand ScheinLöschenCommand { get; }
		public ICommand DruckenCommand { get; }
		#endregion
	}
}
