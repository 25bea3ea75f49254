/*
 * Merges duplicate treatment records (Schein) for one fixed quarter on a background worker. It
 * groups the quarter's records by patient and doctor, then by the billing IK of each record's
 * Kostenträger. Every IK group with two or more records is folded into its newest record, each
 * group in its own transaction. Progress is appended to a log file, and the completion handler
 * shows either the error or a count of merges. Start must be called to run the check, because it
 * sets the log path that the worker writes to.
 */
using solbetix.Model;
using solbetix.Service;
using solbetix.Util;
using solbetix.View;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;

namespace solbetix.ViewModel
{
	public class DoppelteScheineKorrigierenViewModel : DbViewModel
	{
		/// <summary>
		/// Together with KorrekturQuartal this fixes the checked period; with 2022 and 1 it starts
		/// on 1 January 2022.
		/// </summary>
		private const int KorrekturJahr = 2022;

		private const int KorrekturQuartal = 1; //1..4

		/// <summary>
		/// Counts merged IK groups, not deleted records. The worker writes it, and the completion
		/// handler reads it after the worker has finished.
		/// </summary>
		private int gefundeneScheine;
		private string logfileName;

		public DoppelteScheineKorrigierenViewModel(PatientUpdateWatcher patientUpdateWatcher)
		{
			this.patientUpdateWatcher = patientUpdateWatcher;
			StatusText = "Scheine und Kostenträger werden überprüft...";
		}

		public void Start()
		{
			// Set before the worker starts, because every LogMessage call on the worker uses it.
			logfileName = Path.Combine(App.TempDir, "dschck.log");

			var worker = new BackgroundWorker() { WorkerReportsProgress = true };
			worker.DoWork += ScheineSuchenUndKorrigieren;
			worker.RunWorkerCompleted += (a, args) =>
			{
				IsBusy = false;

				// A null result means success; a string is the message of the exception caught in
				// the worker.
				string error = args.Result as string;

				if (error != null)
				{
					MessageBox(error, "Fehler", MessageBoxButton.Ok, MessageBoxImage.Error);

					if (this.View != null)
						this.View.DialogResult = true;
				}
				else
				{
					OpSuccess = true;

					if (gefundeneScheine == 0)
						StatusText = "Alles in Ordnung.";
					else
						StatusText = $"Es wurden {gefundeneScheine} Scheine zusammengeführt.";

					// Closes the view one second after the status text is set. Tick stops the
					// timer first, so the close happens only once.
					var timer = ServiceLocator.Get<IDispatcherTimer>(true);
					timer.Interval = TimeSpan.FromSeconds(1);
					timer.Tick += (_, _) =>
					{
						timer.Stop();
						if (this.View != null)
							this.View.DialogResult = true;
					};

					timer.Start();
				}
			};

			IsBusy = true;
			worker.RunWorkerAsync();
		}

		private void ScheineSuchenUndKorrigieren(object sender, DoWorkEventArgs eventArgs)
		{
			try
			{
				// Runs on the worker thread, so this two-second pause does not block the UI.
				Thread.Sleep(2000);

				ScheineSuchenUndKorrigierenImZeitraum(KorrekturJahr, KorrekturQuartal);

				eventArgs.Result = null;
			}
			catch (Exception ex)
			{
				// Only the message reaches the UI. Groups already committed before the exception
				// stay merged, and the remaining groups are not processed.
				eventArgs.Result = ex.Message;
			}
		}

		private void LogMessage(string msg)
		{
			File.AppendAllText(logfileName, msg + Environment.NewLine);
		}

		private void ScheineSuchenUndKorrigierenImZeitraum(int jahr, int quartal)
		{
			LogMessage(DateTime.Now.ToString("F"));
			LogMessage($"Suche nach doppelten Scheinen in Q{quartal} {jahr} ...");

			// For example, quartal 3 gives (3-1)*3+1 = 7, so the period starts on 1 July.
			var von = new IntDate(jahr, (quartal - 1) * 3 + 1, 1); //1.Januar, 1.April, ...
			var bis = von.QuartalEnde;

			var hashKassenScheine = new Dictionary<string, IList<Schein>>();
			var kassenDaten = ServiceLocator.Get<KostenträgerStammdatei>();

			foreach (var patientGruppe in Schein.GetScheineInZeitraum(Db, von, bis, 0, 0)
				.GroupBy(s => new { s.PatientId, s.ArztId }))
			{
				bool ktKorrigiert = false;
				// The dictionary is reused for each patient/doctor group, so it must be cleared;
				// otherwise records of different patients would be merged.
				hashKassenScheine.Clear();

				foreach (var schein in patientGruppe)
				{
					var kostenträger = Db.Get<Kostenträger>(schein.KostenträgerId);
					// Records count as duplicates when their Kostenträger resolve to the same
					// billing IK, even if their own Kassennummern differ.
					string abrechKasseIk = kassenDaten.GetAbrechKostenträger(kostenträger.KassenNummer).AbrechIk;
					IList<Schein> kasseScheine;
					if (!hashKassenScheine.TryGetValue(abrechKasseIk, out kasseScheine))
					{
						kasseScheine = new List<Schein>();
						hashKassenScheine.Add(abrechKasseIk, kasseScheine);
					}

					kasseScheine.Add(schein);
				}

				foreach (var kvp in hashKassenScheine)
				{
					if (kvp.Value.Count >= 2)
					{
						using (var trans = Db.CreateTransaction())
						{
							gefundeneScheine++;
							ktKorrigiert = true;
							var scheine = kvp.Value;
							// The most recently created record survives; services and diagnoses of
							// the others are moved to it.
							var ursprSchein = scheine.OrderByDescending(s => s.ErstelltAm).First();
							// Loaded once before the loop; diagnoses moved over from another
							// duplicate are added to it, so a code present on two deleted records
							// is moved only once.
							var ursprScheinDiagnosen = Db.GetAll<Diagnose>("scheinid=" + ursprSchein.Id).ToList();

							foreach (var schein in scheine)
							{
								if (schein != ursprSchein)
								{
									foreach (var leistung in Db.GetAll<Leistung>("scheinid=" + schein.Id))
									{
										leistung.ScheinId = ursprSchein.Id;
										Db.SaveObject(leistung, trans);
									}

									foreach (var diagnose in Db.GetAll<Diagnose>("scheinid=" + schein.Id))
									{
										// A diagnosis code the surviving record already has is
										// deleted instead of moved, so the code is not duplicated.
										if (ursprScheinDiagnosen.Any(d => d.Code == diagnose.Code))
										{
											Db.Delete(diagnose, trans);
										}
										else
										{
											diagnose.ScheinId = ursprSchein.Id;
											Db.SaveObject(diagnose, trans);
											ursprScheinDiagnosen.Add(diagnose);
										}
									}

									// Deleted only after its services and diagnoses have been
									// reassigned, all within the same transaction.
									Db.Delete(schein, trans);
								}
							}

							trans.Commit();
						}
					}
				}

				if (ktKorrigiert)
				{
					var patient = Db.Get<Patient>(patientGruppe.Key.PatientId);
					LogMessage($"Scheine bei Patient {patient.Nachname}, {patient.Vorname} (#{patient.PatNr}) wurden zusammengeführt.");
					// Raised once per patient/doctor group, even when several IK groups were
					// merged.
					patientUpdateWatcher.RaisePatientChanged(patient.PatNr);
				}
			}

			LogMessage("Fertig.");
		}

		public bool IsBusy
		{
			get => isBusy;

			set
			{
				// Change notification fires only on a real change, which also applies to the two
				// properties below.
				if (isBusy == value)
					return;

				isBusy = value;
				OnPropertyChanged(nameof(IsBusy));
			}
		}

		public bool OpSuccess
		{
			get => opSuccess;

			set
			{
				if (opSuccess == value)
					return;

				opSuccess = value;
				OnPropertyChanged(nameof(OpSuccess));
			}
		}

		public string StatusText
		{
			get => statusText;

			set
			{
				if (statusText == value)
					return;

				statusText = value;
				OnPropertyChanged(nameof(StatusText));
			}
		}

		private bool isBusy;

		private bool opSuccess;

		private string statusText;

		private readonly PatientUpdateWatcher patientUpdateWatcher;
		public const string ViewName = nameof(DoppelteScheineKorrigierenWindow);
	}
}
