/*
 * Tracks a rest period and the two-year service window before it, and raises change notifications
 * for a bound view. The dates come either from a chosen rest start (StartRuhezeit) or from a first
 * service date (ErsteLeistung). Setting StartRuhezeit puts the window start two years earlier and
 * the rest end one year later. Setting ErsteLeistung rolls that date forward in three-year steps
 * to the latest cycle not after today, then derives the same dates. BerechneProzent then sets
 * InRuhezeit and Prozent from today; clearing either input resets all derived values.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using solbetix.Model;

namespace solbetix.ViewModel
{
	public class RuhezeitViewModel : INotifyPropertyChanged{

		public RuhezeitViewModel() { }

		#region property StartLeistungszeitraum - readonly

		private IntDate startLeistungszeitraum;

		public IntDate StartLeistungszeitraum
		{
			get { return startLeistungszeitraum; }
			private set
			{
				if (startLeistungszeitraum == value) return;
				startLeistungszeitraum = value;
				OnPropertyChanged();
			}
		}

		#endregion

		#region property StartRuhezeit

		private IntDate startRuhezeit;

		public IntDate StartRuhezeit
		{
			get { return startRuhezeit; }
			set
			{
				if (startRuhezeit == value) return;
				startRuhezeit = value;
				OnPropertyChanged();
				if (startRuhezeit.IsNull)
				{
					Prozent = 0;
					InRuhezeit = false;
					StartLeistungszeitraum = IntDate.Null;
					EndeRuhezeit = IntDate.Null;
					// Written to the field so the ErsteLeistung setter and its recalculation do
					// not run; the notification is raised by hand.
					ersteLeistung = IntDate.Null; 
					OnPropertyChanged(nameof(ErsteLeistung));
				} else
				{
					BerechneStartLeistung();
					BerechneProzent();
				}

			}
		}

		private void BerechneStartLeistung()
		{
			if (StartRuhezeit.IsNull)
			{
				StartLeistungszeitraum = IntDate.Null;
				EndeRuhezeit = IntDate.Null;
				InRuhezeit = false;
				return;
			}
			
			StartLeistungszeitraum = StartRuhezeit.PlusYears(-2);
			// ErsteLeistung is overwritten with the window start, e.g. StartRuhezeit 2024-03-01
			// gives 2022-03-01, with EndeRuhezeit 2025-03-01.
			ersteLeistung = StartLeistungszeitraum;
			OnPropertyChanged(nameof(ErsteLeistung));
			EndeRuhezeit = StartRuhezeit.PlusYears(1);
			
		}

		private void BerechneProzent()
		{
			var today = IntDate.Today;
			// The rest end is exclusive: on EndeRuhezeit itself InRuhezeit is false.
			InRuhezeit = today >= StartRuhezeit && today < EndeRuhezeit;

			if (InRuhezeit)
			{
				var diff = DateTime.Today - StartRuhezeit.AsDate;
				// Share of the one-year rest elapsed, e.g. 73 days gives 20.
				Prozent = (int) Math.Round(100.0 * (diff.Days / 365.0));
			}
			else
			{
				var diff = DateTime.Today - StartLeistungszeitraum.AsDate;
				// Share of the 730-day window elapsed, e.g. 365 days gives 50; this falls below 0
				// before the window and goes above 100 after the rest ends.
				Prozent = (int) Math.Round(100.0 * (diff.Days / 730.0));
			}			
		}

		/// <summary>
		/// True when the year gap is a multiple of three (including zero) and month and day match,
		/// e.g. 2021-05-10 and 2024-05-10.
		/// </summary>
		public bool IstSelbesInterval(IntDate refStartRuhezeit)
		{
			// prüfen, ob exakte Ruhezeit bekannt ist:
			if (Math.Abs(refStartRuhezeit.Year - StartRuhezeit.Year) % 3 == 0)
			{
				// Monat und Tag müssen stimmen
				if (StartRuhezeit.Month == refStartRuhezeit.Month)
					return StartRuhezeit.Day == refStartRuhezeit.Day;
			}
			return false;
		}

		private void BerechneStartEnde()
		{
			if (ErsteLeistung.IsNull)
			{
				StartLeistungszeitraum = IntDate.Null;
				StartRuhezeit = IntDate.Null;
				EndeRuhezeit = IntDate.Null;
				InRuhezeit = false;
				return;
			}
			
			// ErsteLeistung feststehend geben, Ruhezeit muss berechnet werden
			var today = DateTime.Today;
			var leistung = ErsteLeistung.AsDate;

			// Example: ErsteLeistung 2015-06-01, today 2024-03-01: 9/3 gives 3 steps, 2024-06-01
			// is past today, so the window starts 2021-06-01.
			var numIntervals = (today.Year - leistung.Year) / 3;
			leistung = leistung.AddYears(numIntervals * 3);
			if (leistung > today)
				leistung = leistung.AddYears(-3);

			StartLeistungszeitraum = new IntDate(leistung);
			// Going through the public setter re-runs BerechneStartLeistung and BerechneProzent,
			// which set ersteLeistung to the rolled-forward date.
			StartRuhezeit = StartLeistungszeitraum.PlusYears(2);
			EndeRuhezeit = StartRuhezeit.PlusYears(1);
		}

		#endregion

		#region property EndeRuhezeit

		private IntDate endeRuhezeit;

		public IntDate EndeRuhezeit
		{
			get { return endeRuhezeit; }
			private set
			{
				if (endeRuhezeit == value) return;
				endeRuhezeit = value;
				OnPropertyChanged();
			}
		}

		#endregion

		#region property ErsteLeistung

		private IntDate ersteLeistung;

		public IntDate ErsteLeistung
		{
			get { return ersteLeistung; }
			set
			{
				if (ersteLeistung == value) return;
				ersteLeistung = value;
				OnPropertyChanged();
				if (ersteLeistung.IsNull)
				{
					StartLeistungszeitraum = IntDate.Null;
					EndeRuhezeit = IntDate.Null;
					// Fields are set directly so the setters' cascades stay off; notifications
					// follow by hand.
					startRuhezeit = IntDate.Null;
					inRuhezeit = false;
					prozent = 0;
					OnPropertyChanged(nameof(Prozent));
					OnPropertyChanged(nameof(StartRuhezeit));
					OnPropertyChanged(nameof(InRuhezeit));
				} else
				{	
					BerechneStartEnde();
					BerechneStartLeistung();
					BerechneProzent();
				}

			}
		}

		#endregion

		#region property InRuhezeit

		private bool inRuhezeit;

		public bool InRuhezeit
		{
			get { return inRuhezeit; }
			private set
			{
				if (inRuhezeit == value) return;
				inRuhezeit = value;
				OnPropertyChanged();
			}
		}

		#endregion

		#region property Prozent

		private int prozent;

		public int Prozent
		{
			get { return prozent; }
			private set
			{
				if (prozent == value) return;
				prozent = value;
				OnPropertyChanged();
			}
		}

		#endregion

		#region property VertragHatRuhezeit

		/// <summary>
		/// Plain flag; no calculation here reads it.
		/// </summary>
		private bool vertragHatRuhezeit;

		public bool VertragHatRuhezeit
		{
			get { return vertragHatRuhezeit; }
			set
			{
				if (vertragHatRuhezeit == value) return;
				vertragHatRuhezeit = value;
				OnPropertyChanged();
			}
		}

		#endregion



		public event PropertyChangedEventHandler? PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			// CallerMemberName supplies the calling property's name when none is passed.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
