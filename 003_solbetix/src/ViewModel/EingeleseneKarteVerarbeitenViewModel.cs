/*
 * Processes a freshly read insurance card, which arrives as an unsaved Kostenträger. The
 * constructor looks up the card's IK in the Kostenträger master file and resolves the billing
 * Kasse when the Kasse has merged. It then derives the contract type from two Kassen lists.
 * KarteVerarbeiten validates the card and takes one of two paths. It either updates a stored card
 * with the same hash and records a per-quarter read event, or it assigns the card to a patient
 * found by insurance number. When neither works, it shows this dialog, whose OK command creates a
 * new patient or assigns the card to a selected one. Permanent diagnoses carried by GDT cards are
 * imported after each successful path.
 */
using solbetix.Gdt;
using solbetix.Model;
using solbetix.Service;
using solbetix.View;
using VELMEDOR.Core;
using VELMEDOR.Core.View;
using VELMEDOR.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace solbetix.ViewModel
{
	public class EingeleseneKarteVerarbeitenViewModel : DbDialogViewModel
	{
		public EingeleseneKarteVerarbeitenViewModel(Kostenträger karte, IAbrechnungsKontext kontext)
		{
			if (karte == null) throw new ArgumentNullException(nameof(karte));
			// Only an unsaved card is accepted, because Zuordnen and the new-patient path save it
			// themselves.
			if (karte.Id != 0) throw new ArgumentException("Der übergebene Kostenträger darf noch nicht gespeichert sein.");

			GeleseneKarte = karte;
			this.kontext = kontext;

			MöglicheAktionen = new List<string>()
			{
				"Patient neu aufnehmen",
				"Patient zuordnen"
			};

			// Seeding the field with -1 makes the property setter see a change for 0, so
			// OkButtonCaption is set initially.
			gewählteAktionIndex = -1;
			GewählteAktionIndex = 0;

			var ik = ServiceLocator.Get<KostenträgerStammdatei>();
			var kostenträgerStammdatenEintrag = ik.GetKostenträgerByIk(GeleseneKarte.KassenNummer);

			if (kostenträgerStammdatenEintrag == null)
			{
				// With no master-file entry, KarteVerarbeiten later rejects the card.
				ktAbrechenbar = false;
			}
			else
			{

				KasseFusioniert = kostenträgerStammdatenEintrag.Fusioniert;
				// For a merged Kasse the billing name, short name and VKNR come from the billing
				// Kasse, while Vknr keeps the card's own entry.
				var abrechKasse = KasseFusioniert ? ik.GetAbrechKostenträger(GeleseneKarte.KassenNummer) : kostenträgerStammdatenEintrag;

				if (KasseFusioniert)
				{
					FusionierteKassennummer = abrechKasse.AbrechIk;
				}

				GeleseneKarte.AbrechKasse = abrechKasse.Name;
				GeleseneKarte.AbrechKasseDruck = abrechKasse.KurzName;
				GeleseneKarte.AbrechVknr = abrechKasse.VKNR;
				GeleseneKarte.Vknr = kostenträgerStammdatenEintrag.VKNR;

				ktAbrechenbar = true;
			}

			Title = "Versichertenkarte von " + GeleseneKarte.Nachname + ", " + GeleseneKarte.Vorname;

			var kassenliste = ServiceLocator.Get<KassenlisteDzvhae>();
			// For a merged Kasse both list lookups use the billing IK instead of the number on the
			// card.
			var kassenliste_eintrag = KasseFusioniert ? kassenliste.GetKassenInfo(FusionierteKassennummer) : kassenliste.GetKassenInfo(karte.KassenNummer);
			ErmittelterVertragsTyp = kassenliste_eintrag == null ? string.Empty : kassenliste_eintrag.VertragsKürzel;
			GeleseneKarte.VertragsTyp = ErmittelterVertragsTyp;
			ErmittelterVertragsTypBezeichnung = kassenliste_eintrag == null ? string.Empty : kassenliste_eintrag.VertragsTyp;
			KeineTeilnahmeAmVertrag = kassenliste_eintrag == null;

			var kassenlisteIm = ServiceLocator.Get<KassenlisteIntegrativeMedizin>();
			var kassenlisteIm_eintrag = KasseFusioniert ? kassenlisteIm.GetKassenInfo(FusionierteKassennummer) : kassenlisteIm.GetKassenInfo(karte.KassenNummer);
			IntegrativeMedizinMoeglich = kassenlisteIm_eintrag != null;

			// If both lists contain the Kasse, VertragsTyp stays the one from the first list and
			// only the label is extended.
			if (kassenliste_eintrag != null && kassenlisteIm_eintrag != null)
			{
				ErmittelterVertragsTypBezeichnung = ErmittelterVertragsTypBezeichnung + " oder 'Integrative Medizin'";
			}
			else if(kassenliste_eintrag == null && kassenlisteIm_eintrag != null)
			{
				// If only the second list contains the Kasse, the card gets the IM contract and
				// counts as participating.
				GeleseneKarte.VertragsTyp = SelektivVertrag.IM.Kürzel;
				KeineTeilnahmeAmVertrag = false;
				ErmittelterVertragsTypBezeichnung = "Integrative Medizin";
			}
		}


		public bool KarteVerarbeiten(IViewBase parent)
		{
			var ende = GeleseneKarte.VersSchutzEnde;
			// A null end date skips the expiry check.
			if (!ende.IsNull && GeleseneKarte.VersSchutzEnde < IntDate.Today)
			{
				MessageBox($"Fehler: Die eingelesene Karte war nur bis zum {GeleseneKarte.VersSchutzEnde} gültig!",
					"Fehler", MessageBoxButton.Ok, MessageBoxImage.Error);
				return false;
			}

			if (!ktAbrechenbar)
			{
				MessageBox("Fehler: Die eingelesene Karte mit der IK " + GeleseneKarte.KassenNummer + " ist nicht in der Kostenträgerstammdatei hinterlegt, " +
					"eine Verarbeitung dieser Karte ist daher nicht möglich!", "Fehler", MessageBoxButton.Ok, MessageBoxImage.Error);
				return false;
			}

			// An empty contract type only needs confirmation; answering No cancels with false.
			if (string.IsNullOrEmpty(ErmittelterVertragsTyp))
			{
				var result = MessageBox($"Die Kassennummer {GeleseneKarte.KassenNummer} " +
					$"der Kasse {GeleseneKarte.KassenName} ist nicht in der Kassenliste der am Selektivvertrag " +
					"teilnehmenden Kassen hinterlegt. Möchten Sie die Karte trotzdem verarbeiten?", "Bestätigen",
					MessageBoxButton.YesNo, MessageBoxImage.Question);

				if (result != MessageBoxResult.Yes) return false;
			}
			
			// For a merged Kasse the billing IK replaces the card number before hashing, so the
			// hash search matches cards stored under that IK. The original number is restored only
			// if no stored card matches.
			string fusioinertefileKassenummer = null;
			if (KasseFusioniert)
			{
				fusioinertefileKassenummer = GeleseneKarte.KassenNummer;
				GeleseneKarte.KassenNummer = FusionierteKassennummer;
			}

			GeleseneKarte.ComputeHashValue();
			var kostenträger = Kostenträger.SucheKarte(this.Db, GeleseneKarte.HashValue);
			int greaterQuartal;

			if (kostenträger != null)
			{
				kostenträger.Assign(GeleseneKarte);
				var kassenliste = ServiceLocator.Get<KassenlisteDzvhae>();
				// VertragsTyp is overwritten only when the list has an entry for the number now on
				// the card.
				var kassenliste_eintrag = kassenliste.GetKassenInfo(GeleseneKarte.KassenNummer);

				if (kassenliste_eintrag != null)
				{
					kostenträger.VertragsTyp = kassenliste_eintrag.VertragsKürzel;
				}

				kostenträger.LetztesEinleseDatum = GeleseneKarte.ErstelltAm;
				kostenträger.Manuell = false;
				kostenträger.KartenTyp = GeleseneKarte.KartenTyp;
				kostenträger.ComputeHashValue();
				Db.SaveObject(kostenträger);

				PatientId = kostenträger.PatientId;
				var patient = Db.Get<Patient>(PatientId);
				PatNr = patient.PatNr;

				// One read event is kept per Kostenträger and quarter. Only the first read of a
				// quarter updates the patient and the Scheine.
				var einlesevorgang = Einlesevorgang.SucheFürQuartal(Db, kostenträger.Id, GeleseneKarte.ErstelltAm).FirstOrDefault();
				if (einlesevorgang == null)
				{
					einlesevorgang = new Einlesevorgang();
					einlesevorgang.KostenträgerId = kostenträger.Id;
					einlesevorgang.Datum = GeleseneKarte.ErstelltAm;
					// For example, a date in the second quarter of 2023 gives 2023*10+2 = 20232.
					einlesevorgang.JahrQuartal = einlesevorgang.Datum.Year * 10 + einlesevorgang.Datum.Quartal;
					// A time is stored only when the card was read today.
					einlesevorgang.Uhrzeit = einlesevorgang.Datum == IntDate.Today ? IntTime.Now : IntTime.Null;
					Db.SaveObject(einlesevorgang);

					patient.LetzteKarteGelesen = einlesevorgang.Datum;
					patient.AktKasseId = kostenträger.Id;
					patient.LetzterBesuch = einlesevorgang.Datum;
					patient.ÜbernehmeDatenAusKostenträger(GeleseneKarte);
					Db.SaveObject(patient);

					kostenträger.LetztesEinleseDatum = einlesevorgang.Datum;
					kostenträger.SaveEinleseDatum(Db);

					if (kostenträger.KartenTyp == (int)KartenTyp.Unbekannt || kostenträger.Manuell)
					{
						kostenträger.Manuell = false;
						kostenträger.KartenTyp = GeleseneKarte.KartenTyp;
						Db.SaveObject(kostenträger);
					}

					// Scheine returned for the read date's quarter get the read date as their
					// Einlesedatum.
					foreach (var schein in Schein.GetScheineInZeitraum(Db, einlesevorgang.Datum.QuartalStart, einlesevorgang.Datum.QuartalEnde, kostenträger.Id, 0))
					{
						schein.Einlesedatum = einlesevorgang.Datum;
						Db.SaveObject(schein);
					}
				}
				else if (GeleseneKarte.ErstelltAm > einlesevorgang.Datum)
				{
					einlesevorgang.Datum = GeleseneKarte.ErstelltAm;
					einlesevorgang.Uhrzeit = einlesevorgang.Datum == IntDate.Today ? IntTime.Now : IntTime.Null;
					Db.SaveObject(einlesevorgang);
				}
				GdtDauerDiagnosenPrüfen(patient.Id, GeleseneKarte);
				return true;
			}
			else
			{
				if (fusioinertefileKassenummer != null)
				{
					GeleseneKarte.KassenNummer = fusioinertefileKassenummer;
				}
				var patient = Patient.SucheVersNummer(this.Db, GeleseneKarte.VersNummer);
				// Counts mismatches in birth date and first name. With no patient found, both
				// count.
				greaterQuartal = 0;

				if (patient?.Geburtsdatum != GeleseneKarte.Geburtsdatum)
				{
					++greaterQuartal;
				}

				if (patient?.Vorname != GeleseneKarte.Vorname)
				{
					++greaterQuartal;
				}

				// Two mismatches or no patient found open this dialog for a manual choice. With
				// one mismatch, the card is assigned automatically, and Zuordnen asks for
				// confirmation if the birth date differs.
				if (patient == null || greaterQuartal > 1)
				{
					View = ViewService.CreateView(parent, ViewName);
					return View.ShowDialog().GetValueOrDefault();
				}

				if (!Zuordnen(patient))
					return false;

				// A card without a previous read date uses the current quarter.
				var datum = GeleseneKarte.LetztesEinleseDatum.IsNull ? IntDate.Today : GeleseneKarte.LetztesEinleseDatum;
				var scheine = Schein.GetScheineInZeitraum(this.Db, datum.QuartalStart, datum.QuartalEnde, 0, patient.Id);

				foreach (var schein in scheine)
				{
					var karte = Db.Get<Kostenträger>(schein.KostenträgerId);
					// Scheine of this quarter whose card has the same Kassennummer are moved to
					// the card that Zuordnen saved.
					if (karte.KassenNummer == GeleseneKarte.KassenNummer)
					{
						schein.KostenträgerId = GeleseneKarte.Id;
						Db.SaveObject(schein);
					}
				}

				GdtDauerDiagnosenPrüfen(patient.Id, GeleseneKarte);
				return true;
			}
		}

		/// <summary>
		/// Asks for confirmation only when the birth date differs. After that it saves the card for
		/// the patient and updates the patient, then records a read event. Returns false only when
		/// the confirmation is refused.
		/// </summary>
		private bool Zuordnen(Patient patient)
		{
			if (patient.Geburtsdatum != GeleseneKarte.Geburtsdatum)
			{
				var result = MessageBox($"Achtung, das hinterlegte Geburtsdatum von Patient #{patient.PatNr} {patient.Nachname}, {patient.Vorname} " +
					$"ist {patient.Geburtsdatum}, auf der Versichertenkarte ist aber {GeleseneKarte.Geburtsdatum} als Geburtsdatum vermerkt.\r\n\r\n" +
					"Sind Sie sicher, dass es sich um den selben Patienten handelt und Sie die Karte zuweisen möchten?", "Bestätigen",
					MessageBoxButton.YesNo, MessageBoxImage.Warning);

				if (result != MessageBoxResult.Yes)
					return false;
			}

			PatientId = patient.Id;
			PatNr = patient.PatNr;

			GeleseneKarte.PatientId = PatientId;
			Db.SaveObject(GeleseneKarte);

			patient.VertragsTyp = GeleseneKarte.VertragsTyp;
			patient.AktKasseId = GeleseneKarte.Id;
			patient.ÜbernehmeDatenAusKostenträger(GeleseneKarte);
			patient.LetzteKarteGelesen = GeleseneKarte.ErstelltAm;
			Db.SaveObject(patient);

			var einlesevorgang = new Einlesevorgang();
			einlesevorgang.KostenträgerId = GeleseneKarte.Id;
			einlesevorgang.Datum = GeleseneKarte.ErstelltAm;
			einlesevorgang.JahrQuartal = einlesevorgang.Datum.Year * 10 + einlesevorgang.Datum.Quartal;
			einlesevorgang.Uhrzeit = einlesevorgang.Datum == IntDate.Today ? IntTime.Now : IntTime.Null;
			Db.SaveObject(einlesevorgang);

			return true;
		}

		/// <summary>
		/// Imports only from GdtKostenträger that carry Dauerdiagnosen. Codes already present for
		/// the patient are skipped, compared case-insensitively.
		/// </summary>
		private void GdtDauerDiagnosenPrüfen(int patientId, Kostenträger kt)
		{
			var gdtKt = kt as GdtKostenträger;

			if (gdtKt == null)
				return;

			if (gdtKt.Dauerdiagnosen == null)
				return;

			var altDiagnosen = Db.GetAll<Dauerdiagnose>("patientid=" + patientId).ToList();
			// The ICD master file is fetched for the current time; if it is null, no description
			// is found and nothing is saved.
			var icd = ServiceLocator.GetTimedService<IcdStammdatei>(DateTime.Now);

			foreach (var gdtDiagnose in gdtKt.Dauerdiagnosen)
			{
				if (!altDiagnosen.Any(x => x.Code.Equals(gdtDiagnose.Code, StringComparison.OrdinalIgnoreCase)))
				{
					var dd = new Dauerdiagnose();
					dd.PatientId = patientId;
					dd.BenutzerId = kontext.AktuellerBenutzerMitRechten.Benutzer.Id;
					dd.ArztId = kontext.AktuellerArzt.Id;
					dd.Datum = IntDate.Today;
					dd.IcdJahr = dd.Datum.Year;
					dd.Qualifizierung = gdtDiagnose.Qualifizierung ?? "";
					dd.Lokalisation = gdtDiagnose.Lokalisation ?? "";
					dd.Code = gdtDiagnose.Code;
					var diags = icd?.SucheIcdCode(gdtDiagnose.Code);
					dd.Bezeichnung = diags != null ? diags.FirstOrDefault()?.Bezeichnung : null;

					// A diagnosis whose code has no ICD description is not stored.
					if (dd.Bezeichnung != null)
						Db.SaveObject(dd);
				}
			}
		}

		protected override void OkCommandExecute(object o)
		{
			// As in KarteVerarbeiten, a merged Kasse's card is stored under the billing IK.
			if (KasseFusioniert)
			{
				GeleseneKarte.KassenNummer = FusionierteKassennummer;
			}
			if (GewählteAktionIndex == 0)
			{
				using (var pvm = new PatientNeuKarteViewModel(GeleseneKarte, IntegrativeMedizinMoeglich, kontext.AlleÄrzte, kontext.AktuellerArzt.Id))
				{
					// A positive patient number from a GDT import overrides the one proposed for
					// the new patient.
					if (GdtImportPatNr > 0)
					{
						pvm.Patient.PatNr = GdtImportPatNr;
					}

					pvm.View = ViewService.CreateView(View, "PatientNeuKarteWindow");
					
					if (pvm.View.ShowDialog().GetValueOrDefault())
					{
						PatientId = pvm.Patient.Id;
						PatNr = pvm.Patient.PatNr;
						View.DialogResult = true;
						GdtDauerDiagnosenPrüfen(pvm.Patient.Id, GeleseneKarte);
					}
				}
			}
			else
			{
				using (var kvm = new KarteZuordnenViewModel(GeleseneKarte))
				{
					kvm.View = ViewService.CreateView(View, "KarteZuordnenWindow");
					// Zuordnen runs only if the selection dialog was confirmed, and the dialog
					// closes only if both succeed.
					if (kvm.View.ShowDialog().GetValueOrDefault() && Zuordnen(kvm.SelPatient))
					{
						View.DialogResult = true;
						GdtDauerDiagnosenPrüfen(kvm.SelPatient.Id, GeleseneKarte);
					}
				}
			}
		}

		public IEnumerable<string> MöglicheAktionen { get; }

		public int GewählteAktionIndex
		{
			get
			{
				return gewählteAktionIndex;
			}

			set
			{
				if (gewählteAktionIndex == value)
					return;

				gewählteAktionIndex = value;
				OnPropertyChanged(nameof(GewählteAktionIndex));

				// The OK caption follows the selected action: index 0 saves a new card, any other
				// index assigns it.
				OkButtonCaption = value == 0 ? "Versichertenkarte speichern" : "Versichertenkarte zuordnen";
			}
		}

		public bool IntegrativeMedizinMoeglich
		{
			get { return integrativeMedizinMoeglich; }
			private set
			{
				if (value == integrativeMedizinMoeglich) return;
				integrativeMedizinMoeglich = value;
				OnPropertyChanged(nameof(IntegrativeMedizinMoeglich));
			}
		}

		public bool KeineTeilnahmeAmVertrag { get; }
		public string ErmittelterVertragsTyp { get; }
		public string ErmittelterVertragsTypBezeichnung { get; }
		public int PatientId { get; private set; }
		public Kostenträger GeleseneKarte { get; }
		public int GdtImportPatNr { get; set; }
		public int PatNr { get; private set; }
		public bool KasseFusioniert { get; private set; }
		public string FusionierteKassennummer { get; private set; }
		private int gewählteAktionIndex;
		private readonly IAbrechnungsKontext kontext;
		private bool integrativeMedizinMoeglich;
		/// <summary>
		/// Set only in the constructor; false makes KarteVerarbeiten reject the card.
		/// </summary>
		private readonly bool ktAbrechenbar;
		public const string ViewName = nameof(EingeleseneKarteVerarbeitenWindow);
	}
}
